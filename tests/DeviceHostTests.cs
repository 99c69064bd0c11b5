using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;

namespace Tests
{
    /// <summary>
    /// 007 DeviceHostWindows run as a child process over 009's DirectShow stand-in (no devices here).
    /// </summary>
    public class DeviceHostTests
    {
        const string Tuning = "<tuning><type>DVB-T</type><locator><frequency>578000</frequency><bandwidth>8</bandwidth></locator><service_id>1200</service_id></tuning>";

        [Fact]
        public void DiscoverPrintsTheDevicesXml()
        {
            StringBuilder output = new StringBuilder();
            using (Process host = StartHost(output, "-discover"))
            {
                try
                {
                    Assert.True(host.WaitForExit(30000));
                    host.WaitForExit();
                    // Settings print their start-up lines first; the XML follows them.
                    string text = output.ToString();
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(text.Substring(text.IndexOf("<devices>")));
                    Assert.Equal("devices", doc.DocumentElement.Name);
                    Assert.Empty(doc.SelectNodes("/devices/device"));
                }
                finally
                {
                    Kill(host);
                }
            }
        }

        [Fact]
        public void StatusAnswersWithTheDevice()
        {
            int port = FreePort();
            using (Process host = StartHost(null, "-listen:" + port, "-type:DVB-T", "-device:Test Tuner", "-instance:1"))
            {
                try
                {
                    XmlDocument status = new XmlDocument();
                    status.LoadXml(WaitForStatus(port, host));
                    Assert.Equal("Test Tuner:1", status.SelectSingleNode("/Device/@identifier").Value);
                }
                finally
                {
                    Kill(host);
                }
            }
        }

        [Fact]
        public void AStreamThatCannotStartGivesNoHandleItsReasonAndNoStream()
        {
            int port = FreePort();
            using (Process host = StartHost(null, "-listen:" + port, "-type:DVB-T", "-device:Test Tuner", "-instance:1"))
            {
                try
                {
                    WaitForStatus(port, host);
                    XmlDocument reply = new XmlDocument();
                    reply.LoadXml(Request(port, HttpMethod.Post, "/stream/start?target=" + Uri.EscapeDataString("/tmp/none.ts"), Tuning));
                    // No tuner here: the host answers with handle 0 and the graph's reason.
                    Assert.Equal("0", reply.SelectSingleNode("/stream/handle").InnerText);
                    Assert.NotEmpty(reply.SelectSingleNode("/stream/reason").InnerText);
                    // The failed start leaves no stream behind.
                    Assert.DoesNotContain("<Recording", Request(port, HttpMethod.Get, "/status", null));
                }
                finally
                {
                    Kill(host);
                }
            }
        }

        [Fact]
        public void HostEndsWhenItsParentEnds()
        {
            using (Process parent = Process.Start(new ProcessStartInfo("sleep", "60")))
            {
                int port = FreePort();
                using (Process host = StartHost(null, "-listen:" + port, "-type:DVB-T", "-device:Test Tuner", "-parent:" + parent.Id))
                {
                    try
                    {
                        WaitForStatus(port, host);
                        Assert.False(host.HasExited);
                        parent.Kill();
                        Assert.True(host.WaitForExit(20000));
                    }
                    finally
                    {
                        Kill(parent);
                        Kill(host);
                    }
                }
            }
        }

        [Fact]
        public void ShutdownEndsTheHost()
        {
            int port = FreePort();
            using (Process host = StartHost(null, "-listen:" + port, "-type:QAM", "-device:Test Tuner"))
            {
                try
                {
                    WaitForStatus(port, host);
                    // Stop and addpid on a handle that was never started are ignored.
                    Request(port, HttpMethod.Get, "/stream?handle=1&addpid=17,18", null);
                    Request(port, HttpMethod.Get, "/stream/stop?handle=1", null);
                    Request(port, HttpMethod.Get, "/shutdown", null);
                    Assert.True(host.WaitForExit(20000));
                }
                finally
                {
                    Kill(host);
                }
            }
        }

        static Process StartHost(StringBuilder stdout, params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet");
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DeviceHostWindows.dll"));
            foreach (string arg in args)
                psi.ArgumentList.Add(arg);
            string userData = Path.Combine(TestEnvironment.UserData, "devicehost-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(userData);
            psi.Environment["LANDARIA_DATADIR_USERDATA"] = userData;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            Process host = Process.Start(psi);
            host.ErrorDataReceived += (s, e) => { };
            host.BeginErrorReadLine();
            host.OutputDataReceived += (s, e) => { if (stdout != null && e.Data != null) lock (stdout) stdout.AppendLine(e.Data); };
            host.BeginOutputReadLine();
            return host;
        }

        static void Kill(Process process)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(true);
                    process.WaitForExit(10000);
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Polls /status until the host answers (it listens on localhost, reached here on 127.0.0.1).
        /// </summary>
        static string WaitForStatus(int port, Process host)
        {
            DateTime giveUp = DateTime.Now.AddSeconds(30);
            while (true)
            {
                try
                {
                    return Request(port, HttpMethod.Get, "/status", null);
                }
                catch (HttpRequestException)
                {
                    if (host.HasExited || DateTime.Now > giveUp)
                        throw;
                    Thread.Sleep(200);
                }
            }
        }

        static string Request(int port, HttpMethod method, string path, string body)
        {
            using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
            {
                HttpRequestMessage request = new HttpRequestMessage(method, "http://127.0.0.1:" + port + path);
                request.Headers.Host = "localhost:" + port;
                if (body != null)
                    request.Content = new StringContent(body, Encoding.UTF8, "application/xml");
                HttpResponseMessage response = client.Send(request);
                response.EnsureSuccessStatusCode();
                return response.Content.ReadAsStringAsync().Result;
            }
        }
    }
}
