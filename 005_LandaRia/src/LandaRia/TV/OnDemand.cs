/*
 * Lists video-on-demand entries in two levels, sorted group names and then the sorted items of the
 * chosen group, and plays a chosen item by recording its channel. Selecting an item strips quality
 * tags, season and episode markers and trailing years from its name to find metadata: from the
 * cache at once, or through a background thread that polls a delayed lookup request. Activating an
 * item schedules a 45-minute recording, and NeedsRendering then polls it until the file grows past
 * 256 KiB and plays it, or cancels the recording after about 35 seconds. When playback stops,
 * Notify cancels and deletes that recording and its channel. The UI methods and the worker thread
 * share lazyText, lazyLoad and currentMetadata.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NorveRix;
using NorveRix.Base;
using NorveRix.Controls;
using static NorveRix.Controls.UiList;
using TalneNia;
using SkiaSharp;
using Keys = NorveRix.Keys;

namespace LandaRia.TV
{
    /// <summary>
    /// Implements IEventNotification so that Notify receives the events subscribed to in
    /// Initialise.
    /// </summary>
    public class OnDemand : NewStyleButtonListPlugin, IEventNotification
    {
        /// <summary>
        /// One static client is shared by every instance and every artwork download.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Null means the top-level group list is shown; otherwise it holds the name of the open
        /// group, which OnKeyDown, ActivateItem and PopulateList all branch on.
        /// </summary>
        private string activeGroup = null;
        /// <summary>
        /// The raw name waiting for a background metadata lookup; SelectedItem writes it and
        /// WorkerThread copies it, both under lock(this).
        /// </summary>
        private string lazyText = null;
        /// <summary>
        /// The worker loop runs while this is non-null, so setting it to null in Deactivate stops
        /// the loop at its next check.
        /// </summary>
        private Thread workerThread = null;
        /// <summary>
        /// Metadata for the selected item, set by SelectedItem from the cache or by the worker
        /// thread, and read by NeedsRendering for the panel and the cover art.
        /// </summary>
        private MetadataEntity currentMetadata = null;
        /// <summary>
        /// Poster bitmap loaded by NeedsRendering; it is reused as cover art for playback and
        /// placed on every row that PopulateList builds.
        /// </summary>
        private SKBitmap previewImage = null;
        private UiStatic lazyLoadStatic = null;
        private String autoplayURL = null;
        private Channel autoplayChannel = null;
        /// <summary>
        /// The recording started by ActivateItem; it is kept after playback starts so that Notify
        /// can clean it up.
        /// </summary>
        private ScheduledRecording autoplayRecording = null;
        private List<String> onDemandGroups = new();
        /// <summary>
        /// Maps each group name to its VODs in load order; onDemandGroups holds the same keys in
        /// first-seen order.
        /// </summary>
        private Dictionary<String, List<VOD>> groupChannels = new();
        /// <summary>
        /// Time after which the worker runs a lookup; MinValue means none is pending. Each
        /// selection pushes it 700 ms ahead, so only the last of several quick selections is looked
        /// up.
        /// </summary>
        private DateTime lazyLoad = DateTime.MinValue;
        /// <summary>
        /// Case-sensitive: "SEASON" with optional digits at the end, so "X SEASON 3" and "X SEASON"
        /// match but "X Season 3" does not.
        /// </summary>
        private Regex endsWithSeasonRegex = new ("SEASON \\d*$");
        /// <summary>
        /// Any name ending in four digits matches, for example "Title 2018".
        /// </summary>
        private Regex endsWithYear1 = new("\\d{4}$");
        private Regex endsWithYear2 = new("\\(\\d{4}\\)$");
        /// <summary>
        /// Uppercase S and E with one or two digits each and optional whitespace between, such as
        /// "S01E05" or "S1 E5"; it is not anchored, so the first occurrence is used.
        /// </summary>
        private Regex seasonEpisodeRegex = new("S(?<season>\\d{1,2})\\s?E(?<episode>\\d{1,2})");
        /// <summary>
        /// Polling in NeedsRendering starts once this time has passed; MinValue means no autoplay
        /// is pending. ActivateItem sets it 3 seconds ahead.
        /// </summary>
        private DateTime autoplayTime = DateTime.MinValue;
        /// <summary>
        /// Set when autoplay starts playback; Notify cleans up only when this is true.
        /// </summary>
        private bool playing = false;
        /// <summary>
        /// Season and episode parsed from the selected name; both 0 means the whole title's
        /// description is shown.
        /// </summary>
        private int selectedSeason = 0;
        private int selectedEpisode = 0;

        public OnDemand() 
        { 
        }
        
        /// <summary>
        /// Must have public default constructor for plugins
        /// and unfortunately we must implement all of these
        /// abstract base methods even if they are no-ops.
        /// </summary>
        public override string GetName()
        {
            return "On Demand";
        }

        protected override SkinHelper GetSkinHelper()
        {
            return new SkinHelper("OnDemand\\skin.xml");
        }

        public override UiList.ViewMode GetListDefaultViewMode()
        {
            return UiList.ViewMode.LIST;
        }

        protected override void Initialise()
        {
            // Registered under the session id, so Notify receives events such as PLAYBACK_STOPPED.
            EventBus.GetInstance().AddListener(NorveRix.Utility.SessionHelper.GetSID(), this);

            // Builds the group index; a group's list is created the first time one of its VODs
            // appears.
            var vodList = VOD.LoadAll();
            foreach (var vod in vodList)
            {
                String group = vod.GroupName;
                if (!onDemandGroups.Contains(group))
                {
                    onDemandGroups.Add(group);
                    groupChannels[group] = new List<VOD>();
                }

                groupChannels[group].Add(vod);
            }

            base.Initialise();
            // Created after the base call with the same skinHelper; NeedsRendering replaces its
            // Args to show the selected item's metadata.
            lazyLoadStatic = new UiStatic("LazyLoadMetaData", new Hashtable(), skinHelper);
        }

        /// <summary>
        /// The caller must already hold a semaphore slot; the finally block releases it on every
        /// path, including failed requests. A response that isn't a success status writes nothing,
        /// and the report sends the free slot count before the request.
        /// </summary>
        private async Task DownloadAndSaveFileAsync(string path, SemaphoreSlim semaphore, IProgress<int> status)
        {
            try
            {
                Logger.Debug("downloaidng " + path);
                status?.Report(semaphore.CurrentCount);

                // ResponseHeadersRead returns once headers arrive, so the body streams straight to
                // the file instead of being buffered in memory first.
                using (HttpResponseMessage response = await client.GetAsync(path, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(continueOnCapturedContext:false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        // The file is named after the last segment of the URL, so two URLs with
                        // the same file name write to the same file, and File.Create truncates the
                        // earlier one.
                        string filePath = Path.Combine("d:\\temp", Path.GetFileName(path));
                        string directoryPath = Path.GetDirectoryName(filePath);
                        if (!Directory.Exists(directoryPath))
                        {
                            Directory.CreateDirectory(directoryPath);
                        }
                        using (Stream responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(continueOnCapturedContext:false))
                        using (FileStream fileStream = File.Create(filePath))
                        {
                            await responseStream.CopyToAsync(fileStream).ConfigureAwait(continueOnCapturedContext:false);
                        }
                    }
                }

            }
            finally
            {
                semaphore.Release();
            }           
            
        }

        /// <summary>
        /// Throttles downloads to twice the processor count, for example 16 at once on 8 cores. The
        /// loop waits for a slot before it starts each task, so it blocks while all slots are busy.
        /// Exceptions surfacing from WhenAll are caught, and the method returns true either way.
        /// </summary>
        private async Task<bool> DownloadArtwork(List<VOD> vodList)
        {
            int downloadCount = 0;
            var tasks = new List<Task>();
            int maxConcurrentDownloads = Environment.ProcessorCount * 2;

            IProgress<int> status = new Progress<int>(availableTasks => downloadCount++);

            // The semaphore is disposed only after WhenAll has finished, so every task's Release
            // has already run.
            using (var semaphore = new SemaphoreSlim(maxConcurrentDownloads))
            {
                foreach (VOD vod in vodList)
                {
                    await semaphore.WaitAsync();
                    tasks.Add(DownloadAndSaveFileAsync(vod.ArtworkURL, semaphore, status));
                }
                try
                {
                    await Task.WhenAll(tasks);
                }
                catch (Exception)
                {

                }
            }
            return true;
        }

        public override void Activate()
        {
            // Starts the metadata thread only if none is running; as a background thread it does
            // not keep the process alive.
            if (this.workerThread == null)
            {
                this.workerThread = new Thread(this.WorkerThread);
                this.workerThread.Name = "OnDemand Metadata Thread";
                this.workerThread.IsBackground = true;
                this.workerThread.Start();
            }
            base.Activate();
        }

        public override void Deactivate()
        {
            // The loop sees null within one 100 ms sleep and exits, and the next Activate starts a
            // new thread.
            this.workerThread = null;
            base.Deactivate();
        }

        public override List<UiElement> GetRenderList()
        {
            var renderList = base.GetRenderList();
            // Adds the metadata panel's elements so that they are rendered with the list.
            renderList.AddRange(lazyLoadStatic.GetRenderList());
            return renderList;
        }

        /// <summary>
        /// Does two jobs on each call: it rebuilds the metadata panel when the selected item's
        /// shown text is out of date, and it polls a pending autoplay recording.
        /// </summary>
        public override bool NeedsRendering()
        {
            if (currentMetadata != null)
            {
                ListItem listItem = (ListItem)uiList.GetSelectedObject();
                if (listItem != null)
                {
                    // "@hash" on a list item stores the text last shown for it, so the panel is
                    // rebuilt only when that text changes; on an item's first pass it is unset and
                    // therefore differs.
                    string hash = (string)listItem["@hash"];
                    string text = currentMetadata.description;
                    MetadataEpisode ep = null;
                    string posterUrl = currentMetadata.posterURL;
                    // With a parsed season or episode, the matching episode's description replaces
                    // the title description; if no episode matches, the title description is used.
                    if (selectedEpisode != 0 || selectedSeason != 0)
                    {
                        foreach (var episode in currentMetadata.episodes)
                        {
                            if (episode.season == selectedSeason && episode.episode == selectedEpisode)
                            {
                                ep = episode;
                                text = episode.episodeDescription;
                                break;
                            }
                        }
                    }
                    // For example, "Show S02E03" with a matching episode stores that episode's
                    // description in "@hash", and later calls skip this block until the metadata
                    // or the selection changes.
                    if (hash != text)
                    {
                        previewImage = ImageCache.FromFile(posterUrl);
                        string description = currentMetadata.description;
                        string title = currentMetadata.title;
                        if (ep != null)
                        {
                            description = ep.episodeDescription;
                            if (ep.episodeTitle != "")
                            {
                                title = ep.episodeTitle;
                            }
                        }
                        Hashtable argsh = new Hashtable();
                        argsh["@name"] = title;
                        argsh["@previewImage"] = previewImage;
                        argsh["@previewFileName"] = posterUrl;
                        argsh["@hash"] = text;
                        argsh["@description"] = description;
                        // Descriptions under 200 characters are flagged for the skin.
                        if (description.Length < 200)
                        {
                            argsh["@hasShortDescription"] = true;
                        } else
                        {
                            argsh["@hasShortDescription"] = false;
                        }
                        lazyLoadStatic.Args = argsh;
                        // The base result is ignored because this branch always reports that
                        // rendering is needed.
                        base.NeedsRendering();
                        listItem["@hash"] = text;
                        return true;
                    }
                }
            }
            if (autoplayTime != DateTime.MinValue && autoplayTime < DateTime.Now)
            {
                // Reloads the recording to get its current status; a null reference stays null.
                autoplayRecording = autoplayRecording == null ? null : ScheduledRecording.LoadByOID(autoplayRecording.OID);
                if (autoplayRecording != null)
                {
                    // On failure the reason is shown and polling stops, but the recording
                    // reference is kept.
                    if (autoplayRecording.Status == RecordingStatus.Failed)
                    {
                        PluginHelperFactory.GetPluginHelper().ShowMessage(autoplayRecording.FailureReason);
                        autoplayTime = DateTime.MinValue;
                    }
                    else if (autoplayRecording.Status == RecordingStatus.Recording && autoplayRecording.Filename != null)
                    {
                        if (File.Exists(autoplayRecording.Filename))
                        {
                            FileInfo info = new(autoplayRecording.Filename);
                            // Playback waits for 256 KiB, that is 262,144 bytes, so the player
                            // does not open an almost empty file.
                            if (info.Length > 1024 * 256)
                            {
                                PluginHelperFactory.GetPluginHelper().ShowMessage("");
                                // Metadata is passed only when the channel name contains the
                                // current title, so metadata from a different selection is not
                                // attached. With an empty poster URL the argument table stays
                                // empty.
                                if (currentMetadata != null && autoplayChannel.Name.Contains(currentMetadata.title))
                                {
                                    Hashtable args = new();
                                    if (currentMetadata.posterURL != null && currentMetadata.posterURL != "")
                                    {
                                        args["@coverArt"] = previewImage;
                                        args["@title"] = currentMetadata.title;
                                        args["@description"] = currentMetadata.description;
                                    }
                                    PluginHelperFactory.GetPluginHelper().PlayVideoFile(autoplayRecording.Filename, args);
                                }
                                else
                                {
                                    PluginHelperFactory.GetPluginHelper().PlayVideoFile(autoplayRecording.Filename);
                                }
                                // Clearing autoplayTime stops polling; autoplayRecording is kept
                                // for Notify.
                                autoplayURL = null;
                                autoplayChannel = null;
                                autoplayTime = DateTime.MinValue;
                                playing = true;
                            }

                            // A file that is still empty 35 seconds after autoplayTime, about 38
                            // seconds after activation, counts as stalled. A file between 1 byte
                            // and 256 KiB keeps waiting with no timeout.
                            if (info.Length == 0 && autoplayTime.AddSeconds(35) < DateTime.Now)
                            {
                                PluginHelperFactory.GetPluginHelper().ShowMessage("The stream is taking too long to start. Cancelling..." + Environment.NewLine + "[" + autoplayChannel.Name + "]");
                                RecordingServiceProxy.GetInstance().CancelRecording(autoplayRecording);
                                autoplayURL = null;
                                autoplayChannel = null;
                                autoplayTime = DateTime.MinValue;
                            }
                        }
                        else
                        {
                            // A recording whose file does not exist yet gets the same 35-second
                            // timeout.
                            if (autoplayTime.AddSeconds(35) < DateTime.Now)
                            {
                                PluginHelperFactory.GetPluginHelper().ShowMessage("The stream is taking too long to start. Cancelling..." + Environment.NewLine + "[" + autoplayChannel.Name + "]");
                                RecordingServiceProxy.GetInstance().CancelRecording(autoplayRecording);
                                autoplayURL = null;
                                autoplayChannel = null;
                                autoplayTime = DateTime.MinValue;
                            }
                        }
                    }
                    else if (autoplayTime < DateTime.Now)
                    {
                        PluginHelperFactory.GetPluginHelper().ShowMessage("Waiting for stream..." + Environment.NewLine + "[" + autoplayChannel.Name + "]");
                    }
                }
                else
                {
                    // No recording to follow, because scheduling returned null or the reload found
                    // nothing, so polling stops.
                    autoplayTime = DateTime.MinValue;
                }
            }
            return base.NeedsRendering();
        }

        /// <summary>
        /// Polls every 100 ms; when a lookup is due, it cleans up a copy of lazyText, looks up
        /// metadata off the UI thread and then clears the request.
        /// </summary>
        public void WorkerThread()
        {
            while (this.workerThread != null)
            {
                if (this.lazyLoad != DateTime.MinValue && this.lazyLoad < DateTime.Now)
                {
                    String textToCheck = null;
                    // Copies the text under the lock so that SelectedItem cannot swap it during
                    // the read.
                    lock (this)
                    {
                        textToCheck = lazyText;
                    }
                    if (textToCheck != null)
                    {
                        // Here the season/episode marker is cut before the season and year checks,
                        // the reverse of SelectedItem. Example: "Show - S01E02 (720)" becomes
                        // "Show - S01E02", the match at index 7 leaves "Show -", and removing " -"
                        // gives "Show".
                        textToCheck = textToCheck.Replace("(720)", "").Trim();
                        textToCheck = textToCheck.Replace("(1080)", "").Trim();

                        if (seasonEpisodeRegex.IsMatch(textToCheck))
                        {
                            Match m = seasonEpisodeRegex.Match(textToCheck);
                            textToCheck = textToCheck.Substring(0, m.Index).Trim();
                            if (textToCheck.EndsWith(" -"))
                            {
                                textToCheck = textToCheck.Substring(0, textToCheck.Length - 2);
                                textToCheck = textToCheck.Trim();
                            }
                        }
                        // "SHOW SEASON 2" becomes "SHOW"; the regex confirms the word is at the
                        // end, and IndexOf cuts at its first occurrence.
                        if (endsWithSeasonRegex.IsMatch(textToCheck))
                        {
                            if (textToCheck.Contains("SEASON"))
                            {
                                textToCheck = textToCheck.Substring(0, textToCheck.IndexOf("SEASON")).Trim();
                            }
                        }
                        else if (endsWithYear1.IsMatch(textToCheck))
                        {
                            // The Bodyguard 2018
                            if (textToCheck.Length > 4)
                            {
                                // "Title 2018" becomes "Title"; the length check keeps a name made
                                // only of four digits.
                                textToCheck = textToCheck.Substring(0, textToCheck.Length - 4).Trim();
                            }
                        }
                        else if (endsWithYear2.IsMatch(textToCheck))
                        {
                            // The 100 (2014)
                            if (textToCheck.Length > 6)
                            {
                                // "Title (2014)" becomes "Title" after six characters are removed.
                                textToCheck = textToCheck.Substring(0, textToCheck.Length - 6).Trim();
                            }
                        }

                        // One abbreviation is expanded to a full title before the lookup.
                        if (textToCheck == "GOT")
                        {
                            textToCheck = "Game Of Thrones";
                        }

                        // Unlike SelectedItem, this uses GetMetadataEntity rather than the cached
                        // lookup.
                        MetadataEntity me = MetadataManager.GetInstance().GetMetadataEntity(textToCheck);
                        // The result is accepted only if lazyText, read again here, still contains
                        // the cleaned name, so a lookup for a name already replaced is dropped.
                        // The cleaned name becomes the title.
                        if (lazyText.Contains(textToCheck))
                        {
                            me.title = textToCheck;
                            currentMetadata = me;
                        }
                        Logger.Debug("metadata");
                    }

                    // The request is cleared after each attempt, even when there was no text, so
                    // each request is handled once.
                    lazyLoad = DateTime.MinValue;
                }
                Thread.Sleep(100);
            }
        }

        protected override string[] GetButtonList()
        {
            List<string> buttonList = new List<string>();
            buttonList.Add("Back");
            return buttonList.ToArray();
        }

        public override bool OnKeyDown(KeyEventArgs e)
        {
            // Inside a group, Escape or Back returns to the group list; at the top level the key
            // goes to the base class.
            if (activeGroup != null)
            {
                if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Back)
                {
                    activeGroup = null;
                    this.PopulateList();
                    return true;
                }
            }
            return base.OnKeyDown(e);
        }

        /// <summary>
        /// Three cases: at the top level the selected group is opened, ".." returns to the groups,
        /// and any other row starts its stream.
        /// </summary>
        public override void ActivateItem(ListObject selectedObject)
        {
            if (activeGroup == null)
            {
                activeGroup = (String)selectedObject["@name"];
                this.PopulateList();
                return;
            }

            if ((String)selectedObject["@name"] == "..")
            {
                activeGroup = null;
                this.PopulateList();
                return;
            }

            Channel channel = ((VOD)selectedObject["@vod"]).GetChannel();
            this.autoplayChannel = channel;
            PluginHelperFactory.GetPluginHelper().ShowMessage("Starting stream. Please wait..." + Environment.NewLine + "[" + channel.Name + "]");
            // Records from now until 45 minutes later in UTC. Polling starts 3 seconds later even
            // if scheduling fails, and NeedsRendering then stops it because the recording is null.
            this.autoplayRecording = RecordingServiceProxy.GetInstance().ScheduleRecording(channel.Name, channel.OID, DateTime.Now.ToUniversalTime(), DateTime.Now.ToUniversalTime().AddMinutes(45));
            this.autoplayTime = DateTime.Now.AddMilliseconds(3000);
            if (autoplayRecording == null)
            {
                PluginHelperFactory.GetPluginHelper().ShowMessage("Unable schedule VOD download. Unavailable IPTV tuner.");
            }
        }

        /// <summary>
        /// Clears any earlier season and episode, cleans up the name, parses a season/episode
        /// marker and tries the metadata cache. On a miss it queues a background lookup instead.
        /// </summary>
        public override void SelectedItem(ListObject selectedObject)
        {
            selectedSeason = 0;
            selectedEpisode = 0;
            String textToCheck = (String)selectedObject["@name"];
            textToCheck = textToCheck.Replace("(720)", "").Trim();
            textToCheck = textToCheck.Replace("(1080)", "").Trim();

            // Example: "Show - S01E02 (1080)" becomes "Show - S01E02", matches neither the season
            // nor the year pattern, then yields season 1, episode 2 and the name "Show".
            if (endsWithSeasonRegex.IsMatch(textToCheck))
            {
                if (textToCheck.Contains("SEASON"))
                {
                    textToCheck = textToCheck.Substring(0, textToCheck.IndexOf("SEASON")).Trim();
                }
            } else if (endsWithYear1.IsMatch(textToCheck))
            {
                // The Bodyguard 2018
                if (textToCheck.Length > 4)
                {
                    textToCheck = textToCheck.Substring(0, textToCheck.Length - 4).Trim();
                }
            } else if (endsWithYear2.IsMatch(textToCheck))
            {
                // The 100 (2014)
                if (textToCheck.Length > 6)
                {
                    textToCheck = textToCheck.Substring(0, textToCheck.Length - 6).Trim();
                }
            }

            if (seasonEpisodeRegex.IsMatch(textToCheck))
            {
                Match m = seasonEpisodeRegex.Match(textToCheck);
                // The groups hold one or two digits, so the parsed values fall between 0 and 99.
                selectedSeason = Int32.Parse(m.Groups["season"].Value);
                selectedEpisode = Int32.Parse(m.Groups["episode"].Value);
                textToCheck = textToCheck.Substring(0, m.Index).Trim();
                if (textToCheck.EndsWith(" -"))
                {
                    textToCheck = textToCheck.Substring(0, textToCheck.Length - 2);
                    textToCheck = textToCheck.Trim();
                }
            }

            MetadataEntity me = MetadataManager.GetInstance().GetCachedMetadataEntity(textToCheck);
            // A cached entity without a catalog is treated like a miss. currentMetadata is not
            // cleared, so the earlier item's metadata stays until the worker replaces it.
            if (me == null || !me.hasCatalog)
            {
                this.lazyLoad = DateTime.Now.AddMilliseconds(700);
                lock (this)
                {
                    // The raw name is stored with its quality tags, which the worker strips. Once
                    // the name starts with "4K - ", Replace removes every occurrence of that text.
                    this.lazyText = (String)selectedObject["@name"];
                    if (lazyText.StartsWith("4K - "))
                    {
                        lazyText = lazyText.Replace("4K - ", "");
                    }
                }
            } else
            {
                this.currentMetadata = me;
            }
            base.SelectedItem(selectedObject);
        }

        /// <summary>
        /// At the top level it lists the group names sorted; inside a group it lists a ".." row
        /// followed by that group's items sorted by name.
        /// </summary>
        protected override void PopulateList()
        {
            if (activeGroup == null)
            { 
                List<String> sortedGroups = new List<String>();
                foreach (String group in groupChannels.Keys)
                {
                    sortedGroups.Add(group);
                }
                sortedGroups.Sort();

                List<ListObject> listObjects = new List<ListObject>();
                foreach (String group in sortedGroups)
                {
                    ListItem listItem = new ListItem();
                    listItem["@name"] = group;
                    listItem["@name2"] = group;
                    // Every row carries the current preview image.
                    listItem["@previewImage"] = previewImage;
                    listItem["@type"] = "item";
                    listItem["@callbackOnRender"] = this;
                    listItem["@hasImage"] = false;
                    listItem["@isItem"] = true;
                    listItem["@alreadyViewed"] = false;
                    listItem["@previewFileName"] = "";
                    listItem["@description"] = "";
                    listItem["@hasShortDescription"] = false;
                    listObjects.Add(listItem);
                }
                uiList.SetListObjects(listObjects);
                return;
            }

            List<ListObject> oldObjects = new List<ListObject>();
            {
                ListItem listItem = new ListItem();
                listItem["@name"] = "..";
                listItem["@name2"] = "..";
                listItem["@previewImage"] = previewImage;
                listItem["@type"] = "item";
                listItem["@callbackOnRender"] = this;
                listItem["@hasImage"] = false;
                listItem["@isItem"] = true;
                listItem["@alreadyViewed"] = false;
                listItem["@previewFileName"] = "";
                listItem["@description"] = "";
                listItem["@hasShortDescription"] = true;
                oldObjects.Add(listItem);
            }
            {
                // Keyed by name, so the rows come out sorted, and VODs with the same name collapse
                // to the last one loaded.
                SortedList<string, VOD> vodMap = new SortedList<string, VOD>();
                List<VOD> vods = groupChannels[activeGroup];
                foreach (var vod in vods)
                {
                    vodMap[vod.Name] = vod;
                }

                foreach (string key in vodMap.Keys)
                {
                    VOD vod = vodMap[key];
                    ListItem listItem = new ListItem();
                    listItem["@name"] = vod.Name;
                    listItem["@name2"] = vod.Name;
                    listItem["@previewImage"] = previewImage;
                    listItem["@type"] = "item";
                    listItem["@callbackOnRender"] = this;
                    listItem["@hasImage"] = false;
                    listItem["@isItem"] = true;
                    listItem["@alreadyViewed"] = false;
                    listItem["@previewFileName"] = "";
                    listItem["@description"] = "";
                    listItem["@hasShortDescription"] = true;
                    listItem["@vod"] = vod;
                    oldObjects.Add(listItem);
                }
                uiList.SetListObjects(oldObjects, 1);
            }
        }

        /// <summary>
        /// Acts only after autoplay has played something: on PLAYBACK_STOPPED it reloads the
        /// recording and, if it is still recording, cancels it, waits 1.5 seconds, and deletes both
        /// the recording and its channel. The wait blocks the calling thread.
        /// </summary>
        public void Notify(string eventName, object eventArg)
        {
            if (playing && eventName == "PLAYBACK_STOPPED" && autoplayRecording != null)
            {
                autoplayRecording = ScheduledRecording.LoadByOID(autoplayRecording.OID);
                if (autoplayRecording.Status == RecordingStatus.Recording)
                {
                    RecordingServiceProxy.GetInstance().CancelRecording(autoplayRecording);
                    Thread.Sleep(1500);
                    RecordingServiceProxy.GetInstance().DeleteRecording(autoplayRecording);
                    Channel.LoadByOID(autoplayRecording.ChannelOID).Delete();
                }
                // Cleared in every case, so later stop events do nothing until another autoplay.
                autoplayRecording = null;
            }
        }
    }
}
