/*
 * Shows the main menu as a horizontal carousel of skinned buttons, each bound to a screen plugin
 * or a built-in action. Activate runs the one-time Initialise on first use, which reads the
 * enabled menu items from settings, so it must run before GetRenderList. Key presses and
 * mouse-wheel turns set a target index and start a timed slide. GetRenderList lays out the buttons
 * for each frame, ends the slide once its time is up, then commits the target index and replays
 * any key that was queued during the slide. An event-bus listener re-reads the animation settings
 * when settings are reloaded.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Diagnostics;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using NorveRix;
using NorveRix.Controls;
using NorveRix.Utility;

namespace LandaRia.Menu
{
	public class AeonLike : IScreenPlugin, IEventNotification
	{
		/// <summary>
		/// LEFT moves to the previous item, so the buttons slide towards larger X; RIGHT moves to
		/// the next item, so they slide towards smaller X.
		/// </summary>
		private enum AnimationDirection
		{
			LEFT, NONE, RIGHT
		}

		/// <summary>
		/// Length of one slide. With 22 units between button slots, a slide at 100 ms has moved 22f
		/// / 200 * 100 = 11 units, which is half a slot.
		/// </summary>
		private int animationDurationMS = 200;
		private bool initialised;

		private UiElement buttonBackgroundUiElement;
		private UiElement buttonBackground2UiElement;
		private UiElement cutawayBackUiElement;

		private SkinHelper skinHelper;
		/// <summary>
		/// Index into menuItemsOrdered of the item drawn in the middle slot; Return always acts on
		/// this index.
		/// </summary>
		private int selectedMenuItem;
		/// <summary>
		/// Target index set by key handling. It is copied into selectedMenuItem only by
		/// GetRenderList when no slide is running, so with animation off, several presses before
		/// one render advance only one item.
		/// </summary>
		private int nextSelectedMenuItem;
		private AnimationDirection animationDirection = AnimationDirection.NONE;
		private DateTime animationStartTime = DateTime.Now;
		private List<string> menuItemsOrdered;
		private Dictionary<string, IScreenPlugin> menuItemPlugins;
		private Dictionary<string, UiControl> menuItemControls;

		/// <summary>
		/// Names laid out by the last still layout; OnClick only hit-tests these. With fewer than
		/// five items the wrap-around repeats names here.
		/// </summary>
		private List<string> visibleMenuItems = new List<string>();

		private bool animationEnabled;
		private bool animating;
		/// <summary>
		/// One-shot redraw request: set by each handled key and cleared by the first NeedsRendering
		/// call that reads it.
		/// </summary>
		private bool forceRenderer = false;
		/// <summary>
		/// Holds a single key pressed during a slide; a later press overwrites an earlier one.
		/// </summary>
		private KeyEventArgs queuedKey;
		
		public AeonLike() 
		{
			menuItemsOrdered = new List<string>();
			menuItemPlugins = new Dictionary<string, IScreenPlugin>();
			menuItemControls = new Dictionary<string, UiControl>();

			// Registers with the event bus for this session so that Notify receives
			// RELOAD_SETTINGS.
			EventBus.GetInstance().AddListener(SessionHelper.GetSID(), this);
		}

		public string GetName()
		{
			return "Aeon";
		}

		public string GetDescription()
		{
			return "Main Menu";
		}

		private void Initialise()
		{
						SettingsHelper.GetInstance();
			
			string definition = @"Menu\Horizontal.xml";
			
			skinHelper = new SkinHelper(definition);

			// Only direct children of MenuLayout are read, in document order, and that order
			// becomes the carousel order.
			XmlNodeList nodes = SettingsHelper.GetInstance().GetSettingsNode("/Settings/MenuLayout").ChildNodes;
			List<string> menuItems = new List<string>();
			foreach(XmlNode node in nodes)
			{
				// The enabled attribute must be exactly "true", compared case-sensitively; a node
				// without the attribute is skipped.
				if ((node.Name == "MenuItem") 
                    && (node.Attributes.GetNamedItem("enabled") != null)
                    && (node.Attributes["enabled"].InnerText == "true"))
				{
                    string pluginName = node.InnerText;
					if (pluginName == "DVD")
					{
						// for now disable playing of DVDs pending ability to rip
						continue;
					}

					menuItems.Add(pluginName);
				}                
			}

			// if using modern recordings view, add custom menu options
			if (SettingsHelper.GetInstance().GetSetting("/Settings/General/RecordingsView", "classic") == "modern")
			{
				// custom menu item
				menuItems.Insert(1, "What's New");

				// overall scheduler menu item
				menuItems.Insert(3, "Scheduler");
			}

			// A repeated name gets a second place in the order but shares one button and one
			// plugin entry, because the dictionaries overwrite by key.
			foreach(string pluginName in menuItems)
			{
				IScreenPlugin plugin = PluginRegistry.GetInstance().GetScreenPlugin(pluginName);
				Logger.Debug("Loaded menu item: " + pluginName);
				
				this.menuItemsOrdered.Add(pluginName);
				this.menuItemPlugins[pluginName] = plugin;
				
				Hashtable tempLookup = new Hashtable();
				this.menuItemControls[pluginName] = new UiButton("MenuButton", "MenuButton", pluginName, tempLookup, this.skinHelper);
				menuItemPlugins[pluginName] = plugin;
			}

			// CutAway and ButtonBackground2 are optional skin elements and stay null when the skin
			// does not define them; ButtonBackground is always created.
			if (skinHelper.ElementIsDefined("CutAway"))
			{
				this.cutawayBackUiElement = new UiElement("CutAway", skinHelper.GetRelativeElementRectangle("CutAway"), skinHelper.RenderElement(null, "CutAway", new Hashtable()));
				this.cutawayBackUiElement.alpha = skinHelper.GetElementAlpha("CutAway");
			}

			this.buttonBackgroundUiElement = new UiElement("ButtonBackground", skinHelper.GetRelativeElementRectangle("ButtonBackground"), skinHelper.RenderElement(null, "ButtonBackground", new Hashtable()));
			this.buttonBackgroundUiElement.alpha = skinHelper.GetElementAlpha("ButtonBackground");

			if (skinHelper.ElementIsDefined("ButtonBackground2"))
			{
				buttonBackground2UiElement = new UiElement("ButtonBackground2", skinHelper.GetRelativeElementRectangle("ButtonBackground2"), skinHelper.RenderElement(null, "ButtonBackground2", new Hashtable()));
				buttonBackground2UiElement.alpha = skinHelper.GetElementAlpha("ButtonBackground2");
			}
			
			this.initialised = true;
		}
		
		public void Activate()
		{
			if (!initialised)
			{
				Initialise();
			}
			// Read again on every activation. Animation is forced off for web clients and when
			// Direct3DAvailable is false.
			this.animationEnabled = SettingsHelper.GetInstance().GetSetting("/Settings/General/EnableAnimation", true);
			if (PluginHelperFactory.GetPluginHelper().GetClientIdentifier().Contains("WebClient")
				|| !SettingsHelper.GetInstance().GetSetting("/Direct3DAvailable", true))
			{
				this.animationEnabled = false;
			}
		}
		
		public void Deactivate()
		{
			
		}
		
		public bool NeedsRendering()
		{
			// Requests a frame on every call while a slide runs; otherwise it requests one only
			// after a handled key.
			if (this.animationEnabled && animating)
			{
				return true;
			}

			if (forceRenderer)
			{
				forceRenderer = false;
				return true;
			}

			return false;
		}
		
		public List<UiElement> GetRenderList()
		{
			List<UiElement> renderList = new List<UiElement>();
			
			// Draw order: the backgrounds first, then the buttons and the cutaway.
			if (this.buttonBackground2UiElement != null)
			{
				renderList.Add(this.buttonBackground2UiElement);
			}

			renderList.Add(this.buttonBackgroundUiElement);

			if (animationEnabled && animating)
			{
				TimeSpan deltaTime = new TimeSpan(DateTime.Now.Ticks - animationStartTime.Ticks);
				// Once the slide time has passed, animating is cleared here and the still branch
				// below runs in this same call, so the final frame already shows the settled
				// layout.
				if (deltaTime.TotalMilliseconds > animationDurationMS)
				{
					animating = false;
				}
				else
				{
					// Steps back three items, wrapping at zero, to find the leftmost of seven
					// slots; the extra slot on each side covers buttons entering the view during
					// the slide.
					int lastVisibleIndex = selectedMenuItem;
					for(int buttonNum = 0; buttonNum < 3; buttonNum++)
					{
						lastVisibleIndex--;
						if (lastVisibleIndex < 0)
						{
							lastVisibleIndex = menuItemsOrdered.Count - 1;
						}
					}
					int firstVisibleIndex = lastVisibleIndex;

					for (int buttonNum = 0; buttonNum < 7; buttonNum++)
					{
						string itemKey = menuItemsOrdered[firstVisibleIndex];
						
						UiControl button = menuItemControls[itemKey];
						// Base X values are -27, -5, 17, 39, 61, 83 and 105, which is the still
						// layout widened by one slot on each side; the direction then shifts every
						// button by up to one 22-unit slot.
						button.Location = new RectangleF(buttonNum * 22 - 27, this.buttonBackgroundUiElement.rect.Y, button.Location.Width, button.Location.Height);
						if (this.animationDirection == AnimationDirection.RIGHT)
						{
							button.Location = new RectangleF(
								(float)(button.Location.X - 22f / this.animationDurationMS * deltaTime.TotalMilliseconds), 
								button.Location.Y, button.Location.Width, button.Location.Height);
						}
						else if (this.animationDirection == AnimationDirection.LEFT)
						{
							button.Location = new RectangleF(
								(float)(button.Location.X + 22f / this.animationDurationMS * deltaTime.TotalMilliseconds), 
								button.Location.Y, button.Location.Width, button.Location.Height);
						}

						float itemCentre = button.Location.X + button.Location.Width / 2;
						// Fades each button by its distance from X = 50: a centre at 50 gives 255
						// and a centre at 10 gives 55. Any result above 1000 after the uint
						// conversion is treated as off-scale and set to 0.
						button.Alpha = (uint) (255 - (Math.Abs(itemCentre - 50) *5)); 
						if (button.Alpha > 1000)
						{
							button.Alpha = 0;
						}

						renderList.AddRange(button.GetRenderList());

						firstVisibleIndex++;
						if (firstVisibleIndex >= menuItemsOrdered.Count)
						{
							firstVisibleIndex = 0;
						}
					}
				}
			}

			// During a slide the cutaway is added after the sliding buttons; in the still state
			// the buttons below are added after it.
			if (this.cutawayBackUiElement != null)
			{
				renderList.Add(this.cutawayBackUiElement);
			}

			if (!this.animating || !this.animationEnabled)
			{
				// Commits the pending selection before laying out. A queued key then starts the
				// next slide from the new index, while this frame still draws the settled layout.
				selectedMenuItem = nextSelectedMenuItem;

				if (queuedKey != null)
				{
					this.OnKeyDown(queuedKey);
					queuedKey = null;
				}
				
				// Steps back two items to centre the selection in five slots at X = -5, 17, 39, 61
				// and 83. With three items and index 0 selected, the order is 1, 2, 0, 1, 2. An
				// empty menu makes the indexer throw.
				int lastVisibleIndex = selectedMenuItem;
				for(int buttonNum = 0; buttonNum < 2; buttonNum++)
				{
					lastVisibleIndex--;
					if (lastVisibleIndex < 0)
					{
						lastVisibleIndex = menuItemsOrdered.Count - 1;
					}
				}
				
				this.visibleMenuItems = new List<string>();
				
				int firstVisibleIndex = lastVisibleIndex;
				for (int buttonNum = 0; buttonNum < 5; buttonNum++)
				{
					string itemKey = menuItemsOrdered[firstVisibleIndex];
					this.visibleMenuItems.Add(itemKey);
					
					UiControl button = menuItemControls[itemKey];
					button.Location = new RectangleF(buttonNum * 22 - 5, this.buttonBackgroundUiElement.rect.Y, button.Location.Width, button.Location.Height);
					
					float itemCentre = button.Location.X + button.Location.Width / 2;
					button.Alpha = (uint) (255 - (Math.Abs(itemCentre - 50) *5)); 
					if (button.Alpha > 1000)
					{
						button.Alpha = 0;
					}

					renderList.AddRange(button.GetRenderList());

					firstVisibleIndex++;
					if (firstVisibleIndex >= menuItemsOrdered.Count)
					{
						firstVisibleIndex = 0;
					}
				}
			}

			return renderList;
		}

		public bool OnClick(PointF location)
		{
			bool handled = false;
			// Tests the visible buttons in menu order, and the first button that reports a hit
			// wins. During a slide this uses the names from the last still layout.
			foreach(string itemName in this.menuItemsOrdered)
			{
				if (!this.visibleMenuItems.Contains(itemName))
				{
					continue;
				}

				UiControl button = this.menuItemControls[itemName];
				if (button.OnClick(location ))
				{
					// Exit, Live TV and DVD run built-in actions; every other name opens the
					// screen plugin registered for it.
					if (itemName == "Exit")
					{
						EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "EXIT");
					}
                    else if (itemName == "Live TV")
                    {
                        PluginHelperFactory.GetPluginHelper().PlayLiveTV();
                    }
					else if (itemName == "DVD")
					{
						PluginHelperFactory.GetPluginHelper().PlayDVD();
					}
					else
					{
						IScreenPlugin plugin = menuItemPlugins[itemName];
						PluginHelperFactory.GetPluginHelper().ActivateScreen(plugin);
					}
					handled = true;
					break;
				}
			}

			return handled;
		}

		public bool OnDblClick(PointF location)
		{
			// no action defined yet
			return false;
		}

		public bool OnKeyDown(KeyEventArgs e)
		{
			bool handled = true;
			// Key presses with Control held are left unhandled.
			if (e.Control)
			{
				// not used for single key plugins
				handled = false;
			}
			else
			{
				switch (e.KeyCode)
				{
					case Keys.Return:
						string itemName = menuItemsOrdered[selectedMenuItem];
						if (itemName == "Exit")
						{
							EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "EXIT");
						}
                        else if (itemName == "Live TV")
                        {
                            PluginHelperFactory.GetPluginHelper().PlayLiveTV();
                        }
						else if (itemName == "DVD")
						{
							PluginHelperFactory.GetPluginHelper().PlayDVD();
						}
						else
						{
							IScreenPlugin plugin = this.menuItemPlugins[itemName];
							if (plugin != null)
							{
								PluginHelperFactory.GetPluginHelper().ActivateScreen(plugin);
							}
						}
						break;
					
					case Keys.Right:
					case Keys.Down:
					{
						// Only starts a slide when none is running. With animation off it sets
						// only the target, which the next render commits, and forceRenderer makes
						// sure that render happens.
						if (!animating)
						{
							this.nextSelectedMenuItem = selectedMenuItem;
							this.nextSelectedMenuItem++;
							if (this.nextSelectedMenuItem >= menuItemsOrdered.Count)
							{
								this.nextSelectedMenuItem = 0;
							}
						
							if (!this.animationEnabled)
							{
								break;
							}

							this.animationDirection = AnimationDirection.RIGHT;
						
							this.animationStartTime = DateTime.Now;
							this.animating = true;
						}
						else
						{
							// queue for once animation is completed
							queuedKey = e;
						}
						break;
					}
					case Keys.Left:
					case Keys.Up:
					{
						if (!animating)
						{
							this.nextSelectedMenuItem = selectedMenuItem;
							this.nextSelectedMenuItem--;
							if (this.nextSelectedMenuItem < 0)
							{
								this.nextSelectedMenuItem = menuItemsOrdered.Count - 1;
							}

							if (!this.animationEnabled)
							{
								break;
							}

							this.animationDirection = AnimationDirection.LEFT;
						
							this.animationStartTime = DateTime.Now;
							this.animating = true;
						}
						else
						{
							// queue for once animation is completed
							queuedKey = e;
						}

						break;
					}
					default:
						handled = false;
						break;
				}
			}

			// Every handled key, including one that was only queued, asks for one redraw.
			if (handled)
			{
				forceRenderer = true;
			}

			return handled;
		}

		public void OnMouseWheel(MouseEventArgs e)
		{
			// A positive delta moves to the previous item and a negative delta to the next; a zero
			// delta does nothing.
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
			// Always reports mouse moves as handled.
			return true;
		}

		public void SetPluginCallback(IPluginCallback callback)
		{
		}

		public void Dispose()
		{
			
		}

		public void Notify(string eventName, object eventArg)
		{
			// Applies the same animation rules as Activate; the menu items themselves are not
			// reloaded.
			if (eventName == "RELOAD_SETTINGS")
			{
				animationEnabled = SettingsHelper.GetInstance().GetSetting("/Settings/General/EnableAnimation", true);
				if (PluginHelperFactory.GetPluginHelper().GetClientIdentifier().Contains("WebClient"))
				{
					animationEnabled = false;
				}
				if (!SettingsHelper.GetInstance().GetSetting("/Direct3DAvailable", true))
				{
					// no D3D9.dll files found on machine. Disable animation
					animationEnabled = false;
				}
			}
		}
	}
}
