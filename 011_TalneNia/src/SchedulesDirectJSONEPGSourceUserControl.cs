/*
 * Settings control for an EPG source. It lists the lineups the source already has in a combo box,
 * returns the channels of the selected lineup, and matches local channels to lineup mappings.
 * Lineups load when the Load event fires. Combo box positions must stay aligned with the lineups
 * list, so the manage entry is appended last. The trailing "...manage lineups..." entry and the
 * "..." button both open the lineup dialog. Selection changes are reported through the callback
 * set by SetCallback.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml;

namespace TalneNia
{
  public partial class SchedulesDirectJSONEPGSourceUserControl : UserControl
  {
    SchedulesDirectJSONEPGSource source = new SchedulesDirectJSONEPGSource();
    /// <summary>
    /// Filled by LoadLineups, where combo index i maps to lineups[i]; methods that read it need the
    /// Load event to have run first.
    /// </summary>
    List<SchedulesDirectJSONEPGSource.SchedulesDirectLineup> lineups;
    /// <summary>
    /// Concatenated lineup names at the last load; compared after the manage dialog to decide
    /// whether to reload.
    /// </summary>
    String lineupHash = "";
    NorveRix.IEPGSourceCallback callback = null;

    public SchedulesDirectJSONEPGSourceUserControl()
    {
      bool supportsVisualStyles = true;
      try
      {
        // Major version 5, or a renderer probe that throws, means no visual styles; the
        // owner-drawn combo is then replaced by a plain ComboBox.
        if (Environment.OSVersion.Version.Major == 5)
        {
          supportsVisualStyles = false;
        }
        else
        {
          System.Windows.Forms.VisualStyles.VisualStyleRenderer renderer = new System.Windows.Forms.VisualStyles.VisualStyleRenderer(System.Windows.Forms.VisualStyles.VisualStyleElement.Button.PushButton.Normal);
        }
      }
      catch (Exception)
      {
        supportsVisualStyles = false;
      }
      InitializeComponent();
      if (!supportsVisualStyles)
      {
        Controls.Remove(this.comboBoxLineup);
        // The replacement is a new instance, so every property and the SelectedIndexChanged
        // handler must be set again; without the handler, selection changes would not reach the
        // callback.
        comboBoxLineup = new ComboBox();
        this.comboBoxLineup.DrawMode = System.Windows.Forms.DrawMode.Normal;
        this.comboBoxLineup.DropDownStyle = ComboBoxStyle.DropDownList;
        this.comboBoxLineup.FormattingEnabled = true;
        this.comboBoxLineup.Items.AddRange(new object[] {
          "...manage lineups..."});
        this.comboBoxLineup.Location = new System.Drawing.Point(65, 11);
        this.comboBoxLineup.Name = "comboBoxLineup";
        this.comboBoxLineup.Size = new System.Drawing.Size(313, 21);
        this.comboBoxLineup.TabIndex = 1;
        this.comboBoxLineup.SelectedIndexChanged += new System.EventHandler(this.comboBoxLineup_SelectedIndexChanged);
        this.Controls.Add(this.comboBoxLineup);
      }
    }

    public void SetCallback(NorveRix.IEPGSourceCallback callback)
    {
      this.callback = callback;
    }

    private void SchedulesDirectJSONEPGSourceUserControl_Load(object sender, EventArgs e)
    {
      LoadLineups();
    }

    /// <summary>
    /// Selects the first lineup that carries the station call sign from /epg/station in the
    /// channel's EPG mapping XML; with no match the selection is unchanged.
    /// </summary>
    public void SetSelectedLineup(NorveRix.Channel channel)
    {
      XmlDocument d = new XmlDocument();
      d.LoadXml(channel.EPGMapping);
      string callSign = d.SelectSingleNode("/epg/station").InnerText;
      foreach (SchedulesDirectJSONEPGSource.SchedulesDirectLineup lineup in lineups)
      {
        if (source.LineupHasStation(lineup, callSign))
        {
          comboBoxLineup.SelectedItem = lineup;
          break;
        }
      }
    }

    /// <summary>
    /// Returns the mapping whose mapping string equals the channel's EPGMapping exactly, or null;
    /// each element must be a SchedulesDirectMapping or the cast throws.
    /// </summary>
    public object GetSelectedObject(NorveRix.Channel channel, List<Object> mappings)
    {
      XmlDocument d = new XmlDocument();
      d.LoadXml(channel.EPGMapping);
      string callSign = d.SelectSingleNode("/epg/station").InnerText;

      foreach (Object o in mappings)
      {
        SchedulesDirectJSONEPGSource.SchedulesDirectMapping sdm = (SchedulesDirectJSONEPGSource.SchedulesDirectMapping)o;
        if (sdm.mapping == channel.EPGMapping)
          return sdm;

      }
      return null;
    }
    /// <summary>
    /// attempt to find a mapping with matching formattednumber 
    /// </summary>
    /// <param name="channel"></param>
    /// <param name="mappings"></param>
    /// <returns></returns>
    public object GetSuggestedMapping(NorveRix.Channel channel, List<Object> mappings)
    {
      // For DVB the key is SID:TSID:ONID; for example SID 1, TSID 2, ONID 3 gives "1:2:3", and a
      // later DVB mapping overwrites an earlier key.
      string alternateMapping = null;
      //are we a DVB channel?
      foreach (NorveRix.ChannelMapping cm in channel.Mappings)
      {
        if (cm.ReadableType().StartsWith("DVB"))
        {
          int sid = cm.SID;
          int tsid = cm.TSID;
          int onid = cm.ONID;
          alternateMapping = sid + ":" + tsid + ":" + onid;
        }
      }

      //are we an ATSC ?
      bool isATSC = false;
      // Only the first channel mapping's capture source decides ATSC, so the channel needs at
      // least one mapping.
      TalneNia.Visible.CaptureSource cs = TalneNia.Visible.CaptureSource.LoadByOID(channel.Mappings[0].captureSourceOID);
      if (cs != null && cs.SourceType == "ATSC")
      {
        isATSC = true;
        // For ATSC, a number match is tried across all mappings first, and a hit also renames the
        // channel to the mapping's name.
        foreach (Object o in mappings)
        {
          SchedulesDirectJSONEPGSource.SchedulesDirectMapping sdm = (SchedulesDirectJSONEPGSource.SchedulesDirectMapping)o;
          if (channel.FormattedNumber == sdm.FormattedNumber)
          {
            //sigh grumble, yes set the channel name while we are at it
            channel.Name = sdm.name;
            return sdm;

          }
        }
      }


      // The tests run per mapping in list order, so an earlier mapping that matches by name or
      // number beats a later one that matches the DVB key.
      foreach (Object o in mappings)
      {
        SchedulesDirectJSONEPGSource.SchedulesDirectMapping sdm = (SchedulesDirectJSONEPGSource.SchedulesDirectMapping)o;
        if (alternateMapping != null && alternateMapping == sdm.alternateMapping)
          return sdm;
        if (isATSC && channel.FormattedNumber == sdm.FormattedNumber)
          return sdm; //char input as ATSC is such a PITA
        // Names are compared after lowercasing and removing spaces and hyphens, so "News One-HD"
        // matches "news onehd".
        if (sdm.name.ToLower().Replace(" ","").Replace("-","") == channel.Name.ToLower().Replace(" ", "").Replace("-", ""))
          return sdm; //use the channel name to match shows
        if (channel.FormattedNumber == sdm.FormattedNumber)
          return sdm; //fallback option is to use the formatter number
      }
      return null;
    }

    /// <summary>
    /// Order-sensitive concatenation of names; for example, lineups "A" and "B" give "AB".
    /// </summary>
    private string GetLineupHash(List<SchedulesDirectJSONEPGSource.SchedulesDirectLineup> lineups)
    {
      string hash = "";
      foreach (var s in lineups)
      {
        hash += s.name;
      }
      return hash;
    }

    private void LoadLineups()
    {
      Cursor = Cursors.WaitCursor;
      comboBoxLineup.Items.Clear();
      lineups = source.GetExistingLineups();
      foreach (SchedulesDirectJSONEPGSource.SchedulesDirectLineup lineup in lineups)
      {
        comboBoxLineup.Items.Add(lineup);
      }
      lineupHash = GetLineupHash(lineups);
      if (comboBoxLineup.Items.Count == 0)
        comboBoxLineup.Items.Add("No lineup selected");
      
      // Setting the index fires SelectedIndexChanged, which asks the callback to reload channels.
      comboBoxLineup.SelectedIndex = 0;
      // Added after the selection is set, so positions 0..n-1 still line up with lineups.
      comboBoxLineup.Items.Add("...manage lineups...");
      Cursor = Cursors.Default;
    }

    private void comboBoxLineup_SelectedIndexChanged(object sender, EventArgs e)
    {
      
      if (comboBoxLineup.Text == "...manage lineups...")
      {
        // Resetting to 0 re-enters this handler with the first entry, which triggers a callback
        // reload before the dialog opens.
        comboBoxLineup.SelectedIndex = 0;
        
        SchedulesDirectManageLineupsForm manage = new SchedulesDirectManageLineupsForm();
        manage.ShowDialog();
        LoadLineups();
        return;
      }
      if (callback != null)
      {
        callback.ReloadEPGSourceChannels();
      }
    }

    public NorveRix.Channel CreateChannel(SchedulesDirectJSONEPGSource.SchedulesDirectMapping mapping)
    {
      return source.CreateChannelFromMapping(mapping);
    }

    public List<Object> GetChannels()
    {
      List<Object> epgMappings = new List<Object>();
      // The text check excludes the placeholder shown when there are no lineups, because index 0
      // would have no entry in lineups.
      if (comboBoxLineup.SelectedIndex != -1 && comboBoxLineup.Text != "No lineup selected")
      {
        // get channels from source
        epgMappings.AddRange(source.GetChannelsForLineup(lineups[comboBoxLineup.SelectedIndex]));
      }
      return epgMappings;
    }

    private void buttonManageLineup_Click(object sender, EventArgs e)
    {
      SchedulesDirectManageLineupsForm manage = new SchedulesDirectManageLineupsForm();
      manage.ShowDialog();
      // Reloads only when the names changed, so the current selection is otherwise kept.
      if (GetLineupHash(source.GetExistingLineups()) != lineupHash)
      {
        //changed something
        LoadLineups();
      }
    }


  }
}
