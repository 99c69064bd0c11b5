namespace NorveRix
{
    /// <summary>
    /// A plug-in with settings of its own hands the settings screen its page.
    /// </summary>
    public interface IPluginConfiguration
    {
        SettingsPage GetSettingsPage();
    }
}
