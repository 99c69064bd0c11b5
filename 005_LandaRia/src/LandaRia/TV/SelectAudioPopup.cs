/*
 * A popup that lists audio streams, each given as an XML string, by the text of its
 * /AudioStream/Description node. Activating a row passes that row's XML to the owner's callback
 * with the command "SelectAudio". Callbacks from any child popup either bring this popup back
 * ("DropOut") or close it and forward the result to its own callback.
 */
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.Xml;

using NorveRix;
using NorveRix.Base;
using NorveRix.Controls;

namespace LandaRia.TV
{
    public class SelectAudioPopup : SimplePopup, UiList.IUiListCallback, IPluginCallback
    {
        protected UiList uiList;

        private bool forceRender = true;

        protected List<string> availableSubtitles;

        public SelectAudioPopup(List<string> availableSubtitles)
            :
            base(new SkinHelper("Popups\\SelectAudio.xml"), "SelectAudio", new Hashtable(), null)
        {
            // Each entry is an XML document for one audio stream, despite the name; the
            // constructor reads its description for the row text.
            this.availableSubtitles = availableSubtitles;

            Hashtable backgroundArgs = new Hashtable();
            backgroundArgs["@title"] = "title";
            this.backgroundUiStatic.Args = backgroundArgs;

         
            // The list takes focus at once, so keys and clicks go to it before the base popup.
            this.uiList = new UiList(this, "View", "Item", new Hashtable(), this.skinHelper, UiList.ViewMode.LIST);


            this.uiList.Selected = true;

            Dictionary<int, Channel> channelMap = new Dictionary<int, Channel>();

            foreach (Channel c in Channel.LoadAll())
            {
                channelMap[c.OID] = c;
            }

            List<UiList.ListObject> allObjects = new List<UiList.ListObject>();

            foreach (string audioStream in availableSubtitles)
            {
                XmlDocument myxyml = new XmlDocument();
                // With no resolver, external references in the stream XML are not fetched while it
                // is parsed.
                myxyml.XmlResolver = null;
                myxyml.LoadXml(audioStream);
                string audioDescription = myxyml.SelectSingleNode("/AudioStream/Description").InnerText;

                UiList.ListItem item = new UiList.ListItem();
                item["@name"] = audioDescription;
                item["@title"] = audioDescription;
                // The full XML is kept on the row so that ActivateItem can return it unchanged.
                item["@xml"] = audioStream;
                allObjects.Add(item);

            }


            this.uiList.SetListObjects(allObjects, 0);
        }

        public override bool NeedsRendering()
        {
            if (this.backgroundUiStatic.NeedsRendering())
            {
                return true;
            }

            if (this.uiList.NeedsRendering())
            {
                return true;
            }

            // forceRender starts true and is not changed in this class, so this check always asks
            // for a redraw.
            if (this.forceRender)
            {
                return true;
            }

            return false;
        }

        public override List<UiElement> GetRenderList()
        {
            List<UiElement> renderList = base.GetRenderList();
            renderList.AddRange(this.uiList.GetRenderList());
            return renderList;
        }

        public override bool OnKeyDown(KeyEventArgs e)
        {
            // Escape closes the popup, yet the key still goes on to the list and then the base
            // handler.
            if (e.KeyCode == Keys.Escape)
            {
                PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
            }

            if (uiList.OnKeyDown(e))
            {
                return true;
            }

            return base.OnKeyDown(e);
        }

        public override bool OnClick(PointF location)
        {
            if (this.uiList.OnClick(location))
            {
                return true;
            }

            return base.OnClick(location);
        }

        public override bool OnDblClick(PointF location)
        {
            if (this.uiList.OnDblClick(location))
            {
                return true;
            }

            return base.OnDblClick(location);
        }

        /// <summary>
        /// Wheel movement is replayed as Up or Down keys so the list scrolls one row per step.
        /// </summary>
        public override void OnMouseWheel(MouseEventArgs e)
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

        #region IUiList Callbacks

        public void ActivateItem(UiList.ListObject selectedObject)
        {
            if (this.callback != null)
            {
                this.callback.PluginCallback(this, "SelectAudio", selectedObject["@xml"]);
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
        #endregion

        #region IScreenPlugin Implementation


        public override void Dispose()
        {
            base.Dispose();
            this.uiList.Dispose();
        }

        #endregion

        #region IPluginCallback Members

        public void PluginCallback(object source, string command, object args)
        {
            // "DropOut" reopens this popup; any other command disposes it, closes it and forwards
            // the command and arguments to this popup's own callback.
            if (command == "DropOut")
            {
                PluginHelperFactory.GetPluginHelper().ActivatePopup(this);
                return;
            }

            this.uiList.Dispose();
            base.Dispose();
            PluginHelperFactory.GetPluginHelper().ActivatePopup(null);

            if (this.callback != null)
            {
                this.callback.PluginCallback(source, command, args);
            }

        }

        #endregion
    }
}
