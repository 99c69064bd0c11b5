/*
 * Keeps wake-up times by key and, on each change, reprograms the one RTC wake alarm to the
 * earliest future time, while systemd-inhibit child processes block sleep and idle for as long as
 * they run. The wake-up methods lock wakeups and the inhibitor methods lock the instance, so the
 * two groups use separate locks. A stay-awake hold lasts until AllowSleep kills its child; a
 * standby hold ends after 120 seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using NorveRix;

namespace TalneNia.Utility
{
    /// <summary>
    /// Linux: systemd-inhibit child processes hold off sleep and idle, and the RTC wake alarm is
    /// set to the earliest scheduled wake-up (writing it needs root; a failure is logged).
    /// </summary>
    public class PowerManagementLinux : PowerManagement
    {
        private const string wakeAlarm = "/sys/class/rtc/rtc0/wakealarm";

        /// <summary>
        /// Key to UTC wake time; scheduling a key again replaces its time, so each key counts once
        /// toward the alarm.
        /// </summary>
        private Dictionary<string, DateTime> wakeups = new Dictionary<string, DateTime>();
        private Process stayAwakeInhibitor;
        private Process idleInhibitor;

        public override void ScheduleWakeup(string key, string readable, DateTime wakeUTCTime)
        {
            lock (wakeups)
            {
                wakeups[key] = wakeUTCTime;
                Logger.Debug("Scheduled wakeup at " + wakeUTCTime.ToLocalTime() + " for " + readable);
                SetWakeAlarm();
            }
        }

        public override void CancelWakeup(string key)
        {
            lock (wakeups)
            {
                if (wakeups.Remove(key)) SetWakeAlarm();
            }
        }

        public override void CancelRecordingWakeupRequests()
        {
            lock (wakeups)
            {
                wakeups.Clear();
                SetWakeAlarm();
            }
        }

        /// <summary>
        /// Callers already hold the wakeups lock, which this method does not take itself. Times
        /// already past are skipped, and with no future time left the alarm stays cleared at "0".
        /// </summary>
        private void SetWakeAlarm()
        {
            DateTime earliest = DateTime.MaxValue;
            foreach (DateTime time in wakeups.Values)
            {
                if (time > DateTime.UtcNow && time < earliest) earliest = time;
            }
            try
            {
                // The alarm has to be cleared before a new time is accepted.
                File.WriteAllText(wakeAlarm, "0");
                if (earliest != DateTime.MaxValue)
                {
                    // Seconds since the Unix epoch: a wake time 90 seconds after the epoch start
                    // writes "90".
                    long seconds = (long)(earliest - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                    File.WriteAllText(wakeAlarm, seconds.ToString());
                }
            }
            catch (Exception e)
            {
                Logger.Debug("Unable to set RTC wake alarm: " + e.Message);
            }
        }

        private static Process Inhibit(string what, string seconds)
        {
            try
            {
                // systemd-inhibit keeps its lock only while the command it runs is alive, so
                // "sleep 120" holds for two minutes and "sleep infinity" holds until the process
                // is killed.
                ProcessStartInfo startInfo = new ProcessStartInfo("systemd-inhibit", "--what=" + what + " --who=LandaRia --why=\"TV recording and playback\" sleep " + seconds);
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                return Process.Start(startInfo);
            }
            catch (Exception e)
            {
                Logger.Debug("Unable to run systemd-inhibit: " + e.Message);
                // A null result leaves the caller's field null, so its next call makes another
                // attempt.
                return null;
            }
        }

        /// <summary>
        /// Holds sleep and idle off for the next two minutes, like a reset of the idle timer.
        /// </summary>
        public override void PreventStandby()
        {
            lock (this)
            {
                // While an earlier child still runs no new one starts, so repeated calls share the
                // two minutes that began with that child.
                if (idleInhibitor == null || idleInhibitor.HasExited)
                {
                    idleInhibitor = Inhibit("sleep:idle", "120");
                }
            }
        }

        public override void StayAwake()
        {
            lock (this)
            {
                if (stayAwakeInhibitor == null || stayAwakeInhibitor.HasExited)
                {
                    stayAwakeInhibitor = Inhibit("sleep:idle", "infinity");
                }
            }
        }

        public override void AllowSleep()
        {
            lock (this)
            {
                if (stayAwakeInhibitor != null)
                {
                    try
                    {
                        // Guarded because the child can exit between the check and the kill;
                        // either way the field is cleared.
                        if (!stayAwakeInhibitor.HasExited) stayAwakeInhibitor.Kill();
                    }
                    catch (Exception)
                    {
                    }
                    stayAwakeInhibitor = null;
                }
            }
        }

        public override bool IsStayingAwake()
        {
            lock (this)
            {
                return stayAwakeInhibitor != null && !stayAwakeInhibitor.HasExited;
            }
        }

        public override void PreventMonitorStandby()
        {
            // No separate display hold here: the same two-minute sleep and idle hold as
            // PreventStandby.
            PreventStandby();
        }
    }
}
