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
