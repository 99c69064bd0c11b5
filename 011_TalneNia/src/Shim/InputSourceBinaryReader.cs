/*
 * Pumps bytes from a BinaryReader into the registered writers on a background thread. The
 * constructor starts that thread, so reading begins before any stream is registered. The thread
 * reads until shutdown. Shutdown closes the underlying stream before the base class sets the flag
 * and joins the thread.
 */
using System;
using NorveRix;
using System.Threading;
using System.IO;
using TalneNia;

namespace TalneNia.Shim
{
    public class InputSourceBinaryReader : InputSource
    {
        private BinaryReader reader;

        public InputSourceBinaryReader(BinaryReader reader)
        {
            this.reader = reader;

            workerThread = new Thread(new ThreadStart(this.WorkerThread));
            workerThread.Name = "InputSourceBinaryReader Thread";
            workerThread.IsBackground = true;
            workerThread.Start();
        }

        public void WorkerThread()
        {
            try
            {
                byte[] buffer = new byte[18800];
                while (!shutdown)
                {
                    // A zero-length read is not treated as end of input; the loop sleeps 10 ms and
                    // polls again until shutdown.
                    int len = reader.Read(buffer, 0, buffer.Length);

                    if (len == 0)
                    {
                        Thread.Sleep(10);
                    }
                    else
                    {
                        Write(buffer, 0, len);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected error in InputSourceBinaryReader: " + e.ToString());
            }

            // Closes the stream on every exit path; Shutdown may already have closed it, so errors
            // are ignored.
            try
            {
                reader.BaseStream.Close();
            }
            catch (Exception e) { }
        }

        public override void Shutdown()
        {
            try
            {
                Logger.Debug("Closing extras standard-out");

                reader.BaseStream.Close();
            }
            catch (Exception e)
            {
                Logger.Debug("Closing input");
            }

            // Sets shutdown and joins the worker for up to 5 seconds, after the stream above is
            // already closed.
            base.Shutdown();
        }
    }
}
