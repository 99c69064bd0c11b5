using System;
using System.Diagnostics;
using NorveRix;

namespace TalneNia.Utility
{
    /// <summary>
    /// Runs a user script (PreStartup, ScreenSaverStart, PostProcessing) without a window.
    /// </summary>
    public static class ProcessHelper
    {
        /// <summary>
        /// Null when the script could not be started.
        /// </summary>
        public static Process Start(string filename, string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            if (RuntimePlatform.IsWindows())
            {
                startInfo.FileName = filename;
                startInfo.Arguments = arguments;
            }
            else
            {
                // Outside Windows the callers write a single quote as '\'' (the form it takes
                // inside a single-quoted shell word), and /bin/sh reads the command line.
                string command = "\"" + filename + "\" " + arguments.Replace("'\\''", "'");
                startInfo.FileName = "/bin/sh";
#if NETFRAMEWORK
                // Mono splits Arguments the way a shell does.
                startInfo.Arguments = "-c '" + command.Replace("'", "'\\''") + "'";
#else
                startInfo.ArgumentList.Add("-c");
                startInfo.ArgumentList.Add(command);
#endif
            }
            try
            {
                Logger.Debug("Starting " + filename + " " + arguments);
                return Process.Start(startInfo);
            }
            catch (Exception e)
            {
                Logger.Error("Unable to start " + filename + ": " + e.Message);
                return null;
            }
        }
    }
}
