/*
 * Maps function keys to global navigation: F2 starts live TV, and F1, F3 to F6 and F8 open screens
 * whose names come from settings, with fallback defaults. Alt combinations, and every key while a
 * playback proxy exists, are reported as unhandled.
 */
using System.Windows.Forms;
using NorveRix;
using NorveRix.Controls;


namespace LandaRia.Utility
{
  public class SpecialKeys
  {

    private static void SwitchToScreen(string name)
    {
      // Any open popup is closed first, even if the screen lookup that follows finds nothing.
      if (PluginHelperFactory.GetPluginHelper().GetActivePopup() != null)
      {
        PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
      }

      IScreenPlugin screen = PluginRegistry.GetInstance().GetScreenPlugin(name);
			if (screen != null)
			{
				PluginHelperFactory.GetPluginHelper().ActivateScreen(screen);
			}
		}

    public static bool HandleSpecialKeys(KeyEventArgs e)
    {
      if (e.Alt)
      {
        // pass through to any application within LandaRia e.g. K-Lite codec settings
        return false;
      }

      bool retval = false;
      if (PluginHelperFactory.GetPluginHelper().GetPlaybackProxy() == null)
      {
        SettingsHelper settings = SettingsHelper.GetInstance();
        retval = true;
        switch (e.KeyCode)
        {
          case Keys.F1:
            SwitchToScreen(settings.GetSetting(@"/Settings/Plugins/DefaultTVGuide", "TV Guide"));
            break;
          case Keys.F2:
            PluginHelperFactory.GetPluginHelper().PlayLiveTV();
            break;
          case Keys.F3:
            SwitchToScreen(settings.GetSetting(@"/Settings/Plugins/DefaultVideo", "Videos"));
            break;
          case Keys.F4:
            SwitchToScreen(settings.GetSetting(@"/Settings/Plugins/DefaultMusic", "Music"));
            break;
          case Keys.F5:
						SwitchToScreen(settings.GetSetting(@"/Settings/Plugins/DefaultPictures", "Pictures"));
            break;
          case Keys.F6:
            // F6 defaults to "none", so it switches only if a screen of that name is registered.
            SwitchToScreen(settings.GetSetting(@"/Settings/Plugins/DefaultRadio", "none"));
			  break;
          case Keys.F8:
            SwitchToScreen(settings.GetSetting(@"/Settings/Plugins/DefaultRecordings", "Recordings"));
            break;
          // F7 and all other keys are reported as unhandled.
          default:
            retval = false;
            break;
        }
      }

      return retval;
    }
  }
}
