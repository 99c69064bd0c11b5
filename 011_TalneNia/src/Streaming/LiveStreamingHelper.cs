/*
 * Runs one live-TV session per instance and keeps a static table of sessions keyed by sid. Start
 * picks a buffer file name and starts the stream in one of two ways: through the recording engine,
 * or, for the fast264 profile, through a capture graph it builds itself that reads the live stream
 * back over HTTP from this server. It then opens the buffer as a RollingFile and registers the
 * instance. StreamNative reads that growing file and writes it to a response, honouring seek,
 * skip_to and range parameters. Stop and StreamNative share the sequence counter: each bumps it,
 * so a running send loop sees the change and quits. The expected order of calls is Start, then
 * StreamNative and Renew/RenewLease, then Stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using TalneNia;
using TalneNia.Extend;
using TalneNia.Shim;
using TalneNia.Utility;
using NorveRix;

namespace TalneNia.Streaming
{
    public class LiveStreamingHelper
    {
        /// <summary>
        /// Set when the helper is constructed, not when Start runs; skip_to uses the time since
        /// then to estimate the stream's bytes per second.
        /// </summary>
        DateTime startTime = DateTime.UtcNow;
        /// <summary>
        /// Nonzero while a stream is running and reset to 0 by Stop; its upper 16 bits are read as
        /// a capture source OID.
        /// </summary>
        int handle;
        /// <summary>
        /// Filled only by the engine path of Start; the fast264 path leaves it unchanged.
        /// </summary>
        ChannelMapping mapping;
        /// <summary>
        /// Path of the buffer file chosen by Start; StreamNative reads it and Stop deletes it.
        /// </summary>
        string target;
        RollingFile streamInfoFile;
        /// <summary>
        /// A token for abandoning a send: Start resets it to 0, and Stop and every StreamNative
        /// call increment it.
        /// </summary>
        int sequence;
        /// <summary>
        /// Non-null only while a fast264 stream built by this helper exists; Stop uses it to pick
        /// which stopping and cleanup path to take.
        /// </summary>
        GenericCapture genericCapture = null;

        /// <summary>
        /// Removes, one replace at a time, every character the platform forbids in file names, and
        /// also '&amp;'. For example, "A/B &amp; C" becomes "AB  C" on a platform where '/' is
        /// invalid. Removing '&amp;' keeps the name from adding another '&amp;' to the "LIVE&amp;"
        /// string that Start hands to the recording engine.
        /// </summary>
        private string GetSafeName(string name)
        {
            char[] invalid = System.IO.Path.GetInvalidFileNameChars();
            System.Array.ForEach(Path.GetInvalidFileNameChars(),
              c => name = name.Replace(c.ToString(), String.Empty));
            name = name.Replace("&", "");
            return name;
        }

        /// <summary>
        /// Static and shared by all instances. It maps a client sid to its helper, and a later
        /// Start with the same sid replaces the entry.
        /// </summary>
        private static Dictionary<string, LiveStreamingHelper> sessionLookup = new Dictionary<string, LiveStreamingHelper>();
        /// <summary>
        /// Returns null when the sid has never been registered or was removed.
        /// </summary>
        public static LiveStreamingHelper GetSessionStreamer(string sid)
        {
            if (sessionLookup.ContainsKey(sid))
            {
                return sessionLookup[sid];
            }
            return null;
        }

        /// <summary>
        /// Static counter placed in buffer names so that repeated starts of the same channel write
        /// to different files; each Start increments it once.
        /// </summary>
        static int uniqueExtra = 0;

        /// <summary>
        /// Finds the first session whose handle matches, closes its buffer file and drops its
        /// entry.
        /// </summary>
        public static void RemoveDeadSession(int handle)
        {
            foreach (string key in sessionLookup.Keys)
            {
                LiveStreamingHelper h = sessionLookup[key];
                if (h.handle == handle)
                {
                    Logger.Debug("LiveStreamingHelper is removing dead session for " + key);
                    if (h.streamInfoFile != null)
                    {
                        h.streamInfoFile.Close();
                    }
                    // The loop must break after the removal, because .NET throws if a Dictionary
                    // is enumerated further after it has been modified.
                    sessionLookup.Remove(key);
                    break;
                }
            }
        }

        public ChannelMapping GetChannelMapping()
        {
            return mapping;
        }

        public int GetHandle()
        {
            return handle;
        }

        /// <summary>
        /// Requires a "sid" entry in parameters, otherwise the indexer throws. The capture source
        /// is loaded from the handle's upper 16 bits; for example, handle 0x00030005 gives OID 3.
        /// Returns null when no such source exists.
        /// </summary>
        public string GetClientDevice(Dictionary<string, string> parameters)
        {
            string sid = parameters["sid"];
            TalneNia.Visible.CaptureSource captureSource = TalneNia.Visible.CaptureSource.LoadByOID(handle >> 16);
            if (captureSource != null)
            {
                return captureSource.Name;
            }
            return null;
        }

        /// <summary>
        /// Returns false with a reason when channel_id is missing or unknown, when the engine
        /// returns handle 0, or when any exception is thrown. A non-numeric channel_id makes
        /// int.Parse throw, and it ends in the catch below.
        /// </summary>
        public bool Start(Dictionary<string, string> parameters, out string reason)
        {
            reason = "";

            try
            {
                if (!parameters.ContainsKey("channel_id"))
                {
                    reason = "channel_id missing";
                    return false;
                }
                Channel channel = Channel.LoadByOID(int.Parse(parameters["channel_id"]));
                if (channel == null)
                {
                    reason = "channel not found";
                    return false;
                }

                string sid = "default";
                if (parameters.ContainsKey("sid"))
                {
                    sid = parameters["sid"];
                }

                // Both directory settings are given a trailing separator so that a file name can
                // be appended directly.
                string targetFileDirectory = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/RecordingDirectory", @"C:\temp\");
                if (targetFileDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()) == false)
                {
                    targetFileDirectory += Path.DirectorySeparatorChar.ToString();
                }

                // The live buffer directory falls back to the recording directory when it is not
                // set.
                string temp_lib = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/LiveTVBufferDirectory", targetFileDirectory);
                if (temp_lib.EndsWith(Path.DirectorySeparatorChar.ToString()) == false)
                {
                    temp_lib += Path.DirectorySeparatorChar.ToString();
                }

                // For example, with buffer directory C:\temp\, channel "News 24" and counter 0,
                // the path is C:\temp\live-News 24-0.ts. On the engine path the counter is
                // incremented only after this name is built.
                string temp_target = temp_lib + "live-" + GetSafeName(channel.Name) + "-" + uniqueExtra + ".ts";

                target = temp_target;

                if (parameters.ContainsKey("profile") && parameters["profile"] == "fast264")
                {
                    temp_target = temp_lib + "live-" + GetSafeName(channel.Name) + "-fast264-" + uniqueExtra + ".ts";
                    target = temp_target;

                    // In this mode we'll need to bring together our own graph
                    // It uses an InputSourceHTTP that reads the live stream back from this server.
                    genericCapture = new GenericCapture();
                    // The graph is built on the fast264 file name, and the counter is bumped right
                    // after so that the next start gets a fresh graph name and file.
                    genericCapture.BuildGraph("LIVE-264-" + uniqueExtra, 0, target, out reason);
                    uniqueExtra++;

                    // A temporary session is created and passed to AllOtherIPs; its id becomes the
                    // sid of the loopback request built next.
                    string sessionID = SecurityHelper.GetInstance().CreateTempSession();  //extra session, active for this machine
                    SecurityHelper.GetInstance().AllOtherIPs(sessionID);  //extra session to whitelist

                    // The graph reads from this server's own web port (setting, default 8866),
                    // asking /live for the same channel with profile fast264 and the temporary
                    // sid.
                    InputSourceHTTP input_source = new InputSourceHTTP("http://127.0.0.1:" + SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/Port", 8866) + "/live?channel_id=" + parameters["channel_id"] + "&profile=fast264&sid=" + sessionID);

                    genericCapture.SetBaseSource(input_source);
                    handle = genericCapture.StartStream(temp_target, out reason);
                }
                else
                {
                    //old timeshifting start
                    uniqueExtra++;
                    // On the engine path, handle 0 signals failure; on success the engine also
                    // fills mapping.
                    handle = RecordingServiceProxy.GetInstance().StartStream(channel.OID, "LIVE&" + target, handle, out mapping, out reason);
                    if (handle == 0)
                    {
                        Logger.Error("Unable to start live stream for timeshift: " + reason);
                        return false;
                    }
                }

                // Registered only after a successful start. An older helper stored under the same
                // sid is replaced without being stopped.
                sessionLookup[sid] = this;

                sequence = 0;
                Logger.Debug("Started live stream for timeshift");

                // Kept open until Stop or RemoveDeadSession closes it; GetFilename and
                // GetRollingFileDescription read from it.
                streamInfoFile = RollingFile.Open(temp_target, false);
                streamInfoFile.SetManualDelete();
            }
            catch (Exception ex)
            {
                Logger.Debug("Unexpected error starting stream: " + ex.ToString());
                reason = "Unexpected error starting stream: " + ex.Message;
                return false;
            }
            return true;
        }
        public void Stop()
        {
            // Bumping sequence makes any StreamNative loop on this helper stop before its next
            // chunk.
            sequence++;
            //delete old temp_target file
            RollingFile toDelete = RollingFile.Open(target, false);
            // The engine's streams (all but fast264) leave their buffer to the engine, which spares
            // one kept as a recording; Stop may come again for the session's next stream.
            bool engineStream = genericCapture == null;
            // Saved before handle is reset, so the engine cleanup below can still name the stream.
            int stoppedHandle = handle;

            if (handle != 0)
            {
                if (genericCapture != null)
                {
                    genericCapture.StopStream(handle);
                    genericCapture = null;
                }
                else
                {
                    RecordingServiceProxy.GetInstance().StopStream(handle);
                }
                handle = 0;
                Logger.Debug("stopped live stream for timeshift");
            }
            if (streamInfoFile != null)
            {
                streamInfoFile.Close();
                streamInfoFile = null;
            }

            // Reached with a capture only when handle was 0, because the branch above already
            // cleared genericCapture otherwise. Exceptions from its Stop are swallowed.
            if(genericCapture!=null)
            {
                try
                {
                    genericCapture.Stop();
                    genericCapture = null;
                }
                catch (Exception)
                {

                }
            }

            try
            {
                if (engineStream)
                {
                    toDelete.SetManualDelete();
                    toDelete.Close();
                    RecordingServiceProxy.GetInstance().CleanTempFilesForHandle(stoppedHandle);
                    return;
                }
                // fast264 buffers are deleted here directly. If closing or deleting throws, the
                // path is handed to LazyDelete instead.
                toDelete.Close();
                File.Delete(target);
            }
            catch (Exception)
            {
                LazyDelete.GetInstance().Delete(target);
            }
        }

        // Returns a string that the caller can render in a log-file 
        // to diagnose/debug the RollingFile while it's open.
        public string GetRollingFileDescription()
        {
            // Returns null when no buffer file is open, either before Start or after Stop.
            string description = null;

            if (streamInfoFile != null)
            {
                return streamInfoFile.GetFileDescription();
            }
            return description;
        }

        /// <summary>
        /// Returns the segment file the RollingFile is currently on, or null when none is open.
        /// </summary>
        public string GetFilename()
        {
            if (streamInfoFile != null)
            {
                return streamInfoFile.GetCurrentSegmentFile();
            }
            return null;
        }

        /// <summary>
        /// Method renews the lease of the live stream
        /// </summary>
        /// <returns>True if lease is renewed else false is returned</returns>
        public bool Renew()
        {
            // Handle 0 means no stream is running, so there is nothing to renew. Unlike
            // RenewLease, this always asks the engine through RecordingServiceProxy.
            if (handle == 0)
            {
                return false;
            }
            return RecordingServiceProxy.GetInstance().RenewStream(handle);
        }

        /// <summary>
        /// Opens its own RollingFile on target, separate from streamInfoFile, and returns true once
        /// the send ends for any reason, including a client disconnect or Stop. It returns false
        /// only when the file cannot be opened or an exception is thrown.
        /// </summary>
        public bool StreamNative(ServiceResponseStream responseStream, Dictionary<string, string> parameters)
        {
            try
            {
                RollingFile data = RollingFile.Open(target, false);
                if (data != null)
                {
                    using (data)
                    {
                        //flag file as manual delete
                        data.SetManualDelete();

                        // By default the whole current file is sent as a fixed-length body.
                        long written = data.Length;
                        string content_range = null;

                        bool stream_until_quit = false;

                        // A seek value is treated exactly like a range value.
                        if (parameters.ContainsKey("seek"))
                        {
                            parameters["range"] = parameters["seek"];
                        }
                        else if (parameters.ContainsKey("skip_to"))
                        {
                            // The offset is the average bytes per second since construction
                            // multiplied by skip_to. For example, 60,000,000 bytes after 120 s
                            // with skip_to=30 gives 500,000 × 30 = 15,000,000, which becomes the
                            // range "15000000-". Within the first second total_seconds is 0, the
                            // division throws, and the catch returns false.
                            int skip_to = int.Parse(parameters["skip_to"]);
                            TimeSpan ts = DateTime.UtcNow - startTime;
                            int total_seconds = (int)(ts.TotalSeconds);
                            long length = data.Length / total_seconds * skip_to;
                            parameters["range"] = length.ToString() + "-";
                        }
                        else if (target.Contains("-fast264-"))
                        {
                            stream_until_quit = true;
                            parameters["range"] = "0-";
                        }
                        if (parameters.ContainsKey("range"))
                        {
                            string requestRange = parameters["range"];

                            // Stripping "bytes=" lets both the header form "bytes=100-" and the
                            // bare form "100-" parse.
                            requestRange = requestRange.Replace("bytes=", "").Trim();
                            Logger.Debug("Range: " + requestRange);

                            //take the left part just to avoid problems
                            if (requestRange.EndsWith("-"))
                            {
                                //requested only the start from the range (most likely mediaelementplayer)
                                long start = long.Parse(requestRange.Substring(0, requestRange.IndexOf('-')));

                                Logger.Debug("Start location: " + start.ToString() + " (file-size: " + data.Length.ToString() + ")");
                                // For an open-ended range such as "1000-", the send starts at byte
                                // 1000 and runs until the stream ends. written becomes 0, and that
                                // value is what SetMimeType receives.
                                data.Seek(start, SeekOrigin.Begin);
                                stream_until_quit = true;
                                written = 0;
                            }
                            else
                            {
                                //requested the full range
                                long start = long.Parse(requestRange.Substring(0, requestRange.IndexOf('-')));
                                long end = long.Parse(requestRange.Substring(requestRange.IndexOf('-') + 1));
                                // For a closed range such as "0-1315", written is 1316 and the
                                // header reads "Content-Range: bytes 0-1315/<current length>".
                                written = end - start + 1;
                                data.Seek(start, SeekOrigin.Begin);
                                content_range = "Content-Range: bytes " + start.ToString() + "-" + end.ToString() + "/" + data.Length.ToString();

                                Logger.Debug("Start location: " + start.ToString());
                                Logger.Debug("end location: " + end.ToString());
                                Logger.Debug("Response length: " + written.ToString());
                                Logger.Debug(content_range);
                            }
                        }

                        string mime = "video/MP2T";
                        if (parameters.ContainsKey("mime"))
                        {
                            // The mime parameter arrives URL-encoded and is decoded before use.
                            mime = Uri.UnescapeDataString(parameters["mime"]);
                        }

                        responseStream.SetHeader("Accept-Ranges", "bytes");
                        responseStream.SetMimeType(mime, written, content_range);

                        byte[] buffer = new byte[1316];

                        if (stream_until_quit)
                        {
                            Logger.Debug("About to continue streaming until stream stops");
                        }
                        else
                        {
                            Logger.Debug("About to stream " + written.ToString() + " bytes");
                        }
                        // The current sequence value is this send's token; any later Stop or
                        // StreamNative on this helper changes sequence and ends the loop.
                        sequence++;
                        int our_sequence = sequence;

                        long sent = 0;
                        while (stream_until_quit || sent < written)
                        {
                            if (our_sequence != sequence)
                            {
                                Logger.Debug("Connection abandoned...");
                                break;
                            }
                            Logger.Verbose("stream@1 sent=" + sent);
                            int length = buffer.Length;
                            // The last chunk is trimmed to the exact remainder. For example, with
                            // written 3000 and sent 2632, only 368 bytes are read.
                            if (stream_until_quit == false && (sent + length) > written)
                            {
                                length = (int)(written - sent);
                            }
                            int actuallyRead = data.Read(buffer, 0, length);

                            if (actuallyRead > 0)
                            {
                                // A failed Write is taken as a disconnected client, and sending
                                // stops.
                                if (!responseStream.Write(buffer, 0, actuallyRead))
                                {
                                    Logger.Debug("client disconnected");
                                    break;
                                }

                                sent += actuallyRead;
                                Logger.Verbose("sent " + sent.ToString() + " bytes so far");
                            }
                            else
                            {
                                // A zero-byte read ends the send only once the RollingFile reports
                                // it is complete; otherwise the loop tries again right away,
                                // waiting for the writer to catch up.
                                if (data.IsComplete())
                                {
                                    Logger.Debug("End of file");
                                    break;
                                }
                                else
                                {
                                    // This can happen under normal circumstances,
                                    // FMPEG, might be slightly behind?
                                    Logger.Debug("stream@2 got zero bytes");
                                }
                            }
                        }
                        Logger.Debug("Done. Sent " + sent.ToString() + " bytes");
                        data.Close();
                    }
                    return true;
                }
                else
                {
                    // RollingFile.Open returned null, so there is nothing to stream.
                    Logger.Debug("Target no longer exists: " + target);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected error in StreamNative: " + ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Returns false when no stream is running. fast264 streams report true without any call,
        /// and engine streams are renewed through RecordingService directly.
        /// </summary>
        public bool RenewLease()
        {
            bool res = false;
            if (handle != 0)
            {
                if(genericCapture!=null)
                {
                    // Generic capture streams have no lease to renew
                    return true;
                }

                res = RecordingService.GetInstance().RenewStream(handle);
            }
            return res;
        }
    }
}
