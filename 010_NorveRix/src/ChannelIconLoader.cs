namespace NorveRix
{
    /// <summary>
    /// Turns a channel icon file into the image object the front end draws (Channel.Icon).
    /// </summary>
    public abstract class ChannelIconLoader
    {
        public abstract object Load(string filename);
    }
}
