namespace TalneNia.Extend
{
    /// <summary>
    /// The code in a failed reply: &lt;err code="n" msg="..." /&gt;, or "code": n in JSON.
    /// </summary>
    public enum ServiceResponseCode
    {
        UnexpectedError = 0,
        InvalidSession = 1,
        InvalidArguments = 2,
        NotAllowed = 3,
        NotImplemented = 4,
        NoTunerAvailable = 5,
        RecordingNotFound = 6
    }
}
