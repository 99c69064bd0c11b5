/*
 * Turns scan parameters into a queue of scan files and runs a subclass's worker over that queue on
 * a background thread. StartScan resets the shared scan state and loads optionLookup through
 * GetScanParameters if it is still empty. It then queues one region file per chosen satellite for
 * DVB-S and SAT>IP, or a single region file otherwise, and starts the worker only when the queue
 * is not empty. GetScanStatus reads the status under the same lock that SetStatus uses, and
 * returns the sorted provisionalChannels only once scanComplete is true. LoadChannelHashes,
 * GetNextChannelNumber and SetChannelEPG are helpers for subclasses that match, number and map the
 * channels they find.
 */
using System;
using System.Data;
using System.Threading;
using System.Security;
using System.Collections.Generic;

using NorveRix;

using System.Data.Common;

using System.Security.Principal;
using System.Security.AccessControl;



using System.Security.Cryptography;



namespace TalneNia.Recorders
{
    public abstract class DigitalScannerBase : IChannelScanner
    {
        protected string status = "";
        /// <summary>
        /// Maps a region option value to the file name that is queued for scanning; StartScan
        /// treats an empty map as not yet loaded.
        /// </summary>
        protected Dictionary<string, string> optionLookup = new Dictionary<string, string>();
        protected Dictionary<string, Channel> channelHash = new Dictionary<string, Channel>();
        /// <summary>
        /// StartScan replaces this with a new list each time, so results from an earlier scan are
        /// never mixed in.
        /// </summary>
        protected List<Channel> provisionalChannels = new List<Channel>();
        /// <summary>
        /// Each entry pairs a scan file with a path index: 0 for broadcast, or the position of the
        /// satellite among those actually used.
        /// </summary>
        protected Queue<KeyValuePair<string, int>> scanQueue = new Queue<KeyValuePair<string, int>>();

        protected Thread workerThread;
        protected bool scanComplete;
        /// <summary>
        /// Only a request flag: StopScan sets it, and nothing in this class acts on it, so the
        /// worker has to poll it.
        /// </summary>
        protected bool cancel;

        protected string deviceStandard;
        protected int captureSourceOID;
        protected int unicableSlot;
        protected int commonInterfaceMethod;

        public abstract List<ScannerParameter> GetScanParameters();
        public abstract void WorkerThread();

        public virtual bool StartScan(Dictionary<string, string> parameters, out string reason)
        {
            reason = "";

            provisionalChannels = new List<Channel>();
            scanComplete = false;
            cancel = false;

            scanQueue = new Queue<KeyValuePair<string, int>>();

            //
            // Load in the options lookup if we haven't done so
            //
            if (optionLookup.Count == 0)
                GetScanParameters();

            // A missing or unrecognised scanType leaves the array empty, so the loop below checks
            // nothing. "two-sat" is accepted only for DVB-S, so SAT>IP with "two-sat" also gets no
            // satellites.
            if (deviceStandard == "DVB-S" || deviceStandard == "SAT>IP")
            {

                String[] satellites = new String[0];

                if (parameters.ContainsKey("scanType"))
                {
                    string scanType = parameters["scanType"];

                    if (scanType == "one-sat")
                        satellites = new string[] { "satA" };
                    else if (scanType == "two-sat" && deviceStandard == "DVB-S")
                        satellites = new string[] { "satA", "satB" };
                    else if (scanType == "four-sat")
                        satellites = new string[] { "satA", "satB", "satC", "satD" };

                }

                // Counts only satellites whose region is not "none", so path numbers have no gaps.
                // For example, four-sat with satA=X, satB=none and satC=Y queues X as path 0 and Y
                // as path 1. A region missing from optionLookup queues nothing but still takes a
                // path number.
                int pathCounter = 0;



                foreach (string sat in satellites)
                {
                    if (!parameters.ContainsKey(sat))
                    {
                        Logger.Debug("Missing parameters for " + sat);
                        return false;
                    }

                    if (deviceStandard == "DVB-S")
                    {
                        // Only DVB-S needs the three LNB keys for each satellite; SAT>IP
                        // satellites pass with just the region key.
                        if (!parameters.ContainsKey(sat + "LOF1") || !parameters.ContainsKey(sat + "LOF2") || !parameters.ContainsKey(sat + "LOFSwitch"))
                        {
                            Logger.Debug("Missing parameters for " + sat);
                            return false;
                        }
                    }

                    string region = parameters[sat];

                    if (region != "none")
                    {



                        if (optionLookup.ContainsKey(region))
                        {
                            string file = optionLookup[region];

                            scanQueue.Enqueue(new KeyValuePair<string, int>(file, pathCounter));

                        }

                        // The base StoreLnbSettings always accepts; subclasses can override it to
                        // reject values and stop the scan.
                        if (!StoreLnbSettings(parameters, sat))
                        {
                            reason = "Invalid LNB values";
                            SetStatus("Invalid LNB values");
                            return false;
                        }







                        pathCounter++;


                    }





                }

                // Checked after the loop, so it catches a missing satA even when scanType was
                // absent or unknown and the loop ran over nothing.
                if (!parameters.ContainsKey("satA"))
                {
                    Logger.Debug("Digital StartScan is missing required 'satA'");
                    reason = "satA is a required parameter";
                    SetStatus("Satellite is a required parameter");
                    return false;
                }

            }
            else
            {
                // Treat as broadcast
                if (!parameters.ContainsKey("region"))
                {
                    Logger.Debug("Digital StartScan is missing required 'region'");
                    reason = "region is a required parameter";
                    SetStatus("region is a required parameter");
                    return false;
                }


                String region = parameters["region"];

                if (!optionLookup.ContainsKey(region))
                {
                    Logger.Debug("Digital StartScan has an unknown 'region'");
                    reason = "unknown region " + region;
                    SetStatus("Unknown region " + region);
                    return false;
                }
                String file = optionLookup[region];


                scanQueue.Enqueue(new KeyValuePair<string, int>(file, 0));

                // In SAT>IP (T) with the T2 mode setting "auto", the same file is queued twice
                // with path 0, so the worker goes through it twice.
                if (deviceStandard == "SAT>IP (T)")
                {
                    if (SettingsHelper.GetInstance().GetSetting("/Settings/General/SATIPT2Mode", "default").ToLower() == "auto")
                    {
                        scanQueue.Enqueue(new KeyValuePair<string, int>(file, 0));
                    }
                }

            }

            // commonInterfaceMethod changes only when "ci" is supplied, becoming 1 for "true" and
            // 0 otherwise; without "ci" it keeps its earlier value.
            if (parameters.ContainsKey("ci"))
            {
                commonInterfaceMethod = 0;
                if (parameters.ContainsKey("ci") && parameters["ci"] == "true")
                {

                    commonInterfaceMethod = 1;
                }
            }

            // The queue can be empty, for example when every satellite is "none" or its region is
            // unknown; StartScan then returns false and starts no thread.
            if (scanQueue.Count > 0)
            {


                workerThread = new Thread(new ThreadStart(WorkerThread));
                workerThread.Name = "Digital Scan Thread";
                // As a background thread, the scan does not keep the process alive on shutdown.
                workerThread.IsBackground = true;
                workerThread.Start();

                return true;
            }

            Logger.Debug("Nothing to scan..");
            return false;
        }


        /// <summary>
        /// Until scanComplete is true this returns an empty list, so callers see channels only
        /// after the whole scan has finished.
        /// </summary>
        public virtual List<Channel> GetScanStatus(out string status)
        {
            lock (this)
            {
                status = this.status;
            }




            List<Channel> result = new List<Channel>();

            if (scanComplete)
            {
                // Natural sort

                SortedDictionary<double, Channel> sorted = new SortedDictionary<double, Channel>();

                foreach (Channel channel in provisionalChannels)
                {
                    // Key is major times 10000 plus minor: channel 7.3 gives 70003, which sorts
                    // after 6.12 (60012). This ordering holds only while Minor stays below 10000.
                    double sortNumber = channel.Number * 10000d + channel.Minor;

                    // Channels with the same number and minor overwrite each other here, so the
                    // sorted list comes out shorter than the input.
                    sorted[sortNumber] = channel;
                }

                result = new List<Channel>();

                foreach (double num in sorted.Keys)
                {
                    result.Add(sorted[num]);
                }

                // Falls back to the unsorted discovery order rather than dropping channels, and
                // returns the provisionalChannels list itself, not a copy.
                if (result.Count < provisionalChannels.Count)
                {
                    Logger.Debug("Using unsorted list, since some channels have teh same channel number");
                    result = provisionalChannels;
                }
            }

            return result;
        }

        public virtual bool ScanComplete()
        {
            return scanComplete;
        }

        public virtual void StopScan()
        {
            cancel = true;
        }

        public virtual void PreSave()
        {

        }

        protected void SetStatus(string status)
        {
            lock (this)
            {
                this.status = status;
            }
        }

        /// <summary>
        /// Fills channelHash with the channels already stored for this capture source so a scan can
        /// recognise them. A key shared by two channels keeps the last one loaded.
        /// </summary>
        protected void LoadChannelHashes()
        {


            List<Channel> channels = Channel.LoadForCaptureSource(captureSourceOID);

            foreach (Channel channel in channels)
            {
                ChannelMapping mapping = channel.GetChannelMapping(captureSourceOID);

                // The key is "SID:ONID:TSID". Example: SID 1, ONID 2, TSID 3 gives "1:2:3". QAM
                // and ATSC key by the tuning string instead, without line breaks and without the
                // provider element the scan adds after building its key, so the two match.
                string hash = mapping.SID.ToString() + ":" + mapping.ONID.ToString() + ":" + mapping.TSID.ToString();

                if (deviceStandard == "QAM" || deviceStandard == "ATSC")
                {
                    // The non-greedy pattern removes a two-space-indented provider element up to
                    // its first closing tag, once line breaks have been stripped.
                    hash = System.Text.RegularExpressions.Regex.Replace(mapping.tuning.Replace("\r\n", ""), "  <provider>.*?</provider>", "");
                }

                channelHash[hash] = channel;
            }
        }

        /// <summary>
        /// Returns one more than the highest stored channel number; for example, a maximum of 12
        /// gives 13. It returns 1 when the table is empty (the query gives DBNull) or when the
        /// query throws. The connection is freed in both cases.
        /// </summary>
        protected int GetNextChannelNumber()
        {
            int channelNumber = 1;

            DatabaseHelper conn = DatabaseHelper.GetInstance();
            DbConnection dbConn = conn.GetConnection();

            try
            {
                IDbCommand dbCmd = conn.CreateCommand(dbConn, "select max(number) from CHANNEL");

                object result = dbCmd.ExecuteScalar();

                if (!(result is DBNull))
                {
                    channelNumber = Convert.ToInt32(result) + 1;
                }
            }
            catch (Exception)
            {
            }

            DatabaseHelper.GetInstance().FreeConnection(dbConn);

            return channelNumber;
        }

        /// <summary>
        /// SAT&gt;IP uses unicableSlot to choose its groups: 1 gives DVB-T, 2 gives DVB-C, and any
        /// other value gives DVB-S. Any standard not listed gets an empty list.
        /// </summary>
        public virtual List<string> GetDefaultGroups()
        {
            List<string> defaultGroups = new List<string>();
            string standard = deviceStandard;

            if (standard == "SAT>IP")
            {
                standard = "DVB-S"; // Remap to construct defaults

                if (unicableSlot == 1)
                    standard = "DVB-T";
                else if (unicableSlot == 2)
                    standard = "DVB-C";

            }

            if (standard == "DVB-T")
            {
                defaultGroups.Add("Digital Channels");
                defaultGroups.Add("DVB-T Channels");
            }
            else if (standard == "DVB-C")
            {
                defaultGroups.Add("Digital Channels");
                defaultGroups.Add("DVB-C Channels");
            }
            else if (standard == "DVB-S")
            {
                defaultGroups.Add("Digital Channels");
                defaultGroups.Add("DVB-S Channels");
            }
            else if (standard == "ATSC")
            {
                defaultGroups.Add("Digital Channels");
                defaultGroups.Add("ATSC Channels");
            }
            else if (standard == "QAM")
            {
                defaultGroups.Add("Digital Channels");
                defaultGroups.Add("Clear QAM Channels");
            }

            return defaultGroups;
        }

        public virtual bool StoreLnbSettings(Dictionary<string, string> parameters, string prefix)
        {
            return true;
        }

        /// <summary>
        /// The base class returns an empty string; subclasses can override it.
        /// </summary>
        public virtual string GetDiSEcC()
        {
            return "";
        }

        /// <summary>
        /// QAM channels always get their EPG cleared. For other standards nothing changes when
        /// epgUpdate is false. The readable name is "sid:tsid:onid" plus the channel name if it has
        /// one, for example "1:3:2 News", and is escaped for XML. This order differs from the
        /// SID:ONID:TSID channel hash key.
        /// </summary>
        public void SetChannelEPG(Channel channel, bool freesat, int sid, int tsid, int onid, bool epgUpdate = true)
        {
            if (deviceStandard == "QAM")
            {
                channel.EPGSource = "None";
                channel.EPGMapping = "";

                return;
            }



            if (epgUpdate)
            {
                string name = sid.ToString() + ":" + tsid.ToString() + ":" + onid.ToString();

                if (channel.Name != "")
                {
                    name += " " + channel.Name;
                }

                string defaultMaping = "";

                if (freesat)
                {
                    defaultMaping += "<epg>\r\n";
                    defaultMaping += "  <source>Freesat (UK)</source>\r\n";
                    defaultMaping += "  <capture_source>" + captureSourceOID.ToString() + "</capture_source>\r\n";
                    defaultMaping += "  <readable_source>" + SecurityElement.Escape(name) + "</readable_source>\r\n";
                    defaultMaping += "  <mapping>" + sid.ToString() + ":" + tsid.ToString() + ":" + onid.ToString() + "</mapping>\r\n";
                    defaultMaping += "</epg>\r\n";

                    channel.EPGSource = "Freesat (UK)";
                    channel.EPGMapping = defaultMaping;

                    return;
                }
                else if (deviceStandard == "DVB-S" && onid == 169 && SettingsHelper.GetInstance().GetSetting("/Settings/General/OpenTVProvider", "UK") == "NZ")
                {
                    string dmaping = "";

                    dmaping += "<epg>\r\n";
                    dmaping += "  <source>Freesat (UK)</source>\r\n";
                    dmaping += "  <capture_source>" + captureSourceOID.ToString() + "</capture_source>\r\n";
                    dmaping += "  <readable_source>" + SecurityElement.Escape(name) + "</readable_source>\r\n";
                    dmaping += "  <mapping>" + sid.ToString() + ":" + tsid.ToString() + ":" + onid.ToString() + "</mapping>\r\n";
                    dmaping += "</epg>\r\n";

                    channel.EPGSource = "Freesat (UK)";
                    channel.EPGMapping = dmaping;

                    return;
                }

                // Every remaining case, including DVB-S without the above match, ATSC and the
                // terrestrial and cable standards, falls back to the generic DVB/ATSC EPG mapping.
                defaultMaping += "<epg>\r\n";
                defaultMaping += "  <source>DVB/ATSC EPG</source>\r\n";
                defaultMaping += "  <capture_source>" + captureSourceOID.ToString() + "</capture_source>\r\n";
                defaultMaping += "  <readable_source>" + SecurityElement.Escape(name) + "</readable_source>\r\n";
                defaultMaping += "  <mapping>" + sid.ToString() + ":" + tsid.ToString() + ":" + onid.ToString() + "</mapping>\r\n";
                defaultMaping += "</epg>\r\n";

                channel.EPGSource = "DVB/ATSC EPG";
                channel.EPGMapping = defaultMaping;
            }
        }
    }
}
