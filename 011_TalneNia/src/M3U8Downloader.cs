/*
 * Pulls an HLS live playlist over HTTP or from a local file, picks a variant when given a master
 * playlist, and streams its segments into an ITSWriter, decrypting them when the playlist names an
 * AES key. Start fetches the playlist once on the caller's thread to validate it, then launches a
 * background worker; Stop flags that worker, cancels in-flight requests and waits for it.
 * DownloadM3U8 follows redirects and variant links and records the final playlist URL that
 * relative segment and key URIs resolve against. The worker polls the playlist, parses its tags
 * into a queue of segments, trims the queue to a bounded backlog and skips segments it has already
 * handled. When every variant pairs with a separate audio rendition, streaming is refused and the
 * chosen video and audio URLs are offered through SeparateStreams instead.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using TalneNia;
using TalneNia.Writer;
using NorveRix;

namespace TalneNia
{
    /// <summary>
    /// All mutable state lives in fields shared by the caller's thread (Start, Stop, IsRunning) and
    /// the single worker thread.
    /// </summary>
    internal class M3U8Downloader
    {
        /// <summary>
        /// One media segment to fetch, carrying the encryption and byte-range settings in force
        /// when its URI line was parsed.
        /// </summary>
        class Segment
        {
            public string url;
            public long offset;
            /// <summary>
            /// Offset and size both 0 mean the whole resource is requested; otherwise they become
            /// an HTTP Range header.
            /// </summary>
            public int size;
            /// <summary>
            /// Null means the body is written as received; any other value makes the worker decrypt
            /// with the key fetched from encryptionKeyURL.
            /// </summary>
            public string encryptionType;
            public byte[] encryptionIV;
            public string encryptionKeyURL;
        }
        /// <summary>
        /// One client serves playlists, segments and keys, so credentials, timeout and default
        /// headers apply to all of them.
        /// </summary>
        private System.Net.Http.HttpClient client;
        /// <summary>
        /// Starts as the constructor argument without its header suffix; DownloadM3U8 may replace
        /// it with a resolved playlist URL, so later polls go straight to that playlist.
        /// </summary>
        private string url;
        /// <summary>
        /// URI of the last playlist response; every relative segment and key URI is resolved
        /// against it.
        /// </summary>
        private string finalURL;
        private ITSWriter target;
        private Thread downloaderThread;
        /// <summary>
        /// Set by Stop, by the worker after a long error streak and when the worker exits; read by
        /// the worker loops and by IsRunning.
        /// </summary>
        private bool stopping = false;
        /// <summary>
        /// Turned false when the separate audio/video case is detected.
        /// </summary>
        private bool isTS = true;
        private List<string> headers = new List<string>();
        private bool obfuscate;
        private Uri pathURI;
        private bool usaIptvMode;
        /// <summary>
        /// Text of the last playlist the worker fully handled; an identical fetch means nothing new
        /// has arrived and leads to a wait.
        /// </summary>
        private string lastM3U8 = "";
        /// <summary>
        /// Taken from EXT-X-MEDIA-SEQUENCE; drives segment identifiers and derived IVs.
        /// </summary>
        private int currentMediaSequence = 0;
        /// <summary>
        /// Taken from EXT-X-TARGETDURATION, 6 until one is seen; it sets both the backlog limit and
        /// the poll wait.
        /// </summary>
        private int currentTargertDuration = 6;
        /// <summary>
        /// Set when DownloadM3U8 meets a case Start must refuse: separate audio/video renditions or
        /// an MP4 variant.
        /// </summary>
        private string failureReason;
        /// <summary>
        /// Read from settings; when true, polls after the first go to the final media playlist URL.
        /// </summary>
        private bool useFinalUrl;
        private string separateVideoURL;
        private string separateAudioURL;
        /// <summary>
        /// 0 means no preference, so the highest bandwidth wins; set from a preferred_bitrate pair
        /// in the header suffix.
        /// </summary>
        private int preferredBitrate;

        /// <summary>
        /// The URL may carry user info for credentials and, after a '|', extra request headers as
        /// name=value pairs joined by '&amp;'. The header part is removed from this.url, but the
        /// host checks at the end still test the full argument.
        /// </summary>
        public M3U8Downloader(string url, ITSWriter target)
        {
            this.url = url;
            this.target = target;

            var handler = new HttpClientHandler() { AllowAutoRedirect = true };

            var uriTest = new Uri(url);
            // User info of the form name:password becomes handler credentials, which the handler
            // sends when a server asks for authentication.
            if (uriTest.UserInfo != null && uriTest.UserInfo != "")
            {
                var username = uriTest.UserInfo.Split(':')[0];
                var password = uriTest.UserInfo.Split(':')[1];
                handler.Credentials = new NetworkCredential(username, password);
            }
            client = new HttpClient(handler);
            // Timeout in milliseconds, 8000 unless configured; it covers every playlist, segment
            // and key request made with this client.
            var timeOut = SettingsHelper.GetInstance().GetSetting("/Settings/General/M3U8DownloadTimeout", 8000);
            client.Timeout = TimeSpan.FromMilliseconds(timeOut);
            Logger.Verbose("Initializing M3U8Downloader for url:"+IPTVLogging.ObfuscateForLogging(url));
            useFinalUrl = SettingsHelper.GetInstance().GetSetting("/Settings/General/UseFinalM3U8", false);
            
            client.DefaultRequestHeaders.Add("accept", "*/*");
            // The default User-Agent is skipped when the URL text mentions User-Agent, so one
            // supplied in the header suffix is the only value sent.
            if (!url.Contains("User-Agent"))
            {
                client.DefaultRequestHeaders.Add("User-Agent", "VLC/3.3.0 LibVLC/3.3.0");
            }
            if (url.Contains("|"))
            {
                Logger.Verbose("Will use http headers:");
                // The suffix is HTML-decoded as a whole, and each value is then URL-decoded. For
                // example '|Referer=a%2Fb&preferred_bitrate=2000000' adds a Referer header with
                // value a/b and sets preferredBitrate to 2000000 instead of sending it. Pairs
                // without '=' are ignored.
                string[] headers = HttpUtility.HtmlDecode(url.Substring(url.IndexOf('|')+1)).Split('&');
                foreach (string s in headers)
                {
                    if (s.Contains("="))
                    {
                        string h = s.Substring(0, s.IndexOf("="));
                        string v= HttpUtility.UrlDecode( s.Substring(s.IndexOf("=")+1));
                        if (h=="preferred_bitrate")
                        {
                            preferredBitrate = int.Parse(v);
                        }
                        else
                        {
                            client.DefaultRequestHeaders.Add(h, v);
                        }
                        Logger.Verbose("  "+h+" : "+v);
                    }
                }
                // The first '|' separates the URL from the headers; anything after it is not part
                // of the request URL.
                this.url = url.Substring(0,url.IndexOf('|'));
            }
            if (url.Contains("vipottbpkstream") || url.Contains("usaiptv"))
            {
                SetAllowUnsafeHeaderParsing20();
            }

            usaIptvMode = false;
            // A host-name match here makes the worker keep only the newest segment of each
            // playlist.
            if (url.Contains("usaiptv.ddns.net"))
            {
                usaIptvMode = true;
            }

        }

        public static bool SetAllowUnsafeHeaderParsing20()
        {
            return true;
        }
        public string GetTarget()
        {
            return "data";
        }
        /// <summary>
        /// Returns false once DownloadM3U8 has found separate audio and video renditions.
        /// </summary>
        public bool IsTransportStream()
        {
            return isTS;
        }
        /// <summary>
        /// Returns false with a reason when the first fetch throws or DownloadM3U8 sets
        /// failureReason, for example in the separate audio/video case; no thread is started then.
        /// </summary>
        public bool Start(out string reason)
        {
            reason = "";
            stopping = false;
            string obfuscatedURL = IPTVLogging.ObfuscateForLogging(this.url);
            Logger.Debug( "Checking m3u8 stream (" + obfuscatedURL + ")");
 
            try
            {
                // Blocks until the first playlist and any variant it leads to are fetched; this
                // sets finalURL and may rewrite url before the worker reads them.
                var m3u8 = DownloadM3U8(url).Result;
            }
            catch(Exception e) { reason = e.Message;
                return false;
            }
            if (failureReason != null)
            {
                reason = failureReason;
                return false;
            }
            Logger.Debug("Starting m3u8 stream...");

            downloaderThread = new Thread(WorkerThread);
            downloaderThread.Name = "M3U8 Downloader";
            // A background thread does not keep the process alive on exit.
            downloaderThread.IsBackground = true;
            downloaderThread.Start();
            return true;
        }

        /// <summary>
        /// Setting the flag first lets the worker leave its loops, and cancelling pending requests
        /// aborts a blocking fetch so the join can finish. The join waits at most 5 seconds, after
        /// which the reference is dropped whether or not the thread has ended.
        /// </summary>
        public void Stop()
        {
            stopping = true;
            string obfuscatedURL = IPTVLogging.ObfuscateForLogging(this.url);

            Logger.Debug( "Stopping m3u8 stream (" + obfuscatedURL + ")");
            if (downloaderThread != null)
            {
                try
                {
                    Logger.Debug("Cancelling pending requests");
                    client.CancelPendingRequests();

                }
                catch (Exception ex)
                { }

                downloaderThread.Join(5000);
                downloaderThread = null;
            }
        }
        /// <summary>
        /// Cipher settings the worker uses for segment decryption: CBC with 128-bit key and block,
        /// the key and IV being supplied per segment through CreateDecryptor.
        /// </summary>
        private static RijndaelManaged GetCryptoAlgorithm()
        {
            var cryptoAlgorithm = new RijndaelManaged
            {
                Padding = PaddingMode.ISO10126,
                Mode = CipherMode.CBC,
                KeySize = 128,
                BlockSize = 128
            };
            return cryptoAlgorithm;
        }

        private static ICryptoTransform GetCryptoAlgorithm(byte[] key, byte[] iv)
        {
            var cryptoAlgorithm = Aes.Create();
            cryptoAlgorithm.Key = key;
            if (iv != null)
            {
                cryptoAlgorithm.IV = iv;
            }

            cryptoAlgorithm.KeySize = 128;
            cryptoAlgorithm.Mode = CipherMode.CBC;
            return cryptoAlgorithm.CreateDecryptor(cryptoAlgorithm.Key, cryptoAlgorithm.IV);
        }
        /// <summary>
        /// Decrypts a whole payload in one call with AES-CBC and PKCS7 padding. A null key or IV is
        /// replaced by the value Aes.Create generated for the instance, and TransformFinalBlock
        /// throws when the padding does not check out.
        /// </summary>
        internal static byte[] AesDecryptor(byte[] key, byte[] iv, byte[] payload)
        {

            using (var cryptoAlgorithm = Aes.Create())
            {
                cryptoAlgorithm.Mode = CipherMode.CBC;
                cryptoAlgorithm.Padding = PaddingMode.PKCS7;
                using (var decrypter = cryptoAlgorithm.CreateDecryptor(key ?? cryptoAlgorithm.Key, iv ?? cryptoAlgorithm.IV))
                    return decrypter.TransformFinalBlock(payload, 0, payload.Length);
            }
        }

        /// <summary>
        /// Reads a local playlist that another process may still be writing. Each attempt reads up
        /// to 64 KiB, with at most 10 attempts 100 ms apart, and the text is returned once two
        /// consecutive reads are identical; if no two match, the result stays an empty string.
        /// FileShare.ReadWrite lets the writer keep the file open. Any exception falls back to one
        /// full read after 100 ms.
        /// </summary>
        private string GetM3U8FromFile(string filename)
        {
            string result = "";

            byte[] rentBuffer = new byte[1024 * 64];

            try
            {
                string lastGoodRead = null;
                string currentRead = null;
                for (int attempt = 0; attempt < 10; attempt++)
                {
                    using (FileStream fileStream = File.Open(finalURL, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        int recvCount = fileStream.Read(rentBuffer, 0, rentBuffer.Length);
                        if (recvCount > 0)
                        {
                            currentRead = Encoding.UTF8.GetString(rentBuffer, 0, recvCount);
                            if (lastGoodRead != null && lastGoodRead == currentRead)
                            {
                                result = currentRead;
                                break;
                            }
                            lastGoodRead = currentRead;
                        }
                    }
                    Thread.Sleep(100);

                }

            }
            catch (Exception ex)
            {
                Thread.Sleep(100);
                result = File.ReadAllText(finalURL);
            }
            return result;
        }

        /// <summary>
        /// Picks one video variant and one audio rendition from a master playlist into
        /// separateVideoURL and separateAudioURL and returns true only when both are set. Relative
        /// URIs are made absolute by string building rather than Uri, and a root-relative path
        /// keeps scheme, host and an explicit port, so a default port still shows up as ':80' or
        /// ':443'.
        /// </summary>
        private bool GetSeparateAudioVideoURLs(string m3u8, string baseUrl)
        {
            var latestVideoStreams = new SortedDictionary<int, string>();
            var latestAudioStreams = new SortedDictionary<int, string>();
            var lines = m3u8.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            int bitrate=0;
            string resolution = null;
            
            foreach (var line in lines)
            {
                // An audio rendition is keyed by the bandwidth of the last STREAM-INF seen before
                // it, 0 if none came first, and a later rendition under the same key replaces an
                // earlier one.
                if (line.StartsWith("#EXT-X-MEDIA:TYPE=AUDIO"))
                {
                    resolution = null;
                    var parts = line.Substring(line.IndexOf(":") + 1)
                        .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var part in parts)
                    {
                        var trimmed = part.Trim();
                        if (trimmed.Contains("="))
                        {
                            var key = trimmed.Substring(0, trimmed.IndexOf('='));
                            var value = trimmed.Substring(trimmed.IndexOf('=') + 1);
                            if (key.ToUpper() == "URI")
                            {
                                string streamUri = value.Trim(new[] { '"' });
                                if (!streamUri.StartsWith("http"))
                                {
                                    Uri uri = new Uri(baseUrl);
                                    if (streamUri.StartsWith("/"))
                                    {
                                        // Root-relative audio URIs keep scheme, host and port,
                                        // like video URIs.
                                        streamUri = uri.Scheme + "://" + uri.Host + ":" + uri.Port + streamUri;
                                    }
                                    else
                                    {
                                        // Other relative paths replace the last part of the base
                                        // path: with a base ending in /live/master.m3u8,
                                        // 'audio.m3u8' becomes .../live/audio.m3u8.
                                        streamUri = baseUrl.Substring(0, baseUrl.LastIndexOf("/")+1) + streamUri;
                                    }
                                }
                                latestAudioStreams[bitrate] = streamUri;
                            }
                        }
                    }
                    continue;
                }
                // Bandwidth and resolution from this tag apply to the URI line that follows;
                // resolution is reset at each tag, so a variant without RESOLUTION is not stored
                // as video.
                if (line.StartsWith("#EXT-X-STREAM-INF:"))
                {
                    resolution = null;
                    var parts = line.Substring(line.IndexOf(":") + 1)
                        .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var part in parts)
                    {
                        var trimmed = part.Trim();
                        if (trimmed.Contains("="))
                        {
                            var key = trimmed.Substring(0, trimmed.IndexOf('='));
                            var value = trimmed.Substring(trimmed.IndexOf('=') + 1);
                            if (key.ToUpper() == "BANDWIDTH")
                            {
                                bitrate = Convert.ToInt32(value);
                            }
                            if (key.ToUpper() == "RESOLUTION")
                            {
                                resolution = value;
                            }
                        }
                    }
                    continue;
                }
                if (line.Length > 0 && !line.StartsWith("#"))
                {
                    // A .ts URI means this is already a media playlist, so scanning stops; an .mp4
                    // URI stops scanning and overwrites failureReason.
                    if (line.EndsWith(".ts"))
                        break;
                    if (line.EndsWith(".mp4"))
                    {
                        failureReason = "Non-TS mp";
                        break;
                    }
                    if (bitrate > 0)
                    {
                        string streamUri = line;
                       
                        if (!streamUri.StartsWith("http"))
                        {
                            if (streamUri.StartsWith("/"))
                            {
                                Uri uri = new Uri(baseUrl);
                                streamUri = uri.Scheme+"://"+uri.Host+ ":" + uri.Port + line;
                            }
                            else
                            {
                                streamUri = baseUrl.Substring(0, baseUrl.LastIndexOf("/") + 1) + line;
                            }
                        }
                        if (resolution != null)
                            latestVideoStreams[bitrate] = streamUri;
                        continue;
                    }
                }

            }
            try
            {
                if (latestVideoStreams.Count > 0)
                {

                    // SortedDictionary enumerates bandwidths in ascending order, so without a
                    // preference the last and highest one wins. With a preference the loop stops
                    // at the first bandwidth above it once something is chosen: on a first call
                    // with 800000, 1500000 and 3000000 and a preference of 2000000 it picks
                    // 1500000, and with a preference of 500000 it keeps 800000, the lowest.
                    int selectedBitrate = 0;
                    foreach (var currentBitrate in latestVideoStreams.Keys)
                    {
                        string url = latestVideoStreams[currentBitrate];
                        if (preferredBitrate != 0 && separateVideoURL != null && currentBitrate > preferredBitrate)
                        {
                            Logger.Debug("Selecting stream with bitarte: " + selectedBitrate.ToString());
                            break;
                        }
                        separateVideoURL = url;
                        selectedBitrate = currentBitrate;
                        

                    }
   
                    Logger.Debug("video stream: "+IPTVLogging.ObfuscateForLogging(separateVideoURL));
                }
                if (latestAudioStreams.Count > 0)
                {
                    
                    // Ascending order again, so the rendition under the highest key is the one
                    // kept.
                    separateAudioURL = null;
                    foreach (var audioBitrate in latestAudioStreams.Keys)
                    {
                        separateAudioURL = latestAudioStreams[audioBitrate];
                    }

                    Logger.Debug("audio stream: " + IPTVLogging.ObfuscateForLogging(separateAudioURL));
                }
                if (separateAudioURL != null && separateVideoURL != null)
                {
                    return true;
                }
                
            }
            catch (Exception ex)
            {
                // Any failure during selection is logged and reported as false.
                Logger.Error(ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Video first, then audio, each only if found; both stay null until
        /// GetSeparateAudioVideoURLs has run.
        /// </summary>
        public List<string> SeparateStreams() {
            var result = new List<string>();
            if (separateVideoURL != null)
            {
                result.Add(separateVideoURL);
            }
            if (separateAudioURL != null)
            {
                result.Add(separateAudioURL);
            }
            return result;
        }

        /// <summary>
        /// True when the playlist has at least one TYPE=AUDIO media tag and every STREAM-INF line
        /// names an AUDIO group. A playlist with audio media tags and no STREAM-INF lines also
        /// counts, since the flag only turns false on a STREAM-INF without AUDIO=".
        /// </summary>
        private bool OnlySeparateAudioVideo(string m3u8)
        {
            var lines = m3u8.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            bool foundAudioLine = false;
            bool foundVideoNoAudioLine = true;
            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                if (line.StartsWith("#EXT-X-MEDIA"))
                    if (line.Contains("TYPE=AUDIO"))
                        foundAudioLine = true;
                if (line.StartsWith("#EXT-X-STREAM-INF"))
                {
                    if (!line.Contains("AUDIO=\""))
                        foundVideoNoAudioLine = false;
                }
            }
            return foundAudioLine && foundVideoNoAudioLine;
        }
        /// <summary>
        /// Fetches a playlist and, for a master playlist, selects a variant and returns that
        /// variant's text by calling itself. Callers rely on its side effects: finalURL becomes the
        /// URI of the handled response, failureReason and isTS change in the refused cases, and
        /// this.url may be replaced so the next poll goes straight to the media playlist.
        /// </summary>
        private async Task<string> DownloadM3U8(string url)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("accept", "*/*");
            HttpResponseMessage response = await client.SendAsync(request);
            // Redirect statuses that still reach this point are followed by hand through Location,
            // at most two hops; a further redirect is not a success code and throws below.
            if (response.StatusCode == HttpStatusCode.Moved || response.StatusCode == HttpStatusCode.Found
            || response.StatusCode == HttpStatusCode.RedirectKeepVerb)
            {
                if (response.Headers.Location!=null)
                {
                    request = new HttpRequestMessage(HttpMethod.Get, response.Headers.Location);
                    response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                }
            }
            if (response.StatusCode == HttpStatusCode.Moved || response.StatusCode == HttpStatusCode.Found
    || response.StatusCode == HttpStatusCode.RedirectKeepVerb)
            {
                if (response.Headers.Location != null)
                {
                    request = new HttpRequestMessage(HttpMethod.Get, response.Headers.Location);
                    response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                }
            }

            // The body is logged for diagnosis, then EnsureSuccessStatusCode throws
            // HttpRequestException, which Start turns into a failure and the worker counts toward
            // its 90-second limit.
            if (!response.IsSuccessStatusCode)
            {
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    string sz = response.Headers.WwwAuthenticate.ToString();
                }

                try
                {
                    Logger.Error(await response.Content.ReadAsStringAsync());
                }
                catch (Exception ex2)
                {

                }

                Logger.Error("Download m3u8 failed...");

                response.EnsureSuccessStatusCode();
            }
            
            string result = await response.Content.ReadAsStringAsync();
            {
                // This case returns before finalURL is set: failureReason makes Start refuse the
                // stream, and the URLs picked against this response's request URI are left for
                // SeparateStreams.
                if (OnlySeparateAudioVideo(result))
                {
                    Logger.Debug("m3u8 has separate audio / video streams streams...forcing transcode...");
                    string baseUrl = response.RequestMessage.RequestUri.OriginalString;
                    failureReason = "force-copy-transcode";
                    GetSeparateAudioVideoURLs(result, baseUrl);
                    isTS = false;
                    return result;
                }
                // Unchanged text returns at once, so finalURL and url keep their earlier values
                // and the worker sees no change.
                if (!String.IsNullOrEmpty(lastM3U8))
                {
                    if (result == lastM3U8)
                    {
                        return lastM3U8;
                    }

                }

                // Base for every later relative URI, including those the worker resolves through
                // AbsoluteURL.
                finalURL = response.RequestMessage.RequestUri.AbsoluteUri;

                string[] lines = result.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

                int bitrate = 0;
                SortedDictionary<int, string> latestStreams = new SortedDictionary<int, string>();
                // Same variant scan as GetSeparateAudioVideoURLs, but with no resolution filter,
                // and relative URIs are resolved by Uri against finalURL, so '../x' and '/x'
                // follow the usual URI rules.
                foreach (var line in lines)
                {
                    if (line.StartsWith("#EXT-X-STREAM-INF:"))
                    {
                        var parts = line.Substring(line.IndexOf(":") + 1)
                        .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var part in parts)
                        {
                            var trimmed = part.Trim();
                            if (trimmed.Contains("="))
                            {
                                var key = trimmed.Substring(0, trimmed.IndexOf('='));
                                var value = trimmed.Substring(trimmed.IndexOf('=') + 1);
                                if (key.ToUpper() == "BANDWIDTH")
                                {
                                    bitrate = Convert.ToInt32(value);
                                }

                            }
                        }
                        continue;
                    }
                    if (line.Length > 0 && !line.StartsWith("#"))
                    {
                        if (line.EndsWith(".ts"))
                            break;
                        if (line.EndsWith(".mp4")) {
                            failureReason = "Non-TS mp";
                            break;
                        }
                        if (bitrate > 0)
                        {

                            string streamUri = line;
                            if (!streamUri.StartsWith("http"))
                            {
                                Uri currentURI = new Uri(new Uri(finalURL), line);
                                streamUri = currentURI.AbsoluteUri;
                            }
                            latestStreams[bitrate] = streamUri;
                            continue;
                        }
                    }

                }
                // Same ascending selection as for separate video. The chosen variant is fetched
                // recursively, and that call sets finalURL to the variant's URL, so segments
                // resolve against the media playlist rather than the master.
                if (latestStreams.Count>0)
                {
                    int selectedBitrate = 0;
                    string bestStream=null;
                    foreach (var currentBitrate in latestStreams.Keys)
                    {
                        string streamUrl = latestStreams[currentBitrate];
                        if (preferredBitrate != 0 && bestStream != null && currentBitrate > preferredBitrate)
                        {
                            Logger.Debug("Selecting stream with bitarte: " + selectedBitrate.ToString());
                            break;
                        }
                        bestStream = new Uri(response.RequestMessage.RequestUri, streamUrl).AbsoluteUri;
                        selectedBitrate = currentBitrate;
                        
                        
                    }
                    if (bestStream != null)
                        return await this.DownloadM3U8(bestStream);
                }
            
                // Here url is this call's argument, which inside the recursion is the variant URL;
                // storing it in this.url carries the session id into later polls.
                if (url.Contains(";jsessionid="))
                {
                    this.url = url;
                }

                // With the setting on, or for a host-name match, later polls fetch the final media
                // playlist directly instead of going through the master.
                if (useFinalUrl || this.url.Contains("tvnow."))
                {
                    this.url = finalURL;
                }
                return result;
            }
        }
        
        /// <summary>
        /// Resolves against finalURL by standard URI rules; an absolute argument comes back as its
        /// own AbsoluteUri.
        /// </summary>
        private string AbsoluteURL(string url)
        {
            Uri currentURI = new Uri(new Uri(finalURL), url);
            return currentURI.AbsoluteUri;
        }

        /// <summary>
        /// Polls the playlist until stopping is set. A changed playlist is parsed into segments and
        /// the backlog trimmed, and each segment not yet recorded in recentlyProcessed is fetched,
        /// decrypted if needed and written to target in order; an unchanged playlist leads to a
        /// wait of half a target duration. Errors are logged and retried after 100 ms until 90
        /// seconds pass without a changed playlist being handled.
        /// </summary>
        private void WorkerThread()
        {
            DateTime lastKnownGood = DateTime.Now;
            int seq = 0;
            // Identifiers of segments written, failed or skipped; checking against it is what
            // keeps a segment listed in consecutive playlists from being written twice.
            Queue<string> recentlyProcessed = new Queue<string>();

            byte[] rentBuffer = new byte[1024 * 32];
            RijndaelManaged cryptoAlgorithm = new RijndaelManaged();

            byte[] iv = null;
            byte[] key = null;
            while (!stopping)
            {

                try
                {
                    string m3u8;
                    // Non-HTTP URLs are read as local files.
                    if (url.StartsWith("http"))
                        m3u8 = DownloadM3U8(url).GetAwaiter().GetResult();
                    else
                        m3u8 = GetM3U8FromFile(url);

                    if (lastM3U8 != m3u8)
                    {
                        Logger.Verbose(m3u8);
                        string[] lines = m3u8.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                        // Tags set state that attaches to the next URI line: byte-range values
                        // apply to one segment and are then reset, while key method, key URI and
                        // explicit IV carry over to every later segment until another EXT-X-KEY
                        // changes them.
                        Queue<Segment> segments = new Queue<Segment>();
                        Segment current = new Segment();
                        byte[] currentEncriptionIV = null;
                        string curentEncryptionType = null;
                        string currentEncriptionKeyURL = null;
                        long offset = 0;
                        long nextOffset = 0;
                        int size = 0;
                        //   #EXT-X-BYTERANGE:512667 @ 32487284
                        foreach (var line in lines)
                        {
                            // Each non-tag line is a segment URI and closes the current Segment
                            // with the state collected so far.
                            if ((line.Length > 0) && !line.StartsWith("#"))
                            {
                                string segmentUrl = line;
                                if (!segmentUrl.StartsWith("http"))
                                {
                                    segmentUrl = AbsoluteURL(line);
                                }
                                // The key URI is made absolute once a segment URL is absolute and
                                // stays absolute for later segments.
                                if (segmentUrl.StartsWith("http") && (currentEncriptionKeyURL != null))
                                {
                                    if (!currentEncriptionKeyURL.StartsWith("http"))
                                    {
                                        currentEncriptionKeyURL = AbsoluteURL(currentEncriptionKeyURL);
                                    }
                                }

                                current.url = segmentUrl;
                                current.encryptionIV = currentEncriptionIV;
                                current.encryptionType = curentEncryptionType;
                                current.encryptionKeyURL = currentEncriptionKeyURL;
                                current.offset = offset;
                                current.size = size;
                                offset = 0;
                                size = 0;
                                // Without an explicit IV, the IV is the media sequence as a
                                // 128-bit big-endian number. For sequence 300 the hex is
                                // "0000012C", so the last four bytes are 00 00 01 2C. The value is
                                // the sequence parsed so far plus the segment's position in this
                                // pass.
                                if (current.encryptionIV == null)
                                {
                                    string strIV = "0x000000000000000000000000" + (currentMediaSequence + segments.Count).ToString("X8");
                                    iv = new byte[16];
                                    for (int j = 0; j < 16; j++)
                                    {
                                        iv[j] = byte.Parse(strIV.Substring(2 + j * 2, 2), System.Globalization.NumberStyles.HexNumber);
                                    }
                                    // The derived IV is stored only on this segment; the next
                                    // segment without an explicit IV computes its own.
                                    current.encryptionIV = iv;
                                }
                                segments.Enqueue(current);
                                current = new Segment();
                                continue;
                            }
                            else if (line.StartsWith("#EXT-X-BYTERANGE:"))
                            {
                                var pair = line.Substring(line.IndexOf(":") + 1);
                                if (pair.Contains("@"))
                                {
                                    // The form is "size@offset". A bare size without '@' starts
                                    // where the previous range ended.
                                    var toks = pair.Split('@');
                                    if (toks.Length == 2)
                                    {
                                        size = int.Parse(toks[0]);
                                        offset = long.Parse(toks[1]);
                                    }
                                }
                                else
                                {
                                    size = int.Parse(pair.Trim());
                                    offset = nextOffset;
                                }
                                // nextOffset lets a following bare size continue the run: after
                                // '1000@5000', a next '2000' becomes offset 6000, size 2000.
                                nextOffset = offset + size;
                            }
                            else if (line.StartsWith("#EXT-X-KEY:"))
                            {
                                var parts = line.Substring(line.IndexOf(":") + 1)
                                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (var part in parts)
                                {
                                    // Attributes are split on commas and compared
                                    // case-sensitively; METHOD=NONE clears encryption for the
                                    // following segments.
                                    string attribute = part.Substring(0, part.IndexOf("="));
                                    string value = part.Substring(part.IndexOf("=") + 1);
                                    if (attribute == "METHOD")
                                    {
                                        curentEncryptionType = value;
                                        if (value.ToUpper() == "NONE")
                                            curentEncryptionType = null;
                                        continue;
                                    }

                                    if (attribute == "IV")
                                    {
                                        // An explicit IV is read as '0x' followed by 32 hex
                                        // digits, two per byte, skipping the first two characters.
                                        iv = new byte[16];
                                        for (int j = 0; j < 16; j++)
                                        {
                                            iv[j] = byte.Parse(value.Substring(2 + j * 2, 2), System.Globalization.NumberStyles.HexNumber);
                                        }
                                        currentEncriptionIV = iv;
                                        continue;
                                    }
                                    if (attribute == "URI")
                                    {
                                        value = value.Trim(new[] { '"' });
                                        currentEncriptionKeyURL = value;
                                    }

                                }

                                continue;
                            }
                            else if (line.StartsWith("#EXT-X-TARGETDURATION"))
                            {
                                var value = line.Substring(line.IndexOf(':') + 1).Trim();
                                currentTargertDuration = Int32.Parse(value);
                                continue;
                            }
                            else if (line.StartsWith("#EXT-X-MEDIA-SEQUENCE"))
                            {
                                var value = line.Substring(line.IndexOf(':') + 1).Trim();
                                // The first segment listed after this tag gets this sequence
                                // number.
                                currentMediaSequence = Int32.Parse(value);
                                continue;
                            }
                        }

                        int urlNumber = 0;
                        //if we have 60 second queued then we can skip
                        //but only do it while having 10 or more m3u8s queued

                        int maxEntries = Math.Max(10, 60 / currentTargertDuration);
                        if (usaIptvMode)
                        {
                            maxEntries = 1;
                        }
                        // The oldest segments are dropped first and recorded as processed, so
                        // later polls skip them too. Example: sequence 300, 12 segments, limit 10:
                        // URL#-300:0 and URL#-301:0 are skipped and downloading starts at
                        // URL#-302:0.
                        while (segments.Count > maxEntries)
                        {
                            urlNumber++;
                            Segment skipped = segments.Dequeue();
                            string skippedSegmentIdentifier = "URL#-" + (this.currentMediaSequence + urlNumber - 1).ToString() + ":" + skipped.offset.ToString();
                            if (!recentlyProcessed.Contains(skippedSegmentIdentifier))
                            {
                                recentlyProcessed.Enqueue(skippedSegmentIdentifier);
                                Logger.Verbose("Will skip extra segment: [" + skippedSegmentIdentifier + "] " + skipped.url);
                            }
                        }

                        while (segments.Count > 0 && !stopping)
                        {
                            Segment segment = segments.Dequeue();
                            // The identifier combines sequence number and byte offset, so
                            // byte-range parts of one file differ, while a segment keeps the same
                            // identifier as it moves forward through successive playlists.
                            string segmentIdentifier = "URL#-" + (this.currentMediaSequence + urlNumber).ToString() + ":" + segment.offset.ToString();
                            urlNumber++;
                            Logger.Debug(segmentIdentifier);
                            if (!recentlyProcessed.Contains(segmentIdentifier)) 
                            {
                                HttpRequestMessage request = new HttpRequestMessage();
                                request.RequestUri = new Uri(segment.url);
                                request.Method = HttpMethod.Get;
                                // The range end is inclusive: size 512667 at offset 32487284 asks
                                // for bytes 32487284 to 32999950. A range at offset 0 with a
                                // nonzero size still gets a header.
                                if (segment.offset != 0 || segment.size != 0)
                                {
                                    request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(segment.offset, segment.offset + (segment.size - 1));
                                    Logger.Verbose("[" + segmentIdentifier + "] " + segment.url + string.Format(" (range: {0}@{1})", segment.size, segment.offset));
                                }
                                else
                                {
                                    Logger.Verbose("[" + segmentIdentifier + "] " + segment.url);
                                }

                                DateTime startTime = DateTime.UtcNow;
                                // Blocking call on the worker thread; Stop's CancelPendingRequests
                                // makes it throw, and the catch below logs that.
                                var response = client.SendAsync(request).GetAwaiter().GetResult();
                                if (response.IsSuccessStatusCode)
                                {


                                var buff=response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                                {
                                        var timeTaken = DateTime.UtcNow - startTime;
                                        Logger.Verbose("downloading [" + segmentIdentifier + "] took " + timeTaken.TotalMilliseconds.ToString() + "ms");
                                        using (MemoryStream sourceByteStream = new MemoryStream(buff))
                                        {
                                            {
                                                // The key is fetched again for every encrypted
                                                // segment, and the body is decrypted in 1 KiB reads,
                                                // each written to target as it arrives.
                                                if (segment.encryptionType != null)
                                                {
                                                        var aesKeyResponse = client.GetAsync(segment.encryptionKeyURL).GetAwaiter().GetResult();
                                                        key = aesKeyResponse.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                
                                                    iv = segment.encryptionIV;
                                                    using (var cryptoStream = new CryptoStream(sourceByteStream, GetCryptoAlgorithm().CreateDecryptor(key, iv), CryptoStreamMode.Read))
                                                    {
                                                        byte[] recvBuffer = new byte[1024];
                                                        int cryptRead = 0;
                                                        int count = cryptoStream.Read(recvBuffer, 0, recvBuffer.Length);

                                                        while (count > 0)
                                                        {
                                                            cryptRead += count;
                                                            target.Write(recvBuffer, 0, count);
                                                            count = cryptoStream.Read(recvBuffer, 0, recvBuffer.Length);
                                                        }

                                                        cryptoStream.Flush();

                                                        seq++;
                                                    }
                                                }
                                                else
                                                {
                                                    target.Write(buff, 0, buff.Length);
                                                }
                                            }
                                        }
                                            
                                    }
                                }
                                else
                                {
                                    Logger.Error("Failed to download segment. Code: " + response.StatusCode.ToString() + ": " + IPTVLogging.ObfuscateForLogging(segment.url));
                                }

                                // Recorded even when the download failed, so a failed segment is
                                // not retried on later polls.
                                recentlyProcessed.Enqueue(segmentIdentifier);
                            }
                            else
                            {
                                Logger.Verbose("[" + segmentIdentifier + "] skipped. Already processed.");
                            }
                        }
                        // Only a changed playlist that was fully handled refreshes lastKnownGood
                        // and lastM3U8; an exception part-way leaves lastM3U8 as it was, so the
                        // same playlist is processed again and recentlyProcessed skips segments
                        // already written.
                        lastKnownGood = DateTime.Now;
                        this.lastM3U8 = m3u8;
                    }
                    else
                    {
                        // Waits half a target duration in 50 ms steps, for example 60 steps or 3
                        // seconds for a target of 6, checking stopping after each step.
                        for (int i = 0; i < currentTargertDuration * 10; i++)
                        {
                            Thread.Sleep(50);
                            if (stopping)
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("Unexpected error processing m3u8 url (" + IPTVLogging.ObfuscateForLogging(url) + "): " + ex.ToString());
                    // Gives up once 90 seconds have passed since the last changed playlist was
                    // fully handled.
                    if (lastKnownGood.AddSeconds(90) < DateTime.Now)
                    {
                        TimeSpan t = (DateTime.Now - lastKnownGood);
                        Logger.Error("M3U8Downloader stopping. " + ((int)t.TotalSeconds).ToString() + " since last data received");
                        stopping = true;
                        break;
                    }

                    Thread.Sleep(100);
                }

            };
            // Makes IsRunning report false after the worker exits by any path.
            stopping = true;
            Logger.Debug("downloader terminating");

        }
        /// <summary>
        /// True only while a worker thread is set and neither Stop nor the worker itself has set
        /// stopping.
        /// </summary>
        public bool IsRunning()
        {
            if (this.downloaderThread != null)
            {
                if (stopping)
                {
                    return false;
                }
                return true;
            }
            return false;
        }
        private string GetUnique(string url)
        {
            Uri currentUri = new Uri(url);
            var pq = currentUri.PathAndQuery;
            if (
                pq.Contains("nimblesessionid")
                || pq.Contains("?token=")
                || pq.Contains("?id=")
                || pq.Contains("&id=")
                )
            {
                pq = currentUri.AbsolutePath;
            }
            return pq;
        }
    }
}
