using System;
using System.Collections.Generic;
using NorveRix;

namespace TalneNia.TS
{
    /// <summary>
    /// Parses OpenTV EPG sections, titles (tables 0xA0-0xA3, PIDs 0x30-0x37) and summaries (tables
    /// 0xA8-0xAB, PIDs 0x40-0x47). A section is for one OpenTV channel_id (the id the BAT's 0xB1
    /// descriptor gives, TSSectionParserBAT.GetOpenTVLCNs) and holds a day as an MJD; each event
    /// has an event_id and descriptors: 0xB5 title (start and duration in 2-second units from
    /// midnight of that day, a theme byte, two flag bytes, the text) and 0xB9 summary text.
    /// The text is compressed with the provider's Huffman table, which this tree lacks, so an
    /// event keeps its channel and times and an empty title and description. Events of channel_ids not in the channel map are dropped.
    /// </summary>
    public class TSSectionParserOPENTVTitle : TSSectionParser
    {
        private Dictionary<int, Channel> channels;
        private Dictionary<string, EPGEvent> events = new Dictionary<string, EPGEvent>();

        public TSSectionParserOPENTVTitle(int pid, Dictionary<int, Channel> channels) : base(pid)
        {
            this.channels = channels;
        }

        public override void Clear()
        {
            base.Clear();
            events = new Dictionary<string, EPGEvent>();
        }

        public override bool Parse(byte[] data, int length)
        {
            // Summary sections hold only text, which cannot be decoded.
            if (data[0] < 0xA0 || data[0] > 0xA3 || length < 14)
                return false;
            length -= 4;
            int channel_id = (data[3] << 8) | data[4];
            int mjd = (data[8] << 8) | data[9];
            DateTime day = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddDays(mjd - 40587);
            version = (data[5] & 0x3E) >> 1;

            int pos = 10;
            while (pos + 4 <= length)
            {
                int event_id = (data[pos] << 8) | data[pos + 1];
                int end = pos + 4 + (((data[pos + 2] & 0x0F) << 8) | data[pos + 3]);
                pos += 4;
                if (end > length)
                    break;
                for (int d = pos; d + 2 <= end; d += 2 + data[d + 1])
                {
                    int tag = data[d];
                    int len = data[d + 1];
                    if (tag == 0xB5 && len >= 7 && d + 2 + len <= end)
                    {
                        EPGEvent epgEvent = GetEvent(channel_id, event_id);
                        epgEvent.StartTime = day.AddSeconds(((data[d + 2] << 8) | data[d + 3]) * 2);
                        epgEvent.EndTime = epgEvent.StartTime.AddSeconds(((data[d + 4] << 8) | data[d + 5]) * 2);
                    }
                }
                pos = end;
            }
            return true;
        }

        private EPGEvent GetEvent(int channel_id, int event_id)
        {
            string key = channel_id + ":" + event_id;
            EPGEvent epgEvent;
            if (!events.TryGetValue(key, out epgEvent))
            {
                epgEvent = new EPGEvent();
                Channel channel;
                if (channels.TryGetValue(channel_id, out channel))
                    epgEvent.ChannelOID = channel.OID;
                events[key] = epgEvent;
            }
            return epgEvent;
        }

        /// <summary>
        /// The events that have a title section and whose channel_id is in the channel map.
        /// </summary>
        public List<EPGEvent> GetListings()
        {
            List<EPGEvent> list = new List<EPGEvent>();
            foreach (KeyValuePair<string, EPGEvent> pair in events)
            {
                int channel_id = int.Parse(pair.Key.Substring(0, pair.Key.IndexOf(':')));
                if (channels.ContainsKey(channel_id) && pair.Value.StartTime != DateTime.MinValue)
                    list.Add(pair.Value);
            }
            Logger.Debug("TSSectionParserOPENTVTitle returning " + list.Count + " listings");
            return list;
        }
    }
}
