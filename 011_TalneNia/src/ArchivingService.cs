using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using NorveRix;

namespace TalneNia
{
	/// <summary>
	/// Moves recordings to one of the extra recording directories, one at a time in the
	/// background.
	/// </summary>
	public class ArchivingService
	{
		private static ArchivingService instance = new ArchivingService();
		private int archiving = 0;
		private Task last = Task.CompletedTask;

		private ArchivingService()
		{
		}

		public static ArchivingService GetInstance()
		{
			return instance;
		}

		public bool CurrentlyArchiving()
		{
			return archiving > 0;
		}

		/// <summary>
		/// Moves the recording's file, and the files beside it that share its name, into its show
		/// folder in the directory with that ID, and saves the new file name.
		/// </summary>
		public void ArchiveRecording(ScheduledRecording scheduledRecording, string recordingDirectoryID)
		{
			System.Threading.Interlocked.Increment(ref archiving);
			lock (this)
			{
				last = last.ContinueWith(t => Archive(scheduledRecording.OID, recordingDirectoryID));
			}
		}

		private void Archive(int recordingOID, string recordingDirectoryID)
		{
			try
			{
				ScheduledRecording recording = ScheduledRecording.LoadByOID(recordingOID);
				if (recording == null || !File.Exists(recording.Filename))
					return;
				string source = recording.Filename;
				string folder = RecordingService.GetRecordingDirectory(recordingDirectoryID) + Path.GetFileName(Path.GetDirectoryName(source));
				string target = Path.Combine(folder, Path.GetFileName(source));
				if (target == source)
					return;
				Directory.CreateDirectory(folder);
				Logger.Info("Archiving " + source + " to " + folder);
				foreach (string file in Directory.GetFiles(Path.GetDirectoryName(source), Path.GetFileNameWithoutExtension(source) + ".*"))
					File.Move(file, Path.Combine(folder, Path.GetFileName(file)));
				recording.Filename = target;
				recording.Save();
			}
			catch (Exception ex)
			{
				Logger.Error("Unable to archive recording " + recordingOID + ": " + ex.ToString());
			}
			finally
			{
				System.Threading.Interlocked.Decrement(ref archiving);
			}
		}
	}
}
