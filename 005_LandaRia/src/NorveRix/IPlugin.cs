using System.Collections.Generic;
using System.Drawing;

using SkiaSharp;

namespace NorveRix
{
    public interface FrontEndServices
    {
        /// <summary>
        /// forceRender asks for a redraw even when no plugin reports needing it.
        /// </summary>
        void Render(bool forceRender);
    }

    public interface ICCSubtitleData
    {
        /// <summary>
        /// Returns whether the bitmap was changed.
        /// </summary>
        bool UpdateCCBitmap(SKBitmap bitmap);
    }


    public interface IDVBSubtitleData
    {
        /// <summary>
        /// pid picks the stream that GetDVBSubtitlePES then returns packets from.
        /// </summary>
        bool EnableDVBSubtitles(int pid);

        byte[] GetDVBSubtitlePES();

    }

    public interface IDVBTeletextData
    {
        bool EnableDVBTeletext(int pid);

        byte[] GetDVBTeletextPES();
               
    }




    /// <summary>
    /// A screen plugin renders through the UiElement list it returns from GetRenderList()
    /// and receives mouse and keyboard input through the On... methods.
    /// </summary>
    public interface IScreenPlugin
    {
        string GetName();
        string GetDescription();

     
        void Activate();
        void Deactivate();

        /// <summary>
        /// The host calls GetRenderList only after this returns true, so it must turn true whenever
        /// the screen changes.
        /// </summary>
        bool NeedsRendering();

        List<UiElement> GetRenderList();

        /// <summary>
        /// Returns whether the event was handled; locations are in screen coordinates.
        /// </summary>
        bool OnClick(PointF location);
        bool OnDblClick(PointF location);
        bool OnKeyDown(KeyEventArgs e);
        void OnMouseWheel(MouseEventArgs e);
        bool OnMouseMove(PointF location);

        void SetPluginCallback(IPluginCallback callback);

        void Dispose();
    }

    #region IPluginExtra

    /// <summary>
    /// implement this interface to get mouse down and mouse up events
    /// NOTE: implement this interface AS WELL AS IScreenPlugin
    /// </summary>
    public interface IScreenExtra
    {
        /// <summary>
        /// Hosts send these only to plugins that also implement IScreenPlugin.
        /// </summary>
        bool OnMouseDown(PointF location);
        bool OnMouseUp(PointF location);
    }

    #endregion

    #region IKeyPress


    public interface IKeyPress
    {
        bool OnKeyPress(KeyPressEventArgs e);
    }

    #endregion
}
