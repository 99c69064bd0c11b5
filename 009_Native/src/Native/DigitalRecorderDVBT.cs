/*
 * Recorder returned by GetRecorder for "DVB-T", keeping all base-class behaviour.
 */
using NorveRix;

namespace Native
{
    public unsafe class DigitalRecorderDVBT : DigitalRecorderBase
    {
        #region ctor

        public DigitalRecorderDVBT()
        {
        }

        #endregion
    }
}
