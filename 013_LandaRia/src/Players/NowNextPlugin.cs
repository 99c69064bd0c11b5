/*
 * Shows a now/next programme-guide popup for one channel and lets the user step through channels,
 * start watching one, or toggle a recording. Activate loads the skin and creates the single UI
 * element. On each NeedsRendering call, the plugin looks up the cached now and next events and any
 * scheduled recordings for them. It then builds a hash from the channel, clock minute, event start
 * times and recordings, and redraws the element's image only when that hash changes. Keys and
 * mouse-wheel steps change currentChannelIndex, and the next poll picks up the new channel.
 * Actions such as Watch, Record, CancelRecording and Close go to the owner through the plugin
 * callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using NorveRix;
using LandaRia.Utility;

namespace LandaRia.Players
{
    public class NowNextPlugin : IScreenPlugin
    {
        private UiElement uiElement;
        private SkinHelper skinHelper;
        /// <summary>
        /// A single image element holds the whole popup; the skin renders into that image instead
        /// of creating new elements.
        /// </summary>
        protected Rectangle nowNextRect;

        private List<Channel> channels;
        private int currentChannelIndex;
        private int startupChannelIndex;
        /// <summary>
        /// Starts empty, so the first NeedsRendering always draws.
        /// </summary>
        private string currentHash = "";

        private IPluginCallback callback;

        private NowNextHelper helper = new NowNextHelper();
        /// <summary>
        /// Filled by NeedsRendering and read by HandleCommand, so the Record command acts on the
        /// events from the last poll.
        /// </summary>
        private EPGEvent now;
        private EPGEvent next;
        private ScheduledRecording recordingNow;
        private ScheduledRecording recordingNext;



      

        /// <summary>
        /// channels ends up holding what Channel.LoadAll() returns, so currentChannelIndex is an
        /// index into that list.
        /// </summary>
        public NowNextPlugin(List<Channel> availableChannels, int currentChannelIndex)
        {
            channels = availableChannels;
            channels = Channel.LoadAll();
            this.currentChannelIndex = currentChannelIndex;
            startupChannelIndex = currentChannelIndex;
        }

        #region IScreenPlugin Members

        public string GetName()
        {
            return "Now/Next";
        }

        public string GetDescription()
        {
            return "Now/Next popup menu";
        }

        /// <summary>
        /// Each member is created only when it is null, so calling Activate after Dispose rebuilds
        /// the element while keeping the existing skin.
        /// </summary>
        public void Activate()
        {
            if (skinHelper == null)
            {
                skinHelper = new SkinHelper("Players\\NowNext.xml");
            }
            if (uiElement == null)
            {
                uiElement = new UiElement("Now/Next", skinHelper.GetRelativeElementRectangle("NowNext"), skinHelper.RenderElement(null, "NowNext", new Hashtable()));                
            }
        }

        public void Deactivate()
        {
        }

        /// <summary>
        /// Always returns true, so the element is offered for rendering on every poll, but its
        /// image is redrawn only when the hash changes.
        /// </summary>
        public bool NeedsRendering()
        {

            // Do the background stuff in the main thread to save any issues with
            // deadlocks with Hashtables (should be fine but .NET locks when writing
            // to Hashtables in a multi-threaded fashion).
            now = null;
            next = null;
            recordingNow = null;
            recordingNext = null;

            // Times are passed in UTC; next is returned through the out parameter and may be null
            // even when now is not.
            now = helper.GetCachedNow(DateTime.Now.ToUniversalTime(), channels[currentChannelIndex], out next);
            if (now != null)
            {
                List<ScheduledRecording> recordings = ScheduledRecording.LoadAll(true, channels[currentChannelIndex].OID);
                // The loop stops early once every recording it still needs has been found: only
                // the now recording when there is no next event, otherwise both.
                foreach (ScheduledRecording sr in recordings)
                {
                    if (sr.EventOID == now.OID)
                    {
                        recordingNow = sr;
                        if (next == null)
                            break;
                    }
                    if (next != null && sr.EventOID == next.OID)
                    {
                        recordingNext = sr;
                        if (recordingNow != null)
                            break;
                    }
                }
            }

            string dataHash = "";
            if ( now != null )
                dataHash += now.StartTime.Ticks + ":";
            if ( next != null )
                dataHash += next.StartTime.Ticks;

            // Includes the clock minute, so the popup redraws at least once a minute; for example,
            // channel 3 at 21:05 gives a hash that starts with ":3:21:05:".
            string hash = ":" + currentChannelIndex + ":" + DateTime.Now.ToShortTimeString() + ":" + dataHash + ":" + recordingNow + ":" + recordingNext;
            if (hash != currentHash)
            {
                Hashtable parameters = new Hashtable();
                parameters["@channelNumber"] = channels[currentChannelIndex].Number;
                parameters["@channelName"] = channels[currentChannelIndex].Name;
                parameters["@currentTime"] = DateTime.Now.ToShortTimeString();
                
                // An empty string is written for each missing event, so the skin never sees values
                // left over from an earlier render.
                parameters["@channelIcon"] = channels[currentChannelIndex].Icon;
                parameters["@recordingNow"] = (recordingNow != null);
                parameters["@recordingNext"] = (recordingNext != null);
                if (now != null)
                {
                    parameters["@nowTitle"] = now.Title;
                    parameters["@nowSubtitle"] = now.Subtitle;
                    parameters["@nowDescription"] = now.Description;
                    parameters["@nowPeriod"] = now.StartTime.ToLocalTime().ToShortTimeString() + " - " + now.EndTime.ToLocalTime().ToShortTimeString();
                }
                else
                {
                    parameters["@nowTitle"] = "";
                    parameters["@nowSubtitle"] = "";
                    parameters["@nowDescription"] = "";
                    parameters["@nowPeriod"] = "";
                }
                if (next != null)
                {
                    parameters["@nextTitle"] = next.Title;
                    parameters["@nextSubtitle"] = next.Subtitle;
                    parameters["@nextDescription"] = next.Description;
                    parameters["@nextPeriod"] = next.StartTime.ToLocalTime().ToShortTimeString() + " - " + next.EndTime.ToLocalTime().ToShortTimeString();
                }
                else
                {
                    parameters["@nextTitle"] = "";
                    parameters["@nextSubtitle"] = "";
                    parameters["@nextDescription"] = "";
                    parameters["@nextPeriod"] = "";
                }

                skinHelper.RenderElement(uiElement.image, "NowNext", parameters);
                // Makes the element refresh, since the image is changed in place rather than
                // replaced.
                uiElement.forceRefresh = true;

                currentHash = hash;
            }
            return true;
        }

        public List<UiElement> GetRenderList()
        {
            List<UiElement> returnList = new List<UiElement>();
            returnList.Add(uiElement);
            return returnList;
        }

        public bool OnClick(PointF location)
        {
            return false;
        }

        public bool OnDblClick(PointF location)
        {
            return false;
        }

        /// <summary>
        /// Only "Record" is known here: it records the current event when nothing is scheduled for
        /// it, or cancels the existing recording. An event with OID -1 is not offered for
        /// recording.
        /// </summary>
        public bool HandleCommand(string command)
        {
            bool handled = true;
            switch (command)
            {
                case "Record":
                    {
                        if (recordingNow == null)
                        {
                            if (now != null && now.OID != -1)
                            {
                                callback.PluginCallback(this, "Record", now);
                            }
                        }
                        else
                        {
                            callback.PluginCallback(this, "CancelRecording", recordingNow);
                        }
                        break;
                    }
                default:
                    {
                        handled = false;
                        break;
                    }
            }
            return handled;
        }

        public bool OnKeyDown(KeyEventArgs e)
        {
            string command = CommandHelper.GetInstance().GetCommand("LiveTV", e);
            // A mapped command takes priority; when it is not handled, the raw key is checked
            // below.
            if (command != null && HandleCommand(command)) return true;
            
            bool handled = true;
            switch (e.KeyData)
            {
                case Keys.Up:
                    {
                        // Up moves to the next index and wraps from the last channel back to 0.
                        currentChannelIndex++;
                        if (currentChannelIndex >= channels.Count)
                            currentChannelIndex = 0;
                        break;
                    }
                case Keys.Down:
                    {
                        // Down moves to the previous index and wraps from 0 to the last channel.
                        currentChannelIndex--;
                        if (currentChannelIndex < 0)
                            currentChannelIndex = channels.Count - 1;
                        break;
                    }
                case Keys.Return:
                    {
                        if (callback != null)
                        {
                            callback.PluginCallback(this, "Watch", channels[currentChannelIndex]);
                        }
                        break;
                    }
                case Keys.Escape:
                    {
                        if (callback != null)
                        {
                            callback.PluginCallback(this, "Close", null);
                        }
                        break;
                    }
                // Right is listed only to fall into default, so it is reported as unhandled.
                case Keys.Right:
                default:
                    {
                        handled = false;
                        break;
                    }
            }
            return handled;
        }

        public void OnMouseWheel(MouseEventArgs e)
        {
            if (e.Delta > 0)
            {
                // Each 100 units of wheel delta is one channel step, so a standard 120 notch gives
                // one step and a delta of 90 gives none.
                int scrollCount = e.Delta / 100;
                for (int index = 0; index < scrollCount; index++)
                {
                    OnKeyDown(new KeyEventArgs(Keys.Up));
                }
            }
            else if (e.Delta < 0)
            {
                int scrollCount = Math.Abs(e.Delta) / 100;
                for (int index = 0; index < scrollCount; index++)
                {
                    OnKeyDown(new KeyEventArgs(Keys.Down));
                }
            }
        }

        public bool OnMouseMove(PointF location)
        {
            return false;
        }



        public void SetPluginCallback(IPluginCallback callback)
        {
            this.callback = callback;
        }

        /// <summary>
        /// Clears the reference so that a later Activate creates a new element.
        /// </summary>
        public void Dispose()
        {

            if (uiElement != null)
            {
                uiElement.Dispose();
            }
            uiElement = null;
        }

        #endregion
    }
}
