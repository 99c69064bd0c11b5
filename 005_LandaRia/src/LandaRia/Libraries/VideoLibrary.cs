/*
 * Drives the video browsing screen. Initialise reads the library root folders and the extension
 * pattern from settings, then loads the list. UpdateOnRenderElement fills each list entry's
 * Hashtable once with metadata, viewed state and a poster path, and GetImage turns that path into
 * a bitmap. ActivateItem decides what happens on selection: a details screen for a leaf folder
 * with metadata, DVD, Blu-ray or ISO playback, or a file with an optional resume prompt.
 * PluginCallback receives the prompt's answer. The details screens call back through
 * LibraryDetailsCallback, which hands its file to the next PluginCallback through overrideObject.
 * The Metadata button gathers search results from every metadata plugin into a popup, whose choice
 * returns through the explicit IPluginCallback implementation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using SkiaSharp;
using NorveRix;
using TalneNia;
using NorveRix.Base;
using NorveRix.Controls;
using static NorveRix.Controls.UiList;

namespace LandaRia.Libraries
{
    /// <summary>
    /// The class serves as the callback for both details screens and for its own popups. The
    /// explicit IPluginCallback.PluginCallback handles MetadataSelectorPopup results itself and
    /// passes everything else on to the public PluginCallback override.
    /// </summary>
    public class VideoLibrary : BaseLibrary, LibraryDetailsScreenMultipleFiles.ILibraryDetailsCallback, LibraryDetailsScreenSingleFile.ILibraryDetailsCallback, IPluginCallback
    {
        /// <summary>
        /// DateTime.MinValue means no selection change is pending. SelectedItem stamps the current
        /// time here, and NeedsRendering resets the field once 800 ms have passed.
        /// </summary>
        DateTime lastSelectionChange = DateTime.MinValue;
        /// <summary>
        /// Holds the item a details screen asked to play. LibraryDetailsCallback sets it only after
        /// ActivateItem returns, because ActivateItem clears it at its end. The next PluginCallback
        /// uses it instead of the list selection and clears it, so it serves one callback only.
        /// </summary>
        ListItem overrideObject = null;

        public override string GetName()
        {
            return "Videos";
        }

        public override string GetDescription()
        {
            return "Watch your favourite videos";
        }

        /// <summary>
        /// "Back" and "View" are always present. "Delete" and "MetaData" each depend on a setting
        /// that defaults to true when absent.
        /// </summary>
        public override string[] GetButtonList()
        {
            var list = new List<String>();
            list.Add("Back");
            list.Add("View");

            if (SettingsHelper.GetInstance().GetSetting("/Settings/LibraryDirectories/AllowVideoDelete", true))
                list.Add("Delete");

            if (SettingsHelper.GetInstance().GetSetting("/Settings/General/DownloadMetadata", true))
                list.Add("MetaData");

            return list.ToArray();
        }

        protected override bool TreatVideoTSAsDVD()
        {
            return true;
        }

        /// <summary>
        /// Directory roots are read only while directoryRoots is empty, so a later Initialise keeps
        /// the roots already built. base.Initialise runs only after the roots and the extension
        /// regex exist, and LoadList runs after it.
        /// </summary>
        protected override void Initialise()
        {
            initialised = true;
            skinHelper = new SkinHelper("Videos\\videos.xml");
            uiList = new UiList(this, "View", "Item", new Hashtable(), skinHelper, UiList.ViewMode.COVERS);

            // Setup root structures
            if (directoryRoots.Count == 0)
            {
                XmlNode settings = SettingsHelper.GetInstance().GetSettingsNode("/Settings/LibraryDirectories/VideoLibrary");
                // Only child elements named "Directory" define roots. Each one must carry a "name"
                // attribute, whose text is the display name, while the element text is the path.
                foreach (XmlNode directory in settings)
                {
                    if (directory.Name == "Directory")
                    {
                        String name = directory.Attributes["name"].InnerText;
                        String path = directory.InnerText;

                        // Ensures a trailing separator so later code can append file names
                        // directly. For example, "D:\Films" becomes "D:\Films\".
                        if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                            path += Path.DirectorySeparatorChar;

                        directoryRootNames.Add(name);
                        directoryRoots[name] = path;
                    }
                }

                // Quick path
                if (directoryRoots.Count == 1)
                    currentDirectory = directoryRoots[directoryRootNames[0]];

                // The "extensions" attribute is used as a regex. If it does not mention "lnk",
                // every ")" gets "|lnk" before it, so shortcuts match too. For example,
                // "\.(avi|mkv)$" becomes "\.(avi|mkv|lnk)$". Matching elsewhere is always done
                // against the lower-cased path.
                String extentionFilter = settings.Attributes["extensions"].InnerText;
                if (!extentionFilter.Contains("lnk"))
                    extentionFilter = extentionFilter.Replace(")", "|lnk)");

                extensionRegEx = new Regex(extentionFilter);
            }

            base.Initialise();
            LoadList();
        }

        /// <summary>
        /// Maps a command name to an action and reports whether the key press was consumed. Only
        /// OnKeyDown calls it here. Commands that fall through to the default return false.
        /// </summary>
        public bool HandleCommand(String command)
        {
            bool handled = true;

            switch (command)
            {
                case "PausePlay":
                case "Play":
                    ListObject selectedItem = uiList.GetSelectedObject();
                    if (selectedItem == null)
                        break;

                    if (selectedItem is ListContainer)
                    {
                        // Play
                        String directory = (String)selectedItem.properties["@directory"];

                        // The ".." entry represents the current listing. Playing it queues every
                        // ListItem in the list as one playlist. Containers are skipped.
                        if (directory == "..")
                        {
                            // Play all in the list recently viewed first
                            long pos = 0;
                            SortedDictionary<long, ListObject> sortedEntries = new SortedDictionary<long, ListObject>();
                            foreach (ListObject entry in uiList.GetListObjects())
                            {
                                if (entry is ListItem)
                                {
                                    DateTime lastPlayed = PlaybackPositionHelper.GetLastPlaybackDate((String)entry.properties["@file"]);
                                    // The sort key is the list position for never-played files and
                                    // last-played ticks divided by 1000 for played ones. The tick
                                    // values are far larger than any list position. So unplayed
                                    // files come first in list order, then played ones from least
                                    // to most recently played.
                                    long timeStamp = pos;
                                    if (lastPlayed != DateTime.MinValue)
                                        timeStamp = lastPlayed.Ticks / 1000;

                                    sortedEntries[timeStamp] = entry;
                                }

                                // The counter advances for containers too, so each position equals
                                // the entry's index in the list.
                                pos++;
                            }

                            if (sortedEntries.Count > 0)
                            {
                                var items = new List<String>();
                                foreach (long key in sortedEntries.Keys)
                                    items.Add((String)sortedEntries[key].properties["@file"]);

                                if (items.Count > 0)
                                    PluginHelperFactory.GetPluginHelper().PlayVideoFiles(items);
                            }
                        }
                        else
                        {
                            // For any other folder, every file whose lower-cased path matches the
                            // extension regex is played, in the order Directory.GetFiles returns
                            // them. Subfolders are not searched.
                            var filesInThisDirectory = Directory.GetFiles(directory);
                            List<String> files = new List<String>();
                            foreach (var file in filesInThisDirectory)
                                if (extensionRegEx.IsMatch(file.ToLower()))
                                    files.Add(file);

                            // With no matching files, the folder is played as a DVD only if it has
                            // a video_ts subfolder. Otherwise nothing plays.
                            if (files.Count == 0)
                            {
                                // Probably a DVD, check for that
                                if (Directory.Exists(directory + "\\video_ts"))
                                    PluginHelperFactory.GetPluginHelper().PlayDVD(directory + "\\video_ts\\");
                            }
                            else
                            {
                                PluginHelperFactory.GetPluginHelper().PlayVideoFiles(files);
                            }

                            // Returns false even though playback was started.
                            handled = false;
                        }
                    }
                    else
                    {
                        // Items go through the same ActivateItem path as a click, including the
                        // resume prompt.
                        ActivateItem(selectedItem);
                        handled = false;
                    }
                    break;

                // Record acts as a shortcut for the Delete button, under the same setting that
                // controls whether Delete appears in the strip.
                case "Record":                   
                    if (SettingsHelper.GetInstance().GetSetting("/Settings/LibraryDirectories/AllowVideoDelete", true))
                        ButtonStripCallback("Delete");
                    break;

                // Consumed with no action, so the key does not reach any other handler.
                case "Trailer":
                    break;

                default:
                    handled = false;
                    break;
            }

            return handled;
        }

        /// <summary>
        /// The base screen gets the key first. Only keys it leaves unhandled are looked up in the
        /// "LiveTV" command set and passed to HandleCommand.
        /// </summary>
        public override bool OnKeyDown(KeyEventArgs e)
        {
            bool handled = base.OnKeyDown(e);
            if (!handled)
            {
                String command = LandaRia.Utility.CommandHelper.GetInstance().GetCommand("LiveTV", e);
                if (command != null)
                    handled = HandleCommand(command);
            }

            return (handled);
        }

        /// <summary>
        /// Works out which file a popup answer refers to. overrideObject, set by a details screen,
        /// takes precedence over the list selection. Only ListItem entries provide a file.
        /// Containers leave fileName null, so the resume and restart branches are skipped.
        /// </summary>
        public override void PluginCallback(object source, string command, object args)
        {
            String fileName = null;
            uiList.GetSelectionIndex();
            ListObject selectedObject = uiList.GetSelectedObject();

            if (overrideObject != null)
            {
                selectedObject = overrideObject;
                overrideObject = null;
            }

            if (selectedObject != null)
                if (selectedObject is ListItem)
                    fileName = (String)selectedObject.properties["@file"];

            // "Resume" reads the saved position, closes the popup and starts playback with
            // RESUME_FROM. For files not ending in ".ts", it also seeks the playback proxy to the
            // same position.
            if ((fileName != null) && (source is SimpleMessageBox) && (command == "Resume"))
            {
                // Resume playback
                int duration = 0;
                int pos = PlaybackPositionHelper.GetPlaybackPosition(fileName, out duration);
                Hashtable extraInfo = new Hashtable();
                extraInfo["RESUME_FROM"] = pos;
                PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                PluginHelperFactory.GetPluginHelper().PlayVideoFile(fileName, extraInfo);

                if (!fileName.EndsWith(".ts"))
                {
                    //Newer hardware players will restore the position, this is a fallback if they don't
                    IPlaybackProxy playbackProxy = PluginHelperFactory.GetPluginHelper().GetPlaybackProxy();
                    if (playbackProxy != null)
                        playbackProxy.SetPosition(pos);
                }

                return;
            }

            // "Restart" deletes the saved position before playing, so the next activation of this
            // file is treated as a first viewing.
            if ((fileName != null) && (source is SimpleMessageBox) && (command == "Restart"))
            {
                PlaybackPositionHelper.DeletePlaybackPosition(fileName);
                PluginHelperFactory.GetPluginHelper().PlayVideoFile(fileName);
                return;
            }

            // Any other source or command goes to the base class.
            base.PluginCallback(source, command, args);
        }

        public override void ActivateItem(ListObject selectedObject)
        {
            // Check to see if we can show details for a leaf node (no sub directories)
            if (SettingsHelper.GetInstance().GetSetting("/Settings/General/ShowMetadataScreensInVideoLibrary", true))
            {
                if (((String)selectedObject.properties["@type"]) == "container")
                   if ((bool)selectedObject.properties["@hasMetaDataAndDescription"])
                   {
                      // Overkill but enough for basic purposes
                      String path = (String)selectedObject.properties["@directory"];
                      String[] subFolders = System.IO.Directory.GetDirectories(path);

                      var subFolderNames = new List<String>();
                      if (subFolders.Length > 0)
                      {
                         foreach (String subFolder in subFolders)
                         {
                            // Keeps only the last path segment. The names excluded from the
                            // subfolder count are matched case-sensitively and by substring, so a
                            // folder named "video_ts" in lower case still counts as a real
                            // subfolder.
                            String name = subFolder.Substring(subFolder.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                            if ((!name.Contains("VIDEO_TS")) && (!name.Contains("AUDIO_TS")) && (!name.Contains("extrafanart")) && (!name.Contains("extrathumbs")))
                                subFolderNames.Add(name.ToUpper());
                         }
                      }

                      // If we have no other sub folders then lets see if we have any files we can play
                      if (subFolderNames.Count == 0)
                      {
                          String[] filesInThisDirectory = Directory.GetFiles(path);
                          var files = new List<String>();
                          foreach (var file in filesInThisDirectory)
                              if (extensionRegEx.IsMatch(file.ToLower()))
                                  files.Add(file);

                          // Reached only when every subfolder was one of the excluded names.
                          // Exactly two subfolders, one of them VIDEO_TS, open a single-file
                          // details screen for the folder path itself. A lone VIDEO_TS folder does
                          // not take this branch.
                          if ((subFolders.Length == 2) && ((subFolders[0].Contains("VIDEO_TS")) || (subFolders[1].Contains("VIDEO_TS"))))
                          {
                              LibraryDetailsScreenSingleFile libDetScreen = new LibraryDetailsScreenSingleFile(path, this, this, fanArtElement);
                              PluginHelperFactory.GetPluginHelper().ActivateScreen(libDetScreen);
                              return;
                          }

                          // Support for trailers
                          if (files.Count == 2)
                          {
                              String fileToCheck = files[0];
                              if (fileToCheck.Contains("-trailer."))
                              {
                                  fileToCheck = files[1];
                                  if (File.Exists(fileToCheck.Replace(Path.GetExtension(fileToCheck), "-trailer" + Path.GetExtension(fileToCheck))))
                                      files.RemoveAt(0);
                              }
                              else
                              {
                                  if (File.Exists(fileToCheck.Replace(Path.GetExtension(fileToCheck), "-trailer" + Path.GetExtension(fileToCheck))))
                                      files.RemoveAt(1);
                              }
                          }

                          // A single playable file opens the single-file details screen for that
                          // file rather than for the folder.
                          if (files.Count == 1)
                          {
                              Logger.Debug("leaf check identifies single file");
                              LibraryDetailsScreenSingleFile libDetScreen = new LibraryDetailsScreenSingleFile(files[0], this, this, fanArtElement);
                              PluginHelperFactory.GetPluginHelper().ActivateScreen(libDetScreen);
                              return;
                          }

                          // Several files are sorted by full path before the multi-file screen
                          // receives them, so the screen shows them in name order.
                          if (files.Count > 0)
                          {
                              Logger.Debug("leaf check identifies " + files.Count + " files");

                              files.Sort();
                              LibraryDetailsScreenMultipleFiles libDetScreen = new LibraryDetailsScreenMultipleFiles(files, this, this, fanArtElement);
                              PluginHelperFactory.GetPluginHelper().ActivateScreen(libDetScreen);
                              return;
                          }
                      }
                   }
            }

            // Play the thing
            base.ActivateItem(selectedObject);
            // Only items start playback here. Containers get nothing more from this method after
            // the base call.
            if (((String)selectedObject.properties["@type"]) == "item")
            {
                String file = (String)selectedObject.properties["@file"];
                // Extensions are compared in lower case. ".dvd" and ".blu-ray" entries stand for
                // disc folders, so they play from @directory, and a Blu-ray plays only if its
                // index.bdmv exists. An ".iso" file is passed to PlayDVD as the file itself.
                if (file.ToLower().EndsWith(".dvd"))
                {
                    PluginHelperFactory.GetPluginHelper().PlayDVD((String)selectedObject.properties["@directory"]);
                }
                else if (file.ToLower().EndsWith(".blu-ray"))
                {
                    String fileToPlay = ((String)selectedObject.properties["@directory"]) + "\\index.bdmv";
                    if (File.Exists(fileToPlay))
                        PluginHelperFactory.GetPluginHelper().PlayVideoFile(fileToPlay);
                }
                else if (file.ToLower().EndsWith(".iso"))
                {
                    PluginHelperFactory.GetPluginHelper().PlayDVD(file);
                }
                else
                {
                    // Preset checking options
                    int duration = 0;
                    // Loads the saved position and duration for the file. Both feed the resume
                    // decision below.
                    int pos = PlaybackPositionHelper.GetPlaybackPosition(file, out duration);
                    bool doResume = true;

                    // Work out if this is a MVP
                    if (PluginHelperFactory.GetPluginHelper().GetClientIdentifier().StartsWith("MVP-") && (!file.ToLower().EndsWith(".mpg")) && (!file.ToLower().EndsWith(".ts")))
                        doResume = false;

                    // Check for config settings
                    if (!SettingsHelper.GetInstance().GetSetting("/Settings/General/PromptForResumeDVD", true))
                        doResume = false;

                    // Check if the recording is finished - in that case ignore
                    bool recordFinished = false;
                    // A position within 15 of the duration counts as finished. For example, pos
                    // 3590 with duration 3600 gives 3605 > 3600, so there is no prompt. With both
                    // values 0, 15 > 0 also marks it finished.
                    if ((pos + 15) > duration)
                        recordFinished = true;

                    // Check if it's a video we have watched before
                    if ((pos != 0) && (pos > 10) && (selectedObject.properties.ContainsKey("@quietResume")))
                    {
                        if ((bool)(selectedObject["@quietResume"]) == false)
                        {
                            PluginHelperFactory.GetPluginHelper().PlayVideoFile(file);
                        }
                        else
                        {
                            // Don't prompt
                            Hashtable extraInfo = new Hashtable();
                            extraInfo["RESUME_FROM"] = pos;
                            PluginHelperFactory.GetPluginHelper().PlayVideoFile(file, extraInfo);

                            if (!file.EndsWith(".ts"))
                            {
                                //Newer hardware players will restore the position, this is a fallback if they don't
                                IPlaybackProxy playbackProxy = PluginHelperFactory.GetPluginHelper().GetPlaybackProxy();
                                if (playbackProxy != null)
                                    playbackProxy.SetPosition(pos);
                            }
                        }
                    }
                    else if ((pos != 0) && (pos > 10) && (doResume) && (!recordFinished))
                    {
                        // Ask for subsequent playback
                        Logger.Debug("File previously played to: " + pos);
                        // The message box uses this object as its callback. The Resume or Restart
                        // answer arrives in PluginCallback, which replays the same file from
                        // either the selection or overrideObject.
                        SimpleMessageBox simpleMsg = new SimpleMessageBox(new Hashtable() { { "@message", skinHelper.GetTranslation("Do you want to resume or restart playback of:") + Environment.NewLine + Environment.NewLine + Path.GetFileName(file) } }, "Resume", "Restart", this);
                        PluginHelperFactory.GetPluginHelper().ActivatePopup(simpleMsg);
                    }
                    else
                    {
                        // First time watching
                        Logger.Debug("File not previously played (pos:" + pos + ", dur:" + duration + ")");
                        PluginHelperFactory.GetPluginHelper().PlayVideoFile(file);
                    }
                }

                // Cleared for every item activation. LibraryDetailsCallback therefore sets
                // overrideObject after this call, not before.
                overrideObject = null;
            }
        }

        /// <summary>
        /// Fills the per-entry Hashtable used by the skin. The "GOT_METADATA" marker makes the work
        /// run once per entry; later renders return the table unchanged. The same Hashtable
        /// instance is returned.
        /// </summary>
        public override Hashtable UpdateOnRenderElement(Hashtable parameters)
        {
            if ((String)parameters["@type"] == "item")
            {
                // Videos only need an image and basic description for now
                String path = (String)parameters["@file"];
                // Builds a lookup title by cutting at the last '.' and then at the first '_'. For
                // example, "Heat_1995.mkv" becomes "Heat_1995" and then "Heat". This title is the
                // cache key for posters.
                String title = (String)parameters["@name"];
                if (title.Contains("."))
                    title = title.Substring(0, title.LastIndexOf('.'));

                if (title.Contains("_"))
                    title = title.Substring(0, title.IndexOf("_"));

                if (!parameters.ContainsKey("GOT_METADATA"))
                {
                    var metaData = MetaDataHelper.GetMetaData(path);

                    // View Status
                    parameters["@alreadyViewed"] = false;
                    // An entry counts as viewed only if the file exists and has a recorded
                    // playback date. Any exception leaves it unviewed.
                    try
                    {
                        if ((File.Exists(path)) && (PlaybackPositionHelper.GetLastPlaybackDate(path) != DateTime.MinValue ))
                            parameters["@alreadyViewed"] = true;
                    }
                    catch (Exception) { }

                    parameters["@title"] = metaData.Title;
                    parameters["@subtitle"] = metaData.Subtitle;
                    parameters["@description"] = metaData.Description;
                    parameters["@duration"] = metaData.Duration;
                    parameters["@year"] = metaData.Year;
                    parameters["@genre"] = metaData.Genre;
                    parameters["@rating"] = metaData.Rating;
                    parameters["@hasMetaData"] = metaData.HasMetaData;
                    // For items, this flag simply mirrors HasMetaData. The container branch
                    // computes it separately.
                    parameters["@hasMetaDataAndDescription"] = metaData.HasMetaData;
                    parameters["@hasImage"] = metaData.HasImage;
                    parameters["@isFolderWithNoPreviewImage"] = false;
                    parameters["@hasMetaDataAndImage"] = metaData.HasMetaData && metaData.HasImage;
                    parameters["@hasMetaDataAndNoImage"] = metaData.HasMetaData && !metaData.HasImage;
                    parameters["@hasImageAndNoMetaData"] = !metaData.HasMetaData && metaData.HasImage;
                    parameters["@hasNeitherMetaDataAndImage"] = !metaData.HasMetaData && !metaData.HasImage;

                    // See if we have a cached poster/image
                    var posterDetails = MetadataManager.GetInstance().GetCachedMetadataEntity(title);
                    bool gotPosterFile = false;
                    if (posterDetails != null)
                    {
                        parameters["@metadataEntity"] = posterDetails;
                        if (posterDetails.posterURL != null)
                        {
                            parameters["@hasImage"] = true;
                            parameters["@posterFile"] = posterDetails.posterURL;
                            gotPosterFile = true;
                        }
                        else if (parameters.ContainsKey("@title"))
                        {
                            posterDetails = MetadataManager.GetInstance().GetCachedMetadataEntity((String)parameters["@title"]);
                            if ((posterDetails != null) && (posterDetails.posterURL != null))
                            {  
                                parameters["@hasImage"] = true;
                                parameters["@posterFile"] = posterDetails.posterURL;
                                gotPosterFile = true;
                            }
                        }
                    }

                    if (!gotPosterFile)
                    {
                        // Try and extract from folder
                        String imageFile = Path.ChangeExtension(path, "jpg");
                        if (File.Exists(imageFile))
                        {
                            gotPosterFile = true;
                            parameters["@hasImage"] = true;
                            parameters["@posterFile"] = imageFile;
                        }
                        else
                        {
                            imageFile = Path.ChangeExtension(path, "png");
                            if (File.Exists(imageFile))
                            {
                                gotPosterFile = true;
                                parameters["@hasImage"] = true;
                                parameters["@posterFile"] = imageFile;
                            }
                        }
                    }

                    if (!gotPosterFile)
                    {
                        // Check in the dir for folder.{png,jpg} or [cover.{png,jpg}]
                        String directory = (String)parameters["@directory"];
                        if (!directory.EndsWith(Path.DirectorySeparatorChar.ToString()))
                            directory += Path.DirectorySeparatorChar;

                        if (File.Exists(directory + "folder.jpg"))
                        {
                            parameters["@hasImage"] = true;
                            parameters["@posterFile"] = directory + "folder.jpg";
                        }
                        else if (File.Exists(directory + "folder.png"))
                        {
                            parameters["@hasImage"] = true;
                            parameters["@posterFile"] = directory + "folder.png";
                        }
                        else if (File.Exists(directory + "cover.jpg"))
                        {
                            parameters["@hasImage"] = true;
                            parameters["@posterFile"] = directory + "cover.jpg";
                        }
                        else if (File.Exists(directory + "cover.png"))
                        {
                            parameters["@hasImage"] = true;
                            parameters["@posterFile"] = directory + "cover.png";
                        }
                    }

                    parameters["GOT_METADATA"] = "done";
                }
            }
            else if ((String)parameters["@type"] == "container")
            {
                // Extract metadata if present
                String path = (String)parameters["@directory"];

                // Containers follow the same once-only rule through "GOT_METADATA". Their metadata
                // may come from the folder or from the single video inside it.
                if (!parameters.ContainsKey("GOT_METADATA"))
                {
                    // Pull through what we know already
                    if (parameters.ContainsKey("FORCE_REFESH"))
                    {
                        // Drops the cached metadata for this folder so that GetMetaData below
                        // reads it again.
                        MetaDataHelper.ClearMetaDataCacheFor(path);
                        parameters.Remove("FORCE_REFRESH");
                    }

                    // We default to not having meta data and no image
                    bool hasMetaDataAndDescription = false;

                    // Because we need to fall back on embedded metadata for this folder for the default from cache
                    MetaDataHelper metaData = MetaDataHelper.GetMetaData(path);

                    if (metaData.HasMetaData)
                        hasMetaDataAndDescription = true;

                    // Because we can also fall back on the file with metadata in this folder
                    if ((!metaData.HasMetaData) && (path.Length > 4))
                    {
                        // Fallback for folders without their own metadata. The length test
                        // excludes short paths such as "..", and only leaf folders qualify. Any IO
                        // exception ends the fallback silently, and the folder's own metadata is
                        // kept.
                        try
                        {
                            var subDirectories = Directory.GetDirectories(path).Length;

                            if (subDirectories == 0)
                            {
                                // Look for metadata in the first file in this folder
                                if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                                    path += Path.DirectorySeparatorChar;

                                var filesInThisDirectory = System.IO.Directory.GetFiles(path);
                                List<String> potentialMetadataFiles = new List<String>();
                                foreach (var file in filesInThisDirectory)
                                    if (extensionRegEx.IsMatch(file.ToLower()))
                                        potentialMetadataFiles.Add(file);

                                string metadataFile = null;
                                // One matching file supplies the metadata. With two files, the
                                // first is chosen unless it contains "-trailer", in which case the
                                // second is chosen. With none, or three or more, nothing is
                                // chosen.
                                if (potentialMetadataFiles.Count == 1)
                                {
                                    metadataFile = potentialMetadataFiles[0];
                                }
                                else if (potentialMetadataFiles.Count == 2)
                                {
                                    // Not guarenteed sorting so check file names and work accordingly
                                    if (potentialMetadataFiles[0].Contains("-trailer"))
                                        metadataFile = potentialMetadataFiles[1];
                                    else
                                        metadataFile = potentialMetadataFiles[0];
                                }

                                if (metadataFile != null)
                                {
                                    // New look for metadata
                                    metaData = MetaDataHelper.GetMetaData(metadataFile);
                                    // From here on, metaData describes the chosen file, so every
                                    // field written below comes from that file. A non-empty
                                    // description is enough to allow the details screen in
                                    // ActivateItem.
                                    if (metaData.Description != "")
                                    {
                                        hasMetaDataAndDescription = true;
                                    }

                                    // Maybe copy the image to a folder.jpg? this might work around pass through meta data loss (colour blobs in my library as on MVP)
                                    try
                                    {
                                        // Copies the file's image into the folder as folder.jpg or
                                        // folder.png, chosen by its ending. This happens only when
                                        // neither folder image exists yet. Copy failures are
                                        // ignored.
                                        if ((metaData.HasImage) && (!File.Exists(path + "folder.jpg")) && (!File.Exists(path + "folder.png")) && (File.Exists(metaData.ImageFile)))
                                        {
                                            if (metaData.ImageFile.EndsWith("jpg"))
                                                File.Copy(metaData.ImageFile, path + "folder.jpg");
                                            else if (metaData.ImageFile.EndsWith("png"))
                                                File.Copy(metaData.ImageFile, path + "folder.png");
                                        }
                                    }
                                    catch (Exception) { }
                                }
                            }
                        }
                        catch (Exception) { }
                    }

                    parameters["@alreadyViewed"] = false;
                    parameters["@title"] = metaData.Title;
                    parameters["@subtitle"] = metaData.Subtitle;
                    parameters["@description"] = metaData.Description;
                    parameters["@duration"] = metaData.Duration;
                    parameters["@year"] = metaData.Year;
                    parameters["@genre"] = metaData.Genre;
                    parameters["@rating"] = metaData.Rating;
                    parameters["@hasMetaData"] = metaData.HasMetaData;
                    parameters["@hasMetaDataAndDescription"] = hasMetaDataAndDescription;
                    parameters["@hasImage"] = metaData.HasImage;
                    // The flag starts true and is cleared when metadata has an image. It is set
                    // true again further down whenever a cached poster or a folder image is used.
                    parameters["@isFolderWithNoPreviewImage"] = true;
                    if (metaData.HasImage)
                        parameters["@isFolderWithNoPreviewImage"] = false;
                    parameters["@hasMetaDataAndImage"] = metaData.HasMetaData && metaData.HasImage;
                    parameters["@hasMetaDataAndNoImage"] = metaData.HasMetaData && !metaData.HasImage;
                    parameters["@hasImageAndNoMetaData"] = !metaData.HasMetaData && metaData.HasImage;
                    parameters["@hasNeitherMetaDataAndImage"] = !metaData.HasMetaData && !metaData.HasImage;

                    // Set before the cache lookup below, so a failing lookup still leaves the
                    // entry marked as done.
                    parameters["GOT_METADATA"] = "done";

                    // Capability check
                    if ((String)parameters["@directory"] == "..")
                        parameters["@hasImage"] = false;

                    // Check for cached metadata for this thing
                    var posterDetails = MetadataManager.GetInstance().GetCachedMetadataEntity(metaData.Title);
                    // A cached entity found under the metadata title supplies the poster URL
                    // first. Without a URL, folder images are tried in the order folder.png,
                    // folder.jpg, cover.png, cover.jpg, which differs from the item branch's
                    // order. Folder images are checked here only when a cached entity exists.
                    if (posterDetails != null)
                    {
                        parameters["@metadataEntity"] = posterDetails;
                        if (posterDetails.posterURL != null)
                        {
                            parameters["@hasImage"] = true;
                            parameters["@isFolderWithNoPreviewImage"] = true;
                            parameters["@posterFile"] = posterDetails.posterURL;
                        }
                        else
                        {
                            // See if we have a folder.jpg in this place too
                            foreach (var imageToCheck in new string[] { "folder.png", "folder.jpg", "cover.png", "cover.jpg" })
                            {
                                String potentialPoster = Path.Combine(path, imageToCheck);
                                if (System.IO.File.Exists(potentialPoster))
                                {
                                    parameters["@hasImage"] = true;
                                    parameters["@isFolderWithNoPreviewImage"] = true;
                                    parameters["@posterFile"] = potentialPoster;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            return parameters;
        }

        /// <summary>
        /// Return an SKBitmap for this element (needs to be unique per-element to enable the normal caching functionality)
        /// or null if there is none.
        /// </summary>
        /// <param name="parameters"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public override SKBitmap GetImage(Hashtable parameters, String name, int width, int height)
        {
            // Only the "@previewImage" slot has an image. The poster path, which may be a URL from
            // the metadata cache, is also passed as the cache key, so every distinct poster is
            // cached separately.
            if ((name == "@previewImage") && (parameters.ContainsKey("@posterFile")))
            {
                string path = (String)parameters["@posterFile"];
                return NorveRix.ImageCache.GetInstance().GetImage(path, width, height, true, false, path);
            }

            return null;
        }

        public override bool OnClick(System.Drawing.PointF location)
        {
            return base.OnClick(location);
        }

        public override bool NeedsRendering()
        {
            // Runs once per selection change, after 800 ms have passed. For example, with a
            // selection at time t, polls at t+0.5s change nothing and a poll at t+0.9s resets the
            // timestamp. Further polls skip the block until SelectedItem stamps a new time.
            if ((lastSelectionChange != DateTime.MinValue) && (lastSelectionChange.AddMilliseconds(800) < DateTime.Now))
            {
                if (SettingsHelper.GetInstance().GetSetting("/Settings/General/ShowFanArtForSubDirectories", true))
                {
                    ListObject selectedObject = uiList.GetSelectedObject();
                    if ((selectedObject != null) && (selectedObject.properties.ContainsKey("@directory")))
                    {
                        String imageKey = null;
                        if (selectedObject.properties["@type"] == "item")
                        {
                            // For items we look for a cover.jpg with the same name or the poster for the item in the metadata 
                            imageKey = (String)selectedObject.properties["@name"];
                            if (imageKey.Contains("."))
                                imageKey = imageKey.Substring(0, imageKey.LastIndexOf('.'));

                            if (imageKey.Contains("_"))
                                imageKey = imageKey.Substring(0, imageKey.IndexOf("_"));
                        }
                    }
                }

                lastSelectionChange = DateTime.MinValue;
            }

            var changed = base.NeedsRendering();

            // A pending forced fan-art refresh makes this method report a change even when the
            // base class reports none.
            if (fanArtForcedRefresh)
                changed = true;

            return changed;
        }

        /// <summary>
        /// The base class is told first. The item's cache key is derived the same way as the lookup
        /// title in UpdateOnRenderElement, and the timestamp is recorded last.
        /// </summary>
        public override void SelectedItem(ListObject selectedObject)
        {
            base.SelectedItem(selectedObject);

            // Libraries that support fan art
            String imageKey = null;
            if ((selectedObject != null) && (selectedObject.properties.ContainsKey("@directory")))
            {
                if ((String)selectedObject.properties["@type"] == "item")
                {
                    // For items we look for a cover.jpg with the same name or the poster for the item in the metadata 
                    imageKey = (String)selectedObject.properties["@name"];
                    if (imageKey.Contains("."))
                        imageKey = imageKey.Substring(0, imageKey.LastIndexOf('.'));

                    if (imageKey.Contains("_"))
                        imageKey = imageKey.Substring(0, imageKey.IndexOf("_"));

                }
            }

            if (imageKey != null)
            {
                var posterDetails = MetadataManager.GetInstance().GetCachedMetadataEntity(imageKey);
                if (posterDetails != null)
                    if (posterDetails.posterURL != null)
                        Logger.Debug("got");
            }

            // Starts the 800 ms window that NeedsRendering waits out.
            lastSelectionChange = DateTime.Now;
        }


        #region LibraryDetailsScreenMultipleFiles.ILibraryDetailsCallback Members

        public void LibraryDetailsCallback(string filename)
        {
            ListItem item = new ListItem();
            item["@type"] = "item";
            item["@file"] = filename;
            ActivateItem(item);

            overrideObject = item;
        }

        #endregion

        #region LibraryDetailsScreenMultipleFiles.ILibraryDetailsCallback Members

        public void LibraryDetailsCallback(string filename, bool resume)
        {
            ListItem item = new ListItem();
            item["@type"] = "item";
            item["@file"] = filename;
            item["@quietResume"] = resume;
            ActivateItem(item);

            overrideObject = item;
        }

        #endregion

        /// <summary>
        /// base.LoadList rebuilds the list. While fanArtPreloadThread exists, the current selection
        /// is passed to SelectedItem again, which restarts the 800 ms fan-art timer for it.
        /// </summary>
        protected override void LoadList()
        {
            Logger.Debug("LoadList()@1");

            base.LoadList();

            // The following code handles when we're preloading fan art and in order to default the selected item any quick button navigation we need to set the selection
            // if the thread that gives the impression to the plugin caller that this is being loaded from cache happens to be active when LoadList is called.  If not this
            // will also fix things up
            if (fanArtPreloadThread != null)
            {
                if (uiList.GetSelectedObject() != null)
                {
                    SelectedItem(uiList.GetSelectedObject());
                }
            }

            Logger.Debug("LoadList()@2");
        }

        /// <summary>
        /// Called when the button strip has a button clicked.
        /// </summary>
        /// <param name="button"></param>
        public override void ButtonStripCallback(string button)
        {
            // Derives a search key and queries every registered metadata plugin. The ".." entry
            // and entries without @directory fall through to the base class.
            if (button == "MetaData")
            {
                // Perform a metadata search on the currently selected object
                ListObject selectedObject = uiList.GetSelectedObject();
                if ((selectedObject != null) && (selectedObject.properties.ContainsKey("@directory")))
                {
                    String path = (String)selectedObject.properties["@directory"];
                    if (path != "..")
                    {
                        // Get the appropriate type of title etc.
                        String keyForSearch = "";
                        var results = new List<MetadataSearchResult>();
                        if (selectedObject.properties["@type"] == "item")
                        {
                            // Items use the same trimming as UpdateOnRenderElement. Containers use
                            // their last path segment, so "D:\Films\Heat\" gives "Heat".
                            keyForSearch = (String)selectedObject.properties["@name"];
                            if (keyForSearch.Contains("."))
                                keyForSearch = keyForSearch.Substring(0, keyForSearch.LastIndexOf('.'));

                            if (keyForSearch.Contains("_"))
                                keyForSearch = keyForSearch.Substring(0, keyForSearch.IndexOf("_"));
                        }
                        else
                        {
                            if (path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                                path = path.Substring(0, path.Length - 1);

                            keyForSearch = path.Substring(path.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                        }

                        foreach (var metadataPlugin in PluginRegistry.GetInstance().GetMetadataPlugins())
                            results.AddRange(metadataPlugin.Value.Search(keyForSearch));

                        if (results.Count > 0)
                        {
                            List<Object> metadataSearchResults = new List<Object>();
                            foreach (MetadataSearchResult result in results)
                                metadataSearchResults.Add(result);

                            // The popup reports back through this object. Because of the explicit
                            // IPluginCallback implementation, a selection arrives there and is
                            // downloaded by the plugin that produced it.
                            IScreenPlugin metadataSelectorPopup = new MetadataSelectorPopup(metadataSearchResults);
                            metadataSelectorPopup.SetPluginCallback(this);
                            PluginHelperFactory.GetPluginHelper().ActivatePopup(metadataSelectorPopup);
                        }
                        else
                        {
                            PluginHelperFactory.GetPluginHelper().ShowMessage("No shows could be found matching: " + keyForSearch);
                        }

                        // Returns so that the base class does not also handle "MetaData".
                        return;
                    }
                }
            }

            base.ButtonStripCallback(button);
        }

        /// <summary>
        /// A SelectListItem from the metadata popup downloads the chosen result through the plugin
        /// that produced it. Every command from that popup then closes it. Callbacks from any other
        /// source go on to PluginCallback.
        /// </summary>
        void IPluginCallback.PluginCallback(object source, string command, object args)
        {
            if (source is MetadataSelectorPopup)
            {
                if (command == "SelectListItem")
                {
                    // This is where we select the thing from the list
                    MetadataSearchResult result = (MetadataSearchResult)args;
                    result.metadataPlugin.Download(result);
                }

                // Disable the popup
                PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                return;
            }

            PluginCallback(source, command, args);
        }
    }
}
