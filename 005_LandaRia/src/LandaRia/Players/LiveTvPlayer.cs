/*
 * Plays live television for one window. The constructor loads the list of tunable channels, and
 * StartLiveTV picks a channel from it. In async mode, RefeshOSD later calls CompleteAsyncStartup
 * to create the playback proxy for the stream target. RefeshOSD runs as a periodic tick: it renews
 * the recording-service stream handle every RENEWAL_SECONDS, changes channel after digits are
 * typed and stops playback when the handle is gone. Key presses flow through OnKeyDown into
 * HandleCommand, which switches channels, records, or opens guide and popup plugins, and those
 * plugins answer through PluginCallback. The streamHandle, channels and activePlugin fields are
 * shared by all these paths; Stop releases the handle and proxy and, outside client mode, deletes
 * the buffer file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Xml;
using LandaRia;
using LandaRia.TV;
using NorveRix;
using NorveRix.Players;
using TalneNia;
using TalneNia.Extend;
using TalneNia.Streaming;
using TalneNia.Visible;
using LandaRia.Utility;
using Channel = NorveRix.Channel;
using Directory=System.IO.Directory;
using PlaybackProxyFactory=NorveRix.Players.PlaybackProxyFactory;
using SettingsHelper=NorveRix.SettingsHelper;

namespace LandaRia.Players
{
	public partial class LiveTvPlayer : BasePlayer
	{
        /// <summary>
        /// Maps each available channel's OID to its position in channels. CheckAvailableChannels
        /// fills it, and the Watch callback reads it to reject channels that cannot be tuned.
        /// Entries are overwritten on reload and never removed here.
        /// </summary>
        private Dictionary<int,int> channelIndexCache=new Dictionary<int, int>();
		/// <summary>
		/// Channels this player can tune, as returned by AvailableLiveChannelHelper. The channel up
		/// and down commands, the mini guide and StartLiveTV all read from this list.
		/// </summary>
		private List<Channel> channels;

		/// <summary>
		/// Position of the current channel in channels. CheckAvailableChannels keeps it in step by
		/// OID, and the channel up and down commands wrap it at both ends.
		/// </summary>
		private int channelIndex;
		private Channel currentChannel;
		private Channel previousChannel;
        private ChannelMapping currentChannelMapping;
		/// <summary>
		/// Handle from the recording service. 0 means no stream, and FAKE_STREAM_HANDLE is never
		/// renewed or stopped on the service. Bits 16 to 30 hold the capture source OID, so
		/// 0x00030001 masked with 0x7fff0000 and shifted right by 16 gives source 3.
		/// </summary>
		private int streamHandle;
        private string window;
        /// <summary>
        /// Seconds between stream renewals in RefeshOSD. GetEarliestSecond also adds it as a margin
        /// to the earliest seekable second.
        /// </summary>
        private const int RENEWAL_SECONDS = 10;

		private string recordingDirectory;
        private string liveTVBufferDirectory;
		private string currentFile;
		/// <summary>
		/// Starts at MinValue so the first RefeshOSD call renews the stream at once.
		/// </summary>
		private DateTime nextRenewal = DateTime.MinValue;
        private DateTime lastTuningTime = DateTime.MinValue;
        /// <summary>
        /// Static, so it is shared by every instance; the first player constructed sets it to the
        /// current process id, and later players leave it unchanged.
        /// </summary>
        private static int uniqueExtra = 0;
        /// <summary>
        /// Set at the start of Stop, so IsStopping reports true while teardown is still running.
        /// </summary>
        private bool stopping = false;

        private bool useAlternateOSDForMissingVideo = false;
        private bool ignoreAutoChange = false;
        /// <summary>
        /// Negative offset in milliseconds. RefeshOSD changes channel once the last digit key is
        /// older than now plus this value, so -1500 waits 1.5 seconds after the last digit; MVP
        /// mode widens this to -3000.
        /// </summary>
        private int autoChangeMS = -1500;
        /// <summary>
        /// Length in seconds of the time-based timeshift window, read in the constructor with a
        /// default of 1200.
        /// </summary>
        private int slipSeconds;
        private bool asyncMode = false;
        private bool audioOnly = false;
        private bool supportsVodIPTV = false;
        /// <summary>
        /// Records, per show title, whether cover art was found. A false entry stops GetMetaData
        /// from probing the disk again for that title.
        /// </summary>
        private Dictionary<string, bool> covertArtExistsFor = new Dictionary<string, bool>();
        private DateTime lastVideoPacket = DateTime.Now;
        private string asyncTarget = "";

        private const int FAKE_STREAM_HANDLE = 1;

        /// <summary>
        /// Reads settings once and loads the channel list with a forced reload, so channels is
        /// filled before StartLiveTV checks its count. Async mode defers proxy creation to
        /// RefeshOSD and is switched on for every client whose identifier does not start with
        /// WebClient.
        /// </summary>
        public LiveTvPlayer(string window)
        {
            this.window = window;

            if (uniqueExtra == 0)
            {
                uniqueExtra = Process.GetCurrentProcess().Id;
            }

            CheckAvailableChannels(true);

            if (SettingsHelper.GetInstance().GetSetting("/MVPMode", false))
            {
                autoChangeMS = -3000;
            }

            if (SettingsHelper.GetInstance().GetSetting("/Settings/Renderers/AlternateOSDForMissingVideo", true))
            {
                useAlternateOSDForMissingVideo = true;
            }

            GetSkinHelper();

            slipSeconds = SettingsHelper.GetInstance().GetSetting("/Settings/General/SlipSeconds", 1200);

            if (!PluginHelperFactory.GetPluginHelper().GetClientIdentifier().StartsWith("WebClient"))
            {
                asyncMode = true;
            }
        }

        protected override void GetSkinHelper()
        {   
            skinHelper = new SkinHelper("Players\\LiveTV.xml");
        }

        public Channel GetCurrentChannel()
        {
            return currentChannel;
        }

        /// <summary>
        /// Returns true when a thumbnails file sits beside the buffer file. For a non-local target
        /// client that has a session streamer, it checks beside the server's file instead. On
        /// success it replaces currentFile with that thumbnails path, which ShowThumbnailSkip then
        /// passes to the thumbnail plugin.
        /// </summary>
        protected override bool SupportsThumbnailSkip()
        {
            string thumbFile = Path.ChangeExtension(currentFile, "thumbnails");
            if (File.Exists(thumbFile))
            {
                return true;
            }

            string targetClient = Remembered.GetClient();
            if (targetClient != "local")
            {
                // check if this client is streaming, and we are targeting it
                LiveStreamingHelper helper = LiveStreamingHelper.GetSessionStreamer(targetClient);
                if (helper != null)
                {
                    string serverFile = helper.GetFilename();
                    thumbFile = Path.ChangeExtension(serverFile, "thumbnails");
                    if (File.Exists(thumbFile))
                    {
                        currentFile = thumbFile;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Pauses playback, hides the timeline by setting its visible-until time to now, then opens
        /// the thumbnail plugin at the given position, using the current duration as its range.
        /// </summary>
        protected override void ShowThumbnailSkip(int position)
        {
            HandleCommand("Pause");
            uiTimelineVisibleUntil = DateTime.Now;

            // pause then show thumbnail popup
            activePlugin = new ThumbskipPlugin(currentFile, position, (int)playbackProxy.GetDuration(), true);
            activePlugin.SetPluginCallback(this);
            activePlugin.Activate();
        }

        /// <summary>
        /// A NullPlaybackProxy plays nothing locally, so the buffer filename is requested from the
        /// channel request handler for this session; otherwise the local currentFile is returned.
        /// </summary>
        protected override string GetFilename()
        {
            if (playbackProxy is NullPlaybackProxy)
            {
                return ChannelRequestHandler.GetInstance().GetLiveTVFilename(NorveRix.Utility.SessionHelper.GetSID());
            }

            return currentFile;
        }

        /// <summary>
        /// EPG-based timeshift has no fixed cap, so it returns int.MaxValue. In client mode the
        /// server's SlipDuration wins, defaulting to 2000000 when absent; otherwise the local
        /// slipSeconds applies.
        /// </summary>
        public override int GetMaxDuration()
        {
            string slipMode = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/TimeshiftMode", "Time Based");
            
            if (slipMode == "EPG Based") return int.MaxValue;

            if (SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ClientMode", false))
            {
                return int.Parse(RecordingServiceProxy.GetInstance().GetExtraInfo("SlipDuration", "2000000"));
            }

            return slipSeconds;
        }

        /// <summary>
        /// Computes the earliest seekable second from the buffer's current duration. In time-based
        /// mode with duration 3000 and slipSeconds 1200, the backlog is 1800; adding
        /// RENEWAL_SECONDS gives 1810, which is below 3000 and is returned. With duration 500 the
        /// backlog is -700 and clamps to 0. In EPG-based mode the proxy's start position replaces
        /// the backlog.
        /// </summary>
        public override int GetEarliestSecond()
		{
            int position = (int)playbackProxy.GetDuration();

            int secondsBacklog = position - slipSeconds;

            if (SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ClientMode", false))
            {
                string slipDurationStr = RecordingServiceProxy.GetInstance().GetExtraInfo("SlipDuration", "");
                // A null or empty result skips the server slip length.
                if (!string.IsNullOrEmpty(slipDurationStr)) // only null for old recording service software
                {
                    secondsBacklog = position - int.Parse(slipDurationStr);
                }
            }

            // In client mode, the server's timeshift mode overrides the local setting.
            bool epgBased = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/TimeshiftMode", "Time Based") == "EPG Based";
            if (SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ClientMode", false))
            {
                epgBased = RecordingServiceProxy.GetInstance().GetExtraInfo("/Settings/Recording/TimeshiftMode", "Time Based") == "EPG Based";
            }
            if (epgBased)
            {
                secondsBacklog = (int)playbackProxy.GetStart();
            }

            if (position < 60)
            {
                // any timeearlier than 60 seconds is pointless.  
                // also causes livetvbuffer to get too far ahead 
                // during live tv and video to pixelate
                return 0;
            }

			if (secondsBacklog < 0) 
			{
				secondsBacklog = 0;
			}
			else 
			{
                // The margin moves the earliest point later by one renewal interval, and the cap
                // stops it passing the live position. For example, a backlog of 2995 with duration
                // 3000 becomes 3005 and is cut to 3000.
                secondsBacklog += RENEWAL_SECONDS;
                if (secondsBacklog > position) 
                {
                    secondsBacklog = position;
                }
			}

            Logger.Debug("Earliest available second in live tv buffer is " + secondsBacklog.ToString() + " (duration=" + position.ToString() + ") (slipseconds=" + slipSeconds.ToString() + ")");
			return secondsBacklog;
		}

        /// <summary>
        /// Fills args with display pairs and returns their keys in insertion order. An existing
        /// buffer file yields the service's media info. Otherwise only the channel and a codec
        /// label from the mapping's service type are shown, with unknown types reading MPEG-2.
        /// </summary>
        protected override List<string> GetInfo(Hashtable args)
        {
            List<string> keys = new List<string>();

            string filename = GetFilename();
            if (filename != null && File.Exists(filename))
            {
                List<KeyValuePair<string, string>> mediaInfo = RecordingServiceProxy.GetInstance().GetMediaInfo(filename);
                foreach (KeyValuePair<string, string> kvp in mediaInfo)
                {
                    keys.Add(kvp.Key);
                    args[kvp.Key] = kvp.Value;
                }
            }
            else
            {
                keys.Add("Channel");
                args["Channel"] = currentChannel.FormattedNumber + "  -  " + currentChannel.Name;

                keys.Add("Type");
                switch (currentChannelMapping.serviceType)
                {
                    case 1:
                        args["Type"] = "MPEG-2";
                        break;

                    case 2:
                        args["Type"] = "Digital Radio (MPEG-1)";
                        break;

                    case 10:
                        args["Type"] = "Digital Radio (AAC)";
                        break;

                    case 17:
                        args["Type"] = "MPEG-2 HD";
                        break;

                    case 22:
                        args["Type"] = "H.264 SD";
                        break;

                    case 25:
                        args["Type"] = "H.264 HD";
                        break;

                    default:
                        args["Type"] = "MPEG-2";
                        break;
                }
            }

            // Takes the source OID from bits 16 to 30 of the handle; signal stats are requested
            // only when that source has a digital recorder.
            int sourceOID = (streamHandle & 0x7fff0000) >> 16;
            CaptureSource source = CaptureSource.LoadByOID(sourceOID);
            if (source != null && source.Recorder is DigitalRecorder)
            {
                try
                {
                    string info = RecordingServiceProxy.GetInstance().GetExtraInfo("SignalStats", sourceOID.ToString());
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(info);

                    // A missing node throws inside the try and is logged. Keys added before the
                    // failure stay in the result, so a reply without Quality still shows Signal
                    // Locked.
                    string locked = doc.SelectSingleNode("/Signal/Locked").InnerText;
                    keys.Add("Signal Locked");
                    args["Signal Locked"] = locked;

                    string quality = doc.SelectSingleNode("/Signal/Quality").InnerText;
                    keys.Add("Signal Quality");
                    args["Signal Quality"] = quality;

                    string strength = doc.SelectSingleNode("/Signal/Strength").InnerText;
                    keys.Add("Signal Strength");
                    args["Signal Strength"] = strength;

                    Logger.Debug(info);
                }
                catch (Exception e)
                {
                    Logger.Error("Unexpected error processing SignalStats: " + e.ToString());
                }
            }

            return keys;
        }

		/// <summary>
		/// Chooses the starting channel: the one whose formatted number matches the remembered
		/// LastChannel value, or LastChannelPIP in picture-in-picture, else the first available
		/// channel. An empty channel list fails with a reason that tells apart no channels
		/// configured at all from none tunable now.
		/// </summary>
		public bool StartLiveTV(out string reason)
		{
            reason = "";

            if (channels.Count == 0)
            {
                if (Channel.LoadAll().Count == 0)
                {
                    reason = "No channels have been setup.\r\n\r\nThese can be setup on the Settings->Devices screen.";
                    return false;
                }
                
                reason = "Sorry, no tuner available.";
                return false;
            }

			// This local shadows the field and only holds the candidate passed to the overload.
			Channel currentChannel = channels[0];

            string lastChannelKey = "LastChannel";
            if (pipMode)
            {
                lastChannelKey = "LastChannelPIP";
            }

            string last = Remembered.GetValue(lastChannelKey, null, null);
            if (last != null)
			{
				foreach (Channel channel in channels)
				{
					if (channel.FormattedNumber == last)
					{
						currentChannel = channel;
						break;
					}
				}
			}

			return StartLiveTV(currentChannel, out reason);
		}

        /// <summary>
        /// Removes directory separators and every invalid file or path character, then trims. For
        /// example, News followed by a separator, 24 and a trailing space becomes News24.
        /// </summary>
        private string GetSafeName(string name)
        {
            name = name.Replace(Path.DirectorySeparatorChar.ToString(), "");
            
            string invalid = new string(Path.GetInvalidFileNameChars()) + 
                             new string(Path.GetInvalidPathChars());

            for (int i=0; i < invalid.Length; i++)
            {
                name = name.Replace(invalid[i].ToString(), "");
            }

            name = name.Trim();

            return name;
        }

        /// <summary>
        /// Resolves the buffer directory, defaulting to recordingDirectory and ensuring a trailing
        /// separator. In client mode it loads config.xml from the database share and takes the
        /// server's LiveTVBufferDirectory as written; any failure keeps the local value. The result
        /// is also stored in the liveTVBufferDirectory field.
        /// </summary>
        private string GetBufferDirectory()
        {
            liveTVBufferDirectory = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/LiveTVBufferDirectory", recordingDirectory);

            if (!liveTVBufferDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                liveTVBufferDirectory = liveTVBufferDirectory + Path.DirectorySeparatorChar;
            }

            if (SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ClientMode", "false") == "true")
            {
                try
                {
                    string share = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/DatabaseShare", "\\\\server\\share");
                    if (!share.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        share = share + Path.DirectorySeparatorChar;
                    }
                    
                    XmlDocument doc = new XmlDocument();
                    doc.Load(share + "config.xml");
                    liveTVBufferDirectory = doc.SelectSingleNode("/Settings/Recording/LiveTVBufferDirectory").InnerText;
                }
                catch (Exception) {} // rare tag not found issues are suppressed
            }


            return liveTVBufferDirectory;
        }

        /// <summary>
        /// Creates the playback proxy for asyncTarget, using the inset renderer in
        /// picture-in-picture. On failure it shows the error and returns false, leaving
        /// playbackProxy null so the next RefeshOSD tick tries again. A real proxy, as opposed to a
        /// NullPlaybackProxy, switches the player into live mode.
        /// </summary>
        private bool CompleteAsyncStartup()
        {
            string errorMessage = "";

            String renderer = "default";
            if (pipMode)
            {
                renderer = "inset";
            }

            string clientId = PluginHelperFactory.GetPluginHelper().GetClientIdentifier();
            playbackProxy = PlaybackProxyFactory.StartLiveStreamPlaybackProxy(renderer, asyncTarget, currentChannelMapping.serviceType, out errorMessage);

            if (playbackProxy == null)
            {
                PluginHelperFactory.GetPluginHelper().ShowMessage(errorMessage);
                return false;
            }

            if (!(playbackProxy is NullPlaybackProxy))
            {
                liveMode = true;

                // Only IPTV tuning XML is parsed. A source ending in .mkv or .mp4 is logged as VOD
                // and gets the Auto aspect ratio after a 250 ms pause; parse errors are ignored.
                if (currentChannelMapping.tuning.Contains("<type>IPTV</type>"))
                {
                    XmlDocument doc = new XmlDocument();
                    try
                    {
                        doc.LoadXml(currentChannelMapping.tuning);
                        string source = doc.SelectSingleNode("/tuning/locator/source").InnerText;
                        if (source.EndsWith(".mkv") || source.EndsWith(".mp4"))
                        {
                            Logger.Debug("VOD: " + source);
                            Logger.Debug("Forcing Auto Ascpect ratio");
                            Thread.Sleep(250);
                            SetAspectRatioMode("Auto");
                        }
                    }
                    catch (Exception) {}
                }
            }

            // Restores the subtitle stream whose Description equals the remembered ActiveSubtitle;
            // a value of none leaves subtitles alone.
            string lastSubtitle = Remembered.GetValue("ActiveSubtitle", "none", null);
            if (!(playbackProxy is NullPlaybackProxy) && lastSubtitle.ToLower() != "none")
            {
                foreach (string subtitle in GetSubtitleStreams())
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(subtitle);

                    if (doc.SelectSingleNode("/SubtitleStream/Description").InnerText == lastSubtitle)
                    {
                        SetSubtitleStream(subtitle);
                        break;
                    }
                }
            }

            return true;
        }

		/// <summary>
		/// Leaves live mode and tells the proxy to drop out of live before any seek; the CatchUp
		/// command calls this before setting its position.
		/// </summary>
		public override void PreNavigate()
		{
            HideSmallStatusMessage();
            liveMode = false;
            playbackProxy.DropOutOfLive();
		}

        /// <summary>
        /// Returns the proxy to the live edge and switches the player back into live mode.
        /// </summary>
        public override void CloseToEnd()
        {
            liveMode = true;
            Logger.Debug("Jumping back to live");
            playbackProxy.JumpToLive();
        }

        public bool IsStopping()
        {
            return stopping;
        }
        
        /// <summary>
        /// Teardown runs in this order: mark stopping, let the base class stop, release the service
        /// handle unless it is the fake one, stop the proxy, delete the local buffer file unless in
        /// client mode, notify the client outside picture-in-picture, then dispose. A failed delete
        /// is only logged.
        /// </summary>
        public override void Stop()
        {
            stopping = true;
            base.Stop();
            
            if (streamHandle != 0)
            {
                if (streamHandle != FAKE_STREAM_HANDLE)
                {
                    RecordingServiceProxy.GetInstance().StopStream(streamHandle);
                }

                streamHandle = 0;
            }

            if (playbackProxy != null)
            {
                playbackProxy.Stop();
            }
            
            if (streamHandle != 0)
            {
                RecordingServiceProxy.GetInstance().StopStream(streamHandle);
                RecordingServiceProxy.GetInstance().CleanTempFilesForHandle(streamHandle);
                streamHandle = 0;
            }

            try
            {
                if (SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ClientMode", "false") == "false" && File.Exists(currentFile))
                {
                    File.Delete(currentFile);
                }
            }
            catch (Exception e)
            {
                Logger.Debug("Noticed live tv buffer file was still present. Unable to delete it: " + e.ToString());
            }

            if (!pipMode)
            {
                EventBus.GetInstance().NotifyClient(NorveRix.Utility.SessionHelper.GetSID(), "PLAYBACK_STOPPED");
            }

            Dispose();
        }

		/// <summary>
		/// Handles live TV commands and passes any other command to HandleCommonCommands. On UI
		/// clients, channel changes are handed to the plugin helper's PlayLiveTV instead of being
		/// tuned here.
		/// </summary>
		public override bool HandleCommand(string command)
		{
            bool handled = true;
			switch (command)
			{
                case "PIP":
                    // A pending typed number is sent as the requested PIP channel; with none
                    // pending, null is sent. Either way the typed digits are cleared.
                    if (keyedValue != 0)
                    {
                        EventBus.GetInstance().NotifyClient(NorveRix.Utility.SessionHelper.GetSID(), "REQUEST_PIP_CHANNEL", keyedValue);
                    }
                    else
                    {
                        EventBus.GetInstance().NotifyClient(NorveRix.Utility.SessionHelper.GetSID(), "REQUEST_PIP_CHANNEL", null);
                    }
                    keyedValue = 0;
                    HideSmallStatusMessage();
                        
                    break;

                // Refreshes the channel list first so the mini guide opens at the current index. A
                // disabled mini guide still counts as handled but shows nothing.
                case "ShowMiniGuide":
                    CheckAvailableChannels(false);

                    if (!SettingsHelper.GetInstance().GetSetting("/Settings/General/MiniGuideEnabled", true))
                    {
                        break;
                    }

                    activePlugin = new NowNextPlugin2(channels, channelIndex);
                    activePlugin.SetPluginCallback(this);
                    activePlugin.Activate();
                    
                    break;

                // Only re-shows a teletext plugin that is already active; it never creates one.
                case "ToggleTeletext":
                    if (activePlugin == null || !(activePlugin is TeletextPlugin))
                    {
                        break;
                    }

                    PluginHelperFactory.GetPluginHelper().ActivateScreen(activePlugin);
                    break;
                
                case "PreviousChannel":
                    if (previousChannel == null)
                    {
                        break;
                    }

                    if (PlaybackProxyFactory.IsUIClient())
                    {
                        PluginHelperFactory.GetPluginHelper().PlayLiveTV(previousChannel);
                        break;
                    }
                    
                    string reason2;
                    StartLiveTV(previousChannel, out reason2);
                    break;

                // Drops out of live mode, then seeks to one second before the end of the buffer.
                case "CatchUp":
                    PreNavigate();
                    double duration = playbackProxy.GetDuration();
                    playbackProxy.SetPosition(duration - 1);
                    break;

                case "ChannelUp":
                case "Channel+":
                    CheckAvailableChannels(false);

                    // Wraps around: with five channels, index 4 goes to 0.
                    channelIndex++;
                    if (channelIndex >= channels.Count)
                    {
                        channelIndex = 0;
                    }

				    if (PlaybackProxyFactory.IsUIClient())
				    {
					    PluginHelperFactory.GetPluginHelper().PlayLiveTV(channels[channelIndex]);
					    break;
				    }

                    string reason;
                    StartLiveTV(channels[channelIndex], out reason);
                    break;

			    case "Channel-":
                case "ChannelDown":
                    CheckAvailableChannels(false);

                    // Wraps the other way: index 0 goes to Count-1, which is 4 with five channels.
                    channelIndex--;
				    if (channelIndex < 0)
				    {
					    channelIndex = channels.Count-1;
				    }

                    if (PlaybackProxyFactory.IsUIClient())
                    {
                        PluginHelperFactory.GetPluginHelper().PlayLiveTV(channels[channelIndex]);
                        break;
                    }

                    StartLiveTV(channels[channelIndex], out reason);
                    break;

                // typedValue must equal a channel's FormattedNumber exactly. The inner breaks
                // leave only the loop, after which any pending digit entry is cleared.
                case "ChangeChannel":
	                foreach (Channel channel in channels)
	                {
		                if (channel.FormattedNumber == typedValue)
		                {
                            if (PlaybackProxyFactory.IsUIClient())
                            {
                                PluginHelperFactory.GetPluginHelper().PlayLiveTV(channel);
                                break;
                            }

                            StartLiveTV(channel, out reason);
			                break;
		                }
	                }
                    if (keyedValue != 0)
                    {
                        keyedValue = 0;
                        HideSmallStatusMessage();
                    }
	                break;

                // If the stream's source is a rollover recorder and timeshift is EPG based, the
                // service keeps the current stream file as a recording. Otherwise the show airing
                // now is scheduled, and with no guide data a manual recording popup opens for the
                // channel.
                case "Record":
                {
                    bool rolling = false;
                    // Uses the same source OID extraction as GetInfo; the search stops at the
                    // matching source whether or not that source can roll over.
                    int sourceOID = (streamHandle & 0x7fff0000) >> 16;
                    foreach (CaptureSource source in CaptureSource.LoadAll())
                    {
                        if (source.OID == sourceOID)
                        {
                            if (!(source.Recorder is IRecorderRollOver))
                            {
                                break;
                            }

                            rolling = true;
                            break;
                        }    
                    }

                    bool epgBased = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/TimeshiftMode", "Time Based") == "EPG Based";
                    if (SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ClientMode", false))
                    {
                        epgBased = RecordingServiceProxy.GetInstance().GetExtraInfo("/Settings/Recording/TimeshiftMode", "Time Based") == "EPG Based";
                    }

                    if (rolling & epgBased)
                    {
                        ShowStatusMessage("Recording");
                        // KeepCurrentStreamFile returns a scheduled recording OID. The recordings
                        // reload is broadcast only when a real proxy is playing.
                        int scheduleRecordingOID = RecordingServiceProxy.GetInstance().KeepCurrentStreamFile(streamHandle);
                        if (!(playbackProxy is NullPlaybackProxy))
                        {
                            ScheduledRecording.LoadByOID(scheduleRecordingOID);
                            EventBus.GetInstance().Notify("RELOAD_RECORDINGS");
                            EventBus.GetInstance().NotifyClient(NorveRix.Utility.SessionHelper.GetSID(), "RELOAD_RECORDINGS");
                        }
                        break;
                    }

                    NowNextHelper helper = new NowNextHelper();
                    EPGEvent removeIt;
                    // Looks up the guide entry airing now, by UTC time, on the current channel. A
                    // match is scheduled at HighMkv quality and the schedule is reloaded.
                    EPGEvent nowPlaying=helper.GetCachedNow(DateTime.Now.ToUniversalTime(), currentChannel,out removeIt);
                    if(nowPlaying!=null)
                    {
                        Logger.Info("Starting recording from live tv");
                        ScheduleHelperFactory.GetScheduleHelper().ScheduleRecording(nowPlaying, RecordingQuality.HighMkv);
                        ScheduleHelperFactory.GetScheduleHelper().ReloadSchedule();
                        ShowStatusMessage("Recording '" + nowPlaying.Title + "'");
                        break;
                    }

                    activePlugin = new ManualRecordingPopup();
                    ((ManualRecordingPopup)activePlugin).SetLiveChannel(currentChannel);
                    activePlugin.SetPluginCallback(this);
                    activePlugin.Activate();

                    break;
                }

                default:
                    handled = false;
                    break;
			}

            if (!handled)
            {
                handled = HandleCommonCommands(command);
            }

			return handled;
		}

        /// <summary>
        /// Reports whether two service types count as compatible. 0 on either side or equal types
        /// are compatible, and 1 pairs with 17 and 22 with 25, the types GetInfo labels as MPEG-2
        /// and H.264. For example, 1 and 17 are compatible, but 1 and 25 are not.
        /// </summary>
        private bool IsCompatibleServiceType(int oldServiceType, int newServiceType)
        {
            if (oldServiceType == 0 || newServiceType == 0)
            {
                return true;
            }

            if (oldServiceType == newServiceType)
            {
                return true;
            }

            if ((oldServiceType == 1 || oldServiceType == 17) && (newServiceType == 1 || newServiceType == 17))
            {
                return true;
            }

            if ((oldServiceType == 22 || oldServiceType == 25) && (newServiceType == 22 || newServiceType == 25))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Asks the helper which channels can be tuned alongside the current handle. The list and
        /// the index cache are replaced only when the helper reports a change or a reload is
        /// forced. The current channel's new index is found by OID, and a shrunk list shows a
        /// status message once the skin helper exists. With a NullPlaybackProxy nothing is updated.
        /// </summary>
        private void CheckAvailableChannels(bool forceReload)
        {
            bool changed = false;
            bool reduced = false;

            List<Channel> available = AvailableLiveChannelHelper.GetAvailableChannels(streamHandle, out changed, out reduced);
            if (playbackProxy is NullPlaybackProxy)
            {
                available = Channel.LoadAll();
                return;
            }

            if (changed || forceReload)
            {
                channels = available;
                if (channels.Count > 0)
                {
                    int index = 0;
                    foreach (Channel channel in channels)
                    {
                        channelIndexCache[channel.OID] = index;

                        if (currentChannel != null && currentChannel.OID == channel.OID)
                        {
                            channelIndex = index;
                        }
                        index++;
                    }

                    if (reduced && skinHelper != null)
                    {
                        ShowStatusMessage("Reduced channel list");
                    }
                }
            }
        }

        /// <summary>
        /// Finds this stream's source in the server status XML by its oid attribute and returns
        /// that node's quality attribute. A zero handle, a missing attribute or any exception gives
        /// 0.
        /// </summary>
        private int GetQuality()
        {
            if (streamHandle != 0)
            {
                try
                {
                    int sourceOID = (streamHandle & 0x7fff0000) >> 16;

                    string raw = ScheduleHelperFactory.GetScheduleHelper().GetServerStatus();

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(raw);
                    XmlNode node = doc.SelectSingleNode("/Status/Device[@oid=\"" + sourceOID.ToString() + "\"]");

                    XmlAttribute quality = node.Attributes["quality"];
                    if (quality != null)
                    {
                        return int.Parse(quality.InnerText);
                    }
                }
                catch (Exception)
                {
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns the seconds elapsed since lastTuningTime, computed from the tick difference.
        /// </summary>
        public double GetLiveDuration()
        {
            TimeSpan span = new TimeSpan(DateTime.Now.Ticks - lastTuningTime.Ticks);
            return span.TotalSeconds;
        }

        /// <summary>
        /// Periodic tick, and the order matters: finish async startup first, stop if there is no
        /// handle outside VOD IPTV mode, poll the proxy position, renew the handle when due, handle
        /// delayed digit entry, then run the base refresh.
        /// </summary>
        public override void RefeshOSD()
        {
            if (asyncMode && playbackProxy == null)
            {
                CompleteAsyncStartup();
            }

            if (streamHandle == 0 && ! isVodIPTVMode)
            {
                Stop();
                return;
            }

            if (playbackProxy != null)
            {
                playbackProxy.GetPosition();
            }

            // A refused renewal stops playback and shows a recording popup. The fake handle is
            // never sent for renewal but still moves the next renewal time forward.
            if (nextRenewal < DateTime.Now)
            {
                if (streamHandle != FAKE_STREAM_HANDLE)
                {
                    Logger.Debug("Client about to request renewal of handle: " + streamHandle.ToString("X"));

                    if (!RecordingServiceProxy.GetInstance().RenewStream(streamHandle))
                    {
                        Stop();

                        PlaybackRecordingPopup popup = new PlaybackRecordingPopup();
                        PluginHelperFactory.GetPluginHelper().ActivatePopup(popup);

                        return;
                    }
                }

                nextRenewal = DateTime.Now.AddSeconds(RENEWAL_SECONDS);
            }

            if (activePlugin == null)
            {
                // Runs only while no plugin is open. Digits last typed before the autoChangeMS
                // window, for example more than 1.5 seconds ago, trigger ChangeChannel
                // automatically, and the typed state is then reset.
                if (lastNumberKeyTime < DateTime.Now.AddMilliseconds(autoChangeMS) && keyedValue > 0 && !ignoreAutoChange)
                {
                    TimeSpan span = new TimeSpan(DateTime.Now.Ticks - lastNumberKeyTime.Ticks);
                    Logger.Debug("auto changing channels after " + span.TotalMilliseconds + "ms");
                    HandleCommand("ChangeChannel");
                    typedValue = "";
                    keyedValue = 0;
                    lastNumberKeyTime = DateTime.MinValue;
                }
            }

            // A NullPlaybackProxy has no real duration, so while the timeline is visible its
            // duration is set to the seconds since tuning.
            if (uiTimelineVisibleUntil > DateTime.Now && playbackProxy is NullPlaybackProxy)
            {
                TimeSpan span = new TimeSpan(DateTime.Now.Ticks - lastTuningTime.Ticks);
                ((NullPlaybackProxy)playbackProxy).SetDuration(span.TotalSeconds);
            }

            base.RefeshOSD();
        }

        public override bool OnClick(PointF location)
        {
            return base.OnClick(location);
        }

        /// <summary>
        /// Opens the OSD only if it is not already the active plugin, so repeated key presses do
        /// not stack OSDs.
        /// </summary>
        public override void ShowModernOSD()
        {
            if (activePlugin == null || !(activePlugin is PlayerOSD))
            {
                PlayerOSD osd = new PlayerOSD(playbackProxy, currentChannel, GetCurrentEvent());
                osd.SetPlayer(this);
                ActivateOSDPlugin(osd);
            }
        }

        /// <summary>
        /// Handles results from plugins after the base class has seen them. Most cases dispose the
        /// active plugin and clear the OSD; Record and CancelRecording leave the plugin open.
        /// </summary>
        public override void PluginCallback(object source, string command, object args)
		{
            base.PluginCallback(source, command, args);

			switch (command)
			{
                // Makes the subtitle renderer reread its delay settings; only the DVB and teletext
                // renderers are handled.
                case "SubtitleDelayChanged":
                    if (subtitleRenderer != null && subtitleRenderer is Subtitles.DVBSubtitleRenderer)
                    {
                        ((Subtitles.DVBSubtitleRenderer)subtitleRenderer).ReloadSettings();
                    }
                    else if (subtitleRenderer != null && subtitleRenderer is Subtitles.TeletextSubtitleRenderer)
                    {
                        ((Subtitles.TeletextSubtitleRenderer)subtitleRenderer).ReloadSettings();
                    }

                    if (activePlugin != null)
                    {
                        activePlugin.Dispose();
                    }
                    
                    activePlugin = null;

                    ClearOSD();
                    break;

                case "SelectSubtitle":
                    string subtitleId = (string)args;
                    SetSubtitleStream(subtitleId);
                    
                    if (activePlugin != null)
                    {
                        activePlugin.Dispose();
                    }
                    activePlugin = null;

                    ClearOSD();
                    break;

                case "SelectAudio":
                    string audioId = (string)args;
                    SetAudioStream(audioId);
                    activePlugin.Dispose();
                    activePlugin = null;

                    ClearOSD();
                    break;

                case "Close":
                    if (activePlugin != null)
                    {
                        activePlugin.Deactivate();
                        activePlugin.Dispose();
                    }

                    activePlugin = null;

                    ClearOSD();
                    break;

				// Tunes the channel only if its OID is in channelIndexCache; otherwise a
				// not-available message is shown.
				case "Watch":
					Channel channelToWatch = (Channel)args;
				    if (channelIndexCache.ContainsKey(channelToWatch.OID))
				    { 
						string reason;
				        StartLiveTV(channelToWatch, out reason);
				    }
					else
					{
						PluginHelperFactory.GetPluginHelper().ShowMessage("Requested channel not currently available.");
                    }

                    if (activePlugin != null)
                    {
                        activePlugin.Dispose();
                        activePlugin = null;
                    }

                    ClearOSD();
					break;

                // Schedules the passed guide event at HighMkv quality, reloads the schedule, then
                // rechecks which channels are available.
                case "Record":
                {
					Logger.Info("Scheduling recording from now/next callback");
					EPGEvent currentEvent = (EPGEvent)args;
					ScheduleHelperFactory.GetScheduleHelper().ScheduleRecording(currentEvent, RecordingQuality.HighMkv);
					ScheduleHelperFactory.GetScheduleHelper().ReloadSchedule();
					ShowStatusMessage("Recording '" + currentEvent.Title + "'");

                    CheckAvailableChannels(false);

					break;
                }

                case "CancelRecording":
                {
					Logger.Info("Cancelling recording from now/next callback");
					ScheduledRecording rec = (ScheduledRecording)args;
					ScheduleHelperFactory.GetScheduleHelper().CancelRecording(rec);
					ShowStatusMessage("Cancelling '" + rec.Name + "'");
					break;
                }

                case "ClearPopup":
                    if (activePlugin != null)
                    {
                        activePlugin.Dispose();
                        activePlugin = null;
                    }

                    ClearOSD();
                    break;
			}
		}

        /// <summary>
        /// Returns the cached guide entry airing now, by UTC time, on the current channel;
        /// GetCurrentEvent does the same lookup.
        /// </summary>
        protected override EPGEvent GetShowDetails()
		{
			NowNextHelper nowNextHelper = new NowNextHelper();
            EPGEvent removeIt;
			return nowNextHelper.GetCachedNow(DateTime.Now.ToUniversalTime(), currentChannel,out removeIt);
		}

        protected override Hashtable GetMetaData()
        {
            if (currentChannel == null)
            {
                return new Hashtable();
            }
			EPGEvent removeIt;
			EPGEvent nowPlaying = nowNextHelper.GetCachedNow(DateTime.Now.ToUniversalTime(), currentChannel, out removeIt);
			if (nowPlaying != null)
			{
			    Hashtable tags = new Hashtable();
			    // When defaultMetadata is present, that same Hashtable receives these tags.
			    if (defaultMetadata != null)
			    {
			        tags = (Hashtable)defaultMetadata;
			    }
				tags["@title"] = nowPlaying.Title;
				if (nowPlaying.Subtitle != null && nowPlaying.Subtitle != "")
				{
					tags["@title"] = nowPlaying.Title + ": " + nowPlaying.Subtitle;
				}
				tags["@description"] = nowPlaying.Description;
                tags["@seasonEpisodeDescription"] = nowPlaying.Description;
                tags["@seasonEpisode"] = "";
                if (nowPlaying.Season != 0 || nowPlaying.Episode != 0)
                {
                    tags["@seasonEpisodeDescription"] = "(S" + nowPlaying.Season.ToString("D2") + "E" + nowPlaying.Episode.ToString("D2") + ") " + nowPlaying.Description;
                    tags["@seasonEpisode"] = "S" + nowPlaying.Season.ToString("D2") + "E" + nowPlaying.Episode.ToString("D2");
                    if (!(nowPlaying.Subtitle ?? "").StartsWith("Season " + nowPlaying.Season.ToString() + " "))
                    {
                      tags["@title"] = nowPlaying.Title + ": (S" + nowPlaying.Season.ToString("D2") + "E" + nowPlaying.Episode.ToString("D2") + ") " + nowPlaying.Subtitle;
                    }
                    
                }

                TimeSpan span = new TimeSpan(nowPlaying.EndTime.Ticks - nowPlaying.StartTime.Ticks);
                // Rounds the show's duration to whole minutes, so 44 minutes 40 seconds becomes
                // 45, and appends the translated unit.
                tags["@minutes"] = ((int)Math.Round(span.TotalMinutes)).ToString() + " " + skinHelper.GetTranslation("min");
                tags["@period"] = DateHelper.GetPeriodDescription(nowPlaying.StartTime, nowPlaying.EndTime);

                SkiaSharp.SKBitmap icon = NorveRix.Utility.ChannelIconCache.GetIcon(currentChannel);
				tags["@channelNumber"] = currentChannel.FormattedNumber;
				tags["@channelName"] = currentChannel.Name;
				tags["@channelIcon"] = icon;
                tags["@hasChannelIcon"] = icon != null;
            	tags["@currentTime"] = DateTime.Now.ToShortTimeString();
				tags["@channelNumberName"] = currentChannel.FormattedNumber + " - " + currentChannel.Name;

                // Probes for cover art only if the title is unknown or was found before. It tries
                // .png before .jpg in the shows media directory and caches the outcome per title.
                if (!covertArtExistsFor.ContainsKey(nowPlaying.Title) || covertArtExistsFor[nowPlaying.Title])
                {
                    
                    string covertArtFileName = null;
                    foreach (string extension in new string[] { ".png", ".jpg" })
                    {
                        string file = SettingsHelper.GetInstance().GetDataDirectory() + "media" + Path.DirectorySeparatorChar + "shows" + Path.DirectorySeparatorChar + nowPlaying.Title + extension;
                        if (File.Exists(file))
                        {
                            covertArtFileName = file;
                            // @coverArt holds the player itself, while the file path goes in
                            // @covertArtFileName.
                            tags["@coverArt"] = this;
                            tags["@covertArtFileName"] = covertArtFileName;
                            break;
                        }
                    }

                    if (covertArtFileName == null)
                    {
                        covertArtExistsFor[nowPlaying.Title] = false;
                    }
                    else
                    {
                        covertArtExistsFor[nowPlaying.Title] = true;
                    }
                }

				return tags;
			}
		   	// Fallback when no guide entry exists: title and timing tags are empty, and the icon
		   	// comes from the channel object instead of the icon cache.
		   	return new Hashtable()
			{	
				{"@title", ""},
				{"@description" , ""},
                {"@minutes", ""}, 
                {"@period", ""},
				{"@channelNumber" , currentChannel.FormattedNumber},
				{"@channelName" , currentChannel.Name},
				{"@channelIcon" , currentChannel.Icon},				
				{"@hasChannelIcon" , currentChannel.Icon != null},
				{"@currentTime" ,  DateTime.Now.ToShortTimeString()}
			};
		}

		protected override EPGEvent GetCurrentEvent()
        {
            EPGEvent removeIt;
            return nowNextHelper.GetCachedNow(DateTime.Now.ToUniversalTime(), currentChannel,out removeIt);
		}

        /// <summary>
        /// Left or Right without Ctrl opens the OSD when no plugin is active. An open popup, then
        /// the active plugin, get the key first, and a plugin other than the OSD swallows keys it
        /// did not handle. Remaining keys go through the LiveTV command map, then the fixed
        /// bindings below, then the base class.
        /// </summary>
        public override bool OnKeyDown(NorveRix.KeyEventArgs e)
        {
            if (activePlugin == null && (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right) && (!e.Control))
            {
                ShowModernOSD();
                return true;
            }
            
            if (activePlugin != null)
            {
                if (activePluginPopup != null)
                {
                    activePluginPopup.OnKeyDown(e);
                    return true;
                }

                bool handled = activePlugin.OnKeyDown(e);
                RefeshOSD();
			    
                if (handled)
				{
                    return true;
				}

                if (!(activePlugin is PlayerOSD))
                {
                    return true;
                }
            }

            // The modifier label is built only for the debug log.
            string keyLabel = "";

            if (e.Control)
            {
                keyLabel += "{CTRL}";
            }
            if (e.Alt)
            {
                keyLabel += "{ALT}";
            }
            if (e.Shift)
            {
                keyLabel += "{SHIFT}";
            }
			keyLabel += e.KeyData.ToString();
			Logger.Debug("LiveTvPlayer.OnKeyDown() called: " + keyLabel);

		    string command = CommandHelper.GetInstance().GetCommand("LiveTV", e);
            if (command != null)
            {
                if (HandleCommand(command))
                {
                    return true;
                }
            }

            bool caught = true;
			switch (e.KeyData)
			{
				// Opens the built-in TV guide or, when another guide is configured, the screen
				// plugin registered under that name.
				case Keys.F1:
                    if (SettingsHelper.GetInstance().GetSetting("/Settings/PluginSettings/DefaultTVGuide", "TV Guide") == "TV Guide")
                    {
                        activePlugin = new TVGuide(currentChannel);
                        activePlugin.SetPluginCallback(this);
                        activePlugin.Activate();
                    }
                    else
                    {
                        activePlugin = PluginRegistry.GetInstance().GetScreenPlugin(SettingsHelper.GetInstance().GetSetting("/Settings/PluginSettings/DefaultTVGuide", "TV Guide"));
                        activePlugin.SetPluginCallback(this);
                        activePlugin.Activate();
                    }

                    break;

				case Keys.Up:
				case Keys.Down:
                    HandleCommand("ShowMiniGuide");
                    break;

                case Keys.Escape:
                    HandleCommand("Stop");
			        break;

			    // Return confirms a typed channel number at once instead of waiting for the
			    // automatic change.
			    case Keys.Return:
				    if (keyedValue > 0)
				    {
					    HandleCommand("ChangeChannel");
				    }
			        break;

				default:
                    caught = false;
				    break;
			}

            if (!caught)
            {
                caught = base.OnKeyDown(e);
            }
            else
            {
                // Any key handled by the fixed bindings cancels a pending typed channel number.
                if (keyedValue != 0)
                {
                    keyedValue = 0;
                    HideSmallStatusMessage();
                }
            }

            return caught;
        }
    }
}
