/*
 * Wraps one channel's tuning XML string and turns it into display text and numeric service
 * identifiers. ReadableType and ReadableSummary parse the XML again on every call. If parsing or a
 * node lookup throws, they return whatever text was built so far, often an empty string. The SID,
 * ONID, TSID, Encrypted, Provider and Locator properties share one lazily filled cache. A value of
 * -1, or an empty locator, means not yet read, and the first such read runs ExtractTuningCache,
 * which fills all of them at once. ReadableSummary reads SID and Encrypted itself, so building a
 * summary also fills that cache.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml;

namespace NorveRix
{
    /// <summary>
    /// Fields captureSourceOID, channelNumber and tuning are public and writable, and the cached
    /// identifiers are not refreshed if tuning is reassigned after the first property read.
    /// </summary>
    public class ChannelMapping
    {
        public int captureSourceOID;
        public int channelNumber;
        /// <summary>
        /// XML document with a /tuning root. ReadableSummary switches on /tuning/type and most of
        /// its branches read children of /tuning/locator, while the service identifiers sit
        /// directly under /tuning.
        /// </summary>
        public string tuning;

        /// <summary>
        /// Same value that ReadableSummary labels "(MPEG-2)" when includeServiceType is set.
        /// </summary>
        public const int SERVICE_TYPE_MPEG2 = 0x1;

        public int serviceType;
        /// <summary>
        /// Only ever set to true, by ExtractTuningCache, when a /tuning/encrypted element exists,
        /// whatever that element contains.
        /// </summary>
        private bool encrypted = false;
        /// <summary>
        /// -1 means not yet extracted. ExtractTuningCache resets onid, tsid and sid to 0 before
        /// parsing, so after one attempt they never return to -1 and no later read re-parses, even
        /// if that parse threw.
        /// </summary>
        private int onid = -1;
        private int tsid = -1;
        private int sid = -1;
        /// <summary>
        /// Empty means not yet extracted for the Locator getter. It also stays empty when the XML
        /// has no locator element, so such mappings re-parse on every Locator read.
        /// </summary>
        private string locator = "";
        private string provider = "";
        /// <summary>
        /// Caller-supplied text that this class only stores and exposes through CachedInfo.
        /// </summary>
        private string cachedInfo = "";

        /// <summary>
        /// Leaves cachedInfo as an empty string and all identifiers unread.
        /// </summary>
        public ChannelMapping(int captureSourceOID, int channelNumber, string tuning, int serviceType)
        {
            this.captureSourceOID = captureSourceOID;
            this.channelNumber = channelNumber;
            this.tuning = tuning;
            this.serviceType = serviceType;
        }

        public ChannelMapping(int captureSourceOID, int channelNumber, string tuning, int serviceType, string cachedInfo)
        {
            this.captureSourceOID = captureSourceOID;
            this.channelNumber = channelNumber;
            this.tuning = tuning;
            this.serviceType = serviceType;
            this.cachedInfo = cachedInfo;
        }

        /// <summary>
        /// Treats a lowercase 0x prefix as hex, since Convert.ToInt32 with base 16 accepts that
        /// prefix, so "0x1F" gives 31, as does "31". Any other text goes to int.Parse, which throws
        /// on non-numeric or out-of-range input.
        /// </summary>
        private int ParseInt(string val)
        {
            if (val.StartsWith("0x"))
            {
                return Convert.ToInt32(val, 16);
            }
            
            // Is dec
            return int.Parse(val);
        }

        /// <summary>
        /// Returns the /tuning/type text, or an empty string when the XML is malformed or has no
        /// type element, because both cases throw inside the try.
        /// </summary>
        public string ReadableType()
        {
            string result = "";
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(tuning);
                result = xmlDoc.SelectSingleNode("/tuning/type").InnerText;
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Builds a one-line description whose layout depends on /tuning/type, then adds "
        /// (Encrypted)" and, if asked, a codec label. Every exception, including a missing required
        /// node in the chosen branch, is swallowed, and the text built up to that point is returned
        /// without the later suffixes.
        /// </summary>
        public string ReadableSummary(bool includeServiceType = false)
        {
            string result = "";
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(tuning);

                // On non-Windows, a locator conf element gives a first summary of conf plus SID.
                // Most branches below overwrite it, but it survives for unlisted types, for SATIP
                // (which appends after it), for SAT>IP without a url, or when /tuning/type is
                // missing, because that null lookup throws and the catch returns it.
                if (!RuntimePlatform.IsWindows())
                {
                    // DVB tuning on non-Windows platforms
                    if (xmlDoc.SelectSingleNode("/tuning/locator/conf") != null)
                    {
                        result = xmlDoc.SelectSingleNode("/tuning/locator/conf").InnerText;

                        result = result + " SID:" + this.SID;                        
                    }
                }

                // Example: frequency 474000 with SID 1025 gives "Freq:474000 SID:1025".
                if (xmlDoc.SelectSingleNode("/tuning/type").InnerText == "DVB-T")
                {
                    string freq = xmlDoc.SelectSingleNode("/tuning/locator/frequency").InnerText;
                    result = "Freq:" + freq + " SID:" + this.SID;
                }

                else if (xmlDoc.SelectSingleNode("/tuning/type").InnerText == "HDHR")
                {
                    // Uses the locator sid and name elements; for example, sid 5, name Main and
                    // frequency 577000 give "Source /v5 [Main] (577000)". The frequency element is
                    // preferred over freq, and both may be absent.
                    result = "Source /v" + xmlDoc.SelectSingleNode("/tuning/locator/sid").InnerText + " [" +
                             xmlDoc.SelectSingleNode("/tuning/locator/name").InnerText + "]";
                    if (xmlDoc.SelectSingleNode("/tuning/locator/frequency") != null)
                    {
                        result += " (" + xmlDoc.SelectSingleNode("/tuning/locator/frequency").InnerText + ")";
                    }
                    else if (xmlDoc.SelectSingleNode("/tuning/locator/freq") != null)
                    {
                        result += " (" + xmlDoc.SelectSingleNode("/tuning/locator/freq").InnerText + ")";
                    }
                }

                else if (xmlDoc.SelectSingleNode("/tuning/type").InnerText == "DVB-C")
                {
                    // Frequency and symbol rate are joined by a slash, for example
                    // "Freq:346000/6900 SID:12".
                    string freq = xmlDoc.SelectSingleNode("/tuning/locator/frequency").InnerText;
                    string srate = xmlDoc.SelectSingleNode("/tuning/locator/symbol_rate").InnerText;

                    result = "Freq:" + freq + "/" + srate + " SID:" + this.SID;
                }

                else if (xmlDoc.SelectSingleNode("/tuning/type").InnerText == "SATIP")
                {
                    // Lists every locator child as name:text separated by commas, so children freq
                    // 11778 and pol v give "freq:11778, pol:v, SID:5". With no children the text
                    // starts with ", SID:".
                    foreach (XmlNode node in xmlDoc.SelectSingleNode("/tuning/locator").ChildNodes)
                    {                       
                        if (result.Length > 0)
                        {
                            result += ", ";
                        }

                        result = result + node.Name + ":" + node.InnerText;
                    }                    

                    result = result + ", SID:" + this.SID;
                }

                else if (xmlDoc.SelectSingleNode("/tuning/type").InnerText == "DVB-S")
                {                    
                    if (xmlDoc.SelectSingleNode("/tuning/locator/conf") != null)
                    {
                        // The conf text is shown with VERTICAL and HORIZONTAL shortened to " V"
                        // and " H".
                        result = xmlDoc.SelectSingleNode("/tuning/locator/conf").InnerText;

                        result = result.Replace("VERTICAL", " V");
                        result = result.Replace("HORIZONTAL", " H");
                    }
                    else
                    {
                        // Frequency is required, while polarity, symbol rate and bandwidth are
                        // appended only when present; for example, 11778, V and 27500 give
                        // "Freq:11778/V/27500".
                        string freq = xmlDoc.SelectSingleNode("/tuning/locator/frequency").InnerText;
                        result = "Freq:" + freq;

                        if (xmlDoc.SelectSingleNode("/tuning/locator/polarity") != null)
                        {
                            string pol = xmlDoc.SelectSingleNode("/tuning/locator/polarity").InnerText;
                            result += "/" + pol;
                        }

                        if (xmlDoc.SelectSingleNode("/tuning/locator/symbol_rate") != null)
                        {
                            string srate = xmlDoc.SelectSingleNode("/tuning/locator/symbol_rate").InnerText;
                            result += "/" + srate;
                        }

                        if (xmlDoc.SelectSingleNode("/tuning/locator/bandwidth") != null)
                        {
                            string bandW = xmlDoc.SelectSingleNode("/tuning/locator/bandwidth").InnerText;
                            result += "/" + bandW;
                        }
                    }                    

                    result = result + " SID:" + this.SID;

                    // The LNB goes after the SID in both the conf and the frequency layouts.
                    if (xmlDoc.SelectSingleNode("/tuning/locator/lnb") != null)
                    {
                        string lnb = xmlDoc.SelectSingleNode("/tuning/locator/lnb").InnerText;
                        result += " LNB: " + lnb;
                    }
                }

                else if (xmlDoc.SelectSingleNode("/tuning/type").InnerText == "ATSC")
                {
                    // ATSC and QAM both show the physical channel number under the Freq label.
                    string chanID = xmlDoc.SelectSingleNode("/tuning/locator/physical_channel").InnerText;
                    result = "Freq:" + chanID + " SID:" + this.SID;
                }

                else if (xmlDoc.SelectSingleNode("/tuning/type").InnerText == "QAM")
                {
                    string chanID = xmlDoc.SelectSingleNode("/tuning/locator/physical_channel").InnerText;
                    result = "Freq:" + chanID + " SID:" + this.SID;
                }

                else if (xmlDoc.SelectSingleNode("/tuning/type").InnerText == "HDPVR")
                {
                    // The GetHDPVRExtras text begins with a space, and any exception it raises
                    // ends the summary through this method's catch.
                    result = GetHDPVRExtras();
                }

                else if (xmlDoc.SelectSingleNode("/tuning/type").InnerText == "EXTRA")
                {
                    result = "External Source";

                    // Searches the whole XML, so a {channel} placeholder in any element or
                    // attribute adds this mapping's channel number.
                    if (xmlDoc.InnerXml.Contains("{channel}"))
                    {
                        result += " (ch " + this.channelNumber + ")";
                    }
                }

                else if (xmlDoc.SelectSingleNode("/tuning/type").InnerText == "Analog")
                {
                    // Both channel and source must exist even for Fixed-Channel, which then shows
                    // the fixed element instead of channel. A missing element throws into the
                    // catch.
                    string ch = xmlDoc.SelectSingleNode("/tuning/locator/channel").InnerText;
                    string src = xmlDoc.SelectSingleNode("/tuning/locator/source").InnerText;

                    if (src == "Fixed-Channel")
                    {
                        result = src + ":" + xmlDoc.SelectSingleNode("/tuning/locator/fixed").InnerText;
                    }
                    else
                    {
                        result = src + ":" + ch;
                    }
                }

                else if (xmlDoc.SelectSingleNode("/tuning/type").InnerText == "Extend")
                {
                    string ch = xmlDoc.SelectSingleNode("/tuning/locator/url").InnerText;
                    string ch_id = xmlDoc.SelectSingleNode("/tuning/locator/channel_id").InnerText;

                    result = ch + " Channel:" + ch_id;
                }

                else if (xmlDoc.SelectSingleNode("/tuning/type").InnerText == "FM")
                {
                    // The frequency is an integer in Hz, shown in MHz to two decimals with the
                    // current culture's N2 format, so 98100000 gives "Freq:98.10MHz".
                    int freq = int.Parse(xmlDoc.SelectSingleNode("/tuning/locator/frequency").InnerText);
                    double mhz = (double)freq / 1000000.0;

                    result = "Freq:" + mhz.ToString("N2") + "MHz";
                }

                else if (xmlDoc.SelectSingleNode("/tuning/type").InnerText == "IPTV")
                {

                    if(xmlDoc.SelectSingleNode("/tuning/locator/source") != null)
                    {
                        result = xmlDoc.SelectSingleNode("/tuning/locator/source").InnerText;
                    }
                    else if (xmlDoc.SelectSingleNode("/tuning/locator/url") != null)
                    {
                        result = xmlDoc.SelectSingleNode("/tuning/locator/url").InnerText;
                    }
                    else
                    {
                        string addr = xmlDoc.SelectSingleNode("/tuning/locator/address").InnerText;
                        string ipport = xmlDoc.SelectSingleNode("/tuning/locator/port").InnerText;
                        result = "udp://" + addr + ":" + ipport;
                    }
                }
                else if (xmlDoc.SelectSingleNode("/tuning/type").InnerText.StartsWith("SAT>IP"))
                {
                    // StartsWith lets any type beginning with SAT>IP match. Text from "freq"
                    // onward is kept, with each & turned into a space, so
                    // "...?src=1&freq=11778&pol=v" gives "freq=11778 pol=v". Without "&freq",
                    // IndexOf returns -1, the +1 makes it 0, and the whole url is used.
                    if (xmlDoc.SelectSingleNode("/tuning/url") != null)
                    {
                        string url = xmlDoc.SelectSingleNode("/tuning/url").InnerText;
                        result = url.Substring(url.IndexOf("&freq")+1).Replace("&", " ");
                    }
                }

                // This suffix follows whichever branch ran, so it is missing only when an earlier
                // step threw.
                if (this.Encrypted)
                {
                    result += " (Encrypted)";
                }

                // The label is appended after a space even when serviceType matches none of the
                // listed codes, which leaves a trailing space.
                if (includeServiceType)
                {
                    
                    string stype = "";

                    if (serviceType == 25 || serviceType == 22) //0x19 DVB, 0x16 ATSC
                    {
                        stype = "(H.264)";
                    } else if(serviceType == 31 || serviceType == 36)
                    {
                        stype = "(HEVC)";
                    }
                    else if (serviceType == 10)
                    {
                        stype = "(Digital Radio AAC)";
                    }
                    else if (serviceType == 2)
                    {
                        stype = "(Digital Radio MPEG)";
                    }
                    
                    else if (serviceType == 1)
                    {
                        stype = "(MPEG-2)";
                    }

                    result = result + " " + stype;

                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        ///  Get the extra HD-PVR specific tuning variables
        /// </summary>
        /// <returns></returns>
        private string GetHDPVRExtras()
        {
            var cm = this;
            var xmlData = cm.tuning;
            var result = "";

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlData);

            // Without an input element the whole extras text is empty, including the audio and
            // blaster parts. No try is used here, so malformed XML throws back to ReadableSummary.
            if (xmlDoc.SelectSingleNode("/tuning/locator/input") == null)
            {
                return "";// No node - abort            
            }

            // Input codes 0 to 3 open a bracket with a video input name. The audio element then
            // adds a comma-separated name before the bracket closes, so input 3 with audio 2 gives
            // " (HDMI, SPDIF)".
            var input = xmlDoc.SelectSingleNode("/tuning/locator/input").InnerText;
            if (input == "0")
            {
                result += " (Component";
            }
            else if (input == "1")
            {
                result += " (SVideo";
            }
            else if (input == "2")
            {
                result += " (Composite";
            }
            else if (input == "3")
            {
                result += " (HDMI";
            }

            XmlNode audio = xmlDoc.SelectSingleNode("/tuning/locator/audio_input");
            if (audio != null)
            {
                if (audio.InnerText == "0")
                {
                    result += ", RCA";
                }
                else if (audio.InnerText == "1")
                {
                    result += ", Rear-RCA";
                }
                else if (audio.InnerText == "2" || audio.InnerText.Contains("SPDIF"))
                {
                    result += ", SPDIF";
                }
                else if (audio.InnerText == "3" || audio.InnerText.Contains("HDMI"))
                {
                    result += ", HDMI";
                }
            }

            result += ")";

            XmlNode exe = xmlDoc.SelectSingleNode("/tuning/locator/blaster_executable");
            if (exe != null)
            {
                // Only the file name of the blaster executable is shown; for example,
                // /opt/ir/blast with args "-c {channel}" and channel 7 adds "  (blast  -c 7)".
                if (exe.InnerText.Length > 0)
                {

                    //This is extra blast stuff so we should show it
                    result += "  (" + Path.GetFileName(exe.InnerText);
                    XmlNode arg = xmlDoc.SelectSingleNode("/tuning/locator/blaster_args");

                    if (arg != null)
                    {
                        // The channel element is read whenever blaster_args exists and throws if
                        // it is absent. Empty args show just the channel after one space.
                        string channelForArgs = xmlDoc.SelectSingleNode("/tuning/locator/channel").InnerText;

                        if (arg.InnerText == "")
                        {
                            result += " " + channelForArgs;
                        }
                        else
                        {
                            result += "  " + arg.InnerText;
                            // Replace runs over the whole accumulated string, not only the args.
                            result = result.Replace("{channel}", channelForArgs);
                        }
                    }
                    result += ")";
                }
            }

            return result;
        }

        /// <summary>
        /// Fills every cached identifier from the tuning XML in one pass, and identifiers absent
        /// from the XML stay 0. Exceptions from LoadXml or ParseInt reach the property getter that
        /// triggered the call.
        /// </summary>
        private void ExtractTuningCache()
        {
            onid = 0;
            tsid = 0;
            sid = 0;
            locator = "";

            if (tuning != null)
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(tuning);

                // service_id takes precedence over sid when both exist.
                if (xmlDoc.SelectSingleNode("/tuning/service_id") != null)
                {
                    sid = ParseInt(xmlDoc.SelectSingleNode("/tuning/service_id").InnerText);
                }
                else if (xmlDoc.SelectSingleNode("/tuning/sid") != null)
                {
                    sid = ParseInt(xmlDoc.SelectSingleNode("/tuning/sid").InnerText);
                }

                if (xmlDoc.SelectSingleNode("/tuning/onid") != null)
                {
                    onid = ParseInt(xmlDoc.SelectSingleNode("/tuning/onid").InnerText);
                }

                if (xmlDoc.SelectSingleNode("/tuning/tsid") != null)
                {
                    tsid = ParseInt(xmlDoc.SelectSingleNode("/tuning/tsid").InnerText);
                }

                if (xmlDoc.SelectSingleNode("/tuning/locator") != null)
                {
                    // InnerXml keeps the child markup of the locator, not just its text.
                    locator = xmlDoc.SelectSingleNode("/tuning/locator").InnerXml;
                }

                if (xmlDoc.SelectSingleNode("/tuning/encrypted") != null)
                {
                    encrypted = true;
                }

                if (xmlDoc.SelectSingleNode("/tuning/provider") != null)
                {
                    provider = xmlDoc.SelectSingleNode("/tuning/provider").InnerXml;
                }

                // Normalize stuff
                if (xmlDoc.SelectSingleNode("/tuning/type") != null)
                {
                    // ATSC and QAM mappings always report TSID 0, whatever the XML holds.
                    if (xmlDoc.SelectSingleNode("/tuning/type").InnerText == "ATSC" ||
                        xmlDoc.SelectSingleNode("/tuning/type").InnerText == "QAM")
                    {
                        tsid = 0;
                    }
                }
            }
        }

        /// <summary>
        /// SID, Encrypted and Provider all use sid as their not-yet-read marker, so one extraction
        /// serves all three.
        /// </summary>
        public int SID
        {
            get
            {
                if (sid == -1) { ExtractTuningCache(); };
                return sid;
            }
        }

        public bool Encrypted
        {
            get
            {
                if (sid == -1) { ExtractTuningCache(); };
                return encrypted;
            }
        }

        public int ONID
        {
            get
            {
                if (onid == -1) { ExtractTuningCache(); };
                return onid;
            }
        }

        public int TSID
        {
            get
            {
                if (tsid == -1) { ExtractTuningCache(); };
                return tsid;
            }
        }

        public string Provider
        {
            get
            {
                if (sid == -1) { ExtractTuningCache(); };
                return provider;
            }
        }

        public string Locator
        {
            get
            {
                if (locator == "") { ExtractTuningCache(); };
                return locator;
            }
        }

        public string Tuning
        {
            get
            {
                return tuning;
            }
        }

        public string CachedInfo
        {
            get
            {
                return cachedInfo;
            }
            set
            {
                cachedInfo = value;
            }
        }
    }
}
