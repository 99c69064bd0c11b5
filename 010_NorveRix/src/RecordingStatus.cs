namespace NorveRix
{
    /// <summary>
    /// State of a ScheduledRecording, stored as its int value in SCHEDULED_RECORDING.status.
    /// The client and engine versions name some states differently; those names are aliases
    /// with equal values.
    /// </summary>
    public enum RecordingStatus
    {
        Pending = 0,
        Scheduled = 0,
        Recording = 1,
        InProgress = 1,
        NowShowing = 1,
        Ready = 2,
        Completed = 2,
        Recorded = 2,
        Success = 2,
        Failed = 3,
        Conflict = 4,
        Cancelled = 5,
        Deleted = 5,
        Manual = 6,
        Recurring = 7,
        RecurringPending = 7
    }
}
