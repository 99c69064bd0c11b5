using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using NorveRix;
using TalneNia.Streaming;

namespace TalneNia.Extend
{
    /// <summary>
    /// channel.* requests: the channel list, and a channel's live stream for another server's
    /// recorder (channel.transcode.initiate, which ExtendRecorder reads as a transport stream).
    /// </summary>
    public class ChannelRequestHandler : BaseRequestHandler
    {
        private static ChannelRequestHandler singleton;
        private static object singletonLock = new object();

        public ChannelRequestHandler()
        {
            singleton = this;
        }

        public static ChannelRequestHandler GetInstance()
        {
            lock (singletonLock)
            {
                // Callers outside the request API may come first.
                if (singleton == null)
                    new ChannelRequestHandler();
                return singleton;
            }
        }

        public override string HandleRequest(string method, Dictionary<string, string> parameters)
        {
            switch (method)
            {
                case "channel.list":
                    return GetChannelList(parameters);
            }
            return null;
        }

        /// <summary>
        /// The channels a source can tune (enabled, with a mapping on an enabled source).
        /// </summary>
        public string GetChannelList(Dictionary<string, string> parameters)
        {
            if (!SessionIsActive(parameters))
                return InvalidSessionResponse(parameters);

            List<Channel> channels = Channel.LoadAvailableChannels();
            if (IsJSON(parameters))
                return "{\"stat\":\"ok\",\r\n" + ToJSON(channels) + "}\r\n";

            StringBuilder response = BeginResponse(parameters);
            response.Append(ToXML(channels));
            return EndResponse(response);
        }

        /// <summary>
        /// The file of the live stream the session is watching, or null when it watches none.
        /// </summary>
        public string GetLiveTVFilename(string sid)
        {
            LiveStreamingHelper helper = LiveStreamingHelper.GetSessionStreamer(sid);
            if (helper == null)
                return null;
            return helper.GetFilename();
        }

        /// <summary>
        /// Starts channel_id live for the session and sends it as it is written, until the client
        /// goes away; then the stream stops. The session's previous live stream is stopped first.
        /// </summary>
        public string StreamLive(ServiceResponseStream responseStream, Dictionary<string, string> parameters)
        {
            if (!SessionIsActive(parameters))
                return InvalidSessionResponse(parameters);
            if (!securityHelper.HasPermission(SecurityHelper.Permissions.Watch, parameters))
                return NotAllowedResponse(parameters);
            if (!parameters.ContainsKey("channel_id"))
                return InvalidArgsResponse(parameters);

            LiveStreamingHelper previous = LiveStreamingHelper.GetSessionStreamer(parameters["sid"]);
            if (previous != null)
                previous.Stop();

            LiveStreamingHelper helper = new LiveStreamingHelper();
            string reason;
            if (!helper.Start(parameters, out reason))
            {
                if (reason == "channel_id missing" || reason == "channel not found")
                    return InvalidArgsResponse(parameters);
                return NoTunerResponse(parameters);
            }

            // The stream is renewed while it is sent, so the engine keeps it past its live stream timeout.
            Timer renewal = new Timer(state => helper.Renew(), null, 10000, 10000);
            try
            {
                // The source needs a moment to connect; the stream is sent from its start.
                string filename = helper.GetFilename();
                for (int i = 0; i < 100 && (!File.Exists(filename) || new FileInfo(filename).Length == 0); i++)
                {
                    Thread.Sleep(100);
                    helper.Renew();
                }
                if (!parameters.ContainsKey("range") && !parameters.ContainsKey("seek") && !parameters.ContainsKey("skip_to"))
                    parameters["range"] = "0-";
                if (!helper.StreamNative(responseStream, parameters) && !responseStream.Started)
                    return UnexpectedErrorResponse("Unable to stream the channel", parameters);
            }
            finally
            {
                renewal.Dispose();
                helper.Stop();
            }
            return null;
        }
    }
}
