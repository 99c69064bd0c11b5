/*
 * Tests the two listings sources and the engine's guide update against a stub service fed from a
 * JSON file. Start writes that file with one account, one headend lineup of three stations, three
 * programs and three airings timed from the current hour. Each test calls Start first, then drives
 * a source directly (adding or fetching lineups, mapping channels) or the metadata manager, and
 * UpdateGuide runs the engine until the mapped channels have events. Channels made by AddChannels
 * are kept in channels so Dispose can delete them. Dispose also resets the settings, plugins,
 * artwork cache, credentials and data file the tests change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using NorveRix;
using TalneNia;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The two listings sources (the JSON service and the older XTVD download) against
    /// stubs/SchedulesDirectService, started with an account, a lineup and airings written here,
    /// and the guide update of the engine storing what they deliver.
    /// </summary>
    public class SchedulesDirectTests : IDisposable
    {
        /// <summary>
        /// A new temporary file name per test instance, so each test writes its own service data.
        /// </summary>
        private readonly string data = Path.Combine(Path.GetTempPath(), "landaria-listings-" + Guid.NewGuid().ToString("N") + ".json");
        /// <summary>
        /// The start of the current UTC hour, to which airings are placed and from which the guide
        /// is read for 24 hours; at 14:37 UTC it is 14:00, so the first airings start at 15:00.
        /// </summary>
        private readonly DateTime hour = DateTime.UtcNow.Date.AddHours(DateTime.UtcNow.Hour);
        private StandIn service;
        private readonly List<Channel> channels = new List<Channel>();

        private void Start(string accountLineups)
        {
            // Formats an offset from hour as a UTC timestamp for the airDateTime fields; at(90) is
            // 90 minutes after hour.
            string at(int minutes) => hour.AddMinutes(minutes).ToString("yyyy-MM-ddTHH:mm:ssZ");
            // The account's lineups array is spliced in from the argument, and the airings run
            // 20001 from +60 for 1800 s, 20002 from +90 for 3600 s and 20003 from +60 for 5400 s,
            // which the tests check as end times of +90 and +150 minutes.
            File.WriteAllText(data, @"{ ""username"": ""viewer@example.org"", ""password"": ""lighthouse"", ""expires"": ""2030-01-01T00:00:00Z"", ""lineups"": " + accountLineups + @",
  ""headends"": [ { ""headend"": ""IL60030"", ""country"": ""USA"", ""postalCode"": ""60030"", ""transport"": ""Cable"", ""location"": ""Gurnee"",
    ""lineups"": [ { ""lineup"": ""USA-IL60030-X"", ""name"": ""Lakeside Cable"", ""map"": [ { ""stationID"": ""20001"", ""channel"": ""5"" }, { ""stationID"": ""20002"", ""channel"": ""7"" }, { ""stationID"": ""20003"", ""channel"": ""9"" } ] } ] } ],
  ""stations"": [ { ""stationID"": ""20001"", ""name"": ""Harbour One"", ""callsign"": ""HBRONE"" }, { ""stationID"": ""20002"", ""name"": ""Ferry Two"", ""callsign"": ""FRYTWO"" },
                  { ""stationID"": ""20003"", ""name"": ""Field Nine"", ""callsign"": ""FLDNIN"" } ],
  ""programs"": [ { ""programID"": ""EP000000010001"", ""title"": ""Lantern Quay"", ""episodeTitle"": ""Arrival"", ""description"": ""A new keeper comes."", ""season"": 1, ""episode"": 1, ""genres"": [ ""Drama"" ],
                    ""images"": [ { ""uri"": ""quay-poster.png"", ""width"": ""240"", ""height"": ""360"", ""aspect"": ""2x3"", ""category"": ""Banner-L1"", ""text"": ""yes"", ""tier"": ""Series"" },
                                  { ""uri"": ""quay-wide.png"", ""width"": ""960"", ""height"": ""540"", ""aspect"": ""16x9"", ""category"": ""Iconic"", ""text"": ""no"", ""tier"": ""Series"" },
                                  { ""uri"": ""quay-banner.png"", ""width"": ""480"", ""height"": ""270"", ""aspect"": ""16x9"", ""category"": ""Banner-L1"", ""text"": ""yes"", ""tier"": ""Series"" } ] },
                  { ""programID"": ""EP000000020002"", ""title"": ""Night Ferry"", ""episodeTitle"": ""Fog"", ""description"": ""Crossings after dark."", ""season"": 2, ""episode"": 3, ""genres"": [ ""Documentary"" ] },
                  { ""programID"": ""MV000000030000"", ""title"": ""The Quiet Field"", ""description"": ""A farmer listens for the rain."", ""year"": 2011 } ],
  ""airings"": [ { ""stationID"": ""20001"", ""programID"": ""EP000000010001"", ""airDateTime"": """ + at(60) + @""", ""duration"": 1800, ""new"": true },
                 { ""stationID"": ""20002"", ""programID"": ""EP000000020002"", ""airDateTime"": """ + at(90) + @""", ""duration"": 3600 },
                 { ""stationID"": ""20003"", ""programID"": ""MV000000030000"", ""airDateTime"": """ + at(60) + @""", ""duration"": 5400 } ] }");
            // Returns only once the stub accepts connections, so the sources can be called right
            // after.
            service = new StandIn("SchedulesDirectService", data);
            SettingsHelper settings = SettingsHelper.GetInstance();
            // Both sources are pointed at the same stub, the JSON one under 20141201 and the XTVD
            // one under xtvd.
            settings.SetSetting("/Settings/General/SchedulesDirectURL", service.Url + "20141201");
            settings.SetSetting("/Settings/General/SchedulesDirectXTVDURL", service.Url + "xtvd");
            // Saved: a config.xml another process wrote is read back over unsaved settings.
            settings.Save();
        }

        public void Dispose()
        {
            // service stays null when Start failed before the stub came up.
            if (service != null)
                service.Dispose();
            File.Delete(data);
            // Removes the channels saved through AddChannels from the shared database.
            Channel.DeleteAll(channels);
            // Undoes what the artwork test sets: the setting, the plugin list and the cached
            // artwork.
            SettingsHelper.GetInstance().SetSetting("/Settings/General/ArtworkFromSchedulesDirect", false);
            MetadataManager.GetInstance().SetMetadataPlugins(null);
            TalneNia.Metadata.SchedulesDirectArtwork.ClearAll();
            // Deletes schedulesdirect.xml from the data directory so the next test does not read
            // what this one left.
            File.Delete(SettingsHelper.GetInstance().GetDataDirectory() + "schedulesdirect.xml");
            // The credentials are set through a static method, so they are cleared here for the
            // next test.
            SchedulesDirectJSONEPGSource.SetAccountCredentials("", "");
        }

        /// <summary>
        /// Channels as a tuner scan leaves them, unmapped.
        /// </summary>
        private void AddChannels(params (string name, int number)[] scanned)
        {
            // Each channel gets a mapping on device 913 whose tuning XML carries its scanned
            // number; its EPG source is left unset, so any mapping comes only from the test.
            foreach (var c in scanned)
            {
                Channel channel = new Channel();
                channel.Name = c.name;
                channel.Number = c.number;
                channel.SetChannelMapping(913, new ChannelMapping(913, c.number, "<tuning><channel>" + c.number + "</channel></tuning>", 1, ""));
                channels.Add(channel);
            }
            // Saved to the database here; the tests save again after setting the EPG mapping.
            Channel.SaveAll(channels);
        }

        /// <summary>
        /// The engine's guide update, started on request as the settings do; the events of the
        /// channels once those named have theirs.
        /// </summary>
        private Dictionary<string, List<EPGEvent>> UpdateGuide(params string[] listed)
        {
            // A new engine per call, shut down in the finally block so a failed wait does not
            // leave it running into the next test.
            RecordingService engine = new RecordingService();
            // Reads each channel's events for the 24 hours from hour out of the database, keyed by
            // channel name, so names must be unique within a test.
            Func<Dictionary<string, List<EPGEvent>>> guide = () => channels.ToDictionary(c => c.Name, c => EPGEvent.GetListingsForTimePeriodForChannel(c, hour, hour.AddDays(1)));
            try
            {
                // The update goes on after this returns true, so its results are polled below.
                Assert.True(engine.UpdateEPGNow());
                Stopwatch watch = Stopwatch.StartNew();
                // Polls every 200 ms until each named channel has at least one event, failing
                // after 30 seconds; channels not named, such as Unlisted, are not waited for.
                while (!listed.All(name => guide()[name].Count > 0))
                {
                    Assert.True(watch.ElapsedMilliseconds < 30000, "the guide update stored nothing");
                    Thread.Sleep(200);
                }
            }
            finally
            {
                engine.Shutdown();
            }
            // A last read after shutdown, covering every channel, including those with no
            // listings.
            return guide();
        }

        [Fact]
        public void JsonSourceAddsALineupMapsChannelsAndFillsTheGuide()
        {
            // An account with no lineups, so AddLineup has one to add.
            Start("[]");
            SchedulesDirectJSONEPGSource source = new SchedulesDirectJSONEPGSource();

            // With a wrong password no token is issued and the service's message is passed back;
            // the lineup list then holds a single entry whose code is not active rather than being
            // empty.
            SchedulesDirectJSONEPGSource.SetAccountCredentials("viewer@example.org", "wrong");
            string message;
            Assert.Null(SchedulesDirectJSONEPGSource.GetToken(out message));
            Assert.Equal("Invalid user or password.", message);
            Assert.Equal("not active", source.GetExistingLineups().Single().code);

            // With the right password GetStatus gives null, the lineup for postal code 60030 is
            // the only choice, adding it once succeeds and adding it again is refused with a
            // message.
            SchedulesDirectJSONEPGSource.SetAccountCredentials("viewer@example.org", "lighthouse");
            Assert.Null(source.GetStatus());
            SchedulesDirectJSONEPGSource.SchedulesDirectLineup choice = source.GetLineupsOptionsForZipCode("USA", "60030").Single();
            source.AddLineup(choice, out message);
            Assert.Null(message);
            source.AddLineup(choice, out message);
            Assert.Equal("Lineup already in account.", message);
            SchedulesDirectJSONEPGSource.SchedulesDirectLineup lineup = source.GetExistingLineups().Single();
            Assert.Equal("USA-IL60030-X", lineup.code);

            // Mapped automatically as setting.epg.automap does: by number, else by name.
            AddChannels(("HARBOUR ONE", 55), ("Ferry Two", 7), ("Unlisted", 12));
            List<SchedulesDirectJSONEPGSource.SchedulesDirectMapping> maps = source.GetChannelsForLineup(lineup);
            foreach (Channel channel in channels)
            {
                // HARBOUR ONE on 55 has no number match but matches Harbour One by name whatever
                // the case, Ferry Two matches channel 7, and Unlisted matches nothing, so it gets
                // null and keeps no EPG source.
                SchedulesDirectJSONEPGSource.SchedulesDirectMapping map = source.GetSuggestedMapping(channel, maps, false, false);
                if (map != null)
                {
                    channel.EPGSource = "Schedules Direct";
                    channel.EPGMapping = map.mapping;
                }
            }
            Channel.SaveAll(channels);
            // EPGSource stays null on the unmapped channel, hence the ?? in the comparison.
            Assert.Equal(new[] { "Schedules Direct", "Schedules Direct", "" }, channels.Select(c => c.EPGSource ?? ""));

            // Waits only for the two mapped channels.
            Dictionary<string, List<EPGEvent>> guide = UpdateGuide("HARBOUR ONE", "Ferry Two");
            EPGEvent harbour = guide["HARBOUR ONE"].Single();
            // The airing was marked new in the data, which shows as FirstRun; its 1800 s from +60
            // minutes ends at +90.
            Assert.Equal(("Lantern Quay", "Arrival", 1, 1, true), (harbour.Title, harbour.Subtitle, harbour.Season, harbour.Episode, harbour.FirstRun));
            Assert.Equal(hour.AddMinutes(60), harbour.StartTime.ToUniversalTime());
            Assert.Equal(hour.AddMinutes(90), harbour.EndTime.ToUniversalTime());
            Assert.Equal("Night Ferry", guide["Ferry Two"].Single().Title);
            // Without a mapping the update stores nothing for this channel.
            Assert.Empty(guide["Unlisted"]);
        }

        [Fact]
        public void XtvdSourceFetchesItsLineupsThenTheEngineStoresItsListings()
        {
            // The account already holds the headend's lineup, since this source only fetches
            // lineups.
            Start(@"[ ""USA-IL60030-X"" ]");
            SchedulesDirectEPGSource source = new SchedulesDirectEPGSource();
            // A wrong password makes UpdateCache throw a WebException rather than report a
            // message.
            Assert.ThrowsAny<System.Net.WebException>(() => source.UpdateCache("viewer@example.org", "wrong"));

            source.UpdateCache("viewer@example.org", "lighthouse");
            string lineup = source.GetLineups().Single();
            // The lineup is named by its name with the headend in brackets.
            Assert.Equal("Lakeside Cable (IL60030)", lineup);
            AddChannels(("Field Nine", 9), ("Harbour One", 5));
            List<SchedulesDirectEPGSource.SchedulesDirectMapping> maps = source.GetChannelsForLineup(lineup);
            // Each description is the channel number and callsign, in the lineup's channel order.
            Assert.Equal(new[] { "5 - HBRONE", "7 - FRYTWO", "9 - FLDNIN" }, maps.Select(m => m.description));
            foreach (Channel channel in channels)
            {
                channel.EPGSource = "Schedules Direct";
                // Matched on the number followed by a space, so channel 5 takes only 5 - HBRONE
                // and not a description starting with 55 or 59.
                channel.EPGMapping = maps.Single(m => m.description.StartsWith(channel.Number + " ")).mapping;
            }
            Channel.SaveAll(channels);

            Dictionary<string, List<EPGEvent>> guide = UpdateGuide("Field Nine", "Harbour One");
            EPGEvent film = guide["Field Nine"].Single();
            Assert.Equal("The Quiet Field", film.Title);
            // The film's record in the data has no genres, yet the stored event is expected to
            // carry Movie; its 5400 s from +60 minutes end at +150.
            Assert.Contains("Movie", film.Genres);
            Assert.Equal(hour.AddMinutes(60), film.StartTime.ToUniversalTime());
            Assert.Equal(hour.AddMinutes(150), film.EndTime.ToUniversalTime());
            Assert.Equal("Lantern Quay", guide["Harbour One"].Single().Title);
        }

        [Fact]
        public void RecordingOfAListedShowGetsItsArtworkFromTheService()
        {
            Start("[]");
            // Artwork download is enabled and saved to the settings file before the plugin is
            // used.
            SettingsHelper.GetInstance().SetSetting("/Settings/General/ArtworkFromSchedulesDirect", true);
            SettingsHelper.GetInstance().Save();
            SchedulesDirectJSONEPGSource.SetAccountCredentials("viewer@example.org", "lighthouse");
            // Only this plugin is registered, so the entity's images come from the service.
            MetadataManager.GetInstance().SetMetadataPlugins(new Dictionary<string, IMetadataPlugin> { { "SD", new TalneNia.Metadata.SchedulesDirectMetadataPlugin() } });
            // UniqueID carries the program ID of Lantern Quay, whose data lists three images; the
            // recording keeps the event as its cached details.
            EPGEvent evt = new EPGEvent() { Title = "Lantern Quay", UniqueID = "EP000000010001", StartTime = hour, EndTime = hour.AddMinutes(30) };
            ScheduledRecording recording = new ScheduledRecording() { Name = evt.Title, StartTime = evt.StartTime, EndTime = evt.EndTime, CachedEventDetails = evt.ToString() };

            MetadataEntity entity = MetadataManager.GetInstance().GetMetadataEntity(recording);
            string shows = TestEnvironment.UserData + "media" + Path.DirectorySeparatorChar + "shows" + Path.DirectorySeparatorChar;
            // Poster and landscape images are saved under media/shows, named by show title.
            Assert.Equal(shows + "Lantern Quay.png", entity.posterURL);
            Assert.Equal(shows + "Lantern Quay.landscape.png", entity.landscapeURL);
            byte[] poster = File.ReadAllBytes(entity.posterURL);
            // The first four bytes are the PNG signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, poster.Take(4));
            // Bytes 20 to 23 of a PNG hold the image height, big-endian; 360 is the height of the
            // 2x3 poster in the data, so the 240x360 image was picked over the two 16x9 ones.
            Assert.Equal(360, (poster[20] << 24) | (poster[21] << 16) | (poster[22] << 8) | poster[23]);
            Assert.True(File.Exists(entity.fanartURL));
        }
    }
}
