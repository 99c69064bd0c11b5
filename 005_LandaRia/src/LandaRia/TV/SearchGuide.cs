/*
 * Implements a TV guide search screen where the user picks a first letter or types free text to
 * get a list of show titles, then picks a title to list its airings that have not yet ended, then
 * picks an airing to open a details popup. Keyboard, mouse and list callbacks move focus between
 * the letter list, the title list, the airing list, an optional free-text box and a button strip
 * by setting their Selected flags. Initialise builds the controls lazily on first Activate and
 * again on UI_RESIZE. LoadPendingRecordings fills the channel, radio-channel and recording maps
 * that both database searches read. A popup callback raises RELOAD_RECORDINGS, which reruns the
 * last title search so the scheduled flags refresh.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

using NorveRix;
using NorveRix.Controls;
using NorveRix.Utility;

using TalneNia;

using LandaRia.Utility;

namespace LandaRia.TV
{
  /// <summary>
  /// Only one pane is meant to take keys at a time, so every handler below sets the Selected flags
  /// of all panes together rather than one at a time.
  /// </summary>
  public class SearchGuide : IScreenPlugin, UiList.IUiListCallback, IPluginCallback, IEventNotification, UiButtonStrip.IUiButtonStripCallback, IKeyPress
  {
    /// <summary>
    /// Set at the end of Initialise, so Activate builds the controls only on its first call.
    /// </summary>
    private bool initialised = false;

    /// <summary>
    /// Loads the layout from Search\search.xml and is passed to every control; it also translates
    /// the letter string.
    /// </summary>
    private SkinHelper skinHelper;

    /// <summary>
    /// Holds one entry per character of the translated letter string; activating an entry runs
    /// FirstLetterSearch.
    /// </summary>
    private UiList listFirstLetter;
    /// <summary>
    /// Filled with titles by either FirstLetterSearch or FreeTextSearch; activating a title runs
    /// ShowNameSearch.
    /// </summary>
    private UiList listShowNames;
    /// <summary>
    /// Holds the airings of one title, built by ShowNameSearch; activating one opens the details
    /// popup.
    /// </summary>
    private UiList listShowTimes;

    /// <summary>
    /// Stays null when the skin defines no FreeText element, so typed search is then unavailable.
    /// Every use is guarded by a null check; UpdateFreeText and FreeTextSearch are only reached
    /// from paths that already made that check.
    /// </summary>
    private UiStatic freeTextStatic; 
			
		/// <summary>
		/// Keyed by channel OID; ShowNameSearch drops any event whose channel is not in here.
		/// </summary>
		private Dictionary<int, Channel> channels = new Dictionary<int, Channel>();
		/// <summary>
		/// Keyed by event OID. It marks airings as scheduled and supplies the existing recording to
		/// the popup.
		/// </summary>
		private Dictionary<int, ScheduledRecording> pendingRecordings = new Dictionary<int, ScheduledRecording>();
		/// <summary>
		/// OIDs of channels whose first mapping has service type 2 or 10; FreeTextSearch drops
		/// titles on these channels when hideRadio is set.
		/// </summary>
		private List<int> radioChannels = new List<int>();

    /// <summary>
    /// Raw typed text. It is shown lowercased, with a trailing "_" while the box has focus.
    /// </summary>
    private string freeText = "";

    /// <summary>
    /// Remembers the title given to ShowNameSearch, so that RELOAD_RECORDINGS can rebuild the same
    /// airing list.
    /// </summary>
    private string lastSearchText;
    
    private bool hideRadio;

    /// <summary>
    /// The strip counts as active while VisibleUntil is later than DateTime.Now. Showing it sets
    /// VisibleUntil to now plus 35 seconds, and DateTime.MinValue hides it at once.
    /// </summary>
    protected UiButtonStrip uiButtonStrip;

    #region IPlugin Members

    public string GetName()
    {
      return "Search";
    }

    public string GetDescription()
    {
      return "Search for your favourite shows";
    }

    #endregion

    #region IScreenPlugin Members



    /// <summary>
    /// Rebuilds every control from scratch, so list contents and selections are reset. It also
    /// reloads channels and recordings before the screen can search.
    /// </summary>
    private void Initialise()
    {
      skinHelper = new SkinHelper("Search\\search.xml");
     
      // The strip has a single Back button, which HandleCommand maps to closing the strip and then
      // an Escape.
      string[] buttons = new string[]{"Back"};
      this.uiButtonStrip = new UiButtonStrip("ButtonList", buttons, this, new Hashtable(), this.skinHelper);
      this.uiButtonStrip.Visible = false;
      
      listFirstLetter = new UiList(this, "FirstLetter", "View", "Item", new Hashtable(), skinHelper, UiList.ViewMode.LIST);

      List<UiList.ListObject> allLetters = new List<UiList.ListObject>();
      
      // Each character of the translated string becomes one item. With the string unchanged there
      // are 36 items and "A" is at index 0. OnKeyDown relies on that order when it maps letter
      // keys to indexes.
      string letters = skinHelper.GetTranslation("ABCDEFGHIJKLMNOPQRSTUVWXYZ1234567890");
      
      for (int i = 0; i < letters.Length; i++)
      {
        UiList.ListItem item = new UiList.ListItem();
        item["@letter"] = letters[i].ToString();
        allLetters.Add(item);
      }

      listFirstLetter.SetListObjects(allLetters, 0);
      // The letter list starts with focus.
      listFirstLetter.Selected = true;

      listShowNames = new UiList(this, "ShowName", "View", "Item", new Hashtable(), skinHelper, UiList.ViewMode.LIST);
      listShowTimes = new UiList(this, "ShowTime", "View", "Item", new Hashtable(), skinHelper, UiList.ViewMode.LIST);

      // The free-text box is built only when the skin defines it; without it, typing never starts
      // a search.
      if (skinHelper.ElementIsDefined("FreeText"))
      {
        Hashtable freeTextMap = new Hashtable();
        freeTextMap["@text"] = "";
        this.freeTextStatic = new UiStatic("FreeText", freeTextMap, skinHelper);
        this.freeTextStatic.Selected = false;
      }

      // Loaded before the listener is registered, so the maps are ready before any notification
      // arrives.
      LoadPendingRecordings();
      
      // Registers for this session's notifications; Notify reacts to UI_RESIZE and
      // RELOAD_RECORDINGS.
      EventBus.GetInstance().AddListener(SessionHelper.GetSID(), this);
      this.initialised = true;
    }

    public void Activate()
    {
      if (!initialised)
      {
        Initialise();
      }
    }

    public void Deactivate()
    {
    }

    /// <summary>
    /// Returns true as soon as any of the three lists reports a change.
    /// </summary>
    public bool NeedsRendering()
    {
      if (listFirstLetter.NeedsRendering())
      {
        return true;
      }
      
      if (listShowNames.NeedsRendering())
      {
        return true;
      }
      
      if (listShowTimes.NeedsRendering())
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Builds the render list in a fixed order: free-text box if present, the letters, titles,
    /// airings, and the button strip last.
    /// </summary>
    public List<UiElement> GetRenderList()
    {
      List<UiElement> renderList = new List<UiElement>();

      if (this.freeTextStatic != null)
      {
        renderList.AddRange(this.freeTextStatic.GetRenderList());
      }

      renderList.AddRange(listFirstLetter.GetRenderList());

      renderList.AddRange(listShowNames.GetRenderList());
      renderList.AddRange(listShowTimes.GetRenderList());
      renderList.AddRange(this.uiButtonStrip.GetRenderList());

      return renderList;
    }

    /// <summary>
    /// Shows the strip for 35 seconds and dims the letters to alpha 30. All panes lose focus, but
    /// the strip's own Selected flag is left unchanged here.
    /// </summary>
    private void SelectButtonStrip()
    {
      this.listFirstLetter.Selected = false;

      this.uiButtonStrip.VisibleUntil = DateTime.Now.AddSeconds(35);
      this.listFirstLetter.Alpha = 30;

      this.listFirstLetter.Selected = false;
      this.listShowNames.Selected = false;
      this.listShowTimes.Selected = false;
      if (this.freeTextStatic != null)
      {
        this.freeTextStatic.Selected = false;
      }
    }

    /// <summary>
    /// Hides the strip at once and returns focus to the letters. Callers restore the letters' alpha
    /// themselves, as OnMouseMove does with 255.
    /// </summary>
    private void DeSelectButtonStrip()
    {
      this.uiButtonStrip.Selected = false;
      this.uiButtonStrip.VisibleUntil = DateTime.MinValue;
      this.listFirstLetter.Selected = true;

      this.listShowNames.Selected = false;
      this.listShowTimes.Selected = false;
      if (this.freeTextStatic != null)
      {
        this.freeTextStatic.Selected = false;
      }
    }

    /// <summary>
    /// A click outside the strip's slightly enlarged area first hides an active strip. A click on
    /// the strip is then handled by it, or shows a hidden strip. Otherwise the panes are tried in
    /// order, and the first one that accepts the click takes focus. The method returns true only
    /// when the strip consumed the click.
    /// </summary>
    public bool OnClick(PointF location)
    {
      if (this.uiButtonStrip.VisibleUntil > DateTime.Now)
      {
        RectangleF i = this.uiButtonStrip.Location;
        // Grows the rectangle by 5 on the left and right and by 3 on the top and bottom. For
        // example, a 100 by 20 strip becomes 110 by 26, so clicks just outside it still count.
        i.Inflate(5, 3);

        if (!i.Contains(location))
        {
          this.uiButtonStrip.VisibleUntil = DateTime.MinValue;
        }
      }

      if (this.uiButtonStrip.Visible)
      {
        if (this.uiButtonStrip.Location.Contains(location))
        {
          if (this.uiButtonStrip.OnClick(location))
          {
            return true;
          }
        }
      }

      if (!this.uiButtonStrip.Visible)
      {
        if (this.uiButtonStrip.Location.Contains(location))
        {
          this.uiButtonStrip.VisibleUntil = DateTime.Now.AddSeconds(35);
          return true;
        }
      }

      // Only the first pane that accepts the click gets focus, and the others are cleared.
      if (listFirstLetter.OnClick(location))
      {
        if (this.freeTextStatic != null)
        {
          this.freeTextStatic.Selected = false;
        }
        listFirstLetter.Selected = true;
        listShowNames.Selected = false;
        listShowTimes.Selected = false;
      } 
      else if (listShowNames.OnClick(location))
      {
        if (this.freeTextStatic != null)
        {
          this.freeTextStatic.Selected = false;
        }
        listFirstLetter.Selected = false;
        listShowNames.Selected = true;
        listShowTimes.Selected = false;
      }
      else if (listShowTimes.OnClick(location))
      {
        if (this.freeTextStatic != null)
        {
          this.freeTextStatic.Selected = false;
        }
        listFirstLetter.Selected = false;
        listShowNames.Selected = false;
        listShowTimes.Selected = true;
      }
      else if (this.freeTextStatic != null && this.freeTextStatic.OnClick(location))
      {
        this.freeTextStatic.Selected = true;
        
        listFirstLetter.Selected = false;
        listShowNames.Selected = false;
        listShowTimes.Selected = false;
      }

      return false;
    }

    /// <summary>
    /// Passes the double click to each list in turn until one accepts it. Nothing else happens, and
    /// the method returns false.
    /// </summary>
    public bool OnDblClick(PointF location)
    {
      if (listFirstLetter.OnDblClick(location))
      {
      
      }
      else if (listShowNames.OnDblClick(location))
      {
      }
      else if (listShowTimes.OnDblClick(location))
      {
      }


      return false;
    }

    /// <summary>
    /// Replaces the box's argument map on each call. For example, freeText "ABC" shows as "abc_"
    /// while the box has focus and as "abc" otherwise.
    /// </summary>
    private void UpdateFreeText()
    {
      Hashtable freeTextMap = new Hashtable();
      if (this.freeTextStatic.Selected)
      {
        freeTextMap["@text"] = this.freeText.ToLower() + "_";
      }
      else
      {
        freeTextMap["@text"] = this.freeText.ToLower();
      }
      this.freeTextStatic.Args = freeTextMap;
    }

    /// <summary>
    /// Works in three stages. When the free-text box exists, Home, Escape and typing are handled
    /// first and return early. Next, a switch handles Escape and Home. Any other key goes to the
    /// active strip or to the focused list. Some paths return true, and the final return is false.
    /// </summary>
    public bool OnKeyDown(KeyEventArgs e)
    {
      bool handled = true;

      if (this.freeTextStatic != null)
      {
        // Home shows the strip and dims the letters but, unlike the Home case in the switch below,
        // leaves the letter list selected.
        if (e.KeyCode == Keys.Home)
        {
          this.uiButtonStrip.VisibleUntil = DateTime.Now.AddSeconds(35);
          this.listFirstLetter.Alpha = 30;
          return true;
        }
        else
          if (e.KeyCode == Keys.Escape)
        {
          // The first Escape closes an active strip and gives focus back to the letters. An Escape
          // with no active strip leaves the screen through ActivateScreen(null).
          if (this.uiButtonStrip.VisibleUntil > DateTime.Now)
          {
            this.uiButtonStrip.Selected = false;
            this.uiButtonStrip.VisibleUntil = DateTime.MinValue;
            this.listFirstLetter.Selected = true;
          }
          else
          {
            PluginHelperFactory.GetPluginHelper().ActivateScreen(null);
          }
          return true;
        }
        else
        {
          // With the box unfocused, a letter or digit, or Backspace when text exists, moves focus
          // into the box. A letter or digit clears the old text, while Backspace keeps it so it
          // can be edited. The key is only appended in the MVP and web-client branch below; other
          // clients append through OnKeyPress.
          if (!this.freeTextStatic.Selected)
          {
            // we get a key input
            if (((e.KeyValue >= (int)'A' && e.KeyValue <= (int)'Z') || (e.KeyValue >= (int)'0' && e.KeyValue <= (int)'9'))
              || (freeText.Length > 0 && e.KeyCode == Keys.Back))
            {
              
              listFirstLetter.Selected = false;
              listShowNames.Selected = false;
              listShowTimes.Selected = false;
              this.uiButtonStrip.Selected = false;

              if (e.KeyCode != Keys.Back)
              {
                freeText = "";
              }
              this.freeTextStatic.Selected = true;
            }
          }

          if (this.freeTextStatic.Selected)
          {
            // down removes searchbox
            if (e.KeyCode == Keys.Down)
            {
              // Down clears the text and gives focus back to the letters. Because the box is no
              // longer selected, the typing block below is skipped.
              this.freeText = "";
              this.freeTextStatic.Selected = false;

              listFirstLetter.Selected = true;
            }

            this.UpdateFreeText();
          }

          // in searchbox
          if (this.freeTextStatic.Selected)
          {
            // In MVP mode, or for client identifiers starting with "WebClient", characters come
            // from key codes here rather than from OnKeyPress. Arrows, Home and any key value
            // below 32 are excluded, which keeps out Return and Backspace. Letters arrive
            // uppercase and UpdateFreeText lowercases them.
            if (SettingsHelper.GetInstance().GetSetting("/MVPMode", false) || PluginHelperFactory.GetPluginHelper().GetClientIdentifier().StartsWith("WebClient"))
            {
              if (e.KeyCode != Keys.Left && e.KeyCode != Keys.Right && e.KeyCode != Keys.Up && e.KeyCode != Keys.Down && e.KeyCode != Keys.Home && e.KeyValue >= 32)
              {
                this.freeText += Convert.ToChar(e.KeyCode).ToString();
              }
            }

            if (freeText.Length > 0)
            {
              // Backspace or Left removes the last character, for example "ABC" becomes "AB". The
              // length check above keeps Substring from receiving a negative length.
              if (e.KeyCode == Keys.Back || e.KeyCode == Keys.Left)
              {
                this.freeText = this.freeText.Substring(0, this.freeText.Length - 1);
                e.Handled = true;
              }
            }

            this.UpdateFreeText();


            // While text is non-empty, every key is consumed here and Return runs the search and
            // moves focus to the titles. With empty text, the key falls through to the switch.
            if (freeText.Length > 0)
            {
              if (e.KeyCode == Keys.Return)
              {
                FreeTextSearch(freeText);
                freeTextStatic.Selected = false;
                
                this.listShowNames.Selected = true;                
              }

              return true;
            }
          }
        }
      }
      
      // When the free-text box exists, Escape and Home have already returned above. These two
      // cases therefore only run on skins without the box.
      switch (e.KeyCode)
      {
        case Keys.Escape:
          if (this.uiButtonStrip.VisibleUntil > DateTime.Now)
          {
            this.uiButtonStrip.Selected = false;
            this.uiButtonStrip.VisibleUntil = DateTime.MinValue;
            this.listFirstLetter.Selected = true;
          }
          else
          {
            PluginHelperFactory.GetPluginHelper().ActivateScreen(null);
          }
          break;

        case Keys.Home:
          this.uiButtonStrip.VisibleUntil = DateTime.Now.AddSeconds(35);
          this.listFirstLetter.Alpha = 30;
          this.listFirstLetter.Selected = false;
          break;

        default:
          handled = false;
          break;
      }

      // Keys that are not yet handled go to the active strip first, otherwise to whichever list
      // holds focus.
      if (!handled)
      {
        if (this.uiButtonStrip.VisibleUntil > DateTime.Now)
        {
          handled = this.uiButtonStrip.OnKeyDown(e);
        }
        else if (listFirstLetter.Selected)
        {
          // A letter key jumps straight to its entry, for example "D" (68) gives index 68 - 65 =
          // 3. The simulated Return then makes the list call ActivateItem, which runs
          // FirstLetterSearch. Digits are not mapped here and go to the list instead.
          if (e.KeyValue >= (int)'A' && e.KeyValue <= (int)'Z')
          { 
            listFirstLetter.SetSelectionIndex(e.KeyValue - (int)'A');
            listFirstLetter.OnKeyDown(new KeyEventArgs(Keys.Return)); 
            return true;
          }
          else if (e.KeyCode == Keys.Left)
          {
            // Left from the letter list, or Up on its first entry, moves focus to the button
            // strip.
            SelectButtonStrip();
            return true;
          }
          else if (listFirstLetter.GetSelectionIndex() == 0 && e.KeyCode == Keys.Up)
          {
            SelectButtonStrip();
            return true;
          }
          else
          {
            handled = listFirstLetter.OnKeyDown(e);
          }
        }
        else if (listShowNames.Selected)
        {
          // Up on the first title or airing opens the strip. Other keys go to the list, which may
          // call ExitLeft or ExitRight.
          if (listShowNames.GetSelectionIndex() == 0 && e.KeyCode == Keys.Up)
          {
            SelectButtonStrip();
            return true;
          }
          else
          {
            handled = listShowNames.OnKeyDown(e);
          }
        }
        else if (listShowTimes.Selected)
        {
          if (listShowTimes.GetSelectionIndex() == 0 && e.KeyCode == Keys.Up)
          {
            SelectButtonStrip();
            return true;
          }
          else
          {
            handled = listShowTimes.OnKeyDown(e);
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Wheel movement is turned into Up or Down through OnKeyDown, so it follows the same routing
    /// as the keyboard. A Delta of 0 is ignored.
    /// </summary>
    public void OnMouseWheel(MouseEventArgs e)
    {
      if (e.Delta > 0)
      {
        this.OnKeyDown(new KeyEventArgs(Keys.Up));
      }
      else if (e.Delta < 0)
      {
        this.OnKeyDown(new KeyEventArgs(Keys.Down));
      }
    }

    /// <summary>
    /// Hovering over the enlarged strip area shows the strip for 35 seconds and dims and deselects
    /// the letters. Moving off it while it is active hides it and restores the letters to alpha
    /// 255. Returns true only when one of these changes happens.
    /// </summary>
    public bool OnMouseMove(PointF location)
    {
      if (this.uiButtonStrip.VisibleUntil > DateTime.Now)
      {
        RectangleF i = this.uiButtonStrip.Location;
        i.Inflate(5, 3);

        if (!i.Contains(location))
        {
          DeSelectButtonStrip();
          this.listFirstLetter.Alpha = 255;
          return true;
        }
      }
      else
      {
        RectangleF i = this.uiButtonStrip.Location;
        i.Inflate(5, 3);
        if (i.Contains(location))
        {
          this.uiButtonStrip.VisibleUntil = DateTime.Now.AddSeconds(35);
          this.listFirstLetter.Alpha = 30;
          this.listFirstLetter.Selected = false;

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
      
    }

    #endregion

    /// <summary>
    /// Rebuilds the lookup maps used by both searches. Existing channel entries are overwritten by
    /// OID, and pendingRecordings is replaced as a whole.
    /// </summary>
    private void LoadPendingRecordings()
    {
      foreach (Channel c in Channel.LoadAll())
      {
        channels[c.OID] = c;
        if (c.Mappings.Count > 0)
        {
          int type = c.Mappings[0].serviceType;

          if (type == 2 || type == 10)
          {
            radioChannels.Add(c.OID);
          }

        }
      }

      hideRadio = SettingsHelper.GetInstance().GetSetting("/Settings/General/HideRadioInTVGuide", false);

      pendingRecordings = new Dictionary<int, ScheduledRecording>();
      foreach (ScheduledRecording r in ScheduledRecording.LoadAll(true, false))
      {
        // Only recordings tied to an event OID are kept. Because they are keyed by that OID, a
        // later recording for the same event replaces an earlier one.
        if (r.EventOID != 0)
        {
          pendingRecordings[r.EventOID] = r;
        }
      }
    }

    
    /// <summary>
    /// Clears both result lists, then asks the recording service for a "~"-separated list of
    /// titles. For example, "News~Nature~" yields two titles, because empty entries are dropped.
    /// Focus moves to the titles only when at least one is found. The hideRadio filter is not
    /// applied here.
    /// </summary>
    private void FirstLetterSearch(string selectedLetter)
    {
      listShowNames.SetListObjects(new List<UiList.ListObject>(), 0);
      listShowTimes.SetListObjects(new List<UiList.ListObject>(), 0);


      List<UiList.ListObject> allShows = new List<UiList.ListObject>();

      string firstLetterSearchResult = RecordingServiceProxy.GetInstance().GetExtraInfo("FirstLetterSearch", selectedLetter);
      
      string[] shows = firstLetterSearchResult.Split(new char[]{'~'}, StringSplitOptions.RemoveEmptyEntries);
      foreach (string show in shows)
      {
        UiList.ListItem item = new UiList.ListItem();
        item["@showName"] = show;
        allShows.Add(item);
      } // end for each show

      listShowNames.SetListObjects(allShows, 0);


      if (allShows.Count > 0)
      {
        this.listFirstLetter.Selected = false;
        this.listShowNames.Selected = true;
        this.listShowTimes.Selected = false;
      }

    }


    /// <summary>
    /// Clears both result lists, then queries guide events whose title contains the text and that
    /// have not yet ended. Each title is kept once, and titles on radio channels are dropped when
    /// hideRadio is set.
    /// </summary>
    private void FreeTextSearch(string freeText)
    {
      listShowNames.SetListObjects(new List<UiList.ListObject>(), 0);
      listShowTimes.SetListObjects(new List<UiList.ListObject>(), 0);

      DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
      System.Data.Common.DbConnection conn = dbHelper.GetConnection();

      try
      {
        // remove the _ the focus is indicating (on the skin)
        if (freeText.EndsWith("_"))
        {
          // Strips the cursor underscore that the box display adds.
          freeText = freeText.Substring(0, freeText.Length - 1);
        }
      
        // _searchtext will be matching the entire phrase else is searchit according the search keys

        string searchKey = "%" + freeText + "%";

        if (freeText.Contains("%"))
        {
          searchKey = freeText;
        }

        // Rows are ordered by lowercased title and then by start time, so the first row seen for a
        // title is its earliest airing.
        string sql = "SELECT title, oid, start_time, channel_oid, unique_id, original_air_date FROM EPG_EVENT p where " +
            " (title like @searchname) and " +
            " end_time > @now order by LOWER(title), start_time";

        System.Data.Common.DbCommand cmd = dbHelper.CreateCommand(conn, sql);
              
        // Parameters are added as @now first and @searchname second, and the index-based
        // assignments below depend on that order.
        cmd.Parameters.Add(dbHelper.GetDatabaseParameter("@now", System.Data.DbType.DateTime));

        // The current time is taken in UTC and rebuilt without milliseconds before it is compared
        // with end_time.
        DateTime now = DateTime.Now.ToUniversalTime();
        cmd.Parameters[0].Value = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
        cmd.Parameters[0].DbType = System.Data.DbType.DateTime;

        cmd.Parameters.Add(dbHelper.GetDatabaseParameter("@searchname", System.Data.DbType.String));

        cmd.Parameters[1].Value = searchKey;
        cmd.Parameters[1].DbType = System.Data.DbType.String;

        
        System.Data.Common.DbDataReader reader = cmd.ExecuteReader();

        ArrayList titlesHandled = new ArrayList();

        List<UiList.ListObject> allShows = new List<UiList.ListObject>();
        while (reader.Read())
        {
          string title = reader.GetString(reader.GetOrdinal("title"));
          // The title is recorded before the radio check. If its first row is on a radio channel
          // while hideRadio is set, later rows with the same title are skipped too.
          if (titlesHandled.Contains(title))
          {
            continue;
          }

          titlesHandled.Add(title);

          int channelOid = reader.GetInt32(reader.GetOrdinal("channel_oid"));
          if (hideRadio && radioChannels.Contains(channelOid))
          {
            continue;
          }

          UiList.ListItem item = new UiList.ListItem();
          item["@showName"] = title;
          allShows.Add(item);
        } // end for each show

        listShowNames.SetListObjects(allShows, 0);


        // When results exist, focus moves to the titles. UpdateFreeText then redraws the box
        // without the cursor underscore.
        if (allShows.Count > 0)
        {
          this.listFirstLetter.Selected = false;
          this.listShowNames.Selected = true;
          this.listShowTimes.Selected = false;
          this.freeTextStatic.Selected = false;
          UpdateFreeText();
        }
      }
      catch (Exception ex)
      {
        // Errors are logged and swallowed. The title list is only filled after the loop, so after
        // a failure it stays empty.
        Logger.Error("Unexpected error in FirstLetterSearch(): " + ex.ToString());
      }

      // Runs after the try/catch, so the connection is freed whether or not the query failed.
      DatabaseHelper.GetInstance().FreeConnection(conn);
    }

    /// <summary>
    /// Stores the title for later reloads and lists every airing of it that has not ended, matched
    /// with LIKE and no added wildcards. Each airing becomes one list item carrying time, period,
    /// channel, description, season/episode text and a scheduled flag.
    /// </summary>
    private void ShowNameSearch(string selectedShowName)
    {
      lastSearchText = selectedShowName;
      listShowTimes.SetListObjects(new List<UiList.ListObject>(), 0);

      DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
      System.Data.Common.DbConnection conn = dbHelper.GetConnection();

      try
      {
        string sql = "SELECT * FROM EPG_EVENT p where " +
             "title like @name and " +
            " end_time > @now order by LOWER(title), start_time";

        System.Data.Common.DbCommand cmd = dbHelper.CreateCommand(conn, sql);
              
        // The parameter order here is @name then @now, which is the reverse of FreeTextSearch.
        cmd.Parameters.Add(dbHelper.GetDatabaseParameter("@name", System.Data.DbType.String));
        cmd.Parameters.Add(dbHelper.GetDatabaseParameter("@now", System.Data.DbType.DateTime));

        cmd.Parameters[0].Value = selectedShowName;
        cmd.Parameters[0].DbType = System.Data.DbType.String;

        // Get TvShows that haven't ended.
        DateTime now = DateTime.Now.ToUniversalTime();
        cmd.Parameters[1].Value = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
        cmd.Parameters[1].DbType = System.Data.DbType.DateTime;

        System.Data.Common.DbDataReader reader = cmd.ExecuteReader();

        List<UiList.ListObject> items = new List<UiList.ListObject>();
        while (reader.Read())
        {
          int oid = reader.GetInt32(reader.GetOrdinal("oid"));
          int channelOid = reader.GetInt32(reader.GetOrdinal("channel_oid"));
          if (!channels.ContainsKey(channelOid))
          {
            continue;
          }
          Channel channel = channels[channelOid];

          // Database times are marked as UTC so that ToLocalTime converts them correctly for
          // display.
          DateTime startTime = DateTime.SpecifyKind(reader.GetDateTime(reader.GetOrdinal("start_time")), DateTimeKind.Utc);

          DateTime endTime = DateTime.SpecifyKind(reader.GetDateTime(reader.GetOrdinal("end_time")), DateTimeKind.Utc);

          string subtitle = reader.GetString(reader.GetOrdinal("subtitle"));       
          string seasonEpisode = "";
          int season = 0;
          int episode = 0;
          season = reader.GetInt32(reader.GetOrdinal("season"));
          episode = reader.GetInt32(reader.GetOrdinal("episode"));
          // Adds season and episode text only when episode is non-zero. For example, season 3
          // episode 7 gives "(S03E07)", and a subtitle "Pilot" becomes "(S03E07) Pilot".
          if (episode != 0)
          {
            seasonEpisode = "(S" + season.ToString("D2") + "E" + episode.ToString("D2") + ")";
            subtitle = "(S" + season.ToString("D2") + "E" + episode.ToString("D2") + ") " + subtitle;
          }

          string title = reader.GetString(reader.GetOrdinal("title"));

          EPGEvent evt = EPGEvent.FromDbReaderRow(reader);
          if (evt.OriginalAirDate != DateTime.MinValue)
          {
            DateTime originalAirDate = evt.OriginalAirDate.ToLocalTime();
            // When the unique ID starts with "MV" and the local original air date falls on 1
            // January, the year is appended. For example, 2001-01-01 adds "(2001)".
            if (evt.UniqueID.StartsWith("MV") && originalAirDate.Month == 1 && originalAirDate.Day == 1)
            {
              seasonEpisode += String.Format("({0})", originalAirDate.Year);
            } 
          }

          UiList.ListItem item = new UiList.ListItem();
          item["@showName"] = selectedShowName;
          item["@showTime"] = startTime.ToLocalTime().ToShortDateString() + " " + startTime.ToLocalTime().ToShortTimeString();
          item["@period"] = DateHelper.GetPeriodDescription(startTime, endTime);
          item["@eventOID"] = oid;
          item["@title"] = title;
          item["@subtitle"] = subtitle;
          item["@channel"] = channel.FormattedNumber + " - " + channel.Name;
          item["@description"] = reader.GetString(reader.GetOrdinal("description"));
          item["@titleSubtitle"] = (String)item["@title"] + " " + (String)item["@subtitle"];
          item["@seasonEpisode"] = seasonEpisode;
          item["@scheduled"] = false;
          // An airing is flagged as scheduled when pendingRecordings holds its event OID.
          if (pendingRecordings.ContainsKey(oid))
          {
            item["@scheduled"] = true;
          }
          items.Add(item);
        }

        listShowTimes.SetListObjects(items, 0);

        // Focus moves to the airings only when the search found any.
        if (items.Count > 0)
        {
          this.listShowNames.Selected = false;
          listShowTimes.Selected = true;
        }
      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error in ShowNameSearch(): " + ex.Message);
      }

      DatabaseHelper.GetInstance().FreeConnection(conn);
    }

    /// <summary>
    /// Back and "Main Menu" restore the letters, hide the strip and then simulate Escape. Because
    /// VisibleUntil is already MinValue, that Escape leaves the screen. Exit only closes the strip.
    /// Unknown commands return false.
    /// </summary>
    protected virtual bool HandleCommand(string command)
    {
      bool handled = true;
      switch (command)
      {
        case "Main Menu":
        case "Back":
          uiButtonStrip.Selected = false;
          this.listFirstLetter.Alpha = 255;
          this.listFirstLetter.Selected = true;
          uiButtonStrip.VisibleUntil = System.DateTime.MinValue;
          OnKeyDown(new KeyEventArgs(Keys.Escape));
          break;
        case "Exit":
          uiButtonStrip.Selected = false;
          this.listFirstLetter.Selected = true;
          this.listFirstLetter.Alpha = 255;
          uiButtonStrip.VisibleUntil = System.DateTime.MinValue;
          break;
        default:
          handled = false;
          break;
      }
      return handled;
    }

    #region IUiList Callbacks

    /// <summary>
    /// Chooses the action from whichever list currently holds the Selected flag, checking letters,
    /// then titles, then airings, so the flags must be correct when a list raises activation. For
    /// an airing, the event is reloaded by OID and a details popup opens with any pending
    /// recording. The popup's callback reaches PluginCallback.
    /// </summary>
    public void ActivateItem(UiList.ListObject selectedObject)
    {
      if (this.listFirstLetter.Selected)
      {
        string selectedLetter = (string)selectedObject.properties["@letter"];
        FirstLetterSearch(selectedLetter);
        return;
      }

      if (this.listShowNames.Selected)
      {
        string selectedShowName = (string)selectedObject.properties["@showName"];
        ShowNameSearch(selectedShowName);
        return;
      }

      if (this.listShowTimes.Selected)
      {
        int eventOid = (int)selectedObject.properties["@eventOID"];
        
        EPGEvent evt = EPGEvent.LoadByOID(eventOid);
        if (evt != null)
        {
          ScheduledRecording recording = null;
          if (pendingRecordings.ContainsKey(eventOid))
          {
            recording = pendingRecordings[eventOid];
          }
          ShowDetailsPopup popup = new ShowDetailsPopup(evt, recording);
          popup.SetPluginCallback(this);
          PluginHelperFactory.GetPluginHelper().ActivatePopup(popup);
        }

        return;
      }
    }
    
    public void SelectedItem(UiList.ListObject selectedObject)
    {
    }
    
    /// <summary>
    /// Moves focus one pane to the left. Nothing happens when the letters already have focus.
    /// </summary>
    public void ExitLeft()
    {
      if (this.listShowNames.Selected)
      {
        this.listFirstLetter.Selected = true;
        this.listShowNames.Selected = false;
        this.listShowTimes.Selected = false;
      }
      else
      {
        if (this.listShowTimes.Selected)
        {
          this.listFirstLetter.Selected = false;
          this.listShowNames.Selected = true;
          this.listShowTimes.Selected = false;
        }
      }
      
    }
    
    /// <summary>
    /// Moves focus one pane to the right, but only when the target list has items.
    /// </summary>
    public void ExitRight()
    {
      if (this.listFirstLetter.Selected && listShowNames.GetListObjects() != null && listShowNames.GetListObjects().Count > 0)
      {
      this.listFirstLetter.Selected = false;
      this.listShowNames.Selected = true;
            this.listShowTimes.Selected = false;
      }
      else
        if (this.listShowNames.Selected && listShowTimes.GetListObjects() != null && listShowTimes.GetListObjects().Count > 0)
      {
        this.listFirstLetter.Selected = false;
        this.listShowNames.Selected = false;
              this.listShowTimes.Selected = true;
      }
    }
    
    public void ExitUp()
    {
      
    }
    
    public void ExitDown()
    {

    }

    #endregion

    #region IPluginCallback Members

    /// <summary>
    /// Any popup callback broadcasts RELOAD_RECORDINGS to this session, which Notify then handles.
    /// </summary>
    public void PluginCallback(object source, string command, object args)
    {
      EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "RELOAD_RECORDINGS");
    }

    #endregion

    #region IEventNotification Members

    /// <summary>
    /// UI_RESIZE rebuilds the whole screen. RELOAD_RECORDINGS reloads the recordings and reruns the
    /// last title search, then restores the selection and scroll position so the scheduled flags
    /// update in place. That happens only while the airing list has items and a title has been
    /// searched.
    /// </summary>
    public void Notify(string eventName, object eventArg)
    {
      if (eventName == "UI_RESIZE")
      {
        this.Initialise();
      }

      if (eventName == "RELOAD_RECORDINGS")
      {
        if (this.listShowTimes != null)
        {
          try
          {
            if (this.listShowTimes.GetListObjects() != null && this.listShowTimes.GetListObjects().Count > 0 && lastSearchText != null)
            {
              int selected = this.listShowTimes.GetSelectionIndex();
              int visible = this.listShowTimes.GetVisibleIndex();
              
              this.LoadPendingRecordings();
              // ShowNameSearch may move focus to the airing list as a side effect.
              ShowNameSearch(lastSearchText);

              this.listShowTimes.SetSelectionIndex(selected);
              this.listShowTimes.SetVisibleIndex(visible);
            }
          }
          catch (Exception)
          {
          }
        }
      }
    }

    #endregion

    #region IUiButtonStrip Member


    /// <summary>
    /// Button presses from the strip are routed through HandleCommand.
    /// </summary>
    public void ButtonStripCallback(string button)
    {
      this.HandleCommand(button);
    }

    #endregion

    #region IKeyPress Members

    /// <summary>
    /// While the box has focus, appends any character at or above a space, so Backspace (8) and
    /// Return (13) are left to OnKeyDown. Always returns true.
    /// </summary>
    public bool OnKeyPress(KeyPressEventArgs e)
    {
      if (this.freeTextStatic != null && this.freeTextStatic.Selected)
      {
        if (e.KeyChar >= ' ')
        {
          freeText += Convert.ToChar(e.KeyChar).ToString();
          this.UpdateFreeText();
        }
      }

      return true;
    }

    #endregion
  }
}
