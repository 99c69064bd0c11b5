/*
 * Starts video, DVD, live stream and music playback, and exposes playback controls through one
 * proxy interface. The static Start methods first stop any music that MusicPlaybackManager is
 * playing. They then read the "/MVPMode" setting to choose a backend: in MVP mode they return the
 * MVPServerForm singleton when it accepts the request, and otherwise they build an instance around
 * a new PlaybackNative, start the media, and record its ProxyType. Most instance methods pass
 * straight through to playbackNative. SetOSD composites UI elements into one cached bitmap, the
 * stream list methods turn the native metadata XML into small XML fragments, and
 * EnableDVBSubtitles chooses a PID by language preference when it is given zero.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using NorveRix;
using System.Windows.Forms;
using System.Drawing;
using LandaRia.MVP;
using LandaRia.Native;

namespace LandaRia.Players
{
    /// <summary>
    /// Acts both as the factory and as the native-backed proxy it returns. playbackNative is set
    /// right after construction in every Start method, and most forwarders rely on that rather than
    /// checking for null.
    /// </summary>
    public class PlaybackProxyFactory : IPlaybackProxy, ICCSubtitleData, IDVBSubtitleData, IDVBTeletextData
    {
        /// <summary>
        /// Set by the Start method after the native play call and returned unchanged by
        /// GetProxyType.
        /// </summary>
        protected ProxyType proxyType;
        /// <summary>
        /// Owned by this proxy. It is the single route to the native player for control, OSD,
        /// metadata and subtitle data.
        /// </summary>
        protected PlaybackNative playbackNative = null;
        /// <summary>
        /// Created on the first non-empty SetOSD at skin screen size, then reused and redrawn in
        /// place on every later refresh.
        /// </summary>
        protected Bitmap osdImage = null;
        /// <summary>
        /// Concatenation of the element names drawn by the last refreshing SetOSD call. It starts
        /// as null, so the first call always refreshes, even with an empty list, because "" differs
        /// from null.
        /// </summary>
        private string lastOSDHash = null;
        /// <summary>
        /// Static, so it is shared across all proxies. The video, DVD and live starters clear it,
        /// and only the native music path sets it.
        /// </summary>
        private static bool playingAudio;

        /// <summary>
        /// Returns null in MVP mode when the server rejects the file, with reason supplied by the
        /// server. In native mode reason comes from PlayVideoFile and a proxy is always returned.
        /// </summary>
        public static IPlaybackProxy StartVideoPlaybackProxy(IntPtr window, string filename, out string reason)
        {
            // Stop any currently playing music file
            if (MusicPlaybackManager.GetInstance().PlaybackActive()) 
                MusicPlaybackManager.GetInstance().Stop();

            // Cleared before branching, so it reads false after this call in both MVP and native
            // mode.
            playingAudio = false;
            IPlaybackProxy playbackProxy = null;

            // The setting defaults to false, so the native path is taken when the key is absent.
            if (SettingsHelper.GetInstance().GetSetting("/MVPMode", false))
            {
                MVPServerForm MVPServer = MVPServerForm.GetInstance();

                // The singleton form itself becomes the proxy, so callers get an IPlaybackProxy
                // that is not a PlaybackProxyFactory.
                if (MVPServer.StartVideoPlayback(filename, out reason))
                    playbackProxy = MVPServer;

            }
            else
            {
                // The object is created before playback starts, and its type is tagged only after
                // the native call returns.
                playbackProxy = new PlaybackProxyFactory();
                ((PlaybackProxyFactory)playbackProxy).playbackNative = new PlaybackNative();
                ((PlaybackProxyFactory)playbackProxy).playbackNative.PlayVideoFile(window, filename, out reason);
                ((PlaybackProxyFactory)playbackProxy).proxyType = ProxyType.TYPE_VIDEO;
            }

            return (playbackProxy);
        }

        /// <summary>
        /// MVP mode has no DVD support. It logs an error and returns null with reason left as the
        /// empty string set below.
        /// </summary>
        public static IPlaybackProxy StartDVDPlaybackProxy(IntPtr window, string path, out string reason)
        {
            // Stop any currently playing music file
            if (MusicPlaybackManager.GetInstance().PlaybackActive())
                MusicPlaybackManager.GetInstance().Stop();

            playingAudio = false;
            // Assigned up front because the MVP branch never sets the out parameter.
            reason = "";
            IPlaybackProxy playbackProxy = null;

            if (SettingsHelper.GetInstance().GetSetting("/MVPMode", false))
            {
                Logger.Error("DVD playback not supported on MVP");
            }
            else
            {
                playbackProxy = new PlaybackProxyFactory();
                ((PlaybackProxyFactory)playbackProxy).playbackNative = new PlaybackNative();
                ((PlaybackProxyFactory)playbackProxy).playbackNative.PlayDVD(window, path, out reason);
                ((PlaybackProxyFactory)playbackProxy).proxyType = ProxyType.TYPE_DVD;
            }

            return (playbackProxy);
        }

        /// <summary>
        /// Follows the same MVP and native split as video playback. The MVP server receives the
        /// target through StartVideoPlayback and never sees serviceType.
        /// </summary>
        public static IPlaybackProxy StartLiveStreamPlaybackProxy(IntPtr window, string target, int serviceType, out string reason)
        {
            // Stop any currently playing music file
            if (MusicPlaybackManager.GetInstance().PlaybackActive())
                MusicPlaybackManager.GetInstance().Stop();

            playingAudio = false;
            IPlaybackProxy playbackProxy = null;

            if (SettingsHelper.GetInstance().GetSetting("/MVPMode", false))
            {
                MVPServerForm MVPServer = MVPServerForm.GetInstance();

                if (MVPServer.StartVideoPlayback(target, out reason))
                    playbackProxy = MVPServer;
            }
            else
            {
                playbackProxy = new PlaybackProxyFactory();
                ((PlaybackProxyFactory)playbackProxy).playbackNative = new PlaybackNative();
                ((PlaybackProxyFactory)playbackProxy).playbackNative.PlayLiveStream(window, target, (int)serviceType, out reason);
                ((PlaybackProxyFactory)playbackProxy).proxyType = ProxyType.TYPE_LIVESTREAM;
            }

            return (playbackProxy);
        }

        /// <summary>
        /// Takes no reason out parameter. In MVP mode it returns null when StartAudioPlayback
        /// returns false.
        /// </summary>
        public static IPlaybackProxy StartMusicPlayerbackProxy(IntPtr window, string filename)
        {
            if (MusicPlaybackManager.GetInstance().PlaybackActive())
                MusicPlaybackManager.GetInstance().Stop();

            IPlaybackProxy playbackProxy = null;

            if (SettingsHelper.GetInstance().GetSetting("/MVPMode", false))
            {
                MVPServerForm MVPServer = MVPServerForm.GetInstance();

                if (MVPServer.StartAudioPlayback(filename))
                    playbackProxy = MVPServer;
            }
            else
            {
                playbackProxy = new PlaybackProxyFactory();
                ((PlaybackProxyFactory)playbackProxy).playbackNative = new PlaybackNative();
                ((PlaybackProxyFactory)playbackProxy).playbackNative.PlayMusicFile(window, filename);
                ((PlaybackProxyFactory)playbackProxy).proxyType = ProxyType.TYPE_MUSIC;
                // Only the native music path sets the shared flag. MVP audio playback leaves it at
                // its previous value.
                playingAudio = true;
            }

            return (playbackProxy);
        }

        // IPlaybackProxy
        public ProxyType GetProxyType()
        {
            return (proxyType);
        }

        public bool DVDIsShowingMainTitle()
        {
            return (playbackNative.DVDIsShowingMainTitle());
        }
       
        public void DVDShowMenu()
        {
            playbackNative.DVDShowMenu();
        }

        public void DVDMenuLeft()
        {
            playbackNative.DVDMenuLeft();
        }

        public void DVDMenuRight()
        {
            playbackNative.DVDMenuRight();
        }

        public void DVDMenuUp()
        {
            playbackNative.DVDMenuUp();
        }

        public void DVDMenuDown()
        {
            playbackNative.DVDMenuDown();
        }

        public void DVDActivateSelection()
        {
            playbackNative.DVDActivateSelection();
        }

        public void DVDShowSubtitleStream(int index)
        {
            playbackNative.DVDShowSubtitleStream(index);
        }
        
        /// <summary>
        /// Returns false instead of throwing when no native player is attached.
        /// </summary>
        public bool SwitchToStream(string newFile)
        {
            if (playbackNative != null)
            {
                return (bool)playbackNative.SwitchToStream(newFile);
            }

            return (false);
        }

        public void Pause()
        {
            playbackNative.Pause();
        }
        
        public void Play()
        {
            playbackNative.Play();
        }

        public void Stop()
        {
            playbackNative.Stop();
        }
        
        public double GetDuration()
        {
            return(playbackNative.GetDuration());
        }

        /// <summary>
        /// Negative positions reported by the native player are clamped, so a position of -1.5 is
        /// returned as 0.0.
        /// </summary>
        public double GetPosition()
        {
            double position = playbackNative.GetPosition();
            if (position < 0.0)
                position = 0.0;
            return (position);
        }
 
        public void SetPosition(double position)
        {
            playbackNative.SetPosition(position);
        }
        
        /// <summary>
        /// Redraws only when the set of element names changes or some element asks for a refresh.
        /// Otherwise the previously pushed OSD image stays on screen.
        /// </summary>
        public void SetOSD(List<UiElement> renderList)
        {
            bool refreshOSD = false;

            // The key is the names joined with no separator: elements "menu" and "clock" give
            // "menuclock". Lists such as "ab","c" and "a","bc" therefore produce the same key.
            string currentOSDHash = "";
            foreach (UiElement ui in renderList)
            {
                currentOSDHash += ui.name;
                if (ui.forceRefresh)
                    refreshOSD = true;
            }

            // A plain string comparison, so reordering elements also triggers a redraw.
            if (lastOSDHash != currentOSDHash)
                refreshOSD = true;

            if (refreshOSD)
            {
                // An empty list hides the OSD but still stores "" as the last key, so repeated
                // empty calls do nothing until the list changes.
                if (renderList.Count == 0)
                {
                    HideOSD();
                }
                else
                {
                    // The bitmap size is fixed when it is first created. Later calls reuse it
                    // whatever the screen size is then.
                    if (osdImage == null)
                    {
                        osdImage = new Bitmap((int)SkinHelper.GetScreenSize().Width, (int)SkinHelper.GetScreenSize().Height);
                        refreshOSD = true;
                    }
                    
                    Graphics gd = Graphics.FromImage(osdImage);
                    // Filling with the native transparent color makes every area not covered by an
                    // element show video through.
                    gd.Clear(Color.FromArgb((int)playbackNative.GetTransparentColor()));
                    foreach (UiElement ui in renderList)
                    {
                        Rectangle displayRect = SkinHelper.GetDisplayRect(ui.relativeRect);
                        gd.DrawImage(ui.image, displayRect);
                        // The flag is cleared once the element is drawn, so an unchanged list on
                        // the next call skips redrawing.
                        ui.forceRefresh = false;
                    }
                    gd.Dispose();

                    // With a video renderer the composited bitmap goes to the native OSD.
                    // Otherwise it becomes the VideoWindow background, and Refresh repaints it.
                    if (playbackNative.UsingVideoRenderer())
                    {
                        playbackNative.SetOSD(osdImage);
                    }
                    else
                    {
                        VideoWindow.GetInstance().BackgroundImage = osdImage;
                        VideoWindow.GetInstance().Refresh();
                    }
                }
                // Stored only on refreshing calls, so the key always describes what is actually
                // shown.
                lastOSDHash = currentOSDHash;
            }
        }

        /// <summary>
        /// Undoes whichever of the two outputs SetOSD used, based on the same UsingVideoRenderer
        /// check.
        /// </summary>
        public void HideOSD()
        {
            if (playbackNative.UsingVideoRenderer())
            {
                playbackNative.HideOSD();
            }
            else
            {
                VideoWindow.GetInstance().BackgroundImage = null;
            }
        }
        
        /// <summary>
        /// The native return value is cast to int. The two parameters are passed through unchanged.
        /// </summary>
        public int GetEventCode(out uint eventParam1, out uint eventParam2)
        {
            return(int) playbackNative.GetEventCode(out eventParam1, out eventParam2);
        }
        
        /// <summary>
        /// The same ARGB conversion SetOSD uses to clear the OSD, so callers can match the key
        /// color.
        /// </summary>
        public Color GetTransparentColor()
        {
            return (Color.FromArgb((int)playbackNative.GetTransparentColor()));
        }
       
        // Get list of audio streams
        // Each element in the returned list must contain the the following properties
        // - AudioStreamDescription as "description"
        // - AudioStreamType as "type"
        // - AudioStreamPID as "pid"
        // Example:
        // <AudioStream>
        //   <Description>Track 1 [MPEG1]</Description>
        //   <Type>MPEG1</Type>
        //   <PID>1000</PID>
        // </AudioStream>
        public List<string> GetAudioStreamList()
        {
            // Stays empty when the native player has no metadata. When metadata exists, the
            // "Disabled" entry with PID 0 is always first.
            List<string> list = new List<string>();

            System.Xml.XmlDocument xmldoc = new XmlDocument();
            // Without a resolver, LoadXml does not fetch external resources referenced by the
            // metadata.
            xmldoc.XmlResolver = null;

            string metaData = playbackNative.GetCurrentMetadata();
            if (metaData != null)
            {
                String element = "";
                element += "<AudioStream>\r\n";
                element += "  <Description>Disabled</Description>\r\n";
                element += "  <Type>None</Type>\r\n";
                element += "  <PID>0</PID>\r\n";
                element += "</AudioStream>\r\n";
                // Index 0 is the disable choice, which is why track numbering below starts at 1.
                list.Add(element);

                // Counts only accepted audio streams, so a video stream between two audio streams
                // does not create a gap in the numbering.
                int n = 1;

                Logger.Debug("Current meta data:\r\n" + metaData.Replace("\n", "\r\n"));
                xmldoc.LoadXml(metaData);
                XmlNodeList srvStreams = xmldoc.SelectNodes("/ServiceInformation/Service/Streams/*");
                foreach (XmlNode node in srvStreams)
                {
                    // StreamType must exist and be numeric; otherwise Parse throws and the whole
                    // list call fails.
                    int streamType = Int32.Parse(node.SelectSingleNode("StreamType").InnerText);

                    bool isAudioStream = false;
                    // The numeric types accepted directly, and type 6 streams accepted only when
                    // one of the named descriptors is present.
                    if (streamType == 3 || streamType == 4 || streamType == 17 || streamType == 23 || streamType == 129)
                    {
                        isAudioStream = true;
                    }
                    else if (streamType == 6 && node.SelectSingleNode("AC3_descriptor") != null)
                    {
                        isAudioStream = true;
                    }
                    else if (streamType == 6 && node.SelectSingleNode("EAC3_descriptor") != null)
                    {
                        isAudioStream = true;
                    }
                    else if (streamType == 6 && node.SelectSingleNode("AAC_descriptor") != null)
                    {
                        isAudioStream = true;
                    }

                    if (isAudioStream)
                    {

                        // The label defaults to MPEG1. Types 129, 23 and 17 map to AC3, AAC and
                        // HE-AAC, and type 6 with an AC3 or EAC3 descriptor maps to AC3 or E-AC3.
                        string audioType = "MPEG1";
                        if (streamType == 129)
                            audioType = "AC3";
                        else if (streamType == 23)
                            audioType = "AAC";
                        else if (streamType == 17)
                            audioType = "HE-AAC";
                        else if (streamType == 6 && node.SelectSingleNode("AC3_descriptor") != null)
                            audioType = "AC3";
                        else if (streamType == 6 && node.SelectSingleNode("EAC3_descriptor") != null)
                            audioType = "E-AC3";

                        // Example: the second accepted stream, of type 129 with no Language node,
                        // becomes "Track 2 [AC3]".
                        string description = "Track " + n + " [" + audioType + "]";
                        // With Language "eng" and AudioType "2", the same stream becomes "Track 2
                        // [AC3, eng, Hearing impaired]". Any other AudioType value adds nothing.
                        if (node.SelectSingleNode("Language") != null)
                        {
                            string lang = node.SelectSingleNode("Language").InnerText;

                            // Read only when Language exists, so streams carrying a Language node
                            // must also carry AudioType.
                            string audioExtra = node.SelectSingleNode("AudioType").InnerText;
                            string audioDescription = "";
                            if (audioExtra == "2")
                                audioDescription = ", Hearing impaired";
                            else if (audioExtra == "3")
                                audioDescription = ", Visually impaired";

                            description = "Track " + n + " [" + audioType + ", " + lang + audioDescription + "]";
                        }

                        // The PID text is copied as is. SetAudioStream later receives one of these
                        // fragments.
                        string address = node.SelectSingleNode("PID").InnerText;

                        element = "";
                        element += "<AudioStream>\r\n";
                        element += "  <Description>" + description + "</Description>\r\n";
                        element += "  <Type>" + audioType + "</Type>\r\n";
                        element += "  <PID>" + address + "</PID>\r\n";
                        element += "</AudioStream>\r\n";
                        list.Add(element);
                        // Incremented only after an entry is added.
                        n++;
                    }
                }
            }

            // Each string is a standalone XML fragment whose Description, Type and PID values are
            // inserted as raw text.
            return (list);
        }
        
        public void SetAudioStream(string streamXML)
        {
            playbackNative.SetAudioStream(streamXML);
        }        


        // Get list of Subtitle streams
        // Each element in the returned list must contain the the following properties
        // - SubtitleStreamDescription as "description"
        // - SubtitleStreamType as "type"
        // - SubtitleStreamPID as "pid"
        // Example:
        // <SubtitleStream>
        //   <Description>DVB Subtitles [eng]</Description>
        //   <Type>DVBSubtitles</Type>
        //   <PID>4000</PID>
        // </SubtitleStream>
        // Example:
        // <SubtitleStream>
        //   <Description>Teletext Subtitles [eng, page 088]</Description>
        //   <Type>Teletext</Type>
        //   <PID>4000</PID>
        //   <Page>088</Page>
        // </SubtitleStream>
        public List<string> GetSubtitleStreamList()
        {
            // Like the audio list, this is empty without metadata and otherwise starts with a
            // "Disabled" entry.
            List<string> list = new List<string>();

            System.Xml.XmlDocument xmldoc = new XmlDocument();
            xmldoc.XmlResolver = null;

            // Metadata is fetched and parsed again on each call; nothing is cached between calls.
            string metaData = playbackNative.GetCurrentMetadata();
            if (metaData != null)
            {
                string element = "";
                element += "<SubtitleStream>\r\n";
                element += "  <Description>Disabled</Description>\r\n";
                element += "  <Type>None</Type>\r\n";
                element += "  <PID>0</PID>\r\n";
                element += "</SubtitleStream>\r\n";
                // After the disable entry, the branches below add one entry per DVB subtitle page,
                // one per teletext page of type 2 or 5, and one per DVD subtitle stream.
                list.Add(element);

                Logger.Debug("Current meta data:\r\n" + metaData.Replace("\n", "\r\n"));
                xmldoc.LoadXml(metaData);
                XmlNodeList srvStreams = xmldoc.SelectNodes("/ServiceInformation/Service/Streams/*");
                foreach (XmlNode node in srvStreams)
                {
                    int streamType = Int32.Parse(node.SelectSingleNode("StreamType").InnerText);

                    // The branches are exclusive, so a stream carrying both subtitling and
                    // teletext descriptors yields only DVB entries.
                    if (streamType == 6 && node.SelectSingleNode("subtitling_descriptor") != null)
                    {
                        XmlNodeList pages = node.SelectSingleNode("subtitling_descriptor").SelectNodes("page");
                        foreach (XmlNode page in pages)
                        {
                            string language = page.Attributes["lang"].InnerText;
                            string subtitlingType = page.Attributes["subtitling_type"].InnerText;
                            string description = "DVB Subtitles [" + language + "]";
                            // Parsed as a decimal number: "32" reaches 0x20 and is marked hearing
                            // impaired, while "16" is not.
                            if (Int32.Parse(page.Attributes["subtitling_type"].InnerText) >= 0x20)
                                description = "DVB Subtitles [" + language + ", Hearing impaired]";
                            string address = node.SelectSingleNode("PID").InnerText;

                            element = "";
                            element += "<SubtitleStream>\r\n";
                            element += "  <Description>" + description + "</Description>\r\n";
                            element += "  <Type>DVBSubtitles</Type>\r\n";
                            element += "  <PID>" + address + "</PID>\r\n";
                            element += "</SubtitleStream>\r\n";
                            list.Add(element);
                        }
                    }
                    else if (streamType == 6 && node.SelectSingleNode("teletext_descriptor") != null)
                    {
                        // All pages of one stream share that stream's PID and differ only in
                        // language and page number.
                        XmlNodeList pages = node.SelectSingleNode("teletext_descriptor").SelectNodes("page");
                        foreach (XmlNode page in pages)
                        {
                            // Pages of other teletext types are skipped and produce no entry.
                            string subtitleType = page.Attributes["teletext_type"].InnerText;

                            // Subtitle or Hearing-impaired subtitle
                            if (subtitleType == "2" || subtitleType == "5")
                            {
                                // Example: lang "eng", page "088" and PID 4000 give "Teletext
                                // Subtitles [eng, page 088]" with a Page element beside the PID.
                                string language = page.Attributes["lang"].InnerText;
                                string pageNo = page.Attributes["teletext_page_number"].InnerText;
                                string description = "Teletext Subtitles [" + language + ", page " + pageNo + "]";
                                string address = node.SelectSingleNode("PID").InnerText;

                                element = "";
                                element += "<SubtitleStream>\r\n";
                                element += "  <Description>" + description + "</Description>\r\n";
                                element += "  <Type>Teletext</Type>\r\n";
                                element += "  <PID>" + address + "</PID>\r\n";
                                element += "  <Page>" + pageNo + "</Page>\r\n";
                                element += "</SubtitleStream>\r\n";
                                list.Add(element);
                            }
                        }
                    }
                    else if (streamType == 6 && node.SelectSingleNode("DVD_subtitling_descriptor") != null)
                    {
                        // The stream's own Description text is used when present, with "DVB
                        // Subtitles" as the fallback.
                        string description = "DVB Subtitles";
                        if (node.SelectSingleNode("Description") != null)
                            description = node.SelectSingleNode("Description").InnerText;

                        element = "";
                        element += "<SubtitleStream>\r\n";
                        element += "  <Description>" + description + "</Description>\r\n";
                        element += "  <Type>DVDSubtiles</Type>\r\n";
                        // DVD entries carry an Index taken from the descriptor's "index" attribute
                        // instead of a PID, which matches the index that DVDShowSubtitleStream
                        // takes.
                        element += "  <Index>" + node.SelectSingleNode("DVD_subtitling_descriptor").Attributes["index"].InnerText + "</Index>\r\n";
                        element += "</SubtitleStream>\r\n";
                        list.Add(element);
                    }
                }
            }

            return (list);
        }
        
        public void SetSubtitleStream(string streamXML)
        {
        }        

        /// <summary>
        /// "Auto" is always the first entry. The stored modes are added only when the configured TV
        /// shape is something other than "Auto".
        /// </summary>
        public List<string> GetAspectRatioModes()
        {
            List<string> list = new List<string>();
            // Aspect Ratio
            string shape = SettingsHelper.GetInstance().GetSetting("/Settings/AspectRatio/TVShape", "Auto");
            // Read from settings with "Auto" as the default, so a missing setting yields just the
            // single "Auto" entry.
            if (shape != "Auto")
            {
                XmlDocument appSettings = SettingsHelper.GetInstance().GetBackingDocument();

                list.Add("Auto");
                // Selects the children of the AspectRatioModes node whose shape attribute equals
                // the setting. The shape text is placed inside double quotes in the XPath.
                XmlNodeList ratioNodeList = appSettings.SelectNodes("/Settings/AspectRatio/AspectRatioModes[@shape=\"" + shape + "\"]/*");
                foreach (XmlNode node in ratioNodeList)
                {
                    // Children without a name attribute are skipped, so a matching node with no
                    // named children still yields just "Auto".
                    if (node.Attributes.GetNamedItem("name") != null)
                        list.Add(node.Attributes["name"].InnerText);
                }
                return list;
            }

            // Reached when the shape is "Auto".
            list.Add("Auto");
            return (list);
        }

        public void SetAspectRatioMode(string mode)
        {
            playbackNative.SetAspectRatioMode(mode);
        }

        public string GetAspectRatioMode()
        {
            return (playbackNative.GetAspectRatioMode());
        }

        public bool UpdateCCBitmap(Bitmap bitmap)
        {
            return (playbackNative.UpdateCCBitmap(bitmap));
        }

        #region IDVBSubtitleData implementation
        /// <summary>
        /// A nonzero pid goes straight to the native player. Zero means pick a stream from the
        /// metadata by language preference.
        /// </summary>
        public bool EnableDVBSubtitles(int pid)
        {
            Logger.Debug("EnableDVBSubtitles()");
            // Falls back to "eng" and "dan" when the preferred and secondary language settings are
            // absent.
            if (pid == 0)
            {
                // Subtitle not given, use program default or language preference
                string preferedLanguage = SettingsHelper.GetInstance().GetSetting("/Settings/Subtitles/PreferredLanguage", "eng");
                string secondaryLanguage = SettingsHelper.GetInstance().GetSetting("/Settings/Subtitles/SecondaryLanguage", "dan");

                System.Xml.XmlDocument xmldoc = new XmlDocument();
                xmldoc.XmlResolver = null;

                // Without metadata pid stays 0, and the method returns false without calling the
                // native player.
                string metaData = playbackNative.GetCurrentMetadata();
                if (metaData != null)
                {
                    Logger.Debug("Current meta data:\r\n" + metaData.Replace("\n", "\r\n"));
                    xmldoc.LoadXml(metaData);
                    XmlNodeList srvStreams = xmldoc.SelectNodes("/ServiceInformation/Service/Streams/*");

                    // Unlike GetSubtitleStreamList, streams are matched here only by having a
                    // subtitling_descriptor; StreamType is not checked.
                    foreach(XmlNode node in srvStreams)
                    {
                        if (node.SelectSingleNode("subtitling_descriptor") != null)
                        {
                            // Parsed before any page is examined, so a subtitle stream lacking a
                            // numeric PID throws even if none of its pages match.
                            int defaultPid = Int32.Parse(node.SelectSingleNode("PID").InnerText);
                            XmlNode subDesc = node.SelectSingleNode("subtitling_descriptor");
                            foreach (XmlNode page in subDesc.ChildNodes)
                            {
                                if (page.Name == "page")
                                {
                                    // Only pages in the preferred language match, and the last
                                    // match wins.
                                    if (page.Attributes["lang"].InnerText == preferedLanguage)
                                    {
                                        pid = defaultPid;
                                        Logger.Debug("Selecting DVB Subtitle PID: " + pid);
                                    }
                                }
                            }
                        }
                    }
                    
                    // No prefered subtitle, lets check the secondary
                    if (pid == 0)
                    {
                        // This pass runs only when no page matched the preferred language.
                        foreach (XmlNode node in srvStreams)
                        {
                            if (node.SelectSingleNode("subtitling_descriptor") != null)
                            {
                                int defaultPid = Int32.Parse(node.SelectSingleNode("PID").InnerText);
                                XmlNode subDesc = node.SelectSingleNode("subtitling_descriptor");
                                foreach (XmlNode page in subDesc.ChildNodes)
                                {
                                    if (page.Name == "page")
                                    {
                                        // Because pid is 0 at first, the first page seen in any
                                        // subtitle stream selects that stream. A later page in the
                                        // secondary language then overrides it. Example: streams
                                        // with PID 100 ("fin") and 200 ("dan") and secondary "dan"
                                        // end with 200; if the second stream were "swe", the
                                        // result would be 100.
                                        if (pid == 0 || page.Attributes["lang"].InnerText == secondaryLanguage)
                                        {
                                            pid = defaultPid;
                                            Logger.Debug("Selecting DVB Subtitle PID: " + pid + " (second language preference)");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                
                // Reached only when no stream has a subtitling_descriptor with pages, because the
                // secondary pass picks a stream whenever one exists.
                if (pid == 0)
                    return false;

            }

            // Returns the native result, whether the PID was supplied by the caller or chosen
            // above.
            return playbackNative.EnableDVBSubtitles(pid);
        }


        public byte[] GetDVBSubtitlePES()
        {
            return playbackNative.GetDVBSubtitlePES();
        }

        /// <summary>
        /// Guarded, so it is a no-op on an instance that has no native player.
        /// </summary>
        public void DropOutOfLive()
        {
            if ( playbackNative != null )
                playbackNative.DropOutOfLive();
        }
	#endregion



        #region IDVBTeletextData implementation
        /// <summary>
        /// Returns false instead of throwing when no native player is attached. A zero pid is
        /// passed through as given, with no language-based selection.
        /// </summary>
        public bool EnableDVBTeletext(int pid)
        {
            if (playbackNative == null)
                return false;
            return playbackNative.EnableDVBTeletext(pid);
        }

        public byte[] GetDVBTeletextPES()
        {
            return playbackNative.GetDVBTeletextPES();
        }
        #endregion
    }
}
