/*
 * Default transition that renders no elements and reports completion at once; both methods are
 * overridable.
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
  }
}
