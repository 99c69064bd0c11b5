using System;
using System.Collections.Generic;
using System.Text;
using NorveRix;
using System.Data.Common;
#if NETFRAMEWORK
using System.Windows.Forms;
#endif
using System.Net;
using System.Xml.Schema;
using System.Xml;

namespace TalneNia
{
    /// <summary>
    /// Recorder that logs in to a networked Extend box, starts a transcoded channel stream and
    /// feeds it into one shared native capture graph.
    /// </summary>
    public class ExtendRecorder : IRecorder
    {
        private int oid = 0;
        private string deviceFilter = null;
        private string resourceName = null;

        private ChannelMapping currentMapping = null;

        public int CaptureSourceOID
        {
            get { return oid; }
        }

        public string GetResourceIdentifier()
        {
            // A fixed identifier, so every instance reports the same resource.
            return "RESOURCE:Extend:Single";
        }


        public static List<IRecorder> GetPresentDevices()
        {
            List<IRecorder> list = new List<IRecorder>();
            return list;
        }


        public void LoadConfiguration(int captureSourceOID)
        {
            oid = captureSourceOID;
        }

        public void SaveConfiguration(DbConnection connection, int captureSourceOID)
        {
        }

#if NETFRAMEWORK
        public Form GetSettingsForm()
        {
            return new ExtendSettingsForm(this);
        }


        public Form GetScanningForm()
        {
            return null;
        }
#endif

        /// <summary>
        /// The other server's channels are imported (ImportExtendChannelsForm), not scanned.
        /// </summary>
        public IChannelScanner GetDeviceScanner()
        {
            return null;
        }

        public bool IsActiveHandle(int handle)
        {
            return handle == streamHandle;
        }


        public bool IsLiveTVPossibleNow(Channel channel, int ignoreHandle)
        {
            return true;
        }

        public int SwitchStream(Channel channel, ChannelMapping channelMapping, int ignoreHandle, string target)
        {
            // This local hides the streamHandle field. A result of 0 means failure.
            int streamHandle = 0;
            string lookup = "";
            if (channelMapping != null && IsLiveTVPossibleNow(channel, ignoreHandle))
            {
                streamHandle = StartStream(channelMapping, target, out lookup);
            }
            if (streamHandle == 0)
                Logger.Error("Unable to SwitchStream. Reason: " + lookup);
            return streamHandle;
        }


        /// <summary>
        /// Every adapter overwrites the value, so the last one listed wins. If WMI throws, or an
        /// adapter has no address, the value already set is kept, and "extend" is kept if none was
        /// set.
        /// </summary>
        private string GetMAC()
        {
            string mac_src = "extend";

            try
            {
                System.Management.ManagementClass mc = new System.Management.ManagementClass("Win32_NetworkAdapterConfiguration");
                System.Management.ManagementObjectCollection moc = mc.GetInstances();
                foreach (System.Management.ManagementObject mo in moc)
                {
                    mac_src = mo["MacAddress"].ToString();
                }
            }
            catch (Exception ex)
            {
                // mac address failed to be retrieved, but that's ok
            }
            return mac_src;
        }

        /// <summary>
        /// Returns 32 uppercase hex digits. The ASCII encoding turns any non-ASCII character into
        /// '?' before hashing.
        /// </summary>
        private static string GetMD5(string sourceData)
        {
            System.Security.Cryptography.MD5CryptoServiceProvider x = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] bs = System.Text.Encoding.ASCII.GetBytes(sourceData);
            byte[] hash = x.ComputeHash(bs);

           return BitConverter.ToString(hash).Replace("-","");

        }

        private bool DoExtendLogin(string url, string pin, out string reason)
        {
            reason = null;
            try
            {
                string return_data = "";

                string session_initiate_url = url + "/service/services?method=session.initiate&ver=1.0&device=iphone";
                System.Net.WebClient request2 = new System.Net.WebClient();
                request2.Encoding = System.Text.Encoding.UTF8;
                return_data = request2.DownloadString(session_initiate_url);

                string salt = "";

                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.LoadXml(return_data);

                if (doc.SelectSingleNode("/rsp/salt") != null)
                {
                    salt = doc.SelectSingleNode("/rsp/salt").InnerText;
                }
                if (doc.SelectSingleNode("/rsp/sid") != null)
                {
                    // Stored in the field because the transcode URL in StartStream also uses it.
                    sid = doc.SelectSingleNode("/rsp/sid").InnerText;
                }

                string pass_md5 = GetMD5(pin).ToLower();
                string combined = "";
                // combined starts empty, so the text hashed is ":" + lowercase MD5 of the PIN +
                // ":" + salt. For salt "ab" that is ":<32 hex>:ab".
                combined = combined.ToLower() + ":" + pass_md5 + ":" + salt;
                string digest = GetMD5(combined);

                string session_login_url = url + "/service/services?method=session.login" + "&sid=" + sid + "&md5=" + digest + "&u=" + GetMAC();

                request2 = new System.Net.WebClient();
                request2.Encoding = System.Text.Encoding.UTF8;
                return_data = request2.DownloadString(session_login_url);


                // Only a thrown exception makes the login fail. The login response itself is
                // logged and not checked.
                Logger.Debug("Extend login returned:\n" + return_data);

            }
            catch (Exception ex)
            {
                Logger.Error("Unable to query remote extend server:\n" + ex.ToString());
                reason = ex.Message;
                return false;
            }
            return true;
        }


        private int deviceInstance = 1;
        private string sid = "";
        private string activeStream = "";
        private int streamHandle = 1;

        public int StartStream(ChannelMapping channelMapping, string target, out string reason)
        {
            Logger.Info("ExtendRecorder.StartStream(" + target + ")");
            reason = null;
            ChannelMapping previousMapping = currentMapping;
            currentMapping = channelMapping;

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(channelMapping.tuning);

            // The tuning must hold url, pin and channel_id nodes, or InnerText on null throws
            // here.
            string url = doc.SelectSingleNode("/tuning/locator/url").InnerText;
            string pin = doc.SelectSingleNode("/tuning/locator/pin").InnerText;
            string channelId = doc.SelectSingleNode("/tuning/locator/channel_id").InnerText;

            if (!DoExtendLogin(url, pin, out reason))
            {
                return 0;
            }

            string input_url = url.Replace("http:", "HTTP:") + "/service/services?method=channel.transcode.initiate&device=iPhone&channel_id=" + channelId + "&sid=" + sid;

            // setup and run the graph
            if (recorderBase != null && (previousMapping == null || previousMapping.tuning != channelMapping.tuning))
            {
                Logger.Info("Channel changed, rebuilding graph");
                recorderBase.DestroyGraph();
                recorderBase = null;
            }
            if (recorderBase == null)
            {
                Logger.Info("Creating graph");
                recorderBase = new global::Native.ExtendRecorder();
                if (!recorderBase.BuildGraph(input_url, ref reason))
                {
                    recorderBase = null;
                    return 0;
                }
                Logger.Info("About to start graph");
                if (!recorderBase.Run(ref reason))
                {
                    recorderBase.DestroyGraph();
                    recorderBase = null;
                    return 0;
                }
            }

            Logger.Debug("About to switch ExtendRecorder to target: \r\n" + target);
            recorderBase.Record(target);
            activeStream = target;
            // Counted once the stream runs, so only started streams keep the graph.
            streamCount++;
            Logger.Info("ExtendRecorder stream count now " + streamCount);
            // The field starts at 1, so handles begin at 2 and never return 0, which callers read
            // as failure.
            return ++streamHandle;
        }

        public bool StopStream(int streamHandle)
        {
            // Clamped so extra stops cannot push the count below zero. The graph is destroyed (the
            // other server's stream closed) and the stream cleared only when the count reaches zero.
            streamCount--;
            if(streamCount < 0) streamCount = 0;
            Logger.Info("ExtendRecorder stream count now " + streamCount);

            if(streamCount == 0)
            {
                activeStream = "";
                if (recorderBase != null) recorderBase.DestroyGraph();
                recorderBase = null;
            }

            return true;
        }

        public void StopAllStreams()
        {
            activeStream = "";
        }

        private int streamCount = 0;

        global::Native.ExtendRecorder recorderBase = null;

        public bool StreamsAreActive()
        {
            return false;
        }


        public string GetStreamMetadata()
        {

            return "";
        }

        public string GetStatus(string deviceFriendlyName = null)
        {
            string xml = "";

            string optionalAttrs = "";


            // these nodes are nested deeper in case we want to expand the future with
            // more events cues than simply via stream_metadata
            xml += "  <Device oid=\"" + oid + "\" identifier=\"" + deviceFilter + ":" + deviceInstance + "\"" + optionalAttrs + ">\r\n";

            if (activeStream != "")
            {
                // Escaped before it goes into the XML. The LIVE prefix passes through Escape
                // unchanged.
                string escapedStreamLookup = System.Security.SecurityElement.Escape(activeStream);

                // OID in the high 16 bits (masked to 15) and the last handle minus one in the low
                // 16. For OID 5 and handle 3: (5<<16)|2 = 0x50002, written as "50002".
                int tunerStreamHandle = (CaptureSourceOID & 0x7fff) << 16 | ((streamHandle - 1) & 0xffff);

                if (escapedStreamLookup.StartsWith("LIVE"))
                {
                    xml += "    <LiveTV handle=\"" + (tunerStreamHandle).ToString("X") + "\">" + escapedStreamLookup + "</LiveTV>\r\n";
                }
                else
                {
                    xml += "    <Recording handle=\"" + (tunerStreamHandle).ToString("X") + "\">" + escapedStreamLookup + "</Recording>\r\n";
                }
            }

            xml += "  </Device>\r\n";
            return xml;
        }


        public bool RecordingPossible(DateTime utcStart, DateTime utcEnd)
        {
            return true;
        }

        public string GetMultiAvailable()
        {
            return null;
        }

        public bool RollTo(int handle, string filename)
        {
            return false;
        }


    }
}
