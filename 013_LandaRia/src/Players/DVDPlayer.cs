/*
 * Plays a DVD through a playback proxy and routes remote or keyboard input either to DVD menu
 * navigation or to ordinary playback commands. PlayDVD must succeed first, because Stop, OnKeyDown
 * and HandleCommand all use the proxy it creates, and Stop also uses the path it records. While
 * the disc is not showing its main title, arrow, Return and Escape keys drive the menu. On the
 * main title, Escape, Home or a Stop key reopens the menu. Other keys go through the
 * "VideoPlayback" command mapping and then to the base player.
 */
using System;
using System.Windows.Forms;
using NorveRix;
using LandaRia.Utility;

namespace LandaRia.Players
{
    public class DVDPlayer : BasePlayer, IPluginCallback
    {
        IntPtr window = IntPtr.Zero;
        /// <summary>
        /// Set only after a successful PlayDVD; Stop uses it as the key under which the playback
        /// position is stored.
        /// </summary>
        string dvdPath = "";

        public DVDPlayer(IntPtr window)
        {
            this.window = window;
            skinHelper = new SkinHelper(@"Players\DVD.xml");
        }

        public bool PlayDVD(String path, out String reason)
        {
            reason = "";
            // The reason text comes back from the proxy; no proxy (MVP mode) or a non-empty reason
            // means the proxy failed to start and this method returns false.
            playbackProxy = PlaybackProxyFactory.StartDVDPlaybackProxy(window, path, out reason);
            if (playbackProxy == null || !String.IsNullOrEmpty(reason))
            {
                return false;
            }
            // The path is recorded and the event is raised only after the proxy check above
            // passes, so a failed start leaves the earlier path in place.
            dvdPath = path;
            EventBus.GetInstance().Notify("PLAYING_DVD", path);
            return true;
        }

        public override void Stop()
        {
            // Duration and position are read before the base and proxy are stopped, and are then
            // saved for this disc path.
            int duration = (int)playbackProxy.GetDuration();
            int position = (int)playbackProxy.GetPosition();
            TalneNia.PlaybackPositionHelper.StorePlaybackPosition(dvdPath, position, duration);
            base.Stop();                        

            playbackProxy.Stop();            
            EventBus.GetInstance().Notify("PLAYBACK_STOPPED");
        }

        public override bool OnKeyDown(KeyEventArgs e)
        {
            if (activePlugin != null)
            {
                activePlugin.OnKeyDown(e);
                return true;
            }

            bool processed = false;
            // Menu navigation only applies when the proxy is a PlaybackProxyFactory; with any
            // other proxy, keys go straight to the command lookup below.
            if (playbackProxy is PlaybackProxyFactory)
            {
                if (!((PlaybackProxyFactory)playbackProxy).DVDIsShowingMainTitle())
                {
                    processed = true;
                    // processed starts as true and only the default case resets it, so keys with
                    // no menu action fall through to the command lookup.
                    switch (e.KeyCode)
                    {
                        case Keys.Up:
                            ((PlaybackProxyFactory)playbackProxy).DVDMenuUp();
                            break;
                        case Keys.Down:
                            ((PlaybackProxyFactory)playbackProxy).DVDMenuDown();
                            break;
                        case Keys.Left:
                            ((PlaybackProxyFactory)playbackProxy).DVDMenuLeft();
                            break;
                        case Keys.Right:
                            ((PlaybackProxyFactory)playbackProxy).DVDMenuRight();
                            break;
                        case Keys.Return:
                            ((PlaybackProxyFactory)playbackProxy).DVDActivateSelection();
                            break;
                        // Inside a DVD menu, Escape stops playback instead of returning to the
                        // menu.
                        case Keys.Escape:
                            HandleCommand("Stop");
                            break;
                        default:
                            processed = false;
                            break;
                    }
                    if (processed == true)
                    {                        
                        return true;
                    }
	
                }
                else if ( e.KeyCode == Keys.Escape || e.KeyCode == Keys.Home  || CommandHelper.GetInstance().GetCommand("VideoPlayback", e) == "Stop")
                {
                    ((PlaybackProxyFactory)playbackProxy).DVDShowMenu();
                    // Returning here keeps Escape, Home and Stop from also reaching the command
                    // lookup, so on the main title they open the menu rather than stopping.
                    return true;
                }
            }

            String command = CommandHelper.GetInstance().GetCommand("VideoPlayback", e);
            if (command != null)
            {
                if (HandleCommand(command) == true)
                {
                    return true;
                }
            }

            if (!processed)
            {
                // Keys not taken by the menu or by a handled command are passed to the base
                // player.
                processed = base.OnKeyDown(e);
            }
            else
            {
                if (keyedValue != 0)
                {
                    keyedValue = 0;
                    HideSmallStatusMessage();
                }
            }
            return processed;
        }

        public override bool HandleCommand(String command)
        {
            Boolean handled = true;
            switch (command)
            {
                case "DIRECTSHOWEVENT":
                    {
                        uint param1 = 0;
                        uint param2 = 0;
                        // Both out parameters are filled but not used; only a result of 1 stops
                        // playback.
                        int result = ((PlaybackProxyFactory)playbackProxy).GetEventCode(out param1, out param2);
                        if (result == 1)
                        {
                            Stop();
                        }
                        break;
                    }
                default:
                    handled = false;
                    break;
            }

            if (!handled)
            {
                // Commands other than DIRECTSHOWEVENT fall back to the handling shared with the
                // base player.
                handled = HandleCommonCommands(command);
            }

            return handled;
        }

        #region IPluginCallback Members

        public void PluginCallback(object source, String command, object args)
        {
        }

        #endregion
    }
}
