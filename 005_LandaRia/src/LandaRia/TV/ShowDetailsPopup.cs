/*
 * Shows the details popup for one TV guide event, scheduled recording or recurring recording,
 * offers the actions that suit its state and carries them out. Activate runs Initialise once; it
 * builds the skin helper, fills the shared args hashtable through LoadArgs and creates the
 * state-dependent button list. Key presses, clicks and button presses all end in HandleCommand.
 * That method either acts at once or opens a child popup, and each child popup reports back
 * through PluginCallback. Artwork comes through GetImage, which may start a background metadata
 * download; that download sets flags which the next NeedsRendering pass reads to rebuild args and
 * redraw the background.
 */
using SkiaSharp;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LandaRia.Utility;
using NorveRix;
using NorveRix.Base;
using NorveRix.Controls;
using NorveRix.Shim;
using TalneNia;

namespace LandaRia.TV
{
    public class ShowDetailsPopup : IScreenPlugin, UiButtonList.IUiButtonListCallback, SkinHelper.IGetImageCallback, IPluginCallback
    {
        /// <summary>
        /// Set at the start of Initialise, so Activate builds the skin, args and buttons only once,
        /// however many times the popup is reactivated.
        /// </summary>
        private bool initialised;
        private ScheduledRecording existingScheduledRecording;
        private RecurringRecording existingRecurringRecording;
        private UiStatic popupBackground;
        private SkinHelper skinHelper;
        /// <summary>
        /// Holds the last command passed to HandleCommand. PluginCallback uses it to tell a reply
        /// from the Manage list apart from a reply from the archive-directory list, since both come
        /// from a SimpleListPopup.
        /// </summary>
        private string lastButton = "";
        private EPGEvent epgEvent;
        private UiButtonList buttonList;
        private IPluginCallback callback;
        /// <summary>
        /// When set, Close and Escape reactivate this plugin instead of passing null to
        /// ActivatePopup.
        /// </summary>
        private IScreenPlugin returnToPlugin;
        /// <summary>
        /// Set by GetImage or by the background metadata download, and cleared by NeedsRendering
        /// after it pushes the args to the background again.
        /// </summary>
        private bool refreshArtwork;
        private Hashtable args;
        /// <summary>
        /// When this list is not null, the next NeedsRendering pass offers it in a
        /// MetadataSelectorPopup, or shows a message if it is empty, and then sets it back to null.
        /// </summary>
        private List<MetadataSearchResult> results;
        private static string NewLine = Environment.NewLine;
        private bool showingCastAndCrew = false;
        private List<string> descriptionPages = new List<string>();
        private int descriptionPageIndex = 0;
        /// <summary>
        /// Read only while Initialise builds the buttons. In this mode Play, Resume, Record, Quick
        /// Record, Find All for new events, Watch and Listen are left out.
        /// </summary>
        private bool overVideoMode = false;
        /// <summary>
        /// Volatile because DownloadMetaData sets it on a task thread, while NeedsRendering reads
        /// and clears it on the render path.
        /// </summary>
        private volatile bool reloadArgs;

        /// <summary>
        /// If the recording has a nonzero OID it is reloaded by OID, and the reloaded copy replaces
        /// the one passed in only when the load returns an object.
        /// </summary>
        public ShowDetailsPopup(EPGEvent epgEvent, ScheduledRecording existingScheduledRecording)
        {
            Logger.Debug("ShowDetailsPopup()");

            if ((existingScheduledRecording != null) && (existingScheduledRecording.OID != 0))
            {
                /* re can have multiple schedules displaying this object - better reload just 
                 * in case its changed since this object was loaded
                 */
                ScheduledRecording refreshedScheduledRecording = ScheduledRecording.LoadByOID(existingScheduledRecording.OID);
                if (refreshedScheduledRecording != null)
                {
                    existingScheduledRecording = refreshedScheduledRecording;
                }
            }
            this.epgEvent = epgEvent;
            this.existingScheduledRecording = existingScheduledRecording;
            // With no event given, the event is rebuilt from the recording's cached event details,
            // so LoadArgs and GetImage take the event branch and not the recording-only branch.
            if (this.epgEvent == null)
            {
                this.epgEvent = EPGEvent.Parse(existingScheduledRecording.CachedEventDetails);
            }
        }

        /// <summary>
        /// This constructor does not reload the recurring recording. When epgEvent is null,
        /// LoadArgs and GetImage fall through to their recurring-recording branches.
        /// </summary>
        public ShowDetailsPopup(EPGEvent epgEvent, RecurringRecording existingRecurringRecording)
        {
            Logger.Debug("ShowDetailsPopup()2");
            this.epgEvent = epgEvent;
            this.existingRecurringRecording = existingRecurringRecording;
        }

        /// <summary>
        /// Must be called before the first Activate, because Initialise reads the flag only once,
        /// when it builds the button list.
        /// </summary>
        public void OverVideoMode()
        {
            overVideoMode = true;
        }

        public void SetReturnToPlugin(IScreenPlugin returnToPlugin)
        {
            this.returnToPlugin = returnToPlugin;
        }
        /// <summary>
        /// Rebuilds args from the event, or failing that from the scheduled or recurring recording,
        /// resets the description pages and returns the channel it resolved. It reads skinHelper,
        /// so it can only run once Initialise has created that helper. Initialise, NeedsRendering
        /// and GetImage all call it.
        /// </summary>
        private Channel LoadArgs()
        {
            // "@buttonCount" is written by Initialise after the first LoadArgs, so it is carried
            // over here. Otherwise the rebuilds done from NeedsRendering or GetImage would lose
            // it.
            string buttonCount = null;
            if (args != null)
            {
                if (args.ContainsKey("@buttonCount"))
                {
                    buttonCount = args["@buttonCount"] as string;
                }
            }
            args = new Hashtable();
            if (buttonCount != null)
            {
                args["@buttonCount"] = buttonCount;
            }
            // These defaults make the keys exist even when no event is known, so the skin always
            // finds them.
            args["@genre"] = "";
            args["@genreBracketed"] = "";
            args["@audio"] = "";
            args["@quality"] = "";
            args["@aspect"] = "";
            args["@starRating"] = "";
            args["@rating"] = "";
            args["@originalAirDate"] = "";
            args["@firstRun"] = true;
            args["@significance"] = "";
            args["@hasCastCrew"] = false;
            
            if (epgEvent != null)
            {
                string subtitle = epgEvent.Subtitle;
                // When the episode is nonzero, the subtitle gets a zero-padded prefix. For
                // example, season 3 episode 7 with subtitle "Pilot" becomes "(S03E07) Pilot".
                if (epgEvent.Episode != 0)
                {
                    subtitle = "(S" + epgEvent.Season.ToString("D2") + "E" + epgEvent.Episode.ToString("D2") + ") " + subtitle;
                }
                // For a UniqueID starting "MV" with a January 1 air date, the year is appended
                // straight after the subtitle with no space, e.g. "Pilot(Released: 1999)".
                if (epgEvent.OriginalAirDate!=DateTime.MinValue && epgEvent.UniqueID.StartsWith("MV") && epgEvent.OriginalAirDate.Month==1 && epgEvent.OriginalAirDate.Day==1)
                {
                    subtitle = subtitle + "(Released: " + epgEvent.OriginalAirDate.Year.ToString() + ")";
                }
                args["@title"] = epgEvent.Title;
                args["@subtitle"] = subtitle;
                args["@description"] = epgEvent.Description;
                if (epgEvent.OriginalAirDate != DateTime.MinValue)
                {
                    string suffix = NewLine + NewLine + LanguageServices.GetInstance().GetTranslation("Originally aired:") + " " + epgEvent.OriginalAirDate.ToShortDateString();
                    // The "Originally aired" line is appended to "@description" only when the ID
                    // does not start with "MV" and the date is not January 1. For a 14 March air
                    // date the description gains two newlines and the translated label with the
                    // short date.
                    if (epgEvent.UniqueID.StartsWith("MV") || (epgEvent.OriginalAirDate.Day == 1 && epgEvent.OriginalAirDate.Month == 1))
                    {
                      suffix = " (Released: " + epgEvent.OriginalAirDate.Year.ToString() + ")";
                    }
                    else
                    {
                      args["@description"] = args["@description"] + suffix;
                    }
                }
                // "@subtitleDescription" is the plain description, or the subtitle, a blank line
                // and then the description when the subtitle is not empty.
                args["@subtitleDescription"] = epgEvent.Description;
                if (subtitle != null && subtitle != "")
                {
                    args["@subtitleDescription"] = subtitle + ShowDetailsPopup.NewLine + ShowDetailsPopup.NewLine + epgEvent.Description;
                }
                
                args["@genre"] = "";
                args["@genreBracketed"] = "";
                args["@genreBracketedWithSignificance"] = "";
                args["@descriptionWithGenre"] = epgEvent.Description;
                
                if (epgEvent.Cast.Count > 0 || epgEvent.Crew.Count > 0)
                {
                    args["@hasCastCrew"] = true;
                }

                // Genres arrive separated by semicolons and are shown separated by commas. For
                // example, "Drama;Comedy" gives "@genre" = "Drama,Comedy", "@genreBracketed" =
                // "(Drama,Comedy)", and with significance "Premiere" it gives "Premiere
                // (Drama,Comedy)".
                if (epgEvent.EncodedGenres.Length > 0)
                {
                    args["@genre"] = epgEvent.EncodedGenres.Replace(';', ',');
                    args["@genreBracketed"] = "(" + epgEvent.EncodedGenres.Replace(';', ',') + ")";
                    if (epgEvent.Significance != "")
                    {
                        args["@genreBracketedWithSignificance"] = epgEvent.Significance + " (" + epgEvent.EncodedGenres.Replace(';', ',') + ")";
                    }
                    else
                    {
                        args["@genreBracketedWithSignificance"] = "(" + epgEvent.EncodedGenres.Replace(';', ',') + ")";
                    }
                    args["@descriptionWithGenre"] = epgEvent.Description + ShowDetailsPopup.NewLine + ShowDetailsPopup.NewLine + "(" + epgEvent.EncodedGenres.Replace(';', ',') + ")";
                }

				// For "MV" IDs dated January 1 or December 31, the local-time year is appended to
				// the significance-and-genre string. Converting December 31 to local time can move
				// it into the next year, so the year shown can differ from the date's UTC year.
				if (epgEvent.UniqueID.StartsWith("MV") && ((epgEvent.OriginalAirDate.Month == 1 && epgEvent.OriginalAirDate.Day == 1)|| (epgEvent.OriginalAirDate.Month == 12 && epgEvent.OriginalAirDate.Day == 31)))
				{
					if (args.ContainsKey("@genreBracketedWithSignificance"))
					{
						args["@genreBracketedWithSignificance"] = args["@genreBracketedWithSignificance"] + " (" + epgEvent.OriginalAirDate.ToLocalTime().Year.ToString() + ")";
					}
				}

				args["@audio"] = epgEvent.Audio;
                args["@quality"] = epgEvent.Quality;
                args["@aspect"] = epgEvent.Aspect;
                args["@starRating"] = epgEvent.StarRating;
                args["@firstRun"] = epgEvent.FirstRun;
                args["@rating"] = epgEvent.Rating;
                args["@significance"] = epgEvent.Significance;
                if (epgEvent.OriginalAirDate != DateTime.MinValue)
                {
                    args["@originalAirDate"] = epgEvent.OriginalAirDate.ToShortDateString();
                }
                // The duration is rounded to whole minutes and followed by the translated "min".
                // For example, a span of 44.6 minutes shows as "45 min".
                TimeSpan span = new TimeSpan(epgEvent.EndTime.Ticks - epgEvent.StartTime.Ticks);
                args["@minutes"] = Math.Round(span.TotalMinutes).ToString() + " " + skinHelper.GetTranslation("min");
                args["@period"] = DateHelper.GetPeriodDescription(epgEvent.StartTime, epgEvent.EndTime);
                args["@epgEvent"] = epgEvent;
            }
            else if (existingScheduledRecording != null)
            {
                // Without an event, only the name and time span are known, so every description
                // key is blank.
                args["@title"] = existingScheduledRecording.Name;
                args["@subtitle"] = "";
                args["@description"] = "";
                args["@descriptionWithGenre"] = "";
                args["@subtitleDescription"] = "";
                TimeSpan span = new TimeSpan(existingScheduledRecording.EndTime.Ticks - existingScheduledRecording.StartTime.Ticks);
                args["@minutes"] = Math.Round(span.TotalMinutes).ToString() + " " + skinHelper.GetTranslation("min");
                args["@period"] = DateHelper.GetPeriodDescription(existingScheduledRecording.StartTime, existingScheduledRecording.EndTime);
            }
            else if (existingRecurringRecording != null)
            {
                // The recurring recording supplies its own period text, where the other two
                // branches use DateHelper.
                args["@title"] = existingRecurringRecording.EPGTitle;
                args["@subtitle"] = "";
                args["@description"] = "";
                args["@descriptionWithGenre"] = "";
                args["@subtitleDescription"] = "";
                TimeSpan span = new TimeSpan(existingRecurringRecording.EndTime.Ticks - existingRecurringRecording.StartTime.Ticks);
                args["@minutes"] = Math.Round(span.TotalMinutes).ToString() + " " + skinHelper.GetTranslation("min");
                args["@period"] = existingRecurringRecording.PeriodDescription;
            }
            if (existingScheduledRecording != null)
            {
                // A filename is exposed only while the recording is in progress or ready, which
                // are the states that can be played.
                if (existingScheduledRecording.Status == RecordingStatus.Recording || existingScheduledRecording.Status == RecordingStatus.Ready)
                {
                    args["@filename"] = existingScheduledRecording.Filename;
                }
            }
            // The channel is looked up in this order: the event's channel OID, then the recurring
            // recording's channel, then a name match against all channels for a scheduled
            // recording, then a placeholder.
            Channel channel = null;
            if (epgEvent != null)
            {
                channel = Channel.LoadByOID(epgEvent.ChannelOID);
            }
            if ((channel == null) && (existingRecurringRecording != null))
            {
                channel = existingRecurringRecording.Channel;
            }
            if ((channel == null) && (existingScheduledRecording != null))
            {
                // Possible issue where scheduled but not complete recording outlives channel, however falling back on name is probably close enough
                IList<Channel> channels = Channel.LoadAll();
                foreach (Channel foundChannel in channels)
                {
                    // The names are compared case-insensitively by lowering both sides, and the
                    // first channel that matches wins.
                    if (foundChannel.Name.ToLower() == existingScheduledRecording.ChannelName.ToLower())
                    {
                        channel = foundChannel;
                        break;
                    }
                }
            }
            if (channel == null)
            {
                // The placeholder is never saved. It is named "Unknown" unless one of the
                // recordings supplies a channel name.
                channel = new Channel();
                channel.Name = "Unknown";
                if (existingScheduledRecording != null)
                {
                    channel.Name = existingScheduledRecording.ChannelName;
                }
                else if (existingRecurringRecording != null)
                {
                    channel.Name = existingRecurringRecording.ChannelName;
                }
            }
            args["@channelNumberName"] = channel.FormattedNumber + " - " + channel.Name;
            args["@channelName"] = channel.Name;
            args["@channelNumber"] = channel.FormattedNumber;
            // If the channel cache has no icon, a second lookup is made by channel name.
            // "@hasChannelIcon" tells the skin whether either lookup found one.
            SKBitmap channelIcon = NorveRix.Utility.ChannelIconCache.GetIcon(channel);
            if (channelIcon == null)
            {
                channelIcon = NorveRix.Utility.ChannelIconCache.GetOtherChannelIcon(channel.Name);
            }
            args["@channelIcon"] = channelIcon;
            if (channelIcon == null)
            {
                args["@hasChannelIcon"] = false;
            }
            else
            {
                args["@hasChannelIcon"] = true;
            }
            if (existingScheduledRecording != null && existingScheduledRecording.Status == RecordingStatus.Failed)
            {
                // A failed recording shows its translated failure reason first, marked with "***"
                // and followed by a blank line. This is added before paging, so the paging below
                // counts it as part of the text.
                args["@description"] = "***" + skinHelper.GetTranslation(existingScheduledRecording.FailureReason) + NewLine + NewLine + (string)args["@description"];
            }

            // The full text starts as a single page, and it is replaced by the paged list only
            // when paging gives more than one page.
            string finalText = (string)args["@description"];
            descriptionPages.Clear();
            descriptionPageIndex = 0;
            descriptionPages.Add(finalText);

            RectangleF mapped = skinHelper.GetActualElementRectangle("ScheduleRecording");
            RectangleF nameRect = skinHelper.GetNamedSubElementRect("ScheduleRecording", "description");
            // Sub-element sizes are percentages of the screen. A 100 by 100 description area skips
            // paging, because the whole text is taken to fit.
            if (nameRect.Width != 100 || nameRect.Height != 100)
            {
                SizeF size = SkinHelper.GetScreenSize();
                // This turns percentages into pixels. For example, on a 1920 by 1080 screen, a 40
                // by 30 area gives a 768 by 324 rectangle for the "DefaultSmall" font.
                float w = size.Width / 100f * nameRect.Width;
                float h = size.Height / 100f * nameRect.Height;
                SKPaint font = skinHelper.GetNamedFont("DefaultSmall");
                TextHelper textHelper = new TextHelper();
                List<string> results = textHelper.PageText(finalText, new SKRect(0, 0, w, h), font);

                if (results.Count > 1)
                {
                    descriptionPages = results;
                    args["@description"] = results[0];
                }
            }

            if (epgEvent != null)
            {
                // The cast and crew pages are built with the same rectangle as the description
                // pages and are appended after them, so Right moves from the description into the
                // credits.
                if (epgEvent.Cast.Count > 0 || epgEvent.Crew.Count > 0)
                {
                    args["@hasCastCrew"] = true;

                    Dictionary<string, List<string>> castCollection = new Dictionary<string, List<string>>();

                    foreach (string castMember in epgEvent.Cast)
                    {
                        // Entries are expected as "Role:Name". "Actor:Jane Doe" files "Jane Doe"
                        // under "Actor". Any entry that does not split into exactly two parts is
                        // skipped, so an entry with no colon or with a second colon is ignored.
                        string[] keyAndValue = castMember.Split(':');

                        if (keyAndValue.Length == 2)
                        {
                            string key = keyAndValue[0];
                            string value = keyAndValue[1];

                            if (!castCollection.ContainsKey(key))
                            {
                                castCollection[key] = new List<string>();
                            }
                           
                            castCollection[key].Add(value);
                        }
                    }

                    foreach (string crewMember in epgEvent.Crew)
                    {
                        string[] keyAndValue = crewMember.Split(':');

                        if (keyAndValue.Length == 2)
                        {
                            string key = keyAndValue[0];
                            string value = keyAndValue[1];

                            if (!castCollection.ContainsKey(key))
                            {
                                castCollection[key] = new List<string>();
                            }

                            castCollection[key].Add(value);
                        }
                    }

                    string castCrewDescription = "";

                    // Roles are written in this fixed order, and any role not listed here is left
                    // out of the text. For example, "Producer" entries never appear unless no
                    // listed role matched at all.
                    castCrewDescription = this.AddCastCrewDescription(castCrewDescription, "Host", castCollection);
                    castCrewDescription = this.AddCastCrewDescription(castCrewDescription, "Narrator", castCollection);
                    castCrewDescription = this.AddCastCrewDescription(castCrewDescription, "Contestant", castCollection);
                    castCrewDescription = this.AddCastCrewDescription(castCrewDescription, "Anchor", castCollection);
                    castCrewDescription = this.AddCastCrewDescription(castCrewDescription, "Actor", castCollection);
                    castCrewDescription = this.AddCastCrewDescription(castCrewDescription, "Guest", castCollection);
                    castCrewDescription = this.AddCastCrewDescription(castCrewDescription, "Guest Star", castCollection);
                    castCrewDescription = this.AddCastCrewDescription(castCrewDescription, "Voice", castCollection);
                    castCrewDescription = this.AddCastCrewDescription(castCrewDescription, "Guest Voice", castCollection);
                    castCrewDescription = this.AddCastCrewDescription(castCrewDescription, "Executive Producer", castCollection);
                    castCrewDescription = this.AddCastCrewDescription(castCrewDescription, "Director", castCollection);
                    castCrewDescription = this.AddCastCrewDescription(castCrewDescription, "Writer", castCollection);

                    // If no listed role was present, the raw cast entries are joined with commas
                    // as they stand, role prefixes included. Crew entries are not part of this
                    // fallback.
                    if (castCrewDescription == "")
                    {
                        foreach (string castMember in epgEvent.Cast)
                        {
                            if (castCrewDescription != "")
                            {
                                castCrewDescription += ", ";
                            }
                            castCrewDescription += castMember;
                        }
                    }

                    SizeF size = SkinHelper.GetScreenSize();
                    float w = size.Width / 100f * nameRect.Width;
                    float h = size.Height / 100f * nameRect.Height;
                    SKPaint font = skinHelper.GetNamedFont("DefaultSmall");
                    TextHelper textHelper = new TextHelper();

                    // For example, two description pages followed by one credits page give page
                    // indices 0 to 2 for Left and Right to move across.
                    List<string> castSubText = textHelper.PageText(castCrewDescription, new SKRect(0, 0, w, h), font);

                    foreach (string pageOfText in castSubText)
                    {
                        this.descriptionPages.Add(pageOfText);
                    }
                }
            }

            // "@title" is missing only when no event and no recording was supplied. Only when it
            // is present does the skin get this object as the image source, which leads it to
            // GetImage.
            if (args.ContainsKey("@title"))
            {
                args["@previewImage"] = this;
            }
            return channel;
        }

        /// <summary>
        /// Appends one role's people to the running text and returns the result. A role with no
        /// entries returns the text unchanged. A second role is separated from the first by a blank
        /// line.
        /// </summary>
        private string AddCastCrewDescription(string baseDescription, string role, Dictionary<string,List<string>> castCollection)
        {
            if (castCollection.ContainsKey(role))
            {
                if (baseDescription != "")
                {
                    baseDescription = baseDescription + NewLine + NewLine;
                }

                List<string> people = castCollection[role];

                // One person gives "Director: A", and several give "Actors: A, B, C". The plural
                // is made by adding "s" to the role name.
                if (people.Count == 1)
                {
                    baseDescription = baseDescription + role + ": ";
                }
                else
                {
                    baseDescription = baseDescription + role + "s: ";
                }

                int descriptionBuildIndex = 0;

                foreach (string person in people)
                {
                    if (descriptionBuildIndex > 0)
                    {
                        baseDescription += ", ";
                    }
                    descriptionBuildIndex++;

                    baseDescription += person;
                }
            }

            return baseDescription;
        }

        /// <summary>
        /// Runs once from Activate. It builds the skin and args, then chooses the buttons from the
        /// recording type and status, the overVideoMode flag and whether the event is airing now.
        /// </summary>
        private void Initialise()
        {
            this.initialised = true;
            // The skin helper must exist before LoadArgs, which uses it for translations, fonts
            // and element rectangles.
            this.skinHelper = new SkinHelper("Popups\\EventDetails.xml");

            Channel channel = this.LoadArgs();
            List<string> list = new List<string>();
            // "Close" is always the first button, so it is the one selected when the list opens.
            list.Add("Close");
            if (this.existingScheduledRecording != null)
            {
                if (this.existingScheduledRecording.Status == RecordingStatus.Ready || this.existingScheduledRecording.Status == RecordingStatus.Recording)
                {
                    if (!this.overVideoMode)
                    {
                        list.Add("Play");
                        int endOfFileStreamPosition = 0;
                        // Resume is offered only when a position is stored and more than 15 units
                        // remain before the stored end. For example, position 100 with end 110
                        // leaves 10, so only Play is offered.
                        int playbackPosition = PlaybackPositionHelper.GetPlaybackPosition(this.existingScheduledRecording.Filename, out endOfFileStreamPosition);
                        if (playbackPosition != 0 && (endOfFileStreamPosition - playbackPosition) > 15)
                        {
                            list.Add("Resume");
                        }
                    }
                }
                else if (this.existingScheduledRecording.Status == RecordingStatus.Conflict)
                {
                    list.Add("Resolve");
                }

                // Scheduled or in-progress recordings can be updated and cancelled. Every other
                // status gets Delete.
                if (this.existingScheduledRecording.Status == RecordingStatus.Scheduled || this.existingScheduledRecording.Status == RecordingStatus.Recording)
                {
                    list.Add("Update");
                }

                if (this.existingScheduledRecording.Status == RecordingStatus.Scheduled || this.existingScheduledRecording.Status == RecordingStatus.Recording)
                {
                    list.Add("Cancel");
                }
                else
                {
                    list.Add("Delete");
                }

                if (this.existingScheduledRecording.Status == RecordingStatus.Ready)
                {
                    list.Add("Manage");
                }

                // "Find All" needs a stored event with a positive OID.
                if (epgEvent != null && epgEvent.OID > 0)
                {
                    list.Add("Find All");
                }
            }
            else if (this.existingRecurringRecording != null)
            {
                // A recurring recording always gets Update, Cancel and Find All, plus one toggle
                // that matches its Enabled flag.
                list.Add("Update");
                list.Add("Cancel");
                list.Add("Find All");
                if (this.existingRecurringRecording.Enabled)
                {
                    list.Add("Disable");
                }
                else
                {
                    list.Add("Enable");
                }
            }
            else
            {
                if (!this.overVideoMode)
                {
                    // Event times are compared with UtcNow, so the event's EndTime is treated as
                    // UTC. Quick Record is offered only before the event ends.
                    if (this.epgEvent.EndTime > DateTime.UtcNow)
                    {
                        list.Add("Quick Record");
                    }
                    list.Add("Record");

                    if (epgEvent != null && epgEvent.OID > 0)
                    {
                        list.Add("Find All");
                    }
                }
            }

            DateTime now = DateTime.Now.ToUniversalTime();
            // Watch is offered only for an event on the air right now, with no scheduled
            // recording, and not in over-video mode.
            if ((epgEvent != null) && (epgEvent.StartTime <= now) && (epgEvent.EndTime > now) && this.existingScheduledRecording == null && !overVideoMode)
            {
                list.Add("Watch");
                bool isAudioOnly = true;
                // The channel counts as audio-only unless some mapping has a service type other
                // than 2 or 10. A channel with no mappings therefore also gets Listen.
                foreach (ChannelMapping channelMapping in channel.Mappings)
                {
                    if (channelMapping.serviceType != 2 && channelMapping.serviceType != 10)
                    {
                        isAudioOnly = false;
                        break;
                    }
                }
                if (isAudioOnly)
                {
                    list.Add("Listen");
                }
            }
            // The button count is stored after LoadArgs has built args, which is why LoadArgs
            // keeps this key when it rebuilds the table.
            this.args["@buttonCount"] = list.Count.ToString();
            this.popupBackground = new UiStatic("ScheduleRecording", this.args, this.skinHelper);
            // The button list reports presses back through HandleButtonCommand, because this
            // object is passed as its callback.
            this.buttonList = new UiButtonList("PopupLeftButtonNormal", "PopupLeftButtonSelected", list, this.skinHelper, this);
        }

        public string GetName()
        {
            return "ShowDetailsPopup";
        }

        public string GetDescription()
        {
            return this.GetName();
        }

        /// <summary>
        /// The first Activate does the full build. Later activations reuse the existing state
        /// without reloading args.
        /// </summary>
        public void Activate()
        {
            if (!this.initialised)
            {
                this.Initialise();
            }
        }
        /// <summary>
        /// Nothing is released here. State stays in place so the popup can be reactivated, for
        /// example through SetReturnToPlugin on another popup.
        /// </summary>
        public void Deactivate()
        {
        }

        public bool NeedsRendering()
        {
            if (this.refreshArtwork)
            {
                // The flag is cleared before LoadArgs runs, so a change flagged by the download
                // task during the reload is kept for the next pass.
                if (this.reloadArgs)
                {
                    this.reloadArgs = false;
                    this.LoadArgs();
                }
                this.args["@refresh_date"] = DateTime.Now.ToString();
                this.popupBackground.Args = this.args;
                this.popupBackground.NeedsRendering();
                this.refreshArtwork = false;
                return true;
            }
            else if (this.results != null)
            {
                // An empty result list gives a message naming the event title, which assumes
                // epgEvent is set whenever results are.
                if (this.results.Count > 0)
                {
                    List<object> list = new List<object>();
                    
                    /* control filtering order on result list */
                    foreach (MetadataSearchResult m in results)
                    {
                        list.Add(m);
                    }
                    MetadataSelectorPopup msep = new MetadataSelectorPopup(list);
                    msep.SetPluginCallback(this);
                    PluginHelperFactory.GetPluginHelper().ActivatePopup(msep);
                }
                else
                {
                    PluginHelperFactory.GetPluginHelper().ShowMessage("No shows could be found matching: " + this.epgEvent.Title);
                }
                // Clearing the list makes sure the selector or message appears only once per
                // result set.
                results = null;
            }
            // After the selector branch, the return value comes only from the button list.
            return this.buttonList.NeedsRendering();
        }

        public List<UiElement> GetRenderList()
        {
            List<UiElement> list = new List<UiElement>();
            list.AddRange(this.popupBackground.GetRenderList());
            list.AddRange(this.buttonList.GetRenderList());
            return list;
        }

        /// <summary>
        /// Buttons get the first chance at a click. Other clicks are matched to named skin
        /// sub-elements, and the left and right action areas become Left and Right key presses that
        /// turn description pages.
        /// </summary>
        public bool OnClick(PointF location)
        {
            if (this.buttonList.OnClick(location))
            {
                return true;
            }

            string element = this.skinHelper.GetNamedSubElementAtPoint("ScheduleRecording", location);
            switch (element)
            {
                // A click on the artwork is recognised but does nothing.
                case "Artwork":
                    break;
                case "ActionLeft":
                    this.OnKeyDown(new KeyEventArgs(Keys.Left));
                    break;
                case "ActionRight":
                    this.OnKeyDown(new KeyEventArgs(Keys.Right));
                    break;
            }
            // Clicks outside the buttons always return false, even when they turned a page.
            return false;
        }

        public bool OnDblClick(PointF location)
        {
            return false;
        }

        /// <summary>
        /// Runs one command, given by a button name, a key mapping or a reply from a child popup.
        /// It returns false only for names it does not know. Many cases assume the matching
        /// recording field is set, and the buttons built in Initialise keep to this.
        /// </summary>
        public bool HandleCommand(string command)
        {
            bool commandHandled = true;
            // Recorded before the switch, so a later PluginCallback can see which command opened
            // the list popup that is replying.
            this.lastButton = command;
            switch (command)
            {
                // The callback receives "DropOut" on close, while most other actions that leave
                // the popup send "Out".
                case "Close":
                case "Escape":
                    if (returnToPlugin != null)
                    {
                        PluginHelperFactory.GetPluginHelper().ActivatePopup(returnToPlugin);
                    }
                    else
                    {
                        PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                    }
                    if (this.callback != null)
                    {
                        this.callback.PluginCallback(this, "DropOut", null);
                    }
                    break;
                case "Thumbnails":
                    // Thumbnail generation needs a saved recording, so it is skipped without one.
                    if (existingScheduledRecording == null)
                    {
                        break;
                    }
                    TalneNia.RecordingServiceProxy.GetInstance().GenerateThumbnails(existingScheduledRecording.OID);
                    break;
                case "Forget":
                    {
                        // Forget clears only the UniqueID inside the cached event details and
                        // saves the recording. This is also the ID that the conflict filter in
                        // Find All compares.
                        var forgottenDetails = EPGEvent.Parse(existingScheduledRecording.CachedEventDetails);
                        Logger.Debug("Forgetting '" + forgottenDetails.UniqueID + "'");
                        forgottenDetails.UniqueID = "";
                        existingScheduledRecording.CachedEventDetails = forgottenDetails.ToString();
                        existingScheduledRecording.Save();
                        break;
                    }
                case "Resolve":
                    // The conflict popup reports back to PluginCallback, where a "Reschedule"
                    // reply re-creates this recording.
                    ResolveConflictPopup pup = new ResolveConflictPopup(existingScheduledRecording.Name, existingScheduledRecording.ChannelOID ,existingScheduledRecording.StartTime, existingScheduledRecording.EndTime);
                    pup.SetPluginCallback(this);
                    PluginHelperFactory.GetPluginHelper().ActivatePopup(pup);
                    break;
                case "Quick Record":
                    // A null result from ScheduleRecording is treated as a conflict. Success
                    // notifies the session so recording lists reload.
                    if (ScheduleHelperFactory.GetScheduleHelper().ScheduleRecording(epgEvent, RecordingQuality.Archive) != null)
                    {
                        EventBus.GetInstance().NotifyClient(NorveRix.Utility.SessionHelper.GetSID(), "RELOAD_RECORDINGS");
                        
                    }
                    else
                    {
                        // conflict
                        ResolveConflictPopup pup2 = new ResolveConflictPopup(epgEvent.Title, epgEvent.ChannelOID, epgEvent.StartTime, epgEvent.EndTime);
                        pup2.SetPluginCallback(this);
                        PluginHelperFactory.GetPluginHelper().ActivatePopup(pup2);
                        // The return skips the close-and-notify step below because the conflict
                        // popup is now active.
                        if (this.callback != null)
                        {
                            this.callback.PluginCallback(this, "Out", null);
                        }
                        return true; // there is a seperate logical path for this case and we don't need the code below
                    }
                    // Reached only after a successful schedule, which closes the popup and tells
                    // the callback "Out".
                    PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                    if (this.callback != null)
                    {
                        this.callback.PluginCallback(this, "Out", null);
                    }
                    break;
                case "Enable":
                    // Enable and Disable save the changed flag and then ask the callback to reload
                    // recurring recordings.
                    if (existingRecurringRecording != null)
                    {
                        existingRecurringRecording.Enabled = true;
                        existingRecurringRecording.Save();
                    }
                    PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                    if (this.callback != null)
                    {
                        this.callback.PluginCallback(this, "ReloadRecurring", null);
                    }
                    break;
                case "Disable":
                    if (existingRecurringRecording != null)
                    {
                        existingRecurringRecording.Enabled = false;
                        existingRecurringRecording.Save();
                    }
                    PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                    if (this.callback != null)
                    {
                        this.callback.PluginCallback(this, "ReloadRecurring", null);
                    }
                    break;
                case "Watch":
                    // The channel is loaded again by the event's channel OID instead of using the
                    // one LoadArgs resolved.
                    PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                    PluginHelperFactory.GetPluginHelper().PlayLiveTV(Channel.LoadByOID(epgEvent.ChannelOID));
                    if (this.callback != null)
                    {
                        this.callback.PluginCallback(this, "Watch", null);
                    }
                    break;
                case "Find All":
                    {
                        // The search terms come from the event title, or from the recurring
                        // recording's title or its advanced rules. Results from advanced rules
                        // take priority over a partial name search, which in turn takes priority
                        // over an exact name match.
                        string title = "";
                        bool titlePartialSearch = false;
                        List<EPGEvent> events = null;
                        if (epgEvent != null)
                        {
                            title = epgEvent.Title;
                        }
                        else if (existingRecurringRecording != null && existingRecurringRecording.EPGTitle != null)
                        {
                            title = existingRecurringRecording.EPGTitle;

                            if (existingRecurringRecording.AdvancedRules != null && existingRecurringRecording.AdvancedRules.StartsWith("KEYWORD"))
                            {
                                // Skipping 9 characters removes the prefix "KEYWORD: ". For
                                // example, "KEYWORD: news" searches for "news" with a partial
                                // match.
                                title = existingRecurringRecording.AdvancedRules.Substring(9);
                                titlePartialSearch = true;
                            }
                            else if (existingRecurringRecording.AdvancedRules != null)
                            {
                                EPGManager epgManager = EPGManager.GetInstance();
                                Channel channel = null;
                                if (existingRecurringRecording.ChannelOID != 0)
                                {
                                    channel = Channel.LoadByOID(existingRecurringRecording.ChannelOID);
                                }
                                events = epgManager.LoadListingByAdvancedRules(channel, existingRecurringRecording.AdvancedRules);
                            }
                        }
                    
                        List<EPGEvent> matchingshows = null;
                        if (events != null)
                        {
                            matchingshows = events;
                        }
                        else if (titlePartialSearch)
                        {
                            matchingshows = EPGEvent.LoadByNameLike(title);
                        }
                        else
                        {
                            matchingshows = EPGEvent.LoadByName(title);
                        }
                        // by popular request - on conflicts we just want to see shows on the SAME channel which cause the conflict
                        // filter out everything else
                        if ((existingScheduledRecording != null) &&
                            (existingScheduledRecording.Status == RecordingStatus.Conflict) &&
                            (epgEvent.UniqueID != null) &&
                            (epgEvent.UniqueID != ""))
                        {
                            Logger.Debug("'Find All' on conflict showing filter list for " + epgEvent.Title + " (" + epgEvent.UniqueID + ")");
                            // Only events whose UniqueID equals this event's UniqueID are kept.
                            List<EPGEvent> conflictFilteredEvents = new List<EPGEvent>();
                            foreach (EPGEvent _epgEvent in matchingshows)
                            {
                                if (_epgEvent.UniqueID == epgEvent.UniqueID)
                                {
                                    conflictFilteredEvents.Add(_epgEvent);
                                }
                            }
                            matchingshows = conflictFilteredEvents;
                        }
                        
                        // If nothing matches, a message is shown and the current popup stays open.
                        if (matchingshows.Count == 0)
                        {
                            PluginHelperFactory.GetPluginHelper().ShowMessage("No other matching shows found.");
                            break;
                        }
                        PluginHelperFactory.GetPluginHelper().ActivatePopup(new FindAllPopup(title, matchingshows));
                        break;
                    }
                case "Listen":
                    // Same shape as Watch, but it plays only the channel's audio and tells the
                    // callback "Out".
                    PluginHelperFactory.GetPluginHelper().ActivatePopup((IScreenPlugin)null);
                    PluginHelperFactory.GetPluginHelper().PlayChannelAudio(Channel.LoadByOID(epgEvent.ChannelOID));
                    if (this.callback != null)
                    {
                        this.callback.PluginCallback(this, "Out", null);
                    }
                    break;
                case "Play":
                    // requery existing recording from LandaRia - we may have all lot of info on the recording, since the screen was created
                    if (existingScheduledRecording != null && existingScheduledRecording.OID != 0)
                    {
                        /* re can have multiple schedules displaying this object - better reload just 
                         * in case its changed since this object was loaded
                         */
                        ScheduledRecording refreshedScheduledRecording = ScheduledRecording.LoadByOID(existingScheduledRecording.OID);
                        if (refreshedScheduledRecording != null)
                        {
                            existingScheduledRecording = refreshedScheduledRecording;
                        }
                    }
                    // Client mode is on for a client whose identifier contains "WebClient" or when
                    // the ClientMode setting is set. In client mode, playback does not need the
                    // file to exist locally.
                    bool clientMode = false;
                    if (PluginHelperFactory.GetPluginHelper().GetClientIdentifier().Contains("WebClient"))
                    {
                        clientMode = true;
                    }
                   
                    if (SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ClientMode", false))
                    {
                        clientMode = true;
                    }
                    PluginHelperFactory.GetPluginHelper().ActivatePopup((IScreenPlugin)null);
                    // When the file is missing and client mode is off, nothing plays and no
                    // message is shown, but the callback still receives "Out".
                    if (existingScheduledRecording != null && (File.Exists(existingScheduledRecording.Filename) || clientMode))
                    {
                        if (existingScheduledRecording.Status == RecordingStatus.Ready && existingScheduledRecording.FailureReason != null && existingScheduledRecording.FailureReason.Contains("restarted during recording"))
                        {
                            // attempted playback on a recording in ready state that had its status changed by the backend because it was interupted
                            // no playback position stored for this recording - so just play it, but don't store position
                            PluginHelperFactory.GetPluginHelper().PlayVideoFile(existingScheduledRecording.Filename);
                        }
                        else if (PluginHelperFactory.GetPluginHelper().PlayVideoFile(existingScheduledRecording.Filename)==false)
                        {
                            PluginHelperFactory.GetPluginHelper().ShowMessage("Playback failed");
                        }
                    }
                    if (this.callback != null)
                    {
                        this.callback.PluginCallback(this, "Out", null);
                    }
                    break;
                case "Unwatch":
                    // Clearing the stored playback position marks the recording as not watched,
                    // and the session is told to reload recording lists.
                    if (existingScheduledRecording != null && File.Exists(existingScheduledRecording.Filename))
                    {
                        PlaybackPositionHelper.DeletePlaybackPosition(existingScheduledRecording.Filename);
                        EventBus.GetInstance().NotifyClient(NorveRix.Utility.SessionHelper.GetSID(), "RELOAD_RECORDINGS");
                    }
                    PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                    break;
                case "Watched":
				case "Seen It":
                    if (existingScheduledRecording != null && File.Exists(existingScheduledRecording.Filename))
                    {
                        // The full scheduled duration is stored as both position and end, with the
                        // last flag true. For example, a one-hour recording stores 3600 and 3600.
                        TimeSpan span = new TimeSpan(existingScheduledRecording.EndTime.Ticks - existingScheduledRecording.StartTime.Ticks);
                        int seconds = (int)span.TotalSeconds;
                        PlaybackPositionHelper.StorePlaybackPosition(existingScheduledRecording.Filename, seconds, seconds, true);
                        EventBus.GetInstance().NotifyClient(NorveRix.Utility.SessionHelper.GetSID(), "RELOAD_RECORDINGS");
                    }
                    PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                    break;
                case "Archive":
                    // Archiving needs a recording whose file exists locally, unless client mode is
                    // set.
                    if (existingScheduledRecording == null || (!File.Exists(existingScheduledRecording.Filename) && !SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ClientMode", false)))
                    {
                        break;
                    }
                    List<String> dirlist = new List<String>();
                    dirlist.Add("[Cancel - do nothing]");
                    dirlist.Add("Default");
                    String archivedirs = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ExtraRecordingDirectories", "none");
                    if (archivedirs != "none")
                    {
                        // The setting is split on '~' and only the even-indexed parts become
                        // choices, stopping at the first empty one. For example, "A~x~B~y" offers
                        // "A" and "B" after the Cancel and Default entries.
                        String[] dircolon = archivedirs.Split('~');
                        for (int i = 0; i < dircolon.Length; i = i + 2)
                        {
                            if (dircolon[i] == "")
                            {
                                break;
                            }
                            dirlist.Add(dircolon[i]);
                        }
                    }
                    // This list's reply reaches the last SimpleListPopup branch of PluginCallback,
                    // because lastButton is then "Archive", not "Manage".
                    SimpleListPopup dirListPopup = new SimpleListPopup("Popups\\SelectArchive.xml", dirlist);
                    dirListPopup.SetPluginCallback(this);
                    PluginHelperFactory.GetPluginHelper().ActivatePopup(dirListPopup);
                    break;
                case "Manage":
                    // The options depend on state. "Mark as not Watched" needs a stored last
                    // playback date, thumbnail generation needs no ".thumbnails" file beside the
                    // recording, and Forget needs a non-empty cached UniqueID.
                    List<String> manageopts = new List<String>();
                    manageopts.Add("Mark as Watched");
                    if (PlaybackPositionHelper.GetLastPlaybackDate(existingScheduledRecording.Filename) != DateTime.MinValue)
                    {
                        manageopts.Add("Mark as not Watched");
                    }
                    if (!File.Exists(Path.ChangeExtension(existingScheduledRecording.Filename, "thumbnails")))
                    {
                        manageopts.Add("Generate Thumbnails");
                    }
                    EPGEvent eventDetails = EPGEvent.Parse(existingScheduledRecording.CachedEventDetails);
                    if ((eventDetails != null) && (!string.IsNullOrEmpty(eventDetails.UniqueID)))
                    {
                        manageopts.Add("Forget");
                    }
                    manageopts.Add("Archive");
                    SimpleListPopup mgList = new SimpleListPopup(manageopts);
                    mgList.SetPluginCallback(this);
                    PluginHelperFactory.GetPluginHelper().ActivatePopup(mgList);
                    break;
                case "Resume":
                    {
                        // The stored position is passed to the player as "RESUME_FROM". For files
                        // that are not ".ts", it is also set through the playback proxy once
                        // playback has started.
                        PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                        if (existingScheduledRecording == null || (!File.Exists(existingScheduledRecording.Filename) && !SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ClientMode", false)))
                        {
                            break;
                        }
                        int endOfFileStreamPosition = 0;
                        int playbackPosition = PlaybackPositionHelper.GetPlaybackPosition(existingScheduledRecording.Filename, out endOfFileStreamPosition);
                        Hashtable extraParameters = new Hashtable();
                        extraParameters["RESUME_FROM"] = playbackPosition;
                        PluginHelperFactory.GetPluginHelper().PlayVideoFile(existingScheduledRecording.Filename, extraParameters);
                        if (!existingScheduledRecording.Filename.EndsWith(".ts"))
                        {
                            var playback = PluginHelperFactory.GetPluginHelper().GetPlaybackProxy();
                            playback?.SetPosition(playbackPosition);
                        }
                        break;
                    }
                case "Update":
                {
                    // A manual recurring recording with the "KEYWORD: " prefix opens the keyword
                    // editor, another manual one opens the manual editor, and others open the
                    // schedule editor. Each editor gets this popup's callback, not this popup.
                    if (this.existingRecurringRecording != null)
                    {
                        if (this.existingRecurringRecording.IsManualRecording)
                        {
                            if (existingRecurringRecording.AdvancedRules != null && existingRecurringRecording.AdvancedRules.StartsWith("KEYWORD: "))
                            {
                                var popup = new KeywordRecordingPopup(existingRecurringRecording);
                                popup.SetPluginCallback(this.callback);
                                PluginHelperFactory.GetPluginHelper().ActivatePopup(popup);
                            }
                            else
                            {
                                var popup = new ManualRecordingPopup(existingRecurringRecording);
                                popup.SetPluginCallback(this.callback);
                                PluginHelperFactory.GetPluginHelper().ActivatePopup(popup);
                            }
                        }
                        else
                        {
                            var popup = new ScheduleRecordingPopup(existingRecurringRecording);
                            popup.SetPluginCallback(this.callback);
                            PluginHelperFactory.GetPluginHelper().ActivatePopup(popup);
                        }
                    }
                    else
                    {
                        // A scheduled recording with empty cached event details is edited as a
                        // manual recording.
                        if (existingScheduledRecording.CachedEventDetails == "")
                        {
                            ManualRecordingPopup popup = new ManualRecordingPopup(existingScheduledRecording);
                            popup.SetPluginCallback(this.callback);
                            PluginHelperFactory.GetPluginHelper().ActivatePopup(popup);
                        }
                        else
                        {
                            ScheduleRecordingPopup popup = new ScheduleRecordingPopup(this.epgEvent, existingScheduledRecording);
                            popup.SetPluginCallback(this.callback);
                            PluginHelperFactory.GetPluginHelper().ActivatePopup(popup);
                        }
                    }
                    break;
                }
                case "Record":
                    {
                        // The callback is told "Out" before the scheduling popup opens.
                        if (this.callback != null)
                        {
                            this.callback.PluginCallback(this, "Out", null);
                        }
                        ScheduleRecordingPopup popup = new ScheduleRecordingPopup(epgEvent, null);
                        popup.SetPluginCallback(this.callback);
                        PluginHelperFactory.GetPluginHelper().ActivatePopup(popup);
                        break;
                    }
                case "Delete":
                        // With confirmation on, the delete happens later in PluginCallback when
                        // the message box replies "OK".
                        if (SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ConfirmOnDelete", false))
                        {
                            Hashtable conformParams = new Hashtable();
                            conformParams["@message"] = "Are you sure you want to delete this recording?";
                            SimpleMessageBox conformPopup = new SimpleMessageBox(conformParams, "OK", "Cancel", this);
                            PluginHelperFactory.GetPluginHelper().ActivatePopup(conformPopup);
                        }
                        else
                        {
                            ScheduleHelperFactory.GetScheduleHelper().DeleteRecording(existingScheduledRecording);
                            PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                            EventBus.GetInstance().NotifyClient(NorveRix.Utility.SessionHelper.GetSID(), "RELOAD_RECORDINGS");
                            // check if we managed to delete the recording ok 
                            if (SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ClientMode", false))
                            {
                                // After a delete, the file's existence is checked through the
                                // recording service in client mode, or on local disk otherwise, to
                                // warn when the file is still there.
                                if (RecordingServiceProxy.GetInstance().GetExtraInfo("FileExists", existingScheduledRecording.Filename) == "true")
                                {
                                    PluginHelperFactory.GetPluginHelper().ShowMessage("Unable to delete recording. File may be in use.");
                                }
                            }
                            else
                            {
                                if (File.Exists(existingScheduledRecording.Filename))
                                {
                                    PluginHelperFactory.GetPluginHelper().ShowMessage("Unable to delete recording. File may be in use.");
                                }
                            }
                        }
                    break;
                case "Cancel":
                    // A recurring recording is cancelled as a series, and any other recording is
                    // cancelled on its own.
                    if (existingRecurringRecording != null)
                    {
                        ScheduleHelperFactory.GetScheduleHelper().CancelRecurring(existingRecurringRecording);
                    }
                    else
                    {
                        ScheduleHelperFactory.GetScheduleHelper().CancelRecording(existingScheduledRecording);
                    }
                    PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                    /* code to immediately remove from the epg
                     * not sure why the above does not do it already.
                     */
                    if (existingScheduledRecording != null && existingScheduledRecording.Status != RecordingStatus.Recording)
                    {
                        // A scheduled recording that is not currently recording is also deleted
                        // here.
                        existingScheduledRecording.Delete();
                    }
                    else if (existingRecurringRecording != null)
                    {
                        ScheduleHelperFactory.GetScheduleHelper().CancelRecurring(existingRecurringRecording);
                    }
                    Thread.Sleep(500); // give the scheduler about 500ms to get to work
                    EventBus.GetInstance().NotifyClient(NorveRix.Utility.SessionHelper.GetSID(), "RELOAD_RECORDINGS");
                    break;
                default:
                    // Unknown names return false, so OnKeyDown can go on to paging and the button
                    // list.
                    commandHandled = false;
                    break;
            }
            return commandHandled;
        }

        /// <summary>
        /// Keys are first mapped through the "TVGuide" command set. Left and Right then turn pages
        /// when there is more than one, and the key is always passed to the button list as well,
        /// whose result is returned.
        /// </summary>
        public bool OnKeyDown(KeyEventArgs e)
        {
            string command = CommandHelper.GetInstance().GetCommand("TVGuide", e);
            if (command != null && this.HandleCommand(command))
            {
                return true;
            }

            if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right)
            {
                if (this.descriptionPages.Count > 1)
                {
                    // Paging stops at both ends and does not wrap. At the last page, Right leaves
                    // the index where it is.
                    if (e.KeyCode == Keys.Left && this.descriptionPageIndex > 0)
                    {
                        this.descriptionPageIndex--;
                    }
                    else if (e.KeyCode == Keys.Right && this.descriptionPageIndex < this.descriptionPages.Count - 1)
                    {
                        this.descriptionPageIndex++;
                    }

                    // Only "@description" changes, and args is pushed to the background at once,
                    // without a full LoadArgs.
                    this.args["@description"] = this.descriptionPages[this.descriptionPageIndex];
                    this.popupBackground.Args = args;
                    this.popupBackground.NeedsRendering();
                }
            }

            return this.buttonList.OnKeyDown(e);
        }

        /// <summary>
        /// A positive wheel delta is sent as Up and a negative one as Down. A delta of zero does
        /// nothing.
        /// </summary>
        public void OnMouseWheel(MouseEventArgs e)
        {
            if (e.Delta > 0)
            {
                this.OnKeyDown(new KeyEventArgs(Keys.Up));
                return;
            }
            if (e.Delta < 0)
            {
                this.OnKeyDown(new KeyEventArgs(Keys.Down));
            }
        }

        public bool OnMouseMove(PointF location)
        {
            return false;
        }

        /// <summary>
        /// The callback receives the "Out", "DropOut", "Watch" and "ReloadRecurring" notices, and
        /// it is also handed on to the editor popups opened by Update and Record.
        /// </summary>
        public void SetPluginCallback(IPluginCallback callback)
        {
            this.callback = callback;
        }

        /// <summary>
        /// Releases the background and button list that Initialise created.
        /// </summary>
        public void Dispose()
        {
            Logger.Debug("ShowDetailsPopup.Dispose()");
            this.popupBackground.Dispose();
            this.buttonList.Dispose();
        }

        public void HandleButtonCommand(string buttonName)
        {
            this.HandleCommand(buttonName);
        }

        private void DownloadMetaData(Hashtable parameters, string title, EPGEvent epgEvent)
        {
            try {
              string initialMetaData = epgEvent.ToString();
              MetadataEntity entity = MetadataManager.GetInstance().GetMetadataEntity(null, epgEvent);
              Logger.Debug("entity@1:" + entity.posterURL);
              if (entity.posterURL != null)
              {
                Logger.Debug("Got it new artwork");
                parameters["@entity"] = entity;
                refreshArtwork = true;
                // The event is serialised again after the download; if the text differs, the
                // metadata changed the event and the args are rebuilt from it on the next render pass.
                if (initialMetaData != epgEvent.ToString())
                {
                    this.reloadArgs = true;
                }
              }
            }
            catch (Exception)
            {
              // no thumb available - live on without it
            }
        }

        public SKBitmap GetImage(Hashtable parameters, string name, int width, int height)
        {
            if (parameters.ContainsKey("@epgEvent"))
            {
                // The event in the parameters replaces the field, so later commands act on the
                // event the skin rendered.
                this.epgEvent = (EPGEvent)parameters["@epgEvent"];
                MetadataEntity mde = null;
                if (parameters.ContainsKey("@entity"))
                {
                    mde = (MetadataEntity)parameters["@entity"];
                }
                else
                {
                    // The event is compared as text before and after the cached lookup. A
                    // difference means the lookup changed the event, so args are rebuilt and a
                    // refresh is flagged.
                    string initialMetaData = epgEvent.ToString();
                    mde = MetadataManager.GetInstance().GetCachedMetadataEntity(epgEvent);
                    if (initialMetaData != epgEvent.ToString())
                    {
                        // metadata event loads up new data in our local but doesn't update the hashtable (don't know how to update a hashtable)
                        this.LoadArgs();
                        refreshArtwork = true; // indicate needs refresh of image cache
                    }
                }
                // A poster URL with no cached image returns null and starts no download.
                if (mde.posterURL != null)
                {
                    // quick load from disk - VERY fast
                    var image = ImageCache.GetInstance().GetImage(mde.posterURL, width, height, true, false);
                    if (image != null)
                    {
                        return image;
                    }
                }
                else
                {
                    // The task calls DownloadMetaData, which signals NeedsRendering through
                    // refreshArtwork and reloadArgs instead of returning an image.
                    Task.Factory.StartNew(() => { DownloadMetaData(parameters, epgEvent.Title, epgEvent); });
                }
            }
            else if (existingScheduledRecording != null)
            {
                // don't cache the new entity (it won't stick in the hashTable)
                MetadataEntity mde = MetadataManager.GetInstance().GetCachedMetadataEntity(existingScheduledRecording);
                // The recording branches only read cached metadata and never start a download.
                if (mde.posterURL != null)
                {
                    var image = ImageCache.GetInstance().GetImage(mde.posterURL, width, height, true, false);
                    if (image != null)
                    {
                        return image;
                    }
                }
            }
            else if (existingRecurringRecording != null)
            {
                // can't cache
                MetadataEntity mde = MetadataManager.GetInstance().GetCachedMetadataEntity(existingRecurringRecording);
                if (mde.posterURL != null)
                {
                    // from disk
                    var image = ImageCache.GetInstance().GetImage(mde.posterURL, width, height, true, false);
                    if (image != null)
                    {
                        return image;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Handles replies from the child popups, picking the branch by the source popup's type,
        /// the command and, for list popups, the lastButton value.
        /// </summary>
        public void PluginCallback(object source, string command, object args)
        {
            if (source is MetadataSelectorPopup && command == "SelectListItem")
            {
                Logger.Debug("Art selected");
                if (epgEvent != null)
                {
                    /* FORCE DELETE OF ANY OLD PREVIEW IMAGES */
                    try
                    {
                        // Every file in the user data "thumbs" folder whose name starts with the
                        // event title is deleted, and the title is removed from the image cache.
                        // Any failure is ignored.
                        string path = SettingsHelper.GetInstance().GetUserDataDirectory() + Path.DirectorySeparatorChar.ToString() + "thumbs";
                        DirectoryInfo d = new DirectoryInfo(path);
                        //process each file directly
                        foreach (FileInfo f in d.EnumerateFiles(epgEvent.Title + "*"))
                        {
                            f.Delete();
                        }
                        // remove from cache
                        ImageCache.GetInstance().Uncache(epgEvent.Title);
                    }
                    catch (Exception)
                    {
                       //if we can't delete the file its better to show an out of date file than none at all
                    }
                }
                // The chosen result is downloaded through its own metadata plugin, and the popup
                // is closed.
                MetadataSearchResult msr = (MetadataSearchResult)args;
                msr.metadataPlugin.Download(msr);
                PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
            }
            else if (source is SimpleMessageBox && command == "OK")
            {
                // The "OK" reply to the delete confirmation does the same delete and file check as
                // the unconfirmed Delete path, with logging.
                SimpleMessageBox msgbox = (SimpleMessageBox)source;
                Logger.Debug("Deleting recording (file:" + existingScheduledRecording.Filename + ")");
                ScheduleHelperFactory.GetScheduleHelper().DeleteRecording(existingScheduledRecording);
                Logger.Debug("Removing popup");
                PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                Logger.Debug("Requesting RELOAD_RECORDINGS");
                EventBus.GetInstance().NotifyClient(NorveRix.Utility.SessionHelper.GetSID(), "RELOAD_RECORDINGS");
                if (SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ClientMode", false))
                {
                    /* client mode will use old existingScheduledRecording to resolve the  
                     * server side file name, so check file deletion after NotifyClients has 
                     * been called to avoid using a deleted file name for check 
                     */
                    if (RecordingServiceProxy.GetInstance().GetExtraInfo("FileExists", existingScheduledRecording.Filename) == "true")
                    {
                        PluginHelperFactory.GetPluginHelper().ShowMessage("Unable to delete recording. File may be in use.");
                    }
                }
                else if (File.Exists(existingScheduledRecording.Filename))
                {
                    PluginHelperFactory.GetPluginHelper().ShowMessage("Unable to delete recording. File may be in use.");
                }
            }
            else if (source is SimpleListPopup && lastButton == "Manage")
            {
                // Manage options go back through HandleCommand. Choosing Archive sets lastButton
                // to "Archive", so the directory list it opens is handled by the next branch.
                PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                if (args is String)
                {
                    string option = (string)args;
                    if (option == "Mark as Watched")
                    {
                        this.HandleCommand("Watched");
                    }
                    else if (option == "Mark as not Watched")
                    {
                        this.HandleCommand("Unwatch");
                    }
                    else if (option == "Archive")
                    {
                        this.HandleCommand("Archive");
                    }
                    else if (option == "Forget")
                    {
                        this.HandleCommand("Forget");
                    }
                    else if (option == "Generate Thumbnails")
                    {
                        this.HandleCommand("Thumbnails");
                    }
                }
            }
            else if (source is SimpleListPopup)
            {
                PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                if (args is String)
                {
                    string dirname = (string)args;
                    // The Cancel entry, or a null reply, archives nothing. A message is shown
                    // before the archive request is sent.
                    if (dirname != null && (dirname != "[Cancel - do nothing]"))
                    {
                        PluginHelperFactory.GetPluginHelper().ShowMessage("...Archiving...");
                        RecordingServiceProxy.GetInstance().ArchiveRecording(existingScheduledRecording, dirname);
                    }
                }
            }
            else if (source is ResolveConflictPopup && command == "Reschedule")
            {
                if (existingScheduledRecording != null)
                {
                    // The recording is scheduled again from its cached event and recurrence. The
                    // new one is saved, the old one is deleted, and the new one replaces it in the
                    // field before the schedule reloads.
                    var rec = RecordingServiceProxy.GetInstance().ScheduleRecording(EPGEvent.Parse(existingScheduledRecording.CachedEventDetails), RecurringRecording.LoadByOID(existingScheduledRecording.RecurrenceOID));
                    if (rec != null)
                    {
                        rec.Status = RecordingStatus.Manual; // not true, but makes it generate recording status

                        rec.Save();
                        existingScheduledRecording.Delete();
                        existingScheduledRecording = rec;
                        RecordingServiceProxy.GetInstance().ReloadSchedule();
                    }
                }
                else
                {
                    // With no scheduled recording, the conflict came from Quick Record, so Quick
                    // Record is tried again.
                    this.HandleCommand("Quick Record");
                }
            }
        }
    }
}
