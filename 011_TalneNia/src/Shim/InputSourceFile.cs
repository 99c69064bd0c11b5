/*
 * Follows a file that may still be growing and feeds its bytes to the registered writers. The work
 * runs on a background thread that the constructor starts. The file is opened through RollingFile
 * and read in fixed 18800-byte chunks.
 */
using System;
using NorveRix;
using System.Threading;
using TalneNia;
using TalneNia.Utility;

namespace TalneNia.Shim
{
    public class InputSourceFile : InputSource
    {
        private string url;
        private string filename;

        public InputSourceFile(string url)
        {
            this.url = url;
            this.filename = url.Replace("file://", "");

            workerThread = new Thread(new ThreadStart(this.WorkerThread));
            workerThread.Name = "InputSourceFile Thread";
            workerThread.IsBackground = true;
            workerThread.Start();
        }

        public void WorkerThread()
        {
            try
            {
                using (RollingFile file = RollingFile.Open(filename, false))
                {
                    byte[] buffer = new byte[18800];

                    while (!shutdown)
                    {
                        // Reads only when more than a full buffer lies past the position, so it
                        // never takes a partial chunk at the growing end. For example, with Length
                        // 50000 and Position 37600 the sum is 56400, which is not less, so the
                        // loop sleeps until more data arrives.
                        if (file.Position + buffer.Length < file.Length)
                        {
                            int len = file.Read(buffer, 0, buffer.Length);
                            if (len > 0)
                            {
                                Write(buffer, 0, len);
                            }
                        }
                        else
                        {
                            Thread.Sleep(10);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected error in InputSourceFile: " + e.ToString());
            }
        }
    }
}
