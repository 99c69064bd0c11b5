/*
 * Shows a popup that offers ways to settle a recording conflict. The first row drops the new
 * recording, and each further row cancels one group of existing recordings that clash with it.
 * Keys, clicks and rendering go to the embedded list first, then to the base popup. Activating a
 * row closes the popup, cancels any recordings stored on that row, sends "Reschedule" to the
 * callback when there were some, and asks the client to reload recordings. Results from child
 * popups arrive through PluginCallback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using NorveRix;
using NorveRix.Base;
using NorveRix.Controls;
using NorveRix.Utility;
using static NorveRix.Controls.UiList;

namespace LandaRia.TV
{
    public class ResolveConflictPopup : SimplePopup, IUiListCallback, IPluginCallback
    {
        /// <summary>
        /// name labels the new recording, and the channel and time range are passed to GetConflicts
        /// to find what overlaps it.
        /// </summary>
        public ResolveConflictPopup(string name, int channelOID, DateTime startTime, DateTime endTime)
            : base(new SkinHelper("Popups\\ResolveConflict.xml"), "ResolveConflict", new Hashtable(), null)
        {
            Hashtable hashtable = new Hashtable();
            hashtable["@title"] = "title";
            backgroundUiStatic.Args = hashtable;
            uiList = new UiList(this, "View", "Item", new Hashtable(), skinHelper, UiList.ViewMode.LIST);
            uiList.Selected = true;

            List<ListObject> listObjects = new List<ListObject>();

            // options are either:
            //  tune the program in conflict (cancel the conflicting recordings)
            //  record the conflicting programs (skip the new recording)

            // first cancel the new recording
            ListItem listItem = new ListItem();
            listItem["@name"] = (string)name;
            listItem["@title"] = listItem["@name"];
            listItem["@action"] = skinHelper.GetTranslation("Dont record") + ": ";
            listItem["@recording1"] = (string)name;
            listItem["@recording2"] = "";
            listItem["@recording3"] = "";
            // A null "@conflicts" marks this as the row that cancels nothing, so ActivateItem only
            // triggers a reload for it.
            listItem["@conflicts"] = null;
            listObjects.Add(listItem);
            
            // get the list of conflicting recordings
            Dictionary<string, List<ScheduledRecording>> conflicts =
                ScheduleHelperFactory.GetScheduleHelper().GetConflicts(channelOID, startTime, endTime);
            // Each key maps to one list of recordings, and list[0] is read without a check, so
            // every list needs at least one entry.
            foreach (string key in conflicts.Keys)
            {
                List<ScheduledRecording> list = conflicts[key];
                ListItem addItem = new ListItem();
                addItem["@name"] = skinHelper.GetTranslation("Cancel") + ": " + list[0].Name;
                addItem["@title"] = addItem["@name"];
                addItem["@conflicts"] = list;
                addItem["@action"] = skinHelper.GetTranslation("Cancel") + ": ";
                addItem["@recording1"] = list[0].Name;
                addItem["@recording2"] = "";
                addItem["@recording3"] = "";
                // The summary fills at most three slots. With 2 recordings the second name goes in
                // slot two and slot three stays empty; with 5, slot three reads "(and 3 others)"
                // because 5 - 2 = 3.
                if (list.Count > 1)
                {
                    addItem["@recording2"] = list[1].Name;
                }
                if (list.Count == 3)
                {
                    addItem["@recording3"] = "(and 1 other)";
                }
                if (list.Count > 3)
                {
                    addItem["@recording3"] = "(and " + (list.Count - 2).ToString() + " others)";
                }
                listObjects.Add(addItem);
            }
            uiList.SetListObjects(listObjects, 0);
        }

        /// <summary>
        /// Returns true if the background or the list has changed, or if forceRender is set.
        /// </summary>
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
            // The list's elements are appended after the base popup's elements.
            List<UiElement> list = base.GetRenderList();
            list.AddRange(uiList.GetRenderList());
            return list;
        }

        public override bool OnKeyDown(KeyEventArgs e)
        {
            // The list handles navigation first, and only keys it leaves unhandled reach the base
            // popup.
            if (uiList.OnKeyDown(e))
            {
                return true;
            }
            return base.OnKeyDown(e);
        }

        public override bool OnClick(System.Drawing.PointF location)
        {
            if (uiList.OnClick(location)) return true;

            return base.OnClick(location);
        }

        public override bool OnDblClick(System.Drawing.PointF location)
        {
            if (uiList.OnDblClick(location)) return true;

            return base.OnDblClick(location);
        }

        public override void OnMouseWheel(MouseEventArgs e)
        {
            // Wheel motion is turned into Up or Down key presses so scrolling follows the same
            // path as the keyboard, and a zero delta does nothing.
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
            // Holds null for the "Dont record" row and the conflict list for a cancel row.
            List<ScheduledRecording> list = (List<ScheduledRecording>)selectedObject["@conflicts"];
            // The popup is deactivated before any recordings are cancelled.
            PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
            if (list!=null && list.Count>0)
            {
                foreach (ScheduledRecording conflict in list)
                {
                    ScheduleHelperFactory.GetScheduleHelper().CancelRecording(conflict);
                }
                // "Reschedule" is sent only after at least one conflicting recording has been
                // cancelled.
                if (callback != null)
                {
                    callback.PluginCallback(this, "Reschedule", null);
                }
                EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "RELOAD_RECORDINGS");
            }
            else
            {
                EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "RELOAD_RECORDINGS");
            }
        }

        /// <summary>
        /// SelectedItem and the four Exit methods below are required by IUiListCallback and do
        /// nothing here.
        /// </summary>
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
            // Base resources are released before the list.
            base.Dispose();
            uiList.Dispose();
        }

        public void PluginCallback(object source, string command, object args)
        {
            // "DropOut" from a child popup only reactivates this popup and keeps it alive.
            if (command == "DropOut")
            {
                PluginHelperFactory.GetPluginHelper().ActivatePopup(this);
                return;
            }
            // Any other command tears this popup down, clears the active popup and passes the
            // command on to this popup's own callback.
            uiList.Dispose();
            base.Dispose();
            PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
            if (callback != null)
            {
                callback.PluginCallback(source, command, args);
            }
        }

        protected UiList uiList;

        protected List<string> availableSubtitles;

        private bool forceRender = true;
    }
}
