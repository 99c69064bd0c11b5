using System.Security;
using System.Collections.Generic;
using System;
using NorveRix;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalneNia;
using System.Linq;
using TalneNia.Visible;
using TalneNia.Utility;

namespace TalneNia.Recorders
{
    public class HDHomeRunScanner : ScannerBase, IChannelScanner
    {
        private string deviceID = "";
        private int captureSourceOID;
        private string ipaddress;
        protected bool scanComplete;
        protected string status = "";

        protected List<Channel> provisionalChannels = new List<Channel>();

        public HDHomeRunScanner(int captureSourceOID, string ipaddress, string deviceID)
        {
            this.captureSourceOID = captureSourceOID;
            this.ipaddress = ipaddress;
            this.deviceID = deviceID;
        }

        public List<ScannerParameter> GetScanParameters()
        {
            return new List<ScannerParameter>();
        }

        private void SetStatus(string status)
        {
            lock (this.status)
            {
                this.status = status;
            }
        }

        public List<Channel> GetScanStatus(out string status)
        {
            status = this.status;
            List<Channel> provisional = new List<Channel>();

            if (scanComplete)
            {
                provisional = provisionalChannels;
            }
            return provisional;
        }

        public bool ScanComplete()
        {
            return scanComplete;
        }

        public bool StartScan(Dictionary<string, string> parameters, out string reason)
        {
            reason = "";            
            scanComplete = false;
            SetStatus("Requesting channels from HDHomeRun");
            int SyncToOffset = 0;
            int SyncedMasterDALOid = 0;
            List<object> epgMappings = null;
            List<int> captureSources = new List<int>();
            try
            {
                bool legacyDevice = false;
                try
                {
                    var devices = HDHomeRun.Discover(deviceID);
                    if(devices.Count > 0)
                    {
                        var device = devices[0];
                        if(device.legacy)
                        {
                            Logger.Debug("Legacy device... ");
                            legacyDevice = true;
                        }                        
                    }
                }
                catch(Exception ex)
                {
                    Logger.Error(ex.ToString());
                }

                
                string lineupUrl = "http://" + ipaddress + "/lineup.json?tuning";

                var url = TalneNia.Utility.HDHomeRun.GetLineupURL(deviceID);

                if(url != null)
                {
                    if(!url.Contains("hdhomerun.com"))
                    {
                        lineupUrl = url + "?tuning";
                    }
                    else
                    {
                        lineupUrl = url + "&tuning";
                    }
                }
                

                Logger.Debug("...Looking for line up at " + lineupUrl);
                SetStatus("Requesting channel list from HDHR");
                var wc = new WebClient2(15000);
                var lineup = wc.DownloadString(lineupUrl);
                if(lineup == null && !lineup.Contains("Program"))
                {
                    lineupUrl = "http://" + ipaddress + "/lineup.xml";
                    Logger.Debug("Looking for line up at " + lineupUrl);
                    lineup = wc.DownloadString(lineupUrl);                
                }        

                string country = System.Globalization.RegionInfo.CurrentRegion.DisplayName;       
                Logger.Debug("Country: " + country);

                if(SettingsHelper.GetInstance().GetSetting("/Settings/General/SyncHDHR", true))
                {
                    var cards = CaptureSource.LoadAll();
                    string syncToName = null;
                    foreach(var cs in cards)
                    {
                        if(cs.OID == captureSourceOID)
                        {
                            syncToName = cs.Name.Remove(cs.Name.Length - 2);
                            if(cs.Enabled)
                            {
                                break;
                            }
                        }
                    }

                    if(syncToName != null)
                    {
                        bool otherCardInMaster = Channel.LoadForCaptureSource(captureSourceOID).Count > 0;                                    
                        
                        foreach(var cs in cards)
                        {
                                if(cs.Name.StartsWith(syncToName))
                                {
                                    if(SyncedMasterDALOid == 0)
                                    {
                                        SyncedMasterDALOid = cs.OID;
                                    }
                                    if(otherCardInMaster && cs.OID != captureSourceOID && Channel.LoadForCaptureSource(cs.OID).Count == 0 )
                                    {
                                        continue;
                                    }
                            
                                    if(cs.OID == captureSourceOID) SyncToOffset = captureSources.Count;
                                    captureSources.Add(cs.OID);
                                }
                        }
                    }
                }
                if(captureSources.Count == 0)
                {
                    SyncedMasterDALOid = captureSourceOID;
                    captureSources.Add(captureSourceOID);
                }

                var mapping = new SortedList<int, Channel>();
                var arr = JArray.Parse(lineup);
                foreach(var obj in arr)
                {
                    var program = (JObject) obj;

                    string GuideNumber = (string) program["GuideNumber"];
                    string GuideName = (string) program["GuideName"];
                    if(GuideName.Length == 0) GuideName = "unknown-" + GuideNumber;

                    int ProgramNumber = 0;
                    string Frequency = "0";
                    if((string) program["URL"] != null)
                    {
                        var tuneUrl = (string) program["URL"];
                        if(tuneUrl.Contains("/ch"))
                        {
                            tuneUrl = tuneUrl.Substring(tuneUrl.LastIndexOf("/ch") + 3);
                            string[] arr_url = tuneUrl.Split(new char[]{'-'});
                            if(arr_url.Length == 2)
                            {
                                Frequency = arr_url[0];
                                ProgramNumber = int.Parse(arr_url[1]);
                            }
                        }
                    }
                    int OriginalNetworkID = 0;
                    if((string) program["OriginalNetworkID"] != null)
                    {
                        OriginalNetworkID = (int) program["OriginalNetworkID"];
                    }
                    int TransportStreamID = 0;
                    if((string) program["TransportStreamID"] != null)
                    {
                        TransportStreamID = (int) program["TransportStreamID"];
                    }
                    if((string) program["ProgramNumber"] != null)
                    {
                        ProgramNumber = (int) program["ProgramNumber"];
                    }
                    if((string) program["Frequency"] != null)
                    {
                        Frequency =(string) program["Frequency"];
                    }

                    string Modulation = null;
                    if((string) program["Modulation"] != null)
                    {
                        Modulation = (string) program["Modulation"];
                    }

                    int Number = 0;
                    int Minor = 0;                    
                    if(GuideNumber.Contains("."))
                    {
                        Number = int.Parse(GuideNumber.Substring(0, GuideNumber.IndexOf('.')));
                        Minor = int.Parse(GuideNumber.Substring(GuideNumber.IndexOf('.') + 1));
                    }
                    else
                    {
                        Number = int.Parse(GuideNumber);
                    }
                    int source = (int) ChannelMap.MapSourceType.MPEG2TS;

                    if((string) program["VideoCodec"] == null &&   (string) program["AudioCodec"] != null){

                        source = (int) ChannelMap.MapSourceType.Radio;
                        if((string) program["AudioCodec"] == "AAC")
                        {
                            source = (int) ChannelMap.MapSourceType.AAC;
                        }

                    }

                    if((string) program["VideoCodec"] != null)
                    {
                        if((string) program["VideoCodec"] == "H264")
                        {
                            Logger.Debug(GuideNumber + " - " + GuideName  + " is an H.264 channel");
                            source = (int) ChannelMap.MapSourceType.H264;
                        }
                        else if((string) program["VideoCodec"] == "H265" || (string) program["VideoCodec"] == "HEVC")
                        {
                            Logger.Debug(GuideNumber + " - " + GuideName  + " is an HEVC channel");
                            source = (int) ChannelMap.MapSourceType.HEVC;
                        }
                    }        
                    if((string) program["DRM"] != null && (string) program["DRM"] == "1")
                    {
                        Logger.Debug("Skipping DRM channel: " + GuideNumber  + " - " + GuideName);
                        continue;
                    }
                    if((string) program["Enabled"] != null && (string) program["Enabled"] == "0")
                    {
                        Logger.Debug("Skipping disabled channel: " + GuideNumber  + " - " + GuideName);
                        continue;
                    }

                    string tuning = "";
                    tuning += "<tuning>\r\n";
                    tuning += "  <type>HDHR</type>\r\n";
                    tuning += "  <service_id>" + ProgramNumber + "</service_id>\r\n";

                    if(TransportStreamID != 0)
                    {
                        tuning += "  <tsid>" + TransportStreamID + "</tsid>\r\n";
                    }
                    if(OriginalNetworkID != 0)
                    {
                        tuning += "  <onid>" + OriginalNetworkID + "</onid>\r\n";
                    }

                    tuning += "  <locator>\r\n";
                    tuning += "    <sid>" + ProgramNumber + "</sid>\r\n";                    
                    tuning += "    <tsid>" + TransportStreamID + "</tsid>\r\n";
                    tuning += "    <onid>" + OriginalNetworkID + "</onid>\r\n";                    
                    if(Frequency != null)
                    {
                        if(legacyDevice)
                        {
                            tuning += "    <freq>" + Frequency + "</freq>\r\n";
                        }
                        else
                        {
                            tuning += "    <frequency>" + Frequency + "</frequency>\r\n";
                        }
                    }                    
                    if(Modulation != null)
                    {
                        tuning += "    <modulation>" + Modulation + "</modulation>\r\n";
                    }
                    tuning += "    <map>0</map>\r\n";
                    tuning += "    <chan>0</chan>\r\n";
                    tuning += "    <number>" + GuideNumber + "</number>\r\n";
                    tuning += "    <name>" + SecurityElement.Escape(GuideName) + "</name>\r\n";
                    tuning += "  </locator>\r\n";
                    tuning += "</tuning>\r\n";

                    var channel = new Channel();
                    channel.Name = GuideName;
                    channel.Number = Number;
                    channel.Minor = Minor;
                    foreach(var id in captureSources)
                    {                        
                        var mapping2 = new ChannelMapping(id, Number, tuning, source);                       
                        channel.SetChannelMapping(id, mapping2);                        
                    }
                    


                    channel.Groups.Add("HDHomeRun Channels");
                    mapping[Number * 1000 + channel.Minor] = channel;
                }              

                
                if(parameters.ContainsKey("epg"))
                {                
                    string epgsource = parameters["epg"];
                    epgMappings = GetEPGMappings(epgsource);
                }
    
                List<Channel> synced = new List<Channel>();
                foreach(var id in captureSources)
                {
                    foreach(var ch in Channel.LoadForCaptureSource(id))
                    {
                        if(!synced.Contains(ch)) synced.Add(ch);
                    }
                }
                var synchedMappings = new List<ChannelMapping>();
                foreach(var ch in synced)
                {
                    foreach(var cm in ch.Mappings)
                    {
                        if(!synchedMappings.Contains(cm)) synchedMappings.Add(cm);
                    }
                }

                foreach(var provisionalChannel in mapping.Values)
                {
                    bool isNew = true;
                    var preffered = provisionalChannel.GetChannelMapping(captureSourceOID);
                    foreach(var syncedChannel in synced)
                    {                        
                        if(synchedMappings.Intersect(syncedChannel.Mappings).Any())
                        {
                            provisionalChannel.EPGSource = syncedChannel.EPGSource;
                            provisionalChannel.EPGMapping = syncedChannel.EPGMapping;
                        }

                        if(provisionalChannel.Name == syncedChannel.Name)
                        {

                            if(provisionalChannel.FormattedNumber == syncedChannel.FormattedNumber)
                            {
                                provisionalChannel.OID = syncedChannel.OID;
                                var compareMapping = syncedChannel.GetChannelMapping(captureSourceOID);
                                if(compareMapping == null) continue; // New
                                if(preffered.ReadableSummary() == compareMapping.ReadableSummary())
                                {
                                    if(preffered.SID != compareMapping.SID || preffered.TSID != compareMapping.TSID || preffered.ONID != compareMapping.ONID)
                                    {
                                        break;
                                    }
                                    // frequency description and name the same. No update
                                    isNew = false;
                                    break;
                                }
                            }
                            else
                            {
                                // Just in case, save the first OID found
                                if(provisionalChannel.OID == 0)
                                {
                                    provisionalChannel.OID = syncedChannel.OID;
                                }
                                
                            }
                        }
                    }
                    if(isNew)
                    {
                        provisionalChannels.Add(provisionalChannel);
                    }                
                }
                if(provisionalChannels.Count == 0)
                {
                    reason = "No new HDHR channels found. Use Silicondust tools to rescan";
                    Logger.Debug("No new HDHR channels found");
                    return false;
                }
                scanComplete = true;
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected error in legacy scan: " + ex.ToString());
                reason = "Unable to download legacy channel lineup: " + ex.Message;
            }

            if(parameters.ContainsKey("epg"))
            {
                SetStatus("Loading EPG Mappings");
                if(parameters["epg"] == "dvbepg")
                {
                    foreach(var ch in provisionalChannels)
                    {
                        bool isSameSource = false;
                        if(ch.OID == 0)
                        {
                            isSameSource = true;
                        }
                        else if(ch.EPGSource == "DVB/ATSC EPG")
                        {
                            var currentEpgMapping = ch.DeSerialiazeEpgMapping();
                            if(currentEpgMapping !=null && captureSources.Contains(int.Parse(currentEpgMapping.CaptureSource)))
                            {
                                isSameSource = true;
                            }
                        }

                        if(isSameSource)                    
                        {
                            var mm = ch.Mappings[SyncToOffset];
                            string epgMap = "";
                            epgMap += "<epg>\r\n";
                            //If imported with DVB Source, needs to match. DALOID will change each site
                            epgMap += "  <source>DVB/ATSC EPG</source>\r\n";
                            epgMap += "  <capture_source>" + SyncedMasterDALOid + "</capture_source>\r\n";
                            epgMap += "  <mapping>" + mm.SID + ":" + mm.TSID + ":" + mm.ONID + "</mapping>\r\n";
                            epgMap += "</epg>\r\n";

                            ch.EPGSource = "DVB/ATSC EPG";
                            ch.EPGMapping = epgMap;
                        }
                    }                                    
                }
                else
                {
                    if(epgMappings !=null)
                    {
                        foreach(var ch in provisionalChannels)
                        {
                            if(ch.OID == 0)
                            {
                                GetSuggestedMapping(ch, epgMappings);
                            }
                        }
                    }                
                }
            }
            return true;            
        }

        bool LegacyScan(HDHomeRun device, Dictionary<string, string> parameters, out string reason)
        {
            reason = "";              
            try
            {
                var wc = new WebClient2(15000);
                var lineup = wc.DownloadString(device.lineupURL);
                Logger.Debug(lineup);

                string country = System.Globalization.RegionInfo.CurrentRegion.DisplayName;       
                Logger.Debug("Country: " + country);                
                var mapping = new SortedList<int, Channel>();
                var arr = JArray.Parse(lineup);
                foreach(var obj in arr)
                {
                    var program = (JObject) obj;
                    Logger.Debug("Channel");

                    string GuideNumber = (string) program["GuideNumber"];
                    string GuideName = (string) program["GuideName"];
                    string TuneUrl = (string) program["URL"];

                    int ProgramNumber = 0;
                    string Frequency = "0";
                    if(TuneUrl.Contains("/ch"))
                    {                    
                        TuneUrl = TuneUrl.Substring(TuneUrl.LastIndexOf("/ch") + 3);
                        string[] arr_url = TuneUrl.Split(new char[]{'-'});
                        if(arr_url.Length == 2)
                        {
                            Frequency = arr_url[0];
                            ProgramNumber = int.Parse(arr_url[1]);
                        }
                    }

                    int Number = 0;
                    int Minor = 0;                    
                    if(GuideNumber.Contains("."))
                    {
                        Number = int.Parse(GuideNumber.Substring(0, GuideNumber.IndexOf('.')));
                        Minor = int.Parse(GuideNumber.Substring(GuideNumber.IndexOf('.') + 1));
                    }
                    else
                    {
                        Number = int.Parse(GuideNumber);
                    }
                    int source = (int) ChannelMap.MapSourceType.MPEG2TS;

                    if(country == "New Zealand")
                    {
                        source = (int) ChannelMap.MapSourceType.H264;
                    }
                    
                    string tuning = "";
                    tuning += "<tuning>\r\n";
                    tuning += "  <type>HDHR</type>\r\n";
                    tuning += "  <service_id>" + ProgramNumber + "</service_id>\r\n";                    

                    tuning += "  <locator>\r\n";
                    tuning += "    <sid>" + ProgramNumber + "</sid>\r\n";                    
                    tuning += "    <tsid>0</tsid>\r\n";
                    tuning += "    <map>0</map>\r\n";
                    tuning += "    <chan>0</chan>\r\n";
                    tuning += "    <freq>" + Frequency + " </freq>\r\n";                    
                    tuning += "    <name>" + SecurityElement.Escape(GuideName) + "</name>\r\n";
                    tuning += "  </locator>\r\n";
                    tuning += "</tuning>\r\n";

                    var m = new ChannelMapping(captureSourceOID, Number, tuning, source);
                    var channel = new Channel();
                    channel.Name = GuideName;
                    channel.Number = Number;
                    channel.Minor = Minor;
                    channel.SetChannelMapping(captureSourceOID, m);
                    channel.Groups.Add("HDHomeRun Channels");
                    mapping[Number * 1000 + channel.Minor] = channel;
                }

                foreach(var channel in mapping.Values)
                {
                    provisionalChannels.Add(channel);
                }

                if(parameters.ContainsKey("epg"))
                {                
                    string epgsource = parameters["epg"];
                    
                    var epgMappings = GetEPGMappings(epgsource);
                    if(epgMappings !=null)
                    {
                        foreach(var ch in provisionalChannels)
                        {
                            GetSuggestedMapping(ch, epgMappings);
                        }
                    }
                }
                scanComplete = true;
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected error in legacy scan: " + ex.ToString());
                reason = "Unable to download legacy channel lineup: " + ex.Message;
            }
            return true;  
        }

        public void StopScan()
        {
            scanComplete = true;
        }

        public void PreSave()
        {
        }
    }
}
