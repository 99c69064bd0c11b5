using System;
using System.IO;
using System.Threading;

namespace NorveRix
{
    /// <summary>
    /// Process-wide log: timestamped lines in a file under the user data folder (logs/ by default).
    /// Verbose lines are written only when verbose logging is on, either by EnableVerboseLogging or
    /// by the setting /Settings/General/ExtendedLogging.
    /// </summary>
    public static class Logger
    {
        private static readonly object locker = new object();
        private static string logFileName = "logs" + Path.DirectorySeparatorChar + "landaria.log";
        private static StreamWriter writer;
        private static bool consoleOutput = false;
        private static bool autoFlush = true;
        private static bool verboseForced = false;
        private static bool? verboseSetting = null;
        [ThreadStatic] private static bool resolving;

        static Logger()
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, args) => Flush();
        }

        /// <summary>
        /// The name is relative to the user data folder unless it is rooted; either path separator may be used.
        /// </summary>
        public static void SetLogFileName(string filename)
        {
            lock (locker)
            {
                logFileName = filename.Replace('\\', Path.DirectorySeparatorChar);
                CloseWriter();
            }
        }

        public static void EnableConsoleOutput()
        {
            consoleOutput = true;
        }

        public static void EnableVerboseLogging()
        {
            verboseForced = true;
        }

        public static void AutoFlush()
        {
            lock (locker)
            {
                autoFlush = true;
                if (writer != null)
                {
                    writer.AutoFlush = true;
                }
            }
        }

        public static void Flush()
        {
            lock (locker)
            {
                try
                {
                    writer?.Flush();
                }
                catch (Exception)
                {
                }
            }
        }

        public static bool LoggingEnabled()
        {
            return true;
        }

        public static bool VerboseEnabled()
        {
            if (verboseForced)
            {
                return true;
            }
            if (verboseSetting == null)
            {
                ReloadLoggingLevel();
            }
            return verboseSetting == true;
        }

        /// <summary>
        /// Reads the level from the settings again (after config.xml changed).
        /// </summary>
        public static void ReloadLoggingLevel()
        {
            if (resolving)
            {
                return;
            }
            resolving = true;
            try
            {
                verboseSetting = SettingsHelper.GetInstance().GetSetting("/Settings/General/ExtendedLogging", false);
            }
            catch (Exception)
            {
                verboseSetting = false;
            }
            finally
            {
                resolving = false;
            }
        }

        public static void Debug(string message)
        {
            Write("DEBUG", message);
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warn(string message)
        {
            Write("WARN", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        public static void Verbose(string message)
        {
            if (VerboseEnabled())
            {
                Write("VERBOSE", message);
            }
        }

        private static void Write(string level, string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " [" + Thread.CurrentThread.ManagedThreadId + "] " + message;
            if (consoleOutput)
            {
                Console.WriteLine(line);
            }
            lock (locker)
            {
                try
                {
                    StreamWriter output = GetWriter();
                    if (output != null)
                    {
                        output.WriteLine(line);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private static StreamWriter GetWriter()
        {
            if (writer == null)
            {
                string path = logFileName;
                if (!Path.IsPathRooted(path))
                {
                    // The user data folder comes from SettingsHelper, which logs while it is being
                    // created: such lines are not written to the file.
                    string userData = Environment.GetEnvironmentVariable("LANDARIA_DATADIR_USERDATA");
                    if (userData == null)
                    {
                        if (resolving)
                        {
                            return null;
                        }
                        resolving = true;
                        try
                        {
                            userData = SettingsHelper.GetInstance().GetUserDataDirectory();
                        }
                        finally
                        {
                            resolving = false;
                        }
                    }
                    path = Path.Combine(userData, path);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
                writer.AutoFlush = autoFlush;
            }
            return writer;
        }

        private static void CloseWriter()
        {
            if (writer != null)
            {
                try
                {
                    writer.Dispose();
                }
                catch (Exception)
                {
                }
                writer = null;
            }
        }
    }
}
