/*
 * Video renderer built for the "VMR7" setting; each window update reapplies the stored aspect
 * ratio while auto mode is on, PostRun waits 100 ms before that update, and the clear colour is
 * 0xff000001.
 */
using NorveRix;
using Native;

unsafe class VideoRendererVMR7 : VideoRenderer
{
    public VideoRendererVMR7(IGraphBuilder* pGB) : base(pGB)
    {
    }

    public override void UpdateVideoWindowPosition()
    {
        base.UpdateVideoWindowPosition();
        if (VideoRendererVMR7.autoAspectRatio)
        {
            CorrectVideoAspectRatio(aspectX, aspectY);
        }
    }

    public override uint GetClearColor()
    {
        return 0xff000001;
    }

    /// <summary>
    /// autoAspectRatio is never changed in this class, so this always switches to "Fill".
    /// </summary>
    public override void ToggleAspectRatio()
    {
        if (VideoRendererVMR7.autoAspectRatio)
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
