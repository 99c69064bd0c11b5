using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using NorveRix;
using TalneNia;
using TalneNia.Visible;
using Xunit;
using static Tests.TestEnvironment;

namespace Tests
{
    /// <summary>
    /// 002 Schedule's Main, run in this process: beside an engine it schedules through the engine.
    /// </summary>
    public class ScheduleTests
    {
        static int Schedule(out string output, params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                return (int)Assembly.Load("Schedule").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
                output = writer.ToString();
            }
        }

        [Fact]
        public void ScheduledNowTheRunningEngineRecordsIt()
        {
            string dir = Path.Combine(TestEnvironment.UserData, "schedule-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(dir);
            SettingsHelper.GetInstance().SetSetting("/Settings/Recording/RecordingDirectory", dir + "rec" + Path.DirectorySeparatorChar);
            int port;
            using (UdpClient free = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = ((IPEndPoint)free.Client.LocalEndPoint).Port;
            File.WriteAllText(dir + "playlist.m3u", "#EXTM3U\n" +
                "#EXTINF:-1 tvg-chno=\"1701\",Schedule One\nudp://127.0.0.1:" + port + "\n" +
                "#EXTINF:-1 tvg-chno=\"1702\",Schedule Two\nudp://127.0.0.1:9\n");
            IPTVRecorder recorder = new IPTVRecorder() { M3U = dir + "playlist.m3u", MaxConnections = 1 };
            CaptureSource source = new CaptureSource("IPTV (schedule)", recorder);
            source.Save();
            IChannelScanner scanner = recorder.GetDeviceScanner();
            string reason;
            Assert.True(scanner.StartScan(new Dictionary<string, string>(), out reason), reason);
            List<Channel> channels = scanner.GetScanStatus(out reason);
            recorder.StoreNewChannels(channels);
            Channel.SaveAll(channels);

            Process sender = Process.Start(new ProcessStartInfo("ffmpeg", "-hide_banner -loglevel error -re -f lavfi -i testsrc=size=320x240:rate=25 -f lavfi -i sine " +
                "-c:v mpeg2video -c:a mp2 -f mpegts udp://127.0.0.1:" + port + "?pkt_size=1316") { UseShellExecute = false, RedirectStandardInput = true });
            RecordingService engine = new RecordingService();
            // Schedule registers the engine's proxy as the process's schedule helper: the one
            // before it is put back once the engine is gone.
            IScheduleHelper helper = ScheduleHelperFactory.GetScheduleHelper();
            try
            {
                engine.Startup();
                string output;
                Assert.Equal(0, Schedule(out output, "-channel", "1701", "-start", "now", "-seconds", "8", "-name", "Schedule Test"));
                Assert.Contains("Recording successfully scheduled", output);
                ScheduledRecording recording = ScheduledRecording.LoadAll().Single(r => r.Name == "Schedule Test");
                Assert.True(WaitFor(() => ScheduledRecording.LoadByOID(recording.OID).Status == RecordingStatus.Recording, 5000));

                // The one connection is taken: a second recording at the same time is declined.
                Assert.Equal(-2, Schedule(out output, "-c", "1702", "-start", "now", "-minutes", "5", "-name", "Clash"));
                Assert.Contains("Failed to schedule recording.", output);

                Assert.True(WaitFor(() => ScheduledRecording.LoadByOID(recording.OID).Status != RecordingStatus.Recording, 20000));
                ScheduledRecording done = ScheduledRecording.LoadByOID(recording.OID);
                Assert.Equal(RecordingStatus.Completed, done.Status);
                Assert.True(new FileInfo(done.Filename).Length > 0);
            }
            finally
            {
                engine.Shutdown();
                ScheduleHelperFactory.SetScheduleHelper(helper);
                sender.Kill();
                sender.WaitForExit(2000);
                RemoveSource(source);
            }
        }

        [Fact]
        public void ArgumentsAreCheckedBeforeScheduling()
        {
            Channel channel = new Channel() { Name = "Schedule Rules", Number = 1799 };
            channel.SetChannelMapping(1, new ChannelMapping(1, 5, "<tuning><frequency>474000</frequency></tuning>", 1, ""));
            Channel.SaveAll(new List<Channel> { channel });
            string output;

            Assert.Equal(-5, Schedule(out output));
            Assert.StartsWith("Usage:", output);

            Assert.Equal(-1, Schedule(out output, "-channel", "1798", "-start", "now", "-minutes", "30"));
            Assert.Contains("Unable to find channel 1798.", output);

            // West of UTC too: the unset start is not shifted into a time.
            string zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "America/New_York");
            TimeZoneInfo.ClearCachedData();
            try
            {
                Assert.Equal(-1, Schedule(out output, "-channel", "1799", "-stop", "2030-1-2 10:00"));
                Assert.Contains("Start time was not specified", output);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }

            Assert.Equal(-1, Schedule(out output, "-channel", "1799", "-start", "2030-1-2 10:00", "-name", "No End"));
            Assert.Contains("Either stop time or duration must be specified.", output);

            Assert.Equal(-1, Schedule(out output, "-channel", "1799", "-start", "2030-1-2 10:00", "-stop", "2030-1-2 9:30"));
            Assert.Contains("Stop time must be after start time.", output);

            // A duration given before the start counts from no time at all.
            Assert.Equal(-1, Schedule(out output, "-channel", "1799", "-minutes", "30", "-start", "2030-1-2 10:00"));
            Assert.Contains("Stop time must be after start time.", output);
            Assert.DoesNotContain(ScheduledRecording.LoadAll(), r => r.ChannelOID == channel.OID);
        }
    }
}
