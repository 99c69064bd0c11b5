using System.Runtime.InteropServices;
using NorveRix;

namespace Native
{
    /// <summary>
    /// The graph that reads a transcoded stream from another server's URL and records it to a
    /// target.
    /// </summary>
    public unsafe partial class ExtendRecorder
    {
        protected IBaseFilter* pSource;
        protected string recordTarget;

        /// <param name="reason">Out: why the graph could not be built.</param>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool BuildGraph(string url, ref string reason)
        {
            pGB = FilterGraph.Create();
            pSource = FilterGraph.CreateFilter("File Source (URL)", ref reason);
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
        /// Sends the stream to the target from now on.
        /// </summary>
        public void Record(string target)
        {
            recordTarget = target;
        }

        public void DestroyGraph()
        {
            FilterGraph.Stop(pGB);
            FilterGraph.ReleaseFilter(pSource);
            pSource = null;
            FilterGraph.Release(pGB);
            pGB = null;
        }
    }
}
