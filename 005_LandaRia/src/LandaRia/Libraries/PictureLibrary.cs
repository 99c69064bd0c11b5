/*
 * Lists pictures from the directories named in settings and shows a chosen one full screen, with
 * an optional cross-fade and a timed slideshow. Initialise reads the roots and builds one regex
 * for pictures and videos, then the base class fills the list. ActivateItem either hands a video
 * to the plugin player or scales the picture into a screen-sized element. GetRenderList draws that
 * element instead of the list while showingPicture is set, fading the new element in over the old
 * one and swapping them when the fade ends. OnKeyDown steps through the list with Left and Right,
 * and NeedsRendering drives the slideshow by sending itself Right when the timer expires, so all
 * of these share the picture and slideshow fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Drawing;
using System.Diagnostics;
using NorveRix;
using NorveRix.Controls;
using LandaRia.Utility;
using SkiaSharp;

namespace LandaRia.Libraries
{
	public class PictureLibrary : BaseLibrary, IEventNotification
	{
		/// <summary>
		/// True while a picture fills the screen; it switches GetRenderList and OnKeyDown from list
		/// mode to picture mode, and only the Escape handling clears it.
		/// </summary>
		private bool showingPicture = false;
		/// <summary>
		/// Screen-sized element currently on show, created on the first picture activation; when
		/// animation is on it swaps roles with nextPictureElement after each fade.
		/// </summary>
		private UiElement pictureElement = null;

		// Members used for slideshow mode
		private int selectionBeforeSlideShow = -1;
		/// <summary>
		/// List selection and scroll position saved when a folder slideshow replaces the browse
		/// list; -1 means there is nothing to restore on Escape.
		/// </summary>
		private int visibleBeforeSlideShow = -1;
		/// <summary>
		/// Time at which NeedsRendering next advances the slideshow; Pause pushes it a day ahead.
		/// </summary>
		private DateTime nextSlideShowPictureTime = DateTime.MinValue;
		
		// Used for animation
		private UiElement nextPictureElement = null;
		/// <summary>
		/// Fade length: the incoming element's alpha rises by 255/250 per millisecond, so it is 127
		/// at 125 ms and is clamped to 255 past 250 ms.
		/// </summary>
		private int animationDurationMS = 250;
		/// <summary>
		/// Start of the current fade; DateTime.MinValue marks that no fade is running.
		/// </summary>
		private DateTime animationStartTime = DateTime.Now;
		/// <summary>
		/// Shows the 1-based picture number over the picture count, as filled in by
		/// UpdateSlideshowPosition.
		/// </summary>
		private UiStatic uiSlideShowPosition = null;

		/// <summary>
		/// Set once a play command leaves a picture showing; cleared by Escape in picture mode and
		/// by Activate.
		/// </summary>
		private bool doingSlideShow = false;

		/// <summary>
		/// Matches video file names, so that activation plays them instead of drawing them and
		/// Left/Right skip over them.
		/// </summary>
		protected Regex videoExtensionRegEx;

		// Used to cache image
		SKBitmap currentImage = null;

		/// <summary>
		/// Read from settings in Initialise and again on RELOAD_SETTINGS.
		/// </summary>
		private bool animationEnabled = false;
		private bool animating = false;

        /// <summary>
        /// Releases both screen-sized picture elements after the base cleanup; either may still be
        /// null if no picture was shown or animation was off.
        /// </summary>
        public override void Dispose()
		{
			base.Dispose ();

			if (pictureElement != null)
			{
				pictureElement.Dispose();
			}
			if (nextPictureElement != null)
			{
				nextPictureElement.Dispose();
			}
		}

		/// <summary>
		/// If the slideshow flag is still set, the slideshow list has replaced the browse list, so
		/// the list is reloaded with LoadList(false) before the flag is cleared.
		/// </summary>
		public override void Activate()
		{
			base.Activate ();

			if (doingSlideShow)
			{
				doingSlideShow = false;
				LoadList(false);
			}

			doingSlideShow = false;
		}

		/// <summary>
		/// Undoes any screensaver block that a slideshow set, so leaving the library doesn't leave
		/// the screensaver blocked.
		/// </summary>
		public override void Deactivate()
		{
			PluginHelperFactory.GetPluginHelper().UnBlockScreenSaver();
			base.Deactivate ();
		}

		public override String GetName()
		{
			return "Pictures";
		}

        public override String GetDescription()
        {
            return "View photos in your photo library";
        }

        public override string[] GetButtonList()
        {
            return new string[] { "Back", "View" };
        }


        protected override bool RequiresPreviewAutoRotation()
        {
            return true;
        }

		/// <summary>
		/// Adds picture-mode reasons to the base refresh check. The slideshow also advances here,
		/// so it only ticks while the host keeps polling this method.
		/// </summary>
		public override bool NeedsRendering()
		{
			bool needsRefresh = base.NeedsRendering ();

			// If we're showing the picture, trigger refresh, because we might have background changing
			// animations
			if (pictureElement != null && pictureElement.forceRefresh)
			{
				needsRefresh = true;
			}

			// If we're animating trigger refresh
			if (pictureElement != null && animationEnabled && animationStartTime != DateTime.MinValue)
			{
				needsRefresh = true;
			}

			// If we're doing a slideshow, check if we need to show the next image
			if (doingSlideShow)
			{
				// Advances by sending Right through OnKeyDown, which leaves picture mode instead
				// when the list end is reached; the next deadline comes from SlideshowDelay, 5000
				// ms by default.
				if (nextSlideShowPictureTime < DateTime.Now)
				{
					OnKeyDown (new KeyEventArgs(Keys.Right));
					nextSlideShowPictureTime = DateTime.Now.AddMilliseconds(SettingsHelper.GetInstance().GetSetting("/Settings/General/SlideshowDelay", 5000));
					TalneNia.Utility.PowerManagement.GetInstance().PreventMonitorStandby();
				}
			}
			return needsRefresh;
		}

		/// <summary>
		/// In picture mode the list is replaced by the picture, the fading element and the position
		/// text; otherwise the base list is drawn.
		/// </summary>
		public override List<UiElement> GetRenderList()
		{
			List<UiElement> renderList = new List<UiElement>();

			if (showingPicture)
			{
				renderList.Add (pictureElement);
				if (animationEnabled && animationStartTime != DateTime.MinValue)
				{
					if (((UiElement)nextPictureElement).overrides == null)
					{
						((UiElement)nextPictureElement).overrides = new ElementOverrides();
					}
					// Elapsed fade time sets the alpha of the incoming element, which is drawn on
					// top of the old one.
					TimeSpan span = new TimeSpan(DateTime.Now.Ticks-animationStartTime.Ticks);
					((ElementOverrides)((UiElement)nextPictureElement).overrides).alpha = (int)((255d/animationDurationMS)*span.TotalMilliseconds);

					if (((ElementOverrides)((UiElement)nextPictureElement).overrides).alpha > 255)
					{
						((ElementOverrides)((UiElement)nextPictureElement).overrides).alpha = 255;
					}
					// When the fade ends the elements swap, so the new picture becomes
					// pictureElement and the old one is reused as the next load target; the new
					// picture is added after the old one, so it still draws on top in this frame.
					if (span.TotalMilliseconds > animationDurationMS)
					{
						// Finished...swap picture and nextpicture, and remove overlay on second
						animationStartTime = DateTime.MinValue;
						UiElement temp = pictureElement;
						pictureElement = nextPictureElement;
						nextPictureElement = temp;
						renderList.Add (pictureElement);
					}
					else
					{
						renderList.Add (nextPictureElement);
					}
				}
				renderList.AddRange(uiSlideShowPosition.GetRenderList());
			}
			else
			{
				renderList = base.GetRenderList();
			}
			return renderList;
		}

		/// <summary>
		/// Roots and extension patterns are only read when no directory roots exist yet; then the
		/// base initialises and the list is filled.
		/// </summary>
		protected override void Initialise()
		{
			initialised = true;
			
			animationEnabled = SettingsHelper.GetInstance().GetSetting("/Settings/General/EnableAnimation", true);
			EventBus.GetInstance().AddListener(NorveRix.Utility.SessionHelper.GetSID(), this);

			skinHelper = new SkinHelper("Pictures\\pictures.xml");			
			uiList = new UiList (this, "View", "Item", new Hashtable(), skinHelper, NorveRix.Controls.UiList.ViewMode.COVERS);
			uiSlideShowPosition = new UiStatic ("SlideshowPosition", new Hashtable(), skinHelper);

			

			// Load list and other settings
			if (directoryRoots.Count == 0)
			{
                foreach (XmlNode node1 in SettingsHelper.GetInstance().GetSettingsNode("/Settings/LibraryDirectories/PictureLibrary"))
					{
					if (node1.Name == "Directory")
					{
						// Each Directory entry needs a name attribute; the name is the key into
						// directoryRoots, and directoryRootNames keeps the order of the entries.
						string name = node1.Attributes["name"].InnerText;
						string directory = node1.InnerText;

						// Make sure directory entry ends with directory separator
						if (!directory.EndsWith(Path.DirectorySeparatorChar.ToString()))
						{
							directory += Path.DirectorySeparatorChar.ToString();
						}

						directoryRootNames.Add (name);
						directoryRoots[name] = directory;
					}
				}
				// If only 1 directory set current to that directory
				if (directoryRoots.Count == 1)
				{
					currentDirectory = directoryRoots[directoryRootNames[0]];
				}

				XmlNode picNode = SettingsHelper.GetInstance().GetSettingsNode("/Settings/LibraryDirectories/PictureLibrary");
				String picExtensions = picNode.Attributes["extensions"].InnerText;

				XmlNode vidNode = SettingsHelper.GetInstance().GetSettingsNode("/Settings/LibraryDirectories/VideoLibrary");
				String videoExtensions = vidNode.Attributes["extensions"].InnerText;
				videoExtensionRegEx = new Regex(videoExtensions);

				// Splices the video pattern, minus its leading "^.+\.(" text, into the picture
				// pattern in place of its ")$" text, so that one regex drives the browse list for
				// both kinds of file.
				String refinedExtensions = picExtensions.Replace(")$", videoExtensions.Replace(@"^.+\.(", ""));
				extensionRegEx = new Regex (refinedExtensions);
			}

			base.Initialise ();

			// Display current list
			LoadList ();
		}	

		protected override void LoadList()
		{
			Logger.Debug ("LoadList()@1");

			base.LoadList();

			Logger.Debug ("LoadList()@2");
		}
		
		/// <summary>
		/// Draws sourceImage into the element's bitmap on black, scaled to pictureElement's size
		/// with its aspect kept and centred. For example, a 4000x3000 picture on 1920x1080 first
		/// scales to 1920x1440, which is too tall, so it becomes 1440x1080 at x 240, y 0.
		/// </summary>
		private void LoadImage (UiElement element, SKBitmap sourceImage)
		{
			using (SKCanvas e = new SKCanvas(element.image))
			{
				e.Clear(SKColors.Black);

				// Now work out proportional size image to draw inside the window
				int sourceImageHeight = sourceImage.Height;
				int sourceImageWidth = sourceImage.Width;
				int screenWidth = pictureElement.image.Width;
				int screenHeight = pictureElement.image.Height;

				// Maintain image aspect while scaling to window width
				float ratio = (float)sourceImageHeight/(float)sourceImageWidth;
				int imageWidth = screenWidth;
				int imageHeight = (int)(screenWidth*ratio);

				// If the height is too large, scale to screen height instead
				if (imageHeight > screenHeight)
				{
					imageHeight = screenHeight;
					imageWidth = (int)(imageHeight/ratio);
				}

				// Now center position to screen
				int xPos = 0;
				if (imageWidth < screenWidth)
				{
					xPos = (int)((screenWidth-imageWidth)/2);
				}
				int yPos = 0;
				if (imageHeight < screenHeight)
				{
					yPos = (int)((screenHeight-imageHeight)/2);
				}
				e.DrawBitmap(sourceImage, SkinHelper.FromRect(xPos, yPos, imageWidth, imageHeight));
			}

		}

		/// <summary>
		/// Only entries typed item are shown. The screen-sized elements are created lazily here,
		/// and with animation on the new picture is drawn into nextPictureElement so that
		/// GetRenderList can fade it in.
		/// </summary>
		public override void ActivateItem(UiList.ListObject selectedObject)
		{
			base.ActivateItem (selectedObject);

			if ((String)selectedObject.properties["@type"] == "item")
			{
				// Load image from file
				if (pictureElement == null)
				{
					pictureElement = new UiElement ("picture-preview", new RectangleF (0, 0, 100, 100), new SKBitmap((int)SkinHelper.GetScreenSize().Width, (int)SkinHelper.GetScreenSize().Height));
					if (animationEnabled)
					{
						nextPictureElement = new UiElement ("picture-preview", new RectangleF (0, 0, 100, 100), new SKBitmap((int)SkinHelper.GetScreenSize().Width, (int)SkinHelper.GetScreenSize().Height));
					}
				}
				if (currentImage != null)
				{
					currentImage.Dispose();
				}
				currentImage = null;

				String fileName = (String)selectedObject.properties["@file"];
				try
				{
					// Videos are handed to the plugin player and don't enter picture mode.
					if (videoExtensionRegEx.IsMatch(fileName))
					{
						PluginHelperFactory.GetPluginHelper().PlayVideoFile(fileName);
					}
					else
					{
						currentImage = SKBitmap.FromImage(SKImage.FromEncodedData(fileName));
						UiElement currentPictureElement = pictureElement;
						if (animationEnabled)
						{
							currentPictureElement = nextPictureElement;
						}
						LoadImage (currentPictureElement, currentImage);
						// Left and Right update the position text themselves, so here it is only
						// set on entering picture mode.
						if (!showingPicture)
						{
							UpdateSlideshowPosition();
						}
						showingPicture = true;
						currentPictureElement.forceRefresh = true;

						if (PluginHelperFactory.GetPluginHelper().IsInsetVisible())
						{
							PluginHelperFactory.GetPluginHelper().HideInset();
						}

						if (animationEnabled)
						{
							animationStartTime = DateTime.Now;
						}
					}
				}
				catch (Exception e)
				{
					Logger.Error("Unexpected error loading picture: " + e.ToString());
				}
			}
		}	

		/// <summary>
		/// Counts only ListItem entries, so folders don't shift the numbering. With [folder, item,
		/// item, item] and selection 2 the text is 2/3, and a selected folder gives 0 as the
		/// number.
		/// </summary>
		private void UpdateSlideshowPosition()
		{
			List<UiList.ListObject> objectList = uiList.GetListObjects();
			int selection = uiList.GetSelectionIndex();

			int position = 0;
			int positionNumber = 0;

			int count = 0;
			// Work out position of this item
			foreach (UiList.ListObject o in objectList)
			{
				// Only count items to match top-level position
				if (o is UiList.ListItem)
				{
					position++;
					if (count == selection)
					{
						positionNumber = position;
					}
				}
				count++;
			}

			Hashtable args = new Hashtable();
			args["@position"] = positionNumber + "/" + position;
			uiSlideShowPosition.Args = args;
		}

		/// <summary>
		/// Collects matching files depth first, putting each subdirectory's files before the
		/// directory's own files; matching tests the lower-cased path against the combined picture
		/// and video regex.
		/// </summary>
		List<String> GetNestedFiles(String directory)
		{
			List<String> files = new List<String>();

			// Nested call directories first
			foreach (String nestedDir in Directory.GetDirectories(directory))
			{
				files.AddRange (GetNestedFiles(nestedDir));
			}

			foreach (String aFile in Directory.GetFiles(directory))
			{
				Match m = extensionRegEx.Match (aFile.ToLower());
				if (m.Success)
				{
					files.Add (aFile);
				}
			}

			return files;
		}

		/// <summary>
		/// Replaces the list with every matching file under directory, after saving the old
		/// selection; it returns false and leaves the list untouched when there are none. ".."
		/// stands for the current directory.
		/// </summary>
		private bool LoadSlideshowList(String directory)
		{
			if (directory == "..")
			{
				directory = currentDirectory;
			}

			List<String> files = GetNestedFiles(directory);

			if (files.Count > 0)
			{
				// Save current selection and inset list then do a start 
				selectionBeforeSlideShow = uiList.GetSelectionIndex();
				visibleBeforeSlideShow = uiList.GetVisibleIndex();

				// Create object list from files
				List <UiList.ListObject>objectList = new List<UiList.ListObject>();
				foreach (String aFile in files)
				{
					UiList.ListItem li = new UiList.ListItem();
					li["@name"] = Path.GetFileNameWithoutExtension(aFile);
					li["@name2"] = Path.GetFileNameWithoutExtension(aFile);
					if (!hideExtensions)
					{
						li["@name"] = Path.GetFileName(aFile);
						li["@name2"] = Path.GetFileName(aFile);
					}
					li["@file"] = aFile;
					// Entries keep the browsed directory, not each file's own subfolder.
					li["@directory"] = currentDirectory;
					li["@previewImage"] = this;
					li["@type"] = "item";
					li["@callbackOnRender"] = this;
					li["@isFolder"] = false;
					li["@isItem"] = true;
					objectList.Add (li);
				}			
			
				uiList.SetListObjects (objectList, 0);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Play commands start or advance the slideshow and Pause holds it. In picture mode,
		/// Escape, Left and Right are handled here, and everything else falls through to the base
		/// handler.
		/// </summary>
		public override bool OnKeyDown(KeyEventArgs e)
		{
			if (CommandHelper.GetInstance().GetCommand ("VideoPlayback", e) == "Play" || CommandHelper.GetInstance().GetCommand ("VideoPlayback", e) == "PausePlay")
			{
				if (!showingPicture)
				{
					// Selected item, make sure its a file, then set slideshow to start (if not already)
					UiList.ListObject selectedObject = uiList.GetSelectedObject();
					if (selectedObject != null && (String)selectedObject.properties["@type"] == "item")
					{
						// In this case we want to reset position of list to wherever we're showing 
						// the images
						selectionBeforeSlideShow = -1;
						visibleBeforeSlideShow = -1;

						// Return goes back through this method, and with no picture showing it
						// reaches the base handler.
						OnKeyDown (new KeyEventArgs(Keys.Return));
						nextSlideShowPictureTime = DateTime.Now.AddMilliseconds(SettingsHelper.GetInstance().GetSetting("/Settings/General/SlideshowDelay", 5000));
					}
					else if (selectedObject != null && (String)selectedObject.properties["@type"] == "container")
					{
						// A folder slideshow runs over all matching files beneath that folder.
						if (LoadSlideshowList((String)selectedObject.properties["@directory"]))
						{
							OnKeyDown (new KeyEventArgs(Keys.Return));
							nextSlideShowPictureTime = DateTime.Now.AddMilliseconds(SettingsHelper.GetInstance().GetSetting("/Settings/General/SlideshowDelay", 5000));
						}
					}
				}
				else
				{
					// Move to next image
					OnKeyDown (new KeyEventArgs(Keys.Right));
					nextSlideShowPictureTime = DateTime.Now.AddMilliseconds(SettingsHelper.GetInstance().GetSetting("/Settings/General/SlideshowDelay", 5000));
				}
				// The slideshow is only flagged if a picture actually came up, so not when the
				// selection was a video or failed to load.
				if (showingPicture)
				{
					doingSlideShow = true;
				
					PluginHelperFactory.GetPluginHelper().BlockScreenSaver();
				}
			}else if (doingSlideShow && CommandHelper.GetInstance().GetCommand ("VideoPlayback", e) == "Pause")
			{
				// Pause for a day to hold on desired picture
				nextSlideShowPictureTime = DateTime.Now.AddHours(24);
			}

			if (showingPicture)
			{
				if (e.KeyCode == Keys.Escape)
				{
					// Cancel out of showing picture and return to selection list
					showingPicture = false;

					if (doingSlideShow)
					{
						PluginHelperFactory.GetPluginHelper().UnBlockScreenSaver();
						doingSlideShow = false;

						// Restores the browse list that a folder slideshow replaced, together with
						// its selection and scroll position.
						if (selectionBeforeSlideShow != -1)
						{
							LoadList (false);
							uiList.SetSelectionIndex(selectionBeforeSlideShow);
							uiList.SetVisibleIndex(visibleBeforeSlideShow);
							selectionBeforeSlideShow = -1;
							visibleBeforeSlideShow = -1;
						}
					}
					ResetInset();
					return true;
				}
				else if (e.KeyCode == Keys.Left)
				{
					// Steps back until a picture is opened: folders are passed over, and video
					// entries are selected but not opened. Each step onto an item updates the
					// position text. Reaching the top sends Escape, which leaves picture mode; the
					// result is true if any item was stepped onto.
					bool retVal = false;
					bool selectedItem = false;
					while (!selectedItem)
					{
						List <UiList.ListObject>objects = uiList.GetListObjects();
						int selection = uiList.GetSelectionIndex();
						if (selection > 0)
						{
							// If the previous entry is not an item (e.g. a folder), the selection
							// moves past it without activating it.
							if (objects[selection-1] is UiList.ListItem)
							{
								retVal = true;
								selection--;
								uiList.SetSelectionIndex(selection);
								String file = (String)(objects[selection].properties["@file"]);
								// Check if file is a videoExtensionsRegEx, if so don't select, just move past it
								if (!videoExtensionRegEx.IsMatch(file))
								{
									uiList.OnKeyDown(new KeyEventArgs(Keys.Return));
									selectedItem = true;
								}
								UpdateSlideshowPosition();
							}
							else
							{
								selection--;
								uiList.SetSelectionIndex(selection);
							}
						}
						else
						{
							OnKeyDown(new KeyEventArgs(Keys.Escape));
							break;
						}
					}


					return retVal;
				}
				else if (e.KeyCode == Keys.Right)
				{
					// Works like Left, moving forward; reaching the end also sends Escape, which
					// is how a slideshow stops after its last picture.
					bool retVal = false;
					bool selectedItem = false;
					while (!selectedItem)
					{
						List <UiList.ListObject>objects = uiList.GetListObjects();
						int selection = uiList.GetSelectionIndex();
						if (selection + 1 < objects.Count)
						{
							// If the next entry is not an item, the selection moves past it
							// without activating it.
							if (objects[selection+1] is UiList.ListItem)
							{
								retVal = true;
								selection++;
								uiList.SetSelectionIndex(selection);
								String file = (String)(objects[selection].properties["@file"]);
								// Check if file is a videoExtensionsRegEx, if so don't select, just move past it
								if (!videoExtensionRegEx.IsMatch(file))
								{
									uiList.OnKeyDown(new KeyEventArgs(Keys.Return));
									selectedItem = true;
								}
								UpdateSlideshowPosition();
							}
							else
							{
								selection++;
								uiList.SetSelectionIndex(selection);
							}
						}
						else
						{
							OnKeyDown(new KeyEventArgs(Keys.Escape));
							break;
						}
					}

					return retVal;
				}
			}

			return base.OnKeyDown (e);
		}

		public override bool RequiresFixedAspectPreview()
		{
			return true;
		}
        /// <summary>
        /// On RELOAD_SETTINGS the animation flag is read again. If animation was turned on after a
        /// picture was shown, the missing second element is created and no fade is marked as
        /// running, so GetRenderList leaves it alone until the next load.
        /// </summary>
        public void Notify(String eventName, Object eventArg)
        {
			if (eventName == "RELOAD_SETTINGS")
			{
				animationEnabled = SettingsHelper.GetInstance().GetSetting("/Settings/General/EnableAnimation", true);
				if (animationEnabled && pictureElement != null && nextPictureElement == null)
				{
					nextPictureElement = new UiElement ("picture-preview", new RectangleF (0, 0, 100, 100), new SKBitmap((int)SkinHelper.GetScreenSize().Width, (int)SkinHelper.GetScreenSize().Height));
					animationStartTime = DateTime.MinValue;
				}
			}
        }
	}
}
