using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorveRix;
using Xunit;

namespace Tests
{
    public class NorveRixCoreTests
    {
        [Fact]
        public void SettingSavedIsReadBackAfterReload()
        {
            SettingsHelper settings = SettingsHelper.GetInstance();
            Assert.StartsWith(TestEnvironment.UserData, settings.GetUserDataDirectory());
            // A default of the settings template (another test runs the server on its own port).
            Assert.Equal("admin", settings.GetSetting("/Settings/WebServer/Username", ""));

            settings.SetSetting("/Settings/General/SlideshowDelay", 7000);
            settings.Save();
            settings.Reload();

            Assert.Equal(7000, settings.GetSetting("/Settings/General/SlideshowDelay", 5000));
            string config = settings.GetUserDataDirectory() + "config.xml";
            Assert.Contains("<SlideshowDelay>7000</SlideshowDelay>", File.ReadAllText(config));

            // A corrupt config.xml is moved aside and the defaults load, a second time too.
            string saved = File.ReadAllText(config);
            try
            {
                for (int i = 0; i < 2; i++)
                {
                    File.WriteAllText(config, "<Settings>");
                    settings.Reload();
                }
                Assert.Equal(5000, settings.GetSetting("/Settings/General/SlideshowDelay", 0));
                Assert.True(File.Exists(settings.GetUserDataDirectory() + "config-broken.xml"));
            }
            finally
            {
                File.WriteAllText(config, saved);
                settings.Reload();
            }
        }

        [Fact]
        public void ChannelWithMappingComesBackFromLoadAll()
        {
            Channel channel = new Channel();
            channel.Name = "Test One";
            channel.Number = 101;
            channel.SetChannelMapping(1, new ChannelMapping(1, 5, "<tuning><frequency>474000</frequency></tuning>", 1, ""));
            Channel.SaveAll(new List<Channel> { channel });

            Channel loaded = Channel.LoadAll().Single(c => c.Name == "Test One");
            Assert.Equal(101, loaded.Number);
            ChannelMapping mapping = loaded.GetChannelMapping(1);
            Assert.NotNull(mapping);
            Assert.Contains("474000", mapping.tuning);
            // A channel with no guide mapping yet gets one naming its capture source.
            Assert.Contains("<capture_source>1</capture_source>", loaded.UpdateEpgMapping(1));
        }

        [Fact]
        public void GroupMembersAreReplacedAndAddedInOrder()
        {
            List<Channel> channels = new List<Channel>();
            for (int i = 0; i < 4; i++)
            {
                Channel channel = new Channel { Name = "Grouped " + i, Number = 400 - i };
                channel.SetChannelMapping(1, new ChannelMapping(1, 40 + i, "<tuning><type>IPTV</type></tuning>", 1, ""));
                channels.Add(channel);
            }
            Channel.SaveAll(channels);
            SettingsHelper.GetInstance().SetOverride("/Settings/General/AllowCustomSortWithGroup", "true");
            try
            {
                Channel.SaveGroupMemberships("Grouped", new List<Channel> { channels[0], channels[1] });
                Channel.SaveGroupMemberships("Grouped", new List<Channel> { channels[1], channels[2] });
                Assert.Single(Channel.LoadByOID(channels[1].OID).Groups);
                // A channel as the client loads it, its groups not read yet.
                Channel.AddGroupMembership("Grouped", Channel.LoadByOID(channels[3].OID));
                Assert.Equal(new[] { "Grouped 1", "Grouped 2", "Grouped 3" }, Channel.LoadForGroup("Grouped").Select(c => c.Name));
            }
            finally
            {
                SettingsHelper.GetInstance().SetOverride("/Settings/General/AllowCustomSortWithGroup", "false");
            }
        }

        [Fact]
        public void LoggedLineReachesTheLogFile()
        {
            Logger.SetLogFileName("logs\\test.log");
            Logger.Info("a line for the log file");

            string log = File.ReadAllText(Path.Combine(TestEnvironment.UserData, "logs", "test.log"));
            Assert.Contains("INFO", log);
            Assert.Contains("a line for the log file", log);
        }
    }
}
