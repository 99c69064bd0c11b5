/*
 * Settings panel for a DVB-S recorder. On Load it fills four satellite combo boxes from the tuning
 * files in the data directory's Tuning\DVB-S folder and sets the oscillator text boxes to
 * defaults. It then overlays the ini paths, oscillator values, DiSEqC mode and Unicable slot
 * already stored on digitalRecorder. ShowSatelliteSettingsDVBS shows or hides rows B–D, the LOF
 * columns and the Unicable controls to match the DiSEqC combo and the device standard. Save writes
 * the chosen mode, the Unicable values and each active LNB's ini path and oscillators back to
 * digitalRecorder; it relies on index 0 of each satellite combo being the "-None-" entry added on
 * Load.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TalneNia
{
  public class DigitalDVBSSettings : DigitalBaseSettings
  {
    #region IniMapping class
    /// <summary>
    /// Combo item pairing a display name with a tuning file path. ToString returns the name, so the
    /// combo shows it and FindString matches against it. Save casts any selected item other than
    /// index 0 back to this type to read the path.
    /// </summary>
    private class IniMapping
    {
      public string name;
      public string iniFile;
      public IniMapping(string name, string iniFile)
      {
        this.name = name;
        this.iniFile = iniFile;
      }

      public override string ToString()
      {
        return name;
      }
    }
    #endregion

    #region vars
    /// <summary>
    /// Designer container; Dispose releases it when it is not null.
    /// </summary>
    private System.ComponentModel.IContainer components = null;
    private TextBox textBoxSatDLOF2;
    private TextBox textBoxSatDLOFSwitch;
    private TextBox textBoxSatDLOF1;
    private ComboBox comboBoxSatD;
    private Label labelSatD;
    private TextBox textBoxSatCLOF2;
    private TextBox textBoxSatCLOFSwitch;
    private TextBox textBoxSatCLOF1;
    private ComboBox comboBoxSatC;
    private Label labelSatC;
    private TextBox textBoxSatBLOF2;
    private TextBox textBoxSatBLOFSwitch;
    private TextBox textBoxSatBLOF1;
    private ComboBox comboBoxSatB;
    private Label labelSatB;
    private TextBox textBoxSatALOF2;
    private Label labelLOF2;
    private Label labelLOFSwitch;
    private TextBox textBoxSatALOFSwitch;
    private TextBox textBoxSatALOF1;
    private Label labelLOF1;
    private ComboBox comboBoxSatA;
    private Label labelSatA;
    private Label label1;
    private ComboBox comboBoxLNBType;
    private Label labelSlot;
    private NumericUpDown numericUpDownSlot;
    private Label labelSlotFreq;
    private TextBox textBoxSlotFreq;
    #endregion

    /// <summary>
    /// Only builds the controls here; they are filled later by the Load handler, which
    /// InitializeComponent attaches.
    /// </summary>
    public DigitalDVBSSettings(DigitalRecorder digitalRecorder)
      : base(digitalRecorder)
    {
      InitializeComponent();
    }

    #region load/save
    /// <summary>
    /// On load of this group, fill all tune files (*.ini) under DVB-S folder
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void DigitalDVBSSettings_Load(object sender, EventArgs e)
    {
      // The subfolder is appended with no separator, so the returned directory string is expected
      // to end with one.
      string dataDirectory = NorveRix.SettingsHelper.GetInstance().GetDataDirectory();
      string dvbSPath = dataDirectory + @"Tuning\DVB-S";

      comboBoxSatA.Items.Add("-None-");
      comboBoxSatA.SelectedIndex = 0;
      comboBoxSatB.Items.Add("-None-");
      comboBoxSatB.SelectedIndex = 0;
      comboBoxSatC.Items.Add("-None-");
      comboBoxSatC.SelectedIndex = 0;
      comboBoxSatD.Items.Add("-None-");
      comboBoxSatD.SelectedIndex = 0;

      // Every file in the folder is opened with the ini reader, whatever its extension.
      string[] files = System.IO.Directory.GetFiles(dvbSPath);
      foreach (string file in files)
      {
        Org.Mentalis.Files.IniReader ini = new Org.Mentalis.Files.IniReader(file);
        string name1 = ini.ReadString("SATTYPE", "1");
        string name2 = ini.ReadString("SATTYPE", "2");
        // Files with an empty SATTYPE 2 value are not listed.
        if (!comboBoxSatA.Items.Contains(name2) && name2 != "")
        {
          // The display text joins both SATTYPE values with a space: 1 = "X" and 2 = "Y" give "X
          // Y". Load later rebuilds the same text from the stored ini file to find the matching
          // item.
          comboBoxSatA.Items.Add(new IniMapping(name1 + " " + name2, file));
          comboBoxSatB.Items.Add(new IniMapping(name1 + " " + name2, file));
          comboBoxSatC.Items.Add(new IniMapping(name1 + " " + name2, file));
          comboBoxSatD.Items.Add(new IniMapping(name1 + " " + name2, file));
        }
      }

      //default setup with sat A showing default
      string defaultSatellite = "Optus D1";
      string defaultLOF1 = "9750";
      string defaultLOF2 = "10600";
      string defaultSwitch = "11700";

      // For New Zealand, all three oscillator values become 11300 instead of 9750 / 10600 / 11700.
      if (NorveRix.SettingsHelper.GetInstance().GetCountryName() == "New Zealand")
      {
        defaultSatellite = "Optus D1";
        defaultLOF1 = "11300";
        defaultLOF2 = "11300";
        defaultSwitch = "11300";
      }
      // FindString returns the first item whose text starts with the given string, ignoring case.
      // It returns -1 when nothing matches, and the next line then falls back to "-None-".
      comboBoxSatA.SelectedIndex = comboBoxSatA.FindString(defaultSatellite);
      if (comboBoxSatA.SelectedIndex == -1) comboBoxSatA.SelectedIndex = 0;

      // Default settings for all 4 satellites
      TextBox[,] lof = new TextBox[,]
      {
        { textBoxSatALOF1, textBoxSatALOFSwitch, textBoxSatALOF2 },
        { textBoxSatBLOF1, textBoxSatBLOFSwitch, textBoxSatBLOF2 },
        { textBoxSatCLOF1, textBoxSatCLOFSwitch, textBoxSatCLOF2 },
        { textBoxSatDLOF1, textBoxSatDLOFSwitch, textBoxSatDLOF2 }
      };

      ComboBox[] sat = { comboBoxSatA, comboBoxSatB, comboBoxSatC, comboBoxSatD };

      // Rows are satellites A–D; columns are LOF1, Switch, LOF2. Every row gets the defaults
      // before any stored values are applied.
      for (int i = 0; i < lof.GetLength(0); i++)
      {
        lof[i, 0].Text = defaultLOF1;
        lof[i, 1].Text = defaultSwitch;
        lof[i, 2].Text = defaultLOF2;
      }

      // sat and lof each hold four entries, so this loop expects LNBs to have at most four
      // elements.
      for (int i = 0; i < digitalRecorder.LNBs.Length; i++)
      {
        string iniFile = "";
        // The combo keeps its default selection unless the stored path is non-empty and the file
        // exists.
        if (digitalRecorder.LNBs[i].iniFile != null && digitalRecorder.LNBs[i].iniFile != "" && System.IO.File.Exists(digitalRecorder.LNBs[i].iniFile))
        {
          Org.Mentalis.Files.IniReader ini = new Org.Mentalis.Files.IniReader(digitalRecorder.LNBs[i].iniFile);
          string name1 = ini.ReadString("SATTYPE", "1");
          string name2 = ini.ReadString("SATTYPE", "2");
          iniFile = name1 + " " + name2;

          ComboBox comboBox = sat[i];
          if (comboBox.FindString(iniFile) != -1)
            comboBox.SelectedIndex = comboBox.FindString(iniFile);
        }

        // Stored oscillators replace the defaults only when at least one of them is nonzero. All
        // zeros means the defaults stay.
        if ((digitalRecorder.LNBs[i].lnbLowOsc != 0) ||
            (digitalRecorder.LNBs[i].lnbSwitch != 0) ||
            (digitalRecorder.LNBs[i].lnbHighOsc != 0))
        {
          lof[i, 0].Text = digitalRecorder.LNBs[i].lnbLowOsc.ToString();
          lof[i, 1].Text = digitalRecorder.LNBs[i].lnbSwitch.ToString();
          lof[i, 2].Text = digitalRecorder.LNBs[i].lnbHighOsc.ToString();
        }
      }

      // The handler is detached so that setting SelectedIndex does not reset the LOF boxes just
      // filled. DiSEqC maps 1→0, 2→1, 4→2 and 5→3; any other value shows index 0.
      comboBoxLNBType.SelectedIndexChanged -= comboBoxLNBType_SelectedIndexChanged;
      if (digitalRecorder.DiSEqC == 1)
      {
        comboBoxLNBType.SelectedIndex = 0;
      }
      else if (digitalRecorder.DiSEqC == 2)
      {
        comboBoxLNBType.SelectedIndex = 1;
      }
      else if (digitalRecorder.DiSEqC == 4)
      {
        comboBoxLNBType.SelectedIndex = 2;
      }
      else if (digitalRecorder.DiSEqC == 5)
      {
        comboBoxLNBType.SelectedIndex = 3;
        // The designer limits this control to 1..8; assigning a stored slot outside that range
        // throws ArgumentOutOfRangeException.
        numericUpDownSlot.Value = digitalRecorder.UnicableSlot;
        textBoxSlotFreq.Text = digitalRecorder.UnicableSlotFreq.ToString();
      }
      else
        comboBoxLNBType.SelectedIndex = 0;
      comboBoxLNBType.SelectedIndexChanged += comboBoxLNBType_SelectedIndexChanged;

      // The change handler was detached while the index was set, so visibility has to be applied
      // explicitly here.
      ShowSatelliteSettingsDVBS();
    }

    /// <summary>
    /// Show DiSEqC settings as configured by user, hiding settings for positioners
    /// </summary>
    private void ShowSatelliteSettingsDVBS()
    {
      // Suspending layout batches the many Visible changes into a single relayout at ResumeLayout.
      SuspendLayout();

      // Index 0 shows only row A. Index 1 adds row B. Indexes 2 and 3 show all four rows.
      if (comboBoxLNBType.SelectedIndex == 0)
      {
        //single lnb
        labelSatB.Visible = false;
        comboBoxSatB.Visible = false;
        textBoxSatBLOF1.Visible = false;
        textBoxSatBLOF2.Visible = false;
        textBoxSatBLOFSwitch.Visible = false;
      }
      else
      {
        labelSatB.Visible = true;
        comboBoxSatB.Visible = true;
        textBoxSatBLOF1.Visible = true;
        textBoxSatBLOF2.Visible = true;
        textBoxSatBLOFSwitch.Visible = true;
      }

      if (comboBoxLNBType.SelectedIndex == 0 || comboBoxLNBType.SelectedIndex == 1)
      {
        //single lnb or tone burst positioner
        labelSatC.Visible = false;
        comboBoxSatC.Visible = false;
        textBoxSatCLOF1.Visible = false;
        textBoxSatCLOF2.Visible = false;
        textBoxSatCLOFSwitch.Visible = false;

        labelSatD.Visible = false;
        comboBoxSatD.Visible = false;
        textBoxSatDLOF1.Visible = false;
        textBoxSatDLOF2.Visible = false;
        textBoxSatDLOFSwitch.Visible = false;
      }
      else
      {
        //diseqc positioner
        labelSatC.Visible = true;
        comboBoxSatC.Visible = true;
        textBoxSatCLOF1.Visible = true;
        textBoxSatCLOF2.Visible = true;
        textBoxSatCLOFSwitch.Visible = true;

        labelSatD.Visible = true;
        comboBoxSatD.Visible = true;
        textBoxSatDLOF1.Visible = true;
        textBoxSatDLOF2.Visible = true;
        textBoxSatDLOFSwitch.Visible = true;
      }

      // This runs after the row rules, so for SAT>IP every LOF box and header is hidden even on
      // rows shown above.
      if (digitalRecorder.DeviceStandard == "SAT>IP")
      {
        //hide all LNB parameters
        labelLOF1.Visible = false;
        labelLOF2.Visible = false;
        labelLOFSwitch.Visible = false;

        textBoxSatALOF1.Visible = false;
        textBoxSatALOF2.Visible = false;
        textBoxSatALOFSwitch.Visible = false;

        textBoxSatBLOF1.Visible = false;
        textBoxSatBLOF2.Visible = false;
        textBoxSatBLOFSwitch.Visible = false;

        textBoxSatCLOF1.Visible = false;
        textBoxSatCLOF2.Visible = false;
        textBoxSatCLOFSwitch.Visible = false;

        textBoxSatDLOF1.Visible = false;
        textBoxSatDLOF2.Visible = false;
        textBoxSatDLOFSwitch.Visible = false;
      }

      if (comboBoxLNBType.SelectedIndex == 3)
      {
        //unicable
        labelSlot.Visible = true;
        numericUpDownSlot.Visible = true;
        labelSlotFreq.Visible = true;
        textBoxSlotFreq.Visible = true;
        
      }
      else
      {
        labelSlot.Visible = false;
        numericUpDownSlot.Visible = false;
        labelSlotFreq.Visible = false;
        textBoxSlotFreq.Visible = false;        
      }

      ResumeLayout();
    }

    /// <summary>
    /// Save all tuning relevant information to the card
    /// </summary>
    public override void Save()
    {
      // save Tuning informations
      if (comboBoxLNBType.SelectedIndex == 0)
      {
        // This is the inverse of the mapping on Load. If no index is selected, DiSEqC keeps its
        // previous value.
        digitalRecorder.DiSEqC = 1;
      }
      else if (comboBoxLNBType.SelectedIndex == 1)
      {
        digitalRecorder.DiSEqC = 2;
      }
      else if (comboBoxLNBType.SelectedIndex == 2)
      {
        digitalRecorder.DiSEqC = 4;
      }
      else if (comboBoxLNBType.SelectedIndex == 3)
      {
        digitalRecorder.DiSEqC = 5;
      }

      // UnicableSlot is assigned before the frequency is parsed, so it is kept even when the parse
      // fails. Only the frequency falls back to 1210, the designer's default text.
      try
      {
        digitalRecorder.UnicableSlot = (int)numericUpDownSlot.Value;
        digitalRecorder.UnicableSlotFreq = int.Parse(textBoxSlotFreq.Text);
      }
      catch (Exception)
      {
        digitalRecorder.UnicableSlotFreq = 1210;
      }

      // The DiSEqC value doubles as the number of LNB rows to save. For example, a tone switch (2)
      // saves A and B, and Unicable (5) is capped at four.
      int nbLNBs = digitalRecorder.DiSEqC;
      if (nbLNBs == 5)
        nbLNBs = 4;

      ComboBox[] sat = { comboBoxSatA, comboBoxSatB, comboBoxSatC, comboBoxSatD };
      TextBox[] LOF1 = { textBoxSatALOF1, textBoxSatBLOF1, textBoxSatCLOF1, textBoxSatDLOF1 };
      TextBox[] LOF2 = { textBoxSatALOF2, textBoxSatBLOF2, textBoxSatCLOF2, textBoxSatDLOF2 };
      TextBox[] LOFswitch = { textBoxSatALOFSwitch, textBoxSatBLOFSwitch, textBoxSatCLOFSwitch, textBoxSatDLOFSwitch };

      for (int i = 0; i < nbLNBs; i++)
      {
        // Choosing "-None-" clears the ini path but leaves that LNB's oscillator values unchanged.
        if (sat[i].SelectedIndex == 0)
          digitalRecorder.LNBs[i].iniFile = "";
        else
        {
          digitalRecorder.LNBs[i].iniFile = ((IniMapping)sat[i].SelectedItem).iniFile;
          // int.Parse throws FormatException on non-numeric text and is not caught here. By then
          // this LNB's ini path has already been assigned.
          digitalRecorder.LNBs[i].lnbLowOsc = int.Parse(LOF1[i].Text);
          digitalRecorder.LNBs[i].lnbHighOsc = int.Parse(LOF2[i].Text);
          digitalRecorder.LNBs[i].lnbSwitch = Int32.Parse(LOFswitch[i].Text);
        }
      }
    }
    #endregion

    /// <summary>
    /// Runs only on user changes, because Load detaches it while setting the index. Every row's LOF
    /// boxes are reset to 9750 / 11700 / 10600, replacing loaded or typed values; the Unicable
    /// branch assigns those same numbers.
    /// </summary>
    private void comboBoxLNBType_SelectedIndexChanged(object sender, EventArgs e)
    {
      //setup satellite default LOF settings
      string defaultLOF1 = "9750";
      string defaultLOF2 = "10600";
      string defaultSwitch = "11700";
      if (comboBoxLNBType.SelectedIndex == 3)
      {
        //unicable
        defaultLOF1 = "9750";
        defaultLOF2 = "10600";
        defaultSwitch = "11700";
      }

      TextBox[,] lof = new TextBox[,]
      {
        { textBoxSatALOF1, textBoxSatALOFSwitch, textBoxSatALOF2 },
        { textBoxSatBLOF1, textBoxSatBLOFSwitch, textBoxSatBLOF2 },
        { textBoxSatCLOF1, textBoxSatCLOFSwitch, textBoxSatCLOF2 },
        { textBoxSatDLOF1, textBoxSatDLOFSwitch, textBoxSatDLOF2 }
      };

      for (int i = 0; i < lof.GetLength(0); i++)
      {
        lof[i, 0].Text = defaultLOF1;
        lof[i, 1].Text = defaultSwitch;
        lof[i, 2].Text = defaultLOF2;
      }

      ShowSatelliteSettingsDVBS();
    }

    #region Designer code
    /// <summary>
    /// Standard designer disposal of the component container, followed by the base class cleanup.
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
    /// The order of the items in comboBoxLNBType sets the indexes that Load, Save and
    /// ShowSatelliteSettingsDVBS rely on. This method also limits the slot to 1..8, sets the
    /// frequency box to 1210, and attaches the Load and SelectedIndexChanged handlers.
    /// </summary>
    private void InitializeComponent()
    {
      this.textBoxSatDLOF2 = new System.Windows.Forms.TextBox();
      this.textBoxSatDLOFSwitch = new System.Windows.Forms.TextBox();
      this.textBoxSatDLOF1 = new System.Windows.Forms.TextBox();
      this.comboBoxSatD = new System.Windows.Forms.ComboBox();
      this.labelSatD = new System.Windows.Forms.Label();
      this.textBoxSatCLOF2 = new System.Windows.Forms.TextBox();
      this.textBoxSatCLOFSwitch = new System.Windows.Forms.TextBox();
      this.textBoxSatCLOF1 = new System.Windows.Forms.TextBox();
      this.comboBoxSatC = new System.Windows.Forms.ComboBox();
      this.labelSatC = new System.Windows.Forms.Label();
      this.textBoxSatBLOF2 = new System.Windows.Forms.TextBox();
      this.textBoxSatBLOFSwitch = new System.Windows.Forms.TextBox();
      this.textBoxSatBLOF1 = new System.Windows.Forms.TextBox();
      this.comboBoxSatB = new System.Windows.Forms.ComboBox();
      this.labelSatB = new System.Windows.Forms.Label();
      this.textBoxSatALOF2 = new System.Windows.Forms.TextBox();
      this.labelLOF2 = new System.Windows.Forms.Label();
      this.labelLOFSwitch = new System.Windows.Forms.Label();
      this.textBoxSatALOFSwitch = new System.Windows.Forms.TextBox();
      this.textBoxSatALOF1 = new System.Windows.Forms.TextBox();
      this.labelLOF1 = new System.Windows.Forms.Label();
      this.comboBoxSatA = new System.Windows.Forms.ComboBox();
      this.labelSatA = new System.Windows.Forms.Label();
      this.label1 = new System.Windows.Forms.Label();
      this.comboBoxLNBType = new System.Windows.Forms.ComboBox();
      this.labelSlot = new System.Windows.Forms.Label();
      this.numericUpDownSlot = new System.Windows.Forms.NumericUpDown();
      this.labelSlotFreq = new System.Windows.Forms.Label();
      this.textBoxSlotFreq = new System.Windows.Forms.TextBox();
      ((System.ComponentModel.ISupportInitialize)(this.numericUpDownSlot)).BeginInit();
      this.SuspendLayout();
      // 
      // textBoxSatDLOF2
      // 
      
      this.textBoxSatDLOF2.Location = new System.Drawing.Point(394, 138);
      this.textBoxSatDLOF2.MaxLength = 8;
      this.textBoxSatDLOF2.Name = "textBoxSatDLOF2";
      this.textBoxSatDLOF2.Size = new System.Drawing.Size(56, 20);
      this.textBoxSatDLOF2.TabIndex = 94;
      // 
      // textBoxSatDLOFSwitch
      // 
      
      this.textBoxSatDLOFSwitch.Location = new System.Drawing.Point(330, 138);
      this.textBoxSatDLOFSwitch.MaxLength = 8;
      this.textBoxSatDLOFSwitch.Name = "textBoxSatDLOFSwitch";
      this.textBoxSatDLOFSwitch.Size = new System.Drawing.Size(56, 20);
      this.textBoxSatDLOFSwitch.TabIndex = 93;
      // 
      // textBoxSatDLOF1
      // 
      
      this.textBoxSatDLOF1.Location = new System.Drawing.Point(267, 138);
      this.textBoxSatDLOF1.MaxLength = 8;
      this.textBoxSatDLOF1.Name = "textBoxSatDLOF1";
      this.textBoxSatDLOF1.Size = new System.Drawing.Size(56, 20);
      this.textBoxSatDLOF1.TabIndex = 92;
      // 
      // comboBoxSatD
      // 
      
      this.comboBoxSatD.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.comboBoxSatD.FormattingEnabled = true;
      this.comboBoxSatD.Location = new System.Drawing.Point(63, 137);
      this.comboBoxSatD.Name = "comboBoxSatD";
      this.comboBoxSatD.Size = new System.Drawing.Size(198, 21);
      this.comboBoxSatD.TabIndex = 91;
      // 
      // labelSatD
      // 
      
      this.labelSatD.AutoSize = true;
      this.labelSatD.Location = new System.Drawing.Point(2, 141);
      this.labelSatD.Name = "labelSatD";
      this.labelSatD.Size = new System.Drawing.Size(58, 13);
      this.labelSatD.TabIndex = 90;
      this.labelSatD.Text = "Satellite D:";
      // 
      // textBoxSatCLOF2
      // 
      
      this.textBoxSatCLOF2.Location = new System.Drawing.Point(394, 111);
      this.textBoxSatCLOF2.MaxLength = 8;
      this.textBoxSatCLOF2.Name = "textBoxSatCLOF2";
      this.textBoxSatCLOF2.Size = new System.Drawing.Size(56, 20);
      this.textBoxSatCLOF2.TabIndex = 89;
      // 
      // textBoxSatCLOFSwitch
      // 
      
      this.textBoxSatCLOFSwitch.Location = new System.Drawing.Point(330, 111);
      this.textBoxSatCLOFSwitch.MaxLength = 8;
      this.textBoxSatCLOFSwitch.Name = "textBoxSatCLOFSwitch";
      this.textBoxSatCLOFSwitch.Size = new System.Drawing.Size(56, 20);
      this.textBoxSatCLOFSwitch.TabIndex = 88;
      // 
      // textBoxSatCLOF1
      // 
      
      this.textBoxSatCLOF1.Location = new System.Drawing.Point(267, 111);
      this.textBoxSatCLOF1.MaxLength = 8;
      this.textBoxSatCLOF1.Name = "textBoxSatCLOF1";
      this.textBoxSatCLOF1.Size = new System.Drawing.Size(56, 20);
      this.textBoxSatCLOF1.TabIndex = 87;
      // 
      // comboBoxSatC
      // 
      
      this.comboBoxSatC.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.comboBoxSatC.FormattingEnabled = true;
      this.comboBoxSatC.Location = new System.Drawing.Point(63, 110);
      this.comboBoxSatC.Name = "comboBoxSatC";
      this.comboBoxSatC.Size = new System.Drawing.Size(198, 21);
      this.comboBoxSatC.TabIndex = 86;
      // 
      // labelSatC
      // 
      
      this.labelSatC.AutoSize = true;
      this.labelSatC.Location = new System.Drawing.Point(2, 114);
      this.labelSatC.Name = "labelSatC";
      this.labelSatC.Size = new System.Drawing.Size(57, 13);
      this.labelSatC.TabIndex = 85;
      this.labelSatC.Text = "Satellite C:";
      // 
      // textBoxSatBLOF2
      // 
      
      this.textBoxSatBLOF2.Location = new System.Drawing.Point(394, 84);
      this.textBoxSatBLOF2.MaxLength = 8;
      this.textBoxSatBLOF2.Name = "textBoxSatBLOF2";
      this.textBoxSatBLOF2.Size = new System.Drawing.Size(56, 20);
      this.textBoxSatBLOF2.TabIndex = 84;
      // 
      // textBoxSatBLOFSwitch
      // 
      
      this.textBoxSatBLOFSwitch.Location = new System.Drawing.Point(330, 84);
      this.textBoxSatBLOFSwitch.MaxLength = 8;
      this.textBoxSatBLOFSwitch.Name = "textBoxSatBLOFSwitch";
      this.textBoxSatBLOFSwitch.Size = new System.Drawing.Size(56, 20);
      this.textBoxSatBLOFSwitch.TabIndex = 83;
      // 
      // textBoxSatBLOF1
      // 
      
      this.textBoxSatBLOF1.Location = new System.Drawing.Point(267, 84);
      this.textBoxSatBLOF1.MaxLength = 8;
      this.textBoxSatBLOF1.Name = "textBoxSatBLOF1";
      this.textBoxSatBLOF1.Size = new System.Drawing.Size(56, 20);
      this.textBoxSatBLOF1.TabIndex = 82;
      // 
      // comboBoxSatB
      // 
      
      this.comboBoxSatB.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.comboBoxSatB.FormattingEnabled = true;
      this.comboBoxSatB.Location = new System.Drawing.Point(63, 83);
      this.comboBoxSatB.Name = "comboBoxSatB";
      this.comboBoxSatB.Size = new System.Drawing.Size(198, 21);
      this.comboBoxSatB.TabIndex = 81;
      // 
      // labelSatB
      // 
      
      this.labelSatB.AutoSize = true;
      this.labelSatB.Location = new System.Drawing.Point(2, 87);
      this.labelSatB.Name = "labelSatB";
      this.labelSatB.Size = new System.Drawing.Size(57, 13);
      this.labelSatB.TabIndex = 80;
      this.labelSatB.Text = "Satellite B:";
      // 
      // textBoxSatALOF2
      // 
      
      this.textBoxSatALOF2.Location = new System.Drawing.Point(394, 57);
      this.textBoxSatALOF2.MaxLength = 8;
      this.textBoxSatALOF2.Name = "textBoxSatALOF2";
      this.textBoxSatALOF2.Size = new System.Drawing.Size(56, 20);
      this.textBoxSatALOF2.TabIndex = 79;
      // 
      // labelLOF2
      // 
      
      this.labelLOF2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.labelLOF2.Location = new System.Drawing.Point(391, 41);
      this.labelLOF2.Name = "labelLOF2";
      this.labelLOF2.Size = new System.Drawing.Size(59, 13);
      this.labelLOF2.TabIndex = 78;
      this.labelLOF2.Text = "LOF2";
      // 
      // labelLOFSwitch
      // 
      
      this.labelLOFSwitch.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.labelLOFSwitch.Location = new System.Drawing.Point(327, 41);
      this.labelLOFSwitch.Name = "labelLOFSwitch";
      this.labelLOFSwitch.Size = new System.Drawing.Size(65, 13);
      this.labelLOFSwitch.TabIndex = 77;
      this.labelLOFSwitch.Text = "Switch";
      // 
      // textBoxSatALOFSwitch
      // 
      
      this.textBoxSatALOFSwitch.Location = new System.Drawing.Point(330, 57);
      this.textBoxSatALOFSwitch.MaxLength = 8;
      this.textBoxSatALOFSwitch.Name = "textBoxSatALOFSwitch";
      this.textBoxSatALOFSwitch.Size = new System.Drawing.Size(56, 20);
      this.textBoxSatALOFSwitch.TabIndex = 76;
      // 
      // textBoxSatALOF1
      // 
      
      this.textBoxSatALOF1.Location = new System.Drawing.Point(267, 57);
      this.textBoxSatALOF1.MaxLength = 8;
      this.textBoxSatALOF1.Name = "textBoxSatALOF1";
      this.textBoxSatALOF1.Size = new System.Drawing.Size(56, 20);
      this.textBoxSatALOF1.TabIndex = 75;
      // 
      // labelLOF1
      // 
      
      this.labelLOF1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.labelLOF1.Location = new System.Drawing.Point(264, 41);
      this.labelLOF1.Name = "labelLOF1";
      this.labelLOF1.Size = new System.Drawing.Size(59, 13);
      this.labelLOF1.TabIndex = 74;
      this.labelLOF1.Text = "LOF1";
      // 
      // comboBoxSatA
      // 
      
      this.comboBoxSatA.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.comboBoxSatA.FormattingEnabled = true;
      this.comboBoxSatA.Location = new System.Drawing.Point(63, 57);
      this.comboBoxSatA.Name = "comboBoxSatA";
      this.comboBoxSatA.Size = new System.Drawing.Size(198, 21);
      this.comboBoxSatA.TabIndex = 73;
      // 
      // labelSatA
      // 
      
      this.labelSatA.AutoSize = true;
      this.labelSatA.Location = new System.Drawing.Point(2, 60);
      this.labelSatA.Name = "labelSatA";
      this.labelSatA.Size = new System.Drawing.Size(57, 13);
      this.labelSatA.TabIndex = 72;
      this.labelSatA.Text = "Satellite A:";
      // 
      // label1
      // 
      
      this.label1.AutoSize = true;
      this.label1.Location = new System.Drawing.Point(2, 7);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(47, 13);
      this.label1.TabIndex = 98;
      this.label1.Text = "DiSEqC:";
      // 
      // comboBoxLNBType
      // 
      
      this.comboBoxLNBType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.comboBoxLNBType.FormattingEnabled = true;
      this.comboBoxLNBType.Items.AddRange(new object[] {
            "None (Single LNB)",
            "22KHz Tone Switch",
            "DiSEqC 1.x Switch A/B/C/D",
            "Unicable"});
      this.comboBoxLNBType.Location = new System.Drawing.Point(63, 4);
      this.comboBoxLNBType.Name = "comboBoxLNBType";
      this.comboBoxLNBType.Size = new System.Drawing.Size(198, 21);
      this.comboBoxLNBType.TabIndex = 99;
      this.comboBoxLNBType.SelectedIndexChanged += new System.EventHandler(this.comboBoxLNBType_SelectedIndexChanged);
      // 
      // labelSlot
      // 
      
      this.labelSlot.AutoSize = true;
      this.labelSlot.Location = new System.Drawing.Point(267, 7);
      this.labelSlot.Name = "labelSlot";
      this.labelSlot.Size = new System.Drawing.Size(28, 13);
      this.labelSlot.TabIndex = 100;
      this.labelSlot.Text = "Slot:";
      // 
      // numericUpDownSlot
      // 
      
      this.numericUpDownSlot.Location = new System.Drawing.Point(294, 5);
      this.numericUpDownSlot.Maximum = new decimal(new int[] {
            8,
            0,
            0,
            0});
      this.numericUpDownSlot.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
      this.numericUpDownSlot.Name = "numericUpDownSlot";
      this.numericUpDownSlot.Size = new System.Drawing.Size(42, 20);
      this.numericUpDownSlot.TabIndex = 101;
      this.numericUpDownSlot.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
      // 
      // labelSlotFreq
      // 
      
      this.labelSlotFreq.AutoSize = true;
      this.labelSlotFreq.Location = new System.Drawing.Point(357, 7);
      this.labelSlotFreq.Name = "labelSlotFreq";
      this.labelSlotFreq.Size = new System.Drawing.Size(31, 13);
      this.labelSlotFreq.TabIndex = 102;
      this.labelSlotFreq.Text = "Freq:";
      // 
      // textBoxSlotFreq
      // 
      
      this.textBoxSlotFreq.Location = new System.Drawing.Point(394, 4);
      this.textBoxSlotFreq.MaxLength = 8;
      this.textBoxSlotFreq.Name = "textBoxSlotFreq";
      this.textBoxSlotFreq.Size = new System.Drawing.Size(56, 20);
      this.textBoxSlotFreq.TabIndex = 103;
      this.textBoxSlotFreq.Text = "1210";
      // 
      // DigitalDVBSSettings
      // 
      
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.labelLOFSwitch);
      this.Controls.Add(this.textBoxSlotFreq);
      this.Controls.Add(this.labelSlotFreq);
      this.Controls.Add(this.numericUpDownSlot);
      this.Controls.Add(this.labelSlot);
      this.Controls.Add(this.comboBoxLNBType);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.textBoxSatALOFSwitch);
      this.Controls.Add(this.textBoxSatDLOF2);
      this.Controls.Add(this.textBoxSatDLOFSwitch);
      this.Controls.Add(this.textBoxSatDLOF1);
      this.Controls.Add(this.comboBoxSatD);
      this.Controls.Add(this.labelSatD);
      this.Controls.Add(this.textBoxSatCLOF2);
      this.Controls.Add(this.textBoxSatCLOFSwitch);
      this.Controls.Add(this.textBoxSatCLOF1);
      this.Controls.Add(this.comboBoxSatC);
      this.Controls.Add(this.labelSatC);
      this.Controls.Add(this.textBoxSatBLOF2);
      this.Controls.Add(this.textBoxSatBLOFSwitch);
      this.Controls.Add(this.textBoxSatBLOF1);
      this.Controls.Add(this.comboBoxSatB);
      this.Controls.Add(this.labelSatB);
      this.Controls.Add(this.textBoxSatALOF2);
      this.Controls.Add(this.labelLOF2);
      this.Controls.Add(this.textBoxSatALOF1);
      this.Controls.Add(this.labelLOF1);
      this.Controls.Add(this.comboBoxSatA);
      this.Controls.Add(this.labelSatA);
      this.Name = "DigitalDVBSSettings";
      this.Size = new System.Drawing.Size(455, 163);
      this.Load += new System.EventHandler(this.DigitalDVBSSettings_Load);
      ((System.ComponentModel.ISupportInitialize)(this.numericUpDownSlot)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();

    }
    #endregion
  }
}
