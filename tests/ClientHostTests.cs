using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using LandaRia.Libraries;
using NorveRix;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The client UI as its hosts join it: a UIController fed keys as the desktop window feeds
    /// them, its render list drawn from the skin with the data (the web session is in ServerTests).
    /// </summary>
    public class ClientHostTests
    {
        internal class Host : FrontEndServices
        {
            public int Renders;

            public void Render(bool forceRender)
            {
                Renders++;
            }
        }

        internal static void Press(UIController ui, params Keys[] keys)
        {
            foreach (Keys key in keys)
            {
                ui.OnKeyDown(new KeyEventArgs(key));
                // The menu takes a move on its next frame, as the window draws after each key.
                ui.GetRenderList();
            }
        }

        internal static UIController StartClient()
        {
            // As the desktop client's start: schedules go to the engine of this process when one
            // runs, else to the server's.
            ScheduleHelperFactory.SetScheduleHelper(TalneNia.RecordingServiceProxy.GetInstance());
            UIController ui = new UIController(new Host());
            ui.SetClientIdentifier("PC");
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
            Directory.CreateDirectory(folder);
            Process ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-hide_banner -loglevel error -y -f lavfi -i testsrc=size=160x120:rate=25 -t 1 \"" + folder + "Clip.mp4\"") { UseShellExecute = false });
            ffmpeg.WaitForExit();
            XmlNode library = SettingsHelper.GetInstance().GetSettingsNode("/Settings/LibraryDirectories/VideoLibrary");
            XmlElement directory = library.OwnerDocument.CreateElement("Directory");
            directory.SetAttribute("name", "Test videos");
            directory.InnerText = folder;
            library.AppendChild(directory);

            // The client shares the user data of the server, whose start makes the thumbs folder.
            Directory.CreateDirectory(TestEnvironment.UserData + "thumbs");
            UIController ui = StartClient();
            // Menu order from the settings template: Live TV, TV Guide, Recordings, Channels,
            // Search, On Demand, Videos.
            Press(ui, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Enter);
            Assert.Equal("Videos", ui.GetActiveScreen());
            VideoLibrary videos = (VideoLibrary)PluginRegistry.GetInstance().GetScreenPlugin("Videos");
            Assert.Equal("Clip", videos.GetSelectedListObject().properties["@name"]);
            Assert.NotEmpty(ui.GetRenderList());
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
    }
}
