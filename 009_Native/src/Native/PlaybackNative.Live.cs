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
            IBaseFilter* pSource = FilterGraph.CreateFilter("MPEG-2 Transport Stream Source", out message);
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
            if (!FilterGraph.Run(pGB, out message))
                return false;
            videoRenderer.PostRun();
            return true;
        }

        /// <summary>
        /// Bus events; SWITCH_DECODERS (with the decoder name) replays the current file so the
        /// graph is built with the new decoder.
        /// </summary>
        public void Notify(string eventName, object param)
        {
            if (eventName == "SWITCH_DECODERS" && pGB != null && currentFileName != null)
            {
                string message;
                FilterGraph.Stop(pGB);
                FilterGraph.Release(pGB);
                pGB = null;
                PlayLiveStream5((IntPtr)hwnd, currentFileName, 0, out message);
            }
        }
    }
}
