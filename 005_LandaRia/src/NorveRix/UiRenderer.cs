using System.Collections.Generic;

using SkiaSharp;

namespace NorveRix
{
	/// <summary>
	/// Draws a render list onto a canvas: each element's picture is stretched over its rectangle,
	/// which is given in percent of the screen, at the element's alpha. Used by the desktop window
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
					SKRect target = new SKRect(element.relativeRect.Left * width / 100f, element.relativeRect.Top * height / 100f,
						element.relativeRect.Right * width / 100f, element.relativeRect.Bottom * height / 100f);
					paint.Color = SKColors.White.WithAlpha((byte)System.Math.Min(element.alpha, 255));
					canvas.DrawBitmap(element.image, target, paint);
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
