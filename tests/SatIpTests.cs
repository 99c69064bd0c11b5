using System;
using System.Collections.Generic;
using System.Linq;
using TalneNia.Shim;
using TalneNia.Writer;
using Xunit;
using static Tests.TestEnvironment;

namespace Tests
{
    /// <summary>
    /// The RTSP input source (RTSPHelper underneath) against stubs/SatIpServer; TunerRecorderTests
    /// records a tuned service through it.
    /// </summary>
    public class SatIpTests
    {
        /// <summary>
        /// Keeps the PIDs an input source writes.
        /// </summary>
        class Collector : ITSWriter
        {
            public readonly HashSet<int> Pids = new HashSet<int>();

            public void Write(byte[] data, int offset, int length)
            {
                lock (this)
                {
                    for (int i = offset; i + 188 <= offset + length; i += 188)
                    {
                        Assert.Equal(0x47, data[i]);
                        Pids.Add(((data[i + 1] & 0x1F) << 8) | data[i + 2]);
                    }
                }
            }

            public void RollTo(string filename) { }

            public void Close() { }

            public bool Has(int pid)
            {
                lock (this)
                    return Pids.Contains(pid);
            }
        }

        [Fact]
        public void RtspSourceReceivesTheAddedPids()
        {
            using (StandIn server = new StandIn("SatIpServer", "11954:h:4164:Test One"))
            {
                InputSourceRTSP source = new InputSourceRTSP("rtsp://127.0.0.1:" + server.Port + "/?src=1&freq=11954&pol=h&msys=dvbs&sr=27500&pids=0,17");
                Collector collector = new Collector();
                int handle = source.StartStream(collector);
                try
                {
                    Assert.True(WaitFor(() => collector.Has(0) && collector.Has(0x11), 20000));
                    Assert.Equal(new[] { 0, 0x11 }, collector.Pids.OrderBy(p => p));

                    // ffmpeg puts the PMT on 0x1000 and the video on 0x100.
                    source.AddPids(new[] { 0x1000, 0x100 });
                    // The PMT comes less often than the video: wait for both.
                    Assert.True(WaitFor(() => collector.Has(0x1000) && collector.Has(0x100), 20000));
                    Assert.False(collector.Has(0x101));
                }
                finally
                {
                    source.StopStream(handle);
                    source.Shutdown();
                }
            }
        }
    }
}
