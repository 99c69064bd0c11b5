/*
 * Shows the details screen for one video file, with play, resume, trailer, delete, metadata,
 * archive and colour-flag actions. The constructor looks for a scheduled recording matching the
 * file and subscribes to session events. Initialise then calls LoadMetaData, which fills the
 * shared args table that the details panel renders; later key presses, the RELOAD_METADATA event
 * and popup callbacks update that same table. Actions come from three places: the left button list
 * (HandleButtonCommand), the top button strip and keys (HandleCommand, OnKeyDown), and popups
 * reporting back (PluginCallback). Colour flags are stored both on the recording object and in the
 * SCHEDULED_RECORDING table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Drawing;
using System.IO;
using TalneNia;
using NorveRix;
using NorveRix.Base;
using NorveRix.Controls;
using NorveRix.Utility;
using LandaRia.Utility;
using LandaRia.TV;

namespace LandaRia.Libraries
{
    public class LibraryDetailsScreenSingleFile : NewStyleButtonPlugin, UiButtonList.IUiButtonListCallback, IEventNotification, IPluginCallback
    {
        /// <summary>
        /// Details panel built from args; reassigning its Args is how later changes to the flags or
        /// metadata reach the screen.
        /// </summary>
        private UiStatic detailsStatic;
        /// <summary>
        /// Left-hand action list; its Selected state decides whether keys go to it or to the top
        /// button strip.
        /// </summary>
        private UiButtonList buttonList;
        private string file = "";
        private ILibraryDetailsCallback callback;

        /// <summary>
        /// Optional background image supplied by the caller; when null the screen reports no fan
        /// art and adds nothing behind the panel.
        /// </summary>
        private UiElement fanArtElement;

        /// <summary>
        /// Template values for the details skin, keyed by "@" names. LoadMetaData replaces the
        /// whole table, so any value set before it runs is lost.
        /// </summary>
        private Hashtable args;
        /// <summary>
        /// Recording whose file matches this screen's file, or null for a plain library file;
        /// archiving, colour flags and recording-style delete depend on it.
        /// </summary>
        private ScheduledRecording recording;

        /// <summary>
        /// Lets the opening screen start playback; filename is the file to play and resume says
        /// whether to continue from the saved position.
        /// </summary>
        public interface ILibraryDetailsCallback
        {
            void LibraryDetailsCallback(string filename, bool resume);
        }

        /// <summary>
        /// Registers this screen on the event bus for the current session so it receives
        /// RELOAD_METADATA; Dispose removes the same registration.
        /// </summary>
        public LibraryDetailsScreenSingleFile(string file, IScreenPlugin returnPlugin, ILibraryDetailsCallback callback, UiElement fanArtElement)
        {
            this.file = file;
            this.returnPlugin = returnPlugin;
            this.callback = callback;
            this.fanArtElement = fanArtElement;

            // Null when no scheduled recording matches the file.
            recording = ScheduledRecording.LoadFromFileName(file);

            EventBus.GetInstance().AddListener(SessionHelper.GetSID(), this);
        }

        public override void Dispose()
        {
            EventBus.GetInstance().RemoveListener(SessionHelper.GetSID(), this);
            base.Dispose();
        }

        protected override SkinHelper GetSkinHelper()
        {
            return new SkinHelper(@"Videos\details-single.xml");
        }


        /// <summary>
        /// Builds the top strip: Back is always present, Delete and MetaData depend on settings
        /// that default to on, and Archive appears only for a recording. For example, a plain
        /// library file with default settings gives Back, Delete, MetaData.
        /// </summary>
        protected override string[] GetButtonList()
        {
            List<string> buttonsList = new List<string>();

            buttonsList.Add("Back");
            if (SettingsHelper.GetInstance().GetSetting("/Settings/LibraryDirectories/AllowVideoDelete", true))
            {
                buttonsList.Add("Delete");
            }

            if (SettingsHelper.GetInstance().GetSetting("/Settings/General/DownloadMetadata", true))
            {
                buttonsList.Add("MetaData");
            }

            if (recording != null)
            {
                buttonsList.Add("Archive");
            }

            return buttonsList.ToArray();
        }

        protected override void Initialise()
        {
            initialised = true;

            skinHelper = GetSkinHelper();

            // A length of 0 means no saved position, which decides between Play and Resume/Restart
            // below.
            int pos = 0;
            int length = PlaybackPositionHelper.GetPlaybackPosition(file, out pos);

            // Without a supplied fan art element, look for a bitmap: first the cached metadata's
            // fan art URL, then "<name>.fanart.png" and then ".fanart.jpg" under the data
            // directory's media/shows folder.
            if (fanArtElement == null)
            {
                string directory = Path.GetDirectoryName(file);
                SkiaSharp.SKBitmap bmp = null;

                MetadataEntity entity = MetadataManager.GetInstance().GetCachedMetadataEntity(directory);

                if (entity.fanartURL != null)
                {
                    bmp = SkinHelper.FromFile(entity.fanartURL);
                }

                if (bmp == null)
                {
                    // Drops a trailing separator so that LastIndexOf finds the separator before
                    // the folder's name and not the one at the end.
                    string folder = directory;
                    if (folder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        folder = folder.Substring(0, folder.Length - 1);
                    }
       
                    if (folder.Contains("\\"))
                    {
                        folder = folder.Substring(folder.LastIndexOf(Path.DirectorySeparatorChar));
                        string directoryPath = SettingsHelper.GetInstance().GetDataDirectory() + @"media" + Path.DirectorySeparatorChar + @"shows" + Path.DirectorySeparatorChar;

                        if (File.Exists(directoryPath + folder + ".fanart.png"))
                        {
                            bmp = ImageCache.FromFile(directoryPath + folder + ".fanart.png");
			}
                        else if (File.Exists(directoryPath + folder + ".fanart.jpg"))
                        {
                            bmp = ImageCache.FromFile(directoryPath + folder + ".fanart.jpg");
                        }
                    }
                }
            }

            // Has to run before args is used below, because it creates the args table.
            LoadMetaData();

            bool showTrailer = false;
            if (File.Exists(file))
            {
                // The trailer name is the file name with "-trailer" before the extension, e.g.
                // "Movie.mkv" becomes "Movie-trailer.mkv". The trailer check runs only when the
                // main file exists.
                if (File.Exists(file.Replace(Path.GetExtension(file), "-trailer"+Path.GetExtension(file))))
                {
                    showTrailer = true;
                }
            }

            List<string> buttonNames = new List<string>();
            buttonNames.Add("Back");
            if (showTrailer)
            {
                buttonNames.Add("Trailer");
            }

            // A saved position gives Resume and Restart; otherwise the only play button is Play.
            if (length != 0)
            {
                buttonNames.Add("Resume");
                buttonNames.Add("Restart");
            }
            else
            {
                buttonNames.Add("Play");
            }

            // Delete appears in the left list only when the screen was opened from Recordings2;
            // the top strip has its own Delete rule in GetButtonList.
            if (returnPlugin is Recordings2)
            {
                buttonNames.Add("Delete");
            }

            // Replaces the "2" that LoadMetaData writes with the real number of left-hand buttons,
            // so the skin can size the list.
            args["@buttonCount"] = buttonNames.Count.ToString();

            detailsStatic = new UiStatic("Details", args, skinHelper);

            buttonList = new UiButtonList("PopupLeftButtonNormal", "PopupLeftButtonSelected", buttonNames, skinHelper, this);
            // The left list starts with focus and the top strip starts hidden; moving up from the
            // first button or clicking the strip's area shows the strip.
            buttonList.Selected = true;

            uiButtonStrip = new UiButtonStrip("ButtonList", GetButtonList(), this, new Hashtable(), skinHelper);
            uiButtonStrip.Visible = false;
        }

        /// <summary>
        /// Gives focus back to the left button list when the top menu is closed.
        /// </summary>
        public override void LeavingTopMenu()
        {
            buttonList.Selected = true;
        }

        /// <summary>
        /// Fills args from the metadata. Directory-level metadata comes first, then metadata for
        /// the file itself, then, for a recording with no title, the cached EPG event. A metadata
        /// entity is fetched only for recordings.
        /// </summary>
        private void LoadMetaData()
        {
            MetaDataHelper mdh = null;
            int pos = 0;
            int length = PlaybackPositionHelper.GetPlaybackPosition(file, out pos);

            mdh = MetaDataHelper.GetMetaData(Path.GetDirectoryName(file));
            if (!mdh.HasMetaData)
            {
                mdh = MetaDataHelper.GetMetaData(file);
            }
            // An empty title together with a recording means no metadata file was found, so the
            // recording's cached programme details are parsed and used to fill the title and other
            // fields.
            if (mdh.Title == "" && recording != null)
            {
                EPGEvent epgEvent = EPGEvent.Parse(recording.CachedEventDetails);
                if (epgEvent != null)
                {
                    mdh.LoadFromEPGEvent(epgEvent);
                }
            }


            MetadataEntity entity = null;
            
            if (recording != null)
            {
                entity = MetadataManager.GetInstance().GetMetadataEntity(recording);
            }

            args = new Hashtable();
            args["@name"] = mdh.Title;
            args["@subtitleOrAirDate"] = mdh.Subtitle;
            // The subtitle line falls back in order: subtitle, then genre if it is non-empty, then
            // year. An episode with no subtitle but genre "Drama" shows "Drama".
            if (mdh.Subtitle == null || mdh.Subtitle == "")
            {
                if (mdh.Genre != null && mdh.Genre.Length > 0)
                {
                    args["@subtitleOrAirDate"] = mdh.Genre;
                }
                else
                {
                    args["@subtitleOrAirDate"] = mdh.Year;
                }
            }

            args["@description"] = mdh.Description;
            // An image is reported when the metadata has one or when the recording's entity has a
            // poster URL.
            args["@hasImage"] = mdh.HasImage || (entity != null && entity.posterURL != null);
            args["@genre"] = mdh.Genre;
            args["@duration"] = mdh.Duration;
            args["@subtitle"] = mdh.Subtitle;

            if (fanArtElement == null)
            {
                args["@hasFanArt"] = false;
            }
            else
            {
                args["@hasFanArt"] = true;
            }

            // Unlike Initialise, which tests for a non-zero length, this flag is set only for a
            // positive length.
            if (length > 0)
            {
                args["@hasResumeButton"] = true;
            }
            else
            {
                args["@hasResumeButton"] = false;
            }

            // Plain library files have no flags and no period, so the skin gets false and an empty
            // string for them.
            if (recording != null)
            {
                args["@flaggedRed"] = recording.Red;
                args["@flaggedGreen"] = recording.Green;
                args["@flaggedYellow"] = recording.Yellow;
                args["@flaggedBlue"] = recording.Blue;
                args["@period"] = DateHelper.GetPeriodDescription(recording.StartTime, recording.EndTime);
            }
            else
            {
                args["@flaggedRed"] = false;
                args["@flaggedGreen"] = false;
                args["@flaggedYellow"] = false;
                args["@flaggedBlue"] = false;
                args["@period"] = "";
            }

            args["@entity"] = entity;

            // Placeholder count; Initialise overwrites it with the number of buttons it builds.
            // Notify reloads metadata without resetting the count, so it then stays "2".
            args["@buttonCount"] = "2";

            // Poster order: folder.jpg, then folder.png, and the entity's poster URL overrides
            // both; if the chosen path does not exist, look under media/shows in the data
            // directory for "<folder>.png" and then "<folder>.jpg".
            if (mdh.HasImage)
            {
                string directory = Path.GetDirectoryName(file);
                
                string poster = directory + "\\folder.jpg";
                if (!File.Exists(poster))
                {
                    poster = directory + "\\folder.png";
                }
                if (entity != null && entity.posterURL != null)
                {
                    poster = entity.posterURL;
                }

                if (File.Exists(poster))
                {
                    args["@image"] = ImageCache.FromFile(poster);
                }
                else
                {
                    string folder = directory;
                    if (folder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        folder = folder.Substring(0, folder.Length - 1);
                    }

                    if (folder.Contains("\\"))
                    {
                        folder = folder.Substring(folder.LastIndexOf(Path.DirectorySeparatorChar));
                        string directoryPath = SettingsHelper.GetInstance().GetDataDirectory() + @"media" + Path.DirectorySeparatorChar + @"shows" + Path.DirectorySeparatorChar;

                        if (File.Exists(directoryPath + folder + ".png"))
                        {
                            args["@image"] = ImageCache.FromFile(directoryPath + folder + ".png");
                        }
                        else if (File.Exists(directoryPath + folder + ".jpg"))
                        {
                            args["@image"] = ImageCache.FromFile(directoryPath + folder + ".jpg");
                        }
                    }
                }
            }
            else if(entity != null && entity.posterURL != null)
            {
                args["@image"] = ImageCache.FromFile(entity.posterURL);
            }
        }

        /// <summary>
        /// Deletes the file if it exists, logging the path; a missing file is skipped without
        /// error.
        /// </summary>
        private void DeleteFile(string filename)
        {
            if (File.Exists(filename))
            {
                Logger.Debug(" -removing: " + filename);
                File.Delete(filename);
            }
        }

        /// <summary>
        /// Handles commands from the top strip and the left list. Exit and Home move focus between
        /// the list and the strip. Commands not finished here, including Delete and Archive after
        /// their work, fall through to the base handler.
        /// </summary>
        protected override bool HandleCommand(string command)
        {
            if (command == "Exit")
            {
                buttonList.Selected = true;
            }
            else if (command == "Home")
            {
                buttonList.Selected = false;
            }
            else if (command == "Delete")
            {
                try
                {
                    string fname = file;

                    // A recording is removed through the schedule helper, which handles its files;
                    // the recordings screen is told to reload through RELOAD_RECORDINGS.
                    if (recording != null)
                    {
                        ScheduleHelperFactory.GetScheduleHelper().DeleteRecording(recording); 
                        PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
                        EventBus.GetInstance().NotifyClient(SessionHelper.GetSID(), "RELOAD_RECORDINGS");
                    }
                    else
                    {                 
                        File.Delete(fname);

                        // Sidecar files are found by swapping the extension: with the default
                        // list, "show.ts" also removes "show.srt", "show.logo.txt" and the rest,
                        // when they exist.
                        string[] extensionsToDelete = SettingsHelper.GetInstance().GetSetting("/Settings/General/DeleteAdditionalExtensions", "srt,txt,log,d2a,edl,csv,bat,wme,vprj,logo.txt,dvbsub,smi").Split(',');
                        foreach (string ext in extensionsToDelete)
                        {
                            string nfname = fname.Replace(Path.GetExtension(fname), "." + ext);
                            DeleteFile(nfname);
                        }

                        // The timing file name is appended to the full name, e.g.
                        // "show.ts.Timing.Info".
                        DeleteFile(fname + ".Timing.Info");


                        string directory = Path.GetDirectoryName(fname);
                        // Removes the folder only when deleting left it with no files; folders
                        // that still hold other files stay.
                        if (Directory.GetFiles(directory).Length == 0)
                        {
                            Directory.Delete(directory);
                        }
                    }

                    // Recordings2 is told before it is reactivated so it can refresh after the
                    // change.
                    if (returnPlugin is Recordings2)
                    {
                        ((Recordings2)returnPlugin).ReturningFromMetadata();
                    }
                    PluginHelperFactory.GetPluginHelper().ActivateScreen(returnPlugin);
                }
                catch(Exception ex)
                {
                    PluginHelperFactory.GetPluginHelper().ShowMessage("Unable to delete file\r\n" + ex.Message);
                }
            }
            else if (command == "MetaData")
            {
                string directory = Path.GetDirectoryName(file);
                // Skipped for ".."; in that case the command goes on to the base handler.
                if (directory != "..")
                {
                    string dir = directory;
                    if (dir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        directory = directory.Substring(0, directory.Length - 1);
                    }

                    // folder is only the last path segment and is used just in the "no shows"
                    // message; the plugins are searched with the full directory path.
                    string folder = directory.Substring(directory.LastIndexOf(Path.DirectorySeparatorChar) + 1);

                    List<MetadataSearchResult> results = new List<MetadataSearchResult>();

                    Dictionary<string, IMetadataPlugin> plugins = PluginRegistry.GetInstance().GetMetadataPlugins();
                    // Results from every registered metadata plugin are merged into one list for
                    // the selector popup.
                    foreach (string key in plugins.Keys)
                    {
                        results.AddRange(plugins[key].Search(directory));
                    }

                    if (results.Count > 0)
                    {
                        List<object> options = new List<object>();

                        foreach (MetadataSearchResult result in results)
                        {
                            options.Add(result);
                        }

                        IScreenPlugin popup = new MetadataSelectorPopup(options);
                        // The selection comes back through PluginCallback, which downloads the
                        // chosen result.
                        popup.SetPluginCallback(this);
                        PluginHelperFactory.GetPluginHelper().ActivatePopup(popup);

                    }
                    else
                    {
                        PluginHelperFactory.GetPluginHelper().ShowMessage("No shows could be found matching: " + folder);
                    }

                    return true;

                }
            }
            else if (command == "Back")
            {
                // Only a Recordings2 caller is handled here; other callers fall through to the
                // base handler for Back.
                if (returnPlugin is Recordings2)
                {
                    ((Recordings2)returnPlugin).ReturningFromMetadata();
                    PluginHelperFactory.GetPluginHelper().ActivateScreen(returnPlugin);

                    return true;
                }

            }
            else if (command == "Archive")
            {
                List<string> options = new List<string>();
                options.Add("[Cancel - do nothing]");
                options.Add("Default");

                // The setting is a "~"-separated list and every other entry, starting with the
                // first, is offered as a name. For example, "A~x~B~y" adds A and B. An empty name
                // ends the list.
                string additional = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ExtraRecordingDirectories", "none");
                if (additional != "none")
                {
                    string[] values = additional.Split('~');
                    for (int i = 0; i < values.Length; i += 2)
                    {
                        if (values[i] == "") { break; }
                        options.Add(values[i]);
                    }
                }

                SimpleListPopup popup = new SimpleListPopup(@"Popups\SelectArchive.xml", options);
                popup.SetPluginCallback(this);
                // The choice comes back through PluginCallback, where a value other than the
                // cancel entry archives the recording to it.
                PluginHelperFactory.GetPluginHelper().ActivatePopup(popup);
            }

            return base.HandleCommand(command);
        }
    

        /// <summary>
        /// While the left list has focus it gets keys first; Up on its first button moves focus to
        /// the top strip instead. Escape returns to the caller. For recordings, colour keys from
        /// the "Recordings" key map toggle the matching flag.
        /// </summary>
        public override bool OnKeyDown(KeyEventArgs e)
        {
            bool keyHandled = false;

            if (buttonList.Selected)
            {
                if (e.KeyCode == Keys.Up && buttonList.GetSelectedButtonIndex() == 0)
                {
                    buttonList.Selected = false;
                    // Shows the strip for 35 seconds from now.
                    uiButtonStrip.VisibleUntil = DateTime.Now.AddSeconds(35);
                    return true;
                }
                keyHandled = buttonList.OnKeyDown(e);
            }

            // Checked after the list has seen the key, and only while the list still has focus, so
            // Escape from the strip goes to the base handler instead.
            if (e.KeyCode == Keys.Escape && buttonList.Selected)
            {
                if (returnPlugin is Recordings2)
                {
                    ((Recordings2)returnPlugin).ReturningFromMetadata();
                }

                PluginHelperFactory.GetPluginHelper().ActivateScreen(returnPlugin);
                return true;
            }

            if (recording != null)
            {
                string command = CommandHelper.GetInstance().GetCommand("Recordings", e);

                if (command != null)
                {
                    if (command == "Red")
                    {
                        // After toggling, all four flags are copied back and args is reassigned so
                        // the details panel shows the new state.
                        ToggleRed(recording);
                        keyHandled = true;
                        args["@flaggedRed"] = recording.Red;
                        args["@flaggedGreen"] = recording.Green;
                        args["@flaggedYellow"] = recording.Yellow;
                        args["@flaggedBlue"] = recording.Blue;
                        detailsStatic.Args = args;
                    }
                    else if (command == "Green")
                    {
                        ToggleGreen(recording);
                        keyHandled = true;
                        args["@flaggedRed"] = recording.Red;
                        args["@flaggedGreen"] = recording.Green;
                        args["@flaggedYellow"] = recording.Yellow;
                        args["@flaggedBlue"] = recording.Blue;
                        detailsStatic.Args = args;
                    }
                    else if (command == "Yellow")
                    {
                        ToggleYellow(recording);
                        keyHandled = true;
                        args["@flaggedRed"] = recording.Red;
                        args["@flaggedGreen"] = recording.Green;
                        args["@flaggedYellow"] = recording.Yellow;
                        args["@flaggedBlue"] = recording.Blue;
                        detailsStatic.Args = args;
                    }
                    else if (command == "Blue")
                    {
                        ToggleBlue(recording);
                        keyHandled = true;
                        args["@flaggedRed"] = recording.Red;
                        args["@flaggedGreen"] = recording.Green;
                        args["@flaggedYellow"] = recording.Yellow;
                        args["@flaggedBlue"] = recording.Blue;
                        detailsStatic.Args = args;
                    }
                }
            }
            
            if (keyHandled)
            {
                return true;
            }

            return base.OnKeyDown(e);
        }

        /// <summary>
        /// A visible strip gets clicks inside its bounds first. A click on a hidden strip's area
        /// only shows it for 35 seconds and is consumed without running a button.
        /// </summary>
        public override bool OnClick(PointF location)
        {
            if (uiButtonStrip.Visible)
            {
                if (uiButtonStrip.Location.Contains(location))
                {
                    if (uiButtonStrip.OnClick(location))
                    {
                        return true;
                    }
                }
            }
            else
            {
                if (uiButtonStrip.Location.Contains(location))
                {
                    uiButtonStrip.VisibleUntil = DateTime.Now.AddSeconds(35);
                    return true;
                }
            }

            if (buttonList.OnClick(location))
            {
                return true;
            }
            
            return base.OnClick(location);
        }

        public override bool NeedsRendering()
        {
            if (buttonList.NeedsRendering())
            {
                return true;
            }

            return base.NeedsRendering();
        }

        /// <summary>
        /// Fan art is inserted at index 0 so it is drawn before, and so beneath, every other
        /// element.
        /// </summary>
        public override List<UiElement> GetRenderList()
        {
            List<UiElement> list = base.GetRenderList();
            list.AddRange(detailsStatic.GetRenderList());
            list.AddRange(buttonList.GetRenderList());

            lock (skinHelper)
            {
                if (fanArtElement != null)
                {
                    list.Insert(0, fanArtElement);
                }
            }
            return list;
        }

        /// <summary>
        /// Callback from the left button list. Back and Delete go through HandleCommand; the play
        /// buttons go to the opener's callback.
        /// </summary>
        public void HandleButtonCommand(string buttonName)
        {
            if (buttonName == "Back")
            {
                HandleCommand("Back");

            }
            else if (buttonName == "Delete")
            {
                HandleCommand("Delete");
            }
            else if (buttonName == "Play" || buttonName == "Restart")
            {
                // Restart and Play both ask for playback from the start; only Resume passes true.
                callback.LibraryDetailsCallback(file, false);
            }
            else if (buttonName == "Resume")
            {
                callback.LibraryDetailsCallback(file, true);
            }
            else if (buttonName == "Trailer")
            {
                // Builds the same "-trailer" name that Initialise checked before adding the
                // Trailer button.
                string trailerfile = file.Replace(Path.GetExtension(file), "-trailer" + Path.GetExtension(file));
                callback.LibraryDetailsCallback(trailerfile, false);
            }
        }

        /// <summary>
        /// On RELOAD_METADATA, clears the cached metadata for the file's directory, without a
        /// trailing separator, rebuilds args and pushes the new values to the details panel.
        /// </summary>
        public void Notify(string eventName, object eventArg)
        {
            if (eventName == "RELOAD_METADATA")
            {
                string directory = Path.GetDirectoryName(file);
                string dir = directory;
                if (dir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    directory = directory.Substring(0, directory.Length - 1);
                }

                MetaDataHelper.ClearMetaDataCacheFor(directory);

                LoadMetaData();
                detailsStatic.Args = args;
            }
        }

        /// <summary>
        /// Handles results from the two popups this screen opens. Both branches close the popup
        /// whatever the command, so cancelling also dismisses it.
        /// </summary>
        public void PluginCallback(object source, string command, object args)
        {
            if (source is MetadataSelectorPopup)
            {
                if (command == "SelectListItem")
                {
                    // Each search result carries the plugin that found it, and that plugin
                    // downloads the result.
                    MetadataSearchResult result = (MetadataSearchResult)args;
                    result.metadataPlugin.Download(result);
                }

                PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
            }
            else if (source is SimpleListPopup)
            {
                if (recording != null)
                {
                    string value = (string)args;
                    // "Default" and the extra directory names are passed to the archive call as
                    // they were shown; null and the cancel entry do nothing.
                    if (value != null && value != "[Cancel - do nothing]")
                    {
                        PluginHelperFactory.GetPluginHelper().ShowMessage("...Archiving...");
                        RecordingServiceProxy.GetInstance().ArchiveRecording(recording, value);
                    }
                }

                PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
            }
        }

        private static void ExecuteForRecording(DatabaseHelper dbHelper, DbConnection conn, string sql, ScheduledRecording recording)
        {
            IDbCommand command = dbHelper.CreateCommand(conn, sql);
            IDbDataParameter parameter = command.CreateParameter();
            parameter.ParameterName = "@oid";
            parameter.Value = recording.OID;
            command.Parameters.Add(parameter);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Flips the flag in memory first, then stores 'Y' when set or null when cleared. A
        /// database error is only logged, so the in-memory flag can differ from the stored one. The
        /// connection is returned after the try block on both paths.
        /// </summary>
        private void ToggleRed(ScheduledRecording recording)
        {
            recording.Red = !recording.Red;

            DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
            DbConnection conn = dbHelper.GetConnection();
            try
            {
                string sql = "update SCHEDULED_RECORDING set red=null where oid=@oid";
                if (recording.Red)
                {
                    sql = "update SCHEDULED_RECORDING set red='Y' where oid=@oid";
                }

                ExecuteForRecording(dbHelper, conn, sql, recording);
            }
            catch (Exception ex)
            {
                Logger.Debug("Unexpected error updating color: " + ex.ToString());
            }
            dbHelper.FreeConnection(conn);
        }
    
        /// <summary>
        /// Same flip-then-store pattern as ToggleRed, for the green column.
        /// </summary>
        private void ToggleGreen(ScheduledRecording recording)
        {
            recording.Green = !recording.Green;

            DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
            DbConnection conn = dbHelper.GetConnection();
            try
            {
                string sql = "update SCHEDULED_RECORDING set green=null where oid=@oid";
                if (recording.Green)
                {
                    sql = "update SCHEDULED_RECORDING set green='Y' where oid=@oid";
                }

                ExecuteForRecording(dbHelper, conn, sql, recording);
            }
            catch (Exception ex)
            {
                Logger.Debug("Unexpected error updating color: " + ex.ToString());
            }
            dbHelper.FreeConnection(conn);
        }

        /// <summary>
        /// Same flip-then-store pattern as ToggleRed, for the yellow column.
        /// </summary>
        private void ToggleYellow(ScheduledRecording recording)
        {
            recording.Yellow = !recording.Yellow;

            DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
            DbConnection conn = dbHelper.GetConnection();
            try
            {
                string sql = "update SCHEDULED_RECORDING set yellow=null where oid=@oid";
                if (recording.Yellow)
                {
                    sql = "update SCHEDULED_RECORDING set yellow='Y' where oid=@oid";
                }

                ExecuteForRecording(dbHelper, conn, sql, recording);
            }
            catch (Exception ex)
            {
                Logger.Debug("Unexpected error updating color: " + ex.ToString());
            }
            dbHelper.FreeConnection(conn);
        }

        /// <summary>
        /// Same flip-then-store pattern as ToggleRed, for the blue column.
        /// </summary>
        private void ToggleBlue(ScheduledRecording recording)
        {
            recording.Blue = !recording.Blue;

            DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
            DbConnection conn = dbHelper.GetConnection();
            try
            {
                string sql = "update SCHEDULED_RECORDING set blue=null where oid=@oid";
                if (recording.Blue)
                {
                    sql = "update SCHEDULED_RECORDING set blue='Y' where oid=@oid";
                }

                ExecuteForRecording(dbHelper, conn, sql, recording);
            }
            catch (Exception ex)
            {
                Logger.Debug("Unexpected error updating color: " + ex.ToString());
            }
            dbHelper.FreeConnection(conn);
        }
    }
}
