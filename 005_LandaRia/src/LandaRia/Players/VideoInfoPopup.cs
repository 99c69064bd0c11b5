namespace LandaRia.Players
{
    using System;
    using NorveRix.Base;
    using NorveRix;

    /// <summary>
    /// Info overlay that any key or autoHideTime dismisses.
    /// </summary>
    class VideoInfoPopup : SimplePopup
    {
        bool forceRendering = false;
        DateTime autoHideTime;        
        public override bool OnKeyDown(KeyEventArgs e)
        {
            // The screen is activated with null before the key is passed on.
            PluginHelperFactory.GetPluginHelper().ActivateScreen(null);
            return base.OnKeyDown(e);
        }

        public override bool NeedsRendering()
        {
            // Once autoHideTime passes, the popup hides itself and stops rendering.
            if (autoHideTime < DateTime.Now)
            {
                PluginHelperFactory.GetPluginHelper().ActivateScreen(null);
                return false;
            }
            if (backgroundUiStatic.NeedsRendering())
            {
                return true;
            }
            if (forceRendering)
            {
                forceRendering = false;
                return true;
            }
            return true;
        }

    }
}
