namespace LandaRia.Players
{
    using NorveRix;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using SkiaSharp;
    using NorveRix.Base;
    using NorveRix.Controls;
    using TalneNia;

    /// <summary>
    /// Seek popup for playback. It shows seven thumbnails 10 seconds apart around selectedSeconds,
    /// plus a timeline with ad breaks. It closes on Escape, on a seek or after timeoutMS of no key
    /// input.
    /// </summary>
    class ThumbskipPlugin : SimplePopup, IPluginCallback, SkinHelper.IGetImageCallback
    {
        private DateTime timeout = DateTime.UtcNow.AddSeconds(30);
        private UiStatic uiStatic;
        private List<Channel> originalChannels;
        private List<string> groups;
        private string filename;
        private int groupIndex;
        DateTime lastReload = DateTime.UtcNow;
        int timeoutMS = 30000;
        private ThumbnailCache cache;
        private int playerSeconds;
        private int duration;
        private SKBitmap timelineGraphic;
        ScheduledRecording recording;        
        private long lastComskipFileSize;
        private bool autoSkipCommercials;
        List<BasePlayer.CommercialStartEnd> commercialSkipPoints = new List<BasePlayer.CommercialStartEnd>();                
        int leftSeconds = -10;
        int rightSeconds = 10;
        int skipForwardSeconds = 60;
        int skipBackSeconds = 30;
        int keyedValue;        
        bool oldStyleLivetvTimeline = SettingsHelper.GetInstance().GetSetting<bool>("/Settings/General/OldStyleTimeLine", false);
        DateTime lastStaleCheck = DateTime.Now;
        DateTime nextExpiry = DateTime.MaxValue;
        private int selectedSeconds = 120;
        private bool liveMode;
        private static SKBitmap liveImage;
        private int slipSeconds;
        private static SKBitmap preSlipImage;
        private DateTime durationTimestamp = DateTime.UtcNow;
        private Dictionary<string, SKBitmap> previousBitmaps = new Dictionary<string, SKBitmap>();

        public ThumbskipPlugin(string filename, int position, int duration, bool liveMode = false) : base(new SkinHelper(@"Popups\ThumbSkip.xml"), "ThumbSkip", new Hashtable(), null)
        {
            // Thumbnails are stored one per 10 seconds, so the position is rounded down to a frame
            // boundary. For example, 127 becomes 120.
            this.selectedSeconds = (position / 10) * 10;
            this.filename = filename;
            this.duration = duration;     
            this.liveMode = liveMode;
            args = GetArgs();
            if (liveMode)
            {
                slipSeconds = SettingsHelper.GetInstance().GetSetting<int>("/Settings/General/SlipSeconds", 1200);
                // These images are static and shared by every instance, so they are built only
                // once, by the first live-mode popup.
                if (liveImage == null)
                {
                    liveImage = GetLiveThumb();
                    preSlipImage = GetPreSlipThumb();
                }
            }
            playerSeconds = selectedSeconds;
            backgroundUiStatic.Args = args;
            timeoutMS = SettingsHelper.GetInstance().GetSetting<int>("/Settings/General/ThumbskipTimeout", 30000);
            timeout = DateTime.UtcNow.AddMilliseconds(timeoutMS);
            skipForwardSeconds = SettingsHelper.GetInstance().GetSetting<int>("/Settings/Playback/SkipForwardSeconds", 60);
            skipBackSeconds = SettingsHelper.GetInstance().GetSetting<int>("/Settings/Playback/SkipBackSeconds", 30);
            recording = ScheduledRecording.LoadFromFileName(filename);
            // Only an in-progress recording is kept. A non-null recording means the duration is
            // still growing and is measured from its StartTime.
            if (recording != null && recording.Status != RecordingStatus.InProgress)
            {
                recording = null;
            }
            string thumbnailPath = Path.ChangeExtension(filename, "thumbnails");            
            cache = ThumbnailCache.GetInstance(thumbnailPath);

            SettingsHelper s = SettingsHelper.GetInstance();
            autoSkipCommercials = s.GetSetting<bool>("/Settings/General/AutoSkip", true);
            LoadCommericalSkipPoints();      

            // Keeps the selection on the last existing thumbnail. With 50 frames the furthest
            // selection is 490.
            if ((selectedSeconds / 10) >= (cache.GetFrameCount() - 1))
            {
                selectedSeconds = (cache.GetFrameCount() - 1) * 10;
            }
        }

        private SKBitmap GetLiveThumb()
        {
            int width = 440;
            int height = 248;
            SKBitmap retval = new SKBitmap(width, height);

            SKCanvas g = new SKCanvas(retval);

            g.Clear(new SKColor(40, 40, 40));

            SKPaint sf = new SKPaint()
            {
                Color = SKColors.White,
                IsAntialias = true,
                Style = SKPaintStyle.Fill,
                TextAlign = SKTextAlign.Center,

                TextSize = 48                
            };
            
            float left = width / 2;
            // Ascent is negative in SkiaSharp, so this offset moves the baseline down to centre
            // the text vertically.
            float top = height / 2 - (sf.FontMetrics.Ascent + sf.FontMetrics.Descent) / 2;
            g.DrawText("Live TV", left, top, sf);            
            return retval;
        }

        private SKBitmap GetPreSlipThumb()
        {
            int width = 440;
            int height = 248;
            SKBitmap retval = new SKBitmap(width, height);

            SKCanvas g = new SKCanvas(retval);

            g.Clear(new SKColor(40, 40, 40));

            SKPaint sf = new SKPaint() 
            { 
                Color = SKColors.White, 
                IsAntialias = true, 
                Style = SKPaintStyle.Fill, 
                TextAlign = SKTextAlign.Center, 
                TextSize = 48 
            };
            float left = width / 2;
            float top = height / 2 - (sf.FontMetrics.Ascent + sf.FontMetrics.Descent) / 2;
            g.DrawText("", left, top, sf);
            return retval;
        }

        private Hashtable GetArgs()
        {
            Hashtable retval = new Hashtable();
            // Mapping these names to this object makes the skin ask GetImage for the timeline and
            // the seven thumbnails.
            retval["@timelineGraphic"] = this;            
            retval["@time-30"] = this;
            retval["@time-20"] = this;
            retval["@time-10"] = this;
            retval["@time0"] = this;
            retval["@time+10"] = this;
            retval["@time+20"] = this;
            retval["@time+30"] = this;
            // Args is a snapshot, so it must be rebuilt after every change to selectedSeconds.
            retval["@selectedSeconds"] = selectedSeconds.ToString();
            if (cache != null)
            {
                retval["@frameCount"] = cache.GetFrameCount();
            }
            TimeSpan ts;
            ts = TimeSpan.FromSeconds(selectedSeconds);
            retval["@readable"] = ts.ToString();
            retval["@position"] = ts.ToString();
            TimeSpan durationSpan = TimeSpan.FromSeconds(duration);
            if (recording != null)
            {
                ts = DateTime.UtcNow - recording.StartTime;
                durationSpan = TimeSpan.FromSeconds((int)ts.TotalSeconds);
                retval["@duration"] = durationSpan.ToString();
            }
            else if (liveMode)
            {                
                durationSpan = TimeSpan.FromSeconds(GetDuration());
                retval["@duration"] = durationSpan.ToString();
                if (!oldStyleLivetvTimeline)
                {
                    // The new-style live timeline shows the position as a negative offset from
                    // now. For example, 3725 seconds behind live shows as -01:02:05.
                    int seconds = GetDuration() - selectedSeconds;
                    DateTime d = DateTime.Now;
                    retval["@duration"] = d.ToShortTimeString();
                    retval["@position"] = string.Format("-{0:d2}:{1:d2}:{2:d2}", seconds / 60 / 60, (seconds / 60) % 60, seconds % 60);
                }
            }
            return retval;
        }

        public override List<UiElement> GetRenderList()
        {
            return base.GetRenderList();
        }

        public override bool OnKeyDown(KeyEventArgs e)
        {
            timeout = DateTime.UtcNow.AddMilliseconds(timeoutMS);
            if (e.KeyCode == Keys.Escape)
            {
                // The cache is dropped before closing so it is not used again after the popup goes
                // away.
                cache = null;
                callback.PluginCallback(this, "ClearPopup", null);
                return true;
            }
            else if (e.KeyCode == Keys.Return)
            {
                cache = null;                
                // Adding 5 seeks to the middle of the 10-second window the thumbnail stands for.
                callback.PluginCallback(this, "SeekTo", selectedSeconds + 5);
                return true;
            }
            else if (e.KeyCode == Keys.Left)
            {
                if (selectedSeconds > 0)
                {
                    if (e.Control)
                    {
                        Back(skipBackSeconds);
                    }
                    else
                    {
                        Back(10);
                    }
                }
                return true;
            }
            else if (e.KeyCode == Keys.Right)
            {
                // Recordings stop 10 seconds before the end, on the last full thumbnail. Live mode
                // may reach the live edge itself.
                int maxTime = GetDuration() - 10;
                if (liveMode)
                {
                    maxTime = GetDuration();
                }
                if (selectedSeconds < maxTime)
                {
                    if (e.Control)
                    {
                        Forward(skipForwardSeconds);
                    }
                    else
                    {
                        Forward(10);
                    }
                }
                return true;
            }
            else if (e.KeyCode == Keys.Prior)
            {
                // Page keys do not return here, so they also reach the digit check and the base
                // handler.
                Back(skipBackSeconds);                
            }
            else if (e.KeyCode == Keys.Next)
            {
                Forward(skipForwardSeconds);
            }
            Keys key = e.KeyCode;
            // Unshifted digits build a number of up to four digits. A fifth digit starts over, so
            // 9999 followed by 5 gives 5. A shifted digit resets the number to 0.
            if (key >= Keys.D0 && key <= Keys.D9)
            {

                if (!e.Shift)
                {
                    int val;
                    val = e.KeyValue - '0';

                    keyedValue *= 10;
                    keyedValue += val;

                    if (keyedValue > 9999)
                    {
                        keyedValue = e.KeyValue - '0';
                    }
                }
                else
                {
                    keyedValue = 0;             
                }                
            }            
            return base.OnKeyDown(e);
        }

        private void Forward(int seconds)
        {
            selectedSeconds += seconds;
            if (liveMode)
            {
                // In live mode, one index past the last frame is allowed. That slot shows the live
                // image.
                if (selectedSeconds / 10 >= cache.GetFrameCount())
                {
                    selectedSeconds = cache.GetFrameCount() * 10;
                }
            }
            else if (selectedSeconds / 10 >= cache.GetFrameCount() - 1)
            {
                selectedSeconds = (cache.GetFrameCount() - 1) * 10;
            }            
            // Auto-skip runs only when moving forward, so stepping back into an ad break is
            // possible.
            CheckAutoComskip();
            backgroundUiStatic.Args = GetArgs();
        }

        private void Back(int seconds)
        {
            selectedSeconds -= seconds;
            if (selectedSeconds < 0)
            {
                selectedSeconds = 0;
            }
            if (liveMode)
            {                
                // Live mode cannot go back beyond the slip buffer. With a duration of 3000 and
                // slipSeconds of 1200, the earliest selection is 1800.
                if (selectedSeconds < GetDuration() - slipSeconds)
                {
                    selectedSeconds = GetDuration() - slipSeconds;                    
                }
            }            
            backgroundUiStatic.Args = GetArgs();
        }

        private int GetDuration()
        {
            TimeSpan ts = TimeSpan.FromSeconds(duration);
            if (recording != null)
            {
                TimeSpan elapsed = DateTime.UtcNow - recording.StartTime;
                ts = TimeSpan.FromSeconds((int)elapsed.TotalSeconds);                
            }
            if (liveMode)
            {
                // In live mode, the duration keeps growing by the time elapsed since the popup was
                // created.
                TimeSpan ts2 = DateTime.UtcNow - durationTimestamp;
                
                return (int)ts.TotalSeconds + (int)ts2.TotalSeconds; 
            }
            return (int)ts.TotalSeconds;
        }

        public override bool OnClick(PointF point)
        {
            System.Drawing.RectangleF location = skinHelper.GetRelativeElementRectangle("ThumbSkip");
            // Converts the click into percent coordinates within the ThumbSkip element, which is
            // what the skin lookup expects.
            float relativeX = (100f/location.Width * (point.X - location.X));
            float relativeY = (100f / location.Height * (point.Y - location.Y));
            string item = skinHelper.GetNamedSubElementAtPoint("ThumbSkip", new PointF(relativeX, relativeY));
            if (item != null && item.Contains("@time"))
            {
                int seconds = selectedSeconds;
                if (item.Contains("-30"))
                {
                    seconds -= 30;
                }
                else if (item.Contains("-20"))
                {
                    seconds -= 20;
                }
                else if (item.Contains("-10"))
                {
                    seconds -= 10;
                }
                else if (item.Contains("+10"))
                {
                    seconds += 10;
                }
                else if (item.Contains("+20"))
                {
                    seconds += 20;
                }
                else if (item.Contains("+30"))
                {
                    seconds += 30;
                }
                if (seconds < 0)
                {
                    seconds = 0;
                }
                
                // Clicks on thumbnails past the end are clamped to the current duration.
                int duration = GetDuration();
                if (seconds > duration)
                {
                    seconds = duration;
                }
                cache = null;                
                callback.PluginCallback(this, "SeekTo", seconds + 5);                
                return true;
            }
            return base.OnClick(point);
        }

        public override bool OnDblClick(PointF location)
        {
            return base.OnDblClick(location);
        }

        public override void OnMouseWheel(MouseEventArgs e)
        {
            if (e.Delta > 0)
            {
                // The wheel is mapped to Up and Down key presses. This also resets the idle
                // timeout.
                OnKeyDown(new KeyEventArgs(Keys.Up));                
            }
            else if (e.Delta < 0)
            {
                OnKeyDown(new KeyEventArgs(Keys.Down));
            }
        }

        public override bool NeedsRendering()
        {
            if (recording != null)
            {
                if (lastReload < DateTime.UtcNow.AddSeconds(5))
                {
                    lastReload = DateTime.UtcNow;
                    // The frame count is taken before reloading the cache, so new thumbnails can
                    // be detected and trigger a redraw.
                    int frameCount = cache.GetFrameCount();
                    string thumbnailPath = Path.ChangeExtension(filename, "thumbnails");                    
                    cache = ThumbnailCache.GetInstance(thumbnailPath);
                    TimeSpan ts = DateTime.UtcNow - recording.StartTime;
                    duration = (int)ts.TotalSeconds;

                    // Once the scheduled end has passed, the duration is frozen at the scheduled
                    // length and the recording is treated as finished.
                    if (recording.EndTime < DateTime.UtcNow)
                    {
                        ts = recording.EndTime - recording.StartTime;
                        duration = (int)ts.TotalSeconds;
                        recording = null;
                    }
                    if (frameCount != cache.GetFrameCount())
                    {
                        backgroundUiStatic.Args = GetArgs();
                        return true;
                    }
                }
            }
            if (liveMode)
            {
                if (liveMode)
                {
                    // The slip floor is applied again on each frame because the live duration
                    // keeps advancing.
                    if (selectedSeconds < GetDuration() - slipSeconds)
                    {
                        selectedSeconds = GetDuration() - slipSeconds;
                    }
                }
                if (lastReload.AddSeconds(5) < DateTime.UtcNow)
                {
                    lastReload = DateTime.UtcNow;                    
                    string thumbnailPath = Path.ChangeExtension(filename, "thumbnails");
                    cache = ThumbnailCache.GetInstance(thumbnailPath);
                    backgroundUiStatic.Args = GetArgs();
                    return true;
                }
            }
            // Idle timeout: the popup asks to be cleared and stops rendering.
            if (timeout < DateTime.UtcNow)
            {
                cache = null;
                callback.PluginCallback(this, "ClearPopup", null);
                return false;
            }
            return true;
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        public void LoadCommericalSkipPoints()
        {
            StreamReader f = null;
            // The EDL file sits next to the media file, with the same base name.
            string edlFile = filename.Substring(0, filename.LastIndexOf(".")) + ".edl";
            if (File.Exists(edlFile))
            {                
                FileInfo info = new FileInfo(edlFile);
                // A file size equal to the last load means the file is unchanged, so it is not
                // parsed again. A size of 0 means nothing has been loaded yet.
                if (lastComskipFileSize != 0 && info.Length == lastComskipFileSize)
                {
                    return;
                }
                lastComskipFileSize = info.Length;
                f = File.OpenText(edlFile);
                Logger.Debug("Loading commercial skip points");
            }
            else
            {
                Logger.Debug("comskip edl file does not exist locally for (" + filename + ")");
                try
                {
                    // The server is asked only in client mode and only when the media file is not
                    // local. Server errors are logged and leave no points loaded.
                    if (!File.Exists(filename) && SettingsHelper.GetInstance().GetSetting<bool>("/Settings/Recording/ClientMode", false))
                    {
                        string comskipinfo = RecordingServiceProxy.GetInstance().GetExtraInfo("comskip.info", filename);
                        if (comskipinfo == null)
                        {
                            Logger.Debug("server reports comskip is of null size");
                        }
                        else if (comskipinfo.Length == 0)
                        {
                            Logger.Debug("server reports comskip is of 0 size");
                        }
                        if (comskipinfo != null && comskipinfo.Length > 0)
                        {
                            Logger.Debug("server reports comskip file is " + comskipinfo.Length + " bytes long");
                            // An unchanged length returns early and keeps the current skip points.
                            if (comskipinfo.Length == lastComskipFileSize)
                            {
                                return;
                            }
                            lastComskipFileSize = comskipinfo.Length;
                            Logger.Debug("Got comskip.info from server");
                            f = new StreamReader(new MemoryStream(new System.Text.ASCIIEncoding().GetBytes(comskipinfo)));
                        }                        
                    }
                }
                catch (Exception oops)
                {
                    Logger.Error("Unexpected error retrieving comskip info from server: " + oops.ToString());
                }
            }            
            // The list is replaced only after the checks above pass. With no source it ends up
            // empty.
            commercialSkipPoints = new List<BasePlayer.CommercialStartEnd>();

            try
            {
                if (f != null)
                {
                    // The offsets are stored in milliseconds. A setting of 500 shifts a time by
                    // 0.5 seconds.
                    double offset = SettingsHelper.GetInstance().GetSetting<int>("/Settings/General/ComskipStartOffset", 0) / 1000.0;
                    double endoffset = SettingsHelper.GetInstance().GetSetting<int>("/Settings/General/ComskipEndOffset", 0) / 1000.0;

                    string line = f.ReadLine();
                    while (line != null)
                    {
                        Logger.Debug("Loading commercial skip points");
                        // Only lines with exactly three fields are used. A field that fails to
                        // parse skips just that line.
                        string[] lineParts = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (lineParts.Length == 3)
                        {
                            try
                            {
                                // The first column takes the start offset and the second takes the
                                // end offset. Both are clamped at 0.
                                double endSeconds = Double.Parse(lineParts[0], System.Globalization.NumberFormatInfo.InvariantInfo);
                                endSeconds += offset;
                                if (endSeconds < 0)
                                {
                                    endSeconds = 0;
                                }
                                double startSeconds = Double.Parse(lineParts[1], System.Globalization.NumberFormatInfo.InvariantInfo);
                                startSeconds += endoffset;
                                if (startSeconds < 0)
                                {
                                    startSeconds = 0;
                                }
                                BasePlayer.CommercialStartEnd point = new BasePlayer.CommercialStartEnd(endSeconds, startSeconds);
                                commercialSkipPoints.Add(point);
                                if (point.Done)
                                {
                                    Logger.Debug("  " + endSeconds + " - " + startSeconds + " (ignoring - before resume)");
                                }
                                else
                                {
                                    Logger.Debug("  " + endSeconds + " - " + startSeconds);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                        line = f.ReadLine();
                    }
                    // Any read error also drops the remaining lines but keeps the points already
                    // added.
                    f.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        public void PluginCallback(object source, string command, object args)
        {
            if (command == "DropOut")
            {
                // DropOut brings this popup back to the front.
                PluginHelperFactory.GetPluginHelper().ActivatePopup(this);                
            }
        }
               
        public SKBitmap GetTimeline(Hashtable parameters, int width, int height)
        {
            // The bitmap is created once, at the first requested size, and is redrawn in place
            // after that.
            if (timelineGraphic == null)
            {
                timelineGraphic = new SKBitmap(width, height);
            }            
            using (SKCanvas g = new SKCanvas(timelineGraphic))
            {
                g.Clear(SKColors.DarkGreen);
                int duration = GetDuration();
                // The scale uses duration minus 10, matching the furthest selectable point. With
                // width 600, duration 610 and a selection of 300, the marker sits at x = 300.
                int progressPosition = (int)((double)timelineGraphic.Width / (double)(duration - 10) * selectedSeconds);
                if (progressPosition < 0)
                {
                    progressPosition = 0;
                }
                using (SKPaint brush = new SKPaint { Color = SKColors.Gray })
                {
                    g.DrawRect(NorveRix.SkinHelper.FromRect(progressPosition, 0, timelineGraphic.Width - progressPosition, timelineGraphic.Height), brush);
                }
                if (commercialSkipPoints.Count > 0)
                {
                    using (SKPaint blackBrush = new SKPaint { Color = SKColors.Black })
                    {
                        foreach (BasePlayer.CommercialStartEnd point in commercialSkipPoints)
                        {
                            // Ad breaks are scaled over the full duration and drawn in black over
                            // the progress fill.
                            int commercialStart = (int)((double)timelineGraphic.Width / (double)duration * point.StartSeconds);                            
                            int commercialWidth = (int)((double)timelineGraphic.Width / (double)duration * point.EndSeconds) - commercialStart;                            
                            g.DrawRect(NorveRix.SkinHelper.FromRect(commercialStart, 0, commercialWidth, timelineGraphic.Height), blackBrush);                            
                        }
                    }
                }
                using (SKPaint brush = new SKPaint { Color = SKColors.White })
                {
                    g.DrawRect(NorveRix.SkinHelper.FromRect(progressPosition - 1, 0, 2, timelineGraphic.Height), brush);
                }

                // The arrow size scales with screen width. A width of 1920 gives 7 pixels.
                int arrowOffset = (int)(SkinHelper.GetScreenSize().Width / 274.0);
                using (SKPath path = new SKPath())
                {
                    path.MoveTo(new SKPoint(arrowOffset - progressPosition, 0));
                    path.LineTo(new SKPoint(progressPosition + arrowOffset, 0));
                    path.LineTo(new SKPoint(progressPosition, arrowOffset));
                    path.LineTo(new SKPoint(progressPosition - arrowOffset, 0));
                    path.Close();
                    using (SKPaint brush = new SKPaint { Color = SKColors.White })
                    {
                        g.DrawPath(path, brush);
                    }
                }
                using (SKPath path = new SKPath())
                {
                    path.MoveTo(new SKPoint(arrowOffset - progressPosition, timelineGraphic.Height));
                    path.LineTo(new SKPoint(progressPosition + arrowOffset, timelineGraphic.Height));
                    path.LineTo(new SKPoint(progressPosition, timelineGraphic.Height - arrowOffset));
                    path.LineTo(new SKPoint(progressPosition - arrowOffset, timelineGraphic.Height));
                    path.Close();
                    using (SKPaint brush = new SKPaint() { Color = SKColors.White })
                    {
                        g.DrawPath(path, brush);
                    }
                }
            }
            return timelineGraphic;
        }

        void CheckAutoComskip()
        {
            if (autoSkipCommercials && commercialSkipPoints.Count > 0)
            {
                // Landing inside an ad break jumps to its end once. Done stops the same break from
                // being skipped again.
                double t = selectedSeconds;

                for (int i = 0; i < commercialSkipPoints.Count; i++)
                {
                    BasePlayer.CommercialStartEnd cp = commercialSkipPoints[i];
                    if (cp.StartSeconds <= t && cp.EndSeconds >= t)
                    {
                        if (cp.Done)
                        {
                            break;
                        }
                        selectedSeconds = (int)cp.EndSeconds;
                        cp.Done = true;
                        break;
                    }
                }
            }
        }

        public SKBitmap GetImage(Hashtable parameters, string name, int width, int height)
        {
            if (name == "@timelineGraphic")
            {
                return GetTimeline(parameters, width, height);
            }
            // The duration is rounded down to 10 seconds to line up with the thumbnail grid.
            int duration = GetDuration() / 10 * 10;
            int adjustedSeconds = selectedSeconds;
            if (name == "@time-30")
            {
                adjustedSeconds = selectedSeconds - 30;
            }
            if (name == "@time-20")
            {
                adjustedSeconds = selectedSeconds - 20;
            }
            if (name == "@time-10")
            {
                adjustedSeconds = selectedSeconds - 10;
            }
            if (name == "@time0")
            {
                adjustedSeconds = selectedSeconds;
            }
            if (name == "@time+10")
            {
                adjustedSeconds = selectedSeconds + 10;
            }
            if (name == "@time+20")
            {
                adjustedSeconds = selectedSeconds + 20;
            }
            if (name == "@time+30")
            {
                adjustedSeconds = selectedSeconds + 30;
            }
            if (liveMode)
            {
                int index = adjustedSeconds / 10;
                // An index equal to the frame count is the live edge, which has no thumbnail yet.
                if (cache.GetFrameCount() == index)
                {
                    return liveImage;
                }
                // Times before the slip window show a placeholder instead of a frame.
                if (adjustedSeconds < duration - slipSeconds)
                {
                    return preSlipImage;
                }
            }
            // Offsets before the start show no image.
            if (adjustedSeconds < 0)
            {
                return null;
            }
            byte[] frame = cache.GetThumbnailForTime(adjustedSeconds);
            if (frame != null)
            {
                using (MemoryStream m = new MemoryStream(frame))
                {
                    SKBitmap retval = SKBitmap.Decode(m);
                    // Each slot keeps one decoded bitmap alive. The previous bitmap is disposed
                    // when the slot is replaced.
                    if (previousBitmaps.ContainsKey(name))
                    {
                        previousBitmaps[name].Dispose();
                    }
                    previousBitmaps[name] = retval;
                    return retval;
                }
            }
            
            return null;
        }

    }
}
