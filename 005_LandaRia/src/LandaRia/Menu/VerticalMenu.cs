/*
 * Builds and drives a vertical main menu screen plugin. The first call to Activate runs
 * Initialise, which reads the enabled entries from the settings layout (or from a custom layout
 * for the current mode) and creates a skinned button for each one. GetRenderList rebuilds the draw
 * list on every frame and shows a window of buttons that wraps around the ends of the list.
 * Keyboard and wheel input only move nextSelectedMenuItem and visibleStartIndex and set
 * forceRenderer, which NeedsRendering consumes; the next GetRenderList call copies the pending
 * selection into selectedMenuItem. GetImage serves task images to the skin and caches them per
 * file path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Timers;
using System.Xml;

using NorveRix;
using NorveRix.Controls;
using NorveRix.Utility;

using SkiaSharp;
using Svg.Skia;


namespace LandaRia.Menu
{
  /// <summary>
  /// Registers itself as an event listener for the current session at construction, while all menu
  /// content is built later by Initialise.
  /// </summary>
  public class VerticalMenu : IScreenPlugin, IEventNotification, SkinHelper.IGetImageCallback
  {

    private enum AnimationDirection
    {
      LEFT,
      NONE,
      RIGHT    
    }

    private bool initialised = false;
    /// <summary>
    /// Maps a task image path to its bitmap. A null entry is cached too when the file is absent or
    /// fails to load, so that path is not tried again for the life of this menu.
    /// </summary>
    private Dictionary<string, SKBitmap> taskImageCache = new Dictionary<string, SKBitmap>(0);
    SkinHelper skinHelper = null;
    UiElement buttonBackgroundUiElement = null;
    UiElement cutawayBackUiElement = null;
    UiElement cutaway2BackUiElement = null;
    UiStatic taskImageElement = null;
    /// <summary>
    /// Vertical distance between consecutive visible buttons; the skin's buttonOffset attribute can
    /// replace this default.
    /// </summary>
    float buttonOffset = 8;
    /// <summary>
    /// Size of the button window; Initialise caps it at the item count.
    /// </summary>
    int visibleItems = 6;
    /// <summary>
    /// Index of the first button drawn in the non-centered layout; moves by one and wraps when the
    /// selection leaves the window.
    /// </summary>
    int visibleStartIndex = 0;
    int selectedMenuItem = 0;
    /// <summary>
    /// Pending selection set by input; GetRenderList copies it into selectedMenuItem, so Return
    /// acts on the selection from the last rendered frame.
    /// </summary>
    int nextSelectedMenuItem = 0;
    List<string> menuItemsOrdered;
    Dictionary<string, IScreenPlugin> menuItemPlugins;
    List<string> visibleMenuItems = new List<string>();
    Dictionary<string, UiControl> menuItemNormalControls;
    /// <summary>
    /// When true, GetRenderList places the selection mid-window instead of scrolling from
    /// visibleStartIndex.
    /// </summary>
    bool centered = false;
    /// <summary>
    /// Location of the last created button; rendered buttons are stacked downward from its Y.
    /// </summary>
    PointF buttonOrigin;

    //Animation stuff
    private int animationDurationMS = 200;
    /// <summary>
    /// NeedsRendering asks for further frames only while animationEnabled and animating are both
    /// true.
    /// </summary>
    private AnimationDirection animationDirection = AnimationDirection.NONE;
    private System.DateTime animationStartTime = System.DateTime.Now;
    private bool animationEnabled = false;
    private bool animating = false;

    /// <summary>
    /// Set by a handled key and cleared by the next NeedsRendering call, so each handled key
    /// requests exactly one redraw.
    /// </summary>
    private bool forceRenderer = false;

    public VerticalMenu()
    {
      menuItemsOrdered = new List<string>();
      menuItemPlugins = new Dictionary<string, IScreenPlugin>();
      menuItemNormalControls = new Dictionary<string, UiControl>();

      EventBus.GetInstance().AddListener(SessionHelper.GetSID(), this);
    }

    private void Initialise()
    {
      SettingsHelper settings = SettingsHelper.GetInstance();

      string skinFile = "Menu\\Vertical.xml";

      skinHelper = new SkinHelper(skinFile);

      int index = 0;

      // The loop below reads this node's children, so the settings must contain a MenuLayout node
      // unless a matching CustomLayout replaces it.
      XmlNode node = SettingsHelper.GetInstance().GetSettingsNode("/Settings/MenuLayout");

      //If we're using edit mode, check for custom menu layout
      if (SettingsHelper.GetInstance().GetSetting("/Settings/Version/Mode", "default") != "default")
      {
        string mode = SettingsHelper.GetInstance().GetSetting("/Settings/Version/Mode", "default");
        // The mode text goes straight into the XPath. A quote in it breaks the query, and a mode
        // with no CustomLayout keeps the standard MenuLayout.
        XmlNode customNode = SettingsHelper.GetInstance().GetSettingsNode("/Settings/CustomLayout[@mode=\"" + mode + "\"]");
        if (customNode != null)
        {
          node = customNode;
        }
      }

      List<string> enabledItems = new List<string>();

      // Process enabled items
      foreach (XmlNode subNode in node.ChildNodes)
      {
        // Keeps only MenuItem children whose enabled attribute is exactly "true", so "True" or "1"
        // is dropped, and drops a DVD entry even when enabled.
        if (subNode.Name == "MenuItem")
        {
          if (subNode.Attributes.GetNamedItem("enabled") != null)
          {
            if (subNode.Attributes["enabled"].InnerText == "true")
            {
              string item = subNode.InnerText;

              if (item != "DVD")
              {
                enabledItems.Add(item);
              }
            }
          }
        }
      }

      // The modern view inserts two entries at fixed positions. With enabled [A, B, C] the list
      // becomes [A, What's New, B, Scheduler, C]. The second Insert needs at least two enabled
      // entries, or it throws.
      if (settings.GetSetting("/Settings/General/RecordingsView", "classic") == "modern")
      {
        enabledItems.Insert(1, "What's New");
        enabledItems.Insert(3, "Scheduler");
      }

      foreach (string menuItem in enabledItems)
      {
        // The lookup result is stored even when it is null; HandleMenuItem checks for null before
        // activating a plugin.
        IScreenPlugin plugin = PluginRegistry.GetInstance().GetScreenPlugin(menuItem);

        //Debug
        Logger.Debug("Loaded menu item: " + menuItem);

        menuItemsOrdered.Add(menuItem);

        menuItemPlugins[menuItem] = plugin;

        Hashtable parameters = new Hashtable();
        menuItemNormalControls[menuItem] = new UiButton("MenuButtonNormal", "MenuButtonSelected",
            menuItem, parameters,
            skinHelper);

        // selectedMenuItem is 0 here, so only the first button starts selected.
        if (index == selectedMenuItem)
        {
          menuItemNormalControls[menuItem].Selected = true;
        }
        index++;

        //Add the corresponding screen plugin
        menuItemPlugins[menuItem] = plugin;

        //Some for when this menu is in non-centered mode
        buttonOrigin = menuItemNormalControls[menuItem].Location.Location;
      }

      // Each cutaway layer is optional; GetRenderList skips any layer the skin leaves undefined.
      if (skinHelper.ElementIsDefined("CutAway"))
      {
        cutawayBackUiElement = new UiElement("CutAway",
            skinHelper.GetRelativeElementRectangle("CutAway"),
            skinHelper.RenderElement(null, "CutAway", new Hashtable()));

        //Force refresh of framework
        cutawayBackUiElement.alpha = skinHelper.GetElementAlpha("CutAway");
      }

      if (skinHelper.ElementIsDefined("CutAwayPreTask"))
      {
        cutaway2BackUiElement = new UiElement("CutAwayPreTask",
            skinHelper.GetRelativeElementRectangle("CutAwayPreTask"),
            skinHelper.RenderElement(null, "CutAwayPreTask", new Hashtable()));

        //Force refresh of framework
        cutaway2BackUiElement.alpha = skinHelper.GetElementAlpha("CutAwayPreTask");
      }

      // Unlike the cutaways, the button background is created without checking whether the skin
      // defines it.
      buttonBackgroundUiElement = new UiElement("ButtonBackground",
            skinHelper.GetRelativeElementRectangle("ButtonBackground"),
            skinHelper.RenderElement(null, "ButtonBackground", new Hashtable()));

      // When the skin defines a task image, that element's alpha replaces the alpha already given
      // to both cutaway layers.
      if (skinHelper.ElementIsDefined("TaskImage"))
      {
        taskImageElement = new UiStatic("TaskImage", 
          new Hashtable(),
          skinHelper);

        //Force refresh of framework
        if (cutawayBackUiElement != null)
          cutawayBackUiElement.alpha = skinHelper.GetElementAlpha("TaskImage");
        if (cutaway2BackUiElement != null)
          cutaway2BackUiElement.alpha = skinHelper.GetElementAlpha("TaskImage");
      }

      //Do we need to scroll buttons?
      node = skinHelper.GetElementNode("MenuButtonNormal");

      if (node != null)
      {
        if (node.Attributes.GetNamedItem("buttonOffset") != null)
        {
          // Parsed with the invariant culture, so "12.5" reads the same under any locale;
          // visibleButtons below uses the current culture.
          buttonOffset = float.Parse(node.Attributes["buttonOffset"].InnerText,
              System.Globalization.NumberFormatInfo.InvariantInfo);
        }
        if (node.Attributes.GetNamedItem("visibleButtons") != null)
        {
          visibleItems = Int32.Parse(node.Attributes["visibleButtons"].InnerText);
        }
      }

      //Make sure visible items doesn't exceed number of items
      if (visibleItems > menuItemPlugins.Count)
      {
        // With 6 visible slots and 4 items the window drops to 4, so no button appears twice in
        // one frame.
        visibleItems = menuItemPlugins.Count;
      }

      initialised = true;
    }

    #region IScreenPlugin members
    /// <summary>
    /// Initialisation runs only on the first activation; menu state and selection persist across
    /// later activations.
    /// </summary>
    public void Activate()
    {
      //First time activating?
      if (!initialised)
      {
        Initialise();
      }
    }

    public string GetName()
    {
      return "Vertical";
    }

    public string GetDescription()
    {
      return "Main Menu";
    }

    public void Deactivate()
    {
    }

    public bool NeedsRendering()
    {
      //Are we in the process of animating?
      //Is so, just callback another frame
      if (animationEnabled && animating)
        return true;

      //NeedsRendering is called before rendering, 
      //calling RenderFrame() resets the internal needs rendering.
      //We should enable a renderer change every time the user
      //changes selection
      if (forceRenderer)
      {
        forceRenderer = false;
        return true;
      }

      return false;
    }

    /// <summary>
    /// Layers are added back to front: pre-task cutaway, task image, cutaway, button background,
    /// then buttons. Initialise must have run and produced at least one item.
    /// </summary>
    public List<UiElement> GetRenderList()
    {
      List<UiElement> renderList = new List<UiElement>();

      if (cutaway2BackUiElement != null)
        renderList.Add(cutaway2BackUiElement);

      // The task image follows the pending selection, so it already matches the key just pressed
      // in this frame.
      string menuItem = menuItemsOrdered[nextSelectedMenuItem];

      if (taskImageElement != null)
      {
        //The task image is loaded from the skin's TaskImages folder,
        //named after the selected menu item.
        Hashtable parameters = new Hashtable();
        // For example, the item "Live TV" maps to the skin directory plus TaskImages\Live TV.png;
        // passing this object lets the skin obtain the bitmap through GetImage.
        parameters["@taskFilename"] = SettingsHelper.GetInstance().GetSkinDirectory() +
            "TaskImages\\" + menuItem + ".png";
        parameters["@taskImage"] = this;

        taskImageElement.Args = parameters;
        renderList.AddRange(taskImageElement.GetRenderList());
      }

      if (cutawayBackUiElement != null)
        renderList.Add(cutawayBackUiElement);

      renderList.Add(buttonBackgroundUiElement);

      // Rebuilt on every frame; OnClick hit-tests only the buttons listed here.
      visibleMenuItems = new List<string>();

      if (centered)
      {
        //We're in ROT mode
        selectedMenuItem = nextSelectedMenuItem;
        // Walks back visibleItems/2 places with wraparound to find the first button. With 8 items,
        // 5 visible and selection 1, the walk goes 0 then 7, so the window shows 7, 0, 1, 2, 3
        // with the selection in the middle.
        int tempSelectedMenuItem = selectedMenuItem;

        //First determine which item should starting at the origin
        //we move up until we have enough items to fill half of
        //the visible area
        for (int i = 0; i < visibleItems / 2; i++)
        {
          tempSelectedMenuItem--;

          if (tempSelectedMenuItem < 0)
          {
            tempSelectedMenuItem = menuItemsOrdered.Count - 1;
          }
        }

        int visibleIndex = tempSelectedMenuItem;
        for (int i = 0; i < visibleItems; i++)
        {
          //Move index down the list
          string visibleMenuItem = menuItemsOrdered[visibleIndex];
          visibleMenuItems.Add(visibleMenuItem);
          UiControl decoratedMenuItem = menuItemNormalControls[visibleMenuItem];

          RectangleF loc = decoratedMenuItem.Location;
          // For example, an origin Y of 100 with offset 8 puts the fourth button (i = 3) at Y 124.
          loc.Y = buttonOrigin.Y + (i * buttonOffset);
          decoratedMenuItem.Location = loc;

          renderList.AddRange(decoratedMenuItem.GetRenderList());

          visibleIndex++;

          if (visibleIndex >= menuItemsOrdered.Count)
          {
            visibleIndex = 0;
          }
        }
      }

      else
      {
        //Not in ROT mode
        //Selected shifts too
        selectedMenuItem = nextSelectedMenuItem;

        //Move from visibleStartIndex until we hit visibleStartIndex+visibleItems
        int visibleIndex = visibleStartIndex;
        // The window runs from visibleStartIndex and wraps past the end. Selected flags are set
        // only on buttons inside the window; buttons outside keep their old flag but are not
        // drawn.
        for (int i = 0; i < visibleItems; i++)
        {
          //Move index down the list
          string visibleMenuItem = menuItemsOrdered[visibleIndex];
          visibleMenuItems.Add(visibleMenuItem);
          UiControl decoratedMenuItem = menuItemNormalControls[visibleMenuItem];

          if (visibleIndex == selectedMenuItem)
          {
            decoratedMenuItem.Selected = true;
          }
          else
          {
            decoratedMenuItem.Selected = false;
          }

          RectangleF loc = decoratedMenuItem.Location;
          loc.Y = buttonOrigin.Y + (i * buttonOffset);
          decoratedMenuItem.Location = loc;

          renderList.AddRange(decoratedMenuItem.GetRenderList());

          visibleIndex++;

          if (visibleIndex >= menuItemsOrdered.Count)
          {
            visibleIndex = 0;
          }
        }
      }

      return renderList;
    }
    #endregion

    /// <summary>
    /// Exit posts an EXIT notification for the session, Live TV and DVD go to the plugin helper's
    /// playback calls, and any other name opens its registered screen plugin.
    /// </summary>
    private void HandleMenuItem(string menuItem)
    {
      if (menuItem == "Exit")
      {
        EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "EXIT");
      }

      else if (menuItem == "Live TV")
      {
        PluginHelperFactory.GetPluginHelper().PlayLiveTV();
      }
      else if (menuItem == "DVD")
      {
        PluginHelperFactory.GetPluginHelper().PlayDVD();
      }
      else
      {
        IScreenPlugin plugin = (IScreenPlugin)menuItemPlugins[menuItem];
        if (plugin != null)
          PluginHelperFactory.GetPluginHelper().ActivateScreen(plugin);
      }
    }

    #region IGUICallbackHandler
    public bool OnClick(PointF location)
    {
      bool result = false;

      // Checks buttons in menu order, only those drawn in the last frame, and stops at the first
      // one that reports a hit.
      for (int i = 0; i < menuItemsOrdered.Count; i++)
      {
        string decoratedMenuItemName = menuItemsOrdered[i];
        if (visibleMenuItems.Contains(decoratedMenuItemName))
        {
          UiControl decoratedMenuItem = menuItemNormalControls[decoratedMenuItemName];

          if (decoratedMenuItem.OnClick(location))
          {
            HandleMenuItem(decoratedMenuItemName);

            result = true;
            break;
          }
        }
      }

      return result;
    }

    public bool OnDblClick(PointF location)
    {
      return false;
    }

    public bool OnKeyDown(KeyEventArgs e)
    {
      bool handled = true;

      // Any key held with Ctrl is left unhandled.
      if (e.Control)
      {
        handled = false;
      }

      else
      {
        switch (e.KeyCode)
        {
          case Keys.Return:

            // Uses the committed selection, not the pending one; both match once a frame has been
            // rendered since the last move.
            string selectedItem = this.menuItemsOrdered[selectedMenuItem];

            HandleMenuItem(selectedItem);

            break;
          case Keys.Right:
          case Keys.Down:

            //If we're just showing one complete rotation, make sure
            //we only go back to the beginning modulo the last item
            if (visibleItems >= menuItemsOrdered.Count &&
                selectedMenuItem == menuItemsOrdered.Count - 1)
            {
              nextSelectedMenuItem = 0;
            }

            //Handle wrap-to-start scenario
            else
            {
              // Advances the selection with wraparound, then checks window slots 1 to
              // visibleItems-1. With 10 items, 6 visible, start 0 and selection 5, the next index
              // 6 is not found, so the window start moves to 1 and covers 6.
              nextSelectedMenuItem = selectedMenuItem;
              nextSelectedMenuItem++;
              if (nextSelectedMenuItem >= menuItemsOrdered.Count)
                nextSelectedMenuItem = 0;

              bool assigned = false;
              int i = visibleStartIndex;
              for (int j = 0; j < visibleItems - 1; j++)
              {
                i++;
                if (i >= menuItemsOrdered.Count)
                  i = 0;

                if (nextSelectedMenuItem == i)
                {
                  assigned = true;
                  break;
                }
              }

              if (assigned == false)
              {
                //Advance visibility by one
                visibleStartIndex++;
                if (visibleStartIndex >= menuItemsOrdered.Count)
                  visibleStartIndex = 0;
              }
            }

            break;

          case Keys.Left:
          case Keys.Up:

            //Handle wrap-to start scenario
            nextSelectedMenuItem = selectedMenuItem;
            // Moves back with wraparound and checks all visibleItems slots from the window start.
            // With start 3 and selection 3, the next index 2 lies outside 3 to 8, so the start
            // moves to 2.
            nextSelectedMenuItem--;

            if (nextSelectedMenuItem < 0)
            {
              nextSelectedMenuItem = menuItemsOrdered.Count - 1;
            }

            bool assignedDown = false;
            int index = visibleStartIndex;
            for (int j = 0; j < visibleItems; j++)
            {
              if (index >= menuItemsOrdered.Count)
                index = 0;

              if (nextSelectedMenuItem == index)
              {
                assignedDown = true;
                break;
              }
              index++;
            }

            if (assignedDown == false)
            {
              visibleStartIndex--;
              if (visibleStartIndex < 0)
              {
                visibleStartIndex = menuItemsOrdered.Count - 1;
              }
            }

            break;
          default:
            handled = false;
            break;
        }
      }

      //If we handled this, we should be changing the menu item
      //Force a renderer update now.
      if (handled)
      {
        // Return and the arrow keys are always handled, so each press requests a redraw even when
        // the selection stays the same.
        forceRenderer = true;
      }

      return handled;
    }

    /// <summary>
    /// A positive delta acts as Up and a negative one as Down; a zero delta does nothing. The
    /// redraw request still comes from OnKeyDown.
    /// </summary>
    public void OnMouseWheel(MouseEventArgs e)
    {
      if (e.Delta > 0)
      {
        //Roll up
        OnKeyDown(new KeyEventArgs(Keys.Up));
      }

      else if (e.Delta < 0)
      {
        //Roll down
        OnKeyDown(new KeyEventArgs(Keys.Down));
      }
    }

    /// <summary>
    /// Reports every mouse move as handled without changing any state.
    /// </summary>
    public bool OnMouseMove(PointF location)
    {

      return true;
    }
    #endregion

    #region IPluginCallback members
    public void SetPluginCallback(IPluginCallback callback)
    {
      throw new NotImplementedException();
    }
    #endregion

    #region IDisposable Members
    public void Dispose()
    {
    }
    #endregion

    #region IEventNotification implementation
    public void Notify(string eventName, object eventArg)
    {
    }
    #endregion

    #region IGetImageCallback implementation
    public SKBitmap GetImage(Hashtable parameters, string name, int width, int height)
    {
      string fileName = (string)parameters["@taskFilename"];

      if (!taskImageCache.ContainsKey(fileName))
      {
        SKBitmap bmp = null;
        if (File.Exists(fileName))
        {
          try
          {
            // Any load failure is swallowed, leaving bmp null, and that null is cached for the
            // path below.
            bmp = SkinHelper.FromFile(fileName);
          }
          catch
          {
          }
        }
        taskImageCache[fileName] = bmp;
      }

      return taskImageCache[fileName];
    }
    #endregion

  }
}
