// In place of the native graph of Unmanaged.dll's ExtendRecorder (its C++ side is not in the tree):
// reads the transport stream another server sends over HTTP and writes it to the target. This part
// works; it needs no DirectShow.
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using NorveRix;

namespace Native
{
    /// <summary>
    /// Reads the transport stream another server sends from a URL over HTTP and writes it to the
    /// record target.
    /// </summary>
    public unsafe partial class ExtendRecorder
    {
        protected HttpWebResponse response;
        protected Stream source;
        protected FileStream output;
        protected Thread reader;
        protected CancellationTokenSource stop = new CancellationTokenSource();

        /// <param name="reason">Out: why the stream could not be opened (the server's error
        /// message when it answers with one instead of the stream).</param>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool BuildGraph(string url, ref string reason)
        {
            try
            {
                response = (HttpWebResponse)WebRequest.Create(url).GetResponse();
                source = response.GetResponseStream();
                if (!response.ContentType.StartsWith("text/"))
                    return true;
                XmlDocument doc = new XmlDocument();
                doc.Load(source);
                reason = doc.SelectSingleNode("/rsp/err/@msg").Value;
            }
            catch (Exception e)
            {
                reason = e.Message;
            }
            DestroyGraph();
            return false;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool Run(ref string reason)
        {
            reader = new Thread(Read);
            reader.IsBackground = true;
            reader.Start();
            return true;
        }

        private void Read()
        {
            byte[] buffer = new byte[188 * 348];
            int filled = 0;
            try
            {
                int read;
                while ((read = source.ReadAsync(buffer, filled, buffer.Length - filled, stop.Token).GetAwaiter().GetResult()) > 0)
                {
                    // Whole 188-byte packets only, so each target starts on a packet.
                    filled += read;
                    int packets = filled - filled % 188;
                    lock (this)
                    {
                        if (output != null)
                        {
                            output.Write(buffer, 0, packets);
                            output.Flush();
                        }
                    }
                    Buffer.BlockCopy(buffer, packets, buffer, 0, filled - packets);
                    filled -= packets;
                }
                Logger.Info("ExtendRecorder: the server ended the stream");
            }
            catch (Exception e)
            {
                // DestroyGraph cancels the read.
                Logger.Debug("ExtendRecorder: reading stopped: " + e.Message);
            }
        }

        /// <summary>
        /// Sends the stream to the target (a file, or "LIVE&amp;file") from now on.
        /// </summary>
        public void Record(string target)
        {
            lock (this)
            {
                if (output != null)
                    output.Close();
                output = new FileStream(target.Replace("LIVE&", ""), FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            }
        }

        public void DestroyGraph()
        {
            lock (this)
            {
                if (output != null)
                    output.Close();
                output = null;
            }
            stop.Cancel();
            if (reader != null)
                reader.Join(5000);
            reader = null;
            if (response != null)
                response.Close();
            response = null;
        }
    }
}
