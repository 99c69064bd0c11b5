/*
 * Declares the engine operations a client relies on. Streams are started, renewed, typed and
 * stopped through an int handle that StartStream returns together with the channel mapping it
 * used. The remaining members cover recordings, schedule and settings reloads, status, and media
 * housekeeping.
 */
using System;
using System.Collections.Generic;

namespace TalneNia
{
	/// <summary>
	/// What a RecordingServiceProxy asks of the recording engine: in the server process
	/// RecordingRemote calls the engine directly, elsewhere RecordingServiceRemote reaches the
	/// server's /api/{command}.
	/// </summary>
	public interface IRecordingService
	{
		int StartStream(int channelOID, string target, int previousHandle, out NorveRix.ChannelMapping channelMapping, out string reason);

		bool RenewStream(int handle);

		void StopStream(int handle);

		NorveRix.StreamType GetStreamType(int handle);

		void DeleteRecording(NorveRix.ScheduledRecording scheduledRecording);

		void CancelRecording(NorveRix.ScheduledRecording scheduledRecording);

		void CancelRecurring(int recurringRecordingOID);

		void ReloadSettings();

		void ReloadSchedule();

		string GetServerStatus();

		string GetMultiAvailable(int captureSourceOID);

		/// <summary>
		/// A keyed catch-all call; IPTVScanner sends the key DownloadAsync with the target file and
		/// the URL joined by ~.
		/// </summary>
		string GetExtraInfo(string key, string extra);

		void ArchiveRecording(NorveRix.ScheduledRecording scheduledRecording, string recordingDirectoryID);

		bool CurrentlyArchiving();

		int KeepCurrentStreamFile(int handle);

		void CleanTempFilesForHandle(int handle);

		DateTime GetLastRecordingListChangeTime();

		DateTime GetLastResumeChangeTime();

		void FlushLogs();

		void GenerateThumbnails(int recordingOID);

		List<KeyValuePair<string, string>> GetMediaInfo(string filename);

		void OnResume();

		void OnSleep();
	}
}
