using System;
using System.Collections.Generic;
using System.Text;
using NorveRix;

namespace TalneNia.TS
{
    /// <summary>
    /// Parses ATSC PSIP event information (ATSC A/65): EIT sections (table 0xCB) give each event's
    /// title, start and length, ETT sections (table 0xCC) the extended text that becomes the
    /// description of the event its ETM_id names. The PIDs come from the MGT (TSSectionParser0x1FFB).
    /// An event carries no service, only the source_id of its virtual channel, so GetListings puts
    /// the source_id in ChannelOID; TSSectionParser0x1FFB.GetSourceServiceMap maps it to a service.
    /// </summary>
    public class TSSectionParserEIT_ATSC : TSSectionParser
    {
        private class AtscEvent
        {
            public int sourceId;
            public int eventId;
            public DateTime start;
            public int seconds;
            public string title;
        }

        /// <summary>
        /// System time counts from the GPS epoch. The GPS-UTC leap second offset is sent in the STT,
        /// which is not read, so times are late by that offset (18 seconds since 2017).
        /// </summary>
        private static readonly DateTime gpsEpoch = new DateTime(1980, 1, 6, 0, 0, 0, DateTimeKind.Utc);

        // Keyed by ETM_id: source_id in the high 16 bits, event_id << 2, and 2 in the low bits.
        private Dictionary<long, AtscEvent> events = new Dictionary<long, AtscEvent>();
        private Dictionary<long, string> texts = new Dictionary<long, string>();

        public TSSectionParserEIT_ATSC(int pid) : base(pid)
        {
        }

        public override void Clear()
        {
            base.Clear();
            events = new Dictionary<long, AtscEvent>();
            texts = new Dictionary<long, string>();
        }

        public override bool Parse(byte[] data, int length)
        {
            if (length < 14 || (data[5] & 0x01) == 0)
                return false;
            length -= 4;
            if (data[0] == 0xCB)
            {
                int sourceId = (data[3] << 8) | data[4];
                int numEvents = data[9];
                int pos = 10;
                for (int i = 0; i < numEvents && pos + 10 <= length; i++)
                {
                    AtscEvent evt = new AtscEvent();
                    evt.sourceId = sourceId;
                    evt.eventId = ((data[pos] & 0x3F) << 8) | data[pos + 1];
                    long start = ((long)data[pos + 2] << 24) | ((long)data[pos + 3] << 16) | ((long)data[pos + 4] << 8) | data[pos + 5];
                    evt.start = gpsEpoch.AddSeconds(start);
                    evt.seconds = ((data[pos + 6] & 0x0F) << 16) | (data[pos + 7] << 8) | data[pos + 8];
                    int titleLength = data[pos + 9];
                    pos += 10;
                    if (pos + titleLength + 2 > length)
                        break;
                    evt.title = ParseMultipleString(data, pos, titleLength);
                    pos += titleLength;
                    pos += 2 + (((data[pos] & 0x0F) << 8) | data[pos + 1]);
                    events[EtmId(sourceId, evt.eventId)] = evt;
                    if (Logger.VerboseEnabled())
                        Logger.Verbose("ATSC event " + sourceId + ":" + evt.eventId + " " + evt.start.ToString("u") + " " + evt.title);
                }
                version = (data[5] & 0x3E) >> 1;
                return true;
            }
            if (data[0] == 0xCC)
            {
                long etmId = ((long)data[9] << 24) | ((long)data[10] << 16) | ((long)data[11] << 8) | data[12];
                texts[etmId] = ParseMultipleString(data, 13, length - 13);
                version = (data[5] & 0x3E) >> 1;
                return true;
            }
            return false;
        }

        public List<EPGEvent> GetListings()
        {
            List<EPGEvent> list = new List<EPGEvent>();
            foreach (KeyValuePair<long, AtscEvent> pair in events)
            {
                EPGEvent epgEvent = new EPGEvent();
                epgEvent.ChannelOID = pair.Value.sourceId;
                epgEvent.Title = pair.Value.title;
                epgEvent.StartTime = pair.Value.start;
                epgEvent.EndTime = pair.Value.start.AddSeconds(pair.Value.seconds);
                string text;
                epgEvent.Description = texts.TryGetValue(pair.Key, out text) ? text : "";
                list.Add(epgEvent);
            }
            Logger.Debug("TSSectionParserEIT_ATSC returning " + list.Count + " listings");
            return list;
        }

        private static long EtmId(int sourceId, int eventId)
        {
            return ((long)sourceId << 16) | ((long)eventId << 2) | 2;
        }

        /// <summary>
        /// Reads a multiple_string_structure (A/65 6.10) and returns its first string. Segments
        /// without compression are decoded: mode 0x3F is UTF-16, modes up to 0x33 give the high byte
        /// of each character. Huffman-compressed segments (A/65 Annex C) are skipped.
        /// </summary>
        private static string ParseMultipleString(byte[] data, int pos, int length)
        {
            int end = pos + length;
            if (length < 1 || data[pos] == 0)
                return "";
            pos += 1;
            if (pos + 4 > end)
                return "";
            int segments = data[pos + 3];
            pos += 4;
            StringBuilder sb = new StringBuilder();
            for (int s = 0; s < segments && pos + 3 <= end; s++)
            {
                int compression = data[pos];
                int mode = data[pos + 1];
                int count = data[pos + 2];
                pos += 3;
                if (pos + count > end)
                    break;
                if (compression != 0)
                    Logger.Debug("ATSC compressed text (type " + compression + ") not decoded");
                else if (mode == 0x3F)
                    sb.Append(Encoding.BigEndianUnicode.GetString(data, pos, count & ~1));
                else if (mode <= 0x33)
                    for (int i = 0; i < count; i++)
                        sb.Append((char)((mode << 8) | data[pos + i]));
                pos += count;
            }
            return sb.ToString();
        }
    }
}
