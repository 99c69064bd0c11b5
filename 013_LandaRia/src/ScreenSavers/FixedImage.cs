/*
 * Screensaver that draws a black layer with a skinned static showing the now-playing music text,
 * moving it to a random spot every 10 seconds. NeedsRendering runs the timing: it starts a
 * fade-out in the last animationDuration milliseconds before a move, then a fade-in at the new
 * spot. GetRenderList derives the alpha from elapsed time and ends each phase. Activate performs
 * lazy initialisation, so it has to run before NeedsRendering or GetRenderList use the static.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;

using LandaRia.Players;

using NorveRix;
using NorveRix.Controls;

namespace LandaRia.ScreenSavers
{
  public class FixedImage : IScreenPlugin
  {
    private bool initialised;
    private UiElement blackUiElement;
    private UiStatic fixedImageStatic;
    private SkinHelper	skinHelper;
    private bool animationEnabled;

    /// <summary>
    /// showing means fading in and hiding means fading out. NeedsRendering sets them, and
    /// GetRenderList clears them once animationDuration has passed.
    /// </summary>
    private bool showing;
    private bool hiding;

    private DateTime nextPhotoAt = DateTime.Now;
    private DateTime animationStartTime = DateTime.Now;
    /// <summary>
    /// Length of each fade in milliseconds. It also sets the window before nextPhotoAt in which the
    /// fade-out begins.
    /// </summary>
    private int animationDuration = 2000;

    private void Initialise()
    {
      initialised = true;

      Bitmap bmp = new Bitmap(32, 32);
      Graphics g = Graphics.FromImage(bmp);
      g.Clear(Color.Black);
      g.Dispose();
      
      blackUiElement = new UiElement("screensaver-black", new RectangleF(0,0,100,100), bmp);

      skinHelper = new SkinHelper(@"Screen Saver\fixed.xml");

      Hashtable hashTable = new Hashtable();
      hashTable["@nowPlaying"]	= "";

      this.fixedImageStatic = new UiStatic("FixedImage", hashTable, skinHelper);
      Random random = new Random(DateTime.Now.Millisecond * DateTime.Now.Second * DateTime.Now.Minute);
      // Next(70) yields 0 to 69 for each coordinate.
      fixedImageStatic.Location = new RectangleF(random.Next(70), random.Next(70), 30, 30);
    }

    #region IScreenPlugin Members

    public string GetName()
    {
      return "FixedImage";
    }

    public string GetDescription()
    {
      return "FixedImage screensaver";
    }

    public void Activate()
    {
      if (!initialised)
        Initialise();

      animationEnabled = SettingsHelper.GetInstance().GetSetting("/Settings/General/EnableAnimation", true);

      // Scheduling the move 1500 ms ahead places "now" inside the 2000 ms fade window. The first
      // NeedsRendering call therefore starts hiding at once: nextPhotoAt minus 2000 is 500 ms in
      // the past.
      fixedImageStatic.Location = new RectangleF(150, 150, 30, 30);
      nextPhotoAt = DateTime.Now.AddMilliseconds(1500);
    }

    public void Deactivate()
    {
    }

    public bool NeedsRendering()
    {
      // While a fade runs, every frame must be redrawn.
      if (animationEnabled)
        if (showing || hiding)
          return true;

      // Example: with nextPhotoAt at 10:00:10.000, any check after 10:00:08.000 and before
      // 10:00:10.000 falls in this window. The check is not gated on animationEnabled.
      if (nextPhotoAt > DateTime.Now && nextPhotoAt.AddMilliseconds(-animationDuration) < DateTime.Now)
      {
        animationStartTime = DateTime.Now;
        hiding = true;
        return true;
      }

      Hashtable hashTable = new Hashtable();
      // The now-playing text is refreshed on every check outside the fade window.
      hashTable["@nowPlaying"] = MusicPlaybackManager.GetInstance().GetNowPlaying();
      fixedImageStatic.Args = hashTable;

      // Once the move is due, the static is relocated. With animation on, it fades in, and the
      // next move is set 10 seconds later.
      if (nextPhotoAt < DateTime.Now)
      {
				if (animationEnabled)
				{
					animationStartTime = DateTime.Now;
					hiding = false;
					showing = true;
					Random random = new Random(DateTime.Now.Millisecond);
					fixedImageStatic.Location = new RectangleF(random.Next(70), random.Next(70), 30, 30);
				}
				else
				{
          Random random = new Random(DateTime.Now.Millisecond * DateTime.Now.Second * DateTime.Now.Minute);
          fixedImageStatic.Location = new RectangleF(random.Next(70), random.Next(70), 30, 30);
				}

        nextPhotoAt = DateTime.Now.AddSeconds(10);
        return true;
      }

      return false;
    }

    public List<UiElement> GetRenderList()
    {
      List<UiElement> uiElementList = new List<UiElement>();

      uiElementList.Add(blackUiElement);

      uiElementList.AddRange(fixedImageStatic.GetRenderList());

      if (animationEnabled)
      {
        // Time elapsed since the current phase began.
        TimeSpan timeSpan = new TimeSpan(DateTime.Now.Ticks - animationStartTime.Ticks);

        // When a phase has run its full duration, it ends. Hiding and showing are never both set,
        // so only one flag is cleared.
        if (timeSpan.TotalMilliseconds > animationDuration)
        {
          if (hiding)
            hiding = false;
          else 
            if (showing)
              showing = false;
            else
            {
              showing = false;
              hiding = false;
            }

        }

        // Example at 1000 ms: a fade-in gives 255/2000*1000 = 127, and a fade-out gives 255 - 127
        // = 128. Once both flags are clear, the alpha is left unchanged.
        if (showing)
          fixedImageStatic.Alpha = (uint)((255f / animationDuration) * timeSpan.TotalMilliseconds);
        else
          if (hiding)
            fixedImageStatic.Alpha = (uint)(255 - (int)((255f / animationDuration) * timeSpan.TotalMilliseconds));
      }

      return uiElementList;
    }

    public bool OnClick(PointF location)
    {
      // Every click, double-click, key press and mouse move calls ActivatePopup(null) and reports
      // the input as handled.
      PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
      return true;
    }

    public bool OnDblClick(PointF location)
    {
      PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
      return true;
    }

    public bool OnKeyDown(KeyEventArgs e)
    {
      PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
      return true;
    }

    public void OnMouseWheel(MouseEventArgs e)
    {
    }

    public bool OnMouseMove(PointF location)
    {
      PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
      return true;
    }

    public void SetPluginCallback(IPluginCallback callback)
    {
    }

    public void Dispose()
    {
    }

    #endregion
  }
}
