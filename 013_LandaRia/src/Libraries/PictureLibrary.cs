/*
 * Shows a browsable list of pictures from the configured directories and opens a chosen picture
 * full screen, scaled to fit and letterboxed on a screen-sized bitmap. Activating a list item
 * loads the file, applies its EXIF orientation and draws it. While a picture is shown, the arrow
 * keys rotate it or step to the next or previous picture by moving the list selection and
 * replaying Enter, and Escape returns to the list. With animation enabled, two elements alternate:
 * the new picture is drawn into the spare one, faded in over the current one by GetRenderList, and
 * the two are swapped when the fade ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Xml;
using System.IO;
using System.Text.RegularExpressions;
using NorveRix.Controls;
using NorveRix;
using NorveRix.EXIF;
using LandaRia.Utility.Direct3DHelper;

namespace LandaRia.Libraries
{
    public class PictureLibrary : BaseLibrary, IEventNotification
    {
        /// <summary>
        /// Length of the cross-fade in milliseconds, so alpha rises by 255/250 ≈ 1.02 per
        /// millisecond.
        /// </summary>
        int animationDurationMS = 250;
                   
        /// <summary>
        /// True while a picture fills the screen instead of the list; it switches rendering, key
        /// handling and the slideshow counter.
        /// </summary>
        bool showingPicture = false;        
        /// <summary>
        /// Start of the running fade; DateTime.MinValue means no fade is in progress, which is what
        /// NeedsRendering and GetRenderList test for.
        /// </summary>
        DateTime animationStartTime = DateTime.Now;
        UiElement pictureElement;
        UiElement nextPictureElement;
        UiStatic uiSlideShowPosition;
        /// <summary>
        /// Full-size decoded source of the shown picture, kept so the rotation keys can redraw from
        /// it rather than from the scaled bitmap; it is released when the next picture is opened.
        /// </summary>
        Image currentImage = null;

        private bool animationEnabled = false;
        private bool animating = false;

        public override void Dispose()
        {
            base.Dispose();

            if (pictureElement != null) pictureElement.Dispose();
            if (nextPictureElement != null) nextPictureElement.Dispose();
        }

        public override string GetName()
        {
            return "Pictures";
        }

        public override string GetDescription()
        {
            return "View photos in your photo library";
        }

        public override string[] GetButtonList()
        {
            string[] buttons = { "Back", "View" };
            return buttons;
        }

        protected override bool RequiresPreviewAutoRotation()
        {
            return true;
        }

        /// <summary>
        /// Keeps requesting frames while a refresh is pending or a fade is running, so the fade
        /// advances without any other trigger.
        /// </summary>
        public override bool NeedsRendering()
        {
            bool needsRendering = base.NeedsRendering();

            if (pictureElement != null && pictureElement.forceRefresh) needsRendering = true;
            if (pictureElement != null && animationEnabled && animationStartTime != DateTime.MinValue) needsRendering = true;

            return needsRendering;
        }

        /// <summary>
        /// In picture mode the list holds the current picture, the fading picture above it, then
        /// the position overlay; otherwise it is the base list view.
        /// </summary>
        public override List<UiElement> GetRenderList()
        {
            List<UiElement> uiElements = new List<UiElement>();

            if (showingPicture)
            {
                uiElements.Add(pictureElement);                

                if (animationEnabled && animationStartTime != DateTime.MinValue)
                {
                    if (nextPictureElement.overrides == null) nextPictureElement.overrides = new ElementOverrides();
                    TimeSpan ts = new TimeSpan(DateTime.Now.Ticks - animationStartTime.Ticks);
                    // Alpha grows linearly with elapsed time and is capped at 255; for example,
                    // 125 ms into the 250 ms fade gives (255/250)*125 = 127.
                    nextPictureElement.overrides.alpha = (int)((255.0 / animationDurationMS) * ts.TotalMilliseconds);
                    if (nextPictureElement.overrides.alpha > 255) nextPictureElement.overrides.alpha = 255;
                    // When the fade is over, clearing the start time ends it, and the swap makes
                    // the freshly drawn picture the base element so the old bitmap becomes the
                    // spare that the next load overwrites; the new picture is also added on top
                    // for this last frame.
                    if (ts.TotalMilliseconds > animationDurationMS)
                    {
                        animationStartTime = DateTime.MinValue;

                        UiElement tempElement = pictureElement;
                        pictureElement = nextPictureElement;
                        nextPictureElement = tempElement;
                        uiElements.Add(pictureElement);
                    }
                    else
                    {                        
                        uiElements.Add(nextPictureElement);
                    }
                }

                uiElements.AddRange(uiSlideShowPosition.GetRenderList());
            }
            else
            {
                uiElements = base.GetRenderList();
            }

            return uiElements;
        }
        
        protected override void Initialise()
        {
            initialised = true;
                
            // The animation flag defaults to true when the setting is absent; registering as a
            // listener lets Notify pick up later changes.
            animationEnabled = SettingsHelper.GetInstance().GetSetting("/Settings/General/EnableAnimation", true);
            EventBus.GetInstance().AddListener(this);

            skinHelper = new SkinHelper("Pictures\\Pictures.xml");
            uiList = new UiList(this, "View", "Item", new Hashtable(), skinHelper, UiList.ViewMode.Thumbnails);

            uiSlideShowPosition = new UiStatic("SlideshowPosition", new Hashtable(), skinHelper);

            // Each Directory child supplies one root: its name attribute is the display key and
            // its text is the path, normalised to end in a backslash, so "C:\Photos" becomes
            // "C:\Photos\".
            XmlNode directoriesNode = SettingsHelper.GetInstance().GetSettingsNode("/Settings/LibraryDirectories/PictureLibrary");
            foreach (XmlNode node in directoriesNode)
            {
                if (node.Name == "Directory")
                {
                    string key = node.Attributes["name"].InnerText;
                    string value = node.InnerText;

                    if (!value.EndsWith("\\")) value += "\\";

                    directoryRootNames.Add(key);
                    directoryRoots[key] = value;
                }
            }

            // With exactly one root, the listing opens inside it instead of offering a choice of
            // roots.
            if (directoryRoots.Count == 1)
            {
                currentDirectory = directoryRoots[directoryRootNames[0]];
            }

            // The extensions attribute of the same settings node is compiled as a regular
            // expression pattern, not read as a plain list.
            extensionRegEx = new Regex(directoriesNode.Attributes["extensions"].InnerText);
            base.Initialise();
            LoadList();
        }

        /// <summary>
        /// Scales sourceImage to the largest size that fits the target while keeping its aspect
        /// ratio, centres it and leaves black margins; the target size is read from pictureElement,
        /// whose bitmap was created at the same screen size as the spare's. Example: a 4000×3000
        /// photo on 1920×1080 has aspect 0.75; the fitted height 1440 exceeds 1080, so the height
        /// becomes 1080 and the width 1080/0.75 = 1440, centred with padX (1920-1440)/2 = 240 and
        /// padY 0.
        /// </summary>
        private void LoadImage(UiElement element, Image sourceImage)
        {
            Graphics photoGraphics = Graphics.FromImage(element.image);
            photoGraphics.Clear(Color.Black);

            int oldBitmapHeight = sourceImage.Height;
            int oldBitmapWidth = sourceImage.Width;
            int newBitmapHeight = pictureElement.image.Height;
            int newBitmapWidth = pictureElement.image.Width;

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

            photoGraphics.DrawImage(sourceImage, new Rectangle(padX, padY, widthToUse, heightToUse));
            photoGraphics.Dispose();
        }
            
        public override void ActivateItem(UiList.ListObject selectedObject)
        {
            base.ActivateItem(selectedObject);

            // Only entries whose @type is "item" open a picture; any other entry gets just the
            // base handling above.
            if ((string)selectedObject.properties["@type"] == "item")
            {
                // The elements are created when the first picture is opened, each with its own
                // bitmap at the current screen size.
                if (pictureElement == null)
                {
                    pictureElement = new UiElement("picture-preview", new RectangleF(0, 0, 100, 100), new Bitmap((int)SkinHelper.GetScreenSize().Width, (int)SkinHelper.GetScreenSize().Height));

                    // The second element exists only if animation is on; a settings reload that
                    // enables animation creates it. Every later use of it is guarded by animationEnabled.
                    if (animationEnabled)
                    {
                        nextPictureElement = new UiElement("picture-preview", new RectangleF(0, 0, 100, 100), new Bitmap((int)SkinHelper.GetScreenSize().Width, (int)SkinHelper.GetScreenSize().Height));
                    }                    
                }
                // The previous source is released before the next load, so only one full-size
                // image is held at a time.
                if (currentImage != null) currentImage.Dispose();
                currentImage = null;
                string file = (string)selectedObject.properties["@file"];                
                try
                {
                    // If the file is missing or cannot be decoded, the outer catch logs the error
                    // and leaves showingPicture and the displayed elements as they were.
                    currentImage = Image.FromFile(file);
                    try
                    {
                        // EXIF orientation 6 is turned 90° clockwise and 8 by 270°; any other
                        // value, or any failure reading the tag, leaves the picture unrotated.
                        NorveRix.EXIF.EXIFextractor exif = new NorveRix.EXIF.EXIFextractor(file, "\r", "");
                        Logger.Debug("File: " + file + "  Orientation: " + exif["Orientation"]);
                        String orientation = exif["Orientation"].ToString();
                        if (orientation == "6")
                        {
                            currentImage.RotateFlip(RotateFlipType.Rotate90FlipNone);
                        }
                        else if (orientation == "8")
                        {
                            currentImage.RotateFlip(RotateFlipType.Rotate270FlipNone);
                        }
                    }
                    catch
                    {
                    }

                    // With animation on, the picture goes into the spare element and fades in over
                    // the current one; without it, the current element is overwritten directly.
                    UiElement element = pictureElement;
                    if(animationEnabled)
                    {
                        element = nextPictureElement;
                    }
                    LoadImage(element, currentImage);
                    // The counter is refreshed here only when entering picture mode; Left and
                    // Right refresh it themselves after stepping.
                    if (!showingPicture) UpdateSlideshowPosition();
                    showingPicture = true;                    
                    element.forceRefresh = true;
                    if(animationEnabled)
                    {
                        animationStartTime = DateTime.Now;
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Unexpected error loading picture: " + e.ToString());
                }
            }
        }

        /// <summary>
        /// Counts only ListItem entries and records the 1-based rank of the selected one; for
        /// [folder, folder, item, item, item] with selection index 3, the overlay reads "2/3". A
        /// selection that is not a ListItem leaves the position at 0.
        /// </summary>
        private void UpdateSlideshowPosition()
        {
            List<UiList.ListObject> listObjects = uiList.GetListObjects();

            int selectionIndex = uiList.GetSelectionIndex();

            int maxPhotos = 0;
            int currentPhotoPosition = 0;

            int index = 0;
            foreach (UiList.ListObject listObject in listObjects)
            {
                if (listObject is UiList.ListItem)
                {
                    maxPhotos++;
                    if (index == selectionIndex) currentPhotoPosition = maxPhotos;
                }
                index++;
            }

            Hashtable settings = new Hashtable();
            settings["@position"] = currentPhotoPosition + "/" + maxPhotos;
            uiSlideShowPosition.Args = settings;
        }

        /// <summary>
        /// While a picture is shown, Escape, Up and Down are always consumed, and Left and Right
        /// only when a step happened; every other key, and every key in list mode, goes to the base
        /// handler.
        /// </summary>
        public override bool OnKeyDown(KeyEventArgs e)
        {
            if (showingPicture)
            {
                if (e.KeyCode == Keys.Escape)
                {
                    showingPicture = false;
                    return true;
                }

                if (e.KeyCode == Keys.Up)
                {                    
                    if (currentImage == null) return true;
                    // Rotation is applied to the kept source image, so presses accumulate and four
                    // presses return it to the start; Down below turns it the other way.
                    currentImage.RotateFlip(RotateFlipType.Rotate90FlipNone);
                    UiElement element = pictureElement;
                    if (animationEnabled)
                    {
                        element = nextPictureElement;
                    }
                    LoadImage(element, currentImage);
                    element.forceRefresh = true;
                    if (animationEnabled)
                    {
                        animationStartTime = DateTime.Now;
                    }
                    return true;
                }
                if (e.KeyCode == Keys.Down)
                {                    
                    if (currentImage == null) return true;
                    currentImage.RotateFlip(RotateFlipType.Rotate270FlipNone);
                    UiElement element = pictureElement;
                    if (animationEnabled)
                    {
                        element = nextPictureElement;
                    }
                    LoadImage(element, currentImage);
                    element.forceRefresh = true;
                    if (animationEnabled)
                    {
                        animationStartTime = DateTime.Now;
                    }
                    return true;
                }

                if (e.KeyCode == Keys.Left)
                {
                    bool eventHandled = false;

                    List<UiList.ListObject> listObjects = uiList.GetListObjects();

                    int selectionIndex = uiList.GetSelectionIndex();
                    // Stepping stops at the start of the list or at a neighbour that is not a
                    // ListItem, such as a folder entry; the key then reports unhandled and does
                    // not reach the base handler.
                    if (selectionIndex > 0 && listObjects[selectionIndex - 1] is UiList.ListItem)
                    {
                        eventHandled = true;
                        selectionIndex--;
                        uiList.SetSelectionIndex(selectionIndex);
                        // Selecting the neighbour and sending Enter to the list opens it through
                        // the list's own activation path; the counter is updated afterwards.
                        uiList.OnKeyDown(new KeyEventArgs(Keys.Enter));
                        UpdateSlideshowPosition();
                    }

                    return eventHandled;
                }

                if (e.KeyCode == Keys.Right)
                {
                    bool eventHandled = false;

                    List<UiList.ListObject> listObjects = uiList.GetListObjects();

                    int selectionIndex = uiList.GetSelectionIndex();
                    // Mirrors Left in the other direction; the bound check keeps the index inside
                    // the list.
                    if (selectionIndex + 1 < listObjects.Count && listObjects[selectionIndex + 1] is UiList.ListItem)
                    {
                        eventHandled = true;
                        selectionIndex++;
                        uiList.SetSelectionIndex(selectionIndex);
                        uiList.OnKeyDown(new KeyEventArgs(Keys.Enter));
                        UpdateSlideshowPosition();
                    }

                    return eventHandled;
                }
            }
            return base.OnKeyDown(e);
        }

        public override bool RequiresFixedAspectPreview()
        {            
            return true;
        }

        #region IEventNotification Members

        /// <summary>
        /// On RELOAD_SETTINGS the animation flag is reread. If animation has just been enabled
        /// after the first picture created only one element, the spare is created now and the fade
        /// state is cleared, so no fade of a blank bitmap starts. Turning animation off keeps the
        /// spare but stops using it.
        /// </summary>
        public void Notify(string eventName, object eventArg)
        {
            if (eventName == "RELOAD_SETTINGS")
            {                
                animationEnabled = SettingsHelper.GetInstance().GetSetting("/Settings/General/EnableAnimation", true);
                if (animationEnabled && pictureElement != null && nextPictureElement == null)
                {
                    nextPictureElement = new UiElement("picture-preview", new RectangleF(0, 0, 100, 100), new Bitmap((int)SkinHelper.GetScreenSize().Width, (int)SkinHelper.GetScreenSize().Height));
                    animationStartTime = DateTime.MinValue;
                }
            }
        }

        #endregion
    }
}
