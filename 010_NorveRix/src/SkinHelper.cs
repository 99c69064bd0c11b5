/*
 * Loads an XML skin description, picking a variant file for the TV aspect ratio when one exists,
 * and draws its named elements into bitmaps with GDI+. Skin coordinates are percentages from 0 to
 * 100 of either the shared screen size or the target bitmap. Lookups that miss in this skin are
 * passed to a shared helper for Global.xml, which the first constructor for any other file
 * creates. A caller's Hashtable of '@' keys supplies runtime values such as text, positions,
 * images, image callbacks and visibility flags. Fonts, font brushes and file images are cached per
 * instance until Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using NorveRix;

namespace NorveRix
{
	public class SkinHelper
	{
		/// <summary>
		/// Shared by every instance. Relative percentages become pixels against this size in
		/// GetActualElementRectangle, GetElementSizeActual, GetDisplayRect, font scaling and
		/// rounded-rect radii.
		/// </summary>
		private static SizeF screenSize = new SizeF(1920, 1200);
		/// <summary>
		/// The Global.xml instance that misses fall back to. The checks of the form this !=
		/// globalSkinHelper keep the Global instance from calling itself.
		/// </summary>
		private static SkinHelper globalSkinHelper = null;
		private static LanguageServices languageServices = null;
		/// <summary>
		/// Null means the skin-directory fonts have not been loaded yet. The first constructor
		/// loads them once for the whole process.
		/// </summary>
		private static PrivateFontCollection privateFontCollection = null;
		/// <summary>
		/// DroidSans is kept in its own regular and bold collections so that GetNamedFont can
		/// choose one by style.
		/// </summary>
		private static PrivateFontCollection droidRegularFontCollection = new PrivateFontCollection();
		private static PrivateFontCollection droidBoldFontCollection = new PrivateFontCollection();

		private XmlDocument skinDocument;
		/// <summary>
		/// Maps a skin font name to a Font built from that name's Fonts entry. Dispose disposes the
		/// fonts and clears the map.
		/// </summary>
		private Hashtable fontCache = new Hashtable();
		/// <summary>
		/// Keyed by font name only. For gradient colors, the rectangle passed on the first request
		/// fixes the gradient geometry for every later text drawn with that font.
		/// </summary>
		private Hashtable fontBrushCache = new Hashtable();
		/// <summary>
		/// When scaleForOSD is set, the pixel size is screenHeight / 400 * size. For example, 1200
		/// / 400 = 3, so a skin size of 10 becomes 30 px.
		/// </summary>
		private const float fontDivisor = 400;
		private string resourceDirectory = "";

		Dictionary<string, Image> imageCache = new Dictionary<string, Image>();
		/// <summary>
		/// Literal substring replacements, set through SetVariable. They apply only to location and
		/// size text that begins with '@', in the parsers that take no parameter table.
		/// </summary>
		Dictionary<string, string> variables = new Dictionary<string, string>();

		
		/// <summary>
		/// An object stored in the parameters under an '@' image source name. RenderImage passes it
		/// the parameters, that name and the target size in pixels.
		/// </summary>
		public interface IGetImageCallback {
			Image GetImage(Hashtable parameters, string name, int width, int height);
		}

		public interface IUpdateOnRenderElement {
			Hashtable UpdateOnRenderElement(Hashtable parameters);
		}

		/// <summary>
		/// Four steps run in order: choose an aspect-ratio variant of the path, load the XML, load
		/// the process-wide fonts once, then create the Global helper if none exists.
		/// </summary>
		public SkinHelper(string relativePath)
		{
			if (languageServices == null) {
				languageServices = LanguageServices.GetInstance();
			}

			var settingsInstance = SettingsHelper.GetInstance();
			var skinPath = settingsInstance.GetSkinDirectory() + relativePath;
			// Find the appropriate .XML file to use based on the aspect ratio of the TV
			try {
				var aspectRatio = SettingsHelper.GetInstance().GetSetting("/Settings/AspectRatio/TVShape", "16:9");
				// For example "16:9" becomes "-16x9.xml". This is later replaced into the path, so
				// "Menu.xml" becomes "Menu-16x9.xml".
				var xmlPath = "-" + aspectRatio.Replace(':', 'x') + ".xml";

				// Allow the MVP client the luxury of overriding the TV aspect ratio setting
				var clientId = SettingsHelper.GetInstance().GetSetting("/ClientIdentifier", "unknown");
				// For these client ids, the text after the four-character prefix selects a
				// per-client setting. Only 16x9, 16x10 and 4x3 override the TV shape; any other
				// value is ignored.
				if (clientId.StartsWith("MVP-") || clientId.StartsWith("PCH-")) {
					var macAddress = clientId.Substring(4);
					var mvpAspectRatio = SettingsHelper.GetInstance().GetSetting("/Settings/MVP/MVPSpecificSettings/MAC-" + macAddress + "/MVPAspectRatio", "default");
					if (mvpAspectRatio != "default") {
						mvpAspectRatio = mvpAspectRatio.Replace(':', 'x');
						if ((mvpAspectRatio == "16x9") || (mvpAspectRatio == "16x10") || (mvpAspectRatio == "4x3")) {
							xmlPath = "-" + mvpAspectRatio + ".xml";
						}
					}
				}

				// The variant replaces the base path only when that file exists. Any exception in
				// this block leaves the base path in place.
				var skinPath2 = skinPath.Replace(".xml", xmlPath);
				if (File.Exists(skinPath2)) {
					skinPath = skinPath2;
				}

			} catch (Exception) {
				// If there was any problem, just revert to the normal XML
			}

			// Load the skin...
			if (File.Exists(skinPath)) {
				try {
					// Everything up to and including the last backslash. With no backslash,
					// LastIndexOf gives -1 and the directory is the empty string. Image sources
					// are resolved against this directory.
					resourceDirectory = skinPath.Substring(0, skinPath.LastIndexOf("\\") + 1);
					skinDocument = new XmlDocument();
					// With no resolver, external DTDs and entities referenced by the skin file are
					// not fetched during Load.
					skinDocument.XmlResolver = null;
					skinDocument.Load(skinPath);
				} catch (Exception e) {
					Logger.Error("Unexpected error loading " + skinPath + ": " + e.ToString());
					// When the skin file is missing or fails to parse, skinDocument is left null.
					skinDocument = null;
				}
			}

			// Load the fonts...
			try {
				// Fonts come from the root of the skin directory, not the directory of
				// relativePath, and are loaded only once because the collection is then non-null.
				if (privateFontCollection == null) {
					bool useLighterFont = settingsInstance.GetSetting("/Settings/General/UseLighterFont", false);

					privateFontCollection = new PrivateFontCollection();
					var fontPaths = Directory.GetFiles(settingsInstance.GetSkinDirectory(), "*.ttf");
					foreach (var fontPath in fontPaths) {
						// "DroidSans.ttf" does not match "DroidSans-Bold.ttf", so the two branches
						// are distinct. With the lighter font off, DroidSans.ttf goes to the
						// general collection and the bold file also fills the regular DroidSans
						// collection.
						if (useLighterFont && fontPath.Contains("DroidSans.ttf")) {
							droidRegularFontCollection.AddFontFile(fontPath);
						} else if (fontPath.Contains("DroidSans-Bold.ttf")) {
							droidBoldFontCollection.AddFontFile(fontPath);

							// At least for the MVP's sake, we need the Regular Bold to fall back to the Regular non Bold if it doesn't exist
							// as a matter of fact, we can probably just skip the Regular collection altogether and just use the Bold one.  I don't see why they'd ever need both
							if (!useLighterFont) {
								droidRegularFontCollection.AddFontFile(fontPath);
							}
						} else {
							privateFontCollection.AddFontFile(fontPath);
						}
					}
				}
			} catch (Exception) {
				// ALS-1883: If this fails, we continue, because we can just use the OSD fonts by default...
			}

			// Creating Global.xml does not recurse, because that inner constructor sees
			// relativePath == "Global.xml" and skips this branch.
			if ((globalSkinHelper == null) && (relativePath != "Global.xml")) {
				globalSkinHelper = new SkinHelper("Global.xml");
			}
		}

		/// <summary>
		/// Only fetches the LanguageServices instance when none is held. After the first call it
		/// does nothing.
		/// </summary>
		public static void ReloadLanguage() {
			if (languageServices == null) {
				languageServices = LanguageServices.GetInstance();
			}
		}

		/// <summary>
		/// Affects every instance at once. Fonts already in a cache keep the pixel size computed
		/// from the earlier screen height.
		/// </summary>
		public static void SetScreenSize(SizeF size)
		{
			Logger.Debug("Rendering for screen size: " + size.Width + "x" + size.Height);
			screenSize = size;
		}

		public static SizeF GetScreenSize()
		{
			return screenSize;
		}

		/// <summary>
		/// Each key is replaced wherever it appears in '@' location or size text, in dictionary
		/// enumeration order. Setting an existing key overwrites its value.
		/// </summary>
		public void SetVariable(string key, string value)
		{
			variables[key] = value;
		}

		#region Dispose
		/// <summary>
		/// Releases only this instance's caches. The Global helper and the static font collections
		/// are left untouched.
		/// </summary>
		public void Dispose()
		{
			// Dispose of the Fonts
			foreach (System.Drawing.Font font in fontCache.Values) {
				font.Dispose();
			}
			fontCache.Clear();

			// Dispose of the Font Brushes
			foreach (System.Drawing.Brush brush in fontBrushCache.Values) {
				brush.Dispose();
			}

			fontBrushCache.Clear();

			foreach (Image image in imageCache.Values) {
				// Null entries are the failed-load markers that RenderImage stores.
				if (image != null) {
					image.Dispose();
				}
			}

			imageCache.Clear();
		}
		#endregion

		#region Primative Renderers
		/// <summary>
		/// Searches only this document, with no Global fallback. The name is inserted between
		/// double quotes in the XPath.
		/// </summary>
		public bool ElementIsDefined(string name)
		{
			string selectString = "/Skin/Element[@name=\"" + name + "\"]";
			if (skinDocument.SelectSingleNode(selectString) == null) {
				return false;
			}

			return true;
		}

		/// <summary>
		/// No Global fallback. A miss is logged at debug level and null is returned.
		/// </summary>
		public XmlNode GetElementNode(string name)
		{
			string selectString = "/Skin/Element[@name=\"" + name + "\"]";
			XmlNode node = skinDocument.SelectSingleNode(selectString);
			if (node == null) {
				Logger.Debug("Element not found: " + selectString);
			}
			return node;
		}

		/// <summary>
		/// Returns the percentage "location", after variable substitution. A miss gives (0,0), with
		/// no Global fallback.
		/// </summary>
		public PointF GetElementLocation(string name)
		{
			string selectString = "/Skin/Element[@name=\"" + name + "\"]";
			XmlNode node = skinDocument.SelectSingleNode(selectString);
			if (node == null) {
				Logger.Error("Failed to find element: " + selectString);
				return new PointF(0, 0);
			}

			return ParseLocation(node);
		}

		/// <summary>
		/// Reads the named attribute instead of "location", and applies no variable substitution.
		/// </summary>
		public PointF GetElementLocation(string name, string attributeName)
		{
			string selectString = "/Skin/Element[@name=\"" + name + "\"]";
			XmlNode node = skinDocument.SelectSingleNode(selectString);
			if (node == null) {
				Logger.Error("Failed to find element: " + selectString);
				return new PointF(0, 0);
			}

			return ParseLocation(node, attributeName);
		}

		/// <summary>
		/// A miss returns 10x10 in percentage units, with no Global fallback.
		/// </summary>
		public SizeF GetElementSize(string name)
		{
			string selectString = "/Skin/Element[@name=\"" + name + "\"]";
			XmlNode node = skinDocument.SelectSingleNode(selectString);
			if (node == null) {
				Logger.Error("Failed to find element: " + selectString);
				return new SizeF(10, 10);
			}

			return ParseSize(node);
		}

		/// <summary>
		/// Falls back to the Global helper. The result is 0,0,100,100 when neither document defines
		/// the element.
		/// </summary>
		public RectangleF GetRelativeElementRectangle(string name)
		{
			RectangleF returnRect = new RectangleF(0, 0, 100, 100);
			string selectString = "/Skin/Element[@name=\"" + name + "\"]";
			XmlNode node = skinDocument.SelectSingleNode(selectString);

			if (node != null) {
				PointF loc = ParseLocation(node);
				SizeF size = ParseSize(node);
				returnRect = new RectangleF(loc, size);
			} else {
				if (this != globalSkinHelper) {
					returnRect = globalSkinHelper.GetRelativeElementRectangle(name);
				}
			}

			return returnRect;
		}

		/// <summary>
		/// Matches any child element of the named Element that carries the given name attribute.
		/// Returns the full 0-100 rectangle when nothing matches, with no Global fallback.
		/// </summary>
		public RectangleF GetRelativeSubElementRectangle(string element, string subelement)
		{
			RectangleF returnRect = new RectangleF(0, 0, 100, 100);
			string selectString = "/Skin/Element[@name=\"" + element + "\"]/*[@name=\"" + subelement + "\"]";
			XmlNode node = skinDocument.SelectSingleNode(selectString);

			if (node != null) {
				PointF loc = ParseLocation(node);
				SizeF size = ParseSize(node);
				returnRect = new RectangleF(loc, size);
			}

			return returnRect;
		}

		/// <summary>
		/// Defaults to 255 when the element or its alpha attribute is absent. The attribute is
		/// parsed with uint.Parse.
		/// </summary>
		public uint GetElementAlpha(string name)
		{
			uint alpha = 255;
			string selectString = "/Skin/Element[@name=\"" + name + "\"]";
			XmlNode node = skinDocument.SelectSingleNode(selectString);

			if (node != null && node.Attributes.GetNamedItem("alpha") != null) {
				alpha = uint.Parse(node.Attributes.GetNamedItem("alpha").InnerText);
			}
			return alpha;
		}

		/// <summary>
		/// For example, on a 1920x1200 screen, location "10,50" and size "25,10" give x=192, y=600,
		/// width=480, height=120. A miss returns 1x1 at the origin, with no fallback.
		/// </summary>
		public Rectangle GetActualElementRectangle(string name)
		{
			Rectangle returnRect = new Rectangle(0, 0, 1, 1);
			string selectString = "/Skin/Element[@name=\"" + name + "\"]";
			XmlNode node = skinDocument.SelectSingleNode(selectString);
			if (node != null) {
				PointF loc = ParseLocation(node);
				SizeF size = ParseSize(node);
				int x = (int)((screenSize.Width / 100.0) * loc.X);
				int y = (int)((screenSize.Height / 100.0) * loc.Y);
				int width = (int)((screenSize.Width / 100.0) * size.Width);
				int height = (int)((screenSize.Height / 100.0) * size.Height);
				returnRect = new Rectangle(x, y, width, height);
			}
			return returnRect;
		}

		/// <summary>
		/// Pixel size against the screen, used by RenderElement to size a new bitmap. Misses go to
		/// Global, and the result is 10x10 pixels if Global also lacks the element.
		/// </summary>
		public Size GetElementSizeActual(string name)
		{
			string selectString = "/Skin/Element[@name=\"" + name + "\"]";
			XmlNode node = skinDocument.SelectSingleNode(selectString);
			if (node == null) {
				if (this != globalSkinHelper) {
					return globalSkinHelper.GetElementSizeActual(name);
				} else {
					Logger.Error("Failed to find element: " + selectString);
					return new Size(10, 10);
				}
			}
			string sizeText = node.Attributes.GetNamedItem("size").InnerText;
			// If the size begins with an '@', replace embedded variables...
			if (sizeText[0] == '@') {
				foreach (string key in variables.Keys) {
					sizeText = sizeText.Replace(key, variables[key]);
				}
			}
			// Width is the text before the first comma and height the text after it, both parsed
			// with invariant culture and truncated to int.
			int width = (int)((screenSize.Width / 100.0) * float.Parse(sizeText.Substring(0, sizeText.IndexOf(",")).Trim(), NumberFormatInfo.InvariantInfo));
			int height = (int)((screenSize.Height / 100.0) * float.Parse(sizeText.Substring(sizeText.IndexOf(",") + 1).Trim(), NumberFormatInfo.InvariantInfo));
			return new System.Drawing.Size(width, height);
		}

		#endregion

		#region Helper Method
		/// <summary>
		/// Truncates each value to int. For example, X=50 on a 1920-wide screen gives 960.
		/// </summary>
		public static Rectangle GetDisplayRect(RectangleF relativeRect)
		{
			int x = (int)((screenSize.Width / 100.0) * relativeRect.X);
			int y = (int)((screenSize.Height / 100.0) * relativeRect.Y);
			int width = (int)((screenSize.Width / 100.0) * relativeRect.Width);
			int height = (int)((screenSize.Height / 100.0) * relativeRect.Height);

			return new Rectangle(x, y, width, height);
		}
		#endregion

		#region Round Rect
		/// <summary>
		/// Builds a clockwise path of four edges and four corner arcs of diameter 2*radius,
		/// starting at the top left. It fills first so the pen stroke is drawn over the fill edge.
		/// </summary>
		private void DrawRoundRect(Graphics g, Pen p, System.Drawing.Brush brush, float X, float Y, float width, float height, float radius)
		{
			System.Drawing.Drawing2D.GraphicsPath gp = new System.Drawing.Drawing2D.GraphicsPath();
			gp.AddLine(X + radius, Y, X + width - (radius * 2), Y);
			gp.AddArc(X + width - (radius * 2), Y, radius * 2, radius * 2, 270, 90);
			gp.AddLine(X + width, Y + radius, X + width, Y + height - (radius * 2));
			gp.AddArc(X + width - (radius * 2), Y + height - (radius * 2), radius * 2, radius * 2, 0, 90);
			gp.AddLine(X + width - (radius * 2), Y + height, X + radius, Y + height);
			gp.AddArc(X, Y + height - (radius * 2), radius * 2, radius * 2, 90, 90);
			gp.AddLine(X, Y + height - (radius * 2), X, Y + radius);
			gp.AddArc(X, Y, radius * 2, radius * 2, 180, 90);
			gp.CloseFigure();
			if (brush != null) {
				g.FillPath(brush, gp);
			}
			g.DrawPath(p, gp);
			gp.Dispose();
		}
		#endregion

		#region Utility methods for rending elements
		/// <summary>
		/// For '@' text, an int parameter wins. Otherwise the name without '@' is looked up in
		/// /Skin/NamedValues. If that node is missing too, the '@' text reaches float.Parse below,
		/// which throws FormatException.
		/// </summary>
		private float GetNamedFloat(string text, Hashtable parameters)
		{
			if (text[0] == '@') {
				if ((parameters.ContainsKey(text)) && (parameters[text] is int)) {
					int i = (int)parameters[text];
					return i;
				} else {
					// Object...
					string selectString = "/Skin/NamedValues/NamedValue[@name=\"" + text.Substring(1) + "\"]";
					XmlNode node = skinDocument.SelectSingleNode(selectString);
					if (node == null) {
						Logger.Error("Unable to find named value: " + selectString);
					} else {
						string location = node.Attributes.GetNamedItem("value").InnerText;
						return float.Parse(location, NumberFormatInfo.InvariantInfo);
					}
				}
			}
			return float.Parse(text.Trim(), NumberFormatInfo.InvariantInfo);
		}
		#endregion

		#region Rendering Methods
		/// <summary>
		/// All positions are percentages of the target image, not the screen. For example, on a
		/// 400x100 image, location "50,0" gives x=200.
		/// </summary>
		private void RenderText(Image image, System.Drawing.Graphics graphics, XmlNode node, Hashtable parameters)
		{
			PointF loc = ParseLocation(node, parameters);
			float x = (image.Width / 100f) * loc.X;
			float y = (image.Height / 100f) * loc.Y;

			SizeF size = ParseSize(node, parameters);
			float width = (image.Width / 100f) * size.Width;
			float height = (image.Height / 100f) * size.Height;

			string alignValue = "left";
			if (node.Attributes.GetNamedItem("align") != null) {
				alignValue = node.Attributes.GetNamedItem("align").InnerText;
			}
			string text = node.Attributes.GetNamedItem("text").InnerText;
			// Horizontal alignment defaults to left. A valign attribute with an unrecognised value
			// means Center, while no valign attribute means top.
			StringFormat format = StringFormat.GenericDefault;
			format.Alignment = StringAlignment.Near;
			if (alignValue.ToUpper() == "RIGHT") {
				format.Alignment = StringAlignment.Far;
			} else if (alignValue.ToUpper() == "CENTER") {
				format.Alignment = StringAlignment.Center;
			}

			format.LineAlignment = StringAlignment.Near;
			format.Trimming = StringTrimming.Character;
			if (node.Attributes.GetNamedItem("valign") != null) {
				string valignValue = node.Attributes.GetNamedItem("valign").InnerText;
				format.LineAlignment = StringAlignment.Center;
				if (valignValue.ToUpper() == "TOP") {
					format.LineAlignment = StringAlignment.Near;
				} else if (valignValue.ToUpper() == "BOTTOM") {
					format.LineAlignment = StringAlignment.Far;
				}
			}
			// The text is split on '+' and each part looked up as a parameter key. Found values
			// are joined with single spaces and unknown parts are dropped. For example,
			// "@title+@year" with "Movie" and 2010 gives "Movie 2010". Numbers use current-culture
			// ToString.
			if (text[0] == '@') {
				string newText = "";
				string[] vars = text.Split('+');
				foreach (string var in vars) {
					if (parameters.ContainsKey(var)) {
						// Not sure if this is the 'right' way to convert the strings...?
						string tStr = "";
						if (parameters[var] is int) {
							tStr = ((int) parameters[var]).ToString();
						} else if (parameters[var] is float) {
							tStr = ((float)parameters[var]).ToString();
						} else if (parameters[var] is double) {
							tStr = ((double)parameters[var]).ToString();
						} else if (parameters[var] is string) {
							tStr = (string)parameters[var];
						}

						if (newText != "") {
							newText += " ";
						}
						newText += tStr;
					}
				}
				text = newText;
			}

			// An '@' font name is replaced by the parameter value, which must be a string, when
			// the key is present. Otherwise the literal name is looked up.
			string fontName = node.Attributes.GetNamedItem("font").InnerText;
			// ALS-1117 Can't translate strings bound to variables because DataBinders.xml wasn't part of the translation process
			// The translation process should be fixed to do entire XML's and not specific sections...
			if (fontName[0] == '@') {
				if (parameters.ContainsKey(fontName)) {
					fontName = (string)parameters[fontName];
				}
			}

			// Check after we do the replacement (in case the replacement contains the word "Time")			
			if (languageServices != null) {
				// Translation runs on the substituted text, so bound values pass through
				// LanguageServices too.
				text = languageServices.GetTranslation(text);
			}
			// Single line by default. Only wrap="true" allows word wrapping, trimmed with a word
			// ellipsis.
			format.FormatFlags |= StringFormatFlags.NoWrap;
			if ((node.Attributes.GetNamedItem("wrap") != null) && (node.Attributes.GetNamedItem("wrap").InnerText == "true")) {
				format.FormatFlags &= ~StringFormatFlags.NoWrap;
				format.Trimming = StringTrimming.EllipsisWord;
			}
			Font font = GetNamedFont(fontName);

			// Handle outlining if necessary...?
			if (node.Attributes.GetNamedItem("borderColor") != null) {
				string colorName = node.Attributes.GetNamedItem("borderColor").InnerText;
				colorName = CheckForCustomColor(colorName);
				Brush brush = new SolidBrush(GetColor(colorName));
				brush = new SolidBrush(GetColor(colorName));
				// outlineWidth is in pixels, not percent. The text is stamped at the eight
				// surrounding offsets before the main text is drawn on top.
				int outlineWidth = int.Parse(node.Attributes.GetNamedItem("outlineWidth").InnerText);
				graphics.DrawString(text, font, brush, new RectangleF(x - outlineWidth, y - outlineWidth, width, height), format);
				graphics.DrawString(text, font, brush, new RectangleF(x, y - outlineWidth, width, height), format);
				graphics.DrawString(text, font, brush, new RectangleF(x + outlineWidth, y - outlineWidth, width, height), format);
				graphics.DrawString(text, font, brush, new RectangleF(x + outlineWidth, y, width, height), format);
				graphics.DrawString(text, font, brush, new RectangleF(x + outlineWidth, y + outlineWidth, width, height), format);
				graphics.DrawString(text, font, brush, new RectangleF(x, y + outlineWidth, width, height), format);
				graphics.DrawString(text, font, brush, new RectangleF(x - outlineWidth, y + outlineWidth, width, height), format);
				graphics.DrawString(text, font, brush, new RectangleF(x - outlineWidth, y, width, height), format);
			}
			RectangleF rect = new RectangleF(x, y, width, height);
			// The brush comes from the per-font cache, so a gradient keeps the rectangle of the
			// first text drawn with this font name.
			graphics.DrawString(text, font, GetNamedFontBrush(fontName, rect), rect, format);
		}

		private Brush GetDescribedBrush(string description)
		{
			return null;
		}

		/// <summary>
		/// Ignores the parameter table. Endpoints come from location1 and location2 as percentages
		/// of the image, while width and borderWidth are pixels.
		/// </summary>
		private void RenderLine(Image image, System.Drawing.Graphics graphics, XmlNode node, Hashtable parameters)
		{
			PointF loc = ParseLocation(node, "location1");
			float x1 = (image.Width / 100f) * loc.X;
			float y1 = (image.Height / 100f) * loc.Y;
			PointF loc2 = ParseLocation(node, "location2");
			float x2 = (image.Width / 100f) * loc2.X;
			float y2 = (image.Height / 100f) * loc2.Y;

			string color = node.Attributes.GetNamedItem("color").InnerText;
			color = CheckForCustomColor(color);
			if ((node.Attributes.GetNamedItem("borderColor") != null) && (node.Attributes.GetNamedItem("borderWidth") != null)) {
				string borderColor = node.Attributes.GetNamedItem("borderColor").InnerText;
				borderColor = CheckForCustomColor(borderColor);
				// The border line is drawn first, with a pen of 2*(borderWidth+width), and the
				// main line goes over it. For example, width 2 and borderWidth 1 give a 6 px
				// border pen, so 2 px shows on each side.
				float borderSize = float.Parse(node.Attributes.GetNamedItem("borderWidth").InnerText, NumberFormatInfo.InvariantInfo);
				borderSize += float.Parse(node.Attributes.GetNamedItem("width").InnerText, NumberFormatInfo.InvariantInfo);
				graphics.DrawLine(new Pen(GetColor(borderColor), borderSize * 2), x1, y1, x2, y2);
			}
			// "Transparent" skips only the main line. A border, if defined, is still drawn.
			if (color != "Transparent") {
				graphics.DrawLine(new Pen(GetColor(color), float.Parse(node.Attributes.GetNamedItem("width").InnerText, NumberFormatInfo.InvariantInfo)), x1, y1, x2, y2);
			}
		}

		/// <summary>
		/// Position and size may bind '@' parameters. fillColor is a color, a Colors entry name, or
		/// a gradient written as Mode:Color1-Color2.
		/// </summary>
		private void RenderRect(Image image, System.Drawing.Graphics graphics, XmlNode node, Hashtable parameters)
		{
			PointF loc = ParseLocation(node, parameters);
			float x = (image.Width / 100f) * loc.X;
			float y = (image.Height / 100f) * loc.Y;

			SizeF size = ParseSize(node, parameters);
			float width = (image.Width / 100f) * size.Width;
			float height = (image.Height / 100f) * size.Height;

			string colorName = node.Attributes.GetNamedItem("fillColor").InnerText;
			colorName = CheckForCustomColor(colorName);
			if (colorName != "Transparent") {
				// For "Vertical:#000000-#FFFFFF", the mode is Vertical, c1 is the text between ':'
				// and the next '-', and c2 is everything after the first '-'. A prefix other than
				// Vertical, Forward or Backward gives Horizontal.
				if (colorName.IndexOf(":") != -1) {
					// Gradient Fill
					LinearGradientMode mode = LinearGradientMode.Horizontal;
					if (colorName.StartsWith("Vertical")) {
						mode = LinearGradientMode.Vertical;
					} else if (colorName.StartsWith("Forward")) {
						mode = LinearGradientMode.ForwardDiagonal;
					} else if (colorName.StartsWith("Backward")) {
						mode = LinearGradientMode.BackwardDiagonal;
					}
					string color1 = colorName.Substring(colorName.IndexOf(":") + 1);
					Color c1 = GetColor(color1.Substring(0, color1.IndexOf("-")));
					Color c2 = GetColor(colorName.Substring(colorName.IndexOf("-") + 1));
					Brush brush = new LinearGradientBrush(new RectangleF(x, y, width, height), c1, c2, mode);
					graphics.FillRectangle(brush, x, y, width, height);
				} else {
					Brush brush = new SolidBrush(GetColor(colorName));
					graphics.FillRectangle(brush, x, y, width, height);
				}
			}

			if (node.Attributes.GetNamedItem("borderColor") != null) {
				string borderColorName = node.Attributes.GetNamedItem("borderColor").InnerText;
				borderColorName = CheckForCustomColor(borderColorName);
				// The border width is a percentage of the image width, truncated. For example,
				// "0.5" on a 400 px wide image gives a 2 px pen.
				var borderWidthFloat = image.Width / 100f * float.Parse(node.Attributes.GetNamedItem("borderWidth").InnerText, NumberFormatInfo.InvariantInfo);
				var borderWidth = (int) borderWidthFloat;
				graphics.DrawRectangle(new Pen(GetColor(borderColorName), borderWidth), x, y, width, height);
			}
		}

		/// <summary>
		/// Same layout and color rules as RenderRect. A full 0-360 pie fills the ellipse, and a
		/// full arc draws its border.
		/// </summary>
		private void RenderEllipse(Image image, System.Drawing.Graphics graphics, XmlNode node, Hashtable parameters)
		{
			PointF loc = ParseLocation(node, parameters);
			float x = (image.Width / 100f) * loc.X;
			float y = (image.Height / 100f) * loc.Y;

			SizeF size = ParseSize(node, parameters);
			float width = (image.Width / 100f) * size.Width;
			float height = (image.Height / 100f) * size.Height;

			string colorName = node.Attributes.GetNamedItem("fillColor").InnerText;
			colorName = CheckForCustomColor(colorName);
			if (colorName != "Transparent") {
				if (colorName.IndexOf(":") != -1) {
					// Gradient Fill
					LinearGradientMode mode = LinearGradientMode.Horizontal;
					if (colorName.StartsWith("Vertical")) {
						mode = LinearGradientMode.Vertical;
					} else if (colorName.StartsWith("Forward")) {
						mode = LinearGradientMode.ForwardDiagonal;
					} else if (colorName.StartsWith("Backward")) {
						mode = LinearGradientMode.BackwardDiagonal;
					}
					string color1 = colorName.Substring(colorName.IndexOf(":") + 1);
					Color c1 = GetColor(color1.Substring(0, color1.IndexOf("-")));
					Color c2 = GetColor(colorName.Substring(colorName.IndexOf("-") + 1));
					Brush brush = new LinearGradientBrush(new RectangleF(x, y, width, height), c1, c2, mode);
					graphics.FillPie(brush, x, y, width, height, 0, 360);
				} else {
					Brush brush = new SolidBrush(GetColor(colorName));
					graphics.FillPie(brush, x, y, width, height, 0, 360);
				}
			}

			if (node.Attributes.GetNamedItem("borderColor") != null) {
				string borderColorName = node.Attributes.GetNamedItem("borderColor").InnerText;
				borderColorName = CheckForCustomColor(borderColorName);
				var borderWidthFloat = image.Width / 100f * float.Parse(node.Attributes.GetNamedItem("borderWidth").InnerText, NumberFormatInfo.InvariantInfo);
				var borderWidth = (int) borderWidthFloat;
				graphics.DrawArc(new Pen(GetColor(borderColorName), borderWidth), x, y, width, height, 0, 360);
			}
		}

		/// <summary>
		/// Get the current path to the resources directory.  This should be used along w/
		/// the RenderImage methods so that those images can be shared private to individual setups.
		/// </summary>
		/// <returns></returns>
		public string GetResourceDirectory() {
			// Holds the skin file's directory including the trailing backslash, or the empty
			// string when the path had none.
			return resourceDirectory;
		}

		/// <summary>
		/// Load the specified image and convert it to the proper format.
		/// </summary>
		/// <param name="filename">The path to the image to load.  If the file doesn't exist
		/// at that path, also check the resources directory for the same name.</param>
		/// <returns></returns>
		public Image LoadImage(string filename)
		{
			// The name is first tried inside resourceDirectory and then as given. Null is returned
			// when neither file exists or any step throws.
			Image tmpImg = null;
			try {
				if (File.Exists(resourceDirectory + filename)) {
					filename = resourceDirectory + filename;
				}
				if (File.Exists(filename)) {
					// The file is read into memory and closed; GDI+ keeps the memory stream for the
					// image's lifetime.
					FileStream s = new FileStream(filename, FileMode.Open, FileAccess.Read);
					// Embedded color management is turned off (false) for the decoded image.
					tmpImg = Image.FromStream(new MemoryStream(new BinaryReader(s).ReadBytes((int)s.Length)), false);
					s.Close();
					s.Dispose();
				}
			} catch (Exception e) {
				Logger.Debug("Unexpected error in LoadImage (" + filename + "): " + e.ToString());
			}
			return tmpImg;
		}
		private static int count300 = 0;
		/// <summary>
		/// Takes one of two paths. '@' sources come from the parameter table, either as an Image or
		/// a callback. Literal sources are files under resourceDirectory, cached in imageCache.
		/// </summary>
		private void RenderImage(Image image, System.Drawing.Graphics graphics, XmlNode node, Hashtable parameters)
		{
			PointF loc = ParseLocation(node, parameters);
			float x = (image.Width / 100f) * loc.X;
			float y = (image.Height / 100f) * loc.Y;

			SizeF size = ParseSize(node, parameters);
			float width = (image.Width / 100f) * size.Width;
			float height = (image.Height / 100f) * size.Height;

			bool keepAspect = false;
			if ((node.Attributes.GetNamedItem("fixedAspectRatio") != null) && (node.Attributes.GetNamedItem("fixedAspectRatio").InnerText == "true")) {
				keepAspect = true;
			}
			string filename = node.Attributes.GetNamedItem("source").InnerText;
			// An '@' source whose key is absent draws nothing.
			if (filename[0] == '@') {
				// Load an image, subscribing to a callback to populate the image.
				if (parameters.ContainsKey(filename)) {
					Image tImage = null;
					// This is a bit of hack for some callbacks that use this, were they don't need an image with caching,
					// but they need to return an image of a particular type.  Return the literal image, otherwise
					// we'll load the callback and treat it like one....
					if ((parameters.ContainsKey(filename)) && (parameters[filename] is Image)) {
						tImage = (Image)parameters[filename];
					} else {
						// Call the callback to get the actual image...
						try {
							// When fixedAspectRatio is set, "@fixedAspectRatioBool" is written
							// into the caller's table before the callback runs. The entry stays
							// there for later nodes and later renders that use the same table.
							if (parameters[filename] != null && parameters[filename] is IGetImageCallback) {
								if (keepAspect)
									parameters["@fixedAspectRatioBool"] = true;
								tImage = ((IGetImageCallback)parameters[filename]).GetImage(parameters, filename, (int)width,
									(int)height);
								// If the image doesn't exist, fill the space with transparent data..
								if (tImage != null) {
									if (tImage.Width < width || tImage.Height < height) {
										// fill with transparent
										graphics.FillRectangle(Brushes.Transparent, new Rectangle((int)x, (int)y, (int)width, (int)height));
									}
								}
							}
						} catch (Exception e) {
							Logger.Debug("Unexpected error in GetImage() callback (" + filename + "): " + e.ToString());
						}
					}

					// Render the image to the target...
					if (tImage != null) {
						try {
							// Fits the image inside the box. For example, a 400x400 image in a
							// 200x100 box has aspect 1: height 200 exceeds 100, so the image
							// becomes 100x100 with dx=50 and dy=0. align left or right then sets
							// dx to 0 or 100.
							if (keepAspect) {
								// We need to 'fit' this image to the exact aspect ratio
								float aspect = (float)tImage.Height / (float)tImage.Width;
								int tempWidth = (int)width;
								int tempHeight = (int)(width * aspect);
								if (tempHeight > height) {
									tempHeight = (int)height;
									tempWidth = (int)(tempHeight / aspect);
								}

								int dx = 0;
								if (tempWidth < width) {
									dx = (int)((width - tempWidth) / 2);
								}
								int dy = 0;
								if (tempHeight < height) {
									dy = (int)((height - tempHeight) / 2);
								}

								// Adjust the image placement according to it's valign/align
								if (node.Attributes.GetNamedItem("valign") != null) {
									if (node.Attributes.GetNamedItem("valign").InnerText.ToLower() == "top") {
										dy = 0;
									} else if (node.Attributes.GetNamedItem("valign").InnerText.ToLower() == "bottom") {
										dy = (int)(height - tempHeight);
									}
								}
								if (node.Attributes.GetNamedItem("align") != null) {
									if (node.Attributes.GetNamedItem("align").InnerText.ToLower() == "left") {
										dx = 0;
									} else if (node.Attributes.GetNamedItem("align").InnerText.ToLower() == "right") {
										dx = (int)(width - tempWidth);
									}
								}

								x += dx;
								y += dy;
								width = tempWidth;
								height = tempHeight;
							}
							if (tImage != null) {
								graphics.DrawImage(tImage, x, y, width, height);
							}
						} catch (Exception e) {
							Logger.Error("Unexpected error in DrawImage: " + e.Message);
						}
					}
				}
			} else {
				// The file path honours fixedAspectRatio but always centres the image; align and
				// valign are read only on the parameter path.
				string name = "FILE://" + filename;
				Image tImage = null;

				if (imageCache.ContainsKey(name)) {
					tImage = imageCache[name];
					// ALS-1060: Cache failed loads so we don't keep trying over and over again...
					if (tImage == null) {
						return;
					}
				} else {
					// A missing file is cached as null, so later renders of the same source return
					// at once.
					string tm = resourceDirectory + filename;
					if (!File.Exists(tm)) {
						Logger.Debug("Unable to RenderImage(): " + tm);
						imageCache[name] = null;
						return;
					}
					tImage = LoadImage(tm);
					imageCache[name] = tImage;
					if (tImage == null) {
						Logger.Debug("Unable to RenderImage(@2): " + tm);
						imageCache[name] = null;
						return;
					}
				}
				if (keepAspect) {
					// We need to 'fit' this image to the exact aspect ratio
					float aspect = (float)tImage.Height / (float)tImage.Width;
					int tempWidth = (int)width;
					int tempHeight = (int)(width * aspect);
					if (tempHeight > height) {
						tempHeight = (int)height;
						tempWidth = (int)(tempHeight / aspect);
					}

					int dx = 0;
					if (tempWidth < width) {
						dx = (int)((width - tempWidth) / 2);
					}
					int dy = 0;
					if (tempHeight < height) {
						dy = (int)((height - tempHeight) / 2);
					}

					x += dx;
					y += dy;
					width = tempWidth;
					height = tempHeight;
				}
				if (tImage != null) {
					graphics.DrawImage(tImage, x, y, width, height);
				}
			}
		}

		/// <summary>
		/// borderColor and fillColor are both required, and there is no Transparent shortcut.
		/// "Transparent" resolves through GetColor to the Color.Transparent property.
		/// </summary>
		private void RenderRoundedRect(Image image, System.Drawing.Graphics graphics, XmlNode node, Hashtable parameters)
		{
			PointF loc = ParseLocation(node, parameters);
			float x = (image.Width / 100f) * loc.X;
			float y = (image.Height / 100f) * loc.Y;

			SizeF size = ParseSize(node, parameters);
			float width = (image.Width / 100f) * size.Width;
			float height = (image.Height / 100f) * size.Height;

			// ALS-1278: radius is now relative to the Screen height...
			float radius = (screenSize.Height / 100f) * GetNamedFloat(node.Attributes.GetNamedItem("radius").InnerText, parameters);

			int borderWidth = 0;
			if (node.Attributes.GetNamedItem("borderWidth") != null) {
				string bw = node.Attributes.GetNamedItem("borderWidth").InnerText;
				// "1px" to "5px" are literal pixels. Any other value is a percentage of the image
				// width, resolved through GetNamedFloat, so it may be '@' bound.
				if (bw == "1px") {
					borderWidth = 1;
				} else if (bw == "2px") {
					borderWidth = 2;
				} else if (bw == "3px") {
					borderWidth = 3;
				} else if (bw == "4px") {
					borderWidth = 4;
				} else if (bw == "5px") {
					borderWidth = 5;
				} else {
					borderWidth = (int)(image.Width / 100f * GetNamedFloat(bw, parameters));
				}
			}

			// Now for the border brush...
			Brush borderBrush = null;
			string borderColorName = node.Attributes.GetNamedItem("borderColor").InnerText;
			borderColorName = CheckForCustomColor(borderColorName);
			if (borderColorName.IndexOf(":") != -1) {
				// Gradient Fill
				LinearGradientMode mode = LinearGradientMode.Horizontal;
				if (borderColorName.StartsWith("Vertical")) {
					mode = LinearGradientMode.Vertical;
				} else if (borderColorName.StartsWith("Forward")) {
					mode = LinearGradientMode.ForwardDiagonal;
				} else if (borderColorName.StartsWith("Backward")) {
					mode = LinearGradientMode.BackwardDiagonal;
				}
				string color1 = borderColorName.Substring(borderColorName.IndexOf(":") + 1);
				Color c1 = GetColor(color1.Substring(0, color1.IndexOf("-")));
				Color c2 = GetColor(borderColorName.Substring(borderColorName.IndexOf("-") + 1));
				// The gradient rectangle is widened by borderWidth on every side, so the gradient
				// spans the stroke as well as the fill.
				borderBrush = new LinearGradientBrush(new Rectangle((int)(x - borderWidth), (int)(y - borderWidth), (int)(width + (borderWidth * 2)), (int)(height + (borderWidth * 2))), c1, c2, mode);
			} else {
				borderBrush = new SolidBrush(GetColor(borderColorName));
			}

			Brush fillBrush = null;
			string colorName = node.Attributes.GetNamedItem("fillColor").InnerText;
			colorName = CheckForCustomColor(colorName);
			if (colorName.IndexOf(":") != -1) {
				// Gradient Fill
				LinearGradientMode mode = LinearGradientMode.Horizontal;
				if (colorName.StartsWith("Vertical")) {
					mode = LinearGradientMode.Vertical;
				} else if (colorName.StartsWith("Forward")) {
					mode = LinearGradientMode.ForwardDiagonal;
				} else if (colorName.StartsWith("Backward")) {
					mode = LinearGradientMode.BackwardDiagonal;
				}
				string color1 = colorName.Substring(colorName.IndexOf(":") + 1);
				Color c1 = GetColor(color1.Substring(0, color1.IndexOf("-")));
				Color c2 = GetColor(colorName.Substring(colorName.IndexOf("-") + 1));
				fillBrush = new LinearGradientBrush(new Rectangle((int)(x - borderWidth), (int)(y - borderWidth), (int)(width + (borderWidth * 2)), (int)(height + (borderWidth * 2))), c1, c2, mode);
			} else {
				fillBrush = new SolidBrush(GetColor(colorName));
			}

			DrawRoundRect(graphics, new Pen(borderBrush, borderWidth), fillBrush, x, y, width, height, radius);
		}

		/// <summary>
		/// Walks child nodes in document order, so later nodes paint over earlier ones. Each node
		/// is first tested against its visible attribute.
		/// </summary>
		private void RenderElementNodes(Bitmap image, Graphics graphics, XmlNodeList nodeList, Hashtable parameters)
		{
			for (int index = 0; index < nodeList.Count; index++) {
				XmlNode node = nodeList[index];
				bool shouldDraw = true;
				if ((node.Attributes != null) && (node.Attributes.GetNamedItem("visible") != null)) {
					string visibleCondition = node.Attributes.GetNamedItem("visible").InnerText;
					if (visibleCondition == "false") {
						shouldDraw = false;
					} else if ((visibleCondition[0] == '@') || ((visibleCondition[0] == '!') && (visibleCondition[1] == '@'))) {
						string[] visibilities = visibleCondition.Split('+');
						foreach (string visibility in visibilities) {
							visibleCondition = visibility;

							// Handle potential not or comparitive operators...
							bool notOp = false;
							if (visibleCondition[0] == '!') {
								notOp = true;
								visibleCondition = visibleCondition.Substring(1);
							}
							string comparitiveObject = null;
							// "@mode=Movie" compares the string parameter with the text after the
							// first '='. A leading '!' inverts both the equality test and the
							// boolean test.
							if (visibleCondition.Contains("=")) {
								string[] temp = visibleCondition.Split('=');
								visibleCondition = temp[0];
								comparitiveObject = temp[1];
							}

							// A key absent from the parameters never hides the node. A value that
							// is neither a bool nor, when compared, a string counts as present and
							// leaves it visible.
							if (parameters.ContainsKey(visibleCondition)) {
								if (comparitiveObject != null) {
									if (parameters[visibleCondition] is string) {
										if ((!notOp && (string)parameters[visibleCondition] != comparitiveObject) || (notOp && (string)parameters[visibleCondition] == comparitiveObject)) {
											shouldDraw = false;
										}
									}
								} else {
									if (parameters[visibleCondition] is bool) {
										if ((!notOp && !((bool)parameters[visibleCondition])) || (notOp && (bool)parameters[visibleCondition])) {
											shouldDraw = false;
										}
									} else {
										// Just test for existance;
									}
								}
							}
						}
					}
				}

				if (shouldDraw) {
					// If the node has an attribute named visible and the visible's value is '@'+ a key that's defined
					// and the value of the parameter is 'false' or is null (not defined) don't draw this node...
					// if it's not '@' it will be overridden @ render time...
					switch (node.Name) {
						case "Rect":
							RenderRect(image, graphics, node, parameters);
							break;
						case "Image":
							RenderImage(image, graphics, node, parameters);
							break;
						case "Text":
							RenderText(image, graphics, node, parameters);
							break;
						case "Line":
							RenderLine(image, graphics, node, parameters);
							break;
						case "Ellipse":
							RenderEllipse(image, graphics, node, parameters);
							break;
						case "RoundedRect":
							RenderRoundedRect(image, graphics, node, parameters);
							break;
						case "If":
							// The condition has the form "@key=value" and is compared with the
							// parameter's ToString. Anything that does not split into exactly two
							// non-empty parts is ignored. A match renders the children recursively
							// with the same parameters and visibility rules.
							string condition = node.Attributes["condition"].InnerText;
							if (condition.StartsWith("@")) {
								string[] parts = condition.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
								if (parts.Length == 2) {
									string name = parts[0];
									string value = parts[1];
									if (parameters.ContainsKey(name)) {
										string objectName = parameters[name].ToString();
										if (objectName == value) {
											RenderElementNodes(image, graphics, node.ChildNodes, parameters);
										}
									}
								}
							}
							break;
						default:
							// Not yet supported; nothing to do
							break;
					}
				}
			}
		}

		/// <summary>
		/// With a null image, a bitmap is created at the element's pixel size, which may come from
		/// Global. The same bitmap is returned after drawing.
		/// </summary>
		public Bitmap RenderElement(Bitmap image, string name, Hashtable parameters)
		{
			if (image == null) {
				// Create default bitmap
				Size size = GetElementSizeActual(name);
				image = new Bitmap(size.Width, size.Height);
			}
			System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(image);
			graphics.SmoothingMode = SmoothingMode.AntiAlias;
			graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

			// Handle the callback in here...
			if (parameters.ContainsKey("@callbackOnRender")) {
				if (parameters["@callbackOnRender"] is IUpdateOnRenderElement) {
					((IUpdateOnRenderElement)parameters["@callbackOnRender"]).UpdateOnRenderElement(parameters);
				}
				// The key is removed after the first call, so the callback runs once even when the
				// render is handed on to the Global helper.
				parameters.Remove("@callbackOnRender");
			}

			XmlNode node = GetElementNode(name);
			// Clearing happens only when clearBeforeRender is exactly "true". Otherwise new
			// drawing is composited over the bitmap's existing pixels.
			if (node != null && node.Attributes.GetNamedItem("clearBeforeRender") != null && node.Attributes.GetNamedItem("clearBeforeRender").InnerText == "true") {
				// DNF-672: Add support for not clearing before rendering (Like sleep timer's text)
				// well, this has been kind of backwards for a while so don't clear if it's not explicitly set to true
				graphics.Clear(Color.Transparent);
			}
			if (node != null) {
				RenderElementNodes(image, graphics, node.ChildNodes, parameters);
			}

			graphics.Dispose();

			// The Graphics is disposed before the hand-off, and Global draws on the same bitmap
			// with its own Graphics. If Global also lacks the element, the bitmap comes back
			// undrawn.
			if (node == null && this != globalSkinHelper) {
				return globalSkinHelper.RenderElement(image, name, parameters);
			}
			                 
			return image;
		}
		#endregion

		#region Color Utility Method
		/// <summary>
		/// "#RRGGBB" gives an opaque color, and any other '#' string is read as "#AARRGGBB". For
		/// example, "#80FF0000" is red at alpha 128. Other text is a Color property name.
		/// </summary>
		public Color GetColor(string colorName)
		{
			if (colorName[0] == '#') {
				// This is a real hex value
				if (colorName.Length == 7) {
					// No Alpha channel specified
					int red = int.Parse(colorName.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
					int green = int.Parse(colorName.Substring(3, 2), System.Globalization.NumberStyles.HexNumber);
					int blue = int.Parse(colorName.Substring(5, 2), System.Globalization.NumberStyles.HexNumber);
					return Color.FromArgb(red, green, blue);
				}
				// Alpha channel specified
				int alpha = int.Parse(colorName.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
				int red2 = int.Parse(colorName.Substring(3, 2), System.Globalization.NumberStyles.HexNumber);
				int green2 = int.Parse(colorName.Substring(5, 2), System.Globalization.NumberStyles.HexNumber);
				int blue2 = int.Parse(colorName.Substring(7, 2), System.Globalization.NumberStyles.HexNumber);
				return Color.FromArgb(alpha, red2, green2, blue2);
			}
			// Named color value like "AntiqueWhite"
			Color color = Color.White;
			// The reflection lookup is case-sensitive on exact names such as "AntiqueWhite". An
			// unknown name returns White.
			PropertyInfo prop = color.GetType().GetProperty(colorName);
			if (prop == null)
				return Color.White;

			return (Color)prop.GetValue(null, null);
		}
		#endregion

		#region Utility Methods
		/// <summary>
		/// Splits "x,y" at the first comma and parses both parts with invariant culture. It does no
		/// variable or parameter substitution.
		/// </summary>
		private PointF ParseLocation(XmlNode node, string attributeName)
		{
			string location = node.Attributes.GetNamedItem(attributeName).InnerText;
			string xLoc = location.Substring(0, location.IndexOf(",")).Trim();
			string yLoc = location.Substring(location.IndexOf(",") + 1).Trim();
			float x = float.Parse(xLoc, NumberFormatInfo.InvariantInfo);
			float y = float.Parse(yLoc, NumberFormatInfo.InvariantInfo);
			return new PointF(x, y);
		}

		private PointF ParseLocation(XmlNode node)
		{
			string location = node.Attributes.GetNamedItem("location").InnerText;
			// For example, with variable "@left" set to "10", the text "@left,20" becomes "10,20"
			// before parsing.
			if (location[0] == '@') {
				foreach (string key in variables.Keys) {
					location = location.Replace(key, variables[key]);
				}
			}
			string xLoc = location.Substring(0, location.IndexOf(",")).Trim();
			string yLoc = location.Substring(location.IndexOf(",") + 1).Trim();
			float x = float.Parse(xLoc, NumberFormatInfo.InvariantInfo);
			float y = float.Parse(yLoc, NumberFormatInfo.InvariantInfo);
			return new PointF(x, y);
		}

		/// <summary>
		/// Each coordinate is taken separately. An '@' token reads a float, double or int
		/// parameter, and a missing key or any other type gives 0. The variables dictionary is not
		/// used here.
		/// </summary>
		private PointF ParseLocation(XmlNode node, Hashtable args)
		{
			string location = node.Attributes.GetNamedItem("location").InnerText;
			string xLoc = location.Substring(0, location.IndexOf(",")).Trim();
			string yLoc = location.Substring(location.IndexOf(",") + 1).Trim();
			float x = 0;
			if (xLoc[0] == '@') {
				if (args.ContainsKey(xLoc) && args[xLoc] is float) {
					x = (float)args[xLoc];
				} else if (args.ContainsKey(xLoc) && args[xLoc] is double) {
					x = (float)((double)args[xLoc]);
				} else if (args.ContainsKey(xLoc) && args[xLoc] is int) {
					x = (int)args[xLoc];
				}
			} else {
				x = float.Parse(xLoc, NumberFormatInfo.InvariantInfo);
			}
			float y = 0;
			if (yLoc[0] == '@') {
				if (args.ContainsKey(yLoc) && args[yLoc] is float) {
					y = (float)args[yLoc];
				} else if (args.ContainsKey(yLoc) && args[yLoc] is double) {
					y = (float)((double)args[yLoc]);
				} else if (args.ContainsKey(yLoc) && args[yLoc] is int) {
					y = (int)args[yLoc];
				}
			} else {
				y = float.Parse(yLoc, NumberFormatInfo.InvariantInfo);
			}
			return new PointF(x, y);
		}

		private SizeF ParseSize(XmlNode node)
		{
			string size = node.Attributes.GetNamedItem("size").InnerText;
			// Applies the same variable substitution as ParseLocation(node), and so does the pixel
			// calculation in GetElementSizeActual.
			if (size[0] == '@') {
				foreach (string key in variables.Keys) {
					size = size.Replace(key, variables[key]);
				}
			}
			float width = float.Parse(size.Substring(0, size.IndexOf(",")).Trim(), NumberFormatInfo.InvariantInfo);
			float height = float.Parse(size.Substring(size.IndexOf(",") + 1).Trim(), NumberFormatInfo.InvariantInfo);
			return new SizeF(width, height);
		}

		/// <summary>
		/// Mirrors the parameter form of ParseLocation, with '@' width or height taken from the
		/// table and 0 when unresolved.
		/// </summary>
		private SizeF ParseSize(XmlNode node, Hashtable args)
		{
			string size = node.Attributes.GetNamedItem("size").InnerText;
			string xLoc = size.Substring(0, size.IndexOf(",")).Trim();
			string yLoc = size.Substring(size.IndexOf(",") + 1).Trim();
			float x = 0;
			if (xLoc[0] == '@') {
				if (args.ContainsKey(xLoc) && args[xLoc] is float) {
					x = (float)args[xLoc];
				} else if (args.ContainsKey(xLoc) && args[xLoc] is double) {
					x = (float)((double)args[xLoc]);
				} else if (args.ContainsKey(xLoc) && args[xLoc] is int) {
					x = (int)args[xLoc];
				}
			} else {
				x = float.Parse(xLoc, NumberFormatInfo.InvariantInfo);
			}
			float y = 0;
			if (yLoc[0] == '@') {
				if (args.ContainsKey(yLoc) && args[yLoc] is float) {
					y = (float)args[yLoc];
				} else if (args.ContainsKey(yLoc) && args[yLoc] is double) {
					y = (float)((double)args[yLoc]);
				} else if (args.ContainsKey(yLoc) && args[yLoc] is int) {
					y = (int)args[yLoc];
				}
			} else {
				y = float.Parse(yLoc, NumberFormatInfo.InvariantInfo);
			}
			return new SizeF(x, y);
		}
		#endregion

		#region XML based methods
		/// <summary>
		/// Exposes the Colors lookup so callers can resolve a skin color name to the color text
		/// GetColor expects.
		/// </summary>
		public string GetNamedColorText(string color)
		{
			return CheckForCustomColor(color);
		}

		/// <summary>
		/// Put in place to do special string Color lookups... 
		/// What we really need to do is always lookup the Color in the skin and define a custom color scheme for them.
		/// </summary>
		/// <returns></returns>
		private string CheckForCustomColor(string color)
		{
			// Looks in /Skin/Colors here, then in Global. If neither defines the name, the input
			// is returned unchanged. Only one level is resolved, so an entry's value is not looked
			// up again.
			string selectString = "/Skin/Colors/Color[@name=\"" + color + "\"]";
			XmlNode node = skinDocument.SelectSingleNode(selectString);
			if (node == null) {
				if (this != globalSkinHelper) {
					return globalSkinHelper.CheckForCustomColor(color);
				}
			}
			if (node != null)
				return node.Attributes["color"].InnerText;

			return color;
		}

		public Brush GetNamedFontBrush(string name, RectangleF rect) {
			// A miss in this document delegates to Global, which caches the brush there. The
			// Brushes.White returned when Global also lacks the font is not cached.
			if (!fontBrushCache.ContainsKey(name)) {
				string selectString = "/Skin/Fonts/Font[@name=\"" + name + "\"]";
				XmlNode node = skinDocument.SelectSingleNode(selectString);
				if (node == null) {
					// If the XML file chosen doesn't have a font we're looking for, instead of hard coding a color here,
					// we should just ask Global.XML for it and use it instead.  This is so there is a default color in here but it
					// can be overridden.  This is necessary because of the fact that we allow people to pick an XML based on
					// what's connected and that XML may not have defines for all the colors we're looking for.
					// Perhaps eventually we would define a better way to multi-resolution a customizable skin
					if (this != globalSkinHelper) {
						return globalSkinHelper.GetNamedFontBrush(name, rect);
					} else {
						Logger.Error("Unable to find brush node: " + selectString);
						return Brushes.White;
					}
				}

				string colorName = "White";
				if (node.Attributes.GetNamedItem("color") != null) {
					colorName = node.Attributes.GetNamedItem("color").InnerText;
				}
				colorName = CheckForCustomColor(colorName);
				if (colorName.Contains(":")) {
					// For a zero-width rectangle, a gradient font caches Brushes.Transparent, and
					// that text stays invisible until the caches are disposed.
					if (rect.Width == 0) {
						fontBrushCache[name] = Brushes.Transparent;
					} else {
						LinearGradientMode mode = LinearGradientMode.Horizontal;
						if (colorName.StartsWith("Vertical")) {
							mode = LinearGradientMode.Vertical;
						} else if (colorName.StartsWith("Forward")) {
							mode = LinearGradientMode.ForwardDiagonal;
						} else if (colorName.StartsWith("Backward")) {
							mode = LinearGradientMode.BackwardDiagonal;
						}
						string color1 = colorName.Substring(colorName.IndexOf(":") + 1);
						Color c1 = GetColor(color1.Substring(0, color1.IndexOf("-")));
						Color c2 = GetColor(colorName.Substring(colorName.IndexOf("-") + 1));
						LinearGradientBrush ncb = new LinearGradientBrush(rect, c1, c2, mode);
						fontBrushCache[name] = ncb;
					}
				} else {
					Brush ind = new SolidBrush(GetColor(colorName));
					fontBrushCache[name] = ind;
				}
			}
			return fontBrushCache[name] as Brush;
		}

		/// <summary>
		/// Sizes are scaled to the screen height by default.
		/// </summary>
		public Font GetNamedFont(string name)
		{
			return GetNamedFont(name, true);
		}
		public Font GetNamedFont(string name, bool scaleForOSD)
		{
			// Defaults are Arial, size 12 and regular style. "italic" and "italics" both select
			// italic, and any other style value means regular.
			if (!fontCache.ContainsKey(name)) {
				string selectString = "/Skin/Fonts/Font[@name=\"" + name + "\"]";
				XmlNode node = skinDocument.SelectSingleNode(selectString);
				if (node == null) {
					if (this != globalSkinHelper) {
						return globalSkinHelper.GetNamedFont(name);
					} else {
						Logger.Error("Unable to find font: " + selectString);
						// This Courier font, used when neither skin defines the name, is returned
						// without being cached.
						return new System.Drawing.Font("Courier", 8);
					}
				}

				string typeFace = "Arial";
				if (node.Attributes.GetNamedItem("typeFace") != null) {
					typeFace = node.Attributes.GetNamedItem("typeFace").InnerText;
				}
				float size = 12;
				if (node.Attributes.GetNamedItem("size") != null) {
					size = Single.Parse(node.Attributes.GetNamedItem("size").InnerText, NumberFormatInfo.InvariantInfo);
				}
				string style = "regular";
				if (node.Attributes.GetNamedItem("style") != null) {
					style = node.Attributes.GetNamedItem("style").InnerText;
				}
				FontStyle fStyle = FontStyle.Regular;
				if (style.ToLower().Equals("bold")) {
					fStyle = FontStyle.Bold;
				} else if (style.ToLower().Equals("italics") || style.ToLower().Equals("italic")) {
					fStyle = FontStyle.Italic;
				}

				float fontSize = size;
				if (scaleForOSD) {
					// For example, a 1080-high screen and skin size 20 give 1080 / 400 * 20 = 54
					// px.
					fontSize = ((screenSize.Height / fontDivisor) * size);
				}
				System.Drawing.Font font = new System.Drawing.Font(typeFace, fontSize, fStyle, GraphicsUnit.Pixel);

				// AAL-1265: Try to load the custom fonts, if we haven't loaded the system ones...
				if (font.Name != typeFace) {
					PrivateFontCollection collection = privateFontCollection;
					if (typeFace.Replace(" ", "") == "DroidSans" && fStyle == FontStyle.Bold) {
						collection = droidBoldFontCollection;
					} else if (typeFace.Replace(" ", "") == "DroidSans") {
						collection = droidRegularFontCollection;
					}
					foreach (FontFamily family in collection.Families) {
						if (family.Name == typeFace || family.Name.Replace(" ", "") == typeFace.Replace(" ", "")) {
							try {
								font = new System.Drawing.Font(family, fontSize, fStyle, GraphicsUnit.Pixel);
							} catch (Exception) {
							}
							break;
						}
					}
				}
				// As a last resort, only Segoe Condensed and Calibri map to Arial Narrow. Any
				// other missing face keeps the substituted font.
				if (font.Name != typeFace) {
					if (typeFace == "Segoe Condensed" || typeFace == "Calibri") {
						font = new System.Drawing.Font("Arial Narrow", fontSize, fStyle, GraphicsUnit.Pixel);
					}
				}
				fontCache[name] = font;
			}
			return fontCache[name] as System.Drawing.Font;
		}

		/// <summary>
		/// This returns the 'name' of the subelement which exists at the given point, if there is one.  It returns
		/// null if there is no subelement found to exist at that location.  The subelement must have a name
		/// and a location/size to be considered in this function.
		/// Note: This uses 'true' relative coordinates (0-100,0-100)
		/// </summary>
		/// <param name="elementName">The (parent) element in which to search for a child of this location</param>
		/// <param name="location">A relative 0-100,0-100 value of the location to search.</param>
		/// <returns></returns>
		public string GetNamedSubElementAtPoint(string elementName, PointF location)
		{
			// The first child in document order whose rectangle contains the point wins. Global is
			// consulted only when the element itself is missing, not when no child matches.
			XmlNode element = GetElementNode(elementName);
			if (element != null) {
				for (int index = 0; index < element.ChildNodes.Count; index++) {
					XmlNode node = element.ChildNodes[index];
					if ((node.Attributes != null) && (node.Attributes.GetNamedItem("name") != null) && (node.Attributes.GetNamedItem("location") != null) && (node.Attributes.GetNamedItem("size") != null)) {
						RectangleF rect = new RectangleF(ParseLocation(node), ParseSize(node));
						if (rect.Contains(location)) {
							return node.Attributes.GetNamedItem("name").InnerText;
						}
					}
				}
			} else {
				if (this != globalSkinHelper) {
					return globalSkinHelper.GetNamedSubElementAtPoint(elementName, location);
				}
			}
			return null;
		}

		public RectangleF GetNamedSubElementRect(string elementName, string subelement)
		{
			// The full 0,0,100,100 rectangle is returned when no named child with location and
			// size matches. Location and size go through variable substitution.
			RectangleF rectF = new RectangleF(0, 0, 100, 100);
			XmlNode element = GetElementNode(elementName);
			if (element != null) {
				for (int index = 0; index < element.ChildNodes.Count; index++) {
					XmlNode node = element.ChildNodes[index];
					if ((node.Attributes != null) && (node.Attributes.GetNamedItem("name") != null) && (node.Attributes.GetNamedItem("name").InnerText == subelement) && (node.Attributes.GetNamedItem("location") != null) && (node.Attributes.GetNamedItem("size") != null)) {
						rectF = new RectangleF(ParseLocation(node), ParseSize(node));
						break;
					}
				}
			} else {
				if (this != globalSkinHelper) {
					return globalSkinHelper.GetNamedSubElementRect(elementName, subelement);
				}
			}
			return rectF;
		}

		public string GetTranslation(string originalString)
		{
			// Returns the input unchanged when no LanguageServices instance is held.
			if (languageServices != null) {
				return languageServices.GetTranslation(originalString);
			} else {
				return originalString;
			}
		}

		// Return the document this helper is connected to.
		public XmlDocument GetBackingDocument() {
			return skinDocument;
		}
		#endregion
	}
}
