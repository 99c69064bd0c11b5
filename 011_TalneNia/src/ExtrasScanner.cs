/*
 * Turns the channel entries of an XML file, whose path comes from the recorder, into provisional
 * channels that each carry a generated tuning locator and are exposed through the scanner
 * interface. GetScanParameters loads the file and asks for an "epg" string for each channel entry
 * whose name is the "{channel-name}" placeholder. StartScan reads the file again and builds
 * channels in one of two ways: placeholder entries expand into a whole Schedules Direct or XMLTV
 * lineup, and every other entry becomes one channel. The channels go into provisionalChannels and
 * any icon URLs into channelIconUrls, and StartScan then sets scanComplete. GetScanStatus hands
 * out the channel list only after that flag is set, and PreSave requests downloads of the icons
 * collected during the scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Xml;

namespace TalneNia
{
    public class ExtrasScanner
        : TalneNia.Recorders.ScannerBase, NorveRix.IChannelScanner
    {
        /// <summary>
        /// Supplies the file path (Filename) and the OID that keys every channel mapping built by
        /// this scanner.
        /// </summary>
        protected ExtrasRecorder recorder;
        /// <summary>
        /// Set at the end of StartScan whether or not loading succeeded, and by StopScan;
        /// GetScanStatus returns channels only once it is true.
        /// </summary>
        protected bool scanComplete;

        /// <summary>
        /// Text reported by GetScanStatus; SetStatus replaces it.
        /// </summary>
        protected string status = "";

        /// <summary>
        /// Channels built by StartScan, in the order of the channel elements and lineup mappings.
        /// </summary>
        protected List<NorveRix.Channel> provisionalChannels = new List<NorveRix.Channel>();
        /// <summary>
        /// Holds icon URLs only for manually defined channels that have an icon child element;
        /// PreSave reads it.
        /// </summary>
        protected Dictionary<NorveRix.Channel, string> channelIconUrls = new Dictionary<NorveRix.Channel, string>();

        public ExtrasScanner(ExtrasRecorder recorder)
        {
            this.recorder = recorder;
        }

        private void SetStatus(string status)
        {
            lock (this.status)
            {
                this.status = status;
            }
        }

        #region IChannelScanner Members

        /// <summary>
        /// Gets the parameters required on a per-scan basis; called to fill the settings panel
        /// </summary>
        public List<NorveRix.ScannerParameter> GetScanParameters()
        {
            // Stays empty when the file is missing or fails to load, so the caller then gets no
            // per-scan parameters.
            List<NorveRix.ScannerParameter> parms = new List<NorveRix.ScannerParameter>();
            if (File.Exists(recorder.Filename))
            {
                XmlDocument extrasDoc = new XmlDocument();
                try
                {
                    extrasDoc.Load(recorder.Filename);
                    NextChannelNumber();

                    // Determine whether or not we need an EPG
                    foreach (XmlNode dynamicChannelNode in extrasDoc.SelectNodes("/extras/channel"))
                    {
                        // Each placeholder element adds its own "epg" entry, so a file with two
                        // such elements yields two. A missing name attribute throws here, and the
                        // catch below then returns whatever was added before the failure.
                        if (dynamicChannelNode.Attributes["name"].InnerText == "{channel-name}")
                        {
                            parms.Add(new NorveRix.ScannerParameter("epg", NorveRix.ScannerParameterType.SingleString, null, true));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Load and attribute errors are only logged; the partly filled list is still
                    // returned.
                    NorveRix.Logger.Error("Error loading extra.xml:  " + ex.ToString());                    
                }
                
            }
            return parms;

        }

        /// <summary>
        /// The status text is always returned, but the channel list stays empty until scanComplete.
        /// After that the caller receives the provisionalChannels list itself, not a copy.
        /// </summary>
        public List<NorveRix.Channel> GetScanStatus(out string status)
        {
            status = this.status;
            List<NorveRix.Channel> chans = new List<NorveRix.Channel>();
            if (scanComplete)
            {
                chans = provisionalChannels;
            }
            return chans;
        }

        /// <summary>
        /// Determine whether or not the channel scanning operation is complete
        /// </summary>
        public bool ScanComplete()
        {
            return scanComplete;
        }

        /// <summary>
        /// Converts text with the type's TypeDescriptor converter using the invariant culture, so
        /// "12" becomes 12 for int. Text the converter rejects throws, and inside StartScan that
        /// aborts the scan through its catch.
        /// </summary>
        public static T GetTfromString<T>(string mystring)
        {
            var foo = System.ComponentModel.TypeDescriptor.GetConverter(typeof(T));
            return (T)(foo.ConvertFromInvariantString(mystring));
        }


        /// <summary>
        /// Returns true only when the file exists and every channel element is processed without an
        /// exception. A missing file gives false with an empty reason. scanComplete is set in every
        /// case, so callers polling ScanComplete stop waiting.
        /// </summary>
        public bool StartScan(Dictionary<string, string> parameters, out string reason)
        {
            reason = "";
            bool ret = false;
            if (File.Exists(recorder.Filename))
            {
                // Get the existing channels
                Dictionary<string, List<NorveRix.Channel>> lineupChans = new Dictionary<string, List<NorveRix.Channel>>();                

                // Keyed by the FormattedNumber of every saved channel; only the Schedules Direct
                // branch consults it, to detect a number collision.
                Dictionary<string, NorveRix.Channel> existingChans 
                    = new Dictionary<string, NorveRix.Channel>();

                foreach (NorveRix.Channel c in NorveRix.Channel.LoadAll())
                {
                    existingChans[c.FormattedNumber] = c;
                }

                // Open up the extra.xml doc

                XmlDocument extrasDoc = new XmlDocument();
                try
                {
                    string xml = File.ReadAllText(recorder.Filename);

                    extrasDoc.LoadXml(xml);

                    // Counter for channels that bring no usable number. It rises by one each time
                    // it is used, across all elements in file order: starting at 500, the first
                    // such channel gets 500 and the next 501.
                    int channelNumber = NextChannelNumber();


                    foreach (XmlNode dynamicChannelNode in extrasDoc.SelectNodes("/extras/channel"))
                    {

                        // Default used when the element has no service_type attribute; otherwise
                        // the attribute text is parsed as an int.
                        int stype= 4121;
                        if(dynamicChannelNode.Attributes["service_type"] != null)
                        {
                            stype = GetTfromString<int>(dynamicChannelNode.Attributes["service_type"].InnerText);
                        }
                        // Stays "stream" unless the output attribute is exactly "url" or "m3u8";
                        // any other value, such as "hls", falls back to "stream".
                        string output = "stream";
                        if(dynamicChannelNode.Attributes["output"] != null)
                        {
                            if(dynamicChannelNode.Attributes["output"].InnerText == "url")
                            {
                                output = "url";
                            } else if (dynamicChannelNode.Attributes["output"].InnerText == "m3u8")
                            {
                                output = "m3u8";
                            }
                        }

                        // An element without a name attribute makes InnerText throw on null, which
                        // ends the whole scan through the catch below.
                        string chname = dynamicChannelNode.Attributes["name"].InnerText;
                        

                        
                        if (chname == "{channel-name}")
                        {
                            // Both child elements are required; if either is missing,
                            // SelectSingleNode returns null and reading InnerText throws.
                            string command = dynamicChannelNode.SelectSingleNode("command").InnerText;
                            string args = dynamicChannelNode.SelectSingleNode("args").InnerText;

                            // Without an "epg" parameter a placeholder element produces no
                            // channels at all.
                            if (parameters.ContainsKey("epg"))
                            {
                                string lineupID = parameters["epg"];

                                if (lineupID.StartsWith("schedulesdirect-"))
                                {
                                    // Keeps everything after the first '-':
                                    // "schedulesdirect-ABC-123" gives "ABC-123", which is then
                                    // matched as a substring of each lineup's uri.
                                    string sdUri = lineupID.Substring(lineupID.IndexOf('-') + 1);

                                    var epgsource = new SchedulesDirectJSONEPGSource();

                                    foreach (SchedulesDirectJSONEPGSource.SchedulesDirectLineup lineup in epgsource.GetExistingLineups())
                                    {
                                        if(lineup.uri.Contains(sdUri))
                                        {
                                            foreach(SchedulesDirectJSONEPGSource.SchedulesDirectMapping mapping in epgsource.GetChannelsForLineup(lineup))
                                            {
                                                NorveRix.Channel k = epgsource.CreateChannelFromMapping(mapping);

                                                // A lineup channel is renumbered from the counter
                                                // when its number is 0, or when its number as text
                                                // equals the FormattedNumber of an already saved
                                                // channel.
                                                if(k.Number == 0 || existingChans.ContainsKey(k.Number.ToString()))
                                                {
                                                    k.Number = channelNumber;
                                                    ++channelNumber;
                                                }

                                                // The locator values pass through
                                                // SecurityElement.Escape, so characters such as & or
                                                // < in a name, command or args keep the markup well
                                                // formed.
                                                string fakeStream = "";
                                                fakeStream += "<tuning>\r\n";
                                                fakeStream += "  <type>EXTRA</type>\r\n";
                                                fakeStream += "  <locator>\r\n";
                                                fakeStream += "    <name>" + SecurityElement.Escape(k.Name) + "</name>\r\n";
                                                fakeStream += "    <command>" + SecurityElement.Escape(command) + "</command>\r\n";
                                                fakeStream += "    <args>" + SecurityElement.Escape(args) + "</args>\r\n";
                                                fakeStream += "    <output>" + SecurityElement.Escape(output) + "</output>\r\n";
                                                fakeStream += "  </locator>\r\n";
                                                fakeStream += "</tuning>\r\n";
                                    
                                                // In this branch the mapping takes the lineup's
                                                // major number, not k.Number, so a channel
                                                // renumbered above still maps under the lineup's
                                                // number.
                                                var mapp = new NorveRix.ChannelMapping(recorder.GetOID(), mapping.major, fakeStream,stype);

                                                k.SetChannelMapping(recorder.GetOID(), mapp);

                                                // Add to the left panel, too
                                                if (!lineupChans.ContainsKey("EXTRA Channels"))
                                                {
                                                    lineupChans["EXTRA Channels"] = new List<NorveRix.Channel>();
                                                }
                                                lineupChans["EXTRA Channels"].Add(k);
                                                k.Groups.Add("EXTRA Channels");

                                                if (dynamicChannelNode.Attributes["group"] != null)
                                                {
                                                    string group = dynamicChannelNode.Attributes["group"].InnerText;
                                                    if (!lineupChans.ContainsKey(group))
                                                    {
                                                        lineupChans[group] = new List<NorveRix.Channel>();
                                                    }
                                                    lineupChans[group].Add(k);
                                                    k.Groups.Add(group);
                                                }

                                                provisionalChannels.Add(k);
                                            }
                                            // Only the first lineup whose uri contains the
                                            // requested text is expanded.
                                            break;
                                        }
                                    }
                                    continue; // Don't work here anymore
                                } else if(lineupID.StartsWith("xmltv-"))
                                {
                                    var epgsource = new XmltvEPGSource();

                                    // Unlike the Schedules Direct branch, XMLTV channels are
                                    // renumbered only when their number is 0; there is no check
                                    // against saved channels, and the mapping uses k.Number.
                                    foreach (var mapping in GetEPGMappings(lineupID))
                                    {
                                        NorveRix.Channel k = epgsource.CreateChannelFromMapping(mapping as XmltvEPGSource.XmltvMapping);
                                        if (k.Number == 0)
                                        {
                                            k.Number = channelNumber;
                                            ++channelNumber;
                                        }

                                        string fakeStream = "";
                                        fakeStream += "<tuning>\r\n";
                                        fakeStream += "  <type>EXTRA</type>\r\n";
                                        fakeStream += "  <locator>\r\n";
                                        fakeStream += "    <name>" + SecurityElement.Escape(k.Name) + "</name>\r\n";
                                        fakeStream += "    <command>" + SecurityElement.Escape(command) + "</command>\r\n";
                                        fakeStream += "    <args>" + SecurityElement.Escape(args) + "</args>\r\n";
                                        fakeStream += "    <output>" + SecurityElement.Escape(output) + "</output>\r\n";
                                        fakeStream += "  </locator>\r\n";
                                        fakeStream += "</tuning>\r\n";

                                        var mapp = new NorveRix.ChannelMapping(recorder.GetOID(), k.Number, fakeStream, stype);

                                        k.SetChannelMapping(recorder.GetOID(), mapp);
                                        // Add to the left panel, too
                                        if (!lineupChans.ContainsKey("EXTRA Channels"))
                                        {
                                            lineupChans["EXTRA Channels"] = new List<NorveRix.Channel>();
                                        }
                                        lineupChans["EXTRA Channels"].Add(k);
                                        k.Groups.Add("EXTRA Channels");

                                        if (dynamicChannelNode.Attributes["group"] != null)
                                        {
                                            string group = dynamicChannelNode.Attributes["group"].InnerText;
                                            if (!lineupChans.ContainsKey(group))
                                            {
                                                lineupChans[group] = new List<NorveRix.Channel>();
                                            }
                                            lineupChans[group].Add(k);
                                            k.Groups.Add(group);
                                        }

                                        provisionalChannels.Add(k);
                                    }

                                }
                            }

                        }
                        else // manually looked-up channel
                        {
                            NorveRix.Channel chan = new NorveRix.Channel();

                            // "5.2" gives Number 5 and Minor 2, and "5" gives Number 5 and Minor
                            // 0. Text that int.Parse rejects throws and ends the scan. An explicit
                            // number does not advance the counter.
                            if (dynamicChannelNode.Attributes["number"] != null)
                            {
                                string num = dynamicChannelNode.Attributes["number"].InnerText;
                                if (num.Contains("."))
                                {
                                    string whole = num.Substring(0, num.IndexOf('.'));
                                    string part = num.Substring(num.IndexOf('.') + 1);
                                    chan.Number = int.Parse(whole);
                                    chan.Minor = int.Parse(part);
                                }
                                else
                                {
                                    chan.Number = int.Parse(num);
                                    chan.Minor = 0;
                                }
                            }
                            else
                            {
                                // With no number attribute, the channel takes the next counter
                                // value; Minor is left at the Channel default.
                                chan.Number = channelNumber;
                                ++channelNumber;
                            }
                            chan.Name =chname;

                            string command = dynamicChannelNode.SelectSingleNode("command").InnerText;
                            string args = dynamicChannelNode.SelectSingleNode("args").InnerText;

                            string fakeStream = "";
                            fakeStream += "<tuning>\r\n";
                            fakeStream += "  <type>EXTRA</type>\r\n";
                            fakeStream += "  <locator>\r\n";
                            fakeStream += "    <name>" + SecurityElement.Escape(chan.Name) + "</name>\r\n";
                            fakeStream += "    <command>" + SecurityElement.Escape(command) + "</command>\r\n";
                            fakeStream += "    <args>" + SecurityElement.Escape(args) + "</args>\r\n";
                            fakeStream += "    <output>" + SecurityElement.Escape(output) + "</output>\r\n";
                            fakeStream += "  </locator>\r\n";
                            fakeStream += "</tuning>\r\n";

                            NorveRix.ChannelMapping mapping = new NorveRix.ChannelMapping(recorder.GetOID(), chan.Number, fakeStream,stype);

                            chan.SetChannelMapping(recorder.GetOID(), mapping);
                            // Add to the left panel, too
                            if (!lineupChans.ContainsKey("EXTRA Channels"))
                            {
                                lineupChans["EXTRA Channels"] = new List<NorveRix.Channel>();
                            }
                            lineupChans["EXTRA Channels"].Add(chan);
                            chan.Groups.Add("EXTRA Channels");

                            if (dynamicChannelNode.Attributes["group"] != null)
                            {
                                string group = dynamicChannelNode.Attributes["group"].InnerText;
                                if (!lineupChans.ContainsKey(group))
                                {
                                    lineupChans[group] = new List<NorveRix.Channel>();
                                }
                                lineupChans[group].Add(chan);
                                chan.Groups.Add(group);
                            }

                            provisionalChannels.Add(chan);

                            // The icon URL is recorded for PreSave only in this manual branch;
                            // lineup channels get none here.
                            if (dynamicChannelNode.SelectSingleNode("icon") != null)
                            {
                                channelIconUrls[chan] = dynamicChannelNode.SelectSingleNode("icon").InnerText;
                            }
                            
                        }
                    }

                    // Reached only when every channel element has been processed without an
                    // exception.
                    ret = true;
                    
                }
                catch (Exception ex)
                {
                    NorveRix.Logger.Error("Error loading extra.xml: " + ex.ToString());
                    // Channels added before the failing element stay in provisionalChannels and
                    // become visible through GetScanStatus once scanComplete is set below.
                    reason = "Error in " + Path.GetFileName(recorder.Filename) + ": " + ex.Message;
                }
            }

            scanComplete = true;

            return ret;
        }

        /// <summary>
        /// Only sets the flag; StartScan does all of its work before returning.
        /// </summary>
        public void StopScan()
        {
            scanComplete = true;
        }

        /// <summary>
        /// For each recorded icon, builds a target path under the user data directory in
        /// media/channels and asks the recording service to download it when that file does not yet
        /// exist. Errors are caught per channel, so one bad URL does not stop the remaining
        /// downloads.
        /// </summary>
        public void PreSave()
        {
            foreach (NorveRix.Channel channel in channelIconUrls.Keys)
            {
                string url = channelIconUrls[channel];
                try
                {
                    // These characters are removed from the channel name to form the file name, so
                    // "News: 24/7" becomes "News 247".
                    string[] badFileNameChars = { ":", "/", "?", "*", "'", "%", ">", "<", "|" };
                    string channelName = channel.Name;

                    foreach (string invalidChar in badFileNameChars)
                        channelName = channelName.Replace(invalidChar, "");

                    string extension = ".png"; // default

                    // ".jpg" anywhere in the URL selects the jpg extension; every other URL gets
                    // png.
                    if(url.Contains(".jpg"))
                    {
                        extension = ".jpg";
                    }

                    if(!url.StartsWith("http"))
                    {
                        url = "http://" + url;
                    }

                    // The data directory string is joined directly to "media", so it must already
                    // end with a separator.
                    string filename = NorveRix.SettingsHelper.GetInstance().GetUserDataDirectory() +
                        "media" + 
                        System.IO.Path.DirectorySeparatorChar + "channels" +
                        System.IO.Path.DirectorySeparatorChar + 
                        channelName +
                        extension;

                    if (!File.Exists(filename))
                    {
                        NorveRix.Logger.Debug("Downloading " + url + " to " + filename);
                        // The download is requested through GetExtraInfo("DownloadAsync", ...)
                        // with the target path and the URL joined by '~' in a single string.
                        RecordingServiceProxy.GetInstance().GetExtraInfo("DownloadAsync", filename + "~" + url);
                     
                    }
                }
                catch (UriFormatException ex)
                {
                    NorveRix.Logger.Error("Bad icon URL (" + url + "): " + ex.ToString());
                
                }
                catch (Exception ex)
                {
                    NorveRix.Logger.Error("Error downloading icon: " + ex.ToString());
                }
            }
        }

       

        #endregion
    }
}
