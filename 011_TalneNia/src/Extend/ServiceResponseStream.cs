using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using NorveRix;

namespace TalneNia.Extend
{
    /// <summary>
    /// The body of a /service reply that a handler writes itself (files, images, archives, live
    /// streams). The host hands in the stream the reply goes to, and learns the status, type,
    /// length and headers from Starting, which is raised once, before the first byte is written.
    /// </summary>
    public class ServiceResponseStream
    {
        private Stream output;
        // Set when the client has gone away; the host's writes may not fail by themselves.
        private CancellationToken clientGone;

        public int StatusCode = 200;
        public string MimeType;
        // -1 when the length is not known (a live stream).
        public long Length = -1;
        public Dictionary<string, string> Headers = new Dictionary<string, string>();
        public bool Started;

        public event Action<ServiceResponseStream> Starting;

        public ServiceResponseStream(Stream output) : this(output, CancellationToken.None)
        {
        }

        public ServiceResponseStream(Stream output, CancellationToken clientGone)
        {
            this.output = output;
            this.clientGone = clientGone;
        }

        /// <summary>
        /// A length of 0 or less means the end is not known. contentRange, when given, is the
        /// whole header line ("Content-Range: bytes 0-99/1000") and makes the reply partial.
        /// </summary>
        public void SetMimeType(string mimeType, long length, string contentRange)
        {
            MimeType = mimeType;
            Length = length > 0 ? length : -1;
            if (contentRange != null)
            {
                int colon = contentRange.IndexOf(':');
                Headers[contentRange.Substring(0, colon).Trim()] = contentRange.Substring(colon + 1).Trim();
                StatusCode = 206;
            }
        }

        public void SetHeader(string name, string value)
        {
            Headers[name] = value;
        }

        /// <summary>
        /// False once the client has gone away.
        /// </summary>
        public bool Write(byte[] buffer, int offset, int count)
        {
            if (clientGone.IsCancellationRequested)
                return false;
            try
            {
                if (!Started)
                {
                    Started = true;
                    if (Starting != null)
                        Starting(this);
                }
                output.Write(buffer, offset, count);
                output.Flush();
                return true;
            }
            catch (Exception e)
            {
                Logger.Debug("Service response write failed: " + e.Message);
                return false;
            }
        }
    }
}
