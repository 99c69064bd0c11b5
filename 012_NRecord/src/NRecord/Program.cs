/*
 * Chooses, from a single command-line argument, how the executable runs. "RUN" hosts the recording
 * service in the console until Ctrl-C, "WEBRESET" clears cached web files, and "TEST" runs a fixed
 * transcode. "INSTALL" and "UNINSTALL" register or remove the Windows service; on install the
 * command also clears the web cache, adds firewall exceptions and starts the service. Any other
 * argument, or none, hands control to the service control manager.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using NorveRix;
using System;
using Microsoft.Win32;

namespace NRecord
{
    static class Program
    {
        /// <summary>
        /// Builds the installer pair used for both install and uninstall: the service runs as
        /// LocalSystem and starts automatically. Its name must match the one Main searches for and
        /// the one RecordingService sets.
        /// </summary>
        static Installer CreateInstaller()
        {
            Installer installer = new Installer();
            ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
            processInstaller.Account = ServiceAccount.LocalSystem;
            ServiceInstaller serviceInstaller = new ServiceInstaller();
            serviceInstaller.DisplayName = "IXDELIA Recording Service";
            serviceInstaller.ServiceName = "IXDELIA Recording Service";
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            installer.Installers.AddRange(new Installer[] {processInstaller, serviceInstaller});
            return installer;
        }

		/// <summary>
		/// Registers one executable from the install directory as an allowed program with the
		/// legacy netsh firewall command. Errors are logged and swallowed, so one failed rule does
		/// not stop the remaining rules or the install.
		/// </summary>
		static void AddFirewallRule(string executable, string name)
		{
			try
			{
				string installDir = "c:\\program files\\ixdelia\\";
				string regValue = "IXDELIA";
				// The native registry view is tried first and the Wow6432Node view second. If
				// neither key exists or the value is absent, the built-in default directory is
				// kept.
				RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\" + regValue, RegistryKeyPermissionCheck.ReadSubTree);
				if (key == null)
				{
					key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Wow6432Node\\" + regValue, RegistryKeyPermissionCheck.ReadSubTree);
				}
				if (key != null)
				{
					object val = key.GetValue("InstallDirectory", installDir);
					installDir = (string)val;
					if (!installDir.EndsWith("\\")) installDir += "\\";
					key.Close();
				}

				// First locate the netsh.exe file
				string sysDir = Environment.SystemDirectory;
				if (!sysDir.EndsWith("\\")) sysDir += "\\";
				string netsh = sysDir + "netsh.exe";
				// Quote characters are stripped from each piece so none can close the quoted
				// arguments early. For example, "nrecord.exe" and "NRecord" give: firewall add
				// allowedprogram "<installDir>nrecord.exe" "NRecord" ENABLE.
				string args = "firewall add allowedprogram \"" + installDir.Replace("\"", "") + executable.Replace("\"", "") + "\" \"" + name.Replace("\"", "") + "\" ENABLE";
				Logger.Debug("Running: " + netsh + " " + args);
				Process.Start(new ProcessStartInfo(netsh, args) { WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true, UseShellExecute = false }).WaitForExit(10000);
				Console.WriteLine("Added firewall exclusion for: " + installDir + executable);
			}
			catch (Exception ex)
			{
				Logger.Error("Unexpected error creating firewall exception: " + ex.ToString());
			}
		}

        static void Main(string[] args)
        {
            Logger.SetLogFileName("logs\\NRecord.log");

            // Only all-uppercase or all-lowercase "run" matches here; other casings fall through
            // the later checks into service mode.
            if (args.Length == 1)
            {
                if (args[0] == "RUN" || args[0] == "run")
                {
					Logger.EnableConsoleOutput();

                    RecordingService serviceController = new RecordingService();
                    // Ctrl-C sets the service's shutdown flag and runs its stop sequence, which
                    // ends the polling loop in ManualRun.
                    Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e)
                    {
                        Logger.Debug("Got Ctrl-C. Shutting down.");
                        serviceController.Shutdown();
                    };

                    serviceController.ManualRun();
                    return;
                }
            }

			// Deleting the generated class file and the ASP.NET temporary folders forces the
			// hosted site to recompile on its next load; the same steps run after INSTALL.
			if (args.Length == 1 && args[0].ToUpper() == "WEBRESET")
			{
				try
				{
					string path = "c:\\Users\\Public\\IXDELIA\\web\\App_Code\\Classes\\VerifyInernalNetworkJSON.cs";
					if (File.Exists(path))
					{
						File.Delete(path);
					}

					// Also any temporary IIS file paths
					List<string> foldersToDelete = new List<string>();
					string[] tempFolders = System.IO.Directory.GetDirectories("C:\\Windows\\Microsoft.NET\\Framework\\v4.0.30319\\Temporary ASP.NET Files\\root\\");
					foreach (string folder in tempFolders)
					{
						// Check for whether this folder is associated with our web server app
						string[] files = System.IO.Directory.GetFiles(folder, "unmanaged.dll", System.IO.SearchOption.AllDirectories);
						// A temporary folder counts as belonging to the site when a file named
						// unmanaged.dll exists anywhere beneath it.
						if (files != null && files.Length > 0)
						{
							foldersToDelete.Add(folder);
						}
					}

					// Delete all folders related to our site
					foreach (string folder in foldersToDelete)
					{
						try
						{
							// Each folder is deleted separately, so one locked folder does not
							// stop the rest.
							System.IO.Directory.Delete(folder, true);
						} catch (Exception)
						{
						}
					}
				} catch (Exception ex)
				{
					Logger.Error("Unable to reset the web cache: " + ex.Message);
				}
				
				return;
			}

			// Transcodes a fixed input file, then blocks the main thread for 1,000,000 ms before
			// returning.
			if (args.Length == 1 && args[0] == "TEST")
			{
				string testMsg = "";
				string infile = "D:\\Temp\\another.ts";
				Native.Transcoder transcoder = new Native.Transcoder();
				transcoder.Transcode(System.IntPtr.Zero, infile, "d:\\temp\\temp.ts", 0, 320, 240, 2000, ref testMsg);
				System.Threading.Thread.Sleep(1000000);
				return;
			}

            if (args.Length == 1)
            {
                if (args[0].ToUpper() == "INSTALL" || args[0].ToUpper() == "UNINSTALL")
                {
                    // For repairs, we need to effectively uninstall the service
                    try
                    {
                       ServiceController []controllers = ServiceController.GetServices();
                       bool exists = false;

                       // Scans installed services by name to decide which actions apply. An
                       // existing service is removed only for UNINSTALL, and registration happens
                       // only when none exists. So INSTALL over an existing service skips
                       // registration but still runs the cache, firewall and start steps below.
                       foreach (ServiceController controller in controllers)
                       {
                          if (controller.ServiceName == "IXDELIA Recording Service")
                          {
                             exists = true;
                             break;
                          }
                       }
                       
                       if (exists && args[0].ToUpper() == "UNINSTALL")
                       {
                          using (TransactedInstaller transactedInstaller = new TransactedInstaller())
                          using (Installer installer = CreateInstaller())
                          {
                            string logPath = Path.GetTempPath(); // Used to be C:\\windows\temp but that resulted in UAC popups of doom
                            if (!logPath.EndsWith("\\")) logPath += "\\";

                            transactedInstaller.Installers.Add(installer);
                            string path = String.Format("/assemblypath={0}",
                                                        System.Reflection.Assembly.GetExecutingAssembly().Location);
                            // The installer log goes to the user's temp folder, and /assemblypath
                            // tells the installer which executable the service entry should run.
                            InstallContext installContext = new InstallContext(logPath + "install.log", new string[] { path });
                            transactedInstaller.Context = installContext;
                            transactedInstaller.Uninstall(null);
                            transactedInstaller.Installers.Remove(installer);
                          }
                       }

                       // See if the service is already installed
                       if (!exists)
                       {
                          using (TransactedInstaller transactedInstaller = new TransactedInstaller())
                          using (Installer installer = CreateInstaller())
                          {
                            string logPath = Path.GetTempPath(); // Used to be C:\\windows\temp but that resulted in UAC popups of doom
                            if (!logPath.EndsWith("\\")) logPath += "\\";

                            transactedInstaller.Installers.Add(installer);
                            string path = String.Format("/assemblypath={0}",
                                                        System.Reflection.Assembly.GetExecutingAssembly().Location);
                            InstallContext installContext = new InstallContext(logPath + "install.log", new string[] { path });
                             transactedInstaller.Context = installContext;

                            if (args[0].ToUpper() == "INSTALL")
                            {
                               Hashtable savedState = new Hashtable();
                                try
                                {
                                    // A failed install is rolled back and rethrown; the outer
                                    // catch logs it, so the command returns without output.
                                    transactedInstaller.Install(savedState);
                                }
                                catch (Exception)
                                {
                                    transactedInstaller.Uninstall(null);
                                    throw;
                                }

								// Set service to run interactive with desktop
								// This option is not exposed through the .NET API, so we need to dig
								// into the registry for it
                                RegistryKey regKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\IXDELIA Recording Service", true);
                                if (regKey != null)
                                {
                                    if (regKey.GetValue("Type") != null)
                                    {
                                        // OR-ing in the flag keeps the type bits the installer
                                        // already wrote; if the key or the Type value is missing,
                                        // the step is skipped.
                                        regKey.SetValue("Type", (int)regKey.GetValue("Type") | 0x100);
                                    }
                                    regKey.Close();
                                }
                            }
                            else
                            {
                               transactedInstaller.Uninstall(null);
                            }

                            transactedInstaller.Installers.Remove(installer);
                          }
                       }

						// Runs whenever INSTALL was given, including when the service already
						// existed. Each of the three blocks below catches its own failures, so one
						// does not skip the next.
						if (args[0].ToUpper() == "INSTALL")
						{
							// Delete webcache to ensure next time the server loads it refreshes
							try
							{
								string path = "c:\\Users\\Public\\IXDELIA\\web\\App_Code\\Classes\\VerifyInernalNetworkJSON.cs";
								if (File.Exists(path))
								{
									File.Delete(path);
								}

								// Also any temporary IIS file paths
								List<string> foldersToDelete = new List<string>();
								string[] tempFolders = System.IO.Directory.GetDirectories("C:\\Windows\\Microsoft.NET\\Framework\\v4.0.30319\\Temporary ASP.NET Files\\root\\");
								foreach (string folder in tempFolders)
								{
									// Check for whether this folder is associated with our web server app
									string[] files = System.IO.Directory.GetFiles(folder, "unmanaged.dll", System.IO.SearchOption.AllDirectories);
									if (files != null && files.Length > 0)
									{
										foldersToDelete.Add(folder);
									}
								}

								// Delete all folders related to our site
								foreach (string folder in foldersToDelete)
								{
									try
									{
										System.IO.Directory.Delete(folder, true);
									} catch (Exception)
									{
									}
								}
							} catch (Exception) {
							}

							// Add firewall exceptions
							try
							{
								AddFirewallRule("landaria.exe", "LandaRia");
								AddFirewallRule("nrecord.exe", "NRecord");
								AddFirewallRule("ndigitalhost.exe", "NDigitalHost");
								AddFirewallRule("ncablecardhost.exe", "NCableCardHost");
							}
							catch (Exception ex)
							{
								Logger.Error("Unexpected error creating firewall exceptions: " + ex.ToString());
							}

							// Now attempt to start service
							try
							{
								// Starts the service only if it is not already running, then waits
								// one second; start errors are ignored.
								ServiceController controller = new ServiceController("IXDELIA Recording Service");
								if (controller.Status != ServiceControllerStatus.Running)
								{
									controller.Start();
									System.Threading.Thread.Sleep(1000);
								}
							}
							catch (Exception)
							{
							}
						}
                    }
                    catch (Exception ex)
                    {
                        // Any error from the install or uninstall path ends here and is logged
                        // with the lowercased command. Main then returns without entering service
                        // mode.
                        Logger.Error("Unable to " + args[0].ToLower() + " the service: " + ex.Message);
                    }
                    return;
                }
            }

            // Otherwise load service
            ServiceBase[] ServicesToRun;
            // With no recognised command, the process is treated as launched by the service
            // control manager, and ServiceBase.Run blocks until the service stops.
            ServicesToRun = new ServiceBase[] 
			{ 
				new RecordingService()
			};
			
			ServiceBase.Run(ServicesToRun);
        }
    }
}
