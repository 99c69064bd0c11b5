/*
 * Holds a graph builder pointer that the constructor starts as null.
 */
using NorveRix;

namespace Native
{
    public unsafe partial class ExtendRecorder
    {
        protected IGraphBuilder* pGB; //core DShow graph

        public ExtendRecorder()
        {
            pGB = null;
        }
    }
}
