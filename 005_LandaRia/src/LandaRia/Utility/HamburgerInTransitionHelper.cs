/*
 * Animates a slide-in over 300 ms, measured from construction. On each frame, the
 * zoomOutRenderList elements drift right and fade toward the SlideOutTransparency minimum, while
 * the zoomInRenderList elements slide in from the left and fade up from 0 to their own alpha. The
 * constructor copies both lists without duplicates and decides whether to animate at all. The
 * caller then calls GetRenderList on each frame until IsComplete is true. Positions and alphas go
 * into each element's overrides rather than its own rect and alpha, and those overrides are
 * cleared once the time is up.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using NorveRix;

namespace LandaRia.Utility
{
    public class HamburgerInTransitionHelper : TransitionHelper
    {
        /// <summary>
        /// These are copies of the constructor's lists with duplicates removed. The elements
        /// themselves are shared with the caller, so overrides set here are seen wherever those
        /// elements are drawn.
        /// </summary>
        List<UiElement> zoomOutRenderList;
        List<UiElement> zoomInRenderList;
        private int animationDurationMS = 300;
        private bool animationEnabled;
        /// <summary>
        /// The field initializer captures the construction time, and the constructor may move it 5
        /// s back.
        /// </summary>
        private DateTime animationStartTime = DateTime.Now;
        /// <summary>
        /// This stays true while frames are still being animated, and IsComplete returns its
        /// inverse.
        /// </summary>
        private bool animating;

        public HamburgerInTransitionHelper(List<UiElement> zoomOutRenderList, List<UiElement> zoomInRenderList)
        {
            // Only the first occurrence of each element is kept, in order, so an element listed
            // twice appears once in each render list. For example, [a, b, a] becomes [a, b].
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
                // already sees more than 300 ms elapsed, clears the overrides and ends the
                // transition without drawing a frame.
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

        public List<UiElement> GetExtras()
        {
            // This returns the deduplicated internal list itself rather than a copy, so the
            // caller's changes to it affect later frames.
            return zoomOutRenderList;
        }

        public override List<UiElement> GetRenderList()
        {
            List<UiElement> renderList = new List<UiElement>();
            // Every value below is derived from this elapsed wall-clock time, so each frame
            // depends on how long ago the start was and not on how often this method is called.
            TimeSpan elapsed = new TimeSpan(DateTime.Now.Ticks - animationStartTime.Ticks);
            // Once past the duration, the overrides are removed so elements draw with their own
            // rect and alpha again, and the method returns an empty list.
            if (elapsed.TotalMilliseconds > animationDurationMS)
            {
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
                    // This rises from 0 to 100 over the duration. For example, 150 ms gives 50 and
                    // a rightward shift of 15, and the shift reaches 30 at the end.
                    float percentageComplete = (float)(100f / animationDurationMS * elapsed.TotalMilliseconds);
                    float newOffset = 0.300f * percentageComplete;
                    int minAlpha = SettingsHelper.GetInstance().GetSetting("/Settings/General/SlideOutTransparency", 100);

                    foreach (UiElement element in zoomOutRenderList)
                    {
                        // Elements already at or below the minimum keep their own alpha, because
                        // the clamp below sets newAlpha back to element.alpha. The rest fade
                        // linearly toward the minimum: alpha 255 with minimum 100 at 50% gives 255
                        // - 155 * 0.5 = 177.5, stored as 177.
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
                        // A negative override alpha is raised to 0, but only when the element's
                        // own alpha is below 255.
                        if (element.alpha < 255 && ((ElementOverrides)element.overrides).alpha < 0)
                        {
                            ((ElementOverrides)element.overrides).alpha = 0;
                        }
                    }
                    // The zoomOutRenderList elements come before the zoomInRenderList elements in
                    // the returned list.
                    renderList.AddRange(zoomOutRenderList);
                }
                if (zoomInRenderList != null)
                {
                    // This counts down from 100 to 0, so the leftward offset shrinks from 30 to 0
                    // while the alpha grows from 0 to the element's own. At 150 ms, an alpha of
                    // 255 becomes 255 / 100 * 50 = 127.
                    var percentageComplete = (float) (100 - (100f / animationDurationMS * elapsed.TotalMilliseconds));
                    float newOffset = 0.300f * percentageComplete;
                    int counter = 0;
                    foreach (UiElement element in zoomInRenderList)
                    {
                        element.overrides = new ElementOverrides();
                        ((ElementOverrides)element.overrides).relativeRect = new RectangleF(
                            element.rect.Left - newOffset,
                            element.rect.Top,
                            element.rect.Width,
                            element.rect.Height);
                        ((ElementOverrides)element.overrides).alpha = (int) (((float) element.alpha / 100f)*(100 - percentageComplete));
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
