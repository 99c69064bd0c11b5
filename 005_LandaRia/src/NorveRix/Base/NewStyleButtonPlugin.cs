/*
 * A base screen plugin that draws one button strip and routes strip presses, keys, clicks and
 * mouse movement through overridable methods. Activate runs Initialise on first use, which builds
 * the skin helper and strip from GetSkinHelper and GetButtonList and then calls PopulateList, so
 * subclasses customise by overriding those. The strip's VisibleUntil time is the shared open or
 * closed state: a time 35 seconds ahead opens it, DateTime.MinValue closes it, and each input
 * handler compares it with DateTime.Now. needsRendering is set on activation and cleared when the
 * render list is taken.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.Drawing;

using SkiaSharp;

using NorveRix;

using NorveRix.Controls;

namespace NorveRix.Base
{
    public  class NewStyleButtonPlugin :  IScreenPlugin, UiButtonStrip.IUiButtonStripCallback, UiList.IUiListCallback
    {
        protected SkinHelper skinHelper;
        /// <summary>
        /// Created in Initialise, so it is null until the first Activate, and the input handlers
        /// use it without a null check.
        /// </summary>
        protected UiButtonStrip uiButtonStrip;
        /// <summary>
        /// Set by Activate and cleared by GetRenderList, so NeedsRendering reports true once after
        /// each activation.
        /// </summary>
        protected bool needsRendering = true;
        /// <summary>
        /// Keeps repeated Activate calls from building the skin helper and strip more than once.
        /// </summary>
        protected bool initialised = false;

        /// <summary>
        /// Screen that Escape activates when the strip is closed; this class never assigns it.
        /// </summary>
        protected IScreenPlugin returnPlugin;


        /// <summary>
        /// Hook called last in Initialise, after the skin helper and strip both exist.
        /// </summary>
        protected virtual void PopulateList()
        {
     
        }

        /// <summary>
        /// Called once from Initialise; the helper it returns is disposed in Dispose.
        /// </summary>
        protected virtual SkinHelper GetSkinHelper()
        {
            return new SkinHelper("Demo2\\skin.xml");
        }

        /// <summary>
        /// Each label pressed on the strip comes back through ButtonStripCallback into
        /// HandleCommand, so labels should match its cases.
        /// </summary>
        protected virtual string[] GetButtonList()
        {
            return new string[] { "Back" };                                 
        }

        protected virtual void Initialise()
        {
            initialised = true;

            skinHelper = GetSkinHelper();
  
            // The skin helper must be built first because the strip takes it.
            uiButtonStrip = new UiButtonStrip("ButtonList", GetButtonList(), this, new Hashtable(), skinHelper);

            uiButtonStrip.Visible = false;

            PopulateList();
        }

        /// <summary>
        /// Returns false for unknown labels so an override can call the base and then try its own
        /// cases. For example "Back" closes the strip and then replays Escape, and because
        /// VisibleUntil is now MinValue, OnKeyDown activates returnPlugin.
        /// </summary>
        protected virtual bool HandleCommand(string command)
        {
            bool commandHandled = true;

            switch (command)
            {
                case "Main Menu":
                case "Back":
                    {
                        uiButtonStrip.Selected = false;
                        uiButtonStrip.VisibleUntil = DateTime.MinValue;
                        OnKeyDown(new KeyEventArgs(Keys.Escape));                        
                    }
                    break;
                // Only closes the strip; OnKeyDown sends this when Escape is pressed on an open
                // strip.
                case "Exit":
                    {
                        uiButtonStrip.Selected = false;
                        uiButtonStrip.VisibleUntil = DateTime.MinValue;
                        
                    }
                    break;
                default:
                    commandHandled = false;
                    break;
            }

          
            return commandHandled;
        }

        #region IScreenPlugin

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
                Initialise();

            needsRendering = true;
        }

        public virtual void Deactivate()
        {
         
        }

        public virtual bool NeedsRendering()
        {
            return needsRendering;
        }

        /// <summary>
        /// Clearing the flag here means no further redraw is reported until something sets
        /// needsRendering again.
        /// </summary>
        public virtual List<UiElement> GetRenderList()
        {
            needsRendering = false;


          
            List<UiElement> uiList = new List<UiElement>();

     
            uiList.AddRange(uiButtonStrip.GetRenderList());

           

            return uiList;
        }

        /// <summary>
        /// A click more than 5 units left or right, or 3 above or below, of the open strip closes
        /// it; a click inside the exact bounds is forwarded. With the strip spanning x 100 to 200,
        /// a click at 204 neither closes nor reaches it, while 206 closes it. Always returns false.
        /// </summary>
        public virtual bool OnClick(PointF location)
        {
           
                if (uiButtonStrip.VisibleUntil > DateTime.Now)
                {
                    RectangleF inflatedRect = uiButtonStrip.Location;
                    inflatedRect.Inflate(5, 3);
                    if (!inflatedRect.Contains(location))
                    {
                        uiButtonStrip.VisibleUntil = DateTime.MinValue;
                    }
                    
                }

                if (uiButtonStrip.Location.Contains(location))
                {
                    uiButtonStrip.OnClick(location);
                }

                return false;
           
        }

        public virtual bool OnDblClick(PointF location)
        {
         
            return false;
        }

        public virtual void LeavingTopMenu()
        {
           
        }

        /// <summary>
        /// Escape closes an open strip through "Exit", or leaves the screen when it is already
        /// closed. Home sends "Home", which the base HandleCommand does not recognise, and opens
        /// the strip for 35 seconds.
        /// </summary>
        public virtual bool OnKeyDown(KeyEventArgs e)
        {
            bool handled = true;
            switch (e.KeyCode)
            {
                case Keys.Escape:
                    {
                        if (uiButtonStrip.VisibleUntil > DateTime.Now)
                        {
                            uiButtonStrip.Selected = false;
                            uiButtonStrip.VisibleUntil = DateTime.MinValue;
                            HandleCommand("Exit");
                        }
                        else
                            PluginHelperFactory.GetPluginHelper().ActivateScreen(returnPlugin);
                    }
                    break;
                case Keys.Home:
                    {
                        HandleCommand("Home");
                        uiButtonStrip.VisibleUntil = DateTime.Now.AddSeconds(35);
                    }
                    break;
                default:
                    handled = false;
                    break;
            }

            // Escape and Home are handled whether or not the strip is open; any other key reaches
            // the strip only while it is open.
            if (!handled && uiButtonStrip.VisibleUntil > DateTime.Now)
                handled = uiButtonStrip.OnKeyDown(e);

            return handled;
        }

        public virtual void OnMouseWheel(MouseEventArgs e)
        {
            
        }

        /// <summary>
        /// Hovering toggles the strip using the same inflated bounds as OnClick: entering them
        /// opens it for 35 seconds, and leaving them while open closes and deselects it. Returns
        /// true only when the strip's state changed.
        /// </summary>
        public virtual bool OnMouseMove(PointF location)
        {
           
                if (uiButtonStrip.VisibleUntil > DateTime.Now)
                {
                    RectangleF inflatedRect = uiButtonStrip.Location;
                    inflatedRect.Inflate(5, 3);
                    if (!inflatedRect.Contains(location))
                    {
                        uiButtonStrip.VisibleUntil = DateTime.MinValue;

                        uiButtonStrip.Selected = false;

                        return true;
                    }

                }
                else
                {
                    RectangleF inflatedRect = uiButtonStrip.Location;
                    inflatedRect.Inflate(5, 3);
                    if (inflatedRect.Contains(location))
                    {
                        uiButtonStrip.VisibleUntil = DateTime.Now.AddSeconds(35);

                        return true;
                    }
                }

                return false;

           
        }

        #endregion

        #region IPlugin

        public void SetPluginCallback(IPluginCallback callback)
        {
           
        }

        /// <summary>
        /// Skips either field that is still null, as when Initialise never ran.
        /// </summary>
        public virtual void Dispose()
        {
            if (uiButtonStrip != null)
                uiButtonStrip.Dispose();

            if (skinHelper != null)
                skinHelper.Dispose();
        }

        #endregion

        #region UiButtonStrip.IUiButtonStripCallback

        /// <summary>
        /// The result of HandleCommand is dropped here.
        /// </summary>
        public virtual void ButtonStripCallback(string button)
        {
            HandleCommand(button);
        }

        #endregion


        #region UiList.IUiListCallback

        public virtual void ActivateItem(UiList.ListObject selectedObject)
        {
            
        }

        public virtual void SelectedItem(UiList.ListObject selectedObject)
        {
            
        }

        /// <summary>
        /// Leaving the list to the left or upward opens the strip for 35 seconds; right and down do
        /// nothing.
        /// </summary>
        public virtual void ExitLeft()
        {
            uiButtonStrip.VisibleUntil = DateTime.Now.AddSeconds(35);
        }

        public virtual void ExitRight()
        {
          
        }

        public virtual void ExitUp()
        {
            uiButtonStrip.VisibleUntil = DateTime.Now.AddSeconds(35);
        }

        public virtual void ExitDown()
        {
          
        }

        #endregion
    }
}
