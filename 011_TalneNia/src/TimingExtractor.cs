using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using NorveRix;

namespace TalneNia
{
    /// <summary>
    /// Makes a recording's .timing file, the seek index TimingHelper reads: one row
    /// "frame,&lt;seconds&gt;,&lt;byte offset&gt;" for each video key frame, as ffprobe reports
    /// them. ffprobe's side-data rows and rows without a time or position are left out. When the
    /// recording is not complete, the file is followed as it grows, until it has not grown for 30
    /// seconds.
    /// </summary>
    public static class TimingExtractor
    {
        public static Process StartTimingExtraction(string filename, bool recordingComplete)
        {
            string args = "-v error";
            if (!recordingComplete)
            {
                args += " -follow 1 -rw_timeout 30000000";
            }
            // "file:" keeps a name with a colon (a drive letter) from being taken as a protocol.
            args += " -select_streams v:0 -skip_frame nokey -show_entries frame=pts_time,pkt_pos -of csv \"file:" + filename.Replace("\"", "\\\"") + "\"";

            string exe = RuntimePlatform.IsWindows() ? SettingsHelper.GetInstance().GetInstallDirectory() + "Other\\ffprobe.exe" : "ffprobe";
            Logger.Debug("Generating timing: \"" + exe + "\" " + args);
            StreamWriter timing = null;
            try
            {
                timing = new StreamWriter(new FileStream(Path.ChangeExtension(filename, "timing"), FileMode.Create, FileAccess.Write, FileShare.ReadWrite));
                timing.AutoFlush = true;

                ProcessStartInfo start = new ProcessStartInfo(exe, args);
                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                start.RedirectStandardOutput = true;
                Process process = new Process();
                process.StartInfo = start;
                process.OutputDataReceived += (sender, e) =>
                {
                    if (e.Data == null)
                    {
                        timing.Close();
                        return;
                    }
                    string[] parts = e.Data.Split(',');
                    double time;
                    ulong offset;
                    if (parts.Length >= 3 && parts[0] == "frame" && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out time) && ulong.TryParse(parts[2], out offset))
                    {
                        timing.WriteLine("frame," + parts[1] + "," + parts[2]);
                    }
                };
                process.Start();
                process.PriorityClass = ProcessPriorityClass.BelowNormal;
                process.BeginOutputReadLine();
                return process;
            }
            catch (Exception e)
            {
                if (timing != null)
                    timing.Close();
                Logger.Error("Unable to start timing extraction for " + filename + ": " + e.Message);
                return null;
            }
        }
    }
}
