/*
 * Configures and drives a digital tuner recorder whose tuning and streaming are done by a
 * DeviceHost HTTP service. Settings are loaded from and saved to DIGITAL_RECORDER, and DVB-S
 * recorders also keep one DIGITAL_RECORDER_LNB row for each of four LNB slots. Scanning goes to a
 * lazily created scanner, and DeleteConf removes per-device channels.conf files on Linux. Starting
 * a stream posts the channel's tuning XML, records the returned handle in activeHandles and
 * handleStream, and starts a background thread that copies the response body to the ITSWriter
 * callback in fixed-size chunks. AddPid and AddPids extend a running stream by its handle.
 */
using NorveRix;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Data.Common;
using System.Data;
using TalneNia.Recorders;
using TalneNia.Shim;
using TalneNia.TS;
using TalneNia.Writer;

namespace TalneNia
{
	/// <summary>
	/// Implements IRecorder and IRecorderTS
	/// that interfaces with DeviceHost to:
	///    manage scanning (actual scanning is offloaded to DigitalScanner)
	///    start streaming from tuner, delivering TS to ITSWriter callbacks
	///    add pids to running streams
	/// </summary>
	public class DigitalRecorder : LocalRecorder, IMultiRecord, IRecorderTS, IRecorderTS2
	{
		//
		// member variables
		//
		public class LNB
		{
			/// <summary>
			/// Per-slot LNB settings, stored in DIGITAL_RECORDER_LNB under the slot's lnb_index.
			/// </summary>
			public string iniFile;
			public int lnbLowOsc;
			public int lnbHighOsc;
			public int lnbSwitch;
		}
		/// <summary>
		/// LoadConfiguration resets this to false.
		/// </summary>
		bool keepDevice;
		/// <summary>
		/// Four slots, indexed 0–3 by lnb_index; the entries are only allocated for DVB-S, so other
		/// standards leave them null.
		/// </summary>
		LNB[] lnbs = new LNB[4];
		/// <summary>
		/// Saved to and loaded from the lnb_low_osc column of DIGITAL_RECORDER.
		/// </summary>
		int unicableSlot;
		/// <summary>
		/// Saved to and loaded from the lnb_high_osc column of DIGITAL_RECORDER.
		/// </summary>
		int unicableSlotFrequency;
		int diseqc;
		int commonInterfaceMethod;
		int commonInterfaceInstances;
		/// <summary>
		/// Created on the first GetDeviceScanner call and reused after that.
		/// </summary>
		IChannelScanner scanner;

		public DigitalRecorder()
		{
			// nothing to do
		}

		public DigitalRecorder(string deviceFilter, int deviceInstance, string deviceStandard)
		{
			this.deviceFilter = deviceFilter;
			this.deviceInstance = deviceInstance;
			this.deviceStandard = deviceStandard;
			// SaveConfiguration reads every LNB slot for DVB-S, so the slots must exist before it
			// runs.
			if (deviceStandard == "DVB-S")
			{
				for (int i = 0; i < 4; i++)
					lnbs[i] = new LNB();
			}
		}

		public int DiSEqC
		{
			get { return diseqc; }
			set { diseqc = value; }
		}

		public LNB[] LNBs
		{
			get { return lnbs; }
		}

		public int UnicableSlot
		{
			get { return unicableSlot; }
			set { unicableSlot = value; }
		}

		public int UnicableSlotFreq
		{
			get { return unicableSlotFrequency; }
			set { unicableSlotFrequency = value; }
		}

		public string DeviceFilter
		{
			get { return deviceFilter; }
		}

		public int CommonInterfaceMethod
		{
			get { return commonInterfaceMethod; }
			set { commonInterfaceMethod = value; }
		}

		public override IChannelScanner GetDeviceScanner()
		{
			// Covers every standard starting with "DVB" plus ATSC and QAM; any other standard gets
			// no scanner.
			if (deviceStandard.StartsWith("DVB") || deviceStandard == "ATSC" || deviceStandard == "QAM")
			{
				if (scanner == null && this != null)
				{
					// If we are a Linux device
					if (RuntimePlatform.IsLinux())
					{
						scanner = new DigitalScannerLinux(this);

					}
					else
						scanner = new DigitalScanner(this);
				}
				return scanner;
			}
			else
				return null;
		}

		/// <summary>
		/// Delete the scanned conf file
		/// </summary>
		public void DeleteConf()
		{


			// On other platforms nothing is deleted.
			if (RuntimePlatform.IsLinux())
			{
				try
				{
					string deviceName = this.DeviceFilter;

					// Keeps only the adapter part, e.g. "adapter0/frontend1" becomes "adapter0".
					if (deviceName.Contains("/"))
						deviceName = deviceName.Substring(0, deviceName.IndexOf("/"));

					// What directory does the main dvb stack config use for saving?
					string directory = SettingsHelper.GetInstance().GetUserDataDirectory();

					// E.g. "<user data>/adapter0-<standard>-channels.conf".
					string confile = Path.Combine(directory, deviceName + "-" + GetDeviceStandard() + "-channels.conf");

					if (File.Exists(confile))
					{
						Logger.Debug("deleting conf file: " + confile);
						File.Delete(confile);

					}

					// Also check for this frontend pattern
					int frontEnd = 0;

					// Only frontend1 to frontend4 are matched; frontend0 or no frontend leaves
					// frontEnd at 0, and the second file is skipped.
					if (DeviceFilter.Contains("frontend1"))
						frontEnd = 1;
					else if (DeviceFilter.Contains("frontend2"))
						frontEnd = 2;
					else if (DeviceFilter.Contains("frontend3"))
						frontEnd = 3;
					else if (DeviceFilter.Contains("frontend4"))
						frontEnd = 4;

					if (frontEnd > 0)
					{
						// E.g. "adapter0/frontend2" gives
						// "adapter0-frontend2-<standard>-channels.conf".
						confile = Path.Combine(directory, deviceName + "-frontend" + frontEnd + "-" + GetDeviceStandard() + "-channels.conf");

						if (File.Exists(confile))
						{
							Logger.Debug("deleting conf file: " + confile);
							File.Delete(confile);

						}
					}
				}
				catch(Exception ex)
				{
					// Errors are logged and not rethrown.
					Logger.Error("Unexpected error deleting conf: " + ex.ToString());
				}
			}

		}

		//
		// IRecorder implementation
		//
		public override void LoadConfiguration(int captureSourceOID)
		{
			oid = captureSourceOID;
			keepDevice = false;

			DatabaseHelper db = DatabaseHelper.GetInstance();
			DbConnection conn = db.GetConnection();

			// If no row matches, the fields keep their earlier values.
			DbDataReader reader = db.CreateCommand(conn, "select * from DIGITAL_RECORDER where capture_source_oid=" + captureSourceOID.ToString()).ExecuteReader();
			if (reader.Read())
			{
				deviceFilter = reader.GetString(reader.GetOrdinal("device_filter"));
				deviceInstance = reader.GetInt32(reader.GetOrdinal("device_instance"));
				deviceStandard = reader.GetString(reader.GetOrdinal("device_standard"));
				iniFile = reader.GetString(reader.GetOrdinal("ini_file"));

				// A bare Linux device name gets the default frontend, e.g. "adapter0" becomes
				// "adapter0/frontend0", which DeleteConf splits again.
				if (RuntimePlatform.IsLinux() && !deviceFilter.Contains("/"))
					deviceFilter += "/frontend0";

				// The unicable slot and its frequency share the lnb_low_osc and lnb_high_osc
				// columns with the LNB oscillator fields.
				unicableSlot = reader.GetInt32(reader.GetOrdinal("lnb_low_osc"));
				unicableSlotFrequency = reader.GetInt32(reader.GetOrdinal("lnb_high_osc"));
				diseqc = reader.GetInt32(reader.GetOrdinal("diseqc"));

				if (deviceStandard == "DVB-S")
				{
					// Fresh slots are made first, so a slot with no row is left at its defaults.
					for (int i = 0; i < 4; i++)
						lnbs[i] = new LNB();
					DbDataReader lnbReader = db.CreateCommand(conn, "select * from DIGITAL_RECORDER_LNB where capture_source_oid=" + captureSourceOID.ToString() + " order by lnb_index").ExecuteReader();
					while (lnbReader.Read())
					{
						int lnbIndex = lnbReader.GetInt32(lnbReader.GetOrdinal("lnb_index"));
						// lnb_index is used directly as the array index, so stored indexes must be
						// 0–3.
						lnbs[lnbIndex].iniFile = lnbReader.GetString(lnbReader.GetOrdinal("ini_file"));
						lnbs[lnbIndex].lnbLowOsc = lnbReader.GetInt32(lnbReader.GetOrdinal("lnb_low_osc"));
						lnbs[lnbIndex].lnbHighOsc = lnbReader.GetInt32(lnbReader.GetOrdinal("lnb_high_osc"));
						lnbs[lnbIndex].lnbSwitch = lnbReader.GetInt32(lnbReader.GetOrdinal("lnb_switch"));
					}
					lnbReader.Close();
				}

				commonInterfaceMethod = reader.GetInt32(reader.GetOrdinal("common_interface_method"));
				commonInterfaceInstances = reader.GetInt32(reader.GetOrdinal("common_interface_instances"));
			}
			reader.Close();

			db.FreeConnection(conn);
		}

		/// <summary>
		/// An oid of 0 means the row is new; otherwise captureSourceOID is ignored and the row for
		/// the current oid is updated.
		/// </summary>
		public override void SaveConfiguration(DbConnection connection, int captureSourceOID)
		{
			DatabaseHelper db = DatabaseHelper.GetInstance();

			// The DIGITAL_RECORDER lnb_switch column is always written as 0; per-slot switch
			// values go to DIGITAL_RECORDER_LNB.
			int lnbSwitch = 0;
			int lnbLowOsc = 0;
			int lnbHighOsc = 0;

			if (oid == 0)
			{
				oid = captureSourceOID;
				// Numbers are put into the SQL text directly, and the three strings are passed as
				// parameters, with null standard or ini file stored as "".
				DbCommand insertCmd = db.CreateCommand(connection, "insert into DIGITAL_RECORDER (capture_source_oid, device_filter, device_instance, device_standard, ini_file, common_interface_method, common_interface_instances, lnb_low_osc, lnb_high_osc, lnb_switch, diseqc) values (" + oid.ToString() + ", @name, " + deviceInstance.ToString() + ", @device_standard, @ini_file, " + commonInterfaceMethod.ToString() + ", " + commonInterfaceInstances.ToString() + ", " + unicableSlot.ToString() + ", " + unicableSlotFrequency.ToString() + ", " + lnbSwitch.ToString() + ", " + diseqc.ToString() + ")");
				insertCmd.Parameters.Add(db.GetDatabaseParameter("@name", System.Data.DbType.String));
				insertCmd.Parameters[0].Value = DeviceFilter;
				insertCmd.Parameters[0].DbType = System.Data.DbType.String;
				insertCmd.Parameters.Add(db.GetDatabaseParameter("@device_standard", System.Data.DbType.String));
				insertCmd.Parameters[1].Value = deviceStandard ?? "";
				insertCmd.Parameters[1].DbType = System.Data.DbType.String;
				insertCmd.Parameters.Add(db.GetDatabaseParameter("@ini_file", System.Data.DbType.String));
				insertCmd.Parameters[2].Value = iniFile ?? "";
				insertCmd.Parameters[2].DbType = System.Data.DbType.String;
				insertCmd.ExecuteNonQuery();

				if (deviceStandard == "DVB-S")
				{
					int lnbIndex = 0;
					// Inserts one row for each of the four slots, numbering them 0–3 in array
					// order.
					foreach (LNB lnb in lnbs)
					{
						DbCommand insertLnbCmd = db.CreateCommand(connection, "insert into DIGITAL_RECORDER_LNB (capture_source_oid, lnb_index, ini_file, lnb_low_osc, lnb_high_osc, lnb_switch) values (" + oid.ToString() + ", " + lnbIndex.ToString() + ", @ini_file, " + lnb.lnbLowOsc.ToString() + ", " + lnb.lnbHighOsc.ToString() + ", " + lnb.lnbSwitch.ToString() + ")");
						insertLnbCmd.Parameters.Add(db.GetDatabaseParameter("@ini_file", System.Data.DbType.String));
						insertLnbCmd.Parameters[0].Value = lnb.iniFile ?? "";
						insertLnbCmd.Parameters[0].DbType = System.Data.DbType.String;
						insertLnbCmd.ExecuteNonQuery();
						lnbIndex++;
					}
				}
			}
			else
			{
				// The update leaves device_filter, device_instance and device_standard as first
				// inserted.
				DbCommand updateCmd = db.CreateCommand(connection, "update DIGITAL_RECORDER set ini_file=@ini_file, common_interface_method=" + commonInterfaceMethod.ToString() + ", common_interface_instances=" + commonInterfaceInstances.ToString() + ", lnb_low_osc=" + unicableSlot.ToString() + ", lnb_high_osc=" + unicableSlotFrequency.ToString() + ", lnb_switch=" + lnbSwitch.ToString() + ", diseqc=" + diseqc.ToString() + " where capture_source_oid=" + oid.ToString());
				updateCmd.Parameters.Add(db.GetDatabaseParameter("@ini_file", System.Data.DbType.String));
				updateCmd.Parameters[0].Value = iniFile ?? "";
				updateCmd.Parameters[0].DbType = System.Data.DbType.String;
				updateCmd.ExecuteNonQuery();

				if (deviceStandard == "DVB-S")
				{
					// LNB update errors are logged and swallowed, so the DIGITAL_RECORDER update
					// above still stands.
					try
					{
						int lnbIndex = 0;
						foreach (LNB lnb in lnbs)
						{
							string cmd = "update DIGITAL_RECORDER_LNB set ini_file=@ini_file, lnb_low_osc=" + lnb.lnbLowOsc.ToString() + ", lnb_high_osc=" + lnb.lnbHighOsc.ToString() + ", lnb_switch=" + lnb.lnbSwitch.ToString() + " where capture_source_oid=" + oid.ToString() + " and lnb_index=" + lnbIndex.ToString();
							DbCommand updateLnbCmd = db.CreateCommand(connection, cmd);
							updateLnbCmd.Parameters.Add(db.GetDatabaseParameter("@ini_file", System.Data.DbType.String));
							updateLnbCmd.Parameters[0].Value = lnb.iniFile ?? "";
							updateLnbCmd.Parameters[0].DbType = System.Data.DbType.String;
							updateLnbCmd.ExecuteNonQuery();
							lnbIndex++;
						}
					}
					catch (Exception ex)
					{
						Logger.Error("Unexpected error saving LNB configuration: " + ex.ToString());
					}
				}
			}
		}

		/// <summary>
		/// Returns the DeviceHost stream handle, or 0 with reason set when DeviceHost is not
		/// running, callback is null or the start fails.
		/// </summary>
		public int StartStreamWithCallback(ChannelMapping channelMapping, string target, out string reason, ITSWriter callback, int[] pids)
		{
			int handle = 0;
			reason = "";

			if (!CheckDeviceHostRunning(out reason))
				return 0;

			if (callback == null)
				return 0;

			List<int> handlesToStop = new List<int>();
			// Switching to a different locator queues every open handle to be stopped, but only
			// after the new start has been tried.
			if (currentMapping != null && currentMapping.Locator != channelMapping.Locator)
			{
				if (activeHandles.Count > 0)
				{
					Logger.Debug("About to change frequencies...will stop existing handles");
					handlesToStop.AddRange(activeHandles);
				}
			}

			try
			{
				int slipSeconds = SettingsHelper.GetInstance().GetSetting("/Settings/General/SlipSeconds", 1200);

				// Builds e.g. ".../stream/start?slipseconds=1200&pids=0,17,256" for pids
				// {0,17,256}; a null pids array throws here and is caught below.
				string url = baseUrl + port.ToString() + "/stream/start?slipseconds=" + slipSeconds.ToString()+ "&pids=";

				for (int i = 0; i < pids.Length; i++)
				{
					if (i>0)
						url += ",";
					url += pids[i];
				}
				
				
				HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url);
				req.Method = "POST";
				req.ContentType = "application/xml";
				// The tuning XML is the POST body, sent as UTF-8.
				byte[] data = Encoding.UTF8.GetBytes(channelMapping.tuning);
				req.ContentLength = data.Length;
				using (Stream stream = req.GetRequestStream())
				{
					stream.Write(data, 0, data.Length);
				}
				HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
				Stream respStream = resp.GetResponseStream();
				// A missing or non-numeric StreamHandle header throws, so the handle is never
				// registered.
				handle = Int32.Parse(resp.Headers["StreamHandle"]);
				activeHandles.Add(handle);

				// The thread owns reading the response stream; handleStream keeps a reference to
				// it under the handle.
				StreamWorkerThreadParams param = new StreamWorkerThreadParams(handle, respStream, callback);
				Thread th = new Thread(new ParameterizedThreadStart(StreamWorkerThread));
				th.IsBackground = true;
				th.Start(param);
				handleStream[handle] = respStream;

				// Updated only after a successful start, so a failed start keeps the earlier
				// locator for the next comparison.
				currentMapping = channelMapping;
			}
			catch (Exception ex)
			{
				Logger.Error("Unexpected error on DigitalRecorder.StartStream(): " + ex.ToString());

				// This is a specific cludge for problems on HVR 55xx devices when trying
				// to view a channel existing in the guide, but which is being recorded
				// via the PBDA HAL.
				if (handle == 0)
				{
					try
					{
						// Looks in the status XML for a Recording whose target matches one of the
						// listed paths, and queues its handle to be stopped.
						string status = GetStatus("Error status");

						XmlDocument doc = new XmlDocument();
						doc.LoadXml(status);

						foreach (XmlNode node in doc.SelectNodes("//Recording"))
						{
							if (node.InnerText == @"c:\devxxxxxx\null.ts" 
								|| node.InnerText == "/dev/null"
								|| node.InnerText.Contains(@"\pipe\")
								|| node.InnerText == "/tmp/stream.ts")
					
							{
								// The status handle is hex with the capture source OID in the high
								// 16 bits; e.g. OID 3 and "30005" give 0x30005, which contains
								// 0x30000, so handle 5 is queued.
								handle = Int32.Parse(node.Attributes["handle"].InnerText, NumberStyles.HexNumber);
								int cso = CaptureSourceOID << 16;
								if ((handle & cso) == cso)
								{
									handle -= cso;
									handlesToStop.Add(handle);
									break;
								}
							}
						}
					}
					catch
					{}
				}

				// Any failure returns 0; a handle found in the status is only used for stopping.
				reason = ex.Message;
				handle = 0;
			}

			// Runs on success and on failure, so on a locator change the old handles are stopped
			// only after the new start has been tried.
			if (handlesToStop.Count > 0)
			{
				Logger.Debug("Stopping handles from last frequency");
				foreach (int stopHandle in handlesToStop)
					StopStream(stopHandle);
			}

			return handle;
		}

		public void AddPid(int handle, int pid)
		{
			try
			{
				// Sends e.g. "/stream?handle=7&addpid=49" as a GET request; the response text is
				// not used.
				string url = baseUrl + port.ToString() + "/stream?handle=" + handle.ToString() + "&addpid=" + pid.ToString();

				WebClient client = new WebClient();
				Logger.Debug($"Single pid {url.Length} {url}");
				string resp = client.DownloadString(url);
			}
			catch (Exception ex)
			{
				// Failures are dropped without logging, so the caller cannot tell if the pid was
				// added.
				return;
			}
		}

		public void RemoveActiveHandle(int handle)
		{
			// Removing a handle here keeps it from being stopped by the next frequency change in
			// StartStreamWithCallback.
			activeHandles.Remove(handle);
		}

		void IRecorderTS2.AddPids(int handle, int[] pids)
		{
			try
			{
				// E.g. {49, 50} gives "addpid=49,50", so all pids go in one request; failures are
				// dropped like in AddPid.
				string pidList = String.Join(",", pids);
				string url = baseUrl + port.ToString() + "/stream?handle=" + handle.ToString() + "&addpid=" + pidList;

				Logger.Debug($"ATSC EPG pids {url.Length} {url}" );
				WebClient client = new WebClient();
				string resp = client.DownloadString(url);
			}
			catch (Exception ex)
			{
				return;
			}
		}


		/// <summary>
		/// Runs on its own background thread until the response stream ends or throws; exceptions
		/// are swallowed and only the stop is logged.
		/// </summary>
		public void StreamWorkerThread(object paramObject)
		{
			StreamWorkerThreadParams param = (StreamWorkerThreadParams)paramObject;

			try
			{
				RingBuffer buffer = new RingBuffer(3760);

				// 1316 bytes is seven 188-byte TS packets, and the 3760-byte ring holds twenty.
				byte[] readBytes = new byte[1316];
				int bytesRead;
				while ((bytesRead = param.ResponseStream.Read(readBytes, 0, readBytes.Length)) > 0)
				{
					buffer.Write(readBytes, bytesRead);
					// Sends at most one 1316-byte chunk per read; e.g. reads of 1000 and then 1316
					// bytes send nothing, then one chunk, and leave 1000 bytes buffered.
					if (buffer.Count >= readBytes.Length)
					{
						byte[] writeBytes = buffer.Read(readBytes.Length, false);
						param.Callback.Write(writeBytes, 0, writeBytes.Length);
					}
				}
			}
			catch (Exception ex)
			{
			}
			Logger.Debug("DeviceHost stream has stopped");
		}
	}
}
