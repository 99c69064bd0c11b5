/*
 * Cuts a growing transport stream recording into segments of about Duration seconds each and
 * renders a playlist of them as text. Run loads an existing playlist file into m_Segments, then
 * starts a worker thread. The worker takes the last segment back out of the list, waits for the
 * recording's first PCR time, and then repeatedly asks the analyzer where the current segment
 * ends. Each finished segment is marked fixed, appended and flushed into LastM3U8Content. Callers
 * and the worker share m_Segments under its own lock and the run flag under a lock on this
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;

namespace WELTETIX.Misc.Media
{
    public class Segmenter
    {
        /// <summary>
        /// Shared by all instances; IsValid reads it as the minimum segment count before the
        /// playlist counts as usable.
        /// </summary>
        public static int StartSegCount = SegmenterParameter.SegmentStartCount;

        private string m_m3uPath;
        private string m_SegmentRoot;
        private string m_transportStreamFile;
        private string m_m3uInfo;
        /// <summary>
        /// True when the list has no change that Save has not yet rendered. Load and Save set it,
        /// and the worker clears it after each new segment so that Flush does not skip.
        /// </summary>
        private bool m_Flushed = false;
        private Thread m_Thread;
        private bool m_ThreadRun = false;
        /// <summary>
        /// Holds the playlist text from the most recent Save. LastM3U8Content returns it to
        /// readers.
        /// </summary>
        private string m_lastM3U8Content = "";

        List<Segment> m_Segments = new List<Segment>();

        public Segmenter(string fileRoot, string m3uPath, string transportStreamFile)
        {
            NorveRix.Logger.Debug("Starting segmenter for file: " + transportStreamFile);
            // Zero makes the worker handle data as it arrives, with no pause between segments.
            DelayedRateSeconds = 0;
            m_m3uPath = m3uPath;
            m_SegmentRoot = fileRoot;
            m_transportStreamFile = transportStreamFile;
            Duration = SegmenterParameter.SegmentDuration;
            // For example, a SegmentMaxCount of 5 and a Duration of 10 give a MaxDuration of 50 s,
            // so Save lists at most the 5 newest segments.
            MaxDuration = SegmenterParameter.SegmentMaxCount * Duration;
        }

        public string m3u
        {
            get
            {
                return m_m3uPath;
            }
        }

        public long Duration { get; set; } //In seconds

        public long DelayedRateSeconds { get; set; }

        public long MaxDuration { get; set; }

        public string UriExtension { get; set; }

        public string LastM3U8Content
        {
            get
            {
                string sint = "";
                // Reads the text under the same lock that Save takes when it replaces it.
                lock (m_lastM3U8Content)
                {
                    sint = (string)m_lastM3U8Content.Clone();
                }
                return sint;
            }
        }

        public int SegmentCount()
        {
            return m_Segments.Count;
        }

        public void Run()
        {
            Load(m_Segments, m_m3uPath);

            if (m_Thread == null)
            {
                m_Thread = new Thread(new ThreadStart(Worker));
                m_Thread.Priority = ThreadPriority.Normal;

                // The flag is set before Start, so the worker's first loop check already sees
                // true.
                ThreadRun = true;
                m_Thread.Start();
            }
        }

        public void Stop()
        {
            if (m_Thread != null && m_Thread.IsAlive)
            {
                // Clearing the flag ends every worker loop within one sleep interval. Join then
                // waits for the worker to exit before the final Flush.
                ThreadRun = false;
                m_Thread.Join();

                m_Thread = null;
            }

            Flush();
        }

        public void Flush()
        {
            // Skips rendering when nothing has changed since the last Load or Save.
            if (m_Flushed)
                return;

            Save(m_Segments, m_m3uPath);
        }

        public bool IsRunning
        {
            get
            {
                return ThreadRun;
            }
        }

        public bool IsValid
        {
            get
            {
                // Valid only when enough segments exist and the oldest one has been cut to its
                // final length.
                if (m_Segments.Count >= Segmenter.StartSegCount)
                {
                    return m_Segments[0].IsFixed;
                }
                return false;
            }
        }

        public void Addfile(string segmentPath)
        {
            // Normalising separators here makes the duplicate check below match paths regardless
            // of slash style.
            segmentPath = segmentPath.Replace('\\', '/');
            lock (m_Segments)
            {
                foreach (Segment s in m_Segments)
                    if (s.File == segmentPath)
                        return;

                // Starts at offset 0 with length 0, and the worker extends it from there.
                m_Segments.Add(new Segment(segmentPath, 0, 0));
            }
        }

        public long FirstSegmentSize()
        {
            long ret = 4 * 8192;
            lock (m_Segments)
            {
                // Needs at least two segments in the list. The result is the sum of the first two
                // segments' lengths.
                ret = m_Segments[0].Length + m_Segments[1].Length;
            }
            return ret;
        }

        private void Load(IList<Segment> segments, string m3uPath)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(m3uPath);

                if (!fileInfo.Exists)
                    return;

                if (fileInfo.Length == 0)
                    return;

                // The recording's byte size is compared to the last segment's end below; a mismatch
                // marks that segment open.
                FileInfo streamInfo = new FileInfo(m_transportStreamFile);
                // If the recording is missing, this is 0, so any last segment with a non-zero end
                // is marked open.
                long duration = streamInfo.Exists ? streamInfo.Length : 0;

                using (TextReader reader = new StreamReader(m3uPath))
                {
                    m3uReader m3u = new m3uReader(reader);

                    if (m3u.IsSupported())
                    {
                        string currentLine = reader.ReadLine();

                        m_m3uInfo = m3u.ReadInfo(ref currentLine);
                        lock (segments)
                        {
                            // Loaded segments replace the list's whole contents instead of being
                            // merged into it.
                            segments.Clear();
                            while (true)
                            {
                                Segment seg = m3u.ReadSegment(ref currentLine);
                                // The reader signals the end of the segment entries by returning
                                // an empty segment.
                                if (seg.IsEmpty)
                                    break;

                                segments.Add(seg);
                            }

                            if (segments.Count > 0)
                            {
                                Segment lastSeg = segments[segments.Count - 1];
                                // For example, with a 1,000,000-byte recording and a last segment
                                // at offset 800,000 of length 150,000, the end is 950,000. That
                                // does not match, so the segment is reopened and the worker
                                // continues cutting it.
                                if ((duration) != (lastSeg.Offset + lastSeg.Length))
                                {
                                    lastSeg.Fixed = false;
                                    // Writes the changed segment back into the list.
                                    segments[segments.Count - 1] = lastSeg;
                                }
                            }
                        }

                        m3u.ReadEoF(ref currentLine);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // Runs even when the file is missing or reading fails, so Flush renders nothing
                // until the worker adds a segment.
                m_Flushed = true;
            }
        }

        private void Save(IList<Segment> segments, string m3uPath)
        {
            try
            {
                StringBuilder buffer = new StringBuilder();

                using (TextWriter writer = new StringWriter(buffer))
                {
                    m3uWriter m3u = new m3uWriter(writer, Duration);

                    m3u.WriteHeader(m_m3uInfo);

                    lock (segments)
                    {
                        if (segments.Count > 0)
                        {
                            // Ceiling division: a MaxDuration of 55 and a Duration of 10 give (55
                            // + 9) / 10 = 6 segments.
                            int maxSegmentCount = (int)((MaxDuration + Duration - 1) / Duration);
                            int startSeg = segments.Count > maxSegmentCount ? segments.Count - maxSegmentCount : 0;

                            m3u.WriteSequenceStart(startSeg + 1);

                            for (int i = startSeg; i < segments.Count; ++i)
                            {
                                Segment seg = segments[i];
                                seg.UriExtension = UriExtension;

                                // Output stops at the first segment the writer refuses.
                                if (!m3u.WriteSegment(seg))
                                    break;
                            }
                        }

                        m_Flushed = true;
                    }
                    lock (m_lastM3U8Content)
                    {
                        m_lastM3U8Content = buffer.ToString();
                    }
                }
            }
            catch
            {
            }
        }

        private bool ThreadRun
        {
            get
            {
                bool ret;
                // The flag is read by the worker and written by Run, Stop and the worker's finally
                // block, so every access takes the same lock.
                lock (this)
                {
                    ret = m_ThreadRun;
                }
                return ret;
            }
            set
            {
                lock (this)
                {
                    m_ThreadRun = value;
                }
            }
        }
        private void Worker()
        {
            try
            {
                Segment currentSegment = Segment.Empty;
                // Waits until a segment is loaded or added by Addfile; the last one is removed and
                // extended, then re-added once it is cut.
                while (ThreadRun && currentSegment.IsEmpty)
                {
                    lock (m_Segments)
                    {
                        if (m_Segments.Count > 0)
                        {
                            // The last segment is removed so the worker can extend it. It goes
                            // back into the list only once the analyzer has found its end.
                            currentSegment = m_Segments[m_Segments.Count - 1];
                            m_Segments.RemoveAt(m_Segments.Count - 1);
                            break;
                        }
                    }

                    Thread.Sleep(50);
                }

                if (currentSegment.IsEmpty)
                    return;


                string physicalSegment = Path.Combine(m_SegmentRoot, currentSegment.File.Substring(0));

                TransportStreamAnalyzer TSA = new TransportStreamAnalyzer(m_transportStreamFile);

                DateTime pcrStreamStart = DateTime.MinValue;

                NorveRix.Logger.Debug("Segmenter worker starting");
                // Polls every 50 ms until the recording exists and the analyzer can read a PCR
                // time from it, or until Stop is called.
                while (true)
                {
                    if (!ThreadRun)
                        return;

                    FileInfo fileInfo = new FileInfo(m_transportStreamFile);
                    if (fileInfo.Exists)
                    {
                        pcrStreamStart = TSA.GetPCRTime(0, fileInfo.Length);
                        if (pcrStreamStart != DateTime.MinValue)
                        {
                            break;
                        }
                    }
                    Thread.Sleep(50);
                }

                // The end time for the current segment is the PCR start plus (count + 1) ×
                // Duration. For example, 3 listed segments and a Duration of 10 put the cut at 40
                // s, because the segment being cut is the fourth.
                DateTime segmentStreamEndtime = pcrStreamStart.AddSeconds((m_Segments.Count + 1) * Duration);
                NorveRix.Logger.Debug("Segmenter worker started");
                if (DelayedRateSeconds == 0)
                {
                    NorveRix.Logger.Debug("Segment will process data as it arrives");
                }
                else
                {
                    NorveRix.Logger.Debug("Segment will only process new segments every " + DelayedRateSeconds + " seconds (after 3rd segment)");
                }
                DateTime delayRateTime = DateTime.MinValue;
                while (ThreadRun)
                {
                    // The analyzer updates the segment and the end time through ref. A false
                    // result means the recording does not yet reach the end time, so the worker
                    // retries after a pause.
                    if (!TSA.FindPCRTime(ref currentSegment, ref segmentStreamEndtime))
                    {
                        Thread.Sleep(SegmenterParameter.DelayForNextSegmentSearch);
                        continue;
                    }
                    NorveRix.Logger.Debug("Got next segment");
                    lock (m_Segments)
                    {
                        currentSegment.Fixed = true;
                        m_Segments.Add(currentSegment);
                        m_Flushed = false;
                        // Save takes the list lock again while it is already held here. This works
                        // because Monitor locks are reentrant on the same thread.
                        Flush();

                        // A pause is only scheduled once more than three segments exist, and only
                        // when DelayedRateSeconds is positive.
                        if (DelayedRateSeconds > 0 && m_Segments.Count > 3)
                        {
                            delayRateTime = DateTime.Now.AddSeconds(DelayedRateSeconds);
                        }

                        // The next segment begins at the byte just after the one that was added,
                        // in the same file, with length 0.
                        currentSegment = new Segment(currentSegment.File, currentSegment.Offset + currentSegment.Length, 0);
                        segmentStreamEndtime = pcrStreamStart.AddSeconds((m_Segments.Count + 1) * Duration);
                    }

                    NorveRix.Logger.Debug("Added segment");
                    if (delayRateTime != DateTime.MinValue)
                    {
                        NorveRix.Logger.Debug("Waiting before looking for next segment");
                        // The run flag is checked every 50 ms, so Stop does not have to wait out
                        // the full delay.
                        while (delayRateTime > DateTime.Now)
                        {
                            if (!ThreadRun)
                                break;
                            Thread.Sleep(50);
                        }
                        delayRateTime = DateTime.Now;
                        NorveRix.Logger.Debug("Done waiting");
                    }
                }
            }
            catch (Exception ex)
            {
                NorveRix.Logger.Debug("Segmenter worker exception: " + ex.ToString());
                Console.WriteLine("ex: " + ex.ToString());
            }
            finally
            {
                // Clearing the flag here makes IsRunning report false even after an exception or
                // an early return.
                ThreadRun = false;
                NorveRix.Logger.Debug("Segmenter worker finished");
            }
        }
    }
}
