/*
 * Downloads TV listings from a SOAP web service, keeps a cleaned copy of one response as
 * schedulesdirect.xml in the data directory, and turns another response into per-channel event
 * lists. UpdateCache saves the credentials, posts a download request, decompresses a gzip or
 * deflate body, trims it to the xtvdResponse element and writes the file. GetLineups,
 * GetChannelsForLineup, GetLineupForStation and GetLineupCodeForStation read that file to list
 * lineups and to build the station mapping XML stored on each channel. UpdateEPG loads the day
 * count and the decrypted credentials into fields, then LoadChannelsUsingSAX streams a fresh
 * response and attaches schedule entries to channels through the station id in each mapping.
 * Credentials live in settings as the output of EncryptString and are read back through
 * DecryptString.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

using NorveRix;
namespace TalneNia
{
    /// <summary>
    /// Holds the credentials and request window used by a listings download. UpdateEPG sets
    /// username, password and dayToRetain before it calls LoadChannelsUsingSAX, which reads the two
    /// credential fields.
    /// </summary>
    public class SchedulesDirectEPGSource
    {
        public int addOffset = 0;
        /// <summary>
        /// Number of days after now to request. UpdateEPG overwrites it from the
        /// SchedulesDirectDays setting on every call, with 8 as the fallback.
        /// </summary>
        public int dayToRetain = 8;

        /// <summary>
        /// Plain-text credentials. GetStoredUsername and GetStoredPassword fill them when UpdateEPG
        /// runs, and LoadChannelsUsingSAX sends them. They stay empty until then.
        /// </summary>
        public string username = "";
        public string password = "";

        public string selectedLineup = "";
        public SchedulesDirectEPGSource()
        {
        }

        /// <summary>
        /// Returns false in this class. It is virtual, so a derived class can supply its own
        /// behaviour.
        /// </summary>
        protected virtual bool setDisplayName() { return false; }

        /// <summary>
        /// Endpoint for both download paths. It is read from the SchedulesDirectXTVDURL setting,
        /// which falls back to the built-in address, and it is virtual so a derived class can point
        /// requests elsewhere.
        /// </summary>
        protected virtual string getURL()
        {
            return SettingsHelper.GetInstance().GetSetting("/Settings/General/SchedulesDirectXTVDURL", "http://webservices.schedulesdirect.tmsdatadirect.com/schedulesdirect/tvlistings/xtvdService");
        }

        /// <summary>
        /// Refreshes the cached lineup file used by GetLineups and the other lookup methods. A null
        /// argument falls back to the stored value. The credentials are encrypted and saved before
        /// the request, so they persist even if the download then throws. Network errors are not
        /// caught here and reach the caller.
        /// </summary>
        public void UpdateCache(string username, string password)
        {
            SettingsHelper mpSettings = SettingsHelper.GetInstance();

            // SOAP download request built as text, with START_TIME and END_TIME as placeholders
            // that are replaced below.
            string schedDirect;
            schedDirect = "";
            schedDirect += "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
            schedDirect += "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:soapenc=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:tns=\"urn:TMSWebServices\" xmlns:types=\"urn:TMSWebServices/encodedTypes\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">";
            schedDirect += "<soap:Body soap:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">";
            schedDirect += "<tns:download>";
            schedDirect += "<startTime xsi:type=\"xsd:string\">START_TIME</startTime>";
            schedDirect += "<endTime xsi:type=\"xsd:string\">END_TIME</endTime>";
            schedDirect += "</tns:download>";
            schedDirect += "</soap:Body>";
            schedDirect += "</soap:Envelope>";

            // Date drops the time of day, and the "s" format gives yyyy-MM-ddTHH:mm:ss. A local
            // time of 14:20 becomes T00:00:00Z of the same day, so local midnight is labelled as
            // UTC.
            DateTime yesterday = DateTime.Now;
            DateTime nextweek = DateTime.Now;
            nextweek = nextweek.AddHours(1);
            string start = yesterday.Date.ToString("s") + "Z";
            string end = nextweek.Date.ToString("s") + "Z";
            // Turns a midnight end into the last second of that day, so that whole day is covered.
            end = end.Replace("00:00:00Z", "23:59:59Z");
            schedDirect = schedDirect.Replace("START_TIME", start);
            schedDirect = schedDirect.Replace("END_TIME", start);

            // Only null triggers the fallback. An empty string is sent and saved as it is.
            if (username == null) username = GetStoredUsername();
            if (password == null) password = GetStoredPassword();

            // Both values are stored encrypted with the fixed passphrase. GetStoredUsername and
            // GetStoredPassword reverse this with DecryptString.
            mpSettings.SetSetting("/Settings/General/SchedulesDirectUsername", EncryptString(username, "PASSPHRASE_PLACEHOLDER"));
            mpSettings.SetSetting("/Settings/General/SchedulesDirectPassword", EncryptString(password, "PASSPHRASE_PLACEHOLDER"));
            mpSettings.Save();

            byte[] response = null;
            bool compressed = false;
            String encoding = null;
            {
                // Accept-Encoding lets the server compress the body. WebClient does not decompress
                // by default, which is why the Content-Encoding header is checked by hand below.
                WebClient client = new WebClient();
                client.Headers.Add("Accept-Encoding", "gzip, deflate");
                client.Credentials = new NetworkCredential(username, password);
                // UploadData blocks until the whole body is in memory and throws a WebException on
                // HTTP or network errors. There is no catch around it.
                response = client.UploadData(getURL(), "POST", System.Text.Encoding.UTF8.GetBytes(schedDirect));
                Logger.Debug("Got SchedulesDirect response");
                // Only the exact values gzip and deflate mark the body as compressed. Any other
                // encoding leaves compressed false, and the bytes are treated as plain text. A
                // failure while reading headers is only logged, and the downloaded body is still
                // used.
                try
                {
                    foreach (String k in client.ResponseHeaders.Keys)
                    {
                        String v = client.ResponseHeaders[k];
                        if (k == "Content-Encoding")
                        {
                            if (v == "gzip")
                            {
                                encoding = "gzip";
                                compressed = true;
                            }
                            else if (v == "deflate")
                            {
                                encoding = "deflate";
                                compressed = true;
                            }
                        }
                        Logger.Debug("Response header: " + k + "=" + v);
                    }
                }
                catch (Exception e)
                {
                    Logger.Debug("Unexpected error checking SchedulesDirect response headers: " + e.ToString());
                }
            }

            // Buffers the whole response so it can be read, and rewound, as a stream.
            MemoryStream responseStream = new MemoryStream(response);

            Stream source = responseStream;
            if (compressed)
            {
                Logger.Debug("Received compressed stream from SchedulesDirect");

                // compressed is only set together with gzip or deflate, so one of the two branches
                // below always assigns this stream.
                Stream compressedStream = null;
                if (encoding == "gzip")
                {
                    compressedStream = new GZipStream(responseStream, CompressionMode.Decompress);
                }
                else if (encoding == "deflate")
                {
                    // SharpZipLib's InflaterInputStream reads a zlib-wrapped deflate stream, which
                    // is the form HTTP deflate bodies use.
                    compressedStream = new InflaterInputStream(responseStream);
                }
                {
                    // The old file is deleted first because File.OpenWrite does not truncate.
                    // Writing a shorter document over a longer one would otherwise leave stale
                    // bytes at the end. A failed delete is ignored, and the write is still
                    // attempted.
                    string filename = SettingsHelper.GetInstance().GetDataDirectory() + "schedulesdirect.xml";
                    try
                    {
                        if (File.Exists(filename))
                        {
                            File.Delete(filename);
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // Reads 4096-byte chunks until Read returns 0. Math.Max keeps the final
                    // GetString call at zero length. ASCII decoding works chunk by chunk because
                    // every byte is one character, but any byte above 127 becomes '?'.
                    byte[] buffer = new byte[4096];
                    using (FileStream fosDest = File.OpenWrite(filename))
                    {
                        StreamWriter writer = new StreamWriter(fosDest);
                        bool endOfStream = false;
                        StringBuilder xmlBuilder = new StringBuilder();
                        while (!endOfStream)
                        {
                            int size = compressedStream.Read(buffer, 0, buffer.Length);

                            if (size <= 0)
                            {
                                endOfStream = true;
                            }
                            xmlBuilder.Append(Encoding.ASCII.GetString(buffer, 0, Math.Max(size, 0)));
                        }
                        var xmlResponse = "<xtvdResponse";
                        var xmlResponseEnd = "</xtvdResponse>";
                        // Removing the xsi: prefixes and the namespace attributes leaves
                        // unqualified element names. This lets later XPath queries such as
                        // /xtvdResponse/xtvd/lineups/lineup match without a namespace manager.
                        string xml = xmlBuilder.ToString().Replace("xsi:", "");
                        xml = xml.Replace("xmlns='urn:TMSWebServices' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' schemaLocation='urn:TMSWebServices http://docs.tms.tribune.com/tech/xml/schemas/tmsxtvd.xsd'", "");
                        // Drops the SOAP envelope around the payload. For text of the form
                        // <soap:Envelope><soap:Body><xtvdResponse
                        // ...>...</xtvdResponse></soap:Body></soap:Envelope>, only the part from
                        // <xtvdResponse through </xtvdResponse> is kept. If either marker is
                        // missing, that side is left untouched.
                        if (xml.Contains(xmlResponse))
                        {
                            xml = xml.Substring(xml.IndexOf(xmlResponse));
                        }
                        if (xml.Contains(xmlResponseEnd))
                        {
                            xml = xml.Substring(0, xml.IndexOf(xmlResponseEnd) + xmlResponseEnd.Length);
                        }
                        // The StreamWriter wraps fosDest, and Close flushes the text into the file
                        // before the using block disposes the stream.
                        writer.Write(xml);

                        writer.Flush();
                        writer.Close();
                    }
                }

                // Reset the input
                responseStream.Seek(0, SeekOrigin.Begin);
                compressedStream = new GZipStream(responseStream, CompressionMode.Decompress);
                source = compressedStream;
            }
            else
            {
                // Plain-text path with the same cleanup as the compressed path. File.WriteAllText
                // truncates on its own, so no delete is needed here.
                Logger.Debug("Received uncompressed text from SchedulesDirect");
                var xmlResponse = "<xtvdResponse";
                var xmlResponseEnd = "</xtvdResponse>";
                string xml = Encoding.ASCII.GetString(response).Replace("xsi:", "");
                xml = xml.Replace("xmlns='urn:TMSWebServices' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' schemaLocation='urn:TMSWebServices http://docs.tms.tribune.com/tech/xml/schemas/tmsxtvd.xsd'", "");
                if (xml.Contains(xmlResponse))
                {
                    xml = xml.Substring(xml.IndexOf(xmlResponse));
                }
                if (xml.Contains(xmlResponseEnd))
                {
                    xml = xml.Substring(0, xml.IndexOf(xmlResponseEnd) + xmlResponseEnd.Length);
                }
                File.WriteAllText(SettingsHelper.GetInstance().GetDataDirectory() + "schedulesdirect.xml", xml);
            }
        }


        /// <summary>
        /// Downloads listings for the given window and returns events grouped by channel. Only
        /// channels whose EPGSource is Schedules Direct and whose mapping names a station can
        /// receive events. Any exception during download or parsing discards everything and returns
        /// an empty dictionary, so callers never get partial listings.
        /// </summary>
        private Dictionary<Channel, List<EPGEvent>> LoadChannelsUsingSAX(EPGManager.IEPGUpdateCallback callback, DateTime epgStartDate, DateTime epgEndDate)
        {
            Dictionary<Channel, List<EPGEvent>> epgs = new Dictionary<Channel, List<EPGEvent>>();
            try
            {
                // One station can feed several channels, so each station id maps to a list. The
                // first channel in the list receives the original event object, and the others
                // receive copies.
                Dictionary<string, List<Channel>> stationToChannel = new Dictionary<string, List<Channel>>();

                List<Channel> channels = Channel.LoadAll();
                Dictionary<int, Channel> cachedChannels = new Dictionary<int, Channel>();
                foreach (Channel channel in channels)
                {
                    // EPGMapping is expected to be XML like the one GetChannelsForLineup builds:
                    // an epg element with a station child. If the XML cannot be parsed or the
                    // station node is missing, an exception is thrown, and the continue skips only
                    // that channel.
                    if (channel.EPGSource == "Schedules Direct")
                    {
                        cachedChannels[channel.OID] = channel;
                        try
                        {
                            XmlDocument mappingXml = new XmlDocument();
                            mappingXml.LoadXml(channel.EPGMapping);
                            string station = mappingXml.SelectSingleNode("/epg/station").InnerText;
                            // Creates the list on the first channel seen for a station. Later
                            // channels that share the station are appended in load order.
                            if (!stationToChannel.ContainsKey(station)) stationToChannel[station] = new List<Channel>();
                            stationToChannel[station].Add(channel);
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                    }
                }


                SettingsHelper mpSettings = SettingsHelper.GetInstance();

                Logger.Debug("Processing ScedulesDirect LISTINGS");

                string schedDirect;
                schedDirect = "";
                schedDirect += "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
                schedDirect += "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:soapenc=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:tns=\"urn:TMSWebServices\" xmlns:types=\"urn:TMSWebServices/encodedTypes\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">";
                schedDirect += "<soap:Body soap:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">";
                schedDirect += "<tns:download>";
                schedDirect += "<startTime xsi:type=\"xsd:string\">START_TIME</startTime>";
                schedDirect += "<endTime xsi:type=\"xsd:string\">END_TIME</endTime>";
                schedDirect += "</tns:download>";
                schedDirect += "</soap:Body>";
                schedDirect += "</soap:Envelope>";

                // The window covers the whole start day through the whole end day. With
                // UpdateEPG's values of now and now plus 8 days, it runs from today at T00:00:00Z
                // to the eighth day after at T23:59:59Z.
                DateTime yesterday = epgStartDate;
                DateTime nextweek = epgEndDate;
                string start = yesterday.Date.ToString("s") + "Z";
                string end = nextweek.Date.ToString("s") + "Z";
                end = end.Replace("00:00:00Z", "23:59:59Z");
                schedDirect = schedDirect.Replace("START_TIME", start);
                schedDirect = schedDirect.Replace("END_TIME", end);
                Logger.Debug("Requesting listings for the period: " + start + " to " + end);

                // callback is optional. Every status update is guarded by a null check.
                if (callback != null) callback.SetEPGUpdateStatus("Requesting listings from Schedules Direct");

                byte[] response = null;
                bool compressed = false;
                String encoding = null;
                string userNameToSubmit = username;
                // If forcefeed.xml exists in the data directory, its bytes replace the network
                // call. compressed then stays false, so the file must hold uncompressed XML.
                string forcefeedFile = mpSettings.GetDataDirectory() + "forcefeed.xml";
                if (File.Exists(forcefeedFile))
                {
                    Logger.Debug("Using SD forcefeed.xml");
                    response = File.ReadAllBytes(forcefeedFile);
                    encoding = "";
                }
                else
                {
                    // Same request and header handling as in UpdateCache, but this one uses the
                    // username and password fields that UpdateEPG loaded.
                    WebClient client = new WebClient();
                    client.Headers.Add("Accept-Encoding", "gzip, deflate");
                    client.Credentials = new NetworkCredential(userNameToSubmit, password);
                    response = client.UploadData(getURL(), "POST", System.Text.Encoding.UTF8.GetBytes(schedDirect));
                    Logger.Debug("Got SchedulesDirect response");
                    try
                    {
                        foreach (String k in client.ResponseHeaders.Keys)
                        {
                            String v = client.ResponseHeaders[k];
                            if (k == "Content-Encoding")
                            {
                                if (v == "gzip")
                                {
                                    encoding = "gzip";
                                    compressed = true;
                                }
                                else if (v == "deflate")
                                {
                                    encoding = "deflate";
                                    compressed = true;
                                }
                            }
                            Logger.Debug("Response header: " + k + "=" + v);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Debug("Unexpected error checking SchedulesDirect response headers: " + e.ToString());
                    }
                }

                MemoryStream responseStream = new MemoryStream(response);

                Stream source = responseStream;
                if (compressed)
                {
                    Logger.Debug("Received compressed stream from SchedulesDirect");

                    Stream compressedStream = null;
                    if (encoding == "gzip")
                    {
                        compressedStream = new GZipStream(responseStream, CompressionMode.Decompress);
                    }
                    else if (encoding == "deflate")
                    {
                        compressedStream = new InflaterInputStream(responseStream);
                    }

                    {
                        // A debug copy of the decompressed body is written only when the
                        // DumpSchedulesDirectData setting is true. Otherwise filename is null, the
                        // block is skipped, and the decompressor is used directly as the parse
                        // source.
                        string filename = SettingsHelper.GetInstance().GetDataDirectory() + "sd.xml";
                        if (SettingsHelper.GetInstance().GetSetting("/Settings/General/DumpSchedulesDirectData", false) == false)
                        {
                            filename = null;
                        }

                        if (filename != null)
                        {
                            try
                            {
                                if (File.Exists(filename))
                                {
                                    File.Delete(filename);
                                }
                            }
                            catch (Exception)
                            {
                            }

                            byte[] buffer = new byte[4096];
                            using (FileStream fosDest = File.OpenWrite(filename))
                            {
                                StreamWriter writer = new StreamWriter(fosDest);
                                bool endOfStream = false;
                                StringBuilder xmlBuilder = new StringBuilder();
                                while (!endOfStream)
                                {
                                    int size = compressedStream.Read(buffer, 0, buffer.Length);

                                    if (size <= 0)
                                    {
                                        endOfStream = true;
                                    }
                                    // Unlike schedulesdirect.xml, this copy keeps the full SOAP
                                    // envelope and its namespaces.
                                    xmlBuilder.Append(Encoding.ASCII.GetString(buffer, 0, Math.Max(size, 0)));
                                }
                                string xml = xmlBuilder.ToString();

                                writer.Write(xml);

                                writer.Flush();
                                writer.Close();
                            }

                            // Reset the input
                            responseStream.Seek(0, SeekOrigin.Begin);
                            // Writing the dump consumed the decompressor. The buffer is rewound
                            // and a new reader of the same encoding is created, so the parser sees
                            // the body from its start.
                            compressedStream = encoding == "deflate" ? (Stream)new InflaterInputStream(responseStream) : new GZipStream(responseStream, CompressionMode.Decompress);

                        }
                        source = compressedStream;
                    }
                }
                else
                {
                    Logger.Debug("Received uncompressed text from SchedulesDirect");
                    source = responseStream;
                }
                Logger.Debug("About to parse listings");
                if (callback != null) callback.SetEPGUpdateStatus("Parsing Schedules Direct listings");

                // Forward-only parsing avoids building a tree of the whole response. With
                // XmlResolver set to null, no external DTDs or entities are fetched.
                XmlTextReader reader = new XmlTextReader(source);
                reader.XmlResolver = null;

                // The current section is set when a container element (stations, schedules,
                // programs, genres, lineups) opens. It is never reset on end tags, so it stays
                // until the next container opens.
                ParseSection parseSection = ParseSection.None;

                // element is the name of the most recent start tag, and text nodes are credited to
                // it. program is the program id from the latest program or programGenre tag, and
                // it routes text to the matching events.
                string element = "";
                string program = "";

                // Maps a program id to every event created for it, across all channels. Program
                // and genre data can only fill events already held here, so those sections must
                // come after schedules in the stream.
                Hashtable eventAggregate = new Hashtable();

                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        element = reader.Name;

                        if (element == "stations") parseSection = ParseSection.Stations;
                        else if (element == "schedules") parseSection = ParseSection.Schedules;
                        else if (element == "programs") parseSection = ParseSection.Programs;
                        else if (element == "genres") parseSection = ParseSection.Genre;
                        else if (element == "lineups") parseSection = ParseSection.Lineups;

                        if (parseSection == ParseSection.Stations && element == "station")
                        {
                            for (int i = 0; i < reader.AttributeCount; i++)
                            {
                                reader.MoveToAttribute(i);
                                if (reader.Name == "id")
                                {
                                    var stationId = reader.Value;
                                    if (stationToChannel.ContainsKey(stationId))
                                    {
                                        var cachedChannel = stationToChannel[stationId][0];
                                    }
                                }
                            }
                        }

                        // Sets the program that later title, description and rating text will
                        // update.
                        if (parseSection == ParseSection.Programs && element == "program")
                        {
                            for (int i = 0; i < reader.AttributeCount; i++)
                            {
                                reader.MoveToAttribute(i);
                                if (reader.Name == "id")
                                {
                                    program = reader.Value;
                                }
                            }
                        }
                        // The same routing for genres: each class element's text is added to every
                        // event of this program.
                        if (parseSection == ParseSection.Genre && element == "programGenre")
                        {
                            for (int i = 0; i < reader.AttributeCount; i++)
                            {
                                reader.MoveToAttribute(i);
                                if (reader.Name == "program")
                                {
                                    program = reader.Value;
                                }
                            }
                        }
                        // Copies all attributes into a table so the fields below can be looked up
                        // by name. If the station attribute is missing, stationId is null, and
                        // Dictionary.ContainsKey then throws, which sends the whole parse to the
                        // catch.
                        if (parseSection == ParseSection.Schedules && element == "schedule")
                        {
                            Hashtable scheduleProperties = new Hashtable();
                            for (int i = 0; i < reader.AttributeCount; i++)
                            {
                                reader.MoveToAttribute(i);
                                scheduleProperties[reader.Name] = reader.Value;
                            }
                            string stationId = (string)scheduleProperties["station"];
                            if (stationToChannel.ContainsKey(stationId))
                            {
                                var cachedEvent = new EPGEvent();
                                // The program id becomes the event's UniqueID and also its key in
                                // eventAggregate. A program id starting with MV gets the Movie
                                // genre straight away.
                                cachedEvent.UniqueID = (string)scheduleProperties["program"];
                                if (cachedEvent.UniqueID.StartsWith("MV"))
                                {
                                    cachedEvent.Genres.Add("Movie");
                                }
                                // Removes the trailing Z before an exact parse and then marks the
                                // result as UTC. If the text has a different shape, an exception
                                // ends the whole parse.
                                string time = (string)scheduleProperties["time"]; // Zulu time
                                DateTime startTime = DateTime.SpecifyKind(DateTime.ParseExact(time.Substring(0, time.Length - 1), "yyyy-MM-ddTHH:mm:ss", null), DateTimeKind.Utc);
                                cachedEvent.StartTime = startTime;

                                // The hours and minutes are read from fixed positions. For
                                // PT01H30M, characters 2–3 give 01 and characters 5–6 give 30, so
                                // EndTime is StartTime plus 1:30. Seconds are ignored.
                                string duration = (string)scheduleProperties["duration"];
                                int hours = int.Parse(duration.Substring(2, 2));
                                int minutes = int.Parse(duration.Substring(5, 2));
                                TimeSpan span = new TimeSpan(hours, minutes, 0);
                                cachedEvent.EndTime = cachedEvent.StartTime.Add(span);

                                // The TV rating from the schedule. A later mpaaRating in the
                                // program section replaces it.
                                if (scheduleProperties.ContainsKey("tvRating"))
                                {
                                    cachedEvent.Rating = (string)scheduleProperties["tvRating"];
                                }
                                if (scheduleProperties.ContainsKey("dolby") && (string)scheduleProperties["dolby"] == "Dobly")
                                {
                                    cachedEvent.Audio = "dolby";
                                }
                                else if (scheduleProperties.ContainsKey("stereo") && (string)scheduleProperties["stereo"] == "true")
                                {
                                    // Stereo is only recorded when the dolby check above did not
                                    // match.
                                    cachedEvent.Audio = "stereo";
                                }
                                // Programs with an EP or SH id take FirstRun from the new
                                // attribute. If the attribute is missing, the value is null, which
                                // is not "true", so FirstRun becomes false. Every other id is
                                // always a first run.
                                cachedEvent.FirstRun = true;
                                if (cachedEvent.UniqueID.StartsWith("EP") || cachedEvent.UniqueID.StartsWith("SH"))
                                {
                                    if ((string)scheduleProperties["new"] == "true")
                                    {
                                        cachedEvent.FirstRun = true;
                                    }
                                    else
                                    {
                                        cachedEvent.FirstRun = false;
                                    }
                                }
                                else
                                {
                                    cachedEvent.FirstRun = true;
                                }

                                if (scheduleProperties.ContainsKey("hdtv") && (string)scheduleProperties["hdtv"] == "true")
                                {
                                    cachedEvent.Quality = "HDTV";
                                }

                                // The first channel of the station keeps the original object. Each
                                // later channel gets a copy made through ToString and
                                // EPGEvent.Parse, with its own ChannelOID. StartTime and EndTime
                                // are reassigned from the original with Utc kind, so the copy's
                                // times match the original whatever the text round trip produced.
                                int stationIndex = 0;
                                foreach (Channel channel in stationToChannel[stationId])
                                {
                                    if (!epgs.ContainsKey(channel))
                                    {
                                        epgs[channel] = new List<EPGEvent>();
                                    }
                                    if (stationIndex == 0)
                                    {
                                        cachedEvent.ChannelOID = channel.OID;
                                        // Registering each object in eventAggregate lets the later
                                        // program and genre sections update every channel's copy.
                                        epgs[channel].Add(cachedEvent);
                                        if (!eventAggregate.ContainsKey(cachedEvent.UniqueID))
                                        {
                                            eventAggregate[cachedEvent.UniqueID] = new ArrayList();
                                        }
                                        ((ArrayList)eventAggregate[cachedEvent.UniqueID]).Add(cachedEvent);
                                    }
                                    else
                                    {
                                        EPGEvent newEvent = EPGEvent.Parse(cachedEvent.ToString());
                                        newEvent.ChannelOID = channel.OID;
                                        newEvent.StartTime = DateTime.SpecifyKind(cachedEvent.StartTime,DateTimeKind.Utc);
                                        newEvent.EndTime = DateTime.SpecifyKind(cachedEvent.EndTime, DateTimeKind.Utc);
                                        epgs[channel].Add(newEvent);
                                        if (!eventAggregate.ContainsKey(newEvent.UniqueID))
                                        {
                                            eventAggregate[newEvent.UniqueID] = new ArrayList();
                                        }
                                        ((ArrayList)eventAggregate[newEvent.UniqueID]).Add(newEvent);
                                    }
                                    stationIndex++;
                                }
                            }
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.Text || reader.NodeType == XmlNodeType.CDATA)
                    {
                        // Text inside message elements, apart from the program and genre updates
                        // below, is only logged.
                        if (element == "message")
                        {
                            Logger.Debug("Message: " + reader.Value);
                        }
                        // Genre text only counts when the current element is class. Other text in
                        // the genres section is ignored.
                        if (parseSection == ParseSection.Genre && eventAggregate.ContainsKey(program))
                        {
                            var cachedEvents = (ArrayList)eventAggregate[program];
                            foreach (EPGEvent cachedEvent in cachedEvents)
                            {
                                if (element == "class")
                                {
                                    cachedEvent.Genres.Add(reader.Value);
                                }
                            }
                        }
                        // Each recognised program field is written into every event that shares
                        // the current program id. A program whose id never appeared in a matching
                        // schedule is skipped.
                        if (parseSection == ParseSection.Programs && eventAggregate.ContainsKey(program))
                        {
                            var cachedEvents = (ArrayList)eventAggregate[program];
                            foreach (EPGEvent cachedEvent in cachedEvents)
                            {
                                if (element == "title")
                                {
                                    cachedEvent.Title = reader.Value;
                                }
                                else if (element == "subtitle")
                                {
                                    cachedEvent.Subtitle = reader.Value;
                                }
                                else if (element == "description")
                                {
                                    cachedEvent.Description = reader.Value;
                                }
                                else if (element == "originalAirDate")
                                {
                                    // Expects yyyy-MM-dd exactly. A value in any other form throws
                                    // and discards all listings.
                                    var original = DateTime.ParseExact(reader.Value, "yyyy-MM-dd", null);
                                    cachedEvent.OriginalAirDate = original;
                                }
                                else if (element == "starRating")
                                {
                                    cachedEvent.StarRating = reader.Value;
                                }
                                else if (element == "year")
                                {
                                    // A year is stored as January 1 of that year. Whichever of
                                    // year and originalAirDate comes later in the program replaces
                                    // the other.
                                    cachedEvent.OriginalAirDate = new DateTime(int.Parse(reader.Value), 1, 1);
                                }
                                else if (element == "mpaaRating")
                                {
                                    // The film rating overwrites any tvRating taken from the
                                    // schedule.
                                    cachedEvent.Rating = reader.Value;
                                }
                            }
                        }
                    }
                }

                Logger.Debug("Finished parsing listings");
                if (callback != null) callback.SetEPGUpdateStatus("Saving Schedules Direct listings");
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected error getting listings from schedules direct: " + e.ToString());
                Logger.Error("Discarding any listings received");
                epgs = new Dictionary<Channel, List<EPGEvent>>();
                if (callback != null)
                {
                    callback.SetEPGUpdateStatus(e.Message);
                    Thread.Sleep(2000);
                }
            }
            return epgs;
        }

        /// <summary>
        /// Reads and decrypts the stored username. The default "&lt;enter here&gt;" is not valid
        /// Base64, so DecryptString returns an empty string when no name has been saved. A
        /// decrypted value equal to the one address checked here is replaced by a fixed literal.
        /// </summary>
        public static string GetStoredUsername()
        {
            var username = SettingsHelper.GetInstance().GetSetting("/Settings/General/SchedulesDirectUsername", "<enter here>");
            if (DecryptString(username, "PASSPHRASE_PLACEHOLDER") == "owner@vendor.example")
            {
                Logger.Debug("Using SchedulesDirect username(1): username");
                return "username";
            }
            username = DecryptString(username, "PASSPHRASE_PLACEHOLDER");
            return username;
        }

        /// <summary>
        /// Reads and decrypts the stored password. The default "none" decodes from Base64 to three
        /// bytes, which is not a whole TripleDES block, so decryption fails and an empty string is
        /// returned.
        /// </summary>
        private static string GetStoredPassword()
        {
            var password = SettingsHelper.GetInstance().GetSetting("/Settings/General/SchedulesDirectPassword", "none");
            password = DecryptString(password, "PASSPHRASE_PLACEHOLDER");
            return password;
        }

        /// <summary>
        /// One entry in a channel picker. description is the label that ToString returns, and
        /// mapping is the XML to store as a channel's EPGMapping, whose station element
        /// LoadChannelsUsingSAX later reads. major and minor hold the split channel number, and
        /// both are 0 when there is no minor part.
        /// </summary>
        public class SchedulesDirectMapping
        {
            public string description;
            public string mapping;
            public int major = 0;
            public int minor = 0;
            public SchedulesDirectMapping(string description, string mapping)
            {
                this.description = description;
                this.mapping = mapping;
            }
            public override String ToString()
            {
                return description;
            }
        }

        /// <summary>
        /// Lists the channels of one lineup from the cached file, ordered by channel number. It
        /// returns an empty list if the file or the lineup is missing. lineup is first matched
        /// against the name attribute, then by the id in the "name (id)" form built by GetLineups.
        /// An empty string selects the first lineup in the file.
        /// </summary>
        public List<SchedulesDirectMapping> GetChannelsForLineup(string lineup)
        {
            var list = new List<SchedulesDirectMapping>();
            if (File.Exists(SettingsHelper.GetInstance().GetDataDirectory() + "schedulesdirect.xml"))
            {
                var x = new XmlDocument();
                x.Load(SettingsHelper.GetInstance().GetDataDirectory() + "schedulesdirect.xml");

                XmlNode selectedLineupNode = x.SelectSingleNode("/xtvdResponse/xtvd/lineups/lineup[@name=\"" + lineup + "\"]");
                // maybe this is a new id
                if (selectedLineupNode == null && lineup != "")
                {
                    // For "Antenna (X1)", the text after the last '(' is "X1)", and dropping the
                    // final character leaves the id "X1".
                    var id = lineup.Substring(lineup.LastIndexOf('(') + 1);
                    id = id.Substring(0, id.Length - 1);
                    selectedLineupNode = x.SelectSingleNode("/xtvdResponse/xtvd/lineups/lineup[@id=\"" + id + "\"]");
                }
                if (selectedLineupNode == null && lineup == "")
                {
                    selectedLineupNode = x.SelectSingleNode("/xtvdResponse/xtvd/lineups/lineup");
                }
                if (selectedLineupNode != null)
                {
                    Dictionary<string, string> stations = new Dictionary<string, string>();
                    XmlNodeList nodeList = x.SelectNodes("/xtvdResponse/xtvd/stations/station");
                    foreach (XmlNode node in nodeList)
                    {
                        // Station id to call sign, used for the labels. Only map entries whose
                        // station appears here produce a mapping.
                        stations[node.Attributes["id"].InnerText] = node.SelectSingleNode("callSign").InnerText;
                    }

                    // A sorted dictionary keyed by channel number gives ascending order. When two
                    // map entries share a number, the later one replaces the earlier one.
                    SortedDictionary<double, SchedulesDirectMapping> unorderedList = new SortedDictionary<double, SchedulesDirectMapping>();
                    XmlNodeList mapNodeList = selectedLineupNode.SelectNodes("map");
                    foreach (XmlNode mapNode in mapNodeList)
                    {
                        var stationId = mapNode.Attributes["station"].InnerText;
                        // Parsed with the current culture, so the decimal separator follows the
                        // machine's settings.
                        double channelnum = double.Parse(mapNode.Attributes["channel"].InnerText);
                        bool useDotted = false;
                        int channelMajor = 0;
                        int channelMinor = 0;

                        if (mapNode.Attributes.GetNamedItem("channelMinor") != null)
                        {
                            // The minor number is added as tenths. Channel 7 with minor 2 gives
                            // 7.2, and Math.Round removes floating-point drift such as 7.199999.
                            // The integer part becomes major.
                            channelMajor = (int)channelnum;
                            channelMinor = Int32.Parse(mapNode.Attributes["channelMinor"].InnerText);
                            channelnum = channelnum + (.10 * channelMinor);
                            channelnum = Math.Round(channelnum, 1);
                            useDotted = true;
                        }

                        if (stations.ContainsKey(stationId))
                        {
                            var channelId = stations[stationId];
                            var mapping = "";
                            mapping += "<epg>\r\n";
                            mapping += "  <source>Schedules Direct</source>\r\n";
                            mapping += "  <station>" + stationId + "</station>\r\n";
                            mapping += "</epg>\r\n";
                            if (unorderedList.ContainsKey(channelnum))
                            {
                                unorderedList.Remove(channelnum);
                            }
                            // N0 gives a whole number for plain channels, and N1 keeps one decimal
                            // for split ones. Channel 12 is labelled "12 - CALL" and channel 7.2
                            // is labelled "7.2 - CALL". N formats also insert group separators for
                            // large numbers.
                            var channelText = Math.Round(channelnum, 1).ToString("N0");
                            if (useDotted)
                            {
                                channelText = Math.Round(channelnum, 1).ToString("N1");
                            }
                            unorderedList.Add(channelnum, new SchedulesDirectMapping(channelText + " - " + channelId, mapping));
                            unorderedList[channelnum].major = channelMajor;
                            unorderedList[channelnum].minor = channelMinor;
                        }
                    }
                    // Walking the sorted keys adds the entries to the list in ascending channel
                    // order.
                    foreach (var orderedChannel in unorderedList.Keys)
                    {
                        double num = orderedChannel;
                        var channelio = unorderedList[num];
                        list.Add(channelio);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the first lineup, in document order, that maps the given station. The result
        /// uses the same "name (id)" form as GetLineups, so it can be passed back to
        /// GetChannelsForLineup. It returns null when the file is missing or no lineup maps the
        /// station.
        /// </summary>
        public static string GetLineupForStation(string station)
        {
            if (File.Exists(SettingsHelper.GetInstance().GetDataDirectory() + "schedulesdirect.xml"))
            {
                var x = new XmlDocument();
                x.Load(SettingsHelper.GetInstance().GetDataDirectory() + "schedulesdirect.xml");
                XmlNodeList lineupNodes = x.SelectNodes("/xtvdResponse/xtvd/lineups/lineup");
                foreach (XmlNode lineupNode in lineupNodes)
                {
                    string lineup = lineupNode.Attributes["name"].InnerText + " (" + lineupNode.Attributes["id"].InnerText + ")";
                    XmlNode mapNode = lineupNode.SelectSingleNode("map[@station=\"" + station + "\"]");
                    if (mapNode != null)
                    {
                        return lineup;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same search as GetLineupForStation, but it returns only the id attribute of the matching
        /// lineup.
        /// </summary>
        public static string GetLineupCodeForStation(string station)
        {
            if (File.Exists(SettingsHelper.GetInstance().GetDataDirectory() + "schedulesdirect.xml"))
            {
                var x = new XmlDocument();
                x.Load(SettingsHelper.GetInstance().GetDataDirectory() + "schedulesdirect.xml");
                XmlNodeList lineupNodes = x.SelectNodes("/xtvdResponse/xtvd/lineups/lineup");
                foreach (XmlNode lineupNode in lineupNodes)
                {
                    string lineup = lineupNode.Attributes["id"].InnerText;
                    XmlNode mapNode = lineupNode.SelectSingleNode("map[@station=\"" + station + "\"]");
                    if (mapNode != null)
                    {
                        return lineup;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Lists every lineup in the cached file as "name (id)", in document order. It returns an
        /// empty list if UpdateCache has not yet written the file.
        /// </summary>
        public List<string> GetLineups()
        {
            var list = new List<string>();

            if (File.Exists(SettingsHelper.GetInstance().GetDataDirectory() + "schedulesdirect.xml"))
            {
                var x = new XmlDocument();
                x.Load(SettingsHelper.GetInstance().GetDataDirectory() + "schedulesdirect.xml");

                XmlNodeList lineupNodes = x.SelectNodes("/xtvdResponse/xtvd/lineups/lineup");
                foreach (XmlNode lineupNode in lineupNodes)
                {
                    var name = lineupNode.Attributes["name"].InnerText + " (" + lineupNode.Attributes["id"].InnerText + ")";
                    list.Add(name);
                }
            }
        return list;
        }

        /// <summary>
        /// Sets the day count and the decrypted credentials into fields before the download,
        /// because LoadChannelsUsingSAX reads username and password from those fields. The window
        /// runs from now to dayToRetain days ahead, and LoadChannelsUsingSAX widens it to whole
        /// days.
        /// </summary>
        public Dictionary<Channel, List<EPGEvent>> UpdateEPG(EPGManager.IEPGUpdateCallback callback)
        {
            SettingsHelper mpSettings = SettingsHelper.GetInstance();
            dayToRetain = mpSettings.GetSetting("/Settings/General/SchedulesDirectDays", 8);
            username = GetStoredUsername();
            password = GetStoredPassword();

            DateTime start = DateTime.Now;
            // On a machine with this name, the window starts one day earlier.
            if (System.Environment.MachineName.ToUpper() == "DEVHOST") start = DateTime.Now.AddDays(-1);
            DateTime end = DateTime.Now.AddDays(dayToRetain);

            return LoadChannelsUsingSAX(callback, start, end);
        }

        /// <summary>
        /// The key is the MD5 hash of the passphrase: 16 bytes, used as two-key TripleDES. With ECB
        /// mode and PKCS7 padding, a 5-byte message pads to one 8-byte block and Base64 turns it
        /// into 12 characters. Equal messages always give equal output. A null message throws.
        /// </summary>
        internal static string EncryptString(string Message, string Passphrase)
        {
            byte[] Results;
            System.Text.UTF8Encoding UTF8 = new System.Text.UTF8Encoding();

            // Create a new MD5CryptoServiceProvider object  
            // to generate the hash value.
            MD5CryptoServiceProvider HashProvider = new MD5CryptoServiceProvider();

            // Create a new TripleDESCryptoServiceProvider object.
            TripleDESCryptoServiceProvider TDESAlgorithm = new TripleDESCryptoServiceProvider();

            // Derive the secret key for the tripleDES algorithm.
            byte[] TDESKey = HashProvider.ComputeHash(UTF8.GetBytes(Passphrase));

            // Set the key.
            TDESAlgorithm.Key = TDESKey;

            // Set the mode of operation.
            TDESAlgorithm.Mode = CipherMode.ECB;

            // Set the padding.
            TDESAlgorithm.Padding = PaddingMode.PKCS7;

            // Convert the input string to a byte array.
            byte[] DataToEncrypt = UTF8.GetBytes(Message);

            try
            {
                // Finally, return the encrypted string.
                ICryptoTransform Encryptor = TDESAlgorithm.CreateEncryptor();
                // TransformFinalBlock encrypts the whole input in one call and applies the final
                // padding.
                Results = Encryptor.TransformFinalBlock(DataToEncrypt, 0, DataToEncrypt.Length);
            }
            finally
            {
                // Clear the TripleDes and Hashprovider services.
                TDESAlgorithm.Clear();
                // Clearing in finally releases the key material even if encryption throws.
                HashProvider.Clear();
            }

            //Return the encrypted data into unreadable string format.
            return Convert.ToBase64String(Results);
        }

        /// <summary>
        /// Reverses EncryptString with the same key derivation, mode and padding. Every failure,
        /// such as null or non-Base64 input, a length that is not a multiple of 8, or bad padding
        /// from a different passphrase, is swallowed and returns an empty string. A stored empty
        /// value and a failure therefore look the same to callers.
        /// </summary>
        public static string DecryptString(string Message, string Passphrase)
        {
            try
            {
                byte[] Results;
                System.Text.UTF8Encoding UTF8 = new System.Text.UTF8Encoding();

                // Create a new MD5CryptoServiceProvider object.
                MD5CryptoServiceProvider HashProvider = new MD5CryptoServiceProvider();

                // Create a new TripleDESCryptoServiceProvider object.
                TripleDESCryptoServiceProvider TDESAlgorithm = new TripleDESCryptoServiceProvider();

                // Derive the secret key for the tripleDES algorithm.
                byte[] TDESKey = HashProvider.ComputeHash(UTF8.GetBytes(Passphrase));

                // Set the key.
                TDESAlgorithm.Key = TDESKey;

                // Set the mode of operation.
                TDESAlgorithm.Mode = CipherMode.ECB;

                // Set the padding mode.
                TDESAlgorithm.Padding = PaddingMode.PKCS7;

                // Convert the Base64 input to a byte array.
                byte[] DataToDecrypt = Convert.FromBase64String(Message);

                try
                {
                    ICryptoTransform Decryptor = TDESAlgorithm.CreateDecryptor();
                    // The PKCS7 padding is checked and removed here, and a mismatch throws into
                    // the outer catch.
                    Results = Decryptor.TransformFinalBlock(DataToDecrypt, 0, DataToDecrypt.Length);
                }
                finally
                {
                    // Clear the TripleDes and Hashprovider services.
                    TDESAlgorithm.Clear();
                    HashProvider.Clear();
                }

                // Return the Clear decrypted TEXT.
                return UTF8.GetString(Results);
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// Sections of the listings response that LoadChannelsUsingSAX tracks. Lineups is set when
        /// its container opens, but no parsing branch acts on it.
        /// </summary>
        enum ParseSection
        {
            None,
            Stations,
            Lineups,
            Schedules,
            Programs,
            Genre
        }
    }
}
