/*
 * Lets the user pick a DVB-C scan file by country and region, or enter one manual channel, and
 * stores the chosen file path on the shared DigitalRecorder. On load, each ini file in the data
 * directory's Tuning\DVB-C folder is read for its CABTYPE country name. Choosing a country
 * rebuilds the region list from the same folder, with a Manual Scan entry pointing at
 * Tuning\manual.ini always placed first. Picking that entry shows the manual panel, and Save then
 * writes manual.ini from the panel's values before assigning the selected region's path to
 * IniFile.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using NorveRix;

using Org.Mentalis.Files;

namespace TalneNia
{
  /// <summary>
  /// Class which implements the digital dvb-c tuner settings
  /// </summary>
  public class DigitalDVBCSettings : DigitalBaseSettings
  {
    #region Inner class

    /// <summary>
    /// Defines the mapping of the country and region name and its corresponding ini path/file
    /// </summary>
    private class IniMapping {
      /// <summary>
      /// Display text for the region list; ToString returns it so the combo box shows this instead
      /// of the type name.
      /// </summary>
      public string name;
      /// <summary>
      /// Full path as listed by Directory.GetFiles, or the manual.ini path for the Manual Scan
      /// entry; Save hands it to the recorder.
      /// </summary>
      public string iniFile;

      /// <summary>
      /// Initializes a new instance of the <see cref="IniMapping"/> class.
      /// </summary>
      /// <param name="name">The name.</param>
      /// <param name="iniFile">The ini file.</param>
      public IniMapping(string name, string iniFile) {
        this.name = name;
        this.iniFile = iniFile;
      }

      /// <summary>
      /// Returns a <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.
      /// </summary>
      /// <returns>A <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.</returns>
      public override string ToString()
      {
        return name;
      }
    }
    #endregion

    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.ComboBox comboBoxRegion;
    private System.Windows.Forms.ComboBox comboBoxCountry;
    private System.Windows.Forms.Label labelRegion;
    private System.Windows.Forms.Label labelCountry;
    /// <summary>
    /// Visible only while the region list's first entry is selected; Save checks this to decide
    /// whether to write manual.ini.
    /// </summary>
    private System.Windows.Forms.Panel panelManualScan;
    private System.Windows.Forms.NumericUpDown numericUpDownSymbolRate;
    private System.Windows.Forms.Label label3;
    private System.Windows.Forms.ComboBox comboBoxModulation;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.NumericUpDown numericUpDownFrequency;
    private System.Windows.Forms.Label label1;

    public DigitalDVBCSettings(DigitalRecorder digitalRecorder)
      : base(digitalRecorder)
    {
      InitializeComponent();
    }


    /// <summary>
    /// Saves this instance.
    /// </summary>
    public override void Save()
    {
      if (panelManualScan.Visible)
      {
        string manualTuningFile =
"[CABTYPE]\n" +
"1=Manual\n" +
"2=Manual\n" +
"\n" +
"[DVB]\n" +
"0=1\n" +
              "1=C," + Convert.ToInt32(numericUpDownFrequency.Value) +
              "," + Convert.ToInt32(numericUpDownSymbolRate.Value) +
              "," + comboBoxModulation.Text +
              "," + "8";

        string filename = SettingsHelper.GetInstance().GetDataDirectory() + "Tuning\\manual.ini";
        File.WriteAllText(filename, manualTuningFile);
      }

      // Runs after the manual file is written, so when Manual Scan is selected the recorder
      // receives the path of the freshly written manual.ini.
      digitalRecorder.IniFile = ((IniMapping)comboBoxRegion.SelectedItem).iniFile;
    }

    private void DigitalDVBTSettings_Load(object sender, EventArgs e)
    {
      // Ensures comboBoxModulation.Text is non-empty for Save even if the user never touches the
      // manual panel.
      comboBoxModulation.SelectedIndex = 0; //modulation

      if (digitalRecorder.DeviceStandard == "DVB-C")
      {
        string tuningDvbCDir = SettingsHelper.GetInstance().GetDataDirectory() + "Tuning\\DVB-C";
        foreach (string iniFilePath in Directory.GetFiles(tuningDvbCDir))
        {
          IniReader iniReader = new IniReader(iniFilePath);
          string country = iniReader.ReadString("CABTYPE", "1");

      
          // Several scan files share a country, so each country is added once.
          if (!comboBoxCountry.Items.Contains(country))
          {
            comboBoxCountry.Items.Add(country);
          }

          // Paths compare case-insensitively. Selecting the country raises
          // comboBoxCountry_SelectedIndexChanged, which rebuilds the region list; this file's
          // region is then selected in it.
          if (digitalRecorder.IniFile != null && digitalRecorder.IniFile.ToLower() == iniFilePath.ToLower())
          {
            comboBoxCountry.SelectedIndex = comboBoxCountry.Items.IndexOf(country);
            // Both paths come from Directory.GetFiles on the same folder, so exact string equality
            // finds this file's region entry.
            foreach (IniMapping mapping in comboBoxRegion.Items)
            {
              if (mapping.iniFile == iniFilePath)
              {
                comboBoxRegion.SelectedItem = mapping;
              }
            }
          }
        }
      }

      // Reached when no file matched the recorder's stored path, or when the device is not DVB-C
      // and the list stayed empty.
      if (comboBoxCountry.SelectedIndex == -1)
      {
        string countryName = SettingsHelper.GetInstance().GetCountryName();
        // FindString matches the first item starting with the country name, ignoring case, and
        // returns -1 when none does.
        if (comboBoxCountry.FindString(countryName) != -1)
        {
          comboBoxCountry.SelectedIndex = comboBoxCountry.FindString(countryName);
        }

        //still nothing 
        if (comboBoxCountry.SelectedIndex == -1 && comboBoxCountry.Items.Count > 0)
        {
          comboBoxCountry.SelectedIndex = 0;
        }
      }


    }

    private void comboBoxCountry_SelectedIndexChanged(object sender, EventArgs e)
    {
      // Clearing first keeps only the newly selected country's regions plus the manual entry.
      comboBoxRegion.Items.Clear();

      if (digitalRecorder.DeviceStandard == "DVB-C")
      {

        string tuningDvbCDir = SettingsHelper.GetInstance().GetDataDirectory() + "Tuning\\DVB-C";
        string manualScanFile = SettingsHelper.GetInstance().GetDataDirectory() + "Tuning\\manual.ini";

        // Placed at index 0, which comboBoxRegion_SelectedIndexChanged treats as manual mode.
        comboBoxRegion.Items.Add(new IniMapping("Manual Scan", manualScanFile));

        foreach (string iniFilePath in Directory.GetFiles(tuningDvbCDir))
        {
          IniReader iniReader = new IniReader(iniFilePath);
          string country = iniReader.ReadString("CABTYPE", "1");

          if (comboBoxCountry.Text == country)
          {
            string region = iniReader.ReadString("CABTYPE", "2");
            comboBoxRegion.Items.Add(new IniMapping(region, iniFilePath));
          }
        }
        if (comboBoxRegion.Items.Count > 0)
        {
          // Index 1 is the first region after the manual entry, so a new country defaults to a
          // real scan file rather than manual mode.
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

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Component Designer generated code

    /// <summary>
    /// Besides layout, this attaches Load and both SelectedIndexChanged handlers, so setting
    /// SelectedIndex in code cascades from country to region to the manual panel's visibility.
    /// </summary>
    private void InitializeComponent()
    {
      this.panelManualScan = new System.Windows.Forms.Panel();
      this.numericUpDownSymbolRate = new System.Windows.Forms.NumericUpDown();
      this.label3 = new System.Windows.Forms.Label();
      this.comboBoxModulation = new System.Windows.Forms.ComboBox();
      this.label2 = new System.Windows.Forms.Label();
      this.numericUpDownFrequency = new System.Windows.Forms.NumericUpDown();
      this.label1 = new System.Windows.Forms.Label();
      this.comboBoxRegion = new System.Windows.Forms.ComboBox();
      this.comboBoxCountry = new System.Windows.Forms.ComboBox();
      this.labelRegion = new System.Windows.Forms.Label();
      this.labelCountry = new System.Windows.Forms.Label();
      this.panelManualScan.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.numericUpDownSymbolRate)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.numericUpDownFrequency)).BeginInit();
      this.SuspendLayout();
      // 
      // panelManualScan
      // 
      this.panelManualScan.Controls.Add(this.numericUpDownSymbolRate);
      this.panelManualScan.Controls.Add(this.label3);
      this.panelManualScan.Controls.Add(this.comboBoxModulation);
      this.panelManualScan.Controls.Add(this.label2);
      this.panelManualScan.Controls.Add(this.numericUpDownFrequency);
      this.panelManualScan.Controls.Add(this.label1);
      this.panelManualScan.Location = new System.Drawing.Point(0, 63);
      this.panelManualScan.Name = "panelManualScan";
      this.panelManualScan.Size = new System.Drawing.Size(452, 97);
      this.panelManualScan.TabIndex = 13;
      // 
      // numericUpDownSymbolRate
      // 
      this.numericUpDownSymbolRate.Location = new System.Drawing.Point(77, 40);
      this.numericUpDownSymbolRate.Maximum = new decimal(new int[] {
            7000,
            0,
            0,
            0});
      this.numericUpDownSymbolRate.Minimum = new decimal(new int[] {
            1000,
            0,
            0,
            0});
      this.numericUpDownSymbolRate.Name = "numericUpDownSymbolRate";
      this.numericUpDownSymbolRate.Size = new System.Drawing.Size(72, 20);
      this.numericUpDownSymbolRate.TabIndex = 15;
      this.numericUpDownSymbolRate.Value = new decimal(new int[] {
            6900,
            0,
            0,
            0});
      // 
      // label3
      // 
      this.label3.AutoSize = true;
      this.label3.Location = new System.Drawing.Point(2, 69);
      this.label3.Name = "label3";
      this.label3.Size = new System.Drawing.Size(62, 13);
      this.label3.TabIndex = 14;
      this.label3.Text = "Modulation:";
      // 
      // comboBoxModulation
      // 
      this.comboBoxModulation.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.comboBoxModulation.FormattingEnabled = true;
      this.comboBoxModulation.Items.AddRange(new object[] {
            "QAM64",
            "QAM128",
            "QAM256"});
      this.comboBoxModulation.Location = new System.Drawing.Point(77, 66);
      this.comboBoxModulation.Name = "comboBoxModulation";
      this.comboBoxModulation.Size = new System.Drawing.Size(72, 21);
      this.comboBoxModulation.TabIndex = 13;
      // 
      // label2
      // 
      this.label2.AutoSize = true;
      this.label2.Location = new System.Drawing.Point(2, 42);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(70, 13);
      this.label2.TabIndex = 12;
      this.label2.Text = "Symbol Rate:";
      // 
      // numericUpDownFrequency
      // 
      this.numericUpDownFrequency.Location = new System.Drawing.Point(77, 15);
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
      this.label1.Location = new System.Drawing.Point(2, 17);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(60, 13);
      this.label1.TabIndex = 10;
      this.label1.Text = "Frequency:";
      // 
      // comboBoxRegion
      // 
      this.comboBoxRegion.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.comboBoxRegion.FormattingEnabled = true;
      this.comboBoxRegion.Location = new System.Drawing.Point(59, 28);
      this.comboBoxRegion.Name = "comboBoxRegion";
      this.comboBoxRegion.Size = new System.Drawing.Size(251, 21);
      this.comboBoxRegion.TabIndex = 12;
      this.comboBoxRegion.SelectedIndexChanged += new System.EventHandler(this.comboBoxRegion_SelectedIndexChanged);
      // 
      // comboBoxCountry
      // 
      this.comboBoxCountry.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.comboBoxCountry.FormattingEnabled = true;
      this.comboBoxCountry.Location = new System.Drawing.Point(59, 3);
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
      // DigitalDVBCSettings
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.panelManualScan);
      this.Controls.Add(this.comboBoxRegion);
      this.Controls.Add(this.comboBoxCountry);
      this.Controls.Add(this.labelRegion);
      this.Controls.Add(this.labelCountry);
      this.Name = "DigitalDVBCSettings";
      this.Size = new System.Drawing.Size(455, 160);
      this.Load += new System.EventHandler(this.DigitalDVBTSettings_Load);
      this.panelManualScan.ResumeLayout(false);
      this.panelManualScan.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.numericUpDownSymbolRate)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.numericUpDownFrequency)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #endregion

  }
}
