/*
 * Shows a popup listing the EPG events it is given, each tagged with its channel name, duration,
 * time period and whether a scheduled recording already points at it. The constructor builds the
 * list items once, and GetRenderList rebuilds the skin and list after Dispose, restoring the
 * selection and scroll position that ActivateItem saved. Keys, clicks and the mouse wheel go to
 * the list first and fall back to the base popup. Activating an item opens a details popup that
 * returns here. Its plugin callbacks either reactivate this popup or tear it down and pass the
 * command up to the parent callback.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using NorveRix;
using NorveRix.Base;
using NorveRix.Controls;

namespace LandaRia.TV
{
	public class FindAllPopup : SimplePopup, UiList.IUiListCallback, IPluginCallback
    {
        protected UiList uiList;
        protected List<EPGEvent> matches;

        protected bool disposed = false;

        protected int lastSelectedIndex;
        protected int lastVisibleIndex;
        protected string title = "";

        /// <summary>
        /// IDs of events that scheduled recordings point at; cleared and refilled on every InitList
        /// so the flags stay current after a rebuild.
        /// </summary>
        protected List<int> alreadyScheduledEventIDs = new List<int>();

        public FindAllPopup(string title, List<EPGEvent> matches) : base(new SkinHelper("Popups\\FindAll.xml"), "FindAll", new Hashtable(), null)
        {
            this.matches = matches;
            this.title = title;

            InitList();
        }

        private void InitList()
        { 
            // Collect the event IDs that are already scheduled.
            alreadyScheduledEventIDs.Clear();
            // Only recordings with cached event details and a nonzero EventOID count; an EventOID
            // of zero is skipped as having no event.
            foreach(ScheduledRecording sr in ScheduledRecording.LoadAll(true, false))
            {
                if (sr.CachedEventDetails != null)
                {
                    int eventID = sr.EventOID;
                    if (eventID != 0)
                    {
                        alreadyScheduledEventIDs.Add(eventID);
                    }
                }
            }

            // The same table becomes the background static's args, and the loop below writes the
            // channel icon keys into it for each event, so the values left after the loop come
            // from the last event in matches.
            Hashtable localArgs = new Hashtable();
            localArgs["@title"] = title;
            
            backgroundUiStatic.Args = localArgs;
            
            uiList = new UiList(this, "View", "Item", new Hashtable(), skinHelper, UiList.ViewMode.LIST);

            // Set the selected view.
            uiList.Selected = true;

            // Channels are indexed by OID so each event's lookup is a dictionary hit; if OIDs
            // repeat, the last loaded channel wins.
            Dictionary<int, Channel> channelDictionary = new Dictionary<int, Channel>();
            foreach (Channel chan in Channel.LoadAll())
            {
                channelDictionary[chan.OID] = chan;
            }

            // Create the list items.
            List<UiList.ListObject> items = new List<UiList.ListObject>();

            foreach (EPGEvent epgEvent in matches)
            {
                UiList.ListItem item = new UiList.ListItem();
                item["@name"] = epgEvent.Title;
                item["@title"] = epgEvent.Title;
                item["@subtitle"] = epgEvent.Subtitle;
                item["@epgEvent"] = epgEvent;
                item["@alreadyScheduled"] = false;

                // This flag tells ActivateItem whether to search for the existing recording.
                if (alreadyScheduledEventIDs.Contains(epgEvent.OID))
                {
                    item["@alreadyScheduled"] = true;
                }

                // Set the channel name and logo.
                item["@channel"] = "Unknown";

                if (channelDictionary.ContainsKey(epgEvent.ChannelOID))
                {
                    item["@channel"] = channelDictionary[epgEvent.ChannelOID].Name;
                    Channel chan = channelDictionary[epgEvent.ChannelOID];
                    localArgs["@channelIcon"] = chan.Icon;
                    if (chan.Icon == null)
                    {
                        localArgs["@hasChannelIcon"] = false;
                        localArgs["@hasImage"] = false;
                    } else
                    {
                        localArgs["@hasChannelIcon"] = true;
                        localArgs["@hasImage"] = true;
                    }                    

                } else
                {
                    localArgs["@channelIcon"] = null;
                    localArgs["@hasChannelIcon"] = false;
                    localArgs["@hasImage"] = false;
                }

                item["@titleSubtitle"] = epgEvent.Title;
                // A null or empty subtitle leaves the plain title; for example, "News" with
                // subtitle "Late" becomes "News: Late".
                if (epgEvent.Subtitle != null && epgEvent.Subtitle != "")
                {
                    item["@titleSubtitle"] = epgEvent.Title + ": " + epgEvent.Subtitle;
                }

                item["@description"] = epgEvent.Description;
                item["@subtitleDescription"] = epgEvent.Description;
                if (epgEvent.Subtitle != null && epgEvent.Subtitle != "")
                {
                    item["@subtitleDescription"] = epgEvent.Subtitle + Environment.NewLine + Environment.NewLine + epgEvent.Description;
                }

                // Work out the minutes.
                TimeSpan t = new TimeSpan(epgEvent.EndTime.Ticks - epgEvent.StartTime.Ticks);
                item["@minutes"] = Math.Round(t.TotalMinutes).ToString() + " " + skinHelper.GetTranslation("min");

                // Works out the period.
                item["@period"] = LandaRia.Utility.DateHelper.GetPeriodDescription(epgEvent.StartTime, epgEvent.EndTime);

                items.Add(item);
            }

            uiList.SetListObjects(items, 0);
        }

        /// <summary>
        /// Once disposed, the popup can still be shown again, for example after a "DropOut". The
        /// skin and list are then rebuilt from scratch, which also reloads the scheduled flags,
        /// before the saved position is restored.
        /// </summary>
        public override List<UiElement> GetRenderList()
        {
            if (disposed)
            {
                // Reload the skin.
                backgroundUiStatic = new UiStatic("FindAll", args, new SkinHelper("Popups\\FindAll.xml"));
                InitList();

                uiList.SetSelectionIndex(lastSelectedIndex);
                uiList.SetVisibleIndex(lastVisibleIndex);

                disposed = false;
            }

            List<UiElement> renderList = base.GetRenderList();
            renderList.AddRange(uiList.GetRenderList());

            return renderList;
        }

        /// <summary>
        /// The list handles navigation keys first, and only keys it leaves unhandled reach the base
        /// popup.
        /// </summary>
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
        /// Each wheel event becomes a single Up or Down key press whatever its size, and a zero
        /// delta does nothing.
        /// </summary>
        public override void OnMouseWheel(MouseEventArgs e)
        {
            if (e.Delta > 0)
            {
                OnKeyDown(new KeyEventArgs(Keys.Up));
            } else if (e.Delta < 0)
            {
                OnKeyDown(new KeyEventArgs(Keys.Down));
            }
        }

        /// <summary>
        /// Called by the list when an item is activated. The position is saved first because
        /// leaving for the details popup can lead to Dispose and a later rebuild in GetRenderList.
        /// </summary>
        public void ActivateItem(UiList.ListObject selectedObject)
		{
            // Store position for coming back.
            lastSelectedIndex = uiList.GetSelectionIndex();
            lastVisibleIndex = uiList.GetVisibleIndex();

            EPGEvent epgEvent = (EPGEvent)selectedObject["@epgEvent"];

            ScheduledRecording alreadyScheduledRecording = null;
            // Find the scheduled recording if it exists.
            if ((bool)selectedObject["@alreadyScheduled"])
            {
                // Recordings are loaded again here, so if the recording was removed after the list
                // was built, alreadyScheduledRecording stays null.
                foreach (ScheduledRecording sr in ScheduledRecording.LoadAll(true, false))
                {
                    if (sr.CachedEventDetails != null && sr.EventOID == epgEvent.OID)
                    {
                        alreadyScheduledRecording = sr;
                        break;
                    }
                }
            }

            ShowDetailsPopup details = new ShowDetailsPopup(epgEvent, alreadyScheduledRecording);
            // Pass the plugin callback down to properly set the parents so we can exit correctly.
            details.SetPluginCallback(callback);
            // Makes the details popup come back to this popup rather than to the parent plugin.
            details.SetReturnToPlugin(this);
            PluginHelperFactory.GetPluginHelper().ActivatePopup(details);
        }

		/// <summary>
		/// The list calls these on selection changes and when leaving its edges; this popup needs
		/// no action for them.
		/// </summary>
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

		/// <summary>
		/// The flag makes the next GetRenderList rebuild the skin and list before rendering.
		/// </summary>
		public override void Dispose()
		{
            base.Dispose();
            uiList.Dispose();

            disposed = true;
        }

        /// <summary>
        /// A "DropOut" from a child reactivates this popup without any cleanup. Any other command
        /// disposes the list and the base popup, clears the active popup, and forwards the same
        /// source, command and args to this popup's own parent callback when one is set.
        /// </summary>
        public void PluginCallback(object source, string command, object args)
        {
            if (command == "DropOut")
            {
                // Return to this popup.
                PluginHelperFactory.GetPluginHelper().ActivatePopup(this);
                return;
            }

            // Cleanup yourself
            uiList.Dispose();
            base.Dispose();

            // Pass up the chain.
            PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
            if (callback != null)
            {
                callback.PluginCallback(source, command, args);
            }
        }
    }
}
