/*
 * Turns unmodified function keys into screen switches or live TV playback, but only while no
 * playback proxy exists or the inset is visible. SwitchToScreen closes any active popup, then
 * activates the named screen plugin if the registry returns one. Most keys read their screen name
 * from settings with a built-in default, and F9 and F10 use fixed names.
 */
namespace NorveRix.Utility
{
    class SpecialKeys
    {
        /// <summary>
        /// If the name is not registered, the popup is still closed but no screen changes.
        /// </summary>
        static void SwitchToScreen(string name)
        {
            if (PluginHelperFactory.GetPluginHelper().GetActivePopup() != null)
            {
                PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
            }
            IScreenPlugin schedPlug = PluginRegistry.GetInstance().GetScreenPlugin(name);
            if (schedPlug != null)
            {
                PluginHelperFactory.GetPluginHelper().ActivateScreen(schedPlug);
            }
        }
        #region Special Keys
        public static bool HandleSpecialKeys(KeyEventArgs e)
        {
            // Any key pressed with Alt or Ctrl is reported unhandled and is left for other code to
            // process.
            if (e.Alt == true)
            {
                return false;
            }
            if (e.Control == true)
            {
                return false;
            }
            // Stays false when playback is active and the inset is hidden, so keys then pass
            // through.
            bool handled = false;
            if (PluginHelperFactory.GetPluginHelper().GetPlaybackProxy() == null || PluginHelperFactory.GetPluginHelper().IsInsetVisible() == true)
            {
                SettingsHelper settings = SettingsHelper.GetInstance();
                // Set before the switch, so every key reaching it counts as handled, including
                // unmapped ones such as F7, which do nothing.
                handled = true;
                switch (e.KeyCode)
                {
                    case Keys.F1:
                        SwitchToScreen(settings.GetSetting("/Settings/PluginSettings/DefaultTVGuide", "TV Guide"));
                        break;
                    case Keys.F2:
                        PluginHelperFactory.GetPluginHelper().PlayLiveTV();
                        break;
                    case Keys.F3:
                        SwitchToScreen(settings.GetSetting("/Settings/PluginSettings/DefaultVideo", "Videos"));
                        break;
                    case Keys.F4:
                        SwitchToScreen(settings.GetSetting("/Settings/PluginSettings/DefaultMusic", "Music"));
                        break;
                    case Keys.F5:
                        SwitchToScreen(settings.GetSetting("/Settings/PluginSettings/DefaultPictures", "Pictures"));
                        break;
                    case Keys.F6:
                        SwitchToScreen(settings.GetSetting("/Settings/PluginSettings/DefaultRadio", "Search"));
                        break;
                    case Keys.F8:
                        SwitchToScreen(settings.GetSetting("/Settings/PluginSettings/DefaultRecordings", "Recordings"));
                        break;
                    case Keys.F9:
                        SwitchToScreen("Scheduler");
                        break;
                    case Keys.F10:
                        SwitchToScreen("What's New");
                        break;
                    default:
                        break;
                }
            }
            return handled;
        }
        #endregion
    }
}
