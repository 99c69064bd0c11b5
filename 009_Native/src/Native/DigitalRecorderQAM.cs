/*
 * Recorder returned by GetRecorder for "QAM"; its constructor adds nothing to the base.
 */
using System.Runtime.CompilerServices;
using NorveRix;

namespace Native
{
    public unsafe class DigitalRecorderQAM : DigitalRecorderBase
    {
        #region ctor

        public DigitalRecorderQAM()
        {
        }

        #endregion
    }
}
