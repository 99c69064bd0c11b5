/*
 * Public class with only an empty parameterless constructor and no other members.
 */
using NorveRix;
using Mpeg2Analayser;

namespace Native
{
    public class MediaInfo
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public MediaInfo()
        {
        }
    }
}
