namespace NorveRix
{
    /// <summary>
    /// Kind of playback proxy (IPlaybackProxy.GetProxyType).
    /// </summary>
    public enum ProxyType
    {
        None = 0,
        ProxyType_Playback,
        ProxyMPV,
        TYPE_VIDEO,
        TYPE_LIVESTREAM,
        TYPE_MUSIC,
        TYPE_DVD
    }
}
