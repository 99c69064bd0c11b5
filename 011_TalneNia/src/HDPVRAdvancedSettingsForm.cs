/*
 * Shows and edits the advanced hardware options for HDPVR capture: scaler resolution and frame
 * rate per input format, standard-definition aspect ratio defaults, and the encoder's profile,
 * level and latency. On Load, each control is filled from the shared SettingsHelper instance under
 * "/Settings/HDPVR/...". Settings left unread fall back to the designer defaults set in
 * InitializeComponent. OK writes every control back under the same keys, using the same text
 * values that Load parses, then closes the form. Cancel closes without writing anything.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using NorveRix;

namespace TalneNia
{
	/// <summary>
	/// Summary description for HDPVRAdvancedSettingsForm.
	/// </summary>
	public class HDPVRAdvancedSettingsForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label12;
		private System.Windows.Forms.Label label11;
		private System.Windows.Forms.Label label10;
		private System.Windows.Forms.Label label9;
		/// <summary>
		/// Frame-rate lists hold "Source", "30", "25" and "15". They are drop-down lists, so Text
		/// is always one of these items, or empty when nothing is selected.
		/// </summary>
		private System.Windows.Forms.ComboBox comboBoxSDiFPS;
		private System.Windows.Forms.ComboBox comboBoxSDpFPS;
		private System.Windows.Forms.ComboBox comboBox720pFPS;
		private System.Windows.Forms.ComboBox comboBox1080iFPS;
		private System.Windows.Forms.ComboBox comboBox1080pFPS;
		private System.Windows.Forms.Label label8;
		/// <summary>
		/// Resolution lists differ per input format; the 1080p list is the longest, with six
		/// entries.
		/// </summary>
		private System.Windows.Forms.ComboBox comboBoxSDiRes;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.ComboBox comboBoxSDpRes;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.ComboBox comboBox720pRes;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.ComboBox comboBox1080iRes;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.ComboBox comboBox1080pRes;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label1;
		/// <summary>
		/// Saved as a bool under ScalerEnabled. When no value is stored, it is read as false.
		/// </summary>
		private System.Windows.Forms.CheckBox checkBoxEnableScaler;
		/// <summary>
		/// Disabled in Load, together with groupBoxVideoEncoder, when the capture-source check
		/// passes.
		/// </summary>
		private System.Windows.Forms.GroupBox groupBoxAspectRatio;
		private System.Windows.Forms.Panel panel4;
		private System.Windows.Forms.RadioButton radioButtonSDp16x9;
		private System.Windows.Forms.RadioButton radioButtonSDp4x3;
		private System.Windows.Forms.Panel panel5;
		private System.Windows.Forms.RadioButton radioButtonSDi16x9;
		private System.Windows.Forms.RadioButton radioButtonSDi4x3;
		private System.Windows.Forms.Label label13;
		private System.Windows.Forms.Label label14;
		private System.Windows.Forms.Label label15;
		/// <summary>
		/// Read with a default of true, unlike the scaler flag.
		/// </summary>
		private System.Windows.Forms.CheckBox checkBoxAutoAspectRatio;
		private System.Windows.Forms.GroupBox groupBoxVideoEncoder;
		private System.Windows.Forms.Panel panel3;
		private System.Windows.Forms.RadioButton radioButtonLevel42;
		private System.Windows.Forms.RadioButton radioButtonLevel41;
		private System.Windows.Forms.RadioButton radioButtonLevel4;
		private System.Windows.Forms.RadioButton radioButtonLevel32;
		private System.Windows.Forms.RadioButton radioButtonLevel31;
		private System.Windows.Forms.RadioButton radioButtonLevel2;
		private System.Windows.Forms.RadioButton radioButtonLevel21;
		private System.Windows.Forms.RadioButton radioButtonLevel22;
		private System.Windows.Forms.RadioButton radioButtonLevel3;
		private System.Windows.Forms.Panel panel2;
		private System.Windows.Forms.RadioButton radioButtonProfileBase;
		private System.Windows.Forms.RadioButton radioButtonProfileMain;
		private System.Windows.Forms.RadioButton radioButtonProfileHigh;
		private System.Windows.Forms.RadioButton radioButtonProfileDefault;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.RadioButton radioButtonLatencyMedium;
		private System.Windows.Forms.RadioButton radioButtonLatencyHigh;
		private System.Windows.Forms.RadioButton radioButtonLatencyLow;
		private System.Windows.Forms.Label label16;
		private System.Windows.Forms.Label label17;
		private System.Windows.Forms.Label label18;

		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.Button buttonOK;

		public HDPVRAdvancedSettingsForm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Runs once when the form loads. It first decides whether the aspect-ratio and encoder
		/// groups should be usable, then copies each stored value into its control.
		/// </summary>
		private void HDPVRAdvancedSettingsForm_Load(object sender, System.EventArgs e)
		{
			SettingsHelper settings = SettingsHelper.GetInstance();
			
			// Starts true and only turns false when an HDPVR recorder is found whose crossbar
			// filter name lacks "IT99". If there are no sources, or none has an HDPVRRecorder,
			// both groups end up disabled.
			bool isAllIT9951orEMPIA = true;
			TalneNia.Visible.CaptureSource[] captureSources = TalneNia.Visible.CaptureSource.LoadAll().ToArray();
			foreach (TalneNia.Visible.CaptureSource captureSource in captureSources)
			{
				// Sources with other recorder types are skipped and do not affect the flag.
				if (captureSource.Recorder is HDPVRRecorder)
				{
					HDPVRRecorder hdpvrRecorder = (HDPVRRecorder)captureSource.Recorder;
					if (!hdpvrRecorder.CrossbarFilter.Contains("IT99"))
					{
						isAllIT9951orEMPIA = false;
					}
				}
			}
			if (isAllIT9951orEMPIA)
			{
				groupBoxAspectRatio.Enabled = false;
				groupBoxVideoEncoder.Enabled = false;
			}
			
			checkBoxEnableScaler.Checked = settings.GetSetting("/Settings/HDPVR/ScalerEnabled", false);

			// FindString does a case-insensitive prefix match and returns -1 when nothing matches.
			// A stored "source" therefore selects "Source" at index 0, and a stored "960x540"
			// selects index 2 in the 1080p list. An unmatched value sets the index to -1 and
			// leaves the box empty, and OK would then save an empty string.
			this.comboBox1080pRes.SelectedIndex = this.comboBox1080pRes.FindString(settings.GetSetting("/Settings/HDPVR/Scaler1080pRes", "source"));
			this.comboBox1080iRes.SelectedIndex =this.comboBox1080iRes.FindString(settings.GetSetting("/Settings/HDPVR/Scaler1080iRes", "source"));
			this.comboBox720pRes.SelectedIndex =this.comboBox720pRes.FindString(settings.GetSetting("/Settings/HDPVR/Scaler720pRes", "source"));
			this.comboBoxSDpRes.SelectedIndex = this.comboBoxSDpRes.FindString(settings.GetSetting("/Settings/HDPVR/ScalerSDpRes", "source"));
			this.comboBoxSDiRes.SelectedIndex = this.comboBoxSDiRes.FindString(settings.GetSetting("/Settings/HDPVR/ScalerSDiRes", "source"));

			this.comboBox1080pFPS.SelectedIndex = this.comboBox1080pFPS.FindString(settings.GetSetting("/Settings/HDPVR/Scaler1080pFPS", "source"));
			this.comboBox1080iFPS.SelectedIndex = this.comboBox1080iFPS.FindString(settings.GetSetting("/Settings/HDPVR/Scaler1080iFPS", "source"));
			this.comboBox720pFPS.SelectedIndex = this.comboBox720pFPS.FindString(settings.GetSetting("/Settings/HDPVR/Scaler720pFPS", "source"));
			this.comboBoxSDpFPS.SelectedIndex = this.comboBoxSDpFPS.FindString(settings.GetSetting("/Settings/HDPVR/ScalerSDpFPS", "source"));
			this.comboBoxSDiFPS.SelectedIndex = this.comboBoxSDiFPS.FindString(settings.GetSetting("/Settings/HDPVR/ScalerSDiFPS", "source"));

			// The default here is "high", the same as the designer's checked button. Any
			// unrecognised value leaves High checked.
			switch (settings.GetSetting("/Settings/HDPVR/VideoEncoderProfile", "high"))
			{
				case "base":
				{
					radioButtonProfileBase.Checked = true;
					break;
				}

				case "high":
				{
					radioButtonProfileHigh.Checked = true;
					break;
				}

				case "main":
				{
					radioButtonProfileMain.Checked = true;
					break;
				}

				case "default":
				{
					radioButtonProfileDefault.Checked = true;
					break;
				}

				default:
				{
					break;
				}
			}
			
			// Replace strips every ".0", so a stored "4.0" becomes "4" and "2.0" becomes "2".
			// These normalised forms match the case labels below and the values OK writes.
			string level = settings.GetSetting("/Settings/HDPVR/VideoEncoderLevel", "4.0").Replace(".0", "");
			
			// There is no default branch, so an unknown level leaves the designer's choice, level
			// 4, checked.
			switch (level)
			{
				case "2":
				{
					radioButtonLevel2.Checked = true;
					break;
				}

				case "2.1":
				{
					radioButtonLevel21.Checked = true;
					break;
				}

				case "2.2":
				{
					radioButtonLevel22.Checked = true;
					break;
				}

				case "3":
				{
					radioButtonLevel3.Checked = true;
					break;
				}

				case "3.1":
				{
					radioButtonLevel31.Checked = true;
					break;
				}

				case "3.2":
				{
					radioButtonLevel32.Checked = true;
					break;
				}

				case "4":
				{
					radioButtonLevel4.Checked = true;
					break;
				}

				case "4.1":
				{
					radioButtonLevel41.Checked = true;
					break;
				}

				case "4.2":
				{
					radioButtonLevel42.Checked = true;
					break;
				}
			}
			
			// The fallback is "high", but the designer checks Low. A stored value outside the
			// three cases keeps Low selected, while a missing value selects High.
			switch (settings.GetSetting("/Settings/HDPVR/VideoEncoderLatency", "high"))
			{
				case "high":
				{
					radioButtonLatencyHigh.Checked = true;
					break;
				}

				case "medium":
				{
					radioButtonLatencyMedium.Checked = true;
					break;
				}

				case "low":
				{
					radioButtonLatencyLow.Checked = true;
					break;
				}

				default:
				{
					break;
				}
			}

			this.checkBoxAutoAspectRatio.Checked = settings.GetSetting("/Settings/HDPVR/VideoAutoAspectRatio", true);

			// Any stored value other than "4x3" selects 16:9. For example, "16x9" or an empty
			// string both give 16:9.
			if (settings.GetSetting("/Settings/HDPVR/VideoDefaultAspectRatioSDi", "4x3") == "4x3")
			{
				this.radioButtonSDi4x3.Checked = true;
			}
			else
			{
				this.radioButtonSDi16x9.Checked = true;
			}
			// The default here is "16x9", so with no stored value the 480p/576p default is 16:9,
			// while 480i/576i defaults to 4:3.
			if (settings.GetSetting("/Settings/HDPVR/VideoDefaultAspectRatioSDp", "16x9") == "4x3")
			{
				this.radioButtonSDp4x3.Checked = true;
			}
			else
			{
				this.radioButtonSDp16x9.Checked = true;
			}
		}

		private void buttonCancel_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Saves every control back under the keys Load reads, so reopening the form shows the same
		/// choices.
		/// </summary>
		private void buttonOK_Click(object sender, System.EventArgs e)
		{
			SettingsHelper settings = SettingsHelper.GetInstance();
			
			settings.SetSetting("/Settings/HDPVR/ScalerEnabled", checkBoxEnableScaler.Checked);
			
			// Lower-casing turns "Source" into "source", the same text Load passes to FindString.
			// Numeric items such as "640x360" are unchanged.
			settings.SetSetting("/Settings/HDPVR/Scaler1080pRes", this.comboBox1080pRes.Text.ToLower());
			settings.SetSetting("/Settings/HDPVR/Scaler1080iRes", this.comboBox1080iRes.Text.ToLower());
			settings.SetSetting("/Settings/HDPVR/Scaler720pRes", this.comboBox720pRes.Text.ToLower());
			settings.SetSetting("/Settings/HDPVR/ScalerSDpRes", this.comboBoxSDpRes.Text.ToLower());
			settings.SetSetting("/Settings/HDPVR/ScalerSDiRes", this.comboBoxSDiRes.Text.ToLower());

			settings.SetSetting("/Settings/HDPVR/Scaler1080pFPS", this.comboBox1080pFPS.Text.ToLower());
			settings.SetSetting("/Settings/HDPVR/Scaler1080iFPS", this.comboBox1080iFPS.Text.ToLower());
			settings.SetSetting("/Settings/HDPVR/Scaler720pFPS", this.comboBox720pFPS.Text.ToLower());
			settings.SetSetting("/Settings/HDPVR/ScalerSDpFPS", this.comboBoxSDpFPS.Text.ToLower());
			settings.SetSetting("/Settings/HDPVR/ScalerSDiFPS", this.comboBoxSDiFPS.Text.ToLower());

			// Each set of radio buttons sits in its own panel, so at most one branch runs. If no
			// button in a set is checked, that key is left as it was.
			if (radioButtonProfileDefault.Checked)
			{
				settings.SetSetting("/Settings/HDPVR/VideoEncoderProfile", "default");
			}
			else if (radioButtonProfileHigh.Checked)
			{
				settings.SetSetting("/Settings/HDPVR/VideoEncoderProfile", "high");
			}
			else if (radioButtonProfileMain.Checked)
			{
				settings.SetSetting("/Settings/HDPVR/VideoEncoderProfile", "main");
			}
			else if (radioButtonProfileBase.Checked)
			{
				settings.SetSetting("/Settings/HDPVR/VideoEncoderProfile", "base");
			}
			
			// Levels are written without a trailing ".0", for example "4" rather than "4.0". This
			// matches the normalised form that Load compares against.
			if (radioButtonLevel2.Checked)
			{
				settings.SetSetting("/Settings/HDPVR/VideoEncoderLevel", "2");
			}
			else if (radioButtonLevel21.Checked)
			{
				settings.SetSetting("/Settings/HDPVR/VideoEncoderLevel", "2.1");
			}
			else if (radioButtonLevel22.Checked)
			{
				settings.SetSetting("/Settings/HDPVR/VideoEncoderLevel", "2.2");
			}
			else if (radioButtonLevel3.Checked)
			{
				settings.SetSetting("/Settings/HDPVR/VideoEncoderLevel", "3");
			}
			else if (radioButtonLevel31.Checked)
			{
				settings.SetSetting("/Settings/HDPVR/VideoEncoderLevel", "3.1");
			}
			else if (radioButtonLevel32.Checked)
			{
				settings.SetSetting("/Settings/HDPVR/VideoEncoderLevel", "3.2");
			}
			else if (radioButtonLevel4.Checked)
			{
				settings.SetSetting("/Settings/HDPVR/VideoEncoderLevel", "4");
			}
			else if (radioButtonLevel41.Checked)
			{
				settings.SetSetting("/Settings/HDPVR/VideoEncoderLevel", "4.1");
			}
			else if (radioButtonLevel42.Checked)
			{
				settings.SetSetting("/Settings/HDPVR/VideoEncoderLevel", "4.2");
			}
			
			if (radioButtonLatencyHigh.Checked)
			{
				settings.SetSetting("/Settings/HDPVR/VideoEncoderLatency", "high");
			}
			else if (radioButtonLatencyMedium.Checked)
			{
				settings.SetSetting("/Settings/HDPVR/VideoEncoderLatency", "medium");
			}
			else if (radioButtonLatencyLow.Checked)
			{
				settings.SetSetting("/Settings/HDPVR/VideoEncoderLatency", "low");
			}

			settings.SetSetting("/Settings/HDPVR/VideoAutoAspectRatio", this.checkBoxAutoAspectRatio.Checked);
				
			// Writes "4x3" or "16x9" explicitly, so the next Load finds a known value instead of
			// relying on its fallback.
			if (this.radioButtonSDi4x3.Checked)
			{
				settings.SetSetting("/Settings/HDPVR/VideoDefaultAspectRatioSDi", "4x3");
			}
			else
			{
				settings.SetSetting("/Settings/HDPVR/VideoDefaultAspectRatioSDi", "16x9");
			}
			if (this.radioButtonSDp4x3.Checked)
			{
				settings.SetSetting("/Settings/HDPVR/VideoDefaultAspectRatioSDp", "4x3");
			}
			else
			{
				settings.SetSetting("/Settings/HDPVR/VideoDefaultAspectRatioSDp", "16x9");
			}

			// The result is set to OK only after every setting has been written.
			Close();
			this.DialogResult = DialogResult.OK;
		}

		/// <summary>
		/// Releases the designer's component container, if one was created, before the base form
		/// cleanup.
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
		/// Builds the control tree, sets the layout and the default selections (High profile, level
		/// 4, Low latency, SDi 4:3, SDp 16:9), and wires the Load and button Click handlers.
		/// Putting each set of radio buttons in its own panel is what makes them mutually
		/// exclusive, independent of the other sets.
		/// </summary>
		private void InitializeComponent()
		{
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.label12 = new System.Windows.Forms.Label();
			this.label11 = new System.Windows.Forms.Label();
			this.label10 = new System.Windows.Forms.Label();
			this.label9 = new System.Windows.Forms.Label();
			this.comboBoxSDiFPS = new System.Windows.Forms.ComboBox();
			this.comboBoxSDpFPS = new System.Windows.Forms.ComboBox();
			this.comboBox720pFPS = new System.Windows.Forms.ComboBox();
			this.comboBox1080iFPS = new System.Windows.Forms.ComboBox();
			this.comboBox1080pFPS = new System.Windows.Forms.ComboBox();
			this.label8 = new System.Windows.Forms.Label();
			this.comboBoxSDiRes = new System.Windows.Forms.ComboBox();
			this.label7 = new System.Windows.Forms.Label();
			this.comboBoxSDpRes = new System.Windows.Forms.ComboBox();
			this.label6 = new System.Windows.Forms.Label();
			this.comboBox720pRes = new System.Windows.Forms.ComboBox();
			this.label5 = new System.Windows.Forms.Label();
			this.comboBox1080iRes = new System.Windows.Forms.ComboBox();
			this.label4 = new System.Windows.Forms.Label();
			this.comboBox1080pRes = new System.Windows.Forms.ComboBox();
			this.label3 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.checkBoxEnableScaler = new System.Windows.Forms.CheckBox();
			this.groupBoxAspectRatio = new System.Windows.Forms.GroupBox();
			this.panel4 = new System.Windows.Forms.Panel();
			this.radioButtonSDp16x9 = new System.Windows.Forms.RadioButton();
			this.radioButtonSDp4x3 = new System.Windows.Forms.RadioButton();
			this.panel5 = new System.Windows.Forms.Panel();
			this.radioButtonSDi16x9 = new System.Windows.Forms.RadioButton();
			this.radioButtonSDi4x3 = new System.Windows.Forms.RadioButton();
			this.label13 = new System.Windows.Forms.Label();
			this.label14 = new System.Windows.Forms.Label();
			this.label15 = new System.Windows.Forms.Label();
			this.checkBoxAutoAspectRatio = new System.Windows.Forms.CheckBox();
			this.groupBoxVideoEncoder = new System.Windows.Forms.GroupBox();
			this.panel3 = new System.Windows.Forms.Panel();
			this.radioButtonLevel42 = new System.Windows.Forms.RadioButton();
			this.radioButtonLevel41 = new System.Windows.Forms.RadioButton();
			this.radioButtonLevel4 = new System.Windows.Forms.RadioButton();
			this.radioButtonLevel32 = new System.Windows.Forms.RadioButton();
			this.radioButtonLevel31 = new System.Windows.Forms.RadioButton();
			this.radioButtonLevel2 = new System.Windows.Forms.RadioButton();
			this.radioButtonLevel21 = new System.Windows.Forms.RadioButton();
			this.radioButtonLevel22 = new System.Windows.Forms.RadioButton();
			this.radioButtonLevel3 = new System.Windows.Forms.RadioButton();
			this.panel2 = new System.Windows.Forms.Panel();
			this.radioButtonProfileBase = new System.Windows.Forms.RadioButton();
			this.radioButtonProfileMain = new System.Windows.Forms.RadioButton();
			this.radioButtonProfileHigh = new System.Windows.Forms.RadioButton();
			this.radioButtonProfileDefault = new System.Windows.Forms.RadioButton();
			this.panel1 = new System.Windows.Forms.Panel();
			this.radioButtonLatencyMedium = new System.Windows.Forms.RadioButton();
			this.radioButtonLatencyHigh = new System.Windows.Forms.RadioButton();
			this.radioButtonLatencyLow = new System.Windows.Forms.RadioButton();
			this.label16 = new System.Windows.Forms.Label();
			this.label17 = new System.Windows.Forms.Label();
			this.label18 = new System.Windows.Forms.Label();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.buttonOK = new System.Windows.Forms.Button();
			this.groupBox1.SuspendLayout();
			this.groupBoxAspectRatio.SuspendLayout();
			this.panel4.SuspendLayout();
			this.panel5.SuspendLayout();
			this.groupBoxVideoEncoder.SuspendLayout();
			this.panel3.SuspendLayout();
			this.panel2.SuspendLayout();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.label12);
			this.groupBox1.Controls.Add(this.label11);
			this.groupBox1.Controls.Add(this.label10);
			this.groupBox1.Controls.Add(this.label9);
			this.groupBox1.Controls.Add(this.comboBoxSDiFPS);
			this.groupBox1.Controls.Add(this.comboBoxSDpFPS);
			this.groupBox1.Controls.Add(this.comboBox720pFPS);
			this.groupBox1.Controls.Add(this.comboBox1080iFPS);
			this.groupBox1.Controls.Add(this.comboBox1080pFPS);
			this.groupBox1.Controls.Add(this.label8);
			this.groupBox1.Controls.Add(this.comboBoxSDiRes);
			this.groupBox1.Controls.Add(this.label7);
			this.groupBox1.Controls.Add(this.comboBoxSDpRes);
			this.groupBox1.Controls.Add(this.label6);
			this.groupBox1.Controls.Add(this.comboBox720pRes);
			this.groupBox1.Controls.Add(this.label5);
			this.groupBox1.Controls.Add(this.comboBox1080iRes);
			this.groupBox1.Controls.Add(this.label4);
			this.groupBox1.Controls.Add(this.comboBox1080pRes);
			this.groupBox1.Controls.Add(this.label3);
			this.groupBox1.Controls.Add(this.label2);
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Controls.Add(this.checkBoxEnableScaler);
			this.groupBox1.ForeColor = System.Drawing.SystemColors.ControlText;
			this.groupBox1.Location = new System.Drawing.Point(12, 9);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(576, 219);
			this.groupBox1.TabIndex = 2;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Video Scaler";
			// 
			// label12
			// 
			this.label12.AutoSize = true;
			this.label12.Location = new System.Drawing.Point(327, 133);
			this.label12.Name = "label12";
			this.label12.Size = new System.Drawing.Size(211, 13);
			this.label12.TabIndex = 22;
			this.label12.Text = "Other frame rate conversions not supported";
			// 
			// label11
			// 
			this.label11.AutoSize = true;
			this.label11.Location = new System.Drawing.Point(327, 106);
			this.label11.Name = "label11";
			this.label11.Size = new System.Drawing.Size(161, 13);
			this.label11.TabIndex = 21;
			this.label11.Text = "50fps can be converted to 25fps";
			// 
			// label10
			// 
			this.label10.AutoSize = true;
			this.label10.Location = new System.Drawing.Point(327, 79);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(195, 13);
			this.label10.TabIndex = 20;
			this.label10.Text = "60/30fps can be converted to 30/15fps";
			// 
			// label9
			// 
			this.label9.AutoSize = true;
			this.label9.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.label9.Location = new System.Drawing.Point(327, 57);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(156, 13);
			this.label9.TabIndex = 19;
			this.label9.Text = "NOTE: Output Frame Rate";
			// 
			// comboBoxSDiFPS
			// 
			this.comboBoxSDiFPS.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxSDiFPS.FormattingEnabled = true;
			this.comboBoxSDiFPS.Items.AddRange(new object[] {
            "Source",
            "30",
            "25",
            "15"});
			this.comboBoxSDiFPS.Location = new System.Drawing.Point(222, 184);
			this.comboBoxSDiFPS.Name = "comboBoxSDiFPS";
			this.comboBoxSDiFPS.Size = new System.Drawing.Size(96, 21);
			this.comboBoxSDiFPS.TabIndex = 18;
			// 
			// comboBoxSDpFPS
			// 
			this.comboBoxSDpFPS.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxSDpFPS.FormattingEnabled = true;
			this.comboBoxSDpFPS.Items.AddRange(new object[] {
            "Source",
            "30",
            "25",
            "15"});
			this.comboBoxSDpFPS.Location = new System.Drawing.Point(222, 157);
			this.comboBoxSDpFPS.Name = "comboBoxSDpFPS";
			this.comboBoxSDpFPS.Size = new System.Drawing.Size(96, 21);
			this.comboBoxSDpFPS.TabIndex = 17;
			// 
			// comboBox720pFPS
			// 
			this.comboBox720pFPS.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBox720pFPS.FormattingEnabled = true;
			this.comboBox720pFPS.Items.AddRange(new object[] {
            "Source",
            "30",
            "25",
            "15"});
			this.comboBox720pFPS.Location = new System.Drawing.Point(222, 130);
			this.comboBox720pFPS.Name = "comboBox720pFPS";
			this.comboBox720pFPS.Size = new System.Drawing.Size(96, 21);
			this.comboBox720pFPS.TabIndex = 16;
			// 
			// comboBox1080iFPS
			// 
			this.comboBox1080iFPS.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBox1080iFPS.FormattingEnabled = true;
			this.comboBox1080iFPS.Items.AddRange(new object[] {
            "Source",
            "30",
            "25",
            "15"});
			this.comboBox1080iFPS.Location = new System.Drawing.Point(222, 103);
			this.comboBox1080iFPS.Name = "comboBox1080iFPS";
			this.comboBox1080iFPS.Size = new System.Drawing.Size(96, 21);
			this.comboBox1080iFPS.TabIndex = 15;
			// 
			// comboBox1080pFPS
			// 
			this.comboBox1080pFPS.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBox1080pFPS.FormattingEnabled = true;
			this.comboBox1080pFPS.Items.AddRange(new object[] {
            "Source",
            "30",
            "25",
            "15"});
			this.comboBox1080pFPS.Location = new System.Drawing.Point(222, 76);
			this.comboBox1080pFPS.Name = "comboBox1080pFPS";
			this.comboBox1080pFPS.Size = new System.Drawing.Size(96, 21);
			this.comboBox1080pFPS.TabIndex = 14;
			// 
			// label8
			// 
			this.label8.AutoSize = true;
			this.label8.Location = new System.Drawing.Point(219, 57);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(100, 13);
			this.label8.TabIndex = 13;
			this.label8.Text = "Output Frame Rate:";
			// 
			// comboBoxSDiRes
			// 
			this.comboBoxSDiRes.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxSDiRes.FormattingEnabled = true;
			this.comboBoxSDiRes.Items.AddRange(new object[] {
            "Source",
            "640x480",
            "640x360",
            "480x360",
            "480x270"});
			this.comboBoxSDiRes.Location = new System.Drawing.Point(114, 184);
			this.comboBoxSDiRes.Name = "comboBoxSDiRes";
			this.comboBoxSDiRes.Size = new System.Drawing.Size(96, 21);
			this.comboBoxSDiRes.TabIndex = 12;
			// 
			// label7
			// 
			this.label7.AutoSize = true;
			this.label7.Location = new System.Drawing.Point(16, 187);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(52, 13);
			this.label7.TabIndex = 11;
			this.label7.Text = "480i/576i";
			// 
			// comboBoxSDpRes
			// 
			this.comboBoxSDpRes.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxSDpRes.FormattingEnabled = true;
			this.comboBoxSDpRes.Items.AddRange(new object[] {
            "Source",
            "640x480",
            "640x360",
            "480x360",
            "480x270"});
			this.comboBoxSDpRes.Location = new System.Drawing.Point(114, 157);
			this.comboBoxSDpRes.Name = "comboBoxSDpRes";
			this.comboBoxSDpRes.Size = new System.Drawing.Size(96, 21);
			this.comboBoxSDpRes.TabIndex = 10;
			// 
			// label6
			// 
			this.label6.AutoSize = true;
			this.label6.Location = new System.Drawing.Point(16, 160);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(60, 13);
			this.label6.TabIndex = 9;
			this.label6.Text = "480p/576p";
			// 
			// comboBox720pRes
			// 
			this.comboBox720pRes.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBox720pRes.FormattingEnabled = true;
			this.comboBox720pRes.Items.AddRange(new object[] {
            "Source",
            "720x480",
            "640x360",
            "480x270"});
			this.comboBox720pRes.Location = new System.Drawing.Point(114, 130);
			this.comboBox720pRes.Name = "comboBox720pRes";
			this.comboBox720pRes.Size = new System.Drawing.Size(96, 21);
			this.comboBox720pRes.TabIndex = 8;
			// 
			// label5
			// 
			this.label5.AutoSize = true;
			this.label5.Location = new System.Drawing.Point(16, 133);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(31, 13);
			this.label5.TabIndex = 7;
			this.label5.Text = "720p";
			// 
			// comboBox1080iRes
			// 
			this.comboBox1080iRes.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBox1080iRes.FormattingEnabled = true;
			this.comboBox1080iRes.Items.AddRange(new object[] {
            "Source",
            "960x540",
            "720x480",
            "640x360",
            "480x270"});
			this.comboBox1080iRes.Location = new System.Drawing.Point(114, 103);
			this.comboBox1080iRes.Name = "comboBox1080iRes";
			this.comboBox1080iRes.Size = new System.Drawing.Size(96, 21);
			this.comboBox1080iRes.TabIndex = 6;
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(16, 106);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(33, 13);
			this.label4.TabIndex = 5;
			this.label4.Text = "1080i";
			// 
			// comboBox1080pRes
			// 
			this.comboBox1080pRes.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBox1080pRes.FormattingEnabled = true;
			this.comboBox1080pRes.Items.AddRange(new object[] {
            "Source",
            "1280x720",
            "960x540",
            "720x480",
            "640x360",
            "480x270"});
			this.comboBox1080pRes.Location = new System.Drawing.Point(114, 76);
			this.comboBox1080pRes.Name = "comboBox1080pRes";
			this.comboBox1080pRes.Size = new System.Drawing.Size(96, 21);
			this.comboBox1080pRes.TabIndex = 4;
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(16, 79);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(37, 13);
			this.label3.TabIndex = 3;
			this.label3.Text = "1080p";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(111, 57);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(95, 13);
			this.label2.TabIndex = 2;
			this.label2.Text = "Output Resolution:";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(16, 57);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(74, 13);
			this.label1.TabIndex = 1;
			this.label1.Text = "Input Content:";
			// 
			// checkBoxEnableScaler
			// 
			this.checkBoxEnableScaler.AutoSize = true;
			this.checkBoxEnableScaler.Location = new System.Drawing.Point(17, 25);
			this.checkBoxEnableScaler.Name = "checkBoxEnableScaler";
			this.checkBoxEnableScaler.Size = new System.Drawing.Size(171, 17);
			this.checkBoxEnableScaler.TabIndex = 0;
			this.checkBoxEnableScaler.Text = "Enable Hardware Video Scaler";
			this.checkBoxEnableScaler.UseVisualStyleBackColor = true;
			// 
			// groupBoxAspectRatio
			// 
			this.groupBoxAspectRatio.Controls.Add(this.panel4);
			this.groupBoxAspectRatio.Controls.Add(this.panel5);
			this.groupBoxAspectRatio.Controls.Add(this.label13);
			this.groupBoxAspectRatio.Controls.Add(this.label14);
			this.groupBoxAspectRatio.Controls.Add(this.label15);
			this.groupBoxAspectRatio.Controls.Add(this.checkBoxAutoAspectRatio);
			this.groupBoxAspectRatio.ForeColor = System.Drawing.SystemColors.ControlText;
			this.groupBoxAspectRatio.Location = new System.Drawing.Point(12, 232);
			this.groupBoxAspectRatio.Name = "groupBoxAspectRatio";
			this.groupBoxAspectRatio.Size = new System.Drawing.Size(576, 80);
			this.groupBoxAspectRatio.TabIndex = 5;
			this.groupBoxAspectRatio.TabStop = false;
			this.groupBoxAspectRatio.Text = "Standard Definition Aspect Ratio";
			// 
			// panel4
			// 
			this.panel4.Controls.Add(this.radioButtonSDp16x9);
			this.panel4.Controls.Add(this.radioButtonSDp4x3);
			this.panel4.Location = new System.Drawing.Point(292, 48);
			this.panel4.Name = "panel4";
			this.panel4.Size = new System.Drawing.Size(112, 28);
			this.panel4.TabIndex = 8;
			// 
			// radioButtonSDp16x9
			// 
			this.radioButtonSDp16x9.AutoSize = true;
			this.radioButtonSDp16x9.Checked = true;
			this.radioButtonSDp16x9.Location = new System.Drawing.Point(57, -1);
			this.radioButtonSDp16x9.Name = "radioButtonSDp16x9";
			this.radioButtonSDp16x9.Size = new System.Drawing.Size(46, 17);
			this.radioButtonSDp16x9.TabIndex = 6;
			this.radioButtonSDp16x9.TabStop = true;
			this.radioButtonSDp16x9.Text = "16:9";
			this.radioButtonSDp16x9.UseVisualStyleBackColor = true;
			// 
			// radioButtonSDp4x3
			// 
			this.radioButtonSDp4x3.AutoSize = true;
			this.radioButtonSDp4x3.Location = new System.Drawing.Point(6, -1);
			this.radioButtonSDp4x3.Name = "radioButtonSDp4x3";
			this.radioButtonSDp4x3.Size = new System.Drawing.Size(40, 17);
			this.radioButtonSDp4x3.TabIndex = 4;
			this.radioButtonSDp4x3.Text = "4:3";
			this.radioButtonSDp4x3.UseVisualStyleBackColor = true;
			// 
			// panel5
			// 
			this.panel5.Controls.Add(this.radioButtonSDi16x9);
			this.panel5.Controls.Add(this.radioButtonSDi4x3);
			this.panel5.Location = new System.Drawing.Point(292, 12);
			this.panel5.Name = "panel5";
			this.panel5.Size = new System.Drawing.Size(112, 28);
			this.panel5.TabIndex = 7;
			// 
			// radioButtonSDi16x9
			// 
			this.radioButtonSDi16x9.AutoSize = true;
			this.radioButtonSDi16x9.Location = new System.Drawing.Point(57, 12);
			this.radioButtonSDi16x9.Name = "radioButtonSDi16x9";
			this.radioButtonSDi16x9.Size = new System.Drawing.Size(46, 17);
			this.radioButtonSDi16x9.TabIndex = 6;
			this.radioButtonSDi16x9.Text = "16:9";
			this.radioButtonSDi16x9.UseVisualStyleBackColor = true;
			// 
			// radioButtonSDi4x3
			// 
			this.radioButtonSDi4x3.AutoSize = true;
			this.radioButtonSDi4x3.Checked = true;
			this.radioButtonSDi4x3.Location = new System.Drawing.Point(6, 12);
			this.radioButtonSDi4x3.Name = "radioButtonSDi4x3";
			this.radioButtonSDi4x3.Size = new System.Drawing.Size(40, 17);
			this.radioButtonSDi4x3.TabIndex = 4;
			this.radioButtonSDi4x3.TabStop = true;
			this.radioButtonSDi4x3.Text = "4:3";
			this.radioButtonSDi4x3.UseVisualStyleBackColor = true;
			// 
			// label13
			// 
			this.label13.AutoSize = true;
			this.label13.Location = new System.Drawing.Point(223, 49);
			this.label13.Name = "label13";
			this.label13.Size = new System.Drawing.Size(63, 13);
			this.label13.TabIndex = 3;
			this.label13.Text = "480p/576p:";
			// 
			// label14
			// 
			this.label14.AutoSize = true;
			this.label14.Location = new System.Drawing.Point(223, 27);
			this.label14.Name = "label14";
			this.label14.Size = new System.Drawing.Size(55, 13);
			this.label14.TabIndex = 2;
			this.label14.Text = "480i/576i:";
			// 
			// label15
			// 
			this.label15.AutoSize = true;
			this.label15.Location = new System.Drawing.Point(174, 27);
			this.label15.Name = "label15";
			this.label15.Size = new System.Drawing.Size(49, 13);
			this.label15.TabIndex = 1;
			this.label15.Text = "Defaults:";
			// 
			// checkBoxAutoAspectRatio
			// 
			this.checkBoxAutoAspectRatio.AutoSize = true;
			this.checkBoxAutoAspectRatio.Location = new System.Drawing.Point(17, 26);
			this.checkBoxAutoAspectRatio.Name = "checkBoxAutoAspectRatio";
			this.checkBoxAutoAspectRatio.Size = new System.Drawing.Size(112, 17);
			this.checkBoxAutoAspectRatio.TabIndex = 0;
			this.checkBoxAutoAspectRatio.Text = "Auto Aspect Ratio";
			this.checkBoxAutoAspectRatio.UseVisualStyleBackColor = true;
			// 
			// groupBoxVideoEncoder
			// 
			this.groupBoxVideoEncoder.Controls.Add(this.panel3);
			this.groupBoxVideoEncoder.Controls.Add(this.panel2);
			this.groupBoxVideoEncoder.Controls.Add(this.panel1);
			this.groupBoxVideoEncoder.Controls.Add(this.label16);
			this.groupBoxVideoEncoder.Controls.Add(this.label17);
			this.groupBoxVideoEncoder.Controls.Add(this.label18);
			this.groupBoxVideoEncoder.ForeColor = System.Drawing.SystemColors.ControlText;
			this.groupBoxVideoEncoder.Location = new System.Drawing.Point(12, 316);
			this.groupBoxVideoEncoder.Name = "groupBoxVideoEncoder";
			this.groupBoxVideoEncoder.Size = new System.Drawing.Size(576, 126);
			this.groupBoxVideoEncoder.TabIndex = 4;
			this.groupBoxVideoEncoder.TabStop = false;
			this.groupBoxVideoEncoder.Text = "Video Encoder";
			// 
			// panel3
			// 
			this.panel3.Controls.Add(this.radioButtonLevel42);
			this.panel3.Controls.Add(this.radioButtonLevel41);
			this.panel3.Controls.Add(this.radioButtonLevel4);
			this.panel3.Controls.Add(this.radioButtonLevel32);
			this.panel3.Controls.Add(this.radioButtonLevel31);
			this.panel3.Controls.Add(this.radioButtonLevel2);
			this.panel3.Controls.Add(this.radioButtonLevel21);
			this.panel3.Controls.Add(this.radioButtonLevel22);
			this.panel3.Controls.Add(this.radioButtonLevel3);
			this.panel3.Location = new System.Drawing.Point(89, 53);
			this.panel3.Name = "panel3";
			this.panel3.Size = new System.Drawing.Size(481, 28);
			this.panel3.TabIndex = 12;
			// 
			// radioButtonLevel42
			// 
			this.radioButtonLevel42.AutoSize = true;
			this.radioButtonLevel42.Location = new System.Drawing.Point(435, 5);
			this.radioButtonLevel42.Name = "radioButtonLevel42";
			this.radioButtonLevel42.Size = new System.Drawing.Size(40, 17);
			this.radioButtonLevel42.TabIndex = 13;
			this.radioButtonLevel42.Text = "4.2";
			this.radioButtonLevel42.UseVisualStyleBackColor = true;
			// 
			// radioButtonLevel41
			// 
			this.radioButtonLevel41.AutoSize = true;
			this.radioButtonLevel41.Location = new System.Drawing.Point(378, 5);
			this.radioButtonLevel41.Name = "radioButtonLevel41";
			this.radioButtonLevel41.Size = new System.Drawing.Size(40, 17);
			this.radioButtonLevel41.TabIndex = 12;
			this.radioButtonLevel41.Text = "4.1";
			this.radioButtonLevel41.UseVisualStyleBackColor = true;
			// 
			// radioButtonLevel4
			// 
			this.radioButtonLevel4.AutoSize = true;
			this.radioButtonLevel4.Checked = true;
			this.radioButtonLevel4.Location = new System.Drawing.Point(330, 5);
			this.radioButtonLevel4.Name = "radioButtonLevel4";
			this.radioButtonLevel4.Size = new System.Drawing.Size(31, 17);
			this.radioButtonLevel4.TabIndex = 11;
			this.radioButtonLevel4.TabStop = true;
			this.radioButtonLevel4.Text = "4";
			this.radioButtonLevel4.UseVisualStyleBackColor = true;
			// 
			// radioButtonLevel32
			// 
			this.radioButtonLevel32.AutoSize = true;
			this.radioButtonLevel32.Location = new System.Drawing.Point(273, 5);
			this.radioButtonLevel32.Name = "radioButtonLevel32";
			this.radioButtonLevel32.Size = new System.Drawing.Size(40, 17);
			this.radioButtonLevel32.TabIndex = 10;
			this.radioButtonLevel32.Text = "3.2";
			this.radioButtonLevel32.UseVisualStyleBackColor = true;
			// 
			// radioButtonLevel31
			// 
			this.radioButtonLevel31.AutoSize = true;
			this.radioButtonLevel31.Location = new System.Drawing.Point(216, 5);
			this.radioButtonLevel31.Name = "radioButtonLevel31";
			this.radioButtonLevel31.Size = new System.Drawing.Size(40, 17);
			this.radioButtonLevel31.TabIndex = 9;
			this.radioButtonLevel31.Text = "3.1";
			this.radioButtonLevel31.UseVisualStyleBackColor = true;
			// 
			// radioButtonLevel2
			// 
			this.radioButtonLevel2.AutoSize = true;
			this.radioButtonLevel2.Location = new System.Drawing.Point(6, 5);
			this.radioButtonLevel2.Name = "radioButtonLevel2";
			this.radioButtonLevel2.Size = new System.Drawing.Size(31, 17);
			this.radioButtonLevel2.TabIndex = 5;
			this.radioButtonLevel2.Text = "2";
			this.radioButtonLevel2.UseVisualStyleBackColor = true;
			// 
			// radioButtonLevel21
			// 
			this.radioButtonLevel21.AutoSize = true;
			this.radioButtonLevel21.Location = new System.Drawing.Point(54, 5);
			this.radioButtonLevel21.Name = "radioButtonLevel21";
			this.radioButtonLevel21.Size = new System.Drawing.Size(40, 17);
			this.radioButtonLevel21.TabIndex = 6;
			this.radioButtonLevel21.Text = "2.1";
			this.radioButtonLevel21.UseVisualStyleBackColor = true;
			// 
			// radioButtonLevel22
			// 
			this.radioButtonLevel22.AutoSize = true;
			this.radioButtonLevel22.Location = new System.Drawing.Point(111, 5);
			this.radioButtonLevel22.Name = "radioButtonLevel22";
			this.radioButtonLevel22.Size = new System.Drawing.Size(40, 17);
			this.radioButtonLevel22.TabIndex = 7;
			this.radioButtonLevel22.Text = "2.2";
			this.radioButtonLevel22.UseVisualStyleBackColor = true;
			// 
			// radioButtonLevel3
			// 
			this.radioButtonLevel3.AutoSize = true;
			this.radioButtonLevel3.Location = new System.Drawing.Point(168, 5);
			this.radioButtonLevel3.Name = "radioButtonLevel3";
			this.radioButtonLevel3.Size = new System.Drawing.Size(31, 17);
			this.radioButtonLevel3.TabIndex = 8;
			this.radioButtonLevel3.Text = "3";
			this.radioButtonLevel3.UseVisualStyleBackColor = true;
			// 
			// panel2
			// 
			this.panel2.Controls.Add(this.radioButtonProfileBase);
			this.panel2.Controls.Add(this.radioButtonProfileMain);
			this.panel2.Controls.Add(this.radioButtonProfileHigh);
			this.panel2.Controls.Add(this.radioButtonProfileDefault);
			this.panel2.Location = new System.Drawing.Point(89, 27);
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(321, 28);
			this.panel2.TabIndex = 11;
			// 
			// radioButtonProfileBase
			// 
			this.radioButtonProfileBase.AutoSize = true;
			this.radioButtonProfileBase.Location = new System.Drawing.Point(6, 3);
			this.radioButtonProfileBase.Name = "radioButtonProfileBase";
			this.radioButtonProfileBase.Size = new System.Drawing.Size(49, 17);
			this.radioButtonProfileBase.TabIndex = 1;
			this.radioButtonProfileBase.Text = "Base";
			this.radioButtonProfileBase.UseVisualStyleBackColor = true;
			// 
			// radioButtonProfileMain
			// 
			this.radioButtonProfileMain.AutoSize = true;
			this.radioButtonProfileMain.Location = new System.Drawing.Point(88, 3);
			this.radioButtonProfileMain.Name = "radioButtonProfileMain";
			this.radioButtonProfileMain.Size = new System.Drawing.Size(48, 17);
			this.radioButtonProfileMain.TabIndex = 2;
			this.radioButtonProfileMain.Text = "Main";
			this.radioButtonProfileMain.UseVisualStyleBackColor = true;
			// 
			// radioButtonProfileHigh
			// 
			this.radioButtonProfileHigh.AutoSize = true;
			this.radioButtonProfileHigh.Checked = true;
			this.radioButtonProfileHigh.Location = new System.Drawing.Point(169, 3);
			this.radioButtonProfileHigh.Name = "radioButtonProfileHigh";
			this.radioButtonProfileHigh.Size = new System.Drawing.Size(47, 17);
			this.radioButtonProfileHigh.TabIndex = 3;
			this.radioButtonProfileHigh.TabStop = true;
			this.radioButtonProfileHigh.Text = "High";
			this.radioButtonProfileHigh.UseVisualStyleBackColor = true;
			// 
			// radioButtonProfileDefault
			// 
			this.radioButtonProfileDefault.AutoSize = true;
			this.radioButtonProfileDefault.Location = new System.Drawing.Point(249, 3);
			this.radioButtonProfileDefault.Name = "radioButtonProfileDefault";
			this.radioButtonProfileDefault.Size = new System.Drawing.Size(59, 17);
			this.radioButtonProfileDefault.TabIndex = 4;
			this.radioButtonProfileDefault.Text = "Default";
			this.radioButtonProfileDefault.UseVisualStyleBackColor = true;
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.radioButtonLatencyMedium);
			this.panel1.Controls.Add(this.radioButtonLatencyHigh);
			this.panel1.Controls.Add(this.radioButtonLatencyLow);
			this.panel1.Location = new System.Drawing.Point(89, 83);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(321, 28);
			this.panel1.TabIndex = 10;
			// 
			// radioButtonLatencyMedium
			// 
			this.radioButtonLatencyMedium.AutoSize = true;
			this.radioButtonLatencyMedium.Location = new System.Drawing.Point(88, 3);
			this.radioButtonLatencyMedium.Name = "radioButtonLatencyMedium";
			this.radioButtonLatencyMedium.Size = new System.Drawing.Size(62, 17);
			this.radioButtonLatencyMedium.TabIndex = 8;
			this.radioButtonLatencyMedium.Text = "Medium";
			this.radioButtonLatencyMedium.UseVisualStyleBackColor = true;
			// 
			// radioButtonLatencyHigh
			// 
			this.radioButtonLatencyHigh.AutoSize = true;
			this.radioButtonLatencyHigh.Location = new System.Drawing.Point(169, 3);
			this.radioButtonLatencyHigh.Name = "radioButtonLatencyHigh";
			this.radioButtonLatencyHigh.Size = new System.Drawing.Size(47, 17);
			this.radioButtonLatencyHigh.TabIndex = 9;
			this.radioButtonLatencyHigh.Text = "High";
			this.radioButtonLatencyHigh.UseVisualStyleBackColor = true;
			// 
			// radioButtonLatencyLow
			// 
			this.radioButtonLatencyLow.AutoSize = true;
			this.radioButtonLatencyLow.Checked = true;
			this.radioButtonLatencyLow.Location = new System.Drawing.Point(6, 3);
			this.radioButtonLatencyLow.Name = "radioButtonLatencyLow";
			this.radioButtonLatencyLow.Size = new System.Drawing.Size(45, 17);
			this.radioButtonLatencyLow.TabIndex = 7;
			this.radioButtonLatencyLow.TabStop = true;
			this.radioButtonLatencyLow.Text = "Low";
			this.radioButtonLatencyLow.UseVisualStyleBackColor = true;
			// 
			// label16
			// 
			this.label16.AutoSize = true;
			this.label16.Location = new System.Drawing.Point(16, 88);
			this.label16.Name = "label16";
			this.label16.Size = new System.Drawing.Size(48, 13);
			this.label16.TabIndex = 6;
			this.label16.Text = "Latency:";
			// 
			// label17
			// 
			this.label17.AutoSize = true;
			this.label17.Location = new System.Drawing.Point(16, 60);
			this.label17.Name = "label17";
			this.label17.Size = new System.Drawing.Size(36, 13);
			this.label17.TabIndex = 5;
			this.label17.Text = "Level:";
			// 
			// label18
			// 
			this.label18.AutoSize = true;
			this.label18.Location = new System.Drawing.Point(16, 32);
			this.label18.Name = "label18";
			this.label18.Size = new System.Drawing.Size(39, 13);
			this.label18.TabIndex = 0;
			this.label18.Text = "Profile:";
			// 
			// buttonCancel
			// 
			this.buttonCancel.Location = new System.Drawing.Point(305, 450);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(75, 23);
			this.buttonCancel.TabIndex = 8;
			this.buttonCancel.Text = "Cancel";
			this.buttonCancel.UseVisualStyleBackColor = true;
			this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
			// 
			// buttonOK
			// 
			this.buttonOK.Location = new System.Drawing.Point(224, 450);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size(75, 23);
			this.buttonOK.TabIndex = 7;
			this.buttonOK.Text = "OK";
			this.buttonOK.UseVisualStyleBackColor = true;
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
			// 
			// HDPVRAdvancedSettingsForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(601, 480);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.groupBoxAspectRatio);
			this.Controls.Add(this.groupBoxVideoEncoder);
			this.Controls.Add(this.groupBox1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "HDPVRAdvancedSettingsForm";
			this.Text = "HD-PVR2 Advanced Settings";
			this.Load += new System.EventHandler(this.HDPVRAdvancedSettingsForm_Load);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.groupBoxAspectRatio.ResumeLayout(false);
			this.groupBoxAspectRatio.PerformLayout();
			this.panel4.ResumeLayout(false);
			this.panel4.PerformLayout();
			this.panel5.ResumeLayout(false);
			this.panel5.PerformLayout();
			this.groupBoxVideoEncoder.ResumeLayout(false);
			this.groupBoxVideoEncoder.PerformLayout();
			this.panel3.ResumeLayout(false);
			this.panel3.PerformLayout();
			this.panel2.ResumeLayout(false);
			this.panel2.PerformLayout();
			this.panel1.ResumeLayout(false);
			this.panel1.PerformLayout();
			this.ResumeLayout(false);

		}
	}
}
