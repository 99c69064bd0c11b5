/*
 * Answers system.status by appending server state to the response that BeginResponse starts, in
 * JSON when the buffer begins with '{' and in XML otherwise. It reports the version setting, the
 * UTC time and the free space of the recording directory, or -1 when that can't be read.
 * Per-device counts come from the status XML that RecordingServiceProxy returns. The guide sources
 * are whatever SetXMLSources last stored. GetInstance creates a handler on its first call, and
 * each constructor call replaces the shared instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using NorveRix;

namespace TalneNia.Extend
{
    /// <summary>
    /// system.* requests: system.status, the server's state as the clients poll it.
    /// </summary>
    public class SystemRequestHandler : BaseRequestHandler
    {
        /// <summary>
        /// Each constructor call overwrites this, so GetInstance returns the most recently built
        /// handler.
        /// </summary>
        private static SystemRequestHandler singleton;
        private static object singletonLock = new object();
        // XMLTV guide sources by lineup id, as the settings pages last listed them.
        private Dictionary<string, string> xmlSources = new Dictionary<string, string>();

        public SystemRequestHandler()
        {
            // GetInstance relies on this side effect and discards the reference that new returns.
            singleton = this;
        }

        public static SystemRequestHandler GetInstance()
        {
            lock (singletonLock)
            {
                // Callers outside the request API may come first.
                if (singleton == null)
                    new SystemRequestHandler();
                return singleton;
            }
        }

        public void SetXMLSources(Dictionary<string, string> sources)
        {
            lock (xmlSources)
            {
                // Stores a copy, so later changes to the caller's dictionary don't reach status
                // responses.
                xmlSources = new Dictionary<string, string>(sources);
            }
        }

        public override string HandleRequest(string method, Dictionary<string, string> parameters)
        {
            switch (method)
            {
                case "system.status":
                    return GetStatus(parameters);
            }
            // Any method name other than system.status gets null.
            return null;
        }

        /// <summary>
        /// The version, the free space in the recording directory, each capture source with the
        /// number of recordings and live streams it is running, and the XMLTV guide sources.
        /// </summary>
        public string GetStatus(Dictionary<string, string> parameters)
        {
            if (!SessionIsActive(parameters))
                return InvalidSessionResponse(parameters);

            StringBuilder response = BeginResponse(parameters);
            AddToResponse(response, "version", SettingsHelper.GetInstance().GetSetting("/Settings/Version/CurrentVersion", "0.0.0"));
            // In this pattern T and Z are not format specifiers, so they are copied literally
            // after the UTC fields.
            AddToResponse(response, "time", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"));
            long freeSpace = -1;
            try
            {
                // The directory is made by the first recording; until then its nearest parent counts.
                string directory = Path.GetFullPath(RecordingService.GetRecordingDirectory(null));
                // Walks up until a directory exists. For example, if /srv/rec/tv and /srv/rec are
                // missing, /srv is measured. TrimEnd stops a trailing separator from making
                // GetDirectoryName return the same directory again.
                while (!Directory.Exists(directory))
                    directory = Path.GetDirectoryName(directory.TrimEnd(Path.DirectorySeparatorChar));
                freeSpace = new DriveInfo(directory).AvailableFreeSpace;
            }
            catch (Exception ex)
            {
                Logger.Warn("Unable to read the free space of the recording directory: " + ex.Message);
            }
            AddToResponse(response, "free_space", freeSpace.ToString());

            // BeginResponse decides the format, so the first character tells which syntax to keep
            // appending.
            bool json = response[0] == '{';
            XmlDocument status = new XmlDocument();
            status.LoadXml(RecordingServiceProxy.GetInstance().GetServerStatus());
            // JSON needs a leading comma because fields were already written, and an array
            // wrapper. XML puts the device elements straight into the body.
            response.Append(json ? ",\"devices\":[" : "");
            int count = 0;
            // Only Device children of the root Status element count. Recordings and live streams
            // are the numbers of their Recording and LiveTV children.
            foreach (XmlNode device in status.SelectNodes("/Status/Device"))
            {
                string name = device.Attributes["identifier"].Value;
                int recordings = device.SelectNodes("Recording").Count;
                int live = device.SelectNodes("LiveTV").Count;
                // count++ > 0 puts a comma before every array element except the first.
                if (json)
                    response.Append(count++ > 0 ? "," : "").Append("{\"name\":\"").Append(EscapeForJSON(name)).Append("\",\"recordings\":").Append(recordings).Append(",\"live\":").Append(live).Append("}");
                else
                    response.Append("  <device>\r\n    <name>").Append(EscapeForXML(name)).Append("</name>\r\n    <recordings>").Append(recordings).Append("</recordings>\r\n    <live>").Append(live).Append("</live>\r\n  </device>\r\n");
            }
            response.Append(json ? "],\"guide_sources\":[" : "");
            count = 0;
            lock (xmlSources)
            {
                foreach (KeyValuePair<string, string> source in xmlSources)
                {
                    if (json)
                        response.Append(count++ > 0 ? "," : "").Append("{\"id\":\"").Append(EscapeForJSON(source.Key)).Append("\",\"source\":\"").Append(EscapeForJSON(source.Value)).Append("\"}");
                    else
                        response.Append("  <guide_source id=\"").Append(EscapeForXML(source.Key)).Append("\">").Append(EscapeForXML(source.Value)).Append("</guide_source>\r\n");
                }
            }
            response.Append(json ? "]" : "");
            // EndResponse closes whichever format was begun.
            return EndResponse(response);
        }
    }
}
