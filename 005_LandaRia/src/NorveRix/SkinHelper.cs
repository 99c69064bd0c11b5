/*
 * Loads one skin's XML description and turns it into layout values and drawing. Element positions
 * and sizes are stored as percentages of the screen, and RenderElement walks an element's child
 * nodes (Rect, Image, Text, Circle, Line, RoundedRect, If) to paint them onto an SKBitmap through
 * SkiaSharp. Each instance loads one skin file, preferring an aspect-ratio-specific variant, and
 * holds a per-client global helper built from Global.xml; many lookups fall back to that helper
 * when an element, color or font is missing locally. All instances share static state: fonts from
 * the skin directory, SkiaSharp named colors, per-client screen sizes and per-client global
 * helpers. Runtime values arrive in a Hashtable whose "@"-prefixed keys feed positions, text,
 * images and visibility rules.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using NorveRix.Shim;
using NorveRix.TextRenderer;
using SkiaSharp;
using SkiaSharp.HarfBuzz;
using static NorveRix.TextRenderer.TextRenderer;

using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using SystemSystem = System.Drawing;
using SKColor = global::SkiaSharp.SKColor;

namespace NorveRix
{
    // An attempt to encapsulate all skin functionality into a
    // single class
    public class SkinHelper
    {
        /// <summary>
        /// The parsed skin file. It stays null when the file is missing or fails to load, and the
        /// XPath lookups below call SelectSingleNode on it directly, so they need a loaded
        /// document.
        /// </summary>
        private XmlDocument skinDocument;
        /// <summary>
        /// Screen sizes keyed by the client id from Remembered.GetClient(); GetScreenSize returns
        /// 1920x1080 for a client with no entry.
        /// </summary>
        private static Dictionary<string, SizeF> screenSizes = new Dictionary<string, SizeF>();
        /// <summary>
        /// Filled by LoadTypeFaces with every public static SKColors field, keyed by lower-cased
        /// name such as "white" or "transparent", so GetColor can match names in any case. This
        /// initializer must stay above typeFaceCache, because static field initializers run in
        /// textual order and LoadTypeFaces writes into this dictionary.
        /// </summary>
        private static Dictionary<string, SKColor> knownColors = new Dictionary<string, SKColor>();
        /// <summary>
        /// One global helper per client id. The first non-global SkinHelper constructed for a
        /// client builds it from Global.xml, and later helpers for that client reuse it until
        /// ResetGlobalSkinHelper removes it.
        /// </summary>
        private static Dictionary<string, SkinHelper> globalSkinHelpers = new Dictionary<string, SkinHelper>();
        /// <summary>
        /// Font sizes in the skin are scaled by screen height divided by this value. At 1080 pixels
        /// high, a size of 20 becomes 1080 / 400 * 20 = 54.
        /// </summary>
        private const float fontDivisor = 400.0f;
        /// <summary>
        /// The helper that lookups fall back to when something is missing here. It points to this
        /// instance when this helper is itself the global one, and the checks against this stop the
        /// fallback recursion there.
        /// </summary>
        private SkinHelper globalSkinHelper;

        /// <summary>
        /// Shared translation service, fetched once from LanguageServices.GetInstance() and then
        /// reused by every instance for Text nodes and GetTranslation.
        /// </summary>
        private static LanguageServices languageServices = null;

        /// <summary>
        /// Built once, when the class is first used, from the font files in the skin directory.
        /// Keys are family names with "-Bold" and/or "-Italic" appended.
        /// </summary>
        static Dictionary<string, SKTypeface> typeFaceCache = LoadTypeFaces();
        /// <summary>
        /// Scans the skin directory for .ttf and then .otf files. Each file is registered both as
        /// an SKTypeface in the returned cache and as a private font in a FontMapper, which becomes
        /// RichTextKit's default mapper. The method also seeds knownColors first, since it runs
        /// during static initialization. A later file whose derived key matches an earlier one
        /// replaces it in the cache.
        /// </summary>
        private static Dictionary<string, SKTypeface> LoadTypeFaces()
        {
            // Reflection over SKColors yields its predefined color fields; GetValue(null) reads a
            // static field.
            foreach (System.Reflection.FieldInfo info in typeof(SKColors).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                knownColors[info.Name.ToLower()] = (SKColor)info.GetValue(null);
            }

            NorveRix.Shim.FontMapper fontMapper = new NorveRix.Shim.FontMapper();
            Dictionary<string, SKTypeface> cache = new Dictionary<string, SKTypeface>();
            var folder = SettingsHelper.GetInstance().GetSkinDirectory();
            foreach (var entry in Directory.GetFiles(folder, "*.ttf"))
            {
                using (var fs = File.OpenRead(entry))
                {
                    var typeFace = SKTypeface.FromStream(fs);
                    // Key example: a bold italic face of family "Foo" is stored as
                    // "Foo-Bold-Italic", while a regular face keeps its plain family name.
                    String familyName = typeFace.FamilyName;
                    if (typeFace.IsBold)
                    {
                        familyName += "-Bold";
                    }
                    if (typeFace.IsItalic)
                    {
                        familyName += "-Italic";
                    }

                    cache[familyName] = typeFace;
                    // Adds a second key without the space for this family, which matches the
                    // "DroidSans" default typeface name used by the font getters below.
                    if (familyName.Contains("Droid Sans"))
                    {
                        cache[familyName.Replace("Droid Sans", "DroidSans")] = typeFace;
                    }
                }

                Logger.Verbose("Loading ttf font from: " + entry);
                // The file is opened a second time because the stream above was closed at the end
                // of its using block; the mapper reads from its own fresh stream.
                using (var fs = File.OpenRead(entry))
                {
                    fontMapper.LoadPrivateFont(fs, null);
                }
            }

            // .otf files get the same keying but no extra spaceless key. They load after the .ttf
            // files, so an .otf whose key matches a .ttf key replaces it.
            foreach (var entry in Directory.GetFiles(folder, "*.otf"))
            {
                using (var fs = File.OpenRead(entry))
                {
                    var typeFace = SKTypeface.FromStream(fs);
                    String familyName = typeFace.FamilyName;
                    if (typeFace.IsBold)
                    {
                        familyName += "-Bold";
                    }
                    if (typeFace.IsItalic)
                    {
                        familyName += "-Italic";
                    }

                    cache[familyName] = typeFace;
                }

                Logger.Verbose("Loading otf font from: " + entry);
                using (var fs = File.OpenRead(entry))
                {
                    fontMapper.LoadPrivateFont(fs, null);
                }
            }

            // Installing the mapper as RichTextKit's default lets text laid out through that
            // library find the skin's private fonts by family name.
            Topten.RichTextKit.FontMapper.Default = fontMapper;

            return cache;
        }

        /// <summary>
        /// The constructor overwrites this with the current client's size from GetScreenSize().
        /// Later SetScreenSize calls do not update an instance that already exists.
        /// </summary>
        SizeF screenSize = new SizeF(1280F, 720F);
        /// <summary>
        /// GetNamedFont checks this table under the font name plus ":" plus the screen height
        /// before it reads the font node.
        /// </summary>
        Hashtable fontCache = new Hashtable();
        Hashtable fontBrushCache = new Hashtable();
        /// <summary>
        /// Directory of the loaded skin file, ending in a separator, used as the base for relative
        /// image paths. It stays empty when the skin file is missing.
        /// </summary>
        String resourceDirectory = "";
        Dictionary<string, SKBitmap> imageCache = new Dictionary<string, SKBitmap>();
        /// <summary>
        /// Text substitutions applied by the single-argument ParseLocation and ParseSize, and by
        /// GetElementSizeActual, when an attribute value begins with '@'.
        /// </summary>
        Dictionary<string, string> variables = new Dictionary<string, string>();
        /// <summary>
        /// Read once in the constructor from /Settings/General/ExtendedLogging. It gates the
        /// not-found and per-render debug messages.
        /// </summary>
        private bool extendedLogging;

        static public SKBitmap FromFile(String filename)
        {
            // Reads the whole file into memory and lets SkiaSharp decode it. The caller owns the
            // returned bitmap.
            return SKBitmap.Decode(File.ReadAllBytes(filename));
        }

        /// <summary>
        /// Converts x, y, width, height into Skia's left, top, right, bottom form. FromRect(10, 20,
        /// 30, 40) gives left 10, top 20, right 40, bottom 60.
        /// </summary>
        static public SKRect FromRect(int x, int y, int w, int h)
        {
            return new SKRect(x, y, x + w, y + h);            
        }

        /// <summary>
        /// Truncates each edge to a whole number after the addition. FromRect(10.7f, 5f, 5.6f,
        /// 2.5f) gives left 10, top 5, right 16 (from 16.3) and bottom 7 (from 7.5).
        /// </summary>
        static public SKRect FromRect(float x, float y, float w, float h)
        {
            return new SKRect((int)x, (int)y, (int)(x + w), (int)(y + h));
        }

        /// <summary>
        /// Resolves relativePath against the skin directory, swaps in an aspect-ratio variant of
        /// the file when one exists, loads the XML, and wires up the per-client global helper. A
        /// missing or unreadable file is logged but does not throw, and skinDocument is left null.
        /// </summary>
        public SkinHelper(String relativePath)
        {
            screenSize = GetScreenSize();
            extendedLogging = SettingsHelper.GetInstance().GetSetting("/Settings/General/ExtendedLogging", false);
            // Converting backslashes to the local separator lets skin paths written with
            // backslashes work on platforms whose separator is '/'.
            relativePath = relativePath.Replace('\\', System.IO.Path.DirectorySeparatorChar);

            // we only need to create the skin dependent langauge services when skinHelper constructor is called (IE when
            // we change skins). Otherwise the constructor may be called numerous times with no reason to recalculate existing, cached
            // skin json data
            if (languageServices == null)
            {
                languageServices = LanguageServices.GetInstance();
            }

            // The skin directory is concatenated directly with relativePath, not joined with
            // Path.Combine.
            String path = SettingsHelper.GetInstance().GetSkinDirectory().Replace('\\', System.IO.Path.DirectorySeparatorChar) + relativePath;

            try
            {
                // Example: a TV shape of "16:9" becomes the suffix "-16x9.xml", so "Home.xml" is
                // first tried as "Home-16x9.xml".
                var ratio= SettingsHelper.GetInstance().GetSetting("/Settings/AspectRatio/TVShape", "16:9");
                String sizeName = "-" + ratio.Replace(':', 'x') + ".xml";

                // the client identifier decides whether an MVP or PCH aspect ratio override applies.
                string key = SettingsHelper.GetInstance().GetSetting("/ClientIdentifier", "unknown");

                // if MVP (LandaRia 4.2)
                if (key.StartsWith("MVP-") || key.StartsWith("PCH-"))
                {
                    // Drops the four-character prefix, so "MVP-abc" gives "abc", which selects the
                    // per-client settings node "MAC-abc".
                    var mvpId = key.Substring(4);

                    // put this under the client specific settings
                    String mvpAR = SettingsHelper.GetInstance().GetSetting("/Settings/MVP/MVPSpecificSettings/MAC-" + mvpId + "/MVPAspectRatio", "default");
                    // Only the three listed ratios replace the suffix; "default" or any other
                    // value keeps the TV shape chosen above.
                    if (mvpAR != "default")
                    {
                        mvpAR = mvpAR.Replace(':', 'x');
                        if (mvpAR == "16x9" || mvpAR == "16x10" || mvpAR == "4x3")
                        {
                            sizeName = "-" + mvpAR + ".xml";
                        }
                    }
                }

                // Replace swaps every ".xml" in the path, not only the extension. The variant is
                // used only when that file exists, and any exception in this block leaves path as
                // the base file.
                var newSkinFile = path.Replace(".xml", sizeName);
                if (File.Exists(newSkinFile))
                {
                    path = newSkinFile;
                    Logger.Debug("skin file? " + path);
                }
            }
            catch (Exception)
            {
            }

            if (File.Exists(path))
            {
                try
                {
                    // Keeps everything up to and including the last separator, so
                    // "/skins/Blue/Home.xml" gives "/skins/Blue/".
                    resourceDirectory = path.Substring(0, path.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                    skinDocument = new XmlDocument();
                    skinDocument.Load(path);
                    Logger.Debug("skin file? " + path);
                }
                catch (Exception e)
                {
                    Logger.Error("Unexpected error loading " + path + ": " + e.ToString());
                    skinDocument = null;
                }
            }
            else
            {
                Logger.Debug("Missing skin file? " + path);
            }

            // globalSkinHelper is still null here because it is an instance field, so each test
            // below reduces to whether this is Global.xml. The first non-global helper for a
            // client builds a Global.xml helper and registers it. That helper's own constructor
            // finds no registered entry yet and points to itself, which stops the recursion. Later
            // helpers reuse the registered one. A helper built for Global.xml itself always points
            // to itself and is not registered.
            String sid = Remembered.GetClient();
            if (!globalSkinHelpers.ContainsKey(sid))
            {
                if (globalSkinHelper == null && relativePath != "Global.xml")
                {
                    globalSkinHelper = new SkinHelper("Global.xml");
                    globalSkinHelpers[sid] = globalSkinHelper;
                }
                else
                {
                    globalSkinHelper = this;
                }
            }
            else
            {
                if (globalSkinHelper == null && relativePath != "Global.xml")
                {
                    globalSkinHelper = globalSkinHelpers[sid];
                }
                else
                {
                    globalSkinHelper = this;
                }
            }
        }

        /// <summary>
        /// Forgets the client's global helper, so the next non-global SkinHelper built for that
        /// client loads Global.xml again. Helpers already built keep the one they hold.
        /// </summary>
        public static void ResetGlobalSkinHelper(string sid)
        {
            if (globalSkinHelpers.ContainsKey(sid))
            {
                globalSkinHelpers.Remove(sid);
            }
        }

        /// <summary>
        /// Fetches the language service only when none is held yet; an existing instance is kept as
        /// is.
        /// </summary>
        public static void ReloadLanguage()
        {
            if (languageServices == null)
            {
                languageServices = LanguageServices.GetInstance();
            }
        }

        /// <summary>
        /// Stores the size for the current client only. Helpers read it in their constructor, while
        /// GetDisplayRect reads it on every call.
        /// </summary>
        public static void SetScreenSize(SizeF size)
        {
            var client = Remembered.GetClient();
            screenSizes[client] = size;
        }

        /// <summary>
        /// The 1920x1080 default applies to any client that has not called SetScreenSize.
        /// </summary>
        public static SizeF GetScreenSize()
        {
            var client = Remembered.GetClient();
            if (screenSizes.ContainsKey(client))
            {
                return screenSizes[client];
            }

            return new SizeF(1920F, 1080F);
        }

        public void SetVariable(string key, string value)
        {
            variables[key] = value;
        }

        /// <summary>
        /// Releases every cached skin bitmap and empties the cache. This also drops the null
        /// markers for missing files, so those are retried on the next render. Bitmaps handed in
        /// through parameters are not touched.
        /// </summary>
        public void Dispose()
        {
            foreach (SKBitmap image in imageCache.Values)
            {
                image?.Dispose();
            }
            imageCache.Clear();
        }

        /// <summary>
        /// Looks only in this skin file, not in the global helper.
        /// </summary>
        public bool ElementIsDefined(String name)
        {
            String xpath = "/Skin/Element[@name=\"" + name + "\"]";
            XmlNode element = skinDocument.SelectSingleNode(xpath);

            if (element == null)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Returns the first Element whose name attribute matches, or null. There is no global
        /// fallback here, and the not-found message is logged only when extended logging is on.
        /// </summary>
        public XmlNode GetElementNode(String name)
        {
            String xpath = "/Skin/Element[@name=\"" + name + "\"]";
            XmlNode element = skinDocument.SelectSingleNode(xpath);
            if (element == null && extendedLogging)
            {
                Logger.Debug("Element not found: " + xpath);
            }
            return element;
        }

        // Returns values as relative percentages of the screen size
        public PointF GetElementLocation(String name)
        {
            // A missing element gives the origin (0, 0) instead of falling back to the global
            // helper. The location string may use '@' variables set through SetVariable.
            String xpath = "/Skin/Element[@name=\"" + name + "\"]";
            XmlNode element = skinDocument.SelectSingleNode(xpath);

            if (element == null)
            {
                if (extendedLogging)
                {
                    Logger.Error("Failed to find element: " + xpath);
                }             
                return new PointF(0, 0);
            }
                        
            return ParseLocation(element);
        }

        // Returns values as relative percentages of the screen size
        public PointF GetElementLocation(String name, String attributeName)
        {
            // Reads the given attribute instead of "location", with no variable substitution; a
            // missing element gives (0, 0).
            String xpath = "/Skin/Element[@name=\"" + name + "\"]";
            XmlNode element = skinDocument.SelectSingleNode(xpath);

            if (element == null)
            {
                if (extendedLogging)
                {
                    Logger.Error("Failed to find element: " + xpath);
                }             
                return new PointF(0, 0);
            }

            return ParseLocation(element, attributeName);
        }
            
        // Returns values as relative percentages of the screen size
        public SizeF GetElementSize(String name)
        {
            // A missing element yields a 10 by 10 percent size, with no global fallback.
            String xpath = "/Skin/Element[@name=\"" + name + "\"]";
            XmlNode element = skinDocument.SelectSingleNode(xpath);

            if (element == null)
            {
                if (extendedLogging)
                {
                    Logger.Error("Failed to find element: " + xpath);
                }             
                return new SizeF(10, 10);
            }

            return ParseSize(element);
        }

        /**
         * Returns values as relative percentages of the screen size
         */
        public RectangleF GetRelativeElementRectangle(String name)
        {
            // Defaults to the full screen, 0,0 to 100,100 percent. The global helper returns that
            // same default itself when it also lacks the element.
            var result = new RectangleF(0, 0, 100, 100);
            String xpath = "/Skin/Element[@name=\"" + name + "\"]";
            XmlNode element = skinDocument.SelectSingleNode(xpath);

            if (element != null)
            {
                PointF location = ParseLocation(element);
                SizeF size = ParseSize(element);
                result = new RectangleF(location, size);
            }
            else if (this != globalSkinHelper)
            {
                result = globalSkinHelper.GetRelativeElementRectangle(name);
            }

            return result;
        }

        /// <summary>
        /// Finds a direct child with the given name under the named element. There is no global
        /// fallback, and the full-screen rectangle is returned when either node is missing.
        /// </summary>
        public RectangleF GetRelativeSubElementRectangle(String element, String subelement)
        {
            var result = new RectangleF(0, 0, 100, 100);
            String xpath = "/Skin/Element[@name=\"" + element + "\"]/*[@name=\"" + subelement + "\"]";
            XmlNode elementNode = skinDocument.SelectSingleNode(xpath);

            if (elementNode != null)
            {
                PointF location = ParseLocation(elementNode);
                SizeF size = ParseSize(elementNode);
                result = new RectangleF(location, size);
            }

            return result;
        }

        /// <summary>
        /// Opacity from the alpha attribute, parsed as an unsigned integer; 255 when the element or
        /// the attribute is missing.
        /// </summary>
        public uint GetElementAlpha(String name)
        {
            uint result = 255;
            String xpath = "/Skin/Element[@name=\"" + name + "\"]";
            XmlNode element = skinDocument.SelectSingleNode(xpath);

            if (element != null && element.Attributes.GetNamedItem("alpha") != null)
            {
                result = uint.Parse(element.Attributes.GetNamedItem("alpha").InnerText);
            }
            return result;
        }

        /**
         * Returns rectangle relative to the size of the current skin/screen resolution.
         */
        public Rectangle GetActualElementRectangle(String name)
        {
            // Converts the percent rectangle to pixels of the screen size captured at
            // construction. At 1920x1080 with location "10,20" and size "50,25": x = 19.2 * 10 =
            // 192, y = 10.8 * 20 = 216, w = 960, h = 270. A missing element gives a 1 by 1
            // rectangle at the origin.
            Rectangle result = new Rectangle(0, 0, 1, 1);
            String xpath = "/Skin/Element[@name=\"" + name + "\"]";
            XmlNode element = skinDocument.SelectSingleNode(xpath);

            if (element != null)
            {
                PointF relativeLocation = ParseLocation(element);
                SizeF relativeSize = ParseSize(element);

                int x = (int)((screenSize.Width / 100) * relativeLocation.X);
                int y = (int)((screenSize.Height / 100) * relativeLocation.Y);
                int w = (int)((screenSize.Width / 100) * relativeSize.Width);
                int h = (int)((screenSize.Height / 100) * relativeSize.Height);
                result = new Rectangle(x, y, w, h);
            }

            return result;
        }

        /**
         * Returns values as "actual" values as opposed to values relative to the size of the screen (as the getter variants do).
         */
        public Size GetElementSizeActual(String name)
        {
            // RenderElement uses this to size a new bitmap. A missing element falls back to the
            // global helper, and the result is 10 by 10 pixels when neither defines it.
            String xpath = "/Skin/Element[@name=\"" + name + "\"]";
            XmlNode element = skinDocument.SelectSingleNode(xpath);

            if (element == null)
            {
                if (this != globalSkinHelper)
                {
                    return globalSkinHelper.GetElementSizeActual(name);
                }
                Logger.Error("Failed to find element: " + xpath);
                return new Size(10, 10);
            }

            // The size attribute is required here. After '@' substitution through the instance
            // variables, each half is scaled by the stored screen size and truncated, so "50,25"
            // at 1920x1080 gives 960 by 270.
            string size = element.Attributes.GetNamedItem("size").InnerText;
            if (size[0] == '@')
            {
                foreach (string key in this.variables.Keys)
                {
                    size = size.Replace(key, this.variables[key]);
                }
            }

            int width = (int)((screenSize.Width / 100) * float.Parse(size.Substring(0, size.IndexOf(",")).Trim(), NumberFormatInfo.InvariantInfo));
            int height = (int)((screenSize.Height / 100) * float.Parse(size.Substring(size.IndexOf(",") + 1).Trim(), NumberFormatInfo.InvariantInfo));
            Size eSize = new Size(width, height);

            return eSize;
        }

        /// <summary>
        /// Same percent-to-pixel conversion as GetActualElementRectangle, but static. It reads the
        /// current client's screen size at call time rather than an instance's stored size, and
        /// returns left, top, right, bottom.
        /// </summary>
        public static SKRect GetDisplayRect(RectangleF relativeRect)
        {
            var foo = GetScreenSize();
            int x = (int)((foo.Width / 100) * relativeRect.X);
            int y = (int)((foo.Height / 100) * relativeRect.Y);
            int w = (int)((foo.Width / 100) * relativeRect.Width);
            int h = (int)((foo.Height / 100) * relativeRect.Height);
            return new SKRect(x, y, x + w, y + h);
        }

        /// <summary>
        /// Resolves a numeric attribute. '@'-prefixed text first looks for an int, and only an int,
        /// in parameters under the same key. It then looks for /Skin/NamedValues/NamedValue named
        /// by the text minus the '@'. If neither matches, control reaches the final parse of the
        /// '@' text itself, which throws a FormatException. Plain text is parsed with invariant
        /// culture, so "2.5" means two and a half in any locale.
        /// </summary>
        private float GetNamedFloat(string text, Hashtable parameters)
        {
            if (text[0] == '@')
            {
                if (parameters.ContainsKey(text) && parameters[text] is int)
                {
                    return (int)parameters[text];
                }

                String xpath = "/Skin/NamedValues/NamedValue[@name=\"" + text.Substring(1) + "\"]";
                XmlNode element = skinDocument.SelectSingleNode(xpath);

                if (element == null)
                {
                    Logger.Error("Unable to find named value: " + xpath);
                }
                else
                {
                    return Single.Parse(element.Attributes.GetNamedItem("value").InnerText, NumberFormatInfo.InvariantInfo);
                }
            }
            return Single.Parse(text.Trim(), NumberFormatInfo.InvariantInfo);
        }

        /// <summary>
        /// Vertical placement choices for DrawTextInRect.
        /// </summary>
        public enum VerticalTextAlign
        {
            Top,
            Center,
            Bottom
        }

        /// <summary>
        /// Positions shaped text by its measured width and font metrics. Ascent is negative in
        /// Skia, so Top places the baseline at rect.Top - Ascent, and Center puts the middle of the
        /// ascent-to-descent box on rect.MidY. The shaper is disposed at the end, and the
        /// typeface is left to its owner.
        /// </summary>
        public void DrawTextInRect(SKCanvas canvas, string text, SKRect rect, SKFont font, SKPaint paint, SKTextAlign hAlign, VerticalTextAlign vAlign)
        {
            // The shaper needs a typeface; when the paint carries none, SkiaSharp's default face
            // is used.
            SKTypeface typeface = paint.Typeface ?? SKTypeface.Default;
            using (SKShaper shaper = new SKShaper(typeface))
            {
                // The shaped width accounts for ligatures and kerning, so alignment uses the width
                // the glyphs occupy when drawn with DrawShapedText.
                float textWidth = shaper.Shape(text, font).Width;
                SKFontMetrics fontMetrics = font.Metrics;
                // Ascent is negative, so this is the full line-box height; an ascent of -20 and a
                // descent of 5 give 25.
                float fontHeight = fontMetrics.Descent - fontMetrics.Ascent;

                var x = rect.Left;
                switch (hAlign)
                {
                    case SKTextAlign.Center:
                        x = rect.MidX - (textWidth / 2);
                        break;
                    case SKTextAlign.Right:
                        x = rect.Right - textWidth;
                        break;
                    default:
                    case SKTextAlign.Left:
                        x = rect.Left;
                        break;
                }

                float y = rect.Top;
                switch (vAlign)
                {
                    case VerticalTextAlign.Center:
                        // Example with ascent -20, descent 5 and a rect from y 0 to 100: y = 50 +
                        // 12.5 - 5 = 57.5, so the glyph box runs from 37.5 to 62.5 around 50.
                        y = rect.MidY + (fontHeight / 2) - fontMetrics.Descent;
                        break;
                    case VerticalTextAlign.Bottom:
                        // The baseline sits one descent above the bottom, so descenders end at
                        // rect.Bottom.
                        y = rect.Bottom - fontMetrics.Descent;
                        break;
                    default:
                    case VerticalTextAlign.Top:
                        y = rect.Top - fontMetrics.Ascent;
                        break;
                }

                canvas.DrawShapedText(shaper, text, x, y, font, paint);
            }
        }

        /// <summary>
        /// Draws a Text node. It resolves the node's percent box against the target bitmap, builds
        /// the string with '@' parameter substitution and translation, and looks up the named font
        /// and its color. It then hands layout flags to the shim TextRenderer. Nodes whose final
        /// text is empty draw nothing.
        /// </summary>
        private void RenderText(SKBitmap image, SKCanvas canvas, XmlNode node, Hashtable parameters)
        {
            PointF relativeLocation = ParseLocation(node, parameters);
            // Coordinates here are percentages of the bitmap being drawn, not of the screen;
            // location "10,50" on a 400x100 bitmap gives x 40, y 50.
            float x = (image.Width / 100f) * relativeLocation.X;
            float y = (image.Height / 100f) * relativeLocation.Y;
            SizeF relativeSize = ParseSize(node, parameters);
            float w = (image.Width / 100f) * relativeSize.Width;
            float h = (image.Height / 100f) * relativeSize.Height;

            String align = "left";
            if (node.Attributes.GetNamedItem("align") != null)
            {
                align = node.Attributes.GetNamedItem("align").InnerText;
            }

            // The text attribute is required. An '@' text is a '+'-separated list of parameter
            // keys whose values are joined with single spaces. With "@title+@count" and parameters
            // {"@title": "News", "@count": 3}, the result is "News 3". Keys not in parameters are
            // skipped, and values of other types add an empty piece.
            String textString = node.Attributes.GetNamedItem("text").InnerText;
            if (textString[0] == '@')
            {
                String compositeTextString = "";
                String[] parts = textString.Split(new char[] { '+' });
                foreach (String key in parts)
                {
                    if (parameters.ContainsKey(key))
                    {
                        String s = "";
                        if (parameters[key] is int)
                        {
                            s = ((int)parameters[key]).ToString();
                        }
                        else
                        {
                            if (parameters[key] is float)
                            {
                                s = ((float)parameters[key]).ToString();
                            }
                            else
                            {
                                if (parameters[key] is double)
                                {
                                    s = ((double)parameters[key]).ToString();
                                }
                                else
                                {
                                    if (parameters[key] is string)
                                    {
                                        s = (string)parameters[key];
                                    }
                                }
                            }
                        }

                        if (compositeTextString != "")
                        {
                            compositeTextString += " ";
                        }
                        compositeTextString += s;
                    }
                }
                textString = compositeTextString;
            }

            // A font name beginning with '@' is replaced by the string stored in parameters under
            // that key, if present; otherwise the literal name is looked up.
            String fontName = node.Attributes.GetNamedItem("font").InnerText;
            if (fontName[0] == '@' && parameters.ContainsKey(fontName))
            {
                fontName = (string)parameters[fontName];
            }

            // Translation runs on the assembled string, so substituted parameter values are
            // translated too.
            if (languageServices != null)
            {
                textString = languageServices.GetTranslation(textString);
            }

            bool wordWrap = false;
            if (node.Attributes.GetNamedItem("wrap") != null && node.Attributes.GetNamedItem("wrap").InnerText == "true")
            {
                wordWrap = true;
            }

            // The check comes after translation, so a text that translates to empty is also
            // skipped, before any font is created.
            if (textString == "")
            {
                return;
            }

            // GetNamedSKFont returns a new SKFont on each call, and this block disposes it.
            using (SKFont font = this.GetNamedSKFont(fontName))
            {
                // Horizontal alignment: "center" and "right" match in any case; anything else
                // stays left.
                var format = SkiaTextRenderer.TextFormatFlags.NoPadding;
                if (align.ToUpper() == "CENTER")
                {
                    format |= SkiaTextRenderer.TextFormatFlags.HorizontalCenter;
                }
                else
                {
                    if (align.ToUpper() == "RIGHT")
                    {
                        format |= SkiaTextRenderer.TextFormatFlags.Right;
                    }
                }

                if (wordWrap)
                {
                    format |= SkiaTextRenderer.TextFormatFlags.WordBreak;
                    format |= SkiaTextRenderer.TextFormatFlags.WordEllipsis;
                }

                // Vertical flags are added only when valign is present. "top" adds the Default
                // flag, "bottom" adds Bottom, and any other value centers.
                string verticalAlign = "TOP";
                if (node.Attributes.GetNamedItem("valign") != null)
                {
                    verticalAlign = node.Attributes.GetNamedItem("valign").InnerText;
                    if (verticalAlign.ToUpper() == "TOP")
                    {
                        format |= SkiaTextRenderer.TextFormatFlags.Default;
                    }
                    else
                    {
                        if (verticalAlign.ToUpper() == "BOTTOM")
                        {
                            format |= SkiaTextRenderer.TextFormatFlags.Bottom;
                        }
                        else
                        {
                            format |= SkiaTextRenderer.TextFormatFlags.VerticalCenter;
                        }
                    }
                }

                // this will need some work to better support word wrap
                // when custom \n are present
                if (textString.Contains('\n'))
                {
                    // An explicit line break switches the node to multi-line layout even without
                    // wrap="true", so the SingleLine flag below is not set.
                    wordWrap = true;
                }
                // textFlags carries the same alignment and wrap choices in the shim TextHelper
                // flag set. Here vertical centering needs valign to be "center" in some case, not
                // just any unknown value.
                var textFlags = NorveRix.Shim.TextHelper.TextFlags.None;
                if (wordWrap)
                {
                    textFlags |= NorveRix.Shim.TextHelper.TextFlags.WordWrap;
                }
                else
                {
                    format |= SkiaTextRenderer.TextFormatFlags.SingleLine;
                }

                if (align.ToUpper() == "RIGHT")
                {
                    textFlags |= NorveRix.Shim.TextHelper.TextFlags.AlignRight;
                }
                else if (align.ToUpper() == "CENTER")
                {
                    textFlags |= NorveRix.Shim.TextHelper.TextFlags.AlignCenter;
                }

                if (verticalAlign.ToUpper() == "BOTTOM")
                {
                    textFlags |= NorveRix.Shim.TextHelper.TextFlags.VAlignBottom;
                }
                else if (verticalAlign.ToUpper() == "CENTER")
                {
                    textFlags |= NorveRix.Shim.TextHelper.TextFlags.VAlignCenter;
                }

                var th = new NorveRix.Shim.TextHelper();
                SKRect rect = new SKRect(x, y, x + w, y + h);
                // The paint comes from the font's color attribute and is disposed together with
                // the renderer once the text is drawn.
                using (SKPaint fontBrush = this.GetNamedFontColor(fontName))
                using (var renderer = new NorveRix.TextRenderer.TextRenderer(fontBrush, font))
                {
                    renderer.DrawText(canvas, textString, rect, format);
                }
            }
        }

        /// <summary>
        /// Draws a Line node between location1 and location2, both percentages of the bitmap. These
        /// attributes are read without '@' substitution.
        /// </summary>
        private void RenderLine(SKBitmap image, SKCanvas canvas, XmlNode node, Hashtable parameters)
        {
            PointF relativeLocation = ParseLocation(node, "location1");
            float x = (image.Width / 100f) * relativeLocation.X;
            float y = (image.Height / 100f) * relativeLocation.Y;
            PointF relativeLocation2 = ParseLocation(node, "location2");
            float x2 = (image.Width / 100f) * relativeLocation2.X;
            float y2 = (image.Height / 100f) * relativeLocation2.Y;

            String colorName = node.Attributes.GetNamedItem("color").InnerText;
            // Custom color names are resolved first, so a skin color mapped to "Transparent" also
            // skips drawing.
            colorName = this.CheckForCustomColor(colorName);
            var paint = new SKPaint() { Color = GetColor(colorName) };
            if (colorName != "Transparent")
            {
                // Stroke width is in pixels, not a percentage, and the width attribute is required
                // whenever the line is drawn.
                paint.StrokeWidth = Single.Parse(node.Attributes.GetNamedItem("width").InnerText, NumberFormatInfo.InvariantInfo);
                canvas.DrawLine(x, y, x2, y2, paint);
            }
        }

        /// <summary>
        /// Fills a Rect node with a solid color or a two-stop linear gradient across its pixel box.
        /// </summary>
        private void RenderRect(SKBitmap image, SKCanvas canvas, XmlNode node, Hashtable parameters)
        {
            PointF relativeLocation = ParseLocation(node, parameters);
            float x = (image.Width / 100f) * relativeLocation.X;
            float y = (image.Height / 100f) * relativeLocation.Y;
            SizeF relativeSize = ParseSize(node, parameters);
            float w = (image.Width / 100f) * relativeSize.Width;
            float h = (image.Height / 100f) * relativeSize.Height;
            String colorName = node.Attributes.GetNamedItem("fillColor").InnerText;
            colorName = this.CheckForCustomColor(colorName);

            if (colorName != "Transparent")
            {
                // Gradient syntax is "Prefix:first-second". c1 is the text between ':' and the
                // first '-' after it, and c2 is the text after the first '-' in the whole value.
                // For "Horizontal:#000000-#FFFFFF" these are "#000000" and "#FFFFFF".
                if (colorName.IndexOf(":") != -1)
                {
                    String colorString = colorName.Substring(colorName.IndexOf(":") + 1);
                    SKColor c1 = GetColor(colorString.Substring(0, colorString.IndexOf("-")));
                    SKColor c2 = GetColor(colorName.Substring(colorName.IndexOf("-") + 1));

                    var paint = new SKPaint();
                    // Forward runs the gradient from the top-left to the bottom-right corner,
                    // Horizontal from the left edge to the right edge, and any other prefix from
                    // top to bottom.
                    if (colorName.StartsWith("Forward"))
                    {
                        paint.Shader = SKShader.CreateLinearGradient(new SKPoint(x, y), new SKPoint(x + w, y + h),
                            new SKColor[] { c1, c2 }, new float[] { 0.0f, 1.0f }, SKShaderTileMode.Clamp);
                    }
                    else
                    {
                        if (colorName.StartsWith("Horizontal"))
                        {
                            paint.Shader = SKShader.CreateLinearGradient(new SKPoint(x, y), new SKPoint(x + w, y + 0),
                            new SKColor[] { c1, c2 }, new float[] { 0.0f, 1.0f }, SKShaderTileMode.Clamp);
                        }
                        else
                        {
                            paint.Shader = SKShader.CreateLinearGradient(new SKPoint(x, y), new SKPoint(x + 0, y + h),
                            new SKColor[] { c1, c2 }, new float[] { 0.0f, 1.0f }, SKShaderTileMode.Clamp);
                        }
                    }
                    canvas.DrawRect(FromRect(x, y, w, h), paint);
                }
                else
                {
                    var paint = new SKPaint();
                    paint.Color = GetColor(colorName);
                    canvas.DrawRect(FromRect(x, y, w, h), paint);
                }
            }
        }

        /// <summary>
        /// Draws a Circle node centered on its location. The radius percentage is taken of the
        /// bitmap height, so on a 400x200 bitmap a radius of "10" is 20 pixels. fillColor goes
        /// through GetColor, which resolves skin color names itself.
        /// </summary>
        private void RenderCircle(SKBitmap image, SKCanvas canvas, XmlNode node, Hashtable parameters)
        {
            PointF relativeLocation = ParseLocation(node, parameters);
            float x = (image.Width / 100f) * relativeLocation.X;
            float y = (image.Height / 100f) * relativeLocation.Y;
            float r = (image.Height / 100f) * Single.Parse(node.Attributes.GetNamedItem("radius").InnerText, NumberFormatInfo.InvariantInfo);
            String colorName = node.Attributes.GetNamedItem("fillColor").InnerText;
            SKColor c2 = GetColor(colorName);
            using (SKPaint paint = new SKPaint())
            {
                paint.Color = c2;
                canvas.DrawCircle(new SKPoint(x, y), r, paint);
            }
        }

        /// <summary>
        /// Resolves the Ellipse node's pixel box and its custom fill color name.
        /// </summary>
        private void RenderEllipse(SKBitmap image, SKCanvas canvas, XmlNode node, Hashtable parameters)
        {
            PointF relativeLocation = ParseLocation(node, parameters);
            float x = (image.Width / 100f) * relativeLocation.X;
            float y = (image.Height / 100f) * relativeLocation.Y;
            SizeF relativeSize = ParseSize(node, parameters);
            float w = (image.Width / 100f) * relativeSize.Width;
            float h = (image.Height / 100f) * relativeSize.Height;
            String colorName = node.Attributes.GetNamedItem("fillColor").InnerText;
            colorName = this.CheckForCustomColor(colorName);
        }

        public String GetResourceDirectory()
        {
            return resourceDirectory;
        }
        /// <summary>
        /// Tries filename as given, then relative to the skin's directory. It returns null when
        /// neither file exists or when decoding throws, in which case the error is logged. The
        /// caller owns the returned bitmap.
        /// </summary>
        public SKBitmap LoadImage(string filename)
        {
            SKBitmap image = null;
            try
            {
                // attempt to load relative path
                if (!File.Exists(filename) && File.Exists(resourceDirectory + filename))
                {
                    filename = resourceDirectory + filename;
                }

                if (File.Exists(filename))
                {
                    image = SkinHelper.FromFile(filename);
                }
            }
            catch (Exception e)
            {
                Logger.Debug("Unexpected error in LoadImage (" + filename + "): " + e.ToString());
            }

            return image;
        }

        /// <summary>
        /// Supplies an image at draw time. RenderImage calls GetImage with the render parameters,
        /// the '@' key the Image node names, and the target slot size in pixels. RenderImage draws
        /// the returned bitmap but does not dispose it.
        /// </summary>
        public interface IGetImageCallback
        {
            SKBitmap GetImage(Hashtable parameters, string name, int width, int height);
        }

        static int count300 = 0;
        /// <summary>
        /// Draws an Image node. An '@' source is a parameter key that resolves, per render, to a
        /// bitmap, a callback or a file path; any other source is a skin file whose decoded bitmap
        /// is cached. Fixed aspect ratio fits the image inside the slot with gutters. Images fed by
        /// parameters may also get a border. Any exception is logged and the node is skipped.
        /// </summary>
        private void RenderImage(SKBitmap image, SKCanvas canvas, XmlNode node, Hashtable parameters)
        {
            try
            {
                PointF relativeLocation = ParseLocation(node, parameters);
                float x = (image.Width / 100f) * relativeLocation.X;
                float y = (image.Height / 100f) * relativeLocation.Y;
                SizeF relativeSize = ParseSize(node, parameters);
                float w = (image.Width / 100f) * relativeSize.Width;
                float h = (image.Height / 100f) * relativeSize.Height;
                // A width of -1 makes the slot square using the computed height, so size "-1,50"
                // on a 400x200 bitmap gives a 100 by 100 slot.
                if (relativeSize.Width == -1)
                {
                    w = h;
                }

                bool useFixedAspect = false;
                if (node.Attributes.GetNamedItem("fixedAspectRatio") != null)
                {
                    if (node.Attributes.GetNamedItem("fixedAspectRatio").InnerText == "true")
                    {
                        useFixedAspect = true;
                    }
                }

                String source = node.Attributes.GetNamedItem("source").InnerText;

                // On non-Windows systems, backslashes in the source become the local separator, so
                // the same skin paths work there.
                if (!RuntimePlatform.IsWindows())
                {
                    source = source.Replace('\\', System.IO.Path.DirectorySeparatorChar);
                }

                if (source[0] == '@')
                {
                    if (parameters.ContainsKey(source))
                    {
                        SKBitmap sourceImage = null;
                        bool ownsSourceImage = false;

                        // A bitmap passed in parameters is drawn as is and stays owned by the
                        // caller.
                        if (parameters.ContainsKey(source) && parameters[source] is SKBitmap)
                        {
                            sourceImage = (SKBitmap)parameters[source];
                        }
                        else
                        {
                            try
                            {
                                if (parameters[source] != null && parameters[source] is SkinHelper.IGetImageCallback)
                                {
                                    if (useFixedAspect)
                                    {
                                        // Sets the fixed-aspect flag in the shared parameters
                                        // table before the callback runs, so the callback can see
                                        // it. The entry stays in the table afterwards.
                                        parameters["@fixedAspectRatioBool"] = true;
                                    }
                                    sourceImage = ((SkinHelper.IGetImageCallback)parameters[source]).GetImage(parameters, source, (int)w, (int)h);
                                    if (sourceImage != null && sourceImage.Handle != IntPtr.Zero)
                                    {
                                        // When the callback's bitmap is smaller than the slot in
                                        // either dimension, a rectangle painted with
                                        // SKColors.Transparent is first drawn over the slot.
                                        if (sourceImage.Width < w || sourceImage.Height < h)
                                        {
                                            using (var paint = new SKPaint() { Color = SKColors.Transparent })
                                            {
                                                canvas.DrawRect(FromRect((int)x, (int)y, (int)w, (int)h), paint);
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.Debug("Unexpected error in GetImage() callback (" + source + "): " + e.ToString());
                            }
                        }

                        // A string value is a path. ".svg" files are rasterized at the slot size
                        // and tinted with GetColor("white") through SrcIn; other files go through
                        // LoadImage. Either way this method created the bitmap, so it is disposed
                        // after drawing.
                        if (sourceImage == null && parameters.ContainsKey(source) && parameters[source] is String)
                        {
                            String tempSource = (String)parameters[source];
                            ownsSourceImage = true;
                            if (tempSource.EndsWith(".svg"))
                            {
                                sourceImage = new SKBitmap((int)w, (int)h, false);
                                using (var bitmapCanvas= new SKCanvas(sourceImage))
                                {
                                    var svg = new Svg.Skia.SKSvg();
                                    svg.Load(tempSource);

                                    var imageInfo = new SKImageInfo((int)w, (int)h);
                                    // The scale maps the SVG's cull rectangle onto the slot. A
                                    // 24x24 picture in a 48x96 slot scales by 2 horizontally and 4
                                    // vertically, so its aspect ratio is not kept.
                                    float scaleX = (float)w / svg.Picture.CullRect.Width;
                                    float scaleY = (float)h / svg.Picture.CullRect.Height;
                                    var transform1 = SKMatrix.CreateScale(scaleX, scaleY);

                                    using (SKPaint paint = new SKPaint())
                                    {
                                        string colorString = "white";
                                        if (colorString != null)
                                        {
                                            SKColor c1 = SKColors.Gray;
                                            c1 = GetColor(colorString);
                                            // SrcIn keeps the picture's alpha but replaces its
                                            // color, giving a single-color silhouette.
                                            paint.ColorFilter = SKColorFilter.CreateBlendMode(c1, SKBlendMode.SrcIn);
                                            bitmapCanvas.DrawPicture(svg.Picture, ref transform1, paint);
                                        }
                                        else
                                        {
                                            bitmapCanvas.DrawPicture(svg.Picture, ref transform1);
                                        }
                                    }
                                    svg.Dispose();
                                }
                            }
                            else {
                                sourceImage = LoadImage(tempSource);
                            }
                        }
                        if (sourceImage != null && sourceImage.Handle != IntPtr.Zero)
                        {
                            try
                            {
                                // with fixedAspectRatio - we want to maintain the aspect ration
                                // but add gutters within the space in order to maintain it
                                if (useFixedAspect)
                                {
                                    // Fits the image inside the slot. It starts from the full
                                    // width and scales the height by the image's height/width
                                    // ratio; if that overflows, it fits by height instead. A
                                    // 200x100 image in a 300x300 slot becomes 300x150 with dy 75;
                                    // in a 300x100 slot it becomes 200x100 with dx 50. Gutters are
                                    // split evenly unless valign or align moves them.
                                    float ratio = ((float)sourceImage.Height) / ((float)sourceImage.Width);
                                    int w2 = (int)w;
                                    int h2 = (int)(w * ratio);
                                    if (h2 > h)
                                    {
                                        h2 = (int)h;
                                        w2 = (int)(h2 / ratio);
                                    }

                                    int dx = 0;
                                    if (w2 < w)
                                    {
                                        dx = (int)((w - w2) / 2);
                                    }

                                    int dy = 0;
                                    if (h2 < h)
                                    {
                                        dy = (int)((h - h2) / 2);
                                    }

                                    // valign "top" or "bottom", and align "left" or "right" (any
                                    // case), push the image to one edge of the slot; other values
                                    // keep it centered.
                                    if (node.Attributes.GetNamedItem("valign") != null)
                                    {
                                        if (node.Attributes.GetNamedItem("valign").InnerText.ToLower() == "top")
                                        {
                                            dy = 0;
                                        }
                                        else if (node.Attributes.GetNamedItem("valign").InnerText.ToLower() == "bottom")
                                        {
                                            dy = (int)(h - h2);
                                        }
                                    }

                                    if (node.Attributes.GetNamedItem("align") != null)
                                    {
                                        if (node.Attributes.GetNamedItem("align").InnerText.ToLower() == "left")
                                        {
                                            dx = 0;
                                        }
                                        else if (node.Attributes.GetNamedItem("align").InnerText.ToLower() == "right")
                                        {
                                            dx = (int)(w - w2);
                                        }
                                    }

                                    x += dx;
                                    y += dy;

                                    w = w2;
                                    h = h2;
                                }
                                // x and y are the slot corner, plus the gutter offsets when fixed
                                // aspect applies.
                                canvas.DrawBitmap(sourceImage, (SkinHelper.FromRect(x, y, w, h)));

                                // CHeck for border settings
                                if (node.Attributes.GetNamedItem("borderColor") != null)
                                {
                                    // borderWidth values "1px" to "5px" are pixels; any other
                                    // value is a percentage of the bitmap width through
                                    // GetNamedFloat, so "0.5" on an 800-pixel-wide bitmap gives 4.
                                    // With no borderWidth attribute there is no border, even when
                                    // borderColor is set.
                                    int borderWidth = 0;
                                    if (node.Attributes.GetNamedItem("borderWidth") != null)
                                    {
                                        string bw = node.Attributes.GetNamedItem("borderWidth").InnerText;
                                        if (bw == "1px")
                                        {
                                            borderWidth = 1;
                                        }
                                        else if (bw == "2px")
                                        {
                                            borderWidth = 2;
                                        }
                                        else if (bw == "3px")
                                        {
                                            borderWidth = 3;
                                        }
                                        else if (bw == "4px")
                                        {
                                            borderWidth = 4;
                                        }
                                        else if (bw == "5px")
                                        {
                                            borderWidth = 5;
                                        }
                                        else
                                        {
                                            borderWidth = (int)((image.Width / 100f) * GetNamedFloat(bw, parameters));
                                        }
                                    }
                                    if (borderWidth > 0)
                                    {
                                        // Parse color
                                        SKColor borderColor = this.GetColor(node.Attributes.GetNamedItem("borderColor").InnerText);
                                        // The stroke is centered on the image edge, so half its
                                        // width falls outside the drawn bitmap.
                                        using (SKPaint borderPaint = new SKPaint()
                                        {
                                            Color = borderColor,
                                            Style = SKPaintStyle.Stroke,
                                            StrokeWidth = borderWidth
                                        })
                                        canvas.DrawRect(FromRect(x, y, w, h), borderPaint);
                                    }
                                }

                            }
                            catch (Exception e)
                            {
                                Logger.Error("Unexpected error in DrawImage: " + e.Message);
                            }
                        }
                        // Only bitmaps created here from a string path are disposed; parameter
                        // bitmaps and callback results are left to their owners.
                        if (ownsSourceImage && sourceImage != null)
                        {
                            sourceImage.Dispose();
                        }
                    }
                }
                else
                {
                    // File sources are cached per source and tint color. An '@' color is resolved
                    // from parameters first, so different runtime tints get separate cache
                    // entries.
                    String sourceCacheName = "FILE://" + source;
                    XmlNode source3ValueNode = node.Attributes.GetNamedItem("color");
                    String source3Value = null;
                    if (source3ValueNode != null)
                    {
                        source3Value = source3ValueNode.InnerText;
                        if (source3Value.StartsWith("@") && parameters.ContainsKey(source3Value))
                        {
                            source3Value = (string)parameters[source3Value];
                        }
                        sourceCacheName += ":" + source3Value;
                    }

                    SKBitmap sourceImage = null;
                    // A cached null means an earlier attempt found no file, so the node is skipped
                    // without drawing.
                    if (imageCache.ContainsKey(sourceCacheName))
                    {
                        sourceImage = imageCache[sourceCacheName];
                        if (sourceImage == null)
                        {
                            return;
                        }
                    }
                    else
                    {
                        String path = resourceDirectory;

                        // Sources are resolved against the skin's own directory. A source starting
                        // with ".." instead loses its first path segment and is combined with
                        // GetParent(...).Parent of that directory.
                        String possibleSkinResource = Path.Combine(path, source);
                        if (source.StartsWith(".."))
                        {
                            Logger.Debug("skin filename: " + source);
                            Logger.Debug("skin resource directory: " + path);
                            source = source.Substring(source.IndexOf(System.IO.Path.DirectorySeparatorChar) + 1);
                            path = Directory.GetParent(path).Parent.FullName;
                            Logger.Debug("calculated resource directory: " + path);
                            possibleSkinResource = Path.Combine(path, source);
                        }

                        // Misses are cached as null, so later renders of this node return at once.
                        if (!File.Exists(possibleSkinResource))
                        {
                            Logger.Debug("Unable to RenderImage(): " + possibleSkinResource);
                            this.imageCache[sourceCacheName] = null;
                            return;
                        }

                        if (possibleSkinResource.EndsWith(".svg"))
                        {
                            // SVG files are rasterized once, at the slot size of the first render.
                            // The cache key holds no size, so later renders reuse that raster and
                            // DrawBitmap scales it to their slot.
                            sourceImage = new SKBitmap((int)w, (int)h, false);
                            using (var bitmapCanvas = new SKCanvas(sourceImage))
                            {
                                var svg = new Svg.Skia.SKSvg();
                                svg.Load(possibleSkinResource);

                                var imageInfo = new SKImageInfo((int)w, (int)h);
                                float scaleX = (float)w / svg.Picture.CullRect.Width;
                                float scaleY = (float)h / svg.Picture.CullRect.Height;
                                var transform1 = SKMatrix.CreateScale(scaleX, scaleY);

                                using (SKPaint paint = new SKPaint() )
                                {
                                    // A color attribute tints the SVG through SrcIn; without one,
                                    // the picture keeps its own colors.
                                    if (source3Value != null)
                                    {
                                        SKColor c1 = SKColors.Gray;
                                        c1 = GetColor(source3Value);
                                        paint.ColorFilter = SKColorFilter.CreateBlendMode(c1, SKBlendMode.SrcIn);
                                        bitmapCanvas.DrawPicture(svg.Picture, ref transform1, paint);
                                    } else
                                    {
                                        bitmapCanvas.DrawPicture(svg.Picture, ref transform1);
                                    }
                                }
                            }
                         
                        } else
                        {
                            sourceImage = LoadImage(possibleSkinResource);
                        }
                        // From here the cache owns the bitmap, and Dispose frees it.
                        this.imageCache[sourceCacheName] = sourceImage;
                        if (sourceImage == null)
                        {
                            Logger.Debug("Unable to RenderImage(@2): " + possibleSkinResource);
                            this.imageCache[sourceCacheName] = null;
                            return;
                        }
                    }
                    // with fixedAspectRatio - we want to maintain the aspect ration
                    // but add gutters within the space in order to maintain it
                    if (useFixedAspect)
                    {
                        // Same fit as the parameter branch, but always centered, because valign
                        // and align are not read here.
                        float ratio = ((float)sourceImage.Height) / ((float)sourceImage.Width);
                        int w2 = (int)w;
                        int h2 = (int)(w * ratio);
                        if (h2 > h)
                        {
                            h2 = (int)h;
                            w2 = (int)(h2 / ratio);
                        }

                        int dx = 0;
                        if (w2 < w)
                        {
                            dx = (int)((w - w2) / 2);
                        }

                        int dy = 0;
                        if (h2 < h)
                        {
                            dy = (int)((h - h2) / 2);
                        }

                        x += dx;
                        y += dy;

                        w = w2;
                        h = h2;
                    }

                    if (sourceImage != null)
                    {
                        canvas.DrawBitmap(sourceImage, (SkinHelper.FromRect(x, y, w, h)));
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Debug("Unexpected error in RenderImage: " + e.Message);
            }
        }

        /// <summary>
        /// Draws a RoundedRect node: a solid or gradient fill, then an optional stroked border of
        /// the same shape.
        /// </summary>
        private void RenderRoundedRect(SKBitmap image, SKCanvas canvas, XmlNode node, Hashtable parameters)
        {
            PointF relativeLocation = ParseLocation(node, parameters);
            float x = (image.Width / 100f) * relativeLocation.X;
            float y = (image.Height / 100f) * relativeLocation.Y;
            SizeF relativeSize = ParseSize(node, parameters);
            float w = (image.Width / 100f) * relativeSize.Width;
            float h = (image.Height / 100f) * relativeSize.Height;
            // The corner radius is a percentage of the screen height captured at construction, not
            // of the bitmap, and may be an '@' value through GetNamedFloat. A radius of "2" at
            // 1080 pixels high is 21.6.
            float r = (screenSize.Height / 100) * GetNamedFloat(node.Attributes.GetNamedItem("radius").InnerText, parameters);
            // Border width follows the same rule as in RenderImage: "1px" to "5px" are pixels, and
            // any other value is a percentage of the bitmap width.
            int borderWidth = 0;
            if (node.Attributes.GetNamedItem("borderWidth") != null)
            {
                string bw = node.Attributes.GetNamedItem("borderWidth").InnerText;
                if (bw == "1px")
                {
                    borderWidth = 1;
                }
                else if (bw == "2px")
                {
                    borderWidth = 2;
                }
                else if (bw == "3px")
                {
                    borderWidth = 3;
                }
                else if (bw == "4px")
                {
                    borderWidth = 4;
                }
                else if (bw == "5px")
                {
                    borderWidth = 5;
                }
                else
                {
                    borderWidth = (int)((image.Width / 100f) * GetNamedFloat(bw, parameters));
                }
            }
            // Orange is only a starting color; both branches below set a shader or a color before
            // drawing.
            using (SKPaint paint = new SKPaint() { Color = SKColors.Orange})
            {
                String colorName = node.Attributes.GetNamedItem("fillColor").InnerText;
                colorName = this.CheckForCustomColor(colorName);
                if (colorName.IndexOf(":") != -1)
                {
                    String colorString = colorName.Substring(colorName.IndexOf(":") + 1);
                    SKColor c1 = GetColor(colorString.Substring(0, colorString.IndexOf("-")));
                    SKColor c2 = GetColor(colorName.Substring(colorName.IndexOf("-") + 1));

                    if (colorName.StartsWith("Forward"))
                    {
                        paint.Shader = SKShader.CreateLinearGradient(new SKPoint(x, y), new SKPoint(x + w, y + h),
                            new SKColor[] { c1, c2 }, new float[] { 0.0f, 1.0f }, SKShaderTileMode.Clamp);
                    }
                    else
                    {
                        if (colorName.StartsWith("Horizontal"))
                        {
                            paint.Shader = SKShader.CreateLinearGradient(new SKPoint(x, y), new SKPoint(x + w, y + 0),
                            new SKColor[] { c1, c2 }, new float[] { 0.0f, 1.0f }, SKShaderTileMode.Clamp);
                        }
                        else
                        {
                            paint.Shader = SKShader.CreateLinearGradient(new SKPoint(x, y), new SKPoint(x + 0, y + h),
                            new SKColor[] { c1, c2 }, new float[] { 0.0f, 1.0f }, SKShaderTileMode.Clamp);
                        }
                    }
                }
                else
                {
                    paint.Color = GetColor(colorName);
                }

                canvas.DrawRoundRect(new SKRoundRect(new SKRect( x, y, x + w, y + h) , r), paint);

                // A border needs borderWidth. Its color defaults to black and goes through the
                // skin color table.
                if (borderWidth > 0)
                {
                    String borderColorString = "black";
                    if (node.Attributes.GetNamedItem("borderColor") != null)
                    {
                        borderColorString = node.Attributes.GetNamedItem("borderColor").InnerText;
                        borderColorString = this.CheckForCustomColor(borderColorString);
                    }

                    using (SKPaint borderPaint = new SKPaint() { Color = GetColor(borderColorString), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = borderWidth })
                    {
                        // A gradient border color is split like the fill, but its direction comes
                        // from the prefix of the fill value, colorName, not from the border value.
                        if (borderColorString.IndexOf(":") != -1)
                        {
                            String borderColorString2 = borderColorString.Substring(borderColorString.IndexOf(":") + 1);
                            SKColor c1 = GetColor(borderColorString2.Substring(0, borderColorString2.IndexOf("-")));
                            SKColor c2 = GetColor(borderColorString2.Substring(borderColorString2.IndexOf("-") + 1));

                            if (colorName.StartsWith("Forward"))
                            {
                                borderPaint.Shader = SKShader.CreateLinearGradient(new SKPoint(x, y), new SKPoint(x + w, y + h),
                                    new SKColor[] { c1, c2 }, new float[] { 0.0f, 1.0f }, SKShaderTileMode.Clamp);
                            }
                            else
                            {
                                if (colorName.StartsWith("Horizontal"))
                                {
                                    borderPaint.Shader = SKShader.CreateLinearGradient(new SKPoint(x, y), new SKPoint(x + w, y + 0),
                                    new SKColor[] { c1, c2 }, new float[] { 0.0f, 1.0f }, SKShaderTileMode.Clamp);
                                }
                                else
                                {
                                    borderPaint.Shader = SKShader.CreateLinearGradient(new SKPoint(x, y), new SKPoint(x + 0, y + h),
                                    new SKColor[] { c1, c2 }, new float[] { 0.0f, 1.0f }, SKShaderTileMode.Clamp);
                                }
                            }                            
                        }

                        canvas.DrawRoundRect(new SKRoundRect(new SKRect(x, y, x + w, y + h), r), borderPaint);
                    }
                }
            }
        }

        private void RenderElementNodes(SKBitmap image, SKCanvas canvas, XmlNodeList nodeList, Hashtable parameters)
        {
            for (int i = 0; i < nodeList.Count; i++)
            {
                XmlNode child = nodeList[i];
                bool shouldRender = true;
                if (child.Attributes != null && child.Attributes.GetNamedItem("visible") != null)
                {
                    String visibleString = child.Attributes.GetNamedItem("visible").InnerText;
                    if (visibleString == "false")
                    {
                        // No need to waste time
                        shouldRender = false;
                    }

                    // Example: visible="@isHD+!@muted" renders only when parameters["@isHD"] is
                    // true and parameters["@muted"] is false. "@mode=tv" needs parameters["@mode"]
                    // to be the string "tv", and "!@mode=tv" hides the node when it is.
                    if (visibleString[0] == '@' || (visibleString[0] == '!' && visibleString[1] == '@'))
                    {
                        String[] parts = visibleString.Split(new char[] { '+' });
                        foreach (String part in parts)
                        {
                            visibleString = part;

                            bool invertVisibilityRule = false;
                            if (visibleString[0] == '!')
                            {
                                invertVisibilityRule = true;
                                visibleString = visibleString.Substring(1);
                            }

                            String visibilityTestValue = null;
                            if (visibleString.Contains("="))
                            {
                                // Only the text on either side of the first '=' is used; a value
                                // containing another '=' is cut off at it.
                                string[] nameValuePair = visibleString.Split(new char[] { '=' });
                                visibleString = nameValuePair[0];
                                visibilityTestValue = nameValuePair[1];
                            }
                            if (parameters.ContainsKey(visibleString))
                            {
                                if (visibilityTestValue != null)
                                {
                                    if (parameters[visibleString] is String)
                                    {
                                        if ((!invertVisibilityRule && ((string) parameters[visibleString]) != visibilityTestValue) 
                                            || (invertVisibilityRule && (string)parameters[visibleString] == visibilityTestValue))
                                        {
                                            shouldRender = false;
                                        }
                                    }
                                }
                                else
                                {
                                    if (parameters[visibleString] is bool)
                                    {
                                        if ((!invertVisibilityRule && !((bool)parameters[visibleString])) || (invertVisibilityRule && (bool)parameters[visibleString]))
                                        {
                                            shouldRender = false;
                                        }
                                    }
                                    else
                                    {
                                        if (parameters[visibleString] is bool)
                                        {
                                            if ((!invertVisibilityRule && !((bool)parameters[visibleString])) || (invertVisibilityRule && (bool)parameters[visibleString]))
                                            {
                                                shouldRender = false;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (shouldRender)
                {
                    string name = child.Name;
                    // Dispatch is on the XML element name and is case-sensitive; unknown names,
                    // including comment and text nodes, are ignored.
                    switch (name)
                    {
                        case "Rect":
                            this.RenderRect(image, canvas, child, parameters);
                            break;
                        case "Image":
                            this.RenderImage(image, canvas, child, parameters);
                            break;
                        case "Text":
                            this.RenderText(image, canvas, child, parameters);
                            break;
                        case "Circle":
                            this.RenderCircle(image, canvas, child, parameters);
                            break;
                        case "Line":
                            this.RenderLine(image, canvas, child, parameters);
                            break;
                        case "Ellipse":
                            this.RenderEllipse(image, canvas, child, parameters);
                            break;
                        case "RoundedRect":
                            this.RenderRoundedRect(image, canvas, child, parameters);
                            break;
                        case "If":
                            // An If node renders its children only when its condition "@key=value"
                            // matches parameters[key].ToString() exactly, so an int 2 matches "2".
                            // A condition without a leading '@', or one that does not split into
                            // exactly two parts, renders nothing. The children go through the same
                            // visibility and dispatch rules, recursively.
                            string str = child.Attributes["condition"].InnerText;
                            if (str.StartsWith("@"))
                            {
                                var parts = str.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                                if (parts.Length == 2)
                                {
                                    var name2 = parts[0];
                                    var value2 = parts[1];

                                    if (parameters.ContainsKey(name2) &&
                                        parameters[name2].ToString() == value2)
                                    {
                                        RenderElementNodes(image, canvas, child.ChildNodes, parameters);
                                    }
                                }
                            }

                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Lets a caller adjust the parameters just before an element is drawn. RenderElement calls
        /// it once and ignores the table it returns.
        /// </summary>
        public interface IUpdateOnRenderElement
        {
            Hashtable UpdateOnRenderElement(Hashtable parameters);
        }

        /// <summary>
        /// Renders the named element into image and returns the bitmap drawn on. When image is
        /// null, a bitmap of the element's pixel size is created. The bitmap is cleared to
        /// transparent first. An element missing here is rendered by the global helper into the
        /// same bitmap.
        /// </summary>
        public SKBitmap RenderElement(SKBitmap image, String name, Hashtable parameters)
        {
            var start = DateTime.Now;
            if (image== null) {
                // GetElementSizeActual also falls back to the global helper, so the new bitmap can
                // be sized from Global.xml.
                Size size = GetElementSizeActual(name);
                image = new SKBitmap(size.Width, size.Height);
            }
            SKCanvas canvas = new SKCanvas(image);
            canvas.Clear();

            if (extendedLogging)
            {
                Logger.Debug("SkinHelper is rendering " + name);
            }

            // The "@callbackOnRender" entry runs before drawing and is then removed from the
            // caller's table. It therefore runs once even when rendering falls through to the
            // global helper, and does not run on a later render with the same table unless it is
            // added again.
            if (parameters.ContainsKey("@callbackOnRender"))
            {
                if (parameters["@callbackOnRender"] is SkinHelper.IUpdateOnRenderElement)
                {
                    ((SkinHelper.IUpdateOnRenderElement)parameters["@callbackOnRender"]).UpdateOnRenderElement(parameters);
                }
                parameters.Remove("@callbackOnRender");
            }


            XmlNode element = GetElementNode(name);
            if (element != null)
            {
                this.RenderElementNodes(image, canvas, element.ChildNodes, parameters);
            }

            // The canvas is released before delegating; the global helper opens its own canvas on
            // the same bitmap and clears it again.
            canvas.Dispose();

            if (element == null && this != this.globalSkinHelper)
            {
                return globalSkinHelper.RenderElement(image, name, parameters);
            }

            if (extendedLogging)
            {
                Logger.Debug("SkinHelper rendering is done (" + name + ")");
            }
            return image;
        }

        /// <summary>
        /// Parses a color from "#RRGGBB", "#AARRGGBB", a SkiaSharp color name in any case, or a
        /// skin color name from /Skin/Colors. Skin names are looked up locally, then globally, and
        /// may map to a hex value or a SkiaSharp name. Anything unrecognized becomes white.
        /// </summary>
        public SKColor GetColor(string colorName)
        {
            if (colorName[0] == '#')
            {
                // Seven characters means "#RRGGBB", which is opaque. Any other length is read as
                // "#AARRGGBB", so "#80FF0000" is red at alpha 128.
                if (colorName.Length == 7)
                {
                    byte red = (byte)Int32.Parse(colorName.Substring(1, 2), NumberStyles.HexNumber);
                    byte green = (byte)Int32.Parse(colorName.Substring(3, 2), NumberStyles.HexNumber);
                    byte blue = (byte)Int32.Parse(colorName.Substring(5, 2), NumberStyles.HexNumber);
                    return new SKColor(red, green, blue);
                }

                byte alpha = (byte)Int32.Parse(colorName.Substring(1, 2), NumberStyles.HexNumber);
                byte red2 = (byte)Int32.Parse(colorName.Substring(3, 2), NumberStyles.HexNumber);
                byte green2 = (byte)Int32.Parse(colorName.Substring(5, 2), NumberStyles.HexNumber);
                byte blue2 = (byte)Int32.Parse(colorName.Substring(7, 2), NumberStyles.HexNumber);
                return new SKColor(red2, green2, blue2, alpha);
            }

            string colorNameLower = colorName.ToLower();
            if (SkinHelper.knownColors.ContainsKey(colorNameLower))
            {
                return SkinHelper.knownColors[colorNameLower];
            }

            // Skin color lookup happens only after the built-in names miss, so a skin cannot
            // redefine a name such as "red" for GetColor.
            colorName = this.CheckForCustomColor(colorName);
            String colorName2 = colorName.ToLower();
            if (SkinHelper.knownColors.ContainsKey(colorName2))
            {
                return SkinHelper.knownColors[colorName2];
            }

            // Lower-casing does not affect the hex digits, since HexNumber parsing accepts either
            // case.
            if (colorName2[0] == '#')
            {
                if (colorName2.Length == 7)
                {
                    byte red = (byte)Int32.Parse(colorName2.Substring(1, 2), NumberStyles.HexNumber);
                    byte green = (byte)Int32.Parse(colorName2.Substring(3, 2), NumberStyles.HexNumber);
                    byte blue = (byte)Int32.Parse(colorName2.Substring(5, 2), NumberStyles.HexNumber);
                    return new SKColor(red, green, blue);
                }

                byte alpha = (byte)Int32.Parse(colorName2.Substring(1, 2), NumberStyles.HexNumber);
                byte red2 = (byte)Int32.Parse(colorName2.Substring(3, 2), NumberStyles.HexNumber);
                byte green2 = (byte)Int32.Parse(colorName2.Substring(5, 2), NumberStyles.HexNumber);
                byte blue2 = (byte)Int32.Parse(colorName2.Substring(7, 2), NumberStyles.HexNumber);
                return new SKColor(red2, green2, blue2, alpha);
            }

            return SKColors.White;
        }

        #region Parse(*) Helper Methods
        /// <summary>
        /// Reads an "x,y" pair from the named attribute with no '@' handling. Both parts are parsed
        /// with invariant culture, and a value without a comma throws.
        /// </summary>
        private PointF ParseLocation(XmlNode node, String attributeName)
        {
            String location = node.Attributes.GetNamedItem(attributeName).InnerText;
            String xLocation = location.Substring(0, location.IndexOf(",")).Trim();
            String yLocation = location.Substring(location.IndexOf(",") + 1).Trim();
            float x = Single.Parse(xLocation, NumberFormatInfo.InvariantInfo);
            float y = Single.Parse(yLocation, NumberFormatInfo.InvariantInfo);
            PointF rval = new PointF(x, y);
            return rval;
        }

        private PointF ParseLocation(XmlNode node)
        {
            String location = node.Attributes.GetNamedItem("location").InnerText;
            if (location[0] == '@')
            {
                foreach (String key in this.variables.Keys)
                {
                    location = location.Replace(key, this.variables[key]);
                }
            }

            String locationString = location.Substring(0, location.IndexOf(",")).Trim();
            String yLocation = location.Substring(location.IndexOf(",") + 1).Trim();
            float x = Single.Parse(locationString, NumberFormatInfo.InvariantInfo);
            float y = Single.Parse(yLocation, NumberFormatInfo.InvariantInfo);
            PointF rval = new PointF(x, y);
            return rval;
        }

        private PointF ParseLocation(XmlNode node, Hashtable args)
        {
            String location = node.Attributes.GetNamedItem("location").InnerText;
            String locationString = location.Substring(0, location.IndexOf(",")).Trim();
            String yLocation = location.Substring(location.IndexOf(",") + 1).Trim();

            float x = 0;
            if (locationString[0] == '@')
            {
                if ((args.ContainsKey(locationString) && args[locationString] is float))
                {
                    x = (float)args[locationString];
                }
                else
                {
                    if ((args.ContainsKey(locationString) && args[locationString] is double))
                    {
                        x = (float)((double)args[locationString]);
                    }
                    else
                    {
                        if ((args.ContainsKey(locationString) && args[locationString] is int))
                        {
                            x = (int)args[locationString];
                        }
                    }
                }
            }
            else
            {
                x = Single.Parse(locationString, NumberFormatInfo.InvariantInfo);
            }

            float y = 0;
            if (yLocation[0] == '@')
            {
                if ((args.ContainsKey(yLocation) && args[yLocation] is float))
                {
                    y = (float)args[yLocation];
                }
                else
                {
                    if ((args.ContainsKey(yLocation) && args[yLocation] is double))
                    {
                        y = (float)((double)args[yLocation]);
                    }
                    else
                    {
                        if ((args.ContainsKey(yLocation) && args[yLocation] is int))
                        {
                            y = (int)args[yLocation];
                        }
                    }
                }
            }
            else
            {
                y = Single.Parse(yLocation, NumberFormatInfo.InvariantInfo);
            }
            PointF rval = new PointF(x, y);
            return rval;
        }

        /// <summary>
        /// Applies the same '@' variable substitution as the single-argument ParseLocation, here to
        /// "size".
        /// </summary>
        private SizeF ParseSize(XmlNode node)
        {
            String size = node.Attributes.GetNamedItem("size").InnerText;
            if (size[0] == '@')
            {
                foreach (String key in this.variables.Keys)
                {
                    size = size.Replace(key, this.variables[key]);
                }
            }

            float w = Single.Parse(size.Substring(0, size.IndexOf(",")).Trim(), NumberFormatInfo.InvariantInfo);
            float h = Single.Parse(size.Substring(size.IndexOf(",") + 1).Trim(), NumberFormatInfo.InvariantInfo);

            SizeF rval = new SizeF(w, h);
            return rval;
        }

        /// <summary>
        /// Per-coordinate '@' lookup, as in ParseLocation(node, args). A width of -1 from here is
        /// what RenderImage treats as a square slot.
        /// </summary>
        private SizeF ParseSize(XmlNode node, Hashtable args)
        {
            String size = node.Attributes.GetNamedItem("size").InnerText;
            String sizeString = size.Substring(0, size.IndexOf(",")).Trim();
            String heightString = size.Substring(size.IndexOf(",") + 1).Trim();

            float w = 0;
            if (sizeString[0] == '@')
            {
                if (args.ContainsKey(sizeString) && args[sizeString] is float)
                {
                    w = (float)args[sizeString];
                }
                else
                {
                    if (args.ContainsKey(sizeString) && args[sizeString] is double)
                    {
                        w = (float)((double)args[sizeString]);
                    }
                    else
                    {
                        if (args.ContainsKey(sizeString) && args[sizeString] is int)
                        {
                            w = (int)args[sizeString];
                        }
                    }
                }
            }
            else
            {
                w = Single.Parse(sizeString, NumberFormatInfo.InvariantInfo);
            }

            float h = 0;
            if (heightString[0] == '@')
            {
                if (args.ContainsKey(heightString) && args[heightString] is float)
                {
                    h = (float)args[heightString];
                }
                else
                {
                    if (args.ContainsKey(heightString) && args[heightString] is double)
                    {
                        h = (float)((double)args[heightString]);
                    }
                    else
                    {
                        if (args.ContainsKey(heightString) && args[heightString] is int)
                        {
                            h = (int)args[heightString];
                        }
                    }
                }
            }
            else
            {
                h = Single.Parse(heightString, NumberFormatInfo.InvariantInfo);
            }

            SizeF rval = new SizeF(w, h);
            return rval;
        }
        #endregion
        /// <summary>
        /// Returns the color text that a skin color name maps to, or the name unchanged when
        /// neither this skin nor the global one defines it.
        /// </summary>
        public String GetNamedColorText(String color)
        {
            return this.CheckForCustomColor(color);
        }

        /// <summary>
        /// Each helper does one level of lookup: the mapped text is returned as is, even if it is
        /// itself another color name. GetColor then resolves such a result against SkiaSharp names
        /// and hex forms.
        /// </summary>
        private String CheckForCustomColor(String color)
        {
            String xpath = "/Skin/Colors/Color[@name=\"" + color + "\"]";
            XmlNode element = skinDocument.SelectSingleNode(xpath);
            if (element == null && this != globalSkinHelper)
            {
                return globalSkinHelper.CheckForCustomColor(color);
            }

            if (element != null)
            {
                return element.Attributes["color"].InnerText;
            }
            return color;
        }

        /// <summary>
        /// Returns null for every name and rectangle.
        /// </summary>
        public SKPaint GetNamedFontBrush(String name, RectangleF rect)
        {
            return null;
        }

        /// <summary>
        /// Scales for on-screen display; see fontDivisor.
        /// </summary>
        public SKPaint GetNamedFont(String name)
        {
            return GetNamedFont(name, true);
        }

        /// <summary>
        /// Builds a new SKFont for a /Skin/Fonts/Font entry, falling back to the global helper; the
        /// caller disposes it. The typeFace attribute (default "DroidSans") must match a
        /// typeFaceCache key exactly. The style attribute is not read, so a bold face needs a key
        /// such as "Name-Bold". An unknown key uses SkiaSharp's default typeface.
        /// </summary>
        public SKFont GetNamedSKFont(String name)
        {
            bool scaleForOSD = true;
            String xpath = "/Skin/Fonts/Font[@name=\"" + name + "\"]";
            XmlNode element = skinDocument.SelectSingleNode(xpath);
            if (element == null)
            {
                if (this != globalSkinHelper)
                {
                    return globalSkinHelper.GetNamedSKFont(name);
                }

                Logger.Error("Unable to find font: " + xpath);
                // When neither skin defines the font, the error is logged and a default SKFont is
                // returned.
                return new SKFont() { };
            }

            String typeFace = "DroidSans";
            if (element.Attributes.GetNamedItem("typeFace") != null)
            {
                typeFace = element.Attributes.GetNamedItem("typeFace").InnerText;
            }

            float size = 12;
            if (element.Attributes.GetNamedItem("size") != null)
            {
                size = Single.Parse(element.Attributes.GetNamedItem("size").InnerText, NumberFormatInfo.InvariantInfo);
            }

            float scaledsize = size;
            if (scaleForOSD)
            {
                // The size is always scaled here: 18 at 720 pixels high gives 720 / 400 * 18 =
                // 32.4.
                scaledsize = (screenSize.Height / fontDivisor) * size;
            }

            var paintFont = SKTypeface.Default;
            if (typeFaceCache.ContainsKey(typeFace))
            {
                paintFont = typeFaceCache[typeFace];
            }
            
            return new SKFont() { ForceAutoHinting = true, Typeface = paintFont, Size = scaledsize, Subpixel = true };
        }

        // return a paint object with color settings included - hack for now but not sure how to do it differently except to maybe add a list
        // of font objects, one for each active font
        public SKPaint GetNamedFontColor(String name)
        {
            // The font's color attribute fills the paint. A gradient value "Prefix:c1-c2" uses
            // only its second color, and a missing color attribute leaves the paint's default
            // color. If neither skin defines the font, a plain new paint is returned.
            SKPaint paint = new SKPaint();

            String xpath = "/Skin/Fonts/Font[@name=\"" + name + "\"]";
            XmlNode element = skinDocument.SelectSingleNode(xpath);
            if (element == null)
            {
                return this != globalSkinHelper ? globalSkinHelper.GetNamedFontColor(name) : paint;
            }

            if (element.Attributes.GetNamedItem("color") != null)
            {
                String color = element.Attributes.GetNamedItem("color").InnerText;
                if (color.Contains(":"))
                {
                    String colorString = color.Substring(color.IndexOf(":") + 1);
                    SKColor c1 = GetColor(colorString.Substring(0, colorString.IndexOf("-")));
                    SKColor c2 = GetColor(colorString.Substring(colorString.IndexOf("-") + 1));
                    paint.Color = c2;
                }
                else
                {
                    paint.Color = GetColor(color);
                }
            }

            return paint;
        }

        /// <summary>
        /// Builds a text SKPaint from a font entry, starting from white, size 24, centered and
        /// antialiased, and scales the size by screen height when scaleForOSD is set. A bold style
        /// appends "-Bold" to the typeface key. A missing key is retried with "-Regular" appended,
        /// and if that also misses, the typeface is left unset.
        /// </summary>
        public SKPaint GetNamedFont(String name, bool scaleForOSD)
        {
            SKPaint paint = new SKPaint();
            paint.Color = SKColors.White;
            paint.TextSize = 24;
            paint.TextAlign = SKTextAlign.Center;
            paint.IsAntialias = true;

            // The key pairs the font name with the current client's screen height.
            String cacheKey = name + ":" + GetScreenSize().Height.ToString();
            if (!fontCache.ContainsKey(cacheKey))
            {
                String xpath = "/Skin/Fonts/Font[@name=\"" + name + "\"]";
                XmlNode element = skinDocument.SelectSingleNode(xpath);
                if (element == null)
                {
                    if (this != globalSkinHelper)
                    {
                        // The global lookup goes through the one-argument overload, so it scales
                        // for display regardless of scaleForOSD here.
                        return globalSkinHelper.GetNamedFont(name);
                    }

                    Logger.Error("Unable to find font: " + xpath);
                    paint.Typeface = SKTypeface.Default;
                    return paint;
                }

                String typeFace = "DroidSans";
                if (element.Attributes.GetNamedItem("typeFace") != null)
                {
                    typeFace = element.Attributes.GetNamedItem("typeFace").InnerText;
                }

                float size = 12;
                if (element.Attributes.GetNamedItem("size") != null)
                {
                    size = Single.Parse(element.Attributes.GetNamedItem("size").InnerText, NumberFormatInfo.InvariantInfo);
                }

                float scaledsize = size;
                if (scaleForOSD)
                {
                    scaledsize = (screenSize.Height / fontDivisor) * size;
                }

                paint.TextSize = scaledsize;
                paint.Color = SKColors.White;
                if (element.Attributes.GetNamedItem("color") != null)
                {
                    String color = element.Attributes.GetNamedItem("color").InnerText;
                    // As in GetNamedFontColor, a gradient value contributes only its second color.
                    if (color.Contains(":"))
                    {
                        String colorString = color.Substring(color.IndexOf(":") + 1);
                        SKColor c1 = GetColor(colorString.Substring(0, colorString.IndexOf("-")));
                        SKColor c2 = GetColor(colorString.Substring(colorString.IndexOf("-") + 1));
                        paint.Color = c2;
                    }
                    else
                    {
                        paint.Color = GetColor(color);
                    }
                }

                String fontStyle = "regular";
                if (element.Attributes.GetNamedItem("style") != null)
                {
                    fontStyle = element.Attributes.GetNamedItem("style").InnerText;
                }

                if (fontStyle.ToLower().Equals("bold"))
                {
                    typeFace = typeFace + "-Bold";
                }

                
                if (typeFaceCache.ContainsKey(typeFace))
                {
                    paint.Typeface = typeFaceCache[typeFace];
                }
                else
                {
                    if (typeFaceCache.ContainsKey(typeFace + "-Regular"))
                    {
                        paint.Typeface = typeFaceCache[typeFace + "-Regular"];
                    }
                }
            }

            return paint;
        }

        /// <summary>
        /// Lists the named children of an element that carry both location and size, as percent
        /// rectangles with '@' variables applied. There is no global fallback, and the list is
        /// empty when the element is missing.
        /// </summary>
        public List<Tuple<String, RectangleF>> GetNamedSubElements(String elementName)
        {
            var results = new List<Tuple<String, RectangleF>>();
            XmlNode element = GetElementNode(elementName);
            if (element != null)
            {
                for (int i = 0; i < element.ChildNodes.Count; i++)
                {
                    XmlNode child = element.ChildNodes[i];
                    if (child.Attributes != null && child.Attributes.GetNamedItem("name") != null &&
                        child.Attributes.GetNamedItem("location") != null && child.Attributes.GetNamedItem("size") != null)
                    {
                        String name = child.Attributes.GetNamedItem("name").InnerText;
                        RectangleF rectangle = new RectangleF(ParseLocation(child), ParseSize(child));
                        results.Add(new Tuple<string, RectangleF>(name, rectangle));
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Hit-tests a percent point against the direct children in document order and returns the
        /// first hit. A named child gives its name; otherwise a child with a source gives the
        /// source. RectangleF.Contains includes the left and top edges but not the right and
        /// bottom, so a point at x = 30 misses a child spanning 10 to 30.
        /// </summary>
        public String GetNamedSubElementAtPoint(String elementName, PointF location)
        {
            XmlNode element = GetElementNode(elementName);
            if (element != null)
            {
                for (int i = 0; i < element.ChildNodes.Count; i++)
                {
                    XmlNode child = element.ChildNodes[i];
                    if (child.Attributes != null && child.Attributes.GetNamedItem("name") != null &&
                        child.Attributes.GetNamedItem("location") != null && child.Attributes.GetNamedItem("size") != null)
                    {
                        RectangleF rectangle = new RectangleF(ParseLocation(child), ParseSize(child));
                        if (rectangle.Contains(location))
                        {
                            return child.Attributes.GetNamedItem("name").InnerText;
                        }
                    }
                    else
                    {
                        if (child.Attributes != null && child.Attributes.GetNamedItem("source") != null &&
                            child.Attributes.GetNamedItem("location") != null && child.Attributes.GetNamedItem("size") != null)
                        {
                            RectangleF rectangle = new RectangleF(ParseLocation(child), ParseSize(child));
                            if (rectangle.Contains(location))
                            {
                                return child.Attributes.GetNamedItem("source").InnerText;
                            }
                        }
                    }
                }
            }
            else if (this != globalSkinHelper)
            {
                // Falls back only when the element itself is missing; a present element with no
                // hit returns null.
                return globalSkinHelper.GetNamedSubElementAtPoint(elementName, location);
            }

            return null;
        }

        /// <summary>
        /// Returns the percent rectangle of the first child with the given name, or the full-screen
        /// rectangle when no child matches.
        /// </summary>
        public RectangleF GetNamedSubElementRect(String elementName, String subelement)
        {
            var result = new RectangleF(0, 0, 100, 100);
            XmlNode element = GetElementNode(elementName);
            if (element != null)
            {
                for (int i = 0; i < element.ChildNodes.Count; i++)
                {
                    XmlNode child = element.ChildNodes[i];
                    if (child.Attributes != null && child.Attributes.GetNamedItem("name") != null &&
                        child.Attributes.GetNamedItem("name").InnerText == subelement && child.Attributes.GetNamedItem("location") != null &&
                        child.Attributes.GetNamedItem("size") != null)
                    {
                        result = new RectangleF(ParseLocation(child), ParseSize(child));
                        break;
                    }
                }
            }
            else if (this != globalSkinHelper)
            {
                return globalSkinHelper.GetNamedSubElementRect(elementName, subelement);
            }

            return result;
        }

        /// <summary>
        /// Passes the text through unchanged when no language service is held.
        /// </summary>
        public String GetTranslation(String originalString)
        {
            if (languageServices != null)
            {
                return languageServices.GetTranslation(originalString);
            }
            return originalString;
        }

        /// <summary>
        /// Null when the skin file was missing or failed to parse.
        /// </summary>
        public XmlDocument GetBackingDocument()
        {
            return skinDocument;
        }
    }
}
