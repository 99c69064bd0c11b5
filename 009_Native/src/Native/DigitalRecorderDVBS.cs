using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using NorveRix;

/// <summary>
/// derived from DigitalRecorder Base and this one is specifically for
/// DVB-S cards.  
/// </summary>
namespace Native
{
    public unsafe class DigitalRecorderDVBS : DigitalRecorderBase
    {
        #region variables
        /// <summary>
        /// Polarisation flag, horizontal by default.
        /// </summary>
        bool vertical = false;
        int diseqcAPI = 0;
        #endregion

        #region ctor

        public DigitalRecorderDVBS()
        {
            // Repeats the field initialisers.
            vertical = false;
            diseqcAPI = 0;
        }

        #endregion

        #region protected members

        //virtual function which defines if we want to use the generic
        //networkprovider or the generate microsoft one
        [return: MarshalAs(UnmanagedType.U1)]
        protected override bool UseGenericProvider()
        {
            // DVB-S always takes the non-generic network provider path.
            return false;
        }

        #endregion
    }
}
