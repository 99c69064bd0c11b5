/*
 * Runs a screensaver that shows one photo at a time as a small tile over a black full-screen
 * backdrop, moving to another photo at a random position about every ten seconds. Photo paths come
 * from every configured picture directory, scanned recursively, shuffled per directory and queued;
 * the queue is refilled when empty and cleared on each activation. The host polls NeedsRendering,
 * which starts each switch. With animation on, the tile fades out, then GetRenderList moves it,
 * loads the next photo and fades it in, coordinated through the showing and hiding flags and a
 * shared start time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using NorveRix.EXIF;
using LandaRia.Utility.Direct3DHelper;
using NorveRix;
using NorveRix.Controls;
using System.Windows.Forms;
using LandaRia;

namespace LandaRia.ScreenSavers
{
    public class RandomPhoto : IScreenPlugin
    {
        private bool initialised = false;
        private DateTime nextPhotoAt = DateTime.Now;
        private Queue<string> nextPhotoQueue = new Queue<string>();
        private UiElement blackUiElement;
        private UiElement photoUiElement;
        private Regex extensionRegEx;

        /// <summary>
        /// Runs once, from the first Activate, and loads the first photo into the tile.
        /// </summary>
        private void Initialise()
        {
            initialised = true;
            // Matched against lower-cased paths, so the case of file names does not matter;
            // extensions outside this list, such as jpeg, are skipped.
            extensionRegEx = new Regex(@"^.+\.(bmp|jpg|png|tiff)$");

            // A 32×32 black bitmap is enough for the backdrop because its element spans the whole
            // 0,0,100,100 rectangle.
            Bitmap blankBitmap = new Bitmap(32, 32);
            Graphics blankDrawing = Graphics.FromImage(blankBitmap);
            blankDrawing.Clear(Color.Black);
            blankDrawing.Dispose();

            blackUiElement = new UiElement("screensaver-black", new RectangleF(0, 0, 100, 100), blankBitmap);
                        
            SizeF screenSize = SkinHelper.GetScreenSize();
            // The tile bitmap is a quarter of the screen on each axis, for example 480×270 on
            // 1920×1080, and stays dark grey until a photo is drawn into it.
            Bitmap photoBitmap = new Bitmap((int)(screenSize.Width / 4f), (int)(SkinHelper.GetScreenSize().Height / 4f));
            blankDrawing = Graphics.FromImage(photoBitmap);
            blankDrawing.Clear(Color.DarkGray);
            blankDrawing.Dispose();
            photoUiElement = new UiElement("screensaver-photo", new RectangleF(0, 0, 30, 30), photoBitmap);

            PickNextPhoto();

            // The seed is Millisecond*Second*Minute, for example 500*30*12 = 180000, and it is 0
            // whenever any factor is 0. Positions up to 69 plus the tile width of 30 stay within
            // the 100 extent.
            Random rng = new Random((DateTime.Now.Millisecond * DateTime.Now.Second) * DateTime.Now.Minute);
            photoUiElement.relativeRect.X = rng.Next(70);
            photoUiElement.relativeRect.Y = rng.Next(70);
        }

        #region IScreenPlugin Members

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
            // Clearing the queue forces a fresh scan and shuffle on the next pick, so changes to
            // the library are seen.
            nextPhotoQueue.Clear();

            if (!initialised) Initialise();
            animationEnabled = SettingsHelper.GetInstance().GetSetting("/Settings/General/EnableAnimation", true);

            // Parks the tile at 150,150, beyond the 100 extent of the backdrop, and schedules the
            // first switch 1.5 s later, which moves the tile and loads a new photo.
            photoUiElement.relativeRect.X = 150;
            photoUiElement.relativeRect.Y = 150;
            nextPhotoAt = DateTime.Now.AddMilliseconds(1500);
        }

        public void Deactivate()
        {
        }

        /// <summary>
        /// Recurses depth first, collecting subdirectory files before the directory's own files;
        /// the caller shuffles, so the order does not matter. An exception from an unreadable
        /// directory propagates, and the caller drops that whole root.
        /// </summary>
        private List<string> GetNestedPhotos(string directory)
        {
            List<string> photoList = new List<string>();

            foreach (string nestedDirectory in Directory.GetDirectories(directory))
            {
                photoList.AddRange(GetNestedPhotos(nestedDirectory));
            }

            foreach (string file in Directory.GetFiles(directory))
            {
                Match match = extensionRegEx.Match(file.ToLower());
                if (match.Success)
                {
                    photoList.Add(file);
                }
            }

            return photoList;
        }

        DateTime animationStartTime = DateTime.Now;
        private void PickNextPhoto()
        {
            Random rng = new Random((DateTime.Now.Millisecond * DateTime.Now.Second) * DateTime.Now.Minute);

            // The queue is refilled only when it is empty. Each root is shuffled on its own and
            // queued in turn, so all photos of one root are shown before those of the next.
            if (nextPhotoQueue.Count == 0)
            {
                // Make sure we have a picture library
                XmlNode settingsNode = SettingsHelper.GetInstance().GetSettingsNode("/Settings/LibraryDirectories/PictureLibrary");

                foreach (XmlNode node in settingsNode)
                {
                    if (node.Name == "Directory")
                    {
                        string key = node.Attributes["name"].InnerText;
                        string value = node.InnerText;

                        if (!value.EndsWith("\\")) value += "\\";

                        try
                        {
                            List<string> files = GetNestedPhotos(value);

                            if (files.Count > 0)
                            {                                
                                // Fisher–Yates shuffle: position v swaps with a random index from
                                // v to Count-1. With three files, v=0 picks from 0..2, v=1 from
                                // 1..2, and v=2 only itself.
                                for (int v = 0; v < files.Count; v++)
                                {
                                    String tmp = files[v];
                                    int rndIndex = rng.Next(files.Count - v) + v;
                                    files[v] = files[rndIndex];
                                    files[rndIndex] = tmp;
                                }

                                foreach (string file in files)
                                    nextPhotoQueue.Enqueue(file);
                            }

                        }
                        catch (Exception) { }
                    }
                }
            }

            if (nextPhotoQueue.Count != 0)
            {
                try
                {
                    // The path is dequeued before loading, so a file that fails to load or draw is
                    // dropped until the next refill, and the tile keeps its previous picture.
                    string file = nextPhotoQueue.Dequeue();

                    Image photo = Image.FromFile(file);
                    

                    try
                    {
                        // Orientation 6 turns the photo 90° clockwise and 8 by 270°; other values,
                        // or failures reading the tag, are ignored.
                        EXIFextractor exif = new EXIFextractor(file, "\r", "");                        
                        Logger.Debug("File: " + file + "  Orientation: " + exif["Orientation"]);
                        String orientation = exif["Orientation"].ToString();
                        if(orientation == "6")
                        {
                            photo.RotateFlip(RotateFlipType.Rotate90FlipNone);
                        }
                        else if (orientation == "8")
                        {
                            photo.RotateFlip(RotateFlipType.Rotate270FlipNone);
                        }
                        
                    }
                    catch
                    {
                    }

                    Graphics photoGraphics = Graphics.FromImage(photoUiElement.image);
                    photoGraphics.Clear(Color.Black);

                    int oldBitmapHeight = photo.Height;
                    int oldBitmapWidth = photo.Width;
                    int newBitmapHeight = photoUiElement.image.Height;
                    int newBitmapWidth = photoUiElement.image.Width;

                    // Fits the photo inside the tile keeping its aspect ratio and centres it on
                    // black. For a 4000×3000 photo in a 480×270 tile, the height 360 exceeds 270,
                    // so it is drawn 270 high by 360 wide with padX 60.
                    float aspectRatio = (float)oldBitmapHeight / (float)oldBitmapWidth;
                    int widthToUse = newBitmapWidth;
                    int heightToUse = (int)(newBitmapWidth * aspectRatio);
                    if (heightToUse > newBitmapHeight)
                    {
                        heightToUse = newBitmapHeight;
                        widthToUse = (int)(heightToUse / aspectRatio);
                    }

                    int padX = 0;
                    if (widthToUse < newBitmapWidth)
                    {
                        padX = (int)((newBitmapWidth - widthToUse) / 2.0);
                    }

                    int padY = 0;
                    if (heightToUse < newBitmapHeight)
                    {
                        padY = (int)((newBitmapHeight - heightToUse) / 2.0);
                    }

                    photoGraphics.DrawImage(photo, new Rectangle(padX, padY, widthToUse, heightToUse));
                    photoGraphics.Dispose();
                    // The source photo is released once drawn; only the scaled tile is kept.
                    photo.Dispose();

                    photoUiElement.forceRefresh = true;
                    // With animation on, a freshly loaded photo starts the fade-in by resetting
                    // the shared start time and setting showing.
                    if(animationEnabled)
                    {
                        animationStartTime = DateTime.Now;
                        showing = true;
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Fade length in milliseconds, used for both fade-out and fade-in.
        /// </summary>
        private int animationDuration = 1000;
        private bool animationEnabled = false;
        private bool showing = false;
        private bool hiding = false;

        /// <summary>
        /// Returns true every frame while a fade runs; otherwise it returns true only at the moment
        /// the switch time has passed.
        /// </summary>
        public bool NeedsRendering()
        {
            if(animationEnabled)
            {
                if (showing || hiding)
                {
                    return true;
                }
            }

            if (nextPhotoAt < DateTime.Now)
            {
                // With animation on, only the fade-out starts here, and the move and load happen
                // in GetRenderList once it completes; without animation, the switch happens
                // immediately.
                if(animationEnabled)
                {
                    animationStartTime = DateTime.Now;
                    hiding = true;
                }
                else
                {
                    Random rng = new Random((DateTime.Now.Millisecond * DateTime.Now.Second) * DateTime.Now.Minute);

                    photoUiElement.relativeRect.X = rng.Next(70);

                    photoUiElement.relativeRect.Y = rng.Next(70);

                    PickNextPhoto();
                }
                // The next switch is ten seconds from now, so with animation on, both one-second
                // fades fall inside that interval.
                nextPhotoAt = DateTime.Now.AddSeconds(10);
                return true;                
            }

            return false;
        }

        /// <summary>
        /// The backdrop is added first and the tile second, so the tile draws on top.
        /// </summary>
        public List<UiElement> GetRenderList()
        {
            List<UiElement> UiElements = new List<UiElement>();

            UiElements.Add(blackUiElement);
            UiElements.Add(photoUiElement);

            if (animationEnabled)
            {
                if (photoUiElement.overrides == null) photoUiElement.overrides = new ElementOverrides();
                TimeSpan ts = new TimeSpan(DateTime.Now.Ticks - animationStartTime.Ticks);
                // Once a full duration has passed, the end of a fade-out moves the tile by up to
                // 74 on each axis and loads the next photo, which restarts the clock for the
                // fade-in. The end of a fade-in removes the overrides so the tile draws fully
                // opaque.
                if (ts.TotalMilliseconds > animationDuration)
                {
                    if(hiding)
                    {
                        hiding = false;

                        Random rng = new Random((DateTime.Now.Millisecond * DateTime.Now.Second) * DateTime.Now.Minute);

                        photoUiElement.relativeRect.X = rng.Next(75);

                        photoUiElement.relativeRect.Y = rng.Next(75);

                        PickNextPhoto();
                    }
                    else
                    {
                        photoUiElement.overrides = null;
                        showing = false;
                        hiding = false;
                    }
                }

                if(showing)
                {
                    // Alpha rises linearly during fade-in, so 500 ms gives 127; during fade-out it
                    // falls, so 250 ms gives 255-63 = 192.
                    photoUiElement.overrides.alpha = (int)((255f / animationDuration) * ts.TotalMilliseconds);    
                }
                else if(hiding)
                {
                    photoUiElement.overrides.alpha = 255 - (int)((255f / animationDuration) * ts.TotalMilliseconds);
                }
                
            }

            return UiElements;
        }

        /// <summary>
        /// Every click, double-click, key press or mouse move calls ActivatePopup(null) and reports
        /// the input as handled; the mouse wheel is ignored.
        /// </summary>
        public bool OnClick(PointF location)
        {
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

        #endregion

        #region IDisposable Members

        public void Dispose() 
        {            
        }

        #endregion
    }
}
