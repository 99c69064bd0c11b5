using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using System.Xml;

namespace LandaRiaService
{
	public partial class RecordingService : ServiceBase
	{
		private Process child = null;
		private bool shutdown;

		internal const int CTRL_C_EVENT = 0;

		[DllImport("kernel32.dll")]
		internal static extern Boolean GenerateConsoleCtrlEvent(UInt32 dwCtrlEvent, UInt32 dwProcessGroupId);

		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern bool AttachConsole(uint dwProcessId);

		[DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
		internal static extern bool FreeConsole();

		private delegate bool ConsoleCtrlDelegate(uint CtrlType);
		[DllImport("kernel32.dll")]
		private static extern bool SetConsoleCtrlHandler(ConsoleCtrlDelegate HandlerRoutine, bool Add);

		int webPort = 8866;

		public RecordingService()
		{
			InitializeComponent();
		}

		public void Start()
		{
			// Lets console mode reach the protected OnStart.
			OnStart(new string[0]);
		}

		protected override void OnStart(string[] args)
		{
			shutdown = false;
			StartServer();
		}

		protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
		{
			if (powerStatus == PowerBroadcastStatus.ResumeAutomatic || powerStatus == PowerBroadcastStatus.ResumeCritical || powerStatus == PowerBroadcastStatus.ResumeSuspend)
			{
				try
				{
					// Tell the server about the resume
					WebClient client = new WebClient();
					// Failures are ignored so the power event still reaches the base class.
					client.DownloadString("http://localhost:" + webPort.ToString() + "/api/Resume");
				}
				catch (Exception ){ }
			}
			if (powerStatus == PowerBroadcastStatus.Suspend)
			{
				try
				{
					// Tell the server about the suspend
					WebClient client = new WebClient();
					client.DownloadString("http://localhost:" + webPort.ToString() + "/api/Suspend");
				}
				catch (Exception ) { }
			}

			return base.OnPowerEvent(powerStatus);
		}

		private void StartServer()
		{
			// Start the server process
			string workDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			if (!workDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
				workDir += Path.DirectorySeparatorChar;
			// The server is LandaRiaServer.exe on Windows and the LandaRiaServer apphost elsewhere.
			ProcessStartInfo startInfo = new ProcessStartInfo(workDir + (Path.DirectorySeparatorChar == '\\' ? "LandaRiaServer.exe" : "LandaRiaServer"));
			startInfo.WorkingDirectory = workDir;
			child = Process.Start(startInfo);
			child.Exited += Child_Exited;
			child.EnableRaisingEvents = true;

			try
			{
				// Work out where the config file is so we know what port the webserver is using
				// Assume it's in %allusersprofile%\..\IXDELIA-data
				DirectoryInfo personal = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments));
				// The data folder sits beside the common documents folder, e.g.
				// C:\Users\Public\Documents gives C:\Users\Public\IXDELIA-data.
				string dataPath = Path.Combine(personal.Parent.FullName, "IXDELIA-data");
				if (!dataPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
					dataPath += Path.DirectorySeparatorChar.ToString();

				string settingsFile = Path.Combine(dataPath, "config.xml");

				XmlDocument document = new XmlDocument();
				document.Load(settingsFile);

				// On any failure the port keeps its previous value, 8866 at first.
				webPort = int.Parse(document.SelectSingleNode("/Settings/WebServer/Port").InnerText);
			}
			catch (Exception) { }
		}

        private void Child_Exited(object sender, EventArgs e)
        {
			// External child process has crashed or exited
			// Restart it in 10 seconds
			if (!shutdown)
			{
				Thread.Sleep(10 * 1000);
				StartServer();
			}
        }

        protected override void OnStop()
		{
			// Set before stopping the child so Child_Exited does not start it again.
			shutdown = true;
			try
			{
				// Stop the child server
				if (child != null)
				{
					if (!child.HasExited)
					{
						// We need to send a ctrl-c to it to tell the server to shutdown
						if (AttachConsole((uint)child.Id))
						{
							// Make this process ignore Ctrl-C so the event sent to the shared
							// console does not end the service too.
							SetConsoleCtrlHandler(null, true);
							try
							{
								// Process group 0 sends the event to every process attached to
								// this console, the server included.
								if (GenerateConsoleCtrlEvent(CTRL_C_EVENT, 0))
								{
									// Blocks with no timeout until the server has exited.
									child.WaitForExit();
								}
							}
							finally
							{
								FreeConsole();
								// Normal Ctrl-C handling comes back only after detaching from the
								// server's console.
								SetConsoleCtrlHandler(null, false);
							}
						}
						else
						{
							// No console window to attach to, kill it
							child.Kill();
						}
					}
				}
			}
			catch (Exception) { }

			child = null;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.serviceController1 = new System.ServiceProcess.ServiceController();
            // 
            // serviceController1
            // 
            // 
            // RecordingService
            // 
            this.ServiceName = "Service1";
			CanHandlePowerEvent = true;
			CanShutdown = true;
		}

		private System.ComponentModel.IContainer components = null;
        private ServiceController serviceController1;
    }
	#endregion
}
