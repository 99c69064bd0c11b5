/*
 * Starts the recording server. It reads command-line flags, can run transport-stream and EPG
 * diagnostic routines, and otherwise prepares settings, folders and services before hosting the
 * ASP.NET Core web server until it stops. Most diagnostic and maintenance flags run one routine
 * and return before any service starts. A normal start runs a PreStartup script, database updates,
 * directory checks, the recording and locator services and a session timer, then blocks inside
 * IWebHost.Run. The static webPort is set from settings in Main and read by BuildWebHost and
 * BuildWebHostSSL, so it must be assigned before either is called. After the host returns, digital
 * streams are stopped, a PreShutdown script runs and the log is flushed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Xml;

using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;

using NorveRix;
using SkiaSharp;


namespace IXDELIA
{
    public class Program
    {
        /// <summary>
        /// This starting value only holds until Main reads /Settings/WebServer/Port, which has its
        /// own default of 8866, so the server never binds 62861 unless settings return it.
        /// </summary>
        static int webPort = 62861;
        /// <summary>
        /// Set only when the very first argument is exactly "-docker"; it picks BuildDockerWebHost
        /// over the HTTP and HTTPS hosts.
        /// </summary>
        static bool docker = false;


        /// <summary>
        /// Checks the recording and LiveTV buffer directories from settings. On a non-Windows host,
        /// a missing Windows-style path is replaced with a "recordings" folder under the user's
        /// home and saved. Any other missing path is only logged, so later writes to it may fail.
        /// </summary>
        private static void CheckDefaultDirectories()
        {
            //Validate the recording path and if not correct it and save
            string path = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/RecordingDirectory", "c:\\temp");
            // The fallback applies only off Windows and only to paths that begin with a drive C
            // prefix. ToUpper lets the default "c:\temp" match: on Linux it becomes "C:\TEMP",
            // starts with "C:\" and is redirected.
            if (!Directory.Exists(path))
            {
                Logger.Error("Recording directory does not exist: " + path);
                //Are we not windows?
                if (!RuntimePlatform.IsWindows() && path.ToUpper().StartsWith("C:\\"))
                {
                    string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    // Adds the separator so that a home of "/home/user" gives
                    // "/home/user/recordings" and not "/home/userrecordings".
                    if (!home.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        home += Path.DirectorySeparatorChar;
                    try
                    {
                        path = home + "recordings";
                        Logger.Debug("Defaulting to: " + path);
                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }
                        // Saving right away means the next start finds an existing directory and
                        // skips this branch.
                        SettingsHelper.GetInstance().SetSetting("/Settings/Recording/RecordingDirectory", path);
                        SettingsHelper.GetInstance().Save();
                    }
                    catch (Exception ex)
                    {
                        // A failure is logged at Debug level only and the setting stays unchanged,
                        // so the same fallback is tried again on the next start.
                        Logger.Debug("Unexpected error creating default recording path: " + ex.ToString());
                    }
                }
            }
            //LiveTV buffering path
            path = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/LiveTVBufferDirectory", "c:\\temp");
            // Follows the same rule as the recording path. The LiveTV buffer falls back to the
            // same home "recordings" folder, so both settings can end up sharing one directory.
            if (!Directory.Exists(path))
            {
                Logger.Error("LiveTV directory does not exist: " + path);
                //Are we not windows?
                if (!RuntimePlatform.IsWindows() && path.ToUpper().StartsWith("C:\\"))
                {
                    string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    if (!home.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        home += Path.DirectorySeparatorChar;
                    try
                    {
                        path = home + "recordings";
                        Logger.Debug("Defaulting to: " + path);
                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }
                        SettingsHelper.GetInstance().SetSetting("/Settings/Recording/LiveTVBufferDirectory", path);
                        SettingsHelper.GetInstance().Save();
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug("Unexpected error creating default recording path: " + ex.ToString());
                    }
                }
            }
        }
        /// <summary>
        /// Feeds every packet of a fixed capture file to a full TSProcessor and logs the
        /// service-information XML it builds. Reads come in 13160-byte blocks (1316 * 10, which is
        /// 70 packets of 188 bytes). A short final read ends the loop, so a trailing partial block
        /// is never parsed.
        /// </summary>
        public static void TestSDT()
        {
            Logger.EnableVerboseLogging();
            TalneNia.TS.TSProcessor processor = new TalneNia.TS.TSProcessor();
            FileStream fs = File.OpenRead("C:\\Users\\velteren\\Downloads\\Version 4.2.4.1.ts");
            byte[] data = new byte[1316 * 10];
            while (true)
            {
                int readLen = fs.Read(data, 0, data.Length);
                if (readLen != data.Length)
                    break;

                int offset = 0;
                // offset is always 0, so this walks 0, 188, 376 and so on up to readLen. A packet
                // without the sync byte is not resynchronised: the loop still steps 188 bytes
                // after the 100 ms pause.
                for (int i = offset; i < offset + readLen; i += 188)
                {
                    if (data[i] == 0x47)
                    {
                        processor.AddData(data, i, 188);
                    }
                    else
                    {
                        Logger.Debug("TS sync byte missing");
                        System.Threading.Thread.Sleep(100);
                    }
                }
            }
            fs.Close();
            string xml = processor.GetXML();
            Logger.Debug("xml:\n\n" + processor.GetXML());
        }
        /// <summary>
        /// Sends only packets on PID 0x12, the DVB EIT PID, to an EIT section parser. The parser
        /// gets an empty channel list and debug mode, so results only show up through its own
        /// logging.
        /// </summary>
        public static void TestEIT()
        {
            Logger.EnableVerboseLogging();
            TalneNia.TS.TSSectionParserEIT eit = new TalneNia.TS.TSSectionParserEIT(0x12, new List<NorveRix.Channel>());
            eit.DebugMode = true;
            FileStream fs = File.OpenRead("C:\\Users\\velteren\\Downloads\\Das_Erste_HD.ts");
            byte[] data = new byte[1316 * 10];
            while (true)
            {
                int readLen = fs.Read(data, 0, data.Length);
                if (readLen != data.Length)
                    break;

                int offset = 0;
                for (int i = offset; i < offset + readLen; i += 188)
                {
                    if (data[i] == 0x47)
                    {
                        // The PID is the low 5 bits of byte 1 followed by byte 2, 13 bits in all.
                        // For example, bytes 0x5F and 0xFB give (0x1F << 8) + 0xFB = 0x1FFB, and
                        // 0x40 with 0x12 gives 0x12.
                        int pid = ((data[i + 1] & 0x1F) << 8) + data[i + 2];
                        if (pid == 0x12)
                        {
                            eit.AddData(data, i, 188);
                        }
                    }
                    else
                    {
                        Logger.Debug("TS sync byte missing");
                        System.Threading.Thread.Sleep(100);
                    }
                }
            }
            fs.Close();
        }
        /// <summary>
        /// Routes packets to sixteen OpenTV title parsers, keyed by PID, and then asks the 0x30
        /// parser for its listings. Unlike TestSDT, packets without the sync byte are skipped
        /// silently, with no pause.
        /// </summary>
        public static void TestOpenTV()
        {
            Logger.EnableVerboseLogging();
            FileStream fs = File.OpenRead("C:\\Users\\velteren\\Downloads\\11778000 - V 170924 162630.ts");

            TalneNia.TS.TSSectionParser bat = new TalneNia.TS.TSSectionParserBAT(0x11);

            Dictionary<int, TalneNia.TS.TSSectionParserOPENTVTitle> opentv = new Dictionary<int, TalneNia.TS.TSSectionParserOPENTVTitle>();
            // With i from 0 to 7, the two loops cover PIDs 0x30 to 0x37 and 0x40 to 0x47. Each
            // parser gets its own empty channel dictionary.
            for (int i = 0; i < 8; i++)
                opentv[0x30 + i] = new TalneNia.TS.TSSectionParserOPENTVTitle(0x30 + i, new Dictionary<int, NorveRix.Channel>());
            for (int i = 0; i < 8; i++)
                opentv[0x40 + i] = new TalneNia.TS.TSSectionParserOPENTVTitle(0x40 + i, new Dictionary<int, NorveRix.Channel>());

            byte[] data = new byte[1316 * 10];
            while (true)
            {
                int readLen = fs.Read(data, 0, data.Length);
                if (readLen != data.Length)
                    break;

                for (int i = 0; i < readLen; i += 188)
                {
                    if (data[i] == 0x47)
                    {
                        int pid = ((data[i + 1] & 0x1F) << 8) + data[i + 2];
                        if (opentv.ContainsKey(pid))
                        {
                            opentv[pid].AddData(data, i, 188);
                        }
                    }
                }
            }
            var listings = opentv[0x30].GetListings();
            fs.Close();
        }

        /// <summary>
        /// Runs one EPG update through the Freesat source with a null argument; the returned value
        /// is not used.
        /// </summary>
        public static void TestEPG()
        {
            Logger.EnableVerboseLogging();
            TalneNia.EPGSource.SourceBase source = new TalneNia.EPGSource.SourceFreesat();
            var NZfile = source.UpdateEPG(null);
        }


        /// <summary>
        /// Parses a capture file with TSProcessor, then reads the resulting XML to work out each
        /// service's channel number and PID list, the same way a SAT&gt;IP scan would. Nothing is
        /// stored: each service is only logged.
        /// </summary>
        public static void Test(string filename)
        {
            Logger.EnableVerboseLogging();
            TalneNia.TS.TSProcessor processor = new TalneNia.TS.TSProcessor();
            FileStream fs = File.OpenRead(filename);
            byte[] data = new byte[1316 * 10];
            while (true)
            {
                int readLen = fs.Read(data, 0, data.Length);
                if (readLen != data.Length)
                    break;

                for (int i = 0; i < readLen; i += 188)
                {
                    if (data[i] == 0x47)
                    {
                        processor.AddData(data, i, 188);
                    }
                }
            }
            // CheckAllPMT runs after all data has been added and before GetXML, so the PMT state
            // is settled when the XML is produced. hasPmt is only read, never checked.
            processor.CheckAllPMT();
            bool hasPmt = processor.HasPMT();

            string xml = processor.GetXML();
            Logger.Debug(xml.ToString());
            Logger.Debug("Got info: \n" + xml);
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                foreach (XmlNode service in doc.SelectNodes("service_information/services/service"))
                {
                    // Int32.Parse and the attribute lookups throw on a missing or non-numeric
                    // value. The catch at the end then stops the whole loop, so no later service
                    // is logged.
                    int sid = Int32.Parse(service.Attributes["id"].InnerText);
                    int tsid = Int32.Parse(service.Attributes["tsid"].InnerText);
                    int onid = 0;
                    int channelID = 0;
                    string name = service.SelectSingleNode("service_name").InnerText;
                    string provider = service.SelectSingleNode("provider_name").InnerText;
                    int serviceType = Int32.Parse(service.SelectSingleNode("service_type").InnerText);
                    bool encrypted = Boolean.Parse(service.SelectSingleNode("encrypted").InnerText);

                    // Only services that have a pmt element with a matching service_id are
                    // processed. Others are skipped without logging.
                    string xpath = "service_information/pmt[@service_id='" + sid.ToString() + "']";
                    var pmtNode = doc.SelectSingleNode(xpath);
                    if (pmtNode != null)
                    {
                        // The list starts with PID 0, then the PMT PID, then each stream PID. For
                        // a PMT on 256 with streams 257 and 258, it builds "0,256,257,258," and
                        // TrimEnd turns that into "0,256,257,258".
                        string pidsStr = "0," + pmtNode.Attributes["pid"].InnerText + ",";
                        foreach (XmlNode stream in pmtNode.SelectNodes("stream"))
                        {
                            pidsStr += stream.Attributes["pid"].InnerXml + ",";
                        }
                        if (pidsStr.EndsWith(","))
                            pidsStr = pidsStr.TrimEnd(',');

                        int channelNo = 0;
                        // Order for the channel number: first the network ts entry matching this
                        // tsid (which also supplies onid), else any ts service with this sid, then
                        // the BAT lcn, then an lcn element on the service itself. Each later
                        // source is tried only while channelNo is still 0.
                        xpath = "service_information/network/ts[@id='" + tsid.ToString() + "']";
                        var tsnode = doc.SelectSingleNode(xpath);
                        if (tsnode != null)
                        {
                            onid = Int32.Parse(tsnode.Attributes["onid"].InnerText);
                            var serviceNode = tsnode.SelectSingleNode("service[@id='" + sid.ToString() + "']");
                            if (serviceNode != null)
                            {
                                channelNo = Int32.Parse(serviceNode.Attributes["number"].InnerText);
                            }
                        }
                        else
                        {
                            // Used only when no ts element matches the tsid. The first service
                            // with this sid under any transport stream wins.
                            xpath = "service_information/network/ts/service[@id='" + sid.ToString() + "']";
                            var sidNode = doc.SelectSingleNode(xpath);
                            if (sidNode != null)
                            {
                                channelNo = Int32.Parse(sidNode.Attributes["number"].InnerText);
                            }
                        }
                        if (channelNo == 0)
                        {
                            //look in BAT
                            xpath = "service_information/bat/lcn[@sid='" + sid.ToString() + "']";
                            var lcn = doc.SelectSingleNode(xpath);
                            if (lcn != null)
                            {
                                channelNo = Int32.Parse(lcn.InnerText);
                            }
                        }
                        //Are we ARIB?
                        if (channelNo == 0 && service.SelectSingleNode("lcn") != null)
                        {
                            channelNo = Int32.Parse(service.SelectSingleNode("lcn").InnerText);
                        }
                        // channelID is always 0 at this point, so the BAT entry is always looked
                        // up. The channelid attribute is optional and leaves channelID at 0 when
                        // absent.
                        if (channelID == 0)
                        {
                            xpath = "service_information/bat/lcn[@sid='" + sid.ToString() + "']";
                            var chid = doc.SelectSingleNode(xpath);
                            if (chid != null)
                            {
                                var channelIdAttribute = chid.Attributes.GetNamedItem("channelid");
                                if (channelIdAttribute != null)
                                    channelID = Int32.Parse(channelIdAttribute.InnerText);
                            }
                        }

                        NorveRix.Channel chan = new NorveRix.Channel();
                        chan.Name = name;
                        chan.Number = channelNo;
                        // A channel_number element overrides the number found above. "7.2" gives
                        // Number 7 and Minor 2, and "12" gives Number 12.
                        if (service.SelectSingleNode("channel_number") != null)
                        {
                            string major = service.SelectSingleNode("channel_number").InnerText;
                            if (major.Contains("."))
                            {
                                chan.Number = Int32.Parse(major.Substring(0, major.IndexOf(".")));
                                chan.Minor = Int32.Parse(major.Substring(major.IndexOf(".") + 1));
                            }
                            else
                                chan.Number = Int32.Parse(major);
                        }
                        string url = "rtsp://....";
                        string url2 = url + "&pids=" + pidsStr;
                        // The log shows channelNo, not chan.Number, so a number taken from
                        // channel_number does not appear here.
                        Logger.Debug(" - [" + channelNo.ToString() + "] " + name + "  pids:" + pidsStr);
                    }
                }
                Logger.Debug("Got channels from transponder");
            }
            catch (Exception ex)
            {
                // A single malformed service ends parsing for the whole transport stream; only
                // ex.Message is kept.
                Logger.Error("Unexpected error parsing SAT>IP service information: " + ex.Message);
            }
        }

        /// <summary>
        /// Parses the ATSC base PID 0x1FFB. Once that parser reports its EIT PIDs, it also starts
        /// collecting packets on those PIDs and on the ETT PIDs. At the end it requests listings
        /// from one collected parser and logs the base parser's XML.
        /// </summary>
        public static void TestATSC()
        {
            Logger.EnableVerboseLogging();
            TalneNia.TS.TSSectionParser0x1FFB arsc = new TalneNia.TS.TSSectionParser0x1FFB(0x1fFB);

            Dictionary<int, TalneNia.TS.TSSectionParserEIT_ATSC> listenPIDs = null;

            FileStream fs = File.OpenRead(@"C:\users\velteren\Downloads\chro.ts");
            byte[] data = new byte[1316 * 10];
            while (true)
            {
                int readLen = fs.Read(data, 0, data.Length);
                if (readLen != data.Length)
                    break;

                for (int i = 0; i < readLen; i += 188)
                {
                    if (data[i] == 0x47)
                    {
                        int pid = ((data[i + 1] & 0x1F) << 8) + data[i + 2];
                        if (pid == 0x1fFB)
                        {
                            arsc.AddData(data, i, 188);
                            // The PID map is built only once, the first time GetEitPIDS returns
                            // non-null. PIDs announced later are ignored. A PID in both lists
                            // keeps the parser created in the ETT loop, because that loop assigns
                            // last.
                            if (listenPIDs == null && arsc.GetEitPIDS() != null)
                            {
                                listenPIDs = new Dictionary<int, TalneNia.TS.TSSectionParserEIT_ATSC>();
                                foreach (var p in arsc.GetEitPIDS())
                                {
                                    listenPIDs[p] = new TalneNia.TS.TSSectionParserEIT_ATSC(p);
                                }
                                foreach (var p in arsc.GetEttPIDS())
                                {
                                    listenPIDs[p] = new TalneNia.TS.TSSectionParserEIT_ATSC(p);
                                }
                            }
                        }
                        else if (listenPIDs != null && listenPIDs.ContainsKey(pid))
                        {
                            // Packets on PIDs seen before the map exists are dropped, so the first
                            // tables on those PIDs can be missed.
                            listenPIDs[pid].AddData(data, i, 188);
                        }
                    }
                }
            }
            fs.Close();
            // Only the first dictionary entry's listings are requested, and the result is
            // discarded.
            if (listenPIDs != null && listenPIDs.Count > 0)
            {
                listenPIDs.First().Value.GetListings();
            }
            Logger.Debug(arsc.GetXML());
        }
        /// <summary>
        /// Collects packets on PID 3003 (decimal, not hex) into an EIT parser with an empty channel
        /// list, then logs its XML.
        /// </summary>
        public static void TestFreesat()
        {
            Logger.EnableVerboseLogging();
            var eit = new TalneNia.TS.TSSectionParserEIT(3003, new List<NorveRix.Channel>());

            FileStream fs = File.OpenRead(@"C:\Users\velteren\Downloads\fullmuxEPG3.ts");
            byte[] data = new byte[1316 * 10];
            while (true)
            {
                int readLen = fs.Read(data, 0, data.Length);
                if (readLen != data.Length)
                    break;

                for (int i = 0; i < readLen; i += 188)
                {
                    if (data[i] == 0x47)
                    {
                        int pid = ((data[i + 1] & 0x1F) << 8) + data[i + 2];
                        if (pid == 3003)
                        {
                            eit.AddData(data, i, 188);
                        }
                    }
                }
            }
            fs.Close();
            Logger.Debug(eit.GetXML());
        }


        /// <summary>
        /// Entry point. A handled flag returns early. Otherwise the startup steps run in a fixed
        /// order: scripts, certificate check, settings and database updates, directories, services,
        /// then the web host. The host's Run blocks until shutdown, and tidy-up follows.
        /// </summary>
        public static void Main(string[] args)
        {
            // Sets the log target and console output first, so everything after this, including
            // the diagnostic routines, is logged.
            Logger.SetLogFileName("logs\\nrecord.log");
            Logger.EnableConsoleOutput();
            //Manage connections to this process
            ServicePointManager.DefaultConnectionLimit = 100;

            // Runs when the process exits. It shuts down the VOD handler and flushes buffered log
            // lines, so they are written even if Main does not reach its own Flush.
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                //Close any expired streams
                TalneNia.Extend.VODRequestHandler.GetInstance().Shutdown();
                Logger.Debug("Unloading...");
                Logger.Flush();
            };

            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Logger.Info("See LICENSE.txt for license information");
            }

            // Added with += to the process-wide ServicePointManager callback. It accepts a server
            // certificate only when there are no policy errors.
            ServicePointManager.ServerCertificateValidationCallback += delegate (object s, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
            {
                return errors == SslPolicyErrors.None;
            };

            docker = false;
            // Only args[0] is checked for "-docker"; the same flag in a later position has no
            // effect.
            if (args.Length != 0 && args[0] == "-docker")
            {
                docker = true;
            }

            string cert = null;
            string certPassword = null;
            // "-cert:" and "-password:" may appear anywhere. The value is everything after the
            // first colon, so "-password:a:b" gives "a:b". The first action flag met runs and
            // returns, except "-test-thumbs" and "-test-timing", which start their extraction and
            // let normal startup continue.
            foreach (string arg in args)
            {
                if (arg.StartsWith("-cert:"))
                    cert = arg.Substring(arg.IndexOf(':') + 1);
                else if (arg.StartsWith("-password:"))
                    certPassword = arg.Substring(arg.IndexOf(':') + 1);
                else if (arg.StartsWith("-test:"))
                {
                    string filename = arg.Substring(arg.IndexOf(':') + 1);
                    Test(filename);
                    return;
                }
                else if (arg == "-recurring")
                {
                    //Run the scheduler to update all recurring recordings on the fly
                    Logger.Debug("'-recurring'...");
                    // Sets /onlyexistingdevices to true before the service starts. The recording
                    // service then starts, recurring recordings are updated, and Main returns with
                    // no web host.
                    SettingsHelper.GetInstance().SetSetting("/onlyexistingdevices", true);
                    TalneNia.RecordingService recurringService = new TalneNia.RecordingService();
                    recurringService.Startup();
                    TalneNia.RecordingServiceProxy.GetServiceInstance().UpdateAllRecurringRecordings();
                    return;
                }
                else if (arg == "-prunegroups")
                {
                    Logger.Debug("'-prunegroups'...");
                    NorveRix.Channel.RemoveUnusedGroups();
                    return;
                }
                else if (arg == "-deletemkv")
                {
                    NorveRix.Channel.DeleteOnDemand();
                    return;
                }
                else if (arg == "-atsc")
                {
                    TestATSC();
                    return;
                }
                else if (arg == "-eit")
                {
                    TestEIT();
                    return;
                }
                else if (arg == "-freesat")
                {
                    TestFreesat();
                    return;
                }
                else if (arg == "-opentv")
                {
                    TestOpenTV();
                    return;
                }
                else if (arg == "-epg")
                {
                    TestEPG();
                    return;
                }
                else if (arg == "-test-thumbs")
                {
                    string filename = "D:\\Temp\\The Lego Batman Movie\\The Lego Batman Movie_2023-05-28_17051905.ts";
                    TalneNia.ThumbnailExtractor.StartThumbnailExtraction(filename);
                }
                else if (arg == "-test-timing")
                {
                    string filename = "D:\\Temp\\The Lego Batman Movie\\The Lego Batman Movie_2023-05-28_17051905.ts";
                    TalneNia.TimingExtractor.StartTimingExtraction(filename, false);
                }
                else if (arg == "-testsdt")
                {
                    TestSDT();
                    return;
                }
            }

            //Run user specified startup script if present
            try
            {
                // Builds the script path from the user data directory. Off Windows the ".bat" name
                // becomes ".sh".
                string script = SettingsHelper.GetInstance().GetUserDataDirectory() + "scripts" + Path.DirectorySeparatorChar + "PreStartup.bat";
                if (!RuntimePlatform.IsWindows())
                    script = script.Replace(".bat", ".sh");
                if (File.Exists(script))
                {

                    // WaitForExit blocks startup until the script ends. A null process skips the
                    // wait, and any exception from the script launch is swallowed.
                    var p = TalneNia.Utility.ProcessHelper.Start(script, "");
                    if (p != null)
                        p.WaitForExit();
                    Logger.Debug(script + " has exited");
                }
                else
                    Logger.Debug("No " + script);
            }
            catch (Exception) { }

            // Both the certificate file and its password must be supplied. Either one missing
            // stops Main here, before database updates or any service starts.
            if (cert != null)
            {
                Logger.Debug("CertFile: " + cert);
                if (!File.Exists(cert))
                {
                    Logger.Error("Specificed cert file does not exist");
                    return;
                }
                if (certPassword == null)
                {
                    Logger.Error("-password:xxxxx is also required");
                    return;
                }
            }

            // Gets the settings instance before the update manager runs.
            SettingsHelper.GetInstance();

            //Run update scripts if needed
            TalneNia.UpdateManager.CheckForRequiredUpgrade();
            // Database updates run before the logging level is reloaded and before the version is
            // read, and before any service starts.
            TalneNia.UpdateManager.DoDatabaseUpdates();

            //Reset logging level if required
            Logger.ReloadLoggingLevel();

            // Builds the "Version x.y.z.build" log line; "0.0.0" and "000000" appear only when the
            // settings are missing.
            string version = SettingsHelper.GetInstance().GetSetting("/Settings/Version/CurrentVersion", "0.0.0");
            string build = SettingsHelper.GetInstance().GetSetting("/Settings/Version/BuildDate", "000000");
            Logger.Info("Version " + version + "." + build);

            // This value becomes the listening port for the HTTP and HTTPS hosts.
            webPort = SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/Port", 8866);

            //Ensure we have a thumbs folder
            try
            {
                // Failure to create the thumbs folder is ignored, and startup continues.
                string thumbs = SettingsHelper.GetInstance().GetUserDataDirectory() + "thumbs";
                if (!Directory.Exists(thumbs))
                {
                    Logger.Debug("Creating thumbs directory");
                    Directory.CreateDirectory(thumbs);
                }
            }
            catch (Exception) { }

            // Every start rewrites "EPG Based" to "Time Based", so that mode never stays in effect
            // once the server has started.
            if (SettingsHelper.GetInstance().GetSetting("/Settings/Recording/TimeshiftMode", "Time Based") == "EPG Based")
            {
                SettingsHelper.GetInstance().SetSetting("/Settings/Recording/TimeshiftMode", "Time Based");
            }

            TalneNia.Extend.VODRequestHandler.GetInstance().UpdateExtras();

            // Runs after the database updates, so directory settings read here come from the
            // updated store.
            CheckDefaultDirectories();

            // The server is a host too: the registry hands MetadataManager its metadata plug-ins.
            PluginRegistry.GetInstance();

            //Start the base recording service
            TalneNia.RecordingService recordingService = new TalneNia.RecordingService();
            // Startup runs before the proxy instance is requested.
            recordingService.Startup();
            TalneNia.RecordingServiceProxy.GetServiceInstance();

            // The override is applied after the recording service starts and before the locator
            // and client streaming services are created.
            SettingsHelper.GetInstance().SetOverride("/Settings/WebServer/Port", webPort.ToString());

            //Force the locator service to create itself and begin scanning for services
            TalneNia.LocatorService.GetInstance();
            // The client stream listener (on /Settings/Recording/ServerPort when not 0).
            TalneNia.ClientStreaming.GetInstance();

            // Windows only: finds the first digital recorder whose standard is DVB-T or starts
            // with "SAT>IP". For it, a background task creates a temporary session and asks the
            // settings handler for scan options. Startup does not wait for this task.
            if (RuntimePlatform.IsWindows())
            {
                foreach (TalneNia.Visible.CaptureSource s in TalneNia.Visible.CaptureSource.LoadAll())
                {
                    if (s.Recorder is TalneNia.DigitalRecorder)
                    {
                        TalneNia.DigitalRecorder r = (TalneNia.DigitalRecorder)s.Recorder;
                        // GetDeviceStandard is called twice, and the second call must also return
                        // a non-null string for StartsWith.
                        if (r.GetDeviceStandard() == "DVB-T" || r.GetDeviceStandard().StartsWith("SAT>IP"))
                        {
                            //Run a scan in the background to prime quality pop ups
                            Task.Run(() =>
                            {
                                TalneNia.Extend.PluginFactory.GetInstance();
                                //Create a session so we can do a scan
                                Dictionary<string, string> request = new Dictionary<string, string>();
                                request["format"] = "json";
                                // The request dictionary mimics a web request, with a temporary
                                // session ID and the source's ID as text.
                                request["sid"] = TalneNia.Extend.SecurityHelper.GetInstance().CreateTempSession();
                                request["source_id"] = r.CaptureSourceOID.ToString();

                                TalneNia.Extend.SettingsRequestHandler.GetInstance().ScanOptions(request);
                            });
                            // Stops at the first match, so at most one background scan is started.
                            break;
                        }
                    }
                }
            }

            Console.OutputEncoding = Encoding.UTF8;

            // Fires every 180000 ms (3 * 60 * 1000) on a thread-pool thread to clear expired UI
            // client sessions. It keeps running until the process exits.
            var t = new System.Timers.Timer();
            t.Elapsed += ClientCheckTimer_Elapsed;
            t.Interval = 3 * 60 * 1000; //3*60 seconds
            t.Enabled = true;

            // Run blocks until the web host shuts down; everything below runs only after that.
            if (docker)
            {
                BuildDockerWebHost(args).Run();
            }
            else
            {
                if (RuntimePlatform.IsWindows() || RuntimePlatform.IsMacOS())
                {
                    if (SettingsHelper.GetInstance().GetSetting("/CopiedNewDatabase", "false") == "true")
                    {
                        System.Threading.Tasks.Task.Factory.StartNew(() =>
                        {
                        });
                    }
                }
                if (cert != null)
                {
                    // /Protocol records whether the server is running HTTPS or plain HTTP.
                    SettingsHelper.GetInstance().SetOverride("/Protocol", "https");
                    BuildWebHostSSL(args, cert, certPassword).Run();
                }
                else
                {
                    SettingsHelper.GetInstance().SetOverride("/Protocol", "http");
                    BuildWebHost(args).Run();
                }
            }

            //Tidy up
            try
            {
                // Stops streams only on digital recorders. Any exception here is swallowed, so the
                // shutdown script still runs.
                foreach (TalneNia.Visible.CaptureSource s in TalneNia.Visible.CaptureSource.LoadAll())
                {
                    if (s.Recorder is TalneNia.DigitalRecorder)
                    {
                        s.Recorder.StopAllStreams();
                    }
                }
            }
            catch (Exception) { }

            //Run user specified shutdown script if present
            try
            {
                // Same path rule as PreStartup. Waiting for the script keeps the process alive
                // until it finishes.
                string script = SettingsHelper.GetInstance().GetUserDataDirectory() + "scripts" + Path.DirectorySeparatorChar + "PreShutdown.bat";
                if (!RuntimePlatform.IsWindows())
                    script = script.Replace(".bat", ".sh");
                if (File.Exists(script))
                {
                    var p = TalneNia.Utility.ProcessHelper.Start(script, "");
                    if (p != null)
                        p.WaitForExit();
                    Logger.Debug(script + " has exited");
                }
                else
                    Logger.Debug("No " + script);
            }
            catch (Exception) { }

            // Final flush. The ProcessExit handler flushes again on exit.
            Logger.Flush();
            return;
        }

        /// <summary>
        /// Timer callback. It runs on a thread-pool thread, so the session check may overlap with
        /// request handling.
        /// </summary>
        private static void ClientCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            LandaRiaServer.Controllers.WebClientHelper.CheckForExpiredUIClientSessions();
        }

        /// <summary>
        /// Opens a URL with the platform's default handler. Windows needs UseShellExecute so a URL
        /// can be opened. On other platforms nothing happens.
        /// </summary>
        public static void OpenBrowser(string url)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                System.Diagnostics.Process.Start("xdg-open", url);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                System.Diagnostics.Process.Start("open", url);
            }
        }


        public static IWebHost BuildWebHost(string[] args)
        {

            return WebHost.CreateDefaultBuilder(args)
                .UseStartup<Startup>()
                .UseUrls("http://*:" + webPort)
                .ConfigureLogging(ConfigureLogging)
                .Build();
        }

        /// <summary>
        /// Kestrel listens on every IPv4 address at webPort with HTTP/1.1 and HTTP/2. HTTPS uses
        /// the given certificate file and password, which Main has already checked.
        /// </summary>
        public static IWebHost BuildWebHostSSL(string[] args, string certfile, string certpass)
        {
            return WebHost.CreateDefaultBuilder(args)
                .UseKestrel(options =>
                {
                    options.Listen(IPAddress.Any, webPort, listenOptions =>
                    {
                        listenOptions.Protocols = HttpProtocols.Http1AndHttp2;
                        listenOptions.UseHttps(certfile, certpass);
                    });
                })
                .UseStartup<Startup>()
                .ConfigureLogging(ConfigureLogging)
                .Build();
        }
        /// <summary>
        /// Sets no URL, so the listening address comes from the default builder's configuration,
        /// such as environment variables.
        /// </summary>
        public static IWebHost BuildDockerWebHost(string[] args)
        {
            return WebHost.CreateDefaultBuilder(args)
                .UseStartup<Startup>()
                .ConfigureLogging(ConfigureLogging)
                .Build();
        }
        /// <summary>
        /// Removes the framework's default logging providers, so ASP.NET Core writes no console or
        /// debug log output; the program's own Logger is unaffected.
        /// </summary>
        static void ConfigureLogging(WebHostBuilderContext hostingContext, ILoggingBuilder logging)
        {
            logging.ClearProviders();
        }
    }
}
