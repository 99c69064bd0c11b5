/*
 * A WinForms settings panel for DVB-T devices that lists the tuning INI files in the data
 * directory's Tuning\DVB-T folder. Files are grouped by the country name under key 1 of their
 * TERTYPE section and labelled by key 2. On load it restores the recorder's saved file and offset
 * flag, or else falls back to the configured country and then the first country. Choosing a
 * country rebuilds the region list, and choosing its first entry, "Manual Scan", shows the
 * frequency panel. Save writes manual.ini while that panel is visible, then stores the chosen file
 * path and offset flag in the recorder.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;

namespace TalneNia
{
  public class DigitalDVBTSettings : DigitalBaseSettings
  {
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.ComboBox comboBoxRegion;
    private System.Windows.Forms.ComboBox comboBoxCountry;
    private System.Windows.Forms.Label labelRegion;
    private System.Windows.Forms.Label labelCountry;
    private System.Windows.Forms.CheckBox checkBoxScanOffsets;
    private System.Windows.Forms.Panel panelManualScan;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.NumericUpDown numericUpDownFrequency;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.ComboBox comboBoxBandwidth;

    /// <summary>
    /// Pairs a display name with a tuning file path; ToString supplies the text the combo box
    /// shows.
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
      override public string ToString()
      {
        return name;
      }
    }

    public DigitalDVBTSettings(DigitalRecorder digitalRecorder)
      : base(digitalRecorder)
    {
      InitializeComponent();
    }

    public override void Save()
    {
      if (panelManualScan.Visible)
      {
        // The frequency is truncated to an integer and the bandwidth is the first character of the
        // chosen item, so 458000 with "8MHz" gives the line "1=C,458000,0,0,8".
        string fileContents = "[TERTYPE]\n1=Manual\n2=Manual\n\n[DVB]\n0=1\n1=C," + Convert.ToInt32(numericUpDownFrequency.Value) + ",0,0,"  + comboBoxBandwidth.Text.Substring(0, 1);
        string fileName = NorveRix.SettingsHelper.GetInstance().GetDataDirectory() + @"Tuning\manual.ini";
        File.WriteAllText(fileName, fileContents);
      }

      // Needs a selected region, since a null SelectedItem leaves no iniFile to read.
      digitalRecorder.IniFile = ((IniMapping)comboBoxRegion.SelectedItem).iniFile;

      // The scan-offsets checkbox is stored in the DiSEqC field, 1 when checked and 0 otherwise.
      digitalRecorder.DiSEqC = 0;
      if(checkBoxScanOffsets.Checked) {
        digitalRecorder.DiSEqC = 1;
      }
    }

    private void DigitalDVBTSettings_Load(object sender, EventArgs e)
    {
      // Index 1 is 8MHz, the default; Australia switches to index 0, 7MHz, below.
      comboBoxBandwidth.SelectedIndex = 1;
      if (digitalRecorder.DeviceStandard == "DVB-T")
      {
        string directory = NorveRix.SettingsHelper.GetInstance().GetDataDirectory() + @"Tuning\DVB-T";

        string[] files = Directory.GetFiles(directory);

        foreach (string file in files)
        {
          Org.Mentalis.Files.IniReader iniReader = new Org.Mentalis.Files.IniReader(file);
          string countryName = iniReader.ReadString("TERTYPE", "1");

          // Several files can name the same country, so each name is added only once.
          if (!comboBoxCountry.Items.Contains(countryName))
          {
            comboBoxCountry.Items.Add(countryName);
          }

          // Paths are compared case-insensitively by lowering both sides.
          if (digitalRecorder.IniFile != null &&
              digitalRecorder.IniFile.ToLower() == file.ToLower())
          {
            // Setting SelectedIndex raises comboBoxCountry_SelectedIndexChanged, which rebuilds
            // the region list; this file's region is then selected in it.
            comboBoxCountry.SelectedIndex = comboBoxCountry.Items.IndexOf(countryName);
            foreach (IniMapping mapping in comboBoxRegion.Items)
            {
              if (mapping.iniFile == file)
              {
                comboBoxRegion.SelectedItem = mapping;
              }
            }
          }
        }

        if (digitalRecorder.DiSEqC != 0)
        {
          checkBoxScanOffsets.Checked = true;
        }
      }

      // Reached when no file matched the saved one, or when the device is not DVB-T.
      if (comboBoxCountry.SelectedIndex == -1)
      {
        string countryName = NorveRix.SettingsHelper.GetInstance().GetCountryName();

        if (countryName == "Australia")
        {
          comboBoxBandwidth.SelectedIndex = 0;
        }


        // FindString matches the first item that begins with the name, ignoring case.
        if (comboBoxCountry.FindString(countryName) != -1)
        {
          comboBoxCountry.SelectedIndex = comboBoxCountry.FindString(countryName);
        }

        if (comboBoxCountry.SelectedIndex == -1 && comboBoxCountry.Items.Count > 0)
        {
          comboBoxCountry.SelectedIndex = 0;
        }
      }
    }

    private void comboBoxCountry_SelectedIndexChanged(object sender, EventArgs e)
    {
      comboBoxRegion.Items.Clear();
      if (digitalRecorder.DeviceStandard == "DVB-T")
      {
        string directory = NorveRix.SettingsHelper.GetInstance().GetDataDirectory() + @"Tuning\DVB-T";
        string manualFile = NorveRix.SettingsHelper.GetInstance().GetDataDirectory() + @"Tuning\manual.ini";

        // The manual entry always sits at index 0, which comboBoxRegion_SelectedIndexChanged uses
        // to show the manual panel.
        comboBoxRegion.Items.Add(new IniMapping("Manual Scan", manualFile));
        string[] files = Directory.GetFiles(directory);

        foreach (string file in files)
        {
          Org.Mentalis.Files.IniReader iniReader = new Org.Mentalis.Files.IniReader(file);
          string countryName = iniReader.ReadString("TERTYPE", "1");

          if (comboBoxCountry.Text == countryName)
          {
            string regionName = iniReader.ReadString("TERTYPE", "2");
            comboBoxRegion.Items.Add(new IniMapping(regionName, file));
          }
        }

        if (comboBoxRegion.Items.Count > 0)
        {
          // Index 1 is the first file-backed region after the manual entry.
          comboBoxRegion.SelectedIndex = 1;
        }
      }
    }

    private void comboBoxRegion_SelectedIndexChanged(object sender, EventArgs e)
    {

      if (comboBoxRegion.SelectedIndex == 0)
      {
        panelManualScan.Visible = true;
      }
      else
      {
        panelManualScan.Visible = false;
      }
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// The frequency spinner accepts 100000 to 999999 and starts at 458000. The bandwidth list
    /// holds 7MHz then 8MHz, matching the indexes used on load.
    /// </summary>
    private void InitializeComponent()
    {
      this.comboBoxRegion = new System.Windows.Forms.ComboBox();
      this.comboBoxCountry = new System.Windows.Forms.ComboBox();
      this.labelRegion = new System.Windows.Forms.Label();
      this.labelCountry = new System.Windows.Forms.Label();
      this.checkBoxScanOffsets = new System.Windows.Forms.CheckBox();
      this.panelManualScan = new System.Windows.Forms.Panel();
      this.label2 = new System.Windows.Forms.Label();
      this.numericUpDownFrequency = new System.Windows.Forms.NumericUpDown();
      this.label1 = new System.Windows.Forms.Label();
      this.comboBoxBandwidth = new System.Windows.Forms.ComboBox();
      this.panelManualScan.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.numericUpDownFrequency)).BeginInit();
      this.SuspendLayout();
      // 
      // comboBoxRegion
      // 
      this.comboBoxRegion.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.comboBoxRegion.FormattingEnabled = true;
      this.comboBoxRegion.Location = new System.Drawing.Point(58, 28);
      this.comboBoxRegion.Name = "comboBoxRegion";
      this.comboBoxRegion.Size = new System.Drawing.Size(251, 21);
      this.comboBoxRegion.TabIndex = 12;
      this.comboBoxRegion.SelectedIndexChanged += new System.EventHandler(this.comboBoxRegion_SelectedIndexChanged);
      // 
      // comboBoxCountry
      // 
      this.comboBoxCountry.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.comboBoxCountry.FormattingEnabled = true;
      this.comboBoxCountry.Location = new System.Drawing.Point(58, 3);
      this.comboBoxCountry.Name = "comboBoxCountry";
      this.comboBoxCountry.Size = new System.Drawing.Size(251, 21);
      this.comboBoxCountry.TabIndex = 11;
      this.comboBoxCountry.SelectedIndexChanged += new System.EventHandler(this.comboBoxCountry_SelectedIndexChanged);
      // 
      // labelRegion
      // 
      this.labelRegion.AutoSize = true;
      this.labelRegion.Location = new System.Drawing.Point(2, 31);
      this.labelRegion.Name = "labelRegion";
      this.labelRegion.Size = new System.Drawing.Size(44, 13);
      this.labelRegion.TabIndex = 10;
      this.labelRegion.Text = "Region:";
      // 
      // labelCountry
      // 
      this.labelCountry.AutoSize = true;
      this.labelCountry.Location = new System.Drawing.Point(2, 6);
      this.labelCountry.Name = "labelCountry";
      this.labelCountry.Size = new System.Drawing.Size(46, 13);
      this.labelCountry.TabIndex = 9;
      this.labelCountry.Text = "Country:";
      // 
      // checkBoxScanOffsets
      // 
      this.checkBoxScanOffsets.AutoSize = true;
      this.checkBoxScanOffsets.Location = new System.Drawing.Point(58, 55);
      this.checkBoxScanOffsets.Name = "checkBoxScanOffsets";
      this.checkBoxScanOffsets.Size = new System.Drawing.Size(309, 17);
      this.checkBoxScanOffsets.TabIndex = 13;
      this.checkBoxScanOffsets.Text = "Scan Offsets (required by some devices in UK and Australia)";
      this.checkBoxScanOffsets.UseVisualStyleBackColor = true;
      // 
      // panelManualScan
      // 
      this.panelManualScan.Controls.Add(this.comboBoxBandwidth);
      this.panelManualScan.Controls.Add(this.label2);
      this.panelManualScan.Controls.Add(this.numericUpDownFrequency);
      this.panelManualScan.Controls.Add(this.label1);
      this.panelManualScan.Location = new System.Drawing.Point(1, 71);
      this.panelManualScan.Name = "panelManualScan";
      this.panelManualScan.Size = new System.Drawing.Size(452, 97);
      this.panelManualScan.TabIndex = 14;
      // 
      // label2
      // 
      this.label2.AutoSize = true;
      this.label2.Location = new System.Drawing.Point(2, 68);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(60, 13);
      this.label2.TabIndex = 12;
      this.label2.Text = "Bandwidth:";
      // 
      // numericUpDownFrequency
      // 
      this.numericUpDownFrequency.Location = new System.Drawing.Point(77, 41);
      this.numericUpDownFrequency.Maximum = new decimal(new int[] {
      999999,
      0,
      0,
      0});
      this.numericUpDownFrequency.Minimum = new decimal(new int[] {
      100000,
      0,
      0,
      0});
      this.numericUpDownFrequency.Name = "numericUpDownFrequency";
      this.numericUpDownFrequency.Size = new System.Drawing.Size(72, 20);
      this.numericUpDownFrequency.TabIndex = 11;
      this.numericUpDownFrequency.Value = new decimal(new int[] {
      458000,
      0,
      0,
      0});
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Location = new System.Drawing.Point(2, 43);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(60, 13);
      this.label1.TabIndex = 10;
      this.label1.Text = "Frequency:";
      // 
      // comboBoxBandwidth
      // 
      this.comboBoxBandwidth.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.comboBoxBandwidth.FormattingEnabled = true;
      this.comboBoxBandwidth.Items.AddRange(new object[] {
      "7MHz",
      "8MHz"});
      this.comboBoxBandwidth.Location = new System.Drawing.Point(77, 65);
      this.comboBoxBandwidth.Name = "comboBoxBandwidth";
      this.comboBoxBandwidth.Size = new System.Drawing.Size(72, 21);
      this.comboBoxBandwidth.TabIndex = 14;
      // 
      // DigitalDVBTSettings
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.panelManualScan);
      this.Controls.Add(this.checkBoxScanOffsets);
      this.Controls.Add(this.comboBoxRegion);
      this.Controls.Add(this.comboBoxCountry);
      this.Controls.Add(this.labelRegion);
      this.Controls.Add(this.labelCountry);
      this.Name = "DigitalDVBTSettings";
      this.Size = new System.Drawing.Size(455, 163);
      this.Load += new System.EventHandler(this.DigitalDVBTSettings_Load);
      this.panelManualScan.ResumeLayout(false);
      this.panelManualScan.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.numericUpDownFrequency)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();
    }
  }
}
