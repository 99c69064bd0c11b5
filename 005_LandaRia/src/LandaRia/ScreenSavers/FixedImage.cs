/*
 * Screen saver plugin that shows a black backdrop and a skinned text block holding the now-playing
 * text and the current date and time. The block moves to a new random spot every 10 seconds. Its
 * elements are built lazily on the first Activate and reused after that. The host polls
 * NeedsRendering, which refreshes the text and decides when to move or fade the block, then calls
 * GetRenderList, which advances the fade and returns the elements to draw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using NorveRix;
using NorveRix.Controls;
using SkiaSharp;

namespace LandaRia.ScreenSavers;

public class FixedImage:IScreenPlugin
{
  private bool initialised;
  private DateTime nextPhotoAt = DateTime.Now;
  private UiElement blackUiElement;
  private UiStatic fixedImageStatic;
  private SkinHelper skinHelper;

  private bool animationEnabled;
  private DateTime animationStartTime = DateTime.Now;
  /// <summary>
  /// Length of each fade in milliseconds; the fade-out also starts this long before nextPhotoAt.
  /// </summary>
  private int animationDuration = 2000;
  private bool showing;
  private bool hiding;

  private void Initialise()
  {
    initialised = true;

    SkiaSharp.SKBitmap bitmap = new SkiaSharp.SKBitmap(32, 32);
    using (SkiaSharp.SKCanvas canvas = new SkiaSharp.SKCanvas(bitmap))
    {
      canvas.Clear(SkiaSharp.SKColors.Black);
    }
    blackUiElement = new UiElement("screensaver-black", new RectangleF(0, 0, 110, 100), bitmap);

    skinHelper = new SkinHelper(@"Screen Saver\fixed.xml");

    Hashtable args = new Hashtable();
    args["@nowPlaying"] = "";
    args["@dateTime"] = DateTime.Now.ToString("ddd, d MMMM yyyy") + ", " + DateTime.Now.ToShortTimeString();
    args["@time"] = DateTime.Now.ToShortTimeString();
    args["@date"] = DateTime.Now.ToShortDateString();
    fixedImageStatic = new UiStatic("FixedImage", args, skinHelper);

    // The seed is millisecond×second×minute, e.g. 250, 4 and 3 give 3000, and it is 0 whenever any
    // of them is 0. Next(70) yields offsets from 0 to 69.
    Random slot = new Random(DateTime.Now.Millisecond * DateTime.Now.Second * DateTime.Now.Minute);
    this.fixedImageStatic.Location = new RectangleF(slot.Next(70), slot.Next(70), this.fixedImageStatic.Location.Width,
      this.fixedImageStatic.Location.Height);
  }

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
    if(!initialised)
    {
      Initialise();
    }
    // Fading needs both the animation setting and the Direct3DAvailable flag; without either, the
    // block simply jumps.
    animationEnabled = SettingsHelper.GetInstance().GetSetting("/Settings/General/EnableAnimation", true);
    if (!SettingsHelper.GetInstance().GetSetting("/Direct3DAvailable", false))
      animationEnabled = false;
    // Each activation starts the block at 150,150 and moves it 1.5 seconds later.
    fixedImageStatic.Location = new RectangleF(150, 150, fixedImageStatic.Location.Width, fixedImageStatic.Location.Height);
    nextPhotoAt = DateTime.Now.AddMilliseconds(1500);
  }

  public void Deactivate()
  {
  }

  public bool NeedsRendering()
  {
    if (animationEnabled)
    {
      // While a fade runs, every poll asks for a frame until GetRenderList clears the flag.
      if (showing || hiding)
        return true;
    }
    // Starts the fade-out in the last 2000 ms before the next move, i.e. between 8 and 10 seconds
    // after the previous move.
    if (animationEnabled && nextPhotoAt > DateTime.Now && nextPhotoAt.AddMilliseconds(0 - animationDuration) <
      DateTime.Now)
    {
      animationStartTime = DateTime.Now;
      hiding = true;
      return true;
    }
    if (!animationEnabled && nextPhotoAt > DateTime.Now && nextPhotoAt < DateTime.Now)
    {
      animationStartTime = DateTime.Now;
      hiding = true;
      return true;
    }
    // The text arguments are rebuilt on every poll that gets this far, even when no frame is
    // requested.
    Hashtable args = new Hashtable();
    args["@nowPlaying"] = "";
    if (Players.MusicPlaybackManager.GetInstance() != null)
    {
      args["@nowPlaying"] = Players.MusicPlaybackManager.GetInstance().GetNowPlaying();
    }
    args["@dateTime"] = DateTime.Now.ToString("ddd, d MMMM yyyy") + ", " + DateTime.Now.ToShortTimeString();
    args["@time"] = DateTime.Now.ToShortTimeString();
    args["@date"] = DateTime.Now.ToShortDateString();
    this.fixedImageStatic.Args = args;
    // When the move is due, the block goes to a new spot and, with animation, fades in there; the
    // next move is set 10 seconds ahead.
    if(nextPhotoAt<DateTime.Now)
    {
      if (animationEnabled)
      {
        animationStartTime = DateTime.Now;
        hiding = false;
        showing = true;
        Random r = new Random(DateTime.Now.Millisecond);
        this.fixedImageStatic.Location = new RectangleF(r.Next(70), r.Next(70), this.fixedImageStatic.Location.Width,
          this.fixedImageStatic.Location.Height);
      }
      else
      {
        Random slot = new Random(DateTime.Now.Millisecond * DateTime.Now.Second * DateTime.Now.Minute);
        this.fixedImageStatic.Location = new RectangleF(slot.Next(70), slot.Next(70), this.fixedImageStatic.Location.Width,
          this.fixedImageStatic.Location.Height);
      }
      nextPhotoAt=DateTime.Now.AddSeconds(10);
      return true;
    }
    return false;
  }

  public List<UiElement> GetRenderList()
  {
    List<UiElement> renderList=new List<UiElement>{blackUiElement};
    renderList.AddRange(this.fixedImageStatic.GetRenderList());


    if (animationEnabled)
    {
      // Time since the current fade began; once it passes animationDuration the running fade's
      // flag is cleared and the last alpha stays as set.
      TimeSpan elapsed = new TimeSpan(DateTime.Now.Ticks - animationStartTime.Ticks);
      if (elapsed.TotalMilliseconds > animationDuration)
      {
        if (hiding)
        {
          hiding = false;
        }
        else if (showing)
        {
          showing = false;
        }
        else
        {
          showing = false;
          hiding = false;
        }
      }
      if (showing)
      {
        // Alpha rises linearly, e.g. 1000 ms into the 2000 ms fade gives 127. The fade-out mirrors
        // this, so 500 ms gives 255 - 63 = 192.
        fixedImageStatic.Alpha = (uint)((255f / animationDuration) * elapsed.TotalMilliseconds);
        return renderList;
      }
      else if (hiding)
      {
        fixedImageStatic.Alpha = (uint)(255 - (int)((255f / animationDuration) * elapsed.TotalMilliseconds));
      }
    }
    return renderList;
  }

  /// <summary>
  /// Click, double click, key press and mouse move all call ActivatePopup and report the event as
  /// handled; the wheel is ignored.
  /// </summary>
  public bool OnClick(PointF location)
  {
    PluginHelperFactory.GetPluginHelper().ActivatePopup();
    return true;
  }

  public bool OnDblClick(PointF location)
  {
    PluginHelperFactory.GetPluginHelper().ActivatePopup();
    return true;
  }

  public bool OnKeyDown(KeyEventArgs e)
  {
    PluginHelperFactory.GetPluginHelper().ActivatePopup();
    return true;
  }

  public void OnMouseWheel(MouseEventArgs e)
  {
  }

  public bool OnMouseMove(PointF location)
  {
    PluginHelperFactory.GetPluginHelper().ActivatePopup();
    return true;
  }

  public void SetPluginCallback(IPluginCallback callback)
  {
  }

  public void Dispose()
  {
  }
}
