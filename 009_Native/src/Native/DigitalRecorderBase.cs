using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using NorveRix;

namespace Native
{
    public unsafe partial class DigitalRecorderBase
    {
        protected IGraphBuilder* pGB;
        protected string currentTuning;
        protected string constructionLocator;
        /// <summary>
        /// Handles are handed out from 1 upwards, so 0 never names a stream.
        /// </summary>
        protected int nextStreamHandle;
        protected EPGCallbackHandler* pEPGCallbackHandler;
        protected string tunerFilterName;

        #region constructors

        public DigitalRecorderBase()
        {
            pEPGCallbackHandler = null;
            // The first stream gets handle 1.
            nextStreamHandle = 1;
        }

        #endregion

        #region static method

        /// <summary>
        /// Instantiates an instance of the DigitalRecorder class based upon the standard
        /// </summary>
        /// <param name="standard">A string containing the standard.</param>
        public static DigitalRecorderBase GetRecorder(string standard)
        {
            // Matching is exact and case-sensitive; an unknown or null standard yields a plain
            // base recorder.
            if (standard == "DVB-T") return new DigitalRecorderDVBT();
            if (standard == "DVB-S") return new DigitalRecorderDVBS();
            if (standard == "DVB-C") return new DigitalRecorderDVBC();
            if (standard == "ATSC") return new DigitalRecorderATSC();
            if (standard == "QAM") return new DigitalRecorderQAM();
            if (standard == "SAT>IP") return new DigitalRecorderSATIP();
            return new DigitalRecorderBase();
        }

        #endregion

        #region public members

        /// <summary>Tune method </summary>
        /// <param name="tuning">Tuning details containing channel and physicalchannel</param>
        /// <returns>bool indicating success or failure</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool Tune(string tuning)
        {
            // Only stores the tuning string; subclasses that tune hardware override this.
            currentTuning = tuning;
            return true;
        }

        /// <summary>
        /// Returns an unsorted collection of all EPG events.
        /// </summary>
        /// <param name="mappings">A collection of mappings between Service IDs and Channel IDs.</param>
        /// <returns>A list of EPG events.</returns>
        public List<EPGEvent> GetEPGEvents(Dictionary<string, int> mappings)
        {
            List<EPGEvent> allEvents = null;
            // Copied to a local so the null check and the native call use the same pointer.
            EPGCallbackHandler* p = pEPGCallbackHandler;
            if (p != null)
            {
                // Returns null instead of an empty list when no EPG handler exists.
                allEvents = Module1.GetEPGEvents(p, mappings);
            }
      // Keeps this object alive until the native call on its handler has returned.
      GC.KeepAlive(this);
            return allEvents;
        }


        public string GetEPGEventsAsXml()
        {
            string result = null;
            EPGCallbackHandler* p = pEPGCallbackHandler;
            if (p != null)
            {
                // Null when no EPG handler has been attached.
                result = Module1.GetEPGEventsAsXml(p);
            }
     GC.KeepAlive(this);
            return result;
        }


        /// <summary>
        /// set streaming
        /// </summary>
        /// <param name="target">streaming target</param>
        /// <returns>bool indicationg succes or failure</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool SetStreamingURL(string target)
        {
            // The base recorder has no streaming and always reports success.
            return true;
        }

        #endregion

        #region protected members

        //virtual function to return the networkprovider filter for this card/country
        protected virtual IBaseFilter* GetNetworkSpecificProvider()
        {
            // Null means no network provider specific to this card or country.
            return null;
        }

        protected virtual void PreNetworkProviderConnect()
        {
        }

        //virtual function which defines if we want to use the generic
        //networkprovider or the generate microsoft one
        [return: MarshalAs(UnmanagedType.U1)]
        protected virtual bool UseGenericProvider()
        {
            // True by default; DVB-S overrides it to false.
            return true;
        }

        #endregion
    }
}
