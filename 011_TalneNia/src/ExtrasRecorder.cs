//
// File: ExtrasRecorder.cs
// Purpose: Implements IRecorder using "plugin" extras definitions (extra*.xml files
//   in the user data directory).
//   This adds the concept of command and/or shell scripts to fetch and serve streams
//   that are captured like any other source.
//
//
using NorveRix;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;
using System.Xml;
using System.IO;
using System.Text;
using System.Diagnostics;
using System;
using TalneNia.Shim;
using System.Security;

namespace TalneNia
{
	/// <summary>
	/// Runs the commands from extras definitions to capture streams
	/// </summary>
	public partial class ExtrasRecorder : IRecorder, IRecorderRollOver, IMultiRecord
	{
		int oid;
		ExtrasScanner scanner = null;

		string identifier;
		int nextHandle = 1;
		int maxConnections = 1;

		/// <summary>
		/// Several handles can share one GenericCapture when they use the same tuning. For that
		/// reason the child process and the m3u8 downloader are keyed by capture, not by handle.
		/// </summary>
		Dictionary<int, string> activeStreamTargets = new Dictionary<int, string>();
		Dictionary<GenericCapture, M3U8Downloader> downloaders = new Dictionary<GenericCapture, M3U8Downloader>();
		Dictionary<GenericCapture, Process> activeStreamChild = new Dictionary<GenericCapture, Process>();
		Dictionary<int, ChannelMapping> activeStreamMapping = new Dictionary<int, ChannelMapping>();
		Dictionary<int, GenericCapture> activeRecorders = new Dictionary<int, GenericCapture>();

		// Necessary for IMultiRecord
		public int GetOID()
		{
			return oid;
		}

		// Necessary for IMultiRecord
		public int CaptureSourceOID
		{
			get { return oid; }
		}

		// Necessary for IMultiRecord
		public string Filename
		{
			get { return identifier; }
		}

		// Necessary for IMultiRecord
		public int MaxConnections
		{
			get { return maxConnections;  }
			set { maxConnections = value; }
		}

		// Not necessary for IMultiRecord
		public static List<IRecorder> GetPresentDevices()
		{
			List<IRecorder> result = new List<IRecorder>();
			// Each extra*.xml in the user data directory becomes one recorder, identified by its
			// full path. A file that fails to load is logged and skipped.
			string[] files = Directory.GetFiles(SettingsHelper.GetInstance().GetUserDataDirectory(), "extra*.xml");
			foreach (string file in files)
			{
				XmlDocument doc = new XmlDocument();
				try
				{
					doc.Load(file);
					ExtrasRecorder recorder = new ExtrasRecorder();
					recorder.identifier = file; // used as a path for now
					// max_connections is optional on the root "extras" element; without it the
					// limit stays 1.
					if (doc.SelectSingleNode("extras").Attributes.GetNamedItem("max_connections") != null)
					{
						recorder.maxConnections = int.Parse(doc.SelectSingleNode("extras").Attributes.GetNamedItem("max_connections").InnerText);
					}
					result.Add(recorder);
				}
				catch (Exception ex)
				{
					Logger.Error("Error loading " + file + ": " + ex.ToString());
				}
			}
			return result;
		}

		public string GetDescription()
		{
			return "EXTRA Recorder (" + Path.GetFileName(identifier) + ")";
		}

		public IChannelScanner GetDeviceScanner()
		{
			if (scanner == null)
				scanner = new ExtrasScanner(this);
			return scanner;
		}

		// Necessary for IMultiRecord
		public string GetMultiAvailable()
		{
			return null;
		}

		public string GetRecorderIdentifier()
		{
			return "EXTRA:" + identifier;
		}

		public string GetResourceIdentifier()
		{
			return "EXTRA:" + identifier;
		}

		public string GetStatus(string deviceFriendlyName)
		{
			return GetStatus(oid, deviceFriendlyName, activeStreamTargets);
		}

		/// <summary>
		/// A device's entry in the server status; the IPTV and tuner recorders give theirs here too.
		/// </summary>
		internal static string GetStatus(int oid, string deviceFriendlyName, Dictionary<int, string> activeStreamTargets)
		{
			string statusXML = "";

			statusXML += "  <Device oid=\"" + oid.ToString() + "\" identifier=\"" + SecurityElement.Escape(deviceFriendlyName) + "\">\r\n";
			foreach (int i in activeStreamTargets.Keys)
			{
				string safe = SecurityElement.Escape(activeStreamTargets[i]);
				// The log handle puts the low 15 bits of the OID in the upper half and the handle
				// in the lower 16 bits. OID 2 with handle 5 gives 0x20005, written "20005".
				int logHandle = (((oid & 0x7FFF) << 16) | (i & 0xFFFF));
				// Targets starting with "LIVE" are reported as live TV; all others are reported as
				// recordings.
				if (safe.StartsWith("LIVE"))
					statusXML += "    <LiveTV handle=\"" + logHandle.ToString("X") + "\">" + safe + "</LiveTV>\r\n";
				else
					statusXML += "    <Recording handle=\"" + logHandle.ToString("X") + "\">" + safe + "</Recording>\r\n";
			}
			statusXML += "  </Device>\r\n";
			return statusXML;
		}

		public string GetTunerType()
		{
			return "EXTRA";
		}

		public bool IsActiveHandle(int handle)
		{
			return activeStreamTargets.ContainsKey(handle);
		}

		public bool IsLiveTVPossibleNow(Channel channel, int ignoreHandle)
		{
			ChannelMapping mapping = channel.GetChannelMapping(oid);

			// Find if we are already capturing the right channel
			foreach (int handle in activeRecorders.Keys)
			{
				// A capture already running this tuning can take another target without a new
				// connection, so it is always possible.
				if (activeStreamMapping.ContainsKey(handle) && activeStreamMapping[handle].tuning == mapping.tuning)
					return true;
			}

			int activeCount = new HashSet<GenericCapture>(activeRecorders.Values).Count;
			// The handle being replaced counts as freed when checking against the limit.
			if (ignoreHandle != 0)
				activeCount -= 1;

			if (activeCount + 1 > maxConnections)
				return false;

			return true;
		}

		public bool IsMultiRecordPossible(ScheduledRecording requiredRecording, List<ScheduledRecording> overlappingRecordings)
		{
			ChannelMapping requiredMapping = Channel.LoadByOID(requiredRecording.ChannelOID).GetChannelMapping(this.CaptureSourceOID);
			List<string> connectionUrls = new List<string>();
			foreach (ScheduledRecording rec in overlappingRecordings)
			{
				// Recordings on the same locator share a connection. Distinct locators are counted
				// once each: with maxConnections 2 and two other distinct locators, 2+1 > 2
				// refuses the recording.
				string opponentTarget = Channel.LoadByOID(rec.ChannelOID).GetChannelMapping(this.CaptureSourceOID).Locator;
				if (requiredMapping.Locator == opponentTarget)
					return true; // already handled
				else if(!connectionUrls.Contains(opponentTarget))
					connectionUrls.Add(opponentTarget);
			}
			if (connectionUrls.Count+1 > maxConnections)
			{
				Logger.Debug("Unable to schedule on EXTRA due to max connections of " + maxConnections.ToString());
				return false; // no more connections allowed
			}
			else
				return true;

			
		}

		public void LoadConfiguration(int captureSourceOID)
		{
			oid = captureSourceOID;

			DatabaseHelper db = DatabaseHelper.GetInstance();
			DbConnection conn = db.GetConnection();

			DbDataReader reader = db.CreateCommand(conn, "select * from EXTRA_RECORDER where capture_source_oid=" + captureSourceOID.ToString()).ExecuteReader();
			if (reader.Read())
			{
				identifier = reader.GetString(reader.GetOrdinal("device_identifier"));
				maxConnections = reader.GetInt32(reader.GetOrdinal("max_connections"));
			}
			reader.Close();

			db.FreeConnection(conn);
		}

		public bool RollTo(int handle, string filename)
		{
			if (activeRecorders.ContainsKey(handle))
			{
				activeRecorders[handle].RollTo(handle, filename);
				return true;
			}
			return false;
		}

		public void SaveConfiguration(DbConnection connection, int captureSourceOID)
		{
			DatabaseHelper db = DatabaseHelper.GetInstance();

			// An oid of 0 means no row exists yet, so insert; otherwise update in place.
			if (oid == 0)
			{
				oid = captureSourceOID;

				DbCommand insertCmd = db.CreateCommand(connection, "insert into EXTRA_RECORDER (capture_source_oid, device_identifier, max_connections) values (" + oid.ToString() + ", @device_identifier, " + maxConnections.ToString() + ")");
				insertCmd.Parameters.Add(db.GetDatabaseParameter("@device_identifier", System.Data.DbType.String));
				insertCmd.Parameters[0].Value = identifier;
				insertCmd.Parameters[0].DbType = System.Data.DbType.String;
				insertCmd.ExecuteNonQuery();
			}
			else
			{
				DbCommand updateCmd = db.CreateCommand(connection, "update EXTRA_RECORDER set device_identifier=@device_identifier, max_connections=" + maxConnections.ToString() + " where capture_source_oid=" + oid.ToString());
				updateCmd.Parameters.Add(db.GetDatabaseParameter("@device_identifier", System.Data.DbType.String));
				updateCmd.Parameters[0].Value = identifier;
				updateCmd.Parameters[0].DbType = System.Data.DbType.String;
				updateCmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Requires channel mapping as tuning string (full page of XML) and
		/// streaming target string (desitination file name) to start TS stream. Returns an
		/// integer handle.
		/// </summary>
		/// <param name="channelMapping"></param>
		/// <param name="target"></param>
		/// <param name="reason"></param>
		/// <returns></returns>
		public int StartStream(ChannelMapping channelMapping, string target, out string reason)
		{
			int handle = 0;

			// Look for an existing recorder using this tuning config
			foreach (int h in activeRecorders.Keys)
			{
				if (activeStreamMapping.ContainsKey(h) && activeStreamMapping[h].tuning == channelMapping.tuning)
				{
					GenericCapture g = activeRecorders[h];
					handle = g.StartStream(target, out reason);
					activeStreamMapping[handle] = channelMapping;
					activeStreamTargets[handle] = target;
					activeRecorders[handle] = g;
					return handle;
				}
			}

			int activeCount = new HashSet<GenericCapture>(activeRecorders.Values).Count;

			if (activeCount + 1 > maxConnections)
			{
				reason = "No free extra instance";
				return 0;
			}
			GenericCapture capture = new GenericCapture();

			// Build the graph with a null source; the real source is set below.
			capture.BuildGraph("EXTRA", 0, target, out reason);
		
			// Load the tuning multiline Xml into an XmlDocument to extract the standard cmd/args pair
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(channelMapping.tuning);
			string cmd = doc.SelectSingleNode("/tuning/locator/command").InnerText;
			string args = doc.SelectSingleNode("/tuning/locator/args").InnerText;

			// Translate ffmpeg.exe or ffmpeg to the copy in the install directory
			string commandPath = cmd;
			// A bare ffmpeg command is mapped to the bundled copy on Windows. Elsewhere it is run
			// as "ffmpeg" from the PATH.
			if (commandPath.ToLower() == "ffmpeg.exe" || commandPath.ToLower() == "ffmpeg")
			{
				commandPath = SettingsHelper.GetInstance().GetInstallDirectory() + "Other\\ffmpeg.exe";

				if (RuntimePlatform.IsWindows())
				{
					if (!File.Exists(commandPath))
						commandPath = SettingsHelper.GetInstance().GetInstallDirectory() + "\\ffmpeg.exe";
				}
				else
				{
					commandPath = "ffmpeg";
				}
			}
			string channel = channelMapping.channelNumber.ToString();

			// Replace the {} sections of args with literals
			args = args.Replace("{channel}", channel);
			// The channel is zero-padded to four digits, so 42 becomes "0042": d1=0, d2=0, d3=4,
			// d4=2. Only the first four characters are used.
			args = args.Replace("{channel_d1}", channelMapping.channelNumber.ToString("D4")[0].ToString());
			args = args.Replace("{channel_d2}", channelMapping.channelNumber.ToString("D4")[1].ToString());
			args = args.Replace("{channel_d3}", channelMapping.channelNumber.ToString("D4")[2].ToString());
			args = args.Replace("{channel_d4}", channelMapping.channelNumber.ToString("D4")[3].ToString());
			// {instance} is the number of targets active before this start, so the first stream
			// gets 0.
			args = args.Replace("{instance}", activeStreamTargets.Count.ToString());
			Logger.Debug("Running: " + commandPath + " " + args);

			// Start the command, capturing stdout so we can read its output
			Process child = Process.Start(new ProcessStartInfo(commandPath, args) 
			{ 
				UseShellExecute = false, 
				CreateNoWindow = true,
				ErrorDialog = false,
				WindowStyle = ProcessWindowStyle.Hidden,
				RedirectStandardOutput = true
			});

			Logger.Debug("Child PID: " + child.Id.ToString());

			// If the output is defined as a url or m3u8 playlist, read it from stdout and stream from there.
			// Otherwise default to exposing the Standard Output pipe, the original Extras approach
			M3U8Downloader m = null;
			if (doc.SelectSingleNode("/tuning/locator/output") != null && doc.SelectSingleNode("/tuning/locator/output").InnerText == "url")
			{
				// ReadToEnd waits for the command to close stdout, so in url mode the command must
				// print the URL and exit.
				string line = child.StandardOutput.ReadToEnd();
				line = line.Trim();
				line = line.TrimEnd('\r', '\n');
				// A first line starting with "error:" makes the start fail, with the rest of the
				// line as the reason.
				if (line.StartsWith("error:"))
				{
					reason = line.Replace("error:", "").Trim();
					Logger.Error("Unexpected error starting Extra: " + reason);
					return 0;
				}
				Logger.Debug("Will stream from: " + IPTVLogging.ObfuscateForLogging(line));
				InputSourceHTTP httpsource = new InputSourceHTTP(line);
				capture.SetBaseSource(httpsource);
				// The process is no longer needed once its URL is read, so it is not tracked for
				// killing.
				child = null;
			}
			else if (doc.SelectSingleNode("/tuning/locator/output") != null && doc.SelectSingleNode("/tuning/locator/output").InnerText == "m3u8") 
			{
				string line = child.StandardOutput.ReadToEnd();
				line = line.Trim();
				line = line.TrimEnd('\r', '\n');
				if (line.StartsWith("error:"))
				{
					reason = line.Replace("error:", "").Trim();
					Logger.Error("Unexpected error starting Extra: " + reason);
					return 0;
				}
				Logger.Debug("Will stream from: " + IPTVLogging.ObfuscateForLogging(line));
				InputSourceData data = new InputSourceData();
				m = new M3U8Downloader(line, data);
				capture.SetBaseSource(data);
				child = null;
			}
			else
			{
				
				// By default the command's stdout pipe is itself the stream, so the child must be
				// kept and ended on stop.
				InputSourceBinaryReader binary = new InputSourceBinaryReader(new BinaryReader(child.StandardOutput.BaseStream));
				capture.SetBaseSource(binary);
			}

			handle = capture.StartStream(target, out reason);
			if (handle != 0)
			{
				activeStreamTargets[handle] = target;
				activeRecorders[handle] = capture;

				// This is only for m3u8
				if (m != null)
				{
					downloaders[capture] = m;
					m.Start(out reason);
				}
			}

			if (child != null)
			{
				// Keyed by capture, so the child is ended only when the last handle on that
				// capture stops.
				activeStreamChild[capture] = child;
			}

			activeStreamMapping[handle] = channelMapping;

			return handle;
		}

		public void StopAllStreams()
		{
			List<int> handles = new List<int>();
			// The keys are copied first because StopStream removes entries while the loop runs.
			handles.AddRange(activeStreamTargets.Keys);
			foreach (int handle in handles)
			{
				StopStream(handle);
			}
		}

		public bool StopStream(int streamHandle)
		{
			// Always returns true, even for unknown handles.
			if (activeStreamTargets.ContainsKey(streamHandle))
				activeStreamTargets.Remove(streamHandle);

			if (activeRecorders.ContainsKey(streamHandle))
			{
				GenericCapture capture = activeRecorders[streamHandle];
				capture.StopStream(streamHandle);
				// The graph, the downloader and the child are torn down only when no handle still
				// uses this capture.
				if (capture.ActiveHandles() == 0)
				{
					if (downloaders.ContainsKey(capture))
					{
						downloaders[capture].Stop();
						downloaders.Remove(capture);
					}

					if (activeStreamChild.ContainsKey(capture))
					{
						// When the recorder stops we need this call to Kill the child process if it is still active
						try
						{
							Process child = activeStreamChild[capture];
							if (child != null && !child.HasExited)
							{
								// The child gets 1.5 seconds to exit on its own before it is
								// killed.
								if (child.WaitForExit(1500))
								{
									Logger.Debug("extras child has exited...");
								}
								else
								{
									try
									{
										Logger.Debug("Killing extras child...");
										child.Kill();
									}
									catch (Exception ex)
									{
									}
								}
							}
						}
						catch (Exception ex)
						{
							Logger.Error("Unexpected error stopping child process: " + ex.ToString());
						}

						activeStreamChild.Remove(capture);
					}
					capture.Stop();
					capture.DestroyGraph();
				}

				activeRecorders.Remove(streamHandle);
			}

			return true;
		}

		public bool StreamsAreActive()
		{
			if (activeStreamTargets.Keys.Count > 0)
				return true;
			else
				return false;
		}

		/// <summary>
		/// This method is not implemented on this class
		/// </summary>
		/// <param name="channel"></param>
		/// <param name="channelMapping"></param>
		/// <param name="ignoreHandle"></param>
		/// <param name="target"></param>
		/// <returns></returns>
		public int SwitchStream(Channel channel, ChannelMapping channelMapping, int ignoreHandle, string target)
		{
			return 0;
		}
	}
}
