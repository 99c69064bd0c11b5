/*
 * Cross-fades two render lists over 200 ms, timed from construction. With startAlpha 0, outgoing
 * elements fade only to half their alpha. With any nonzero startAlpha they fade to zero, and
 * incoming elements rise from startAlpha to their own alpha. Each call stores the results as
 * overrides and returns old elements first. Past 200 ms it clears both lists' overrides, returns
 * an empty list and IsComplete turns true.
 */
using System;
using System.Collections.Generic;
using NorveRix;

namespace LandaRia.Utility
{
    public class PopupFadeThroughTransitionHelper : TransitionHelper
    {
        List<UiElement> previousRenderList;
        List<UiElement> nextRenderList;
        int animationDurationMS = 200;
        DateTime animationStartTime = DateTime.Now;
        bool animationEnabled;
        bool animating;
        int startAlpha;

        public PopupFadeThroughTransitionHelper(List<UiElement> previousRenderList, List<UiElement> nextRenderList, int startAlpha)
        {
            this.previousRenderList = previousRenderList;
            this.nextRenderList = nextRenderList;
            animating = true;
            this.startAlpha = startAlpha;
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
                float percentageComplete = (float)(100f / animationDurationMS * elapsed.TotalMilliseconds);
                foreach (UiElement element in previousRenderList)
                {
                    element.overrides = new ElementOverrides();
                    // Example: alpha 200 with startAlpha 0 gives a floor of 100. At 50 percent
                    // that is 100 + 100 / 100 * 50 = 150, reaching 100 at the end.
                    var minAlpha = (int)(element.alpha / 2);
                    if (startAlpha != 0)
                    {
                        minAlpha = 0;
                    }
                    ((ElementOverrides)element.overrides).alpha = (int)(minAlpha + ((float)(element.alpha - minAlpha) / 100 * (100 - percentageComplete)));
                }
                renderList.AddRange(previousRenderList);

                int count = 0;
                foreach (UiElement element in nextRenderList)
                {
                    element.overrides = new ElementOverrides();
                    ((ElementOverrides)element.overrides).alpha = (int)(((float)(element.alpha - startAlpha) / 100) * (percentageComplete) + startAlpha);
                    count++;
                }
                renderList.AddRange(nextRenderList);
            }
            return renderList;
        }

        public override bool IsComplete()
        {
            return !animating;
        }
    }
}
