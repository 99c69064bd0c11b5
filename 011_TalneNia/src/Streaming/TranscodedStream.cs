/*
 * Runs one live-TV transcoding session on a background thread. The thread asks the recording
 * service for a channel stream, starts a native transcoder that writes to a target file, and keeps
 * renewing the stream until no readers remain. StartTranscodedTV stores the request, starts the
 * worker on its first call, and waits on an AutoResetEvent. The worker sets that event once the
 * transcoder is running, after sending a HEAD or 404 response, or after an error. Readers open the
 * file through GetFileStream and hand it back with ReleaseReference. Those calls, IsExpired and
 * StopImmediately share the counters and timestamps with the worker loop.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;
using NorveRix;

namespace TalneNia.Streaming
{
    // Thread body for transcoding the LiveTV
    public class TranscodedStream
    {
        /// <summary>
        /// Time of the next RenewStream call; each renewal sets it 10 seconds ahead.
        /// </summary>
        DateTime nextRenewal = DateTime.MaxValue;
        /// <summary>
        /// Stays at MaxValue while a reader holds the file. ReleaseReference and IsExpired set it 4
        /// seconds ahead. While it is MaxValue the worker loop can only end through
        /// StopImmediately.
        /// </summary>
        DateTime expireAfter = DateTime.MaxValue;
        /// <summary>
        /// Shared by all instances and incremented once per worker run, so the first file name in a
        /// process gets 1001.
        /// </summary>
        static int uniqueExtra = 1000;
        private const int RENEWAL_SECONDS = 10;
        Thread workerThread;
        string transcodedTargetFile;
        Dictionary<string, string> parameters;
        private AutoResetEvent waitHandle = new AutoResetEvent(false);
        Channel channel;
        Socket conn;
        bool shutdown = false;
        /// <summary>
        /// Count of GetFileStream calls minus ReleaseReference calls. StopImmediately forces it to
        /// zero.
        /// </summary>
        int referenceCount = 0;
        /// <summary>
        /// Null unless the worker caught an exception, in which case it holds the message that
        /// StartTranscodedTV returns as the reason.
        /// </summary>
        string failure;

        public TranscodedStream()
        {
        }

        /// <summary>
        /// Removes only the listed characters, including spaces, so the channel name can go into a
        /// file name; "News 24/HD" becomes "News24HD".
        /// </summary>
        private string GetSafeName(string name)
        {
            name = name.Replace("/", "");
            name = name.Replace("&", "");
            name = name.Replace("\\", "");
            name = name.Replace(":", "");
            name = name.Replace("*", "");
            name = name.Replace("<", "");
            name = name.Replace(">", "");
            name = name.Replace("?", "");
            name = name.Replace(" ", "");
            return name;
        }

        private void WorkerThread()
        {
            string tmp = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/RecordingDirectory", @"C:\temp\");
            // The separator is appended so the file name below joins the directory correctly.
            if (!tmp.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                tmp += Path.DirectorySeparatorChar;
            }

            string client = "default";
            if (parameters.ContainsKey("client"))
            {
                client = parameters["client"];
                // A client id such as "XBMC-abc" supplies sid "abc" when the request carries no
                // sid of its own.
                if (client.StartsWith("XBMC-") && !parameters.ContainsKey("sid"))
                {
                    parameters["sid"] = client.Substring(5);
                    Logger.Debug("XBMC client sid is: " + parameters["sid"]);
                }
            }

            if (parameters.ContainsKey("range"))
            {
                Logger.Debug("Range: " + parameters["range"]);
            }

            uniqueExtra++;
            // With directory C:\temp\, channel "News 24", process id 4321 and counter 1001, this
            // gives C:\temp\live-News24-4321-1001.ts.
            string file = tmp + "live-" + GetSafeName(channel.Name)
                + "-" + Process.GetCurrentProcess().Id + "-" + uniqueExtra + ".ts";
            int handle = 0;

            Logger.Debug("StreamNative@8 (" + file + ")");

            // For a HEAD request only headers are sent and no stream is allocated. Failure stays
            // null, so StartTranscodedTV returns true.
            if (parameters.ContainsKey("verb") && parameters["verb"] == "HEAD")
            {
                string mime = "video/MP2T";
                if (parameters.ContainsKey("mime"))
                {
                    // The unescaped value is used only if it is non-empty and has no control
                    // characters such as CR or LF, which would break the header block. Otherwise
                    // video/MP2T stays.
                    string requestedMime = Uri.UnescapeDataString(parameters["mime"]);
                    bool validMime = requestedMime.Length > 0;
                    foreach (char c in requestedMime)
                    {
                        if (char.IsControl(c))
                        {
                            validMime = false;
                            break;
                        }
                    }
                    if (validMime)
                    {
                        mime = requestedMime;
                    }
                }
                // Send minimal response for HEAD - content-length of 0 will result in Kodi will abort the download,
                // but it will still have the mime-type encoded which helps the detection
                string headResp = "HTTP/1.1 200 OK\r\nServer: LandaRia\r\nConnection: Close\r\nContent-Range: *\r\nContent-Type: " + mime + "\r\n\r\n";
                byte[] headBytes = Encoding.UTF8.GetBytes(headResp);
                conn.Send(headBytes, 0, headBytes.Length, SocketFlags.None);
                waitHandle.Set();
                return;
            }

            // This "LIVE&"-prefixed path is passed both to StartStream and to the transcoder as
            // its source.
            string path = "LIVE&" + file;
            string sid;
            ChannelMapping mapping = null;
            Native.Transcoder transcoder = null;

            try
            {
            lock (this)
            {
                Logger.Debug("about to start stream...");
                handle = RecordingServiceProxy.GetInstance().StartStream(channel.OID, path, 0, out mapping, out sid);
                Logger.Debug("StartStream(" + channel.OID + ":" + channel.Name + ", " + path + ") allocated handle: " + handle);
                Logger.Debug("Handle: " + handle.ToString("X"));
                // A handle whose low 16 bits are zero means no stream was allocated. This return
                // leaves from inside the try, so the cleanup after the catch does not run.
                if ((handle & 0xffff) == 0)
                {
                    string response = "HTTP/1.1 404 Not Found\r\n"
                        + "Server: LandaRia\r\n"
                        + "Connection: Close\r\n\r\n";
                    byte[] responseBytes = Encoding.UTF8.GetBytes(response);
                    conn.Send(responseBytes, 0, responseBytes.Length, SocketFlags.None);
                    waitHandle.Set();
                    return;
                }
                Logger.Debug("StreamNative@9 (storing stream handle: " + handle + ")");
            }
            Logger.Debug("StreamNative@10 (with close monitoring...)");
            // The stream is renewed once before the transcoder starts, and the next renewal is
            // scheduled 10 seconds later.
            Thread.Sleep(1000);
            RecordingServiceProxy.GetInstance().RenewStream(handle);
            nextRenewal = DateTime.Now.AddSeconds(RENEWAL_SECONDS);

                // These defaults (bitrate 2500, 426x240) apply when the parameters are absent or
                // fail to parse.
                int bitrate = 2500;
                string resolutionTemp;
                int widthInt = 426;
                int heightInt = 240;

                // "resolution" wins over "res". "1280x720" gives 1280 and 720. With "1280xabc",
                // width becomes 1280 before the height parse throws, so height stays 240.
                if (parameters.ContainsKey("resolution") || parameters.ContainsKey("res"))
                {
                    resolutionTemp = "";

                    if (parameters.ContainsKey("resolution"))
                    {
                        resolutionTemp = parameters["resolution"].ToLower();
                    }
                    else 
                        if (parameters.ContainsKey("res"))
                    {
                        resolutionTemp = parameters["res"].ToLower();
                    }

                    try
                    {
                        string[] resolutionSplit = resolutionTemp.Split('x');
                        if (resolutionSplit.Length == 2)
                        {
                            widthInt = int.Parse(resolutionSplit[0]);
                            heightInt = int.Parse(resolutionSplit[1]);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug("Unexpected error parsing resolution (" + resolutionTemp + "): " + ex); ;
                    }
                }

                if (parameters.ContainsKey("bitrate"))
                {
                    string bitrateTemp = parameters["bitrate"].ToLower();
                    // "3000k" becomes 3000. A value that fails to parse is logged and 2500 is
                    // kept.
                    if (bitrateTemp.EndsWith("k"))
                    {
                        bitrateTemp = bitrateTemp.Replace("k", "");
                    }
                    try
                    {
                        bitrate = int.Parse(bitrateTemp);
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug("Unexpected error parsing bitrate (" + bitrateTemp + "): " + ex); ;
                    }
                }

                transcoder = new Native.Transcoder();
                // On failure the transcoder returns its message through sid. The throw sends it to
                // the catch below, which stores it in failure.
                if (!transcoder.Transcode(IntPtr.Zero, path, transcodedTargetFile, mapping.serviceType, widthInt, heightInt, bitrate, ref sid))
                    throw new Exception("Transcoder failed: " + sid);

                // Opening the target file checks that it exists. If the open throws, the catch
                // reports the failure to the waiting caller.
                File.Open(transcodedTargetFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite);
                Logger.Debug("Transcoder started");
                // Releases StartTranscodedTV with failure still null, meaning success.
                waitHandle.Set();
                // Each pass checks expiry first, then renewal, and otherwise sleeps 50 ms. With no
                // readers, the loop ends at most about 50 ms after expireAfter passes.
                while (!shutdown)
                {
                    if ((referenceCount == 0) && (expireAfter < DateTime.Now))
                    {
                        shutdown = true;
                    }
                    else
                        if (nextRenewal < DateTime.Now)
                        {
                            RecordingServiceProxy.GetInstance().RenewStream(handle);
                            nextRenewal = DateTime.Now.AddSeconds(RENEWAL_SECONDS);
                        }
                        else
                        {
                            Thread.Sleep(50);
                        }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Unexpected error transcoding stream: " + ex.ToString());
                failure = ex.Message;
                // The event is set here so a caller still waiting in StartTranscodedTV does not
                // block forever. If the event was already set, the error is only recorded.
                waitHandle.Set();
            }
            // Runs after the loop ends normally or after an exception, stopping the transcoder and
            // then releasing the stream handle.
            if (transcoder != null)
            {
                transcoder.Stop();
            }
            if (handle != 0)
            {
                RecordingServiceProxy.GetInstance().StopStream(handle);
            }
        }

        /// <summary>
        /// Only the first call starts the worker and blocks until it signals. Later calls just
        /// overwrite the fields. Returns false with the reason when the transcoder could not start.
        /// </summary>
        public bool StartTranscodedTV(Socket conn, Channel channel, string transcodedTargetFile,
            Dictionary<string, string> parameters, out string reason)
        {
            reason = "";
            // Every call overwrites these fields, but only a worker started by the first call
            // reads them.
            this.transcodedTargetFile = transcodedTargetFile;
            this.parameters = parameters;
            this.conn = conn;
            this.channel = channel;

            if (workerThread == null)
            {
                workerThread = new Thread(WorkerThread);
                workerThread.Name = "Transcode Thread";
                workerThread.IsBackground = true;
                workerThread.Start();
                // Blocks until the worker sets the event in one of its success, HEAD, 404 or error
                // paths.
                waitHandle.WaitOne();
            }

            if (failure != null)
            {
                reason = failure;
                return false;
            }
            return true;
        }

        public void StopImmediately()
        {
            // Join waits at most one second, so this can return before the worker has stopped the
            // transcoder and the stream.
            shutdown = true;
            referenceCount = 0;
            workerThread.Join(1000);
        }

        public void ReleaseReference()
        {
            // The worker stops only when the count is zero and these 4 seconds have passed. A
            // GetFileStream call in between resets the expiry to MaxValue.
            expireAfter = DateTime.Now.AddSeconds(4);
            referenceCount--;
        }

        public bool IsExpired()
        {
            // Querying also pushes expiry 4 seconds ahead. The result is true only once the worker
            // thread has ended.
            expireAfter = DateTime.Now.AddSeconds(4);
            if (workerThread.IsAlive)
                return false;
            return true;
        }

        public FileStream GetFileStream()
        {
            // Each call opens a new read handle that shares write access, so the transcoder can
            // keep writing while readers read.
            expireAfter = DateTime.MaxValue;
            referenceCount++;
            return File.Open(transcodedTargetFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite);
        }
    }
}
