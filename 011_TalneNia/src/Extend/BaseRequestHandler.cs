/*
 * Shared base for the service request handlers: subclasses implement HandleRequest and use these
 * helpers to check a session and to build replies. Each reply comes in one of two forms, chosen
 * per request by IsJSON: an XML document under an rsp element, or a single JSON object. Both forms
 * carry a stat field. ErrorResponse builds an error reply whole from a ServiceResponseCode and a
 * message. An ok reply is built step by step with BeginResponse, AddToResponse and EndResponse on
 * one StringBuilder, whose first character tells the later calls which form it holds. Text values
 * pass through EscapeForXML or EscapeForJSON, and ToJSON and ToXML render channel lists as
 * fragments to embed in a reply.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Text;
using NorveRix;

namespace TalneNia.Extend
{
    /// <summary>
    /// Base of the /service request handlers. A reply is XML (&lt;rsp stat="ok"&gt;, or
    /// &lt;rsp stat="failed"&gt; holding &lt;err code msg /&gt;), or JSON when the request
    /// carries format=json.
    /// </summary>
    public abstract class BaseRequestHandler
    {
        protected SecurityHelper securityHelper = SecurityHelper.GetInstance();
        // The last session each client device (uid) used.
        protected Dictionary<string, string> deviceLastSession = new Dictionary<string, string>();

        public abstract string HandleRequest(string method, Dictionary<string, string> parameters);

        protected static bool IsJSON(Dictionary<string, string> parameters)
        {
            // Only the exact value "json" selects JSON. A null dictionary, as
            // NotImplementedResponse passes, or any other value such as "JSON" gives XML.
            return parameters != null && parameters.ContainsKey("format") && parameters["format"] == "json";
        }

        public bool SessionIsActive(Dictionary<string, string> parameters)
        {
            // Unlike IsJSON, this needs a non-null dictionary. Without a sid there is nothing to
            // check, so the session counts as inactive.
            if (!parameters.ContainsKey("sid"))
                return false;
            // A request made in-process (a temp session's scan) has no client_ip: it is this machine.
            string clientIP = parameters.ContainsKey("client_ip") ? parameters["client_ip"] : "127.0.0.1";
            return securityHelper.CheckSIDActive(clientIP, parameters["sid"]);
        }

        public bool IsEmby(Dictionary<string, string> parameters)
        {
            // The match is case-sensitive and on a substring, so any user agent containing "Emby"
            // counts. A missing user_agent gives false.
            return parameters.ContainsKey("user_agent") && parameters["user_agent"].Contains("Emby");
        }

        public string OKResponse(Dictionary<string, string> parameters)
        {
            // This is an ok reply with no fields: an empty rsp element in XML, or {"stat":"ok"}
            // followed by CRLF in JSON.
            return EndResponse(BeginResponse(parameters));
        }

        private string ErrorResponse(ServiceResponseCode code, string message, Dictionary<string, string> parameters)
        {
            if (IsJSON(parameters))
                return "{\"stat\":\"failed\",\"code\":" + ((int)code).ToString() + ",\"msg\":\"" + EscapeForJSON(message) + "\"}\r\n";

            string response = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
            response += "<rsp stat=\"failed\">\r\n";
            // The message sits inside an attribute value. SecurityElement.Escape also escapes
            // quotes, so a quote in the message cannot end the attribute early.
            response += "  <err code=\"" + ((int)code).ToString() + "\" msg=\"" + EscapeForXML(message) + "\" />\r\n";
            response += "</rsp>\r\n";
            return response;
        }

        public string InvalidSessionResponse(Dictionary<string, string> parameters)
        {
            return ErrorResponse(ServiceResponseCode.InvalidSession, "Invalid session", parameters);
        }

        public string InvalidArgsResponse(Dictionary<string, string> parameters)
        {
            return ErrorResponse(ServiceResponseCode.InvalidArguments, "Invalid arguments", parameters);
        }

        public string NotAllowedResponse(Dictionary<string, string> parameters)
        {
            return ErrorResponse(ServiceResponseCode.NotAllowed, "Not allowed", parameters);
        }

        public string NoTunerResponse(Dictionary<string, string> parameters)
        {
            return ErrorResponse(ServiceResponseCode.NoTunerAvailable, "No tuner is available at the specified time.", parameters);
        }

        public string NotImplementedResponse()
        {
            // No parameters are available here, so this error reply is always XML.
            return ErrorResponse(ServiceResponseCode.NotImplemented, "Not implemented", null);
        }

        public string UnexpectedErrorResponse(string message, Dictionary<string, string> parameters, int code = (int)ServiceResponseCode.UnexpectedError)
        {
            // The int is cast as it stands, so a number that names no ServiceResponseCode member
            // is still written out as that number.
            return ErrorResponse((ServiceResponseCode)code, message, parameters);
        }

        /// <summary>
        /// An ok reply built field by field: BeginResponse, AddToResponse for each, EndResponse.
        /// A JSON reply starts with '{', which is how the later calls tell the two apart.
        /// </summary>
        public StringBuilder BeginResponse(Dictionary<string, string> parameters)
        {
            if (IsJSON(parameters))
                return new StringBuilder("{\"stat\":\"ok\"");
            return new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n<rsp stat=\"ok\">\r\n");
        }

        public void AddToResponse(StringBuilder response, string key, string value)
        {
            // The builder must come from BeginResponse. The XML form begins with '<' and the JSON
            // form with '{', and an empty builder would throw on this index.
            if (response[0] == '{')
                response.Append(",\"").Append(EscapeForJSON(key)).Append("\":\"").Append(EscapeForJSON(value)).Append("\"");
            else
                response.Append("  <").Append(key).Append(">").Append(EscapeForXML(value)).Append("</").Append(key).Append(">\r\n");
        }

        public void AddToResponse(StringBuilder response, string key, int value)
        {
            AddRawToResponse(response, key, value.ToString());
        }

        public void AddToResponse(StringBuilder response, string key, bool value)
        {
            // bool.ToString gives "True" or "False". Lowercasing turns these into the JSON
            // literals true and false, and the same text is used in XML.
            AddRawToResponse(response, key, value.ToString().ToLower());
        }

        private void AddRawToResponse(StringBuilder response, string key, string value)
        {
            if (response[0] == '{')
                response.Append(",\"").Append(EscapeForJSON(key)).Append("\":").Append(value);
            else
                response.Append("  <").Append(key).Append(">").Append(value).Append("</").Append(key).Append(">\r\n");
        }

        public string EndResponse(StringBuilder response)
        {
            // This closes whichever form BeginResponse opened: a closing brace for JSON, or the
            // closing rsp tag for XML, each followed by CRLF.
            if (response[0] == '{')
                return response.Append("}\r\n").ToString();
            return response.Append("</rsp>\r\n").ToString();
        }

        public string EscapeForXML(string text)
        {
            // Null becomes an empty string, so a missing value yields an empty element or
            // attribute.
            if (text == null)
                return "";
            return SecurityElement.Escape(text);
        }

        public string EscapeForJSON(int value)
        {
            return value.ToString();
        }

        public string EscapeForJSON(string text)
        {
            if (text == null)
                return "";
            StringBuilder escaped = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '"': escaped.Append("\\\""); break;
                    case '\\': escaped.Append("\\\\"); break;
                    case '\n': escaped.Append("\\n"); break;
                    case '\r': escaped.Append("\\r"); break;
                    case '\t': escaped.Append("\\t"); break;
                    default:
                        if (c < ' ')
                            escaped.Append("\\u").Append(((int)c).ToString("x4"));
                        else
                            escaped.Append(c);
                        break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Channels as a "channels" member, to go inside a JSON object.
        /// </summary>
        public string ToJSON(List<Channel> channels)
        {
            StringBuilder result = new StringBuilder("\"channels\": [\r\n");
            for (int i = 0; i < channels.Count; i++)
            {
                // A separator goes before every element but the first, so two channels give
                // "{...},\r\n  {...}". An empty list gives an empty array.
                if (i > 0)
                    result.Append(",\r\n");
                // The OID is appended unquoted, as a JSON number. The name and formatted number
                // are escaped strings.
                result.Append("  {\"id\": ").Append(channels[i].OID).Append(", \"name\": \"").Append(EscapeForJSON(channels[i].Name));
                result.Append("\", \"numberFormatted\": \"").Append(EscapeForJSON(channels[i].FormattedNumber));
                // The tuning summary setting.scan.save matches a scanned channel by.
                result.Append("\", \"details\": \"").Append(EscapeForJSON(channels[i].Mappings.Count > 0 ? channels[i].Mappings[0].ReadableSummary(false) : "")).Append("\"}");
            }
            // The result has no enclosing braces. GetChannelList, for example, wraps it as
            // {"stat":"ok", ... }.
            return result.Append("\r\n]\r\n").ToString();
        }

        /// <summary>
        /// Channels as &lt;channel&gt; elements, to go inside &lt;rsp&gt;.
        /// </summary>
        public string ToXML(List<Channel> channels)
        {
            // An empty list returns an empty string, which leaves the rsp element with no channel
            // children. Unlike ToJSON, this form carries no tuning details.
            StringBuilder result = new StringBuilder();
            foreach (Channel channel in channels)
            {
                result.Append("  <channel>\r\n");
                result.Append("    <id>").Append(channel.OID).Append("</id>\r\n");
                result.Append("    <name>").Append(EscapeForXML(channel.Name)).Append("</name>\r\n");
                result.Append("    <formatted-number>").Append(EscapeForXML(channel.FormattedNumber)).Append("</formatted-number>\r\n");
                result.Append("  </channel>\r\n");
            }
            return result.ToString();
        }
    }
}
