/*
 * Keeps one music player state per client session, chosen by GetInstance from the session ID, and
 * runs two kinds of playback through it: a list of local audio files, each played by a music
 * playback proxy, and a radio channel streamed by the recording service into a temporary .ts file
 * and played by a live stream proxy. Track commands, key presses and track-end notices move
 * playListIndex and replace playbackProxy, raising PLAYING_AUDIO, PLAYING_AUDIO_ENDED and
 * PLAYBACK_STOPPED for the session. During channel audio, Tick must be called regularly to renew
 * the stream handle and to put the current programme title into the playlist. GetNowPlaying builds
 * the title shown to clients and sends NOW_PLAYING only when it changes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using NorveRix;
using NorveRix.Players;
using NorveRix.Utility;
using TalneNia;
using TalneNia.Utility;
using LandaRia.Utility;
using Newtonsoft.Json.Linq;
using System.Xml;

namespace LandaRia.Players
{
  public class MusicPlaybackManager
  {
    // session ID => playback manager
    private static Dictionary<string, MusicPlaybackManager> sessionSingleton = new Dictionary<string, MusicPlaybackManager>();

    /// <summary>
    /// Null means nothing plays locally; most methods use it as their idle test, so every path that
    /// stops playback also sets it to null.
    /// </summary>
    private IPlaybackProxy playbackProxy = null;
    private List<string> playList;
    /// <summary>
    /// Position of the current entry in playList; NextTrack and TrackEnded can leave it equal to
    /// playList.Count once the list runs out.
    /// </summary>
    private int playListIndex;

    /// <summary>
    /// Read from settings each time PlayMusicFiles starts a list.
    /// </summary>
    private bool keepMonitorAwakeDuringMusic = false;
    /// <summary>
    /// Shared by GetNowPlaying and Tick so that PreventMonitorStandby is called at most once a
    /// minute.
    /// </summary>
    private DateTime lastPowerManagementEvent = DateTime.MinValue;

    /// <summary>
    /// cachedMetaData is the display title and cachedMetaDataFor the file path it was built for, so
    /// the tag lookup runs once per track instead of on every poll.
    /// </summary>
    private string cachedMetaData = "";
    private string cachedMetaDataFor = "";

    /// <summary>
    /// A title set from outside through SetAudioDescription; while non-empty it overrides any
    /// computed title and makes PlaybackActive true even with no proxy. Starting a track clears it.
    /// </summary>
    private string suppliedDescription = "";
    /// <summary>
    /// Last title sent as NOW_PLAYING, so repeated polls with an unchanged title raise no event.
    /// </summary>
    private string lastNowPlaying = "";

    private string sessionID = null;

    /// <summary>
    /// Written by the channel stream and deleted by Stop.
    /// </summary>
    private string tempRadioFile = null;
    /// <summary>
    /// Non-zero while a channel stream is held; Tick renews it every RENEWAL_SECONDS, and
    /// GetNowPlaying uses it to tell channel audio from file playback.
    /// </summary>
    private int streamHandle = 0;
    private const int RENEWAL_SECONDS = 10;

    private DateTime nextRenewal = DateTime.MinValue;

    private NowNextHelper nowNextHelper = null;

    private Channel channel = null;
    private bool paused = false;
    /// <summary>
    /// Starts true and only TrackEnded sets it false, after its next track has started; while it is
    /// true and MVP mode is on, Stop returns without doing anything.
    /// </summary>
    private bool mvpIgnoreStop = true;

    private MusicPlaybackManager()
    {
    }

    /// <summary>
    /// Returns the live list rather than a copy, so changes made by the caller reach playback.
    /// </summary>
    public List<string> GetPlayList(out int currentIndex)
    {
      currentIndex = playListIndex;
      return playList;
    }

    /// <summary>
    /// Appends the file and, when no proxy exists, starts the whole list from its first entry.
    /// After Stop the list is empty, so queueing x gives [x] and x plays at once.
    /// </summary>
    public void QueueMusicFile(string file)
    {
      if (playList == null)
      {
        playList = new List<string>();
      }
      playList.Add(file);

      if (playbackProxy == null)
      {
        PlayMusicFiles(playList);
      }
    }

    public void QueueMusicFiles(List<string> files)
    {
      if (playList == null)
      {
        playList = new List<string>();
      }
      playList.AddRange(files);

      if (playbackProxy == null)
      {
        PlayMusicFiles(playList);
      }
    }

    public IPlaybackProxy GetPlaybackProxy()
    {
      return playbackProxy;
    }

    /// <summary>
    /// Callers without an HTTP session (no SID) share the "default" instance. sessionID is
    /// reassigned on every call, always to the key the instance was stored under.
    /// </summary>
    public static MusicPlaybackManager GetInstance()
    {
      string sid = SessionHelper.GetSID();
      // just return the first instance if SID is null (for playback from non http clients, e.g. MediaPortal when not proxying)
      if (sid == null)
      {
        sid = "default";
      }

      if (sessionSingleton.ContainsKey(sid) == false)
      {
        sessionSingleton[sid] = new MusicPlaybackManager();
      }

      MusicPlaybackManager manager = sessionSingleton[sid];
      manager.sessionID = sid;

      return manager;
    }

    public bool PlaybackActive()
    {
      if (playbackProxy != null)
      {
        return true;
      }

      if (suppliedDescription != null && suppliedDescription != "")
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// The title comes, in order, from the supplied description; for a channel stream, from
    /// playList[0] (kept at the programme title by Tick) or the channel name; for a file, from its
    /// cached tag title. Any exception is swallowed and whatever title was set so far is returned.
    /// </summary>
    public string GetNowPlaying()
    {
      string title = "";

      if (playbackProxy != null)
      {
        try
        {
          if (keepMonitorAwakeDuringMusic == true &&
              lastPowerManagementEvent.AddMinutes(1.0) < System.DateTime.Now)
          {
            TalneNia.Utility.PowerManagement.GetInstance().PreventMonitorStandby();
            lastPowerManagementEvent = DateTime.Now;
          }

          if (suppliedDescription != "")
          {
            title = suppliedDescription;
          }
          else
          {
            if (streamHandle != 0)
            {
              if (playList.Count > 0)
              {
                cachedMetaData = playList[0];
              }
              else if (channel != null)
              {
                cachedMetaData = channel.Name;
              }
            }
            else
            {
              // Tags are looked up only when the current track differs from the cached one.
              // Example: for "Song.mp3" the title is first "Song"; if tag.info returns JSON with
              // artist "A" and track "B", it becomes "A - B". A reply that is not JSON keeps the
              // file name.
              if (cachedMetaDataFor != playList[playListIndex])
              {
                cachedMetaDataFor = playList[playListIndex];
                title = Path.GetFileNameWithoutExtension(playList[playListIndex]);
                cachedMetaData = title;

                string metaData = RecordingServiceProxy.GetInstance().GetExtraInfo("tag.info", cachedMetaDataFor);

                if (metaData.StartsWith("{"))
                {
                  JObject jsonMeta = JObject.Parse(metaData);

                  cachedMetaData = (string)jsonMeta["artist"] + " - " + (string)jsonMeta["track"];
                }
              }
            }

            title = cachedMetaData;
          }
        }
        catch (Exception)
        {
        }
      }
      else if (suppliedDescription != "" && suppliedDescription != null)
      {
        title = suppliedDescription;
      }

      // The event is keyed by the current request's SID, not the stored sessionID.
      if (lastNowPlaying != title)
      {
        EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "NOW_PLAYING", title);
        lastNowPlaying = title;
      }

      return title;
    }

    /// <summary>
    /// If the removed entry is the one playing, the next track starts first. Example: [a,b,c]
    /// playing b at index 1, remove 1: NextTrack moves to 2 and plays c, the list becomes [a,c],
    /// and the index drops to 1, still c. Removing index 0 while index 2 plays leaves the same
    /// track at index 1.
    /// </summary>
    public void RemovePlaylistIndex(int index)
    {
      if (index == playListIndex)
      {
        HandleCommand("NextTrack");
      }
      playList.RemoveAt(index);
      if (playListIndex >= index)
      {
        // We either are the playing entry, or we need to reduce the playlist index for entries before our playlist index
        playListIndex--;
      }
    }

    /// <summary>
    /// Drops the directory separator and every invalid file-name and path character, then trims, so
    /// a channel name can be used inside a temporary file name.
    /// </summary>
    private string GetSafeName(string name)
    {
      name = name.Replace(Path.DirectorySeparatorChar.ToString(), "");
      string stripChars = new string(System.IO.Path.GetInvalidFileNameChars()) + 
        new string(System.IO.Path.GetInvalidPathChars());
      for (int index = 0; index < stripChars.Length; index++)
      {
        name = name.Replace(stripChars[index].ToString(), "");
      }
      name = name.Trim();

      return name;
    }

    /// <summary>
    /// Buffer directory setting with a trailing separator added. In client mode the value is
    /// instead read from config.xml on the database share; if that read fails, the local setting is
    /// kept.
    /// </summary>
    private string GetBufferDirectory()
    {
      string bufferDirectory = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/LiveTVBufferDirectory", @"c:\temp\");
      if (bufferDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()) == false)
      {
        bufferDirectory = bufferDirectory + Path.DirectorySeparatorChar.ToString();
      }

      if (SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ClientMode", "false") == "true")
      {
        try
        {
          string databaseShare = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/DatabaseShare", @"\\server\share");
          if (databaseShare.EndsWith(Path.DirectorySeparatorChar.ToString()) == false)
          {
            databaseShare = databaseShare + Path.DirectorySeparatorChar.ToString();
          }

          XmlDocument xml = new XmlDocument();
          xml.Load(databaseShare + "config.xml");
          bufferDirectory = xml.SelectSingleNode("/Settings/Recording/LiveTVBufferDirectory").InnerText;
        }
        catch (Exception)
        {
        }
      }

      return bufferDirectory;
    }

    /// <summary>
    /// Stops any current playback, replaces the playlist with the channel name alone, asks the
    /// recording service to stream the channel into a new file and starts a live proxy on that
    /// file. channel and nowNextHelper are set only after the stream has started, ready for Tick.
    /// </summary>
    public void PlayChannelAudio(Channel channel)
    {
      // stop any current playback
      if (playbackProxy != null)
      {
        playbackProxy.Stop();
      }
      playbackProxy = null;

      this.channel = null;

      playList = new List<string>();
      playList.Add(channel.Name);
      playListIndex = 0;

      // start streaming the channel
      string tempRadioPath = GetBufferDirectory();
      // The value read from config.xml in client mode gets no trailing separator in
      // GetBufferDirectory, so it is added here.
      if (tempRadioPath.EndsWith(Path.DirectorySeparatorChar.ToString()) == false)
      {
        tempRadioPath = tempRadioPath + Path.DirectorySeparatorChar.ToString();
      }

      // Example: channel "Radio 1" gives "radio-Radio 1-<ticks>.ts" in the buffer directory; the
      // tick count makes each start's file name distinct. The "LIVE&"-prefixed string is passed to
      // both the recording service and the live proxy.
      string radioFile = tempRadioPath + "radio-" + GetSafeName(channel.Name) + "-" + DateTime.Now.Ticks.ToString() + ".ts";
      string tempFileAndInfo = "LIVE&" + radioFile;

      ChannelMapping mapping = null;
      string failureReason = "";
      // The handle held so far (zero if none) is passed in, and the result replaces it.
      streamHandle = RecordingServiceProxy.GetInstance().StartStream(channel.OID,
                                                                     tempFileAndInfo,
                                                                     streamHandle,
                                                                     out mapping,
                                                                     out failureReason);

      // A handle whose low 16 bits are zero means the stream did not start; the reason is logged
      // and shown, and no proxy is created.
      if ((streamHandle & 0xFFFF) == 0)
      {
        Logger.Error(failureReason);
        PluginHelperFactory.GetPluginHelper().ShowMessage(failureReason);

        return;
      }

      tempRadioFile = radioFile;

      Logger.Debug("Client got streaming handle: " + streamHandle.ToString("X"));
      Logger.Debug("Filename: " + radioFile);

      playbackProxy = PlaybackProxyFactory.StartLiveStreamPlaybackProxy("none",
                                                                        tempFileAndInfo,
                                                                        mapping.serviceType,
                                                                        out failureReason);

      paused = false;

      // First renewal is due RENEWAL_SECONDS from now; Tick takes over from here.
      nextRenewal = System.DateTime.Now.AddSeconds(RENEWAL_SECONDS);

      this.channel = channel;
      nowNextHelper = new NowNextHelper();
      suppliedDescription = "";
    }

    /// <summary>
    /// With a local proxy, stops the current track and starts the entry at index. Without one, the
    /// tail of the list from index onward goes to the plugin helper: for [a,b,c,d] and index 2 it
    /// receives [c,d].
    /// </summary>
    public void SetPlaylistIndex(int index)
    {
      if (playbackProxy != null)
      {
        if (index < playList.Count)
        {
          EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "PLAYING_AUDIO_ENDED", null);
          EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "PLAYBACK_STOPPED");

          playListIndex = index;

          playbackProxy.Stop();
          playbackProxy = null;

          Logger.Debug("Starting track: " + playList[playListIndex]);
          playbackProxy = PlaybackProxyFactory.StartMusicPlayerbackProxy("default", playList[playListIndex]);

          EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "PLAYING_AUDIO", playList[playListIndex]);

          suppliedDescription = "";
          paused = false;
        }
      }
      else
      {
        if (index < playList.Count)
        {
          List<string> originalPlaylist = playList;
          List<string> newPlaylist = new List<string>();
          for (int i = index; i < playList.Count; i++)
          {
            newPlaylist.Add(playList[i]);
          }

          PluginHelperFactory.GetPluginHelper().PlayMusicFiles(newPlaylist);

          // Reassigning the saved reference keeps the full list in playList whatever the helper
          // call did to this field.
          playList = originalPlaylist;
        }
      }
    }

    /// <summary>
    /// Does nothing unless a channel stream is held and its renewal is due. A failed renewal stops
    /// everything and tells the user; otherwise the next renewal is scheduled and the current EPG
    /// title, looked up in UTC, replaces playList[0] and cachedMetaData so GetNowPlaying shows the
    /// programme.
    /// </summary>
    public void Tick()
    {
      if (streamHandle != 0 && nextRenewal < DateTime.Now)
      {
        if (lastPowerManagementEvent.AddMinutes(1.0) < System.DateTime.Now)
        {
          PowerManagement.GetInstance().PreventMonitorStandby();
          lastPowerManagementEvent = DateTime.Now;
        }

        Logger.Debug("Client about to request renewal of handle: " + streamHandle.ToString("X"));

        if (RecordingServiceProxy.GetInstance().RenewStream(streamHandle) == false)
        {
          Stop();
          PluginHelperFactory.GetPluginHelper().ShowMessage("The tuner being used for digital radio is no longer available.");

          return;
        }

        nextRenewal = System.DateTime.Now.AddSeconds(RENEWAL_SECONDS);

        EPGEvent next = null;
        EPGEvent now = nowNextHelper.GetCachedNow(System.DateTime.Now.ToUniversalTime(), channel, out next);
        if (now != null)
        {
          playList[0] = now.Title;
          cachedMetaData = now.Title;
        }
      }
    }

    /// <summary>
    /// Clears the description and playlist only: no proxy stop, stream release or events.
    /// </summary>
    public void StopQuiet()
    {
      suppliedDescription = "";
      playList.Clear();
      suppliedDescription = "";
    }

    /// <summary>
    /// Raises the end events, clears the playlist, stops the proxy, releases any channel stream and
    /// deletes its temporary file, ignoring delete errors.
    /// </summary>
    public void Stop()
    {
      if(mvpIgnoreStop && SettingsHelper.GetInstance().GetSetting("/MVPMode", false))
      {
        return;
      }
      suppliedDescription = "";
      EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "PLAYING_AUDIO_ENDED", null);
      EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "PLAYBACK_STOPPED");
      paused = false;

      if (playList != null)
      {
        playList.Clear();
      }

      if (playbackProxy != null)
      {
        playbackProxy.Stop();
        playbackProxy = null;
      }

      // The temporary file is deleted only while a stream handle is held, since tempRadioFile is
      // set only after a stream starts.
      if (streamHandle != 0)
      {
        RecordingServiceProxy.GetInstance().StopStream(streamHandle);
        streamHandle = 0;

        if (tempRadioFile != null)
        {
          try
          {
            if (File.Exists(tempRadioFile))
            {
              File.Delete(tempRadioFile);
            }
          }
          catch (Exception)
          {
          }
        }
      }

      suppliedDescription = "";
    }

    public void SetPaused()
    {
      paused = true;
    }

    public void ClearPaused()
    {
      paused = false;
    }

    public bool IsPaused()
    {
      return paused;
    }

    public void Pause()
    {
      if (playbackProxy != null)
      {
        paused = true;
        playbackProxy.Pause();
      }
    }

    public void Play()
    {
      if (playbackProxy != null)
      {
        paused = false;
        playbackProxy.Play();
      }
    }

    /// <summary>
    /// With no proxy, duration is 1.0 and position 0.0.
    /// </summary>
    public double GetDuration()
    {
      if (playbackProxy != null)
      {
        return playbackProxy.GetDuration();
      }

      return 1.0;
    }

    public double GetPosition()
    {
      if (playbackProxy != null)
      {
        return playbackProxy.GetPosition();
      }

      return 0.0;
    }

    /// <summary>
    /// Returns false only for names it does not know; a known command that needs a proxy does
    /// nothing without one but still returns true.
    /// </summary>
    public bool HandleCommand(string command)
    {
      bool handled = true;

      switch (command)
      {
        case "Stop":
          EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "PLAYBACK_AUDIO_STOPPING_VIA_REQUESTED_STOP", null);
          Stop();
          break;

        // Pause toggles: a paused track resumes, a playing one pauses.
        case "Pause":
          if (playbackProxy != null)
          {
            if (paused == true)
            {
              paused = false;
              playbackProxy.Play();
            }
            else
            {
              paused = true;
              playbackProxy.Pause();
            }
          }
          break;

        case "Play":
          if (playbackProxy != null)
          {
            paused = false;
            playbackProxy.Play();
          }
          break;

        case "NextTrack":
          if (playbackProxy != null)
          {
            EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "PLAYING_AUDIO_ENDED", null);
            EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "PLAYBACK_STOPPED");

            playbackProxy.Stop();
            playbackProxy = null;

            // Past the last entry the proxy stays null and the index stays at Count, so playback
            // stops.
            playListIndex++;
            if (playListIndex < playList.Count)
            {
              Logger.Debug("Starting next track: " + playList[playListIndex]);
              playbackProxy = PlaybackProxyFactory.StartMusicPlayerbackProxy("default", playList[playListIndex]);
              EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "PLAYING_AUDIO", playList[playListIndex]);

              suppliedDescription = "";
              paused = false;
            }
            else
            {
              Logger.Debug("Playlist reached end");
            }
          }
          break;

        case "PreviousTrack":
          if (playbackProxy != null)
          {
            EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "PLAYING_AUDIO_ENDED", null);
            EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "PLAYBACK_STOPPED");

            playbackProxy.Stop();
            playbackProxy = null;

            // The index is clamped at 0, so on the first track PreviousTrack restarts it: 0
            // becomes -1, then 0, and track 0 starts again.
            playListIndex--;
            if (playListIndex < 0)
            {
              playListIndex = 0;
            }

            if (playListIndex >= 0)
            {
              Logger.Debug("Starting next track: " + playList[playListIndex]);
              playbackProxy = PlaybackProxyFactory.StartMusicPlayerbackProxy("default", playList[playListIndex]);
              EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "PLAYING_AUDIO", playList[playListIndex]);

              suppliedDescription = "";
              paused = false;
            }
          }
          break;

        default:
          handled = false;
          break;
      }

      return handled;
    }

    /// <summary>
    /// Maps the key through the "MusicPlayback" command set; keys with no command return false.
    /// </summary>
    public bool OnKeyDown(KeyEventArgs e)
    {
      bool handledCommand = false;

      string command = CommandHelper.GetInstance().GetCommand("MusicPlayback", e);
      if (command != null)
      {
        handledCommand = HandleCommand(command);
      }

      return handledCommand;
    }

    /// <summary>
    /// Sets the list and index like PlayMusicFiles but starts no proxy. The caller's list object is
    /// kept, so later changes on either side affect both.
    /// </summary>
    public void SetUIClientPlaylist(List<string> files)
    {
      playList = files;
      playListIndex = 0;

      if (playList.Count > 0)
      {
        Logger.Debug("PlayMusicFiles() [sessionId=" + sessionID + "] queueing:");
        foreach (string file in files)
        {
          Logger.Debug(" - " + file);
        }

        suppliedDescription = "";
        paused = false;
      }
    }

    /// <summary>
    /// Stops any current proxy, makes files the playlist and starts its first entry. An empty list
    /// leaves nothing playing. Always returns true.
    /// </summary>
    public bool PlayMusicFiles(List<string> files)
    {
      if (playbackProxy != null)
      {
        playbackProxy.Stop();
        playbackProxy = null;
      }

      keepMonitorAwakeDuringMusic = SettingsHelper.GetInstance().GetSetting("/Settings/General/KeepMonitorAwakeDuringMusic", false);

      playList = files;
      playListIndex = 0;

      if (playList.Count > 0)
      {
        Logger.Debug("PlayMusicFiles() [session=" + sessionID + "] queueing:");
        foreach (string file in files)
        {
          Logger.Debug(" - " + file);
        }

        Logger.Debug("Starting first track: " + playList[0]);
        playbackProxy = PlaybackProxyFactory.StartMusicPlayerbackProxy("default", playList[0]);
        EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "PLAYING_AUDIO", playList[0]);

        suppliedDescription = "";
        paused = false;
      }

      return true;
    }

    /// <summary>
    /// A description ending in .mp3, .flac, .wma, .ogg or .m4a (case-sensitive) is treated as a
    /// file path: the first matching playlist entry becomes current, and the stored text is the
    /// file name without extension, or "artist - track" when tag.info returns JSON. Any other text
    /// is stored as given.
    /// </summary>
    public void SetAudioDescription(string description)
    {
      if ((description.EndsWith(".mp3") == true) ||
          (description.EndsWith(".flac") == true) ||
          (description.EndsWith(".wma") == true) ||
          (description.EndsWith(".ogg") == true) ||
          (description.EndsWith(".m4a") == true))
      {
        string file = description;
        for (int i = 0; i < playList.Count; i++)
        {
          if (playList[i] == file)
          {
            playListIndex = i;
            break;
          }
        }

        description = Path.GetFileNameWithoutExtension(description);

        string metaData = RecordingServiceProxy.GetInstance().GetExtraInfo("tag.info", file);
        Logger.Debug("tag info for [" + file + "]: " + metaData);

        if (metaData.StartsWith("{"))
        {
          JObject jsonMeta = JObject.Parse(metaData);

          description = (string)jsonMeta["artist"] + " - " + (string)jsonMeta["track"];
        }
      }

      this.suppliedDescription = description;
    }

    /// <summary>
    /// Called when a track finishes: starts the next entry or, past the end, stops, clears the list
    /// and raises the end events. A null or empty list is ignored.
    /// </summary>
    public void TrackEnded()
    {
      if (playList == null || playList.Count == 0)
      {
        return;
      }

      Logger.Debug("TrackEnded()");

      playListIndex++;
      if (playListIndex < playList.Count)
      {
        bool mvpMode = SettingsHelper.GetInstance().GetSetting("/MVPMode", false);
        // In MVP mode the old proxy is not stopped before the next track starts.
        if (mvpMode == false && playbackProxy != null)
        {
          paused = false;
          playbackProxy.Stop();
          playbackProxy = null;
        }

        Logger.Debug("Starting next track: " + playList[playListIndex]);
        // Stop calls made while the next track starts are ignored in MVP mode.
        mvpIgnoreStop = true;
        playbackProxy = PlaybackProxyFactory.StartMusicPlayerbackProxy("default", playList[playListIndex]);
        mvpIgnoreStop = false;
        EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "PLAYING_AUDIO", playList[playListIndex]);

        suppliedDescription = "";
        paused = false;
      }
      else
      {
        if (playbackProxy != null)
        {
          paused = false;
          playbackProxy.Stop();
          playbackProxy = null;
        }

        playList.Clear();

        Logger.Debug("Playlist reached end");
        EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "PLAYING_AUDIO_ENDED", null);
        EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "PLAYBACK_STOPPED");
      }
    }
  }
}
