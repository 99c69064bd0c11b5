/*
 * Drives a recordings screen that lists pending, ready, recent, recurring and conflicting
 * recordings, and lets the user sort, filter, flag, archive, delete and play them. Ready
 * recordings are folded into folders. Activate runs Initialise once; Initialise builds the widgets
 * through InitSkin and then fills the list through LoadList. View cycling, sort changes, filter
 * choices and reload events all end by calling LoadList again. LoadList leaves shared state that
 * other members read back: groupListObjects holds each folder's member items under an upper-cased
 * key, recommendedGroups steers CreateItemFromRecording, and channelLookup caches channels until a
 * settings reload clears it. Popups answer through PluginCallback, which tells results apart by
 * popup type and by lastButton. While nothing is playing, NeedsRendering checks every five seconds
 * whether the recording list has changed and raises RELOAD_RECORDINGS through Notify when it has.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Linq;
using System.Text.RegularExpressions;
using SkiaSharp;

using NorveRix;
using NorveRix.Base;
using NorveRix.Controls;
using NorveRix.Utility;

using TalneNia;

using LandaRia.Utility;
using LandaRia.Libraries;


namespace LandaRia.TV
{
    /// <summary>
    /// Screen plugin whose behaviour is set by the ListModes value passed to the constructor. That
    /// value decides the starting view, which strip buttons exist, whether Left/Right cycle views,
    /// and whether ready recordings can be shown as an artwork grid. The parameterless constructor
    /// leaves listModes at its first member, RECORDINGS_CLASSIC.
    /// </summary>
    public class Recordings2 : IScreenPlugin, UiList.IUiListCallback, IPluginCallback, IEventNotification, UiButtonStrip.IUiButtonStripCallback, SkinHelper.IGetImageCallback, SkinHelper.IUpdateOnRenderElement, LibraryDetailsScreenMultipleFiles.ILibraryDetailsCallback, LibraryDetailsScreenSingleFile.ILibraryDetailsCallback
    {
        /// <summary>
        /// Selects the flavour of the screen. RECORDINGS_CLASSIC cycles through five views with
        /// Left/Right, and RECORDINGS_SCHEDULER cycles only Pending, Recurring and Conflicts.
        /// RECORDINGS_READY and RECORDINGS_RECENT stay on one view each and pass Left/Right to the
        /// list.
        /// </summary>
        public enum ListModes
        {
            RECORDINGS_CLASSIC,
            RECORDINGS_READY,
            RECORDINGS_SCHEDULER,
            RECORDINGS_RECENT
        }

        /// <summary>
        /// Sort order kept per view. SORT_DEFAULT means not yet resolved: LoadList replaces it with
        /// the remembered choice the first time that view loads. The enum names, not the numbers,
        /// are what gets saved through ToString and matched on reload.
        /// </summary>
        protected enum SortOrder
        {
            SORT_DEFAULT = 0,
            SORT_A_TO_Z = 1,
            SORT_Z_TO_A = 2,
            SORT_DATE = 3,
            SORT_DATE_DESC = 4,
            SORT_PRIORITY = 5,
            SORT_PRIORITY_DESC = 6,
            SORT_LAST_WATCHED = 7
        }

        /// <summary>
        /// The set of recordings LoadList shows. READY_RECORDINGS and ALTERNATE_READY_RECORDINGS
        /// both list Ready, Failed and Recording items folded into folders. The alternate one is
        /// set only for RECORDINGS_READY mode and is the only view where Play picks the next
        /// unwatched member of a folder.
        /// </summary>
        protected enum RecordingView
        {
            READY_RECORDINGS,
            NEW_RECORDING,
            PENDING_RECORDINGS,
            RECURRING_RECORDINGS,
            CONFLICT_RECORDINGS,
            ALTERNATE_READY_RECORDINGS,
        }

        /// <summary>
        /// Removes a leading A or The, in any case and with the whitespace after it, before
        /// smartCompare orders group names. Initialise replaces this pattern with the
        /// /Settings/General/SortExpression setting, so the pattern written here applies only
        /// before initialisation.
        /// </summary>
        private Regex smartCompareExpression = new Regex(@"^(?:A|The)\s*", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// The view currently loaded; LoadList, the key and click handlers, and PluginCallback all
        /// branch on it.
        /// </summary>
        protected RecordingView recordingView;
        /// <summary>
        /// Name of the chosen filter directory, or null for all recordings. When set, LoadList
        /// keeps only ready items whose filename starts with filterDirectories[filter].
        /// </summary>
        protected string filter;
        protected string reabableViewName = "";

        /// <summary>
        /// Maps each filter name to its directory prefix. It is rebuilt from the
        /// ExtraRecordingDirectories setting every time the Filter button is pressed.
        /// </summary>
        protected Dictionary<String, String> filterDirectories = new Dictionary<string, string>();
        /// <summary>
        /// Current sort order of each view. Initialise seeds every view with SORT_DEFAULT, so
        /// indexing this dictionary with any RecordingView never throws after initialisation.
        /// </summary>
        protected Dictionary<RecordingView, SortOrder> recordingViewSortOrder = new Dictionary<RecordingView, SortOrder>();

        /// <summary>
        /// True while ready views show folders rather than the members of one folder. ActivateItem
        /// clears it when drilling in, and SetGroupedView and the view changers set it back.
        /// </summary>
        protected bool showingGroupings = true;
        private ListModes listModes;

        /// <summary>
        /// Set by Activate after the first Initialise. A UI_RESIZE clears it so the next Activate
        /// initialises again.
        /// </summary>
        protected bool initialised = false;
        protected SkinHelper skinHelper;
        protected UiStatic uiSelectedListStatic;
        /// <summary>
        /// The list shown on screen. Opening a folder swaps its objects for a groupListObjects
        /// entry rather than switching to another list.
        /// </summary>
        protected UiList uiVisibleList;
        protected UiList uiOtherList;
        protected UiButtonStrip uiButtonStrip;
        /// <summary>
        /// A strip with a View button added, built only in RECORDINGS_READY mode. uiButtonStrip
        /// points at it in that mode and at uiButtonStripOriginal otherwise.
        /// </summary>
        protected UiButtonStrip uiButtonStripGrouped;
        protected UiButtonStrip uiButtonStripOriginal;
        /// <summary>
        /// Selection index of the folder last opened, used to reselect it after Escape, Back or a
        /// reload.
        /// </summary>
        protected int lastGroupIndex = 0;

        /// <summary>
        /// Channel caches filled by LoadList on first use; the by-name map is the fallback when a
        /// recording's channel OID is not known. Null means both are rebuilt on the next load.
        /// </summary>
        protected Dictionary<int, Channel> channelLookup;
        protected Dictionary<string, Channel> channelLookupByName;

        /// <summary>
        /// Time of the last load, click or key press. LoadList discards previouslyWatched when more
        /// than a minute has passed since then.
        /// </summary>
        protected DateTime lastActivity = DateTime.MinValue;

        protected bool useSeasonEpisode = false;
        /// <summary>
        /// Set by ReturningFromMetadata so that the next Activate in a grouped ready view only
        /// refreshes the selected folder's flags instead of doing its usual work.
        /// </summary>
        protected bool returningFromMetadata;
        /// <summary>
        /// Starts at MaxValue so NeedsRendering never treats the list as stale before the first
        /// LoadList. LoadList sets it to the time of each load.
        /// </summary>
        protected DateTime lastLoadTime = DateTime.MaxValue;

        /// <summary>
        /// Group name of the folder the user opened. Sorting and reloading use it to re-enter that
        /// folder afterwards.
        /// </summary>
        protected string selectedGroup = "";
        /// <summary>
        /// Maps a recording name to a folder key, and is rebuilt by every non-recurring LoadList.
        /// It lets recordings whose event details lack a usable UniqueID join the folder of a
        /// same-named recording that has one.
        /// </summary>
        private Dictionary<string, String> recommendedGroups = new Dictionary<string, string>();

        /// <summary>
        /// Read in Initialise from /Settings/General/WatchedKickInSeconds, default 60.
        /// </summary>
        protected int watchedKickInSeconds = 60;

        /// <summary>
        /// Maps each upper-cased group name to its member items. LoadList rebuilds it for ready
        /// views; ActivateItem, Activate, Play, archiving, rendering and reload logic all look
        /// folders up in it by upper-cased name.
        /// </summary>
        protected SortedDictionary<string, List<UiList.ListObject>> groupListObjects = new SortedDictionary<string, List<UiList.ListObject>>();

        protected string[] menuButtons;
        protected string[] menuButtonsWithArchive;
        /// <summary>
        /// Set after a recurring rule is changed from the details popup. The next NeedsRendering
        /// clears it and asks the recording service to update all recurring recordings.
        /// </summary>
        protected bool updateScheduler = false;
        protected Dictionary<string, bool> previouslyWatched = new Dictionary<string, bool>();
        /// <summary>
        /// Name of the last strip button, or the Sort command, that opened a list popup.
        /// PluginCallback uses it to tell an archive target from a sort option or a filter choice.
        /// </summary>
        protected String lastButton = "";

        /// <summary>
        /// Whether grouped RECORDINGS_READY lists use the vertical icon (artwork) layout. It is
        /// stored as lowercase true or false under UsingArtworkView.
        /// </summary>
        protected bool usingArtworkView = true;

        /// <summary>
        /// Limits NeedsRendering's stale-list check to once every five seconds.
        /// </summary>
        private DateTime lastCheckForUpdate = DateTime.Now;
        /// <summary>
        /// Selection index recorded when a folder is opened; it stays -1 until the first one is
        /// opened. It is used to land near a folder that a reload has removed.
        /// </summary>
        private int lastSelectedGroupIndex = -1;

        public Recordings2()
        {
        }

        public Recordings2(ListModes listModes)
        {
            this.listModes = listModes;
        }

        /// <summary>
        /// One-time setup called from Activate. The widgets are built first because every later
        /// step writes to uiSelectedListStatic or uiVisibleList. It then picks the starting view
        /// for the mode, reads the watched and sort-pattern settings, and loads the list.
        /// </summary>
        protected virtual void Initialise()
        {
            InitSkin();

            // Registers this screen for session events, which arrive through Notify.
            EventBus.GetInstance().AddListener(SessionHelper.GetSID(), this);

            // Every view starts unresolved so that LoadList reads the remembered sort order the
            // first time each view is shown.
            recordingViewSortOrder[RecordingView.READY_RECORDINGS] = SortOrder.SORT_DEFAULT;
            recordingViewSortOrder[RecordingView.NEW_RECORDING] = SortOrder.SORT_DEFAULT;
            recordingViewSortOrder[RecordingView.PENDING_RECORDINGS] = SortOrder.SORT_DEFAULT;
            recordingViewSortOrder[RecordingView.RECURRING_RECORDINGS] = SortOrder.SORT_DEFAULT;
            recordingViewSortOrder[RecordingView.CONFLICT_RECORDINGS] = SortOrder.SORT_DEFAULT;
            recordingViewSortOrder[RecordingView.ALTERNATE_READY_RECORDINGS] = SortOrder.SORT_DEFAULT;

            String viewName = "Ready Recordings";

            // Classic mode reopens the view last shown, as saved by LoadList under
            // RecordingDefaultView. A stored value with no case here, such as ReadyAlternate,
            // leaves recordingView at its default READY_RECORDINGS and the header at Ready
            // Recordings.
            if (this.listModes == ListModes.RECORDINGS_CLASSIC)
            {
                String viewNameToRemember = Remembered.GetValue("RecordingDefaultView", @"Ready");
                switch (viewNameToRemember) {
                    case "Ready":
                        this.recordingView = RecordingView.READY_RECORDINGS;
                        viewName = "Ready Recordings";
                        break;
                    case "Whats New":
                    // Both spellings lead to the same view; LoadList saves the form with the
                    // apostrophe.
                    case "What's New":
                        this.recordingView = RecordingView.NEW_RECORDING;
                        viewName = "What's New";
                        break;
                    case "Pending":
                        this.recordingView = RecordingView.PENDING_RECORDINGS;
                        viewName = "Pending Recordings";
                        break;
                    case "Recurring":
                        this.recordingView = RecordingView.RECURRING_RECORDINGS;
                        viewName = "Recurring Recordings";
                        break;
                    case "Conflicts":
                        this.recordingView = RecordingView.CONFLICT_RECORDINGS;
                        viewName = "Conflicts";
                        break;
                }

                // Args is read, changed and assigned back so the static takes up the new header
                // text.
                Hashtable parameters = uiSelectedListStatic.Args;
                parameters["@selectedList"] = viewName;
                uiSelectedListStatic.Args = parameters;
            }
            else if (this.listModes == ListModes.RECORDINGS_READY)
            {
                this.recordingView = RecordingView.ALTERNATE_READY_RECORDINGS;
                viewName = "Ready Recordings";
                // The artwork choice is stored as lowercase text, so only the exact string true
                // turns on the icon layout.
                usingArtworkView = Remembered.GetValue("UsingArtworkView", @"true")=="true";
                if (usingArtworkView) uiVisibleList.SetViewMode(UiList.ViewMode.VERTICAL_ICON);
            }
            else if (this.listModes == ListModes.RECORDINGS_SCHEDULER)
            {
                this.recordingView = RecordingView.PENDING_RECORDINGS;
                viewName = "Pending Recordings";

                Hashtable parameters = uiSelectedListStatic.Args;
                parameters["@selectedList"] = viewName;
                uiSelectedListStatic.Args = parameters;
            }
            else if (this.listModes == ListModes.RECORDINGS_RECENT)
            {
                this.recordingView = RecordingView.NEW_RECORDING;
                viewName = "What's New";

                Hashtable parameters = uiSelectedListStatic.Args;
                parameters["@selectedList"] = viewName;
                uiSelectedListStatic.Args = parameters;
            }

            watchedKickInSeconds = SettingsHelper.GetInstance().GetSetting("/Settings/General/WatchedKickInSeconds", 60);
            string expression = SettingsHelper.GetInstance().GetSetting("/Settings/General/SortExpression", "");
            // Replaces the initial article-stripping pattern that smartCompare uses with the
            // configured one.
            smartCompareExpression = new Regex(expression, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

            // Every mode loads its starting view into the visible list.
            switch (this.listModes) {
                default:
                    LoadList(uiVisibleList, this.recordingView);
                    break;
            }

        }

        /// <summary>
        /// Creates the skin helper, the button strips, both lists and the header static; a
        /// UI_RESIZE runs it again. The strip buttons depend on the mode. For example,
        /// RECORDINGS_SCHEDULER gets Back, Sort, Man-Rec, Keyword, while RECORDINGS_RECENT gets
        /// Back, Sort, Forget, Archive.
        /// </summary>
        private void InitSkin()
        {
            this.skinHelper = new SkinHelper(@"Recordings\recordings2.xml");
            List<string> buttons = new List<string>();
            buttons.Add("Back");
            buttons.Add("Sort");
            if (listModes == ListModes.RECORDINGS_READY || listModes == ListModes.RECORDINGS_CLASSIC)
            {
                // Filter is offered only when extra recording directories are configured;
                // ButtonStripCallback builds the choices from the same setting.
                if (SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ExtraRecordingDirectories", "none")!="none")
                {
                    buttons.Add("Filter");
                }
            }
            if (listModes == ListModes.RECORDINGS_CLASSIC || listModes == ListModes.RECORDINGS_SCHEDULER)
            {
                buttons.Add("Man-Rec");
                buttons.Add("Keyword");
            }
            if (listModes == ListModes.RECORDINGS_CLASSIC || listModes == ListModes.RECORDINGS_READY || listModes == ListModes.RECORDINGS_RECENT)
            {
                buttons.Add("Forget");
                buttons.Add("Archive");
            }
            menuButtons = buttons.ToArray();

            uiButtonStripOriginal = new UiButtonStrip(@"ButtonList", menuButtons, this, new Hashtable(), skinHelper);
            uiButtonStripOriginal.Visible = false;

            uiButtonStrip = uiButtonStripOriginal;

            // RECORDINGS_READY uses a second strip with View inserted after Sort, becoming the
            // active strip. With extra directories set it reads Back, Sort, View, Filter, Forget,
            // Archive.
            if (listModes == ListModes.RECORDINGS_READY)
            {
                List<string> tmpButtons = new List<string>();
                tmpButtons.AddRange(menuButtons);
                tmpButtons.Insert(2, "View");
                uiButtonStripGrouped = new UiButtonStrip(@"ButtonList", tmpButtons.ToArray(), this, new Hashtable(), skinHelper);
                uiButtonStripGrouped.Visible = false;
                uiButtonStrip = uiButtonStripGrouped;
            }


            uiVisibleList = new UiList(this, @"View", @"Item", new Hashtable(), skinHelper, UiList.ViewMode.LIST);
            uiOtherList = new UiList(this, @"View", @"Item", new Hashtable(), skinHelper, UiList.ViewMode.LIST);

            Hashtable listTextHash = new Hashtable();
            // The header starts with the list object itself under @selectedList; Initialise and
            // the view changers later replace it with view-name text.
            listTextHash["@selectedList"] = uiVisibleList;
            listTextHash["@showListIndicators"] = true;
            // Ready and recent modes have no Left/Right view cycling, so the arrow indicators are
            // hidden.
            if (listModes==ListModes.RECORDINGS_READY || listModes==ListModes.RECORDINGS_RECENT)
            {
                listTextHash["@showListIndicators"] = false;
            }

            uiSelectedListStatic = new UiStatic(@"SelectedList", listTextHash, skinHelper);
        }

        /// <summary>
        /// Builds the list item for one scheduled recording. It copies display text, channel icon,
        /// colour flags and the recording itself into properties that the skin and other members
        /// read back. It relies on channelLookup, channelLookupByName, recommendedGroups and
        /// useSeasonEpisode having been prepared by LoadList first.
        /// </summary>
        private UiList.ListObject CreateItemFromRecording(ScheduledRecording recording)
        {
            string title = recording.Name;

            EPGEvent eventDetails = null;
            // Event details are parsed only when cached text exists; without them the item has no
            // subtitle or description and no id-based folder key.
            if (recording.CachedEventDetails != null && recording.CachedEventDetails != "")
            {
                eventDetails = EPGEvent.Parse(recording.CachedEventDetails);
            }
            // Ready and any other status not listed leave the status text empty.
            String status = "";
            switch (recording.Status)
            {
                case RecordingStatus.Failed:
                    status = "Failed";
                    break;
                case RecordingStatus.Recording:
                    status = "Recording";
                    break;
                case RecordingStatus.Pending:
                    status = "Pending";
                    break;
                case RecordingStatus.Conflict:
                    status = "Conflict";
                    break;
                case RecordingStatus.Recurring:
                    status = "Recurring";
                    break;
            }

            // The folder key starts as the plain name, taken before any year is added to the
            // title. A 14-character UniqueID beginning EP, MV or SH extends it with a dash and the
            // id's first 10 characters, so same-named recordings with different id prefixes fall
            // into separate folders.
            String groupingName = title;
            if (eventDetails != null && !String.IsNullOrEmpty(eventDetails.UniqueID) && eventDetails.UniqueID.Length == 14)
            {
                if (eventDetails.UniqueID.StartsWith("EP") || eventDetails.UniqueID.StartsWith("MV") || eventDetails.UniqueID.StartsWith("SH"))
                {
                    groupingName = groupingName + "-" + eventDetails.UniqueID.Substring(0, 10);
                    // For MV ids whose original air date, in local time, is 1 January, the year is
                    // appended to the shown title in the form " (1999)".
                    if (eventDetails.UniqueID.StartsWith("MV"))
                    {
                        DateTime dt = eventDetails.OriginalAirDate.ToLocalTime();
                        if (dt.Month == 1 && dt.Day == 1)
                        {
                            title += String.Format(" ({0})", dt.Year);
                        }
                    }
                }
            }

            // The recommendedGroups keys are plain recording names, so only a key still equal to
            // the name can match here. This sends recordings without a usable id into the folder
            // that LoadList picked for their name.
            if (recommendedGroups.ContainsKey(groupingName))
            {
                groupingName = recommendedGroups[groupingName];
            }

            string failureReason = @"";
            failureReason = recording.FailureReason;
            string showingPeriod = DateHelper.GetPeriodDescription(recording.StartTime, recording.EndTime);
            string channel = recording.ChannelName;
            SKBitmap channelIcon = null;
            // The icon is looked up by channel OID, then by channel name, and finally a generic
            // icon is made for the name.
            if (channelLookup.ContainsKey(recording.ChannelOID))
            {
                channelIcon = ChannelIconCache.GetIcon(channelLookup[recording.ChannelOID]);
            }
            if (channelIcon == null && channelLookupByName.ContainsKey(recording.ChannelName))
            {
                channelIcon = ChannelIconCache.GetIcon(channelLookupByName[recording.ChannelName]);
            }
            if (channelIcon == null)
            {
                channelIcon = ChannelIconCache.GetOtherChannelIcon(recording.ChannelName);
            }

            string subtitle = @"";
            if (eventDetails != null)
            {
                subtitle = eventDetails.Subtitle;
            }

            // For ready, What's New and pending views the popup name joins title and subtitle as
            // "Title: Subtitle".
            string popupName = title;
            if (recordingView == RecordingView.READY_RECORDINGS ||
                recordingView == RecordingView.ALTERNATE_READY_RECORDINGS ||
                recordingView == RecordingView.NEW_RECORDING ||
                recordingView == RecordingView.PENDING_RECORDINGS)
            {
                if (subtitle != null && subtitle != "")
                {
                    popupName = popupName + ": " + subtitle;
                }

                // include season and episode?
                if (eventDetails != null && useSeasonEpisode)
                {
                    // A season/episode tag is added only for a nonzero season below 40 or a
                    // nonzero episode below 1000. Season 2 episode 5 gives "S02E05". The tag is
                    // left out when the subtitle already equals it.
                    if ((eventDetails.Season != 0 && eventDetails.Season < 40) ||
                         (eventDetails.Episode != 0 && eventDetails.Episode < 1000))
                    {
                        string seasonEpisode = "S" + eventDetails.Season.ToString("D2") + "E" + eventDetails.Episode.ToString("D2");
                        if (subtitle != seasonEpisode)
                        {
                            popupName = popupName + " (" + seasonEpisode + ")";
                        }
                    }
                }
            }

            // The on-screen subtitle gets the tag whenever either number is nonzero, without the
            // range check used for the popup name, for example "(S02E05) Subtitle".
            string screenSubtitle = subtitle;
            if (eventDetails != null)
            {
                if (eventDetails.Season != 0 || eventDetails.Episode != 0)
                {
                    screenSubtitle = "(S" + eventDetails.Season.ToString("D2") + "E" + eventDetails.Episode.ToString("D2") + ") " + subtitle;
                }
            }

            String description = "";
            if (eventDetails != null)
            {
                description = eventDetails.Description;
                // The description gains "Released: year" for MV ids dated 1 January, otherwise a
                // translated originally-aired date. A MinValue air date adds nothing.
                if (eventDetails.OriginalAirDate != DateTime.MinValue && eventDetails.UniqueID != null)
                {
                    DateTime dt = eventDetails.OriginalAirDate;
                    if (eventDetails.UniqueID.StartsWith("MV") && dt.Month == 1 && dt.Day == 1)
                    {
                        description = description + "\n\nReleased: " + dt.Year.ToString ();
                    }
                    else
                    {
                        description = description + "\n\n" + LanguageServices.GetInstance().GetTranslation("Originally aired") + ": " + eventDetails.OriginalAirDate.ToShortDateString();
                    }
                }
            }

            UiList.ListObject result = new UiList.ListItem();
            result.properties[@"@scheduledRecording"] = recording;
            result.properties["@title"] = title;
            result.properties["@subtitle"] = subtitle;
            result.properties["@episodeSubtitle"] = screenSubtitle;
            result.properties["@description"] = description;
            result.properties["@group"] = groupingName;
            result.properties["@name"] = popupName;
            result.properties["@date"] = recording.StartTime.ToLocalTime().ToShortDateString();
            result.properties["@channel"] = channel;
            result.properties["@channelIcon"] = channelIcon;
            // The screen itself is stored as the image source and render callback, so the skin
            // calls GetImage and UpdateOnRenderElement for this item.
            result.properties["@previewImage"] = this;
            result.properties["@status"] = status;
            result.properties["@failureReason"] = failureReason;
            result.properties["@period"] = showingPeriod;
            result.properties["@shortPeriod"] = recording.StartTime.ToLocalTime().ToShortTimeString () + " - " + recording.EndTime.ToLocalTime().ToShortTimeString();
            result.properties["@oid"] = recording.OID;
            result.properties["@isFolder"] = false;
            result.properties["@isItem"] = true;
            // The viewed mark starts false here; UpdateOnRenderElement sets it when the item is
            // drawn.
            result.properties["@alreadyViewed"] = false;
            result.properties["@callbackOnRender"] = this;

            result.properties["@flaggedRed"] = recording.Red;
            result.properties["@flaggedGreen"] = recording.Green;
            result.properties["@flaggedYellow"] = recording.Yellow;
            result.properties["@flaggedBlue"] = recording.Blue;
            // Partial flags only carry meaning on folder items, so single recordings always get
            // false.
            result["@partialRed"] = false;
            result["@partialGreen"] = false;
            result["@partialYellow"] = false;
            result["@partialBlue"] = false;

            result.properties[@"@viewMode"] = reabableViewName;

            return result;
        }


        /// <summary>
        /// Rebuilds the items of uiList for a view. It resolves the view's sort order, loads
        /// recurring or scheduled recordings, orders and filters them, and for ready views folds
        /// them into folder items stored in groupListObjects. It also saves the view as
        /// RecordingDefaultView and caches channels on first use. It ends by selecting the first
        /// item and stamping lastLoadTime, which NeedsRendering compares with the service's change
        /// time.
        /// </summary>
        protected virtual void LoadList(UiList uiList, RecordingView recordingView)
        {
            Logger.Debug("LoadList@0");

            // The watched cache is dropped after a minute without activity, measured against
            // lastActivity before it is refreshed below.
            if (lastActivity.AddMinutes(1) < DateTime.Now)
            {
                this.previouslyWatched = new Dictionary<string, bool>();
            }
            useSeasonEpisode = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/UseSeasonEpisodeNamingIfPossible", true);
            lastActivity = DateTime.Now;

            List<UiList.ListObject> listObjects = new List<UiList.ListObject>();

            // Channels are loaded once and reused until a RELOAD_SETTINGS nulls channelLookup.
            // When two channels share a name, the by-name map keeps the last one.
            if (this.channelLookup == null)
            {
                this.channelLookup = new Dictionary<int, Channel>();
                this.channelLookupByName = new Dictionary<string, Channel>();
                foreach (Channel channel in Channel.LoadAll())
                {
                    this.channelLookup[channel.OID] = channel;
                    this.channelLookupByName[channel.Name] = channel;
                }
            }

            // Saves the view so that the next classic-mode Initialise opens it again.
            if (recordingView == RecordingView.READY_RECORDINGS)
            {
                Remembered.SetValue("RecordingDefaultView", "Ready");
            }
            else if (recordingView == RecordingView.PENDING_RECORDINGS)
            {
                Remembered.SetValue("RecordingDefaultView", "Pending");
            }
            else if (recordingView == RecordingView.CONFLICT_RECORDINGS)
            {
                Remembered.SetValue("RecordingDefaultView", "Conflicts");
            }
            else if (recordingView == RecordingView.NEW_RECORDING)
            {
                Remembered.SetValue("RecordingDefaultView", "What's New");
            }
            else if (recordingView == RecordingView.RECURRING_RECORDINGS)
            {
                Remembered.SetValue("RecordingDefaultView", "Recurring");
            }
            else if (recordingView == RecordingView.ALTERNATE_READY_RECORDINGS)
            {
                Remembered.SetValue("RecordingDefaultView", "ReadyAlternate");
            }

            string key;

            // An unresolved sort is read from Remembered under SORT_ plus the view name. Ready
            // folders use a separate key ending in _GROUPS, e.g. SORT_READY_RECORDINGS_GROUPS. A
            // stored value that matches no case below, including SORT_LAST_WATCHED, leaves the A-Z
            // order assigned just above.
            if (recordingViewSortOrder[recordingView] == SortOrder.SORT_DEFAULT)
            {
                recordingViewSortOrder[recordingView] = SortOrder.SORT_A_TO_Z;
                key = @"SORT_" + recordingView.ToString();
                if (recordingView == RecordingView.READY_RECORDINGS && this.showingGroupings)
                {
                    key = key + "_GROUPS";
                }

                String defaultValue = "SORT_A_TO_Z";
                if (recordingView == RecordingView.NEW_RECORDING)
                {
                    defaultValue = "SORT_DATE_DESC";
                }

                switch (Remembered.GetValue(key, defaultValue))
                {
                    case @"SORT_A_TO_Z":
                        recordingViewSortOrder[recordingView] = SortOrder.SORT_A_TO_Z;
                        break;
                    case @"SORT_Z_TO_A":
                        recordingViewSortOrder[recordingView] = SortOrder.SORT_Z_TO_A;
                        break;
                    case @"SORT_DATE":
                        recordingViewSortOrder[recordingView] = SortOrder.SORT_DATE;
                        break;
                    case @"SORT_DATE_DESC":
                        recordingViewSortOrder[recordingView] = SortOrder.SORT_DATE_DESC;
                        break;
                    case @"SORT_PRIORITY":
                        recordingViewSortOrder[recordingView] = SortOrder.SORT_PRIORITY;
                        break;
                    case @"SORT_PRIORITY_DESC":
                        recordingViewSortOrder[recordingView] = SortOrder.SORT_PRIORITY_DESC;
                        break;
                }

                // What's New always loads newest first, whatever was remembered.
                if (recordingView == RecordingView.NEW_RECORDING) recordingViewSortOrder[recordingView] = SortOrder.SORT_DATE_DESC;
            }

            // In the recurring view, SORT_PRIORITY keeps the order that LoadAll(true) returns and
            // SORT_PRIORITY_DESC reverses it. Date orders leave that order unchanged.
            if (recordingView == RecordingView.RECURRING_RECORDINGS)
            {
                List<RecurringRecording> recurringRecordings = RecurringRecording.LoadAll(true);
                if (recordingViewSortOrder[recordingView] == SortOrder.SORT_PRIORITY_DESC)
                {
                    recurringRecordings.Reverse();
                }
                else if (recordingViewSortOrder[recordingView] == SortOrder.SORT_A_TO_Z ||
                    recordingViewSortOrder[recordingView] == SortOrder.SORT_Z_TO_A)
                {
                    // Name plus OID makes each key unique, so two recurring rules with the same
                    // name both survive the sorted dictionary. Z-A is the A-Z list reversed.
                    SortedDictionary<String, RecurringRecording> tmpSorter = new SortedDictionary<string, RecurringRecording>();
                    foreach (RecurringRecording recurring in recurringRecordings)
                    {
                        tmpSorter[recurring.Name + "-" + recurring.OID.ToString ()] = recurring;
                    }

                    recurringRecordings = new List<RecurringRecording>();
                    foreach (String recurringTitle in tmpSorter.Keys)
                    {
                        RecurringRecording recurring = tmpSorter[recurringTitle];
                        recurringRecordings.Add(recurring);
                    }

                    if (recordingViewSortOrder[recordingView]==SortOrder.SORT_Z_TO_A) recurringRecordings.Reverse();
                }


                foreach (RecurringRecording recurring in recurringRecordings)
                {
                    SKBitmap channelIcon = null;
                    // A zero channel OID gets no icon rather than a lookup.
                    if (recurring.ChannelOID != 0 && channelLookup.ContainsKey(recurring.ChannelOID))
                    {
                        channelIcon = ChannelIconCache.GetIcon(channelLookup[recurring.ChannelOID]);
                    }

                    UiList.ListObject result = new UiList.ListItem();
                    // Recurring items carry @recurringRecording instead of @scheduledRecording.
                    // Play, the colour commands and the Ctrl shortcuts look for the latter and so
                    // pass these items by.
                    result["@titleSubtitle"] = recurring.Name;
                    result["@name"] = recurring.Name;
                    result["@title"] = recurring.Name;
                    result["@status"] = "Recurring";
                    result["@channel"] = recurring.ChannelName;
                    result["@period"] = recurring.PeriodDescription;
                    result["@recurringRecording"] = recurring;

                    result["@failureReason"] = "";
                    result["@subtitle"] = "";
                    result["@description"] = "";
                    result["@channelIcon"] = channelIcon;
                    result["@previewImage"] = this;

                    result["@alreadyViewed"] = false;

                    result[@"@viewMode"] = reabableViewName;

                    result["@oid"] = recurring.OID.ToString();
                    result["@callbackOnRender"] = this;

                    result.properties["@flaggedRed"] = false;
                    result.properties["@flaggedGreen"] = false;
                    result.properties["@flaggedYellow"] = false;
                    result.properties["@flaggedBlue"] = false;
                    result["@partialRed"] = false;
                    result["@partialGreen"] = false;
                    result["@partialYellow"] = false;
                    result["@partialBlue"] = false;


                    result.properties["@isFolder"] = false;
                    result.properties["@isItem"] = true;

                    listObjects.Add(result);
                }
            }
            else
            {
                Logger.Debug("LoadList@1");
                // SORT_DATE keeps the order LoadAll returns and SORT_DATE_DESC reverses it.
                List<ScheduledRecording> recordings = ScheduledRecording.LoadAll();
                Logger.Debug("LoadList@2");
                if (recordingViewSortOrder[recordingView] == SortOrder.SORT_DATE_DESC) recordings.Reverse();

                Logger.Debug("LoadList@3");

                // First pass: for each recording name, the first recording with a 14-character EP,
                // MV or SH id fixes that name's folder key: the name, a dash and the id's first 10
                // characters. Later recordings of a name that already has an entry are not
                // examined.
                recommendedGroups = new Dictionary<string, string>();

                foreach (ScheduledRecording recording in recordings)
                {
                    string title = recording.Name;

                    if (!recommendedGroups.ContainsKey(title))
                    {
                        EPGEvent eventDetails = EPGEvent.Parse(recording.CachedEventDetails);
                        if (eventDetails != null && !String.IsNullOrEmpty(eventDetails.UniqueID) && eventDetails.UniqueID.Length == 14)
                        {
                            if (eventDetails.UniqueID.StartsWith("EP") || eventDetails.UniqueID.StartsWith("MV") || eventDetails.UniqueID.StartsWith("SH"))
                            {

                                String groupedName = eventDetails.UniqueID.Substring(0, 10);
                                String groupingName = recording.Name + "-" + groupedName;
                                recommendedGroups[recording.Name] = groupingName;
                            }
                        }
                    }
                }

                // The A-Z key joins name, start ticks and OID with dashes. Same-named recordings
                // therefore order by start time, and the OID keeps keys distinct so none
                // overwrites another in the SortedList. Z-A reverses the result.
                if (recordingViewSortOrder[recordingView] == SortOrder.SORT_A_TO_Z || recordingViewSortOrder[recordingView] == SortOrder.SORT_Z_TO_A)
                {
                    SortedList<String, ScheduledRecording> tmpSorter = new SortedList<string, ScheduledRecording>();
                    foreach (ScheduledRecording recording in recordings)
                    {
                        String arrangeString = recording.Name + "-" + recording.StartTime.Ticks.ToString() + "-" + recording.OID.ToString();
                        tmpSorter[arrangeString] = recording;
                    }

                    recordings = new List<ScheduledRecording>();
                    foreach (String title in tmpSorter.Keys)
                    {
                        ScheduledRecording recording = tmpSorter[title];
                        recordings.Add(recording);
                    }

                    if (recordingViewSortOrder[recordingView] == SortOrder.SORT_Z_TO_A) recordings.Reverse();
                }

                // Part-watched order walks the stored playback positions oldest first. It keeps
                // each recording that has been started, is not near its end, and was watched
                // within the last 90 days. The list is reversed afterwards so the most recently
                // watched comes first.
                if (recordingViewSortOrder[recordingView]==SortOrder.SORT_LAST_WATCHED)
                {
                    // we need to set the recordings list to a list sorted by last watched. And discard things that are fully watched.
                    SortedDictionary<DateTime, String> watched = PlaybackPositionHelper.GetRecentPartWatchedPlaybackPositions();
                    List<ScheduledRecording> sortByLastWatchedRecordings = new List<ScheduledRecording>();

                    DateTime cutOff = DateTime.Now.AddDays(-90);
                    foreach (DateTime dt in watched.Keys)
                    {
                        DateTime originalDateTime = DateTime.MinValue;
                        ScheduledRecording found = null;
                        String filenameChunk = watched[dt];
                        // Only the first recording whose filename contains the stored chunk is
                        // considered; if it is rejected, the search for that entry ends.
                        foreach (ScheduledRecording recording in recordings) {
                            if (recording.Filename.Contains (filenameChunk))
                            {
                                int duration = 0;
                                int playedUpTo = PlaybackPositionHelper.GetPlaybackPosition(recording.Filename, out duration);
                                // Thirty seconds of play or less counts as not started.
                                if (playedUpTo <= 30)
                                {
                                    break;
                                }

                                // A position at or beyond 90 seconds before the duration counts as
                                // finished; a duration of 3600 gives a threshold of 3510.
                                int deleteIfPositionOver = duration - 90;
                                if (EPGEvent.Parse(recording.CachedEventDetails) != null)
                                {
                                    if (recording.EndTime > recording.EndTime)
                                    {
                                        // adjust
                                        deleteIfPositionOver = (int)(recording.EndTime - recording.StartTime).TotalSeconds - 120;
                                    }
                                }

                                if (playedUpTo >= deleteIfPositionOver)
                                {
                                    break;
                                }

                                // this is the one
                                originalDateTime = dt;
                                found = recording;
                                break;
                            }
                        }

                        if (found != null && originalDateTime > cutOff)
                        {
                            sortByLastWatchedRecordings.Add(found);
                        }

                    }
             
                    sortByLastWatchedRecordings.Reverse();
                    recordings = sortByLastWatchedRecordings;
                }


                // Second pass decides what each view shows. Pending shows Pending and Recording
                // items. The ready views show Ready, Failed and Recording, narrowed by the
                // filter's directory prefix. What's New shows the same statuses started within the
                // last WhatsNewDays days (default 7), and Conflicts shows Conflict items.
                foreach (ScheduledRecording recording in recordings)
                {
                    bool show = false;

                    if (recordingView == RecordingView.PENDING_RECORDINGS)
                    {
                        if (recording.Status == RecordingStatus.Pending || recording.Status == RecordingStatus.Recording)
                        {
                            show = true;
                        }
                    }

                    if (recordingView == RecordingView.READY_RECORDINGS || recordingView == RecordingView.ALTERNATE_READY_RECORDINGS)
                    {
                        if (recording.Status == RecordingStatus.Ready || recording.Status == RecordingStatus.Failed || recording.Status == RecordingStatus.Recording)
                        {
                            show = true;
                            if (filter != null)
                            {
                                // filterDirectories must hold the filter name. It is filled by the
                                // Filter button before a selection from that popup can set filter.
                                if (!recording.Filename.StartsWith(filterDirectories[filter]))
                                {
                                    show = false;
                                }
                            }
                        }
                    }
                    if (recordingView == RecordingView.NEW_RECORDING)
                    {
                        if ((recording.Status == RecordingStatus.Ready || recording.Status == RecordingStatus.Recording || recording.Status == RecordingStatus.Failed) &&
                           (recording.StartTime > DateTime.Now.AddDays(0 - SettingsHelper.GetInstance().GetSetting("/Settings/Recording/WhatsNewDays", 7))))
                        {
                            show = true;
                        }
                    }
                    // Under part-watched order the list was already narrowed above, so every
                    // remaining recording is shown whatever the view.
                    if (recordingViewSortOrder[recordingView] == SortOrder.SORT_LAST_WATCHED)
                    {
                        show = true;
                    }
                    if (recordingView == RecordingView.CONFLICT_RECORDINGS && recording.Status == RecordingStatus.Conflict)
                    {
                        show = true;
                    }

                    if (show) listObjects.Add(CreateItemFromRecording(recording));
                }
            }

            // Ready views fold items into folders. Group names are upper-cased, so names that
            // differ only in case share a folder. groupNames keeps first-seen order unless an A-Z
            // or Z-A sort reorders it with smartCompare.
            if (recordingView == RecordingView.READY_RECORDINGS ||
                recordingView == RecordingView.ALTERNATE_READY_RECORDINGS)
            {
                List<String> groupNames = new List<string>();
                groupListObjects = new SortedDictionary<string, List<UiList.ListObject>>();
                foreach (UiList.ListItem tmp in listObjects)
                {
                    String groupName = ((String)tmp.properties["@group"]).ToUpper();

                    if (!groupNames.Contains(groupName))
                    {
                        groupNames.Add(groupName);
                    }

                    if (!groupListObjects.ContainsKey(groupName))
                    {
                        groupListObjects[groupName] = new List<UiList.ListObject>();
                    }

                    groupListObjects[groupName].Add(tmp);
                }

                if (recordingViewSortOrder[recordingView] == SortOrder.SORT_A_TO_Z ||
                    recordingViewSortOrder[recordingView] == SortOrder.SORT_Z_TO_A)
                {
                    groupNames.Sort(smartCompare);
                }

                // The visible list becomes one folder item per group; member items are kept only
                // in groupListObjects.
                listObjects = new List<UiList.ListObject>();

                foreach (String groupName in groupNames)
                {
                    String keyName = groupName.ToUpper();

                    UiList.ListItem tmp = new UiList.ListItem();
                    tmp["@titleSubtitle"] = (String)groupListObjects[keyName][0]["@titleSubtitle"];
                    tmp["@name"] = (String)groupListObjects[keyName][0]["@title"];
                    tmp["@name"] = (String)groupListObjects[keyName][0]["@title"];
                    // Count label such as "3 recordings", switched to the singular text when there
                    // is exactly one.
                    tmp["@channel"] = groupListObjects[keyName].Count.ToString() + " " + skinHelper.GetTranslation ("recordings");
                    if (groupListObjects[keyName].Count == 1)
                    {
                        tmp["@channel"] = "1 " + (skinHelper.GetTranslation("recording"));
                    }
                    tmp["@status"] = "";
                    tmp["@callbackOnRender"] = this;
                    tmp.properties["@flaggedRed"] = false;
                    tmp.properties["@flaggedGreen"] = false;
                    tmp.properties["@flaggedYellow"] = false;
                    tmp.properties["@flaggedBlue"] = false;
                    tmp["@partialRed"] = false;
                    tmp["@partialGreen"] = false;
                    tmp["@partialYellow"] = false;
                    tmp["@partialBlue"] = false;


                    // A colour shows solid on the folder only if every member has it; if some but
                    // not all do, the folder shows it as partial. With 2 of 3 members red,
                    // partialRed is true and flaggedRed false.
                    bool flaggedRedAll = true;
                    bool flaggedGreenAll = true;
                    bool flaggedYellowAll = true;
                    bool flaggedBlueAll = true;

                    // mostRecentDirectory ends as the last member whose filename has ':' or '\' at
                    // index 1, and is used when the chosen recording has no filename.
                    // mostRecentReady starts at the first member. It moves to a Ready member that
                    // starts later, or to one that has a filename when the current choice has
                    // none.
                    string mostRecentDirectory = null;
                    ScheduledRecording mostRecentReady = (ScheduledRecording)groupListObjects[keyName][0]["@scheduledRecording"];
                    foreach (UiList.ListObject groupListObject in groupListObjects[groupName])
                    {
                        ScheduledRecording tmpRecording = (ScheduledRecording)((UiList.ListItem)groupListObject)["@scheduledRecording"];
                        if (tmpRecording.Filename.Length > 2)
                        {
                            if (tmpRecording.Filename[1] == ':' || tmpRecording.Filename[1] == '\\')
                            {
                                mostRecentDirectory = tmpRecording.Filename;
                            }
                        }

                        if (tmpRecording.Status == RecordingStatus.Ready)
                        {
                            if (tmpRecording.StartTime > mostRecentReady.StartTime || (tmpRecording.Filename != "" && mostRecentReady.Filename == ""))
                            {
                                mostRecentReady = tmpRecording;
                            }
                        }

                        if (tmpRecording.Red)
                        {
                            tmp.properties["@flaggedRed"] = true;
                        }
                        else
                        {
                            flaggedRedAll = false;
                        }
                        if (tmpRecording.Blue)
                        {
                            tmp.properties["@flaggedBlue"] = true;
                        }
                        else
                        {
                            flaggedBlueAll = false;
                        }
                        if (tmpRecording.Yellow)
                        {
                            tmp.properties["@flaggedYellow"] = true;
                        }
                        else
                        {
                            flaggedYellowAll = false;
                        }
                        if (tmpRecording.Green)
                        {
                            tmp.properties["@flaggedGreen"] = true;
                        }
                        else
                        {
                            flaggedGreenAll = false;
                        }
                    }

                    if ((bool)tmp["@flaggedRed"] && !flaggedRedAll)
                    {
                        tmp["@flaggedRed"] = false;
                        tmp["@partialRed"] = true;
                    }
                    if ((bool)tmp["@flaggedBlue"] && !flaggedBlueAll)
                    {
                        tmp["@flaggedBlue"] = false;
                        tmp["@partialBlue"] = true;
                    }
                    if ((bool)tmp["@flaggedYellow"] && !flaggedYellowAll)
                    {
                        tmp["@flaggedYellow"] = false;
                        tmp["@partialYellow"] = true;
                    }
                    if ((bool)tmp["@flaggedGreen"] && !flaggedGreenAll)
                    {
                        tmp["@flaggedGreen"] = false;
                        tmp["@partialGreen"] = true;
                    }

                    // The folder's @directory, which GetImage uses for artwork, is the folder of
                    // the newest ready recording. A failure in Path.GetDirectoryName is logged and
                    // leaves it unset.
                    if (mostRecentReady != null && mostRecentReady.Status == RecordingStatus.Ready)
                    {
                        string tmpFilename = mostRecentReady.Filename;
                        try
                        {
                            if (tmpFilename == null || tmpFilename == "")
                            {
                                if (mostRecentDirectory != null) tmpFilename = mostRecentDirectory;
                            }
                            tmp["@directory"] = Path.GetDirectoryName(tmpFilename);
                        } catch (Exception e) {
                            Logger.Error(e.Message + ": " + mostRecentReady.Filename);
                        }
                    }

                    // The latest-recording date uses mostRecentReady even when no member is Ready,
                    // in which case it is the first member.
                    tmp["@period"] = skinHelper.GetTranslation("Latest Recording:") + " " + mostRecentReady.StartTime.ToLocalTime().ToShortDateString();
                    tmp["@failureReason"] = "";
                    tmp["@subtitle"] = "";
                    // Description comes from the last member, while title, icon and group name
                    // come from the first.
                    tmp["@description"] = groupListObjects[keyName][groupListObjects[keyName].Count - 1]["@description"]; ;
                    tmp["@title"] = (String)groupListObjects[keyName][0]["@group"];
                    tmp["@previewImage"] = this;
                    tmp["@channelIcon"] = groupListObjects[keyName][0]["@channelIcon"];
                    // Folders carry OID 0 and @recordingGroup, which ActivateItem, Play, archiving
                    // and reloads use to find their members.
                    tmp["@oid"] = 0;
                    tmp["@recordingGroup"] = (String)groupListObjects[keyName][0]["@group"];
                    tmp["@alreadyViewed"] = false;
                    tmp.properties[@"@viewMode"] = reabableViewName;
                    tmp.properties["@isFolder"] = true;
                    tmp.properties["@isItem"] = false;

                    listObjects.Add(tmp);
                }

                // Groups were sorted ascending, so Z-A reverses the finished folder list.
                if (recordingViewSortOrder[recordingView] == SortOrder.SORT_Z_TO_A) listObjects.Reverse();
            }

            Logger.Debug("LoadList@setobjects");
            // Replaces the items and moves the selection to the top; callers that want to keep
            // their place set it again after this call.
            uiList.SetListObjects(listObjects, 0);
            uiList.SetSelectionIndex(0);
            // In ready mode a list that is not grouped needs the header visible.
            if (listModes == ListModes.RECORDINGS_READY && !showingGroupings)
            {
                this.uiSelectedListStatic.Visible = true;
            }
            lastLoadTime = DateTime.Now;
            Logger.Debug("LoadList@exit");
        }

        /// <summary>
        /// Compares two group names after removing whatever smartCompareExpression matches, using
        /// culture-aware String.CompareTo. With the field's initial pattern, "THE HOUSE" is
        /// compared as "HOUSE".
        /// </summary>
        private int smartCompare(String x, String y)
        {
            x = smartCompareExpression.Replace(x, "");
            y = smartCompareExpression.Replace(y, "");
            return x.CompareTo(y);
        }

        /// <summary>
        /// Moves back one view and reloads. Scheduler mode steps Pending, Conflicts, Recurring and
        /// back to Pending. Classic mode steps Ready, Conflicts, Recurring, Pending, What's New and
        /// back to Ready. Ready and recent modes keep their view but still reload it.
        /// </summary>
        private void PreviousView()
        {
            if (this.listModes != ListModes.RECORDINGS_READY && this.listModes != ListModes.RECORDINGS_RECENT)
            {
                if (this.listModes == ListModes.RECORDINGS_SCHEDULER)
                {
                    if (this.recordingView == RecordingView.RECURRING_RECORDINGS)
                    {
                        this.recordingView = RecordingView.PENDING_RECORDINGS;
                        Hashtable parameters = new Hashtable();
                        parameters["@selectedList"] = "Pending Recordings";
                        uiSelectedListStatic.Args = parameters;
                        reabableViewName = (String)parameters["@selectedList"];
                    }
                    else if (this.recordingView == RecordingView.CONFLICT_RECORDINGS)
                    {
                        this.recordingView = RecordingView.RECURRING_RECORDINGS;
                        Hashtable parameters = new Hashtable();
                        parameters["@selectedList"] = "Recurring Recordings";
                        uiSelectedListStatic.Args = parameters;
                        reabableViewName = (String)parameters["@selectedList"];
                    }
                    else if (this.recordingView == RecordingView.PENDING_RECORDINGS)
                    {
                        this.recordingView = RecordingView.CONFLICT_RECORDINGS;
                        Hashtable parameters = new Hashtable();
                        parameters["@selectedList"] = "Conflicts";
                        uiSelectedListStatic.Args = parameters;
                        reabableViewName = (String)parameters["@selectedList"];
                    }
                }
                else
                {
                    if (this.recordingView == RecordingView.READY_RECORDINGS)
                    {
                        this.recordingView = RecordingView.CONFLICT_RECORDINGS;
                        Hashtable parameters = new Hashtable();
                        parameters["@selectedList"] = "Conflicts";
                        uiSelectedListStatic.Args = parameters;
                        reabableViewName = (String)parameters["@selectedList"];
                    }
                    else if (this.recordingView == RecordingView.NEW_RECORDING)
                    {
                        this.recordingView = RecordingView.READY_RECORDINGS;
                        // Returning to Ready always starts at folder level.
                        this.showingGroupings = true;
                        Hashtable parameters = new Hashtable();
                        parameters["@selectedList"] = "Ready Recordings";
                        uiSelectedListStatic.Args = parameters;
                        reabableViewName = (String)parameters["@selectedList"];
                    }
                    else if (this.recordingView == RecordingView.PENDING_RECORDINGS)
                    {
                        this.recordingView = RecordingView.NEW_RECORDING;
                        Hashtable parameters = new Hashtable();
                        parameters["@selectedList"] = "What's New";
                        uiSelectedListStatic.Args = parameters;
                        reabableViewName = (String)parameters["@selectedList"];
                    }
                    else if (this.recordingView == RecordingView.RECURRING_RECORDINGS)
                    {
                        this.recordingView = RecordingView.PENDING_RECORDINGS;
                        Hashtable parameters = new Hashtable();
                        parameters["@selectedList"] = "Pending Recordings";
                        uiSelectedListStatic.Args = parameters;
                        reabableViewName = (String)parameters["@selectedList"];
                    }
                    else if (this.recordingView == RecordingView.CONFLICT_RECORDINGS)
                    {
                        this.recordingView = RecordingView.RECURRING_RECORDINGS;
                        Hashtable parameters = new Hashtable();
                        parameters["@selectedList"] = "Recurring Recordings";
                        uiSelectedListStatic.Args = parameters;
                        reabableViewName = (String)parameters["@selectedList"];
                    }
                }
            }

            LoadList(uiVisibleList, this.recordingView);
        }

        /// <summary>
        /// Mirror of PreviousView. Classic goes Ready, What's New, Pending, Recurring, Conflicts,
        /// Ready, and scheduler goes Pending, Recurring, Conflicts, Pending. Each step sets the
        /// header and reabableViewName before LoadList.
        /// </summary>
        private void NextView()
        {

            if (this.listModes != ListModes.RECORDINGS_READY && this.listModes!=ListModes.RECORDINGS_RECENT)
            {
                if (this.listModes == ListModes.RECORDINGS_SCHEDULER)
                {
                    if (this.recordingView == RecordingView.PENDING_RECORDINGS)
                    {
                        this.recordingView = RecordingView.RECURRING_RECORDINGS;
                        Hashtable parameters = new Hashtable();
                        parameters["@selectedList"] = "Recurring Recordings";
                        uiSelectedListStatic.Args = parameters;
                        reabableViewName = (String)parameters["@selectedList"];
                    }
                    else if (this.recordingView == RecordingView.RECURRING_RECORDINGS)
                    {
                        this.recordingView = RecordingView.CONFLICT_RECORDINGS;
                        Hashtable parameters = new Hashtable();
                        parameters["@selectedList"] = "Conflicts";
                        uiSelectedListStatic.Args = parameters;
                        reabableViewName = (String)parameters["@selectedList"];
                    }
                    else if (this.recordingView == RecordingView.CONFLICT_RECORDINGS)
                    {
                        this.recordingView = RecordingView.PENDING_RECORDINGS;
                        Hashtable parameters = new Hashtable();
                        parameters["@selectedList"] = "Pending Recordings";
                        uiSelectedListStatic.Args = parameters;
                        reabableViewName = (String)parameters["@selectedList"];
                    }
                }
                else
                {
                    if (this.recordingView == RecordingView.READY_RECORDINGS)
                    {
                        this.recordingView = RecordingView.NEW_RECORDING;
                        Hashtable parameters = new Hashtable();
                        parameters["@selectedList"] = "What's New";
                        uiSelectedListStatic.Args = parameters;
                        reabableViewName = (String)parameters["@selectedList"];
                    }
                    else if (this.recordingView == RecordingView.NEW_RECORDING)
                    {
                        this.recordingView = RecordingView.PENDING_RECORDINGS;
                        Hashtable parameters = new Hashtable();
                        parameters["@selectedList"] = "Pending Recordings";
                        uiSelectedListStatic.Args = parameters;
                        reabableViewName = (String)parameters["@selectedList"];
                    }
                    else if (this.recordingView == RecordingView.PENDING_RECORDINGS)
                    {
                        this.recordingView = RecordingView.RECURRING_RECORDINGS;
                        Hashtable parameters = new Hashtable();
                        parameters["@selectedList"] = "Recurring Recordings";
                        uiSelectedListStatic.Args = parameters;
                        reabableViewName = (String)parameters["@selectedList"];
                    }
                    else if (this.recordingView == RecordingView.RECURRING_RECORDINGS)
                    {
                        this.recordingView = RecordingView.CONFLICT_RECORDINGS;
                        Hashtable parameters = new Hashtable();
                        parameters["@selectedList"] = "Conflicts";
                        uiSelectedListStatic.Args = parameters;
                        reabableViewName = (String)parameters["@selectedList"];
                    }
                    else if (this.recordingView == RecordingView.CONFLICT_RECORDINGS)
                    {
                        this.recordingView = RecordingView.READY_RECORDINGS;
                        // Arriving at Ready starts at folder level, as in PreviousView.
                        this.showingGroupings = true;
                        Hashtable parameters = new Hashtable();
                        parameters["@selectedList"] = "Ready Recordings";
                        uiSelectedListStatic.Args = parameters;
                        reabableViewName = (String)parameters["@selectedList"];
                    }
                }
            }

            LoadList(uiVisibleList, this.recordingView);
        }

        /// <summary>
        /// Screen name chosen by mode; classic and ready both report Recordings.
        /// </summary>
        public string GetName()
        {
            if (this.listModes == ListModes.RECORDINGS_RECENT)
            {
                return @"Whats New";
            }
            else if (this.listModes == ListModes.RECORDINGS_SCHEDULER)
            {
                return @"Scheduler";
            }
            else
            {
                return @"Recordings";
            }
        }

        public string GetDescription()
        {
            return @"Recordings";
        }

        public void ReturningFromMetadata()
        {
            // Makes the next Activate refresh only the selected folder's flags when a grouped
            // ready view is shown.
            returningFromMetadata = true;
        }

        /// <summary>
        /// Runs whenever the screen is shown. After a metadata screen in a grouped ready view it
        /// only recomputes the selected folder's flags and returns. Otherwise it initialises on
        /// first use, or regroups and refocuses the header on later visits. It ends by applying the
        /// skin's VideoInset when one is defined.
        /// </summary>
        public void Activate()
        {
            if (returningFromMetadata)
            {
                if (recordingView == RecordingView.READY_RECORDINGS ||
                    recordingView == RecordingView.ALTERNATE_READY_RECORDINGS)
                {
                    if (showingGroupings)
                    {
                        UiList.ListObject selectedObject = uiVisibleList.GetSelectedObject();

                        if (selectedObject != null)
                        {
                            // Flags are rebuilt from fresh database copies of every member, using
                            // the same all-versus-some rule as LoadList, since the metadata screen
                            // may have changed them.
                            selectedObject["@flaggedRed"] = false;
                            selectedObject["@flaggedGreen"] = false;
                            selectedObject["@flaggedYellow"] = false;
                            selectedObject["@flaggedBlue"] = false;
                            selectedObject["@partialRed"] = false;
                            selectedObject["@partialGreen"] = false;
                            selectedObject["@partialYellow"] = false;
                            selectedObject["@partialBlue"] = false;

                            bool flaggedRedAll = true;
                            bool flaggedGreenAll = true;
                            bool flaggedYellowAll = true;
                            bool flaggedBlueAll = true;

                            // The group text is upper-cased to match the groupListObjects keys.
                            String recordingGroup = ((String)selectedObject.properties["@recordingGroup"]).ToUpper();
                            foreach (UiList.ListObject listObject in groupListObjects[recordingGroup])
                            {
                                if (listObject.properties.ContainsKey(@"@scheduledRecording"))
                                {
                                    ScheduledRecording tmpRecording = (ScheduledRecording)listObject.properties["@scheduledRecording"];
                                    // Each member is reloaded by OID and the fresh object replaces
                                    // the cached one. A member that no longer loads is skipped and
                                    // does not count against the every-member test.
                                    tmpRecording = ScheduledRecording.LoadByOID(tmpRecording.OID);
                                    if (tmpRecording != null)
                                    {
                                        listObject.properties["@scheduledRecording"] = tmpRecording;

                                        if (tmpRecording.Red)
                                        {
                                            selectedObject["@flaggedRed"] = true;
                                        }
                                        else
                                        {
                                            flaggedRedAll = false;
                                        }
                                        if (tmpRecording.Blue)
                                        {
                                            selectedObject["@flaggedBlue"] = true;
                                        }
                                        else
                                        {
                                            flaggedBlueAll = false;
                                        }
                                        if (tmpRecording.Yellow)
                                        {
                                            selectedObject["@flaggedYellow"] = true;
                                        }
                                        else
                                        {
                                            flaggedYellowAll = false;
                                        }
                                        if (tmpRecording.Green)
                                        {
                                            selectedObject["@flaggedGreen"] = true;
                                        }
                                        else
                                        {
                                            flaggedGreenAll = false;
                                        }
                                    }
                                }
                            }

                            if ((bool)selectedObject["@flaggedRed"] && !flaggedRedAll)
                            {
                                selectedObject["@flaggedRed"] = false;
                                selectedObject["@partialRed"] = true;
                            }
                            if ((bool)selectedObject["@flaggedBlue"] && !flaggedBlueAll)
                            {
                                selectedObject["@flaggedBlue"] = false;
                                selectedObject["@partialBlue"] = true;
                            }
                            if ((bool)selectedObject["@flaggedYellow"] && !flaggedYellowAll)
                            {
                                selectedObject["@flaggedYellow"] = false;
                                selectedObject["@partialYellow"] = true;
                            }
                            if ((bool)selectedObject["@flaggedGreen"] && !flaggedGreenAll)
                            {
                                selectedObject["@flaggedGreen"] = false;
                                selectedObject["@partialGreen"] = true;
                            }
                        }

                        // The flag is cleared only on this path, and the return skips the
                        // initialisation and regrouping below.
                        returningFromMetadata = false;
                        return;
                    }
                }
            }

            if (listModes == ListModes.RECORDINGS_READY)
            {
                // The artwork choice is read again on each activation, so a change stored
                // elsewhere takes effect here.
                usingArtworkView = Remembered.GetValue("UsingArtworkView", @"true") == "true";
            }

            if (!initialised)
            {
                Initialise();
                initialised = true;
            }
            else
            {
                // Later visits in ready mode reload the grouped view in artwork or list layout.
                if (listModes == ListModes.RECORDINGS_READY)
                {
                    SetGroupedView(true);
                }
                uiSelectedListStatic.Alpha = 255;
                uiSelectedListStatic.Selected = true;
            }

            // A skin that defines VideoInset has its rectangle set as the video inset on every
            // activation.
            if (skinHelper.ElementIsDefined(@"VideoInset"))
                PluginHelperFactory.GetPluginHelper().SetInsetRect(skinHelper.GetRelativeElementRectangle(@"VideoInset"));


        }

        public void Deactivate()
        {
        }

        /// <summary>
        /// Polled by the host to decide whether to redraw. While nothing is playing, at most every
        /// five seconds, it compares lastLoadTime with the service's last recording-list change and
        /// reloads through Notify if the list is older. It also runs a pending recurring-schedule
        /// update and reports whether any widget wants drawing.
        /// </summary>
        public bool NeedsRendering()
        {
            bool result = false;
            if (PluginHelperFactory.GetPluginHelper().GetPlaybackProxy() == null)
            {
                if (lastCheckForUpdate.AddSeconds(5) < DateTime.Now)
                {
                    if (lastLoadTime < RecordingServiceProxy.GetInstance().GetLastRecordingListChangeTime())
                    {
                        Notify("RELOAD_RECORDINGS", null);
                        result = true;
                    }
                    lastCheckForUpdate = DateTime.Now;
                }
            }

            // Any widget that wants to redraw makes the whole screen redraw.
            if (uiVisibleList.NeedsRendering()) result = true;
            if (uiButtonStrip.NeedsRendering()) result = true;
            if (uiSelectedListStatic.NeedsRendering()) result = true;

            // The update runs once per updateScheduler request, here on the render poll, after a
            // message is shown.
            if (updateScheduler)
            {
                updateScheduler = false;
                PluginHelperFactory.GetPluginHelper().ShowMessage(@"Updating Recording Schedule");
                RecordingServiceProxy.GetInstance().UpdateAllRecurringRecordings();
            }

            return result;
        }

        /// <summary>
        /// Builds the draw order: header, then list, then the button strip on top. While the strip
        /// is open, header and list elements get an override at half their alpha, so 255 becomes
        /// 127 and they appear dimmed behind it.
        /// </summary>
        public List<UiElement> GetRenderList()
        {
            List<UiElement> renderList = new List<UiElement>();

            List<UiElement> itemsList = uiVisibleList.GetRenderList();

            renderList.AddRange(uiSelectedListStatic.GetRenderList());

            renderList.AddRange(itemsList);

            if (uiButtonStrip.VisibleUntil > DateTime.Now)
            {
                foreach (UiElement element in renderList)
                {
                    element.overrides = new ElementOverrides();
                    ((ElementOverrides)element.overrides).alpha = (int)(element.alpha / 2);
                }
            }

            renderList.AddRange(uiButtonStrip.GetRenderList());

            return renderList;
        }


        /// <summary>
        /// Offers a click to the list first, then to the header's arrows, then to the button strip.
        /// A click outside the open strip's bounds, widened by 5 and heightened by 3 on each side,
        /// closes it. A click on the hidden strip's area opens it for 35 seconds.
        /// </summary>
        public bool OnClick (PointF location)
        {
            lastActivity = DateTime.Now;
            if (uiVisibleList.OnClick(location))
            {
                return true;
            }
            if (uiSelectedListStatic.OnClick(location))
            {
                // Converts the click into a percentage of the header's bounds for the skin lookup;
                // a 400-wide header clicked 100 to the right of its left edge gives 25.
                float clickedX = 100 / uiSelectedListStatic.Location.Width * (location.X - uiSelectedListStatic.Location.X);
                float clickedY = 100 / uiSelectedListStatic.Location.Height * (location.Y - uiSelectedListStatic.Location.Y);

                String clickedElement = skinHelper.GetNamedSubElementAtPoint(@"SelectedList", new PointF(clickedX, clickedY));
                if (clickedElement != null)
                {
                    if (clickedElement == "ActionLeft")
                    {
                        // Arrow taps are replayed as Left/Right key presses, so they follow the
                        // same view-cycling rules as the keyboard.
                        OnKeyDown(new NorveRix.KeyEventArgs(NorveRix.Keys.Left));
                    }
                    else if (clickedElement=="ActionRight")
                    {
                        OnKeyDown(new NorveRix.KeyEventArgs(NorveRix.Keys.Right));
                    }
                }
            }

            if (uiButtonStrip.VisibleUntil > DateTime.Now)
            {
                RectangleF boundsRectangle = uiButtonStrip.Location;
                boundsRectangle.Inflate(5, 3);
                if (!boundsRectangle.Contains(location))
                {
                    uiButtonStrip.VisibleUntil = DateTime.MinValue;
                    uiButtonStrip.Selected = false;
                }
            }

            if (uiButtonStrip.Visible)
            {
                if (uiButtonStrip.Location.Contains(location))
                {
                    if (uiButtonStrip.OnClick(location))
                    {
                        return true;
                    }
                }
            }

            if (!uiButtonStrip.Visible)
            {
                if (uiButtonStrip.Location.Contains(location))
                {
                    uiButtonStrip.VisibleUntil = DateTime.Now.AddSeconds(35);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only the list reacts to double clicks.
        /// </summary>
        public bool OnDblClick(PointF location)
        {
            if (uiVisibleList.OnDblClick (location))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Handles a key in layers. First come the Ctrl+W and Ctrl+F5 shortcuts on the selected
        /// recording. Next, commands that CommandHelper maps for the Recordings context; Delete
        /// becomes the Delete command when nothing is mapped. Then keys for an open button strip,
        /// then screen keys, and finally whatever the list itself takes.
        /// </summary>
        public bool OnKeyDown(NorveRix.KeyEventArgs e)
        {
            lastActivity = DateTime.Now;

            bool handled = false;
            // Ctrl+W toggles the watched state. An existing playback position is deleted;
            // otherwise the scheduled length in seconds is stored as both position and duration,
            // and @alreadyViewed follows. Errors are ignored, and the key is consumed even when
            // the recording is neither Ready nor Recording.
            if (e.Control && e.KeyCode==NorveRix.Keys.W && uiVisibleList.GetListObjects().Count > 0 && uiVisibleList.GetSelectedObject().properties.Contains ("@scheduledRecording"))
            {
                ScheduledRecording recording = (ScheduledRecording)uiVisibleList.GetSelectedObject().properties[@"@scheduledRecording"];
                if (recording.Status == RecordingStatus.Ready || recording.Status == RecordingStatus.Recording)
                {
                    try {
                        if (PlaybackPositionHelper.GetLastPlaybackDate(recording.Filename) != DateTime.MinValue) {
                            PlaybackPositionHelper.DeletePlaybackPosition (recording.Filename);
                            uiVisibleList.GetSelectedObject ().properties ["@alreadyViewed"] = false;
                        } else {
                            TimeSpan ts = recording.EndTime - recording.StartTime;
                            int ms = (int)ts.TotalSeconds;
                            PlaybackPositionHelper.StorePlaybackPosition (recording.Filename, ms, ms, true);
                            uiVisibleList.GetSelectedObject ().properties ["@alreadyViewed"] = true;
                        }
                    } catch (Exception) {
                    }
                }
                return true;
            }

            // Ctrl+F5 only refreshes the viewed mark: more than 60 seconds played marks the item
            // viewed, and nothing here clears it.
            if (e.Control && e.KeyCode==NorveRix.Keys.F5 && uiVisibleList.GetListObjects().Count > 0 && uiVisibleList.GetSelectedObject().properties.Contains ("@scheduledRecording"))
            {
                ScheduledRecording recording = (ScheduledRecording)uiVisibleList.GetSelectedObject().properties[@"@scheduledRecording"];
                if (recording.Status == RecordingStatus.Ready || recording.Status == RecordingStatus.Recording)
                {
                    try {
                        if (File.Exists(recording.Filename) && PlaybackPositionHelper.GetLastPlaybackDate(recording.Filename) != System.DateTime.MinValue) {
                            int duration = 0;
                            int playedUpTo = PlaybackPositionHelper.GetPlaybackPosition(recording.Filename, out duration);

                            if (playedUpTo > 60)
                            {
                                uiVisibleList.GetSelectedObject().properties["@alreadyViewed"] = true;
                            }
                        }
                    } catch (Exception) {
                    }
                }
                return true;
            }

            String command = CommandHelper.GetInstance().GetCommand(@"Recordings", e);
            if (command == null && e.KeyCode == NorveRix.Keys.Delete) command = "Delete";
            if (command !=null)
            {
                if (command == "Play")
                {
                    // Play first takes the selected item's recording; folder items have none.
                    ScheduledRecording selectedScheduledRecording = null;
                    if (uiVisibleList.GetListObjects().Count > 0 && uiVisibleList.GetSelectedObject().properties.Contains(@"@scheduledRecording"))
                    {
                        selectedScheduledRecording = (ScheduledRecording)uiVisibleList.GetSelectedObject().properties[@"@scheduledRecording"];
                    }

                    // In the grouped alternate view, Play starts the next unwatched member of the
                    // selected folder. A member counts if it is Ready or Recording with parseable
                    // event details, and was never played or, with a known duration, stopped below
                    // the threshold.
                    if (recordingView == RecordingView.ALTERNATE_READY_RECORDINGS && showingGroupings)
                    {
                        String recordingGroup = ((String)uiVisibleList.GetSelectedObject()["@recordingGroup"]).ToUpper();
                        SortedDictionary<long, ScheduledRecording> sortedUnwatched = new SortedDictionary<long, ScheduledRecording>();
                        foreach (UiList.ListObject listObject in groupListObjects[recordingGroup])
                        {
                            ScheduledRecording unwatchedScheduledRecording = (ScheduledRecording)listObject.properties[@"@scheduledRecording"];
                            if (unwatchedScheduledRecording.Status == RecordingStatus.Ready || unwatchedScheduledRecording.Status == RecordingStatus.Recording)
                            {
                                EPGEvent eventDetails = EPGEvent.Parse(unwatchedScheduledRecording.CachedEventDetails);
                                if (eventDetails != null)
                                {
                                    // We can play this one
                                    int duration = 0;
                                    int playedUpTo = PlaybackPositionHelper.GetPlaybackPosition(unwatchedScheduledRecording.Filename, out duration);

                                    // The threshold is 95% of the duration. If the event ends
                                    // after the recording starts, it is instead the event length
                                    // from recording start minus 120 seconds; an event ending 3600
                                    // seconds after start gives 3480.
                                    int deleteIfPositionOver = (int)(duration * 0.95);
                                    if (eventDetails.EndTime > unwatchedScheduledRecording.StartTime)
                                    {
                                        // adjust
                                        deleteIfPositionOver = (int)((eventDetails.EndTime - unwatchedScheduledRecording.StartTime).TotalSeconds - 120);
                                    }
                                    if (playedUpTo == 0 || (duration > 0 && playedUpTo < deleteIfPositionOver))
                                    {
                                        // Members are ordered by season times 10000 plus episode,
                                        // so S02E05 is 20005 and plays before S03E01 at 30001.
                                        // Members sharing a number keep only the last one seen.
                                        long index = eventDetails.Season * 10000 + eventDetails.Episode;
                                        sortedUnwatched[index] = unwatchedScheduledRecording;
                                    }
                                }
                            }
                        }

                        if (sortedUnwatched.Count > 0)
                        {
                            Logger.Debug("Next Up:");
                            foreach (long index in sortedUnwatched.Keys)
                            {
                                ScheduledRecording nextUpScheduledRecording = sortedUnwatched[index];
                                Logger.Debug(" - " + index.ToString() + ": " + nextUpScheduledRecording.Filename);
                            }


                        }

                        if (sortedUnwatched.Count > 0)
                        {
                            // The lowest key is played, resuming from the stored position when
                            // there is one. If the file is missing, control falls through to
                            // single-recording playback below.
                            string filename = sortedUnwatched[sortedUnwatched.Keys.First()].Filename;
                            if (File.Exists(filename))
                            {
                                int duration = 0;
                                int playedUpTo = PlaybackPositionHelper.GetPlaybackPosition(filename, out duration);

                                if (playedUpTo > 0)
                                {
                                    Hashtable parameters = new Hashtable();
                                    parameters["RESUME_FROM"] = playedUpTo;
                                    PluginHelperFactory.GetPluginHelper().PlayVideoFile(filename, parameters);
                                }
                                else
                                {
                                    PluginHelperFactory.GetPluginHelper().PlayVideoFile(filename);
                                }
                                return true;
                            }
                        }
                    }


                    // Single-recording playback needs the file to exist; otherwise the command is
                    // not handled here and key processing continues.
                    if (selectedScheduledRecording != null && File.Exists(selectedScheduledRecording.Filename))
                    {
                        // A Ready recording whose failure reason mentions a restart during
                        // recording is played as a one-file list, without resuming.
                        if (selectedScheduledRecording.Status == RecordingStatus.Ready && selectedScheduledRecording.FailureReason != null && selectedScheduledRecording.FailureReason.Contains("restarted during recording"))
                        {
                            List<String> files = new List<string>();
                            files.Add(selectedScheduledRecording.Filename);
                            PluginHelperFactory.GetPluginHelper().PlayVideoFiles(files);
                        }
                        else
                        {
                            // Playback resumes from any stored position above zero; zero starts
                            // from the beginning.
                            int duration = 0;
                            int playedUpTo = PlaybackPositionHelper.GetPlaybackPosition(selectedScheduledRecording.Filename, out duration);

                            if (playedUpTo > 0)
                            {
                                Hashtable parameters = new Hashtable();
                                parameters["RESUME_FROM"] = playedUpTo;
                                PluginHelperFactory.GetPluginHelper().PlayVideoFile(selectedScheduledRecording.Filename, parameters);
                            }
                            else
                            {
                                PluginHelperFactory.GetPluginHelper().PlayVideoFile(selectedScheduledRecording.Filename);
                            }
                        }
                        return true;
                    }
                }
                else if (command == "ToggleSortMode")
                {
                    // lastButton is set so the list popup's answer is read as a sort option.
                    lastButton = "Sort";
                    ShowSortPopup();
                    return true;
                }
                else if (command == "Record" || command == "Delete")
                {
                    // Record and Delete both ask for confirmation. PluginCallback handles the OK
                    // answer against whatever item is selected at that moment.
                    if (uiVisibleList.GetSelectedObject() != null && (uiVisibleList.GetSelectedObject().properties.Contains(@"@scheduledRecording") ||
                        uiVisibleList.GetSelectedObject().properties.Contains(@"@recurringRecording")))
                    {
                        SimpleMessageBox messageBox = new SimpleMessageBox(new Hashtable { [@"@message"] = @"Are you sure you want to delete this recording?" }, "OK", "Cancel", this);
                        PluginHelperFactory.GetPluginHelper().ActivatePopup(messageBox);
                        return true;
                    }
                }
                else if (command == "Red")
                {
                    // toggle
                    ScheduledRecording recording = null;
                    if (uiVisibleList.GetListObjects().Count > 0 && uiVisibleList.GetSelectedObject().properties.Contains(@"@scheduledRecording"))
                    {
                        recording = (ScheduledRecording)uiVisibleList.GetSelectedObject().properties[@"@scheduledRecording"];
                        // The toggle saves the new flag; then all four flags are copied back onto
                        // the item so the row redraws with the recording's current colours.
                        ToggleRed(recording);
                        uiVisibleList.GetSelectedObject().properties["@flaggedRed"] = recording.Red;
                        uiVisibleList.GetSelectedObject().properties["@flaggedGreen"] = recording.Green;
                        uiVisibleList.GetSelectedObject().properties["@flaggedYellow"] = recording.Yellow;
                        uiVisibleList.GetSelectedObject().properties["@flaggedBlue"] = recording.Blue;
                    }
                }
                else if (command == "Green")
                {
                    // toggle
                    ScheduledRecording recording = null;
                    if (uiVisibleList.GetListObjects().Count > 0 && uiVisibleList.GetSelectedObject().properties.Contains(@"@scheduledRecording"))
                    {
                        recording = (ScheduledRecording)uiVisibleList.GetSelectedObject().properties[@"@scheduledRecording"];
                        ToggleGreen(recording);
                        uiVisibleList.GetSelectedObject().properties["@flaggedRed"] = recording.Red;
                        uiVisibleList.GetSelectedObject().properties["@flaggedGreen"] = recording.Green;
                        uiVisibleList.GetSelectedObject().properties["@flaggedYellow"] = recording.Yellow;
                        uiVisibleList.GetSelectedObject().properties["@flaggedBlue"] = recording.Blue;
                    }
                }
                else if (command == "Yellow")
                {
                    // toggle
                    ScheduledRecording recording = null;
                    if (uiVisibleList.GetListObjects().Count > 0 && uiVisibleList.GetSelectedObject().properties.Contains(@"@scheduledRecording"))
                    {
                        recording = (ScheduledRecording)uiVisibleList.GetSelectedObject().properties[@"@scheduledRecording"];
                        ToggleYellow(recording);
                        uiVisibleList.GetSelectedObject().properties["@flaggedRed"] = recording.Red;
                        uiVisibleList.GetSelectedObject().properties["@flaggedGreen"] = recording.Green;
                        uiVisibleList.GetSelectedObject().properties["@flaggedYellow"] = recording.Yellow;
                        uiVisibleList.GetSelectedObject().properties["@flaggedBlue"] = recording.Blue;
                    }
                }
                else if (command == "Blue")
                {
                    // toggle
                    ScheduledRecording recording = null;
                    if (uiVisibleList.GetListObjects().Count > 0 && uiVisibleList.GetSelectedObject().properties.Contains(@"@scheduledRecording"))
                    {
                        recording = (ScheduledRecording)uiVisibleList.GetSelectedObject().properties[@"@scheduledRecording"];
                        ToggleBlue(recording);
                        uiVisibleList.GetSelectedObject().properties["@flaggedRed"] = recording.Red;
                        uiVisibleList.GetSelectedObject().properties["@flaggedGreen"] = recording.Green;
                        uiVisibleList.GetSelectedObject().properties["@flaggedYellow"] = recording.Yellow;
                        uiVisibleList.GetSelectedObject().properties["@flaggedBlue"] = recording.Blue;
                    }
                }
                else if (command == "PageUp" && e.KeyCode != NorveRix.Keys.Prior)
                {
                    OnKeyDown(new NorveRix.KeyEventArgs(NorveRix.Keys.Prior));
                }
                else if (command == "PageDown" && e.KeyCode != NorveRix.Keys.Next)
                {
                    OnKeyDown(new NorveRix.KeyEventArgs(NorveRix.Keys.Next));
                }

                // In the recurring view, SkipBack and SkipForward swap the selected rule's
                // priority with its neighbour's, but only under a priority sort; any other sort
                // shows a message instead.
                if (recordingView == RecordingView.RECURRING_RECORDINGS)
                {
                    if (recordingViewSortOrder[recordingView] == SortOrder.SORT_PRIORITY_DESC || recordingViewSortOrder[recordingView] == SortOrder.SORT_PRIORITY)
                    {
                        // Descending order shows the list reversed, so the commands are exchanged
                        // to move the item the same way on screen.
                        if (recordingViewSortOrder[recordingView] == SortOrder.SORT_PRIORITY_DESC)
                        {
                            if (command == "SkipBack")
                            {
                                command = "SkipForward";
                            }
                            else if (command == "SkipForward")
                            {
                                command = "SkipBack";
                            }
                        }

                        if (command == "SkipBack")
                        {
                            // Moving up needs a row above. Both rules are saved with exchanged
                            // priorities and the list is reloaded. The old scroll position and the
                            // moved item's new index are then restored.
                            if (uiVisibleList.GetListObjects().Count > 0 && uiVisibleList.GetSelectionIndex() > 0)
                            {
                                int oldVisibleIndex = uiVisibleList.GetVisibleIndex();
                                int oldSelectionIndex = uiVisibleList.GetSelectionIndex();
                                RecurringRecording selectedRecording = (RecurringRecording)uiVisibleList.GetSelectedObject().properties[@"@recurringRecording"];
                                RecurringRecording savedRecording = (RecurringRecording)uiVisibleList.GetListObjects()[uiVisibleList.GetSelectionIndex() - 1].properties[@"@recurringRecording"];

                                int savedPriority = selectedRecording.Priority;
                                int newPriority = savedRecording.Priority;

                                selectedRecording.Priority = newPriority;
                                savedRecording.Priority = savedPriority;

                                selectedRecording.Save();
                                savedRecording.Save();

                                LoadList(uiVisibleList, RecordingView.RECURRING_RECORDINGS);

                                uiVisibleList.SetVisibleIndex(oldVisibleIndex);
                                uiVisibleList.SetSelectionIndex(oldSelectionIndex - 1);
                            }
                        }
                        else if (command == "SkipForward")
                        {
                            // Moving down needs a row below; otherwise it mirrors the move up.
                            if (uiVisibleList.GetListObjects().Count > 0 && uiVisibleList.GetSelectionIndex() < uiVisibleList.GetListObjects().Count - 1)
                            {
                                int oldVisibleIndex = uiVisibleList.GetVisibleIndex();
                                int oldSelectionIndex = uiVisibleList.GetSelectionIndex();
                                RecurringRecording selectedRecording = (RecurringRecording)uiVisibleList.GetSelectedObject().properties[@"@recurringRecording"];
                                RecurringRecording savedRecording = (RecurringRecording)uiVisibleList.GetListObjects()[uiVisibleList.GetSelectionIndex() + 1].properties[@"@recurringRecording"];

                                int savedPriority = selectedRecording.Priority;
                                int newPriority = savedRecording.Priority;


                                selectedRecording.Priority = newPriority;
                                savedRecording.Priority = savedPriority;

                                selectedRecording.Save();
                                savedRecording.Save();

                                LoadList(uiVisibleList, RecordingView.RECURRING_RECORDINGS);

                                uiVisibleList.SetVisibleIndex(oldVisibleIndex);
                                uiVisibleList.SetSelectionIndex(oldSelectionIndex + 1);
                            }
                        }
                    }
                    else if (command == "SkipBack" || command == "SkipForward")
                    {
                        PluginHelperFactory.GetPluginHelper().ShowMessage("Recurring priorities can only be changed when the sort is set to 'Priority' or 'Priority Descending'. Use the top menu to change the 'Sort' order.");
                    }
                }
            }

            // While the strip is open it takes every remaining key. Escape or Down closes it at
            // once by setting its expiry just in the past.
            if (uiButtonStrip.VisibleUntil > DateTime.Now)
            {
                if (e.KeyCode == NorveRix.Keys.Escape || e.KeyCode == NorveRix.Keys.Down)
                {
                    uiButtonStrip.VisibleUntil = DateTime.Now.AddMilliseconds(-50);
                    uiButtonStrip.Selected = false;
                    return true;
                }

                return uiButtonStrip.OnKeyDown(e);
            }
            handled = true;
            switch (e.KeyCode)
            {
                // Home opens the button strip for 35 seconds with the first button selected.
                case NorveRix.Keys.Home:
                    uiButtonStrip.VisibleUntil = DateTime.Now.AddSeconds(35);
                    uiButtonStrip.Selected = true;
                    uiButtonStrip.SetSelectedButtonIndex(0);
                    break;
                case NorveRix.Keys.Left:
                    // Ctrl+Left goes to the list, as does plain Left in ready and recent modes;
                    // otherwise Left moves to the previous view.
                    if (e.Control)
                    {
                        handled = false;
                    }
                    else
                    {
                        if (listModes == ListModes.RECORDINGS_READY || listModes == ListModes.RECORDINGS_RECENT)
                        {
                            handled = false;
                        }
                        else
                        {
                            PreviousView();
                        }
                    }
                    break;
                case NorveRix.Keys.Right:
                    // Right follows the same rules as Left but moves to the next view.
                    if (e.Control)
                    {
                        handled = false;
                    }
                    else
                    {
                        if (listModes == ListModes.RECORDINGS_READY || listModes == ListModes.RECORDINGS_RECENT)
                        {
                            handled = false;
                        }
                        else
                        {
                            NextView();
                        }
                    }
                    break;
                case NorveRix.Keys.Escape:
                    // Escape inside a ready folder returns to the folder list and reselects the
                    // folder; at folder level it leaves the screen through ActivateScreen(null).
                    if (recordingView == RecordingView.ALTERNATE_READY_RECORDINGS && !showingGroupings)
                    {
                        SetGroupedView();
                        uiVisibleList.SetSelectionIndex(lastGroupIndex);
                    }
                    else if (recordingView == RecordingView.READY_RECORDINGS && !showingGroupings)
                    {
                        SetGroupedView();
                        uiVisibleList.SetSelectionIndex(lastGroupIndex);
                    }
                    else
                    {
                        PluginHelperFactory.GetPluginHelper().ActivateScreen(null);
                    }
                    break;
                case NorveRix.Keys.D0:
                case NorveRix.Keys.D1:
                case NorveRix.Keys.D2:
                case NorveRix.Keys.D3:
                case NorveRix.Keys.D4:
                case NorveRix.Keys.D5:
                case NorveRix.Keys.D6:
                case NorveRix.Keys.D7:
                case NorveRix.Keys.D8:
                case NorveRix.Keys.D9:
                    // Digit keys jump proportionally through the list. KeyValue minus 48 gives the
                    // digit, and the index is the count divided by 10, times the digit, truncated.
                    // With 25 items, key 3 gives 7.5, so index 7.
                    int jump = e.KeyValue - 48;
                    if (uiVisibleList.GetListObjects().Count > 0)
                    {
                        uiVisibleList.SetSelectionIndex((int)(uiVisibleList.GetListObjects().Count / 10.0 * jump));
                    }
                    break;
                default:
                    handled = false;
                    break;
            }
            // Keys not handled above go to the list, and its answer becomes the return value.
            if (!handled)
            {
                if (uiVisibleList.OnKeyDown(e))
                {
                    return true;
                }
            }

            return handled;
        }

        public void OnMouseWheel(MouseEventArgs e)
        {
            ;
        }

        /// <summary>
        /// Hovering over the strip's widened bounds opens it on its first button and takes the
        /// header's selected state. Leaving those bounds closes it and gives the selection back to
        /// the header. The method returns true only when it changes which one is selected.
        /// </summary>
        public bool OnMouseMove(PointF location)
        {
            if (uiButtonStrip.VisibleUntil > DateTime.Now)
            {
                RectangleF boundsRectangle = uiButtonStrip.Location;
                boundsRectangle.Inflate(5, 3);
                if (!boundsRectangle.Contains(location))
                {
                    uiButtonStrip.VisibleUntil = DateTime.MinValue;
                    uiButtonStrip.Selected = false;
                    uiSelectedListStatic.Alpha = 255;
                    uiSelectedListStatic.Selected = true;
                    return true;
                }
            }
            else
            {
                RectangleF boundsRectangle = uiButtonStrip.Location;
                boundsRectangle.Inflate(5, 3);
                if (boundsRectangle.Contains(location))
                {
                    uiButtonStrip.VisibleUntil = DateTime.Now.AddSeconds(35);
                    uiButtonStrip.Selected = true;
                    uiButtonStrip.SetSelectedButtonIndex(0);
                    uiSelectedListStatic.Alpha = 255;
                    uiSelectedListStatic.Selected = false;
                    uiButtonStrip.Args[@"extra"] = default(DateTime).Millisecond;
                    return true;
                }
            }
            return false;
        }

        public void SetPluginCallback(IPluginCallback callback)
        {
            ;
        }

        /// <summary>
        /// Releases the header static and both lists.
        /// </summary>
        public void Dispose()
        {
            if (uiSelectedListStatic != null) { uiSelectedListStatic.Dispose(); }
            if (uiVisibleList != null) { uiVisibleList.Dispose(); }
            if (uiOtherList != null) { uiOtherList.Dispose(); }
        }

        /// <summary>
        /// Flips the recording's red flag in memory, then writes it to SCHEDULED_RECORDING: 'Y'
        /// when set, null when cleared. A database error is logged at debug level, and the
        /// connection is freed after the try block either way.
        /// </summary>
        private void ToggleRed(ScheduledRecording recording)
        {
            recording.Red = !recording.Red;

            DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
            System.Data.Common.DbConnection dbConnection = dbHelper.GetConnection();
            try
            {
                string sql = "update SCHEDULED_RECORDING set red=null where oid=" + recording.OID.ToString();
                if (recording.Red)
                {
                    sql = "update SCHEDULED_RECORDING set red='Y' where oid=" + recording.OID.ToString();
                }
                dbHelper.CreateCommand(dbConnection, sql).ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Logger.Debug(@"Unexpected error updating color: " + e.ToString());
            }
            dbHelper.FreeConnection(dbConnection);
        }

        /// <summary>
        /// Same as ToggleRed for the green column.
        /// </summary>
        private void ToggleGreen(ScheduledRecording recording)
        {
            recording.Green = !recording.Green;

            DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
            System.Data.Common.DbConnection dbConnection = dbHelper.GetConnection();
            try
            {
                string sql = "update SCHEDULED_RECORDING set green=null where oid=" + recording.OID.ToString();
                if (recording.Green)
                {
                    sql = "update SCHEDULED_RECORDING set green='Y' where oid=" + recording.OID.ToString();
                }
                dbHelper.CreateCommand(dbConnection, sql).ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Logger.Debug(@"Unexpected error updating color: " + e.ToString());
            }
            dbHelper.FreeConnection(dbConnection);
        }

        /// <summary>
        /// Same as ToggleRed for the yellow column.
        /// </summary>
        private void ToggleYellow(ScheduledRecording recording)
        {
            recording.Yellow = !recording.Yellow;

            DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
            System.Data.Common.DbConnection dbConnection = dbHelper.GetConnection();
            try
            {
                string sql = "update SCHEDULED_RECORDING set yellow=null where oid=" + recording.OID.ToString();
                if (recording.Yellow)
                {
                    sql = "update SCHEDULED_RECORDING set yellow='Y' where oid=" + recording.OID.ToString();
                }
                dbHelper.CreateCommand(dbConnection, sql).ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Logger.Debug(@"Unexpected error updating color: " + e.ToString());
            }
            dbHelper.FreeConnection(dbConnection);
        }

        /// <summary>
        /// Same as ToggleRed for the blue column.
        /// </summary>
        private void ToggleBlue(ScheduledRecording recording)
        {
            recording.Blue = !recording.Blue;
            DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
            System.Data.Common.DbConnection dbConnection = dbHelper.GetConnection();
            try
            {
                string sql = "update SCHEDULED_RECORDING set blue=null where oid=" + recording.OID.ToString();
                if (recording.Blue)
                {
                    sql = "update SCHEDULED_RECORDING set blue='Y' where oid=" + recording.OID.ToString();
                }
                dbHelper.CreateCommand(dbConnection, sql).ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Logger.Debug(@"Unexpected error updating color: " + e.ToString());
            }
            dbHelper.FreeConnection(dbConnection);
        }

        /// <summary>
        /// On a folder in a ready view it drills in. It records the folder's index in both
        /// lastSelectedGroupIndex and lastGroupIndex, switches to list layout and shows the group's
        /// members, looked up by upper-cased name as LoadList stores them. Any other item opens a
        /// details popup for its scheduled or recurring recording, with this screen as callback.
        /// </summary>
        public void ActivateItem(UiList.ListObject selectedObject)
        {
            if (recordingView == RecordingView.READY_RECORDINGS ||
                recordingView == RecordingView.ALTERNATE_READY_RECORDINGS)
            {
                if (showingGroupings)
                {
                    lastSelectedGroupIndex = uiVisibleList.GetSelectionIndex();
                    showingGroupings = false;
                    selectedGroup = (String)selectedObject["@recordingGroup"];
                    lastGroupIndex = uiVisibleList.GetSelectionIndex();
                    // Open folders always use the list layout, even when artwork view is on.
                    uiVisibleList.SetViewMode(UiList.ViewMode.LIST);
                    uiVisibleList.SetListObjects(groupListObjects[selectedGroup.ToUpper()], 0);
                    if (listModes == ListModes.RECORDINGS_READY)
                    {
                        uiSelectedListStatic.Visible = true;
                    }
                    return;
                }
            }

            if (selectedObject.properties.ContainsKey(@"@scheduledRecording"))
            {
                ScheduledRecording recording = (ScheduledRecording)selectedObject[@"@scheduledRecording"];

                ShowDetailsPopup popup = new ShowDetailsPopup((EPGEvent)null, recording);

                popup.SetPluginCallback(this);
                PluginHelperFactory.GetPluginHelper().ActivatePopup(popup);
            }
            else if (selectedObject.properties.ContainsKey(@"@recurringRecording"))
            {
                RecurringRecording recording = (RecurringRecording)selectedObject[@"@recurringRecording"];
                ShowDetailsPopup popup = new ShowDetailsPopup((EPGEvent)null, recording);
                popup.SetPluginCallback(this);
                PluginHelperFactory.GetPluginHelper().ActivatePopup(popup);
            }
        }

        /// <summary>
        /// In grouped ready mode and in recent mode, the header follows the highlighted item's
        /// name, without arrows.
        /// </summary>
        public void SelectedItem(UiList.ListObject selectedObject)
        {
            if ((listModes == ListModes.RECORDINGS_READY && showingGroupings) || listModes == ListModes.RECORDINGS_RECENT)
            {
                Hashtable parameters = new Hashtable();
                parameters["@selectedList"] = selectedObject.properties["@name"];
                parameters["@showListIndicators"] = false;
                uiSelectedListStatic.Args = parameters;
            }
        }

        /// <summary>
        /// Returns to folder level. In ready mode it also picks the artwork grid or the list from
        /// usingArtworkView. Passing loadList=false lets a caller change the layout and then run
        /// its own LoadList.
        /// </summary>
        private void SetGroupedView(bool loadList=true)
        {
            if (listModes == ListModes.RECORDINGS_READY)
            {
                showingGroupings = true;
                // Icon layout is set first and then set again or switched to list, so the final
                // layout follows usingArtworkView.
                if (listModes == ListModes.RECORDINGS_READY) uiVisibleList.SetViewMode(UiList.ViewMode.VERTICAL_ICON);

                if (usingArtworkView)
                {
                    uiVisibleList.SetViewMode(UiList.ViewMode.VERTICAL_ICON);
                }
                else
                {
                    if (uiVisibleList.GetViewMode()!=UiList.ViewMode.LIST)
                        uiVisibleList.SetViewMode(UiList.ViewMode.LIST);
                }
                if (loadList)
                {
                    LoadList(uiVisibleList, this.recordingView);
                }
            }
            else
            {
                showingGroupings = true;
                if (loadList)
                {
                    LoadList(uiVisibleList, this.recordingView);
                }
            }
        }

        /// <summary>
        /// Leaving the list to the left opens the button strip only in ready and recent modes,
        /// where Left does not cycle views.
        /// </summary>
        public void ExitLeft()
        {
            if (listModes == ListModes.RECORDINGS_READY || listModes == ListModes.RECORDINGS_RECENT)
            {
                uiButtonStrip.VisibleUntil = DateTime.Now.AddSeconds(35);
                uiButtonStrip.Selected = true;
                uiButtonStrip.SetSelectedButtonIndex(0);
            }
        }

        public void ExitRight()
        {
        }

        /// <summary>
        /// Leaving the list upwards always opens the strip for 35 seconds on its first button.
        /// </summary>
        public void ExitUp()
        {
            uiButtonStrip.VisibleUntil = DateTime.Now.AddSeconds(35);
            uiButtonStrip.Selected = true;
            uiButtonStrip.SetSelectedButtonIndex(0);
        }

        public void ExitDown()
        {
        }

        /// <summary>
        /// Takes answers from the popups this screen opened and tells them apart by popup type.
        /// Message boxes bring resume/restart choices and forget or delete confirmations. List
        /// popups bring an archive target, a sort option or a filter, depending on lastButton. The
        /// details popup reports changed recurring rules.
        /// </summary>
        public void PluginCallback(object source, string command, object args)
        {
            if (source is SimpleMessageBox)
            {
                // Resume and Restart answer the prompt raised by LibraryDetailsCallback; @filename
                // in args names the file.
                if (command == "Resume")
                {
                    string filename = (string)((Hashtable)args)["@filename"];
                    int duration = 0;
                    int playedUpTo = PlaybackPositionHelper.GetPlaybackPosition (filename, out duration);

                    Hashtable parameters = new Hashtable();
                    parameters["RESUME_FROM"] = playedUpTo;
                    PluginHelperFactory.GetPluginHelper().PlayVideoFile(filename, parameters);

                    // For files not ending in .ts, the position is also set on the playback proxy
                    // after playback starts.
                    if (!filename.EndsWith(".ts"))
                    {
                        IPlaybackProxy playbackProxy = PluginHelperFactory.GetPluginHelper().GetPlaybackProxy();
                        if (playbackProxy!=null)
                        {
                            playbackProxy.SetPosition(playedUpTo);
                        }
                    }
                    return;
                }
                else if (command == "Restart")
                {
                    string filename = (string)((Hashtable)args)["@filename"];
                    PluginHelperFactory.GetPluginHelper().PlayVideoFile(filename);
                    return;
                }

                if (command=="OK")
                {
                    // @doNothing marks an informational box, so OK just closes it.
                    if (((Hashtable)args).ContainsKey("@doNothing"))
                    {
                        // ignore it
                        PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                        return;
                    }

                    // Forget clears the UniqueID in the recording's cached event details and saves
                    // it, so CreateItemFromRecording no longer builds an id-based folder key for
                    // it. Recordings without cached details are left as they are.
                    if (((Hashtable)args).ContainsKey("@forgetRecording"))
                    {
                        ScheduledRecording scheduledRecording = (ScheduledRecording)((Hashtable)args)["@forgetRecording"];
                        if (scheduledRecording.CachedEventDetails != null && scheduledRecording.CachedEventDetails != "")
                        {

                            EPGEvent eventDetails = EPGEvent.Parse(scheduledRecording.CachedEventDetails);
                            Logger.Debug ("Forgetting '" + eventDetails.UniqueID + "'");
                            eventDetails.UniqueID = "";


                            scheduledRecording.CachedEventDetails = eventDetails.ToString();
                            scheduledRecording.Save();
                        }
                        PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                        return;
                    }

                    // A confirmed delete on a recurring item cancels the whole recurring rule,
                    // closes the popup and requests a reload through the event bus.
                    if (uiVisibleList.GetSelectedObject().properties.Contains (@"@recurringRecording"))
                    {
                        RecurringRecording recurringRecording = (RecurringRecording)uiVisibleList.GetSelectedObject().properties[@"@recurringRecording"];
                        ScheduleHelperFactory.GetScheduleHelper().CancelRecurring(recurringRecording);

                        PluginHelperFactory.GetPluginHelper().ActivatePopup(null);

                        EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), @"RELOAD_RECORDINGS");
                        return;
                    }

                    // Any other OK deletes the selected scheduled recording; this includes the
                    // deletion offered after playback ends.
                    ScheduledRecording recording = (ScheduledRecording)uiVisibleList.GetSelectedObject().properties[@"@scheduledRecording"];
                    // A recording in progress is cancelled first. It is then checked every 500 ms,
                    // up to 10 times (about 5 seconds), until it is gone or Ready, before it is
                    // deleted.
                    if (recording.Status ==  RecordingStatus.Recording)
                    {
                        RecordingServiceProxy.GetInstance().CancelRecording(recording);
                        for (int i = 0; i < 10; i++)
                        {
                            Thread.Sleep(500);
                            ScheduledRecording tmpRecording = ScheduledRecording.LoadByOID(recording.OID);
                            if (tmpRecording == null || tmpRecording.Status == RecordingStatus.Ready)
                            {
                                break;
                            }
                        }
                    }
                    // Deletion goes through the schedule helper; then the popup closes and a
                    // RELOAD_RECORDINGS event refreshes the list.
                    ScheduleHelperFactory.GetScheduleHelper().DeleteRecording(recording);

                    PluginHelperFactory.GetPluginHelper().ActivatePopup(null);

                    EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), @"RELOAD_RECORDINGS");
                    return;
                }
                
            }
            else if (source is SimpleListPopup)
            {
                // The list popup is closed before its answer is acted on.
                PluginHelperFactory.GetPluginHelper().ActivatePopup(null);

                // An archive target arrives as the chosen text; the cancel entry does nothing.
                if (lastButton=="Archive")
                {
                    if (args is String)
                    {
                        String archiveTo = (string)args;
                        if (archiveTo != null && archiveTo != "[Cancel - do nothing]")
                        {
                            Logger.Debug("About to archive to: " + archiveTo);
                            PluginHelperFactory.GetPluginHelper().ShowMessage("...Archiving...");
                            if (recordingView == RecordingView.READY_RECORDINGS ||
                                recordingView == RecordingView.ALTERNATE_READY_RECORDINGS)
                            {
                                // At folder level every Ready member of the selected folder is
                                // archived, found by upper-cased group name; a folder without an
                                // entry archives nothing.
                                if (showingGroupings)
                                {
                                    Logger.Debug("archiving folder");
                                    String recordingGroup = ((String)uiVisibleList.GetSelectedObject()["@recordingGroup"]).ToUpper();
                                    Logger.Debug("group: " + recordingGroup);
                                    if (groupListObjects.ContainsKey (recordingGroup)) {
                                        foreach (UiList.ListObject listObject in groupListObjects[recordingGroup]) {
                                            ScheduledRecording recording = (ScheduledRecording)listObject.properties[@"@scheduledRecording"];
                                            if (recording.Status == RecordingStatus.Ready) {
                                                Logger.Debug ("...: " + recording.Filename);
                                                RecordingServiceProxy.GetInstance().ArchiveRecording(recording, archiveTo);
                                            }
                                        }
                                    }
                                    return;
                                }
                            }

                            // Otherwise the single selected recording is archived.
                            if (recordingView == RecordingView.READY_RECORDINGS ||
                                recordingView == RecordingView.ALTERNATE_READY_RECORDINGS ||
                                recordingView == RecordingView.NEW_RECORDING)
                            {
                                Logger.Debug("archiving folder individual recordings");
                                ScheduledRecording recording = (ScheduledRecording)uiVisibleList.GetSelectedObject()[@"@scheduledRecording"];
                                RecordingServiceProxy.GetInstance().ArchiveRecording(recording, archiveTo);
                                return;
                            }
                        }
                    }
                }
                else if (lastButton == "Sort")
                {
                    if (args is String)
                    {
                        String sortOption = (String)args;
                        // These labels must match the strings offered by ShowSortPopup. An unknown
                        // label leaves the order as it was, but it is still saved and the list
                        // still reloads.
                        switch (sortOption)
                        {
                            case "Sort A-Z":
                                recordingViewSortOrder[recordingView] = SortOrder.SORT_A_TO_Z;
                                break;
                            case "Sort Z-A":
                                recordingViewSortOrder[recordingView] = SortOrder.SORT_Z_TO_A;
                                break;
                            case "Sort by Date":
                                recordingViewSortOrder[recordingView] = SortOrder.SORT_DATE;
                                break;
                            case "Sort by Date Descending":
                                recordingViewSortOrder[recordingView] = SortOrder.SORT_DATE_DESC;
                                break;
                            case "Sort by Priority":
                                recordingViewSortOrder[recordingView] = SortOrder.SORT_PRIORITY;
                                break;
                            case "Sort by Priority Descending":
                                recordingViewSortOrder[recordingView] = SortOrder.SORT_PRIORITY_DESC;
                                break;
                            case "Sort by Part Watched":
                                Logger.Debug("sort by watched");
                                recordingViewSortOrder[recordingView] = SortOrder.SORT_LAST_WATCHED;
                                // In classic mode the header is retitled Part Watched.
                                if (listModes == ListModes.RECORDINGS_CLASSIC && recordingViewSortOrder[recordingView]==SortOrder.SORT_LAST_WATCHED)
                                {
                                    Hashtable parameters = uiSelectedListStatic.Args;
                                    parameters["@selectedList"] = "Part Watched";
                                    uiSelectedListStatic.Args = parameters;
                                }
                                break;

                        }

                        // Saved under the same key that LoadList reads, with _GROUPS added at
                        // ready folder level.
                        string key = @"SORT_" + recordingView.ToString();
                        if (recordingView == RecordingView.READY_RECORDINGS && showingGroupings)
                        {
                            key = key + "_GROUPS";
                        }
                        Remembered.SetValue(key, recordingViewSortOrder[recordingView].ToString());

                        // An open folder is noted before LoadList returns to folder level, and
                        // re-entered after the reload if it still exists.
                        String selectedGroup = null;
                        if (recordingView == RecordingView.READY_RECORDINGS ||
                            recordingView == RecordingView.ALTERNATE_READY_RECORDINGS)
                        {
                            if (!showingGroupings)
                            {
                                selectedGroup = this.selectedGroup;
                            }
                        }

                        LoadList(uiVisibleList, recordingView);
                        if (selectedGroup != null && groupListObjects.ContainsKey(selectedGroup.ToUpper()))
                        {
                            showingGroupings = false;
                            this.selectedGroup = selectedGroup;
                            uiVisibleList.SetListObjects(groupListObjects[this.selectedGroup.ToUpper()], 0);
                        }

                        return;
                    }
                }
                else if (command == "Closing")
                {
                    // Closing notices from list popups other than archive and sort are ignored.
                    return;
                }
                else
                {
                    // Any other list answer is a filter. All clears it; any other name sets
                    // filter, which LoadList turns into a path prefix through filterDirectories.
                    String filterSelection = (String)args;
                    if (filterSelection == "All")
                    {
                        filter = null;
                    }
                    else
                    {
                        filter = filterSelection;
                        PluginHelperFactory.GetPluginHelper().ShowMessage(LanguageServices.GetInstance().GetTranslation("Filtering to:") + " " + filterSelection);
                    }

                    LoadList(uiVisibleList, this.recordingView);

                    return;
                }
            }
            else if (source is ShowDetailsPopup)
            {
                // After a recurring rule is edited in the details popup, the recurring list
                // reloads at the old scroll position with the selection one row up.
                // updateScheduler makes the next NeedsRendering refresh all recurring schedules.
                if (command == "ReloadRecurring")
                {
                    // A recurring has been modified - let's reload that list too
                    int oldVisibleIndex = uiVisibleList.GetVisibleIndex();
                    int oldSelectionIndex = uiVisibleList.GetSelectionIndex();

                    LoadList(uiVisibleList, RecordingView.RECURRING_RECORDINGS);
                    uiVisibleList.SetVisibleIndex(oldVisibleIndex);
                    uiVisibleList.SetSelectionIndex(oldSelectionIndex - 1);

                    updateScheduler = true;
                }
            }
        }

        /// <summary>
        /// Handles session events. UI_RESIZE rebuilds the widgets, and PLAYBACK_STOPPED may offer
        /// deletion and refreshes the viewed mark. RELOAD_SETTINGS drops the channel cache, and
        /// RELOAD_RECORDINGS reloads while keeping the user's place.
        /// </summary>
        public void Notify(string eventName, Object eventArg)
        {
            // A resize recreates every widget through InitSkin and puts the current list objects
            // and indices back, re-entering the open folder if there is one. Clearing initialised
            // makes the next Activate run Initialise again.
            if (eventName == "UI_RESIZE")
            {
                // Need to reload the skin

                int selectionIndex = uiVisibleList.GetSelectionIndex();
                int visibleIndex = uiVisibleList.GetVisibleIndex();

                String savedGroup = selectedGroup;
                RecordingView savedRecordingView = recordingView;

                List<UiList.ListObject> savedList = uiVisibleList.GetListObjects();

                uiVisibleList.Dispose();

                initialised = false;

                InitSkin();
                uiVisibleList.SetListObjects(savedList, selectionIndex);

                selectedGroup = savedGroup;
                // With a folder open, its members are shown in list layout; in ready mode with no
                // folder open, the grouped view is restored, which reloads.
                if (selectedGroup !=null && selectedGroup.Length > 0)
                {
                    showingGroupings = false;
                    uiVisibleList.SetViewMode(UiList.ViewMode.LIST);
                    uiVisibleList.SetListObjects(groupListObjects[selectedGroup.ToUpper ()], 0);
                }
                else if (listModes == ListModes.RECORDINGS_READY)
                {
                    SetGroupedView();
                }

                // The saved objects and indices are applied last, so the resized list shows what
                // it showed before.
                uiVisibleList.SetListObjects(savedList, selectionIndex);
                uiVisibleList.SetVisibleIndex(visibleIndex);
            }

            // With PromptForDeleteAfterPlayback on, stopping the selected Ready recording within
            // 20 seconds of its end offers to delete it. A duration of 1800 and position 1785 give
            // 1805, which is over 1800. The OK answer reaches the delete path in PluginCallback.
            if (eventName == "PLAYBACK_STOPPED" && SettingsHelper.GetInstance().GetSetting("/Settings/General/PromptForDeleteAfterPlayback", false))
            {
                try {
                    if (uiVisibleList.GetSelectedObject() != null)
                    {
                        ScheduledRecording recording = (ScheduledRecording)uiVisibleList.GetSelectedObject().properties[@"@scheduledRecording"];
                        if (recording != null && recording.Filename==(String)eventArg && recording.Status == RecordingStatus.Ready)
                        {
                            int duration = 0;
                            int playedUpTo = PlaybackPositionHelper.GetPlaybackPosition(recording.Filename, out duration);
                            if (duration > 0 && playedUpTo + 20 > duration)
                            {
                                Logger.Debug ("play to completion");
                                SimpleMessageBox messageBox = new SimpleMessageBox(new Hashtable { [@"@message"] = @"This recording was watched to completion. Would you like to delete this recording?" }, "OK", "Cancel", this);
                                PluginHelperFactory.GetPluginHelper().ActivatePopup(messageBox);
                            }
                        }
                    }
                } catch (Exception) {
                }

            }

            // A settings reload nulls the channel cache so the next LoadList rebuilds it.
            if (eventName == "RELOAD_SETTINGS")
            {
                this.channelLookup = null;
            }
            else if (eventName == "PLAYBACK_STOPPED") {
                // After playback, the selected recording is marked viewed when its file exists and
                // more than 60 seconds were played.
                if (uiVisibleList.GetListObjects().Count > 0 && uiVisibleList.GetSelectedObject().properties.Contains (@"@scheduledRecording"))
                {
                    ScheduledRecording recording = (ScheduledRecording)uiVisibleList.GetSelectedObject().properties[@"@scheduledRecording"];
                    if (recording.Status == RecordingStatus.Ready || recording.Status == RecordingStatus.Recording)
                    {
                        try {
                            if (File.Exists(recording.Filename) && PlaybackPositionHelper.GetLastPlaybackDate(recording.Filename) != System.DateTime.MinValue) {
                                int duration = 0;
                                int playedUpTo = PlaybackPositionHelper.GetPlaybackPosition(recording.Filename, out duration);

                                if (playedUpTo > 60)
                                {
                                    uiVisibleList.GetSelectedObject().properties[@"@alreadyViewed"] = true;
                                }
                            }
                        } catch (Exception) {
                        }
                    }
                    return;
                }
            }
            else if (eventName == "RELOAD_RECORDINGS" || eventName=="PLAYBACK_STOPPED")
            {
                // The reload keeps the user's place. It notes the selected recording and any open
                // folder, reloads, then re-enters the folder and reselects the same recording by
                // OID.
                Logger.Debug ("Recordings.RELOAD_RECORDINGS");
                this.previouslyWatched = new Dictionary<string, bool>();

                int oldSelectionIndex = uiVisibleList.GetSelectionIndex();
                ScheduledRecording selectedRecording = null;
                if (uiVisibleList.GetSelectedObject() != null && uiVisibleList.GetSelectedObject().properties.ContainsKey (@"@scheduledRecording"))
                {
                    selectedRecording = (ScheduledRecording)uiVisibleList.GetSelectedObject().properties[@"@scheduledRecording"];
                }

                String selectedGroup = null;
                if (recordingView == RecordingView.READY_RECORDINGS ||
                    recordingView == RecordingView.ALTERNATE_READY_RECORDINGS)
                {
                    if (!showingGroupings)
                    {
                        selectedGroup = this.selectedGroup;
                    }
                }
                Logger.Debug ("Recordings.RELOAD_RECORDINGS@1");
                // A grouped alternate view that is not in icon layout is switched back to grouped
                // mode without its own load, since LoadList runs next.
                if (recordingView == RecordingView.ALTERNATE_READY_RECORDINGS && showingGroupings && uiVisibleList.GetViewMode() != UiList.ViewMode.VERTICAL_ICON)
                {
                    SetGroupedView(false);
                }
                LoadList(uiVisibleList, this.recordingView);
                Logger.Debug("Recordings.RELOAD_RECORDINGS@2");

                if (selectedGroup == null)
                {
                    selectedGroup = this.selectedGroup;
                }

                if (recordingView == RecordingView.READY_RECORDINGS ||
                    recordingView == RecordingView.ALTERNATE_READY_RECORDINGS)
                {
                    if (selectedGroup != null && groupListObjects.ContainsKey(selectedGroup.ToUpper()))
                    {
                        showingGroupings = false;
                        this.selectedGroup = selectedGroup;
                        uiVisibleList.SetListObjects(groupListObjects[this.selectedGroup.ToUpper()], 0);
                        if (selectedRecording != null)
                        {
                            int index = 0;
                            foreach (UiList.ListItem listItem in uiVisibleList.GetListObjects())
                            {
                                if (listItem.properties.ContainsKey(@"@scheduledRecording") && ((ScheduledRecording)listItem.properties[@"@scheduledRecording"]).OID == selectedRecording.OID)
                                {
                                    oldSelectionIndex = index;
                                    break;
                                }
                                index++;
                            }
                        }
                    }
                    else
                    {
                        // If the open folder disappeared in ready mode, the screen returns to
                        // folder level and selects the folder's old index. That index is reduced
                        // by one when the group is absent and the index is above 0.
                        if (selectedGroup != null && !groupListObjects.ContainsKey(selectedGroup.ToUpper()) && listModes == ListModes.RECORDINGS_READY)
                        {
                            // there was only one item in this group in the grouped list
                            // we need to go back and go again
                            SetGroupedView();
                            if (lastSelectedGroupIndex != -1)
                            {
                                if (!groupListObjects.ContainsKey(selectedGroup) && lastSelectedGroupIndex > 0)
                                {
                                    lastSelectedGroupIndex--;
                                }
                                if (groupListObjects.Count > 0)
                                {
                                    uiVisibleList.SetSelectionIndex(lastSelectedGroupIndex);
                                    oldSelectionIndex = lastSelectedGroupIndex;
                                }
                            }
                        }
                        else if (recordingView == RecordingView.READY_RECORDINGS &&  selectedGroup != null && !groupListObjects.ContainsKey(selectedGroup.ToUpper()))
                        {
                            // In the classic Ready view, a vanished folder returns the screen to
                            // folder level with a fresh load.
                            this.showingGroupings = true;
                            LoadList(uiVisibleList, this.recordingView);
                        }

                    }
                }
                else if (recordingView == RecordingView.NEW_RECORDING)
                {
                    // What's New reselects the recording that was selected, by OID, when it is
                    // still listed.
                    if (selectedRecording != null)
                    {
                        int index = 0;
                        foreach (UiList.ListItem listItem in uiVisibleList.GetListObjects())
                        {
                            if (listItem.properties.ContainsKey(@"@scheduledRecording") && ((ScheduledRecording)listItem.properties[@"@scheduledRecording"]).OID == selectedRecording.OID)
                            {
                                oldSelectionIndex = index;
                                break;
                            }
                            index++;
                        }
                    }
                }
                else if (selectedGroup!=null)
                {
                    // Other views fall back to the last folder index, clamped into the list's
                    // range; index 12 in a 10-item list becomes 9.
                    oldSelectionIndex = lastGroupIndex;
                    if (oldSelectionIndex >= uiVisibleList.GetListObjects().Count)
                    {
                        oldSelectionIndex = uiVisibleList.GetListObjects().Count - 1;
                    }

                    if (oldSelectionIndex < 0) oldSelectionIndex = 0;
                }

                // A reload also closes the button strip.
                uiVisibleList.SetSelectionIndex(oldSelectionIndex);
                uiButtonStrip.VisibleUntil = DateTime.MinValue;
                uiButtonStrip.Selected = false;
                Logger.Debug("Recordings.RELOAD_RECORDINGS@exit");
            }

        }

        /// <summary>
        /// Steps the current view's sort to the next in its cycle, shows the new order, saves it
        /// and reloads, keeping an open ready folder open. Recurring cycles A-Z, Z-A, Priority,
        /// Priority Descending. Other views cycle A-Z, Z-A, Date, Date Descending, and an order
        /// outside that cycle stays unchanged.
        /// </summary>
        private void Sort()
        {
            if (recordingView == RecordingView.RECURRING_RECORDINGS)
            {
                if (recordingViewSortOrder[recordingView] == SortOrder.SORT_A_TO_Z)
                {
                    recordingViewSortOrder[recordingView] = SortOrder.SORT_Z_TO_A;
                }
                else if (recordingViewSortOrder[recordingView] == SortOrder.SORT_Z_TO_A)
                {
                    recordingViewSortOrder[recordingView] = SortOrder.SORT_PRIORITY;
                }
                else if (recordingViewSortOrder[recordingView] == SortOrder.SORT_PRIORITY)
                {
                    recordingViewSortOrder[recordingView] = SortOrder.SORT_PRIORITY_DESC;
                }
                else if (recordingViewSortOrder[recordingView] == SortOrder.SORT_PRIORITY_DESC)
                {
                    recordingViewSortOrder[recordingView] = SortOrder.SORT_A_TO_Z;
                }
                else
                {
                    recordingViewSortOrder[recordingView] = SortOrder.SORT_A_TO_Z; ;
                }
            }
            else
            {
                if (recordingViewSortOrder[recordingView] == SortOrder.SORT_A_TO_Z)
                {
                    recordingViewSortOrder[recordingView] = SortOrder.SORT_Z_TO_A;
                }
                else if (recordingViewSortOrder[recordingView] == SortOrder.SORT_Z_TO_A)
                {
                    recordingViewSortOrder[recordingView] = SortOrder.SORT_DATE;
                }
                else if (recordingViewSortOrder[recordingView] == SortOrder.SORT_DATE)
                {
                    recordingViewSortOrder[recordingView] = SortOrder.SORT_DATE_DESC;
                }
                else if (recordingViewSortOrder[recordingView] == SortOrder.SORT_DATE_DESC)
                {
                    recordingViewSortOrder[recordingView] = SortOrder.SORT_A_TO_Z;
                }
            }

            if (recordingViewSortOrder[recordingView] == SortOrder.SORT_A_TO_Z)
            {
                PluginHelperFactory.GetPluginHelper().ShowMessage("Sorting A-Z");
            }
            else if (recordingViewSortOrder[recordingView] == SortOrder.SORT_Z_TO_A)
            {
                PluginHelperFactory.GetPluginHelper().ShowMessage("Sorting Z-A");
            }
            else if (recordingViewSortOrder[recordingView] == SortOrder.SORT_DATE)
            {
                PluginHelperFactory.GetPluginHelper().ShowMessage("Sorting By Date");
            }
            else if (recordingViewSortOrder[recordingView] == SortOrder.SORT_DATE_DESC)
            {
                PluginHelperFactory.GetPluginHelper().ShowMessage("Sorting By Date Descending");
            }
            else if (recordingViewSortOrder[recordingView] == SortOrder.SORT_PRIORITY)
            {
                PluginHelperFactory.GetPluginHelper().ShowMessage("Sorting By Priority");
            }
            else if (recordingViewSortOrder[recordingView] == SortOrder.SORT_PRIORITY_DESC)
            {
                PluginHelperFactory.GetPluginHelper().ShowMessage("Sorting By Priority Descending");
            }

            string key = @"SORT_" + recordingView.ToString();
            if (recordingView == RecordingView.READY_RECORDINGS && showingGroupings)
            {
                key = key + "_GROUPS";
            }
            Remembered.SetValue(key, recordingViewSortOrder[recordingView].ToString());

            String selectedGroup = null;

            if (recordingView == RecordingView.READY_RECORDINGS ||
                recordingView == RecordingView.ALTERNATE_READY_RECORDINGS)
            {
                if (!showingGroupings)
                {
                    selectedGroup = this.selectedGroup;
                }
            }

            LoadList(uiVisibleList, recordingView);
            if (selectedGroup != null && groupListObjects.ContainsKey(selectedGroup.ToUpper()))
            {
                showingGroupings = false;
                this.selectedGroup = selectedGroup;
                uiVisibleList.SetListObjects(groupListObjects[this.selectedGroup.ToUpper()], 0);

            }
        }

        /// <summary>
        /// Offers the sort labels that PluginCallback understands. Priority entries appear only in
        /// the recurring view, and Part Watched only for What's New outside classic mode.
        /// </summary>
        public void ShowSortPopup()
        {
            List<string> items = new List<string>();
            items.Add("Sort A-Z");
            items.Add("Sort Z-A");
            items.Add("Sort by Date");
            items.Add("Sort by Date Descending");
            if (recordingView == RecordingView.RECURRING_RECORDINGS)
            {
                items.Add("Sort by Priority");
                items.Add("Sort by Priority Descending");
            }
            if (listModes != ListModes.RECORDINGS_CLASSIC && recordingView == RecordingView.NEW_RECORDING)
            {
                items.Add("Sort by Part Watched");
            }
            SimpleListPopup popup = new SimpleListPopup(items);
            popup.SetPluginCallback(this);
            PluginHelperFactory.GetPluginHelper().ActivatePopup(popup);
        }

        /// <summary>
        /// Handles strip buttons. The name is saved in lastButton first, so the answer from the
        /// popup each button opens is read correctly when it comes back.
        /// </summary>
        public void ButtonStripCallback(string button)
        {
            lastButton = button;
            if (button == @"Back")
            {
                // Back leaves an open folder for the folder list and reselects that folder. At top
                // level it leaves the screen and keeps the strip up for 400 ms more.
                if (recordingView == RecordingView.READY_RECORDINGS && !showingGroupings)
                {
                    this.showingGroupings = true;
                    LoadList(uiVisibleList, this.recordingView);
                    uiVisibleList.SetSelectionIndex(lastGroupIndex);
                }
                else if (recordingView == RecordingView.ALTERNATE_READY_RECORDINGS && !showingGroupings)
                {
                    SetGroupedView();
                    uiVisibleList.SetSelectionIndex(lastGroupIndex);
                }
                else
                {
                    PluginHelperFactory.GetPluginHelper().ActivateScreen(null);
                    uiButtonStrip.VisibleUntil = DateTime.Now.AddMilliseconds(400);
                    uiButtonStrip.Selected = false;
                }
            }
            else if (button == @"Sort")
            {
                ShowSortPopup();
            }
            else if (button == @"Filter")
            {
                // Put together the filter list

                filterDirectories = new Dictionary<string, string>();

                // The setting holds names and paths in turn, separated by '~'.
                // NameA~PathA~NameB~PathB gives the choices All, NameA and NameB, and stores each
                // path in filterDirectories. Empty parts are dropped before pairing.
                List<string> items = new List<string>();
                items.Add("All");

                string extraDirectories = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ExtraRecordingDirectories", "none");
                if (extraDirectories != "none")
                {
                    string[] parts = extraDirectories.Split(new char[] { '~' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i=0; i<parts.Length; i+=2) {
                        if (parts[i] == "") break;
                        items.Add(parts[i]);
                        filterDirectories[parts[i]] = parts[i + 1];
                    }
                }
                SimpleListPopup popup = new SimpleListPopup (@"Popups\SelectList.xml", items);
                popup.SetPluginCallback(this);
                PluginHelperFactory.GetPluginHelper().ActivatePopup(popup);
            }
            else if (button == @"Man-Rec")
            {
                // Manual and keyword recording need channels; channelLookup is filled by LoadList
                // during Initialise.
                if (channelLookup.Count > 0)
                {
                    ManualRecordingPopup newPopup = new ManualRecordingPopup();
                    newPopup.SetPluginCallback(this);
                    PluginHelperFactory.GetPluginHelper().ActivatePopup(newPopup);
                }
                else
                {
                    PluginHelperFactory.GetPluginHelper().ShowMessage(@"No channels have been set up");
                }

            }
            else if (button == @"Keyword")
            {
                if (channelLookup.Count > 0)
                {
                    KeywordRecordingPopup popup = new KeywordRecordingPopup();
                    popup.SetPluginCallback(this);
                    PluginHelperFactory.GetPluginHelper().ActivatePopup(popup);
                }
                else
                {
                    PluginHelperFactory.GetPluginHelper().ShowMessage(@"No channels have been set up");
                }
            }
            else if (button == "Forget")
            {
                // Forget places the recording in the message box arguments, so PluginCallback acts
                // on that recording even if the selection moves.
                if (uiVisibleList.GetSelectedObject () != null && uiVisibleList.GetSelectedObject().properties.Contains (@"@scheduledRecording"))
                {
                    SimpleMessageBox messageBox = new SimpleMessageBox(new Hashtable { [@"@message"] = @"Are you sure you want to forget this recording?", [@"@forgetRecording"] = uiVisibleList.GetSelectedObject().properties[@"@scheduledRecording"] }, "OK", "Cancel", this);
                    PluginHelperFactory.GetPluginHelper().ActivatePopup(messageBox);
                }
            }
            else if (button == @"Archive")
            {
                List<string> items = new List<string>();

                // Archive choices start with a cancel entry and Default, followed by the names
                // from the same '~'-separated setting. Here the split keeps empty parts, and the
                // loop stops at the first empty name.
                items.Add("[Cancel - do nothing]");

                // Put together the archive list
                items.Add("Default");

                string extraDirectories = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ExtraRecordingDirectories", "none");
                if (extraDirectories != "none")
                {
                    string[] parts = extraDirectories.Split('~');
                    for (int i = 0; i < parts.Length; i += 2)
                    {
                        if (parts[i] == "") break;
                        items.Add(parts[i]);
                    }
                }
                SimpleListPopup popup = new SimpleListPopup(@"Popups\SelectArchive.xml", items);
                popup.SetPluginCallback(this);
                PluginHelperFactory.GetPluginHelper().ActivatePopup(popup);
            }
            else if (button == @"View")
            {
                // View switches the grouped ready list between artwork icons and a plain list. It
                // puts the same objects back at index 0 and saves the choice as lowercase true or
                // false.
                if (listModes == ListModes.RECORDINGS_READY && showingGroupings)
                {
                    List<UiList.ListObject> saved = uiVisibleList.GetListObjects();
                    if (uiVisibleList.GetViewMode() == UiList.ViewMode.VERTICAL_ICON)
                    {
                        uiVisibleList.SetViewMode(UiList.ViewMode.LIST);
                        usingArtworkView = false;
                    }
                    else
                    {
                        uiVisibleList.SetViewMode(UiList.ViewMode.VERTICAL_ICON);
                        usingArtworkView = true;
                    }
                    uiVisibleList.SetListObjects(saved, 0);
                    Remembered.SetValue("UsingArtworkView", usingArtworkView.ToString().ToLower());
                }
            }
        }


        private String GetFilePart(Hashtable parameters)
        {
            String filePart = ((String)(parameters[@"@title"])).Replace (@"'", @"").Replace ("`", "").Replace (">", "").Replace ("<", "").Replace (":", "").Replace (@"\", "").Replace (@"/", "").Replace (@"?", "").Replace (@"*", "").Replace (@"%", "").Replace ("\"", "").Replace ("|", "").Replace ("...", "").Trim ();
            return filePart;
        }

        public SKBitmap GetImage(Hashtable parameters, string name, int width, int height)
        {
            String words = GetFilePart(parameters);
            String[] trialTypes = { ".png", ".jpg", ".gif" };

            if (parameters.ContainsKey("@scheduledRecording"))
            {
                try { 
                    String imageFilename = "";
                    try
                    {
                        ScheduledRecording recording = (ScheduledRecording)parameters[@"@scheduledRecording"];
                        MetadataEntity metadataEntity = null;
                        EPGEvent eventDetails = EPGEvent.Parse(recording.CachedEventDetails);
                        if (eventDetails != null)
                        {
                            metadataEntity = MetadataManager.GetInstance().GetCachedMetadataEntity(eventDetails);
                        }
                        if (metadataEntity == null)
                        {
                            // When the event-based lookup finds nothing, a second cached lookup is
                            // made with Path.GetExtension of the recording's filename.
                            metadataEntity = MetadataManager.GetInstance().GetCachedMetadataEntity(Path.GetExtension(recording.Filename));
                        }
                        if (metadataEntity != null && metadataEntity.landscapeURL != null)
                        {
                            imageFilename = metadataEntity.landscapeURL;
                        }
                        // The poster is checked after the landscape image, so it wins when both
                        // exist.
                        if (metadataEntity != null && metadataEntity.posterURL != null)
                        {
                            imageFilename = metadataEntity.posterURL;
                        }

                        if (listModes == ListModes.RECORDINGS_READY && !File.Exists(imageFilename))
                        {
                            // The placeholder is tried only in ready mode, and only when the
                            // metadata image file does not exist.
                            string placeholderDirectory = SettingsHelper.GetInstance().GetInstallDirectory() + "wwwroot" + Path.DirectorySeparatorChar.ToString();
                            if (File.Exists(placeholderDirectory + "placeholder-poster.jpg"))
                            {
                                imageFilename = placeholderDirectory + "placeholder-poster.jpg";
                            }
                        }

                        if (File.Exists(imageFilename))
                        {
                            Logger.Debug("Found");
                            SKBitmap image = ImageCache.GetInstance().GetImage(imageFilename, width, height, true, false);
                            if (image != null) return image;
                        }
                        else
                        {
                            Logger.Debug("Not Found");
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // As a last resort, it looks in the data directory's media/shows folder for
                    // the title stem with .png, .jpg or .gif, in that order.
                    foreach (string type in trialTypes)
                    {
                        string filename = SettingsHelper.GetInstance().GetDataDirectory() + @"media" + Path.DirectorySeparatorChar.ToString() + @"shows" + Path.DirectorySeparatorChar.ToString() + words + type;
                        if (File.Exists(filename))
                        {
                            SKBitmap image = ImageCache.GetInstance().GetImage(filename, width, height, true, false);
                            if (image != null) return image;
                        }
                    }
                } catch (Exception)
                {;}
            }
            else if (parameters.Contains(@"@metadataEntity"))
            {
                MetadataEntity metadataEntity = (MetadataEntity)parameters[@"@metadataEntity"];
                if (metadataEntity.posterURL != null)
                {
                    return ImageCache.GetInstance().GetImage(metadataEntity.posterURL, width, height, true, false);
                }
            }
            else if (parameters.ContainsKey (@"@directory"))
            {
                string directory = (String)parameters[@"@directory"];
                // Folder lookups use the directory with a trailing separator.
                if (!directory.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    directory = directory + Path.DirectorySeparatorChar.ToString();
                }
                MetadataEntity metadataEntity = MetadataManager.GetInstance().GetCachedMetadataEntity(directory);
                if (metadataEntity.posterURL != null)
                {
                    return ImageCache.GetInstance().GetImage(metadataEntity.posterURL, width, height, true, false);
                }
            }
            return null;
        }

        public Hashtable UpdateOnRenderElement(Hashtable parameters)
        {
            bool hasImage = false;
            String filenameHint = GetFilePart(parameters);
            String[] trialTypes = { @".png", @".jpg", @".jpeg", @".gif" };

            // Folder items have no recording, so the first member's recording is attached to drive
            // their artwork and viewed mark.
            if (showingGroupings && !parameters.ContainsKey("@scheduledRecording") && parameters.ContainsKey("@recordingGroup"))
            {
                // Artwork view - provide a recording from the group
                String groupName = ((String)parameters["@recordingGroup"]).ToUpper();
                if (groupListObjects.ContainsKey(groupName))
                {
                    parameters[@"@scheduledRecording"] = groupListObjects[groupName][0]["@scheduledRecording"];
                }
            }

            if (parameters.ContainsKey(@"@scheduledRecording"))
            {
                try { 
                    ScheduledRecording recording = (ScheduledRecording)parameters[@"@scheduledRecording"];

                    MetadataEntity metadataEntity = MetadataManager.GetInstance().GetCachedMetadataEntity(recording);
                    if (metadataEntity.posterURL != null)
                    {
                        hasImage = true;
                    }

                    // The metadata entity is attached even without a poster; an error leaves the
                    // parameters as they were.
                    parameters["@metadataEntity"] = metadataEntity;
                } catch (Exception)
                {;}
            }
            else if (parameters.ContainsKey("@name"))
            {
                // Without a recording, metadata is looked up through an event that carries only
                // the item's name as its title.
                EPGEvent eventDetails = new EPGEvent();
                eventDetails.Title = (String)parameters["@name"];
                MetadataEntity metadataEntity = MetadataManager.GetInstance().GetCachedMetadataEntity(eventDetails);
                if (metadataEntity.posterURL!=null)
                {
                    hasImage = true;
                }

                parameters["@metadataEntity"] = metadataEntity;
            }

            parameters[@"@hasImage"] = hasImage;

            if (parameters.Contains(@"@scheduledRecording"))
            {
                // update already viewed here
                ScheduledRecording recording = (ScheduledRecording)parameters[@"@scheduledRecording"];
                if (recording.Status == RecordingStatus.Ready || recording.Status == RecordingStatus.Recording)
                {
                    try {
                        if (File.Exists(recording.Filename) || SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ClientMode", false)) {
                            if (PlaybackPositionHelper.GetLastPlaybackDate(recording.Filename) != System.DateTime.MinValue) {
                                int duration = 0;
                                int playedUpTo = PlaybackPositionHelper.GetPlaybackPosition(recording.Filename, out duration);

                                if (playedUpTo > 60)
                                {
                                    parameters[@"@alreadyViewed"] = true;
                                }
                            }
                        }
                    } catch (Exception) {
                    }
                }
            }

            return parameters;
        }

        /// <summary>
        /// Plays a file chosen from a library details screen. A position within 15 seconds of the
        /// duration counts as fully watched. A position over 10 seconds that is not fully watched
        /// prompts Resume or Restart, answered in PluginCallback. 600 of 1800 prompts, while 1790
        /// of 1800, or 0 of 0, plays from the start.
        /// </summary>
        public void LibraryDetailsCallback(String filename)
        {
            int duration = 0;
            int playedUpTo = PlaybackPositionHelper.GetPlaybackPosition(filename, out duration);

            bool fullyWatched = false;
            if (playedUpTo+15 > duration)
            {
                fullyWatched = true;
            }

            if (playedUpTo != 0 && playedUpTo > 10 && !fullyWatched)
            {
                Logger.Debug("File previously played to: " + playedUpTo.ToString ());
                Hashtable parameters = new Hashtable();
                parameters[@"@message"] = skinHelper.GetTranslation("Do you want to resume or restart playback of:") + " " + Environment.NewLine + Environment.NewLine + Path.GetFileName(filename);
                parameters["@filename"] = filename;
                SimpleMessageBox messageBox = new SimpleMessageBox(parameters, @"Resume", "Restart", this);
                PluginHelperFactory.GetPluginHelper().ActivatePopup(messageBox);
            }
            else
            {
                Logger.Debug("File not previously played (" + playedUpTo.ToString () + ")");
                PluginHelperFactory.GetPluginHelper().PlayVideoFile(filename);
            }
        }

        /// <summary>
        /// Plays at once: from the start when resume is false, otherwise from the stored position.
        /// Files not ending in .ts are also positioned through the playback proxy.
        /// </summary>
        public void LibraryDetailsCallback(String filename, bool resume)
        {
            if (!resume)
            {
                PluginHelperFactory.GetPluginHelper().PlayVideoFile(filename);
                return;
            }

            int duration = 0;
            int playedUpTo = PlaybackPositionHelper.GetPlaybackPosition(filename, out duration);

            Hashtable parameters = new Hashtable();
            parameters["RESUME_FROM"] = playedUpTo;
            PluginHelperFactory.GetPluginHelper().PlayVideoFile(filename, parameters);

            if (!filename.EndsWith(".ts"))
            {
                IPlaybackProxy playbackProxy = PluginHelperFactory.GetPluginHelper().GetPlaybackProxy();
                if (playbackProxy != null)
                {
                    playbackProxy.SetPosition(playedUpTo);
                }
            }
         }
    }
}
