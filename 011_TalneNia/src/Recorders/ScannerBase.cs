/*
 * Helps a channel scanner number new channels and attach EPG mappings to them. GetEPGMappings
 * loads candidate mappings for a source string and, for XMLTV, keeps the XMLTV source in a field.
 * GetSuggestedMapping uses that field, so for XMLTV it must be called after GetEPGMappings. The
 * type of the first mapping in the list decides which matching rules apply.
 */
using System;
using System.Collections.Generic;
using NorveRix;

namespace TalneNia.Recorders
{
  public class ScannerBase
  {
    private XmltvEPGSource xmltvSource;

    /// <summary>
    /// Returns one above the highest existing channel number, or 1 when no channel number is at
    /// least 1; channels 3 and 7 give 8.
    /// </summary>
    public int NextChannelNumber()
    {
      int num = 1;
      foreach (Channel loadAll in Channel.LoadAll())
      {
        if (loadAll.Number >= num)
          num = loadAll.Number + 1;
      }
      return num;
    }

    public List<object> GetEPGMappings(string source)
    {
      List<object> objectList = (List<object>) null;
      if (source.StartsWith("xmltv-"))
      {
        objectList = new List<object>();
        // Everything after the first hyphen is the key, so "xmltv-a-b" yields "a-b".
        string str = source.Substring(source.IndexOf('-') + 1);
        this.xmltvSource = new XmltvEPGSource();
        objectList.AddRange((IEnumerable<object>) this.xmltvSource.GetMappings(str));
      }
      else if (source.StartsWith("schedulesdirect-"))
      {
        objectList = new List<object>();
        string uri = source.Substring(source.IndexOf('-') + 1);
        SchedulesDirectJSONEPGSource directJsonepgSource = new SchedulesDirectJSONEPGSource();
        foreach (SchedulesDirectJSONEPGSource.SchedulesDirectLineup existingLineup in directJsonepgSource.GetExistingLineups())
        {
          // A lineup counts when its URI contains the key, so several lineups can add mappings.
          if (existingLineup.uri.Contains(uri))
          {
            List<SchedulesDirectJSONEPGSource.SchedulesDirectMapping> forLineup = directJsonepgSource.GetChannelsForLineup(existingLineup);
            objectList.AddRange((IEnumerable<object>) forLineup);
          }
        }
      }
      // Null when the source has neither prefix.
      return objectList;
    }

    public bool GetSuggestedMapping(Channel channel, List<object> mappings)
    {
      // An empty list returns false and leaves the channel unchanged.
      if (mappings.Count > 0)
      {
        if (mappings[0] is SchedulesDirectJSONEPGSource.SchedulesDirectMapping)
        {
          foreach (SchedulesDirectJSONEPGSource.SchedulesDirectMapping mapping in mappings)
          {
            if (channel.FormattedNumber == mapping.FormattedNumber)
            {
              // The mapping's name replaces the channel's name only when minor is 0.
              if (mapping.minor == 0)
                channel.Name = mapping.name;
              channel.EPGSource = "Schedules Direct";
              channel.EPGMapping = mapping.mapping;
              return true;
            }
          }
        }
        else if (mappings[0] is XmltvEPGSource.XmltvMapping)
        {
          List<XmltvEPGSource.XmltvMapping> exclude = new List<XmltvEPGSource.XmltvMapping>();
          foreach (XmltvEPGSource.XmltvMapping mapping in mappings)
          {
            if (mapping != null)
              exclude.Add(mapping);
          }
          // The XMLTV source's own suggestion, given the non-null mappings, is tried first; the
          // number or case-insensitive name match below is the fallback.
          XmltvEPGSource.XmltvMapping mapping1 = this.xmltvSource.GetSuggestedMapping(channel, exclude, null);
          if (mapping1 != null)
          {
            channel.EPGSource = "XMLTV";
            channel.EPGMapping = mapping1.mapping;
            return true;
          }
          foreach (XmltvEPGSource.XmltvMapping xmltvMapping in mappings)
          {
            if (channel.FormattedNumber == xmltvMapping.FormattedNumber || channel.Name.ToLower() == xmltvMapping.name.ToLower())
            {
              if (xmltvMapping.minor == 0)
                channel.Name = xmltvMapping.name;
              channel.EPGSource = "XMLTV";
              channel.EPGMapping = xmltvMapping.mapping;
              return true;
            }
          }
        }
        else
        {
          // Any other mapping type clears the channel's EPG link but still returns false.
          channel.EPGSource = "None";
          channel.EPGMapping = "";
        }
      }
      return false;
    }
  }
}
