/*
 * Lays out and draws plain text inside rectangles, using SkiaSharp for measuring and RichTextKit
 * for rendering. Both public methods rely on the private word-wrapper, which splits text on line
 * breaks and then packs space-separated words into lines no wider than a given width. PageText
 * stacks those lines at a fixed height of 1.2 times the font size into page strings until the
 * inset area is full. DrawText maps the flags to RichTextKit alignment, trims wrapped text to what
 * fits the height, and shifts the paint origin for vertical alignment. No state is kept between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Topten.RichTextKit;
using SkiaSharp;

namespace NorveRix.Shim
{
    class TextHelper
    {
        public List<string> PageText(string text, SKRect area, SKPaint paint)
        {
            SKRect textBounds = new SKRect();

            // Measuring "Tg" gives a height that covers ascender and descender. A third of it
            // becomes the inset on every side, so a 30-unit height shrinks a 200 by 300 area to
            // 180 by 280.
            paint.MeasureText("Tg", ref textBounds);

            var margin = textBounds.Height / 3;
            area.Inflate(-margin, -margin);

            List<string> pages = new List<string>();

            // Each line advances by 1.2 times the font size. With TextSize 20 that is 24, so 11
            // lines fit in 280 units, because a twelfth would reach 288.
            var lineHeight = paint.TextSize * 1.2f;
            var lines = SplitLines(text, paint, area.Width);
            var count = lines.Count();

            var y = area.Top;
            string pageText = "";

            foreach (var line in lines)
            {
                // A line that would pass the bottom closes the current page first. A blank line
                // that falls at that break is dropped rather than opening the next page.
                if ((y + lineHeight) > area.Bottom)
                {
                    y = area.Top;
                    pages.Add(pageText);
                    pageText = "";
                    if (line.Value.Trim().Length == 0)
                    {
                        continue;
                    }
                }
                if (line.Value.StartsWith("\r"))
                {
                    // Removes every carriage return, not only the leading one, and changes the
                    // Line object in place.
                    line.Value = line.Value.Replace("\r", "");
                }

                y += lineHeight; // next line
                pageText += $"{line.Value} {Environment.NewLine}";
            }
            // Adds the final, partly filled page, which the loop never closes.
            if (pageText.Length > 0)
            {
                pages.Add(pageText);
            }
            return pages;
        }

        public void DrawText(SKCanvas canvas, string text, SKRect area, SKPaint paint, TextFlags textFlags, bool pad)
        {
            if (text == "")
            {
                return;
            }
            // Left is the default, so AlignLeft need not be set. Right wins over center when both
            // flags are set.
            var alignment = TextAlignment.Left;
            if (textFlags.HasFlag(TextFlags.AlignRight))
            {
                alignment = TextAlignment.Right;
            } else if (textFlags.HasFlag(TextFlags.AlignCenter))
            {
                alignment = TextAlignment.Center;
            }

            var style = paint.Typeface.FamilyName;
            if (string.IsNullOrEmpty(style))
            {
                style = "Droid Sans";
            }
            RichString rich = new RichString()
                .Alignment(alignment)
                .TextColor(paint.Color)
                .FontFamily(style)
                .FontItalic(paint.Typeface.IsItalic)
                .FontSize(paint.TextSize);

            if (paint.Typeface.IsBold)
            {
                rich.FontWeight(paint.Typeface.FontWeight);
            }
            rich.Add(text);

            rich.MaxWidth = area.Width;

            // Without WordWrap the text is cut to a single line at the area width.
            if (!textFlags.HasFlag(TextFlags.WordWrap))
            {
                rich.MaxLines = 1;
            }
            TextPaintOptions paintOptions = null;

            // When wrapped text is taller than the area, it is rebuilt from the word-wrapper's
            // lines. Only lines whose running height at 1.2 times the size stays within the area
            // height are kept, each ending in "\n".
            if (textFlags.HasFlag(TextFlags.WordWrap) && rich.MeasuredHeight > area.Height)
            {
                var lineHeight = paint.TextSize * 1.2f;
                var lines = SplitLines(text, paint, area.Width);
                var plainText = "";
                float height = 0;
                foreach (var line in lines)
                {
                    height += lineHeight;
                    if (height > area.Height)
                    {
                        break;
                    }
                    plainText += line.Value + "\n";
                }
                rich = new RichString()
                    .Alignment(alignment)
                    .TextColor(paint.Color)
                    .FontFamily(style)
                    .FontItalic(paint.Typeface.IsItalic)
                    .FontSize(paint.TextSize)
                    .Add(plainText);
                rich.MaxWidth = area.Width;
             }

            if (textFlags.HasFlag(TextFlags.VAlignCenter) || textFlags.HasFlag(TextFlags.VAlignBottom))
            {
                // Text as tall as the area or taller is forced to top alignment, so it always
                // starts at the area's top edge.
                if (rich.MeasuredHeight >= area.Height)
                {
                    // as we're taller than the area, better to align top
                    textFlags &= ~TextFlags.VAlignCenter;
                    textFlags &= ~TextFlags.VAlignBottom;
                    textFlags |= TextFlags.VAlignTop;
                }
            }
            if (textFlags.HasFlag(TextFlags.VAlignCenter))
            {
                var height = rich.MeasuredHeight;
                if (height < area.Height)
                {
                    // Centers by moving the origin down by half the spare height: an area height
                    // of 100 and a text height of 40 give an offset of 30.
                    var location = new SKPoint(area.Location.X, area.Location.Y + ((area.Height - height) / 2));
                    rich.Paint(canvas, location, paintOptions);
                }
                else
                {
                    rich.Paint(canvas, area.Location, paintOptions);
                }
                return;
            }
            if (textFlags.HasFlag(TextFlags.VAlignBottom))
            {
                var height = rich.MeasuredHeight;
                if (height < area.Height)
                {
                    // Bottom alignment moves the origin down by all of the spare height, which is
                    // 60 in the same example.
                    var location = new SKPoint(area.Location.X, area.Location.Y + (area.Height - height));
                    rich.Paint(canvas, location, paintOptions);
                }
                else
                {
                    rich.Paint(canvas, area.Location, paintOptions);
                }
                return;
            }
            rich.Paint(canvas, area.Location, paintOptions);
        }

        /// <summary>
        /// Each source line, split on CRLF or LF, is split into words on single spaces, and each
        /// word is appended with a trailing space. A word whose width without its space would push
        /// the line past maxWidth starts a new line. The running width counts a space after every
        /// word. If the first word alone is too wide, an empty line is emitted before it.
        /// </summary>
        private Line[] SplitLines(string text, SKPaint paint, float maxWidth)
        {
            var spaceWidth = paint.MeasureText(" ");
            var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
                .SelectMany(line =>
                {
                    var values = new List<Line>();
                    var words = line.Split(new[] { " " }, StringSplitOptions.None);

                    var lineResult = new StringBuilder();
                    var width = (float)0.0;

                    foreach (var word in words)
                    {
                        var wordWidth = paint.MeasureText(word);
                        var wordWidthWithSpace = wordWidth + spaceWidth;
                        var wordTest = word + " ";
                        if (width + wordWidth > maxWidth)
                        {
                            values.Add(new Line { Value = lineResult.ToString(), Width = width });
                            lineResult = new StringBuilder(wordTest);
                            width = wordWidthWithSpace;
                        }
                        else
                        {
                            lineResult.Append(wordTest);
                            width += wordWidthWithSpace;
                        }
                    }

                    values.Add(new Line { Value = lineResult.ToString(), Width = width });
                    return values.ToArray();
                }).ToArray();
            return lines;
        }

        private void DrawText (SKCanvas canvas)
        {
        }

        /// <summary>
        /// Holds one wrapped line and its measured width, which includes the width of a trailing
        /// space.
        /// </summary>
        public class Line
        {
            public string Value { get; set; }
            public float Width { get; set; }
        }

        /// <summary>
        /// Each value is a distinct bit, so alignment, vertical alignment and wrapping can be
        /// combined with bitwise OR.
        /// </summary>
        [Flags]
        public enum TextFlags : short
        {
            None = 0,
            AlignLeft = 1,
            AlignRight = 2,
            AlignCenter = 4,

            VAlignTop = 8,
            VAlignBottom = 16,
            VAlignCenter = 32,

            WordWrap = 64
        }
    }
}
