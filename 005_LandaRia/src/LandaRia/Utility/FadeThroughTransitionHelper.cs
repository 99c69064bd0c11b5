/*
 * Cross-fades two render lists over 250 ms, timed from construction. Each GetRenderList call
 * scales the alpha of every old element down and every new element up by the elapsed fraction. It
 * stores the results as overrides and returns old elements first, then new ones. Once more than
 * 250 ms have passed, it clears the overrides on both lists, marks itself complete and returns an
 * empty list. IsComplete only reports the flag that GetRenderList sets.
 */
using System;
using System.Collections.Generic;
using NorveRix;

namespace LandaRia.Utility
{
    public class FadeThroughTransitionHelper : TransitionHelper
    {
        List<UiElement> previousRenderList;
        List<UiElement> nextRenderList;
        int animationDurationMS = 250;
        DateTime animationStartTime = DateTime.Now;
        bool animationEnabled;
        bool animating;

        public FadeThroughTransitionHelper(List<UiElement> previousRenderList, List<UiElement> nextRenderList)
        {
            this.previousRenderList = previousRenderList;
            this.nextRenderList = nextRenderList;
            animating = true;
            Logger.Debug("FadeThroughTransitionHelper.GetRenderList() created");
            // Turning animation off only makes IsComplete true at once. GetRenderList still fades
            // by the clock if it is called.
            animationEnabled = SettingsHelper.GetInstance().GetSetting("/Settings/General/EnableAnimation", true);
            if (!animationEnabled)
            {
                animating = false;
            }
        }

        public override List<UiElement> GetRenderList()
        {
            List<UiElement> renderList = new List<UiElement>();

            TimeSpan elapsed = new TimeSpan(DateTime.Now.Ticks - animationStartTime.Ticks);
            // After the time is up the returned list is empty, and every later call clears the
            // overrides again.
            if (elapsed.TotalMilliseconds > animationDurationMS)
            {
                animating = false;
                foreach (UiElement element in previousRenderList)
                {
                    element.overrides = null;
                }
                foreach (UiElement element in nextRenderList)
                {
                    element.overrides = null;
                }
            }
            else
            {
                // Example: at 100 ms the fade is 40 percent complete. An element with alpha 255
                // draws at 153 in the old list and at 102 in the new list.
                float percentageComplete = (float)(100f / animationDurationMS * elapsed.TotalMilliseconds);
                foreach (UiElement element in previousRenderList)
                {
                    element.overrides = new ElementOverrides();
                    ((ElementOverrides)element.overrides).alpha = (int) (((float) element.alpha / 100f) * (100 - percentageComplete));
                }
                renderList.AddRange(previousRenderList);

                int count = 0;
                foreach (UiElement element in nextRenderList)
                {
                    element.overrides = new ElementOverrides();
                    ((ElementOverrides)element.overrides).alpha = (int) (((float) element.alpha / 100f) * (percentageComplete));
                    count++;
                }
                renderList.AddRange(nextRenderList);
            }
            return renderList;
        }

        /// <summary>
        /// Logs on every call once the transition is complete, not just the first time.
        /// </summary>
        public override bool IsComplete()
        {
            if (!animating)
            {
                Logger.Debug("FadeThroughTransitionHelper.GetRenderList() transition complete");
            }
            return !animating;
        }
    }
}
