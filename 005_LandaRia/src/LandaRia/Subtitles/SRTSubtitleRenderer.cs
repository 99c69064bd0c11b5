/*
 * Reads the whole .srt file into a list of timed cues when constructed. Each position update then
 * finds the cue covering that time and redraws a 1280x720 transparent overlay only when the cue
 * differs from the one shown, handing back a new tick-count hash whenever it redraws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using NorveRix;
using SkiaSharp;

namespace LandaRia.Subtitles
{
    /// <summary>
    /// Shows the cues of a SubRip (.srt) file: SetStreamPosition takes the playback position in
    /// seconds and draws the cue it falls in, centred near the bottom of a transparent overlay.
    /// </summary>
    public class SRTSubtitleRenderer : SubtitleRenderer
    {
        private class Cue
        {
            /// <summary>
            /// Start and End are in seconds; End is exclusive.
            /// </summary>
            public double Start;
            public double End;
            public string Text;
        }

        /// <summary>
        /// Matches lines such as "00:01:02,500 --&gt; 00:01:05.250", taking four groups for each
        /// time and allowing a comma or a period before the fraction.
        /// </summary>
        private static readonly Regex timing = new Regex(@"(\d+):(\d+):(\d+)[,.](\d+)\s*-->\s*(\d+):(\d+):(\d+)[,.](\d+)");

        private readonly List<Cue> cues = new List<Cue>();
        private UiElement uiElement;
        private Cue shownCue;
        private string hash = "";

        public SRTSubtitleRenderer(string filename)
        {
            // A cue stays open from its timing line until a blank line. Because of that, the index
            // number before a timing line, which follows a blank, is skipped.
            Cue cue = null;
            foreach (string rawLine in File.ReadAllLines(filename))
            {
                string line = rawLine.Trim();
                Match match = timing.Match(line);
                if (match.Success)
                {
                    cue = new Cue { Start = Seconds(match, 1), End = Seconds(match, 5), Text = "" };
                    cues.Add(cue);
                }
                else if (line.Length == 0)
                {
                    cue = null;
                }
                else if (cue != null)
                {
                    // drop <i>, <b> and <font> tags
                    line = Regex.Replace(line, "<[^>]*>", "");
                    // The lines of a multi-line cue are joined with "\n", which Draw later splits
                    // on.
                    cue.Text = cue.Text.Length == 0 ? line : cue.Text + "\n" + line;
                }
            }
            uiElement = new UiElement("SRTSubtitles", new RectangleF(0, 0, 100, 100), new SKBitmap(1280, 720));
            uiElement.image.Erase(SKColors.Transparent);
        }

        private static double Seconds(Match match, int group)
        {
            // The fraction is read as a decimal after "0.", so "00:01:02,500" gives 62 + 0.5 =
            // 62.5, and "5" alone also gives 0.5.
            return int.Parse(match.Groups[group].Value) * 3600 + int.Parse(match.Groups[group + 1].Value) * 60
                + int.Parse(match.Groups[group + 2].Value) + double.Parse("0." + match.Groups[group + 3].Value, CultureInfo.InvariantCulture);
        }

        public override string SetStreamPosition(double position)
        {
            // The first cue in file order whose interval contains the position wins; at exactly
            // End a cue is no longer shown.
            Cue current = cues.Find(c => c.Start <= position && position < c.End);
            // Cue objects are compared by reference, so a redraw happens only when the cue changes
            // or goes from shown to none.
            if (current != shownCue)
            {
                shownCue = current;
                Draw();
                hash = DateTime.Now.Ticks.ToString();
            }
            return hash;
        }

        private void Draw()
        {
            SKBitmap image = uiElement.image;
            using (var canvas = new SKCanvas(image))
            using (var font = new SKFont(SKTypeface.Default, 40))
            using (var textPaint = new SKPaint { Color = SKColors.White, IsAntialias = true })
            using (var outline = new SKPaint { Color = SKColors.Black, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 4 })
            {
                canvas.Clear(SKColors.Transparent);
                if (shownCue != null)
                {
                    string[] lines = shownCue.Text.Split('\n');
                    // The last line's baseline sits 40 px above the bottom, and earlier lines rise
                    // by one line spacing each; with two lines the first is at 680 minus the
                    // spacing.
                    float y = image.Height - 40 - (lines.Length - 1) * font.Spacing;
                    foreach (string line in lines)
                    {
                        float x = (image.Width - font.MeasureText(line)) / 2;
                        // The black stroke is drawn first and the white fill over it, leaving a
                        // dark outline around the letters.
                        canvas.DrawText(line, x, y, font, outline);
                        canvas.DrawText(line, x, y, font, textPaint);
                        y += font.Spacing;
                    }
                }
            }
            // NotifyPixelsChanged and forceRefresh tell Skia and the UI that the reused bitmap now
            // holds new pixels.
            image.NotifyPixelsChanged();
            uiElement.forceRefresh = true;
        }

        public override void Clear()
        {
            // Setting shownCue to null also means the next SetStreamPosition redraws the current
            // cue, even if it is the same one.
            shownCue = null;
            Draw();
        }

        public override void Dispose()
        {
            base.Dispose();
            if (uiElement != null)
            {
                uiElement.Dispose();
            }
            uiElement = null;
        }

        public override List<UiElement> GetRenderList()
        {
            return new List<UiElement> { uiElement };
        }
    }
}
