using System;
using System.IO;
using System.Windows.Forms;
using LandaRia.Playback;
using NorveRix;
using NorveRix.Players;
using TalneNia;

namespace LandaRia
{
	/// <summary>
	/// The desktop client (client identifier "PC"): the UI in a window, the server reached through
	/// RecordingServiceRemote and the shared database, playback in mpv.
	/// </summary>
	public static class Program
	{
		[STAThread]
		public static void Main(string[] args)
		{
			// Under Mono the process's main module is the runtime, so the install and data
			// folders are taken from this program's own folder.
			string installDirectory = AppDomain.CurrentDomain.BaseDirectory;
			if (Environment.GetEnvironmentVariable("LANDARIA_DATADIR") == null)
			{
				Environment.SetEnvironmentVariable("LANDARIA_DATADIR", Path.Combine(installDirectory, "data") + Path.DirectorySeparatorChar);
			}
			SettingsHelper.GetInstance();
			SettingsHelper.SetInstallDirectory(installDirectory);
			SettingsHelper.GetInstance().SetOverride("/ClientIdentifier", "PC");
			Logger.Info("Desktop client starting");

			ScheduleHelperFactory.SetScheduleHelper(RecordingServiceProxy.GetInstance());
			PluginRegistry.GetInstance();
			PlaybackProxyFactory.SetFactory(new MPVPlaybackProxyFactory());

			// A screen's fault in one key or click is logged; the window stays up.
			Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
			Application.ThreadException += delegate (object sender, System.Threading.ThreadExceptionEventArgs e)
			{
				Logger.Error(e.Exception.ToString());
			};
			Application.EnableVisualStyles();
			Application.Run(new ControllerForm());
		}
	}
}
