/*
 * Drives one video playback session through a PlaybackNative instance and adapts it to the
 * program's playback, subtitle, teletext, closed-caption and event interfaces. PlayFile or
 * PlayLiveStream creates the native player, and Stop or a failed start sets it back to null. Most
 * other members check it for null and return a neutral default when nothing is playing. The class
 * also reads the native player's metadata XML to build XML fragment strings that list audio and
 * subtitle streams, and chooses a DVB subtitle PID. SetOSD draws UI elements into one screen-sized
 * bitmap, which goes either to OSDForm or to the native renderer.
 */
using NorveRix;
using SkiaSharp;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml;
using static LandaRia.Playback.Native;

namespace LandaRia.Playback {
    /// <summary>
    /// Adapter with no playback of its own: each interface member either forwards to playbackNative
    /// or builds its result from the native metadata and the settings.
    /// </summary>
    public class DirectshowPlaybackHelper : IExtendedPlaybackProxy, IPlaybackProxy, IDVBSubtitleData, IDVBTeletextData, ICCSubtitleData, IDirectshowEvent
    {
        /// <summary>
        /// Null until PlayFile or PlayLiveStream succeeds, and null again after a failed start or
        /// Stop; nearly every method uses this null check to tell whether a session is active.
        /// </summary>
        private PlaybackNative playbackNative;
        /// <summary>
        /// Reusable OSD canvas sized to the screen; SetOSD draws every element into it, and
        /// ResizeOSD replaces it.
        /// </summary>
        private SKBitmap osdImage;
        /// <summary>
        /// Set by FakeOSD and never cleared by any member of this class; while it is set, SetOSD
        /// hands the render list to ControllerForm whenever no OSDForm exists.
        /// </summary>
        private bool fakeOSD;
        private string filename;
        private int serviceType;
        /// <summary>
        /// Window handle of the current session; Stop passes it to ControllerForm.PlayerStopped.
        /// </summary>
        private nint hwnd;
        private int OSDCount = 0;
        /// <summary>
        /// Key built by SetOSD from the element names of the previous redraw; a redraw happens only
        /// when the new key differs from this one or an element asks for a forced refresh.
        /// </summary>
        private string lastOSDHash = "";
       
        /// <summary>
        /// Allocates the OSD bitmap at the current screen size, truncating the float width and
        /// height to ints.
        /// </summary>
        public DirectshowPlaybackHelper()
        {
            int width = (int) SkinHelper.GetScreenSize().Width;
            int height = (int) SkinHelper.GetScreenSize().Height;
            osdImage = new SKBitmap(width, height);
        }

        /// <summary>
        /// Each call creates a new native player; on failure the OSDForm image is cleared, the
        /// player is stopped and dropped, and false is returned with the reason the native call
        /// wrote.
        /// </summary>
        public bool PlayFile(nint hwnd, string filename, out string reason)
        {
            this.hwnd = hwnd;
            this.filename = filename;
            reason = "";
            playbackNative = new PlaybackNative();
            // reason is passed by ref so the native player can overwrite the empty default with
            // its failure text.
            if (!playbackNative.PlayVideoFile(hwnd, filename, ref reason))
            {
                OSDForm.instance?.SetImage(null);
                playbackNative.Stop();
                playbackNative = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same start and cleanup sequence as PlayFile, but starts live playback and also records
        /// the service type.
        /// </summary>
        public bool PlayLiveStream(nint hwnd, string filename, int serviceType, out string reason)
        {
            this.hwnd = hwnd;
            this.filename = filename;
            this.serviceType = serviceType;
            reason = "";
            playbackNative = new PlaybackNative();
            if (!playbackNative.PlayLiveStream5(hwnd, filename, serviceType, ref reason))
            {
                OSDForm.instance?.SetImage(null);
                playbackNative.Stop();
                playbackNative = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Call after the screen size changes: the old bitmap is disposed and a new one is made at
        /// the new size, so later GetOSDRect results scale to the new dimensions.
        /// </summary>
        public void ResizeOSD()
        {
            osdImage.Dispose();
            int width = (int) SkinHelper.GetScreenSize().Width;
            int height = (int) SkinHelper.GetScreenSize().Height;
            osdImage = new SKBitmap(width, height);
        }

        /// <summary>
        /// Maps renderer codes 1 to 4 to decoder names sent with a SWITCH_DECODERS notification,
        /// for example 3 gives "EAC3"; any other code keeps the "Audio" default.
        /// </summary>
        public void SwitchDecoders(uint audioRenderer)
        { 
            string decoder = "Audio";
            switch(audioRenderer)
            {
            case 1: decoder = "Audio"; break;
            case 2: decoder = "AC3"; break;
            case 3: decoder = "EAC3"; break;
            case 4: decoder = "AAC"; break;
            }
            playbackNative.Notify("SWITCH_DECODERS", decoder);
        }

        public void FakeOSD()
        {
            fakeOSD = true;
        }

        /// <summary>
        /// Returns an empty string when no session is active.
        /// </summary>
        public string GetAspectRatioMode()
        {
            if(playbackNative != null)
            {
                return playbackNative.GetAspectRatioMode();
            }
            return "";
        }

        /// <summary>
        /// "Auto" is always the first entry; with any other TV shape, the list also gets the name
        /// attribute of each child of the AspectRatioModes element whose shape attribute equals
        /// that setting.
        /// </summary>
        public List<string> GetAspectRatioModes()
        {
            List<string> aspectRatioModes = new List<string>();

            string shape = SettingsHelper.GetInstance().GetSetting("/Settings/AspectRatio/TVShape", "Auto");
            if(shape != "Auto")
            {
                XmlDocument backingDocument = SettingsHelper.GetInstance().GetBackingDocument();
                aspectRatioModes.Add("Auto");
                // The shape setting goes straight into the XPath string between double quotes.
                foreach(XmlNode node in backingDocument.SelectNodes("/Settings/AspectRatio/AspectRatioModes[@shape=\"" + shape + "\"]/*"))
                {
                    // Children without a name attribute are skipped rather than producing empty
                    // entries.
                    if(node.Attributes.GetNamedItem("name") != null)
                    {
                        aspectRatioModes.Add(node.Attributes["name"].InnerText);
                    }
                }
                return aspectRatioModes;
            }
            aspectRatioModes.Add("Auto");
            return aspectRatioModes;
        }

        /// <summary>
        /// The out values are zeroed first, so with no session the caller gets 0 for the event code
        /// and both parameters.
        /// </summary>
        public int GetEventCode(out uint eventParam1, out uint eventParam2)
        {
            eventParam1 = 0;
            eventParam2 = 0;
            if (playbackNative != null)
            {
                return playbackNative.GetEventCode(ref eventParam1, ref eventParam2);
            }
            return 0;
        }

        /// <summary>
        /// Each entry is an AudioStream XML fragment string with Description, Type and PID. The
        /// list is empty when nothing plays or the metadata is null; otherwise it starts with a
        /// "Disabled" entry whose PID is 0.
        /// </summary>
        public List<string> GetAudioStreamList() {

            List<string> streamList = new List<string>();
            if (playbackNative == null) {
                return streamList;
            }

            XmlDocument xmlDocument = new XmlDocument();
            string currentMetadata = playbackNative.GetCurrentMetadata();
            if (currentMetadata != null) {
                string prototypeStream;
                string description;
                string type;
                string pid;

                prototypeStream = "";
                prototypeStream += "<AudioStream>\r\n";
                prototypeStream += "  <Description>Disabled</Description>\r\n";
                prototypeStream += "  <Type>None</Type>\r\n";
                prototypeStream += "  <PID>0</PID>\r\n";
                prototypeStream += "</AudioStream>\r\n";
                streamList.Add(prototypeStream);

                // Counts only accepted audio streams, starting at 1, so rejected streams leave no
                // gaps in the "Track n" numbering.
                int audioTrackCount = 1;
                Logger.Debug("Current meta data:\r\n" + currentMetadata.Replace("\n", "\r\n"));
                // LoadXml throws on malformed metadata; nothing here catches it, so the exception
                // reaches the caller.
                xmlDocument.LoadXml(currentMetadata);
                foreach (XmlNode node in xmlDocument.SelectNodes("ServiceInformation/Service/Streams/*")) {
                    // A stream element must have a StreamType child holding an integer, or this
                    // line throws and ends the whole listing.
                    int streamType = int.Parse(node.SelectSingleNode("StreamType").InnerText);
                    bool valid = false;
                    // Types 3, 4, 15, 17, 23 and 129 are accepted directly; type 6 is accepted
                    // only when it carries an AC3, AC4, EAC3 or AAC descriptor child.
                    if (streamType == 3) {
                        valid = true;
                    } else if (streamType == 4) {
                        valid = true;
                    } else if (streamType == 15) {
                        valid = true;
                    } else if (streamType == 17) {
                        valid = true;
                    } else if (streamType == 23) {
                        valid = true;
                    } else if (streamType == 129) {
                        valid = true;
                    } else if (streamType == 6 && node.SelectSingleNode("AC3_descriptor") != null) {
                        valid = true;
                    } else if (streamType == 6 && node.SelectSingleNode("AC4_descriptor") != null) {
                        valid = true;
                    } else if (streamType == 6 && node.SelectSingleNode("EAC3_descriptor") != null) {
                        valid = true;
                    } else if (streamType == 6 && node.SelectSingleNode("AAC_descriptor") != null) {
                        valid = true;
                    }

                    if (valid) {
                        // Label used in the name and in the Type element; types 3 and 4 keep the
                        // "MPEG1" default, and the branches below follow the same order as the
                        // acceptance checks.
                        string streamTypeText = "MPEG1";
                        if (streamType == 129) {
                            streamTypeText = "AC3";
                        } else if (streamType == 23 || streamType == 15) {
                            streamTypeText = "AAC";
                        } else if (streamType == 17) {
                            streamTypeText = "HE-AAC";
                        } else if (streamType == 6 && node.SelectSingleNode("AC3_descriptor") != null) {
                            streamTypeText = "AC3";
                        } else if (streamType == 6 && node.SelectSingleNode("AC4_descriptor") != null) {
                            streamTypeText = "AC4";
                        } else if (streamType == 6 && node.SelectSingleNode("EAC3_descriptor") != null) {
                            streamTypeText = "E-AC3";
                        }
                        // Fallback name when the stream has no Language child, for example "Track
                        // 2 [AC3]" for the second accepted stream.
                        string audioTrackName = "Track " + audioTrackCount.ToString() + " [" + streamTypeText + "]";

                        // With a Language child, the name becomes PID, label and uppercase
                        // language, and AudioType must then be present. Example: PID 101, AC3,
                        // "eng", AudioType 2 gives "[101 - AC3] ENG, Hearing impaired".
                        if (node.SelectSingleNode("Language") != null) {
                            string audioType = node.SelectSingleNode("AudioType").InnerText;
                            string hearingStr = "";
                            if (audioType == "2") {
                                hearingStr = ", Hearing impaired";
                            } else if (audioType == "3") {
                                hearingStr = ", Visually impaired";
                            }
                            audioTrackName = "[" + node.SelectSingleNode("PID").InnerText + " - " + streamTypeText + "] " + node.SelectSingleNode("Language").InnerText.ToUpper() + hearingStr;
                        }
                        description = audioTrackName;
                        // Here type holds the PID text and pid holds the finished fragment; values
                        // are concatenated into the markup as they are.
                        type = node.SelectSingleNode("PID").InnerText;
                        pid = "";
                        pid += "<AudioStream>\r\n";
                        pid += "  <Description>" + description + "</Description>\r\n";
                        pid += "  <Type>" + streamTypeText + "</Type>\r\n";
                        pid += "  <PID>" + type + "</PID>\r\n";
                        pid += "</AudioStream>\r\n";
                        streamList.Add(pid);

                        audioTrackCount++;
                    }
                }
            }
            return streamList;
        }

        /// <summary>
        /// Returns 1 rather than 0 when nothing plays, so a caller that divides position (0) by
        /// duration gets 0 and not a division by zero.
        /// </summary>
        public double GetDuration()
        {
            if(playbackNative != null)
            {
                return playbackNative.GetDuration();
            }
            return 1;
        }

        public double GetPosition()
        {
            if(playbackNative != null)
            {
                return playbackNative.GetPosition();
            }
            return 0;
        }

        public ProxyType GetProxyType()
        {
            return ProxyType.ProxyType_Playback;
        }

        /*
         * Enumerates the meta data of the current stream in search of subtitle related tags
         * (DVB subtitles, Teletext subtitles, DVD and stream subtitles).
         */ 
        public List<string> GetSubtitleStreamList()
        {
            // Entries are added in this order: a "Disabled" entry, one or more entries per
            // subtitle-bearing stream, teletext pages forced by TeletextExtras.xml, and a
            // closed-caption entry for the United States and Canada.
            List<string> streamList = new List<string>();

            XmlDocument xmlDocument = new XmlDocument();
            string currentMetadata = playbackNative != null ? playbackNative.GetCurrentMetadata() : null;
            if(currentMetadata != null)
            {
                string prototypeStream;
                string description;
                string type;
                string pid;

                prototypeStream = "";
                prototypeStream += "<SubtitleStream>\r\n";
                prototypeStream += "  <Description>Disabled</Description>\r\n";
                prototypeStream += "  <Type>None</Type>\r\n";
                prototypeStream += "  <PID>0</PID>\r\n";
                prototypeStream += "</SubtitleStream>\r\n";
                streamList.Add(prototypeStream);

                Logger.Debug("Current meta data:\r\n" + currentMetadata.Replace("\n", "\r\n"));
                xmlDocument.LoadXml(currentMetadata);
                // Service ID from the metadata, used below to match Force entries in
                // TeletextExtras.xml; it stays empty when the metadata has none.
                string serviceId = "";
                if(xmlDocument.SelectSingleNode("ServiceInformation/Service/ServiceID") != null)
                {
                    serviceId = xmlDocument.SelectSingleNode("ServiceInformation/Service/ServiceID").InnerText;
                }

                // Keeps the PID of the last teletext stream seen, so that pages forced from
                // TeletextExtras.xml can be attached to it.
                string teletextPID = "";
                foreach (XmlNode node in xmlDocument.SelectNodes("ServiceInformation/Service/Streams/*"))
                {
                    int streamType = int.Parse(node.SelectSingleNode("StreamType").InnerText);
                    // Each page of a DVB subtitling descriptor becomes its own entry, and all
                    // pages of one stream share that stream's PID.
                    if (streamType == 6 && node.SelectSingleNode("subtitling_descriptor") != null)
                    {
                        foreach (XmlNode subNode in node.SelectSingleNode("subtitling_descriptor").SelectNodes("page"))
                        {
                            string lang = subNode.Attributes["lang"].InnerText;
                            string composite_page_id = subNode.Attributes["subtitling_type"].InnerText;
                            string subtitlingType = "DVB Subtitles [" + lang + "]";
                            // The threshold decides the label. Example: lang "dan" with
                            // subtitling_type 32 gives "DVB Subtitles [dan, Hearing impaired]",
                            // while 16 gives "DVB Subtitles [dan]".
                            if (int.Parse(subNode.Attributes["subtitling_type"].InnerText) >= 32)
                            {
                                subtitlingType = "DVB Subtitles [" + lang + ", Hearing impaired]";
                            }
                            description = subtitlingType;
                            type = node.SelectSingleNode("PID").InnerText;
                            pid = "";
                            pid += "<SubtitleStream>\r\n";
                            pid += "  <Description>" + description + "</Description>\r\n";
                            pid += "  <Type>DVBSubtitles</Type>\r\n";
                            pid += "  <PID>" + type + "</PID>\r\n";
                            pid += "</SubtitleStream>\r\n";
                            streamList.Add(pid);
                        }
                    }
                    else if (streamType == 6 && node.SelectSingleNode("teletext_descriptor") != null)
                    {
                        string pidValue = node.SelectSingleNode("PID").InnerText;
                        teletextPID = pidValue;
                        foreach (XmlNode subNode in node.SelectSingleNode("teletext_descriptor").SelectNodes("page"))
                        {
                            string teletextType = subNode.Attributes["teletext_type"].InnerText;
                            // Only teletext pages of type 2 or 5 are listed; each entry adds a
                            // Page element so the page number travels with the PID.
                            if (teletextType == "2" || teletextType == "5")
                            {
                                string teletextLang = subNode.Attributes["lang"].InnerText;
                                string pageNumber = subNode.Attributes["teletext_page_number"].InnerText;
                                string teletextSubtiling = "Teletext Subtitles [" + teletextLang + ", page " + pageNumber + "]";
                                description = teletextSubtiling;
                                type = pidValue;
                                string page = pageNumber;
                                pid = "";
                                pid += "<SubtitleStream>\r\n";
                                pid += "  <Description>" + description + "</Description>\r\n";
                                pid += "  <Type>Teletext</Type>\r\n";
                                pid += "  <PID>" + type + "</PID>\r\n";
                                pid += "  <Page>" + page + "</Page>\r\n";
                                pid += "</SubtitleStream>\r\n";
                                streamList.Add(pid);
                            }
                        }
                    }
                    else if (streamType == 6 && node.SelectSingleNode("DVD_subtitling_descriptor") != null)
                    {
                        string subtitlingType = "DVB Subtitles";
                        if (node.SelectSingleNode("Description") != null)
                        {
                            subtitlingType = node.SelectSingleNode("Description").InnerText;
                        }
                        description = subtitlingType;
                        type = node.SelectSingleNode("DVD_subtitling_descriptor").Attributes["index"].InnerText;
                        pid = "";
                        pid += "<SubtitleStream>\r\n";
                        pid += "  <Description>" + description + "</Description>\r\n";
                        pid += "  <Type>DVDSubtiles</Type>\r\n";
                        pid += "  <Index>" + type + "</Index>\r\n";
                        pid += "</SubtitleStream>\r\n";
                        streamList.Add(pid);
                    }
                    else if (streamType == 7 && node.SelectSingleNode("DVD_subtitling_descriptor") != null)
                    {
                        string subtitlingType = "Stream Subtitles";
                        if (node.SelectSingleNode("Description") != null)
                        {
                            subtitlingType = node.SelectSingleNode("Description").InnerText;
                        }
                        description = subtitlingType;
                        type = node.SelectSingleNode("PID").InnerText;
                        pid = "";
                        pid += "<SubtitleStream>\r\n";
                        pid += "  <Description>" + description + "</Description>\r\n";
                        pid += "  <Type>IAMStreamSelectSubtiles</Type>\r\n";
                        pid += "  <Index>" + type + "</Index>\r\n";
                        pid += "</SubtitleStream>\r\n";
                        streamList.Add(pid);

                        if (description.Contains("No subtitles"))
                        {
                            if (streamList.Count > 0 && streamList[0].Contains("<Type>None</Type>"))
                            {
                                streamList.RemoveAt(0);
                            }
                        }
                    }
                }

                // Optional per-service extras from the data directory. Load or parse errors are
                // logged and swallowed, and entries added before the error stay in the list.
                if (serviceId != null && File.Exists(SettingsHelper.GetInstance().GetDataDirectory() + "TeletextExtras.xml"))
                {
                    try
                    {
                        XmlDocument teletextDocument = new XmlDocument();
                        teletextDocument.Load(SettingsHelper.GetInstance().GetDataDirectory() + "TeletextExtras.xml");
                        foreach (XmlNode node in teletextDocument.SelectNodes("/Teletext/*"))
                        {
                            if (node.Name == "Force")
                            {
                                // A Force entry is skipped when the metadata has a TSID that
                                // differs from the entry's tsid. Without a TSID in the metadata
                                // only sid is compared, and a missing attribute throws into the
                                // catch below, which ends processing of the file.
                                if (xmlDocument.SelectSingleNode("ServiceInformation/TSID") != null &&
                                    node.Attributes["tsid"].InnerText != xmlDocument.SelectSingleNode("ServiceInformation/TSID").InnerText)
                                {
                                    continue;
                                }
                                if (node.Attributes["sid"].InnerText == serviceId)
                                {
                                    string lang = node.Attributes["lang"].InnerText;
                                    string pageNumber = node.Attributes["page"].InnerText;
                                    string teletextSubtiling = "Teletext Subtitles [" + lang + ", page " + pageNumber + "]";
                                    description = teletextSubtiling;
                                    // Forced pages reuse the PID of the last teletext stream found
                                    // in the metadata.
                                    type = teletextPID;
                                    string page = pageNumber;
                                    pid = "";
                                    pid += "<SubtitleStream>\r\n";
                                    pid += "  <Description>" + description + "</Description>\r\n";
                                    pid += "  <Type>Teletext</Type>\r\n";
                                    pid += "  <PID>" + type + "</PID>\r\n";
                                    pid += "  <Page>" + page + "</Page>\r\n";
                                    pid += "</SubtitleStream>\r\n";
                                    streamList.Add(pid);
                                }
                            }
                        }
                    }
                    catch (System.Exception exception)
                    {
                        Logger.Debug("Unexpected error pasing TeletextExtras.xml: " + exception.ToString());
                    }
                }
            }
            else
            {
                // Without metadata the list still offers the "Disabled" entry, and the
                // closed-caption check below still runs.
                string prototypeStream;

                prototypeStream = "";
                prototypeStream += "<SubtitleStream>\r\n";
                prototypeStream += "  <Description>Disabled</Description>\r\n";
                prototypeStream += "  <Type>None</Type>\r\n";
                prototypeStream += "  <PID>0</PID>\r\n";
                prototypeStream += "</SubtitleStream>\r\n";
                streamList.Add(prototypeStream);
            }

            // The closed-caption entry depends only on the configured country, not on the stream
            // metadata, and always uses PID 0.
            string countryName = SettingsHelper.GetInstance().GetCountryName();
            if (countryName == "United States" || countryName == "Canada")
            {
                string ccDescription, ccType, ccPid;
                ccDescription = "Closed Captions";
                ccType = "ClosedCaptions";
                ccPid = "0";
                string closedCaptions = "";
                closedCaptions += "<SubtitleStream>\r\n";
                closedCaptions += "  <Description>" + ccDescription + "</Description>\r\n";
                closedCaptions += "  <Type>" + ccType + "</Type>\r\n";
                closedCaptions += "  <PID>" + ccPid + "</PID>\r\n";
                closedCaptions += "</SubtitleStream>\r\n";
                streamList.Add(closedCaptions);
            }

            return streamList;
        }

        /// <summary>
        /// Converts the native color value to SKColor; with no session, fully transparent is
        /// returned.
        /// </summary>
        public SKColor GetTransparentColor()
        {
            if(playbackNative != null)
            {
                return (SKColor) playbackNative.GetTransparentColor();
            }
            return SKColors.Transparent;
        }

        public void HideOSD()
        {
            if (playbackNative != null)
            {
                playbackNative.HideOSD();
            }
        }

        /// <summary>
        /// Status queries report false when no session is active, and the control calls below do
        /// nothing then.
        /// </summary>
        public bool IsMuted()
        {
            if (playbackNative != null)
            {
                return playbackNative.IsMuted();
            }
            return false;
        }

        public bool IsPaused()
        {
            if(playbackNative != null)
            {
                return playbackNative.IsPaused();
            }
            return false;
        }

        public void Mute()
        {
            if (playbackNative != null)
            {
                playbackNative.SetMute(true);
            }
        }

        public void Pause()
        {
            if(playbackNative != null)
            {
                playbackNative.Pause();
            }
        }

        public void Play()
        {
            if (playbackNative != null)
            {
                playbackNative.Play();
            }
        }

        public void SetAspectRatioMode(string mode)
        {
            if (playbackNative != null)
            {
                playbackNative.SetAspectRatioMode(mode);
            }
        }

        /// <summary>
        /// streamXML is forwarded unchanged; GetAudioStreamList builds fragments in the matching
        /// AudioStream shape.
        /// </summary>
        public void SetAudioStream(string streamXML)
        {
            if (playbackNative != null)
            {
                playbackNative.SetAudioStream(streamXML);
            }
        }

        /// <summary>
        /// Redraws only when the element names change or an element is flagged. Example: [clock,
        /// banner] twice does nothing the second time. With banner.forceRefresh the key becomes
        /// "clockbannerFORCE" and a redraw clears the flag, so the next call's "clockbanner"
        /// differs and redraws once more.
        /// </summary>
        public void SetOSD(List<UiElement> renderList)
        {
            if (playbackNative == null)
            {
                return;
            }
            bool fullRefreshNeeded = false;
            // Any exception while building or sending the OSD ends the call with nothing reported.
            try {

                string currentHash = "";
                foreach(UiElement element in renderList) {
                    currentHash += element.name;
                    if(element.forceRefresh) {
                        Logger.Debug("Force update on element: " + element.name);
                        fullRefreshNeeded = true;
                        currentHash += "FORCE";
                    }
                }

                if(lastOSDHash != currentHash) {
                    fullRefreshNeeded = true;
                }

                if (fullRefreshNeeded) {
                    // The key is stored before drawing, so if drawing fails, the same list is not
                    // redrawn until the key changes or an element forces a refresh.
                    lastOSDHash = currentHash;
                    // The fake path applies only when no OSDForm exists; composition below still
                    // runs either way.
                    if(fakeOSD || !playbackNative.UsingVideoRenderer()) {
                        if(OSDForm.instance == null) {
                            ControllerForm.GetInstance().FakeOSD(renderList);
                        }
                    }
                    // An empty list clears the OSDForm image, and the native OSD is hidden only
                    // when no OSDForm is there to take the image.
                    if (renderList.Count == 0)
                    {
                        Logger.Debug("Hiding OSD.");
                        OSDForm.instance?.SetImage(null);
                        if (OSDForm.instance == null)
                        {
                            playbackNative.HideOSD();
                        }
                    }
                    else
                    {

                        using (SKCanvas canvas = new SKCanvas(osdImage))
                        {
                            // Clearing with the native transparent color leaves every area not
                            // covered by an element transparent.
                            canvas.Clear(new SKColor(playbackNative.GetTransparentColor()));

                            foreach (UiElement element in renderList)
                            {
                                // Elements with no image or a zero handle are skipped and keep
                                // forceRefresh set, so each later call redraws until the image
                                // becomes usable.
                                if (element.image != null && element.image.Handle != System.IntPtr.Zero)
                                {
                                    SKRect scaled_rect = GetOSDRect(osdImage, element.relativeRect);
                                    canvas.DrawBitmap(element.image, scaled_rect);
                                    element.forceRefresh = false;
                                }
                            }

                        }
                        // The composed bitmap goes to OSDForm when one exists, otherwise to the
                        // native player's OSD.
                        if(OSDForm.instance != null)
                        {
                            OSDForm.instance.SetImage(osdImage);
                        }
                        else
                        {
                            playbackNative.SetOSD(osdImage);
                        }
                    }
                }
            } catch(System.Exception) {

            }

        }
        /// <summary>
        /// relativeRect is in percent of the bitmap, and each component is truncated separately.
        /// Example: on 1920x1080, X 10, Y 50, W 25, H 10 gives left 192, top 540, right 672, bottom
        /// 648.
        /// </summary>
        public static SKRect GetOSDRect(SKBitmap osdImage, RectangleF relativeRect) {
            SizeF size = new SizeF(osdImage.Width, osdImage.Height);
            int startX = (int)((size.Width / 100) * relativeRect.X);
            int startY = (int)((size.Height / 100) * relativeRect.Y);
            int width = (int)((size.Width / 100) * relativeRect.Width);
            int height = (int)((size.Height / 100) * relativeRect.Height);
            SKRect scaled_rect = new SKRect(startX, startY, startX + width, startY + height);
            return scaled_rect;
        }

        public void SetPosition(double position)
        {
            if (playbackNative != null)
            {
                playbackNative.SetPosition(position);
            }
        }

        public void SetSubtitleStream(string streamXML)
        {
            if (playbackNative != null)
            {
                playbackNative.SetSubtitleStream(streamXML);
            }
        }

        /// <summary>
        /// Stop always notifies ControllerForm with the stored window handle, even when no session
        /// was active.
        /// </summary>
        public void Stop()
        {
            if (playbackNative != null)
            {
                OSDForm.instance?.SetImage(null);
                playbackNative.Stop();
                playbackNative = null;
            }

            ControllerForm.GetInstance().PlayerStopped(hwnd);
        }

        public void Unmute()
        {
            if (playbackNative != null)
            {
                playbackNative.SetMute(false);
            }
        }
        /// <summary>
        /// These live and stream-switch calls forward to the native player and do nothing without a
        /// session; SwitchToFile maps to SwitchToStream.
        /// </summary>
        public void DropOutOfLive()
        {
            if (playbackNative != null)
            {
                playbackNative.DropOutOfLive();
            }
        }

        public void JumpToLive()
        {
            if (playbackNative != null)
            {
                playbackNative.JumpToLive();
            }
        }

        public void SwitchToFile(string target)
        {
            if (playbackNative != null)
            {
                playbackNative.SwitchToStream(target);
            }
        }

        /// <summary>
        /// A pid of 0 means pick one automatically: the last page in the preferred language. Only
        /// if nothing is found is the secondary language tried.
        /// Returns false when no subtitle stream exists.
        /// </summary>
        public bool EnableDVBSubtitles(int pid)
        {
            if (playbackNative == null)
            {
                return false;
            }

            Logger.Debug("EnableDVBSubtitles()");
            // A nonzero pid skips selection and goes to the native player without checking the
            // metadata.
            if (pid == 0)
            {
                string preferredLanguage = SettingsHelper.GetInstance().GetSetting("/Settings/Subtitles/PreferredLanguage", "eng");
                string secondaryLanguage = SettingsHelper.GetInstance().GetSetting("/Settings/Subtitles/SecondaryLanguage", "dan");
                XmlDocument xmlDocument = new XmlDocument();
                string currentMetadata = playbackNative.GetCurrentMetadata();
                // When the metadata is null, pid stays 0 and the method returns false below.
                if (currentMetadata != null)
                {
                    Logger.Debug("Current meta data:\r\n" + currentMetadata.Replace("\n", "\r\n"));
                    xmlDocument.LoadXml(currentMetadata);
                    XmlNodeList nodeList = xmlDocument.SelectNodes("ServiceInformation/Service/Streams/*");
                    foreach (XmlNode node in nodeList)
                    {
                        if (node.SelectSingleNode("subtitling_descriptor") != null)
                        {
                            // Every stream with a subtitling descriptor is considered, whatever
                            // its StreamType, and its PID must parse as an integer.
                            int subtitlingPID = int.Parse(node.SelectSingleNode("PID").InnerText);
                            foreach (XmlNode subNode in node.SelectSingleNode("subtitling_descriptor").ChildNodes)
                            {
                                if (subNode.Name == "page")
                                {
                                    // The last stream with a preferred-language page wins.
                                    if (subNode.Attributes["lang"].InnerText == preferredLanguage)
                                    {
                                        pid = subtitlingPID;
                                        Logger.Debug("Selecting DVB Subtitle PID: " + pid.ToString());
                                    }
                                }
                            }
                        }
                    }
                    // This second pass only runs when no preferred-language page was found; it
                    // takes the last secondary-language stream, or else the first stream seen.
                    if (pid == 0)
                    {
                        foreach (XmlNode node in nodeList)
                        {
                            if (node.SelectSingleNode("subtitling_descriptor") != null)
                            {
                                int subtitlingPID = int.Parse(node.SelectSingleNode("PID").InnerText);
                                foreach (XmlNode subNode in node.SelectSingleNode("subtitling_descriptor").ChildNodes)
                                {
                                    if (subNode.Name == "page")
                                    {
                                        // Example with secondary "dan": a stream 200 with a "swe"
                                        // page, then a stream 201 with a "dan" page. Stream 200 is
                                        // taken while pid is 0, and stream 201 then replaces it.
                                        if (pid == 0 || subNode.Attributes["lang"].InnerText == secondaryLanguage)
                                        {
                                            pid = subtitlingPID;
                                            Logger.Debug("Selecting DVB Subtitle PID: " + pid.ToString() + " (second language preference)");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                if (pid == 0)
                {
                    // No subtitles available. No use activating subtitles. 
                    return false;
                }
            }
            // Either the caller's PID or the chosen one; the native result decides the return
            // value.
            return playbackNative.EnableDVBSubtitles(pid);
        }

        /// <summary>
        /// Returns null when no session is active; otherwise the native player supplies the data.
        /// </summary>
        public byte[] GetDVBSubtitlePES()
        {
            if (playbackNative == null)
            {
                return null;
            }
            return playbackNative.GetDVBSubtitlePES();
        }

        /// <summary>
        /// The PID is passed through unchanged, with no automatic choice like the one
        /// EnableDVBSubtitles makes.
        /// </summary>
        public bool EnableDVBTeletext(int pid)
        {
            if (playbackNative == null)
            {
                return false;
            }
            return playbackNative.EnableDVBTeletext(pid);
        }

        public byte[] GetDVBTeletextPES()
        {
            if (playbackNative == null)
            {
                return null;
            }
            return playbackNative.GetDVBTeletextPES();
        }

        /// <summary>
        /// Keys are added only when the native query succeeds. The frame rate uses fixed-point
        /// formatting with the current culture's default decimals, for example "720x576
        /// (25.00fps)"; the codec key is omitted when the codec is null.
        /// </summary>
        public void GetInfo(System.Collections.Hashtable args)
        {
            if (playbackNative != null)
            {
                int width = 0, height = 0;
                double fps = 0.0;
                string codec = null;
                if (playbackNative.GetVideoInfo(ref width, ref height, ref fps, ref codec))
                {
                    if (codec != null)
                    {
                        args["Video Codec"] = codec;
                    }
                    args["Resolution"] = width + "x" + height + " (" + fps.ToString("F") + "fps)";
                }
            }
        }

        /// <summary>
        /// Returns false with no session; otherwise the native player's result is returned.
        /// </summary>
        public bool UpdateCCBitmap(SKBitmap bitmap)
        {
            if (playbackNative != null)
            {
                return playbackNative.UpdateCCBitmap(bitmap);
            }
            return false;
        }
    }
}
