/*
 * Shows a scrollable TV programme grid: a fixed number of screen rows, each pairing a channel
 * label image with a strip image in which every show in the visible time window is painted as a
 * box. Initialise loads the channel list and skin settings and builds the row images, and Activate
 * runs it on first use and moves the window to the current half hour. Key, click, wheel and
 * button-strip input only changes the shared selection state (selected channel and show, top
 * channel, window start). NeedsRendering notices such changes through a hash string and calls
 * UpdateGuide, which repaints the rows, records clickable show rectangles for OnClick and
 * OnDblClick, and fills the selected-show details. Event-bus notifications reload channels and
 * settings, or the scheduled recordings that colour the boxes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Xml;
using NorveRix;
using NorveRix.Controls;
using LandaRia.Utility;

namespace LandaRia.TV
{
    /// <summary>
    /// One instance serves as the screen, the event-bus listener, the callback target for the
    /// details popup and the callback for its own button strip, so all of them share the same
    /// selection fields.
    /// </summary>
    public class TVGuide: IScreenPlugin, IEventNotification, IPluginCallback, UiButtonStrip.IUiButtonStripCallback
    {
        /// <summary>
        /// Marker for "no show selected". While selectedShowIndex holds it, UpdateGuide
        /// auto-selects a show on the selected channel, and ShowEventDetails rejects it through its
        /// range check.
        /// </summary>
        private const int SELECT_UNDEFINED = -1;

        /// <summary>
        /// Set by Initialise. Activate checks it so that the channel load and row construction run
        /// only once per instance.
        /// </summary>
        private bool       initialised = false;
        protected SkinHelper skinHelper = null;

        /// <summary>
        /// Null until Initialise runs. Notify replaces the whole list, and every channel index
        /// field in this class indexes into it.
        /// </summary>
        private List<Channel> channels = null;   
     
        /// <summary>
        /// These defaults stay in use unless the skin's Guide node supplies colour attributes with
        /// the matching names.
        /// </summary>
        private Brush      guideBackgroundBrush = Brushes.Black;
        private Brush      guideSelectedBrush = Brushes.DarkGreen;
        private Brush      guideRecordingBrush = Brushes.DarkRed;
        private Brush      guideRecordingSelectedBrush = Brushes.Red;
        /// <summary>
        /// Channel indexes shown in the current rows, top to bottom, as collected by UpdateGuide's
        /// first pass. The Return-key channel jump reads it to decide whether the view has to
        /// scroll.
        /// </summary>
        private List<int>  visibleChannelIndexes = new List<int>();        
        /// <summary>
        /// Last key string built by NeedsRendering. Starts empty, so the first NeedsRendering call
        /// always updates the guide.
        /// </summary>
        private string     lastRenderHash = "";

        private UiButtonStrip uiButtonStrip = null;
        
        private int        selectedChannelIndex = 0;
        /// <summary>
        /// Index into selectedChannelListings, which holds the channel's whole cached listing, not
        /// only the shows inside the visible window.
        /// </summary>
        private int        selectedShowIndex = SELECT_UNDEFINED;        
        /// <summary>
        /// Screen row (0 to visibleRows-1) that holds the selected channel. Up and Down use it to
        /// decide when to scroll the top channel instead of only moving the highlight.
        /// </summary>
        private int        selectedRowIndex = 0;
        /// <summary>
        /// Channel index shown in the top row. It wraps in both directions, so the channel list
        /// behaves as a ring.
        /// </summary>
        private int        visibleChannelIndex = 0;
        /// <summary>
        /// Local time at the left edge of the grid. Initialise and Activate align it to :00 or :30;
        /// the input handlers shift it by 30 minutes, by visibleMinutes or by whole days.
        /// </summary>
        private DateTime   visibleStartTime = DateTime.Now;
        private bool       wrapText;
        /// <summary>
        /// Updated by key presses and clicks. NeedsRendering calls Activate, which resets the
        /// selection and window, once this is more than 5 minutes old.
        /// </summary>
        private DateTime   lastUserActivity = DateTime.Now;
        private List<EPGEvent> selectedChannelListings = null;
        /// <summary>
        /// Digits typed so far for a channel number, at most four. Every key other than a digit
        /// resets it to 0 at the end of OnKeyDown.
        /// </summary>
        private int        keyedValue;

        /// <summary>
        /// Width of the time window in minutes. Initialise and Notify overwrite it from the
        /// VisibleGuideMinutes setting, with 180 as the default.
        /// </summary>
        int visibleMinutes = 180;
        /// <summary>
        /// Initialise resets this to 7 and then lets the Guide node's visibleChannels attribute
        /// override it.
        /// </summary>
        int visibleRows = 7;

        UiStatic dateTimeStatic = null;
        UiStatic timelineStatic = null;
        UiStatic selectedShowStatic = null;

        UiStatic currentTimeIndictorAbove = null; 
        UiStatic currentTimeIndictorBelow = null;

        /// <summary>
        /// Maps a show box, in the same relative coordinates as the row elements, to the channel
        /// and show it belongs to. It is recreated at the start of every UpdateGuide call and
        /// filled as rows are painted.
        /// </summary>
        private Dictionary<RectangleF, ChannelShowIndex> clickableEvent = new Dictionary<RectangleF, ChannelShowIndex>();
        /// <summary>
        /// Each list holds visibleRows slots that are reused across updates. A slot's index does
        /// not have to match the screen row it shows, because UpdateGuide repositions slots as it
        /// paints them.
        /// </summary>
        private List<UiElement> channelRowElement = null; 
        private List<UiElement> guideRowElement = null;
        /// <summary>
        /// Per-slot content key used by UpdateGuide's first pass: a row whose key is found here
        /// keeps that slot instead of being repainted.
        /// </summary>
        private List<string> guideRowHash = null;
        private List<string> channelRowHash = null;

        /// <summary>
        /// Keyed by the EPG event OID of the recorded show, so a guide box can be matched to its
        /// recording through showEvent.OID.
        /// </summary>
        private Dictionary<int, ScheduledRecording>  pendingRecordings = new Dictionary<int, ScheduledRecording>();
       
        private ListingCache listingCache = null;
 
        /***
         * CONSTRUCTION
         */
        public TVGuide()
        {            
        }

        public void Initialise()
        {
            // The flag is set before any loading, so a second Activate does not re-enter
            // Initialise even if a later step throws.
            initialised = true;
            lastUserActivity = DateTime.Now;
            
            listingCache = new ListingCache();
              
            channels = Channel.LoadAll();

            // Only the first mapping's service type is checked. Channels with no mappings at all
            // are also dropped, because only channels with at least one mapping can reach the Add
            // call.
            if (SettingsHelper.GetInstance().GetSetting("/Settings/General/HideRadioInTVGuide", false))
            {
                List<Channel> channels1 = new List<Channel>();
                foreach (Channel channel in channels)
                {                 
                    if (channel.Mappings.Count > 0)
                    {
                        if (channel.Mappings[0].serviceType == (int) ChannelMapping.ServiceType.AUDIO)
                            continue;
                        else if (channel.Mappings[0].serviceType == (int)ChannelMapping.ServiceType.DATA)
                            continue;
                        else
                            channels1.Add(channel);
                    }
                }
                channels = channels1;
            }
                     
            // Selection starts at the first channel in the top row. The listing is fetched only
            // when a channel exists, so an empty list leaves selectedChannelListings null.
            selectedChannelIndex = 0;
            visibleChannelIndex = 0;
            selectedRowIndex = 0;
            if (channels.Count > 0)
            {
                selectedChannelListings = listingCache.GetListings(channels[selectedChannelIndex]);
            }
            selectedShowIndex = SELECT_UNDEFINED;
            
            skinHelper = new SkinHelper("TV Guide\\Guide.xml");

            // The strip starts hidden. OnMouseMove shows it when the pointer comes near its
            // location, and GetRenderList draws it only while VisibleUntil is in the future.
            uiButtonStrip  = new UiButtonStrip("ButtonList", new string[] { "Back" }, this, new Hashtable(), skinHelper);
            uiButtonStrip.Visible = false;

            dateTimeStatic  = new UiStatic("GuideDateTime", new Hashtable(), skinHelper);
            timelineStatic  = new UiStatic("GuideTimeLine", new Hashtable(), skinHelper);
            selectedShowStatic = new UiStatic("SelectedShowDetails", new Hashtable(), skinHelper);
            currentTimeIndictorAbove = new UiStatic("CurrentTimeAbove", new Hashtable(), skinHelper);
            currentTimeIndictorBelow = new UiStatic("CurrentTimeBelow", new Hashtable(), skinHelper);
            
            // Note that we can override the number of visible channel rows in the XML file
            visibleRows = 7;

            wrapText = false;

            XmlNode guideNode = skinHelper.GetElementNode("Guide");
            if (guideNode != null)
            {
                // int.Parse throws a FormatException if visibleChannels is not an integer, which
                // stops Initialise before the row lists are built.
                if (guideNode.Attributes.GetNamedItem("visibleChannels") != null)
                {
                    visibleRows = int.Parse(guideNode.Attributes.GetNamedItem("visibleChannels").InnerText);
                }

                // Only the exact lowercase text "true" turns wrapping on; any other value leaves
                // the NoWrap flag in place.
                if ((guideNode.Attributes.GetNamedItem("wrapText") != null) &&
                    (guideNode.Attributes.GetNamedItem("wrapText").InnerText == "true"))
                {
                    wrapText = true;
                }

                // Each colour attribute gets its own new SolidBrush built from the colour the skin
                // helper resolves.
                if (guideNode.Attributes.GetNamedItem("backgroundColor") != null)
                {
                    Color bgColor = skinHelper.GetColor(guideNode.Attributes.GetNamedItem("backgroundColor").InnerText);
                    guideBackgroundBrush = new SolidBrush(bgColor);
                }
                if (guideNode.Attributes.GetNamedItem("selectedColor") != null)
                {
                    Color sColor = skinHelper.GetColor(guideNode.Attributes.GetNamedItem("selectedColor").InnerText);
                    guideSelectedBrush = new SolidBrush(sColor);
                }
                if (guideNode.Attributes.GetNamedItem("recordingColor") != null)
                {
                    Color recColor = skinHelper.GetColor(guideNode.Attributes.GetNamedItem("recordingColor").InnerText);
                    guideRecordingBrush = new SolidBrush(recColor);
                }
                if (guideNode.Attributes.GetNamedItem("recordingSelectedColor") != null)
                {
                    Color recSColor = skinHelper.GetColor(guideNode.Attributes.GetNamedItem("recordingSelectedColor").InnerText);
                    guideRecordingSelectedBrush = new SolidBrush(recSColor);
                }
            }
                        
            guideRowElement = new List<UiElement>();
            guideRowHash = new List<string>();
            
            channelRowElement = new List<UiElement>();
            channelRowHash = new List<string>();
            
            // Builds one channel-label element and one guide-strip element per visible row, each
            // starting from the skin's Guide or Channels rectangle.
            for (int i = 0; i < visibleRows; i++)
            {
                guideRowElement.Add(new UiElement(
                    "Guide", 
                    skinHelper.GetRelativeElementRectangle("Guide"),                     
                    skinHelper.RenderElement(null, "Guide", new Hashtable()), 
                    skinHelper.GetElementAlpha("Guide")));                

                // Rows are stacked downward with a 0.2 gap. With a Guide rectangle at Y 20 and
                // height 5, row 0 sits at Y 20, row 1 at 25.2 and row 2 at 30.4.
                guideRowElement[i].relativeRect = new RectangleF( guideRowElement[i].relativeRect.X,
                  guideRowElement[i].relativeRect.Y + i * (guideRowElement[i].relativeRect.Height + 0.2f),
                  guideRowElement[i].relativeRect.Width,
                  guideRowElement[i].relativeRect.Height);

                // An empty key can never equal a real row key, which always starts with
                // "CHANNEL-", so a slot holding it never matches in UpdateGuide's first pass.
                guideRowHash.Add("");


                // Blank placeholders let the Channels element render before any channel is
                // assigned to the slot.
                Hashtable channelRowProperties = new Hashtable();
                channelRowProperties["@name"] = "";
                channelRowProperties["@number"] = "";

                channelRowElement.Add(new UiElement(
                    "Channels", 
                    skinHelper.GetRelativeElementRectangle("Channels"), 
                    skinHelper.RenderElement(null, "Channels", channelRowProperties), 
                    skinHelper.GetElementAlpha("Channels")));

                channelRowElement[i].relativeRect = new RectangleF( channelRowElement[i].relativeRect.X,
                    channelRowElement[i].relativeRect.Y + i * (channelRowElement[i].relativeRect.Height + 0.2f),
                    channelRowElement[i].relativeRect.Width,
                    channelRowElement[i].relativeRect.Height);

                channelRowHash.Add("");
            }

            // Registers this instance so Notify receives the reload events.
            EventBus.GetInstance().AddListener(this);
            
            visibleMinutes = SettingsHelper.GetInstance().GetSetting("/Settings/General/VisibleGuideMinutes", 180);
            
            // find the closest 30 minute from the current time to be the start of our window                        
            DateTime now = DateTime.Now;
            // Rounds down to the half hour. At 14:47, 17 minutes are subtracted to give 14:30; at
            // 14:12, 12 minutes are subtracted to give 14:00. Seconds are then dropped when the
            // DateTime is rebuilt.
            if (now.Minute < 30) 
            {
                now = now.Subtract (new TimeSpan(0, now.Minute,0));
            } 
            else 
            {
                now = now.Subtract (new TimeSpan(0, now.Minute - 30, 0));
            }            
            visibleStartTime = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
            
            // Recordings are loaded before the first paint so that recorded shows already get the
            // recording colours.
            LoadScheduledRecordings();
            UpdateGuide();
                          
            // lastRenderHash is still empty here, so this call stores the current key and runs
            // UpdateGuide a second time.
            NeedsRendering();
        }
        void NextShow()
        {
        }

        void PreviousShow()
        {
        }
        /// <summary>
        /// Runs in two passes. The first walks the visible channels from visibleChannelIndex,
        /// builds a content key per row and looks for a slot that already holds that key. The
        /// second paints each unmatched row into the lowest free slot, moves that slot to its
        /// screen row, and collects the click rectangles and the selected show's text.
        /// </summary>
        public void UpdateGuide()
        {
            clickableEvent = new Dictionary<RectangleF, ChannelShowIndex>();
            // With no channels the method returns before touching any row. It does this after
            // clearing the click map, so no stale show can be clicked.
            if (channels.Count == 0)
                return;
            List<string> currentRowHash = new List<string>();
            // One entry per screen row, in order: the index of a slot whose key matched, or -1
            // when the row must be painted.
            List<int> newRowPositions = new List<int>();
            // Slots already claimed, either by a matching key here or by a row painted in the
            // second pass.
            List<int> positionsToAssign = new List<int>();
            DateTime visibleEndTime = visibleStartTime.AddMinutes(visibleMinutes);

            // Build a list of channel ID's that are visible in the Guide
            // This will allow us to find out when the selected channel is no
            // longer visible and thus needs adjusting
            visibleChannelIndexes = new List<int>();
                       
            string title = "";
            string subTitle = "";
            string details = "";
            string period = "";

            // The channel walk wraps at the end of the list. With 3 channels, 7 rows and top
            // channel 1, the rows show channels 1, 2, 0, 1, 2, 0, 1.
            int tempChannelIndex = visibleChannelIndex;
            
            // do a single pass and determine what to render and where
            for (int i = 0; i < visibleRows; i++)
            {
                Channel channel = channels[tempChannelIndex];
                visibleChannelIndexes.Add(tempChannelIndex);
                
                List<EPGEvent> listings = listingCache.GetListings(channel, visibleStartTime, visibleEndTime);
                // The key combines the channel OID and the start ticks of every show in the
                // window. On the selected channel it also includes the selected show index, so
                // moving the selection changes that row's key.
                string hash = "CHANNEL-" + channel.OID + "=";
                foreach (EPGEvent ev in listings)
                {
                    hash += ev.StartTime.Ticks + ":";
                }
                if (tempChannelIndex == selectedChannelIndex)
                {
                    hash += "selected:" + selectedShowIndex;
                }
                
                currentRowHash.Add(hash);              
                // The first slot whose stored key equals this row's key is taken.
                if (guideRowHash.Contains(hash))
                {
                    for (int j = 0; j < guideRowHash.Count; j++)
                    {
                        if (guideRowHash[j] == hash)
                        {
                            newRowPositions.Add(j);
                            positionsToAssign.Add(j);
                            break;
                        }
                    }
                }
                else
                {
                    newRowPositions.Add(-1);
                }

                tempChannelIndex += 1;
                if (tempChannelIndex >= channels.Count) 
                    tempChannelIndex = 0;
            }
            
            // Current Time Indicator(s)
            currentTimeIndictorAbove.Visible = false;
            currentTimeIndictorBelow.Visible = false;
            // Both markers are hidden first and shown only while the current time lies strictly
            // inside the window.
            if ((visibleStartTime < DateTime.Now) && (visibleEndTime > DateTime.Now))
            {
                if (guideRowElement.Count > 0)
                {
                    currentTimeIndictorAbove.Visible = true;
                    currentTimeIndictorBelow.Visible = true;

                    TimeSpan timeToDate = new TimeSpan(DateTime.Now.Ticks - visibleStartTime.Ticks);

                    RectangleF location = currentTimeIndictorAbove.Location;
                    // Converts elapsed minutes into relative X and centres the marker on it. With
                    // a row width of 80, a 180-minute window and 45 minutes elapsed, X is the
                    // row's X + 20 minus half the marker's width.
                    location.X = (float)(guideRowElement[0].relativeRect.X + (guideRowElement[0].relativeRect.Width / visibleMinutes) * timeToDate.TotalMinutes - location.Width / 2);
                    // The upper marker sits 1.2 above the first row's rectangle; the lower one
                    // starts at the bottom edge of the last slot's rectangle.
                    location.Y = guideRowElement[0].relativeRect.Y - 1.2f;
                    currentTimeIndictorAbove.Location = location;

                    location = currentTimeIndictorBelow.Location;
                    location.X = currentTimeIndictorAbove.Location.X;
                    location.Y = guideRowElement[guideRowElement.Count - 1].relativeRect.Y + guideRowElement[guideRowElement.Count - 1].relativeRect.Height;
                    currentTimeIndictorBelow.Location = location;
                }
            }
            
            Font font = skinHelper.GetNamedFont("GuideText");
            Brush brush = skinHelper.GetNamedFontBrush("GuideText", new RectangleF());
            
            // Text stays on one line by default. Clearing the flag lets it wrap inside each show
            // box.
            StringFormat stringFormat = new StringFormat(StringFormatFlags.NoWrap);
            stringFormat.LineAlignment = StringAlignment.Center;
            if (this.wrapText)
            {
                stringFormat.FormatFlags &= ~(StringFormatFlags.NoWrap);
            }

            // now render any rows we need to render
            int position = 0;
            // The channel walk restarts from the top channel so that painted rows line up with the
            // keys built in the first pass.
            tempChannelIndex = visibleChannelIndex;

            // Recomputed on every pass. It stays 0 if the selected channel is not among the rows
            // painted in this call.
            selectedRowIndex = 0;
            foreach (int i in newRowPositions)
            {
                // A row whose key matched keeps its slot untouched; only rows marked -1 are
                // painted.
                if (i == -1) 
                {
                    // this means we need to render it as it is a new row as it didnt
                    // exist before
                    Channel channel = channels[tempChannelIndex];
                    
                    // Picks the lowest slot index not yet claimed. With slots 0 and 2 claimed, the
                    // row goes to slot 1.
                    int tempPos = 0;                    
                    while (tempPos < visibleRows)
                    {
                        // Find an empty position to write to
                        if (!positionsToAssign.Contains(tempPos))
                            break;
                        tempPos++;
                    }
                    int renderPosition = tempPos;
                    
                    // Pixels per minute of the slot's image. A 540-pixel image with a 180-minute
                    // window gives 3.
                    float minuteWidth = ((float)guideRowElement[renderPosition].image.Width) / ((float)visibleMinutes);
                    
                    if (tempChannelIndex == selectedChannelIndex)
                    {
                        selectedRowIndex = position;
                    }
                    
                    Graphics g = Graphics.FromImage(guideRowElement[renderPosition].image);
                    g.SmoothingMode = SmoothingMode.HighQuality;
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                    // Clearing to transparent leaves the gaps between show boxes see-through
                    // instead of showing the previous paint.
                    g.Clear(Color.Transparent);

                    List<EPGEvent> listings = listingCache.GetListings(channel, visibleStartTime, visibleStartTime.AddMinutes(visibleMinutes));
                    int showIndex = 0;
                    foreach (EPGEvent showEvent in listings)
                    {                
                        // auto-select the currently available event if there is no selection
                        if ((selectedShowIndex == SELECT_UNDEFINED) && (tempChannelIndex == selectedChannelIndex))
                        {
                            // Show times are compared with UTC conversions of the local window
                            // bounds, so EPG times are handled as UTC throughout this method.
                            DateTime startTime = visibleStartTime.ToUniversalTime();
                            DateTime endTime = visibleEndTime.ToUniversalTime();

                            int i1 = 0;                            
                            if (selectedChannelListings != null)
                            {
                                foreach (EPGEvent currentEvent in selectedChannelListings)
                                {
                                    if ((currentEvent.EndTime > startTime) && (selectedShowIndex == SELECT_UNDEFINED))
                                    {
                                        selectedShowIndex = i1;
                                    }

                                    if (currentEvent.StartTime > endTime) break;
                                    
                                    i1 += 1;
                                }
                            }
                        }

                        EPGEvent epgEvent = null;
                        if ((tempChannelIndex == selectedChannelIndex) && (selectedChannelListings != null))
                        {
                            epgEvent = selectedChannelListings[selectedShowIndex];
                        }

                        // Shows that start before the window are clamped to offset 0, and shows
                        // that end after it are clamped to visibleMinutes.
                        int startOffset = 0;
                        if (showEvent.StartTime >= visibleStartTime.ToUniversalTime())
                        {
                            TimeSpan timeToDate = new TimeSpan(showEvent.StartTime.Ticks - visibleStartTime.ToUniversalTime().Ticks);
                            startOffset = (int)timeToDate.TotalMinutes;
                        }

                        int endMinOffset = visibleMinutes;
                        if (showEvent.EndTime < visibleEndTime.ToUniversalTime())
                        {
                            TimeSpan timeToDate = new TimeSpan(showEvent.EndTime.Ticks - visibleStartTime.ToUniversalTime().Ticks);
                            endMinOffset = (int)timeToDate.TotalMinutes;
                        }
                        int minSize = endMinOffset - startOffset;
                        // Box in pixels, shrunk by 3 to leave a gap before the next show. With a
                        // 14:30 window start and 3 pixels per minute, a 14:45 to 15:30 show gives
                        // offsets 15 and 60, so x is 45 and the width is 132.
                        Rectangle rect = new Rectangle((int)(startOffset * minuteWidth), 0, (int)(minSize * minuteWidth) - 3, guideRowElement[renderPosition].image.Height);                        

                        // The selected show is recognised by its start time, because showEvent
                        // comes from the window listing while epgEvent comes from the full
                        // listing.
                        if ((tempChannelIndex == selectedChannelIndex) && 
                            (epgEvent != null) &&
                            (epgEvent.StartTime == showEvent.StartTime))
                        {                            
                            title = epgEvent.Title;
                            details = epgEvent.Description;
                            subTitle = epgEvent.Subtitle;
                            
                            // The period text is shown in local time, for example the date and
                            // start time followed by " - " and the end time.
                            period = epgEvent.StartTime.ToLocalTime().ToShortDateString() + " " + epgEvent.StartTime.ToLocalTime().ToShortTimeString()
                                + " - " + epgEvent.EndTime.ToLocalTime().ToShortTimeString();
 
                            if (pendingRecordings.ContainsKey(showEvent.OID) && 
                                (pendingRecordings[showEvent.OID].Status == RecordingStatus.Scheduled))
                            {
                                // If there is a pending recording for today but we did not receive a starting
                                // notification from the server, refresh the recordings now....
                                if (pendingRecordings[showEvent.OID].StartTime < DateTime.Now.ToUniversalTime())
                                {
                                    LoadScheduledRecordings();
                                }
                            }
                            
                            // The selected box uses the selected-recording colour only while its
                            // recording has not yet ended. Unselected boxes use the recording
                            // colour for any show that has an entry in pendingRecordings.
                            if ((showEvent.OID != -1) &&
                                pendingRecordings.ContainsKey(showEvent.OID) &&
                                (pendingRecordings[showEvent.OID].EndTime > DateTime.Now.ToUniversalTime()))
                            {
                                g.FillRectangle(guideRecordingSelectedBrush, rect);
                            }
                            else
                            {                            
                                g.FillRectangle(guideSelectedBrush, rect);
                            }
                        }
                        else
                        {
                            if ((showEvent.OID != -1) &&                            
                                pendingRecordings.ContainsKey(showEvent.OID))
                            {
                                g.FillRectangle(guideRecordingBrush, rect);
                            }
                            else
                            {
                                g.FillRectangle(guideBackgroundBrush, rect);                                
                            }
                        }
                        g.DrawString(showEvent.Title, font, brush, rect, stringFormat);
                        
                        // Scales the pixel box back to relative coordinates with the factor
                        // relativeRect.Width / image.Width, so that the click test in OnClick
                        // works in the same space as the row elements.
                        RectangleF location = new RectangleF();
                        location.X = guideRowElement[renderPosition].relativeRect.X + ((guideRowElement[renderPosition].relativeRect.Width / guideRowElement[renderPosition].image.Width) * rect.X);
                        location.Y = guideRowElement[renderPosition].relativeRect.Y;
                        location.Width = ((guideRowElement[renderPosition].relativeRect.Width / guideRowElement[renderPosition].image.Width) * rect.Width);
                        location.Height = guideRowElement[renderPosition].relativeRect.Height;
                        clickableEvent[location] = new ChannelShowIndex(tempChannelIndex, showIndex, showEvent.StartTime, showEvent.EndTime, showEvent);
                        // Counts shows within the window listing only. OnClick therefore finds the
                        // show in the full listing by its start and end times rather than by this
                        // index.
                        showIndex++;
                    }
                    
                    // dispose g.
                    g.Dispose();
                    
                    // force a refresh
                    guideRowElement[renderPosition].relativeRect = new RectangleF(guideRowElement[renderPosition].relativeRect.X, guideRowElement[0].relativeRect.Y + position * (guideRowElement[renderPosition].relativeRect.Height + 0.2f), guideRowElement[renderPosition].relativeRect.Width, guideRowElement[renderPosition].relativeRect.Height);
                    // The slot was just moved to screen row `position`, measured from slot 0's Y
                    // with the same 0.2 spacing used in Initialise. The flag marks the repainted
                    // image as changed.
                    guideRowElement[renderPosition].forceRefresh = true;
                    
                    // now render the channel
                    Hashtable channelRowProperties = new Hashtable();
                    channelRowProperties["@name"] = channel.Name;
                    channelRowProperties["@number"] = channel.Number.ToString();
                    channelRowProperties["@icon"] = channel.Icon;

                    // The label is rendered into the slot's existing image with the channel's
                    // name, number and icon.
                    channelRowElement[renderPosition].image = skinHelper.RenderElement(channelRowElement[renderPosition].image, "Channels", channelRowProperties);
                    channelRowElement[renderPosition].forceRefresh = true;
                    channelRowElement[renderPosition].relativeRect = new RectangleF(channelRowElement[renderPosition].relativeRect.X, channelRowElement[0].relativeRect.Y + position * (channelRowElement[renderPosition].relativeRect.Height + 0.2f), channelRowElement[renderPosition].relativeRect.Width, channelRowElement[renderPosition].relativeRect.Height);

                    // finally, add this to the rows we have assigned
                    positionsToAssign.Add(renderPosition);
                    
                    // move onto next                
                    tempChannelIndex += 1;
                    if (tempChannelIndex >= channels.Count)
                        tempChannelIndex = 0;
                }
                // Advances for every row, painted or reused, so it tracks the screen row.
                position++;     
            }
            
            Hashtable selectedShowTable = new Hashtable();
            selectedShowTable["@title"] = title;
            selectedShowTable["@subtitle"] = subTitle;
            // The combined field falls back to the bare title. With the title "News" and the
            // subtitle "Late", it becomes "News: Late".
            selectedShowTable["@titleSubtitle"] = title;
            if ((subTitle != null) && (subTitle != ""))
            {
                selectedShowTable["@titleSubtitle"] = title + ": " + subTitle;
            }
            selectedShowTable["@description"] = details;
            selectedShowTable["@period"] = period;                       
            // If no selected box was painted in this call, the details panel receives empty
            // strings.
            selectedShowStatic.Args = selectedShowTable;
        }

        /***
         * IScreenPlugin interface implementation
         */

        public string GetName()
        {
            return "TV Guide";
        }

        public string GetDescription()
        {
            return "";
        }

        public void Activate()
        {
            // Clearing the selection lets the next UpdateGuide auto-select the show that is on air
            // in the new window.
            selectedShowIndex = SELECT_UNDEFINED;
            if (!initialised)
            {
                Initialise();
            }

            // find the closest 30 minute from the current time to be the start of our window            
            DateTime now = DateTime.Now;
            // Same half-hour rounding as Initialise: 09:41 becomes 09:30. The selected channel and
            // top row are left as they are.
            if (now.Minute < 30)
            {
                now = now.Subtract(new TimeSpan(0, now.Minute, 0));
            }
            else
            {
                now = now.Subtract(new TimeSpan(0, now.Minute - 30, 0));
            }

            visibleStartTime = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);            
        }

        public void Deactivate()
        {
        }

        /// <summary>
        /// Returns true when the guide or either time control changed. The guide is rebuilt only
        /// when the key string differs from the one seen last time.
        /// </summary>
        public bool NeedsRendering()
        {
            bool result = false;

            // Because the key includes the current clock minute, it changes at least once a
            // minute, so the time markers and auto-selection get refreshed while the screen sits
            // idle.
            string hash = selectedShowIndex + ":" + selectedChannelIndex + ":" + visibleStartTime.Minute + ":" + DateTime.Now.Minute;
            if (lastRenderHash != hash)
            {
                // The key was built before this reset, so if Activate changes the window or
                // selection, the next call sees a different key and updates again.
                if (lastUserActivity.AddMinutes(5) < DateTime.Now) Activate();

                lastRenderHash = hash;
                UpdateGuide();
                result = true;
            }

            // Update the 'Time' UiControls
            if (dateTimeStatic != null)
            {
                // Offers several date formats for the skin to choose from, using standard .NET
                // format strings: "MMM" is the abbreviated month, "dd" the two-digit day, "dddd"
                // the full weekday, "ddd" the abbreviated weekday, and "M" the culture's month-day
                // pattern.
                Hashtable properties = new Hashtable();
                properties["@dateTime"] =
                  visibleStartTime.ToString("MMM") + " " +
                  visibleStartTime.ToString("dd") + ", " +
                  visibleStartTime.ToString("dddd");
                properties["@dateTime2"] =
                  visibleStartTime.ToString("M") + ", " +
                  visibleStartTime.ToString("dddd");
                properties["@dateTime3"] =
                  visibleStartTime.ToString("dddd");
                properties["@dateTime4"] =
                  visibleStartTime.ToString("M");
                properties["@dateTime5"] =
                    visibleStartTime.ToString("MMM") + " " +
                    visibleStartTime.ToString("dd");
                properties["@dateTime6"] =
                    visibleStartTime.ToString("ddd") + " " +
                    visibleStartTime.ToString("dd");
                dateTimeStatic.Args = properties;
                // The control's own change check is combined with the guide result, so a date
                // change alone also reports that rendering is needed.
                if (dateTimeStatic.NeedsRendering()) result = true;
            }

            if (timelineStatic != null)
            {
                Hashtable properties = new Hashtable();
                // Each label is paired with an X position given as a percentage of the window
                // width. With 180 minutes, the 30-minute mark is at 16.67 and the 180-minute mark
                // at 100, and the 210 and 240 marks land beyond 100.
                properties["@0minutes"] = visibleStartTime.ToString("t");
                properties["@0minutesX"] = 0.0f;
                properties["@30minutes"] = visibleStartTime.AddMinutes(30).ToString("t");
                properties["@30minutesX"] = ((100.0f/visibleMinutes) * 30.0f);
                properties["@60minutes"] = visibleStartTime.AddMinutes(60).ToString("t");
                properties["@60minutesX"] = ((100.0f / visibleMinutes) * 60.0f);
                properties["@90minutes"] = visibleStartTime.AddMinutes(90).ToString("t");
                properties["@90minutesX"] = ((100.0f / visibleMinutes) * 90.0f);
                properties["@120minutes"] = visibleStartTime.AddMinutes(120).ToString("t");
                properties["@120minutesX"] = ((100.0f / visibleMinutes) * 120.0f);
                properties["@150minutes"] = visibleStartTime.AddMinutes(150).ToString("t");
                properties["@150minutesX"] = ((100.0f / visibleMinutes) * 150.0f);
                properties["@180minutes"] = visibleStartTime.AddMinutes(180).ToString("t");
                properties["@180minutesX"] = ((100.0f / visibleMinutes) * 180.0f);
                properties["@210minutes"] = visibleStartTime.AddMinutes(210).ToString("t");
                properties["@210minutesX"] = ((100.0f / visibleMinutes) * 210.0f);
                properties["@240minutes"] = visibleStartTime.AddMinutes(240).ToString("t");
                properties["@240minutesX"] = ((100.0f / visibleMinutes) * 240.0f);
                properties["@visibleMinutes"] = visibleMinutes.ToString();

                timelineStatic.Args = properties;
                if (timelineStatic.NeedsRendering()) result = true;
            }

            return result;
        }

        /// <summary>
        /// Adds the elements slot by slot, channel label before guide strip, then the statics, and
        /// the button strip last.
        /// </summary>
        public List<UiElement> GetRenderList()
        {
            List<UiElement> elements = new List<UiElement>();
            for (int i = 0; i < visibleRows; i++)
            {
                elements.Add(channelRowElement[i]);
                elements.Add(guideRowElement[i]);
            }            
            elements.AddRange(dateTimeStatic.GetRenderList());
            elements.AddRange(timelineStatic.GetRenderList());
            elements.AddRange(selectedShowStatic.GetRenderList());
            elements.AddRange(currentTimeIndictorAbove.GetRenderList());
            elements.AddRange(currentTimeIndictorBelow.GetRenderList());

            // Render transparent buttonstrip if required....
            if (uiButtonStrip.VisibleUntil > DateTime.Now)
            {
                foreach (UiElement elem in elements)
                {
                    elem.overrides = new Direct3DHelper.ElementOverrides();
                    ((Direct3DHelper.ElementOverrides)elem.overrides).alpha = (int)(elem.alpha / 2);
                }
            }

            elements.AddRange(uiButtonStrip.GetRenderList());

            return elements;
        }

        /***
         * IUIPlugin interface implementation
         */

        public bool OnClick(PointF location)
         {
             lastUserActivity = DateTime.Now;
             
             // A click outside the strip, allowing a 5-unit margin, hides it. The click is still
             // processed as a normal guide click afterwards.
             if (uiButtonStrip.VisibleUntil > DateTime.Now)
             {
                 RectangleF rect = uiButtonStrip.Location;
                 rect.Inflate(5.0f, 5.0f);
                 if (!rect.Contains(location))
                 {
                     uiButtonStrip.VisibleUntil = DateTime.MinValue;
                     uiButtonStrip.Selected = false;
                 }
             }

             // Clicks inside the strip go to it first. Only when the strip does not handle the
             // click does it fall through to the show boxes.
             if (uiButtonStrip.Location.Contains(location))
             {
                 if (uiButtonStrip.OnClick(location)) return true;
             }
             
             // The first rectangle containing the point wins. The selection changes but nothing is
             // redrawn here; NeedsRendering picks the change up through its key string.
             foreach (RectangleF rect in clickableEvent.Keys)
             {
                if (rect.Contains(location))
                {
                    ChannelShowIndex index = clickableEvent[rect];
                    
                    // get the listings for the clicked channel
                    selectedChannelIndex = index.channelIndex;                    
                    // Loads the clicked channel's full listing, because selectedShowIndex has to
                    // index into it.
                    selectedChannelListings = listingCache.GetListings(channels[selectedChannelIndex]);   
                                        
                    // find the index in this channels listings where this event starts
                    int temp = 0;
                    foreach (EPGEvent ev in selectedChannelListings)
                    {
                        if ((ev.StartTime == index.startTime) &&
                            (ev.EndTime == index.endTime))
                        {
                            selectedShowIndex = temp;
                            break;
                        }
                        temp++;
                    }                     
                                            
                    return true;
                }
             }
             return false;
        }
        
        /// <summary>
        /// Only checks that the point is on some show box. It then opens details for the current
        /// selection, which the click before a double click has normally set.
        /// </summary>
        public bool OnDblClick(PointF location)
        {            
            foreach (RectangleF rect in clickableEvent.Keys)
            {
                if (rect.Contains(location))
                {
                    ShowEventDetails();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Treats a show as visible if it starts inside the window, ends inside it, or covers the
        /// whole window. For a 14:00 to 17:00 window, 13:30-14:15 and 13:00-18:00 are visible,
        /// while 17:00-18:00 is not.
        /// </summary>
        bool EventIsVisible(EPGEvent programme)
        {

            DateTime endDateTime = visibleStartTime.AddMinutes(visibleMinutes);

            // If the event start is within our visible window
            // If the event end is within our visible window
            // if the event encompasses our visible window then show it
            if ( 
                ((programme.StartTime >= visibleStartTime.ToUniversalTime()) && (programme.StartTime < endDateTime.ToUniversalTime())) ||
                ((programme.EndTime > visibleStartTime.ToUniversalTime()) && (programme.EndTime < endDateTime.ToUniversalTime())) ||
                ((programme.StartTime <= visibleStartTime.ToUniversalTime()) && (programme.EndTime >= endDateTime.ToUniversalTime()))
              )
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false for unknown command names, which lets OnKeyDown go on to its raw key
        /// handling.
        /// </summary>
        public bool HandleCommand(string command)
        {
            bool handled = true;
            switch (command)
            {                
                case "Back":
                    {
                        PluginHelperFactory.GetPluginHelper().ActivateScreen(null);
                        uiButtonStrip.VisibleUntil = DateTime.MinValue;
                        uiButtonStrip.Selected = false;
                        break;
                    }
                case "Play":
                    {
                        // With a show selected, live TV starts only if that show is on air right
                        // now. With no selection, the selected channel plays, provided channels
                        // exist.
                        if (selectedShowIndex != SELECT_UNDEFINED)
                        {
                            EPGEvent ev = selectedChannelListings[selectedShowIndex];
                            if ((ev.StartTime <= DateTime.Now.ToUniversalTime()) && (ev.EndTime >= DateTime.Now.ToUniversalTime()))
                            {
                                PluginHelperFactory.GetPluginHelper().PlayLiveTV(channels[selectedChannelIndex]);
                            }
                        }
                        else if (channels.Count > 0)
                        {
                            PluginHelperFactory.GetPluginHelper().PlayLiveTV(channels[selectedChannelIndex]);
                        }
                        break;
                    }
                case "SkipBack":
                    {
                        // Each skip clears the selection so that UpdateGuide auto-selects a show
                        // in the new window.
                        selectedShowIndex = SELECT_UNDEFINED;
                        visibleStartTime = visibleStartTime.AddDays(-1);
                        break;
                    }
                case "SkipForward":
                    {
                        selectedShowIndex = SELECT_UNDEFINED;
                        visibleStartTime = visibleStartTime.AddDays(1);
                        break;
                    }
                case "SkipRW":
                    {
                        selectedShowIndex = SELECT_UNDEFINED;
                        visibleStartTime = visibleStartTime.AddMinutes(-visibleMinutes);
                        break;
                    }
                case "SkipFF":
                    {
                        selectedShowIndex = SELECT_UNDEFINED;
                        visibleStartTime = visibleStartTime.AddMinutes(visibleMinutes);
                        break;
                    }
                default: handled = false; break;
            }
            return handled;
        }

        /// <summary>
        /// Does nothing unless the selection is a valid index into the loaded listing. The popup
        /// receives the show's pending recording when one is keyed by its OID, and gets this
        /// instance as its callback.
        /// </summary>
        void ShowEventDetails()
        {
            if ((selectedChannelListings == null) || (selectedShowIndex < 0) || (selectedShowIndex >= selectedChannelListings.Count))
                return;

            EPGEvent epgEvent = selectedChannelListings[selectedShowIndex];
            ScheduledRecording recording = null;
            if ((epgEvent.OID != -1) && pendingRecordings.ContainsKey(epgEvent.OID))
            {
                recording = pendingRecordings[epgEvent.OID];
            }

            ShowDetailsPopup dialog = new ShowDetailsPopup(epgEvent, recording);
            dialog.SetPluginCallback(this);

            PluginHelperFactory.GetPluginHelper().ActivatePopup(dialog);
        }

       
        public bool OnKeyDown(KeyEventArgs e)
        {
            lastUserActivity = DateTime.Now;

            bool handled = false;
            // Mapped commands take priority. Only keys that map to no handled command reach the
            // switch below.
            string command = CommandHelper.GetInstance().GetCommand("TVGuide", e);
            if (command != null)
            {
                handled = HandleCommand(command);
                if (handled) return true;
            }

            // With no channels, every key except Escape is reported as handled and ignored, which
            // keeps the index-based cases from running on an empty list.
            if ((channels.Count == 0) && (e.KeyCode != Keys.Escape)) return true;

            // Special control to intercept numeric channel keying....
            bool resetNumericKey = false;            
            // Each case counts as handled unless it reaches the default branch.
            handled = true;

            switch (e.KeyCode)
            {
                case Keys.Escape:
                    {
                        PluginHelperFactory.GetPluginHelper().ActivateScreen(null);
                        break;
                    }
                case Keys.Return:
                    {
                        bool handledNumericKey = true;                        
                        // Typed digits are looked up against channel numbers; the first channel
                        // with that number becomes selected. If the channel is not on screen, it
                        // becomes the top row. If no digits were typed, or no channel has that
                        // number, Return opens the selected show's details instead.
                        if (keyedValue != 0)
                        {
                            int temp = 0;
                            foreach (Channel channel in channels)
                            {
                                if (channel.Number == keyedValue)
                                {
                                    selectedChannelIndex = temp;
                                    selectedShowIndex = SELECT_UNDEFINED;
                                    
                                    if (!visibleChannelIndexes.Contains(selectedChannelIndex))
                                    {
                                        visibleChannelIndex = selectedChannelIndex;
                                    }
                                    
                                    handledNumericKey = false;
                                    break;
                                }
                                temp++;
                            }    
                        }

                        if (handledNumericKey)
                        {
                            ShowEventDetails();
                        }
                        break;
                    } 
                // Page Up and Page Down repeat the Up or Down handling once per visible row. Each
                // nested call also refreshes lastUserActivity and clears keyedValue.
                case Keys.Prior:                    
                    {
                        for (int i = 0; i < visibleRows;i++)
                            OnKeyDown(new KeyEventArgs(Keys.Up));
                        break;
                    }
                case Keys.Next:
                    {
                        for (int i = 0; i < visibleRows; i++)
                            OnKeyDown(new KeyEventArgs(Keys.Down));
                        break;
                    }
                case Keys.Left:
                    {
                        // Nothing happens when the first show, or no show, is selected. If the
                        // previous show lies outside the window, the window scrolls back 30
                        // minutes while keeping the selection, but only while the new start stays
                        // later than 24 hours ago.
                        if (selectedShowIndex > 0)
                        {
                            EPGEvent ev = selectedChannelListings[selectedShowIndex - 1];
                            if (EventIsVisible(ev))
                            {
                                selectedShowIndex--;
                            }
                            else if (visibleStartTime.AddMinutes(-30) > DateTime.Now.AddDays(-1))
                            {
                                visibleStartTime = visibleStartTime.AddMinutes(-30);
                            }
                        }
                        break;
                    }
                case Keys.Right:
                    {                        
                        // Ctrl+Right jumps a whole day ahead. Otherwise the selection moves to the
                        // next show if it is visible, or the window scrolls 30 minutes. At the
                        // last show the selection is cleared and the window scrolls.
                        if (e.Control)
                        {
                            selectedShowIndex = SELECT_UNDEFINED;
                            visibleStartTime = visibleStartTime.AddDays(1);
                        }
                        else if (selectedShowIndex < (selectedChannelListings.Count - 1))
                        {
                            EPGEvent ev = selectedChannelListings[selectedShowIndex + 1];
                            if (EventIsVisible(ev))
                            {
                                selectedShowIndex++;
                            }
                            else
                            {
                                visibleStartTime = visibleStartTime.AddMinutes(30);
                            }
                        }
                        else
                        {
                            selectedShowIndex = SELECT_UNDEFINED;
                            visibleStartTime = visibleStartTime.AddMinutes(30);                            
                        }
                        break;
                    }
                case Keys.Down:
                    {
                        // Works out a target time to keep when changing channel. It defaults to
                        // the window start, becomes the selected show's start if that start lies
                        // inside the window, and becomes the current time if that show is on air
                        // now.
                        DateTime oldTime = visibleStartTime;
                        if (selectedShowIndex != SELECT_UNDEFINED)
                        {
                            DateTime endTime = visibleStartTime.AddMinutes(visibleMinutes);
                            EPGEvent ev = selectedChannelListings[selectedShowIndex];
                            if ((ev.StartTime >= visibleStartTime.ToUniversalTime()) && (ev.StartTime < endTime.ToUniversalTime()))
                            {
                                // For example, with a 14:00 window and the selected show running
                                // 14:30 to 15:00, the target is 14:30. The new channel then
                                // selects whichever show covers 14:30.
                                oldTime = ev.StartTime;
                            }
                            if (DateTime.Now >= visibleStartTime)
                            {
                                if ((ev.StartTime <= DateTime.Now.ToUniversalTime()) && (ev.EndTime >= DateTime.Now.ToUniversalTime()))
                                {
                                    oldTime = DateTime.Now.ToUniversalTime();
                                }
                            }                                                                                                                
                        }

                        // The channel wraps from last to first. The highlight moves one row down
                        // until it reaches the bottom row; after that the top channel advances
                        // instead, which scrolls the grid.
                        selectedChannelIndex++;
                        if (selectedChannelIndex >= channels.Count)
                            selectedChannelIndex = 0;
                        selectedRowIndex++;
                        if (selectedRowIndex >= visibleRows)
                        {
                            selectedRowIndex = visibleRows - 1;
                            visibleChannelIndex++;
                            if (visibleChannelIndex >= channels.Count) 
                                visibleChannelIndex = 0;
                        }
                        
                        selectedChannelListings = listingCache.GetListings(channels[selectedChannelIndex]);
                        // Can return SELECT_UNDEFINED when no visible show on the new channel
                        // covers the target; UpdateGuide then auto-selects.
                        selectedShowIndex = SelectByTargetTime(oldTime);        
                        break;
                    }   
                case Keys.Up:
                    {
                        DateTime oldTime = visibleStartTime;
                        if (selectedShowIndex != SELECT_UNDEFINED)
                        {
                            DateTime endTime = visibleStartTime.AddMinutes(visibleMinutes);
                            EPGEvent ev = selectedChannelListings[selectedShowIndex];
                            if ((ev.StartTime >= visibleStartTime.ToUniversalTime()) && (ev.StartTime < endTime.ToUniversalTime()))
                            {
                                oldTime = ev.StartTime;
                            }
                            if (DateTime.Now >= visibleStartTime)
                            {
                                if ((ev.StartTime <= DateTime.Now.ToUniversalTime()) && (ev.EndTime >= DateTime.Now.ToUniversalTime()))
                                {
                                    oldTime = DateTime.Now.ToUniversalTime();
                                }
                            }                                                                                                                
                        }

                        // Mirror of Down: the channel wraps from first to last, and at the top row
                        // the top channel moves back instead of the highlight.
                        selectedChannelIndex--;
                        if (selectedChannelIndex < 0)
                            selectedChannelIndex = channels.Count - 1;
                        selectedRowIndex--;
                        if (selectedRowIndex < 0)
                        {
                            selectedRowIndex = 0;
                            visibleChannelIndex--;
                            if (visibleChannelIndex < 0) 
                                visibleChannelIndex = channels.Count - 1;
                        }
                        
                        selectedChannelListings = listingCache.GetListings(channels[selectedChannelIndex]);   
                        selectedShowIndex = SelectByTargetTime(oldTime);        
                        break;
                    }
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
                    {
                        resetNumericKey = true;
                        
                        // Keys.D0 has the value 48, so subtracting it gives the digit. Typing 1,
                        // 2, 3, 4 gives 1234; a fifth digit 5 would make 12345, which is over
                        // 9999, so the value restarts at 5.
                        int number = e.KeyValue - 48;
                        this.keyedValue *= 10;
                        this.keyedValue += number;

                        if (this.keyedValue > 9999)
                        {
                            this.keyedValue = (int)(e.KeyValue - 48);
                        }
                        break;
                    }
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
                    {
                        resetNumericKey = true;
                        
                        // Keys.NumPad0 has the value 96, so subtracting it gives the digit. The
                        // accumulation and the four-digit restart work the same way as for the
                        // top-row digits.
                        int number = e.KeyValue - 96;
                        this.keyedValue *= 10;
                        this.keyedValue += number;

                        if (this.keyedValue > 9999)
                        {
                            this.keyedValue = (int)(e.KeyValue - 96);
                        }

                        break;
                    }
                default: handled = false; break;
            }
                        
            // Any key other than a digit clears the typed number, including Return after it has
            // been used.
            if (!resetNumericKey) keyedValue = 0;

            return handled;
        }

        public void OnMouseWheel(MouseEventArgs e)
        {
            // Wheel up acts as the Up key and wheel down as the Down key; a zero delta does
            // nothing.
            if (e.Delta > 0)
            {
                OnKeyDown(new KeyEventArgs(Keys.Up));
            }
            else if (e.Delta < 0)
            {
                OnKeyDown(new KeyEventArgs(Keys.Down));
            }
        }

        public bool OnMouseMove(PointF location)
        {
            // The strip appears for 35 seconds when the pointer comes within 5 units of its
            // location, and hides as soon as the pointer leaves that area. The method returns true
            // only when the strip's visibility changed.
            if (uiButtonStrip.VisibleUntil > DateTime.Now)
            {
                RectangleF rect = uiButtonStrip.Location;
                rect.Inflate(5.0f, 5.0f);
                if (!rect.Contains(location))
                {
                    uiButtonStrip.VisibleUntil = DateTime.MinValue;
                    uiButtonStrip.Selected = false;
                    return true;
                }
            }
            else
            {
                RectangleF rect = uiButtonStrip.Location;
                rect.Inflate(5.0f, 5.0f);
                if (rect.Contains(location))
                {
                    uiButtonStrip.VisibleUntil = DateTime.Now.AddSeconds(35);
                    return true;
                }
            }
            
            return false;
        }
                
        public void SetPluginCallback(IPluginCallback callback)
        {
        }

        public void Dispose()
        {
        }
        
        /// <summary>
        /// Value stored for each clickable show box. OnClick reads channelIndex and the start and
        /// end times to find the show again in the full listing.
        /// </summary>
        private struct ChannelShowIndex
        {
            public int channelIndex;
            public int showIndex;
            public DateTime startTime;
            public DateTime endTime;
            public EPGEvent epgEvent;
            public ChannelShowIndex(int channelIndex, int showIndex, DateTime startTime, DateTime endTime, EPGEvent epgEvent)
            {
                this.channelIndex = channelIndex;
                this.showIndex = showIndex;
                this.startTime = startTime;
                this.endTime = endTime;
                this.epgEvent = epgEvent;
            }
        }

       /// <summary>
       /// Returns the index of the first show in the selected channel's full listing whose
       /// start-to-end range contains the target (end exclusive) and that is visible in the window,
       /// or SELECT_UNDEFINED if none fits. For a 14:30 target, a 14:00-15:00 show matches but a
       /// 13:00-14:30 show does not.
       /// </summary>
       private int SelectByTargetTime(DateTime targetTime)
       {
           int newSelectedShowIndex = SELECT_UNDEFINED;
           int temp = 0;

           foreach (EPGEvent ev in selectedChannelListings)
           {
               if ((targetTime >= ev.StartTime) && (targetTime < ev.EndTime) && (EventIsVisible(ev)))
               {
                   newSelectedShowIndex = temp;
                   break;
               }
               temp++;
           }

           return newSelectedShowIndex;
       }
       
       /// <summary>
       /// Replaces the whole map on each call. Recordings with EventOID 0 are skipped, and a later
       /// recording with the same EventOID overwrites an earlier one.
       /// </summary>
       void LoadScheduledRecordings()
       {
           // If there are any recordings upcoming, make sure to include them in the guide....
           pendingRecordings = new Dictionary<int, ScheduledRecording>();
           List<ScheduledRecording> allRecordings = ScheduledRecording.LoadAll(true);
           foreach (ScheduledRecording recording in allRecordings)
           {
               if (recording.EventOID != 0)
               {
                   pendingRecordings[recording.EventOID] = recording;
               }
           }
       }
       #region IEventNotification Members

       public void Notify(string eventName, object eventArg)
       {
           // The channel list and listing cache are rebuilt, but the selection and visible indexes
           // are kept. Indexes that point past a shorter channel list are reset to the first channel.
           if (eventName == "RELOAD_SETTINGS" || eventName == "PLAYBACK_STOPPED")
           {
               // Settings changes are re-read the same way Initialise does, including the radio
               // and data channel filter.
               visibleMinutes = SettingsHelper.GetInstance().GetSetting("/Settings/General/VisibleGuideMinutes", 180);

               channels = Channel.LoadAll();

               if (SettingsHelper.GetInstance().GetSetting("/Settings/General/HideRadioInTVGuide", false))
               {
                   List<Channel> channels1 = new List<Channel>();
                   foreach (Channel channel in channels)
                   {
                       if (channel.Mappings.Count > 0 )
                       {
                           if (channel.Mappings[0].serviceType == (int) ChannelMapping.ServiceType.AUDIO)
                               continue;
                           else if (channel.Mappings[0].serviceType == (int)ChannelMapping.ServiceType.DATA)
                               continue;
                           else
                               channels1.Add(channel);
                       }
                   }
                   channels = channels1;

               }
               
               // A new cache makes the next lookups fetch fresh listings. When the indexes are
               // still in range, selectedChannelListings keeps the list it already held.
               listingCache = new ListingCache();
               if ((selectedChannelIndex >= channels.Count) || (visibleChannelIndex >= channels.Count))
               {
                   selectedChannelIndex = 0;
                   visibleChannelIndex = 0;
                   selectedRowIndex = 0;
                   selectedShowIndex = SELECT_UNDEFINED;
                   selectedChannelListings = (channels.Count > 0) ? listingCache.GetListings(channels[0]) : null;
               }
               UpdateGuide();
           }
           else if (eventName == "RELOAD_RECORDINGS")
           {
               // Reloads the recordings so the boxes are recoloured, then refreshes
               // lastRenderHash.
               LoadScheduledRecordings();
               UpdateGuide();
               NeedsRendering();
           }
       }

       #endregion

        #region IPluginCallback Members

        public void PluginCallback(object source, string command, object args)
        {
        }

        #endregion

        
        /// <summary>
        /// Button names are treated as commands. The strip is built with only "Back", which
        /// HandleCommand handles by leaving the screen.
        /// </summary>
        public void ButtonStripCallback(string button)
        {
            HandleCommand(button);
        }
    }
}
