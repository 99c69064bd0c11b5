using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using NorveRix;
using TalneNia.Extend;
using TalneNia.Utility;

namespace LandaRiaServer.Controllers
{
    /// <summary>
    /// /service?method=... (and /service/services?method=..., the form other servers call): the
    /// request API, answered by PluginFactory. Also the playback addresses the client UI and the
    /// request API hand out, /stream and /live, for an active session.
    /// </summary>
    [Route("/service")]
    public class ServiceController : Controller
    {
        [Route("")]
        [Route("services")]
        [AcceptVerbs("GET", "POST")]
        public void Service()
        {
            string body = new StreamReader(Request.Body, Encoding.UTF8).ReadToEnd();
            Reply(Parameters(body));
        }

        /// <summary>
        /// /stream?f=&lt;file&gt;[&amp;seek=&lt;second&gt;]: a file the session's UI handed its page (the
        /// page's login is its UI session), with ranges; seek starts it at that second.
        /// </summary>
        [HttpGet("/stream")]
        public ActionResult Stream()
        {
            var parameters = Parameters(null);
            if (!ChannelRequestHandler.GetInstance().SessionIsActive(parameters))
                return Unauthorized();
            string file = parameters.ContainsKey("f") ? parameters["f"] : null;
            if (!WebClientHelper.Offers(parameters["sid"], file))
                return NotFound();
            if (parameters.ContainsKey("seek") && !Request.Headers.ContainsKey("Range"))
            {
                // The byte the file's timing gives the second, else its share of the length, at a
                // packet start.
                int seek = int.Parse(parameters["seek"]);
                TimingHelper timing = TimingHelper.GetTimingHelper(file);
                long offset = timing != null ? (long)timing.GetOffset(seek) : (long)(new FileInfo(file).Length / MediaHelper.GetDuration(file) * seek);
                Request.Headers["Range"] = "bytes=" + (offset / 188 * 188) + "-";
            }
            string mime;
            if (!new FileExtensionContentTypeProvider().TryGetContentType(file, out mime))
                mime = "application/octet-stream";
            return PhysicalFile(file, mime, true);
        }

        /// <summary>
        /// /live?recording=&lt;oid&gt;: the recording's file, with ranges. /live?channel=&lt;number&gt; or
        /// channel_id=&lt;oid&gt;: the channel live for the session, as channel.transcode.initiate sends it.
        /// </summary>
        [HttpGet("/live")]
        public ActionResult Live()
        {
            var parameters = Parameters(null);
            if (!ChannelRequestHandler.GetInstance().SessionIsActive(parameters))
                return Unauthorized();
            if (parameters.ContainsKey("recording"))
            {
                ScheduledRecording recording = ScheduledRecording.LoadByOID(int.Parse(parameters["recording"]));
                return recording == null ? NotFound() : PhysicalFile(recording.Filename, "video/MP2T", true);
            }
            Channel channel = parameters.ContainsKey("channel") ? Channel.LoadAll().Find(c => c.FormattedNumber == parameters["channel"]) : null;
            if (channel != null)
                parameters["channel_id"] = channel.OID.ToString();
            // The channel's own stream: a fast264 stream reads this address, and its profile here
            // would start another one reading it again.
            parameters.Remove("profile");
            parameters["method"] = "channel.transcode.initiate";
            Reply(parameters);
            return new EmptyResult();
        }

        private Dictionary<string, string> Parameters(string body)
        {
            byte[] sid = null;
            HttpContext.Session.TryGetValue("session_authkey", out sid);
            // The address as Startup's login gate records it: IPv4 callers without the ::ffff: form.
            IPAddress remote = HttpContext.Connection.RemoteIpAddress;
            string ip = (remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote).ToString();

            return PluginFactory.GetInstance().BuildParameters(Request.QueryString.Value, sid == null ? null : Encoding.UTF8.GetString(sid), ip,
                Request.Headers["Accept"], Request.Host.Value, Request.Headers["User-Agent"], body, Request.ContentType);
        }

        private void Reply(Dictionary<string, string> parameters)
        {
            var response = new ServiceResponseStream(Response.Body, HttpContext.RequestAborted);
            response.Starting += r =>
            {
                Response.StatusCode = r.StatusCode;
                Response.ContentType = r.MimeType;
                if (r.Length >= 0)
                    Response.ContentLength = r.Length;
                foreach (var header in r.Headers)
                    Response.Headers[header.Key] = header.Value;
            };
            if (!PluginFactory.GetInstance().HandleRequest(parameters, response) && !response.Started)
                Response.StatusCode = 404;
        }
    }
}
