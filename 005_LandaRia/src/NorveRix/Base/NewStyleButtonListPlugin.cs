/*
 * A base screen plugin that pairs a skinned list with a button strip and decides which of the two
 * receives input. The strip counts as shown while its VisibleUntil time lies in the future.
 * Opening it sets that time 35 seconds ahead, dims the list to alpha 30 and deselects the list.
 * Closing it resets the time to DateTime.MinValue, restores alpha 255 and reselects the list. Both
 * controls are built lazily on the first Activate. Subclasses change the skin, buttons, list
 * content and commands through the protected virtual hooks. Strip presses return through
 * ButtonStripCallback, and the list opens the strip through ExitLeft or ExitUp.
 */
using NorveRix;
using NorveRix.Controls;
using SkiaSharp;
using SkiaSharp.HarfBuzz;
using Svg.Skia;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace NorveRix.Base
{
    public class NewStyleButtonListPlugin : IScreenPlugin, UiButtonStrip.IUiButtonStripCallback, UiList.IUiListCallback
    {
        /// <summary>
        /// Created in Initialise before either control, because both constructors take it; released
        /// last in Dispose.
        /// </summary>
        protected SkinHelper skinHelper;
        protected UiList uiList;
        protected UiButtonStrip uiButtonStrip;
        /// <summary>
        /// Guards Initialise so that later Activate calls keep the existing controls and list
        /// contents.
        /// </summary>
        protected bool initialised = false;
        /// <summary>
        /// Screen that Escape activates when the strip is not shown; it is passed to ActivateScreen
        /// exactly as it stands.
        /// </summary>
        protected IScreenPlugin returnPlugin;

        public NewStyleButtonListPlugin()
        {
        }

        protected virtual void PopulateList()
        {
        }
        protected virtual SkinHelper GetSkinHelper()
        {
            // Default skin path; subclasses override this to load their own skin.
            return new SkinHelper("Demo2\\skin.xml");
        }
        protected virtual String[] GetButtonList()
        {
            return (new String[] { "Back" });
        }

        public virtual UiList.ViewMode GetListDefaultViewMode()
        {
            return UiList.ViewMode.LIST;
        }
        /// <summary>
        /// The order matters: the skin comes first, both controls take it, and PopulateList runs
        /// last so that uiList exists when it is filled. The strip starts hidden and the list
        /// starts focused.
        /// </summary>
        protected virtual void Initialise()
        {
            this.initialised = true;
            skinHelper = GetSkinHelper();
            uiButtonStrip = new UiButtonStrip("ButtonList", GetButtonList(), this, new Hashtable(), skinHelper);
            uiButtonStrip.Visible = false;
            uiList = new UiList(this, "View", "Item", new Hashtable(), skinHelper, GetListDefaultViewMode());
            uiList.Selected = true;
            PopulateList();
        }

        /// <summary>
        /// Returns true for the commands it knows, so an override can call the base and then add
        /// its own cases when this returns false.
        /// </summary>
        protected virtual bool HandleCommand(string command)
        {
            bool handled = true;
            switch (command)
            {
                case "Main Menu":
                case "Back":
                    uiButtonStrip.Selected = false;
                    uiList.Alpha = 255;
                    uiList.Selected = true;
                    // Resetting the time before the synthetic Escape makes OnKeyDown take its
                    // else-branch, so "Back" and "Main Menu" leave the screen for returnPlugin
                    // instead of only closing the strip.
                    uiButtonStrip.VisibleUntil = DateTime.MinValue;
                    this.OnKeyDown(new KeyEventArgs(Keys.Escape));
                    break;
                case "Exit":
                    uiButtonStrip.Selected = false;
                    uiList.Selected = true;
                    uiList.Alpha = 255;
                    uiButtonStrip.VisibleUntil = DateTime.MinValue;
                    break;
                default:
                    handled = false;
                    break;
            }
            return handled;
        }

        public virtual string GetName()
        {
            return "Plugin Name";
        }

        public virtual string GetDescription()
        {
            return "Plugin Description";
        }

        public virtual void Activate()
        {
            if (!initialised)
            {
                this.Initialise();
            }

            // Forces a redraw whenever the screen is shown again, including after the first
            // initialisation.
            needsRendering = true;
        }

        public virtual void Deactivate()
        {
        }

        protected bool needsRendering = true;
        /// <summary>
        /// The flag is replaced by the list's answer alone, so a change that only affects the strip
        /// does not request a frame here.
        /// </summary>
        public virtual bool NeedsRendering()
        {
            needsRendering = uiList.NeedsRendering();
            return needsRendering;
        }

        /// <summary>
        /// Clears the redraw flag and returns the list's elements followed by the strip's elements.
        /// </summary>
        public virtual List<UiElement> GetRenderList()
        {
            needsRendering = false;
            List<UiElement> elementList = new List<UiElement>();
            elementList.AddRange(uiList.GetRenderList());
            elementList.AddRange(uiButtonStrip.GetRenderList());
            return elementList;
        }

        /// <summary>
        /// A click outside the strip while it is shown clears its time but leaves the list dimmed
        /// and unselected. The click is then routed to the strip if it hits the strip's exact
        /// bounds, and to the list otherwise. The method returns false in every case.
        /// </summary>
        public virtual bool OnClick(PointF location)
        {
            if (uiButtonStrip.VisibleUntil > DateTime.Now)
            {
                RectangleF bounds = uiButtonStrip.Location;
                // Inflate grows each side by 5 horizontally and 3 vertically, so a 100×20 strip
                // gets a 110×26 hit area centred on it.
                bounds.Inflate(5, 3);
                if (!bounds.Contains(location))
                {
                    uiButtonStrip.VisibleUntil = DateTime.MinValue;
                }
            }
            if (uiButtonStrip.Location.Contains(location))
            {
                uiButtonStrip.OnClick(location);
            }
            else
            {
                if (uiList.OnClick(location))
                {
                    uiList.Selected = true;
                }
            }
            return false;
        }

        /// <summary>
        /// Double clicks go only to the list; the strip never sees them.
        /// </summary>
        public virtual bool OnDblClick(PointF location)
        {
            if (uiList.OnDblClick(location))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Escape and Home are handled here. Every other key goes to the strip while it is shown
        /// and to the list otherwise, and the method returns whatever that control reports.
        /// </summary>
        public virtual bool OnKeyDown(KeyEventArgs e)
        {
            bool handled = true;
            switch (e.KeyCode)
            {
                case Keys.Escape:
                    if (uiButtonStrip.VisibleUntil > DateTime.Now)
                    {
                        uiButtonStrip.Selected = false;
                        uiButtonStrip.VisibleUntil = DateTime.MinValue;
                        uiList.Alpha = 255;
                        uiList.Selected = true;
                    }
                    else
                    {
                        // Escape with the strip closed leaves this screen.
                        PluginHelperFactory.GetPluginHelper().ActivateScreen(returnPlugin);
                    }
                    break;
                case Keys.Home:
                    // Home opens the strip in the same way as ExitLeft and ExitUp.
                    uiButtonStrip.VisibleUntil = DateTime.Now.AddSeconds(35);
                    uiList.Alpha = 30;
                    uiList.Selected = false;
                    break;
                default:
                    handled = false;
                    break;
            }
            if (!handled)
            {
                if (uiButtonStrip.VisibleUntil > DateTime.Now)
                {
                    handled = uiButtonStrip.OnKeyDown(e);
                }
                else
                {
                    handled = uiList.OnKeyDown(e);
                }
            }
            return handled;
        }

        /// <summary>
        /// Wheel notches become arrow keys sent through OnKeyDown, so they reach the strip when it
        /// is shown. A delta of zero does nothing. A selected list in COVERS view scrolls sideways
        /// (positive delta to Left); every other case scrolls vertically (positive delta to Up).
        /// </summary>
        public virtual void OnMouseWheel(MouseEventArgs e)
        {
            if (uiList.Selected && uiList.GetViewMode() == UiList.ViewMode.COVERS)
            {
                if (e.Delta > 0)
                {
                    OnKeyDown(new KeyEventArgs(Keys.Left));
                }
                else if (e.Delta < 0)
                {
                    OnKeyDown(new KeyEventArgs(Keys.Right));
                }
            }
            else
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
        }

        /// <summary>
        /// Hovering opens or closes the strip, using the same inflated bounds as OnClick. The
        /// method returns true only when it changes that state.
        /// </summary>
        public virtual bool OnMouseMove(PointF location)
        {
            if (uiButtonStrip.VisibleUntil > DateTime.Now)
            {
                RectangleF bounds = uiButtonStrip.Location;
                bounds.Inflate(5, 3);
                if (!bounds.Contains(location))
                {
                    uiButtonStrip.VisibleUntil = DateTime.MinValue;
                    uiButtonStrip.Selected = false;
                    uiList.Alpha = 255;
                    uiList.Selected = true;
                    return true;
                }
            }
            else
            {
                // Moving into the hidden strip's padded area opens it for 35 seconds.
                RectangleF bounds = uiButtonStrip.Location;
                bounds.Inflate(5, 3);
                if (bounds.Contains(location))
                {
                    uiButtonStrip.VisibleUntil = DateTime.Now.AddSeconds(35);
                    uiList.Alpha = 30;
                    uiList.Selected = false;
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// The callback is ignored.
        /// </summary>
        public void SetPluginCallback(IPluginCallback callback)
        {
        }

        /// <summary>
        /// The null checks make repeated calls harmless. Afterwards the fields are null, so input
        /// or render calls made later would dereference null.
        /// </summary>
        public virtual void Dispose()
        {
            if (uiList != null)
            {
                this.uiList.Dispose();
                this.uiList = null;
            }
            if (uiButtonStrip != null)
            {
                this.uiButtonStrip.Dispose();
                this.uiButtonStrip = null;
            }
            if (skinHelper != null)
            {
               this.skinHelper.Dispose();
                this.skinHelper = null;
            }
        }

        /// <summary>
        /// Forwards the pressed button's text to HandleCommand; whether it was handled is
        /// discarded.
        /// </summary>
        public virtual void ButtonStripCallback(String button)
        {
            HandleCommand(button);
        }

        /// <summary>
        /// Empty hook: subclasses act here when the list activates an item.
        /// </summary>
        public virtual void ActivateItem(UiList.ListObject selectedObject)
        {
        }

        public virtual void SelectedItem(UiList.ListObject selectedObject)
        {
        }

        /// <summary>
        /// Called by the list when Left is pressed; opens the strip exactly as Home does.
        /// </summary>
        public virtual void ExitLeft()
        {
            uiButtonStrip.VisibleUntil = DateTime.Now.AddSeconds(35);
            uiList.Alpha = 30;
            uiList.Selected = false;
        }

        /// <summary>
        /// Right from the list is ignored.
        /// </summary>
        public virtual void ExitRight()
        {
        }

        /// <summary>
        /// Called by the list when Up is pressed on its first item; opens the strip.
        /// </summary>
        public virtual void ExitUp()
        {
            uiButtonStrip.VisibleUntil = DateTime.Now.AddSeconds(35);
            uiList.Alpha = 30;
            uiList.Selected = false;
        }

        public virtual void ExitDown()
        {
        }
    }
}
