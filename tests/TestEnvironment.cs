using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Threading;
using NorveRix;
using TalneNia.Visible;
using Xunit;

// The settings, the database and the log are process-wide singletons: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Every test run gets a fresh user data folder, and the data folder shipped beside the tests.
    /// </summary>
    static class TestEnvironment
    {
        public static string UserData;

        [ModuleInitializer]
        internal static void Setup()
        {
            UserData = Path.Combine(Path.GetTempPath(), "landaria-tests-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(UserData);
            Environment.SetEnvironmentVariable("LANDARIA_DATADIR_USERDATA", UserData);
            Environment.SetEnvironmentVariable("LANDARIA_DATADIR", Path.Combine(AppContext.BaseDirectory, "data") + Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Deletes a capture source a test added, with its channels and their recordings, so the
        /// test classes after it find the sources, channels and recordings as they were.
        /// </summary>
        public static void RemoveSource(CaptureSource source)
        {
            List<Channel> channels = Channel.LoadForCaptureSource(source.OID);
            foreach (ScheduledRecording recording in ScheduledRecording.LoadAll().Where(r => channels.Exists(c => c.OID == r.ChannelOID)))
                recording.Delete();
            Channel.DeleteAll(channels);
            source.Delete();
        }

        /// <summary>
        /// Polls the condition every 100 ms until it holds (true) or the time is up (false).
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
