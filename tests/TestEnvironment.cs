using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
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
