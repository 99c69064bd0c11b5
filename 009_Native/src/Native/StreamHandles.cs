// Stand-in for the stream writers of Unmanaged.dll's native capture graphs (their C++ side is not in
// the tree): it hands out the handles of the streams a running graph writes and keeps their targets;
// nothing is written. AnalogHDRecorder, AnalogRecorder and HDHomeRunCapture share it.
using System.Collections.Generic;

namespace Native
{
    /// <summary>
    /// The streams of one capture graph by handle (from 1 upwards), each with its target.
    /// </summary>
    class StreamHandles
    {
        private int nextStreamHandle = 1;
        private Dictionary<int, string> streamTargets = new Dictionary<int, string>();

        /// <returns>The stream handle, or 0 when the graph is not running.</returns>
        public int StartStream(bool running, string target)
        {
            if (!running)
                return 0;
            int handle = nextStreamHandle++;
            streamTargets[handle] = target;
            return handle;
        }

        public void StopStream(int handle)
        {
            streamTargets.Remove(handle);
        }

        public bool Contains(int handle)
        {
            return streamTargets.ContainsKey(handle);
        }

        public void Clear()
        {
            streamTargets.Clear();
        }
    }
}
