namespace WELTETIX.Misc
{
    /// <summary>
    /// Error codes that TvUriPath.UriError puts into the error page's query string. No caller
    /// names a value, so none is defined here.
    /// </summary>
    public enum TvError
    {
    }
}
