using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;

namespace TalneNia.Utility
{
    /// <summary>
    /// Reads the "&lt;file&gt;.map" that Writer.OutputSink keeps beside a stream it is writing: a
    /// 2-byte length, then that many bytes of UTF-8 XML (&lt;map&gt; with stream_length, live,
    /// complete and the segment files, newest first).
    /// </summary>
    public class FileMapHelper : IDisposable
    {
        private FileStream mapStream;

        private FileMapHelper(FileStream mapStream)
        {
            this.mapStream = mapStream;
        }

        /// <summary>
        /// Null when the stream has no map, i.e. it is a plain finished file.
        /// </summary>
        public static FileMapHelper GetMapHelper(string filename)
        {
            string mapFile = filename + ".map";
            if (!File.Exists(mapFile))
            {
                return null;
            }
            try
            {
                return new FileMapHelper(new FileStream(mapFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            }
            catch (IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// The map's XML text, or null while the writer has not published a whole one yet.
        /// </summary>
        public string GetMappingDescription()
        {
            lock (this)
            {
                if (mapStream == null)
                {
                    return null;
                }
                byte[] buffer = new byte[mapStream.Length];
                mapStream.Seek(0, SeekOrigin.Begin);
                int read = 0;
                while (read < buffer.Length)
                {
                    int n = mapStream.Read(buffer, read, buffer.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                if (read < 2)
                {
                    return null;
                }
                int length = BitConverter.ToInt16(buffer, 0);
                if (length <= 0 || length > read - 2)
                {
                    return null;
                }
                return Encoding.UTF8.GetString(buffer, 2, length);
            }
        }

        /// <summary>
        /// The map as a document; a read that catches the writer mid-update is retried a few times
        /// before giving null.
        /// </summary>
        public XmlDocument GetMappingDoc()
        {
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    string xml = GetMappingDescription();
                    if (xml != null)
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(xml);
                        return doc;
                    }
                }
                catch (XmlException)
                {
                }
                Thread.Sleep(10);
            }
            return null;
        }

        public void Dispose()
        {
            lock (this)
            {
                if (mapStream != null)
                {
                    mapStream.Close();
                    mapStream = null;
                }
            }
        }
    }
}
