/*
 * Drives a networked cable tuner through its UPnP DRI services and an RTSP session, and feeds the
 * resulting RTP stream into a native capture graph that writes to one or more targets. Each public
 * operation either runs locally or, when a live host process and a remoting proxy exist for this
 * capture source, is forwarded over .NET IPC to the host process, whose server side StartHost
 * registers. Starting the first stream prepares a UPnP connection, tunes through either the Tuner
 * and Mux services or the CAS service, reads the stream URI from AVTransport, sends DESCRIBE,
 * SETUP and PLAY, and builds and runs the native graph. Later streams on the same tuning reuse
 * that graph. Stopping the last handle tears everything down in reverse and clears currentTuning
 * so the next start begins from scratch. LoadConfiguration sets the capture source OID, which
 * names the IPC port, keys the shared host-process map and picks the RTP port.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data.Common;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Security;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using NorveRix;
using ManagedUPnP;

namespace TalneNia
{
	/// <summary>
	/// Wraps native HD HomeRun recorder access
	/// </summary>
	public class DRIRecorder : IRecorder, IRecorderRollOver, IMultiRecord
	{
		#region Variables

		/// <summary>
		/// Stored in DRI_RECORDER by SaveConfiguration, passed to the native BuildGraph call and to
		/// the host process command line, and used as the fallback resource name.
		/// </summary>
		private string deviceIdentifier = "";

		//Table settings
		private int oid;

		//Device settings
		private string deviceFilter;
		/// <summary>
		/// Appended to the resource identifier returned by GetResourceIdentifier and to the
		/// identifier attribute in GetStatus.
		/// </summary>
		private int deviceInstance;
		/// <summary>
		/// Compared with "ATSC" in DetermineMappingsForEPG to limit EPG mappings to the current
		/// locator.
		/// </summary>
		private string deviceStandard;
		/// <summary>
		/// Cached by the first GetResourceIdentifier call and not recomputed afterwards, even if
		/// deviceFilter changes.
		/// </summary>
		private string resourceName;
		private bool keepDevice;

		//Tuning setup
		private string currentTuning;

		//ChannelMapping
		private ChannelMapping currentMapping;

		//Used for mapping incoming epg to callsigns
		private Dictionary<string, int> epgMappings;

		//Used during RTSP session
		Socket sender;
		/// <summary>
		/// Stream URI returned by AVTransport.GetMediaInfo; reused as the request URI for DESCRIBE,
		/// SETUP, PLAY and TEARDOWN.
		/// </summary>
		private string currentURI;

		//Connection objects
		private int handle;
		/// <summary>
		/// Filled by PrepareForConnection when no graph exists, and handed back through
		/// ConnectionComplete when the last stream stops.
		/// </summary>
		private int connectionID;
		/// <summary>
		/// Instance id from PrepareForConnection, used for GetMediaInfo and for AVTransport.Stop.
		/// </summary>
		private int avTransportID;
		/// <summary>
		/// RTSP CSeq counter, reset to 2 whenever a new socket is connected and incremented before
		/// each later request.
		/// </summary>
		private int rtspSequence = 2;
		/// <summary>
		/// Parsed from the Session header of the SETUP reply and echoed in PLAY and TEARDOWN.
		/// </summary>
		private int sessionNumber;

		//Maintain our current streams
		private List<int> activeStreams = new List<int>();
		/// <summary>
		/// Maps each live native stream handle to its target string; kept in step with
		/// activeStreams so IsActiveHandle and GetStatus can work from it alone.
		/// </summary>
		private Dictionary<int, string> activeStreamTargets = new Dictionary<int, string>();
		private List<int> inactiveStreams = new List<int>();

		// track the native DRI services we discover
		private List<Service> driServices = new List<Service>();

		//Some observers to draw hardware statisitics from
		private Native.HDHomeRunCapture recorder = null;

		//Manage remote hosts
		private static bool useOutOfProcessHost = false;
		/// <summary>
		/// Shared by all instances and guarded by locking on itself, so two recorders for the same
		/// capture source find and reuse a single host process.
		/// </summary>
		private static Dictionary<int, Process> remoteProcessByCaptureOID = new Dictionary<int, Process>();

		/// <summary>
		/// Host process for this capture source; when it is null or has exited, the method
		/// refreshes it from the shared map first.
		/// </summary>
		private Process remoteProcess;
		/// <summary>
		/// Server channel set only by StartHost; StopHost unregisters it.
		/// </summary>
		private IpcServerChannel isc;

		private IpcClientChannel ipcClientChannel;
		/// <summary>
		/// Remoting proxy; a non-null proxy together with a live remoteProcess is the condition
		/// every forwarding method checks before running locally.
		/// </summary>
		private IRecorder remote;
		private Visible.IEPGDataSource remoteEPG;
		private bool isHost;

		//Allocate our ports sequentially above a starting point
		private static int nextPort = 0;
		/// <summary>
		/// Static and shared across instances; the failure paths in StartStream set the entry for
		/// allocatedPort to false while holding its monitor.
		/// </summary>
		private static System.Collections.Generic.Dictionary<int, bool> portSet = new Dictionary<int, bool>();
		/// <summary>
		/// Set in StartStream to 17000 plus ten times the capture source OID, giving each source
		/// its own RTP port pair.
		/// </summary>
		private int allocatedPort = 0;

		#endregion

		#region Constructor

		public DRIRecorder()
		{
		}

		#endregion

		#region Device specific capture functionality

		/// <summary>
		/// NCableCard
		/// </summary>
		public string DeviceIdentifier
		{
			get { return deviceIdentifier; }
			set { deviceIdentifier = value; }
		}

		public int CaptureSourceOID
		{
			get { return oid; }
		}

		/// <summary>
		/// WDM device name, if capture/tuning functions are supplied by a WDM device, blank otherwise
		/// </summary>
		public string DeviceFilter
		{
			get { return deviceFilter; }
			set { deviceFilter = value; }
		}

		/// <summary>
		/// WDM device instance to use
		/// </summary>
		public int DeviceInstance
		{
			get { return deviceInstance; }
			set { deviceInstance = value; }
		}

		/// <summary>
		/// ATSC, Cable, DVB
		/// </summary>
		public string DeviceStandard
		{
			get { return deviceStandard; }
			set { deviceStandard = value; }
		}

		#endregion
		#region DRI device handles

		/// <summary>
		/// Services are searched in insertion order and the first match wins, so adding two
		/// services of the same kind leaves the later one unused.
		/// </summary>
		public void AddDRIService(Service service)
		{
			driServices.Add(service);
			Logger.Debug("Now has "+driServices.Count+" DRI services");
		}

		public List<Service> GetDRIServices()
		{
			return driServices;
		}

		public void EnableEPGBasedTimeshift(int handle)
		{
			if (recorder != null)
				recorder.EnableEPGBasedTimeshift(handle);
		}

		/// <summary>
		/// Sets a static flag, so it switches StartStream and Shutdown to the host-process path for
		/// every instance at once.
		/// </summary>
		public static void UseOutOfProcessHost()
		{
			useOutOfProcessHost=true;
		}

		/// <summary>
		/// Matches by substring of the service's ToString text and wraps the first hit; returns
		/// null when nothing matches, and the other service lookups below follow the same pattern.
		/// </summary>
		public TalneNia.Net.ConnectionManager1 GetDRIServiceConnectionManager()
		{
			Logger.Debug("GetDRIServiceConnectionManager about to check through "+driServices.Count+" DRI services");
			foreach (Service service in driServices)
			{
				Logger.Debug(" - "+service.ToString());
				if( service.ToString().Contains("schemas-upnp-org:service:ConnectionManager") )
					return new TalneNia.Net.ConnectionManager1(service);
			}
			Logger.Debug("Doesn't have DRI interface: ConnectionManager1");
			return null;
		}

		/// <summary>
		/// StartStream calls this and the Tuner, Mux and AVTransport lookups without a null check,
		/// so a missing service raises an exception that its outer catch turns into a returned
		/// handle of 0.
		/// </summary>
		public TalneNia.Net.CAS1 GetDRIServiceCAS()
		{
			foreach (Service service in driServices)
			{
				if( service.ToString().Contains("opencable-com:service:CAS") )
					return new TalneNia.Net.CAS1(service);
			}
			Logger.Debug("Doesn't have DRI interface: CAS");
			return null;
		}

		public TalneNia.Net.Tuner1 GetDRIServiceTuner()
		{
			foreach (Service service in driServices)
			{
				if( service.ToString().Contains("opencable-com:service:Tuner") )
					return new TalneNia.Net.Tuner1(service);
			}
			Logger.Debug("Doesn't have DRI interface: Tuner");
			return null;
		}

		public TalneNia.Net.Mux1 GetDRIServiceMux()
		{
			foreach (Service service in driServices)
			{
				if( service.ToString().Contains("opencable-com:service:Mux") )
					return new TalneNia.Net.Mux1(service);
			}
			Logger.Debug("Doesn't have DRI interface: Mux");
			return null;
		}

		public TalneNia.Net.AVTransport1 GetDRIServiceAVTransport()
		{
			foreach (Service service in driServices)
			{
				if( service.ToString().Contains("schemas-upnp-org:service:AVTransport") )
					return new TalneNia.Net.AVTransport1(service);
			}
			Logger.Debug("Doesn't have DRI interface: AVTransport");
			return null;
		}

		public TalneNia.Net.FDC1 GetDRIServiceFDC()
		{
			foreach (Service service in driServices)
			{
				if( service.ToString().Contains("opencable-com:service:FDC") )
					return new TalneNia.Net.FDC1(service);
			}
			Logger.Debug("Doesn't have DRI interface: FDC");
			return null;
		}

		#endregion

		/// <summary>
		/// Registers the server end of the IPC link under "DRIHost-" plus the OID, the same port
		/// name EnsureRemoteHostRunning connects to; failures are logged and not rethrown.
		/// </summary>
		public void StartHost(Type type, string typeName, Type type2, string typeName2)
		{
			Logger.Info("DRIRecorder.StartHost()");
			isHost = true;
			Logger.Info("Starting remoting service");
			try
			{
				string portName = "DRIHost-"+CaptureSourceOID;

				Hashtable properties = new Hashtable();
				properties.Add("portName", portName);
				properties.Add("exclusiveAddressUse", false);

				// Passing false for exclusiveAddressUse lets other processes open the named pipe
				// behind this IPC port.
				isc = new IpcServerChannel(properties, null);
				ChannelServices.RegisterChannel(isc, false);

				// Both types are registered as singletons, so every client call reaches one shared
				// object; the client looks them up as RecorderRemote and RecorderRemoteEPG, so
				// typeName and typeName2 must match those names.
				RemotingConfiguration.RegisterWellKnownServiceType(type, typeName, WellKnownObjectMode.Singleton);
				RemotingConfiguration.RegisterWellKnownServiceType(type2, typeName2, WellKnownObjectMode.Singleton);
			}
			catch(Exception e)
			{
				Logger.Error("Error listing for recording service interface: "+e.ToString());
			}
		}

		public void StopHost()
		{
			Logger.Info("DRIRecorder.StopHost()");
			ChannelServices.UnregisterChannel(isc);
		}

		/// <summary>
		/// Computes the name only once: it defaults to deviceIdentifier and is replaced by the
		/// resource attribute of a matching DeviceRules.xml filter entry; any load or lookup error
		/// keeps the default.
		/// </summary>
		public string GetResourceIdentifier()
		{
			if(resourceName == null)
			{
				resourceName = deviceIdentifier;

				try
				{
					XmlDocument doc = new XmlDocument();
					string pathName = SettingsHelper.GetInstance().GetDataDirectory()+ "DeviceRules.xml";
					doc.Load(pathName);

					// Selects the Filter element whose name attribute equals deviceFilter exactly;
					// with no match the node is null and the default stays.
					XmlNode n = doc.SelectSingleNode("/Rules/SharedNames/Filter[@name=\""+deviceFilter+"\"]");
					if(n != null)
					{
						resourceName = n.Attributes["resource"].InnerText;
					}
				}
				catch(Exception) {}
			}

			// With deviceIdentifier "ABC", no rule match and deviceInstance 0, this returns
			// "RESOURCE:ABC:0".
			return "RESOURCE:"+resourceName+":"+deviceInstance;
		}

		/// <summary>
		/// Load the specifics for this capture source
		/// </summary>
		/// <param name="captureSourceOID"></param>
		public void LoadConfiguration(int captureSourceOID)
		{
			// keepDevice is reset on every load; deviceIdentifier changes only if a row exists,
			// otherwise it keeps its previous value.
			oid = captureSourceOID;
			keepDevice = false;

			DatabaseHelper dbh = DatabaseHelper.GetInstance();
			DbConnection conn = dbh.GetConnection();
			DbCommand cmnd = dbh.CreateCommand(conn, "select * from DRI_RECORDER where capture_source_oid="+captureSourceOID);
			DbDataReader reader = cmnd.ExecuteReader();
			if(reader.Read())
			{
				deviceIdentifier = reader.GetString(reader.GetOrdinal("device_identifier"));
			}
			reader.Close();
			dbh.FreeConnection(conn);
		}

		/// <summary>
		/// Uses update-then-insert: the parameterised update runs first, and the insert runs only
		/// when it touched no row. A null identifier is stored as an empty string.
		/// </summary>
		public void SaveConfiguration(DbConnection connection, int captureSourceOID)
		{
			DatabaseHelper dbh = DatabaseHelper.GetInstance();

			oid = captureSourceOID;
			DbCommand updateCmnd = dbh.CreateCommand(connection, "update DRI_RECORDER set device_identifier=@device_identifier where capture_source_oid="+oid);
			updateCmnd.Parameters.Add(dbh.GetDatabaseParameter("@device_identifier", System.Data.DbType.String));
			updateCmnd.Parameters[0].Value = DeviceIdentifier ?? "";
			if(updateCmnd.ExecuteNonQuery() == 0)
			{
				//Create from scratch
				// Single quotes are doubled so the identifier can be embedded in the SQL literal.
				// A row is inserted only when none exists yet for this capture source.
				DbCommand cmnd = dbh.CreateCommand(connection, "insert into DRI_RECORDER (capture_source_oid, device_identifier) values ("+oid+", '"+(DeviceIdentifier ?? "").Replace("'", "''")+"')");
				cmnd.ExecuteNonQuery();
			}
		}

		public static List<IRecorder> GetPresentDevices()
		{
			List<IRecorder> ret = new List<IRecorder>();
			return ret;
		}

		/// <summary>
		/// A live host process with a proxy answers for it; otherwise a handle counts as active
		/// only while it is a key of activeStreamTargets.
		/// </summary>
		public bool IsActiveHandle(int handle)
		{
			if(remote != null && remoteProcess != null && !remoteProcess.HasExited)
			{
				return remote.IsActiveHandle(handle);
			}

			if(activeStreamTargets.ContainsKey(handle))
				return true;
			return false;
		}

		/// <summary>
		/// Returns 0 on failure. A null mapping, or a locator conflict reported by
		/// IsLiveTVPossibleNow, also gives 0, with an empty reason in the log.
		/// </summary>
		public int SwitchStream(Channel channel, ChannelMapping channelMapping, int ignoreHandle, string target)
		{
			if(remote != null && remoteProcess != null && !remoteProcess.HasExited)
			{
				return remote.SwitchStream(channel, channelMapping, ignoreHandle, target);
			}

			int handle = 0;
			string reason = "";
			if(channelMapping != null && IsLiveTVPossibleNow(channel, ignoreHandle))
			{
				handle = StartStream(channelMapping, target, out reason);
			}

			if(handle == 0)
			{
				Logger.Error("Unable to SwitchStream. Reason: "+reason);
			}

			return handle;
		}

		/// <summary>
		/// Refreshes remoteProcess from the shared map first, so a host started by another instance
		/// for this OID is used once a proxy exists.
		/// </summary>
		public bool IsLiveTVPossibleNow(Channel channel, int ignoreHandle)
		{
			if(remoteProcess == null || remoteProcess.HasExited)
			{
				lock(remoteProcessByCaptureOID)
				{
					if(remoteProcessByCaptureOID.ContainsKey(CaptureSourceOID))
						remoteProcess = remoteProcessByCaptureOID[CaptureSourceOID];
				}
			}

			if(remote != null && remoteProcess != null && !remoteProcess.HasExited)
			{
				return remote.IsLiveTVPossibleNow(channel, ignoreHandle);
			}

			bool mayWork = true;
			// With no active streams any channel may be tuned. Otherwise, as soon as one active
			// handle other than ignoreHandle exists, the requested channel's locator must equal
			// the current mapping's locator, because one tuner serves all streams.
			if(recorder != null && activeStreams.Count > 0)
			{
				foreach(int t in activeStreamTargets.Keys)
				{
					if(t != ignoreHandle)
					{
						ChannelMapping cm = channel.GetChannelMapping(CaptureSourceOID);
						if(cm.Locator != currentMapping.Locator)
						{
							mayWork = false;
							break;
						}
					}
				}
			}
			return mayWork;
		}

		/// <summary>
		/// Allowed only if every overlapping recording maps to the same locator as the required one
		/// on this capture source; an empty overlap list gives true.
		/// </summary>
		public bool IsMultiRecordPossible(ScheduledRecording requiredRecording, List<ScheduledRecording> overlappingRecordings)
		{
			Logger.Debug("Checking if multi-record possible...");
			bool ok = true;
			ChannelMapping requiredMapping = Channel.LoadByOID(requiredRecording.ChannelOID).GetChannelMapping(CaptureSourceOID);
			foreach(ScheduledRecording sr in overlappingRecordings)
			{
				ChannelMapping mapping = Channel.LoadByOID(sr.ChannelOID).GetChannelMapping(CaptureSourceOID);
				if(requiredMapping.Locator != mapping.Locator)
					ok = false;
			}
			return ok;
		}
		/// <summary>
		/// Makes sure a host process and a proxy exist for this capture source, starting the host
		/// if none is alive in the shared map, and only then creates the proxies.
		/// </summary>
		public void EnsureRemoteHostRunning()
		{
			if(remoteProcess == null || remoteProcess.HasExited)
			{
				lock(remoteProcessByCaptureOID)
				{
					if(remoteProcessByCaptureOID.ContainsKey(CaptureSourceOID))
						remoteProcess = remoteProcessByCaptureOID[CaptureSourceOID];
				}
			}
			if(remoteProcess == null || remoteProcess.HasExited)
			{
				Logger.Debug("Starting dri host ("+CaptureSourceOID+", \""+deviceIdentifier+"\")");
				string exeName = SettingsHelper.GetInstance().GetInstallDirectory() + "NCableCardHost.exe";
				// For OID 3 and identifier ABC the arguments are: 3 "ABC". Embedded double quotes
				// are escaped with a backslash.
				string cmdline = (""+CaptureSourceOID)+" \""+(deviceIdentifier ?? "").Replace("\"", "\\\"")+"\"";
				ProcessStartInfo psi = new ProcessStartInfo(exeName, cmdline);
				psi.WindowStyle = ProcessWindowStyle.Minimized;
				psi.CreateNoWindow = true;
				remoteProcess = Process.Start(psi);
				if(SettingsHelper.GetInstance().GetSetting("/Settings/Recording/UseHigherPriority", false))
				{
					Logger.Debug("Boosting priority of digital host");
					// The setting is compared case-insensitively: "realtime" selects RealTime,
					// "high" selects High, and any other value selects AboveNormal.
					if(SettingsHelper.GetInstance().GetSetting("/Settings/Recording/HigherPriorityLevel", "AboveNormal").ToLower() == "realtime")
					{
						remoteProcess.PriorityClass = ProcessPriorityClass.RealTime;
					}
					else if(SettingsHelper.GetInstance().GetSetting("/Settings/Recording/HigherPriorityLevel", "AboveNormal").ToLower() == "high")
					{
						remoteProcess.PriorityClass = ProcessPriorityClass.High;
					}
					else
					{
						remoteProcess.PriorityClass = ProcessPriorityClass.AboveNormal;
					}
				}
				// The process is published before WaitForInputIdle, so other instances can find it
				// while it is still starting up.
				lock(remoteProcessByCaptureOID)
				{
					remoteProcessByCaptureOID[CaptureSourceOID] = remoteProcess;
				}
				// Blocks until the host's message loop is idle, which gives it time to register
				// its IPC server channel before the proxy is used.
				remoteProcess.WaitForInputIdle();
			}

			if(remote == null)
			{
				try
				{
					Logger.Debug("Allocating IPC channel");
					// Registering a client channel a second time in the same process raises an
					// exception, which is ignored so the proxy lookup still goes ahead.
					try
					{
						ipcClientChannel = new IpcClientChannel();
						Logger.Debug("Registering channel");
						ChannelServices.RegisterChannel(ipcClientChannel, true);
					}
					catch(Exception) {}
					string portName = "DRIHost-"+CaptureSourceOID;
					string getURL = "ipc://"+portName+"/RecorderRemote";
					Logger.Debug("About to get: "+getURL);
					// GetObject only builds a proxy without contacting the host, so connection
					// errors appear on the first call through remote, as StartStream handles.
					remote = (IRecorder)Activator.GetObject(typeof(IRecorder), getURL);
					string getURL2 = "ipc://"+portName+"/RecorderRemoteEPG";
					remoteEPG = (Visible.IEPGDataSource)Activator.GetObject(typeof(Visible.IEPGDataSource), getURL2);
					Logger.Debug("Got: "+getURL);
				}
				catch(Exception e)
				{
					Logger.Error(e.ToString());
				}
			}
		}

		/// <summary>
		/// Returns a native stream handle above 0 on success and 0 on failure, with reason set. The
		/// result is also stored in the handle field, and StopStream resets that field to 0.
		/// </summary>
		public int StartStream(ChannelMapping channelMapping, string target, out string reason)
		{
			// The first remote failure is logged and retried once after 2 seconds. If the retry
			// also throws, execution falls through to the local in-process path below.
			if(useOutOfProcessHost)
			{
				EnsureRemoteHostRunning();
				try
				{
					Logger.Debug("Asking NCableCardHost to start: "+target);
					return remote.StartStream(channelMapping, target, out reason);
				}
				catch(Exception er)
				{
					Logger.Error("FirstChance failure on IPC (will retry): "+er.ToString());

					Logger.Debug("Waiting 2s before retry");
					System.Threading.Thread.Sleep(2000);
				}
				try
				{
					handle = remote.StartStream(channelMapping, target, out reason);
					Logger.Debug("Second chance IPC call executed without problem");
					return handle;
				}
				catch(Exception e)
				{
					Logger.Error(e.ToString());
				}
			}
			// reason is cleared here and set again only by a failure path, so it stays null on
			// success.
			Logger.Info("DRIRecorder.StartStream("+target+")");
			reason = null;

			try
			{
				if(channelMapping == null || channelMapping.tuning == null || channelMapping.tuning == "")
				{
					reason = "Invalid channel mapping supplied";
					return 0;
				}

				// A connection is prepared only when no graph exists yet. An error is logged and
				// the method continues with the previous connectionID and avTransportID values.
				if(recorder == null)
				{
					try
					{
						int prepFrequency = 0;

						// connection preparation
						Logger.Debug("DRI: Preparing connection");
						TalneNia.Net.ConnectionManager1 connMan = GetDRIServiceConnectionManager();
						connMan.PrepareForConnection("", "", -1, TalneNia.Net.ConnectionManager1.AARGTYPEDirectionEnum.Output,
														out connectionID, out avTransportID, out prepFrequency);
						Logger.Debug("DRI: connection allocated avTransportID:"+avTransportID);
					}
					catch(Exception e)
					{
						Logger.Error("DRI: error preparing:\n"+e.ToString());
						System.Threading.Thread.Sleep(100);
					}
				}

				// Retuning happens only when the tuning XML differs from the last applied one;
				// failure paths and teardown set currentTuning to null to force it.
				if(currentTuning != channelMapping.tuning)
				{
					if(recorder != null)
					{
						// The running graph, if any, gets RewritePAT(-1, 0) before the new tuning
						// is applied; the PAT is rewritten again with the Mux program number once
						// the PID list is ready.
						recorder.RewritePAT(-1, 0);
					}
					XmlDocument doc = new XmlDocument();
					doc.LoadXml(channelMapping.tuning);
					// /tuning/locator/chan is read for both branches, so a tuning document without
					// it throws and the outer catch returns 0.
					uint chan = uint.Parse(doc.SelectSingleNode("/tuning/locator/chan").InnerText);

					// The presence of a frequency node selects QAM tuning through Tuner and Mux
					// using frequency and service_id; without it the channel number goes to
					// CAS.SetChannel.
					if(doc.SelectSingleNode("/tuning/locator/frequency") != null)
					{
						// qam tuning
						uint frequency = uint.Parse(doc.SelectSingleNode("/tuning/locator/frequency").InnerText);
						ushort programNumber = ushort.Parse(doc.SelectSingleNode("/tuning/service_id").InnerText);
						Logger.Debug("DRI: About to QAM tuning: "+frequency+" . "+programNumber);


						TalneNia.Net.Tuner1 tuner = GetDRIServiceTuner();
						uint outFrequency = 0;
						TalneNia.Net.Tuner1.ModulationEnum modulation = TalneNia.Net.Tuner1.ModulationEnum._Unknown;
						bool pcrLock = false;
						// The frequency, modulation and lock values reported by the tuner are only
						// logged and not checked.
						tuner.SetTunerParameters(frequency, "ALL", out outFrequency, out modulation, out pcrLock);
						Logger.Debug("DRI: outFrequency="+outFrequency);
						Logger.Debug("DRI: modulation="+modulation.ToString());
						Logger.Debug("DRI: pcrLock="+pcrLock);

						TalneNia.Net.Mux1 mux = GetDRIServiceMux();
						mux.SetProgram(programNumber);
					}
					else
					{
						//cable tuning
						Logger.Debug("DRI: About to tune channel: "+chan);
						TalneNia.Net.CAS1 cas = GetDRIServiceCAS();
						// A false result from SetChannel is logged and tuning continues
						// regardless.
						if (!cas.SetChannel(chan, 0, TalneNia.Net.CAS1.CaptureModeEnum.Live))
						{
							Logger.Debug("DRI: CAS.SetChannel() failed");
						}
						else
						{
							Logger.Debug("DRI: CAS.SetChannel() got PCRLock");
						}
					}

					// Recorded before the transport and RTSP steps, so every failure path below
					// has to clear it again to force a retune next time.
					currentTuning = channelMapping.tuning;

					TalneNia.Net.AVTransport1 avTransport = GetDRIServiceAVTransport();

					// A new graph needs the full RTSP handshake; an existing graph only waits for
					// the Mux to report the new program.
					if(recorder == null)
					{// Occurs before the call to Play
						Logger.Debug("DRI: not yet constructed");


						uint instanceID=0;
						string currentTransportActions=string.Empty;
						currentURI = string.Empty;
						string metaData=string.Empty;
						string transportStatus=string.Empty;
						string transportPlaySpeed=string.Empty;
						TalneNia.Net.AVTransport1.PlaybackStorageMediumEnum recordMediumWriteStatus = TalneNia.Net.AVTransport1.PlaybackStorageMediumEnum.CD_DA;
						TalneNia.Net.AVTransport1.RecordStorageMediumEnum recordStorageMedium = TalneNia.Net.AVTransport1.RecordStorageMediumEnum.CD_DA;
						TalneNia.Net.AVTransport1.RecordMediumWriteStatusEnum possibleRecordStorageMedium = TalneNia.Net.AVTransport1.RecordMediumWriteStatusEnum._Unknown;

						// now to the AVTransport to connect the tuner to the Mux
						avTransport.GetMediaInfo((uint)avTransportID, out instanceID, out currentTransportActions, out currentURI, out metaData, out transportStatus, out transportPlaySpeed, out recordMediumWriteStatus, out recordStorageMedium, out possibleRecordStorageMedium);

						// currentURI must parse as an absolute URI with host and port; otherwise
						// the Uri constructor throws and the RTSP catch below cleans up.
						Logger.Debug("Stream URI: "+currentURI);

						// For capture source OID 3 this gives 17030, so SETUP requests client
						// ports 17030-17031.
						allocatedPort = 17000 + CaptureSourceOID*10;

						byte[] readData = new byte[1024];

						try
						{
							Uri uri = new Uri(currentURI);
							// An existing socket is reused without reconnecting, and rtspSequence
							// carries on from where it was.
							if(sender == null)
							{
								IPHostEntry ipHostInfo = Dns.Resolve(uri.Host);
								IPAddress ipAddress = ipHostInfo.AddressList[0];
								IPEndPoint remoteEP = new IPEndPoint(ipAddress, uri.Port);

								sender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
								sender.Connect(remoteEP);
								rtspSequence = 2;
							}
							try
							{
								Logger.Debug("Socket connected to: "+sender.RemoteEndPoint.ToString());

								//We need to setup the stream details (DESCRIBE)
								string command = "DESCRIBE "+currentURI+" RTSP/1.0\r\n";
								// On a fresh socket DESCRIBE goes out with CSeq 2, then SETUP with
								// 3, PLAY with 4 and TEARDOWN with 5.
								command +="CSeq: "+rtspSequence+"\r\n";
								command +="User-Agent: Next/3.x\r\n";
								command +="Accept: application/sdp\r\n";
								command +="\r\n";

								Logger.Debug("Sending: \r\n"+command);
								
								byte [] msg = Encoding.ASCII.GetBytes(command);
                                
								sender.Send(msg);

								// Each reply is read with a single Receive of at most 1024 bytes;
								// anything beyond that stays in the socket buffer.
								int bytesRec = sender.Receive(readData);
								string describeResponse = Encoding.ASCII.GetString(readData, 0, bytesRec);
								Logger.Debug("DESCRIBE got: "+describeResponse);

								//A content stream may be included, try and get it
								if(sender.Available > 0)
								{
									// Only data already buffered when Available is checked is read
									// here; the SDP body is logged and not parsed.
									bytesRec = sender.Receive(readData);
									describeResponse = Encoding.ASCII.GetString(readData, 0, bytesRec);
									Logger.Debug("SDP: \r\n"+describeResponse);
								}
								bool recorderWasNewlyCreated = true;
								if(recorder == null)
								{
									recorderWasNewlyCreated = false;
									recorder = new Native.HDHomeRunCapture();
									// On build failure the graph and tuning are cleared and the
									// port entry is released before returning 0.
									if(!recorder.BuildGraph(deviceIdentifier, 0, target, ref reason))
									{
										Logger.Debug("Failed to build DRI graph: "+reason);
										recorder = null;
										currentTuning = null;
										bool entered = false;
										try
										{
											// Monitor.Enter with a ref flag lets the finally block
											// call Exit only when the lock was actually taken.
											System.Threading.Monitor.Enter(portSet, ref entered);
											portSet[allocatedPort] = false;
										}
										finally
										{
											if(entered)
											{
												System.Threading.Monitor.Exit(portSet);
											}		
										}
										return 0;
									}
									if(!recorder.Run(ref reason))
									{
										Logger.Debug("Failed to run DRI graph: "+reason);
										recorder.DestroyGraph();
										recorder = null;
										currentTuning = null;
										bool entered = false;
										try
										{
											System.Threading.Monitor.Enter(portSet, ref entered);
											portSet[allocatedPort] = false;
										}
										finally
										{
											if(entered)
											{
												System.Threading.Monitor.Exit(portSet);
											}		
										}
										return 0;
									}
								}
								// First turn off the RTP incoming stream so the native sink won't grab packets out from under the RTSP thread
								Logger.Debug("blocking incoming data");
								recorder.SetIncomingPort(0);

								// Each request increments the sequence first, so CSeq values stay
								// strictly increasing over the session.
								rtspSequence++;

								command = "SETUP "+currentURI+" RTSP/1.0\r\n";
								command +="CSeq: "+rtspSequence+"\r\n";
								command +="User-Agent: Next/3.x\r\n";
								// For allocatedPort 17030 this line reads client_port=17030-17031.
								command +="Transport: RTP/AVP;unicast;client_port="+allocatedPort+"-"+(allocatedPort+1)+"\r\n";
								command +="\r\n";

								Logger.Debug("Sending: \r\n"+command);

								msg = Encoding.ASCII.GetBytes(command);

								sender.Send(msg);

								bytesRec = sender.Receive(readData);
								describeResponse = Encoding.ASCII.GetString(readData, 0, bytesRec);
								Logger.Debug("SETUP got: "+describeResponse);

								// A reply line such as "Session: 12345678" gives sessionNumber
								// 12345678, the text after the first space.
								string[] lines = describeResponse.Split(new char[]{'\r', '\n'}, StringSplitOptions.RemoveEmptyEntries);
								foreach(string l in lines)
								{
									if(l.StartsWith("Session:"))
									{
										sessionNumber = int.Parse(l.Substring(l.IndexOf(' ')+1));
									}
								}

								// The program number read back from the Mux is given to the native
								// sink together with the port.
								int programNumber = GetDRIServiceMux().ProgramNumber;

								// Because the port is opened before PLAY is sent, the sink is
								// listening by the time the server starts delivering RTP packets.
								Logger.Debug("Listening for RTP on port: "+allocatedPort);
								//Open the port for incoming UDP RTP packets
								recorder.SetIncomingPort(allocatedPort, programNumber);

								if(recorderWasNewlyCreated)
								{
									recorder.SetTarget(target);
								}

								rtspSequence++;

								command = "PLAY "+currentURI+" RTSP/1.0\r\n";
								command +="CSeq: "+rtspSequence+"\r\n";
								command +="User-Agent: Next/3.x\r\n";
								command +="Session: "+sessionNumber+"\r\n\r\n";

								Logger.Debug("Sending: \r\n"+command);

								msg = Encoding.ASCII.GetBytes(command);

								sender.Send(msg);

								bytesRec = sender.Receive(readData);
								describeResponse = Encoding.ASCII.GetString(readData, 0, bytesRec);
								Logger.Debug("PLAY got: "+describeResponse);
							}
							catch (ArgumentNullException ane)
							{
								Logger.Error("ArgumentNullException: "+ane.ToString());
								throw;
							}
							catch (SocketException se)
							{
								Logger.Error("SocketException: "+se.ToString());
								throw;
							}
							catch (Exception ee)
							{
								Logger.Error("Unexpected exception: "+ee.ToString());
								throw;
							}
						}
						catch (Exception e)
						{
							// Any RTSP or graph error closes the socket and destroys the graph,
							// and clearing currentTuning makes the next call retune and redo the
							// whole handshake.
							Logger.Error(e.ToString());
							if(sender != null)
							{
								sender.Close();
								sender = null;
							}
							if(recorder != null)
							{
								recorder.Stop();
								recorder.DestroyGraph();
								recorder = null;
							}
							currentTuning = null;
							reason = "RTSP session failed";
							return 0;
						}

						Logger.Debug("DRI-M@1");
						TalneNia.Net.Mux1 mux = GetDRIServiceMux();
						Logger.Debug("DRI@2");
						// Polls the Mux up to 50 times, 100 ms apart (about 5 seconds plus call
						// time), and breaks on the first PID list longer than 4 characters.
						// Per-attempt errors are logged and polling continues; if no list arrives
						// the PAT is not rewritten.
						for(int i=0; i<50; i++)
						{
							try
							{
								Logger.Debug("DRI-M@2."+i+".1");
								string pidlist = mux.PIDList;//this call has locked up entirely once, even with several seconds worth of attempts
								Logger.Debug("DRI-M@2."+i+".2");
								string pgNum = mux.ProgramNumber.ToString();
								Logger.Debug("Mux reports "+pgNum+":"+pidlist);
                                
								if(pidlist.Length > 4)
								{// a length of 4 means "0xNN\0" so the Mux still doesn't have the actual pidlist
									// Rewrite the Mux ProgramNumber to the PAT
									Logger.Debug("Forcing PAT rewrite with Program Number "+pgNum+", PMT PID: "+0);
									recorder.RewritePAT(int.Parse(pgNum), 0);
									break;
								}
							}
							catch(Exception e)
							{
								Logger.Error(e.ToString());
							}
							System.Threading.Thread.Sleep(100);
						}
					}
					else
					{
						Logger.Debug("DRI: reusing. Calling Play()...");

						// The reuse path waits 200 ms and then polls the same way, but without a
						// per-attempt catch, so a Mux error ends in the outer catch with 0.
						System.Threading.Thread.Sleep(200);
						TalneNia.Net.Mux1 mux = GetDRIServiceMux();
						for(int i=0; i<50; i++)
						{
							string pidlist = mux.PIDList;
							string pgNum = mux.ProgramNumber.ToString();
							Logger.Debug("Mux reports "+pgNum+":"+pidlist);
                                
							if(pidlist.Length > 4)
							{// a length of 4 means "0xNN\0" so the Mux still doesn't have the actual pidlist
								// Rewrite the Mux ProgramNumber to the PAT
								Logger.Debug("Forcing PAT rewrite with Program Number "+pgNum+", PMT PID: "+0);
								recorder.RewritePAT(int.Parse(pgNum), 0);
								break;
							}
							System.Threading.Thread.Sleep(100);
						}
					}
				}

				// Only a positive handle is recorded in both active collections; 0 or a negative
				// value leaves them unchanged.
				handle = recorder.StartStream(target);
				Logger.Debug("StartStream() returned handle="+handle);
				if(handle > 0)
				{
					activeStreams.Add(handle);
					activeStreamTargets[handle] = target;
				}
				else
				{
					reason = "Failed to start stream";
				}

				//Cache the variables
				currentMapping = channelMapping;
			}
			catch(Exception e)
			{
				// Any uncaught error returns 0; reason keeps whatever value it had, which may be
				// null.
				Logger.Error(e.ToString());
				return 0;
			}

			return handle;
		}

		/// <summary>
		/// Returns true only for a handle found in activeStreams. When the last handle goes, the
		/// whole session is torn down in the reverse order of StartStream.
		/// </summary>
		public bool StopStream(int streamHandle)
		{
			if(remote != null && remoteProcess != null && !remoteProcess.HasExited)
			{
				bool ret = true;
				try
				{
					Logger.Debug("StopStream");
					ret = remote.StopStream(streamHandle);
					// Waits up to 500 ms for the host to exit after the remote stop; the wait
					// result is not checked.
					remoteProcess.WaitForExit(500);
				}
				catch(Exception e)
				{
					Logger.Error("Unexpected stopping remote stream: "+e.ToString());
				}
				return ret;
			}

			Logger.Info("DRIRecorder.StopStream() handle: "+streamHandle.ToString("X"));
			if(activeStreams.Contains(streamHandle))
			{
				// The native stream stops before the handle leaves both collections, so GetStatus
				// no longer lists it afterwards.
				recorder.StopStream(streamHandle);
				activeStreams.Remove(streamHandle);
				activeStreamTargets.Remove(streamHandle);
				Logger.Debug("Stream stopped. ("+activeStreams.Count+" streams remaining)");

				// Other handles share the same tuner and graph, so teardown waits until no active
				// handle remains.
				if(activeStreams.Count == 0)
				{
					Logger.Debug("Stopping graph");
					if(recorder != null)
					{
						TalneNia.Net.AVTransport1 avTransport = GetDRIServiceAVTransport();
						// Transport is stopped and the RTP port closed before TEARDOWN, so no more
						// packets reach the sink while it shuts down.
						avTransport.Stop((uint)avTransportID);

						// Turn off the incoming rtp datastream first
						recorder.SetIncomingPort(0);
						//Wait a second so that the sink can close down the directory
						System.Threading.Thread.Sleep(2000);

						if(sender != null)
						{
							//Tell RTSP we're done
							rtspSequence++;
							// TEARDOWN uses the next CSeq and the session from SETUP; the socket
							// is then shut down and dropped so the next StartStream connects
							// afresh and restarts CSeq at 2.
							string command = "TEARDOWN "+currentURI+" RTSP/1.0\r\n";
							command +="CSeq: "+rtspSequence+"\r\n";
							command +="User-Agent: Next/3.x\r\n";
							command +="Session: "+sessionNumber+"\r\n\r\n";

							Logger.Debug("Sending: \r\n"+command);
								
							byte [] msg = Encoding.ASCII.GetBytes(command);
                                
							sender.Send(msg);

							byte[] readData = new byte[1024];
							int bytesRec = sender.Receive(readData);
							string describeResponse = Encoding.ASCII.GetString(readData, 0, bytesRec);
							Logger.Debug("DESCRIBE got: "+describeResponse);

							Logger.Debug("RTSP Session closed");
                                
							sender.Shutdown(SocketShutdown.Both);
							sender.Close();
                            sender.Dispose();
							sender = null;
						}

						// The graph is destroyed before ConnectionComplete releases the UPnP
						// connection.
						recorder.Stop();
						recorder.DestroyGraph();
						recorder = null;
						TalneNia.Net.ConnectionManager1 connMan = GetDRIServiceConnectionManager();
						connMan.ConnectionComplete(connectionID);

						// Resetting these ids and currentTuning makes the next StartStream prepare
						// a new connection and retune even to the same channel.
						handle = 0;
						connectionID = 0;
						sessionNumber = 0;

						currentTuning = null;
					}
				}

				Logger.Debug("StopStream@exit");
				return true;
			}

			if(inactiveStreams.Contains(streamHandle))
			{
				// A handle found only here is removed and still gives false.
				inactiveStreams.Remove(streamHandle);
			}
			Logger.Debug("StopStream@exit");
			return false;
		}

		/// <summary>
		/// Stops each local handle through StopStream, so the last one also triggers the full
		/// teardown.
		/// </summary>
		public void StopAllStreams()
		{
			if(remote != null && remoteProcess != null && !remoteProcess.HasExited)
			{
				remote.StopAllStreams();
				return;
			}

			Logger.Info("DRIRecorder.StopAllStreams()");
			// Iterates over a copy because StopStream removes entries from activeStreams, and
			// changing a List during foreach raises an exception.
			List<int> tmp = new List<int>();
			tmp.AddRange(activeStreams);
			foreach(int handle in tmp)
			{
				StopStream(handle);
			}
		}

		public bool StreamsAreActive()
		{
			return false;
		}

		public string GetStreamMetadata()
		{
			return "";
		}

		/// <summary>
		/// Channels are read from the tuner's channel map by the scanning form.
		/// </summary>
		public IChannelScanner GetDeviceScanner()
		{
			return null;
		}

		public Form GetSettingsForm()
		{
			return new DRISettingsForm(this);
		}

		public Form GetScanningForm()
		{
			return new DRIScanningForm(this);
		}

		/// <summary>
		/// Builds one Device XML fragment listing each active handle; target text is XML-escaped,
		/// and targets starting with LIVE become LiveTV elements, others Recording.
		/// </summary>
		public string GetStatus(string deviceFriendlyName = null)
		{
			if(remote != null && remoteProcess != null && !remoteProcess.HasExited)
			{
				return remote.GetStatus(deviceFriendlyName);
			}

			string additionalAttributes = "";

			string xml = "";
			xml += "  <Device oid=\""+oid+"\" identifier=\""+deviceFilter+":"+deviceInstance+"\""+additionalAttributes+">\r\n";
			foreach(int handle in activeStreamTargets.Keys)
			{
				string target = (string)activeStreamTargets[handle];
				string tmp4 = SecurityElement.Escape(target);

				// The OID's low 15 bits go into the upper half and the handle's low 16 bits into
				// the lower half: OID 5 with handle 0x2A gives 0x5002A, printed as "5002A".
				int oidHandle = ((CaptureSourceOID & 0x7FFF) << 16) | handle & 0xFFFF;
				if(tmp4.StartsWith("LIVE"))
				{
					xml += "    <LiveTV handle=\""+oidHandle.ToString("X")+"\">"+tmp4+"</LiveTV>\r\n";
				}
				else
				{
					xml += "    <Recording handle=\""+oidHandle.ToString("X")+"\">"+tmp4+"</Recording>\r\n";
				}
			}
			
			xml += "  </Device>\r\n";

			return xml;
		}

		/// <summary>
		/// Returns null unless the current tuning contains a frequency element; otherwise lists
		/// every channel on this source whose tuning contains the same frequency text.
		/// </summary>
		public string GetMultiAvailable()
		{
			if(remote != null && remoteProcess != null && !remoteProcess.HasExited)
			{
				return remote.GetMultiAvailable();
			}

			string xml = null;
			if(currentTuning != null && currentTuning.IndexOf("<frequency>") != -1)
			{
				xml = "";
				xml += "<Available>\r\n";

				// With a tuning line "<frequency>573000</frequency>" followed by CRLF, loc becomes
				// that element and the LIKE pattern is "%<frequency>573000</frequency>%".
				string loc = currentTuning.Substring(currentTuning.IndexOf("<frequency>"));
				loc = loc.Substring(0, loc.IndexOf("\r\n"));
				List<Channel> availableChannels = Channel.LoadForTuningLike(oid, "%"+loc+"%");
				foreach(Channel c in availableChannels)
				{
					xml += "  <ChannelOID>"+c.OID+"</ChannelOID>\r\n";
				}

				xml += "</Available>\r\n";
			}

			return xml;
		}

		public bool RollTo(int handle, string filename)
		{
			return false;
		}

		/// <summary>
		/// Acts only in out-of-process mode; errors are logged at debug level and not rethrown.
		/// </summary>
		public void Shutdown()
		{

			if(useOutOfProcessHost)
			{
				try
				{
					// The process is looked up again only when the cached one is missing or has
					// exited, and Close is called only if the looked-up process is still running.
					if(remoteProcess == null || remoteProcess.HasExited)
					{
						lock(remoteProcessByCaptureOID)
						{
							if(remoteProcessByCaptureOID.ContainsKey(CaptureSourceOID))
								remoteProcess = remoteProcessByCaptureOID[CaptureSourceOID];
						}
						if(remoteProcess != null && !remoteProcess.HasExited)
						{
							remoteProcess.Close();
						}
					}
				}
				catch(Exception er)
				{
					Logger.Debug("Unexpected error in DigitalRecorder.Shutdown(): "+er.ToString());
				}
			}
		}

		/// <summary>
		/// Rebuilds epgMappings from scratch, keyed "SID:TSID:ONID" and mapping to channel OIDs,
		/// for channels whose EPG source is "DVB/ATSC EPG".
		/// </summary>
		private void DetermineMappingsForEPG()
		{
			epgMappings = new Dictionary<string, int>();

			//empty the current EPG first(/Show)
			List<Channel> chans = Channel.LoadForCaptureSource(CaptureSourceOID);
			List<int> rows = new List<int>();
			foreach(Channel c in chans)
			{
				if(c.EPGSource == "DVB/ATSC EPG")
				{
					rows.Add(c.OID);
					ChannelMapping cm = c.GetChannelMapping(CaptureSourceOID);
					// Channels without a mapping on this source can still take part through a
					// tuning element embedded in their EPGMapping XML.
					if(cm == null && c.EPGMapping.Contains("<tuning>"))
					{
						XmlDocument mapping = new XmlDocument();
						mapping.LoadXml(c.EPGMapping);
						string tuning = mapping.SelectSingleNode("/epg/tuning").OuterXml;
						cm = new ChannelMapping(oid, 1, tuning, 1);
					}
					// For ATSC, channels on a different locator than the current mapping are
					// dropped, so only the currently tuned multiplex is mapped.
					if(currentMapping != null && deviceStandard == "ATSC" && cm != null && cm.Locator != currentMapping.Locator)
					{
						cm = null;
					}

					if(cm != null)
					{
						// Mappings with equal SID, TSID and ONID overwrite each other, so the last
						// channel processed wins the key.
						string key = cm.SID+":"+cm.TSID+":"+cm.ONID;
						epgMappings[key] = c.OID;
					}
				}
			}

			//ATSC can only see what is present, cable should include non-visible channels in EPG
			if(deviceStandard == "ATSC")
			{
				return;
			}

			//See if there are any remote channels mapped, give it a go
			chans = Channel.LoadAll();
			// Adds channels from any capture source whose EPGMapping names this OID in a
			// capture_source element and carries a tuning element, skipping channels already
			// handled above.
			foreach(Channel c in chans)
			{
				if(c.EPGSource == "DVB/ATSC EPG" && !rows.Contains(c.OID))
				{
					if(c.EPGMapping.Contains("<tuning>") && c.EPGMapping.Contains("<capture_source>"+oid+"</capture_source>"))
					{
						XmlDocument mapping = new XmlDocument();
						mapping.LoadXml(c.EPGMapping);
						string tuning = mapping.SelectSingleNode("/epg/tuning").OuterXml;
						ChannelMapping cm = new ChannelMapping(oid, 1, tuning, 1);
						string key = cm.SID+":"+cm.TSID+":"+cm.ONID;
						epgMappings[key] = c.OID;
					}
				}
			}
		}

		#region IChannelScanner Members

		public Dictionary<string, string> GetChannelScannerParameters()
		{
			Dictionary<string, string> ret = new Dictionary<string, string>();
			return ret;
		}

		public List<object> GetChannelScannerParameterOptions(string parameterName)
		{
			List<object> ret = new List<object>();
			return ret;
		}

		public IChannelScanner GetChannelScanner(Dictionary<string, object> scanningParameters, out string reason)
		{
			reason = "Non Implemented";
			return null;
		}

		#endregion
	}
}
