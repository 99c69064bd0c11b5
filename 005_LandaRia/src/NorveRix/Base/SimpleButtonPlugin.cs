/*
 * Base screen plugin that shows a UiButtonList made from GetButtonList and sends the name of each
 * pressed button to HandleCommand. Activate runs Initialise once, which takes the skin from
 * GetSkinHelper and builds the list. After that, rendering, clicks and unhandled keys all go to
 * that list. Escape and the Main Menu command both call ActivateScreen with null, and mouse wheel
 * movement becomes Up and Down key presses.
 */
using System.Collections.Generic;

using System.Drawing;

using NorveRix;
using NorveRix.Controls;

namespace NorveRix.Base
{
    /// <summary>
    /// overide GetButtonList() if required
    /// this has the desired effect of specifying the buttons
    /// and the correct default functioning of Main Menu
    /// </summary>
   public  class SimpleButtonPlugin : IScreenPlugin, UiButtonList.IUiButtonListCallback
    {
        protected bool initialised;
        protected SkinHelper skinHelper;
        protected UiButtonList uiButtonList;

        protected virtual string[] GetButtonList()
        {
            return new string[] { "Main Menu" };
        }

        protected virtual void HandleCommand(string command)
        {
            // Only Main Menu is acted on; overrides add other commands and call this method for
            // the default.
            if(command == "Main Menu")
                PluginHelperFactory.GetPluginHelper().ActivateScreen(null);           
        }

    
        protected virtual void Initialise()
        {                      
            // Subclasses supply the skin by overriding GetSkinHelper; the base version returns the
            // field as it stands at this point.
            skinHelper = GetSkinHelper();

        
            // UiButtonList takes a List<string>, so the array is copied into one.
            List<string> buttonList = new List<string>();
            buttonList.AddRange(GetButtonList());

            uiButtonList = new UiButtonList("ScreenButtonNormal","ScreenButtonSelected", buttonList, skinHelper, this);
        
  
        }

        protected virtual SkinHelper GetSkinHelper()
        {
            return skinHelper;
        }

        #region IScreenPlugin

        public virtual string GetName()
        {
            return "SimpleButtonListPlugin";
        }

        public virtual string GetDescription()
        {
            return GetName();
        }

        public virtual void Activate()
        {
            if (!initialised)
            {
                Initialise();
                // The flag is set after Initialise, so if Initialise throws, the next Activate
                // tries again.
                initialised = true;
            }
        }

        public virtual void Deactivate()
        {

        }

        public virtual bool NeedsRendering()
        {
            // Rendering is needed exactly when the button list says so.
            return uiButtonList.NeedsRendering();
        }

        public virtual List<UiElement> GetRenderList()
        {
            List<UiElement> uiList = new List<UiElement>();

            uiList.AddRange(uiButtonList.GetRenderList());

            return uiList;
        }

        public virtual bool OnClick(PointF location)
        {
            if (uiButtonList.OnClick(location))
                return true;

            return false;
        }

        public virtual bool OnDblClick(PointF location)
        {
            return false;
        }

        public virtual bool OnKeyDown(KeyEventArgs e)
        {
            bool handled = true;

            // Escape is consumed here; every other key goes to the button list, and its answer
            // becomes the result.
            if (e.KeyCode == Keys.Escape)
            {
                PluginHelperFactory.GetPluginHelper().ActivateScreen(null);
            }
            else
                handled = false;

            if (!handled)
                handled = uiButtonList.OnKeyDown(e);

            return handled;
        }

        public virtual void OnMouseWheel(MouseEventArgs e)
        {
            // Wheel up sends Up and wheel down sends Down through OnKeyDown, so overrides of that
            // method also see wheel input; a zero delta does nothing.
            if (e.Delta > 0)
            {
                OnKeyDown(new KeyEventArgs(Keys.Up));
            }
            else
                if (e.Delta < 0)
            {
                OnKeyDown(new KeyEventArgs(Keys.Down));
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
            
        }

        public void Dispose()
        {
         
        }

        #endregion

        #region UiButtonList.IUiButtonListCallback

        public void HandleButtonCommand(string buttonName)
        {
            HandleCommand(buttonName);
        }

     

        #endregion
    }
}
