/*
 * Shows a set of root directories as a browsable list of folders and matching files, with a button
 * strip and background preloading of preview images. Activate runs Initialise once, which builds
 * the button strip and starts a worker thread. LoadList rebuilds the list for currentDirectory and
 * refills the worker's queue with every entry. Navigation through ActivateItem or Escape pushes
 * and pops a stack of parent directories, saves the selection index per directory, and replaces a
 * FileSystemWatcher whose events set a flag that NeedsRendering turns into a reload. GetImage
 * records the preview size that the worker waits for, and it returns only images that are already
 * cached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

using NorveRix;
using NorveRix.Controls;
using SkiaSharp;

namespace LandaRia.Libraries
{
    /// <summary>
    /// uiList and skinHelper are dereferenced without checks by Initialise and the input handlers,
    /// so both must be assigned before Activate is first called.
    /// </summary>
    public class BaseLibrary : IScreenPlugin, SkinHelper.IGetImageCallback, UiList.IUiListCallback, SkinHelper.IUpdateOnRenderElement, UiButtonStrip.IUiButtonStripCallback
    {
        /// <summary>
        /// Set by Activate and PluginCallback and cleared by GetRenderList; NeedsRendering
        /// overwrites it with the list's own answer on every call.
        /// </summary>
        protected bool needsRendering = true;

        /// <summary>
        /// Passed to the button strip and used by ResetInset to place the video inset.
        /// </summary>
        protected SkinHelper skinHelper;

        /// <summary>
        /// Gives the order of the top-level entries; each name must also be a key of
        /// directoryRoots, or the lookup in LoadList throws.
        /// </summary>
        protected List<string> directoryRootNames = new List<string>();
        protected Dictionary<string, string> directoryRoots = new Dictionary<string, string>();
        /// <summary>
        /// Holds the directories above currentDirectory, with the nearest parent on top. It is
        /// empty while a root is shown, so going up from a root returns to the root list (null).
        /// </summary>
        protected Stack<string> directoryPopQueue = new Stack<string>();
        /// <summary>
        /// Keyed by directory path and written when a directory is left; LoadList passes the stored
        /// index back to the list unchanged, even if the directory now holds fewer entries.
        /// </summary>
        protected Dictionary<string, int> directorySelectionHistory = new Dictionary<string, int>();
        /// <summary>
        /// Replaced by the HideFileExtensions setting in Initialise.
        /// </summary>
        protected bool hideExtensions = true;

        protected UiList uiList;
        protected UiButtonStrip uiButtonStrip;
        protected bool initialised = false;
        /// <summary>
        /// null means the list of roots is shown rather than a directory.
        /// </summary>
        protected string currentDirectory;
        /// <summary>
        /// Matched against the lowercased full path of each file, so it only matches lowercase
        /// patterns.
        /// </summary>
        protected Regex extensionRegEx;
        /// <summary>
        /// Watches only currentDirectory; it is disposed and recreated on each change of directory,
        /// and null while the roots are shown.
        /// </summary>
        protected FileSystemWatcher watcher;
        /// <summary>
        /// Written on watcher threads and read and cleared in NeedsRendering, so reloads happen on
        /// the render path.
        /// </summary>
        protected bool watcherForcedReload = false;
        /// <summary>
        /// Width stays 0 until GetImage first runs, and the worker dequeues nothing before then.
        /// </summary>
        protected Size previewImageSize = new Size(0, 0);
        /// <summary>
        /// Every access is made under lock on previewPreloadThread, shared with WorkerThread and
        /// LoadList.
        /// </summary>
        protected Queue<UiList.ListObject> previewPreloadQueue = new Queue<UiList.ListObject>();
        protected bool previewFixedAspectRatio = false;
        protected Thread previewPreloadThread;
        protected UiElement fanArtElement;
        protected bool fanArtForcedRefresh = false;
        protected Thread fanArtPreloadThread;


	    /// <summary>
	    /// Called once, from Activate. It hides the strip, selects the list, reads the settings and
	    /// then starts the preload thread; this is also the first time previewPreloadThread, which
	    /// LoadList locks on, is assigned.
	    /// </summary>
	    protected virtual void Initialise()
        {
            uiButtonStrip = new UiButtonStrip("ButtonList", GetButtonList(), this, new Hashtable(), skinHelper);
		    // The strip stays hidden until hovering or leaving the list through its left or top
		    // edge sets VisibleUntil into the future.
		    uiButtonStrip.Visible = false;
            initialised = true;
            uiList.Selected = true;
            hideExtensions = SettingsHelper.GetInstance().GetSetting("/Settings/LibraryDirectories/HideFileExtensions", true);

            // The saved view per library is 0 for the list and 1 for covers. Any other value, or no
            // setting at all, keeps the list's current mode.
                 {
                     // With no saved value the default -1 matches neither branch, so the list
                     // keeps its current mode.
                     if (SettingsHelper.GetInstance().GetSetting(ViewSetting(), -1) == 0)
                         uiList.SetViewMode(UiList.ViewMode.LIST);
                     else if (SettingsHelper.GetInstance().GetSetting(ViewSetting(), -1) == 1)
                         uiList.SetViewMode(UiList.ViewMode.COVERS);
                 }

		    // WorkerThread never returns; IsBackground lets the process end without waiting for
		    // it.
		    previewPreloadThread = new Thread(new ThreadStart(WorkerThread));
            previewPreloadThread.Name = "Preview Preload Thread";
            previewPreloadThread.IsBackground = true;
            previewPreloadThread.Start();
        }

        /// <summary>
        /// Only Back is offered here; ButtonStripCallback also handles View and Exit for overrides
        /// that add those names.
        /// </summary>
        public virtual string[] GetButtonList()
		{
            return new string[] { "Back" };
        }

        /// <summary>
        /// Passed to every ImageCache load and preload, so the cached images and the ones the
        /// worker preloads are built with the same rotation setting.
        /// </summary>
        protected virtual bool RequiresPreviewAutoRotation()
        {
            return false;
        }

        protected virtual bool TreatVideoTSAsDVD()
        {
            return false;
        }

        /// <summary>
        /// Polls the queue forever: 80 ms sleeps while idle and a 5 ms pause after each entry. The
        /// lock covers only the dequeue, so disk reads never block LoadList. The path rules below
        /// are the same as in GetImage; they must stay in step, or preloaded files won't be the
        /// ones GetImage asks the cache for.
        /// </summary>
        public void WorkerThread()
        {
            while (true)
            {
                UiList.ListObject preloadObject = null;
                lock (previewPreloadThread)
                {
                    // Waits until GetImage has reported a size, so images are preloaded at the
                    // size the list will actually request.
                    if (previewImageSize.Width != 0 && previewPreloadQueue.Count > 0)
                        preloadObject = previewPreloadQueue.Dequeue();
                }

                if (preloadObject == null)
                {
                    Thread.Sleep(80);
                    continue;
                }

                Hashtable properties = preloadObject.properties;
                if (properties.ContainsKey("@type"))
                {
                    if ((string)properties["@type"] == "container")
                    {
                        string dir = (string)properties["@directory"];
                        if (!dir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                            dir += Path.DirectorySeparatorChar;

                        // A folder's preview is folder.jpg inside it, for example "/m/Films" gives
                        // "/m/Films/folder.jpg".
                        string path = dir + "folder.jpg";
                        if (ImageCache.GetInstance().PreloadImage(path, previewImageSize.Width, previewImageSize.Height, previewFixedAspectRatio, RequiresPreviewAutoRotation()))
                        {
                            Logger.Debug("Preloaded: " + path);
                            // The properties table is the same one held by the list entry, so this
                            // marker is written from the worker thread into an object the list
                            // also reads.
                            properties["FORCE_RELOAD"] = "true";
                        }
                    }
                    else if ((string)properties["@type"] == "item")
                    {
                        // Pictures uses the file itself. For other libraries the search order is a
                        // same-named .jpg, then .png, then folder.jpg: "/v/Film.mkv" tries
                        // "/v/Film.jpg", then "/v/Film.png", then "/v/folder.jpg".
                        string path = (string)properties["@file"];

                        // Try to find/use thumbnail images for videos
                        if (GetName() != "Pictures")
                        {
                            // Cutting at the last dot of the .jpg candidate turns "/v/Film.jpg"
                            // into "/v/Film.png".
                            path = path.Substring(0, path.LastIndexOf('.')) + ".jpg";
                            if (!File.Exists(path))
                                path = path.Substring(0, path.LastIndexOf('.')) + ".png";

                            if (!File.Exists(path))
                            {
                                // For a DVD entry this is ".../Movie/video_ts", set by LoadList;
                                // the suffix is removed below so the cover comes from
                                // "/m/Movie/folder.jpg".
                                string dir = (string)properties["@directory"];

                                // If directory ends with VIDEO_TS, vaguely assume this is a DVD
                                if (dir.ToLower().EndsWith("video_ts"))
                                    dir = dir.Substring(0, dir.Length - "video_ts".Length);

                                if (!dir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                                    dir += Path.DirectorySeparatorChar;

                                path = dir + "folder.jpg";
                            }
                        }

                        // Reached for every item, including when no candidate file exists; the
                        // cache call's result decides whether the entry is marked.
                        if(ImageCache.GetInstance().PreloadImage(path, previewImageSize.Width, previewImageSize.Height, previewFixedAspectRatio, RequiresPreviewAutoRotation()))
                        {
                            Logger.Debug("Preloaded: " + path);
                            properties["FORCE_RELOAD"] = "true";
                        }
                    }
                }

                Thread.Sleep(5);
            }
        }

        protected virtual void LoadList()
        {
            // Loads the list in directory order, without shuffling.
            LoadList(false);
        }

        /// <summary>
        /// Builds the entries for the current level in this order: [..], then folders (or a single
        /// DVD item), then the files that match. It hands them to the list with the remembered
        /// selection and then replaces the preload queue.
        /// </summary>
        protected virtual void LoadList(bool shuffle)
        {
            List<UiList.ListObject> listObjects = new List<UiList.ListObject>();
            
                // Root level
                if (currentDirectory == null)
                {                    
                    // At the root level there is one container per configured root, in
                    // directoryRootNames order, whose directory is the root's path.
                    foreach (string rootName in directoryRootNames)
                    {
                        string directory = (string) directoryRoots[rootName];

                        UiList.ListContainer listContainer = new UiList.ListContainer();
                        listContainer["@name"] = "[" + rootName + "]";
                        listContainer["@name2"] = rootName;
                        listContainer["@directory"] = directory;
                        listContainer["@previewImage"] = this;
                        listContainer["@type"] = "container";
                        listContainer["@callbackOnRender"] = this;
                        listContainer["@isFolder"] = true;
                        listContainer["@isItem"] = false;
                        listObjects.Add(listContainer);
                    }
                }

                // Sub directories
                else
                {
                    // Add a [..] item when there is a parent directory to go back to,
                    // or when more than one root directory is configured.
                    if (directoryPopQueue.Count > 0 || (currentDirectory != null && directoryRootNames.Count > 1))
                    {
                        UiList.ListContainer listContainer = new UiList.ListContainer();
                        listContainer["@name"] = "[..]";
                        listContainer["@name2"] = "..";
                        // ".." is the marker ActivateItem checks for to go up one level instead of
                        // entering a directory.
                        listContainer["@directory"] = "..";
                        listContainer["@previewImage"] = this;
                        listContainer["@type"] = "container";
                        listContainer["@callbackOnRender"] = this;
                        listContainer["@isFolder"] = true;
                        listContainer["@isItem"] = false;
                        listObjects.Add(listContainer);
                    }
                    
                    // If the directory has disappeared, only the [..] entry (if any) is listed.
                    if (Directory.Exists(currentDirectory))
                    {
                        // List directories
                        string[] directories = Directory.GetDirectories(currentDirectory);
                        
                        // Special case handling for DVD folders
                        if ((directories.Length == 2 &&
                                          ((directories[0].EndsWith("VIDEO_TS") && directories[1].EndsWith("AUDIO_TS")) ||
                                           (directories[1].EndsWith("VIDEO_TS") && directories[0].EndsWith("AUDIO_TS")))) ||
                                         (directories.Length == 1 && (directories[0].EndsWith("VIDEO_TS"))))
                        {
                            // When the only subfolders are VIDEO_TS and AUDIO_TS, or VIDEO_TS
                            // alone, the folder is shown as one DVD item named after itself, e.g.
                            // "/m/Movie" gives "Movie.dvd" with file "/m/Movie/Movie.dvd". Its
                            // subfolders are then not listed, but its files still are. The
                            // subfolder names are compared case-sensitively here.
                            string dvdName = currentDirectory.Substring(currentDirectory.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                            dvdName = dvdName + ".dvd";
                            
                            UiList.ListItem listItem = new UiList.ListItem();
                            listItem["@name"] = dvdName;
                            listItem["@name2"] = dvdName;
                            listItem["@file"] = Path.Combine(currentDirectory, dvdName);
                            // Points at the video_ts subfolder so the preview code strips that
                            // suffix and finds folder.jpg in the DVD folder itself.
                            listItem["@directory"] = Path.Combine(currentDirectory, "video_ts");
                            listItem["@previewImage"] = this;
                            listItem["@type"] = "item";
                            listItem["@callbackOnRender"] = this;
                            listItem["@isFolder"] = false;
                            listItem["@isItem"] = true;
                            listObjects.Add(listItem);
                        }
                        else
                        {
                            foreach (string dir in directories)
                            {
                                DirectoryInfo di = new DirectoryInfo(dir);
                                // Folders marked hidden or system are left out of the list.
                                if ((di.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0)
                                    continue;

                                UiList.ListContainer listContainer = new UiList.ListContainer();
                                listContainer["@name"] = "[" + dir.Substring(dir.LastIndexOf(Path.DirectorySeparatorChar) + 1) + "]";
                                listContainer["@name2"] = dir.Substring(dir.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                                listContainer["@directory"] = dir;
                                listContainer["@previewImage"] = this;
                                listContainer["@type"] = "container";
                                listContainer["@callbackOnRender"] = this;
                                listContainer["@isFolder"] = true;
                                listContainer["@isItem"] = false;
                                listObjects.Add(listContainer);
                            }
                        }

                        // List files
                        string[] files = Directory.GetFiles(currentDirectory);

                        // The random bound files.Length - i + i equals files.Length, so each
                        // position is swapped with an index drawn from the whole array.
                        if (shuffle)
                        {
                            Random rand = new Random();
                            for (int i = 0; i < files.Length; i++) 
                            {
                                string tmp = files[i]; 
                                try
                                {
                                    int randomPos = rand.Next(files.Length - i + i);
                                    files[i] = files[randomPos]; 
                                    files[randomPos] = tmp; 
                                }
                                catch (Exception)
                                {
                                    // something went really wrong...
                                }
                            } 
                        }

                        foreach (string file in files)
                        {
                            // Lowercases the whole path before matching, so "/v/Clip.MP4" is
                            // tested as "/v/clip.mp4".
                            if (extensionRegEx.IsMatch(file.ToLower()))
                            {
                                UiList.ListItem listItem = new UiList.ListItem();
                                listItem["@name"] = Path.GetFileNameWithoutExtension(file);
                                listItem["@name2"] = Path.GetFileNameWithoutExtension(file);
                                
                                // With extension hiding off, "Clip.mp4" is shown instead of
                                // "Clip".
                                if (!hideExtensions)
                                {
                                    listItem["@name"] = Path.GetFileName(file);
                                    listItem["@name2"] = Path.GetFileName(file);
                                }

                                listItem["@file"] = file;
                                // The file's directory is stored so the preview code can fall back
                                // to folder.jpg there.
                                listItem["@directory"] = currentDirectory;
                                listItem["@previewImage"] = this;
                                listItem["@type"] = "item";
                                listItem["@callbackOnRender"] = this;
                                listItem["@isFolder"] = false;
                                listItem["@isItem"] = true;
                                listObjects.Add(listItem);
                            }
                        }
                    }
                }

            // Falls back to the first entry for the root list and for directories not visited
            // before.
            int newSelectionIndex = 0;
            if (currentDirectory != null && directorySelectionHistory.ContainsKey(currentDirectory))
                newSelectionIndex = directorySelectionHistory[currentDirectory];
            uiList.SetListObjects(listObjects, newSelectionIndex);

            // The queue is replaced rather than added to, so entries from a level already left are
            // not preloaded; the lock matches the one in WorkerThread.
            lock (previewPreloadThread)
            {
                previewPreloadQueue.Clear();
                foreach (UiList.ListObject obj in listObjects)
                    previewPreloadQueue.Enqueue(obj);
            }
        }

        /// <summary>
        /// Runs on a watcher thread and only sets a flag; created, deleted and renamed entries all
        /// cause the same full reload.
        /// </summary>
        void watcher_ForceReload(object sender, FileSystemEventArgs e)
        {
            watcherForcedReload = true;
        }

        #region IScreenPlugin Members

        /// <summary>
        /// Its value builds the view setting key and turns off the thumbnail search when it is
        /// "Pictures".
        /// </summary>
        public virtual string GetName()
        {
            return "";
        }

        public virtual bool RequiresFixedAspectPreview()
        {
            return false;
        }

        public virtual string GetDescription()
        {
            return "";
        }

        /// <summary>
        /// Initialise runs only on the first activation; later activations just request a redraw.
        /// </summary>
        public virtual void Activate()
        {
            if (!initialised)
                Initialise();
            needsRendering = true;
        }

        public virtual void Deactivate()
        {
        }

        /// <summary>
        /// A change seen by the watcher saves the current selection before reloading, so LoadList
        /// puts the cursor back on the same index.
        /// </summary>
        public virtual bool NeedsRendering()
        {
            needsRendering = uiList.NeedsRendering();
            if (watcherForcedReload)
            {
                watcherForcedReload = false;
                directorySelectionHistory[currentDirectory] = uiList.GetSelectionIndex();
                LoadList();
            }

            return needsRendering;
        }

        /// <summary>
        /// While the strip is shown and the list is not selected, each list element gets an
        /// override at half its alpha, e.g. 200 becomes 100. The strip's elements are added
        /// afterwards and are not dimmed.
        /// </summary>
        public virtual List<UiElement> GetRenderList()
        {
            needsRendering = false;

            List<UiElement> renderlist = new List<UiElement>();
            renderlist.AddRange(uiList.GetRenderList());

            if (uiButtonStrip.VisibleUntil > DateTime.Now && !uiList.Selected)
            {
                foreach (UiElement element in renderlist)
                {
                    element.overrides = new LandaRia.Utility.ElementOverrides();
                    ((LandaRia.Utility.ElementOverrides)element.overrides).alpha = (int)(element.alpha / 2);
                }
                
            }
			renderlist.AddRange(uiButtonStrip.GetRenderList());

            return renderlist;
        }

		/// <summary>
		/// A click more than 5 pixels outside a visible strip hides it. The click then goes to the
		/// strip if it falls inside the strip's bounds, or else to the list. It always returns
		/// false.
		/// </summary>
		public virtual bool OnClick(PointF location)
        {
            if (uiButtonStrip.VisibleUntil > DateTime.Now)
            {
                RectangleF rc = uiButtonStrip.Location;
                // Inflate adds 5 to each side, so a 100×40 strip has a 110×50 hit area.
                rc.Inflate(5, 5);
                if (!rc.Contains(location))
                    uiButtonStrip.VisibleUntil = DateTime.MinValue;
            }

            // Tests the bounds without the 5-pixel margin, so a click in the margin goes to the
            // list.
            if (uiButtonStrip.Location.Contains(location))
			{
                uiButtonStrip.OnClick(location);
            }
            else if (uiList.OnClick(location))
			{
                uiList.Selected = true;
            }

            return false;
        }

        public virtual bool OnDblClick(PointF location)
        {
            if (uiList.OnDblClick(location))
                return true;
            return false;
        }

        /// <summary>
        /// Escape is handled in order: close a visible strip, else go up one level, else hand over
        /// to the plugin helper's ActivateScreen with null. Any other key goes to the strip while
        /// it is visible, and to the list otherwise.
        /// </summary>
        public virtual bool OnKeyDown(KeyEventArgs e)
        {
            bool used = true;
            switch (e.KeyCode)
            {
                case Keys.Escape:
                    if (uiButtonStrip.VisibleUntil > DateTime.Now)
                    {
                        uiButtonStrip.Selected = false;
                        uiButtonStrip.VisibleUntil = DateTime.MinValue;
                        uiList.Selected = true;
                    }
                    else if (directoryPopQueue.Count > 0 || (currentDirectory != null && directoryRoots.Count > 1))
                    {
                        // The selection is saved before leaving, so coming back into this
                        // directory restores it.
                        directorySelectionHistory[currentDirectory] = uiList.GetSelectionIndex();
                        if (directoryPopQueue.Count > 0)
                            currentDirectory = directoryPopQueue.Pop();
                        else
                            currentDirectory = null;
                        // The list is reloaded before the watcher is replaced; at the root level
                        // no watcher is created.
                        LoadList();
                        if (watcher != null)
                        {
                            watcher.Dispose();
                            watcher = null;
                        }
                        if (currentDirectory != null)
                        {
                            watcher = new FileSystemWatcher(currentDirectory);
                            watcher.Created += new FileSystemEventHandler(watcher_ForceReload);
                            watcher.Deleted += new FileSystemEventHandler(watcher_ForceReload);
                            watcher.Renamed += new RenamedEventHandler(watcher_ForceReload);
                            watcher.EnableRaisingEvents = true;
                        }
                    }
                    else
                        NorveRix.PluginHelperFactory.GetPluginHelper().ActivateScreen(null);
                    break;

                default:
                    used = false;
                    break;
            }
            if (!used)
            {
                if (uiButtonStrip.VisibleUntil > DateTime.Now)
                    used = uiButtonStrip.OnKeyDown(e);
                else
                    used = uiList.OnKeyDown(e);
            }
            return used;
        }

		/// <summary>
		/// Wheel movement is turned into key presses so it follows the same path as the keyboard:
		/// in list view up is Left and down is Right, otherwise up is Up and down is Down.
		/// </summary>
		public virtual void OnMouseWheel(MouseEventArgs e)
		{
			if (uiList.Selected && uiList.GetViewMode() == UiList.ViewMode.LIST)
			{
				if (e.Delta > 0)
				{
					OnKeyDown(new KeyEventArgs(Keys.Left));
				}
				else if (e.Delta < 0)
				{
					OnKeyDown(new KeyEventArgs(Keys.Right));
				}
			}
			else
			{
                if (e.Delta > 0)
				{
                    OnKeyDown(new KeyEventArgs(Keys.Up));
				}
				else if (e.Delta < 0)
				{
                    OnKeyDown(new KeyEventArgs(Keys.Down));
                }
            }
		}

        /// <summary>
        /// Hovering within 5 pixels of the strip shows it for 35 seconds and dims the list to alpha
        /// 30; moving out of that area hides it. Returns true only when this changes the state.
        /// </summary>
        public bool OnMouseMove(PointF location)
        {
            if (uiButtonStrip.VisibleUntil > DateTime.Now)
            {
                RectangleF rc = uiButtonStrip.Location;
                rc.Inflate(5, 5);
                if (!rc.Contains(location))
                {
                    uiButtonStrip.VisibleUntil = DateTime.MinValue;
                    uiButtonStrip.Selected = false;
                    return true;
                }
            }
            else
            {
                RectangleF rc = uiButtonStrip.Location;
                rc.Inflate(5, 5);
                if (rc.Contains(location))
                {
                    uiButtonStrip.VisibleUntil = DateTime.Now.AddSeconds(35);
                    uiList.Alpha = 30;
                    uiList.Selected = false;
                    return true;
                }
            }
            return false;
        }

        public virtual void SetPluginCallback(IPluginCallback callback)
        {
        }

        /// <summary>
        /// Only uiList is disposed here.
        /// </summary>
        public virtual void Dispose()
        {
            uiList.Dispose();
            
        }
        
		#endregion

		#region IGetImageCallback Members

		/// <summary>
		/// Returns only images that are already cached and null otherwise, so rendering never waits
		/// on the disk. Each call also records the size and aspect mode that WorkerThread preloads
		/// at, and this path lookup must match the one in WorkerThread.
		/// </summary>
		public virtual SKBitmap GetImage(Hashtable parameters, string name, int width, int height)
		{
			if (parameters.ContainsKey("@type"))
			{
				if ((string)parameters["@type"] == "container")
				{
					string dir = (string)parameters["@directory"];
					if (!dir.EndsWith(Path.DirectorySeparatorChar.ToString()))
						dir += Path.DirectorySeparatorChar;

					string path = dir + "folder.jpg";
                    // The aspect ratio is fixed if the plugin requires it or if the entry sets
                    // "@fixedAspectRatioBool" to true.
                    bool fixedAspectRatio = RequiresFixedAspectPreview();
                    if (parameters.ContainsKey("@fixedAspectRatioBool") && (bool)parameters["@fixedAspectRatioBool"])
                        fixedAspectRatio = true;

					// All entries share one preview size, and the most recent caller's size is the
					// one used.
					previewImageSize.Width = width;
                    previewImageSize.Height = height;
                    previewFixedAspectRatio = fixedAspectRatio;
                    // The cache is checked before the image is fetched, so the fetch below only
                    // ever reads an image that is already loaded.
                    if (ImageCache.GetInstance().HasCachedImage(path, width, height, fixedAspectRatio))
                    {
                        SKBitmap img = ImageCache.GetInstance().GetImage(path, width, height, fixedAspectRatio, RequiresPreviewAutoRotation());
                        if (img != null)
                            return img;
                    }
				}
				else if ((string)parameters["@type"] == "item")
				{
					string path = (string)parameters["@file"];

					// Try to find/use thumbnail images for videos
					if (GetName() != "Pictures")
					{
						path = path.Substring(0, path.LastIndexOf('.')) + ".jpg";
						if (!File.Exists(path))
							path = path.Substring(0, path.LastIndexOf('.')) + ".png";

						if (!File.Exists(path))
						{
							string dir = (string)parameters["@directory"];

							// If directory ends with VIDEO_TS, vaguely assume this is a DVD
                            if (dir.ToLower().EndsWith("video_ts"))
                                dir = dir.Substring(0, dir.Length - "video_ts".Length);

							if (!dir.EndsWith(Path.DirectorySeparatorChar.ToString()))
								dir += Path.DirectorySeparatorChar;

							path = dir + "folder.jpg";
						}
					}

                    bool fixedAspectRatio = RequiresFixedAspectPreview();
                    if (parameters.ContainsKey("@fixedAspectRatioBool") && (bool)parameters["@fixedAspectRatioBool"])
                        fixedAspectRatio = true;

                    previewImageSize.Width = width;
                    previewImageSize.Height = height;
                    previewFixedAspectRatio = fixedAspectRatio;
                    if (ImageCache.GetInstance().HasCachedImage(path, width, height, fixedAspectRatio))
                    {
                        SKBitmap img = ImageCache.GetInstance().GetImage(path, width, height, fixedAspectRatio, RequiresPreviewAutoRotation());
                        if (img != null)
                            return img;
                    }
				}
			}

			return null;
		}

        #endregion

        #region IUiListCallback Members

        /// <summary>
        /// Only containers are handled here; items are ignored by this base class. For example,
        /// entering "/m/A" from root "/m" pushes "/m", and its [..] pops "/m" back. Entering a root
        /// from the root list pushes nothing, so [..] from there returns to null.
        /// </summary>
        public virtual void ActivateItem(UiList.ListObject selectedObject)
        {
            if (selectedObject.properties.ContainsKey("@type") && (string)selectedObject.properties["@type"] == "container")
            {
                if (currentDirectory != null)
                    directorySelectionHistory[currentDirectory] = uiList.GetSelectionIndex();
                string newDir = (string)selectedObject.properties["@directory"];
                if (newDir == "..")
                {
                    if (directoryPopQueue.Count > 0)
                        newDir = directoryPopQueue.Pop();
                    else
                        newDir = null;
                }
                else
                {
                    if (currentDirectory != null)
                        directoryPopQueue.Push(currentDirectory);
                }
                currentDirectory = newDir;
                LoadList();
                if (watcher != null)
                {
                    watcher.Dispose();
                    watcher = null;
                }
                if (currentDirectory != null)
                {
                    watcher = new FileSystemWatcher(currentDirectory);
                    watcher.Created += new FileSystemEventHandler(watcher_ForceReload);
                    watcher.Deleted += new FileSystemEventHandler(watcher_ForceReload);
                    watcher.Renamed += new RenamedEventHandler(watcher_ForceReload);
                    watcher.EnableRaisingEvents = true;
                }
            }
        }

        public virtual void SelectedItem(UiList.ListObject selectedObject)
        {
        }

        /// <summary>
        /// Leaving the list through its left edge shows the strip for 35 seconds, dims the list and
        /// moves the selection to the strip.
        /// </summary>
        public void ExitLeft()
        {
            uiButtonStrip.VisibleUntil = DateTime.Now.AddSeconds(35);
            uiList.Alpha = 30;
            uiList.Selected = false;
        }

        public void ExitRight()
        {
		}

		/// <summary>
		/// Does the same as ExitLeft, for leaving the list through its top edge.
		/// </summary>
		public void ExitUp()
        {
            uiButtonStrip.VisibleUntil = DateTime.Now.AddSeconds(35);
            uiList.Alpha = 30;
            uiList.Selected = false;
        }

        public void ExitDown()
        {
		}

        #endregion 

        /// <summary>
        /// The key for a library named "Pictures" is "/Settings/LibraryDirectories/PicturesView".
        /// </summary>
        private string ViewSetting()
        {
            return "/Settings/LibraryDirectories/" + GetName() + "View";
        }

        public UiList.ListObject GetSelectedListObject()
        {
            return uiList.GetSelectedObject();
        }

        /// <summary>
        /// Puts the video inset back where this screen's skin places it.
        /// </summary>
        protected void ResetInset()
        {
            // Does nothing when the skin does not define a VideoInset element.
            if (skinHelper.ElementIsDefined("VideoInset"))
            {
                PluginHelperFactory.GetPluginHelper().SetInsetRect(skinHelper.GetRelativeElementRectangle("VideoInset"));
            }
        }

        /// <summary>
        /// A popup this screen opened has answered: the screen is redrawn.
        /// </summary>
        public virtual void PluginCallback(object source, string command, object args)
        {
            needsRendering = true;
        }

        #region IUpdateOnRenderElement Members

        public virtual Hashtable UpdateOnRenderElement(Hashtable parameters)
        {
            return parameters;
        }

        #endregion

        #region IUiButtonStripCallback Members

        /// <summary>
        /// Back restores the list and then simulates Escape, so it goes up a level or leaves the
        /// screen. View toggles the mode, saves it as 0 or 1 (the values Initialise reads) and
        /// reloads. Exit only returns focus to the list.
        /// </summary>
        public virtual void ButtonStripCallback(string button)
        {
            switch (button)
            {
                case "Back":
                    uiButtonStrip.Selected = false;
                    // Undoes the alpha of 30 that was set when the strip was shown.
                    uiList.Alpha = 255; 
                    uiList.Selected = true;
                    uiButtonStrip.VisibleUntil = DateTime.MinValue;
                    OnKeyDown(new KeyEventArgs(Keys.Escape));
                    break;
                
                case "View":
                    {
                        if (uiList.GetViewMode() == UiList.ViewMode.COVERS)
                        {
                            uiList.SetViewMode(UiList.ViewMode.LIST);
                            SettingsHelper.GetInstance().SetSetting(ViewSetting(), 0);
                        }
                        else
                        {
                            uiList.SetViewMode(UiList.ViewMode.COVERS);
                            SettingsHelper.GetInstance().SetSetting(ViewSetting(), 1);
                        }
                    }
                    LoadList();
                    break;

                case "Exit":
                    uiButtonStrip.Selected = false;
                    uiList.Selected = true; 
                    uiList.Alpha = 255; 
                    uiButtonStrip.VisibleUntil = DateTime.MinValue;
                    break;
            }
        }

        #endregion
    }
}
