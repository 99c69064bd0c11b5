/*
 * Settings page that lists stored channels with their number, name, capture-source type and EPG
 * source, and lets the user delete, edit, merge and bulk-remap channels. It can also empty the EPG
 * or update it. When the page loads it registers on the event bus and fills the list, and later
 * "RELOAD_CHANNEL_LIST" events rebuild the list. An EPG update runs on a background thread while a
 * modal status dialog is shown. The two sides share the status string: the updater writes progress
 * through SetEPGUpdateStatus, the dialog reads it through GetStatusMessage, and the worker writes
 * "CLOSE" when it finishes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TalneNia;
using NorveRix;
using System.Threading;
using Microsoft.Win32;
using TalneNia.Visible;


namespace LandaRia.Settings
{
    /// <summary>
    /// Summary description for ChannelsSettingsPage.
    /// </summary>
    public class ChannelsSettingsPage : SettingsPage, IEventNotification, StatusForm.IStatusCallback, EPGManager.IEPGUpdateCallback
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.Timer timer1;

        /// <summary>
        /// Set to true once the Load handler has registered for events and filled the list.
        /// </summary>
        bool pageLoaded = false;
        private GroupBox groupBox1;
        private Button buttonEmptyEPG;
        private ListView listViewChannels;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private ColumnHeader columnHeader3;
        private ColumnHeader columnHeader4;
        /// <summary>
        /// Progress text shared between the EPG worker thread and the UI thread. A value starting
        /// with "CLOSE" means the update finished.
        /// </summary>
        volatile string status = "";
        private Button buttonDelete;
        private Button buttonDetails;
        private Button buttonUpdateEPG;
        private Button buttonBulkRemap;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem mergeToolStripMenuItem;
        private ToolStripMenuItem detailsToolStripMenuItem;
        /// <summary>
        /// Set to true when the status dialog closes before the worker has finished. From then on
        /// SetEPGUpdateStatus returns false.
        /// </summary>
        bool cancelEPGUpdate = false;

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
            this.buttonBulkRemap = new System.Windows.Forms.Button();
            this.buttonUpdateEPG = new System.Windows.Forms.Button();
            this.buttonDetails = new System.Windows.Forms.Button();
            this.buttonDelete = new System.Windows.Forms.Button();
            this.listViewChannels = new System.Windows.Forms.ListView();
            this.columnHeader1 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.columnHeader2 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.columnHeader3 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.columnHeader4 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.mergeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.detailsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.buttonEmptyEPG = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.buttonBulkRemap);
            this.groupBox1.Controls.Add(this.buttonUpdateEPG);
            this.groupBox1.Controls.Add(this.buttonDetails);
            this.groupBox1.Controls.Add(this.buttonDelete);
            this.groupBox1.Controls.Add(this.listViewChannels);
            this.groupBox1.Controls.Add(this.buttonEmptyEPG);
            this.groupBox1.Location = new System.Drawing.Point(3, 3);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(531, 349);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Channels";
            this.groupBox1.Enter += new System.EventHandler(this.groupBox1_Enter);
            // 
            // buttonBulkRemap
            // 
            this.buttonBulkRemap.Location = new System.Drawing.Point(238, 320);
            this.buttonBulkRemap.Name = "buttonBulkRemap";
            this.buttonBulkRemap.Size = new System.Drawing.Size(75, 23);
            this.buttonBulkRemap.TabIndex = 5;
            this.buttonBulkRemap.Text = "Bulk Map";
            this.buttonBulkRemap.UseVisualStyleBackColor = true;
            this.buttonBulkRemap.Click += new System.EventHandler(this.buttonBulkRemap_Click);
            // 
            // buttonUpdateEPG
            // 
            this.buttonUpdateEPG.Location = new System.Drawing.Point(6, 320);
            this.buttonUpdateEPG.Name = "buttonUpdateEPG";
            this.buttonUpdateEPG.Size = new System.Drawing.Size(82, 23);
            this.buttonUpdateEPG.TabIndex = 4;
            this.buttonUpdateEPG.Text = "Update EPG";
            this.buttonUpdateEPG.UseVisualStyleBackColor = true;
            this.buttonUpdateEPG.Click += new System.EventHandler(this.buttonUpdateEPG_Click);
            // 
            // buttonDetails
            // 
            this.buttonDetails.Location = new System.Drawing.Point(369, 320);
            this.buttonDetails.Name = "buttonDetails";
            this.buttonDetails.Size = new System.Drawing.Size(75, 23);
            this.buttonDetails.TabIndex = 3;
            this.buttonDetails.Text = "Details";
            this.buttonDetails.UseVisualStyleBackColor = true;
            this.buttonDetails.Click += new System.EventHandler(this.buttonDetails_Click);
            // 
            // buttonDelete
            // 
            this.buttonDelete.Location = new System.Drawing.Point(450, 320);
            this.buttonDelete.Name = "buttonDelete";
            this.buttonDelete.Size = new System.Drawing.Size(75, 23);
            this.buttonDelete.TabIndex = 2;
            this.buttonDelete.Text = "Delete";
            this.buttonDelete.UseVisualStyleBackColor = true;
            this.buttonDelete.Click += new System.EventHandler(this.buttonDelete_Click);
            // 
            // listViewChannels
            // 
            this.listViewChannels.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3,
            this.columnHeader4});
            this.listViewChannels.ContextMenuStrip = this.contextMenuStrip1;
            this.listViewChannels.FullRowSelect = true;
            this.listViewChannels.HideSelection = false;
            this.listViewChannels.Location = new System.Drawing.Point(6, 19);
            this.listViewChannels.Name = "listViewChannels";
            this.listViewChannels.Size = new System.Drawing.Size(519, 287);
            this.listViewChannels.TabIndex = 1;
            this.listViewChannels.UseCompatibleStateImageBehavior = false;
            this.listViewChannels.View = System.Windows.Forms.View.Details;
            this.listViewChannels.SelectedIndexChanged += new System.EventHandler(this.listViewChannels_SelectedIndexChanged);
            this.listViewChannels.DoubleClick += new System.EventHandler(this.OnChannelDoubleClick);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "#";
            this.columnHeader1.Width = 43;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Name";
            this.columnHeader2.Width = 213;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Source";
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "EPG";
            this.columnHeader4.Width = 170;
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mergeToolStripMenuItem,
            this.detailsToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(153, 70);
            this.contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip1_Opening);
            // 
            // mergeToolStripMenuItem
            // 
            this.mergeToolStripMenuItem.Name = "mergeToolStripMenuItem";
            this.mergeToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.mergeToolStripMenuItem.Text = "Merge";
            this.mergeToolStripMenuItem.Click += new System.EventHandler(this.mergeToolStripMenuItem_Click);
            // 
            // detailsToolStripMenuItem
            // 
            this.detailsToolStripMenuItem.Name = "detailsToolStripMenuItem";
            this.detailsToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.detailsToolStripMenuItem.Text = "Details";
            this.detailsToolStripMenuItem.Click += new System.EventHandler(this.detailsToolStripMenuItem_Click);
            // 
            // buttonEmptyEPG
            // 
            this.buttonEmptyEPG.Location = new System.Drawing.Point(94, 320);
            this.buttonEmptyEPG.Name = "buttonEmptyEPG";
            this.buttonEmptyEPG.Size = new System.Drawing.Size(82, 23);
            this.buttonEmptyEPG.TabIndex = 0;
            this.buttonEmptyEPG.Text = "Empty EPG";
            this.buttonEmptyEPG.UseVisualStyleBackColor = true;
            this.buttonEmptyEPG.Click += new System.EventHandler(this.buttonEmptyEPG_Click);
            // 
            // ChannelsSettingsPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBox1);
            this.Name = "ChannelsSettingsPage";
            this.Load += new System.EventHandler(this.DevicesSettingsPage_Load);
            this.groupBox1.ResumeLayout(false);
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        public ChannelsSettingsPage()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        /// <summary>
        /// Registers for event-bus notifications before filling the list, so that reload requests
        /// raised afterwards reach this page.
        /// </summary>
        private void DevicesSettingsPage_Load(object sender, EventArgs e)
        {
            EventBus.GetInstance().AddListener(this);
            
            LoadChannelList();

            pageLoaded = true;
        }

        /// <summary>
        /// Rebuilds every row from the stored data. Each row's Tag holds its Channel, which the
        /// delete, details and merge handlers read back.
        /// </summary>
        private void LoadChannelList()
        {
            // Maps each capture source's OID to a short type label shown in the Source column. A
            // source whose recorder matches none of the checks stays "unknown".
            Dictionary<int, String> captureSources = new Dictionary<int, string>();
            List<CaptureSource> l = CaptureSource.LoadAll();
            foreach (CaptureSource src in l)
            {
                string type = "unknown";
                if (src.Recorder is DigitalRecorder)
                {
                    type = ((DigitalRecorder)src.Recorder).DeviceStandard;
                }
                else if (src.Recorder is HDPVRRecorder)
                {
                    type = "HDPVR";
                }
                else if (src.Recorder is AnalogRecorder)
                {
                    type = "Analog";
                }
                captureSources[src.OID] = type;
            }

            listViewChannels.Items.Clear();

            List<Channel> l2 = Channel.LoadAll();
            foreach (Channel c in l2)
            {
                string number = c.Number.ToString();
                string name = c.Name;
                string cardType = "unknown";
                // Source column: "none" for no mappings, "..." for several, otherwise the label of
                // the single mapped source. For example, one mapping to source OID 3, which has an
                // AnalogRecorder, shows "Analog". A mapped OID with no loaded source keeps
                // "unknown".
                if (c.Mappings.Count == 0)
                {
                    cardType = "none";
                }
                else if (c.Mappings.Count > 1)
                {
                    cardType = "...";
                }
                else if (captureSources.ContainsKey(c.Mappings[0].captureSourceOID))
                {
                    cardType = captureSources[c.Mappings[0].captureSourceOID];
                }
                // Column order is #, Name, Source, EPG. buttonDetails_Click relies on this when it
                // updates sub-items 1 and 3.
                String[] items = { number, name, cardType, c.EPGSource };
                ListViewItem lvi = new ListViewItem(items);
                lvi.Tag = c;
                listViewChannels.Items.Add(lvi);

            }
        }

        public override void SaveSettings()
        {
            base.SaveSettings();
        }

        private void groupBox1_Enter(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Deletes each selected channel from storage first. The rows are removed only after the
        /// loop, so the selection being enumerated does not change during the loop.
        /// </summary>
        private void buttonDelete_Click(object sender, EventArgs e)
        {
            List<ListViewItem> itemsToRemove = new List<ListViewItem>();
            foreach (ListViewItem itm in listViewChannels.SelectedItems)
            {
                Channel c = (Channel)itm.Tag;
                c.Delete();
                itemsToRemove.Add(itm);
            }

            foreach (ListViewItem itm in itemsToRemove)
            {
                listViewChannels.Items.Remove(itm);    
            }
        }

        /// <summary>
        /// Only the first selected channel is edited. The dialog works on the same Channel object
        /// held in the row's Tag, so after OK the row is refreshed from that object.
        /// </summary>
        private void buttonDetails_Click(object sender, EventArgs e)
        {
            if (listViewChannels.SelectedItems.Count > 0)
            {
                Channel c = (Channel)listViewChannels.SelectedItems[0].Tag;
                ChannelDetailsForm cdf = new ChannelDetailsForm(c);
                if (cdf.ShowDialog() == DialogResult.OK)
                {
                    listViewChannels.SelectedItems[0].SubItems[3].Text = c.EPGSource;
                    listViewChannels.SelectedItems[0].SubItems[1].Text = c.Name;
                }
            }
        }

        private void buttonEmptyEPG_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Are you sure you want to empty the EPG?", "Empty EPG", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                EPGManager epg = new EPGManager();
                epg.EmptyEPG();
            }
        }

        /// <summary>
        /// Runs on the EPG update thread and hands this page to the EPG manager as its progress
        /// callback. Writing "CLOSE" when UpdateEPG returns is the signal that the update finished.
        /// </summary>
        public void WorkerThread()
        {
            Logger.Info("EPG update thread starting...");
            EPGManager epg = new EPGManager();
            epg.UpdateEPG(this);
            lock (status)
            {
                status = "CLOSE";
            }
        }

        /// <summary>
        /// Resets the cancel flag and starts the background worker before showing the modal status
        /// dialog, which gets this page as its status callback. If the dialog closes and the status
        /// does not start with "CLOSE", the update is marked as cancelled.
        /// </summary>
        private void buttonUpdateEPG_Click(object sender, EventArgs e)
        {
            status = "Updating EPG please wait";
            cancelEPGUpdate = false;
            Thread t = new Thread(this.WorkerThread);
            t.Name = "EPG Update Thread";
            t.IsBackground = true;
            t.Start();
            
            StatusForm st = new StatusForm("Updating EPG please wait", this);
            st.ShowDialog();
            if (!GetStatusMessage().StartsWith("CLOSE"))
            {
                cancelEPGUpdate = true;
            }
        }

        private void listViewChannels_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Same as pressing Details. The sender and event arguments are not used there.
        /// </summary>
        private void OnChannelDoubleClick(object sender, EventArgs e)
        {
            buttonDetails_Click(null, null);
        }

        #region IEventNotification Members

        /// <summary>
        /// Rebuilds the list when any part of the program raises "RELOAD_CHANNEL_LIST", including
        /// this page's own bulk remap.
        /// </summary>
        public void Notify(String eventName, object eventArg)
        {
            if (eventName == "RELOAD_CHANNEL_LIST")
            {
                LoadChannelList();
            }
        }

        #endregion


        #region IStatusCallback Members
        
        /// <summary>
        /// Copies the current status under the lock, so the caller gets one complete value.
        /// </summary>
        public String GetStatusMessage()
        {
            string returnValue = "";
            lock (status)
            {
                returnValue = status.Substring(0);
            }
            return returnValue;
        }

        #endregion

        #region IEPGUpdateCallback Members

        /// <summary>
        /// Stores the progress message for the status dialog. Returns false once the user has
        /// closed the dialog early, and true otherwise.
        /// </summary>
        public bool SetEPGUpdateStatus(String message)
        {
            lock (status)
            {
                status  = message;
            }
            if (cancelEPGUpdate)
            {
                return false;
            }
            return true;
        }
        #endregion

        
        /// <summary>
        /// After a confirmed bulk remap, the list is reloaded through the event bus, not by calling
        /// LoadChannelList directly.
        /// </summary>
        private void buttonBulkRemap_Click(object sender, EventArgs e)
        {
            ChannelRemapForm crf = new ChannelRemapForm();
            if (crf.ShowDialog() == DialogResult.OK)
            {
                EventBus.GetInstance().Notify("RELOAD_CHANNEL_LIST");
            }
        }

        /// <summary>
        /// The Merge entry is rebuilt each time the menu opens and is shown only when more than one
        /// row is selected. It gets one sub-item per selected channel, for example "5: News" and
        /// "7: Sport", each tagged with its Channel.
        /// </summary>
        private void contextMenuStrip1_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            mergeToolStripMenuItem.DropDown = null;
            mergeToolStripMenuItem.Visible = false;
            if (listViewChannels.SelectedItems.Count > 1)
            {
                ToolStripDropDown dd = new ToolStripDropDown();
                foreach (ListViewItem itm in listViewChannels.SelectedItems)
                {
                    ToolStripMenuItem tsi = new ToolStripMenuItem(((Channel)itm.Tag).Number.ToString() + ": " + ((Channel)itm.Tag).Name);
                    tsi.Tag = ((Channel)itm.Tag);
                    tsi.Click += new EventHandler(this.mergeOptionItem_Click);
                    dd.Items.Add(tsi);
                }
                mergeToolStripMenuItem.DropDown = dd;
                mergeToolStripMenuItem.Visible = true;
            }
        }

        /// <summary>
        /// The chosen sub-item's channel is the merge target. Each mapping of every other selected
        /// channel is copied to the target under the same capture-source OID and then deleted from
        /// its old channel. Only the target is saved here, and the list is then reloaded.
        /// </summary>
        private void mergeOptionItem_Click(object sender, EventArgs e)
        {
            if (listViewChannels.SelectedItems.Count > 1)
            {
                Channel mergeToChannel = (Channel)((ToolStripMenuItem)sender).Tag;
                foreach (ListViewItem itm in listViewChannels.SelectedItems)
                {
                    //move all the channel mapped to the selected channel to the selected channel
                    if (((Channel)itm.Tag).OID != mergeToChannel.OID)
                    {
                        foreach (ChannelMapping cm in ((Channel)itm.Tag).Mappings)
                        {
                            mergeToChannel.SetChannelMapping(cm.captureSourceOID, cm);
                            ((Channel)itm.Tag).DeleteMapping(cm.captureSourceOID);
                        }
                    }
                }
                mergeToChannel.Save();
                LoadChannelList();
            }
        }

        private void mergeToolStripMenuItem_Click(object sender, EventArgs e)
        {

        }

        private void detailsToolStripMenuItem_Click(object sender, EventArgs e)
        {

        }
    }
}
