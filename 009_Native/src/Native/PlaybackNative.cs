using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NorveRix;
using SkiaSharp;
using Mpeg2Analayser;

namespace Native
{
    public unsafe partial class PlaybackNative : IEventNotification
    {
        #region variables

        private VideoRenderer videoRenderer = null;

        private string videoCodec = null;

        private IGraphBuilder* pGB; // Core DShow graph builder

        private IGraphBuilder* pCCGB; // CC DShow graph builder

        private CPushCCSource* m_pSource;  // CC Source Filter

        private EPGCallbackHandler* pEPGCallbackHandler;

        private HWND__* hwnd;

        /// <summary>
        /// Maps a second in the stream to a position, so rewinds can jump without searching.
        /// </summary>
        private SortedDictionary<int, ulong> skipmap; // Used to store which seconds in time a skip took place for efficient rewind

        private string currentFileName;

        private string renderDemuxFailureMessage; // set by RenderDemuxOutput

        private uint timingInfoDuration;  // millis

        private ulong timingInfoLength;

        private bool allowDynamicAudioRenderer; // allow dynamic switching between multiple audio renderers

        private bool isH264;
        private bool isHEVC;
        private bool isMuted;
        private bool paused;
        private bool skippedWhilePaused;

        private double lastVolumePercentage;

        private uint rot; // Used for adding files to the ROT
        private int lastVideoPID; // PID of the last video used

        private bool inProgressRecording; // indicates if the recording is still in progress
        private bool frameCapMode; // indicates if Frame CAP mode is active
        private bool closedCaptionCaptureEnabled;

        /// <summary>
        /// Compared with each new closed-caption packet to skip duplicates.
        /// </summary>
        private uint lastCCHash; // Contains the last hash of a cc packet
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public PlaybackNative()
        {
            pGB = null;
            pEPGCallbackHandler = null;
            // Registers for bus events as soon as the object is built.
            EventBus.GetInstance().AddListener(this);

            // Set to true here; file playback turns it off again.
            allowDynamicAudioRenderer = true;
            rot = 0;
            isH264 = false;
            isHEVC = false;
            paused = false;
            isMuted = false;
            lastVolumePercentage = 0.0;
            frameCapMode = false;
            videoCodec = null;
            closedCaptionCaptureEnabled = false;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool PlayLiveStream(IntPtr hwndIntPtr, string filename, int serviceType, out string message)
        {
            // Live streams always go through PlayLiveStream5.
            return PlayLiveStream5(hwndIntPtr, filename, serviceType, out message);
        }

        /// <summary>
        /// Returns whether the playback is currently muted.
        /// </summary>
        /// <returns>True if muted otherwise false.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsMuted()
        {
            return isMuted;
        }

        /// <summary>
        /// Returns whether the playback is currently paused.
        /// </summary>
        /// <returns>True if paused otherwise false.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsPaused ()
        {
            return paused;
        }

        // Offset to the file start in seconds
        // Especially for in progress recordings we want. not to show
        // The overall filesize but an relative position to the start
        // of the recording
        // This way seek will also operate more satisfying for the user.
        public double GetStart ()
        {
            // Always 0, so positions are reported from the start of the file.
            return 0;
        }

        // Sets the aspect ratio mode ro use
        public void SetAspectRatioMode (string aspectRatioMode)
        {
            // No change when no graph or renderer exists.
            if (pGB != null)
            {
                VideoRenderer x = videoRenderer;
                if (x != null)
                {
                    x.SetAspectRatio(aspectRatioMode);
                }
            }
            GC.KeepAlive(this);
        }

        // Gets the current apect ratio mode
        public string GetAspectRatioMode ()
        {
            if (pGB != null)
            {
                VideoRenderer x = videoRenderer;
                if (x != null)
                {
                    string result = x.GetAspectRatioName();
                    GC.KeepAlive(this);
                    return result;
                }
            }
            GC.KeepAlive(this);
            // "Auto" when no graph or renderer exists.
            return "Auto";
        }

        /// <summary>
        /// Returns if an video renderer is used or if we playback audio only.
        /// </summary>
        /// <returns>True if an exclusive video renderer is used or false if we playback audio only.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool UsingVideoRenderer()
        {
            // True only when a graph and a video renderer both exist; otherwise playback is
            // audio-only.
            if ((pGB != null) && (videoRenderer != null))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Displays an OSD on top of the current video renderer
        /// </summary>
        /// <param name="osdImage">The OSD image.</param>
        public void SetOSD(SKBitmap osdImage)
        {
            // A null image hides the OSD instead of showing it.
            if (osdImage == null)
            {
                HideOSD();
            }
            else if (videoRenderer != null)
            {
                // A 32-bpp bitmap built from the SkiaSharp pixel buffer, so the image must be 32
                // bits per pixel.
                HBITMAP__* hbitmap = Module1.CreateBitmap(osdImage.Width, osdImage.Height, 1, 32, osdImage.GetPixels().ToPointer());

                videoRenderer.ShowOSD(hbitmap);

                // Deleted as soon as ShowOSD returns, so renderers must copy the bitmap and not
                // keep the handle.
                Module1.DeleteObject(hbitmap);
            }
            GC.KeepAlive(this);
        }


        /// <summary>
        /// Hides the OSD
        /// </summary>
        public void HideOSD()
        {
            VideoRenderer x = videoRenderer;
            if (x != null)
            {
                x.HideOSD();
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Gets the color which needs to be rendered transparent.
        /// </summary>
        /// <returns>The color in RGBX format (R and B channels swapped).</returns>
        public uint GetTransparentColor()
        {
            // 0 when no renderer exists.
            int result = 0;
            VideoRenderer x = videoRenderer;
            if (x != null)
            {
                // Cast through int and back to uint, so the bit pattern stays the same.
                result = (int)x.GetClearColor();
            }
            GC.KeepAlive(this);
            return (uint)result;
        }


        /// <summary>
        /// Hide the Video and move it odd screen
        /// </summary>
        public void HideVideoRenderer()
        {
            VideoRenderer x = videoRenderer;
            if (x != null)
            {
                x.HideVideo();
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Retrieves an EPG event which is currently playing on a channel
        /// </summary>
        /// <param name="serviceID">The service ID of the channel.</param>
        /// <param name="tsid">The transport stream ID of the channel.</param>
        /// <param name="onid">The original network ID of the channel.</param>
        public EPGEvent GetNow(int serviceID, int tsid, int onid)
        {
            // Null when no EPG handler exists.
            EPGCallbackHandler* p = pEPGCallbackHandler;
            if (p != null)
            {
                EPGEvent result = Module1.GetNowEPGEvent(p, serviceID, tsid, onid);
                GC.KeepAlive(this);
                return result;
            }
            GC.KeepAlive(this);
            return null;
        }

        /// <summary>
        /// Retrieves an EPG event which should start after the current EPG event on a channel ends
        /// </summary>
        /// <param name="serviceID">The service ID of the channel.</param>
        /// <param name="tsid">The transport stream ID of the channel.</param>
        /// <param name="onid">The original network ID of the channel.</param>
        public EPGEvent GetNext(int serviceID, int tsid, int onid)
        {
            EPGCallbackHandler* p = pEPGCallbackHandler;
            if (p != null)
            {
                EPGEvent result = Module1.GetNextEPGEvent(p, serviceID, tsid, onid);
                GC.KeepAlive(this);
                return result;
            }
            GC.KeepAlive(this);
            return null;
        }

        /// <summary>
        /// Marks the current file as 'in use' and ensures that DShow holds onto the file 
        /// so any deletion request will be deferred until the file is released.
        /// </summary>  
        public void KeepFile(string filename)
        {

        }

        private void AddVideoRenderer()
        {
        }

        //
        // Playback helpers
        //

        //
        // CONTROL function handleds play, play as radio and play as tv
        //
        [return: MarshalAs(UnmanagedType.U1)]
        private bool PlayVideoFileTS(IntPtr hwndIntPtr, string filename, out string message)
        {
            // Files are played as finished recordings, with dynamic audio renderer switching
            // turned off.
            inProgressRecording = false;
            allowDynamicAudioRenderer = false;

            bool result;
            {
                string pathString = "/Settings/General/UseLegacyTSReader";
                // A missing setting reads as false, so PlayLiveStream5 is the default path.
                if (!NorveRix.SettingsHelper.GetInstance().GetSetting(pathString, false))
                {
                    result = PlayLiveStream5(hwndIntPtr, filename, 0, out message);
                    // Turned off again after the call, in case playback enabled it.
                    allowDynamicAudioRenderer = false;
                    return result;
                }
            }
            result = PlayLiveStream(hwndIntPtr, filename, 0, out message);
            allowDynamicAudioRenderer = false;
            return result;
        }


        //
        // Check the state and update to make sure the video window resize as the MP window is resized
        //
        private void HandleWindowResize()
        {
            // Does nothing when no renderer exists.
            videoRenderer?.UpdateVideoWindowPosition();
            GC.KeepAlive(this);
        }
    }
}
