/*
 * Video renderer built when the renderer setting is "Overlay"; each window update reapplies the
 * stored aspect ratio while auto mode is on, and PostRun waits 100 ms first.
 */
using NorveRix;
using Native;

unsafe class VideoRendererOverlay : VideoRenderer
{
    private IOvMgr* overlayManager;
    private int lVideoWidth;
    private int lVideoHeight;

    public VideoRendererOverlay(IGraphBuilder* pGB) : base(pGB)
    {
    }

    /// <summary>
    /// Returns the same stored mode name as the base implementation.
    /// </summary>
    public override string GetAspectRatioName()
    {
        return this.bux;
    }

    public override void UpdateVideoWindowPosition()
    {
        base.UpdateVideoWindowPosition();
        if (VideoRendererOverlay.autoAspectRatio)
        {
            CorrectVideoAspectRatio(aspectX, aspectY);
        }
    }

    public override void PostRun()
    {
        Module1.Sleep(100);
        UpdateVideoWindowPosition();
    }

    private static bool autoAspectRatio = true;
}
