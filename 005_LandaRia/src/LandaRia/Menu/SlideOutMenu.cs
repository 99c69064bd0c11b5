/*
 * Builds a left-side slide-out menu from the enabled MenuItem entries in the settings and draws a
 * scrolling, wrapping window of skinned buttons over optional darkening extras. Initialise fills
 * three parallel collections keyed by item text: the ordered names, their screen plugins and their
 * button controls. Input handlers (keys, wheel, clicks) only change nextSelectedMenuItem and
 * visibleStartIndex and raise a one-shot render flag. GetRenderList then commits the selection and
 * lays out the window. Choosing an item either sends a session event, calls a playback helper or
 * activates the item's screen plugin, which is remembered so a later Right key or click beside the
 * menu can return to it.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Xml;
using System.Globalization;
using System.Collections.Generic;
using System.Collections;

using SkiaSharp;
using NorveRix;
using NorveRix.Controls;
using NorveRix.Utility;
using LandaRia.Utility;

namespace LandaRia.Menu
{
    /// <summary>
    /// Registered with the session's event bus on construction, so Notify can rebuild or re-clamp
    /// the menu state on any event.
    /// </summary>
    public class SlideOutMenu : IScreenPlugin, IEventNotification, SkinHelper.IGetImageCallback
    {
        private bool initialised = false;
        private SkinHelper skinHelper = default(SkinHelper);
        private float buttonOffset = 8f;
        /// <summary>
        /// Button rows shown at once; Initialise only lowers it (to the item count, then to 14),
        /// which is why UPDATE_MENU resets it to 20 before rebuilding.
        /// </summary>
        private int visibleItems = 20;
        private int animationDurationMS = 200;
        private UiElement buttonBackgroundUiElement = default(UiElement);
		private UiElement cutawayBackUiElement = default(UiElement);
		private UiElement cutaway2BackUiElement = default(UiElement);

        private UiStatic taskImageElement = default(UiStatic);
        private Dictionary<string, SKBitmap> taskImageCache = new Dictionary<string, SKBitmap>();
        
        /// <summary>
        /// Index into menuItemsOrdered of the first button shown; the window wraps past the end
        /// back to 0.
        /// </summary>
        private int visibleStartIndex = 0;
        /// <summary>
        /// The selection committed by the last GetRenderList; Return acts on this value, not on
        /// nextSelectedMenuItem.
        /// </summary>
        private int selectedMenuItem = 0;
        /// <summary>
        /// Written by input handlers and copied into selectedMenuItem on the next GetRenderList.
        /// </summary>
        private int nextSelectedMenuItem = 0;
        /// <summary>
        /// One-shot flag read and cleared by NeedsRendering.
        /// </summary>
        private bool forceRenderer = false;

        private List<string> menuItemsOrdered = default(List<string>);
        private List<string> visibleMenuItems = new List<string>();
        private Dictionary<string, IScreenPlugin> menuItemPlugins = default(Dictionary<string, IScreenPlugin>);
        private Dictionary<string, UiControl> menuItemNormalControls = default(Dictionary<string, UiControl>);

        /// <summary>
        /// Top-left of the last button created; GetRenderList places row i at this Y plus i times
        /// buttonOffset.
        /// </summary>
        private PointF buttonOrigin = new PointF();

        /// <summary>
        /// Screen chosen most recently through HandleMenuItem; Right and clicks right of the menu
        /// reactivate it.
        /// </summary>
        private IScreenPlugin lastActivatedScreen = default(IScreenPlugin);

        private bool animationEnabled = false;
        private bool animating = false;
        private AnimationDirection animationDirection = AnimationDirection.NONE;
        private DateTime animationStartTime = DateTime.Now;

        private enum AnimationDirection
        {
            LEFT = 0,
            NONE = 1,
            RIGHT = 2
        }

		/// <summary>
		/// Elements from outside the menu, drawn after the buttons and shifted right by 30 to sit
		/// beside the menu.
		/// </summary>
		private List<UiElement> extras = new List<UiElement>();

		/// <summary>
		/// Alpha applied to each extra; read once at construction with 64 as the default.
		/// </summary>
		private int slideOutTransparency;

		/// <summary>
		/// The collections start empty so Notify and Dispose work before Initialise has run.
		/// </summary>
		public SlideOutMenu()
        {
            this.menuItemsOrdered = new List<string>();
            this.menuItemPlugins = new Dictionary<string, IScreenPlugin>();
            this.menuItemNormalControls = new Dictionary<string, UiControl>();

            slideOutTransparency = SettingsHelper.GetInstance().GetSetting("/Settings/General/SlideOutTransparency", 64);

            string sid = SessionHelper.GetSID();
            EventBus.GetInstance().AddListener(sid, this);
        }

        public string GetName()
        {
            return "SlideOut";
        }

        public string GetDescription()
        {
            return "SlideOut Menu";
        }

		/// <summary>
		/// nextExtras must not be null; the elements are kept by reference in a fresh list.
		/// </summary>
		public void SetExtras(List<UiElement> nextExtras)
		{
			// Search for black screenshotter element.
			if (extras != null)
			{
				// GetRenderList renames the black element to not-screensaver-black; the outgoing
				// list gets its original name back before it is dropped.
				foreach (UiElement element in extras)
				{
					if (element.name == "not-screensaver-black")
					{
						element.name = "screensaver-black";
					}
				}
			}

			// Replicate incoming extras.
			extras = new List<UiElement>();
			extras.AddRange(nextExtras);
		}

		/// <summary>
		/// Rebuilds every collection and the skin from scratch, so it can run again on UI_RESIZE or
		/// UPDATE_MENU; the selection marked on a new button uses the current selectedMenuItem.
		/// </summary>
		private void Initialise()
        {
            SettingsHelper settingsHelper = SettingsHelper.GetInstance();

            this.menuItemsOrdered = new List<string>();
            this.menuItemPlugins = new Dictionary<string, IScreenPlugin>();
            this.menuItemNormalControls = new Dictionary<string, UiControl>();

			string windowXml = "Menu\\SlideOut.xml";

            skinHelper = new SkinHelper(windowXml);
            int index = 0;

            XmlNode root = settingsHelper.GetSettingsNode("/Settings/MenuLayout");
            // Any mode other than "default" looks for a CustomLayout node whose mode attribute
            // matches and uses it in place of MenuLayout.
            string mode = settingsHelper.GetSetting("/Settings/Version/Mode", "default");
            if (mode != "default")
            {
                // A mode with no CustomLayout keeps the standard MenuLayout.
                XmlNode customRoot = settingsHelper.GetSettingsNode("/Settings/CustomLayout[@mode=\"" + mode + "\"]");
                if (customRoot != null)
                {
                    root = customRoot;
                }
            }

            List<string> menuItems = new List<string>();
            // root is used without a null check, so the MenuLayout node must exist.
            foreach (XmlNode node in root.ChildNodes)
            {
                // The Name test runs first so nodes without attributes are skipped before
                // Attributes is read; enabled must be exactly "true", and DVD entries are always
                // left out.
                if (node.Name == "MenuItem" && node.Attributes.GetNamedItem("enabled") != null && node.Attributes["enabled"].InnerText == "true")
                {
                    string text = node.InnerText;
                    if (text != "DVD")
                    {
                        menuItems.Add(text);
                    }
                }
            }

            // Both inserts need enough items: Insert(3) needs at least two configured items. For
            // example [A, B, C] becomes [A, What's New, B, Scheduler, C].
            if (settingsHelper.GetSetting("/Settings/General/RecordingsView", "classic") == "modern")
            {
                menuItems.Insert(1, "What's New");
                menuItems.Insert(3, "Scheduler");
            }

            foreach (string item in menuItems)
            {
                IScreenPlugin plugin = PluginRegistry.GetInstance().GetScreenPlugin(item);
                Logger.Debug("Loaded menu item: " + item);

                menuItemsOrdered.Add(item);
                menuItemPlugins[item] = plugin;

                Hashtable normalControlParams = new Hashtable();

                // Stays null when an SVG icon is found, so the selected icon then falls back to
                // null too.
                SKBitmap taskImage = null;

                // SVG.
                String taskIconPath = Path.Combine(skinHelper.GetResourceDirectory(), "icons", item.ToLower() + ".svg");
                // Icon lookup order: resource icons/<lowercase name>.svg, then skin
                // icons/<name>.png, then ../icons/<name>/menu/<name>.png.
                if (File.Exists(taskIconPath))
                {
                    normalControlParams["@taskIcon"] = taskIconPath;
                }
                else
                {
                    if (taskImage == null)
                    {
                        taskImage = skinHelper.LoadImage("icons" + Path.DirectorySeparatorChar + item + ".png");

                        if (taskImage == null)
                        {
                            taskImage = skinHelper.LoadImage(
                                ".." + Path.DirectorySeparatorChar + "icons" + Path.DirectorySeparatorChar +
                                item + Path.DirectorySeparatorChar + "menu" + Path.DirectorySeparatorChar + item + ".png");
                        }

                        if (taskImage != null)
                        {
                            normalControlParams["@taskIcon"] = taskImage;
                        }
                    }
                }

                // With no -selected image the normal bitmap (possibly null) is used for the
                // selected state too.
                SKBitmap taskIconSelected = skinHelper.LoadImage("icons" + Path.DirectorySeparatorChar + item + "-selected.png");

                if (taskIconSelected != null)
                {
                    normalControlParams["@taskIconSelected"] = taskIconSelected;
                }
                else
                {
                    normalControlParams["@taskIconSelected"] = taskImage;
                }

                // Every button is built from the same MenuButtonNormal/MenuButtonSelected
                // elements; only the label and icons differ.
                menuItemNormalControls[item] = new UiButton("MenuButtonNormal", "MenuButtonSelected", item, normalControlParams, skinHelper);

                if (index == this.selectedMenuItem)
                {
                    menuItemNormalControls[item].Selected = true;
                }

                index++;

                this.menuItemPlugins[item] = plugin;
                // Overwritten on each pass, so it ends holding the last button's location.
                this.buttonOrigin = menuItemNormalControls[item].Location.Location;
            }

			if (skinHelper.ElementIsDefined("CutAway"))
			{
				cutawayBackUiElement = new UiElement("CutAway", 
					skinHelper.GetRelativeElementRectangle("CutAway"), 
					skinHelper.RenderElement(null, "CutAway", new Hashtable()));
				cutawayBackUiElement.alpha = skinHelper.GetElementAlpha("CutAway");
			}

			if (skinHelper.ElementIsDefined("CutAwayPreTask"))
			{
				cutaway2BackUiElement = new UiElement("CutAwayPreTask",
					skinHelper.GetRelativeElementRectangle("CutAwayPreTask"),
					skinHelper.RenderElement(null, "CutAwayPreTask", new Hashtable()));
				cutaway2BackUiElement.alpha = skinHelper.GetElementAlpha("CutAwayPreTask");
			}

			buttonBackgroundUiElement = new UiElement("ButtonBackground",
                    skinHelper.GetRelativeElementRectangle("ButtonBackground"),
                    skinHelper.RenderElement(null, "ButtonBackground", new Hashtable())
                    );

            // When TaskImage exists its alpha replaces the alpha just read for both cutaway
            // elements.
            if (skinHelper.ElementIsDefined("TaskImage"))
            {
                taskImageElement = new UiStatic("TaskImage", new Hashtable(), skinHelper);
				if (cutawayBackUiElement != null)
				{
					cutawayBackUiElement.alpha = skinHelper.GetElementAlpha("TaskImage");
				}
				if (cutaway2BackUiElement != null)
				{
					cutaway2BackUiElement.alpha = skinHelper.GetElementAlpha("TaskImage");
				}
			}
            
            XmlNode normalNode = skinHelper.GetElementNode("MenuButtonNormal");
            if (normalNode != null)
            {
                if (normalNode.Attributes.GetNamedItem("buttonOffset") != null)
                {
                    // buttonOffset is parsed with the invariant culture, while visibleButtons
                    // below uses the current culture.
                    buttonOffset = float.Parse(normalNode.Attributes["buttonOffset"].InnerText, NumberFormatInfo.InvariantInfo);
                }

                if (normalNode.Attributes.GetNamedItem("visibleButtons") != null)
                {
                    visibleItems = int.Parse(normalNode.Attributes["visibleButtons"].InnerText);
                }
            }

            // With no enabled items this drops to 0, yet GetRenderList still reads
            // menuItemsOrdered[0], so at least one item is needed.
            if (visibleItems > menuItemPlugins.Count)
            {
                visibleItems = menuItemPlugins.Count;
            }

            // hard restriction on menu items to keep it small and compact
            if (visibleItems > 14)
            {
                visibleItems = 14;
            }

            this.initialised = true;
        }


        /// <summary>
        /// Builds the menu once; later calls do nothing until Notify clears initialised.
        /// </summary>
        public void Activate()
        {
            if (!this.initialised)
            {
                Initialise();
            }
        }

        public void Deactivate()
        {
        }

        /// <summary>
        /// Returns true once per input change, then false until another handled key sets the flag.
        /// </summary>
        public bool NeedsRendering()
        {
            if ((this.forceRenderer))
            {
                this.forceRenderer = false;
                return true;
            }
            else
            {
                return false;
            }
        }



        /// <summary>
        /// Order in the list: pre-task cutaway, task image, cutaway, button background, the visible
        /// buttons, then the extras when no inset is shown.
        /// </summary>
        public List<UiElement> GetRenderList()
		{
			List<UiElement> renderList = new List<UiElement>();

			if (cutaway2BackUiElement != null)
			{
				renderList.Add(cutaway2BackUiElement);
			}

			// The task image follows the pending selection, so it reflects a key press in the same
			// frame that commits it.
			string selectedMenuItemName = menuItemsOrdered[nextSelectedMenuItem];
            int index;
			if (taskImageElement != null)
            {
                Hashtable taskImageParams = new Hashtable();
                // The picture path is the skin directory plus TaskImages/<item>.png, and this
                // object is passed as the image callback.
                taskImageParams["@taskFilename"] = SettingsHelper.GetInstance().GetSkinDirectory() + "TaskImages" + Path.DirectorySeparatorChar + selectedMenuItemName + ".png";
                taskImageParams["@taskImage"] = this;

                taskImageElement.Args = taskImageParams;
                renderList.AddRange(taskImageElement.GetRenderList());
            }

			// Render "cutaway" fully-transparent black-box.
			if (cutawayBackUiElement != null)
			{
				renderList.Add(cutawayBackUiElement);
			}

			// ButtonBackground element block.
			renderList.Add(buttonBackgroundUiElement);

            // What menu's should we be showing.
            visibleMenuItems = new List<string>();
            // Commits the selection chosen by the last input handler.
            selectedMenuItem = nextSelectedMenuItem;
            index = this.visibleStartIndex;
            // Walks visibleItems names from visibleStartIndex with wrap-around. For example 10
            // items, 4 visible and start 8 give items 8, 9, 0, 1 in rows 0 to 3.
            for (int i = 0; i < visibleItems; i++)
            {
                string item = menuItemsOrdered[index];
                visibleMenuItems.Add(item);

                UiControl nextButton = (UiControl)menuItemNormalControls[item];
                if (index == selectedMenuItem)
                {
                    nextButton.Selected = true;
                }
                else
                {
                    nextButton.Selected = false;
                }
			
                // Only Y changes: with offset 8 the rows sit 0, 8, 16 and 24 below buttonOrigin.
                nextButton.Location = new RectangleF(
                    nextButton.Location.X,
                    buttonOrigin.Y + (i * buttonOffset),
                    nextButton.Location.Width, 
                    nextButton.Location.Height
                    );

                renderList.AddRange(nextButton.GetRenderList());
                
                index++;
                // Wrapping here lets a window that starts near the end continue from the first
                // item.
                if (index >= menuItemsOrdered.Count)
                {
                    index = 0;
                }
            }

			// extras are used to darken the background.
			if (
				!PluginHelperFactory.GetPluginHelper().IsInsetVisible() &&
				extras != null && extras.Count > 0)
			{
				// Rename the black element so it doesn't conflict with the
				// same-named element, 'screensaver-black'.
				foreach (UiElement element in extras)
				{
					// Renamed so the menu's copy no longer uses the screensaver-black name;
					// SetExtras restores it.
					if (element.name == "screensaver-black")
					{
						element.name = "not-screensaver-black";
					}
					// A new overrides object each frame, computed from element.rect, so the 30
					// offset never accumulates.
					ElementOverrides overrides = new ElementOverrides();
					element.overrides = overrides;
					overrides.relativeRect =
						new RectangleF(
							element.rect.Left + 30,
							element.rect.Top,
							element.rect.Width,
							element.rect.Height);
					overrides.alpha = slideOutTransparency;

					// The alpha is set to the setting for every extra; only elements already below
					// 255 also get a negative setting clamped to 0.
					if (element.alpha < 255)
					{
						overrides.alpha = slideOutTransparency;
						if (overrides.alpha < 0)
						{
							overrides.alpha = 0;
						}
					}
				}

				renderList.AddRange(extras);
			}

			return renderList;
		}

		/// <summary>
		/// Returns true only when a visible button was hit; a click elsewhere right of X=30 still
		/// navigates but returns false.
		/// </summary>
		public bool OnClick(PointF location)
        {
            bool foundControl = false;

            int index = 0;
            // index counts every item, so it is stored as an index into the full ordered
            // list. This holds wherever the window starts and whether or not it wraps.
            foreach (string item in this.menuItemsOrdered)
            {
                if (visibleMenuItems.Contains(item))
                {
                    UiControl control = (UiControl)this.menuItemNormalControls[item];
                    if (control.OnClick(location))
                    {
                        HandleMenuItem(item);

                        // pop back selector to clicked button
                        foundControl = true;

                        // Counted over the full ordered list, so it is a valid selection index
                        // even when the window wraps.
                        nextSelectedMenuItem = index;
                        break;
                    }
                }
                index++;
            }


			// The area past the menu items is clear.
			if (!foundControl &&
				location.X >
				30) // Width of left menu.
			{
				// Reopens the remembered screen, or with none yet acts as Return on the committed
				// selection.
				if (lastActivatedScreen != null)
				{
					PluginHelperFactory.GetPluginHelper().ActivateScreen(lastActivatedScreen);
				}
				else
				{
					// Go to the selected menu item.
					OnKeyDown(new KeyEventArgs(Keys.Return));
				}
			}

            return foundControl;
        }

        public bool OnDblClick(PointF location)
        {
            return false;
        }

        /// <summary>
        /// Exit, Live TV and DVD are handled by name before the plugin lookup; any other name must
        /// be a key of menuItemPlugins.
        /// </summary>
        public void HandleMenuItem(string menuItem)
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
				// A null plugin, from an item the registry could not resolve, is ignored and
				// lastActivatedScreen stays unchanged.
				IScreenPlugin item = menuItemPlugins[menuItem];
				if (item != null)
				{
					PluginHelperFactory.GetPluginHelper().ActivateScreen(item);
                    lastActivatedScreen = item;
				}
			}
        }

        /// <summary>
        /// Returns true and sets forceRenderer for handled keys; any key with Control held, and
        /// unknown keys, return false.
        /// </summary>
        public bool OnKeyDown(KeyEventArgs e)
        {
            bool render = true;

            if (e.Control)
            {
                render = false;
            }
            else
            {
                switch (e.KeyCode)
                {
                    case Keys.Return:
                        // Uses selectedMenuItem, the selection already drawn, rather than a
                        // pending one.
                        string item = menuItemsOrdered[this.selectedMenuItem];
                        HandleMenuItem(item);
                        break;
                    case Keys.Prior:
                    case Keys.Subtract:
                        // Jumps one page back and moves the window with it, adding the count once
                        // to wrap. For example 10 items, 4 visible, selected 2 and start 0 give
                        // selection 8 and start 6, so row 2 stays selected.
                        nextSelectedMenuItem = selectedMenuItem - visibleItems;
                        if (nextSelectedMenuItem < 0)
                        {
                            nextSelectedMenuItem += menuItemsOrdered.Count;
                        }
                        visibleStartIndex -= visibleItems;
                        if (visibleStartIndex < 0)
                        {
                            visibleStartIndex += menuItemsOrdered.Count;
                        }
                        break;
				case Keys.Next:
				case Keys.Add:
					// Mirror of page up: one page forward with one subtraction to wrap, which
					// suffices because visibleItems never exceeds the item count.
					nextSelectedMenuItem = this.selectedMenuItem + visibleItems;
                        if (nextSelectedMenuItem >= this.menuItemsOrdered.Count)
                        {
                            nextSelectedMenuItem -= this.menuItemsOrdered.Count;
                        }
                        visibleStartIndex += visibleItems;
                        if (visibleStartIndex >= this.menuItemsOrdered.Count)
                        {
                            visibleStartIndex -= menuItemsOrdered.Count;
                        }
                        break;
				case Keys.Right:
					// Re-activate the last activated screen.
					if (this.extras != null && lastActivatedScreen != null)
					{
						PluginHelperFactory.GetPluginHelper().ActivateScreen(lastActivatedScreen);
					}
					else
					{
						// No screen was activated yet -- activate it like we do with the ENTER key.
						OnKeyDown(new KeyEventArgs(Keys.Return));
					}
					break;
				case Keys.Down:
                        // When every item fits on screen, moving down from the last item goes to 0
                        // without moving the window.
                        if (this.visibleItems >= this.menuItemsOrdered.Count && this.selectedMenuItem == this.menuItemsOrdered.Count - 1)
                        {
                            // go wrap around to start
                            this.nextSelectedMenuItem = 0;
                        }
                        else
                        {
                            this.nextSelectedMenuItem = this.selectedMenuItem;
                            this.nextSelectedMenuItem++;
                            if (nextSelectedMenuItem >= this.menuItemsOrdered.Count)
                            {
                                this.nextSelectedMenuItem = 0;
                            }
                            
                            // Checks window rows 1 to visibleItems-1; row 0 can never hold the
                            // next item when moving down, except in the wrap case already handled.
                            bool selectedIsVisible = false;
                            
                            int index = this.visibleStartIndex;
                            // For example 10 items, 4 visible, start 0 and selected 3: rows 1 to 3
                            // hold 1, 2 and 3, item 4 is not found, and the window scrolls by one
                            // to start 1.
                            for (int i = 0; i < visibleItems - 1; i++)
                            {
                                index++;
                                if (index >= this.menuItemsOrdered.Count)
                                {
                                    index = 0;
                                }

                                if (nextSelectedMenuItem == index)
                                {
                                    selectedIsVisible = true;
                                    break;
                                }
                            }

                            // Scrolling by a single row is enough because the new selection is
                            // only one past the window.
                            if (!selectedIsVisible)
                            {
                                this.visibleStartIndex++;
                                if (visibleStartIndex >= this.menuItemsOrdered.Count)
                                {
                                    this.visibleStartIndex = 0;
                                }
                            }
                        }

						break;
                    case Keys.Up:
                        // Moving up from 0 wraps to the last item.
                        this.nextSelectedMenuItem = this.selectedMenuItem;
                        this.nextSelectedMenuItem--;
                        if (this.nextSelectedMenuItem < 0)
                        {
                            this.nextSelectedMenuItem = this.menuItemsOrdered.Count - 1;
                        }

                        bool reachedBeyond = false;

                        int index2 = this.visibleStartIndex;
                        // Scans the whole window; reachedBeyond here means the new selection is
                        // inside it. For example 10 items, 4 visible, start 0 and selected 0 give
                        // selection 9 outside rows 0 to 3, so start becomes 9 and the window shows
                        // 9, 0, 1, 2.
                        for (int i = 0; i < visibleItems; i++)
                        {
                            if (index2 >= this.menuItemsOrdered.Count)
                            {
                                index2 = 0;
                            }

                            if (nextSelectedMenuItem == index2)
                            {
                                reachedBeyond = true;
                                break;
                            }
                            index2++;
                        }


                        // Stepping start back one row puts the new selection in the top row.
                        if (!reachedBeyond)
                        {
                            this.visibleStartIndex--;
                            if (visibleStartIndex < 0)
                            {
                                this.visibleStartIndex = menuItemsOrdered.Count - 1;
                            }
                        }
                        break;
                    // Unhandled keys leave the state alone and do not request a redraw.
                    default:
                        {
                            render = false;
                        }
                        break;
                }
            }

            // Navigation takes effect only when GetRenderList next runs, so this flag makes the
            // host ask for it.
            if (render)
            {
                forceRenderer = true;
            }
            return render;
        }

        /// <summary>
        /// Positive delta acts as Up, negative as Down, and zero does nothing.
        /// </summary>
        public void OnMouseWheel(MouseEventArgs e)
        {
            if (e.Delta > 0)
            {
                OnKeyDown(new KeyEventArgs(Keys.Up));
            }
            else if (e.Delta < 0)
            {
                OnKeyDown(new KeyEventArgs(Keys.Down));
            }
        }

        public bool OnMouseMove(PointF location)
        {
            return false;
        }

        public void SetPluginCallback(IPluginCallback callback)
        {
        }

        /// <summary>
        /// Disposes each non-null screen plugin and empties the map; the ordered names and buttons
        /// are kept.
        /// </summary>
        public void Dispose()
        {
            foreach (string key in this.menuItemPlugins.Keys)
            {
                if (this.menuItemPlugins[key] != null)
                {
                    this.menuItemPlugins[key].Dispose();
                }
            }
            this.menuItemPlugins.Clear();
        }

        /// <summary>
        /// UI_RESIZE rebuilds through Activate; UPDATE_MENU resets visibleItems first so a longer
        /// list can show more rows.
        /// </summary>
        public void Notify(string eventName, object eventArg)
        {
            if (eventName.Equals("UI_RESIZE"))
            {
                this.initialised = false;
                this.Activate();
            }

            if (eventName.Equals("UPDATE_MENU"))
            {
                this.visibleItems = 20;
                this.Initialise();
            }

            // Runs for every event: after a rebuild with fewer items, any out-of-range selection
            // resets both indices to 0, and a start index past the end resets to 0.
            if (this.nextSelectedMenuItem >= this.menuItemsOrdered.Count || this.selectedMenuItem >= this.menuItemsOrdered.Count)
            {
                this.selectedMenuItem = 0;
                this.nextSelectedMenuItem = 0;
            }
            if (this.visibleStartIndex >= this.menuItemsOrdered.Count)
            {
                this.visibleStartIndex = 0;
            }
        }

        public SKBitmap GetImage(Hashtable parameters, string name, int width, int height)
        {
            return null;
        }
    }
}
