using System;
using System.Collections.Generic;

namespace NorveRix
{
    /// <summary>
    /// What the clients ask of the recording engine's scheduler. The engine's
    /// RecordingServiceProxy implements it and is registered with ScheduleHelperFactory.
    /// Each ScheduleRecording returns the recording made (for a recurring one, its first
    /// recording), or null when it was not scheduled.
    /// </summary>
    public interface IScheduleHelper
    {
        ScheduledRecording ScheduleRecording(EPGEvent epgEvent, RecordingQuality quality);

        ScheduledRecording ScheduleRecording(EPGEvent epgEvent, int prePadding, int postPadding, RecordingQuality quality, string recordingDirectoryID);

        ScheduledRecording ScheduleRecording(EPGEvent epgEvent, bool onlyNewEpisodes, int prePadding, int postPadding, DayMask dayMask, int keep, RecordingQuality quality, bool timeslot, string recordingDirectoryID);

        ScheduledRecording ScheduleRecording(string name, int channelOID, DateTime startTime, DateTime endTime, int prePadding, int postPadding, RecordingQuality quality, string recordingDirectoryID = null);

        ScheduledRecording ScheduleRecording(string name, int channelOID, DateTime startTime, DateTime endTime, int prePadding, int postPadding, DayMask dayMask, int keep, RecordingQuality quality, string advancedRules, string recordingDirectoryID = null);

        void CancelRecording(ScheduledRecording scheduledRecording);

        void DeleteRecording(ScheduledRecording scheduledRecording);

        void CancelRecurring(RecurringRecording recurringRecording);

        /// <summary>
        /// The recordings that would clash with one on channelOID between the times, grouped.
        /// </summary>
        Dictionary<string, List<ScheduledRecording>> GetConflicts(int channelOID, DateTime startTime, DateTime endTime);

        string GetMultiAvailable(int captureSourceOID);

        /// <summary>
        /// XML /Status/Device[@oid]/{Recording,LiveTV}.
        /// </summary>
        string GetServerStatus();

        void ReloadSchedule();
    }
}
