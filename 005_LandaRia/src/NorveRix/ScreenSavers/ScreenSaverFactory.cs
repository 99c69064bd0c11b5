/*
 * Builds a new screen saver instance whose type matches the ActiveScreenSaver setting, which is
 * read again on every call.
 */
using NorveRix;

namespace NorveRix.ScreenSavers
{
    public class ScreenSaverFactory
    {
        public static IScreenPlugin GetScreenSaver()
        {

            // When the setting is absent it defaults to "None", which matches no case, so the
            // method falls through.
            string screenSaverType = SettingsHelper.GetInstance().GetSetting("/Settings/ScreenSaver/ActiveScreenSaver", "None");
            switch (screenSaverType)
            {
                case "CutOut":
                    return new LandaRia.ScreenSavers.CutOut();

                case "FixedImage":
                    return new LandaRia.ScreenSavers.FixedImage();

                case "FullscreenRandomPhoto":
                    return new LandaRia.ScreenSavers.FullscreenRandomPhoto();

                case "RandomPhoto":
                    return new LandaRia.ScreenSavers.RandomPhoto();

                case "Blank":
                    return new LandaRia.ScreenSavers.Blank();
            }
            // Any unrecognised name, including the "None" default, yields null, so callers must
            // handle a missing screen saver.
            return null;
        }
    }
}
