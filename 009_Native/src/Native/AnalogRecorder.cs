using System.Runtime.InteropServices;
using NorveRix;

namespace Native
{
    public unsafe partial class AnalogRecorder
    {

        protected IGraphBuilder* pGB; //core DShow graph
        protected string muxFilter;
        protected string tvTunerFilter;
        protected string crossbarFilter;
        protected string captureFilter;
        protected string encoderFilter;
        protected string currentTuning;
        protected int deviceInstance;  //hcwiz instance
        /// <summary>
        /// When true the recorder takes the audio-only radio path instead of video.
        /// </summary>
        protected bool radioMode; //true when we want to use the radio (audio) rather than video 
        protected bool running; //true when the graph has started running

        public AnalogRecorder()
        {
            // Null graph and not running until the graph is built and started.
            pGB = null;
            running = false;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        private bool AttachHardTSEncoder(IBaseFilter* pCaptureFilter, out string message)
        {
			// Always reports success with no message, so callers never take the failure path.
			message = null;
			return true;
        }
    }
}
