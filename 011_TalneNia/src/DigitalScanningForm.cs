/*
 * Runs a channel scan on one digital capture device and lets the user pick which of the found
 * services to keep. Loading the form opens a lastscan.xml log, keys the device's stored channels
 * by service ids (or by tuning for QAM and ATSC), sets the wait times and starts the scan.
 * StartScanning queues one transponder list per LNB and tunes its first entry. From then on
 * timer1_Tick waits for metadata, turns each service in the returned SDT XML into a list row and a
 * Channel, and retunes to the next transponder, offset or LNB file until all are done. After the
 * last one it fills in late-found names and logical channel numbers; OK then saves the checked new
 * channels, while already-stored channels are saved during the scan itself.
 */
using System;
using System.Collections.Generic;
using NorveRix;
using System.Runtime.InteropServices;
using System.IO;
using Org.Mentalis.Files;
using System.Xml;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TalneNia
{
  /// <summary>
  /// All scan state lives in fields, because each step of the scan runs in a separate timer tick on
  /// the UI thread.
  /// </summary>
  public class DigitalScanningForm : System.Windows.Forms.Form
  {
    /// <summary>
    /// Mirrors the Win32 LVITEM layout field by field, sequential and Unicode, so it can be passed
    /// by reference to SendMessage; only iItem, mask, stateMask and state are filled here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct LVITEM
    {
      public uint mask;
      public int iItem;
      public int iSubItem;
      public uint state;
      public uint stateMask;
      public IntPtr pszText;
      public int cchTextMax;
      public int iImage;
      public IntPtr lParam;
      public int iIndent;
    };

    //List View Messages
    const int LVIF_STATE = 0x8;
    /// <summary>
    /// Selects the state-image bits of an item's state, which hold the checkbox image of a ListView
    /// with CheckBoxes on; clearing them hides that row's box.
    /// </summary>
    const int LVIS_STATEIMAGEMASK = 0xF000;
    const int LVM_FIRST = 0x1000;
    /// <summary>
    /// Set-item message, 0x1000 + 76 = 0x104C, sent with an LVITEM to change one row's state
    /// directly.
    /// </summary>
    const int LVM_SETITEM = (LVM_FIRST + 76);

    private System.Windows.Forms.Timer timer1;
    private IContainer components;
    private System.Windows.Forms.TextBox textBoxStatus;
    private ListView listViewChannels;
    private ColumnHeader columnHeader1;
    private Button buttonOK;
    private ColumnHeader columnHeader2;
    private Button buttonCancel;
    /// <summary>
    /// Maps a scan key to its Channel: "sid:onid:tsid" for most standards, the tuning XML for QAM
    /// and ATSC. It is filled from storage at load and extended as new services are found, so a key
    /// hit marks a service as already known.
    /// </summary>
    private Dictionary<string, Channel> channelHash = new Dictionary<string, Channel>();
    private DigitalRecorder digitalRecorder;

    private IniReader iniReader;
    /// <summary>
    /// transponderCount is read from entry 0 of the current file's [DVB] section; transponderIndex
    /// is the 1-based entry being tuned, and going past the count ends the current file.
    /// </summary>
    private int transponderCount;
    private int transponderIndex;
    /// <summary>
    /// Time of the last retune; dropTime and scanningTime are both measured from it.
    /// </summary>
    private DateTime tunedSince;
    private bool scanning;
    /// <summary>
    /// Milliseconds after tuning before metadata is given up on and the scan moves on; replaced
    /// from settings at load.
    /// </summary>
    private int scanningTime = 5000;
    /// <summary>
    /// Milliseconds after tuning during which ticks do nothing, giving the tuner time to lock.
    /// </summary>
    private int dropTime = 1000;
    /// <summary>
    /// Number of rows added so far; it keys the found-order list and makes provider keys unique.
    /// </summary>
    private int channelIndex;
    private int nextChannelNumber;
    /// <summary>
    /// DVB-T frequency offset step for the current transponder: 0 for the nominal frequency, -1 and
    /// 1 for the shifted tries.
    /// </summary>
    private int offset;
    private bool scanOffsets;
    /// <summary>
    /// Zero-based index into digitalRecorder.LNBs for the satellite file now being scanned.
    /// </summary>
    private int currentLNB;
    /// <summary>
    /// Three views of the same rows: alpha keyed by "name:TSID:SID", provider keyed by
    /// "provider:channelIndex", found keyed by channelIndex, so each SortedDictionary yields its
    /// order just by enumerating its keys.
    /// </summary>
    private SortedDictionary<string,ListViewItem> sortedChannelListAlpha = new SortedDictionary<string,ListViewItem>();
    private SortedDictionary<string, ListViewItem> sortedChannelListProvider = new SortedDictionary<string, ListViewItem>();
    private SortedDictionary<int, ListViewItem> sortedChannelListFound = new SortedDictionary<int, ListViewItem>();
    /// <summary>
    /// Rows shown with a placeholder name, keyed "tsid:sid", so a name found later can be written
    /// into both the row and its Channel.
    /// </summary>
    private Dictionary<string, ListViewItem> unknownChannels = new Dictionary<string, ListViewItem>();
    /// <summary>
    /// Names reported by /sdt/discovered elements, keyed "tsid:sid", kept for the pass after the
    /// scan ends.
    /// </summary>
    private Dictionary<string, string> discoveredNames = new Dictionary<string, string>();
    private ContextMenuStrip contextMenuStrip1;
    private ToolStripMenuItem sortByAlphaOrderToolStripMenuItem;
    private ToolStripMenuItem sortByFoundOrderToolStripMenuItem;
    private ToolStripSeparator toolStripSeparator1;
    private ToolStripMenuItem enableAllToolStripMenuItem;
    private ToolStripMenuItem disableAllToolStripMenuItem;
    private ToolStripSeparator toolStripSeparator2;
    private ToolStripMenuItem enableEncryptedToolStripMenuItem;
    private ToolStripMenuItem disableEncryptedToolStripMenuItem;
    /// <summary>
    /// Transponder files still to scan; iniLNBs holds the matching LNB index and is dequeued
    /// together with it, so both queues must stay in step.
    /// </summary>
    private Queue<string> iniFiles = new Queue<string>();
    private ColumnHeader columnHeader3;
    private TextBox textBoxQuality;
    private ToolStripMenuItem enableRadioToolStripMenuItem;
    private ToolStripMenuItem disableRadioChannelsToolStripMenuItem;
    private ToolStripSeparator toolStripSeparator3;
    private Queue<int> iniLNBs = new Queue<int>();
    private ColumnHeader columnHeader4;
    private ToolStripMenuItem sortByProviderToolStripMenuItem;
    /// <summary>
    /// Text of the most recent metadata that parsed; logical channel numbers are read from it only
    /// once the scan finishes.
    /// </summary>
    private string lastXml = "";

    /// <summary>
    /// Handle of the tuning stream now open; 0 means none was started.
    /// </summary>
    private int streamHandle;
    /// <summary>
    /// Writer for lastscan.xml; it stays open from load to close, and each new channel's
    /// description is appended as it is found.
    /// </summary>
    private StreamWriter lastScanWriter;

    /// <summary>
    /// Win32 SendMessage taking an LVITEM by reference, used here to hide a row's checkbox.
    /// </summary>
    [DllImport("user32.dll")]
    static extern IntPtr SendMessage(IntPtr hWnd, int Msg,
         IntPtr wParam, ref LVITEM lParam);


    /// <summary>
    /// Keeps the recorder and opens its main ini file; StartScanning may later replace iniReader
    /// with a per-LNB file.
    /// </summary>
    public DigitalScanningForm(DigitalRecorder digitalRecorder)
    {
      this.digitalRecorder = digitalRecorder;
      iniReader = new IniReader(digitalRecorder.IniFile);
      InitializeComponent();
    }

    /// <summary>
    /// Finishes lastscan.xml with the closing device tag and closes it; the writer is set to null
    /// so a second closing call writes nothing more.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
      if (lastScanWriter != null)
      {
        lastScanWriter.WriteLine("</device>");
        lastScanWriter.Close();
      }

      lastScanWriter = null;

      base.OnClosing(e);
    }

    private void DigitalScanningForm_Load(object sender, EventArgs e)
    {
      // The file is created fresh for each scan and opened with a device element, so it is
      // well-formed XML only once OnClosing adds the closing tag.
      lastScanWriter = File.CreateText(SettingsHelper.GetInstance().GetDataDirectory() + "lastscan.xml");
      lastScanWriter.WriteLine("<device oid=\"" + digitalRecorder.CaptureSourceOID + "\">");

      // Fills channelHash before scanning so services already stored for this device are
      // recognised as existing.
      LoadChannels();

      nextChannelNumber = ChannelNumberHelper.GetNextChannelNumber();

      // Collection time comes from settings, 4500 ms if unset; DVB-S then adds 7000, giving 11500
      // ms by default.
      scanningTime = SettingsHelper.GetInstance().GetSetting("/Settings/General/ScanCollectionMS", 4500);

      if (digitalRecorder.DeviceStandard == "DVB-S")
      {
        // DVB-S scanning tends to be a little slower, so extend the general channel
        // collection time to give us a bit more chance to find all relevant metadata
        // from metadata-slow transponders.           
        scanningTime += 7000; 
      }

      if (digitalRecorder.DeviceStandard == "QAM")
      {
        dropTime = 2000; // QAM is slower
      }

      // The per-standard default (1000 ms, or 2000 for QAM) only applies when ScanDropTime is
      // unset.
      dropTime = SettingsHelper.GetInstance().GetSetting("/Settings/General/ScanDropTime", dropTime);
      Logger.Debug("ScanDropTime: " + dropTime);

      // For DVB-T a nonzero DiSEqC value switches on trying each transponder at shifted
      // frequencies as well.
      if (digitalRecorder.DeviceStandard == "DVB-T" && digitalRecorder.DiSEqC != 0)
      {
        scanOffsets = true;
      }

      // LoadChannels only fills channelHash and nothing earlier adds rows, so the list is empty
      // here and the scan begins as soon as the form loads.
      if (listViewChannels.Items.Count == 0)
      {
        StartScanning();
      }
    }

    /// <summary>
    /// Rebuilds the key for every channel stored for this capture source, in the same form
    /// timer1_Tick builds for found services; a later channel with the same key replaces an earlier
    /// one.
    /// </summary>
    private void LoadChannels()
    {
      List<Channel> channels = Channel.LoadForCaptureSource(digitalRecorder.CaptureSourceOID);
      foreach (Channel channel in channels)
      {
        ChannelMapping mapping = channel.GetChannelMapping(digitalRecorder.CaptureSourceOID);
        // The order sid, onid, tsid must match the key built in timer1_Tick.
        String key = mapping.SID + ":" + mapping.ONID + ":" + mapping.TSID;

        // The scan key is the tuning before its provider element is added, so that element is
        // left out here.
        if (digitalRecorder.DeviceStandard == "QAM" || digitalRecorder.DeviceStandard == "ATSC")
          key = System.Text.RegularExpressions.Regex.Replace(mapping.tuning, "  <provider>.*?</provider>\r\n", ""); // as QAM channels don't have TSIDs or SIDs.

        channelHash[key] = channel;
      }
    }

    /// <summary>
    /// Wraps message handling so an exception from any handler on this form is logged instead of
    /// leaving the message loop.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
      try
      {
        base.WndProc(ref m);
      }
      catch (Exception exc)
      { 
        Logger.Error("Unexpected error in scanning form: " + exc.ToString());
      }
    }

    /// <summary>
    /// Builds the queue of transponder files and tunes the first entry of the first one;
    /// timer1_Tick carries the scan on from there.
    /// </summary>
    private void StartScanning()
    {
      // used to hold all 'unknown' channels, so that once scanning has
      // completed, we can give them better names.
      unknownChannels = new Dictionary<string, ListViewItem>();

      // used to hold channel names discovered by a given TS, should we be
      // able to test them after scanning is complete. 
      discoveredNames = new Dictionary<string, string>();

      // iniFiles are used for satellite devices, where we need to scan
      // (potentially) all LNB/polarities combinationss, rather than just
      // tuning frequencies.

      iniFiles.Clear();
      if (digitalRecorder.DeviceStandard == "DVB-S" || digitalRecorder.DeviceStandard == "SAT>IP")
      {
        // At most four LNBs are scanned, so a value of 5 (unicable in GetTuningString) is also
        // capped to four. LNBs without a transponder file are skipped, which is why iniLNBs
        // records the LNB each queued file belongs to.
        int diseqc = digitalRecorder.DiSEqC;
        if (diseqc > 4)
          diseqc = 4;

        for (int i = 0; i < diseqc; i++)
        {
          if (digitalRecorder.LNBs[i].iniFile != "")
          {
            iniFiles.Enqueue(digitalRecorder.LNBs[i].iniFile);
            iniLNBs.Enqueue(i);
          }
        }
      }
      else
      {
        // Other standards scan only the device's own file, as LNB 0.
        iniFiles.Enqueue(digitalRecorder.IniFile);
        iniLNBs.Enqueue(0);
      }

      if (iniFiles.Count > 0)
      {
        // Only the first file is opened here; timer1_Tick takes the rest in order as each file's
        // entries run out.
        iniReader = new IniReader(iniFiles.Dequeue());
        currentLNB = iniLNBs.Dequeue();
        scanning = true;

        // entry 0 holds the number of transponders, scanning starts at entry 1
        transponderCount = iniReader.ReadInteger("DVB", "0", 0);
        // A file with no count, or a count of 0, starts no stream and no timer.
        if (transponderCount > 0)
        {
          transponderIndex = 1;
          string transponderInfo = iniReader.ReadString("DVB", "1");
          string[] parts = transponderInfo.Split(new char[] { ',' });

          // Zero ids give a tuning with only type and locator, so the stream tunes the transponder
          // without choosing a service; GetTuningString reads entry transponderIndex, here 1.
          string tunestring = GetTuningString(0, 0, 0, 0, 0, 0, false);
          ChannelMapping chanMap = new ChannelMapping(digitalRecorder.CaptureSourceOID, 0, tunestring, 1);
          if (chanMap != null)
          {
            string error;
            streamHandle = digitalRecorder.StartStream(chanMap, @"c:\nowhere\scan.ts", out error);
            // A 0 handle means the device did not start; the method returns before the timer
            // starts, so no scan steps run.
            if (streamHandle == 0)
            {
              MessageBox.Show("Unable to start device:\r\n\r\n" + error);
              return;
            }
          }
          tunedSince = DateTime.Now;
          channelIndex = 0;
          // timer1 has no Interval set, so it ticks at the WinForms default of 100 ms.
          timer1.Start();
        }
      }
    }

    /// <summary>
    /// Reads a number written in hex with a 0x prefix or in decimal, e.g. "0x1F" and "31" both give
    /// 31; anything else throws, which the caller's try block catches.
    /// </summary>
    private int ParseInt(string val)
    {
      if (val.StartsWith("0x"))
        return Convert.ToInt32(val, 16);

      return Int32.Parse(val);
    }

    /// <summary>
    /// Shorthand for the full form with major and minor set to 0.
    /// </summary>
    private string GetTuningString(int frequency, int bandwidth, int sid, int onid, int tsid, int serviceType, bool encrypted)
    {
      return GetTuningString(frequency, bandwidth, sid, onid, tsid, serviceType, 0, 0, encrypted);
    }

    /// <summary>
    /// Builds the tuning XML for the current transponder and, as a side effect, shows its status
    /// line. Locator values come from entry transponderIndex of the current file, not from the
    /// frequency and bandwidth arguments; the id arguments are written only when nonzero.
    /// </summary>
    private string GetTuningString(int frequency, int bandwidth, int sid, int onid, int tsid, int serviceType, int major, int minor, bool encrypted)
    {
      string tuning = "";

      tuning += "<tuning>\r\n";
      // Removing '>' turns SAT>IP into SATIP, keeping the element text free of markup.
      tuning += "  <type>" + digitalRecorder.DeviceStandard.Replace(">","") + "</type>\r\n";

      string status = "";

      if (digitalRecorder.DeviceStandard == "DVB-T")
      {
        // DVB-T entries hold frequency in field 1 and bandwidth in field 4; a short or non-numeric
        // entry throws here.
        string transponderInfo = iniReader.ReadString("DVB", transponderIndex.ToString());
        string[] parts = transponderInfo.Split(new char[] { ',' });

        frequency = Int32.Parse(parts[1]);
        bandwidth = Int32.Parse(parts[4]);

        string extra = "";
        // The shift is 125 for 7 MHz and 166 for 8 MHz channels; e.g. 8 MHz at 506000 is tried as
        // 505834 with offset -1 and 506166 with offset 1. Other bandwidths keep the nominal
        // frequency. The dots in the status show which try is running.
        if (scanOffsets)
        {
          extra = ".";
          if (offset < 0)
          {
            extra = "..";

            if (bandwidth == 7)
              frequency -= 125;
            else if (bandwidth == 8)
              frequency -= 166;
          }
          else if (offset > 0)
          {
            extra = "...";

            if (bandwidth == 7)
              frequency += 125;
            else if (bandwidth == 8)
              frequency += 166;
          }
        }

        tuning += "  <locator>\r\n";

        // Zero values are left out of the locator.
        if (frequency != 0)
          tuning += "    <frequency>" + frequency + "</frequency>\r\n";
        if (bandwidth != 0)
          tuning += "    <bandwidth>" + bandwidth + "</bandwidth>\r\n";

        tuning += "  </locator>\r\n";

        status = "Scanning: " + frequency + "KHz (" + bandwidth + "MHz b/w" + extra + ")";
      }
      else if (digitalRecorder.DeviceStandard == "DVB-S" || digitalRecorder.DeviceStandard == "SAT>IP")
      {
        // Satellite entries hold frequency, polarity, symbol rate and FEC in fields 0 to 3, with
        // optional system and modulation fields after them.
        string transponderInfo = iniReader.ReadString("DVB", transponderIndex.ToString());
        Logger.Debug(transponderInfo);
        string[] parts = transponderInfo.Split(new char[] { ',' });

        frequency = Int32.Parse(parts[0]);
        string polarity = parts[1];
        string symbolRate = parts[2];
        string fec = parts[3];

        tuning += "  <locator>\r\n";
        tuning += "    <frequency>" + frequency + "</frequency>\r\n";
        tuning += "    <polarity>" + polarity + "</polarity>\r\n";
        tuning += "    <symbol_rate>" + symbolRate + "</symbol_rate>\r\n";
        tuning += "    <fec>" + fec + "</fec>\r\n";

        // DiSEqC 5 means unicable, which carries the user slot and its frequency instead of a
        // switch number.
        if (digitalRecorder.DiSEqC == 5)
        {
          tuning += "    <diseqc_type>unicable</diseqc_type>\r\n";
          tuning += "    <unicable_slot>" + digitalRecorder.UnicableSlot   +"</unicable_slot>\r\n";
          tuning += "    <unicable_freq>" + digitalRecorder.UnicableSlotFreq + "</unicable_freq>\r\n";
        }
        else
        {
          tuning += "    <diseqc_type>" + digitalRecorder.DiSEqC + "</diseqc_type>\r\n";
        }

        // The locator numbers LNBs from 1, so zero-based currentLNB is written plus one.
        tuning += "    <lnb>" + (currentLNB + 1) + "</lnb>\r\n";
        tuning += "    <lowosc>" + digitalRecorder.LNBs[currentLNB].lnbLowOsc + "</lowosc>\r\n";
        tuning += "    <highosc>" + digitalRecorder.LNBs[currentLNB].lnbHighOsc + "</highosc>\r\n";
        tuning += "    <switch>" + digitalRecorder.LNBs[currentLNB].lnbSwitch + "</switch>\r\n";
        
        // Field 4 marks DVB-S2 unless it is missing or exactly "DVB-S"; a textual system name
        // takes its modulation from field 5, otherwise field 4 is a number packing modulation,
        // roll-off and pilot flags.
        if (parts.Length > 4 && parts[4] != "DVB-S")
        {
          if (parts[4].Contains("S2"))
          {
            tuning += "    <modulation>" + parts[5] + "</modulation>\r\n";
          }
          else if (parts[4].Contains("DVB-S"))
          {
            tuning += "    <modulation>" + parts[5] + "</modulation>\r\n";
          }
          else if (parts[4].Contains("TURBO_8PSK"))
          {
            tuning += "    <modulation>TURBO_8PSK</modulation>\r\n";
          }
          else
          {
            // E.g. 137 (0x89): bits 0-1 give 1 for QPSK, bits 3-4 give 1 for roll-off 0.25, bit 7
            // gives pilot 1. A modulation or roll-off value of 3 writes no element.
            int modpilot = Int32.Parse(parts[4]);

            int flag_mod = modpilot & 0x03;
            int flag_rolloff = (modpilot & 0x18) >> 3;
            int flag_pilot = (modpilot & 0x80) >> 7;
            
            if (flag_mod == 0x01)
              tuning += "    <modulation>QPSK</modulation>\r\n";
            else if (flag_mod == 0x02)
              tuning += "    <modulation>8PSK</modulation>\r\n";

            // see ETSI EN 302 307 section 5.5.3 "Roll-Off Factor Signalling Byte"
            if (flag_rolloff == 0x0)
              tuning += "    <rolloff>0.35</rolloff>\r\n";
            else if (flag_rolloff == 0x1)
              tuning += "    <rolloff>0.25</rolloff>\r\n";
            else if (flag_rolloff == 0x2)
              tuning += "    <rolloff>0.20</rolloff>\r\n";

            // see ETSI EN 302 307 section 5.5.10 "Pilots Signalling Byte"
            if (flag_pilot == 0x0)
              tuning += "    <pilot>0</pilot>\r\n";
            else if (flag_pilot == 0x1)
              tuning += "    <pilot>1</pilot>\r\n";
          }

          status = "Scanning: " + frequency + "/" + polarity + "/" + symbolRate + "/" + fec + " (DVB-S2)";
        }
        else
        {
          status = "Scanning: " + frequency + "/" + polarity + "/" + symbolRate + "/" + fec;
        }

        tuning += "  </locator>\r\n";
      }
      else if (digitalRecorder.DeviceStandard == "DVB-C")
      {
        // DVB-C entries hold frequency, symbol rate, modulation and bandwidth in fields 1 to 4.
        string transponderInfo = iniReader.ReadString("DVB", transponderIndex.ToString());
        string[] parts = transponderInfo.Split(new char[] { ',' });

        frequency = Int32.Parse(parts[1]);
        string rate = parts[2];
        string mod = parts[3];
        bandwidth = Int32.Parse(parts[4]);

        tuning += "  <locator>\r\n";
        tuning += "    <frequency>" + frequency + "</frequency>\r\n";
        tuning += "    <bandwidth>" + bandwidth + "</bandwidth>\r\n";
        tuning += "    <symbol_rate>" + rate + "</symbol_rate>\r\n";
        tuning += "    <modulation>" + mod + "</modulation>\r\n";
        tuning += "  </locator>\r\n";

        status = "Scanning: " + frequency + "/" + rate + "/" + mod;
      }
      else if (digitalRecorder.DeviceStandard == "ATSC")
      {
        // ATSC and QAM entries hold just the physical channel, in field 0.
        string transponderInfo = iniReader.ReadString("DVB", transponderIndex.ToString());
        string[] parts = transponderInfo.Split(new char[] { ',' });

        int physicalChannel = Int32.Parse(parts[0]);

        tuning += "  <locator>\r\n";
        tuning += "    <physical_channel>" + physicalChannel + "</physical_channel>\r\n";
        tuning += "  </locator>\r\n";

        status = "Scanning physical channel " + physicalChannel;
      }
      else if (digitalRecorder.DeviceStandard == "QAM")
      {
        Logger.Debug("About GetTuningString() : " + transponderIndex);
        string transponderInfo = iniReader.ReadString("DVB", transponderIndex.ToString());
        Logger.Debug("transponderInfo: " + transponderInfo);
        string[] parts = transponderInfo.Split(new char[] { ',' });
        int physicalChannel = Int32.Parse(parts[0]);

        tuning += "  <locator>\r\n";
        tuning += "    <physical_channel>" + physicalChannel + "</physical_channel>\r\n";
        tuning += "  </locator>\r\n";

        status = "Scanning physical channel " + physicalChannel;
      }

      // Only nonzero ids are added, so the zero-argument call used for retuning yields a bare
      // transponder tuning.
      if (sid != 0)
        tuning += "  <service_id>" + sid + "</service_id>\r\n";
      if (tsid != 0)
        tuning += "  <tsid>" + tsid + "</tsid>\r\n";
      if (onid != 0)
        tuning += "  <onid>" + onid + "</onid>\r\n";
      if (serviceType != 0)
        tuning += "  <service_type>" + serviceType + "</service_type>\r\n";
      if (encrypted)
        tuning += "  <encrypted>true</encrypted>\r\n";

      tuning += "</tuning>\r\n";

      // The status box is only assigned when its text changes.
      if (textBoxStatus.Text != status)
        textBoxStatus.Text = status;

      return tuning;
    }

    /// <summary>
    /// Makes a placeholder name for a service with no name; every branch begins it with "Unknown",
    /// which the end-of-scan check relies on. E.g. DVB-T at 506000 with sid 4161 gives "Unknown
    /// 506000.4161"; DVB-S uses the whole transponder entry and standards not listed fall back to
    /// "Unknown &lt;sid&gt;".
    /// </summary>
    private string GetUnknownName(int sid)
    {
      string name = "Unknown " + sid;

      if (digitalRecorder.DeviceStandard == "DVB-T")
      {
        string transponderInfo = iniReader.ReadString("DVB", transponderIndex.ToString());
        string[] parts = transponderInfo.Split(new char[] { ',' });

        int frequency = Int32.Parse(parts[1]);

        name = "Unknown " + frequency + "." + sid;
      }
      else if (digitalRecorder.DeviceStandard == "DVB-C")
      {
        string transponderInfo = iniReader.ReadString("DVB", transponderIndex.ToString());
        string[] parts = transponderInfo.Split(new char[] { ',' });

        int frequency = Int32.Parse(parts[1]);

        name = "Unknown " + frequency + "." + sid;
      }
      else if (digitalRecorder.DeviceStandard == "DVB-S")
      {
        string transponderInfo = iniReader.ReadString("DVB", transponderIndex.ToString());

        name = "Unknown " + transponderInfo + "." + sid;
      }
      else if (digitalRecorder.DeviceStandard == "ATSC")
      {
        string transponderInfo = iniReader.ReadString("DVB", transponderIndex.ToString());
        string[] parts = transponderInfo.Split(new char[] { ',' });

        int physicalChannel = Int32.Parse(parts[0]);

        name = "Unknown " + physicalChannel + "." + sid;
      }
      else if (digitalRecorder.DeviceStandard == "QAM")
      {
        string transponderInfo = iniReader.ReadString("DVB", transponderIndex.ToString());
        string[] parts = transponderInfo.Split(new char[] { ',' });

        int physicalChannel = Int32.Parse(parts[0]);
        name = "Unknown " + physicalChannel + "." + sid;
      }

      return name;
    }

    /// <summary>
    /// Default group names for a new channel by standard; DVB-S also adds the name from entry 2 of
    /// the current file's SATTYPE section, and standards not listed get an empty list.
    /// </summary>
    List<string> GetDefaultGroups()
    {
      List<string> groups = new List<string>();

      if (digitalRecorder.DeviceStandard == "DVB-T")
      {
        groups.Add("Digital Channels");
        groups.Add("DVB-T Channels");
      }
      else if (digitalRecorder.DeviceStandard == "DVB-C")
      {
        groups.Add("Digital Channels");
        groups.Add("DVB-C Channels");
      }
      else if (digitalRecorder.DeviceStandard == "DVB-S")
      {
        groups.Add("Digital Channels");
        groups.Add("DVB-S Channels");
        
        string satType = iniReader.ReadString("SATTYPE", "2");
        groups.Add(satType);
      }
      else if (digitalRecorder.DeviceStandard == "ATSC")
      {
        groups.Add("Digital Channels");
        groups.Add("ATSC Channels");
      }
      else if (digitalRecorder.DeviceStandard == "QAM")
      {
        groups.Add("Digital Channels");
        groups.Add("Clear QAM Channels");
      }

      return groups;
    }

    /// <summary>
    /// One scan step per tick. Ticks within dropTime of tuning do nothing; after that a tick acts
    /// once metadata longer than 5 characters arrives or scanningTime has passed, then parses the
    /// services, retunes and, after the last transponder, finishes the scan. Any exception is
    /// logged and the next tick tries again.
    /// </summary>
    private void timer1_Tick(object sender, EventArgs e)
    {
      try
      {
        // Example: with dropTime 1000, a tick 600 ms after tuning returns here.
        if (tunedSince.AddMilliseconds(dropTime) > DateTime.Now)
          return;

        if (scanning == false)
        {
          Logger.Debug("not scanning...");
          return;
        }

        string streamMetadata = null;
        streamMetadata = digitalRecorder.GetStreamMetadata();

        // QAM uses PMT-derived metadata in place of the general metadata.
        if (digitalRecorder.DeviceStandard == "QAM")
        {
          streamMetadata = digitalRecorder.GetStreamMetadataFromPMT();
        }

        // Without metadata this waits until scanningTime runs out, so a silent transponder costs
        // the full collection time.
        if (tunedSince.AddMilliseconds(scanningTime) < DateTime.Now || (streamMetadata != null && streamMetadata.Length > 5))
        {
          try
          {
            // Signal quality comes from the quality attribute of the root Device element in the
            // device status XML; a missing attribute blanks the box, and any failure is ignored so
            // it never stops the scan.
            XmlDocument doc = new XmlDocument();
            String status = digitalRecorder.GetStatus();
            doc.LoadXml(status);

            XmlNodeList nodes = doc.SelectNodes("Device");
            String qualityStatus = "";

            foreach (XmlNode node in nodes)
            {
              string devStandard = node.Attributes["identifier"].InnerText;
              if (node.Attributes["quality"] != null)
              {
                qualityStatus = "Quality=" + node.Attributes["quality"].InnerText + "%";
              }

            }

            textBoxQuality.Text = qualityStatus;
          }
          catch (Exception)
          {
          }

          // just in case
          if (tunedSince.AddMilliseconds(scanningTime) < DateTime.Now)
          {
            // On timeout with no metadata, PMT data is tried as a last source for any standard.
            if (streamMetadata == null || streamMetadata == "")
            {
              streamMetadata = digitalRecorder.GetStreamMetadataFromPMT();
            }
          }
            
          bool foundNew = false;
          if (streamMetadata != null && streamMetadata.Length > 5)
          {
            // Bare ampersands in names would make LoadXml fail, so they are escaped first.
            streamMetadata = streamMetadata.Replace("&", "&amp;");

            Logger.Info("Metadata:\r\n" + streamMetadata);

            XmlDocument doc = new XmlDocument();
            try
            {
              doc.LoadXml(streamMetadata);

              // kept so that logical channel numbers can be applied
              // once scanning has completed
              lastXml = streamMetadata;

              // Only a root sdt element is handled; any other document is stored in lastXml but
              // adds no channels.
              if (doc.SelectSingleNode("/sdt") != null)
              {
                int onid = ParseInt(doc.SelectSingleNode("/sdt/onid").InnerText);
                int tsid = ParseInt(doc.SelectSingleNode("/sdt/tsid").InnerText);
                // foundNew is set by the sdt element itself, even if it lists no services, and it
                // decides whether DVB-T offset tries are skipped.
                foundNew = true;

                XmlNodeList serviceNodes = doc.SelectNodes("/sdt/service");

                foreach (XmlNode serviceNode in serviceNodes)
                {
                  // service_id, and running_status below, are required; a missing one throws and
                  // drops the rest of this document through the catch below.
                  int sid = ParseInt(serviceNode.SelectSingleNode("service_id").InnerText);

                  string displayName = "";
                  bool unknown = false;
                  if (serviceNode.SelectSingleNode("service_name") != null && serviceNode.SelectSingleNode("service_name").InnerText != "")
                  {
                    displayName = serviceNode.SelectSingleNode("service_name").InnerText;
                    Logger.Debug(" - found '" + displayName + "'");
                  }
                  else
                  {
                    unknown = true;
                    displayName = GetUnknownName(sid);
                    Logger.Debug(" - found '" + displayName + "' (*)");
                  }
                  string provider = "";
                  if (serviceNode.SelectSingleNode("service_provider_name") != null && serviceNode.SelectSingleNode("service_provider_name").InnerText != "")
                  {
                    provider = serviceNode.SelectSingleNode("service_provider_name").InnerText;
                  }

                  int running = ParseInt(serviceNode.SelectSingleNode("running_status").InnerText);

                  // Services without service_type are skipped entirely.
                  if (serviceNode.SelectSingleNode("service_type") != null)
                  {
                    int serviceType = ParseInt(serviceNode.SelectSingleNode("service_type").InnerText);
                    bool encrypted = false;
                    string encryptedText = "";
                    if (serviceNode.SelectSingleNode("encrypted") != null)
                    {
                      encryptedText = " (encrypted)";
                      encrypted = true;
                    }
                    // Type 130 is handled as 1 and 7 as 31 before labelling, so they show as MPEG2
                    // SD and HEVC.
                    if (serviceType == 130)
                      serviceType = 1;
                    if (serviceType == 7)
                      serviceType = 31;

                    int major = 0;
                    int minor = 0;

                    // major and minor, when present, must both parse; major then sets the channel
                    // number.
                    if (serviceNode.SelectSingleNode("major") != null)
                    {
                      major = Int32.Parse(serviceNode.SelectSingleNode("major").InnerText);
                      minor = Int32.Parse(serviceNode.SelectSingleNode("minor").InnerText);
                    }     

                    // Building the full tuning here also refreshes the status line.
                    string tuning = GetTuningString(0, 0, sid, onid, tsid, serviceType, major, minor, encrypted);
                    string key = sid + ":" + onid + ":" + tsid;

                    // QAM and ATSC keys are the whole tuning string, matching LoadChannels, which
                    // keys them by mapping.tuning less its provider element. If the two sides
                    // build the key differently, existing channels show up as duplicates.
                    if (digitalRecorder.DeviceStandard == "QAM"
                    || digitalRecorder.DeviceStandard == "ATSC")
                    {
                      key = tuning;

                      // QAM defaults serviceType to --- DTV-- (for some reason)
                      if (serviceType == 0)
                        serviceType = 1;
                    }

                    if (serviceType == 134)
                      serviceType = 25; // 134 = H.262 HD

                    // Only types with a label get a row, a channel number and a channelHash entry;
                    // other types are written to lastscan.xml and nothing more.
                    string typeString = "";
                    if (serviceType == 1)
                      typeString = "MPEG2 SD";
                    else if (serviceType == 2)
                      typeString = "Digital Radio";
                    else if (serviceType == 10)
                      typeString = "Digital Radio (AAC)";
                    else if (serviceType == 17)
                      typeString = "MPEG2 HD";
                    else if (serviceType == 22)
                      typeString = "H.264 SD";
                    else if (serviceType == 25)
                      typeString = "H.264 HD";
                    else if (serviceType == 31)
                      typeString = "HEVC";

                    if (channelHash.ContainsKey(key) == false)
                    {
                      // The escaped provider is added only now, after the key was taken from the
                      // tuning.
                      if (provider != null)
                        tuning = tuning.Replace("</tuning>", "  <provider>" + System.Security.SecurityElement.Escape(provider) + "</provider>\r\n</tuning>");
                      ChannelMapping mapping = new ChannelMapping(digitalRecorder.CaptureSourceOID, 0, tuning, serviceType);

                      Channel channel = new Channel();
                      channel.Name = displayName;
                      // A channel takes the next free number unless the service gives an ATSC
                      // major number; the counter advances only for labelled types.
                      channel.Number = nextChannelNumber;
                      if (major != 0)
                        channel.Number = major;
                      channel.Minor = minor;
                      channel.SetChannelMapping(digitalRecorder.CaptureSourceOID, mapping);

                      // The readable text and EPG mapping use the order sid:tsid:onid, unlike the
                      // sid:onid:tsid key.
                      string displayText = sid + ":" + tsid + ":" + onid;
                      if (displayName != "")
                        displayText += " " + displayName;

                      string epgmapping = "";
                      epgmapping += "<epg>\r\n";
                      epgmapping += "  <source>DVB/ATSC EPG</source>\r\n";
                      epgmapping += "  <capture_source>" + digitalRecorder.CaptureSourceOID + "</capture_source>\r\n";
                      epgmapping += "  <readable_source>" + System.Security.SecurityElement.Escape(displayText) + "</readable_source>\r\n";
                      epgmapping += "  <mapping>" + sid + ":" + tsid + ":" + onid + "</mapping>\r\n";                      
                      epgmapping += "</epg>\r\n";
                     
                      channel.EPGSource = "DVB/ATSC EPG";
                      channel.EPGMapping = epgmapping;

                      // The lastscan.xml entry repeats the EPG block with the full tuning inside
                      // it.
                      string description = "";
                      description += "<epg>\r\n";
                      description += "  <source>DVB/ATSC EPG</source>\r\n";
                      description += "  <capture_source>" + digitalRecorder.CaptureSourceOID + "</capture_source>\r\n";
                      description += "  <readable_source>" + System.Security.SecurityElement.Escape(displayText) + "</readable_source>\r\n";
                      description += "  <mapping>" + sid + ":" + tsid + ":" + onid + "</mapping>\r\n";
                      description += tuning;
                      description += "</epg>\r\n";

                      lastScanWriter.WriteLine(description);

                      if (typeString != "")
                      {
                        nextChannelNumber++;

                        if (serviceNode.SelectSingleNode("major") != null)
                        {
                          encryptedText += " " + serviceNode.SelectSingleNode("major").InnerText + "." + serviceNode.SelectSingleNode("minor").InnerText;
                        }

                        string name = channel.Name;
                        string startKey = channel.Name + ":" + mapping.TSID + ":" + mapping.SID;

                        sortedChannelListAlpha[startKey] = new ListViewItem(new string[] { name, typeString + encryptedText, mapping.ReadableSummary(), mapping.Provider });
                        if (provider != null)
                        {
                          string providerKey = provider + ":" + channelIndex;
                          // The provider list shares the same ListViewItem object as the alpha
                          // list. The found-order list shares it as well, so check state set
                          // through one view is carried into the others.
                          sortedChannelListProvider[providerKey] = sortedChannelListAlpha[startKey];
                        }
                        sortedChannelListFound[channelIndex] = sortedChannelListAlpha[startKey];

                        ListViewItem item = listViewChannels.Items.Add(sortedChannelListAlpha[startKey]);
                        // Encrypted services start unchecked; all others start checked, so OK
                        // would save them.
                        if (!encrypted)
                          item.Checked = true;

                        item.Tag = channel;

                        if (unknown)
                        {
                          string uniqueKey = tsid + ":" + sid;

                          // hold onto a reference to 'unknown' channels so that if we figure out
                          // the name later, we can update the list with the correct name
                          unknownChannels[uniqueKey] = item;
                        }

                        // Groups are the standard's defaults plus the provider when the mapping
                        // has one.
                        channel.Groups = GetDefaultGroups();

                        if (mapping.Provider != null && mapping.Provider != "")
                        {
                          channel.Groups.Add(mapping.Provider);
                        }

                        // updates hashkey, now that we know name of channel
                        channelHash[key] = channel;

                        channelIndex++;
                      }
                    }
                    // if channel already exists
                    else
                    {
                      Channel channel = channelHash[key];
                      // Only channels with a nonzero OID are refreshed; any other key hit, such as
                      // a service already added earlier in this scan, adds no row.
                      if (channel.OID != 0)
                      {
                        if (provider != null)
                          tuning = tuning.Replace("</tuning>", "  <provider>" + System.Security.SecurityElement.Escape(provider) + "</provider>\r\n</tuning>");
                        string updatedText = "";
                        string existingTuning = channel.GetChannelMapping(digitalRecorder.CaptureSourceOID).tuning;
                        ChannelMapping mapping = new ChannelMapping(digitalRecorder.CaptureSourceOID, 0, tuning, serviceType);
                        // The label gets " (updated)" when the tuning now differs from the stored
                        // one, and the new mapping is saved at once rather than on OK.
                        if (existingTuning != mapping.tuning)
                        {
                          updatedText = " (updated)";
                        }
                      
                        channel.SetChannelMapping(digitalRecorder.CaptureSourceOID, mapping);
                        channel.Save();

                        string name = channel.Name + updatedText;
                        string startKey = channel.Name + ":" + mapping.TSID + ":" + mapping.SID;

                        sortedChannelListAlpha[startKey] = new ListViewItem(new string[] { name, typeString + encryptedText, mapping.ReadableSummary(), mapping.Provider });
                        sortedChannelListFound[channelIndex] = sortedChannelListAlpha[startKey];

                        ListViewItem item = listViewChannels.Items.Add(sortedChannelListAlpha[startKey]);
                        item.Checked = true;
                        // Gray text and a hidden checkbox mark rows that are already stored; OK
                        // skips them because their OID is nonzero.
                        item.ForeColor = Color.Gray;
                        item.Tag = channel;

                        if (provider != null)
                        {
                          string providerKey = provider + ":" + channelIndex;
                          sortedChannelListProvider[providerKey] = sortedChannelListAlpha[startKey];
                        }

                        // remove the checkbox from channels that already exist
                        LVITEM lvItem = new LVITEM();
                        // Set New State
                        lvItem.iItem = item.Index;
                        lvItem.mask = LVIF_STATE;
                        lvItem.stateMask = LVIS_STATEIMAGEMASK;
                        // Zero in the state-image bits removes this row's checkbox image.
                        lvItem.state = 0;  // new state
                        IntPtr NotUsed = System.IntPtr.Zero;

                        SendMessage(listViewChannels.Handle, LVM_SETITEM, NotUsed, ref lvItem);
                      }
                    }
                  }
                }

                // Names for services announced on this transponder, keyed "tsid:sid", rename
                // matching unknown rows now and are kept for the final pass, which reaches rows
                // added later.
                XmlNodeList names = doc.SelectNodes("/sdt/discovered");
                foreach (XmlNode name in names)
                {
                  string key = name.Attributes["key"].InnerText;
                  string val = name.Attributes["name"].InnerText;

                  discoveredNames[key] = val;

                  if (unknownChannels.ContainsKey(key))
                  {
                    if (unknownChannels[key].Text.StartsWith("Unknown"))
                      Logger.Debug("(updating previously 'unknown' channel to: '" + val + "')");

                    unknownChannels[key].Text = val;
                    ((Channel)(unknownChannels[key].Tag)).Name = val;
                  }
                }

              }
            }
            catch (Exception ex)
            {
              Logger.Error(ex.Message + ":\r\n" + streamMetadata);
            }
          }

          // Without offset scanning every pass moves on to the next entry.
          bool retune = true;
          if (scanOffsets)
          {
            // go into offset mode, if first time was fruitless
            if (foundNew)
            {
              offset = 0;
            }
            else
            {
              retune = false;
              // Cycle for an empty DVB-T transponder: 0 to -1 and -1 to 1 retry the same entry
              // shifted, and 1 goes back to 0 and moves on, so an empty transponder takes three
              // tries.
              if (offset == 0)
                offset = -1;
              else if (offset == -1)
                offset = 1;
              else
              {
                offset = 0;
                retune = true;
              }
            }
          }

          if (retune)
          {
            transponderIndex++;
            // When the current file runs out and another is queued, its reader and LNB are taken
            // together and scanning restarts at entry 1.
            if(transponderIndex > transponderCount && iniFiles.Count > 0)
            {
              iniReader = new IniReader(iniFiles.Dequeue());
              currentLNB = iniLNBs.Dequeue();
              scanning = true;

              // entry 0 holds the number of transponders, scanning starts at entry 1
              transponderCount = iniReader.ReadInteger("DVB", "0", 0);
              if (transponderCount > 0)
              {
                transponderIndex = 1;
              }
            }
          }

          // A new stream is started before the old handle is stopped, and the zero-id tuning
          // updates the status line for the new transponder.
          if (transponderIndex <= transponderCount)
          {
            string tunestring = GetTuningString(0, 0, 0, 0, 0, 0, false);
            ChannelMapping chanMap = new ChannelMapping(digitalRecorder.CaptureSourceOID, 0, tunestring, 1);
            int oldHandle = streamHandle;
            if (chanMap != null)
            {
              string error;
              streamHandle = digitalRecorder.StartStream(chanMap, @"c:\nowhere\null.ts", out error);
            }

            if (oldHandle != 0)
              digitalRecorder.StopStream(oldHandle);
            tunedSince = DateTime.Now;
          }
          else
          {
            // Past the last entry of the last file the scan ends: the timer stops, names and
            // channel numbers are filled in, and the device's streams are stopped.
            timer1.Stop();
            textBoxStatus.Text = "Scan complete";
            scanning = false;
            Logger.Debug("Scan completed. Checking if any 'unknown' channels were found, and whether their names can now be resolved...");

            // check for channel names discovered while actually scanning (now that scanning is done)
            foreach (string key in discoveredNames.Keys)
            {
              // Applies every discovered name once more, reaching rows that were added after their
              // name was reported.
              string mykey = key;
              string val = discoveredNames[mykey];

              if (unknownChannels.ContainsKey(mykey))
              {
                if (unknownChannels[mykey].Text.StartsWith("Unknown"))
                  Logger.Debug("(updating previously 'unknown' channel to: '" + val + "')");

                unknownChannels[mykey].Text = val;
                ((Channel)(unknownChannels[mykey].Tag)).Name = val;
              }
            }

            // log any channels that are still unnamed
            foreach (ListViewItem item in unknownChannels.Values)
            {
              if (item.Text.StartsWith("Unknown"))
                Logger.Debug("(unknown channel: " + item.Text + ")");
            }

            try
            {
              // Logical channel numbers come only from the last metadata that parsed; each
              // /sdt/lcn key "TSID:SID" renumbers every row whose channel matches, stored ones
              // included.
              if (lastXml != "")
              {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(lastXml);

                XmlNodeList lcns = doc.SelectNodes("/sdt/lcn");
                foreach (XmlNode lcn in lcns)
                {
                  string lcnKey = lcn.Attributes["key"].InnerText;
                  int lcnVal = Int32.Parse(lcn.Attributes["number"].InnerText);

                  // find any channels that match, and update their channel number
                  foreach (ListViewItem item in listViewChannels.Items)
                  {
                    Channel channel = (Channel)item.Tag;
                    ChannelMapping chan = channel.GetChannelMapping(digitalRecorder.CaptureSourceOID);
                    string keyChannel = chan.TSID + ":" + chan.SID;

                    if (keyChannel == lcnKey)
                    {
                      channel.Number = lcnVal;
                    }
                  }
                }
              }
            }
            catch (Exception exc)
            {
              Logger.Error("Unexpected error handling discovered LCN: " + exc.ToString());
            }

            try
            {
              if (digitalRecorder != null)
              {
                digitalRecorder.StopAllStreams();
              }
            }
            catch (Exception)
            {
            }
          }
        }
      }
      catch (Exception exc)
      {
        Logger.Error("Unexpected error in timer_tick: " + exc.ToString());
      }
    }

    /// <summary>
    /// Bound to FormClosing: stops the timer and every stream on the device so no tuning outlives
    /// the dialog.
    /// </summary>
    private void OnClosing(object sender, FormClosingEventArgs e)
    {
      timer1.Stop();
      if (digitalRecorder != null)
      {
        digitalRecorder.StopAllStreams();
      }
    }

    /// <summary>
    /// Asks whether to drop this device's mapping from every stored channel before scanning; on Yes
    /// the list and channelHash are emptied as well, so every service found counts as new.
    /// </summary>
    private void buttonScan_Click(object sender, EventArgs e)
    {
      if (listViewChannels.Items.Count > 0)
      {
        if (MessageBox.Show("Do you want to delete all existing channels, before proceeding with the channel scan?", "Delete Existing Channels?", MessageBoxButtons.YesNo) == DialogResult.Yes)
        {
          List<Channel> channels = Channel.LoadForCaptureSource(digitalRecorder.CaptureSourceOID);
          foreach (Channel channel in channels)
            channel.DeleteMapping(digitalRecorder.CaptureSourceOID);

          listViewChannels.Items.Clear();
          channelHash = new Dictionary<string, Channel>();
        }
      }

      StartScanning();
    }

    /// <summary>
    /// Removes this device's mapping from each selected channel and rebuilds channelHash from
    /// storage; the rows stay in the list.
    /// </summary>
    private void buttonDelete_Click(object sender, EventArgs e)
    {
      if (listViewChannels.SelectedItems.Count > 0)
      {
        foreach (ListViewItem item in listViewChannels.SelectedItems)
        {
          Channel channel = (Channel)item.Tag;
          channel.DeleteMapping(digitalRecorder.CaptureSourceOID);
        }

        LoadChannels();
      }
    }

    /// <summary>
    /// Saves checked rows whose channel has no OID, that is, channels created by this scan; stored
    /// channels were already saved while scanning.
    /// </summary>
    private void buttonOK_Click(object sender, EventArgs e)
    {
      // ensure reload channels was done after scan was complete...
      LoadChannels();

      bool combine = SettingsHelper.GetInstance().GetSetting("/Settings/General/AutoCombineChannels", true);
      List<Channel> channels = new List<Channel>();
      foreach (ListViewItem item in listViewChannels.Items)
      {
        if (item.Checked)
        {
          Channel chan = (Channel)item.Tag;
          if (chan.OID == 0)
          {
            // With AutoCombineChannels on (the default), a new channel whose tuning already
            // belongs to a stored channel is not saved as a copy: that stored channel gets this
            // device's mapping instead.
            if (combine)
            {
              ChannelMapping mapping = chan.GetChannelMapping(digitalRecorder.CaptureSourceOID);
              Channel existing = Channel.LoadForFromTuning(mapping.tuning);

              if (existing != null)
              {
                Logger.Debug("Channel '" + chan.Name + "' already present on another capture device. Combining.");
                chan = existing;
                chan.SetChannelMapping(digitalRecorder.CaptureSourceOID, mapping);
              }            
            }
            channels.Add(chan);
          }          
        }
      }

      // All collected channels are saved in one call before the dialog closes with OK.
      Channel.SaveAll(channels);
      this.DialogResult = DialogResult.OK;
      this.Close();
    }

    private void buttonCancel_Click(object sender, EventArgs e)
    {
      this.DialogResult = DialogResult.OK;
      this.Close();
    }

    /// <summary>
    /// Reorders only after the scan, by clearing the list and re-adding the stored rows in key
    /// order; the same ListViewItem objects keep their check state.
    /// </summary>
    private void sortByAlphaOrderToolStripMenuItem_Click(object sender, EventArgs e)
    {
      if (scanning == false)
      {
        listViewChannels.Items.Clear();
        foreach (string key in sortedChannelListAlpha.Keys)
        {
          ListViewItem item = sortedChannelListAlpha[key];
          listViewChannels.Items.Add(item);
        }
      }
    }

    /// <summary>
    /// Found order is channelIndex order.
    /// </summary>
    private void sortByFoundOrderToolStripMenuItem_Click(object sender, EventArgs e)
    {
      if (scanning == false)
      {
        listViewChannels.Items.Clear();
        foreach (int key in sortedChannelListFound.Keys)
        {
          ListViewItem item = sortedChannelListFound[key];
          listViewChannels.Items.Add(item);
        }
      }
    }

    /// <summary>
    /// Rows sort by provider name, with channelIndex making each key unique.
    /// </summary>
    private void sortByProviderToolStripMenuItem_Click(object sender, EventArgs e)
    {
      if (scanning == false)
      {
        listViewChannels.Items.Clear();
        foreach (string key in sortedChannelListProvider.Keys)
        {
          ListViewItem item = sortedChannelListProvider[key];
          listViewChannels.Items.Add(item);
        }
      }
    }

    /// <summary>
    /// Checks every row, gray stored ones included; OK still skips those.
    /// </summary>
    private void enableAllToolStripMenuItem_Click(object sender, EventArgs e)
    {
      foreach (ListViewItem item in listViewChannels.Items)
        item.Checked = true;
    }

    private void disableAllToolStripMenuItem_Click(object sender, EventArgs e)
    {
      foreach (ListViewItem item in listViewChannels.Items)
        item.Checked = false;
    }

    /// <summary>
    /// Encryption is read from each row's channel mapping for this device, not from the list text.
    /// </summary>
    private void enableEncryptedToolStripMenuItem_Click(object sender, EventArgs e)
    {
      foreach (ListViewItem item in listViewChannels.Items)
        if (((Channel)item.Tag).GetChannelMapping(digitalRecorder.CaptureSourceOID).Encrypted == true)
          item.Checked = true;
    }

    private void disableEncryptedToolStripMenuItem_Click(object sender, EventArgs e)
    {
      foreach (ListViewItem item in listViewChannels.Items)
        if (((Channel)item.Tag).GetChannelMapping(digitalRecorder.CaptureSourceOID).Encrypted == true)
          item.Checked = false;
    }

    /// <summary>
    /// Radio means service type 2 or 10, the two types labelled Digital Radio.
    /// </summary>
    private void enableRadioToolStripMenuItem_Click(object sender, EventArgs e)
    {
      foreach (ListViewItem item in listViewChannels.Items)
      {
        ChannelMapping mapping = ((Channel)item.Tag).GetChannelMapping(digitalRecorder.CaptureSourceOID);
        if (mapping.serviceType == 2 || mapping.serviceType == 10)
          item.Checked = true;
      }
    }

    private void disableRadioChannelsToolStripMenuItem_Click(object sender, EventArgs e)
    {
      foreach (ListViewItem item in listViewChannels.Items)
      {
        ChannelMapping mapping = ((Channel)item.Tag).GetChannelMapping(digitalRecorder.CaptureSourceOID);
        if (mapping.serviceType == 2 || mapping.serviceType == 10)
          item.Checked = false;
      }
    }

    /// <summary>
    /// Column 0 uses the alpha list and so only works after the scan; columns 1 to 3 sort the rows
    /// as currently shown by their cell text, with the row index appended so equal texts stay
    /// separate, e.g. "H.264 HD:0" and "H.264 HD:3".
    /// </summary>
    private void listViewChannels_ColumnClick(object sender, ColumnClickEventArgs e)
    {
      if (e.Column == 0)
      {
        sortByAlphaOrderToolStripMenuItem_Click(null, null);
      }
      else if (e.Column == 1 || e.Column == 2 || e.Column == 3)
      {
        SortedDictionary<string, ListViewItem> sortedColumns = new SortedDictionary<string, ListViewItem>();
        int index = 0;
        foreach (ListViewItem item in listViewChannels.Items)
        {
          string key = item.SubItems[e.Column].Text + ":" + index;
          sortedColumns[key] = item;
          index++;
        }
        listViewChannels.Items.Clear();
        foreach (string key in sortedColumns.Keys)
        {
          ListViewItem item = sortedColumns[key];
          listViewChannels.Items.Add(item);
        }
      }
    }

    private void label1_Click(object sender, EventArgs e)
    {

    }

    /// <summary>
    /// Disposes the designer's container, which owns timer1 and the context menu.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the dialog's controls: a status box, a quality box, a four-column checkbox list with
    /// its sort and enable context menu, and OK and Cancel buttons; it also binds timer1_Tick, the
    /// FormClosing handler and the Load handler.
    /// </summary>
    private void InitializeComponent()
    {
            this.components = new System.ComponentModel.Container();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.textBoxStatus = new System.Windows.Forms.TextBox();
            this.listViewChannels = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.sortByAlphaOrderToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.sortByFoundOrderToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.sortByProviderToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.enableAllToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.disableAllToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.enableEncryptedToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.disableEncryptedToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.enableRadioToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.disableRadioChannelsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.textBoxQuality = new System.Windows.Forms.TextBox();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // textBoxStatus
            // 
            this.textBoxStatus.Location = new System.Drawing.Point(9, 10);
            this.textBoxStatus.Name = "textBoxStatus";
            this.textBoxStatus.ReadOnly = true;
            this.textBoxStatus.Size = new System.Drawing.Size(342, 20);
            this.textBoxStatus.TabIndex = 0;
            // 
            // listViewChannels
            // 
            this.listViewChannels.CheckBoxes = true;
            this.listViewChannels.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3,
            this.columnHeader4});
            this.listViewChannels.ContextMenuStrip = this.contextMenuStrip1;
            this.listViewChannels.FullRowSelect = true;
            this.listViewChannels.HideSelection = false;
            this.listViewChannels.Location = new System.Drawing.Point(9, 36);
            this.listViewChannels.Name = "listViewChannels";
            this.listViewChannels.Size = new System.Drawing.Size(685, 362);
            this.listViewChannels.TabIndex = 1;
            this.listViewChannels.UseCompatibleStateImageBehavior = false;
            this.listViewChannels.View = System.Windows.Forms.View.Details;
            this.listViewChannels.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.listViewChannels_ColumnClick);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Channel";
            this.columnHeader1.Width = 176;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Type";
            this.columnHeader2.Width = 134;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Details";
            this.columnHeader3.Width = 210;
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "Provider";
            this.columnHeader4.Width = 140;
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.sortByAlphaOrderToolStripMenuItem,
            this.sortByFoundOrderToolStripMenuItem,
            this.sortByProviderToolStripMenuItem,
            this.toolStripSeparator1,
            this.enableAllToolStripMenuItem,
            this.disableAllToolStripMenuItem,
            this.toolStripSeparator2,
            this.enableEncryptedToolStripMenuItem,
            this.disableEncryptedToolStripMenuItem,
            this.toolStripSeparator3,
            this.enableRadioToolStripMenuItem,
            this.disableRadioChannelsToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(221, 220);
            // 
            // sortByAlphaOrderToolStripMenuItem
            // 
            this.sortByAlphaOrderToolStripMenuItem.Name = "sortByAlphaOrderToolStripMenuItem";
            this.sortByAlphaOrderToolStripMenuItem.Size = new System.Drawing.Size(220, 22);
            this.sortByAlphaOrderToolStripMenuItem.Text = "Sort by alpha order";
            this.sortByAlphaOrderToolStripMenuItem.Click += new System.EventHandler(this.sortByAlphaOrderToolStripMenuItem_Click);
            // 
            // sortByFoundOrderToolStripMenuItem
            // 
            this.sortByFoundOrderToolStripMenuItem.Name = "sortByFoundOrderToolStripMenuItem";
            this.sortByFoundOrderToolStripMenuItem.Size = new System.Drawing.Size(220, 22);
            this.sortByFoundOrderToolStripMenuItem.Text = "Sort by found order";
            this.sortByFoundOrderToolStripMenuItem.Click += new System.EventHandler(this.sortByFoundOrderToolStripMenuItem_Click);
            // 
            // sortByProviderToolStripMenuItem
            // 
            this.sortByProviderToolStripMenuItem.Name = "sortByProviderToolStripMenuItem";
            this.sortByProviderToolStripMenuItem.Size = new System.Drawing.Size(220, 22);
            this.sortByProviderToolStripMenuItem.Text = "Sort by provider";
            this.sortByProviderToolStripMenuItem.Click += new System.EventHandler(this.sortByProviderToolStripMenuItem_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(217, 6);
            // 
            // enableAllToolStripMenuItem
            // 
            this.enableAllToolStripMenuItem.Name = "enableAllToolStripMenuItem";
            this.enableAllToolStripMenuItem.Size = new System.Drawing.Size(220, 22);
            this.enableAllToolStripMenuItem.Text = "Enable All";
            this.enableAllToolStripMenuItem.Click += new System.EventHandler(this.enableAllToolStripMenuItem_Click);
            // 
            // disableAllToolStripMenuItem
            // 
            this.disableAllToolStripMenuItem.Name = "disableAllToolStripMenuItem";
            this.disableAllToolStripMenuItem.Size = new System.Drawing.Size(220, 22);
            this.disableAllToolStripMenuItem.Text = "Disable All";
            this.disableAllToolStripMenuItem.Click += new System.EventHandler(this.disableAllToolStripMenuItem_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(217, 6);
            // 
            // enableEncryptedToolStripMenuItem
            // 
            this.enableEncryptedToolStripMenuItem.Name = "enableEncryptedToolStripMenuItem";
            this.enableEncryptedToolStripMenuItem.Size = new System.Drawing.Size(220, 22);
            this.enableEncryptedToolStripMenuItem.Text = "Enable Encrypted Channels";
            this.enableEncryptedToolStripMenuItem.Click += new System.EventHandler(this.enableEncryptedToolStripMenuItem_Click);
            // 
            // disableEncryptedToolStripMenuItem
            // 
            this.disableEncryptedToolStripMenuItem.Name = "disableEncryptedToolStripMenuItem";
            this.disableEncryptedToolStripMenuItem.Size = new System.Drawing.Size(220, 22);
            this.disableEncryptedToolStripMenuItem.Text = "Disable Encrypted Channels";
            this.disableEncryptedToolStripMenuItem.Click += new System.EventHandler(this.disableEncryptedToolStripMenuItem_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(217, 6);
            // 
            // enableRadioToolStripMenuItem
            // 
            this.enableRadioToolStripMenuItem.Name = "enableRadioToolStripMenuItem";
            this.enableRadioToolStripMenuItem.Size = new System.Drawing.Size(220, 22);
            this.enableRadioToolStripMenuItem.Text = "Enable Radio Channels";
            this.enableRadioToolStripMenuItem.Click += new System.EventHandler(this.enableRadioToolStripMenuItem_Click);
            // 
            // disableRadioChannelsToolStripMenuItem
            // 
            this.disableRadioChannelsToolStripMenuItem.Name = "disableRadioChannelsToolStripMenuItem";
            this.disableRadioChannelsToolStripMenuItem.Size = new System.Drawing.Size(220, 22);
            this.disableRadioChannelsToolStripMenuItem.Text = "Disable Radio Channels";
            this.disableRadioChannelsToolStripMenuItem.Click += new System.EventHandler(this.disableRadioChannelsToolStripMenuItem_Click);
            // 
            // buttonOK
            // 
            this.buttonOK.Location = new System.Drawing.Point(276, 404);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 5;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new System.Drawing.Point(357, 404);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 6;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // textBoxQuality
            // 
            this.textBoxQuality.Location = new System.Drawing.Point(357, 10);
            this.textBoxQuality.Name = "textBoxQuality";
            this.textBoxQuality.ReadOnly = true;
            this.textBoxQuality.Size = new System.Drawing.Size(337, 20);
            this.textBoxQuality.TabIndex = 7;
            this.textBoxQuality.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // DigitalScanningForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(706, 433);
            this.Controls.Add(this.textBoxQuality);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.listViewChannels);
            this.Controls.Add(this.textBoxStatus);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DigitalScanningForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Digital Channel Setup";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnClosing);
            this.Load += new System.EventHandler(this.DigitalScanningForm_Load);
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

    }
  }
}
