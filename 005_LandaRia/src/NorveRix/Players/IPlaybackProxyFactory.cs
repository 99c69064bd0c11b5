namespace NorveRix.Players
{
    /// <summary>
    /// The playback back end a host hands to PlaybackProxyFactory.SetFactory: it starts the proxies
    /// the players drive.
    /// </summary>
    public interface IPlaybackProxyFactory
    {
        IPlaybackProxy StartVideoPlaybackProxy(string windowTarget, string filename, out string reason);

        IPlaybackProxy StartMusicPlayerbackProxy(string windowTarget, string filename);

        IPlaybackProxy StartLiveStreamPlaybackProxy(string windowTarget, string filename, int serviceType, out string reason);

        bool SupportsLiveSwitching();
    }
}
