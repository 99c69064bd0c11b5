/*
 * Draws text into a rectangle on a Skia canvas with HarfBuzz shaping, following format flags for
 * clipping, one-line truncation with an ellipsis, word wrapping and alignment. DrawText first
 * builds its list of lines: either one line, shortened by TruncateWithEllipsis, or the output of
 * WrapText, which may call BreakWord for a word too wide to fit. It then works out the first
 * baseline from the vertical flags and shapes each line to get its width for horizontal alignment.
 * Dispose releases the paint and font passed to the constructor as well as the shaper built here,
 * so none of them should be used afterwards.
 */
using SkiaSharp;
using SkiaSharp.HarfBuzz;
using System;
using System.Collections.Generic;

namespace NorveRix.TextRenderer
{
  public class TextRenderer : IDisposable
  {
    public TextRenderer(SKPaint paint, SKFont font)
    {
      this.paint = paint;
      this.font = font;
      // The shaper takes only the typeface; the size and other font settings come from the font
      // passed on each Shape or DrawShapedText call.
      this.shaper = new SKShaper(font.Typeface);
    }

    readonly SKPaint paint;
    readonly SKFont font;
    readonly SKShaper shaper;

    public void DrawText(SKCanvas canvas, string text, SKRect rect, SkiaTextRenderer.TextFormatFlags flags)
    {
      bool wantsSingleLine = flags.HasFlag(SkiaTextRenderer.TextFormatFlags.SingleLine);
      bool wordBreak = flags.HasFlag(SkiaTextRenderer.TextFormatFlags.WordBreak);
      bool wordEllipsis = flags.HasFlag(SkiaTextRenderer.TextFormatFlags.WordEllipsis);
      bool noClipping = flags.HasFlag(SkiaTextRenderer.TextFormatFlags.NoClipping);
      bool externalLeading = flags.HasFlag(SkiaTextRenderer.TextFormatFlags.ExternalLeading);

      if (!noClipping)
      {
        canvas.Save();
        canvas.ClipRect(rect, SKClipOperation.Intersect, antialias: false);
      }

      var metrics = font.Metrics;
      // Skia reports Ascent as a negative number, so with Ascent -12 and Descent 4 this gives a
      // line height of 16.
      float lineHeight = metrics.Descent - metrics.Ascent;

      if (externalLeading)
      {
        lineHeight += metrics.Leading;
      }

      var lines = new List<string>();

      if (wantsSingleLine)
      {
        if (wordEllipsis)
        {
          text = TruncateWithEllipsis(paint, text, rect.Width);
        }
        lines.Add(text);
      }
      else
      {
        lines.AddRange(WrapText(text, paint, rect.Width, wordBreak));
      }

      float totalHeight = lines.Count * lineHeight;
      // Subtracting the negative ascent moves the first baseline below the top edge: with Top 0
      // and Ascent -12, y is 12.
      float y = rect.Top - metrics.Ascent;

      if (flags.HasFlag(SkiaTextRenderer.TextFormatFlags.VerticalCenter))
      {
        // The whole block is centred: with MidY 50, two lines of 16 (total 32) and Ascent -12, y =
        // 50 - 16 + 12 = 46.
        y = rect.MidY - totalHeight / 2f - metrics.Ascent;
      }
      else if (flags.HasFlag(SkiaTextRenderer.TextFormatFlags.Bottom) && wantsSingleLine)
      {
        // Bottom is applied only in single-line mode; wrapped text with Bottom stays aligned to
        // the top.
        y = rect.Bottom - lineHeight - metrics.Ascent;
      }

      foreach (var line in lines)
      {
        // The shaped advance width is used, so the alignment matches what DrawShapedText actually
        // draws.
        float x = shaper.Shape(line, font).Width;

        float drawX = rect.Left;

        if (flags.HasFlag(SkiaTextRenderer.TextFormatFlags.HorizontalCenter))
        {
          drawX = rect.MidX - x / 2f;
        }
        else if (flags.HasFlag(SkiaTextRenderer.TextFormatFlags.Right))
        {
          drawX = rect.Right - x;
        }

        canvas.DrawShapedText(shaper, line, drawX, y, font, paint);
        y += lineHeight;

        // A line is drawn before this check, so the line whose baseline crosses the bottom is
        // still drawn. Clipping hides it unless NoClipping is set.
        if (y > rect.Bottom)
        {
          break;
        }
      }

      if (!noClipping)
      {
        canvas.Restore();
      }
    }

    /// <summary>
    /// Returns the text unchanged if it fits. Otherwise it tries prefixes from Length-1 characters
    /// down to 1 and returns the first one that fits with the ellipsis added. If no prefix fits, it
    /// returns the ellipsis alone. The empty prefix is never tried.
    /// </summary>
    private string TruncateWithEllipsis(SKPaint paint, string text, float maxWidth)
    {
      var ellipsis = "…";
      var ellipsisWidth = paint.MeasureText("…");

      if (font.MeasureText(text) <= maxWidth)
        return text;

      for (int i = text.Length - 1; i > 0; i--)
      {
        var substring = text.Substring(0, i);

        if (font.MeasureText(substring) + ellipsisWidth <= maxWidth)
          return substring + ellipsis;
      }

      return ellipsis;
    }

    /// <summary>
    /// Greedy wrapping. Each '\n' starts a new paragraph, and an empty paragraph becomes an empty
    /// line. Runs of spaces collapse because empty words are dropped. Words are added to the
    /// current line while its measured width stays within maxWidth. Null or empty text gives no
    /// lines, so DrawText draws nothing.
    /// </summary>
    private List<string> WrapText(string text, SKPaint paint, float maxWidth, bool wordBreak)
    {
      var lines = new List<string>();
      if (string.IsNullOrEmpty(text)) return lines;

      // Handle line breaks
      foreach (var paragraph in text.Split(new[] { '\n' }, StringSplitOptions.None))
      {
        if (string.IsNullOrEmpty(paragraph))
        {
          lines.Add(string.Empty);
          continue;
        }

        var words = paragraph.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        string currentLine = "";

        foreach (var word in words)
        {
          string testLine = string.IsNullOrEmpty(currentLine) ? word : currentLine + " " + word;

          if (font.MeasureText(testLine) <= maxWidth)
          {
            currentLine = testLine;
          }
          else
          {
            // A word too wide even on an empty line gets a line of its own. wordBreak decides
            // whether BreakWord trims it to the widest prefix that fits or it is added whole and
            // overflows. currentLine stays empty, so the next word starts a fresh line.
            if (string.IsNullOrEmpty(currentLine))
            {
              // If the word doesn't fit, need to break it if word wrap is allowed
              if (wordBreak)
              {
                var brokenWord = BreakWord(word, paint, maxWidth);
                lines.Add(brokenWord);
              }
              else
              {
                lines.Add(word);
              }
            }
            else
            {
              lines.Add(currentLine);
              currentLine = word;
            }
          }
        }

        // With "\r\n" endings, splitting on '\n' leaves the '\r' at the end of each paragraph, so
        // it can only sit in the last line.
        currentLine = currentLine.Replace("\r", "");

        lines.Add(currentLine);
      }

      return lines;
    }

    /// <summary>
    /// Tries prefixes from the full word down to one character and returns the longest that fits.
    /// Returns "" if even the first character is too wide.
    /// </summary>
    private string BreakWord(string word, SKPaint paint, float maxWidth)
    {
      for (int i = word.Length; i > 0; i--)
      {
        string part = word.Substring(0, i);
        if (font.MeasureText(part) <= maxWidth)
        {
          return part;
        }
      }
      return "";
    }

    public void Dispose()
    {
      if (paint != null)
      {
        paint.Dispose();
      }

      if (font != null)
      {
        font.Dispose();
      }

      if (shaper != null)
      {
        shaper.Dispose();
      }
    }
  }
}
