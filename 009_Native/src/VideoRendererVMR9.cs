/*
 * Video renderer built for the "VMR9" setting, with clear colour 0xff000001 and a 100 ms wait
 * before PostRun repositions the window.
 */
using NorveRix;
using Native;

unsafe class VideoRendererVMR9 : VideoRenderer
{
    public VideoRendererVMR9(IGraphBuilder* pGB) : base(pGB)
    {
    }

    public override uint GetClearColor()
    {
        return 0xff000001;
    }

    /// <summary>
    /// Always picks "Fill", since autoAspectRatio stays true.
    /// </summary>
    public override void ToggleAspectRatio()
    {
        if (VideoRendererVMR9.autoAspectRatio)
        {
            SetAspectRatio("Fill");
        }
        else
        {
            SetAspectRatio("Auto");
        }
    }

    public override void PostRun()
    {
        Module1.Sleep(100);
        UpdateVideoWindowPosition();
    }

    private static bool autoAspectRatio = true;
}
