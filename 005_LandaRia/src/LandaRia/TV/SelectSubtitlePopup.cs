/*
 * Shows a popup that lists subtitle streams, each given as an XML string, and hands the chosen
 * stream's XML to the popup's callback. The constructor reads each stream's Description for the
 * label and keeps the raw XML on its list item. The UiList calls back into this class through
 * IUiListCallback, and ActivateItem forwards that XML with the command "SelectSubtitle". Keys,
 * clicks and double-clicks go to the list first and reach the base popup only if the list does not
 * handle them. PluginCallback handles results from popups opened from here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using NorveRix;
using NorveRix.Base;
using static NorveRix.Controls.UiList;
using NorveRix.Controls;

namespace LandaRia.TV
{
    public class SelectSubtitlePopup : SimplePopup, UiList.IUiListCallback, IPluginCallback
    {
        protected UiList uiList;
        protected List<string> availableSubtitles;
        /// <summary>
        /// While set, NeedsRendering returns true even when neither the background nor the list
        /// reports a change.
        /// </summary>
        private bool forceRender = true;

        public SelectSubtitlePopup(List<string> availableSubtitles) : base(new SkinHelper(@"Popups\SelectSubtitle.xml"), "SelectSubtitle", new Hashtable(), null)
        {
            // create the list and setup
            this.availableSubtitles = availableSubtitles;
            Hashtable bindHash = new Hashtable();
            bindHash["@title"] = "tite";
            backgroundUiStatic.Args = bindHash;

            uiList = new UiList(this, "View", "Item", new Hashtable(), skinHelper, UiList.ViewMode.LIST);
            uiList.Selected = true;
            // try to load channels
            Dictionary<Int32, Channel> channels = new Dictionary<Int32, Channel>();
            foreach (Channel c in Channel.LoadAll())
            {
                channels[c.OID] = c;
            }
            // create out list and populate listobjects
            List<UiList.ListObject> lw = new List<UiList.ListObject>();
            foreach (string xml in availableSubtitles)
            {
                XmlDocument doc = new XmlDocument();
                // Each string must be well-formed and contain /SubtitleStream/Description,
                // otherwise LoadXml or the InnerText read throws and the popup is not built.
                doc.LoadXml(xml);
                string name = doc.SelectSingleNode("/SubtitleStream/Description").InnerText;
                // now that we have enough info, construct a list item
                UiList.ListItem l = new UiList.ListItem();
                l["@name"] = name;
                l["@title"] = name;
                // The raw XML is kept on the item so ActivateItem can pass it back unchanged.
                l["@xml"] = xml;
                lw.Add(l);
            }
            // set the listobjects.
            uiList.SetListObjects(lw, 0);
        }

        public override bool NeedsRendering()
        {
            if (backgroundUiStatic.NeedsRendering())
            {
                return true;
            }
            if (uiList.NeedsRendering())
            {
                return true;
            }
            if (forceRender)
            {
                return true;
            }
            return false;
        }

        public override List<UiElement> GetRenderList()
        {
            // The base popup's elements come first and the list's elements are appended after
            // them.
            List<UiElement> elements = base.GetRenderList();
            // add in our uilist
            elements.AddRange(uiList.GetRenderList());
            return elements;
        }

        public override bool OnKeyDown(KeyEventArgs e)
        {
            // Escape clears the active popup, but the key still goes on to the list and the base
            // popup.
            if (e.KeyCode == Keys.Escape)
            {
                // esc.
                PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
            }
            // ask list first if being displayed
            if (uiList.OnKeyDown(e))
            {
                return true;
            }
            return base.OnKeyDown(e);
        }

        public override bool OnClick(PointF location)
        {
            if (uiList.OnClick(location))
            {
                return true;
            }
            return base.OnClick(location);
        }

        public override bool OnDblClick(PointF location)
        {
            if (uiList.OnDblClick(location))
            {
                return true;
            }
            return base.OnDblClick(location);
        }

        public override void OnMouseWheel(MouseEventArgs e)
        {
            // A positive wheel delta, such as 120, becomes an Up key. A negative delta becomes
            // Down. A delta of zero does nothing.
            if (e.Delta > 0)
            {
                OnKeyDown(new KeyEventArgs(Keys.Up));
            }
            else if (e.Delta < 0)
            {
                OnKeyDown(new KeyEventArgs(Keys.Down));
            }
        }

        #region IUiListCallback Members

        public void ActivateItem(UiList.ListObject selectedObject)
        {
            if (callback != null)
            {
                // The argument is the "@xml" string stored in the constructor, not the display
                // name.
                callback.PluginCallback(this, "SelectSubtitle", selectedObject["@xml"]);
            }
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

        public override void Dispose()
        {
            base.Dispose();
            // The base popup is disposed before the list here, which is the reverse of the order
            // in PluginCallback.
            uiList.Dispose();
        }

        public void PluginCallback(Object source, string command, Object args)
        {
            // "DropOut" from a child popup makes this popup active again and leaves it open.
            if (command == "DropOut")
            {
                // basically stay here
                PluginHelperFactory.GetPluginHelper().ActivatePopup(this);
            }
            else
            {
                // Any other command ends this popup: it is disposed and closed, and then the
                // child's source, command and args are passed on unchanged to this popup's
                // callback.
                uiList.Dispose();
                base.Dispose();
                PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                // call the type callback
                if (callback != null)
                {
                    callback.PluginCallback(source, command, args);
                }
            }
        }

        #endregion

    }
}
