/*
 * Shows a popup that schedules a new recording from a guide event, or edits the padding, directory
 * and keep count of an existing one-off or recurring recording. The constructor used decides the
 * mode. Activate builds every control from the skin once, through Initialise. GetRenderList
 * returns the drawables and also rebuilds the hit-test map that OnClick reads, so clicks only
 * register after a render. Keys go first to the selected option list, then to mapped commands,
 * then to arrow and Return navigation. HandleCommand("OK") saves or schedules through the schedule
 * helper and closes the popup by activating a null popup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using NorveRix;
using NorveRix.Controls;
using LandaRia.Utility;

namespace LandaRia.TV
{
	/// <summary>
	/// Acts as a screen plugin, as the callback for its own option lists, and as the callback of a
	/// ResolveConflictPopup it may open when a new recording clashes.
	/// </summary>
	public class ScheduleRecordingPopup : IScreenPlugin, UiDomainList.IUiDomainListCallback, IPluginCallback
	{
		/// <summary>
		/// Guards Initialise so that activating the popup again keeps the controls and their
		/// current selections.
		/// </summary>
		private bool initialised=false;
		/// <summary>
		/// When set, OK edits this one-off recording instead of scheduling a new one.
		/// </summary>
		private ScheduledRecording existingScheduledRecording=null;
		/// <summary>
		/// When set, OK edits this recurring recording; only the recurring constructor sets it, and
		/// epgEvent then stays null.
		/// </summary>
		private RecurringRecording existingRecurringRecording=null;
		/// <summary>
		/// Maps each control's rectangle to that control for hit testing. It stays empty until the
		/// first GetRenderList call, so OnClick returns false before any render.
		/// </summary>
		private Dictionary<RectangleF, UiControl> clickableControls=new Dictionary<RectangleF, UiControl>();

		private UiStatic popupBackground=null;
		
		private SkinHelper skinHelper=null;

		/// <summary>
		/// Holds the guide event being scheduled. For an existing one-off recording it may be
		/// rebuilt from that recording's cached details.
		/// </summary>
		private EPGEvent epgEvent=null;

		private UiDomainList uiRecordingType=null;
		private UiDomainList uiPrePadding=null;
		private UiDomainList uiPostPadding=null;
		private UiDomainList uiRecordingDirectory=null;
		private UiDomainList uiKeep=null;
		private UiButton uiOkButton=null;
		private UiButton uiCancelButton=null;

		/// <summary>
		/// Index 0 is always "Default", and later entries line up one-to-one with the indexes of
		/// uiRecordingDirectory.
		/// </summary>
		private List<string> recordingDirectories=null;

		IPluginCallback callback=null;

		/// <summary>
		/// Offset between a padding list index and its minutes: index = minutes + 5. For example, 1
		/// minute of padding sits at index 6 and index 0 means -5 minutes.
		/// </summary>
		const int MAX_NEGATIVE_PADDING_MINUTES=5;
		
		/// <summary>
		/// When epgEvent is null, existingScheduledRecording must not be null, because its cached
		/// details are read.
		/// </summary>
		public ScheduleRecordingPopup(EPGEvent epgEvent, ScheduledRecording existingScheduledRecording)
		{
			Logger.Debug("ScheduleRecordingPopup()");
			this.epgEvent=epgEvent;

			this.existingScheduledRecording=existingScheduledRecording;

			// populate the EPGEvent from the cached details in the scheduled recording
			if (this.epgEvent==null && existingScheduledRecording.CachedEventDetails!=null)
				this.epgEvent=EPGEvent.Parse(existingScheduledRecording.CachedEventDetails);
		}

		/// <summary>
		/// epgEvent is left null, so Initialise fills the skin text from the recurring recording
		/// itself.
		/// </summary>
		public ScheduleRecordingPopup(RecurringRecording existingRecurringRecording)
		{
			this.existingRecurringRecording=existingRecurringRecording;
		}

		/// <summary>
		/// Builds the skin properties and all controls. uiRecordingType must be created first,
		/// because the other option lists copy its location and size and stack below it.
		/// </summary>
		private void Initialise()
		{
			initialised=true;
			skinHelper=new SkinHelper("Popups\\ScheduleRecording.xml");

			// Defaults make sure every placeholder the skin may reference exists. Only the
			// guide-event branch below fills genre, audio, quality and the other fields with real
			// values.
			Hashtable skinProps=new Hashtable();
			skinProps["@genre"]="";
			skinProps["@audio"]="";
			skinProps["@quality"]="";
			skinProps["@aspect"]="";
			skinProps["@starRating"]="";
			skinProps["@rating"]="";
			skinProps["@originalAirDate"]="";
			skinProps["@firstRun"]=true;

			// The recurring case is checked first. A one-off recording uses its own fields only
			// when no event details could be recovered; otherwise the event's details are shown.
			if (existingRecurringRecording!=null)
			{
				skinProps["@title"]=existingRecurringRecording.Name;
				skinProps["@subtitle"]="";
				skinProps["@description"]="";
				skinProps["@period"]=existingRecurringRecording.PeriodDescription;

				Channel channel=existingRecurringRecording.Channel;
				if (channel!=null)
				{
					skinProps["@channelNumberName"]=channel.FormattedNumber+" - "+channel.Name;
					skinProps["@channelName"]=channel.Name;
					skinProps["@channelNumber"]=channel.FormattedNumber;
					skinProps["@channelIcon"]=NorveRix.Utility.ChannelIconCache.GetIcon(channel);
				}
			}
			else if (existingScheduledRecording!=null && epgEvent==null)
			{
				skinProps["@title"]=existingScheduledRecording.Name;
				skinProps["@subtitle"]="";
				skinProps["@description"]="";
				skinProps["@period"]=LandaRia.Utility.DateHelper.GetPeriodDescription(existingScheduledRecording.StartTime, existingScheduledRecording.EndTime);

				Channel channel=Channel.LoadByOID(existingScheduledRecording.ChannelOID);
				if (channel!=null)
				{
					skinProps["@channelNumberName"]=channel.FormattedNumber+" - "+channel.Name;
					skinProps["@channelName"]=channel.Name;
					skinProps["@channelNumber"]=channel.FormattedNumber;
					skinProps["@channelIcon"]=NorveRix.Utility.ChannelIconCache.GetIcon(channel);
				}
			}
			else
			{
				skinProps["@title"]=epgEvent.Title;
				skinProps["@subtitle"]=epgEvent.Subtitle;
				skinProps["@description"]=epgEvent.Description;
				skinProps["@period"]=LandaRia.Utility.DateHelper.GetPeriodDescription(epgEvent.StartTime, epgEvent.EndTime);
				// Genres are stored separated by semicolons and shown separated by commas.
				skinProps["@genre"]=epgEvent.EncodedGenres.Replace(';', ',');
				skinProps["@audio"]=epgEvent.Audio;
				skinProps["@quality"]=epgEvent.Quality;
				skinProps["@aspect"]=epgEvent.Aspect;
				skinProps["@starRating"]=epgEvent.StarRating;
				skinProps["@firstRun"]=epgEvent.FirstRun;
				skinProps["@rating"]=epgEvent.Rating;
				// DateTime.MinValue marks an unknown air date, which leaves the empty default in
				// place.
				if (epgEvent.OriginalAirDate!=DateTime.MinValue)
					skinProps["@originalAirDate"]=epgEvent.OriginalAirDate.ToShortDateString();

				Channel channel=Channel.LoadByOID(epgEvent.ChannelOID);
				if (channel!=null)
				{
					skinProps["@channelNumberName"]=channel.FormattedNumber+" - "+channel.Name;
					skinProps["@channelName"]=channel.Name;
					skinProps["@channelNumber"]=channel.FormattedNumber;
					skinProps["@channelIcon"]=NorveRix.Utility.ChannelIconCache.GetIcon(channel);
				}
			}

			// Vertical gap between stacked options. The default is used unless the skin's
			// OptionNormal element has an optionSpacing attribute.
			float optionSpacing=6.5f;
			XmlNode optionNormalElement=skinHelper.GetElementNode("OptionNormal");
			if (optionNormalElement.Attributes.GetNamedItem("optionSpacing")!=null)
			{
				// Parsed with the invariant culture so a value such as "6.5" reads the same under
				// any regional number format.
				optionSpacing=float.Parse(optionNormalElement.Attributes.GetNamedItem("optionSpacing").InnerText, System.Globalization.NumberFormatInfo.InvariantInfo);
			}

			popupBackground=new UiStatic("ScheduleRecording", skinProps, skinHelper);

			uiOkButton=new UiButton("PopupCenterButtonNormal", "PopupCenterButtonSelected", "OK", new Hashtable(), skinHelper); 
			PointF point=skinHelper.GetElementLocation("ScheduleRecording", "okButton");
			// The skin gives the button's centre, so half the width and height are subtracted to
			// get the top-left corner. For example, a centre of (50,80) with size 20x6 gives
			// (40,77).
			uiOkButton.Location=new RectangleF(point.X-(uiOkButton.Location.Width/2), point.Y-(uiOkButton.Location.Height/2), uiOkButton.Location.Width, uiOkButton.Location.Height);

			uiCancelButton=new UiButton("PopupCenterButtonNormal", "PopupCenterButtonSelected", "Cancel", new Hashtable(), skinHelper); 
			point=skinHelper.GetElementLocation("ScheduleRecording", "cancelButton");
			uiCancelButton.Location=new RectangleF(point.X-(uiCancelButton.Location.Width/2), point.Y-(uiCancelButton.Location.Height/2), uiCancelButton.Location.Width, uiCancelButton.Location.Height);

			// The order of these entries matters, because HandleCommand maps SelectedIndex 0 to 7
			// to the kind of recording. Existing recordings get a single entry, and their OK
			// branches never read the type.
			string[] recordingTypes=new string[] {"Record Once", "Record Season (NEW episodes on this channel)", "Record Season (All episodes on this channel)", "Record Season (Daily, this timeslot)", "Record Season (Weekly, this timeslot)", "Record Season (Monday-Friday, this timeslot)", "Record Season (Weekends, this timeslot)", "Record All Episodes, All Channels"};
			if (existingScheduledRecording!=null)
				recordingTypes=new string[] {"Record Once"};
			else if (existingRecurringRecording!=null)
			{
				recordingTypes=new string[] {existingRecurringRecording.PeriodDescription};

				if (existingRecurringRecording.OnlyNewEpisodes)
					recordingTypes=new string[] {"Record Season (NEW episodes on this channel)"};
			}

			// Starting with the type list selected gives keyboard focus a defined first control.
			uiRecordingType=new UiDomainList("OptionNormal", "OptionSelected", "Recording Type", recordingTypes, 0, new Hashtable(), skinHelper, this);
			uiRecordingType.Selected=true;

			SettingsHelper settingsHelper=SettingsHelper.GetInstance();

			// The setting defaults of 1 and 2 minutes apply only to new recordings; existing
			// recordings supply their own values below.
			int prePadding=settingsHelper.GetSetting("/Settings/Recording/PrePadding", 1);
			int postPadding=settingsHelper.GetSetting("/Settings/Recording/PostPadding", 2);
			int keep=0;

			if (existingScheduledRecording!=null)
			{
				prePadding=existingScheduledRecording.PrePadding;
				postPadding=existingScheduledRecording.PostPadding;
			}
			else if (existingRecurringRecording!=null)
			{
				prePadding=existingRecurringRecording.PrePadding;
				postPadding=existingRecurringRecording.PostPadding;
				// keep stays 0 ("All Recordings") unless a recurring recording supplies its stored
				// value.
				keep=existingRecurringRecording.Keep;
			}

			// The list offers positive paddings from 1 to limit-1 minutes. The limit is raised
			// past any stored value so the stored value has an entry. For example, a stored
			// PostPadding of 120 gives a limit of 121 and a 126-entry list whose last entry is
			// "120 minutes".
			int paddingLimit=90;
			if (existingRecurringRecording!=null)
			{
				if (existingRecurringRecording.PrePadding>=paddingLimit)
					paddingLimit=existingRecurringRecording.PrePadding+1;
				if (existingRecurringRecording.PostPadding>=paddingLimit)
					paddingLimit=existingRecurringRecording.PostPadding+1;
			}
			if (existingScheduledRecording!=null)
			{
				if (existingScheduledRecording.PrePadding>=paddingLimit)
					paddingLimit=existingScheduledRecording.PrePadding+1;
				if (existingScheduledRecording.PostPadding>=paddingLimit)
					paddingLimit=existingScheduledRecording.PostPadding+1;
			}

			string minutes=skinHelper.GetTranslation("minutes");
			// Entries 0 to 4 are -5 to -1 minutes, entry 5 is "None", and entry 6 is one minute
			// (singular wording). The loop fills the rest.
			string[] timingOptions=new string[paddingLimit+MAX_NEGATIVE_PADDING_MINUTES];
			timingOptions[0]="-5 "+skinHelper.GetTranslation("minutes");
			timingOptions[1]="-4 "+skinHelper.GetTranslation("minutes");
			timingOptions[2]="-3 "+skinHelper.GetTranslation("minutes");
			timingOptions[3]="-2 "+skinHelper.GetTranslation("minutes");
			timingOptions[4]="-1 "+skinHelper.GetTranslation("minute");
			timingOptions[5]="None";
			timingOptions[6]="1 "+skinHelper.GetTranslation("minute");
			// Writes "i minutes" at index i+5. With the default limit of 90 the array has 95
			// entries, and the last is index 94, "89 minutes".
			for (int i=2; i<timingOptions.Length-MAX_NEGATIVE_PADDING_MINUTES; i++)
			{
				timingOptions[MAX_NEGATIVE_PADDING_MINUTES+i]=i.ToString()+" "+minutes;
			}

			// The initial index is the padding plus the negative offset, so 0 minutes starts on
			// "None".
			uiPrePadding=new UiDomainList("OptionNormal", "OptionSelected", "Pre-Padding", timingOptions, prePadding+MAX_NEGATIVE_PADDING_MINUTES, new Hashtable(), skinHelper, this);
			// The option lists are stacked at multiples of optionSpacing below the recording type
			// list, all with its width and height.
			uiPrePadding.Location=new RectangleF(uiRecordingType.Location.X, uiRecordingType.Location.Y+optionSpacing, uiRecordingType.Location.Width, uiRecordingType.Location.Height);

			uiPostPadding=new UiDomainList("OptionNormal", "OptionSelected", "Post-Padding", timingOptions, postPadding+MAX_NEGATIVE_PADDING_MINUTES, new Hashtable(), skinHelper, this);
			uiPostPadding.Location=new RectangleF(uiRecordingType.Location.X, uiRecordingType.Location.Y+(optionSpacing*2), uiRecordingType.Location.Width, uiRecordingType.Location.Height);

			float optionOffset=(optionSpacing*3);

			int selectedRecordingDirectory=0;
			int selectedRecordingDirectoryIndex=0;
			recordingDirectories=new List<string>();
			recordingDirectories.Add("Default");

			// The setting holds '~'-separated values read in pairs. Only the first value of each
			// pair becomes a directory name, and "none" means there are no extra directories.
			string result=settingsHelper.GetSetting("/Settings/Recording/ExtraRecordingDirectories", "none");
			if (result!="none")
			{
				string[] directoryList=result.Split(new char[] {'~'}, StringSplitOptions.RemoveEmptyEntries);
				for (int i=0; i<directoryList.Length; i+=2)
				{
					if (directoryList[i]=="")
						break;

					// Tracks this directory's position in recordingDirectories; the first extra is
					// 1 because "Default" holds 0.
					selectedRecordingDirectoryIndex++;

					recordingDirectories.Add(directoryList[i]);

					if (existingRecurringRecording!=null)
					{
						// Existing recordings store a chosen directory as "[name]". A match
						// preselects it; with no match the selection stays at 0, "Default".
						string directoryLabel="["+directoryList[i]+"]";
						if (existingRecurringRecording.RecordingDirectoryID==directoryLabel)
							selectedRecordingDirectory=selectedRecordingDirectoryIndex;
					}
					else if (existingScheduledRecording!=null)
					{
						string directoryLabel="["+directoryList[i]+"]";
						if (existingScheduledRecording.Filename==directoryLabel)
							selectedRecordingDirectory=selectedRecordingDirectoryIndex;
					}
				}
			}

			uiRecordingDirectory=new UiDomainList("OptionNormal", "OptionSelected", "Directory", recordingDirectories.ToArray(), selectedRecordingDirectory, new Hashtable(), skinHelper, this);
			uiRecordingDirectory.Location=new RectangleF(uiRecordingType.Location.X, uiRecordingType.Location.Y+optionOffset, uiRecordingType.Location.Width, uiRecordingType.Location.Height);
			uiRecordingDirectory.Visible=true;
			// Advances the offset so the Keep list sits one step below Directory.
			optionOffset+=optionSpacing;

			string recordings=skinHelper.GetTranslation("recordings");
			// Index 0 means keep all recordings, and index n means keep n, up to 29. HandleCommand
			// passes the index straight through as the count.
			string[] numToKeep=new string[30];
			numToKeep[0]="All Recordings";
			numToKeep[1]="1 "+skinHelper.GetTranslation("recording");
			for (int i=2; i<numToKeep.Length; i++)
			{
				numToKeep[i]=i.ToString()+" "+recordings;
			}
			uiKeep=new UiDomainList("OptionNormal", "OptionSelected", "Keep", numToKeep, keep, new Hashtable(), skinHelper, this);
			uiKeep.Location=new RectangleF(uiRecordingType.Location.X, uiRecordingType.Location.Y+optionOffset, uiRecordingType.Location.Width, uiRecordingType.Location.Height);

			// A one-off recording has no keep count, so the list is hidden. Up/Down navigation
			// skips it, and it is left out of rendering.
			if (existingScheduledRecording!=null)
				uiKeep.Visible=false;
		}

		#region IScreenPlugin Members

		public string GetName()
		{
			return "ScheduleRecordingPopup";
		}

		public string GetDescription()
		{
			return "Schedule Recording";
		}

		/// <summary>
		/// Controls are built only here, so GetRenderList, OnClick and key handling need Activate
		/// to have run first.
		/// </summary>
		public void Activate()
		{
			if (!initialised)
				Initialise();
		}

		public void Deactivate()
		{
		}

		public bool NeedsRendering()
		{
			return true;
		}

		/// <summary>
		/// Draws the background first, then the options, then the buttons. Hidden Keep and
		/// Directory lists are not drawn.
		/// </summary>
		public List<UiElement> GetRenderList()
		{
			List<UiElement> renderList=new List<UiElement>();

			renderList.AddRange(popupBackground.GetRenderList());
			renderList.AddRange(uiRecordingType.GetRenderList());
			renderList.AddRange(uiPrePadding.GetRenderList());
			renderList.AddRange(uiPostPadding.GetRenderList());
			if (uiKeep.Visible)
				renderList.AddRange(uiKeep.GetRenderList());
			if (uiRecordingDirectory.Visible)
				renderList.AddRange(uiRecordingDirectory.GetRenderList());
			renderList.AddRange(uiOkButton.GetRenderList());
			renderList.AddRange(uiCancelButton.GetRenderList());

			// Rebuilt on every render so the hit areas follow the controls' current locations.
			clickableControls=new Dictionary<RectangleF, UiControl>();
			clickableControls[uiRecordingType.Location]=uiRecordingType;
			clickableControls[uiPrePadding.Location]=uiPrePadding;
			clickableControls[uiPostPadding.Location]=uiPostPadding;
			clickableControls[uiRecordingDirectory.Location]=uiRecordingDirectory;
			clickableControls[uiKeep.Location]=uiKeep;
			clickableControls[uiOkButton.Location]=uiOkButton;
			clickableControls[uiCancelButton.Location]=uiCancelButton;

			return renderList;
		}

		/// <summary>
		/// The first click on an option list only selects it. A click on an already selected list
		/// is passed on so the list can change its value. Clicking OK or Cancel selects the button
		/// and runs its command at once. Returns true for any click that lands inside a control.
		/// </summary>
		public bool OnClick(PointF location)
		{
			foreach (RectangleF rect in clickableControls.Keys)
			{
				if (rect.Contains(location))
				{
					if (clickableControls[rect].Selected && clickableControls[rect] is UiDomainList)
						clickableControls[rect].OnClick(location);
					SelectControl(clickableControls[rect]);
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
			return false;
		}

		public bool OnDblClick(PointF location)
		{
			return false;
		}

		/// <summary>
		/// Returns false for unknown commands, so OnKeyDown goes on to its arrow and Return
		/// handling. Cancel and Escape only close the popup.
		/// </summary>
		public bool HandleCommand(string command)
		{
			bool ret=true;

			switch (command)
			{
				case "OK":
					if (existingScheduledRecording!=null)
					{
						// Turns list indexes back into minutes by removing the negative offset;
						// for example, index 3 gives -2.
						existingScheduledRecording.PrePadding=uiPrePadding.SelectedIndex-MAX_NEGATIVE_PADDING_MINUTES;
						existingScheduledRecording.PostPadding=uiPostPadding.SelectedIndex-MAX_NEGATIVE_PADDING_MINUTES;

						// The directory is changed only while the recording is still pending.
						if (existingScheduledRecording.Status==RecordingStatus.Pending)
						{
							// An empty string stands for the default directory; otherwise the name
							// is wrapped in brackets, the same form Initialise matches against.
							if (uiRecordingDirectory.SelectedIndex==0)
								existingScheduledRecording.Filename="";	// default directory
							else
								existingScheduledRecording.Filename="["+recordingDirectories[uiRecordingDirectory.SelectedIndex]+"]";
						}
						existingScheduledRecording.Save();

						// The schedule is reloaded after each save so the edited timing takes
						// effect.
						ScheduleHelperFactory.GetScheduleHelper().ReloadSchedule();
					}
					else if (existingRecurringRecording!=null)
					{
						existingRecurringRecording.PrePadding=uiPrePadding.SelectedIndex-MAX_NEGATIVE_PADDING_MINUTES;
						existingRecurringRecording.PostPadding=uiPostPadding.SelectedIndex-MAX_NEGATIVE_PADDING_MINUTES;
						existingRecurringRecording.Keep=uiKeep.SelectedIndex;

						if (uiRecordingDirectory.SelectedIndex==0)
							existingRecurringRecording.RecordingDirectoryID="";	// default directory
						else
							existingRecurringRecording.RecordingDirectoryID="["+recordingDirectories[uiRecordingDirectory.SelectedIndex]+"]";

						existingRecurringRecording.Save();

						ScheduleHelperFactory.GetScheduleHelper().ReloadSchedule();
					}
					else
					{
						bool applyTimesToAll=false;

						// 255 sets every day bit. Types 1 to 3 record on all days.
						DayMask days=(DayMask)255;
						if (uiRecordingType.SelectedIndex==1 || uiRecordingType.SelectedIndex==2)
						{
							// season case, keep all days
							days=(DayMask)255;
						}
						else if (uiRecordingType.SelectedIndex==3)
						{
							days=(DayMask)255;
							// applyTimesToAll is set only for the timeslot types, 3 to 6.
							applyTimesToAll=true;
						}
						else if (uiRecordingType.SelectedIndex==4)
						{
							DayMask iter=DayMask.Sunday;
							// Shifts the Sunday flag left by the event's local DayOfWeek, which
							// runs from 0 for Sunday to 6 for Saturday. For example, a Wednesday
							// event shifts it by 3.
							days=(DayMask)((int)iter<<(int)epgEvent.StartTime.ToLocalTime().DayOfWeek);
							applyTimesToAll=true;
						}
						else if (uiRecordingType.SelectedIndex==5)
						{
							days=DayMask.Monday | DayMask.Tuesday | DayMask.Wednesday | DayMask.Thursday | DayMask.Friday;
							applyTimesToAll=true;
						}
						else if (uiRecordingType.SelectedIndex==6)
						{
							days=DayMask.Sunday | DayMask.Saturday;
							applyTimesToAll=true;
						}

						// New schedules are always requested with unknown quality.
						RecordingQuality quality=RecordingQuality.Unknown;
						string recordingDirectory=null;

						// Here null stands for the default directory, while edits to existing
						// recordings store an empty string.
						if (uiRecordingDirectory.SelectedIndex!=0)
							recordingDirectory="["+recordingDirectories[uiRecordingDirectory.SelectedIndex]+"]";

						if (uiRecordingType.SelectedIndex==0)
						{
							// Event times are compared with UtcNow. A past show is refused with a
							// message, and the method returns before the reload notification.
							if (epgEvent.EndTime<DateTime.UtcNow)
							{
								PluginHelperFactory.GetPluginHelper().ShowMessage("Show was in the past. Request cancelled.");
								callback.PluginCallback(this, "Out", null);
								PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
								return true;
							}
							else
							{
								ScheduledRecording scheduledRecording=ScheduleHelperFactory.GetScheduleHelper().ScheduleRecording(epgEvent, uiPrePadding.SelectedIndex-MAX_NEGATIVE_PADDING_MINUTES, uiPostPadding.SelectedIndex-MAX_NEGATIVE_PADDING_MINUTES, quality, recordingDirectory);

								// A null result is treated as a clash. The conflict popup gets
								// this instance as its callback, so its "Reschedule" command
								// re-runs OK through PluginCallback.
								if (scheduledRecording==null)
								{
									// clash
									ResolveConflictPopup resolveConflictPopup=new ResolveConflictPopup(epgEvent.Title, epgEvent.ChannelOID, epgEvent.StartTime, epgEvent.EndTime);
									resolveConflictPopup.SetPluginCallback(this);
									PluginHelperFactory.GetPluginHelper().ActivatePopup(resolveConflictPopup);
									callback.PluginCallback(this, "Out", null);
									return true;
								}
							}
						}
						else if (uiRecordingType.SelectedIndex==7)
						{
							// epg record
							string name=epgEvent.Title.Replace('\'', '_');
							name=name.Replace("'", "''");
							// Apostrophes in the title have become '_', the one-character wildcard
							// of LIKE, so the title fits inside the quoted literal. For example,
							// "Bob's Show" gives "title like 'Bob_s Show%'", which is a prefix
							// match.
							string filter="title like '"+name+"%'";

							// The "Exact" setting drops the trailing % so only the full title
							// matches.
							if (SettingsHelper.GetInstance().GetSetting("/Settings/Recording/RecurringMatch", "Exact")=="Exact")
							{
								filter="title like '"+name+"'";
							}

							ScheduleHelperFactory.GetScheduleHelper().ScheduleRecording(epgEvent.Title,
							                                                            0,
							                                                            epgEvent.StartTime,
							                                                            epgEvent.EndTime,
							                                                            uiPrePadding.SelectedIndex-MAX_NEGATIVE_PADDING_MINUTES,
							                                                            uiPostPadding.SelectedIndex-MAX_NEGATIVE_PADDING_MINUTES,
							                                                            days,
							                                                            uiKeep.SelectedIndex,
							                                                            quality,
							                                                            filter,
							                                                            recordingDirectory);
						}
						else
						{
							// season over various timeslots
							bool onlyNewEpisodes=false;
							// Type 1 records only new episodes; types 2 to 6 record all episodes,
							// limited by the days mask worked out above.
							if (uiRecordingType.SelectedIndex==1)
								onlyNewEpisodes=true;

							ScheduleHelperFactory.GetScheduleHelper().ScheduleRecording(epgEvent, onlyNewEpisodes, uiPrePadding.SelectedIndex-MAX_NEGATIVE_PADDING_MINUTES, uiPostPadding.SelectedIndex-MAX_NEGATIVE_PADDING_MINUTES, days, uiKeep.SelectedIndex, quality, applyTimesToAll, recordingDirectory);
						}
					}

					// The clients are told to reload recordings only when a callback was set. The
					// popup then closes on every OK path that reaches here.
					if (callback!=null)
						EventBus.GetInstance().NotifyClient(NorveRix.Utility.SessionHelper.GetSID(), "RELOAD_RECORDINGS");
					PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
					break;
				case "Cancel":
					PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
					break;
				case "Escape":
					PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
					break;
				default:
					ret=false;
					break;
			}
			return ret;
		}

		/// <summary>
		/// Returns the first selected option list, or null when a button has focus, in which case
		/// keys skip straight to command and navigation handling.
		/// </summary>
		UiDomainList GetActiveDomainList()
		{
			if (uiRecordingType.Selected)
				return uiRecordingType;
			if (uiPrePadding.Selected)
				return uiPrePadding;
			if (uiPostPadding.Selected)
				return uiPostPadding;
			if (uiRecordingDirectory.Selected)
				return uiRecordingDirectory;
			if (uiKeep.Selected)
				return uiKeep;
			return null;
		}

		/// <summary>
		/// Clears every selection before setting one, so at most one control is selected at a time.
		/// </summary>
		void SelectControl(UiControl control)
		{
			uiRecordingType.Selected=false;
			uiPrePadding.Selected=false;
			uiPostPadding.Selected=false;
			uiRecordingDirectory.Selected=false;
			uiKeep.Selected=false;
			uiOkButton.Selected=false;
			uiCancelButton.Selected=false;

			if (control is UiDomainList)
				((UiDomainList)control).Selected=true;
			else if (control is UiButton)
				((UiButton)control).Selected=true;
		}

		/// <summary>
		/// Moves focus down by one; on Cancel it stays put. The recursive call skips the hidden
		/// Keep list and ends because Keep's branch moves on to OK.
		/// </summary>
		void NextControl()
		{
			if (uiRecordingType.Selected)
			{
				uiRecordingType.Selected=false;
				uiPrePadding.Selected=true;
			}
			else if (uiPrePadding.Selected)
			{
				uiPrePadding.Selected=false;
				uiPostPadding.Selected=true;
			}
			else if (uiPostPadding.Selected)
			{
				uiPostPadding.Selected=false;
				uiRecordingDirectory.Selected=true;
			}
			else if (uiRecordingDirectory.Selected)
			{
				uiRecordingDirectory.Selected=false;
				uiKeep.Selected=true;
				if (!uiKeep.Visible)
					NextControl();
			}
			else if (uiKeep.Selected)
			{
				uiKeep.Selected=false;
				uiOkButton.Selected=true;
			}
			else if (uiOkButton.Selected)
			{
				uiOkButton.Selected=false;
				uiCancelButton.Selected=true;
			}
		}

		/// <summary>
		/// Mirrors NextControl upward; on the recording type list it stays put. The recursive call
		/// steps past a hidden Keep list to Directory.
		/// </summary>
		void PreviousControl()
		{
			if (uiCancelButton.Selected)
			{
				uiCancelButton.Selected=false;
				uiOkButton.Selected=true;
			}
			else if (uiOkButton.Selected)
			{
				uiOkButton.Selected=false;
				uiKeep.Selected=true;
				if (!uiKeep.Visible)
					PreviousControl();
			}
			else if (uiKeep.Selected)
			{
				uiKeep.Selected=false;
				uiRecordingDirectory.Selected=true;
			}
			else if (uiRecordingDirectory.Selected)
			{
				uiRecordingDirectory.Selected=false;
				uiPostPadding.Selected=true;
			}
			else if (uiPostPadding.Selected)
			{
				uiPostPadding.Selected=false;
				uiPrePadding.Selected=true;
			}
			else if (uiPrePadding.Selected)
			{
				uiPrePadding.Selected=false;
				uiRecordingType.Selected=true;
			}
		}

		/// <summary>
		/// The selected option list gets the key first, then mapped commands, then navigation.
		/// Returns true when any of these handles the key.
		/// </summary>
		public bool OnKeyDown(NorveRix.KeyEventArgs e)
		{
			bool ret=false;

			UiDomainList uiDomainList=GetActiveDomainList();
			if (uiDomainList!=null)
			{
				ret=uiDomainList.OnKeyDown(e);
				if (ret)
					return true;
			}

			// Keys are mapped to commands in the "TVGuide" context, so that context's OK, Cancel
			// and Escape bindings work here too.
			string command=CommandHelper.GetInstance().GetCommand("TVGuide", e);
			if (command!=null)
			{
				ret=HandleCommand(command);
				if (ret)
					return true;
			}

			// Assumed handled unless the switch falls to its default case.
			ret=true;
			switch (e.KeyCode)
			{
				case NorveRix.Keys.Up:
					PreviousControl();
					break;

				case NorveRix.Keys.Down:
					NextControl();
					break;

				case NorveRix.Keys.Left:
					if (uiCancelButton.Selected)
					{
						uiCancelButton.Selected=false;
						uiOkButton.Selected=true;
					}
					break;

				case NorveRix.Keys.Right:
					if (uiOkButton.Selected)
					{
						uiOkButton.Selected=false;
						uiCancelButton.Selected=true;
					}
					break;

				case NorveRix.Keys.Return:
					if (uiOkButton.Selected)
						HandleCommand("OK");
					else if (uiCancelButton.Selected)
						HandleCommand("Cancel");
					break;

				default:
					ret=false;
					break;
			}
			return ret;
		}

		/// <summary>
		/// The wheel is translated to Up or Down and routed through OnKeyDown, so the selected
		/// option list sees it before focus moves.
		/// </summary>
		public void OnMouseWheel(NorveRix.MouseEventArgs e)
		{
			if (e.Delta>0)
			{
				OnKeyDown(new NorveRix.KeyEventArgs(NorveRix.Keys.Up));
			}
			else if (e.Delta<0)
			{
				OnKeyDown(new NorveRix.KeyEventArgs(NorveRix.Keys.Down));
			}
		}

		public bool OnMouseMove(PointF location)
		{
			return false;
		}
		public void SetPluginCallback(IPluginCallback callback)
		{
			// Used by the OK path to notify the caller and to decide whether clients are told to
			// reload recordings.
			this.callback=callback;
		}

		#endregion

		#region IDisposable Members

		/// <summary>
		/// The controls are created in Initialise, so this expects Activate to have run.
		/// </summary>
		public void Dispose()
		{
			NorveRix.Logger.Debug("ScheduleRecordingPopup.Dispose()");
			popupBackground.Dispose();
			uiRecordingType.Dispose();
			uiPrePadding.Dispose();
			uiPostPadding.Dispose();
			uiRecordingDirectory.Dispose();
			uiKeep.Dispose();
			uiOkButton.Dispose();
			uiCancelButton.Dispose();
		}

		#endregion

		#region UiDomainListCallback
		/// <summary>
		/// Nothing is done on a value change; the selections are read from SelectedIndex when OK
		/// runs.
		/// </summary>
		public void SelectedDomainValue(UiDomainList sender, int selectedValueIndex, string selectedValue)
		{

		}
		#endregion

		#region PluginCallback
		public void PluginCallback(object source, string command, object args)
		{
			// A reschedule request from the conflict popup repeats OK with the current selections.
			if (source is ResolveConflictPopup && command=="Reschedule")
			{
				HandleCommand("OK");
			}
		}
		#endregion
	}
}
