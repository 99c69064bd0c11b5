/*
 * Exposes one static method that ignores both string arguments and returns a new, empty Channel
 * list.
 */
using System.Collections.Generic;
using NorveRix;

namespace TalneNia.Recorders
{
    public class IPTVImportHelper
    {
        public static List<Channel> GetChannelsFromM3U(string m3u, string xmltv)
        {            
            var result = new List<Channel>();
            return result;
        }
    }
}
