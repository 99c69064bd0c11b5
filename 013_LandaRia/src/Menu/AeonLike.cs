/*
 * Draws the main menu as a horizontal strip of buttons centred on the selected item, built from
 * the enabled MenuItem entries in the settings, and dispatches clicks, Return, arrow keys and the
 * mouse wheel. Arrow keys only set nextSelectedMenuItem and, with animation on, start a 200 ms
 * slide. GetRenderList both draws the strip and, once no slide is running, commits the new
 * selection and replays one key queued during the slide, so a selection change takes effect on the
 * next GetRenderList call, not inside OnKeyDown. OnClick, through IsDrawn, uses the same window
 * around selectedMenuItem that the drawing loops use.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;
using System.Drawing;
using System.Xml;

using NorveRix;
using NorveRix.Controls; 

using LandaRia.Utility;

namespace LandaRia.Menu
{
  public class AeonLike : IScreenPlugin, IEventNotification
  {
    enum AnimationDirection
	  {
	    LEFT,
	    NONE,
	    RIGHT
	  };

	private bool initialised;
	private UiElement buttonBackgroundUiElement;
	private SkinHelper skinHelper;
  
    /// <summary>
    /// Index into menuItemsOrdered of the item drawn in the centre slot; Return acts on this one.
    /// </summary>
    private int selectedMenuItem;
    /// <summary>
    /// Target index set by arrow keys; GetRenderList copies it into selectedMenuItem only when no
    /// slide is running, so the strip slides away from the old centre before the switch.
    /// </summary>
    private int nextSelectedMenuItem;
    List<string> menuItemsOrdered;
    Dictionary<string,IScreenPlugin> menuItemPlugins;
    Dictionary<string,UiControl> menuItemControls;

	/// <summary>
	/// Read on every Activate and on RELOAD_SETTINGS; while false, arrow keys never set animating.
	/// </summary>
	bool animationEnabled;
	AnimationDirection animationDirection = AnimationDirection.NONE;
	DateTime animationStartTime = DateTime.Now;
	int animationDurationMS = 200;
	bool animating;
    /// <summary>
    /// Only the latest arrow key pressed during a slide is kept, because each new one overwrites
    /// it.
    /// </summary>
    KeyEventArgs queuedKey;

    public AeonLike()
	  {
	    menuItemsOrdered = new List<string>();
	    menuItemPlugins = new Dictionary<string,IScreenPlugin>();
	    menuItemControls = new Dictionary<string,UiControl>();
      EventBus.GetInstance().AddListener(this);
	  }

    public string GetName()
	  {
	    return "Aeon";
	  }

    public string GetDescription()
	  {
	    return "Main Menu";
	  }

    void Initialise()
    {
      skinHelper = new SkinHelper("Menu\\Menu.xml");

      XmlNode nodeMenuLayout = SettingsHelper.GetInstance().GetSettingsNode("/Settings/MenuLayout");
      foreach (XmlNode nodeMenuItem in nodeMenuLayout.ChildNodes)
      {
        // Only MenuItem children with enabled="true" are used; their inner text is the key for
        // both maps, and document order sets the strip order.
        if (nodeMenuItem.Name == "MenuItem" && nodeMenuItem.Attributes.GetNamedItem("enabled")!=null && nodeMenuItem.Attributes["enabled"].InnerText == "true")
        {
          string menuItem = nodeMenuItem.InnerText;
          IScreenPlugin  plugin = PluginRegistry.GetInstance().GetScreenPlugin(nodeMenuItem.InnerText);

          Logger.Debug("Loaded menu item: " + nodeMenuItem.InnerText);

          menuItemsOrdered.Add(menuItem);
          menuItemPlugins[menuItem] = plugin;

          Hashtable ui = new Hashtable();
          menuItemControls[menuItem] = new UiButton("MenuButton", "MenuButton", menuItem, ui, skinHelper);
          menuItemPlugins[menuItem] = plugin;
        }
      }

      // Built once here; GetRenderList uses its rect.Y as the row for every button.
      buttonBackgroundUiElement = new UiElement("ButtonBackground", skinHelper.GetRelativeElementRectangle("ButtonBackground"), skinHelper.RenderElement(null, "ButtonBackground", new Hashtable()));
      buttonBackgroundUiElement.alpha = skinHelper.GetElementAlpha("ButtonBackground");

      initialised = true;
    }

    public void Activate()
    {
      // Initialise runs only on the first Activate; later activations keep the items already
      // loaded.
      if (!initialised)
        Initialise();

	  animationEnabled = SettingsHelper.GetInstance().GetSetting("/Settings/General/EnableAnimation", true);
    }
    
	public void Deactivate()
    {
    }

    public bool NeedsRendering()
    {
	  if (animationEnabled && animating)
        return true;
	  
      return false;
    }

    public List<UiElement> GetRenderList()
    {
      List<UiElement> renderList = new List<UiElement>();
      renderList.Add(buttonBackgroundUiElement);
      
	  if (animationEnabled && animating)
	    {
	      // Elapsed time drives the slide: at 100 ms of 200, each button has moved 22/200*100 = 11
	      // units.
	      TimeSpan ts = new TimeSpan(DateTime.Now.Ticks - animationStartTime.Ticks);
          // Past the duration the slide ends without drawing any buttons here; the update block
          // below then runs in this same call and draws the settled strip.
          if (ts.TotalMilliseconds > animationDurationMS)
	      {
		     animating=false; 
	      }
	      else
	      {
		    // The sliding strip draws seven items, three each side of the selection, so an item
		    // can slide in from either edge; with ten items and selection 1 the walk back goes 0,
		    // 9, 8 and the strip starts at 8.
		    int topMenuItem = selectedMenuItem;
			for (int i=0;i<3;i++)
			{
				topMenuItem--;
				if (topMenuItem<0)
				  topMenuItem = menuItemsOrdered.Count-1;

			}                
			int runningIndex = topMenuItem;
	        for (int index=0;index<7;index++)
	        {
	          string menuItem = menuItemsOrdered[runningIndex];
	          UiControl control = menuItemControls[menuItem];
	          // Slots are 22 units apart starting at -27, so slot 3, the selected item, starts at
	          // 39, the same X as the centre slot of the settled five-item strip.
	          control.Location = new RectangleF(index*22 - 27, buttonBackgroundUiElement.rect.Y, control.Location.Width, control.Location.Height);
			  // RIGHT, the move to the next item, shifts everything left by up to one slot so the
			  // following item arrives at 39; LEFT shifts everything right.
			  if (animationDirection == AnimationDirection.RIGHT)
	              control.Location = new RectangleF((float)(control.Location.X - ((float)22/animationDurationMS)*ts.TotalMilliseconds), control.Location.Y, control.Location.Width, control.Location.Height);
	          else if (animationDirection == AnimationDirection.LEFT)
	              control.Location = new RectangleF((float)(control.Location.X + ((float)22/animationDurationMS)*ts.TotalMilliseconds), control.Location.Y, control.Location.Width, control.Location.Height);
	          
              // Calculate transparency
	          float location = control.Location.X + (control.Location.Width/2);
	          // Alpha drops by 5 for each unit between the button centre and 50: a centre at 50
	          // gives 255, and a centre at 90 gives 255 - 200 = 55.
	          float percentage = location-50;
	          control.Alpha = (uint)(255 - Math.Abs(percentage*5));
	          // The formula goes below zero once the centre is more than 51 units from 50; any
	          // value above 1000 is forced to 0.
	          if (control.Alpha>1000)
	            control.Alpha = 0;
	            
	          renderList.AddRange(control.GetRenderList());
	          
              runningIndex++;
	          if (runningIndex >= menuItemsOrdered.Count)
	            runningIndex = 0;
	        }
          
	      }
	    }
      
      // Update Logic
      if (!animating || !animationEnabled)
      {
		// Commits the selection chosen by the last arrow key; with animation off, this is the only
		// place a key press takes effect.
		selectedMenuItem = nextSelectedMenuItem;
        
		// Check for queued keys
		if (queuedKey!=null)
		{
		  // Replaying the queued key may start a new slide, which is drawn from the next call
		  // onward; this call still draws the settled strip.
		  OnKeyDown(queuedKey);
		  queuedKey = null;
		} 
	      
		// The settled strip has five items, starting two before the selection, at X = -5, 17, 39,
		// 61, 83, which puts the selection in the middle slot.
		int topMenuItem = selectedMenuItem;
		for (int i=0;i<2;i++)
		{
			topMenuItem--;
			if (topMenuItem<0)
			  topMenuItem = menuItemsOrdered.Count-1;
		}                
		int runningIndex = topMenuItem;
        for (int index=0;index<5;index++)
        {
          string menuItem = menuItemsOrdered[runningIndex];
          UiControl control = menuItemControls[menuItem];
          control.Location = new RectangleF(index*22 -5, buttonBackgroundUiElement.rect.Y, control.Location.Width, control.Location.Height);
          
          // Calculate transparency
          float location = control.Location.X + (control.Location.Width/2);
          float percentage = location-50;
          control.Alpha = (uint)(255 - Math.Abs(percentage*5));
          if (control.Alpha>1000)
            control.Alpha = 0;
            
          renderList.AddRange(control.GetRenderList());
          runningIndex++;
          if (runningIndex >= menuItemsOrdered.Count)
            runningIndex = 0;
        }
      }
      return renderList;
    }

    public bool OnClick(PointF location)
    {
      bool consumed = false;
      
      // Hit test runs across the items currently drawn, stopping at the first match.
      foreach (string menuItem in menuItemsOrdered)
      {
        // Buttons outside the drawn window keep their last Location, so they are skipped here to
        // stop an off-screen button from taking the click.
        if (!IsDrawn(menuItemsOrdered.IndexOf(menuItem)))
          continue;
        UiControl control = menuItemControls[menuItem];
        if (control.OnClick(location))
        {
          // Exit, Live TV and DVD are matched by name and handled before any plugin lookup.
          if (menuItem == "Exit")
          {
            EventBus.GetInstance().Notify("EXIT");
          }
          else if (menuItem == "Live TV")
          {
            PluginHelperFactory.GetPluginHelper().PlayLiveTV();
          }
          else if (menuItem == "DVD")
          {
            PluginHelperFactory.GetPluginHelper().PlayDVD();
          }
          else
          {
            IScreenPlugin  plugin = menuItemPlugins[menuItem];
            PluginHelperFactory.GetPluginHelper().ActivateScreen(plugin);
          }

          consumed = true;
          break;
        }
      }
      return consumed;
    }

    private bool IsDrawn(int itemIndex)
    {
      int count = menuItemsOrdered.Count;
      // Same reach as the drawing loops: three each side during a slide, two otherwise.
      int reach = (animationEnabled && animating) ? 3 : 2;
      // Circular distance from the selection, kept non-negative: with count 10 and selection 1,
      // item 9 gives 8, which is at least count - 2, so it is drawn; item 4 gives 3 and is not
      // drawn.
      int offset = ((itemIndex - selectedMenuItem) % count + count) % count;
      return offset <= reach || offset >= count - reach;
    }

    public bool OnDblClick(PointF location)
    {
      return false;
    }

    public bool OnKeyDown(KeyEventArgs e)
    {
      bool consumed=true;
      // Any key held with Control is left unconsumed for other handlers.
      if (e.Control)
	    {
	      consumed=false;
        }
      else
        {
	      switch (e.KeyCode)
		{
		  case Keys.Return :
		    // Uses the committed selection, so a Return pressed before GetRenderList commits an
		    // arrow key acts on the old item.
		    string currentMenuItem = menuItemsOrdered[selectedMenuItem];
			if (currentMenuItem == "Exit")
			{
				// Exit
              EventBus.GetInstance().Notify("EXIT");
				break;
			}
			if (currentMenuItem == "Live TV")
			{
				PluginHelperFactory.GetPluginHelper().PlayLiveTV();
				break;
			}
			if (currentMenuItem == "DVD")
			{
				PluginHelperFactory.GetPluginHelper().PlayDVD();
				break;
			}
			IScreenPlugin plugin = menuItemPlugins[currentMenuItem];
			if (plugin!=null)
			  PluginHelperFactory.GetPluginHelper().ActivateScreen(plugin);
		    break;

		  case Keys.Right :
		  case Keys.Down :
		    // Moves one item forward, wrapping to 0 after the last; during a slide the key is
		    // stored instead and replayed when the slide ends.
		    if (!animating)
		      {
		        nextSelectedMenuItem = selectedMenuItem;
		        nextSelectedMenuItem++;
	            if (nextSelectedMenuItem >= menuItemsOrdered.Count)
	              nextSelectedMenuItem = 0;
	          
	            
				if (animationEnabled)
				{
		          animationDirection = AnimationDirection.RIGHT;
			      animationStartTime = DateTime.Now;
			      animating = true;
				}
			  }
			else
			  {
			   // Queue the key for when the animation is finished
			   queuedKey = e;
			  }
		    break;
		  
		  case Keys.Left :
		  case Keys.Up :
		    if (!animating)
		      {
		        // Moves one item back, wrapping to the last item below 0; during a slide the key
		        // is queued the same way.
		        nextSelectedMenuItem = selectedMenuItem;
		        nextSelectedMenuItem--;
	            if (nextSelectedMenuItem < 0)
	              nextSelectedMenuItem = menuItemsOrdered.Count-1;

				if (animationEnabled)
				{
		          animationDirection = AnimationDirection.LEFT;
			      animationStartTime = DateTime.Now;
			      animating = true;
				}
			  }
			else
			  {
			   // Queue the key for when the animation is finished
			   queuedKey = e;
			  }
		    break;
		  
		  default :
		    consumed = false;
		    break;
		} 
	      }
      return consumed;
    }

	  public void OnMouseWheel(MouseEventArgs e)
  	{
      // Wheel up and down reuse the Up and Down key paths, including queuing during a slide; a
      // zero delta does nothing.
      if (e.Delta > 0)
      {
        // Mouse wheel up
        OnKeyDown(new KeyEventArgs(Keys.Up));
      }
      else if (e.Delta < 0)
      {
        // Mouse wheel down
        OnKeyDown(new KeyEventArgs(Keys.Down));
      }
  	}		    

    public bool OnMouseMove(PointF location)
    {
      return true;
    }

    public void Dispose()
    {
    }

    #region IEventNotification Members

    public void Notify(string eventName, object eventArg)
    {
		// Only the animation flag is refreshed; the menu items stay as Initialise loaded them.
		if (eventName == "RELOAD_SETTINGS")
			animationEnabled = SettingsHelper.GetInstance().GetSetting("/Settings/General/EnableAnimation", true);
    }

    #endregion
  }
}
