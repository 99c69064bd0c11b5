using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml;
using LandaRia.Libraries;
using LandaRia.Players;
using LandaRiaServer.Controllers;
using NorveRix;
using TalneNia.Extend;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The client UI through the server's web session host, WebClientHelper (/activity): a logged-in
    /// session fed keys as the web page sends them, its render list drawn from the skin with the data
    /// (ServerTests reaches /activity over HTTP).
    /// </summary>
    public class ClientHostTests : IDisposable
    {
        private static Dictionary<UIController, string> sessions = new Dictionary<UIController, string>();
        private List<XmlNode> addedFolders = new List<XmlNode>();

        /// <summary>
        /// The library folders a test added leave the settings, so the next save (and the server
        /// reading it) does not list them.
        /// </summary>
        public void Dispose()
        {
            foreach (XmlNode folder in addedFolders)
                folder.ParentNode.RemoveChild(folder);
        }

        /// <summary>
        /// One /activity request of the session with one input, then the frame the page fetches after it.
        /// </summary>
        private static void Activity(UIController ui, string input, string value)
        {
            WebClientHelper web = WebClientHelper.GetInstance(new Dictionary<string, string> { { "sid", sessions[ui] } });
            web.GetActivity(new Dictionary<string, string> { { input, value } });
            // The menu takes a move on its next frame.
            web.GetFrame(1280, 720);
        }

        internal static void Press(UIController ui, params Keys[] keys)
        {
            foreach (Keys key in keys)
                Activity(ui, "key", ((int)key).ToString());
        }

        private void AddLibraryFolder(string library, string folder, params string[] ffmpegOutputs)
        {
            Directory.CreateDirectory(folder);
            foreach (string output in ffmpegOutputs)
                Process.Start(new ProcessStartInfo("ffmpeg", "-hide_banner -loglevel error -y " + output) { UseShellExecute = false }).WaitForExit();
            XmlNode node = SettingsHelper.GetInstance().GetSettingsNode("/Settings/LibraryDirectories/" + library);
            XmlElement directory = node.OwnerDocument.CreateElement("Directory");
            directory.SetAttribute("name", "Test " + library);
            directory.InnerText = folder;
            node.AppendChild(directory);
            addedFolders.Add(directory);
            // The client shares the user data of the server, whose start makes the thumbs folder.
            Directory.CreateDirectory(TestEnvironment.UserData + "thumbs");
        }

        private static void Open(UIController ui, int menuIndex)
        {
            for (int i = 0; i < menuIndex; i++)
                Press(ui, Keys.Down);
            Press(ui, Keys.Enter);
        }

        internal static UIController StartClient()
        {
            // Schedules go to the engine of this process when one runs, else to the server's.
            ScheduleHelperFactory.SetScheduleHelper(TalneNia.RecordingServiceProxy.GetInstance());
            // As the login page does once the user's hash matches.
            string sid = Guid.NewGuid().ToString();
            SecurityHelper.GetInstance().ActivateSID("127.0.0.1", sid, null);
            WebClientHelper.GetInstance(new Dictionary<string, string> { { "sid", sid } }).GetActivity(new Dictionary<string, string>());
            // The session's controller is the plug-in helper of the thread that served it.
            UIController ui = (UIController)PluginHelperFactory.GetPluginHelper();
            sessions[ui] = sid;
            Assert.Equal("SlideOut", ui.GetActiveScreen());
            List<UiElement> frame = ui.GetRenderList();
            Assert.Contains(frame, e => e != null && e.name == "ButtonBackground");
            Assert.Contains(frame, e => e != null && e.image != null);
            return ui;
        }

        [Fact]
        public void TheMenuOpensTheVideoLibraryOnItsFolder()
        {
            string folder = TestEnvironment.UserData + "videos-" + Guid.NewGuid().ToString("N") + Path.DirectorySeparatorChar;
            AddLibraryFolder("VideoLibrary", folder, "-f lavfi -i testsrc=size=160x120:rate=25 -t 1 \"" + folder + "Clip.mp4\"");
            UIController ui = StartClient();
            // Menu order from the settings template: Live TV, TV Guide, Recordings, Channels,
            // Search, On Demand, Videos.
            Open(ui, 6);
            Assert.Equal("Videos", ui.GetActiveScreen());
            VideoLibrary videos = (VideoLibrary)PluginRegistry.GetInstance().GetScreenPlugin("Videos");
            Assert.Equal("Clip", videos.GetSelectedListObject().properties["@name"]);
            Assert.NotEmpty(ui.GetRenderList());
        }

        [Fact]
        public void DeletingTheVideosOfAFolderFromItsDetailsKeepsItsOtherFiles()
        {
            string folder = TestEnvironment.UserData + "videos-" + Guid.NewGuid().ToString("N") + Path.DirectorySeparatorChar;
            string show = folder + "Clip" + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(show);
            AddLibraryFolder("VideoLibrary", folder, "-f lavfi -i testsrc=size=160x120:rate=25 -t 1 \"" + show + "Clip.mp4\"");
            // One video named as its folder; a description makes the folder open its details.
            File.Copy(show + "Clip.mp4", show + "Clip.S01E01.mp4");
            foreach (string name in new[] { "Clip", "Clip.S01E01" })
                File.WriteAllText(show + name + ".xml", "<Title><Description>About</Description></Title>");
            File.WriteAllText(show + "notes.txt", "keep");
            UIController ui = StartClient();
            Open(ui, 6);
            Press(ui, Keys.Enter);
            Assert.NotEqual("Videos", ui.GetActiveScreen());
            // The button strip's Delete, OK; the strip stays on Delete for the second video.
            Press(ui, Keys.Left, Keys.Left, Keys.Right, Keys.Enter, Keys.Enter, Keys.Enter, Keys.Enter);
            Assert.Equal("Videos", ui.GetActiveScreen());
            Assert.False(File.Exists(show + "Clip.mp4"));
            Assert.True(File.Exists(show + "notes.txt"));
        }

        [Fact]
        public void AQuickRecordFromTheGuideDetailsIsPending()
        {
            // Numbered below the other tests' channels, so the guide starts on it.
            Channel channel = new Channel { Name = "Guide Channel", Number = -1 };
            channel.SetChannelMapping(1, new ChannelMapping(1, 1, "<tuning><type>IPTV</type></tuning>", 1, ""));
            Channel.SaveAll(new List<Channel> { channel });
            // The guide opens on its last group, "All Channels" at first, in channel number order.
            Channel.AddGroupMembership("All Channels", channel);
            Remembered.SetValue("LastChannelGroup", "All Channels");
            DateTime now = DateTime.UtcNow;
            foreach (int start in new[] { -10, 20 })
            {
                EPGEvent ev = new EPGEvent { ChannelOID = channel.OID, Title = "Guide Show " + start, StartTime = now.AddMinutes(start), EndTime = now.AddMinutes(start + 30) };
                ev.Save();
            }
            int pending = ScheduledRecording.LoadPendingForChannel(channel.OID).Count;

            UIController ui = StartClient();
            Press(ui, Keys.Down, Keys.Enter);
            Assert.Equal("TV Guide", ui.GetActiveScreen());
            // The next programme, its details, then the popup's second button (Quick Record).
            Press(ui, Keys.Right, Keys.Enter);
            Assert.StartsWith("TV Guide-", ui.GetActiveScreen());
            Press(ui, Keys.Down, Keys.Enter);
            List<ScheduledRecording> after = ScheduledRecording.LoadPendingForChannel(channel.OID);
            Assert.Equal(pending + 1, after.Count);
            Assert.Contains(after, r => r.Name == "Guide Show 20");
        }

        [Fact]
        public void TheRecordingsConflictListOpensAConflictWithResolve()
        {
            Channel channel = new Channel { Name = "Conflict Channel", Number = 901 };
            channel.SetChannelMapping(1, new ChannelMapping(1, 1, "<tuning><type>IPTV</type></tuning>", 1, ""));
            Channel.SaveAll(new List<Channel> { channel });
            new ScheduledRecording { Name = "Clash Show", ChannelOID = channel.OID, StartTime = DateTime.UtcNow.AddHours(2), EndTime = DateTime.UtcNow.AddHours(3), Status = RecordingStatus.Conflict }.Save();
            Remembered.SetValue("RecordingDefaultView", "Conflicts");

            UIController ui = StartClient();
            Open(ui, 2);
            Assert.Contains(ui.GetRenderList(), e => e != null && e.name == "ListItemSelectedClash Show");
            Press(ui, Keys.Enter);
            Assert.Equal("Recordings-ShowDetailsPopup", ui.GetActiveScreen());
            Assert.Contains(ui.GetRenderList(), e => e != null && e.name == "PopupLeftButtonNormal-Resolve");
        }

        [Fact]
        public void SearchByNameReachesTheShowDetails()
        {
            Channel channel = new Channel { Name = "Search Channel", Number = 902 };
            channel.SetChannelMapping(1, new ChannelMapping(1, 1, "<tuning><type>IPTV</type></tuning>", 1, ""));
            Channel.SaveAll(new List<Channel> { channel });
            new EPGEvent { ChannelOID = channel.OID, Title = "Zebra Hour", StartTime = DateTime.UtcNow.AddHours(1), EndTime = DateTime.UtcNow.AddHours(2) }.Save();

            UIController ui = StartClient();
            Open(ui, 4);
            Assert.Equal("Search", ui.GetActiveScreen());
            // A letter moves the focus into the text box, Enter searches; then the name, its time.
            Press(ui, Keys.Z);
            foreach (char c in "ebra")
                Activity(ui, "keypress", c.ToString());
            Press(ui, Keys.Enter, Keys.Enter, Keys.Enter);
            Assert.Equal("Search-ShowDetailsPopup", ui.GetActiveScreen());
        }

        [Fact]
        public void AFailedLiveTuneLeavesNoPlayer()
        {
            Channel channel = new Channel { Name = "Dead Channel", Number = 903 };
            channel.SetChannelMapping(999, new ChannelMapping(999, 1, "<tuning><type>IPTV</type></tuning>", 1, ""));
            Channel.SaveAll(new List<Channel> { channel });

            UIController ui = StartClient();
            Open(ui, 3);
            Assert.Equal("Channels", ui.GetActiveScreen());
            // As the screen's Enter on the channel; no source can tune it.
            Assert.False(ui.PlayLiveTV(channel));
            Assert.Null(ui.GetPlayer());
            ui.GetRenderList();
            Assert.Equal("Channels", ui.GetActiveScreen());
        }

        [Fact]
        public void MusicPlaysTheFolderAsAPlaylist()
        {
            string folder = TestEnvironment.UserData + "music-" + Guid.NewGuid().ToString("N") + Path.DirectorySeparatorChar;
            AddLibraryFolder("MusicLibrary", folder, "-f lavfi -i sine=duration=1 \"" + folder + "One.mp3\"", "-f lavfi -i sine=frequency=660:duration=1 \"" + folder + "Two.mp3\"");

            UIController ui = StartClient();
            Open(ui, 7);
            Assert.Equal("Music", ui.GetActiveScreen());
            Press(ui, Keys.Enter);
            Assert.Equal(new[] { folder + "One.mp3", folder + "Two.mp3" }, ui.GetPlayListFiles(out int index));
            Assert.Equal(0, index);
            MusicPlaybackManager.GetInstance().Stop();
            // One song alone goes to the page as a playlist with the song's tags, in valid JSON.
            SettingsHelper.GetInstance().SetOverride("/Settings/General/AutoQueueAudioTracks", "false");
            try
            {
                string json = WebClientHelper.GetInstance(new Dictionary<string, string> { { "sid", sessions[ui] } }).GetActivity(new Dictionary<string, string> { { "key", ((int)Keys.Enter).ToString() }, { "format", "json" } });
                JsonElement activity = JsonDocument.Parse(json).RootElement;
                Assert.EndsWith("One.mp3", activity.GetProperty("playlist")[0].GetProperty("url").GetString());
                Assert.Equal("One", activity.GetProperty("title").GetString());
            }
            finally
            {
                SettingsHelper.GetInstance().RemoveOverride("/Settings/General/AutoQueueAudioTracks");
            }
        }

        [Fact]
        public void PicturesStartASlideshow()
        {
            string folder = TestEnvironment.UserData + "pictures-" + Guid.NewGuid().ToString("N") + Path.DirectorySeparatorChar;
            // A subfolder, listed before the pictures.
            Directory.CreateDirectory(folder + "Sub");
            AddLibraryFolder("PictureLibrary", folder, "-f lavfi -i testsrc=size=320x240 -frames:v 1 \"" + folder + "A.jpg\"", "-f lavfi -i testsrc=size=320x240 -frames:v 1 \"" + folder + "B.jpg\"");

            UIController ui = StartClient();
            Open(ui, 8);
            Assert.Equal("Pictures", ui.GetActiveScreen());
            // The last picture, then the one before it.
            Press(ui, Keys.Next, Keys.Enter, Keys.Left);
            List<UiElement> frame = ui.GetRenderList();
            Assert.Contains(frame, e => e != null && e.name == "picture-preview" && e.image != null);
            Assert.Contains(frame, e => e != null && e.name == "SlideshowPosition");
            // Left again meets the subfolder: the picture view closes (no endless loop).
            Assert.True(Task.Run(() => Press(ui, Keys.Left)).Wait(TimeSpan.FromSeconds(20)));
            Assert.DoesNotContain(ui.GetRenderList(), e => e != null && e.name == "SlideshowPosition");
        }

        [Fact]
        public void TheScreenSaverStartsAfterTheInactivityTimeAndAKeyEndsIt()
        {
            SettingsHelper settings = SettingsHelper.GetInstance();
            settings.SetSetting("/Settings/ScreenSaver/ActiveScreenSaver", "Blank");
            settings.SetSetting("/Settings/ScreenSaver/InactivityMinutes", "0");
            try
            {
                UIController ui = StartClient();
                ui.Tick();
                Assert.True(ui.ScreenSaverIsActive());
                Assert.Contains(ui.GetRenderList(), e => e != null && e.name == "screensaver-black");
                Press(ui, Keys.Down);
                Assert.False(ui.ScreenSaverIsActive());
            }
            finally
            {
                settings.SetSetting("/Settings/ScreenSaver/ActiveScreenSaver", "None");
                settings.SetSetting("/Settings/ScreenSaver/InactivityMinutes", "10");
            }
        }
    }
}
