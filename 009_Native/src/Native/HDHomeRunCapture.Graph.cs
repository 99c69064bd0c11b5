// Stand-in for the native side of Unmanaged.dll's HDHomeRunCapture (its C++ graph code is not in the
// tree): the graph is built through the DirectShow stand-in (stubs/DirectShow), which registers no UDP
// source filter, so BuildGraph fails with its reason; the port, program, target and PAT settings have
// no graph to go to.
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NorveRix;

namespace Native
{
    /// <summary>
    /// The graph that receives a network tuner's transport stream on a local UDP port, rewrites its
    /// PAT to the chosen program and writes it to the targets.
    /// </summary>
    public unsafe partial class HDHomeRunCapture
    {
        protected IBaseFilter* pSource;
        private StreamHandles streams = new StreamHandles();
        private List<int> epgTimeshiftHandles = new List<int>();

        /// <param name="reason">Out: why the graph could not be built.</param>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool BuildGraph(string deviceIdentifier, int tuner, string target, ref string reason)
        {
            pGB = FilterGraph.Create();
            pSource = FilterGraph.CreateFilter("MPEG-2 Transport Stream UDP Source", ref reason);
            if (pSource == null)
            {
                DestroyGraph();
                return false;
            }
            FilterGraph.AddFilter(pGB, pSource);
            return true;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool Run(ref string reason)
        {
            return FilterGraph.Run(pGB, ref reason);
        }

        /// <summary>
        /// The local UDP port the device sends to; 0 stops receiving.
        /// </summary>
        public void SetIncomingPort(int port)
        {
            SetIncomingPort(port, 0);
        }

        /// <summary>
        /// The local UDP port the device sends to, and the program it carries (0: all).
        /// </summary>
        public void SetIncomingPort(int port, int programNumber)
        {
        }

        public void SetTarget(string target)
        {
        }

        /// <summary>
        /// Rewrites the PAT to list only programNumber; -1 passes the PAT unchanged.
        /// </summary>
        public void RewritePAT(int programNumber, int transportStreamId)
        {
        }

        /// <returns>The stream handle, or 0 when the graph is not running.</returns>
        public int StartStream(string target)
        {
            return streams.StartStream(pGB != null && pGB->State == 2, target);
        }

        public void StopStream(int handle)
        {
            streams.StopStream(handle);
            epgTimeshiftHandles.Remove(handle);
        }

        /// <summary>
        /// Lets the stream's timeshift follow the EPG events of its service.
        /// </summary>
        public void EnableEPGBasedTimeshift(int handle)
        {
            if (streams.Contains(handle) && !epgTimeshiftHandles.Contains(handle))
                epgTimeshiftHandles.Add(handle);
        }

        public void Stop()
        {
            FilterGraph.Stop(pGB);
        }

        public void DestroyGraph()
        {
            streams.Clear();
            epgTimeshiftHandles.Clear();
            FilterGraph.ReleaseFilter(pSource);
            pSource = null;
            FilterGraph.Release(pGB);
            pGB = null;
        }
    }
}
