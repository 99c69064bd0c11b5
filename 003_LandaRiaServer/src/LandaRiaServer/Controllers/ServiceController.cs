/*
 * Answers the request API by gathering the session's auth key, the request body, the caller's
 * address and a few headers into the parameters PluginFactory builds, then letting PluginFactory
 * handle the request. The reply streams through a ServiceResponseStream over the response body.
 * Its Starting event copies status, content type, length and headers onto the HTTP response before
 * the first body bytes go out.
 */
using System.IO;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using TalneNia.Extend;

namespace LandaRiaServer.Controllers
{
    /// <summary>
    /// /service?method=... (and /service/services?method=..., the form other servers call): the
    /// request API, answered by PluginFactory.
    /// </summary>
    [Route("/service")]
    public class ServiceController : Controller
    {
        [Route("")]
        [Route("services")]
        [AcceptVerbs("GET", "POST")]
        public void Service()
        {
            byte[] sid = null;
            // sid stays null when the session holds no auth key, and BuildParameters is then
            // passed null rather than a string.
            HttpContext.Session.TryGetValue("session_authkey", out sid);
            // The whole body is read as UTF-8 before handling, so a GET without a body gives an
            // empty string.
            string body = new StreamReader(Request.Body, Encoding.UTF8).ReadToEnd();
            // The address as Startup's login gate records it: IPv4 callers without the ::ffff: form.
            IPAddress remote = HttpContext.Connection.RemoteIpAddress;
            string ip = (remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote).ToString();

            var parameters = PluginFactory.GetInstance().BuildParameters(Request.QueryString.Value, sid == null ? null : Encoding.UTF8.GetString(sid), ip,
                Request.Headers["Accept"], Request.Host.Value, Request.Headers["User-Agent"], body, Request.ContentType);
            var response = new ServiceResponseStream(Response.Body, HttpContext.RequestAborted);
            // Headers can only be set before the body starts, so they are copied in this event,
            // not after HandleRequest returns.
            response.Starting += r =>
            {
                Response.StatusCode = r.StatusCode;
                Response.ContentType = r.MimeType;
                // A negative Length means the size is unknown, and ContentLength is then left
                // unset.
                if (r.Length >= 0)
                    Response.ContentLength = r.Length;
                foreach (var header in r.Headers)
                    Response.Headers[header.Key] = header.Value;
            };
            // A 404 is set only if the request went unhandled and nothing was started, because
            // once the body has begun the status can no longer change.
            if (!PluginFactory.GetInstance().HandleRequest(parameters, response) && !response.Started)
                Response.StatusCode = 404;
        }
    }
}
