namespace NorveRix
{
    /// <summary>
    /// Kind of stream behind a live handle (RecordingService.GetStreamType). No caller names a
    /// value yet.
    /// </summary>
    public enum StreamType
    {
        Unknown = 0
    }
}
