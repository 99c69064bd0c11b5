/*
 * Defines a plugin class that inherits everything from NewStyleButtonListPlugin and adds nothing.
 */
using TalneNia;
using NorveRix.Base;

namespace NorveRix.TV
{
    public class VideoOnDemand : NewStyleButtonListPlugin
    {
        public VideoOnDemand() : base()
        { }
    }
}
