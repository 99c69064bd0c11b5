using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NorveRix;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A 25 second clip made with ffmpeg, and its .thumbnails file (one JPEG per 10 seconds) made
    /// the way the thumbnail extractor makes it.
    /// </summary>
    public class MediaClip : IDisposable
    {
        public string Folder = Path.Combine(Path.GetTempPath(), "landaria-clip-" + Guid.NewGuid().ToString("N"));
        public string Clip;
        public string Thumbnails;

        public MediaClip()
        {
            Directory.CreateDirectory(Folder);
            Clip = Path.Combine(Folder, "clip.ts");
            Thumbnails = Path.ChangeExtension(Clip, "thumbnails");
            Ffmpeg("-f lavfi -i testsrc=duration=25:size=160x90:rate=5 -c:v mpeg2video -f mpegts \"" + Clip + "\"");
            Ffmpeg("-i \"" + Clip + "\" -vf fps=1/10 -c:v mjpeg -f image2pipe \"" + Thumbnails + "\"");
        }

        private static void Ffmpeg(string args)
        {
            ProcessStartInfo start = new ProcessStartInfo("ffmpeg", "-v error -y " + args) { UseShellExecute = false };
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }

    public class MediaTests : IClassFixture<MediaClip>
    {
        private MediaClip media;

        public MediaTests(MediaClip media)
        {
            this.media = media;
        }

        [Fact]
        public void DurationIsTheClipLength()
        {
            MediaHelper.ClearCache(media.Clip);
            Assert.InRange(MediaHelper.GetDuration(media.Clip), 24.5, 25.5);
            Assert.Contains(MediaHelper.GetInfo(media.Clip), info => info.Key == "Video" && info.Value.Contains("160x90"));
        }

        [Fact]
        public void UnreadableFileHasNoDuration()
        {
            Assert.Equal(0, MediaHelper.GetDuration(Path.Combine(media.Folder, "missing.ts")));
            Assert.Empty(MediaHelper.GetInfo(Path.Combine(media.Folder, "missing.ts")));
        }

        [Fact]
        public void ThumbnailForATimeInsideTheClip()
        {
            ThumbnailCache cache = ThumbnailCache.GetInstance(media.Thumbnails);
            Assert.True(cache.GetFrameCount() > 0);
            byte[] jpeg = cache.GetThumbnailForTime(12);
            Assert.NotNull(jpeg);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2));
            Assert.Equal(new byte[] { 0xFF, 0xD9 }, jpeg.Skip(jpeg.Length - 2));
            Assert.Null(cache.GetThumbnailForTime(cache.GetFrameCount() * 10));
            Assert.Null(cache.GetThumbnailForTime(-10));
        }

        [Fact]
        public void GrowingThumbnailFileCountsOnlyCompleteImages()
        {
            byte[] all = File.ReadAllBytes(media.Thumbnails);
            int total = ThumbnailCache.GetInstance(media.Thumbnails).GetFrameCount();
            string growing = Path.Combine(media.Folder, "growing.thumbnails");

            // Everything but the last 100 bytes: the last image is not complete yet.
            File.WriteAllBytes(growing, all.Take(all.Length - 100).ToArray());
            Assert.Equal(total - 1, ThumbnailCache.GetInstance(growing).GetFrameCount());

            using (FileStream stream = new FileStream(growing, FileMode.Append))
            {
                stream.Write(all, all.Length - 100, 100);
            }
            ThumbnailCache cache = ThumbnailCache.GetInstance(growing);
            Assert.Equal(total, cache.GetFrameCount());
            Assert.Equal(ThumbnailCache.GetInstance(media.Thumbnails).GetThumbnailForTime((total - 1) * 10), cache.GetThumbnailForTime((total - 1) * 10));
        }
    }

    /// <summary>
    /// A metadata source that records when it is asked and "downloads" by writing a few bytes;
    /// a URL containing "missing" cannot be downloaded.
    /// </summary>
    class FakeMetadataPlugin : IMetadataPlugin
    {
        private string name;
        private bool finds;
        private List<string> asked;

        public FakeMetadataPlugin(string name, bool finds, List<string> asked)
        {
            this.name = name;
            this.finds = finds;
            this.asked = asked;
        }

        public string GetName() { return name; }

        public bool LookupMetadata(MetadataEntity entity)
        {
            asked.Add(name + ":" + entity.epgEvent.Title);
            if (!finds)
                return false;
            entity.description = "from " + name;
            entity.posterURL = "http://art.invalid/" + name + "/poster.jpg";
            entity.fanartURL = "http://art.invalid/" + name + "/missing.png";
            entity.logoURL = "http://art.invalid/" + name + "/logo.png";
            return true;
        }

        public bool DownloadArtwork(string sourceURL, string filename)
        {
            if (sourceURL.Contains("missing"))
                return false;
            File.WriteAllText(filename, sourceURL);
            return true;
        }

        public string GetMetadataForFile(string filename) { return null; }
        public string GetMetadataForFile(string filename, EPGEvent epgEvent) { return null; }
        public List<MetadataSearchResult> Search(ScheduledRecording recording) { return new List<MetadataSearchResult>(); }

        public List<MetadataSearchResult> Search(string fileOrFolder)
        {
            MetadataSearchResult result = new MetadataSearchResult(this, fileOrFolder, new System.Collections.Hashtable());
            result.images.Add(new MetadataSearchResultImage("poster", "http://art.invalid/" + name, "680x1000"));
            return new List<MetadataSearchResult> { result };
        }

        public void Download(MetadataSearchResult result) { }
    }

    public class MetadataTests
    {
        private static string ShowsFolder
        {
            get { return Path.Combine(TestEnvironment.UserData, "media", "shows") + Path.DirectorySeparatorChar; }
        }

        [Fact]
        public void CatalogWrittenForAShowComesBack()
        {
            MetadataManager manager = MetadataManager.GetInstance();
            string show = "Catalog Show: Part 1?";
            string safeName = manager.GetSafeFilename(show);
            Assert.Equal("Catalog Show_ Part 1_", safeName);
            Directory.CreateDirectory(ShowsFolder);
            string poster = ShowsFolder + safeName + ".jpg";
            File.WriteAllText(poster, "poster");

            MetadataEntity entity = new MetadataEntity(null, show, null);
            entity.title = show;
            entity.description = "A show written to its catalog";
            entity.posterURL = poster;
            entity.ongoing = true;
            entity.episodes.Add(new MetadataEpisode { season = 2, episode = 5, episodeTitle = "Fifth", airDate = new DateTime(2024, 3, 1) });
            manager.WriteCatalog(ShowsFolder + safeName + "-catalog.xml", entity, new List<string>());

            MetadataEntity loaded = new MetadataEntity(null, show, null);
            Assert.True(manager.LoadEntityFromCatalog(loaded));
            Assert.True(loaded.hasCatalog);
            Assert.Equal("A show written to its catalog", loaded.description);
            Assert.Equal(poster, loaded.posterURL);
            Assert.True(loaded.ongoing);
            MetadataEpisode episode = Assert.Single(loaded.episodes);
            Assert.Equal("Fifth", episode.episodeTitle);
            Assert.Equal(new DateTime(2024, 3, 1), episode.airDate);

            MetadataEntity cached = manager.GetCachedMetadataEntity(show);
            Assert.True(cached.hasCatalog);
            Assert.Equal(poster, cached.posterURL);
            Assert.Equal(5, cached.episodes[0].episode);
        }

        [Fact]
        public void CachedLookupOfAnUnknownShowHasNoArt()
        {
            MetadataEntity entity = MetadataManager.GetInstance().GetCachedMetadataEntity(new EPGEvent { Title = "Never Catalogued" });
            Assert.False(entity.hasCatalog);
            Assert.Null(entity.posterURL);
            Assert.False(MetadataManager.GetInstance().LoadEntityFromCatalog(new MetadataEntity(null, "Never Catalogued", null)));
        }

        [Fact]
        public void PluginsAreAskedInTheOrderTheSettingsGive()
        {
            SettingsHelper settings = SettingsHelper.GetInstance();
            MetadataManager manager = MetadataManager.GetInstance();
            List<string> asked = new List<string>();
            Dictionary<string, IMetadataPlugin> plugins = new Dictionary<string, IMetadataPlugin>();
            plugins["SD"] = new FakeMetadataPlugin("SchedulesDirect", true, asked);
            plugins["a"] = new FakeMetadataPlugin("A", false, asked);
            plugins["b"] = new FakeMetadataPlugin("B", true, asked);
            plugins["c"] = new FakeMetadataPlugin("C", true, asked);
            manager.SetMetadataPlugins(plugins);
            try
            {
                // SchedulesDirect is off by default, and the first plug-in that finds art wins.
                MetadataEntity entity = manager.GetMetadataEntity("Lookup Show");
                Assert.Equal(new[] { "A:Lookup Show", "B:Lookup Show" }, asked);
                Assert.Equal(ShowsFolder + "Lookup Show.jpg", entity.posterURL);
                Assert.Equal("http://art.invalid/B/poster.jpg", File.ReadAllText(entity.posterURL));
                Assert.Equal(ShowsFolder + "Lookup Show.logo.png", entity.logoURL);
                Assert.Null(entity.fanartURL);
                Assert.True(File.Exists(ShowsFolder + "Lookup Show-catalog.xml"));

                // Known now: the catalog answers, nobody is asked again.
                Assert.Equal("from B", manager.GetMetadataEntity((string)null, new EPGEvent { Title = "Lookup Show" }).description);
                Assert.Equal(2, asked.Count);

                settings.SetSetting("/Settings/General/ArtworkFromSchedulesDirect", true);
                settings.Save();
                asked.Clear();
                ScheduledRecording recording = new ScheduledRecording { Name = "Recorded Show", Filename = "/tmp/Recorded Show.ts" };
                Assert.Equal("from SchedulesDirect", manager.GetMetadataEntity(recording).description);
                Assert.Equal(new[] { "SchedulesDirect:Recorded Show" }, asked);

                settings.SetSetting("/Settings/General/DownloadMetadata", false);
                settings.Save();
                asked.Clear();
                Assert.Null(manager.GetMetadataEntity("Offline Show").posterURL);
                Assert.Empty(asked);
                Assert.False(File.Exists(ShowsFolder + "Offline Show-catalog.xml"));
            }
            finally
            {
                settings.SetSetting("/Settings/General/ArtworkFromSchedulesDirect", false);
                settings.SetSetting("/Settings/General/DownloadMetadata", true);
                settings.Save();
                manager.SetMetadataPlugins(null);
            }
        }

        [Fact]
        public void ChosenArtworkReplacesTheShowsArt()
        {
            MetadataManager manager = MetadataManager.GetInstance();
            string source = Path.Combine(TestEnvironment.UserData, "chosen.jpg");
            File.WriteAllText(source, "chosen landscape");
            EPGEvent epgEvent = new EPGEvent { Title = "Artwork Show" };
            ScheduledRecording recording = new ScheduledRecording { Name = "ignored", CachedEventDetails = epgEvent.ToString() };

            manager.UpdateImageForType(recording, new Uri(source).AbsoluteUri, "landscape");
            MetadataEntity entity = manager.GetCachedMetadataEntity(epgEvent);
            Assert.Equal(ShowsFolder + "Artwork Show.landscape.jpg", entity.landscapeURL);
            Assert.Equal("chosen landscape", File.ReadAllText(entity.landscapeURL));

            Assert.Throws<ArgumentException>(() => manager.UpdateImageForType(recording, new Uri(source).AbsoluteUri, "thumbnail"));
        }

        [Fact]
        public void VodStreamsComeFromTheirTable()
        {
            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection connection = helper.GetConnection();
            DbCommand insert = helper.CreateCommand(connection, "insert into VOD (name, group_name, artwork_url) values (@name, 'Films', @art)");
            insert.Parameters.Add(helper.GetDatabaseParameter("@name", DbType.String));
            insert.Parameters.Add(helper.GetDatabaseParameter("@art", DbType.String));
            insert.Parameters[0].Value = "A Film (2014)";
            insert.Parameters[1].Value = "http://art.invalid/film.jpg";
            insert.ExecuteNonQuery();
            helper.FreeConnection(connection);

            VOD vod = VOD.LoadAll().Single(v => v.Name == "A Film (2014)");
            Assert.Equal("Films", vod.GroupName);
            Assert.Equal("http://art.invalid/film.jpg", vod.ArtworkURL);
        }
    }
}
