/*
 * Base subtitle renderer whose virtual members do nothing: SetStreamPosition returns an empty
 * string and GetRenderList returns a new empty list, leaving subclasses to override them.
 */
using System.Collections.Generic;

using NorveRix;

namespace LandaRia.Subtitles
{
    public class SubtitleRenderer
    {
        public virtual string SetStreamPosition(double position)
        {
            return "";
        }

        public virtual void Dispose()
        {
        }

        public virtual void Clear()
        {
        }

        public virtual List<UiElement> GetRenderList()
        {
            List<UiElement> elementList = new List<UiElement>();

            return elementList;
        }
    }
}
