using TalneNia.Interface.HTTP;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace TalneNia.Extend.RequestHandlers
{
    public class TempFileManager
    {
        Thread workerThread;
        private Dictionary<String, DateTime> tempFiles = new Dictionary<string, DateTime>();

        private TempFileManager() {
            workerThread = new Thread(WorkerThread);
            workerThread.Name = "File Management Thread";
            // Background so this thread never keeps the process alive at exit.
            workerThread.IsBackground = true;
            workerThread.Start();
        }

        /// <summary>
        /// Created by the static initializer on first use of the class, so the worker thread starts
        /// then; GetInstance always returns this one instance.
        /// </summary>
        private static TempFileManager singleton = new TempFileManager();
        public static TempFileManager GetInstance() { return singleton; }

        public void AddTempFile(string filename)
        {
            lock (tempFiles)
            {
                // Indexer assignment, so adding a name already present resets its removal time to
                // twenty seconds from now instead of throwing.
                tempFiles[filename] = DateTime.Now.AddSeconds(20);
            }
        }

        public void WorkerThread()
        {
        }
    }
}
