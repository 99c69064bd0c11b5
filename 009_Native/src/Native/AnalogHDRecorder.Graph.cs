// Stand-in for the native side of Unmanaged.dll's AnalogHDRecorder (its C++ graph code is not in the
// tree): the graph is built through the DirectShow stand-in (stubs/DirectShow), which finds no crossbar
// and registers no encoder, so BuildGraph fails with its reason; ConfigureH264Pin has nothing to set.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NorveRix;

namespace Native
{
    /// <summary>
    /// The capture graph of an HD-PVR class device (crossbar and H.264 transport stream encoder),
    /// and one stream per handle.
    /// </summary>
    public unsafe partial class AnalogHDRecorder
    {
        protected IBaseFilter* pCrossbar;
        protected IBaseFilter* pEncoder;
        private StreamHandles streams = new StreamHandles();

        /// <summary>
        /// The crossbar devices on this machine, as "name" or "name@device path".
        /// </summary>
        public static List<string> GetTunerList()
        {
            return FilterGraph.EnumerateDevices(FilterGraph.CrossbarDevices);
        }

        /// <param name="videoFormat">-1 keeps the device's format.</param>
        /// <param name="previewWindow">IntPtr.Zero for no preview.</param>
        /// <param name="message">In: the tuning. Out: why the graph could not be built.</param>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool BuildGraph(string crossbarFilter, int deviceInstance, int inputSource, int videoFormat, IntPtr previewWindow, ref string message)
        {
            this.crossbarFilter = crossbarFilter;
            pGB = FilterGraph.Create();
            pCrossbar = FilterGraph.FindDevice(FilterGraph.CrossbarDevices, crossbarFilter, deviceInstance, ref message);
            if (pCrossbar == null)
            {
                DestroyGraph();
                return false;
            }
            FilterGraph.AddFilter(pGB, pCrossbar);
            encoderFilterName = crossbarFilter + " Encoder";
            pEncoder = FilterGraph.CreateFilter(encoderFilterName, ref message);
            if (pEncoder == null)
            {
                DestroyGraph();
                return false;
            }
            FilterGraph.AddFilter(pGB, pEncoder);
            ConfigureH264Pin(pEncoder);
            return DShowHelper.ConnectFilters(pCrossbar, pEncoder, 0) == 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool Run(ref string message)
        {
            return FilterGraph.Run(pGB, ref message);
        }

        public void Stop()
        {
            FilterGraph.Stop(pGB);
        }

        public void DestroyGraph()
        {
            streams.Clear();
            FilterGraph.ReleaseFilter(pEncoder);
            pEncoder = null;
            FilterGraph.ReleaseFilter(pCrossbar);
            pCrossbar = null;
            FilterGraph.Release(pGB);
            pGB = null;
        }

        /// <returns>The stream handle, or 0 when the graph is not running.</returns>
        public int StartStream(string target)
        {
            return streams.StartStream(pGB != null && pGB->State == 2, target);
        }

        public void StopStream(int handle)
        {
            streams.StopStream(handle);
        }

        /// <summary>
        /// Sets the encoder's H.264 profile, level and bitrate; 0 keeps the encoder's own value.
        /// The stand-in's encoder has no such settings to change.
        /// </summary>
        private void ConfigureH264Pin(IBaseFilter* pEncoderFilter, int profile, int level, int bitrate)
        {
        }

        /// <summary>
        /// No event on the bus concerns the capture graph.
        /// </summary>
        public void Notify(string eventName, object param)
        {
        }
    }
}
