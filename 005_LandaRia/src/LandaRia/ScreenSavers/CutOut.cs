/*
 * Draws a black screen with a 20x20 hole that wanders around and bounces off the edges. Four black
 * rectangles tile the 100x100 space around cutOutRect: a top band, left and right strips level
 * with the hole, and a bottom band. All four share one bitmap. Each NeedsRendering call moves the
 * hole by xMovement and yMovement. When the hole passes an edge, that axis reverses with a new
 * random speed. The call then refits the four rectangles, sleeps 1 ms and returns true.
 * GetRenderList only hands back the four elements. Input handlers call ActivatePopup(null) as in
 * Blank.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using SkiaSharp;
using NorveRix;

namespace LandaRia.ScreenSavers
{
    public class CutOut : IScreenPlugin
    {
        bool initialised;
        UiElement uiElement1;
        UiElement uiElement2;
        UiElement uiElement3;
        UiElement uiElement4;
        RectangleF cutOutRect;
        float xMovement = 0.3f;
        float yMovement = 0.1f;

        void Initialise()
        {
            initialised = true;
            
            var bitmapRet = new SKBitmap(32, 32);
            using (SKCanvas offScreenCanvas = new SKCanvas(bitmapRet))
            {
                offScreenCanvas.Clear(SkiaSharp.SKColors.Black);
            }

            // The hole starts at 45,45 with size 20, so it covers 45..65 on both axes.
            cutOutRect = new RectangleF(45, 45, 20, 20);

            // With the starting hole, the rectangles are: top 0,0,100,45; left 0,44,45,21; right
            // 65,44,35,21; bottom 0,65,100,35. The side strips start one unit higher and are one
            // unit taller, so they overlap the top band and leave no seam against it.
            uiElement1 = new UiElement("screensaver-rect1", new RectangleF(0, 0, 100, cutOutRect.Y), bitmapRet);
            uiElement2 = new UiElement("screensaver-rect2", new RectangleF(0, cutOutRect.Y - 1, cutOutRect.X, cutOutRect.Height + 1), bitmapRet);
            uiElement3 = new UiElement("screensaver-rect3", new RectangleF(cutOutRect.X + cutOutRect.Width, cutOutRect.Y - 1, 100 - (cutOutRect.X + cutOutRect.Width), cutOutRect.Height + 1), bitmapRet);
            uiElement4 = new UiElement("screensaver-rect4", new RectangleF(0, cutOutRect.Y + cutOutRect.Height, 100, 100 -(cutOutRect.Y + cutOutRect.Height)), bitmapRet);
        }

        public string GetName()
        {
            return "CutOut";
        }

        public string GetDescription()
        {
            return "CutOut screensaver";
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

        public bool NeedsRendering()
        {
            // Movement is per call, not per unit of time, so the hole's speed follows how often
            // the host calls this.
            cutOutRect.X += xMovement;
            cutOutRect.Y += yMovement;
            if (xMovement >= 0)
            {
                // The test runs after the move, so the hole can pass X = 80 by up to one step
                // before it turns back.
                if (cutOutRect.X > 100 - cutOutRect.Width)
                {
                    Random random = new Random(DateTime.Now.Millisecond*DateTime.Now.Second*DateTime.Now.Minute);
                    // random.Next(5) gives 0 to 4, so the new speed is 0.10 to 0.14 units per
                    // call; for example, Next returning 3 gives -0.13.
                    xMovement = -(0.01f * random.Next(5) + 0.1f);
                }
            }
            else
            {
                if (cutOutRect.X < 0)
                {
                    Random random = new Random(DateTime.Now.Millisecond * DateTime.Now.Second * DateTime.Now.Minute);
                    xMovement = 0.01f * random.Next(5) + 0.1f;
                }
            }
            // A new speed is never below 0.1 in magnitude, so yMovement is never zero here.
            if (yMovement > 0)
            {
                if (cutOutRect.Y > 100 - cutOutRect.Height)
                {
                    Random random = new Random(DateTime.Now.Millisecond * DateTime.Now.Second * DateTime.Now.Minute);
                    yMovement = -(0.01f * random.Next(5) + 0.1f);
                }
            }
            else
            {
                if (cutOutRect.Y < 0)
                {
                    Random random = new Random(DateTime.Now.Millisecond * DateTime.Now.Second * DateTime.Now.Minute);
                    yMovement = 0.01f * random.Next(5) + 0.1f;
                }
            }

            // These are the same four formulas as in Initialise, applied to the moved hole.
            uiElement1.SetRect(new RectangleF(0, 0, 100, cutOutRect.Y));
            uiElement2.SetRect(new RectangleF(0, cutOutRect.Y - 1, cutOutRect.X, cutOutRect.Height + 1));
            uiElement3.SetRect(new RectangleF(cutOutRect.X + cutOutRect.Width, cutOutRect.Y - 1, 100 - (cutOutRect.X + cutOutRect.Width), cutOutRect.Height + 1));
            uiElement4.SetRect(new RectangleF(0, cutOutRect.Y + cutOutRect.Height, 100, 100 - (cutOutRect.Y + cutOutRect.Height)));
            // Blocks the calling thread for at least 1 ms on every frame.
            Thread.Sleep(1);
            return true;
        }

        public List<UiElement> GetRenderList()
        {
            return new List<UiElement> { uiElement1, uiElement2, uiElement3, uiElement4 };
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
