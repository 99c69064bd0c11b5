/*
 * Extracts tags, per-stream details and format details from a media file. It feeds the file's
 * bytes in chunks to the MediaInfo library, reads a few general fields directly, then walks the
 * library's JSON report track by track. All the work happens in the constructor: it picks the
 * file, streams it into the parser while following the parser's seek requests, and then fills the
 * public properties and the audio and subtitle stream lists. Track language codes go through
 * GetLanguage, which caches display names in a static dictionary shared by every instance. Parse
 * failures are logged, not thrown, so callers keep whatever was filled before the failure.
 */
using MediaInfoLib;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TalneNia.Utility
{
    public class MediaInfoWrapper
    {
        public string Version { get; set; }
        public string Album { get; set; }
        public string Track { get; set; }
        public string TrackPosition { get; set; }
        public string Artist { get; set; }
        public string Genre { get; set; }
        public double Duration { get; set; }
        public int Bitrate { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public double FrameRate { get; set; }
        public string VideoResolution { get; set; }
        public string AspectRatio { get; set; }
        public string VideoCodec { get; set; }
        public string AudioCodec { get; set; }
        public bool Interlaced { get; set; }
        /// <summary>
        /// Base64 text of the first embedded cover image, filled only when the constructor is
        /// called with includeCover set.
        /// </summary>
        public string CoverData { get; set; }

        public string Title
        {
            get
            {
                return Track;
            }
        }

        /// <summary>
        /// Counts every Text track, including those with no language, because subtitle entries are
        /// added whenever a Text track is seen.
        /// </summary>
        public bool HasSubtitles
        {
            get
            {
                if (SubtitleStreams.Count > 0)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Width is set only from a Video track, so an audio-only file, or one whose parse failed
        /// before its video track, reports false.
        /// </summary>
        public bool HasVideo
        {
            get
            {
                if (Width > 0)
                {
                    return true;
                }
                return false;
            }
        }

        public bool IsInterlaced
        {
            get
            {
                return false;
            }
        }

        public bool Cover { get; set; }

        /// <summary>
        /// Maps language codes to display names and is filled lazily by GetLanguage. Codes that
        /// CultureInfo cannot resolve are stored mapped to themselves, so the exception path runs
        /// once per code.
        /// </summary>
        public static Dictionary<string, string> languageLookup = new Dictionary<string, string>();
        /// <summary>
        /// Turns a track language code into an English name through CultureInfo, for example "fr"
        /// into "French". A null code yields "Default" and is never cached.
        /// </summary>
        private string GetLanguage(string languageCode)
        {
            if (languageCode == null)
            {
                return "Default";
            }
            if (MediaInfoWrapper.languageLookup.ContainsKey(languageCode) == true)
            {
                return MediaInfoWrapper.languageLookup[languageCode];
            }
            CultureInfo culture;
            try
            {
                culture = new CultureInfo(languageCode);
            }
            catch (CultureNotFoundException)
            {
                culture = null;
            }
            if (culture != null)
            {
                string text = culture.EnglishName;
                // The code "enm" gets this fixed label in place of the name CultureInfo resolved.
                if (languageCode == "enm")
                {
                    text = "English, Visually Impaired";
                }
                MediaInfoWrapper.languageLookup[languageCode] = text;
            }
            else
            {
                // An unresolvable code is cached as itself and is returned unchanged on every
                // later call.
                MediaInfoWrapper.languageLookup[languageCode] = languageCode;
            }
            return MediaInfoWrapper.languageLookup[languageCode];
        }

        /// <summary>
        /// Parses synchronously. includeCover makes MediaInfo emit cover art as base64, which is
        /// otherwise not read.
        /// </summary>
        public MediaInfoWrapper(string filename, bool includeCover = false)
        {
            // For a playlist, the transport stream beside it with the same base name is parsed
            // instead, for example "show.m3u8" becomes "show.ts". If that file is missing, the
            // playlist itself is used.
            if (filename.EndsWith(".m3u8"))
            {
                string tsFile = Path.ChangeExtension(filename, "ts");
                if (File.Exists(tsFile))
                {
                    filename = tsFile;
                }
            }
            // Version is set only inside this branch, so it stays null when the file does not
            // exist and no other property is filled.
            if (File.Exists(filename))
            {
                Version = "1.0";
                MediaInfo mediaInfo = new MediaInfo();
                if (includeCover == true)
                {
                    // Asks the library to return cover art as base64 text, which is read back
                    // below as Cover_Data.
                    mediaInfo.Option("Cover_Data", "base64");
                }
                // FileShare.ReadWrite lets the file be read while another process still has it
                // open for writing.
                using (FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // A 256 KiB buffer, reused for every chunk fed to the parser.
                    byte[] bytes = new byte[262144];
                    int bytesRead = 0;
                    // Gives the parser the total size and says that feeding starts at offset 0.
                    mediaInfo.Open_Buffer_Init(fileStream.Length, 0L);
                    do
                    {
                        bytesRead = fileStream.Read(bytes, 0, bytes.Length);
                        // The buffer is pinned only around the native call, so the garbage
                        // collector cannot move it while MediaInfo reads from its address.
                        System.Runtime.InteropServices.GCHandle gCHandle = System.Runtime.InteropServices.GCHandle.Alloc(bytes, System.Runtime.InteropServices.GCHandleType.Pinned);
                        IntPtr intPtr = gCHandle.AddrOfPinnedObject();
                        int status = mediaInfo.Open_Buffer_Continue(intPtr, (IntPtr)bytesRead);
                        gCHandle.Free();
                        // A status with the 8 bit set ends feeding early, without reading the rest
                        // of the file.
                        if ((status & 8) == 8)
                        {
                            break;
                        }
                        // The parser may ask for data from another offset, and -1 means no jump.
                        // After seeking, Open_Buffer_Init is called again with the new position so
                        // the next chunk is read from there.
                        long gotoPosition = mediaInfo.Open_Buffer_Continue_GoTo_Get();
                        if (gotoPosition != -1L)
                        {
                            long position = fileStream.Seek(gotoPosition, SeekOrigin.Begin);
                            mediaInfo.Open_Buffer_Init(fileStream.Length, position);
                        }
                    }
                    while (bytesRead > 0);
                    // Runs once feeding stops, whether at end of file or on the early-exit status.
                    mediaInfo.Open_Buffer_Finalize();
                    // Switches Inform() output to JSON, which the track loop below parses.
                    mediaInfo.Option("Inform", "JSON");
                    try
                    {
                        Album = mediaInfo.Get(StreamKind.General, 0, "Album");
                        Artist = mediaInfo.Get(StreamKind.General, 0, "Artist");
                        Track = mediaInfo.Get(StreamKind.General, 0, "Track");
                        Genre = mediaInfo.Get(StreamKind.General, 0, "Genre");
                        TrackPosition = mediaInfo.Get(StreamKind.General, 0, "Track/Position");
                        // Any Cover value containing "Yes" sets Cover, whether or not cover data
                        // was requested.
                        if (mediaInfo.Get(StreamKind.General, 0, "Cover").Contains("Yes"))
                        {
                            Cover = true;
                        }
                        if (includeCover == true)
                        {
                            CoverData = mediaInfo.Get(StreamKind.General, 0, "Cover_Data");
                            string cover = mediaInfo.Get(StreamKind.General, 0, "Cover");
                            string c = " / ";
                            // With several covers, the values are joined by " / " and only the
                            // first image is kept; for example "AAA / BBB" becomes "AAA".
                            if (cover.Contains(c) && CoverData.Contains(c))
                            {
                                CoverData = CoverData.Substring(0, CoverData.IndexOf(c));
                            }
                        }
                        try
                        {
                            // The value is in milliseconds, so "123456" becomes 123.456 seconds.
                            // An empty or non-numeric value is logged, Duration stays 0, and
                            // parsing continues.
                            string s = mediaInfo.Get(StreamKind.General, 0, "Duration");
                            if (s != null)
                            {
                                Duration = (double.Parse(s) / 1000);
                            }
                        }
                        catch (Exception)
                        {
                            NorveRix.Logger.Error("Unexpected error parsing Duration: " + mediaInfo.Get(StreamKind.General, 0, "Duration"));
                        }
                        string json = mediaInfo.Inform();
                        int trackIndex = 0;
                        // Each element of media.track is one stream, and "@type" decides how it is
                        // read. Types other than Video, Audio and Text are skipped.
                        foreach (JObject jObject in (JArray)JObject.Parse(json)["media"]["track"])
                        {
                            string trackType = (string)jObject["@type"];
                            if (trackType == "Video")
                            {
                                // 60 is used only when the Video track has no FrameRate field.
                                // When a file has several Video tracks, the last one's values win.
                                FrameRate = 60.0;
                                if (jObject["FrameRate"] != null)
                                {
                                    // Parsing uses the invariant culture, so "29.970" reads
                                    // the same under any current culture.
                                    FrameRate = double.Parse((string)jObject["FrameRate"], CultureInfo.InvariantCulture);
                                }
                                // Width and Height are parsed without a null check, so a Video
                                // track lacking them throws into the outer catch and the remaining
                                // tracks go unread.
                                Width = int.Parse((string)jObject["Width"]);
                                Height = int.Parse((string)jObject["Height"]);
                                VideoResolution = string.Format("{0}x{1}", Width, Height);
                                AspectRatio = (string)jObject["DisplayAspectRatio"];
                                Interlaced = false;
                                if ((string)jObject["ScanType"] == "Interlaced")
                                {
                                    Interlaced = true;
                                }
                                // BitRate is preferred and BitRate_Maximum is the fallback. If
                                // neither exists, Bitrate keeps its earlier value, which is 0
                                // before the first video track.
                                if (jObject["BitRate"] != null)
                                {
                                    Bitrate = int.Parse((string)jObject["BitRate"]);
                                }
                                else
                                {
                                    if (jObject["BitRate_Maximum"] != null)
                                    {
                                        Bitrate = int.Parse((string)jObject["BitRate_Maximum"]);
                                    }
                                }
                                VideoCodec = (string)jObject["Format"];
                            }
                            else
                            {
                                if (trackType == "Audio")
                                {
                                    // Only the first Audio track's format becomes AudioCodec.
                                    if (AudioCodec == null)
                                    {
                                        AudioCodec = (string)jObject["Format"];
                                    }
                                    // Audio tracks without a Language field still count for
                                    // AudioCodec but get no AudioStreams entry. Channels is parsed
                                    // unconditionally, so a missing value throws into the outer
                                    // catch.
                                    if (jObject["Language"] != null)
                                    {
                                        MediaInfoAudioStream mediaInfoAudioStream = new MediaInfoAudioStream();
                                        mediaInfoAudioStream.Language = GetLanguage((string)jObject["Language"]);
                                        mediaInfoAudioStream.CodecName = (string)jObject["Format"];
                                        mediaInfoAudioStream.Channels = int.Parse((string)jObject["Channels"]);
                                        // The zero-based position among listed audio streams,
                                        // taken before Add, so the first entry is 0 and the second
                                        // is 1.
                                        mediaInfoAudioStream.StreamNumber = AudioStreams.Count;
                                        mediaInfoAudioStream.Bitrate = 0;
                                        if (jObject["BitRate"] != null)
                                        {
                                            mediaInfoAudioStream.Bitrate = int.Parse((string)jObject["BitRate"]);
                                        }
                                        if (jObject["ID"] != null)
                                        {
                                            string audioId = (string)jObject["ID"];
                                            // An ID such as "4352-1" is cut at the first hyphen
                                            // and stored as 4352. An ID without a hyphen is parsed
                                            // whole.
                                            if (audioId.Contains("-"))
                                            {
                                                audioId = audioId.Substring(0, audioId.IndexOf("-"));
                                            }
                                            mediaInfoAudioStream.Id = int.Parse(audioId);
                                        }
                                        AudioStreams.Add(mediaInfoAudioStream);
                                    }
                                }
                                else
                                {
                                    // Text tracks are always added; one with no Language is
                                    // labelled "Default" by GetLanguage.
                                    if (trackType == "Text")
                                    {
                                        MediaInfoSubtitleStream mediaInfoSubtitleStream = new MediaInfoSubtitleStream();
                                        mediaInfoSubtitleStream.Language = GetLanguage((string)jObject["Language"]);
                                        mediaInfoSubtitleStream.Format = (string)jObject["Format"];
                                        mediaInfoSubtitleStream.StreamNumber = SubtitleStreams.Count;
                                        if (jObject["ID"] != null)
                                        {
                                            string id = (string)jObject["ID"];
                                            if (id.Contains("-"))
                                            {
                                                id = id.Substring(0, id.IndexOf("-"));
                                            }
                                            mediaInfoSubtitleStream.Id = int.Parse(id);
                                        }
                                        SubtitleStreams.Add(mediaInfoSubtitleStream);
                                    }
                                }
                            }
                            trackIndex++;
                        }
                        if (Width > 0)
                        {
                            VideoResolution = string.Format("{0}x{1}", Width, Height);
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure anywhere in the track walk (a missing field, a bad number or
                        // an unexpected shape) is logged. Properties and stream entries set before
                        // it are kept.
                        NorveRix.Logger.Error("Unexpected error parsing mediainfo json: " + ex.ToString());
                    }
                    return;
                }
            }
        }
        /// <summary>
        /// Property initialisers run before the constructor body, so these lists exist when the
        /// parse loop adds to them, and each instance has its own.
        /// </summary>
        public List<MediaInfoAudioStream> AudioStreams { get; set; } = new List<MediaInfoAudioStream>();
        public List<MediaInfoSubtitleStream> SubtitleStreams { get; set; } = new List<MediaInfoSubtitleStream>();
    }
}
