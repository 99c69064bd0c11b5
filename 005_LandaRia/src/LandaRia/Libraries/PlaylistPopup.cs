/*
 * Shows the music playlist as a popup list of file names, with the current track highlighted and
 * its elapsed and total time. Activate builds the list on first use from MusicPlaybackManager, and
 * NeedsRendering then polls the manager to move the highlight and update the name and time text.
 * List activation and Delete write back to the manager by list index, so the list must keep the
 * playlist's order and length. Escape or an audio-ended event closes the popup through the plugin
 * helper and the Close callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using NorveRix;
using NorveRix.Controls;
using System.Drawing;
using LandaRia.Players;
using LandaRia.Utility;
using System.IO;

namespace LandaRia.Libraries
{
    public class PlaylistPopup : IScreenPlugin, UiList.IUiListCallback, IEventNotification
    {
        /// <summary>
        /// Set by Initialise, so that Activate builds the popup only once.
        /// </summary>
        private bool initialised = false;
        private UiStatic popupBackground;
        private SkinHelper skinHelper;
        private IPluginCallback callback;
        private UiList uiList;

        /// <summary>
        /// Builds one entry per playlist file in playlist order and selects the playing position.
        /// currentMediaFile is only set when that position is in range; otherwise it stays empty,
        /// and NeedsRendering treats the first real track as a change.
        /// </summary>
        private void Initialise()
        {
            initialised = true;

            skinHelper = new SkinHelper("Music\\Playlist.xml");
            uiList = new UiList(this, "View", "Item", new Hashtable(), skinHelper, UiList.ViewMode.LIST);

            List<UiList.ListObject> objectList = new List<UiList.ListObject>();
            int position = 0;
            List<String> playList = MusicPlaybackManager.GetInstance().GetPlayList(out position);
            if (playList != null)
            {
                foreach (String item in playList)
                {
                    UiList.ListItem li = new UiList.ListItem();
                    li["@name"] = Path.GetFileNameWithoutExtension(item);
                    objectList.Add (li);
                }
            }

            Hashtable args = new Hashtable();
            if (playList != null)
            {
                if (position >= 0 && position < playList.Count)
                {
                    currentMediaFile = playList[position];
                }
            }
            popupBackground = new UiStatic("PlaylistBackground", args, skinHelper);
            uiList.SetListObjects(objectList, position);
            EventBus.GetInstance().AddListener(NorveRix.Utility.SessionHelper.GetSID(), this);
        }

        #region IScreenPlugin Members

        public string GetName()
        {
            return "Playlist";
        }

        public string GetDescription()
        {
            return "Playlist";
        }

        public void Activate()
        {
            if (!initialised)
            {
                Initialise();
            }
        }

        public void Deactivate()
        {
        }

        #endregion

        #region IGraphicDevice Members

        /// <summary>
        /// Path of the track last seen playing; when it differs from the manager's current entry,
        /// NeedsRendering treats it as a track change.
        /// </summary>
        private string currentMediaFile = "";

        /// <summary>
        /// Polled each frame. With no playlist or an out-of-range position it shows Nothing... and
        /// asks for a redraw every time; otherwise it refreshes the name, and on a track change it
        /// moves the highlight and rebuilds the time text.
        /// </summary>
        public bool NeedsRendering()
        {
            bool retVal = false;

            if (uiList.NeedsRendering())
            {
                retVal = true;
            }

            // Add extra checking to get current time of playing media, and ensure that playlist
            // of playlist item is updated
            int position = 0;
            List<String> playList = MusicPlaybackManager.GetInstance().GetPlayList(out position);
            if (playList != null && position < playList.Count)
            {
                popupBackground.Args["@name"] = MusicPlaybackManager.GetInstance().GetNowPlaying();
                // Force refresh, if the media file changes
                if (position != -1 && playList[position] != currentMediaFile)
                {
                    // The fresh table holds only @position, so the name is missing until the next
                    // poll writes @name again.
                    Hashtable args = new Hashtable();
                    currentMediaFile = playList[position];
                    try
                    {
                        double duration = MusicPlaybackManager.GetInstance().GetDuration();
                        double elapsed = MusicPlaybackManager.GetInstance().GetPosition();
                        // Formats mm:ss with minutes wrapping at 60: 245 s gives 04:05, and 3725 s
                        // gives 02:05 because hours aren't shown.
                        String durationStr = String.Format("{0:d2}:{1:d2}", (int)((duration / 60) % 60), (int)(duration % 60));
                        String elapsedStr = String.Format("{0:d2}:{1:d2}", ((int)(elapsed / 60)) % 60, (int)(elapsed % 60));

                        args["@position"] = elapsedStr + " / " + durationStr;
                        popupBackground.Args = args;
                        uiList.SetSelectionIndex(position);
                        return true;
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    // Position that playback has started...cheap hack, we need the real status
                    Hashtable args = popupBackground.Args;
                    double duration = MusicPlaybackManager.GetInstance().GetDuration();
                    double elapsed = MusicPlaybackManager.GetInstance().GetPosition();
                    // A duration of zero or less blanks the time text.
                    if (duration > 0)
                    {
                        String durationStr = String.Format("{0:d2}:{1:d2}", (int)((duration / 60) % 60), (int)(duration % 60));
                        String elapsedStr = String.Format("{0:d2}:{1:d2}", ((int)(elapsed / 60)) % 60, (int)(elapsed % 60));

                        args["@position"] = elapsedStr + " / " + durationStr;
                    }
                    else
                    {
                        args["@position"] = "";
                    }

                    popupBackground.Args = args;
                    // Asks for a redraw only when the background reports a change.
                    if (popupBackground.NeedsRendering())
                    {
                        retVal = true;
                    }
                }
            }
            else
            {
                Hashtable args = new Hashtable();
                args["@name"] = "Nothing...";
                popupBackground.Args = args;
                return true;
            }

            return retVal;
        }

        /// <summary>
        /// The background is added first and the list after it.
        /// </summary>
        public List<UiElement> GetRenderList()
        {
            List<UiElement> retVal = new List<UiElement>();
            retVal.AddRange(popupBackground.GetRenderList());
            retVal.AddRange(uiList.GetRenderList());
            return retVal;
        }

        public bool OnClick(PointF location)
        {
            return uiList.OnClick(location);
        }

        public bool OnDblClick(PointF location)
        {
            return uiList.OnDblClick(location);
        }

        /// <summary>
        /// The key string is built only for the debug log. Commands are resolved in the TVGuide
        /// context: Escape closes, Delete removes the selected entry, and anything else goes to the
        /// list.
        /// </summary>
        public bool OnKeyDown(KeyEventArgs e)
        {
            String keyPress = "";

            if (e.Control)
            {
                keyPress += "{CTRL}";
            }
            if (e.Alt)
            {
                keyPress += "{ALT}";
            }
            if (e.Shift)
            {
                keyPress += "{SHIFT}";
            }
            keyPress += e.KeyData.ToString();
            // Modifiers are already prefixed, so any text after the first comma in the key name is
            // dropped.
            if (keyPress.Contains(","))
            {
                keyPress = keyPress.Substring(0, keyPress.IndexOf(","));
            }

            if (keyPress.IndexOf(",") != -1)
            {
                keyPress = keyPress.Substring(0, keyPress.IndexOf(","));
            }

            Logger.Debug("Playlist, user pressed: " + keyPress);

            bool retVal = false;
            String command = CommandHelper.GetInstance().GetCommand("TVGuide", e);
            Logger.Debug("Playlist, command: " + command);

            if (command == "Escape")
            {
                Logger.Debug("Playlist, closing...");
                // Closing clears the active popup and, if an owner registered, sends it a Close
                // callback.
                PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                if (callback != null)
                {
                    callback.PluginCallback(this, "Close", null);
                }
                retVal = true;
            }
            else if (command == "Delete")
            {
                List<UiList.ListObject> items = uiList.GetListObjects();
                int position = uiList.GetSelectionIndex();
                // Removes the entry from the display list and the playback queue at the same
                // index, so both stay in step. Nothing is removed without a valid selection.
                if (position >= 0 && position < items.Count)
                {
                    items.RemoveAt(position);
                    uiList.SetListObjects(items, position);
                    MusicPlaybackManager.GetInstance().RemovePlaylistIndex(position);
                }
            }
            else
            {
                retVal = uiList.OnKeyDown(e);
            }

            return retVal;
        }

        public void OnMouseWheel(MouseEventArgs e)
        {
        }

        public bool OnMouseMove(PointF location)
        {
            return false;
        }

        #endregion

        #region IPlugin Members

        public void SetPluginCallback(IPluginCallback callback)
        {
            this.callback = callback;
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Works only after Activate has run Initialise, because popupBackground is created there;
        /// it also ends the event delivery that Initialise registered.
        /// </summary>
        public void Dispose()
        {
            popupBackground.Dispose();
            EventBus.GetInstance().RemoveListener(NorveRix.Utility.SessionHelper.GetSID(), this);
        }

        #endregion

        #region UiList.IUiListCallback Members

        /// <summary>
        /// The selection index is used directly as the playlist index, which holds because the list
        /// was built in playlist order.
        /// </summary>
        public void ActivateItem(UiList.ListObject selectedObject)
        {
            int position = uiList.GetSelectionIndex();
            MusicPlaybackManager.GetInstance().SetPlaylistIndex(position);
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

		#region IEventNotification Members

		/// <summary>
		/// When audio playback ends, the popup closes itself the same way Escape does.
		/// </summary>
		public void Notify (String eventName, Object eventArg)
		{
			if (eventName == "PLAYING_AUDIO_ENDED")
			{
				PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
				if (callback != null)
				{
					callback.PluginCallback(this, "Close", null);
				}
			}
		}
		#endregion
	}
}
