using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using NorveRix;
using TalneNia;
using TalneNia.TS;
using TalneNia.Visible;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tuner capture sources as the recording engine uses them: the HDHomeRun and SAT>IP stand-ins
    /// record, and a DVB tuner goes through the device host (DeviceHostWindows, beside the tests)
    /// to its reason.
    /// </summary>
    public class TunerRecorderTests : IDisposable
    {
        private readonly RecordingService service = new RecordingService();
        private readonly string recordings = Path.Combine(TestEnvironment.UserData, "tuner-recordings-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

        public TunerRecorderTests()
        {
            SettingsHelper.GetInstance().SetSetting("/Settings/Recording/RecordingDirectory", recordings);
        }

        public void Dispose()
        {
            service.Shutdown();
            SettingsHelper.GetInstance().SetSetting("/Settings/HDHomeRun/DiscoverAddress", "");
            foreach (CaptureSource source in CaptureSource.LoadAll())
            {
                Channel.DeleteAll(Channel.LoadForCaptureSource(source.OID));
                source.Delete();
            }
        }

        /// <summary>
        /// Schedules the channel for a few seconds from now and waits for the engine to finish it.
        /// </summary>
        private ScheduledRecording Record(Channel channel, int seconds)
        {
            ScheduledRecording recording = new ScheduledRecording { Name = "Tuner test " + Guid.NewGuid().ToString("N"), ChannelOID = channel.OID, ChannelName = channel.Name, Status = RecordingStatus.Pending, StartTime = DateTime.UtcNow, EndTime = DateTime.UtcNow.AddSeconds(seconds) };
            recording.Save();
            service.ReloadSchedule();
            DateTime giveUp = DateTime.Now.AddSeconds(seconds + 40);
            while (DateTime.Now < giveUp)
            {
                ScheduledRecording stored = ScheduledRecording.LoadByOID(recording.OID);
                if (stored.Status == RecordingStatus.Completed || stored.Status == RecordingStatus.Failed)
                    return stored;
                Thread.Sleep(250);
            }
            return ScheduledRecording.LoadByOID(recording.OID);
        }

        /// <summary>
        /// The service information of a recorded transport stream.
        /// </summary>
        private static XmlDocument ServiceInformation(string file)
        {
            byte[] ts = File.ReadAllBytes(file);
            TSProcessor processor = new TSProcessor();
            for (int i = 0; i + 188 <= ts.Length; i += 188)
                processor.AddData(ts, i, 188);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(processor.GetXML());
            return doc;
        }

        [Fact]
        public void HDHomeRunTunersAreFoundScannedAndRecordFromTheDevice()
        {
            using (StandIn device = new StandIn("HDHomeRunDevice", "1234ABC2", "5.1:Test One", "7:Test Two"))
            {
                SettingsHelper.GetInstance().SetSetting("/Settings/HDHomeRun/DiscoverAddress", "127.0.0.1:" + device.Port);
                service.Startup();

                // One capture source a tuner of the device.
                List<CaptureSource> sources = CaptureSource.LoadAll().FindAll(s => s.Recorder is HDHomeRunRecorder);
                Assert.Equal(new[] { "HDHomeRun 1234ABC2-0", "HDHomeRun 1234ABC2-1" }, sources.Select(s => s.Name));

                IChannelScanner scanner = sources[0].Recorder.GetDeviceScanner();
                string reason;
                Assert.True(scanner.StartScan(new Dictionary<string, string>(), out reason), reason);
                Assert.True(scanner.ScanComplete());
                List<Channel> found = scanner.GetScanStatus(out reason);
                Assert.Equal(new[] { "Test One", "Test Two" }, found.Select(c => c.Name));
                Channel.SaveAll(found);

                Channel testOne = Channel.LoadForCaptureSource(sources[0].OID).Single(c => c.Name == "Test One");
                ScheduledRecording recording = Record(testOne, 4);
                Assert.Equal(RecordingStatus.Completed, recording.Status);
                Assert.StartsWith(recordings, recording.Filename);
                Assert.Equal("Test One", ServiceInformation(recording.Filename).SelectSingleNode("service_information/services/service[@id='1']/service_name").InnerText);
            }
        }

        [Fact]
        public void SatIpScanFindsTheServerServicesAndRecordsOne()
        {
            // The single transponder of the Astra-19.2E table: S2 11362000 H 22000000.
            using (StandIn server = new StandIn("SatIpServer", "11362:h:4164:Test One"))
            {
                CaptureSource source = new CaptureSource("SAT>IP server", new SATIPRecorder("127.0.0.1:" + server.Port, 1, "SAT>IP"));
                source.Save();
                Assert.Equal("SAT>IP", CaptureSource.LoadByOID(source.OID).SourceType);

                IChannelScanner scanner = CaptureSource.LoadByOID(source.OID).Recorder.GetDeviceScanner();
                Assert.Contains("Astra-19.2E", (List<string>)Assert.Single(scanner.GetScanParameters()).args);
                string status;
                Assert.True(scanner.StartScan(new Dictionary<string, string> { { "scanType", "one-sat" }, { "satA", "Astra-19.2E" } }, out status), status);
                DateTime giveUp = DateTime.Now.AddSeconds(30);
                while (!scanner.ScanComplete() && DateTime.Now < giveUp)
                    Thread.Sleep(250);
                Channel channel = Assert.Single(scanner.GetScanStatus(out status));
                Assert.Equal("Completed: (1 channels found)", status);
                Assert.Equal("Test One", channel.Name);
                Assert.Equal(4164, channel.GetChannelMapping(source.OID).SID);
                Channel.SaveAll(new List<Channel> { channel });
                service.Startup();

                ScheduledRecording recording = Record(channel, 4);
                Assert.Equal(RecordingStatus.Completed, recording.Status);
                // The channel's URL asks for its PAT, PMT and streams only.
                XmlDocument recorded = ServiceInformation(recording.Filename);
                Assert.Null(recorded.SelectSingleNode("service_information/services"));
                Assert.Equal(2, recorded.SelectNodes("service_information/pmt[@service_id='4164']/stream").Count);

                // Naming the found channel's groups left the scanner a SAT>IP one, so it scans again.
                Assert.True(scanner.StartScan(new Dictionary<string, string> { { "scanType", "one-sat" }, { "satA", "Astra-19.2E" } }, out status), status);
                giveUp = DateTime.Now.AddSeconds(30);
                while (!scanner.ScanComplete() && DateTime.Now < giveUp)
                    Thread.Sleep(250);
            }
        }

        [Fact]
        public void DvbTunerScanAndRecordingEndWithTheDeviceHostsReason()
        {
            CaptureSource source = new CaptureSource("DVB-T tuner", new DigitalRecorder("Test Tuner", 1, "DVB-T"));
            source.Save();
            Assert.Equal("DVB-T", CaptureSource.LoadByOID(source.OID).SourceType);

            // The scan is offered the regions of the installed DVB-T tables and tunes the first one.
            IChannelScanner scanner = CaptureSource.LoadByOID(source.OID).Recorder.GetDeviceScanner();
            List<string> regions = (List<string>)Assert.Single(scanner.GetScanParameters()).args;
            Assert.Contains("uk-CrystalPalace", regions);
            string status;
            Assert.False(scanner.StartScan(new Dictionary<string, string> { { "region", "uk-Nowhere" } }, out status));
            Assert.Equal("unknown region uk-Nowhere", status);
            Assert.True(scanner.StartScan(new Dictionary<string, string> { { "region", "uk-CrystalPalace" } }, out status), status);
            DateTime giveUp = DateTime.Now.AddSeconds(60);
            while (!scanner.ScanComplete() && DateTime.Now < giveUp)
                Thread.Sleep(250);
            Assert.Empty(scanner.GetScanStatus(out status));
            // Off Windows a device filter names a frontend (LoadConfiguration adds /frontend0 to a bare name).
            Assert.StartsWith("Failed to start device: No device 'Test Tuner/frontend0' (instance 1) found in BDA Network Tuners", status);

            Channel channel = new Channel { Name = "DVB One", Number = 103 };
            channel.SetChannelMapping(source.OID, new ChannelMapping(source.OID, 103, "<tuning><type>DVB-T</type><locator><frequency>490000</frequency><bandwidth>8</bandwidth></locator><service_id>4164</service_id></tuning>", 1));
            channel.Save();
            SettingsHelper.GetInstance().SetSetting("/onlyexistingdevices", "true");
            service.Startup();
            SettingsHelper.GetInstance().SetSetting("/onlyexistingdevices", "false");
            ScheduledRecording recording = Record(channel, 2);
            Assert.Equal(RecordingStatus.Failed, recording.Status);
            Assert.StartsWith("No device 'Test Tuner/frontend0' (instance 1) found in BDA Network Tuners", recording.FailureReason);
        }
    }
}
