/*
 * Shows a list of the given option strings and reports the chosen one through the inherited
 * callback as a "SelectListItem" command. The constructor builds one list item per option, holding
 * its text and its position, and hands the items to a UiList. Keys, clicks and double-clicks go to
 * that list first and reach the base popup only if the list does not handle them. Commands that
 * come back through PluginCallback either bring this popup back to the front or close it and pass
 * the command on.
 */
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using NorveRix;
using NorveRix.Base;
using NorveRix.Controls;
using static NorveRix.Controls.UiList;

#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding

namespace TalneNia
{
    public class TheTVDBShowSelectorPopup2 : SimplePopup, IUiListCallback, IPluginCallback
    {
        #region Variables

        protected UiList uiList;
        protected List<string> availableOptions;

        #endregion Variables

        #region Constructors/Destructors

        #region Constructors

        public TheTVDBShowSelectorPopup2(List<string> availableOptions)
            : this(@"Popups\SelectMetaData.xml", availableOptions) {}

        /// <summary>
        /// This starts true and nothing in this class changes it, so NeedsRendering always returns
        /// true.
        /// </summary>
        private bool forceRender = true;

        public TheTVDBShowSelectorPopup2(string relativeSkinFilename, List<string> availableOptions) :
            base(new SkinHelper(relativeSkinFilename), "SelectListPopup", new Hashtable(), null) {
            this.availableOptions = availableOptions;
            backgroundUiStatic.Args   = new Hashtable {{"@title", "title"}};
            // The list is created already selected, so keyboard input works on it straight away.
            uiList = new UiList(this, "View", "Item", new Hashtable(), skinHelper, UiList.ViewMode.List) {Selected = true};
            Dictionary<int, Channel> channelLookup = new Dictionary<int, Channel>();
            List<Channel> channels = Channel.LoadAll();
            foreach (Channel channel in channels)
                channelLookup[channel.OID] = channel;

            {
                List<ListObject> listItems = new List<ListObject>();
                {
                    // Positions start at zero, so the options ["A", "B"] give the items A/0 and
                    // B/1.
                    int index = 0;
                    foreach (string option in availableOptions) {
                        ListItem item = new ListItem {
                            {"@name", option},
                            {"@index", index}
                        };
                        listItems.Add(item);
                        index++;
                    }

                    uiList.SetListObjects(listItems);
                }
            }
        }

        #endregion Constructors

        #endregion Constructors/Destructors

        #region Implementation

        #region Overrides

        public override bool NeedsRendering()
        {
            if (backgroundUiStatic.NeedsRendering())
                return true;
            if (uiList.NeedsRendering())
                return true;
            if (forceRender) {
                return true;
            }
            return false;
        }

        public override List<UiElement> GetRenderList()
        {
            // The base elements come first and the list's elements are added after them, so the
            // list is drawn on top.
            List<UiElement> renderList = base.GetRenderList();
            renderList.AddRange(uiList.GetRenderList());
            return renderList;
        }

        public override bool OnKeyDown(KeyEventArgs e)
        {
            // The list gets the first chance at each key, and only the keys it does not handle
            // reach the base popup.
            if (uiList.OnKeyDown(e))
                return true;

            return base.OnKeyDown(e);
        }

        public override bool OnClick(PointF location)
        {
            if (uiList.OnClick(location))
                return true;
            return base.OnClick(location);
        }

        public override bool OnDblClick(PointF location)
        {
            if (uiList.OnDblClick(location))
                return true;
            return base.OnDblClick(location);
        }


        /// <summary>
        /// Only the sign of Delta matters here. Any positive value moves the selection up one step,
        /// any negative value moves it down one step, and zero does nothing. Each step goes through
        /// OnKeyDown, so the list handles it like a real key press.
        /// </summary>
        public override void OnMouseWheel(MouseEventArgs e)
        {
            if (e.Delta > 0) {
                OnKeyDown(new KeyEventArgs(Keys.Up));
            } else if (e.Delta < 0) {
                OnKeyDown(new KeyEventArgs(Keys.Down));
            }
        }

        public void ActivateItem(ListObject selectedObject)
        {
            if (callback != null) {
                // This sends the item's "@name", which is the original option string, not its
                // index.
                callback.PluginCallback(this, "SelectListItem", selectedObject["@name"]);
            }
        }

        public ListObject GetSelectedObject()
        {
            return uiList.GetSelectedObject();
        }

        public void SelectedItem(ListObject selectedObject) {}

        public void ExitLeft() {}
        public void ExitRight() {}
        public void ExitUp() {}
        public void ExitDown() {}

        #endregion

        #region IDispose Pattern

        public override void Dispose()
        {
            base.Dispose();
            uiList.Dispose();
        }

        #endregion IDispose Pattern

        #region IPluginCallback

        public void PluginCallback(object source, string command, object args)
        {
            // "DropOut" makes this popup the active one again. Any other command disposes the list
            // and the base popup, clears the active popup, and then forwards source, command and
            // args unchanged to this popup's own callback if there is one.
            if (command == "DropOut") {
                PluginHelperFactory.GetPluginHelper().ActivatePopup(this);
            } else {
                uiList.Dispose();
                base.Dispose();
                PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                if(callback != null)
                    callback.PluginCallback(source, command, args);
            }
        }

        #endregion

        #endregion Implementation
    }
}
