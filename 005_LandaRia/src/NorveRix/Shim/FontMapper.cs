using System;
using System.Collections.Generic;
using System.IO;
using SkiaSharp;

namespace NorveRix.Shim
{
    /// <summary>
    /// Font mapper that knows the skin's own font files: LoadPrivateFont registers a face under its
    /// family name (or the name given), and lookups of that family pick the loaded face closest in
    /// weight and slant. Other families fall back to the system's fonts.
    /// </summary>
    public class FontMapper : Topten.RichTextKit.FontMapper
    {
        private readonly Dictionary<string, List<SKTypeface>> privateFonts = new Dictionary<string, List<SKTypeface>>(StringComparer.OrdinalIgnoreCase);

        public void LoadPrivateFont(Stream stream, string familyName)
        {
            var typeface = SKTypeface.FromStream(stream);
            if (typeface == null)
            {
                return;
            }
            string name = familyName ?? typeface.FamilyName;
            if (!privateFonts.TryGetValue(name, out var faces))
            {
                faces = new List<SKTypeface>();
                privateFonts[name] = faces;
                // skins name "Droid Sans" without the space
                privateFonts[name.Replace(" ", "")] = faces;
            }
            faces.Add(typeface);
        }

        public override SKTypeface TypefaceFromStyle(string fontFamily, int fontWeight, bool fontItalic)
        {
            if (fontFamily != null && privateFonts.TryGetValue(fontFamily, out var faces))
            {
                SKTypeface best = null;
                int bestScore = int.MaxValue;
                foreach (var face in faces)
                {
                    int score = Math.Abs(face.FontWeight - fontWeight) + (face.IsItalic == fontItalic ? 0 : 1000);
                    if (score < bestScore)
                    {
                        best = face;
                        bestScore = score;
                    }
                }
                return best;
            }
            return base.TypefaceFromStyle(fontFamily, fontWeight, fontItalic);
        }
    }
}
