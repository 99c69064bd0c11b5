/*
 * Encodes a SkiaSharp bitmap as PNG through the native PngEncoder.dll in two steps. BGRAToPNG
 * encodes the bitmap's bytes and returns the PNG size, then GetPNG copies that many bytes into a
 * managed array. Null is returned in a 32-bit process, when the size is not positive, or once
 * encoding has been disabled.
 */
using System;
using System.Runtime.InteropServices;
using NorveRix;
using SkiaSharp;

namespace LandaRiaServer.Utility
{
    public class WindowsGraphics
    {
        /// <summary>
        /// Static and set after the first exception, so every later call in the process returns
        /// null without calling the native library.
        /// </summary>
        static private bool disabled;
        
        [DllImport("PngEncoder.dll")]
        private static extern int BGRAToPNG(int width, int height, byte[] data);
        
        [DllImport("PngEncoder.dll")]
        private static extern void GetPNG(byte[] data, int size);
        
        public static byte[] ConvertToPNG(SKBitmap composite)
        {
            if (disabled)
                return null;

            #pragma warning disable CA1416
                
            if (Environment.Is64BitProcess)
            {
                try
                {
                    int bytes = WindowsGraphics.BGRAToPNG(composite.Width, composite.Height, composite.Bytes);

                    // GetPNG is called only after a positive size comes back, and with that exact
                    // size.
                    if (bytes > 0)
                    {
                        byte[] data = new byte[bytes];
                        WindowsGraphics.GetPNG(data, bytes);
                        return data;
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e.ToString());
                    disabled = true;
                }
            }
            #pragma warning restore CA1416
            return null;
        }
    }
}
