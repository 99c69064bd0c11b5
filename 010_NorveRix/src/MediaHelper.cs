/*
 * Reads the length, container format and stream codecs of a media file by running ffprobe and
 * parsing its XML output. Results are cached in memory by file name; only successful probes are
 * cached. GetInfo returns "Duration" first, then "Format", then one entry per video or audio
 * stream in ffprobe's order, e.g. "Video" = "h264 1920x1080" or "Audio" = "aac 2ch". GetDuration
 * reads the "Duration" entry of that list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Xml;

namespace NorveRix
{
    /// <summary>
    /// What ffprobe tells of a media file, kept per file until ClearCache: "Duration" in seconds,
    /// then "Format" and one "Video" or "Audio" line per stream.
    /// </summary>
    public static class MediaHelper
    {
        /// <summary>
        /// Keyed by the file name exactly as passed, and locked on itself. ClearCache removes one
        /// entry so the next GetInfo probes the file again.
        /// </summary>
        private static Dictionary<string, List<KeyValuePair<string, string>>> cache = new Dictionary<string, List<KeyValuePair<string, string>>>();

        public static void ClearCache(string filename)
        {
            lock (cache)
            {
                cache.Remove(filename);
            }
        }

        /// <summary>
        /// Length in seconds, or 0 when it cannot be read.
        /// </summary>
        public static double GetDuration(string filename)
        {
            foreach (KeyValuePair<string, string> info in GetInfo(filename))
            {
                if (info.Key == "Duration")
                    return Double.Parse(info.Value);
            }
            return 0;
        }

        /// <summary>
        /// A new list each call, so callers may add to it. Empty when ffprobe cannot read the file.
        /// </summary>
        public static List<KeyValuePair<string, string>> GetInfo(string filename)
        {
            List<KeyValuePair<string, string>> info;
            lock (cache)
            {
                // A copy is returned, so callers who add entries leave the cached list unchanged.
                if (cache.TryGetValue(filename, out info))
                    return new List<KeyValuePair<string, string>>(info);
            }

            info = new List<KeyValuePair<string, string>>();
            try
            {
                // On Windows, the ffprobe bundled in the install folder's Other directory is run.
                // Elsewhere, "ffprobe" is looked up on the PATH.
                string exe = RuntimePlatform.IsWindows() ? SettingsHelper.GetInstance().GetInstallDirectory() + "Other\\ffprobe.exe" : "ffprobe";
                // The file name is wrapped in double quotes, and quotes inside it are escaped with
                // a backslash.
                ProcessStartInfo start = new ProcessStartInfo(exe, "-v quiet -show_format -show_streams -of xml \"" + filename.Replace("\"", "\\\"") + "\"");
                start.UseShellExecute = false;
                start.RedirectStandardOutput = true;
                string xml;
                using (Process process = Process.Start(start))
                {
                    xml = process.StandardOutput.ReadToEnd();
                    // All output is read before waiting, so a full output pipe cannot block the
                    // process.
                    process.WaitForExit();
                }

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                XmlElement format = (XmlElement)doc.SelectSingleNode("/ffprobe/format");
                // With no duration, an empty list is returned and nothing is cached, so later
                // calls run ffprobe again.
                if (format == null || !format.HasAttribute("duration"))
                {
                    Logger.Debug("No media information for " + filename);
                    return info;
                }
                // ffprobe writes the duration with a dot as the decimal mark, so it is parsed with
                // the invariant culture.
                double duration = Double.Parse(format.GetAttribute("duration"), CultureInfo.InvariantCulture);
                info.Add(new KeyValuePair<string, string>("Duration", duration.ToString()));
                info.Add(new KeyValuePair<string, string>("Format", format.GetAttribute("format_long_name")));
                foreach (XmlElement stream in doc.SelectNodes("/ffprobe/streams/stream"))
                {
                    string type = stream.GetAttribute("codec_type");
                    if (type == "video")
                        info.Add(new KeyValuePair<string, string>("Video", stream.GetAttribute("codec_name") + " " + stream.GetAttribute("width") + "x" + stream.GetAttribute("height")));
                    else if (type == "audio")
                        info.Add(new KeyValuePair<string, string>("Audio", stream.GetAttribute("codec_name") + " " + stream.GetAttribute("channels") + "ch"));
                }
            }
            catch (Exception e)
            {
                // Failures are not cached either, and the caller gets the entries gathered so far.
                Logger.Error("Unable to read media information of " + filename + ": " + e.Message);
                return info;
            }

            // ffprobe runs outside the lock, so two threads may probe the same file at once; the
            // last result stored wins.
            lock (cache)
            {
                cache[filename] = info;
            }
            return new List<KeyValuePair<string, string>>(info);
        }
    }
}
