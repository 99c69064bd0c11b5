/*
 * Acts as a playback proxy that plays nothing itself. It keeps pause, mute, position and duration
 * state locally and turns each command into an activity string plus an optional argument map for
 * the UIController registered on the calling thread. Duration comes from MediaHelper and is
 * replaced by the TimingHelper value when the two differ by more than 20 seconds. It then keeps
 * growing for live names and for `.ts` recordings that are still showing. Track lists come from
 * base64 JSON pushed in earlier, or from a MediaInfoWrapper probe when nothing was pushed. They
 * are returned as XML fragments, and the stored tracks are cleared after each listing. Commands
 * only reach a client after AssociateController has been called on the same thread.
 */
using System;
using System.Collections;
using SkiaSharp;
using NorveRix;
using System.IO;
using System.Collections.Generic;
using TalneNia;
using TalneNia.Utility;
using System.Xml;
using System.Threading;

namespace LandaRia.Players
{
    public class NullPlaybackProxy: IPlaybackProxy
    {
        bool osdVisible = false;
        /// <summary>
        /// Holds the OSD elements built by SetOSD. SetOSD and HideOSD swap in a new list rather
        /// than clearing this one, so a list already handed out by GetRenderList is not changed by
        /// them.
        /// </summary>
        List<UiElement> renderList = new List<UiElement>();
        bool paused = false;

        /// <summary>
        /// Placeholder only: the constructor replaces it with the MediaHelper value before any
        /// caller can read it.
        /// </summary>
        double duration = 100;
        double position = 0;

        string filename = "";
        /// <summary>
        /// Stays 0 unless the constructor found an existing `.ts` file. SetPosition only adds a
        /// byte range to a seek when this is non-zero.
        /// </summary>
        long fileSize = 0;

        bool muted = false;
        bool hasNativeDuration = false;
        /// <summary>
        /// Non-null only while the matching recording has NowShowing status.
        /// UpdateInprogressDuration sets it back to null once the recording is over.
        /// </summary>
        ScheduledRecording recording;
        /// <summary>
        /// Reference point for durations of names starting with "LIVE", which have no fixed length.
        /// </summary>
        DateTime streamStartTime;

        /// <summary>
        /// Tracks pushed by SetSubtitleTracks or found by probing. They are used once by the next
        /// GetSubtitleStreamList and then cleared.
        /// </summary>
        List<MediaInfoSubtitleStream> subtitle_tracks = new List<MediaInfoSubtitleStream>();
        List<MediaInfoAudioStream> audio_tracks = new List<MediaInfoAudioStream>();
        /// <summary>
        /// May be null. When present, it supplies a duration in the constructor and byte offsets
        /// for seeks in recordings.
        /// </summary>
        TimingHelper timingHelper;

        // track which UI controller is associated with which thread - work around shared state inbetween controller implementations
        private static Dictionary<int, UIController> controllers = new Dictionary<int, UIController>();

        /// <summary>
        /// The order matters: the cache is cleared before the duration is read so a grown file is
        /// measured afresh, and the timing check runs before the recording check. Any failure in
        /// either try block is swallowed, leaving the MediaHelper duration, recording null and
        /// fileSize 0.
        /// </summary>
        public NullPlaybackProxy(string filename)
        {
            this.filename = filename;
            // clear cached in case it's changed
            MediaHelper.ClearCache(filename);
            duration = MediaHelper.GetDuration(filename);
            Logger.Debug(string.Format("{0} duration: {1}", filename, duration));

            // for live, we fake a duration as data flows in and out
            streamStartTime = DateTime.UtcNow;

            // try and get more accurate duration using timing info
            timingHelper = TimingHelper.GetTimingHelper(filename);
            try
            {
                if (timingHelper != null)
                {
                    double helperDuration = timingHelper.GetDuration();
                    // A gap of more than 20 seconds is needed to take the helper value. For
                    // example, 3600 against 3615 keeps 3600, while 3600 against 3650 switches to
                    // 3650.
                    if (Math.Abs(helperDuration - duration) > 20.0)
                    {
                        // just compare it to estimated duration right now for recordings since we don't do live via timinghelper yet
                        duration = helperDuration;
                    }
                }
            }
            catch (Exception err)
            {
                Logger.Error(err.ToString());
            }

            // check whether we have an inprogress recording
            try
            {
                // In-progress tracking is only tried for names ending in ".ts". A null filename
                // skips it.
                if (filename != null && filename.EndsWith(".ts"))
                {
                    if (File.Exists(filename))
                    {
                        FileInfo fileInfo = new FileInfo(filename);
                        fileSize = fileInfo.Length;
                    }
                    ScheduledRecording temp = ScheduledRecording.LoadFromFileName(filename);
                    if (temp != null)
                    {
                        // Recordings in any other status are ignored, so their duration stays
                        // fixed from here on.
                        if (temp.Status == RecordingStatus.NowShowing)
                        {
                            recording = temp;
                            Logger.Debug(filename + " is an in-progress recording, so will track of duration");
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Entries are keyed by managed thread id in a static map shared by every proxy instance. A
        /// second call on the same thread replaces the earlier controller.
        /// </summary>
        public static void AssociateController(UIController controller)
        {
            int threadId = Thread.CurrentThread.ManagedThreadId;
            lock (controllers)
            {
                controllers[threadId]= controller;
            }
        }

        /// <summary>
        /// Returns null when the thread never registered. Every caller then skips the client
        /// message but still updates its own local state.
        /// </summary>
        private static UIController GetController(int threadId)
        {
            lock (controllers)
            {
                UIController controller;
                controllers.TryGetValue(threadId, out controller);
                return controller;
            }
        }
        #region IPlaybackProxy Members

        ProxyType IPlaybackProxy.GetProxyType()
        {
            return ProxyType.None;
        }

        /// <summary>
        /// The paused flag changes even when no controller is found.
        /// </summary>
        void IPlaybackProxy.Pause()
        {
            paused = true;
            int threadId = Thread.CurrentThread.ManagedThreadId;
            UIController controller = GetController(threadId);
            if (controller != null)
            {
                controller.SetClientActivity("pause", null);
            }
        }

        void IPlaybackProxy.Play()
        {
            paused = false;
            int threadId = Thread.CurrentThread.ManagedThreadId;
            UIController controller = GetController(threadId);
            if (controller != null)
            {
                controller.SetClientActivity("play", null);
            }
        }

        /// <summary>
        /// Stop sends the activity but leaves the paused flag and position untouched.
        /// </summary>
        void IPlaybackProxy.Stop()
        {
            int threadId = Thread.CurrentThread.ManagedThreadId;
            UIController controller = GetController(threadId);
            if (controller != null)
            {
                controller.SetClientActivity("stop", null);
            }
        }

        bool IPlaybackProxy.IsPaused()
        {
            return paused;
        }

        /// <summary>
        /// There are three cases. In-progress recordings refresh from their schedule; null names or
        /// names starting with "LIVE" report the seconds since construction; everything else
        /// returns the stored value.
        /// </summary>
        double IPlaybackProxy.GetDuration()
        {
            if (recording != null)
            {
                UpdateInprogressDuration();
            }
            else if (filename == null || filename.StartsWith("LIVE"))
            {
                // For example, 90 seconds after the proxy was built this returns 90, so the end
                // moves forward on every call.
                duration = (DateTime.UtcNow - streamStartTime).TotalSeconds;
            }
            return duration;
        }

        double IPlaybackProxy.GetPosition()
        {
            return position;
        }

        double IPlaybackProxy.GetStart()
        {
            return 0;
        }

        /// <summary>
        /// The duration is measured from the recording start to now. For example, a start at 20:00
        /// read at 20:30 gives 1800. The schedule is only reloaded once the known end time has
        /// passed. If the reload reports a status other than NowShowing, the duration is fixed at
        /// end minus start and tracking stops. If the reload returns null, the last duration is
        /// kept and tracking also stops.
        /// </summary>
        void UpdateInprogressDuration()
        {
            if (recording != null)
            {
                if (recording.EndTime < DateTime.UtcNow)
                {
                    // refresh the object from server in case end time has changed
                    recording = ScheduledRecording.LoadFromFileName(filename);
                }
                if (recording != null)
                {
                    TimeSpan timeSpan = DateTime.UtcNow - recording.StartTime;
                    if (recording.Status != RecordingStatus.NowShowing)
                    {
                        // recording has finished - set duration and blank out the tracking object
                        timeSpan = recording.EndTime - recording.StartTime;
                        recording = null;
                    }
                    // The cast to int drops fractional seconds, so 1800.9 becomes 1800.
                    duration = (int)timeSpan.TotalSeconds;
                }
            }
        }

        /// <summary>
        /// For recordings, timing data and duration are refreshed first so the end-of-recording
        /// check below uses current numbers. Names not starting with "LIVE&amp;" send a /stream
        /// request, and the rest send a /live request. Each sets skip_to, adds a duration when it
        /// is positive, and adds an open-ended byte range when an offset can be worked out.
        /// </summary>
        void IPlaybackProxy.SetPosition(double position)
        {
            Logger.Debug("SetPosition: " + position);
            if (recording != null)
            {
                if (timingHelper != null)
                {
                    timingHelper.RefreshIfNecessary();
                }
                // update duration
                UpdateInprogressDuration();
            }
            // don't allow seeking past end of recording since in-progress
            if (position < duration)
            {
                // Reached only when the target is before the duration. A seek to or past the end
                // is dropped without any message, and position keeps its old value.
                this.position = position;
                // A null filename fails this test and falls into the /live branch.
                if (filename != null && !filename.StartsWith("LIVE&"))
                {
                    int positionInt = (int)position;
                    // The path carries the client identifier with its "WebClient:" prefix removed,
                    // the whole-second seek and the escaped filename. For example, seconds 61.7
                    // become seek=61.
                    string temp = "/stream?client=" + PluginHelperFactory.GetPluginHelper().GetClientIdentifier().Replace("WebClient:", "") + "&seek=" + positionInt + "&f=" + Uri.EscapeDataString(filename);
                    // add duration if we know it
                    Dictionary<string, string> args = new Dictionary<string, string>();
                    args["skip_to"] = positionInt.ToString();
                    if (duration > 0)
                    {
                        args["duration"] = ((int)duration).ToString();
                        // NOTE: this is very important for seeking to work - we have to tell the client where in the file we are expecting to seek to since this works like range header requests over HTTP
                        if (fileSize != 0)
                        {
                            // An in-progress file keeps growing, so its length is re-read here. If
                            // that fails, the length captured earlier is used.
                            try
                            {
                                FileInfo fileInfo = new FileInfo(filename);
                                fileSize = fileInfo.Length;
                            }
                            catch (Exception)
                            {
                            }
                            Logger.Debug("fileSize " + fileSize);
                            Logger.Debug("duration " + duration);

                            // we deal with byte offset in file/stream here
                            if (timingHelper != null)
                            {
                                // we don't use timinghelper yet for live TV, so this is always a recording
                                ulong startOffset = timingHelper.GetOffset(positionInt);
                                // The range is written as "offset-", an open end, so the client
                                // reads from that byte to the end.
                                args["range"] = startOffset + "-";
                                Logger.Debug("startOffset (via helper):" + startOffset);

                            }
                            else
                            {
                                // bit of a guess here - use estimated bit rate to guess where we should be
                                // need to start and stop at TS boundaries otherwise we get a glitch at the BORDER (pun)
                                long startOffset = (long)(fileSize / (double)duration * position);
                                // Without timing data, the offset is the proportional share of the
                                // file rounded down to a 188-byte boundary. For example, 1,000,000
                                // bytes, a duration of 100 and a position of 1 give 10000, which
                                // rounds down to 9964.
                                startOffset = (startOffset / 188) * 188;
                                args["range"] = startOffset + "-";
                                Logger.Debug("startOffset:" + startOffset);
                            }
                        }
                    }
                    // The seek is only sent when this thread has a controller. Position was
                    // already updated either way.
                    int threadId = Thread.CurrentThread.ManagedThreadId;
                    UIController controller = GetController(threadId);
                    if (controller != null)
                    {
                        Logger.Debug("Seek: " + position);
                        controller.SetClientActivity(temp, args);
                    }
                }
                else
                {
                    int positionInt = (int)position;
                    // The channel id is always 0 in the request; the live source is chosen by the
                    // range below.
                    string temp = "/live?channel_id=" + 0;
                    // add duration if we know it
                    Dictionary<string, string> args = new Dictionary<string, string>();
                    args["skip_to"] = positionInt.ToString();
                    if (duration > 0)
                    {
                        args["duration"] = ((int)duration).ToString();
                    }

                    // Only names of the form "LIVE&<path>" get a range. The text after the first
                    // "&" is opened as a RollingFile, and no range is added if that returns null.
                    if (filename != null && filename.StartsWith("LIVE&"))
                    {
                        // calculate range
                        RollingFile file = RollingFile.Open(filename.Substring(filename.IndexOf("&") + 1), true);
                        if (file != null)
                        {
                            // The RollingFile suggests the byte offset for the whole-second
                            // position.
                            ulong startOffset = file.SuggestOffset(positionInt);

                            args["range"] = startOffset + "-";
                        }
                    }
                    int threadId = Thread.CurrentThread.ManagedThreadId;
                    UIController controller = GetController(threadId);
                    if (controller != null)
                    {
                        Logger.Debug("Seek: " + position);
                        controller.SetClientActivity(temp, args);
                    }
                }
            }
        }

        string GetFilename()
        {
            return filename;
        }

        /// <summary>
        /// Volume steps do nothing here, and GetVolume below always reports 100.
        /// </summary>
        void IPlaybackProxy.IncreaseVolume()
        {
        }

        void IPlaybackProxy.DecreaseVolume()
        {
        }

        /// <summary>
        /// The mute flag changes locally even when no controller is registered for this thread.
        /// </summary>
        void IPlaybackProxy.Mute()
        {
            muted = true;
            int threadId = Thread.CurrentThread.ManagedThreadId;
            UIController controller = GetController(threadId);
            if (controller != null)
            {
                controller.SetClientActivity("mute", null);
            }
        }

        void IPlaybackProxy.Unmute()
        {
            muted = false;
            int threadId = Thread.CurrentThread.ManagedThreadId;
            UIController controller = GetController(threadId);
            if (controller != null)
            {
                controller.SetClientActivity("unmute", null);
            }
        }

        bool IPlaybackProxy.IsMuted()
        {
            return muted;
        }

        double IPlaybackProxy.GetVolume()
        {
            return 100;
        }

        void IPlaybackProxy.SetVolume(double volume)
        {
        }

        SKColor IPlaybackProxy.GetTransparentColor()
        {
            return SKColors.Transparent;
        }

        /// <summary>
        /// Each element is rebuilt with a "-copy" suffix on its name, using the same rect and image
        /// value, into a new list that replaces the old one.
        /// </summary>
        void IPlaybackProxy.SetOSD(List<UiElement> renderList)
        {
            // An empty list hides the OSD and leaves an empty render list.
            if (renderList.Count > 0)
            {
                // call from same thread - we need to clone these images since they will be disposed by calling code after this returns
                this.renderList = new List<UiElement>();
                foreach (UiElement element in renderList)
                {
                    // do an actual copy of the image
                    UiElement newElementToAdd = new UiElement(element.name + "-copy", element.rect, element.image);
                    this.renderList.Add(newElementToAdd);
                }
                osdVisible = true;
            }
            else
            {
                osdVisible = false;
                this.renderList = new List<UiElement>();
            }
        }

        /// <summary>
        /// The value can be overwritten again by GetDuration or SetPosition for live names and
        /// in-progress recordings.
        /// </summary>
        public void SetDuration(double duration)
        {
            this.duration = duration;
        }
        /// <summary>
        /// A position past the end pushes the duration 2 seconds beyond it. For example, position
        /// 105 with duration 100 gives a duration of 107, which keeps later seeks to that point
        /// below the end.
        /// </summary>
        public void SetCurrentPosition(double position)
        {
            this.position = position;
            if (position > duration)
            {
                this.duration = position + 2.0;
            }
        }
        public List<UiElement> GetRenderList()
        {
            return renderList;
        }

        void IPlaybackProxy.HideOSD()
        {
            renderList = new List<UiElement>();
            osdVisible = false;
        }

        /// <summary>
        /// The interface version always returns an empty list. The public overload that takes a
        /// filename does the real work.
        /// </summary>
        List<string> IPlaybackProxy.GetAudioStreamList()
        {
            return new List<string>();
        }

        /// <summary>
        /// Decoded tracks are appended to any already pushed and are used by the next
        /// GetAudioStreamList(filename). If decoding or parsing fails, the error is logged and any
        /// tracks added before the failure stay.
        /// </summary>
        void IPlaybackProxy.SetAudioTracks(string base64Json)
        {
            if (string.IsNullOrEmpty(base64Json))
            {
                return;
            }

            try
            {
                // Url-safe Base64 may use '-' and '_' instead of '+' and '/', and omit padding
                string normalizedInput = base64Json.Replace('-', '+').Replace('_', '/');
                // This pads the length to a multiple of 4. For example, 10 characters give (4 - 2)
                // % 4 = 2 '=' signs, and 12 characters give (4 - 0) % 4 = 0.
                int missingPadding = (4 - (normalizedInput.Length % 4)) % 4;
                string paddedInput = normalizedInput.PadRight(normalizedInput.Length + missingPadding, '=');

                byte[] data = Convert.FromBase64String(paddedInput);
                string json = System.Text.Encoding.UTF8.GetString(data);
                var array = Newtonsoft.Json.Linq.JArray.Parse(json);
                foreach (var item in array)
                {
                    audio_tracks.Add(new MediaInfoAudioStream
                    {
                        Id           = item.Value<int>("Id"),
                        Language     = item.Value<string>("Language") ?? "",
                        CodecName    = item.Value<string>("CodecName") ?? "",
                        Bitrate      = item.Value<int>("Bitrate"),
                        StreamNumber = item.Value<int>("StreamNumber"),
                        Channels     = item.Value<int>("Channels")
                    });
                }
            }
            catch (Exception err)
            {
                // not the end of the world if this fails right now - log and continue
                Logger.Debug("ParseSubtitleTracks failed: " + err.Message);
            }
        }
        /// <summary>
        /// The file is probed only when no tracks were pushed in. Each track then becomes one
        /// AudioStream XML fragment, and the stored tracks are cleared so the next call starts
        /// fresh.
        /// </summary>
        public List<string> GetAudioStreamList(string filename)
        {
            List<string> matchingTracks = new List<string>();

            // we return a minimal XML document describing each string found
            if (audio_tracks.Count == 0) {
                try
                {
                    Logger.Debug("Will look for audio streams in " + filename);
                    MediaInfoWrapper wrapper = new MediaInfoWrapper(filename, false);
                    // A null Version means the media probe did not load, so no tracks are taken
                    // from it.
                    if (wrapper.Version != null)
                    {
                        if (wrapper.AudioStreams.Count > 0)
                        {
                            audio_tracks = wrapper.AudioStreams;
                        }
                    }
                    else
                    {
                        Logger.Warn("Unable to load mediainfo for file");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("Unexpected error getting stream info: " + ex.ToString());
                }
            }

            foreach (MediaInfoAudioStream stream in audio_tracks)
            {
                string channels = "2:0";
                // Only 6 and 5 channels get their own labels. Every other count, including 1 or 8,
                // is shown as "2:0".
                if (stream.Channels == 6)
                {
                    channels = "5:1";
                }
                else if (stream.Channels == 5)
                {
                    channels = "5:0";
                }
                string lang = stream.Language;
                if (string.IsNullOrEmpty(lang))
                {
                    lang = "Audio";
                }
                // For example, language "eng", codec "AC3" and 6 channels give "eng [AC3 5:1]". An
                // empty language shows as "Audio".
                string description = lang + " [" + stream.CodecName + " " + channels + "]";
                string id = stream.Id.ToString();
                string type = stream.CodecName;
                string streamDescription = "";
                streamDescription = streamDescription + "<AudioStream>\r\n";
                streamDescription = streamDescription + "  <Description>" + description + "</Description>\r\n";
                streamDescription = streamDescription + "  <Type>" + type + "</Type>\r\n";
                streamDescription = streamDescription + "  <PID>" + id + "</PID>\r\n";
                streamDescription = streamDescription + "  <Language>" + lang + "</Language>\r\n";
                streamDescription = streamDescription + "</AudioStream>\r\n";
                matchingTracks.Add(streamDescription);
            }
            audio_tracks.Clear();

            return matchingTracks;
        }

        /// <summary>
        /// Expects one fragment as produced by GetAudioStreamList. Its PID and Language values are
        /// sent as the "audio" activity, and nothing is sent when no PID node is found. Resolution
        /// of external XML resources is turned off before loading.
        /// </summary>
        void IPlaybackProxy.SetAudioStream(string streamXML)
        {
            Logger.Debug(streamXML);
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(streamXML);
            if (doc.SelectSingleNode("/AudioStream/PID") != null)
            {
                int threadId = Thread.CurrentThread.ManagedThreadId;
                UIController controller = GetController(threadId);
                if (controller != null)
                {
                    Dictionary<string, string> args = new Dictionary<string, string>();
                    args["id"] = doc.SelectSingleNode("/AudioStream/PID").InnerText;
                    args["language"] = doc.SelectSingleNode("/AudioStream/Language").InnerText;
                    controller.SetClientActivity("audio", args);
                }
            }
        }

        /// <summary>
        /// A null filename returns an empty list, without even the Disabled entry.
        /// </summary>
        List<string> IPlaybackProxy.GetSubtitleStreamList()
        {
            if (filename != null)
            {
                return GetSubtitleStreamList(filename);
            }
            return new List<string>();
        }

        /// <summary>
        /// Works like SetAudioTracks. Tracks are appended, used by the next GetSubtitleStreamList
        /// and then cleared there.
        /// </summary>
        void IPlaybackProxy.SetSubtitleTracks(string base64Json)
        {
            if (string.IsNullOrEmpty(base64Json))
            {
                return;
            }

            try
            {
                // Url-safe Base64 may use '-' and '_' instead of '+' and '/', and omit padding
                string normalizedInput = base64Json.Replace('-', '+').Replace('_', '/');
                int missingPadding = (4 - (normalizedInput.Length % 4)) % 4;
                string paddedInput = normalizedInput.PadRight(normalizedInput.Length + missingPadding, '=');

                byte[] data = Convert.FromBase64String(paddedInput);
                string json = System.Text.Encoding.UTF8.GetString(data);
                var array = Newtonsoft.Json.Linq.JArray.Parse(json);
                foreach (var item in array)
                {
                    subtitle_tracks.Add(new MediaInfoSubtitleStream
                    {
                        Id = item.Value<int>("Id"),
                        Language = item.Value<string>("Language") ?? "",
                        Format = item.Value<string>("Format") ?? "",
                        StreamNumber = item.Value<int>("StreamNumber")
                    });
                }
            }
            catch (Exception err)
            {
                // not the end of the world if this fails right now - log and continue
                Logger.Debug("ParseSubtitleTracks failed: " + err.Message);
            }
        }
        /// <summary>
        /// The first entry is always a Disabled stream with PID 0, so picking it sends type None
        /// and id 0. Pushed tracks are used if there are any; otherwise the file is probed. Each
        /// track is mapped by the prefix of its format name, and any exception is logged and
        /// returns the entries built so far.
        /// </summary>
        public List<string> GetSubtitleStreamList(string filename)
        {
            List<string> matchingTracks = new List<string>();

            // we return a minimal XML document describing each string found
            try
            {
                string disabled = "";
                disabled = disabled + "<SubtitleStream>\r\n";
                disabled = disabled + "  <Description>Disabled</Description>\r\n";
                disabled = disabled + "  <Type>None</Type>\r\n";
                disabled = disabled + "  <PID>0</PID>\r\n";
                disabled = disabled + "  <Language>None</Language>\r\n";
                disabled = disabled + "</SubtitleStream>\r\n";
                matchingTracks.Add(disabled);
                // The probe result is only taken when it reports a version and subtitles.
                if (subtitle_tracks.Count == 0) {
                    if (filename != null)
                    {
                        Logger.Debug("Will look for subtitles streams in " + filename);
                        MediaInfoWrapper wrapper = new MediaInfoWrapper(filename, false);
                        if (wrapper.Version != null && wrapper.HasSubtitles)
                        {
                            subtitle_tracks = wrapper.SubtitleStreams;
                        }
                    }
                    else
                    {
                        // With no pushed tracks and no filename, only the Disabled entry is
                        // returned.
                        Logger.Warn("Unable to look for streams in unknown file");
                        return matchingTracks;
                    }
                }
                foreach (MediaInfoSubtitleStream stream in subtitle_tracks)
                {
                    string description = stream.Language + " [" + stream.Format + " " + stream.Id + "]";
                    string id = stream.Id.ToString();
                    string format = stream.Format;
                    // Format prefixes are checked in the order DVB, Teletext, EIA, then anything
                    // else. DVB entries carry no Language element.
                    if (format.StartsWith("DVB"))
                    {
                        string streamLine = "";
                        streamLine = streamLine + "<SubtitleStream>\r\n";
                        streamLine = streamLine + "  <Description>" + description + "</Description>\r\n";
                        streamLine = streamLine + "  <Type>DVBSubtitles</Type>\r\n";
                        streamLine = streamLine + "  <PID>" + id + "</PID>\r\n";
                        streamLine = streamLine + "</SubtitleStream>\r\n";
                        matchingTracks.Add(streamLine);
                    }
                    else if (format.StartsWith("Teletext"))
                    {
                        int pageNumber = 2049;
                        string streamLine = "";
                        streamLine = streamLine + "<SubtitleStream>\r\n";
                        streamLine = streamLine + "  <Description>" + description + "</Description>\r\n";
                        streamLine = streamLine + "  <Type>Teletext</Type>\r\n";
                        streamLine = streamLine + "  <PID>" + id + "</PID>\r\n";
                        streamLine = streamLine + "  <Page>" + pageNumber + "</Page>\r\n";
                        streamLine = streamLine + "</SubtitleStream>\r\n";
                        matchingTracks.Add(streamLine);
                    }
                    else if (format.StartsWith("EIA"))
                    {
                        // Closed captions are embedded in Video streams and have a Stream number not an ID - work out which CC stream this is and assume that from the stream ID
                        description = "Closed Captions [CC-" + (stream.StreamNumber + 1) + "]";
                        string streamLine = "";
                        streamLine = streamLine + "<SubtitleStream>\r\n";
                        streamLine = streamLine + "  <Description>" + description + "</Description>\r\n";
                        streamLine = streamLine + "  <Type>ClosedCaptions</Type>\r\n";
                        streamLine = streamLine + "  <PID>" + (stream.Id + 1) + "</PID>\r\n";
                        streamLine = streamLine + "  <Language>" + stream.Language + "</Language>\r\n";
                        streamLine = streamLine + "</SubtitleStream>\r\n";
                        matchingTracks.Add(streamLine);
                    }
                    else
                    {
                        // unknown, but give it a try
                        string streamLine = "";
                        streamLine = streamLine + "<SubtitleStream>\r\n";
                        streamLine = streamLine + "  <Description>" + description + "</Description>\r\n";
                        streamLine = streamLine + "  <Type>Other</Type>\r\n";
                        streamLine = streamLine + "  <PID>" + id + "</PID>\r\n";
                        streamLine = streamLine + "  <Language>" + stream.Language + "</Language>\r\n";
                        streamLine = streamLine + "</SubtitleStream>\r\n";
                        matchingTracks.Add(streamLine);
                    }
                }
                // The clear is reached only when the loop finishes without an exception.
                subtitle_tracks.Clear();
            }
            catch (Exception err)
            {
                Logger.Error("Unexpected error getting stream info: " + err.ToString());
            }
            return matchingTracks;
        }

        /// <summary>
        /// Type, PID and Description are always sent, and Language is added only when the fragment
        /// has one. The Disabled entry and DVB entries therefore differ in which keys reach the
        /// client.
        /// </summary>
        void IPlaybackProxy.SetSubtitleStream(string streamXML)
        {
            Logger.Debug(streamXML);
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(streamXML);
            if (doc.SelectSingleNode("/SubtitleStream/PID") != null)
            {
                int threadId = Thread.CurrentThread.ManagedThreadId;
                UIController controller = GetController(threadId);
                if (controller != null)
                {
                    Dictionary<string, string> args = new Dictionary<string, string>();
                    args["type"] = doc.SelectSingleNode("/SubtitleStream/Type").InnerText;
                    args["id"] = doc.SelectSingleNode("/SubtitleStream/PID").InnerText;
                    args["desc"] = doc.SelectSingleNode("/SubtitleStream/Description").InnerText;
                    if (doc.SelectSingleNode("/SubtitleStream/Language") != null)
                    {
                        args["language"] = doc.SelectSingleNode("/SubtitleStream/Language").InnerText;
                    }
                    controller.SetClientActivity("subtitle", args);
                }
            }
        }

        /// <summary>
        /// Aspect ratio is not handled here: the mode list is empty, set requests are ignored and
        /// the mode always reads "Auto".
        /// </summary>
        List<string> IPlaybackProxy.GetAspectRatioModes()
        {
            return new List<string>();
        }

        void IPlaybackProxy.SetAspectRatioMode(string mode)
        {
        }
        string IPlaybackProxy.GetAspectRatioMode()
        {
            return "Auto";
        }

        #endregion

        /// <summary>
        /// Live and file switching and info requests do nothing in this proxy.
        /// </summary>
        public void DropOutOfLive()
        {
        }

        public void JumpToLive()
        {
        }

        public void SwitchToFile(string target)
        {
        }

        public void GetInfo(Hashtable args)
        {
        }
    }
}
