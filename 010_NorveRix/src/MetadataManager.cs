using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Xml;

namespace NorveRix
{
    /// <summary>
    /// Show metadata and artwork, kept per show in the user data folder's media/shows: the catalog
    /// "&lt;safe name&gt;-catalog.xml" and the art beside it ("&lt;safe name&gt;.jpg" is the poster,
    /// then .fanart, .landscape, .banner and .logo). A cached lookup reads only memory and the
    /// catalog; a full lookup also asks the metadata plug-ins when a show has no catalog yet,
    /// stores the art they point at and writes the catalog. Art that no source has stays null, and
    /// the callers then show the blank placeholder-*.jpg of the web root.
    /// The plug-ins belong to PluginRegistry, which hands its table over with SetMetadataPlugins.
    /// </summary>
    public class MetadataManager
    {
        private const string CATALOG_SUFFIX = "-catalog.xml";
        private const string SCHEDULES_DIRECT = "SchedulesDirect";

        private static MetadataManager singleton = new MetadataManager();

        private Dictionary<string, IMetadataPlugin> plugins;
        // Catalogs read or written, by safe name, with the catalog file's write time then.
        private Dictionary<string, KeyValuePair<DateTime, MetadataEntity>> cache = new Dictionary<string, KeyValuePair<DateTime, MetadataEntity>>();
        // When each show was last looked up online; a show is asked for at most once an hour.
        private Dictionary<string, DateTime> lastLookup = new Dictionary<string, DateTime>();

        public static MetadataManager GetInstance()
        {
            return singleton;
        }

        /// <summary>
        /// The registry's live table of metadata plug-ins, by name, in registration order.
        /// </summary>
        public void SetMetadataPlugins(Dictionary<string, IMetadataPlugin> plugins)
        {
            this.plugins = plugins;
        }

        /// <summary>
        /// Replaces the characters a file name cannot hold on any platform with '_'.
        /// </summary>
        public string GetSafeFilename(string name)
        {
            if (name == null)
                return "";
            char[] chars = name.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (chars[i] < ' ' || "\\/:*?\"<>|".IndexOf(chars[i]) >= 0)
                    chars[i] = '_';
            }
            return new string(chars);
        }

        public MetadataEntity GetCachedMetadataEntity(EPGEvent epgEvent)
        {
            return Cached(new MetadataEntity(null, epgEvent.Title, epgEvent));
        }

        public MetadataEntity GetCachedMetadataEntity(ScheduledRecording recording)
        {
            return Cached(ForRecording(recording));
        }

        public MetadataEntity GetCachedMetadataEntity(RecurringRecording recurring)
        {
            string title = String.IsNullOrEmpty(recurring.EPGTitle) ? recurring.Name : recurring.EPGTitle;
            return Cached(ForTitle(title));
        }

        /// <summary>
        /// A show title, or a folder whose last part names the show.
        /// </summary>
        public MetadataEntity GetCachedMetadataEntity(string titleOrFolder)
        {
            return Cached(ForTitle(titleOrFolder));
        }

        public MetadataEntity GetMetadataEntity(ScheduledRecording recording)
        {
            return Lookup(ForRecording(recording));
        }

        public MetadataEntity GetMetadataEntity(string titleOrFolder)
        {
            return Lookup(ForTitle(titleOrFolder));
        }

        /// <summary>
        /// The show is the event's title, or without an event the file's title.
        /// </summary>
        public MetadataEntity GetMetadataEntity(string filename, EPGEvent epgEvent)
        {
            if (epgEvent == null)
            {
                MetadataEntity entity = ForTitle(filename);
                entity.filename = filename;
                return Lookup(entity);
            }
            return Lookup(new MetadataEntity(filename, epgEvent.Title, epgEvent));
        }

        /// <summary>
        /// The artwork every plug-in's search offers for the recording's show.
        /// </summary>
        public List<MetadataSearchResultImage> ArtworkOptions(ScheduledRecording recording)
        {
            return ArtworkOptions(plugin => plugin.Search(recording));
        }

        public List<MetadataSearchResultImage> ArtworkOptions(string text)
        {
            return ArtworkOptions(plugin => plugin.Search(text));
        }

        private List<MetadataSearchResultImage> ArtworkOptions(Func<IMetadataPlugin, List<MetadataSearchResult>> search)
        {
            List<MetadataSearchResultImage> images = new List<MetadataSearchResultImage>();
            foreach (IMetadataPlugin plugin in GetPluginsInOrder())
            {
                try
                {
                    foreach (MetadataSearchResult result in search(plugin))
                        images.AddRange(result.images);
                }
                catch (Exception e)
                {
                    Logger.Error("Artwork search of " + plugin.GetName() + " failed: " + e.ToString());
                }
            }
            return images;
        }

        /// <summary>
        /// Stores the image at url as the recording show's art of the type (poster, fanart,
        /// landscape, banner or logo) and records it in the show's catalog.
        /// </summary>
        public void UpdateImageForType(ScheduledRecording recording, string url, string type)
        {
            MetadataEntity entity = ForRecording(recording);
            string safeName = GetSafeFilename(entity.showname);
            LoadEntityFromCatalog(entity);
            string file = ArtFilename(safeName, type == "poster" ? "" : "." + type, url);
            switch (type)
            {
                case "poster": entity.posterURL = file; break;
                case "fanart": entity.fanartURL = file; break;
                case "landscape": entity.landscapeURL = file; break;
                case "banner": entity.bannerURL = file; break;
                case "logo": entity.logoURL = file; break;
                default: throw new ArgumentException("Unknown artwork type: " + type);
            }
            Directory.CreateDirectory(GetShowsDirectory());
            using (WebClient client = new WebClient())
            {
                client.DownloadFile(url, file);
            }
            WriteCatalog(GetShowsDirectory() + safeName + CATALOG_SUFFIX, entity, new List<string>());
        }

        /// <summary>
        /// Writes the entity to a catalog file. files lists media files of the show, if any.
        /// </summary>
        public void WriteCatalog(string file, MetadataEntity entity, List<string> files)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("catalog");
            doc.AppendChild(root);
            AddText(root, "title", entity.title);
            AddText(root, "showname", entity.showname);
            AddText(root, "description", entity.description);
            AddText(root, "overview", entity.overview);
            AddText(root, "episodesSource", entity.episodesSource);
            AddText(root, "ongoing", entity.ongoing ? "true" : null);
            AddText(root, "poster", entity.posterURL);
            AddText(root, "fanart", entity.fanartURL);
            AddText(root, "landscape", entity.landscapeURL);
            AddText(root, "banner", entity.bannerURL);
            AddText(root, "logo", entity.logoURL);
            if (entity.episodes != null)
            {
                foreach (MetadataEpisode episode in entity.episodes)
                {
                    XmlElement node = doc.CreateElement("episode");
                    node.SetAttribute("season", episode.season.ToString(CultureInfo.InvariantCulture));
                    node.SetAttribute("episode", episode.episode.ToString(CultureInfo.InvariantCulture));
                    if (episode.airDate.HasValue)
                        node.SetAttribute("airDate", episode.airDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    AddText(node, "title", episode.episodeTitle);
                    AddText(node, "description", episode.episodeDescription);
                    root.AppendChild(node);
                }
            }
            if (files != null)
            {
                foreach (string mediaFile in files)
                    AddText(root, "file", mediaFile);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            doc.Save(file);
            entity.hasCatalog = true;

            string name = Path.GetFileName(file);
            if (name.EndsWith(CATALOG_SUFFIX) && Path.GetFullPath(file) == Path.GetFullPath(GetShowsDirectory() + name))
            {
                lock (cache)
                {
                    cache[name.Substring(0, name.Length - CATALOG_SUFFIX.Length)] = new KeyValuePair<DateTime, MetadataEntity>(File.GetLastWriteTimeUtc(file), entity);
                }
            }
        }

        /// <summary>
        /// Fills the entity from its show's catalog. Art whose file is gone is left null. Returns
        /// false when the show has no readable catalog.
        /// </summary>
        public bool LoadEntityFromCatalog(MetadataEntity entity)
        {
            string file = GetShowsDirectory() + GetSafeFilename(ShowName(entity)) + CATALOG_SUFFIX;
            if (!File.Exists(file))
                return false;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                XmlElement root = doc.DocumentElement;
                entity.title = GetText(root, "title");
                entity.description = GetText(root, "description");
                entity.overview = GetText(root, "overview");
                entity.episodesSource = GetText(root, "episodesSource");
                entity.ongoing = GetText(root, "ongoing") == "true";
                entity.posterURL = GetArt(root, "poster");
                entity.fanartURL = GetArt(root, "fanart");
                entity.landscapeURL = GetArt(root, "landscape");
                entity.bannerURL = GetArt(root, "banner");
                entity.logoURL = GetArt(root, "logo");
                entity.episodes = new List<MetadataEpisode>();
                foreach (XmlElement node in root.SelectNodes("episode"))
                {
                    MetadataEpisode episode = new MetadataEpisode();
                    episode.season = Int32.Parse(node.GetAttribute("season"), CultureInfo.InvariantCulture);
                    episode.episode = Int32.Parse(node.GetAttribute("episode"), CultureInfo.InvariantCulture);
                    if (node.HasAttribute("airDate"))
                        episode.airDate = DateTime.ParseExact(node.GetAttribute("airDate"), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    episode.episodeTitle = GetText(node, "title");
                    episode.episodeDescription = GetText(node, "description");
                    entity.episodes.Add(episode);
                }
                entity.hasCatalog = true;
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("Unable to read catalog " + file + ": " + e.ToString());
                return false;
            }
        }

        private string GetShowsDirectory()
        {
            return SettingsHelper.GetInstance().GetUserDataDirectory() + "media" + Path.DirectorySeparatorChar + "shows" + Path.DirectorySeparatorChar;
        }

        private static string ShowName(MetadataEntity entity)
        {
            if (!String.IsNullOrEmpty(entity.showname))
                return entity.showname;
            if (entity.epgEvent != null && entity.epgEvent.Title != null)
                return entity.epgEvent.Title;
            return "";
        }

        private static MetadataEntity ForRecording(ScheduledRecording recording)
        {
            EPGEvent epgEvent = EPGEvent.Parse(recording.CachedEventDetails);
            if (epgEvent == null || String.IsNullOrEmpty(epgEvent.Title))
            {
                epgEvent = epgEvent ?? new EPGEvent();
                epgEvent.Title = recording.Name;
            }
            return new MetadataEntity(recording.Filename, epgEvent.Title, epgEvent);
        }

        /// <summary>
        /// The plug-ins look a show up by its event, so a title gets an event of its own. A
        /// rooted path or one ending in a separator names the show by its last part.
        /// </summary>
        private static MetadataEntity ForTitle(string text)
        {
            string title = text ?? "";
            if (Path.IsPathRooted(title) || title.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                title = title.TrimEnd(Path.DirectorySeparatorChar);
                title = title.Substring(title.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            }
            EPGEvent epgEvent = new EPGEvent();
            epgEvent.Title = title;
            return new MetadataEntity(null, title, epgEvent);
        }

        /// <summary>
        /// The show's catalog entry, read again when the file changed; without a catalog the
        /// entity comes back as it was given.
        /// </summary>
        private MetadataEntity Cached(MetadataEntity entity)
        {
            string safeName = GetSafeFilename(ShowName(entity));
            string file = GetShowsDirectory() + safeName + CATALOG_SUFFIX;
            if (safeName == "" || !File.Exists(file))
                return entity;
            DateTime written = File.GetLastWriteTimeUtc(file);
            lock (cache)
            {
                KeyValuePair<DateTime, MetadataEntity> entry;
                if (cache.TryGetValue(safeName, out entry) && entry.Key == written)
                    return entry.Value;
            }
            if (LoadEntityFromCatalog(entity))
            {
                lock (cache)
                {
                    cache[safeName] = new KeyValuePair<DateTime, MetadataEntity>(written, entity);
                }
            }
            return entity;
        }

        /// <summary>
        /// Asks the plug-ins in turn until one finds art for a show that has no catalog, stores
        /// that art and writes the catalog. Nothing is asked when DownloadMetadata is off.
        /// </summary>
        private MetadataEntity Lookup(MetadataEntity entity)
        {
            MetadataEntity cached = Cached(entity);
            if (cached.hasCatalog)
                return cached;

            string safeName = GetSafeFilename(ShowName(entity));
            if (safeName == "" || !SettingsHelper.GetInstance().GetSetting("/Settings/General/DownloadMetadata", true))
                return entity;
            lock (lastLookup)
            {
                DateTime last;
                if (lastLookup.TryGetValue(safeName, out last) && last > DateTime.UtcNow.AddHours(-1))
                    return entity;
                lastLookup[safeName] = DateTime.UtcNow;
            }

            foreach (IMetadataPlugin plugin in GetPluginsInOrder())
            {
                try
                {
                    if (plugin.LookupMetadata(entity) && HasArt(entity))
                    {
                        Directory.CreateDirectory(GetShowsDirectory());
                        entity.posterURL = StoreArt(plugin, entity.posterURL, safeName, "");
                        entity.fanartURL = StoreArt(plugin, entity.fanartURL, safeName, ".fanart");
                        entity.landscapeURL = StoreArt(plugin, entity.landscapeURL, safeName, ".landscape");
                        entity.bannerURL = StoreArt(plugin, entity.bannerURL, safeName, ".banner");
                        entity.logoURL = StoreArt(plugin, entity.logoURL, safeName, ".logo");
                        if (entity.title == null)
                            entity.title = ShowName(entity);
                        WriteCatalog(GetShowsDirectory() + safeName + CATALOG_SUFFIX, entity, new List<string>());
                        break;
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Metadata lookup of " + plugin.GetName() + " failed: " + e.ToString());
                }
            }
            return entity;
        }

        /// <summary>
        /// The registry's plug-ins in its order; SchedulesDirect comes first when
        /// ArtworkFromSchedulesDirect is on and is left out when it is off.
        /// </summary>
        private List<IMetadataPlugin> GetPluginsInOrder()
        {
            List<IMetadataPlugin> ordered = new List<IMetadataPlugin>();
            if (plugins == null)
                return ordered;
            bool schedulesDirect = SettingsHelper.GetInstance().GetSetting("/Settings/General/ArtworkFromSchedulesDirect", false);
            lock (plugins)
            {
                foreach (IMetadataPlugin plugin in plugins.Values)
                {
                    if (plugin.GetName() != SCHEDULES_DIRECT)
                        ordered.Add(plugin);
                    else if (schedulesDirect)
                        ordered.Insert(0, plugin);
                }
            }
            return ordered;
        }

        private static bool HasArt(MetadataEntity entity)
        {
            return entity.posterURL != null || entity.fanartURL != null || entity.landscapeURL != null || entity.bannerURL != null || entity.logoURL != null;
        }

        /// <summary>
        /// A local file stays as it is; anything else is fetched by the plug-in that found it.
        /// Returns null when the fetch fails.
        /// </summary>
        private string StoreArt(IMetadataPlugin plugin, string url, string safeName, string suffix)
        {
            if (url == null || File.Exists(url))
                return url;
            string file = ArtFilename(safeName, suffix, url);
            if (plugin.DownloadArtwork(url, file) && File.Exists(file))
                return file;
            return null;
        }

        private string ArtFilename(string safeName, string suffix, string url)
        {
            string path = url.Split('?')[0];
            return GetShowsDirectory() + safeName + suffix + (path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? ".png" : ".jpg");
        }

        private static void AddText(XmlElement parent, string name, string value)
        {
            if (value == null)
                return;
            XmlElement node = parent.OwnerDocument.CreateElement(name);
            node.InnerText = value;
            parent.AppendChild(node);
        }

        private static string GetText(XmlElement parent, string name)
        {
            XmlNode node = parent.SelectSingleNode(name);
            return node == null ? null : node.InnerText;
        }

        private static string GetArt(XmlElement parent, string name)
        {
            string file = GetText(parent, name);
            return file != null && File.Exists(file) ? file : null;
        }
    }
}
