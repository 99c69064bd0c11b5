using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using NorveRix;

namespace TalneNia.Extend
{
    /// <summary>
    /// An HLS transcode of a recording for a web client: ffmpeg writes H.264/AAC segments of 4
    /// seconds and their playlist into the web temp folder (&lt;userdata&gt;web/temp/, served as
    /// /temp/). The profile ("720p - 3Mbps") is the request's "profile" or the setting
    /// /Settings/WebServer/TranscodeProfile; "pos" starts it that many seconds in. A transcode
    /// whose lease is not renewed for two minutes stops and removes its files.
    /// </summary>
    public class TranscoderHLS
    {
        private const int LEASE_SECONDS = 120;
        private const string WEB_TEMP_URL = "/temp/";

        private ScheduledRecording recording;
        private string profile;
        private string device;
        private int startSeconds;
        private string tempDirectory;
        private string prefix;
        private Process encoder;
        private DateTime lastLease = DateTime.UtcNow;
        private Timer leaseTimer;

        public TranscoderHLS(ScheduledRecording recording, Dictionary<string, string> parameters)
        {
            this.recording = recording;
            device = parameters.ContainsKey("device") ? parameters["device"] : "PC";
            profile = parameters.ContainsKey("profile") ? parameters["profile"] : SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/TranscodeProfile", "360p - 2Mbps");
            if (parameters.ContainsKey("pos"))
            {
                startSeconds = (int)double.Parse(parameters["pos"], CultureInfo.InvariantCulture);
            }
            tempDirectory = SettingsHelper.GetInstance().GetUserDataDirectory() + "web" + Path.DirectorySeparatorChar + "temp" + Path.DirectorySeparatorChar;
            prefix = "hls-" + recording.OID + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        private string PlaylistFile
        {
            get { return tempDirectory + prefix + ".m3u8"; }
        }

        public bool InitiateTranscode(out string message)
        {
            message = null;
            Match m = Regex.Match(profile, @"(\d+)p\s*-\s*([\d.]+)\s*([Mk])bps");
            if (!m.Success)
            {
                message = "Unknown transcode profile: " + profile;
                return false;
            }
            // The bitrate the settings page stores for the profile of the session's device (kbit/s),
            // else the one its name gives.
            string bitrate = SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/Profiles/Device[@name=\"" + device + "\"]/Profile[@name=\"" + profile + "\"]/VideoBitrate", "");
            bitrate = bitrate != "" ? bitrate + "k" : m.Groups[2].Value + m.Groups[3].Value;

            Directory.CreateDirectory(tempDirectory);
            string args = "-hide_banner -loglevel error -y";
            if (startSeconds > 0)
            {
                args += " -ss " + startSeconds;
            }
            args += " -i \"" + recording.Filename.Replace("\"", "\\\"") + "\" -map 0:v:0 -map 0:a:0? -sn";
            args += " -c:v libx264 -preset veryfast -b:v " + bitrate + " -maxrate " + bitrate + " -bufsize " + bitrate + " -force_key_frames \"expr:gte(t,n_forced*4)\"";
            args += " -vf yadif=deint=interlaced,scale=-2:" + m.Groups[1].Value + " -c:a aac -b:a 128k -ac 2";
            args += " -f hls -hls_time 4 -hls_list_size 0 -hls_segment_filename \"" + tempDirectory + prefix + "-%05d.ts\" \"" + PlaylistFile + "\"";

            string exe = RuntimePlatform.IsWindows() ? SettingsHelper.GetInstance().GetInstallDirectory() + "Other\\ffmpeg.exe" : "ffmpeg";
            Logger.Debug("Starting HLS transcode: \"" + exe + "\" " + args);
            try
            {
                ProcessStartInfo start = new ProcessStartInfo(exe, args);
                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                encoder = Process.Start(start);
            }
            catch (Exception e)
            {
                message = "Unable to start ffmpeg: " + e.Message;
                return false;
            }

            leaseTimer = new Timer(CheckLease, null, 15000, 15000);
            return true;
        }

        private void CheckLease(object state)
        {
            if ((DateTime.UtcNow - lastLease).TotalSeconds > LEASE_SECONDS)
            {
                Logger.Debug("HLS transcode lease expired: " + prefix);
                StopTranscode();
                CleanUpTempFiles();
            }
        }

        public void RenewLease()
        {
            lastLease = DateTime.UtcNow;
        }

        private string GetState()
        {
            if (encoder == null)
                return "stopped";
            if (!encoder.HasExited)
                return "running";
            return encoder.ExitCode == 0 ? "complete" : "failed";
        }

        private int GetSegmentCount()
        {
            if (!Directory.Exists(tempDirectory))
                return 0;
            return Directory.GetFiles(tempDirectory, prefix + "-*.ts").Length;
        }

        public string GetStatus(Dictionary<string, string> parameters)
        {
            if (parameters.ContainsKey("format") && parameters["format"] == "json")
            {
                return "{\"stat\":\"ok\",\"status\":\"" + GetState() + "\",\"segments\":" + GetSegmentCount() + ",\"profile\":\"" + profile + "\"}\r\n";
            }
            string response = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
            response += "<rsp stat=\"ok\">\r\n";
            response += "  <status>" + GetState() + "</status>\r\n";
            response += "  <segments>" + GetSegmentCount() + "</segments>\r\n";
            response += "  <profile>" + profile + "</profile>\r\n";
            response += "</rsp>\r\n";
            return response;
        }

        /// <summary>
        /// The playlist so far with its segments as web temp URLs, or "" when it has no segment
        /// yet (it waits up to two seconds for one).
        /// </summary>
        public string GetM3U8(Dictionary<string, string> parameters)
        {
            for (int i = 0; i < 20 && !File.Exists(PlaylistFile) && GetState() == "running"; i++)
            {
                Thread.Sleep(100);
            }
            if (!File.Exists(PlaylistFile))
                return "";

            string playlist = "";
            try
            {
                using (StreamReader reader = new StreamReader(new FileStream(PlaylistFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Length > 0 && !line.StartsWith("#"))
                            line = WEB_TEMP_URL + line;
                        playlist += line + "\n";
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Unable to read " + PlaylistFile + ": " + e.Message);
                return "";
            }
            return playlist;
        }

        /// <summary>
        /// Adds the recording's audio streams to the audio options (which start with "Default").
        /// </summary>
        public void GetStreamOptions(int timeCode, List<string> audioOptions, List<string> subtitleOptions)
        {
            int index = 1;
            foreach (KeyValuePair<string, string> info in MediaHelper.GetInfo(recording.Filename))
            {
                if (info.Key == "Audio")
                {
                    audioOptions.Add("Audio " + index + " (" + info.Value + ")");
                    index++;
                }
            }
        }

        public void GetTranscodeInfo(List<KeyValuePair<string, string>> info, Dictionary<string, string> parameters)
        {
            info.Add(new KeyValuePair<string, string>("TranscodeProfile", profile));
            info.Add(new KeyValuePair<string, string>("TranscodeStatus", GetState()));
            info.Add(new KeyValuePair<string, string>("TranscodeSegments", GetSegmentCount().ToString()));
        }

        public void StopTranscode()
        {
            if (leaseTimer != null)
            {
                leaseTimer.Dispose();
            }
            try
            {
                if (encoder != null && !encoder.HasExited)
                {
                    encoder.Kill();
                    encoder.WaitForExit(5000);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Unable to stop HLS transcode: " + e.Message);
            }
        }

        public void CleanUpTempFiles()
        {
            if (!Directory.Exists(tempDirectory))
                return;
            foreach (string file in Directory.GetFiles(tempDirectory, prefix + "*"))
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception e)
                {
                    Logger.Error("Unable to delete " + file + ": " + e.Message);
                }
            }
        }
    }
}
