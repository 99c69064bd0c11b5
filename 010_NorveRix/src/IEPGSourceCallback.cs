namespace NorveRix
{
    /// <summary>
    /// Told by an EPG source's settings control when its choice of lineup changes the channels.
    /// </summary>
    public interface IEPGSourceCallback
    {
        void ReloadEPGSourceChannels();
    }
}
