using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NorveRix;
using TalneNia;
using TalneNia.Utility;
using TalneNia.Visible;
using Xunit;
using static Tests.TestEnvironment;

namespace Tests
{
    /// <summary>
    /// What follows a recording: thumbnails and timing, the post-processing script, archiving,
    /// resume points, lazy delete, backup export and restore, and the client stream listener.
    /// Recordings are made by the engine from an IPTV source whose channel is an ffmpeg test
    /// stream sent to a UDP port on this machine.
    /// </summary>
    public class AfterRecordingTests : EngineTestBase
    {
        readonly string script = TestEnvironment.UserData + "scripts" + Path.DirectorySeparatorChar + "PostProcessing.sh";

        public override void Dispose()
        {
            base.Dispose();
            File.Delete(script);
            SettingsHelper settings = SettingsHelper.GetInstance();
            settings.SetSetting("/Settings/Recording/ExtractThumbnails", "parallel");
            settings.SetSetting("/Settings/Recording/GenerateTiming", "true");
            settings.SetSetting("/Settings/Recording/AutoTranscode", "none");
            settings.SetSetting("/Settings/Recording/ExtraRecordingDirectories", "none");
        }

        Process Ffmpeg(string args)
        {
            Process p = Process.Start(new ProcessStartInfo("ffmpeg", "-hide_banner -loglevel error " + args) { UseShellExecute = false, RedirectStandardInput = true });
            children.Add(p);
            return p;
        }

        /// <summary>
        /// An IPTV source whose one channel is a live test stream; the engine started on it.
        /// </summary>
        Channel StartEngineWithTestChannel()
        {
            int port;
            using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = ((IPEndPoint)client.Client.LocalEndPoint).Port;
            Ffmpeg("-re -f lavfi -i testsrc=size=320x240:rate=25 -f lavfi -i sine -c:v mpeg2video -g 25 -c:a mp2 -f mpegts udp://127.0.0.1:" + port + "?pkt_size=1316");
            string m3u = dir + "playlist.m3u";
            File.WriteAllText(m3u, "#EXTM3U\n#EXTINF:-1 tvg-id=\"t.test\",After Test\nudp://127.0.0.1:" + port + "\n");
            IPTVRecorder recorder = new IPTVRecorder() { M3U = m3u, MaxConnections = 2 };
            CaptureSource source = new CaptureSource("IPTV (after)", recorder);
            source.Save();
            sources.Add(source);
            IPTVScanner scanner = (IPTVScanner)recorder.GetDeviceScanner();
            string reason;
            Assert.True(scanner.StartScan(new Dictionary<string, string>(), out reason), reason);
            List<Channel> channels = scanner.GetScanStatus(out reason);
            recorder.StoreNewChannels(channels);
            Channel.SaveAll(channels);
            StartEngine();
            return Channel.LoadForCaptureSource(source.OID).Single();
        }

        ScheduledRecording Record(Channel channel, string name, int seconds)
        {
            DateTime start = DateTime.UtcNow;
            ScheduledRecording recording = ScheduleHelperFactory.GetScheduleHelper().ScheduleRecording(name, channel.OID, start, start.AddSeconds(seconds), 0, 0, RecordingQuality.Default);
            Assert.NotNull(recording);
            Assert.True(WaitFor(() => ScheduledRecording.LoadByOID(recording.OID).Status == RecordingStatus.Completed, (seconds + 15) * 1000));
            return ScheduledRecording.LoadByOID(recording.OID);
        }

        /// <summary>
        /// A finished test recording of the given length, made by ffmpeg, stored as Completed.
        /// </summary>
        ScheduledRecording MakeRecording(string name, int seconds)
        {
            string file = dir + "rec" + Path.DirectorySeparatorChar + name + Path.DirectorySeparatorChar + name + "_2026-01-01_20000000.ts";
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            Assert.True(Ffmpeg("-f lavfi -i testsrc=size=320x240:rate=25:duration=" + seconds + " -f lavfi -i sine=duration=" + seconds + " -c:v mpeg2video -c:a mp2 -f mpegts \"" + file + "\"").WaitForExit(60000));
            ScheduledRecording recording = new ScheduledRecording() { Name = name, Filename = file, Status = RecordingStatus.Completed, StartTime = DateTime.UtcNow.AddSeconds(-seconds), EndTime = DateTime.UtcNow, Size = new FileInfo(file).Length };
            recording.Save();
            return recording;
        }

        void WriteScript(string body)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(script));
            File.WriteAllText(script, "#!/bin/sh\n" + body + "\n");
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        [Fact]
        public void ThumbnailsAndTimingAreMadeWhileTheEngineRecords()
        {
            SettingsHelper.GetInstance().SetSetting("/Settings/Recording/ExtractThumbnails", "parallel");
            Channel channel = StartEngineWithTestChannel();
            ScheduledRecording done = Record(channel, "Parallel Show", 15);

            // The extractors follow the file until it has not grown for 30 seconds.
            string thumbnails = Path.ChangeExtension(done.Filename, "thumbnails");
            Assert.True(WaitFor(() => File.Exists(thumbnails) && new FileInfo(thumbnails).Length > 0, 40000));
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(thumbnails).Take(2));
            TimingHelper timing = null;
            Assert.True(WaitFor(() => (timing = TimingHelper.GetTimingHelper(done.Filename)) != null && timing.GetDuration() > 4, 40000));
            ulong offset = timing.GetOffset(3);
            Assert.True(offset > 0 && (long)offset < done.Size);
            using (FileStream file = File.OpenRead(done.Filename))
            {
                file.Seek((long)offset, SeekOrigin.Begin);
                Assert.Equal(0x47, file.ReadByte());
            }
        }

        [Fact]
        public void AfterTheEngineRecordsTheUserScriptRunsWithItsPath()
        {
            SettingsHelper.GetInstance().SetSetting("/Settings/Recording/ExtractThumbnails", "none");
            string args = dir + "script-args.txt";
            WriteScript("echo \"$@\" > '" + args + ".part'\nmv '" + args + ".part' '" + args + "'");
            Channel channel = StartEngineWithTestChannel();
            ScheduledRecording done = Record(channel, "Post Show", 10);

            Assert.True(WaitFor(() => File.Exists(args), 10000));
            Assert.Equal(done.Filename + " " + channel.FormattedNumber + " " + done.OID + " " + done.CaptureSourceOID + " Post Show", File.ReadAllText(args).Trim());
        }

        [Fact]
        public void PostExtractionMakesTimingAndThumbnailsBeforeTheScript()
        {
            SettingsHelper.GetInstance().SetSetting("/Settings/Recording/ExtractThumbnails", "post");
            string args = dir + "script-args.txt";
            WriteScript("ls \"${1%.ts}\".* > '" + args + ".part'\nmv '" + args + ".part' '" + args + "'");
            ScheduledRecording recording = MakeRecording("Post Show", 12);
            // A file not written for a minute is taken as complete, not followed.
            File.SetLastWriteTimeUtc(recording.Filename, DateTime.UtcNow.AddMinutes(-1));

            PostProcessing.Start(recording);

            Assert.True(WaitFor(() => File.Exists(args), 15000));
            string[] beside = File.ReadAllLines(args);
            Assert.Contains(Path.ChangeExtension(recording.Filename, "timing"), beside);
            Assert.Contains(Path.ChangeExtension(recording.Filename, "thumbnails"), beside);
            Assert.InRange(TimingHelper.GetTimingHelper(recording.Filename).GetDuration(), 9, 12);
            Assert.InRange(ThumbnailCache.GetInstance(Path.ChangeExtension(recording.Filename, "thumbnails")).GetFrameCount(), 1, 2);
        }

        [Fact]
        public void AutoTranscodeWithoutAScriptTurnsTheRecordingIntoAnMp4()
        {
            SettingsHelper.GetInstance().SetSetting("/Settings/Recording/ExtractThumbnails", "post");
            SettingsHelper.GetInstance().SetSetting("/Settings/Recording/AutoTranscode", "360p (.mp4)");
            ScheduledRecording recording = MakeRecording("Transcode Show", 4);
            string ts = recording.Filename;

            PostProcessing.Start(recording);

            string mp4 = Path.ChangeExtension(ts, "mp4");
            Assert.True(WaitFor(() => ScheduledRecording.LoadByOID(recording.OID).Filename == mp4, 30000));
            Assert.False(File.Exists(ts));
            Assert.InRange(MediaHelper.GetDuration(mp4), 3.0, 5.0);
            // The timing index is not made for a transcoded recording; thumbnails are.
            Assert.True(WaitFor(() => File.Exists(Path.ChangeExtension(mp4, "thumbnails")), 10000));
            Assert.False(File.Exists(Path.ChangeExtension(mp4, "timing")));
        }

        [Fact]
        public void TerminatedPostProcessingStopsItsChildAndRunsNoFurtherStep()
        {
            SettingsHelper.GetInstance().SetSetting("/Settings/Recording/ExtractThumbnails", "post");
            SettingsHelper.GetInstance().SetSetting("/Settings/Recording/GenerateTiming", "false");
            string ran = dir + "script-ran";
            WriteScript("touch '" + ran + "'");
            // Just written, the file is followed for 30 seconds after its last growth.
            ScheduledRecording recording = MakeRecording("Stopped Show", 2);
            PostProcessing.Start(recording);
            Thread.Sleep(2000);

            PostProcessing.TerminateProcessing(recording.Filename);

            // A thread left running would start the script a second after its child ended.
            Thread.Sleep(4000);
            Assert.False(File.Exists(ran));
        }

        [Fact]
        public void ArchivingMovesTheFilesSharingTheRecordingsStem()
        {
            string archive = dir + "archive";
            SettingsHelper.GetInstance().SetSetting("/Settings/Recording/ExtraRecordingDirectories", "Archive~" + archive);
            ScheduledRecording recording = MakeRecording("Archive Show", 2);
            using (Process p = TimingExtractor.StartTimingExtraction(recording.Filename, true))
                Assert.True(p.WaitForExit(30000));
            File.WriteAllBytes(Path.ChangeExtension(recording.Filename, "thumbnails"), new byte[10]);

            StartEngine();
            RecordingServiceProxy.GetServiceInstance().ArchiveRecording(recording, "Archive");
            Assert.True(WaitFor(() => !ArchivingService.GetInstance().CurrentlyArchiving(), 5000));

            string moved = Path.Combine(archive, "Archive Show", Path.GetFileName(recording.Filename));
            Assert.Equal(moved, ScheduledRecording.LoadByOID(recording.OID).Filename);
            Assert.NotNull(TimingHelper.GetTimingHelper(moved));
            Assert.True(File.Exists(Path.ChangeExtension(moved, "thumbnails")));
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(recording.Filename)));
        }

        [Fact]
        public void AStoredPositionIsReadBackAndCleared()
        {
            string file = dir + "rec" + Path.DirectorySeparatorChar + "Film.ts";
            PlaybackPositionHelper.StorePlaybackPosition(file, 1234, 5400, true);
            PlaybackPositionHelper.StorePlaybackPosition(file, 1500, 5400, true);

            int duration;
            Assert.Equal(1500, PlaybackPositionHelper.GetPlaybackPosition(file, out duration));
            Assert.Equal(5400, duration);
            Assert.True(PlaybackPositionHelper.GetLastPlaybackDate(file) > DateTime.Now.AddMinutes(-1));
            PlaybackPositionHelper.RefreshPlaybackPositionCache();
            Assert.Equal(1500, PlaybackPositionHelper.GetCachedPlaybackPosition("elsewhere/Film.ts", out duration));
            Assert.Contains("Film.ts", PlaybackPositionHelper.GetRecentPartWatchedPlaybackPositions().Values);

            PlaybackPositionHelper.DeletePlaybackPosition(file);
            Assert.Equal(0, PlaybackPositionHelper.GetPlaybackPosition(file, out duration));
            Assert.Equal(DateTime.MinValue, PlaybackPositionHelper.GetLastPlaybackDate(file));
        }

        [Fact]
        public void ARecordingThatCannotBeDeletedYetGoesLater()
        {
            ScheduledRecording recording = MakeRecording("Busy Show", 1);
            string folder = Path.GetDirectoryName(recording.Filename);
            File.WriteAllBytes(Path.ChangeExtension(recording.Filename, "thumbnails"), new byte[] { 0xFF, 0xD8 });
            // An immutable folder refuses the delete, as Windows does for a file being played.
            using (Process chattr = Process.Start("chattr", "+i \"" + folder + "\""))
            {
                chattr.WaitForExit();
                Assert.Equal(0, chattr.ExitCode);
            }
            try
            {
                StartEngine();
                RecordingServiceProxy.GetServiceInstance().DeleteRecording(recording);
                Assert.Null(ScheduledRecording.LoadByOID(recording.OID));
                Assert.True(File.Exists(recording.Filename));
            }
            finally
            {
                Process.Start("chattr", "-i \"" + folder + "\"").WaitForExit();
            }
            Assert.True(WaitFor(() => Directory.GetFiles(folder).Length == 0, 15000));
        }

        [Fact]
        public void AnExportedBackupRestoresItsRecordingsAndRecurringRecordings()
        {
            ScheduledRecording recording = MakeRecording("Backup Show", 1);
            recording.CachedEventDetails = new EPGEvent() { Title = "Backup Show", Subtitle = "Part One", Description = "Kept." }.ToString();
            recording.Save();
            RecurringRecording rule = new RecurringRecording() { Name = "Backup Rule", MatchRules = "<Rules><ChannelName>Backup Channel</ChannelName><Title>Backup Show</Title></Rules>" };
            rule.Save();

            ExportImport.ExportRecordings();
            string recordings = File.ReadAllText(TestEnvironment.UserData + "recording-backup.xml");
            string recurrings = File.ReadAllText(TestEnvironment.UserData + "recurring-backup.xml");
            Assert.Contains("<partial>", recordings);

            recording.Delete();
            rule.Delete();
            Assert.Equal("One recording imported.", ExportImport.ImportRecordings(recordings));
            Assert.Equal("One recording imported.", ExportImport.ImportRecordings(recurrings));
            ScheduledRecording restored = ScheduledRecording.LoadCompleted().Single(r => r.Filename == recording.Filename);
            Assert.Equal("Backup Show", restored.Name);
            Assert.Equal(recording.Size, restored.Size);
            Assert.Equal("Part One", EPGEvent.Parse(restored.CachedEventDetails).Subtitle);
            Assert.Single(RecurringRecording.LoadAll(), r => r.Name == "Backup Rule" && r.MatchRules.Contains("<Title>Backup Show</Title>"));
            // A second import finds the recording already there.
            Assert.Equal("No recordings imported.", ExportImport.ImportRecordings(recordings));
            // Without <name> the name is the file's, less its extension; a file with none imports too.
            File.WriteAllText(dir + "Show.ts", "");
            File.WriteAllText(dir + "NoExt", "");
            string rest = "</filename><channel>C</channel><startTime>2026-01-01T20:00:00Z</startTime><endTime>2026-01-01T21:00:00Z</endTime></recording>";
            Assert.Equal("2 recordings imported.", ExportImport.ImportRecordings("<recordings><recording><filename>" + dir + "Show.ts" + rest + "<recording><filename>" + dir + "NoExt" + rest + "</recordings>"));
            Assert.Equal("Show", ScheduledRecording.LoadCompleted().Single(r => r.Filename == dir + "Show.ts").Name);
        }

        static string Request(int port, string request)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                NetworkStream stream = client.GetStream();
                byte[] bytes = Encoding.ASCII.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        [Fact]
        public void AClientsTranscodedLiveStreamFailsWithTheTranscodersReason()
        {
            Channel channel = StartEngineWithTestChannel();
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Thread accept = new Thread(() =>
            {
                for (int i = 0; i < 2; i++)
                    new ClientConnectionHandler(listener.AcceptSocket());
            });
            accept.Start();
            try
            {
                Assert.StartsWith("HTTP/1.1 404 Not Found", Request(port, "GET /live?channel=No%20Such HTTP/1.1\r\n\r\n"));
                string response = Request(port, "GET /live?channel=" + Uri.EscapeDataString(channel.Name) + "&resolution=640x360 HTTP/1.1\r\nRange: bytes=0-\r\n\r\n");
                Assert.StartsWith("HTTP/1.1 503 Service Unavailable", response);
                Assert.Contains("DirectShow filter", response);
                // The live stream the transcoder was to read is stopped.
                Assert.True(WaitFor(() => !RecordingServiceProxy.GetServiceInstance().GetServerStatus().Contains("<LiveTV"), 5000));
            }
            finally
            {
                accept.Join(5000);
                listener.Stop();
            }
        }
    }
}
