using System;
using System.Collections;
using System.IO;
using LandaRia.Utility;
using NorveRix;
using SkiaSharp;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The rules the client screens rest on: where a skin element is found, when a skin node is
    /// drawn, and which command a key gives in each part of the client.
    /// </summary>
    public class ClientUiTests
    {
        [Fact]
        public void SkinElementsComeFromTheAspectVariantThenGlobal()
        {
            SettingsHelper settings = SettingsHelper.GetInstance();
            // The default skin ships in the build output.
            Assert.True(File.Exists(settings.GetSkinDirectory() + "Global.xml"));
            Assert.True(new SkinHelper("Popups\\MessageBox.xml").ElementIsDefined("MessageBox"));
            // A font defined nowhere gives a plain paint, not an endless fall-back to Global.
            Assert.NotNull(new SkinHelper("Popups\\MessageBox.xml").GetNamedFontColor("NoSuchFont"));

            WithSkin(new[]
            {
                ("Global.xml", Element("OnlyGlobal", "Red") + Element("Shared", "Yellow")),
                ("Screen.xml", Element("Shared", "Blue")),
                ("Screen-16x9.xml", Element("Shared", "Lime")),
            }, () =>
            {
                SkinHelper skin = new SkinHelper("Screen.xml");
                Assert.Equal(SKColors.Lime, Render(skin, "Shared", new Hashtable()));
                Assert.Equal(SKColors.Red, Render(skin, "OnlyGlobal", new Hashtable()));

                settings.SetOverride("/Settings/AspectRatio/TVShape", "4:3");
                Assert.Equal(SKColors.Blue, Render(new SkinHelper("Screen.xml"), "Shared", new Hashtable()));
            });
        }

        [Fact]
        public void NowAndNextAreLookedUpAgainFiveSecondsAfterAMiss()
        {
            Channel channel = new Channel { OID = 9311 };
            LandaRia.Players.NowNextHelper helper = new LandaRia.Players.NowNextHelper();
            DateTime at = DateTime.UtcNow;
            EPGEvent next;
            Assert.Null(helper.GetCachedNow(at, channel, out next));
            new EPGEvent { ChannelOID = channel.OID, Title = "Late Guide", StartTime = at.AddMinutes(-10), EndTime = at.AddMinutes(20) }.Save();

            // A screen that asks every second still gets the programme once five seconds pass.
            EPGEvent now = null;
            for (int i = 0; i < 8 && now == null; i++)
            {
                System.Threading.Thread.Sleep(1000);
                now = helper.GetCachedNow(at, channel, out next);
            }
            Assert.Equal("Late Guide", now?.Title);
        }

        private class OnePes : IDVBSubtitleData
        {
            public byte[] Pes;
            public bool EnableDVBSubtitles(int pid) { return true; }
            public byte[] GetDVBSubtitlePES() { byte[] pes = Pes; Pes = null; return pes; }
        }

        [Fact]
        public void ADvbSubtitleObjectOfTwoBitPixelsEndsItsDrawing()
        {
            // A page (state: mode change) with one 8x2 region of 2-bit depth holding one object,
            // whose field is a 2-bit pixel-code string (data type 0x10).
            OnePes source = new OnePes { Pes = new byte[] {
                0x00, 0x00, 0x01, 0xBD, 0x00, 0x00, 0x80, 0x00, 0x00, 0x20, 0x00,
                0x0F, 0x10, 0x00, 0x01, 0x00, 0x08, 0x05, 0x08, 0x00, 0xFF, 0x00, 0x00, 0x00, 0x00,
                0x0F, 0x11, 0x00, 0x01, 0x00, 0x10, 0x00, 0x00, 0x00, 0x08, 0x00, 0x02, 0x24, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x0F, 0x13, 0x00, 0x01, 0x00, 0x0B, 0x00, 0x00, 0x00, 0x00, 0x04, 0x00, 0x00, 0x10, 0x40, 0x00, 0xF0,
                0x0F, 0x80, 0x00, 0x01, 0x00, 0x00, 0xFF } };
            SettingsHelper.GetInstance().SetOverride("/Settings/Subtitles/DVBSubtitlesPESDelay", "0");
            LandaRia.Subtitles.DVBSubtitleRenderer renderer = new LandaRia.Subtitles.DVBSubtitleRenderer(source, SKColors.Transparent, 0x30);
            System.Threading.Tasks.Task shown = System.Threading.Tasks.Task.Run(() =>
            {
                renderer.SetStreamPosition(0);
                System.Threading.Thread.Sleep(50);
                renderer.SetStreamPosition(0);
            });
            Assert.True(shown.Wait(10000));
            Assert.Null(source.Pes);
        }

        [Fact]
        public void PicturesInFoldersNamedApartOnlyByAccentsAreCachedApart()
        {
            SKBitmap[] shown = new SKBitmap[2];
            SKColor[] colors = { SKColors.Red, SKColors.Blue };
            string[] folders = { "M\u00fcller", "M\u00e4ller" };
            for (int i = 0; i < 2; i++)
            {
                string folder = Path.Combine(TestEnvironment.UserData, "pictures", folders[i]);
                Directory.CreateDirectory(folder);
                using (SKBitmap picture = new SKBitmap(8, 8))
                using (FileStream file = File.Create(Path.Combine(folder, "cover.png")))
                {
                    picture.Erase(colors[i]);
                    picture.Encode(file, SKEncodedImageFormat.Png, 100);
                }
                shown[i] = ImageCache.GetInstance().GetImage(Path.Combine(folder, "cover.png"), 4, 4, true, false);
            }
            Assert.Equal(SKColors.Red, shown[0].GetPixel(2, 2));
            Assert.Equal(SKColors.Blue, shown[1].GetPixel(2, 2));
        }

        [Fact]
        public void VisibleConditionsHideNodesByTheirParameters()
        {
            string element = "<Element name=\"Vis\" location=\"0,0\" size=\"10,10\">" +
                "<Rect location=\"0,0\" size=\"100,100\" fillColor=\"Red\" visible=\"@on\" />" +
                "<Rect location=\"0,0\" size=\"100,100\" fillColor=\"Blue\" visible=\"!@on\" />" +
                "<Rect location=\"0,0\" size=\"100,100\" fillColor=\"Lime\" visible=\"@mode=live+@on\" />" +
                "</Element>";
            WithSkin(new[] { ("Global.xml", ""), ("Screen.xml", element) }, () =>
            {
                SkinHelper skin = new SkinHelper("Screen.xml");
                // Later nodes paint over earlier ones, so the top colour tells which were drawn.
                Assert.Equal(SKColors.Lime, Render(skin, "Vis", new Hashtable { ["@on"] = true, ["@mode"] = "live" }));
                Assert.Equal(SKColors.Red, Render(skin, "Vis", new Hashtable { ["@on"] = true, ["@mode"] = "recorded" }));
                Assert.Equal(SKColors.Blue, Render(skin, "Vis", new Hashtable { ["@on"] = false, ["@mode"] = "live" }));
            });
        }

        [Fact]
        public void KeysMapToCommandsBySubsystemThenGeneral()
        {
            CommandHelper commands = CommandHelper.GetInstance();
            Assert.Equal("ChannelUp", commands.GetCommand("LiveTV", new KeyEventArgs(Keys.Prior)));
            Assert.Equal("PageUp", commands.GetCommand("TVGuide", new KeyEventArgs(Keys.Prior)));
            Assert.Equal("PausePlay", commands.GetCommand("VideoPlayback", new KeyEventArgs(Keys.P | Keys.Control)));
            Assert.Null(commands.GetCommand("VideoPlayback", new KeyEventArgs(Keys.P)));
            Assert.Null(commands.GetCommand("LiveTV", new KeyEventArgs(Keys.ControlKey | Keys.Control)));
        }

        private static string Element(string name, string color)
        {
            return "<Element name=\"" + name + "\" location=\"0,0\" size=\"10,10\"><Rect location=\"0,0\" size=\"100,100\" fillColor=\"" + color + "\" /></Element>";
        }

        private static SKColor Render(SkinHelper skin, string element, Hashtable parameters)
        {
            using (SKBitmap bitmap = new SKBitmap(8, 8))
            {
                skin.RenderElement(bitmap, element, parameters);
                return bitmap.GetPixel(4, 4);
            }
        }

        /// <summary>
        /// Runs the checks against a skin of the given files, then puts the default skin back.
        /// </summary>
        private static void WithSkin((string file, string elements)[] files, Action check)
        {
            SettingsHelper settings = SettingsHelper.GetInstance();
            // The skin's fonts load once, from the default skin.
            SkinHelper.GetScreenSize();
            string name = "test-" + Guid.NewGuid().ToString("N");
            string folder = Path.Combine(settings.GetDataDirectory(), "skin", name);
            Directory.CreateDirectory(folder);
            try
            {
                foreach (var (file, elements) in files)
                {
                    File.WriteAllText(Path.Combine(folder, file), "<Skin>" + elements + "</Skin>");
                }
                settings.SetOverride("/Settings/Skin", name);
                SkinHelper.ResetGlobalSkinHelper(Remembered.GetClient());
                check();
            }
            finally
            {
                settings.SetOverride("/Settings/Skin", "Default");
                settings.SetOverride("/Settings/AspectRatio/TVShape", "16:9");
                SkinHelper.ResetGlobalSkinHelper(Remembered.GetClient());
                Directory.Delete(folder, true);
            }
        }
    }
}
