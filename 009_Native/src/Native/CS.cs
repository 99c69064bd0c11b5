/*
 * Declares four unsafe classes that each hold a null graph-builder pointer and have empty
 * constructors, plus a renderer subclass that reapplies aspect-ratio correction after every window
 * reposition and switches between "Fill" and "Auto" modes.
 */
namespace Native
{
   public unsafe class RTMPTranscoder
   {
        IGraphBuilder* pGB = null;

        public RTMPTranscoder()
        {
        }
    }
};

namespace Native
{

   public unsafe class ScreenRecorder
   {
        protected IGraphBuilder* pGB = null;

        public ScreenRecorder()
        {
        }
    }
};

namespace Native
{

   public unsafe class SonifexRecorder
   {
        protected IGraphBuilder* pGB = null;

        public SonifexRecorder()
        {
        }
    }
};

namespace Native
{

   public unsafe partial class Transcoder
   {
        IGraphBuilder* pGB = null;

        public Transcoder()
        {
        }
    }
};


internal unsafe class VideoRendererVMR9Custom : Native.VideoRenderer
    {
        /// <summary>
        /// Static, so one setting is shared by every instance; while true, each window update also
        /// corrects the aspect ratio.
        /// </summary>
        static bool autoAspectRatio = true;

        public VideoRendererVMR9Custom(IGraphBuilder* pGB) : base(pGB)
        {
        }

        public override void UpdateVideoWindowPosition()
        {
            // The base positions the window first, so the correction below adjusts that result
            // instead of being overwritten.
            base.UpdateVideoWindowPosition();
            if (autoAspectRatio)
            {
                CorrectVideoAspectRatio(aspectX, aspectY);
            }
        }

        public override uint GetClearColor()
        {
            return 1u;
        }

        public override void ToggleAspectRatio()
        {
            // When auto is on this requests "Fill"; otherwise it requests "Auto".
            if (autoAspectRatio)
                SetAspectRatio("Fill");
            else
                SetAspectRatio("Auto");
        }

        public override void PostRun()
        {
            Module1.Sleep(100);
            UpdateVideoWindowPosition();
        }
    }
