/*
 * Recorder returned by GetRecorder for "DVB-C", keeping base behaviour apart from one override.
 */
using System.Runtime.CompilerServices;
using NorveRix;

namespace Native
{
    public unsafe class DigitalRecorderDVBC : DigitalRecorderBase
    {
        #region ctor
        public DigitalRecorderDVBC()
        {
        }

        #endregion

        #region protected members
        /// <summary>
        /// Does nothing before the network provider connects, matching the base.
        /// </summary>
        protected override void PreNetworkProviderConnect()
        {
        }

        #endregion
    }
}
