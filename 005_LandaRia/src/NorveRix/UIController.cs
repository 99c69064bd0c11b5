/*
 * Sits between a front end (a local window or a polling web page) and the screen plug-ins, popups,
 * video or live TV player and music playback. Input is routed to the player when one exists, else
 * to the active popup, else to the active screen. GetRenderList stacks the frame in layers:
 * background, screen or transition frames, popup or popup transition, now-playing text, message,
 * clock and fullscreen toggle. With animation on, ActivateScreen and ActivatePopup only start a
 * transition, and GetRenderList finishes the screen swap or popup disposal on the frame where it
 * completes, so rendering must keep being driven. For web clients, play requests become queued
 * URL-plus-extras items that GetActivity hands out one per call as XML or JSON, and that polling
 * also drives Tick.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;

using Newtonsoft.Json;
using LandaRia;
using LandaRia.Libraries;
using LandaRia.Menu;
using LandaRia.Players;
using LandaRia.TV;
using LandaRia.Utility;
using TalneNia;
using TalneNia.Utility;

using NorveRix.Controls;
using NorveRix.ScreenSavers;
using NorveRix.Utility;

using SkiaSharp;

namespace NorveRix
{
	public class UIController : IPluginHelper, IEventNotification
	{
		/// <summary>
		/// Stays null when the skin directory has neither background.png nor background.jpg;
		/// GetRenderList then adds no background, and skips the index-0 removal it does for
		/// block-extras screens.
		/// </summary>
		private UiElement backgroundElement;
		private UiStatic nowPlayingStatic;
		/// <summary>
		/// The main menu plug-in, chosen once in the constructor; ActivateScreen(null), Escape on
		/// an unhandled key and ShowMainMenu all return here.
		/// </summary>
		private IScreenPlugin menu;
		/// <summary>
		/// The screen currently receiving input; while an animated switch runs, the target waits in
		/// nextActiveScreen until GetRenderList sees the transition complete and promotes it.
		/// </summary>
		private IScreenPlugin activeScreen;
		private IScreenPlugin nextActiveScreen;
		/// <summary>
		/// disposePopup holds the replaced popup until its zoom-out finishes in GetRenderList, or
		/// only until the end of ActivatePopup when animation is off.
		/// </summary>
		private IScreenPlugin activePopup;
		private IScreenPlugin disposePopup;
		private FrontEndServices frontendServices;
		private bool nliteDshow;
		private UiStatic dateTimeStatic;
		private bool fullscreenMode;
		private UiStatic fullscreenToggleStatic;
		/// <summary>
		/// Non-null while a video or live TV player owns the display; input, OSD refreshes and
		/// GetRenderList go to it instead of screens and popups.
		/// </summary>
		private BasePlayer player;
		private bool animationEnabled;
		/// <summary>
		/// Non-null only while a screen transition runs (Animating reports this);
		/// popupTransitionHelper plays the same role for popup zooms and makes NeedsRendering
		/// return true throughout.
		/// </summary>
		private TransitionHelper transitionHelper;
		private TransitionHelper popupTransitionHelper;
		private PointF lastMouseLocation;
		/// <summary>
		/// Set by Tick when it starts the screen saver popup and cleared when ActivatePopup(null)
		/// closes a popup; it hides the now-playing text and stops the clock from requesting
		/// redraws.
		/// </summary>
		private bool screenSaverShowing;
		private bool screenSaverBlocked;
		/// <summary>
		/// True when the constructor gets a session ID or SetClientIdentifier sees an identifier
		/// starting with "webclient"; play methods then queue URLs for the page.
		/// </summary>
		private bool webclient;
		private string clientIdentifier = "PC";
		private string screenSaverName = "CutOut";
		/// <summary>
		/// Minutes of no input before Tick starts the screen saver; the constructor sets 20000
		/// (about 13.9 days) when the saver is "None".
		/// </summary>
		private int screenSaverInactivityMinutes = 10;
		private DateTime lastWebClientActivityTimestamp = DateTime.Now;
		/// <summary>
		/// While true and a player exists, client clicks, double-clicks and touch moves are sent to
		/// the player.
		/// </summary>
		private bool webclientFakePlayback = true;
		/// <summary>
		/// Items wait here oldest first until GetActivity hands one to the polling page; the same
		/// lock also covers offeredFiles, so SetClientActivity and OffersFile see both together.
		/// </summary>
		private Queue<ActivityItem> activityQueue = new Queue<ActivityItem>();
		// The files handed to the page to play, which the web host's /stream serves this session.
		private HashSet<string> offeredFiles = new HashSet<string>();
		/// <summary>
		/// Stays "default" until the constructor gets a session ID or SetClientIdentifier finds a
		/// colon in the identifier; it is put into every /live and /stream URL.
		/// </summary>
		private string webclientSessionID = "default";
		/// <summary>
		/// Drives the screen saver timeout in Tick and the 60-minute window in ATimer_Elapsed; Tick
		/// moves it five days ahead once the saver is shown.
		/// </summary>
		private DateTime lastUserActivity = DateTime.Now;
		/// <summary>
		/// Throttles PreventMonitorStandby calls in OnKeyDown to at most one per minute.
		/// </summary>
		private DateTime lastStayAwake = DateTime.Now;
		private SkinHelper skinHelper;
		/// <summary>
		/// Asks for another frame: OR-ed into NeedsRendering, cleared at the start of GetRenderList
		/// and set again there when a transition completes or a visible element keeps changing.
		/// </summary>
		private bool forceRender;
		private UiStatic messageStatic;
		/// <summary>
		/// DateTime.MinValue means no message pending; a past time other than MinValue means a
		/// message just expired and needs one more redraw before it is reset to MinValue.
		/// </summary>
		private DateTime messageVisibleUntil = DateTime.MinValue;
		/// <summary>
		/// Last now-playing text seen by NeedsRendering, so a change in the music title triggers
		/// exactly one redraw request.
		/// </summary>
		private string lastNowPlaying = "";
		private string subtitleTracks = "";
		/// <summary>
		/// When Tick last ran from the timer or from GetActivity, used to keep polled ticks to one
		/// per second.
		/// </summary>
		private DateTime lastFakeTick = DateTime.Now;

		/// <summary>
		/// Files still waiting after PlayVideoFiles started the first one; PlayNext takes them in
		/// order.
		/// </summary>
		private Queue<string> queuedVideoFiles = new Queue<string>();
		/// <summary>
		/// Starts at -1, which matches no minute value, so the first Tick always refreshes the
		/// clock arguments.
		/// </summary>
		private int lastMinuteUpdate = -1;
		private DateTime lastRefreshCheck = DateTime.MinValue;

		/// <summary>
		/// A non-null sid marks this controller as a web client and selects its session before the
		/// listener registration at the end, which reads SessionHelper.GetSID().
		/// </summary>
		public UIController(FrontEndServices frontendServices, string sid = null)
		{
			this.frontendServices = frontendServices;

			if (sid != null)
			{
				SessionHelper.SetSession(sid);
				this.webclientSessionID = sid;
				this.webclient = true;
			}

			// Installs the recording service proxy only when no schedule helper is set yet, so one
			// set earlier is kept.
			if (ScheduleHelperFactory.GetScheduleHelper() == null)
			{
				ScheduleHelperFactory.SetScheduleHelper(RecordingServiceProxy.GetInstance());
			}

			// background.png is tried first and background.jpg second; with neither file present
			// no background element is created.
			string backgroundImagePath = SettingsHelper.GetInstance().GetSkinDirectory() + "background.png";

			if (!File.Exists(backgroundImagePath))
			{
				backgroundImagePath = SettingsHelper.GetInstance().GetSkinDirectory() + "background.jpg";
			}

			if (File.Exists(backgroundImagePath))
			{
				SKBitmap backgroundImage = SkinHelper.FromFile(backgroundImagePath);

				this.backgroundElement = new UiElement("Background", new System.Drawing.RectangleF(0, 0, 100, 100), backgroundImage);
			}

			// Built-in screens are registered under fixed names, and ActivateScreen compares "TV
			// Guide", "Recordings" and "Search" against these names for its client-mode database
			// check.
			PluginRegistry.GetInstance().RegisterPlugin("Channels", new ChannelsPlugin());
			PluginRegistry.GetInstance().RegisterPlugin("TV Guide", new TVGuide());
			PluginRegistry.GetInstance().RegisterPlugin("On Demand", new OnDemand());
			PluginRegistry.GetInstance().RegisterPlugin("Search", new SearchGuide());
			PluginRegistry.GetInstance().RegisterPlugin("Videos", new VideoLibrary());
			PluginRegistry.GetInstance().RegisterPlugin("Music", new MusicLibrary());
			PluginRegistry.GetInstance().RegisterPlugin("Pictures", new PictureLibrary());
			// The "modern" view registers three Recordings2 list modes under three names; any
			// other value registers only a default Recordings2 as "Recordings".
			if (SettingsHelper.GetInstance().GetSetting("/Settings/General/RecordingsView", "classic") == "modern")
			{
				PluginRegistry.GetInstance().RegisterPlugin("Recordings", new Recordings2(Recordings2.ListModes.RECORDINGS_READY));
				PluginRegistry.GetInstance().RegisterPlugin("What's New", new Recordings2(Recordings2.ListModes.RECORDINGS_RECENT));
				PluginRegistry.GetInstance().RegisterPlugin("Scheduler", new Recordings2(Recordings2.ListModes.RECORDINGS_SCHEDULER));
			}
			else
			{
				PluginRegistry.GetInstance().RegisterPlugin("Recordings", new Recordings2());
			}
			// Screen plug-ins from the Plugins folders.
			PluginRegistry.GetInstance().LoadPlugins();

			// A style is used only when the setting names it and its skin XML exists; otherwise
			// the slide-out menu is used. For example, "vertical" with no Menu/Vertical.xml leaves
			// "SlideOut", which falls to the else branch below, as does the lowercase "slideout"
			// value.
			string selectedMenu = "SlideOut";

			SettingsHelper settingsHelper = SettingsHelper.GetInstance();

			if (settingsHelper.GetSetting("/Settings/General/PreferredMenuStyle2", "slideout").ToLower() == "horizontal" &&
				File.Exists(settingsHelper.GetSkinDirectory() + "Menu" + Path.DirectorySeparatorChar + "Horizontal.xml"))
			{
				selectedMenu = "Aeon";
			}
			else if (settingsHelper.GetSetting("/Settings/General/PreferredMenuStyle2", "slideout").ToLower() == "vertical" &&
				File.Exists(settingsHelper.GetSkinDirectory() + "Menu" + Path.DirectorySeparatorChar + "Vertical.xml"))
			{
				selectedMenu = "Vertical";
			}
			else if (settingsHelper.GetSetting("/Settings/General/PreferredMenuStyle2", "slideout").ToLower() == "slideout" &&
				File.Exists(settingsHelper.GetSkinDirectory() + "Menu" + Path.DirectorySeparatorChar + "Slideout.xml"))
			{
				selectedMenu = "slideout";
			}


			if (selectedMenu == "Aeon")
			{
				this.menu = new AeonLike();
			}
			else if (selectedMenu == "Vertical")
			{
				this.menu = new VerticalMenu();
			}
			else
			{
				this.menu = new SlideOutMenu();
			}

			// The menu is activated and made the active screen before the constructor returns, so
			// input and rendering have a target from the first call.
			this.menu.Activate();

			this.activeScreen = this.menu;

			// The saver name and timeout are read once here; a name of "None" turns the timeout
			// into 20000 minutes instead of disabling Tick's check.
			this.screenSaverName = settingsHelper.GetSetting("/Settings/ScreenSaver/ActiveScreenSaver", "None");
			this.screenSaverInactivityMinutes = settingsHelper.GetSetting("/Settings/ScreenSaver/InactivityMinutes", 10);
			if (this.screenSaverName == "None")
			{
				this.screenSaverInactivityMinutes = 20000;
			}

			// InitSkin must run before any render or message, since dateTimeStatic, messageStatic
			// and nowPlayingStatic are used without null checks.
			this.InitSkin();

			// Makes this instance the global plug-in helper that plug-ins reach through
			// PluginHelperFactory, and subscribes it to event bus notifications for its session.
			PluginHelperFactory.SetPluginHelper(this);
			EventBus.GetInstance().AddListener(SessionHelper.GetSID(), this);
		}

		/// <summary>
		/// Builds the clock, message, now-playing and optional fullscreen-toggle statics from
		/// Global.xml; Notify calls it again on UI_RESIZE to replace them.
		/// </summary>
		private void InitSkin()
		{
			this.skinHelper = new SkinHelper("Global.xml");

			Hashtable args = new Hashtable();
			// The long form is abbreviated weekday, day without a leading zero, full month name
			// and four-digit year, then the culture's short time; the same three arguments are
			// rebuilt in Tick, GetRenderList and GetActivity.
			args["@dateTime"] = DateTime.Now.ToString("ddd, d MMMM yyyy") + ", " + DateTime.Now.ToShortTimeString();
			args["@time"] = DateTime.Now.ToShortTimeString();
			args["@date"] = DateTime.Now.ToShortDateString();

			this.dateTimeStatic = new UiStatic("DateTime", args, this.skinHelper);

			// The toggle exists only if the skin defines it; every later use checks for null. It
			// starts hidden and OnMouseMove shows it while the pointer is over it in fullscreen
			// mode.
			if (this.skinHelper.ElementIsDefined("FullscreenToggle"))
			{
				this.fullscreenToggleStatic = new UiStatic("FullscreenToggle", new Hashtable(), this.skinHelper);
				this.fullscreenToggleStatic.Visible = false;
			}

			this.messageStatic = new UiStatic("Message", new Hashtable(), this.skinHelper);
			this.nowPlayingStatic = new UiStatic("NowPlaying", new Hashtable(), this.skinHelper);
		}

		public void SetNliteDshow()
		{
			this.nliteDshow = true;
		}

		public void CheckConnection()
		{
			// A null result means the recording service answered; any text is shown to the user as
			// a three-second message.
			string errorMessage = RecordingServiceRemote.GetInstance().CheckServerConnection();
			if (errorMessage != null)
			{
				ShowMessage(errorMessage);
			}
		}

		public void AssociateHelpers()
		{
			// Re-points the global plug-in helper at this instance and links the null playback
			// proxy to it.
			PluginHelperFactory.SetPluginHelper(this);
			NullPlaybackProxy.AssociateController(this);
		}

		public void SetFullscreenMode()
		{
			this.fullscreenMode = true;
		}

		public void SetWindowedMode()
		{
			this.fullscreenMode = false;
		}

		public void SetClientActivity(string activity, Dictionary<string, string> extras)
		{
			// Only web clients queue anything, and null or empty activity is ignored, so the
			// SetClientActivity("", null) calls elsewhere add nothing.
			if (this.webclient && activity != null && activity != "")
			{
				// Long activities, such as playlists of many URLs, are logged cut to their first
				// 2000 characters.
				if (activity.Length > 2000)
				{
					Logger.Debug("Queuing activity: " + activity.Substring(0, 2000) + "...snip...");
				}
				else
				{
					Logger.Debug("Queuing activity: " + activity);
				}
				if (extras != null)
				{
					Logger.Debug(extras.Count.ToString() + " extras");
				}
				ActivityItem i = new ActivityItem();
				i.activity = activity;
				i.activityExtras = extras;
				lock (activityQueue)
				{
					activityQueue.Enqueue(i);
					// Each /stream URL (one a line for a playlist) ends with its file, "&f=<escaped file>".
					foreach (string line in activity.Split(new string[] { "\r\n" }, StringSplitOptions.None))
					{
						// Everything after the first "&f=" is taken as the file, so the file must
						// be the last parameter: "/stream?client=x&f=C%3A%5Cm.mp3" records
						// "C:\m.mp3" after unescaping.
						if (line.StartsWith("/stream") && line.Contains("&f="))
							offeredFiles.Add(Uri.UnescapeDataString(line.Substring(line.IndexOf("&f=") + 3)));
					}
				}
			}
		}

		/// <summary>
		/// True for a file this web session has handed its page to play.
		/// </summary>
		public bool OffersFile(string file)
		{
			// Reads under the activityQueue lock because that is the lock SetClientActivity holds
			// while adding to offeredFiles.
			lock (activityQueue)
			{
				return offeredFiles.Contains(file);
			}
		}

		public void SetClientIdentifier(string clientIdentifer)
		{
			this.clientIdentifier = clientIdentifer;
			// The part after the last colon becomes the session ID, so "webclient:1234" selects
			// session "1234" and, through the case-insensitive prefix check below, also marks a
			// web client.
			if (clientIdentifer.Contains(":"))
			{
				this.webclientSessionID = clientIdentifer.Substring(clientIdentifer.LastIndexOf(':') + 1);
				SessionHelper.SetSession(this.webclientSessionID);
			}

			if (clientIdentifer.ToLower().StartsWith("webclient"))
			{
				this.webclient = true;
			}
		}

		public void EnableAnimation(bool enabled)
		{
			this.animationEnabled = enabled;
		}

		/// <summary>
		/// Returns true while a popup zoom runs; otherwise it ORs the screen, popup, clock, an
		/// expired message, a changed now-playing text and forceRender. It has side effects: it
		/// clears an expired message time and stores the new now-playing text, so a second call for
		/// the same change returns false.
		/// </summary>
		public bool NeedsRendering()
		{
			bool needsRendering = false;

			if (this.popupTransitionHelper != null) // popup animation is happening
			{
				needsRendering = true;
			}
			else
			{
				needsRendering |= this.activeScreen.NeedsRendering();

				if (this.activePopup != null)
				{
					needsRendering |= this.activePopup.NeedsRendering();
				}

				if (this.screenSaverShowing == false)
				{
					// always update clock if screen saver not showing
					needsRendering |= this.dateTimeStatic.NeedsRendering();
				}

				// An expired message needs one redraw to remove it; resetting to MinValue makes
				// this fire once per message.
				if (this.messageVisibleUntil != DateTime.MinValue && this.messageVisibleUntil < DateTime.Now)
				{
					needsRendering |= this.messageStatic.NeedsRendering();
					needsRendering = true;
					this.messageVisibleUntil = DateTime.MinValue; //clear it
				}

				// popup animation is happening
				if (this.popupTransitionHelper != null)
				{
					needsRendering = true;
				}
				// check now playing text
				string now_playing = MusicPlaybackManager.GetInstance().GetNowPlaying();
				// Comparing against the stored text makes a title change request one redraw, not
				// one per call.
				if (now_playing != this.lastNowPlaying)
				{
					this.lastNowPlaying = now_playing;
					needsRendering = true;
				}
			}

			// forceRender is only read here; it stays set until GetRenderList clears it.
			needsRendering |= this.forceRender;

			return needsRendering;
		}

		public bool Animating()
		{
			// Reports only screen transitions; popup zooms are not counted.
			if (this.transitionHelper != null)
			{
				return true;
			}


			return false;
		}

		/// <summary>
		/// Builds one frame, bottom layer first. With a player only the null playback proxy's
		/// elements are drawn; otherwise background, transition or screen, dimmed layers plus
		/// popup, now-playing text, message, clock and toggle follow in that order.
		/// </summary>
		public List<UiElement> GetRenderList()
		{
			List<UiElement> renderList = new List<UiElement>();

			// Cleared first so that only conditions found while building this frame can ask for
			// another one.
			this.forceRender = false;

			if (this.player != null)
			{
				this.player.RefeshOSD();

				// A player whose proxy is not a NullPlaybackProxy adds nothing to the list,
				// leaving the frame empty apart from its OSD refresh.
				if (this.player.GetPlaybackProxy() is NullPlaybackProxy)
				{
					renderList.AddRange(((NullPlaybackProxy)this.player.GetPlaybackProxy()).GetRenderList());
				}
			}
			else
			{
				bool backgroundHidden = false;
				if (this.backgroundElement != null)
				{
					renderList.Add(this.backgroundElement);
				}

				if (this.transitionHelper != null)
				{
					renderList.AddRange(this.transitionHelper.GetRenderList());

					// On the completing frame the transition is finished here: slide-out extras
					// are handed over, the old screen is deactivated and nextActiveScreen is
					// promoted, all before the new screen is drawn below.
					if (this.transitionHelper.IsComplete())
					{
						// The cast to SlideOutMenu holds because ActivateScreen only picks
						// HamburgerInTransitionHelper when the next screen is a SlideOutMenu; an
						// active screen named "SSPlus" gives the menu empty extras instead.
						if (this.transitionHelper is HamburgerInTransitionHelper)
						{
							if (activeScreen.GetName() == "SSPlus")
							{
								((SlideOutMenu)menu).SetExtras(new List<UiElement>());
							}
							else
							{
								((SlideOutMenu)nextActiveScreen).SetExtras(((HamburgerInTransitionHelper)this.transitionHelper).GetExtras());
							}
						}
						// Clearing the helper before the next block lets the new active screen
						// draw in this same frame instead of leaving one empty frame.
						this.transitionHelper = null;

						// The outgoing screen is not deactivated when the target is the same
						// screen, since ActivateScreen already activated it again.
						if (this.activeScreen != null && this.activeScreen != this.nextActiveScreen)
						{
							this.activeScreen.Deactivate();
						}

						if (this.nextActiveScreen != null)
						{
							this.activeScreen = this.nextActiveScreen;
							this.nextActiveScreen = null;
							if (this.IsInsetVisible())
							{
								this.SwitchFullscreenToInset();
							}
						}

						// Asks for one more frame after the swap so the completed screen is drawn
						// again at rest.
						this.forceRender = true;
					}
				}

				if (this.transitionHelper == null)
				{
					List<UiElement> list = new List<UiElement>();
					list = this.activeScreen.GetRenderList();

					// A screen element whose name starts with "block-extras" (any case) removes
					// the background; RemoveAt(0) is valid because the background was the first
					// item added. backgroundHidden also keeps the clock off below.
					foreach (UiElement element in list)
					{
						if (element.name.ToLower().StartsWith("block-extras"))
						{
							backgroundHidden = true;
							if (this.backgroundElement != null)
							{
								renderList.RemoveAt(0);
							}
							break;
						}
					}

					renderList.AddRange(list);
				}

				// True means the clock may be drawn; only a popup showing a "screensaver" element
				// sets it false, and that case also skips dimming.
				bool showtimeHidden = true;
				if ((this.activePopup != null && this.transitionHelper == null) || this.popupTransitionHelper != null)
				{
					bool hideAudioSticky = false;
					List<UiElement> popupList = new List<UiElement>();
					
					if (this.activePopup != null)
					{
						popupList = this.activePopup.GetRenderList();

						foreach (UiElement element in popupList)
						{
							if (element.name.ToLower().StartsWith("screensaver"))
							{
								hideAudioSticky = true;
								break;
							}
						}
					}

					if (hideAudioSticky)
					{
						showtimeHidden = false;
					}
					else
					{
						// Everything already in the list is dimmed to 40% alpha, rising with the
						// popup transition: at 50% complete it is 0.4 + 0.6/100*50 = 0.7, and at
						// 100% it is 1.0. An element of alpha 255 is drawn at 102 at rest.
						float overlayAlpha = 0.4f;
						if (this.popupTransitionHelper != null)
						{
							float fadeInAmount = (1.0f - overlayAlpha) / 100 * this.popupTransitionHelper.PercentageComplete();
							overlayAlpha += fadeInAmount;
						}

						int count = 0;
						foreach (UiElement element in renderList)
						{
							// A new overrides object is assigned on every frame, so the dimming
							// does not accumulate across frames.
							element.overrides = new ElementOverrides();
							((ElementOverrides)element.overrides).alpha = (int)(element.alpha * overlayAlpha);
							count++;
						}
					}

					// While the zoom runs, its frames replace the popup's own list; on the
					// completing frame the replaced popup is disposed and the helper cleared, so
					// the popup list is added below in that same frame.
					if (this.popupTransitionHelper != null)
					{
						renderList.AddRange(this.popupTransitionHelper.GetRenderList());

						if (this.popupTransitionHelper.IsComplete())
						{
							if (this.disposePopup != null)
							{
								Logger.Debug("Calling dispose on old popup(2): " + this.disposePopup.GetName());
								this.disposePopup.Dispose();
								this.disposePopup = null;
							}
							this.popupTransitionHelper = null;
							Logger.Debug("ANIMATION COMPLETE");
						}
					}

					if (this.popupTransitionHelper == null)
					{
						renderList.AddRange(popupList);
					}
				}

				// Now-playing text shows only when no screen saver is up, music is playing and the
				// text is non-empty; a change in it requests another frame.
				if (this.screenSaverShowing == false &&
					MusicPlaybackManager.GetInstance().PlaybackActive() &&
					this.nowPlayingStatic != null &&
					MusicPlaybackManager.GetInstance().GetNowPlaying() != "")
				{
					Hashtable nowPlayingArgs = new Hashtable();
					nowPlayingArgs["@nowPlaying"] = MusicPlaybackManager.GetInstance().GetNowPlaying();
					this.nowPlayingStatic.Args = nowPlayingArgs;
					if (this.nowPlayingStatic.NeedsRendering())
					{
						this.forceRender = true;
					}
					renderList.AddRange(this.nowPlayingStatic.GetRenderList());
				}

				// The message is drawn until its expiry time; after that the time is reset to
				// MinValue, so it is removed on this frame.
				if (this.messageVisibleUntil > DateTime.Now)
				{
					renderList.AddRange(this.messageStatic.GetRenderList());
				}
				else
				{
					if (this.messageVisibleUntil != DateTime.MinValue)
					{
						this.messageVisibleUntil = DateTime.MinValue;
					}
				}

				// The clock is hidden behind a screen saver popup or on a block-extras screen;
				// otherwise its arguments are rebuilt on every frame.
				if (showtimeHidden && backgroundHidden == false)
				{
					Hashtable args = new Hashtable();
					args["@dateTime"] = DateTime.Now.ToString("ddd, d MMMM yyyy") + ", " + DateTime.Now.ToShortTimeString();
					args["@time"] = DateTime.Now.ToShortTimeString();
					args["@date"] = DateTime.Now.ToShortDateString();
					this.dateTimeStatic.Args = args;
					renderList.AddRange(this.dateTimeStatic.GetRenderList());
				}

				// A visible toggle keeps forceRender set, so frames keep being requested while the
				// pointer rests on it.
				if (this.fullscreenMode && this.fullscreenToggleStatic != null && this.fullscreenToggleStatic.Visible)
				{
					renderList.AddRange(this.fullscreenToggleStatic.GetRenderList());
					this.forceRender = true;
				}
			}
			return renderList;
		}

		public void OnKeyPress(NorveRix.KeyPressEventArgs e)
		{
			if (this.player != null)
			{
				this.player.OnKeyPress(e);
			}
			else
			{
				// A popup gets the typed character only if it implements IKeyPress; otherwise the
				// screen gets it, and neither is tried when the popup exists without it. A render
				// is requested after each delivery.
				if (this.activePopup != null && this.activePopup is IKeyPress)
				{
					((IKeyPress)this.activePopup).OnKeyPress(e);
					this.frontendServices.Render(true);
				}
				else if (this.activeScreen != null && this.activeScreen is IKeyPress)
				{
					((IKeyPress)this.activeScreen).OnKeyPress(e);
					this.frontendServices.Render(true);
				}
			}
		}

		public void EnableAutoTick()
		{
			// The timer raises Elapsed on a thread-pool thread each second, since no synchronizing
			// object is set.
			System.Timers.Timer aTimer = new System.Timers.Timer(1000);
			aTimer.Elapsed += this.ATimer_Elapsed;
			aTimer.AutoReset = true;
			aTimer.Enabled = true;
		}

		private void ATimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			// Ticks only within an hour of the last input; once the screen saver starts,
			// lastUserActivity sits five days ahead, so ticking carries on while it shows.
			if (this.lastUserActivity.AddMinutes(60) > DateTime.Now)
			{
				this.Tick();
				this.lastFakeTick = DateTime.Now;
			}
		}

		public bool OnKeyDown(KeyEventArgs e)
		{
			bool logging = false;
			// With extended logging (default on) the modifiers are prefixed, e.g. "{CTRL}{SHIFT}"
			// followed by the key data, and the total handling time is logged at the end.
			if (SettingsHelper.GetInstance().GetSetting("/Settings/General/ExtendedLogging", true) == true)
			{
				logging = true;
				string log_line = "";
				if (e.Control)
				{
					log_line += "{CTRL}";
				}

				if (e.Alt)
				{
					log_line += "{ALT}";
				}

				if (e.Shift)
				{
					log_line += "{SHIFT}";
				}

				log_line += e.KeyData.ToString();
				Logger.Debug("OnKeyDown() called: " + log_line + " (" + e.KeyValue + ")");
			}

			// Shift alone returns false before it counts as user activity.
			if (e.KeyCode == Keys.ShiftKey)
			{
				return false;
			}

			// A key value of 31 only asks the popup and screen whether they need redrawing and
			// returns that, without counting as activity or dispatching the key.
			if (e.KeyValue == 31)
			{
				bool tmp_needsRendering = false;
				if (this.activePopup != null)
				{
					tmp_needsRendering |= this.activePopup.NeedsRendering();
				}

				tmp_needsRendering |= this.activeScreen.NeedsRendering();
				return tmp_needsRendering;
			}

			// The previous activity time is kept so the player branch can tell whether this key
			// came more than a second after the last one.
			DateTime lastActivity = this.lastUserActivity;
			this.lastUserActivity = DateTime.Now;

			if (this.lastStayAwake.AddMinutes(1) < DateTime.Now)
			{
				PowerManagement.GetInstance().PreventMonitorStandby();
				this.lastStayAwake = DateTime.Now;
			}

			// Ctrl or Alt alone, and Alt+Enter, count as activity but are reported handled without
			// being dispatched.
			if (e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.Menu)
			{
				return true;
			}

			if (e.Alt && e.KeyCode == Keys.Return)
			{
				return true;
			}

			if (this.player != null)
			{
				// During playback the key is announced on the event bus before the player gets it;
				// a render is requested only when the previous input is more than a second old, so
				// keys repeated within that second do not each force one.
				EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "PLAYBACK_KEYDOWN", e);

				this.player.OnKeyDown(e);

				if (lastActivity.AddMilliseconds(1000) < this.lastUserActivity)
				{
					this.frontendServices.Render(true);
				}
			}
			else
			{
				bool keyHandled = false;
				if (this.activePopup != null)
				{
					keyHandled = this.activePopup.OnKeyDown(e);
					// Web clients get no separate KeyPress events, so the key code is turned into
					// a character for IKeyPress popups: Keys.A becomes 'a', or 'A' with Shift.
					// Arrow keys and Home are left out.
					if (this.webclient && this.activePopup is IKeyPress && e.KeyCode != Keys.Left &&
						e.KeyCode != Keys.Right && e.KeyCode != Keys.Up && e.KeyCode != Keys.Down && e.KeyCode != Keys.Home)
					{
						string apple = ((char)e.KeyCode).ToString().ToLower();
						if (e.Shift)
						{
							apple = apple.ToUpper();
						}
						char a = apple[0];
						((IKeyPress)this.activePopup).OnKeyPress(new NorveRix.KeyPressEventArgs(a));
					}
					if (this.activePopup != null)
					{
						// The result is discarded; the call is made for the popup's own change
						// handling.
						this.activePopup.NeedsRendering(); //forces data collect on change
					}
				}
				else
				{
					keyHandled = this.activeScreen.OnKeyDown(e);
					// The screen branch also leaves out Escape, so Escape stays available for
					// leaving the screen below.
					if (this.webclient && this.activeScreen is IKeyPress && e.KeyCode != Keys.Left &&
						e.KeyCode != Keys.Right && e.KeyCode != Keys.Up && e.KeyCode != Keys.Down && e.KeyCode != Keys.Home &&
						e.KeyCode != Keys.Escape)
					{
						string apple = ((char)e.KeyCode).ToString().ToLower();
						if (e.Shift)
						{
							apple = apple.ToUpper();
						}
						char a = apple[0];
						((IKeyPress)this.activeScreen).OnKeyPress(new NorveRix.KeyPressEventArgs(a));
					}
					if (this.activeScreen != null)
					{
						// The screen's answer is stored in forceRender, so a change found here
						// makes the next NeedsRendering call return true.
						this.forceRender = this.activeScreen.NeedsRendering(); //forces data collect on change
					}
				}


				// Keys nobody handled go to the special-key handler, then to music playback if it
				// is active; otherwise Escape on any screen other than the menu returns to the
				// menu.
				if (keyHandled == false)
				{
					SpecialKeys.HandleSpecialKeys(e);
					
					if (MusicPlaybackManager.GetInstance().PlaybackActive())
					{
						MusicPlaybackManager.GetInstance().OnKeyDown(e);
					}
					else if (e.KeyCode == Keys.Escape &&
						this.activeScreen != null && this.activeScreen != this.menu)
					{
						this.ActivateScreen(null);
					}
				}
			}

			if (logging == true)
			{
				// The time is measured from the moment stored in lastUserActivity at the start of
				// this call.
				TimeSpan ts = new TimeSpan(DateTime.Now.Ticks - this.lastUserActivity.Ticks);
				Logger.Debug("OnKeyDown() done. Took " + ts.TotalMilliseconds + " ms");
			}

			if (e.Alt)
			{
				// With Alt held, G, R, B and Y suppress the following KeyPress event so no
				// character is typed after them.
				if (e.KeyCode == Keys.G || e.KeyCode == Keys.R || e.KeyCode == Keys.B || e.KeyCode == Keys.Y)
				{
					e.SuppressKeyPress = true;
				}
			}

			return true;
		}

		public bool OnMouseMove(PointF location)
		{
			// Mouse movement counts as activity for the screen saver but does not request monitor
			// stay-awake.
			this.lastUserActivity = DateTime.Now;
			this.lastMouseLocation = location;

			// The toggle is shown when the pointer enters its area and hidden when it leaves; a
			// redraw is requested only on such a change.
			if (this.fullscreenMode && this.fullscreenToggleStatic != null)
			{
				if (this.fullscreenToggleStatic.Location.Contains(this.lastMouseLocation) &&
					this.fullscreenToggleStatic.Visible == false)
				{
					this.fullscreenToggleStatic.Visible = true;
					this.forceRender = true;
				}
				else if (this.fullscreenToggleStatic.Visible)
				{
					if (this.fullscreenToggleStatic.Location.Contains(this.lastMouseLocation) == false)
					{
						this.fullscreenToggleStatic.Visible = false;
						this.forceRender = true;
					}
				}
			}

			if (this.player != null)
			{
				return this.player.OnMouseMove(location);
			}
			else
			{
				if (this.activePopup != null)
				{
					return this.activePopup.OnMouseMove(location);
				}
				else
				{
					return this.activeScreen.OnMouseMove(location);
				}
			}
		}

		public bool OnClick(PointF location)
		{
			if (this.fullscreenMode && this.fullscreenToggleStatic != null)
			{
				// A click on the visible or hidden toggle area in fullscreen mode is consumed and
				// announced as TOGGLE_FULLSCREEN on the event bus.
				if (this.fullscreenToggleStatic.Location.Contains(location))
				{
					EventBus.GetInstance().Notify("TOGGLE_FULLSCREEN", null);
					return true;
				}
			}

			if (this.player != null)
			{
				return this.player.OnClick(location);
			}
			else
			{
				if (this.activePopup != null)
				{
					return this.activePopup.OnClick(location);
				}
				else
				{
					return this.activeScreen.OnClick(location);
				}
			}
		}

		public bool OnDblClick(PointF location)
		{
			// Double-clicks follow the same player, popup, screen order as clicks, without the
			// fullscreen toggle check.
			if (this.player != null)
			{
				return this.player.OnDblClick(location);
			}
			else
			{
				if (this.activePopup != null)
				{
					return this.activePopup.OnDblClick(location);
				}
				else
				{
					return this.activeScreen.OnDblClick(location);
				}
			}
		}

		public bool RefreshOSD()
		{
			if (this.player != null)
			{
				this.player.RefeshOSD();
			}

			return true;
		}

		/// <summary>
		/// Passing null closes the current popup and clears the screen saver flag. When the player
		/// has an active plug-in the popup goes to the player and none of this controller's popup
		/// state changes.
		/// </summary>
		public void ActivatePopup(IScreenPlugin popup)
		{
			this.lastUserActivity = DateTime.Now;

			if (popup == null)
			{
				Logger.Debug("ActivatePopup: null");
				this.screenSaverShowing = false;
			}
			else
			{
				Logger.Debug("ActivatePopup: " + popup.GetName());
			}

			if (this.player != null && this.player.GetActivePlugin() != null)
			{
				// player overrides
				this.player.ActivatePluginPopup(popup);
				return;
			}


			if (this.activePopup != null)
			{
				Logger.Debug("deactivating old popup: " + this.activePopup.GetName());
				this.activePopup.Deactivate();
			}

			// The replaced popup is deactivated at once but disposed only when its zoom ends in
			// GetRenderList, or at the end of this method when animation is off.
			IScreenPlugin oldpopup = this.activePopup;
			this.activePopup = popup;

			if (oldpopup != null)
			{
				Logger.Debug("Going to dispose popup at end of animation");
				this.disposePopup = oldpopup;
			}

			if (this.activePopup != null)
			{
				// The new popup is activated before its render list is taken for the zoom; with no
				// previous popup it zooms in from nothing.
				this.activePopup.Activate();

				if (this.animationEnabled)
				{
					if (oldpopup != null && this.activePopup != null)
					{
						List<UiElement> oldRenderList = oldpopup.GetRenderList();
						List<UiElement> newRenderList = this.activePopup.GetRenderList();

						this.popupTransitionHelper = new ZoomTransitionHelper(oldRenderList, newRenderList);
						Logger.Debug("ANIMATE");
					}
					else
					{
						List<UiElement> ignoreList = this.activeScreen.GetRenderList();
						List<UiElement> newRenderList = this.activePopup.GetRenderList();

						this.popupTransitionHelper = new ZoomTransitionHelper(null, newRenderList);
						Logger.Debug("ANIMATE");
					}
				}
			}
			else
			{
				if (this.animationEnabled && oldpopup != null)
				{
					// tidy up after delete of popup
					List<UiElement> newRenderList = this.activeScreen.GetRenderList();
					List<UiElement> oldRenderList = oldpopup.GetRenderList();

					uint bgalpha = (uint)newRenderList[0].alpha / 2;

					// Closing a popup with animation on zooms the old popup's elements out to
					// nothing.
					this.popupTransitionHelper = new ZoomTransitionHelper(oldpopup.GetRenderList(), null);

					Logger.Debug("ANIMATE");
				}
			}

			if (this.animationEnabled == false && this.disposePopup != null)
			{
				Logger.Debug("Calling dispose on old popup: " + this.disposePopup.GetName());
				this.disposePopup.Dispose();
				this.disposePopup = null;
			}

			// A render is requested in every case, including animated ones, so the first
			// transition frame is drawn.
			this.frontendServices.Render(true);
		}

		public void Dispose()
		{
			// Unregisters this session from the event bus and disposes only the menu; the other
			// plug-ins are dropped without Dispose calls.
			EventBus.GetInstance().UnregisterClient(SessionHelper.GetSID());
			this.menu.Dispose();
			this.menu = null;
			this.activeScreen = null;
			this.nextActiveScreen = null;
			this.activePopup = null;
			this.disposePopup = null;
		}

		public void ActivateScreen(IScreenPlugin screenPlugin)
		{
			// During playback a null target closes the player's OSD plug-in instead of changing
			// screens.
			if (this.player != null && screenPlugin == null)
			{
				this.player.ActivateOSDPlugin(null);
				return;
			}


			if (SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ClientMode", false) == true)
			{
				// In client mode the guide, recordings and search screens open only if the shared
				// database file can be seen within 4000 ms; a share setting without a trailing
				// separator gets one before the file name. Otherwise a message names the share and
				// the screen does not change.
				if (screenPlugin != null && (screenPlugin.GetName() == "TV Guide" || screenPlugin.GetName() == "Recordings" || screenPlugin.GetName() == "Search"))
				{
					// check we can connect to db file
					bool databaseReady = false;
					try
					{
						string dbfile = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/DatabaseShare", @"\\server\share");
						if (!dbfile.EndsWith(Path.DirectorySeparatorChar.ToString()))
						{
							dbfile += Path.DirectorySeparatorChar.ToString();
						}

						dbfile += "ixdelia.db3";
						if (VerifyFileExists(dbfile, 4000))
						{
							databaseReady = true;
						}
					}
					catch (Exception)
					{

					}

					if (!databaseReady)
					{
						string dbfile = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/DatabaseShare", @"\\server\share");
						ShowMessage("Unable to connect to server database\n\n(" + dbfile + ")");
						return;
					}
				}
			}

			if (this.animationEnabled)
			{
				// A null target means the menu. The target is activated before the transition is
				// built so its render list can be captured as the transition's end state.
				this.nextActiveScreen = screenPlugin;
				if (this.nextActiveScreen == null)
				{
					this.nextActiveScreen = this.menu;
				}
				this.nextActiveScreen.Activate();

				// Leaving a slide-out menu clears its extras and slides it out; entering one
				// slides it in; any other pair fades through. The actual swap happens in
				// GetRenderList.
				if (this.activeScreen is SlideOutMenu)
				{
					((SlideOutMenu)this.activeScreen).SetExtras(new List<UiElement>());
					this.transitionHelper = new HamburgerOutTransitionHelper(this.activeScreen.GetRenderList(), this.nextActiveScreen.GetRenderList());
				}
				else if (this.nextActiveScreen is SlideOutMenu)
				{
					this.transitionHelper = new HamburgerInTransitionHelper(this.activeScreen.GetRenderList(), this.nextActiveScreen.GetRenderList());
				}
				else
				{
					this.transitionHelper = new FadeThroughTransitionHelper(this.activeScreen.GetRenderList(), this.nextActiveScreen.GetRenderList());
				}
			}
			else
			{
				bool refreshMenu = false;
				// Without animation, a slide-out menu opened from another screen gets that
				// screen's render list as extras, except a screen named "SSPlus", which gives it
				// none; going to any other screen clears the extras.
				if (this.menu is SlideOutMenu && this.activeScreen != null)
				{
					refreshMenu = true;
					if (screenPlugin == null)
					{
						if (this.activeScreen != this.menu)
						{
							if (activeScreen.GetName() == "SSPlus")
							{
								((SlideOutMenu)menu).SetExtras(new List<UiElement>());
							}
							else
							{
								((SlideOutMenu)this.menu).SetExtras(this.activeScreen.GetRenderList());
							}
						}
					}
					else
					{
						((SlideOutMenu)this.menu).SetExtras(new List<UiElement>());
					}
				}

				// The outgoing screen is deactivated unless it is the same plug-in, then the
				// target (or the menu for null) is activated.
				if (this.activeScreen != null && this.activeScreen != screenPlugin)
				{
					this.activeScreen.Deactivate();
				}

				this.activeScreen = screenPlugin;
				if (screenPlugin == null)
				{
					this.activeScreen = this.menu;
				}

				this.activeScreen.Activate();

				if (refreshMenu)
				{
					this.frontendServices.Render(true);
				}
			}

			if (this.IsInsetVisible())
			{
				this.SwitchFullscreenToInset();
			}
			// The client is told which plug-in is now active: an empty name for the menu,
			// nextActiveScreen's name during an animated switch since activeScreen is still the
			// old one, else the active screen's name.
			if (this.activeScreen == null || (this.nextActiveScreen != null && this.nextActiveScreen == this.menu) ||
				(this.nextActiveScreen == null && this.activeScreen == this.menu))
			{
				EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "ACTIVATE_PLUGIN", "");
			}
			else if (this.nextActiveScreen != null)
			{
				EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "ACTIVATE_PLUGIN", this.nextActiveScreen.GetName());
			}
			else
			{
				EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "ACTIVATE_PLUGIN", this.activeScreen.GetName());
			}
		}

		public void BlockScreenSaver()
		{
			Logger.Error("BlockScreenSaver() not implemented");
		}

		public void ForceRender()
		{
			Logger.Debug("ForceRender");

			this.forceRender = true;
		}

		public IScreenPlugin GetActivePopup()
		{
			return this.activePopup;
		}

		public string GetClientIdentifier()
		{
			return this.clientIdentifier;
		}

		public string GetUserAgent()
		{
			// Reports "nlite" once SetNliteDshow has been called and "unknown" otherwise.
			if (this.nliteDshow)
			{
				return "nlite";
			}
			else
			{
				return "unknown";
			}
		}

		public IPlaybackProxy GetPlaybackProxy()
		{
			// Music playback has its own proxy in MusicPlaybackManager; this returns only the
			// player's, or null without a player.
			if (this.player != null)
			{
				return this.player.GetPlaybackProxy();
			}

			return null;
		}

		public void HideInset()
		{
		}

		public bool IsInsetVisible()
		{
			return false;
		}

		public bool PlayChannelAudio(Channel channel)
		{
			// Stops any video or live TV player before the music manager takes the channel's
			// audio.
			if (this.player != null)
			{
				this.player.Stop();
				this.player = null;
			}

			MusicPlaybackManager.GetInstance().PlayChannelAudio(channel);

			return true;
		}

		public bool PlayLiveTV()
		{
			// For web clients the channel is the one remembered as "LastChannel", matched on its
			// formatted number, or the first in the lineup, and its /live URL is queued with id,
			// name and number extras.
			if (this.webclient)
			{
				List<Channel> lineup = Channel.LoadAll();

				// With no channels set up the method shows a message and returns true without
				// starting any player.
				if (lineup.Count == 0)
				{
					PluginHelperFactory.GetPluginHelper().ShowMessage("No channels have been set up. \nSetup channels in the Settings->Devices screen.");
					return true;
				}

				Channel channel = lineup[0];

				string selectedChannel = Remembered.GetValue("LastChannel", null);

				if (selectedChannel != null)
				{
					foreach (Channel c in lineup)
					{
						if (c.FormattedNumber == selectedChannel)
						{
							channel = c;
							break;
						}
					}
				}

				string url = "/live?channel=" + channel.FormattedNumber + "&sid=" + this.webclientSessionID;
				Dictionary<string, string> extras = new Dictionary<string, string>();
				extras["channel_id"] = channel.OID.ToString();
				extras["channel_name"] = channel.Name;
				extras["channel_number"] = channel.FormattedNumber;
				Logger.Debug("PlayLiveTV: " + url);
				this.SetClientActivity(url, extras);
			}
			if (this.player != null)
			{
				this.player.Stop();
				this.player = null;
			}

			// A live TV player is started for web and local clients alike; if it fails the player
			// is dropped, the error is shown and false is returned.
			this.ShowMessage("...please wait...");
			string lastErrorMessage = null;
			this.player = new LiveTvPlayer("default");
			if (((LiveTvPlayer)this.player).StartLiveTV(out lastErrorMessage) == false)
			{
				this.player = null;
				Logger.Error("StartLiveTV() failed: " + lastErrorMessage);
				this.ShowMessage(lastErrorMessage);
				return false;
			}

			return true;
		}

		public bool PlayLiveTV(Channel channel)
		{
			string lastErrorMessage = "";

			if (this.player != null)
			{
				// A running live TV player changes channel in place; a failed change is only shown
				// as a message, and true is returned either way.
				if (this.player is LiveTvPlayer)
				{
					if (((LiveTvPlayer)this.player).StartLiveTV(channel, out lastErrorMessage) == false)
					{
						this.ShowMessage(lastErrorMessage);
					}

					if (this.webclient)
					{
						string url = "/live?channel=" + channel.FormattedNumber + "&sid=" + this.webclientSessionID;
						Dictionary<string, string> extras = new Dictionary<string, string>();
						extras["channel_id"] = channel.OID.ToString();
						extras["channel_name"] = channel.Name;
						extras["channel_number"] = channel.FormattedNumber;
						Logger.Debug("PlayLiveTV: " + url);
						this.SetClientActivity(url, extras);
					}
					return true;
				}
				// Any other kind of player is stopped and replaced with a new live TV player.
				this.player.Stop();

				this.player = null;
			}

			this.ShowMessage("...please wait...");
			if (this.webclient)
			{
				string url = "/live?channel=" + channel.FormattedNumber + "&sid=" + this.webclientSessionID;
				Dictionary<string, string> extras = new Dictionary<string, string>();
				extras["channel_id"] = channel.OID.ToString();
				extras["channel_name"] = channel.Name;
				extras["channel_number"] = channel.FormattedNumber;
				Logger.Debug("PlayLiveTV: " + url);
				this.SetClientActivity(url, extras);
			}

			this.player = new LiveTvPlayer("default");
			if (((LiveTvPlayer)this.player).StartLiveTV(channel, out lastErrorMessage) == false)
			{
				this.player = null;
				Logger.Error("StartLiveTV() failed: " + lastErrorMessage);
				this.ShowMessage(lastErrorMessage);
				return false;
			}


			return true;
		}

		public bool PlayLiveTVPIP(Channel channel)
		{
			//is there a player already running?
			if (this.player != null)
			{
				this.player.Stop();

				this.player = null;
			}

			//pip player can have its own player context
			string lastErrorMessage = null;
			// Uses the "inset" player context instead of "default", but still replaces the one
			// player field.
			this.player = new LiveTvPlayer("inset");
			if (((LiveTvPlayer)this.player).StartLiveTV(channel, out lastErrorMessage) == false)
			{
				this.player = null;
				Logger.Error("StartLiveTV() failed: " + lastErrorMessage);
				this.ShowMessage(lastErrorMessage);
				return false;
			}


			return true;
		}

		public bool PlayMusicFile(string file)
		{
			Dictionary<string, string> extras = new Dictionary<string, string>();

			// When playing from the music library, the selected item's album, title, artist, genre
			// and track properties become extras; each property value must be a string.
			if (this.activeScreen is MusicLibrary)
			{
				UiList.ListObject listObject = ((MusicLibrary)this.activeScreen).GetSelectedListObject();
				if (listObject is UiList.ListItem)
				{
					UiList.ListItem item = (UiList.ListItem)listObject;
					if (item.properties.ContainsKey("@album"))
					{
						extras["album"] = (string)item.properties["@album"];
					}
					if (item.properties.ContainsKey("@title"))
					{
						extras["title"] = (string)item.properties["@title"];
					}
					if (item.properties.ContainsKey("@artist"))
					{
						extras["artist"] = (string)item.properties["@artist"];
					}
					if (item.properties.ContainsKey("@genre"))
					{
						extras["genre"] = (string)item.properties["@genre"];
					}
					if (item.properties.ContainsKey("@track"))
					{
						extras["track"] = (string)item.properties["@track"];
					}
				}
			}
			// Web clients only get a single-file /stream URL queued and true back; no local player
			// is touched.
			if (this.webclient)
			{
				string url = "/stream?client=" + this.webclientSessionID + "&f=" + this.EscapeForWebClient(file);
				this.SetClientActivity(url, extras);
				return true;
			}
			if (this.player != null)
			{
				this.player.Stop();

				this.player = null;
			}

			// Locally the file is played as a one-item playlist after stopping any video player.
			List<string> files = new List<string>();
			files.Add(file);

			MusicPlaybackManager.GetInstance().PlayMusicFiles(files);

			this.forceRender = true;

			return true;
		}

		public bool PlayMusicFiles(List<string> files)
		{
			this.forceRender = true;

			// Web clients get one /stream URL per line. The counter is checked after each append,
			// so at most 101 URLs are sent, while the full list still goes to the music manager's
			// client playlist.
			if (this.webclient)
			{
				string url = "";
				Dictionary<string, string> extras = new Dictionary<string, string>();
				int max_files = 0;
				foreach (string file in files)
				{
					if (url != "")
					{
						url += "\r\n";
					}

					url += "/stream?client=" + this.webclientSessionID + "&f=" + this.EscapeForWebClient(file);
					max_files++;
					if (max_files > 100)
					{
						Logger.Debug("truncated to first 100 files in playlist");
						break;
					}
				}

				MusicPlaybackManager.GetInstance().SetUIClientPlaylist(files);

				this.SetClientActivity(url, extras);
				return true;
			}

			MusicPlaybackManager.GetInstance().PlayMusicFiles(files);

			return true;
		}

		public bool PlayNetRadioStream(string url)
		{
			return false;
		}
		public bool PlayVideoFile(string filename)
		{
			// client support
			if (this.webclient)
			{
				Dictionary<string, string> extras = new Dictionary<string, string>();
				bool foundInDB = false;
				// A completed or in-progress recording whose stored file name matches exactly
				// supplies id, name, guide title, description and subtitle, whole-second duration
				// and file size; the search stops at the first match.
				foreach (ScheduledRecording recording in ScheduledRecording.LoadAll())
				{
					if (recording.Status == RecordingStatus.Completed ||
						recording.Status == RecordingStatus.Recording)
					{
						if (recording.Filename == filename)
						{
							foundInDB = true;
							extras["recording_id"] = recording.OID.ToString();
							extras["recording_name"] = recording.Name;
							if (recording.CachedEventDetails != null && recording.CachedEventDetails != "")
							{
								EPGEvent epg = EPGEvent.Parse(recording.CachedEventDetails);
								extras["recording_title"] = epg.Title;
								extras["recording_description"] = epg.Description;
								if (epg.Subtitle != null && epg.Subtitle != "")
								{
									extras["recording_subtitle"] = epg.Subtitle;
								}
							}
							FileInfo info = new FileInfo(filename);
							extras["recording_duration"] = ((int)recording.Duration).ToString();
							extras["recording_size"] = info.Length.ToString();

							if (recording.Status == RecordingStatus.Recording)
							{
								extras["recording_status"] = "recording";
							}

							// A sibling file with the m3u8 extension is reported so the page can
							// use it.
							if (File.Exists(Path.ChangeExtension(filename, "m3u8")))
							{
								extras["recording_m3u8"] = "true";
							}
							break;
						}
					}
				}

				// Files that are not recordings take title, subtitle and description from the
				// selected video library item, if that screen is active.
				if (!foundInDB && this.activeScreen is VideoLibrary)
				{
					UiList.ListObject o = ((VideoLibrary)this.activeScreen).GetSelectedListObject();
					if (o is UiList.ListItem)
					{
						UiList.ListItem item = (UiList.ListItem)o;
						if (item.properties.ContainsKey("@title"))
						{
							extras["title"] = (string)item.properties["@title"];
						}
						if (item.properties.ContainsKey("@subtitle"))
						{
							extras["subtitle"] = (string)item.properties["@subtitle"];
						}
						if (item.properties.ContainsKey("@description"))
						{
							extras["description"] = (string)item.properties["@description"];
						}
					}
				}

                // Transport stream files, including ".ts?" URLs with a query, are flagged as
                // supporting server-side skipping.
                if (filename.EndsWith(".ts") || filename.Contains(".ts?"))
                {
                    extras["supports_server_skip"] = "true";
                }

				// The thumbnails flag reports whether a sibling file with the "thumbnails"
				// extension exists.
				if (File.Exists(Path.ChangeExtension(filename, "thumbnails")))
				{
					extras["thumbnails"] = "true";
				}
				else
				{
					extras["thumbnails"] = "false";
				}

				extras["file"] = filename;
				this.SetClientActivity("/stream?client=" + this.webclientSessionID + "&f=" + this.EscapeForWebClient(filename), extras);
			}
			// Web and local clients both continue here and start a local video player after any
			// old one is stopped.
			if (this.player != null)
			{
				this.player.Stop();

				this.player = null;
			}

			// The popup reference is cleared directly, so no Deactivate call or zoom transition
			// happens.
			activePopup = null;

			string lastErrorMessage = null;
			this.player = new VideoPlayer("default");
			// On failure the error is logged and false returned; no message is shown.
			if (((VideoPlayer)this.player).PlayFile(filename, out lastErrorMessage) == false)
			{
				Logger.Error("PlayVideoFile(" + filename + ") failed: " + lastErrorMessage);
				return false;
			}

			return true;
		}

		public bool PlayVideoFile(string filename, Hashtable metadata)
		{
			// for client
			if (this.webclient)
			{
				Dictionary<string, string> extras = new Dictionary<string, string>();
				if (metadata != null)
				{
					// Metadata values are cast to string; a value of another type is caught and
					// logged, and the extras gathered so far are kept.
					try
					{
						if (metadata.ContainsKey("RECORDING_TITLE"))
						{
							extras["recording_title"] = (string)metadata["RECORDING_TITLE"];
						}
						if (metadata.ContainsKey("RECORDING_DESCRIPTION"))
						{
							extras["recording_description"] = (string)metadata["RECORDING_DESCRIPTION"];
						}
						if (metadata.ContainsKey("RECORDING_SUBTITLE"))
						{
							extras["recording_subtitle"] = (string)metadata["RECORDING_SUBTITLE"];
						}
					}
					catch (Exception e)
					{
						Logger.Error("Unexpected error with PlayVideoFile metadata: " + e.ToString());
					}
				}
				bool foundInDB = false;
				foreach (ScheduledRecording recording in ScheduledRecording.LoadAll(false, true))
				{
					// supports_server_skip is set when any recording in the loaded list is in
					// progress, not only the one being played.
					if (recording.Status == RecordingStatus.Recording)
					{
						extras["supports_server_skip"] = "true";
					}
					if (recording.Status == RecordingStatus.Completed ||
						recording.Status == RecordingStatus.Recording)
					{
						if (recording.Filename == filename)
						{
							foundInDB = true;
							extras["recording_id"] = recording.OID.ToString();
							extras["recording_name"] = recording.Name;
							if (recording.CachedEventDetails != null && recording.CachedEventDetails != "")
							{
								EPGEvent epg = EPGEvent.Parse(recording.CachedEventDetails);
								extras["recording_title"] = epg.Title;
								extras["recording_description"] = epg.Description;
								if (epg.Subtitle != null && epg.Subtitle != "")
								{
									extras["recording_subtitle"] = epg.Subtitle;
								}
							}

							if (recording.Status == RecordingStatus.Recording)
							{
								extras["recording_status"] = "recording";
							}

							extras["recording_duration"] = ((int)recording.Duration).ToString();
							break;
						}
					}
				}

				if (!foundInDB && this.activeScreen is VideoLibrary)
				{
					UiList.ListObject o = ((VideoLibrary)this.activeScreen).GetSelectedListObject();
					if (o is UiList.ListItem)
					{
						UiList.ListItem item = (UiList.ListItem)o;
						if (item.properties.ContainsKey("@title"))
						{
							extras["title"] = (string)item.properties["@title"];
						}
						if (item.properties.ContainsKey("@subtitle"))
						{
							extras["subtitle"] = (string)item.properties["@subtitle"];
						}
						if (item.properties.ContainsKey("@description"))
						{
							extras["description"] = (string)item.properties["@description"];
						}
					}
				}

				// resume: work out the byte range to start from
				if (metadata != null && metadata.ContainsKey("RESUME_FROM"))
				{
					int duration = 0;
					int offset = PlaybackPositionHelper.GetPlaybackPosition(filename, out duration);
					if (duration > 0)
					{
						try
						{
							ScheduledRecording r = ScheduledRecording.LoadFromFileName(filename);
							if (r != null)
							{
								duration = (int)r.Duration;
							}
						}
						catch (Exception e)
						{
							Logger.Error("Unexpected Error loading recording duration: " + e.Message);
						}
						extras["recording_duration"] = duration.ToString();
						extras["recording_resume"] = offset.ToString();
						double actual_duration = duration;
						// The media file's measured duration is preferred for the byte estimate;
						// if measuring fails the stored duration is used.
						try
						{
                            MediaHelper.ClearCache(filename);
							actual_duration = (int)MediaHelper.GetDuration(filename);
						}
						catch (Exception)
						{
							Logger.Error("Error getting accurate duration with mediainfo");
						}

						try
						{
							if (filename.EndsWith(".ts"))
							{
								FileInfo info = new FileInfo(filename);
								long size = info.Length;
					            Logger.Debug("fileSize " + size);
					            Logger.Debug("duration " + actual_duration);
								TimingHelper offsetHelper = TimingHelper.GetTimingHelper(filename);

								if (offsetHelper != null)
								{
									// With timing data the byte offset comes from it; otherwise it
									// is estimated linearly with duration and position in the same
									// unit. Both are rounded down to whole 188-byte transport
									// stream packets.
									ulong start = (ulong)offsetHelper.GetOffset(offset);
									// reduce start byte to get beginning of packet
									start = start / 188;
									start = start * 188;
									extras["range"] = start.ToString() + '-';
								}
								else
								{
									// Example: a 1,880,000,000-byte file of 3600 units resumed at
									// 600 gives 313,333,333, which rounds down to 1,666,666
									// packets, a range of "313333208-".
									long start = (long)((size / actual_duration) * offset);
									start = start / 188;
									start = start * 188;
									extras["range"] = start.ToString() + '-';
								}
							}
						}
						catch (Exception e)
						{
							Logger.Error("Unexpected error calculating range: " + e.ToString());
						}
					}
				}

                if (filename.EndsWith(".ts") || filename.Contains(".ts?"))
                {
                    extras["supports_server_skip"] = "true";
                }

				if (File.Exists(Path.ChangeExtension(filename, "thumbnails")))
				{
					extras["thumbnails"] = "true";
				}
				else
				{
					extras["thumbnails"] = "false";
				}

				extras["file"] = filename;
				// RESUME_FROM must hold a boxed int, since it is cast outside any try. It replaces
				// the stored resume value, and the seek parameter equals it, e.g. 90 gives
				// "&seek=90".
				if (metadata != null && metadata.ContainsKey("RESUME_FROM"))
				{
					extras["recording_resume"] = ((int)metadata["RESUME_FROM"]).ToString();
					int seek_start = (int)metadata["RESUME_FROM"] * 1000;
					this.SetClientActivity("/stream?client=" + this.webclientSessionID + "&seek=" + (seek_start / 1000).ToString() + "&f=" + this.EscapeForWebClient(filename), extras);
				}
				else
				{
					this.SetClientActivity("/stream?client=" + this.webclientSessionID + "&f=" + this.EscapeForWebClient(filename), extras);
				}
			}
			// standard and client both need playback
			if (this.player != null)
			{
				this.player.Stop();

				this.player = null;
			}

			activePopup = null;

			string lastErrorMessage = null;
			this.player = new VideoPlayer("default");
			// Metadata is set before PlayFile so the player has it while starting.
			this.player.SetDefaultMetaData(metadata);
			if (((VideoPlayer)this.player).PlayFile(filename, out lastErrorMessage) == false)
			{
				Logger.Error("PlayVideoFile(" + filename + ") failed: " + lastErrorMessage);
				return false;
			}

			// override metadata after play if needed
			this.player.SetDefaultMetaData(metadata);

			return true;
		}

		public bool PlayVideoFiles(List<string> files)
		{
			// A new call replaces any files still queued; the first is played at once and the rest
			// wait for PlayNext. An empty list plays nothing and still returns true.
			this.queuedVideoFiles = new Queue<string>();

			foreach (string file in files)
			{
				this.queuedVideoFiles.Enqueue(file);
			}

			if (this.queuedVideoFiles.Count > 0)
			{
				string file = this.queuedVideoFiles.Dequeue();
				this.PlayVideoFile(file);
			}

			return true;
		}

		public bool HasQueuedFiles()
		{
			if (this.queuedVideoFiles.Count > 0)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		public void PlayNext()
		{
			if (this.queuedVideoFiles.Count > 0)
			{
				string file = this.queuedVideoFiles.Dequeue();
				this.PlayVideoFile(file);
			}
		}

		public void SetAudioTracks(string tracks)
		{
			// Both track setters require a player to exist.
			this.player.SetAudioTracks(tracks);
		}

		public void SetSubtitleTracks(string tracks)
		{
			this.player.SetSubtitleTracks(tracks);
		}

		public void SetInsetRect(RectangleF relativeRect)
		{
		}

		public void ShowMessage(string message)
		{
			// Shows the message for three seconds and requests a render at once;
			// ShowMessageNoRender leaves rendering to the next frame.
			this.ShowMessage(message, 3000);

			if (this.frontendServices != null)
			{
				this.frontendServices.Render(true);
			}
		}

		public void ShowMessageNoRender(string message, int durationMS = 3000)
		{
			this.ShowMessage(message, durationMS);
		}

		public void ShowMessage(string message, int ms)
		{
			Hashtable args = new Hashtable();
			args["@message"] = message;
			this.messageStatic.Args = args;
			// An empty message sets the expiry five seconds in the past, so the next
			// NeedsRendering or GetRenderList call sees it as expired and clears it.
			if (message == "")
			{
				this.messageVisibleUntil = DateTime.Now.AddSeconds(-5);
			}
			else
			{
				// The message is also passed to the player, if any, with the same duration, so it
				// appears over playback.
				this.messageVisibleUntil = DateTime.Now.AddMilliseconds(ms);
				// temp wizard fix
				if (message.ToLower().Contains("no channels have been setup"))
				{
					this.messageVisibleUntil = DateTime.Now.AddSeconds(6);
				}

				if (this.player != null)
				{
					this.player.ShowMessage(message, ms);
				}
			}

			this.messageStatic.NeedsRendering();
		}

		public void StopPlayback()
		{
			if (this.player != null)
			{
				this.player.Stop();
			}
		}

		/// <summary>
		/// The host reports a proxy that reached the end of its file or stream: the player that
		/// plays it moves on or stops as its own Stop does, music moves to the next track. A proxy
		/// its owner has already stopped or replaced (a channel change) is left alone.
		/// </summary>
		public void PlaybackEnded(IPlaybackProxy proxy)
		{
			// The proxy is matched against the current player first and the music manager second;
			// when the player reports it is finished, this controller drops it.
			if (this.player != null && this.player.GetPlaybackProxy() == proxy)
			{
				if (this.player.PlaybackEnded())
				{
					this.player = null;
				}
			}
			else if (MusicPlaybackManager.GetInstance().GetPlaybackProxy() == proxy)
			{
				MusicPlaybackManager.GetInstance().TrackEnded();
			}
		}

		public LandaRia.Players.BasePlayer GetPlayer()
		{
			return this.player;
		}

		public void ActivatePopup()
		{
			this.ActivatePopup(null);
		}

		public bool PlayDVD()
		{
			return this.PlayDVD(null);
		}

		public bool PlayDVD(string path)
		{
			// The only DVD player drives DirectShow's DVD navigator, which this client lacks.
			Logger.Error("PlayDVD(" + path + "): DVD playback is not available on this client");
			this.ShowMessage("DVD playback is not available on this client");
			return false;
		}

		public void SetAudioDescription(string description)
		{
			MusicPlaybackManager.GetInstance().SetAudioDescription(description);
		}

		public void SetPlayerMetaData(Hashtable metadata)
		{
			if (this.player != null)
			{
				this.player.SetDefaultMetaData(metadata);
			}
		}

		public void QueueMusicFile(string file)
		{
			MusicPlaybackManager.GetInstance().QueueMusicFile(file);
		}

		public string[] GetPlayListFiles(out int currentIndex)
		{
			return MusicPlaybackManager.GetInstance().GetPlayList(out currentIndex).ToArray();
		}

		public void SetPlayListIndex(int index)
		{
			MusicPlaybackManager.GetInstance().SetPlaylistIndex(index);
		}

		public void RemovePlayListIndex(int index)
		{
			MusicPlaybackManager.GetInstance().RemovePlaylistIndex(index);
		}

		public bool ScreenSaverIsActive()
		{
			return this.screenSaverShowing;
		}

		public string[] GetAudioRendererList()
		{
			// Audio goes to the playback proxy's own output; this client offers no renderer choice.
			return new string[0];
		}

		public void StopMusic()
		{
			if (this.player != null)
			{
				this.player.Stop();
			}
		}

		public void FastPlayTick()
		{
			if (this.player != null)
			{
				this.player.FastPlay();
			}
		}

		public void Tick()
		{
			// 1000ms tick

			if (this.player == null)
			{
				// Screen saver and clock updates happen only without a player; during playback a
				// tick only refreshes the player's OSD.
				try
				{
					double seconds = (DateTime.Now - this.lastUserActivity).TotalSeconds;
					// With a ten-minute timeout and the last input at t=0, the first tick after
					// t=10 minutes shows the saver; a factory result of null shows nothing and the
					// check repeats on later ticks.
					if (this.screenSaverBlocked == false &&
						this.lastUserActivity.AddMinutes(this.screenSaverInactivityMinutes) < DateTime.Now)
					{
						IScreenPlugin screenSaver = ScreenSaverFactory.GetScreenSaver();

						if (screenSaver != null)
						{
							this.ActivatePopup(screenSaver);
							// This must follow ActivatePopup, which sets lastUserActivity to now;
							// pushing it five days ahead stops the saver from starting again until
							// real input resets it.
							this.lastUserActivity = DateTime.Now.AddDays(5); //set time for next idle event
							this.screenSaverShowing = true;
							try
							{
								EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "SCREENSAVER_STARTING");
								// The start script in the data directory's Scripts folder is run
								// only for local clients; web clients just get the
								// SCREENSAVER_STARTING notification.
								string script = SettingsHelper.GetInstance().GetDataDirectory() + @"Scripts\ScreenSaverStart.bat";
								if (File.Exists(script))
								{
									if (!this.webclient)
									{
										Logger.Debug("Running " + script);
										ProcessHelper.Start(script, "");
									}
								}
								else
								{
									Logger.Debug("No " + script + " file found");
								}
							}
							catch (Exception e)
							{
								Logger.Error("Unexpected error Running ScreenSaverStart.bat: " + e.ToString());
							}
						}
					}

                    // The clock arguments change only when the minute value changes, including the
                    // wrap from 59 to 0.
                    if (this.lastMinuteUpdate != DateTime.Now.Minute)
                    {
                        this.lastMinuteUpdate = DateTime.Now.Minute;

						Hashtable args = new Hashtable();
						args["@dateTime"] = DateTime.Now.ToString("ddd, d MMMM yyyy") + ", " + DateTime.Now.ToShortTimeString();
						args["@time"] = DateTime.Now.ToShortTimeString();
						args["@date"] = DateTime.Now.ToShortDateString();
						this.dateTimeStatic.Args = args;
					}
				}
				catch (Exception e)
				{
					Logger.Error("Unexpected exception in Timer_Tick(): " + e.ToString());
				}
			}
			else
			{
				this.player.RefeshOSD();
			}
		}

		public void SwitchFullscreenToInset()
		{
		}

		public void SwitchInsetToFullscreen()
		{
		}

		public void UnBlockScreenSaver()
		{
			Logger.Error("UnBlockScreenSaver() not implemented");
		}

		private static bool VerifyFileExists(string filename, int timeout)
		{
			// The existence check runs as a task so an unreachable share cannot block for longer
			// than the timeout; after a timeout the result is false while the task keeps running.
			// An exception from the check surfaces from Wait to the caller's catch.
			Task<bool> task = new Task<bool>(() =>
			{
				return new FileInfo(filename).Exists;
			}
			);

			task.Start();

			return task.Wait(timeout) && task.Result;
		}

		public void Notify(string eventName, object eventArg)
		{
			// PLAYBACK_STOPPED drops the player reference without calling Stop; EXIT queues an
			// "exit" action for the page; RENEW_LEASE_FAILED opens a recording popup through the
			// global plug-in helper.
			if (eventName == "PLAYBACK_STOPPED")
			{
				this.player = null;
			} else if (eventName == "SHOW_MESSAGE")
			{
			}
			else if (eventName == "EXIT")
			{
				Dictionary<string, string> extras = new Dictionary<string, string>();
				this.SetClientActivity("exit", extras);
			}
			else if (eventName == "RENEW_LEASE_FAILED")
			{
				PlaybackRecordingPopup popup = new PlaybackRecordingPopup();
				PluginHelperFactory.GetPluginHelper().ActivatePopup(popup);
			}

			// UI_RESIZE rebuilds the skin statics, replacing any message, now-playing or toggle
			// state they held.
			if (eventName == "UI_RESIZE")
			{
				this.InitSkin();
			}
		}

		public int GetLevel()
		{
			// Depth count for the client: 1 for the menu, plus 1 off the menu, plus 1 for a player
			// and 1 more for its plug-in, or plus 1 for a popup without a player. A non-menu
			// screen with a popup gives 3.
			int level = 1;
			if (this.activeScreen != this.menu)
			{
				level += 1;
			}

			if (this.player != null)
			{
				level += 1;

				if (this.player.GetPlugin() != null)
				{
					level += 1;
				}
			}
			else if (this.activePopup != null)
			{
				level += 1;
			}
			return level;
		}

		public string GetActiveScreen()
		{
			string result = "";


			// "player" plus "-" and the plug-in name during playback; otherwise the screen name
			// plus "-" and the popup name, e.g. "TV Guide-" followed by a popup's name.
			if (this.player != null)
			{
				result = "player";

				if (this.player.GetPlugin() != null)
				{
					result += "-" + this.player.GetPlugin().GetName();
				}
			}
			else
			{
				result = this.activeScreen.GetName();
				if (this.activePopup != null)
				{
					result += "-" + this.activePopup.GetName();
				}
			}

			return result;
		}

		public void ShowMainMenu()
		{
			if (this.activeScreen != null && this.activeScreen != this.menu)
			{
				this.ActivateScreen(null);
			}
		}

		public void Shutdown()
		{
			if (this.player != null)
			{
				this.player.Stop();
				this.player = null;
			}

			MusicPlaybackManager.GetInstance().Stop();
		}

		public string EscapeForWebClient(string text)
		{
			// Session IDs containing this marker get the text unchanged; all others get
			// Uri.EscapeDataString, which turns a space into %20 and a backslash into %5C.
			if (this.webclientSessionID.Contains("KNEWA"))
			{
				return text;
			}

			return Uri.EscapeDataString(text);
		}

		public string EscapeForJSON(string s)
		{
			// Null or empty input gives an empty string.
			if (s == null || s.Length == 0)
				return "";

			char c;
			int i;
			int len = s.Length;
			StringBuilder sb = new StringBuilder();
			string t;

			for (i = 0; i < len; i += 1)
			{
				c = s[i];
				switch (c)
				{
				case '\\':
				case '"':
					sb.Append('\\');
					sb.Append(c);
					break;
				case '\b':
					sb.Append("\\b");
					break;
				case '\t':
					sb.Append("\\t");
					break;
				case '\n':
					sb.Append("\\n");
					break;
				case '\f':
					sb.Append("\\f");
					break;
				case '\r':
					sb.Append("\\r");
					break;
				default:
					if (c < ' ')
					{
						sb.Append("\\u");
						t = String.Format("{0:X04}", (int)c);
						sb.Append(t);
					}
					else if (c > 127)
					{
						sb.AppendFormat("\\u{0:X04}", (int)c);
					}
					else
					{
						sb.Append(c);
					}
					break;
				}
			}
			return sb.ToString();
		}

		public string GetActivity(Dictionary<string, string> args)
		{
			string result = "";
			Dictionary<string, string> extras = null;
			// At most one queued item is taken per poll, under the same lock used to enqueue.
			lock (this.activityQueue)
			{
				if (this.activityQueue.Count > 0)
				{
					ActivityItem i = this.activityQueue.Dequeue();
					result = i.activity;
					extras = i.activityExtras;
				}
			}

			try
			{
				if (this.webclient)
				{
					// tick at most once a second
					if (this.lastFakeTick.AddMilliseconds(1000) < DateTime.Now)
					{
						this.Tick();
						this.lastFakeTick = DateTime.Now;
					}
				}

				string format = "xml";
				if (args.ContainsKey("format"))
				{
					format = args["format"];
				}

				// An "updates" request returns only a needsRendering flag in the chosen format; an
				// item dequeued above is not returned on this path.
				if (args.ContainsKey("updates"))
				{
					bool needsRendering = false;

					// During playback the flag stays false; otherwise it ORs popup, screen,
					// message and clock checks with NeedsRendering, which also clears an expired
					// message.
					if (this.player == null)
					{
						Hashtable args2 = new Hashtable();
						args2["@dateTime"] = DateTime.Now.ToString("ddd, d MMMM yyyy") + ", " + DateTime.Now.ToShortTimeString();
						args2["@time"] = DateTime.Now.ToShortTimeString();
						args2["@date"] = DateTime.Now.ToShortDateString();
						this.dateTimeStatic.Args = args2;


						if (this.activePopup != null && this.activePopup.NeedsRendering())
						{
							needsRendering = true;
						}

						if (this.activeScreen.NeedsRendering())
						{
							needsRendering = true;
						}

						if (this.messageVisibleUntil > DateTime.Now && this.messageStatic.NeedsRendering())
						{
							needsRendering = true;
						}
						if (this.messageVisibleUntil != DateTime.MinValue && this.messageVisibleUntil < DateTime.Now)
						{
							needsRendering = true;
							if (this.messageVisibleUntil < DateTime.Now)
							{
								this.messageVisibleUntil = DateTime.MinValue;
							}
						}

						if (this.screenSaverShowing == false && this.dateTimeStatic.NeedsRendering())
						{
							needsRendering = true;
						}

						if (this.NeedsRendering())
						{
							needsRendering = true;
						}
					}

					string update = "";
					if (args.ContainsKey("format") && args["format"] == "json")
					{
						if (needsRendering)
						{
							update = "{\r\n";
							update += "\"needsRendering\": true\r\n";
							update += "\r\n}\r\n";
						}
						else
						{
							update = "{\r\n";
							update += "\"needsRendering\": false\r\n";
							update += "\r\n}\r\n";
						}
					}
					else
					{
						if (needsRendering)
						{
							update += "<activity>\r\n";
							update += "  <needsRendering>true</needsRendering>\r\n";
							update += "</activity>\r\n";
						}
						else
						{
							update += "<activity>\r\n";
							update += "  <needsRendering>false</needsRendering>\r\n";
							update += "</activity>\r\n";
						}
					}

					return update;
				}

				if (format == "xml")
				{
					string xml = "";
					xml += "<activity>\r\n";
					xml += "  <screen>" + this.GetActiveScreen() + "</screen>\r\n";
					// These single words are player commands sent as an action; anything else,
					// including an empty result, is sent as an escaped URL.
					if (result == "exit" || result == "stop" || result == "pause" || result == "play" || result == "audio" || result == "subtitle" || result == "mute" || result == "unmute")
					{
						xml += "  <action>" + result + "</action>\r\n";
					}
					else
					{
						xml += "  <url>" + System.Security.SecurityElement.Escape(result) + "</url>\r\n";
					}
					if (extras != null)
					{
						// Extras become elements named by their keys, with only the values
						// escaped.
						foreach (string key in extras.Keys)
						{
							xml += "  <" + key + ">" + System.Security.SecurityElement.Escape(extras[key]) + "</" + key + ">\r\n";
						}
					}

					// Any /stream result also carries supports_server_skip, alongside whatever the
					// extras already hold.
					if (result.StartsWith("/stream"))
					{
						xml += "  <supports_server_skip>true</supports_server_skip>\r\n";
					}

					xml += "</activity>\r\n";
					if (result != "" || extras != null)
					{
						Logger.Debug("ClientGetActivity() returning: \r\n" + xml);
					}

					this.SetClientActivity("", null);

					return xml;
				}

				if (format == "json")
				{
					string json = "";
					string toe = "";
					// toe holds the comma that separates the main field from the extras that
					// follow; it is empty when there are no extras.
					if (extras != null && extras.Count > 0)
					{
						toe = ",";
					}

					json += "{\r\n";
					json += "  \"level\": " + this.GetLevel().ToString() + ",\r\n";

					// Results with line breaks, or ending in "mp3", become a music playlist of one
					// url object per non-empty line; these omit the screen field.
					if (result.Contains("\r\n") || result.EndsWith("mp3"))
					{
						json += "  \"playlistType\": \"music\",\r\n";
						json += "  \"playlist\": [";
						string[] lines = result.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
						int i = 0;
						foreach (string line in lines)
						{
							if (i > 0)
							{
								json += ", ";
							}
							json += "{\"url\":\"" + this.EscapeForJSON(line) + "\"}\r\n";
							i += 1;
						}
						json += "]" + toe + "\r\n";
					}
					else if (result == "exit" || result == "stop" || result == "pause" || result == "play" || result == "audio" || result == "subtitle" || result == "mute" || result == "unmute")
					{
						json += "  \"action\": \"" + this.EscapeForJSON(result) + "\"" + toe + "\r\n";
					}
					else
					{
						json += "  \"url\": \"" + this.EscapeForJSON(result) + "\",\r\n";
						json += "  \"screen\": \"" + this.EscapeForJSON(this.GetActiveScreen()) + "\"" + toe + "\r\n";
					}
					if (extras != null)
					{
						int i = 0;
						// Each extra but the last is followed by a comma: with three extras, the
						// first two get one.
						foreach (string key in extras.Keys)
						{
							i += 1;
							toe = "";
							if (i < extras.Count)
							{
								toe = ",";
							}
							json += "  \"" + key + "\": \"" + this.EscapeForJSON(extras[key]) + "\"" + toe + "\r\n";
						}
					}

					json += "\r\n}\r\n";
					if (result != "" || extras != null)
					{
						Logger.Debug("ClientGetActivity() returning: \r\n" + json);
					}

					this.SetClientActivity("", null);

					return json;
				}
			}
			catch (Exception)
			{
			}

			return result;
		}

		public bool ClientClick(System.Drawing.Point point)
		{
			try
			{
				Logger.Debug("ClientClick(" + point.ToString() + ")");
				// Web client clicks follow the player, popup, screen order; errors are logged and
				// true is always returned.
				this.lastWebClientActivityTimestamp = DateTime.Now;

				this.SetClientActivity("", null);

				int X = point.X;
				int Y = point.Y;

				PointF location = new Point(X, Y);


				if (this.webclientFakePlayback && this.player != null)
				{
					this.player.OnClick(location);
					// The player field is read again because it can be cleared while the click is
					// handled.
					if (this.player != null)
					{
						this.player.RefeshOSD();
					}
				}
				else
				{
					if (this.activePopup != null)
					{
						this.activePopup.OnClick(location);
					}
					else
					{
						this.activeScreen.OnClick(location);
					}
				}
			}
			catch (Exception e)
			{
				Logger.Error(e.ToString());
			}
			return true;
		}

		public bool ClientDblClick(System.Drawing.Point point)
		{
			// Unlike ClientClick there is no try block, so exceptions reach the caller.
			Logger.Debug("ClientDblClick(" + point.ToString() + ")");
			this.lastWebClientActivityTimestamp = DateTime.Now;

			this.SetClientActivity("", null);

			int X = point.X;
			int Y = point.Y;

			PointF location = new Point(X, Y);

			if (this.webclientFakePlayback && this.player != null)
			{
				this.player.OnDblClick(location);
				if (this.player != null)
				{
					this.player.RefeshOSD();
				}
			}
			else
			{
				if (this.activePopup != null)
				{
					this.activePopup.OnDblClick(location);
				}
				else
				{
					this.activeScreen.OnDblClick(location);
				}
			}

			return true;
		}

		public bool ClientTouchMove(System.Drawing.Point point)
		{
			this.SetClientActivity("", null);

			int X = point.X;
			int Y = point.Y;

			PointF location = new Point(X, Y);

			// A popup gets touch moves only if it implements IScreenExtra; the active screen gets
			// them in either case. A player also receives the move and refreshes its OSD.
			if (this.activePopup != null)
			{
				if (this.activePopup is IScreenExtra)
				{
					this.activePopup.OnMouseMove(location);
				}
			}
			else
			{
				if (this.activeScreen != null)
				{
					if (this.activeScreen is IScreenExtra)
					{
						this.activeScreen.OnMouseMove(location);
					}
					else
					{
						this.activeScreen.OnMouseMove(location);
					}
				}
			}

			if (this.webclientFakePlayback && this.player != null)
			{
				this.player.OnMouseMove(location);
				this.player.RefeshOSD();
			}

			return true;
		}

		public bool ClientMediaEvent(string mediaEvent)
		{
			if (mediaEvent.StartsWith("media"))
			{
				if (this.player != null)
				{
					// "media=stop" stops and drops the player and shows any text after the first
					// colon as a message.
					if (mediaEvent.StartsWith("media=stop"))
					{
						this.player.Stop();
						this.player = null;

						if (mediaEvent.Contains(":"))
						{
							this.ShowMessage(mediaEvent.Substring(mediaEvent.IndexOf(':') + 1));
						}
						this.ForceRender();
					}
					else
					{
						if (PluginHelperFactory.GetPluginHelper().GetPlaybackProxy() != null)
						{
							try
							{
								// Other media events carry a position from the seventh character
								// on: "media=12.5" sets 12.5, parsed with invariant culture so the
								// decimal point is '.'. Parse or cast failures are ignored.
								double seektime = Double.Parse(mediaEvent.Substring(6), CultureInfo.InvariantCulture);
								((NullPlaybackProxy)PluginHelperFactory.GetPluginHelper().GetPlaybackProxy()).SetCurrentPosition(seektime);
							}
							catch (Exception)
							{

							}
						}
					}
				}
				else
				{
					// Without a player a stop event still shows its message; every event starting
					// with "media" returns true and anything else false.
					if (mediaEvent.StartsWith("media=stop") && mediaEvent.Contains(":"))
					{
						this.ShowMessage(mediaEvent.Substring(mediaEvent.IndexOf(':') + 1));
					}

					if (mediaEvent.StartsWith("media=stop"))
					{
						Logger.Debug("media stop");
					}
				}

				return true;
			}

			return false;
		}

		public bool PlaybackActive()
		{
			// True only for a video or live TV player; music playback through MusicPlaybackManager
			// is not counted.
			if (this.player != null)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// One queued message for the web page: the activity URL or action word plus optional
		/// extras that GetActivity turns into fields.
		/// </summary>
		private class ActivityItem
		{
			public string activity
			{
				get;
				set;
			}

			public Dictionary<string, string> activityExtras
			{
				get;
				set;
			}
		}
	}
}
