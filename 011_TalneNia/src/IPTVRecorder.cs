//
// File: IPTVRecorder.cs
// Purpose: Implements IRecorder over an M3U playlist: each channel's URL is read by ffmpeg,
//   whose stdout (an MPEG transport stream) is written to the target like any other source.
//
using NorveRix;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using TalneNia.Shim;

namespace TalneNia
{
	public class IPTVRecorder : IRecorder, IRecorderRollOver, IMultiRecord
	{
		int oid;
		IPTVScanner scanner = null;

		public string M3U { get; set; } = "";
		public string XMLTV { get; set; } = "";
		public string Groups { get; set; } = "all";
		public int MaxConnections { get; set; } = 1;

		/// <summary>
		/// One ffmpeg per URL: further handles on the same URL share its capture.
		/// </summary>
		Dictionary<int, string> activeStreamTargets = new Dictionary<int, string>();
		Dictionary<int, string> activeStreamUrls = new Dictionary<int, string>();
		Dictionary<int, GenericCapture> activeRecorders = new Dictionary<int, GenericCapture>();
		Dictionary<GenericCapture, Process> activeStreamChild = new Dictionary<GenericCapture, Process>();

		public int CaptureSourceOID
		{
			get { return oid; }
		}

		/// <summary>
		/// The unconfigured IPTV recorder new playlists are scanned with.
		/// </summary>
		public static List<IRecorder> GetPresentDevices()
		{
			return new List<IRecorder>() { new IPTVRecorder() };
		}

		/// <summary>
		/// The stream URL of a channel mapping (/tuning/locator/url).
		/// </summary>
		public static string GetURL(ChannelMapping mapping)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(mapping.tuning);
			return doc.SelectSingleNode("/tuning/locator/url").InnerText;
		}

		public IChannelScanner GetDeviceScanner()
		{
			if (scanner == null)
				scanner = new IPTVScanner(this);
			return scanner;
		}

		/// <summary>
		/// Channel name to tvg-id, as the playlist gives them.
		/// </summary>
		public Dictionary<string, string> GetTVGIDs()
		{
			Dictionary<string, string> ids = new Dictionary<string, string>();
			foreach (IPTVScanner.M3UEntry entry in IPTVScanner.ReadM3U(M3U))
			{
				if (entry.tvgId != "")
					ids[entry.name] = entry.tvgId;
			}
			return ids;
		}

		/// <summary>
		/// Channels scanned for this source are mapped to it (the caller saves them).
		/// </summary>
		public void StoreNewChannels(List<Channel> channels)
		{
			foreach (Channel channel in channels)
			{
				foreach (ChannelMapping mapping in channel.Mappings)
				{
					if (mapping.captureSourceOID != oid && mapping.tuning.Contains("<type>IPTV</type>"))
					{
						channel.DeleteMapping(mapping.captureSourceOID);
						mapping.captureSourceOID = oid;
						channel.SetChannelMapping(oid, mapping);
					}
				}
			}
		}

		/// <summary>
		/// Reads the playlist again in the background: stored channels get their current URLs and,
		/// when full, new channels are added and channels no longer listed are removed.
		/// </summary>
		public void UpdateM3U(bool full)
		{
			Task.Run(() =>
			{
				try
				{
					IPTVScanner updater = new IPTVScanner(this);
					string reason;
					Dictionary<string, string> parameters = new Dictionary<string, string>();
					parameters["m3u"] = M3U;
					parameters["xmltv"] = XMLTV;
					parameters["limit"] = MaxConnections.ToString();
					parameters["groups"] = Groups;
					if (!updater.StartScan(parameters, out reason))
					{
						Logger.Error("Unable to update " + IPTVLogging.ObfuscateForLogging(M3U) + ": " + reason);
						return;
					}
					List<Channel> toSave = new List<Channel>();
					foreach (Channel channel in updater.GetScanStatus(out reason))
					{
						if (channel.OID > 0 || full)
							toSave.Add(channel);
					}
					Channel.SaveAll(toSave);
					if (full)
					{
						foreach (Channel channel in updater.GetDeletedChannels())
							channel.DeleteMapping(oid);
					}
					Logger.Info("Updated " + toSave.Count + " IPTV channels");
				}
				catch (Exception ex)
				{
					Logger.Error("Unexpected error updating M3U: " + ex.ToString());
				}
			});
		}

		public string GetMultiAvailable()
		{
			return MultiAvailable(this, oid);
		}

		public string GetResourceIdentifier()
		{
			return "IPTV:" + M3U;
		}

		public string GetStatus(string deviceFriendlyName)
		{
			lock (this)
				return ExtrasRecorder.GetStatus(oid, deviceFriendlyName, activeStreamTargets);
		}

		/// <summary>
		/// The channels of the source that the recorder could tune now, as the engine's
		/// GetMultiAvailable answers.
		/// </summary>
		internal static string MultiAvailable(IRecorder recorder, int oid)
		{
			string xml = "<Available>";
			foreach (Channel channel in Channel.LoadForCaptureSource(oid))
			{
				if (recorder.IsLiveTVPossibleNow(channel, 0))
					xml += "<ChannelOID>" + channel.OID + "</ChannelOID>";
			}
			return xml + "</Available>";
		}

		public bool IsActiveHandle(int handle)
		{
			lock (this)
			{
				return activeStreamTargets.ContainsKey(handle);
			}
		}

		private List<string> ConnectionsInUse(int ignoreHandle)
		{
			List<string> urls = new List<string>();
			foreach (int handle in activeStreamUrls.Keys)
			{
				if (handle != (ignoreHandle & 0xFFFF) && !urls.Contains(activeStreamUrls[handle]))
					urls.Add(activeStreamUrls[handle]);
			}
			return urls;
		}

		public bool IsLiveTVPossibleNow(Channel channel, int ignoreHandle)
		{
			ChannelMapping mapping = channel.GetChannelMapping(oid);
			if (mapping == null)
				return false;
			lock (this)
			{
				List<string> urls = ConnectionsInUse(ignoreHandle);
				return urls.Contains(GetURL(mapping)) || urls.Count < MaxConnections;
			}
		}

		/// <summary>
		/// Whether, at each moment of the required recording, the recordings running together need no
		/// more distinct URLs than MaxConnections. Recordings whose channel or mapping is gone are skipped.
		/// </summary>
		public bool IsMultiRecordPossible(ScheduledRecording requiredRecording, List<ScheduledRecording> overlappingRecordings)
		{
			Dictionary<ScheduledRecording, string> urls = new Dictionary<ScheduledRecording, string>();
			foreach (ScheduledRecording rec in overlappingRecordings)
			{
				Channel channel = Channel.LoadByOID(rec.ChannelOID);
				ChannelMapping mapping = channel == null ? null : channel.GetChannelMapping(oid);
				if (mapping != null)
					urls[rec] = GetURL(mapping);
			}
			urls[requiredRecording] = GetURL(Channel.LoadByOID(requiredRecording.ChannelOID).GetChannelMapping(oid));
			// Most run together at the start of one of them (or of the required one).
			foreach (ScheduledRecording at in urls.Keys)
			{
				DateTime moment = at.StartTime.AddMinutes(-at.PrePadding);
				if (moment >= requiredRecording.StartTime.AddMinutes(-requiredRecording.PrePadding) &&
					urls.Keys.Where(r => r.StartTime.AddMinutes(-r.PrePadding) <= moment && moment < r.EndTime.AddMinutes(r.PostPadding)).Select(r => urls[r]).Distinct().Count() > MaxConnections)
					return false;
			}
			return true;
		}

		public void LoadConfiguration(int captureSourceOID)
		{
			oid = captureSourceOID;
			DatabaseHelper db = DatabaseHelper.GetInstance();
			DbConnection conn = db.GetConnection();
			try
			{
				DbCommand cmd = db.CreateCommand(conn, "select * from IPTV_RECORDER where capture_source_oid=@oid");
				Visible.CaptureSource.AddParameter(db, cmd, "@oid", DbType.Int32, oid);
				DbDataReader reader = cmd.ExecuteReader();
				if (reader.Read())
				{
					M3U = reader.GetString(reader.GetOrdinal("m3u"));
					XMLTV = reader.GetString(reader.GetOrdinal("xmltv"));
					Groups = reader.GetString(reader.GetOrdinal("groups"));
					MaxConnections = reader.GetInt32(reader.GetOrdinal("max_connections"));
				}
				reader.Close();
			}
			finally
			{
				db.FreeConnection(conn);
			}
		}

		public void SaveConfiguration(DbConnection connection, int captureSourceOID)
		{
			oid = captureSourceOID;
			DatabaseHelper db = DatabaseHelper.GetInstance();
			DbCommand cmd = db.CreateCommand(connection, "insert or replace into IPTV_RECORDER (capture_source_oid, m3u, xmltv, groups, max_connections) values (@oid, @m3u, @xmltv, @groups, @max)");
			Visible.CaptureSource.AddParameter(db, cmd, "@oid", DbType.Int32, oid);
			Visible.CaptureSource.AddParameter(db, cmd, "@m3u", DbType.String, M3U);
			Visible.CaptureSource.AddParameter(db, cmd, "@xmltv", DbType.String, XMLTV);
			Visible.CaptureSource.AddParameter(db, cmd, "@groups", DbType.String, Groups);
			Visible.CaptureSource.AddParameter(db, cmd, "@max", DbType.Int32, MaxConnections);
			cmd.ExecuteNonQuery();
		}

		public bool RollTo(int handle, string filename)
		{
			lock (this)
			{
				if (activeRecorders.ContainsKey(handle))
				{
					activeRecorders[handle].RollTo(handle, filename);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Starts writing the channel's stream to target (a file, or "LIVE&amp;file" for a
		/// timeshift buffer) and returns the handle, or 0 with the reason.
		/// </summary>
		public int StartStream(ChannelMapping channelMapping, string target, out string reason)
		{
			reason = "";
			string url;
			try
			{
				url = GetURL(channelMapping);
			}
			catch (Exception)
			{
				reason = "Channel has no IPTV URL";
				return 0;
			}

			lock (this)
			{
				// A capture already reading this URL takes another target.
				foreach (int h in activeRecorders.Keys)
				{
					if (activeStreamUrls[h] == url)
					{
						GenericCapture shared = activeRecorders[h];
						int sharedHandle = shared.StartStream(target, out reason);
						if (sharedHandle != 0)
							AddHandle(sharedHandle, shared, url, target);
						return sharedHandle;
					}
				}

				if (ConnectionsInUse(0).Count + 1 > MaxConnections)
				{
					reason = "No free IPTV connection";
					return 0;
				}

				string args = "-hide_banner -loglevel error -i \"" + url + "\" -map 0 -c copy -f mpegts pipe:1";
				Logger.Debug("Running: ffmpeg " + IPTVLogging.ObfuscateForLogging(args));
				Process child;
				try
				{
					child = Process.Start(new ProcessStartInfo("ffmpeg", args)
					{
						UseShellExecute = false,
						CreateNoWindow = true,
						RedirectStandardOutput = true
					});
				}
				catch (Exception ex)
				{
					reason = "Unable to run ffmpeg: " + ex.Message;
					return 0;
				}

				GenericCapture capture = new GenericCapture();
				capture.BuildGraph("IPTV", 0, target, out reason);
				capture.SetBaseSource(new InputSourceBinaryReader(new BinaryReader(child.StandardOutput.BaseStream)));
				int handle = capture.StartStream(target, out reason);
				if (handle == 0)
				{
					StopChild(child);
					capture.Stop();
					return 0;
				}
				activeStreamChild[capture] = child;
				AddHandle(handle, capture, url, target);
				return handle;
			}
		}

		private void AddHandle(int handle, GenericCapture capture, string url, string target)
		{
			activeStreamTargets[handle] = target;
			activeStreamUrls[handle] = url;
			activeRecorders[handle] = capture;
		}

		private static void StopChild(Process child)
		{
			try
			{
				if (!child.HasExited)
				{
					child.Kill();
					child.WaitForExit(1500);
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Unexpected error stopping ffmpeg: " + ex.Message);
			}
		}

		public void StopAllStreams()
		{
			List<int> handles;
			lock (this)
			{
				handles = new List<int>(activeStreamTargets.Keys);
			}
			foreach (int handle in handles)
				StopStream(handle);
		}

		public bool StopStream(int streamHandle)
		{
			lock (this)
			{
				activeStreamTargets.Remove(streamHandle);
				activeStreamUrls.Remove(streamHandle);
				if (!activeRecorders.ContainsKey(streamHandle))
					return false;

				GenericCapture capture = activeRecorders[streamHandle];
				activeRecorders.Remove(streamHandle);
				bool last = !activeRecorders.ContainsValue(capture);
				// ffmpeg goes first, so the reader of its output is not left waiting on the pipe.
				if (last && activeStreamChild.ContainsKey(capture))
				{
					StopChild(activeStreamChild[capture]);
					activeStreamChild.Remove(capture);
				}
				capture.StopStream(streamHandle);
				if (last)
				{
					capture.Stop();
					capture.DestroyGraph();
				}
			}
			return true;
		}

		public bool StreamsAreActive()
		{
			lock (this)
			{
				return activeStreamTargets.Count > 0;
			}
		}

		/// <summary>
		/// Not supported: a channel change is a new stream.
		/// </summary>
		public int SwitchStream(Channel channel, ChannelMapping channelMapping, int ignoreHandle, string target)
		{
			return 0;
		}
	}
}
