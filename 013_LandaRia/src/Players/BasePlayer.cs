using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using System.Collections;
using System.IO;

using NorveRix;
using TalneNia;
using LandaRia.Subtitles;

using NorveRix.Controls;

namespace LandaRia.Players
{
    public class BasePlayer : NorveRix.SkinHelper.IGetImageCallback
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
        protected Bitmap osdImage;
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
        protected Bitmap timelineGraphic;
        protected DateTime uiTimelineVisibleUntil = DateTime.MinValue;
        protected int timelineVisibleDurationMS = 4000;
        protected int skipForwardSeconds = 60;
        protected int skipBackSeconds = 30;
        protected int skipFFSeconds = 10;
        protected int skipRWSeconds = 10;
        protected bool paused;
        protected bool oldStyleLivetvTimeline = false;
        protected bool autoSkipCommercials = true;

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

        public virtual void PlaybackEnded()
        {
            Stop();            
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

        public bool OnClick(System.Drawing.PointF location)
        {
            return false;
        }

        public bool OnDblClick(System.Drawing.PointF location)
        {
            return false;
        }

        public virtual bool HandleCommand(string command)
        {
            return false;
        }

        public virtual void ClearOSD()
        {
            playbackProxy.HideOSD();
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
                case @"Pause":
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
        public List<string> GetSubtitleStreams()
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
            return avaliableStreams;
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
                        subtitleRenderer = new TeletextSubtitleRenderer((IDVBTeletextData)playbackProxy, playbackProxy.GetTransparentColor(), pid, page);
                    }
                }
                else if (streamType == @"ClosedCaptions")
                {
                    if (playbackProxy is ICCSubtitleData)
                    {
                        subtitleRenderer = new CCSubtitleRenderer((ICCSubtitleData)playbackProxy, playbackProxy.GetTransparentColor());
                    }
                }
                else if (streamType == @"DVDSubtiles")
                {
                    if (playbackProxy is PlaybackProxyFactory)
                    {
                        int index = int.Parse(xml.SelectSingleNode(@"/SubtitleStream/Index").InnerText);
                        ((PlaybackProxyFactory)playbackProxy).DVDShowSubtitleStream(index);
                    }
                }
                else if (streamType == @"None" && this is DVDPlayer)
                {
                    ((PlaybackProxyFactory)playbackProxy).DVDShowSubtitleStream(-1);                    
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
                if(activePlugin.NeedsRendering())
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

        public Image GetCovertArtImage(Hashtable parameters,string name, int width, int height)
        {
            string covertArt = (string)parameters["@covertArtFileName"];
            if (File.Exists(covertArt))
            {
                bool keepMaintainAspectRatio = true;
                if (ImageCache.GetInstance().HasCachedImage(covertArt, width, height, keepMaintainAspectRatio))
                {
                    Image img = ImageCache.GetInstance().GetImage(covertArt, width, height, keepMaintainAspectRatio, false);
                    if (img != null)
                    {
                        return img;
                    }
                }
            }
            return null;
        }

        public System.Drawing.Image GetImage(Hashtable parameters,string name,int width, int height)
        {

            if (name=="@coverArt")
            {
                return GetCovertArtImage(parameters,name,width,height);
            }


            if(timelineGraphic == null)
            {
                timelineGraphic = new Bitmap(width,height);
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
            Graphics g = Graphics.FromImage(timelineGraphic);
            g.Clear(Color.DarkGreen);
            if (beforeLivePointSeconds > 0)
            {
                int posBeforeLive = (int)(((double)this.timelineGraphic.Width) / duration * beforeLivePointSeconds);
                g.FillRectangle(Brushes.DarkRed, new Rectangle(0, 0, posBeforeLive, timelineGraphic.Height));
            }
            if (this is LiveTvPlayer && oldStyleLivetvTimeline && afterLivePointSeconds > 0)
            {
                int posAfterLive = (int)(((double)this.timelineGraphic.Width) / duration * afterLivePointSeconds);
                g.FillRectangle(Brushes.Gray, new Rectangle(posAfterLive, 0, timelineGraphic.Width-posAfterLive,timelineGraphic.Height));
            }
            else
            {
                g.FillRectangle(Brushes.Gray, new Rectangle(posX, 0, timelineGraphic.Width - posX, timelineGraphic.Height));
            }
            if (commercialSkipPoints.Count > 0)
            {
                foreach(CommercialStartEnd commercial in commercialSkipPoints)
                {
                    int commercialStart = (int)(((double)this.timelineGraphic.Width) / duration * commercial.StartSeconds);
                    int commercialEnd = (int)(((double)this.timelineGraphic.Width) / duration * commercial.EndSeconds);
                    g.FillRectangle(Brushes.Black, new Rectangle(commercialStart, 0, commercialEnd-commercialStart, timelineGraphic.Height));
                }
            }
            g.FillRectangle(Brushes.White, new Rectangle(posX-1, 0, 2, timelineGraphic.Height));

            int arrowSize = (int)((double)NorveRix.SkinHelper.GetScreenSize().Width/(double)274);
            {
                System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
                path.AddLine(posX - arrowSize, 0, posX + arrowSize, 0);
                path.AddLine(posX + arrowSize, 0, posX, arrowSize);
                path.AddLine(posX, arrowSize, posX - arrowSize, 0);
                path.CloseFigure();
                g.FillPath(Brushes.White, path);
            }
            {
                System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
                path.AddLine(posX - arrowSize, timelineGraphic.Height, posX + arrowSize, timelineGraphic.Height);
                path.AddLine(posX + arrowSize, timelineGraphic.Height, posX, timelineGraphic.Height - arrowSize);
                path.AddLine(posX, timelineGraphic.Height - arrowSize, posX - arrowSize, timelineGraphic.Height);
                path.CloseFigure();
                g.FillPath(Brushes.White, path);
            }


            g.Dispose();
            return timelineGraphic;            
        }
    }
}
