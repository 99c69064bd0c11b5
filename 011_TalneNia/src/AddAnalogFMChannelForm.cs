/*
 * Dialog that stores an FM station as a channel. OK rejects an empty name, writes the frequency
 * into an FM tuning locator and maps it to the recorder's capture source. It then saves a new
 * Channel in the "FM Channels" group and closes with OK, while Cancel closes with Cancel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using NorveRix;

namespace TalneNia
{
	public class AddAnalogFMChannelForm : Form
	{
        private AnalogRecorder analogRecorder;
        private IContainer components;
        private BindingSource bindingSource1;
        private Button buttonCancel;
        private Button buttonOK;
        private Label label1;
        private NumericUpDown numericUpDownChannelNumber;
        private Label label2;
        private TextBox textBoxChannelName;
        private Label label3;
        private NumericUpDown numericUpDownFrequency;
        private Dictionary<string, int> countryCodes = new Dictionary<string, int>();

        public AddAnalogFMChannelForm(AnalogRecorder analogRecorder)
		{
            this.analogRecorder = analogRecorder;
			InitializeComponent();
        }

        /// <summary>
        /// As in the analog form, an empty name only refocuses the name box and leaves the dialog
        /// open.
        /// </summary>
        private void buttonOK_Click(object sender, EventArgs e)
        {
            if (textBoxChannelName.Text == "")
            {
                textBoxChannelName.Focus();
                return;
            }

            int largestMapping = 0;
            foreach (Channel ch in Channel.LoadAll())
            {
                if (ch.Number >= largestMapping)
                {
                    largestMapping = ch.Number + 1;
                }
            }

            // The spinner number goes unchanged into both the mapping and the channel.
            int num = Convert.ToInt32(numericUpDownChannelNumber.Value);
            string name = textBoxChannelName.Text;
            string locator = "";

            locator += "<tuning>\r\n";
            locator += "  <type>FM</type>\r\n";
            locator += "  <locator>\r\n";
            // The spinner holds MHz (87 to 109, two decimals); multiplying by 1000000 stores
            // hertz, so 90.1 becomes 90100000.
            locator += "    <frequency>" + Convert.ToDouble(numericUpDownFrequency.Value) * 1000000.0 + "</frequency>\r\n";
            locator += "  </locator>\r\n";
            locator += "</tuning>\r\n";

            ChannelMapping cm = new ChannelMapping(analogRecorder.CaptureSourceOID, num, locator, 2);

            Channel c = new Channel();
            c.Name = name;
            c.Number = num;
            c.SetChannelMapping(analogRecorder.CaptureSourceOID, cm);

            // add to FM channel group
            c.Groups.Add("FM Channels");

            c.Save();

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
        /// Designer layout: the frequency spinner starts at 90.1 MHz with a 0.1 step, and the
        /// channel number ranges from 1 to 9999.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(AddAnalogFMChannelForm));
            this.bindingSource1 = new BindingSource(this.components);
            this.buttonCancel = new Button();
            this.buttonOK = new Button();
            this.label1 = new Label();
            this.numericUpDownChannelNumber = new NumericUpDown();
            this.label2 = new Label();
            this.textBoxChannelName = new TextBox();
            this.label3 = new Label();
            this.numericUpDownFrequency = new NumericUpDown();
            ((ISupportInitialize)(this.bindingSource1)).BeginInit();
            ((ISupportInitialize)(this.numericUpDownChannelNumber)).BeginInit();
            ((ISupportInitialize)(this.numericUpDownFrequency)).BeginInit();
            this.SuspendLayout();
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new Point(188, 106);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(75, 23);
            this.buttonCancel.TabIndex = 15;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new EventHandler(this.buttonCancel_Click);
            // 
            // buttonOK
            // 
            this.buttonOK.Location = new Point(107, 106);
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
            this.label1.Size = new Size(89, 13);
            this.label1.TabIndex = 16;
            this.label1.Text = "Channel Number:";
            // 
            // numericUpDownChannelNumber
            // 
            this.numericUpDownChannelNumber.Location = new Point(107, 17);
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
            this.label2.Size = new Size(74, 13);
            this.label2.TabIndex = 18;
            this.label2.Text = "Station Name:";
            // 
            // textBoxChannelName
            // 
            this.textBoxChannelName.Location = new Point(107, 41);
            this.textBoxChannelName.Name = "textBoxChannelName";
            this.textBoxChannelName.Size = new Size(237, 20);
            this.textBoxChannelName.TabIndex = 19;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(10, 68);
            this.label3.Name = "label3";
            this.label3.Size = new Size(91, 13);
            this.label3.TabIndex = 20;
            this.label3.Text = "Frequency (MHz):";
            // 
            // numericUpDownFrequency
            // 
            this.numericUpDownFrequency.DecimalPlaces = 2;
            this.numericUpDownFrequency.Increment = new decimal(new int[] { 1, 0, 0, 65536 });
            this.numericUpDownFrequency.Location = new Point(107, 66);
            this.numericUpDownFrequency.Maximum = new decimal(new int[] { 109, 0, 0, 0 });
            this.numericUpDownFrequency.Minimum = new decimal(new int[] { 87, 0, 0, 0 });
            this.numericUpDownFrequency.Name = "numericUpDownFrequency";
            this.numericUpDownFrequency.Size = new Size(63, 20);
            this.numericUpDownFrequency.TabIndex = 21;
            this.numericUpDownFrequency.Value = new decimal(new int[] { 901, 0, 0, 65536 });
            // 
            // AddAnalogFMChannelForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(366, 135);
            this.Controls.Add(this.numericUpDownFrequency);
            this.Controls.Add(this.label3);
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
            this.Name = "AddAnalogFMChannelForm";
            this.Text = "Add FM Station as Channel";
            this.Load += new EventHandler(this.AddAnalogChannelForm_Load);
            ((ISupportInitialize)(this.bindingSource1)).EndInit();
            ((ISupportInitialize)(this.numericUpDownChannelNumber)).EndInit();
            ((ISupportInitialize)(this.numericUpDownFrequency)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
