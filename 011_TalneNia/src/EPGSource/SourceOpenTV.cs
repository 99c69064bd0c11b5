/*
 * Walks a buffer of 188-byte transport stream packets and reads each packet's PID, while
 * GetListings returns an empty list.
 */
using System.Collections.Generic;
using TalneNia.TS;
using NorveRix;

namespace TalneNia.EPGSource
{
    public class SourceOpenTV : SourceBase, Writer.ITSWriter
    {
        TSSectionParserBAT parserBAT = new TSSectionParserBAT(0x11);
        Dictionary<int, TSSectionParserOPENTVTitle> parsers = new Dictionary<int, TSSectionParserOPENTVTitle>();

        public override void LoadTuningPlan()
        {

        }

        public override List<EPGEvent> GetListings()
        {
            return new List<EPGEvent>();
        }


        public override void Write(byte[] data, int offset, int length)
        {
            for (int i = offset; i < offset + length; i += 188)
            {
                // Only packets starting with the 0x47 sync byte are read.
                if (data[i] == 0x47)
                {
                    // The PID is the low 5 bits of byte 1 followed by byte 2, so bytes 0x41 0x00
                    // give (0x01 << 8) + 0 = 256.
                    int PID = ((data[i + 1] & 0x1f) << 8) + data[i + 2];
                }

            }
        }
    }
}
