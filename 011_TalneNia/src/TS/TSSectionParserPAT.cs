/*
 * Parses MPEG-TS Program Association Table sections (table_id 0x00) and reports each program
 * number with its PMT PID to the callback. A section whose version matches the last one parsed is
 * accepted without reporting again.
 */
using NorveRix;

namespace TalneNia.TS
{
    public class TSSectionParserPAT : TSSectionParser
    {
        public ICallbackPAT callback;

        public TSSectionParserPAT(int pid, ICallbackPAT callback) : base(pid)
        {
            this.callback = callback;
        }

        /// <summary>
        /// Parse a section.
        /// </summary>
        public override bool Parse(byte[] data, int length)
        {
            if (data[0] != 0x00)
                return false;
            // Bit 0 of byte 5 is current_next_indicator; sections not yet in force are rejected,
            // and bits 1–5 hold the version.
            if ((data[5] & 0x01) <= 0)
                return false;
            int v = (data[5] & 0x3E) >> 1;
            if (v == version)
                return true;
            version = v;
            // The 4-byte CRC at the end is excluded, and entries start after the 8-byte header, 4
            // bytes each: 13-bit… program number (16 bits) then a 13-bit PID.
            length -= 4;
            for (int i = 8; i < length; i += 4)
            {
                int serviceID = (data[i + 0] << 8) | (data[i + 1]);
                int pmtPid = ((data[i + 2] & 0x1F) << 8) | (data[i + 3]);
                if (Logger.VerboseEnabled())
                {
                    Logger.Verbose(serviceID.ToString() + " = " + pmtPid.ToString());
                }

                // Program 0 points at the network information PID; it is skipped only when that
                // PID is 0x10.
                if ((serviceID == 0) && (pmtPid == 0x10))
                    continue;


                if (callback!=null)
                    callback.AddService(serviceID, pmtPid);
            }
            return true;
        }
    }
}
