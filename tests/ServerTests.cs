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
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using NorveRix;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The server program (003) started on a free port with the tests' user data, so it shares
    /// their database, as the desktop client does.
    /// </summary>
    public sealed class ServerProcess : IDisposable
    {
        public readonly int Port = StandIn.FreePort();
        private readonly Process process;
        // A video in the first folder of the web sessions' video library.
        public readonly string Video = TestEnvironment.UserData + "server-videos" + Path.DirectorySeparatorChar + "Clip.mp4";
        private readonly XmlElement videos;

        // The settings the server runs with, and their values before, given back when it stops.
        private readonly Dictionary<string, string> before = new Dictionary<string, string>();

        private void Set(string xpath, string value)
        {
            before[xpath] = SettingsHelper.GetInstance().GetSetting(xpath, "");
            SettingsHelper.GetInstance().SetSetting(xpath, value);
        }

        public ServerProcess()
        {
            Set("/Settings/WebServer/Port", Port.ToString());
            Set("/Settings/WebServer/Password", ServerTests.MD5("secret"));
            Set("/Settings/WebServer/LocatorProbeAddress", "127.0.0.1");
            Set("/Settings/Recording/RecordingDirectory", TestEnvironment.UserData);
            Set("/Settings/Recording/LiveTVBufferDirectory", TestEnvironment.UserData);
            Directory.CreateDirectory(Path.GetDirectoryName(Video));
            Process.Start(new ProcessStartInfo("ffmpeg", "-hide_banner -loglevel error -y -f lavfi -i testsrc=size=160x120:rate=25 -t 1 \"" + Video + "\"") { UseShellExecute = false }).WaitForExit();
            XmlNode library = SettingsHelper.GetInstance().GetSettingsNode("/Settings/LibraryDirectories/VideoLibrary");
            videos = library.OwnerDocument.CreateElement("Directory");
            videos.SetAttribute("name", "Server Videos");
            videos.InnerText = Path.GetDirectoryName(Video);
            library.PrependChild(videos);
            SettingsHelper.GetInstance().Save();

            // The server's own output folder (its wwwroot and data), beside this build's configuration.
            string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            string server = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "003_LandaRiaServer", "bin", configuration, "net10.0", "LandaRiaServer"));
            ProcessStartInfo psi = new ProcessStartInfo(server);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.Environment.Remove("LANDARIA_DATADIR");
            // The address the locator reports.
            psi.Environment["HOST_IP"] = "127.0.0.1";
            process = Process.Start(psi);
            StringBuilder output = new StringBuilder();
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            DateTime giveUp = DateTime.Now.AddSeconds(60);
            using (HttpClient client = new HttpClient())
            {
                while (true)
                {
                    try
                    {
                        if (client.GetAsync(Url + "api/GetServerStatus").Result.IsSuccessStatusCode)
                            return;
                    }
                    catch (AggregateException) { }
                    if (process.HasExited || DateTime.Now > giveUp)
                        throw new InvalidOperationException("the server did not start: " + output);
                    Thread.Sleep(250);
                }
            }
        }

        public string Url
        {
            get { return "http://127.0.0.1:" + Port + "/"; }
        }

        public void Dispose()
        {
            process.Kill(true);
            process.WaitForExit();
            videos.ParentNode.RemoveChild(videos);
            foreach (var setting in before)
                SettingsHelper.GetInstance().SetSetting(setting.Key, setting.Value);
            SettingsHelper.GetInstance().Save();
        }
    }

    public class ServerTests : IClassFixture<ServerProcess>
    {
        private readonly ServerProcess server;
        private readonly CookieContainer cookies = new CookieContainer();
        private readonly HttpClient client;

        public ServerTests(ServerProcess server)
        {
            this.server = server;
            client = new HttpClient(new HttpClientHandler { CookieContainer = cookies, AllowAutoRedirect = false });
            client.BaseAddress = new Uri(server.Url);
        }

        public static string MD5(string text)
        {
            return Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLower();
        }

        private string Get(string path, out HttpStatusCode status, out string location)
        {
            HttpResponseMessage response = client.GetAsync(path).Result;
            status = response.StatusCode;
            location = response.Headers.Location == null ? null : response.Headers.Location.ToString();
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// The login page's exchange: the salt from the redirect, then md5(salt:user:md5(password)).
        /// Returns where the server sends the browser.
        /// </summary>
        private string LogIn(string password)
        {
            HttpStatusCode status;
            string location;
            Get("login.html", out status, out location);
            string salt = location.Substring(location.IndexOf("salt=") + 5);
            Get("login.html?hash=" + MD5(salt + ":admin:" + MD5(password)) + "&remember=false", out status, out location);
            Assert.Equal(HttpStatusCode.Redirect, status);
            return location;
        }

        /// <summary>
        /// The session's /activity reply to the query, as the page polls it.
        /// </summary>
        private string Activity(string query)
        {
            return client.GetAsync("activity?format=json&" + query).Result.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// A key as the page sends it, then the frame the page shows after each key (the menu moves
        /// on its next frame); the reply to the key.
        /// </summary>
        private string Press(Keys key)
        {
            string reply = Activity("key=" + (int)key);
            client.GetAsync("activity?frame=1").Result.Dispose();
            return reply;
        }

        [Fact]
        public void PagesSitBehindTheLoginAndAWrongPasswordIsRefused()
        {
            HttpStatusCode status;
            string location;
            Get("index.html", out status, out location);
            Assert.Equal(HttpStatusCode.Redirect, status);
            Assert.StartsWith("login.html?salt=", location);

            Assert.Contains("message=Login%20Failed", LogIn("wrong"));
            Get("settings.html", out status, out location);
            Assert.Equal(HttpStatusCode.Redirect, status);

            Assert.DoesNotContain("login", LogIn("secret"));
            string page = Get("settings.html", out status, out location);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains("setting.devices", page);
            Assert.Equal(HttpStatusCode.OK, client.GetAsync("js/md5.min.js").Result.StatusCode);
        }

        [Fact]
        public void TheServiceAnswersForTheLoggedInSessionOnly()
        {
            HttpStatusCode status;
            string location;
            Assert.Contains("\"stat\":\"failed\"", Get("service?method=channel.list&format=json", out status, out location));

            LogIn("secret");
            string channels = Get("service?method=channel.list&format=json", out status, out location);
            Assert.Contains("\"stat\":\"ok\"", channels);
            Assert.Contains("\"devices\"", Get("service/services?method=system.status&format=json", out status, out location));
        }

        [Fact]
        public void TheLocalApiReportsTheEngine()
        {
            HttpStatusCode status;
            string location;
            string reply = Get("api/GetServerStatus", out status, out location);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains("Status", reply);
        }

        [Fact]
        public void AChannelIconIsServedWhenItsFileExists()
        {
            Channel channel = new Channel { Name = "Icon Channel" };
            channel.SetChannelMapping(1, new ChannelMapping(1, 7, "<tuning><type>IPTV</type></tuning>", 1, ""));
            Channel.SaveAll(new List<Channel> { channel });
            HttpStatusCode status;
            string location;
            Get("icon/" + channel.OID, out status, out location);
            Assert.Equal(HttpStatusCode.NotFound, status);

            string icons = TestEnvironment.UserData + "media" + Path.DirectorySeparatorChar + "channels" + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(icons);
            File.WriteAllBytes(icons + "Icon Channel.png", new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' });
            HttpResponseMessage response = client.GetAsync("icon/" + channel.OID).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(4, response.Content.ReadAsByteArrayAsync().Result.Length);
        }

        [Fact]
        public void ABackupIsImportedOnlyForALoggedInSession()
        {
            Func<string> import = () =>
            {
                MultipartFormDataContent form = new MultipartFormDataContent();
                ByteArrayContent file = new ByteArrayContent(Encoding.UTF8.GetBytes("<recordings></recordings>"));
                file.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/xml");
                form.Add(file, "file", "recording-backup.xml");
                return client.PostAsync("import", form).Result.Content.ReadAsStringAsync().Result;
            };
            Assert.Contains("Not logged in", import());
            LogIn("secret");
            Assert.Contains("No recordings imported", import());
        }

        [Fact]
        public void TheLocatorAnswersALanQuery()
        {
            using (UdpClient udp = new UdpClient())
            {
                udp.Client.ReceiveTimeout = 5000;
                byte[] query = Encoding.ASCII.GetBytes("LandaRia, you listening?");
                udp.Send(query, query.Length, "127.0.0.1", 16891);
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                string answer = Encoding.ASCII.GetString(udp.Receive(ref from));
                Assert.Contains(":" + server.Port + ":", answer);
            }
        }

        [Fact]
        public void AWebSessionGetsTheMenuAndMovesOnAKeyAndAClick()
        {
            LogIn("secret");

            Assert.Contains("\"screen\": \"SlideOut\"", Activity(""));
            byte[] frame = client.GetAsync("activity?frame=1").Result.Content.ReadAsByteArrayAsync().Result;
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, frame.Take(4));

            // Down moves the selection to the TV Guide; a click on it (in percent of the screen) opens it.
            Activity("key=" + (int)Keys.Down);
            Assert.Contains("\"screen\": \"TV Guide\"", Activity("click=10,30"));
        }

        [Fact]
        public void AWebSessionStreamsTheFileItsUiOffersAndTheActivityNeedsALogin()
        {
            Assert.Equal(HttpStatusCode.Unauthorized, client.GetAsync("activity?format=json").Result.StatusCode);

            LogIn("secret");
            Activity("");
            for (int i = 0; i < 6; i++)
                Press(Keys.Down);
            // Videos, then its first folder (when the library has more than one) and the clip in it.
            string reply = "";
            for (int i = 0; i < 3 && !reply.Contains("/stream"); i++)
                reply = Press(Keys.Enter);
            string url = Regex.Match(reply, "\"url\": \"(/stream[^\"]+)\"").Groups[1].Value;

            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(100, 199);
            HttpResponseMessage response = client.SendAsync(request).Result;
            Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
            Assert.Equal(File.ReadAllBytes(server.Video).Skip(100).Take(100), response.Content.ReadAsByteArrayAsync().Result);
            // A file the session was not handed is not served.
            Assert.Equal(HttpStatusCode.NotFound, client.GetAsync(url.Replace("Clip.mp4", "..%2Fconfig.xml")).Result.StatusCode);
        }

        [Fact]
        public void AWebSessionMenuReachesTheDemo2PlugIn()
        {
            LogIn("secret");
            Activity("");
            // Loaded from Plugins/Demo2 beside the server, after Pictures in the menu layout.
            for (int i = 0; i < 9; i++)
                Press(Keys.Down);
            Assert.Contains("\"screen\": \"Demo2\"", Activity("key=" + (int)Keys.Enter));
        }
    }
}
