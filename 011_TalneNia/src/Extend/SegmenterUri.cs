/*
 * Reads and writes the playlist format used by Segmenter and models one byte range of a recording.
 * Segment holds a file, an offset and a length, and renders them as a URI of the form
 * file&o=offset&s=length. m3uReader parses that form back from a playlist whose first two lines
 * are the EXTM3U and segmenter markers. m3uWriter emits the header, the media sequence and one
 * EXTINF entry per fixed segment. The reader works through a row passed by reference, so each call
 * leaves the next unread line for the call after it.
 */
using System;
using System.IO;
using NorveRix; 

namespace TalneNia.Extend
{
    class TvUriParam
    {
        /// <summary>
        /// Query keys for a segment's byte offset and length in Segment.Uri; m3uReader looks for
        /// the same keys.
        /// </summary>
        public static string Offset = "o";
        public static string Length = "s";
    }

    /// <summary>
    /// A value type, so changing a copy taken from a list does not change the list entry.
    /// </summary>
    struct Segment
    {
        public string File;
        public long Offset;
        public long Length;
        public bool Fixed;
        public DateTime TS;
        public string UriExtension;

        /// <summary>
        /// Empty has a null File, which is what IsEmpty tests, so default(Segment) also counts as
        /// empty.
        /// </summary>
        public static Segment Empty = new Segment(true);

        private Segment(bool bFixed)
        {
            File = null;
            Offset = 0;
            Length = 0;
            Fixed = bFixed;
            TS = DateTime.Now;
            UriExtension = null;
        }

        // Constructor with full filename as argument
        public Segment(string file, long offset, long length)
        {
            File = file;
            Offset = offset;
            Length = length;
            // A segment counts as fixed only when it has a positive length, so new Segment(file,
            // 0, 0) is an open segment that the writer skips.
            Fixed = (length > 0);
            TS = DateTime.Now;
            UriExtension = null;
        }

        public string Uri
        {
            get
            {
                // No '?' separates the file from the keys, so /temp/a.ts at offset 0 with length
                // 188 gives /Stream/a.ts&o=0&s=188; any UriExtension is appended after another
                // '&'.
                string extra = String.Format("{0}&{1}={2}&{3}={4}", File.Replace("/temp", "/Stream"), TvUriParam.Offset, Offset, TvUriParam.Length, Length);
                if (!String.IsNullOrEmpty(UriExtension))
                {
                    extra += "&" + UriExtension;
                }

                return extra;
            }
        }

        public bool IsFixed
        {
            get
            {
                return Fixed;
            }
        }

        public bool IsEmpty
        {
            get
            {
                return (File == null);
            }
        }
    }

    // fragment of m3u file
    class m3uFragments
    {
        public static String COMMENT = "# ";
        public static String EXTM3U = "#EXTM3U";
        public static String EXTPCTV = "# NORRINIX-SEGMENTER";
        public static String SEGSTART = "#EXTINF:";
        public static String EXTEOF = "#EXT-X-ENDLIST";
    }

    class m3uReader
    {
        public m3uReader(TextReader tr)
        {
            m_TextReader = tr;
        }

        /// <summary>
        /// Consumes the first two lines, and both must match exactly; a different first line fails
        /// without the second being read.
        /// </summary>
        public bool IsSupported()
        {
            if (m_TextReader.ReadLine() != m3uFragments.EXTM3U)
            {
                return false;
            }

            if (m_TextReader.ReadLine() != m3uFragments.EXTPCTV)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Advances row until it starts with EXTINF, returns that line and leaves row on it so that
        /// ReadSegment parses it next. If no such line exists, the result is empty and row ends as
        /// null; a null row on entry throws.
        /// </summary>
        public string ReadInfo(ref string row)
        {
            string info = string.Empty;

            do
            {
                if (row.StartsWith(m3uFragments.SEGSTART))
                {
                    info += row;
                    break;
                }
               
                row = m_TextReader.ReadLine();

            } while (row != null);

            return info;
        }

        /// <summary>
        /// Lines starting with "# " are skipped, and #EXTINF has no space after '#', so it is not
        /// treated as one. On an EXTINF line, the following line is parsed as the URI and row moves
        /// to the line after that; at the end of input, Empty is returned.
        /// </summary>
        public Segment ReadSegment(ref string row)
        {
            string uri = string.Empty;

            while (row != null)
            {
                if (!row.StartsWith(m3uFragments.COMMENT))
                {
                    if (row.StartsWith(m3uFragments.SEGSTART))
                    {
                        // Split at the ? sign before doing parameter testing
                        // Otherwise compare for offset eg.
                        // fdgdfg5f.ts?o=23353543&s=35547643&mode=pid will return fdgdfg5f.ts with o=2 and not 23353543...
                        uri = m_TextReader.ReadLine();
                        string file = uri;
                        int queryIdx = uri.IndexOf('?');
                        if (queryIdx >= 0)
                        {
                            file = uri.Substring(0, queryIdx);
                            uri = uri.Substring(queryIdx + 1);
                        }
                        long offset = 0;
                        long len = 0;

                        string[] parameters = uri.Split(new char[] { '&' });
                        // Segment.Uri writes "file&o=..&s=..", so without a '?' the file is the
                        // part before the first '&'.
                        if (queryIdx < 0)
                        {
                            file = parameters[0];
                        }

                        // Keys other than o and s are ignored, and a missing or unparsable key
                        // leaves its value at 0. So a.ts?o=100&s=50&mode=pid yields a.ts, 100 and
                        // 50, while a.ts?o=100 yields an unfixed segment.
                        foreach (string it in parameters)
                        {
                            if (Param2Value(it, TvUriParam.Offset, ref offset))
                            {
                                continue;
                            }

                            if (Param2Value(it, TvUriParam.Length, ref len))
                            {
                                continue;
                            }
                        }

                        row = m_TextReader.ReadLine();
                        return new Segment(file, offset, len);
                    }
                }
                // A line that is neither a comment nor EXTINF skips one line, as does a comment
                // line, so the next EXTINF line is not passed over.
                row = m_TextReader.ReadLine();
            }

            return Segment.Empty;
        }

        /// <summary>
        /// Only reports whether row starts with the end-list tag; it reads no further line.
        /// </summary>
        public bool ReadEoF(ref string row)
        {
            return row.StartsWith(m3uFragments.EXTEOF);
        }

        /// <summary>
        /// The key must be followed directly by '=', so o matches o=5 but not oo=5; when parsing
        /// fails, value is left unchanged and false is returned.
        /// </summary>
        static private bool Param2Value(string parameter, string paramName, ref long value)
        {
            paramName += "=";
            if (!parameter.StartsWith(paramName))
            {
                return false;
            }

            long paramValue;
            if (!long.TryParse(parameter.Substring(paramName.Length), out paramValue))
            {
                return false;
            }

            value = paramValue;
            return true;
        }

        private TextReader m_TextReader;
    }

    class m3uWriter
    {
        private TextWriter m_Writer;
        private long m_Duration;

        public m3uWriter(TextWriter writer, long duration)
        {
            m_Writer = writer;
            m_Duration = duration;
        }

        /// <summary>
        /// Writes a complete single-entry playlist for uri, with target duration 1000 and a segment
        /// from offset 0 with length 1000000000; anything after '?' in uri is dropped.
        /// </summary>
        public void WriteDummy(string uri)
        {
            m_Writer.WriteLine(m3uFragments.EXTM3U);
            m_Writer.WriteLine("#EXT-X-TARGETDURATION:1000");
            m_Writer.WriteLine("#EXT-X-MEDIA-SEQUENCE:1");
            m_Writer.WriteLine(string.Format("{0}1000, dummy", m3uFragments.SEGSTART));
            // Split at the ? sign before doing parameter testing
            // Otherwise compare for offset eg.
            // fdgdfg5f.ts?o=23353543&s=35547643&mode=pid will return fdgdfg5f.ts with o=2 and not 23353543...
            string[] parts = uri.Split(new char[] { '?' });
            string file = parts[0];
            Segment dummy = new Segment(file, 0, 1000000000);
            m_Writer.WriteLine(dummy.Uri);
        }

        /// <summary>
        /// info is written as-is after the target duration; Segmenter passes the EXTINF line its
        /// reader returned.
        /// </summary>
        public void WriteHeader(string info)
        {
            m_Writer.WriteLine(m3uFragments.EXTM3U);
            m_Writer.WriteLine(m3uFragments.EXTPCTV);
            m_Writer.WriteLine("#EXT-X-TARGETDURATION:" + m_Duration);
            m_Writer.WriteLine(info);
        }

        public void WriteSequenceStart(int sequenceCount)
        {
            m_Writer.WriteLine(string.Format("#EXT-X-MEDIA-SEQUENCE:{0}", sequenceCount));
        }

        /// <summary>
        /// Each EXTINF entry gets the configured duration rather than a measured one. An unfixed
        /// segment writes nothing and returns false, so the caller can stop.
        /// </summary>
        public bool WriteSegment(Segment seg)
        {
            if (!seg.IsFixed)
            {
                return false;
            }

            m_Writer.WriteLine(string.Format("{0}{1},", m3uFragments.SEGSTART, m_Duration));
            m_Writer.WriteLine(seg.Uri);
            return true;
        }

        public void WriteEOF()
        {
            m_Writer.WriteLine(m3uFragments.EXTEOF);
        }
    }
}
