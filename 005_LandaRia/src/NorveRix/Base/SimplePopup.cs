/*
 * Base class for popups that holds the skin, the args table and the callback, and draws one
 * background UiStatic built from a named skin element. HandleCommand is how subclasses exit: Close
 * or Escape becomes a Closing callback followed by ActivatePopup(null), and any other command goes
 * to the callback. The default input handlers do nothing, except Escape, which closes the popup,
 * and the mouse wheel, which becomes Left and Right key presses.
 */
using System.Collections;
using System.Collections.Generic;

using System.Drawing;
using SkiaSharp;

using NorveRix;
using NorveRix.Controls;

namespace NorveRix.Base
{
    /// <summary>
    /// Overide GetRenderList() and call base.GetRenderList() to add the POPup background to the 
    /// UiElement list
    /// 
    /// Overide OnClick() to handle your own buttons etc...
    /// You must remember to HandleCommand("Close") if you want to close the window
    /// </summary>
    public class SimplePopup : IScreenPlugin
    {
        protected Hashtable args;
        protected SkinHelper skinHelper;
        protected UiStatic backgroundUiStatic;
        protected IPluginCallback callback;

        protected bool initialised;

       
       



        /// <summary>
        /// For popups that set their skin and background themselves.
        /// </summary>
        protected SimplePopup()
        {
        }

        /// <summary>
        /// The same args table goes to the background element and to every callback call, so
        /// entries added through the Args property show up in both.
        /// </summary>
        public SimplePopup(SkinHelper skinHelper, string backgroundElementName, Hashtable args, IPluginCallback callback)
        {
            this.skinHelper = skinHelper;
            this.args = args;
            this.callback = callback;

            backgroundUiStatic = new UiStatic(backgroundElementName, args, skinHelper);
        }

        /// <summary>
        /// Empty and not virtual, so the one-time call from Activate does nothing here.
        /// </summary>
        protected void Initialise()
        {
        }

        public Hashtable Args
        {
            get
            {
                return args;
            }
        }

        public bool HandleCommand(string command)
        {
            bool handled = true;

            if (command == "Close" || command == "Escape")
            {
                // The callback hears Closing before the popup is removed.
                if (callback != null)
                    callback.PluginCallback(this, "Closing", args);

                 PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                
            }
            else
                handled = false;


            // Any other command, such as a button name, goes to the callback with the same args,
            // and the result is false even when a callback took it.
            if (!handled&& callback != null)
                callback.PluginCallback(this, command,args);

            return handled;
        }

        #region IScreenPlugin

        public string GetName()
        {
            return "Popup";
        }

        public string GetDescription()
        {
            return GetName();
        }

        public virtual void Activate()
        {
            if (!initialised)
            {
                Initialise();
                initialised = true;
            }
        }

        public virtual void Deactivate()
        {

        }

        public virtual bool NeedsRendering()
        {
            // False by default; subclasses report the state of their own controls.
            return false;
        }

        public virtual List<UiElement> GetRenderList()
        {
            return backgroundUiStatic.GetRenderList();
        }

        public virtual bool OnClick(PointF location)
        {
            return false;
        }

        public virtual bool OnDblClick(PointF location)
        {
            return false;;
        }


        public virtual bool OnKeyDown(KeyEventArgs e)
        {
            // Escape goes through HandleCommand, so it closes the popup and returns true.
            if(e.KeyCode == Keys.Escape)
                return HandleCommand("Escape");

            return false;
        }

        public virtual void OnMouseWheel(MouseEventArgs e)
        {
            // Wheel up becomes Left and wheel down becomes Right, which SimpleMessageBox uses to
            // move between its buttons.
            if (e.Delta > 0)
            {
                OnKeyDown(new KeyEventArgs(Keys.Left));
            }
            else
                if (e.Delta < 0)
                {
                    OnKeyDown(new KeyEventArgs(Keys.Right));

                }
        }

        public virtual bool OnMouseMove(PointF location)
        {
            return false;
        }

        #endregion

        #region IPlugin

        public virtual void SetPluginCallback(IPluginCallback callback)
        {
            this.callback = callback;
        }

        public virtual void Dispose()
        {
            if (backgroundUiStatic != null)
                backgroundUiStatic.Dispose();


            // Clearing the field makes a second Dispose skip the background.
            backgroundUiStatic = null;

        }

        #endregion
    }
}
