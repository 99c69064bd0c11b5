/*
 * Shows the channels mapped to one ExtendRecorder's capture source and lets the user renumber,
 * delete or import them. The Load handler turns on label editing and fills the list, and each list
 * item keeps its Channel in Tag. The edit, delete and import handlers read that Tag back and work
 * on the mapping stored under the recorder's CaptureSourceOID. The Enabled value goes into the
 * checkbox on load and comes back only when OK is pressed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using NorveRix;
using TalneNia;
using System.Drawing;
using System.Xml;

namespace TalneNia
{
    public class ExtendSettingsForm : Form
    {
        private ExtendRecorder extendRecording = null;
        private System.ComponentModel.IContainer components = null;
        private GroupBox groupBox1;
        private CheckBox checkBoxEnabled;
        private Label label1;
        private TextBox textBoxDeviceInstance;
        private TextBox textBoxDeviceFilter;
        private GroupBox groupBox2;
        private Button buttonCancel;
        private Button buttonOK;
        private ListView listViewChannels;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private Button buttonImport;
        private ColumnHeader columnHeader3;
        private Button buttonDelete;
        /// <summary>
        /// Defaults to true, so the checkbox starts checked unless a caller sets Enabled before the
        /// form loads.
        /// </summary>
        private bool enabled = true;
        public ExtendSettingsForm(ExtendRecorder extendRecorder)
        {
            extendRecording = extendRecorder;
            InitializeComponent();
        }

        /// <summary>
        /// This property hides the inherited Control.Enabled. It holds only the checkbox value and
        /// does not enable or disable the form itself.
        /// </summary>
        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        private void ExtendSettingsForm_Load(object sender, EventArgs e)
        {
            checkBoxEnabled.Checked = Enabled;
            listViewChannels.LabelEdit = true;
            // The handler is attached on Load rather than in InitializeComponent, so renaming
            // works only after the form has been shown.
            listViewChannels.AfterLabelEdit += new LabelEditEventHandler(listViewChannels_AfterLabelEdit);
            LoadChannelList();
        }

        /// <summary>
        /// The edited label is the Number column. "12" gives channel 12. "0", "abc" or a cancelled
        /// edit (null label) all fail the test and take the else branch.
        /// </summary>
        private void listViewChannels_AfterLabelEdit(object sender, LabelEditEventArgs e)
        {
            int newNumber = 0;
            if (int.TryParse(e.Label, out newNumber) && newNumber != 0)
            {

                Channel channel = (Channel)listViewChannels.Items[e.Item].Tag;
                ChannelMapping mapping = channel.GetChannelMapping(extendRecording.CaptureSourceOID);

                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.LoadXml(mapping.tuning);

                string tuningXml = "";


                tuningXml += "<tuning>\r\n";
                tuningXml += "  <type>Analog</type>\r\n";
                tuningXml += "  <locator>\r\n";
                tuningXml += "    <channel>" + newNumber + "</channel>\r\n";
                // The old tuning must contain country, input, source and fixed nodes, or InnerText
                // on null throws here. The rebuilt tuning always has type Analog.
                tuningXml += "    <country>" + doc.SelectSingleNode("/tuning/locator/country").InnerText + "</country>\r\n";
                tuningXml += "    <input>" + doc.SelectSingleNode("/tuning/locator/input").InnerText + "</input>\r\n";
                tuningXml += "    <source>" + doc.SelectSingleNode("/tuning/locator/source").InnerText + "</source>\r\n";
                tuningXml += "    <fixed>" + doc.SelectSingleNode("/tuning/locator/fixed").InnerText + "</fixed>\r\n";
                tuningXml += "  </locator>\r\n";
                tuningXml += "</tuning>\r\n";


                // This replaces the channel's mapping for this capture source, keeping the old
                // serviceType with the new number and tuning.
                channel.SetChannelMapping(extendRecording.CaptureSourceOID, new ChannelMapping(
                    extendRecording.CaptureSourceOID,
                    newNumber,
                    tuningXml,
                    mapping.serviceType));

                channel.Save();

                listViewChannels.Items[e.Item].SubItems[2].Text = mapping.ReadableSummary();
            }
            else
            {
                // was probably empty, anyway, use old name instead
                Channel channel = (Channel)listViewChannels.Items[e.Item].Tag;
                ChannelMapping mapping = channel.GetChannelMapping(extendRecording.CaptureSourceOID);
                // Writes the stored number back into the label, so a rejected edit shows the
                // mapping's current number.
                listViewChannels.Items[e.Item].SubItems[0].Text = Convert.ToString(mapping.channelNumber);
            }
        }

        private void LoadChannelList()
        {
            listViewChannels.Items.Clear();

            // The three cells are added in the same order as the columns: Number, Name, Details.
            List<Channel> channels = Channel.LoadForCaptureSource(extendRecording.CaptureSourceOID);

            foreach (Channel channel in channels)
            {
                ChannelMapping mapping = channel.GetChannelMapping(extendRecording.CaptureSourceOID);
                ListViewItem item = listViewChannels.Items.Add(new ListViewItem(new string[] {
                    mapping.channelNumber.ToString(),
                    channel.Name,
                    mapping.ReadableSummary()
                }));
                item.Tag = channel;
            }
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // Only OK copies the checkbox back into enabled, so Cancel leaves the value the caller
            // set.
            enabled = checkBoxEnabled.Checked;
            DialogResult = DialogResult.OK;
            Close();
        }
        private void buttonCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }


        /// <summary>
        /// Starts a label edit on the first selected item. The result arrives in
        /// listViewChannels_AfterLabelEdit.
        /// </summary>
        private void OnChannelDoubleClick(object sender, EventArgs e)
        {
            if (listViewChannels.SelectedItems.Count > 0)
            {
                listViewChannels.SelectedItems[0].BeginEdit();
            }
        }

        private void buttonAdd_Click(object sender, EventArgs e)
        {
        }

        private void buttonDelete_Click(object sender, EventArgs e)
        {
            // first make a copy list, since the selection is going
            // to change as soon as we delete the first item
            List<ListViewItem> toDelete = new List<ListViewItem>();

            foreach (ListViewItem item in listViewChannels.SelectedItems)
            {
                toDelete.Add(item);
            }

            // now perform the delete
            foreach (ListViewItem item in toDelete)
            {
                // Each item is removed from the view first, then its channel's mapping for this
                // source is deleted through the Tag.
                listViewChannels.Items.Remove(item);
                Channel channel = (Channel)item.Tag;
                channel.DeleteMapping(extendRecording.CaptureSourceOID);
            }
        }

        private void buttonImport_Click(object sender, EventArgs e)
        {
            ImportExtendChannelsForm form = new ImportExtendChannelsForm(extendRecording);
            if (form.ShowDialog() == DialogResult.OK)
            {
                // The list is rebuilt only when the import dialog returns OK, so imported channels
                // appear without reopening the form.
                LoadChannelList();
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
        /// Wires the Delete, Import, OK and Cancel buttons, the list double-click and the form Load
        /// event. The two device text boxes are read-only, and only the filter box is given fixed
        /// text.
        /// </summary>
        private void InitializeComponent()
        {
            this.groupBox1 = new GroupBox();
            this.checkBoxEnabled = new CheckBox();
            this.label1 = new Label();
            this.textBoxDeviceInstance = new TextBox();
            this.textBoxDeviceFilter = new TextBox();
            this.groupBox2 = new GroupBox();
            this.buttonDelete = new Button();
            this.buttonImport = new Button();
            this.listViewChannels = new ListView();
            this.columnHeader3 = new ColumnHeader();
            this.columnHeader1 = new ColumnHeader();
            this.columnHeader2 = new ColumnHeader();
            this.buttonCancel = new Button();
            this.buttonOK = new Button();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.checkBoxEnabled);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.textBoxDeviceInstance);
            this.groupBox1.Controls.Add(this.textBoxDeviceFilter);
            this.groupBox1.Location = new Point(5, 6);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(469, 54);
            this.groupBox1.TabIndex = 10;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Device Identification";
            // 
            // checkBoxEnabled
            // 
            this.checkBoxEnabled.AutoSize = true;
            this.checkBoxEnabled.Location = new Point(388, 22);
            this.checkBoxEnabled.Name = "checkBoxEnabled";
            this.checkBoxEnabled.RightToLeft = RightToLeft.Yes;
            this.checkBoxEnabled.Size = new Size(65, 17);
            this.checkBoxEnabled.TabIndex = 11;
            this.checkBoxEnabled.Text = "Enabled";
            this.checkBoxEnabled.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(7, 23);
            this.label1.Name = "label1";
            this.label1.Size = new Size(44, 13);
            this.label1.TabIndex = 9;
            this.label1.Text = "Device:";
            // 
            // textBoxDeviceInstance
            // 
            this.textBoxDeviceInstance.Location = new Point(316, 20);
            this.textBoxDeviceInstance.Name = "textBoxDeviceInstance";
            this.textBoxDeviceInstance.ReadOnly = true;
            this.textBoxDeviceInstance.Size = new Size(21, 20);
            this.textBoxDeviceInstance.TabIndex = 8;
            // 
            // textBoxDeviceFilter
            // 
            this.textBoxDeviceFilter.Location = new Point(79, 20);
            this.textBoxDeviceFilter.Name = "textBoxDeviceFilter";
            this.textBoxDeviceFilter.ReadOnly = true;
            this.textBoxDeviceFilter.Size = new Size(230, 20);
            this.textBoxDeviceFilter.TabIndex = 5;
            this.textBoxDeviceFilter.Text = "WinTV Extend Device";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.buttonDelete);
            this.groupBox2.Controls.Add(this.buttonImport);
            this.groupBox2.Controls.Add(this.listViewChannels);
            this.groupBox2.Location = new Point(5, 66);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new Size(469, 382);
            this.groupBox2.TabIndex = 11;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Channels";
            // 
            // buttonDelete
            // 
            this.buttonDelete.Location = new Point(307, 12);
            this.buttonDelete.Name = "buttonDelete";
            this.buttonDelete.Size = new Size(75, 23);
            this.buttonDelete.TabIndex = 4;
            this.buttonDelete.Text = "Delete";
            this.buttonDelete.UseVisualStyleBackColor = true;
            this.buttonDelete.Click += new EventHandler(this.buttonDelete_Click);
            // 
            // buttonImport
            // 
            this.buttonImport.Location = new Point(384, 12);
            this.buttonImport.Name = "buttonImport";
            this.buttonImport.Size = new Size(75, 23);
            this.buttonImport.TabIndex = 3;
            this.buttonImport.Text = "Import";
            this.buttonImport.UseVisualStyleBackColor = true;
            this.buttonImport.Click += new EventHandler(this.buttonImport_Click);
            // 
            // listViewChannels
            // 
            this.listViewChannels.Columns.AddRange(new ColumnHeader[] {
                this.columnHeader3,
                this.columnHeader1,
                this.columnHeader2});
            this.listViewChannels.FullRowSelect = true;
            this.listViewChannels.HideSelection = false;
            this.listViewChannels.Location = new Point(10, 37);
            this.listViewChannels.Name = "listViewChannels";
            this.listViewChannels.Size = new Size(449, 339);
            this.listViewChannels.TabIndex = 1;
            this.listViewChannels.UseCompatibleStateImageBehavior = false;
            this.listViewChannels.View = View.Details;
            this.listViewChannels.DoubleClick += new EventHandler(this.OnChannelDoubleClick);
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Number";
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Name";
            this.columnHeader1.Width = 139;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Details";
            this.columnHeader2.Width = 208;
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new Point(242, 455);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(75, 23);
            this.buttonCancel.TabIndex = 13;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new EventHandler(this.buttonCancel_Click);
            // 
            // buttonOK
            // 
            this.buttonOK.Location = new Point(161, 455);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new Size(75, 23);
            this.buttonOK.TabIndex = 12;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new EventHandler(this.buttonOK_Click);
            // 
            // ExtendSettingsForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(479, 483);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ExtendSettingsForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Extend Recorder Settings";
            this.Load += new EventHandler(this.ExtendSettingsForm_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
