using System;
using System.Collections.Generic;
using System.IO;
using NorveRix;

namespace TalneNia.Recorders
{
    /// <summary>
    /// The channel scan off Windows. Its regions are the transponder lists of Debian's
    /// dtv-scan-tables (/usr/share/dvb/dvb-legacy/), such as "T 490000000 8MHz 2/3 NONE QAM64 8k
    /// 1/32 NONE"; the chosen ones are written as tuning files in the user data directory, in the
    /// form DigitalScanner steps through, and the scan goes on as DigitalScanner's.
    /// </summary>
    public class DigitalScannerLinux : DigitalScanner
    {
        public DigitalScannerLinux(DigitalRecorder recorder)
            : base(recorder)
        {
        }

        public override bool StartScan(Dictionary<string, string> parameters, out string reason)
        {
            if (optionLookup.Count == 0)
                GetScanParameters();
            foreach (string key in new string[] { "region", "satA", "satB", "satC", "satD" })
            {
                if (parameters.ContainsKey(key) && optionLookup.ContainsKey(parameters[key]) && optionLookup[parameters[key]].StartsWith("/usr/share/dvb/"))
                    optionLookup[parameters[key]] = WriteTuningFile(optionLookup[parameters[key]]);
            }
            return base.StartScan(parameters, out reason);
        }

        /// <summary>
        /// [DVB] and one "n=" row a transponder: DVB-T "0,kHz,T,0,MHz" (T2 "kHz,MHz,T2"), DVB-C
        /// "0,kHz,ksym/s,modulation,8", DVB-S "kHz,polarity,ksym/s,fec", ATSC and QAM "physical
        /// channel,modulation".
        /// </summary>
        string WriteTuningFile(string legacyFile)
        {
            List<string> rows = new List<string>();
            foreach (string line in File.ReadAllLines(legacyFile))
            {
                string[] f = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 3 || line.StartsWith("#"))
                    continue;
                long frequency = long.Parse(f[1]);
                if (f[0] == "T" || f[0] == "T2")
                    rows.Add(f[0] == "T2" ? frequency / 1000 + "," + f[2].Replace("MHz", "") + ",T2" : "0," + frequency / 1000 + ",T,0," + f[2].Replace("MHz", ""));
                else if (f[0] == "C" && f.Length >= 5)
                    rows.Add("0," + frequency / 1000 + "," + long.Parse(f[2]) / 1000 + "," + f[4] + ",8");
                else if ((f[0] == "S" || f[0] == "S2") && f.Length >= 5)
                    rows.Add(frequency + "," + f[2] + "," + long.Parse(f[3]) / 1000 + "," + f[4].Replace("/", ""));
                else if (f[0] == "A")
                    rows.Add(PhysicalChannel(frequency / 1000000.0) + "," + f[2].ToLower());
            }
            string file = Path.Combine(SettingsHelper.GetInstance().GetUserDataDirectory(), "tuning-" + Path.GetFileName(Path.GetDirectoryName(legacyFile)) + "-" + Path.GetFileName(legacyFile) + ".ini");
            List<string> lines = new List<string>() { "[DVB]" };
            for (int i = 0; i < rows.Count; i++)
                lines.Add(i + "=" + rows[i]);
            File.WriteAllLines(file, lines);
            return file;
        }

        /// <summary>
        /// The North American channel whose centre is the frequency (MHz).
        /// </summary>
        static int PhysicalChannel(double mhz)
        {
            if (mhz < 76)
                return (int)Math.Round((mhz - 57) / 6) + 2;
            if (mhz < 88)
                return (int)Math.Round((mhz - 79) / 6) + 5;
            if (mhz < 216)
                return (int)Math.Round((mhz - 177) / 6) + 7;
            return (int)Math.Round((mhz - 473) / 6) + 14;
        }
    }
}
