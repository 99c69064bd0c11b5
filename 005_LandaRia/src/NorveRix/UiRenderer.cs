using System.Collections.Generic;

using SkiaSharp;

namespace NorveRix
{
	/// <summary>
	/// Draws a render list onto a canvas: each element's picture is stretched over its rectangle,
	/// which is given in percent of the screen, at the element's alpha, or as its overrides say; a drawn element's
	/// forceRefresh is cleared. Used by the desktop window
	/// and by the web client's frame.
	/// </summary>
	public static class UiRenderer
	{
		public static void Render(SKCanvas canvas, List<UiElement> renderList, int width, int height)
		{
			canvas.Clear(SKColors.Black);
			using (SKPaint paint = new SKPaint())
			{
				paint.FilterQuality = SKFilterQuality.Medium;
				foreach (UiElement element in renderList)
				{
					if (element == null || element.image == null)
					{
						continue;
					}
					// A screen's overrides (a shift, a fade) replace the element's own rectangle, when
					// given, and alpha for this one drawing.
					System.Drawing.RectangleF rect = element.relativeRect;
					long alpha = element.alpha;
					LandaRia.Utility.ElementOverrides overrides = element.overrides as LandaRia.Utility.ElementOverrides;
					if (overrides != null)
					{
						if (overrides.relativeRect.Width != 0 && overrides.relativeRect.Height != 0)
						{
							rect = overrides.relativeRect;
						}
						alpha = System.Math.Max(overrides.alpha, 0);
						element.overrides = null;
					}
					SKRect target = new SKRect(rect.Left * width / 100f, rect.Top * height / 100f,
						rect.Right * width / 100f, rect.Bottom * height / 100f);
					paint.Color = SKColors.White.WithAlpha((byte)System.Math.Min(alpha, 255));
					canvas.DrawBitmap(element.image, target, paint);
					element.forceRefresh = false;
				}
			}
		}

		public static byte[] RenderPng(List<UiElement> renderList, int width, int height)
		{
			using (SKBitmap bitmap = new SKBitmap(width, height))
			using (SKCanvas canvas = new SKCanvas(bitmap))
			{
				Render(canvas, renderList, width, height);
				using (SKImage image = SKImage.FromBitmap(bitmap))
				using (SKData data = image.Encode(SKEncodedImageFormat.Png, 90))
				{
					return data.ToArray();
				}
			}
		}
	}
}
