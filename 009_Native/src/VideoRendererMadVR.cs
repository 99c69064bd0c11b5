/*
 * Video renderer built when the renderer setting is "madVR", or "MadVR" for DVD playback; each
 * window update reapplies the stored aspect ratio while auto mode is on. PostRun waits 100 ms
 * before that update, while the OSD hiding, aspect setting, aspect correction and frame capture
 * overrides do nothing and the clear colour is 0.
 */
using NorveRix;
using Native;

unsafe class VideoRendererMadVR : VideoRenderer
{
    private int aspectRatioMode;

    public VideoRendererMadVR(IGraphBuilder* pGB) : base(pGB)
    {
        aspectRatioMode = 0;
    }

    public override void UpdateVideoWindowPosition()
    {
        base.UpdateVideoWindowPosition();
        // aspectX and aspectY stay 1:1 until StoreAspect sets other values.
        if (VideoRendererMadVR.autoAspectRatio)
        {
            CorrectVideoAspectRatio(aspectX, aspectY);
        }
    }

    public override void HideOSD()
    {
    }

    public override uint GetClearColor()
    {
        return 0;
    }

    public override void SetAspectRatio(string aspectRatioName)
    {
    }

    //
    // We need to jump out of the Receive event
    // Let thread sleep for a while so we do not hang
    //
    public override void PostRun()
    {
        Module1.Sleep(100);
        UpdateVideoWindowPosition();
    }

    public override void CorrectVideoAspectRatio(int sourceRatioX, int sourceRatioY)
    {
    }

    public override unsafe void CaptureFrame(char* pszFilename)
    {
    }

    public override void Stop()
    {
        base.Stop();
    }

    private static bool autoAspectRatio = true;
}
