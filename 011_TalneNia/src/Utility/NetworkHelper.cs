/*
 * Classifies a client address string as local by prefix matching. It accepts IPv4 loopback and
 * private ranges, the same ranges in IPv4-mapped IPv6 form, and IPv6 loopback, link-local and
 * unique-local prefixes.
 */
using System.Text.RegularExpressions;

namespace TalneNia.Utility
{
    public class NetworkHelper
    {
        public static bool IsLocalAddress(string clientIP)
        {
            Regex localPattern = new Regex("(^127\\.0\\.0\\.1)|(^10\\.)|(^172\\.1[6-9]\\.)|(^172\\.2[0-9]\\.)|(^172\\.3[0-1]\\.)|(^192\\.168\\.)");
            Match match = localPattern.Match(clientIP);
            if (match.Success == true)
            {
                return true;
            }
            if (clientIP.Contains(":") == true)
            {
                if (clientIP.ToLower().StartsWith("::ffff:") == true && localPattern.Match(clientIP.Substring(7)).Success == true)
                {
                    return true;
                }
                // Only strings containing a colon reach these IPv6 prefix checks.
                if (clientIP.ToLower().StartsWith("fe") == true || clientIP.ToLower().StartsWith("fd") == true || clientIP.ToLower().StartsWith("fc") == true)
                {
                    return true;
                }
                if (clientIP.ToLower().StartsWith("::1") == true || clientIP.ToLower().StartsWith("fe80:") == true)
                {
                    return true;
                }
            }   
            return false;
        }
    }
}
