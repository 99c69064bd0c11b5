/*
 * A screen plugin that lists TV recordings in five views (ready, what's new, pending, recurring
 * and conflicts). The user moves through the views with Left/Right or with the arrow areas on the
 * selected-list label. Activate runs Initialise once; Initialise builds the skin-driven controls,
 * picks the starting view from a setting and calls LoadList. LoadList filters recordings for the
 * current view and, for the ready view, folds them into per-name groups kept in groupListObjects.
 * ActivateItem drills into a group or opens a details popup, and Escape returns to the groups.
 * Sort order is kept per view and saved in the current user's registry; GetImage finds preview
 * artwork on disk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;

using Forms = System.Windows.Forms;
using NorveRix;
using NorveRix.Controls;
using LandaRia.Utility;

using LandaRia.Remoting;

namespace LandaRia.TV
{
  public class Recordings2 : NorveRix.IScreenPlugin, UiList.IUiListCallback,
      NorveRix.IPluginCallback, NorveRix.IEventNotification, UiButtonStrip.IUiButtonStripCallback,
        NorveRix.SkinHelper.IGetImageCallback
  {
        /// <summary>
        /// NextView and PreviousView cycle through the views in this declared order and wrap around
        /// at both ends.
        /// </summary>
        protected enum RecordingView { READY_RECORDINGS, NEW_RECORDING, PENDING_RECORDINGS, RECURRING_RECORDINGS, CONFLICT_RECORDINGS };
        /// <summary>
        /// LoadList has a parameter with the same name that hides this field inside it, but
        /// CreateItemFromRecording reads the field, so callers pass the field's current value.
        /// </summary>
        protected RecordingView recordingView;
        /// <summary>
        /// Set by Activate after the first Initialise so that later activations keep the existing
        /// lists and state.
        /// </summary>
        protected bool initialised;
    protected NorveRix.SkinHelper skinHelper;
    protected UiStatic uiSelectedListStatic;
    protected UiList uiVisibleList;
    protected UiList uiOtherList;
    /// <summary>
    /// Whether the strip is shown is decided by comparing its VisibleUntil time with now, not by
    /// the Visible flag set in Initialise.
    /// </summary>
    protected UiButtonStrip uiButtonStrip;
    /// <summary>
    /// SORT_DEFAULT means the stored order has not been read yet; LoadList replaces it with a real
    /// order on the first load of each view.
    /// </summary>
    protected enum SortOrder { SORT_DEFAULT, SORT_A_TO_Z, SORT_Z_TO_A, SORT_DATE, SORT_DATE_DESC }
    /// <summary>
    /// The getter would throw KeyNotFoundException for a view with no entry, so Initialise seeds
    /// every view before LoadList or Sort run.
    /// </summary>
    protected Dictionary<RecordingView, SortOrder> recordingViewSortOrder = new Dictionary<RecordingView, SortOrder>();

    protected virtual void Initialise()
    {
      skinHelper = new SkinHelper("Recordings\\Recordings2.xml");

      // Button names come back as strings to ButtonStripCallback, which acts on "Back" and "Sort".
      uiButtonStrip = new UiButtonStrip("ButtonList", new string[] { "Back", "Sort", "Man-Rec" }, this, new Hashtable(), skinHelper);
      // OnMouseMove shows the strip by pushing VisibleUntil into the future when the pointer comes
      // near it.
      uiButtonStrip.Visible = false;

      uiVisibleList = new UiList(this, "View", "Item", new Hashtable(), skinHelper, UiList.ViewMode.List);
      uiOtherList = new UiList(this, "View", "Item", new Hashtable(), skinHelper, UiList.ViewMode.List);

      // Registering here is what lets Notify receive RELOAD_SETTINGS and RELOAD_RECORDINGS.
      EventBus.GetInstance().AddListener(this);

      recordingViewSortOrder[RecordingView.READY_RECORDINGS] = SortOrder.SORT_DEFAULT;
      recordingViewSortOrder[RecordingView.NEW_RECORDING] = SortOrder.SORT_DEFAULT;
      recordingViewSortOrder[RecordingView.PENDING_RECORDINGS] = SortOrder.SORT_DEFAULT;
      recordingViewSortOrder[RecordingView.RECURRING_RECORDINGS] = SortOrder.SORT_DEFAULT;
      recordingViewSortOrder[RecordingView.CONFLICT_RECORDINGS] = SortOrder.SORT_DEFAULT;

      // If the setting matches no case, this label stays and recordingView keeps its default value
      // of zero, which is READY_RECORDINGS.
      string selectedListName = "Ready Recordings";
      // Both spellings of the What's New setting select the same view.
      switch (SettingsHelper.GetInstance().GetSetting("/Settings/Recording/DefaultView", "Ready"))
      {
        case "Ready": recordingView = RecordingView.READY_RECORDINGS; selectedListName = "Ready Recordings"; break;
        case "What's New":
        case "Whats New": recordingView = RecordingView.NEW_RECORDING; selectedListName = "What's New"; break;
        case "Pending": recordingView = RecordingView.PENDING_RECORDINGS; selectedListName = "Pending Recordings"; break;
        case "Recurring": recordingView = RecordingView.RECURRING_RECORDINGS; selectedListName = "Recurring Recordings"; break;
        case "Conflicts": recordingView = RecordingView.CONFLICT_RECORDINGS; selectedListName = "Conflicts"; break;
      }

      // The label text reaches the skin's "SelectedList" element through the @selectedList
      // argument; the view methods later change it by replacing Args.
      Hashtable selectedListArgs = new Hashtable();
      selectedListArgs["@selectedList"] = selectedListName;
      uiSelectedListStatic = new UiStatic("SelectedList", selectedListArgs, skinHelper);

      // The first load also builds channelLookup, which CreateItemFromRecording needs.
      LoadList(uiVisibleList, recordingView);
    }

    UiList.ListObject CreateItemFromRecording(ScheduledRecording recording)
    {
      string name = recording.Name;

      EPGEvent epgEvent = null;
      // Event details are parsed only when the cached text is non-empty; otherwise subtitle and
      // description stay empty.
      if (recording.CachedEventDetails != null && recording.CachedEventDetails != "")
        epgEvent = EPGEvent.Parse(recording.CachedEventDetails);

      string status = "";
      // Statuses not listed here, such as Ready, leave the status text empty.
      switch (recording.Status)
      {
        case RecordingStatus.Failed: status = "Failed"; break;
        case RecordingStatus.Recording: status = "Recording"; break;
        case RecordingStatus.Pending: status = "Pending"; break;
        case RecordingStatus.Conflict: status = "Conflict"; break;
        case RecordingStatus.RecurringPending: status = "Recurring"; break;
      }

      string failureReason = "";
      if (recording.Status == RecordingStatus.Failed)
        failureReason = recording.FailureReason;

      // Built from local times in the current culture's short formats: the start date, the start
      // time, a dash and the end time, for example "<date> 20:00 - 21:00".
      string period = recording.StartTime.ToLocalTime().ToShortDateString() + " " +
            recording.StartTime.ToLocalTime().ToShortTimeString() + " - " +
            recording.EndTime.ToLocalTime().ToShortTimeString();

      string channelName = recording.ChannelName;

      Image channelImage = null;
      // A channel OID missing from the lookup leaves the icon null.
      if (channelLookup.ContainsKey(recording.ChannelOID))
      {
        channelImage = channelLookup[recording.ChannelOID].Icon;
      }

      string subtitle = "";
      if (epgEvent != null)
        subtitle = epgEvent.Subtitle;

      string itemName = name;
      // The subtitle is appended only in the ready view; for example, name "News" with subtitle
      // "Late" gives "News - Late".
      if (recordingView == RecordingView.READY_RECORDINGS && subtitle != null && subtitle != "")
        itemName = itemName + " - " + subtitle;

      string itemDescription = "";
      if (epgEvent != null)
        itemDescription = epgEvent.Description;

      UiList.ListItem listItem = new UiList.ListItem();
      // ActivateItem checks for this key to open details, and GetImage uses it to search beside
      // the recording's file.
      listItem.properties["@scheduledRecording"] = recording;
      listItem.properties["@title"] = name;
      listItem.properties["@subtitle"] = subtitle;
      listItem.properties["@description"] = itemDescription;
      listItem.properties["@group"] = name;
      listItem.properties["@name"] = itemName;
      listItem.properties["@channel"] = channelName;
      listItem.properties["@channelIcon"] = channelImage;
      // Each row points back to this instance so the skin calls GetImage for its preview.
      listItem.properties["@previewImage"] = this;
      listItem.properties["@status"] = status;
      listItem.properties["@failureReason"] = failureReason;
      listItem.properties["@period"] = period;
      listItem.properties["@date"] = recording.StartTime.ToLocalTime().ToShortDateString();
      listItem.properties["@oid"] = recording.OID;
      return listItem;
    }

    /// <summary>
    /// Rebuilds the rows of uiList for the given view and then selects the first row. Steps: build
    /// the channel cache if needed, read the stored sort order on first use, load and filter the
    /// rows, group them for the ready view, and hand the result to the list.
    /// </summary>
    protected virtual void LoadList(UiList uiList, 
          RecordingView recordingView)
    {
      List<UiList.ListObject> listItemsToAdd = new List<UiList.ListObject>();

      // The channel cache is built lazily; Notify sets it to null on RELOAD_SETTINGS so the next
      // load rebuilds it.
      if (channelLookup == null)
      {
        channelLookup = new Dictionary<int, Channel>();
        List<Channel> loadAllChannels = Channel.LoadAll();
        foreach (Channel channel in loadAllChannels)
          channelLookup[channel.OID] = channel;
      }

      if (recordingViewSortOrder[recordingView] == SortOrder.SORT_DEFAULT)
      {
        // A-Z is set before the registry read, so a failed read still leaves a usable order and
        // this block does not run again for this view.
        recordingViewSortOrder[recordingView] = SortOrder.SORT_A_TO_Z;

        // CreateSubKey opens the subkey under HKEY_CURRENT_USER, creating it if it does not exist.
        RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\IXDELIA");
        if (registryKey != null)
        {
          try
          {
            string key = "SORT_" + recordingView.ToString();
            // The grouped ready view keeps its own order under a "_GROUPS" key, for example
            // SORT_READY_RECORDINGS_GROUPS. Sort writes names built the same way, so the two must
            // stay in step.
            if (recordingView == RecordingView.READY_RECORDINGS && showingGroupings)
              key = key + "_GROUPS";

            string defaultValue = "SORT_A_TO_Z";
            // What's New starts as SORT_DATE_DESC when nothing is stored; every other view starts
            // as A-Z.
            if (recordingView == RecordingView.NEW_RECORDING)
              defaultValue = "SORT_DATE_DESC";

            // An unrecognised string leaves A-Z in place; a stored value that is not a string
            // makes the cast throw, and the catch below swallows it.
            string readRegistry = (string)registryKey.GetValue(key, defaultValue);
            switch (readRegistry)
            {
              case "SORT_A_TO_Z": recordingViewSortOrder[recordingView] = SortOrder.SORT_A_TO_Z; break;
              case "SORT_Z_TO_A": recordingViewSortOrder[recordingView] = SortOrder.SORT_Z_TO_A; break;
              case "SORT_DATE": recordingViewSortOrder[recordingView] = SortOrder.SORT_DATE; break;
              case "SORT_DATE_DESC": recordingViewSortOrder[recordingView] = SortOrder.SORT_DATE_DESC; break;
            }
          }
          catch (Exception)
          { }
          // Close sits after the try/catch, so the key is closed even when reading failed.
          registryKey.Close();
        }
      }

      // Recurring rows come from their own store and are neither filtered nor grouped.
      if (recordingView == RecordingView.RECURRING_RECORDINGS)
      {
        List<RecurringRecording> recurringRecordings = RecurringRecording.LoadAll();
        foreach (RecurringRecording recurringRecording in recurringRecordings)
        {
          UiList.ListItem listItem = new UiList.ListItem();
          listItem["@titleSubtitle"] = recurringRecording.Name;
          listItem["@name"] = recurringRecording.Name;
          listItem["@title"] = recurringRecording.Name;
          listItem["@status"] = "Recurring";
          listItem["@channel"] = recurringRecording.ChannelName;
          listItem["@period"] = recurringRecording.PeriodDescription;
          listItem["@recurringRecording"] = recurringRecording;
          listItem["@failureReason"] = "";
          listItem["@subtitle"] = "";
          listItem["@description"] = "";
          listItem["@channelIcon"] = null;
          listItem["@previewImage"] = this;
          // Recurring rows store the OID as a string, while scheduled rows store recording.OID as
          // the property returns it.
          listItem["@oid"] = recurringRecording.OID.ToString();

          listItemsToAdd.Add(listItem);
        }
      }
      else
      {
        // The only order change for individual rows is here: SORT_DATE_DESC reverses the sequence
        // that LoadAll returns.
        List<ScheduledRecording> recordings = ScheduledRecording.LoadAll();
        if (recordingViewSortOrder[recordingView] == SortOrder.SORT_DATE_DESC)
          recordings.Reverse();

        foreach (ScheduledRecording recording in recordings)
        {
          // Each view test below is independent, and only the branch for the current view can set
          // this flag.
          bool addRecording = false;

          if (recordingView == RecordingView.PENDING_RECORDINGS)
          {
            // The pending view includes recordings in progress, so a Recording item also appears
            // in the ready view.
            if (recording.Status == RecordingStatus.Pending ||
               recording.Status == RecordingStatus.Recording)
              addRecording = true;
          }

          if (recordingView == RecordingView.READY_RECORDINGS)
          {
            if (recording.Status == RecordingStatus.Ready ||
              recording.Status == RecordingStatus.Failed ||
              recording.Status == RecordingStatus.Recording)
              addRecording = true;
          }

          if (recordingView == RecordingView.NEW_RECORDING)
          {
            if (recording.Status == RecordingStatus.Ready ||
              recording.Status == RecordingStatus.Failed)
            {
              // What's New keeps ready or failed recordings whose start time is later than seven
              // days before now.
              if (recording.StartTime > DateTime.Now.AddDays(-7))
                addRecording = true;
            }
          }

          if (recordingView == RecordingView.CONFLICT_RECORDINGS &&
            recording.Status == RecordingStatus.Conflict)
            addRecording = true;

          if (addRecording)
            listItemsToAdd.Add(CreateItemFromRecording(recording));
        }

        // In the grouped ready view, rows collapse into one row per recording name, and the
        // members are kept for ActivateItem.
        if (recordingView == RecordingView.READY_RECORDINGS && showingGroupings)
        {
          // groupNames keeps first-seen order, which the date orders keep; the sorted dictionary
          // is used only to look up members.
          List<string> groupNames = new List<string>();

          // Replaced on each grouped load; ActivateItem, Notify and Sort read groups from it
          // afterwards.
          groupListObjects = new SortedDictionary<string, List<UiList.ListObject>>();

          foreach (UiList.ListItem uiListItem in listItemsToAdd)
          {
            string group = (string) uiListItem.properties["@group"];
            if (!groupNames.Contains(group))
              groupNames.Add(group);

            if (!groupListObjects.ContainsKey(group))
              groupListObjects[group] = new List<UiList.ListObject>();

            groupListObjects[group].Add(uiListItem);
          }

          // Both alphabetical orders sort ascending here, and Z-A is then reversed below; for
          // example, "Zoo" and "Art" give Art, Zoo, and under Z-A they give Zoo, Art.
          if (recordingViewSortOrder[recordingView] == SortOrder.SORT_A_TO_Z ||
            recordingViewSortOrder[recordingView] == SortOrder.SORT_Z_TO_A)
            groupNames.Sort();

          listItemsToAdd = new List<UiList.ListObject>();
          foreach (string groupName in groupNames)
          {
            UiList.ListItem listItem = new UiList.ListItem();
            // Group rows take their display values from the group's first member.
            listItem["@titleSubtitle"] = groupListObjects[groupName][0]["@titleSubtitle"];
            listItem["@name"] = groupListObjects[groupName][0]["@group"];
            // For example, three members give "3 recordings", and a single member gives "1
            // recording".
            listItem["@status"] = groupListObjects[groupName].Count + " recordings";
            if (groupListObjects[groupName].Count == 1)
              listItem["@status"] = "1 recording";
            listItem["@channel"] = "";
            // Uses the last member in loaded order; with three members this is index 2.
            listItem["@period"] = "Latest Recording: " + groupListObjects[groupName][groupListObjects[groupName].Count - 1]["@date"];
            listItem["@failureReason"] = "";
            listItem["@subtitle"] = "";
            listItem["@description"] = "";
            listItem["@title"] = groupListObjects[groupName][0]["@group"];
            listItem["@previewImage"] = this;
            listItem["@channelIcon"] = groupListObjects[groupName][0]["@channelIcon"];
            // The oid of 0 marks a group row, and @recordingGroup is the key ActivateItem uses to
            // find the members.
            listItem["@oid"] = 0;
            listItem["@recordingGroup"] = groupListObjects[groupName][0]["@group"];

            listItemsToAdd.Add(listItem);
          }

          if (recordingViewSortOrder[recordingView] == SortOrder.SORT_Z_TO_A)
            listItemsToAdd.Reverse();
        }
      }

      // Callers that want a different row selected set it after this call, as the Escape and
      // reload paths do.
      uiList.SetListObjects(listItemsToAdd, 0);
      uiList.SetSelectionIndex(0);
    }

    /// <summary>
    /// Steps one view backwards and wraps from ready to conflicts. Entering the ready view always
    /// restores the grouped rows, and the label changes before the reload.
    /// </summary>
    void PreviousView()
    {
      if (recordingView == RecordingView.READY_RECORDINGS)
      {
        recordingView = RecordingView.CONFLICT_RECORDINGS;

        Hashtable selectedListArgs = new Hashtable();
        selectedListArgs["@selectedList"] = "Conflicts";
        uiSelectedListStatic.Args = selectedListArgs;
      }
      else if (recordingView == RecordingView.NEW_RECORDING)
      {
        recordingView = RecordingView.READY_RECORDINGS;
        showingGroupings = true;

        Hashtable selectedListArgs = new Hashtable();
        selectedListArgs["@selectedList"] = "Ready Recordings";
        uiSelectedListStatic.Args = selectedListArgs;
      }
      else if (recordingView == RecordingView.PENDING_RECORDINGS)
      {
        recordingView = RecordingView.NEW_RECORDING;

        Hashtable selectedListArgs = new Hashtable();
        selectedListArgs["@selectedList"] = "What's New";
        uiSelectedListStatic.Args = selectedListArgs;
      }
      else if (recordingView == RecordingView.RECURRING_RECORDINGS)
      {
        recordingView = RecordingView.PENDING_RECORDINGS;

        Hashtable selectedListArgs = new Hashtable();
        selectedListArgs["@selectedList"] = "Pending Recordings";
        uiSelectedListStatic.Args = selectedListArgs;
      }
      else if (recordingView == RecordingView.CONFLICT_RECORDINGS)
      {
        recordingView = RecordingView.RECURRING_RECORDINGS;

        Hashtable selectedListArgs = new Hashtable();
        selectedListArgs["@selectedList"] = "Recurring Recordings";
        uiSelectedListStatic.Args = selectedListArgs;
      }

      LoadList(uiVisibleList, recordingView);
    }
     
    /// <summary>
    /// The forward counterpart of PreviousView: it wraps from conflicts to ready and also resets
    /// ready to its grouped rows.
    /// </summary>
    void NextView()
    {
      if (recordingView == RecordingView.READY_RECORDINGS)
      {
        recordingView = RecordingView.NEW_RECORDING;

        Hashtable selectedListArgs = new Hashtable();
        selectedListArgs["@selectedList"] = "What's New";
        uiSelectedListStatic.Args = selectedListArgs;
      }
      else if (recordingView == RecordingView.NEW_RECORDING)
      {
        recordingView = RecordingView.PENDING_RECORDINGS;

        Hashtable selectedListArgs = new Hashtable();
        selectedListArgs["@selectedList"] = "Pending Recordings";
        uiSelectedListStatic.Args = selectedListArgs;
      }
      else if (recordingView == RecordingView.PENDING_RECORDINGS)
      {
        recordingView = RecordingView.RECURRING_RECORDINGS;

        Hashtable selectedListArgs = new Hashtable();
        selectedListArgs["@selectedList"] = "Recurring Recordings";
        uiSelectedListStatic.Args = selectedListArgs;
      }
      else if (recordingView == RecordingView.RECURRING_RECORDINGS)
      {
        recordingView = RecordingView.CONFLICT_RECORDINGS;

        Hashtable selectedListArgs = new Hashtable();
        selectedListArgs["@selectedList"] = "Conflicts";
        uiSelectedListStatic.Args = selectedListArgs;
      }
      else if (recordingView == RecordingView.CONFLICT_RECORDINGS)
      {
        recordingView = RecordingView.READY_RECORDINGS;
        showingGroupings = true;

        Hashtable selectedListArgs = new Hashtable();
        selectedListArgs["@selectedList"] = "Ready Recordings";
        uiSelectedListStatic.Args = selectedListArgs;
      }

      LoadList(uiVisibleList, recordingView);
    }

    public string GetName()
    {
      return "Recordings";
    }

    public string GetDescription()
    {
      return "Recordings";
    }

    /// <summary>
    /// Deferring setup to the first activation means nothing is loaded until the screen is first
    /// shown.
    /// </summary>
    public void Activate()
    {
      if (!initialised)
      {
        Initialise();
        initialised = true;
      }
    }

    /// <summary>
    /// Nothing is torn down, so the view, the groups and the selection survive leaving and
    /// returning.
    /// </summary>
    public void Deactivate()
    {
    }

    public bool NeedsRendering()
    {
      return false;
    }

    /// <summary>
    /// Elements are drawn in list order: the label, then the list, then the button strip on top.
    /// </summary>
    public System.Collections.Generic.List<UiElement> GetRenderList()
    {
      List<UiElement> uiElementRenderList = new List<UiElement>();

      uiElementRenderList.AddRange(uiSelectedListStatic.GetRenderList());
      uiElementRenderList.AddRange(uiVisibleList.GetRenderList());

      // While the strip is shown, everything beneath it is drawn at half its alpha; for example,
      // 255 becomes 127 after the integer cast.
      if (uiButtonStrip.VisibleUntil > DateTime.Now)
      {
        foreach (UiElement element in uiElementRenderList)
        {
          element.overrides = new Direct3DHelper.ElementOverrides();
          element.overrides.alpha = (int) (element.alpha / 2);
        }
      }

      uiElementRenderList.AddRange(uiButtonStrip.GetRenderList());

      return uiElementRenderList;
    }

    /// <summary>
    /// The list is tried first, then the label's arrow areas, then the strip. Only list and strip
    /// clicks report handled; label clicks act through OnKeyDown but fall through.
    /// </summary>
    public bool OnClick(PointF location)
    {
      if (uiVisibleList.OnClick(location))
        return true;

      if (uiSelectedListStatic.OnClick(location))
      {
        // Converts the click into 0–100 coordinates within the label, the form passed to the skin
        // lookup; for example, with the label at X=100 and width 200, a click at X=150 gives 25.
        float x = (100.0f / uiSelectedListStatic.Location.Width) * (location.X - uiSelectedListStatic.Location.X);
        float y = (100.0f / uiSelectedListStatic.Location.Height) * (location.Y - uiSelectedListStatic.Location.Y);

        string name = skinHelper.GetNamedSubElementAtPoint("SelectedList", new PointF(x, y));
        if (name != null)
        {
          // Arrow areas are routed through OnKeyDown so that they change the view exactly as the
          // Left and Right keys do.
          if (name == "ActionLeft")
            OnKeyDown(new KeyEventArgs(Forms.Keys.Left));
          else if (name == "ActionRight")
            OnKeyDown(new KeyEventArgs(Forms.Keys.Right));
        }
      }

      // A click more than 5 units outside a shown strip hides it at once.
      if (uiButtonStrip.VisibleUntil > DateTime.Now)
      {
        RectangleF inflated = uiButtonStrip.Location;
        inflated.Inflate(5, 5);
        if (! inflated.Contains(location))
        {
          uiButtonStrip.VisibleUntil = DateTime.MinValue;
          uiButtonStrip.Selected = false;
        }
      }

      if (uiButtonStrip.Location.Contains(location))
        if (uiButtonStrip.OnClick(location))
          return true;

      return false;
    }

    public bool OnDblClick(PointF location)
    {
      if (uiVisibleList.OnDblClick(location))
        return true;

      return false;
    }

        /// <summary>
        /// When true, the ready view shows one row per group; when false, it shows the members of
        /// selectedGroup.
        /// </summary>
        protected Boolean showingGroupings = true;
        protected string selectedGroup = "";
        /// <summary>
        /// Maps each group name to its member rows in the order LoadList produced them.
        /// </summary>
        protected SortedDictionary<string, List<UiList.ListObject>> groupListObjects = new SortedDictionary<string, List<UiList.ListObject>>();

    /// <summary>
    /// The group row to select again when Escape leaves a group.
    /// </summary>
    protected int lastGroupIndex;
    /// <summary>
    /// Null until LoadList fills it, and set back to null by Notify on a settings reload.
    /// </summary>
    protected Dictionary<int, Channel> channelLookup;

    public bool OnKeyDown(KeyEventArgs e)
    {
      bool handled = true;

            // A key mapped to ToggleSortMode for the "Recordings" context is acted on before the
            // key switch below, so it never reaches the switch.
            String command = CommandHelper.GetInstance().GetCommand("Recordings", e);
            if (command != null && command == "ToggleSortMode")
            {
                Sort();
                return true;
            }

      handled = true;
      switch (e.KeyCode)
      {
        case Forms.Keys.Left: PreviousView(); break;
        case Forms.Keys.Right: NextView(); break;
        case Forms.Keys.Escape: 
          // Inside a group, Escape returns to the group list and reselects the group; anywhere
          // else it leaves the screen through ActivateScreen(null).
          if (recordingView == RecordingView.READY_RECORDINGS &&
            showingGroupings == false)
          {
            showingGroupings = true;
            LoadList(uiVisibleList, recordingView);
            uiVisibleList.SetSelectionIndex(lastGroupIndex);
          }
          else
            PluginHelperFactory.GetPluginHelper().ActivateScreen(null);
          break;
        default: handled = false; break;
      }

      // Keys not handled above, such as Up and Down, go to the list.
      if (! handled)
        if (uiVisibleList.OnKeyDown(e))
        return true;

      return handled;
    }

    /// <summary>
    /// Wheel movement becomes Up or Down key presses; a zero delta does nothing.
    /// </summary>
    public void OnMouseWheel(MouseEventArgs e)
    {
      if (e.Delta > 0)
        OnKeyDown(new KeyEventArgs(Forms.Keys.Up));
      else if (e.Delta < 0)
        OnKeyDown(new KeyEventArgs(Forms.Keys.Down));
    }

    /// <summary>
    /// Coming within 5 units of the strip shows and selects it, and moving further away hides it.
    /// The method returns true only when this state changes.
    /// </summary>
    public bool OnMouseMove(PointF location)
    {
      if (uiButtonStrip.VisibleUntil > DateTime.Now)
      {
        RectangleF inflated = uiButtonStrip.Location;
        inflated.Inflate(5, 5);
        if (!inflated.Contains(location))
        {
          uiButtonStrip.VisibleUntil = DateTime.MinValue;
          uiButtonStrip.Selected = false;
          return true;
        }
      }
      else
      {
        RectangleF inflated = uiButtonStrip.Location;
        inflated.Inflate(5, 5);
        if (inflated.Contains(location))
        {
          // Each time the pointer comes near the hidden strip, the strip is shown for 35 seconds.
          uiButtonStrip.VisibleUntil = DateTime.Now.AddSeconds(35);
          uiButtonStrip.Selected = true;
          return true;
        }
      }

      return false;
    }

    public void SetPluginCallback(IPluginCallback callback)
    {
    }

    public void Dispose()
    {
      uiSelectedListStatic.Dispose();
      uiVisibleList.Dispose();
      uiOtherList.Dispose();
    }

    /// <summary>
    /// In the grouped ready view, activating a row drills into that group; otherwise the row's
    /// stored recording opens a details popup.
    /// </summary>
    public void ActivateItem(UiList.ListObject selectedObject)
    {
      if (recordingView == RecordingView.READY_RECORDINGS &&
        showingGroupings)
      {
        showingGroupings = false;
        selectedGroup = (string) selectedObject["@recordingGroup"];
        // Saved so Escape can reselect this group after LoadList puts the group rows back.
        lastGroupIndex = uiVisibleList.GetSelectionIndex();
        // Shows the members without reloading, so groupListObjects must come from the latest
        // grouped load.
        uiVisibleList.SetListObjects(groupListObjects[selectedGroup], 0);
      }
      else if (selectedObject.properties.ContainsKey("@scheduledRecording"))
      {
        ShowDetailsPopup showDetailsPopup = new ShowDetailsPopup(null, (ScheduledRecording)selectedObject["@scheduledRecording"]);
        // The popup reports back through PluginCallback, which does nothing here.
        showDetailsPopup.SetPluginCallback(this);
        PluginHelperFactory.GetPluginHelper().ActivatePopup(showDetailsPopup);
      }
      else if (selectedObject.properties.ContainsKey("@recurringRecording"))
      {
        ShowDetailsPopup showDetailsPopup = new ShowDetailsPopup(null, (RecurringRecording)selectedObject["@recurringRecording"]);
        showDetailsPopup.SetPluginCallback(this);
        PluginHelperFactory.GetPluginHelper().ActivatePopup(showDetailsPopup);
      }
    }

    public void SelectedItem(UiList.ListObject selectedObject)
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

    public void PluginCallback(object source, string command, object args)
    {
    }

    /// <summary>
    /// RELOAD_SETTINGS only drops the channel cache. RELOAD_RECORDINGS reloads the current view and
    /// keeps the user inside an open group when that group still exists.
    /// </summary>
    public void Notify(string eventName, object eventArg)
    {
      if (eventName == "RELOAD_SETTINGS")
      {
        // The cache is rebuilt on the next LoadList, so new channel icons appear after the next
        // reload.
        channelLookup = null;
      }
      else if (eventName == "RELOAD_RECORDINGS")
      {
        // The selected row index is saved before the reload and applied again afterwards.
        int index = uiVisibleList.GetSelectionIndex();

        string selectedGroup = null;
        if (recordingView == RecordingView.READY_RECORDINGS &&
          showingGroupings == false)
          selectedGroup = this.selectedGroup;

        // Grouping is turned on for the reload because groupListObjects is rebuilt only in grouped
        // mode. If the group has gone, the user stays on the group list.
        showingGroupings = true;
        LoadList(uiVisibleList, recordingView);

        if (selectedGroup != null && groupListObjects.ContainsKey(selectedGroup))
        {
          showingGroupings = false;
          this.selectedGroup = selectedGroup;
          uiVisibleList.SetListObjects(groupListObjects[this.selectedGroup], 0);
        }

        uiVisibleList.SetSelectionIndex(index);
      }
    }

    /// <summary>
    /// Moves the current view's order through A-Z, Z-A, Date, Date Descending and back to A-Z,
    /// shows a message and saves the order. It then reloads and stays inside an open group, as
    /// Notify does.
    /// </summary>
    void Sort()
    {
      if (recordingViewSortOrder[recordingView] == SortOrder.SORT_A_TO_Z)
        recordingViewSortOrder[recordingView] = SortOrder.SORT_Z_TO_A;
      else if (recordingViewSortOrder[recordingView] == SortOrder.SORT_Z_TO_A)
        recordingViewSortOrder[recordingView] = SortOrder.SORT_DATE;
      else if (recordingViewSortOrder[recordingView] == SortOrder.SORT_DATE)
        recordingViewSortOrder[recordingView] = SortOrder.SORT_DATE_DESC;
      else if (recordingViewSortOrder[recordingView] == SortOrder.SORT_DATE_DESC)
        recordingViewSortOrder[recordingView] = SortOrder.SORT_A_TO_Z;

      if (recordingViewSortOrder[recordingView] == SortOrder.SORT_A_TO_Z)
        PluginHelperFactory.GetPluginHelper().ShowMessage("Sorting A-Z");
      else if (recordingViewSortOrder[recordingView] == SortOrder.SORT_Z_TO_A)
        PluginHelperFactory.GetPluginHelper().ShowMessage("Sorting Z-A");
      else if (recordingViewSortOrder[recordingView] == SortOrder.SORT_DATE)
        PluginHelperFactory.GetPluginHelper().ShowMessage("Sorting By Date");
      else if (recordingViewSortOrder[recordingView] == SortOrder.SORT_DATE_DESC)
        PluginHelperFactory.GetPluginHelper().ShowMessage("Sorting By Date Descending");
      
      RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\IXDELIA");
      if (registryKey != null)
      {
        try
        {
          string keyName = "SORT_" + recordingView.ToString();
          if (recordingView == RecordingView.READY_RECORDINGS && showingGroupings)
            keyName = keyName + "_GROUPS";

          // Saved as the enum member's name, which is the same string LoadList's switch reads
          // back.
          registryKey.SetValue (keyName, recordingViewSortOrder[recordingView].ToString());
        }
        catch (Exception)
        { }
        registryKey.Close();
      }

      // The key name above is built before grouping is turned back on, so an order chosen inside a
      // group is saved under the non-group key.
      string selectedGroup = null;
      if (recordingView == RecordingView.READY_RECORDINGS &&
        showingGroupings == false)
        selectedGroup = this.selectedGroup;

      showingGroupings = true;
      LoadList(uiVisibleList, recordingView);

      if (selectedGroup != null && groupListObjects.ContainsKey(selectedGroup))
      {
        showingGroupings = false;
        this.selectedGroup = selectedGroup;
        uiVisibleList.SetListObjects(groupListObjects[this.selectedGroup], 0);
      }
    }
    
    /// <summary>
    /// "Back" leaves the screen and keeps the strip visible for another 400 ms; "Sort" cycles the
    /// order.
    /// </summary>
    public void ButtonStripCallback(string button)
    {
      if (button == "Back")
      {
        PluginHelperFactory.GetPluginHelper().ActivateScreen(null);
        uiButtonStrip.VisibleUntil = DateTime.Now.AddMilliseconds(400);
        uiButtonStrip.Selected = false;
      }
      else if (button == "Sort")
      {
        Sort();
      }
    }

    #region IGetImage Members

    public System.Drawing.Image GetImage(System.Collections.Hashtable parameters, string name, int width, int height)
    {
      string title = (string) parameters["@title"];
      title = title.Replace("'", "");
      title = title.Replace("`", "");
      title = title.Replace(">", "");
      title = title.Replace("<", "");
      title = title.Replace(":", "");
      title = title.Replace("\\", "");
      title = title.Replace("/", "");
      title = title.Replace("?", "");
      title = title.Replace("*", "");
      title = title.Replace("%", "");
      title = title.Replace("\"", "");
      title = title.Replace("|", "");
      // Only a run of three dots is removed; single dots stay in the name.
      title = title.Replace("...", "");
      title = title.Trim();
      string cacheFilename = title;

      // Extensions are tried in this order, and the first file that exists and loads wins.
      foreach (string extension in new string[] { ".png", ".jpg", ".jpeg", ".gif" })
      {
        string filename = SettingsHelper.GetInstance().GetDataDirectory() + "Media\\Shows\\" + cacheFilename + extension;
        if (File.Exists(filename))
        {
          // A file that fails to load is skipped, and the next extension is tried.
          Image image = ImageCache.GetInstance().GetImage(filename, width, height, true, false);
          if (image != null)
            return image;
        }
      }

      // cache file didn't exist 'cos this episode wasn't noticed before... see if we can read info from the
      // recording itself
      if (parameters.ContainsKey("@scheduledRecording"))
      {
        string filename = "";

        ScheduledRecording scheduledRecording= (ScheduledRecording)parameters["@scheduledRecording"];

        foreach (string extension in new string[] { ".png", ".jpg", ".jpeg", ".gif" })
        {
          // Swaps the recording file's extension; for example, name.ext becomes name.png.
          filename = Path.ChangeExtension(scheduledRecording.Filename, extension);
          if (File.Exists(filename))
          {
            Image image = ImageCache.GetInstance().GetImage(filename, width, height, true, false);
            if (image != null)
              return image;
          }
        }
 
        // See if there is a folder.jpg in the folder
        filename = Path.GetDirectoryName(scheduledRecording.Filename) + "\\folder.jpg";
        // Checked only after no image matched the recording's own file name.
        if (File.Exists(filename))
        {
          Image image = ImageCache.GetInstance().GetImage(filename, width, height, true, false);
          if (image != null)
            return image;
        }
      }

      return null;
    }

    #endregion

  }

}
