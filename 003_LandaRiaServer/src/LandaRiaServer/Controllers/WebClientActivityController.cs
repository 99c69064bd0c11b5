using Microsoft.AspNetCore.Mvc;
using NorveRix;
using System;
using System.Collections.Generic;
using TalneNia.Extend;

namespace LandaRiaServer.Controllers
{
    [Route("/activity")]
    public class WebClientActivityController : Controller
    {
        [HttpGet]
        public ActionResult Get()
        {
            var parameters = new Dictionary<string, string>();
            if (Request.QueryString.HasValue)
            {
                // Value begins with '?', which Substring(1) removes.
                parameters = GetParameters(Request.QueryString.Value.Substring(1));
                // The session's stored auth key is used only when the request has a query string
                // but no "sid"; a "sid" given in the request always wins.
                if (!parameters.ContainsKey("sid"))
                {
                    byte[]? sessionId = null;
                    if (HttpContext.Session.TryGetValue("session_authkey", out sessionId))
                    {
                        // The session stores the key as UTF-8 bytes, so it is decoded back to text
                        // here.
                        parameters["sid"] = System.Text.Encoding.UTF8.GetString(sessionId);
                    }
                }
            }
            // Without an active session (a web login) there is no UI session.
            if (!parameters.ContainsKey("sid") || !SecurityHelper.GetInstance().CheckSIDActive(HttpContext.Connection.RemoteIpAddress.ToString(), parameters["sid"]))
            {
                return Unauthorized();
            }

            WebClientHelper helper = WebClientHelper.GetInstance(parameters);
            if (parameters.ContainsKey("frame"))
            {
                return File(helper.GetFrame(1280, 720), "image/png");
            }
            return Content(helper.GetActivity(parameters));
        }

        private Dictionary<string, string> GetParameters(string queryString)
        {
            var parameters = new Dictionary<string, string>();

            try
            {
                string[] parts = queryString.Split('&');
                foreach (var part in parts)
                {
                    // Pairs with no '=' or more than one '=' are dropped; a repeated key keeps its
                    // last value.
                    string[] keyValue = part.Split('=');
                    if (keyValue.Length == 2)
                    {
                        var key = keyValue[0];
                        var value = System.Web.HttpUtility.UrlDecode(keyValue[1]);
                        parameters[key] = value;
                        // The "sid" value is masked so the session key never reaches the log.
                        Logger.Verbose(" - " + key + ": " + (key == "sid" ? "***" : value));
                    }
                }
            }
            catch (Exception) { }

            return parameters;
        }
    }
}
