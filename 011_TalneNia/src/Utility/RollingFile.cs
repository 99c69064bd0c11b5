/*
 * Reads a byte stream that may still be growing and may be split across segment files listed in an
 * XML map that FileMapHelper provides for the file. Open builds the instance, opens the named file
 * if present, and polls the map to decide whether the stream is live. Read, Seek, Length and
 * Position then translate between a logical stream offset and the segment currently open, moving
 * to newer segments or waiting briefly for data. The code treats the map's file list as newest
 * first: the last entry is the oldest segment, and each entry's offset is where it starts in the
 * whole stream. Close ends use and, for live streams with auto-delete, removes the segments, the
 * named file and its ".map" file.
 */
using NorveRix;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using TalneNia.Extend.RequestHandlers;

namespace TalneNia.Utility
{
    // Like a file stream, but can read from the oldest available file when the file
    // is being used to dump a ts stream
    public class RollingFile : IDisposable
    {
        /// <summary>
        /// Stream of the segment being read. It is null until a file is opened, and again after
        /// Close or CloseMap.
        /// </summary>
        FileStream reader;
        FileMapHelper mapHelper;
        /// <summary>
        /// The name passed to Open, used for the last-write check and for deletion. currentFilename
        /// tracks the segment now being read.
        /// </summary>
        string filename;
        string currentFilename;

        bool liveMode;

        List<string> previousFileList = new List<string>();

        /// <summary>
        /// Logical stream offset at which the open segment begins; Position adds the reader's own
        /// position to it.
        /// </summary>
        long fileOffset;
        /// <summary>
        /// Total stream length once the stream is known to be complete. 0 means not yet known, so a
        /// stream that is truly zero bytes long is never cached.
        /// </summary>
        long finalLength;
        bool isComplete;
        /// <summary>
        /// Length of the named file at Open, compared later to tell that a file with no map has
        /// stopped growing.
        /// </summary>
        long originalFileLength;

        /// <summary>
        /// Open sets this for live files. Close deletes files only when both this and liveMode are
        /// true.
        /// </summary>
        bool autoDelete = false;

        /// <summary>
        /// Start of the 30-second no-growth window that IsComplete uses when there is no map.
        /// </summary>
        DateTime openTimestamp = DateTime.Now;

        private RollingFile()
        {
        }

        /// <summary>
        /// Turns off deletion on Close. It must be called after Open, because Open sets autoDelete
        /// for live files.
        /// </summary>
        public void SetManualDelete()
        {
            autoDelete = false;
        }

        /// <summary>
        /// Errors are logged rather than thrown, so the returned object may lack a reader or a map.
        /// </summary>
        public static RollingFile Open(string filename, bool liveMode = false)
        {
            RollingFile rollingFile = null;
            try
            {
                Logger.Debug("RollingFile.Open(" + filename + ") ..");
                rollingFile = new RollingFile();
                rollingFile.filename = filename;
                rollingFile.currentFilename = filename;
                // A missing named file is allowed; the reader then stays null until OpenOldest
                // picks a segment from the map.
                if (File.Exists(filename))
                {
                    FileStream reader = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    rollingFile.reader = reader;
                    rollingFile.originalFileLength = reader.Length;
                }
                rollingFile.mapHelper = FileMapHelper.GetMapHelper(filename);


                if (rollingFile.mapHelper != null)
                {
                    // The map may not be readable yet, so it is polled up to 20 times at 100 ms
                    // intervals, about two seconds, until a document with a /map root appears.
                    for (int i = 0; i < 20; i++)
                    {
                        try
                        {
                            rollingFile.mapHelper.GetMappingDescription();
                            XmlDocument doc = rollingFile.mapHelper.GetMappingDoc();
                            if (doc == null)
                            {
                                System.Threading.Thread.Sleep(100);
                                continue;
                            }
                            if (doc.SelectSingleNode("/map") == null)
                            {
                                System.Threading.Thread.Sleep(100);
                                continue;
                            }
                            // The liveMode argument forces live handling even when the map says
                            // otherwise. A map with no live element throws here, and the catch
                            // logs it and retries.
                            if (doc.SelectSingleNode("/map/live").InnerText == "true" | liveMode == true)
                            {
                                rollingFile.liveMode = true;
                                rollingFile.autoDelete = true;
                                Logger.Debug("File is in live mode");
                            }
                            Logger.Verbose(doc.OuterXml);

                            break;
                        }
                        catch (System.Exception rex)
                        {
                            Logger.Error(rex.Message);
                            System.Threading.Thread.Sleep(100);
                        }
                    }
                }
                else
                {
                    // Without a map, the file is treated as a complete single file from the moment
                    // it is opened.
                    rollingFile.isComplete = true;
                    Logger.Verbose("isComplete at open");
                }
            }
            catch (System.Exception ex)
            {
                Logger.Error("Failed to open rolling file (" + filename + "): " + ex.ToString());
            }
            return rollingFile;
        }

        public ulong SuggestOffset(int seconds)
        {
            if (mapHelper != null)
            {
                try
                {
                    XmlDocument doc = mapHelper.GetMappingDoc();
                    if (doc != null)
                    {
                        long streamLength = long.Parse(doc.SelectSingleNode("/map/stream_length").InnerText);
                    }
                }
                catch (System.Exception ex)
                {
                    Logger.Error("SuggestOffset(): " + ex.Message);
                }
            }
            return 0;
        }

        /// <summary>
        /// Reports whether the stream has stopped growing, and caches the final length in
        /// finalLength once that is decided.
        /// </summary>
        public bool IsComplete()
        {
            if (finalLength != 0)
            {
                return true;
            }
            if (mapHelper != null)
            {
                try
                {
                    XmlDocument doc = mapHelper.GetMappingDoc();
                    long streamlength = long.Parse(doc.SelectSingleNode("/map/stream_length").InnerText);
                    // Only a "true" complete flag fixes the length; otherwise the call returns the
                    // current isComplete.
                    if (doc.SelectSingleNode("/map/complete").InnerText == "true")
                    {
                        this.finalLength = streamlength;
                        isComplete = true;
                        Logger.Verbose("isComplete from map");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("IsComplete():: " + ex.Message);
                    Logger.Error(mapHelper.GetMappingDescription());

                    //If it's been more than 30 seconds since the last write, consider this file closed
                    try
                    {
                        FileInfo fInfo = new FileInfo(this.filename);
                        if (fInfo.LastWriteTimeUtc < DateTime.UtcNow.AddSeconds(-30))
                        {
                            // The length comes from the open reader, so with no reader this throws
                            // into the empty catch and the stream stays incomplete.
                            finalLength = this.reader.Length;
                            isComplete = true;
                            Logger.Verbose("isComplete. last write more than 30 seconds ago");
                        }
                    }
                    catch
                    {
                    }

                }
            }
            else
            {
                // Without a map, the stream counts as complete once more than 30 seconds have
                // passed since Open and its length has not changed, for example 40 seconds after
                // opening a 5 MB file that is still 5 MB.
                TimeSpan duration = new TimeSpan(DateTime.Now.Ticks - this.openTimestamp.Ticks);
                if (duration.TotalSeconds > 30.0 && this.originalFileLength == this.reader.Length)
                {
                    finalLength = this.reader.Length;
                    isComplete = true;
                    Logger.Verbose("isComplete from no growth in 30 seconds");
                }
            }
            return isComplete;
        }

        /// <summary>
        /// Opens the last map entry, which is the oldest segment, and sets fileOffset to where that
        /// segment starts. Without a map nothing is opened and reader stays null.
        /// </summary>
        void OpenOldest()
        {
            if (mapHelper != null)
            {
                Logger.Debug("Looking for oldest from");
                XmlNodeList nodes = mapHelper.GetMappingDoc().SelectNodes("/map/files/file");
                List<string> fileList = new List<string>();
                foreach (XmlNode node in nodes)
                {
                    string nextFilename = node.SelectSingleNode("filename").InnerText;
                    fileList.Add(nextFilename);
                    Logger.Debug(" - " + nextFilename);
                }
                currentFilename = fileList[fileList.Count - 1];
                fileOffset = long.Parse(nodes[nodes.Count - 1].SelectSingleNode("offset").InnerText);
                Logger.Debug("Opening " + currentFilename);
                reader = File.Open(currentFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            else
            {
                Logger.Debug("No file, and no map helper...");
            }
        }

        /// <summary>
        /// Returns the number of bytes read. This can be fewer than length when data has not
        /// arrived within the wait, and 0 at the end.
        /// </summary>
        public int Read(byte[] data, int offset, int length)
        {
            int count = 0;
            if (reader == null)
            {
                OpenOldest();
            }
            // Only a request that would run past the end of the open file needs the segment-switch
            // or wait logic.
            if (reader.Position + length > reader.Length)
            {
                if (mapHelper != null && liveMode == true)
                {
                    bool moreSegments = false;
                    XmlNodeList nodes = mapHelper.GetMappingDoc().SelectNodes("/map/files/file");
                    List<string> fileList = new List<string>();
                    foreach (XmlNode node in nodes)
                    {
                        string nextFilename = node.SelectSingleNode("filename").InnerText;
                        fileList.Add(nextFilename);
                    }
                    // Index 0 is the newest segment, and -1 means the current file is not in the
                    // map. In both cases there is no newer segment to move to.
                    int filenameIndex = fileList.IndexOf(currentFilename);
                    if (filenameIndex > 0)
                    {
                        // Drains the rest of the current segment; the read at the end then fills
                        // the remainder from the next segment. For example, asking for 1000 bytes
                        // with 300 left gives count 300, and 700 bytes are then requested from the
                        // new segment at the shifted offset.
                        count = reader.Read(data, offset, length);
                        offset = offset + count;
                        length = length - count;

                        reader.Close();

                        // The entry before the current one is the next newer segment, and its
                        // offset becomes fileOffset so Position stays continuous.
                        XmlNode thisNode = nodes[filenameIndex - 1];
                        fileOffset = long.Parse(thisNode.SelectSingleNode("offset").InnerText);
                        string nextFilename = thisNode.SelectSingleNode("filename").InnerText;
                        reader = File.Open(nextFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        currentFilename = nextFilename;
                        moreSegments = true;
                    }
                    if (moreSegments == false)
                    {
                        // On the newest segment, waits up to 20 × 50 ms, one second, for the
                        // writer to append enough bytes. The read after the loop takes whatever
                        // exists by then.
                        for (int i = 0; i < 20; i++)
                        {
                            if (reader.Position + length > reader.Length)
                            {
                                System.Threading.Thread.Sleep(50);
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // The same one-second wait applies to files that are not live or have no map.
                    for (int i = 0; i < 20; i++)
                    {
                        if (reader.Position + length > reader.Length)
                        {
                            System.Threading.Thread.Sleep(50);
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
            count = count + reader.Read(data, offset, length);
            return count;
        }

        /// <summary>
        /// In live mode, position is a logical stream offset that is converted into a segment and a
        /// local offset within it.
        /// </summary>
        public void Seek(long position, SeekOrigin origin)
        {
            if (reader == null)
            {
                OpenOldest();
            }
            if (liveMode == true && mapHelper != null)
            {
                if (origin != SeekOrigin.Begin)
                {
                    throw new ArgumentException("Only SeekOrigin.Begin is supported");
                }
                // Stays in the open segment when position falls inside it; for example, fileOffset
                // 1000, segment length 500 and position 1200 give a local seek to 200.
                if (position >= fileOffset && position < fileOffset + reader.Length)
                {
                    reader.Seek(position - fileOffset, origin);
                    return;
                }
                XmlNodeList nodes = mapHelper.GetMappingDoc().SelectNodes("/map/files/file");
                // Entries are scanned in list order and the first whose offset is not above
                // position is used. With newest-first order, that is the newest segment starting
                // at or before the position. For offsets 2000, 1000 and 0 with position 1500, the
                // segment at 1000 opens and the local seek goes to 500.
                foreach (XmlNode node in nodes)
                {
                    long seekOffset = long.Parse(node.SelectSingleNode("offset").InnerText);
                    if (seekOffset <= position)
                    {
                        reader.Close();

                        string nextFilename = node.SelectSingleNode("filename").InnerText;
                        reader = File.Open(nextFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        currentFilename = nextFilename;
                        fileOffset = seekOffset;

                        if (position - seekOffset < reader.Length)
                        {
                            reader.Seek(position - seekOffset, origin);
                            return;
                        }
                        else if (seekOffset == 0 && position == 0)
                        {
                            Logger.Debug("At beginning of file");
                            return;
                        }
                        else
                        {
                            // A position past the segment's data is only logged, and the reader
                            // stays at the start of that segment. If no entry qualifies, nothing
                            // changes at all.
                            Logger.Error("Received request to seek to " + position + " which is beyond the end of the file. (current length=" + (seekOffset + reader.Length) + ")");
                            return;
                        }
                    }
                }

            }
            else
            {
                // Files that are not live, or have no map, use plain file offsets with any origin.
                reader.Seek(position, origin);
            }
        }

        public void DumpFileDescription()
        {
            if (mapHelper != null)
            {
                XmlDocument doc = mapHelper.GetMappingDoc();
                Logger.Debug("\n" + doc.OuterXml);
            }
        }

        /// <summary>
        /// Returns the current segment file for a live segmented file
        /// </summary>
        /// <returns></returns>
        public string GetCurrentSegmentFile()
        {
            return currentFilename;
        }

        public string GetFileDescription()
        {
            string desc = null;
            if (mapHelper != null)
            {
                try
                {
                    desc = mapHelper.GetMappingDescription();
                    Logger.Debug(desc);
                }
                catch (Exception ex)
                {
                    Logger.Error("RollingFile.GetFileDescription exception: " + ex.ToString());
                }
            }
            return desc;
        }

        /// <summary>
        /// Rebuilds the list from the map on every call; with no map it returns an empty list.
        /// </summary>
        public List<string> GetPreviousFileList()
        {
            this.previousFileList = new List<string>();

            if (mapHelper != null)
            {
                XmlNodeList nodes2 = mapHelper.GetMappingDoc().SelectNodes("/map/files/file");
                foreach (XmlNode node in nodes2)
                {
                    string nextFilename = node.SelectSingleNode("filename").InnerText;
                    previousFileList.Add(nextFilename);
                }
            }
            return this.previousFileList;
        }

        /// <summary>
        /// For live streams with a map, this is the logical stream length from the map, cached once
        /// the stream is complete. Otherwise it is the open file's length.
        /// </summary>
        public long Length
        {
            get
            {
                if (reader == null)
                {
                    OpenOldest();
                }
                if (liveMode == true)
                {
                    if (this.finalLength != 0)
                    {
                        return finalLength;
                    }
                    if (mapHelper != null)
                    {
                        XmlDocument doc = mapHelper.GetMappingDoc();
                        long streamlength = long.Parse(doc.SelectSingleNode("/map/stream_length").InnerText);
                        if (doc.SelectSingleNode("/map/complete").InnerText == "true")
                        {
                            this.finalLength = streamlength;
                            isComplete = true;
                            Logger.Verbose("isComplete from map (2)");
                        }
                        return streamlength;
                    }
                }
                return reader.Length;
            }
        }

        /// <summary>
        /// Logical position across all segments; it needs an open reader.
        /// </summary>
        public long Position
        {
            get
            {
                return fileOffset + reader.Position;
            }
        }

        /// <summary>
        /// Releases the reader and the map without deleting any file.
        /// </summary>
        public void CloseMap()
        {
            if (reader != null)
            {
                Logger.Verbose("RollingFile.CloseMap()");
                reader.Close();
                reader = null;
            }
            if (mapHelper != null)
            {
                mapHelper.Dispose();
                mapHelper = null;
            }
        }

        public void Close()
        {
            if (reader != null)
            {
                Logger.Verbose("RollingFile.Close()");
                reader.Close();
                reader = null;
            }
            // Deletes each segment from the map, then the named file, then its ".map" file. Each
            // failure is logged and the path is passed to TempFileManager.
            if (liveMode == true && autoDelete == true)
            {
                List<string> fileList = GetPreviousFileList();
                foreach (string path in fileList)
                {
                    try
                    {
                        if (File.Exists(path))
                        {
                            Logger.Verbose("- deleting: " + path);
                            File.Delete(path);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug("Unable to delete live file: " + path + " (" + ex.Message + ")");
                        TempFileManager.GetInstance().AddTempFile(0, path);
                    }
                }
                try
                {
                    if (File.Exists(filename))
                    {
                        Logger.Verbose("- deleting: " + filename);
                        File.Delete(filename);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Debug("Unable to delete live file: " + filename + " (" + ex.Message + ")");
                    TempFileManager.GetInstance().AddTempFile(0, filename);
                }
                try
                {
                    if (File.Exists(filename + ".map"))
                    {
                        Logger.Verbose("- deleting: " + filename + ".map");
                        File.Delete(filename + ".map");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Debug("Unable to delete live map: " + filename + ".map (" + ex.Message + ")");
                    TempFileManager.GetInstance().AddTempFile(0, filename + ".map");
                }
            }
            // The map helper is disposed last because the file list used for deletion is read from
            // it.
            if (mapHelper != null)
            {
                mapHelper.Dispose();
                mapHelper = null;
            }
        }

        /// <summary>
        /// Does exactly what Close does, so a using block also gets the live-mode deletion.
        /// </summary>
        public void Dispose()
        {
            this.Close();
        }
    }
}
