/*
 * Shows a popup for scheduling a new TV recording from a guide event, or for editing the padding,
 * quality and keep settings of an existing one-off or recurring recording. The constructor sets
 * which of the three modes applies. Activate builds the skinned controls once through Initialise.
 * GetRenderList draws them and records their rectangles, which OnClick later hit-tests. Keyboard,
 * mouse and wheel input move a single focus through the controls, and the OK command writes the
 * chosen list indices to the schedule helper and then clears the active popup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

using NorveRix;
using NorveRix.Controls;

using LandaRia.Utility;

namespace LandaRia.TV
{
    public class ScheduleRecordingPopup : IScreenPlugin, UiDomainList.IUiDomainListCallback
    {

        /// <summary>
        /// Set by Initialise so that Activate builds the controls only once; reactivating the same
        /// instance keeps earlier selections.
        /// </summary>
        bool initialised = false;

        /// <summary>
        /// At most one of these two is set, by one of the two constructors; when both are null the
        /// popup creates a new recording from epgEvent.
        /// </summary>
        ScheduledRecording existingScheduledRecording;
        RecurringRecording existingRecurringRecording;

        UiStatic popupBackground;
        SkinHelper skinHelper;

        EPGEvent epgEvent;

        UiDomainList uiRecordingType;
        UiDomainList uiPrePadding;
        UiDomainList uiPostPadding;
        UiDomainList uiQuality;
        UiDomainList uiKeep;

        UiButton uiOkButton;
        UiButton uiCancelButton;

        /// <summary>
        /// Maps each control's on-screen rectangle to the control. It is rebuilt on every
        /// GetRenderList call, so it is empty until the first render and OnClick finds nothing
        /// before then.
        /// </summary>
        Dictionary<RectangleF, UiControl> clickableControls = new Dictionary<RectangleF, UiControl>();
        /// <summary>
        /// Stored by SetPluginCallback and only tested for null before the reload notification in
        /// HandleCommand.
        /// </summary>
        IPluginCallback callback;

        /// <summary>
        /// Edit mode for a single scheduled recording, or create mode when
        /// existingScheduledRecording is null and an event is given.
        /// </summary>
        public ScheduleRecordingPopup(EPGEvent epgEvent, ScheduledRecording existingScheduledRecording)
        {
            this.epgEvent = epgEvent;
            this.existingScheduledRecording = existingScheduledRecording;

            // With no event passed, the event is rebuilt from the recording's cached details so
            // the title and period can still be shown; if there are no cached details, epgEvent
            // stays null.
            if (epgEvent == null)
            {
                if (existingScheduledRecording.CachedEventDetails != null)
                {
                    this.epgEvent = EPGEvent.Parse(existingScheduledRecording.CachedEventDetails);
                }
            }
        }

        /// <summary>
        /// Edit mode for a recurring recording; epgEvent is left null, which is why Initialise and
        /// HandleCommand take their recurring branches before touching it.
        /// </summary>
        public ScheduleRecordingPopup(RecurringRecording existingRecurringRecording)
        {
            this.existingRecurringRecording = existingRecurringRecording;
        }

        /// <summary>
        /// Builds every control from the skin file Popups\ScheduleRecording.xml and preloads them
        /// with either the settings defaults or the values from the recording being edited.
        /// </summary>
        void Initialise()
        {
            this.initialised = true;
            this.skinHelper = new SkinHelper(@"Popups\ScheduleRecording.xml");

            // These keys are handed to the UiStatic background, which receives them together with
            // the skin.
            Hashtable properties = new Hashtable();

            if (existingRecurringRecording != null)
            {
                properties["@title"] = existingRecurringRecording.Name;
                properties["@subtitle"] = "";
                properties["@description"] = "";
                // A recurring recording has no single time slot, so fixed placeholder text fills
                // the period, and the subtitle and description are left empty.
                properties["@period"] = "recurrence pattern";

                NorveRix.Channel channel = existingRecurringRecording.Channel;
                if (channel != null)
                {
                    properties["@channelNumberName"] = channel.Number + " - " + channel.Name;
                    properties["@channelName"] = channel.Name;
                    properties["@channelNumber"] = channel.Number.ToString();
                }
            }
            else
            {
                properties["@title"] = epgEvent.Title;
                properties["@subtitle"] = epgEvent.Subtitle;
                properties["@description"] = epgEvent.Description;
                // Start and end are converted to local time for display, giving something like a
                // short date, then start time and end time separated by a dash.
                properties["@period"] = epgEvent.StartTime.ToLocalTime().ToShortDateString() + " " + epgEvent.StartTime.ToLocalTime().ToShortTimeString() + " - " + epgEvent.EndTime.ToLocalTime().ToShortTimeString();

                Channel channel = Channel.LoadByOID(epgEvent.ChannelOID);
                if (channel != null)
                {
                    properties["@channelNumberName"] = channel.Number + " - " + channel.Name;
                    properties["@channelName"] = channel.Name;
                    properties["@channelNumber"] = channel.Number.ToString();
                }
            }

            // Vertical gap between stacked option rows; the skin may override it through an
            // optionSpacing attribute on OptionNormal.
            float optionSpacing = 6.5f;
            XmlNode uiOptionNormalNode = skinHelper.GetElementNode("OptionNormal");
            if (uiOptionNormalNode.Attributes.GetNamedItem("optionSpacing") != null)
            {
                // Parsed with invariant culture, so "6.5" reads the same whatever the user's
                // locale decimal separator is.
                optionSpacing = float.Parse(uiOptionNormalNode.Attributes.GetNamedItem("optionSpacing").InnerText, System.Globalization.NumberFormatInfo.InvariantInfo);
            }

            this.popupBackground = new UiStatic("ScheduleRecording", properties, skinHelper);

            this.uiOkButton = new UiButton("PopupCenterButtonNormal", "PopupCenterButtonSelected", "OK", new Hashtable(), skinHelper);
            PointF okButtonLocation = skinHelper.GetElementLocation("ScheduleRecording", "okButton");
            // The skin gives a centre point, so the button is shifted by half its size; for
            // example centre (50, 80) with size 20x6 gives a rectangle at (40, 77).
            this.uiOkButton.Location = new RectangleF(okButtonLocation.X - this.uiOkButton.Location.Width / 2, okButtonLocation.Y - this.uiOkButton.Location.Height / 2, this.uiOkButton.Location.Width, this.uiOkButton.Location.Height);

            this.uiCancelButton = new UiButton("PopupCenterButtonNormal", "PopupCenterButtonSelected", "Cancel", new Hashtable(), skinHelper);
            PointF cancelButtonLocation = skinHelper.GetElementLocation("ScheduleRecording", "cancelButton");
            this.uiCancelButton.Location = new RectangleF(cancelButtonLocation.X - this.uiCancelButton.Location.Width / 2, cancelButtonLocation.Y - this.uiCancelButton.Location.Height / 2, this.uiCancelButton.Location.Width, this.uiCancelButton.Location.Height);

            // Index order matters: HandleCommand maps index 0 to a one-off recording and indices 1
            // to 5 to the recurring patterns in this exact order.
            string[] recordingTypes = new string[] { "Record Once", "Record Season (All episodes on this channel)", "Record Season (Daily, this timeslot)", "Record Season (Weekly, this timeslot)", "Record Season (Monday-Friday, this timeslot)", "Record Season (Weekends, this timeslot)" };
            if (existingScheduledRecording != null)
            {
                // When editing, the type cannot be changed, so a single entry at index 0 is
                // offered; HandleCommand never reads this index in edit mode.
                recordingTypes = new string[] { "Record Once" };
            }
            else if (existingRecurringRecording != null)
            {
                recordingTypes = new string[] { existingRecurringRecording.PeriodDescription };
            }
            this.uiRecordingType = new UiDomainList("OptionNormal", "OptionSelected", "Recording Type", recordingTypes, 0, new Hashtable(), skinHelper, this);
            // The recording type row starts with focus; the other rows are positioned relative to
            // it.
            this.uiRecordingType.Selected = true;

            SettingsHelper settingsHelper = SettingsHelper.GetInstance();
            // These values are used directly as list indices, and the padding list index equals
            // the minute count, so the defaults 1 and 2 select "1 minute" and "2 minutes".
            int preSeconds = settingsHelper.GetSetting("/Settings/Recording/PrePadding", 1);
            int postSeconds = settingsHelper.GetSetting("/Settings/Recording/PostPadding", 2);
            int keep = 0;

            if (existingScheduledRecording != null)
            {
                preSeconds = existingScheduledRecording.PrePadding;
                postSeconds = existingScheduledRecording.PostPadding;
            }
            else if (existingRecurringRecording != null)
            {
                preSeconds = existingRecurringRecording.PrePadding;
                postSeconds = existingRecurringRecording.PostPadding;
                keep = existingRecurringRecording.Keep;
            }

            string minutes = skinHelper.GetTranslation("minutes");
            // Ninety entries: index 0 is "None", index 1 is the singular form, and index i is "i
            // minutes", up to 89. A stored padding value is therefore this index.
            string[] paddingItems = new string[90];
            paddingItems[0] = "None";
            paddingItems[1] = "1 " + skinHelper.GetTranslation("minute");
            for (int i = 2; i < paddingItems.Length; i++)
            {
                paddingItems[i] = i + " " + minutes;
            }

            this.uiPrePadding = new UiDomainList("OptionNormal", "OptionSelected", "Pre-Padding", paddingItems, preSeconds, new Hashtable(), skinHelper, this);
            this.uiPrePadding.Location = new RectangleF(this.uiRecordingType.Location.X, this.uiRecordingType.Location.Y + optionSpacing, this.uiRecordingType.Location.Width, this.uiRecordingType.Location.Height);

            this.uiPostPadding = new UiDomainList("OptionNormal", "OptionSelected", "Post-Padding", paddingItems, postSeconds, new Hashtable(), skinHelper, this);
            this.uiPostPadding.Location = new RectangleF(this.uiRecordingType.Location.X, this.uiRecordingType.Location.Y + optionSpacing * 2, this.uiRecordingType.Location.Width, this.uiRecordingType.Location.Height);

            // Rows below padding are stacked at 3, then 4, spacing units; the Keep row moves down
            // only when the Quality row is shown.
            float yOffset = optionSpacing * 3;

            int qualityIndex = 0;
            if (existingScheduledRecording != null)
            {
                // The enum value is used as the list index, so qualityItems must stay in the same
                // order as the RecordingQuality values.
                qualityIndex = (int)existingScheduledRecording.Quality;
            }
            if (existingRecurringRecording != null)
            {
                qualityIndex = (int)existingRecurringRecording.Quality;
            }
            string[] qualityItems = new string[] { "Default", "Good", "Better", "Best" };
            this.uiQuality = new UiDomainList("OptionNormal", "OptionSelected", "Quality", qualityItems, qualityIndex, new Hashtable(), skinHelper, this);
            this.uiQuality.Location = new RectangleF(this.uiRecordingType.Location.X, this.uiRecordingType.Location.Y + yOffset, this.uiRecordingType.Location.Width, this.uiRecordingType.Location.Height);
            this.uiQuality.Visible = false;
            // Quality is only offered when there is an analog capture source; otherwise the row
            // stays hidden and Keep takes its slot.
            if (TalneNia.Visible.CaptureSource.HasAnalogCaptureSource())
            {
                this.uiQuality.Visible = true;
                yOffset += optionSpacing;
            }

            string recordings = skinHelper.GetTranslation("recordings");
            // Thirty entries: index 0 means keep all recordings, and index n means keep n
            // recordings, up to 29.
            string[] keepItems = new string[30];
            keepItems[0] = "All Recordings";
            keepItems[1] = "1 " + skinHelper.GetTranslation("recording");
            for (int i = 2; i < keepItems.Length; i++)
            {
                keepItems[i] = i + " " + recordings;
            }
            this.uiKeep = new UiDomainList("OptionNormal", "OptionSelected", "Keep", keepItems, keep, new Hashtable(), skinHelper, this);
            this.uiKeep.Location = new RectangleF(this.uiRecordingType.Location.X, this.uiRecordingType.Location.Y + yOffset, this.uiRecordingType.Location.Width, this.uiRecordingType.Location.Height);
            // Keep applies only to recurring recordings, so it is hidden when editing a single
            // scheduled recording.
            if (existingScheduledRecording != null)
            {
                this.uiKeep.Visible = false;
            }
        }

        #region IScreenPlugin
        public string GetName()
        {
            return "Schedule Recording";
        }

        public string GetDescription()
        {
            return "Schedule Recording";
        }

        /// <summary>
        /// Initialise runs lazily on first activation, so every other member that touches the
        /// controls depends on Activate having been called first.
        /// </summary>
        public void Activate()
        {
            if (!this.initialised)
            {
                Initialise();
            }
        }

        public void Deactivate()
        {
        }

        /// <summary>
        /// Always requests a redraw, so the host renders this popup on every pass.
        /// </summary>
        public bool NeedsRendering()
        {
            return true;
        }

        /// <summary>
        /// Collects the render elements of the visible controls and then re-registers every
        /// control's current rectangle for OnClick hit-testing.
        /// </summary>
        public List<UiElement> GetRenderList()
        {
            List<UiElement> elements = new List<UiElement>();

            elements.AddRange(this.popupBackground.GetRenderList());

            elements.AddRange(this.uiRecordingType.GetRenderList());
            elements.AddRange(this.uiPrePadding.GetRenderList());
            elements.AddRange(this.uiPostPadding.GetRenderList());
            if (this.uiKeep.Visible)
            {
                elements.AddRange(this.uiKeep.GetRenderList());
            }
            if (this.uiQuality.Visible)
            {
                elements.AddRange(this.uiQuality.GetRenderList());
            }
            elements.AddRange(this.uiOkButton.GetRenderList());
            elements.AddRange(this.uiCancelButton.GetRenderList());

            // A new dictionary each time means moved controls never leave stale rectangles behind.
            // When Quality is hidden it shares its rectangle with Keep, so the later Keep entry
            // replaces it.
            this.clickableControls = new Dictionary<RectangleF, UiControl>();
            this.clickableControls[this.uiRecordingType.Location] = this.uiRecordingType;
            this.clickableControls[this.uiPrePadding.Location] = this.uiPrePadding;
            this.clickableControls[this.uiPostPadding.Location] = this.uiPostPadding;
            this.clickableControls[this.uiQuality.Location] = this.uiQuality;
            this.clickableControls[this.uiKeep.Location] = this.uiKeep;
            this.clickableControls[this.uiOkButton.Location] = this.uiOkButton;
            this.clickableControls[this.uiCancelButton.Location] = this.uiCancelButton;

            return elements;
        }

        /// <summary>
        /// A first click on a row only focuses it; a click on a domain list that already has focus
        /// is also forwarded to that list. Clicking OK or Cancel acts at once, because
        /// SelectControl has just focused that button. Any hit returns true.
        /// </summary>
        public bool OnClick(PointF location)
        {
            foreach (RectangleF rectangle in this.clickableControls.Keys)
            {
                if (rectangle.Contains(location))
                {
                    if (clickableControls[rectangle].Selected)
                    {
                        if (this.clickableControls[rectangle] is UiDomainList)
                        {
                            clickableControls[rectangle].OnClick(location);
                        }
                    }

                    SelectControl(this.clickableControls[rectangle]);
                    if (this.uiOkButton.Selected)
                    {
                        HandleCommand("OK");
                    }
                    else if (this.uiCancelButton.Selected)
                    {
                        HandleCommand("Cancel");
                    }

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
        /// Returns false for unknown commands so that OnKeyDown can go on to its own key handling;
        /// OK, Cancel and Escape all end by clearing the active popup.
        /// </summary>
        public bool HandleCommand(String command)
        {
            bool result = true;
            switch (command)
            {
                case "OK":
                    // Editing a single recording updates only padding and, when shown, quality;
                    // Keep is hidden in this mode and is not written.
                    if (this.existingScheduledRecording != null)
                    {
                        existingScheduledRecording.PrePadding = uiPrePadding.SelectedIndex;
                        existingScheduledRecording.PostPadding = uiPostPadding.SelectedIndex;
                        if (this.uiQuality.Visible)
                        {
                            existingScheduledRecording.Quality = (RecordingQuality)uiQuality.SelectedIndex;
                        }
                        existingScheduledRecording.Save();
                        // The schedule is reloaded after saving so that the changed padding takes
                        // effect in the running schedule.
                        ScheduleHelperFactory.GetScheduleHelper().ReloadSchedule();
                    }
                    else if (this.existingRecurringRecording != null)
                    {
                        existingRecurringRecording.PrePadding = uiPrePadding.SelectedIndex;
                        existingRecurringRecording.PostPadding = uiPostPadding.SelectedIndex;
                        existingRecurringRecording.Keep = uiKeep.SelectedIndex;
                        if (this.uiQuality.Visible)
                        {
                            existingRecurringRecording.Quality = (RecordingQuality)uiQuality.SelectedIndex;
                        }
                        existingRecurringRecording.Save();
                        ScheduleHelperFactory.GetScheduleHelper().ReloadSchedule();
                    }
                    else
                    {

                        // Half-width in minutes of the time window used by the timeslot patterns,
                        // 90 by default; for a 20:00 start the window runs from 18:30 to 21:30.
                        int slackTime = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/TimeSlotMinutes", 90);
                        DateTime startTime = DateTime.MinValue;
                        DateTime endTime = DateTime.MinValue;
                        bool useStartTime = false;
                        DayMask days = DayMask.All;

                        // Index 1, all episodes on the channel, keeps every day and leaves
                        // useStartTime false, so no time window is applied.
                        if (this.uiRecordingType.SelectedIndex == 1)
                        {
                            days = DayMask.All;
                        }
                        else if (this.uiRecordingType.SelectedIndex == 2)
                        {
                            days = DayMask.All;
                            startTime = epgEvent.StartTime.AddMinutes(-slackTime);
                            endTime = epgEvent.StartTime.AddMinutes(slackTime);
                            useStartTime = true;
                        }
                        else if (this.uiRecordingType.SelectedIndex == 3)
                        {
                            // Weekly uses a single day bit, 1 shifted by the DayOfWeek number.
                            // Because that enum is 0 for Sunday, a Wednesday start gives 1 << 3 =
                            // 8. The day comes from StartTime as stored, not from the ToLocalTime
                            // value used for display.
                            days = (DayMask)(1 << (int)epgEvent.StartTime.DayOfWeek);

                            startTime = epgEvent.StartTime.AddMinutes(-slackTime);
                            endTime = epgEvent.StartTime.AddMinutes(slackTime);
                            useStartTime = true;
                        }
                        else if (this.uiRecordingType.SelectedIndex == 4)
                        {
                            days = DayMask.Weekdays;
                            startTime = epgEvent.StartTime.AddMinutes(-slackTime);
                            endTime = epgEvent.StartTime.AddMinutes(slackTime);
                            useStartTime = true;
                        }
                        else if (this.uiRecordingType.SelectedIndex == 5)
                        {
                            days = DayMask.Weekends;
                            startTime = epgEvent.StartTime.AddMinutes(-slackTime);
                            endTime = epgEvent.StartTime.AddMinutes(slackTime);
                            useStartTime = true;
                        }

                        // A hidden Quality row leaves quality at 0, so its last selection is
                        // ignored.
                        RecordingQuality quality = 0;
                        if (this.uiQuality.Visible)
                        {
                            quality = (RecordingQuality)uiQuality.SelectedIndex;
                        }

                        if (this.uiRecordingType.SelectedIndex == 0)
                        {
                            // One-off scheduling returns null when it could not be placed, and the
                            // user is then told that no tuner was available.
                            ScheduledRecording recording = ScheduleHelperFactory.GetScheduleHelper().ScheduleRecording(epgEvent, uiPrePadding.SelectedIndex, uiPostPadding.SelectedIndex, quality);
                            if (recording == null)
                            {
                                // show message
                                PluginHelperFactory.GetPluginHelper().ShowMessage("No tuner available for this recording");
                            }
                        }
                        else
                        {
                            // Recurring scheduling passes the day mask, the Keep index and whether
                            // the start-time window applies; the returned object is not used
                            // further.
                            RecurringRecording recurring = ScheduleHelperFactory.GetScheduleHelper().ScheduleRecording(epgEvent, uiPrePadding.SelectedIndex, uiPostPadding.SelectedIndex, days, uiKeep.SelectedIndex, quality, useStartTime);
                        }
                    }
                    // The reload notification is sent only when a plugin callback has been set, in
                    // every OK branch.
                    if (callback != null)
                    {
                        EventBus.GetInstance().Notify("RELOAD_RECORDINGS");
                    }
                    PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                    break;

                case "Cancel":
                    PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                    break;
                case "Escape":
                    PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                    break;
                default:
                    result = false;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Returns the first focused option row in top-to-bottom order, or null when a button (or
        /// nothing) has focus, so key input is then not routed to a list.
        /// </summary>
        private UiDomainList GetActiveDomainList()
        {
            if (uiRecordingType.Selected)
            {
                return uiRecordingType;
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

            return null;
        }

        /// <summary>
        /// Clears focus on all seven controls before setting it on one, keeping the rule that at
        /// most one control has focus; other control types end up with no focus.
        /// </summary>
        private void SelectControl(UiControl control)
        {
            uiRecordingType.Selected = false;
            uiPrePadding.Selected = false;
            uiPostPadding.Selected = false;
            uiQuality.Selected = false;
            uiKeep.Selected = false;
            uiOkButton.Selected = false;
            uiCancelButton.Selected = false;

            if (control is UiDomainList)
            {
                ((UiDomainList)control).Selected = true;
            }
            else if (control is UiButton)
            {
                ((UiButton)control).Selected = true;
            }
        }

        /// <summary>
        /// Moves focus one step down the fixed order: type, pre, post, quality, keep, OK, Cancel.
        /// From Cancel nothing changes.
        /// </summary>
        private void NextControl()
        {
            if (uiRecordingType.Selected)
            {
                uiRecordingType.Selected = false;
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
                // A hidden row is passed over by recursing from it. The chain always stops at the
                // OK button, which has no visibility check, so the recursion cannot run away.
                if (!uiQuality.Visible)
                {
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
                uiOkButton.Selected = true;
            }
            else if (uiOkButton.Selected)
            {
                uiOkButton.Selected = false;
                uiCancelButton.Selected = true;
            }
        }

        /// <summary>
        /// Mirror of NextControl, moving up through the same order and passing over hidden rows the
        /// same way; from the recording type row nothing changes.
        /// </summary>
        private void PreviousControl()
        {
            if (uiCancelButton.Selected)
            {
                uiCancelButton.Selected = false;
                uiOkButton.Selected = true;
            }
            else if (uiOkButton.Selected)
            {
                uiOkButton.Selected = false;
                uiKeep.Selected = true;
                // If Keep is hidden, focus falls through to Quality, and if that is hidden too, on
                // to Post-Padding.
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
                uiRecordingType.Selected = true;
            }
        }

        /// <summary>
        /// Input goes first to the focused domain list, then to the command map for the TVGuide
        /// context, then to navigation keys. A key consumed at an earlier stage never reaches the
        /// later ones.
        /// </summary>
        public bool OnKeyDown(KeyEventArgs e)
        {
            bool handled = false;

            UiDomainList uiDomainList = GetActiveDomainList();
            if (uiDomainList != null)
            {
                handled = uiDomainList.OnKeyDown(e);
                if (handled)
                {
                    return true;
                }
            }

            String command = CommandHelper.GetInstance().GetCommand("TVGuide", e);
            if (command != null)
            {
                handled = HandleCommand(command);
                if (handled)
                {
                    return true;
                }
            }

            // From here every listed key counts as handled, even when it changes nothing, such as
            // Left with OK already focused.
            handled = true;
            switch (e.KeyCode)
            {
                case Keys.Up:
                    PreviousControl();
                    break;
                case Keys.Down:
                    NextControl();
                    break;

                case Keys.Left:
                    // Left and Right only move between the two buttons; on an option row they
                    // reach here only if the domain list did not take them.
                    if (this.uiCancelButton.Selected)
                    {
                        this.uiCancelButton.Selected = false;
                        this.uiOkButton.Selected = true;
                    }
                    break;

                case Keys.Right:
                    if (this.uiOkButton.Selected)
                    {
                        this.uiOkButton.Selected = false;
                        this.uiCancelButton.Selected = true;
                    }
                    break;

                // Return acts only on a focused button; on an option row it is still reported as
                // handled but does nothing here.
                case Keys.Return:
                    if (this.uiOkButton.Selected)
                    {
                        HandleCommand("OK");
                    }
                    else if (this.uiCancelButton.Selected)
                    {
                        HandleCommand("Cancel");
                    }
                    break;

                default:
                    handled = false;
                    break;
            }
            return handled;
        }

        /// <summary>
        /// The wheel is turned into Up or Down key presses through the full OnKeyDown path, so the
        /// focused domain list sees them first; a zero delta is ignored.
        /// </summary>
        public void OnMouseWheel(MouseEventArgs e)
        {
            if (e.Delta > 0)
            {
                this.OnKeyDown(new KeyEventArgs(Keys.Up));
            }
            else if (e.Delta < 0)
            {
                this.OnKeyDown(new KeyEventArgs(Keys.Down));
            }
        }

        public bool OnMouseMove(PointF location)
        {
            return false;
        }

        /// <summary>
        /// The callback is only checked for null when OK is handled; none of its members are called
        /// here.
        /// </summary>
        public void SetPluginCallback(IPluginCallback callback)
        {
            this.callback = callback;
        }

        public void Dispose()
        {
        }
        #endregion

        #region IUiDomainListCallback Members

        /// <summary>
        /// Nothing happens on value changes; all choices are read from SelectedIndex when OK is
        /// handled.
        /// </summary>
        public void SelectedDomainValue(UiDomainList sender, int selectedValueIndex, string selectedValue)
        {
        }
        #endregion
    }
}
