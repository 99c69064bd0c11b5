/*
 * Popup that lists the Ready recordings returned by ScheduledRecording.LoadAll, plus a final exit
 * entry, and plays the chosen one. Keys, clicks and the mouse wheel go to the list first and fall
 * back to the base popup. When PluginCallback closes it, it disposes its list, closes itself and
 * forwards the command to the stored callback, except for 'DropOut', which reopens it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using NorveRix;
using NorveRix.Base;
using NorveRix.Controls;
using TalneNia;
using static NorveRix.Controls.UiList;

namespace LandaRia.TV
{
    public class PlaybackRecordingPopup : SimplePopup, IUiListCallback, IPluginCallback
    {
        protected UiList uiList = null;
        private bool forceRender = true;

        public PlaybackRecordingPopup()
            : base(new SkinHelper("Popups\\SelectRecordingForPlayback.xml"),
            "SelectRecordingForPlayback", new Hashtable(), null)
        {
            Hashtable backgroundArgs = new Hashtable();
            backgroundArgs["@title"] = "title";
            backgroundUiStatic.Args = backgroundArgs;
            // Passes this popup to the list as its callback object and selects the list so it
            // takes input.
            uiList = new UiList(this, "View", "Item", new Hashtable(), skinHelper, UiList.ViewMode.LIST);
            this.uiList.Selected = true;
            List<ListObject> listObjects = new List<ListObject>();
            List<ScheduledRecording> recordings = ScheduledRecording.LoadAll(true, false);
            foreach (ScheduledRecording rec in recordings)
            {
                // Only recordings with status Ready are offered, each labelled with the translated
                // 'Watch' followed by its name.
                if (rec.Status == RecordingStatus.Ready)
                {
                    ListItem listItem = new ListItem();
                    listItem["@name"] = skinHelper.GetTranslation("Watch") + ": " + rec.Name;
                    listItem["@title"] = skinHelper.GetTranslation("Watch") + ": " + rec.Name;
                    listItem["@recording"] = rec;
                    listObjects.Add(listItem);
                }
            }
            // The exit entry is always last and carries a null recording, which ActivateItem
            // treats as close-only.
            ListItem listItem2 = new ListItem();
            listItem2["@name"] = "Exit back to menu";
            listItem2["@title"] = "Exit back to menu";
            listItem2["@recording"] = null;
            listObjects.Add(listItem2);
            uiList.SetListObjects(listObjects, 0);
        }

        public override bool NeedsRendering()
        {
            // Redraws if the background or the list changed, or while forceRender is set.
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
            List<UiElement> renderList = base.GetRenderList();
            renderList.AddRange(uiList.GetRenderList());
            return renderList;
        }

        public override bool OnKeyDown(KeyEventArgs e)
        {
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

        /// <summary>
        /// A positive wheel delta moves up, a negative one moves down, and zero does nothing.
        /// Routing through OnKeyDown lets the list handle it like a key.
        /// </summary>
        public override void OnMouseWheel(MouseEventArgs e)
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

        public void ActivateItem(ListObject selectedObject)
        {
            // Closes the popup before starting playback. A failed PlayVideoFile shows 'Playback
            // failed', and a null recording only closes.
            ScheduledRecording schedRec = (ScheduledRecording)selectedObject["@recording"];
            PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
            if (schedRec != null)
            {
                if (PluginHelperFactory.GetPluginHelper().PlayVideoFile(schedRec.Filename) == false)
                {
                    PluginHelperFactory.GetPluginHelper().ShowMessage("Playback failed");
                }
            }
        }

        public void SelectedItem(ListObject selectedObject)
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
            // Disposes the base popup first, then the list.
            base.Dispose();
            this.uiList.Dispose();
        }

        public void PluginCallback(object source, string command, object args)
        {
            // 'DropOut' reactivates this popup. Any other command disposes the list and base,
            // closes the popup and forwards the source, command and args to the callback, if one
            // is set.
            if (command == "DropOut")
            {
                PluginHelperFactory.GetPluginHelper().ActivatePopup(this);
            }
            else
            {
                this.uiList.Dispose();
                base.Dispose();
                PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                if (this.callback != null)
                {
                    this.callback.PluginCallback(source, command, args);
                }
            }
        }
    }
}
