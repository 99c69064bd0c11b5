/*
 * Animates the reverse slide over 300 ms. The zoomOutRenderList elements slide left and fade out
 * completely, while the zoomInRenderList elements slide in from the right and brighten from the
 * SlideOutTransparency minimum up to their own alpha. The constructor copies both lists without
 * duplicates, restarts the clock and decides whether to animate. The caller then calls
 * GetRenderList on each frame until IsComplete is true. Each frame writes position and alpha into
 * element overrides, which are cleared once the duration has passed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using NorveRix;

namespace LandaRia.Utility
{
    public class HamburgerOutTransitionHelper : TransitionHelper
    {
        List<UiElement> zoomOutRenderList;
        List<UiElement> zoomInRenderList;
        int animationDurationMS = 300;
        DateTime animationStartTime = DateTime.Now;
        bool animationEnabled;
        bool animating;

        public HamburgerOutTransitionHelper(List<UiElement> zoomOutRenderList, List<UiElement> zoomInRenderList)
        {
            // The start is set again here, and the screensaver case below may move it 5 s back.
            animationStartTime = DateTime.Now;
            // Only the first occurrence of each element is kept, in order, so an element passed
            // twice is adjusted and returned once per frame.
            this.zoomOutRenderList = new List<UiElement>();
            List<UiElement> tempList = new List<UiElement>();
            foreach (UiElement element in zoomOutRenderList)
            {
                if (!tempList.Contains(element))
                {
                    tempList.Add(element);
                    this.zoomOutRenderList.Add(element);
                }
            }
            this.zoomInRenderList = new List<UiElement>();
            tempList = new List<UiElement>();
            foreach (UiElement element in zoomInRenderList)
            {
                if (!tempList.Contains(element))
                {
                    tempList.Add(element);
                    this.zoomInRenderList.Add(element);
                }
            }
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
                // If the first element of either list has a name starting with "screensaver" in
                // any letter case, the start is pushed 5 s back. The first GetRenderList call then
                // finds the duration already passed and ends the transition without an animated
                // frame.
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

        public override List<UiElement> GetRenderList()
        {
            List<UiElement> renderList = new List<UiElement>();

            TimeSpan elapsed = new TimeSpan(DateTime.Now.Ticks - animationStartTime.Ticks);
            // Once past the duration, animating turns false and the method returns an empty list.
            if (elapsed.TotalMilliseconds > animationDurationMS)
            {
                // When both lists exist, both lists' overrides are cleared here, so no element
                // keeps the override from its last animated frame.
                if (zoomOutRenderList != null)
                {
                    foreach (UiElement element in zoomOutRenderList)
                    {
                        element.overrides = null;
                    }
                }
                if (zoomInRenderList != null)
                {
                    foreach (UiElement element in zoomInRenderList)
                    {
                        element.overrides = null;
                    }
                }
                animating = false;
            }
            if (animating)
            {
                if (zoomOutRenderList != null)
                {
                    // This rises from 0 to 100. At 150 ms, the elements sit 15 left of their rect
                    // and an alpha of 255 shows as 127. By the end they are 30 left with alpha 0.
                    float percentageComplete = (float)(100f / animationDurationMS * elapsed.TotalMilliseconds);
                    float newOffset = 0.300f * percentageComplete;
                    foreach (UiElement element in zoomOutRenderList)
                    {
                        element.overrides = new ElementOverrides();
                        ((ElementOverrides)element.overrides).relativeRect = new RectangleF(
                            element.rect.Left - newOffset,
                            element.rect.Top,
                            element.rect.Width,
                            element.rect.Height);
                        ((ElementOverrides)element.overrides).alpha = (int) (((float) element.alpha / 100f)*(100 - percentageComplete));
                    }
                    // The zoomOutRenderList elements come before the zoomInRenderList elements in
                    // the returned list.
                    renderList.AddRange(zoomOutRenderList);
                }
                if (zoomInRenderList != null)
                {
                    // This is the alpha the incoming elements start from, with 100 passed as the
                    // fallback value.
                    int minAlpha = SettingsHelper.GetInstance().GetSetting("/Settings/General/SlideOutTransparency", 100);
                    // This counts down from 100 to 0, so the rightward offset shrinks from 30 to 0
                    // and the elements settle on their own rect.
                    var percentageComplete = (float)(100 - (100f / animationDurationMS * elapsed.TotalMilliseconds));
                    float newOffset = 0.300f * percentageComplete;
                    int counter = 0;
                    foreach (UiElement element in zoomInRenderList)
                    {
                        // Elements at or below the minimum keep their own alpha. The others rise
                        // linearly from the minimum to their own alpha: alpha 255 with minimum 100
                        // at 150 ms gives 255 - 155 * 50 / 100 = 177.5, stored as 177.
                        var alphaDiff = element.alpha - minAlpha;
                        float newAlpha = element.alpha;
                        if (alphaDiff < 0)
                        {
                            newAlpha = minAlpha;
                            if (newAlpha > element.alpha)
                            {
                                newAlpha = element.alpha;
                            }
                        }
                        else
                        {
                            newAlpha = element.alpha - alphaDiff * percentageComplete / 100;
                        }

                        element.overrides = new ElementOverrides();
                        ((ElementOverrides)element.overrides).relativeRect = new RectangleF(
                            element.rect.Left + newOffset,
                            element.rect.Top,
                            element.rect.Width,
                            element.rect.Height);
                        ((ElementOverrides)element.overrides).alpha = (int)newAlpha;

                        // The computed alpha is written to the debug log only for an element named
                        // exactly "ListView".
                        if (element.name == "ListView")
                        {
                            Logger.Debug(" (listview) " + ((ElementOverrides)element.overrides).alpha);
                        }

                        counter++;
                    }
                    renderList.AddRange(zoomInRenderList);
                    // This catches elapsed exactly equal to the duration, which the strict
                    // greater-than check above lets through. The overrides from this frame stay
                    // set.
                    if (elapsed.TotalMilliseconds >= animationDurationMS)
                    {
                        animating = false;
                    }
                }
            }
            return renderList;
        }

        public override bool IsComplete()
        {
            return !animating;
        }
    }
}
