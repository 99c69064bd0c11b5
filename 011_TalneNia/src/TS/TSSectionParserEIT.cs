/*
 * Decodes DVB event information table sections into EPGEvent listings for a fixed set of channels.
 * The constructor builds a lookup from service, transport stream and original network id keys to
 * channels, and fills the shared genre table. Parse is then called once per section. It resolves
 * the section's service to a channel, walks each event and its descriptors, and appends finished
 * events to a per-table, per-service record. EPGComplete reports when no event has been kept for
 * over six seconds, and GetListings then flattens every recorded event into one list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using NorveRix;
using System.IO;

namespace TalneNia.TS
{
  public class TSSectionParserEIT : TSSectionParser
  {
    #region Private Members

    /// <summary>
    /// Per-record state for one table id and service: which section numbers have arrived, the
    /// channel the service resolved to (null when no key matched), and the events kept so far. A
    /// repeated section number sets complete.
    /// </summary>
    private class ServiceListings
    {
      public int sid;
      public int tsid;
      public int last_section_number;
      public bool complete;
      public Channel channel;
      /// <summary>
      /// Section numbers already handled for this record; a second copy of any of them is never
      /// decoded again.
      /// </summary>
      public List<int> section_numbers = new List<int>();
      public List<EPGEvent> listings = new List<EPGEvent>();
    }

    Channel dummyChannel;
    string preferredLangDVBEPG;
    bool strictMappings;

    /// <summary>
    /// Keyed by table id in hex plus the service, transport stream and original network ids, e.g.
    /// "50:4164:2050:2", so each EIT table id keeps a separate record for the same service.
    /// </summary>
    Dictionary<string, ServiceListings> serviceListings = new Dictionary<string, ServiceListings>();
    /// <summary>
    /// Maps "sid:tsid:onid" strings, and variants with 0 in place of an id, to channels; with
    /// strict mappings on non-Windows platforms the channel's own EPG mapping string is the key
    /// instead.
    /// </summary>
    Dictionary<string, Channel> channelLookup = new Dictionary<string, Channel>();
    /// <summary>
    /// Time the most recent event was kept; EPGComplete measures the quiet period from here, and
    /// Clear resets it.
    /// </summary>
    DateTime lastListing = DateTime.Now;

    public bool DebugMode { get; set; } = true;

    /// <summary>
    /// Season and episode patterns: this one matches markers such as "S2E5" or "s02.Ep05"; the next
    /// four match parenthesised forms such as "(Ep. 3:10/s2", "(Ep 3/s2", "(Ep. 3:10" and "(Ep 3".
    /// </summary>
    Regex regex = new Regex("S(?<SeasonNumber>\\d+).?E[p]?(?<EpisodeNumber>\\d+)", RegexOptions.IgnoreCase);
    Regex regex2 = new Regex("\\(Ep[.]? (?<EpisodeNumber>\\d+):(?<EpisodeCount>\\d+)/s(?<SeasonNumber>\\d+)", RegexOptions.IgnoreCase);
    Regex regex3 = new Regex("\\(Ep[.]? (?<EpisodeNumber>\\d+)/s(?<SeasonNumber>\\d+)", RegexOptions.IgnoreCase);
    Regex regex4 = new Regex("\\(Ep[.]? (?<EpisodeNumber>\\d+):(?<EpisodeCount>\\d+)", RegexOptions.IgnoreCase);
    Regex regex5 = new Regex("\\(Ep[.]? (?<EpisodeNumber>\\d+)", RegexOptions.IgnoreCase);

    /// <summary>
    /// Every distinct item description met in extended event descriptors, gathered across all
    /// events this instance parses.
    /// </summary>
    List<string> itemList = new List<string>();
    HashSet<string> tvnz = new HashSet<string>();

    static bool isLinux = RuntimePlatform.IsLinux();

    #endregion

    #region Constructors

    /// <summary>
    /// Reads the preferred EPG language (default "eng") and the strict-mapping setting, then
    /// registers each channel in channelLookup under keys built from the first of its mappings with
    /// a positive SID. The break at the end of the inner loop stops after that first mapping, so
    /// later mappings on the same channel are never registered.
    /// </summary>
    public TSSectionParserEIT(int pid, List<Channel> channels)
      : base(pid)
    {
      preferredLangDVBEPG = SettingsHelper.GetInstance().GetSetting("/Settings/General/PreferredLangDVBEPG", "eng");
      strictMappings = SettingsHelper.GetInstance().GetSetting("/Settings/General/EPGStrictMappings", false);
      Logger.Verbose("TSSectionParserEIT");
      if (pid == 0x0bbb)
      {
        Logger.Debug("TSSectionParserEIT freesat contains " + channels.Count.ToString() + " channels");
      }
      if (strictMappings) Logger.Debug(string.Format("Strict EPG mappings {0}",
        strictMappings));
      foreach (Channel ch in channels)
      {
        foreach (ChannelMapping epgMap in ch.Mappings)
        {
          if (epgMap.SID > 0)
          {
            string key = epgMap.SID.ToString() + ":" + epgMap.TSID.ToString() + ":" + epgMap.ONID.ToString();
            // On non-Windows platforms with strict mappings, the channel's deserialized EPG
            // mapping replaces the id key. If any channel has none, strictMappings is switched off
            // for that channel, for every later channel and for all lookups in Parse. Channels
            // registered before that point keep only their strict key.
            if (strictMappings && !RuntimePlatform.IsWindows())
            {
              Epg_Mapping epgMapping = ch.DeSerialiazeEpgMapping();
              if (epgMapping == null)
              {
                strictMappings = false;
                Logger.Debug(string.Format("Strict EPG mappings {0}",
                  strictMappings));
              }
              else
              {
                key = epgMapping.Mapping;
              }
            }
            channelLookup[key] = ch;

            Logger.Verbose("key:" + key + "    channel:" + ch.Name);
            // Parse falls back to keys with 0 for the transport stream or network id, so these
            // entries let a section whose TSID or ONID differs still reach this channel. For
            // example, mapping 4164:2050:2 also answers to 4164:2050:0 and 4164:0:2.
            if (!strictMappings)
            {
              string key2 = epgMap.SID.ToString() + ":" + epgMap.TSID.ToString() + ":0";
              channelLookup[key2] = ch;

              string key3 = epgMap.SID.ToString() + ":0:" + epgMap.ONID.ToString();
              channelLookup[key3] = ch;
            }

            // Linux freesat work around
            if(isLinux && !strictMappings)
            {
              string key4 = epgMap.SID.ToString() + ":0:" + epgMap.ONID.ToString();
              channelLookup[key4] = ch;

              string key5 = epgMap.SID.ToString() + ":0:0";
              channelLookup[key5] = ch;

              string key6 = epgMap.SID.ToString() + ":" + 0.ToString();
              channelLookup[key6] = ch;
            }

            break;
          }
        }
      }

      // genreMapping is static, so the first instance builds the table and all later instances
      // share it. Each key holds content nibble 1 in its upper four bits and nibble 2 in its lower
      // four, e.g. 0x43 is nibble 1 = 4, nibble 2 = 3.
      if (genreMapping == null)
      {
        genreMapping = new Dictionary<int, string>();
        genreMapping.Add(0x10, "Movie / Drama");
        genreMapping.Add(0x11, "Detective / Thriller");
        genreMapping.Add(0x12, "Adventure / Western / War");
        genreMapping.Add(0x13, "Science fiction / Fantasy / Horror");
        genreMapping.Add(0x14, "Comedy");
        genreMapping.Add(0x15, "Soap / Melodrama / Folkloric");
        genreMapping.Add(0x16, "Romance");
        genreMapping.Add(0x17, "Serious / Classical /Religious / Historical movie / Drama");
        genreMapping.Add(0x18, "Adult movie / Drama");
        genreMapping.Add(0x20, "News / Current affairs");
        genreMapping.Add(0x21, "News / Weather report");
        genreMapping.Add(0x22, "News magazine");
        genreMapping.Add(0x23, "Documentary");
        genreMapping.Add(0x24, "Discussion / Interview / Debate");
        genreMapping.Add(0x30, "Show / Game show");
        genreMapping.Add(0x31, "Game show / Quiz / Contest");
        genreMapping.Add(0x32, "Variety show");
        genreMapping.Add(0x33, "Talk show");
        genreMapping.Add(0x40, "Sports");
        genreMapping.Add(0x41, "Special event");
        genreMapping.Add(0x42, "Sports magazine");
        genreMapping.Add(0x43, "Football / Soccer");
        genreMapping.Add(0x44, "Tennis / Squash");
        genreMapping.Add(0x45, "Team sports");
        genreMapping.Add(0x46, "Athletics");
        genreMapping.Add(0x47, "Motor sport");
        genreMapping.Add(0x48, "Water sport");
        genreMapping.Add(0x49, "Winter sports");
        genreMapping.Add(0x4A, "Equestrian");
        genreMapping.Add(0x4B, "Martial sports");
        genreMapping.Add(0x50, "Childrens / Youth");
        genreMapping.Add(0x51, "Pre-school children's programmes");
        genreMapping.Add(0x52, "Entertainment programmes for 6 To14");
        genreMapping.Add(0x53, "Entertainment programmes for 10 to 16");
        genreMapping.Add(0x54, "Informational / Educational / School programmes");
        genreMapping.Add(0x55, "Cartoons / Puppets");
        genreMapping.Add(0x60, "Music / Ballet / Dance");
        genreMapping.Add(0x61, "Rock / Pop");
        genreMapping.Add(0x62, "Serious music / Classical music");
        genreMapping.Add(0x63, "Folk / Traditional music");
        genreMapping.Add(0x64, "Jazz");
        genreMapping.Add(0x65, "Musical / Opera");
        genreMapping.Add(0x66, "Ballet");
        genreMapping.Add(0x70, "Arts / Culture");
        genreMapping.Add(0x71, "Performing Arts");
        genreMapping.Add(0x72, "Fine arts");
        genreMapping.Add(0x73, "Religion");
        genreMapping.Add(0x74, "Popular culture / Traditional arts");
        genreMapping.Add(0x75, "Literature");
        genreMapping.Add(0x76, "Film / Cinema");
        genreMapping.Add(0x77, "Experimental film / video");
        genreMapping.Add(0x78, "Broadcasting / Press");
        genreMapping.Add(0x79, "New media");
        genreMapping.Add(0x7A, "Arts / Culture magazines");
        genreMapping.Add(0x7B, "Fashion");
        genreMapping.Add(0x80, "Social / Political / Economics");
        genreMapping.Add(0x81, "Magazines / Reports / Documentary");
        genreMapping.Add(0x82, "Economics / Social advisory");
        genreMapping.Add(0x83, "Remarkable people");
        genreMapping.Add(0x90, "Education / Science / Factual");
        genreMapping.Add(0x91, "Nature / Animals / Environment");
        genreMapping.Add(0x92, "Technology / Natural sciences");
        genreMapping.Add(0x93, "Medicine / Physiology / Psychology");
        genreMapping.Add(0x94, "Foreign countries / Expeditions");
        genreMapping.Add(0x95, "Social / Spiritual sciences");
        genreMapping.Add(0x96, "Further education");
        genreMapping.Add(0x97, "Languages");
        genreMapping.Add(0xA0, "Leisure / Hobbies");
        genreMapping.Add(0xA1, "Tourism / Travel");
        genreMapping.Add(0xA2, "Handicraft");
        genreMapping.Add(0xA3, "Motoring");
        genreMapping.Add(0xA4, "Fitness & health");
        genreMapping.Add(0xA5, "Cooking");
        genreMapping.Add(0xA6, "Advertisement / Shopping");
        genreMapping.Add(0xA7, "Gardening");
        genreMapping.Add(0xB0, "Original language");
        genreMapping.Add(0xB1, "Black & white");
        genreMapping.Add(0xB2, "Unpublished");
        genreMapping.Add(0xB3, "Live broadcast");
        genreMapping.Add(0xF0, "Drama");
      }
    }

    /// <summary>
    /// Returns true once more than six seconds have passed since the last kept event, or since
    /// construction or Clear if none was kept. Each kept event restarts that wait.
    /// </summary>
    public bool EPGComplete()
    {
      if ((DateTime.Now - lastListing).TotalSeconds > 6)
      {
        return true;
      }

      return false;
    }

    #endregion

    #region Genres

    static Dictionary<int, string> genreMapping = null;

    /// <summary>
    /// Adds up to two genre names: the general one for nibble 1 alone and, when nibble 2 is
    /// non-zero, the specific one. For example, nibbles 4 and 3 add "Sports" (0x40) then "Football
    /// / Soccer" (0x43), while 4 and 0 add only "Sports". Codes missing from the table add nothing.
    /// It needs genreMapping to have been built by a constructor first.
    /// </summary>
    public void AddGenre(EPGEvent epgEvent, int content_nibble_1, int content_nibble_2)
    {
      int key = (content_nibble_1 << 4);

      // Builtin genres
      if(genreMapping.ContainsKey(key))
      {
        epgEvent.Genres.Add(genreMapping[key]);
      }

      // Freesat genres
      //  If set to 0 then disregard the nibble_2 field  
      if (content_nibble_2 != 0)
      {
        key = (content_nibble_1 << 4) | content_nibble_2;
        if(genreMapping.ContainsKey(key))
        {
          epgEvent.Genres.Add(genreMapping[key]);
        }
      }
    }

    #endregion

    #region Parsing

    /// <summary>
    /// Numbers the dump files written by GetListings; it is static, so the sequence is shared by
    /// every instance.
    /// </summary>
    static int dumpFileCount = 0;

    /// <summary>
    /// Returns true only when a new section for a mapped service was decoded. It returns false for
    /// empty input, table ids outside 0x50-0x6F, a header shorter than 12 bytes or with bit 0 of
    /// byte 5 clear, an unmapped service, or a repeated section number.
    /// </summary>
    public override bool Parse(byte[] data, int length)
    {
      // Never reads past the buffer, even when the caller passes a longer length.
      if (length > data.Length) length = data.Length;
      if (length < 1) return false;

      byte table_id = data[0];

      // Can be used to by satellite and cable providers
      if (table_id >= 0x50 && table_id <= 0x6F)
      {
        Logger.Verbose("table_id=0x" + table_id.ToString("X"));

        // The header fields read below reach byte 11, so the 12-byte minimum is checked before the
        // flag bit is tested.
        bool section_syntax_indicator = length >= 12 && ((((data[5] >> 0) & 0x01)) > 0);

        if (section_syntax_indicator)
        {
          // With the four CRC bytes removed, every later bounds check stops at the end of the
          // event data.
          length -= 4; //Adjust length to remove trailing CRC

          int section_number = data[6];
          int last_section_number = data[7];
          // Each id is a big-endian 16-bit value, e.g. bytes 0x10 0x44 give service 4164.
          int service_id = (data[3] << 8) | data[4];
          int transport_stream_id = (data[8] << 8) | data[9];
          int original_network_id = (data[10] << 8) | data[11];

          string listings_name = table_id.ToString("X") + ":" + service_id.ToString() + ":" + transport_stream_id.ToString() + ":" + original_network_id.ToString();

          // The channel is resolved only when a record is first created, so later sections of the
          // same record never change it. Keys are tried in this order: exact, sid:0:onid,
          // sid:tsid:0, then sid:0:0 on Linux without strict mappings.
          if (!serviceListings.ContainsKey(listings_name))
          {
            serviceListings[listings_name] = new ServiceListings();
            serviceListings[listings_name].last_section_number = last_section_number;

            string key = service_id.ToString() + ":" + transport_stream_id.ToString() + ":" + original_network_id.ToString();
            if(channelLookup.ContainsKey(key))
            {
              serviceListings[listings_name].channel = channelLookup[key];
            }
            else
            {
              // Freesat seems to get the wrong TSID so correct the key
              key = service_id.ToString() + ":0:" + original_network_id.ToString();
              if (channelLookup.ContainsKey(key))
              {
                serviceListings[listings_name].channel = channelLookup[key];
              }
              else
              {
                // Freesat seems to get the wrong ONID so correct the key
                key = service_id.ToString() + ":" + transport_stream_id.ToString() + ":0";
                if (channelLookup.ContainsKey(key))
                {
                  serviceListings[listings_name].channel = channelLookup[key];
                }
                else
                {
                  if (isLinux && !strictMappings)
                  {
                    key = service_id.ToString() + ":0:0";
                    if (channelLookup.ContainsKey(key))
                    {
                      serviceListings[listings_name].channel = channelLookup[key];
                    }
                  }
                }
              }
            }

            // Only picks a log level for an unresolved service; the record stays with a null
            // channel.
            if(serviceListings[listings_name].channel == null)
            {
              if (serviceListings.Count == 1 && serviceListings[serviceListings.First().Key].sid == service_id)
              {
                Logger.Debug(string.Format("Strict mapping misses sid match {0} {1}",
                  listings_name, serviceListings[serviceListings.First().Key]));
              }
              else
              {
                Logger.Verbose("Unable to find any channels with mapping: " + listings_name);
              }
            }
          }

          ServiceListings listing = serviceListings[listings_name];

          // The number is recorded before the channel check, so a repeat from an unmapped service
          // also reaches the else branch and marks its record complete.
          if (!listing.section_numbers.Contains(section_number))
          {
            listing.section_numbers.Add(section_number);

            if (listing.channel == null) return false;

            bool dump = false;
            if (Logger.VerboseEnabled()) dump = true;

            if (dump)
            {
              Logger.Debug("EIT: " + listings_name +
                "  section_number=" + section_number.ToString() +
                "   last_section_number=" + last_section_number.ToString());
            }

            // Events start at byte 14, right after the fixed header fields that follow the table
            // id.
            int offset = 14;

            while (offset < length)
            {
              // Each event needs 12 fixed bytes: 2 for the event id, 5 for the start time, 3 for
              // the duration and 2 holding the descriptor loop length. A shorter tail ends the
              // section.
              if (offset + 12 > length) break;

              EPGEvent epgEvent = new EPGEvent();
              epgEvent.ChannelOID = listing.channel.OID;

              offset+=2;  // event_id

              bool DescriptionIsExtended = false;
              // Holds this event's extended-descriptor items, keyed by item description.
              Dictionary<string, string> items = new Dictionary<string, string>();

              // start time
              int event_mjd = (data[offset] << 8) | data[offset + 1];
              offset+=2;
              int event_hour = BCDToInt(data[offset]); offset++;
              int event_minute = BCDToInt(data[offset]); offset++;
              int event_seconds = BCDToInt(data[offset]); offset++;
              // The start time is a 16-bit MJD day followed by hours, minutes and seconds in BCD.
              // For example, MJD 40588 with 0x12 0x30 0x00 gives 1970-01-02 12:30:00 UTC, the time
              // base the broadcast standard gives it.
              epgEvent.StartTime = MJD_TO_UNIX_TIME(event_mjd);
              epgEvent.StartTime = epgEvent.StartTime.AddSeconds(event_hour * 60 * 60 + event_minute * 60 + event_seconds);

              // duration
              int duration = DVBDurationToLongSecs(data, offset);
              offset += 3;
              epgEvent.EndTime = epgEvent.StartTime;
              epgEvent.EndTime = epgEvent.EndTime.AddSeconds(duration);

              // Only the low 12 bits of these two bytes form the loop length; e.g. 0x80 0x2A gives
              // 42 bytes of descriptors.
              int descriptors_loop_length = ((data[offset] & 0x0F) << 8) | data[offset + 1];
              offset += 2;

              // Titles and descriptions are collected per language during the descriptor loop, and
              // the final choice is made after it.
              string detailsLanguage = null;
              Dictionary<string, string> title = new Dictionary<string, string>();
              Dictionary<string, string> description = new Dictionary<string, string>();
              Dictionary<string, string> description_ext = new Dictionary<string, string>();

              if (dump)
              {
                Logger.Debug(" - " + epgEvent.StartTime.ToShortDateString() + " " + 
                  epgEvent.StartTime.ToShortTimeString());
              }

              int descriptors_loop_end = offset + descriptors_loop_length;
              // An event whose descriptors would run past the data ends the whole section. That
              // event is dropped, but the method still returns true.
              if (descriptors_loop_end > length) break;

              // Each descriptor needs its tag and length bytes. One whose body would overrun the
              // event's loop ends the loop.
              while (offset + 2 <= descriptors_loop_end)
              {
                int descriptor_tag = data[offset]; offset++;
                int descriptor_length = data[offset]; offset++;
                int descriptor_end = offset + descriptor_length;
                if (descriptor_end > descriptors_loop_end) break;

                // Nothing from this descriptor reaches the event; with dump on, its linkage type
                // byte is logged.
                if (descriptor_tag == 0x4A && descriptor_length >= 7) // linkage descriptor
                {
                  if(dump) Logger.Debug("    linkage descriptor");

                  int transport_stream_id_l = data[offset];
                  int original_network_id_l = data[offset+1];
                  int service_id_l = data[offset+2];
                  int service1 = data[offset+3];
                  int service2 = data[offset+4];
                  int service3 = data[offset+5];
                  int linkage_type = data[offset+6];

                  if (dump)
                  {
                    Logger.Debug("     - linkage type 0x" + linkage_type.ToString("X"));
                  }
                }
                else if (descriptor_tag == 0x4E && descriptor_length >= 6) // extended event descriptor
                {
                  // The descriptor number nibbles only appear in the debug log; text is joined in
                  // arrival order instead.
                  int descriptor_number = (data[offset] & 0xF0) >> 4;
                  int last_descriptor_number = data[offset] & 0x0F;
                  offset++;

                  if(dump)
                  {
                    Logger.Debug("    extended event descriptor (descriptor_number=" + descriptor_number.ToString() + ")");
                  }

                  bool useDescription = true;
                  string language = "";
                  language += (char)data[offset];
                  language += (char)data[offset+1];
                  language += (char)data[offset+2];

                  // offset now points at the language code. The item block starts after the
                  // language code and its length byte, and items_end lands on the text length
                  // byte.
                  int length_of_items = data[offset+3];
                  int items_end = offset + 4 + length_of_items;
                  // Items are read only when the text length byte still lies inside the
                  // descriptor.
                  if(length_of_items != 0 && items_end < descriptor_end)
                  {
                    int consumed1 = 0;
                    while(consumed1 < length_of_items)
                    {
                      int offset1 = offset+4+consumed1;
                      int item_description_length = data[offset1];
                      consumed1 += 1;
                      offset1 += 1;

                      // The test uses >= because the item's own length byte must also fit before
                      // items_end.
                      if (offset1 + item_description_length >= items_end) break;

                      string item_description = DVBString.ParseString(data, offset1, item_description_length);
                      consumed1 += item_description_length;
                      offset1 += item_description_length;
 
                      int item_length = data[offset1];
                      consumed1 += 1;
                      offset1 += 1;

                      if (offset1 + item_length > items_end) break;

                      string item = DVBString.ParseString(data, offset1, item_length);
                      consumed1 += item_length;
                      offset1 += item_length;

                      // A repeated item description within one event overwrites the earlier value
                      // in items.
                      if(!itemList.Contains(item_description))
                      {
                        itemList.Add(item_description);
                      }
                      items[item_description] = item;
                      
                      if(dump)
                      {
                          Logger.Debug("     " + item);
                      }
                    }
                  }

                  // When the items fill the descriptor, there is no text length byte and the text
                  // length is taken as 0.
                  int text_length = items_end < descriptor_end ? data[items_end] : 0;

                  if(useDescription && text_length > 0 && items_end + 1 + text_length <= descriptor_end)
                  {
                    // detailsLanguage holds the language of the first short or extended descriptor seen.
                    // Its title and description are used as the defaults after the loop.
                    if(detailsLanguage == null)
                    {
                      detailsLanguage = language;
                    }

                    if(!description_ext.ContainsKey(language))
                    {
                      description_ext[language] = "";
                    }
                    // Texts from successive extended descriptors in the same language are appended
                    // in arrival order, so text split across several descriptors reads as one
                    // string. offset+5+length_of_items is items_end + 1, the first text byte.
                    description_ext[language] = description_ext[language] + DVBString.ParseString(data, offset+5+length_of_items, text_length);                    
                  }
                }
                else if(descriptor_tag == 0x4D && ShortEventFits(data, offset, descriptor_end)) // short event descriptor
                {
                  if(dump) Logger.Debug("    short event descriptor");

                  string language = "";
                  language += (char)data[offset];
                  language += (char)data[offset+1];
                  language += (char)data[offset+2];
                  if(detailsLanguage == null)
                  {
                    detailsLanguage = language;
                  }

                  // If a content identifier descriptor earlier in the loop set UniqueID while the
                  // title was still empty, the title is prefixed here, matching the title-first
                  // form that branch builds.
                  bool uniqueIdRequired = false;
                  if (epgEvent.Title == "" && epgEvent.UniqueID.Length > 0)
                  {
                    uniqueIdRequired = true;
                  }

                  // Freesat contains multiple titles with the same language. 
                  int event_name_length = data[offset+3];
                  string event_name = DVBString.ParseString(data, offset+4, event_name_length);

                  // A later short descriptor in the same language replaces the stored title.
                  // epgEvent.Title takes the first one seen, or any one in the preferred language.
                  title[language] = event_name;

                  if(string.IsNullOrEmpty(epgEvent.Title) || language == preferredLangDVBEPG)
                  {
                    epgEvent.Title = title[language];
                  }

                  if(dump)
                  {
                      Logger.Debug("     " + epgEvent.Title);
                  }

                  if (uniqueIdRequired)
                  {
                    epgEvent.UniqueID = epgEvent.Title + epgEvent.UniqueID;
                  }

                  // The text length byte follows the event name.
                  int offset1 = offset + 4 + event_name_length;

                  int text_length = data[offset1];
                  offset1+=1;

                  if (!DescriptionIsExtended)
                  {
                    description[language] = DVBString.ParseString(data, offset1, text_length);

                    if(string.IsNullOrEmpty(epgEvent.Description) || language == preferredLangDVBEPG)
                    {
                      epgEvent.Description = description[language];
                    }
                  }

                  if(dump)
                  {
                      Logger.Debug("     " + epgEvent.Description);
                  }
                }
                else if(descriptor_tag == 0x50)
                {
                  // component descriptor
                }
                else if(descriptor_tag == 0x54)
                {
                    if(dump)
                        Logger.Debug("    content descriptor (genre)");
                    // Each content entry is two bytes. Only the first, holding the two nibbles, is
                    // used; i += 2 skips the second.
                    for(int i = 0; i < descriptor_length;i+=2)
                    {
                      int content_nibble_1 = (data[offset + i] & 0xF0) >> 4;
                      int content_nibble_2 = (data[offset + i] & 0x0F);

                      AddGenre(epgEvent, content_nibble_1, content_nibble_2);
                    }
                }
                else if (descriptor_tag == 0x55) // parental rating descriptor
                {
                  if (dump)
                    Logger.Debug("    parental rating descriptor");

                  // Only the first country entry is read. Ratings 1 to 15 become an age of rating
                  // + 3, e.g. "GBR" with 0x09 gives "GBR 12"; 0 and values above 0x0F leave Rating
                  // unchanged.
                  if (descriptor_length >= 4)
                  {
                    string country_code = "";

                    country_code += (char)data[offset];
                    country_code += (char)data[offset+1];
                    country_code += (char)data[offset+2];

                    int rating = data[offset + 3];
                    if (rating > 0 && rating <= 0x0F)
                    {
                      int ageOrClass = rating + 3;
                      string agestring = string.Format("{0} {1}",country_code, ageOrClass);
                      
                      epgEvent.Rating = agestring;
                    }
                  }
                }
                else if (descriptor_tag == 118) // content_identifier_descriptor
                {
                  if (dump)
                    Logger.Debug("    content_identifier_descriptor");

                  // Each entry starts with a byte holding the CRID type in its upper six bits and
                  // the location in its lower two. Location 0 carries a length and the CRID bytes
                  // inline, location 1 a two-byte reference that is skipped, and other locations
                  // consume only that first byte. offset may move freely here because it is reset
                  // to descriptor_end afterwards.
                  int descriptors_loop_end_2 = offset + descriptor_length;
                  while (offset < descriptors_loop_end_2) 
                  { 
                    int crid_type =  data[offset] >> 2;
                    int crid_loc = data[offset] & 0x03;
                    offset++;
                    if(crid_loc == 0)
                    {
                      if (offset >= descriptors_loop_end_2) break;
                      int crid_length =  data[offset];
                      offset++;
                      if (offset + crid_length > descriptors_loop_end_2) break;
                      // Only the first CRID of type 0x01 or 0x31 is used. It builds the
                      // XML-escaped title without a "New: " prefix, followed by the CRID text;
                      // e.g. title "New: Tom & Jerry" with CRID "/ab1" gives "Tom &amp;
                      // Jerry/ab1". A "littleBe: " prefix is also removed from the event title
                      // itself.
                      if(epgEvent.UniqueID == "")
                      {
                        if(crid_type == 0x31 || crid_type == 0x01)
                        {
                          if(epgEvent.Title.StartsWith("littleBe:"))
                          {
                            epgEvent.Title = epgEvent.Title.Replace("littleBe: ","");
                          }
                          string title2 = epgEvent.Title;
                          if(title2.StartsWith("New:"))
                          {
                            title2 = title2.Replace("New: ","");
                          }
                          epgEvent.UniqueID = System.Security.SecurityElement.Escape(title2);
                          epgEvent.UniqueID += Encoding.UTF8.GetString(data, offset,crid_length);
                        }
                      }
                      offset += crid_length;
                    } 
                    else if(crid_loc == 0x01)
                    {
                      offset++;
                      offset++;                        
                    }
                  }
                }
                else
                {
                    if(dump)
                        Logger.Debug("   tag: "+descriptor_tag.ToString("X")+" len: "+descriptor_length.ToString());
                }

                // Jumping to descriptor_end, whatever the branch consumed, keeps unknown tags and
                // partial reads from misaligning the next descriptor.
                offset = descriptor_end;
              }

              // Likewise realigns to the next event after the descriptor loop.
              offset = descriptors_loop_end;

              // An event with no short or extended descriptor has no detailsLanguage and is dropped.
              // lastListing is updated only when an event is kept.
              if (detailsLanguage != null)
              {
                // The detailsLanguage title is used only when a short descriptor exists in that language;
                // otherwise the title set during the descriptor loop is kept.
                if (title.ContainsKey(detailsLanguage)) epgEvent.Title = title[detailsLanguage];
                // When titles exist in several languages, the preferred-language title overrides
                // the detailsLanguage one.
                if (title.Count > 1 && detailsLanguage != preferredLangDVBEPG && title.ContainsKey(preferredLangDVBEPG))
                {
                  epgEvent.Title = title[preferredLangDVBEPG];
                }

                // For "deu", the short description chosen during the loop is kept as a candidate
                // subtitle before Description is rebuilt below.
                string subtitle = null;
                if (detailsLanguage == "deu" && !string.IsNullOrEmpty(epgEvent.Description))
                {
                  // the extended info is stored in the German short decription feild
                  subtitle = epgEvent.Description;
                }

                string langBestDescription = detailsLanguage;
                // The description is the detailsLanguage short text. When more than one language
                // is present, the preferred language wins, and if that text is empty the first
                // non-empty one in dictionary order is used. langBestDescription records which
                // language won, so the matching extended text can be picked.
                epgEvent.Description = description.ContainsKey(detailsLanguage) ? description[detailsLanguage] : "";
                if (description.Count > 1 && description.ContainsKey(preferredLangDVBEPG))
                {
                  epgEvent.Description = description[preferredLangDVBEPG];
                  langBestDescription = preferredLangDVBEPG;
                  if (epgEvent.Description == "")
                  {
                    foreach (string lang in description.Keys)
                    {
                      string nextDescription = description[lang];
                      if (nextDescription != "")
                      {
                        langBestDescription = lang;
                        epgEvent.Description = nextDescription;
                        break;
                      }
                    }
                  }
                }

                if (description_ext.Count > 0)
                {
                  string extDescription = "";
                  // Only extended text in the same language as the chosen short description is
                  // appended; extended text in other languages is not used.
                  if (description_ext.ContainsKey(langBestDescription))
                  {
                    extDescription = description_ext[langBestDescription];
                  }

                  if (extDescription != "")
                  {
                    // Work around no space at the end of around 7 Freesat title descriptions
                    if (!epgEvent.Description.EndsWith(" ") && !extDescription.StartsWith(" "))
                    {
                      epgEvent.Description += " ";
                    }

                    epgEvent.Description += extDescription;
                  }
                }

                if (subtitle != null)
                {
                  // the extended info is stored in the German short decription feild
                  if (subtitle.Length < epgEvent.Description.Length)
                  {
                    epgEvent.Subtitle = subtitle;
                    if (epgEvent.Description.StartsWith(subtitle))
                    {
                      epgEvent.Description = epgEvent.Description.Substring(epgEvent.Subtitle.Length).Trim();
                    }
                  }
                }

                // Items are appended last, in dictionary order, e.g. Director=X and Year=1999 add
                // " [Director: X, Year: 1999]".
                if (items.Count > 0)
                {
                  string extras = " [";
                  int count = 0;
                  foreach (string key in items.Keys)
                  {
                    string value = items[key];
                    if (count > 0)
                    {
                      extras += ", ";
                    }
                    count++;
                    extras += key + ": " + value;
                  }
                  extras += "]";

                  epgEvent.Description += extras;
                }

                // Only kept events restart the EPGComplete timer.
                listing.listings.Add(epgEvent);
                lastListing = DateTime.Now;
              }
            }

            // Returns true even when some events in the section were dropped.
            return true;
          }
          else
          {
            // A section number seen before is not decoded again; it marks the record complete
            // instead.
            listing.complete = true;

            return false;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Copies the events of every record that has a channel into a new list, in serviceListings
    /// order. The records keep their events, so a later call returns the same events again plus any
    /// added since.
    /// </summary>
    public List<EPGEvent> GetListings()
    {
      List<EPGEvent> list = new List<EPGEvent>();
      foreach (string key in serviceListings.Keys)
      {
        if (serviceListings[key].channel != null)
        {
          foreach (EPGEvent epgEvent in serviceListings[key].listings)
          {
            list.Add(epgEvent);
          }
        }
      }

      Logger.Debug("TSSecionParserEIT returning " + list.Count.ToString() + " listings");

      // With DumpListings on, each call writes the list, one ToString() per line, to a newly
      // numbered file. Any failure is logged and the list is still returned.
      if(SettingsHelper.GetInstance().GetSetting("/Settings/General/DumpListings", false))
      {
        
        string file = @"c:\temp\listings-" + dumpFileCount.ToString() + ".xml";
        dumpFileCount++;
        
        Logger.Debug("Dumping listings to: " + file);

        try
        {
          // Create a file to write to.
          using (StreamWriter sw = File.CreateText(file))
          {
            foreach (EPGEvent epgEvent in list)
            {
              sw.WriteLine(epgEvent.ToString());
            }
          }
        }
        catch (Exception excp)
        {
          Logger.Error("Unexpected error dumping listings: " + excp.ToString());
        }
      }
      return list;
    }

    /// <summary>
    /// Resets the base parser and restarts the quiet-period timer, so EPGComplete returns false
    /// until six more seconds pass without a kept event.
    /// </summary>
    public override void Clear()
    {
      base.Clear();
      lastListing = DateTime.Now;
    }

    #endregion

    #region Private methods

    /// <summary>
    /// The check needs 3 language bytes, the name length, and a text length byte that lies inside
    /// the descriptor, with the text ending at or before descriptor_end. For example, offset 100
    /// with end 110 and name length 3 puts the text length byte at 107, and a text length of 2 ends
    /// exactly at 110, which passes.
    /// </summary>
    private static bool ShortEventFits(byte[] data, int offset, int descriptor_end)
    {
      if (offset + 5 > descriptor_end) return false;
      int text_length_offset = offset + 4 + data[offset + 3];
      if (text_length_offset >= descriptor_end) return false;
      return text_length_offset + 1 + data[text_length_offset] <= descriptor_end;
    }

    /// <summary>
    /// Each nibble is one decimal digit, e.g. 0x45 gives 4 * 10 + 5 = 45.
    /// </summary>
    private int BCDToInt(byte v)
    {
      return ((v & 0xF0) >> 4) * 10 + (v & 0x0F);
    }

    private int DVBDurationToLongSecs(byte[] data, int offset)
    {
      int h = BCDToInt(data[offset]);
      int m = BCDToInt(data[offset + 1]);
      int s = BCDToInt(data[offset + 2]);
      return h * 3600 + m * 60 + s;
    }

    /// <summary>
    /// MJD 40587 is 1970-01-01, so the day count is shifted by that and scaled to seconds; the
    /// result has DateTimeKind.Utc. Days below 40587 give dates before 1970.
    /// </summary>
    private DateTime MJD_TO_UNIX_TIME(int mjd)
    {
      long unixTime = (long)((mjd - 40587) * 86400.0);
      DateTime UTCBaseTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
      return UTCBaseTime.AddSeconds(unixTime);
    }

    #endregion

  }
}
