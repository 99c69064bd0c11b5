using System;
using NorveRix;
using System.Collections.Generic;

namespace WELTETIX.Misc.Media
{
	class SegmenterParameter
    {
        public SegmenterParameter()
        {
			
		}

        /// <summary>
        /// The cache holds 50 transport packets.
        /// </summary>
        public static int CacheSize = 50 * TransportPacket.PacketLength;
        public static int SegmentStartCount = 2;
        public static int SegmentDuration = 3;
        public static int SegmentMaxCount = 400;
        public static int DelayForNextSegmentSearch = 300;
	}

    class TvUriParam
    {
        public static string Offset = "o";
        public static string Length = "s";
    };

    internal struct Segment
    {
        public string File;
        public long Offset;
        public long Length;
        public bool Fixed;
        public DateTime TS;
        public string UriExtension; // representation parameter
        /// <summary>
        /// Empty has a null File and is marked Fixed. Use IsEmpty, not IsFixed, to recognise it.
        /// </summary>
        public static Segment Empty = new Segment(true);

        private Segment(bool bFixed)
        {
            File = null;
            Offset = 0;
            Length = 0;
            Fixed = bFixed;
            TS = System.DateTime.Now;
            UriExtension = null;
        }

        public Segment(string file, long offset, long length)
        {
            File = file;
            Offset = offset;
            Length = length;
            // A segment counts as fixed only when its length is known, that is, greater than zero.
            Fixed = length > 0;
            TS = System.DateTime.Now;
            UriExtension = null;
        }

        public string Uri
		{
            get
            {
                //Need to call Stream instead temp, otherwise exceptions in RTSP server will occur
		 		string uri = string.Format("{0}&{1}={2}&{3}={4}",File.Replace("/temp", "/Stream"),TvUriParam.Offset, Offset,
		      	  TvUriParam.Length, Length);

                if (!String.IsNullOrEmpty(UriExtension))
                {
                    uri += "&" + UriExtension;
                }

                return uri;
            }
		}

        public bool IsFixed
        {
            get { return Fixed; }
        }

        public bool IsEmpty
        {
            get { return File == null; }
        }
	}

    class m3uFragments
    {

        public static string COMMENT = "# ";
        public static string EXTM3U = "#EXTM3U";
        public static string EXTPCTV = "# NORRINIX-SEGMENTER";
        public static string SEGSTART = "#EXTINF:";
        public static string EXTEOF = "#EXT-X-ENDLIST";
    }

    class m3uReader
    {
        System.IO.TextReader m_TextReader = null;

        public m3uReader(System.IO.TextReader tr)
        {
            m_TextReader = tr;
        }


        /// <summary>
        /// Reads the first two lines. Both must match the headers exactly, in order, for the file
        /// to count as supported. The reader is left after the second line either way.
        /// </summary>
        public bool IsSupported()
        {
            // file not supported?
            string row = m_TextReader.ReadLine();
            if (row != m3uFragments.EXTM3U)
                return false;

            // not a NORRINIX-SEGMENTER file
            row = m_TextReader.ReadLine();
            if (row != m3uFragments.EXTPCTV)       
                return false;

            return true;
        }

        /// <summary>
        /// Moves row forward to the first #EXTINF line and returns it. Returns an empty string when
        /// no such line is found, in which case row ends as null. A null row on entry throws.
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
            }
            while (row != null);

            return info;
        }


        /// <summary>
        /// Returns the segment for the next #EXTINF entry. The line that follows it is taken as the
        /// file, cut at its first '?' or ampersand. Only the o= and s= parameters are read, and any
        /// that are missing or fail to parse stay 0. On return, row is the line after the file line,
        /// or null, and Segment.Empty is returned at end of input.
        /// </summary>
        public Segment ReadSegment(ref string row)
        {
            string info = string.Empty;
            
            while (row != null)
            {
                // ignore comments
                if (!row.StartsWith(m3uFragments.COMMENT))
                {
                    if (row.StartsWith(m3uFragments.SEGSTART))
                    {
                        string file = m_TextReader.ReadLine();

                        // if we have a parameter part, parse the parameter
                        int paramIndex = file.IndexOf('?');
                        string rc = file;

                        if (paramIndex >= 0 )
                        {
                            rc = rc.Remove(paramIndex);
                            file = file.Substring(paramIndex + 1);
                        }

                        long nOffset = 0;
                        long nLength = 0;

                        string[] parameters = file.Split('&');
                        // Segment.Uri writes "file&o=..&s=..", so without a '?' the file is the
                        // part before the first '&'.
                        if (paramIndex < 0)
                            rc = parameters[0];
                        foreach (string parameter in parameters)
                        {
                            if (!Param2Value(parameter, TvUriParam.Offset, ref nOffset))
                                Param2Value(parameter, TvUriParam.Length, ref nLength);
                        }

                        // advance to the next part
                        row = m_TextReader.ReadLine();

                        return new Segment(rc, nOffset, nLength);
                    }
                }

                // not a comment, not a start row? go to next
                row = m_TextReader.ReadLine();
            };

            return Segment.Empty;
        }


        public bool ReadEoF(ref string row)
        {
            return row.StartsWith(m3uFragments.EXTEOF);
        }


        /// <summary>
        /// Sets value only when the parameter has the form "name=number" and the number parses as a
        /// long. Otherwise value is left unchanged and false is returned.
        /// </summary>
        static bool Param2Value(string parameter, string paramName, ref  long value)
		{
		 	paramName += "=";
		 	if (!parameter.StartsWith(paramName))
		 		return false;
		 	
		 	long tmp;
		 	string sub = parameter.Substring(paramName.Length);
		 	if (!long.TryParse(sub, out tmp))
		 		return false;
		 	
		 	value = tmp;
		 	return true;
		}

    }
}
