// Stand-in for the native side of Unmanaged.dll's AnalogRecorder (its C++ graph code is not in the
// tree): the graph is built through the DirectShow stand-in (stubs/DirectShow), which finds no
// crossbar, so BuildGraph fails with its reason.
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NorveRix;

namespace Native
{
    /// <summary>
    /// The capture graph of an analog card: its crossbar on the chosen input, and one stream per
    /// handle.
    /// </summary>
    public unsafe partial class AnalogRecorder
    {
        protected IBaseFilter* pCrossbar;
        private StreamHandles streams = new StreamHandles();

        /// <summary>
        /// The crossbar devices on this machine, as "name" or "name@device path".
        /// </summary>
        public static List<string> GetTunerList()
        {
            return FilterGraph.EnumerateDevices(FilterGraph.CrossbarDevices);
        }

        /// <param name="message">In: the tuning. Out: why the graph could not be built.</param>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool BuildGraph(string crossbarFilter, int deviceInstance, int inputSource, ref string message)
        {
            currentTuning = message;
            this.crossbarFilter = crossbarFilter;
            this.deviceInstance = deviceInstance;
            pGB = FilterGraph.Create();
            pCrossbar = FilterGraph.FindDevice(FilterGraph.CrossbarDevices, crossbarFilter, deviceInstance, ref message);
            if (pCrossbar == null)
            {
                DestroyGraph();
                return false;
            }
            FilterGraph.AddFilter(pGB, pCrossbar);
            return AttachHardTSEncoder(pCrossbar, out message);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool Run(ref string message)
        {
            running = FilterGraph.Run(pGB, ref message);
            return running;
        }

        public void Stop()
        {
            FilterGraph.Stop(pGB);
            running = false;
        }

        public void DestroyGraph()
        {
            streams.Clear();
            FilterGraph.ReleaseFilter(pCrossbar);
            pCrossbar = null;
            FilterGraph.Release(pGB);
            pGB = null;
        }

        /// <returns>The stream handle, or 0 when the graph is not running.</returns>
        public int StartStream(string target)
        {
            return streams.StartStream(running, target);
        }

        public void StopStream(int handle)
        {
            streams.StopStream(handle);
        }
    }
}
