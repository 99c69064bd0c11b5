/*
 * Runs a full-screen photo slideshow. Photos under the configured picture library directories are
 * shuffled into a queue and drawn, scaled to fit and centred, into a screen-sized bitmap shown
 * over a black element. Activate clears the queue, initialises once and sets the first switch 1.5
 * seconds later. Polling NeedsRendering then loads a new photo every 10 seconds, and GetRenderList
 * returns both elements, adding a fade alpha when animationEnabled is set.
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

public class FullscreenRandomPhoto:IScreenPlugin
{
  private bool initialised;
  private DateTime nextPhotoAt = DateTime.Now;
  private UiElement blackUiElement;
  private UiElement photoUiElement;

  /// <summary>
  /// Holds the paths still to show; PickNextPhoto refills it only once it is empty.
  /// </summary>
  private Queue<string> nextPhotoQueue = new Queue<string>();

  /// <summary>
  /// Matched against the lowercased full path, so only .bmp, .jpg, .png and .tiff endings are
  /// picked up.
  /// </summary>
  Regex extensionRegEx;

  private bool animationEnabled;
  private DateTime animationStartTime = DateTime.Now;
  private int animationDuration = 1000;
  private bool showing;
  private bool hiding;

  /// <summary>
  /// Builds both elements once, with the photo bitmap sized to the screen, and draws the first
  /// photo into it before any activation.
  /// </summary>
  private void Initialise()
  {
    initialised = true;

    extensionRegEx = new Regex(@"^.+\.(bmp|jpg|png|tiff)$");

    //Create the black bitmap image
    SkiaSharp.SKBitmap bitmap = new SkiaSharp.SKBitmap(32, 32);
    using (SkiaSharp.SKCanvas canvas = new SkiaSharp.SKCanvas(bitmap))
    {
      canvas.Clear(SkiaSharp.SKColors.Black);
    }
    blackUiElement = new UiElement("screensaver-black", new RectangleF(0, 0, 100, 100), bitmap);

    SkiaSharp.SKBitmap bitmap1 =
      new SkiaSharp.SKBitmap((int)SkinHelper.GetScreenSize().Width, (int)SkinHelper.GetScreenSize().Height);
    using(SkiaSharp.SKCanvas canvas = new SkiaSharp.SKCanvas(bitmap1))
    {
      canvas.Clear(SkiaSharp.SKColors.DarkGray);
    }
    photoUiElement = new UiElement("screensaver-photo", new RectangleF(0, 0, 100, 100), bitmap1);

    PickNextPhoto();

    photoUiElement.relativeRect.X = 0;
    photoUiElement.relativeRect.Y = 0;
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
    // The photo element stays at 150,150 until the first switch, 1.5 seconds later, moves it back
    // to 0,0.
    photoUiElement.relativeRect.X = 150;
    photoUiElement.relativeRect.Y = 150;
    nextPhotoAt = DateTime.Now.AddMilliseconds(1500);
  }

  public void Deactivate()
  {
  }

  /// <summary>
  /// Collects matching files depth first, subdirectories before the directory's own files. A
  /// directory that cannot be read throws to the caller.
  /// </summary>
  List<string> GetNestedPhotos(string directory)
  {
    List<string> photos = new List<string>();

    foreach (string directoryPath in Directory.GetDirectories(@directory))
    {
      photos.AddRange(GetNestedPhotos(directoryPath));
    }

    foreach(string filePath in Directory.GetFiles(@directory))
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
    // The seed is milliseconds × seconds × minutes of the current time, e.g. 12:34:56.789 gives
    // 789 * 56 * 34 = 1502256. Any zero part gives seed 0.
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

          // Failures are caught per directory, so one unreadable directory does not stop the
          // others.
          try
          {
            List<string> photos = GetNestedPhotos(path);
            if(photos.Count>0)
            {
              // Fisher–Yates shuffle: slot index swaps with a random slot from index to the end.
              // Each directory is shuffled and enqueued on its own, so the queue runs through one
              // directory before the next.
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
        // next switch moves on.
        SKImage image = SkiaSharp.SKImage.FromEncodedData(nextPhotoQueue.Dequeue());
        
        SKBitmap sourceImage = SkiaSharp.SKBitmap.FromImage(image);

        using(var canvas=new SKCanvas(photoUiElement.image))
        {
          canvas.Clear(SKColors.Black);
          float sourceHeight = sourceImage.Height;
          float sourceWidth = sourceImage.Width;
          // destinationHeight1 holds the bitmap width and destinationWidth1 its height. Example
          // with a 1920x1080 bitmap and a 4000x3000 photo: aspect 0.75 gives 1920x1440, which is
          // too tall. The height therefore becomes 1080 and the width 1440, centred with
          // destinationX 240 and destinationY 0.
          float destinationHeight1 = photoUiElement.image.Width;
          float destinationWidth1 = photoUiElement.image.Height;

          float sourceAspectRatio = sourceHeight / sourceWidth;

          int newWidth = (int)destinationHeight1;
          int newHeight = (int)(destinationHeight1 * sourceAspectRatio);

          if (newHeight > destinationWidth1)
          {
            newHeight = (int)destinationWidth1;
            newWidth = (int)(newHeight / sourceAspectRatio);
          }

          int destinationX = 0;
          if (newWidth < destinationHeight1)
            destinationX = (int)((destinationHeight1 - newWidth) / 2.0);

          int destinationY = 0;
          if (newHeight < destinationWidth1)
            destinationY = (int)((destinationWidth1 - newHeight) / 2.0);

          canvas.DrawBitmap(sourceImage, SkinHelper.FromRect(destinationX, destinationY, newWidth, newHeight));
        }
        sourceImage.Dispose();
        image.Dispose();
        photoUiElement.forceRefresh = true;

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
    // With animation, the photo change waits for the fade-out to end in GetRenderList; without it,
    // the next photo is drawn here straight away.
    if(nextPhotoAt<DateTime.Now)
    {
      if (animationEnabled)
      {
        animationStartTime = DateTime.Now;
        hiding = true;
      }
      else
      {
        photoUiElement.relativeRect.X = 0;
        photoUiElement.relativeRect.Y = 0;
        PickNextPhoto();
      }
      nextPhotoAt=DateTime.Now.AddSeconds(10);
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
      // Alpha ramps linearly over animationDuration, e.g. at 500 ms it is 127 when showing and 128
      // when hiding.
      TimeSpan elapsed = new TimeSpan(DateTime.Now.Ticks - animationStartTime.Ticks);
      if (elapsed.TotalMilliseconds > animationDuration)
      {
        // When a fade-out ends, the next photo is drawn and PickNextPhoto starts the fade-in by
        // setting showing and the start time. When a fade-in ends, the overrides are dropped.
        if (hiding)
        {
          hiding = false;
          photoUiElement.relativeRect.X = 0;
          photoUiElement.relativeRect.Y = 0;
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
