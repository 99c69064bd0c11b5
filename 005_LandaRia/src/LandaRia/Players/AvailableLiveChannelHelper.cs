/*
 * Works out which live TV channels can be tuned now. It loads the remembered channel group and
 * reads the server's device status. If any device is busy with recordings or other live sessions,
 * it keeps only the channels that some device can still serve. A summary of that status plus the
 * group index is cached in two static fields, so an unchanged status returns the previous list
 * without a rebuild.
 */
using NorveRix;
using System;
using System.Collections.Generic;
using System.Xml;
using System.Linq;

namespace LandaRia.Players
{
  public class AvailableLiveChannelHelper
  {
    private static string lastServerStatusXml;
    private static List<Channel> lastChannelList;

    /// <summary>
    /// Number in the high 32 bits and Minor in the low bits, so channels sort by number then minor.
    /// </summary>
    private static long SortKey(Channel channel)
    {
      // Example: Number 7, Minor 2 gives 7 * 4294967296 + 2 = 30064771074. Channels with the same
      // Number and Minor share a key, so the later one replaces the earlier one in sortedChannels.
      return ((long)channel.Number << 32) + channel.Minor;
    }

    /// <summary>
    /// reloaded is true only when the list was rebuilt rather than taken from the cache.
    /// reducedList is true when a group or busy devices narrowed the list.
    /// </summary>
    public static List<Channel> GetAvailableChannels(int existingHandle, out bool reloaded, out bool reducedList)
    {
      reloaded = false;
      reducedList = false;

      List<string> availableGroups = new List<string>();
      availableGroups.AddRange(Channel.GetChannelGroups());
      // A name that is not among the groups gives -1, so both that and index 0 load every channel.
      int lastGroupIndex = availableGroups.IndexOf(Remembered.GetValue("LastChannelGroup","All Channels"));
      List<Channel> availableChannels;
      if(lastGroupIndex>0)
      {
        reducedList = true;
        availableChannels = Channel.LoadForGroup(availableGroups[lastGroupIndex]);
      }
      else
      {
        availableChannels= Channel.LoadAll();
      }

      try
      {
        XmlDocument doc = new XmlDocument();
        doc.XmlResolver = null;

        string serverXml = ScheduleHelperFactory.GetScheduleHelper().GetServerStatus();
        if(existingHandle!=0)
        {
          // The handle is matched as uppercase hex, e.g. 196609 searches for <LiveTV
          // handle="30001". The cut below removes that element up to the first </LiveTV> after it,
          // so this session is left out of both the summary and the checks below.
          string search = @"<LiveTV handle=""" + existingHandle.ToString("X") + @"""";
          if (serverXml.Contains(search))
          {
            int index = serverXml.IndexOf(search);
            string start = serverXml.Substring(0, index);
            serverXml = serverXml.Substring(index);
            string endSearch = @"</LiveTV>";
            serverXml = start + serverXml.Substring(serverXml.IndexOf(endSearch)+endSearch.Length);
          }
        }

        string comparison = "";
        doc.LoadXml(serverXml);
        XmlNodeList deviceNodes = doc.SelectNodes(@"/Status/Device");

        // Each device adds "CaptureSource:" and its oid, then the inner XML of its Recording and
        // remaining LiveTV elements, then a blank line. With no Device nodes, serverXml stays the
        // raw status text.
        foreach (XmlNode deviceNode in deviceNodes)
        {
          int oid = Int32.Parse(deviceNode.Attributes["oid"].InnerText);
          comparison += "CaptureSource:" + oid;
          foreach (XmlNode recordingNode in deviceNode.SelectNodes("Recording"))
          {
            comparison += "\r\n" + recordingNode.InnerXml;
          }
          foreach (XmlNode livetvNode in deviceNode.SelectNodes("LiveTV"))
          {
            if(existingHandle == 0 || livetvNode.Attributes["handle"].InnerText != existingHandle.ToString("X"))
            {
              comparison += "\r\n" + livetvNode.InnerXml;
            }
          }
          comparison += "\r\n\r\n";
          serverXml = comparison;
        }
        // The group index is part of the cache key, so changing group forces a rebuild even when
        // device activity is unchanged.
        serverXml = "Group:" + lastGroupIndex + "\r\n" + serverXml;
        if (serverXml == lastServerStatusXml)
        {
          return lastChannelList;
        }

        reloaded = true;
        // The upper 16 bits of the handle are the capture source oid, e.g. 196609 (0x30001) gives
        // 3, and no handle gives 0.
        int occupiedCaptureSource = existingHandle >> 16;
        bool reduceListForThisCaptureSource = false;
        // Filtering starts once any device still has a Recording or LiveTV element. Otherwise the
        // group list is cached and returned as loaded.
        foreach (XmlNode deviceNode in deviceNodes)
        {
          if (Int32.Parse(deviceNode.Attributes["oid"].InnerText) == occupiedCaptureSource)
          {
            if (deviceNode.SelectNodes("Recording").Count > 0 || deviceNode.SelectSingleNode("LiveTV") != null)
            {
              reduceListForThisCaptureSource = true;
              break;
            }
          }
          else if (deviceNode.SelectSingleNode("Recording") != null || deviceNode.SelectSingleNode("LiveTV") != null)
          {
            reduceListForThisCaptureSource = true;
            break;
          }
        }

        if (reduceListForThisCaptureSource)
        {
          reducedList = true;
          SortedDictionary<long, Channel> sortedChannels = new SortedDictionary<long, Channel>();
          List<TalneNia.Visible.CaptureSource> captureSources = TalneNia.Visible.CaptureSource.LoadAll();
          Dictionary<int,TalneNia.Visible.CaptureSource> captureSourceLookup = new Dictionary<int, TalneNia.Visible.CaptureSource>();
          foreach (TalneNia.Visible.CaptureSource captureSource in captureSources)
            captureSourceLookup[captureSource.OID] = captureSource;

          List<int> foundChannelOIDs = new List<int>();

          foreach (XmlNode deviceNode in deviceNodes)
          {
            int oid = Int32.Parse(deviceNode.Attributes["oid"].InnerText);

            // A device oid missing from captureSourceLookup throws here, and the catch then
            // returns the unfiltered group list.
            if (!captureSourceLookup[oid].Present || !captureSourceLookup[oid].Enabled)
              continue;

            if (oid == occupiedCaptureSource)
            {
              if ((deviceNode.SelectNodes("Recording").Count) > 0 || deviceNode.SelectNodes("LiveTV").Count>0)
              {
                // A busy device adds only the channel OIDs the server lists as available, and a
                // null reply adds none. foundChannelOIDs stops a channel being loaded again when
                // several devices report it.
                string xml = ScheduleHelperFactory.GetScheduleHelper().GetMultiAvailable(oid);
                if (xml != null)
                {
                  XmlDocument d = new XmlDocument();
                  d.XmlResolver = null;
                  d.LoadXml(xml);
                  foreach (XmlNode multiAvailableNode in d.SelectNodes("/Available/ChannelOID"))
                  {
                    int channelOID = Int32.Parse(multiAvailableNode.InnerText);
                    if(!foundChannelOIDs.Contains(channelOID))
                    {
                      foundChannelOIDs.Add(channelOID);
                      Channel channel = Channel.LoadByOID(channelOID);
                      sortedChannels[SortKey(channel)] = channel;
                    }
                  }
                }

              }
              else
              {
                // So we are on this capture source but not occupied, but there are no other conflicts, so 
                // just load available on this capture source
                List<Channel> channels = Channel.LoadForCaptureSource(oid);
                foreach (Channel c in channels)
                {
                  sortedChannels[SortKey(c)] = c;
                }
              }
            }
            else if ((deviceNode.SelectSingleNode("Recording") != null) || (deviceNode.SelectSingleNode("LiveTV") != null))
            {
              string xml = ScheduleHelperFactory.GetScheduleHelper().GetMultiAvailable(oid);
              if (xml != null)
              {
                XmlDocument d = new XmlDocument();
                d.XmlResolver = null;
                d.LoadXml(xml);
                foreach (XmlNode multiAvailableNode in d.SelectNodes("/Available/ChannelOID"))
                {
                  int channelOID = Int32.Parse(multiAvailableNode.InnerText);
                  if (!foundChannelOIDs.Contains(channelOID))
                  {
                    foundChannelOIDs.Add(channelOID);
                    Channel channel = Channel.LoadByOID(channelOID);
                    sortedChannels[SortKey(channel)] = channel;
                  }
                }
              }

            }
            else
            {
              List<Channel> channels = Channel.LoadForCaptureSource(oid);
              foreach (Channel c in channels)
              {
                sortedChannels[SortKey(c)] = c;
              }
            }

          }

          // Channels are matched to the group by number and minor rather than by object. They come
          // out in SortKey order because SortedDictionary enumerates its keys sorted.
          HashSet<long> groupKeys = new HashSet<long>(availableChannels.Select(SortKey));
          availableChannels = new List<Channel>();
          foreach(long numMinor in sortedChannels.Keys)
          {
            if (groupKeys.Contains(numMinor))
              availableChannels.Add(sortedChannels[numMinor]);
          }
        }

        // The cache is updated only after a full rebuild. An exception skips this, and the list
        // loaded before the try is returned.
        lastChannelList = availableChannels;
        lastServerStatusXml = serverXml;

      }
      catch (Exception)
      {
      }
      return availableChannels;
    }
  }
}
