namespace NorveRix
{
    /// <summary>
    /// A recording as the Schedule tool holds it; ScheduledRecording is one.
    /// </summary>
    public interface IRecording
    {
    }
}
