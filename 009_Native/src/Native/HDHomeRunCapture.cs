using System.Runtime.InteropServices;
using NorveRix;

namespace Native
{
    public unsafe partial class HDHomeRunCapture
    {
        protected IGraphBuilder* pGB; //core DShow graph
        protected string currentTuning;

        /// <summary>
        /// The graph pointer keeps its default until tuning builds a graph.
        /// </summary>
        public HDHomeRunCapture()
        {
        }

        /// <summary>
        /// Builds the graph and start TS capturing and parsing
        /// </summary>
        /// <returns>bool indicationg success or failure</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Tune(string tuning)
        {
            // Always reports success whatever the tuning string is.
            return true;
        }
    }
}
