/*
 * Lets the user build HD PVR channels from either an XMLTV file or a cached Schedules Direct
 * lineup, then choose which to keep and save them. Both loaders turn each source entry into a
 * Channel with a tuning XML string and an EPG mapping XML string, using the recorder's capture
 * source, input and channel-changer settings. They show it as a checked list item whose Tag holds
 * that Channel. On OK, checked channels numbered 0 get numbers above the highest checked number
 * and are saved together. Picking a source in the combo box swaps the visible controls and reloads
 * the list from that source.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Security;
using System.Windows.Forms;
using System.Xml;

using NorveRix;

namespace TalneNia
{
  public class ImportHDPVRChannelsForm : System.Windows.Forms.Form
  {
    /// <summary>
    /// Designer container; InitializeComponent never assigns it, so it stays null unless components
    /// are added, which is why Dispose checks for null.
    /// </summary>
    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.GroupBox groupBox1;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.ComboBox comboBoxSource;
    private System.Windows.Forms.Button buttonBrowse;
    private System.Windows.Forms.TextBox textBoxXmltvFilename;
    private System.Windows.Forms.Label labelXmltvSource;
    private System.Windows.Forms.GroupBox groupBox2;
    private System.Windows.Forms.ListView listViewChannels;
    private System.Windows.Forms.Button buttonOK;
    private System.Windows.Forms.Button buttonCancel;
    private System.Windows.Forms.ColumnHeader columnHeader1;
    private System.Windows.Forms.ComboBox comboBoxSDLineups;
    private System.Windows.Forms.Label labelLineup;
    private System.Windows.Forms.Button buttonSDLogin;
    private System.Windows.Forms.TextBox textBoxSDPassword;
    private System.Windows.Forms.Label labelSDPassword;
    private System.Windows.Forms.TextBox textBoxSDUsername;
    private System.Windows.Forms.Label labelSDUsername;
    /// <summary>
    /// Supplies the capture source OID, input, channel-changer program and arguments and crossbar
    /// filter name used in every mapping and tuning string built here.
    /// </summary>
    private HDPVRRecorder hdpvrRecorder;

    public ImportHDPVRChannelsForm(HDPVRRecorder hdpvrRecorder)
    {
      this.hdpvrRecorder = hdpvrRecorder;
      //
      // Required for Windows Form Designer support
      //
      InitializeComponent();
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.groupBox1 = new System.Windows.Forms.GroupBox();
      this.buttonBrowse = new System.Windows.Forms.Button();
      this.textBoxXmltvFilename = new System.Windows.Forms.TextBox();
      this.labelXmltvSource = new System.Windows.Forms.Label();
      this.label1 = new System.Windows.Forms.Label();
      this.comboBoxSource = new System.Windows.Forms.ComboBox();
      this.groupBox2 = new System.Windows.Forms.GroupBox();
      this.listViewChannels = new System.Windows.Forms.ListView();
      this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
      this.buttonOK = new System.Windows.Forms.Button();
      this.buttonCancel = new System.Windows.Forms.Button();
      this.comboBoxSDLineups = new System.Windows.Forms.ComboBox();
      this.labelLineup = new System.Windows.Forms.Label();
      this.buttonSDLogin = new System.Windows.Forms.Button();
      this.textBoxSDPassword = new System.Windows.Forms.TextBox();
      this.labelSDPassword = new System.Windows.Forms.Label();
      this.textBoxSDUsername = new System.Windows.Forms.TextBox();
      this.labelSDUsername = new System.Windows.Forms.Label();
      this.groupBox1.SuspendLayout();
      this.groupBox2.SuspendLayout();
      this.SuspendLayout();
      // 
      // groupBox1
      // 
      this.groupBox1.Controls.Add(this.comboBoxSDLineups);
      this.groupBox1.Controls.Add(this.labelLineup);
      this.groupBox1.Controls.Add(this.buttonSDLogin);
      this.groupBox1.Controls.Add(this.textBoxSDPassword);
      this.groupBox1.Controls.Add(this.labelSDPassword);
      this.groupBox1.Controls.Add(this.textBoxSDUsername);
      this.groupBox1.Controls.Add(this.labelSDUsername);
      this.groupBox1.Controls.Add(this.buttonBrowse);
      this.groupBox1.Controls.Add(this.textBoxXmltvFilename);
      this.groupBox1.Controls.Add(this.labelXmltvSource);
      this.groupBox1.Controls.Add(this.label1);
      this.groupBox1.Controls.Add(this.comboBoxSource);
      this.groupBox1.Location = new System.Drawing.Point(6, 3);
      this.groupBox1.Name = "groupBox1";
      this.groupBox1.Size = new System.Drawing.Size(408, 137);
      this.groupBox1.TabIndex = 0;
      this.groupBox1.TabStop = false;
      this.groupBox1.Text = "Channel Source";
      // 
      // buttonBrowse
      // 
      this.buttonBrowse.Location = new System.Drawing.Point(335, 45);
      this.buttonBrowse.Name = "buttonBrowse";
      this.buttonBrowse.Size = new System.Drawing.Size(64, 23);
      this.buttonBrowse.TabIndex = 7;
      this.buttonBrowse.Text = "Browse";
      this.buttonBrowse.UseVisualStyleBackColor = true;
      this.buttonBrowse.Click += new System.EventHandler(this.buttonBrowse_Click);
      // 
      // textBoxXmltvFilename
      // 
      this.textBoxXmltvFilename.Location = new System.Drawing.Point(71, 47);
      this.textBoxXmltvFilename.Name = "textBoxXmltvFilename";
      this.textBoxXmltvFilename.ReadOnly = true;
      this.textBoxXmltvFilename.Size = new System.Drawing.Size(254, 20);
      this.textBoxXmltvFilename.TabIndex = 6;
      // 
      // labelXmltvSource
      // 
      this.labelXmltvSource.AutoSize = true;
      this.labelXmltvSource.Location = new System.Drawing.Point(6, 50);
      this.labelXmltvSource.Name = "labelXmltvSource";
      this.labelXmltvSource.Size = new System.Drawing.Size(65, 13);
      this.labelXmltvSource.TabIndex = 5;
      this.labelXmltvSource.Text = "XMLTV File:";
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Location = new System.Drawing.Point(6, 23);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(44, 13);
      this.label1.TabIndex = 1;
      this.label1.Text = "Source:";
      // 
      // comboBoxSource
      // 
      this.comboBoxSource.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.comboBoxSource.FormattingEnabled = true;
      this.comboBoxSource.Items.AddRange(new object[] {
            "XMLTV",
            "Schedules Direct"});
      this.comboBoxSource.Location = new System.Drawing.Point(71, 19);
      this.comboBoxSource.Name = "comboBoxSource";
      this.comboBoxSource.Size = new System.Drawing.Size(123, 21);
      this.comboBoxSource.TabIndex = 0;
      this.comboBoxSource.SelectedIndexChanged += new System.EventHandler(this.comboBoxSource_SelectedIndexChanged);
      // 
      // groupBox2
      // 
      this.groupBox2.Controls.Add(this.listViewChannels);
      this.groupBox2.Location = new System.Drawing.Point(6, 146);
      this.groupBox2.Name = "groupBox2";
      this.groupBox2.Size = new System.Drawing.Size(408, 345);
      this.groupBox2.TabIndex = 1;
      this.groupBox2.TabStop = false;
      this.groupBox2.Text = "Channels To Import";
      // 
      // listViewChannels
      // 
      this.listViewChannels.CheckBoxes = true;
      this.listViewChannels.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1});
      this.listViewChannels.Location = new System.Drawing.Point(9, 19);
      this.listViewChannels.Name = "listViewChannels";
      this.listViewChannels.Size = new System.Drawing.Size(390, 315);
      this.listViewChannels.TabIndex = 0;
      this.listViewChannels.UseCompatibleStateImageBehavior = false;
      this.listViewChannels.View = System.Windows.Forms.View.Details;
      // 
      // columnHeader1
      // 
      this.columnHeader1.Text = "Channel";
      this.columnHeader1.Width = 360;
      // 
      // buttonOK
      // 
      this.buttonOK.Location = new System.Drawing.Point(134, 499);
      this.buttonOK.Name = "buttonOK";
      this.buttonOK.Size = new System.Drawing.Size(75, 23);
      this.buttonOK.TabIndex = 2;
      this.buttonOK.Text = "OK";
      this.buttonOK.UseVisualStyleBackColor = true;
      this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
      // 
      // buttonCancel
      // 
      this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.buttonCancel.Location = new System.Drawing.Point(215, 499);
      this.buttonCancel.Name = "buttonCancel";
      this.buttonCancel.Size = new System.Drawing.Size(75, 23);
      this.buttonCancel.TabIndex = 3;
      this.buttonCancel.Text = "Cancel";
      this.buttonCancel.UseVisualStyleBackColor = true;
      // 
      // comboBoxSDLineups
      // 
      this.comboBoxSDLineups.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.comboBoxSDLineups.FormattingEnabled = true;
      this.comboBoxSDLineups.Items.AddRange(new object[] {
            "XMLTV",
            "Schedules Direct"});
      this.comboBoxSDLineups.Location = new System.Drawing.Point(71, 73);
      this.comboBoxSDLineups.Name = "comboBoxSDLineups";
      this.comboBoxSDLineups.Size = new System.Drawing.Size(254, 21);
      this.comboBoxSDLineups.TabIndex = 31;
      // 
      // labelLineup
      // 
      this.labelLineup.AutoSize = true;
      this.labelLineup.Location = new System.Drawing.Point(6, 76);
      this.labelLineup.Name = "labelLineup";
      this.labelLineup.Size = new System.Drawing.Size(42, 13);
      this.labelLineup.TabIndex = 30;
      this.labelLineup.Text = "Lineup:";
      // 
      // buttonSDLogin
      // 
      this.buttonSDLogin.Location = new System.Drawing.Point(335, 95);
      this.buttonSDLogin.Name = "buttonSDLogin";
      this.buttonSDLogin.Size = new System.Drawing.Size(64, 23);
      this.buttonSDLogin.TabIndex = 29;
      this.buttonSDLogin.Text = "Download";
      this.buttonSDLogin.UseVisualStyleBackColor = true;
      this.buttonSDLogin.Click += new System.EventHandler(this.buttonSDLogin_Click);
      // 
      // textBoxSDPassword
      // 
      this.textBoxSDPassword.Location = new System.Drawing.Point(244, 102);
      this.textBoxSDPassword.Name = "textBoxSDPassword";
      this.textBoxSDPassword.PasswordChar = '*';
      this.textBoxSDPassword.Size = new System.Drawing.Size(81, 20);
      this.textBoxSDPassword.TabIndex = 28;
      // 
      // labelSDPassword
      // 
      this.labelSDPassword.AutoSize = true;
      this.labelSDPassword.Location = new System.Drawing.Point(186, 105);
      this.labelSDPassword.Name = "labelSDPassword";
      this.labelSDPassword.Size = new System.Drawing.Size(56, 13);
      this.labelSDPassword.TabIndex = 27;
      this.labelSDPassword.Text = "Password:";
      // 
      // textBoxSDUsername
      // 
      this.textBoxSDUsername.Location = new System.Drawing.Point(70, 102);
      this.textBoxSDUsername.Name = "textBoxSDUsername";
      this.textBoxSDUsername.Size = new System.Drawing.Size(105, 20);
      this.textBoxSDUsername.TabIndex = 26;
      // 
      // labelSDUsername
      // 
      this.labelSDUsername.AutoSize = true;
      this.labelSDUsername.Location = new System.Drawing.Point(6, 105);
      this.labelSDUsername.Name = "labelSDUsername";
      this.labelSDUsername.Size = new System.Drawing.Size(58, 13);
      this.labelSDUsername.TabIndex = 25;
      this.labelSDUsername.Text = "Username:";
      // 
      // ImportHDPVRChannelsForm
      // 
      this.AcceptButton = this.buttonOK;
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.CancelButton = this.buttonCancel;
      this.ClientSize = new System.Drawing.Size(423, 527);
      this.Controls.Add(this.buttonCancel);
      this.Controls.Add(this.buttonOK);
      this.Controls.Add(this.groupBox2);
      this.Controls.Add(this.groupBox1);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "ImportHDPVRChannelsForm";
      this.Text = "Import Channel List";
      this.Load += new System.EventHandler(this.ImportAnalogChannelsForm_Load);
      this.groupBox1.ResumeLayout(false);
      this.groupBox1.PerformLayout();
      this.groupBox2.ResumeLayout(false);
      this.ResumeLayout(false);

    }
    #endregion

    private void ImportAnalogChannelsForm_Load(object sender, EventArgs e)
    {
      // Setting index 0 raises SelectedIndexChanged, which shows the XMLTV controls and calls
      // LoadXmltvFile while the file box is still empty, so the list is only cleared; the
      // remembered file is then loaded below.
      comboBoxSource.SelectedIndex = 0;
      // "none" is the default returned when no file has been remembered, and it skips the reload.
      string xmltvFile = SettingsHelper.GetInstance().GetSetting("/Settings/General/LastXmltvFile", "none");
      if (xmltvFile != "none")
      {
        textBoxXmltvFilename.Text = xmltvFile;
        LoadXmltvFile();
      }
    }

    private void buttonBrowse_Click(object sender, EventArgs e)
    {
      FileDialog browse = new OpenFileDialog();
      browse.Filter = "XMLTV epg file (*.xml)|*.xml";
      if (browse.ShowDialog() == DialogResult.OK)
      {
        textBoxXmltvFilename.Text = browse.FileName;
        // Remembering the path lets the Load handler reload this file the next time the form
        // opens.
        SettingsHelper.GetInstance().SetSetting("/Settings/General/LastXmltvFile", textBoxXmltvFilename.Text);
        LoadXmltvFile();
      }
    }

    /// <summary>
    /// Rebuilds the list from the file's /tv/channel nodes, one checked item per node; a missing
    /// file just leaves the list empty.
    /// </summary>
    void LoadXmltvFile()
    {
      try
      {
        // Populate Channels
        listViewChannels.Items.Clear();
        if (System.IO.File.Exists(textBoxXmltvFilename.Text))
        {
          XmlDocument document = new XmlDocument();
          // With no resolver, external DTDs and entities referenced by the file are not fetched
          // during Load.
          document.XmlResolver = null;
          document.Load(textBoxXmltvFilename.Text);
          XmlNodeList channelList = document.SelectNodes("/tv/channel");

          foreach (XmlNode channelNode in channelList)
          {
            // A channel node without an id attribute throws here; the catch below reports it, and
            // items added before it stay in the list.
            string name = channelNode.Attributes["id"].InnerText;
            string epgMapping = "none";
            int number = 0;
            int channelNumber = 0;
            // A numeric id gives the first guess at the channel number; otherwise it stays 0 and
            // OK assigns one later.
            if (int.TryParse(name, out channelNumber))
            {
              number = channelNumber;
            }

            foreach (XmlNode oChildNode in channelNode.ChildNodes)
            {
              if (oChildNode.Name == "display-name")
              {
                // Only the first display-name becomes the channel name and mapping name.
                if (epgMapping == "none")
                {
                  epgMapping = oChildNode.InnerText;
                }
                channelNumber = 0;
                // Every numeric display-name overrides the number, so the last one wins: id "5"
                // with display-names "News", "202" gives name "News", number 202.
                if (int.TryParse(oChildNode.InnerText, out channelNumber))
                {
                  number = channelNumber;
                }
              }
            }

            // Use the channel number as the tuning info
            string tuningString = "";

            // Mutli-line is nice for human readablity and does not hurt
            // us in this format
            tuningString += "<tuning>\r\n";
            tuningString += "  <type>HDPVR</type>\r\n";
            tuningString += "  <locator>\r\n";
            tuningString += "    <channel>" + number + "</channel>\r\n";
            // The tuning string carries the channel number plus the recorder's input and
            // channel-changer program and arguments, so each channel can be tuned on its own.
            tuningString += "    <input>" + hdpvrRecorder.InputSource + "</input>\r\n";
            tuningString += "    <blaster_executable>" + hdpvrRecorder.ChannelChangerExe + "</blaster_executable>\r\n";
            tuningString += "    <blaster_args>" + hdpvrRecorder.ChannelChangerArgs + "</blaster_args>\r\n";
            tuningString += "  </locator>\r\n";
            tuningString += "</tuning>\r\n";

            // Service type is 25 unless the recorder's crossbar filter name contains "Colossus",
            // in which case it is 4121.
            int serviceType = 25;
            if (hdpvrRecorder.CrossbarFilter.Contains("Colossus"))
            {
              serviceType = 4121;
            }
            ChannelMapping channelMapping = new ChannelMapping(hdpvrRecorder.CaptureSourceOID, number, tuningString, serviceType);
            Channel channel = new Channel();
            channel.Name = epgMapping;
            channel.Number = number;
            channel.SetChannelMapping(hdpvrRecorder.CaptureSourceOID, channelMapping);

            string epgString = "";
            epgString += "<epg>\r\n";
            epgString += "  <source>XMLTV</source>\r\n";
            // SecurityElement.Escape replaces XML special characters so the path, id and name sit
            // in the EPG string as plain text.
            epgString += "  <file>" + SecurityElement.Escape(textBoxXmltvFilename.Text) + "</file>\r\n";
            epgString += "  <mapping_id>" + SecurityElement.Escape(name) + "</mapping_id>\r\n";
            epgString += "  <mapping_name>" + SecurityElement.Escape(epgMapping) + "</mapping_name>\r\n";
            epgString += "</epg>\r\n";
            channel.EPGSource = "XMLTV";
            channel.EPGMapping = epgString;

              string displayName = epgMapping;

            // The item shows only the name; the Tag carries the Channel that buttonOK_Click reads
            // back.
            ListViewItem item = listViewChannels.Items.Add(displayName);
            item.Checked = true;
            item.Tag = channel;
          }
        }
      }
      catch (Exception ex)
      {
        // The full exception text is both logged and shown to the user.
        Logger.Error("Unexpected error parsing xmltv file: " + ex.ToString());
        MessageBox.Show("Invalid xmltv file: \r\n\r\n" + ex.ToString());
      }

    }

    /// <summary>
    /// First pass sets nextFreeChannel to one above the highest checked number; unchecked items are
    /// ignored in both passes. Checked numbers 0, 7 and 3 give 8, so the first zero-numbered
    /// channel becomes 8 and a second becomes 9.
    /// </summary>
    private void buttonOK_Click(object sender, EventArgs e)
    {
      // Determine lowest free channel
      int nextFreeChannel = 0;
      foreach (ListViewItem item in listViewChannels.Items)
      {
        if (item.Checked)
        {
          if (((Channel)item.Tag).Number >= nextFreeChannel)
          {
            nextFreeChannel = ((Channel)item.Tag).Number + 1;
          }
        }
      }

      // Save Channels
      List<Channel> channels = new List<Channel>();
      foreach (ListViewItem item in listViewChannels.Items)
      {
        if (item.Checked)
        {
          if (((Channel)item.Tag).Number == 0)
          {
            ((Channel)item.Tag).Number = nextFreeChannel;

            Channel cur = (Channel)item.Tag;
            // The existing tuning string was built with channel 0, so it is rebuilt with the new
            // number while the existing mapping's service type is kept.
            ChannelMapping curChannelMapping = cur.GetChannelMapping(this.hdpvrRecorder.CaptureSourceOID);
            string tuningString = "";

            // Mutli-line is nice for human readablity and does not hurt
            // us in this format
            tuningString += "<tuning>\r\n";
            tuningString += "  <type>HDPVR</type>\r\n";
            tuningString += "  <locator>\r\n";
            tuningString += "    <channel>" + nextFreeChannel + "</channel>\r\n";
            tuningString += "    <input>" + this.hdpvrRecorder.InputSource + "</input>\r\n";
            tuningString += "    <blaster_executable>" + this.hdpvrRecorder.ChannelChangerExe + "</blaster_executable>\r\n";
            tuningString += "    <blaster_args>" + this.hdpvrRecorder.ChannelChangerArgs + "</blaster_args>\r\n";
            tuningString += "  </locator>\r\n";
            tuningString += "</tuning>\r\n";

            cur.SetChannelMapping(this.hdpvrRecorder.CaptureSourceOID, new ChannelMapping(this.hdpvrRecorder.CaptureSourceOID,
              ((Channel)item.Tag).Number, tuningString, curChannelMapping.serviceType));

            nextFreeChannel++;
          }

          channels.Add((Channel)item.Tag);
        }
      }
      // Saving is skipped when nothing is checked, yet the dialog still closes with OK.
      if (channels.Count > 0)
      {
        Channel.SaveAll(channels);
      }
      DialogResult = DialogResult.OK;
      Close();
    }

    /// <summary>
    /// Reads schedulesdirect.xml from the data directory. When repopulateLineups is true it refills
    /// the lineup combo and selects the first entry; otherwise it keeps the current selection and
    /// only rebuilds the channel list.
    /// </summary>
    void LoadSchedulesDirect(bool repopulateLineups)
    {
      try
      {
        // Populate headends
        if (repopulateLineups)
        {
          comboBoxSDLineups.Items.Clear();
        }
        listViewChannels.Items.Clear();

        // With no cached file the channel list, and the lineup combo when repopulating, are left
        // empty.
        if (System.IO.File.Exists(SettingsHelper.GetInstance().GetDataDirectory() + "schedulesdirect.xml"))
        {
          XmlDocument document = new XmlDocument();
          document.XmlResolver = null;
          document.Load(SettingsHelper.GetInstance().GetDataDirectory() + "schedulesdirect.xml");
          XmlNodeList lineups = document.SelectNodes("/xtvdResponse/xtvd/lineups/lineup");
          if (repopulateLineups)
          {
            foreach (XmlNode lineupNode in lineups)
            {
              // Entries take the form "name (id)", which the id fallback below parses back apart.
              comboBoxSDLineups.Items.Add(lineupNode.Attributes["name"].InnerText + " (" + lineupNode.Attributes["id"].InnerText + ")");
            }
          }

          // Populate combobox
          if (comboBoxSDLineups.Items.Count > 0)
          {
            if (repopulateLineups)
            {
              comboBoxSDLineups.SelectedIndex = 0;
            }

            string selectedName = comboBoxSDLineups.Text;
            // The first lookup matches the whole combo text against the lineup name; if that
            // fails, the id is cut from the text: "Cable (ABC)" gives "ABC)" after the last '('
            // and then "ABC" once the last character is dropped.
            XmlNode lineupXmlNode = document.SelectSingleNode("/xtvdResponse/xtvd/lineups/lineup[@name=\"" + comboBoxSDLineups.Text + "\"]");
            if (lineupXmlNode == null && selectedName != "")
            {
              string id = selectedName.Substring(selectedName.LastIndexOf('(') + 1);
              id = id.Substring(0, id.Length - 1);
              lineupXmlNode = document.SelectSingleNode("/xtvdResponse/xtvd/lineups/lineup[@id=\"" + id + "\"]");
            }
            if (lineupXmlNode != null)
            {
              // Maps station id to call sign; a repeated station id keeps the last call sign read.
              Dictionary<string, string> callsigns = new Dictionary<string, string>();
              XmlNodeList stations = document.SelectNodes("/xtvdResponse/xtvd/stations/station");
              foreach (XmlNode xmlChannel in stations)
              {
                callsigns[xmlChannel.Attributes["id"].InnerText] = xmlChannel.SelectSingleNode("callSign").InnerText;
              }

              // Channels are collected in a temporary list ordered by channel number
              SortedDictionary<int, Channel> loadedChannels = new SortedDictionary<int, Channel>();
              listViewChannels.Items.Clear();
              // Populate channel list
              XmlNodeList lineupMaps = lineupXmlNode.SelectNodes("map");
              foreach (XmlNode map in lineupMaps)
              {
                string stationId = map.Attributes["station"].InnerText;
                // A non-numeric channel attribute throws here, and because items are only added
                // after this loop, the list is left empty.
                int channelNumber = int.Parse(map.Attributes["channel"].InnerText);
                // Maps whose station has no call sign are skipped.
                if (callsigns.ContainsKey(stationId))
                {
                  string epgMapping = callsigns[stationId];

                  // Mutli-line is nice for human readablity and does not hurt
                  // us in this format
                  string tuningString = "";
                  tuningString += "<tuning>\r\n";
                  tuningString += "  <type>HDPVR</type>\r\n";
                  tuningString += "  <locator>\r\n";
                  tuningString += "    <channel>" + channelNumber + "</channel>\r\n";
                  tuningString += "    <input>" + this.hdpvrRecorder.InputSource + "</input>\r\n";
                  tuningString += "    <blaster_executable>" + this.hdpvrRecorder.ChannelChangerExe + "</blaster_executable>\r\n";
                  tuningString += "    <blaster_args>" + this.hdpvrRecorder.ChannelChangerArgs + "</blaster_args>\r\n";
                  tuningString += "  </locator>\r\n";
                  tuningString += "</tuning>\r\n";

                  int serviceType = 25;
                  if (this.hdpvrRecorder.CrossbarFilter.Contains("Colossus"))
                  {
                    serviceType = 4121;
                  }
                  ChannelMapping channelMapping = new ChannelMapping(this.hdpvrRecorder.CaptureSourceOID, channelNumber, tuningString, serviceType);
                  Channel channel = new Channel();
                  channel.Name = epgMapping;
                  channel.Number = channelNumber;
                  channel.SetChannelMapping(this.hdpvrRecorder.CaptureSourceOID, channelMapping);

                  string epgString = "";
                  epgString += "<epg>\r\n";
                  // Schedules Direct channels are mapped by station id alone, with no file or
                  // name.
                  epgString += "  <source>Schedules Direct</source>\r\n";
                  epgString += "  <station>" + stationId + "</station>\r\n";
                  epgString += "</epg>\r\n";
                  channel.EPGSource = "Schedules Direct";
                  channel.EPGMapping = epgString;

                  // Save the channel
                  if (loadedChannels.ContainsKey(channelNumber))
                  {
                    loadedChannels.Remove(channelNumber);
                  }
                  loadedChannels.Add(channelNumber, channel);
                }
              }

              // Insert channels into list view
              foreach (int key in loadedChannels.Keys)
              {
                Channel channel = (Channel)loadedChannels[key];
                // Shown as "number - name", for example "5 - ABC".
                string displayName = channel.Number + " - " + channel.Name;

                ListViewItem item = listViewChannels.Items.Add(displayName);
                item.Checked = true;
                item.Tag = (Channel)channel;
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        // Only the exception message is shown and nothing is logged, unlike the XMLTV path.
        MessageBox.Show("Unexpected Error:   " + ex.Message);
      }
    }

    private void comboBoxSource_SelectedIndexChanged(object sender, EventArgs e)
    {
      // Each branch shows its own controls, hides the other set and reloads the list, discarding
      // any check marks the user changed.
      if (comboBoxSource.SelectedIndex == 0) // XMLTV
      {
        labelXmltvSource.Visible = true;
        textBoxXmltvFilename.Visible = true;
        buttonBrowse.Visible = true;
        labelLineup.Visible = false;
        comboBoxSDLineups.Visible = false;
        labelSDUsername.Visible = false;
        labelSDPassword.Visible = false;
        textBoxSDUsername.Visible = false;
        textBoxSDPassword.Visible = false;
        buttonSDLogin.Visible = false;

        LoadXmltvFile();
      }
      else // Schedules Direct
      {
        labelXmltvSource.Visible = false;
        textBoxXmltvFilename.Visible = false;
        buttonBrowse.Visible = false;
        labelLineup.Visible = true;
        comboBoxSDLineups.Visible = true;
        labelSDUsername.Visible = true;
        labelSDPassword.Visible = true;
        textBoxSDUsername.Visible = true;
        textBoxSDPassword.Visible = true;
        buttonSDLogin.Visible = true;

        LoadSchedulesDirect(true);
      }
    }

    private void buttonSDLogin_Click(object sender, EventArgs e)
    {
      // Fetches fresh data into the cache with the entered credentials, then reloads lineups and
      // channels. Because the catch swallows errors, the cursor is always restored afterwards.
      Cursor = Cursors.WaitCursor;
      SchedulesDirectEPGSource source = new SchedulesDirectEPGSource();
      try
      {
        source.UpdateCache(textBoxSDUsername.Text, textBoxSDPassword.Text);
        LoadSchedulesDirect(true);
      }
      catch (Exception ex)
      {
        MessageBox.Show("Unexpected Error:   " + ex.Message);
      }
      Cursor = Cursors.Default;
    }
  }
}
