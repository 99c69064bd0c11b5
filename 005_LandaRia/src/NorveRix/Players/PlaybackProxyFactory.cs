/*
 * Static entry point that forwards playback requests to one IPlaybackProxyFactory registered
 * through SetFactory. SetFactory must run before any other member is called, because each of them
 * dereferences the stored factory and would throw a NullReferenceException while it is null.
 */
using NorveRix.Players;
using System;
using System.Linq;

namespace NorveRix.Players
{
    public class PlaybackProxyFactory
    {
        /// <summary>
        /// Shared by every static member, and replaced whole on each SetFactory call.
        /// </summary>
        private static IPlaybackProxyFactory proxyFactory;

        public const string WINDOW_DEFAULT = "default";
        public const string WINDOW_INSET = "inset";
        public const string WINDOW_NONE = "none";

        public static void SetFactory(IPlaybackProxyFactory factory)
        {
            proxyFactory = factory;
        }

        public static bool IsUIClient()
        {
            // Decides by the simple runtime type name of the registered factory: any type whose
            // name contains "WebClient" counts as a UI client, so a type named MyWebClientFactory
            // returns true.
            if (proxyFactory.GetType().Name.Contains("WebClient"))
            {
                return true;
            }
            return false;
        }

        public static IPlaybackProxy StartVideoPlaybackProxy(string windowTarget, string filename, out string reason)
        {
            // The reason text comes straight from the registered factory's out parameter, and this
            // wrapper adds nothing to it.
            return proxyFactory.StartVideoPlaybackProxy(windowTarget, filename, out reason);
        }

        public static IPlaybackProxy StartMusicPlayerbackProxy(string windowTarget, string filename)
        {
            return proxyFactory.StartMusicPlayerbackProxy(windowTarget, filename);
        }

        public static IPlaybackProxy StartLiveStreamPlaybackProxy(string windowTarget, string filename, int serviceType, out string reason)
        {
            return proxyFactory.StartLiveStreamPlaybackProxy(windowTarget, filename, serviceType, out reason);
        }

        public static bool SupportsLiveSwitching()
        {
            return proxyFactory.SupportsLiveSwitching();
        }
    }
}
