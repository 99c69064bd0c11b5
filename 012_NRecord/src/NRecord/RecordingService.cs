/*
 * Runs the recording back end as a Windows service, or as a plain process through Startup,
 * ManualRun and Shutdown. OnStart runs the upgrade check and starts the recording implementation.
 * It then launches a background thread that answers UDP discovery broadcasts on port 16891,
 * obtains the MVP manager, copies runtime assemblies into the web bin folder and starts a Cassini
 * web server on the configured port. OnStop stops the web server, the MVP manager and then the
 * recording implementation. OnShutdown ends the locator thread through the shared shutdown flag,
 * its socket and a join. Power events suspend or resume the recording implementation.
 */
using System;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.ServiceProcess;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using NorveRix;
using System.ComponentModel;
using Native;
using TalneNia;
using System.Net;
using Cassini;
using System.Text;
using System.Net.Sockets;
using System.Management;

namespace NRecord
{
    public class RecordingService : ServiceBase
    {
        /// <summary>
        /// Shared between the service thread and the locator thread. Shutdown and OnShutdown set
        /// it, and the loops in LocatorThread and ManualRun poll it.
        /// </summary>
        private bool shutdown;
		private TalneNia.RecordingService recordingServiceImplementation;
		MVPManager mvpManager;
		Cassini.Server webserver;

		System.Threading.Thread serviceLocatedThread;
		/// <summary>
		/// Set by LocatorThread once its socket exists, so OnShutdown can close it from another
		/// thread. It stays null if the thread failed before binding.
		/// </summary>
		UdpClient locatorClient;

		private System.ComponentModel.IContainer components;

        public RecordingService()
        {
            // Set in the constructor, before OnStart runs, so startup messages already go to this
            // file.
            Logger.SetLogFileName("logs\\NRecord.log");
            InitializeComponent();
        }

        public void Startup()
        {
            // Runs the same start sequence the service control manager would and returns at once;
            // ManualRun is the blocking variant.
            OnStart(null);
        }

		/// <summary>
		/// Returns the first IPv4 address DNS lists for the local host name, or null when no
		/// network is reported available.
		/// </summary>
		System.Net.IPAddress LocalIPAddress()
		{
			if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
			{
				return null;
			}

			System.Net.IPHostEntry host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());

			return host.AddressList.FirstOrDefault(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
		}

	   string DetermineIPAddress()
	   {
		  string result = null;

		  try
		  {
			
			 //do NOT use the NetworkInterface class - it does not work in Mono!!!
			 var cfgMgmtQuery = "SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = 'TRUE'";
			 var cfgMgmt = new System.Management.ManagementObjectSearcher(cfgMgmtQuery);
			 var moc = cfgMgmt.Get();
			 foreach (ManagementObject mo in moc)
			 {
				// Adapters whose DefaultIPGateway is null are skipped; the method returns as soon
				// as one with a gateway is found.
				var gateways = (string[]) mo["DefaultIPGateway"];
				if (gateways != null)
				{
					//display hostname and description
					System.Console.WriteLine("HostName = " + mo["DNSHostName"]);
					System.Console.WriteLine("Description = " + mo["Description"]);

					//display IP and subnet information
					var ipAddresses = (string[])mo["IPAddress"];
					foreach (var ip in ipAddresses)
					{
						System.Console.WriteLine("IPAddress = " + ip);
					}

					var ipSubnets = (string[]) mo["IPSubnet"];
					foreach (var ipSubnet in ipSubnets)
					{
						System.Console.WriteLine("IPSubnet = " + ipSubnet);
					}

					foreach (var g in gateways)
					{
						System.Console.WriteLine("DefaultIPGateway = " + g);
					}

					result = ipAddresses[0];
					return result;
				}
			 }

			 //MONO's Dns.GetHostByAddress("127.0.0.1") seems to be failing...
			 string hostName = System.Net.Dns.GetHostName();
			 System.Net.IPHostEntry host = System.Net.Dns.GetHostByName(hostName);
			 System.Net.IPAddress[] ipAddress = host.AddressList;
			 result = ipAddress[0].ToString();

		  }
		  catch (Exception ex)
		  {
				Logger.Error("Unexpected error getting IP address: " + ex.ToString());
		  }

		  return result;
	   }

	   /// <summary>
	   /// Every datagram received on UDP 16891 gets a 128-byte reply sent to its sender. The reply
	   /// is built from the local IP, the web server port and a fixed identifier. No reply is sent
	   /// while the ClientMode setting is true.
	   /// </summary>
	   public void LocatorThread()
	   {
			Logger.Info("ServiceLocatorThread() starting");

			try
			{
				// Get our IP Address
				string hostName = System.Net.Dns.GetHostName();
				Logger.Info("ServiceLocatorThread() Hostname:  " + hostName);

				System.Net.IPHostEntry host = System.Net.Dns.GetHostByName(hostName);
				System.Net.IPAddress[] ipAddress = host.AddressList;
				string localIp = "0.0.0.0";
				for (int i=0;i<ipAddress.Length;i++)
				{
					localIp = DetermineIPAddress() + ":xxxx:" + "4A7D1ED414474E4033AC29CCB8653D9B";

					Logger.Info("IP Address: " + ipAddress[i].ToString());
					break;
				}


			   // Setup our listener
			   UdpClient client = new UdpClient( 16891 );
			   // Published for OnShutdown. If constructing the client throws, the outer catch logs
			   // it and locatorClient stays null.
			   locatorClient = client;
			   // Receive overwrites this with the sender's endpoint, which then becomes the reply
			   // target.
			   IPEndPoint anyIP = new IPEndPoint( IPAddress.Any, 16891 );

			   try
			   {
				  while ( !shutdown )
				  {
						Logger.Debug("Waiting for broadcast");
						// Blocks until a datagram arrives; the shutdown flag is only checked
						// between datagrams, which is why OnShutdown also aborts the thread and
						// closes the socket. A reset reported for an earlier reply is
						// logged and the listener carries on.
						byte []buf;
						try
						{
							buf = client.Receive(ref anyIP);
						}
						catch (SocketException se) when (se.SocketErrorCode == SocketError.ConnectionReset)
						{
							Logger.Error("Service locator receive failed: " + se.Message);
							continue;
						}

					          // Read for every datagram, so toggling client mode takes effect
					          // without a restart; in client mode, requests are only logged.
					          if ( !SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ClientMode", false) )
							  {
									 string str = string.Format("Received broadcast from {0} :\n {1}\n", 
												anyIP.ToString(), 
												Encoding.ASCII.GetString(buf, 0, buf.Length));

								  if (str.StartsWith("LandaRia, you listening?"))
								  {
									  str = str.Substring(0, "LandaRia, you listening?".Length);
								  }

									 Logger.Debug(str);

									 string str2 = localIp.Replace(":xxxx:",
												":" + SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/Port", 8866) + ":");

									 // Fixed 128-byte reply: each character is narrowed to one
									 // byte and the unused tail stays zero.
									 byte[] bytes = new byte[128];
									 for (int i=0;i<str2.Length;i++)
									 {
										bytes[i] = (byte) str2[i];
									 }

									 client.Send(bytes, bytes.Length, anyIP);

							  }
							  else
							  {
									Logger.Debug("Ignored ServiceLocator request. Currently running in client mode.");
							  }
				  }
			   }
			   catch (Exception ex)
			   {
				  Logger.Error("Service locator listener stopped: " + ex.ToString());
			   }
			   finally
			   {
				  // Runs whether the loop ends through the flag, through a socket closed by
				  // OnShutdown or through any other exception.
				  client.Close();
			   }
			}
			catch (Exception ex)
			{
				Logger.Error("Unexpected error in service locator thread: " + ex.ToString());
			}
	   }

		   /// <summary>
		   /// Starts the service in-process and blocks, checking once a second, until Shutdown sets
		   /// the flag. Any exception during the wait ends it silently.
		   /// </summary>
		   public void ManualRun()
        {
            OnStart(null);

            try
            {
                while (!shutdown)
                {
                    Thread.Sleep(1000);
                }
            }
            catch (Exception)
            {
            }
        }

		private Assembly PluginResolveEventHandler(object sender, ResolveEventArgs args)
		{
			Logger.Debug("Looking for missing assembly: " + args.Name);
			return null;
		}


		/// <summary>
		/// Called only because InitializeComponent sets CanHandlePowerEvent. Each of the three
		/// resume kinds resumes the implementation and forces the MVP manager to restart. Suspend
		/// suspends the implementation. The base result is always returned.
		/// </summary>
		protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
		{
            if (powerStatus == PowerBroadcastStatus.ResumeAutomatic ||
                powerStatus == PowerBroadcastStatus.ResumeCritical ||
                powerStatus == PowerBroadcastStatus.ResumeSuspend)
            {
                Logger.Debug("Resuming...");
                recordingServiceImplementation.Resume();

				// Let MVP manager know that it should restart, since some cards need to reload
				// the driver
				mvpManager.ForceRestart();
            }
            if (powerStatus == PowerBroadcastStatus.Suspend)
            {
                recordingServiceImplementation.Suspend();
            }
            return base.OnPowerEvent(powerStatus);
		}

		/// <summary>
		/// Closing the socket is needed because the listener may be blocked in Receive; Join waits
		/// for its finally block to close the socket.
		/// </summary>
		protected override void OnShutdown()
		{
			if (serviceLocatedThread != null)
			{
				shutdown = true;
				serviceLocatedThread.Abort();
				// Copied to a local so the null check and Close act on the same reference.
				UdpClient locator = locatorClient;
				if (locator != null) locator.Close();
				serviceLocatedThread.Join();
			}

			base.OnShutdown();
		}

		/// <summary>
		/// args is ignored, which is why Startup and ManualRun pass null. Each stage has its own
		/// try, so a logged failure in one does not stop the rest. The locator thread starts only
		/// if the recording implementation started without throwing.
		/// </summary>
		protected override void OnStart(string[] args)
        {
			Logger.Debug("OnStart()");

			// Check for upgrade
			TalneNia.UpdateManager.CheckForRequiredUpgrade(false);

            // Register our schedule helper
            try
            {
                ScheduleHelperFactory.SetScheduleHelper(TalneNia.RecordingServiceProxy.GetServiceInstance());

                // Create local instance of the class
                recordingServiceImplementation = TalneNia.RecordingService.GetInstance();
                // Reuses the existing instance if there is one, otherwise constructs a new one.
                if (recordingServiceImplementation == null)
                {
                    recordingServiceImplementation = new TalneNia.RecordingService();
                }
                recordingServiceImplementation.Startup();

				// Start our service locator thread
				serviceLocatedThread = new Thread(LocatorThread);
				serviceLocatedThread.Name = "Service Locator Thread";
				// Background thread, so it does not keep the process alive at exit.
				serviceLocatedThread.IsBackground = true;
				serviceLocatedThread.Start();
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected error starting recording service: " + ex.ToString());
            }

			// Start MVP server
			try
			{
				mvpManager = MVPManager.GetInstance();
			}
			catch (Exception ex)
			{
				Logger.Error("Unexpected error starting MVP Manager: " + ex.ToString());
			}

			try
			{
				// Failures are ignored; the web branch below sets the same directory again.
				Directory.SetCurrentDirectory(SettingsHelper.GetInstance().GetInstallDirectory());
			}
			catch (Exception)
			{
			}

			// Start our web server
			if (SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/Enabled", true))
			{
				// Register our assembly resolve property
				AppDomain currentDomain = AppDomain.CurrentDomain;
				// The handler only logs the requested name and returns null, so it records failed
				// loads without supplying assemblies.
				currentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolveEventHandler);

				// Copy all dependencies to the bin folder
				try
				{
					// Paths are joined by plain concatenation, so GetDataDirectory and
					// GetInstallDirectory must return paths ending in a separator.
					string dataDir = SettingsHelper.GetInstance().GetDataDirectory() + "web" + Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar;
					string installDir = SettingsHelper.GetInstance().GetInstallDirectory();
					string[] dependencies = new string[] { "NRecord.exe", "TalneNia.dll", "NorveRix.dll", "Unmanaged.dll", 
															"System.Data.SQLite.dll", "SQLite.Interop.dll", "ManagedUPnP.dll" };
					foreach (string file in dependencies)
					{
						// Overwrites existing copies. The first failed copy skips the remaining
						// files and is logged only at debug level.
						System.IO.File.Copy(installDir + file, dataDir + file, true);
					}
				}
				catch (Exception ex)
				{
					Logger.Debug("Unexpected error copying web references: " + ex.ToString());
				}

				int port = SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/Port", 8866);

				Logger.Info("Starting web server on: " + port);
				
				try
				{
					string startupPath = SettingsHelper.GetInstance().GetInstallDirectory();
					Logger.Info("Setting working directory to: " + startupPath);
					Directory.SetCurrentDirectory(startupPath);
				}
				catch (Exception)
				{
				}
				
				try
				{
                    string webroot = SettingsHelper.GetInstance().GetDataDirectory() + "web";
					Logger.Info("Web root: " + webroot);
					// Serves the data directory's web folder at virtual root "/" on the configured
					// port. The default is 8866, the same port the locator advertises.
					webserver= new Cassini.Server(port, "/", webroot);
					webserver.Start();
				}
				catch (Exception ex)
				{
					Logger.Error("Unexpected error starting web server: \r\n" + ex.ToString());
				}
			}
			else
			{
				Logger.Debug("Web Server is disabled");
			}

			Logger.Debug("OnStart() complete...");
        }

        /// <summary>
        /// Sets the flag before stopping, so ManualRun's loop and the locator loop end at their
        /// next check.
        /// </summary>
        public void Shutdown()
        {
            shutdown = true;
            OnStop();
        }

        protected override void OnStop()
        {
			Logger.Debug("OnStop()");

			Logger.Debug("About to stop webserver");

			// webserver and mvpManager stay null when their startup failed or the web server is
			// disabled, hence the checks.
			if (webserver != null) webserver.Stop();

			Logger.Debug("webserver stopped");

			Logger.Debug("About to stop MVP servers");

			if (mvpManager != null) mvpManager.Shutdown();

			Logger.Debug("MVP servers stopped");

			Logger.Debug("About to stop recording service");

			recordingServiceImplementation.Shutdown();

			//Allow some time for shutdown to finish
			Thread.Sleep(200);

			Logger.Debug("recording service stopped");

			Logger.Debug("OnStop() complete...");

		}

		/// <summary>
		/// Logs the missing assembly's name and returns null, which leaves the load unresolved for
		/// the runtime.
		/// </summary>
		private Assembly AssemblyResolveEventHandler(object sender, ResolveEventArgs args)
		{
			Assembly result = null;

			Assembly current = Assembly.GetExecutingAssembly();
			AssemblyName[] names = current.GetReferencedAssemblies();

			Logger.Debug("Looking for missing assembly: " + args.Name);

			return result;
		}

		protected override void Dispose(bool disposing)
		{
			// The designer container is disposed only on explicit disposal, not from a finalizer.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// CanHandlePowerEvent must be true for the service control manager to deliver power events
		/// to OnPowerEvent.
		/// </summary>
		private void InitializeComponent()
		{
			CanHandlePowerEvent = true;
			this.ServiceName = "IXDELIA Recording Service";
		}
	}
}
