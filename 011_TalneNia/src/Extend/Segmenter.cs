/*
 * Builds an HLS-style playlist for a transport stream recording that is still growing. Run loads
 * any earlier playlist into m_Segments and then starts a worker thread. The worker takes the last
 * loaded segment, waits for a first PCR timestamp in the recording, and asks
 * TransportStreamAnalyzer to extend that segment up to the next multiple of Duration. Each cut
 * segment is marked fixed and appended, and Save renders the playlist text into m_lastM3U8Content.
 * Callers and the worker share m_Segments and lock the list itself while using it, and Stop ends
 * the worker before flushing once more.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using NorveRix;


namespace TalneNia.Extend
{
    public class Segmenter
    {
        /// <summary>
        /// Duration comes from SegmenterParameter.SegmentDuration, and MaxDuration is that duration
        /// times SegmentMaxCount, so 10 and 6 give 60; Save uses the ratio of the two to cap how
        /// many segments the playlist lists.
        /// </summary>
        public Segmenter(string fileRoot, string m3uPath, string transportStreamFile)
        {
            Logger.Debug("Starting segmenter for file: " + transportStreamFile);
            DelayedRateSeconds = 0;
            m_m3uPath = m3uPath;
            m_SegmentRoot = fileRoot;
            m_transportStreamFile = transportStreamFile;

            Duration = SegmenterParameter.SegmentDuration;
            MaxDuration = SegmenterParameter.SegmentMaxCount * Duration;
        }

        public string m3u
        {
            get
            {
                return m_m3uPath;
            }
        }

        public long Duration
        {
            get;
            set;
        }

        public long DelayedRateSeconds
        {
            get;
            set;
        }

        public long MaxDuration
        {
            get;
            set;
        }
        
        public string UriExtension
        {
            get;
            set;
        }

        /// <summary>
        /// Minimum number of segments that IsValid requires; it is shared by all instances and read
        /// once from SegmenterParameter.
        /// </summary>
        public static int StartSegCount = SegmenterParameter.SegmentStartCount;

        /// <summary>
        /// Returns a copy taken under a lock, so a reader does not see the string while Save is
        /// replacing it.
        /// </summary>
        public string LastM3U8Content
        {
            get
            {
                string content = "";

                lock (m_lastM3U8Content)
                {
                    content = (string)m_lastM3U8Content.Clone();
                }

                return content;
            }
        }

        public int SegmentCount()
        {
            return m_Segments.Count;
        }

        /// <summary>
        /// Load runs before the thread starts, so the worker's first look at m_Segments already
        /// sees the loaded playlist. A second call reloads the list but starts no second thread
        /// while m_Thread is set.
        /// </summary>
        public void Run()
        {
            Load(m_Segments, m_m3uPath);
            if (m_Thread == null)
            {
                m_Thread = new Thread(new ThreadStart(this.Worker));
                m_Thread.Priority = ThreadPriority.Normal;
                this.ThreadRun = true;
                m_Thread.Start();
            }
        }

        /// <summary>
        /// The worker is joined before the final Flush, so no segment can be appended while the
        /// playlist is being rendered.
        /// </summary>
        public void Stop()
        {
            if (m_Thread != null)
            {
                if (m_Thread.IsAlive)
                {
                    ThreadRun = false;
                    m_Thread.Join();
                    m_Thread = null;
                }
            }

            Flush();
        }

        // Save ready segments
        public void Flush()
        {
            // Only the worker clears m_Flushed, just before it calls Flush, and Load and Save set
            // it, so repeated calls render the playlist at most once per new segment.
            if (m_Flushed)
            {
                return;
            }
            Save(m_Segments, m_m3uPath);
        }

        public bool IsRunning
        {
            get
            {
                return ThreadRun;
            }
        }

        /// <summary>
        /// True once at least StartSegCount segments exist and the first one has been cut with a
        /// length; with StartSegCount 3, two segments always give false.
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (m_Segments.Count < StartSegCount)
                {
                    return false;
                }

                return m_Segments[0].IsFixed;
            }
        }

        /// <summary>
        /// Slashes are normalised first so the duplicate check matches paths whatever separator was
        /// used, and a file already listed is ignored. The new entry has offset and length 0, so it
        /// is unfixed, and it is the segment the worker extends if it is last when the worker
        /// starts.
        /// </summary>
        public void Addfile(string segmentPath)
        {
            segmentPath = segmentPath.Replace('\\', '/');
            lock (m_Segments)
            {
                foreach (Segment seg in m_Segments)
                {
                    if (seg.File == segmentPath)
                    {
                        return;
                    }
                }
                m_Segments.Add(new Segment(segmentPath, 0, 0));
            }
        }

        /// <summary>
        /// The 32 KiB starting value is overwritten by the sum of the first two segments' lengths
        /// once the lock block runs.
        /// </summary>
        public long FirstSegmentSize()
        {
            long firstSegmentSize = 32 * 1024;

            lock (m_Segments)
            {
                firstSegmentSize = m_Segments[0].Length + m_Segments[1].Length;
            }
            return firstSegmentSize;
        }

        /// <summary>
        /// Replaces m_Segments with the segments read from an existing playlist. A missing or empty
        /// file, an unsupported header, or an exception thrown before the list is cleared leaves
        /// the list as it was. m_Flushed is set in every case, so a following Flush does not render
        /// again before a new segment arrives.
        /// </summary>
        private void Load(IList<Segment> segments, string m3uPath)
        {
            try
            {
                FileInfo fi = new FileInfo(m3uPath);

                if (!fi.Exists)
                {
                    return;
                }

                if (fi.Length == 0)
                {
                    return;
                }

                // The recording's size, which the last segment's end is compared to below.
                FileInfo streamInfo = new FileInfo(m_transportStreamFile);
                long fileLength = streamInfo.Exists ? streamInfo.Length : 0;

                using (TextReader tr = new StreamReader(m3uPath))
                {
                    m3uReader m3ur = new m3uReader(tr);
                    if (!m3ur.IsSupported())
                    {
                        return;
                    }

                    // Reads the line after the two header lines; ReadInfo advances it to the first
                    // EXTINF line, keeps that line as the info and leaves it in lastLine for
                    // ReadSegment.
                    string lastLine = tr.ReadLine();
                    m_m3uInfo = m3ur.ReadInfo(ref lastLine);

                    lock (segments) // Lock to avoid worker thread conflicts
                    {
                        segments.Clear();
                        while (true)
                        {
                            Segment seg = m3ur.ReadSegment(ref lastLine);
                            if (seg.IsEmpty)
                            {
                                break;
                            }
                            segments.Add(seg);
                        }

                        // If the recording's size no longer matches where the last segment ends,
                        // that segment is marked unfixed so the worker cuts it again from its
                        // offset, as with offset 1000 and length 500 against a 2000-byte file.
                        // Segment is a struct, so the changed copy must be stored back into the
                        // list.
                        if (segments.Count > 0)
                        {
                            Segment last = segments[segments.Count - 1];
                            if (fileLength != last.Offset + last.Length)
                            {
                                last.Fixed = false;   // reset the last segment as unfix
                                segments[segments.Count - 1] = last;
                            }
                        }
                    }
                    m3ur.ReadEoF(ref lastLine);
                }
            }
            catch (Exception)
            {
                return;
            }
			finally
			{
				m_Flushed = true;
			}

            return;
        }

        /// <summary>
        /// Renders the playlist into a string in memory, which then replaces m_lastM3U8Content; any
        /// exception is swallowed and leaves the previous content in place.
        /// </summary>
        private void Save(IList<Segment> segments, string m3uPath)
        {
            try
            {
                StringBuilder b = new StringBuilder();

                using (TextWriter writer = new StringWriter(b))
                {
                    m3uWriter m3uw = new m3uWriter(writer, Duration);
                    m3uw.WriteHeader(m_m3uInfo);

                    lock (segments) // Lock to avoid worker thread conflicts
                    {
                        if (segments.Count > 0)
                        {
                            // The ceiling of MaxDuration / Duration gives the window size. With 60
                            // and 10 that is 6, so with 10 segments startIdx is 4 and the media
                            // sequence written is 5. A Duration of 0 makes this division throw.
                            int reservedDurationCount = (int)((MaxDuration + Duration - 1) / Duration);
                            int startIdx = (segments.Count <= reservedDurationCount) ? (0) : (segments.Count - reservedDurationCount);
                            
                            m3uw.WriteSequenceStart(startIdx + 1);
                            for (int i = startIdx; i < segments.Count; ++i)
                            {
                                Segment seg = segments[i];
                                // UriExtension is set on a local copy of the struct, so the list
                                // entries keep their own value.
                                seg.UriExtension = UriExtension;
                                // Writing stops at the first unfixed segment, so a segment still
                                // being extended is left out, and so is anything after it.
                                if (!m3uw.WriteSegment(seg))
                                {
                                    break;
                                }
                            }
                        }
                        m_Flushed = true;
                    }
                    lock (m_lastM3U8Content)
                    {
                        b.ToString();
                        m_lastM3U8Content = b.ToString();
                    }
                }
            }
            catch(Exception)
            {
            }
            return;
        }

        /// <summary>
        /// Reads and writes lock this instance, so the worker sees a Stop request made from another
        /// thread.
        /// </summary>
        private bool ThreadRun
        {
            get
            {
                lock (this)
                {
                    return m_ThreadRun;
                }
            }

            set
            {
                lock (this)
                {
                    m_ThreadRun = value;
                }
            }
        }

        /// <summary>
        /// Thread body started by Run. It ends when ThreadRun turns false or an exception is
        /// thrown, and the finally block clears ThreadRun so IsRunning reports false either way.
        /// </summary>
        private void Worker()
        {
			try
			{
				// Find latest segment in m3u file
				Segment current = Segment.Empty;
				// Takes the last known segment as the position to extend. It is removed from the
				// list and re-added when it is cut.
				while (ThreadRun && current.IsEmpty)
				{
					// atempt to get item from queue
					lock (m_Segments)
					{
						// The last segment is taken out so it can be extended; it returns to the
						// list only after the analyzer has cut it.
						if (m_Segments.Count > 0)
						{
							current = m_Segments[m_Segments.Count - 1];
							m_Segments.RemoveAt(m_Segments.Count - 1);
							break;
						}
					}

					Thread.Sleep(50);
				}

				if (current.IsEmpty)
				{
					return;
				}

                string recording = Path.Combine(m_SegmentRoot, current.File.Substring(0));
				TransportStreamAnalyzer tsa = new TransportStreamAnalyzer(m_transportStreamFile);

				DateTime beginTime = DateTime.Now;
				DateTime timeStamp = DateTime.MinValue;

                Logger.Debug("Segmenter worker starting");
				while (true)
				{
					if (!ThreadRun)
					{
						return;
					}

					// Polls every 50 ms until the recording exists and the analyzer yields a PCR
					// time for bytes 0 to its current length; every segment boundary is counted
					// from that base time.
					FileInfo fileinfo = new FileInfo(m_transportStreamFile);
					if (fileinfo.Exists)
					{
						timeStamp = tsa.GetPCRTime(0, fileinfo.Length);
						if (timeStamp != DateTime.MinValue)
						{
							break;
						}
					}

					Thread.Sleep(50);
				}

				// The segment being built is number Count + 1, so its end lies that many durations
				// after the base. With one segment left in the list and Duration 10, the target is
				// base + 20 s.
				DateTime timeStampToFind = timeStamp.AddSeconds((m_Segments.Count + 1) * Duration);

                Logger.Debug("Segmenter worker started");
                if (DelayedRateSeconds == 0)
                {
                    Logger.Debug("Segment will process data as it arrives");
                }
                else
                {
                    Logger.Debug("Segment will only process new segments every " + DelayedRateSeconds + " seconds (after 3rd segment)");
                }
                DateTime ShowSegmentTime = DateTime.MinValue;

                while (ThreadRun)
				{
					// FindPCRTime receives the open segment and the target time by reference;
					// until it reports success, the worker sleeps for DelayForNextSegmentSearch
					// and tries again.
					if (!tsa.FindPCRTime(ref current, ref timeStampToFind))
					{
						Thread.Sleep(SegmenterParameter.DelayForNextSegmentSearch);
						continue;
					}
                    else
                    {
                        Logger.Debug("Got next segment");

                    }

					lock (m_Segments)
					{
						// The cut segment is marked fixed, appended and rendered under the list
						// lock, and clearing m_Flushed first is what lets Flush call Save. The
						// next segment starts at the byte after this one with length 0, and the
						// target moves one Duration further.
						current.Fixed = true;
						m_Segments.Add(current);
						m_Flushed = false;
						Flush();
                        // A pause is scheduled only when a delay is configured and more than three
                        // segments exist.
                        if (DelayedRateSeconds > 0 && m_Segments.Count > 3)
                        {
                            ShowSegmentTime = DateTime.Now.AddSeconds(DelayedRateSeconds);
                        }
                        current = new Segment(current.File, current.Offset + current.Length, 0);
						timeStampToFind = timeStamp.AddSeconds((m_Segments.Count + 1) * Duration);
					}
                    Logger.Debug("Added segment");

                    // Once set, ShowSegmentTime never returns to MinValue, so from then on each
                    // new segment is followed by a wait of up to DelayedRateSeconds, which ends
                    // early if the worker is stopped.
                    if( ShowSegmentTime != DateTime.MinValue )
                    {
                        Logger.Debug("Waiting before looking for next segment");
                        while (ShowSegmentTime > DateTime.Now)
                        {
                            if (!ThreadRun)
                            {
                                break;
                            }
                            Thread.Sleep(50); 
                        }
                        ShowSegmentTime = DateTime.Now;
                        Logger.Debug("Done waiting");
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                Logger.Debug("Segmenter worker exception: " + ex.ToString());
                Console.WriteLine("ex: " + ex.ToString());
                return;
            }
            finally
            {
                ThreadRun = false;
                Logger.Debug("Segmenter worker finished");
            }
        }

		/// <summary>
		/// Ordered segments of the playlist; Addfile, Load, Save, FirstSegmentSize and the worker
		/// lock this list while they use it.
		/// </summary>
		private List<Segment> m_Segments = new List<Segment>();   // maintain the segments and pointers
        private string m_lastM3U8Content = "";
        private string m_m3uPath;           // m3u path and name 
		private string m_SegmentRoot;  
        private string m_transportStreamFile;

		//
		// m3u file info
		//
        private string m_m3uInfo;          // m3u info from live stream
        /// <summary>
        /// True while the rendered playlist matches m_Segments; Flush skips Save while it is set.
        /// </summary>
        private bool m_Flushed;

		//
		// Thread
		//
        private Thread m_Thread;
		private bool m_ThreadRun;
    }
}
