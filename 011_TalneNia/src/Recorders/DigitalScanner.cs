/*
 * Scans a digital tuner for channels by stepping through the transponders listed in each queued
 * tuning file, starting a stream on each one and reading the service-information XML the recorder
 * returns. Each SDT service becomes a provisional channel. It is keyed by SID:ONID:TSID, or by its
 * tuning XML for QAM and ATSC. New services get sequential numbers, and known ones get their
 * mapping replaced and saved. GetTuningFromString builds the per-standard tuning XML that is used
 * both to tune the device and to store in each channel mapping, and it reports progress through
 * SetStatus as a side effect. Once the queue is empty, LCN entries from the last SI document
 * received renumber matching channels. How long the scan stays on each transponder depends on
 * freqTime, dropTime and an extra wait while LCN data for the current TSID is missing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;

using System.Xml;
using System.Security;
using NorveRix;

namespace TalneNia.Recorders
{
    /// <summary>
    /// The scan queue, channel hash, provisional channel list, status, cancel and completion flags
    /// are not declared here, so they come from the base class; the recorder supplies streaming, SI
    /// output and the LNB table.
    /// </summary>
    public class DigitalScanner : DigitalScannerBase, IChannelScanner
    {
        /// <summary>
        /// Source of the stream handles, the SI XML, and the DiSEqC, Unicable and LNB settings
        /// written into DVB-S tuning.
        /// </summary>
        DigitalRecorder recorder;

        /// <summary>
        /// Only its sign matters: negative or positive selects the downward or upward DVB-T
        /// fine-tune shift when scanOffsets is set.
        /// </summary>
        int offset;
        bool scanOffsets;
        /// <summary>
        /// Zero-based index into recorder.LNBs, taken from the value paired with each queued tuning
        /// file; it is written to XML as index + 1.
        /// </summary>
        int currentLNB = 0;

        /// <summary>
        /// Least time in milliseconds spent on a transponder before moving on, unless an SDT has
        /// been processed; addafterms lengthens it.
        /// </summary>
        int freqTime = 7 * 1000;
        /// <summary>
        /// Time in milliseconds after tuning before SI output is parsed; the constructor replaces
        /// it from settings.
        /// </summary>
        int dropTime = 2 * 1000;

        /// <summary>
        /// Maps each key from a /sdt/discovered element to its name; a later element with the same
        /// key overwrites the name.
        /// </summary>
        Dictionary<string, string> discoveredNames = new Dictionary<string, string>();

        public DigitalScanner(DigitalRecorder recorder)
        {
            // Copies the capture source, device standard, Unicable slot and CI method into the
            // base fields so tuning and parameter code can read them without going back to the
            // recorder.
            this.recorder = recorder;
            captureSourceOID = recorder.CaptureSourceOID;
            deviceStandard = recorder.GetDeviceStandard();
            unicableSlot = recorder.UnicableSlot;
            commonInterfaceMethod = recorder.CommonInterfaceMethod;

            // The stored setting wins over the 2000 ms default when present.
            dropTime = SettingsHelper.GetInstance().GetSetting("/Settings/General/ScanDropTime", dropTime);
            // Keeps the dwell time longer than the parse delay; for example a ScanDropTime of 8000
            // raises freqTime from 7000 to 9000, while 2000 leaves it at 7000.
            if (freqTime < dropTime) freqTime = dropTime + 1000;            
        }

        public override List<ScannerParameter> GetScanParameters()
        {
            List<ScannerParameter> scannerParameters = new List<ScannerParameter>();
            // Only DVB variants, ATSC and QAM offer a region choice; for each entry, optionLookup
            // records the file that the chosen region maps to.
            if (deviceStandard.StartsWith("DVB") || deviceStandard == "ATSC" || deviceStandard == "QAM")
            {
                // find region names
                List<string> regions = new List<string>();
                if (RuntimePlatform.IsWindows())
                {
                    // On Windows, regions come from the .ini files under the data directory's
                    // tuning folder, in a subfolder named after the standard.
                    foreach (string path in Directory.GetFiles(SettingsHelper.GetInstance().GetDataDirectory() + "tuning" + Path.DirectorySeparatorChar + deviceStandard, "*.ini"))
                    {
                        string name1 = null;
                        string name2 = null;
                        using (StreamReader sr = File.OpenText(path))
                        {
                            while (!sr.EndOfStream)
                            {
                                string line = sr.ReadLine();
                                if (line.Contains("="))
                                {
                                    string option = line.Substring(line.IndexOf('=') + 1).Trim();
                                    if (line.StartsWith("1="))
                                    {
                                        name1 = option;
                                    }
                                    else
                                    if (line.StartsWith("2="))
                                    {
                                        name2 = option;
                                    }
                                }
                                // A region becomes available once both the "1=" and "2=" lines
                                // have been read, and reading that file stops there; for example
                                // "1=Germany" and "2=Berlin" give "Germany / Berlin". A file
                                // lacking either line adds nothing.
                                if (name1 != null && name2 != null) { string name = name1 + " / " + name2; regions.Add(name); optionLookup[name] = path; break; }
                            }
                        }
                    }
                }
                else
                {
                    // Quick hack for finding OTA files in Ubuntu/Debian
                    foreach (string file in Directory.GetFiles("/usr/share/dvb/dvb-legacy/" + deviceStandard.ToLower()))
                    {
                        // The region name is the bare file name after the last '/'; the sort below
                        // applies only to this branch, so Windows regions keep directory order.
                        string val = file.Substring(file.LastIndexOf('/') + 1);
                        regions.Add(val);
                        optionLookup[val] = file;
                    }
                    regions.Sort();
                }
                ScannerParameter regionParam = new ScannerParameter("region", ScannerParameterType.SingleSelection, regions, true);
                scannerParameters.Add(regionParam);
            }
            // The CI checkbox is offered only for DVB on Windows when the device filter contains
            // "Digital Device".
            if (deviceStandard.StartsWith("DVB") && RuntimePlatform.IsWindows() && recorder.DeviceFilter.Contains("Digital Device") )
            {
                bool defaultValue = false;
                // The box starts ticked when the recorder already has a CI method above zero.
                if (recorder.CommonInterfaceMethod > 0) defaultValue = true;
                Logger.Debug("Device may supports CI/CAM");
                ScannerParameter ciParam = new ScannerParameter("ci", ScannerParameterType.Checkbox, defaultValue, true);
                scannerParameters.Add(ciParam);
            }

            return scannerParameters;
        }

        /// <summary>
        /// Runs the whole scan on its own thread. The outer loop polls every 250 ms, retunes when
        /// dwell time runs out or an SDT has been handled, and loads the next queued file when the
        /// current transponder list is used up. Completion is signalled through scanComplete on
        /// every exit path.
        /// </summary>
        public override void WorkerThread()
        {
            int result = 0;
            string lastOutput = "";
            try
            {
                LoadChannelHashes();

                // Numbering starts here, and the counter advances only for new services that
                // receive a classification.
                int nextChannelNumber = GetNextChannelNumber();
                Logger.Debug("ScanDropTime: " + dropTime.ToString());
                Logger.Debug("FreqTime: " + freqTime.ToString());

                SetStatus("Getting frequency plan");

                bool foundTuning = false;
                int tuningRows = 0;
                Dictionary<int, string> transponders = new Dictionary<int, string>();

                Logger.Debug("Scan Tuning Plan:");

                // MinValue makes the first pass meet the move condition at once, so the first
                // tuning file is loaded immediately.
                DateTime lastMove = DateTime.MinValue;
                string currentTransponder = "";
                int currentTransponderNumber = 0;

                bool done = false;
                // Extra milliseconds added to both freqTime and dropTime while DVB SI has arrived
                // without LCN data for the current TSID.
                int addafterms = 0;
                // Set once an SDT has been processed; it forces a move to the next transponder on
                // the next pass, without waiting out freqTime.
                bool allowWrite = false;

                // Passed to SetChannelEPG for each new channel; it is reset for every tuning file
                // and set from that file's name.
                bool hasLCN = false;

                while (!done)
                {
                    if (cancel) done = true;
                    // Moves on when freqTime + addafterms has passed since the last tune (for
                    // example 7000 + 5000 = 12 s) or as soon as allowWrite is set.
                    if (lastMove.AddMilliseconds(freqTime + addafterms) < DateTime.Now || allowWrite)
                    {
                        currentTransponderNumber++;
                        addafterms = 0;
                        // On the first pass Count is 0, so a file is loaded at once; later this
                        // fires after the last stored row has been tuned.
                        if (currentTransponderNumber >= transponders.Count)
                        {
                            transponders = new Dictionary<int, string>();
                            // Tuning begins at row 1 of each new file, and all per-file state is
                            // cleared here.
                            currentTransponderNumber = 1;
                            tuningRows = 0;
                            allowWrite = false;
                            lastOutput = "";
                            hasLCN = false;

                            if (scanQueue.Count > 0)
                            {
                                KeyValuePair<string, int> thisFile = scanQueue.Dequeue();
                                // hasLCN depends only on these substrings appearing in the file
                                // path.
                                if (thisFile.Key.Contains("0282.ini") || thisFile.Key.Contains("1600"))
                                {
                                    hasLCN = true;
                                }
                                // The queued value picks the LNB used by DVB-S tuning for every
                                // transponder in this file.
                                currentLNB = thisFile.Value;
                                foreach (string line in File.ReadAllLines(thisFile.Key))
                                {
                                    // Rows are read only after a "[DVB]" line and must run in
                                    // order from 0. For example "0=", "1=", "3=" store rows 0 and
                                    // 1, and "3=" is skipped because the code is waiting for "2=".
                                    if (!foundTuning)
                                    {
                                        if (line.StartsWith("[DVB]"))
                                        {
                                            foundTuning = true;
                                        }
                                    }
                                    else
                                    {
                                        if (line.StartsWith(tuningRows.ToString() + "="))
                                        {
                                            string version = line.Substring(line.IndexOf('=') + 1);
                                            transponders[tuningRows] = version;
                                            Logger.Debug(" - " + version);
                                            tuningRows++;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // An empty queue ends the loop; continue skips tuning, so no
                                // transponder lookup happens.
                                done = true;
                                continue;
                            }
                        }

                        // Keeps the old stream handle so the new transponder is started before the
                        // previous stream is stopped.
                        int prevTransponder = result;
                        currentTransponder = transponders[currentTransponderNumber];

                        // A handle of 0 means no stream is running, so a start failure here aborts
                        // the scan with the device error as its status.
                        if (result == 0)
                        {
                            SetStatus("Starting Device");
                            // Zero service fields give a locator-only tuning block; the call also
                            // updates the status line.
                            string tuneXml = GetTuningFromString(currentTransponder, 0, 0, 0, 0, 0, 0, 0, 0, false);
                            ChannelMapping cm = new ChannelMapping(recorder.CaptureSourceOID, 0, tuneXml, 1);
                            string fileName = @"c:\temp\test.ts";
                            string error = "";
                            result = recorder.StartStream(cm, fileName, out error);
                            if (result == 0)
                            {
                                SetStatus("Failed to start device: " + error);
                                scanComplete = true;
                                return;
                            }
                        }
                        else
                        {
                            // If this start fails, result becomes 0, and the next move goes
                            // through the first-start path, which aborts on failure.
                            string tuneXml = GetTuningFromString(currentTransponder, 0, 0, 0, 0, 0, 0, 0, 0, false);
                            ChannelMapping cm = new ChannelMapping(recorder.CaptureSourceOID, 0, tuneXml, 1);
                            string fileName = @"c:\temp\test.ts";
                            string error = "";
                            result = recorder.StartStream(cm, fileName, out error);
                        }

                        lastMove = DateTime.Now;
                        allowWrite = false;
                        // The previous stream is stopped only after the new one has been
                        // requested, and only if it was running.
                        if (prevTransponder != 0) recorder.StopStream(prevTransponder);
                    }

                    // Sets the polling rate for both the SI check and the timing tests.
                    Thread.Sleep(250);

                    string XML = recorder.GetServiceInformation();
                    try
                    {
                        // Before parsing, DVB SI that lacks an LCN entry for this TSID adds 5 s of
                        // waiting. A document without a tsid node throws, and the exception is
                        // only logged.
                        if (XML != null && XML.Length > 0 && recorder.GetDeviceStandard().StartsWith("DVB"))
                        {
                            addafterms = 5 * 1000;
                            XmlDocument xmlReturn = new XmlDocument();
                            xmlReturn.LoadXml(XML);
                            string TSID = xmlReturn.SelectSingleNode("//tsid").InnerText;
                            // Matches any LCN key that begins with the TSID text, because LCN keys
                            // are written as TSID:SID.
                            if (XML.Contains("<lcn key='" + TSID))
                            {
                                Logger.Debug("Has LCN data for this frequency...");
                                addafterms = 0;
                            }
                        }
                    }
                    catch (Exception e) { Logger.Debug("Precheck error: " + e.ToString()); }

                    // Parses only after dropTime + addafterms has passed since tuning, and only
                    // when the XML is longer than 5 characters and differs from the last document
                    // parsed, so an unchanged document is not processed twice.
                    if (lastMove.AddMilliseconds(dropTime + addafterms) < DateTime.Now && XML != null && XML.Length > 5 && lastOutput != XML)
                    {
                        // The drop time has elapsed, and we have some data.
                        Logger.Info("Metadata:\r\n" + XML);

                        try
                        {
                            XmlDocument xmlReturn = new XmlDocument();
                            xmlReturn.LoadXml(XML);

                            // Stored only after LoadXml succeeds, so malformed XML is retried on
                            // each poll; this is also the document used for the LCN pass after the
                            // loop.
                            lastOutput = XML;

                            if (xmlReturn.SelectSingleNode("/sdt") != null)
                            {
                                // Processing an SDT ends the wait on this transponder at the next
                                // pass.
                                allowWrite = true;

                                int ONID = ParseInt(xmlReturn.SelectSingleNode("/sdt/onid").InnerText);
                                int TSID = ParseInt(xmlReturn.SelectSingleNode("/sdt/tsid").InnerText);

                                allowWrite = true;

                                // Found a set of services
                                foreach (XmlNode node in xmlReturn.SelectNodes("/sdt/service"))
                                {
                                    // ParseInt accepts decimal or "0x" hexadecimal ids.
                                    int SID = ParseInt(node.SelectSingleNode("service_id").InnerText);

                                    string name = "";
                                    if (node.SelectSingleNode("service_name") != null && node.SelectSingleNode("service_name").InnerText != "")
                                    {
                                        name = node.SelectSingleNode("service_name").InnerText.Trim();
                                        Logger.Debug(" - found '" + name + "'");
                                    }
                                    else
                                    {
                                        // A service with a missing or empty name gets a
                                        // placeholder built from its SID.
                                        name = GetUnknownName(SID);
                                        Logger.Debug(" - found '" + name + "' (*)");
                                    }

                                    string provider = "";
                                    if (node.SelectSingleNode("service_provider_name") != null && node.SelectSingleNode("service_provider_name").InnerText != "")
                                        provider = node.SelectSingleNode("service_provider_name").InnerText;

                                    // Status really isn't all that useful for scanning, so don't bother
                                    int running = ParseInt(node.SelectSingleNode("running_status").InnerText);

                                    // Services without a service_type element are skipped
                                    // entirely.
                                    if (node.SelectSingleNode("service_type") != null)
                                    {
                                        int serviceType = ParseInt(node.SelectSingleNode("service_type").InnerText);

                                        bool encrypted = false;
                                        string encryptedStatus = "";
                                        if (node.SelectSingleNode("encrypted") != null)
                                        {
                                            encryptedStatus = " (encrypted)";
                                            encrypted = true;
                                        }
                                        if (serviceType == 130) serviceType = 1; // OpenTV SD
                                        if (serviceType == 7) serviceType = 31; // HEVC


                                        int major = 0;
                                        int minor = 0;
                                        if (node.SelectSingleNode("major") != null)
                                        {
                                            // Both values use int.Parse, so a major element
                                            // without a minor element, or with non-numeric text,
                                            // throws into the catch below and abandons the rest of
                                            // this SDT.
                                            major = int.Parse(node.SelectSingleNode("major").InnerText);
                                            minor = int.Parse(node.SelectSingleNode("minor").InnerText);
                                        }

                                        // Adds SID, ONID, TSID, type, major/minor and encryption
                                        // to the current transponder's locator to form the stored
                                        // mapping.
                                        string tuning = GetTuningFromString(currentTransponder, 0, 0, SID, ONID, TSID, serviceType, major, minor, encrypted);
                                        // The identity key for DVB; for example SID 100, ONID 2
                                        // and TSID 3 give "100:2:3".
                                        string key = SID.ToString() + ":" + ONID.ToString() + ":" + TSID.ToString();

                                        // QAM and ATSC use the whole tuning XML, with line breaks
                                        // removed, as the key, and type 0 is treated as 1 so they
                                        // classify as MPEG2 SD.
                                        if (recorder.GetDeviceStandard() == "QAM" || recorder.GetDeviceStandard() == "ATSC")
                                        {
                                            key = tuning.Replace("\r\n", "");
                                            if (serviceType == 0) serviceType = 1;
                                        }

                                        // Remapped before classification so it falls under H.264
                                        // HD.
                                        if (serviceType == 134)
                                            serviceType = 25;

                                        // Types not listed here leave classification empty, and
                                        // such new services are not kept.
                                        string classification = "";
                                        if (serviceType == 1) classification = "MPEG2 SD";
                                        else if (serviceType == 2) classification = "Digital Radio";
                                        else if (serviceType == 10) classification = "Digital Radio (AAC)";
                                        else if (serviceType == 17) classification = "MPEG2 HD";
                                        else if (serviceType == 22) classification = "H.264 SD";
                                        else if (serviceType == 25) classification = "H.264 HD";
                                        else if (serviceType == 31) classification = "HEVC";

                                        // An unseen key creates a channel; a known key updates the
                                        // stored mapping of the existing channel.
                                        if (!channelHash.ContainsKey(key))
                                        {
                                            // New service
                                            Logger.Debug("new channel: " + name + " (" + key + ")");

                                            if (provider != null)
                                            {
                                                // The provider is XML-escaped and inserted just
                                                // before the closing tuning tag, so the stored
                                                // mapping carries it.
                                                tuning = tuning.Replace("</tuning>", "  <provider>" + SecurityElement.Escape(provider) + "</provider>\r\n</tuning>");
                                            }
                                            ChannelMapping cm = new ChannelMapping(recorder.CaptureSourceOID, 0, tuning, serviceType);

                                            Channel channel = new Channel();
                                            channel.Name = name;
                                            channel.Number = nextChannelNumber;
                                            // For ATSC-style services the major number replaces
                                            // the sequential number, but the sequential counter
                                            // still advances below.
                                            if (major != 0) channel.Number = major;
                                            channel.Minor = minor;
                                            channel.SetChannelMapping(recorder.CaptureSourceOID, cm);
                                            SetChannelEPG(channel, hasLCN, SID, TSID, ONID, true);

                                            // Only classified services consume a number, receive
                                            // groups and reach channelHash and the provisional
                                            // list.
                                            if (classification != "")
                                            {
                                                nextChannelNumber++;
                                                if (node.SelectSingleNode("major") != null)
                                                    encryptedStatus += " " + node.SelectSingleNode("major").InnerText + "." + node.SelectSingleNode("minor").InnerText;
                                                channel.Groups = GetDefaultGroups();
                                                // A non-empty provider on the mapping becomes an
                                                // extra group next to the defaults.
                                                if (cm.Provider != null && cm.Provider != "") channel.Groups.Add(cm.Provider);

                                                if (serviceType == 2 || serviceType == 10)
                                                {
                                                    channel.Groups.Add("Digital Radio");
                                                }

                                                // Recording the key makes a repeat of this service
                                                // later in the scan take the existing-channel path.
                                                channelHash[key] = channel;
                                                provisionalChannels.Add(channel);
                                            }
                                        }
                                        else
                                        {
                                            // Possibly changed service
                                            Logger.Debug("existing channel: " + name + " (" + key + ")");
                                            Channel channel = channelHash[key];
                                            // Only a channel with a nonzero OID gets its mapping
                                            // replaced and saved; every existing match still joins
                                            // the provisional list.
                                            if (channel.OID != 0)
                                            {
                                                if (provider != null)
                                                {
                                                    tuning = tuning.Replace("</tuning>", "  <provider>" + SecurityElement.Escape(provider) + "</provider>\r\n</tuning>");
                                                }
                                                string prevTuning = channel.GetChannelMapping(recorder.CaptureSourceOID).tuning;
                                                ChannelMapping cm = new ChannelMapping(recorder.CaptureSourceOID, 0, tuning, serviceType);
                                                channel.SetChannelMapping(recorder.CaptureSourceOID, cm);
                                                channel.Save();
                                            }
                                            provisionalChannels.Add(channel);
                                        }
                                    }
                                }

                                foreach (XmlNode node in xmlReturn.SelectNodes("/sdt/discovered"))
                                {
                                    // Each discovered element must carry key and name attributes,
                                    // otherwise the exception abandons the rest of this document.
                                    string key = node.Attributes["key"].InnerText;
                                    string name = node.Attributes["name"].InnerText;
                                    discoveredNames[key] = name;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // A parse failure is logged with the raw XML, and the scan carries on
                            // with the next poll.
                            Logger.Error(e.Message + ":\r\n" + XML);
                        }
                    }
                }

                // Stops the last stream still running after the loop ends.
                if (result != 0)
                {
                    recorder.StopStream(result);
                    result = 0;
                }

                try
                {
                    // Only the last SI document parsed supplies LCNs, and its entries apply to
                    // every provisional channel.
                    if (lastOutput != "")
                    {
                        XmlDocument lastXMLReturn = new XmlDocument();
                        lastXMLReturn.LoadXml(lastOutput);

                        // When the setting is false, only channels with OID 0 are renumbered.
                        bool updateChannelNumbers = SettingsHelper.GetInstance().GetSetting("/Settings/General/UpdateExistingChannelNumbers", true);
                        foreach (XmlNode node in lastXMLReturn.SelectNodes("/sdt/lcn"))
                        {
                            string key = node.Attributes["key"].InnerText;
                            int number = int.Parse(node.Attributes["number"].InnerText);
                            Logger.Verbose("looking for channel with key: " + key + " (for channel #" + number.ToString() + ")");
                            foreach (Channel thisChannel in provisionalChannels)
                            {
                                if (updateChannelNumbers || thisChannel.OID == 0)
                                {
                                    ChannelMapping cm = thisChannel.GetChannelMapping(recorder.CaptureSourceOID);
                                    // LCN keys use TSID:SID; for example TSID 3 and SID 100 give
                                    // "3:100", and every matching channel takes the LCN as its
                                    // number.
                                    string myKey = cm.TSID.ToString() + ":" + cm.SID.ToString();
                                    Logger.Verbose(" - candidate " + thisChannel.Name + " (" + key + ")");
                                    if (myKey == key)
                                        thisChannel.Number = number;
                                }
                            }
                        }
                        Logger.Verbose("LCNs updated");
                    }
                }
                catch (Exception e)
                {
                    // LCN failures are logged without failing the scan, so the completion status
                    // below is still set.
                    Logger.Error("Unexpected error handling discovered LCN: " + e.ToString());
                }

                // The count includes both new channels and updated existing ones.
                status = "Completed: (" + provisionalChannels.Count.ToString() + " channels found)";
                scanComplete = true;
            }
            catch (Exception e)
            {
                // Any unhandled error stops the open stream, with a failed stop only logged, and
                // still marks the scan complete.
                if (result != 0)
                {
                    try { recorder.StopStream(result); }
                    catch (Exception stopError) { Logger.Error("Failed to stop stream: " + stopError.Message); }
                }
                SetStatus("Error: " + e.Message);
                scanComplete = true;
            }
        }

        /// <summary>
        /// Builds the tuning XML for the device standard from a comma-separated transponder row and
        /// sets the status text as a side effect. The frequency and bandwidth arguments are
        /// overwritten for DVB-T and DVB-C, and service fields equal to 0 or false are left out.
        /// </summary>
        private string GetTuningFromString(string transponderInfo, int frequency, int bandwidth, int sid, int onid, int tsid, int serviceType, int major, int minor, bool encrypted)
        {
            string xml = "";
            xml += "<tuning>\r\n";
            // Any '>' in the standard name is removed before it is written into the element.
            xml += "  <type>" + deviceStandard.Replace(">","") + "</type>\r\n";
            string status = "";
            if (deviceStandard == "DVB-T")
            {
                // Rows marked "T2" in the third field take frequency and bandwidth from fields 0
                // and 1; other rows take them from fields 1 and 4.
                string[] transponderParams = transponderInfo.Split(new char[] { ',' });
                if (transponderParams[2] == "T2")
                {
                    frequency = int.Parse(transponderParams[0]);
                    bandwidth = int.Parse(transponderParams[1]);
                }
                else
                {
                    frequency = int.Parse(transponderParams[1]);
                    bandwidth = int.Parse(transponderParams[4]);
                }
                string fineTune = "";
                // With offsets enabled, bandwidth 7 shifts the frequency by 125 and bandwidth 8 by
                // 166; for example 506000 at bandwidth 8 with a negative offset becomes 505834.
                // The dots in the status text mark the direction.
                if (scanOffsets)
                {
                    fineTune = ".";
                    if (offset < 0)
                    {
                        fineTune = "..";
                        if (bandwidth == 7) frequency -= 125;
                        else
                        if (bandwidth == 8) frequency -= 166;
                    }
                    else
                    if (offset > 0)
                    {
                        fineTune = "...";
                        if (bandwidth == 7) frequency += 125;
                        else
                        if (bandwidth == 8) frequency += 166;
                    }
                }
                xml += "  <locator>\r\n";
                // Zero frequency or bandwidth is left out of the locator.
                if (frequency != 0)
                    xml += "    <frequency>" + frequency.ToString() + "</frequency>\r\n";
                if (bandwidth != 0)
                    xml += "    <bandwidth>" + bandwidth.ToString() + "</bandwidth>\r\n";

                xml += "  </locator>\r\n";
                status = "Scanning: " + frequency.ToString() + "KHz (" + bandwidth.ToString() + "MHz b/w" + fineTune + ")";
            }
            else
            if (deviceStandard == "DVB-S")
            {
                Logger.Debug(transponderInfo);
                // DVB-S rows are frequency, polarisation, symbol rate and FEC, with optional
                // system and modulation fields after them.
                string[] transponderParams = transponderInfo.Split(new char[] { ',' });
                frequency = int.Parse(transponderParams[0]);
                string polarization = transponderParams[1];
                string symbolRate = transponderParams[2];
                string fec = transponderParams[3];
                xml += "  <locator>\r\n";
                xml += "    <frequency>" + frequency.ToString() + "</frequency>\r\n";
                xml += "    <polarity>" + polarization + "</polarity>\r\n";
                xml += "    <symbol_rate>" + symbolRate + "</symbol_rate>\r\n";
                xml += "    <fec>" + fec + "</fec>\r\n";
                // A DiSEqC value of 5 writes the Unicable slot and frequency; any other value is
                // written as the diseqc type.
                if (recorder.DiSEqC == 5)
                {
                    xml += "    <diseqc_type>unicable</diseqc_type>\r\n";
                    xml += "    <unicable_slot>" + recorder.UnicableSlot.ToString() + "</unicable_slot>\r\n";
                    xml += "    <unicable_freq>" + recorder.UnicableSlotFreq.ToString() + "</unicable_freq>\r\n";
                }
                else
                    xml += "    <diseqc_type>" + recorder.DiSEqC.ToString() + "</diseqc_type>\r\n";
                // The LNB number is one-based, and the oscillator and switch values come from the
                // LNB selected by currentLNB.
                xml += "    <lnb>" + (currentLNB + 1).ToString() + "</lnb>\r\n";
                xml += "    <lowosc>" + recorder.LNBs[currentLNB].lnbLowOsc.ToString() + "</lowosc>\r\n";
                xml += "    <highosc>" + recorder.LNBs[currentLNB].lnbHighOsc.ToString() + "</highosc>\r\n";
                xml += "    <switch>" + recorder.LNBs[currentLNB].lnbSwitch.ToString() + "</switch>\r\n";

                // A fifth field other than "DVB-S" marks an extended entry, and the status is
                // tagged DVB-S2.
                if (transponderParams.Length > 4 && transponderParams[4] != "DVB-S")
                {
                    if (transponderParams[4].Contains("S2") )
                    {
                        // Both text-system branches take the modulation from field 5, so such rows
                        // need at least six fields.
                        xml += "    <modulation>" + transponderParams[5] + "</modulation>\r\n";
                    } else
                    if ( transponderParams[4].Contains("DVB-S") )
                    {
                        xml += "    <modulation>" + transponderParams[5] + "</modulation>\r\n";
                    }
                    else
                    if ( transponderParams[4].Contains("TURBO_8PSK"))
                    {
                        xml += "    <modulation>TURBO_8PSK</modulation>\r\n";
                    }
                    else
                    {
                        // A numeric field packs settings into bits: bits 0–1 give modulation, bits
                        // 3–4 rolloff, bit 7 pilot. For example 138 (0x8A) gives 8PSK, rolloff
                        // 0.25 and pilot 1; values outside the listed cases write no element.
                        int modVal = int.Parse(transponderParams[4]);
                        int modPos = (modVal) & 0x3;
                        int roOff = ((modVal) >> 0x3) & 0x3;
                        int pilot = ((modVal) >> 0x7) & 0x1;

                        if (modPos == 0x1)
                            xml += "    <modulation>QPSK</modulation>\r\n";
                        else if (modPos == 0x2)
                            xml += "    <modulation>8PSK</modulation>\r\n";

                        if (roOff == 0x0)
                            xml += "    <rolloff>0.35</rolloff>\r\n";
                        else if (roOff == 0x1)
                            xml += "    <rolloff>0.25</rolloff>\r\n";
                        else if (roOff == 0x2)
                            xml += "    <rolloff>0.20</rolloff>\r\n";

                        if (pilot == 0x0)
                            xml += "    <pilot>0</pilot>\r\n";
                        else if (pilot == 0x1)
                            xml += "    <pilot>1</pilot>\r\n";
                    }
                    status = "Scanning: " + frequency.ToString() + "/" + polarization + "/" + symbolRate + "/" + fec + " (DVB-S2)";
                }
                else
                    status = "Scanning: " + frequency.ToString() + "/" + polarization + "/" + symbolRate + "/" + fec;
                xml += "  </locator>\r\n";
            }
            else
            if (deviceStandard == "DVB-C")
            {
                // DVB-C rows take frequency, symbol rate, modulation and bandwidth from fields 1
                // to 4; field 0 is not used.
                string[] transponderParams = transponderInfo.Split(new char[] { ',' });
                frequency = int.Parse(transponderParams[1]);
                string symbolRate = transponderParams[2];
                string modulation = transponderParams[3];
                bandwidth = int.Parse(transponderParams[4]);
                xml += "  <locator>\r\n";
                xml += "    <frequency>" + frequency.ToString() + "</frequency>\r\n";
                xml += "    <bandwidth>" + bandwidth.ToString() + "</bandwidth>\r\n";
                xml += "    <symbol_rate>" + symbolRate + "</symbol_rate>\r\n";
                xml += "    <modulation>" + modulation + "</modulation>\r\n";
                xml += "  </locator>\r\n";
                status = "Scanning: " + frequency.ToString() + "/" + symbolRate + "/" + modulation;
            }
            else
            if (deviceStandard == "ATSC")
            {
                // ATSC uses only the first field as the physical channel.
                int physicalChannel = int.Parse(transponderInfo.Split(new char[] { ',' })[0]);
                xml += "  <locator>\r\n";
                xml += "    <physical_channel>" + physicalChannel.ToString() + "</physical_channel>\r\n";
                xml += "  </locator>\r\n";
                status = "Scanning physical channel " + physicalChannel.ToString();
            }
            else
            if (deviceStandard == "QAM")
            {
                Logger.Debug("transponderInfo: " + transponderInfo);
                string[] transponderParams = transponderInfo.Split(new char[] { ',' });
                int physicalChannel = int.Parse(transponderParams[0]);
                xml += "  <locator>\r\n";
                xml += "    <physical_channel>" + physicalChannel.ToString() + "</physical_channel>\r\n";
                // QAM rows need a second field, and only "8vsb" adds a modulation element.
                if (transponderParams[1] == "8vsb")
                {
                    xml += "    <modulation>8vsb</modulation>\r\n";
                }
                xml += "  </locator>\r\n";
                status = "Scanning physical channel " + physicalChannel.ToString();
            }

            // Service elements follow the locator, and each appears only when its value is nonzero
            // or true.
            if (sid != 0) xml += "  <service_id>" + sid.ToString() + "</service_id>\r\n";
            if (tsid != 0) xml += "  <tsid>" + tsid.ToString() + "</tsid>\r\n";
            if (onid != 0) xml += "  <onid>" + onid.ToString() + "</onid>\r\n";
            if (serviceType != 0) xml += "  <service_type>" + serviceType.ToString() + "</service_type>\r\n";
            if (encrypted) xml += "  <encrypted>true</encrypted>\r\n";

            xml += "</tuning>\r\n";

            // Every call, including the per-service calls during SDT parsing, refreshes the status
            // line with the running channel count.
            status += " (" + provisionalChannels.Count.ToString() + " channels found)";
            SetStatus(status);

            return xml;
        }

        /// <summary>
        /// Sets the current LNB's low, high and switch values from the prefixed LOF1, LOF2 and
        /// LOFSwitch entries. A missing key or unparsable value returns false, and any values
        /// assigned before the failure stay set.
        /// </summary>
        public override bool StoreLnbSettings(Dictionary<string, string> parameters, string prefix)
        {
            try
            {
                recorder.LNBs[currentLNB].lnbLowOsc = int.Parse(parameters[prefix + "LOF1"]);
                recorder.LNBs[currentLNB].lnbHighOsc = int.Parse(parameters[prefix + "LOF2"]);
                recorder.LNBs[currentLNB].lnbSwitch = int.Parse(parameters[prefix + "LOFSwitch"]);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A "0x" prefix selects base 16, for example "0x1F" gives 31; any other text goes through
        /// int.Parse and throws if it is not a decimal integer.
        /// </summary>
        int ParseInt(string val)
        {
            if (val.StartsWith("0x"))
                return Convert.ToInt32(val, 16);

            return int.Parse(val);
        }


        /// <summary>
        /// For example SID 1234 gives "Unknown 1234".
        /// </summary>
        string GetUnknownName(int sid) { return "Unknown " + sid.ToString(); }

        /// <summary>
        /// Produces the same DiSEqC and LNB elements that the DVB-S branch of GetTuningFromString
        /// writes, without the locator wrapper, using the current LNB index.
        /// </summary>
        public override string GetDiSEcC()
        {
            string xml = "";

            if (recorder.DiSEqC == 5)
            {
                xml += "    <diseqc_type>unicable</diseqc_type>\r\n";
                xml += "    <unicable_slot>" + recorder.UnicableSlot.ToString() + "</unicable_slot>\r\n";
                xml += "    <unicable_freq>" + recorder.UnicableSlotFreq.ToString() + "</unicable_freq>\r\n";
            }
            else
                xml += "    <diseqc_type>" + recorder.DiSEqC.ToString() + "</diseqc_type>\r\n";
            xml += "    <lnb>" + (currentLNB + 1).ToString() + "</lnb>\r\n";
            xml += "    <lowosc>" + recorder.LNBs[currentLNB].lnbLowOsc.ToString() + "</lowosc>\r\n";
            xml += "    <highosc>" + recorder.LNBs[currentLNB].lnbHighOsc.ToString() + "</highosc>\r\n";
            xml += "    <switch>" + recorder.LNBs[currentLNB].lnbSwitch.ToString() + "</switch>\r\n";

            return xml;
        }
    }
}
