using System;
using System.Collections.Generic;
using System.IO;

namespace NorveRix
{
    /// <summary>
    /// Reads a recording's .thumbnails file: JPEG images one after another, one for every 10
    /// seconds of the recording (image n shows second n * 10), as ffmpeg writes them with
    /// "-vf fps=1/10 -f image2pipe -c:v mjpeg". The file may still be growing: GetInstance reads
    /// the images added since the last call, and an image not yet complete is not counted.
    /// </summary>
    public class ThumbnailCache
    {
        private const int SECONDS_PER_FRAME = 10;

        private static Dictionary<string, ThumbnailCache> instances = new Dictionary<string, ThumbnailCache>();

        private string filename;
        private List<long> frameOffsets = new List<long>();
        private List<int> frameLengths = new List<int>();
        // Everything before this offset has been split into frames.
        private long scanned;

        private ThumbnailCache(string filename)
        {
            this.filename = filename;
        }

        public static ThumbnailCache GetInstance(string filename)
        {
            ThumbnailCache cache;
            lock (instances)
            {
                if (!instances.TryGetValue(filename, out cache))
                {
                    cache = new ThumbnailCache(filename);
                    instances[filename] = cache;
                }
            }
            cache.ReadNewFrames();
            return cache;
        }

        public int GetFrameCount()
        {
            lock (this)
            {
                return frameOffsets.Count;
            }
        }

        /// <summary>
        /// The JPEG for the 10 seconds holding the time, or null past either end.
        /// </summary>
        public byte[] GetThumbnailForTime(int seconds)
        {
            long offset;
            byte[] jpeg;
            lock (this)
            {
                int index = seconds / SECONDS_PER_FRAME;
                if (seconds < 0 || index >= frameOffsets.Count)
                    return null;
                offset = frameOffsets[index];
                jpeg = new byte[frameLengths[index]];
            }
            try
            {
                using (FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    stream.Seek(offset, SeekOrigin.Begin);
                    int read = 0;
                    while (read < jpeg.Length)
                    {
                        int n = stream.Read(jpeg, read, jpeg.Length - read);
                        if (n == 0)
                            return null;
                        read += n;
                    }
                }
                return jpeg;
            }
            catch (Exception e)
            {
                Logger.Error("Unable to read thumbnail from " + filename + ": " + e.Message);
                return null;
            }
        }

        private void ReadNewFrames()
        {
            lock (this)
            {
                byte[] data;
                try
                {
                    if (!File.Exists(filename))
                        return;
                    using (FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        if (stream.Length <= scanned)
                            return;
                        stream.Seek(scanned, SeekOrigin.Begin);
                        data = new byte[stream.Length - scanned];
                        int read = 0;
                        while (read < data.Length)
                        {
                            int n = stream.Read(data, read, data.Length - read);
                            if (n == 0)
                                break;
                            read += n;
                        }
                        Array.Resize(ref data, read);
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Unable to read thumbnails " + filename + ": " + e.Message);
                    return;
                }

                int start = 0;
                int end;
                while ((end = FindImageEnd(data, start)) > 0)
                {
                    frameOffsets.Add(scanned + start);
                    frameLengths.Add(end - start);
                    start = end;
                }
                scanned += start;
            }
        }

        /// <summary>
        /// Where the JPEG starting at start ends (just past its EOI marker), or -1 when the data
        /// holds no complete image there. Marker segments are skipped by their length; after the
        /// start of scan the image ends at the first FF D9.
        /// </summary>
        private static int FindImageEnd(byte[] data, int start)
        {
            if (data.Length - start < 4 || data[start] != 0xFF || data[start + 1] != 0xD8)
                return -1;
            int pos = start + 2;
            while (pos + 4 <= data.Length && data[pos] == 0xFF)
            {
                byte marker = data[pos + 1];
                if (marker == 0xD9)
                    return pos + 2;
                int length = (data[pos + 2] << 8) | data[pos + 3];
                pos += 2 + length;
                if (marker == 0xDA)
                {
                    for (; pos + 1 < data.Length; pos++)
                    {
                        if (data[pos] == 0xFF && data[pos + 1] == 0xD9)
                            return pos + 2;
                    }
                    return -1;
                }
            }
            return -1;
        }
    }
}
