/*
 * Shows a plain black screen. On the first activation it builds a 32x32 black bitmap and wraps it
 * in one element. That element is the only item the render list ever returns, and NeedsRendering
 * always reports false. Click, double click, key down and mouse move each call ActivatePopup(null)
 * on the plugin helper and return true. Mouse wheel, deactivation, the callback setter and Dispose
 * do nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Security.Cryptography;
using SkiaSharp;
using NorveRix;
using NorveRix.Controls;

namespace LandaRia.ScreenSavers
{
    public class Blank : IScreenPlugin
    {
        bool initialised;
        DateTime nextPhotoAt = DateTime.Now;
        UiElement blackUiElement;
        DateTime animationStartTime = DateTime.Now;
        int animationDuration = 2000;
        UiStatic fixedImageStatic;
        SkinHelper skinHelper;
        private bool animationEnabled;
        private bool showing;
        private bool hiding;

        /// <summary>
        /// Sets the flag first, then clears a 32x32 bitmap to black and gives it a rectangle of
        /// 0,0,100,100. CutOut treats that 100-unit space as the whole screen, so the bitmap is
        /// stretched across it. A SkinHelper is also created from the fixed-image XML path.
        /// Activate calls this only while the flag is false, so it runs once per instance.
        /// </summary>
        void Initialise()
        {
            initialised = true;
            {
                var bitmapRet = new SKBitmap(32, 32);
                using (SKCanvas offScreenCanvas = new SKCanvas(bitmapRet))
                {
                    offScreenCanvas.Clear(SkiaSharp.SKColors.Black);
                }
                blackUiElement = new UiElement("screensaver-black", new RectangleF(0, 0, 100, 100), bitmapRet);
            }
            // do the xml for a fixed image background
            skinHelper = new SkinHelper("Screen Saver\\fixed.xml");
        }

        public string GetName()
        {
            return "Blank";
        }

        public string GetDescription()
        {
            return "FixedImage screensaver";
        }

        public void Activate()
        {
            if (!initialised)
            {
                Initialise();
            }
        }

        public void Deactivate()
        {
        }

        /// <summary>
        /// The single black element has nothing that changes between calls, so this never asks for
        /// a new frame.
        /// </summary>
        public bool NeedsRendering()
        {
            return false;
        }

        public List<UiElement> GetRenderList()
        {
            return new List<UiElement> { blackUiElement };
        }

        public bool OnClick(PointF location)
        {
            PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
            return true;
        }
        public bool OnDblClick(PointF location)
        {
            PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
            return true;
        }
        public bool OnKeyDown(KeyEventArgs e)
        {
            PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
            return true;
        }
        public void OnMouseWheel(MouseEventArgs e)
        {
        }
        public bool OnMouseMove(PointF location)
        {
            PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
            return true;
        }
        public void SetPluginCallback(IPluginCallback callback)
        {
        }
        public void Dispose()
        {
        }
    }
}
