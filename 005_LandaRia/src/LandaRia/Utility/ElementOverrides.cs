/*
 * Alpha and rectangle that the transition helpers put in UiElement.overrides for each frame they
 * animate.
 */
using System.Drawing;

namespace LandaRia.Utility
{
    public class ElementOverrides
    {
        public int alpha;
        public RectangleF relativeRect = new RectangleF(0, 0, 0, 0);
    }
}
