using System;
using System.IO;
using NorveRix;
using NorveRix.Utility;
using TalneNia;
using Channel = NorveRix.Channel;
using PlaybackProxyFactory = NorveRix.Players.PlaybackProxyFactory;
using SettingsHelper = NorveRix.SettingsHelper;

namespace LandaRia.Players
{
    public partial class LiveTvPlayer
    {
        /// <summary>
        /// Tunes a channel: the server starts a stream into a new buffer file, then the playback
        /// proxy plays it. A running proxy switches to the new file when the back end can switch
        /// live and the service types are compatible; otherwise it is rebuilt (on the next refresh
        /// in async mode).
        /// </summary>
        public bool StartLiveTV(Channel channel, out string reason)
        {
            reason = "";

            if (recordingDirectory == null)
            {
                recordingDirectory = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/RecordingDirectory", Path.GetTempPath());
                if (!recordingDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    recordingDirectory += Path.DirectorySeparatorChar;
                }
            }
            string bufferDirectory = GetBufferDirectory();

            // Each tuning writes a new buffer file, e.g. "live-BBC One-4121.ts".
            uniqueExtra++;
            string filename = bufferDirectory + "live-" + GetSafeName(channel.Name) + "-" + uniqueExtra + ".ts";
            bool clientMode = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ClientMode", "false") == "true";
            if (!clientMode && !Directory.Exists(bufferDirectory))
            {
                reason = "Live TV buffer directory does not exist: " + bufferDirectory;
                PluginHelperFactory.GetPluginHelper().ShowMessage(reason);
                return false;
            }

            string url = "LIVE&" + filename;
            ChannelMapping channelMapping = null;
            // The previous handle lets the server carry the tuner over to the new channel.
            streamHandle = RecordingServiceProxy.GetInstance().StartStream(channel.OID, url, streamHandle, out channelMapping, out reason);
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
            nextRenewal = DateTime.Now.AddSeconds(RENEWAL_SECONDS);
            lastTuningTime = DateTime.Now;

            if (playbackProxy != null)
            {
                if (PlaybackProxyFactory.SupportsLiveSwitching() &&
                    IsCompatibleServiceType(currentChannelMapping.serviceType, channelMapping.serviceType))
                {
                    playbackProxy.SwitchToFile(filename);
                }
                else
                {
                    playbackProxy.Stop();
                    playbackProxy = null;
                }
            }

            if (currentChannel != null && currentChannel.OID != channel.OID)
            {
                previousChannel = currentChannel;
            }
            currentChannel = channel;
            currentChannelMapping = channelMapping;
            currentFile = filename;
            asyncTarget = url;
            if (channelIndexCache.ContainsKey(channel.OID))
            {
                channelIndex = channelIndexCache[channel.OID];
            }

            if (playbackProxy == null && !asyncMode)
            {
                if (!CompleteAsyncStartup())
                {
                    return false;
                }
            }

            liveMode = true;
            paused = false;
            ShowMetaData(GetMetaData());
            EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "PLAYING_LIVETV", channel);
            Remembered.SetValue(pipMode ? "LastChannelPIP" : "LastChannel", channel.FormattedNumber);

            return true;
        }
    }
}
