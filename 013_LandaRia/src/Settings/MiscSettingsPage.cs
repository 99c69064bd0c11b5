/*
 * Settings page for the screen saver, its inactivity timeout and the live TV buffer directory. The
 * Load handler copies stored values from SettingsHelper into the controls, using defaults when
 * nothing is stored, and sets pageLoaded. SaveSettings writes the controls back only when
 * pageLoaded is true, so a page whose Load never ran does not overwrite stored values with
 * designer defaults. The buffer directory always ends in a backslash, whether it comes from the
 * default or from the folder browser.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using NorveRix;
using TalneNia;
using TalneNia.Visible;

namespace LandaRia.Settings
{
    /// <summary>
    /// Summary description for MiscSettingsPage.
    /// </summary>
    public class MiscSettingsPage : SettingsPage
    {
        /// <summary>
        /// Set to true at the end of the Load handler. SaveSettings checks it before writing
        /// anything.
        /// </summary>
        bool pageLoaded = false;
        private System.Windows.Forms.Timer timer1;
        private GroupBox groupBox1;
        private ComboBox comboBoxScreenSaver;
        private Label label5;
        private NumericUpDown numericUpDownInactiveMinutes;
        private Label label1;
        private GroupBox groupBox3;
        private Button buttonLiveTVBufferBrowse;
        private TextBox textBoxLiveTVBufferDirectory;
        private Label label4;
        private System.ComponentModel.IContainer components;
        Dictionary<int, int> visibleMinutesOptions = new Dictionary<int, int>();



        public MiscSettingsPage()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        /// <summary>
        /// A stored screen-saver name is selected only if it exactly matches a list entry. If it
        /// doesn't, the combo box keeps its current selection.
        /// </summary>
        private void MiscSettingsPage_Load(object sender, EventArgs e)
        {
            SettingsHelper settings = SettingsHelper.GetInstance();

            if (comboBoxScreenSaver.FindStringExact(settings.GetSetting("/Settings/ScreenSaver/ActiveScreenSaver", "None")) != -1)
            {
                comboBoxScreenSaver.SelectedIndex = comboBoxScreenSaver.FindStringExact(settings.GetSetting("/Settings/ScreenSaver/ActiveScreenSaver", "None"));
            }
            numericUpDownInactiveMinutes.Value = settings.GetSetting("/Settings/ScreenSaver/InactivityMinutes", 10);
            // With no buffer directory stored, the recording directory becomes the default, with a
            // trailing backslash added. For example, "D:\\Rec" becomes "D:\\Rec\\", and with
            // nothing stored the default is "C:\\temp\\".
            string tmpPath = settings.GetSetting("/Settings/Recording/RecordingDirectory", "C:\\temp\\");
            if (!tmpPath.EndsWith("\\"))
            {
                tmpPath += "\\";
            }
            textBoxLiveTVBufferDirectory.Text = settings.GetSetting("/Settings/Recording/LiveTVBufferDirectory", tmpPath);

            pageLoaded = true;
        }

        /// <summary>
        /// The inactivity value is stored as an int, converted from the decimal that NumericUpDown
        /// holds.
        /// </summary>
        public override void SaveSettings()
        {
            base.SaveSettings();
            if (pageLoaded == true)
            {
                SettingsHelper settings = SettingsHelper.GetInstance();
                settings.SetSetting("/Settings/ScreenSaver/ActiveScreenSaver", comboBoxScreenSaver.Text);
                settings.SetSetting("/Settings/ScreenSaver/InactivityMinutes", Convert.ToInt32(numericUpDownInactiveMinutes.Value));
                settings.SetSetting("/Settings/Recording/LiveTVBufferDirectory", textBoxLiveTVBufferDirectory.Text);
            }
        }

        private void label1_Click(object sender, EventArgs e)
        {

        }

        private void groupBox1_Enter(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// The text box is read-only, so this dialog is the only way to change the buffer
        /// directory. It opens at the current path, and a trailing backslash is added to the chosen
        /// folder, so "E:\\Buffer" becomes "E:\\Buffer\\".
        /// </summary>
        private void buttonLiveTVBufferBrowse_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog f = new FolderBrowserDialog();
            f.SelectedPath = textBoxLiveTVBufferDirectory.Text;
            if (f.ShowDialog() == DialogResult.OK)
            {
                textBoxLiveTVBufferDirectory.Text = f.SelectedPath;
                if (!textBoxLiveTVBufferDirectory.Text.EndsWith("\\"))
                {
                    textBoxLiveTVBufferDirectory.Text += "\\";
                }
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

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.numericUpDownInactiveMinutes = new System.Windows.Forms.NumericUpDown();
            this.label1 = new System.Windows.Forms.Label();
            this.comboBoxScreenSaver = new System.Windows.Forms.ComboBox();
            this.label5 = new System.Windows.Forms.Label();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.buttonLiveTVBufferBrowse = new System.Windows.Forms.Button();
            this.textBoxLiveTVBufferDirectory = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownInactiveMinutes)).BeginInit();
            this.groupBox3.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.numericUpDownInactiveMinutes);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.comboBoxScreenSaver);
            this.groupBox1.Controls.Add(this.label5);
            this.groupBox1.Location = new System.Drawing.Point(3, 3);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(531, 79);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Screen Saver Settings";
            this.groupBox1.Enter += new System.EventHandler(this.groupBox1_Enter);
            // 
            // numericUpDownInactiveMinutes
            // 
            this.numericUpDownInactiveMinutes.Location = new System.Drawing.Point(111, 48);
            this.numericUpDownInactiveMinutes.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numericUpDownInactiveMinutes.Name = "numericUpDownInactiveMinutes";
            this.numericUpDownInactiveMinutes.Size = new System.Drawing.Size(57, 20);
            this.numericUpDownInactiveMinutes.TabIndex = 13;
            this.numericUpDownInactiveMinutes.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(10, 50);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(88, 13);
            this.label1.TabIndex = 12;
            this.label1.Text = "Inactive Minutes:";
            // 
            // comboBoxScreenSaver
            // 
            this.comboBoxScreenSaver.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxScreenSaver.FormattingEnabled = true;
            this.comboBoxScreenSaver.Items.AddRange(new object[] {
            "None",
            "CutOut",
            "RandomPhoto",
            "FixedImage"});
            this.comboBoxScreenSaver.Location = new System.Drawing.Point(111, 22);
            this.comboBoxScreenSaver.Name = "comboBoxScreenSaver";
            this.comboBoxScreenSaver.Size = new System.Drawing.Size(159, 21);
            this.comboBoxScreenSaver.TabIndex = 11;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(10, 25);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(75, 13);
            this.label5.TabIndex = 10;
            this.label5.Text = "Screen Saver:";
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.buttonLiveTVBufferBrowse);
            this.groupBox3.Controls.Add(this.textBoxLiveTVBufferDirectory);
            this.groupBox3.Controls.Add(this.label4);
            this.groupBox3.Location = new System.Drawing.Point(3, 86);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(531, 68);
            this.groupBox3.TabIndex = 3;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Live TV Buffer";
            // 
            // buttonLiveTVBufferBrowse
            // 
            this.buttonLiveTVBufferBrowse.Location = new System.Drawing.Point(473, 26);
            this.buttonLiveTVBufferBrowse.Name = "buttonLiveTVBufferBrowse";
            this.buttonLiveTVBufferBrowse.Size = new System.Drawing.Size(52, 23);
            this.buttonLiveTVBufferBrowse.TabIndex = 5;
            this.buttonLiveTVBufferBrowse.Text = "Browse";
            this.buttonLiveTVBufferBrowse.UseVisualStyleBackColor = true;
            this.buttonLiveTVBufferBrowse.Click += new System.EventHandler(this.buttonLiveTVBufferBrowse_Click);
            // 
            // textBoxLiveTVBufferDirectory
            // 
            this.textBoxLiveTVBufferDirectory.Location = new System.Drawing.Point(111, 28);
            this.textBoxLiveTVBufferDirectory.Name = "textBoxLiveTVBufferDirectory";
            this.textBoxLiveTVBufferDirectory.ReadOnly = true;
            this.textBoxLiveTVBufferDirectory.Size = new System.Drawing.Size(357, 20);
            this.textBoxLiveTVBufferDirectory.TabIndex = 4;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(6, 31);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(83, 13);
            this.label4.TabIndex = 3;
            this.label4.Text = "Buffer Directory:";
            // 
            // MiscSettingsPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox1);
            this.Name = "MiscSettingsPage";
            this.Load += new System.EventHandler(this.MiscSettingsPage_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownInactiveMinutes)).EndInit();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
