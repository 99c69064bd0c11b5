/*
 * Interfaces for a player: one reads an event code with two parameters, the other adds starting
 * files and live streams to IPlaybackProxy.
 */
using SkiaSharp;
using NorveRix;
using System;

namespace LandaRia.Playback
{
  public interface IDirectshowEvent
  {
    int GetEventCode(out UInt32 eventParam1, out UInt32 eventParam2);
  }

  public interface IExtendedPlaybackProxy : IPlaybackProxy
  {
    /// <summary>
    /// The mpv helper strips "LIVE&amp;" from filename and ignores serviceType.
    /// </summary>
    bool PlayLiveStream(IntPtr hwnd, string filename, int serviceType, out String reason);
    bool PlayFile(IntPtr hwnd, string filename, out String reason);
    void FakeOSD();
  }
}
