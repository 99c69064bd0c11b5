/*
 * Runs the RTSP input source against a local SatIpServer started through StandIn and checks the
 * transport stream it writes. Collector is the writer the source feeds: it splits each write into
 * 188-byte packets, records every PID and passes the packets on to a TSProcessor, so the tests can
 * ask for the SDT and its service names. One test tunes a listed frequency and adds PIDs while
 * streaming. The other tunes a frequency the server does not list and expects no lock and no data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using TalneNia.Shim;
using TalneNia.TS;
using TalneNia.Writer;
using Xunit;
using static Tests.TestEnvironment;

namespace Tests
{
    /// <summary>
    /// The RTSP input source (RTSPHelper underneath) against stubs/SatIpServer.
    /// </summary>
    public class SatIpTests
    {
        /// <summary>
        /// Keeps what an input source writes: the PIDs seen, and all packets through a TSProcessor.
        /// </summary>
        class Collector : ITSWriter
        {
            /// <summary>
            /// Written on the source's thread and read by the test, so both sides lock the
            /// Collector.
            /// </summary>
            public readonly HashSet<int> Pids = new HashSet<int>();
            public readonly TSProcessor Processor = new TSProcessor();

            public void Write(byte[] data, int offset, int length)
            {
                lock (this)
                {
                    // Only whole packets are taken. A 1316-byte write gives seven, and a trailing
                    // partial packet is skipped.
                    for (int i = offset; i + 188 <= offset + length; i += 188)
                    {
                        Assert.Equal(0x47, data[i]);
                        // The 13-bit PID is the low five bits of the second byte followed by all
                        // of the third: bytes 0x40 0x11 give 0x11.
                        Pids.Add(((data[i + 1] & 0x1F) << 8) | data[i + 2]);
                        Processor.AddData(data, i, 188);
                    }
                }
            }

            /// <summary>
            /// Nothing to roll or close; packets stay in memory.
            /// </summary>
            public void RollTo(string filename) { }

            public void Close() { }

            public bool Has(int pid)
            {
                lock (this)
                    return Pids.Contains(pid);
            }
        }

        [Fact]
        public void RtspSourceReceivesTheTunedServiceAndTheAddedPids()
        {
            using (StandIn server = new StandIn("SatIpServer", "11954:h:4164:Test One", "12051:v:4165:Test Two"))
            {
                // freq=11954&pol=h matches the first entry, and pids=0,17 asks for PIDs 0 and 0x11
                // only.
                InputSourceRTSP source = new InputSourceRTSP("rtsp://127.0.0.1:" + server.Port + "/?src=1&freq=11954&pol=h&msys=dvbs&sr=27500&pids=0,17");
                Collector collector = new Collector();
                int handle = source.StartStream(collector);
                try
                {
                    Assert.True(WaitFor(() => collector.Has(0x11) && collector.Processor.HasSDT(), 20000));
                    // Exactly those two PIDs arrived before any were added.
                    Assert.Equal(new[] { 0, 0x11 }, collector.Pids.OrderBy(p => p));
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(collector.Processor.GetXML());
                    Assert.Equal("Test One", doc.SelectSingleNode("service_information/services/service[@id='4164']/service_name").InnerText);
                    Assert.True(WaitFor(() => source.GetSignalInfo() != null, 20000));
                    Assert.StartsWith("Lock: true", source.GetSignalInfo());

                    // ffmpeg puts the PMT on 0x1000 and the video on 0x100.
                    source.AddPids(new[] { 0x1000, 0x100 });
                    // The PMT comes less often than the video: wait for both.
                    Assert.True(WaitFor(() => collector.Has(0x1000) && collector.Has(0x100), 20000));
                    // 0x101 was never asked for, so none of its packets pass.
                    Assert.False(collector.Has(0x101));
                }
                finally
                {
                    source.StopStream(handle);
                    source.Shutdown();
                }
            }
        }

        [Fact]
        public void AFrequencyWithoutATransponderHasNoLockAndNoData()
        {
            using (StandIn server = new StandIn("SatIpServer", "11954:h:4164:Test One"))
            {
                // 10714 is not among the server's entries, and pids=all asks for everything.
                InputSourceRTSP source = new InputSourceRTSP("rtsp://127.0.0.1:" + server.Port + "/?src=1&freq=10714&pol=h&msys=dvbs&sr=22000&pids=all");
                Collector collector = new Collector();
                int handle = source.StartStream(collector);
                // The wait's result is not asserted. The sleep gives any stray data time to
                // arrive.
                WaitFor(() => source.GetSignalInfo() != null, 20000);
                Thread.Sleep(1000);
                source.StopStream(handle);
                source.Shutdown();
                // The signal info is still read after the source is shut down.
                Assert.StartsWith("Lock: false", source.GetSignalInfo());
                Assert.Empty(collector.Pids);
            }
        }
    }
}
