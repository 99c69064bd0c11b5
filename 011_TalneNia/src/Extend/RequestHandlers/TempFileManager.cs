/*
 * Schedules files for deletion roughly twenty seconds after they are registered, then deletes them
 * on a background thread. The single instance starts a thread that wakes every second. It collects
 * the names whose deadline has passed while holding a lock, then deletes those files outside it.
 * The dictionary is the only shared state, and every access to it locks on the dictionary itself.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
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
            // A background thread does not keep the process alive at shutdown.
            workerThread.IsBackground = true;
            workerThread.Start();
        }

        /// <summary>
        /// The static initializer creates the instance and starts its thread when the class is
        /// first used.
        /// </summary>
        private static TempFileManager singleton = new TempFileManager();
        public static TempFileManager GetInstance() { return singleton; }

        public void AddTempFile(string filename)
        {
            lock (tempFiles)
            {
                // The indexer overwrites, so registering a name again moves its deadline to twenty
                // seconds from now instead of adding a duplicate.
                tempFiles[filename] = DateTime.Now.AddSeconds(20);
            }
        }

        /// <summary>
        /// For a file that could not be deleted while a stream (handle; 0 for none) still used it.
        /// </summary>
        public void AddTempFile(int handle, string filename)
        {
            AddTempFile(filename);
        }

        public void WorkerThread()
        {
            // Deletes each file once its removal time has passed; one that still cannot be deleted
            // is tried again twenty seconds later.
            while (true)
            {
                Thread.Sleep(1000);
                // Due names are copied out so the dictionary is never changed while it is being
                // enumerated and no file deletion happens under the lock.
                List<string> due = new List<string>();
                lock (tempFiles)
                {
                    foreach (KeyValuePair<string, DateTime> entry in tempFiles)
                    {
                        if (entry.Value <= DateTime.Now) due.Add(entry.Key);
                    }
                }
                foreach (string filename in due)
                {
                    try
                    {
                        // A name whose file no longer exists is simply removed from the schedule.
                        if (File.Exists(filename)) File.Delete(filename);
                        lock (tempFiles) tempFiles.Remove(filename);
                    }
                    catch (Exception)
                    {
                        AddTempFile(filename);
                    }
                }
            }
        }
    }
}
