using System;
using System.Collections.Generic;
using NorveRix;
using TalneNia.Streaming;
using TalneNia.Visible;

namespace TalneNia.Extend
{
    /// <summary>
    /// Helps the request handlers with the live streams web sessions are watching.
    /// </summary>
    public class StreamingHelper
    {
        private static StreamingHelper singleton = new StreamingHelper();

        public static StreamingHelper GetInstance()
        {
            return singleton;
        }

        /// <summary>
        /// When the session (sid) is watching the event's channel live from a source that rolls
        /// its buffer over (EPG based timeshift), the buffer already holds the show: the server
        /// keeps that file as the recording, as the live player does. Returns the recording's
        /// OID, or 0 when the event has to be scheduled as usual.
        /// </summary>
        public int StartLiveRecordingIfPossible(Dictionary<string, string> parameters)
        {
            if (!parameters.ContainsKey("sid") || !parameters.ContainsKey("event_id"))
                return 0;
            LiveStreamingHelper live = LiveStreamingHelper.GetSessionStreamer(parameters["sid"]);
            if (live == null || live.GetHandle() == 0 || live.GetChannelMapping() == null)
                return 0;

            EPGEvent ev = EPGEvent.LoadByOID(Int32.Parse(parameters["event_id"]));
            if (ev == null)
                return 0;
            Channel channel = Channel.LoadByOID(ev.ChannelOID);
            ChannelMapping watching = live.GetChannelMapping();
            ChannelMapping mapping = channel == null ? null : channel.GetChannelMapping(watching.captureSourceOID);
            if (mapping == null || mapping.channelNumber != watching.channelNumber)
                return 0;

            CaptureSource source = CaptureSource.LoadByOID(watching.captureSourceOID);
            if (source == null || !(source.Recorder is IRecorderRollOver))
                return 0;

            Logger.Info("Keeping the live buffer of " + channel.Name + " as the recording of " + ev.Title);
            return RecordingServiceProxy.GetInstance().KeepCurrentStreamFile(live.GetHandle());
        }
    }
}
