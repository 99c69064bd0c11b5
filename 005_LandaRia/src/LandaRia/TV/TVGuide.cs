/*
 * Draws a scrollable programme grid as a screen plugin: each visible row pairs a channel header
 * element with a bitmap on which that channel's listings for the current time window are painted
 * as coloured blocks. The methods share field state, chiefly the channel list, the selected
 * channel and show indexes, the channel in the top row, and the window given by visibleStartTime
 * and visibleMinutes. Activate loads the channel groups and calls Initialise the first time, which
 * builds the skin elements through InitSkin before UpdateGuide paints the rows and the click map;
 * afterwards NeedsRendering calls UpdateGuide whenever the selection, the window or the clock
 * minute changes. Keys, swipes, the wheel, clicks and button-strip presses mostly just move the
 * selection or the window through OnKeyDown, OnClick and HandleCommand. A background thread looks
 * up artwork for the selected show from a queue that UpdateGuide fills.
 */
using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using NorveRix;
using NorveRix.Utility;
using TalneNia;
using System.Drawing;
using System.Xml;
using LandaRia.Utility;
using System.IO;
using NorveRix.Controls;
using SkiaSharp;
using System.IO.Compression;
using Svg.Skia;
using LandaRia.TV;
 
namespace LandaRia.TV
{
	/// <summary>
	/// Acts as the screen plugin, as an event-bus listener for resize, settings, playback and
	/// recording events, as the callback target for the popups it opens and for its button strip,
	/// and as the image provider for the recording highlight drawn on the timeline.
	/// </summary>
	public class TVGuide : IScreenPlugin, IEventNotification, IPluginCallback, UiButtonStrip.IUiButtonStripCallback , SkinHelper.IGetImageCallback
	{
		private bool initialised = false;
		/// <summary>
		/// Marker for no selected show; UpdateGuide replaces it with the show airing now, or the
		/// first show in the window, on the selected channel.
		/// </summary>
		private const int SELECT_UNDEFINED = -1;
		protected SkinHelper skinHelper;
		private List<Channel> channels;
        private SKPaint guideBackgroundBrush = new SKPaint{ Color = SKColors.Black };
		private SKPaint guideSelectedBrush = new SKPaint { Color = SKColors.DarkGreen };
		private SKPaint guideRecordingBrush = new SKPaint { Color = SKColors.DarkRed };
		private SKPaint guideRecordingSelectedBrush = new SKPaint { Color = SKColors.Red };
		private UiButtonStrip uiButtonStrip;
		/// <summary>
		/// Index into channels of the highlighted channel; it wraps around at both ends when moved
		/// with Up and Down.
		/// </summary>
		private int selectedChannelIndex = 0;
        /// <summary>
        /// Index into selectedChannelListings, the selected channel's full listing, not into the
        /// windowed list that is drawn for a row.
        /// </summary>
        private int selectedShowIndex = -1;
        private List<EPGEvent> selectedChannelListings;
        /// <summary>
        /// Screen row of the selected channel, kept between 0 and visibleRows - 1; when a move
        /// would leave that range, the guide scrolls by changing visibleChannelIndex instead.
        /// </summary>
        private int selectedRowIndex = 0;
        /// <summary>
        /// Index of the channel drawn in the top row; the rows below follow it in list order and
        /// wrap to index 0 past the end of the list.
        /// </summary>
        private int visibleChannelIndex = 0;
        /// <summary>
        /// Events waiting for artwork; UpdateGuide fills it and WorkerThread drains it, both while
        /// holding a lock on this queue.
        /// </summary>
        private Queue previewQueue = new Queue();
		/// <summary>
		/// Channel indexes currently on screen, rebuilt by each UpdateGuide; used to decide whether
		/// selecting a channel needs a scroll.
		/// </summary>
		private List<int> visibleChannelIndexes = new List<int>();
        /// <summary>
        /// Selection and time key from the last NeedsRendering call; a different key triggers
        /// UpdateGuide.
        /// </summary>
        private String lastRenderHash = "";
        /// <summary>
        /// Local start of the visible window, set on entry to the hour or half hour at or before
        /// now and then moved by navigation.
        /// </summary>
        private DateTime visibleStartTime = DateTime.Now;
        private DateTime lastUserActivity = DateTime.Now;
        private bool wrapText = false;
        private IPluginCallback callback;
        private DateTime lastPendingRecordingLoad = DateTime.Now;
        /// <summary>
        /// Width of the window in minutes, read from the VisibleGuideMinutes setting; every x
        /// position in the rows and on the timeline is scaled by it.
        /// </summary>
        private int visibleMinutes = 180;
        private Thread previewPreloadThread;
        /// <summary>
        /// Number of guide rows: the skin's visibleChannels attribute, or 7 without it, capped at
        /// the number of channels.
        /// </summary>
        private int visibleRows = 7;
        /// <summary>
        /// Maps each drawn block's rectangle in relative screen units to its channel and event; it
        /// is replaced on every UpdateGuide and used for hit testing in OnClick and OnDblClick.
        /// </summary>
        private Dictionary<RectangleF, ChannelShowIndex> clickableEvent = new Dictionary<RectangleF, ChannelShowIndex>();
        private UiStatic dateTimeStatic;
        private UiStatic tipsStatic;
        private UiStatic timelineStatic;
        private UiStatic selectedShowStatic;
        private EPGEvent selectEPGEvent;
        private UiStatic currentTimeIndictorAbove;
        private UiStatic currentTimeIndictorBelow;
        private UiStatic previewStatic;
		private SKBitmap timelineHighlighting;
        /// <summary>
        /// Recordings keyed by the OID of the EPG event they record, filled by
        /// LoadScheduledRecordings.
        /// </summary>
        private Dictionary<int, ScheduledRecording> pendingRecordings = new Dictionary<int, ScheduledRecording>();
        /// <summary>
        /// Genre name to colour from the EPG_GENRE table; Teal marks a genre whose stored colour is
        /// 0 or 00000000, and GetGenreBrush treats that as no colour.
        /// </summary>
        private Dictionary<string, SKColor> genreColorText = new Dictionary<string, SKColor>();
        private Dictionary<string, SKPaint> genrePaint = new Dictionary<string, SKPaint>();
        private bool hasGenreColors = false;
        List<UiElement> channelRowElement;
        List<UiElement> guideRowElement;
        List<String> guideRowHash;
        List<String> channelRowHash;
        ListingCache listingCache;
        /// <summary>
        /// Maps a channel OID to a table of event start ticks and artwork paths; an empty string
        /// means a lookup has started or found nothing, so the event is not queued again.
        /// </summary>
        Dictionary<int, Dictionary<long, string>> channelShowImageCache = new Dictionary<int, Dictionary<long, string>>();
        /// <summary>
        /// Digits typed so far for jumping to a channel number; any key that is not a digit clears
        /// it.
        /// </summary>
        int keyedValue;
        Channel defaultChannel;
        Dictionary<string, int> genreTypeTranslation = new Dictionary<string, int>();
        Dictionary<string, int> genreSubTypeTranslation = new Dictionary<string, int>();
        List<String> groups;
        int groupIndex;
        Dictionary<string, SKBitmap> significatIndicators = new Dictionary<string, SKBitmap>();
        string channelHeaderStyle = "";
        SKBitmap newIndicator;
		/// <summary>
		/// Event whose start time anchors a run of Up and Down moves, so the selection stays in the
		/// same time column; horizontal moves, clicks and window jumps clear it.
		/// </summary>
		EPGEvent targetTimeEvent = null;
        bool showNewIndicator = false;
        bool showKeyboardTips = true;
        NorveRix.Shim.TextHelper textHelper = new NorveRix.Shim.TextHelper();
        DateTime lastCheckForUpdate = DateTime.Now;

		public TVGuide()
		{

		}

		/// <summary>
		/// The given channel is selected, matched by OID, when the guide first initialises and
		/// whenever the channel group changes.
		/// </summary>
		public TVGuide(Channel defaultChannel)
		{
			this.defaultChannel = defaultChannel;
		}

		/// <summary>
		/// Relies on groups and groupIndex having been set, which Activate does before it calls
		/// this method.
		/// </summary>
		public void Initialise()
		{
			Logger.Debug("TVGuide.Initialise");
			initialised = true;
			lastUserActivity = DateTime.Now;
			listingCache = new ListingCache();
			channels = Channel.LoadForGroup(groups[groupIndex]);
			// An empty group other than the first falls back to the first group and writes that
			// group's name back as the remembered one; the first group is then loaded without a
			// further check.
			if (channels.Count == 0)
			{
                if (groupIndex != 0)
                {
                    Remembered.SetValue("LastChannelGroup", "All Channels");
                    groupIndex = 0;
                    channels = Channel.LoadForGroup(groups[groupIndex]);
                    PluginHelperFactory.GetPluginHelper().ShowMessage("No channels in this group. Switching to 'All Channels'");
                }
            }

            // Genre mappings are read only once per instance, while the dictionary is still empty;
            // if the file is missing, both dictionaries stay empty.
            if (genreTypeTranslation.Count == 0)
            {
                genreTypeTranslation = new Dictionary<string, int>();
                genreSubTypeTranslation = new Dictionary<string, int>();
                try
                {
                    string genreTranslationFile = SettingsHelper.GetInstance().GetDataDirectory() + "genre-mapping.xml";
                    if (File.Exists(genreTranslationFile) == true)
                    {
                        XmlDocument document = new XmlDocument();
                        // A null XmlResolver stops the document from loading external DTDs or
                        // entities while it parses.
                        document.XmlResolver = null;
                        document.Load(genreTranslationFile);
                        XmlNodeList list = document.SelectNodes("/translations/genre");
                        foreach (XmlNode node in list)
                        {
                            // Each genre element needs name, type and subtype attributes; a
                            // missing attribute or a non-integer value throws, which ends the
                            // reading, and the entries read before it are kept.
                            string name = node.Attributes["name"].InnerText;
                            int type = int.Parse(node.Attributes["type"].InnerText);
                            int subType = int.Parse(node.Attributes["subtype"].InnerText);
                            genreTypeTranslation[name] = type;
                            genreSubTypeTranslation[name] = subType;
                        }
                    }
                }
                catch (Exception exp)
                {
                    Logger.Error("Unexpected error loading genre-mapping.xml: " + exp.ToString());
                }
            }

            //Remove IPTV file channels from All Channels
            if (groupIndex == 0)
            {
                // In the first group, channels with a single IPTV mapping whose locator names an
                // .mp4 or .mkv file and which belong to exactly two groups are taken out;
                // radioChannels here collects the channels to remove.
                List<Channel> radioChannels = new List<Channel>();
                // Groups are loaded onto the channels first because the filter below reads
                // channel.Groups.
                Channel.LoadGroups(channels);
                List<UiList.ListObject> result = new List<UiList.ListObject>();
				foreach (Channel channel in channels)
                {
                   if (channel.Mappings.Count == 1 && channel.Mappings[0].ReadableType()=="IPTV" && channel.Groups.Count==2)
   					{
						if (channel.Mappings[0].Locator.Contains(".mp4") || channel.Mappings[0].Locator.Contains(".mkv"))
							  radioChannels.Add(channel);
   					}
                }
				// The removal runs after the scan, since a List cannot be changed while it is
				// being enumerated.
				foreach (Channel radio in radioChannels)
                	channels.Remove(radio);
            }
            Logger.Debug("Channels: " + channels.Count + ", group=" + groups[groupIndex]);

			// With HideRadioInTVGuide on, only channels whose first mapping has a service type
			// other than 2 or 10 are kept; a channel with no mappings is dropped as well, and
			// radioChannels here collects the kept ones.
			if (SettingsHelper.GetInstance().GetSetting("/Settings/General/HideRadioInTVGuide", false) == true)
			{
                List<Channel> radioChannels = new List<Channel>();
				foreach (Channel channel in channels)
				{
					if (channel.Mappings.Count > 0)
					{
						switch (channel.Mappings[0].serviceType)
						{
							case 2: /* Radio Channel */
								break;
							case 10: /* Data Channel */
								break;
							default:
								radioChannels.Add(channel);
								break;
						}
					}
				}
				channels = radioChannels;
			}

			// The selection starts on the first channel in the top row, with no show chosen, so
			// UpdateGuide picks one.
			selectedChannelIndex = 0;
			visibleChannelIndex = 0;
			selectedRowIndex = 0;
			if (channels.Count > 0)
				selectedChannelListings = listingCache.GetListings(channels[selectedChannelIndex]);
            selectedShowIndex = -1;

			InitSkin();

            EventBus.GetInstance().AddListener(SessionHelper.GetSID(), this);

            // Always scroll back to now when we enter the guide.
            visibleMinutes = SettingsHelper.GetInstance().GetSetting("/Settings/General/VisibleGuideMinutes", 180);

            // Rounds the window start down to the half hour: 14:47 becomes 14:30 and 14:12 becomes
            // 14:00, and the seconds are cleared when the DateTime is rebuilt.
            DateTime now = DateTime.Now;
            if (now.Minute < 30)
            {
                now = now.Subtract(new TimeSpan(0, now.Minute, 0));
            }
            else
            {
                now = now.Subtract(new TimeSpan(0, now.Minute - 30, 0));
            }
            visibleStartTime = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
            // Recordings are loaded before the first paint so that recorded blocks are coloured
            // from the start.
            LoadScheduledRecordings();

			// Caps the rows so that no channel is drawn twice when there are fewer channels than
			// rows; with no channels the count becomes 0.
			if (channels.Count < visibleRows)
				visibleRows = channels.Count;

			// When the guide was opened for a particular channel, that channel's position in the
			// list becomes the selection, and it is scrolled to the top row unless it is already
			// on screen.
			if (defaultChannel != null)
			{
				int index = 0;
				foreach (Channel channel in channels)
				{
					if (channel.OID == defaultChannel.OID)
					{
						selectedChannelIndex = index;
						selectedShowIndex = SELECT_UNDEFINED;
						if (!visibleChannelIndexes.Contains(selectedChannelIndex))
							visibleChannelIndex = selectedChannelIndex;
						break;
					}
					index++;
				}
			}

            // Has to be done after skin initialisation
            try
            {
                // Each EPG_GENRE row gives a genre name and an epg_color hex string; 0 and
                // 00000000 map to Teal, and anything else goes through SKColorFromARGB.
                DatabaseHelper dh = DatabaseHelper.GetInstance();
                DbConnection conn = dh.GetConnection();
                string sql = "select * from EPG_GENRE";
                DbDataReader dr = dh.CreateCommand(conn, sql).ExecuteReader();
                while (dr.Read())
                {
                    string colorText = dr.GetString(dr.GetOrdinal("epg_color"));
					if (colorText=="0" || colorText=="00000000")
						genreColorText[dr.GetString(dr.GetOrdinal("name"))] = SKColors.Teal;
					else
						genreColorText[dr.GetString(dr.GetOrdinal("name"))] = SKColorFromARGB(colorText);
                    // Any colour other than 000000 and 0 turns genre colouring on, so a row
                    // holding 00000000 turns it on as well.
                    if (colorText != "000000" && colorText != "0")
                        hasGenreColors = true;
                }
                dr.Close();
                dh.FreeConnection(conn);
            }
            catch (Exception exp)
            {
                Logger.Error("Error loading genres: " +exp.Message);
            }


            // The artwork thread runs only when the skin has a preview element; as a background
            // thread it does not keep the process alive.
            if (previewStatic != null)
            {
                previewPreloadThread = new Thread(WorkerThread);
                previewPreloadThread.Name = "Preview Preload Thread";
                previewPreloadThread.IsBackground = true;
                previewPreloadThread.Start();
            }

            // Paints the rows once and then records the first render key, so the next
            // NeedsRendering call has a key to compare against.
            UpdateGuide();
            NeedsRendering();
        }

		/// <summary>
		/// Builds the skin objects: picks the skin file, sets layout variables from the header
		/// style, creates the static elements and indicator images, reads the guide options, and
		/// allocates one guide bitmap element and one channel header element per row.
		/// </summary>
		private void InitSkin()
		{
            // LiveGuide.xml is used only when a callback is set and the file exists in the skin's
            // TV Guide folder; otherwise Guide.xml is loaded.
            if (callback != null && File.Exists(SettingsHelper.GetInstance().GetSkinDirectory() + "TV Guide" + Path.DirectorySeparatorChar + "LiveGuide.xml"))
                skinHelper = new SkinHelper("TV Guide\\LiveGuide.xml");
            if (skinHelper == null)
                skinHelper = new SkinHelper("TV Guide\\Guide.xml");

            // Default layout variables, replaced below for the Number - Icon and Icon header
            // styles; UpdateChannelHeaderStyle repeats the same values.
            skinHelper.SetVariable("@guideWidth", "80.68");
            skinHelper.SetVariable("@guideOffsetX", "17.77");
            skinHelper.SetVariable("@channelWidth", "15.45");
            channelHeaderStyle = SettingsHelper.GetInstance().GetSetting("/Settings/General/ChannelHeaderStyle", "Number - Name");
            if (channelHeaderStyle == "Number - Icon")
            {
                skinHelper.SetVariable("@guideWidth", "84.68");
                skinHelper.SetVariable("@guideOffsetX", "7.77");
                skinHelper.SetVariable("@channelWidth", "5.45");
            }
            else if (channelHeaderStyle == "Icon")
            {
                skinHelper.SetVariable("@guideWidth", "87.68");
                skinHelper.SetVariable("@guideOffsetX", "10.77");
                skinHelper.SetVariable("@channelWidth", "8.45");
            }

			// The strip starts hidden; Home, a click on its area or a mouse-over shows it for a
			// while.
			List<string> buttons = new List<string>();
            buttons.Add("Back");
            buttons.Add("Group");
            buttons.Add("Keyword");
			uiButtonStrip = new UiButtonStrip("ButtonList", buttons.ToArray(), this, new Hashtable(), skinHelper);
			uiButtonStrip.Visible = false;

            dateTimeStatic = new UiStatic("GuideDateTime", new Hashtable(), skinHelper);
            timelineStatic = new UiStatic("GuideTimeLine", new Hashtable(), skinHelper);

			Hashtable args = new Hashtable();
            args["@title"] = "";
            args["@subtitle"] = "";
            args["@titleSubtitle"] = "";
            args["@description"] = "";
            args["@shortperiod"] = "";
            selectedShowStatic = new UiStatic("SelectedShowDetails", args, skinHelper);

            currentTimeIndictorAbove = new UiStatic("CurrentTimeAbove", new Hashtable(), skinHelper);
            currentTimeIndictorBelow = new UiStatic("CurrentTimeBelow", new Hashtable(), skinHelper);

            // Keyboard tips show only when the skin defines a GuideTips element and the setting is
            // on.
            showKeyboardTips = false;
            if (skinHelper.ElementIsDefined("GuideTips"))
            {
                tipsStatic = new UiStatic("GuideTips", new Hashtable(), skinHelper);
                showKeyboardTips = SettingsHelper.GetInstance().GetSetting("/Settings/General/ShowKeyboardTipsInGuide", false);
            }

		    // Each image may be null if the skin lacks it; the drawing code checks for null before
		    // using one.
		    newIndicator = skinHelper.LoadImage("new.png");
            significatIndicators["Season Premiere"] = skinHelper.LoadImage("Season Premiere.png");
            significatIndicators["Series Premiere"] = skinHelper.LoadImage("Series Premiere.png");
            significatIndicators["Season Finale"] = skinHelper.LoadImage("Season Finale.png");
            significatIndicators["Series Finale"] = skinHelper.LoadImage("Series Finale.png");
            significatIndicators["Live"] = skinHelper.LoadImage("Live.png");


            // Row count and wrapping are reset before the Guide element's attributes are read, so
            // a skin without them gets 7 rows and single-line text.
            visibleRows = 7;
            wrapText = false;
			XmlNode node = skinHelper.GetElementNode("Guide");
			if (node != null)
			{
                if (node.Attributes.GetNamedItem("visibleChannels") != null)
                    visibleRows = int.Parse(node.Attributes.GetNamedItem("visibleChannels").InnerText);
                if (node.Attributes.GetNamedItem("wrapText") != null && node.Attributes.GetNamedItem("wrapText").InnerText == "true")
                    wrapText = true;
                if (node.Attributes.GetNamedItem("backgroundColor") != null)
                    skinHelper.GetColor(skinHelper.GetNamedColorText(node.Attributes.GetNamedItem("backgroundColor").InnerText));
                if (node.Attributes.GetNamedItem("selectedColor") != null)
                    skinHelper.GetColor(skinHelper.GetNamedColorText(node.Attributes.GetNamedItem("selectedColor").InnerText));
                if (node.Attributes.GetNamedItem("recordingColor") != null)
                    skinHelper.GetColor(skinHelper.GetNamedColorText(node.Attributes.GetNamedItem("recordingColor").InnerText));
                if (node.Attributes.GetNamedItem("recordingSelectedColor") != null)
                    skinHelper.GetColor(skinHelper.GetNamedColorText(node.Attributes.GetNamedItem("recordingSelectedColor").InnerText));
            }

            // The preview element is optional; without it no artwork thread is started and no
            // events are queued.
            if (skinHelper.ElementIsDefined("SelectedShowPreview"))
                previewStatic = new UiStatic("SelectedShowPreview", new Hashtable(), skinHelper);

            // Create UiElements
            if (guideRowElement != null && guideRowElement.Count > 0)
            {
                // Old row bitmaps are released before new ones are allocated when the skin is
                // rebuilt, for example after UI_RESIZE.
                foreach (UiElement element in guideRowElement)
                {
                    element.Dispose(); // Get rid of the old images
                }
                foreach (UiElement element in channelRowElement)
                {
                    element.Dispose(); // Get rid of the old images
                }
            }
            guideRowElement = new List<UiElement>();
            guideRowHash = new List<string>();
            channelRowElement = new List<UiElement>();
            channelRowHash = new List<string>();
            // Each row copies the skin rectangle and shifts it down by its index times the row
            // height plus 0.2; with a height of 8 at Y 20, row 2 sits at 20 + 2 × 8.2 = 36.4.
            for (int i = 0; i < visibleRows; i++)
            {
                // Do the guide first
                guideRowElement.Add(new UiElement("Guide", skinHelper.GetRelativeElementRectangle("Guide"), skinHelper.RenderElement(null, "Guide", new Hashtable()), skinHelper.GetElementAlpha("Guide")));
                guideRowElement[i].relativeRect = new RectangleF(guideRowElement[i].relativeRect.X, guideRowElement[i].relativeRect.Y + i * (guideRowElement[i].relativeRect.Height + 0.2f), guideRowElement[i].relativeRect.Width, guideRowElement[i].relativeRect.Height);
                guideRowHash.Add("");

                // Do the channel tab
                Hashtable channelArgs = new Hashtable();
                channelArgs["@name"] = "";
                channelArgs["@number"] = "";
                channelArgs["@style"] = "default";
                // Channel headers start out rendered blank and get their names when UpdateGuide
                // redraws the row.
                channelRowElement.Add(new UiElement("Channels", skinHelper.GetRelativeElementRectangle("Channels"), skinHelper.RenderElement(null, "Channels", channelArgs), skinHelper.GetElementAlpha("Channels")));
                channelRowElement[i].relativeRect = new RectangleF(channelRowElement[i].relativeRect.X, channelRowElement[i].relativeRect.Y + i * (channelRowElement[i].relativeRect.Height + 0.2f), channelRowElement[i].relativeRect.Width, channelRowElement[i].relativeRect.Height);
                channelRowHash.Add("");
            }
        }

        /// <summary>
        /// Loops forever, pausing 50 ms between passes; only the newest queued event is handled and
        /// older ones are dropped, so fast scrolling loads art only for the event where the
        /// selection stops.
        /// </summary>
        public void WorkerThread()
        {
            while (true)
            {
                // The queue and the image cache are used under the previewQueue lock, which
                // UpdateGuide also takes; the lock is let go during the metadata plugin call.
                lock (previewQueue)
                {
                    EPGEvent itemToPreload = null;
                    while (previewQueue.Count > 0)
                    {
                        itemToPreload = (EPGEvent)previewQueue.Dequeue();
                    }
                    if (itemToPreload != null)
                    {
                        // The cache entry exists because UpdateGuide creates it before enqueuing;
                        // it is set to empty first so the same event is not queued again while its
                        // lookup runs.
                        Dictionary<long, string> cache = channelShowImageCache[itemToPreload.ChannelOID];
                        cache[itemToPreload.StartTime.Ticks] = "";
                        string filename = GetImageFilename(itemToPreload.Title);
                        if (filename == null)
                        {
                            // When no local file is found and DownloadMetadata is on, each
                            // metadata plugin is asked in turn until one returns metadata, and for
                            // All New titles the title without the prefix is tried first; any
                            // exception ends the search silently.
                            if (SettingsHelper.GetInstance().GetSetting("/Settings/General/DownloadMetadata", true) == true)
                            {
                                // Get the artwork
                                Monitor.Exit(previewQueue);
                                try
                                {
                                    String title = itemToPreload.Title;
                                    Dictionary<string, IMetadataPlugin> plugins = PluginRegistry.GetInstance().GetMetadataPlugins();
                                    foreach (string name in plugins.Keys)
                                    {
                                        if (title.StartsWith("All New ") && plugins[name].GetMetadataForFile(title.Replace("All New ", "")) != null)
                                        {
                                            Logger.Debug("Got it new artwork");
                                            break;
                                        }
                                        else if (plugins[name].GetMetadataForFile(title) != null)
                                        {
                                            Logger.Debug("Got it new artwork");
                                            break;
                                        }
                                    }
                                }
                                catch (Exception exp)
                                {
                                    //Ignore
                                }
                                Monitor.Enter(previewQueue);
                            }
                            // Try again to get the new artwork
                            filename = GetImageFilename(itemToPreload.Title);
                        }
                        // The preview changes on a hit only when the art belongs to the event that
                        // is still selected; a miss clears the preview image and sets the event
                        // OID as its text.
                        if (filename != null)
                        {
                            cache[itemToPreload.StartTime.Ticks] = filename;
                            if (selectEPGEvent != null && selectEPGEvent.OID == itemToPreload.OID)
                            {
                                Hashtable args = new Hashtable();
                                args["@text"] = itemToPreload.OID.ToString();
                                args["@image"] = skinHelper.LoadImage(filename);
                                previewStatic.Args = args;
                            }
                        }
                        else
                        {
                            Hashtable args = new Hashtable();
                            args["@text"] = itemToPreload.OID.ToString();
                            args["@image"] = null;
                            previewStatic.Args = args;
                        }


                    }
                } // Lock
                Thread.Sleep(50);
            }
        }

		private void NextShow()
		{
		}

		private void PreviousShow()
		{
		}

	    /// <summary>
	    /// Looks for show artwork in the data directory's media/shows folder, trying .png, .jpg,
	    /// .jpeg and .gif in that order; returns the first file that exists, or null.
	    /// </summary>
	    private string GetImageFilename(String title)
	    {
	        // Characters that are not allowed or are awkward in file names are removed and the
	        // ends trimmed, so "All New Foo: Bar?" becomes "All New Foo Bar".
	        title = title.Replace("'", "").Replace("`", "").Replace(">", "").Replace("<", "").Replace(":", "").Replace("\\", "").Replace("/", "").Replace("?", "").Replace("*", "").Replace("%", "").Replace("\"", "").Replace("|", "").Replace("...", "").Trim();
            foreach (string extension in new string[] { ".png", ".jpg", ".jpeg", ".gif" })
            {
				string testFile = SettingsHelper.GetInstance().GetDataDirectory() + "media" + System.IO.Path.DirectorySeparatorChar + "shows" + System.IO.Path.DirectorySeparatorChar + title + extension;
                // For an All New title with no .jpg yet, the .jpg of the title without the prefix
                // is copied to the prefixed name so later lookups find it directly; by this point
                // the .png check has already run.
                if (extension == ".jpg" && title.StartsWith("All New ") && !File.Exists(testFile))
                {
					string sourceFile = SettingsHelper.GetInstance().GetDataDirectory() + "media" + System.IO.Path.DirectorySeparatorChar + "shows" + System.IO.Path.DirectorySeparatorChar + title.Replace("All New ", "") + extension;
                    if (File.Exists(sourceFile))
                    {
                        File.Copy(sourceFile, testFile);
                    }
                }
                if (File.Exists(testFile))
					return testFile;
	        }
	        return null;
	    }

        /// <summary>
        /// Parses a hex string and keeps only the red, green and blue bytes, so alpha is dropped:
        /// FF336699 gives (0x33, 0x66, 0x99). Text that is not hex, or is too long for a uint,
        /// gives Yellow.
        /// </summary>
        private SKColor SKColorFromARGB(string argbText)
        {
            try
            {
                uint argb = uint.Parse(argbText, System.Globalization.NumberStyles.HexNumber);
                byte red = (byte)((argb & 0x00ff0000) >> 16);
                byte green = (byte)((argb & 0x0000ff00) >> 8);
                byte blue = (byte)(argb & 0x000000ff);
                return new SKColor(red, green, blue);
            }
            catch (Exception exp)
            {
                // ignore
            }
			return SKColors.Yellow;
        }

        /// <summary>
        /// Returns a paint for the first of the event's genres that has a real colour, or the given
        /// default when genre colouring is off, the event has OID -1, or no genre has a colour.
        /// </summary>
        private SKPaint GetGenreBrush(EPGEvent epgEvent, SKPaint defaultBrush)
        {
            if (hasGenreColors && epgEvent.OID != -1 && epgEvent.Genres.Count>0)
            {
				foreach (string mainGenre in epgEvent.Genres)
				{
					if (genreColorText.ContainsKey(mainGenre))
					{
						// Teal stands for no colour, so such a genre is stored as null and the
						// loop moves on to the next one; a coloured genre gets a new paint on
						// every call.
						if (genreColorText[mainGenre]==SKColors.Teal)
							genrePaint[mainGenre] = null;
						else
						{
						    genrePaint[mainGenre] = new SKPaint { Color = genreColorText[mainGenre] };
                        }
					}
                    else
                        genrePaint[mainGenre] = null;
					if (genrePaint[mainGenre]!=null)
						return genrePaint[mainGenre];
				}
            }
            return defaultBrush;
        }

        /// <summary>
        /// Looks up artwork for an event the same way WorkerThread does, but on the calling thread
        /// and without the queue lock, and shows it in the preview if the event is still selected.
        /// </summary>
        private void GetArtwork(Dictionary<long, string> cache, EPGEvent epgEvent)
        {
            cache[epgEvent.OID] = "";
            string filename = GetImageFilename(epgEvent.Title);
            if (filename == null)
            {
                if (SettingsHelper.GetInstance().GetSetting("/Settings/General/DownloadMetadata", true) == true)
                {
                    // Get the artwork
                    try
                    {
                        String title = epgEvent.Title;
                        Dictionary<string, IMetadataPlugin> plugins = PluginRegistry.GetInstance().GetMetadataPlugins();
                        foreach (string name in plugins.Keys)
                        {
                            if (title.StartsWith("All New ") && plugins[name].GetMetadataForFile(title.Replace("All New ", "")) != null)
                            {
                                Logger.Debug("Got it new artwork");
                                break;
                            }
                            else if (plugins[name].GetMetadataForFile(title) != null)
                            {
                                Logger.Debug("Got it new artwork");
                                break;
                            }
                        }
                    }
                    catch (Exception exp)
                    {
                        //Ignore
                    }
                }
                // Try again to get the new artwork
                filename = GetImageFilename(epgEvent.Title);
            }
            if (filename != null)
            {
                if (selectEPGEvent != null && selectEPGEvent.OID == epgEvent.OID)
                {
                    Hashtable args = new Hashtable();
                    args["@text"] = epgEvent.OID.ToString();
                    args["@image"] = skinHelper.LoadImage(filename);
                    previewStatic.Args = args;
                }
            }
        }

        /// <summary>
        /// True when the UTF-8 byte count differs from the char count, which happens as soon as any
        /// char is above U+007F: "café" is 5 bytes for 4 chars.
        /// </summary>
        bool HasNonASCIIChars(string str)
        {
            return (System.Text.Encoding.UTF8.GetByteCount(str) != str.Length);
        }

		/// <summary>
		/// Repaints the guide rows and rebuilds the click map and the selected show details from
		/// the current window and selection; returns early until the skin is built, or when there
		/// are no channels.
		/// </summary>
		public void UpdateGuide()
		{
			if (currentTimeIndictorAbove == null)
				return;

			clickableEvent = new Dictionary<RectangleF, ChannelShowIndex>();
			if (channels.Count==0)
			    return;

			// Recordings are reloaded when the last load is over an hour old, so the blocks pick
			// up schedule changes made elsewhere.
			if (lastPendingRecordingLoad.AddHours(1) < DateTime.Now)
				LoadScheduledRecordings();
 
			List<String> newGuideHash = new List<string>();
			List<int> newGuideElements = new List<int>();
			List<int> modifiedElements = new List<int>();
            // End of the window in local time; events are stored in UTC, so the window bounds are
            // converted with ToUniversalTime before each comparison below.
            DateTime visibleEndTime = visibleStartTime.AddMinutes(visibleMinutes);
			visibleChannelIndexes = new List<int>();
  
			// First build the hash string for the rows and see if we need to refresh them or not
            String selectedTitle = "";
            String selectedSubtitle = "";
            String selectedDescription = "";
            String selectedPeriod = "";
            String selectedShortPeriod = "";
            String selectedGenre = "";
            String selectedAudio = "";
            String selectedQuality = "";
            String selectedAspect = "";
            String selectedStarRating = "";
            bool selectedFirstRun = true;
			String selectedRating = "";
			String selectedOroginalAirDate = "";
			String selectedSeriesDetails = "";
			// Cleared so the selected event is found afresh as the rows are drawn; it stays null
			// when the selection is not on screen.
			selectEPGEvent = null;

            // A translucent grey laid over blocks that are airing now.
            SKPaint timelineBrush = new SKPaint { Color = new SKColor(120, 120, 120, 75) };
            int channelIndex = visibleChannelIndex;

			// First pass: builds a key per row from the channel OID and each event's start ticks,
			// plus the show index for the selected channel, and decides which rows can keep their
			// element.
			for (int i = 0; i<visibleRows; i++)
			{
				// Rows walk forward from visibleChannelIndex and wrap to 0, so with 10 channels
				// and a top index of 8 the rows show channels 8, 9, 0, 1 and so on.
				Channel channel = channels[channelIndex];
				visibleChannelIndexes.Add(channelIndex);

				List<EPGEvent> listings = listingCache.GetListings(channel, visibleStartTime, visibleEndTime);
				String guideHash = "CHANNEL-" + channel.OID + "=";

				foreach (EPGEvent epgEvent in listings)
				{
					guideHash += (epgEvent.StartTime.Ticks + ":");
				}
                if (channelIndex == selectedChannelIndex)
                    guideHash += "selected:" + selectedShowIndex;
				newGuideHash.Add(guideHash);

				// See if this already exists in the old hash
				if (guideRowHash.Contains(guideHash))
				{
					// Find the index into the old hash
					for (int index = 0; index < guideRowHash.Count; index++)
					{
						if (guideRowHash[index] == guideHash)
						{
							// A row whose key matches an existing element reuses that element's
							// index and marks it as taken; unmatched rows get -1 and are redrawn
							// in the second pass.
							newGuideElements.Add(index);
							modifiedElements.Add(index);
							break;
						}
					}
				}
				else
				{
					newGuideElements.Add(-1);
				}

				channelIndex++;
				if (channelIndex >= channels.Count)
				{
					channelIndex = 0;
				}
			}

            // Calculate the position of the current time indictor
            currentTimeIndictorAbove.Visible = false;
            currentTimeIndictorBelow.Visible = false;
            // The now markers show only while the current time lies inside the window and rows
            // exist.
            if (visibleStartTime < DateTime.Now && visibleEndTime > DateTime.Now && guideRowElement.Count > 0)
            {
                currentTimeIndictorAbove.Visible = true;
                currentTimeIndictorBelow.Visible = true;
                float wantedMinutes = guideRowElement[0].image.Width / (float)visibleMinutes;
                TimeSpan diff = new TimeSpan(DateTime.Now.Ticks - visibleStartTime.Ticks);
                RectangleF location = currentTimeIndictorAbove.Location;
                // X is the row's left edge plus the elapsed minutes times the row width per
                // minute, centred on the marker: with row X 20, width 80, a 180-minute window and
                // 45 minutes elapsed, 20 + 80 / 180 × 45 = 40, less half the marker width.
                location.X = (float)(guideRowElement[0].relativeRect.X + (guideRowElement[0].relativeRect.Width / visibleMinutes) * diff.TotalMinutes - location.Width / 2);
                // The upper marker sits 1.2 units above the first row, and the lower one at the
                // bottom edge of the last row.
                location.Y = guideRowElement[0].relativeRect.Y - 1.2f;
                currentTimeIndictorAbove.Location = location;
                location = currentTimeIndictorBelow.Location;
                location.X = currentTimeIndictorAbove.Location.X;
                location.Y = guideRowElement[guideRowElement.Count - 1].relativeRect.Y + guideRowElement[guideRowElement.Count - 1].relativeRect.Height;
                currentTimeIndictorBelow.Location = location;
            }
            SKPaint guideFont = skinHelper.GetNamedFont("GuideText");
            guideFont.TextAlign = SKTextAlign.Left;

            SKPaint invalidFont = skinHelper.GetNamedFont("GuideText");
            invalidFont.Typeface = SKTypeface.Default;
            invalidFont.TextAlign = SKTextAlign.Left;

			int eventRowIndex = 0;
			channelIndex = visibleChannelIndex;
			selectedRowIndex = 0;
			// Second pass: for each row that needs a redraw, paints its listings into a free
			// element, moves that element to the row's position and renders the channel header.
			foreach (int newGuideIndex in newGuideElements)
			{
                if (newGuideIndex == -1)
				{
					// We need to redraw this channel
					Channel channel = channels[channelIndex];

					// So find an empty element

					int emptyIndex = 0;
					// A free element is the first index not yet claimed by a reused row or an
					// earlier redrawn one.
					for (emptyIndex = 0; emptyIndex < visibleRows; emptyIndex++)
					{
						if (!modifiedElements.Contains(emptyIndex))
							break;
					}

                    // Pixels per minute of the row bitmap: a row 900 pixels wide over 180 minutes
                    // gives 5.
                    float wantedMinutes = guideRowElement[emptyIndex].image.Width / (float)visibleMinutes;
					// selectedRowIndex is reset to 0 before this loop and only set again on rows
					// that are redrawn.
					if (channelIndex == selectedChannelIndex)
						selectedRowIndex = eventRowIndex;

					using (SKCanvas canvas = new SKCanvas(guideRowElement[emptyIndex].image))
					{
						canvas.Clear();

						List<EPGEvent> listings = listingCache.GetListings(channel, visibleStartTime, visibleStartTime.AddMinutes(visibleMinutes));
                        int showIndex = 0;
						foreach (EPGEvent epgEvent in listings)
						{
                            if (epgEvent.UniqueID != null && epgEvent.UniqueID != "" && epgEvent.UniqueID == epgEvent.UniqueID + ":" + epgEvent.StartTime.ToShortTimeString())
                                continue; // Skip this top level items

                            // With no show chosen on the selected channel, the show airing now is
                            // picked when now lies inside the window; the search stops once shows
                            // start after the window end.
                            if (selectedShowIndex == -1 && channelIndex == selectedChannelIndex)
                            {
                                // Find the current show
                                DateTime visibleStartTimeUTC = visibleStartTime.ToUniversalTime();
                                DateTime visibleEndTimeUTC = visibleEndTime.ToUniversalTime();

                                int index = 0;
                                if (selectedChannelListings != null)
                                {
                                    if (visibleStartTimeUTC <= DateTime.UtcNow && visibleEndTimeUTC > DateTime.UtcNow)
                                    {
                                        foreach (EPGEvent event2 in selectedChannelListings)
                                        {
                                            if (event2.EndTime > visibleStartTimeUTC && selectedShowIndex == -1)
                                            {
                                                // First program on page is in the visble date period
                                                if (event2.StartTime <= DateTime.UtcNow && event2.EndTime >= DateTime.UtcNow)
                                                    selectedShowIndex = index;
                                            }
                                            if (event2.StartTime > visibleEndTimeUTC)
                                                break;
                                            index++;
                                        }
                                    }

                                    // Fallback when the window does not contain now or nothing
                                    // airing was found, for example after skipping a day ahead:
                                    // the first show that ends after the window start is taken.
                                    if (selectedShowIndex == -1)
                                    {
                                        index = 0;
                                        // Select the first event that is in the visible period
                                        foreach (EPGEvent event2 in selectedChannelListings)
                                        {
                                            if (event2.EndTime > visibleStartTimeUTC && selectedShowIndex == -1)
                                            {
                                                // First program on page is in the visble date period
                                                selectedShowIndex = index;
                                            }
                                            if (event2.StartTime > visibleEndTimeUTC)
                                                break;
                                            index++;
                                        }
                                    }
                                }

                            }

                            {
                                EPGEvent selectedEPGEvent = null;
                                // The selected event is read from the full channel listing by
                                // selectedShowIndex, so the index has to stay within that list.
                                if (channelIndex == selectedChannelIndex && selectedChannelListings!=null && selectedShowIndex != -1)
                                {
                                    selectedEPGEvent = selectedChannelListings[selectedShowIndex];
                                    selectEPGEvent = selectedEPGEvent;
                                }

                                // Block edges in minutes from the window start, clipped to 0 and
                                // visibleMinutes: for a 14:00 window of 180 minutes, an event from
                                // 13:30 to 15:00 covers minutes 0 to 60.
                                int startMinutes = 0;
                                if (epgEvent.StartTime >= visibleStartTime.ToUniversalTime())
                                {
                                    startMinutes = ((int)(new TimeSpan(epgEvent.StartTime.Ticks - visibleStartTime.ToUniversalTime().Ticks)).TotalMinutes);
                                }
                                int endMinutes = visibleMinutes;
                                if (epgEvent.EndTime < visibleEndTime.ToUniversalTime())
                                {
                                    endMinutes = ((int)(new TimeSpan(epgEvent.EndTime.Ticks - visibleStartTime.ToUniversalTime().Ticks)).TotalMinutes);
                                }
                                int minutes = endMinutes - startMinutes;
                                // At 5 pixels per minute, minutes 30 to 90 become x 150 and a
                                // width argument of 60 × 5 − 3 = 297; the 3 pixels cut from each
                                // block leave a gap before the next one.
                                SKRect dest = SkinHelper.FromRect((int)(startMinutes * wantedMinutes), 0, (int)(minutes * wantedMinutes) - 3, guideRowElement[emptyIndex].image.Height);

                                // The block whose start matches the selected event gathers the
                                // detail fields; it is filled green, or bright red when it has a
                                // recording that has not yet ended.
                                if (channelIndex == selectedChannelIndex && selectedEPGEvent != null && selectedEPGEvent.StartTime == epgEvent.StartTime)
                                {
                                    selectedTitle = selectedEPGEvent.Title;
                                    selectedDescription = selectedEPGEvent.Description;
                                    selectedSubtitle = selectedEPGEvent.Subtitle;
                                    selectedPeriod = LandaRia.Utility.DateHelper.GetPeriodDescription(selectedEPGEvent.StartTime, selectedEPGEvent.EndTime);
                                    selectedShortPeriod = selectedEPGEvent.StartTime.ToLocalTime().ToShortTimeString() + " - " + selectedEPGEvent.EndTime.ToLocalTime().ToShortTimeString();
                                    selectedGenre = selectedEPGEvent.EncodedGenres.Replace(';', ',');
                                    selectedAudio = selectedEPGEvent.Audio;
                                    selectedQuality = selectedEPGEvent.Quality;
                                    selectedAspect = selectedEPGEvent.Aspect;
                                    selectedStarRating = selectedEPGEvent.StarRating;
                                    selectedFirstRun = selectedEPGEvent.FirstRun;
                                    selectedRating = selectedEPGEvent.Rating;
                                    if (selectedEPGEvent.OriginalAirDate != DateTime.MinValue)
                                        selectedOroginalAirDate = selectedEPGEvent.OriginalAirDate.ToShortDateString();
                                    if (selectedEPGEvent.Season != 0 || selectedEPGEvent.Episode != 0)
                                    {
                                        selectedSeriesDetails = "(S" + epgEvent.Season.ToString("D2") + "E" + epgEvent.Episode.ToString("D2") + ") ";
                                    }
                                    // A pending recording whose start time has passed triggers a
                                    // reload, so its changed status shows in the colours.
                                    if (pendingRecordings.ContainsKey(epgEvent.OID) && pendingRecordings[epgEvent.OID].Status == RecordingStatus.Pending)
                                    {
                                        // Reload the event as things have changed.
                                        if (pendingRecordings[epgEvent.OID].StartTime < DateTime.Now.ToUniversalTime())
                                        {
                                            LoadScheduledRecordings();
                                        }
                                    }
                                    if (epgEvent.OID != -1 && pendingRecordings.ContainsKey(epgEvent.OID) && pendingRecordings[epgEvent.OID].EndTime > DateTime.Now.ToUniversalTime())
                                        canvas.DrawRect(dest, guideRecordingSelectedBrush);
                                    else
                                        canvas.DrawRect(dest, guideSelectedBrush);

                                    // The selected event is queued for artwork only if the cache
                                    // has no entry for its start ticks; each channel's cache is
                                    // created on first use.
                                    if (previewStatic != null)
                                    {
                                        lock (previewQueue)
                                        {
                                            if (!channelShowImageCache.ContainsKey(epgEvent.ChannelOID))
                                                channelShowImageCache[epgEvent.ChannelOID] = new Dictionary<long, string>();
                                            Dictionary<long, string> cache = channelShowImageCache[epgEvent.ChannelOID];

                                            if (!cache.ContainsKey(epgEvent.StartTime.Ticks))
                                            {
                                                previewQueue.Enqueue(epgEvent);
                                            }
                                        }
                                    }
                                }
                                else if (epgEvent.OID != -1 && pendingRecordings.ContainsKey(epgEvent.OID))
                                    canvas.DrawRect(dest, guideRecordingBrush);
                                else
                                    canvas.DrawRect(dest, GetGenreBrush(epgEvent,guideBackgroundBrush));

                                // The airing-now overlay is laid on top of whichever fill was
                                // used.
                                DateTime now = DateTime.Now.ToUniversalTime();
                                if (epgEvent.StartTime < now && epgEvent.EndTime > now)
                                    canvas.DrawRect(dest, timelineBrush);

                                foreach (ushort glyph in guideFont.Typeface.GetGlyphs(epgEvent.Title))
                                {
                                    if (glyph == 0)
                                    {
                                        break;
                                    }
                                }

                                {
                                    string text = epgEvent.Title;
                                    // Titles of events whose UniqueID starts with MV and whose
                                    // local original air date is 1 January get the year appended,
                                    // as in "Title (1999)".
                                    if (epgEvent.OriginalAirDate != DateTime.MinValue)
                                    {
                                        DateTime dtOAD = epgEvent.OriginalAirDate.ToLocalTime();
                                        if (epgEvent.UniqueID != null && epgEvent.UniqueID.StartsWith("MV") && dtOAD.Month == 1 && dtOAD.Day == 1)
                                        {
                                            text = text + string.Format(" ({0})", dtOAD.Year);
                                        }
                                    }

                                    // Text is inset on both sides by a sixth of the block height
                                    // and centred vertically, or word-wrapped instead when the
                                    // skin sets wrapText.
                                    int mardin = (int)dest.Height / 6;
                                    SKRect r2 = new SKRect(dest.Left + mardin, dest.Top, dest.Right - mardin, dest.Bottom);
                                    NorveRix.Shim.TextHelper.TextFlags textFlags = NorveRix.Shim.TextHelper.TextFlags.VAlignCenter;
                                    if (wrapText)
                                        textFlags = NorveRix.Shim.TextHelper.TextFlags.WordWrap;
                                    textHelper.DrawText(canvas, text, r2, guideFont, textFlags, false);

                                    // Only Significance values matching the five keys loaded in
                                    // InitSkin draw a significance indicator.
                                    if (epgEvent.Significance != "" && significatIndicators.ContainsKey(epgEvent.Significance) && significatIndicators[epgEvent.Significance] != null)
                                    {
                                        // The indicator is a square as tall as the block, placed
                                        // at its right edge, and is drawn only when the block is
                                        // wider than it is tall.
                                        SKRect r = new SKRect(dest.Left, dest.Top, dest.Right, dest.Bottom);
                                        r.Left = r.Right - r.Height;
                                        if (r.Left > dest.Left)
                                        {
                                            canvas.DrawBitmap(significatIndicators[epgEvent.Significance], r, null);
                                        }
                                    }
                                    else if (showNewIndicator && newIndicator != null && epgEvent.FirstRun)
                                    {
                                        // The new indicator is skipped for UniqueIDs that are 14
                                        // characters long and start with SH.
                                        if (epgEvent.UniqueID == null || epgEvent.UniqueID.Length != 14 || !epgEvent.UniqueID.StartsWith("SH"))
                                        {
                                            // Paint the new, but only if its not a series match (show a real new indicator)
                                            SKRect r = new SKRect(dest.Left, dest.Top, dest.Right, dest.Bottom);
                                            r.Left = r.Right - r.Height;
                                            if (r.Left > dest.Left)
                                            {
                                                canvas.DrawBitmap(newIndicator, r,null);
                                            }
                                        }
                                    }

                                    // Register the click response
                                    RectangleF location = new RectangleF();
                                    // Pixel positions are turned back into the row's relative
                                    // units as row X + row width / bitmap width × pixel left, so a
                                    // block at pixel 150 of a 900-pixel row that is 80 wide and
                                    // starts at 20 maps to 20 + 80 / 900 × 150 ≈ 33.3.
                                    location.X = guideRowElement[emptyIndex].relativeRect.X + (guideRowElement[emptyIndex].relativeRect.Width / guideRowElement[emptyIndex].image.Width * dest.Left);
                                    location.Y = guideRowElement[emptyIndex].relativeRect.Y;
                                    location.Width = (guideRowElement[emptyIndex].relativeRect.Width / guideRowElement[emptyIndex].image.Width) * dest.Width;
                                    location.Height = guideRowElement[emptyIndex].relativeRect.Height;
                                    // showIndex counts only the blocks drawn in this row's window,
                                    // so the click handlers find events by start and end time
                                    // rather than by this index.
                                    clickableEvent[location] = new ChannelShowIndex(channelIndex, showIndex, epgEvent.StartTime, epgEvent.EndTime, epgEvent);
                                    showIndex++;
                                }
                            }
						} // listing

						// Set the position in case it has changed
						guideRowElement[emptyIndex].relativeRect = new RectangleF(guideRowElement[emptyIndex].relativeRect.X, guideRowElement[0].relativeRect.Y + eventRowIndex * (guideRowElement[emptyIndex].relativeRect.Height + 0.2f), guideRowElement[emptyIndex].relativeRect.Width, guideRowElement[emptyIndex].relativeRect.Height);
                        guideRowElement[emptyIndex].forceRefresh = true;
					} // Use

					{
                        // And the channel element
                        Hashtable channelArgs = new Hashtable();
                        // Header arguments depend on the ChannelHeaderStyle setting: Name clears
                        // the number and the icon and puts the name in @name2, while the icon
                        // styles only change @style.
                        channelArgs["@name"] = channel.Name;
                        channelArgs["@name2"] = "";
                        channelArgs["@number"] = channel.FormattedNumber;

                        SKBitmap image = ChannelIconCache.GetIcon(channel);
                        channelArgs["@icon"] = image;
                        channelArgs["@hasChannelIcon"] = true;
                        if (image == null)
                            channelArgs["@hasChannelIcon"] = false;

                        channelArgs["@style"] = "default";
                        if (channelHeaderStyle == "Name")
                        {
                            channelArgs["@name"] = "";
                            channelArgs["@number"] = "";
                            channelArgs["@hasChannelIcon"] = false;
                            channelArgs["@icon"] = null;
                            channelArgs["@name2"] = channel.Name;
                        }
                        else if (channelHeaderStyle == "Icon")
                        {
                            channelArgs["@style"] = "icon";
                        }
                        else if (channelHeaderStyle == "Number - Icon")
                        {
                            channelArgs["@style"] = "numbericon";
                        }
                        else if (channelHeaderStyle == "Name - Icon")
                        {
                            channelArgs["@style"] = "nameicon";
                        }
                        // The header is re-rendered into the existing image, and the row is marked
                        // as taken so the next free-element search skips it.
                        channelRowElement[emptyIndex].image = skinHelper.RenderElement(channelRowElement[emptyIndex].image, "Channels", channelArgs);
						channelRowElement[emptyIndex].forceRefresh = true;
						channelRowElement[emptyIndex].relativeRect = new RectangleF(channelRowElement[emptyIndex].relativeRect.X, channelRowElement[0].relativeRect.Y + eventRowIndex * (channelRowElement[emptyIndex].relativeRect.Height + 0.2f), channelRowElement[emptyIndex].relativeRect.Width, channelRowElement[emptyIndex].relativeRect.Height);
						modifiedElements.Add(emptyIndex);
						channelIndex++;
						if (channelIndex >= channels.Count)
							channelIndex = 0;
					}
				} // needs redraw

                eventRowIndex++;
			} // for all the channels

            // Now for the selected show details
            Hashtable showDetails = new Hashtable();
            // The details stay as empty strings when the selected event was not drawn, for example
            // when it lies outside the window.
            showDetails["@title"] = selectedTitle;
            showDetails["@subtitle"] = selectedSubtitle;
            showDetails["@titleSubtitle"] = selectedTitle;
            if (selectedSubtitle != null && selectedSubtitle != "")
                showDetails["@titleSubtitle"] = selectedTitle + ": " + selectedSubtitle;
			showDetails["@description"] = selectedSeriesDetails + selectedDescription;
            showDetails["@period"] = selectedPeriod;
            showDetails["@shortperiod"] = selectedShortPeriod;
            showDetails["@genre"] = selectedGenre;
            showDetails["@audio"] = selectedAudio;
            showDetails["@quality"] = selectedQuality;
            showDetails["@aspect"] = selectedAspect;
            showDetails["@starRating"] = selectedStarRating;
            showDetails["@firstRun"] = selectedFirstRun;
			showDetails["@rating"] = selectedRating;
			showDetails["@originalAirDate"] = selectedOroginalAirDate;
            selectedShowStatic.Args = showDetails;
		}

		public String GetName() { return "TV Guide"; }
		public String GetDescription() { return ""; }

		/// <summary>
		/// Runs each time the screen is shown: reloads the channel groups, restores the remembered
		/// group, reads the new-indicator setting, initialises on first use, and moves the window
		/// back to the current half hour.
		/// </summary>
		public void Activate()
		{
            selectedShowIndex = SELECT_UNDEFINED;

            groups = new List<string>();
            groups.AddRange(Channel.GetChannelGroups());
            // An unknown remembered group leaves groupIndex unchanged, which is 0 on first use.
            if (groups.Contains(Remembered.GetValue("LastChannelGroup", "All Channels")))
			{
				groupIndex = groups.IndexOf(Remembered.GetValue("LastChannelGroup", "All Channels"));
			}

            showNewIndicator = SettingsHelper.GetInstance().GetSetting("/Settings/General/ShowNewInGuide", false);
            Logger.Debug("/Settings/General/ShowNewInGuide is set to " + showNewIndicator);
			if (!initialised)
				Initialise();
			else
			{
				// Later activations reload recordings only when the last load is over 30 minutes
				// old.
				if (lastPendingRecordingLoad.AddMinutes(30) < DateTime.Now)
					LoadScheduledRecordings();
			}
            DateTime now = DateTime.Now;
            if (now.Minute < 30)
            {
                now = now.Subtract(new TimeSpan(0, now.Minute, 0));
            }
            else
            {
                now = now.Subtract(new TimeSpan(0, now.Minute - 30, 0));
            }
            visibleStartTime = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
			// A skin with a VideoInset element has that rectangle passed to SetInsetRect on the
			// plugin helper.
			if (skinHelper.ElementIsDefined("VideoInset"))
				PluginHelperFactory.GetPluginHelper().SetInsetRect(skinHelper.GetRelativeElementRectangle("VideoInset"));

			// With a callback set, the selected channel's listings are reloaded and the rows
			// repainted right away.
			if (callback!=null)
			{
				selectedChannelListings = listingCache.GetListings(channels[selectedChannelIndex]);
				selectedShowIndex = SELECT_UNDEFINED;
				UpdateGuide();
			}

            // Give the user a hint to go to the setup.
            if (channels.Count == 0)
                PluginHelperFactory.GetPluginHelper().ShowMessage("No channels have been set up. Setup your channels on the Settings->Devices screen");
		}

        /// <summary>
        /// The listener is removed here only when a callback is set; Dispose removes it in every
        /// case.
        /// </summary>
        public void Deactivate()
        {
            if (callback != null)
            {
                EventBus.GetInstance().RemoveListener(SessionHelper.GetSID(), this);
            }

        }

		/// <summary>
		/// Returns whether the guide must be redrawn; it repaints the rows first when the render
		/// key changes and pushes fresh arguments into the date, timeline and other statics.
		/// </summary>
		public bool NeedsRendering()
		{
			bool needsRender = false;
            // At most every 5 seconds the recording service is asked when its list last changed; a
            // change newer than the last load reloads the recordings and forces a repaint.
            if (lastCheckForUpdate.AddSeconds(5) < DateTime.Now)
            {
                if (lastPendingRecordingLoad < RecordingServiceProxy.GetInstance().GetLastRecordingListChangeTime())
                {
                    // The recording list has changed since we last checked.
                    LoadScheduledRecordings();
                    needsRender = true;
                }
                lastCheckForUpdate = DateTime.Now;
            }

            // The key includes the current minute, so the rows repaint at least once a minute to
            // move the now marker and overlay, as well as on any change of selection or window.
            String renderHash = selectedShowIndex.ToString() + ":" + selectedChannelIndex.ToString() + ":" + visibleStartTime.Day.ToString() + ":" + visibleStartTime.Minute.ToString() + ":" + DateTime.Now.Minute.ToString();
            if (lastRenderHash != renderHash || needsRender)
            {
                // After 5 minutes without input, a repaint first calls Activate, which moves the
                // window back to the current half hour.
                if (lastUserActivity.AddMinutes(5) < DateTime.Now)
                {
                    Activate();
                }
                lastRenderHash = renderHash;
                UpdateGuide();
                needsRender = true;
            }
            if (dateTimeStatic != null)
            {
				Hashtable args = new Hashtable();
				// Several date formats are offered for the skin to pick from; MMM, dd and dddd
				// follow the current culture.
				args["@dateTime"] = visibleStartTime.ToString("MMM") + " " + visibleStartTime.ToString("dd") + ", " + visibleStartTime.ToString("dddd");
				args["@dateTime2"] = visibleStartTime.ToString("M") + ", " + visibleStartTime.ToString("dddd");
				args["@dateTime3"] = visibleStartTime.ToString("dddd");
				args["@dateTime4"] = visibleStartTime.ToString("M");
				args["@dateTime5"] = visibleStartTime.ToString("MMM") + " " + visibleStartTime.ToString("dd");
				args["@dateTime6"] = visibleStartTime.ToString("ddd") + " " + visibleStartTime.ToString("dd");
				args["@dateTime7"] = visibleStartTime.ToString("MMM d, ddd");
                dateTimeStatic.Args = args;
                if (dateTimeStatic.NeedsRendering())
                    needsRender = true;
            }
            if (timelineStatic != null)
            {
                Hashtable args = new Hashtable();

                args["@baseDate"] = visibleStartTime.ToShortDateString();

                // Labels every 30 minutes up to 360, with x given in percent of the row: 100 / 180
                // × 30 ≈ 16.67 per step for a 180-minute window, so labels past the window end go
                // above 100.
                args["@0minutes"] = visibleStartTime.ToString("t");
                args["@0minutesX"] = 0.0f;

                args["@30minutes"] = visibleStartTime.AddMinutes(30).ToString("t");
                args["@30minutesX"] = (float)(100.0f / visibleMinutes * 30.0f);

                args["@60minutes"] = visibleStartTime.AddMinutes(60).ToString("t");
                args["@60minutesX"] = (float)(100.0f / visibleMinutes * 60.0f);
                
                args["@90minutes"] = visibleStartTime.AddMinutes(90).ToString("t");
                args["@90minutesX"] = (float)(100.0f / visibleMinutes * 90.0f);

                args["@120minutes"] = visibleStartTime.AddMinutes(120).ToString("t");
                args["@120minutesX"] = (float)(100.0f / visibleMinutes * 120.0f);

                args["@150minutes"] = visibleStartTime.AddMinutes(150).ToString("t");
                args["@150minutesX"] = (float)(100.0f / visibleMinutes * 150.0f);

                args["@180minutes"] = visibleStartTime.AddMinutes(180).ToString("t");
                args["@180minutesX"] = (float)(100.0f / visibleMinutes * 180.0f);

                args["@210minutes"] = visibleStartTime.AddMinutes(210).ToString("t");
                args["@210minutesX"] = (float)(100.0f / visibleMinutes * 210.0f);

                args["@240minutes"] = visibleStartTime.AddMinutes(240).ToString("t");
                args["@240minutesX"] = (float)(100.0f / visibleMinutes * 240.0f);

                args["@270minutes"] = visibleStartTime.AddMinutes(270).ToString("t");
                args["@270minutesX"] = (float)(100.0f / visibleMinutes * 270.0f);

                args["@300minutes"] = visibleStartTime.AddMinutes(300).ToString("t");
                args["@300minutesX"] = (float)(100.0f / visibleMinutes * 300.0f);

                args["@330minutes"] = visibleStartTime.AddMinutes(330).ToString("t");
                args["@330minutesX"] = (float)(100.0f / visibleMinutes * 330.0f);

                args["@360minutes"] = visibleStartTime.AddMinutes(360).ToString("t");
                args["@360minutesX"] = (float)(100.0f / visibleMinutes * 360.0f);

                args["@visibleMinutes"] = visibleMinutes.ToString();

                // Passes this object, which implements SkinHelper.IGetImageCallback, so the skin
                // can obtain the recording highlight bitmap from GetImage.
                args["@recordingHighlight"] = this;
                args["@recordingCount"] = this.pendingRecordings.Count.ToString();

                timelineStatic.Args = args;
                if (timelineStatic.NeedsRendering())
                    needsRender = true;
            }

            if (previewStatic!=null && previewStatic.NeedsRendering())
                needsRender = true;
            if (uiButtonStrip.NeedsRendering())
                needsRender = true;

            return needsRender;
		}

		/// <summary>
		/// Returns the channel element and then the guide element for each row, followed by the
		/// statics; the now markers are added only when there are channels, and the tips and button
		/// strip only when no callback is set.
		/// </summary>
		public List<UiElement> GetRenderList()
		{
			List<UiElement> renderList = new List<UiElement>();

			for (int i = 0; i < visibleRows; i++)
			{
				renderList.Add(channelRowElement[i]);
				renderList.Add(guideRowElement[i]);
			}

			renderList.AddRange(dateTimeStatic.GetRenderList());
			renderList.AddRange(timelineStatic.GetRenderList());
			renderList.AddRange(selectedShowStatic.GetRenderList());
            if (channels.Count>0) {
                renderList.AddRange(currentTimeIndictorAbove.GetRenderList());
                renderList.AddRange(currentTimeIndictorBelow.GetRenderList());
            }
            if (previewStatic != null)
                renderList.AddRange(previewStatic.GetRenderList());
            if (callback == null)
            {
                if (tipsStatic != null && showKeyboardTips)
                    renderList.AddRange(tipsStatic.GetRenderList());
                // While the strip shows, every element gathered so far gets half its alpha, and
                // the strip is added afterwards so it keeps full strength.
                if (uiButtonStrip.VisibleUntil > DateTime.Now)
                {
                    // Fade the guide out to give text similar contrast
                    foreach (UiElement element in renderList)
                    {
                        element.overrides = new ElementOverrides();
                        ((ElementOverrides)element.overrides).alpha = (int)(element.alpha / 2);
                    }
                }
                renderList.AddRange(uiButtonStrip.GetRenderList());
            }


			return renderList;
		}

		/// <summary>
		/// Handles a click in this order: hide the strip on a click away from it, pass clicks to a
		/// visible strip, reveal a hidden strip, check the tips buttons, then select a guide block;
		/// returns true when something used the click.
		/// </summary>
		public bool OnClick(PointF location)
		{
			targetTimeEvent = null;
            lastUserActivity = DateTime.Now;
			if (uiButtonStrip.VisibleUntil > DateTime.Now)
			{
				// See if we've clicked away
				RectangleF r = uiButtonStrip.Location;
				// The strip's area is widened by 5 and 3 units before the click-away test, so
				// clicks just outside it still count as inside.
				r.Inflate(5, 3);
				if (!r.Contains(location))
				{
					uiButtonStrip.VisibleUntil = DateTime.MinValue;
					uiButtonStrip.Selected = false;
				}
			}
			if (uiButtonStrip.Visible)
			{
				RectangleF r = uiButtonStrip.Location;
				if (r.Contains(location))
				{
					if (uiButtonStrip.OnClick(location))
						return true;
				}
			}
			if (!uiButtonStrip.Visible)
			{
				RectangleF r = uiButtonStrip.Location;
				if (r.Contains(location))
				{
					// A click on the hidden strip's area shows it for 35 seconds.
					uiButtonStrip.VisibleUntil = DateTime.Now.AddSeconds(35);
					return true;
				}
			}
            if (showKeyboardTips && tipsStatic != null)
            {
                RectangleF r2 = tipsStatic.Location;
                if (r2.Contains(location))
                {
                    // The click is converted to percent of the tips element: a click 30 units into
                    // an element 60 wide gives x = 50, which is then tested against the named
                    // sub-rectangles in the same units.
                    double ratioX = 100.0 / r2.Width;
                    double x = ratioX * (location.X - r2.X);
                    double ratioY = 100.0 / r2.Height;
                    double y = ratioY * (location.Y - r2.Y);
                    PointF relativeLocation = new PointF((float)x, (float)y);
                    // A hit on a tips button does not return, so the click also goes on to the
                    // block test below.
                    foreach (String command in new String[] { "SkipBack", "SkipForward", "PageUp", "PageDown" })
                    {
                        if (skinHelper.GetNamedSubElementRect("GuideTips", command).Contains(relativeLocation))
                        {
                            if (command == "SkipBack")
                            {
                                HandleCommand(command);
								break;
							}
                            else if (command == "SkipForward")
                            {
                                HandleCommand(command);
								break;
							}
                            else if (command == "PageDown")
                            {
                                OnKeyDown(new KeyEventArgs(NorveRix.Keys.Next));
								break;
							}
                            else if (command == "PageUp")
                            {
                                OnKeyDown(new KeyEventArgs(NorveRix.Keys.Prior));
								break;
							}

                        }
                    }
                }
            }

            // The click map is searched for a rectangle containing the point; the selected
            // channel's full listing is then searched for the event with the same start and end
            // times to get its listing index.
            foreach (RectangleF r in clickableEvent.Keys)
			{
				if (r.Contains(location.X, location.Y))
				{
					ChannelShowIndex channelShowIndex = clickableEvent[r];
					selectedChannelIndex = channelShowIndex.channelIndex;
					selectedChannelListings = listingCache.GetListings(channels[selectedChannelIndex]);
					int showIndex = 0;
					foreach (EPGEvent event2 in selectedChannelListings)
					{
						if (event2.StartTime == channelShowIndex.startTime && event2.EndTime == channelShowIndex.endTime)
						{
							// The comparison uses the index selected before this click, so
							// clicking a block that is already selected opens its details.
							if (selectedShowIndex == showIndex)
							{
								// You really wanted to pickup this on the second click.
								ShowEventDetails();
							}
							selectedShowIndex = showIndex;
							break;
						}
						showIndex++;
					}
					return true;
				}
			}
			return false;
		}


        /// <summary>
        /// Selects the block under the pointer the same way as OnClick, then opens its details at
        /// once.
        /// </summary>
        public bool OnDblClick(PointF location)
        {
            foreach (RectangleF r in clickableEvent.Keys)
            {
                if (r.Contains(location.X, location.Y))
                {
                    ChannelShowIndex channelShowIndex = clickableEvent[r];
                    selectedChannelIndex = channelShowIndex.channelIndex;
                    selectedChannelListings = listingCache.GetListings(channels[selectedChannelIndex]);
                    int showIndex = 0;
                    foreach (EPGEvent event2 in selectedChannelListings)
                    {
                        if (event2.StartTime == channelShowIndex.startTime && event2.EndTime == channelShowIndex.endTime)
                        {
                            selectedShowIndex = showIndex;
                            break;
                        }
                        showIndex++;
                    }

                    ShowEventDetails();

                    return true;
                }
            }
            return false;
        }

	    /// <summary>
	    /// True when the event overlaps the window: it starts inside it, ends inside it, or spans
	    /// all of it. With a 14:00 to 17:00 window, an event from 13:30 to 14:30 passes by its end
	    /// and one from 12:00 to 18:00 by spanning.
	    /// </summary>
	    private bool EventIsVisible(EPGEvent programme)
        {
            DateTime visibleEndTime = visibleStartTime.AddMinutes(visibleMinutes);

			if ((programme.StartTime >= visibleStartTime.ToUniversalTime() &&  programme.StartTime < visibleEndTime.ToUniversalTime()) ||
				(programme.EndTime > visibleStartTime.ToUniversalTime() && programme.EndTime < visibleEndTime.ToUniversalTime()) ||
				(programme.StartTime <= visibleStartTime.ToUniversalTime()  && programme.EndTime >= visibleEndTime.ToUniversalTime()))
			{
				return true;
			}
			return false;
	    }

	    /// <summary>
	    /// Runs a named command coming from keys, the button strip, the tips area or popups;
	    /// returns false before the skin is built and for unknown commands.
	    /// </summary>
	    public bool HandleCommand(string command)
		{
			if (uiButtonStrip == null)
				return false;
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
				// Group opens the group list by running SelectGroup.
				case "Group":
				{
					HandleCommand("SelectGroup");
					break;
				}
				case "PageUp":
				{
					OnKeyDown(new KeyEventArgs(NorveRix.Keys.Prior));
					break;
				}
				case "PageDown":
				{
					OnKeyDown(new KeyEventArgs(NorveRix.Keys.Next));
					break;
				}
				case "Keyword":
				{
					if (channels.Count>0) {
						KeywordRecordingPopup popup = new KeywordRecordingPopup();
						popup.SetPluginCallback(this);
						PluginHelperFactory.GetPluginHelper().ActivatePopup(popup);
					}
					else
                	    PluginHelperFactory.GetPluginHelper().ShowMessage("No channels have been set up");
					break;
				}
				case "Play":
				case "PausePlay":
				{
					// With a show selected, live TV starts only when that show is airing now; with
					// none selected it starts on the selected channel. After playback starts, an
					// embedding host's callback is sent Close.
					if (selectedShowIndex != SELECT_UNDEFINED)
					{
						DateTime visibleEndTime = visibleStartTime.AddMinutes(visibleMinutes);
						EPGEvent epgEvent = selectedChannelListings[selectedShowIndex];
						if (epgEvent.StartTime <= DateTime.Now.ToUniversalTime() && epgEvent.EndTime >= DateTime.Now.ToUniversalTime())
						{
							PluginHelperFactory.GetPluginHelper().PlayLiveTV(channels[selectedChannelIndex]);
							if (callback != null)
								callback.PluginCallback(this, "Close", null);
						}
					}
					else if (channels.Count > 0)
					{
						PluginHelperFactory.GetPluginHelper().PlayLiveTV(channels[selectedChannelIndex]);
						if (callback != null)
							callback.PluginCallback(this, "Close", null);
					}
					break;
				}
				case "Record":
				{
					// Record toggles: for an event that has a recording entry, the entry is
					// reloaded and cancelled, with a 1.5-second wait when it was in progress;
					// otherwise a new recording is scheduled.
					if (selectedShowIndex == SELECT_UNDEFINED)
						break;
                    EPGEvent epgEvent = selectedChannelListings[selectedShowIndex];
                    if (pendingRecordings.ContainsKey(epgEvent.OID))
                    {
                        pendingRecordings[epgEvent.OID] = ScheduledRecording.LoadByOID(pendingRecordings[epgEvent.OID].OID);
                        if (pendingRecordings[epgEvent.OID].Status == RecordingStatus.InProgress)
                        {

                            ScheduleHelperFactory.GetScheduleHelper().CancelRecording(pendingRecordings[epgEvent.OID]);
                            System.Threading.Thread.Sleep(1500);
                        }
                        else
                        {
                            //Remove it
                            ScheduleHelperFactory.GetScheduleHelper().CancelRecording(pendingRecordings[epgEvent.OID]);
                        }
                        // Notify handles RELOAD_RECORDINGS by reloading the recordings and
                        // repainting.
                        EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "RELOAD_RECORDINGS");
                    }
                    else 
                    {
						// New
						ScheduledRecording recording = null;
						recording = ScheduleHelperFactory.GetScheduleHelper().ScheduleRecording(epgEvent, RecordingQuality.High);
						// A null result is treated as a conflict: the resolve popup opens, and its
						// Reschedule answer runs Record again through PluginCallback.
						if (recording == null)
						{
							ResolveConflictPopup popup = new ResolveConflictPopup(epgEvent.Title, epgEvent.ChannelOID, epgEvent.StartTime, epgEvent.EndTime);
							popup.SetPluginCallback(this);
							PluginHelperFactory.GetPluginHelper().ActivatePopup(popup);
							return true;
						}
						else
	                        EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "RELOAD_RECORDINGS");
						if (callback == null)
                        	PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
					}
					break;
				}
				// SkipBack and SkipForward move the window by a day, and Rewind and FastForward by
				// one window width; all of them clear the selection so UpdateGuide picks a show in
				// the new window.
				case "SkipBack":
				{
					selectedShowIndex = SELECT_UNDEFINED;
					visibleStartTime = visibleStartTime.AddDays(-1);
					targetTimeEvent = null;
					break;
				}
				case "SkipForward":
				{
					selectedShowIndex = SELECT_UNDEFINED;
					visibleStartTime = visibleStartTime.AddDays(1);
					targetTimeEvent = null;
					break;
				}
				case "SkipRW":
				case "Rewind":
				{
					selectedShowIndex = SELECT_UNDEFINED;
					visibleStartTime = visibleStartTime.AddMinutes(0 - visibleMinutes);
					targetTimeEvent = null;
					break;
				}
				case "SkipFF":
				case "FastForward":
				{
					selectedShowIndex = SELECT_UNDEFINED;
					visibleStartTime = visibleStartTime.AddMinutes(visibleMinutes);
					targetTimeEvent = null;
					break;
				}
				case "SelectGroup":
				{
    				// The group list is refreshed before the popup, which is shown only when there
    				// is more than one group; the choice comes back through PluginCallback as
    				// SelectListItem.
    				groups = new List<string>();
	    			groups.AddRange(Channel.GetChannelGroups());
					if (groups.Count > 1)
					{
						NorveRix.Base.SimpleListPopup popup = new NorveRix.Base.SimpleListPopup(groups);
						popup.SetPluginCallback(this);
						PluginHelperFactory.GetPluginHelper().ActivatePopup(popup);
					}
					break;
				}
				case "ToggleGroup":
				{
					targetTimeEvent = null;
					// ToggleGroup steps to the next group, wrapping to the first, and stores the
					// current channel as defaultChannel so it stays selected if the new group
					// contains it.
					if (groups.Count > 1)
					{
						defaultChannel = channels[selectedChannelIndex];
						// Toggle through the channel groups
						groupIndex++;
						if (groupIndex >= groups.Count)
						{
							groupIndex = 0;
						}
						PluginHelperFactory.GetPluginHelper().ShowMessage(groups[groupIndex]);
                        Remembered.SetValue("LastChannelGroup", groups[groupIndex]);
						// The new group gets an empty listing cache and its own channel list,
						// which is filtered for radio and data channels as in Initialise.
						listingCache = new ListingCache();
						channels = Channel.LoadForGroup(groups[groupIndex]);

						if (SettingsHelper.GetInstance().GetSetting("/Settings/General/HideRadioInTVGuide", false) == true)
						{
                            List<Channel> newchannels = new List<Channel>();
                            foreach (Channel channel in channels)
                            {
                                if (channel.Mappings.Count > 0)
                                {
                                    switch (channel.Mappings[0].serviceType)
                                    {
                                        case 2: /* Radio Channel */
                                            break;
                                        case 10: /* Data Channel */
                                            break;
                                        default:
                                            newchannels.Add(channel);
                                            break;
                                    }
                                }
                            }
                           channels = newchannels; 
                        }
						selectedChannelIndex = 0;
						visibleChannelIndex = 0;
						selectedRowIndex = 0;
						if (channels.Count>0)
							selectedChannelListings = listingCache.GetListings(channels[selectedChannelIndex]);
                        selectedShowIndex = SELECT_UNDEFINED;
                        // The row count is read again from the skin's visibleChannels attribute
                        // and capped at the new channel count.
                        visibleRows = 7;
						// This is needed to skin panels that have been cut off at the bottom
						XmlNode node = skinHelper.GetElementNode("Guide");
						if (node != null)
						{
							if (node.Attributes.GetNamedItem("visibleChannels") != null)
								visibleRows = int.Parse(node.Attributes.GetNamedItem("visibleChannels").InnerText);
						}
						if (channels.Count < visibleRows)
							visibleRows = channels.Count;

						if (defaultChannel != null)
						{
							int index = 0;
							foreach (Channel channel in channels)
							{
								if (channel.OID == defaultChannel.OID)
								{
									selectedChannelIndex = index;
									selectedShowIndex = SELECT_UNDEFINED;
									if (!visibleChannelIndexes.Contains(selectedChannelIndex))
										visibleChannelIndex = selectedChannelIndex;
									break;
								}
								index++;
							}
						}
					}
					break;
				}
				default:
				{
					handled = false;
					break;
				}
			}
		    return handled;
        }

	    /// <summary>
	    /// Opens the details popup for the selected show, passing its recording reloaded by OID
	    /// when one exists so the popup sees its latest state; does nothing when no show is
	    /// selected.
	    /// </summary>
	    private void ShowEventDetails()
	    {
	        if (selectedShowIndex == SELECT_UNDEFINED || selectedChannelListings == null)
	            return;
	        EPGEvent epgEvent = selectedChannelListings[selectedShowIndex];
            // Recordings are reloaded first so the lookup below sees the current schedules.
            LoadScheduledRecordings();
            ScheduledRecording recording = null;
            if (epgEvent.OID != -1 && pendingRecordings.ContainsKey(epgEvent.OID))
                recording = pendingRecordings[epgEvent.OID];
            if (recording != null)
            {
                recording = ScheduledRecording.LoadByOID(recording.OID);
            }

            ShowDetailsPopup popup = new ShowDetailsPopup(epgEvent, recording);
	        popup.SetPluginCallback(this);
            PluginHelperFactory.GetPluginHelper().ActivatePopup(popup);
	    }

	    /// <summary>
	    /// Handles a key: logs it when verbose logging is on, tries the mapped TVGuide command,
	    /// routes keys to a visible button strip, and otherwise moves the selection, scrolls or
	    /// builds a typed channel number; returns whether the key was used.
	    /// </summary>
	    public bool OnKeyDown(KeyEventArgs e)
        {
            lastUserActivity = DateTime.Now;

			if (Logger.VerboseEnabled())
			{
				String keyData = "";
				if (e.Control)
                    keyData += "{CTRL}";
				if (e.Alt)
					keyData += "{ALT}";
				if (e.Shift)
					keyData += "{SHIFT}";
				keyData += e.KeyData.ToString();
				// Only the part of the key name before the first comma is logged.
				if (keyData.Contains(","))
					keyData = keyData.Substring(0, keyData.IndexOf(","));
				if (keyData.IndexOf(",") != -1)
					keyData = keyData.Substring(0, keyData.IndexOf(","));
				Logger.Verbose("TVGuide OnKeyDown(2): " + keyData);
			}

			bool handled = false;

            // A key mapped to a TVGuide command runs that command and returns when HandleCommand
            // reports it handled; unmapped or unhandled keys fall through.
            String command = CommandHelper.GetInstance().GetCommand("TVGuide", e);
            if (command != null)
            {
                // These get caught further down while the panel is visible
                if (e.KeyCode != Keys.Prior && e.KeyCode != Keys.Next)
                {
                    handled = HandleCommand(command);
                    if (handled)
                        return true;
                }
            }
			// While the strip shows, Escape or Down hide it by moving its deadline into the past,
			// and any other key goes to the strip.
			if (uiButtonStrip.VisibleUntil > DateTime.Now)
			{
				if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Down)
				{
					uiButtonStrip.VisibleUntil = DateTime.Now.AddMilliseconds(-50);
					uiButtonStrip.Selected = false;
					return true;
				}
				else
					return uiButtonStrip.OnKeyDown(e);
			}

			// If there are no channels, we cant really change that
			if (channels.Count == 0 && e.KeyCode != NorveRix.Keys.Escape)
				return true;


			bool numKey = false;
			handled = true;
			Keys keyCode = e.KeyCode;
            switch (keyCode)
            {
				// F1 closes the guide when it is embedded and is left unhandled otherwise.
				case Keys.F1:
				{
					if (callback == null)
						handled = false;
					else
						callback.PluginCallback(this, "Close", null);
					break;
				}
				// Escape closes an embedded guide; a standalone guide is left through
				// ActivateScreen.
				case Keys.Escape:
				{
					if (callback!=null)
						callback.PluginCallback(this, "Close", null);
					else
						PluginHelperFactory.GetPluginHelper().ActivateScreen(null);
					break;
				}
                case Keys.Home:
                {
                    uiButtonStrip.VisibleUntil = DateTime.Now.AddSeconds(35);
                    break;
                }
                // Return after typed digits jumps to the first channel whose number matches and
                // repaints; with no digits or no match, it opens the selected show's details.
                case Keys.Return:
				{
					bool showDetails = true;

					if (keyedValue != 0)
					{						
						int channelNumber = 0;
						foreach (Channel channel in channels)
						{
							if (channel.Number == keyedValue)
							{
								selectedChannelIndex = channelNumber;
								selectedChannelListings = null;
								selectedShowIndex = SELECT_UNDEFINED;
								if (!visibleChannelIndexes.Contains(selectedChannelIndex))
									visibleChannelIndex = selectedChannelIndex;
								showDetails = false;
								selectedChannelListings = listingCache.GetListings(channels[selectedChannelIndex]);
								UpdateGuide();
								break;
							}
							channelNumber++;
						}
					}
					if (showDetails)
						ShowEventDetails();

					break;
				}
                // Page keys repeat Up or Down once per visible row, each as a full OnKeyDown call,
                // so a page moves the selection by visibleRows channels.
                case Keys.Prior:
                {
						for (int i=0; i<visibleRows; i++)
							OnKeyDown(new KeyEventArgs(Keys.Up));
                    break;
                }
                case Keys.Next:
                {
						for (int i=0; i<visibleRows; i++)
							OnKeyDown(new KeyEventArgs(Keys.Down));
                    break;
                }
				// Left selects the previous show when it overlaps the window; otherwise the window
				// moves back 30 minutes, but only while the new start stays later than 24 hours
				// before now.
				case Keys.Left:
                {
					targetTimeEvent = null;
                    if (selectedShowIndex > 0)
                    {
                        EPGEvent programme = selectedChannelListings[selectedShowIndex - 1];
                        if (EventIsVisible(programme))
                        {
                            selectedShowIndex--;
                        }
						else 
						{
                            if (visibleStartTime.AddMinutes(-30) > DateTime.Now.AddDays(-1))
                                visibleStartTime = visibleStartTime.AddMinutes(-30);
                        }
                    }
                    break;
                }
                // Ctrl+Right jumps a day ahead; plain Right selects the next show if it overlaps
                // the window, or else scrolls 30 minutes, and past the last show it clears the
                // selection and scrolls.
                case Keys.Right:
                {	
					targetTimeEvent = null;
					if (e.Control)
					{
						selectedShowIndex = SELECT_UNDEFINED;
						visibleStartTime = visibleStartTime.AddDays(1);
					}
					else
					{
 					   // With no selection the index is -1, so -1 + 1 picks the first show of the
 					   // listing.
 					   if (selectedShowIndex < selectedChannelListings.Count - 1)
					   {
							EPGEvent programme = selectedChannelListings[selectedShowIndex + 1];
							if (EventIsVisible(programme))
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
					}
                    break;
                }
                case Keys.Down:
                {
					// The target time keeps vertical moves in one column: it is the anchor event's
					// start once an anchor is set, or now when the current show is airing and the
					// window has begun; with no selection it is the window start.
					DateTime targetTime = visibleStartTime;
					if (selectedShowIndex != SELECT_UNDEFINED)
					{
						DateTime visibleEndTime = visibleStartTime.AddMinutes(visibleMinutes);
						EPGEvent currentShow = selectedChannelListings[selectedShowIndex];
						if (targetTimeEvent == null)
							targetTimeEvent = currentShow;
						if (currentShow.StartTime >= visibleStartTime.ToUniversalTime() && currentShow.StartTime < visibleEndTime.ToUniversalTime())
						{
							targetTime = currentShow.StartTime;
						}
						if(targetTimeEvent!=null)
						{
							targetTime = targetTimeEvent.StartTime;
						}
						if (DateTime.Now>=visibleStartTime && currentShow.StartTime <= DateTime.Now.ToUniversalTime() && currentShow.EndTime >= DateTime.Now.ToUniversalTime())
						{
							targetTime = DateTime.Now.ToUniversalTime(); // Visible currently or in the near past
						}
					}
					
					// The selection wraps from the last channel to 0; the row index stops at the
					// bottom row, and from there the top channel advances instead, scrolling the
					// guide by one row.
					selectedChannelIndex++;
					if (selectedChannelIndex >= channels.Count)
					{
						selectedChannelIndex = 0;
					}
					selectedRowIndex++;
					if (selectedRowIndex >= visibleRows)
					{
						selectedRowIndex = visibleRows - 1;
						visibleChannelIndex++;
						if (visibleChannelIndex >= channels.Count)
						{
							visibleChannelIndex = 0;
						}
					}
                    selectedChannelListings = listingCache.GetListings(channels[selectedChannelIndex]);
					// On the new channel, the show that covers the target time and overlaps the
					// window is selected; if there is none, the selection is cleared and
					// UpdateGuide picks a show.
					selectedShowIndex = SelectByTargetTime(targetTime);																			

					break;
                }
                case Keys.Up:
                {
					// Mirror of Down with the same target time rules, moving up with a wrap to the
					// last channel and scrolling when the top row is passed.
					DateTime targetTime = visibleStartTime;
					if (selectedShowIndex != SELECT_UNDEFINED)
					{
						DateTime visibleEndTime = visibleStartTime.AddMinutes(visibleMinutes);
						EPGEvent currentShow = selectedChannelListings[selectedShowIndex];
						if (targetTimeEvent == null)
							targetTimeEvent = currentShow;
						if (currentShow.StartTime >= visibleStartTime.ToUniversalTime() && currentShow.StartTime < visibleEndTime.ToUniversalTime())
						{
							targetTime = currentShow.StartTime;
						}
						if(targetTimeEvent!=null)
						{
							targetTime = targetTimeEvent.StartTime;
						}
                        if(DateTime.Now >= visibleStartTime && currentShow.StartTime <= DateTime.Now.ToUniversalTime() && currentShow.EndTime >= DateTime.Now.ToUniversalTime())
						{
							targetTime = DateTime.Now.ToUniversalTime(); // Visible currently or in the near past
						}
					}
					
					selectedChannelIndex--;
					if (selectedChannelIndex < 0)
					{
						selectedChannelIndex = channels.Count - 1;
					}
					selectedRowIndex--;
					if (selectedRowIndex < 0)
					{
						selectedRowIndex = 0;
						visibleChannelIndex--;
						if (visibleChannelIndex < 0)
						{
							visibleChannelIndex = channels.Count - 1;
						}
					}

                    selectedChannelListings = listingCache.GetListings(channels[selectedChannelIndex]);
					selectedShowIndex = SelectByTargetTime(targetTime);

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
					numKey = true;
					// Digit keys append to keyedValue: 1, 2, 3 give 123, and a fifth digit that
					// pushes it past 9999 restarts it, so 1, 2, 3, 4, 5 end as 5. Subtracting 48
					// turns the top-row key value into its digit.
					int keypressed = (int)e.KeyValue - 48;
					keyedValue *= 10;
					keyedValue += keypressed;
					if (keyedValue > 9999)
						keyedValue = (int)e.KeyValue - 48;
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
					numKey = true;
					// Keypad keys use an offset of 96 instead, with the same restart past 9999.
					int keypressed = (int)e.KeyValue - 96;
					keyedValue *= 10;
					keyedValue += keypressed;
					if (keyedValue > 9999)
						keyedValue = (int) e.KeyValue - 96;
					break;
                }
                default:
                {
                    handled = false;
                    break;
                }
            }

			// Any other key clears the typed number, including Return after it has used the
			// number.
			if (!numKey)
			{
				keyedValue = 0;
			}

            return handled;
		}

		/// <summary>
		/// A positive wheel delta moves the selection up one channel and a negative one moves it
		/// down; zero does nothing.
		/// </summary>
		public void OnMouseWheel(MouseEventArgs e)
		{
			if (e.Delta > 0)
				OnKeyDown(new KeyEventArgs(Keys.Up));
			else if (e.Delta < 0)
				OnKeyDown(new KeyEventArgs(Keys.Down));
		}

		/// <summary>
		/// Hovering over the strip shows it for 35 seconds with its first button selected, and
		/// moving outside its widened area hides it; returns true when the strip's state changed.
		/// </summary>
		public bool OnMouseMove(PointF location)
		{
			if (uiButtonStrip.VisibleUntil > DateTime.Now)
			{
				// See if we've clicked away
				RectangleF r = uiButtonStrip.Location;
				r.Inflate(5, 3);
				if (!r.Contains(location))
				{
					uiButtonStrip.VisibleUntil = DateTime.MinValue;
					uiButtonStrip.Selected = false;
					return true;
				}
			}
			else
			{
				RectangleF r = uiButtonStrip.Location;
				r.Inflate(5, 3);
				if (r.Contains(location))
				{
					uiButtonStrip.VisibleUntil = DateTime.Now.AddSeconds(35);
					uiButtonStrip.Selected = true;
					uiButtonStrip.SetSelectedButtonIndex(0);
					return true;
				}
			}
			return false;
		}

		public void SetPluginCallback(IPluginCallback callback)
		{
			this.callback = callback;
		}

		/// <summary>
		/// Releases the event listener and the button strip, and, when the statics exist, the
		/// statics and every row element.
		/// </summary>
		public void Dispose()
		{
            EventBus.GetInstance().RemoveListener(SessionHelper.GetSID(), this);
			if (uiButtonStrip != null)
			{
				uiButtonStrip.Dispose();
				uiButtonStrip = null;
			}
            if (dateTimeStatic != null)
            {
                dateTimeStatic.Dispose();
                dateTimeStatic = null;
                timelineStatic.Dispose();
                timelineStatic = null;
                selectedShowStatic.Dispose();
                selectedShowStatic = null;
                currentTimeIndictorAbove.Dispose();
                currentTimeIndictorAbove = null;
                currentTimeIndictorBelow.Dispose();
                currentTimeIndictorBelow = null;
                foreach (UiElement element in channelRowElement)
                {
                    element.Dispose(); // Get rid of the old images
                }
                channelRowElement.Clear();
                foreach (UiElement element in guideRowElement)
                {
                    element.Dispose(); // Get rid of the old images
                }
                guideRowElement.Clear();
            }
		}

		/// <summary>
		/// Returns the index in selectedChannelListings of the first show that starts at or before
		/// targetTime, ends after it and overlaps the window; returns -1 when no show does.
		/// </summary>
		private int SelectByTargetTime(DateTime targetTime)
		{
			int targetIndex = SELECT_UNDEFINED;

			int index = 0;
			foreach (EPGEvent programme in selectedChannelListings)
			{
				if (targetTime >= programme.StartTime && targetTime < programme.EndTime && EventIsVisible(programme))
				{
					targetIndex = index;
					break;
				}
				index++;
			}
			return targetIndex;
		}

        /// <summary>
        /// Rebuilds pendingRecordings keyed by event OID, skipping entries with EventOID 0; it
        /// keeps pending and in-progress recordings plus cancelled ones whose start is less than a
        /// day ago or later.
        /// </summary>
        private void LoadScheduledRecordings()
        {
            lastPendingRecordingLoad = DateTime.Now;
            pendingRecordings = new Dictionary<int, ScheduledRecording>(); 
			List<ScheduledRecording> recordings = ScheduledRecording.LoadAll();
            foreach (ScheduledRecording recording in recordings)
            {
                if (recording.EventOID != 0)
                {
                    // Valid recording settings
                    if (recording.Status == RecordingStatus.Pending || recording.Status == RecordingStatus.InProgress || (recording.Status == RecordingStatus.Cancelled && recording.StartTime > DateTime.Now.AddDays(-1)))
                    {
                        bool keepIt = false;
                        // A cancelled recording whose cached event details parse to an event that
                        // still ends in the future sets keepIt and is not added; other cancelled
                        // recordings in range are added.
                        if (recording.Status == RecordingStatus.Cancelled && recording.CachedEventDetails != null && recording.CachedEventDetails != "") {
                            EPGEvent lsEvent = EPGEvent.Parse(recording.CachedEventDetails);
                            if (lsEvent.EndTime>DateTime.Now.ToUniversalTime()) {
                                keepIt = true;
                            }
                        }
                        if (!keepIt)
                            pendingRecordings[recording.EventOID] = recording;
                    }
                }
            }
        }

		/// <summary>
		/// Reacts to bus events: UI_RESIZE rebuilds the skin and repaints; RELOAD_SETTINGS and
		/// PLAYBACK_STOPPED reload genres, settings, groups and channels; RELOAD_RECORDINGS reloads
		/// recordings and repaints.
		/// </summary>
		public void Notify(String eventName, object eventArg)
		{
			if (eventName == "UI_RESIZE")
			{
				initialised = false;
				// skinHelper is cleared so InitSkin loads the skin file again for the new size.
				skinHelper = null;
				InitSkin();
                UpdateGuide();
                NeedsRendering();
			}
			if (eventName == "RELOAD_SETTINGS" || eventName == "PLAYBACK_STOPPED")
			{
				Logger.Debug("PLAYBACK_STOPPED@1");
				try
				{
					// Load the genres
				    DatabaseHelper dh = DatabaseHelper.GetInstance();
				    DbConnection conn = dh.GetConnection();
				    string sql = "select * from EPG_GENRE";
				    DbDataReader dr = dh.CreateCommand(conn, sql).ExecuteReader();
				    while (dr.Read())
				    {
				        // Colours are refreshed with the same rule as in Initialise, mapping 0 and
				        // 00000000 to Teal.
				        string colorText = dr.GetString(dr.GetOrdinal("epg_color"));
						if (colorText=="0" || colorText=="00000000")
							genreColorText[dr.GetString(dr.GetOrdinal("name"))] = SKColors.Teal;
						else
							genreColorText[dr.GetString(dr.GetOrdinal("name"))] = SKColorFromARGB(colorText);
                    }
				    dr.Close();
				    dh.FreeConnection(conn);
				}
				catch(Exception exp)
				{
					Logger.Error("Error loading genres: "+exp.Message);
				}
				Logger.Debug("PLAYBACK_STOPPED@2");

                visibleMinutes = SettingsHelper.GetInstance().GetSetting("/Settings/General/VisibleGuideMinutes", 180);
                showNewIndicator = SettingsHelper.GetInstance().GetSetting("/Settings/General/ShowNewInGuide", false);
                Logger.Debug("/Settings/General/ShowNewInGuide is set to " + showNewIndicator);
                // Here showKeyboardTips defaults to true and does not depend on the skin having a
                // tips element; GetRenderList still checks tipsStatic before drawing tips.
                showKeyboardTips = SettingsHelper.GetInstance().GetSetting("/Settings/General/ShowKeyboardTipsInGuide", true);
				groups = new List<string>();
				groups.AddRange(Channel.GetChannelGroups());
				Logger.Debug("PLAYBACK_STOPPED@3");

				if (groups.Contains(Remembered.GetValue("LastChannelGroup", "All Channels")))
				{
					Logger.Debug("PLAYBACK_STOPPED@3.1");
					groupIndex = groups.IndexOf(Remembered.GetValue("LastChannelGroup", "All Channels"));
					// SetGroup resets the selection, so the previous channel and scroll position
					// are restored afterwards, when the group still has that many channels.
					int preChannelIndex = this.selectedChannelIndex;
					int visibleChannelIndex = this.visibleChannelIndex;
					Logger.Debug("PLAYBACK_STOPPED@3.1.1");
					SetGroup(groups[groupIndex]);
					Logger.Debug("PLAYBACK_STOPPED@3.1.2 (" + this.selectedChannelIndex + ")");
					// The old indexes are restored only when both still fit the new channel list;
					// for example, channel index 12 is kept only if there are at least 13
					// channels.
					if (preChannelIndex < channels.Count && visibleChannelIndex < channels.Count)
					{
						this.selectedChannelIndex = preChannelIndex;
						this.visibleChannelIndex = visibleChannelIndex;
					}
					if (channels.Count>0)
					    selectedChannelListings = listingCache.GetListings(channels[selectedChannelIndex]);
					selectedShowIndex = SELECT_UNDEFINED;
				}
				else
				{
					Logger.Debug("PLAYBACK_STOPPED@3.2");
                    // When the remembered group no longer exists, all channels are loaded.
                    channels = Channel.LoadAll();
					if (SettingsHelper.GetInstance().GetSetting("/Settings/General/HideRadioInTVGuide", false) == true)
					{
						Logger.Debug("PLAYBACK_STOPPED@3.2.1");
                        List<Channel> newchannels = new List<Channel>();
						foreach (Channel channel in channels)
						{
							if (channel.Mappings.Count > 0)
							{
								switch (channel.Mappings[0].serviceType)
								{
									case 2: /* Radio Channel */
										break;
									case 10: /* Data Channel */
										break;
									default:
										newchannels.Add(channel);
										break;
								}
							}
						}
						Logger.Debug("PLAYBACK_STOPPED@3.2.2");
						channels = newchannels; 
                        visibleRows = 7;
						// This is needed to skin panels that have been cut off at the bottom
						XmlNode node = skinHelper.GetElementNode("Guide");
						if (node != null)
						{
							if (node.Attributes.GetNamedItem("visibleChannels") != null)
								visibleRows = int.Parse(node.Attributes.GetNamedItem("visibleChannels").InnerText);
						}
						if (channels.Count < visibleRows)
							visibleRows = channels.Count;
					}
				}


                // The header layout is rebuilt only when the ChannelHeaderStyle setting differs
                // from the style in use.
                if (channelHeaderStyle != SettingsHelper.GetInstance().GetSetting("/Settings/General/ChannelHeaderStyle", channelHeaderStyle))
                {
                    channelHeaderStyle = SettingsHelper.GetInstance().GetSetting("/Settings/General/ChannelHeaderStyle", channelHeaderStyle);
                    UpdateChannelHeaderStyle();
                }
                // A new listing cache makes the next repaint read the listings afresh.
                listingCache = new ListingCache();
                UpdateGuide();
                Logger.Debug("PLAYBACK_STOPPED@exit");
			}
            if (eventName == "RELOAD_RECORDINGS")
            {
                this.LoadScheduledRecordings();
                UpdateGuide();
                NeedsRendering();
            }
		}

        /// <summary>
        /// Resets the three layout variables for the current header style, then disposes and
        /// recreates the row elements and the date and timeline statics after the new values are
        /// set.
        /// </summary>
        public void UpdateChannelHeaderStyle()
        {            
			skinHelper.SetVariable("@guideWidth", "80.68");
			skinHelper.SetVariable("@guideOffsetX", "17.77");
			skinHelper.SetVariable("@channelWidth", "15.45");
            channelHeaderStyle = SettingsHelper.GetInstance().GetSetting("/Settings/General/ChannelHeaderStyle", "Number - Name");
            if (channelHeaderStyle == "Number - Icon")
            {
				skinHelper.SetVariable("@guideWidth", "84.68");
				skinHelper.SetVariable("@guideOffsetX", "7.77");
				skinHelper.SetVariable("@channelWidth", "5.45");
            }
            else if (channelHeaderStyle == "Icon")
            {
				skinHelper.SetVariable("@guideWidth", "87.68");
				skinHelper.SetVariable("@guideOffsetX", "10.77");
				skinHelper.SetVariable("@channelWidth", "8.45");
            }

            // Clean up the old
            foreach (UiElement element in guideRowElement)
            {
                element.Dispose(); // Get rid of the old images
            }
            foreach (UiElement element in channelRowElement)
            {
                element.Dispose(); // Get rid of the old images
            }
            dateTimeStatic.Dispose();
            timelineStatic.Dispose();

            guideRowElement = new List<UiElement>();
            guideRowHash = new List<string>();
            channelRowElement = new List<UiElement>();
            channelRowHash = new List<string>();
            // Rows are rebuilt for the current visibleRows with the same 0.2 spacing as in
            // InitSkin.
            for (int i = 0; i < visibleRows; i++)
            {
                // Do the guide first
                guideRowElement.Add(new UiElement("Guide", skinHelper.GetRelativeElementRectangle("Guide"), skinHelper.RenderElement(null, "Guide", new Hashtable()), skinHelper.GetElementAlpha("Guide")));
                guideRowElement[i].relativeRect = new RectangleF(guideRowElement[i].relativeRect.X, guideRowElement[i].relativeRect.Y + i * (guideRowElement[i].relativeRect.Height + 0.2f), guideRowElement[i].relativeRect.Width, guideRowElement[i].relativeRect.Height);
                guideRowHash.Add("");

                // Do the channel tab
                Hashtable channelArgs = new Hashtable();
                channelArgs["@name"] = "";
                channelArgs["@number"] = "";
                channelArgs["@style"] = "default";
                channelRowElement.Add(new UiElement("Channels", skinHelper.GetRelativeElementRectangle("Channels"), skinHelper.RenderElement(null, "Channels", channelArgs), skinHelper.GetElementAlpha("Channels")));
                channelRowElement[i].relativeRect = new RectangleF(channelRowElement[i].relativeRect.X, channelRowElement[i].relativeRect.Y + i * (channelRowElement[i].relativeRect.Height + 0.2f), channelRowElement[i].relativeRect.Width, channelRowElement[i].relativeRect.Height);
                channelRowHash.Add("");
            }
            dateTimeStatic = new UiStatic("GuideDateTime",new Hashtable(),skinHelper);
            timelineStatic = new UiStatic("GuideTimeLine", new Hashtable(), skinHelper);

        }

        /// <summary>
        /// Switches to a channel group: remembers it, starts a new listing cache, loads and filters
        /// its channels, resets the selection and the row count, and reselects defaultChannel if
        /// the group contains it.
        /// </summary>
        private void SetGroup(String group)
        {
            Remembered.SetValue("LastChannelGroup", group);
            listingCache = new ListingCache();
            channels = Channel.LoadForGroup(group);

            if (SettingsHelper.GetInstance().GetSetting("/Settings/General/HideRadioInTVGuide", false) == true)
            {
                List<Channel> newchannels = new List<Channel>();
                foreach (Channel channel in channels)
                {
                    if (channel.Mappings.Count > 0)
                    {
                        switch (channel.Mappings[0].serviceType)
                        {
                            case 2: /* Radio Channel */
                                break;
                            case 10: /* Data Channel */
                                break;
                            default:
                                newchannels.Add(channel);
                                break;
                        }
                    }
                }
                channels = newchannels;
            }

            // Only the group named All Channels drops the IPTV file channels, using the same test
            // as Initialise.
            if (group == "All Channels")
            {
                // Remove the IPTV "channels"
                List<Channel> chantoremove = new List<Channel>();
                Channel.LoadGroups(channels);
                List<UiList.ListObject> result = new List<UiList.ListObject>();
                foreach (Channel channel in channels) {
					if (channel.Mappings.Count == 1 && channel.Mappings[0].ReadableType()=="IPTV" && channel.Groups.Count==2) {
						if (channel.Mappings[0].Locator.Contains(".mp4") || channel.Mappings[0].Locator.Contains(".mkv"))
							  chantoremove.Add(channel);
					}
                }
				foreach (Channel chan in chantoremove)
                  channels.Remove(chan);
            
            }

            selectedChannelIndex = 0;
            visibleChannelIndex = 0;
            selectedRowIndex = 0;
            if (channels.Count > 0)
                selectedChannelListings = listingCache.GetListings(channels[selectedChannelIndex]);

            selectedShowIndex = SELECT_UNDEFINED;
            visibleRows = 7;
            // This is needed to skin panels that have been cut off at the bottom
            XmlNode node = skinHelper.GetElementNode("Guide");
            if (node != null)
            {
                if (node.Attributes.GetNamedItem("visibleChannels") != null)
                    visibleRows = int.Parse(node.Attributes.GetNamedItem("visibleChannels").InnerText);
            }
            if (channels.Count < visibleRows)
                visibleRows = channels.Count;

            if (defaultChannel != null)
            {
                int index = 0;
                foreach (Channel channel in channels)
                {
                    if (channel.OID == defaultChannel.OID)
                    {
                        selectedChannelIndex = index;
                        selectedShowIndex = SELECT_UNDEFINED;
                        if (!visibleChannelIndexes.Contains(selectedChannelIndex))
                            visibleChannelIndex = selectedChannelIndex;
                        break;
                    }
                    index++;
                }
            }
        }

		/// <summary>
		/// Click-map entry: the row's channel index, the block's index within its drawn window, and
		/// the event's times and object.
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

        #region IPluginCallback Members

        /// <summary>
        /// Receives popup results: Watch from the details popup closes an embedded guide, a picked
        /// list item switches the group and closes the popup, and Reschedule from the conflict
        /// popup retries Record.
        /// </summary>
        public void PluginCallback(object source, string command, object args)
        {
            if (source is ShowDetailsPopup)
            {
                if (command == "Watch")
                {
                    if (callback != null)
                        callback.PluginCallback(this, "Close", null);
                }
            }
            else if (source is NorveRix.Base.SimpleListPopup)
            {
                if (command == "SelectListItem")
                {
                    String group = (String)args;
                    SetGroup(group);
                    PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                }
            }
            else if (source is ResolveConflictPopup)
            {
                if (command == "Reschedule")
                {
                    HandleCommand("Record");
                }

            }
        }

        #endregion

        #region IUiButtonStripCallback Members

        /// <summary>
        /// Button presses run as commands, so the strip's Back, Group and Keyword buttons reach the
        /// matching cases in HandleCommand.
        /// </summary>
        public void ButtonStripCallback(string button)
        {
            HandleCommand(button);
        }

        #endregion

        /// <summary>
        /// Applies the same overlap test as EventIsVisible to a recording's start and end.
        /// </summary>
        private bool RecordingIsVisible(ScheduledRecording recording)
        {
            DateTime visibleEndTime = visibleStartTime.AddMinutes(visibleMinutes);
            if ((recording.StartTime >= visibleStartTime.ToUniversalTime() && recording.StartTime < visibleEndTime.ToUniversalTime()) ||
                (recording.EndTime > visibleStartTime.ToUniversalTime() && recording.EndTime < visibleEndTime.ToUniversalTime()) ||
                (recording.StartTime <= visibleStartTime.ToUniversalTime() && recording.EndTime >= visibleEndTime.ToUniversalTime()))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Draws the recording highlights for the timeline: each recording that overlaps the window
        /// becomes a dark red bar at its minutes, scaled by the first guide row's pixels per
        /// minute. The bitmap is created at the first requested size, then reused and cleared on
        /// each call.
        /// </summary>
        public SKBitmap GetImage(Hashtable parameters, String name, int width, int height)
        {
            if (timelineHighlighting == null)
            {
                timelineHighlighting = new SKBitmap(width, height, false);
            }

            using (SKCanvas canvas = new SKCanvas(timelineHighlighting))
            {
                canvas.Clear();

                // Draw the recording timeline highlights

                DateTime now = DateTime.Now.ToUniversalTime();
                DateTime visibleEndTime = visibleStartTime.AddMinutes(visibleMinutes);
                float wantedMinutes = guideRowElement[0].image.Width / (float)visibleMinutes;
                foreach (ScheduledRecording recording in pendingRecordings.Values)
                {
                    // Check in the visible range
                    if (RecordingIsVisible(recording))
                    {
                        // Bar edges are clipped to the window the same way as guide blocks, with 3
                        // pixels taken off the width.
                        int startMinutes = 0;
                        if (recording.StartTime >= visibleStartTime.ToUniversalTime())
                        {
                            startMinutes = ((int)(new TimeSpan(recording.StartTime.Ticks - visibleStartTime.ToUniversalTime().Ticks)).TotalMinutes);
                        }
                        int endMinutes = visibleMinutes;
                        if (recording.EndTime < visibleEndTime.ToUniversalTime())
                        {
                            endMinutes = ((int)(new TimeSpan(recording.EndTime.Ticks - visibleStartTime.ToUniversalTime().Ticks)).TotalMinutes);
                        }
                        int minutes = endMinutes - startMinutes;
                        SKRect dest = SkinHelper.FromRect(startMinutes * wantedMinutes, 0f, minutes * wantedMinutes - 3f, (float)height);

                        using (SKPaint brush = new SKPaint())
                        {
                            brush.Color = new SKColor(90, 0, 0);
                            canvas.DrawRect(dest, brush);
                        }
                    }
                }

            }
            return timelineHighlighting;
        }

        /// <summary>
        /// Maps touch swipes to keys: swiping up moves the selection down a channel and swiping
        /// down moves it up; left sends Ctrl+Right, a day ahead, and left2 plain Right; right and
        /// right2 send Ctrl+Left and Left, which the Left case treats alike. Unknown swipes are
        /// ignored, and the method returns true in every case.
        /// </summary>
        public bool Swipe(String swipe)
        {
            switch (swipe)
            {
                case "up":
                case "up2":
                    OnKeyDown(new KeyEventArgs(NorveRix.Keys.Down));
                    break;
                case "down":
                case "down2":
                    OnKeyDown(new KeyEventArgs(NorveRix.Keys.Up));
                    break;
                case "left":
                    OnKeyDown(new KeyEventArgs(NorveRix.Keys.Control | NorveRix.Keys.Right));
                    break;
                case "left2":
                    OnKeyDown(new KeyEventArgs(NorveRix.Keys.Right));
                    break;
                case "right":
                    OnKeyDown(new KeyEventArgs(NorveRix.Keys.Control | NorveRix.Keys.Left));
                    break;
                case "right2":
                    OnKeyDown(new KeyEventArgs(NorveRix.Keys.Left));
                    break;
            }
            return true;
        }
	}
}
