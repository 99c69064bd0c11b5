namespace NorveRix
{
    /// <summary>
    /// Recording quality. The popups cast it to and from the index of their list
    /// "Default", "Good", "Better", "Best"; Unknown (nothing chosen) is the default.
    /// </summary>
    public enum RecordingQuality
    {
        Default = 0,
        Unknown = 0,
        Medium = 1,
        High = 2,
        HighMkv = 3,
        Archive = 4
    }
}
