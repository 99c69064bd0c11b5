namespace NorveRix
{
    /// <summary>
    /// Error codes the request API returns in its "code" field.
    /// </summary>
    public enum ServiceResponseCode
    {
        NoTunerAvailable = 1,
        RecordingNotFound = 2
    }
}
