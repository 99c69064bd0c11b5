/*
 * Dialog that adds one analog TV channel. Load fills the country list from a name-to-code table,
 * preselects the country from settings, and picks cable or antenna tuning from that country; the
 * source list's change handler enables the fixed-channel spinner only for "Fixed-Channel". OK
 * reads the controls into an XML tuning locator and wraps it in a ChannelMapping for the
 * recorder's capture source. It then saves a new Channel in the "Analog Channels" group, moving
 * its number past the highest existing one if that number is already taken.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using NorveRix;

namespace TalneNia
{
	public class AddAnalogChannelForm : Form
	{
        /// <summary>
        /// Supplies CaptureSourceOID, the key under which the new mapping is created and attached
        /// to the channel.
        /// </summary>
        private AnalogRecorder analogRecorder;
        private IContainer components;
        private BindingSource bindingSource1;
        private Button buttonCancel;
        private Button buttonOK;
        private Label label1;
        private NumericUpDown numericUpDownChannelNumber;
        private Label label2;
        private TextBox textBoxChannelName;
        private NumericUpDown numericUpDownFixedChannel;
        private Label label4;
        private RadioButton radioButtonCable;
        private RadioButton radioButtonAntenna;
        private Label label3;
        private ComboBox comboBoxCountry;
        private Label label5;
        private ComboBox comboBoxSource;
        private Label label6;
        /// <summary>
        /// Maps each display name to the numeric code written into the locator's country element.
        /// It is filled in Load, so OK relies on Load having run and on the country combo holding
        /// only these keys.
        /// </summary>
        private Dictionary<string, int> countryCodes = new Dictionary<string, int>();

        public AddAnalogChannelForm(AnalogRecorder analogRecorder)
		{
            this.analogRecorder = analogRecorder;
			InitializeComponent();
        }

        /// <summary>
        /// An empty name keeps the dialog open with focus on the name box; nothing is saved and
        /// DialogResult is not set.
        /// </summary>
        private void buttonOK_Click(object sender, EventArgs e)
        {
            if (textBoxChannelName.Text == "")
            {
                textBoxChannelName.Focus();
                return;
            }

            // largestMapping ends as one more than the highest existing number, or 0 when no
            // channels exist. For numbers 3, 7, 5 it becomes 4, then 8, and 5 leaves it at 8.
            int largestMapping = 0;
            List<int> mappings = new List<int> ();
            foreach (Channel ch in Channel.LoadAll())
            {
                mappings.Add(ch.Number);

                if (ch.Number >= largestMapping)
                {
                    largestMapping = ch.Number + 1;
                }
            }

            string input = "antenna";
            if (radioButtonCable.Checked)
                input = "cable";

            int num = Convert.ToInt32 (numericUpDownChannelNumber.Value);
            string name = textBoxChannelName.Text;
            string locator = "";

            locator += "<tuning>\r\n";
            locator += "  <type>Analog</type>\r\n";
            locator += "  <locator>\r\n";
            locator += "    <channel>" + num + "</channel>\r\n";
            // The combo is a drop-down list filled only from countryCodes keys, so its text is
            // always a key here.
            locator += "    <country>" + countryCodes[comboBoxCountry.Text] + "</country>\r\n";
            locator += "    <input>" + input + "</input>\r\n";
            locator += "    <source>" + comboBoxSource.Text + "</source>\r\n";
            // The fixed-channel value is written even when the spinner is disabled for other
            // sources.
            locator += "    <fixed>" + Convert.ToInt32 (numericUpDownFixedChannel.Value) + "</fixed>\r\n";
            locator += "  </locator>\r\n";
            locator += "</tuning>\r\n";

            // Built with the number as entered; the reassignment below changes only the Channel's
            // number.
            ChannelMapping cm = new ChannelMapping(analogRecorder.CaptureSourceOID, num, locator, 1);

            // if we have the channel number already, increment to the next available
            if (mappings.Contains(num))
            {
                // For example, entering 7 when channels 3, 5 and 7 exist saves the channel as 8.
                num = largestMapping;
            }

            Channel c = new Channel();
            c.Name = name;
            c.Number = num;
            c.SetChannelMapping (analogRecorder.CaptureSourceOID, cm);

            // add to analog channel group
            c.Groups.Add("Analog Channels");

            c.Save();

            // Setting DialogResult lets the caller of ShowDialog tell a saved channel from a
            // cancel.
            DialogResult = System.Windows.Forms.DialogResult.OK;
            this.Close();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.Close();
        }

        private void AddAnalogChannelForm_Load(object sender, EventArgs e)
        {
            // Selecting index 0 (Tuner) raises SelectedIndexChanged, which disables the
            // fixed-channel spinner until "Fixed-Channel" is chosen.
            comboBoxSource.SelectedIndex = 0;

            countryCodes["United States"] = 1;
            countryCodes["Canada"] = 2;
            countryCodes["South Africa"] = 27;
            countryCodes["Greece"] = 30;
            countryCodes["Netherlands"] = 31;
            countryCodes["Belgium"] = 32;
            countryCodes["France"] = 33;
            countryCodes["Spain"] = 34;
            countryCodes["Hungary"] = 36;
            countryCodes["Portugal"] = 351;
            countryCodes["Ireland"] = 353;
            countryCodes["Finland"] = 358;
            countryCodes["Italy"] = 39;
            countryCodes["Romania"] = 40;
            countryCodes["Switzerland"] = 41;
            countryCodes["Czech Republic"] = 420;
            countryCodes["Austria"] = 43;
            countryCodes["United Kingdom"] = 44;
            countryCodes["Denmark"] = 45;
            countryCodes["Sweden"] = 46;
            countryCodes["Norway"] = 47;
            countryCodes["Poland"] = 48;
            countryCodes["Germany"] = 49;
            countryCodes["Mexico"] = 52;
            countryCodes["Argentina"] = 54;
            countryCodes["Brazil"] = 55;
            countryCodes["Chile"] = 56;
            countryCodes["Australia"] = 61;
            countryCodes["Philippines"] = 63;
            countryCodes["New Zealand"] = 64;
            countryCodes["Singapore"] = 65;
            countryCodes["Thailand"] = 66;
            countryCodes["Russia"] = 7;
            countryCodes["Japan"] = 81;
            countryCodes["Korea"] = 82;
            countryCodes["Vietnam"] = 84;
            countryCodes["Hong Kong"] = 852;
            countryCodes["China"] = 86;
            countryCodes["Taiwan"] = 886;
            countryCodes["Turkey"] = 90;
            countryCodes["India"] = 91;
            countryCodes["Israel"] = 972;

            // Sorted is set before items are added, so the list shows alphabetically whatever
            // order the dictionary enumerates its keys.
            comboBoxCountry.Sorted = true;
            foreach (string country in countryCodes.Keys)
                comboBoxCountry.Items.Add(country);

            string settingsCountry = SettingsHelper.GetInstance().GetCountryName();

            // Falls back to the first sorted entry when the saved country name is not in the list.
            comboBoxCountry.SelectedIndex = 0;
            if (comboBoxCountry.Items.Contains(settingsCountry))
                comboBoxCountry.SelectedIndex = comboBoxCountry.FindString(settingsCountry);

            // Clears the designer default of Cable, so antenna applies unless the chosen country
            // matches below.
            radioButtonAntenna.Checked = true;
            radioButtonCable.Checked = false;

            string[] cableCountries = {
                    "USA",
                    "United States",
                    "Austria",
                    "Denmark",
                    "Finland",
                    "Germany",
                    "India",
                    "Netherlands",
                    "Belgium",
                    "Norway",
                    "Sweden",
                    "Switzerland",
                    "Taiwan"
                };

            // Each entry is compared with the displayed country name; a match switches tuning to
            // cable.
            foreach (string country in cableCountries)
            {
                if (country == comboBoxCountry.Text)
                {
                    radioButtonAntenna.Checked = false;
                    radioButtonCable.Checked = true;
                }
            }
        }

        private void radioButtonCable_CheckedChanged(object sender, EventArgs e)
        {

        }

        private void radioButtonAntenna_CheckedChanged(object sender, EventArgs e)
        {

        }

        private void comboBoxSource_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only the "Fixed-Channel" source uses the fixed channel number, so the spinner is
            // enabled just for it.
            if (comboBoxSource.Text == "Fixed-Channel")
            {
                numericUpDownFixedChannel.Enabled = true;
                return;
            }

            numericUpDownFixedChannel.Enabled = false;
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
        /// Designer layout: the channel number is limited to 1–9999 and the fixed channel to 1–350,
        /// and the Click, Load and source SelectedIndexChanged handlers are wired here.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(AddAnalogChannelForm));
            this.bindingSource1 = new BindingSource(this.components);
            this.buttonCancel = new Button();
            this.buttonOK = new Button();
            this.label1 = new Label();
            this.numericUpDownChannelNumber = new NumericUpDown();
            this.label2 = new Label();
            this.textBoxChannelName = new TextBox();
            this.numericUpDownFixedChannel = new NumericUpDown();
            this.label4 = new Label();
            this.radioButtonCable = new RadioButton();
            this.radioButtonAntenna = new RadioButton();
            this.label3 = new Label();
            this.comboBoxCountry = new ComboBox();
            this.label5 = new Label();
            this.comboBoxSource = new ComboBox();
            this.label6 = new Label();
            ((ISupportInitialize)(this.bindingSource1)).BeginInit();
            ((ISupportInitialize)(this.numericUpDownChannelNumber)).BeginInit();
            ((ISupportInitialize)(this.numericUpDownFixedChannel)).BeginInit();
            this.SuspendLayout();
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new Point(208, 175);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(75, 23);
            this.buttonCancel.TabIndex = 15;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new EventHandler(this.buttonCancel_Click);
            // 
            // buttonOK
            // 
            this.buttonOK.Location = new Point(127, 175);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new Size(75, 23);
            this.buttonOK.TabIndex = 14;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new EventHandler(this.buttonOK_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(10, 19);
            this.label1.Name = "label1";
            this.label1.Size = new Size(47, 13);
            this.label1.TabIndex = 16;
            this.label1.Text = "Number:";
            // 
            // numericUpDownChannelNumber
            // 
            this.numericUpDownChannelNumber.Location = new Point(85, 17);
            this.numericUpDownChannelNumber.Maximum = new decimal(new int[] { 9999, 0, 0, 0 });
            this.numericUpDownChannelNumber.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericUpDownChannelNumber.Name = "numericUpDownChannelNumber";
            this.numericUpDownChannelNumber.Size = new Size(63, 20);
            this.numericUpDownChannelNumber.TabIndex = 17;
            this.numericUpDownChannelNumber.Value = new decimal(new int[] { 1, 0, 0, 0 });
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(10, 44);
            this.label2.Name = "label2";
            this.label2.Size = new Size(38, 13);
            this.label2.TabIndex = 18;
            this.label2.Text = "Name:";
            // 
            // textBoxChannelName
            // 
            this.textBoxChannelName.Location = new Point(85, 41);
            this.textBoxChannelName.Name = "textBoxChannelName";
            this.textBoxChannelName.Size = new Size(263, 20);
            this.textBoxChannelName.TabIndex = 19;
            // 
            // numericUpDownFixedChannel
            // 
            this.numericUpDownFixedChannel.Location = new Point(299, 131);
            this.numericUpDownFixedChannel.Maximum = new decimal(new int[] { 350, 0, 0, 0 });
            this.numericUpDownFixedChannel.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericUpDownFixedChannel.Name = "numericUpDownFixedChannel";
            this.numericUpDownFixedChannel.Size = new Size(47, 20);
            this.numericUpDownFixedChannel.TabIndex = 28;
            this.numericUpDownFixedChannel.Value = new decimal(new int[] { 2, 0, 0, 0 });
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new Point(240, 133);
            this.label4.Name = "label4";
            this.label4.Size = new Size(53, 13);
            this.label4.TabIndex = 27;
            this.label4.Text = "Fixed CH:";
            // 
            // radioButtonCable
            // 
            this.radioButtonCable.AutoSize = true;
            this.radioButtonCable.Checked = true;
            this.radioButtonCable.Location = new Point(85, 131);
            this.radioButtonCable.Name = "radioButtonCable";
            this.radioButtonCable.Size = new Size(52, 17);
            this.radioButtonCable.TabIndex = 26;
            this.radioButtonCable.TabStop = true;
            this.radioButtonCable.Text = "Cable";
            this.radioButtonCable.UseVisualStyleBackColor = true;
            this.radioButtonCable.CheckedChanged += new EventHandler(this.radioButtonCable_CheckedChanged);
            // 
            // radioButtonAntenna
            // 
            this.radioButtonAntenna.AutoSize = true;
            this.radioButtonAntenna.Location = new Point(142, 131);
            this.radioButtonAntenna.Name = "radioButtonAntenna";
            this.radioButtonAntenna.Size = new Size(65, 17);
            this.radioButtonAntenna.TabIndex = 25;
            this.radioButtonAntenna.Text = "Antenna";
            this.radioButtonAntenna.UseVisualStyleBackColor = true;
            this.radioButtonAntenna.CheckedChanged += new EventHandler(this.radioButtonAntenna_CheckedChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(10, 133);
            this.label3.Name = "label3";
            this.label3.Size = new Size(43, 13);
            this.label3.TabIndex = 24;
            this.label3.Text = "Tuning:";
            // 
            // comboBoxCountry
            // 
            this.comboBoxCountry.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBoxCountry.FormattingEnabled = true;
            this.comboBoxCountry.Location = new Point(85, 105);
            this.comboBoxCountry.Name = "comboBoxCountry";
            this.comboBoxCountry.Size = new Size(261, 21);
            this.comboBoxCountry.TabIndex = 22;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new Point(10, 108);
            this.label5.Name = "label5";
            this.label5.Size = new Size(46, 13);
            this.label5.TabIndex = 23;
            this.label5.Text = "Country:";
            // 
            // comboBoxSource
            // 
            this.comboBoxSource.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBoxSource.FormattingEnabled = true;
            this.comboBoxSource.Items.AddRange(new object[] {
                "Tuner",
                "SVideo",
                "SVideo2",
                "Composite",
                "Composite2",
                "Fixed-Channel"});
            this.comboBoxSource.Location = new Point(85, 80);
            this.comboBoxSource.Name = "comboBoxSource";
            this.comboBoxSource.Size = new Size(263, 21);
            this.comboBoxSource.TabIndex = 20;
            this.comboBoxSource.SelectedIndexChanged += new EventHandler(this.comboBoxSource_SelectedIndexChanged);
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new Point(10, 83);
            this.label6.Name = "label6";
            this.label6.Size = new Size(71, 13);
            this.label6.TabIndex = 21;
            this.label6.Text = "Input Source:";
            // 
            // AddAnalogChannelForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(411, 201);
            this.Controls.Add(this.numericUpDownFixedChannel);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.radioButtonCable);
            this.Controls.Add(this.radioButtonAntenna);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.comboBoxCountry);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.comboBoxSource);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.textBoxChannelName);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.numericUpDownChannelNumber);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOK);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AddAnalogChannelForm";
            this.Text = "Add Channel";
            this.Load += new EventHandler(this.AddAnalogChannelForm_Load);
            ((ISupportInitialize)(this.bindingSource1)).EndInit();
            ((ISupportInitialize)(this.numericUpDownChannelNumber)).EndInit();
            ((ISupportInitialize)(this.numericUpDownFixedChannel)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
