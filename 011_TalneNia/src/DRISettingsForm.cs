using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using NorveRix;

namespace TalneNia
{
    /// <summary>
    /// Dialog for one CableCARD (DRI) capture source: the device it uses and its channel list,
    /// where QAM channels are added and edited by hand (DRIAddQAMForm). Channel edits are saved
    /// as they happen.
    /// </summary>
    public class DRISettingsForm : Form
    {
        private DRIRecorder driRecorder;
        private GroupBox groupBoxDevice;
        private Label labelDevice;
        private TextBox textBoxDevice;
        private GroupBox groupBoxChannels;
        private ListView listViewChannels;
        private Button buttonAdd;
        private Button buttonDelete;
        private Button buttonOK;

        public DRISettingsForm(DRIRecorder driRecorder)
        {
            this.driRecorder = driRecorder;
            InitializeComponent();
        }

        private void DRISettingsForm_Load(object sender, EventArgs e)
        {
            textBoxDevice.Text = driRecorder.DeviceIdentifier;
            LoadChannelList();
        }

        private void LoadChannelList()
        {
            listViewChannels.Items.Clear();
            foreach (Channel channel in Channel.LoadForCaptureSource(driRecorder.CaptureSourceOID))
            {
                ChannelMapping mapping = channel.GetChannelMapping(driRecorder.CaptureSourceOID);
                if (mapping == null)
                    continue;
                ListViewItem item = listViewChannels.Items.Add(new ListViewItem(new string[] {
                    channel.Number.ToString(),
                    channel.Name,
                    mapping.ReadableSummary()
                }));
                item.Tag = channel;
            }
        }

        private void EditChannel(Channel existing)
        {
            DRIAddQAMForm form = new DRIAddQAMForm(driRecorder, existing);
            if (form.ShowDialog(this) == DialogResult.OK)
            {
                form.GetChannel().Save();
                LoadChannelList();
            }
        }

        private void buttonAdd_Click(object sender, EventArgs e)
        {
            EditChannel(null);
        }

        private void OnChannelDoubleClick(object sender, EventArgs e)
        {
            if (listViewChannels.SelectedItems.Count > 0)
            {
                EditChannel((Channel)listViewChannels.SelectedItems[0].Tag);
            }
        }

        private void buttonDelete_Click(object sender, EventArgs e)
        {
            // Only this source's mapping goes; the channel stays for the other sources.
            List<ListViewItem> toDelete = new List<ListViewItem>();
            foreach (ListViewItem item in listViewChannels.SelectedItems)
            {
                toDelete.Add(item);
            }
            foreach (ListViewItem item in toDelete)
            {
                ((Channel)item.Tag).DeleteMapping(driRecorder.CaptureSourceOID);
                listViewChannels.Items.Remove(item);
            }
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
            Close();
        }

        private void InitializeComponent()
        {
            this.groupBoxDevice = new GroupBox();
            this.labelDevice = new Label();
            this.textBoxDevice = new TextBox();
            this.groupBoxChannels = new GroupBox();
            this.listViewChannels = new ListView();
            this.buttonAdd = new Button();
            this.buttonDelete = new Button();
            this.buttonOK = new Button();
            this.groupBoxDevice.SuspendLayout();
            this.groupBoxChannels.SuspendLayout();
            this.SuspendLayout();

            this.labelDevice.AutoSize = true;
            this.labelDevice.Location = new Point(7, 23);
            this.labelDevice.Text = "Device:";
            this.textBoxDevice.Location = new Point(79, 20);
            this.textBoxDevice.ReadOnly = true;
            this.textBoxDevice.Size = new Size(380, 20);
            this.groupBoxDevice.Controls.Add(this.labelDevice);
            this.groupBoxDevice.Controls.Add(this.textBoxDevice);
            this.groupBoxDevice.Location = new Point(5, 6);
            this.groupBoxDevice.Size = new Size(469, 54);
            this.groupBoxDevice.Text = "Device Identification";

            this.buttonDelete.Location = new Point(307, 12);
            this.buttonDelete.Size = new Size(75, 23);
            this.buttonDelete.Text = "Delete";
            this.buttonDelete.Click += new EventHandler(this.buttonDelete_Click);
            this.buttonAdd.Location = new Point(384, 12);
            this.buttonAdd.Size = new Size(75, 23);
            this.buttonAdd.Text = "Add QAM";
            this.buttonAdd.Click += new EventHandler(this.buttonAdd_Click);
            this.listViewChannels.Columns.Add("Number", 60);
            this.listViewChannels.Columns.Add("Name", 139);
            this.listViewChannels.Columns.Add("Details", 208);
            this.listViewChannels.FullRowSelect = true;
            this.listViewChannels.HideSelection = false;
            this.listViewChannels.Location = new Point(10, 37);
            this.listViewChannels.Size = new Size(449, 339);
            this.listViewChannels.View = View.Details;
            this.listViewChannels.DoubleClick += new EventHandler(this.OnChannelDoubleClick);
            this.groupBoxChannels.Controls.Add(this.buttonDelete);
            this.groupBoxChannels.Controls.Add(this.buttonAdd);
            this.groupBoxChannels.Controls.Add(this.listViewChannels);
            this.groupBoxChannels.Location = new Point(5, 66);
            this.groupBoxChannels.Size = new Size(469, 382);
            this.groupBoxChannels.Text = "Channels";

            this.buttonOK.Location = new Point(202, 455);
            this.buttonOK.Size = new Size(75, 23);
            this.buttonOK.Text = "OK";
            this.buttonOK.Click += new EventHandler(this.buttonOK_Click);

            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(479, 483);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.groupBoxChannels);
            this.Controls.Add(this.groupBoxDevice);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "CableCARD Recorder Settings";
            this.Load += new EventHandler(this.DRISettingsForm_Load);
            this.groupBoxDevice.ResumeLayout(false);
            this.groupBoxDevice.PerformLayout();
            this.groupBoxChannels.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
