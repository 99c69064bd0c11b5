/*
 * Returns a new DirectshowPlaybackHelper on every call, whatever the platform.
 */
namespace LandaRia.Playback
{
  public class PlaybackHelperFactory
  {
    public static IExtendedPlaybackProxy GetPlaybackHelper()
    {
      return new DirectshowPlaybackHelper();
    }
  }
}
