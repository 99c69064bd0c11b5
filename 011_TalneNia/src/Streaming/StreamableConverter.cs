/*
 * Makes a finished .ts recording fit for streaming by running ffmpeg as a child process, as chosen
 * by the AutoTranscode setting. Convert builds the command line from the setting's resolution, the
 * VideoEncoder setting and a probe of the source's codecs, starts the process and records which
 * recording it belongs to in a static table. When the process exits, Child_Exited checks the
 * output against the source by duration or size. It then either swaps the output in and saves the
 * recording, or deletes the output. targetFormat is static: each Convert call sets it, and the
 * exit handler reads it to know which output files to look for.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using TalneNia;
using TalneNia.Visible;
using NorveRix;
using TalneNia.Utility;


namespace TalneNia.Streaming
{
    public class StreamableConverter
    {
        /// <summary>
        /// Maps each running encoder process to its recording; the exit handler looks up the entry
        /// and then removes it.
        /// </summary>
        static Dictionary<Process, ScheduledRecording> activeConversions = new Dictionary<Process, ScheduledRecording>();
        static string targetFormat = "m3u8";
       
        /// <summary>
        /// Returns null when the recording file does not exist or AutoTranscode is "none";
        /// otherwise returns the started ffmpeg process.
        /// </summary>
        public static Process Convert(ScheduledRecording recording)
        {
            if (File.Exists(recording.Filename))
            {
                Logger.Debug("StreamableConverter(" + recording.Filename + ")..");

                string source = recording.Filename;

                // string.Replace changes every ".ts" in the path. For example, "D:\rec\show.ts"
                // becomes "D:\rec\show.temp.m3u8".
                string target = source.Replace(".ts", ".temp."+targetFormat);

                string videoSize = "";

                string trancodeSetting = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/AutoTranscode", "none");

                if (trancodeSetting == "none")
                {
                    return null;
                }

                // A setting ending in " (.mp4)" selects MP4 output, and that suffix is stripped
                // before the resolution is parsed.
                if (trancodeSetting.Contains(" (.mp4)")) //check if mp4, and set variable to outputformat
                {
                    Logger.Debug("Will convert to MP4");
                    targetFormat = "mp4";
                    trancodeSetting = trancodeSetting.Replace(" (.mp4)", "");
                    target = source.Replace(".ts", ".temp." + targetFormat);
                }
                else
                {
                    Logger.Debug("Will convert to HLS (.ts/.m3u8)");
                    //just add the default M3U8 format
                    if (targetFormat != "m3u8")
                    {
                        targetFormat = "m3u8";
                    }
                    target = source.Replace(".ts", ".temp." + targetFormat);
                }

                // The setting is split on spaces and hyphens. For example, "720p (.mp4)" is
                // stripped to "720p", gives the tokens ["720p"] and the size "w=1280:h=720". A
                // first token not listed below, or more than two tokens, leaves videoSize empty,
                // and no scaling is done.
                string[] tokens = trancodeSetting.Split(new char[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries);

                if (tokens.Length == 1 || tokens.Length == 2)
                {
                    switch (tokens[0])
                    {
                        case "1080p":
                            videoSize = "w=1920:h=1080";
                            break;

                        case "720p":
                            videoSize = "w=1280:h=720";
                            break;

                        case "576p":
                        case "480p":
                            videoSize = "w=848:h=480";
                            break;

                        case "360p":
                            videoSize = "w=640:h=360";
                            break;
                    }
                }

                // Defaults: CPU H.264 encoding, stereo AAC audio at 128k, and yadif deinterlacing.
                string VIDEO_CODEC = "libx264";
                string AUDIO_CODEC = "aac -strict experimental -ac 2 -ab 128k";
                string DEINTERLACING = "-vf yadif=0:-1:0";
                // The scale is chained after yadif, for example "-vf
                // yadif=0:-1:0,scale=w=1280:h=720".
                if (videoSize != "")
                {
                    DEINTERLACING += ",scale=" + videoSize;
                }
                string HARDWARE="";
                string GENPTS = "";

                // The VideoEncoder setting is upper-cased and searched for four vendor keywords in
                // a fixed order. The first match selects the ffmpeg encoder h264_qsv, h264_nvenc,
                // h264_amf or h264_vaapi. The default "CPU" matches none and keeps libx264.
                if (SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/VideoEncoder", "CPU").ToUpper().Contains("INTEL") == true)
                {
                    VIDEO_CODEC = "h264_qsv";
                }
                else if (SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/VideoEncoder", "CPU").ToUpper().Contains("NVIDIA") == true)
                {
                    VIDEO_CODEC = "h264_nvenc";
                }
                else if (SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/VideoEncoder", "CPU").ToUpper().Contains("AMD") == true)
                {
                    VIDEO_CODEC = "h264_amf";
                    HARDWARE = "-hwaccel auto";
                }
                else if (SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/VideoEncoder", "CPU").ToUpper().Contains("VAAPI") == true)
                {
                    HARDWARE = "-vaapi_device /dev/dri/renderD128";
                    VIDEO_CODEC = "h264_vaapi";
                    // VAAPI replaces the deinterlace chain with an nv12 upload and scale_vaapi
                    // filter, which uses videoSize as the size arguments.
                    DEINTERLACING = "-vf \"format=nv12,hwupload,scale_vaapi="+videoSize + ":format=nv12\"";
                }

                try
                {
                    // If probing the source throws, the error is logged and the transcoding
                    // defaults chosen above are kept.
                    TalneNia.Utility.MediaInfoWrapper m = new TalneNia.Utility.MediaInfoWrapper(recording.Filename, false);

                    string video = m.VideoCodec.ToLower();
                    Logger.Debug("source VideoCodec: " + video +" ("+m.VideoResolution+")");
                    string audio = m.AudioCodec.ToLower();

                    Logger.Debug("source AudioCodec: " + audio);



                    // A source that is already H.264/AVC with AAC is stream-copied. ffmpeg cannot
                    // filter copied streams, so the filter argument is dropped.
                    if ((video == "h264" || video == "avc") && audio == "aac")
                    {
                        AUDIO_CODEC = "copy";
                        VIDEO_CODEC = "copy";
                        DEINTERLACING = "";
                    }

                    // Audio is copied only together with video, so this condition holds on every
                    // path that reaches it; the flag is added whenever the probe succeeds.
                    if (VIDEO_CODEC == "copy" || AUDIO_CODEC != "copy")
                    {
                        //generate/fix PTS on monotone video
                        GENPTS = "-fflags +genpts";
                    }

                    if (targetFormat == "mp4")
                    {
                        // because we're streaming lets put the index/sync-info at the
                        // start of the file.
                        GENPTS += " -movflags faststart";
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("Unexpected error checking media type: " + ex.ToString());
                }

                // HLS output keeps every segment in the playlist and uses 4-second segments. With
                // single_file, ffmpeg writes all segments into one .ts file named after the
                // playlist, which is the ".temp.ts" file Child_Exited looks for.
                string ARGS = "-y [HARDWARE] -i \"[SOURCE]\" -ignore_unknown -sn [GENPTS] -codec:v [VIDEO_CODEC] [DEINTERLACING] -codec:a [AUDIO_CODEC] -hls_list_size 0 -hls_time 4 -hls_flags single_file \"[TARGET]\"";

                if (targetFormat == "mp4")
                {
                    ARGS = "-y [HARDWARE] -i \"[SOURCE]\" -ignore_unknown -sn [GENPTS] -codec:v [VIDEO_CODEC] [DEINTERLACING] -codec:a [AUDIO_CODEC] \"[TARGET]\"";
                }

                // Placeholders that are empty leave extra spaces, which do not change how the
                // arguments are split. Double quotes inside paths are backslash-escaped so they
                // stay inside the quoted argument.
                ARGS = ARGS.Replace("[HARDWARE]", HARDWARE);
                ARGS = ARGS.Replace("[SOURCE]", source.Replace("\"", "\\\""));
                ARGS = ARGS.Replace("[GENPTS]", GENPTS);
                ARGS = ARGS.Replace("[TARGET]", target.Replace("\"", "\\\""));
                ARGS = ARGS.Replace("[VIDEO_CODEC]", VIDEO_CODEC);
                ARGS = ARGS.Replace("[AUDIO_CODEC]", AUDIO_CODEC);
                ARGS = ARGS.Replace("[DEINTERLACING]", DEINTERLACING);

                // On Windows, ffmpeg.exe is taken from the install directory's Other folder; on
                // other platforms, "ffmpeg" is found through the PATH.
                string EXE = SettingsHelper.GetInstance().GetInstallDirectory()+"Other\\ffmpeg.exe";
                if (!RuntimePlatform.IsWindows())
                {
                    EXE = "ffmpeg";
                }
                Logger.Debug("Converting to streamable using: \"" + EXE + "\" " + ARGS);

                // The process is added to the table before its exit handler is attached, so the
                // handler can find its recording.
                Process encoder = Process.Start(EXE, ARGS);
                activeConversions[encoder] = recording;

                encoder.EnableRaisingEvents = true;
                encoder.Exited += new EventHandler(Child_Exited);
                // Runs below normal priority so that conversion competes less with live streaming
                // and recording.
                encoder.PriorityClass = ProcessPriorityClass.BelowNormal;

                return encoder;
            }
            return null;
        }

        /// <summary>
        /// Processes that are not in the table are ignored. Every exit ends with the process
        /// removed from the table.
        /// </summary>
        static void Child_Exited(object sender, EventArgs e)
        {
            if (sender is Process)
            {
                Process encoder = (Process)sender;
                if (activeConversions.ContainsKey(encoder))
                {
                    ScheduledRecording recording = activeConversions[encoder];

                    string filename = recording.Filename;


                    if (targetFormat == "mp4")
                    {
                        // The output name is derived from the recording's file name in the same
                        // way Convert built it.
                        string source = filename.Replace(".ts", ".temp.mp4");
                        try
                        {
                            Logger.Debug("streamable conversion completed: \"" + source + "\"");
                            FileInfo before = new FileInfo(filename);
                            FileInfo after = new FileInfo(source);

                            bool equalDuration = false;
                            try
                            {
                                double beforeDuration = MediaHelper.GetDuration(filename);
                                double afterDuration = MediaHelper.GetDuration(source);
                                // The output is accepted when its duration is within 20 s of the
                                // source's. For example, source 3600 s and output 3590 s gives
                                // 3610 > 3600, so it is accepted. A failed probe leaves
                                // equalDuration false.
                                if (afterDuration + 20 > beforeDuration)
                                {
                                    equalDuration = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Error("Unexpected error detecting durations of before/after: "+ex.ToString());
                            }

                            // As a fallback, the output is accepted when it is more than a tenth
                            // of the source's size. For example, source 2,000 MB and output 250 MB
                            // gives 2,500 > 2,000, so it is accepted.
                            if (equalDuration || after.Length * 10 > before.Length) //ignore incomplete conversions (10% or smaller)
                            {
                                string temp_mp4 = filename.Replace(".ts", ".mp4");

                                // The original is first renamed to .old, the output takes the .mp4
                                // name, and only then is the .old file deleted. The recording is
                                // then pointed at the .mp4 file and saved.
                                File.Move(filename, filename + ".old");
                                File.Move(source, temp_mp4);
                                File.Delete(filename + ".old");
                                recording.Filename = temp_mp4;
                                recording.Save();
                            }
                            else
                            {
                                Logger.Debug("Looks too small (" + after.Length.ToString() + ") ...deleting");
                                File.Delete(source);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Unexpected error in StreamableConverter: " + ex.ToString());
                        }

                    }
                    else
                    {
                        // Names the temp playlist and the single .ts file that ffmpeg wrote next
                        // to it.
                        string source = filename.Replace(".ts", ".temp.m3u8");

                        string sourceTS = filename.Replace(".ts", ".temp.ts");

                        try
                        {
                            Logger.Debug("streamable conversion completed: \"" + source + "\"");
                            FileInfo before = new FileInfo(filename);
                            FileInfo after = new FileInfo(sourceTS);

                            bool equalDuration = false;
                            try
                            {
                                double beforeDuration = MediaHelper.GetDuration(filename);
                                double afterDuration = MediaHelper.GetDuration(sourceTS);
                                if (afterDuration + 20 > beforeDuration)
                                {
                                    equalDuration = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Error("Unexpected error detecting durations of before/after: " + ex.ToString());
                            }

                            if (equalDuration || after.Length * 10 > before.Length) //ignore incomplete conversions (10% or smaller)
                            {
                                // The converted .ts takes over the original file name, so the
                                // recording's Filename stays unchanged.
                                File.Move(filename, filename + ".old");
                                File.Move(sourceTS, filename);

                                // Segment references in the playlist are rewritten from ".temp.ts"
                                // to ".ts" to match the renamed file, and the result is saved as
                                // the final .m3u8.
                                string playlistContent = File.ReadAllText(source).Replace(".temp.ts", ".ts");
                                File.WriteAllText(source.Replace(".temp.m3u8", ".m3u8"), playlistContent);

                                File.Delete(filename + ".old");
                                File.Delete(source);

                                // The size is taken from the FileInfo read before the move, when
                                // that file was still the temp .ts.
                                recording.Size = after.Length;
                                recording.Save();
                            }
                            else
                            {
                                Logger.Debug("Looks too small (" + after.Length.ToString() + ") ...deleting");
                                File.Delete(source);
                                File.Delete(sourceTS);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Unexpected error in StreamableConverter: " + ex.ToString());
                        }
                    }
                }
                activeConversions.Remove(encoder);
            }
        }     
    }
}
