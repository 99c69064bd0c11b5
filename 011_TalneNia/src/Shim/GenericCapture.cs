/*
 * Wraps one InputSource in a facade that locks each source change: SetStreamingURL or
 * SetBaseSource picks the source, StartStream registers each output on it and returns its handle,
 * Write pushes bytes into it, and StopStream releases handles. Most calls lock this instance, so
 * swapping the source cannot interleave with a start, stop or write. When the last handle is
 * stopped, the source is shut down and dropped, and later calls do nothing until a new source is
 * set. BuildGraph and Run report success without doing any work, and several other members have
 * empty bodies.
 */
using System;
using System.Diagnostics;
using TalneNia.Writer;
using TalneNia;
using NorveRix;


namespace TalneNia.Shim
{
    public class GenericCapture
    {
        /// <summary>
        /// Fallback text returned by GetErrorMessage when the source has none; nothing in this
        /// class assigns it.
        /// </summary>
        public string errorMessage;

        /// <summary>
        /// Current source; null before one is set and again after StopStream retires it.
        /// </summary>
        public InputSource baseSource;

        /// <summary>
        /// Always succeeds with an empty reason; the arguments are ignored.
        /// </summary>
        public bool BuildGraph(string deviceIdentifer, int tuner, string target, out string reason)
        {
            reason = "";
            return true;
        }

        public bool Run(out string reason)
        {
            reason = "";
            return true;
        }

        public void SetIncomingPort(int port)
        {
        }

        public void SetBaseSource(InputSource baseSource)
        {
            lock (this)
            {
                this.baseSource = baseSource;
            }
        }

        /// <summary>
        /// Chooses the InputSource subclass from the URL's scheme prefix, matched case-sensitively.
        /// An unrecognised prefix leaves the current source in place and still returns true. A null
        /// url throws inside the try, so it is logged and false is returned, as for any exception
        /// from a source constructor. The file source starts reading in its constructor, while the
        /// HTTP source connects only on its first StartStream.
        /// </summary>
        public bool SetStreamingURL(string url)
        {
            try
            {
                lock (this)
                {
                    if (url.StartsWith("file://"))
                    {
                        this.baseSource = new InputSourceFile(url);
                    }
                    else if (url.StartsWith("data://"))
                    {
                        // The data source has no reader of its own, so bytes reach it only through
                        // Write.
                        this.baseSource = new InputSourceData();
                    }
                    else if (url.StartsWith("http://") || url.StartsWith("https://"))
                    {
                        this.baseSource = new InputSourceHTTP(url);
                    }
                    else if (url.StartsWith("rtp://"))
                    {
                        this.baseSource = new InputSourceRTP(url);
                    }
                    else if (url.StartsWith("udp://"))
                    {
                        this.baseSource = new InputSourceUDP(url);
                    }
                    else if (url.StartsWith("rtsp://"))
                    {
                        this.baseSource = new InputSourceRTSP(url);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Debug("Unable to set source: " + e.Message);
                return false;
            }
        }

        public string GetSignalInfo()
        {
            // Signal info and PID filtering exist only on the RTSP source; for any other source
            // this returns null and AddPids does nothing.
            if (baseSource != null && baseSource as InputSourceRTSP != null)
            {
                return ((InputSourceRTSP)baseSource).GetSignalInfo();
            }
            return null;
        }

        public void AddPids(int[] pids)
        {
            if (baseSource != null && baseSource as InputSourceRTSP != null)
            {
                ((InputSourceRTSP)baseSource).AddPids(pids);
            }
        }

        /// <summary>
        /// Feeds push-style sources such as the data source; the bytes fan out to every writer
        /// registered on the current source.
        /// </summary>
        public void Write(byte[] data, int offset, int length)
        {
            lock (this)
            {
                if (baseSource != null)
                {
                    baseSource.Write(data, offset, length);
                }
            }
        }

        public int ActiveHandles()
        {
            lock (this)
            {
                if (baseSource != null)
                {
                    return baseSource.ActiveHandles();
                }
                return 0;
            }
        }

        public void SetTarget(string target)
        {
            lock (this)
            {
            }
        }

        /// <summary>
        /// Forwards to the writer registered under handle; the source ignores an unknown handle.
        /// </summary>
        public void RollTo(int handle, string target)
        {
            lock (this)
            {
                baseSource.RollTo(handle, target);
            }
        }

        /// <summary>
        /// Returns the source's handle. It returns 0 when there is no source or when starting
        /// throws, and in the throw case reason carries the exception message. The HTTP source also
        /// returns 0 when its connection fails, without setting reason.
        /// </summary>
        public int StartStream(string target, out string reason)
        {
            reason = "";
            int handle = 0;

            lock (this)
            {
                try
                {
                    if (baseSource != null)
                    {
                        handle = baseSource.StartStream(target);
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Failed to start stream: " + e.ToString());
                    reason = e.Message;
                }
            }
            
            return handle;
        }

        /// <summary>
        /// Same as the string overload, but it registers an existing writer, so another InputSource
        /// can be chained as a sink.
        /// </summary>
        public int StartStream(ITSWriter target, out string reason)
        {
            reason = "";
            int handle = 0;

            lock (this)
            {
                try
                {
                    if (baseSource != null)
                    {
                        handle = baseSource.StartStream(target);
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Failed to start stream: " + e.ToString());
                    reason = e.Message;
                }
            }

            return handle;
        }

        /// <summary>
        /// Stopping the last handle also shuts the source down and clears it, so the next stream
        /// needs a fresh SetStreamingURL or SetBaseSource.
        /// </summary>
        public void StopStream(int streamHandle)
        {
            lock (this)
            {
                if (baseSource != null)
                {
                    baseSource.StopStream(streamHandle);

                    if (baseSource.ActiveHandles() == 0)
                    {
                        baseSource.Shutdown();
                        baseSource = null;
                    }
                }
            }
        }

        /// <summary>
        /// Prefers the source's own message, falling back to errorMessage; the HTTP source records
        /// connection failures there. This is read without taking the lock.
        /// </summary>
        public string GetErrorMessage()
        {
            if (baseSource != null && baseSource.GetErrorMessage() != null)
            {
                return baseSource.GetErrorMessage();
            }

            return errorMessage;
        }

        public void DestroyGraph()
        {
        }

        /// <summary>
        /// Unlike StopStream, this shuts the source down but keeps the reference and its registered
        /// writers.
        /// </summary>
        public void Stop()
        {
            lock (this)
            {
                if (baseSource != null)
                {
                    baseSource.Shutdown();
                }
            }
        }

        public void EnableEPGBasedTimeshift(int handle)
        {
        }
    }
}
