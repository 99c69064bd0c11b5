/*
 * Runs a two-phase zoom in which each phase lasts 240 ms. First the zoomOutRenderList elements
 * shrink toward the point (50, 50) while fading out. Then the zoomInRenderList elements grow from
 * a reduced size back to their own rect while fading in. Only one list is drawn per frame: when
 * the first phase's time runs out, GetRenderList sets that list to null and restarts the clock for
 * the second. PercentageComplete reads the same clock, so it measures the current phase only.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using NorveRix;

namespace LandaRia.Utility
{
    public class ZoomTransitionHelper : TransitionHelper
    {
        List<UiElement> zoomInRenderList;
        List<UiElement> zoomOutRenderList;
        int animationDurationMS = 240;
        DateTime animationStartTime = DateTime.Now;
        bool animationEnabled;
        bool animating;

        public ZoomTransitionHelper(List<UiElement> zoomOutRenderList, List<UiElement> zoomInRenderList)
        {
            // The lists are stored as given, not copied. Setting these fields to null later does
            // not change the caller's lists.
            this.zoomOutRenderList = zoomOutRenderList;
            this.zoomInRenderList = zoomInRenderList;
            animating = true;

            // Animation is on unless the EnableAnimation setting is false. When it is off,
            // IsComplete is true at once and GetRenderList returns an empty list.
            animationEnabled = SettingsHelper.GetInstance().GetSetting("/Settings/General/EnableAnimation", true);
            if (!animationEnabled)
            {
                animating = false;
            }
            if (zoomOutRenderList == null && zoomInRenderList == null)
            {
                animating = false;
            }
            // backgrounds get on with it
            if (animating)
            {
                // A leading "screensaver" element pushes the start 5 s back. If zoomOutRenderList
                // is present, this only skips the zoom-out phase: the first frame ends it,
                // restarts the clock and then draws zoom-in normally. If only zoomInRenderList is
                // present, the transition ends on the first frame.
                if (zoomOutRenderList != null && zoomOutRenderList.Count > 0 && zoomOutRenderList[0].name.ToLower().StartsWith("screensaver"))
                {
                    animationStartTime = DateTime.Now.AddSeconds(-5);
                }
                else if (zoomInRenderList != null && zoomInRenderList.Count > 0 && zoomInRenderList[0].name.ToLower().StartsWith("screensaver"))
                {
                    animationStartTime = DateTime.Now.AddSeconds(-5);
                }
            }
        }

        int framesRendered = 0;
        public override List<UiElement> GetRenderList()
        {
            List<UiElement> renderList = new List<UiElement>();
            framesRendered++;
            TimeSpan elapsed = new TimeSpan(DateTime.Now.Ticks - animationStartTime.Ticks);
            // This ends whichever phase is running. The zoom-out list ends first, and the zoom-in
            // list ends only after the zoom-out list is already gone.
            if (elapsed.TotalMilliseconds > animationDurationMS)
            {
                if (zoomOutRenderList != null)
                {
                    foreach (UiElement element in zoomOutRenderList)
                    {
                        element.overrides = null;
                    }
                    zoomOutRenderList = null;
                    // if zoom in then get on with it
                    if (zoomInRenderList != null)
                    {
                        // Restarting the clock lets this same call draw the zoom-in phase at an
                        // elapsed time near 0 instead of skipping it.
                        animationStartTime = DateTime.Now;
                        elapsed = new TimeSpan(DateTime.Now.Ticks - animationStartTime.Ticks);
                    }
                }
                else if (zoomInRenderList != null)
                {
                    foreach (var element in zoomInRenderList)
                    {
                        element.overrides = null;
                    }
                    zoomInRenderList = null;
                }

                // When both lists are gone, every phase that was present has finished.
                if (zoomOutRenderList == null && zoomInRenderList == null)
                {
                    animating = false;
                }
            }
            if (animating)
            {
                if (zoomOutRenderList != null)
                {
                    // This counts down from 100 to 0, so zoomPercentage grows from 1 to 1.22. For
                    // example, at 120 ms percentageComplete is 50 and zoomPercentage is 1.11.
                    float percentageComplete = (float)(100 - (100f / animationDurationMS * elapsed.TotalMilliseconds));
                    float zoomPercentage = 1f + (.0022f * (100 - percentageComplete));
                    // The clamp stops elements from growing beyond their own size, which can only
                    // happen if elapsed is negative.
                    if (zoomPercentage < 1)
                    {
                        zoomPercentage = 1;
                    }
                    
                    // Dividing by the factor scales each rect about (50, 50). At a factor of 1.11,
                    // a rect with Left 10 and Width 80 becomes Left (10 - 50) / 1.11 + 50 ≈ 13.96
                    // and Width ≈ 72.07, and an alpha of 255 becomes 127.
                    foreach (UiElement element in zoomOutRenderList)
                    {
                        element.overrides = new ElementOverrides();
                        ((ElementOverrides)element.overrides).relativeRect = new RectangleF(
                            (element.rect.Left - 50) / zoomPercentage + 50, 
                            (element.rect.Top  - 50) / zoomPercentage + 50,
                            element.rect.Width / zoomPercentage, 
                            element.rect.Height / zoomPercentage);

                        ((ElementOverrides)element.overrides).alpha = (int) (((float)element.alpha / 100f)*percentageComplete);
                    }
                    renderList.AddRange(zoomOutRenderList);
                }
                else if (zoomInRenderList != null)
                {
                    // This counts up from 0 to 100, so the scale falls from 1.22 to 1 and the
                    // alpha rises from 0. At 120 ms into this phase, a frame matches the zoom-out
                    // frame at 120 ms.
                    var percentageComplete = (float) (100f/animationDurationMS*elapsed.TotalMilliseconds);
                    float zoomPercentage = 1f + (.0022f * (100 - percentageComplete));
                    if (zoomPercentage < 1)
                    {
                        zoomPercentage = 1;
                    }
                    int counter = 0;
                    foreach (UiElement element in zoomInRenderList)
                    {
                        element.overrides = new ElementOverrides();
                        ((ElementOverrides)element.overrides).relativeRect = new RectangleF(
                            (element.rect.Left - 50) / zoomPercentage + 50, 
                            (element.rect.Top - 50) / zoomPercentage + 50,
                            element.rect.Width / zoomPercentage, 
                            element.rect.Height / zoomPercentage);

                        ((ElementOverrides)element.overrides).alpha = (int) (((float) element.alpha/100f)*percentageComplete);
                        counter++;
                    }
                    renderList.AddRange(zoomInRenderList);
                }
            }
            return renderList;
        }

        /// <summary>
        /// The result comes from the current phase's clock and is not clamped. During zoom-out it
        /// returns elapsed as a percentage, for example 25 at 60 ms. Once zoomOutRenderList is null
        /// it returns 100 minus that, for example 75 at 60 ms into zoom-in. Beyond 240 ms the
        /// values fall outside 0 to 100.
        /// </summary>
        public override float PercentageComplete()
        {
            TimeSpan elapsed = new TimeSpan(DateTime.Now.Ticks - animationStartTime.Ticks);
            float percentageComplete = (float)(100 - (100f / animationDurationMS * elapsed.TotalMilliseconds));
            if (zoomOutRenderList != null)
            {
                return 100 - percentageComplete;
            }
            return percentageComplete;
        }

        public override bool IsComplete()
        {
            return !animating;
        }
    }
}
