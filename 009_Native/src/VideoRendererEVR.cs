using NorveRix;
using SkiaSharp;
using Native;

unsafe class VideoRendererEVR : VideoRenderer
{
    private bool videoHidden;

    public VideoRendererEVR(IGraphBuilder* pGB) : base(pGB)
    {
    }

    public override void ToggleAspectRatio()
    {
        // This static flag is never changed in the code shown, so the toggle always asks for
        // "Fill".
        if (VideoRendererEVR.autoAspectRatio)
        {
            SetAspectRatio("Fill");
        }
        else
        {
            SetAspectRatio("Auto");
        }
    }

    //
    // We need to jump out of the Receive event
    // Let thread sleep for a while so we do not hang
    //
    public override void PostRun()
    {
        // Waits 150 ms so the graph event that called this can return before the window moves.
        Module1.Sleep(150);
        UpdateVideoWindowPosition();
    }

    private static bool autoAspectRatio = true;
}
