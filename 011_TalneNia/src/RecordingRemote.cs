/*
 * Exposes the recording server's operations to remote callers while holding no state of its own.
 * Each call looks up a service singleton through GetInstance() and passes its arguments and
 * results through unchanged. Most calls go to RecordingService, the two archiving calls go to
 * ArchivingService, and the log flush goes straight to the logger. Any ordering between calls,
 * such as starting a stream before renewing or stopping its handle, is left to those services.
 */
using System;

namespace TalneNia
{
	/// <summary>
	/// Deriving from MarshalByRefObject lets remote clients hold a proxy, so every call runs in the
	/// process hosting this object. Because the class has no fields, each method fetches the
	/// singleton again on every call.
	/// </summary>
	public class RecordingRemote: MarshalByRefObject, IRecordingService
	{
		#region IRecordingService Members

		public int StartStream( int channelOID, string target, int previousHandle, out NorveRix.ChannelMapping channelMapping, out string reason)
		{
			// The returned int, the channel mapping and the reason all come straight from
			// RecordingService.StartStream, and previousHandle is forwarded untouched.
			return RecordingService.GetInstance().StartStream(channelOID, target, previousHandle, out channelMapping, out reason);
		}

        public bool RenewStream(int handle)
        {
            return RecordingService.GetInstance().RenewStream(handle);
        }

		public void StopStream( int handle)
		{
			RecordingService.GetInstance().StopStream(handle);
		}
	
		public NorveRix.StreamType GetStreamType( int handle)
		{
			return RecordingService.GetInstance().GetStreamType(handle);
		}

		public void DeleteRecording( NorveRix.ScheduledRecording scheduledRecording)
		{
			RecordingService.GetInstance().DeleteRecording(scheduledRecording);
		}
		
		public void CancelRecording( NorveRix.ScheduledRecording scheduledRecording)
		{
			RecordingService.GetInstance().CancelRecording(scheduledRecording);
		}

		public void CancelRecurring( int recurringRecordingOID)
		{
			RecordingService.GetInstance().CancelRecurring(recurringRecordingOID);
		}

		public void ReloadSettings()
		{
			RecordingService.GetInstance().ReloadSettings();
		}

		public void ReloadSchedule()
		{
			RecordingService.GetInstance().ReloadSchedule();
		}
		
		public string GetServerStatus()
		{
			return RecordingService.GetInstance().GetServerStatus();
		}

        public string GetMultiAvailable( int captureSourceOID)
        {
            return RecordingService.GetInstance().GetMultiAvailable(captureSourceOID);
        }

        public string GetExtraInfo(string key, string extra)
        {
            return RecordingService.GetInstance().GetExtraInfo(key, extra);
        }

		public void ArchiveRecording( NorveRix.ScheduledRecording scheduledRecording, string recordingDirectoryID)
		{
			// Archiving is routed to ArchivingService, so archive progress is kept apart from the
			// recording service.
			ArchivingService.GetInstance().ArchiveRecording(scheduledRecording, recordingDirectoryID);
		}

		public bool CurrentlyArchiving()
		{
			return ArchivingService.GetInstance().CurrentlyArchiving();
		}

		public int KeepCurrentStreamFile(int handle)
		{
			return RecordingService.GetInstance().KeepCurrentStreamFile(handle);
		}

		public void CleanTempFilesForHandle(int handle)
		{
			RecordingService.GetInstance().CleanTempFilesForHandle(handle);
		}

        public DateTime GetLastRecordingListChangeTime()
        {
            return RecordingService.GetInstance().GetLastRecordingListChangeTime();
        }

		public DateTime GetLastResumeChangeTime()
		{
			return RecordingService.GetInstance().GetLastResumeChangeTime();
		}

		public void FlushLogs()
		{
			// Only this call bypasses both services and flushes NorveRix.Logger directly.
			NorveRix.Logger.Flush();
		}

		public void GenerateThumbnails(int recordingOID)
		{
			RecordingService.GetInstance().GenerateThumbnails(recordingOID);
		}

		public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> GetMediaInfo(string filename)
		{
			return RecordingService.GetInstance().GetMediaInfo(filename);
		}

		public void OnResume()
		{
			// The power-event name OnResume maps to Resume on the service.
			RecordingService.GetInstance().Resume();
		}

		public void OnSleep()
		{
			// Likewise, OnSleep maps to Suspend on the service.
			RecordingService.GetInstance().Suspend();
		}
		#endregion
	}
}
