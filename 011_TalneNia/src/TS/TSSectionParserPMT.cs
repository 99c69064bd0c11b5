/*
 * Parses MPEG-TS Program Map Table sections (table_id 0x02) into a small XML description of the
 * program's elementary streams. The XML is stored in the base class's xml field and printed to the
 * console. The program number is kept for GetServiceID, and a section whose version matches the
 * last one is accepted without being parsed again.
 */
using System;
using NorveRix;

namespace TalneNia.TS
{
    public class TSSectionParserPMT : TSSectionParser
    {
        private int service_id;
        public TSSectionParserPMT(int pid) : base(pid)
        {
        }


        /// <summary>
        /// Method returns the service_id for this pmt section
        /// if service_id is not known; 0 will be returned
        /// </summary>
        /// <returns></returns>
        public int GetServiceID()
        {
            return service_id;
        }

        /// <summary>
        /// Parse a section.
        /// </summary>
        public override bool Parse(byte[] data, int length)
        {
            if (data[0] != 0x02)
                return false;
            if ((data[5] & 0x01) <= 0)
                return false;
            int v = (data[5] & 0x3E) >> 1;
            if (v == version)
                return true;

            version = v;
            length -= 4;
            // Bytes 3–4 of a PMT section hold the program number, which is reported as service_id.
            service_id = (data[3] << 8) | (data[4]);

            string res = "";
            res += "<pmt pid=\"" + pid.ToString() + "\" service_id=\"" + service_id.ToString() + "\">\n";

            // The 12-bit program_info_length sits at bytes 10–11; the program-level descriptors
            // after it are skipped, not parsed.
            int pos = 10;
            int programInfoLength = ((data[pos + 0] & 0x0F) << 8) + data[pos + 1];
            pos += 2;
            pos += programInfoLength;

            int index = 0;
            // Each stream entry is 5 bytes: stream type, a 13-bit elementary PID and a 12-bit
            // descriptor length. For example, bytes 1B E1 00 F0 00 give type 27, PID 0x100 and no
            // descriptors.
            while (pos < length)
            {
                int stream_type = data[pos++];
                int elementary_PID = ((data[pos + 0] & 0x1F) << 8) | (data[pos + 1]);
                pos += 2;
                int ES_info_length = ((data[pos + 0] & 0x0F) << 8) | (data[pos + 1]);
                pos += 2;
                res += "  <stream index=\"" + index.ToString() + "\" stream_type=\"" + stream_type.ToString() + "\" pid=\"" + elementary_PID.ToString() + "\">\n";


                // Parse descriptors for stream
                int p = 0;
                // Only each descriptor's tag is recorded, in hex; the loop moves by 2 bytes plus
                // the descriptor's length.
                while (p < ES_info_length)
                {
                    int pp = pos + p;
                    int tag = data[pp++];
                    int taglen = data[pp++];
                    res += "    <descriptor tag=\"" + tag.ToString("X") + "\"></descriptor>\n";
                    p += 2 + taglen;
                }
                pos += ES_info_length;
                res += "  </stream>\n";
                index++;
            }

            res += "</pmt>\n";

            xml = res;
            Console.WriteLine(res);

            return true;
        }

    }
}
