/*
 * Runs the follow-up work for a finished recording on a background thread, and lets that work be
 * stopped by the recording's file name. Start builds an instance, starts its worker and registers
 * it in a static table keyed by file name. TerminateProcessing looks the instance up there,
 * interrupts the worker and kills whichever child process it last started. The worker runs
 * optional steps in turn (auto transcoding, timing extraction, thumbnail extraction), waiting on
 * each external process, then launches the user's post-processing script without waiting.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using NorveRix;
using TalneNia;

namespace TalneNia
{
  public class PostProcessing
  {
    private string filename;
    private Thread workerThread;
    private ScheduledRecording scheduledRecording;
    private Process child;
    /// <summary>
    /// Shared by all threads, and every access locks the dictionary itself; entries are removed by
    /// TerminateProcessing, not when a worker finishes.
    /// </summary>
    private static Dictionary<String, PostProcessing> activePostProcessing = new Dictionary<string, PostProcessing>();

    private PostProcessing(ScheduledRecording recording)
    {
      scheduledRecording = recording;
      filename = scheduledRecording.Filename;
    }

    public static void TerminateProcessing(String filename)
    {
      lock (activePostProcessing)
      {
        if (activePostProcessing.ContainsKey(filename))
        {
          activePostProcessing[filename].Terminate();
          activePostProcessing.Remove(filename);
        }
      }
    }

    public void Terminate()
    {
      // If no child process has been started yet, nothing happens and the worker keeps running.
      if (child != null)
      {
        try
        {
          // Interrupted in its wait for the child, the thread leaves through its catch and runs
          // no later step.
          if (workerThread != null && workerThread.IsAlive)
            workerThread.Interrupt();
          workerThread = null;
        }
        catch { }
        if (child != null)
        {
          try
          {
            // HasExited throws InvalidOperationException when the Process object has no started
            // process behind it; that case is ignored.
            if (!child.HasExited)
              child.Kill();
          }
          catch (InvalidOperationException) { }
        }
      }
    }

    public void WorkerThread()
    {
      // A missing recording skips every step, the script included.
      if (!File.Exists(scheduledRecording.Filename))
      {
        Logger.Debug("Invalid file passed to StartPostProcessing(): '" + scheduledRecording.Filename + "'");
        return;
      }

      try
      {
        String scriptPath = NorveRix.SettingsHelper.GetInstance().GetUserDataDirectory() + "scripts" + Path.DirectorySeparatorChar + "PostProcessing.bat";

        // On other platforms the script looked for is PostProcessing.sh in the same folder.
        if (!RuntimePlatform.IsWindows())
          scriptPath = scriptPath.Replace(".bat", ".sh");

        bool transcoded = false;

        if (NorveRix.SettingsHelper.GetInstance().GetSetting("/Settings/Recording/AutoTranscode", "none") != "none")
        {
          // A user script takes the place of auto transcoding; transcoded stays false when the
          // script exists or Convert returns no process.
          if (!File.Exists(scriptPath))
          {
            // Auto transcode if no PostProcessing script
            child = TalneNia.Streaming.StreamableConverter.Convert(scheduledRecording);
            if (child != null)
            {
              transcoded = true;
              child.WaitForExit();
              Thread.Sleep(1000);
              Logger.Info("AutoTranscode complete " + scheduledRecording.Filename);
            }
          }
          else
          {
            Logger.Debug("Auto transcoding is enabled, but custom PostProcessing script exists, so not running transcode");
          }
        }

        // Timing extraction needs GenerateTiming on and thumbnails set to "post", and is skipped
        // after a transcode; the thumbnail step below does not check transcoded.
        if (NorveRix.SettingsHelper.GetInstance().GetSetting("/Settings/Recording/GenerateTiming", true) && NorveRix.SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ExtractThumbnails", "parallel") == "post" && !transcoded)
        {
          child = TalneNia.TimingExtractor.StartTimingExtraction(scheduledRecording.Filename, true);
          if (child != null)
          {
            child.WaitForExit();
            Thread.Sleep(1000);
            Logger.Info("GenerateTiming complete " + scheduledRecording.Filename);
          }
        }

        if (NorveRix.SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ExtractThumbnails", "parallel") == "post")
        {
          child = ThumbnailExtractor.StartThumbnailExtraction(scheduledRecording.Filename);
          if (child != null)
          {
            child.WaitForExit();
            Thread.Sleep(1000);
            Logger.Info("GenerateThumbnails complete " + scheduledRecording.Filename);
          }
        }

        // Run PostProcessing script
        if (File.Exists(scriptPath))
        {
          // On non-Windows each single quote becomes '\''; on Windows the title loses its double
          // quotes so it cannot end its quoted argument early.
          String filename2 = scheduledRecording.Filename;
          if (!RuntimePlatform.IsWindows())
            filename2 = filename2.Replace("'", "'\\''");
          String epgTitle = scheduledRecording.Name;
          // A title parsed from the cached event details replaces the recording name whenever
          // details are present.
          if (scheduledRecording.CachedEventDetails != null && scheduledRecording.CachedEventDetails != "")
            epgTitle = EPGEvent.Parse(scheduledRecording.CachedEventDetails).Title;
          String epgSubtitle = "";
          if (!RuntimePlatform.IsWindows())
            epgTitle = epgTitle.Replace("'", "'\\''");
          else
            epgTitle = epgTitle.Replace("\"", "");
          Channel channel = Channel.LoadByOID(scheduledRecording.ChannelOID);
          // epgSubtitle is always empty here; file C:\rec\a.ts, channel 5, recording OID 12,
          // capture source 3 and title News give "C:\rec\a.ts" 5 12 3 "News".
          String scriptArgs = "\"" + filename2 + "\" " + channel.FormattedNumber + " " + scheduledRecording.OID.ToString() + " " + scheduledRecording.CaptureSourceOID.ToString() + " " + epgSubtitle + "\"" + epgTitle + "\"";
          // Not waited for; keeping it in child lets Terminate kill the script after the worker
          // has returned.
          child = Utility.ProcessHelper.Start(scriptPath, scriptArgs);
        }
      }
      catch (Exception ex)
      {
        // A failure in any step is logged here and the remaining steps are skipped.
        Logger.Error(ex.ToString());
      }
    }

    public static void Start(ScheduledRecording scheduledRecording)
    {
      PostProcessing postProcessing = new PostProcessing(scheduledRecording);
      // The thread starts before the entry is registered, and a second Start for the same file
      // name replaces the earlier entry without stopping it.
      postProcessing.workerThread = new Thread(postProcessing.WorkerThread);
      postProcessing.workerThread.Name = "Posting Processing Thread";
      postProcessing.workerThread.IsBackground = true;
      postProcessing.workerThread.Start();

      lock (activePostProcessing)
      {
        activePostProcessing[scheduledRecording.Filename] = postProcessing;
      }
    }
  }
}
