/*
 * Shows the TV channels of one channel group as a vertical icon list and starts live TV for the
 * chosen channel. PopulateList reads the remembered group, loads its channels and builds one item
 * per channel. Each item points back to this plugin, so UpdateOnRenderElement fills in the icon
 * and the current programme while the item is drawn. The Group button opens a popup of groups when
 * there is more than one. Picking a group stores it and rebuilds the list.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using LandaRia.Players;
using NorveRix;
using NorveRix.Base;
using static NorveRix.Controls.UiList;
using NorveRix.Utility;
using TalneNia;

namespace LandaRia.TV
{
    public class ChannelsPlugin : NewStyleButtonListPlugin, SkinHelper.IUpdateOnRenderElement, IPluginCallback
    {
        // local state
        NowNextHelper nowNextHelper = new NowNextHelper();
              
        public override string GetName()
        {
            return "Channels";
        }

        protected override string[] GetButtonList()
        {
            return new string[] {"Back", "Group"};
        }

        protected override SkinHelper GetSkinHelper()
        {
            return new SkinHelper(@"Channels\skin.xml");
        }

        public override ViewMode GetListDefaultViewMode()
        {
            return ViewMode.VERTICAL_ICON;
        }

        protected override void Initialise()
        {
            base.Initialise();
        }

        protected override void PopulateList()
        {
            // get the appropriate channels
            List<ListObject> listObjects = new List<ListObject>();          
            // The list falls back to "All Channels" unless the remembered group is still one of
            // the current groups, so a deleted or renamed group no longer selects an empty list.
            string selectedGroupName = "All Channels";
            List<string> channelGroupsForDisplay = new List<string>();
            channelGroupsForDisplay.AddRange(Channel.GetChannelGroups());
            if (channelGroupsForDisplay.Contains(Remembered.GetValue("LastChannelGroup", "All Channels")))
            {
                selectedGroupName = Remembered.GetValue("LastChannelGroup", "All Channels");
            }   
            // use only those channels for this group
            List<Channel> channels = Channel.LoadForGroup(selectedGroupName);
            foreach (Channel channel in channels)
            {
                ListItem item = new ListItem();
                // "@name" combines the formatted number and the name, for example "101 - News",
                // while "@name2" holds the bare name.
                item["@name"] = channel.FormattedNumber + " - " + channel.Name;
                item["@name2"] = channel.Name;
                item["@channel"] = channel;
                // Registering this plugin as the render callback is what makes
                // UpdateOnRenderElement run for each item.
                item["@callbackOnRender"] = this;
                listObjects.Add(item);
            }                                    
            uiList.SetListObjects(listObjects, 0);
        }

        public Hashtable UpdateOnRenderElement(Hashtable parameters)
        {
            // An existing "@icon" marks elements already filled in, so the icon and programme
            // lookup run only on a first render where the same table is passed back.
            if (!parameters.ContainsKey("@icon"))
            {
                Channel channel = (Channel)parameters["@channel"];
                SkiaSharp.SKBitmap icon = NorveRix.Utility.ChannelIconCache.GetIcon(channel);
                parameters["@icon"] = icon;
                // epg
                EPGEvent nextEvt = new EPGEvent(); 
                // The current programme is looked up for the current time in UTC through the
                // cached now/next helper.
                EPGEvent nowEvt = nowNextHelper.GetCachedNow(DateTime.UtcNow, channel, out nextEvt);
                // With no current programme, "@showName" and "@period" stay unset and the element
                // shows only the channel data.
                if (nowEvt != null)
                {
                    parameters["@showName"] = nowEvt.Title;
                    parameters["@period"] = LandaRia.Utility.DateHelper.GetPeriodDescription(nowEvt.StartTime, nowEvt.EndTime);
                }
            }
            return parameters;
        }

        

        public override void ActivateItem(ListObject selectedObject)
        {
            base.ActivateItem(selectedObject);
            Channel channel = (Channel)selectedObject.properties["@channel"];
            PluginHelperFactory.GetPluginHelper().PlayLiveTV(channel);
        }

         public override void ButtonStripCallback(string button)
        {
            base.ButtonStripCallback(button);
            if (button == "Group")
            {
                List<string> channelGroupsForDisplay = new List<string>();
                channelGroupsForDisplay.AddRange(Channel.GetChannelGroups());
                // With one group or none there is nothing to choose, so no popup opens.
                if (channelGroupsForDisplay.Count > 1)
                {
                    SimpleListPopup groupsPopup = new SimpleListPopup(channelGroupsForDisplay);
                    groupsPopup.SetPluginCallback(this);
                    PluginHelperFactory.GetPluginHelper().ActivatePopup(groupsPopup);
                }
            }
        }

        /// <summary>
        /// This is called back by the groups popup. Any command closes the popup, but only
        /// "SelectListItem" changes the group.
        /// </summary>
        public void PluginCallback(Object source, String command, Object args)
        {
            if (command == "SelectListItem")
            {
                // args is cast to a string group name. It is saved before PopulateList runs,
                // because PopulateList reads it back from Remembered.
                Remembered.SetValue("LastChannelGroup", (string)args);
                // refresh display               
                PopulateList();
            }
            // deactivate popup
            PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
        }
    }
}
