using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using NorveRix;

namespace TalneNia.Extend
{
    /// <summary>
    /// The /service?method=... dispatcher. A method goes to the handler of its family, the text
    /// before its first '.' (session.login goes to the "session" handler). The web host builds the
    /// parameters with BuildParameters and has HandleRequest write the reply into a
    /// ServiceResponseStream over its response body.
    /// </summary>
    public class PluginFactory
    {
        private static PluginFactory singleton;
        private static object singletonLock = new object();

        private Dictionary<string, BaseRequestHandler> handlers = new Dictionary<string, BaseRequestHandler>();
        // Methods whose handler writes the reply body itself, by full method name.
        private Dictionary<string, Func<ServiceResponseStream, Dictionary<string, string>, string>> streamMethods = new Dictionary<string, Func<ServiceResponseStream, Dictionary<string, string>, string>>();

        private PluginFactory()
        {
            // Each handler's constructor also sets its own GetInstance().
            handlers["session"] = new SessionRequestHandler();
            handlers["recording"] = new RecordingRequestHandler();
            handlers["setting"] = new SettingsRequestHandler();
            handlers["system"] = SystemRequestHandler.GetInstance();
            handlers["channel"] = ChannelRequestHandler.GetInstance();
            handlers["vod"] = VODRequestHandler.GetInstance();

            streamMethods["recording.export"] = RecordingRequestHandler.GetInstance().ExportRecordings;
            streamMethods["recording.thumbnail"] = RecordingRequestHandler.GetInstance().StreamThumbnail;
            streamMethods["recording.artwork"] = RecordingRequestHandler.GetInstance().StreamArtwork;
            streamMethods["setting.device.export"] = SettingsRequestHandler.GetInstance().ExportDeviceTuning;
            streamMethods["channel.transcode.initiate"] = ChannelRequestHandler.GetInstance().StreamLive;
        }

        public static PluginFactory GetInstance()
        {
            lock (singletonLock)
            {
                if (singleton == null)
                {
                    singleton = new PluginFactory();
                }
                return singleton;
            }
        }

        /// <summary>
        /// The request parameters the handlers read: the query string's own (URL-decoded), then sid
        /// from the web session's session_authkey when the query has none, format=json when the
        /// client accepts JSON and names no format, client_ip, host_callback (the Host the client
        /// reached), user_agent, and body with bodyContentType when the request has a body.
        /// </summary>
        public Dictionary<string, string> BuildParameters(string queryString, string sessionAuthKey, string clientIP, string accept, string host, string userAgent, string body, string bodyContentType)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            if (queryString != null)
            {
                foreach (string pair in queryString.TrimStart('?').Split('&'))
                {
                    int equals = pair.IndexOf('=');
                    if (equals > 0)
                    {
                        parameters[pair.Substring(0, equals)] = WebUtility.UrlDecode(pair.Substring(equals + 1));
                    }
                }
            }
            if (!parameters.ContainsKey("sid") && sessionAuthKey != null)
            {
                parameters["sid"] = sessionAuthKey;
            }
            if (!parameters.ContainsKey("format") && accept != null && accept.Contains("application/json"))
            {
                parameters["format"] = "json";
            }
            parameters["client_ip"] = clientIP;
            if (host != null)
            {
                parameters["host_callback"] = host;
            }
            if (userAgent != null)
            {
                parameters["user_agent"] = userAgent;
            }
            if (!string.IsNullOrEmpty(body))
            {
                parameters["body"] = body;
                parameters["bodyContentType"] = bodyContentType ?? "";
            }
            return parameters;
        }

        /// <summary>
        /// Runs parameters["method"] and writes its reply: what the handler wrote itself, else the
        /// file it named (RETURN_FILE), else the attachment it made (RETURN_ATTACHMENT_*), else its
        /// reply text, typed by RETURN_CONTENT_TYPE or by its form. False when there is no such
        /// method or it gave nothing to send (the host answers 404).
        /// </summary>
        public bool HandleRequest(Dictionary<string, string> parameters, ServiceResponseStream response)
        {
            string method = parameters.ContainsKey("method") ? parameters["method"] : "";
            string reply;
            try
            {
                Func<ServiceResponseStream, Dictionary<string, string>, string> streamMethod;
                BaseRequestHandler handler;
                if (streamMethods.TryGetValue(method, out streamMethod))
                {
                    reply = streamMethod(response, parameters);
                }
                else if (handlers.TryGetValue(method.Split('.')[0], out handler))
                {
                    reply = handler.HandleRequest(method, parameters);
                }
                else
                {
                    Logger.Debug("No handler for method: " + method);
                    return false;
                }
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected error handling " + method + ": " + e.ToString());
                return false;
            }

            if (response.Started)
            {
                return true;
            }

            if (parameters.ContainsKey("RETURN_FILE"))
            {
                return SendFile(parameters["RETURN_FILE"], parameters.ContainsKey("RETURN_CONTENT_TYPE") ? parameters["RETURN_CONTENT_TYPE"] : "application/octet-stream", response);
            }

            if (parameters.ContainsKey("RETURN_ATTACHMENT_DATA"))
            {
                byte[] data = Encoding.UTF8.GetBytes(parameters["RETURN_ATTACHMENT_DATA"]);
                response.SetMimeType(parameters.ContainsKey("RETURN_ATTACHMENT_TYPE") ? parameters["RETURN_ATTACHMENT_TYPE"] : "application/octet-stream", data.Length, null);
                response.SetHeader("Content-Disposition", "attachment;filename=" + parameters["RETURN_ATTACHMENT_FILENAME"]);
                return response.Write(data, 0, data.Length);
            }

            if (reply == null)
            {
                return false;
            }

            string contentType;
            if (parameters.ContainsKey("RETURN_CONTENT_TYPE"))
                contentType = parameters["RETURN_CONTENT_TYPE"];
            else if (reply.StartsWith("#EXTM3U"))
                contentType = "application/x-mpegURL";
            else if (reply.StartsWith("<"))
                contentType = "text/xml; charset=utf-8";
            else if (reply.StartsWith("{") || reply.StartsWith("["))
                contentType = "application/json; charset=utf-8";
            else
                contentType = "text/plain; charset=utf-8";

            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            response.SetMimeType(contentType, bytes.Length, null);
            return response.Write(bytes, 0, bytes.Length);
        }

        private bool SendFile(string filename, string contentType, ServiceResponseStream response)
        {
            try
            {
                using (FileStream file = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    response.SetMimeType(contentType, file.Length, null);
                    byte[] buffer = new byte[65536];
                    int read;
                    while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (!response.Write(buffer, 0, read))
                            break;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("Unable to send " + filename + ": " + e.Message);
                return false;
            }
        }
    }
}
