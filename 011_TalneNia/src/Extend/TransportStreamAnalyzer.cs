/*
 * Reads a transport stream file in fixed-size chunks to find PCR timestamps and segment
 * boundaries. GetPCRTime returns the first PCR from an offset. FindPCRTime grows a Segment packet
 * by packet until a PCR on PID 4097 passes the target time, then ends the segment at the next PID
 * 0 packet. Both read through __Load, which only accepts chunks that end at least 64 KiB before
 * the current end of file. m_Wait4PID0 persists between calls, so one boundary search can span
 * several calls while the file grows.
 */
using System;
using System.IO;
using NorveRix;
using WELTETIX.Misc.Media;

namespace TalneNia.Extend
{
    class TransportStreamAnalyzer
    {
        public TransportStreamAnalyzer(string path)
        {
            m_Path = path;
            m_CacheStart = 0;
            m_CacheLength = 0;
            m_Wait4PID0 = false;
        }

        public DateTime GetPCRTime(long offset, long size)
        {
            DateTime dt = DateTime.MinValue;
            // Chunks that cannot be read are skipped. The first PCR in any packet, on any PID, is
            // returned; DateTime.MinValue means none was found.
            for (long loc = offset; loc < offset + size; loc += (long)CacheSize)
            {
                if (!__Load(loc, CacheSize))
                {
                    continue;
                }

                TransportPacket trx = new TransportPacket(m_Cache, 0);
                for (int i = 0; i < CacheSize; i += (int)TransportPacket.PacketLength)
                {
                    trx.StartIdx = i;
                    if (TransportPacketHelper.GetPCR(trx, ref dt))
                    {
                        return dt;
                    }
                }
            }

            return dt;
        }

        public bool FindPCRTime(ref Segment current, ref DateTime segmentStreamEndtime)
        {
            FileInfo fi = new FileInfo(m_Path);

            Logger.Info("Looking for segment from: " + current.Offset + ". File size: " + fi.Length);
            // Scanning resumes at Offset + Length, where the previous call stopped, and ends at
            // the first chunk __Load refuses.
            for (long loc = current.Offset + current.Length; loc < fi.Length; loc += (long)CacheSize)
            {
                if (!__Load(loc, CacheSize))
                {
                    break;
                }

                TransportPacket trx = new TransportPacket(m_Cache, 0);
                DateTime dt = DateTime.MinValue;

                for (int i = 0; i < CacheSize; i += (int)TransportPacket.PacketLength)
                {
                    trx.StartIdx = i;
                    // Length grows before the PID 0 test, so the PID 0 packet ends this segment,
                    // and the next segment starts after it.
                    current.Length += (long)TransportPacket.PacketLength;

                    if (m_Wait4PID0 && trx.PID == 0)
                    {
                        m_lastOffset = loc;
                        current.TS = DateTime.Now;
                        m_Wait4PID0 = false;
                        return true;
                    }
                    // Only sets the flag; the boundary itself is the next PID 0 packet, which may
                    // come in a later chunk or a later call.
                    if( TransportPacketHelper.GetPCR(trx, ref dt)
                        && trx.PID == 4097 
                        && dt > segmentStreamEndtime )
                    {
                        m_Wait4PID0 = true;
                    }
                }
            }
            return false;
        }

        private bool __Load(long offset, int size)
        {
            if (m_Cache == null || m_Cache.Length < size)
            {
                m_Cache = new byte[size];
            }

            // FileShare.ReadWrite lets the file be read while another handle is still writing it.
            using (FileStream fs = new FileStream(m_Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                long p = fs.Seek(offset, SeekOrigin.Begin);
                if (p != offset)
                {
                    return false;
                }

                // Example: with a 1,000,000-byte file, a chunk at offset p is read only if p +
                // size + 65536 is at most 1,000,000.
                if ((p + size + m_avoidLastBytes) > fs.Length)
                {
                    return false;
                }

                if (fs.Read(m_Cache, 0, size) != size)
                {
                    return false;
                }

                m_CacheStart = offset;
                m_CacheLength = size;
            }

            return true;
        }

        private string m_Path;
        private long m_CacheStart;
        private long m_CacheLength;
        private byte[] m_Cache;
        private bool m_Wait4PID0;
        private long m_lastOffset;
        private static int CacheSize = (int)SegmenterParameter.CacheSize;
        private int m_avoidLastBytes = 64 * 1024;
    }
}
