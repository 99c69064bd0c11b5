/*
 * Builds a scrolling vertical main menu, with one skinned button for each enabled MenuItem entry
 * in the settings, kept in settings order. Activate calls Initialise once to load the skin and
 * fill the item collections, so it has to run before rendering or input. Key and wheel input
 * change only nextSelectedMenuItem and visibleStartIndex. GetRenderList then copies the pending
 * choice into selectedMenuItem, places the visible buttons and records firstDrawnItem, which
 * OnClick uses to map a click back to an item. The picture for the selected item is loaded through
 * GetImage and cached by file path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Diagnostics;
using System.Globalization;

using NorveRix;
using NorveRix.Controls;
using NorveRix.SkinHelper;

namespace LandaRia.Menu
{
    public class Vertical : IScreenPlugin, IEventNotification, IGetImageCallback
    {
        private bool initialised;
        private SkinHelper skinHelper;
        private UiElement buttonBackgroundUiElement;
        private UiElement cutawayBackUiElement;
        private List<string> menuItemsOrdered;
        private Dictionary<String, IScreenPlugin> menuItemPlugins;
        private Dictionary<String, UiControl> menuItemNormalControls;
        /// <summary>
        /// Keyed by full file path; a null value records a file that was missing or failed to load,
        /// so each path is probed only once.
        /// </summary>
        private Dictionary<String, Image> taskImageCache = new Dictionary<String, Image>();
        /// <summary>
        /// Vertical distance between consecutive visible buttons; the skin can override it in
        /// Initialise.
        /// </summary>
        private float buttonOffset = 8f;
        /// <summary>
        /// Number of button slots drawn per frame; with fewer items than slots the loops wrap, so
        /// the same item fills more than one slot.
        /// </summary>
        private int visibleItems = 6;
        /// <summary>
        /// Index of the top item when not centered; only the arrow-key handlers move it, and it
        /// wraps at both ends of the list.
        /// </summary>
        private int visibleStartIndex = 0;
        /// <summary>
        /// Committed selection, which Return acts on; it is updated only when GetRenderList copies
        /// nextSelectedMenuItem into it.
        /// </summary>
        private int selectedMenuItem = 0;
        /// <summary>
        /// Index of the item drawn in the first slot during the last render, so that OnClick walks
        /// the items in the same order.
        /// </summary>
        private int firstDrawnItem = 0;
        /// <summary>
        /// Pending selection set by the key handlers; it stays pending until the next
        /// GetRenderList.
        /// </summary>
        private int nextSelectedMenuItem = 0;
        /// <summary>
        /// When true, the drawn window is placed around the selection instead of starting at
        /// visibleStartIndex.
        /// </summary>
        private bool centered = false;
        private PointF buttonOrigin;
        private UiStatic taskImageElement;
        /// <summary>
        /// NeedsRendering asks for a redraw only while this and animating are both true.
        /// </summary>
        private bool animationEnabled = false;
        private bool animating = false;
        private int animationDurationMS = 200;
        private DateTime animationStartTime = DateTime.Now;
        private enum AnimationDirection
        {
            LEFT,
            NONE,
            RIGHT
        }
        private AnimationDirection animationDirection = AnimationDirection.NONE;

        public Vertical()
        {
            // Only empty collections are made here; the skin and the items are loaded later in
            // Initialise.
            this.menuItemsOrdered = new List<string>();
            this.menuItemPlugins = new Dictionary<string, IScreenPlugin>();
            this.menuItemNormalControls = new Dictionary<string, UiControl>();
            // Registers with the event bus so that Notify is called for broadcast events.
            EventBus.GetInstance().AddListener(this);
        }

        private void Initialise()
        {
            this.skinHelper = new SkinHelper("Menu\\Menu.xml");
            int index = 0;
            XmlNode menuNode = SettingsHelper.GetInstance().GetSettingsNode("/Settings/MenuLayout");
            // Only MenuItem children whose enabled attribute is exactly "true" are used; their
            // order in the XML becomes the menu order.
            foreach (XmlNode menuItemNode in menuNode.ChildNodes)
            {
                if (menuItemNode.Name == "MenuItem" && menuItemNode.Attributes.GetNamedItem("enabled") != null && menuItemNode.Attributes["enabled"].InnerText == "true")
                {
                    // Handle regular menu item
                    string name = menuItemNode.InnerText;
                    IScreenPlugin plugin = PluginRegistry.GetInstance().GetScreenPlugin(menuItemNode.InnerText);
                    Logger.Debug("Loaded menu item: " + menuItemNode.InnerText);

                    this.menuItemsOrdered.Add(name);
                    this.menuItemPlugins[name] = plugin;
                    Hashtable parameters = new Hashtable();
                    // The item name is both the dictionary key and the button label, so two
                    // entries with the same name share one control, and the second replaces the
                    // first.
                    this.menuItemNormalControls[name] = new UiButton("MenuButtonNormal", "MenuButtonSelected", name, parameters, this.skinHelper);
                    // index counts enabled items only, so the first enabled item (index 0, the
                    // default selection) starts highlighted.
                    if (index == this.selectedMenuItem)
                    {
                        this.menuItemNormalControls[name].Selected = true;
                    }
                    index++;
                    this.menuItemPlugins[name] = plugin;
                    // Overwritten on each pass, so this ends as the location of the last enabled
                    // item's button; rendering uses only its Y as the top slot.
                    this.buttonOrigin = menuItemNormalControls[name].Location.Location;
                }
            }
            // Both background elements are rendered once here and reused in every frame.
            this.cutawayBackUiElement = new UiElement("CutAway", this.skinHelper.GetRelativeElementRectangle("CutAway"), this.skinHelper.RenderElement(null, "CutAway", new Hashtable()));
            this.cutawayBackUiElement.alpha = this.skinHelper.GetElementAlpha("CutAway");
            this.buttonBackgroundUiElement = new UiElement("ButtonBackground", this.skinHelper.GetRelativeElementRectangle("ButtonBackground"), this.skinHelper.RenderElement(null, "ButtonBackground", new Hashtable()));
            this.taskImageElement = new UiStatic("TaskImage", new Hashtable(), this.skinHelper);
            XmlNode buttonNode = this.skinHelper.GetElementNode("MenuButtonNormal");
            if (buttonNode != null)
            {
                // Parsed with the invariant culture, so a value such as "8.5" reads the same in
                // every locale.
                if (buttonNode.Attributes.GetNamedItem("buttonOffset") != null)
                {
                    this.buttonOffset = float.Parse(buttonNode.Attributes["buttonOffset"].InnerText, NumberFormatInfo.InvariantInfo);
                }
                if (buttonNode.Attributes.GetNamedItem("visibleButtons") != null)
                {
                    // Unlike buttonOffset, this is parsed with the current culture.
                    this.visibleItems = int.Parse(buttonNode.Attributes["visibleButtons"].InnerText);
                }
            }

            // Set last so that Activate runs Initialise only once.
            this.initialised = true;
        }

        public void Activate()
        {
            if (!this.initialised)
            {
                this.Initialise();
            }
        }

        public String GetName()
        {
            return "Vertical";
        }

        public String GetDescription()
        {
            return "Main Menu";
        }

        public void Deactivate()
        {
        }

        public bool NeedsRendering()
        {
            if (this.animationEnabled)
            {
                if (this.animating)
                {
                    return true;
                }
            }
            return false;
        }

        public List<UiElement> GetRenderList()
        {
            List<UiElement> elementList = new List<UiElement>();

            // Add the renderlist for the poster image
            String name = this.menuItemsOrdered[this.nextSelectedMenuItem];
            Hashtable parameters = new Hashtable();
            // Builds the skin directory plus TaskImages\ plus the item name plus .png; for an item
            // named Music that is <skinDir>TaskImages\Music.png.
            parameters["@taskFilename"] = SettingsHelper.GetInstance().GetSkinDirectory() + "TaskImages\\" + name + ".png";
            // Passes this object, which implements GetImage, along with the file name.
            parameters["@taskImage"] = this;
            this.taskImageElement.Args = parameters;
            // The task image goes into the list first, then the two backgrounds, then the buttons.
            elementList.AddRange(this.taskImageElement.GetRenderList());

            // Add the background
            elementList.Add(this.cutawayBackUiElement);
            elementList.Add(this.buttonBackgroundUiElement);

            // Add renderlists for all the menu items
            if (this.centered)
            {
                this.selectedMenuItem = this.nextSelectedMenuItem;
                int firstItem = this.selectedMenuItem;
                // Steps back visibleItems/2 places with wraparound; for example, with 5 items,
                // selection 1 and 6 slots it goes 0, 4, 3, so the slots show 3, 4, 0, 1, 2, 3.
                for (int onItem = 0; onItem < this.visibleItems / 2; onItem++)
                {
                    firstItem--;
                    if (firstItem < 0)
                    {
                        firstItem = this.menuItemsOrdered.Count - 1;
                    }
                }
                this.firstDrawnItem = firstItem;
                int item = firstItem;
                for (int onItem = 0; onItem < this.visibleItems; onItem++)
                {
                    String currentItem = this.menuItemsOrdered[item];
                    UiControl menuControl = this.menuItemNormalControls[currentItem];
                    // Only Y changes: top slot Y plus slot times buttonOffset, so with an offset
                    // of 8 slot 2 sits 16 below the first; X and size stay as the skin set them.
                    menuControl.Location = new RectangleF(menuControl.Location.X, this.buttonOrigin.Y + (onItem)*this.buttonOffset, menuControl.Location.Width, menuControl.Location.Height);
                    elementList.AddRange(menuControl.GetRenderList());
                    item++;
                    if (item >= this.menuItemsOrdered.Count)
                    {
                        item = 0;
                    }
                }
            }
            else
            {
                this.selectedMenuItem = this.nextSelectedMenuItem;
                int firstItem = this.visibleStartIndex;
                this.firstDrawnItem = firstItem;
                int item = firstItem;
                for (int onItem = 0; onItem < this.visibleItems; onItem++)
                {
                    String currentItem = this.menuItemsOrdered[item];
                    UiControl menuControl = this.menuItemNormalControls[currentItem];
                    // Every drawn control has its highlight reset, so only the control of the
                    // committed selection is drawn highlighted.
                    if (item == this.selectedMenuItem)
                    {
                        menuControl.Selected = true;
                    }
                    else
                    {
                        menuControl.Selected = false;
                    }
                    menuControl.Location = new RectangleF(menuControl.Location.X, this.buttonOrigin.Y + (onItem) * this.buttonOffset, menuControl.Location.Width, menuControl.Location.Height);
                    elementList.AddRange(menuControl.GetRenderList());
                    item++;
                    if (item >= this.menuItemsOrdered.Count)
                    {
                        item = 0;
                    }
                }
            }

            return elementList;
        }

        public bool OnClick(PointF location)
        {
            bool processEvent = false;
            // Starts from the item drawn in the first slot of the last render, so hit tests use
            // the positions GetRenderList last assigned.
            int item = this.firstDrawnItem;
            for (int onItem = 0; onItem < this.visibleItems && this.menuItemsOrdered.Count > 0; onItem++)
            {
                string name = this.menuItemsOrdered[item];
                item++;
                if (item >= this.menuItemsOrdered.Count)
                {
                    item = 0;
                }
                UiControl normalControl = this.menuItemNormalControls[name];
                // Stops at the first control that reports a hit.
                if (normalControl.OnClick(location))
                {
                    // Check for specific menu entries
                    if (name == "Exit")
                    {
                        EventBus.GetInstance().Notify("EXIT");
                    }
                    else if (name == "Live TV")
                    {
                        PluginHelperFactory.GetPluginHelper().PlayLiveTV();
                    }
                    else if (name == "DVD")
                    {
                        PluginHelperFactory.GetPluginHelper().PlayDVD();
                    }
                    else
                    {
                        IScreenPlugin screenPlugin = this.menuItemPlugins[name];
                        PluginHelperFactory.GetPluginHelper().ActivateScreen(screenPlugin);
                    }
                    
                    processEvent = true;
                    break;
                }
            }
            
            return processEvent;
        }

        public bool OnDblClick(PointF location)
        {
            return false;
        }

        public bool OnKeyDown(KeyEventArgs e)
        {
            bool processEvent = true;
            // Any key with Control held is reported as not handled.
            if (e.Control)
            {
                processEvent = false;
            }
            else if (e.KeyCode == Keys.Return)
            {
                // Acts on the committed selection, not on a pending move that has not been
                // rendered yet.
                String name = this.menuItemsOrdered[this.selectedMenuItem];

                // Check for specific menu entries
                if (name == "Exit")
                {
                    EventBus.GetInstance().Notify("EXIT");
                }
                else if (name == "Live TV")
                {
                    PluginHelperFactory.GetPluginHelper().PlayLiveTV();
                }
                else if (name == "DVD")
                {
                    PluginHelperFactory.GetPluginHelper().PlayDVD();
                }
                else
                {
                    IScreenPlugin screenPlugin = this.menuItemPlugins[name];
                    if (screenPlugin != null)
                    {
                        PluginHelperFactory.GetPluginHelper().ActivateScreen(screenPlugin);
                    }
                }
            }
            else if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Down)
            {
                // Starts from selectedMenuItem, not from the pending value, so two presses before
                // a render move the selection only one step.
                this.nextSelectedMenuItem = this.selectedMenuItem;
                this.nextSelectedMenuItem++;
                if (this.nextSelectedMenuItem >= this.menuItemsOrdered.Count)
                {
                    this.nextSelectedMenuItem = 0;
                }

                // Check whether we're making this item visible in the set of visible buttons
                bool visible = false;
                int testSelectedStart = this.visibleStartIndex;
                // Checks the slots after the top slot; for example, with 10 items, start 0 and 6
                // slots it tests 1 to 5, finds no 6, and scrolls the window to 1 to 6.
                for (int loop = 0; loop < this.visibleItems - 1; loop++)
                {
                    testSelectedStart++;
                    if (testSelectedStart >= this.menuItemsOrdered.Count)
                    {
                        testSelectedStart = 0;
                    }
                    if (this.nextSelectedMenuItem == testSelectedStart)
                    {
                        visible = true;
                        break;
                    }
                }
                if (!visible)
                {
                    // This item is not visible with this start index, increment the visible start index
                    this.visibleStartIndex++;
                    if (this.visibleStartIndex >= this.menuItemsOrdered.Count)
                    {
                        this.visibleStartIndex = 0;
                    }
                }
            }
            else if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Up)
            {
                // Also starts from the committed selection, so it moves at most one step per
                // render.
                this.nextSelectedMenuItem = this.selectedMenuItem;
                this.nextSelectedMenuItem--;
                if (this.nextSelectedMenuItem < 0)
                {
                    this.nextSelectedMenuItem = this.menuItemsOrdered.Count - 1;
                }

                // Check whether we're making this item visible in the set of visible buttons
                bool visible = false;
                int testSelectedStart = this.visibleStartIndex;
                // Checks every slot, including the top one; for example, with start 3 the slots
                // are 3 to 8, so moving to 2 is not found and the start becomes 2.
                for (int loop = 0; loop < this.visibleItems; loop++)
                {
                    if (testSelectedStart >= this.menuItemsOrdered.Count)
                    {
                        testSelectedStart = 0;
                    }
                    if (this.nextSelectedMenuItem == testSelectedStart)
                    {
                        visible = true;
                        break;
                    }
                    testSelectedStart++;
                }
                if (!visible)
                {
                    // This item is not visible with this start index, decrement the visible start index
                    this.visibleStartIndex--;
                    if (this.visibleStartIndex < 0)
                    {
                        this.visibleStartIndex = this.menuItemsOrdered.Count - 1;
                    }
                }
            }
            else
            {
                processEvent = false;
            }

            return processEvent;
        }

        /// <summary>
        /// Wheel up acts as the Up key and wheel down as the Down key; a zero delta does nothing,
        /// and the handled result is discarded.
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

        public bool OnMouseMove(PointF location)
        {
            // Mouse movement is always reported as handled.
            return true;
        }

        public void SetPluginCallback(IPluginCallback callback)
        {
        }

        public void Dispose()
        {
        }

        public void Notify(String eventName, Object eventArg)
        {
            if (eventName == "RELOAD_SETTINGS")
            {
            }
        }

        public Image GetImage(Hashtable parameters, string name, int width, int height)
        {
            string taskFilename = (String)parameters["@taskFilename"];
            if (!this.taskImageCache.ContainsKey(taskFilename))
            {
                Image image = null;
                if (File.Exists(taskFilename))
                {
                    // A file that exists but cannot be decoded is cached as null, the same as a
                    // missing file.
                    try
                    {
                        image = Image.FromFile(taskFilename);
                    }
                    catch (Exception)
                    {
                    }
                }
                this.taskImageCache[taskFilename] = image;
            }

            return this.taskImageCache[taskFilename];
        }
    }
}
