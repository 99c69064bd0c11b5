// Stand-in for the native side of Unmanaged.dll's live playback graph (its C++ code is not in the
// tree): the graph is built through the DirectShow stand-in (stubs/DirectShow), which registers no
// source filter, so PlayLiveStream5 fails with its reason.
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
        /// Bus events; SWITCH_DECODERS names the audio stream type to decode from now on, which the
        /// stand-in has no decoder for.
        /// </summary>
        public void Notify(string eventName, object param)
        {
        }
    }
}
