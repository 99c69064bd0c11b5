using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using LandaRia.Players;
using NorveRix;
using TalneNia;
using TalneNia.Extend;
using TalneNia.Visible;
using Xunit;
using static Tests.TestEnvironment;

namespace Tests
{
    /// <summary>
    /// The engine on an IPTV source whose two channels are ffmpeg test streams sent to UDP ports
    /// on this machine (and one film, a VOD stream), listings from an XMLTV file, and a session
    /// logged in with the default PIN.
    /// </summary>
    public class IPTVServer : IDisposable
    {
        public string Dir = Path.Combine(TestEnvironment.UserData, "api-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        public List<Channel> Channels;
        public CaptureSource Source;
        public string Sid;
        private List<Process> senders = new List<Process>();
        private RecordingService engine;

        public IPTVServer()
        {
            Directory.CreateDirectory(Dir);
            SettingsHelper settings = SettingsHelper.GetInstance();
            settings.SetSetting("/Settings/Recording/RecordingDirectory", Dir + "rec" + Path.DirectorySeparatorChar);
            settings.SetSetting("/Settings/Recording/LiveTVBufferDirectory", Dir + "live" + Path.DirectorySeparatorChar);
            // Saved: a config.xml another test wrote is read back over unsaved settings.
            settings.Save();

            int[] ports = { FreeUdpPort(), FreeUdpPort() };
            string m3u = Dir + "playlist.m3u";
            File.WriteAllText(m3u, "#EXTM3U\n" +
                "#EXTINF:-1 tvg-id=\"a.test\" group-title=\"News\",Api One\nudp://127.0.0.1:" + ports[0] + "\n" +
                "#EXTINF:-1 tvg-id=\"b.test\" group-title=\"Sport\",Api Two\nudp://127.0.0.1:" + ports[1] + "\n" +
                "#EXTINF:-1 tvg-logo=\"http://127.0.0.1:9/film.png\" group-title=\"Films\",Api Film\nhttp://127.0.0.1:9/movie/film.mp4\n");
            DateTime now = DateTime.UtcNow;
            DateTime hour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);
            string xmltv = Dir + "guide.xml";
            File.WriteAllText(xmltv, "<?xml version=\"1.0\"?>\n<tv>\n<channel id=\"a.test\"><display-name>Alpha</display-name></channel>\n" +
                "<programme start=\"" + hour.AddHours(2).ToString("yyyyMMddHHmmss") + " +0000\" stop=\"" + hour.AddHours(3).ToString("yyyyMMddHHmmss") +
                " +0000\" channel=\"a.test\"><title>Evening Quiz</title></programme>\n" +
                "<programme start=\"" + hour.ToString("yyyyMMddHHmmss") + " +0000\" stop=\"" + hour.AddHours(1).ToString("yyyyMMddHHmmss") +
                " +0000\" channel=\"a.test\"><title>On Air</title></programme>\n</tv>\n");

            IPTVRecorder recorder = new IPTVRecorder() { M3U = m3u, XMLTV = xmltv, MaxConnections = 2 };
            Source = new CaptureSource("IPTV (api)", recorder);
            Source.Save();
            IPTVScanner scanner = (IPTVScanner)recorder.GetDeviceScanner();
            string reason;
            Assert.True(scanner.StartScan(new Dictionary<string, string>(), out reason), reason);
            Channels = scanner.GetScanStatus(out reason);
            recorder.StoreNewChannels(Channels);
            Channel.SaveAll(Channels);
            EPGManager.GetInstance().SaveChannelListings(new XmltvEPGSource().UpdateEPG(null));

            foreach (int port in ports)
            {
                senders.Add(Process.Start(new ProcessStartInfo("ffmpeg", "-hide_banner -loglevel error -re -f lavfi -i testsrc=size=320x240:rate=25 -f lavfi -i sine " +
                    "-c:v mpeg2video -c:a mp2 -f mpegts udp://127.0.0.1:" + port + "?pkt_size=1316") { UseShellExecute = false, RedirectStandardInput = true }));
            }
            engine = new RecordingService();
            engine.Startup();
            ScheduleHelperFactory.SetScheduleHelper(RecordingServiceProxy.GetServiceInstance());

            Sid = Login();
        }

        /// <summary>
        /// session.initiate, then session.login with the default PIN as the web page hashes it.
        /// </summary>
        public string Login()
        {
            XmlDocument initiate = Xml("method=session.initiate&ver=1.0&device=web");
            string sid = initiate.SelectSingleNode("/rsp/sid").InnerText;
            string pinMD5 = "4a7d1ed414474e4033ac29ccb8653d9b";
            string digest = MD5Hex(":" + pinMD5 + ":" + initiate.SelectSingleNode("/rsp/salt").InnerText);
            Assert.Equal("ok", Xml("method=session.login&sid=" + sid + "&md5=" + digest).SelectSingleNode("/rsp/@stat").Value);
            return sid;
        }

        public void Dispose()
        {
            engine.Shutdown();
            foreach (Process sender in senders)
            {
                try { sender.Kill(); sender.WaitForExit(2000); } catch (Exception) { }
                sender.Dispose();
            }
            RemoveSource(Source);
        }

        private static int FreeUdpPort()
        {
            using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return ((IPEndPoint)client.Client.LocalEndPoint).Port;
        }

        private static string MD5Hex(string text)
        {
            return BitConverter.ToString(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(text))).Replace("-", "").ToLower();
        }

        /// <summary>
        /// The request as the web host passes it from 127.0.0.1, written into output.
        /// </summary>
        public ServiceResponseStream Request(string query, Stream output)
        {
            ServiceResponseStream response = new ServiceResponseStream(output);
            Dictionary<string, string> parameters = PluginFactory.GetInstance().BuildParameters(query, null, "127.0.0.1", "*/*", "localhost:8866", "test", null, null);
            Assert.True(PluginFactory.GetInstance().HandleRequest(parameters, response));
            return response;
        }

        public string Text(string query)
        {
            MemoryStream body = new MemoryStream();
            Request(query, body);
            return Encoding.UTF8.GetString(body.ToArray());
        }

        public XmlDocument Xml(string query)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Text(query));
            return doc;
        }
    }

    public class RequestFamiliesTests : IClassFixture<IPTVServer>
    {
        private IPTVServer server;

        public RequestFamiliesTests(IPTVServer server)
        {
            this.server = server;
        }

        /// <summary>
        /// A client that goes away after enough bytes, or when told to.
        /// </summary>
        private class ClosingStream : MemoryStream
        {
            private int limit;
            public bool Closed;

            public ClosingStream(int limit)
            {
                this.limit = limit;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                if (Closed || Length >= limit)
                    throw new IOException("client closed");
                base.Write(buffer, offset, count);
            }
        }

        [Fact]
        public void ChannelListShowsTheScannedChannelsAndALiveStreamIsSent()
        {
            XmlDocument list = server.Xml("method=channel.list&sid=" + server.Sid);
            Assert.Equal(new[] { "Api One", "Api Two" }, list.SelectNodes("/rsp/channel/name").Cast<XmlNode>().Select(n => n.InnerText).Where(n => n.StartsWith("Api")));
            Assert.Contains("\"name\": \"Api Two\"", server.Text("method=channel.list&format=json&sid=" + server.Sid));

            ClosingStream client = new ClosingStream(200000);
            ServiceResponseStream response = server.Request("method=channel.transcode.initiate&device=iPhone&channel_id=" + server.Channels[0].OID + "&sid=" + server.Sid, client);
            byte[] data = client.ToArray();
            Assert.True("video/MP2T" == response.MimeType, Encoding.UTF8.GetString(data));
            Assert.True(data.Length >= 200000);
            Assert.Equal(0x47, data[0]);
            Assert.Equal(0x47, data[188]);
            // The stream stopped with the client: the source streams nothing.
            Assert.DoesNotContain("<LiveTV", RecordingServiceProxy.GetServiceInstance().GetServerStatus());
        }

        [Fact]
        public void RecordingTheShowWatchedLiveKeepsTheLiveBuffer()
        {
            SettingsHelper.GetInstance().SetSetting("/Settings/Recording/TimeshiftMode", "EPG Based");
            SettingsHelper.GetInstance().Save();
            string sid = server.Login();
            ClosingStream client = new ClosingStream(int.MaxValue);
            Thread watching = new Thread(() => server.Request("method=channel.transcode.initiate&channel_id=" + server.Channels[0].OID + "&sid=" + sid, client));
            watching.Start();
            try
            {
                string buffer = null;
                Assert.True(WaitFor(() => (buffer = ChannelRequestHandler.GetInstance().GetLiveTVFilename(sid)) != null && client.Length > 0, 15000));

                EPGEvent onAir = EPGEvent.GetListingsForTimePeriodForChannel(server.Channels[0], DateTime.UtcNow, DateTime.UtcNow.AddSeconds(1)).Single();
                Assert.Equal("ok", server.Xml("method=recording.save&event_id=" + onAir.OID + "&sid=" + sid).SelectSingleNode("/rsp/@stat").Value);
                ScheduledRecording kept = ScheduledRecording.LoadAll().Single(r => r.EventOID == onAir.OID);
                Assert.Equal(buffer, kept.Filename);
                Assert.Equal(RecordingStatus.Recording, kept.Status);
            }
            finally
            {
                client.Closed = true;
                watching.Join();
                SettingsHelper.GetInstance().SetSetting("/Settings/Recording/TimeshiftMode", "Time Based");
                SettingsHelper.GetInstance().Save();
            }
        }

        [Fact]
        public void AnotherServersChannelIsRecordedUntilTheStreamStops()
        {
            using (ServerProcess other = new ServerProcess())
            {
                string tuning = "<tuning><locator><url>" + other.Url.TrimEnd('/') + "</url><pin>{0}</pin><channel_id>" + server.Channels[0].OID + "</channel_id></locator></tuning>";
                ExtendRecorder recorder = new ExtendRecorder();
                string file = server.Dir + "extend.ts";
                string reason;
                Assert.Equal(0, recorder.StartStream(new ChannelMapping(0, 1, string.Format(tuning, "9999"), 1), file, out reason));
                Assert.Equal("Invalid session", reason);

                Assert.NotEqual(0, recorder.StartStream(new ChannelMapping(0, 1, string.Format(tuning, "0000"), 1), file, out reason));
                Assert.True(WaitFor(() => new FileInfo(file).Length > 200000, 20000));
                recorder.StopStream(0);
                long length = new FileInfo(file).Length;
                Thread.Sleep(1000);
                Assert.Equal(length, new FileInfo(file).Length);
                byte[] data = File.ReadAllBytes(file);
                Assert.Equal(0x47, data[0]);
                Assert.Equal(0x47, data[188]);

                // A fast264 stream for a client that reached the server under another name: the
                // server reads the channel back from itself.
                using (HttpClient client = new HttpClient())
                using (CancellationTokenSource giveUp = new CancellationTokenSource(30000))
                {
                    XmlDocument initiate = new XmlDocument();
                    initiate.LoadXml(client.GetStringAsync(other.Url + "service?method=session.initiate&ver=1.0&device=web").Result);
                    string sid = initiate.SelectSingleNode("/rsp/sid").InnerText;
                    string digest = ServerTests.MD5(":4a7d1ed414474e4033ac29ccb8653d9b:" + initiate.SelectSingleNode("/rsp/salt").InnerText);
                    Assert.Contains("stat=\"ok\"", client.GetStringAsync(other.Url + "service?method=session.login&sid=" + sid + "&md5=" + digest).Result);
                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, other.Url + "service?method=channel.transcode.initiate&profile=fast264&channel_id=" + server.Channels[0].OID + "&sid=" + sid);
                    request.Headers.Host = "192.0.2.1:9";
                    using (HttpResponseMessage response = client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, giveUp.Token).Result)
                    using (Stream body = response.Content.ReadAsStream())
                    {
                        data = new byte[4 * 188];
                        for (int read = 0, n = 1; read < data.Length && n > 0; read += n)
                            n = body.ReadAsync(data, read, data.Length - read, giveUp.Token).Result;
                        // The copy starts where the read-back stream was when it joined.
                        Assert.Contains(Enumerable.Range(0, 188), i => data[i] == 0x47 && data[i + 188] == 0x47 && data[i + 376] == 0x47);
                    }
                }
            }
        }

        [Fact]
        public void RecordingIsScheduledListedAndDeleted()
        {
            EPGEvent quiz = EPGEvent.GetListingsForTimePeriodForChannel(server.Channels[0], DateTime.UtcNow, DateTime.UtcNow.AddHours(4)).Single(e => e.Title == "Evening Quiz");
            Assert.Equal("ok", server.Xml("method=recording.save&event_id=" + quiz.OID + "&sid=" + server.Sid).SelectSingleNode("/rsp/@stat").Value);
            ScheduledRecording scheduled = ScheduledRecording.LoadAll().Single(r => r.EventOID == quiz.OID);
            Assert.Equal(RecordingStatus.Pending, scheduled.Status);

            string listed = server.Text("method=recording.list&format=json&sid=" + server.Sid);
            Assert.Contains("Evening Quiz", listed);

            Assert.Equal("ok", server.Xml("method=recording.delete&recording_id=" + scheduled.OID + "&sid=" + server.Sid).SelectSingleNode("/rsp/@stat").Value);
            Assert.Null(ScheduledRecording.LoadByOID(scheduled.OID));
            Assert.DoesNotContain("Evening Quiz", server.Text("method=recording.list&format=json&sid=" + server.Sid));
        }

        [Fact]
        public void RecordedShowKeepsItsPositionAndTranscodesToHls()
        {
            string clip = server.Dir + "Clip.ts";
            using (Process ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y -f lavfi -i testsrc=duration=12:size=320x240:rate=25 -f lavfi -i sine=duration=12 -c:v mpeg2video -c:a mp2 -f mpegts \"" + clip + "\"") { UseShellExecute = false }))
            {
                ffmpeg.WaitForExit();
            }
            ScheduledRecording recording = new ScheduledRecording { Name = "Clip", ChannelOID = server.Channels[0].OID, ChannelName = server.Channels[0].Name, StartTime = DateTime.UtcNow.AddMinutes(-30),
                EndTime = DateTime.UtcNow.AddMinutes(-29), Filename = clip, Status = RecordingStatus.Completed, CachedEventDetails = "" };
            recording.Save();

            Assert.Equal("ok", server.Xml("method=recording.watched.set&recording_id=" + recording.OID + "&position=7&sid=" + server.Sid).SelectSingleNode("/rsp/@stat").Value);
            Assert.Equal("7", server.Xml("method=recording.watched.get&recording_id=" + recording.OID + "&sid=" + server.Sid).SelectSingleNode("/rsp/position").InnerText);

            // At the bitrate setting.transcode.profile stores for the profile (the server log's ffmpeg line).
            SettingsHelper.GetInstance().SetSetting("//Profile[@name='720p - 2Mbps']/VideoBitrate", "2500");
            Logger.SetLogFileName("logs\\hls.log");
            Assert.Equal("ok", server.Xml("method=recording.transcode.initiate&recording_id=" + recording.OID + "&profile=720p - 2Mbps&sid=" + server.Sid).SelectSingleNode("/rsp/@stat").Value);
            Assert.Contains("-b:v 2500k ", File.ReadAllText(Path.Combine(TestEnvironment.UserData, "logs", "hls.log")));
            Assert.True(WaitFor(() => server.Text("method=recording.transcode.status&format=json&sid=" + server.Sid).Contains("complete"), 60000));
            ServiceResponseStream response;
            MemoryStream body = new MemoryStream();
            response = server.Request("method=recording.transcode.m3u8&sid=" + server.Sid, body);
            Assert.Equal("application/x-mpegURL", response.MimeType);
            string playlist = Encoding.UTF8.GetString(body.ToArray());
            Assert.Contains("#EXT-X-ENDLIST", playlist);
            string[] segments = playlist.Split('\n').Where(line => line.StartsWith("/temp/hls-" + recording.OID + "-")).ToArray();
            Assert.True(segments.Length >= 2);
            string webTemp = Path.Combine(TestEnvironment.UserData, "web", "temp");
            Assert.All(segments, segment => Assert.True(new FileInfo(Path.Combine(webTemp, segment.Substring(6))).Length > 0));
            // Stopped, it removes its playlist and segments.
            Assert.Equal("ok", server.Xml("method=recording.transcode.stop&sid=" + server.Sid).SelectSingleNode("/rsp/@stat").Value);
            Assert.Empty(Directory.GetFiles(webTemp, "hls-" + recording.OID + "-*"));
        }

        [Fact]
        public void SystemStatusListsTheCaptureSources()
        {
            XmlDocument status = server.Xml("method=system.status&sid=" + server.Sid);
            XmlNode device = status.SelectNodes("/rsp/device").Cast<XmlNode>().Single(d => d.SelectSingleNode("name").InnerText == "IPTV (api)");
            Assert.Equal("0", device.SelectSingleNode("recordings").InnerText);
            Assert.True(long.Parse(status.SelectSingleNode("/rsp/free_space").InnerText) > 0);
            Assert.Contains("{\"name\":\"IPTV (api)\",\"recordings\":0,\"live\":0}", server.Text("method=system.status&format=json&sid=" + server.Sid));
        }

        [Fact]
        public void SettingsAreListedAndSavedWithTheSettingsPermissionOnly()
        {
            Assert.Equal(((int)ServiceResponseCode.NotAllowed).ToString(), server.Xml("method=setting.set&key=/Settings/Recording/PostPadding&value=5&sid=" + server.Sid).SelectSingleNode("/rsp/err/@code").Value);

            SettingsHelper.GetInstance().SetSetting("/Settings/WebServer/PinLoginAllowSettings", "true");
            string sid = server.Login();
            SettingsHelper.GetInstance().SetSetting("/Settings/WebServer/PinLoginAllowSettings", "false");

            Assert.Contains("\"LandaRiaVersion\":\"000000\"", server.Text("method=setting.list&format=json&sid=" + sid));
            Assert.Equal("ok", server.Xml("method=setting.set&key=/Settings/Recording/PostPadding&value=5&sid=" + sid).SelectSingleNode("/rsp/@stat").Value);
            Assert.Equal(5, SettingsHelper.GetInstance().GetSetting("/Settings/Recording/PostPadding", 0));
            Assert.Contains("5", server.Text("method=setting.get&key=/Settings/Recording/PostPadding&sid=" + sid));
        }

        [Fact]
        public void VersionComesFromTheUpdateServerAndADonationIsRefused()
        {
            using (StandIn updates = new StandIn("UpdateServer", "9.9.9"))
            {
                SettingsHelper.GetInstance().SetSetting("/Settings/Version/UpdateServer", "http://127.0.0.1:" + updates.Port + "/");
                SettingsHelper.GetInstance().Save();
                string version = server.Text("method=setting.version&format=json&sid=" + server.Sid);
                Assert.True(version.Contains("\"available\": \"9.9.9\""), version);

                string license = SettingsHelper.GetInstance().GetSetting("/Settings/Version/License", "none");
                Assert.Equal("failed", server.Xml("method=setting.donation.register&transaction=T-1&sid=" + server.Sid).SelectSingleNode("/rsp/@stat").Value);
                Assert.Equal(license, SettingsHelper.GetInstance().GetSetting("/Settings/Version/License", "none"));
            }
        }

        [Fact]
        public void VODListShowsTheStreamsThePlaylistOffers()
        {
            VODRequestHandler.GetInstance().UpdateExtras();
            Assert.True(WaitFor(() => server.Text("method=vod.list&sid=" + server.Sid).Contains("<name>Api Film</name>"), 10000));
            XmlNode film = server.Xml("method=vod.list&sid=" + server.Sid).SelectSingleNode("/rsp/vod[name='Api Film']");
            Assert.Equal("Films", film.SelectSingleNode("group").InnerText);
            Assert.Equal("http://127.0.0.1:9/film.png", film.SelectSingleNode("artwork").InnerText);
        }

        [Fact]
        public void OnDemandRecordsTheChosenStreamFromItsURL()
        {
            VODRequestHandler.GetInstance().UpdateExtras();
            Assert.True(WaitFor(() => VOD.LoadAll().Any(v => v.Name == "Api Film"), 10000));
            UIController ui = ClientHostTests.StartClient();
            // The menu's On Demand, its one group (Films), then the group's first stream.
            ClientHostTests.Press(ui, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Enter, Keys.Enter, Keys.Enter);
            Assert.Equal("On Demand", ui.GetActiveScreen());
            ScheduledRecording recording = ScheduledRecording.LoadAll().Single(r => r.Name.EndsWith(" Film"));
            try
            {
                Assert.Equal(VOD.LoadAll().First(v => v.Name == recording.Name).URL, IPTVRecorder.GetURL(Channel.LoadByOID(recording.ChannelOID).Mappings.Single()));
            }
            finally
            {
                // As the screen ends it when playback stops, so the other tests find the source as it was.
                RecordingServiceProxy.GetInstance().CancelRecording(recording);
                RecordingServiceProxy.GetInstance().DeleteRecording(recording);
                Channel.LoadByOID(recording.ChannelOID).Delete();
            }
        }

        [Fact]
        public void TheDesktopKeepsLiveTVAcrossChannelChangesAndAFilmPlayedToItsEndLeavesNoOnDemandRecording()
        {
            string film = server.Dir + "Ending.mp4";
            Process.Start(new ProcessStartInfo("ffmpeg", "-hide_banner -loglevel error -f lavfi -i testsrc=size=320x240:rate=25 -t 2 -vf noise=alls=100:allf=t -c:v mpeg2video \"" + film + "\"") { UseShellExecute = false }).WaitForExit();
            File.AppendAllText(server.Dir + "playlist.m3u", "#EXTINF:-1 group-title=\"Films\",Ending\n" + film + "\n");
            VODRequestHandler.GetInstance().UpdateExtras();
            Assert.True(WaitFor(() => VOD.LoadAll().Any(v => v.Name == "Ending"), 10000));
            Directory.CreateDirectory(server.Dir + "live");
            // A web session: its proxies, like the desktop's mpv ones, cannot switch a live stream
            // to another file. An ended proxy is handed to UIController as the desktop window does.
            UIController ui = ClientHostTests.StartClient();

            // PageUp stops the proxy of the channel left, whose end may still be reported; the
            // mini guide's Watch tunes the first channel again. Each refresh builds the new proxy.
            Assert.True(ui.PlayLiveTV(server.Channels[0]));
            LiveTvPlayer player = (LiveTvPlayer)ui.GetPlayer();
            ui.GetRenderList();
            IPlaybackProxy first = ui.GetPlaybackProxy();
            ClientHostTests.Press(ui, Keys.Prior);
            ui.PlaybackEnded(first);
            Assert.Same(player, ui.GetPlayer());
            Assert.Equal(server.Channels[1].OID, player.GetCurrentChannel().OID);
            ClientHostTests.Press(ui, Keys.M | Keys.Control, Keys.Up, Keys.Enter);
            Assert.Same(player, ui.GetPlayer());
            Assert.Equal(server.Channels[0].OID, player.GetCurrentChannel().OID);
            ui.StopPlayback();

            // The menu's On Demand, Films, the film after "Api Film"; it plays once 256 KiB are in.
            ClientHostTests.Press(ui, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Enter, Keys.Enter, Keys.Down, Keys.Enter);
            ScheduledRecording recording = ScheduledRecording.LoadAll().Single(r => r.Name == "Ending");
            // The window's render timer asks the screen whether to draw, which starts the film.
            Assert.True(WaitFor(() => { ui.NeedsRendering(); return ui.GetPlayer() is VideoPlayer; }, 20000));
            // mpv reaches the end of the file.
            ui.PlaybackEnded(ui.GetPlaybackProxy());
            Assert.Null(ui.GetPlayer());
            Assert.Null(ScheduledRecording.LoadByOID(recording.OID));
            Assert.Null(Channel.LoadByOID(recording.ChannelOID));
        }
    }
}
