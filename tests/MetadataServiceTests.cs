using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorveRix;
using TalneNia;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The metadata plug-ins against stubs/MetadataService, started with a catalogue written here
    /// and the base URL settings pointed at it.
    /// </summary>
    public class MetadataServiceTests : IDisposable
    {
        private readonly string catalogue = Path.Combine(Path.GetTempPath(), "landaria-catalogue-" + Guid.NewGuid().ToString("N") + ".json");
        private readonly StandIn service;
        private readonly string shows = TestEnvironment.UserData + "media" + Path.DirectorySeparatorChar + "shows" + Path.DirectorySeparatorChar;

        public MetadataServiceTests()
        {
            File.WriteAllText(catalogue, @"{ ""shows"": [
  { ""id"": 71001, ""name"": ""Harbour Lights"", ""kind"": ""series"", ""country"": ""GB"", ""overview"": ""A harbour town and its keepers."",
    ""episodes"": [ { ""season"": 1, ""episode"": 1, ""title"": ""Arrival"", ""overview"": ""A new keeper comes."", ""aired"": ""2019-03-04"" },
                    { ""season"": 1, ""episode"": 2, ""title"": ""Low Tide"", ""overview"": ""A boat on the sand."", ""aired"": ""2019-03-11"" } ],
    ""images"": [ { ""type"": ""poster"", ""file"": ""harbour-poster.jpg"", ""width"": 68, ""height"": 100 },
                  { ""type"": ""fanart"", ""file"": ""harbour-fanart.jpg"", ""width"": 128, ""height"": 72 },
                  { ""type"": ""banner"", ""file"": ""harbour-banner.jpg"", ""width"": 150, ""height"": 28 } ] },
  { ""id"": 72002, ""name"": ""Night Ferry"", ""kind"": ""series"", ""country"": ""GB"", ""overview"": ""Crossings after dark."",
    ""images"": [ { ""type"": ""poster"", ""file"": ""ferry-poster.jpg"", ""width"": 68, ""height"": 100 },
                  { ""type"": ""fanart"", ""file"": ""ferry-fanart.jpg"", ""width"": 128, ""height"": 72 },
                  { ""type"": ""landscape"", ""file"": ""ferry-landscape.jpg"", ""width"": 96, ""height"": 54 } ] },
  { ""id"": 82002, ""name"": ""The Quiet Field"", ""kind"": ""movie"", ""overview"": ""A farmer listens for the rain."",
    ""images"": [ { ""type"": ""poster"", ""file"": ""field-poster.jpg"", ""width"": 68, ""height"": 100 } ] } ] }");
            service = new StandIn("MetadataService", catalogue);
            SettingsHelper settings = SettingsHelper.GetInstance();
            settings.SetSetting("/Settings/General/TheTVDBURL", service.Url + "tvdb4/");
            settings.SetSetting("/Settings/General/TheTVDBLoginURL", service.Url + "tvdbv2/");
            settings.SetSetting("/Settings/General/TheMovieDBURL", service.Url + "tmdb/3/");
            settings.SetSetting("/Settings/General/TVMazeURL", service.Url + "tvmaze/");
            settings.SetSetting("/Settings/General/FanArtTVURL", service.Url + "fanart/v3/");
            // Saved: a config.xml another process wrote is read back over unsaved settings.
            settings.Save();
        }

        public void Dispose()
        {
            service.Dispose();
            File.Delete(catalogue);
            MetadataManager.GetInstance().SetMetadataPlugins(null);
        }

        private static bool IsJpeg(string file)
        {
            byte[] bytes = File.ReadAllBytes(file);
            return bytes.Length > 100 && bytes[0] == 0xFF && bytes[1] == 0xD8;
        }

        [Fact]
        public void TheTVDBFillsAShowAndItsArtThenListingsGetTheirEpisodeTitles()
        {
            MetadataManager manager = MetadataManager.GetInstance();
            manager.SetMetadataPlugins(new Dictionary<string, IMetadataPlugin> { { "TheTVDB", new TheTVDBMetadataPlugin() } });

            MetadataEntity entity = manager.GetMetadataEntity("Harbour Lights");

            Assert.Equal("A harbour town and its keepers.", entity.description);
            Assert.Equal(shows + "Harbour Lights.jpg", entity.posterURL);
            Assert.True(IsJpeg(shows + "Harbour Lights.jpg"));
            Assert.True(IsJpeg(shows + "Harbour Lights.fanart.jpg"));
            Assert.True(IsJpeg(shows + "Harbour Lights.banner.jpg"));
            Assert.True(File.Exists(shows + "Harbour Lights-catalog.xml"));

            EPGEvent listing = new EPGEvent { Title = "Harbour Lights", Season = 1, Episode = 2 };
            new ExtraMetadataHelper().PopulateExtraMetadata(new List<EPGEvent> { listing });
            Assert.Equal("Low Tide", listing.Subtitle);
            Assert.Equal(new DateTime(2019, 3, 11), listing.OriginalAirDate);

            // A result found by one instance is saved under its show's name by another.
            new TheTVDBMetadataPlugin().Download(new TheTVDBMetadataPlugin().Search("Night Ferry")[0]);
            Assert.True(File.Exists(shows + "Night Ferry-catalog.xml"));
        }

        [Fact]
        public void TVMazeFillsAShowWithLandscapeArtFromFanartTV()
        {
            MetadataManager manager = MetadataManager.GetInstance();
            manager.SetMetadataPlugins(new Dictionary<string, IMetadataPlugin> { { "TVMAZE", new TVMazeMetadataPlugin() } });

            MetadataEntity entity = manager.GetMetadataEntity("Night Ferry UK");

            Assert.Equal("Crossings after dark.", entity.description);
            Assert.True(IsJpeg(shows + "Night Ferry UK.jpg"));
            Assert.True(IsJpeg(shows + "Night Ferry UK.fanart.jpg"));
            Assert.True(IsJpeg(shows + "Night Ferry UK.landscape.jpg"));
        }

        [Fact]
        public void TheMovieDBFindsAMovieAndDownloadsItsPoster()
        {
            TheMovieDBMetadataPlugin plugin = new TheMovieDBMetadataPlugin();
            EPGEvent film = new EPGEvent { Title = "The Quiet Field", StartTime = DateTime.UtcNow, EndTime = DateTime.UtcNow.AddMinutes(100) };
            MetadataEntity entity = new MetadataEntity(null, film.Title, film);

            Assert.True(plugin.LookupMetadata(entity));

            Assert.Equal("A farmer listens for the rain.", entity.description);
            string poster = Path.Combine(TestEnvironment.UserData, "field.jpg");
            Assert.True(plugin.DownloadArtwork(entity.posterURL, poster));
            Assert.True(IsJpeg(poster));
        }

        [Fact]
        public void AShowTheServiceDoesNotKnowGetsNoCatalog()
        {
            MetadataManager manager = MetadataManager.GetInstance();
            manager.SetMetadataPlugins(new Dictionary<string, IMetadataPlugin> { { "TheTVDB", new TheTVDBMetadataPlugin() }, { "TVMAZE", new TVMazeMetadataPlugin() } });

            MetadataEntity entity = manager.GetMetadataEntity("Unknown Programme");

            Assert.False(entity.hasCatalog);
            Assert.Null(entity.posterURL);
            Assert.False(File.Exists(shows + "Unknown Programme-catalog.xml"));
        }
    }
}
