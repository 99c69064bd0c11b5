/*
 * Shows a popup that lists channels with the programme airing now and the one after it, filtered
 * by a channel group chosen with Left and Right. The constructor reads the client-mode setting and
 * restores the remembered group. It then calls LoadCurrentListings and LoadList in that order. In
 * normal mode, one batch query of EPG_EVENT fills nowEvents and nextEvents before the list items
 * are built. In client mode, each item fetches its own listings the first time it renders, in
 * UpdateOnRenderElement. Every five seconds GetRenderList checks whether the earliest current
 * programme has ended and, if so, rebuilds the listings while keeping the selection.
 */
using NorveRix;
using NorveRix.Base;
using NorveRix.Controls;
using static NorveRix.Controls.UiList;
using static NorveRix.SkinHelper;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Drawing;

namespace LandaRia.Players
{
  class NowNextPlugin2 : SimplePopup, IUiListCallback, IPluginCallback, IUpdateOnRenderElement
  {
    protected UiList uiList;
    List<Channel> channels;
    /// <summary>
    /// Keyed by channel OID; nowEvents holds the first event overlapping the query window and
    /// nextEvents the second. Only LoadCurrentListings fills them, so they stay empty in client
    /// mode.
    /// </summary>
    Dictionary<int, EPGEvent> nowEvents = new Dictionary<int, EPGEvent>();
    Dictionary<int, EPGEvent> nextEvents = new Dictionary<int, EPGEvent>();
    private UiStatic channelGroupStatic;
    /// <summary>
    /// The list given to the constructor, restored whenever groupIndex is 0; for any other group,
    /// channels is replaced by that group's channels.
    /// </summary>
    private List<Channel> originalChannels;
    private List<string> groups;
    /// <summary>
    /// Index into groups; 0 means no filtering, and it stays 0 when the remembered group name is
    /// not among the groups.
    /// </summary>
    private int groupIndex;
    private DateTime lastStaleCheck = DateTime.Now;
    /// <summary>
    /// Earliest UTC end time among the displayed current programmes; DateTime.MaxValue means
    /// nothing is waiting to expire.
    /// </summary>
    private DateTime nextExpiry = DateTime.MaxValue;
    private bool clientMode;

    public NowNextPlugin2(List<Channel> availableChannels, int currentChannelIndex) : base(new SkinHelper("Popups\\NowNext.xml"), "NowNext", new Hashtable(), null)
    {
      channels = availableChannels;
      originalChannels = availableChannels;
      SettingsHelper settings = SettingsHelper.GetInstance();
      if (settings.GetSetting("/Settings/Recording/ClientMode", false))
      {
        clientMode = true;
      }

      groups = new List<string>();
      groups.AddRange(Channel.GetChannelGroups());
      if (groups.Contains(Remembered.GetValue("LastChannelGroup", "All Channels")))
      {
        groupIndex = groups.IndexOf(Remembered.GetValue("LastChannelGroup", "All Channels"));
      }

      Hashtable channelGroupParams = new Hashtable();
      // groups must be non-empty here, because groupIndex 0 is read even when no remembered group
      // matched.
      channelGroupParams["@channelGroup"] = groups[groupIndex];
      channelGroupStatic = new UiStatic("ChannelGroup", channelGroupParams, skinHelper);

      Hashtable staticParams = new Hashtable();
      staticParams["@title"] = "Now Playing";
      backgroundUiStatic.Args = staticParams;
      uiList = new UiList(this, "View", "Item", new Hashtable(), skinHelper, UiList.ViewMode.LIST);
      uiList.Selected = true;
      // LoadCurrentListings must run first, because it may replace channels for the chosen group
      // and fills the dictionaries that LoadList reads.
      LoadCurrentListings();
      LoadList(currentChannelIndex);
    }

    /// <summary>
    /// Returns events that overlap the window, grouped by channel and in start order, keeping at
    /// most maxPerChannel per channel (0 means no cap). A null ids means every channel. A single id
    /// is filtered in SQL; any other list is filtered row by row, so an empty list yields an empty
    /// result.
    /// </summary>
    private Dictionary<int, List<EPGEvent>> GetChannelListings(List<int> ids, DateTime startTime, DateTime endTime, int maxPerChannel)
    {
      Dictionary<int, List<EPGEvent>> channelListings = new Dictionary<int, List<EPGEvent>>();
      Logger.Debug("GetChannelListings");
      DatabaseHelper db = DatabaseHelper.GetInstance();
      DbConnection connection = db.GetConnection();
      try
      {
        // Overlap test: with a window of 20:00–01:00, an event running 19:30–20:30 qualifies
        // because it ends after 20:00 and starts before 01:00.
        string sql = @"select * from EPG_EVENT where (end_time>@start_time and start_time<@end_time)  order by channel_oid, start_time";
        if (ids is object && ids.Count == 1)
        {
          sql = "select * from EPG_EVENT where (end_time>@start_time and start_time<@end_time) and channel_oid = @channel_oid order by channel_oid, start_time";
        }
        DbCommand cmd = db.CreateCommand(connection, sql);
        cmd.Parameters.Add(db.GetDatabaseParameter("@start_time", DbType.DateTime));
        cmd.Parameters.Add(db.GetDatabaseParameter("@end_time", DbType.DateTime));
        // Rebuilding the value keeps only whole seconds and leaves the DateTime Kind unspecified.
        cmd.Parameters[0].Value = new DateTime(startTime.Year, startTime.Month, startTime.Day, startTime.Hour, startTime.Minute, startTime.Second);
        cmd.Parameters[0].DbType = DbType.DateTime;
        cmd.Parameters[1].Value = new DateTime(endTime.Year, endTime.Month, endTime.Day, endTime.Hour, endTime.Minute, endTime.Second);
        cmd.Parameters[1].DbType = DbType.DateTime;
        if (ids is object && ids.Count == 1)
        {
          cmd.Parameters.Add(db.GetDatabaseParameter("@channel_oid", DbType.Int32));
          cmd.Parameters[2].Value = ids[0];
        }
        DbDataReader reader = cmd.ExecuteReader();
        while (reader.Read())
        {
          int channelId = reader.GetInt32(reader.GetOrdinal("channel_oid"));

          if (ids == null || ids.Contains(channelId))
          {
            if (!channelListings.ContainsKey(channelId))
            {
              channelListings[channelId] = new List<EPGEvent>();
            }

            // Rows arrive ordered by start_time within each channel, so the events kept are that
            // channel's earliest overlapping ones.
            if (maxPerChannel == 0 || channelListings[channelId].Count < maxPerChannel)
            {
              channelListings[channelId].Add(EPGEvent.FromDbReaderRow(reader));
            }
          }
        }
        reader.Close();

      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error loading now/next: " + ex.ToString());
      }

      // Runs after the catch block, so the connection is handed back even when the query fails; a
      // failure returns whatever had been collected.
      db.FreeConnection(connection);
      Logger.Debug("GetChannelListings@exit");

      return channelListings;
    }

    /// <summary>
    /// Per-channel variant used in client mode. It selects all of the channel's events and applies
    /// the same overlap test in code instead of in SQL.
    /// </summary>
    private Dictionary<int, List<EPGEvent>> GetChannelListings(int channelOID, DateTime startTime, DateTime endTime, int maxPerChannel)
    {
      Dictionary<int, List<EPGEvent>> channelListings = new Dictionary<int, List<EPGEvent>>();
      Logger.Debug("GetChannelListings");
      DatabaseHelper db = DatabaseHelper.GetInstance();
      DbConnection connection = db.GetConnection();
      try
      {
        string sql = "select * from EPG_EVENT where channel_oid = @channel_oid order by start_time";

        DbCommand cmd = db.CreateCommand(connection, sql);
        cmd.Parameters.Add(db.GetDatabaseParameter("@channel_oid", DbType.Int32));
        cmd.Parameters[0].Value = channelOID;
        // Created before reading, so a channel with no matching events still gets an empty list
        // under its OID.
        channelListings[channelOID] = new List<EPGEvent>();

        DbDataReader reader = cmd.ExecuteReader();
        // Column ordinals are resolved once rather than on every row.
        int startTimeIndex = reader.GetOrdinal("start_time");
        int endTimeIndex = reader.GetOrdinal("end_time");

        while (reader.Read())
        {
          DateTime start = reader.GetDateTime(startTimeIndex);
          DateTime end = reader.GetDateTime(endTimeIndex);

          if (end > startTime && start < endTime)
          {
            if (maxPerChannel == 0 || channelListings[channelOID].Count < maxPerChannel)
            {
              channelListings[channelOID].Add(EPGEvent.FromDbReaderRow(reader));
            }

          }
        }
        reader.Close();

      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error loading now/next: " + ex.ToString());
      }

      db.FreeConnection(connection);
      Logger.Debug("GetChannelListings@exit");

      return channelListings;
    }

    private void LoadList(int currentChannelIndex)
    {
      Dictionary<int, Channel> channelIdLookup = new Dictionary<int, Channel>();
      List<ListObject> list = new List<ListObject>();
      foreach (Channel channel in channels)
      {
        ListItem item = new ListItem();
        item["@channel"] = channel;
        item["@channelName"] = channel.Name;
        item["@channelNumber"] = channel.FormattedNumber;
        // Stores this popup in the item so that UpdateOnRenderElement receives the item's
        // parameters.
        item["@callbackOnRender"] = this;
        item["@description"] = "";
        if (!clientMode)
        {
          if (nowEvents.ContainsKey(channel.OID))
          {
            EPGEvent e = nowEvents[channel.OID];
            item["@now"] = e.Title + " (" + e.StartTime.ToLocalTime().ToShortTimeString() + " - " + e.EndTime.ToLocalTime().ToShortTimeString() + ")";
            item["@description"] = e.Description;
            // Keeps the minimum end time; programmes ending at 20:30 and 21:00 leave nextExpiry at
            // 20:30.
            if (nextExpiry > e.EndTime) nextExpiry = e.EndTime;
          }
          else
          {
            item["@now"] = "No Listings for this time";
          }

          if (nextEvents.ContainsKey(channel.OID))
          {
            EPGEvent e = nextEvents[channel.OID];
            item["@next"] = LanguageServices.GetInstance().GetTranslation("next:") + " " + e.Title;
            item["@nextDescription"] = e.Description;
          }
          else
          {
            item["@next"] = "next: No Listings for this time";
          }
        }
        channelIdLookup[channel.OID] = channel;
        list.Add(item);
      }

      // An index greater than the item count falls back to the first item.
      if (currentChannelIndex > list.Count) currentChannelIndex = 0;
      uiList.SetListObjects(list, currentChannelIndex);
    }

    /// <summary>
    /// Clears the listings and nextExpiry, picks the channel set for the current group, then
    /// fetches two events per channel over the next five hours in UTC.
    /// </summary>
    private void LoadCurrentListings()
    {
      nowEvents = new Dictionary<int, EPGEvent>();
      nextEvents = new Dictionary<int, EPGEvent>();
      nextExpiry = DateTime.MaxValue;
      int maxPerChannel = 2;
      DateTime startTime = DateTime.Now.ToUniversalTime();
      DateTime endTime = startTime.AddHours(5);


      if (groupIndex == 0)
      {
        channels = originalChannels;
      }

      // Left null for group 0, so the query covers every channel in EPG_EVENT rather than only
      // those in originalChannels.
      List<int> ids = null;

      if (groupIndex != 0)
      {
        ids = new List<int>();
        channels = Channel.LoadForGroup(groups[groupIndex]);
        foreach (Channel channel in channels)
        {
          ids.Add(channel.OID);
        }
      }

      Dictionary<int, List<EPGEvent>> channelListings = GetChannelListings(ids, startTime, endTime, maxPerChannel);
      foreach (int channelId in channelListings.Keys)
      {
        List<EPGEvent> events = channelListings[channelId];
        // A channel with just one event in five hours is queried again on its own over two days,
        // so that a following programme can still be found. Overwriting startTime and endTime is
        // harmless because nothing reads them after the batch query.
        if (events.Count == 1)
        {
          //bump the start and end time right out...
          startTime = DateTime.Now.ToUniversalTime();
          endTime = startTime.AddDays(2);
          List<int> guideLookupIds = new List<int>();
          guideLookupIds.Add(channelId);
          events = GetChannelListings(guideLookupIds, startTime, endTime, maxPerChannel)[channelId];
        }

        // Channels with no events in the window never become keys, so LoadList shows "No Listings"
        // for them.
        if (events.Count > 0)
        {
          nowEvents[channelId] = events[0];
        }

        if (events.Count > 1)
        {
          nextEvents[channelId] = events[1];
        }
      }
    }

    public override List<UiElement> GetRenderList()
    {
      // Throttled to one check every five seconds of local time, while nextExpiry is compared
      // against UTC because event times are stored in UTC.
      if (lastStaleCheck.AddSeconds(5) < DateTime.Now)
      {
        if (nextExpiry < DateTime.Now.ToUniversalTime())
        {
          LoadCurrentListings();
          // Reloading keeps the current selection instead of jumping back to the first item.
          LoadList(uiList.GetSelectionIndex());
        }
        lastStaleCheck = DateTime.Now;
      }

      List<UiElement> list = base.GetRenderList();
      list.AddRange(uiList.GetRenderList());
      list.AddRange(channelGroupStatic.GetRenderList());
      return list;
    }

    public override bool OnKeyDown(KeyEventArgs e)
    {
      if (e.KeyCode == Keys.Escape)
      {
        callback.PluginCallback(this, "ClearPopup", null);
        return true;
      }
      else if (e.KeyCode == Keys.Left)
      {
        // Wraps from the first group to the last. There is no return, so the key still reaches
        // uiList.OnKeyDown and possibly the base handler.
        groupIndex--;
        if (groupIndex < 0) groupIndex = groups.Count - 1;
        Hashtable channelGroupParams = new Hashtable();
        channelGroupParams["@channelGroup"] = groups[groupIndex];
        channelGroupStatic.Args = channelGroupParams;
        LoadCurrentListings();
        LoadList(0);
      }
      else if (e.KeyCode == Keys.Right)
      {
        groupIndex++;
        // Wraps from the last group back to group 0, the unfiltered channel list.
        if (groupIndex > groups.Count - 1) groupIndex = 0;
        Hashtable channelGroupParams = new Hashtable();
        channelGroupParams["@channelGroup"] = groups[groupIndex];
        channelGroupStatic.Args = channelGroupParams;
        LoadCurrentListings();
        LoadList(0);
      }
      if (uiList.OnKeyDown(e)) return true;
      return base.OnKeyDown(e);
    }
    public override bool OnClick(PointF location)
    {
      // A click outside the NowNext element closes the popup.
      if (!skinHelper.GetRelativeElementRectangle("NowNext").Contains(location))
      {
        PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
        return true;
      }
      if (uiList.OnClick(location)) return true;
      return base.OnClick(location);
    }

    public override bool OnDblClick(PointF location)
    {
      if (uiList.OnDblClick(location)) return true;
      return base.OnDblClick(location);
    }

    public override void OnMouseWheel(MouseEventArgs e)
    {
      // A positive delta moves the selection up and a negative one moves it down, by routing
      // through OnKeyDown; a zero delta is ignored.
      if (e.Delta > 0)
        OnKeyDown(new KeyEventArgs(Keys.Up));
      else if (e.Delta < 0)
        OnKeyDown(new KeyEventArgs(Keys.Down));
    }

    #region IUiListCallback Members

    public override bool NeedsRendering()
    {
      // Always requests rendering, so GetRenderList, where the stale check runs, keeps being
      // called.
      return true;
    }

    public void ActivateItem(ListObject selectedObject)
    {
      Channel channel = (Channel)selectedObject.properties["@channel"];
      PluginHelperFactory.GetPluginHelper().PlayLiveTV(channel);
      callback.PluginCallback(this, "ClearPopup", null);
    }

    public void SelectedItem(ListObject selectedObject)
    {
    }

    public void ExitLeft()
    {
    }

    public void ExitRight()
    {
    }

    public void ExitUp()
    {
    }

    public void ExitDown()
    {
    }

    #endregion

    public override void Dispose()
    {
      base.Dispose();
      uiList.Dispose();
    }

    #region IPluginCallback Members

    /// <summary>
    /// "DropOut" reactivates this popup. Any other command disposes the list and the popup,
    /// deactivates the popup, and forwards the command to this popup's own callback if there is
    /// one.
    /// </summary>
    public void PluginCallback(object source, string command, object args)
    {
      if (command == "DropOut")
      {
        PluginHelperFactory.GetPluginHelper().ActivatePopup(this);
      }
      else
      {
        uiList.Dispose();
        base.Dispose();
        PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
        if (callback is object)
        {
          callback.PluginCallback(source, command, args);
        }
      }
    }

    #endregion

    #region IUpdateOnRenderElement Members

    public Hashtable UpdateOnRenderElement(Hashtable parameters)
    {
      Channel channel = (Channel)parameters["@channel"];
      parameters["@channelIcon"] = channel.Icon;

      if (channel.Icon == null)
      {
        parameters["@hasChannelIcon"] = false;
      }
      else
      {
        parameters["@hasChannelIcon"] = true;
      }

      if (clientMode && !parameters.ContainsKey("@now"))
      {
        parameters["@now"] = "";
        parameters["@next"] = "";

        int maxPerChannel = 2;
        DateTime startTime = DateTime.Now.ToUniversalTime();
        DateTime endTime = startTime.AddHours(5);

        Dictionary<int, List<EPGEvent>> channelListings = GetChannelListings(channel.OID, startTime, endTime, maxPerChannel);
        List<EPGEvent> events = channelListings[channel.OID];

        if (events.Count > 0)
        {
          // Takes part in the same expiry check that GetRenderList uses. When it fires, LoadList
          // builds new items without @now, so each item's listings are fetched again.
          if (nextExpiry > events[0].EndTime) nextExpiry = events[0].EndTime;
          parameters["@now"] = events[0].Title + " (" + events[0].StartTime.ToLocalTime().ToShortTimeString() + " - " + events[0].EndTime.ToLocalTime().ToShortTimeString() + ")";
          parameters["@description"] = events[0].Description;
        }

        if (events.Count > 1)
        {
          parameters["@next"] = LanguageServices.GetInstance().GetTranslation("next:") + " " + events[1].Title;
        }
      }
      return parameters;
    }

    #endregion
  }
}
