using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NorveRix;
using TalneNia.Visible;

namespace TalneNia
{
	/// <summary>
	/// The recording engine, run in the server process. It holds the capture sources and their
	/// recorders, starts each pending ScheduledRecording at its start minus pre-padding on a
	/// source that can take it and stops it at its end plus post-padding, keeps live TV streams
	/// alive while their clients renew them, and updates the guide once a day.
	/// Stream handles carry the capture source OID in their upper 16 bits and the recorder's
	/// own handle in the lower 16.
	/// </summary>
	public class RecordingService : EPGManager.IEPGUpdateCallback
	{
		private static RecordingService instance = null;

		private class ActiveRecording
		{
			public ScheduledRecording recording;
			public CaptureSource source;
			public int handle;
		}

		private class LiveStream
		{
			public int handle;
			public CaptureSource source;
			public int channelOID;
			public string target;
			public DateTime started;
			public DateTime lastRenewal;
			public int keptRecordingOID;
		}

		private List<CaptureSource> captureSources = new List<CaptureSource>();
		private List<ScheduledRecording> schedule = new List<ScheduledRecording>();
		private Dictionary<int, ActiveRecording> activeRecordings = new Dictionary<int, ActiveRecording>();
		private Dictionary<int, LiveStream> liveStreams = new Dictionary<int, LiveStream>();
		private Dictionary<int, LiveStream> stoppedStreams = new Dictionary<int, LiveStream>();

		private Timer timer;
		private int ticking = 0;
		private bool suspended = false;
		private bool shuttingDown = false;
		private bool epgUpdating = false;
		private DateTime nextEPGUpdate = DateTime.MaxValue;

		private DateTime lastRecordingListChangeTime = DateTime.UtcNow;
		private DateTime lastResumeChangeTime = DateTime.UtcNow;

		public RecordingService()
		{
			instance = this;
		}

		/// <summary>
		/// The engine running in this process, or null.
		/// </summary>
		public static RecordingService GetInstance()
		{
			return instance;
		}

		public void Startup()
		{
			Logger.Info("Recording service starting");
			shuttingDown = false;
			if (!SettingsHelper.GetInstance().GetSetting("/onlyexistingdevices", false))
				CaptureSource.UpdateDevices();

			// Recordings left "in progress" by an earlier run are over: what they wrote is kept.
			foreach (ScheduledRecording recording in ScheduledRecording.LoadAll(true))
			{
				if (recording.Status == RecordingStatus.Recording)
					FinishRecording(recording, "Interrupted");
			}

			ReloadSettings();
			ReloadEPGUpdateTime();
			if (!HasFutureListings())
				nextEPGUpdate = DateTime.Now;
			timer = new Timer(Tick, null, 1000, 1000);
		}

		public void Shutdown()
		{
			Logger.Info("Recording service shutting down");
			shuttingDown = true;
			if (timer != null)
				timer.Dispose();
			timer = null;
			lock (this)
			{
				foreach (int handle in liveStreams.Keys.ToList())
					StopStream(handle);
				foreach (ActiveRecording active in activeRecordings.Values.ToList())
					StopRecording(active, "Server shut down");
			}
			if (instance == this)
				instance = null;
		}

		/// <summary>
		/// Before the machine sleeps: what is recording stops, and nothing starts until Resume.
		/// </summary>
		public void Suspend()
		{
			Logger.Info("Recording service suspending");
			lock (this)
			{
				suspended = true;
				foreach (int handle in liveStreams.Keys.ToList())
					StopStream(handle);
				foreach (ActiveRecording active in activeRecordings.Values.ToList())
					StopRecording(active, "Suspended");
			}
		}

		public void Resume()
		{
			Logger.Info("Recording service resuming");
			lock (this)
			{
				suspended = false;
			}
			ReloadSchedule();
		}

		/// <summary>
		/// Reads the capture sources again: new ones are added and the settings of the others
		/// reloaded into the recorders in use; then the schedule is reloaded with them.
		/// </summary>
		public void ReloadSettings()
		{
			List<CaptureSource> loaded = CaptureSource.LoadAll();
			lock (this)
			{
				List<CaptureSource> sources = new List<CaptureSource>();
				foreach (CaptureSource source in loaded)
				{
					CaptureSource cached = captureSources.Find(s => s.OID == source.OID);
					if (cached != null && cached.Recorder != null && source.Recorder != null && cached.Recorder.GetType() == source.Recorder.GetType())
					{
						cached.Recorder.LoadConfiguration(source.OID);
						source.Recorder = cached.Recorder;
					}
					if (source.Recorder != null)
						sources.Add(source);
				}
				captureSources = sources;
			}
			ReloadSchedule();
		}

		public IRecorder GetCachedRecorder(int captureSourceOID)
		{
			lock (this)
			{
				CaptureSource source = captureSources.Find(s => s.OID == captureSourceOID);
				return source == null ? null : source.Recorder;
			}
		}

		#region Schedule

		private static DateTime PaddedStart(ScheduledRecording recording)
		{
			return recording.StartTime.AddMinutes(-recording.PrePadding);
		}

		private static DateTime PaddedEnd(ScheduledRecording recording)
		{
			return recording.EndTime.AddMinutes(recording.PostPadding);
		}

		private static bool Overlaps(ScheduledRecording a, ScheduledRecording b)
		{
			return PaddedStart(a) < PaddedEnd(b) && PaddedStart(b) < PaddedEnd(a);
		}

		private static bool Fits(CaptureSource source, ScheduledRecording recording, List<ScheduledRecording> assigned)
		{
			List<ScheduledRecording> overlapping = assigned.FindAll(r => Overlaps(r, recording));
			if (overlapping.Count == 0)
				return true;
			IMultiRecord multi = source.Recorder as IMultiRecord;
			return multi != null && multi.IsMultiRecordPossible(recording, overlapping);
		}

		/// <summary>
		/// Gives each recording (those in progress first, then by start time) the first source, by
		/// priority, that can record its channel alongside what that source already has at the
		/// time. Recordings no source can take are returned in conflicts.
		/// </summary>
		private static Dictionary<int, List<ScheduledRecording>> Allocate(List<CaptureSource> sources, List<ScheduledRecording> recordings, List<ScheduledRecording> conflicts)
		{
			Dictionary<int, List<ScheduledRecording>> assigned = new Dictionary<int, List<ScheduledRecording>>();
			foreach (CaptureSource source in sources)
				assigned[source.OID] = new List<ScheduledRecording>();

			List<ScheduledRecording> ordered = recordings.OrderBy(r => r.Status == RecordingStatus.Recording ? 0 : 1).ThenBy(r => PaddedStart(r)).ThenBy(r => r.OID).ToList();
			foreach (ScheduledRecording recording in ordered)
			{
				CaptureSource chosen = null;
				if (recording.Status == RecordingStatus.Recording && assigned.ContainsKey(recording.CaptureSourceOID))
					chosen = sources.Find(s => s.OID == recording.CaptureSourceOID && s.CanRecord(recording));
				foreach (CaptureSource source in sources)
				{
					if (chosen != null)
						break;
					if (source.CanRecord(recording) && Fits(source, recording, assigned[source.OID]))
						chosen = source;
				}
				if (chosen == null)
				{
					conflicts.Add(recording);
					continue;
				}
				recording.CaptureSourceOID = chosen.OID;
				assigned[chosen.OID].Add(recording);
			}
			return assigned;
		}

		private static List<ScheduledRecording> LoadSchedulable()
		{
			return ScheduledRecording.LoadAll(true).FindAll(r => r.Status == RecordingStatus.Pending || r.Status == RecordingStatus.Conflict || r.Status == RecordingStatus.Recording);
		}

		/// <summary>
		/// The recordings that stop one on the channel between the times from being recorded,
		/// grouped by the capture source they hold; empty when a source is free for it.
		/// </summary>
		public static Dictionary<string, List<ScheduledRecording>> FindConflicts(int channelOID, DateTime startTime, DateTime endTime)
		{
			Dictionary<string, List<ScheduledRecording>> result = new Dictionary<string, List<ScheduledRecording>>();
			List<CaptureSource> sources = CaptureSource.LoadAll().FindAll(s => s.Recorder != null);
			List<ScheduledRecording> recordings = LoadSchedulable().FindAll(r => r.Status != RecordingStatus.Conflict);
			Dictionary<int, List<ScheduledRecording>> assigned = Allocate(sources, recordings, new List<ScheduledRecording>());

			ScheduledRecording wanted = new ScheduledRecording() { ChannelOID = channelOID, StartTime = startTime.ToUniversalTime(), EndTime = endTime.ToUniversalTime() };
			List<CaptureSource> possible = sources.FindAll(s => s.CanRecord(wanted));
			if (possible.Exists(s => Fits(s, wanted, assigned[s.OID])))
				return result;
			foreach (CaptureSource source in possible)
			{
				List<ScheduledRecording> clashing = assigned[source.OID].FindAll(r => Overlaps(r, wanted));
				if (clashing.Count > 0)
					result[source.Name] = clashing;
			}
			return result;
		}

		/// <summary>
		/// Reads the pending recordings again and gives each a capture source; those that none
		/// can take are marked Conflict (and those freed again Pending). Recordings in progress
		/// whose row was cancelled or deleted stop.
		/// </summary>
		public void ReloadSchedule()
		{
			lock (this)
			{
				foreach (ActiveRecording active in activeRecordings.Values.ToList())
				{
					ScheduledRecording stored = ScheduledRecording.LoadByOID(active.recording.OID);
					if (stored == null || stored.Status == RecordingStatus.Cancelled)
					{
						Logger.Info("Recording " + active.recording.Name + " was cancelled");
						StopRecording(active, "Cancelled");
					}
					else
					{
						stored.Status = RecordingStatus.Recording;
						active.recording = stored;
					}
				}

				List<ScheduledRecording> recordings = LoadSchedulable();
				List<ScheduledRecording> conflicts = new List<ScheduledRecording>();
				Dictionary<int, int> before = recordings.ToDictionary(r => r.OID, r => r.CaptureSourceOID);
				Allocate(captureSources.FindAll(s => s.Enabled && s.Present), recordings, conflicts);

				List<ScheduledRecording> pending = new List<ScheduledRecording>();
				foreach (ScheduledRecording recording in recordings)
				{
					if (recording.Status == RecordingStatus.Recording)
						continue;
					RecordingStatus status = conflicts.Contains(recording) ? RecordingStatus.Conflict : RecordingStatus.Pending;
					if (status != recording.Status || before[recording.OID] != recording.CaptureSourceOID)
					{
						if (status == RecordingStatus.Conflict)
							Logger.Info("Recording " + recording.Name + " at " + recording.StartTime.ToLocalTime() + " is in conflict");
						recording.Status = status;
						recording.Save();
					}
					if (status == RecordingStatus.Pending)
						pending.Add(recording);
				}
				schedule = pending;
				lastRecordingListChangeTime = DateTime.UtcNow;
			}
		}

		#endregion

		#region Recording

		private static string SafeName(string name)
		{
			foreach (char c in Path.GetInvalidFileNameChars().Concat(new char[] { ':', '?', '*', '"', '<', '>', '|', '\\', '/' }))
				name = name.Replace(c.ToString(), "");
			name = name.Trim();
			return name == "" ? "Recording" : name;
		}

		/// <summary>
		/// The recording directory, or the extra one named by the recording's directory ID
		/// (ExtraRecordingDirectories is "name~path~name~path...").
		/// </summary>
		public static string GetRecordingDirectory(string recordingDirectoryID)
		{
			string directory = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/RecordingDirectory", "C:\\temp\\");
			if (!String.IsNullOrEmpty(recordingDirectoryID))
			{
				string[] parts = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ExtraRecordingDirectories", "none").Split(new char[] { '~' }, StringSplitOptions.RemoveEmptyEntries);
				string id = recordingDirectoryID.Trim('[', ']');
				for (int i = 0; i + 1 < parts.Length; i += 2)
				{
					if (parts[i] == id)
						directory = parts[i + 1];
				}
			}
			if (!directory.EndsWith(Path.DirectorySeparatorChar.ToString()))
				directory += Path.DirectorySeparatorChar;
			return directory;
		}

		private static string GetRecordingDirectoryID(ScheduledRecording recording)
		{
			try
			{
				if (!String.IsNullOrEmpty(recording.MatchRules))
				{
					System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
					doc.LoadXml(recording.MatchRules);
					System.Xml.XmlNode node = doc.SelectSingleNode("/Rules/RecordingDirectoryID");
					if (node != null)
						return node.InnerText;
				}
			}
			catch (Exception)
			{
			}
			return null;
		}

		/// <summary>
		/// &lt;directory&gt;&lt;show&gt;/&lt;show&gt;[_SxxEyy]_yyyy-MM-dd_HHmmssff.ts, the time being the
		/// local start time.
		/// </summary>
		private static string GetRecordingFilename(ScheduledRecording recording)
		{
			string show = SafeName(recording.Name);
			string name = show;
			if (SettingsHelper.GetInstance().GetSetting("/Settings/Recording/UseSeasonEpisodeNamingIfPossible", true) && !String.IsNullOrEmpty(recording.CachedEventDetails))
			{
				try
				{
					EPGEvent evt = EPGEvent.Parse(recording.CachedEventDetails);
					if (evt.Season > 0 && evt.Episode > 0)
						name += "_S" + evt.Season.ToString("D2") + "E" + evt.Episode.ToString("D2");
				}
				catch (Exception)
				{
				}
			}
			string directory = GetRecordingDirectory(GetRecordingDirectoryID(recording)) + show + Path.DirectorySeparatorChar;
			return directory + name + "_" + DateTime.Now.ToString("yyyy-MM-dd_HHmmssff", CultureInfo.InvariantCulture) + ".ts";
		}

		private void StartRecording(ScheduledRecording recording)
		{
			Channel channel = Channel.LoadByOID(recording.ChannelOID);
			if (channel == null)
			{
				recording.Status = RecordingStatus.Failed;
				recording.FailureReason = "Channel not found";
				recording.Save();
				lastRecordingListChangeTime = DateTime.UtcNow;
				return;
			}

			// The source the schedule gave it first, then the others by priority.
			List<CaptureSource> candidates = captureSources.FindAll(s => s.Enabled && s.Present && channel.GetChannelMapping(s.OID) != null)
				.OrderBy(s => s.OID == recording.CaptureSourceOID ? 0 : 1).ToList();
			string filename = GetRecordingFilename(recording);
			string reason = "No capture source can record " + channel.Name;
			foreach (CaptureSource source in candidates)
			{
				List<ScheduledRecording> busy = activeRecordings.Values.Where(a => a.source.OID == source.OID).Select(a => a.recording).ToList();
				if (!Fits(source, recording, busy))
					continue;
				Directory.CreateDirectory(Path.GetDirectoryName(filename));
				ChannelMapping mapping = channel.GetChannelMapping(source.OID);
				int handle = source.Recorder.StartStream(mapping, filename, out reason);
				if (handle == 0 && liveStreams.Values.Any(l => l.source.OID == source.OID))
				{
					// Recordings come before live TV.
					foreach (LiveStream live in liveStreams.Values.Where(l => l.source.OID == source.OID).ToList())
					{
						Logger.Info("Stopping live TV on " + source.Name + " for recording " + recording.Name);
						StopStream(live.handle);
					}
					handle = source.Recorder.StartStream(mapping, filename, out reason);
				}
				if (handle == 0)
				{
					Logger.Warn("Unable to record " + recording.Name + " on " + source.Name + ": " + reason);
					continue;
				}

				Logger.Info("Recording " + recording.Name + " on " + source.Name + " to " + filename);
				recording.CaptureSourceOID = source.OID;
				recording.Filename = filename;
				recording.Status = RecordingStatus.Recording;
				recording.FailureReason = "";
				recording.Save();
				activeRecordings[recording.OID] = new ActiveRecording() { recording = recording, source = source, handle = handle };
				lastRecordingListChangeTime = DateTime.UtcNow;
				StartParallelExtraction(filename);
				return;
			}

			Logger.Error("Recording " + recording.Name + " failed: " + reason);
			recording.Status = RecordingStatus.Failed;
			recording.FailureReason = reason;
			recording.Save();
			lastRecordingListChangeTime = DateTime.UtcNow;
		}

		private void StopRecording(ActiveRecording active, string reason)
		{
			active.source.Recorder.StopStream(active.handle);
			activeRecordings.Remove(active.recording.OID);
			ScheduledRecording stored = ScheduledRecording.LoadByOID(active.recording.OID);
			if (stored != null)
				FinishRecording(stored, reason);
			lastRecordingListChangeTime = DateTime.UtcNow;
		}

		/// <summary>
		/// A recording that wrote data is Completed, else Failed with the reason. Completing one
		/// of a recurring recording that keeps N removes the oldest beyond N.
		/// </summary>
		private void FinishRecording(ScheduledRecording recording, string reason)
		{
			long size = File.Exists(recording.Filename) ? new FileInfo(recording.Filename).Length : 0;
			recording.Size = size;
			recording.Status = size > 0 ? RecordingStatus.Completed : RecordingStatus.Failed;
			recording.FailureReason = size > 0 ? "" : (reason ?? "No data received");
			recording.Save();
			Logger.Info("Recording " + recording.Name + " ended: " + recording.Status + " (" + size + " bytes)");
			if (recording.Status == RecordingStatus.Completed)
				PostProcessing.Start(recording);

			if (recording.Status == RecordingStatus.Completed && recording.RecurrenceOID != 0)
			{
				RecurringRecording recurring = RecurringRecording.LoadByOID(recording.RecurrenceOID);
				if (recurring != null && recurring.Keep > 0)
				{
					List<ScheduledRecording> kept = ScheduledRecording.LoadAllForRecurrenceOID(recurring.OID).FindAll(r => r.Status == RecordingStatus.Completed);
					for (int i = 0; i < kept.Count - recurring.Keep; i++)
					{
						Logger.Info("Keeping " + recurring.Keep + " of " + recurring.Name + ": deleting " + kept[i].Filename);
						DeleteRecording(kept[i]);
					}
				}
			}
		}

		private void Tick(object state)
		{
			if (Interlocked.Exchange(ref ticking, 1) == 1)
				return;
			try
			{
				lock (this)
				{
					if (!suspended && !shuttingDown)
					{
						DateTime now = DateTime.UtcNow;
						foreach (ActiveRecording active in activeRecordings.Values.ToList())
						{
							if (now >= PaddedEnd(active.recording))
								StopRecording(active, null);
						}
						foreach (ScheduledRecording recording in schedule.ToList())
						{
							if (now >= PaddedStart(recording))
							{
								schedule.Remove(recording);
								if (now < PaddedEnd(recording))
									StartRecording(recording);
								else
								{
									recording.Status = RecordingStatus.Failed;
									recording.FailureReason = "Missed";
									recording.Save();
									lastRecordingListChangeTime = DateTime.UtcNow;
								}
							}
						}
						int liveStreamTimeoutSeconds = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/LiveStreamTimeout", 60);
						foreach (LiveStream live in liveStreams.Values.ToList())
						{
							if (live.lastRenewal.AddSeconds(liveStreamTimeoutSeconds) < now)
							{
								Logger.Info("Live stream " + live.handle.ToString("X") + " was not renewed: stopping it");
								StopStream(live.handle);
								CleanTempFilesForHandle(live.handle);
							}
						}
					}
				}
				if (DateTime.Now >= nextEPGUpdate && !epgUpdating && !suspended && !shuttingDown)
				{
					epgUpdating = true;
					nextEPGUpdate = nextEPGUpdate.AddDays(1) > DateTime.Now ? nextEPGUpdate.AddDays(1) : DateTime.Now.AddDays(1);
					Task.Run(() => UpdateEPG());
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Unexpected error in the recording service: " + ex.ToString());
			}
			finally
			{
				ticking = 0;
			}
		}

		#endregion

		#region EPG

		/// <summary>
		/// The guide is updated daily at /Settings/General/EPGUpdateTime ("HH:mm", local; 03:00
		/// when not set).
		/// </summary>
		public void ReloadEPGUpdateTime()
		{
			string setting = SettingsHelper.GetInstance().GetSetting("/Settings/General/EPGUpdateTime", "");
			DateTime time;
			if (!DateTime.TryParseExact(setting, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
				time = DateTime.Today.AddHours(3);
			DateTime next = DateTime.Today.Add(time.TimeOfDay);
			if (next <= DateTime.Now)
				next = next.AddDays(1);
			nextEPGUpdate = next;
			Logger.Debug("Next guide update: " + nextEPGUpdate);
		}

		/// <summary>
		/// The distinct titles of the coming listings that are like the pattern, in order.
		/// </summary>
		private static List<string> LoadComingTitles(string pattern)
		{
			List<string> titles = new List<string>();
			DatabaseHelper db = DatabaseHelper.GetInstance();
			System.Data.Common.DbConnection conn = db.GetConnection();
			try
			{
				System.Data.Common.DbCommand cmd = db.CreateCommand(conn, "select distinct title from EPG_EVENT where title like @pattern and end_time>@now order by title");
				CaptureSource.AddParameter(db, cmd, "@pattern", System.Data.DbType.String, pattern);
				CaptureSource.AddParameter(db, cmd, "@now", System.Data.DbType.DateTime, DateTime.UtcNow);
				using (System.Data.Common.DbDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						if (!reader.IsDBNull(0))
							titles.Add(reader.GetString(0));
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Unexpected error loading titles: " + ex.Message);
			}
			db.FreeConnection(conn);
			return titles;
		}

		private static bool HasFutureListings()
		{
			return LoadComingTitles("%").Count > 0 ||
				Channel.LoadAll().TrueForAll(c => c.EPGSource != "XMLTV" && c.EPGSource != "Schedules Direct");
		}

		public bool SetEPGUpdateStatus(string status)
		{
			Logger.Debug("Guide update: " + status);
			return !shuttingDown;
		}

		/// <summary>
		/// Starts a guide update now (unless one runs); false when one was already running.
		/// </summary>
		public bool UpdateEPGNow()
		{
			lock (this)
			{
				if (epgUpdating)
					return false;
				epgUpdating = true;
			}
			Task.Run(() => UpdateEPG());
			return true;
		}

		/// <summary>
		/// Each configured guide source in turn, its listings stored as it delivers them: XMLTV,
		/// the Schedules Direct JSON service once it has an account, and the older XTVD download
		/// once its lineups were fetched (schedulesdirect.xml).
		/// </summary>
		private void UpdateEPG()
		{
			try
			{
				Logger.Info("Updating the guide");
				var sources = new List<(string name, Func<Dictionary<Channel, List<EPGEvent>>> update)>();
				sources.Add(("XMLTV", () => new XmltvEPGSource().UpdateEPG(this)));
				if (SchedulesDirectJSONEPGSource.GetStoredUsername() != "")
					sources.Add(("Schedules Direct", () => new SchedulesDirectJSONEPGSource().UpdateEPG(this)));
				if (File.Exists(SettingsHelper.GetInstance().GetDataDirectory() + "schedulesdirect.xml"))
					sources.Add(("Schedules Direct XTVD", () => new SchedulesDirectEPGSource().UpdateEPG(this)));
				// The broadcast guide (DVB/ATSC EIT, Freesat) of the channels that use it; it saves multiplex by multiplex.
				sources.Add(("DVB/ATSC EPG", () => new DVBEPGSource().UpdateEPG(this)));
				foreach (var source in sources)
				{
					if (!SetEPGUpdateStatus("Updating from " + source.name))
						break;
					Dictionary<Channel, List<EPGEvent>> listings = source.update();
					EPGManager.GetInstance().SaveChannelListings(listings);
					Logger.Info("Guide updated from " + source.name + ": " + listings.Values.Sum(l => l.Count) + " listings for " + listings.Count + " channels");
				}
				SetEPGUpdateStatus("");
				RecordingServiceProxy proxy = RecordingServiceProxy.GetServiceInstance();
				proxy.UpdateOneOffRecordings();
				proxy.UpdateAllRecurringRecordings();
			}
			catch (Exception ex)
			{
				Logger.Error("Unexpected error updating the guide: " + ex.ToString());
			}
			epgUpdating = false;
		}

		#endregion

		#region Live streams

		/// <summary>
		/// Starts the channel on the first source, by priority, that can show it now, into target
		/// ("LIVE&amp;file" for a timeshift buffer; a bare name goes in LiveTVBufferDirectory).
		/// The previous handle, if any, is stopped first. Returns 0 with the reason when no
		/// source can.
		/// </summary>
		public int StartStream(int channelOID, string target, int previousHandle, out ChannelMapping channelMapping, out string reason)
		{
			channelMapping = null;
			reason = "No capture source available";
			if (previousHandle != 0)
				StopStream(previousHandle);

			Channel channel = Channel.LoadByOID(channelOID);
			if (channel == null)
			{
				reason = "Channel not found";
				return 0;
			}

			bool live = target.StartsWith("LIVE&");
			string file = live ? target.Substring(5) : target;
			if (!Path.IsPathRooted(file))
			{
				string buffer = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/LiveTVBufferDirectory", GetRecordingDirectory(null));
				file = Path.Combine(buffer, file);
			}
			target = (live ? "LIVE&" : "") + file;

			lock (this)
			{
				if (suspended)
				{
					reason = "Suspended";
					return 0;
				}
				foreach (CaptureSource source in captureSources)
				{
					ChannelMapping mapping = channel.GetChannelMapping(source.OID);
					if (!source.Enabled || !source.Present || mapping == null || !source.Recorder.IsLiveTVPossibleNow(channel, 0))
						continue;
					Directory.CreateDirectory(Path.GetDirectoryName(file));
					int recorderHandle = source.Recorder.StartStream(mapping, target, out reason);
					if (recorderHandle == 0)
						continue;
					int handle = (source.OID << 16) | (recorderHandle & 0xFFFF);
					liveStreams[handle] = new LiveStream() { handle = handle, source = source, channelOID = channelOID, target = target, started = DateTime.UtcNow, lastRenewal = DateTime.UtcNow };
					channelMapping = mapping;
					reason = "";
					Logger.Info("Live stream " + handle.ToString("X") + ": " + channel.Name + " on " + source.Name + " to " + file);
					return handle;
				}
			}
			return 0;
		}

		public bool RenewStream(int handle)
		{
			lock (this)
			{
				if (!liveStreams.ContainsKey(handle))
					return false;
				liveStreams[handle].lastRenewal = DateTime.UtcNow;
				return true;
			}
		}

		public void StopStream(int handle)
		{
			lock (this)
			{
				if (!liveStreams.ContainsKey(handle))
					return;
				LiveStream live = liveStreams[handle];
				liveStreams.Remove(handle);
				stoppedStreams[handle] = live;
				live.source.Recorder.StopStream(handle & 0xFFFF);
				Logger.Info("Live stream " + handle.ToString("X") + " stopped");
				if (live.keptRecordingOID != 0)
				{
					ScheduledRecording kept = ScheduledRecording.LoadByOID(live.keptRecordingOID);
					if (kept != null)
					{
						kept.EndTime = DateTime.UtcNow;
						FinishRecording(kept, null);
						lastRecordingListChangeTime = DateTime.UtcNow;
					}
				}
			}
		}

		public StreamType GetStreamType(int handle)
		{
			return StreamType.Unknown;
		}

		/// <summary>
		/// Keeps the live stream's file as a recording of what the channel shows; returns its OID.
		/// </summary>
		public int KeepCurrentStreamFile(int handle)
		{
			lock (this)
			{
				if (!liveStreams.ContainsKey(handle))
					return 0;
				LiveStream live = liveStreams[handle];
				if (live.keptRecordingOID != 0)
					return live.keptRecordingOID;
				Channel channel = Channel.LoadByOID(live.channelOID);
				EPGEvent now = EPGEvent.GetListingsForTimePeriodForChannel(channel, DateTime.UtcNow, DateTime.UtcNow.AddSeconds(1)).FirstOrDefault();
				ScheduledRecording recording = new ScheduledRecording();
				recording.Name = now != null ? now.Title : channel.Name;
				recording.ChannelOID = channel.OID;
				recording.ChannelName = channel.Name;
				recording.CaptureSourceOID = live.source.OID;
				recording.StartTime = live.started;
				recording.EndTime = now != null ? now.EndTime : DateTime.UtcNow;
				recording.EventOID = now != null ? now.OID : 0;
				recording.CachedEventDetails = now != null ? now.ToString() : "";
				recording.Filename = live.target.Replace("LIVE&", "");
				recording.Status = RecordingStatus.Recording;
				recording.Save();
				live.keptRecordingOID = recording.OID;
				lastRecordingListChangeTime = DateTime.UtcNow;
				return recording.OID;
			}
		}

		/// <summary>
		/// Deletes the buffer files a stopped live stream wrote (the file and its numbered
		/// segments), unless they were kept as a recording.
		/// </summary>
		public void CleanTempFilesForHandle(int handle)
		{
			LiveStream live;
			lock (this)
			{
				if (!stoppedStreams.TryGetValue(handle, out live))
					return;
				stoppedStreams.Remove(handle);
			}
			if (live.keptRecordingOID != 0)
				return;
			string file = live.target.Replace("LIVE&", "");
			try
			{
				// The segments are <name>-<n>.ts.
				string directory = Path.GetDirectoryName(file);
				string stem = Path.GetFileNameWithoutExtension(file);
				foreach (string candidate in Directory.GetFiles(directory, stem + "*"))
				{
					string rest = Path.GetFileName(candidate).Substring(stem.Length);
					if (rest == ".ts" || rest == ".ts.map" || (rest.StartsWith("-") && rest.EndsWith(".ts") && rest.Substring(1, rest.Length - 4).All(char.IsDigit)))
						File.Delete(candidate);
				}
			}
			catch (Exception ex)
			{
				Logger.Warn("Unable to delete live buffer " + file + ": " + ex.Message);
			}
		}

		#endregion

		#region Requests

		public void CancelRecording(ScheduledRecording scheduledRecording)
		{
			lock (this)
			{
				if (activeRecordings.ContainsKey(scheduledRecording.OID))
				{
					StopRecording(activeRecordings[scheduledRecording.OID], "Cancelled");
				}
				else
				{
					ScheduledRecording stored = ScheduledRecording.LoadByOID(scheduledRecording.OID);
					// One from a recurring rule stays as Cancelled, so the rule does not schedule it again.
					if (stored != null && stored.RecurrenceOID != 0)
					{
						stored.Status = RecordingStatus.Cancelled;
						stored.Save();
					}
					else if (stored != null)
						stored.Delete();
				}
			}
			ReloadSchedule();
		}

		/// <summary>
		/// Stops the recording if it is in progress, and removes its file (and the files beside it
		/// that share its name) and its row. A file that cannot go yet (being played) is deleted
		/// later by LazyDelete.
		/// </summary>
		public void DeleteRecording(ScheduledRecording scheduledRecording)
		{
			PostProcessing.TerminateProcessing(scheduledRecording.Filename ?? "");
			lock (this)
			{
				if (activeRecordings.ContainsKey(scheduledRecording.OID))
				{
					ActiveRecording active = activeRecordings[scheduledRecording.OID];
					active.source.Recorder.StopStream(active.handle);
					activeRecordings.Remove(scheduledRecording.OID);
				}
				if (!String.IsNullOrEmpty(scheduledRecording.Filename))
				{
					try
					{
						string directory = Path.GetDirectoryName(scheduledRecording.Filename);
						if (Directory.Exists(directory))
						{
							foreach (string file in Directory.GetFiles(directory, Path.GetFileNameWithoutExtension(scheduledRecording.Filename) + ".*"))
							{
								try
								{
									File.Delete(file);
								}
								catch (Exception)
								{
									LazyDelete.GetInstance().Delete(file);
								}
							}
							if (Directory.GetFileSystemEntries(directory).Length == 0 && directory.TrimEnd(Path.DirectorySeparatorChar) != GetRecordingDirectory(null).TrimEnd(Path.DirectorySeparatorChar))
								Directory.Delete(directory);
						}
					}
					catch (Exception ex)
					{
						Logger.Error("Unable to delete " + scheduledRecording.Filename + ": " + ex.Message);
					}
				}
				scheduledRecording.Delete();
				lastRecordingListChangeTime = DateTime.UtcNow;
			}
			ReloadSchedule();
		}

		/// <summary>
		/// Removes the recurring recording and its recordings still to come.
		/// </summary>
		public void CancelRecurring(int recurringRecordingOID)
		{
			RecurringRecording recurring = RecurringRecording.LoadByOID(recurringRecordingOID);
			if (recurring != null)
				recurring.Delete();
			ReloadSchedule();
		}

		/// <summary>
		/// &lt;Status&gt; with one Device element per capture source and its streams.
		/// </summary>
		public string GetServerStatus()
		{
			StringBuilder xml = new StringBuilder("<Status>\r\n");
			lock (this)
			{
				foreach (CaptureSource source in captureSources)
					xml.Append(source.Recorder.GetStatus(source.Name));
			}
			xml.Append("</Status>\r\n");
			return xml.ToString();
		}

		public string GetMultiAvailable(int captureSourceOID)
		{
			IRecorder recorder = GetCachedRecorder(captureSourceOID);
			return recorder == null ? null : recorder.GetMultiAvailable();
		}

		public DateTime GetLastRecordingListChangeTime()
		{
			return lastRecordingListChangeTime;
		}

		public DateTime GetLastResumeChangeTime()
		{
			return lastResumeChangeTime;
		}

		public List<KeyValuePair<string, string>> GetMediaInfo(string filename)
		{
			return MediaHelper.GetInfo(filename);
		}

		/// <summary>
		/// Writes the recording's .thumbnails file (a JPEG every 10 seconds, as ThumbnailCache
		/// reads) in the background.
		/// </summary>
		public void GenerateThumbnails(int recordingOID)
		{
			ScheduledRecording recording = ScheduledRecording.LoadByOID(recordingOID);
			if (recording == null || !File.Exists(recording.Filename))
				return;
			ThumbnailExtractor.StartThumbnailExtraction(recording.Filename);
		}

		/// <summary>
		/// With ExtractThumbnails "parallel" the thumbnails, and with GenerateTiming the timing
		/// index, are made while the recording is written (PostProcessing makes them for "post"),
		/// from when its first data has arrived.
		/// </summary>
		private static void StartParallelExtraction(string filename)
		{
			if (SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ExtractThumbnails", "parallel") != "parallel")
				return;
			Task.Run(() =>
			{
				for (int i = 0; i < 60 && !(File.Exists(filename) && new FileInfo(filename).Length > 0); i++)
					Thread.Sleep(1000);
				if (!File.Exists(filename))
					return;
				if (SettingsHelper.GetInstance().GetSetting("/Settings/Recording/GenerateTiming", true))
					TimingExtractor.StartTimingExtraction(filename, false);
				ThumbnailExtractor.StartThumbnailExtraction(filename);
			});
		}

		private static byte[] RunTool(string exe, string arguments)
		{
			try
			{
				System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo(exe, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
				using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(start))
				using (MemoryStream output = new MemoryStream())
				{
					process.StandardOutput.BaseStream.CopyTo(output);
					process.WaitForExit();
					return output.ToArray();
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Unable to run " + exe + ": " + ex.Message);
				return new byte[0];
			}
		}

		/// <summary>
		/// Answers the named questions of the clients (see the keys below); null for a key it
		/// does not know.
		/// </summary>
		public string GetExtraInfo(string key, string extra)
		{
			switch (key)
			{
				case "FileExists":
					return File.Exists(extra) ? "true" : "false";
				case "ResumePointsChanged":
					lastResumeChangeTime = DateTime.UtcNow;
					return "ok";
				case "/Settings/Recording/TimeshiftMode":
					return SettingsHelper.GetInstance().GetSetting(key, extra);
				case "FirstLetterSearch":
					{
						return String.Join("~", LoadComingTitles(extra.Replace("%", "").Replace("_", "") + "%"));
					}
				case "DownloadAsync":
					{
						string[] parts = extra.Split(new char[] { '~' }, 2);
						Task.Run(() =>
						{
							try
							{
								Directory.CreateDirectory(Path.GetDirectoryName(parts[0]));
								using (WebClient2 wc = new WebClient2(30000))
								{
									wc.DownloadFile(parts[1], parts[0]);
								}
							}
							catch (Exception ex)
							{
								Logger.Error("Unable to download " + IPTVLogging.HostOnlyForLogging(parts[1]) + ": " + ex.Message);
							}
						});
						return "ok";
					}
				case "SlipDuration":
					return SettingsHelper.GetInstance().GetSetting("/Settings/General/SlipSeconds", 1200).ToString();
				case "tag.info":
					{
						// The file's tags as JSON: title (also as track), artist, album, genre, and
						// position, the track number; empty when it has none.
						System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
						byte[] xml = RunTool("ffprobe", "-v quiet -show_format -of xml \"" + extra + "\"");
						if (xml.Length == 0)
							return "";
						doc.LoadXml(Encoding.UTF8.GetString(xml));
						Newtonsoft.Json.Linq.JObject tags = new Newtonsoft.Json.Linq.JObject();
						foreach (System.Xml.XmlElement tag in doc.SelectNodes("/ffprobe/format/tag"))
						{
							string name = tag.GetAttribute("key").ToLowerInvariant();
							string value = tag.GetAttribute("value");
							if (name == "title")
								tags["title"] = tags["track"] = value;
							else if (name == "track")
								tags["position"] = value.Split('/')[0];
							else if (name == "artist" || name == "album" || name == "genre")
								tags[name] = value;
						}
						return tags.Count > 0 ? tags.ToString() : "";
					}
				case "cover.art":
					{
						byte[] image = RunTool("ffmpeg", "-v quiet -i \"" + extra + "\" -an -c:v copy -frames:v 1 -f image2pipe -");
						return image.Length > 0 ? Convert.ToBase64String(image) : "";
					}
				case "comskip.info":
					{
						string comskip = Path.ChangeExtension(extra, ".txt");
						return File.Exists(comskip) ? File.ReadAllText(comskip) : "";
					}
				case "SignalStats":
					{
						bool locked = false;
						lock (this)
						{
							int oid;
							if (int.TryParse(extra, out oid))
								locked = activeRecordings.Values.Any(a => a.source.OID == oid) || liveStreams.Values.Any(l => l.source.OID == oid);
						}
						return "<Signal><Locked>" + (locked ? "true" : "false") + "</Locked><Quality>" + (locked ? 100 : 0) + "</Quality><Strength>" + (locked ? 100 : 0) + "</Strength></Signal>";
					}
			}
			return null;
		}

		#endregion
	}
}
