/*
 * Finds the channels of one tuner device, first by running the executable named by
 * HDHomeRunRecorder.hdhrConfigExe with "discover" to learn the device's IP address and reading its
 * lineup.xml over HTTP. If that yields no channels, it starts a tuner scan with the same
 * executable and parses its text output instead. StartScan runs discovery synchronously, then
 * either fills xmlSourcedChannels and marks the scan done, or starts the scan process
 * asynchronously. Output from that process arrives on reader threads, which push lines into a
 * locked queue and update the status text. Callers then poll CheckForChannels to turn queued lines
 * into Channel objects carrying XML tuning data, and use IsScanComplete and GetStatusDescription
 * to follow progress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Security;
using System.Xml;
using NorveRix;

namespace TalneNia
{
    public class HDHomeRunScanningController : IChannelScanner
    {
        /// <summary>
        /// Supplies the DeviceIdentifier matched during discovery, the Tuner index passed to the
        /// scan, and the CaptureSourceOID put on every ChannelMapping built here.
        /// </summary>
        private HDHomeRunRecorder hdhrRecoder;
        /// <summary>
        /// Holds the discover process until it exits, then null, then the scan process whose
        /// HasExited CheckForChannels checks.
        /// </summary>
        private Process process;
        /// <summary>
        /// Stays null unless a discover line names this device; while it is null the lineup
        /// download is skipped.
        /// </summary>
        private string ipAddress;
        /// <summary>
        /// Last TSID read from scan output. Together with channelMapTable and channelMapNumber it
        /// persists across CheckForChannels calls, so each PROGRAM line is tagged with the most
        /// recent SCANNING and TSID lines queued before it.
        /// </summary>
        private string tsid = "";
        /// <summary>
        /// Filled by the output and error handlers on the process reader threads and drained by
        /// CheckForChannels; every access locks on the queue itself.
        /// </summary>
        private Queue<string> lines = new Queue<string>();
        
        private string channelMapTable = "";
        private string channelMapNumber = "";
        private string status = "Scan starting";
        /// <summary>
        /// Starts true; cleared when the scan's standard output ends, when lineup channels are
        /// found, or when they are handed out by CheckForChannels.
        /// </summary>
        private bool scanning = true;
        /// <summary>
        /// Channels read from lineup.xml. Once this is non-empty the scan process is not started,
        /// and CheckForChannels returns the whole list on every call.
        /// </summary>
        private List<Channel> xmlSourcedChannels = new List<Channel>();

        public HDHomeRunScanningController(HDHomeRunRecorder hdhrRecoder)
        {
            this.hdhrRecoder = hdhrRecoder;
        }


        /// <summary>
        /// Split treats commas and spaces both as separators and keeps the empty entries between
        /// adjacent ones, so token positions count those entries. The third token must equal the
        /// recorder's DeviceIdentifier, and the sixth is kept as the device address.
        /// </summary>
        private void HandleDiscoverData(Process process, DataReceivedEventArgs e)
        {
            if (e.Data != null && e.Data.StartsWith("hdhomerun device"))
            {
                string[] values = e.Data.Split(new char[] { ',',' '});
                if (values[2] == hdhrRecoder.DeviceIdentifier)
                {
                    ipAddress = values[5];
                }
            }
        }

        /// <summary>
        /// Error-stream lines are queued like output lines and also become the status text, so the
        /// newest error line is what GetStatusDescription reports until something else overwrites
        /// it.
        /// </summary>
        private void process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null)
            {
                lock (lines)
                {
                    lines.Enqueue(e.Data);
                }
                status = e.Data;
            }
        }

        /// <summary>
        /// A null Data marks the end of the redirected output stream, which is taken as the scan
        /// having finished; that null is not queued.
        /// </summary>
        private void process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null)
            {
                scanning = false;
                return;
            }
            // Lines starting with "failed" in any letter case become the status at once and are
            // still queued, so CheckForChannels sets the same status again when it drains them.
            if (e.Data.ToLower().StartsWith("failed"))
            {
                status = e.Data;
            }
            lock (lines)
            {
                lines.Enqueue(e.Data);
            }
        }

        #region IChannelScanner Members

        /// <summary>
        /// Always returns true with an empty reason; download and parse failures are only logged
        /// and lead to the scan fallback.
        /// </summary>
        public bool StartScan(out string reason)
        {
            reason = "";
            ProcessStartInfo processStart = new ProcessStartInfo();
            processStart.FileName = HDHomeRunRecorder.hdhrConfigExe;
            processStart.Arguments = "discover";
            
            process = new Process();
            process.StartInfo = processStart;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.CreateNoWindow = true;
            // The handler is attached before Start so no discover output is missed;
            // BeginOutputReadLine is only valid after Start.
            process.OutputDataReceived += (sender, args) => HandleDiscoverData(process, args);
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The parameterless WaitForExit also waits for the asynchronous output events to
            // finish, so ipAddress is settled before it is tested below.
            process.WaitForExit(); //force waiting
            process = null;
            if (ipAddress != null)
            {
                try
                {
                    string url = "http://"+ipAddress+"/lineup.xml?show=unprotected";
                    Logger.Debug("Looking for line up at " + url);
                    WebClient wc = new WebClient();
                    string data = wc.DownloadString(url);
                    // If the unprotected lineup contains no "Program" text, the full lineup is
                    // fetched instead.
                    if (data == null || !data.Contains("Program"))
                    {
                        url = "http://" + ipAddress + "/lineup.xml";
                        Logger.Debug("Looking for line up at " + url);
                        wc = new WebClient();
                        data = wc.DownloadString(url);
                    }
                    // Keyed by channel number, so a later Program with the same number replaces an
                    // earlier one, and the channels come out in ascending number order.
                    SortedList<int, Channel> channels = new SortedList<int, Channel>();
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(data);
                    XmlNodeList nodes = doc.SelectNodes("/Lineup/*");
                    foreach (XmlNode node in nodes)
                    {
                        if (node.Name == "Program")
                        {
                            string channelName = node.SelectSingleNode("GuideName").InnerText;
                            string channelNumber = node.SelectSingleNode("GuideNumber").InnerText;
                            // The guide number serves as both service_id and sid; tsid, map and
                            // chan are written as 0 because the lineup gives no tuning location.
                            string channelSubNumber = channelNumber;
                            string tuning = "";
                            tuning +=
                            "<tuning>\r\n" +
                            "  <type>HDHR</type>\r\n" +
                            "  <service_id>" + channelSubNumber + "</service_id>\r\n" +
                            "  <locator>\r\n" +
                            "    <sid>" + channelSubNumber + "</sid>\r\n" +
                            "    <tsid>0</tsid>\r\n" +
                            "    <map>0</map>\r\n" +
                            "    <chan>0</chan>\r\n" +
                            "    <name>" + SecurityElement.Escape(channelName) + "</name>\r\n" +
                            "  </locator>\r\n" +
                            "</tuning>\r\n";
                            // int.Parse throws on a guide number that is not a plain integer. The
                            // catch below then discards the whole lineup, because channels reach
                            // xmlSourcedChannels only after this loop, and the tuner scan runs
                            // instead.
                            int number = int.Parse(channelSubNumber);
                            int subOrder = 1;
                            ChannelMapping channelMapping = new ChannelMapping(hdhrRecoder.CaptureSourceOID, number, tuning, subOrder);

                            Channel channel = new Channel();
                            channel.Name = channelName;
                            channel.Number = number;
                            channel.SetChannelMapping(hdhrRecoder.CaptureSourceOID, channelMapping);
                            channel.Groups.Add("CableCard Channels");
                            channels[number] = channel;
                        }
                    }
                    foreach (Channel channel in channels.Values)
                    {
                        xmlSourcedChannels.Add(channel);
                    }
                }
                catch (Exception e)
                {
                    Logger.Debug("Unable to download lineup.xml: " + e.ToString()); //were unable to get the xml file
                }
            }
            if (xmlSourcedChannels.Count == 0)
            {
                scanning = true;
                processStart = new ProcessStartInfo();
                processStart.FileName = HDHomeRunRecorder.hdhrConfigExe;
                // With Tuner 1, for example, the arguments end in "scan /tuner1".
                processStart.Arguments = hdhrRecoder.DeviceIdentifier + " scan /tuner" + hdhrRecoder.Tuner;
                
                process = new Process();
                process.StartInfo = processStart;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.CreateNoWindow = true;
                // The handlers are attached before Start, and the scan is not waited on; its
                // progress is read through CheckForChannels.
                process.OutputDataReceived += new DataReceivedEventHandler(process_OutputDataReceived);
                process.ErrorDataReceived += new DataReceivedEventHandler(process_ErrorDataReceived);
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            } else {
                scanning = false;
                status = "Scan Complete";
            }
            return true;
        }

        public void StopScan()
        {
            
        }

        public bool IsScanComplete()
        {
            // True once the scan output has ended or lineup channels exist.
            return (!scanning || xmlSourcedChannels.Count > 0);
        }

        /// <summary>
        /// In lineup mode this returns the full list on each call. In scan mode it returns only
        /// channels parsed from lines queued since the previous call, so callers must gather
        /// results across calls.
        /// </summary>
        public List<Channel> CheckForChannels()
        {
            List<Channel> channels = new List<Channel>();
            if (xmlSourcedChannels.Count > 0)
            {
                channels.AddRange(xmlSourcedChannels);
                scanning = false;
            }
            else
            {
                try
                {
                    while (true)
                    {
                        string line;
                        // The lock covers only the dequeue, so the handlers can keep queueing
                        // while a line is parsed.
                        lock (lines)
                        {
                            if (lines.Count == 0)
                            {
                                break;
                            }
                            line = lines.Dequeue();
                        }
                        if (line.StartsWith("SCANNING"))
                        {
                            //SCANNING: 527250000 (us-bcast:20)
                            status = line;
                            // For "SCANNING: 527250000 (us-bcast:20)" the text after '(' is
                            // "us-bcast:20)". Splitting it gives "us-bcast:20" as the first entry,
                            // so the table becomes "us-bcast" and the number "20".
                            string scannCmd = line.Substring(line.IndexOf('(') + 1);
                            string[] scannSplit = scannCmd.Split(new char[] { ',', ' ', ')' });
                            channelMapTable = scannSplit[0].Substring(0, scannSplit[0].IndexOf(':'));
                            channelMapNumber = scannSplit[0].Substring(scannSplit[0].IndexOf(':') + 1);
                        }
                        else if (line.ToLower().StartsWith("failed"))
                        {
                            status = line;
                        }
                        else if (line.StartsWith("TSID"))
                        {
                            // Takes everything from two characters past the first colon, skipping
                            // the colon and one following space.
                            tsid = line.Substring(line.IndexOf(":") + 2);
                        }
                        else if (line.StartsWith("PROGRAM"))
                        {
                            //PROGRAM 1250: 35.1 KCVU-DT (encrypted)
                            //PROGRAM 502: 0 (no data)
                            //PROGRAM 11: 0 (control)
                            string[] programSplit = line.Split(new char[] { ':' });
                            // For "PROGRAM 1250: 35.1 KCVU-DT (encrypted)" this yields sub number
                            // "1250", channel number "35.1" and name "KCVU-DT (encrypted)".
                            programSplit[1] = programSplit[1].Trim();
                            string channelSubNumber = programSplit[0].Substring(programSplit[0].IndexOf(' ') + 1);
                            string channelNumber = programSplit[1].Substring(0, programSplit[1].IndexOf(' '));
                            string channelName = programSplit[1].Substring(programSplit[1].IndexOf(' ') + 1);
                            bool encrypted = false;
                            // Removing " (encrypted)" here means the later "(encrypted)" test
                            // matches only a marker without the leading space. Channels whose
                            // marker is removed are kept and get an encrypted element in their
                            // tuning XML.
                            if (channelName.Contains("(encrypted"))
                            {
                                channelName = channelName.Replace(" (encrypted)", "");
                                encrypted = true;
                            }
                            bool skipChannel = false;
                            // For example, "PROGRAM 502: 0 (no data)" gives the name "(no data)"
                            // and is dropped; control entries and empty names are dropped too.
                            if (channelName.Contains("(no data)"))
                            {
                                skipChannel = true;
                            }
                            if (channelName.Contains("(encrypted)"))
                            {
                                skipChannel = true;
                            }
                            if (channelName.Contains("(control)"))
                            {
                                skipChannel = true;
                            }
                            if (channelName == "")
                            {
                                skipChannel = true;
                            }

                            if (!skipChannel)
                            {
                                string tuning = "";
                                tuning +=
                                "<tuning>\r\n" +
                                "  <type>HDHR</type>\r\n" +
                                "  <service_id>" + channelSubNumber + "</service_id>\r\n" +
                                "  <locator>\r\n" +
                                "    <sid>" + channelSubNumber + "</sid>\r\n" +
                                "    <tsid>" + tsid + "</tsid>\r\n" +
                                "    <map>" + channelMapTable + "</map>\r\n" +
                                "    <chan>" + channelMapNumber + "</chan>\r\n" +
                                "  </locator>\r\n";
                                if (encrypted)
                                {
                                    tuning +=
                                "  <encrypted>true</encrypted>\r\n";
                                }
                                tuning +=
                                "</tuning>\r\n";

                                // In the 1250 example, "35.1" fails TryParse, so the channel keeps
                                // number 1250.
                                int number = int.Parse(channelSubNumber);
                                // A channel number of "0" means none was given, so the program
                                // number is used instead, as it is when the number is not a plain integer.
                                int parsedNumber;
                                if (channelNumber != "0" && int.TryParse(channelNumber, out parsedNumber))
                                {
                                    number = parsedNumber;
                                }
                                int subOrder = 1;
                                ChannelMapping channelMapping = new ChannelMapping(hdhrRecoder.CaptureSourceOID, number, tuning, subOrder);

                                Channel channel = new Channel();
                                channel.Name = channelName;
                                channel.Number = number;
                                channel.SetChannelMapping(hdhrRecoder.CaptureSourceOID, channelMapping);
                                channels.Add(channel);
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    // Any parse error ends the drain for this call. The line being parsed is lost,
                    // channels built before it are still returned, and later lines stay queued for
                    // the next call.
                    Logger.Error("Unexpected error in timer_tick: " + exc.ToString());
                }
                // Once the scan process has exited, the status reads complete; both paths return
                // only the channels gathered in this call.
                if (process.HasExited)
                {
                    status = "Scan Complete";
                    return channels;
                }
                
            }
            return channels;
        }

        public string GetStatusDescription()
        {
            // Starts as "Scan starting" and then holds the last text set by a handler or by line
            // parsing.
            return status;
        }

        #endregion
        
    }
}
