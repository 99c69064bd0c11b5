/*
 * Drives one HD capture device through a native recorder graph, with the same stream lifecycle as
 * the analog device. StartStream may stop all streams and run a channel-changer program, rebuild
 * the graph on a new input, and open a stream. StopStream releases the graph after the last stream
 * closes, and GetStatus lists open streams. Here, empty changer arguments default to the channel
 * number. ListDevices chooses a display name for each device by matching substrings in the filter
 * name and in the text after "@", and uses the raw entry as its resource.
 */
using System;
using System.Security;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Xml;
using NorveRix;

namespace DeviceHostWindows.Devices {
  /// <summary>
  /// Summary description for HDPVRDevices.
  /// </summary>
  public class HDPVRDevices : Device {
    private string deviceType;
    private string deviceFilter;
    private int deviceInstance;
    /// <summary>
    /// Native graph shared by all streams; null whenever none is built, and created on demand by
    /// StartStream.
    /// </summary>
    private Native.AnalogHDRecorder recorder = null;
    /// <summary>
    /// Input index the current graph was built with; a different input in the tuning forces a
    /// rebuild.
    /// </summary>
    private int inputSource = 0;
    /// <summary>
    /// Tuned channel, with 0 meaning none, so the next StartStream always runs the channel changer.
    /// </summary>
    private int currentChannelNumber = 0;
    /// <summary>
    /// Handles of streams still open; StopStream acts only on handles listed here.
    /// </summary>
    private List<int> activeStreams = new List<int>();
    /// <summary>
    /// Target string per open handle, used by GetStatus.
    /// </summary>
    private Dictionary<int, string> activeStreamTargets = new Dictionary<int, string>();
    private Dictionary<int, string> currentFile = new Dictionary<int, string>();

    public HDPVRDevices(string deviceType, string deviceFilter, int deviceInstance) {
      this.deviceFilter = deviceFilter;
      this.deviceType = deviceType;
      this.deviceInstance = deviceInstance;
    }

    public override int StartStream(string tuning, string target, out string reason) {
      Logger.Info("HDPVRRecorder.StartStream(" + target + ")");
      reason = null;

      XmlDocument tuningDoc = new XmlDocument();
      tuningDoc.LoadXml(tuning);
      
      // Channel defaults to 1 without a channel element; non-numeric text makes Int32.Parse throw.
      int channel = 1;
      if (tuningDoc.SelectSingleNode("/tuning/locator/channel") != null) {
        channel = Int32.Parse(tuningDoc.SelectSingleNode("/tuning/locator/channel").InnerText);
      }

      // If we've switched channels, stop existing streams and run the channel changer
      if (currentChannelNumber == 0 || currentChannelNumber != channel) {
        // When a channel was already tuned, switching invalidates every open stream, so all are
        // stopped before retuning.
        if (currentChannelNumber != 0) {
          foreach (int handle in activeStreams) {

            if (recorder!=null) {
              recorder.StopStream(handle);
            }
          }
          activeStreams.Clear();
          activeStreamTargets.Clear();
        }

        string command = "";
        string args = "";
        if (tuningDoc.SelectSingleNode("/tuning/locator/blaster_executable") != null) {
          string executable = tuningDoc.SelectSingleNode("/tuning/locator/blaster_executable").InnerText;
          if (executable != null && executable != "") {
            command = tuningDoc.SelectSingleNode("/tuning/locator/blaster_executable").InnerText;
            // A missing blaster_args element leaves the arguments empty, which the next block
            // turns into the channel placeholder.
            args = tuningDoc.SelectSingleNode("/tuning/locator/blaster_args") != null ? tuningDoc.SelectSingleNode("/tuning/locator/blaster_args").InnerText : "";
          }
        }

        if (command != null && command != "") {
          // Empty arguments become "{channel}", so the program receives the bare channel number as
          // its only argument.
          if (args == "") {
            args = "{channel}";
          }
          // For channel 7, the padded form "0007" yields {channel}=7, {channel_d1}=0,
          // {channel_d2}=0, {channel_d3}=0, {channel_d4}=7.
          args = args.Replace("{channel}", channel.ToString());
          args = args.Replace("{channel_d1}", channel.ToString("D4")[0].ToString());
          args = args.Replace("{channel_d2}", channel.ToString("D4")[1].ToString());
          args = args.Replace("{channel_d3}", channel.ToString("D4")[2].ToString());
          args = args.Replace("{channel_d4}", channel.ToString("D4")[3].ToString());
          System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(command, args);
          psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
          psi.CreateNoWindow = true;
          psi.UseShellExecute = false;
          Logger.Info("Running blaster: " + command + " " + args);
          // The program runs only if the path exists; waiting stops after 20000 ms and tuning
          // continues regardless.
          if (File.Exists(command)) {
            System.Diagnostics.Process.Start(psi).WaitForExit(20000);
            Logger.Info("blasting complete");
          }
          else {
            Logger.Info("blaster executable not found");
          }
        }
      } else {
        Logger.Debug("Not blasting...already on correct channel");
      }

      // Without an input element the last used input is kept, so an existing graph is reused.
      int localInputSource = inputSource;
      if (tuningDoc.SelectSingleNode("/tuning/locator/input") != null) {
        localInputSource = Int32.Parse(tuningDoc.SelectSingleNode("/tuning/locator/input").InnerText);
      }

      // The input cannot be changed on a running graph, so the graph is torn down and rebuilt
      // below.
      if (inputSource != localInputSource && recorder!=null) {
        Logger.Debug("HDPVR/Colossus graph needs to switch inputs, so requires restart");
        recorder.Stop();
        recorder.DestroyGraph();
        recorder = null;
      }

      Logger.Debug("About to tune graph to: \r\n" + tuning);
      if (recorder == null) {
        Logger.Info("Creating graph");
        recorder = new Native.AnalogHDRecorder();
        // reason starts as the tuning XML and is passed by reference to BuildGraph and Run, which
        // may replace it; if either fails the method returns 0 and the caller reads reason.
        reason = tuning;
        if (!recorder.BuildGraph(deviceFilter, deviceInstance, localInputSource, ref reason)) {
          recorder = null;
          return 0;
        }
        // Stored only after a successful build, so a failed attempt leaves the old input for the
        // next comparison.
        inputSource = localInputSource;

        Logger.Info("About to start graph");
        if (!recorder.Run(ref reason)) {
          recorder.DestroyGraph();
          recorder = null;
          return 0;
        }
      }

      // Recording targets (no "LIVE" prefix) can be held back by an optional setting, by default
      // 6500 ms.
      if (!target.StartsWith("LIVE") && SettingsHelper.GetInstance().GetSetting("/Settings/HDPVR/WaitLongerBeforeRecordingCapture", false)) {
        Logger.Debug("Delaying start of HDPVR recording capture");
        System.Threading.Thread.Sleep(SettingsHelper.GetInstance().GetSetting("/Settings/HDPVR/WaitLongerDelay", 6500));
      }

      Logger.Debug("About to switch HDPVR/Colossus to target: \r\n" + target);
      int handle2 = recorder.StartStream(target);
      // A positive handle means the stream started; otherwise the non-positive handle is returned
      // along with a failure reason.
      if (handle2 > 0) {
        activeStreams.Add(handle2);
        activeStreamTargets[handle2] = target;
        currentFile[handle2] = target;
      } else {
        reason = "Failed to start stream";
      }

      // Set even on failure, so another call for the same channel skips the channel changer.
      currentChannelNumber = channel;
      Logger.Info("HDPVRRecorder.StartStream() allocated handle: 0x" + handle2.ToString("X"));
      return handle2;
    }

    public override void StopStream(int streamHandle) {
      Logger.Info("HDPVRRecorder.StopStream(" + streamHandle + ")");
      // Handles not in the open list are ignored.
      if (activeStreams.Contains(streamHandle)) {
        recorder.StopStream(streamHandle);

        activeStreams.Remove(streamHandle);
        activeStreamTargets.Remove(streamHandle);
        currentFile.Remove(streamHandle);
        // After the last stream closes, the graph is released and the channel reset to 0, forcing
        // a full rebuild and retune next time.
        if (activeStreams.Count == 0) {
          Logger.Info("No more streams active. Stopping device.");
          recorder.Stop();
          recorder.DestroyGraph();
          recorder = null;
          currentChannelNumber = 0;
          currentFile.Clear();
        }
      }
    }

    public override void Shutdown() {
      if (recorder != null) {
        recorder.Stop();
        recorder.DestroyGraph();
        recorder = null;
      }
      // Bookkeeping is replaced with empty collections; the channel and input fields keep their
      // values.
      activeStreams = new List<int>();
      activeStreamTargets = new Dictionary<int, string>();
      currentFile = new Dictionary<int, string>();
      base.Shutdown();
    }

    public override string GetStatus() {
      string tunerName = "";
      string statusXml = "";
      statusXml += "  <Device identifier=\"" + deviceFilter + ":" + deviceInstance + "\"" + tunerName + ">\r\n";
      foreach (int streamHandle in activeStreamTargets.Keys) {
        string streamMetaData = SecurityElement.Escape(activeStreamTargets[streamHandle]);
        // Only the low 16 bits appear in the status, in hex; handle 0x0002001A is shown as "1A".
        int handle = (int)(streamHandle & 0x0000ffff);

        // A "LIVE" prefix on the target marks live viewing; any other target is listed as a
        // recording.
        if (streamMetaData.StartsWith("LIVE")) {
          statusXml += "    <LiveTV handle=\"" + handle.ToString("X") + "\">" + streamMetaData + "</LiveTV>\r\n";
        } else {
          statusXml += "    <Recording handle=\"" + handle.ToString("X") + "\">" + streamMetaData + "</Recording>\r\n";
        }
      }
      statusXml += "  </Device>\r\n";
      return statusXml;
    }

    public static void ListDevices() {
      List<string> filterList = Native.AnalogHDRecorder.GetTunerList();
      Dictionary<string, int> filterCountMap = new Dictionary<string, int>();

      // The text before "@" is counted per name, so entries with the same name get instance
      // numbers 1, 2, … in list order.
      foreach (string filterInstance in filterList) {
        string filterName = filterInstance;
        if (filterInstance.Contains("@")) {
          filterName = filterInstance.Substring(0, filterInstance.IndexOf("@"));
        }
        if (!filterCountMap.ContainsKey(filterName)) {
          filterCountMap[filterName] = 0;
        }
        filterCountMap[filterName] += 1;

        string instanceName = filterInstance;
        int instanceNum = filterCountMap[filterName];
        if (filterInstance.Contains("@")) {
          instanceName = filterInstance.Substring(0, filterInstance.IndexOf("@"));
        }
        string deviceName = instanceName + " (#" + instanceNum + ")";

        string deviceType = "HDPVR";
        // The resource is the raw entry, including any "@" suffix and with no instance number
        // appended.
        string deviceResource = filterInstance;

        // Add extra data if it exists
        string extraData = null;
        if (filterInstance.Contains("@")) {
          extraData = filterInstance.Substring(filterInstance.IndexOf("@"));
        }

        // This default name is overridden by the substring checks below, which run in sequence, so
        // when several match the last one wins.
        deviceName = "Hauppauge HD-PVR";

        if (instanceName.Contains("Colossus")) {
          deviceName = "Hauppauge Colossus";
        }

        // Within this branch, identifiers in the text after "@" are tested in order and the first
        // match sets the name; with no suffix or no match, the final else applies.
        if (instanceName.Contains("Siena")) {
          deviceName = "Hauppauge HD-PVR2 / StreamEez";

          if (extraData != null && (extraData.Contains("pid_e502") || extraData.Contains("pid_e524"))) {
            deviceName = "Hauppauge HD-PVR2 Gaming Edition";
          }
          else if (extraData != null && extraData.Contains("pid_e525")) {
            deviceName = "Hauppauge HD-PVR2 Gaming Edition";
          }
          else if (extraData != null && extraData.Contains("pid_e515")) {
            deviceName = "Hauppauge HD-PVR2";
          }
          else if (extraData != null && extraData.Contains("pid_e504")) {
            deviceName = "Hauppauge HD-PVR2 Gaming Edition Plus";
          }
          else if (extraData != null && extraData.Contains("pid_e505")) {
            deviceName = "Hauppauge HD-PVR2 Gaming Edition Plus";
          }
          else if (extraData != null && extraData.Contains("pid_e554")) {
            deviceName = "Hauppauge HD-PVR2 Gaming Edition Plus";
          }
          else if (extraData != null && extraData.Contains("pid_e50a")) {
            deviceName = "Hauppauge StreamEez";
          }
          else if (extraData != null && extraData.ToLower().Contains("pid_e585")) {
            deviceName = "Hauppauge Colossus2";
          }
          else {
            deviceName = "Hauppauge HD-PVR2";
          }
        }

        if (instanceName.Contains("IT9910")) {
          deviceName = "Hauppauge Rocket";

          // The suffix can refine the name chosen from the filter, but a later filter-name check
          // below may still replace it.
          if (extraData != null && (extraData.Contains("pid_9517") || extraData.Contains("pid_f810"))) {
            deviceName = "Hauppauge HD-PVR 60";

          }
        }

        if (instanceName.Contains("HD PVR 60")) {
          deviceName = "Hauppauge HD-PVR 60";
        }

        if (instanceName.Contains("Roxio")) {
          deviceName = "Roxio GameCAP HD Pro";
        }

        if (instanceName.Contains("Fujitsu")) {
          deviceName = "Diamond Multimedia GC1000";
        }

        if (instanceName.Contains("AVerMedia")) {
          deviceName = "AVerMedia HD Capture Device";
        }

        // Name, filter and instance are written unescaped; only the resource goes through
        // SecurityElement.Escape.
        Console.WriteLine("  <device>");
        Console.WriteLine("    <name>" + deviceName + "</name>");
        Console.WriteLine("    <type>" + deviceType + "</type>");
        Console.WriteLine("    <filter>" + instanceName + "</filter>");
        Console.WriteLine("    <instance>" + instanceNum + "</instance>");
        Console.WriteLine("    <resource>" + SecurityElement.Escape(deviceResource) + "</resource>");
        Console.WriteLine("  </device>");
      }
    }
  }
}
