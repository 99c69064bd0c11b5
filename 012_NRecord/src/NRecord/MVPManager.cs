/*
 * Keeps a configured number of MVP server processes running. A singleton owns one background
 * thread that rereads the server count every two seconds. When the count changes or ForceRestart
 * was called, the thread kills and recreates the whole set; it also relaunches any slot whose
 * process is missing or has exited. Shutdown ends that loop and closes the processes still held.
 */
using System;
using System.Diagnostics;
using System.Threading;
using NorveRix;
using System.IO;

namespace NRecord
{
	class MVPManager
	{
		private bool running = true;
		private bool forceRestart = false;
		private Thread managerThread;
		private int mvpServers;
		Process[] mvpProcesses;

		private MVPManager()
		{
			mvpServers = SettingsHelper.GetInstance().GetSetting("/Settings/MVP/AutostartServers", 0);

			managerThread = new Thread(WorkerThread);
			managerThread.Name = "MVPManager Thread";
			managerThread.IsBackground = true;
			managerThread.Priority = ThreadPriority.Normal;
			managerThread.Start();
		}

		/// <summary>
		/// Created when the type is initialized; its constructor starts the worker thread, so
		/// callers never start it themselves.
		/// </summary>
		private static MVPManager singleton = new MVPManager();

		public static MVPManager GetInstance()
		{
			return singleton;
		}

		public void ForceRestart()
		{
			forceRestart = true;
		}

		public void WorkerThread()
		{
			Logger.Debug("MVPManager thread started");

			mvpProcesses = new Process[mvpServers];

			// Find the LandaRia binary
			string mvpServer = SettingsHelper.GetInstance().GetInstallDirectory() + "LandaRia.exe";
			// If the executable is at neither location, the thread logs and returns, so no server
			// is ever started.
			if (!File.Exists(mvpServer))
			{
				// Development Mode here
				if (File.Exists("C:\\Dev\\LandaRia\\LandaRia\\bin\\Debug\\LandaRia.exe"))
				{
					mvpServer = "C:\\Dev\\LandaRia\\LandaRia\\bin\\Debug\\LandaRia.exe";
				}
				else
				{
					Logger.Error("Unable to locate MVP server: " + mvpServer);
					return;
				}
			}
			Logger.Debug("MVP Server: " + mvpServer);
			while (running)
			{
				// Check for restart condition
				int newMVPServers = SettingsHelper.GetInstance().GetSetting("/Settings/MVP/AutostartServers", 0);
				// The old processes are killed using the old count before the array is replaced. A
				// change from 2 to 3 kills both, allocates three empty slots, and the loop below
				// starts all three on the same pass.
				if (newMVPServers != mvpServers || forceRestart)
				{
					// Check for and close any processes
					Logger.Debug("cycling MVP servers");
					for (int i=0;i<mvpServers;i++)
					{
						if (mvpProcesses[i] != null)
						{
							try
							{
								if (!mvpProcesses[i].HasExited)
								{
									mvpProcesses[i].Kill();
									mvpProcesses[i] = null;
								}
							}
							catch (Exception)
							{
							}
						}
					}

					mvpServers = newMVPServers;
					mvpProcesses = new Process[mvpServers];
					forceRestart = false;
				}

				for (int i = 0; i < mvpServers; i++)
				{
					// A failed start leaves the slot empty or exited, so it is retried on the next
					// pass two seconds later.
					if (mvpProcesses[i] == null || mvpProcesses[i].HasExited)
					{
						try
						{
							if (mvpProcesses[i] == null)
							{
								Logger.Debug("Starting MVP server " + i);
							}
							else
							{
								Logger.Debug("Restarting MVP server " + i);
							}
							bool showUI = false;
							if (SettingsHelper.GetInstance().GetSetting("/Settings/MVP/ShowServerUI", false) == true)
							{
								showUI = true;
							}

							string args = "-mvpmode";
							if (showUI)
							{
								args += " -visible";
							}

							
							ProcessStartInfo info = new ProcessStartInfo(mvpServer, args);
							if (showUI)
							{
								info.WindowStyle = ProcessWindowStyle.Normal;
							}
							else
							{
								info.WindowStyle = ProcessWindowStyle.Hidden;
								info.CreateNoWindow = true;
							}
							mvpProcesses[i] = Process.Start(info);
						}
						catch (Exception ex)
						{
							Logger.Error("Unexpected error starting MVP Server: " + ex.ToString());
						}
					}
				}

				Thread.Sleep(2000);
			}
		}

		/// <summary>
		/// Clearing running stops the worker at its next check, up to two seconds later. Each live
		/// process is asked to close its main window and is killed if it is still running 200 ms
		/// later.
		/// </summary>
		public void Shutdown()
		{
			Logger.Debug("MVPManager shutdown initiated");
			running = false;

			if (managerThread == null) return;

			try
			{
				// Check for and close any processes
				for (int i = 0; i < mvpServers; i++)
				{
					if (mvpProcesses[i] != null && !mvpProcesses[i].HasExited)
					{
						Logger.Debug("Closing server " + i);
						mvpProcesses[i].CloseMainWindow();
						Thread.Sleep(200);
						try
						{
							if (!mvpProcesses[i].HasExited) mvpProcesses[i].Kill();
						}
						catch (Exception)
						{
						}
					}
				}
			}
			catch (Exception)
			{
			}

			Logger.Debug("MVPManager shutdown complete");
		}
	}
}
