namespace NorveRix
{
    /// <summary>
    /// Holds the process's schedule helper: a client or tool registers the engine's proxy once,
    /// then every screen schedules through GetScheduleHelper(). Null until one is set.
    /// </summary>
    public class ScheduleHelperFactory
    {
        private static IScheduleHelper scheduleHelper = null;

        private ScheduleHelperFactory()
        {
        }

        public static IScheduleHelper GetScheduleHelper()
        {
            return scheduleHelper;
        }

        public static void SetScheduleHelper(IScheduleHelper helper)
        {
            scheduleHelper = helper;
        }
    }
}
