/*
 * Only current sections (not next) are kept, and they are gathered per version. Section 0 opens a
 * collection, and later sections of the same version add their transport streams. A version change
 * met at any other section stops gathering until the next section 0. The network name comes from
 * the network descriptor loop, and the streams and their logical channel numbers come from the
 * transport stream loop. Once the count of distinct section numbers reaches last_section_number +
 * 1, the XML is rebuilt from every stream gathered.
 */
using System.Collections.Generic;
using System.Security;
using NorveRix;

namespace TalneNia.TS
{
    /// <summary>
    /// Parses the DVB NIT of the actual network (table 0x40, ETSI EN 300 468 5.2.1) into
    /// &lt;network id name&gt; with one &lt;ts id onid&gt; per transport stream and a
    /// &lt;service id number&gt; for each logical channel number (descriptor 0x83). The XML is
    /// written once every section of a version has been seen.
    /// </summary>
    public class TSSectionParserNIT : TSSectionParser
    {
        private class TransportStream
        {
            public int tsid;
            public int onid;
            /// <summary>
            /// Pairs of service_id and logical channel number, in descriptor order.
            /// </summary>
            public List<KeyValuePair<int, int>> lcns = new List<KeyValuePair<int, int>>();
        }

        private int network_id;
        private string network_name = "";
        /// <summary>
        /// True from a section 0 until a version change is met at a later section or Clear runs;
        /// while it is false, every section other than 0 is refused.
        /// </summary>
        private bool capturing;
        private List<TransportStream> streams = new List<TransportStream>();

        public TSSectionParserNIT(int pid) : base(pid)
        {
        }

        public override void Clear()
        {
            base.Clear();
            capturing = false;
        }

        public override bool Parse(byte[] data, int length)
        {
            if (data[0] != 0x40 || length < 16)
                return false;
            // This is the current_next_indicator bit, so sections that announce the next table are
            // ignored.
            if ((data[5] & 0x01) <= 0)
                return false;
            int section_number = data[6];
            int last_section_number = data[7];
            int v = (data[5] & 0x3E) >> 1;

            // A new version or section 0 starts the collection again.
            if (section_number == 0 || v != version)
            {
                // A new version first met at a later section cannot start a collection, because
                // its earlier sections were missed, so nothing is kept until its section 0
                // arrives.
                if (section_number != 0)
                {
                    capturing = false;
                    return false;
                }
                streams = new List<TransportStream>();
                sections = new List<int>();
                network_name = "";
                capturing = true;
            }
            else if (!capturing)
                return false;
            version = v;

            // Drops the 4-byte CRC_32, so every end computed below stops before it.
            length -= 4;
            network_id = (data[3] << 8) | data[4];

            // Byte 10 follows the 8-byte section header and the 2-byte network_descriptors_length.
            int pos = 10;
            int network_descriptors_length = ((data[8] & 0x0F) << 8) | data[9];
            int end = pos + network_descriptors_length;
            // If the declared descriptor length runs past the section, the loop is skipped and no
            // name is read.
            while (pos + 2 <= end && end <= length)
            {
                int tag = data[pos];
                int len = data[pos + 1];
                if (tag == 0x40) // network_name_descriptor
                    network_name = DVBString.ParseString(data, pos + 2, len);
                pos += 2 + len;
            }
            // Jumps to the declared end, so a descriptor whose own length disagrees cannot shift
            // the start of the transport stream loop.
            pos = end;

            int loop_end = pos + 2 + (((data[pos] & 0x0F) << 8) | data[pos + 1]);
            pos += 2;
            // Clipped to the section, so a too large transport_stream_loop_length cannot carry the
            // loop into the CRC.
            if (loop_end > length)
                loop_end = length;
            // Each entry needs 6 bytes: transport_stream_id, original_network_id and a 12-bit
            // descriptor length.
            while (pos + 6 <= loop_end)
            {
                TransportStream ts = new TransportStream();
                ts.tsid = (data[pos] << 8) | data[pos + 1];
                ts.onid = (data[pos + 2] << 8) | data[pos + 3];
                int descriptors_end = pos + 6 + (((data[pos + 4] & 0x0F) << 8) | data[pos + 5]);
                pos += 6;
                while (pos + 2 <= descriptors_end && descriptors_end <= loop_end)
                {
                    int tag = data[pos];
                    int len = data[pos + 1];
                    if (tag == 0x83) // logical_channel_descriptor: sid(16), flags(6), lcn(10)
                    {
                        // Entries are 4 bytes, and a short tail is ignored. Example: 10 04 FD 65
                        // gives service 0x1004 = 4100 and LCN (0x01 << 8) | 0x65 = 357, since the
                        // top 6 bits of the third byte are masked off.
                        for (int k = pos + 2; k + 4 <= pos + 2 + len; k += 4)
                        {
                            int sid = (data[k] << 8) | data[k + 1];
                            int lcn = ((data[k + 2] & 0x03) << 8) | data[k + 3];
                            ts.lcns.Add(new KeyValuePair<int, int>(sid, lcn));
                        }
                    }
                    pos += 2 + len;
                }
                pos = descriptors_end;
                // A stream is kept even when it has no LCNs, so it still appears as an empty ts
                // element.
                streams.Add(ts);
            }

            // Sections are counted by distinct number, so a repeated section cannot complete the
            // set early.
            if (!sections.Contains(section_number))
                sections.Add(section_number);

            Logger.Verbose("Got NIT (" + section_number + " of " + last_section_number + ")");

            // For example, with last_section_number 2, sections 0, 1 and 2 must all have been
            // seen.
            if (sections.Count == last_section_number + 1)
            {
                // Only the name needs escaping; the ids are numbers.
                string res = "<network id=\"" + network_id + "\" name=\"" + SecurityElement.Escape(network_name) + "\">\n";
                foreach (TransportStream ts in streams)
                {
                    res += "  <ts id=\"" + ts.tsid + "\" onid=\"" + ts.onid + "\">\n";
                    foreach (KeyValuePair<int, int> lcn in ts.lcns)
                        res += "    <service id=\"" + lcn.Key + "\" number=\"" + lcn.Value + "\" />\n";
                    res += "  </ts>\n";
                }
                res += "</network>\n";
                xml = res;
            }
            return true;
        }
    }
}
