using System;
using System.Diagnostics;
using System.IO;
using NorveRix;

namespace TalneNia
{
    /// <summary>
    /// Makes a recording's .thumbnails file, which ThumbnailCache reads: ffmpeg writes one small
    /// JPEG for every 10 seconds, one after another. A file written to in the last 30 seconds is
    /// taken as a recording in progress and followed as it grows, until it has not grown for 30
    /// seconds.
    /// </summary>
    public static class ThumbnailExtractor
    {
        public static Process StartThumbnailExtraction(string filename)
        {
            string thumbnails = Path.ChangeExtension(filename, "thumbnails");
            string args = "-hide_banner -loglevel error -y";
            if (File.GetLastWriteTimeUtc(filename) > DateTime.UtcNow.AddSeconds(-30))
            {
                args += " -follow 1 -rw_timeout 30000000";
            }
            // "file:" keeps a name with a colon (a drive letter) from being taken as a protocol.
            args += " -i \"file:" + filename.Replace("\"", "\\\"") + "\" -map 0:v:0 -vf fps=1/10,scale=-2:180 -c:v mjpeg -q:v 5 -f image2pipe \"file:" + thumbnails.Replace("\"", "\\\"") + "\"";

            string exe = RuntimePlatform.IsWindows() ? SettingsHelper.GetInstance().GetInstallDirectory() + "Other\\ffmpeg.exe" : "ffmpeg";
            Logger.Debug("Extracting thumbnails: \"" + exe + "\" " + args);
            try
            {
                ProcessStartInfo start = new ProcessStartInfo(exe, args);
                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                Process process = Process.Start(start);
                process.PriorityClass = ProcessPriorityClass.BelowNormal;
                return process;
            }
            catch (Exception e)
            {
                Logger.Error("Unable to start thumbnail extraction for " + filename + ": " + e.Message);
                return null;
            }
        }
    }
}
