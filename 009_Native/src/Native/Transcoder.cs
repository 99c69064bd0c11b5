// Stand-in for the native side of Unmanaged.dll's Transcoder (its C++ graph code is not in the tree):
// the graph is built through the DirectShow stand-in (stubs/DirectShow), which registers no source
// filter, so Transcode fails with its reason.
using System;
using System.Runtime.InteropServices;
using NorveRix;

namespace Native
{
    /// <summary>
    /// Transcodes a recording or live buffer to a smaller transport stream file while it is read.
    /// </summary>
    public unsafe partial class Transcoder
    {
        IBaseFilter* pSource = null;

        /// <param name="hwnd">Window for graph events; IntPtr.Zero for none.</param>
        /// <param name="message">Out: why the transcode could not start.</param>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Transcode(IntPtr hwnd, string inputFile, string outputFile, int serviceType, int width, int height, int bitrate, ref string message)
        {
            Stop();
            pGB = FilterGraph.Create();
            pSource = FilterGraph.CreateFilter("File Source (Async.)", ref message);
            if (pSource == null)
            {
                Logger.Error("Transcode of " + inputFile + " failed: " + message);
                Stop();
                return false;
            }
            FilterGraph.AddFilter(pGB, pSource);
            if (!FilterGraph.Run(pGB, ref message))
            {
                Stop();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stops and releases the graph; safe to call when none was built.
        /// </summary>
        public void Stop()
        {
            FilterGraph.Stop(pGB);
            FilterGraph.ReleaseFilter(pSource);
            pSource = null;
            FilterGraph.Release(pGB);
            pGB = null;
        }
    }
}
