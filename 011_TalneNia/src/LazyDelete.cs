/*
 * Queues file paths for deletion later instead of deleting them at once. A timer started in the
 * private constructor fires every 10 seconds on a pool thread. Each tick copies the pending list
 * under the lock and deletes the files outside it. A path that is missing or deleted leaves the
 * queue; a path whose deletion throws stays queued and is tried again next tick. Callers reach the
 * one instance through GetInstance and call Delete.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using NorveRix;

namespace TalneNia
{
    public class LazyDelete
    {
        /// <summary>
        /// Built on first use of the class, which is also when the timer starts.
        /// </summary>
        private static LazyDelete singleton = new LazyDelete();
        /// <summary>
        /// Guarded by lock(this), since Delete and the timer callback run on different threads; a
        /// duplicate path is queued twice, and each Remove drops one copy.
        /// </summary>
        private List<string> list = new List<string>();

        private LazyDelete()
        {
            System.Timers.Timer aTimer = new System.Timers.Timer();
            aTimer.Elapsed += new System.Timers.ElapsedEventHandler(ATimer_Elapsed);
            aTimer.Interval = 10000;
            aTimer.Enabled = true;
        }

        private void ATimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            List<string> files = null;
            lock (this)
            {
                if (list.Count > 0)
                {
                    // The copy lets file I/O run without holding the lock, so Delete can keep
                    // queuing paths meanwhile.
                    files = new List<string>();
                    files.AddRange(list);
                }
            }
            if (files != null)
            {
                foreach (string filename in files)
                {
                    try
                    {
                        if (File.Exists(filename))
                        {
                            File.Delete(filename);
                            Logger.Debug("Lazy deleted " + filename);
                        }
                        // Reached only if the exists check and delete did not throw; on an
                        // exception the catch skips this, so the path stays for the next tick.
                        lock (this)
                        {
                            list.Remove(filename);
                        }
                    } catch
                    {
                        // ignore
                    }
                }
            }
        }

        public static LazyDelete GetInstance()
        {
            return singleton;
        }

        public void Delete(string filename)
        {
            lock (this)
            {
                list.Add(filename);
            }
        }
    }
}
