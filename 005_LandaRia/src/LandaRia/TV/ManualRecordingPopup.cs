/*
 * Shows a form of option lists with OK and Cancel buttons that either creates a new manual
 * recording or edits an existing scheduled or recurring one, depending on which constructor built
 * it. Initialise builds the controls once, on the first Activate, and seeds them from the existing
 * recording, an optional live channel or settings defaults. GetRenderList draws the controls and
 * rebuilds the click map that OnClick hit-tests. Keyboard, mouse-wheel and click input move a
 * single selection through a fixed control order; typed digits become custom times or channel
 * numbers, and typed characters edit the name and advanced-rules text. The OK command turns list
 * indexes back into UTC times, a channel and a day mask, then saves or schedules the recording,
 * and a conflict popup can run OK again through PluginCallback.
 */
using TalneNia;
using NorveRix.Controls;
using NorveRix.Utility;
using NorveRix;
using LandaRia.Utility;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace LandaRia.TV
{
    /// <summary>
    /// The constructor used sets the mode: with no recording the popup creates one, and with a
    /// RecurringRecording or a ScheduledRecording it edits that object. The class passes itself as
    /// the callback to every option list it builds.
    /// </summary>
    public class ManualRecordingPopup : IScreenPlugin, UiDomainList.IUiDomainListCallback, IKeyPress, IPluginCallback
    {
        /// <summary>
        /// Set at the start of Initialise so that later Activate calls reuse the controls, together
        /// with whatever values they were left holding, instead of rebuilding them.
        /// </summary>
        private bool initialised = false;

        /// <summary>
        /// Edit target in scheduled mode; the OK handler deletes it and sets it to null if a
        /// recording type other than Record Once is chosen, which sends the save into the create
        /// branch.
        /// </summary>
        private ScheduledRecording existingScheduledRecording;

        /// <summary>
        /// Edit target in recurring mode; the OK handler deletes it and sets it to null when Record
        /// Once is chosen, so a new single recording is created in its place.
        /// </summary>
        private RecurringRecording existingRecurringRecording;

        private UiStatic popupBackground;

        private SkinHelper skinHelper;

        private EPGEvent epgEvent;

        /// <summary>
        /// Loaded in Initialise in the same order used to fill uiChannel, so channel list entry n
        /// maps to channels[n - 1]; entry 0 is the "Any Channel" item.
        /// </summary>
        private List<Channel> channels;

        private UiDomainList uiRecordingType;

        private UiDomainList uiChannel;

        private UiDomainList uiName;

        private UiDomainList uiDate;

        private UiDomainList uiStartTime;

        private UiDomainList uiEndTime;

        private UiDomainList uiPrePadding;

        private UiDomainList uiPostPadding;

        private UiDomainList uiQuality;

        private UiDomainList uiKeep;

        private UiDomainList uiAdvanceRules;

        private UiButton uiOkButton;

        private UiButton uiCancelButton;

        private IPluginCallback callback;

        /// <summary>
        /// Digits typed since the last non-digit key, kept as text so that a leading zero still
        /// counts towards the four-character time entry.
        /// </summary>
        private string keyedValueString = "";

        /// <summary>
        /// Numeric value of the same digits; it is used as an HHMM time or matched against channel
        /// numbers when Return is pressed on the channel list.
        /// </summary>
        private int keyedValue = 0;

        /// <summary>
        /// Letters, spaces and digits typed while the channel list is selected; Return does a
        /// prefix search with it. It is cleared on control moves, Escape and activation.
        /// </summary>
        private string typedName = "";

        /// <summary>
        /// Maps a displayed time string to minutes after midnight for times that are not on the
        /// 10-minute grid, for example "21:45" to 1305. The OK handler checks it before falling
        /// back to index times 10.
        /// </summary>
        private Dictionary<string, int> customTimes = new Dictionary<string, int>();

        /// <summary>
        /// Only read in Initialise, so it must be set before the first Activate to preselect the
        /// live channel and use the current time as the start.
        /// </summary>
        private Channel liveChannel;

        private bool isWebClient = false;

        /// <summary>
        /// Rebuilt by each GetRenderList call from the controls' current Locations, so OnClick
        /// finds nothing until the popup has been rendered at least once.
        /// </summary>
        private Dictionary<RectangleF, UiControl> clickableControls = new Dictionary<RectangleF, UiControl>();

        /// <summary>
        /// Create mode: no existing recording, so Initialise uses settings defaults and the current
        /// time.
        /// </summary>
        public ManualRecordingPopup()
        {
        }

        /// <summary>
        /// Recurring edit mode: Initialise locks the recording type to match the recording's day
        /// mask.
        /// </summary>
        public ManualRecordingPopup(RecurringRecording existingRecurringRecording)
        {
            this.existingRecurringRecording = existingRecurringRecording;
        }

        /// <summary>
        /// Scheduled edit mode: the recording-type list offers only Record Once.
        /// </summary>
        public ManualRecordingPopup(ScheduledRecording existingScheduledRecording)
        {
            this.existingScheduledRecording = existingScheduledRecording;
        }

        /// <summary>
        /// Sets the channel that Initialise preselects, and whose presence makes the default start
        /// time the current time rather than ten minutes ahead.
        /// </summary>
        public void SetLiveChannel(Channel liveChannel)
        {
            this.liveChannel = liveChannel;
        }

        /// <summary>
        /// Builds every control and sets its starting index. Each option row after the first is
        /// placed below uiRecordingType at optionSpacing times a row counter i, so the order of the
        /// i increments fixes the layout.
        /// </summary>
        private void Initialise()
        {
            initialised = true;
            // All later element lookups and translations go through this skin file.
            skinHelper = new SkinHelper(@"Popups\ManualRecording.xml");
            // Tokens for the background element; only a recurring recording fills title, period
            // and channel values, and the other modes get empty strings.
            var popupDictionary = new Hashtable();
            if (existingRecurringRecording is object)
            {
                popupDictionary[@"@title"] = existingRecurringRecording.Name;
                popupDictionary[@"@subtitle"] = "";
                popupDictionary[@"@description"] = "";
                popupDictionary[@"@period"] = existingRecurringRecording.PeriodDescription;
                var recChannel = existingRecurringRecording.Channel;
                if (recChannel is object)
                {
                    popupDictionary[@"@channelNumberName"] = recChannel.FormattedNumber + " - " + recChannel.Name;
                    popupDictionary[@"@channelName"] = recChannel.Name;
                    popupDictionary[@"@channelNumber"] = recChannel.FormattedNumber;
                    popupDictionary[@"@channelIcon"] = recChannel.Icon;
                }
            }
            else
            {
                popupDictionary[@"@title"] = "";
                popupDictionary[@"@subtitle"] = "";
                popupDictionary[@"@description"] = "";
                popupDictionary[@"@period"] = "";
            }

            // Vertical step between option rows; 4.5 is the fallback when the skin's OptionNormal
            // element has no optionSpacing attribute.
            float optionSpacing = 4.5f;
            int i = 0;
            var xmlNode = skinHelper.GetElementNode("OptionNormal");
            if (xmlNode.Attributes.GetNamedItem("optionSpacing") is object)
            {
                // Parsed with the invariant format so a value such as "4.5" reads the same under
                // any culture's decimal separator.
                optionSpacing = float.Parse(xmlNode.Attributes.GetNamedItem("optionSpacing").InnerText, System.Globalization.NumberFormatInfo.InvariantInfo);
            }

            popupBackground = new UiStatic("ScheduleRecording", popupDictionary, skinHelper);
            uiOkButton = new UiButton("PopupCenterButtonNormal", "PopupCenterButtonSelected", "OK", new Hashtable(), skinHelper);
            // The skin gives the button's centre point, so half the button's size is subtracted; a
            // centre of (50, 90) with a 20 by 6 button gives a top-left corner of (40, 87).
            var okLocation = skinHelper.GetElementLocation("ScheduleRecording", "okButton");
            uiOkButton.Location = new RectangleF(okLocation.X - uiOkButton.Location.Width / 2.0f, okLocation.Y - uiOkButton.Location.Height / 2.0f, uiOkButton.Location.Width, uiOkButton.Location.Height);
            uiCancelButton = new UiButton("PopupCenterButtonNormal", "PopupCenterButtonSelected", "Cancel", new Hashtable(), skinHelper);
            var cancelLocation = skinHelper.GetElementLocation("ScheduleRecording", "cancelButton");
            uiCancelButton.Location = new RectangleF(cancelLocation.X - uiCancelButton.Location.Width / 2.0f, cancelLocation.Y - uiCancelButton.Location.Height / 2.0f, uiCancelButton.Location.Width, uiCancelButton.Location.Height);

            // Row counter: the recording type takes row 0 at its own skin location, and the later
            // rows are offset from it.
            i = 0;
            // The list index is the recording type used throughout: 0 Once, 1 Daily, 2 Weekly, 3
            // Week Days, 4 Weekends. The OK handler's day-mask mapping depends on this order.
            var recordingTypes = new[] { @"Record Once", @"Record Daily", @"Record Weekly", @"Record Week Days (Monday-Friday)", @"Record Weekends (Saturday, Sunday)" };
            if (existingScheduledRecording is object)
            {
                recordingTypes = new[] { @"Record Once" };
            }
            // Starts as the selected control, so the keyboard focus begins on the first row.
            uiRecordingType = new UiDomainList("OptionNormal", "OptionSelected", "Recording Type", recordingTypes, 0, new Hashtable(), skinHelper, this);
            uiRecordingType.Selected = true;
            if (existingRecurringRecording is object)
            {
                // Maps the stored day mask back to a list index: all seven days (or the raw value
                // tested here) gives Daily, Monday to Friday gives Week Days, Saturday with Sunday
                // gives Weekends, and any other mask is shown as Weekly.
                if (existingRecurringRecording.DayMask == (DayMask.Sunday | DayMask.Monday | DayMask.Tuesday | DayMask.Wednesday | DayMask.Thursday | DayMask.Friday | DayMask.Saturday) || (int)existingRecurringRecording.DayMask == 255)
                {
                    uiRecordingType.SelectedIndex = 1;
                }
                else if (existingRecurringRecording.DayMask == (DayMask.Monday | DayMask.Tuesday | DayMask.Wednesday | DayMask.Thursday | DayMask.Friday))
                {
                    uiRecordingType.SelectedIndex = 3;
                }
                else if (existingRecurringRecording.DayMask == (DayMask.Saturday | DayMask.Sunday))
                {
                    uiRecordingType.SelectedIndex = 4;
                }
                else
                {
                    uiRecordingType.SelectedIndex = 2;
                }
                // The type cannot be changed while editing a recurring recording, so the
                // delete-and-recreate path for switching to Record Once is not reached from this
                // screen.
                uiRecordingType.Lock();
            }

            i += 1;
            // Default channel entry: 1 (the first real channel) for new and scheduled recordings,
            // 0 ("Any Channel") for recurring ones unless their channel is found below.
            int index = 1;
            if (existingRecurringRecording is object)
            {
                index = 0;
            }

            // Starts at 1 because entry 0 of the displayed list is "Any Channel"; a match on
            // channels[k] therefore selects entry k + 1.
            int currentIndex = 1;
            // Reloaded here and stored, because the OK handler and the Return search index this
            // exact list.
            channels = Channel.LoadAll();
            var availableChannels = new List<string>();
            availableChannels.Add(@"Any Channel");
            foreach (var channel in channels)
            {
                availableChannels.Add(channel.Name);
                if (existingRecurringRecording is object)
                {
                    if (existingRecurringRecording.ChannelOID == channel.OID)
                    {
                        index = currentIndex;
                    }
                }
                else if (existingScheduledRecording is object)
                {
                    if (existingScheduledRecording.ChannelOID == channel.OID)
                    {
                        index = currentIndex;
                    }
                }
                else if (liveChannel is object)
                {
                    if (liveChannel.OID == channel.OID)
                    {
                        index = currentIndex;
                    }
                }

                currentIndex += 1;
            }
            // Preselection priority is the edited recording's channel, then the live channel,
            // otherwise the default chosen above.
            uiChannel = new UiDomainList("OptionNormal", "OptionSelected", "Channel", availableChannels.ToArray(), index, new Hashtable(), skinHelper, this);
            uiChannel.Selected = false;
            // Row 1, directly under the recording type.
            uiChannel.Location = new RectangleF(uiRecordingType.Location.X, uiRecordingType.Location.Y + optionSpacing * i, uiRecordingType.Location.Width, uiRecordingType.Location.Height);
            i += 1;

            // The name list always holds a single value that OnKeyPress edits in place; the
            // "Default" placeholder is cleared by the first key typed.
            var names = new[] { @"Default" };
            if (existingRecurringRecording is object)
            {
                names = new[] { existingRecurringRecording.Name };
            }
            else if (existingScheduledRecording is object)
            {
                names = new[] { existingScheduledRecording.Name };
            }
            // Row 2. It is hidden but still takes part in navigation and in the click map.
            uiName = new UiDomainList("OptionNormal", "OptionSelected", "Name", names, 0, new Hashtable(), skinHelper, this);
            uiName.Location = new RectangleF(uiRecordingType.Location.X, uiRecordingType.Location.Y + optionSpacing * i, uiRecordingType.Location.Width, uiRecordingType.Location.Height);
            uiName.Visible = false;
            i += 1;

            // List index n means n days from today, which is how the OK handler turns the selected
            // index back into a date.
            var availableDays = new List<string>();
            availableDays.Add(@"Today");
            availableDays.Add(@"Tomorrow");
            index = 0;
            // Tomorrow's date; an edited recording that starts then preselects entry 1. Otherwise
            // the index stays 0 (today), including for starts that are in the past.
            DateTime currentTime = DateTime.Now.AddDays(1d);
            if (existingScheduledRecording is object)
            {
                if (currentTime.Date == existingScheduledRecording.StartTime.ToLocalTime().Date)
                {
                    index = 1;
                }
            }
            if (existingRecurringRecording is object)
            {
                if (currentTime.Date == existingRecurringRecording.StartTime.ToLocalTime().Date)
                {
                    index = 1;
                }
            }

            // Dated entries start two days ahead and run up to four months ahead, one per day.
            currentTime = DateTime.Now.AddDays(2d);
            // Each match records availableDays.Count before the entry is added, so the index
            // points at that entry; a start three days from now is found on the second pass, when
            // Count is 3.
            while (currentTime < DateTime.Now.AddMonths(4))
            {
                if (existingScheduledRecording is object)
                {
                    if (currentTime.Date == existingScheduledRecording.StartTime.ToLocalTime().Date)
                    {
                        index = availableDays.Count;
                    }
                }
                else if (existingRecurringRecording is object)
                {
                    if (currentTime.Date == existingRecurringRecording.StartTime.ToLocalTime().Date)
                    {
                        index = availableDays.Count;
                    }
                }

                availableDays.Add(currentTime.ToLongDateString());
                currentTime = currentTime.AddDays(1d);
            }

            // Row 3, hidden by default.
            uiDate = new UiDomainList("OptionNormal", "OptionSelected", "Date", availableDays.ToArray(), index, new Hashtable(), skinHelper, this);
            uiDate.Location = new RectangleF(uiRecordingType.Location.X, uiRecordingType.Location.Y + optionSpacing * i, uiRecordingType.Location.Width, uiRecordingType.Location.Height);
            uiDate.Visible = false;
            i += 1;

            // Entries run every 10 minutes from midnight, and the bound one minute past the next
            // midnight also takes in a second midnight entry, giving 145 entries in all; index n
            // means n * 10 minutes after midnight.
            var availableTimes = new List<string>();
            currentTime = DateTime.Now.Date;
            while (currentTime < DateTime.Now.Date.AddDays(1d).AddMinutes(1d))
            {
                availableTimes.Add(currentTime.ToShortTimeString());
                currentTime = currentTime.AddMinutes(10d);
            }

            // Default start is ten minutes from now, rounded down to the grid: at 14:37 this gives
            // 887 minutes, index 88, which is 14:40.
            var timeDifference = new System.TimeSpan(DateTime.Now.AddMinutes(10d).Ticks - DateTime.Now.Date.Ticks);
            if (existingScheduledRecording is object)
            {
                timeDifference = new TimeSpan(existingScheduledRecording.StartTime.ToLocalTime().Ticks - existingScheduledRecording.StartTime.ToLocalTime().Date.Ticks);
            }
            else if (existingRecurringRecording is object)
            {
                timeDifference = new TimeSpan(existingRecurringRecording.StartTime.ToLocalTime().Ticks - existingRecurringRecording.StartTime.ToLocalTime().Date.Ticks);
            }
            else if (liveChannel is object)
            {
                // With a live channel the current time itself is used, so 14:37 selects 14:30.
                timeDifference = new TimeSpan(DateTime.Now.Ticks - DateTime.Now.Date.Ticks);
            }

            // Row 4; the index is the minutes after midnight divided by 10, with the fraction
            // dropped.
            uiStartTime = new UiDomainList("OptionNormal", "OptionSelected", "Start Time", availableTimes.ToArray(), (int)(timeDifference.TotalMinutes / 10.0), new Hashtable(), skinHelper, this);
            uiStartTime.Location = new RectangleF(uiRecordingType.Location.X, uiRecordingType.Location.Y + optionSpacing * i, uiRecordingType.Location.Width, uiRecordingType.Location.Height);
            uiStartTime.Visible = false;
            // Records that the start was off the 10-minute grid, so that the end time is then
            // always shown as a custom value as well.
            bool customValueUsed = false;
            if (existingScheduledRecording is object)
            {
                currentTime = existingScheduledRecording.StartTime.ToLocalTime();
                // Off-grid start times such as 20:05 cannot be shown as a grid entry, so they are
                // added to customTimes and selected by their text.
                if (currentTime.Minute % 10 != 0)
                {
                    var customTimeString = currentTime.ToShortTimeString();
                    // Minutes after midnight of the local start, used in place of the index when
                    // OK is pressed.
                    customTimes[customTimeString] = currentTime.Hour * 60 + currentTime.Minute;
                    uiStartTime.SetSelectedValue(customTimeString);
                    customValueUsed = true;
                }
            }
            else if (existingRecurringRecording is object)
            {
                currentTime = existingRecurringRecording.StartTime.ToLocalTime();
                if (currentTime.Minute % 10 != 0)
                {
                    var customTimeString = currentTime.ToShortTimeString();
                    customTimes[customTimeString] = currentTime.Hour * 60 + currentTime.Minute;
                    uiStartTime.SetSelectedValue(customTimeString);
                    customValueUsed = true;
                }
            }

            i += 1;
            // Same 145-entry 10-minute grid as the start list.
            var endTimeList = new List<string>();
            currentTime = DateTime.Now.Date;
            while (currentTime < DateTime.Now.Date.AddDays(1d).AddMinutes(1d))
            {
                endTimeList.Add(currentTime.ToShortTimeString());
                currentTime = currentTime.AddMinutes(10d);
            }

            // Default length of 60 minutes; when editing, the recording's own length is used, in
            // whole minutes.
            long diff = 60L;
            if (existingScheduledRecording is object)
            {
                diff = (long)new TimeSpan(existingScheduledRecording.EndTime.Ticks - existingScheduledRecording.StartTime.Ticks).TotalMinutes;
            }
            else if (existingRecurringRecording is object)
            {
                diff = (long)new TimeSpan(existingRecurringRecording.EndTime.Ticks - existingRecurringRecording.StartTime.Ticks).TotalMinutes;
            }

            // Row 5; the index is the start index plus the length in 10-minute steps, so a start
            // at index 88 with the 60-minute default selects 94, which is 15:40.
            uiEndTime = new UiDomainList("OptionNormal", "OptionSelected", "End Time", endTimeList.ToArray(), (int)(timeDifference.TotalMinutes / 10.0) + (int)(diff / 10L), new Hashtable(), skinHelper, this);
            uiEndTime.Location = new RectangleF(uiRecordingType.Location.X, uiRecordingType.Location.Y + optionSpacing * i, uiRecordingType.Location.Width, uiRecordingType.Location.Height);
            uiEndTime.Visible = false;
            if (existingScheduledRecording is object)
            {
                currentTime = existingScheduledRecording.EndTime.ToLocalTime();
                // Uses the custom value when the end is off-grid or when the start was, so the two
                // stay consistent; the non-short-circuit | evaluates both sides.
                if (currentTime.Minute % 10 != 0 | customValueUsed)
                {
                    var customTimeString = currentTime.ToShortTimeString();
                    customTimes[customTimeString] = currentTime.Hour * 60 + currentTime.Minute;
                    uiEndTime.SetSelectedValue(customTimeString);
                }
            }
            else if (existingRecurringRecording is object)
            {
                currentTime = existingRecurringRecording.EndTime.ToLocalTime();
                if (currentTime.Minute % 10 != 0 | customValueUsed)
                {
                    var customTimeString = currentTime.ToShortTimeString();
                    customTimes[customTimeString] = currentTime.Hour * 60 + currentTime.Minute;
                    uiEndTime.SetSelectedValue(customTimeString);
                }
            }

            // Settings defaults of 1 and 2 minutes are overridden by the edited recording's own
            // padding values.
            var settings = SettingsHelper.GetInstance();
            int prePadding = settings.GetSetting("/Settings/Recording/PrePadding", 1);
            int postPadding = settings.GetSetting("/Settings/Recording/PostPadding", 2);
            int keep = 0;
            if (existingScheduledRecording is object)
            {
                prePadding = existingScheduledRecording.PrePadding;
                postPadding = existingScheduledRecording.PostPadding;
            }
            else if (existingRecurringRecording is object)
            {
                prePadding = existingRecurringRecording.PrePadding;
                postPadding = existingRecurringRecording.PostPadding;
                keep = existingRecurringRecording.Keep;
            }

            i += 1;
            string minutes = skinHelper.GetTranslation("minutes");
            // Index n means n minutes of padding, from 0 ("None") to 89, so a padding value is
            // used directly as a list index.
            string[] paddingOptions = new string[90];
            paddingOptions[0] = "None";
            paddingOptions[1] = "1 " + skinHelper.GetTranslation("minute");
            for (int j = 2; j < paddingOptions.Length; j++)
            {
                paddingOptions[j] = j.ToString() + " " + minutes;
            }
            // A negative stored pre-padding would not be a valid list index, so it is raised to 0.
            if (prePadding < 0)
            {
                prePadding = 0;
            }

            // Row 6 for pre-padding; post-padding follows on row 7.
            uiPrePadding = new UiDomainList("OptionNormal", "OptionSelected", "Pre-Padding", paddingOptions, prePadding, new Hashtable(), skinHelper, this);
            uiPrePadding.Location = new RectangleF(uiRecordingType.Location.X, uiRecordingType.Location.Y + optionSpacing * i, uiRecordingType.Location.Width, uiRecordingType.Location.Height);
            i += 1;
            uiPostPadding = new UiDomainList("OptionNormal", "OptionSelected", "Post-Padding", paddingOptions, postPadding, new Hashtable(), skinHelper, this);
            uiPostPadding.Location = new RectangleF(uiRecordingType.Location.X, uiRecordingType.Location.Y + optionSpacing * i, uiRecordingType.Location.Width, uiRecordingType.Location.Height);
            i += 1;
            int selectedQuality = 0;
            if (existingScheduledRecording is object)
            {
                selectedQuality = (int)existingScheduledRecording.Quality;
            }

            if (existingRecurringRecording is object)
            {
                selectedQuality = (int)existingRecurringRecording.Quality;
            }

            // Index maps directly to RecordingQuality when saving. The list is hidden here, and
            // the OK handler only writes quality while it is visible.
            var qualityList = new[] { @"Default", @"Good", @"Better", @"Best" };
            uiQuality = new UiDomainList("OptionNormal", "OptionSelected", "Quality", qualityList, selectedQuality, new Hashtable(), skinHelper, this);
            uiQuality.Location = new RectangleF(uiRecordingType.Location.X, uiRecordingType.Location.Y + optionSpacing * i, uiRecordingType.Location.Width, uiRecordingType.Location.Height);
            uiQuality.Visible = false;
            string recordings = skinHelper.GetTranslation("recordings");
            // Index 0 means keep all recordings, and index n means keep n; the edited recurring
            // recording's Keep value is used directly as the index.
            string[] keepOptions = new string[30];
            keepOptions[0] = @"All Recordings";
            keepOptions[1] = "1 " + skinHelper.GetTranslation("recording");
            for (int j = 2; j < keepOptions.Length; j++)
            {
                keepOptions[j] = j.ToString() + " " + recordings;
            }

            // Shares row 8 with the quality list, since i is not advanced between them. The click
            // map keys on Location, so this entry replaces the quality one.
            uiKeep = new UiDomainList("OptionNormal", "OptionSelected", "Keep", keepOptions, keep, new Hashtable(), skinHelper, this);
            uiKeep.Location = new RectangleF(uiRecordingType.Location.X, uiRecordingType.Location.Y + optionSpacing * i, uiRecordingType.Location.Width, uiRecordingType.Location.Height);
            i += 1;
            // Single editable value like the name; "None" is the placeholder meaning no advanced
            // rules, and OK turns it into null.
            var advancedRules = new[] { @"None" };
            if (existingRecurringRecording is object && existingRecurringRecording.AdvancedRules is object)
            {
                advancedRules = new[] { existingRecurringRecording.AdvancedRules };
            }
            // Row 9, hidden, but still reachable by navigation and clicks.
            uiAdvanceRules = new UiDomainList("OptionNormal", "OptionSelected", "Advance Rules", advancedRules, 0, new Hashtable(), skinHelper, this);
            uiAdvanceRules.Location = new RectangleF(uiRecordingType.Location.X, uiRecordingType.Location.Y + optionSpacing * i, uiRecordingType.Location.Width, uiRecordingType.Location.Height);
            uiAdvanceRules.Visible = false;
        }

        public string GetName()
        {
            return @"Manual Recording";
        }

        public string GetDescription()
        {
            return @"Manual Recording";
        }

        /// <summary>
        /// Initialise runs only on the first activation; typedName is cleared on every activation
        /// so a stale channel search does not carry over.
        /// </summary>
        public void Activate()
        {
            if (!initialised)
            {
                Initialise();
            }
            typedName = "";
        }

        public void Deactivate()
        {
        }

        public bool NeedsRendering()
        {
            return true;
        }

        /// <summary>
        /// Returns the elements to draw, in painting order, and rebuilds clickableControls as a
        /// side effect. Quality and Keep are added only when visible, because they share a row.
        /// </summary>
        public List<UiElement> GetRenderList()
        {
            var results = new List<UiElement>();
            results.AddRange(popupBackground.GetRenderList());
            results.AddRange(uiRecordingType.GetRenderList());
            results.AddRange(uiChannel.GetRenderList());
            results.AddRange(uiName.GetRenderList());
            results.AddRange(uiDate.GetRenderList());
            results.AddRange(uiStartTime.GetRenderList());
            results.AddRange(uiEndTime.GetRenderList());
            results.AddRange(uiPrePadding.GetRenderList());
            results.AddRange(uiPostPadding.GetRenderList());
            if (uiKeep.Visible)
            {
                results.AddRange(uiKeep.GetRenderList());
            }

            if (uiQuality.Visible)
            {
                results.AddRange(uiQuality.GetRenderList());
            }

            results.AddRange(uiAdvanceRules.GetRenderList());
            results.AddRange(uiOkButton.GetRenderList());
            results.AddRange(uiCancelButton.GetRenderList());

            // Rebuilt from the current Locations each frame so hit-testing matches what was last
            // drawn.
            clickableControls = new Dictionary<RectangleF, UiControl>();
            clickableControls[uiRecordingType.Location] = uiRecordingType;
            clickableControls[uiChannel.Location] = uiChannel;
            clickableControls[uiName.Location] = uiName;
            clickableControls[uiDate.Location] = uiDate;
            clickableControls[uiStartTime.Location] = uiStartTime;
            clickableControls[uiEndTime.Location] = uiEndTime;
            clickableControls[uiPrePadding.Location] = uiPrePadding;
            clickableControls[uiPostPadding.Location] = uiPostPadding;
            clickableControls[uiQuality.Location] = uiQuality;
            // Same rectangle as uiQuality, so this assignment replaces the quality entry.
            clickableControls[uiKeep.Location] = uiKeep;
            clickableControls[uiAdvanceRules.Location] = uiAdvanceRules;
            clickableControls[uiOkButton.Location] = uiOkButton;
            clickableControls[uiCancelButton.Location] = uiCancelButton;
            return results;
        }

        /// <summary>
        /// Handles the first rectangle that contains the point. A first click on an option list
        /// only selects it; a click on a list that is already selected is passed to the list. OK
        /// and Cancel act on a single click.
        /// </summary>
        public bool OnClick(PointF location)
        {
            foreach (var clickableLocation in clickableControls.Keys)
            {
                if (clickableLocation.Contains(location))
                {
                    // The Selected check runs before SelectControl, which is what makes the first
                    // click select and the second click act.
                    if (clickableControls[clickableLocation].Selected && clickableControls[clickableLocation] is UiDomainList)
                    {
                        clickableControls[clickableLocation].OnClick(location);
                    }
                    // Moves the single selection to the clicked control, which is how the button
                    // checks below see a button click.
                    SelectControl(clickableControls[clickableLocation]);
                    if (uiOkButton.Selected)
                    {
                        HandleCommand(@"OK");
                    }
                    else if (uiCancelButton.Selected)
                    {
                        HandleCommand(@"Cancel");
                    }
                    // A hit is reported as handled even when the click only changed the selection.
                    return true;
                }
            }
            return false;
        }

        public bool OnDblClick(PointF location)
        {
            return false;
        }

        /// <summary>
        /// Runs "OK", "Cancel" or "Escape" and returns false for any other command. Null is treated
        /// as an empty string and falls through to the default case.
        /// </summary>
        public bool HandleCommand(string command)
        {
            bool result = true;
            switch (command ?? "")
            {
                case "OK":
                    {
                        // Edit mode with a type change: the old object is deleted and the field
                        // set to null first, so the branches below create a new recording instead
                        // of saving the old one.
                        if ((existingScheduledRecording is object) && uiRecordingType.SelectedIndex != 0)
                        {
                            existingScheduledRecording.Delete();
                            existingScheduledRecording = null;
                        }

                        if ((existingRecurringRecording is object) && uiRecordingType.SelectedIndex == 0)
                        {
                            existingRecurringRecording.Delete();
                            existingRecurringRecording = null;
                        }

                        // Start is today plus the date index in days plus index * 10 minutes: date
                        // index 2 and start index 138 give 23:00 two days from today.
                        DateTime startTime;
                        startTime = DateTime.Now.Date.AddDays(uiDate.SelectedIndex).AddMinutes(checked(10 * uiStartTime.SelectedIndex));
                        // A custom off-grid time overrides the grid value; the lookup is by the
                        // displayed text of the selected entry.
                        if (customTimes.ContainsKey(uiStartTime.GetSelectedValue()))
                        {
                            startTime = DateTime.Now.Date.AddDays(uiDate.SelectedIndex).AddMinutes(customTimes[uiStartTime.GetSelectedValue()]);
                        }

                        DateTime endTime;
                        // End uses the same date as the start; the 145th entry (index 144) is the
                        // next midnight.
                        endTime = DateTime.Now.Date.AddDays(uiDate.SelectedIndex).AddMinutes(checked(10 * uiEndTime.SelectedIndex));
                        if (customTimes.ContainsKey(uiEndTime.GetSelectedValue()))
                        {
                            endTime = DateTime.Now.Date.AddDays(uiDate.SelectedIndex).AddMinutes(customTimes[uiEndTime.GetSelectedValue()]);
                        }

                        // An end earlier than the start means it runs past midnight: 23:00 to
                        // 01:00 moves the end to the following day.
                        if (endTime < startTime)
                        {
                            endTime = endTime.AddDays(1d);
                        }

                        // Times are built in local time and stored as UTC.
                        startTime = startTime.ToUniversalTime();
                        endTime = endTime.ToUniversalTime();
                        Channel chosenChannel = null;
                        // Entry 0 is "Any Channel", so a real channel is channels[index - 1].
                        if (uiChannel.SelectedIndex > 0)
                        {
                            chosenChannel = channels[checked(uiChannel.SelectedIndex - 1)];
                        }
                        else if (channels.Count > 0 && uiRecordingType.SelectedIndex == 0)
                        {
                            // Record Once with "Any Channel" falls back to the first loaded
                            // channel; recurring types keep null, which means all channels.
                            chosenChannel = channels[0];
                        }

                        // Scheduled edit: the fields are updated in place, then saved, and the
                        // schedule is reloaded.
                        if (existingScheduledRecording is object)
                        {
                            // No channel is stored as channel id 0 with the name "All Channels".
                            if (chosenChannel is null)
                            {
                                existingScheduledRecording.ChannelOID = 0;
                                existingScheduledRecording.ChannelName = "All Channels";
                            }
                            else
                            {
                                existingScheduledRecording.ChannelOID = chosenChannel.OID;
                                existingScheduledRecording.ChannelName = chosenChannel.Name;
                            }
                            existingScheduledRecording.Name = uiName.PossibleValues[0];
                            // Padding list indexes are minutes, so they are stored directly.
                            existingScheduledRecording.PrePadding = uiPrePadding.SelectedIndex;
                            existingScheduledRecording.PostPadding = uiPostPadding.SelectedIndex;
                            existingScheduledRecording.StartTime = startTime;
                            existingScheduledRecording.EndTime = endTime;
                            // Quality is written only while its list is visible, so a hidden list
                            // keeps the stored quality unchanged.
                            if (uiQuality.Visible)
                            {
                                existingScheduledRecording.Quality = (RecordingQuality)uiQuality.SelectedIndex;
                            }

                            existingScheduledRecording.Save();
                            ScheduleHelperFactory.GetScheduleHelper().ReloadSchedule();
                        }
                        else if (existingRecurringRecording is object)
                        {
                            // Recurring edit: "all channels" is a new Channel object with id 0,
                            // since this type stores a Channel rather than an id.
                            if (chosenChannel is null)
                            {
                                var allChannels = new Channel();
                                allChannels.OID = 0;
                                allChannels.Name = @"All Channels";
                                existingRecurringRecording.Channel = allChannels;
                            }
                            else
                            {
                                existingRecurringRecording.Channel = chosenChannel;
                            }

                            existingRecurringRecording.PrePadding = uiPrePadding.SelectedIndex;
                            existingRecurringRecording.PostPadding = uiPostPadding.SelectedIndex;
                            existingRecurringRecording.Keep = uiKeep.SelectedIndex;
                            existingRecurringRecording.Name = uiName.PossibleValues[0];
                            // The raw text is saved here, including the "None" placeholder, unlike
                            // the create branch, which turns "None" into null.
                            existingRecurringRecording.AdvancedRules = uiAdvanceRules.PossibleValues[0];
                            existingRecurringRecording.StartTime = startTime;
                            existingRecurringRecording.EndTime = endTime;
                            if (uiQuality.Visible)
                            {
                                existingRecurringRecording.Quality = (RecordingQuality)uiQuality.SelectedIndex;
                            }
                            // Saves, then asks the recording service to update recurring
                            // recordings before the schedule is reloaded.
                            existingRecurringRecording.Save();
                            RecordingServiceProxy.GetInstance().UpdateAllRecurringRecordings();
                            ScheduleHelperFactory.GetScheduleHelper().ReloadSchedule();
                        }
                        else
                        {
                            SettingsHelper.GetInstance().GetSetting("/Settings/Recording/TimeSlotMinutes", 90);
                            // Create branch: the options are read from the controls; the settings
                            // call just above does not use its result.
                            int prePadding = uiPrePadding.SelectedIndex;
                            int postPadding = uiPostPadding.SelectedIndex;
                            var quality = RecordingQuality.Default;
                            if (uiQuality.Visible)
                            {
                                quality = (RecordingQuality)uiQuality.SelectedIndex;
                            }

                            string name = uiName.PossibleValues[0];
                            string advanceRules = null;
                            // The "None" placeholder, in any letter case, becomes null, meaning no
                            // rules.
                            if (uiAdvanceRules.PossibleValues[0].ToLower() != "none")
                            {
                                advanceRules = uiAdvanceRules.PossibleValues[0];
                            }

                            int keep = uiKeep.SelectedIndex;
                            // Maps the recording-type index to days: Daily gives all days, Week
                            // Days Monday to Friday, Weekends Saturday and Sunday, and Record Once
                            // keeps AllDays, which is not used for a one-off recording.
                            var dayMask = DayMask.AllDays;
                            if (uiRecordingType.SelectedIndex == 1)
                            {
                                dayMask = DayMask.AllDays;
                            }
                            else if (uiRecordingType.SelectedIndex == 2)
                            {
                                // Weekly records on the start's local weekday: the DayOfWeek
                                // number (Sunday 0 to Saturday 6) shifts a single bit, so a
                                // Wednesday start gives 8.
                                dayMask = (DayMask)(1 << (int)startTime.ToLocalTime().DayOfWeek);
                            }
                            else if (uiRecordingType.SelectedIndex == 3)
                            {
                                dayMask = DayMask.Monday | DayMask.Tuesday | DayMask.Wednesday | DayMask.Thursday | DayMask.Friday;
                            }
                            else if (uiRecordingType.SelectedIndex == 4)
                            {
                                dayMask = DayMask.Saturday | DayMask.Sunday;
                            }

                            // Record Once is scheduled as a single recording on one channel; the
                            // other types go through the recurring overload with a day mask, keep
                            // count and rules.
                            if (uiRecordingType.SelectedIndex == 0)
                            {
                                var schedule = ScheduleHelperFactory.GetScheduleHelper().ScheduleRecording(name, chosenChannel.OID, startTime, endTime, prePadding, postPadding, quality);
                                // A null result opens a conflict popup with this popup as its
                                // callback. A "Reschedule" from it calls HandleCommand("OK") again
                                // through PluginCallback.
                                if (schedule is null)
                                {
                                    var popup = new ResolveConflictPopup(name, chosenChannel.OID, startTime, endTime);
                                    popup.SetPluginCallback(this);
                                    PluginHelperFactory.GetPluginHelper().ActivatePopup(popup);
                                    // Returns before the active popup is cleared below, so the
                                    // conflict popup stays in front.
                                    return true;
                                }
                            }
                            else
                            {
                                // Channel id 0 stands for any channel in the recurring call.
                                int channelOID = 0;
                                if (chosenChannel is object)
                                {
                                    channelOID = chosenChannel.OID;
                                }
                                ScheduleHelperFactory.GetScheduleHelper().ScheduleRecording(name, channelOID, startTime, endTime, prePadding, postPadding, dayMask, keep, quality, advanceRules);
                            }
                        }

                        // The reload event is sent only when a plugin callback was set through
                        // SetPluginCallback.
                        if (callback is object)
                        {
                            EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), @"RELOAD_RECORDINGS");
                        }
                        // Clears the active popup by passing null; Cancel and Escape leave the
                        // same way.
                        PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                        break;
                    }

                case "Cancel":
                    {
                        PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                        break;
                    }

                case "Escape":
                    {
                        PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                        break;
                    }

                default:
                    {
                        result = false;
                        break;
                    }
            }
            return result;
        }

        /// <summary>
        /// Returns the option list holding the selection, or null when a button or nothing is
        /// selected. SelectControl keeps at most one control selected, so the check order only
        /// matters if that rule is broken.
        /// </summary>
        private UiDomainList GetActiveDomainList()
        {
            if (uiRecordingType.Selected)
            {
                return uiRecordingType;
            }
            if (uiChannel.Selected)
            {
                return uiChannel;
            }
            if (uiDate.Selected)
            {
                return uiDate;
            }
            if (uiEndTime.Selected)
            {
                return uiEndTime;
            }
            if (uiStartTime.Selected)
            {
                return uiStartTime;
            }
            if (uiName.Selected)
            {
                return uiName;
            }
            if (uiPrePadding.Selected)
            {
                return uiPrePadding;
            }
            if (uiPostPadding.Selected)
            {
                return uiPostPadding;
            }
            if (uiQuality.Selected)
            {
                return uiQuality;
            }
            if (uiKeep.Selected)
            {
                return uiKeep;
            }
            if (uiAdvanceRules.Selected)
            {
                return uiAdvanceRules;
            }
            return null;
        }

        /// <summary>
        /// Clears every control's selection, then selects the one given, keeping a single control
        /// selected; any other control type leaves nothing selected.
        /// </summary>
        private void SelectControl(UiControl control)
        {
            uiRecordingType.Selected = false;
            uiChannel.Selected = false;
            uiName.Selected = false;
            uiDate.Selected = false;
            uiStartTime.Selected = false;
            uiEndTime.Selected = false;
            uiPrePadding.Selected = false;
            uiPostPadding.Selected = false;
            uiQuality.Selected = false;
            uiKeep.Selected = false;
            uiAdvanceRules.Selected = false;
            uiOkButton.Selected = false;
            uiCancelButton.Selected = false;
            if ((control is UiDomainList uiDomainList))
            {
                uiDomainList.Selected = true;
            }
            else if ((control is UiButton uiButton))
            {
                uiButton.Selected = true;
            }
        }

        /// <summary>
        /// Moves the selection one step down the fixed order, from recording type to Cancel, and
        /// does nothing on Cancel. Only Quality and Keep are skipped when hidden, by recursing past
        /// them; hidden Name, Date, times and rules are still visited.
        /// </summary>
        private void NextControl()
        {
            typedName = "";
            if (uiRecordingType.Selected)
            {
                uiRecordingType.Selected = false;
                uiChannel.Selected = true;
            }
            else if (uiChannel.Selected)
            {
                uiChannel.Selected = false;
                uiName.Selected = true;
            }
            else if (uiName.Selected)
            {
                uiName.Selected = false;
                uiDate.Selected = true;
            }
            else if (uiDate.Selected)
            {
                uiDate.Selected = false;
                uiStartTime.Selected = true;
            }
            else if (uiStartTime.Selected)
            {
                uiStartTime.Selected = false;
                uiEndTime.Selected = true;
            }
            else if (uiEndTime.Selected)
            {
                uiEndTime.Selected = false;
                uiPrePadding.Selected = true;
            }
            else if (uiPrePadding.Selected)
            {
                uiPrePadding.Selected = false;
                uiPostPadding.Selected = true;
            }
            else if (uiPostPadding.Selected)
            {
                uiPostPadding.Selected = false;
                uiQuality.Selected = true;
                if (!uiQuality.Visible)
                {
                    // The recursion moves on from the hidden Quality list, to Keep or beyond.
                    NextControl();
                }
            }
            else if (uiQuality.Selected)
            {
                uiQuality.Selected = false;
                uiKeep.Selected = true;
                if (!uiKeep.Visible)
                {
                    NextControl();
                }
            }
            else if (uiKeep.Selected)
            {
                uiKeep.Selected = false;
                uiAdvanceRules.Selected = true;
            }
            else if (uiAdvanceRules.Selected)
            {
                uiAdvanceRules.Selected = false;
                uiOkButton.Selected = true;
            }
            else if (uiOkButton.Selected)
            {
                uiOkButton.Selected = false;
                uiCancelButton.Selected = true;
            }
        }

        /// <summary>
        /// Mirror of NextControl, from Cancel up to recording type, skipping hidden Keep and
        /// Quality lists by recursion; it does nothing on recording type.
        /// </summary>
        private void PreviousControl()
        {
            typedName = "";
            if (uiCancelButton.Selected)
            {
                uiCancelButton.Selected = false;
                uiOkButton.Selected = true;
            }
            else if (uiOkButton.Selected)
            {
                uiOkButton.Selected = false;
                uiAdvanceRules.Selected = true;
            }
            else if (uiAdvanceRules.Selected)
            {
                uiAdvanceRules.Selected = false;
                uiKeep.Selected = true;
                if (!uiKeep.Visible)
                {
                    PreviousControl();
                }
            }
            else if (uiKeep.Selected)
            {
                uiKeep.Selected = false;
                uiQuality.Selected = true;
                if (!uiQuality.Visible)
                {
                    PreviousControl();
                }
            }
            else if (uiQuality.Selected)
            {
                uiQuality.Selected = false;
                uiPostPadding.Selected = true;
            }
            else if (uiPostPadding.Selected)
            {
                uiPostPadding.Selected = false;
                uiPrePadding.Selected = true;
            }
            else if (uiPrePadding.Selected)
            {
                uiPrePadding.Selected = false;
                uiEndTime.Selected = true;
            }
            else if (uiEndTime.Selected)
            {
                uiEndTime.Selected = false;
                uiStartTime.Selected = true;
            }
            else if (uiStartTime.Selected)
            {
                uiStartTime.Selected = false;
                uiDate.Selected = true;
            }
            else if (uiDate.Selected)
            {
                uiDate.Selected = false;
                uiName.Selected = true;
            }
            else if (uiName.Selected)
            {
                uiName.Selected = false;
                uiChannel.Selected = true;
            }
            else if (uiChannel.Selected)
            {
                uiChannel.Selected = false;
                uiRecordingType.Selected = true;
            }
        }

        /// <summary>
        /// Lets arrow keys edit the rules text: Left deletes the last character and restores "None"
        /// once the text is empty, and Right appends a space. OnKeyDown ignores its return value.
        /// </summary>
        private bool AdvancedRulesKey(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Left)
            {
                if (uiAdvanceRules.PossibleValues[0].ToLower() != "none" && uiAdvanceRules.PossibleValues[0].Length > 0)
                {
                    string currentString = uiAdvanceRules.PossibleValues[0];
                    currentString = currentString.Substring(0, currentString.Length - 1);
                    if (currentString == "")
                    {
                        currentString = "None";
                    }

                    uiAdvanceRules.PossibleValues = new string[] { currentString };
                }
            }
            else if (e.KeyCode == Keys.Right)
            {
                string currentString2 = uiAdvanceRules.PossibleValues[0];
                currentString2 += " ";
                uiAdvanceRules.PossibleValues = new string[] { currentString2 };
            }

            return false;
        }

        /// <summary>
        /// Tries handlers in order: the selected option list, Escape on edited rules, the "TVGuide"
        /// command mapping, rules editing, then digit entry, navigation and Return searches.
        /// Returns true when a step handles the key.
        /// </summary>
        public bool OnKeyDown(KeyEventArgs e)
        {
            bool result = false;
            // The selected list sees the key first; if it handles the key, the popup's own
            // handling is skipped.
            var domainList = GetActiveDomainList();
            if (domainList is object)
            {
                result = domainList.OnKeyDown(e);
                if (result)
                {
                    return true;
                }
            }

            // Escape on edited rules resets them to "None" and stops before the command mapping,
            // which could otherwise close the popup.
            if (e.KeyCode == Keys.Escape && uiAdvanceRules.Selected && uiAdvanceRules.PossibleValues[0].ToLower() != "none")
            {
                uiAdvanceRules.PossibleValues = new string[] { "None" };
                return true;
            }

            // Keys mapped to commands run through HandleCommand, so a mapped OK, Cancel or Escape
            // acts from any control.
            string command = CommandHelper.GetInstance().GetCommand("TVGuide", e);
            if (command is object)
            {
                result = HandleCommand(command);
                if (result)
                {
                    return true;
                }
            }

            // Stays false for every non-digit key, which makes the end of the method clear the
            // digit buffer.
            bool numberKeyed = false;
            if (uiAdvanceRules.Selected)
            {
                AdvancedRulesKey(e);
            }

            result = true;
            // Letters and spaces build the channel search only while the channel list is selected.
            if (e.KeyCode >= Keys.A && e.KeyCode <= Keys.Z || e.KeyCode == Keys.Space)
            {
                if (uiChannel.Selected)
                {
                    typedName += ((char)e.KeyValue).ToString();
                }
            }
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
                        numberKeyed = true;
                        // Digit keys have KeyValue 48 to 57 and number-pad keys 96 to 105, so
                        // subtracting the matching base gives the digit in both cases.
                        int num = e.KeyValue - 48;
                        if ((int)e.KeyCode >= 96)
                        {
                            num = e.KeyValue - 96;
                        }

                        // Digits build up as a decimal number and as text: 2, 1, 4, 5 give 2145
                        // and "2145".
                        keyedValue *= 10;
                        keyedValue += num;
                        keyedValueString += ((char)e.KeyValue).ToString();
                        typedName += ((char)e.KeyValue).ToString();
                        // Past four digits the entry starts again from the newest digit, so a
                        // fifth key begins a new time.
                        if (keyedValue > 9999)
                        {
                            keyedValue = num;
                            keyedValueString = ((char)e.KeyValue).ToString();
                        }

                        // Four characters are read as HHMM; "0930" gives 930, hour 9 and minute
                        // 30, even though the number has three digits.
                        if (keyedValueString.Length == 4)
                        {
                            try
                            {
                                int hour = keyedValue / 100;
                                int minute = keyedValue % 100;
                                // Values outside a valid time, such as 2475, are ignored and leave
                                // both time lists unchanged.
                                if (hour < 24 && minute < 60)
                                {
                                    var newTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, hour, minute, 0);
                                    string customTimeString = newTime.ToShortTimeString();
                                    // The time is added to customTimes first, so OK resolves the
                                    // selected text to these minutes, here 21 * 60 + 45 = 1305.
                                    customTimes[customTimeString] = hour * 60 + minute;
                                    // Only the start or end list takes the typed time; on other
                                    // controls the entry is kept in customTimes without being
                                    // selected.
                                    if (uiStartTime.Selected)
                                    {
                                        uiStartTime.SetSelectedValue(customTimeString);
                                    }
                                    else if (uiEndTime.Selected)
                                    {
                                        uiEndTime.SetSelectedValue(customTimeString);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }

                        break;
                    }
                case Keys.Up:
                    {
                        PreviousControl();
                        break;
                    }

                case Keys.Down:
                    {
                        NextControl();
                        break;
                    }

                // Left and Right move between OK and Cancel; the rules text was already edited by
                // AdvancedRulesKey above.
                case Keys.Left:
                    {
                        if (uiCancelButton.Selected)
                        {
                            uiCancelButton.Selected = false;
                            uiOkButton.Selected = true;
                        }
                        break;
                    }

                case Keys.Right:
                    {
                        if (uiOkButton.Selected)
                        {
                            uiOkButton.Selected = false;
                            uiCancelButton.Selected = true;
                        }
                        break;
                    }

                case Keys.Escape:
                    {
                        // On rules already at "None", Escape returns false so the caller can
                        // handle it; anywhere else it is reported as handled.
                        if (uiAdvanceRules.Selected)
                        {
                            if (uiAdvanceRules.PossibleValues[0].ToLower() != "none")
                            {
                                uiAdvanceRules.PossibleValues = new string[] { "None" };
                            }
                            else
                            {
                                result = false;
                            }
                        }
                        typedName = "";
                        break;
                    }

                // Return presses the selected button, or on the channel list searches by typed
                // number first and by typed name otherwise.
                case Keys.Return:
                    {
                        if (uiOkButton.Selected)
                        {
                            HandleCommand(@"OK");
                        }
                        else if (uiCancelButton.Selected)
                        {
                            HandleCommand(@"Cancel");
                        }
                        else if (uiChannel.Selected)
                        {
                            // keyedValue still holds the digits here because the buffer is cleared
                            // only after the switch.
                            if (keyedValue != 0)
                            {
                                int channelIndex = 0;
                                foreach (var channel in channels)
                                {
                                    // The first channel whose number matches is selected; the +1
                                    // skips the "Any Channel" entry.
                                    if (channel.Number == keyedValue)
                                    {
                                        uiChannel.SelectedIndex = channelIndex + 1;
                                        break;
                                    }
                                    channelIndex += 1;
                                }
                            }
                            else if (typedName.Length > 0)
                            {
                                // At least two characters are needed; the first channel whose name
                                // starts with them, ignoring case, is selected. The text is
                                // cleared afterwards whether or not a channel matched.
                                if (typedName.Length > 1)
                                {
                                    int channelIndex = 0;
                                    foreach (var channel in channels)
                                    {
                                        if (channel.Name.StartsWith(typedName, StringComparison.OrdinalIgnoreCase))
                                        {
                                            uiChannel.SelectedIndex = channelIndex + 1;
                                            break;
                                        }
                                        channelIndex += 1;
                                    }
                                }
                                typedName = "";
                            }
                        }

                        break;
                    }

                // Keys not listed are reported as unhandled.
                default:
                    result = false;
                    break;
            }
            // Any non-digit key ends the digit entry, so digits must be typed in a row to form a
            // time or channel number.
            if (!numberKeyed)
            {
                keyedValue = 0;
                keyedValueString = "";
            }
            return result;
        }

        /// <summary>
        /// Wheel up moves the selection to the previous control and wheel down to the next, through
        /// the same key path as the arrow keys.
        /// </summary>
        public void OnMouseWheel(MouseEventArgs e)
        {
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
            return false;
        }

        public void SetPluginCallback(IPluginCallback callback)
        {
            this.callback = callback;
        }

        /// <summary>
        /// Releases each control that Initialise built.
        /// </summary>
        public void Dispose()
        {
            Logger.Debug("ManualRecordingPopup.Dispose()");
            popupBackground.Dispose();
            uiRecordingType.Dispose();
            uiChannel.Dispose();
            uiName.Dispose();
            uiDate.Dispose();
            uiStartTime.Dispose();
            uiEndTime.Dispose();
            uiPrePadding.Dispose();
            uiPostPadding.Dispose();
            uiQuality.Dispose();
            uiKeep.Dispose();
            uiAdvanceRules.Dispose();
            uiOkButton.Dispose();
            uiCancelButton.Dispose();
        }

        public void SelectedDomainValue(UiDomainList sender, int selectedValueIndex, string selectedValue)
        {
        }

        /// <summary>
        /// Edits the text of the rules or name entry, whichever is selected; each keystroke
        /// replaces the single-value list. The "None" placeholder (and "Default" for the name) is
        /// cleared first, backspace removes the last character, and control characters other than
        /// backspace are dropped.
        /// </summary>
        public bool OnKeyPress(KeyPressEventArgs e)
        {
            if (uiAdvanceRules.Selected)
            {
                if (uiAdvanceRules.PossibleValues[0].ToLower() == "none")
                {
                    uiAdvanceRules.PossibleValues = new string[] { "" };
                }
                char keyChar = e.KeyChar;
                if (keyChar == '\b')
                {
                    string s = uiAdvanceRules.PossibleValues[0];
                    if (s != "")
                    {
                        s = s.Substring(0, s.Length - 1);
                    }
                    uiAdvanceRules.PossibleValues = new string[] { s };
                }
                else if (keyChar >= ' ')
                {
                    string s2 = uiAdvanceRules.PossibleValues[0];
                    s2 += keyChar.ToString();
                    // isWebClient lowercases the whole text after each character.
                    if (isWebClient)
                    {
                        s2 = s2.ToLower();
                    }
                    uiAdvanceRules.PossibleValues = new string[] { s2 };
                }
                return true;
            }
            if (uiName.Selected)
            {
                if (uiName.PossibleValues[0].ToLower() == "none")
                {
                    uiName.PossibleValues = new string[] { "" };
                }
                if (uiName.PossibleValues[0].ToLower() == "default")
                {
                    uiName.PossibleValues = new string[] { "" };
                }
                char keyChar2 = e.KeyChar;
                if (keyChar2 == '\b')
                {
                    string s3 = uiName.PossibleValues[0];
                    if (s3 != "")
                    {
                        s3 = s3.Substring(0, s3.Length - 1);
                    }
                    uiName.PossibleValues = new string[] { s3 };
                }
                else if (keyChar2 >= ' ')
                {
                    string s4 = uiName.PossibleValues[0];
                    s4 += keyChar2.ToString();
                    if (isWebClient)
                    {
                        s4 = s4.ToLower();
                    }
                    uiName.PossibleValues = new string[] { s4 };
                }
                return true;
            }
            // Other controls leave character input unhandled.
            return false;
        }

        /// <summary>
        /// A "Reschedule" reply from the conflict popup runs the OK handler again with the current
        /// control values.
        /// </summary>
        public void PluginCallback(object source, string command, object args)
        {
            if (source is ResolveConflictPopup && command == "Reschedule")
            {
                HandleCommand(@"OK");
            }
        }
    }
}
