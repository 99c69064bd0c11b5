using System;
using System.Linq;
using System.Runtime.InteropServices;
using NorveRix;
using System.Globalization;
using SkiaSharp;

namespace Native
{
    unsafe partial class VideoRenderer
    {
        protected int aspectX;
        protected int aspectY;
        protected float alpha;
        /// <summary>
        /// Aspect ratio mode name returned by GetAspectRatioName; it starts as "Auto".
        /// </summary>
        protected string bux;

        protected IGraphBuilder* pGB;
        protected bool paused;
        protected bool lockedAspectRatio;
        protected float zoomPercentage;

        protected HWND__* hwnd;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="pGB"></param>
        protected VideoRenderer(IGraphBuilder* pGB)
        {
            this.pGB = pGB;
            paused = false;
            bux = "Auto";
            aspectX = 1;
            aspectY = 1;
            // Zero zoom with an unlocked 1:1 aspect until video data or the user changes them.
            zoomPercentage = 0;

            lockedAspectRatio = false;

            {
                string registryPath = "/Settings/Renderers/OSDTransparency";
                string str11 = "0.75";
                // Parsed with the invariant culture so "0.75" reads the same under any locale;
                // text that is not a number throws here.
                alpha = Convert.ToSingle(SettingsHelper.GetInstance().GetSetting(registryPath, str11), global::System.Globalization.NumberFormatInfo.InvariantInfo);
            }
            // Keeps this object alive until the constructor finishes.
            GC.KeepAlive(this);
        }


        //copy from 32bpp bitmap to 24bpp bitmap
        [return: MarshalAs(UnmanagedType.U1)]
        protected bool Convert24Image(byte* p32Img, byte* p24Img, uint dwSize32)
        {
            // Returns false on a null buffer or zero size without writing anything.
            if (p32Img != null && p24Img != null && dwSize32 > 0)
            {
                byte* pDest, pSrc = p32Img;


                //Init the pDest to the end of 24bit image (sizeBitmap32*3/4)
                pDest = p24Img + (dwSize32 * 3 >> 2) - 1;


                // One pass per 4-byte pixel; the size is assumed to be a multiple of 4, since any
                // remainder bytes are dropped.
                for (uint l1 = dwSize32 >> 2; l1 > 0; l1--)
                {
                    byte blue = *pSrc;
                    pSrc++;

                    byte green = *pSrc;
                    pSrc++;

                    byte red = *pSrc;
                    // Skips the fourth byte of each source pixel.
                    pSrc += 2;

                    *(pDest--) = red;
                    *(pDest--) = green;
                    *(pDest--) = blue;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Creator of the VideoRenderer object
        /// </summary>
        /// <param name="pGB"></param>
        /// <returns></returns>
        public static VideoRenderer CreateVideoRendererHelper(IGraphBuilder* pGB)
        {
            string setting;
            string settingValue = "EVR"; //default renderer is EVR
            {
                string keyName = "/Settings/Renderers/VideoRenderer";
                // A missing setting yields "EVR".
                setting = SettingsHelper.GetInstance().GetSetting(keyName, settingValue);
            }
            if (setting == "VMR9")
            {
                return new VideoRendererVMR9(pGB);
            }
            if (setting == "VMR7")
            {
                return new VideoRendererVMR7(pGB);
            }
            if (setting == "Overlay")
            {
                return new VideoRendererOverlay(pGB);
            }
                // Matches "madVR" only; the DVD helper checks "MadVR", so the same setting can
                // give different renderers.
                if (setting == "madVR")
            {
                return new VideoRendererMadVR(pGB);
            }
            // Any value not listed, including case variants, falls back to EVR.
            return new VideoRendererEVR(pGB);
        }

        public static VideoRenderer CreateDVDVideoRendererHelper(IGraphBuilder* pGB)
        {
            string setting;
            string settingValue = "EVR"; //default to EVR
            {
                string registryKey = "/Settings/Renderers/DVDVideoRenderer";
                setting = SettingsHelper.GetInstance().GetSetting(registryKey, settingValue);
            }
            if (setting == "VMR9")
            {
                return new VideoRendererVMR9(pGB);
            }
            if (setting == "VMR7")
            {
                return new VideoRendererVMR7(pGB);
            }
            if (setting == "Overlay")
            {
                return new VideoRendererOverlay(pGB);
            }
            if (setting == "MadVR")
            {
                return new VideoRendererMadVR(pGB);
            }
            return new VideoRendererEVR(pGB); //use EVR as the default (for all other settings)
        }

        public virtual void PostRun()
        {

        }

        /// <summary>
        /// Add the video renderer
        /// </summary>
        /// <param name="hwnd">Stores the current window handle</param>
        public virtual void AddRendererToGraph(HWND__* hwnd, int pins)
        {
            // The window handle is stored here; subclasses do the real graph work.
            this.hwnd = hwnd;
        }

        /// <summary>
        /// Show an bitmap OSD
        /// </summary>
        /// <param name="hbitmap"></param>
        public virtual void ShowOSD(HBITMAP__* hbitmap)
        {
        }

        /// <summary>
        /// Hide the OSD
        /// </summary>
        public virtual void HideOSD()
        {
        }

        /// <summary>
        /// Get the transparent colour
        /// </summary>
        /// <returns>Colour in RGB32 format</returns>
        public virtual uint GetClearColor()
        {
            // The colour drawn transparent under the OSD; VMR renderers and madVR return other
            // values.
            return 0xff030201;
        }

        /// <summary>
        /// Toggle the aspect ratio modes
        /// </summary>
        public virtual void ToggleAspectRatio()
        {
        }

        /// <summary>
        /// Set an aspect ratio mode
        /// </summary>
        /// <param name="aspectRatioName">The name of the aspect ratio mode.<see cref="GetAspectRatioName"/></param>
        public virtual void SetAspectRatio(string aspectRatioName)
        {
        }

        public virtual string GetAspectRatioName()
        {
            return this.bux;
        }

        /// <summary>
        /// Pause playback
        /// </summary>
        public virtual void Pause()
        {
            this.paused = true;
        }

        /// <summary>
        /// Resume playback
        /// </summary>
        public virtual void Play()
        {
            this.paused = false;
        }

        /// <summary>
        /// Corrects the size and positionof the video window to match the native aspect ratio of the video it is playing.
        /// </summary>
        public virtual void CorrectVideoAspectRatio(int sourceRatioX, int sourceRatioY)
        {
        }

        /// <summary>
        /// Saves the currently displayed video frame to a BMP file at a given location
        /// </summary>
        /// <param name="pszFilename">Null-terminated, wide-character string containing the absolute path of the file to save to.</param>
        public virtual void CaptureFrame(char* pszFilename)
        {
        }

        /// <summary>
        /// Stores the aspect ratio (used for radio aspectRatio)
        /// </summary>
        public void StoreAspect(int x, int y)
        {
            // Stored for renderers that correct the window to this aspect ratio.
            aspectX = x;
            aspectY = y;
        }
    }
}
