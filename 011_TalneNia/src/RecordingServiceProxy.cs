using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using NorveRix;

namespace TalneNia
{
	/// <summary>
	/// How clients and tools use the recording engine. Scheduling is done here, through the data
	/// model, after which the engine reloads its schedule; everything else goes to the engine
	/// itself: in the server process directly (GetServiceInstance), elsewhere through the
	/// server's /api (GetInstance when no engine runs in this process).
	/// </summary>
	public class RecordingServiceProxy : IScheduleHelper
	{
		private static RecordingServiceProxy serviceInstance = null;
		private static RecordingServiceProxy remoteInstance = null;

		private IRecordingService service;

		private RecordingServiceProxy(IRecordingService service)
		{
			this.service = service;
		}

		/// <summary>
		/// The proxy over the engine running in this process.
		/// </summary>
		public static RecordingServiceProxy GetServiceInstance()
		{
			if (serviceInstance == null)
			{
				serviceInstance = new RecordingServiceProxy(new RecordingRemote());
				// In the server process the request handlers and web sessions schedule through it.
				ScheduleHelperFactory.SetScheduleHelper(serviceInstance);
			}
			return serviceInstance;
		}

		/// <summary>
		/// The engine of this process when it runs one, else the server's.
		/// </summary>
		public static RecordingServiceProxy GetInstance()
		{
			if (RecordingService.GetInstance() != null)
				return GetServiceInstance();
			if (remoteInstance == null)
				remoteInstance = new RecordingServiceProxy(RecordingServiceRemote.GetInstance());
			return remoteInstance;
		}

		#region Engine

		public int StartStream(int channelOID, string target, int previousHandle, out ChannelMapping channelMapping, out string reason)
		{
			return service.StartStream(channelOID, target, previousHandle, out channelMapping, out reason);
		}

		public bool RenewStream(int handle)
		{
			return service.RenewStream(handle);
		}

		public void StopStream(int handle)
		{
			service.StopStream(handle);
		}

		public int KeepCurrentStreamFile(int handle)
		{
			return service.KeepCurrentStreamFile(handle);
		}

		public void CleanTempFilesForHandle(int handle)
		{
			service.CleanTempFilesForHandle(handle);
		}

		public string GetExtraInfo(string key, string arg)
		{
			return service.GetExtraInfo(key, arg);
		}

		public void ReloadSettings()
		{
			service.ReloadSettings();
		}

		public void ReloadSchedule()
		{
			service.ReloadSchedule();
		}

		public void CancelRecording(ScheduledRecording scheduledRecording)
		{
			service.CancelRecording(scheduledRecording);
		}

		public void DeleteRecording(ScheduledRecording scheduledRecording)
		{
			service.DeleteRecording(scheduledRecording);
		}

		public void CancelRecurring(RecurringRecording recurringRecording)
		{
			service.CancelRecurring(recurringRecording.OID);
		}

		public void ArchiveRecording(ScheduledRecording scheduledRecording, string recordingDirectoryID)
		{
			service.ArchiveRecording(scheduledRecording, recordingDirectoryID);
		}

		public void GenerateThumbnails(int recordingOID)
		{
			service.GenerateThumbnails(recordingOID);
		}

		public List<KeyValuePair<string, string>> GetMediaInfo(string filename)
		{
			return service.GetMediaInfo(filename);
		}

		public DateTime GetLastRecordingListChangeTime()
		{
			return service.GetLastRecordingListChangeTime();
		}

		public DateTime GetLastResumeChangeTime()
		{
			return service.GetLastResumeChangeTime();
		}

		public string GetServerStatus()
		{
			return service.GetServerStatus();
		}

		public string GetMultiAvailable(int captureSourceOID)
		{
			return service.GetMultiAvailable(captureSourceOID);
		}

		public void FlushLogs()
		{
			service.FlushLogs();
		}

		public void OnResume()
		{
			service.OnResume();
		}

		public void OnSleep()
		{
			service.OnSleep();
		}

		/// <summary>
		/// The list of recorded events is the schedule's: it is read again.
		/// </summary>
		public void ForceCachedRecordingEventOIDListReload()
		{
			service.ReloadSchedule();
		}

		public void CleanUpConflicts()
		{
			service.ReloadSchedule();
		}

		public Dictionary<string, List<ScheduledRecording>> GetConflicts(int channelOID, DateTime startTime, DateTime endTime)
		{
			return RecordingService.FindConflicts(channelOID, startTime, endTime);
		}

		#endregion

		#region Scheduling

		private static string DirectoryRules(string recordingDirectoryID)
		{
			return String.IsNullOrEmpty(recordingDirectoryID) ? "" : "<Rules><RecordingDirectoryID>" + SecurityElement.Escape(recordingDirectoryID) + "</RecordingDirectoryID></Rules>";
		}

		private static int DefaultPrePadding()
		{
			return SettingsHelper.GetInstance().GetSetting("/Settings/Recording/PrePadding", 1);
		}

		private static int DefaultPostPadding()
		{
			return SettingsHelper.GetInstance().GetSetting("/Settings/Recording/PostPadding", 1);
		}

		/// <summary>
		/// Saves the recording unless it would clash (then null: GetConflicts tells with what),
		/// and returns it as the reloaded schedule left it.
		/// </summary>
		private ScheduledRecording SaveOneOff(ScheduledRecording recording)
		{
			if (RecordingService.FindConflicts(recording.ChannelOID, recording.StartTime.AddMinutes(-recording.PrePadding), recording.EndTime.AddMinutes(recording.PostPadding)).Count > 0)
			{
				Logger.Info("Not scheduling " + recording.Name + ": it clashes with other recordings");
				return null;
			}
			recording.Status = RecordingStatus.Pending;
			recording.Save();
			service.ReloadSchedule();
			return ScheduledRecording.LoadByOID(recording.OID);
		}

		private static ScheduledRecording FromEvent(EPGEvent epgEvent, int prePadding, int postPadding, RecordingQuality quality, string recordingDirectoryID)
		{
			Channel channel = Channel.LoadByOID(epgEvent.ChannelOID);
			ScheduledRecording recording = new ScheduledRecording();
			recording.Name = epgEvent.Title;
			recording.ChannelOID = epgEvent.ChannelOID;
			recording.ChannelName = channel != null ? channel.Name : "";
			recording.EventOID = epgEvent.OID;
			recording.StartTime = epgEvent.StartTime.ToUniversalTime();
			recording.EndTime = epgEvent.EndTime.ToUniversalTime();
			recording.PrePadding = prePadding;
			recording.PostPadding = postPadding;
			recording.Quality = quality;
			recording.CachedEventDetails = epgEvent.ToString();
			recording.MatchRules = DirectoryRules(recordingDirectoryID);
			return recording;
		}

		public ScheduledRecording ScheduleRecording(EPGEvent epgEvent, RecordingQuality quality)
		{
			return ScheduleRecording(epgEvent, DefaultPrePadding(), DefaultPostPadding(), quality, null);
		}

		public ScheduledRecording ScheduleRecording(EPGEvent epgEvent, int prePadding, int postPadding, RecordingQuality quality, string recordingDirectoryID)
		{
			foreach (ScheduledRecording existing in ScheduledRecording.LoadPendingForChannel(epgEvent.ChannelOID))
			{
				if (existing.EventOID == epgEvent.OID && existing.Status != RecordingStatus.Cancelled)
					return existing;
			}
			return SaveOneOff(FromEvent(epgEvent, prePadding, postPadding, quality, recordingDirectoryID));
		}

		public ScheduledRecording ScheduleRecording(string name, int channelOID, DateTime startTime, DateTime endTime)
		{
			return ScheduleRecording(name, channelOID, startTime, endTime, 0, 0, RecordingQuality.Default);
		}

		public ScheduledRecording ScheduleRecording(string name, int channelOID, DateTime startTime, DateTime endTime, int prePadding, int postPadding, RecordingQuality quality, string recordingDirectoryID = null)
		{
			Channel channel = Channel.LoadByOID(channelOID);
			EPGEvent details = new EPGEvent() { ChannelOID = channelOID, Title = name, StartTime = startTime.ToUniversalTime(), EndTime = endTime.ToUniversalTime() };
			ScheduledRecording recording = FromEvent(details, prePadding, postPadding, quality, recordingDirectoryID);
			recording.ChannelName = channel != null ? channel.Name : "";
			return SaveOneOff(recording);
		}

		/// <summary>
		/// Records the event as one of the recurring recording's.
		/// </summary>
		public ScheduledRecording ScheduleRecording(EPGEvent epgEvent, RecurringRecording recurringRecording)
		{
			ScheduledRecording recording = FromEvent(epgEvent, recurringRecording.PrePadding, recurringRecording.PostPadding, recurringRecording.Quality, recurringRecording.RecordingDirectoryID);
			recording.Name = recurringRecording.Name;
			recording.RecurrenceOID = recurringRecording.OID;
			recording.Priority = recurringRecording.Priority;
			recording.Save();
			service.ReloadSchedule();
			return ScheduledRecording.LoadByOID(recording.OID);
		}

		/// <summary>
		/// Records the event's title whenever the guide shows it (on the event's channel).
		/// </summary>
		public ScheduledRecording ScheduleRecording(EPGEvent epgEvent, bool onlyNewEpisodes, int prePadding, int postPadding, DayMask dayMask, int keep, RecordingQuality quality, bool timeslot, string recordingDirectoryID)
		{
			RecurringRecording recurring = new RecurringRecording();
			recurring.Name = epgEvent.Title;
			recurring.EPGTitle = epgEvent.Title;
			recurring.Channel = Channel.LoadByOID(epgEvent.ChannelOID);
			recurring.StartTime = epgEvent.StartTime.ToUniversalTime();
			recurring.EndTime = epgEvent.EndTime.ToUniversalTime();
			recurring.OnlyNewEpisodes = onlyNewEpisodes;
			recurring.PrePadding = prePadding;
			recurring.PostPadding = postPadding;
			recurring.DayMask = dayMask;
			recurring.Keep = keep;
			recurring.Quality = quality;
			recurring.Timeslot = timeslot;
			recurring.RecordingDirectoryID = recordingDirectoryID;
			return SaveRecurring(recurring);
		}

		/// <summary>
		/// A recurring recording by rules: none is a manual one at this time of day; "KEYWORD: x"
		/// records titles holding x; anything else is a condition on the guide's listings.
		/// A channel OID of 0 means any channel.
		/// </summary>
		public ScheduledRecording ScheduleRecording(string name, int channelOID, DateTime startTime, DateTime endTime, int prePadding, int postPadding, DayMask dayMask, int keep, RecordingQuality quality, string advancedRules, string recordingDirectoryID = null)
		{
			RecurringRecording recurring = new RecurringRecording();
			recurring.Name = name;
			recurring.Channel = channelOID != 0 ? Channel.LoadByOID(channelOID) : null;
			recurring.StartTime = startTime.ToUniversalTime();
			recurring.EndTime = endTime.ToUniversalTime();
			recurring.PrePadding = prePadding;
			recurring.PostPadding = postPadding;
			recurring.DayMask = dayMask;
			recurring.Keep = keep;
			recurring.Quality = quality;
			recurring.RecordingDirectoryID = recordingDirectoryID;
			if (String.IsNullOrEmpty(advancedRules))
			{
				recurring.IsManualRecording = true;
				recurring.Timeslot = true;
			}
			else
				recurring.AdvancedRules = advancedRules;
			return SaveRecurring(recurring);
		}

		private ScheduledRecording SaveRecurring(RecurringRecording recurring)
		{
			recurring.Save();
			UpdateSpecificRecurringRecording(recurring);
			service.ReloadSchedule();
			return ScheduledRecording.LoadAllForRecurrenceOID(recurring.OID).FirstOrDefault();
		}

		public void UpdateAllRecurringRecordings()
		{
			foreach (RecurringRecording recurring in RecurringRecording.LoadAll(true))
			{
				if (recurring.Enabled)
					UpdateSpecificRecurringRecording(recurring);
			}
			service.ReloadSchedule();
		}

		private static bool InDayMask(DayMask mask, DateTime utc)
		{
			DayMask day = (DayMask)(1 << (int)utc.ToLocalTime().DayOfWeek);
			return (mask & day) == day;
		}

		// A slot that ends before it starts runs past midnight.
		private static bool InTimeslot(TimeSpan time, TimeSpan slotStart, TimeSpan slotEnd)
		{
			return slotStart <= slotEnd ? time >= slotStart && time <= slotEnd : time >= slotStart || time <= slotEnd;
		}

		/// <summary>
		/// The showings the recurring recording records from now on.
		/// </summary>
		private static List<EPGEvent> GetMatchingEvents(RecurringRecording recurring)
		{
			List<EPGEvent> events = new List<EPGEvent>();
			DateTime now = DateTime.UtcNow;
			if (recurring.IsManualRecording)
			{
				// The same time of day on the days of the mask, for the coming week.
				DateTime start = recurring.StartTime.ToLocalTime();
				TimeSpan length = recurring.EndTime - recurring.StartTime;
				for (int day = 0; day <= 7; day++)
				{
					DateTime occurrence = DateTime.Today.AddDays(day).Add(start.TimeOfDay).ToUniversalTime();
					if (occurrence < recurring.StartTime.AddMinutes(-1) || occurrence + length <= now)
						continue;
					events.Add(new EPGEvent() { ChannelOID = recurring.ChannelOID, Title = recurring.Name, StartTime = occurrence, EndTime = occurrence + length });
				}
			}
			else
			{
				string rules = recurring.AdvancedRules;
				if (rules != null && rules.StartsWith("KEYWORD: "))
					events = EPGEvent.LoadByNameLike(rules.Substring(9));
				else if (!String.IsNullOrEmpty(rules))
					events = EPGManager.GetInstance().LoadListingByAdvancedRules(recurring.Channel, rules);
				else
					events = EPGEvent.LoadByName(recurring.EPGTitle ?? recurring.Name);
			}

			TimeSpan slotStart = recurring.StartTime.ToLocalTime().TimeOfDay;
			TimeSpan slotEnd = recurring.EndTime.ToLocalTime().TimeOfDay;
			return events.FindAll(e =>
				e.EndTime > now &&
				(recurring.ChannelOID == 0 || e.ChannelOID == recurring.ChannelOID) &&
				InDayMask(recurring.DayMask, e.StartTime) &&
				(!recurring.Timeslot || recurring.IsManualRecording || InTimeslot(e.StartTime.ToLocalTime().TimeOfDay, slotStart, slotEnd)) &&
				(!recurring.OnlyNewEpisodes || e.FirstRun));
		}

		private static bool SameEpisode(EPGEvent a, string cachedDetails)
		{
			if (String.IsNullOrEmpty(cachedDetails))
				return false;
			EPGEvent b = EPGEvent.Parse(cachedDetails);
			if (a.UniqueID != "" && a.UniqueID == b.UniqueID)
				return true;
			return a.Subtitle != "" && a.Subtitle == b.Subtitle && a.Title == b.Title;
		}

		/// <summary>
		/// Schedules each showing the recurring recording matches that has no recording yet, gives
		/// its other pending recordings the rule's values, and drops those of showings it no longer matches.
		/// </summary>
		public void UpdateSpecificRecurringRecording(RecurringRecording recurring)
		{
			List<EPGEvent> events = GetMatchingEvents(recurring);
			List<ScheduledRecording> existing = ScheduledRecording.LoadAllForRecurrenceOID(recurring.OID);

			foreach (ScheduledRecording recording in existing)
			{
				bool stillMatches = events.Exists(e => e.ChannelOID == recording.ChannelOID && e.StartTime == recording.StartTime);
				bool pending = recording.Status == RecordingStatus.Pending || recording.Status == RecordingStatus.Conflict;
				if (!stillMatches && pending && recording.StartTime > DateTime.UtcNow)
					recording.Delete();
				else if (stillMatches && pending)
				{
					recording.Name = recurring.Name;
					recording.PrePadding = recurring.PrePadding;
					recording.PostPadding = recurring.PostPadding;
					recording.Priority = recurring.Priority;
					recording.Quality = recurring.Quality;
					recording.MatchRules = DirectoryRules(recurring.RecordingDirectoryID);
					recording.Save();
				}
			}

			int added = 0;
			foreach (EPGEvent evt in events)
			{
				if (existing.Exists(r => (evt.OID != 0 && r.EventOID == evt.OID) || (r.ChannelOID == evt.ChannelOID && r.StartTime == evt.StartTime)))
					continue;
				if (recurring.OnlyNewEpisodes && existing.Exists(r => r.Status != RecordingStatus.Failed && SameEpisode(evt, r.CachedEventDetails)))
					continue;
				ScheduledRecording recording = FromEvent(evt, recurring.PrePadding, recurring.PostPadding, recurring.Quality, recurring.RecordingDirectoryID);
				recording.Name = recurring.Name;
				recording.RecurrenceOID = recurring.OID;
				recording.Priority = recurring.Priority;
				recording.Status = RecordingStatus.Pending;
				recording.Save();
				existing.Add(recording);
				added++;
			}
			if (added > 0)
				Logger.Info("Recurring recording " + recurring.Name + ": " + added + " new recordings");
		}

		/// <summary>
		/// One-off recordings of guide events follow their event when the guide moves it.
		/// </summary>
		public void UpdateOneOffRecordings()
		{
			foreach (ScheduledRecording recording in ScheduledRecording.LoadAll(true))
			{
				if (recording.RecurrenceOID != 0 || recording.EventOID == 0 || (recording.Status != RecordingStatus.Pending && recording.Status != RecordingStatus.Conflict))
					continue;
				EPGEvent evt = EPGEvent.LoadByOID(recording.EventOID);
				if (evt == null || evt.Title != recording.Name)
					evt = EPGEvent.LoadByNameAndTime(recording.ChannelOID, recording.Name, recording.StartTime.AddHours(-3), recording.StartTime.AddHours(3));
				if (evt != null && (evt.OID != recording.EventOID || evt.StartTime != recording.StartTime || evt.EndTime != recording.EndTime))
				{
					recording.EventOID = evt.OID;
					recording.StartTime = evt.StartTime;
					recording.EndTime = evt.EndTime;
					recording.CachedEventDetails = evt.ToString();
					recording.Save();
				}
			}
		}

		#endregion
	}
}
