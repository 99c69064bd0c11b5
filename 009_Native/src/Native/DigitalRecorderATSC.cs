/*
 * Recorder returned by GetRecorder for "ATSC", relying wholly on base-class behaviour.
 */
using NorveRix;

namespace Native
{
    public unsafe class DigitalRecorderATSC : DigitalRecorderBase
    {
        #region ctor

        public DigitalRecorderATSC()
        {
        }

        #endregion
    }
}
