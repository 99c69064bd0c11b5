using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using NorveRix;
using TalneNia;
using TalneNia.Visible;

namespace Tests
{
    /// <summary>
    /// The set-up the engine tests share: a fresh folder whose rec/ and live/ are the recording and
    /// live TV buffer directories, the child processes a test starts, the capture sources it adds and the
    /// engine started as the server starts it; Dispose stops and removes them.
    /// </summary>
    public abstract class EngineTestBase : IDisposable
    {
        protected readonly string dir = Path.Combine(TestEnvironment.UserData, "engine-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        protected readonly List<Process> children = new List<Process>();
        protected RecordingService engine;
        protected readonly List<CaptureSource> sources = new List<CaptureSource>();

        protected EngineTestBase()
        {
            Directory.CreateDirectory(dir);
            Set("/Settings/Recording/RecordingDirectory", dir + "rec" + Path.DirectorySeparatorChar);
            Set("/Settings/Recording/LiveTVBufferDirectory", dir + "live" + Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Saved too: SettingsHelper reads config.xml again when it changes on disk, and an unsaved
        /// value would be lost then.
        /// </summary>
        protected static void Set(string xpath, string value)
        {
            SettingsHelper.GetInstance().SetSetting(xpath, value);
            SettingsHelper.GetInstance().Save();
        }

        protected void StartEngine()
        {
            engine = new RecordingService();
            engine.Startup();
            ScheduleHelperFactory.SetScheduleHelper(RecordingServiceProxy.GetServiceInstance());
        }

        public virtual void Dispose()
        {
            if (engine != null)
                engine.Shutdown();
            foreach (Process p in children)
            {
                try { p.Kill(); p.WaitForExit(2000); } catch (Exception) { }
                p.Dispose();
            }
            sources.ForEach(TestEnvironment.RemoveSource);
        }
    }
}
