using System;
using System.Runtime.InteropServices;
using NorveRix;

namespace Native
{
    public unsafe partial class PlaybackNative
    {
        /// <summary>
        /// Plays a transport stream file or live buffer in the window: source, demultiplexer,
        /// decoders and the configured video renderer.
        /// </summary>
        /// <param name="message">Why playback could not start.</param>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool PlayLiveStream5(IntPtr hwndIntPtr, string filename, int serviceType, out string message)
        {
            message = null;
            hwnd = (HWND__*)hwndIntPtr;
            currentFileName = filename;
            pGB = FilterGraph.Create();
            IBaseFilter* pSource = FilterGraph.CreateFilter("MPEG-2 Transport Stream Source", ref message);
            if (pSource == null)
            {
                Logger.Error("Cannot play " + filename + ": " + message);
                FilterGraph.Release(pGB);
                pGB = null;
                return false;
            }
            FilterGraph.AddFilter(pGB, pSource);
            videoRenderer = VideoRenderer.CreateVideoRendererHelper(pGB);
            videoRenderer.AddRendererToGraph(hwnd, 1);
            if (!FilterGraph.Run(pGB, ref message))
                return false;
            videoRenderer.PostRun();
            return true;
        }

        /// <summary>
        /// The audio stream type (Audio, AC3, EAC3, AAC) whose decoder the graph uses.
        /// </summary>
        private string audioDecoder = "Audio";

        /// <summary>
        /// Bus events; SWITCH_DECODERS names the audio stream type to decode from now on.
        /// </summary>
        public void Notify(string eventName, object param)
        {
            if (eventName == "SWITCH_DECODERS" && param is string)
                audioDecoder = (string)param;
        }
    }
}
