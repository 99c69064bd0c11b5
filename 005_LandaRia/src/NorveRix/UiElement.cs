/*
 * Holds one named UI element: its rectangle, a SkiaSharp bitmap, an alpha value and two untyped
 * payloads, and releases the bitmap and any disposable internals on Dispose.
 */
using System;
using System.Drawing;

using SkiaSharp;

namespace NorveRix
{
	public class UiElement : IDisposable
	{
		public RectangleF relativeRect;
		public string name;
		public SKBitmap image;
		public uint alpha;
		public bool forceRefresh;
		public object internals;
		public object overrides;

		public UiElement(string name, RectangleF rect, SKBitmap image, uint alpha)
		{
			this.name = name;
			this.relativeRect = rect;
			this.image = image;
			this.alpha = alpha;
			forceRefresh = false;
		}

		/// <summary>
		/// Same as the four-argument constructor, with alpha fixed at 255.
		/// </summary>
		public UiElement(string name, RectangleF rect, SKBitmap image)
		{
			this.name = name;
			this.relativeRect = rect;
			this.image = image;
			this.alpha = 255;
			forceRefresh = false;
		}
		public void SetRect(RectangleF rect)
		{
			this.relativeRect = rect;
		}

		/// <summary>
		/// A read-only alias for relativeRect, which SetRect replaces.
		/// </summary>
		public RectangleF rect
		{
			get { return relativeRect; }
		}

		public void Dispose()
		{
			// Nulling each field after disposing makes a second Dispose call skip it; overrides is
			// never disposed.
			if (image != null)
			{
				image.Dispose();
				image = null;
			}
			if (internals != null)
			{
				if (internals is IDisposable)
				{
					((IDisposable)internals).Dispose();
					// A non-disposable internals object stays assigned.
					internals = null;
				}
			}

		}
	}
}
