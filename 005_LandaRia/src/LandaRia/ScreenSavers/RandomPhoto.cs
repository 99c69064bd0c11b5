/*
 * Runs a slideshow that shows one photo at a time in a small window, placed at a random spot over
 * a black element. Photos from the configured picture library directories are shuffled into a
 * queue and drawn, fitted and centred, into a quarter-screen bitmap. Activate clears the queue and
 * initialises once. Polling NeedsRendering then switches photo and position after the
 * SlideshowDelay setting, which defaults to 5000 ms. GetRenderList returns both elements, adding a
 * fade alpha when animationEnabled is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using NorveRix;
using LandaRia.Utility;
using SkiaSharp;

namespace LandaRia.ScreenSavers;

public class RandomPhoto:IScreenPlugin
{
  private bool initialised;
  private DateTime nextPhotoAt = DateTime.Now;
  private UiElement blackUiElement;
  private UiElement photoUiElement;

  /// <summary>
  /// Holds the paths still to show; PickNextPhoto refills it only when it is empty.
  /// </summary>
  private Queue<string> nextPhotoQueue = new Queue<string>();

  /// <summary>
  /// Tested against the lowercased path, so only .bmp, .jpg, .png and .tiff endings match.
  /// </summary>
  Regex extensionRegEx;

  private bool animationEnabled;
  private DateTime animationStartTime = DateTime.Now;
  private int animationDuration = 1000;
  private bool showing;
  private bool hiding;

  /// <summary>
  /// Runs once. A 1920x1080 screen, for example, gives a 480x270 photo bitmap shown in a 30 by 30
  /// rectangle. The first photo is drawn before the element gets its random position.
  /// </summary>
  private void Initialise()
  {
    initialised = true;

    extensionRegEx = new Regex(@"^.+\.(bmp|jpg|png|tiff)$");

    //Create the black bitmap image
    SkiaSharp.SKBitmap bitmap = new SkiaSharp.SKBitmap(32, 32);
    using(SKCanvas canvas = new SKCanvas(bitmap))
    {
      canvas.Clear(SKColors.Black);
    }
    blackUiElement = new UiElement("screensaver-black", new RectangleF(0, 0, 100, 100), bitmap);

    SkiaSharp.SKBitmap bitmap1 =
      new SkiaSharp.SKBitmap((int)(SkinHelper.GetScreenSize().Width / 4),
        (int)(SkinHelper.GetScreenSize().Height / 4));
    using(SkiaSharp.SKCanvas canvas = new SkiaSharp.SKCanvas(bitmap1))
    {
      canvas.Clear(SkiaSharp.SKColors.DarkGray);
    }

    photoUiElement = new UiElement("screensaver-photo", new RectangleF(0, 0, 30, 30), bitmap1);

    PickNextPhoto();

    // Next(70) gives X and Y from 0 to 69.
    Random slot = new Random(DateTime.Now.Millisecond * DateTime.Now.Second * DateTime.Now.Minute);
    photoUiElement.relativeRect.X = slot.Next(70);
    photoUiElement.relativeRect.Y = slot.Next(70);
  }

  public string GetName()
  {
    return "RandomPhoto";
  }

  public string GetDescription()
  {
    return "RandomPhoto screensaver";
  }

  public void Activate()
  {
    nextPhotoQueue.Clear();
    if(!initialised)
    {
      Initialise();
    }
    animationEnabled = SettingsHelper.GetInstance().GetSetting("/Settings/General/EnableAnimation", true);
    animationEnabled = false;
    // The element is parked at 150,150 until the first switch, 1.5 seconds later, gives it a
    // random position again.
    photoUiElement.relativeRect.X = 150;
    photoUiElement.relativeRect.Y = 150;
    nextPhotoAt = DateTime.Now.AddMilliseconds(1500);
  }

  public void Deactivate()
  {
  }

  /// <summary>
  /// Collects matching files depth first, subdirectories before the directory's own files. An
  /// unreadable directory throws to the caller.
  /// </summary>
  List<string> GetNestedPhotos(string directory)
  {
    List<string> photos = new List<string>();

    foreach (string directoryPath in System.IO.Directory.GetDirectories(@directory))
    {
      photos.AddRange(GetNestedPhotos(directoryPath));
    }

    foreach(string filePath in System.IO.Directory.GetFiles(@directory))
    {
      Match match = extensionRegEx.Match(filePath.ToLower());
      if(match.Success)
      {
        photos.Add(filePath);
      }
    }
    return photos;
  }

  private void PickNextPhoto()
  {
    // Seeded from the current time as milliseconds × seconds × minutes, e.g. 08:15:20.250 gives
    // 250 * 20 * 15 = 75000. Any zero part gives seed 0.
    Random r = new Random(DateTime.Now.Millisecond*DateTime.Now.Second*DateTime.Now.Minute);
    if(nextPhotoQueue.Count==0)
    {
      foreach (XmlNode directoryNode in SettingsHelper.GetInstance().GetSettingsNode("/Settings/LibraryDirectories/PictureLibrary"))
      {
        if (directoryNode.Name == "Directory")
        {
          string name = directoryNode.Attributes["name"].InnerText;
          string path = directoryNode.InnerText;

          if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
            path = path + Path.DirectorySeparatorChar;

          // A directory that fails is skipped, and the rest are still scanned.
          try
          {
            List<string> photos = GetNestedPhotos(path);
            if(photos.Count>0)
            {
              // Fisher–Yates shuffle within one directory: slot index swaps with a random slot
              // from index to the end. Directories are enqueued one after another, not mixed.
              for(int index=0; index<photos.Count; index++)
              {
                string tmp=photos[index];
                int position = r.Next(photos.Count - index) + index;
                photos[index] = photos[position];
                photos[position] = tmp;
              }
              foreach(string photoPath in photos)
              {
                nextPhotoQueue.Enqueue(photoPath);
              }
            }
          }
          catch (Exception)
          {
            //Directory is not available for some reason.
          }
        }
      }
    }
    if (nextPhotoQueue.Count > 0)
    {
      //Load the photo and draw it in the UiElement.image
      try
      {
        // The path is dequeued before decoding, so a file that fails to load is dropped and the
        // next switch tries the following path.
        SKImage image = SkiaSharp.SKImage.FromEncodedData(nextPhotoQueue.Dequeue());
        SKBitmap sourceImage = SkiaSharp.SKBitmap.FromImage(image);
        using(var canvas=new SKCanvas(photoUiElement.image))
        {
          // Clear with no colour leaves the margins around the photo transparent, so the black
          // element shows through them.
          canvas.Clear();

          float sourceHeight = sourceImage.Height;
          float sourceWidth = sourceImage.Width;
          // destinationHeight holds the bitmap width and destinationWidth its height. Example with
          // a 480x270 bitmap and a 3000x4000 photo: aspect 1.333 gives 480x640, which is too tall.
          // The height therefore becomes 270 and the width 202, with destinationX 139 and
          // destinationY 0.
          float destinationHeight = photoUiElement.image.Width;
          float destinationWidth = photoUiElement.image.Height;
          
          float sourceAspectRatio = sourceHeight / sourceWidth;

          int newWidth = (int)destinationHeight;
          int newHeight = (int)(destinationHeight * sourceAspectRatio);

          if(newHeight>destinationWidth)
          {
            newHeight = (int)destinationWidth;
            newWidth = (int)(newHeight / sourceAspectRatio);
          }

          int destinationX = 0;
          if (newWidth < destinationHeight)
            destinationX = (int)((destinationHeight - newWidth) / 2.0);

          int destinationY = 0;
          if (newHeight < destinationWidth)
            destinationY = (int)((destinationWidth - newHeight) / 2.0);

          canvas.DrawBitmap(sourceImage, SkinHelper.FromRect(destinationX, destinationY, newWidth, newHeight));
        }

        photoUiElement.forceRefresh = true;

        image.Dispose();
        sourceImage.Dispose();
        if(animationEnabled)
        {
          animationStartTime=DateTime.Now;
          showing=true;
        }
      }
      catch(Exception)
      {
      }
    }
  }

  public bool NeedsRendering()
  {
    // While a fade is running, every frame needs rendering.
    if (animationEnabled)
    {
      if (showing || hiding)
        return true;
    }
    // Without animation, the new position and photo are set here; with it, they wait in
    // GetRenderList for the fade-out to end. In both cases the next switch is set SlideshowDelay
    // ms ahead, and the setting is read again on each switch.
    if(nextPhotoAt<DateTime.Now)
    {
      if (animationEnabled)
      {
        animationStartTime = DateTime.Now;
        hiding = true;
      }
      else
      {
        Random slot = new Random(DateTime.Now.Millisecond * DateTime.Now.Second * DateTime.Now.Minute);
        photoUiElement.relativeRect.X = slot.Next(70);
        photoUiElement.relativeRect.Y = slot.Next(70);
        PickNextPhoto();
      }
      nextPhotoAt=DateTime.Now.AddMilliseconds(SettingsHelper.GetInstance().GetSetting("/Settings/General/SlideshowDelay", 5000));
      return true;
    }
    return false;
  }

  public List<UiElement> GetRenderList()
  {
    List<UiElement> renderList=new List<UiElement>{blackUiElement, photoUiElement};

    if (animationEnabled)
    {
      if (photoUiElement.overrides == null)
      {
        photoUiElement.overrides = new ElementOverrides();
      }
      // Alpha follows elapsed time over animationDuration, e.g. at 250 ms it is 63 while showing
      // and 192 while hiding.
      TimeSpan elapsed = new TimeSpan(DateTime.Now.Ticks - animationStartTime.Ticks);
      if (elapsed.TotalMilliseconds > animationDuration)
      {
        // A finished fade-out moves the element to a new spot (0 to 74 on each axis) and draws the
        // next photo, whose PickNextPhoto call starts the fade-in. A finished fade-in removes the
        // overrides.
        if (hiding)
        {
          hiding = false;
          Random slot = new Random(DateTime.Now.Millisecond * DateTime.Now.Second * DateTime.Now.Minute);
          photoUiElement.relativeRect.X = slot.Next(75);
          photoUiElement.relativeRect.Y = slot.Next(75);
          PickNextPhoto();
        }
        else
        {
          photoUiElement.overrides = null;
          showing = false;
          hiding = false;
        }
      }
      if (showing)
      {
        ((ElementOverrides)photoUiElement.overrides).alpha = (int)((255f / animationDuration) * elapsed.TotalMilliseconds);
        return renderList;
      }
      else if (hiding)
      {
        ((ElementOverrides)photoUiElement.overrides).alpha = 255 - (int)((255f / animationDuration) * elapsed.TotalMilliseconds);
      }
    }
    return renderList;
  }

  /// <summary>
  /// Clicks, double clicks, key presses and mouse moves each call ActivatePopup and return true;
  /// the mouse wheel does nothing.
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
