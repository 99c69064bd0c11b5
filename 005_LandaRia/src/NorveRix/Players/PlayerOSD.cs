/*
 * Shows the player's on-screen display: it builds skin elements from
 * "Players\\PlayerControls.xml", keeps their "@" argument tables current from the playback proxy,
 * and turns keys, clicks, mouse moves and wheel turns into seeks and player commands. One
 * constructor handles live channels, where the timeline spans a buffer of slipSeconds and EPG
 * listings track which show is on screen. The other handles recordings, which get an absolute
 * timeline and, when a ".thumbnails" file sits beside the recording, a strip of preview
 * thumbnails. Left and Right seeks build up in nextSeekPosition until Enter or a thumbnail click
 * applies them, unless the ImmediateSkip setting applies each one at once. The skin elements exist
 * only after the first Activate, and each NeedsRendering poll refreshes the arguments and hides
 * the popup after a period with no activity.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using LandaRia.Players;
using LandaRia.Utility;
using TalneNia;
using NorveRix.Controls;
using SkiaSharp;

namespace NorveRix.Players
{
	public class PlayerOSD : IScreenPlugin, SkinHelper.IGetImageCallback
	{
		private IPluginCallback callback;
		private UiStatic background;
		private UiStatic background2;
		private UiStatic timeline;
		private UiStatic controls;
		private UiStatic thumbs;
		private UiStatic currentTime;
		private SkinHelper skinHelper;
		private bool initialized;
		/// <summary>
		/// Shared argument table passed to every UiStatic in InitializeSkin; UpdateTimeline writes
		/// straight into it, so its keys are visible to all of those elements.
		/// </summary>
		private Hashtable args;
		private IPlaybackProxy playbackProxy;
		private ScheduledRecording recording;
		protected SKBitmap timelineGraphic;
		private BasePlayer basePlayer;
		private bool forceRender;
		private bool immediateSkip;
		private int stateCount;
		/// <summary>
		/// Width of the live buffer window in seconds, 1200 by default; it is read only in the
		/// channel constructor, so it stays 0 for recordings.
		/// </summary>
		private int slipSeconds;
		private bool infoOnly;
		private NowNextHelper nowNextHelper;
		private Channel channel;
		private EPGEvent currentShow;

		private bool showControls = true;
		/// <summary>
		/// Pending seek target in seconds; -1 means no seek is pending and the real playback
		/// position is used.
		/// </summary>
		private double nextSeekPosition = -1;

		/// <summary>
		/// Either "timeline" or the name of one of the buttons in the skin's Controls element.
		/// </summary>
		private string focusElement = "timeline";
		/// <summary>
		/// Filled from the named sub-elements of Controls in skin order; that order is the order
		/// Left and Right move focus through the buttons.
		/// </summary>
		private List<string> buttons = new List<string>();
		private CommandHelper commandHelper = CommandHelper.GetInstance();

		protected bool leftRightShortSkip;

		/// <summary>
		/// The channel constructor overwrites this from the OldStyleTimeLine setting; recordings
		/// keep the initial true.
		/// </summary>
		private bool alnevanMode = true;

		private List<EPGEvent> channelListings = new List<EPGEvent>();

		protected DateTime lastNumberKeyTime = DateTime.MinValue;
		/// <summary>
		/// Digits (and "." on live TV) typed since the last non-numeric key; any other key clears
		/// it in OnKeyDown.
		/// </summary>
		private string typedValue = "";
		/// <summary>
		/// UTC time until which the thumbnail strip replaces the background; MinValue means the
		/// strip is hidden.
		/// </summary>
		private DateTime thumbHideTime = DateTime.MinValue;

		/// <summary>
		/// Both timeouts are replaced with setting values in Activate; these are only the values
		/// used before the first activation.
		/// </summary>
		private int autoHideMilliSeconds = 6000;
		private int autoHidePausedMilliSeconds = 12000;

		private DateTime lastActivityTime = DateTime.UtcNow;

		private List<string> oldestThumbs = new List<string>();
		private ThumbnailCache cache;

		private Dictionary<string, SKBitmap> previousBitmaps = new Dictionary<string, SKBitmap>();

		/// <summary>
		/// Seconds behind live shown last time; used to hold the displayed value steady against
		/// small position changes.
		/// </summary>
		private double lastBehindLive;

		public PlayerOSD(IPlaybackProxy playbackProxy, Channel channel, EPGEvent epgEvent)
		{
			this.playbackProxy = playbackProxy;
			args = new Hashtable();
			this.channel = channel;
			currentShow = epgEvent;
			// "@channelInfo" keeps the channel text even after an EPG event replaces "@title".
			args["@title"] = channel.FormattedNumber + " - " + channel.Name;
			args["@channelInfo"] = channel.FormattedNumber + " - " + channel.Name;
			args["@subtitle"] = "";
			args["@description"] = "";
			args["@timeline"] = this;
			
			if (epgEvent != null)
			{
				args["@title"] = epgEvent.Title;
				args["@subtitle"] = epgEvent.Subtitle;
				var description = epgEvent.Description;
				// The subtitle is put in front of the description only if it is longer than three
				// characters, its first character isn't 'S' and its third isn't 'E'.
				if (epgEvent.Subtitle != "" && epgEvent.Subtitle.Length > 3 && epgEvent.Subtitle[0] != 'S' && epgEvent.Subtitle[2] != 'E')
				{
					description = epgEvent.Subtitle + ": " + description;
				}
				// For example, season 3 episode 7 gives a description starting with "(S03E07) ".
				if (epgEvent.Season != 0 || epgEvent.Episode != 0) description = "(S" + epgEvent.Season.ToString("D2") + "E" + epgEvent.Episode.ToString("D2") + ") " + description;
				args["@description"] = description;
			}

			// 1200 seconds by default, so the live timeline covers 20 minutes unless the setting
			// says otherwise.
			slipSeconds = SettingsHelper.GetInstance().GetSetting("/Settings/General/SlipSeconds", 1200);
			alnevanMode = SettingsHelper.GetInstance().GetSetting("/Settings/General/OldStyleTimeLine", false);

			nowNextHelper = new NowNextHelper();
			// Listings are loaded once, here; GetControlArgs and the yellow markers in GetImage
			// search only this list.
			channelListings = LoadUpcomingShows(channel);
		}

		public void SetInfoOnly()
		{
			infoOnly = true;
		}

		public bool HasThumbs()
		{
			return thumbs != null;
		}

		public PlayerOSD(IPlaybackProxy playbackProxy, ScheduledRecording recording)
		{
			this.playbackProxy = playbackProxy;
			this.recording = recording;
			args = new Hashtable();
			args["@title"] = recording.Name;
			args["@subtitle"] = "";
			args["@description"] = "";
			args["@timeline"] = this;

			// Event details come from text cached on the recording; if that can't be parsed, the
			// title stays the recording name.
			var epgEvent = EPGEvent.Parse(recording.CachedEventDetails);
			if (epgEvent != null)
			{
				args["@title"] = epgEvent.Title;
				args["@subtitle"] = epgEvent.Subtitle;
				var description = epgEvent.Description;
				if (epgEvent.Subtitle != "" && epgEvent.Subtitle.Length > 3 && epgEvent.Subtitle[0] != 'S' && epgEvent.Subtitle[2] != 'E')
				{
					description = epgEvent.Subtitle + ": " + description;
				}
				if (epgEvent.Season != 0 || epgEvent.Episode != 0) description = "(S" + epgEvent.Season.ToString("D2") + "E" + epgEvent.Episode.ToString("D2") + ") " + description;
				args["@description"] = description;
			}

			// For example "show.ts" gives "show.thumbnails"; the thumbnail strip exists only if
			// that file does.
			var thumbPath = Path.ChangeExtension(recording.Filename, ".thumbnails");
			if (File.Exists(thumbPath))
			{
				// Registering each offset key with this object as its value makes the skin ask
				// GetImage for those images.
				args["@time-30"] = this;
				args["@time-20"] = this;
				args["@time-10"] = this;
				args["@time0"] = this;
				args["@time+10"] = this;
				args["@time+20"] = this;
				args["@time+30"] = this;
				// At construction no seek is pending, so this is "-1".
				args["@selectedSeconds"] = nextSeekPosition.ToString();

				cache = ThumbnailCache.GetInstance(thumbPath);
			}
		}

		private List<EPGEvent> LoadUpcomingShows(Channel channel)
		{
			// The window starts at the start of the buffer: with 900 seconds buffered, listings
			// from 15 minutes ago up to 12 hours after that are loaded.
			var now = DateTime.UtcNow;
			if (playbackProxy != null) now = DateTime.UtcNow.AddSeconds(-playbackProxy.GetDuration());
			var endTime = now.AddHours(12);
			return EPGEvent.GetListingsForTimePeriodForChannel(channel, now, endTime);
		}

		private void UpdateThumbs()
		{
			if (thumbs != null)
			{
				// A new table is built each time, with the same offset keys as the constructor
				// plus the current and pending positions, so the strip picks up new values.
				var thumbArgs = new Hashtable();
				thumbArgs["@time-30"] = this;
				thumbArgs["@time-20"] = this;
				thumbArgs["@time-10"] = this;
				thumbArgs["@time0"] = this;
				thumbArgs["@time+10"] = this;
				thumbArgs["@time+20"] = this;
				thumbArgs["@time+30"] = this;
				thumbArgs["@selectedSeconds"] = nextSeekPosition.ToString();
				thumbArgs["@currentSeconds"] = playbackProxy.GetPosition().ToString();
				thumbs.Args = thumbArgs;
			}
		}

		private void UpdateCurrentTime()
		{
			if (currentTime != null)
			{
				var currentTimeArgs = new Hashtable();
				// Local wall-clock time, unlike the UTC times used for activity and thumbnail
				// timeouts.
				currentTimeArgs["@currentTime"] = DateTime.Now.ToShortTimeString();
				currentTime.Args = currentTimeArgs;
			}
		}

		public void SetPlaybackProxy(IPlaybackProxy playbackProxy)
		{
			this.playbackProxy = playbackProxy;
		}

		public void SetPlayer(BasePlayer basePlayer)
		{
			this.basePlayer = basePlayer;
		}

		public void Activate()
		{
			// The skin is built once; later activations only reset the idle timer and reload the
			// timeouts.
			if (!initialized)
			{
				this.InitializeSkin();
				initialized = true;
			}

			lastActivityTime = DateTime.UtcNow;
			// 2000 ms is added to the info timeout: with the default 4000 the OSD stays for 6000
			// ms without input.
			autoHideMilliSeconds = SettingsHelper.GetInstance().GetSetting("/Settings/General/OSDTimeoutInfo", 4000) + 2000;
			autoHidePausedMilliSeconds = SettingsHelper.GetInstance().GetSetting("/Settings/General/OSDTimeoutInfoOnPause", 10000);
		}

		private void InitializeSkin()
		{
			leftRightShortSkip = true;
			// Only the exact value "Long Skip" turns short skip off; any other value keeps it on.
			if (SettingsHelper.GetInstance().GetSetting("/Settings/Playback/LeftRightBehaviour", "Short Skip") == "Long Skip") leftRightShortSkip = false;
			immediateSkip = SettingsHelper.GetInstance().GetSetting("/Settings/General/ImmediateSkip", false);
			skinHelper = new SkinHelper("Players\\PlayerControls.xml");
			this.background = new UiStatic("Background", args, this.skinHelper);
			this.background2 = new UiStatic("Background2", args, this.skinHelper);
			this.timeline = new UiStatic("Timeline", args, this.skinHelper);
			this.controls = new UiStatic("Controls", args, this.skinHelper);
			// CurrentTime is optional in the skin and stays null when it isn't defined, which
			// later null checks rely on.
			if (skinHelper.ElementIsDefined("CurrentTime"))
			{
				this.currentTime = new UiStatic("CurrentTime", args, this.skinHelper);
				this.UpdateCurrentTime();
			}
			// The cache is set only by the recording constructor when the thumbnail file exists,
			// so live TV never gets a ThumbSkip element.
			if (cache != null)
			{
				this.thumbs = new UiStatic("ThumbSkip", args, this.skinHelper);
			}
			// Duplicate names are skipped so that each button appears once in the focus order.
			foreach (var tuple in skinHelper.GetNamedSubElements("Controls"))
			{
				if (!this.buttons.Contains(tuple.Item1)) this.buttons.Add(tuple.Item1);
			}
			this.UpdateControls();
			this.UpdateTimeline();
		}

		private Hashtable GetControlArgs()
		{
			var controlArgs = new Hashtable();
			// The controls' own table is reused and changed in place, so keys from earlier calls,
			// such as a title found below, stay set.
			if (controls != null && controls.Args != null)
			{
				controlArgs = controls.Args;
			}
			// Each button is reset to unselected and gray, then the focused one is set to selected
			// and white, so at most one button is highlighted.
			foreach (var control in buttons)
			{
				controlArgs["@" + control + "-selected"] = false;
				controlArgs["@" + control + "-color"] = "gray";
				if (control.Equals(focusElement))
				{
					controlArgs["@" + control + "-selected"] = true;
					controlArgs["@" + control + "-color"] = "white";
				}
			}

			if (playbackProxy != null && playbackProxy.IsPaused()) controlArgs["@paused"] = true; else controlArgs["@paused"] = false;

			if (playbackProxy != null)
			{
				// With slipSeconds at 0, as it is for recordings, the "@live" flag is always true.
				if (slipSeconds == 0)
				{
					controlArgs["@live"] = true;
				}
				else
				{
					var duration = playbackProxy.GetDuration();
					var position = playbackProxy.GetPosition();
					// Within 5 seconds of the end counts as live: duration 600 and position 596
					// gives true, position 594 gives false.
					if ((position + 5) > duration)
					{
						controlArgs["@live"] = true;
					}
					else controlArgs["@live"] = false;

					if (currentShow != null)
					{
						// Wall-clock time of the frame on screen: with 900 seconds buffered and
						// position 600, that is 300 seconds ago; a pending seek is used instead
						// when there is one.
						var checkTime = DateTime.UtcNow.AddSeconds(-duration + position);
						if (nextSeekPosition != -1) checkTime = DateTime.UtcNow.AddSeconds(-duration + nextSeekPosition);
						// When that time has left the current show, the listings are searched for
						// the show covering it, and that show's title and description are set.
						if (checkTime < currentShow.StartTime || checkTime > currentShow.EndTime)
						{
							currentShow = null;
							foreach (var show in channelListings)
							{
								if (checkTime >= show.StartTime && checkTime <= show.EndTime)
								{
									currentShow = show;
									controlArgs["@title"] = show.Title;
									controlArgs["@subtitle"] = show.Subtitle;
									var description = show.Description;
									if (show.Subtitle != "" && show.Subtitle.Length > 3 && show.Subtitle[0] != 'S' && show.Subtitle[2] != 'E')
									{
										description = show.Subtitle + ": " + description;
									}
									if (show.Season != 0 || show.Episode != 0) description = "(S" + show.Season.ToString("D2") + "E" + show.Episode.ToString("D2") + ") " + description;
									controlArgs["@description"] = description;
									// The background gets the same table, so its title and
									// description change together with the controls.
									background.Args = controlArgs;
									break;
								}
							}
						}
					}
				}
			}

			if (playbackProxy != null && playbackProxy.IsPaused()) controlArgs["@paused"] = true; else controlArgs["@paused"] = false;

			return controlArgs;
		}

		private void UpdateControls()
		{
			if (controls != null)
			{
				controls.Args = GetControlArgs();
			}
		}

		private void UpdateTimeline()
		{
			if (timeline == null)
			{
				return;
			}

			// This is the shared args table itself, not a copy, so these keys are also seen by the
			// other elements.
			var timeArgs = args;
			// With no playback proxy the timeline works with duration 1 and position 0.
			double duration = 1.0;
			double position = 0;

			if (playbackProxy != null) 
			{
				duration = playbackProxy.GetDuration();
				position = playbackProxy.GetPosition();
			}
			
			// A pending seek is shown in place of the real position, so the display follows Left
			// and Right before they are applied.
			if (nextSeekPosition != -1) position = nextSeekPosition;

			if (recording != null)
			{
				// Hours, minutes and seconds: a duration of 3725 seconds gives "01:02:05".
				string totalTime = string.Format("{0:d2}:{1:d2}:{2:d2}", (int)((duration / 60) / 60), (int)(duration / 60 % 60), (int)(duration % 60));
				string curTime = string.Format("{0:d2}:{1:d2}:{2:d2}", (int)(position / 60) / 60, (int)(position / 60) % 60, (int)(position % 60));
				timeArgs["@duration"] = totalTime;
				timeArgs["@position"] = curTime;
			}
			else
			{
				var now = DateTime.Now;
				// Seconds between the playing frame and the live edge; 12.1 after a previous 12.0
				// stays 12.0 because it is within 0.2.
				var behindLive = duration - position;
				if (behindLive > lastBehindLive - 0.2 && behindLive < lastBehindLive + 0.2)
				{
					// fudge it, it was probably just a slight update in the position
					behindLive = lastBehindLive;
				}
				lastBehindLive = behindLive;
				var totalTime = now.ToShortTimeString();
				// For example 75 seconds behind live gives "-00:01:15".
				var curTime = string.Format("-{0:d2}:{1:d2}:{2:d2}", (int)(behindLive / 60) / 60, (int)(behindLive / 60) % 60, (int)(behindLive % 60));
				// In this mode the position text is the wall-clock time of the frame, and the
				// duration text becomes the end time of the show cached for that moment, when one
				// is found.
				if (alnevanMode)
				{
					var endTime = now.AddSeconds(-lastBehindLive);
					curTime = endTime.ToShortTimeString();
					EPGEvent nextEvent;
					var cached = nowNextHelper.GetCachedNow(DateTime.UtcNow.AddSeconds(-lastBehindLive), channel, out nextEvent);
					if (cached != null)
					{
						endTime = cached.EndTime;
						endTime = endTime.ToLocalTime();
						totalTime = endTime.ToShortTimeString();
					}
				}

				// "@slip-update" is written only while the position is under slipSeconds; once it
				// is reached, the last value stays in the table.
				if (position < slipSeconds)
				{
					timeArgs["@slip-update"] = ((int)position).ToString();
				}
				timeArgs["@duration"] = totalTime;
				timeArgs["@position"] = curTime;
			}

			if (focusElement == "timeline")
			{
				// Bar rectangle relative to the Timeline element, used to place the seek marker.
				var timelineRect = skinHelper.GetRelativeSubElementRectangle("Timeline", "TimelineBar");
				timeArgs["@seeking"] = true;

				var seekPosition = nextSeekPosition;
				if (playbackProxy != null && seekPosition == -1) seekPosition = playbackProxy.GetPosition();

				// Anything further back than the buffer window is pinned to the window's left end.
				var durationBehindLive = duration - seekPosition;
				if (durationBehindLive > slipSeconds)
				{
					durationBehindLive = slipSeconds;
				}

				if (slipSeconds > 0)
				{
					// Width 600, slipSeconds 1200, duration 1500 and seek 1200 gives 300 seconds
					// behind, clamped to 300, so the marker is at X + 600/1200 × 900 = X + 450.
					var innerTimeX = timelineRect.Width / (double)slipSeconds * (slipSeconds - durationBehindLive);
					var targetTime = timelineRect.X + innerTimeX;
					if (targetTime < timelineRect.X) targetTime = timelineRect.X;

					// A buffer shorter than the window is drawn from the left edge: position 300
					// gives X + 150 with the same numbers.
					if (alnevanMode && duration < slipSeconds)
					{
						targetTime = timelineRect.X + (timelineRect.Width / (double)slipSeconds) * position;
					}

					// The value is truncated to one decimal place and then to a whole pixel.
					timeArgs["@targetTimeX"] = (int)(Math.Truncate(10 * (double)targetTime) / 10);
				}
				else
				{
					// just do it relative to the duration
					var innerTimeX = (double)timelineRect.Width / duration * seekPosition;
					var targetTime = timelineRect.X + innerTimeX;
					if (targetTime < timelineRect.X) targetTime = timelineRect.X;
					timeArgs["@targetTimeX"] = (int)(Math.Truncate(10 * (double)targetTime) / 10);
				}
			}
			else
			{
				timeArgs["@seeking"] = false;
				timeArgs["@targetTimeX"] = 0;
			}

			this.timeline.Args = timeArgs;
		}

		public void Deactivate()
		{
		}

		public void Dispose()
		{
			// Each element is disposed and its field set to null, so GetRenderList and
			// NeedsRendering must not run after this.
			if (timelineGraphic != null) 
			{
				timelineGraphic.Dispose();
				timelineGraphic = null;
			}
			if (background != null)
			{
				background.Dispose();
				background = null;
			}
			if (background2 != null)
			{
				background2.Dispose();
				background2 = null;
			}
			if (timeline != null)
			{
				timeline.Dispose();
				timeline = null;
			}
			if (controls != null)
			{
				controls.Dispose();
				controls = null;
			}
			if (thumbs != null)
			{
				thumbs.Dispose();
				thumbs = null;
			}
			// Thumbnails still held from GetThumbnailImage are disposed here, after which the
			// dictionary is replaced with an empty one.
			foreach (var key in previousBitmaps.Keys)
			{
				previousBitmaps[key].Dispose();
			}
			previousBitmaps = new Dictionary<string, SKBitmap>();
			skinHelper.Dispose();
		}

		public string GetDescription()
		{
			return "player osd";
		}

		public string GetName()
		{
			return "PlayerOSD";
		}

		private void ShowThumbs()
		{
			if (thumbs != null)
			{
				// Every seek or skip keeps the strip visible for another 3 seconds from now.
				thumbHideTime = DateTime.UtcNow.AddSeconds(3);
				UpdateThumbs();
			}
		}

		public List<UiElement> GetRenderList()
		{
			// An expired hide time is reset to MinValue.
			if (thumbHideTime != DateTime.MinValue && thumbHideTime < DateTime.UtcNow) thumbHideTime = DateTime.MinValue;
			List<UiElement> results = new List<UiElement>();
			results.AddRange(background2.GetRenderList());
			// Info-only mode shows just the backgrounds and programme details, without the
			// timeline or controls.
			if (infoOnly) 
			{
				results.AddRange(background.GetRenderList());
			}
			else
			{
				results.AddRange(timeline.GetRenderList());
				// While the strip is visible it takes the background's place instead of being
				// drawn on top of it.
				if (thumbHideTime > DateTime.UtcNow)
				{
					results.AddRange(thumbs.GetRenderList());
				}
				else
				{
					results.AddRange(background.GetRenderList());
				}
				if (showControls)
				{
					results.AddRange(controls.GetRenderList());	
				}
			}
			
			if (currentTime != null) results.AddRange(currentTime.GetRenderList());
			return results;
		}

		public bool NeedsRendering()
		{

			// The longer timeout applies when paused or when a seek is pending on the timeline.
			int extra = autoHideMilliSeconds;
			if (playbackProxy != null)
			{
				if (playbackProxy.IsPaused() || (focusElement == "timeline" && nextSeekPosition != -1)) extra = autoHidePausedMilliSeconds;
			}
			// For example, with a 6000 ms timeout and the last input 6.5 seconds ago, the pending
			// seek is dropped and the popup is closed.
			if (lastActivityTime.AddMilliseconds(extra) < DateTime.UtcNow)
			{
				nextSeekPosition = -1;
				PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
				return false;
			}

			bool renderMe = false;

			// Arguments are refreshed before each element is asked whether it changed, so new
			// positions and times lead to a redraw.
			UpdateTimeline();
			UpdateCurrentTime();
			bool callBackNeedRender = background.NeedsRendering();
			bool timelineNeedsRendering = timeline.NeedsRendering();
			bool controlNeedsRendering = controls.NeedsRendering();
			bool skipNeedsRendering = false;

			if (currentTime != null)
			{
				UpdateCurrentTime();
				if (currentTime.NeedsRendering()) skipNeedsRendering = true;
			}

			return renderMe || callBackNeedRender || timelineNeedsRendering || controlNeedsRendering || skipNeedsRendering;
		}

		public void SetFocus(string controlName)
		{
			// The focus is set without checking it against the button list; if the name isn't
			// listed, no button is highlighted.
			this.focusElement = controlName;
			UpdateControls();
		}

		private void Up(KeyEventArgs e)
		{
			// Up only moves focus back to the timeline and leaves any pending seek in place.
			if (showControls)
			{
				if (focusElement != "timeline")
				{
					focusElement = "timeline";
					UpdateControls();
				}
			}
		}

		private void Down(KeyEventArgs e)
		{
			if (showControls)
			{
				// Leaving the timeline moves focus to "pause" and drops the pending seek.
				if (focusElement == "timeline")
				{
					focusElement = "pause";
					nextSeekPosition = -1;
				}
				UpdateControls();
			}
		}

		private void PositionChange()
		{
			// The thumbnails and the controls both depend on the seek position, so both are
			// refreshed.
			UpdateThumbs();
			UpdateControls();
		}

		private void Left(KeyEventArgs e)
		{
			// The proxy is fetched from the player when it hasn't been set yet.
			if (playbackProxy == null) playbackProxy = basePlayer.GetPlaybackProxy();
			if (playbackProxy == null) Logger.Error("Argh! playbackProxy == null");
			if (focusElement == "timeline")
			{
				ShowThumbs();
				// The first step starts from the real playback position.
				if (nextSeekPosition < 0) nextSeekPosition = playbackProxy.GetPosition();
				if (e.Control)
				{
					nextSeekPosition = nextSeekPosition - 60;
				}
				else if (typedValue.Length > 0)
				{
					int multiplier = 1;
					int.TryParse(typedValue, out multiplier);
					nextSeekPosition = nextSeekPosition - (multiplier * 60);
				}
				else
				{
					nextSeekPosition = nextSeekPosition - 10;
				}
				// Recordings stop at 0; live TV also stops at the start of the buffer window.
				if (recording != null)
				{
					if (nextSeekPosition < 0) nextSeekPosition = 0;
				}
				else
				{
					var currentPosition = playbackProxy.GetPosition();
					// For example current position 1500 and slipSeconds 1200 keep the target at
					// 300 or later.
					if (nextSeekPosition < currentPosition - slipSeconds) nextSeekPosition = currentPosition - slipSeconds;
					if (nextSeekPosition < 0) nextSeekPosition = 0;
				}
				// With immediate skip the new position is applied at once, so nothing stays
				// pending.
				if (immediateSkip)
				{
					playbackProxy.SetPosition(nextSeekPosition);
					nextSeekPosition = -1;
				}
				PositionChange();
			}
			else
			{
				if (buttons == null) Logger.Error("Argh! buttons == null");
				// When the focus isn't in the list the index is 0, so Left stays on the first
				// button.
				var index = CurrentButtonIndex();
				index--;
				if (index < 0) index = 0;
				focusElement = buttons[index];
				UpdateControls();
				PositionChange();
			}
		}

		private void Right(KeyEventArgs e)
		{
			if (playbackProxy == null) playbackProxy = basePlayer.GetPlaybackProxy();
			if (playbackProxy == null) Logger.Error("Argh! playbackProxy == null");
			if (focusElement == "timeline")
			{
				ShowThumbs();
				if (nextSeekPosition < 0) nextSeekPosition = playbackProxy.GetPosition();
				if (e.Control)
				{
					nextSeekPosition = nextSeekPosition + 60;
				}
				else if (typedValue.Length > 0)
				{
					int multiplier = 1;
					int.TryParse(typedValue, out multiplier);
					nextSeekPosition = nextSeekPosition + (multiplier * 60);
				}
				else
				{
					nextSeekPosition = nextSeekPosition + 10;
				}
				// Going past the end puts the target 2 seconds before the end of the buffer or
				// recording.
				if (nextSeekPosition > playbackProxy.GetDuration()) nextSeekPosition = playbackProxy.GetDuration() - 2;
				if (immediateSkip)
				{
					playbackProxy.SetPosition(nextSeekPosition);
					nextSeekPosition = -1;
				}
				PositionChange();
			}
			else
			{
				if (buttons == null) Logger.Error("Argh! buttons == null");
				var index = CurrentButtonIndex();
				index++;
				// Right stops at the last button instead of wrapping round.
				if (index > buttons.Count - 1) index = buttons.Count - 1;
				focusElement = buttons[index];
				UpdateControls();
				PositionChange();
			}
		}

		private void Enter()
		{
			if (playbackProxy == null) Logger.Error("Playback proxy is null");
			if (basePlayer == null) Logger.Error("basePlayer is null");

			if (focusElement == "timeline")
			{
				// A pending seek is applied, playback resumes and the popup closes.
				if (playbackProxy != null && nextSeekPosition >= 0)
				{
					// if we have thumbs, set the position to the 5, 15, 25 etc boundaries
					if (thumbs != null)
					{
						// With thumbnails the target is moved to the middle of its 10-second
						// block: 127.4 becomes 120 and then 125.
						nextSeekPosition = (int)nextSeekPosition / 10 * 10;
						nextSeekPosition = nextSeekPosition + 5;
					}

					playbackProxy.SetPosition(nextSeekPosition);
					playbackProxy.Play();
					nextSeekPosition = -1;
					UpdateControls();
					PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
				}
				else
				{
					// With no pending seek, Enter on the timeline toggles between play and pause.
					if (playbackProxy.IsPaused())
					{
						basePlayer.HandleCommand("Play");
					}
					else
					{
						basePlayer.HandleCommand("Pause");
					}
				}
				return;
			}

			// Each button name is mapped to a player command; "play" and "pause" both toggle, and
			// skip and step buttons also show the thumbnail strip.
			switch (focusElement)
			{
				case "play":
					if (playbackProxy.IsPaused())
					{
						basePlayer.HandleCommand("Play");
					}
					else
					{
						basePlayer.HandleCommand("Pause");
					}	
					break;
				case "pause":
					if (playbackProxy.IsPaused())
					{
						basePlayer.HandleCommand("Play");
					}
					else
					{
						basePlayer.HandleCommand("Pause");
					}
					break;
				case "stop":
					if (basePlayer != null)
					{
						basePlayer.Stop();
					}
					break;
				case "skip-forward":
					if (basePlayer != null)
					{
						basePlayer.HandleCommand("SkipForward");
						this.UpdateControls();
						ShowThumbs();
					}
					break;
				case "skip-back":
					if (basePlayer != null)
					{
						basePlayer.HandleCommand("SkipBack");
						this.UpdateControls();
						ShowThumbs();
					}
					break;
				case "forward":
					if (basePlayer != null)
					{
						basePlayer.HandleCommand("Forward30");
						this.UpdateControls();
						ShowThumbs();
					}
					break;
				case "rewind":
					if (basePlayer != null)
					{
						basePlayer.HandleCommand("Back30");
						this.UpdateControls();
						ShowThumbs();
					}
					break;
				case "live":
					if (basePlayer != null)
					{
						basePlayer.HandleCommand("CatchUp");
						this.UpdateControls();
						ShowThumbs();
					}
					break;
				case "details":
					if (basePlayer != null)
					{
						basePlayer.HandleCommand("Details");
					}
					break;
				case "menu":
					if (basePlayer != null)
					{
						basePlayer.HandleCommand("Menu");
					}
					break;
			}
			
			UpdateControls();
		}

		private int CurrentButtonIndex()
		{
			// Index of the focused button in the list, or 0 when it isn't in the list.
			int index = 0;
			foreach(var test in buttons)
			{
				if (test == focusElement) return index;
				index++;
			}
			return 0;
		}

		public bool OnClick(PointF location)
		{
			// Click points are turned into percentages of the element's rectangle: with X 100 and
			// width 400, a click at 300 gives 50.
			var visibleRectangle = skinHelper.GetRelativeElementRectangle("Controls");
			if (visibleRectangle.Contains(location))
			{
				var x = (100f / visibleRectangle.Width) * (location.X - visibleRectangle.X);
				var y = (100f / visibleRectangle.Height) * (location.Y - visibleRectangle.Y);
				var clicked = skinHelper.GetNamedSubElementAtPoint("Controls", new PointF(x, y));
				if (clicked != null)
				{
					Logger.Debug("user clicked: " + clicked);
					focusElement = clicked;
					Enter();
					UpdateTimeline();
					UpdateControls();
					return true;
				}
			}

			visibleRectangle = skinHelper.GetRelativeElementRectangle("Timeline");
			if (visibleRectangle.Contains(location))
			{
				var x = (100f / visibleRectangle.Width) * (location.X - visibleRectangle.X);

				// we only need the X coordinate for this, the timeline is completely horizontal

				var timelineRect = skinHelper.GetNamedSubElementRect("Timeline", "TimelineBar");
				// The bar's rectangle is used in the same percentage units, so xx is how far along
				// the bar the click is, from 0 to 100.
				double xx = (100d / timelineRect.Width) * (x - timelineRect.X);

				if (xx < 0) xx = 0;
				else if (xx > 100) xx = 100;
				// A click at or past the right end, which clamps to 100, doesn't seek.
				if (xx < 100)
				{						
					if (slipSeconds > 0)
					{
						var duration = playbackProxy.GetDuration();
						double newPosition = 0;

						if (alnevanMode && duration < slipSeconds)
						{
							// For a buffer shorter than the window: slipSeconds 1200 and xx 25
							// give 300 seconds, which is applied only if it lies inside the
							// buffer.
							newPosition = slipSeconds / 100d * (xx);
							if (newPosition < duration)
							{
								playbackProxy.SetPosition(newPosition);
							}
							UpdateControls();
						}
						else
						{
							// Measured back from the live edge: slipSeconds 1200, duration 1500
							// and a click at 75% give 1500 − 300 = 1200.
							xx = 100 - xx;
							newPosition = duration - ((slipSeconds / 100d) * (xx));
							if (newPosition > 0)
							{
								playbackProxy.SetPosition(newPosition);
							}
							UpdateControls();
						}
					}
					else
					{
						// just go for it percentage based
						var newPosition = playbackProxy.GetDuration() * (xx/100d);
						playbackProxy.SetPosition(newPosition);
					}
				}

				// Clicks inside the timeline count as activity whether or not they seek.
				lastActivityTime = DateTime.UtcNow;
			}

			if (thumbs != null)
			{
				visibleRectangle = skinHelper.GetRelativeElementRectangle("ThumbSkip");
				if (visibleRectangle.Contains(location))
				{
					var x = (100f / visibleRectangle.Width) * (location.X - visibleRectangle.X);
					var y = (100f / visibleRectangle.Height) * (location.Y - visibleRectangle.Y);
					var clicked = skinHelper.GetNamedSubElementAtPoint("ThumbSkip", new PointF(x, y));
					if (clicked != null)
					{
						// snap to the 5, 15, 25 etc boundaries
						if (nextSeekPosition < 0) nextSeekPosition = playbackProxy.GetPosition();
						// The chosen thumbnail is placed from the middle of the current 10-second
						// block, then moved by that thumbnail's offset.
						nextSeekPosition = (int)nextSeekPosition / 10 * 10;
						nextSeekPosition = nextSeekPosition + 5;
						Logger.Debug("Selected thumb is at: " + nextSeekPosition.ToString());

						if (clicked == "selectedMinus30") nextSeekPosition -= 30;
						else if (clicked == "selectedMinus20") nextSeekPosition -= 20;
						else if (clicked == "selectedMinus10") nextSeekPosition -= 10;
						else if (clicked == "selectedPlus10") nextSeekPosition += 10;
						else if (clicked == "selectedPlus20") nextSeekPosition += 20;
						else if (clicked == "selectedPlus30") nextSeekPosition += 30;

						if (nextSeekPosition < 0)
						{
							nextSeekPosition = 0;
						}
						// Going past the end puts the target 5 seconds before it.
						if (nextSeekPosition > playbackProxy.GetDuration())
						{
							nextSeekPosition = playbackProxy.GetDuration() - 5;
							Logger.Debug("seeking too far. duration is: " + playbackProxy.GetDuration().ToString());
						}

						Logger.Debug("seeking to: " + nextSeekPosition.ToString());
						
						// The target is applied and playback resumes right away, without waiting
						// for Enter.
						playbackProxy.SetPosition(nextSeekPosition);
						playbackProxy.Play();
						nextSeekPosition = -1;
						UpdateControls();
						PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
						Logger.Debug("user clicked: " + clicked);
						return true;
					}
				}
			}

			return false;
		}

		public bool OnDblClick(PointF location)
		{
			return false;
		}

		public bool OnKeyDown(KeyEventArgs e)
		{
			// Any key brings back the full OSD after SetInfoOnly.
			infoOnly = false;
			// Mapped player commands are handled first and return before the key-code switch.
			var command = commandHelper.GetCommand("Player", e);
			if (command != null)
			{
				switch (command)
				{
					case "ShowOSD":
					case "Blue":
						nextSeekPosition = -1;
						PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
						return true;
					case "Pause":
					case "Play":
					case "PausePlay":
						basePlayer.HandleCommand("PausePlay");
						UpdateControls();
						return true;
				}
			}

			var registerActivity = true;
			var numericKey = false;

			switch (e.KeyCode)
			{
				case Keys.Left:
					// Ctrl, or hidden controls, only refresh the idle timer and the key is
					// reported as not handled.
					if (showControls && !e.Control)
					{
						// In long-skip mode a typed number makes Left and Right call the player's
						// common skip commands instead of seeking on the timeline.
						if (!leftRightShortSkip && typedValue != "")
						{
							basePlayer.HandleCommonCommands("SkipBack");
						}
						else
						{
							Left(e);
						}
					}
					else
					{
						lastActivityTime = DateTime.UtcNow;
						registerActivity = false;
					}
					break;

				case Keys.Right:
					if (showControls && !e.Control)
					{
						if (!leftRightShortSkip && typedValue != "")
						{
							basePlayer.HandleCommonCommands("SkipForward");
						}
						else
						{
							Right(e);
						}
					}
					else
					{
						lastActivityTime = DateTime.UtcNow;
						registerActivity = false;
					}
					break;

				case Keys.Down:
					Down(e);
					break;

				case Keys.Up:
					// On live TV, Up with focus on the timeline opens the mini guide and returns
					// at once.
					if (recording == null)
					{
						if (focusElement == "timeline")
						{
							basePlayer.HandleCommand("ShowMiniGuide");
							return true;
						}
					}
					Up(e);
					break;

				case Keys.Escape:
					nextSeekPosition = -1;
					PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
					break;

				case Keys.Space:
					if (basePlayer.IsPaused())
					{
						basePlayer.HandleCommand("Play");
					}
					else
					{
						basePlayer.HandleCommand("Pause");
					}
					focusElement = "pause";
					UpdateControls();
					break;

				case Keys.Enter:
					Enter();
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
					// Shifted digits aren't counted as activity and don't add to the typed value.
					if (e.Shift == false)
					{
						numericKey = true;
						// NumPad0 has key value 96, so subtracting 96 gives the digit.
						var value = (e.KeyValue - 96);
						typedValue = typedValue + value.ToString();
						lastNumberKeyTime = DateTime.Now;
						basePlayer.SetKeyedValue(typedValue);
						if (typedValue == "999")
						{
							basePlayer.Handle999();
							typedValue = "";
						}
					}
					else
					{
						registerActivity = false;
					}
					break;

				case Keys.Decimal:
				case Keys.OemPeriod:
					// Decimal points are collected only on live TV.
					if (recording == null)
					{
						numericKey = true;
						typedValue = typedValue + ".";
						lastNumberKeyTime = DateTime.Now;
						basePlayer.SetKeyedValue(typedValue);
					}
					break;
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
					if (e.Shift == false)
					{						
						numericKey = true;
						// The D0 to D9 key values are the character codes '0' to '9', so the cast
						// gives the digit.
						typedValue = typedValue + ((char)e.KeyValue).ToString();
						lastNumberKeyTime = DateTime.Now;
						basePlayer.SetKeyedValue(typedValue);
						// Typing "999" hands control to the player and clears the typed value.
						if (typedValue == "999")
						{
							basePlayer.Handle999();
							typedValue = "";
						}
					}
					else
					{
						registerActivity = false;
					}
					break;

				default:
					registerActivity = false;
					break;
			}

			if (registerActivity) lastActivityTime = DateTime.UtcNow;
			// Digits build up only across consecutive numeric keys; any other key, including Left
			// or Right after their seek, clears them.
			if (!numericKey) typedValue = "";

			Logger.Debug("handled key press");
			forceRender = true;
			// While the thumbnail strip is visible, a counter in the shared args changes on every
			// key.
			if (thumbHideTime > DateTime.UtcNow)
			{
				stateCount++;
				args["@stateCount"] = stateCount;
			}
			// Returns whether the key counted as activity, which is also the handled result given
			// to the caller.
			return registerActivity;
		}

		public bool OnMouseMove(PointF location)
		{
			// Any mouse movement resets the idle timeout.
			lastActivityTime = DateTime.UtcNow;
			var visibleRectangle = skinHelper.GetRelativeElementRectangle("Controls");
			if (visibleRectangle.Contains(location))
			{
				var x = (100f / visibleRectangle.Width) * (location.X - visibleRectangle.X);
				var y = (100f / visibleRectangle.Height) * (location.Y - visibleRectangle.Y);
				var hovering = skinHelper.GetNamedSubElementAtPoint("Controls", new PointF(x, y));
				if (hovering != null)
				{
					// Focus follows the pointer, and true is returned only when it changes.
					if (focusElement != hovering)
					{
						focusElement = hovering;
						Logger.Debug("over " + hovering);
						UpdateTimeline();
						UpdateControls();
						return true;
					}
				}
			}
			else
			{
				visibleRectangle = skinHelper.GetRelativeElementRectangle("Timeline");
				if (visibleRectangle.Contains(location))
				{
					if (focusElement != "timeline")
					{
						focusElement = "timeline";
						UpdateTimeline();
						UpdateControls();
						return true;
					}
				}
			}
			return false;
		}

		public void OnMouseWheel(MouseEventArgs e)
		{
			// Turning the wheel up acts as the Up key and down as the Down key, so it moves focus.
			if (e.Delta > 0)
			{
				OnKeyDown(new KeyEventArgs(Keys.Up));
			}
			else if (e.Delta < 0) 
			{
				OnKeyDown(new KeyEventArgs(Keys.Down));
			}
		}

		public void SetPluginCallback(IPluginCallback callback)
		{
			this.callback = callback;
		}

		public SKBitmap GetThumbnailImage(Hashtable parameters, string name, int width, int height)
		{
			var duration = playbackProxy.GetDuration();
			var skip = (int)duration / 10;

			// Thumbnails centre on the pending seek, or on the playback position when none is
			// pending.
			var current = (int)nextSeekPosition;
			if (current == -1)
			{
				current = (int)playbackProxy.GetPosition();
			}
			var target = current;

			// Each name gives a fixed offset: "@time-20" with current 125 asks for the thumbnail
			// at 105 seconds.
			if (name == "@time-30") target = current - 30;
			if (name == "@time-20") target = current - 20;
			if (name == "@time-10") target = current - 10;
			if (name == "@time0") target = current;
			if (name == "@time+10") target = current + 10;
			if (name == "@time+20") target = current + 20;
			if (name == "@time+30") target = current + 30;

			// No image is returned for times before the start.
			if (target < 0)
			{
				return null;
			}

			SKBitmap result = null;

			var thumbData = cache.GetThumbnailForTime(target);
			if (thumbData != null)
			{
				using (var stream = new MemoryStream(thumbData))
				{
					var bitmap = SKBitmap.Decode(stream);
					// The previous bitmap for the same name is disposed only when it is replaced,
					// and the new one is kept for Dispose.
					if (previousBitmaps.ContainsKey(name)) previousBitmaps[name].Dispose();
					previousBitmaps[name] = bitmap;
					result = bitmap;
				}
			}
			else
			{
				return null;
			}

			return result;
		}

		public SKBitmap GetImage(Hashtable parameters, string name, int width, int height)
		{
			// Thumbnail keys go to GetThumbnailImage; "@timeline" and any other name get the
			// timeline bar drawn below.
			if (name.StartsWith("@time") && name != "@timeline")
			{
				return GetThumbnailImage(parameters, name, width, height);
			}

			// The bitmap is created at the first requested size and then redrawn in place on every
			// call.
			if (timelineGraphic == null) timelineGraphic = new SKBitmap(width, height, false);

			double duration = 1.0;
			double position = 0;
			if (playbackProxy != null)
			{
				duration = playbackProxy.GetDuration();
				position = playbackProxy.GetPosition();
			}

			const double commercialsRemainingTime = 0;
			using (SKCanvas g = new SKCanvas(timelineGraphic))
			{
				if (recording != null)
				{
					g.Clear(SKColors.DarkGreen);

					// Pixel where playback has reached: width 600, duration 3600 and position 900
					// give 150; everything to its right is drawn gray.
					var barEnd = (int)((timelineGraphic.Width / duration) * position);
					if (barEnd < 0) barEnd = 0;

					if (commercialsRemainingTime > 0)
					{
						var widthToWatch = (int)((timelineGraphic.Width / duration) * commercialsRemainingTime);
						using (SKPaint brush = new SKPaint { Color = SKColors.DarkRed })
						{
							g.DrawRect(SkinHelper.FromRect(0, 0, widthToWatch, timelineGraphic.Height), brush);
						}
					}

					using (SKPaint brush = new SKPaint { Color = SKColors.Gray })
					{
						g.DrawRect(SkinHelper.FromRect(barEnd, 0, timelineGraphic.Width - barEnd, timelineGraphic.Height), brush);
					}
					
					// draw commercials
					var comms = basePlayer.GetCommercials();
					// Commercial breaks are drawn as dark blocks at their start and end seconds,
					// on the same scale.
					if (comms != null && comms.Count > 0)
					{
						using (SKPaint brush = new SKPaint { Color = SKColor.Parse("333333") })
						{
							foreach (var comm in comms)
							{
								var start = (int) ((timelineGraphic.Width/duration)*comm.StartSeconds);
								if (start < 0) start = 0;
								var end = (int) ((timelineGraphic.Width/duration)*comm.EndSeconds);
								if (end < 0) end = 0;
								g.DrawRect(SkinHelper.FromRect(start, 0, end - start, timelineGraphic.Height), brush);
							}
						}
					}

					var positionBar = barEnd;

					if (nextSeekPosition != -1)
					{
						positionBar = (int)((timelineGraphic.Width / duration) * position);
					}

					using (SKPaint brush = new SKPaint { Color = SKColors.White })
					{
						g.DrawRect(SkinHelper.FromRect(positionBar - 1, 0, 2, timelineGraphic.Height), brush);
					}
				}
				else
				{
					if (!alnevanMode)
					{
						g.Clear(new SKColor(85, 85, 85));

						// The bar covers the last slipSeconds up to now: width 600, slipSeconds
						// 1200, duration 900 and position 600 put the buffer start at 150 and the
						// position at 450.
						var bufferX = (int)((timelineGraphic.Width / (double)slipSeconds) * (slipSeconds - duration));
						var positionX = (int)((timelineGraphic.Width / (double)slipSeconds) * (slipSeconds - (duration - position)));

						using (SKPaint brush = new SKPaint { Color = SKColors.Green })
						{
							g.DrawRect(SkinHelper.FromRect(bufferX, 0, positionX - bufferX, timelineGraphic.Height), brush);
						}

						using (SKPaint brush = new SKPaint { Color = SKColors.DarkGreen })
						{
							g.DrawRect(SkinHelper.FromRect(positionX, 0, timelineGraphic.Width - positionX, timelineGraphic.Height), brush);
						}

						using (SKPaint brush = new SKPaint { Color = SKColors.Yellow })
						{
							var now = DateTime.UtcNow;
							var bufferStart = now.AddSeconds(-slipSeconds);
							var bufferEnd = now;

							// Yellow marks show where listings start inside the window, 4 pixels
							// wide.
							foreach (var item in channelListings)
							{
								if (item.StartTime >= bufferStart && item.StartTime < bufferEnd)
								{
									var card = item.StartTime - bufferStart;
									var space = (timelineGraphic.Width / (double)slipSeconds) * card.TotalSeconds;

									g.DrawRect(SkinHelper.FromRect((int)space, 0, 4, timelineGraphic.Height), brush);

								}

								// The loop stops at the first listing that starts after the
								// window, so entries after it in the list are not checked.
								if (item.StartTime > bufferEnd) break;
							}
						}

						using (SKPaint brush = new SKPaint { Color = SKColors.White })
						{
							g.DrawRect(SkinHelper.FromRect(positionX - 1, 0, 2, timelineGraphic.Height), brush);
						}
					}
					else
					{
						if (alnevanMode)
						{
							g.Clear(new SKColor(85, 85, 85));

							// A buffer shorter than the window is drawn from the left edge: the
							// buffered part is dark green and the part up to the position is
							// green.
							if (duration < slipSeconds)
							{
								var bufferX = (int)((timelineGraphic.Width / (double)slipSeconds) * duration);
								var positionX = (int)((timelineGraphic.Width / (double)slipSeconds) * position);

								using (SKPaint brush = new SKPaint { Color = SKColors.DarkGreen })
								{
									g.DrawRect(SkinHelper.FromRect(0, 0, bufferX, timelineGraphic.Height), brush);
								}

								using (SKPaint brush = new SKPaint { Color = SKColors.Green })
								{
									g.DrawRect(SkinHelper.FromRect(0, 0, positionX, timelineGraphic.Height), brush);
								}

								using (SKPaint brush = new SKPaint { Color = SKColors.Yellow })
								{
									var now = DateTime.UtcNow;
									// Here the window starts when the buffer starts and runs for
									// slipSeconds, so show-start marks line up with the bar above.
									var bufferStart = now.AddSeconds(-duration);
									var bufferEnd = bufferStart.AddSeconds(slipSeconds);

									foreach (var item in channelListings)
									{
										if (item.StartTime >= bufferStart && item.StartTime < bufferEnd)
										{
											var card = item.StartTime - bufferStart;
											var space = (timelineGraphic.Width / (double)slipSeconds) * card.TotalSeconds;

											g.DrawRect(SkinHelper.FromRect((int)space, 0, 4, timelineGraphic.Height), brush);

										}

										if (item.StartTime > bufferEnd) break;
									}
								}

								using (SKPaint brush = new SKPaint { Color = SKColors.White })
								{
									g.DrawRect(SkinHelper.FromRect(positionX, 0, 2, timelineGraphic.Height), brush);
								}
							}
							else
							{
								// Once the buffer fills the window, the layout is the same as the
								// branch with the mode off.
								var bufferX = (int)((timelineGraphic.Width / (double)slipSeconds) * (slipSeconds - duration));
								var positionX = (int)((timelineGraphic.Width / (double)slipSeconds) * (slipSeconds - (duration - position)));

								using (SKPaint brush = new SKPaint { Color = SKColors.Green })
								{
									g.DrawRect(SkinHelper.FromRect(bufferX, 0, positionX - bufferX, timelineGraphic.Height), brush);
								}

								using (SKPaint brush = new SKPaint { Color = SKColors.DarkGreen })
								{
									g.DrawRect(SkinHelper.FromRect(positionX, 0, timelineGraphic.Width - positionX, timelineGraphic.Height), brush);
								}

								using (SKPaint brush = new SKPaint { Color = SKColors.Yellow })
								{
									var now = DateTime.UtcNow;
									var bufferStart = now.AddSeconds(-slipSeconds);
									var bufferEnd = bufferStart.AddSeconds(slipSeconds);

									foreach (var item in channelListings)
									{
										if (item.StartTime >= bufferStart && item.StartTime < bufferEnd)
										{
											var card = item.StartTime - bufferStart;
											var space = (timelineGraphic.Width / (double)slipSeconds) * card.TotalSeconds;

											g.DrawRect(SkinHelper.FromRect((int)space, 0, 4, timelineGraphic.Height), brush);

										}

										if (item.StartTime > bufferEnd) break;
									}
								}

								using (SKPaint brush = new SKPaint { Color = SKColors.White })
								{
									g.DrawRect(SkinHelper.FromRect(positionX - 1, 0, 2, timelineGraphic.Height), brush);
								}

							}
						}
					}
				}
			}

			// The same bitmap object is returned on every call and is disposed only in Dispose.
			return timelineGraphic;
		}
	}
}
