/*
 * Plays one or more video files through a playback proxy from PlaybackProxyFactory, and adds
 * resume handling, periodic position saving, commercial skip points, subtitles, cover art and
 * title metadata, and routing of input to the OSD and plugins. PlayFiles picks the queue entry,
 * translates server paths in client mode, loads the scheduled recording and EPG event, starts the
 * proxy, and then loads skip points and subtitles. PlaybackEnded advances the queue index and
 * either calls PlayFiles again or stops. RefeshOSD reloads skip points every 20 seconds, stores
 * the position at most once a minute and applies a deferred resume once its time has passed. Stop
 * stores the final position, stops the proxy and disposes the player, while activePlugin and
 * activePluginPopup decide which component receives key presses and clicks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;

using System.IO;
using System.Xml;
using System.Globalization;
using System.Collections;
using System.Diagnostics;

using NorveRix;
using NorveRix.Players;
using LandaRia.TV;
using LandaRia.Utility;
using LandaRia.Subtitles;
using System.Data.Common;
using TalneNia;

namespace LandaRia.Players
{
    /// <summary>
    /// Implements IPluginCallback so that the plugins it activates (player OSD, TV guide, thumbnail
    /// skip) report back through PluginCallback. That method clears activePlugin when a plugin
    /// closes or after a subtitle or audio selection.
    /// </summary>
    public class VideoPlayer : BasePlayer, IPluginCallback
    {
        string windowTarget;
        /// <summary>
        /// Path of the file actually being played, after any client path translation. It is the key
        /// for position storage, media info, skip points, subtitle discovery and cover art lookup.
        /// </summary>
        string filename;
        /// <summary>
        /// Queue and current index. PlayFiles replaces both, and PlaybackEnded increments the index
        /// to move on to the next entry.
        /// </summary>
        List<string> playQueue = new List<string>();
        int playQueueIndex;
        /// <summary>
        /// Programme details read from SCHEDULED_RECORDING for the current file, or null after a
        /// failed query. GetMetaData prefers these for the title and description.
        /// </summary>
        EPGEvent epgEvent;
        /// <summary>
        /// Deferred seek set by SetResume. RefeshOSD applies resumePosition once resumeTime has
        /// passed and then zeroes it so the seek happens only once. A zero position or a MinValue
        /// time disables the seek.
        /// </summary>
        DateTime resumeTime = DateTime.MinValue;
        /// <summary>
        /// When true, Stop records the position as the full duration.
        /// </summary>
        bool endOfFile = false;
        double resumePosition = 0;
        /// <summary>
        /// Size of the last loaded skip data: bytes of the local .edl file, or characters of the
        /// server string. LoadCommericalSkipPoints returns early when the new size matches.
        /// PlayFiles resets it to 0, so each newly started file loads its points.
        /// </summary>
        long lastComskipFileSize = 0;
        /// <summary>
        /// Scheduled recording matching the current file, or null for plain files. Its status and
        /// times drive duration handling for recordings that are still in progress.
        /// </summary>
        private ScheduledRecording recording;
        /// <summary>
        /// Fetched from the recording service on the first GetInfo call and reused by later calls.
        /// </summary>
        private List<KeyValuePair<string, string>> mediaInfo;
        /// <summary>
        /// Set by PlayFiles when a .thumbnails file sits next to the video.
        /// </summary>
        private bool thumbnailsAvailable;
        /// <summary>
        /// Starts at construction time, so the first automatic save happens about a minute into
        /// playback.
        /// </summary>
        private DateTime positionLastStored = DateTime.UtcNow;
        private bool autoStorePosition = true;


        /// <summary>
        /// The AutoStorePosition setting (default true) is read once here, so a changed setting
        /// affects only players created afterwards.
        /// </summary>
        public VideoPlayer(string windowTarget)
        {
            this.windowTarget = windowTarget;
            autoStorePosition = SettingsHelper.GetInstance().GetSetting("/Settings/Playback/AutoStorePosition", true); 
            GetSkinHelper();
        }

        /// <summary>
        /// The skin loaded here also supplies the Timeline rectangles used for click-to-seek in
        /// OnClick.
        /// </summary>
        protected override void GetSkinHelper()
        {
            skinHelper = new SkinHelper("Players\\Video.xml");
        }

        /// <summary>
        /// Schedules a seek instead of seeking immediately. For example, SetResume(now + 5 s, 300)
        /// makes the first RefeshOSD call more than five seconds later seek to 300 and show the
        /// timeline.
        /// </summary>
        public void SetResume(DateTime resumeAtTime, double resumePosition)
        {
            resumeTime = resumeAtTime;
            this.resumePosition = resumePosition;
        }

        ///////////////////////////////////////////////////////////////////////////
        // Called from the main process loop. Overridden to allow us to load
        // the commercial points once the player has stabilised
        ///////////////////////////////////////////////////////////////////////////
        public override void RefeshOSD()
        {
            // nextComskipReload stays at MinValue until PlayFiles has loaded skip points, so no
            // reload runs before playback starts. After that, points are reloaded every 20 seconds
            // so that a changed skip file is picked up.
            if (nextComskipReload != DateTime.MinValue && nextComskipReload < DateTime.Now)
            {
                nextComskipReload = DateTime.Now.AddSeconds(20);
                LoadCommericalSkipPoints();
                // When nothing was found, the next attempt is pushed a further 10 hours out (10
                // hours 20 seconds in total), which in effect ends polling for this file.
                if (commercialSkipPoints == null || commercialSkipPoints.Count == 0)
                {
                    Logger.Debug("Not looking again for commercial skip points");
                    nextComskipReload = nextComskipReload.AddHours(10);
                }
            }

            double position = 0;
            if ( playbackProxy != null )
            { 
                position = playbackProxy.GetPosition();
                double duration = playbackProxy.GetDuration();
                // Saves at most once per 60 seconds, on a background task so the refresh loop does
                // not wait for the store. Position and duration are truncated to whole seconds.
                // The timestamp is updated at once, not when the task completes.
                if (autoStorePosition && positionLastStored.AddSeconds(60) < DateTime.UtcNow) {
                    Task.Factory.StartNew(() =>
                    {
                        PlaybackPositionHelper.StorePlaybackPosition(filename, (int)position, (int)duration, true);
                    });
                    positionLastStored = DateTime.UtcNow;
                }
            }

            // when paused, update the recording duration to include the expanded actual recording period
            if (uiTimelineVisibleUntil > DateTime.Now && playbackProxy is NullPlaybackProxy && recording != null && recording.Status == RecordingStatus.InProgress)
            {
                // The duration becomes the elapsed recording time up to now. For example, a
                // recording that started 30 minutes ago gets 1800 seconds, so the timeline grows
                // while playback is paused.
                if (recording.EndTime > DateTime.UtcNow)
                {
                    DateTime endTime = recording.EndTime;
                    if (endTime > DateTime.UtcNow) { endTime = DateTime.UtcNow; }
                    TimeSpan duration = new TimeSpan(endTime.Ticks - recording.StartTime.Ticks);
                    ((NullPlaybackProxy)playbackProxy).SetDuration(duration.TotalSeconds);
                }
            }

            // Runs once: resumePosition is zeroed afterwards. ShowTimeLine then displays the new
            // position.
            if (resumePosition != 0 && resumeTime != DateTime.MinValue && resumeTime < DateTime.Now)
            {
                Logger.Debug("Handling deferred skip");
                if ( playbackProxy != null ) 
                    playbackProxy.SetPosition(resumePosition);
                resumePosition = 0;
                ShowTimeLine();
            }

            // The base refresh runs last, so it sees the duration and position changes made above.
            base.RefeshOSD();
        }

        ///////////////////////////////////////////////////////////////////////////
        // Get information specific to the video. Overridden to allow the 
        // media information to be added
        ///////////////////////////////////////////////////////////////////////////
        protected override List<string> GetInfo(Hashtable args)
        {
            // Returns the media info keys in service order and copies each value into args under
            // the same key, so the caller can look the values up by the returned names.
            List<string> ret = new List<string>();

            if (mediaInfo == null)
            {
                mediaInfo = RecordingServiceProxy.GetInstance().GetMediaInfo(filename);
            }
            foreach (KeyValuePair<string, string> kvp in mediaInfo)
            {
                ret.Add(kvp.Key);
                args[kvp.Key] = kvp.Value;
            }

            return ret;
        }

        ///////////////////////////////////////////////////////////////////////////
        // Return the current filename being played
        ///////////////////////////////////////////////////////////////////////////
        protected override string GetFilename()
        {
            return filename;
        }

        /////////////////////////////////////////////////////////////////////////
        // Play a file - just a wrapper to create a one item playqueue
        /////////////////////////////////////////////////////////////////////////
        public bool PlayFile(string filename, out string reason)
        {
            // This local list shadows the field. PlayFiles stores it as the new queue, starting at
            // index 0.
            List<string> playQueue = new List<string>();
            playQueue.Add(filename);
            return PlayFiles(playQueue, 0, out reason);
        }

        /////////////////////////////////////////////////////////////////////////
        // Public method used to play one or more files in a queue
        /////////////////////////////////////////////////////////////////////////
        public bool PlayFiles(List<string> playQueue, out string reason)
        {
            return PlayFiles(playQueue, 0, out reason);
        }


        /////////////////////////////////////////////////////////////////////////
        // Play a series of files as a playqueue
        // 
        // This method needs to be smart to handle a few different scenarios
        // and support playing a variety of files on MVP and other platforms
        /////////////////////////////////////////////////////////////////////////
        bool PlayFiles(List<string> playQueue, int playQueueIndex, out string reason)
        {
            // A lone .wtv file (extension checked case-insensitively) with PlayWTVinWMC enabled is
            // opened through the shell file association instead of the internal player. No proxy
            // is created, and the method returns false with a null reason.
            if (playQueue.Count == 1 && playQueue[0].ToLower().EndsWith(".wtv") && NorveRix.SettingsHelper.GetInstance().GetSetting("/Settings/Playback/PlayWTVinWMC", false) == true)
            {
                Logger.Debug("Launching WTV file via shell association: " + playQueue[0]);
                var proc = new Process
                {
                    StartInfo = new ProcessStartInfo(playQueue[0])
                    {
                        UseShellExecute = true
                    }
                };
                
                proc.Start();

                reason = null;
                return false;
            }

            // If the playqueue is empty, we can't play anything
            if ( playQueue.Count == 0 )
            {
                reason = "Playback of empty file list requested";
                return false;
            }

            // If we've finished playing the entire list, just return. Should never get here
            if ( playQueueIndex > playQueue.Count )
            {
                // An out-of-range index stops and clears any current proxy before returning false.
                reason = "Reached end of play queue";
                if (playbackProxy != null)
                {
                    playbackProxy.Stop();
                }
                playbackProxy = null;
                return false;
            }

            // Queue and index are stored before playback starts, so PlaybackEnded can advance from
            // this entry.
            this.playQueue = playQueue;
            this.playQueueIndex = playQueueIndex;
            string playFilename = playQueue[playQueueIndex];

            reason = "";             
            // Clearing the cached size forces the skip point load below to read the new file's
            // data.
            lastComskipFileSize = 0;
            Logger.Debug( "Playing video file: " + playFilename );

            // When RESUME_FROM is the only metadata entry, its integer value is written into
            // reason as text, for example 125 becomes "125".
            if (defaultMetadata != null && defaultMetadata.Count == 1 && defaultMetadata.ContainsKey("RESUME_FROM"))
            {
                reason = ((int) defaultMetadata["RESUME_FROM"]).ToString();
            }
            
            /////////////////////////////////////////////////////////////////
            // Get the playback proxy and start the playback. This will happen asynchronously if MVP is involved
            /////////////////////////////////////////////////////////////////
            if (!System.IO.File.Exists(playFilename) && SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ClientMode", false) == true)
            {
                // support path mapping
                string[] pathTranslation = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/RecordingDirectoryTranslation", "").Split('~');
                // RecordingDirectoryTranslation holds '~'-separated server/local pairs. For
                // example, "\\srv\rec~D:\rec" maps a file under \\srv\rec to D:\rec. The loop
                // steps by two and stops at Length - 1, so a trailing unpaired entry is ignored.
                if (pathTranslation.Length > 0)
                {
                    Logger.Debug("checking for translated client paths");
                    for (int i = 0; i < pathTranslation.Length - 1; i += 2)
                    {
                        string serverPath = pathTranslation[i];
                        string localPath = pathTranslation[i + 1];
                        Logger.Debug(" - checking '" + playFilename + "' against '" + serverPath + "'");
                        if (playFilename.StartsWith(serverPath))
                        {
                            // Later pairs are tested against the already translated name, so
                            // translations can chain.
                            playFilename = playFilename.Replace(serverPath, localPath);
                            Logger.Debug("trying translated path: " + playFilename);
                            if (System.IO.File.Exists(playFilename))
                            {
                                Logger.Debug("file exists");
                            }
                            else
                            {
                                Logger.Debug("file does not exist");
                            }
                        }
                    }
                }

                // runningAsClient records that the file is still unreachable locally after
                // translation.
                if (!File.Exists(playFilename))
                {
                    // file is not on file system so we're implement "runningAsClient == true" for logging etc
                    runningAsClient = true;
                }
            }

            // Uses the translated path, so only a recording whose stored filename matches it is
            // found.
            recording = ScheduledRecording.LoadFromFileName(playFilename);

            // if recording has been deleted or failed then remove any map file and just start playback
            if (recording != null && recording.Status != RecordingStatus.InProgress)
            {
                // The .map file is removed only for recordings that are no longer in progress.
                // Failures such as a locked file are swallowed so that playback still starts.
                try
                {
                    string mapFile = playFilename + ".map";
                    if (File.Exists(mapFile))
                    {
                        File.Delete(mapFile);
                    }
                } catch
                {
                }
            }

            // The factory sets reason through its out parameter and returns the proxy that all
            // later position, duration and stream calls go through.
            playbackProxy = PlaybackProxyFactory.StartVideoPlaybackProxy("default", playFilename, out reason);

            // Keep a record of the filename for later
            filename = playFilename;

            thumbnailsAvailable = false;
            // ChangeExtension replaces the last extension, for example show.ts becomes
            // show.thumbnails.
            string thumbFile = Path.ChangeExtension(playFilename, ".thumbnails");
            if (File.Exists(thumbFile))
            {
                Logger.Debug(thumbFile + " is available");
                thumbnailsAvailable = true;
            } else
            {
                Logger.Debug("No thumbnails file available");
            }

            // update the null player with the EPG end time
            if (playbackProxy is NullPlaybackProxy)
            {
                // A NullPlaybackProxy reporting 0 or 100 is treated as having no real duration,
                // and it gets the recording's length capped at now. For example, a 20:00–21:00
                // recording opened at 20:45 gets 2700 seconds, and a finished one gets its full
                // 3600.
                if (playbackProxy.GetDuration() == 0 || playbackProxy.GetDuration() == 100.0)
                {
                    if (recording != null)
                    {
                        DateTime endTime = recording.EndTime;
                        if (endTime > DateTime.UtcNow)
                        {
                            endTime = DateTime.UtcNow;
                        }
                        TimeSpan duration = new TimeSpan(endTime.Ticks - recording.StartTime.Ticks);
                        ((NullPlaybackProxy)playbackProxy).SetDuration(duration.TotalSeconds);
                    }
                }
            }

            /////////////////////////////////////////////////////////////////
            // Load the EPG event associated with the recording. This isn't relevant
            // for playqueues other than the visible PC
            /////////////////////////////////////////////////////////////////
            try
            {
                // Reset first, so a failed query leaves null rather than the previous file's
                // event.
                epgEvent = null;
                DatabaseHelper helper = DatabaseHelper.GetInstance();
                DbConnection con = helper.GetConnection();
                string sqlCrossPlat = "select event_details from SCHEDULED_RECORDING where filename=@filename"; 
                DbCommand cmdCrossPlat = helper.CreateCommand(con, sqlCrossPlat);
                cmdCrossPlat.Parameters.Add(helper.GetDatabaseParameter("@filename", System.Data.DbType.String));
                cmdCrossPlat.Parameters[0].Value = playFilename;
                cmdCrossPlat.Parameters[0].DbType = System.Data.DbType.String;              
                object obj = cmdCrossPlat.ExecuteScalar();
                // A NULL column comes back as DBNull and is skipped. When no row matches,
                // ExecuteScalar returns null, which passes this test, and Parse receives the empty
                // string produced by Convert.ToString(null).
                if ( !(obj is System.DBNull) )
                {
                    epgEvent = EPGEvent.Parse(Convert.ToString(obj));                    
                }

                DatabaseHelper.GetInstance().FreeConnection(con);
            }
            catch (Exception)
            {
            }

            /////////////////////////////////////////////////////////////////
            // Tell the controller what is playing             
            /////////////////////////////////////////////////////////////////
            string title = "[" + Path.GetFileNameWithoutExtension(playFilename) + "]";
            // The controller first receives the bare file name in brackets, for example "[News]".
            EventBus.GetInstance().NotifyClient(NorveRix.Utility.SessionHelper.GetSID(), "PLAYBACK_TITLE", title);

            // Metadata is shown only when GetMetaData produced a title. Streams that return early
            // without a supplied title skip this step.
            Hashtable t = GetMetaData();
            if (t.Contains("@title"))
            {
                ShowMetaData(t);
            }

            // With a NullPlaybackProxy, the OSD opens straight away unless the plugin helper
            // reports the nlite user agent.
            if (playbackProxy is NullPlaybackProxy && PluginHelperFactory.GetPluginHelper().GetUserAgent() != "nlite")
            {
                // if we're not playing back on a client box, show the OSD popup now
                ShowModernOSD();
            }

            EventBus.GetInstance().NotifyClient(NorveRix.Utility.SessionHelper.GetSID(), "PLAYING_VIDEO", playFilename);

            /////////////////////////////////////////////////////////////////
            // Load any commercial break/skip points and subtitles
            /////////////////////////////////////////////////////////////////
            try
            {
                // Initial load. nextComskipReload is set only after it succeeds, and that value
                // starts the 20-second reloads in RefeshOSD.
                LoadCommericalSkipPoints();
                nextComskipReload = DateTime.Now.AddSeconds(20);
            }
            catch (Exception)
            {
            }

            try
            {
                // Only <name>.default.srt is rendered automatically, for example film.mkv becomes
                // film.default.srt. Other .srt files are only offered through
                // GetExtraSubtitleStreams.
                string s = playFilename.Replace(System.IO.Path.GetExtension(playFilename), ".default.srt");
                if (System.IO.File.Exists(s))
                {
                    subtitleRenderer = new SRTSubtitleRenderer(s);
                }
            }
            catch (Exception)
            {
            }

            // The remembered subtitle preference is applied only for real proxies. The values
            // "none" and "disabled" (any case) mean no selection.
            string preferredSubtitle = Remembered.GetValue("ActiveSubtitle", "none", null);
            if (!(playbackProxy is NullPlaybackProxy))
            {
                try
                {
                    /////////////////////////////////////////////////////////////////
                    // Set the preferred subtitle language if it exists
                    /////////////////////////////////////////////////////////////////
                    if (preferredSubtitle.ToLower() != "none" && preferredSubtitle.ToLower() != "disabled")
                    {
                        // Each stream is an XML fragment, and the first whose Description text
                        // matches the preference exactly is selected. A fragment without a
                        // Description node throws, which is logged and ends the search.
                        string[] subtitles = GetSubtitleStreams();

                        foreach (string subtitle in subtitles)
                        {
                            XmlDocument doc = new XmlDocument();
                            doc.LoadXml(subtitle);
                            if (doc.SelectSingleNode("/SubtitleStream/Description").InnerText == preferredSubtitle)
                            {
                                SetSubtitleStream(subtitle);
                                break;
                            }
                        }
                    }
                } catch ( Exception ex) 
                {
                    Logger.Error("Error setting default subtitles: " + ex.Message);
                }
            }
            // Returns true once the proxy has been requested and the surrounding setup has run.
            return true;
        }

        ///////////////////////////////////////////////////////////////////////////
        // Use to find any extra subtitle streams that are available
        // at this time, looking for srt files
        ///////////////////////////////////////////////////////////////////////////
        public string[] GetExtraSubtitleStreams()
        {
            // Network sources have no sibling files, so null is returned here rather than an empty
            // array.
            if (filename.ToLower().StartsWith("http:") ||
                filename.ToLower().StartsWith("rtmp:") ||
                filename.ToLower().StartsWith("udp:"))
            {
                return null;
            }

            List<string> ret = new List<string> { };

            // Preference order is <name>.srt, then <name>.default.srt. When either exists, only
            // that one is offered.
            string s1 = filename.Replace(System.IO.Path.GetExtension(filename), ".srt");
            if (!System.IO.File.Exists(s1))
            {
                s1 = filename.Replace(System.IO.Path.GetExtension(filename), ".default.srt");
            }

            if (System.IO.File.Exists(s1))
            {
                string sn1 = "";
                sn1 += "<SubtitleStream>\r\n";
                sn1 += "  <Description>SRT Subtitles</Description>\r\n";
                sn1 += "  <Type>SRT</Type>\r\n";
                sn1 += "  <Filename>" + s1 + "</Filename>\r\n";
                sn1 += "</SubtitleStream>\r\n";
                ret.Add(sn1);
            }
            else
            {
                // look for any matching/named srt files (ignoring the language filter for now
                string filenameNoExt = System.IO.Path.GetFileNameWithoutExtension(filename);
                // Otherwise, every file in the same folder whose name starts with the video's base
                // name and ends in .srt is offered. Each is labelled by the rest of its name, for
                // example show.mkv with show.nl.srt or show-nl.srt gives "nl".
                foreach (string fil in System.IO.Directory.GetFiles(System.IO.Path.GetDirectoryName(filename), filenameNoExt + "*.srt"))
                {
                    // matches entries such as
                    //   series.extension.srt
                    //   series.srt
                    //   series.nl.srt
                    string lang = System.IO.Path.GetFileNameWithoutExtension(fil).Substring(filenameNoExt.Length);
                    lang = lang.TrimStart('-','.');
                    string sn = "";
                    sn += "<SubtitleStream>\r\n";
                    sn += "  <Description>SRT Subtitles (" + lang + ")</Description>\r\n";
                    sn += "  <Type>SRT</Type>\r\n";
                    sn += "  <Filename>" + fil + "</Filename>\r\n";
                    sn += "</SubtitleStream>\r\n";
                    ret.Add(sn);
                }
            }

            // An empty array means no subtitle files were found.
            return ret.ToArray();
        }

        ///////////////////////////////////////////////////////////////////////////
        // Move on to the next playqueue file if there is one, otherwise stop
        ///////////////////////////////////////////////////////////////////////////
        public override bool PlaybackEnded()
        {
            // The index is advanced before the check. For example, a three-file queue at index 2
            // moves to 3, which equals Count, so playback stops.
            playQueueIndex++;

            if (playQueue != null && playQueueIndex < playQueue.Count)
            {
                // Stop(false) stores the position, stops the current proxy and disposes without
                // announcing PLAYBACK_STOPPED, and then the next entry is played.
                Stop(false);

                string reason;
                PlayFiles(playQueue, playQueueIndex, out reason);

                // this will cause this player to be kept, rather than discarded
                // until the next one finishes loading, which is what we want because
                // otherwise MVP loses state between files
                return false;
            }

            // Informs the controller. Returning true lets the caller discard this player.
            Stop();
            return true;
        }

        ///////////////////////////////////////////////////////////////////////////
        // Get the current meta data. Overridden so we can add additional fields
        ///////////////////////////////////////////////////////////////////////////
        protected override Hashtable GetMetaData()
        {
            // defaultMetadata is used directly, not copied, so every key written below is stored
            // in defaultMetadata and is still present on later calls. The ContainsKey checks then
            // keep those earlier values.
            Hashtable args = new Hashtable();
            if (defaultMetadata != null)
            {
                args = defaultMetadata;
            }

            args["@currentTime"] = DateTime.Now.ToShortTimeString();

            try
            {
                if (!args.ContainsKey("@coverArt"))
                {
                    // The player itself is placed under @coverArt when the caller supplied none.
                    args["@coverArt"] = this;
                }

                // Streams skip all file-based lookups and return the defaults plus the current
                // time and the @coverArt entry.
                if (filename.ToLower().StartsWith("http://") ||
                    filename.ToLower().StartsWith("https://") ||
                    filename.ToLower().StartsWith("rtmp:") ||
                    filename.ToLower().StartsWith("udp:"))
                {
                    // Just return the default metadata if possible
                    return args;
                }

                // Loaded again by filename into a local variable that shadows the field. It is
                // used only for the cached poster lookup.
                ScheduledRecording recording = ScheduledRecording.LoadFromFileName(filename);

                /////////////////////////////////////////////////////////////////
                // Find the cover art if at all possible
                /////////////////////////////////////////////////////////////////
                string coverArtFilename = "";
                if (args.ContainsKey("@coverArtFileName"))
                {
                    // nlite may have already supplied this, so use it
                    coverArtFilename = (string)args["@coverArtFileName"];
                }
                else
                {
                    // try to discover it otherwise
                    coverArtFilename = filename.Replace(Path.GetExtension(filename), ".jpg");
                    // Search order: <name>.jpg, <name>.png, then folder.jpg, folder.png and
                    // poster.jpg in the file's folder, then the cached poster URL, then the shared
                    // show image. Each step runs only when the previous candidate does not exist.
                    if (!File.Exists(coverArtFilename))
                    {
                        coverArtFilename = filename.Replace(Path.GetExtension(filename), ".png");
                    }
                    if (!File.Exists(coverArtFilename))
                    {
                        // The substring keeps the trailing separator, so C:\TV\Show\ep1.ts gives
                        // C:\TV\Show\folder.jpg.
                        coverArtFilename = filename.Substring(0, filename.LastIndexOf(Path.DirectorySeparatorChar) + 1) + "folder.jpg";
                        if (!File.Exists(coverArtFilename))
                        {
                            coverArtFilename = filename.Substring(0, filename.LastIndexOf(Path.DirectorySeparatorChar) + 1) + "folder.png";
                        }
                        if ( !File.Exists(coverArtFilename))
                        {
                            coverArtFilename = filename.Substring(0, filename.LastIndexOf(Path.DirectorySeparatorChar) + 1) + "poster.jpg";
                        }
                    }
                    if (!File.Exists(coverArtFilename) && recording != null)
                    {
                        // A poster URL is not a local file, so File.Exists is false for it. The
                        // show-folder search below still runs and may replace it, and if the URL
                        // remains, @hasCoverArt is set to false.
                        MetadataEntity entity = MetadataManager.GetInstance().GetCachedMetadataEntity(recording);
                        if (entity != null && entity.posterURL != null)
                        {
                            coverArtFilename = entity.posterURL;
                        }
                    }
                    if (!File.Exists(coverArtFilename))
                    {
                        // check for a directory for the show name, e.g. Columbo, Friday Night Dinner etc. which all of
                        // those episodes share, so we can get a single picture
                        string showname = filename;
                        // Takes the parent folder name: C:\TV\Columbo\ep1.ts becomes C:\TV\Columbo
                        // and then Columbo.
                        showname = showname.Substring(0, showname.LastIndexOf(Path.DirectorySeparatorChar));
                        showname = showname.Substring(showname.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                        string[] extensions = new string[] { ".png", ".jpg" };
                        foreach (string extension in extensions)
                        {
                            // .png is tried before .jpg, and the first existing file wins.
                            string coverArt = SettingsHelper.GetInstance().GetDataDirectory() + "media" + Path.DirectorySeparatorChar + "shows" + Path.DirectorySeparatorChar + showname + extension;
                            if (File.Exists(coverArt))
                            {
                                coverArtFilename = coverArt;
                                break;
                            }
                        }
                    }
                    if (!args.ContainsKey("@coverArtFileName"))
                    {
                        args["@coverArtFileName"] = coverArtFilename;
                        // @hasCoverArt reflects whether the chosen name exists as a local file.
                        if (File.Exists(coverArtFilename))
                        {
                            args["@hasCoverArt"] = true;
                        }
                        else
                        {
                            args["@hasCoverArt"] = false;
                        }
                    }
                }

                /////////////////////////////////////////////////////////////////
                // Find the title ...
                /////////////////////////////////////////////////////////////////
                if (epgEvent != null)
                {
                    // A title already present in the metadata is kept. Otherwise it is built from
                    // the EPG title, subtitle and season/episode.
                    if (!args.ContainsKey("@title"))
                    {
                        args["@title"] = epgEvent.Title;
                        if (epgEvent.Subtitle != null && epgEvent.Subtitle != "")
                        {
                            args["@title"] = epgEvent.Title + " - " + epgEvent.Subtitle;
                        }
                        // The season/episode prefix is skipped when the subtitle already begins
                        // with "Season N ". Example: Season 2, Episode 5 gives "Title - (S02E05)
                        // Subtitle". A null Subtitle is treated as not starting with the
                        // prefix.
                        if (epgEvent.Season != 0 || epgEvent.Episode != 0)
                        {
                            if (epgEvent.Subtitle == null || !epgEvent.Subtitle.StartsWith("Season " + epgEvent.Season + " "))
                            {
                                // A null or empty subtitle adds nothing after the prefix, for
                                // example "Title - (S02E05) ".
                                args["@title"] = epgEvent.Title + " - (S" + epgEvent.Season.ToString("D2") + "E" + epgEvent.Episode.ToString("D2") + ") " + epgEvent.Subtitle;
                            }
                        }
                    }
                    // The EPG description is used only when none was supplied.
                    if (!args.ContainsKey("@description"))
                    {
                        args["@description"] = epgEvent.Description;
                    }
                }
                else
                {
                    // Without EPG data, the title falls back to the file name without its
                    // extension.
                    if (!args.ContainsKey("@title"))
                    {
                        args["@title"] = Path.GetFileNameWithoutExtension(filename);
                    }
                    // The index.bdmv check overrides any title, including one supplied by the
                    // caller.
                    if (filename.ToLower().EndsWith("index.bdmv"))
                    {
                        args["@title"] = "Blu-Ray Disk";
                    }
                    if (!args.ContainsKey("@description"))
                    {
                        args["@description"] = "";
                    }

                    // this file has no associated EPG data. Does it have a tvshow.nfo file in the same directory?
                    try
                    {
                        // The nfo sits in the video's folder. A missing title or plot node throws
                        // and is logged, leaving the values set above.
                        string nfoFile = filename.Substring(0, filename.LastIndexOf(Path.DirectorySeparatorChar) + 1) + "tvshow.nfo";
                        if (File.Exists(nfoFile))
                        {
                            XmlDocument doc = new XmlDocument();
                            doc.Load(nfoFile);
                            string title = doc.SelectSingleNode("/tvshow/title").InnerText;
                            string plot = doc.SelectSingleNode("/tvshow/plot").InnerText;
                            if (!args.ContainsKey("@title"))
                            {
                                args["@title"] = title;
                            }
                            if (!args.ContainsKey("@description"))
                            {
                                args["@description"] = plot;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Unexpected error reading tvshow.nfo: " + e.ToString());
                    }
                }

                // Copies the description, prefixed with the season and episode when known, for
                // example "(S01E03) plot".
                args["@seasonEpisodeDescription"] = args["@description"];
                if (epgEvent != null)
                {
                    if (epgEvent.Season != 0 || epgEvent.Episode != 0)
                    {
                        args["@seasonEpisodeDescription"] = "(S" + epgEvent.Season.ToString("D2") +
                            "E" + epgEvent.Episode.ToString("D2") + ") " + args["@description"];
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure is logged and the partly filled table is still returned.
                Logger.Error("Unexpected error in GetMetaData: " + e.ToString());
            }
            return args;
        }

        ///////////////////////////////////////////////////////////////////////////
        // Load commercial skip points from where we can find them
        ///////////////////////////////////////////////////////////////////////////
        public void LoadCommericalSkipPoints()
        {
            // Network sources keep the current skip list unchanged.
            if (filename.ToLower().StartsWith("http:") ||
                filename.ToLower().StartsWith("rtmp:") ||
                filename.ToLower().StartsWith("udp:"))
            {
                return;
            }

            StreamReader sr = null;
            // Skip entries that start before the RESUME_FROM point, in seconds, are marked Done
            // below.
            int resumePositionSeconds = 0;
            if (defaultMetadata != null && defaultMetadata.ContainsKey("RESUME_FROM"))
            {
                resumePositionSeconds = (int)defaultMetadata["RESUME_FROM"];
            }

            // Determine the filesystem equivalent of the filename
            string edlFileName = filename.Substring(0, filename.LastIndexOf(".")) + ".edl";

            // First we see if there's a corresponding .edl file, either local, o a windows share
            if (File.Exists(edlFileName))
            {
                // Employ a bit of caching to avoid repeated reloads of the same file
                FileInfo fi = new FileInfo(edlFileName);
                // Unchanged non-zero size means the same file. The method returns before the list
                // is rebuilt, so the existing points stay.
                if (lastComskipFileSize != 0 && fi.Length == lastComskipFileSize)
                {
                    return;
                }
                lastComskipFileSize = fi.Length;

                // The reader is closed after parsing, at the end of this method.
                sr = File.OpenText(edlFileName);
                Logger.Debug("Loading commercial skip points");
            }
            else
            {
                Logger.Debug("comskip edl file does not exist locally for (" + filename + ")");

                // if that didn't work, and we're in client mode, then try to get it from the server
                try
                {
                    // The server copy is requested only when the video itself is not local and
                    // client mode is on.
                    if (!File.Exists(filename) && SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ClientMode", false) == true)
                    {
                        string ciStr = RecordingServiceProxy.GetInstance().GetExtraInfo("comskip.info", filename);
                        if (ciStr == null)
                        {
                            Logger.Debug("server reports comskip is of null size");
                        } else if (ciStr.Length == 0)
                        {
                            Logger.Debug("server reports comskip is of 0 size");
                        }
                        if (ciStr != null && ciStr.Length > 0)
                        {
                            Logger.Debug("server reports comskip file is " + ciStr.Length + " bytes long");
                            // The comparison uses the character count of the string. On a match
                            // the previous list is kept.
                            if (ciStr.Length == lastComskipFileSize)
                            {
                                return;
                            }
                            lastComskipFileSize = ciStr.Length;
                            Logger.Debug("Got comskip.info from server");
                            // ASCII encoding turns any non-ASCII character into '?'. Only the
                            // numeric fields are parsed.
                            Stream s = new MemoryStream(new System.Text.ASCIIEncoding().GetBytes(ciStr));
                            sr = new StreamReader(s);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Unexpected error retrieving comskip info from server: " + e.ToString());
                }
            }

            // Parse the file, applying any skip offsets
            commercialSkipPoints = new List<CommercialStartEnd>();
            // The list has just been replaced with an empty one. When neither source produced a
            // reader it stays empty, which RefeshOSD treats as nothing found.
            try
            {
                if (sr != null)
                {
                    // The offsets are stored in milliseconds and converted to seconds, for example
                    // -2000 becomes -2.0.
                    double startoffset = SettingsHelper.GetInstance().GetSetting("/Settings/General/ComskipStartOffset", 0) / 1000.0;
                    double endoffset = SettingsHelper.GetInstance().GetSetting("/Settings/General/ComskipEndOffset", 0) / 1000.0;

                    string s = sr.ReadLine();
                    while (s != null)
                    {
                        Logger.Debug("Loading commercial skip points");
                        // Only lines with exactly three space or tab separated fields are used:
                        // start, end and an unused third field. For example, "120.5 180.0 0" with
                        // a -2000 ms start offset gives 118.5 to 180.0.
                        string[] strings = s.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

                        if (strings.Length == 3)
                        {
                            try
                            {
                                // Invariant parsing keeps '.' as the decimal point whatever the
                                // locale. A line that fails to parse is skipped by the inner
                                // catch.
                                double start = double.Parse(strings[0], NumberFormatInfo.InvariantInfo);
                                start += startoffset;
                                // An offset can push a value below zero, and any negative value is
                                // clamped to 0.
                                if (start < 0)
                                {
                                    start = 0.0;
                                }
                                double end = double.Parse(strings[1], NumberFormatInfo.InvariantInfo);
                                end += endoffset;
                                if (end < 0)
                                {
                                    end = 0.0;
                                }
                                CommercialStartEnd cse = new CommercialStartEnd(start, end);
                                // Compared after the offset. For example, with a resume point of
                                // 600, a start of 590 is marked Done.
                                if (start < resumePositionSeconds)
                                {
                                    cse.Done = true;
                                }
                                commercialSkipPoints.Add(cse);
                                if (cse.Done)
                                {
                                    Logger.Debug("  " + start + " - " + end + " (ignoring - before resume)");
                                } else
                                {
                                    Logger.Debug("  " + start + " - " + end);
                                }
                            }
                            catch (Exception)
                            {
                                // shouldn't need to do anything here
                            }
                        }
                        s = sr.ReadLine();
                    }
                    sr.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        ///////////////////////////////////////////////////////////////////////////
        // Stop the player, optinally informing the controller this was the case
        ///////////////////////////////////////////////////////////////////////////
        public void Stop(bool informController)
        {
            Logger.Debug("About to store playback position information");

            // Both values are read before anything is stopped, and playbackProxy must be non-null
            // here.
            int duration = (int)playbackProxy.GetDuration();
            int position = (int)playbackProxy.GetPosition();

            if (endOfFile)
            {
                position = duration;
            }

            // if recording is still in progress, the actual duration is the recorded time
            if (recording != null && recording.Status == RecordingStatus.InProgress)
            {
                // For an in-progress recording, the duration is the scheduled end minus the start.
                // Unlike the duration set in PlayFiles it is not capped at now, so 20:00–21:00
                // gives 3600 even when stopped at 20:30.
                TimeSpan runningDuration = new TimeSpan(recording.EndTime.Ticks - recording.StartTime.Ticks);
                duration = (int)runningDuration.TotalSeconds;
            }

            // Stored synchronously, unlike the periodic background save in RefeshOSD.
            PlaybackPositionHelper.StorePlaybackPosition(filename, position, duration, false);

            base.Stop();
            playbackProxy.Stop();

            // In MVP mode the method waits 500 ms after stopping the proxy before notifying and
            // disposing.
            if ( SettingsHelper.GetInstance().GetSetting( "/MVPMode", false) )
            {
                Logger.Debug("Waiting 500ms to give MVP a chance to asynchronously stop...");
                Thread.Sleep(500);
            }

            // tell everyone else this playback has stopped
            if (informController)
            {
                // PlaybackEnded passes false when moving to the next queue entry, so no stop is
                // announced between files.
                EventBus.GetInstance().NotifyClient(NorveRix.Utility.SessionHelper.GetSID(), "PLAYBACK_STOPPED", filename);       
            }

            // Disposal is the last step, after the position has been stored and the controller
            // told.
            Dispose();
        }
        /// <summary>
        /// The parameterless override always announces the stop.
        /// </summary>
        public override void Stop()
        {
            this.Stop(true);
        }

        /// <summary>
        /// Parsed from the recording's cached details rather than from epgEvent, so it is null for
        /// files without a scheduled recording.
        /// </summary>
        protected override EPGEvent GetShowDetails()
        {
            if (recording != null)
            {
                return EPGEvent.Parse(recording.CachedEventDetails);
            }
            return null;
        }

        /// <summary>
        /// Returns the field as it is, which is null for plain files.
        /// </summary>
        protected override ScheduledRecording GetRecording()
        {
            if (recording != null)
            {
                return recording;
            }
            return null;
        }

        /// <summary>
        /// Acts only when no PlayerOSD is active. A file without a recording gets a temporary
        /// ScheduledRecording holding just the filename and name, so the OSD has something to show.
        /// Focus starts on the pause control.
        /// </summary>
        private void PauseAndShowModernOSD()
        {
            if (activePlugin == null || !(activePlugin is PlayerOSD))
            {
                ScheduledRecording lrecording = recording;
                if (recording == null)
                {
                    lrecording = new ScheduledRecording();
                    lrecording.Filename = filename;
                    lrecording.Name = Path.GetFileName(filename);
                }
                PlayerOSD osd = new PlayerOSD(playbackProxy, lrecording);
                osd.SetFocus("pause");
                osd.SetPlayer(this);
                ActivateOSDPlugin(osd);
            }
        }

        /// <summary>
        /// Same as PauseAndShowModernOSD but without moving focus to pause.
        /// </summary>
        public override void ShowModernOSD()
        {
            if (activePlugin == null || !(activePlugin is PlayerOSD))
            {
                ScheduledRecording lrecording = recording;
                if (recording == null)
                {
                    lrecording = new ScheduledRecording();
                    lrecording.Filename = filename;
                    lrecording.Name = Path.GetFileName(filename);
                }
                PlayerOSD osd = new PlayerOSD(playbackProxy, lrecording);
                osd.SetPlayer(this);
                ActivateOSDPlugin(osd);
            }
        }

        ///////////////////////////////////////////////////////////////////////////
        // Clicks can mean seek in file, so handle those
        ///////////////////////////////////////////////////////////////////////////
        public override bool OnClick(PointF location)
        {
            // An open popup takes every click, before the base player or the timeline.
            if (activePluginPopup != null)
            {
                return activePluginPopup.OnClick(location);
            }

            // The timeline is tested only when the base player did not handle the click.
            bool ret = base.OnClick(location);
            if ( ret == false )
            {
                RectangleF rect = skinHelper.GetRelativeElementRectangle("Timeline");
                if (rect.Contains(location))
                {
                    // they clicked on the timeline ...
                    float timelineX = (100.0F / (float)rect.Width) * (location.X - rect.X);

                    RectangleF bar = skinHelper.GetNamedSubElementRect("Timeline", "timelineBar");
                    double position = (100.0 / (double)bar.Width) * (timelineX - bar.X);

                    if (position < 0)
                    {
                        position = 0;
                    } else if (position > 100)
                    {
                        position = 100;
                    }
                    // A click at or past 100% does not seek. Otherwise 50% of a 3600-second
                    // duration seeks to 1800.
                    if (position < 100.0)
                    {
                        double newPosition = playbackProxy.GetDuration() * (position / 100.0);
                        playbackProxy.SetPosition(newPosition);
                    }

                }
            }
            return ret;
        }

        /////////////////////////////////////////////////////////////////
        // Handle commands outside of the keyboard.
        /////////////////////////////////////////////////////////////////
        public override bool HandleCommand(string command)
        {
            bool handled = true;
            switch (command)
            {
                // Sends the typed channel number, or null when none was typed, and then clears the
                // number and its status message.
                case "PIP":
                    if (keyedValue != 0)
                    {
                        EventBus.GetInstance().NotifyClient(NorveRix.Utility.SessionHelper.GetSID(), "REQUEST_PIP_CHANNEL", keyedValue);
                    }
                    else
                    {
                        EventBus.GetInstance().NotifyClient(NorveRix.Utility.SessionHelper.GetSID(), "REQUEST_PIP_CHANNEL", null);
                    }
                    keyedValue = 0;
                    HideSmallStatusMessage();
                    break;

                case "ToggleTeletext":

                    // Don't stop the video playback like Teletext plugin used to do
                    if (activePlugin != null && activePlugin is TeletextPlugin)
                    {
                        // this returns focus to the main screen (this VideoPlayer) and allows us to unfocus the active plugin. Otherwise keystrokes from the control just go
                        // to the plugin thinking it's still active
                        PluginHelperFactory.GetPluginHelper().ActivateScreen(activePlugin);
                    }
                    break;

                // Accepted as handled with no action.
                case "DIRECTSHOWEVENT":
                    break;

                default:
                    handled = false;
                    break;
            }

            if (!handled)
            {
                // Commands not matched here fall through to the base player's common commands.
                handled = HandleCommonCommands(command);
            }
            return handled;
        }

        protected override bool SupportsThumbnailSkip()
        {
            // Always false.
            return false;
        }

        ///////////////////////////////////////////////////////////////////////////
        // If the OSD is up, send key strokes to it ...
        ///////////////////////////////////////////////////////////////////////////
        public override bool OnKeyDown(KeyEventArgs e)
        {
            // An open popup receives all keys. Escape just drops the reference without disposing
            // it.
            if (activePluginPopup != null)
            {
                if (e.KeyCode == Keys.Escape)
                {
                    activePluginPopup = null;
                    return true;
                }
                return activePluginPopup.OnKeyDown(e);
            }

            // Fire up the modern OSD - play/pause, fast-forward, rewind
            if (activePlugin == null)
            {
                // With no plugin open, Return pauses if needed and opens the OSD, and Left or
                // Right without Ctrl open the OSD. Both apply only when no number is being typed.
                switch (e.KeyCode)
                {                  
                    case Keys.Return:
                        if (keyedValue == 0)
                        {
                            if (!playbackProxy.IsPaused())
                            {
                                playbackProxy.Pause();
                            }
                            PauseAndShowModernOSD();
                        }
                        break;

                    case Keys.Left:
                    case Keys.Right:
                        if (keyedValue == 0 && !e.Control)
                        {
                            ShowModernOSD();
                        }
                        break;
                }
                // If a key above opened the OSD, the key is consumed.
                if (activePlugin != null)
                {
                    return true;
                }
            }

            if (activePlugin != null)
            {
                // Allow plugin to handle first, then OSD
                if (activePlugin is PlayerOSD)
                {
                    // PlayerOSD may decline a key, which then falls through to the command
                    // handling below. Other plugins always consume keys.
                    if (activePlugin.OnKeyDown(e))
                        return true;
                }
                else
                {
                    if (activePluginPopup != null)
                    {
                        this.activePluginPopup.OnKeyDown(e);
                    }
                    else
                    {
                        activePlugin.OnKeyDown(e);
                    }
                    return true;
                }
            }

            // Keys mapped under the VideoPlayback group run as commands first.
            string command = CommandHelper.GetInstance().GetCommand("VideoPlayback", e);
            if (command != null && HandleCommand(command))
            {
                return true;
            }

            bool handled = true;
            switch (e.KeyData)
            {
                case (Keys.Escape):
                    // Escape goes through the Stop command, so it is handled like a mapped stop.
                    HandleCommand("Stop");
                    break;

                case (Keys.F1):
                    // jump to current show we were watching
                    activePlugin = new TVGuide((Channel)null);
                    activePlugin.SetPluginCallback(this);
                    activePlugin.Activate();
                    break;

                default:
                    handled = false;
                    break;
            }

            // Unhandled keys go to the base player. When a special key was handled, any partly
            // typed number is cleared.
            if (!handled)
            {
                // pass through range of normal keys
                handled = base.OnKeyDown(e);
            }
            else if (keyedValue != 0)
            {
                keyedValue=0;
                HideSmallStatusMessage();
            }
            return handled;
        }

        ///////////////////////////////////////////////////////////////////////////
        // Handle callbacks from plugins. For the Video Player only for now
        ///////////////////////////////////////////////////////////////////////////       
        public void PluginCallback(Object source, String command, Object args)
        {
            // The base handler runs first, then this player updates its own plugin state.
            base.PluginCallback(source, command, args);
            // A plugin that is closing itself is only forgotten, not disposed here.
            if (command == "Close" || command == "Closing")
            {
                activePlugin = null;
                ClearOSD();
            }
            else if (command == "SelectSubtitle")
            {
                String selection = (String)args;
                SetSubtitleStream(selection);
                // After a subtitle or audio selection, the selector plugin is disposed and the OSD
                // cleared.
                activePlugin.Dispose();
                activePlugin = null;
                ClearOSD();
            } else if (command == "SelectAudio")
            {
                String selection = (String)args;
                SetAudioStream(selection);
                activePlugin.Dispose();
                activePlugin = null;
                ClearOSD();
            } else if (command == "SubtitleDelayChanged")
            {
                // Only DVB and teletext renderers reload their delay settings, and other renderers
                // are left unchanged.
                if (subtitleRenderer != null && subtitleRenderer is DVBSubtitleRenderer)
                {
                    ((DVBSubtitleRenderer)subtitleRenderer).ReloadSettings();
                }
                else if (subtitleRenderer != null && subtitleRenderer is TeletextSubtitleRenderer)
                {
                    ((TeletextSubtitleRenderer)subtitleRenderer).ReloadSettings();
                }
                if (activePlugin != null)
                {
                    activePlugin.Dispose();
                }
                activePlugin = null;
                ClearOSD();
            }
        }      

        #region Overrides

        protected override void ShowThumbnailSkip(int position)
        {
            this.HandleCommand("Pause");
            // Pauses and hides the timeline by ending its visible period now, then opens the
            // thumbnail skipper at the given position with the duration truncated to whole
            // seconds.
            uiTimelineVisibleUntil = DateTime.Now;
            activePlugin = new ThumbskipPlugin(filename, position, (int)playbackProxy.GetDuration(),false);
            activePlugin.SetPluginCallback(this);
            activePlugin.Activate();
        }

        #endregion
    }
}
