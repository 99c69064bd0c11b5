using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using NorveRix;

namespace TalneNia.Utility
{
    /// <summary>
    /// A network tuner on the LAN. hdhomerun_config discover finds each device's id and address,
    /// by broadcast or, when /Settings/HDHomeRun/DiscoverAddress is set, at that address; the
    /// device's discover.json then gives its lineup URL and whether it is a legacy model. A port in
    /// the setting ("127.0.0.1:8080") is where that device's web pages are, instead of port 80.
    /// </summary>
    public class HDHomeRun
    {
        public string deviceID;
        public string ipAddress;
        public string lineupURL;
        public bool legacy;
        public string baseURL;
        public int tunerCount = 1;

        /// <summary>
        /// The devices found, or only the one whose id (or address) is deviceID when that is given.
        /// </summary>
        public static List<HDHomeRun> Discover(string deviceID)
        {
            List<HDHomeRun> devices = new List<HDHomeRun>();
            string address = SettingsHelper.GetInstance().GetSetting("/Settings/HDHomeRun/DiscoverAddress", "");
            string host = address.Split(':')[0];
            ProcessStartInfo start = new ProcessStartInfo("hdhomerun_config", ("discover " + host).Trim());
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.RedirectStandardOutput = true;
            Process started;
            try
            {
                started = Process.Start(start);
            }
            catch (Exception e)
            {
                Logger.Error("Unable to run hdhomerun_config (Debian package hdhomerun-config): " + e.Message);
                return devices;
            }
            using (Process process = started)
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    // hdhomerun device 1234ABCD found at 192.168.1.20
                    Match match = Regex.Match(line, @"^hdhomerun device (\w+) found at ([\d\.]+)");
                    if (!match.Success || (!String.IsNullOrEmpty(deviceID) && !deviceID.Equals(match.Groups[1].Value, StringComparison.OrdinalIgnoreCase) && deviceID != match.Groups[2].Value))
                        continue;
                    HDHomeRun device = new HDHomeRun();
                    device.deviceID = match.Groups[1].Value;
                    device.ipAddress = match.Groups[2].Value;
                    try
                    {
                        string web = device.ipAddress == host ? address : device.ipAddress;
                        JObject discover = JObject.Parse(new WebClient2(5000).DownloadString("http://" + web + "/discover.json"));
                        device.lineupURL = (string)discover["LineupURL"];
                        device.legacy = (int?)discover["Legacy"] == 1;
                        device.baseURL = (string)discover["BaseURL"];
                        device.tunerCount = (int?)discover["TunerCount"] ?? 1;
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Unable to read discover.json of HDHomeRun " + device.deviceID + ": " + e.Message);
                    }
                    devices.Add(device);
                }
                process.WaitForExit();
            }
            return devices;
        }

        /// <summary>
        /// The lineup URL the device gives, or null when it is not found or gives none.
        /// </summary>
        public static string GetLineupURL(string deviceID)
        {
            List<HDHomeRun> devices = Discover(deviceID);
            return devices.Count > 0 ? devices[0].lineupURL : null;
        }
    }
}
