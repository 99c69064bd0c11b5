namespace NorveRix
{
    /// <summary>
    /// Error codes the request API returns in its "code" field.
    /// </summary>
    public enum ServiceResponseCode
    {
        UnexpectedError = 0,
        NoTunerAvailable = 1,
        RecordingNotFound = 2,
        InvalidSession = 3,
        InvalidArguments = 4,
        NotAllowed = 5,
        NotImplemented = 6
    }
}
