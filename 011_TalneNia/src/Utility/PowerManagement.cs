/*
 * Declares the power-control operations the program relies on, namely wake-ups scheduled and
 * cancelled by string key, standby and monitor-standby prevention, and a stay-awake switch, and
 * hands out one shared platform-specific implementation.
 */
using System;
using NorveRix;

namespace TalneNia.Utility
{
    public abstract class PowerManagement
    {
        /// <summary>
        /// Holds the single instance created by GetInstance; the protected constructor lets only
        /// subclasses build instances.
        /// </summary>
        private static PowerManagement singleton;

        public abstract void ScheduleWakeup(string key, string readable, DateTime wakeUTCTime);
        public abstract void CancelWakeup(string key);
        public abstract void CancelRecordingWakeupRequests();

        public abstract void PreventStandby();

        public abstract void StayAwake();
        public abstract void AllowSleep();

        public abstract bool IsStayingAwake();

        public abstract void PreventMonitorStandby();
        protected PowerManagement()
        {
        }

        /// <summary>
        /// Creates the instance on the first call, choosing the Windows implementation when
        /// RuntimePlatform reports Windows and the Linux one otherwise; later calls return that
        /// same object.
        /// </summary>
        public static PowerManagement GetInstance()
        {
            if (singleton == null)
            {
                if (RuntimePlatform.IsWindows() == true)
                {
                    singleton = new PowerManagementWindows();
                }
                else
                {
                    singleton = new PowerManagementLinux();
                }
            }
            return singleton;
        }

    }
}
