/*
 * Scans a transport stream file that may still be growing, reading it in CacheSize chunks and
 * walking each chunk 188 bytes at a time. It finds program clock references and decides where a
 * segment of the stream should end.
 */
using System;
using System.IO;

namespace WELTETIX.Misc.Media
{
	class Bits
	{
		/// <summary>
		/// True only if every bit of testBit is set in b.
		/// </summary>
		public static bool IsSet( byte b, byte testBit )
		{
			return ( ( b & testBit ) == testBit);
		}
	}

	class TransportStreamAnalyzer
	{
		static int CacheSize = SegmenterParameter.CacheSize;
		private string m_Path;
		private long m_CacheStart;
		private long m_CacheLength;
		private byte[] m_Cache;
		private bool m_Wait4PID0 = false;
        /// <summary>
        /// Reads never come within this many bytes (64 KiB) of the file's current end.
        /// </summary>
        private int m_avoidLastBytes = 64 * 1024;

		public TransportStreamAnalyzer( string path )
		{
			m_Path = path;
			m_CacheStart = 0;
			m_CacheLength = 0;
			m_Wait4PID0 = false;
		}

		/// <summary>
		/// Fills the reused cache from offset. It fails if the seek lands elsewhere, if the chunk
		/// would end within m_avoidLastBytes of the end, or if fewer bytes arrive;
		/// FileShare.ReadWrite lets the writer keep appending meanwhile.
		/// </summary>
		private bool __Load( long offset, int size )
		{
			if ( m_Cache == null || m_Cache.Length < size )
				m_Cache = new byte[size];

			using ( FileStream fs = new FileStream( m_Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite ) )
			{
				long newPos = fs.Seek( offset, SeekOrigin.Begin );
				if ( newPos != offset )
					return false;
                if (newPos + size + m_avoidLastBytes > fs.Length)
                    return false;

				int read = fs.Read( m_Cache, 0, size );
				if ( read != size )
					return false;

				m_CacheStart = offset;
				m_CacheLength = size;
			}

			return true;
		}

		/// <summary>
		/// Returns the first PCR of any PID found in the chunks from offset on, or
		/// DateTime.MinValue if none is found; chunks that can't be loaded are skipped.
		/// </summary>
		public DateTime GetPCRTime(long offset, long size)
		{
			DateTime pcr = DateTime.MinValue;
			TransportPacket tp;

			for ( long streamOffset = offset; streamOffset < offset + size; streamOffset += CacheSize )
			{
				if ( !__Load( streamOffset, CacheSize ) )
					continue;

				tp = new TransportPacket( m_Cache, 0 );

				for ( int tpOffset = 0; tpOffset < CacheSize; tpOffset += TransportPacket.PacketLength )
				{
					tp.StartIdx = tpOffset;

					if ( TransportPacketHelper.GetPCR( tp, ref pcr ) )
					{
						return pcr;
					}
				}
			}

			return pcr;
		}

        /// <summary>
        /// Counts each scanned packet into current.Length. Once a PCR on PID 0x1001 passes
        /// segmentStreamEndtime, it waits for the next PID 0 packet, counts that packet in this
        /// segment and returns true. m_Wait4PID0 keeps that wait across calls.
        /// </summary>
        public bool FindPCRTime(ref Segment current, ref DateTime segmentStreamEndtime)
		{
            FileInfo fileInfo = new FileInfo(m_Path);
            NorveRix.Logger.Info("Looking for segment from: " + current.Offset + ". File size: " + fileInfo.Length);
            long maxStreamOffset = (current.Offset + current.Length);
            
            for (long streamOffset = maxStreamOffset; streamOffset < fileInfo.Length; streamOffset += CacheSize)
			{
				if ( !__Load( streamOffset, CacheSize ) )
					break;

				TransportPacket tp = new TransportPacket( m_Cache, 0 );
				DateTime pcr = DateTime.MinValue;

				for ( int tpOffset = 0; tpOffset < CacheSize; tpOffset += TransportPacket.PacketLength )
				{
					tp.StartIdx = tpOffset;
                    current.Length += TransportPacket.PacketLength;

                    if ( m_Wait4PID0 && tp.PID == 0 )
					{
						m_lastOffset = streamOffset;
						current.TS = DateTime.Now;
						m_Wait4PID0 = false;
						return true;
					}

					if ( TransportPacketHelper.GetPCR( tp, ref pcr ) && tp.PID == 0x1001 )
                        if (pcr > segmentStreamEndtime)
                        {
                            m_Wait4PID0 = true;
                        }
				}
			}

			return false;
		}

		private long m_lastOffset = 0;
	}
}
