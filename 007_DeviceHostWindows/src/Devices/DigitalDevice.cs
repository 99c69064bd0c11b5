using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Native;
using NorveRix;

namespace DeviceHostWindows.Devices {
  public class DigitalDevice : Device {
    /// <summary>
    /// Shared by every DigitalDevice instance because the field is static, so graph building,
    /// tuning and stream start are serialised process-wide.
    /// </summary>
    static string locker = "lock";

    // stream
    private string currentLocator = null;

    bool epgCollectionEnabled = false;

    private string deviceType;
    private string deviceFilter;
    private int deviceInstance;

    bool primedMode = false;

    List<int> activeHandles = new List<int>();
    Dictionary<int, string> activeHandleTargets = new Dictionary<int, string>();

    protected DigitalRecorderBase recorder = null;

    public DigitalDevice(String deviceType, string deviceFilter, int deviceInstance) {
      this.deviceFilter = deviceFilter;
      this.deviceType = deviceType;
      this.deviceInstance = deviceInstance;
    }

    /// <summary>
    /// Handles handed out for streams without a service id; they never reach the recorder, and
    /// counting up keeps each one distinct in activeHandles.
    /// </summary>
    int nextScanFakeHandle = 0xBEEF;

    public void SetPrimedMode() {
      primedMode = true;
    }
    
    /// <summary>
    /// For QAM, falls back to PMT-derived metadata when the recorder's metadata is null or lacks a
    /// &lt;service&gt; element; other types return it as is.
    /// </summary>
    public override string GetServiceInformation() {
      string response = "";
      if (recorder != null) {
        response = recorder.GetMetaData();
        if (deviceType == "QAM") {
          if (response == null || !response.Contains("<service>")) {
            // Sometimes GetMetaData doesn't work for QAM devices; we can build the stream
            // info response from its SI data and the PMT.
            response = recorder.GetStreamMetadataFromPMT();
          }
        }
      }
      return response;
    }

    /// <summary>
    /// Accepts "0x"-prefixed hex or decimal, e.g. "0x4B0" and "1200" both give 1200; anything else
    /// throws.
    /// </summary>
    private int ParseInt(string val) {
      if (val.StartsWith("0x"))
        return Convert.ToInt32(val, 16);
      return Int32.Parse(val);
    }


    /// <summary>
    /// Build and tune the recorder graph if needed and start a stream for the requested service.
    /// </summary>
    /// <param name="tuning">A string containing a complete XML tuning element.</param>
    /// <param name="target">The output target for the stream data, e.g. a named pipe.</param>
    /// <param name="reason">The reason when the stream could not be started.</param>
    /// <returns>A handle for the stream, or 0 on failure.</returns>
    public override int StartStream(string tuning, string target, out string reason) {
      int handle = 0;
      reason = "";
      Logger.Debug("StartStream(): " + target);

      XmlDocument doc = new XmlDocument();
      // Malformed XML throws here before any lock or graph work is done.
      doc.LoadXml(tuning);

      int sid = 0;
      if (doc.SelectSingleNode("/tuning/service_id") != null) {
        sid = ParseInt(doc.SelectSingleNode("/tuning/service_id").InnerText);
      }

      /* Check to see if we've already build the graph and if we should 
       * tune again
       */
      lock (locker) {
        Logger.Debug("StartStream@2()");
        // Throws if the tuning has no locator element; the locator's outer XML is the key for
        // deciding whether to retune.
        string newLocator = doc.SelectSingleNode("/tuning/locator").OuterXml;
        if (recorder == null) {
          recorder = DigitalRecorderBase.GetRecorder(deviceType);
          // reason is seeded with the locator before BuildGraph, which may overwrite it with an
          // error message.
          reason = newLocator;
          if (!recorder.BuildGraph(deviceFilter, deviceInstance, 0, 0, ref reason)) {
            Logger.Error(reason);
            recorder.DestroyGraph();
            recorder = null;
            return 0;
          }

          if (!recorder.Run(ref reason)) {
            Logger.Error(reason);
            recorder.DestroyGraph();
            recorder = null;
            return 0;
          }
        }

        // Retunes only when the locator text differs, so a second stream on the same multiplex
        // shares the current tuning.
        if (currentLocator != newLocator) {
          Logger.Debug("StartStream@3()");
          recorder.Tune(tuning);
          currentLocator = newLocator;
        }

        Logger.Debug("StartStream@4()");
        // A zero service id, including a missing service_id element, takes the fake-handle path
        // instead of the recorder.
        if (sid != 0) {
          Logger.Debug("StartStream@5()");
          Logger.Debug("StartStream@6()");
          handle = recorder.StartStream(target, sid);
        } else {
          // if no sid, must give a fake handle because this is a network listen scan only stream and there's no DVR and no LIVE, so don't give it a real tuner handle
          handle = nextScanFakeHandle;
          nextScanFakeHandle++;
        }
        // Still under the tuning lock, so a stop can't take the recorder away before the start,
        // and concurrent starts don't touch these collections at once.
        activeHandles.Add(handle);
        activeHandleTargets[handle] = target;
      }

      Logger.Debug("StartStream()@exit handle=" + handle);
      return handle;

    }

    /// <summary>
    /// Removes the handle, and once no handles remain tears the graph down unless primed mode keeps
    /// it built for the next start.
    /// </summary>
    public override void StopStream(int handle) {
      if (recorder != null) {
        lock (locker) {
          Logger.Debug("Getting ready to stop stream");
          if (activeHandles.Contains(handle)) {
            Logger.Debug("stopping stream");
            recorder.StopStream(handle);
            Logger.Debug("stream stopped");
            activeHandles.Remove(handle);
          }
          if (activeHandleTargets.ContainsKey(handle))
            activeHandleTargets.Remove(handle);
          Logger.Debug("activeHandleTargets count = " + activeHandleTargets.Count);
        }
        lock (locker) {
          if (activeHandles.Count == 0) {
            Logger.Debug("No more active streams. Stopping device.");
            if (epgCollectionEnabled) {
              recorder.DisableEPGCallback();
              epgCollectionEnabled = false;
            }
            if (!primedMode) {
              // Stop and delete the graph
              recorder.Stop();
              recorder.DestroyGraph();
              recorder = null;
              // Clearing the locator forces the next StartStream to tune after rebuilding the
              // graph.
              currentLocator = null;
            }

          }

        }
      }
    }

    /// <summary>
    /// Stops unconditionally, regardless of active handles or primed mode.
    /// </summary>
    public override void Shutdown() {
      if (recorder != null) {
        if (epgCollectionEnabled) {
          recorder.DisableEPGCallback();
          epgCollectionEnabled = false;
        }
        recorder.Stop();
        recorder.DestroyGraph();
        recorder = null;
      }
      base.Shutdown();
    }

    /// <summary>
    /// The first call turns EPG collection on, so early calls may return little; returns an empty
    /// string with no recorder.
    /// </summary>
    public String GetBroadcastListings() {
      if (!epgCollectionEnabled) {
        if (recorder != null) {
          recorder.SetEPGCallback();
          epgCollectionEnabled = true;
        }
      }

      string file = "";

      String tmp = recorder != null ? recorder.GetEPGEventsAsXml() : null;
      if (tmp != null) {
        file = tmp;
      }
      
      return file;
    }

    /* Add a single pid, only if a device is open (no previous call to StopStream())
     * its possible a stream is started after EPG scanning is happened and we need to record
     * right away.
     */
    public override void AddPid(int handle, int pid) {
      try {
        Logger.Info("AddPid: " + pid.ToString());
        if (activeHandleTargets.ContainsKey(handle)) // note: it doesn't check if the pid is really a stream being listened to with the handle
          recorder.AddPid(handle, pid);
      }
      catch (Exception ee) {
        Logger.Error("Unexpected error in AddPid()" + ee.Message);
      }
    }

    /* Return the LIVE/RECORDING tuner status as XML */
    public override String GetStatus() {
      string tunerType = "";
      string xml = "";
      try {
        // tunerType is always empty here, so the Device element never carries a type attribute.
        xml = xml + "  <Device identifier=\"" + deviceFilter + ":" + deviceInstance + "\"" + tunerType + ">\r\n";
        foreach (int handle in activeHandleTargets.Keys) {
          string target = System.Security.SecurityElement.Escape(activeHandleTargets[handle]);
          // Ensure the device handle is 16-bit
          int deviceHandle = handle & 0xFFFF;
          // Live and recording streams have different formats
          if (target.StartsWith("LIVE")) 
            xml = xml + "    <LiveTV handle=\"" + deviceHandle.ToString("X") + "\">" + target + "</LiveTV>\r\n";
          else
            xml = xml + "    <Recording handle=\"" + deviceHandle.ToString("X") + "\">" + target + "</Recording>\r\n";
        }
        xml += "  </Device>\r\n";
      }
      catch (Exception ee) {
        Logger.Error("Unexpected error in GetStatus(): " + ee.Message);
      }
      return xml;
    }

    /// <summary>
    /// Prints one &lt;device&gt; element per supported tuner type of each BDA filter; identical
    /// filter names are numbered 1, 2, ... by sorting first so duplicates are adjacent.
    /// </summary>
    public static void ListDevices() {
      NorveRix.SettingsHelper sh = NorveRix.SettingsHelper.GetInstance();
      int filterInstance = 0;
      string lastFilter = "";
      List<string> tunerList = DigitalRecorderBase.GetTunerList();
      tunerList.Sort();
      foreach (string filter in tunerList) {
        // The instance counter resets on a new name, so two "X" filters get instances 1 and 2.
        if (filter != lastFilter)
          filterInstance = 0;
        lastFilter = filter;
        filterInstance = filterInstance + 1;

        // figure out what devices this tuner supports
        List<string> tunerTypes = new List<string>();
        List<string> tuningNodeTypes = new List<string>();
        try {
          // On failure the list stays empty and the filter reports no types unless a forced rule
          // below applies.
          tuningNodeTypes = DigitalRecorderBase.GetTunerModutorNodes(filter);
        } catch (Exception ee) {
          Logger.Error("Unexpected error tuner modulator nodes: " + ee.ToString());
        }
        if (tuningNodeTypes.Contains("8VSB") && tuningNodeTypes.Contains("QAM")) {
          tunerTypes.Add("ATSC");
          tunerTypes.Add("QAM");
        } else if (tuningNodeTypes.Count == 2 && tuningNodeTypes.Contains("8VSB") && tuningNodeTypes.Contains("RF")) {
          tunerTypes.Add("ATSC");
          tunerTypes.Add("QAM");

        } else if (tuningNodeTypes.Contains("8VSB")) {
          tunerTypes.Add("ATSC");

          // ATSC/QAM tuners that don't report QAM
          if (filter == "Hauppauge WinTV 885 BDA Tuner/Demod" && !tuningNodeTypes.Contains("QAM")) {
            tunerTypes.Add("QAM");
          } else if (filter == "WinTV HVR-950 BDA Tuner" && !tuningNodeTypes.Contains("QAM")) {
            tunerTypes.Add("QAM");
          } else if (filter == "713x BDA ATSC Tuner" && !tuningNodeTypes.Contains("QAM")) {
            tunerTypes.Add("QAM");
          } else if (filter == "Hauppauge WinTV 418 BDA Tuner" && !tuningNodeTypes.Contains("QAM")) {
            tunerTypes.Add("QAM");
          } else if (filter == "Hauppauge HVR USB2 BDA Tuner/Demod" && !tuningNodeTypes.Contains("QAM")) {
            tunerTypes.Add("QAM");
          } else if (filter == "Hauppauge WinTV-7164 BDA ATSC/QAM Tuner" && !tuningNodeTypes.Contains("QAM")) {
            tunerTypes.Add("QAM");
          } else if (filter == "AVerMedia 716x BDA ATSC Tuner" && !tuningNodeTypes.Contains("QAM")) {
            tunerTypes.Add("QAM");
          } else if (filter == "Bluebird, BDA Tuner1" && !tuningNodeTypes.Contains("QAM")) {
            tunerTypes.Add("QAM");
          } else if (filter == "HDTV Stick Digital Tuner" && !tuningNodeTypes.Contains("QAM")) {
            tunerTypes.Add("QAM");
          } else if (filter == "ATI BDA Digital Tuner" && !tuningNodeTypes.Contains("QAM")) {
            tunerTypes.Add("QAM");
          } else if (filter == "FusionHDTV, BDA Tuner1" && !tuningNodeTypes.Contains("QAM")) {
            tunerTypes.Add("QAM");
          } else if (filter == "FusionHDTV, BDA Tuner" && !tuningNodeTypes.Contains("QAM")) {
            tunerTypes.Add("QAM");
          } else if (filter == "BDA 2870 TVTuner" && !tuningNodeTypes.Contains("QAM")) {
            tunerTypes.Add("QAM");
          } else if (filter == "U3100mini ATSC Tuner" && !tuningNodeTypes.Contains("QAM")) {
            tunerTypes.Add("QAM");
          } else if (filter.StartsWith("WELTETIX DiB BDA Digital Tuner (Dev") && !tuningNodeTypes.Contains("QAM")) {
            tunerTypes.Add("QAM");
          } else if (filter == "AVerMedia H826 Hybrid TV BDA Tuner" && !tuningNodeTypes.Contains("QAM")) {
            tunerTypes.Add("QAM");
          } else if (filter == "Digital Tuner" && !tuningNodeTypes.Contains("QAM")) {
            tunerTypes.Add("QAM");
          }
        } else {
          if (tuningNodeTypes.Contains("QAM")) {
            // QAM-only filters are US QAM when the name says so, otherwise DVB-C.
            if (filter.ToUpper().Contains("QAM") || filter == "WELTETIX 80e/290e/460e BDA 2875 TVTuner C") {
              tunerTypes.Add("QAM");
            } else {
              tunerTypes.Add("DVB-C");
            }
          }
        }

        if (tuningNodeTypes.Contains("COFDM") && filter == "FireDTV BDA Tuner DVBC")
          tunerTypes.Add("DVB-C");
        else if (tuningNodeTypes.Contains("COFDM"))
          tunerTypes.Add("DVB-T");

        if (tuningNodeTypes.Contains("QPSK"))
          tunerTypes.Add("DVB-S");

        if (filter == "ASTROMETA DTV Filter") {
          if (!tunerTypes.Contains("DVB-T")) {
            tunerTypes.Add("DVB-T");
            Logger.Debug("Forcing DVB-T for 'ASTROMETA DTV Filter'");
          }
          if (!tunerTypes.Contains("DVB-C")) {
            tunerTypes.Add("DVB-C");
            Logger.Debug("Forcing DVB-C for 'ASTROMETA DTV Filter'");
          }
        }

        if (filter == "USB Digital TV") {
          if (tunerTypes.Contains("DVB-T") && !tunerTypes.Contains("DVB-C")) {
            tunerTypes.Add("DVB-C");
            Logger.Debug("Forcing DVB-C for 'USB Digital TV'");
          }
        }
        // List a device for each tuner type that this filter supports
        // The index counter is added to the device ID to make them unique
        Logger.Debug("Setting up device for:");
        foreach (string tunerType in tunerTypes) {
          // Display number is zero-based while instance stays one-based: instance 1 shows as
          // "(#0)".
          string descriptiveName = filter + " (#" + (filterInstance - 1) + ")";
          int deviceInstance = filterInstance;
          string resource = filter + ":" + deviceInstance;
          Console.WriteLine("  <device>");
          Console.WriteLine("    <name>" + descriptiveName + "</name>");
          Console.WriteLine("    <type>" + tunerType + "</type>");
          Console.WriteLine("    <filter>" + filter + "</filter>");
          Console.WriteLine("    <instance>" + deviceInstance + "</instance>");
          Console.WriteLine("    <resource>" + resource + "</resource>");
          Console.WriteLine("  </device>");

        }
      }
    }
  }
}
