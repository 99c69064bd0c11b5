// Small working replacement for Topten.RichTextKit (not served as a package): a rich string of one
// style that is laid out with SkiaSharp, wrapped at word boundaries to MaxWidth, cut at MaxLines,
// measured and painted. Only the members the client's text helpers call.
using System;
using System.Collections.Generic;
using System.Text;
using SkiaSharp;

namespace Topten.RichTextKit
{
    /// <summary>
    /// Each style setter overwrites a single field, so one style covers the whole string, whereas
    /// RichTextKit styles only the text added after the call. Lines are drawn with SKFont without
    /// text shaping or per-character font fallback.
    /// </summary>
    public enum TextAlignment
    {
        Auto,
        Left,
        Center,
        Right
    }

    /// <summary>
    /// Paint options; the client passes null, which paints with the defaults.
    /// </summary>
    public class TextPaintOptions
    {
    }

    /// <summary>
    /// Resolves a family name, weight and slant to a typeface. Subclasses add private fonts.
    /// </summary>
    public class FontMapper
    {
        public static FontMapper Default { get; set; } = new FontMapper();

        public virtual SKTypeface TypefaceFromStyle(string fontFamily, int fontWeight, bool fontItalic)
        {
            var style = new SKFontStyle(fontWeight, (int)SKFontStyleWidth.Normal, fontItalic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
            return SKTypeface.FromFamilyName(fontFamily, style) ?? SKTypeface.Default;
        }
    }

    public class RichString
    {
        private TextAlignment alignment = TextAlignment.Left;
        private SKColor textColor = SKColors.Black;
        private string fontFamily = "Arial";
        private bool fontItalic;
        private float fontSize = 16;
        private int fontWeight = 400;
        private readonly StringBuilder text = new StringBuilder();
        private float? maxWidth;
        private int? maxLines;
        private List<string> lines;
        private SKFont font;

        public RichString Alignment(TextAlignment value) { alignment = value; return Changed(); }
        public RichString TextColor(SKColor value) { textColor = value; return this; }
        public RichString FontFamily(string value) { fontFamily = value; return Changed(); }
        public RichString FontItalic(bool value = true) { fontItalic = value; return Changed(); }
        public RichString FontSize(float value) { fontSize = value; return Changed(); }
        public RichString FontWeight(int value) { fontWeight = value; return Changed(); }
        public RichString Add(string value) { text.Append(value); return Changed(); }

        public float? MaxWidth
        {
            get { return maxWidth; }
            set { maxWidth = value; Changed(); }
        }

        public int? MaxLines
        {
            get { return maxLines; }
            set { maxLines = value; Changed(); }
        }

        /// <summary>
        /// Height of the laid-out lines: the line spacing of the font times the line count.
        /// </summary>
        public float MeasuredHeight
        {
            get
            {
                Layout();
                return lines.Count * font.Spacing;
            }
        }

        public float MeasuredWidth
        {
            get
            {
                Layout();
                float width = 0;
                foreach (var line in lines)
                {
                    width = Math.Max(width, font.MeasureText(line));
                }
                return width;
            }
        }

        /// <summary>
        /// The options argument is ignored here, unlike RichTextKit, which applies the settings it
        /// carries.
        /// </summary>
        public void Paint(SKCanvas canvas, SKPoint position, TextPaintOptions options = null)
        {
            Layout();
            using (var paint = new SKPaint { Color = textColor, IsAntialias = true })
            {
                var metrics = font.Metrics;
                float y = position.Y - metrics.Ascent;
                foreach (var line in lines)
                {
                    float x = position.X;
                    if (maxWidth.HasValue && (alignment == TextAlignment.Center || alignment == TextAlignment.Right))
                    {
                        float spare = maxWidth.Value - font.MeasureText(line);
                        x += alignment == TextAlignment.Center ? spare / 2 : spare;
                    }
                    canvas.DrawText(line, x, y, font, paint);
                    y += font.Spacing;
                }
            }
        }

        private RichString Changed()
        {
            lines = null;
            return this;
        }

        private void Layout()
        {
            if (lines != null)
            {
                return;
            }
            var typeface = (FontMapper.Default ?? new FontMapper()).TypefaceFromStyle(fontFamily, fontWeight, fontItalic);
            font = new SKFont(typeface, fontSize);
            lines = new List<string>();
            foreach (var paragraph in text.ToString().Replace("\r\n", "\n").Split('\n'))
            {
                WrapParagraph(paragraph);
                if (maxLines.HasValue && lines.Count >= maxLines.Value)
                {
                    break;
                }
            }
            if (maxLines.HasValue && lines.Count > maxLines.Value)
            {
                lines.RemoveRange(maxLines.Value, lines.Count - maxLines.Value);
            }
        }

        // Breaks one paragraph at spaces so each line fits MaxWidth; a word wider than the width is
        // broken between characters.
        private void WrapParagraph(string paragraph)
        {
            if (!maxWidth.HasValue || font.MeasureText(paragraph) <= maxWidth.Value)
            {
                lines.Add(paragraph);
                return;
            }
            string current = "";
            // Only spaces count as break points here, whereas RichTextKit follows the Unicode
            // line-breaking rules.
            foreach (var word in paragraph.Split(' '))
            {
                string candidate = current.Length == 0 ? word : current + " " + word;
                if (font.MeasureText(candidate) <= maxWidth.Value)
                {
                    current = candidate;
                    continue;
                }
                if (current.Length > 0)
                {
                    lines.Add(current);
                }
                current = word;
                while (current.Length > 1 && font.MeasureText(current) > maxWidth.Value)
                {
                    int fit = (int)font.BreakText(current, maxWidth.Value);
                    fit = Math.Max(1, fit);
                    lines.Add(current.Substring(0, fit));
                    current = current.Substring(fit);
                }
            }
            lines.Add(current);
        }
    }
}
