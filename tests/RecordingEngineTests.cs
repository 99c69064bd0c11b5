using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Data.Sqlite;
using NorveRix;
using TalneNia;
using TalneNia.Visible;
using Xunit;
using static Tests.TestEnvironment;

namespace Tests
{
    /// <summary>
    /// The engine as the server runs it: an IPTV capture source reading an M3U whose channels
    /// are ffmpeg test streams sent to UDP ports on this machine, listings from an XMLTV file.
    /// </summary>
    public class RecordingEngineTests : EngineTestBase
    {
        readonly int[] ports = { FreeUdpPort(), FreeUdpPort() };
        readonly string timeout = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/LiveStreamTimeout", "60");

        public RecordingEngineTests()
        {
            Set("/Settings/Recording/LiveStreamTimeout", "3");
        }

        public override void Dispose()
        {
            base.Dispose();
            // The engines of the classes after this one hold their streams as long as configured.
            Set("/Settings/Recording/LiveStreamTimeout", timeout);
        }

        static int FreeUdpPort()
        {
            using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return ((IPEndPoint)client.Client.LocalEndPoint).Port;
        }

        /// <summary>
        /// A live test stream (MPEG-2 video, MP2 audio in a transport stream) sent to the port.
        /// </summary>
        void Send(int port)
        {
            ProcessStartInfo psi = new ProcessStartInfo("ffmpeg", "-hide_banner -loglevel error -re -f lavfi -i testsrc=size=320x240:rate=25 -f lavfi -i sine " +
                "-c:v mpeg2video -c:a mp2 -f mpegts udp://127.0.0.1:" + port + "?pkt_size=1316") { UseShellExecute = false, RedirectStandardInput = true };
            children.Add(Process.Start(psi));
        }

        static string XmltvTime(DateTime utc)
        {
            return utc.ToString("yyyyMMddHHmmss") + " +0000";
        }

        /// <summary>
        /// Two channels (tvg-ids a.test and b.test) on the two ports and one film, and an XMLTV
        /// file with the programmes given as (channel id, title, start offset minutes, length).
        /// </summary>
        string[] WritePlaylist(string tag, params (string id, string title, int start, int length)[] programmes)
        {
            string m3u = dir + "playlist.m3u";
            File.WriteAllText(m3u, "#EXTM3U\n" +
                "#EXTINF:-1 tvg-id=\"a.test\" tvg-logo=\"http://127.0.0.1:9/a.png\" group-title=\"News\"," + tag + " One\n" +
                "udp://127.0.0.1:" + ports[0] + "\n" +
                "#EXTINF:-1 tvg-id=\"b.test\" group-title=\"Sport\"," + tag + " Two\n" +
                "udp://127.0.0.1:" + ports[1] + "\n" +
                "#EXTINF:-1 group-title=\"Films\",A Film\n" +
                "http://127.0.0.1:9/movie/film.mp4\n");
            DateTime now = DateTime.UtcNow;
            DateTime baseTime = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, DateTimeKind.Utc);
            string xml = "<?xml version=\"1.0\"?>\n<tv>\n" +
                "<channel id=\"a.test\"><display-name>Alpha</display-name></channel>\n" +
                "<channel id=\"b.test\"><display-name>Beta</display-name></channel>\n";
            foreach (var p in programmes)
            {
                xml += "<programme start=\"" + XmltvTime(baseTime.AddMinutes(p.start)) + "\" stop=\"" + XmltvTime(baseTime.AddMinutes(p.start + p.length)) +
                    "\" channel=\"" + p.id + "\"><title>" + p.title + "</title><episode-num system=\"xmltv_ns\">0.4.</episode-num><new /></programme>\n";
            }
            string xmltv = dir + "guide.xml";
            File.WriteAllText(xmltv, xml + "</tv>\n");
            return new string[] { m3u, xmltv };
        }

        /// <summary>
        /// Adds an IPTV capture source for the playlist, scans it and saves its channels, as the
        /// settings pages do; returns them in playlist order.
        /// </summary>
        List<Channel> AddSource(string m3u, string xmltv, int connections, out CaptureSource source, out IPTVScanner scanner)
        {
            IPTVRecorder recorder = new IPTVRecorder() { M3U = m3u, XMLTV = xmltv, MaxConnections = connections };
            source = new CaptureSource("IPTV (test)", recorder);
            source.Save();
            sources.Add(source);
            scanner = (IPTVScanner)recorder.GetDeviceScanner();
            string reason;
            Assert.True(scanner.StartScan(new Dictionary<string, string>(), out reason), reason);
            List<Channel> channels = scanner.GetScanStatus(out reason);
            recorder.StoreNewChannels(channels);
            Channel.SaveAll(channels);
            return channels;
        }

        static void LoadGuide()
        {
            EPGManager.GetInstance().SaveChannelListings(new XmltvEPGSource().UpdateEPG(null));
        }

        [Fact]
        public void ScanningAnM3UCreatesItsChannelsAndTheXmltvGuideFillsTheirListings()
        {
            string[] files = WritePlaylist("Scan", ("a.test", "Morning News", 10, 30), ("a.test", "Weather", 40, 5), ("b.test", "Football", 10, 90));
            CaptureSource source;
            IPTVScanner scanner;
            List<Channel> channels = AddSource(files[0], files[1], 2, out source, out scanner);

            Assert.Equal(new[] { "Scan One", "Scan Two" }, channels.Select(c => c.Name));
            Assert.Single(scanner.GetVODStreams());
            Assert.Equal("Films", scanner.GetVODStreams()[0].GroupName);
            Channel one = Channel.LoadForCaptureSource(source.OID).Single(c => c.Name == "Scan One");
            Assert.Equal("udp://127.0.0.1:" + ports[0], IPTVRecorder.GetURL(one.GetChannelMapping(source.OID)));
            Assert.Equal("XMLTV", one.EPGSource);
            Assert.Contains("<mapping_id>a.test</mapping_id>", one.EPGMapping);
            Assert.Contains("News", channels[0].Groups);

            LoadGuide();
            List<EPGEvent> listings = EPGEvent.GetListingsForTimePeriodForChannel(one, DateTime.UtcNow, DateTime.UtcNow.AddHours(2));
            Assert.Equal(new[] { "Morning News", "Weather" }, listings.Select(e => e.Title));
            Assert.Equal(1, listings[0].Season);
            Assert.Equal(5, listings[0].Episode);
            Assert.True(listings[0].FirstRun);
        }

        [Fact]
        public void AOneOffRecordingStartingNowWritesAPlayableFileAndEndsRecorded()
        {
            Set("/Settings/Recording/UseSeasonEpisodeNamingIfPossible", "true");
            string[] files = WritePlaylist("OneOff");
            CaptureSource source;
            IPTVScanner scanner;
            Channel channel = AddSource(files[0], "", 1, out source, out scanner)[0];
            Send(ports[0]);
            StartEngine();

            DateTime start = DateTime.UtcNow;
            ScheduledRecording recording = ScheduleHelperFactory.GetScheduleHelper().ScheduleRecording("Test Card", channel.OID, start, start.AddSeconds(8), 0, 0, RecordingQuality.Default);
            Assert.NotNull(recording);
            Assert.True(WaitFor(() => ScheduledRecording.LoadByOID(recording.OID).Status == RecordingStatus.Recording, 5000));
            Assert.Contains("<Recording handle=", RecordingServiceProxy.GetServiceInstance().GetServerStatus());
            Assert.True(WaitFor(() => ScheduledRecording.LoadByOID(recording.OID).Status != RecordingStatus.Recording, 20000));

            ScheduledRecording done = ScheduledRecording.LoadByOID(recording.OID);
            Assert.Equal(RecordingStatus.Completed, done.Status);
            Assert.StartsWith(dir + "rec" + Path.DirectorySeparatorChar + "Test Card" + Path.DirectorySeparatorChar + "Test Card_", done.Filename);
            Assert.EndsWith(".ts", done.Filename);
            Assert.Equal(new FileInfo(done.Filename).Length, done.Size);
            Assert.InRange(MediaHelper.GetDuration(done.Filename), 4.0, 12.0);
            Assert.True(RecordingServiceProxy.GetServiceInstance().GetLastRecordingListChangeTime() > start);
        }

        [Fact]
        public void ARecurringRuleOnATitleSchedulesEveryShowingOnItsChannel()
        {
            string[] files = WritePlaylist("Rule", ("a.test", "Quiz Night", 60, 30), ("a.test", "Other", 90, 30), ("a.test", "Quiz Night", 1500, 30),
                ("a.test", "Quiz Night", 2940, 30), ("b.test", "Quiz Night", 60, 30));
            CaptureSource source;
            IPTVScanner scanner;
            List<Channel> channels = AddSource(files[0], files[1], 2, out source, out scanner);
            LoadGuide();
            StartEngine();

            EPGEvent first = EPGEvent.GetListingsForTimePeriodForChannel(channels[0], DateTime.UtcNow, DateTime.UtcNow.AddHours(2)).First(e => e.Title == "Quiz Night");
            ScheduledRecording recording = ScheduleHelperFactory.GetScheduleHelper().ScheduleRecording(first, false, 0, 0, DayMask.Everyday, 0, RecordingQuality.High, false, null);

            Assert.NotNull(recording);
            List<ScheduledRecording> scheduled = ScheduledRecording.LoadAllForRecurrenceOID(recording.RecurrenceOID);
            Assert.Equal(3, scheduled.Count);
            Assert.All(scheduled, r => Assert.Equal(channels[0].OID, r.ChannelOID));
            Assert.All(scheduled, r => Assert.Equal(RecordingStatus.Pending, r.Status));
            Assert.Equal(new[] { 0, 1440, 2880 }, scheduled.Select(r => (int)Math.Round((r.StartTime - scheduled[0].StartTime).TotalMinutes)));

            // Updating again adds nothing; cancelling the rule removes what it scheduled.
            RecordingServiceProxy.GetServiceInstance().UpdateAllRecurringRecordings();
            Assert.Equal(3, ScheduledRecording.LoadAllForRecurrenceOID(recording.RecurrenceOID).Count);
            ScheduleHelperFactory.GetScheduleHelper().CancelRecurring(RecurringRecording.LoadByOID(recording.RecurrenceOID));
            Assert.Empty(ScheduledRecording.LoadAllForRecurrenceOID(recording.RecurrenceOID));
        }

        [Fact]
        public void WithOneConnectionTwoOverlappingRecordingsGiveOneConflict()
        {
            string[] files = WritePlaylist("Clash");
            CaptureSource source;
            IPTVScanner scanner;
            List<Channel> channels = AddSource(files[0], "", 1, out source, out scanner);
            StartEngine();
            IScheduleHelper helper = ScheduleHelperFactory.GetScheduleHelper();
            DateTime start = DateTime.UtcNow.AddHours(1);

            ScheduledRecording first = helper.ScheduleRecording("First", channels[0].OID, start, start.AddHours(1), 0, 0, RecordingQuality.Default);
            Assert.Equal(RecordingStatus.Pending, first.Status);
            Assert.Null(helper.ScheduleRecording("Second", channels[1].OID, start.AddMinutes(30), start.AddMinutes(90), 0, 0, RecordingQuality.Default));
            Dictionary<string, List<ScheduledRecording>> conflicts = helper.GetConflicts(channels[1].OID, start.AddMinutes(30), start.AddMinutes(90));
            Assert.Equal("First", conflicts[source.Name].Single().Name);
            // Later on the same channel shares the connection, and after the first there is room.
            Assert.Empty(helper.GetConflicts(channels[0].OID, start.AddMinutes(30), start.AddMinutes(90)));
            Assert.Empty(helper.GetConflicts(channels[1].OID, start.AddHours(1), start.AddHours(2)));

            // One stored without asking (as a recurring rule does) is marked, and freed when the first goes.
            ScheduledRecording second = new ScheduledRecording() { Name = "Second", ChannelOID = channels[1].OID, StartTime = start.AddMinutes(30), EndTime = start.AddMinutes(90) };
            second.Save();
            helper.ReloadSchedule();
            Assert.Equal(RecordingStatus.Conflict, ScheduledRecording.LoadByOID(second.OID).Status);
            helper.CancelRecording(first);
            Assert.Null(ScheduledRecording.LoadByOID(first.OID));
            Assert.Equal(RecordingStatus.Pending, ScheduledRecording.LoadByOID(second.OID).Status);
            helper.CancelRecording(ScheduledRecording.LoadByOID(second.OID));
        }

        [Fact]
        public void AnExtrasSourceCountsItsConnectionsNotItsRecordingsAgainstItsLimit()
        {
            ExtrasRecorder recorder = new ExtrasRecorder() { MaxConnections = 2 };
            ChannelMapping a = new ChannelMapping(0, 1, "<tuning><locator><command>sleep</command><args>2</args></locator></tuning>", 0);
            ChannelMapping b = new ChannelMapping(0, 2, "<tuning><locator><command>sleep</command><args>3</args></locator></tuning>", 0);
            Channel channelB = new Channel();
            channelB.SetChannelMapping(0, b);
            string reason;
            try
            {
                // Two recordings of one channel share a connection, so a second channel still gets one.
                Assert.NotEqual(0, recorder.StartStream(a, dir + "a1.ts", out reason));
                Assert.NotEqual(0, recorder.StartStream(a, dir + "a2.ts", out reason));
                Assert.True(recorder.IsLiveTVPossibleNow(channelB, 0));
                Assert.True(recorder.StartStream(b, dir + "b.ts", out reason) != 0, reason);
            }
            finally
            {
                recorder.StopAllStreams();
            }
        }

        [Fact]
        public void ALiveStreamGrowsItsTimeshiftFileWhileRenewedAndStops()
        {
            string[] files = WritePlaylist("Live");
            CaptureSource source;
            IPTVScanner scanner;
            Channel channel = AddSource(files[0], "", 1, out source, out scanner)[0];
            Send(ports[0]);
            StartEngine();
            RecordingServiceProxy proxy = RecordingServiceProxy.GetServiceInstance();

            ChannelMapping mapping;
            string reason;
            int handle = proxy.StartStream(channel.OID, "LIVE&live-test.ts", 0, out mapping, out reason);
            Assert.True(handle != 0, reason);
            Assert.Equal(source.OID, handle >> 16);
            Assert.Equal(source.OID, mapping.captureSourceOID);
            string buffer = dir + "live" + Path.DirectorySeparatorChar + "live-test.ts";
            Assert.Contains("<LiveTV handle=\"" + handle.ToString("X") + "\">", proxy.GetServerStatus());

            // Renewed every second, it outlives the 3 second lease, and once ffmpeg has read the
            // stream's start the file keeps growing.
            List<long> sizes = new List<long>();
            for (int i = 0; i < 12; i++)
            {
                Thread.Sleep(1000);
                Assert.True(proxy.RenewStream(handle));
                sizes.Add(File.Exists(buffer) ? new FileInfo(buffer).Length : 0);
            }
            Assert.True(sizes[11] > sizes[8] && sizes[8] > 0, "timeshift file sizes: " + String.Join(", ", sizes));

            // Kept as a recording, then not renewed: it is stopped and the recording ends.
            int kept = proxy.KeepCurrentStreamFile(handle);
            Assert.True(WaitFor(() => !proxy.GetServerStatus().Contains("<LiveTV"), 8000));
            Assert.False(proxy.RenewStream(handle));
            ScheduledRecording keptRecording = ScheduledRecording.LoadByOID(kept);
            Assert.Equal(RecordingStatus.Completed, keptRecording.Status);
            Assert.Equal(buffer, keptRecording.Filename);
            Assert.True(File.Exists(buffer) && keptRecording.Size > 0);

            // Stopped by its client, its buffer is removed when asked.
            int second = proxy.StartStream(channel.OID, "LIVE&live-test2.ts", 0, out mapping, out reason);
            Assert.True(second != 0, reason);
            Assert.True(File.Exists(dir + "live" + Path.DirectorySeparatorChar + "live-test2.ts"));
            proxy.StopStream(second);
            Assert.False(proxy.RenewStream(second));
            string other = dir + "live" + Path.DirectorySeparatorChar + "live-test20.ts";
            File.WriteAllBytes(other, new byte[188]);
            proxy.CleanTempFilesForHandle(second);
            Assert.False(File.Exists(dir + "live" + Path.DirectorySeparatorChar + "live-test2.ts"));
            Assert.True(File.Exists(other));
        }
        static string SqlOnUserDatabase(string sql)
        {
            DatabaseHelper.GetInstance();
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + TestEnvironment.UserData + "ixdelia.db3"))
            {
                conn.Open();
                SqliteCommand cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                object result = cmd.ExecuteScalar();
                return result == null ? null : result.ToString();
            }
        }

        [Fact]
        public void AnOlderInstallGetsTheTablesColumnsAndSettingsOfThisVersion()
        {
            SqlOnUserDatabase("drop table EPG_GENRE; drop index SCHEDULED_RECORDING_FILENAME; drop table EXTRA_RECORDER; create table EXTRA_RECORDER (capture_source_oid INTEGER PRIMARY KEY)");
            SettingsHelper settings = SettingsHelper.GetInstance();
            System.Xml.XmlNode recording = settings.GetBackingDocument().SelectSingleNode("/Settings/Recording");
            recording.RemoveChild(recording.SelectSingleNode("LiveStreamTimeout"));
            settings.SetSetting("/Settings/Version/CurrentVersion", "0.0.0-old");
            settings.Save();

            Assert.True(UpdateManager.CheckForRequiredUpgrade());
            UpdateManager.DoDatabaseUpdates();

            Assert.Equal("1", SqlOnUserDatabase("select count(*) from sqlite_master where name in ('EPG_GENRE')"));
            Assert.Equal("1", SqlOnUserDatabase("select count(*) from sqlite_master where name='SCHEDULED_RECORDING_FILENAME'"));
            SqlOnUserDatabase("insert into EXTRA_RECORDER (capture_source_oid) values (-5)");
            Assert.Equal("1", SqlOnUserDatabase("select max_connections from EXTRA_RECORDER where capture_source_oid=-5 and device_identifier=''"));
            SqlOnUserDatabase("delete from EXTRA_RECORDER where capture_source_oid=-5");
            Assert.Equal("60", settings.GetBackingDocument().SelectSingleNode("/Settings/Recording/LiveStreamTimeout").InnerText);
            Assert.False(UpdateManager.CheckForRequiredUpgrade());
        }

        [Fact]
        public void ARecurringRecordingKeepingOneDeletesTheOlderWhenTheNextIsRecorded()
        {
            string[] files = WritePlaylist("Keep");
            CaptureSource source;
            IPTVScanner scanner;
            Channel channel = AddSource(files[0], "", 1, out source, out scanner)[0];
            Send(ports[0]);
            StartEngine();

            RecurringRecording recurring = new RecurringRecording() { Name = "Daily Card", Keep = 1 };
            recurring.Channel = channel;
            recurring.Save();
            string oldFile = dir + "old.ts";
            File.WriteAllBytes(oldFile, new byte[188]);
            ScheduledRecording old = new ScheduledRecording() { Name = "Daily Card", ChannelOID = channel.OID, RecurrenceOID = recurring.OID, Filename = oldFile,
                Status = RecordingStatus.Completed, StartTime = DateTime.UtcNow.AddDays(-1), EndTime = DateTime.UtcNow.AddDays(-1).AddMinutes(30) };
            old.Save();

            EPGEvent now = new EPGEvent() { ChannelOID = channel.OID, Title = "Daily Card", StartTime = DateTime.UtcNow, EndTime = DateTime.UtcNow.AddSeconds(8) };
            ScheduledRecording next = RecordingServiceProxy.GetServiceInstance().ScheduleRecording(now, recurring);
            Assert.True(WaitFor(() => ScheduledRecording.LoadByOID(next.OID).Status == RecordingStatus.Completed, 20000));
            // The older goes as the newer ends.
            Assert.True(WaitFor(() => ScheduledRecording.LoadByOID(old.OID) == null && !File.Exists(oldFile), 2000));
            Assert.True(File.Exists(ScheduledRecording.LoadByOID(next.OID).Filename));
        }

        [Fact]
        public void ARecordingOfAChannelSendingNothingFailsWithAReason()
        {
            string[] files = WritePlaylist("Silent");
            CaptureSource source;
            IPTVScanner scanner;
            Channel channel = AddSource(files[0], "", 1, out source, out scanner)[1];
            StartEngine();

            DateTime start = DateTime.UtcNow;
            ScheduledRecording recording = ScheduleHelperFactory.GetScheduleHelper().ScheduleRecording("Nothing", channel.OID, start, start.AddSeconds(3), 0, 0, RecordingQuality.Default);
            Assert.True(WaitFor(() => ScheduledRecording.LoadByOID(recording.OID).Status == RecordingStatus.Failed, 15000));
            Assert.Equal("No data received", ScheduledRecording.LoadByOID(recording.OID).FailureReason);
        }
    }
}
