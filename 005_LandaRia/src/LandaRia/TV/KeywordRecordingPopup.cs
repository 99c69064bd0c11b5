/*
 * Presents a popup form for setting up a keyword-based recording rule. The user picks a day
 * pattern, channel, name, keyword text, padding, keep count, quality and directory; OK then saves
 * an existing scheduled or recurring recording, or schedules a new one through the schedule
 * helper. All controls are built once in Initialise on the first Activate and are seeded from
 * whichever existing recording was passed to the constructor; every other method assumes that has
 * happened. GetRenderList gathers the controls' render elements and also rebuilds the
 * rectangle-to-control map that OnClick hit-tests against. Typed text reaches the keyword and name
 * fields through OnKeyPress, while OnKeyDown handles navigation, digit entry and commands.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Collections;

using System.IO;

using System.Globalization;


using NorveRix;
using NorveRix.Utility;
using NorveRix.Controls;
using TalneNia;


namespace LandaRia.TV
{
	/// <summary>
	/// Acts as its own callback for every UiDomainList it creates, and as a key-press and
	/// plugin-callback target, so that conflict popups can hand control back to it.
	/// </summary>
	public class KeywordRecordingPopup : IScreenPlugin, UiDomainList.IUiDomainListCallback, IKeyPress, IPluginCallback
	{
		/// <summary>
		/// Guards Initialise so that controls are built only once, however often Activate is
		/// called.
		/// </summary>
		private bool initialised;

		/// <summary>
		/// Set only by the matching constructor. When non-null, OK edits and saves this recording
		/// instead of creating a new one, unless the chosen recording type forces it to be deleted
		/// first.
		/// </summary>
		private ScheduledRecording existingScheduledRecording;

		/// <summary>
		/// Set only by the matching constructor. When non-null, it seeds the form with its name,
		/// channel, keyword, padding, keep and directory, and it locks the recording type.
		/// </summary>
		private RecurringRecording existingRecurringRecording;

		UiStatic popupBackground;

		private SkinHelper skinHelper;

		private EPGEvent epgEvent;

		/// <summary>
		/// Holds every channel in load order. Entry i of this list appears at index i + 1 in
		/// uiChannel, because index 0 is "Any Channel".
		/// </summary>
		private List<Channel> channels;

		UiDomainList uiRecordingType;
		UiDomainList uiChannel;
		UiDomainList uiName;

		private UiDomainList uiKeyword;

		UiDomainList uiPrePadding;

		UiDomainList uiPostPadding;

		UiDomainList uiQuality;

		UiDomainList uiKeep;

		UiDomainList uiRecordingDirectory;

		UiButton uiOkButton;
		UiButton uiCancelButton;

		/// <summary>
		/// A reference to the callback object
		/// </summary>
		private IPluginCallback callback;

		/// <summary>
		/// Running numeric value of consecutive digit keys. Return uses it to jump to a channel by
		/// number, and any non-digit key resets it to 0.
		/// </summary>
		private int keyedValue;

		/// <summary>
		/// Text form of the digits in keyedValue. Once it reaches four characters, the digits are
		/// read as an HHMM time.
		/// </summary>
		private string keyedValueString = "";

		/// <summary>
		/// this holds the channel that is currently playing (if any)
		/// </summary>
		private Channel liveChannel;

		// Holds all extra recording directories
		private List<string> recordingDirectories;

		/// <summary>
		/// A dictionary of all clickable controls and their hilite layer rectangles
		/// </summary>
		Dictionary<RectangleF, UiControl> clickableControls = new Dictionary<RectangleF, UiControl>();

		/// <summary>
		/// Maps a short time string to minutes after midnight for each valid four-digit time keyed
		/// in; for example, "2130" stores 1290.
		/// </summary>
		private Dictionary<string, int> customTimes = new Dictionary<string, int>();


		/// <summary>
		/// Offset between a padding list index and its minute value: index 0 means -5 minutes, so
		/// minutes = index - 5.
		/// </summary>
		private const int MAX_NEGATIVE_PADDING_MINUTES = 5;

		/// <summary>
		/// Creates a popup for a brand-new keyword recording with no existing recording to edit.
		/// </summary>
		public KeywordRecordingPopup()
		{
		}

		/// <summary>
		/// Creates a popup that edits the given recurring recording. Its recording type is locked
		/// in Initialise.
		/// </summary>
		public KeywordRecordingPopup(RecurringRecording existingRecurringRecording)
		{
			this.existingRecurringRecording = existingRecurringRecording;
		}

		/// <summary>
		/// Creates a popup that edits the given single scheduled recording; its channel, name,
		/// padding and quality seed the form.
		/// </summary>
		public KeywordRecordingPopup(ScheduledRecording existingScheduledRecording)
		{
			this.existingScheduledRecording = existingScheduledRecording;
		}

		/// <summary>
		/// Must be called before the first Activate to have any effect, because Initialise reads
		/// liveChannel to preselect the channel only for new recordings.
		/// </summary>
		public void SetLiveChannel(Channel liveChannel)
		{
			this.liveChannel = liveChannel;
		}



		/// <summary>
		/// Initialises all the plugin variables
		/// </summary>
		private void Initialise()
		{
			// Set first so that a re-entrant Activate cannot build the controls twice.
			initialised = true;
			skinHelper = new SkinHelper(@"Popups\KeywordRecording.xml");
			// Values are substituted into the skin's "@" placeholders; only an existing recurring
			// recording fills in the title, period and channel details.
			var popupText = new Hashtable();
			if (existingRecurringRecording != null)
			{
				popupText["@title"] = existingRecurringRecording.Name;
				popupText["@subtitle"] = "";
				popupText["@description"] = "";
				popupText["@period"] = existingRecurringRecording.PeriodDescription;

				Channel channel = existingRecurringRecording.Channel;
				if (channel != null) {
					popupText["@channelNumberName"] = channel.FormattedNumber + " - " + channel.Name;
					popupText["@channelName"] = channel.Name;
					popupText["@channelNumber"] = channel.FormattedNumber;
					popupText["@channelIcon"] = NorveRix.Utility.ChannelIconCache.GetIcon(channel);
				}
			}
			else
			{
				popupText["@title"] = "";
				popupText["@subtitle"] = "";
				popupText["@description"] = "";
				popupText["@period"] = "";
			}

			// Vertical gap between successive option rows. The default of 4.5 is replaced by the
			// skin's optionSpacing attribute on OptionNormal when present, parsed with invariant
			// culture so that "4.5" reads the same in every locale.
			float optionSpacing = 4.5f;
			var optionsNode = skinHelper.GetElementNode("OptionNormal");
			if (optionsNode.Attributes.GetNamedItem("optionSpacing") != null)
				optionSpacing = float.Parse(optionsNode.Attributes.GetNamedItem("optionSpacing").InnerText,
					NumberFormatInfo.InvariantInfo);


			popupBackground = new UiStatic("ScheduleRecording", popupText, skinHelper);

			uiOkButton = new UiButton("PopupCenterButtonNormal", "PopupCenterButtonSelected", "OK", new Hashtable(), skinHelper);
			// Skin locations give the button centre, so half the button's width and height are
			// subtracted to obtain its top-left corner.
			PointF okLoc = skinHelper.GetElementLocation("ScheduleRecording", "okButton");
			uiOkButton.Location = new RectangleF(okLoc.X - uiOkButton.Location.Width / 2, okLoc.Y - uiOkButton.Location.Height / 2, uiOkButton.Location.Width, uiOkButton.Location.Height);
			uiCancelButton = new UiButton("PopupCenterButtonNormal", "PopupCenterButtonSelected", "Cancel", new Hashtable(), skinHelper);
			PointF cancelLoc = skinHelper.GetElementLocation("ScheduleRecording", "cancelButton");
			uiCancelButton.Location = new RectangleF(cancelLoc.X - uiCancelButton.Location.Width / 2,
				cancelLoc.Y - uiCancelButton.Location.Height / 2, uiCancelButton.Location.Width, uiCancelButton.Location.Height);

			// Row number of each option below uiRecordingType; each row's Y is uiRecordingType's Y
			// plus optionSpacing * order.
			int order = 0;
			var possibleRecordingTypes = new string[]
					{
						"Record Any Day",
						"Record Week Days (Monday-Friday)",
						"Record Weekends (Saturday, Sunday)",
					};
			// Index 0 is every day, 1 is weekdays and 2 is weekends. HandleCommand maps these same
			// indexes back to DayMask values.
			uiRecordingType = new UiDomainList("OptionNormal", "OptionSelected", "Recording Type", possibleRecordingTypes, 0, new Hashtable(),
				skinHelper, this);
			uiRecordingType.Selected = true;

			// Force recurring recordings to only have the ability to switch to another recurring recording
			if (existingRecurringRecording != null)
			{
				// A recurring recording's DayMask picks the matching type; the raw value 0xFF is
				// treated like DayMaskAllWeek, and any other mask falls back to index 0.
				if (existingRecurringRecording.DayMask == DayMask.DayMaskAllWeek || ((int)existingRecurringRecording.DayMask) == 0xFF)
				{
					uiRecordingType.SelectedIndex = 0;
				}
				else if (existingRecurringRecording.DayMask == DayMask.DayMaskWeekDays)
				{
					uiRecordingType.SelectedIndex = 1;
				}
				else if (existingRecurringRecording.DayMask == DayMask.DayMaskWeekend)
				{
					uiRecordingType.SelectedIndex = 2;
				}
				else
				{
					uiRecordingType.SelectedIndex = 0;
				}
				// Locked so that an existing recurring recording keeps its day pattern type.
				uiRecordingType.Lock();
			}

			// CHANNEL
			order = 1;

			// Set Any Channel to default
			int channelIndex = 0;

			if (existingRecurringRecording != null)
			{
				channelIndex = 0;
			}

			int channelElement = 1;

			// channels is filled here and is later indexed by uiChannel.SelectedIndex - 1, so the
			// two must stay in step.
			channels = Channel.LoadAll();

			var possibleChannels = new List<string> {"Any Channel"};
			foreach (var channel in channels)
			{
				possibleChannels.Add(channel.Name);

				// Preselection precedence: the recurring recording's channel, otherwise the
				// scheduled recording's channel, otherwise the live channel; if nothing matches,
				// "Any Channel" at index 0 stays selected.
				if (existingRecurringRecording != null)
				{
					if (existingRecurringRecording.ChannelOID == channel.OID)
					{
						channelIndex = channelElement;
					}
				}
				else if (existingScheduledRecording != null)
				{
					if (existingScheduledRecording.ChannelOID == channel.OID)
					{
						channelIndex = channelElement;
					}
				}
				else if (liveChannel != null && liveChannel.OID == channel.OID)
				{
					channelIndex = channelElement;
				}
				channelElement++;
			}
			// Only uiRecordingType starts selected, so keyboard navigation begins at the top row.
			uiChannel = new UiDomainList("OptionNormal", "OptionSelected", "Channel", possibleChannels.ToArray(), channelIndex, new Hashtable(), skinHelper, this);
			uiChannel.Selected = false;
			uiChannel.Location = new RectangleF(uiRecordingType.Location.X,
				uiRecordingType.Location.Y + (optionSpacing * order), uiRecordingType.Location.Width, uiRecordingType.Location.Height);

			// NAME
			order++;

			// The name list holds a single entry that OnKeyPress rewrites as the user types.
			// "Default" is replaced by the keyword when OK is pressed.
			var possibleName = new string[] {"Default"};
			if (existingRecurringRecording != null)
			{
				possibleName = new string[] {existingRecurringRecording.Name};
			}
			else if (existingScheduledRecording != null)
			{
				possibleName = new string[] {existingScheduledRecording.Name};
			}
			uiName = new UiDomainList("OptionNormal", "OptionSelected", "Name", possibleName, 0, new Hashtable(), skinHelper, this);
			uiName.Location = new RectangleF(uiRecordingType.Location.X, uiRecordingType.Location.Y + (optionSpacing * order), uiRecordingType.Location.Width,
				uiRecordingType.Location.Height);
			// Hidden but still rendered, navigable and typeable; whether it draws is left to the
			// control's own Visible handling.
			uiName.Visible = false;

			//KEYWORD
			order++;

			// Like the name, the keyword is a single editable entry. "None" is a placeholder that
			// OnKeyPress clears on the first typed character.
			var possibleKeyword = new string[] {"None"};
			if ((existingRecurringRecording != null) && (existingRecurringRecording.AdvancedRules != null))
			{
				// Stored rules have the form "KEYWORD: text"; removing the prefix leaves the bare
				// keyword for editing, and HandleCommand adds it back on save.
				possibleKeyword = new string[] {existingRecurringRecording.AdvancedRules.Replace("KEYWORD: ", "")};
			}

			uiKeyword = new UiDomainList("OptionNormal", "OptionSelected", "Keyword", possibleKeyword, 0, new Hashtable(), skinHelper, this);
			uiKeyword.Location = new RectangleF(uiRecordingType.Location.X, uiRecordingType.Location.Y + (optionSpacing * order), uiRecordingType.Location.Width,
				uiRecordingType.Location.Height);
			uiKeyword.Visible = false;

			// Settings supply the default padding (pre 1, post 2 minutes when unset); an existing
			// recording's own values override them, and keep is taken only from a recurring
			// recording.
			var settingsHelper = SettingsHelper.GetInstance();
			// Get defaults from settings
			int prePadding = settingsHelper.GetSetting("/Settings/Recording/PrePadding", 1);
			int postPadding = settingsHelper.GetSetting("/Settings/Recording/PostPadding", 2);
			int keep = 0;
			if (existingScheduledRecording != null)
			{
				prePadding = existingScheduledRecording.PrePadding;
				postPadding = existingScheduledRecording.PostPadding;
			}
			else if (existingRecurringRecording != null)
			{
				prePadding = existingRecurringRecording.PrePadding;
				postPadding = existingRecurringRecording.PostPadding;
				keep = existingRecurringRecording.Keep;
			}

			// PRE PADDING
			order++;

			var minutes = skinHelper.GetTranslation("minutes");
			var possiblePrePaddingOptions = new[]
				{
					"-5 " + skinHelper.GetTranslation("minutes"),
					"-4 " + skinHelper.GetTranslation("minutes"),
					"-3 " + skinHelper.GetTranslation("minutes"),
					"-2 " + skinHelper.GetTranslation("minutes"),
					"-1 " + skinHelper.GetTranslation("minute"),
					"None",
					"1 " + skinHelper.GetTranslation("minute")
				};

			// Shared by pre- and post-padding: 95 entries covering -5 to 89 minutes, where index =
			// minutes + 5.
			var array = new string[95];

			// The first seven entries are the hand-written labels for -5 to -1, "None" (index 5,
			// zero minutes) and 1 minute.
			for (int i = 0; i < possiblePrePaddingOptions.Length; i++)
			{
				array[i] = possiblePrePaddingOptions[i];
			}

			// i runs from 2 to 89, filling indexes 7 to 94 with "i minutes"; for example, index 12
			// shows 7 minutes.
			for (int i = 2; i < array.Length - 5; i++)
			{
				array[MAX_NEGATIVE_PADDING_MINUTES + i] = i.ToString() + " " + minutes;
			}

			// Converts stored minutes to a list index; default pre-padding 1 selects index 6. A
			// stored value outside -5..89 has no matching entry.
			uiPrePadding = new UiDomainList("OptionNormal", "OptionSelected", "Pre-Padding",
				array, prePadding + 5, new Hashtable(), skinHelper, this);
			uiPrePadding.Location = new RectangleF(uiRecordingType.Location.X, uiRecordingType.Location.Y + (optionSpacing * order),
				uiRecordingType.Location.Width, uiRecordingType.Location.Height);

			// POST PADDING
			order++;
			uiPostPadding = new UiDomainList("OptionNormal", "OptionSelected", "Post-Padding",
				array, postPadding + 5, new Hashtable(), skinHelper, this);
			uiPostPadding.Location = new RectangleF(uiRecordingType.Location.X, uiRecordingType.Location.Y + (optionSpacing * order),
				uiRecordingType.Location.Width, uiRecordingType.Location.Height);

			// QUALITY
			order++;
			// Recomputed for the directory row below; the value set here is not read before then.
			float qualityElementY = optionSpacing * order;

			// Quality index 0 ("Default") is used for new recordings; an existing recording's
			// RecordingQuality is cast straight to its list index.
			var quality = 0;
			if (existingScheduledRecording != null)
			{
				quality = (int)existingScheduledRecording.Quality;
			}
			if (existingRecurringRecording != null)
			{
				quality = (int)existingRecurringRecording.Quality;
			}
			var possibleQualityValues = new[]
												{
													"Default",
													"Good",
													"Better",
													"Best"
												};
			uiQuality = new UiDomainList("OptionNormal", "OptionSelected", "Quality",
				possibleQualityValues, quality, new Hashtable(), skinHelper, this);
			uiQuality.Location = new RectangleF(uiRecordingType.Location.X,
				uiRecordingType.Location.Y + (optionSpacing * order), uiRecordingType.Location.Width, uiRecordingType.Location.Height);
			// Quality stays hidden, so NextControl and PreviousControl skip it, GetRenderList
			// omits it, and OK keeps each recording's existing quality (or Default for new ones).
			uiQuality.Visible = false;

			//KEEP
			var recordings = skinHelper.GetTranslation("recordings");
			// Index 0 means keep all recordings, and index n means keep n recordings, up to 29;
			// the index itself is saved as Keep.
			var possibleKeepOptions = new string[30];
			possibleKeepOptions[0] = "All Recordings";
			possibleKeepOptions[1] = "1 " + skinHelper.GetTranslation("recording");
			for (int i = 2; i < possibleKeepOptions.Length; i++)
			{
				possibleKeepOptions[i] = i.ToString() + " " + recordings;
			}

			uiKeep = new UiDomainList("OptionNormal", "OptionSelected", "Keep", possibleKeepOptions,
				keep, new Hashtable(), skinHelper, this);
			// Placed on the same row as uiQuality because order is not advanced; since Quality is
			// hidden, Keep visibly occupies that row.
			uiKeep.Location = new RectangleF(uiRecordingType.Location.X, uiRecordingType.Location.Y + (optionSpacing * order),
				uiRecordingType.Location.Width, uiRecordingType.Location.Height);

			// RECORDING LOCATION
			order++;
			qualityElementY = optionSpacing * order;

			// channelElement is reused here as the running index of each extra directory, which is
			// entry 1 onward after "Default".
			int recordingDirectory = 0;
			channelElement = 0;

			recordingDirectories = new List<string>();
			recordingDirectories.Add("Default");

			// The setting is a '~'-separated list in which only every second field (positions 0,
			// 2, 4…) is taken as a directory name; "none" means there are no extra directories.
			string recordingDirectoryList = settingsHelper.GetSetting("/Settings/Recording/ExtraRecordingDirectories", "none");
			if (recordingDirectoryList != "none")
			{
				var recordingDirectoryListSplit = recordingDirectoryList.Split(new[] { '~' }, StringSplitOptions.RemoveEmptyEntries);
				// For example, "A~x~B~y" yields the list Default, A, B, with B at index 2.
				for (var i = 0; i < recordingDirectoryListSplit.Length; i += 2)
				{
					if (recordingDirectoryListSplit[i] == "")
						break;

					channelElement++;
					recordingDirectories.Add(recordingDirectoryListSplit[i]);


					{
						// Recordings store the directory as its name in square brackets, so a
						// stored "[B]" selects B. A scheduled recording is matched through its
						// Filename.
						string recordingDiretoryID = "[" + recordingDirectoryListSplit[i] + "]";
						if (existingRecurringRecording != null)
						{
							if (existingRecurringRecording.RecordingDirectoryID == recordingDiretoryID)
							{
								recordingDirectory = channelElement;
							}
						}
						else if (existingScheduledRecording != null)
						{

							if (existingScheduledRecording.Filename == recordingDiretoryID)
							{
								recordingDirectory = channelElement;
							}
						}
					}
				}
			}

			// Index 0 ("Default") means no directory ID is saved; HandleCommand rebuilds "[name]"
			// from recordingDirectories for any other index.
			uiRecordingDirectory = new UiDomainList("OptionNormal", "OptionSelected", "Directory", recordingDirectories.ToArray(), recordingDirectory, new Hashtable(), skinHelper, this);
			uiRecordingDirectory.Location = new RectangleF(uiRecordingType.Location.X,
				uiRecordingType.Location.Y + qualityElementY, uiRecordingType.Location.Width, uiRecordingType.Location.Height);
			uiRecordingDirectory.Visible = true;

			qualityElementY += optionSpacing;
		}





		/// <summary>
		/// Returns the name of this plugin
		/// </summary>
		/// <returns>String</returns>
		public string GetName()
		{
			return "Manual Recording";
		}

		/// <summary>
		/// Returns a basic description of the plugin
		/// </summary>
		/// <returns>String</returns>
		public string GetDescription()
		{
			return "Manual Recording";
		}

		/// <summary>
		/// Called when the plugin is set as the active rendering plugin.
		/// Use this to reset any transient variables etc.
		/// </summary>
		public void Activate()
		{
			// Controls exist only after this call, and every rendering and input method
			// dereferences them.
			if (!initialised)
				Initialise();
		}

		/// <summary>
		/// Gets called when this plugin will no longer be rendered to the screen
		/// some other plugin will be taking over.
		/// </summary>
		public void Deactivate()
		{
		}

		/// <summary>
		/// Returns true if this plugin is currently active rendering plugin
		/// </summary>
		/// <returns>Bool</returns>
		public bool NeedsRendering()
		{
			return true;
		}

		/// <summary>
		/// Returns a list of things to be rendered
		/// </summary>
		/// <returns></returns>
		public List<UiElement> GetRenderList()
		{
			// The order of AddRange calls sets the drawing order, with the background first and
			// the buttons last.
			var uiElements = new List<UiElement>();
			uiElements.AddRange(popupBackground.GetRenderList());
			uiElements.AddRange(uiRecordingType.GetRenderList());
			uiElements.AddRange(uiChannel.GetRenderList());
			uiElements.AddRange(uiName.GetRenderList());
			uiElements.AddRange(uiKeyword.GetRenderList());
			uiElements.AddRange(uiPrePadding.GetRenderList());
			uiElements.AddRange(uiPostPadding.GetRenderList());
			// Keep and Quality are the only controls whose visibility is checked here.
			if (uiKeep.Visible)
				uiElements.AddRange(uiKeep.GetRenderList());
			if (uiQuality.Visible)
				uiElements.AddRange(uiQuality.GetRenderList());
			uiElements.AddRange(uiRecordingDirectory.GetRenderList());
			uiElements.AddRange(uiOkButton.GetRenderList());
			uiElements.AddRange(uiCancelButton.GetRenderList());

			// build a list of hilite layer rectangles and their controls
			clickableControls = new Dictionary<RectangleF, UiControl>();
			// Rebuilt on every render so that hit areas follow the current control locations.
			// Until the first render the map is empty and OnClick handles nothing.
			clickableControls[uiRecordingType.Location] = uiRecordingType;
			clickableControls[uiChannel.Location] = uiChannel;
			clickableControls[uiName.Location] = uiName;
			clickableControls[uiKeyword.Location] = uiKeyword;
			clickableControls[uiPrePadding.Location] = uiPrePadding;
			clickableControls[uiPostPadding.Location] = uiPostPadding;
			clickableControls[uiQuality.Location] = uiQuality;
			// Keys are rectangles, so controls sharing a location overwrite one another; because
			// uiKeep shares uiQuality's row, this entry replaces uiQuality's.
			clickableControls[uiKeep.Location] = uiKeep;
			clickableControls[uiRecordingDirectory.Location] = uiRecordingDirectory;
			clickableControls[uiOkButton.Location] = uiOkButton;
			clickableControls[uiCancelButton.Location] = uiCancelButton;

			return uiElements;
		}

		/// <summary>
		/// Handle mouse clicks
		/// </summary>
		/// <param name="location"></param>
		/// <returns></returns>
		public bool OnClick(PointF location)
		{
			// Returns after the first rectangle that contains the point, so overlapping controls
			// are resolved by dictionary order.
			foreach (var rect in clickableControls.Keys)
			{
				if (rect.Contains(location))
				{
					// A list reacts to the click only if it was already selected, so the first
					// click selects a row and later clicks pass through to change its value.
					if (clickableControls[rect].Selected && clickableControls[rect] is UiDomainList)
					{
						clickableControls[rect].OnClick(location);
					}

					SelectControl(clickableControls[rect]);

					// Selecting a button by clicking also fires it, so a single click on OK or
					// Cancel acts immediately.
					if (uiOkButton.Selected)
					{
						HandleCommand("OK");
					}
					else if (uiCancelButton.Selected)
					{
						HandleCommand("Cancel");
					}
					return true;
				}
			}

			// False lets the host pass the click on when it misses every control.
			return false;
		}

		/// <summary>
		/// Handle double mouse clicks
		/// </summary>
		/// <param name="location"></param>
		/// <returns></returns>
		public bool OnDblClick(PointF location)
		{
			return false;
		}

		/// <summary>
		/// Handle user commands
		/// </summary>
		/// <param name="command"></param>
		/// <returns>True if the command was handled</returns>
		public bool HandleCommand(string command)
		{
			var handled = true;

			switch (command)
			{
				case "OK":

					// The keyword list's only entry is the typed text.
					var keyword = uiKeyword.PossibleValues[0];
					// Rejecting quotes, empty text and the "None" placeholder keeps the popup open
					// with the keyword selected, and still reports the command as handled.
					if (keyword == "" || keyword == "None" || keyword.Contains("\"") || keyword.Contains("'"))
					{
						PluginHelperFactory.GetPluginHelper().ShowMessage("Invalid keyword");
						SelectControl(uiKeyword);
						return true;
					}

					// An untouched name falls back to the keyword, so the recording is titled
					// after what it searches for.
					var name = uiName.PossibleValues[0];
					if (name == "Default")
						name = keyword;

					// Changing a single scheduled recording to a weekday or weekend type deletes
					// it; choosing "any day" for a recurring recording deletes that. In either
					// case the reference is cleared and the code falls through to scheduling a new
					// recording below.
					if (existingScheduledRecording != null && uiRecordingType.SelectedIndex != 0)
					{
						existingScheduledRecording.Delete();
						existingScheduledRecording = null;
					}
					else if (existingRecurringRecording != null && uiRecordingType.SelectedIndex == 0)
					{
						existingRecurringRecording.Delete();
						existingRecurringRecording = null;
					}

					Channel channel = null;
					// Index 0 is "Any Channel" and leaves channel null; index n maps to channels[n
					// - 1].
					if (uiChannel.SelectedIndex > 0)
					{
						channel = channels[uiChannel.SelectedIndex - 1];
					}

					string recordingDirectoryID = null;
					// A null ID stands for the default directory.
					if (uiRecordingDirectory.SelectedIndex != 0)
					{
						recordingDirectoryID = "[" + recordingDirectories[uiRecordingDirectory.SelectedIndex] + "]";
					}

					string advancedRules = null;
					// The validation above guarantees the keyword is not "None", so a rule string
					// is always produced here.
					if (uiKeyword.PossibleValues[0].ToLower() != "none")
					{
						advancedRules = "KEYWORD: " + uiKeyword.PossibleValues[0];
					}

					// Editing a scheduled recording: a null channel is saved as OID 0 named "All
					// Channels", and the list indexes convert back to minutes by subtracting 5.
					// For example, index 7 saves 2 minutes.
					if (existingScheduledRecording != null)
					{
						if (channel == null)
						{
							existingScheduledRecording.ChannelOID = 0;
							existingScheduledRecording.ChannelName = "All Channels";
						}
						else
						{
							existingScheduledRecording.ChannelOID = channel.OID;
							existingScheduledRecording.ChannelName = channel.Name;
						}
						existingScheduledRecording.Name = uiName.PossibleValues[0];

						existingScheduledRecording.PrePadding = (uiPrePadding.SelectedIndex - MAX_NEGATIVE_PADDING_MINUTES);
						existingScheduledRecording.PostPadding = (uiPostPadding.SelectedIndex - MAX_NEGATIVE_PADDING_MINUTES);
						if (this.uiQuality.Visible)
							existingScheduledRecording.Quality = (RecordingQuality)uiQuality.SelectedIndex;
						existingScheduledRecording.Save();
						ScheduleHelperFactory.GetScheduleHelper().ReloadSchedule();


					}
					else if (existingRecurringRecording != null)
					{
						// A recurring recording takes a Channel object, so "any channel" is
						// represented by a new Channel with OID 0.
						if (channel == null)
						{
							var allChannels = new Channel();
							allChannels.OID = 0;
							allChannels.Name = "All Channels";
							existingRecurringRecording.Channel = allChannels;
						}
						else
						{
							existingRecurringRecording.Channel = channel;
						}

						
						existingRecurringRecording.PrePadding = (uiPrePadding.SelectedIndex - MAX_NEGATIVE_PADDING_MINUTES);
						existingRecurringRecording.PostPadding = (uiPostPadding.SelectedIndex - MAX_NEGATIVE_PADDING_MINUTES);
						existingRecurringRecording.Keep = uiKeep.SelectedIndex;
						existingRecurringRecording.Name = name;
						existingRecurringRecording.AdvancedRules = advancedRules;
						existingRecurringRecording.RecordingDirectoryID = recordingDirectoryID;

						if (this.uiQuality.Visible)
							existingRecurringRecording.Quality = (RecordingQuality)uiQuality.SelectedIndex;

						existingRecurringRecording.Save();
						// After saving, recurring recordings are refreshed through the recording
						// service before the schedule is reloaded.
						RecordingServiceProxy.GetInstance().UpdateAllRecurringRecordings();
						ScheduleHelperFactory.GetScheduleHelper().ReloadSchedule();
					}
					else
					{
						int slotMinutes = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/TimeSlotMinutes", 90);

						// These are raw list indexes; the 5-minute offset is subtracted only in
						// the ScheduleRecording call.
						int prePadding = this.uiPrePadding.SelectedIndex;
						int postPadding = this.uiPostPadding.SelectedIndex;

						RecordingQuality quality = RecordingQuality.Default;
						if (this.uiQuality.Visible)
							quality = (RecordingQuality)this.uiQuality.SelectedIndex;
						int keep = this.uiKeep.SelectedIndex;

						// Index 0 maps to the raw mask 0xFF, index 1 to weekdays and index 2 to
						// weekends, mirroring the mapping in Initialise.
						DayMask mask = (DayMask)0xFF;
						if (uiRecordingType.SelectedIndex == 0)
						{
							mask = (DayMask)0xFF;
						}
						else if (uiRecordingType.SelectedIndex == 1)
						{
							mask = DayMask.DayMaskWeekDays;
						}
						else if (uiRecordingType.SelectedIndex == 2)
						{
							mask = DayMask.DayMaskWeekend;
						}

						int channelOID = 0;
						if (channel != null)
						{
							channelOID = channel.OID;
						}

						// The new rule is given a start of now and an end one hour later.
						DateTime startDate = DateTime.Now;
						DateTime endDate = DateTime.Now.AddMinutes(60);

						ScheduleHelperFactory.GetScheduleHelper().ScheduleRecording(name, channelOID, startDate, endDate,
							prePadding - MAX_NEGATIVE_PADDING_MINUTES, postPadding - MAX_NEGATIVE_PADDING_MINUTES, mask, keep, quality, advancedRules, recordingDirectoryID);

						Logger.Debug("");
					}

					// The reload notification is sent only when a host has registered a callback
					// through SetPluginCallback.
					if (callback != null)
					{
						EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "RELOAD_RECORDINGS");
					}

					// Passing null to ActivatePopup clears the active popup. OK, Cancel and Escape
					// all end this way, except when OK fails keyword validation.
					PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
					break;
				case "Cancel":
					PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
					break;
				case "Escape":
					PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
					break;
				// Unknown commands return false so the caller can try other handlers.
				default:
					handled = false;
					break;
			}

			return handled;
		}

		/// <summary>
		/// Returns the currently selected uiDomainList
		/// </summary>
		/// <returns></returns>
		private UiDomainList GetActiveDomainList()
		{
			// Checks rows in top-to-bottom order; SelectControl keeps at most one selected, and
			// null means a button or nothing is selected.
			if (uiRecordingType.Selected)
				return uiRecordingType;

			if (uiChannel.Selected)
				return uiChannel;

			if (uiName.Selected)
				return uiName;
			if (uiKeyword.Selected)
				return uiKeyword;

			if (uiPrePadding.Selected)
				return uiPrePadding;

			if (uiPostPadding.Selected)
				return uiPostPadding;

			if (uiQuality.Selected)
				return uiQuality;

			if (uiKeep.Selected)
				return uiKeep;

			if (uiRecordingDirectory.Selected)
				return uiRecordingDirectory;

			return null;
		}

		/// <summary>
		/// Change the currently selected control
		/// </summary>
		/// <param name="control"></param>
		private void SelectControl(UiControl control)
		{
			// Clears every control, including the buttons, before setting the requested one.
			uiRecordingType.Selected = false;
			uiChannel.Selected = false;
			uiName.Selected = false;
			uiKeyword.Selected = false;
			uiPrePadding.Selected = false;
			uiPostPadding.Selected = false;
			uiQuality.Selected = false;
			uiKeep.Selected = false;
			uiOkButton.Selected = false;
			uiCancelButton.Selected = false;
			uiRecordingDirectory.Selected = false;

			// Controls of any other type end up with nothing selected.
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
		/// Switch to the next control
		/// </summary>
		private void NextControl()
		{
			// Moves one row down in screen order and stops at Cancel; the Down key calls it.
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
				uiKeyword.Selected = true;
			}
			else if (uiKeyword.Selected)
			{
				uiKeyword.Selected = false;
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
				// Recurses to step past a hidden row. Quality is hidden, so going Down from
				// Post-Padding lands on Keep.
				if (!uiQuality.Visible)
					NextControl();
			}
			else if (uiQuality.Selected)
			{
				uiQuality.Selected = false;
				uiKeep.Selected = true;
				if (!uiKeep.Visible)
					NextControl();
			}
			else if (uiKeep.Selected)
			{
				uiKeep.Selected = false;
				uiRecordingDirectory.Selected = true;
			}
			else if (uiRecordingDirectory.Selected)
			{
				uiRecordingDirectory.Selected = false;
				uiOkButton.Selected = true;
			}
			else if (uiOkButton.Selected)
			{
				uiOkButton.Selected = false;
				uiCancelButton.Selected = true;
			}
		}

		/// <summary>
		/// Switch to the previous control
		/// </summary>
		private void PreviousControl()
		{
			// Moves one row up in screen order and stops at Recording Type; the Up key calls it.
			if (uiCancelButton.Selected)
			{
				uiCancelButton.Selected = false;
				uiOkButton.Selected = true;
			}
			else if (uiOkButton.Selected)
			{
				uiOkButton.Selected = false;
				uiRecordingDirectory.Selected = true;
			}
			else if (uiRecordingDirectory.Selected)
			{
				uiRecordingDirectory.Selected = false;
				uiKeep.Selected = true;
			}
			else if (uiKeep.Selected)
			{
				uiKeep.Selected = false;
				uiQuality.Selected = true;
				// Recurses so that going Up from Keep skips the hidden Quality row and lands on
				// Post-Padding.
				if (!uiQuality.Visible)
					PreviousControl();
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
				uiKeyword.Selected = true;
			}
			else if (uiKeyword.Selected)
			{
				uiKeyword.Selected = false;
				uiName.Selected = true;

				if (!uiKeep.Visible)
					PreviousControl();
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
		/// Handles backspace etc while entering the advanced rules domain
		/// </summary>
		/// <param name="e"></param>
		/// <returns></returns>
		private bool AdvancedRulesKey(KeyEventArgs e)
		{
			// Left trims the last keyword character, restoring "None" if the text becomes empty;
			// Right appends a space.
			if (e.KeyCode == Keys.Left)
			{
				if (uiKeyword.PossibleValues[0].ToLower() != "none")
				{
					string newString = uiKeyword.PossibleValues[0];
					newString = newString.Substring(0, newString.Length - 1);
					if (newString == "")
					{
						newString = "None";
					}
					uiKeyword.PossibleValues = new[] { newString };
				}
			}
			else if (e.KeyCode == Keys.Right)
			{
				string newString = uiKeyword.PossibleValues[0];
				newString += " ";
				uiKeyword.PossibleValues = new[] {newString};
			}

			// The result is ignored by OnKeyDown, which always goes on to its own key switch
			// afterwards.
			return false;
		}

		/// <summary>
		/// Handle key presses.
		/// If this plugin is the active render plugin and the active controller has the focus
		/// then all key presses will be passed to this routine.
		/// Note, some keys are absorbed by the system, so cant be used.
		/// </summary>
		/// <param name="e"></param>
		/// <returns></returns>
		public bool OnKeyDown(KeyEventArgs e)
		{
			// Keys go in turn to the selected list, the Escape keyword reset, the TVGuide command
			// map, keyword editing and finally the local switch, stopping at the first handler
			// that claims them.
			var handled = false;

			var activeDomainList = GetActiveDomainList();

			// send the key down to the domain list for processing
			if (activeDomainList != null)
			{
				handled = activeDomainList.OnKeyDown(e);

				// no need to continue processing key if already handled by domainlist
				if (handled)
					return true;
			}

			// allow Escape to reset the advanced rules to none
			if (e.KeyCode == Keys.Escape && ((uiKeyword.Selected) && (uiKeyword.PossibleValues[0].ToLower() != "none")))
			{
				// With the keyword selected, Escape clears a typed keyword instead of closing the
				// popup; a second Escape finds "None" and carries on.
				uiKeyword.PossibleValues = new[] { "None" };
				return true;
			}

			//now handle other keys
			string command = Utility.CommandHelper.GetInstance().GetCommand("TVGuide", e);
			// Commands are looked up in the "TVGuide" key map, so keys bound there (for example to
			// OK or Escape) act through HandleCommand.
			if (command != null)
			{
				handled = HandleCommand(command);
				if (handled)
					return true;
			}

			bool keyed = false;
			if (uiKeyword.Selected)
			{
				AdvancedRulesKey(e);
			}

			handled = true;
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
					keyed = true;
					// The key value minus 48 gives the digit, so D7 adds 7. Digits accumulate, for
					// example 1, 2 then 3 give 123.
					int digit = e.KeyValue - 48;
					keyedValue *= 10;
					keyedValue += digit;
					keyedValueString += "" + ((char)e.KeyValue);
					// A fifth digit would exceed 9999, so the entry restarts from that digit
					// alone; 2130 followed by 5 becomes 5.
					if (keyedValue > 9999)
					{
						keyedValue = e.KeyValue - 48;
						keyedValueString = "" + ((char)e.KeyValue);
					}

					// Four digits are read as HHMM; for example, 2130 gives hours 21 and minutes
					// 30. Values such as 2460 are ignored.
					if (keyedValueString.Length == 4)
					{
						try
						{
							int hours = keyedValue / 100;
							int minutes = keyedValue % 100;

							if (hours < 24 && minutes < 60)
							{
								DateTime customTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, hours, minutes, 0);

								string shortTimeStamp = customTime.ToShortTimeString();
								// The short time string depends on the current culture; the stored
								// value is minutes after midnight, 21 * 60 + 30 = 1290.
								customTimes[shortTimeStamp] = hours * 60 + minutes;
							}
						}
						catch (Exception)
						{
						}
					}

					break;
				case Keys.Up:
					PreviousControl();
					break;
				case Keys.Down:
					NextControl();
					break;
				// Left and Right only toggle between the OK and Cancel buttons. Lists receive
				// these keys earlier through their own OnKeyDown.
				case Keys.Left:
					if (uiCancelButton.Selected)
					{
						uiCancelButton.Selected = false;
						uiOkButton.Selected = true;
					}
					break;
				case Keys.Right:
					if (uiOkButton.Selected)
					{
						uiOkButton.Selected = false;
						uiCancelButton.Selected = true;
					}
					break;
				// With the keyword selected, the earlier check has already cleared any typed
				// keyword, so this branch usually finds "None" and reports the key unhandled,
				// letting the host deal with it.
				case Keys.Escape:
					if (uiKeyword.Selected)
					{
						if (uiKeyword.PossibleValues[0].ToLower() != "none")
						{
							uiKeyword.PossibleValues = new[] { "None" };
						}
						else
						{
							handled = false;
						}
					}
					break;
				// keyedValue is still intact here because the reset runs after the switch.
				case Keys.Return:
					if (uiOkButton.Selected)
					{
						HandleCommand("OK");
					}
					else if (uiCancelButton.Selected)
					{
						HandleCommand("Cancel");
					}
					else if (uiChannel.Selected && keyedValue != 0)
					{
						// the first entry of the channel list is "Any Channel"
						int index = 1;
						// Selects the first channel whose Number equals the typed digits, offset
						// by one for "Any Channel"; if nothing matches, the selection stays
						// unchanged.
						foreach (var channel in channels)
						{
							if (channel.Number == keyedValue)
							{
								uiChannel.SelectedIndex = index;
								break;
							}
							index++;
						}
					}
					break;

				default:
					handled = false;
					break;
			}

			// Any non-digit key ends the digit sequence, so the next digit starts a fresh number.
			if (!keyed)
			{
				keyedValue = 0;
				keyedValueString = "";
			}

			return handled;
		}

		public void OnMouseWheel(MouseEventArgs e)
		{
			// Scrolling up moves to the previous row and scrolling down to the next, going through
			// OnKeyDown as the Up and Down keys would; a zero delta does nothing.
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

		/// <summary>
		/// A non-null callback enables the RELOAD_RECORDINGS notification after OK.
		/// </summary>
		public void SetPluginCallback(IPluginCallback callback)
		{
			this.callback = callback;
		}

		public void Dispose()
		{
			// Dereferences the controls built in Initialise, so it expects Activate to have run.
			Logger.Debug("ManualRecordingPopup.Dispose()");
			popupBackground.Dispose();
			uiRecordingType.Dispose();
			uiChannel.Dispose();
			uiName.Dispose();
			uiKeyword.Dispose();
			uiPrePadding.Dispose();
			uiPostPadding.Dispose();
			uiQuality.Dispose();
			uiKeep.Dispose();
			uiOkButton.Dispose();
			uiCancelButton.Dispose();
		}

		/// <summary>
		/// Required by the domain list callback interface; value changes take effect only when OK
		/// reads the lists.
		/// </summary>
		public void SelectedDomainValue(UiDomainList sender, int selectedValueIndex, string selectedValue)
		{
		}

		public bool OnKeyPress(KeyPressEventArgs e)
		{
			// Text input goes to the keyword or name field only while that row is selected. In
			// both cases the key is reported handled, even when it is ignored.
			if (uiKeyword.Selected)
			{
				// The first key typed replaces the "None" placeholder instead of appending to it.
				if (uiKeyword.PossibleValues[0].ToLower() == "none")
				{
					uiKeyword.PossibleValues = new[] {""};
				}

				var key = e.KeyChar;
				// Character 8 is backspace, which removes one character and leaves an empty string
				// unchanged; other control characters below 32 are ignored.
				if (key == 8)
				{
					var name = uiKeyword.PossibleValues[0];
					if (name != "")
					{
						name = name.Substring(0, name.Length - 1);
					}
					uiKeyword.PossibleValues = new[] { name };
				}
				else if (key >= 32)
				{
					var name = uiKeyword.PossibleValues[0];
					name += key;
					uiKeyword.PossibleValues = new[] { name };
				}
					return true;
			}
			else if (uiName.Selected)
			{
				// Both "None" and "Default" are placeholders, so typing starts from an empty name.
				if (uiName.PossibleValues[0].ToLower() == "none")
				{
					uiName.PossibleValues = new[] { "" };
				}
				if (uiName.PossibleValues[0].ToLower() == "default")
				{
					uiName.PossibleValues = new[] { "" };
				}

				var key = e.KeyChar;
				if (key == 8)
				{
					var name = uiName.PossibleValues[0];
					if (name != "")
					{
						name = name.Substring(0, name.Length - 1);
					}
					uiName.PossibleValues = new[] { name };
				}
				else if (key >= 32)
				{
					var name = uiName.PossibleValues[0];
					name += key;
					uiName.PossibleValues = new[] { name };
				}
				return true;
			}
			// Keys typed while any other row is selected are left for the host.
			return false;
		}

		public void PluginCallback(object source, string command, object args)
		{
			// When a conflict popup asks to reschedule, the OK path runs again with the form's
			// current values.
			if ((source is ResolveConflictPopup) && (command == "Reschedule"))
			{
				HandleCommand("OK");
			}
		}
	}
}
