/*
 * Writes a stream to disk and publishes its layout for other readers through a small memory-mapped
 * file beside it. The constructor creates the data file, an 8192-byte zero-filled ".map" file
 * mapped into memory, and a named mutex derived from the map path. Each Write appends bytes,
 * extends the current segment's time range and rewrites the map as XML. In live mode, the output
 * is cut into timed segment files and the four newest are kept. Close marks the stream complete,
 * writes the final map, closes the file with a short timeout and deletes the map file.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Policy;
using System.Security.Cryptography;
using NorveRix;
using TalneNia.Extend.RequestHandlers;

namespace TalneNia.Writer
{
    public class OutputSink : ITSWriter
    {
        /// <summary>
        /// The constructor overwrites this with the SlipSeconds setting, which defaults to 1200.
        /// </summary>
        private int slipSeconds = 240;
        private FileStream writer;
        /// <summary>
        /// Keeps the name as passed, including any "LIVE&amp;" prefix, so later uses strip the
        /// prefix again.
        /// </summary>
        private string filename;
        private bool liveMode;
        private bool epgMode;
        private int segmentSeconds;
        private int segmentCount;
        private DateTime segmentStartTime = DateTime.Now;
        private DateTime streamStartTime = DateTime.Now;
        /// <summary>
        /// Segments, newest first; index 0 is the file being written. Live mode keeps at most four.
        /// </summary>
        private List<FileSegment> fileSegments = new List<FileSegment>();
        private string mapFile;
        private FileStream mapFileStream;
        private MemoryMappedFile mapMMF;
        private MemoryMappedViewAccessor mapAccessor;
        private Mutex mutex;
        private bool complete = false;
        /// <summary>
        /// Total bytes passed to Write, counted even when no file is open; it gives each new
        /// segment its starting offset.
        /// </summary>
        private long streamLength = 0;

        public OutputSink(string filename)
        {
            this.filename = filename;
            Logger.Debug("Creating writer: " + filename);
            slipSeconds = SettingsHelper.GetInstance().GetSetting("/Settings/General/SlipSeconds", 1200);

            // Only the local parameter loses the prefix, while the field set above keeps it. With
            // 1200 slip seconds, each segment lasts 400 s.
            if (filename.StartsWith("LIVE&"))
            {
                liveMode = true;
                filename = filename.Replace("LIVE&", "");
                Logger.Debug("live mode");
                segmentSeconds = slipSeconds / 3;
            }

            try
            {
                mapFile = filename + ".map";
                // The map region has this fixed size, and the file must exist at this length
                // before it is mapped.
                byte[] b = new byte[8192];
                File.WriteAllBytes(mapFile, b);

                // Named from the MD5 hex of the map path, which gives the name a fixed length and
                // no path characters. On Windows, everyone is granted full access to the mutex.
                string mutexID = "Global\\IXDELIA-mutex-" + CalculateMD5Hash(mapFile);
                mutex = new Mutex(false, mutexID);
                if (RuntimePlatform.IsWindows())
                {
                    MutexAccessRule rule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                                                                  MutexRights.FullControl, AccessControlType.Allow);
                    MutexSecurity mSec = new MutexSecurity();
                    mSec.AddAccessRule(rule);
                    mutex.SetAccessControl(mSec);
                }
                Logger.Debug("Created Mutex: " + mutexID);

                // Opened with ReadWrite sharing so other processes can open the map while this one
                // holds it.
                mapFileStream = new FileStream(mapFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                // The mapping spans the whole file. The final true leaves mapFileStream open when
                // the mapping is disposed, so Close releases it separately.
                mapMMF = MemoryMappedFile.CreateFromFile(mapFileStream, null, mapFileStream.Length, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, true);
                mapAccessor = mapMMF.CreateViewAccessor();
                Logger.Debug("Created map: " + mapFile);
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected error creating TSWriter map: " + e.ToString());
            }

            // Off Windows the file is always opened. On Windows, the one path in the condition
            // gets no file, and Write then counts bytes without storing them.
            if (!RuntimePlatform.IsWindows() || filename != "c:\\devxxxxxx\\null.ts")
            {
                // Create truncates an existing file; Read sharing lets readers follow it as it
                // grows.
                writer = File.Open(filename, FileMode.Create, FileAccess.Write, FileShare.Read);
            }

            try
            {
                // First segment: the base file, starting at offset 0 with an empty time range.
                FileSegment fs = new FileSegment();
                fs.offset = 0;
                fs.filename = filename;
                fs.start_ms = 0;
                fs.end_ms = 0;

                fileSegments.Add(fs);

                UpdateMap();
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected error creating map: " + e.ToString());
            }
        }

        public void RollTo(string filename)
        {
        }

        public void Write(byte[] data, int offset, int length)
        {
            // Set by Close; any data arriving later is ignored.
            if (complete) return;

            try
            {
                DateTime now = DateTime.Now;
                TimeSpan duration = new TimeSpan(now.Ticks - streamStartTime.Ticks);

                if (liveMode && !epgMode)
                {
                    TimeSpan segmentDuration = new TimeSpan(now.Ticks - segmentStartTime.Ticks);
                    // Rolls to a new file once the segment is older than segmentSeconds; this is
                    // checked only when data arrives.
                    if (segmentDuration.TotalSeconds > segmentSeconds)
                    {
                        writer.Close();
                        writer = null;
                        segmentCount++;

                        // For example, "c:\rec\ch5.ts" with segmentCount 2 gives
                        // "c:\rec\ch5-2.ts", and every ".ts" in the path is replaced. If opening
                        // fails, writer stays null and bytes are counted but not written.
                        String file = filename.Replace("LIVE&", "").Replace(".ts", "-" + segmentCount.ToString() + ".ts");
                        Logger.Debug("Changing to segment " + file);


                        try
                        {
                            writer = File.Open(file, FileMode.Create, FileAccess.Write, FileShare.Read);
                        }

                        catch (Exception e)
                        {
                            Logger.Error("Unexpected error creating TSWriter: " + e.ToString());
                        }

                        segmentStartTime = DateTime.Now;

                        FileSegment fs = new FileSegment();
                        // A new segment starts at the current total byte count and at the time
                        // elapsed since the stream started, so a reader can map a stream offset or
                        // a time to a file.
                        fs.offset = streamLength;
                        fs.filename = file;
                        fs.start_ms = (long)duration.TotalMilliseconds;
                        fs.end_ms = (long)duration.TotalMilliseconds;

                        fileSegments.Insert(0, fs);

                        // Inserting a fifth entry drops the oldest, leaving four. Its file is
                        // deleted unless it is the base file, and a file that cannot be deleted is
                        // handed to TempFileManager.
                        if (fileSegments.Count == 5)
                        {
                            FileSegment rem = fileSegments[4];
                            fileSegments.Remove(rem);

                            try
                            {
                                if (rem.filename != filename.Replace("LIVE&", ""))
                                {
                                    File.Delete(rem.filename);
                                }
                            }
                            catch (Exception e)
                            {
                                TempFileManager.GetInstance()
                                    .AddTempFile(0, rem.filename);
                            }
                        }
                    }
                }

                if (writer != null) writer.Write(data, offset, length);

                streamLength += length;

                //update file segment time
                FileSegment seg = fileSegments[0];
                // FileSegment is a struct, so the entry is copied out, changed and stored back;
                // changing seg alone would leave the list untouched.
                seg.end_ms = (long)duration.TotalMilliseconds;
                fileSegments[0] = seg;

                // The map is rewritten on every Write.
                UpdateMap();
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected error writing to OutputSink: " + e.ToString());
            }
        }

        /// <summary>
        /// Builds the XML on each call and writes it into the mapped region. The layout is a 16-bit
        /// byte length at offset 0, the UTF-8 text from offset 2, then a zero byte. For example,
        /// 600 bytes of XML occupy offsets 2 to 601, and the zero goes at 602. Any failure,
        /// including a missing map, is silently ignored.
        /// </summary>
        private void UpdateMap()
        {
            try
            {
                DateTime now = DateTime.Now;
                TimeSpan duration = new TimeSpan(now.Ticks - streamStartTime.Ticks);

                long streamDuration = (long)duration.TotalMilliseconds;

                StringBuilder sb = new StringBuilder(2048);
                sb.Append("<map>\r\n");
                sb.Append("  <stream_length>").Append(streamLength).Append("</stream_length>\r\n");
                sb.Append("  <stream_duration>").Append(streamDuration).Append("</stream_duration>\r\n");
                sb.Append(liveMode ? "  <live>true</live>\r\n" : "  <live>false</live>\r\n");
                sb.Append(complete ? "  <complete>true</complete>\r\n" : "  <complete>false</complete>\r\n");
                sb.Append("  <files>\r\n");
                foreach (var fs in fileSegments)
                {
                    sb.Append("    <file>\r\n");
                    // Paths are XML-escaped so that characters such as '&' do not break the
                    // document.
                    sb.Append("      <filename>").Append(System.Security.SecurityElement.Escape(fs.filename)).Append("</filename>\r\n");
                    sb.Append("      <offset>").Append(fs.offset).Append("</offset>\r\n");
                    sb.Append("      <start_ms>").Append(fs.start_ms).Append("</start_ms>\r\n");
                    sb.Append("      <end_ms>").Append(fs.end_ms).Append("</end_ms>\r\n");
                    sb.Append("    </file>\r\n");
                }
                sb.Append("  </files>\r\n");
                sb.Append("</map>\r\n");

                string xml = sb.ToString();

                byte[] bytes = Encoding.UTF8.GetBytes(xml);
                if (mapAccessor != null)
                {
                    // The lock keeps concurrent callers from interleaving the length, the text and
                    // the terminator.
                    lock (this)
                    {
                        mapAccessor.Write(0, (short)bytes.Length);
                        mapAccessor.WriteArray(2, bytes, 0, bytes.Length);
                        byte b = 0;
                        mapAccessor.Write(2 + bytes.Length, b);
                    }
                }
            }
            catch (Exception e)
            {
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct SharedState
        {
            [MarshalAs(UnmanagedType.U8)]
            public Int64 startMS;
            [MarshalAs(UnmanagedType.U8)]
            public Int64 endMS;
            [MarshalAs(UnmanagedType.U8)]
            public Int64 streamLength;
            [MarshalAs(UnmanagedType.Bool)]
            public bool liveMode;
            [MarshalAs(UnmanagedType.Bool)]
            public bool complete;
        };

        /// <summary>
        /// One entry of fileSegments: the file name, the stream byte offset where the file begins,
        /// and its start and end times in ms since the stream started.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct FileSegment
        {
            [MarshalAs(UnmanagedType.U8)]
            public Int64 offset;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
            public string filename;
            [MarshalAs(UnmanagedType.U8)]
            public Int64 start_ms;
            [MarshalAs(UnmanagedType.U8)]
            public Int64 end_ms;
            [MarshalAs(UnmanagedType.Bool)]
            public bool keep;
        };

        /// <summary>
        /// The final map goes out first with complete set to true, so readers can see completion
        /// before the map file is deleted at the end.
        /// </summary>
        public void Close()
        {
            try
            {
                complete = true;
                UpdateMap();
            }
            catch(Exception e)
            {
                Logger.Error("Writer failed to update map in close(): " + e.Message);
            }

            try
            {
                if (writer != null)
                {
                    //In some conditions if the network interface goes away first
                    //then we get stuck in this .Close() as the file is still trying to close,
                    //with no way for us to abort the call.
                    //So we kick it off on a task and only wait a short time for it.

                    Logger.Debug("Closing TSWriter....: " + filename);
                    var t = Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            writer.Close();
                        }
                        catch (Exception e)
                        {
                            Logger.Debug("writer.Close() failed: " + e.ToString());
                        }
                    });

                    if (!t.Wait(400))
                        Logger.Error("writer.Close() did not complete in a timely fashion");

                    // After the 400 ms wait, the reference is dropped whether or not the close
                    // finished.
                    writer = null;
                }
            }
            catch (Exception e)
            {
                Logger.Error("Writer failed to close file close(): " + e.Message);
            }

            Logger.Debug("Close@2");
            try
            {
                // Released in order: the view, then the mapping, then the backing stream.
                if (mapAccessor != null)
                {
                    Logger.Debug("Closing mapAccessor");
                    mapAccessor.Dispose();
                    mapAccessor = null;
                }
                if (mapMMF != null) 
                {
                    Logger.Debug("Closing mapMMF");
                    mapMMF.Dispose();
                    mapMMF = null;
                }
                if (mapFileStream != null) 
                { 
                    Logger.Debug("Closing mapFileStream");
                    mapFileStream.Close(); 
                    mapFileStream = null; 
                }
            }
            catch (Exception e)
            {
                Logger.Error("Writer failed to release shared memory in close(): " + e.Message);
            }

            try
            {
                Logger.Debug("deleting " + mapFile);
                File.Delete(mapFile);
            }
            catch (Exception e)
            {
                Logger.Error("Writer can't remove .map file: " + e.Message);
            }
            Logger.Debug("Close@exit");
        }

        /// <summary>
        /// Returns 32 lowercase hex characters. Non-ASCII characters in input are encoded as '?'
        /// before hashing.
        /// </summary>
        private static string CalculateMD5Hash(string input)
        {
            // step 1, calculate MD5 hash from input
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // step 2, convert byte array to hex string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("x2"));
            }
            return sb.ToString();
        }

    }
}
