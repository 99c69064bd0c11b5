// Stand-in for the native side of Unmanaged.dll's digital recorders (their C++ BDA graph code is not
// in the tree): the graph is built through the DirectShow stand-in (stubs/DirectShow), which finds no
// tuner, so BuildGraph fails with its reason; no service is demultiplexed or written.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NorveRix;

namespace Native
{
    /// <summary>
    /// The BDA graph of a digital recorder: network provider and tuner, run and stopped as a
    /// whole, with one stream per handle on the tuned multiplex.
    /// </summary>
    public unsafe partial class DigitalRecorderBase
    {
        protected IBaseFilter* pNetworkProvider;
        protected IBaseFilter* pTuner;
        private Dictionary<int, List<int>> streamPids = new Dictionary<int, List<int>>();

        /// <summary>
        /// The friendly names of the BDA tuners on this machine, one entry per tuner.
        /// </summary>
        public static List<string> GetTunerList()
        {
            return FilterGraph.EnumerateDevices(FilterGraph.BdaNetworkTuners);
        }

        /// <summary>
        /// The modulation types ("8VSB", "QAM", "COFDM", "QPSK", "RF") of the tuner's topology nodes.
        /// </summary>
        public static List<string> GetTunerModutorNodes(string filter)
        {
            string reason = null;
            IBaseFilter* pFilter = FilterGraph.FindDevice(FilterGraph.BdaNetworkTuners, filter, 1, ref reason);
            if (pFilter == null)
                throw new InvalidOperationException(reason);
            List<string> nodes = FilterGraph.GetModulationNodes(pFilter);
            FilterGraph.ReleaseFilter(pFilter);
            return nodes;
        }

        /// <summary>
        /// Builds the graph for the tuner filter's instance.
        /// </summary>
        /// <param name="reason">In: the locator of the tuning. Out: why the graph could not be built.</param>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool BuildGraph(string tunerFilter, int deviceInstance, int ciMethod, int ciInstances, ref string reason)
        {
            constructionLocator = reason;
            tunerFilterName = tunerFilter;
            pGB = FilterGraph.Create();

            pTuner = FilterGraph.FindDevice(FilterGraph.BdaNetworkTuners, tunerFilter, deviceInstance, ref reason);
            if (pTuner == null)
                return false;

            if (!UseGenericProvider())
                pNetworkProvider = GetNetworkSpecificProvider();
            if (pNetworkProvider == null)
                pNetworkProvider = FilterGraph.CreateFilter("Microsoft Network Provider", ref reason);
            if (pNetworkProvider == null)
                return false;

            PreNetworkProviderConnect();
            FilterGraph.AddFilter(pGB, pNetworkProvider);
            FilterGraph.AddFilter(pGB, pTuner);
            if (DShowHelper.ConnectFilters(pNetworkProvider, pTuner, 0) != 0)
            {
                reason = "Failed to connect the network provider to " + tunerFilter;
                return false;
            }
            return true;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool Run(ref string reason)
        {
            return FilterGraph.Run(pGB, ref reason);
        }

        public void Stop()
        {
            FilterGraph.Stop(pGB);
        }

        /// <summary>
        /// Releases the graph and its filters, also after a BuildGraph that failed half way.
        /// </summary>
        public void DestroyGraph()
        {
            DisableEPGCallback();
            streamPids.Clear();
            FilterGraph.ReleaseFilter(pTuner);
            pTuner = null;
            FilterGraph.ReleaseFilter(pNetworkProvider);
            pNetworkProvider = null;
            FilterGraph.Release(pGB);
            pGB = null;
        }

        /// <summary>
        /// Starts writing the service to the target; a ":pids=a,b" suffix of the target names pids
        /// to pass from the start.
        /// </summary>
        /// <returns>The stream handle, or 0 when the graph is not running.</returns>
        public int StartStream(string target, int serviceId)
        {
            if (pGB == null || pGB->State != 2)
                return 0;
            List<int> pids = new List<int>();
            int pidsAt = target.IndexOf(":pids=");
            if (pidsAt >= 0)
            {
                foreach (string pid in target.Substring(pidsAt + 6).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    pids.Add(int.Parse(pid));
                target = target.Substring(0, pidsAt);
            }
            int handle = nextStreamHandle++;
            streamPids[handle] = pids;
            return handle;
        }

        public void StopStream(int handle)
        {
            streamPids.Remove(handle);
        }

        /// <summary>
        /// Passes one more pid to the stream's target.
        /// </summary>
        public void AddPid(int handle, int pid)
        {
            if (streamPids.ContainsKey(handle) && !streamPids[handle].Contains(pid))
                streamPids[handle].Add(pid);
        }

        /// <summary>
        /// Starts collecting EIT sections from the running graph.
        /// </summary>
        public void SetEPGCallback()
        {
            if (pGB != null && pEPGCallbackHandler == null)
                pEPGCallbackHandler = Module1.CreateEPGCallbackHandler();
        }

        public void DisableEPGCallback()
        {
            if (pEPGCallbackHandler != null)
            {
                Module1.DeleteEPGCallbackHandler(pEPGCallbackHandler);
                pEPGCallbackHandler = null;
            }
        }

        /// <summary>
        /// The services of the tuned multiplex as &lt;sdt&gt; XML; null until the SDT has been read.
        /// </summary>
        public string GetMetaData()
        {
            return pGB != null ? FilterGraph.GetSectionXml(pGB, "SDT") : null;
        }

        /// <summary>
        /// The service information built from the PMTs, for tuners whose SDT does not come.
        /// </summary>
        public string GetStreamMetadataFromPMT()
        {
            return pGB != null ? FilterGraph.GetSectionXml(pGB, "PMT") : null;
        }
    }
}
