using System;
using System.Runtime.InteropServices;
using NorveRix;

namespace Native
{
    public unsafe partial class AnalogHDRecorder: IEventNotification
    {
        protected IGraphBuilder* pGB; //core DShow graph
        protected string crossbarFilter; //friendly name of the source of the video signals
        protected string captureFilterName; //friendly name of the TS receiver for the loopback OUT pin of TS source
        protected string encoderFilterName; //friendly name of the encoder
        protected bool m_needToReleaseEventListener;
        protected bool m_isHDPVR60;
        /// <summary>
        /// Frame rate kept for the encoder setup; nothing shown here assigns it.
        /// </summary>
        protected int fps;

        /// <summary>
        /// Starts with no graph and no event listener held, so teardown can tell that nothing has
        /// been built yet.
        /// </summary>
        public AnalogHDRecorder()
        {
            pGB = null;
            m_needToReleaseEventListener = false;
            m_isHDPVR60 = false;
        }

        /// <summary>
        /// Build the graph and return if Tuning went ok or not
        /// If the tune fails the filter will not be created at all
        /// </summary>
        /// <param name="crossbarFilter">The source of the video signals</param>
        /// <param name="deviceInstance">The device instance used from HCWiz</param>
        /// <param name="inputSource">input source to use</param>
        /// <param name="message">tuning message</param>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool BuildGraph(string crossbarFilter, int deviceInstance, int inputSource, ref string message)
        {
            // The shorter overload passes -1 and a zero handle for the two trailing arguments and
            // leaves the choice to the fuller overload.
            return BuildGraph(crossbarFilter, deviceInstance, inputSource, -1, IntPtr.Zero, ref message);
        }

        #region helper functions
        private void ConfigureH264Pin(IBaseFilter* pEncoderFilter)
        {
            // Zeros for all three settings leave the choice of H.264 values to the four-argument
            // overload.
            ConfigureH264Pin(pEncoderFilter, 0, 0, 0);
        }
        #endregion
    }
}
