/*
 * Wraps Win32 power calls: execution-state flags hold off sleep, and one waitable timer per key,
 * set to an absolute UTC time with resume, wakes the machine when it fires. A key's handle stays
 * in wakeTimers until it is cancelled, and rescheduling a key cancels and closes its old timer
 * first, so each key holds at most one handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NorveRix;

namespace TalneNia.Utility
{
    /// <summary>
    /// Windows: the thread execution state keeps the machine and display up, and a resuming
    /// waitable timer per key wakes the machine for a scheduled job.
    /// </summary>
    public class PowerManagementWindows : PowerManagement
    {
        /// <summary>
        /// Without ES_CONTINUOUS a call only resets the idle timers once; with it the flags stay in
        /// force until the next ES_CONTINUOUS call, and Win32 keeps this state per thread.
        /// </summary>
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;
        private const uint ES_DISPLAY_REQUIRED = 0x00000002;
        private const uint ES_AWAYMODE_REQUIRED = 0x00000040;
        private const uint ES_CONTINUOUS = 0x80000000;

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateWaitableTimer(IntPtr attributes, bool manualReset, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetWaitableTimer(IntPtr timer, ref long dueTime, int period, IntPtr completion, IntPtr argument, bool resume);

        [DllImport("kernel32.dll")]
        private static extern bool CancelWaitableTimer(IntPtr timer);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Handles stay open while a wake-up is pending, because closing a timer's last handle
        /// destroys the timer.
        /// </summary>
        private Dictionary<string, IntPtr> wakeTimers = new Dictionary<string, IntPtr>();
        private bool stayingAwake;

        public override void ScheduleWakeup(string key, string readable, DateTime wakeUTCTime)
        {
            lock (wakeTimers)
            {
                CancelWakeup(key);
                IntPtr timer = CreateWaitableTimer(IntPtr.Zero, true, null);
                // A positive due time is absolute, in 100-nanosecond units from the FILETIME
                // origin; one second after that origin is 10,000,000.
                long dueTime = wakeUTCTime.ToFileTimeUtc();
                // Period 0 fires once, and the final true lets the timer wake the machine from
                // sleep.
                if (timer == IntPtr.Zero || !SetWaitableTimer(timer, ref dueTime, 0, IntPtr.Zero, IntPtr.Zero, true))
                {
                    // GetLastWin32Error is meaningful because both imports set SetLastError; the
                    // handle is closed so a failed key keeps none.
                    Logger.Error("Unable to schedule wakeup for " + readable + " (error " + Marshal.GetLastWin32Error() + ")");
                    if (timer != IntPtr.Zero) CloseHandle(timer);
                    return;
                }
                wakeTimers[key] = timer;
                Logger.Debug("Scheduled wakeup at " + wakeUTCTime.ToLocalTime() + " for " + readable);
            }
        }

        public override void CancelWakeup(string key)
        {
            lock (wakeTimers)
            {
                IntPtr timer;
                if (wakeTimers.TryGetValue(key, out timer))
                {
                    CancelWaitableTimer(timer);
                    CloseHandle(timer);
                    wakeTimers.Remove(key);
                }
            }
        }

        public override void CancelRecordingWakeupRequests()
        {
            lock (wakeTimers)
            {
                // Keys are copied first because CancelWakeup removes entries, which would break
                // enumerating the live dictionary.
                foreach (string key in new List<string>(wakeTimers.Keys))
                {
                    CancelWakeup(key);
                }
            }
        }

        public override void PreventStandby()
        {
            SetThreadExecutionState(ES_SYSTEM_REQUIRED);
        }

        public override void StayAwake()
        {
            SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_AWAYMODE_REQUIRED);
            stayingAwake = true;
        }

        public override void AllowSleep()
        {
            SetThreadExecutionState(ES_CONTINUOUS);
            stayingAwake = false;
        }

        public override bool IsStayingAwake()
        {
            // Set only by this object's StayAwake and AllowSleep; the system state itself is not
            // queried.
            return stayingAwake;
        }

        public override void PreventMonitorStandby()
        {
            SetThreadExecutionState(ES_DISPLAY_REQUIRED | ES_SYSTEM_REQUIRED);
        }
    }
}
