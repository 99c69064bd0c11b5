using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using System.Collections;
using System.IO;

using NorveRix;
using TalneNia;
using TalneNia.Utility;
using LandaRia.Subtitles;

using NorveRix.Controls;
using NorveRix.Players;
using SkiaSharp;

namespace LandaRia.Players
{
    public class BasePlayer : NorveRix.SkinHelper.IGetImageCallback, IPluginCallback
    {

        public class CommercialStartEnd
        {
            public double StartSeconds;
            public double EndSeconds;
            public bool Done;
            public CommercialStartEnd(double StartSeconds, double EndSeconds)
            {
                this.StartSeconds = StartSeconds;
                this.EndSeconds = EndSeconds;
                this.Done = false;
            }
        }
        protected SKBitmap osdImage;
        protected SkinHelper skinHelper;
        protected IScreenPlugin activePlugin;
        protected IPlaybackProxy playbackProxy;
        protected List<CommercialStartEnd> commercialSkipPoints = new List<CommercialStartEnd>();
        protected SubtitleRenderer subtitleRenderer;
        protected NowNextHelper nowNextHelper = new NowNextHelper();
        protected DateTime lastPowerManagementEvent = DateTime.MinValue;
        protected DateTime lastNumberKeyTime = DateTime.MinValue;
        protected bool showKeyedValues = true;
        protected int keyedValue;
        protected UiStatic uiStatusMessageStatic;
        protected DateTime uiStatusMessageVisibleUntil = DateTime.MinValue;
        protected int statusMessageVisibleDurationMS = 4000;
        protected UiStatic uiSmallStatusMessageStatic;
        protected DateTime uiSmallStatusMessageVisibleUntil = DateTime.MinValue;
        protected int smallStatusMessageVisibleDurationMS = 4000;
        protected UiStatic uiMessageStatic;
        protected DateTime uiMessageVisibleUntil = DateTime.MinValue;
        protected UiStatic uiMetaDataStatic;
        protected DateTime uiMetaDataVisibleUntil = DateTime.MinValue;
        protected UiStatic uiTimelineStatic;
        protected SKBitmap timelineGraphic;
        protected DateTime uiTimelineVisibleUntil = DateTime.MinValue;
        protected int timelineVisibleDurationMS = 4000;
        protected int skipForwardSeconds = 60;
        protected int skipBackSeconds = 30;
        protected int skipFFSeconds = 10;
        protected int skipRWSeconds = 10;
        protected bool paused;
        protected bool oldStyleLivetvTimeline = false;
        protected bool autoSkipCommercials = true;
        protected IScreenPlugin activePluginPopup;
        protected string typedValue = "";
        protected Hashtable defaultMetadata;
        protected DateTime nextComskipReload = DateTime.MinValue;
        protected bool runningAsClient;
        protected bool liveMode;
        protected bool pipMode;
        protected bool isVodIPTVMode;
        protected int fastPlaySeconds;

        public BasePlayer()
        {
            LoadSettings();
        }

        public IPlaybackProxy GetPlaybackProxy()
        {
            return playbackProxy;
        }

        public void LoadSettings()
        {
            SettingsHelper settings = SettingsHelper.GetInstance();
            skipForwardSeconds = settings.GetSetting(@"/Settings/Playback/SkipForwardSeconds", 60);
            skipBackSeconds = settings.GetSetting(@"/Settings/Playback/SkipBackSeconds", 30);
            skipFFSeconds = settings.GetSetting(@"/Settings/Playback/SkipFFSeconds", 10);
            skipRWSeconds = settings.GetSetting(@"/Settings/Playback/SkipRWSeconds", 10);

            autoSkipCommercials = settings.GetSetting(@"/Settings/General/AutoSkip", true);
            oldStyleLivetvTimeline = settings.GetSetting(@"/Settings/General/OldStyleTimeLine", false);
        }

        protected virtual void GetSkinHelper()
        {
            skinHelper = new SkinHelper(@"Players\Video.xml");
        }

        protected virtual List<string> GetInfo(Hashtable args)
        {
            return new List<string>();
        }

        protected virtual string GetFilename()
        {
            return null;
        }

        protected virtual EPGEvent GetShowDetails()
        {
            return GetCurrentEvent();
        }

        protected virtual ScheduledRecording GetRecording()
        {
            return null;
        }

        /// <summary>
        /// Seconds the player can hold; a live buffer may hold less than the whole duration.
        /// </summary>
        public virtual int GetMaxDuration()
        {
            return (int)playbackProxy.GetDuration();
        }

        /// <summary>
        /// The first second a skip back may reach.
        /// </summary>
        public virtual int GetEarliestSecond()
        {
            return 0;
        }

        protected virtual bool SupportsThumbnailSkip()
        {
            return false;
        }

        protected virtual void ShowThumbnailSkip(int position)
        {
        }

        /// <summary>
        /// The on-screen display with the metadata and the timeline; players show their own
        /// PlayerOSD instead.
        /// </summary>
        public virtual void ShowModernOSD()
        {
            ShowMetaData(GetMetaData());
            ShowTimeLine();
        }

        /// <summary>
        /// A skip forward reached the end: stay just before it (live TV jumps to live instead).
        /// </summary>
        public virtual void CloseToEnd()
        {
            playbackProxy.SetPosition(playbackProxy.GetDuration() - 2);
        }

        public virtual void PluginCallback(object source, string command, object args)
        {
            switch (command)
            {
                case "SeekTo":
                    playbackProxy.SetPosition(Convert.ToDouble(args));
                    HandleCommand("Play");
                    ClosePlugin(source);
                    break;
                case "ClearPopup":
                    ClosePlugin(source);
                    break;
            }
        }

        private void ClosePlugin(object source)
        {
            if (source != null && source == activePluginPopup)
            {
                activePluginPopup = null;
                return;
            }
            if (source != null && source == activePlugin)
            {
                activePlugin.Dispose();
                activePlugin = null;
                ClearOSD();
            }
        }

        public IScreenPlugin GetPlugin()
        {
            return activePlugin;
        }

        public IScreenPlugin GetActivePlugin()
        {
            return activePlugin;
        }

        /// <summary>
        /// Shows the player's OSD plugin, or closes the current one when given null.
        /// </summary>
        public void ActivateOSDPlugin(NorveRix.Players.PlayerOSD osd)
        {
            if (activePlugin != null && activePlugin != osd)
            {
                activePlugin.Dispose();
            }
            activePlugin = osd;
            activePluginPopup = null;
            if (osd == null)
            {
                ClearOSD();
                return;
            }
            osd.SetPluginCallback(this);
            osd.Activate();
        }

        /// <summary>
        /// A popup opened while the OSD is up is shown over it and gets the keys first.
        /// </summary>
        public void ActivatePluginPopup(IScreenPlugin popup)
        {
            // Closing with no popup open closes the OSD plugin itself (its timeout, Escape).
            if (popup == null && activePluginPopup == null)
            {
                ClosePlugin(activePlugin);
                return;
            }
            activePluginPopup = popup;
            if (popup != null)
            {
                popup.SetPluginCallback(this);
                popup.Activate();
            }
        }

        public virtual void OnKeyPress(KeyPressEventArgs e)
        {
            IScreenPlugin target = activePluginPopup ?? activePlugin;
            if (target is IKeyPress)
            {
                ((IKeyPress)target).OnKeyPress(e);
            }
        }

        public bool IsPaused()
        {
            return paused;
        }

        public List<CommercialStartEnd> GetCommercials()
        {
            return commercialSkipPoints;
        }

        public void SetDefaultMetaData(Hashtable metadata)
        {
            defaultMetadata = metadata;
        }

        public void SetAudioTracks(string tracks)
        {
            playbackProxy.SetAudioTracks(tracks);
        }

        public void SetSubtitleTracks(string tracks)
        {
            playbackProxy.SetSubtitleTracks(tracks);
        }

        /// <summary>
        /// Digits typed on the OSD: a channel number for live TV, minutes for the skip commands.
        /// </summary>
        public void SetKeyedValue(string value)
        {
            typedValue = value;
            int.TryParse(value.Split('.')[0], out keyedValue);
            lastNumberKeyTime = DateTime.Now;
            if (showKeyedValues)
            {
                ShowSmallStatusMessage(value);
            }
        }

        /// <summary>
        /// "999" turns skipping of detected commercials off and on.
        /// </summary>
        public void Handle999()
        {
            if (commercialSkipPoints != null && commercialSkipPoints.Count != 0)
            {
                autoSkipCommercials = !autoSkipCommercials;
                ShowSmallStatusMessage(autoSkipCommercials ? @"Skip" : @"No Skip");
            }
            keyedValue = 0;
            typedValue = "";
        }

        /// <summary>
        /// Called on each tick of the host's timer: while fast forward or rewind is on, moves the
        /// position by the fast-play step.
        /// </summary>
        public void FastPlay()
        {
            if (fastPlaySeconds == 0 || playbackProxy == null)
            {
                return;
            }
            double pos = playbackProxy.GetPosition() + fastPlaySeconds;
            if (pos < GetEarliestSecond())
            {
                pos = GetEarliestSecond();
                fastPlaySeconds = 0;
            }
            if (pos > playbackProxy.GetDuration())
            {
                fastPlaySeconds = 0;
                CloseToEnd();
            }
            else
            {
                playbackProxy.SetPosition(pos);
            }
            ShowTimeLine();
        }

        public void ShowMessage(string message, int ms)
        {
            ShowMessage(message);
            if (message != "")
            {
                uiMessageVisibleUntil = DateTime.Now.AddMilliseconds(ms);
            }
        }

        /// <summary>
        /// Releases the OSD elements; players call it at the end of Stop.
        /// </summary>
        public void Dispose()
        {
            if (uiMetaDataStatic != null)
            {
                uiMetaDataStatic.Dispose();
                uiMetaDataStatic = null;
            }
            if (uiTimelineStatic != null)
            {
                uiTimelineStatic.Dispose();
                uiTimelineStatic = null;
            }
            if (uiMessageStatic != null)
            {
                uiMessageStatic.Dispose();
                uiMessageStatic = null;
            }
            if (timelineGraphic != null)
            {
                timelineGraphic.Dispose();
                timelineGraphic = null;
            }
        }

        protected void ShowStatusMessage(string statusMessage)
        {
            Hashtable parameters = new Hashtable();
            parameters["@statusMessage"] = statusMessage;
            if (this.uiStatusMessageStatic == null)
            {

                this.uiStatusMessageStatic = new NorveRix.Controls.UiStatic(@"StatusMessage", parameters, this.skinHelper);
            }
            else
            {
                this.uiStatusMessageStatic.Args = parameters;
            }
            this.uiStatusMessageVisibleUntil = DateTime.Now.AddMilliseconds(this.statusMessageVisibleDurationMS);
        }
        protected void HideSmallStatusMessage()
        {
            this.uiSmallStatusMessageVisibleUntil = DateTime.MinValue;
        }

        protected void ShowSmallStatusMessage(string statusMessage)
        {
            Hashtable parameters = new Hashtable();
            parameters["@statusMessage"] = statusMessage;
            if (this.uiSmallStatusMessageStatic == null)
            {

                this.uiSmallStatusMessageStatic = new NorveRix.Controls.UiStatic(@"SmallStatusMessage", parameters, this.skinHelper);
            }
            else
            {
                this.uiSmallStatusMessageStatic.Args = parameters;
            }
            this.uiSmallStatusMessageVisibleUntil = DateTime.Now.AddMilliseconds(this.statusMessageVisibleDurationMS);
        }

        public void ShowMessage(string message)
        {
            Hashtable parameters = new Hashtable();
            parameters["@message"] = message;
            if (this.uiMessageStatic == null)
            {

                this.uiMessageStatic = new NorveRix.Controls.UiStatic(@"Message", parameters, this.skinHelper);
            }
            else
            {
                this.uiMessageStatic.Args = parameters;
            }

            if (message=="")
            {
                uiMessageVisibleUntil = DateTime.Now.AddMilliseconds(-1*4000);
            }
            else
            {
                uiMessageVisibleUntil = DateTime.Now.AddMilliseconds(4000);
            }
        }

        public void ShowMetaData(Hashtable args)
        {
            if (args == null)
            {
                return;
            }
            if (this.uiMetaDataStatic == null)
            {
                if (args == null || !skinHelper.ElementIsDefined("MetaData"))
                {
                    return;
                }
                this.uiMetaDataStatic = new NorveRix.Controls.UiStatic(@"MetaData", args, this.skinHelper);
            }
            else if (args != null)
            {
                this.uiMetaDataStatic.Args = args;
            }

            this.uiMetaDataVisibleUntil = DateTime.Now.AddMilliseconds(4000);
        }

        protected void ShowTimeLine()
        {
            this.uiTimelineVisibleUntil = DateTime.Now.AddMilliseconds(this.timelineVisibleDurationMS);
        }

        protected virtual EPGEvent GetCurrentEvent()
        {
            return null;
        }

        protected void UpdateTimeline()
        {                  
                if (autoSkipCommercials && commercialSkipPoints.Count > 0)
                {
                    double pos = playbackProxy.GetPosition();
                    for (int i = 0; i < commercialSkipPoints.Count; i++)
                    {
                        CommercialStartEnd commercial = commercialSkipPoints[i];
                        if (commercial.StartSeconds <= pos && commercial.EndSeconds >= pos)
                        {
                            if (commercial.Done)
                            {
                                break;
                            }
                            double duration = playbackProxy.GetDuration();
                            if (commercial.EndSeconds < duration)
                            {
                                playbackProxy.SetPosition(commercial.EndSeconds);
                            }
                            commercial.Done = true;
                            break;
                        }
                    }
                }
                if (this.uiTimelineVisibleUntil > DateTime.Now)
                {                    
                    double duration = playbackProxy.GetDuration();
                    double pos = playbackProxy.GetPosition();

                    string durationEndTime = string.Format(@"{0:d2}:{1:d2}:{2:d2}", (int)(duration / 60.0 / 60.0), (int)(duration / 60.0 % 60), (int)(duration % 60));
                    string posStartTime = string.Format(@"{0:d2}:{1:d2}:{2:d2}", (int)(pos / 60.0) / 60, (int)(pos / 60.0) % 60, (int)pos % 60);

                    if (this is LiveTvPlayer)
                    {
                        double toLive = duration - pos;
                        EPGEvent eventBeingWatched = GetCurrentEvent();
                        if (oldStyleLivetvTimeline && eventBeingWatched != null)
                        {
                            duration = (eventBeingWatched.EndTime - eventBeingWatched.StartTime).TotalSeconds;
                            durationEndTime = string.Format(@"{0:d2}:{1:d2}:{2:d2}", (int)(duration / 60.0 / 60.0), (int)(duration / 60.0 % 60), (int)(duration % 60));

                            pos = (DateTime.Now.ToUniversalTime().AddSeconds(-toLive) - eventBeingWatched.StartTime).TotalSeconds;
                            posStartTime = string.Format(@"{0:d2}:{1:d2}:{2:d2}", (int)(pos / 60.0) / 60, (int)(pos / 60.0) % 60, (int)pos % 60);
                        }
                        else
                        {
                            durationEndTime = DateTime.Now.ToShortTimeString();
                            posStartTime = string.Format(@"-{0:d2}:{1:d2}:{2:d2}", (int)(toLive / 60.0) / 60, (int)(toLive / 60.0) % 60, (int)toLive % 60);                            
                        }                        
                    }
                    Hashtable timelineParams = new Hashtable();
                    timelineParams["@position"] = posStartTime;
                    timelineParams["@duration"] = durationEndTime;
                    timelineParams["@timelineGraphic"] = this;
                    if (this.uiTimelineStatic == null)
                    {

                        this.uiTimelineStatic = new NorveRix.Controls.UiStatic(@"Timeline", timelineParams, this.skinHelper);
                    }
                    else
                    {
                        this.uiTimelineStatic.Args = timelineParams;
                    }
                    uiTimelineStatic.ElementName = @"Timeline" + ':' + posStartTime + ':' + durationEndTime;
                }           
        }        

        public virtual void Stop()
        {
            if (activePlugin != null)
            {
                activePlugin.Dispose();
                activePlugin = null;
            }
            if (subtitleRenderer != null)
            {
                subtitleRenderer.Dispose();
                subtitleRenderer = null;
            }

            if (uiStatusMessageStatic != null)
            {
                uiStatusMessageStatic.Dispose();
                uiStatusMessageStatic = null;
            }
            if (uiSmallStatusMessageStatic != null)
            {
                uiSmallStatusMessageStatic.Dispose();
                uiSmallStatusMessageStatic = null;
            }
        }

        public virtual bool PlaybackEnded()
        {
            Stop();
            return true;
        }

        public virtual bool OnKeyDown(KeyEventArgs e)
        {

            bool result = true;
            bool numberKeyPressed = false;
            switch (e.KeyCode)
            {
                case Keys.D0:
                case Keys.D1:
                case Keys.D2:
                case Keys.D3:
                case Keys.D4:
                case Keys.D5:
                case Keys.D6:
                case Keys.D7:
                case Keys.D8:
                case Keys.D9:
                    numberKeyPressed = true;
                    int newVal = e.KeyValue - 48;
                    keyedValue *= 10;
                    keyedValue += newVal;
                    lastNumberKeyTime = DateTime.Now;
                    if (keyedValue > 9999)
                    {
                        keyedValue = e.KeyValue - 48;
                    }
                    if (showKeyedValues)
                    {
                        ShowSmallStatusMessage(Convert.ToString(keyedValue));
                    }
                    if (commercialSkipPoints != null && commercialSkipPoints.Count != 0 && keyedValue == 999)
                    {
                        autoSkipCommercials = !autoSkipCommercials;
                        ShowSmallStatusMessage(@"No Skip");
                        keyedValue = 0;
                    }
                    break;
                case Keys.NumPad0:
                case Keys.NumPad1:
                case Keys.NumPad2:
                case Keys.NumPad3:
                case Keys.NumPad4:
                case Keys.NumPad5:
                case Keys.NumPad6:
                case Keys.NumPad7:
                case Keys.NumPad8:
                case Keys.NumPad9:
                    numberKeyPressed = true;
                    newVal = e.KeyValue - 96;
                    keyedValue *= 10;
                    keyedValue += newVal;
                    lastNumberKeyTime = DateTime.Now;
                    if (keyedValue > 999)
                    {
                        keyedValue = e.KeyValue - 96;
                    }
                    if (showKeyedValues)
                    {
                        ShowSmallStatusMessage(Convert.ToString(keyedValue));
                    }
                    break;
                default:
                    result = false;
                    break;
            }
            if (!numberKeyPressed)
            {
                keyedValue = 0;
            }
            return result;
        }

        public virtual bool OnClick(System.Drawing.PointF location)
        {
            return false;
        }

        public virtual bool OnDblClick(System.Drawing.PointF location)
        {
            return false;
        }

        public virtual bool HandleCommand(string command)
        {
            return false;
        }

        public virtual void ClearOSD()
        {
            // A live channel change that rebuilds the proxy leaves none until the next refresh.
            if (playbackProxy != null)
            {
                playbackProxy.HideOSD();
            }
        }

        public virtual void PreNavigate()
        {
        }

        protected virtual Hashtable GetMetaData()
        {
            return null;            
        }

        public bool HandleCommonCommands(string command)
        {
            const double SKIP_TO_END_SEPERATION = 2;
            bool result = true;
            switch (command)
            {
                case @"PausePlay":
                case @"Pause":
                    fastPlaySeconds = 0;
                    if (paused)
                    {
                        return HandleCommand(@"Play");
                    }
                    PreNavigate();
                    this.uiTimelineVisibleUntil = DateTime.Now.AddMinutes(2);
                    Hashtable metaData = GetMetaData();
                    if (metaData != null)
                    {
                        ShowMetaData(metaData);
                    }
                    RefeshOSD();
                    System.Threading.Thread.Sleep(100);
                    playbackProxy.Pause();
                    paused = true;
                    break;
                case @"Play":
                    fastPlaySeconds = 0;
                    if (!paused)
                    {
                        if (commercialSkipPoints.Count > 0)
                        {
                            double pos = playbackProxy.GetPosition();
                            for (int i = 0; i < commercialSkipPoints.Count; i++)
                            {
                                CommercialStartEnd commercial = commercialSkipPoints[i];
                                if (commercial.StartSeconds <= pos && commercial.EndSeconds >= pos)
                                {
                                    double duration = playbackProxy.GetDuration();
                                    if (commercial.EndSeconds < duration)
                                    {
                                        playbackProxy.SetPosition(commercial.EndSeconds);
                                    }
                                    ShowTimeLine();
                                    break;
                                }
                            }
                        }
                        break;
                    }
                    playbackProxy.Play();
                    ShowTimeLine();
                    paused = false;
                    break;
                case @"ShowOSD":
                    ShowMetaData(GetMetaData());
                    ShowTimeLine();
                    break;
                case @"Stop":
                    Stop();
                    break;
                case @"SkipForward":
                    PreNavigate();
                    double duration2 = playbackProxy.GetDuration();

                    double pos2 = playbackProxy.GetPosition();
                    if (keyedValue != 0)
                    {
                        pos2 += (keyedValue * 60);
                    }
                    else
                    {
                        pos2 += skipForwardSeconds;
                    }
                    if (pos2 > duration2)
                    {
                        pos2 = duration2 - SKIP_TO_END_SEPERATION;
                    }
                    playbackProxy.SetPosition(pos2);
                    ShowTimeLine();
                    if (keyedValue != 0)
                    {
                        keyedValue = 0;
                        HideSmallStatusMessage();
                    }
                    break;
                case @"SkipBack":
                    PreNavigate();
                    double duration3 = playbackProxy.GetDuration();
                    double pos3 = playbackProxy.GetPosition();
                    if (keyedValue != 0)
                    {
                        pos3 -= (keyedValue * 60);
                    }
                    else
                    {
                        pos3 -= skipBackSeconds;
                    }
                    if (pos3 < 0)
                    {
                        pos3 = 0;
                    }
                    playbackProxy.SetPosition(pos3);
                    ShowTimeLine();
                    if (keyedValue != 0)
                    {
                        keyedValue = 0;
                        HideSmallStatusMessage();
                    }
                    break;
                case @"SkipRW":
                    PreNavigate();
                    double duration4 = playbackProxy.GetDuration();

                    double pos4 = playbackProxy.GetPosition();
                    pos4 -= skipRWSeconds;
                    if (pos4 < 0)
                    {
                        pos4 = 0;
                    }
                    playbackProxy.SetPosition(pos4);
                    ShowTimeLine();
                    break;

                case @"SkipFF":
                    PreNavigate();
                    double duration5 = playbackProxy.GetDuration();

                    double pos5 = playbackProxy.GetPosition();
                    pos5 += skipFFSeconds;
                    if (pos5 > duration5)
                    {
                        pos5 = duration5 - SKIP_TO_END_SEPERATION;
                    }
                    playbackProxy.SetPosition(pos5);
                    ShowTimeLine();
                    break;

                case @"FastForward":
                case @"Rewind":
                    // Each press doubles the speed; FastPlay moves the position on the host's
                    // ticks until Play or Pause.
                    PreNavigate();
                    int step = command == @"FastForward" ? skipFFSeconds : -skipRWSeconds;
                    fastPlaySeconds = Math.Sign(fastPlaySeconds) == Math.Sign(step) ? fastPlaySeconds * 2 : step;
                    ShowSmallStatusMessage((fastPlaySeconds > 0 ? @">> x" : @"<< x") + (fastPlaySeconds / step));
                    ShowTimeLine();
                    break;

                case @"ToggleAspectRatio":
                    string curMode = playbackProxy.GetAspectRatioMode();
                    List<string> avaliableModes = playbackProxy.GetAspectRatioModes();
                    int curModeIndex= -1;
                    for(int i=0;i<avaliableModes.Count;i++)
                    {
                        if (curMode==avaliableModes[i])
                        {
                            curModeIndex=i;
                            break;
                        }
                    }
                    string newMode = @"Auto";
                    if (curModeIndex>-1)
                    {
                        curModeIndex++;
                        if (curModeIndex==avaliableModes.Count)
                        {
                            curModeIndex=0;
                        }
                        newMode = avaliableModes[curModeIndex];
                    }
                    SetAspectRatioMode(newMode);
                    ShowStatusMessage(newMode);
                    break;
                case @"EnableSubtitles":
                    string country = SettingsHelper.GetInstance().GetCountryName();
                    List<string> availableStreams = playbackProxy.GetSubtitleStreamList();
                    if ((country == "United States" || country == "Canada") && playbackProxy is ICCSubtitleData)
                    {
                        subtitleRenderer = new CCSubtitleRenderer((ICCSubtitleData)playbackProxy, playbackProxy.GetTransparentColor());
                    }
                    else if (playbackProxy is IDVBSubtitleData)
                    {
                         subtitleRenderer = new DVBSubtitleRenderer((IDVBSubtitleData)playbackProxy, playbackProxy.GetTransparentColor(), 0);
                    }
                    break;
                default:
                    result = false;
                    break;

            }

            if (result)
            {
                keyedValue = 0;
            }
            return result;
        }
        public List<string> GetAudioStreams()
        {
            List<string> avaliableStreams = playbackProxy.GetAudioStreamList();
            return avaliableStreams;
        }
        public void SetAudioStream(string streamXML)
        {
            try
            {
                playbackProxy.SetAudioStream(streamXML);
            }
            catch(Exception ex)
            {
                NorveRix.Logger.Error(@"Unexpected error setting subtitle stream: " + ex.ToString());
            }
        }
        public List<string> GetAspectRatioModes()
        {
            return playbackProxy.GetAspectRatioModes();
        }
        public void SetAspectRatioMode(string mode)
        {
            playbackProxy.SetAspectRatioMode(mode);
        }
        public string[] GetSubtitleStreams()
        {
            List<string> avaliableStreams = playbackProxy.GetSubtitleStreamList();
            if (avaliableStreams.Count==1)
            {
                string country = SettingsHelper.GetInstance().GetCountryName();
                country = "United States";
                if (country == "United States" || country == "Canada")
                {
                    string streamXML = @"";
                    streamXML += "<SubtitleStream>\r\n";
                    streamXML += "  <Description>Closed Captions</Description>\r\n";
                    streamXML += "  <Type>ClosedCaptions</Type>\r\n";
                    streamXML += "  <PID>0</PID>\r\n";
                    streamXML += "</SubtitleStream>\r\n";
                    avaliableStreams.Add(streamXML);
                }
            }
            return avaliableStreams.ToArray();
        }
        public void SetSubtitleStream(string streamXML)
        {
            try
            {
                if (subtitleRenderer != null)
                {
                    subtitleRenderer.Dispose();
                }
                subtitleRenderer = null;
            
                XmlDocument xml = new XmlDocument();
                xml.LoadXml(streamXML);
                string streamType = xml.SelectSingleNode(@"/SubtitleStream/Type").InnerText;
                if (streamType==@"DVBSubtitles")
                {
                    if (playbackProxy is IDVBSubtitleData)
                    {
                        int pid = int.Parse(xml.SelectSingleNode(@"/SubtitleStream/PID").InnerText);
                        subtitleRenderer = new DVBSubtitleRenderer((IDVBSubtitleData)playbackProxy, playbackProxy.GetTransparentColor(),pid);
                    }
                }
                else if (streamType == @"Teletext")
                {
                    if (playbackProxy is IDVBTeletextData)
                    {
                        int pid = int.Parse(xml.SelectSingleNode(@"/SubtitleStream/PID").InnerText);
                        int page = int.Parse(xml.SelectSingleNode(@"/SubtitleStream/Page").InnerText);
                        subtitleRenderer = new TeletextSubtitleRenderer((IDVBTeletextData)playbackProxy, playbackProxy.GetTransparentColor(), pid, page, true);
                    }
                }
                else if (streamType == @"ClosedCaptions")
                {
                    if (playbackProxy is ICCSubtitleData)
                    {
                        subtitleRenderer = new CCSubtitleRenderer((ICCSubtitleData)playbackProxy, playbackProxy.GetTransparentColor());
                    }
                }
            }
            catch (Exception ex)
            {
                NorveRix.Logger.Error(@"Unexpected error setting subtitle stream: " + ex.ToString());
            }
        }

        public bool OnMouseMove(PointF location)
        {
            ShowTimeLine();
            ShowMetaData(null);
            return true;
        }

        public virtual void RefeshOSD()
        {
            if (lastPowerManagementEvent.AddMinutes(1) < DateTime.Now)
            {
                PowerManagement.GetInstance().PreventMonitorStandby();
                lastPowerManagementEvent = DateTime.Now;
            }

            double position = 0;
            if (playbackProxy != null)
            {
                position = playbackProxy.GetPosition();
            }

            List<UiElement> list = new List<UiElement>();
            if(activePlugin != null)
            {
                // NeedsRendering updates the plugin and may close it; while it stays open its list
                // is passed on each time, since the proxy redraws only what changed.
                activePlugin.NeedsRendering();
                if(activePlugin != null)
                {
                    list.AddRange(activePlugin.GetRenderList());
                }
            }
            else
            {
                if (subtitleRenderer != null)
                {
                   subtitleRenderer.SetStreamPosition(position);
                   list.AddRange(subtitleRenderer.GetRenderList());
                }
                if (this.uiMetaDataStatic != null && this.uiMetaDataVisibleUntil > DateTime.Now)
                {
                    list.AddRange(this.uiMetaDataStatic.GetRenderList());
                }
            }
            UpdateTimeline();
            if (this.uiTimelineStatic != null && this.uiTimelineVisibleUntil > DateTime.Now)
            {
                list.AddRange(this.uiTimelineStatic.GetRenderList());
            }
            if (this.uiStatusMessageStatic != null && this.uiStatusMessageVisibleUntil > DateTime.Now)
            {
                list.AddRange(this.uiStatusMessageStatic.GetRenderList());
            }
            if (this.uiSmallStatusMessageStatic != null && this.uiSmallStatusMessageVisibleUntil > DateTime.Now)
            {
                list.AddRange(this.uiSmallStatusMessageStatic.GetRenderList());
            }
            if (this.uiMessageStatic != null && this.uiMessageVisibleUntil > DateTime.Now)
            {
                list.AddRange(this.uiMessageStatic.GetRenderList());
            }

            playbackProxy.SetOSD(list);            
        }

        public SKBitmap GetCovertArtImage(Hashtable parameters,string name, int width, int height)
        {
            string covertArt = (string)parameters["@covertArtFileName"];
            if (File.Exists(covertArt))
            {
                bool keepMaintainAspectRatio = true;
                if (ImageCache.GetInstance().HasCachedImage(covertArt, width, height, keepMaintainAspectRatio))
                {
                    SKBitmap img = ImageCache.GetInstance().GetImage(covertArt, width, height, keepMaintainAspectRatio, false);
                    if (img != null)
                    {
                        return img;
                    }
                }
            }
            return null;
        }

        public SKBitmap GetImage(Hashtable parameters,string name,int width, int height)
        {

            if (name=="@coverArt")
            {
                return GetCovertArtImage(parameters,name,width,height);
            }


            if(timelineGraphic == null)
            {
                timelineGraphic = new SKBitmap(width,height);
            }
            double duration = playbackProxy.GetDuration();
            double pos = playbackProxy.GetPosition();
            double beforeLivePointSeconds = 0;
            double afterLivePointSeconds = 0;
            if (this is LiveTvPlayer)
            {
                if (this is LiveTvPlayer && oldStyleLivetvTimeline)
                {
                    double toLive = duration - pos;
                    EPGEvent eventBeingWatched = GetCurrentEvent();
                    if (oldStyleLivetvTimeline && eventBeingWatched != null)
                    {
                        duration = (eventBeingWatched.EndTime - eventBeingWatched.StartTime).TotalSeconds;
                        pos = (DateTime.Now.ToUniversalTime().AddSeconds(-toLive) - eventBeingWatched.StartTime).TotalSeconds;
                        afterLivePointSeconds = (DateTime.Now.ToUniversalTime().AddSeconds(0) - eventBeingWatched.StartTime).TotalSeconds;
                        DateTime dt = DateTime.Now.ToUniversalTime().AddSeconds(-playbackProxy.GetDuration());
                        if (dt < eventBeingWatched.StartTime)
                        {
                            dt = eventBeingWatched.StartTime;
                        }
                        beforeLivePointSeconds = (dt - eventBeingWatched.StartTime).TotalSeconds;
                    }
                }
            }
            int posX = (int)(((double)this.timelineGraphic.Width) / duration * pos);
            if (posX < 0)
            {
                posX = 0;
            }
            SKCanvas g = new SKCanvas(timelineGraphic);
            g.Clear(SKColors.DarkGreen);
            if (beforeLivePointSeconds > 0)
            {
                int posBeforeLive = (int)(((double)this.timelineGraphic.Width) / duration * beforeLivePointSeconds);
                g.DrawRect(new SKRect(0, 0, posBeforeLive, timelineGraphic.Height), new SKPaint { Color = SKColors.DarkRed });
            }
            if (this is LiveTvPlayer && oldStyleLivetvTimeline && afterLivePointSeconds > 0)
            {
                int posAfterLive = (int)(((double)this.timelineGraphic.Width) / duration * afterLivePointSeconds);
                g.DrawRect(SKRect.Create(posAfterLive, 0, timelineGraphic.Width-posAfterLive,timelineGraphic.Height), new SKPaint { Color = SKColors.Gray });
            }
            else
            {
                g.DrawRect(SKRect.Create(posX, 0, timelineGraphic.Width - posX, timelineGraphic.Height), new SKPaint { Color = SKColors.Gray });
            }
            if (commercialSkipPoints.Count > 0)
            {
                foreach(CommercialStartEnd commercial in commercialSkipPoints)
                {
                    int commercialStart = (int)(((double)this.timelineGraphic.Width) / duration * commercial.StartSeconds);
                    int commercialEnd = (int)(((double)this.timelineGraphic.Width) / duration * commercial.EndSeconds);
                    g.DrawRect(SKRect.Create(commercialStart, 0, commercialEnd-commercialStart, timelineGraphic.Height), new SKPaint { Color = SKColors.Black });
                }
            }
            g.DrawRect(SKRect.Create(posX-1, 0, 2, timelineGraphic.Height), new SKPaint { Color = SKColors.White });

            int arrowSize = (int)((double)NorveRix.SkinHelper.GetScreenSize().Width/(double)274);
            {
                SKPath path = new SKPath();
                path.MoveTo(posX - arrowSize, 0);
                path.LineTo(posX + arrowSize, 0);
                path.LineTo(posX, arrowSize);
                path.Close();
                g.DrawPath(path, new SKPaint { Color = SKColors.White });
            }
            {
                SKPath path = new SKPath();
                path.MoveTo(posX - arrowSize, timelineGraphic.Height);
                path.LineTo(posX + arrowSize, timelineGraphic.Height);
                path.LineTo(posX, timelineGraphic.Height - arrowSize);
                path.Close();
                g.DrawPath(path, new SKPaint { Color = SKColors.White });
            }


            g.Dispose();
            return timelineGraphic;            
        }
    }
}
