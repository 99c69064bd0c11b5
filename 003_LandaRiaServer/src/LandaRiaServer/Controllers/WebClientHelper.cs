using System;
using System.Collections.Generic;
using System.Drawing;
using LandaRia.Players;
using NorveRix;
using NorveRix.Players;
using NorveRix.Utility;

namespace LandaRiaServer.Controllers
{
    /// <summary>
    /// Web sessions of the client UI (/activity): one UIController per session id. A request may
    /// carry one input (click, dblclick or touchmove as "x,y" in percent of the screen, key as a
    /// key code, keypress as a character, media as the player's event text); the reply is the
    /// controller's next activity, or with "frame" the screen as a PNG.
    /// </summary>
    public class WebClientHelper : FrontEndServices
    {
        private static Dictionary<string, WebClientHelper> sessions = new Dictionary<string, WebClientHelper>();
        private static TimeSpan idleTimeout = TimeSpan.FromMinutes(10);

        private UIController uiController;
        private string sid;
        private DateTime lastAccess = DateTime.Now;

        private WebClientHelper(string sid)
        {
            this.sid = sid;
            this.uiController = new UIController(this, sid);
            this.uiController.SetClientIdentifier("webclient:" + sid);
        }

        /// <summary>
        /// The session's helper (parameters["sid"], an active session), made on its first request.
        /// Players of web sessions report to the page, so every proxy is a NullPlaybackProxy.
        /// </summary>
        public static WebClientHelper GetInstance(Dictionary<string, string> parameters)
        {
            string sid = parameters["sid"];
            lock (sessions)
            {
                WebClientHelper helper;
                if (!sessions.TryGetValue(sid, out helper))
                {
                    PlaybackProxyFactory.SetFactory(new WebClientPlaybackProxyFactory());
                    Logger.Debug("New web client session");
                    helper = new WebClientHelper(sid);
                    sessions[sid] = helper;
                }
                helper.lastAccess = DateTime.Now;
                return helper;
            }
        }

        /// <summary>
        /// True when the UI of session sid has handed its page this file to play.
        /// </summary>
        public static bool Offers(string sid, string file)
        {
            lock (sessions)
            {
                WebClientHelper helper;
                return sessions.TryGetValue(sid, out helper) && helper.uiController.OffersFile(file);
            }
        }

        public string GetActivity(Dictionary<string, string> parameters)
        {
            lock (this)
            {
                SessionHelper.SetSession(sid);
                uiController.AssociateHelpers();
                if (parameters.ContainsKey("click"))
                    uiController.ClientClick(ToPoint(parameters["click"]));
                else if (parameters.ContainsKey("dblclick"))
                    uiController.ClientDblClick(ToPoint(parameters["dblclick"]));
                else if (parameters.ContainsKey("touchmove"))
                    uiController.ClientTouchMove(ToPoint(parameters["touchmove"]));
                else if (parameters.ContainsKey("media"))
                    uiController.ClientMediaEvent("media=" + parameters["media"]);
                else if (parameters.ContainsKey("key"))
                    uiController.OnKeyDown(new KeyEventArgs((Keys)int.Parse(parameters["key"])));
                else if (parameters.ContainsKey("keypress") && parameters["keypress"].Length > 0)
                    uiController.OnKeyPress(new KeyPressEventArgs(parameters["keypress"][0]));
                return uiController.GetActivity(parameters);
            }
        }

        public byte[] GetFrame(int width, int height)
        {
            lock (this)
            {
                SessionHelper.SetSession(sid);
                uiController.AssociateHelpers();
                return UiRenderer.RenderPng(uiController.GetRenderList(), width, height);
            }
        }

        private static Point ToPoint(string xy)
        {
            string[] parts = xy.Split(',');
            return new Point(int.Parse(parts[0]), int.Parse(parts[1]));
        }

        /// <summary>
        /// Run on the server's timer: sessions with no request for the idle time are shut down.
        /// </summary>
        public static void CheckForExpiredUIClientSessions()
        {
            lock (sessions)
            {
                foreach (string sid in new List<string>(sessions.Keys))
                {
                    if (sessions[sid].lastAccess + idleTimeout < DateTime.Now)
                    {
                        Logger.Debug("Web client session expired");
                        sessions[sid].uiController.Shutdown();
                        sessions.Remove(sid);
                    }
                }
            }
        }

        public void Render(bool forceRender)
        {
            // The page polls for what to draw; nothing is pushed.
        }
    }

    /// <summary>
    /// The playback back end of web sessions: the page plays the media, the proxy keeps its state.
    /// </summary>
    public class WebClientPlaybackProxyFactory : IPlaybackProxyFactory
    {
        public IPlaybackProxy StartVideoPlaybackProxy(string windowTarget, string filename, out string reason)
        {
            reason = null;
            return new NullPlaybackProxy(filename);
        }

        public IPlaybackProxy StartMusicPlayerbackProxy(string windowTarget, string filename)
        {
            return new NullPlaybackProxy(filename);
        }

        public IPlaybackProxy StartLiveStreamPlaybackProxy(string windowTarget, string filename, int serviceType, out string reason)
        {
            reason = null;
            return new NullPlaybackProxy(filename);
        }

        public bool SupportsLiveSwitching()
        {
            return false;
        }
    }
}
