/*
 * Popup that shows a selectable list of options over a skinned background and reports the chosen
 * item to its callback. Each constructor turns the options into ListItems that hold the display
 * text under @name and the position under @index. Only the object-list constructors also keep the
 * option itself under @object. Keys, clicks and double clicks go to the list first, a click
 * outside the list closes the popup, and the mouse wheel becomes Up and Down. The class is also an
 * IPluginCallback: results it receives are passed on after it closes itself.
 */
using System.Collections;
using System.Collections.Generic;

using System.Drawing;

using NorveRix;

using SkiaSharp;

using NorveRix.Controls;

namespace NorveRix.Base
{
    public  class SimpleListPopup : SimplePopup, UiList.IUiListCallback, IPluginCallback
    {
        protected UiList uiList;

        /// <summary>
        /// Holds the options as objects; the string constructors copy each string into a new list,
        /// while the object constructors keep the caller's list.
        /// </summary>
        protected List<object> availableOptions;


        public SimpleListPopup( List<string> availableOptions  )
            : this("Popups\\SelectList.xml", availableOptions)
        { }

        /// <summary>
        /// Nothing in this class clears this flag, so NeedsRendering returns true on every call.
        /// </summary>
        bool forceRender = true;
        /// <summary>
        /// The base class gets a null callback, so results are reported only after
        /// SetPluginCallback sets one.
        /// </summary>
        public SimpleListPopup(string relativeSkinFilename, List<string> availableOptions )
            : base(new SkinHelper(relativeSkinFilename), "SelectListPopup", new Hashtable(), null)
        {
            this.availableOptions = new List<object>();

            foreach (string option in availableOptions)
                this.availableOptions.Add(option);

            Hashtable args = new Hashtable();
            args["@title"] = "title";
            backgroundUiStatic.Args = args;



            uiList = new UiList(this, "View", "Item", new Hashtable(), skinHelper, UiList.ViewMode.LIST);
            // The list starts out selected, so it takes keys without an extra step.
            uiList.Selected = true;

     

                List<UiList.ListObject> uiObjects = new List<UiList.ListObject>();

                int x = 0;
                foreach (object o in availableOptions)
                {
                    UiList.ListItem item = new UiList.ListItem();
                    item["@name"] = o.ToString();
                    // Indexes follow the given order; for example, options A, B, C get @index 0,
                    // 1, 2.
                    item["@index"] = x;

                    uiObjects.Add(item);

                    ++x;
                
            }

                uiList.SetListObjects(uiObjects, 0);
                
            }


        

            

       

        public SimpleListPopup( List<object> availableOptions)
            : this("Popups\\SelectList.xml", availableOptions)
        { }

        public SimpleListPopup(string relativeSkinFilename, List<object> availableOptions)
            : base(new SkinHelper(relativeSkinFilename), "SelectListPopup", new Hashtable(), null)
        {
            this.availableOptions = availableOptions;

            Hashtable args = new Hashtable();
            args["@title"] = "title";
            backgroundUiStatic.Args = args;

            uiList = new UiList(this, "View", "Item", new Hashtable(), skinHelper, UiList.ViewMode.LIST);
            uiList.Selected = true;

            Dictionary<int, Channel> channels = new Dictionary<int, Channel>();

            foreach (Channel c in Channel.LoadAll())
            {
                channels[c.OID] =c;
            }


        


                List<UiList.ListObject> uiObjects = new List<UiList.ListObject>();

                int x = 0;
                foreach (object o in availableOptions)
                {
                    UiList.ListItem item = new UiList.ListItem();
                    item["@name"] = o.ToString();
                    item["@index"] = x;
                    // @object lets ActivateItem hand back the option itself instead of its text.
                    item["@object"] = o;
                    uiObjects.Add(item);

                    ++x;
                }

                uiList.SetListObjects(uiObjects, 0);
        }



        
        public override bool NeedsRendering()
          {	
    	    if(backgroundUiStatic.NeedsRendering())
    		    return true;

            if (uiList.NeedsRendering())
                return true;

            if (forceRender)
                return true;

     	    return false;
          }


          public override List<UiElement> GetRenderList()
          {
             
            // Background elements come first in the result, and list elements after them.
            List<UiElement> uiList = base.GetRenderList(); 
           
            uiList.AddRange(this.uiList.GetRenderList());

            return uiList;
          }

        public override bool OnKeyDown(KeyEventArgs e)
        {
           
            // Keys the list declines go to SimplePopup, where Escape closes the popup.
            if (uiList.OnKeyDown(e))
                return true;

            return base.OnKeyDown(e);

        }

      
        public override bool OnClick(PointF location)
        {
            if (uiList.OnClick(location))
                return true;

            // Any click the list does not take closes the popup through ActivatePopup(null) and
            // counts as handled; it does not send the Closing callback that HandleCommand would
            // send.
            PluginHelperFactory.GetPluginHelper().ActivatePopup(null);

            return true;
        }

        public override bool OnDblClick(PointF location)
        {
            if (uiList.OnDblClick(location))
                return true;

            return base.OnDblClick(location);
        }


        public override void OnMouseWheel(MouseEventArgs e)
        {
            if (e.Delta > 0)
            {
                // Replaces SimplePopup's Left/Right wheel mapping with Up/Down, so the wheel moves
                // through the list.
                OnKeyDown(new KeyEventArgs(Keys.Up));
            }
            else
                if (e.Delta < 0)
                {
                    OnKeyDown(new KeyEventArgs(Keys.Down));

                }
        }

        #region UiList.IUiListCallback

        public void ActivateItem(UiList.ListObject selectedObject)
        {
            if (callback != null)
            {
                // Items from the object constructors carry @object and report it; items from the
                // string constructors report their @name text. Nothing is reported when no
                // callback is set, and the popup stays open either way.
                if (selectedObject.properties.ContainsKey("@object"))
                    callback.PluginCallback(this, "SelectListItem",selectedObject["@object"]);
                else
                    callback.PluginCallback(this, "SelectListItem", selectedObject["@name"]);
            }
        }



        public UiList.ListObject GetSelectedObject()
        {
            return uiList.GetSelectedObject();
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


        #endregion


        #region IPlugin

        public override void Dispose()
        {
            base.Dispose();

          

            uiList.Dispose();
        }

        #endregion

    

        #region IPluginCallback

        /// <summary>
        /// Runs when another plugin reports to this popup. DropOut makes this popup active again;
        /// any other command disposes the list and background, closes the popup, and passes source,
        /// command and args unchanged to this popup's own callback.
        /// </summary>
        public void PluginCallback(object source, string command, object args)
        {
            if (command == "DropOut")
            {
                 PluginHelperFactory.GetPluginHelper().ActivatePopup(this);
                return;
            }   

            uiList.Dispose();
            base.Dispose();

            PluginHelperFactory.GetPluginHelper().ActivatePopup(null);

           

            if (callback != null)
            {
                callback.PluginCallback(source, command, args);
            }
        }

        #endregion
    }


}
