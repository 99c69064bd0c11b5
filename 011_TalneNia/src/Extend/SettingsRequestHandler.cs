/*
 * Serves the settings API: HandleRequest maps a method name to one handler, and each handler
 * returns the response body as a string. Every handler reached from HandleRequest first checks
 * SessionIsActive, and most handlers that change state also require the Settings permission. Each
 * handler builds hand-written JSON when 'format' is exactly 'json' and an XML rsp document
 * otherwise, although some handlers build only one of the two forms. State is shared in two
 * places. Per-session objects kept through SecurityHelper link the scan calls in the order start,
 * status polls, then save or stop, and link GetEPGMappings to UpdateChannel. The xmltvSourceLookup
 * field links GetEPGSources to the later calls that translate its XMLTV ids back.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.IO;
using System.Net.NetworkInformation;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

using NorveRix;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalneNia.Utility;
using TalneNia.Recorders;
using TalneNia.Metadata;
using TalneNia.Visible;

namespace TalneNia.Extend
{
    /// <summary>
    /// Handlers use the base-class helpers for session and permission checks, escaping and the
    /// standard OK, invalid-arguments, not-allowed and error replies. When a request has no sid,
    /// session-scoped state is stored under the 'default' session id.
    /// </summary>
    public class SettingsRequestHandler: BaseRequestHandler
    {

        /// <summary>
        /// Holds one guide-data choice listed by GetEPGSources. The id is the value a client sends
        /// back later as 'source' to the mapping calls or as 'epg' to ScanStart. Ids have the forms
        /// 'none', 'dvbepg', 'freesat', 'schedulesdirect-&lt;code&gt;' and 'xmltv-&lt;hash&gt;'.
        /// </summary>
        private class EPGSource
        {
            public string id;
            public string name;
            public EPGSource(string id, string name)
            {
                this.id = id;
                this.name = name;
            }
        }

        /// <summary>
        /// Holds one station row for GetEPGMappings. The id is the CalculateHash key under which
        /// the full mapping object is kept in the session's EPG_MAPPINGS dictionary, and
        /// UpdateChannel later resolves that key. The selected flag marks the station the channel
        /// currently uses.
        /// </summary>
        private class EPGMapping
        {
            public string id;
            public string name;
            public bool selected;
            public EPGMapping(string id, string name, bool selected)
            {
                this.id = id;
                this.name = name;
                this.selected = selected;
            }
        }

        /// <summary>
        /// The constructor assigns this field, so GetInstance returns the instance constructed most
        /// recently, or null if none has been constructed yet.
        /// </summary>
        private static SettingsRequestHandler singleton;

        /// <summary>
        /// Set to true only while GetDevices runs CaptureSource.UpdateDevices. A refresh request
        /// that arrives while it is true skips rediscovery and only lists the sources.
        /// </summary>
        private bool scanActive;
        private Dictionary<string, List<Channel>> scannedChannelCache = new Dictionary<string, List<Channel>>();

        /// <summary>
        /// Maps each 'xmltv-&lt;hash&gt;' id handed out by GetEPGSources back to its configured
        /// XMLTV source string. Only GetEPGSources adds entries. ScanStart, AutoMapChannels,
        /// GetEPGMappings and RemoveLineup read the dictionary with its indexer, so they need
        /// GetEPGSources to have issued the id earlier in this process. string.GetHashCode is not
        /// guaranteed to be stable across processes, so these ids are only good while the process
        /// runs.
        /// </summary>
        private Dictionary<string, string> xmltvSourceLookup = new Dictionary<string, string>();

        /// <summary>
        /// Registers this instance as the one GetInstance returns.
        /// </summary>
        public SettingsRequestHandler()
        {
            singleton = this;
        }

        public static SettingsRequestHandler GetInstance()
        {
            return SettingsRequestHandler.singleton;
        }

        /// <summary>
        /// Dispatches on the exact method name. Two pairs of names share a handler:
        /// 'setting.connections' with 'setting.m3u.connections', and 'setting.directories' with
        /// 'setting.recording.directories'. A name that matches no case leaves response null, and
        /// null is returned. Session and permission checks are done inside each handler, not here.
        /// </summary>
        public override string HandleRequest(string method, Dictionary<string, string> parameters)
        {
            Logger.Debug(method);
            string response = null;
            switch (method)
            {
                case "setting.set":
                    response = this.SetSetting(parameters);
                    break;
                case "setting.get":
                    response = this.GetSetting(parameters);
                    break;
                case "setting.profiles":
                    response = this.GetProfiles(parameters);
                    break;
                case "setting.list":
                    response = this.GetSettings(parameters);
                    break;
                case "setting.devices":
                    response = this.GetDevices(parameters);
                    break;
                case "setting.device.tuning":
                    response = this.GetDeviceTuning(parameters);
                    break;
                case "setting.device.copy":
                    response = this.CopyDeviceTuning(parameters);
                    break;
                case "setting.device.priority":
                    response = this.DevicePriority(parameters);
                    break;
                case "setting.device.delete":
                    response = this.DeleteDevice(parameters);
                    break;
                case "setting.device.keycode":
                    response = this.DeviceKeyCode(parameters);
                    break;
                // Enable and disable share one handler and differ only in the flag passed as the
                // first argument.
                case "setting.device.enable":
                    response = this.EnableDisableDevice(true, parameters);
                    break;
                case "setting.device.disable":
                    response = this.EnableDisableDevice(false, parameters);
                    break;
                case "setting.icons":
                    response = this.DownloadChannelIcons(parameters);
                    break;
                case "setting.sd.regions":
                    response = this.GetSchedulesDirectRegions(parameters);
                    break;
                case "setting.sd.findlineups":
                    response = this.SchedulesDirectFindLineups(parameters);
                    break;
                case "setting.sd.addlineup":
                    response = this.SchedulesDirectAddLineup(parameters);
                    break;
                case "setting.sd.login":
                    response = this.SchedulesDirectLogin(parameters);
                    break;
                case "setting.sd.clearart":
                    response = this.SchedulesDirectLoginClearArt(parameters);
                    break;
                case "setting.dvb.frequencies":
                    response = this.GetDVBEPGFrequencies(parameters);
                    break;
                case "setting.xmltv.addlineup":
                    response = this.XMLTVAddLineup(parameters);
                    break;
                case "setting.removelineup":
                    response = this.RemoveLineup(parameters);
                    break;
                case "setting.icons.reload":
                    response = this.ReloadIcons(parameters);
                    break;
                case "setting.version":
                    response = this.CheckVersion(parameters);
                    break;
                case "setting.scan.options":
                    response = this.ScanOptions(parameters);
                    break;
                case "setting.scan.start":
                    response = this.ScanStart(parameters);
                    break;
                case "setting.scan.stop":
                    response = this.ScanStop(parameters);
                    break;
                case "setting.scan.status":
                    response = this.ScanStatus(parameters);
                    break;
                case "setting.scan.save":
                    response = this.ScanSave(parameters);
                    break;
                case "setting.hdpvr.update":
                    response = this.UpdateHDPVRChannels(parameters);
                    break;
                case "setting.connections":
                case "setting.m3u.connections":
                    response = this.UpdateMaxConnections(parameters);
                    break;
                case "setting.m3u.update":
                    response = this.UpdateM3U(parameters);
                    break;
                case "setting.channel.delete":
                    response = this.DeleteChannels(parameters);
                    break;
                case "setting.channel.automerge":
                    response = this.AutoMergeChannels(parameters);
                    break;
                case "setting.channel.unmerge":
                    response = this.UnmergeChannels(parameters);
                    break;
                case "setting.channel.merge":
                    response = this.MergeChannels(parameters);
                    break;
                case "setting.channel.types":
                    response = this.ChannelTypes(parameters);
                    break;
                case "setting.channel.update":
                    response = this.UpdateChannel(parameters);
                    break;
                case "setting.channel.group":
                    response = this.UpdateChannelGroups(parameters);
                    break;
                case "setting.epg.sources":
                    response = this.GetEPGSources(parameters);
                    break;
                case "setting.epg.mappings":
                    response = this.GetEPGMappings(parameters);
                    break;
                case "setting.epg.automap":
                    response = this.AutoMapChannels(parameters);
                    break;
                case "setting.transcode.options":
                    response = this.TranscodeOptions(parameters);
                    break;
                case "setting.transcode.profile":
                    response = this.TranscodeProfile(parameters);
                    break;
                case "setting.encoder.options":
                    response = this.EncoderOptions(parameters);
                    break;
                case "setting.directories":
                case "setting.recording.directories":
                    response = this.GetRecordingDirectories(parameters);
                    break;
                case "setting.recording.directories.delete":
                    response = this.RemoveRecordingDirectory(parameters);
                    break;
                case "setting.recording.directories.add":
                    response = this.AddRecordingDirectory(parameters);
                    break;
                case "setting.donation.register":
                    response = this.RegisterDonation(parameters);
                    break;
            }
            return response; 
        }

        /// <summary>
        /// Answers a batch read. The body must be a JSON array of setting paths, such as
        /// ["/Settings/General/Language", "/Settings/General/SlipMinutes"], and each path produces
        /// one xpath/value pair in the reply. If the body content type is not JSON, the path list
        /// stays empty and the reply is '[]' or an rsp with no settings. This method makes no
        /// session check of its own; in this class it is called only from GetSetting, after that
        /// check has passed.
        /// </summary>
        public string GetSettingMultiple(Dictionary<string, string> parameters)
        {
            // if we got here, long form request from QuickXML scripting
            List<string> settings = new List<string>();
            if (parameters["bodyContentType"].Contains("application/json"))
            {
                JArray jPlaylist = JArray.Parse(parameters["body"]);
                foreach (JToken jEntry in jPlaylist)
                {
                    // Each array element is converted straight to a string, so the array must hold
                    // plain values. An element that is an object or an array makes the conversion
                    // throw.
                    string key = (string)jEntry;
                    settings.Add(key);
                }
            }

            SettingsHelper helper = NorveRix.SettingsHelper.GetInstance();
            string xpath;
            bool useDefault = parameters.ContainsKey("default");
            string defaultVal = (useDefault) ? parameters["default"] : null;

            string body = "";

            // The JSON and XML branches hide different sets of keys. JSON hides paths containing
            // '/Password' or '/SchedulesDirectPassword' and also rewrites several computed keys.
            // XML hides any path containing 'Password' or 'PinMD5' and rewrites nothing else.
            if (parameters.ContainsKey("format") && parameters["format"] == "json")
            {
                body += "[";
                int count = 0;
                foreach (string key in settings)
                {
                    // A comma goes before every element except the first, which gives
                    // [{...},{...}] with no trailing comma.
                    if (count > 0)
                        body += ",";
                    count++;

                    xpath = key;
                    // Every lookup uses an empty-string default, so a setting that does not exist
                    // comes back as an empty value, not as an error.
                    string val = NorveRix.SettingsHelper.GetInstance().GetSetting(xpath, "");
                    // This test stands apart from the else-if chain below. A path containing
                    // '/Password' is hidden here, and the chain still checks it afterwards.
                    if (key.Contains("/Password"))
                    {
                        val = "NOTCHANGED";
                    }
                    if (key.Contains("/SchedulesDirectPassword"))
                    {
                        val = "NOTCHANGED";
                    }
                    else if (key.Contains("/PinMD5"))
                    {
                        // The stored PIN hash never leaves the server; a fixed placeholder is sent
                        // in its place. SetSetting recognises the same placeholder when it comes
                        // back and leaves the stored hash unchanged.
                        val = "[[[~";
                    }
                    else if (key.Contains("/DonatorStatus"))
                    {
                        // The text depends on whether LicenseHelper accepts the stored license. An
                        // accepted license has its 'DONATOR ' prefix removed and is placed inside
                        // the thank-you text. A null result gives the unknown-status text.
                        string key1 = LicenseHelper.VerifyData(NorveRix.SettingsHelper.GetInstance().GetSetting("/Settings/Version/License", "none"));
                        if (key1 != null)
                        {
                            key1 = key1.Replace("DONATOR ", "");
                            val = "Thank you for donating to the LandaRia project! (" + key1 + ")";
                        }
                        else
                        {
                            val = "Donation status unknown. ";
                        }
                    }
                    else if (key.Contains("/Settings/General/SchedulesDirectUsername"))
                    {
                        // The value is the username stored by the Schedules Direct source, not the
                        // value at the requested settings path. This keeps the reply consistent
                        // with how SetSetting stores that field.
                        val = SchedulesDirectJSONEPGSource.GetStoredUsername();
                    }
                    else if (key.Contains("/Settings/General/SlipMinutes"))
                    {
                        // Minutes are derived from the stored seconds using integer division. The
                        // default of 1200 seconds gives '20', and 1250 seconds also gives '20'
                        // because the remainder is dropped.
                        int secs = NorveRix.SettingsHelper.GetInstance().GetSetting("/Settings/General/SlipSeconds", 1200);
                        val = (secs / 60).ToString();
                    }

                    body += "{";
                    // Both the path and the value are escaped for a JSON string context before
                    // they are written between the quotes.
                    body = body + "\"xpath\": \"" + EscapeForJSON(key) + "\", ";
                    body = body + "\"value\": \"" + EscapeForJSON(val) + "\"";
                    body += "}";
                }
                body += "]";
            }
            else
            {
                // The XML reply wraps one setting element for each requested path inside a single
                // rsp element with stat='ok'.
                body += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
                body += "<rsp stat=\"ok\">\r\n";
                foreach (string key in settings)
                {
                    xpath = key;

                    string val = NorveRix.SettingsHelper.GetInstance().GetSetting(xpath, "");
                    if (key.Contains("Password"))
                    {
                        val = "NOTCHANGED";
                    }
                    else if (key.Contains("PinMD5"))
                    {
                        val = "[[[~";
                    }

                    body += "  <setting>\r\n";
                    body = body + "    <xpath>" + EscapeForXML(key) + "</xpath>\r\n";
                    body = body + "    <value>" + EscapeForXML(val) + "</value>\r\n";
                    body += "  </setting>\r\n";
                }
                body += "</rsp>\r\n";
            }

            return body;
        }

        /// <summary>
        /// Reads one setting named by 'key', or passes a 'body' batch to GetSettingMultiple. Keys
        /// starting '/Values' are read from per-client remembered values, and keys starting
        /// '/Donator' report the license state as 'true' or 'false'. All other keys are ordinary
        /// settings paths. A key whose final form contains Username, Password or PinMD5 is refused
        /// after the lookup.
        /// </summary>
        public string GetSetting(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            // Either 'key' or 'body' must be present. When both are sent, the 'body' batch is
            // answered and 'key' is ignored.
            if (!parameters.ContainsKey("key") && !parameters.ContainsKey("body"))
                return this.InvalidArgsResponse(parameters);

            if (parameters.ContainsKey("body"))
                return GetSettingMultiple(parameters);

            NorveRix.SettingsHelper helper = NorveRix.SettingsHelper.GetInstance();
            string xpath;
            string val = "";
            bool useDefault = parameters.ContainsKey("default");
            // Without a 'default' parameter, a missing setting comes back as the literal text
            // 'undefined'.
            string defaultVal = "undefined";
            if (useDefault)
            {
                defaultVal = parameters["default"];
            }

            // enhancement added for remember values
            xpath = Uri.UnescapeDataString(parameters["key"]);
            // Remembered values are kept per client. The session id is used when present, and
            // 'local' otherwise. Only the last path segment is the lookup name, so
            // '/Values/Guide/LastChannel' reads 'LastChannel'.
            if (xpath.StartsWith("/Values"))
            {
                string client = "local";
                if (parameters.ContainsKey("sid"))
                {
                    client = parameters["sid"];
                }
                else if (parameters.ContainsKey("client"))
                {
                    client = parameters["v"];
                }
                Remembered.SetClient(client);
                // After this cut, xpath holds only the last segment, and the credential check
                // below tests that segment alone.
                xpath = xpath.Substring(xpath.LastIndexOf("/")+1);
                val = Remembered.GetValue(xpath, defaultVal);
            }
            else if (xpath.StartsWith("/Donator"))
            {
                // Donator status is not a stored setting. It is worked out on every request by
                // verifying the stored license, and an absent license falls back to the default
                // 'none'.
                string donatorStatus = LicenseHelper.VerifyData(NorveRix.SettingsHelper.GetInstance().GetSetting("/Settings/Version/License", "none"));
                if (donatorStatus != null)
                {
                    val = "true";
                }
                else
                {
                    val = "false";
                }
            }
            else
                val = NorveRix.SettingsHelper.GetInstance().GetSetting(xpath, defaultVal);

            // deny requests for any settings that contain credentials
            if (xpath.Contains("Username") || xpath.Contains("Password") || xpath.Contains("PinMD5"))
            {
                // The refusal comes after the value has been read, so the value is fetched and
                // then dropped without being sent. The log records only the path that was asked
                // for.
                Logger.Error("Denying request for setting: " + xpath);
                return this.InvalidArgsResponse(parameters);
            }

            string body = "";

            // The JSON reply is a single object with one 'value' string. The XML reply is an rsp
            // element with one value element.
            if (parameters.ContainsKey("format") && parameters["format"] == "json")
            {
                body += "{\n";
                body = body + "\"value\": \"" + EscapeForJSON(val) + "\"\n";
                body += "}\n";
            }
            else
            {
                body += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
                body += "<rsp stat=\"ok\">\r\n";
                body = body + "  <value>" + EscapeForXML(val) + "</value>\r\n";
                body += "</rsp>\r\n";
            }

            return body;
        }

        /// <summary>
        /// Stops the scanner stored under this session's ACTIVE_SCANNER key. It then removes both
        /// the active and completed scanner entries, so a later ScanSave in this session cannot
        /// call PreSave. If no scan is running, it returns a 'Scanner not active' error and changes
        /// nothing.
        /// </summary>
        public string ScanStop(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);

            // Requests without a sid keep their scanner state under the 'default' session id, the
            // same rule ScanStart uses when it stores the scanner.
            string sid = "default";
            if (parameters.ContainsKey("sid"))
            {
                sid = parameters["sid"];
            }

            if (SecurityHelper.GetInstance().GetSessionObject(sid, "ACTIVE_SCANNER") == null)
            {
                return UnexpectedErrorResponse("Scanner not active", parameters);
            }
            (SecurityHelper.GetInstance().GetSessionObject(sid, "ACTIVE_SCANNER") as IChannelScanner).StopScan();

            // Both entries are removed, so the session holds no scanner after a stop. The
            // SCANNER_CHANNELS list is left in place.
            SecurityHelper.GetInstance().DeleteSessionObject(sid, "ACTIVE_SCANNER");
            SecurityHelper.GetInstance().DeleteSessionObject(sid, "COMPLETED_SCANNER");

            return this.OKResponse(parameters);
        }

        /// <summary>
        /// Passes the whole parameter set to the HDPVRRecorder's UpdateTuning when source_id names
        /// a source of that type. For any other recorder type, or when source_id is missing,
        /// nothing changes and the reply is still OK.
        /// </summary>
        public string UpdateHDPVRChannels(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);

            if (parameters.ContainsKey("source_id"))
            {
                int oid = int.Parse(parameters["source_id"]);

                CaptureSource source = CaptureSource.LoadByOID(oid);

                if (source.Recorder is HDPVRRecorder)
                {
                    (source.Recorder as HDPVRRecorder).UpdateTuning(parameters);
                }
            }

            return this.OKResponse(parameters);
        }

        /// <summary>
        /// Saves the channels a user picked from a scan. It rebuilds a 'number:name:details' key
        /// for every channel cached in SCANNER_CHANNELS, keeps the ones whose key appears in the
        /// posted JSON, and writes them with their group memberships. IPTV picks are also attached
        /// to an IPTV capture source. When that source is created here, its OID is returned as
        /// 'redirect'. If there is no cached list for the session, the reply is invalid arguments.
        /// </summary>
        public string ScanSave(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);

            if (!parameters.ContainsKey("body") || !parameters.ContainsKey("bodyContentType"))
                return this.InvalidArgsResponse(parameters);
            
            string sid = "default";
            if (parameters.ContainsKey("sid"))
            {
                sid = parameters["sid"];
            }

            // ScanStart creates this list empty, and each ScanStatus poll appends the channels it
            // receives.
            List<Channel> scannedChannels = SecurityHelper.GetInstance().GetSessionObject(sid, "SCANNER_CHANNELS") as List<Channel>;

            if (scannedChannels != null)
            {
                Dictionary<string, Channel> channelLookup = new Dictionary<string, Channel>();
                foreach (Channel c in scannedChannels)
                {
                    string details = "";
                    // Details are the readable summary of the first mapping, or empty for a
                    // channel with no mappings. A key looks like '7.1:News:<summary>'. The client
                    // must send back the same number, name and details for a channel to be saved.
                    if (c.Mappings.Count > 0)
                    {
                        details = c.Mappings[0].ReadableSummary(false);
                    }
                    string key = c.FormattedNumber + ":" + c.Name+ ":" + details;
                    // Channels that produce the same key collapse into the last one seen, so only
                    // one of them can be saved.
                    channelLookup[key] = c;
                }

                List<Channel> toSave = new List<Channel>();
                string json = parameters["body"];

                // json format
                if (parameters["bodyContentType"].Contains("application/json"))
                {
                    // Only a JSON body is read. Any other content type leaves toSave empty, so
                    // nothing is saved and the reply is still OK.
                    JArray jPlaylist = JArray.Parse(json);
                    foreach (JToken jEntry in jPlaylist)
                    {
                        JObject item = (JObject)jEntry;
                        string channelName = (string)item["channelName"];
                        string channelNumberFormated = (string)item["channelNumberFormated"];
                        string details =  (string)item["channelDetails"];

                        // Posted entries whose key matches no cached channel are skipped without
                        // error.
                        string key = channelNumberFormated + ":" + channelName + ":" + details;
                        if (channelLookup.ContainsKey(key))
                        {
                            toSave.Add(channelLookup[key]);
                        }
                    }
                }

                int redirect = 0;
                // The tuning of the first selected channel decides whether the IPTV steps below
                // apply to the whole batch. Each selected channel needs at least one mapping for
                // the Mappings[0] accesses below.
                if (toSave.Count > 0)
                {
                    // PreSave and the icon download run only when the scan finished and its
                    // scanner was kept under COMPLETED_SCANNER. Icon download errors are swallowed
                    // so saving continues.
                    if (SecurityHelper.GetInstance().HasSessionObject(sid, "COMPLETED_SCANNER"))
                    {
                        IChannelScanner scanner = SecurityHelper.GetInstance().GetSessionObject(sid, "COMPLETED_SCANNER") as IChannelScanner;
                        scanner.PreSave();
                        try
                        {
                            if (toSave[0].Mappings[0].Tuning.Contains("<type>IPTV</type>"))
                            {
                                (scanner as IPTVScanner).DownloadIcons(toSave);
                            }
                        }
                        catch (Exception ee)
                        {
                        }
                    }

                    // The IPTV steps are wrapped in a try block that only logs failures, so
                    // Channel.SaveAll below still runs even if attaching to a source fails.
                    if (toSave[0].Mappings[0].Tuning.Contains("<type>IPTV</type>"))
                    {
                        try {
                        // The target capture source is the one the first selected channel's
                        // mapping points to, normally the source that was scanned.
                        CaptureSource source = CaptureSource.LoadByOID(toSave[0].Mappings[0].captureSourceOID);

                        // add to existing IPTVRecorder
                        if (source !=null && source.Recorder is IPTVRecorder)
                        {
                            // If the source's recorder already has a playlist address, the new
                            // channels go to it directly. The groups filter is changed and saved
                            // only when the posted 'groups' value differs, and this path reads the
                            // 'groups' parameter without checking for it.
                            if ((source.Recorder as IPTVRecorder).M3U.Length > 0)
                            {
                                Logger.Debug("Updating channels in existing IPTVRecorder");
                                IPTVRecorder recorder = source.Recorder as IPTVRecorder;
                                recorder.StoreNewChannels(toSave);
                                if (recorder.Groups != parameters["groups"])
                                {
                                    recorder.Groups = parameters["groups"];
                                    source.Save();
                                }
                            }
                            else
                            {
                                // Otherwise a new IPTVRecorder is built from the scanned tuning
                                // XML, using its m3u, xmltv and limit elements. The limit text
                                // must parse as an integer.
                                XmlDocument doc = new XmlDocument();
                                doc.LoadXml(toSave[0].Mappings[0].Tuning.ToString());


                                // create new IPTVRecorder
                                IPTVRecorder recorder = new IPTVRecorder();
                                // Each SelectSingleNode result is dereferenced directly, so the
                                // tuning must contain all three elements for a new source to be
                                // created.
                                recorder.M3U = doc.SelectSingleNode("/tuning/m3u").InnerText;
                                recorder.XMLTV = doc.SelectSingleNode("/tuning/xmltv").InnerText;
                                recorder.MaxConnections = int.Parse(doc.SelectSingleNode("/tuning/limit").InnerText);
                                recorder.Groups = parameters["groups"];

                                
                                // The new source is named after the playlist host, giving a name
                                // like 'IPTV (host)'. AutoMapChannels matches names of this form
                                // by their 'IPTV' prefix. The source is saved first so it has an
                                // OID to move the mappings onto.
                                string deviceGroup = IPTVLogging.HostOnlyForLogging(recorder.M3U);
                                CaptureSource source2 = new CaptureSource("IPTV (" + deviceGroup + ")", recorder);
                                source2.Save();

                                // Each channel's first mapping is removed under the scan source's
                                // OID and set again under the new source's OID. The channels
                                // themselves are written later by Channel.SaveAll.
                                foreach (Channel channel in toSave)
                                {
                                    // move the channel mapping over to the new capture source
                                    ChannelMapping mapping = channel.Mappings[0];
                                    channel.DeleteMapping(mapping.captureSourceOID);
                                    mapping.captureSourceOID = source2.OID;
                                    channel.SetChannelMapping(mapping.captureSourceOID, mapping);
                                }
                                // A non-zero redirect tells the client which newly created source
                                // to open next. Zero means no source was created.
                                redirect= source2.OID;
                            }
                        }
                        } catch(Exception ex) {
                            Logger.Error(ex.ToString());
                        }
                        // the playlist's VOD streams are listed with the new channels
                        VODRequestHandler.GetInstance().UpdateExtras();
                    }
                    

                    // save channels to NorveRix 
                    Channel.SaveAll(toSave);

                    // save group membership
                    Dictionary<String, List<Channel>> groupLookup = new Dictionary<string, List<Channel>>();
                    // Channels are grouped by group name so each group's member list is written
                    // once. A channel in groups A and B is added to both lists.
                    foreach (Channel channel in toSave)
                    {
                        foreach (string group in channel.Groups)
                        {
                            // update our lookup of group > members
                            if (!groupLookup.ContainsKey(group))
                            {   
                                groupLookup[group] = new List<Channel>();
                            }
                            groupLookup[group].Add(channel);
                        }
                    }
                    foreach (string group in groupLookup.Keys)
                    {
                        Channel.SaveGroupMemberships(group, groupLookup[group]);
                    }

                  
                }
                
                // The recording service reloads its settings even when nothing was selected or
                // saved.
                RecordingServiceProxy.GetInstance().ReloadSettings();

                // Build response
                bool isJSON = false;
                // The JSON reply is {"stat":"ok"} or, after a new source was created, for example
                // {"stat":"ok","redirect":42}. The XML reply adds a redirect element in the same
                // case.
                if (parameters.ContainsKey("format") && parameters["format"] == "json")
                {
                    isJSON = true;
                }

                string responseBody = "";

                if (isJSON)
                {
                    string re = "";
                    if (redirect != 0)
                    {
                        re = ",\"redirect\":" + redirect;
                    }
                    responseBody = "{\"stat\":\"ok\"" + re + "}\r\n";
                }
                else
                {
                    responseBody += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
                    responseBody += "<rsp stat=\"ok\">\r\n";

                    if (redirect != 0)
                    {
                        responseBody = responseBody + "  <redirect>" + redirect + "</redirect>\r\n";
                    }
                    responseBody += "</rsp>\r\n";
                }

                return responseBody;
            } 

            return this.InvalidArgsResponse(parameters);
        }

        /// <summary>
        /// Called repeatedly while a scan runs. Each poll appends the channels GetScanStatus
        /// returns to the session's SCANNER_CHANNELS list, but channels are returned to the client
        /// only once ScanComplete reports true. On completion the scanner moves from ACTIVE_SCANNER
        /// to COMPLETED_SCANNER, so a further poll gets 'Scanner not active'. The body runs under a
        /// lock on this handler instance, so polls through the same handler run one at a time.
        /// </summary>
        public string ScanStatus(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);

            lock (this)
            {
                String sid = "default";
                if (parameters.ContainsKey("sid"))
                {
                    sid = parameters["sid"];
                }

                if (SecurityHelper.GetInstance().GetSessionObject(sid, "ACTIVE_SCANNER") == null)
                {
                    return UnexpectedErrorResponse("Scanner not active", parameters);
                }

                IChannelScanner scanner = SecurityHelper.GetInstance().GetSessionObject(sid, "ACTIVE_SCANNER") as IChannelScanner;
                string status = "";
                List<Channel> channels = new List<Channel>();
                // The status text is refreshed through the out parameter on each call and is
                // copied into the reply as given.
                channels.AddRange(scanner.GetScanStatus(out status));

                // add scanned channels to session cache
                if (channels != null && channels.Count > 0)
                {
                    (SecurityHelper.GetInstance().GetSessionObject(sid, "SCANNER_CHANNELS") as List<Channel>).AddRange(channels);
                }

                // ScanComplete is read once here and that value drives the JSON reply and the
                // state change at the end. The XML branch calls ScanComplete again.
                bool complete = scanner.ScanComplete();

                if (complete)
                {
                    // On completion the list is rebuilt from a fresh GetScanStatus call and
                    // sorted. Before completion the reply carries an empty channel list, so
                    // clients see channels only in the final poll.
                    channels.Clear();
                    channels.AddRange(scanner.GetScanStatus(out status));

                    // sort by name or by channel #
                    if (SettingsHelper.GetInstance().GetSetting("/Settings/General/SortGuideMappings", true))
                    {
                        // With SortGuideMappings on, which is the default, channels are ordered by
                        // name.
                        channels = channels.OrderBy(o => o.Name).ToList();
                    }
                    else
                    {
                        // Otherwise numbers are compared as decimals, so '9' comes before '10.1'
                        // and '12' (as text, '9' would sort last). Every FormattedNumber must then
                        // convert to a decimal.
                        channels = channels.OrderBy(o => Convert.ToDecimal(o.FormattedNumber)).ToList();
                    }
                }
                else
                {
                    channels = new List<Channel>();
                }

                // add deleted channels to message
                List<Channel> deleted = new List<Channel>();
                // Deleted-channel and VOD counts come only from IPTVScanner. They are added to the
                // JSON only when the scan is complete and the count is above zero.
                if (scanner is IPTVScanner)
                {
                    deleted = ((IPTVScanner)scanner).GetDeletedChannels();
                }

                List<VOD> vods = new List<VOD>();
                if (scanner is IPTVScanner)
                {
                    vods = ((IPTVScanner)scanner).GetVODStreams();
                }

                // build response
                string body = "";
                if (parameters.ContainsKey("format") && parameters["format"] == "json")
                {
                    body += "{";
                    body += "\"stat\":\"ok\",\r\n";    
                    // complete is written in lowercase, so it is a JSON boolean, not a string.
                    body = body + "\"complete\":" + complete.ToString().ToLower() + ",\r\n";   
                    body = body + "\"status\":\"" + status + "\",\r\n";

                    if (complete)
                    {
                        if (vods.Count > 0)
                        {
                            body = body + "\"vod\":" + vods.Count + ",\r\n";
                        }

                        if (deleted != null && deleted.Count > 0)
                        {
                            body = body + "\"deleted\":" + deleted.Count.ToString() + ",\r\n";
                        }
                    }
 
                    body = body + ToJSON(channels);
                    
                    body += "}";
                }
                else
                {
                    body += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
                    body += "<rsp stat=\"ok\">\r\n";
                    body = body + "  <complete>" + scanner.ScanComplete().ToString().ToLower() + "</complete>\r\n";   
                    body = body + "  <status>" + status + "</status>\r\n";     
                    body = body + this.ToXML(channels);
                    body += "</rsp>\r\n";
                }

                // check if the scan is complete and save the state if so
                if (complete)
                {
                    // Keeping the finished scanner lets ScanSave call PreSave and download IPTV
                    // icons. Removing ACTIVE_SCANNER ends polling for this session.
                    if (scanner != null)
                    {
                        SecurityHelper.GetInstance().SetSessionObject(sid, "COMPLETED_SCANNER", scanner);
                    }
                    
                    SecurityHelper.GetInstance().DeleteSessionObject(sid, "ACTIVE_SCANNER");
                }
                return body;
            }
        }

        /// <summary>
        /// Describes the parameters a source's scanner accepts, so the client can build the scan
        /// form. Only JSON is built; any other format gets the literal text
        /// 'NotImplementedResponse'. A missing source_id gives invalid arguments. A source without
        /// a scanner, or any exception, gives a 'GetDeviceScanner failed' error.
        /// </summary>
        public string ScanOptions(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);

            string sid = "default";
            if (parameters.ContainsKey("sid"))
            {
                sid = parameters["sid"];
            }

            try
            {
                if (parameters.ContainsKey("source_id"))
                {
                    int oid = int.Parse(parameters["source_id"]);
                    // LoadByOID is dereferenced directly, so an unknown id throws; the catch below
                    // turns that into the error reply.
                    IChannelScanner scanner = CaptureSource.LoadByOID(oid).Recorder.GetDeviceScanner();
                    if (scanner != null)
                    {
                        List<ScannerParameter> args = scanner.GetScanParameters();
                        string response = "";


                        if (parameters.ContainsKey("format") && parameters["format"] == "json")
                        {
                            response += "{";
                            response += "\"stat\":\"ok\",\r\n";
                            response += "\"parameters\":[";
                            int count = 0;
                            foreach (ScannerParameter arg in args)
                            {
                                if (count > 0)
                                    response += ",";

                                count++;
                                response += "{";

                                response = response + "\"name\":\"" + arg.name + "\",";
                                response = response + "\"required\":" + arg.required.ToString().ToLower() + ",";

                                // Text parameters carry only a type. Boolean parameters are also
                                // sent as type 'text' and carry their state in 'enabled', read by
                                // converting args to bool. Select parameters are sent as type
                                // 'list' with their options, read by converting args to a string
                                // list. Example:
                                // {"name":"Region","required":true,"type":"list","list":["A","B"]}.
                                if (arg.type == ScannerParameterType.Text)
                                {
                                    response += "\"type\":\"text\"";
                                }
                                else if (arg.type == ScannerParameterType.Boolean)
                                {
                                    response += "\"type\":\"text\",";
                                    response = response + "\"enabled\":" + ((bool)arg.args).ToString().ToLower();
                                }
                                else if (arg.type == ScannerParameterType.Select)
                                {
                                    response += "\"type\":\"list\",";
                                    string list = "";
                                    foreach (string item in (arg.args as List<string>))
                                    {
                                        if (list.Length > 0)
                                        {
                                            list += ",";
                                        }
                                        list = list + "\"" + EscapeForJSON(item) + "\"";
                                    }
                                    response = response + "\"list\":[" + list + "]";
                                }
                                response += "}";
                            }

                            // The closing bracket and brace finish the 'parameters' array and the
                            // outer object.
                            response += "]\r\n";
                            response += "}";
                        }
                        else
                        {
                            response = "NotImplementedResponse";
                        }

                        return response;
                    }

                    return UnexpectedErrorResponse("GetDeviceScanner failed", parameters);
                }

                return this.InvalidArgsResponse(parameters);
            }
            catch (Exception ee)
            {
                Logger.Error("Unexpected error in ScanOptions: " + ee.ToString());
            }

            return UnexpectedErrorResponse("GetDeviceScanner failed", parameters);
        }

        /// <summary>
        /// Starts a scan on the source named by source_id. On success it stores the scanner under
        /// ACTIVE_SCANNER and a new empty SCANNER_CHANNELS list, replacing any earlier scan state
        /// under the same session id. If the scanner refuses to start, its message is returned as
        /// an error. A source without a scanner gives 'GetDeviceScanner failed'.
        /// </summary>
        public string ScanStart(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);

            if (parameters.ContainsKey("source_id"))
            {

                // reconstitute epg scan seed parameter ..
                if (parameters.ContainsKey("epg"))
                {
                    string epgSource = parameters["epg"];
                    // An 'xmltv-<hash>' id from GetEPGSources is changed back to 'xmltv-' plus the
                    // configured source string before the scanner sees it. This requires
                    // xmltvSourceLookup to hold that id. The change is written into the caller's
                    // parameters dictionary.
                    if (epgSource.StartsWith("xmltv-"))
                    {
                        epgSource = "xmltv-" + this.xmltvSourceLookup[epgSource];
                        parameters["epg"] = epgSource;
                    }
                }

                int oid = int.Parse(parameters["source_id"]);

                CaptureSource source = CaptureSource.LoadByOID(oid);
                IChannelScanner scanner = source.Recorder.GetDeviceScanner();
                if (scanner != null)
                {
                    string message = "";
                    if (scanner.StartScan(parameters, out message))
                    {
                        // The source is saved only after the scanner has accepted the parameters.
                        // A refused start saves nothing.
                        source.Save();

                        string sid = "default";
                        if (parameters.ContainsKey("sid"))
                        {
                            sid = parameters["sid"];
                        }
                        SecurityHelper.GetInstance().SetSessionObject(sid, "ACTIVE_SCANNER", scanner);
                        SecurityHelper.GetInstance().SetSessionObject(sid, "SCANNER_CHANNELS", new List<Channel>());
                        return this.OKResponse(parameters);
                    }
                    else
                    {
                        return this.UnexpectedErrorResponse(message, parameters);
                    }
                }
                return this.UnexpectedErrorResponse("GetDeviceScanner failed", parameters);
            }
            return this.InvalidArgsResponse(parameters);
        }

        /// <summary>
        /// Lists every channel mapped to one source, each with that source's tuning for it. When
        /// source_id is missing or names no source, the reply is null; an unknown source is also
        /// logged.
        /// </summary>
        public string GetDeviceTuning(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);

            string response = null;
            if (parameters.ContainsKey("source_id"))
            {
                int oid = int.Parse(parameters["source_id"]);

                CaptureSource source = CaptureSource.LoadByOID(oid);
                if (source != null)
                {
                    List<Channel> channels = Channel.LoadForCaptureSource(source.OID);

                    if (parameters.ContainsKey("format") && parameters["format"] == "json")
                    {
                        StringBuilder result = new StringBuilder();
                        result.Append("{\r\n");
                        result.Append("\"channels\": [\r\n");
                        int count = 0;
                        foreach (Channel channel in channels)
                        {
                            if (count > 0)
                                result.Append(",\r\n");

                            // Each tuning string must be well-formed XML, because LoadXml throws
                            // on anything else and the handler has no catch.
                            XmlDocument doc = new XmlDocument();
                            doc.LoadXml(channel.GetChannelMapping(source.OID).tuning);

                            // only include first portion, just a way to transfer tuning info quickly w/o lots of code
                            string tuning = Newtonsoft.Json.JsonConvert.SerializeXmlNode(doc);
                            // SerializeXmlNode wraps the root element in braces, so
                            // <tuning><type>IPTV</type></tuning> becomes
                            // {"tuning":{"type":"IPTV"}}. Removing the first and last characters
                            // leaves "tuning":{"type":"IPTV"}, which fits in as one more property
                            // of the channel object.
                            tuning = tuning.Substring(1, tuning.Length - 2);

                            result.Append("  {\r\n");
                            result.Append("    \"id\": ").Append(channel.OID).Append(",\r\n");
                            result.Append("    \"name\": \"").Append(EscapeForJSON(channel.Name)).Append("\",\r\n");
                            result.Append("    \"numberFormatted\": \"").Append(channel.FormattedNumber).Append("\",\r\n");
                            result.Append("    ").Append(tuning).Append("\r\n");
                            result.Append("  }\r\n");
                            count++;

                        }
                        // An empty channel list gives an empty 'channels' array, and the line
                        // break is added only after real entries.
                        if (channels.Count > 0)
                            result.Append("\r\n");
                        result.Append("]\r\n");
                        result.Append("}\r\n");
                        response = result.ToString();
                    }
                    else
                    {
                        // response starts as null. Concatenating a string onto null in C# gives
                        // just the added text, so no separate initialisation is needed.
                        response += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
                        response += "<rsp stat=\"ok\">\r\n";

                        foreach (Channel channel in channels)
                        {
                            response += "    <channel>\r\n";
                            response = response + "      <id>" + channel.OID.ToString() + "</id>\r\n";
                            response = response + "      <name>" + SecurityElement.Escape(channel.Name) + "</name>\r\n";
                            response = response + "      <formatted-number>" + channel.FormattedNumber + "</formatted-number>\r\n";
                            // The tuning XML is placed directly inside each channel element with
                            // line breaks removed, so the reply keeps the structure the device
                            // gave.
                            response = response + "      " + channel.GetChannelMapping(source.OID).tuning.Replace("\r", "").Replace("\n", "") + "\r\n";
                            response += "    </channel>\r\n";
                        }
                        response += "</rsp>\r\n";
                    }
                }
                else
                {
                    Logger.Error("Unable to find source: " + parameters["source_id"]);
                }
            }

            return response;
        }

        /// <summary>
        /// Lists every capture source with its channel count, type, presence and enabled state.
        /// With refresh=true it first asks CaptureSource.UpdateDevices to rediscover hardware and
        /// ignores any failure. It then asks the recording service to reload settings, again
        /// ignoring failures, before it loads the sources.
        /// </summary>
        public string GetDevices(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);
            
            // The refresh runs only for the exact text 'true' and only when no refresh is already
            // running in another request.
            if (parameters.ContainsKey("refresh") && parameters["refresh"] == "true" && !scanActive)
            {
                scanActive = true;
               
                // A discovery failure is swallowed, so scanActive is always reset and the listing
                // is still returned.
                try {
                    CaptureSource.UpdateDevices();
                } catch (Exception ee)
                {
                }
                scanActive = false;
            }

            try {
                RecordingServiceProxy.GetServiceInstance().ReloadSettings();
            } catch(Exception ee) {
            }
 
            List<CaptureSource> sources = CaptureSource.LoadAll();

            string response = "";

            if (parameters.ContainsKey("format") && parameters["format"] == "json")
            {
                response += "[";
                int count = 0;

                foreach (CaptureSource source in sources)
                {
 
                    if (count > 0)
                        response += ",";

                    // Channel.LoadForCaptureSource is called once per source only to count that
                    // source's channels.
                    List<Channel> channels = Channel.LoadForCaptureSource(source.OID);

                    response += "{\n";
                    // In JSON the id is a quoted string, while channelCount, present and enabled
                    // are bare numbers and booleans.
                    response = response + "\"id\": \"" + source.OID.ToString() + "\",\n";
                    response = response + "\"name\": \"" + EscapeForJSON(source.Name) + "\",\n";
                    response = response + "\"channelCount\": " + channels.Count.ToString() + ",\n";

                    response = response + "\"sourceType\": \"" + EscapeForJSON(source.SourceType) + "\",\n";
                    response = response + "\"present\": " + source.Present.ToString().ToLower() + ",\n";
                    response = response + "\"enabled\": " + source.Enabled.ToString().ToLower() + "\n";

                    response += "}\n";
                    count++;
                }
                response += "]";
            }
            else
            {
                response += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
                response += "<rsp stat=\"ok\">\r\n";
                response += "  <devices>\r\n";

                foreach (CaptureSource source in sources)
                {
                    List<Channel> channels = Channel.LoadForCaptureSource(source.OID);

                    response += "    <device>\r\n";
                    response = response + "      <id>" + source.OID.ToString() + "</id>\r\n";
                    response = response + "      <name>" + SecurityElement.Escape(source.Name) + "</name>\r\n";
                    response = response + "      <source_type>" + SecurityElement.Escape(source.SourceType) + "</source_type>\r\n";
                    response = response + "      <channel_count>" + channels.Count.ToString() + "</channel_count>\r\n";

                    // XML uses bool.ToString, so present and enabled read 'True' and 'False',
                    // unlike the lowercase JSON values.
                    response = response + "      <present>" + source.Present.ToString() + "</present>\r\n";
                    response = response + "      <enabled>" + source.Enabled.ToString() + "</enabled>\r\n";

                    response += "    </device>\r\n";
                }

                response += "  </devices>\r\n";
                response += "</rsp>\r\n";
            }

            return response;
        }

        /// <summary>
        /// Returns the physical address of the first interface that is up and whose address is not
        /// all zeros, as twelve hex digits without separators. Returns null when no interface
        /// qualifies.
        /// </summary>
        private string GetMAC()
        {
            return (
                    from nic in NetworkInterface.GetAllNetworkInterfaces()
                    where nic.OperationalStatus == OperationalStatus.Up && nic.GetPhysicalAddress().ToString() != "000000000000"

                    select nic.GetPhysicalAddress().ToString()
                   ).FirstOrDefault();
        }

        /// <summary>
        /// Returns the settings a client reads on startup: version strings, the server's MAC
        /// address, segmenter choices, skip and padding values, recording directory names, the
        /// device's streaming profiles and the server clock. The output is built with the
        /// base-class BeginResponse, AddToResponse and EndResponse helpers. Only a live session is
        /// required, not the Settings permission.
        /// </summary>
        public string GetSettings(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            NorveRix.SettingsHelper helper = NorveRix.SettingsHelper.GetInstance();


            // The device name chooses which profile node is reported. 'PC' is used when none is
            // given.
            string device = "PC";
            if (parameters.ContainsKey("device"))
            {
                device = parameters["device"];
            }

            // The stored version must have at least three dot-separated integer parts. Each part
            // is written as two digits, so '1.2.3' gives '010203' and '10.0.15' gives '100015'. A
            // part of 100 or more would add a third digit and lengthen the result.
            string version = SettingsHelper.GetInstance().GetSetting("/Settings/Version/CurrentVersion", "1.0.0");
            string[] parts = version.Split('.');
            int major = int.Parse(parts[0]);
            int minor = int.Parse(parts[1]);
            int patch = int.Parse(parts[2]);
            string legacy = major.ToString("D2") + minor.ToString("D2") + patch.ToString("D2");

            // build response
            StringBuilder body = this.BeginResponse(parameters);

            // Version is a fixed value sent no matter what is stored. LandaRiaVersion and
            // ReadableVersion carry the derived and raw forms of the stored version.
            this.AddToResponse(body, "Version", "70230000");
            this.AddToResponse(body, "LandaRiaVersion", legacy);
            this.AddToResponse(body, "ReadableVersion", version);
            this.AddToResponse(body, "ServerMAC", GetMAC());

            this.AddToResponse(body, "ChannelsUseSegmenter", helper.GetSetting("/Settings/WebServer/ChannelsUseSegmenter", false));
            this.AddToResponse(body, "RecordingsUseSegmenter", helper.GetSetting("/Settings/WebServer/RecordingsUseSegmenter", true));

            this.AddToResponse(body, "WhatsNewDays", helper.GetSetting("/Settings/Recording/WhatsNewDays", 7));

            this.AddToResponse(body, "SkipForwardSeconds", helper.GetSetting("/Settings/Playback/SkipForwardSeconds", 60));
            this.AddToResponse(body, "SkipBackSeconds", helper.GetSetting("/Settings/Playback/SkipBackSeconds", 30));
            this.AddToResponse(body, "SkipFFSeconds", helper.GetSetting("/Settings/Playback/SkipFFSeconds", 10));
            this.AddToResponse(body, "SkipRWSeconds", helper.GetSetting("/Settings/Playback/SkipRWSeconds", 10));

            this.AddToResponse(body, "RecordingView", helper.GetSetting("/Settings/Recording/DefaultView", "Ready"));

            this.AddToResponse(body, "PrePadding", helper.GetSetting("/Settings/Recording/PrePadding", "1"));
            this.AddToResponse(body, "PostPadding", helper.GetSetting("/Settings/Recording/PostPadding", "1"));
            this.AddToResponse(body, "ConfirmOnDelete", helper.GetSetting("/Settings/Recording/ConfirmOnDelete", false));

            this.AddToResponse(body, "ShowNewInGuide", helper.GetSetting("/Settings/General/ShowNewInGuide", false));
            this.AddToResponse(body, "SlipSeconds", helper.GetSetting("/Settings/General/SlipSeconds", 1200));

            string recordingDirectories = "Default";
            string extraDirectories = helper.GetSetting("/Settings/Recording/ExtraRecordingDirectories", "none");
            // Stored directories are name~folder pairs, each followed by '~'. Stepping by two
            // picks only names, so 'Archive~/mnt/a~Sports~/mnt/s~' gives 'Default,Archive,Sports'.
            // An empty stored value gives just 'Default'.
            if (extraDirectories != "none")
            {
                string[] parsed = extraDirectories.Split(new char[] { '~' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < parsed.Length; i+=2)
                {
                    if (parsed[i] == "")
                        break;
                    recordingDirectories = recordingDirectories + "," + parsed[i];
                }
            }
            this.AddToResponse(body, "RecordingDirectories", recordingDirectories);

            // The device name is placed between double quotes in the XPath. When no profile node
            // matches, both profile entries are left out. A matching node must carry both
            // attributes, because they are read directly.
            XmlNode profile = helper.GetSettingsNode("/Settings/WebServer/Profiles/Device[@name=\"" + device + "\"]");
            if (profile != null)
            {
                this.AddToResponse(body, "LocalProfile", profile.Attributes["localProfile"].InnerText);
                this.AddToResponse(body, "RemoteProfile", profile.Attributes["remoteProfile"].InnerText);
            }

            this.AddToResponse(body, "ChannelDetailsLevel", helper.GetSetting("/Settings/ChannelDetailsLevel", true));

            // The epoch value is seconds since 1970-01-01 UTC, cut to an int. Time is written in
            // server local time, while TimeEpoch counts from UTC.
            TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1);
            int secondsSinceEpoch = (int)t.TotalSeconds;

            this.AddToResponse(body, "Time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            this.AddToResponse(body, "TimeEpoch", secondsSinceEpoch);


            return this.EndResponse(body);
        }

        /// <summary>
        /// Returns the raw child elements of the device's profile node inside an rsp; XML only.
        /// XPathLiteral quotes the device name so that a name containing quotes still gives a valid
        /// XPath. With no match the rsp is empty.
        /// </summary>
        public string GetProfiles(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            NorveRix.SettingsHelper helper = NorveRix.SettingsHelper.GetInstance();

            string device = "PC";
            if (parameters.ContainsKey("device"))
            {
                device = parameters["device"];
            }

            XmlNodeList nodes = helper.GetSettingsNodes("/Settings/WebServer/Profiles/Device[@name=" + SettingsHelper.XPathLiteral(device) + "]/*");
            string body = "";

            body += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
            body += "<rsp stat=\"ok\">\r\n";

            foreach (XmlNode node in nodes)
            {
                body = body + "  " + node.OuterXml + "\r\n";
            }

            body += "</rsp>\r\n";

            return body;
        }


        /// <summary>
        /// Removes channels or their mappings. With source_id and channel_id, channels are unmapped
        /// from that one source ('0' unmaps all of them), and the source's DigitalRecorder
        /// configuration is deleted once nothing is mapped to it. With channel_id alone, whole
        /// channels are deleted; '0' deletes every channel and empties the EPG. With neither,
        /// nothing changes and the reply is OK.
        /// </summary>
        public string DeleteChannels(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);

            SettingsHelper helper = NorveRix.SettingsHelper.GetInstance();
            // All channels are indexed by OID once. Requested ids that are not in this index are
            // skipped.
            Dictionary<int, Channel> channelLookup = new Dictionary<int, Channel>();
            foreach (Channel c in NorveRix.Channel.LoadAll())
            {
                channelLookup[c.OID] = c;
            }
            List<int> channelIds = new List<int>();

            if (parameters.ContainsKey("source_id") && parameters.ContainsKey("channel_id"))
            {
                int sourceId = int.Parse(parameters["source_id"]);
                string channelIdString = parameters["channel_id"];

                if (channelIdString == "0")
                {
                    // Every mapping on the source is dropped. The channels themselves stay, even
                    // those left with no mappings.
                    Channel.DeleteAllMappings(sourceId);
                    // clear index

                    CaptureSource source = CaptureSource.LoadByOID(sourceId);
                    if (source != null && source.Recorder is DigitalRecorder)
                    {
                        (source.Recorder as DigitalRecorder).DeleteConf();
                    }

                }
                else
                {
                    bool deleted = false;
                    // Ids are comma separated with empty entries dropped, so '12,,15' handles 12
                    // and 15. Each id must parse as an int, or the request throws.
                    foreach (string channelId in channelIdString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int oid = int.Parse(channelId);
                        if (channelLookup.ContainsKey(oid))
                        {
                            Channel toDelete = channelLookup[oid];
                            toDelete.DeleteMapping(sourceId);
                            deleted = true;
                        }
                    }

                    // The configuration is cleared only when at least one mapping was removed and
                    // the source now has no channels left.
                    if (deleted && NorveRix.Channel.LoadForCaptureSource(sourceId).Count == 0)
                    {
                        // clear index
                        CaptureSource source = CaptureSource.LoadByOID(sourceId);
                        if (source != null && source.Recorder is DigitalRecorder)
                        {
                            (source.Recorder as DigitalRecorder).DeleteConf();
                        }
                    }
                }
            }
            else if (parameters.ContainsKey("channel_id"))
            {
                string channelIdString = parameters["channel_id"];
                if (channelIdString == "0")
                {
                    // Deleting every channel also empties the whole EPG. This branch does not run
                    // the recurring-recording cleanup used for a list of ids.
                    Channel.DeleteAll(Channel.LoadAll());
                    EPGManager.GetInstance().EmptyEPG();
                }
                else
                {
                    List<Channel> deleteEm = new List<Channel>();
                    foreach (string channelId in channelIdString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int oid = int.Parse(channelId);
                        if (channelLookup.ContainsKey(oid))
                        {
                            Channel toDelete = channelLookup[oid];
                         
                            deleteEm.Add(toDelete);
                        }
                    }
                    if (deleteEm.Count > 0)
                    {
                        try
                        {
                            // The recurring-recording cleanup runs before the channels are
                            // deleted, and the setting is on by default. A failure here is logged
                            // and deletion continues.
                            if (NorveRix.SettingsHelper.GetInstance().GetSetting("/Settings/General/DeleteRecurringWhenDeletingChannel", true))
                            {
                                List<RecurringRecording> recurring = RecurringRecording.LoadAll();
                                foreach (Channel toDelete in deleteEm)
                                {
                                    foreach (RecurringRecording rec in recurring)
                                    {
                                        // The OID != 0 test stops a channel without an OID from
                                        // matching recordings whose ChannelOID is also 0.
                                        if (toDelete.OID != 0 && rec.ChannelOID == toDelete.OID)
                                        {
                                            rec.Delete();
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ee)
                        {
                            Logger.Error(ee.ToString());
                        }
                        
                        // Channels are deleted in one call. Their guide data is emptied one
                        // channel at a time afterwards.
                        NorveRix.Channel.DeleteAll(deleteEm);

                        foreach (Channel toDelete in deleteEm)
                        {
                            EPGManager.GetInstance().EmptyEPGForChannel(toDelete);
                        }
                    }
                }
            }

            return this.OKResponse(parameters);
        }

        /// <summary>
        /// Saves an edited number, name and guide source for one channel. channel_number is either
        /// 'major.minor' or a whole number: '7.1' sets Number 7 and Minor 1, and '12' sets 12 and
        /// Minor 0. A parse failure is logged, not returned, and the name and guide changes are
        /// still saved.
        /// </summary>
        public string UpdateChannel(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);

            if (!parameters.ContainsKey("channel_id") || !parameters.ContainsKey("channel_number") 
                    || !parameters.ContainsKey("channel_name") || !parameters.ContainsKey("source"))
                return this.InvalidArgsResponse(parameters);


            // channel_id must parse as an int; a missing channel gives an invalid-arguments reply
            // before anything changes.
            Channel channel = Channel.LoadByOID(int.Parse(parameters["channel_id"]));
            if (channel == null)
                return this.InvalidArgsResponse(parameters);

            string channel_number = parameters["channel_number"];
            try
            {
                if (channel_number.Contains("."))
                {
                    string major = channel_number.Substring(0, channel_number.IndexOf('.'));
                    string minor = channel_number.Substring(channel_number.IndexOf('.') + 1);

                    channel.Number = int.Parse(major);
                    channel.Minor = int.Parse(minor);
                }
                else
                {
                    channel.Number = int.Parse(channel_number);
                    channel.Minor = 0;
                }
            } 
            catch (Exception e)
            {
                Logger.Error("Unable to parse channel_number: " + e.ToString());
            }

            try {
                if (parameters.ContainsKey("source"))
                {
                    string source = parameters["source"];
                    // For XMLTV and Schedules Direct sources, 'mapping' is a hash id issued
                    // earlier by GetEPGMappings. It is resolved through the session's EPG_MAPPINGS
                    // dictionary, which needs the 'sid' parameter. The type of the stored object
                    // decides which guide source is recorded. An id that is not found leaves the
                    // guide source unchanged.
                    if (source.StartsWith("xmltv") || source.StartsWith("schedules"))
                    {
                        if (parameters.ContainsKey("mapping"))
                        {
                            string id = parameters["mapping"];
                            string sid = parameters["sid"];
                            Dictionary<string, object> lookup = SecurityHelper.GetInstance().GetSessionObject(sid, "EPG_MAPPINGS") as Dictionary<string, object>;
                            if (lookup.ContainsKey(id))
                            {
                                object map = lookup[id];
                                if (map is XmltvEPGSource.XmltvMapping)
                                {
                                    channel.EPGSource = "XMLTV";
                                    channel.EPGMapping = ((XmltvEPGSource.XmltvMapping)map).mapping;
                                }
                                else if (map is SchedulesDirectJSONEPGSource.SchedulesDirectMapping)
                                {
                                    channel.EPGSource = "Schedules Direct";
                                    channel.EPGMapping = ((SchedulesDirectJSONEPGSource.SchedulesDirectMapping)map).mapping;
                                }
                            } 
                        }
                    }
                    else if (source == "dvbepg")
                    {
                        // The source is set first with an empty mapping, so a channel with no
                        // usable tuning still ends up on the DVB/ATSC EPG source, just without a
                        // mapping.
                        channel.EPGSource = "DVB/ATSC EPG";
                        channel.EPGMapping = "";
                    
                        foreach (NorveRix.ChannelMapping mapping in channel.Mappings)
                        {

                            // The first mapping whose tuning has a service_id or sid element
                            // supplies the key. The key is built as SID:TSID:ONID, for example
                            // 1041:4:9018, inside an epg element that also names the capture
                            // source OID.
                            if (mapping.tuning.Contains("<service_id>") || mapping.tuning.Contains("<sid>"))
                            {
                                try
                                {
                                    string s = "";
                                    s += "<epg>\r\n";
                                    s += "  <source>DVB/ATSC EPG</source>\r\n";
                                    s = s + "  <capture_source>" + mapping.captureSourceOID.ToString() + "</capture_source>\r\n";
                                    s = s + "  <mapping>" + mapping.SID.ToString() + ":" + mapping.TSID.ToString() + ":" + mapping.ONID.ToString() + "</mapping>\r\n";
                                    s += "</epg>\r\n";

                                    channel.EPGSource = "DVB/ATSC EPG";
                                    channel.EPGMapping = s;
                                    break;
                                }
                                catch (Exception e)
                                {
                                    Logger.Error("Unexpected error recreating DVB EPG <epg> data: " + e.ToString());
                                    continue;
                                }
                            }

                            // Tuning with an RTSP url is accepted the same way. This branch is
                            // only reached for mappings that lacked a service id element, because
                            // a match above breaks out of the loop.
                            if (mapping.tuning.Contains("<url>rtsp://"))
                            {
                                try
                                {
                                    string s = "";
                                    s += "<epg>\r\n";
                                    s += "  <source>DVB/ATSC EPG</source>\r\n";
                                    s = s + "  <capture_source>" + mapping.captureSourceOID.ToString() + "</capture_source>\r\n";
                                    s = s + "  <mapping>" + mapping.SID.ToString() + ":" + mapping.TSID.ToString() + ":" + mapping.ONID.ToString() + "</mapping>\r\n";
                                    s += "</epg>\r\n";

                                    channel.EPGSource = "DVB/ATSC EPG";
                                    channel.EPGMapping = s;
                                    break;
                                }
                                catch (Exception e)
                                {
                                    Logger.Error("Unexpected error recreating DVB EPG <epg> data: " + e.ToString());
                                }
                            }
                        }
                    }
                    else if (source == "freesat")
                    {
                        // Freesat uses the first mapping whose tuning has a service_id. The source
                        // is set to Freesat even when no mapping qualifies, leaving the mapping
                        // empty.
                        string epgMapping = "";
                        foreach (NorveRix.ChannelMapping mapping in channel.Mappings)
                        {
                            if (mapping.tuning.Contains("<service_id>"))
                            {     
                                epgMapping += "<epg>\r\n";
                                epgMapping += "  <source>Freesat (UK)</source>\r\n";
                                epgMapping = epgMapping + "  <capture_source>" + mapping.captureSourceOID.ToString() + "</capture_source>\r\n";
                                epgMapping = epgMapping + "  <mapping>" + mapping.SID.ToString() + ":" + mapping.TSID.ToString() + ":" + mapping.ONID.ToString() + "</mapping>\r\n";
                                epgMapping += "</epg>\r\n";
                                
                                break;
                            }
                        }
                        channel.EPGSource = "Freesat (UK)";
                        channel.EPGMapping = epgMapping;
                    }
                    else if (source == "none")
                    {
                        // Choosing none clears both the source label and the mapping.
                        channel.EPGSource = "None";
                        channel.EPGMapping = "";
                    }
                }
            } catch (Exception e) {
                Logger.Error("Unexpected error updating channel mapping: " + e.ToString());
            }

            // The name is set and the channel saved after the guide changes, whatever happened
            // above, so an exception in the guide block does not stop the save.
            channel.Name = parameters["channel_name"];
            channel.Save();
            
            return this.OKResponse(parameters);
        }


        /// <summary>
        /// Adds every channel listed in channel_id (comma separated) to one group, or removes them
        /// from it. 'add' wins when both are sent. Processing stops at the first id that does not
        /// load and returns invalid arguments, but channels earlier in the list have already been
        /// changed.
        /// </summary>
        public string UpdateChannelGroups(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);

            if (!parameters.ContainsKey("channel_id"))
                return this.InvalidArgsResponse(parameters);


            foreach (string id in parameters["channel_id"].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Channel channel = Channel.LoadByOID(int.Parse(id));
                if (channel == null)
                    return this.InvalidArgsResponse(parameters);


                if (parameters.ContainsKey("add"))
                {
                    string add = parameters["add"];

                    // Membership is checked first, so repeating an add or a remove changes
                    // nothing.
                    if (!channel.Groups.Contains(add))
                    {
                        Channel.AddGroupMembership(add, channel);
                    }
                }
                else if (parameters.ContainsKey("remove"))
                {
                    string remove = parameters["remove"];

                    if (channel.Groups.Contains(remove))
                    {
                        Channel.RemoveGroupMembership(remove, channel);
                    }
                }
            }


         
            return this.OKResponse(parameters);
        }

        /// <summary>
        /// Merges the channels listed in channel_id into the first one listed, which is kept. The
        /// kept channel takes the highest-ranked guide source among them, receives every other
        /// channel's mappings, and takes over their pending one-off recordings and their recurring
        /// recordings. The other channels are then deleted. Fewer than two known ids do nothing,
        /// and the order of ids decides which channel survives.
        /// </summary>
        public string MergeChannels(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);

            // Ranks used to pick the guide source to keep. If the primary is on DVB/ATSC EPG (rank
            // 1) and another channel is on XMLTV (rank 2), the primary switches to XMLTV and that
            // channel's mapping. Every merged channel's EPGSource must be one of these keys, or
            // the lookup throws.
            Dictionary<string, int> epgLookup = new Dictionary<string, int>
            {
                {"Schedules Direct", 4}, {"Freesat (UK)", 3}, {"XMLTV", 2}, {"DVB/ATSC EPG", 1}, {"None", 0}, {"", -1}
            };

            NorveRix.SettingsHelper helper = NorveRix.SettingsHelper.GetInstance();
            Dictionary<int, Channel> channelLookup = new Dictionary<int, Channel>();
            foreach (Channel c in NorveRix.Channel.LoadAll())
            {
                channelLookup[c.OID] = c;
            }

            if (parameters.ContainsKey("channel_id"))
            {
                string channelIdString = parameters["channel_id"];

                List<Channel> mergeChannels = new List<Channel>();
                foreach (string channelId in channelIdString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int oid = int.Parse(channelId);
                    if (channelLookup.ContainsKey(oid))
                    {
                        Channel toMerge = channelLookup[oid];
                        mergeChannels.Add(toMerge);
                    }
                }

                if (mergeChannels.Count > 1)
                {
                    Channel primary = mergeChannels[0];

                    // add EPG source from chanel, if we have one and primary doesn't
                    int primaryEPGRank = epgLookup[primary.EPGSource];
                    // The loop also visits the primary. Comparing the primary with itself never
                    // raises its rank, and the OID test below skips moving its mappings.
                    foreach (Channel toMerge in mergeChannels)
                    {
                        // Strictly greater means a tie keeps the source the primary already holds.
                        if (epgLookup[toMerge.EPGSource] > primaryEPGRank)
                        {
                            primary.EPGSource = toMerge.EPGSource;
                            primary.EPGMapping = toMerge.EPGMapping;
                            primaryEPGRank = epgLookup[toMerge.EPGSource];
                        }

                        if (toMerge.OID != primary.OID)
                        {
                            foreach (ChannelMapping mapping in toMerge.Mappings)
                            {
                                // Each mapping is set on the primary under its capture source OID
                                // and then removed from the absorbed channel. A mapping on a
                                // source the primary already uses is set under the same key.
                                primary.SetChannelMapping(mapping.captureSourceOID, mapping);
                                toMerge.DeleteMapping(mapping.captureSourceOID);
                            }

                            // Only one-off recordings, those with RecurrenceOID 0, are moved here.
                            // Recordings linked to a recurrence are left as they are, while the
                            // recurring rules themselves are moved below.
                            List<ScheduledRecording> pending = ScheduledRecording.LoadPendingForChannel(toMerge.OID);
                            foreach (ScheduledRecording spec in pending)
                            {
                                if (spec.RecurrenceOID == 0)
                                {
                                    spec.ChannelName = primary.Name;
                                    spec.ChannelOID = primary.OID;
                                    spec.Save();
                                }
                            }

                            // update any recurring recordings that were set up from this channel
                            List<RecurringRecording> recurring = RecurringRecording.LoadAll();
                            foreach (RecurringRecording rec in recurring)
                            {
                                if (rec.ChannelOID == toMerge.OID)
                                {
                                    rec.Channel = primary;
                                    rec.Save();
                                }
                            }

                            // The absorbed channel is deleted only after its mappings and
                            // recordings have moved to the primary.
                            toMerge.Delete();
                        }
                    }
                    // The primary is saved once at the end, with all gathered mappings and the
                    // chosen guide source.
                    primary.Save();
                }
            }

            return this.OKResponse(parameters);
        }

        /// <summary>
        /// Splits each channel that has several mappings so that every mapping ends up in a
        /// separate saved channel; '0' applies this to all channels. The original channel keeps its
        /// first mapping. Each further mapping is written by reusing the same object with its OID
        /// set to 0.
        /// </summary>
        public string UnmergeChannels(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);

            NorveRix.SettingsHelper helper = NorveRix.SettingsHelper.GetInstance();
            Dictionary<int, Channel> channelLookup = new Dictionary<int, Channel>();
            foreach (Channel c in NorveRix.Channel.LoadAll())
            {
                channelLookup[c.OID] = c;
            }

            if (parameters.ContainsKey("channel_id"))
            {
                string channelIdString = parameters["channel_id"];

                List<Channel> unmergeChannels = new List<Channel>();
                if (channelIdString == "0")
                {
                    unmergeChannels = NorveRix.Channel.LoadAll();
                }
                else
                {
                    foreach (string channelId in channelIdString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int oid = int.Parse(channelId);
                        if (channelLookup.ContainsKey(oid))
                        {
                            Channel toUnmerge = channelLookup[oid];
                            unmergeChannels.Add(toUnmerge);
                        }
                    }
                }

                if (unmergeChannels.Count > 0)
                {
                    foreach (Channel channel in unmergeChannels)
                    {
                        // Example with mappings [A, B, C]: B and C are set aside and removed, and
                        // the channel is saved holding only A after each removal. Then for B the
                        // OID is cleared, A removed, B set and the object saved. For C the OID is
                        // cleared again, B removed, C set and saved.
                        if (channel.Mappings.Count >1)
                        {
                            // save off all but first mapping
                            List<ChannelMapping> mappings = new List<ChannelMapping>();
                            for (int i =1;i < channel.Mappings.Count;i++)
                            {
                                mappings.Add(channel.Mappings[i]);
                            }

                            // delete mappings for source channel
                            foreach (ChannelMapping mapping in mappings)
                            {
                                channel.DeleteMapping(mapping.captureSourceOID);
                                channel.Save();
                            }
                            
                            // add mappings to new channels
                            foreach (ChannelMapping mapping in mappings)
                            {
                                channel.OID = 0;
                                // At this point Mappings[0] is the single mapping the object
                                // holds, so removing it leaves room for exactly the next one.
                                channel.DeleteMapping(channel.Mappings[0].captureSourceOID);
                                channel.SetChannelMapping(mapping.captureSourceOID, mapping);
                                channel.Save();
                            }
                        }
                    }
                }
            }

            return this.OKResponse(parameters);
        }

        /// <summary>
        /// Groups all channels that have at least one mapping by a normalised key and merges each
        /// group of two or more into one channel. It uses the same steps as MergeChannels but
        /// without ranking guide sources, so the master keeps its own. By default the key is the
        /// name in lowercase with spaces removed, so 'News 24' and 'news 24' share 'news24'. With
        /// bynumber=true the formatted number is the key.
        /// </summary>
        public string AutoMergeChannels(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);


            Dictionary<string, List<Channel>> potentialMergeLookup = new Dictionary<string, List<Channel>>();

            // only include channels that have at least one tuning
            bool byNumber = false;
            if (parameters.ContainsKey("bynumber") && parameters["bynumber"] == "true")
            {
                byNumber = true;
            }
            foreach (Channel channel in NorveRix.Channel.LoadAll())
            {
                if (channel.Mappings.Count > 0)
                {
                    string name = channel.Name.ToLower().Replace(" ", "");
                    if (byNumber)
                    {
                        name = channel.FormattedNumber;
                    }
                    if (!potentialMergeLookup.ContainsKey(name))
                    {
                        potentialMergeLookup[name] = new List<Channel>();
                    }
                    potentialMergeLookup[name].Add(channel);
                }
            }

            // save off items that need merge
            List<Channel> toSave = new List<Channel>();
            foreach (string key in potentialMergeLookup.Keys)
            {
                if (potentialMergeLookup[key].Count > 1)
                {
                    // The master is the first channel with the strictly largest mapping count, so
                    // among equals the earliest one loaded wins.
                    Channel master = potentialMergeLookup[key][0]; // default to first

                    foreach (Channel mapped in potentialMergeLookup[key])
                    {
                        if (mapped.Mappings.Count > master.Mappings.Count)
                        {
                            // prefer the one with the most mappings going in
                            master = mapped;
                        }
                    }

                    bool changed = false;
                    foreach (Channel mapped in potentialMergeLookup[key])
                    {
                        if (mapped.OID != master.OID)
                        {
                            
                            // All of the absorbed channel's mappings move to the master, and then
                            // its one-off and recurring recordings are pointed at the master.
                            foreach (ChannelMapping mapping in mapped.Mappings)
                            {
                                master.SetChannelMapping(mapping.captureSourceOID, mapping);
                                mapped.DeleteMapping(mapping.captureSourceOID);
                            }

                            List<ScheduledRecording> pending = ScheduledRecording.LoadPendingForChannel(mapped.OID);
                            foreach (ScheduledRecording spec in pending)
                            {
                                if (spec.RecurrenceOID == 0)
                                {
                                    spec.ChannelName = master.Name;
                                    spec.ChannelOID = master.OID;
                                    spec.Save();
                                }
                            }

                            // update any recurring recordings that were set up from this channel
                            List<RecurringRecording> recurring = RecurringRecording.LoadAll();
                            foreach (RecurringRecording rec in recurring)
                            {
                                if (rec.ChannelOID == mapped.OID)
                                {
                                    rec.Channel = master;
                                    rec.Save();
                                }
                            }

                            // The absorbed channel is deleted once everything has moved. changed
                            // records that the master gained at least one channel.
                            mapped.Delete();
                            changed = true;
                        }
                    }
                    // Only masters that absorbed another channel are saved. Groups whose members
                    // were all the master change nothing.
                    if (changed)
                    {
                        toSave.Add(master);
                    }
                }
            }

            Channel.SaveAll(toSave);


            return this.OKResponse(parameters);
        }

        /// <summary>
        /// Assigns a guide mapping to every channel that has a mapping on a matching source. 'type'
        /// is compared with each source's SourceType and with its Name, the same values
        /// ChannelTypes lists. 'source' picks the guide: 'none', 'dvbepg', 'freesat',
        /// 'xmltv-&lt;hash&gt;' or 'schedulesdirect-&lt;code&gt;'. Channels that already have a
        /// guide source change only when the request clears them to none.
        /// </summary>
        public string AutoMapChannels(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);

            if (!parameters.ContainsKey("type"))
                return this.InvalidArgsResponse(parameters);

            if (!parameters.ContainsKey("source"))
                return this.InvalidArgsResponse(parameters);

            Dictionary<string, string> lookup = new Dictionary<string, string>();


            string match = parameters["type"];
            List<int> oids = new List<int>();

            foreach (CaptureSource source in CaptureSource.LoadAll())
            {
                if (source.SourceType == match)
                {
                    oids.Add(source.OID);

                    // For IPTV sources, the dictionary from GetTVGIDs is merged into lookup, keyed
                    // by channel name. A later source overwrites an earlier one's entry for the
                    // same key. The values are passed to the XMLTV matcher below.
                    if (match == "IPTV")
                    {
                        Dictionary<String, String> IDs = (source.Recorder as IPTVRecorder).GetTVGIDs();
                        foreach (String key in IDs.Keys)
                        {
                            String value = IDs[key];
                            lookup[key] = value;
                        }
                    }
                }
                else if (source.Name == match)
                {
                    oids.Add(source.OID);
                    // A source matched by its name is treated the same way when the name starts
                    // with 'IPTV', as the 'IPTV (host)' names created by ScanSave do.
                    if (match.StartsWith("IPTV"))
                    {
                        Dictionary<String, String> IDs = (source.Recorder as IPTVRecorder).GetTVGIDs();
                        foreach (String key in IDs.Keys)
                        {
                            String value = IDs[key];
                            lookup[key] = value;
                        }
                    }
                }
            }

            string sid = "default";
            if (parameters.ContainsKey("sid"))
            {
                sid = parameters["sid"];
            }

            List<Channel> toSave = new List<Channel>();
            XmltvEPGSource xmlsource  = null;
            SchedulesDirectJSONEPGSource sdsource = null;
            List<SchedulesDirectJSONEPGSource.SchedulesDirectMapping> sdMappings = null;

            List<XmltvEPGSource.XmltvMapping> xmltvMappings = null;


            if (parameters["source"].StartsWith("xmltv-"))
            {
                string source = parameters["source"];
                // The XMLTV id must have been issued by GetEPGSources in this process, because the
                // lookup uses the indexer.
                string moniker = xmltvSourceLookup[source];
                
                xmlsource = new XmltvEPGSource();

                xmltvMappings = xmlsource.GetMappings(moniker);

            } 
            else if (parameters["source"].StartsWith("schedulesdirect-"))
            {
                string source = parameters["source"];
                // Everything after the first hyphen is the lineup code. The first existing lineup
                // whose uri contains that code supplies the station list. With no match,
                // sdMappings stays null and is passed on as null.
                string code = source.Substring(source.IndexOf('-') + 1);

                sdsource = new SchedulesDirectJSONEPGSource();

                List<SchedulesDirectJSONEPGSource.SchedulesDirectLineup> lineups = sdsource.GetExistingLineups();
                foreach(SchedulesDirectJSONEPGSource.SchedulesDirectLineup lineup in lineups)
                {
                    if(lineup.uri.Contains(code))
                    {
                        sdMappings = sdsource.GetChannelsForLineup(lineup);
                        break;
                    }
                }
            }

            int mapped = 0;
            foreach (Channel channel in Channel.LoadAll())
            {
                bool found = false;
                foreach (ChannelMapping mapping in channel.Mappings)
                {
                    // A channel qualifies when any one of its mappings is on a matched source.
                    if (oids.Contains(mapping.captureSourceOID))
                    {
                        found = true;
                        break;
                    }
                }

                // only process channels on the matching devices
                if (found )
                {
                    // Channels that already have a guide source are changed only when the request
                    // clears them to 'none'. Matching never replaces an existing mapping.
                    if (channel.EPGSource != "None" && channel.EPGSource != "")
                    {
                        if (parameters["source"].ToLower() == "none")
                        {
                            channel.EPGSource = "None";
                            channel.EPGMapping = "";
                            toSave.Add(channel);
                        }
                    }
                    else if (parameters["source"].ToLower() == "none")
                    {
                        channel.EPGSource = "None";
                        channel.EPGMapping = "";
                        toSave.Add(channel);
                    }
                    else if (parameters["source"].ToLower() == "dvbepg" || parameters["source"].ToLower() == "freesat")
                    {
                        // Both broadcast choices build the same SID:TSID:ONID epg element. Only
                        // the EPGSource label stored on the channel differs between them.
                        string s = "DVB/ATSC EPG";
                        if (parameters["source"].ToLower() == "freesat")
                        {
                            s = "Freesat (UK)";
                        }
                     
                        foreach(NorveRix.ChannelMapping mapping in channel.Mappings)
                        {
                            // Mappings are tried in order. Within one mapping, service_id is
                            // checked first, then sid, then an RTSP url. Each match adds the
                            // channel to toSave and breaks out of the loop, so a channel is added
                            // at most once.
                            if(mapping.tuning.Contains("<service_id>"))
                            {
                                try
                                {
                                    string epgMapping = "";
                                    epgMapping += "<epg>\r\n";
                                    epgMapping += "  <source>DVB/ATSC EPG</source>\r\n";
                                    epgMapping = epgMapping + "  <capture_source>" + mapping.captureSourceOID.ToString() + "</capture_source>\r\n";
                                    epgMapping = epgMapping + "  <mapping>" + mapping.SID.ToString() + ":" + mapping.TSID.ToString() + ":" + mapping.ONID.ToString() + "</mapping>\r\n";
                                    epgMapping += "</epg>\r\n";
                        
                                    channel.EPGSource = s;
                                    channel.EPGMapping = epgMapping;
                                    toSave.Add(channel);
                                    break;
                                }
                                catch (Exception e)
                                {
                                    Logger.Error("Unexpected error recreating DVB EPG <epg> data: " + e.ToString());
                                    continue;
                                }
                            }

                            if(mapping.tuning.Contains("<sid>"))
                            {
                                try
                                {
                                    string epgMapping = "";
                                    epgMapping += "<epg>\r\n";
                                    epgMapping += "  <source>DVB/ATSC EPG</source>\r\n";
                                    epgMapping = epgMapping + "  <capture_source>" + mapping.captureSourceOID.ToString() + "</capture_source>\r\n";
                                    epgMapping = epgMapping + "  <mapping>" + mapping.SID.ToString() + ":" + mapping.TSID.ToString() + ":" + mapping.ONID.ToString() + "</mapping>\r\n";
                                    epgMapping += "</epg>\r\n";
                        
                                    channel.EPGSource = s;
                                    channel.EPGMapping = epgMapping;
                                    toSave.Add(channel);
                                    break;
                                }
                                catch (Exception e)
                                {
                                    Logger.Error("Unexpected error recreating DVB EPG <epg> data: " + e.ToString());
                                    continue;
                                }
                            }

                            if(mapping.tuning.Contains("<url>rtsp://"))
                            {
                                try
                                {
                                    string epgMapping = "";
                                    epgMapping += "<epg>\r\n";
                                    epgMapping += "  <source>DVB/ATSC EPG</source>\r\n";
                                    epgMapping = epgMapping + "  <capture_source>" + mapping.captureSourceOID.ToString() + "</capture_source>\r\n";
                                    epgMapping = epgMapping + "  <mapping>" + mapping.SID.ToString() + ":" + mapping.TSID.ToString() + ":" + mapping.ONID.ToString() + "</mapping>\r\n";
                                    epgMapping += "</epg>\r\n";
                        
                                    channel.EPGSource = s;
                                    channel.EPGMapping = epgMapping;
                                    toSave.Add(channel);
                                    break;
                                }
                                catch (Exception e)
                                {
                                    Logger.Error("Unexpected error recreating DVB EPG <epg> data: " + e.ToString());
                                }
                            }
                        }
                    }
                    else if (channel.EPGSource != "XMLTV" && xmlsource != null)
                    {
                        // XMLTV lookup
                        string iptvGroup = null;
                        if (lookup.ContainsKey(channel.Name))
                        {
                            iptvGroup = lookup[channel.Name];
                        }
                        // The matcher receives the channel, the XMLTV station list and the IPTV
                        // value found for the channel's name, if any. A null result leaves the
                        // channel unchanged. Only XMLTV and Schedules Direct matches count toward
                        // the total that is logged.
                        XmltvEPGSource.XmltvMapping xmltvMapping = xmlsource.GetSuggestedMapping(channel, xmltvMappings, iptvGroup);
                        if (xmltvMapping != null)
                        {
                            channel.EPGSource = "XMLTV";
                            channel.EPGMapping = xmltvMapping.mapping;
                            toSave.Add(channel);
                            mapped++;
                        }
                    }
                    else if (channel.EPGSource != "Schedules Direct" && sdsource != null)
                    {
                        // Schedules lookup
                        bool preferName = false;
                        if (parameters.ContainsKey("prefer") && parameters["prefer"] == "names")
                        {
                            preferName = true;
                        }

                        // Matching by name is forced for sources whose type starts with 'IPTV'.
                        // qam is set for the 'QAM' type, and for 'HDHR' channels whose minor
                        // number is 0.
                        if (match.StartsWith("IPTV")) 
                        {
                            preferName = true;
                        }

                        bool qam = false;
                        if (match == "QAM")
                        {
                            qam = true;
                        }
                        if (match == "HDHR" && channel.Minor == 0)
                        {
                            qam = true;
                        }


                        SchedulesDirectJSONEPGSource.SchedulesDirectMapping sdMapping = sdsource.GetSuggestedMapping(channel, sdMappings, preferName, qam);
                        if (sdMapping != null)
                        {
                            channel.EPGSource = "Schedules Direct";
                            channel.EPGMapping = sdMapping.mapping;
                            toSave.Add(channel);
                            mapped++;
                        }
                    }
                }
            }
            // All changes are saved in one batch after the loop, so channels left unchanged are
            // not written.
            Channel.SaveAll(toSave);

            Logger.Debug("AutoMap found matches for " + mapped.ToString() + " channels");

            return this.OKResponse(parameters);
        }

        /// <summary>
        /// Hashes the UTF-8 bytes with MD5 and writes the 16-byte digest as 32 uppercase hex
        /// characters, two per byte.
        /// </summary>
        private string HashPasswordForStoringInConfigFile(string password, string passwordFormat)
        {
            MD5 enc = MD5.Create();
            byte[] hashedBytes = enc.ComputeHash(System.Text.Encoding.UTF8.GetBytes(password));

            bool upperCase = true;
            // return hex string
            System.Text.StringBuilder sb = new System.Text.StringBuilder(hashedBytes.Length * 2);
            for (int i = 0; i < hashedBytes.Length; i++)
                sb.Append(hashedBytes[i].ToString(upperCase ? "X2" : "x2"));

            return sb.ToString();
        }

        /// <summary>
        /// Applies setting changes from three request shapes. A device's profile attributes are set
        /// from local_profile and remote_profile. A single key and value are accepted only for
        /// three allowed paths. A JSON array of {xpath, value} objects is handled last. Array
        /// entries go through special cases for credentials, the PIN, slip time, the buffer
        /// directory and artwork before falling back to a plain write. All changes are saved in one
        /// call at the end.
        /// </summary>
        public string SetSetting(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);


            NorveRix.SettingsHelper helper = NorveRix.SettingsHelper.GetInstance();

            // LandaRia compat option sets only..
            if (parameters.ContainsKey("local_profile"))
            {
                string device = "PC";
                if (parameters.ContainsKey("device"))
                {
                    device = parameters["device"];
                }

                // The device name is placed between double quotes in the XPath. A profile node
                // with this attribute must exist for that device, because the attribute is written
                // directly. Any '%20' in the value is turned back into a space.
                XmlNode profile = helper.GetSettingsNode("/Settings/WebServer/Profiles/Device[@name=\"" + device + "\"]");

                profile.Attributes["localProfile"].InnerText = parameters["local_profile"].Replace("%20", " ");

                System.Console.WriteLine("Setting localProfile = " + parameters["local_profile"].Replace("%20", " "));
            }
            if (parameters.ContainsKey("remote_profile"))
            {
                string device = "PC";
                if (parameters.ContainsKey("device"))
                {
                    device = parameters["device"];
                }

                XmlNode profile = helper.GetSettingsNode("/Settings/WebServer/Profiles/Device[@name=\"" + device + "\"]");

                profile.Attributes["remoteProfile"].InnerText = parameters["remote_profile"].Replace("%20", " ");
                
                System.Console.WriteLine("Setting remoteProfile = " + parameters["remote_profile"].Replace("%20", " "));
            }

            if (parameters.ContainsKey("show_airing_description"))
            {
                // These two values are stored as received, without validation.
                helper.SetSetting("/Settings/WebServer/ShowAiringDescriptions", parameters["show_airing_description"]);
            }

            if (parameters.ContainsKey("channel_details_level"))
            {
                helper.SetSetting("/Settings/WebServer/ChannelDetailsLevel", parameters["channel_details_level"]);
            }

            // legacy method call to store any (white-listed )setting
            if (parameters.ContainsKey("key") && parameters.ContainsKey("value"))
            {
                string key = parameters["key"];   
                string value = parameters["value"];
          
                // Only the language and the two padding values can be set this way. Other keys are
                // logged and ignored, and the reply is still OK.
                if (key == "/Settings/General/Language" || key == "/Settings/Recording/PostPadding" || key == "/Settings/Recording/PrePadding")
                {
                    helper.SetSetting(key, value);
                } 
                else
                {
                    Logger.Debug("Ignored attempt to set non-whitelisted setting: " + key);
                }
            }

            // new method to set many from quickxml scripting or other dynamic pages
            if (parameters.ContainsKey("body") && parameters.ContainsKey("bodyContentType") && parameters["bodyContentType"].Contains("application/json"))
            {
                // Entries are handled in array order, so when an entry ends the request early,
                // entries after it are not applied.
                JArray jPlaylist = JArray.Parse(parameters["body"]);
                foreach (JToken jEntry in jPlaylist)
                {
                    JObject item = (JObject)jEntry;
                    string xpath = (string)item["xpath"];
                    string value = (string)item["value"];

                    switch (xpath)
                    {
                        // The web server password cannot be changed through this path. The entry
                        // is logged and skipped.
                        case "/Settings/WebServer/Password":
                            Logger.Debug("Ignoring request to set: " + xpath);
                            break;
                        case "/Settings/General/SlipMinutes":
                            // SPECIAL REMAP 
                            int seconds = int.Parse(value) * 60;
                            // Minutes become seconds with a floor of 180: '2' gives 120 and is
                            // raised to 180, while '25' gives 1500. The value is stored under
                            // SlipSeconds, which GetSettingMultiple turns back into minutes. value
                            // must parse as an integer.
                            if (seconds < 180)
                            {
                                // ENFORCE 3 MINUTE MINIMUM
                                seconds = 180;
                            }
                            helper.SetSetting("/Settings/General/SlipSeconds", seconds);
                            break;
                        // If the value is the placeholder that GetSettingMultiple sends out, the
                        // stored hash is left alone. Any other value is treated as a new PIN and
                        // stored as its MD5 hex.
                        case "/Settings/WebServer/PinMD5":
                            // Incoming PIN CODE UPDATED
                            if (value != "[[[~")
                            {
                                Logger.Debug("Updating pin code");
                                string pinMD5 = HashPasswordForStoringInConfigFile(value, "MD5");
                                helper.SetSetting("/Settings/WebServer/PinMD5", pinMD5);
                            }
                            break;
                        // Schedules Direct credentials go to the source's cache, not to settings.
                        // Each field updates only its own half, with null passed for the other,
                        // and the 'NOTCHANGED' text that GetSettingMultiple sends out is ignored.
                        case "/Settings/General/SchedulesDirectPassword":
                            if (value != "NOTCHANGED")
                            {
                                SchedulesDirectJSONEPGSource sd = new SchedulesDirectJSONEPGSource();
                                sd.UpdateCache(null, value);
                            }
                            break;
                        case "/Settings/General/SchedulesDirectUsername":
                            if (value != "NOTCHANGED")
                            {
                                SchedulesDirectJSONEPGSource sd = new SchedulesDirectJSONEPGSource();
                                sd.UpdateCache(value, null);
                            }
                            break;
                        case "/Settings/Recording/LiveTVBufferDirectory":
                            // only accept a directory that exists
                            Logger.Debug("Setting '" + xpath + "' to '" + value + "'");
                            // If the directory does not exist, the whole request ends here with a
                            // not-allowed reply. Later entries are not applied, helper.Save is not
                            // reached, and only in-memory settings set by earlier entries remain.
                            if (Directory.Exists(value))
                            {
                                helper.SetSetting(xpath, value);
                                // The temporary web directory is reloaded straight after the new
                                // buffer path is stored.
                                SettingsHelper.GetInstance().ReloadWebTempDirectory();
                            }
                            else
                            {
                                return NotAllowedResponse(parameters);
                            }
                            break;
                        // Turning artwork on is skipped when GetStatus returns a non-null value.
                        // Turning it off, or any case where the status is null, writes the value.
                        case "/Settings/General/ArtworkFromSchedulesDirect":
                            if (value == "true")
                            {
                                SchedulesDirectJSONEPGSource sd = new SchedulesDirectJSONEPGSource();
                                string k = sd.GetStatus();
                                if (k != null)
                                {
                                    Logger.Debug("Ignoring'" + xpath + "' to '" + value + "'");
                                    break;
                                }
                            }
                            Logger.Debug("Setting '" + xpath + "' to '" + value + "'");
                            helper.SetSetting(xpath, value);
                            break;
                        default:
                            Logger.Debug("Setting '" + xpath + "' to '" + value + "'");
                            helper.SetSetting(xpath, value);
                            // A new EPG update time is passed to the recording service as soon as
                            // it is stored.
                            if (xpath == "/Settings/General/EPGUpdateTime")
                            {
                                RecordingService.GetInstance().ReloadEPGUpdateTime();
                            }
                            break;
                    }
                }
            }
            // A single Save writes to disk every change this request made.
            helper.Save();
            return this.OKResponse(parameters);
        }

        /// <summary>
        /// Lists the values AutoMapChannels accepts as 'type'. First come the distinct SourceType
        /// values of sources that have at least one channel, then the Name of every source with
        /// channels. Names are not de-duplicated, so two sources with the same name appear twice.
        /// </summary>
        public string ChannelTypes(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            List<string> types = new List<string>();
            foreach (CaptureSource c in CaptureSource.LoadAll())
            {
                if (!types.Contains(c.SourceType) && NorveRix.Channel.LoadForCaptureSource(c.OID).Count > 0)
                {
                    if (!types.Contains(c.SourceType))
                        types.Add(c.SourceType);
                }
            }
            // The second pass reloads every source's channels, so each source with channels is
            // counted once per pass.
            foreach (CaptureSource c in CaptureSource.LoadAll())
            {
                if (NorveRix.Channel.LoadForCaptureSource(c.OID).Count > 0)
                {
                    types.Add(c.Name);
                }
            }

            string response = "";


            if (parameters.ContainsKey("format") && parameters["format"] == "json")
            {
                response += "[";
                int count = 0;
                foreach (string type in types)
                {
                    if (count > 0)
                        response += ",";
                    response = response + "\"" + EscapeForJSON(type) + "\"";
                    count++;
                }
                response += "]";
            }
            else
            {
                response += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
                response += "<rsp stat=\"ok\">\r\n";
                response += "  <types>\r\n";
                foreach (string type in types)
                {
                    response = response + "    <type>" + EscapeForXML(type) + "</type>\r\n";
                }
                response += "  </types>\r\n";
                response += "</rsp>\r\n";
            }
    
            return response;
        }

        /// <summary>
        /// Builds the list of guide sources offered for a channel or device and marks the one in
        /// use. The broadcast entries depend on the hardware: DVB/ATSC is offered by default, and
        /// Freesat only for DVB-S or SAT&gt;IP devices. Schedules Direct lineups and configured
        /// XMLTV sources are always added. The XMLTV ids issued here are recorded in
        /// xmltvSourceLookup and passed on to SystemRequestHandler.
        /// </summary>
        public string GetEPGSources(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            bool proxy = false;
            // Callers without the Settings permission still get the list, but only with ids; names
            // are left out.
            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
            {
                proxy = true; // don't send back ids to proxy
            }

            bool includeDVB = true;
            bool includeFreesat = false;
            string current = null;
            Channel channel = null;
            // current holds a fragment of the id of the channel's present source, such as 'dvbepg'
            // or a lineup code. It is matched later with Contains. A channel_id must name an
            // existing channel, because the channel is used directly.
            if (parameters.ContainsKey("channel_id"))
            {
                channel = Channel.LoadByOID(int.Parse(parameters["channel_id"]));

                if (channel.EPGSource == "DVB/ATSC EPG")
                {
                    current = "dvbepg";
                }
                else if (channel.EPGSource == "Freesat (UK)")
                {
                    current = "freesat";
                    includeFreesat = true;
                }
            }

            // A channel with exactly one mapping is treated as if its source had been asked for,
            // by writing source_id into the caller's parameters.
            if (!parameters.ContainsKey("source_id") && channel != null &&  channel.Mappings.Count == 1)
            {
                parameters["source_id"] = channel.Mappings[0].captureSourceOID.ToString();
            }

            List<EPGSource> sources = new List<EPGSource>();
            // 'none' is always the first entry, so a mapping can always be cleared.
            sources.Add(new EPGSource("none", "None"));

            if (parameters.ContainsKey("source_id"))
            {
                int oid = int.Parse(parameters["source_id"]);

                CaptureSource source = CaptureSource.LoadByOID(oid);
                if (source != null)
                {
                    // Rules based on the source: DVB-S DigitalRecorder and SAT>IP SATIPRecorder
                    // devices add Freesat, ExtrasRecorder and HDPVRRecorder sources remove both
                    // broadcast entries, and other recorder types keep the defaults. An unknown
                    // source_id also keeps the defaults.
                    if (source.Recorder is DigitalRecorder)
                    {
                        if ((source.Recorder as DigitalRecorder).GetDeviceStandard() == "DVB-S")
                        {
                            includeFreesat = true;
                        }
                    }
                    else if (source.Recorder is SATIPRecorder)
                    {
                        if ((source.Recorder as SATIPRecorder).GetDeviceStandard() == "SAT>IP")
                        {
                            includeFreesat = true;
                        }
                    }
                    else if (source.Recorder is ExtrasRecorder)
                    {
                        includeFreesat = false;
                        includeDVB = false;
                    }
                    else if (source.Recorder is HDPVRRecorder)
                    {
                        includeFreesat = false;
                        includeDVB = false;
                    }
                }
            }
            else if ( channel != null)
            {
                // For a channel with several mappings, both entries start off. Any mapping on a
                // DigitalRecorder, SATIPRecorder or HDHomeRunRecorder turns DVB on, and Freesat is
                // turned on only for DVB-S or SAT>IP hardware.
                includeFreesat = false;
                includeDVB = false;

                foreach (ChannelMapping chanmap in channel.Mappings)
                {
                    CaptureSource source = CaptureSource.LoadByOID(chanmap.captureSourceOID);
                    if (source != null)
                    {
                        if (source.Recorder is DigitalRecorder)
                        {
                            if ((source.Recorder as DigitalRecorder).GetDeviceStandard() == "DVB-S")
                            {
                                includeFreesat = true;
                            }
                            includeDVB = true;
                        }
                        else if (source.Recorder is SATIPRecorder)
                        {
                            if ((source.Recorder as SATIPRecorder).GetDeviceStandard() == "SAT>IP")
                            {
                                includeFreesat = true;
                            }
                            includeDVB = true;
                        } else if (source.Recorder is HDHomeRunRecorder)
                        {
                            includeDVB = true;
                        }
                    }
                }
            } 
            else
            {
                // With neither a source nor a channel, Freesat is offered if any configured source
                // is DVB-S or SAT>IP, and DVB stays on.
                foreach (CaptureSource source in CaptureSource.LoadAll())
                {
                    if (source.Recorder is DigitalRecorder)
                    {
                        if ((source.Recorder as DigitalRecorder).GetDeviceStandard() == "DVB-S")
                        {
                            includeFreesat = true;
                        }
                    }
                    else if (source.Recorder is SATIPRecorder)
                    {
                        if ((source.Recorder as SATIPRecorder).GetDeviceStandard() == "SAT>IP")
                        {
                            includeFreesat = true;
                        }
                    }
                }
            }
            

            if (includeDVB)
            {
                sources.Add(new EPGSource("dvbepg", "DVB/ATSC EPG"));
            }
            if (includeFreesat)
            {
                // The entry keeps the id 'freesat' either way; only its label changes to 'OpenTV'
                // when OpenTVProvider is 'NZ'.
                if (SettingsHelper.GetInstance().GetSetting("/Settings/General/OpenTVProvider", "UK") != "NZ")
                {
                    sources.Add(new EPGSource("freesat", "Freesat (UK)"));
                }
                else
                {
                    sources.Add(new EPGSource("freesat", "OpenTV"));
                }
            }

            // Lineup lookup errors are logged and the list is returned without Schedules Direct
            // entries.
            try {
                SchedulesDirectJSONEPGSource sdsource = new SchedulesDirectJSONEPGSource();
                List<SchedulesDirectJSONEPGSource.SchedulesDirectLineup> lineups = sdsource.GetExistingLineups();
                if (lineups != null)
                {
                    foreach (SchedulesDirectJSONEPGSource.SchedulesDirectLineup lineup in lineups)
                    {
                        // Each lineup becomes 'schedulesdirect-<code>'. The channel's lineup is
                        // the first one whose code appears inside its stored mapping.
                        sources.Add(new EPGSource("schedulesdirect-" + lineup.code, "Schedules Direct [" + lineup + "]"));
                        if (channel != null && current == null && channel.EPGSource == "Schedules Direct")
                        {
                            string code = lineup.code;
                            if (channel.EPGMapping.Contains(code))
                            {
                                current = lineup.code;
                            }
                        }
                    }
                }
            }
            catch (Exception ee)
            {
                Logger.Error("Unexpected error getting SD lineups: " + ee.ToString());
            }

            try {
                // XmltvSources is a '~' separated list. Each entry's id is 'xmltv-' followed by
                // its GetHashCode, and the lookup keeps the entry so later calls can translate the
                // id back.
                string setting = SettingsHelper.GetInstance().GetSetting("/Settings/General/XmltvSources", "");
                List<string> XmlTVSources = new List<string>();
                foreach(string source in setting.Split(new char[] { '~' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    XmlTVSources.Add(source);
                }
                foreach(string source in XmlTVSources)
                {
                    string lineup = "xmltv-" + source.GetHashCode().ToString();
                    xmltvSourceLookup[lineup] = source;
                    sources.Add(new EPGSource(lineup, "XMLTV [" + source + "]"));
                    // The channel's XMLTV source is found by checking whether the XML-escaped
                    // source text appears in its stored mapping.
                    if (channel != null && current == null && channel.EPGSource == "XMLTV" && channel.EPGMapping.Contains(SecurityElement.Escape(source)))
                    {
                        current = lineup;
                    }
                }
            }
            catch (Exception ee)
            {
                Logger.Error("Unexpected error getting XMLTV lineup: " + ee.ToString());
            }

            // SystemRequestHandler receives a reference to the same dictionary instance, not a
            // copy, so later additions here are visible to it.
            SystemRequestHandler.GetInstance().SetXMLSources(this.xmltvSourceLookup);


            // build response
            string response = "";


            if (parameters.ContainsKey("format") && parameters["format"] == "json")
            {
                response += "[";
                int count = 0;
                foreach (EPGSource source in sources)
                {
                    if (count > 0)
                        response += ",";
                    response += "{\n";
                    // Selection uses Contains, so 'selected' is set on every id that contains the
                    // current fragment.
                    if (current != null && source.id.Contains(current))
                    {
                        response += "\"selected\": true,\n";
                    }
                    if (proxy)
                    {
                        response = response + "\"id\": \"" + EscapeForJSON(source.id) + "\"\n";
                    } else
                    {
                        response = response + "\"id\": \"" + EscapeForJSON(source.id) + "\",\n";
                        response = response + "\"name\": \"" + EscapeForJSON(source.name) + "\"\n";
                    }
                    response += "}\n";
                    count++;
                }
                response += "]";
            }
            else
            {
                response += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
                response += "<rsp stat=\"ok\">\r\n";
                response += "  <sources>\r\n";
                foreach (EPGSource source in sources)
                {
                    response += "    <source>\r\n";
                    response = response + "      <id>" + SecurityElement.Escape(source.id) + "</id>\r\n";
                    if (!proxy)
                    {
                        response = response + "      <name>" + SecurityElement.Escape(source.name) + "</name>\r\n";
                    }
                    if (current != null && source.id.Contains(current))
                    {
                        response += "      <selected>true</selected>\r\n";
                    }
                    response += "    </source>\r\n";
                }
                response += "  </sources>\r\n";
                response += "</rsp>\r\n";
            }

            return response;
        }

        /// <summary>
        /// Lists streaming profiles. With 'details', only JSON is built and other formats get an
        /// empty string. Without 'details', mp4=true adds a '(.mp4)' copy of each profile except
        /// Default, such as '720p (.mp4)', giving 17 entries instead of 9.
        /// </summary>
        public string TranscodeOptions(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);

            string response = "";

            if (parameters.ContainsKey("details"))
            {
                string[] profiles = { "Default", "1080p", "720p", "576p", "504p", "480p", "360p", "240p", "144p" };

                if (parameters.ContainsKey("format") && parameters["format"] == "json")
                {
                    response = "{";
                    response += "\"profileOptions\": [";
                    foreach (string profile in profiles)
                    {
                        response = response + "\"" + profile + "\",";
                    }
                    // Each entry is written with a trailing comma, and the last comma is cut off
                    // here. The profile array is never empty, so there is always a comma to cut.
                    response = response.Substring(0, response.Length - 1);
                    response += "]";

                    response += "}";
                }
            }
            else
            {
                string[] profiles = { "Default", "1080p", "720p", "576p", "504p", "480p", "360p", "240p", "144p" };

                if (parameters.ContainsKey("format") && parameters["format"] == "json")
                {
                    response = "{";
                    response += "\"profileOptions\": [";
                    foreach (string profile in profiles)
                    {
                        response = response + "\"" + profile + "\",";
                    }
                    if (parameters.ContainsKey("mp4") && parameters["mp4"] == "true")
                    {
                        foreach (string profile in profiles)
                        {
                            if (!profile.StartsWith("Default"))
                            {
                                response = response + "\"" + profile + " (.mp4)\",";
                            }
                        }
                    }

                    response = response.Substring(0, response.Length - 1);
                    response += "]";

                    response += "}";
                }
                else
                {
                    response += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
                    response += "<rsp stat=\"ok\">\r\n";
                    response += "  <profiles>\r\n";
                    foreach (string profile in profiles)
                    {
                        response = response + "    <profile>" + profile + "</profile>\r\n";
                    }

                    if (parameters.ContainsKey("mp4") && parameters["mp4"] == "true")
                    {
                        foreach (string profile in profiles)
                        {
                            if (!profile.StartsWith("Default"))
                            {
                                response = response + "    <profile>" + profile + " (.mp4)</profile>\r\n";
                            }
                        }
                    }

                    response += "  </profiles>\r\n";
                    response += "</rsp>\r\n";
                }
            }
            return response;
        }


        /// <summary>
        /// Returns the named recording folders: 'Default' from RecordingDirectory, plus each
        /// name~folder pair from ExtraRecordingDirectories. Every folder ends in the platform's
        /// directory separator.
        /// </summary>
        public string GetRecordingDirectories(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);

            string response = "";

            Dictionary<string, string> lookup = new Dictionary<string, string>();
            string recordingDirectory = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/RecordingDirectory", @"C:\temp\");
            // A missing trailing separator is added, so '/mnt/rec' becomes '/mnt/rec/' on Linux.
            // The built-in default already ends with one.
            if (!recordingDirectory.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                recordingDirectory += System.IO.Path.DirectorySeparatorChar.ToString();
            }
            lookup["Default"] = recordingDirectory;
            string extraDirectories = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ExtraRecordingDirectories", "none");
            if (extraDirectories != "none")
            {
                // The split keeps empty entries, so the trailing '~' gives a final empty string
                // that ends the loop. 'Archive~/mnt/a~' splits into 'Archive', '/mnt/a' and '',
                // and stops at index 2. A stored empty string stops at index 0.
                string[] parsed = extraDirectories.Split(new char[] { '~' });
                for (int i = 0; i < parsed.Length; i+=2)
                {
                    if (parsed[i] == "")
                        break;
                    string name = parsed[i];
                    string folder = parsed[i + 1];

                    if (!folder.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                    {
                        folder += System.IO.Path.DirectorySeparatorChar.ToString();
                    }
                    // A later pair with the same name replaces an earlier one, and a pair named
                    // 'Default' would replace the main folder the same way.
                    lookup[name] = folder;
                }
            }


            if (parameters.ContainsKey("format") && parameters["format"] == "json")
            {
                response = "{";
                response += "\"directories\": [";
                foreach (string name in lookup.Keys)
                {
                    string folder = lookup[name];

                    response += "{";
                    response = response + "\"name\": \"" + EscapeForJSON(name) + "\",";
                    response = response + "\"directory\": \"" + EscapeForJSON(folder) + "\"";
                    response += "},";
                }
                // Default is always present, so there is always a trailing comma to remove before
                // the array closes.
                response = response.Substring(0, response.Length - 1);
                response += "]";

                response += "}";
            }
            else
            {
                response += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
                response += "<rsp stat=\"ok\">\r\n";
                response += "  <directories>\r\n";
                foreach (string name in lookup.Keys)
                {
                    string folder = lookup[name];

                    response = response + "    <directory name=\"" + EscapeForXML(name) + "\">" + EscapeForXML(folder) + "</directory>\r\n";
                }
                response += "  </directories>\r\n";
                response += "</rsp>\r\n";
            }
            return response;
        }

        /// <summary>
        /// Rewrites ExtraRecordingDirectories without any pair whose name equals 'name'. Removing
        /// an unknown name writes the list back unchanged. Removing the last pair stores an empty
        /// string, which all three readers in this class treat as having no extra directories.
        /// </summary>
        public string RemoveRecordingDirectory(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);

            if (!parameters.ContainsKey("name"))
                return this.InvalidArgsResponse(parameters);

            string folders = "";
            string extraDirectories = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ExtraRecordingDirectories", "none");
            if (extraDirectories != "none")
            {
                string[] parsed = extraDirectories.Split(new char[] { '~' });
                for (int i = 0; i < parsed.Length; i+=2)
                {
                    if (parsed[i] == "")
                        break;
                    string name = parsed[i];
                    string folder = parsed[i + 1];

                    // Every pair with a matching name is skipped, and all other pairs are written
                    // back in their original order.
                    if (name == parameters["name"])
                    {
                        continue;
                    }
                    else
                    {
                        folders = folders + name;
                        folders = folders + "~" + folder + "~";
                    }
                }
            }

            SettingsHelper.GetInstance().SetSetting("/Settings/Recording/ExtraRecordingDirectories", folders);
            SettingsHelper.GetInstance().Save();

            return this.OKResponse(parameters);
        }

        /// <summary>
        /// Appends a name~directory~ pair after checking that both values are non-empty, that the
        /// directory exists and that the name is not already taken. Adding Sports at /mnt/s to
        /// 'Archive~/mnt/a~' stores 'Archive~/mnt/a~Sports~/mnt/s~'.
        /// </summary>
        public string AddRecordingDirectory(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);

            if (!parameters.ContainsKey("name") || !parameters.ContainsKey("directory"))
                return this.InvalidArgsResponse(parameters);

            if (parameters["name"] == "" || parameters["directory"] == "")
                return this.InvalidArgsResponse(parameters);

            if (!Directory.Exists(parameters["directory"]) )
            {
                return this.UnexpectedErrorResponse("Directory " + parameters["directory"] + " does not exist", parameters);
            }

            string folders = "";
            string extraDirectories = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ExtraRecordingDirectories", "none");
            if (extraDirectories != "none")
            {
                // Existing pairs are read two at a time and rewritten in the same form while the
                // name is checked. A duplicate returns an error before anything is stored.
                string[] parsed = extraDirectories.Split(new char[] { '~' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < parsed.Length; i+=2)
                {
                    string name = parsed[i];
                    string folder = parsed[i + 1];
                    folders = folders + name;
                    folders = folders + "~" + folder + "~";

                    if (name == parameters["name"])
                    {
                        return this.UnexpectedErrorResponse("Recording directory name already in use", parameters);
                    }
                }
            }

            folders = folders + parameters["name"];
            folders = folders + "~" + parameters["directory"] + "~";

            SettingsHelper.GetInstance().SetSetting("/Settings/Recording/ExtraRecordingDirectories", folders);
            SettingsHelper.GetInstance().Save();

            return this.OKResponse(parameters);
        }

        /// <summary>
        /// Reads the VideoBitrate of a named transcoding profile; when 'bitrate' is sent, it writes
        /// the new value first. Bitrates under 100 are raised to 100, so 50 is stored as 100. An
        /// unknown profile is not written and reports the default 1200. Only JSON is built; other
        /// formats get an empty string.
        /// </summary>
        public String TranscodeProfile(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);

            string response = "";

            if (!parameters.ContainsKey("profile"))
               return this.InvalidArgsResponse(parameters);
                    
            string profile = parameters["profile"];
            string bitrate = "1200";

            // The profile name is placed between single quotes in the XPath used to find, write
            // and read the profile.
            if (SettingsHelper.GetInstance().GetSettingsNode("//Profile[@name='" + profile + "']") != null)
            {                        
                if (parameters.ContainsKey("bitrate"))
                {
                    // 'bitrate' must parse as an int. The new value is saved to disk before it is
                    // read back.
                    int bitrateValue = int.Parse(parameters["bitrate"]);
                    if (bitrateValue < 100)
                        bitrateValue = 100;
                    bitrate = bitrateValue.ToString();
                    SettingsHelper.GetInstance().SetSetting("//Profile[@name='" + profile + "']/VideoBitrate", bitrate);

                    SettingsHelper.GetInstance().Save();
                }

                bitrate = SettingsHelper.GetInstance().GetSetting("//Profile[@name='" + profile + "']/VideoBitrate", bitrate);
              }

            if (parameters.ContainsKey("format") && parameters["format"] == "json")
            {
                response = "{";
                response = response + "\"bitrate\": " + bitrate;
                response += "}";
            }

            return response;
        }

        /// <summary>
        /// Lists hardware encoder choices for the running platform, always beginning with 'CPU'.
        /// Linux adds two entries, the second only on x64. macOS adds one entry and Windows adds
        /// four.
        /// </summary>
        public String EncoderOptions(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            string response = "";

            List<string> encoders = new List<string>();
            
            encoders.Add("CPU");
            if (RuntimePlatform.IsLinux())
            {
                encoders.Add("VAAPI");
                if (System.Runtime.InteropServices.RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.X64)
                {
                    encoders.Add("NVIDIA");
                }
            }
            else if (RuntimePlatform.IsMacOS())
            {
                encoders.Add("VIDEOTOOLBOX");
            }
            else if (RuntimePlatform.IsWindows())
            {
                
                encoders.Add("INTEL");
                encoders.Add("NVIDIA");
                encoders.Add("AMD");
                encoders.Add("D3D11VA");
            }

            if (parameters.ContainsKey("format") && parameters["format"] == "json")
            {
                response = "{";
                response += "\"encoderOptions\": [";
                foreach (string encoder in encoders)
                {
                    response = response + "\"" + encoder + "\",";
                }
                // 'CPU' is always present, so cutting the last character removes a trailing comma,
                // never the opening bracket.
                response = response.Substring(0, response.Length - 1);
                response += "]";
                response += "}";
            } else
            {
                response += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
                response += "<rsp stat=\"ok\">\r\n";
                response += "  <encoders>\r\n";
                foreach (string encoder in encoders)
                {
                    response = response + "    <encoder>" + encoder + "</encoder>\r\n";
                }
                response += "  </encoders>\r\n";
                response += "</rsp>\r\n";
            }

            return response;
        }

        /// <summary>
        /// Builds a short id from string hash codes: eight uppercase hex digits for the whole
        /// string, plus eight more for its last five characters when it is longer than five. 'abc'
        /// gives 8 digits and 'src-1234' gives 16. string.GetHashCode is not guaranteed stable
        /// across processes, so these ids are only valid within the running process.
        /// </summary>
        private string CalculateHash(string read, bool lowTolerance)
        {
            string hash = read.GetHashCode().ToString("X8");
            if (read.Length > 5)
            {
                string sub = read.Substring(read.Length - 5);
                hash += sub.GetHashCode().ToString("X8");
            }
            return hash;
        }

        /// <summary>
        /// Returns true when the text before the first space parses as a decimal with
        /// NumberStyles.Any. '101 News' gives true and 'News 101' gives false.
        /// </summary>
        private bool StartsWithNumber(String str)
        {
            decimal result;
            return decimal.TryParse(str.Split(' ')[0], NumberStyles.Any, null, out result);
        }

        /// <summary>
        /// Lists the stations of one XMLTV source or Schedules Direct lineup so a channel can be
        /// mapped. Each station object is stored in the session's EPG_MAPPINGS dictionary under a
        /// CalculateHash id, which UpdateChannel later resolves. The channel's current station is
        /// flagged as selected. Any other 'source' value gives invalid arguments.
        /// </summary>
        public string GetEPGMappings(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!parameters.ContainsKey("source"))
                return this.InvalidArgsResponse(parameters);

            string source = parameters["source"];
            string sid = "default";
            if (parameters.ContainsKey("sid"))
            {
                sid = parameters["sid"];
            }
            Channel channel = null;
            if (parameters.ContainsKey("channel_id"))
            {
                channel = Channel.LoadByOID(int.Parse(parameters["channel_id"]));
            }

            List<EPGMapping> mappings = new List<EPGMapping>();

            if (source.StartsWith("xmltv-"))
            {
                Dictionary<string, object> lookup = new Dictionary<string, object>();
                // An existing session dictionary is reused, so ids from several sources collect in
                // it across calls in the same session.
                if (SecurityHelper.GetInstance().GetSessionObject(sid, "EPG_MAPPINGS") != null)
                {
                    lookup = SecurityHelper.GetInstance().GetSessionObject(sid, "EPG_MAPPINGS") as Dictionary<string, object>;
                }

                string id = "asdasdas";
                string file = "asasdasdasd";

                // For a channel already on XMLTV, its stored mapping XML supplies the mapping_id
                // element in lowercase and the file element, both as full OuterXml. A parse error
                // leaves the initial values unchanged.
                if (channel != null && channel.EPGSource == "XMLTV")
                {
                    try
                    {

                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(channel.EPGMapping);
                        id = doc.SelectSingleNode("/epg/mapping_id").OuterXml.ToLower();
                        file = doc.SelectSingleNode("/epg/file").OuterXml;
                    }
                    catch (Exception ee)
                    {
                    }
                }

                // The id must have been issued by GetEPGSources in this process to be found here.
                string moniker = xmltvSourceLookup[source];

                XmltvEPGSource xmlsource = new XmltvEPGSource();
                List<XmltvEPGSource.XmltvMapping> maps = xmlsource.GetMappings(moniker);

                foreach (XmltvEPGSource.XmltvMapping map in maps)
                {
                    // Ids hash 'moniker-stationID' for XMLTV and 'code-stationID' for Schedules
                    // Direct, so the same station gives the same id on repeat calls within the
                    // process.
                    string raw = moniker + "-" + map.stationID;
                    string hash = CalculateHash(raw, true);
                    lookup[hash] = map;

                    bool selected = false;
                    // A station is selected when its mapping contains the channel's file element
                    // and, ignoring case, its mapping_id element.
                    if (channel != null && ( map.mapping.Contains(file) && map.mapping.ToLower().Contains(id)))
                    {
                        selected = true;
                    }

                    mappings.Add(new EPGMapping(hash, map.description, selected));
                }
                // The dictionary is stored back so UpdateChannel can find these ids through the
                // same sid.
                SecurityHelper.GetInstance().SetSessionObject(sid, "EPG_MAPPINGS", lookup);

            }
            else if (source.StartsWith("schedulesdirect-"))
            {
                // Everything after the first hyphen is the lineup code, and the first lineup whose
                // uri contains it is listed.
                string code = source.Substring(source.IndexOf('-') + 1);
                SchedulesDirectJSONEPGSource sdsource = new SchedulesDirectJSONEPGSource();

                List<SchedulesDirectJSONEPGSource.SchedulesDirectLineup> lineups = sdsource.GetExistingLineups();
                foreach (SchedulesDirectJSONEPGSource.SchedulesDirectLineup lineup in lineups)
                {
                    if (lineup.uri.Contains(code))
                    {
                        List<SchedulesDirectJSONEPGSource.SchedulesDirectMapping> maps = sdsource.GetChannelsForLineup(lineup);

                        Dictionary<string, object> lookup = new Dictionary<string, object>();
                        if (SecurityHelper.GetInstance().GetSessionObject(sid, "EPG_MAPPINGS") != null)
                        {
                            lookup = SecurityHelper.GetInstance().GetSessionObject(sid, "EPG_MAPPINGS") as Dictionary<string, object>;
                        }

                        foreach (SchedulesDirectJSONEPGSource.SchedulesDirectMapping map in maps)
                        {
                            string raw = code + "-" + map.stationID;
                            string hash = CalculateHash(raw, true);
                            lookup[hash] = map;


                            bool selected = false;
                            // Schedules Direct stations are selected only when the mapping text
                            // matches exactly.
                            if (channel != null && channel.EPGMapping == map.mapping)
                            {
                                selected = true;
                            }

                            // With SortGuideMappings on, stations whose minor number is 0 are
                            // shown by name instead of by description. This changes the
                            // description on the mapping object itself.
                            if (SettingsHelper.GetInstance().GetSetting("/Settings/General/SortGuideMappings", true))
                            {
                                if (map.minor == 0)
                                { 
                                    map.description = map.name;
                                }
                            }

                            mappings.Add(new EPGMapping(hash, map.description, selected));
                        }
                        SecurityHelper.GetInstance().SetSessionObject(sid, "EPG_MAPPINGS", lookup);

                        break;
                    }
                }

            }
            else
            {
                return this.InvalidArgsResponse(parameters);
            }

            // convert to JSON/XML
            string response = "";


            if (parameters.ContainsKey("format") && parameters["format"] == "json")
            {
                response += "[";
                int count = 0;

                List<EPGMapping> results = mappings;
                // JSON output is sorted by name unless there are more than three mappings and the
                // first three names start with a number. XML output keeps source order.
                if (SettingsHelper.GetInstance().GetSetting("/Settings/General/SortGuideMappings", true))
                {
                    bool sortit = true;
                    if (mappings.Count > 3)
                    {
                        // don't sort if the names happen to start with a number
                        try
                        {
                            // Only the first three entries are tested, in source order, and the
                            // sort is skipped only when all three start with a number.
                            if (StartsWithNumber(mappings[0].name) && StartsWithNumber(mappings[1].name) && StartsWithNumber(mappings[2].name))
                            {
                                Logger.Debug("channel names seem to start with numbers....skipping sort");
                                sortit = false;
                            }
                        }
                        catch (Exception ee)
                        {
                        }
                    }
                    if (sortit)
                    {
                        results = mappings.OrderBy(item => item.name).ToList();
                    }
                }
                foreach (EPGMapping map in results)
                {
                    if (count > 0)
                        response += ",";

                    response += "{\n";
                    if (map.selected)
                    {
                        response += "\"selected\": true,\n";
                    }

                    response = response + "\"id\": \"" + EscapeForJSON(map.id) + "\",\n";
                    response = response + "\"name\": \"" + EscapeForJSON(map.name) + "\"\n";

                    response += "}\n";
                    count++;
                }
                response += "]";
            }
            else
            {
                response += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
                response += "<rsp stat=\"ok\">\r\n";
                response += "  <mappings>\r\n";
                foreach (EPGMapping map in mappings)
                {
                    response += "    <mapping>\r\n";
                    response = response + "      <id>" + SecurityElement.Escape(map.id) + "</id>\r\n";
                    response = response + "      <name>" + SecurityElement.Escape(map.name) + "</name>\r\n";
                    if (map.selected)
                    {
                        response += "      <selected>true</selected>\r\n";
                    }
                    response += "    </mapping>\r\n";
                }
                response += "  </mappings>\r\n";
                response += "</rsp>\r\n";
            }

            return response;
        }

        /// <summary>
        /// Clears the icon cache and starts icon downloads on background tasks, then returns OK
        /// without waiting. XMLTV icons are always fetched. Schedules Direct icons are fetched only
        /// when a username is configured or stored and a token can be obtained.
        /// </summary>
        public String DownloadChannelIcons(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);

            Channel.ClearIconCache(null);

            XmltvEPGSource xmlsource = new XmltvEPGSource();
            Task.Factory.StartNew(() => { xmlsource.DownloadIconsForChannels(); });
            if (SettingsHelper.GetInstance().GetSetting("/Settings/General/SchedulesDirectUsername", "").Trim() != "" || SchedulesDirectJSONEPGSource.GetStoredUsername() != "")
            {
                SchedulesDirectJSONEPGSource sdsource = new SchedulesDirectJSONEPGSource();
                string message;
                if (SchedulesDirectJSONEPGSource.GetToken(out message) != null)
                {
                    Task.Factory.StartNew(() => { sdsource.DownloadIconsForChannels(true); });
                }
            }

            return this.OKResponse(parameters);
        }

        /// <summary>
        /// Returns the countries text from the Schedules Direct source unchanged. Any failure gives
        /// an empty string rather than an error reply.
        /// </summary>
        public String GetSchedulesDirectRegions(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);


            string response = "";
            try {
                SchedulesDirectJSONEPGSource sd = new SchedulesDirectJSONEPGSource();
                response = sd.GetAvailableCountries();
            }
            catch (Exception ee)
            { 
            }
            return response;
        }

        /// <summary>
        /// Lists one entry per transponder used by channels on the DVB/ATSC EPG, each with a
        /// checked flag. When 'disabled' is sent, it first saves that value as the new '~'
        /// separated ignore list. Only JSON is built; other formats get an empty string.
        /// </summary>
        public string GetDVBEPGFrequencies(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

                                                        
            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);


            if (parameters.ContainsKey("disabled"))
            {
                SettingsHelper helper = NorveRix.SettingsHelper.GetInstance();
                helper.SetSetting("/Settings/General/EPGScanIgnore", parameters["disabled"]);
                helper.Save();
            }


            // The ignore list is read after any update, so the reply already reflects a change in
            // the same request.
            string[] ignored = SettingsHelper.GetInstance().GetSetting("/Settings/General/EPGScanIgnore", "").Split(new char[] {'~'}, StringSplitOptions.RemoveEmptyEntries);


            // build response
            string response = "";

            if (parameters.ContainsKey("format") && parameters["format"] == "json")
            {
                response += "[";
                int count = 0;
                List<string> photoFinish = new List<string>();

                foreach (Channel channel in Channel.LoadAll())
                {
                    if (channel.EPGSource == "DVB/ATSC EPG")
                    {
                        Logger.Debug(channel.EPGMapping);
                        XmlDocument doc = new XmlDocument();
                        // Each such channel's epg XML must parse and must name a capture source.
                        // The channel's mapping on that source supplies the readable summary shown
                        // to the user.
                        doc.LoadXml(channel.EPGMapping);
                        int oid = int.Parse(doc.SelectSingleNode("/epg/capture_source").InnerText);
                        bool found = false;
                        foreach (var item in channel.Mappings)
                        {
                            if (item.captureSourceOID == oid)
                            { 
                                found = true;
                                string type = item.ReadableType();
                                string source = item.ReadableSummary(false);
                                string name = "[" + type + "] " + source;

                                string subject = item.Locator; // vary by transponder only, not by center frequency

                                // The entry for the first channel on each locator is kept; later
                                // channels on the same locator add nothing.
                                if (photoFinish.Contains(subject))
                                    break;

                                photoFinish.Add(subject);

                                if (count > 0)
                                    response += ",";

                                response = response + "{ \"name\": \"" + EscapeForJSON(source) + "\", ";
                                // The ignore list holds readable summaries, so an entry is
                                // unchecked when its summary text is in the list.
                                if (!ignored.Contains(source))
                                {
                                    response = response + "\"checked\": true";
                                }
                                else
                                {
                                    response = response + "\"checked\": false";
                                }
                                response += "}";
                                count++;
                                break;
                            }
                        }
                        if (!found)
                        {
                            Logger.Debug("Device not found for channel " + channel.FormattedNumber + " " + channel.Name);
                        }
                    }
                }
                
                response += "]";
            }

            return response;
        }

        /// <summary>
        /// Looks up lineups for a country and postcode. New credentials are stored only when both
        /// username and password are non-empty. JSON names read 'name (code)', and each id is the
        /// lineup uri that SchedulesDirectAddLineup later expects. Any exception is logged and
        /// gives an empty string.
        /// </summary>
        public String SchedulesDirectFindLineups(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);

            if (!parameters.ContainsKey("username") || !parameters.ContainsKey("password") || !parameters.ContainsKey("country") || !parameters.ContainsKey("postcode"))
                return this.InvalidArgsResponse(parameters);

            string response = "";

            try
            {
                string username = parameters["username"];
                string password = parameters["password"];

                Logger.Debug("SchedulesDirectFindLineups");

                if (username != "" && password != "")
                {
                    // only update credentials if both were entered
                    SchedulesDirectJSONEPGSource.SetAccountCredentials(username, password);
                }

                string country = parameters["country"];
                string postcode = parameters["postcode"];

                SchedulesDirectJSONEPGSource source = new SchedulesDirectJSONEPGSource();
                List<SchedulesDirectJSONEPGSource.SchedulesDirectLineup> choices = source.GetLineupsOptionsForZipCode(country, postcode);

                if (parameters.ContainsKey("format") && parameters["format"] == "json")
                {
                    response += "[";
                    int count = 0;
                    foreach (SchedulesDirectJSONEPGSource.SchedulesDirectLineup lineup in choices)
                    {
                        if (count > 0)
                            response += ",";

                        response += "{\n";

                        response = response + "\"id\": \"" + EscapeForJSON(lineup.uri) + "\",\n";
                        response = response + "\"name\": \"" + EscapeForJSON(lineup.name + " (" + lineup.code + ")")+ "\"\n";

                        response += "}\n";
                        count++;
                    }
                    response += "]";
                }
                else
                {
                    response += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
                    response += "<rsp stat=\"ok\">\r\n";
                    response += "  <lineups>\r\n";
                    foreach (SchedulesDirectJSONEPGSource.SchedulesDirectLineup lineup in choices)
                    {
                        response += "    <lineup>\r\n";
                        response = response + "      <id>" + SecurityElement.Escape(lineup.uri) + "</id>\r\n";
                        response = response + "      <name>" + SecurityElement.Escape(lineup.ToString()) + "</name>\r\n";
                        response += "    </lineup>\r\n";
                    }
                    response += "  </lineups>\r\n";
                    response += "</rsp>\r\n";
                }
            }
            catch (Exception ee)
            {
                Logger.Error("Unexpected error in SchedulesDirectFindLineups: " + ee.ToString());
            }

            return response;
        }

        /// <summary>
        /// Adds the lineup whose uri is 'id'. AddLineup signals failure by setting a non-null
        /// message, which is returned as an error. Exceptions are logged and an OK reply is still
        /// returned.
        /// </summary>
        public string SchedulesDirectAddLineup(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);

            if (!parameters.ContainsKey("id"))
                return this.InvalidArgsResponse(parameters);

            try
            {
                SchedulesDirectJSONEPGSource source = new SchedulesDirectJSONEPGSource();
                SchedulesDirectJSONEPGSource.SchedulesDirectLineup lineup = new SchedulesDirectJSONEPGSource.SchedulesDirectLineup("", parameters["id"]);

                String response = "";
                source.AddLineup(lineup, out response);
                if (response != null)
                {
                    Logger.Error("Message from attempt to add lineup: " + response);
                    return this.UnexpectedErrorResponse(response, parameters);
                }
            }
            catch (Exception ee)
            {
                Logger.Error("Unexpected error in SchedulesDirectAddLineup: " + ee.ToString());
            }

            return this.OKResponse(parameters);
        }

        /// <summary>
        /// Clears all stored Schedules Direct artwork. Failures are logged and OK is returned
        /// either way.
        /// </summary>
        public string SchedulesDirectLoginClearArt(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);


            try
            {
                SchedulesDirectArtwork.ClearAll();
            }
            catch (Exception ee)
            {
                Logger.Error("Unexpected error in SchedulesDirectLoginClearArt: " + ee.ToString());
            }

            return this.OKResponse(parameters);
        }

        /// <summary>
        /// Checks that a token can be obtained with the stored credentials, and returns the
        /// service's message as an error when it cannot. On success the source cache is cleared.
        /// Other exceptions are logged and OK is returned.
        /// </summary>
        public string SchedulesDirectLogin(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);


            try
            {
                SchedulesDirectJSONEPGSource source = new SchedulesDirectJSONEPGSource();
                string response;
                if (SchedulesDirectJSONEPGSource.GetToken(out response) == null)
                {
                    Logger.Error("Login failed: " + response);
                    return this.UnexpectedErrorResponse(response, parameters);
                }

                source.ClearCache();
            }
            catch (Exception ee)
            {
                Logger.Error("Unexpected error in SchedulesDirectAddLineup: " + ee.ToString());
            }

            return this.OKResponse(parameters);
        }

        /// <summary>
        /// Sends the URL-escaped transaction id to the configured update server and stores the
        /// returned license only if LicenseHelper.VerifyData accepts it. A license that fails
        /// verification is not stored, but the reply is still OK. Network or parse failures give an
        /// error reply.
        /// </summary>
        public string RegisterDonation(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!parameters.ContainsKey("transaction"))
                return this.InvalidArgsResponse(parameters);

            try
            {
                string transaction = parameters["transaction"];

                string updateServer = SettingsHelper.GetInstance().GetSetting("/Settings/Version/UpdateServer", "https://updates.example/");
                WebClient2 client = new WebClient2();
                var response = Newtonsoft.Json.Linq.JObject.Parse(client.DownloadString(updateServer + "register_donation.php?transaction=" + Uri.EscapeDataString(transaction)));
                string license = (string)response["license"];
                if (LicenseHelper.VerifyData(license) != null)
                {
                    SettingsHelper.GetInstance().SetSetting("/Settings/Version/License", license);
                    SettingsHelper.GetInstance().Save();
                }
            }
            catch (Exception ee)
            {
                Logger.Error("Unexpected error in RegisterDonation: " + ee.ToString());
                return this.UnexpectedErrorResponse("Unable to register donation", parameters);
            }

            return this.OKResponse(parameters);
        }

        /// <summary>
        /// Appends 'url' to the '~' separated XmltvSources list. The duplicate check is a substring
        /// test on the whole setting, so a url contained inside an entry already stored is treated
        /// as present. Settings are saved even when nothing changed.
        /// </summary>
        public string XMLTVAddLineup(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);

            if (!parameters.ContainsKey("url"))
                return this.InvalidArgsResponse(parameters);

            try
            {
                string url = parameters["url"];
                string current = SettingsHelper.GetInstance().GetSetting("/Settings/General/XmltvSources", "");
                if (!current.Contains(url))
                {
                    if (current.Length > 0)
                        current += "~";
                    current += url;
                    SettingsHelper.GetInstance().SetSetting("/Settings/General/XmltvSources", current);
                }
                SettingsHelper.GetInstance().Save();
            }
            catch (Exception ee)
            {
                Logger.Error("Unexpected error in XMLTVAddLineup: " + ee.ToString());
            }

            return this.OKResponse(parameters);
        }


        /// <summary>
        /// Removes an XMLTV source or a Schedules Direct lineup, using the id that GetEPGSources
        /// issued. XMLTV ids are translated through xmltvSourceLookup, and every matching entry is
        /// dropped from XmltvSources. For Schedules Direct ids, everything up to and including the
        /// first hyphen is cut off. Failures are logged and OK is returned.
        /// </summary>
        public string RemoveLineup(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);

            if (!parameters.ContainsKey("id"))
                return this.InvalidArgsResponse(parameters);

            try
            {
                string id = parameters["id"];
                if (id.StartsWith("xmltv-"))
                {
                    string toRemove = xmltvSourceLookup[id];
                    string setting = SettingsHelper.GetInstance().GetSetting("/Settings/General/XmltvSources", "");
                    string newSources = "";
                    foreach (string source in setting.Split(new char[] {'~'}, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (source != toRemove)
                        {
                            // The remaining entries are rejoined with '~', and later readers split
                            // with empty entries removed.
                            newSources = newSources + source + "~";
                        }
                    }
                    newSources.TrimEnd('~');
                    SettingsHelper.GetInstance().SetSetting("/Settings/General/XmltvSources", newSources);
                    SettingsHelper.GetInstance().Save();
                } 
                else if (id.StartsWith("schedulesdirect-"))
                {
                    id = id.Substring(id.IndexOf('-') + 1);
                    SchedulesDirectJSONEPGSource source = new SchedulesDirectJSONEPGSource();

                    if (id != "not active")
                    {
                        var lineup = new SchedulesDirectJSONEPGSource.SchedulesDirectLineup("", id);

                        source.RemoveLineup(lineup);
                    } else
                    {
                        // if our credentials are invalid the 'not active' lineup is all we have ... this clears that
                        source.UpdateCache("", ""); 
                    }
                }
            }
            catch (Exception ee)
            {
                Logger.Error("Unexpected error in RemoveLineup: " + ee.ToString());
            }

            return this.OKResponse(parameters);
        }

        /// <summary>
        /// Clears the icon cache, then calls HasIcon on every channel, in that order.
        /// </summary>
        public String ReloadIcons(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            Channel.ClearIconCache(null);

            foreach (Channel channel in Channel.LoadAll())
            {
                channel.HasIcon();
            }

            return this.OKResponse(parameters);
        }

        /// <summary>
        /// Asks the update server which version is available and returns it next to the current
        /// one. The current version is the stored version plus the build number: '1.2.3' and
        /// '00000' give '1.2.3.00000'. The query names the platform, host name and locator, and
        /// whether the assembly runs from one fixed container path. Any failure, including an
        /// unreachable server or a missing element, returns the exception message as an error.
        /// </summary>
        public string CheckVersion(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            try
            {
                string currentVersion = SettingsHelper.GetInstance().GetSetting("/Settings/Version/CurrentVersion", "0.0.0");
                currentVersion = currentVersion + "." + SettingsHelper.GetInstance().GetSetting("/Settings/Version/BuildDate", "00000");

                string updateServer = SettingsHelper.GetInstance().GetSetting("/Settings/Version/UpdateServer", "https://updates.example/");
                string url = updateServer + "version.php?os=win32";
                // 'win32' is the fallback. 64-bit Windows, Linux and macOS each replace it with
                // their own value.
                if (RuntimePlatform.IsWindows())
                {
                    if (Environment.Is64BitOperatingSystem)
                    {
                        url = updateServer + "version.php?os=win64";
                    }
                }
                else if (RuntimePlatform.IsLinux())
                {
                    url = updateServer + "version.php?os=linux";
                }
                else if (RuntimePlatform.IsMacOS())
                {
                    url = updateServer + "version.php?os=mac";
                }

                string license = SettingsHelper.GetInstance().GetSetting("/Settings/Version/License", "none");
                // Two specific license values are added to the query, and one of them also
                // switches to a different version file on the same server.
                if (license == "RALREVIK" || license == "AUGUST")
                {
                    url = url + "&license=" + license;
                }
                if(license == "RALREVIK" )
                {
                    url = updateServer + "ralrevik/linux/version.xml";
                }

                // The host name falls back to 'default' if the DNS lookup fails. A ServerName
                // setting other than 'default', in any letter case, replaces it.
                string hostname = "default";
                try
                {
                    hostname = System.Net.Dns.GetHostName();
                    string setting = SettingsHelper.GetInstance().GetSetting("/Settings/General/ServerName", "default");
                    if (setting.ToLower() != "default")
                    {
                        hostname = setting;
                    }
                }
                catch (Exception ee)
                {
                }

                string service = LocatorService.GetLocator();
                // Host and locator are URL-escaped, and the current version is added as is.
                url = url + "&current=" + currentVersion + "&host=" + Uri.EscapeDataString(hostname) + "&local=" +Uri.EscapeDataString(service);

                try
                {
                    // The docker flag is added only when the executing assembly is at that exact
                    // path.
                    if (Assembly.GetExecutingAssembly().Location == "/app/LandaRiaServer.dll")
                    {
                        url = url + "&docker=true";
                    }
                }
                catch (Exception e)
                {
                }

                XmlDocument doc = new XmlDocument();
                doc.Load(url);

                // The server reply must be XML with a /version/available element. Anything else
                // throws, and the catch turns that into the error reply.
                string available = doc.SelectSingleNode("/version/available").InnerText;

                if (parameters.ContainsKey("format") && parameters["format"] == "json")
                {
                    string response = "";
                    response += "{";
                    response = response + "\"current\": \"" + currentVersion + "\",";
                    response = response + "\"available\": \"" + available + "\"";
                    response += "}";

                    return response;
                }
                else
                {
                    string response = "";
                    response += "<version>\r\n";
                    response = response + "  <current>" + currentVersion + "</current>";
                    response = response + "  <available>" + available + "</available>";
                    response += "</version>";

                    return response;
                }
            }
            catch (Exception ee)
            {
                return this.UnexpectedErrorResponse(ee.Message, parameters);
            }
        }
        
        /// <summary>
        /// With 'connections', the limit is stored on IPTVRecorder or ExtrasRecorder sources, the
        /// source saved and settings reloaded. Without it, the handler reports the current limit
        /// and the IPTV group filter, defaulting to 1 and 'all' for other recorders. A missing
        /// source_id, an unknown source or a parse error all end in invalid arguments.
        /// </summary>
        public string UpdateMaxConnections(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);


            try
            {
                if (parameters.ContainsKey("source_id"))
                {
                    int source_id = int.Parse(parameters["source_id"]);

                    CaptureSource source = CaptureSource.LoadByOID(source_id);
                    if (source != null)
                    {

                        if (parameters.ContainsKey("connections"))
                        {
                            int connections = int.Parse(parameters["connections"]);
                            // Sources of any other recorder type are saved unchanged and still get
                            // an OK reply.
                            if (source.Recorder is IPTVRecorder)
                            {
                                (source.Recorder as IPTVRecorder).MaxConnections = connections;
                            } else if (source.Recorder is ExtrasRecorder)
                            {
                                (source.Recorder as ExtrasRecorder).MaxConnections = connections;
                            }
                            source.Save();

                            RecordingServiceProxy.GetInstance().ReloadSettings();

                            return this.OKResponse(parameters);
                        }

                        int currentConnections = 1;
                        string groups = "all";
                        if (source.Recorder is IPTVRecorder)
                        {
                            currentConnections = (source.Recorder as IPTVRecorder).MaxConnections;
                            groups = (source.Recorder as IPTVRecorder).Groups;
                        }
                        else if (source.Recorder is ExtrasRecorder)
                        {
                            currentConnections = (source.Recorder as ExtrasRecorder).MaxConnections;
                        }

                        bool isJSON = false;
                        if (parameters.ContainsKey("format") && parameters["format"] == "json")
                        {
                            isJSON = true;
                        }

                        string response = "";
                        
                        if (isJSON)
                        {
                            // The JSON reply pairs the numeric limit with the escaped groups
                            // string, for example {"connections":2, "groups":"all"}.
                            response = "{\"connections\":" + currentConnections + ", \"groups\":\"" + EscapeForJSON(groups)+"\"}\r\n";
                        }
                        else
                        {
                            response += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
                            response += "<rsp stat=\"ok\">\r\n";
                            response = response + "  <connections>" + currentConnections + "</connections>\r\n";
                            response = response + "  <groups>" + groups + "</groups>\r\n";
                            response += "</rsp>\r\n";
                        }

                        return response;
                    }
                }
            }
            catch (Exception ee)
            {
                Logger.Error("Unexpected error in UpdateMaxConnections: " + ee.ToString());
            }

            return this.InvalidArgsResponse(parameters);
        }


        /// <summary>
        /// Starts a playlist refresh on IPTV sources: all of them when source_id is absent (-1),
        /// otherwise only the one named. full=true is passed on to each recorder. The reply is OK
        /// only if at least one IPTV source matched; otherwise, or on error, it is invalid
        /// arguments.
        /// </summary>
        public string UpdateM3U(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);


            try
            {
                bool full = false;
                if (parameters.ContainsKey("full") && parameters["full"] == "true")
                {
                    full = true;
                }
                bool found = false;
                int source_id = -1;
                if (parameters.ContainsKey("source_id"))
                {
                    source_id = int.Parse(parameters["source_id"]);
                }

                foreach (CaptureSource source in CaptureSource.LoadAll())
                {
                    if (source.Recorder is IPTVRecorder)
                    {
                        if (source_id == -1 || source.OID == source_id)
                        {
                            found = true;
                            // kick it off, don't wait
                            (source.Recorder as IPTVRecorder).UpdateM3U(full);
                        }
                    }
              
                }

                // Settings are reloaded right away, without waiting for the refreshes that were
                // started.
                RecordingServiceProxy.GetInstance().ReloadSettings();

                if (found)
                {
                    return this.OKResponse(parameters);
                }
            }
            catch (Exception ee)
            {
                Logger.Error("Unexpected error in UpdateMaxConnections: " + ee.ToString());
            }

            return this.InvalidArgsResponse(parameters);
        }

        /// <summary>
        /// Builds an XML attachment holding every channel of one source. Each channel element
        /// contains its raw tuning XML and its EPG mapping. The result is returned through
        /// RETURN_ATTACHMENT_DATA, RETURN_ATTACHMENT_TYPE and RETURN_ATTACHMENT_FILENAME in the
        /// parameters dictionary, and the method itself returns null. An unknown or missing source
        /// gives invalid arguments.
        /// </summary>
        public string ExportDeviceTuning(ServiceResponseStream serviceResponseStream, Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);

            CaptureSource source = null;

            if (parameters.ContainsKey("source_id"))
            {
                int oid = int.Parse(parameters["source_id"]);

                source = CaptureSource.LoadByOID(oid);
            }

            // device type
            if (source == null)
            {
                return this.InvalidArgsResponse(parameters);
            }

            // channels
            parameters["format"] = "json";

            using (MemoryStream outputBuffer = new MemoryStream())
            {
                string buffer = "";

                parameters["format"] = "json";


                // simple wrapper holding the tuning exactly as the device gave it to us
                List<Channel> channels = Channel.LoadForCaptureSource(source.OID);

                // The platform attribute records where the export was made: 'windows' unless Linux
                // or macOS is detected.
                string platform = "windows";

                if (RuntimePlatform.IsLinux())
                {
                    platform = "linux";
                }
                else if (RuntimePlatform.IsMacOS())
                {
                    platform = "macos";
                }
              

                buffer += "<device type=\"" + source.SourceType + "\" platform=\"" + platform + "\">\n";

                foreach (Channel channel in channels)
                {
                    buffer += "  <channel name=\"" + SecurityElement.Escape(channel.Name) + "\" number=\"" + channel.FormattedNumber + "\">\n";
                    // Tuning and EPG mapping are added as XML fragments, not as escaped text, so
                    // both must be well-formed. Otherwise the pretty-printing step returns an
                    // empty string.
                    buffer += channel.GetChannelMapping(source.OID).tuning + "\n";
                    buffer += channel.EPGMapping;
                    buffer += "  </channel>\n";

                }
                buffer += "</device>\n";

                buffer = PrettyXml(buffer);

                // The filename follows the source type, for example 'export-<SourceType>.xml'.
                string filename = "export-" + source.SourceType + ".xml";
                parameters["RETURN_ATTACHMENT_DATA"] = buffer;
                parameters["RETURN_ATTACHMENT_TYPE"] = "text/xml";
                parameters["RETURN_ATTACHMENT_FILENAME"] = filename;
            }
            return null;
        }

        /// <summary>
        /// Re-indents an XML string by loading it and writing it back through an indented
        /// XmlTextWriter into a memory stream. Malformed input is caught and gives an empty string.
        /// </summary>
        private static string PrettyXml(string xml)
        {
            string result = "";

            MemoryStream mStream = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(mStream, Encoding.Unicode);
            XmlDocument document = new XmlDocument();

            try
            {
                // Load the XmlDocument with the XML.
                document.LoadXml(xml);

                writer.Formatting = System.Xml.Formatting.Indented;

                // Write the XML into a formatting XmlTextWriter
                document.WriteContentTo(writer);
                writer.Flush();
                mStream.Flush();

                // Have to rewind the MemoryStream in order to read
                // its contents.
                mStream.Position = 0;

                // Read MemoryStream contents into a StreamReader.
                StreamReader sReader = new StreamReader(mStream);

                // Extract the text from the StreamReader.
                result = sReader.ReadToEnd();
            }
            catch (System.Xml.XmlException ee)
            {
            }

            // The stream and writer are closed after the text has been read, including when
            // parsing failed.
            mStream.Close();
            writer.Close();

            return result;
        }

        /// <summary>
        /// Copies one source's channel list onto another source. For HDHomeRun targets, another
        /// tuner of the same device that already has channels replaces source_id. For
        /// DigitalRecorder sources the target also receives DiSEqC, the four LNB entries and the
        /// common interface method, and on Linux a copy of the channels.conf file. Each channel
        /// then gets a mapping for the target, with SAT&gt;IP tuner numbers rewritten.
        /// </summary>
        public string CopyDeviceTuning(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);

            if (!parameters.ContainsKey("source_id") || !parameters.ContainsKey("target_id"))
                return this.InvalidArgsResponse(parameters);

            CaptureSource source = CaptureSource.LoadByOID(int.Parse(parameters["source_id"]));
            CaptureSource target = CaptureSource.LoadByOID(int.Parse(parameters["target_id"]));


            if (source == null || target == null)
                return this.InvalidArgsResponse(parameters);

            // prefer another tuner of the same HDHomeRun device that already has channels
            foreach (CaptureSource other in CaptureSource.LoadAll())
            {
                // Because && short-circuits, the target is cast only when the other source has an
                // HDHomeRunRecorder and the same SourceType as the target.
                if (other.OID != target.OID && other.SourceType == target.SourceType && other.Recorder is HDHomeRunRecorder
                    && (other.Recorder as HDHomeRunRecorder).DeviceIdentifier == ((HDHomeRunRecorder)target.Recorder).DeviceIdentifier
                    && Channel.LoadForCaptureSource(other.OID).Count > 0)
                {
                    source = other;
                    break;
                }
            }

            // some devices, like HDPVR and HDHomeRun aren't explicitly scanned but are just read out of
            // the devices. in this case, for IPTV there is no tuning so this is a non-event
            List<Channel> channels = Channel.LoadForCaptureSource(source.OID);

            if (source.Recorder is DigitalRecorder)
            {
                // copy LNB settings
                DigitalRecorder sourceRecorder = source.Recorder as DigitalRecorder;
                // Both recorders are treated as DigitalRecorder, so the target must be one too.
                DigitalRecorder targetRecorder = target.Recorder as DigitalRecorder;
                targetRecorder.DiSEqC = sourceRecorder.DiSEqC;
                targetRecorder.LNBs[0] = sourceRecorder.LNBs[0];
                targetRecorder.LNBs[1] = sourceRecorder.LNBs[1];
                targetRecorder.LNBs[2] = sourceRecorder.LNBs[2];
                targetRecorder.LNBs[3] = sourceRecorder.LNBs[3];
                targetRecorder.CommonInterfaceMethod = sourceRecorder.CommonInterfaceMethod;

                // File names come from the part of DeviceFilter before '/' plus an optional
                // frontend number. 'adapter0/frontend1' gives 'adapter0' and 1, so the source file
                // is '<root>/adapter0-frontend1-<standard>-channels.conf' when it exists and
                // '<root>/adapter0-<standard>-channels.conf' otherwise. The source's standard is
                // used for both file names.
                if (RuntimePlatform.IsLinux())
                {
                    String root = SettingsHelper.GetInstance().GetUserDataDirectory();
                    string filter = sourceRecorder.DeviceFilter;
                    int ciFilter = 0;
                    if (filter.Contains("/"))
                    {
                        if (sourceRecorder.DeviceFilter.Contains("frontend1")) ciFilter = 1;
                        else if (sourceRecorder.DeviceFilter.Contains("frontend2")) ciFilter = 2;
                        else if (sourceRecorder.DeviceFilter.Contains("frontend3")) ciFilter = 3;
                        else if (sourceRecorder.DeviceFilter.Contains("frontend4")) ciFilter = 4;

                        filter = filter.Substring(0, filter.IndexOf('/'));
                    }
                    string filter2 = targetRecorder.DeviceFilter;
                    int ciFilter2 = 0;
                    if (filter2.Contains("/"))
                    {
                        if (targetRecorder.DeviceFilter.Contains("frontend1")) ciFilter2 = 1;
                        else if (targetRecorder.DeviceFilter.Contains("frontend2")) ciFilter2 = 2;
                        else if (targetRecorder.DeviceFilter.Contains("frontend3")) ciFilter2 = 3;
                        else if (targetRecorder.DeviceFilter.Contains("frontend4")) ciFilter2 = 4;

                        filter2 = filter2.Substring(0, filter2.IndexOf('/'));
                    }
                    string from = Path.Combine(root, filter + "-" + sourceRecorder.GetDeviceStandard() + "-channels.conf");
                    if (ciFilter > 0)
                    {
                        string from2 = Path.Combine(root, filter + "-frontend" + ciFilter.ToString() + "-" + sourceRecorder.GetDeviceStandard() + "-channels.conf");
                        if (File.Exists(from2))
                        {
                            from = from2;
                        }
                    }

                    // The target file name uses the target's own frontend number without checking
                    // that the file exists. An existing target file is deleted and replaced.
                    string to = Path.Combine(root, filter2 + "-" + sourceRecorder.GetDeviceStandard() + "-channels.conf");
                    if (ciFilter2 > 0)
                    {
                        to = Path.Combine(root, filter2 + "-frontend" + ciFilter2.ToString() + "-" + sourceRecorder.GetDeviceStandard() + "-channels.conf");
                    }

                    // A missing source file is logged, and the channel mappings are still copied
                    // below.
                    if (!File.Exists(from))
                    {
                        Logger.Error("Unable to find existing tuning file: " + from);
                    }
                    else
                    {
                        Logger.Debug("Creating new tuning file " + to + " from existing file " + from);
                        if (File.Exists(to))
                        {
                            File.Delete(to);
                        }
                        File.Copy(from, to);
                    }
                }
            }
            else if (source.Recorder is HDPVRRecorder)
            {
                HDPVRRecorder sourceRecorder = (source.Recorder as HDPVRRecorder);
                HDPVRRecorder targetRecorder = (target.Recorder as HDPVRRecorder);
            }

            // for our channel mapping, regardless of type
            List<Channel> toUpdate = new List<Channel>();
            foreach (Channel channel in channels)
            {
                // The channel's mapping for the source, which may be the substituted sibling
                // tuner, is the one copied.
                ChannelMapping chanmap = channel.GetChannelMapping(source.OID);

                // SAT>IP targets use their own tuner number
                if (target.Recorder is SATIPRecorder)
                {
                    SATIPRecorder satIPRecorder = (SATIPRecorder)(target.Recorder as SATIPRecorder);
                    // A '?fe=N' value in the tuning is rewritten to the target's tuner, so '?fe=1'
                    // becomes '?fe=3' for tuner 3.
                    if (chanmap.tuning.Contains("?fe="))
                    {
                        string replaced = Regex.Replace(chanmap.tuning, "\\?fe=(\\d+)", "?fe=" + satIPRecorder.Tuner.ToString());
                        chanmap.tuning = replaced;
                    }
                }

                // update DB
                chanmap.captureSourceOID = target.OID;
                // The mapping is given the target's OID and set on the channel under that key.
                channel.SetChannelMapping(target.OID, chanmap);

                // Mappings with 'atsc3' modulation from HDHomeRun sources are saved only for
                // targets whose name ends in '-0' or '-1'. For other targets the channel is left
                // out of the save.
                if (source.Recorder is HDHomeRunRecorder && chanmap.tuning.Contains("<modulation>atsc3</modulation>"))
                {
                    string n = target.Name;
                    if (!n.EndsWith("-0") && !n.EndsWith("-1"))
                        continue;
                }
                toUpdate.Add(channel);
            }

            // Channels are saved in one batch and then the recording service reloads its settings.
            Channel.SaveAll(toUpdate);
            RecordingServiceProxy.GetInstance().ReloadSettings();

            return this.OKResponse(parameters);
        }

        /// <summary>
        /// Swaps the priority values of two sources: 'from' at 1 and 'to' at 3 become 3 and 1.
        /// Passing the same id twice leaves its priority unchanged.
        /// </summary>
        public string DevicePriority(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);

            if (!parameters.ContainsKey("from") || !parameters.ContainsKey("to"))
                return this.InvalidArgsResponse(parameters);

            CaptureSource from = CaptureSource.LoadByOID(int.Parse(parameters["from"]));
            CaptureSource to = CaptureSource.LoadByOID(int.Parse(parameters["to"]));

            if (from == null || to == null)
                return this.InvalidArgsResponse(parameters);

            int priority = from.Priority;
            from.Priority = to.Priority;
            to.Priority = priority;
            from.Save();
            to.Save();

            return this.OKResponse(parameters);
        }

        /// <summary>
        /// Sets Enabled on one source, saves it and asks the recording service to reload its
        /// settings.
        /// </summary>
        public string EnableDisableDevice(bool enable, Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);

            if (!parameters.ContainsKey("source_id"))
                return this.InvalidArgsResponse(parameters);

            CaptureSource source = CaptureSource.LoadByOID(int.Parse(parameters["source_id"]));

            if (source == null)
                return this.InvalidArgsResponse(parameters);

            source.Enabled = enable;
            source.Save();

            RecordingServiceProxy.GetInstance().ReloadSettings();

            return this.OKResponse(parameters);
        }

        /// <summary>
        /// Turns the key binding remembered for this client under 'KeyCode-&lt;hash&gt;' into a
        /// numeric key code. The first request stores 'default' as the binding, so later calls keep
        /// returning it even if the client's default changes. Modifier tokens are removed and their
        /// flags OR-ed in: '{CTRL}{SHIFT}F5' parses 'F5' and adds the Control and Shift flags. An
        /// empty binding, or one that is not a KeysLookup name, gives 0.
        /// </summary>
        public string DeviceKeyCode(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!parameters.ContainsKey("hash"))
                return this.InvalidArgsResponse(parameters);

            string sid = "default";
            if (parameters.ContainsKey("sid"))
            {
                sid = parameters["sid"];
            } else if (parameters.ContainsKey("client"))
            {
                sid = parameters["v"];
            }
            // Bindings are kept per client, using the same client selection as GetSetting's
            // remembered values.
            Remembered.SetClient(sid);

            string defaultValue = "";
            if (parameters.ContainsKey("default"))
            {
                defaultValue = parameters["default"];
            }

            string key = "KeyCode-" + parameters["hash"];
            
            string requestedKeyCode = Remembered.GetValue(key);
            
            if (requestedKeyCode == null) // it hasn't been remembered
            {
                // remember the default so it stays stable from now on
                Remembered.SetValue(key, defaultValue);
                requestedKeyCode = defaultValue;
            }

            if (requestedKeyCode != null || defaultValue != "")
            {
                if (requestedKeyCode == null)
                {
                    requestedKeyCode = defaultValue;
                }
                // Each token is detected and then removed, so modifiers may appear in any order
                // and position around the key name.
                bool ctrl = requestedKeyCode.Contains("{CTRL}");
                requestedKeyCode = requestedKeyCode.Replace("{CTRL}", "");
                bool alt = requestedKeyCode.Contains("{ALT}");
                requestedKeyCode = requestedKeyCode.Replace("{ALT}", "");
                bool shift = requestedKeyCode.Contains("{SHIFT}");
                requestedKeyCode = requestedKeyCode.Replace("{SHIFT}", "");
                requestedKeyCode = requestedKeyCode.Trim();

                int keyCode = 0;
                try
                {
                    if (requestedKeyCode != "")
                    {
                        // Enum.Parse is case-sensitive and also accepts numeric text. A failure is
                        // logged and keyCode stays 0.
                        keyCode = (int)Enum.Parse(typeof(KeysLookup), requestedKeyCode);
                        if (ctrl)
                        {
                            keyCode |= (int)KeysLookup.Control;
                        }
                        if (alt)
                        {
                            keyCode |= (int)KeysLookup.Alt;
                        }
                        if (shift)
                        {
                            keyCode |= (int)KeysLookup.Shift;
                        }
                    }
                }
                catch (Exception ee)
                {
                    Logger.Error("Unable to parse: " + Remembered.GetValue(key));
                }
                System.Text.StringBuilder response = BeginResponse(parameters);
                AddToResponse(response, "key", keyCode);

                return EndResponse(response);
            }

            return UnexpectedErrorResponse("Unknown key code", parameters);
        }


        /// <summary>
        /// Deletes a capture source. On Linux, a DigitalRecorder's tuning configuration is removed
        /// first. The recording service reloads its settings afterwards.
        /// </summary>
        public string DeleteDevice(Dictionary<string, string> parameters)
        {
            if (!this.SessionIsActive(parameters))
                return this.InvalidSessionResponse(parameters);

            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Settings, parameters))
                return this.NotAllowedResponse(parameters);

            if (!parameters.ContainsKey("source_id"))
                return this.InvalidArgsResponse(parameters);

            CaptureSource source = CaptureSource.LoadByOID(int.Parse(parameters["source_id"]));

            if (source == null)
                return this.InvalidArgsResponse(parameters);

            if (RuntimePlatform.IsLinux() && source.Recorder is DigitalRecorder)
            {
                DigitalRecorder d = source.Recorder as DigitalRecorder;
                d.DeleteConf();
            }

            source.Delete();

            RecordingServiceProxy.GetInstance().ReloadSettings();

            return this.OKResponse(parameters);
        }
    }
}
