/*
 * Plays live TV by asking the recording service to stream a channel into a uniquely named .ts
 * buffer file, which a playback proxy then plays. CheckAvailableChannels loads the channel list
 * and an OID-to-position cache, and StartLiveTV, channel up/down and the now/next callback all
 * rely on that cache to keep channelIndex in step with the current channel. The stream handle is
 * shared state: each StartStream call receives the current handle, RefeshOSD renews it every
 * RENEWAL_SECONDS, and Stop releases it and resets it to 0. Keys go first to an active plugin,
 * then to the "LiveTV" command mapping and HandleCommand, then to the switch in OnKeyDown. The
 * number of the last channel watched is saved in the current user's registry and read back by the
 * parameterless StartLiveTV.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using TalneNia;
using NorveRix;

namespace LandaRia.Players
{
    /// <summary>
    /// Implements IPluginCallback so the now/next overlay opened from OnKeyDown can report Close,
    /// Watch, Record and CancelRecording back through PluginCallback.
    /// </summary>
    public class LiveTvPlayer : BasePlayer, IPluginCallback
    {
        /// <summary>
        /// Static, so it is shared by every instance. It is seeded from the process id on first
        /// construction and incremented on each StartLiveTV, so each buffer file gets a new suffix;
        /// with process id 4120 the first file ends in "-4121.ts".
        /// </summary>
        private static int uniqueExtra = 0;
        private List<Channel> channels = null;
        private int channelIndex = 0;
        private Channel currentChannel = null;
        private ChannelMapping currentChannelMapping = null;
        /// <summary>
        /// Maps a channel OID to its position in channels. Entries are only ever overwritten, never
        /// removed, so an OID from an earlier, larger list keeps its old position.
        /// </summary>
        private Dictionary<int, int> channelIndexCache = new Dictionary<int, int>();
        private const int RENEWAL_SECONDS = 10;
        /// <summary>
        /// Zero means no stream. A returned handle with its low 16 bits zero means StartStream
        /// failed, and GetQuality reads a device number from bits 16 to 30.
        /// </summary>
        private int streamHandle = 0;
        private IntPtr window = IntPtr.Zero;
        private DateTime nextRenewal = DateTime.MinValue;
        private string recordingDirectory = null;
        private string liveTVBufferDirectory = null;

        /// <summary>
        /// The channels are loaded with forceReload before anything else, so the list is non-null
        /// before StartLiveTV reads channels.Count. skinHelper is assigned afterwards, and
        /// CheckAvailableChannels only shows its status message when skinHelper is not null.
        /// </summary>
        public LiveTvPlayer(IntPtr window) : base()
        {
            this.window = window;
            if (uniqueExtra == 0)
            {
                uniqueExtra = Process.GetCurrentProcess().Id;
            }
            CheckAvailableChannels(true);
            skinHelper = new SkinHelper("Players\\LiveTV.xml");
        }

        public Channel GetCurrentChannel()
        {
            return currentChannel;
        }

        /// <summary>
        /// Defaults to the first channel and switches to the one whose Number equals the saved
        /// LastChannel value. Any registry exception is swallowed, which leaves the first channel
        /// selected. With no channels it returns false and leaves reason empty.
        /// </summary>
        public bool StartLiveTV(out string reason)
        {
            reason = "";
            if (channels.Count == 0)
            {
                return false; //we don't have any channels loaded
            }
            else
            {
                Channel channelToStart = (Channel)channels[0];
                try
                {
                    // CreateSubKey opens the key, creating it if it is absent. A missing value
                    // reads as 0, so it only matches a channel numbered 0.
                    RegistryKey rkSoftWare = Registry.CurrentUser.CreateSubKey(@"Software\ixdelia", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    int lastLiveTvChannel = (int)rkSoftWare.GetValue("LastChannel", 0);
                    rkSoftWare.Close();
                    foreach (Channel channel in channels)
                    {
                        if (channel.Number == lastLiveTvChannel)
                        {
                            channelToStart = channel;
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                }
                return StartLiveTV(channelToStart, out reason);
            }
        }

        /// <summary>
        /// Strips the listed characters and trims, so the channel name can sit inside the buffer
        /// file name and the "LIVE&amp;" URL. For example, "News: 24/7" becomes "News 247".
        /// </summary>
        private string GetSafeName(string name)
        {
            name = name.Replace("/", "");
            name = name.Replace("&", "");
            name = name.Replace("\\", "");
            name = name.Replace(":", "");
            name = name.Replace("*", "");
            name = name.Replace("<", "");
            name = name.Replace(">", "");
            name = name.Replace("?", "");
            name = name.Trim();
            return name;
        }

        /// <summary>
        /// Main tuning path, used on startup, by channel up/down, by typed numbers and by the Watch
        /// callback. Player state is updated only after the stream has started and the proxy is
        /// set.
        /// </summary>
        public bool StartLiveTV(Channel channel, out string reason)
        {
            reason = "";
            // Clients whose identifier starts with "MVP" are refused unless the AllowLiveTSOnMVP
            // setting is true. PLAYBACK_STOPPED is still raised so listeners see the end of
            // playback.
            if (PluginHelperFactory.GetPluginHelper().GetClientIdentifier().StartsWith("MVP") && SettingsHelper.GetInstance().GetSetting("/Settings/MVP/AllowLiveTSOnMVP", false) == false)
            {
                PluginHelperFactory.GetPluginHelper().ShowMessage("Sorry, Live TV not available on MVP at this stage.");
                EventBus.GetInstance().Notify("PLAYBACK_STOPPED");
                return false;
            }

            // Both directories are read once and then cached in fields. The buffer directory
            // defaults to the recording directory, and each path gets a trailing backslash so that
            // plain concatenation below forms a valid path.
            if (recordingDirectory == null)
            {
                recordingDirectory = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/RecordingDirectory", @"C:\temp\");
                if (!recordingDirectory.EndsWith(@"\"))
                {
                    recordingDirectory += @"\";
                }
                liveTVBufferDirectory = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/LiveTVBufferDirectory", recordingDirectory);
                if (!liveTVBufferDirectory.EndsWith(@"\"))
                {
                    liveTVBufferDirectory += @"\";
                }
            }
            // The counter is incremented before the name is built, so a retry on the same channel
            // never reuses a file name.
            uniqueExtra++;
            string filename = liveTVBufferDirectory + "live-" + GetSafeName(channel.Name) + "-" + uniqueExtra + ".ts";
             if (!Directory.Exists(liveTVBufferDirectory))
             {
                 reason = "Live TV buffer directory does not exist: " + liveTVBufferDirectory;
                 PluginHelperFactory.GetPluginHelper().ShowMessage(reason);
                 return false;
             }

            // This prefixed URL is given to the recording service and to a new proxy. When an
            // existing proxy is reused, the prefix is stripped first.
            string url = "LIVE&" + filename;
            ChannelMapping channelMapping = null;
            streamHandle = RecordingServiceProxy.GetInstance().StartStream(channel.OID, url, streamHandle, out channelMapping, out reason);
            // On failure the service fills in reason. The message is shown only when playback was
            // already running, and in that case Stop also releases the old handle.
            if ((streamHandle & 0xFFFF) == 0)
            {
                if (playbackProxy != null)
                {
                    Stop();
                    PluginHelperFactory.GetPluginHelper().ShowMessage(reason);
                }
                return false;
            }
            Logger.Debug("Client got streaming handle: " + streamHandle.ToString("X"));
            Logger.Debug("service type is: " + channelMapping.serviceType);
            // The first renewal falls due RENEWAL_SECONDS from now and is checked in RefeshOSD.
            nextRenewal = DateTime.Now.AddSeconds(RENEWAL_SECONDS);

            // The running proxy is kept only when the old and new service types are compatible and
            // it is a PlaybackProxyFactory. Otherwise it is stopped and a new one is created from
            // the new mapping.
            if (playbackProxy != null)
            {
                if (!IsCompatibleServiceType(currentChannelMapping.serviceType, channelMapping.serviceType) ||
                    !(playbackProxy is PlaybackProxyFactory))
                {
                    playbackProxy.Stop();
                    playbackProxy = null;
                }
            }

            if (playbackProxy == null)
            {
                playbackProxy = PlaybackProxyFactory.StartLiveStreamPlaybackProxy(window, url, channelMapping.serviceType, out reason);
            }
            else
            {
                // Reusing the proxy means switching it to the new buffer file in place, using the
                // plain path without "LIVE&".
                string tempFilename = url.Replace("LIVE&", "");
                ((PlaybackProxyFactory)playbackProxy).SwitchToStream(tempFilename);
            }

            // When the HDPVRBufferLonger setting is on and the tuning XML names that device type,
            // playback is paused, taken out of live mode, given 400 ms and resumed, so it runs
            // behind the live edge.
            if (SettingsHelper.GetInstance().GetSetting("/Settings/General/HDPVRBufferLonger", false) &&
                channelMapping.tuning.Contains("<type>HDPVR</type>") &&
                playbackProxy is PlaybackProxyFactory)
            {
                Logger.Debug("Dropping out of live to smooth HDPVR playback");
                playbackProxy.Pause();
                ((PlaybackProxyFactory)playbackProxy).DropOutOfLive();
                Thread.Sleep(400);
                playbackProxy.Play();
            }

            currentChannel = channel;
            currentChannelMapping = channelMapping;
            // The indexer throws KeyNotFoundException for a channel whose OID has never been
            // cached, so the channel must come from a loaded list.
            this.channelIndex = channelIndexCache[channel.OID];
            ShowMetaData(GetMetaData());
            EventBus.GetInstance().Notify("PLAYING_LIVETV", channel);
            paused = false;

            // store last channel
            RegistryKey rkSoftWare = Registry.CurrentUser.OpenSubKey(@"Software\ixdelia", RegistryKeyPermissionCheck.ReadWriteSubTree);
            // The channel Number is stored, not its OID, because the parameterless StartLiveTV
            // matches saved values against Number.
            rkSoftWare.SetValue("LastChannel", currentChannel.Number);
            rkSoftWare.Close();

            return true;
        }

        /// <summary>
        /// Takes the proxy out of live mode before navigation.
        /// </summary>
        public override void PreNavigate()
        {
            if (playbackProxy is PlaybackProxyFactory)
            {
                ((PlaybackProxyFactory)playbackProxy).DropOutOfLive();
            }
        }

        /// <summary>
        /// The handle is released on the service side and reset to 0, so a second Stop does not
        /// release it again.
        /// </summary>
        public override void Stop()
        {
            base.Stop();
            if (streamHandle != 0)
            {
                RecordingServiceProxy.GetInstance().StopStream(streamHandle);
                streamHandle = 0;
            }
            playbackProxy.Stop();
            EventBus.GetInstance().Notify("PLAYBACK_STOPPED");
        }

        public override bool HandleCommand(string command)
        {
            bool handled = true;
            switch (command)
            {
                // The list is refreshed first, but it is replaced only under
                // CheckAvailableChannels' rules. The index then wraps: with 5 channels, index 4
                // becomes 0.
                case "Channel+":
                    CheckAvailableChannels(false);
                    channelIndex++;
                    if (channelIndex >= channels.Count)
                    {
                        channelIndex = 0;
                    }
                    string eventLabel;
                    StartLiveTV(channels[channelIndex], out eventLabel);
                    break;
                // Wraps downward: with 5 channels, index 0 becomes 4.
                case "Channel-":
                    CheckAvailableChannels(false);
                    channelIndex--;
                    if (channelIndex < 0)
                    {
                        channelIndex = channels.Count - 1;
                    }
                    string eventLabel2;
                    StartLiveTV(channels[channelIndex], out eventLabel2);
                    break;
                // Tunes the channel whose Number equals the digits typed so far. The pending entry
                // and its status message are cleared even when no channel matches.
                case "ChangeChannel":
                    foreach (Channel tempChannel in channels)
                    {

                        if (tempChannel.Number == keyedValue)
                        {
                            string error;
                            StartLiveTV(tempChannel, out error);
                            break;
                        }
                    }
                    if (keyedValue != 0)
                    {
                        keyedValue = 0;
                        HideSmallStatusMessage();
                    }
                    break;
                case "Home/Inset":
                    PluginHelperFactory.GetPluginHelper().SwitchFullscreenToInset();
                    break;
                // Schedules the programme now showing, taken from cached now/next data, and
                // reloads the schedule so it takes effect.
                case "Record":
                    EPGEvent tempProg = null;
                    EPGEvent evt = new NowNextHelper().GetCachedNow(DateTime.Now.ToUniversalTime(), currentChannel, out tempProg);
                    if (evt != null)
                    {
                        Logger.Info("Starting recording from live tv");
                        ScheduleHelperFactory.GetScheduleHelper().ScheduleRecording(evt, RecordingQuality.Default);
                        ScheduleHelperFactory.GetScheduleHelper().ReloadSchedule();
                        ShowStatusMessage("Recording '" + evt.Title + "'");
                    }
                    else
                    {
                        ShowStatusMessage("No show info available");
                    }
                    break;
                // For event code 0x8100, param1 is read as seconds since the Unix epoch; param1 =
                // 3600 logs one hour past the epoch.
                case "DIRECTSHOWEVENT":
                    uint param1 = 0, param2 = 0;
                    int ret = ((PlaybackProxyFactory)playbackProxy).GetEventCode(out param1, out param2);
                    if (ret == 0x8100)
                    {
                        DateTime timestamp = new DateTime(1970, 1, 1).AddSeconds(param1);
                        Logger.Debug("Stream live time now: " + timestamp.ToString());
                    }
                break;

                default:
                    handled = false;
                    break;
            }
            // Commands not handled here, such as "Stop" from the Escape key, fall through to the
            // shared handling in the base class.
            if (!handled)
            {
                handled = HandleCommonCommands(command);
            }
            return handled;
        }

        /// <summary>
        /// While a plugin is active it receives every key. Otherwise the mapped command is tried
        /// first, then Up or Down opens the now/next overlay at the current index. Any key handled
        /// here also cancels pending digit entry.
        /// </summary>
        public override bool OnKeyDown(KeyEventArgs e)
        {
            if (activePlugin != null)
            {
                activePlugin.OnKeyDown(e);
                return true;
            }

			string cmd = Utility.CommandHelper.GetInstance().GetCommand("LiveTV", e);
			if (cmd != null && HandleCommand(cmd))
			{
				return true;
			}
            bool handled = true;
            switch (e.KeyData)
            {
                case Keys.Up:
                case Keys.Down:
                    CheckAvailableChannels(false);
                    activePlugin = new NowNextPlugin(channels, this.channelIndex);
                    activePlugin.SetPluginCallback(this);
                    activePlugin.Activate();
                    break;
                case Keys.Escape:
                    HandleCommand("Stop");
                    break;
                default:
                    handled = false;
                    break;
            }
            if (!handled)
            {
                handled = base.OnKeyDown(e);
            }
            else if (keyedValue != 0)
            {
                keyedValue = 0;
                HideSmallStatusMessage();
            }
            return handled;
        }

        /// <summary>
        /// Watch tunes only channels present in the OID cache. Record refreshes the channel list
        /// afterwards without forcing it, so the list changes only if the helper reports highest
        /// quality.
        /// </summary>
        public void PluginCallback(Object source, string command, Object args)
        {
            string eventLabel;
            switch (command)
            {
                case "Close":
                    activePlugin = null;
                    ClearOSD();
                    break;
                case "Watch":
                    Channel channel = (Channel)args;
                    if (channelIndexCache.ContainsKey(channel.OID))
                    {
                        eventLabel = "";
                        StartLiveTV(channel, out eventLabel);
                    }
                    else
                    {
                        PluginHelperFactory.GetPluginHelper().ShowMessage("Requested channel not currently available.");
                    }

                    activePlugin = null;
                    ClearOSD();
                    break;
                case "Record":
                    Logger.Info("Scheduling recording from now/next callback");
                    EPGEvent newEventToRecord = (EPGEvent)args;
                    ScheduleHelperFactory.GetScheduleHelper().ScheduleRecording(newEventToRecord, RecordingQuality.Default);
                    ScheduleHelperFactory.GetScheduleHelper().ReloadSchedule();
                    ShowStatusMessage("Recording '" + newEventToRecord.Title + "'");
                    CheckAvailableChannels(false);
                    break;
                case "CancelRecording":
                    Logger.Info("Cancelling recording from now/next callback");
                    ScheduledRecording recordingToCancel = (ScheduledRecording)args;
                    ScheduleHelperFactory.GetScheduleHelper().CancelRecording(recordingToCancel);
                    ShowStatusMessage("Cancelling '" + recordingToCancel.Name + "'");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns null when no current programme is cached. The title gets ": subtitle" appended
        /// when there is one, and the period is the local start date and time followed by the end
        /// time.
        /// </summary>
        protected override Hashtable GetMetaData()
        {
            EPGEvent tempProg = null;
            EPGEvent now = nowNextHelper.GetCachedNow(DateTime.Now.ToUniversalTime(), currentChannel, out tempProg);
            if (now != null)
            {
                Hashtable metadata = new Hashtable();
                metadata["@title"] = now.Title;
                if (now.Subtitle != null && now.Subtitle != "")
                {
                    metadata["@title"] = now.Title + ": " + now.Subtitle;
                }
                metadata["@description"] = now.Description;
                metadata["@period"] = now.StartTime.ToLocalTime().ToShortDateString() + " " +
                                      now.StartTime.ToLocalTime().ToShortTimeString() + " - " + now.EndTime.ToLocalTime().ToShortTimeString();
                return metadata;
            }
            return null;
        }

        /// <summary>
        /// The same cached now lookup as GetMetaData, returning only the programme now showing on
        /// currentChannel.
        /// </summary>
        protected override EPGEvent GetCurrentEvent()
        {
            EPGEvent tempProg;
            EPGEvent evt = nowNextHelper.GetCachedNow(DateTime.Now.ToUniversalTime(), currentChannel, out tempProg);
            return evt;
        }

        /// <summary>
        /// Decides whether the running proxy can switch files or must be rebuilt. A zero on either
        /// side or two equal values count as compatible, and so does either pair of values grouped
        /// below. For example, 17 after 1 is compatible, but 22 after 1 returns false.
        /// </summary>
        private bool IsCompatibleServiceType(int oldServiceType, int newServiceType)
        {
            if ((oldServiceType == 0) || (newServiceType == 0))
            {
                return true;
            }
            if (oldServiceType == newServiceType)
            {
                return true;
            }
            if (oldServiceType == 1 || oldServiceType == 17)
            {
                if (newServiceType == 1 || newServiceType == 17)
                {
                    return true;
                }
            }
            if (oldServiceType == 22 || oldServiceType == 25)
            {
                if (newServiceType == 22 || newServiceType == 25)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The list is replaced only when the helper reports highest quality or forceReload is
        /// true; otherwise the current list is kept. Each channel's position is cached, and
        /// channelIndex follows the current channel, so if its OID is now third the index becomes
        /// 2.
        /// </summary>
        private void CheckAvailableChannels(bool forceReload)
        {
            bool usingHighestQuality = false;
            bool canRevertBackToNormalChannels = false;
            List<Channel> tempChannels = AvailableLiveChannelHelper.GetAvailableChannels(streamHandle, out usingHighestQuality, out canRevertBackToNormalChannels);
            if (usingHighestQuality || forceReload)
            {
                // check any new list against current channelIndex's OID
                this.channels = tempChannels;
                if (channels.Count > 0)
                {
                    int i = 0;
                    foreach (Channel tempChannel in channels)
                    {
                        channelIndexCache[tempChannel.OID] = i;
                        if (currentChannel != null)
                        {
                            if (currentChannel.OID == tempChannel.OID)
                            {
                                this.channelIndex = i;
                            }
                        }
                        i++;
                    }
                    if (canRevertBackToNormalChannels && skinHelper != null)
                    {
                        ShowStatusMessage("Reduced channel list");
                    }
                }
            }
        }

        /// <summary>
        /// Takes the device number from bits 16 to 30 of the handle, so 0x00030001 gives device 3.
        /// It then reads that device's quality attribute from the server status XML, and any
        /// failure, including a missing node, yields 0.
        /// </summary>
        private int GetQuality()
        {
            if (streamHandle != 0)
            {
                try
                {
                    int deviceNo = (streamHandle & 0x7FFF0000) >> 16;
                    string statusXML = ScheduleHelperFactory.GetScheduleHelper().GetServerStatus();
                    var doc = new XmlDocument();
                    doc.LoadXml(statusXML);
                    XmlNode tempWriterNode = doc.SelectSingleNode("/Status/Device[@oid=\"" + deviceNo + "\"]");
                    if (tempWriterNode.Attributes.GetNamedItem("quality") != null)
                    {
                        return int.Parse(tempWriterNode.Attributes["quality"].InnerText);
                    }
                }
                catch (Exception)
                {
                    //do nothing, display quality 0
                }
            }
            return 0;
        }

        public override void RefeshOSD()
        {
            bool showQuality = false;
            if (showQuality)
            {
                string qualityMessage = currentChannel.Name + " (quality: " + GetQuality() + "%)";
                EventBus.GetInstance().Notify("QUALITY_DEBUG", qualityMessage);
            }
            // When the renewal is due the handle is renewed; on failure playback stops and the
            // rest of the refresh is skipped. On success the next renewal is set RENEWAL_SECONDS
            // ahead.
            if (nextRenewal < DateTime.Now)
            {
                Logger.Debug("Client about to request renewal of handle: " + streamHandle.ToString("X"));
                bool success = RecordingServiceProxy.GetInstance().RenewStream(streamHandle);
                if (!success)
                {
                    this.Stop();
                    PluginHelperFactory.GetPluginHelper().ShowMessage("The tuner being used for live tv is no longer available.");
                    return;
                }
                nextRenewal = DateTime.Now.AddSeconds(RENEWAL_SECONDS);
            }
            if (activePlugin == null)
            {
                // Typed digits are acted on 1.5 seconds after the last number key, and only while
                // no plugin holds the keys. The pending value and key time are then reset.
                if (lastNumberKeyTime < DateTime.Now.AddMilliseconds(-1500) && keyedValue > 0)
                {
                    HandleCommand("ChangeChannel");
                    keyedValue = 0;
                    lastNumberKeyTime = DateTime.MinValue;
                }
            }
            base.RefeshOSD();
        }
    }
}
