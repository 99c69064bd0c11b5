/*
 * Writes HLS playlist lines to a TextWriter and lists every segment with the single duration
 * passed at construction.
 */
using System;
using System.IO;

namespace WELTETIX.Misc.Media
{
	class m3uWriter
	{
		private TextWriter m_Writer;
		private long m_Duration;

		public m3uWriter( TextWriter writer , long duration )
		{
			m_Writer = writer;
            m_Duration = duration;
		}

        /// <summary>
        /// Writes a single-entry playlist for the uri, with any query string cut off at the first
        /// '?'.
        /// </summary>
        public void WriteDummy(string uri)
        {
            m_Writer.WriteLine(m3uFragments.EXTM3U);
            m_Writer.WriteLine("#EXT-X-TARGETDURATION:1000");
            m_Writer.WriteLine("#EXT-X-MEDIA-SEQUENCE:1");
            m_Writer.WriteLine(String.Format("{0}1000, dummy", m3uFragments.SEGSTART));

            string[] uc = uri.Split('?');
            Segment seg = new Segment(uc[0], 0, 1000000000);
            m_Writer.WriteLine(seg.Uri);
        }

        public void WriteHeader( string info )
		{
			m_Writer.WriteLine( m3uFragments.EXTM3U);
            m_Writer.WriteLine(m3uFragments.EXTPCTV);
            // The target duration equals the per-segment duration.
            m_Writer.WriteLine("#EXT-X-TARGETDURATION:"+m_Duration);
            m_Writer.WriteLine(info);
		}

        public void WriteSequenceStart(int sequenceCount )
		{
            m_Writer.WriteLine(String.Format("#EXT-X-MEDIA-SEQUENCE:{0}", sequenceCount));
		}

		/// <summary>
		/// Returns false and writes nothing for a segment not marked fixed, and Save stops listing
		/// at that point.
		/// </summary>
		public bool WriteSegment( Segment seg )
		{
			if ( !seg.IsFixed )
				return false;

            m_Writer.WriteLine(String.Format("{0}{1},", m3uFragments.SEGSTART, m_Duration));
			m_Writer.WriteLine( seg.Uri );

			return true;
		}

		public void WriteEOF()
		{
			m_Writer.WriteLine( m3uFragments.EXTEOF );
		}
	}
}
