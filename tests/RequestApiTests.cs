using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using NorveRix;
using TalneNia;
using TalneNia.Extend;
using TalneNia.Utility;
using Xunit;

namespace Tests
{
    /// <summary>
    /// /service requests through PluginFactory, as the web host passes them.
    /// </summary>
    public class ServiceSessionTests
    {
        private const string DefaultPinMD5 = "4a7d1ed414474e4033ac29ccb8653d9b";

        private static string Request(string query, string clientIP, out ServiceResponseStream response)
        {
            MemoryStream body = new MemoryStream();
            response = new ServiceResponseStream(body);
            Dictionary<string, string> parameters = PluginFactory.GetInstance().BuildParameters(query, null, clientIP, "*/*", "localhost:8866", "test", null, null);
            Assert.True(PluginFactory.GetInstance().HandleRequest(parameters, response));
            return Encoding.UTF8.GetString(body.ToArray());
        }

        private static XmlDocument RequestXml(string query, string clientIP)
        {
            ServiceResponseStream response;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Request(query, clientIP, out response));
            Assert.StartsWith("text/xml", response.MimeType);
            return doc;
        }

        private static string MD5Hex(string text)
        {
            return BitConverter.ToString(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(text))).Replace("-", "").ToLower();
        }

        // session.initiate, then session.login with MD5(":" + MD5(pin) + ":" + salt) as the clients send it.
        private static XmlDocument Login(string clientIP, string pinMD5, out string sid)
        {
            XmlDocument initiate = RequestXml("method=session.initiate&ver=1.0&device=web", clientIP);
            sid = initiate.SelectSingleNode("/rsp/sid").InnerText;
            string salt = initiate.SelectSingleNode("/rsp/salt").InnerText;
            return RequestXml("method=session.login&sid=" + sid + "&md5=" + MD5Hex(":" + pinMD5 + ":" + salt), clientIP);
        }

        [Fact]
        public void LoginWithTheDefaultPinOpensTheSession()
        {
            string sid;
            XmlDocument login = Login("127.0.0.1", DefaultPinMD5, out sid);
            Assert.Equal("ok", login.SelectSingleNode("/rsp/@stat").Value);
            Assert.Equal(sid, login.SelectSingleNode("/rsp/sid").InnerText);
            Assert.Equal("true", login.SelectSingleNode("/rsp/allow_watch").InnerText);
            Assert.Equal("false", login.SelectSingleNode("/rsp/allow_settings").InnerText);

            Assert.Equal("ok", RequestXml("method=session.valid&sid=" + sid, "127.0.0.1").SelectSingleNode("/rsp/@stat").Value);
            ServiceResponseStream response;
            string permissions = Request("method=session.permissions&format=json&sid=" + sid, "127.0.0.1", out response);
            Assert.StartsWith("application/json", response.MimeType);
            Assert.Contains("\"allow_schedule\":true", permissions);
        }

        [Fact]
        public void WrongPinIsRefusedAndTheSessionStaysClosed()
        {
            string sid;
            XmlDocument login = Login("127.0.0.1", MD5Hex("1234"), out sid);
            Assert.Equal("failed", login.SelectSingleNode("/rsp/@stat").Value);
            Assert.Equal("Login Failed", login.SelectSingleNode("/rsp/err/@msg").Value);
            Assert.Equal("failed", RequestXml("method=session.valid&sid=" + sid, "127.0.0.1").SelectSingleNode("/rsp/@stat").Value);
        }

        [Fact]
        public void RemoteLoginWithTheDefaultPinIsRefused()
        {
            string sid;
            Assert.Equal("failed", Login("203.0.113.7", DefaultPinMD5, out sid).SelectSingleNode("/rsp/@stat").Value);
        }

        [Fact]
        public void SessionIsInvalidFromAnotherAddressOrWhenUnknown()
        {
            string sid;
            Assert.Equal("ok", Login("192.168.7.10", DefaultPinMD5, out sid).SelectSingleNode("/rsp/@stat").Value);
            Assert.Equal("ok", RequestXml("method=session.valid&sid=" + sid, "192.168.7.10").SelectSingleNode("/rsp/@stat").Value);

            XmlDocument moved = RequestXml("method=session.valid&sid=" + sid, "192.168.7.11");
            Assert.Equal(((int)ServiceResponseCode.InvalidSession).ToString(), moved.SelectSingleNode("/rsp/err/@code").Value);

            ServiceResponseStream response;
            Assert.Contains("\"stat\":\"failed\"", Request("method=session.permissions&sid=0123456789abcdef&format=json", "127.0.0.1", out response));
        }

        [Fact]
        public void TempSessionServesInProcessRequests()
        {
            Dictionary<string, string> request = new Dictionary<string, string> { { "sid", SecurityHelper.GetInstance().CreateTempSession() }, { "format", "json" } };
            Assert.Contains("\"stat\":\"ok\"", new SessionRequestHandler().ValidSession(request));
        }

        [Fact]
        public void UnknownMethodFamilyIsNotAnswered()
        {
            ServiceResponseStream response = new ServiceResponseStream(new MemoryStream());
            Dictionary<string, string> parameters = PluginFactory.GetInstance().BuildParameters("method=nosuch.list", null, "127.0.0.1", null, null, null, null, null);
            Assert.False(PluginFactory.GetInstance().HandleRequest(parameters, response));
            Assert.False(response.Started);
        }
    }

    /// <summary>
    /// A 25 second MPEG-2 clip with audio, made with ffmpeg, finished 10 minutes ago.
    /// </summary>
    public class RecordedClip : IDisposable
    {
        public string Folder = Path.Combine(Path.GetTempPath(), "landaria-rec-" + Guid.NewGuid().ToString("N"));
        public string Clip;

        public RecordedClip()
        {
            Directory.CreateDirectory(Folder);
            Clip = Path.Combine(Folder, "Show_2026-01-01.ts");
            ProcessStartInfo start = new ProcessStartInfo("ffmpeg", "-v error -y -f lavfi -i testsrc=duration=25:size=320x240:rate=25 -f lavfi -i sine=duration=25 -c:v mpeg2video -c:a mp2 -f mpegts \"" + Clip + "\"") { UseShellExecute = false };
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
            File.SetLastWriteTimeUtc(Clip, DateTime.UtcNow.AddMinutes(-10));
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }

    public class RecordingMediaTests : IClassFixture<RecordedClip>
    {
        private RecordedClip media;

        public RecordingMediaTests(RecordedClip media)
        {
            this.media = media;
        }

        [Fact]
        public void UnknownProfileIsRefused()
        {
            ScheduledRecording recording = new ScheduledRecording { OID = 43, Filename = media.Clip };
            string message;
            Assert.False(new TranscoderHLS(recording, new Dictionary<string, string> { { "profile", "best" } }).InitiateTranscode(out message));
            Assert.Contains("best", message);
        }

        [Fact]
        public void ThumbnailsAreReadableByTheCache()
        {
            using (Process process = ThumbnailExtractor.StartThumbnailExtraction(media.Clip))
            {
                Assert.True(process.WaitForExit(60000));
            }
            ThumbnailCache cache = ThumbnailCache.GetInstance(Path.ChangeExtension(media.Clip, "thumbnails"));
            Assert.Equal(3, cache.GetFrameCount());
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, cache.GetThumbnailForTime(21).Take(2));
            Assert.Null(cache.GetThumbnailForTime(30));
        }

        [Fact]
        public void TimingIndexSeeksToTransportPackets()
        {
            using (Process process = TimingExtractor.StartTimingExtraction(media.Clip, true))
            {
                Assert.True(process.WaitForExit(60000));
                process.WaitForExit();
            }
            TimingHelper timing = TimingHelper.GetTimingHelper(media.Clip);
            Assert.NotNull(timing);
            Assert.InRange(timing.GetDuration(), 20, 25);

            ulong at5 = timing.GetOffset(5);
            ulong at15 = timing.GetOffset(15);
            Assert.True(at15 > at5 && at5 > 0);
            long length = new FileInfo(media.Clip).Length;
            Assert.InRange((long)at15, length / 2, length * 3 / 4);
            using (FileStream file = File.OpenRead(media.Clip))
            {
                file.Seek((long)at15, SeekOrigin.Begin);
                Assert.Equal(0x47, file.ReadByte());
            }
        }
    }
}
