/*
 * Shows the server's live status on a settings page as a tree of devices and pending recordings,
 * refreshed by polling. Loading the page builds the tree once and starts the timer, each tick
 * rebuilds it through the same method, and closing the page stops the timer. Each poll asks the
 * schedule helper for a status XML text and parses its Device and Recording elements into nodes.
 * The poll rate adapts: 300 ms while calls succeed, 8000 ms after a call throws.
 */
using System;
using System.Xml;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using NorveRix;
using LandaRia.Utility;

namespace LandaRia.Settings
{
  public class StatusPage : SettingsPage
  {
    private IContainer components;
    private Timer timer1;
    private GroupBox groupBox1;
    private TreeView treeViewStatus;

    /// <summary>
    /// Last status text that was fully rendered; a new text is drawn only when it differs from this
    /// one.
    /// </summary>
    string lastStatus = "";

    public StatusPage()
    {
      InitializeComponent();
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
    /// Set on load so that SaveSettings does nothing for a page that was never shown.
    /// </summary>
    private bool pageLoaded = false;

    private void StatusPage_Load(object sender, EventArgs e)
    {
      SettingsHelper settings = SettingsHelper.GetInstance();
      pageLoaded = true;

      LoadTreeView();
      // The timer starts only after the first build, and every tick repeats LoadTreeView.
      timer1.Start();
    }

    public override void OnClose()
    {
      base.OnClose();
      // Stopping the timer here ends polling once the page closes.
      timer1.Stop();
    }

    private void LoadTreeView()
    {
      string result = "";
      try
      {
        result = ScheduleHelperFactory.GetScheduleHelper().GetServerStatus();
        // Restores the normal rate after an earlier failure slowed polling to 8000 ms.
        if (timer1.Interval != 300)
        {
          timer1.Interval = 300;
        }
      }
      catch (Exception)
      {
        // A failed call slows polling to 8 s and leaves the current tree as it is.
        timer1.Interval = 8000;
        return;
      }
      // The tree is rebuilt only when a status text arrives (the remote helper gives null when
      // the server cannot be reached) and has changed, so nodes do not flicker on every 300 ms tick.
      if (result != null && result != lastStatus)
      {
        treeViewStatus.Nodes.Clear();
        TreeNode deviceNode = treeViewStatus.Nodes.Add("Devices");
        XmlDocument xmldoc = new XmlDocument();
        // With no resolver, external resources referenced by the status text are not fetched.
        xmldoc.XmlResolver = null;
        xmldoc.LoadXml(result);

        XmlNodeList nodeList = xmldoc.SelectNodes("/Status/Device");
        foreach (XmlNode node in nodeList)
        {
          string deviceName = node.Attributes["identifier"].InnerText;
          string quality = "";
          // The quality attribute is optional; when it is present the label becomes, for example,
          // "Tuner1 (quality=85%)".
          if (node.Attributes["quality"] != null)
          {
            quality = " (quality=" + node.Attributes["quality"].InnerText + "%)";
          }
          TreeNode deviceChildNode = deviceNode.Nodes.Add(deviceName + quality);
          foreach (XmlNode childNode in node.ChildNodes)
          {
            if (childNode.Name == "LiveTV")
            {
              string channel = childNode.InnerText;
              // Keeps the text after the first '&'; "x&News" becomes "News", and without an '&'
              // IndexOf gives -1, so the whole text is kept.
              channel = channel.Substring(channel.IndexOf('&') + 1);
              deviceChildNode.Nodes.Add("Live TV: " + channel);
            }
            else if (childNode.Name == "Recording")
            {
              deviceChildNode.Nodes.Add("Recording: " + childNode.InnerText);
            }
          }
        }
        deviceNode.ExpandAll();
        TreeNode recordingNode = treeViewStatus.Nodes.Add("Pending Recordings");
        {
          nodeList = xmldoc.SelectNodes("/Status/Recording");
          foreach (XmlNode node in nodeList)
          {
            int oid = int.Parse(node.Attributes["oid"].InnerText);
            string name = node.SelectSingleNode("Name").InnerText;
            string channel = node.SelectSingleNode("Channel").InnerText;
            DateTime sch_start = DateTime.Parse(node.SelectSingleNode("StartTime").InnerText);
            // Parsed start and end times are converted to local time for display.
            DateTime start = sch_start.ToLocalTime();
            DateTime sch_end = DateTime.Parse(node.SelectSingleNode("EndTime").InnerText);
            DateTime end = sch_end.ToLocalTime();
            string timespan = start.ToShortDateString() + " " +
                              start.ToShortTimeString() +
                              " - " + end.ToShortTimeString();
            recordingNode.Nodes.Add(name + " (" + channel + ": " + timespan + ")");
          }
          // Recorded only after both sections are built, so the next tick skips identical text.
          lastStatus = result;
        }
      }
    }

    private void timer1_Tick(object sender, EventArgs e)
    {
      LoadTreeView();
    }

    public override void SaveSettings()
    {
      base.SaveSettings();
      if (!pageLoaded)
        return;
      SettingsHelper settings = SettingsHelper.GetInstance();
    }

    private void InitializeComponent()
    {
      this.components = new Container();
      this.timer1 = new Timer(this.components);
      this.groupBox1 = new GroupBox();
      this.treeViewStatus = new TreeView();
      this.groupBox1.SuspendLayout();
      this.SuspendLayout();
      //
      // timer1
      //
      this.timer1.Interval = 300;
      this.timer1.Tick += new EventHandler(this.timer1_Tick);
      //
      // groupBox1
      //
      this.groupBox1.Controls.Add(this.treeViewStatus);
      this.groupBox1.Location = new Point(3, 3);
      this.groupBox1.Name = "groupBox1";
      this.groupBox1.Size = new Size(531, 338);
      this.groupBox1.TabIndex = 0;
      this.groupBox1.TabStop = false;
      this.groupBox1.Text = "Status";
      //
      // treeViewStatus
      //
      this.treeViewStatus.Location = new Point(10, 19);
      this.treeViewStatus.Name = "treeViewStatus";
      this.treeViewStatus.Size = new Size(510, 309);
      this.treeViewStatus.TabIndex = 0;
      //
      // StatusPage
      //
      this.AutoScaleDimensions = new SizeF(6F, 13F);
      this.AutoScaleMode = AutoScaleMode.Font;
      this.Controls.Add(this.groupBox1);
      this.Name = "StatusPage";
      this.Load += new EventHandler(this.StatusPage_Load);
      this.groupBox1.ResumeLayout(false);
      this.ResumeLayout(false);
    }
  }
}
