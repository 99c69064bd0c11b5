/*
 * Contract for a screen renderer: it draws UiElement lists, reinitialises and switches between
 * fullscreen and windowed mode.
 */
using System.Collections.Generic;

namespace LandaRia.Utility
{
  public interface UiRendererHelper
  {
    void Reinitialise();
    void RenderScreen(List<NorveRix.UiElement> renderList);
    void DumpNextRender();
    void SetFullscreen();
    void SetWindowed();
  }
}
