/*
 * Checks HDHomeRun device discovery, the lineup, and the HTTP channel streams against a StandIn
 * process that runs the HDHomeRunDevice stub. xUnit builds a new instance for each test, so every
 * test starts its own StandIn. The constructor points the shared discovery address setting at that
 * StandIn's port, and Dispose clears the setting and stops the process.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml;
using Newtonsoft.Json.Linq;
using NorveRix;
using TalneNia;
using TalneNia.Shim;
using TalneNia.TS;
using TalneNia.Utility;
using Xunit;

namespace Tests
{
    /// <summary>
    /// HDHomeRun discovery (through Debian's hdhomerun_config) and channel streams against
    /// stubs/HDHomeRunDevice, with /Settings/HDHomeRun/DiscoverAddress pointed at it.
    /// </summary>
    public class HDHomeRunTests : IDisposable
    {
        /// <summary>
        /// The id passed here must be the one Discover is asked for below; the two "number:name"
        /// strings become the lineup's two channels, in this order.
        /// </summary>
        private readonly StandIn device = new StandIn("HDHomeRunDevice", "1234ABC2", "5.1:Test One", "7:Test Two");

        public HDHomeRunTests()
        {
            SettingsHelper.GetInstance().SetSetting("/Settings/HDHomeRun/DiscoverAddress", "127.0.0.1:" + device.Port);
        }

        public void Dispose()
        {
            // The settings singleton outlives this class, so the address is cleared to keep later
            // tests from discovering this StandIn after it has stopped.
            SettingsHelper.GetInstance().SetSetting("/Settings/HDHomeRun/DiscoverAddress", "");
            device.Dispose();
        }

        [Fact]
        public void DiscoveredDeviceGivesItsLineupAndAChannelStream()
        {
            HDHomeRun found = Assert.Single(HDHomeRun.Discover("1234ABC2"));
            Assert.Equal("127.0.0.1", found.ipAddress);
            Assert.False(found.legacy);
            Assert.Equal(device.Url + "lineup.json", HDHomeRun.GetLineupURL("1234ABC2"));
            // A different id must match nothing, which shows discovery filters by id and doesn't
            // just return whatever answers at the address.
            Assert.Empty(HDHomeRun.Discover("10A0B0C0"));

            // The lineup is read with the "?tuning" query the device's own lineupURL expects;
            // entry 0 is "5.1:Test One" and entry 1 is "7:Test Two".
            JArray lineup = JArray.Parse(new WebClient2(5000).DownloadString(found.lineupURL + "?tuning"));
            Assert.Equal("Test One", (string)lineup[0]["GuideName"]);
            Assert.Equal(2, (int)lineup[1]["ProgramNumber"]);

            string file = Path.Combine(TestEnvironment.UserData, "hdhr-" + Guid.NewGuid().ToString("N") + ".ts");
            InputSourceHTTP source = new InputSourceHTTP((string)lineup[0]["URL"]);
            int handle = source.StartStream(file);
            Assert.NotEqual(0, handle);
            TSProcessor processor = new TSProcessor();
            DateTime giveUp = DateTime.Now.AddSeconds(20);
            // The recording file keeps growing while the stream runs, so each pass re-reads the
            // whole file into a fresh TSProcessor until an SDT has been parsed or 20 seconds go
            // by.
            while (!processor.HasSDT() && DateTime.Now < giveUp)
            {
                Thread.Sleep(500);
                byte[] ts = File.ReadAllBytes(file);
                processor = new TSProcessor();
                // Data is fed in whole 188-byte transport stream packets, and a partial packet at
                // the end is left for the next pass; for example, 1000 bytes give 5 packets (940
                // bytes) and the last 60 wait.
                for (int i = 0; i + 188 <= ts.Length; i += 188)
                    processor.AddData(ts, i, 188);
            }
            source.StopStream(handle);
            source.Shutdown();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(processor.GetXML());
            Assert.Equal("Test One", doc.SelectSingleNode("service_information/services/service[@id='1']/service_name").InnerText);
        }

        [Fact]
        public void AStreamBeyondTheTunerCountIsRefused()
        {
            InputSourceHTTP first = new InputSourceHTTP(device.Url + "auto/v5.1");
            InputSourceHTTP second = new InputSourceHTTP(device.Url + "auto/v7");
            InputSourceHTTP third = new InputSourceHTTP(device.Url + "auto/v7");
            int one = first.StartStream(Path.Combine(TestEnvironment.UserData, "tuner1.ts"));
            int two = second.StartStream(Path.Combine(TestEnvironment.UserData, "tuner2.ts"));
            try
            {
                Assert.NotEqual(0, one);
                Assert.NotEqual(0, two);
                // The device refuses a third stream; the source gives no handle and writes nothing.
                Assert.Equal(0, third.StartStream(Path.Combine(TestEnvironment.UserData, "tuner3.ts")));
                // A refused start must not leave an empty file behind either.
                Assert.False(File.Exists(Path.Combine(TestEnvironment.UserData, "tuner3.ts")));
            }
            finally
            {
                first.StopStream(one);
                first.Shutdown();
                second.StopStream(two);
                second.Shutdown();
            }
        }
    }
}
