/*
 * Checks the stream input sources, the live sink with RollingFile, MediaInfoWrapper and
 * ProcessHelper end to end on files under the tests' user data. MakePackets builds numbered
 * transport packets, so any loss, duplicate or reordering shows up in a byte compare. Each source
 * test starts a stream into a new file, feeds it from a growing file, a UDP socket or a local
 * HttpListener, waits on the length in the sink's map and reads the file back through RollingFile.
 * The live sink test rolls segments by time, and the last two tests run ffmpeg and a shell script
 * as outside processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NorveRix;
using TalneNia.Shim;
using TalneNia.Utility;
using TalneNia.Writer;
using Xunit;

namespace Tests
{
    public class StreamIOTests
    {
        /// <summary>
        /// Transport packets on PID 0x100 whose payload carries the packet's index.
        /// </summary>
        static byte[] MakePackets(int count, int first = 0)
        {
            // Each 188-byte packet starts with the 0x47 sync byte and 0x41 0x00 for PID 0x100 with
            // the payload start flag, then payload only with the index's low four bits as
            // continuity counter; bytes 4 to 7 hold the index in the machine's byte order, so
            // packet 17 has counter 1.
            byte[] data = new byte[count * 188];
            for (int i = 0; i < count; i++)
            {
                int o = i * 188;
                data[o] = 0x47;
                data[o + 1] = 0x41;
                data[o + 2] = 0x00;
                data[o + 3] = (byte)(0x10 | ((first + i) & 0x0F));
                BitConverter.GetBytes(first + i).CopyTo(data, o + 4);
            }
            return data;
        }

        static string NewFile(string name)
        {
            // Each file gets its own new folder, so segments a sink adds beside it stay apart
            // between tests.
            string dir = Path.Combine(TestEnvironment.UserData, "streamio-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        static void WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Returns quietly on timeout; the assertions that follow report the failure.
            while (!condition() && watch.ElapsedMilliseconds < milliseconds)
                Thread.Sleep(20);
        }

        /// <summary>
        /// The byte count a sink has taken in, from the map it publishes beside its file.
        /// </summary>
        static long StreamLength(string file)
        {
            // Gives zero until the map exists and has a document, so WaitFor can poll before the
            // sink has written anything.
            using (FileMapHelper map = FileMapHelper.GetMapHelper(file))
            {
                System.Xml.XmlDocument doc = map == null ? null : map.GetMappingDoc();
                return doc == null ? 0 : long.Parse(doc.SelectSingleNode("/map/stream_length").InnerText);
            }
        }

        /// <summary>
        /// Reads a finished stream back through RollingFile.
        /// </summary>
        static byte[] ReadThroughRollingFile(string file)
        {
            using (RollingFile reader = RollingFile.Open(file))
            {
                // The sink must have marked the stream finished before it is read back.
                Assert.True(reader.IsComplete());
                byte[] all = new byte[reader.Length];
                int total = 0;
                while (total < all.Length)
                {
                    // Reads at most 18800 bytes, 100 packets, per call and stops if a read returns
                    // nothing, leaving the rest zero so the compare fails.
                    int n = reader.Read(all, total, Math.Min(18800, all.Length - total));
                    if (n <= 0) break;
                    total += n;
                }
                return all;
            }
        }

        static int FreePort(bool udp)
        {
            if (udp)
            {
                // For UDP the port is taken from a socket bound to port 0 and closed again.
                using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                    return ((IPEndPoint)client.Client.LocalEndPoint).Port;
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void FileSourceTailsAGrowingFileIntoTheSink()
        {
            string input = NewFile("input.ts");
            string output = NewFile("output.ts");
            byte[] sent = MakePackets(600);
            // Whole 18800-byte blocks are passed on while another byte lies behind them.
            int expected = (sent.Length - 1) / 18800 * 18800;
            // FileShare.ReadWrite lets the source open and tail the file while this writer still
            // holds it.
            using (FileStream writer = new FileStream(input, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                InputSourceFile source = new InputSourceFile("file://" + input);
                // Started before any data exists, so the source has to pick up bytes appended
                // later; a nonzero handle means the stream started.
                int handle = source.StartStream(output);
                Assert.NotEqual(0, handle);
                writer.Write(sent, 0, sent.Length);
                writer.Flush();
                WaitFor(() => StreamLength(output) >= expected);
                source.StopStream(handle);
                source.Shutdown();
            }
            // Stopping the stream removes the map file, and the output holds exactly the blocks
            // passed on.
            Assert.False(File.Exists(output + ".map"));
            Assert.Equal(sent.Take(expected).ToArray(), ReadThroughRollingFile(output));
        }

        [Fact]
        public void UdpSourceWritesTheDatagramsItReceives()
        {
            int port = FreePort(true);
            string output = NewFile("udp.ts");
            InputSourceUDP source = new InputSourceUDP("udp://127.0.0.1:" + port);
            int handle = source.StartStream(output);
            byte[] sent = MakePackets(700);
            using (UdpClient sender = new UdpClient())
            {
                // Sent as 100 datagrams of 7 packets, 1316 bytes each, with a 5 ms pause before
                // every tenth so the receiver keeps up.
                for (int i = 0; i < sent.Length; i += 7 * 188)
                {
                    sender.Send(sent.Skip(i).Take(7 * 188).ToArray(), Math.Min(7 * 188, sent.Length - i), new IPEndPoint(IPAddress.Loopback, port));
                    if (i % (70 * 188) == 0) Thread.Sleep(5);
                }
            }
            WaitFor(() => StreamLength(output) >= sent.Length);
            source.StopStream(handle);
            source.Shutdown();
            // All 700 packets are expected back in order.
            Assert.Equal(sent, ReadThroughRollingFile(output));
        }

        /// <summary>
        /// Answers the first request with a transport stream: a few null packets first, so the
        /// headers go out, then the body once go is set. The next request (a source reconnecting
        /// once the stream ended) sets reconnected and gets a 404.
        /// </summary>
        static HttpListener Serve(int port, string contentType, byte[] body, ManualResetEvent go, ManualResetEvent reconnected)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    HttpListenerContext context = listener.GetContext();
                    context.Response.ContentType = contentType;
                    // Ten packets made null by setting PID 0x1FFF in bytes 1 and 2, so the
                    // response is under way before the body is held back.
                    byte[] nulls = MakePackets(10);
                    for (int i = 0; i < nulls.Length; i += 188)
                    {
                        nulls[i + 1] = 0x1F;
                        nulls[i + 2] = 0xFF;
                    }
                    context.Response.OutputStream.Write(nulls, 0, nulls.Length);
                    context.Response.OutputStream.Flush();
                    // The body waits until the test sets go, at most ten seconds, so it arrives
                    // after the source has registered its sink.
                    go.WaitOne(10000);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                    // The second request is the source reconnecting after the response closed; it
                    // is recorded and refused.
                    context = listener.GetContext();
                    reconnected.Set();
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        [Fact]
        public void HttpSourceWritesTheBodyItReceives()
        {
            int port = FreePort(false);
            string output = NewFile("http.ts");
            byte[] sent = MakePackets(900);
            ManualResetEvent go = new ManualResetEvent(false);
            ManualResetEvent reconnected = new ManualResetEvent(false);
            HttpListener listener = Serve(port, "video/mp2t", sent, go, reconnected);
            try
            {
                InputSourceHTTP source = new InputSourceHTTP("http://127.0.0.1:" + port + "/live.ts");
                int handle = source.StartStream(output);
                Assert.NotEqual(0, handle);
                // Released only after StartStream has returned, so every body packet reaches the
                // sink.
                go.Set();

                // The source reconnects once it has read the whole answer.
                Assert.True(reconnected.WaitOne(10000));
                source.StopStream(handle);
                // Only null packets that came before the sink was registered may be missing.
                byte[] written = ReadThroughRollingFile(output);
                // The file may start with whole null packets sent before the sink existed, so its
                // length is the body plus a multiple of 188; the body must be its tail and each
                // leading packet must carry PID 0x1FFF.
                Assert.True(written.Length >= sent.Length && (written.Length - sent.Length) % 188 == 0);
                Assert.Equal(sent, written.Skip(written.Length - sent.Length).ToArray());
                for (int i = 0; i < written.Length - sent.Length; i += 188)
                    Assert.Equal(0x1FFF, ((written[i + 1] & 0x1F) << 8) | written[i + 2]);
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void HttpSourceRefusesAnAnswerThatIsNotATransportStream()
        {
            int port = FreePort(false);
            string output = NewFile("page.ts");
            // go is already set, so the HTML response goes out at once.
            HttpListener listener = Serve(port, "text/html", MakePackets(1), new ManualResetEvent(true), new ManualResetEvent(false));
            try
            {
                InputSourceHTTP source = new InputSourceHTTP("http://127.0.0.1:" + port + "/index.html");
                // A text/html answer is refused: StartStream returns 0 and no output file is
                // created.
                Assert.Equal(0, source.StartStream(output));
                Assert.False(File.Exists(output));
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void LiveSinkRollsIntoSegmentsThatRollingFileReadsInOrderAndDeletes()
        {
            string file = NewFile("live.ts");
            // The override is read when the sink is built and removed in finally right after, so
            // other tests see the usual value.
            SettingsHelper.GetInstance().SetOverride("/Settings/General/SlipSeconds", "3");
            OutputSink sink;
            try
            {
                // A third of the slip window: a new segment every second.
                sink = new OutputSink("LIVE&" + file);
            }
            finally
            {
                SettingsHelper.GetInstance().RemoveOverride("/Settings/General/SlipSeconds");
            }
            MemoryStream sent = new MemoryStream();
            // Eight chunks of 50 numbered packets, 450 ms apart, about 3.6 seconds, long enough at
            // one segment a second to leave at least live.ts, live-1.ts and live-2.ts.
            for (int i = 0; i < 8; i++)
            {
                byte[] chunk = MakePackets(50, i * 50);
                sink.Write(chunk, 0, chunk.Length);
                sent.Write(chunk, 0, chunk.Length);
                Thread.Sleep(450);
            }
            string[] segments = { file, Path.Combine(Path.GetDirectoryName(file), "live-1.ts"), Path.Combine(Path.GetDirectoryName(file), "live-2.ts") };
            Assert.All(segments, s => Assert.True(File.Exists(s), s));

            // Opened while the sink still writes: the reader follows the segments in order and
            // returns all 400 packets, yet reports the stream as not complete.
            RollingFile reader = RollingFile.Open(file);
            byte[] read = new byte[sent.Length];
            int total = 0;
            while (total < read.Length)
            {
                int n = reader.Read(read, total, Math.Min(18800, read.Length - total));
                if (n <= 0) break;
                total += n;
            }
            Assert.Equal(sent.ToArray(), read);
            Assert.False(reader.IsComplete());

            // The reader learns from the map that the writer has finished, and removes the
            // segments once it closes.
            sink.Close();
            Assert.True(reader.IsComplete());
            reader.Close();
            // Closing the reader after the sink finished removes each segment checked above.
            Assert.All(segments, s => Assert.False(File.Exists(s), s));
        }

        [Fact]
        public void MediaInfoListsTheAudioTrackOfAStream()
        {
            string file = NewFile("clip.ts");
            // ffmpeg builds a three-second 320x240 MPEG-2 video with a 440 Hz two-channel MP2
            // track tagged deu; logging only errors keeps stderr short for the failure message.
            ProcessStartInfo psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, UseShellExecute = false };
            foreach (string a in new[] {
                "-hide_banner", "-loglevel", "error", "-y",
                "-f", "lavfi", "-i", "testsrc=size=320x240:rate=25:duration=3",
                "-f", "lavfi", "-i", "sine=frequency=440:duration=3",
                "-c:v", "mpeg2video", "-c:a", "mp2", "-ac", "2", "-metadata:s:a:0", "language=deu",
                "-f", "mpegts", file })
                psi.ArgumentList.Add(a);
            using (Process p = Process.Start(psi))
            {
                // stderr is read to the end before WaitForExit, so ffmpeg does not block on a full
                // pipe.
                string err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, "ffmpeg failed: " + err);
            }

            MediaInfoWrapper info = new MediaInfoWrapper(file);
            MediaInfoAudioStream audio = Assert.Single(info.AudioStreams);
            // The three-letter code deu is reported as German.
            Assert.Equal("German", audio.Language);
            Assert.Equal("MPEG Audio", audio.CodecName);
            Assert.Equal(2, audio.Channels);
            Assert.Equal(257, audio.Id);
            Assert.Equal("MPEG Audio", info.AudioCodec);
            Assert.Equal("320x240", info.VideoResolution);
            // Duration is checked loosely around the three seconds generated.
            Assert.InRange(info.Duration, 2.5, 3.5);
        }

        [Fact]
        public void ScriptGetsArgumentsWithQuotesAsPostProcessingWritesThem()
        {
            // The space in the name checks that the script path is passed whole.
            string script = NewFile("post process.sh");
            string result = script + ".out";
            // The script writes its first three arguments joined by | into a file named after
            // itself plus .out, which is result.
            File.WriteAllText(script, "#!/bin/sh\nprintf '%s|%s|%s' \"$1\" \"$2\" \"$3\" > \"$0.out\"\n");
            // Made executable for the owner so it can be started directly through its #! line.
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            // Outside Windows PostProcessing writes a single quote as '\''.
            using (Process p = ProcessHelper.Start(script, "\"/rec/Bob'\\''s show.ts\" 101 \"It'\\''s on\""))
            {
                Assert.True(p.WaitForExit(10000));
            }
            // Each '\'' has become a plain single quote and the quoted spaces stayed inside their
            // arguments, giving exactly three arguments.
            Assert.Equal("/rec/Bob's show.ts|101|It's on", File.ReadAllText(result));
        }
    }
}
