/*
 * Holds a 720x576 closed-caption overlay that the data source paints itself. Each time the source
 * reports a change, the element is flagged for refresh and a new hash is issued so the caller
 * knows to redraw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using NorveRix;
using SkiaSharp;

namespace LandaRia.Subtitles
{
    /// <summary>
    /// Closed captions: the player draws the caption lines into the overlay bitmap itself
    /// (ICCSubtitleData.UpdateCCBitmap); this renderer holds the overlay and marks it changed.
    /// </summary>
    public class CCSubtitleRenderer : SubtitleRenderer
    {
        private readonly ICCSubtitleData dataSource;
        private readonly SKColor transparentColor;
        private UiElement uiElement;
        private string hash = "";

        public CCSubtitleRenderer(ICCSubtitleData dataSource, SKColor transparentColor)
        {
            this.dataSource = dataSource;
            this.transparentColor = transparentColor;
            // The element spans the whole screen, 0 to 100 percent on both axes, and is stretched
            // over it from 720x576 pixels.
            this.uiElement = new UiElement("CCSubtitles", new RectangleF(0, 0, 100, 100), new SKBitmap(720, 576));
            this.uiElement.image.Erase(transparentColor);
        }

        public override string SetStreamPosition(double position)
        {
            // UpdateCCBitmap returns true only when it changed the bitmap.
            if (dataSource.UpdateCCBitmap(uiElement.image))
            {
                uiElement.forceRefresh = true;
                // The hash is a tick count and changes only on updates; it stays empty until the
                // first caption arrives.
                hash = DateTime.Now.Ticks.ToString();
            }
            return hash;
        }

        public override void Clear()
        {
            // Clear blanks the overlay but keeps the hash, so callers that go by the hash alone
            // see no change.
            uiElement.image.Erase(transparentColor);
            uiElement.forceRefresh = true;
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
