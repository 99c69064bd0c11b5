/*
 * Parses DVB Bouquet Association Table sections (table id 0x4A) and gathers channel numbers per
 * bouquet from two transport-stream descriptor tags. Tag 0xB1 entries carry a channel id, and tag
 * 0x83 entries carry a 10-bit number. Each bouquet keeps the list from its latest cycle, replaced
 * whenever that bouquet's section 0 arrives. On a section that is last of its bouquet, every
 * bouquet's list is written as XML into the inherited xml field. Tag 0xB1 entries also go into a
 * map keyed by sid and tsid that keeps the first entry per key across calls, readable through
 * GetOpenTVLCNs.
 */
using NorveRix;
using System.Collections.Generic;
using System.Linq;

namespace TalneNia.TS
{
    /// <summary>
    /// Pairs one service's number with the tsid and onid of the transport entry it came from;
    /// channel_id is set only from tag 0xB1 entries.
    /// </summary>
    public class LCN
    {
        public int sid;
        public int tsid;
        public int onid;
        public int number;
        public int channel_id;
    }

    public class TSSectionParserBAT : TSSectionParser
    {
        /// <summary>
        /// Set by the first section 0 of any bouquet and never cleared here.
        /// </summary>
        private bool capturing = false;
        /// <summary>
        /// Points at the current bouquet's list, which is the same object stored in bouquetLcns, so
        /// adding to it updates that bouquet.
        /// </summary>
        private List<LCN> lcns = new List<LCN>();
        private Dictionary<int, List<LCN>> bouquetLcns = new Dictionary<int, List<LCN>>();
        /// <summary>
        /// Keys have the form "sid:tsid", for example "101:2004", and this class never empties the
        /// map.
        /// </summary>
        private Dictionary<string, LCN> openTVLCN = new Dictionary<string, LCN>();

        public TSSectionParserBAT(int pid) : base(pid)
        {
        }

        public List<LCN> GetOpenTVLCNs()
        {
            // ToList builds a new list, but it holds the same LCN objects as the map.
            return openTVLCN.Values.ToList();
        }

        public override bool Parse(byte[] data, int length)
        {
            // Ten bytes reach the bouquet descriptors length in bytes 8–9. Rejected sections
            // return false, and any section that gets past these checks returns true.
            if (data.Length < 10)
                return false;

            var tableid = data[0];

            if (tableid != 0x4a)
                return false;

            // Bit 0 of byte 5 must be set; bits 1–5 of the same byte give the version.
            var section_syntax_indicator = (data[5] & 0x01);

            if (section_syntax_indicator <= 0)
                return false;

            var section_number = data[6];
            var last_section_number = data[7];
            var version_number = (data[5] & 0x3E) >> 1;
            version = version_number;
            // The bouquet id from bytes 3–4 selects the list in bouquetLcns.
            var bouquet_id = (data[3] << 8) | data[4];

            // A new cycle of a bouquet starts only at its section 0. Sections arriving before that
            // bouquet's section 0 is seen are dropped.
            if (section_number == 0)
            {
                lcns = new List<LCN>();
                bouquetLcns[bouquet_id] = lcns;
                capturing = true;
            }
            else if (!capturing || !bouquetLcns.ContainsKey(bouquet_id))
                return false;
            else
                lcns = bouquetLcns[bouquet_id];

            length -= 4;

            // Bouquet-level descriptors, with a 12-bit length, are walked without use, and the
            // offset then jumps past them.
            var bouquetDescriptorsLength = ((data[8] & 0xF) << 8) | data[9];
            var offset = 10;

            var o = 0;
            while (o < bouquetDescriptorsLength)
            {
                var offset2 = offset + o;
                if (offset2 + 2 > data.Length)
                    break;

                var id = data[offset2 + 0];
                var len = data[offset2 + 1];

                o += 2 + len;
            }

            offset += bouquetDescriptorsLength;

            if (offset + 2 > data.Length)
                return false;

            // i counts loop bytes, and each transport entry is 6 header bytes plus its
            // descriptors.
            var transportStreamLoopLength = ((data[offset + 0] & 0xf) << 8) | data[offset + 1];
            offset += 2;

            var i = 0;
            while (i < transportStreamLoopLength)
            {
                if (offset + 6 > data.Length)
                    break;

                var transport_stream_id = (data[offset + 0] << 8) | data[offset + 1];
                offset += 2;
                var onid = (data[offset + 0] << 8) | data[offset + 1];
                offset += 2;
                var transportDescriptorsLength = ((data[offset + 0] & 0x0f) << 8) | data[offset + 1];
                offset += 2;

                Logger.Verbose("  tsid=" + transport_stream_id + "  onid=" + onid);

                var j = 0;
                while (j < transportDescriptorsLength)
                {
                    var offset2 = offset + j;
                    if (offset2 + 2 > data.Length)
                        break;

                    var id = data[offset2 + 0];
                    var len = data[offset2 + 1];

                    if (id == 0xb1) // opentv lcn?
                    {
                        Logger.Verbose("BAT 0xb1");
                        // After a 2-byte region come 9-byte entries: sid, type, channel id, user
                        // number and two more bytes. With len 20, two entries are read, at 4 and
                        // 13 bytes past the tag.
                        var tddloffset = offset2 + 2;

                        if (tddloffset + 2 > data.Length)
                            break;

                        var region = (data[tddloffset + 0] << 8) | data[tddloffset + 1];

                        Logger.Verbose(" - region: " + region.ToString("X"));

                        tddloffset += 2;

                        while (tddloffset < offset2 + len && tddloffset + 9 <= data.Length)
                        {
                            var sid = (data[tddloffset + 0] << 8) | data[tddloffset + 1];
                            tddloffset += 2;
                            var type = data[tddloffset + 0];
                            tddloffset += 1;
                            var channel_id = (data[tddloffset + 0] << 8) | data[tddloffset + 1];
                            tddloffset += 2;
                            var userNumber = (data[tddloffset + 0] << 8) | data[tddloffset + 1];
                            tddloffset += 2;

                            var unknownFFFF = (data[tddloffset + 0] << 8) | data[tddloffset + 1];
                            tddloffset += 2;

                            Logger.Verbose("service_id=" + sid + ", type=" + type + ", channel_id=" + channel_id + ", userNumber=" + userNumber);

                            var lcn = new LCN();
                            lcn.sid = sid;
                            lcn.onid = onid;
                            lcn.tsid = transport_stream_id;
                            lcn.number = userNumber;
                            lcn.channel_id = channel_id;

                            lcns.Add(lcn);

                            var key = lcn.sid + ":" + lcn.tsid;
                            if (!openTVLCN.ContainsKey(key))
                                openTVLCN[key] = lcn;
                        }
                    }
                    else if (id == 0x83)
                    {
                        var doffset = offset2 + 2;

                        Logger.Debug("LCN");

                        // Each entry is 4 bytes: a sid, then a number built from the low 2 bits of
                        // byte 2 and all of byte 3. For example, 00 65 FD 07 gives sid 101 and
                        // number 263.
                        for (var k = 0; k < len && doffset + 4 <= data.Length; k += 4)
                        {
                            var sid = (data[doffset + 0] << 8) |
                                      data[doffset + 1];
                            var lcn = ((data[doffset + 2] & 0x03) << 8) | data[doffset + 3];

                            Logger.Debug(" " + sid + " - " + lcn);
                            doffset += 4;

                            var lcn2 = new LCN();
                            lcn2.sid = sid;
                            lcn2.onid = onid;
                            lcn2.tsid = transport_stream_id;
                            lcn2.number = lcn;

                            lcns.Add(lcn2);
                        }
                    }
                    // Every descriptor, whatever its tag, advances the walk by its tag and length
                    // bytes plus its payload.
                    j += 2 + len;
                }
                offset += transportDescriptorsLength;

                i += 6 + transportDescriptorsLength;
            }

            // XML is written only at the last section and includes every LCN from each bouquet's latest cycle.
            // channelid is added only when it is nonzero, which means only OpenTV entries.
            if (section_number == last_section_number)
            {
                var xml = "";
                xml += "<bat>" + "\n";
                // Lists from all bouquets are flattened, including any bouquet whose new cycle is
                // still partly received.
                foreach (var lcn in bouquetLcns.Values.SelectMany(l => l))
                    if (lcn.channel_id != 0)
                        xml += "  <lcn channelid=\"" + lcn.channel_id + "\" tsid=\"" + lcn.tsid + "\" onid=\"" + lcn.onid + "\" sid=\"" + lcn.sid + "\">" + lcn.number + "</lcn>" + "\n";
                    else
                        xml += "  <lcn tsid=\"" + lcn.tsid + "\" onid=\"" + lcn.onid + "\" sid=\"" + lcn.sid + "\">" + lcn.number + "</lcn>" + "\n";
                xml += "</bat>" + "\n";

                this.xml = xml;
            }

            Logger.Verbose("Got BAT (" + section_number + " of " + last_section_number + ")");

            return true;
        }
    }
}
