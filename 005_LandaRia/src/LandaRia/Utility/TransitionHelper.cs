/*
 * Base transition with nothing to animate: an empty render list, immediate completion and 100
 * percent progress. The helpers in this set override these methods to draw frames.
 */
using System.Collections.Generic;
using NorveRix;

namespace LandaRia.Utility
{
    public class TransitionHelper
    {
        public virtual List<UiElement> GetRenderList()
        {
            return new List<UiElement>();
        }

        public virtual bool IsComplete()
        {
            return true;
        }

        public virtual float PercentageComplete()
        {
            return 100f;
        }
    }
}
