/*
 * Runs a channel scan in WorkerThread. It takes queued table files, turns each readable
 * transponder line into an RTSP URL and scans each one with ScanTransponder. During a scan the
 * stream source pushes packets into Write, which feeds a fresh TSProcessor under lock(this). PMT
 * PIDs reported through AddPid are collected in pendingPids and forwarded to the source by the
 * polling loop. Found services become channels in provisionalChannels. channelHash is keyed
 * "sid:onid:tsid", so a service already in the hash is never added twice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Threading;
using System.Xml;
using NorveRix;
using TalneNia.Shim;
using TalneNia.TS;
using TalneNia.Writer;

namespace TalneNia.Recorders
{
    /// <summary>
    /// Channel scan of a SAT>IP frontend. Each transponder of the chosen dtv-scan-tables list
    /// (/usr/share/dvb/dvb-legacy/: dvb-s for "SAT>IP", dvb-t or dvb-c for "SAT>IP (T)" and
    /// "SAT>IP (C)") is asked for over RTSP with the PAT, NIT and SDT PIDs, then the PMTs the PAT
    /// names; each service found becomes a channel whose tuning URL asks for its own PIDs.
    /// </summary>
    public class SATIPScanner : DigitalScannerBase, ITSWriter, IPIDFilter
    {
        SATIPRecorder recorder;
        /// <summary>
        /// Replaced for every transponder, so tables from one transponder never mix with the next.
        /// </summary>
        TSProcessor processor;
        /// <summary>
        /// Filled by AddPid and drained by the scan loop in ScanTransponder.
        /// </summary>
        List<int> pendingPids = new List<int>();
        /// <summary>
        /// Upper time limit for reading one transponder's tables.
        /// </summary>
        int transponderSeconds = 10;

        public SATIPScanner(SATIPRecorder recorder)
        {
            this.recorder = recorder;
            captureSourceOID = recorder.CaptureSourceOID;
            deviceStandard = recorder.GetDeviceStandard();
        }

        string TablesFolder()
        {
            // "SAT>IP" maps to dvb-s and "SAT>IP (C)" to dvb-c. Every other standard, "SAT>IP (T)"
            // included, maps to dvb-t.
            return "/usr/share/dvb/dvb-legacy/" + (deviceStandard == "SAT>IP" ? "dvb-s" : deviceStandard == "SAT>IP (C)" ? "dvb-c" : "dvb-t");
        }

        /// <summary>
        /// The satellite (satA, with scanType one-sat) or the region to scan.
        /// </summary>
        public override List<ScannerParameter> GetScanParameters()
        {
            List<string> regions = new List<string>();
            foreach (string file in Directory.GetFiles(TablesFolder()))
            {
                regions.Add(Path.GetFileName(file));
                // Maps the file name shown to the user to its full path, so a chosen option can be
                // resolved back to a file.
                optionLookup[Path.GetFileName(file)] = file;
            }
            regions.Sort();
            return new List<ScannerParameter>() { new ScannerParameter(deviceStandard == "SAT>IP" ? "satA" : "region", ScannerParameterType.SingleSelection, regions, true) };
        }

        /// <summary>
        /// The SAT>IP query of a transponder line ("S2 11362000 H 22000000 2/3 AUTO 8PSK" gives
        /// freq=11362&amp;pol=h&amp;msys=dvbs2&amp;sr=22000&amp;fec=23), or null for a line it
        /// cannot read.
        /// </summary>
        static string GetQuery(string line)
        {
            string[] f = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Skips comment lines and lines with fewer than three fields before any number is
            // parsed.
            if (f.Length < 3 || line.StartsWith("#"))
                return null;
            // Satellite lines give kHz and the others give Hz, so both become MHz. Example: "T
            // 490000000 8MHz" gives 490. InvariantCulture keeps "474.5" from turning into "474,5".
            string freq = (long.Parse(f[1]) / (f[0].StartsWith("S") ? 1000.0 : 1000000.0)).ToString(CultureInfo.InvariantCulture);
            // A satellite line needs five fields. A shorter "S" line matches none of the branches
            // and returns null.
            if (f[0].StartsWith("S") && f.Length >= 5)
                return "freq=" + freq + "&pol=" + f[2].ToLower() + "&msys=" + (f[0] == "S2" ? "dvbs2" : "dvbs") + "&sr=" + long.Parse(f[3]) / 1000 + "&fec=" + f[4].Replace("/", "");
            if (f[0].StartsWith("T"))
                return "freq=" + freq + "&bw=" + f[2].Replace("MHz", "") + "&msys=" + (f[0] == "T2" ? "dvbt2" : "dvbt");
            // Trace: "C 346000000 6900000 NONE QAM256" gives
            // freq=346&sr=6900&msys=dvbc&mtype=256qam, since "qam256" loses "qam" and gets it back
            // as a suffix.
            if (f[0] == "C" && f.Length >= 5)
                return "freq=" + freq + "&sr=" + long.Parse(f[2]) / 1000 + "&msys=dvbc&mtype=" + f[4].ToLower().Replace("qam", "") + "qam";
            return null;
        }

        public override void WorkerThread()
        {
            try
            {
                LoadChannelHashes();
                int nextChannelNumber = GetNextChannelNumber();
                while (scanQueue.Count > 0 && !cancel)
                {
                    KeyValuePair<string, int> file = scanQueue.Dequeue();
                    foreach (string line in File.ReadAllLines(file.Key))
                    {
                        string query = GetQuery(line);
                        if (query == null || cancel)
                            continue;
                        // The queue value is shifted by one, so value 0 gives src=1. fe takes the
                        // recorder's tuner.
                        string baseUrl = "rtsp://" + recorder.DeviceIdentifier + "/?src=" + (file.Value + 1) + "&fe=" + recorder.Tuner + "&" + query;
                        SetStatus("Scanning " + query.Replace("&", " ") + " (" + provisionalChannels.Count + " channels found)");
                        // The number is carried across transponders, so channels without an LCN
                        // keep counting up.
                        nextChannelNumber = ScanTransponder(baseUrl, nextChannelNumber);
                    }
                }
                SetStatus("Completed: (" + provisionalChannels.Count + " channels found)");
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected error in SAT>IP scan: " + e.ToString());
                SetStatus("Error: " + e.Message);
            }
            // Set after success, cancel and error alike, so a caller polling for the end always
            // sees it.
            scanComplete = true;
        }

        /// <summary>
        /// Reads the transponder's tables until the SDT and every PMT are in (or it has no lock, or
        /// time is up) and adds its services.
        /// </summary>
        int ScanTransponder(string baseUrl, int nextChannelNumber)
        {
            processor = new TSProcessor(this);
            // PIDs 0, 16 and 17 carry the PAT, NIT and SDT. PMT PIDs are added once the PAT names
            // them.
            InputSourceRTSP source = new InputSourceRTSP(baseUrl + "&pids=0,16,17");
            int handle = source.StartStream((ITSWriter)this);
            DateTime started = DateTime.Now;
            while (DateTime.Now < started.AddSeconds(transponderSeconds) && !cancel)
            {
                Thread.Sleep(200);
                lock (this)
                {
                    // The queued PIDs are forwarded here, on the scan thread, under the same lock
                    // that Write takes.
                    if (pendingPids.Count > 0)
                        source.AddPids(pendingPids.ToArray());
                    pendingPids.Clear();
                    // Ends early once both the SDT and the PMTs are in, instead of waiting the
                    // full limit.
                    if (processor.HasSDT() && processor.HasPMT())
                        break;
                }
                string signal = source.GetSignalInfo();
                // A missing lock ends the scan only after 3 seconds, which gives the frontend time
                // to lock first.
                if (signal != null && signal.StartsWith("Lock: false") && DateTime.Now > started.AddSeconds(3))
                    break;
            }
            source.StopStream(handle);
            source.Shutdown();

            XmlDocument doc = new XmlDocument();
            // Reads the processor under the lock shared with Write.
            lock (this)
                doc.LoadXml(processor.GetXML());
            foreach (XmlNode service in doc.SelectNodes("service_information/services/service"))
            {
                int sid = int.Parse(service.Attributes["id"].InnerText);
                int tsid = int.Parse(service.Attributes["tsid"].InnerText);
                XmlNode ts = doc.SelectSingleNode("service_information/network/ts[@id='" + tsid + "']");
                // onid is 0 when the network table does not list the transport stream.
                int onid = ts != null ? int.Parse(ts.Attributes["onid"].InnerText) : 0;
                int serviceType = int.Parse(service.SelectSingleNode("service_type").InnerText);
                XmlNode pmt = doc.SelectSingleNode("service_information/pmt[@service_id='" + sid + "']");
                string key = sid + ":" + onid + ":" + tsid;
                // A service without a PMT is skipped. So is one whose key is already in
                // channelHash, from this scan or from LoadChannelHashes.
                if (pmt == null || channelHash.ContainsKey(key))
                    continue;
                // The channel asks for the PAT, its PMT and each elementary stream. Example: PMT
                // 256 with streams 257 and 258 gives "0,256,257,258".
                string pids = "0," + pmt.Attributes["pid"].InnerText;
                foreach (XmlNode stream in pmt.SelectNodes("stream"))
                    pids += "," + stream.Attributes["pid"].InnerText;

                string tuning = "<tuning>\r\n";
                tuning += "  <type>SAT>IP</type>\r\n";
                // Escaped because the URL's '&' separators would break the XML.
                tuning += "  <url>" + SecurityElement.Escape(baseUrl + "&pids=" + pids) + "</url>\r\n";
                // The base URL has no pids part, so every service of one transponder gets the same
                // locator.
                tuning += "  <locator>\r\n    <base>" + SecurityElement.Escape(baseUrl) + "</base>\r\n  </locator>\r\n";
                tuning += "  <service_id>" + sid + "</service_id>\r\n  <tsid>" + tsid + "</tsid>\r\n  <onid>" + onid + "</onid>\r\n";
                tuning += "  <service_type>" + serviceType + "</service_type>\r\n";
                tuning += "  <provider>" + SecurityElement.Escape(service.SelectSingleNode("provider_name").InnerText) + "</provider>\r\n";
                tuning += "</tuning>\r\n";

                Channel channel = new Channel();
                channel.Name = service.SelectSingleNode("service_name").InnerText;
                // A number is used up even when an LCN replaces it below.
                channel.Number = nextChannelNumber++;
                if (service.SelectSingleNode("lcn") != null)
                    channel.Number = int.Parse(service.SelectSingleNode("lcn").InnerText);
                channel.SetChannelMapping(captureSourceOID, new ChannelMapping(captureSourceOID, channel.Number, tuning, serviceType));
                SetChannelEPG(channel, false, sid, tsid, onid, true);
                channel.Groups = GetDefaultGroups();
                // Recorded at once, so the same service found again on a later transponder is
                // skipped.
                channelHash[key] = channel;
                provisionalChannels.Add(channel);
            }
            return nextChannelNumber;
        }

        /// <summary>
        /// Called with the stream's data. The lock keeps it from overlapping the scan loop's own
        /// use of processor.
        /// </summary>
        public void Write(byte[] data, int offset, int length)
        {
            lock (this)
                processor.AddData(data, offset, length);
        }

        /// <summary>
        /// A PMT PID from the PAT: asked for by the scan loop, outside the stream's thread.
        /// </summary>
        public void AddPid(int pid)
        {
            // Only queues the PID. ScanTransponder's loop forwards it to the RTSP source.
            pendingPids.Add(pid);
        }

        /// <summary>
        /// Nothing to do: the scan writes no file, so there is nothing to roll over.
        /// </summary>
        public void RollTo(string filename)
        {
        }

        /// <summary>
        /// Nothing to close: ScanTransponder stops and shuts down the source itself.
        /// </summary>
        public void Close()
        {
        }
    }
}
