using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using NorveRix;

using Org.Mentalis.Files;

namespace TalneNia
{
  /// <summary>
  /// Class which implements the digital atsc tuner settings
  /// </summary>
  public class DigitalATSCSettings : DigitalBaseSettings
  {
    #region Inner class

    /// <summary>
    /// Defines the mapping of the country name and its corresponding ini path/file
    /// </summary>
    private class IniMapping {
      public string name;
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
        // The combo box displays ToString, so the CABTYPE name is what the user sees while the
        // path stays hidden.
        return name;
      }
    }
    #endregion

    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.ComboBox comboBoxCountry;
    private System.Windows.Forms.Label labelCountry;

    public DigitalATSCSettings(DigitalRecorder digitalRecorder)
      : base(digitalRecorder)
    {
      InitializeComponent();
    }


    /// <summary>
    /// Saves this instance.
    /// </summary>
    public override void Save()
    {
      // Each entry is an IniMapping, and its file path is stored on the recorder.
      digitalRecorder.IniFile = ((IniMapping)comboBoxCountry.SelectedItem).iniFile;
    }

    /// <summary>
    /// Lists one entry per channel file in Tuning\ATSC, labelled with that file's CABTYPE "1"
    /// value.
    /// </summary>
    private void DigitalATSCSettings_Load(object sender, EventArgs e)
    {
      // Only ATSC devices get a list.
      if (digitalRecorder.DeviceStandard == "ATSC")
      {
        string tuningDvbCDir = SettingsHelper.GetInstance().GetDataDirectory() + "Tuning\\ATSC";
        int i = -1;
        foreach (string iniFilePath in Directory.GetFiles(tuningDvbCDir))
        {
          IniReader iniReader = new IniReader(iniFilePath);
          string country = iniReader.ReadString("CABTYPE", "1");

          if (!comboBoxCountry.Items.Contains(country))
          {
            i = comboBoxCountry.Items.Add(new IniMapping(country, iniFilePath));
          }

          // Paths compare case-insensitively, so the saved file is reselected even if its casing
          // differs.
          if (digitalRecorder.IniFile != null && digitalRecorder.IniFile.ToLower() == iniFilePath.ToLower())
          {
            comboBoxCountry.SelectedIndex = i;
          }
        }

      

        // When no file matches the stored one, the first list is selected by default.
        if (comboBoxCountry.SelectedIndex == -1 && comboBoxCountry.Items.Count > 0)
        {
          comboBoxCountry.SelectedIndex = 0;
        }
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

    private void InitializeComponent()
    {
      this.comboBoxCountry = new System.Windows.Forms.ComboBox();
      this.labelCountry = new System.Windows.Forms.Label();
      this.SuspendLayout();
      // 
      // comboBoxCountry
      // 
      this.comboBoxCountry.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.comboBoxCountry.FormattingEnabled = true;
      this.comboBoxCountry.Location = new System.Drawing.Point(58, 3);
      this.comboBoxCountry.Name = "comboBoxCountry";
      this.comboBoxCountry.Size = new System.Drawing.Size(251, 21);
      this.comboBoxCountry.TabIndex = 11;
      // 
      // labelCountry
      // 
      this.labelCountry.AutoSize = true;
      this.labelCountry.Location = new System.Drawing.Point(2, 6);
      this.labelCountry.Name = "labelCountry";
      this.labelCountry.Size = new System.Drawing.Size(54, 13);
      this.labelCountry.TabIndex = 9;
      this.labelCountry.Text = "Channels:";
      // 
      // DigitalATSCSettings
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.comboBoxCountry);
      this.Controls.Add(this.labelCountry);
      this.Name = "DigitalATSCSettings";
      this.Size = new System.Drawing.Size(455, 150);
      this.Load += new System.EventHandler(this.DigitalATSCSettings_Load);
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #endregion
  }
}
