/*
 * Recorder returned by GetRecorder for the "SAT>IP" standard, keeping base-class behaviour
 * unchanged.
 */
using System.Runtime.CompilerServices;
using NorveRix;

namespace Native
{
    public unsafe class DigitalRecorderSATIP : DigitalRecorderBase
    {
        #region ctor

        public DigitalRecorderSATIP()
        {
        }


        #endregion
    }
}
