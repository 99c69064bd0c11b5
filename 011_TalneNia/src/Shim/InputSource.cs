using System;
using System.Collections.Generic;
using System.Threading;
using TalneNia.Writer;
using NorveRix;

namespace TalneNia.Shim
{
    /// <summary>
    /// Fans incoming data out to every writer registered under a handle. Handles come from one
    /// counter shared across all instances, so they are unique within the process.
    /// </summary>
    public class InputSource : ITSWriter
    {
        private Dictionary<int, ITSWriter> writers = new Dictionary<int, ITSWriter>();

        private static string classLock = "classLock";
        private static int nextHandle = 1;

        protected Thread workerThread;

        protected Boolean shutdown = false;

        public virtual void Shutdown()
        {
            shutdown = true;

            if (workerThread != null)
            {
                // Waits at most five seconds for the worker thread before dropping the reference
                // to it.
                workerThread.Join(5000);
                workerThread = null;
            }
        }

        public virtual string GetErrorMessage()
        {
            return null;
        }

        public virtual int StartStream(string target)
        {
            int streamHandle = 0;

            lock (InputSource.classLock)
            {
                streamHandle = InputSource.nextHandle;

                // A string target is wrapped in a new OutputSink, which creates the file and map
                // immediately. The map is replaced, never changed, so Write can enumerate it.
                Dictionary<int, ITSWriter> copy = new Dictionary<int, ITSWriter>(writers);
                copy[streamHandle] = new OutputSink(target);
                writers = copy;
    
                InputSource.nextHandle++;
            }
            Logger.Debug("StartStream [" + target + "] allocated handle: " + streamHandle);
            return streamHandle;
        }

        public int StartStream(ITSWriter sink)
        {
            int streamHandle = 0;

            lock (InputSource.classLock)
            {
                streamHandle = InputSource.nextHandle;

                Dictionary<int, ITSWriter> copy = new Dictionary<int, ITSWriter>(writers);
                copy[streamHandle] = sink;
                writers = copy;

                InputSource.nextHandle++;
            }
            Logger.Debug("StartStream [sink] allocated handle: " + streamHandle);
            return streamHandle;
        }

        public void RollTo(int handle, string target)
        {
            lock (this)
            {
                if (writers.ContainsKey(handle))
                {
                    writers[handle].RollTo(target);
                }
            }
        }

        public void RollTo(string filename)
        {
        }

        public void Write(byte[] data, int offset, int length)
        {
            // Once shutdown is set, data is dropped without reaching any writer.
            if (shutdown) return;
            try
            {
                // Write locks this instance, while StartStream and StopStream lock classLock. They
                // replace the writer map rather than change it, so the map enumerated here stays
                // whole.
                lock (this)
                {
                    foreach (ITSWriter writer in writers.Values)
                    {
                        writer.Write(data, offset, length);
                    }
                }
            }
            catch (Exception e)
            {
            }
        }

        public void StopStream(int handle)
        {
            Logger.Debug("StopStream handle: " + handle);

            lock (InputSource.classLock)
            {
                if (writers.ContainsKey(handle))
                {
                    writers[handle].Close();
                    Dictionary<int, ITSWriter> copy = new Dictionary<int, ITSWriter>(writers);
                    copy.Remove(handle);
                    writers = copy;
                }
                if (writers.Count == 0)
                {
                    // Removing the last writer also stops the worker loop.
                    shutdown = true;
                }
            }
            Logger.Debug("StopStream@exit");
        }

        public int ActiveHandles()
        {
            return writers.Count;
        }

        public void Close()
        {
            Shutdown();
        }
    }
}
