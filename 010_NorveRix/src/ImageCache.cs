/*
 * Makes resized thumbnails of image files and keeps them at two levels: an in-memory table capped
 * at 200 entries, and JPEG files in the data directory's Thumbs folder. Each request is keyed by
 * an MD5 hex string built from the source path, width, height and aspect flag. GetImage checks
 * memory first, then disk, and only then renders from the source. The result is cached in memory
 * and saved to disk when the source loaded. The single instance starts GDI+ in its constructor,
 * and the stored token decides how files are read; HasCachedImage and PreloadImage reuse the same
 * key to test or fill the cache.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Text;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;

namespace NorveRix
{
    public class ImageCache
    {
        /// <summary>
        /// Created during type initialization, so the constructor runs once per process: it reads
        /// the data directory and starts GDI+ before any caller can reach the instance.
        /// </summary>
        static ImageCache singleton = new ImageCache();
        /// <summary>
        /// Joined directly with "Thumbs\\" in every path here, so it must end with a directory
        /// separator for thumbnail paths to resolve.
        /// </summary>
        string dataDirectory;
        static Type bmpType = typeof(Bitmap);
        static Type emfType = typeof(Metafile);
        [DllImport("gdiplus.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        static extern int GdipLoadImageFromFile(
            string filename,
            out IntPtr image);        
      
        /// <summary>
        /// Fills gdipToken; GetImage later tests that token to choose between Image.FromFile and
        /// the in-memory loader.
        /// </summary>
        [DllImport("gdiplus.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        static extern int
            GdiplusStartup(out IntPtr token,
                          ref StartupInput input, out StartupOutput output);
        [DllImport("gdiplus.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        static extern int
            GdiplusShutdown(IntPtr token);

        [DllImport("gdiplus.dll",  CharSet = CharSet.Unicode, ExactSpelling = true)]
        static extern int GdipGetImageType(
            IntPtr image, out GdipImageTypeEnum type);

        [DllImport("gdiplus.dll", ExactSpelling = true)]
        static extern int
            GdipDisposeImage(IntPtr image);        

        /// <summary>
        /// Stays IntPtr.Zero unless GdiplusStartup writes a token; the startup's return status is
        /// not examined anywhere.
        /// </summary>
        static IntPtr gdipToken;

        /// <summary>
        /// Maps the MD5 hex key to a live Image; entries leave only through eviction in AddToCache.
        /// </summary>
        Hashtable thumbnailCache = new Hashtable();
        /// <summary>
        /// Filled in step with the key queue below, so the same position in both queues describes
        /// the same cache entry.
        /// </summary>
        Queue thumbnailDisposeQueue = new Queue();
        Queue thumbnailDisposeKeynamQueue = new Queue();

        private ImageCache()
        {
            dataDirectory = SettingsHelper.GetInstance().GetDataDirectory();

            //Set up GDI+
            StartupInput si = StartupInput.GetDefaultStartupInput();
            gdipToken = IntPtr.Zero; StartupOutput gdipOutput;

            GdiplusStartup(out gdipToken,
                ref si, out gdipOutput);
        }

        /// <summary>
        /// Always returns the instance built at type load; there is no lazy creation or locking.
        /// </summary>
        public static ImageCache GetInstance()
        {
            return singleton;
        }

       
       

		/// <summary>
		/// The hex digits are not zero-padded, so a digest can give a string shorter than 32
		/// characters.
		/// </summary>
		private static string GenerateHash(string sDataToHash) 
		{
			string      sResult = "";
			string[]    sHashBytes = new String[16];
			MD5CryptoServiceProvider PasswordCrypto = new MD5CryptoServiceProvider();
			byte[]      btHash;
			byte[]      bDataToHash = Encoding.UTF8.GetBytes(sDataToHash);

			// Generate hash and store it in the byte array
			btHash = PasswordCrypto.ComputeHash(bDataToHash);

			// Appends one uppercase hex group per digest byte; for example bytes 0x0A then 0xFF
			// give "AFF".
			for (int i = 0; i < btHash.Length; i++)
			{
				sHashBytes[i] = btHash[i].ToString("X");
				sResult += sHashBytes[i];
			}
			return sResult;
		}

        public bool HasCachedImage(string sourceFile,
            int width, int height, bool fixedAspectRatio)
        {
            
            // Key text has the form path:width,height:flag, for example "C:\a.jpg:120,90:True"; it
            // is case-sensitive, so paths that differ only in letter case hash to different
            // thumbnails.
            string cacheFileNameAndSettings = 
                sourceFile + ":" + width + "," + height + ":" + fixedAspectRatio.ToString();

            string hash = GenerateHash(cacheFileNameAndSettings);

            // Memory is checked before the disk file, so an entry evicted from memory can still
            // report true through its saved JPEG.
            if (thumbnailCache.ContainsKey(hash))
            {
                Logger.Debug("CheckCache() indicates:" + sourceFile + " is cached.");
                return true;
            }


            if (System.IO.File.Exists(dataDirectory + "Thumbs\\" + hash + ".jpg"))
            {
                Logger.Debug("CheckCache() indicates:" + cacheFileNameAndSettings + " is cached (" + dataDirectory + "Thumbs\\" + hash + ".jpg)");
                return true;
            }

            Logger.Debug("CheckCache() indicates:" + sourceFile + " is not cached.");
            return false;
        }

        /// <summary>
        /// Static route to the non-locking loader; returns null when the file is missing or cannot
        /// be decoded.
        /// </summary>
        public static Image FromFile(string filename)
        {
            return LoadImageNonLocking(filename);
        }

        public bool PreloadImage(string sourceFile,
            int width, int height, bool fixedAspectRatio, bool requiresAutoRotation)
        {
            return PreloadImage(sourceFile, width, height, fixedAspectRatio, requiresAutoRotation, sourceFile);
        }

        public bool PreloadImage(string sourceFile,
            int width, int height, bool fixedAspectRatio, bool requiresAutoRotation, string cacheAsName)
        {
            if (thumbnailCache.ContainsKey(sourceFile.ToLower()))
            {
                return false;
            }

            string cacheFileNameAndSettings = 
                sourceFile + ":" + width + "," + height + ":" + fixedAspectRatio.ToString();
            string hash = GenerateHash(cacheFileNameAndSettings);

            // Renders only when no JPEG exists for this key and the source file exists, so an
            // existing disk thumbnail makes this return false without loading it.
            if (!System.IO.File.Exists(dataDirectory + "Thumbs\\" + hash + ".jpg") &&
                System.IO.File.Exists(sourceFile))
            {
                Image result = GetImage(sourceFile, width, height, fixedAspectRatio, requiresAutoRotation, cacheAsName);

                if (result != null)
                {
                    return true;
                }
            }
            return false;
        }

        public Image GetImage(string sourceFile,
            int width, int height, bool fixedAspectRatio, bool requiresAutoRotation)
        {
            return GetImage(sourceFile, width, height, fixedAspectRatio, requiresAutoRotation, sourceFile);
        }

        /// <summary>
        /// Caches an image under its hash, disposing the oldest image and its key past 200 entries.
        /// </summary>
        void AddToCache(string hash, Image image)
        {
            // Eviction trace: after the 201st enqueue the loop disposes the first image queued and
            // removes its key, leaving 200; any caller still holding that image now has a disposed
            // object.
            thumbnailCache[hash] = image;
            thumbnailDisposeQueue.Enqueue(image);
            thumbnailDisposeKeynamQueue.Enqueue(hash);
            while (thumbnailDisposeQueue.Count > 200)
            {
                Image imageToDispose = (Image)thumbnailDisposeQueue.Dequeue();
                imageToDispose.Dispose();

                string keyName = (string)thumbnailDisposeKeynamQueue.Dequeue();
                thumbnailCache.Remove(keyName);
            }
        }

        static Image LoadImageNonLocking(string filename)
        {
            Image result = null;
            

            try
            {
                if (System.IO.File.Exists(filename))
                {
                    FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
                    // Copies the whole file into memory so the FileStream can be closed at once
                    // and the file is not left locked. The MemoryStream stays undisposed because
                    // Image.FromStream needs its stream for the image's lifetime. The int cast
                    // limits this to files under 2 GB.
                    MemoryStream ms = new MemoryStream(new BinaryReader(fs).ReadBytes((int)fs.Length));
                    result = Image.FromStream(ms, false);
                    fs.Close();
                    fs.Dispose();
                }
            }
            catch (Exception e)
            {
                // Any read or decode error is logged and turns into a null result rather than an
                // exception.
                Logger.Debug("Unexpected error in LoadImage (" + filename + "): " + e.ToString());
            }
            return result;
        }
        public Image GetImage(string sourceFile,
            int width, int height, bool fixedAspectRatio, bool requiresAutoRotation, string cacheAsName)
        {           

            string origFile = sourceFile;
            // A "render;key" source splits in two: the part before the semicolon is drawn, and the
            // part after is used in the cache key. For example "C:\x.png;C:\y.jpg" draws x.png but
            // caches it as y.jpg.
            if (sourceFile.Contains(";"))
            {
                origFile = sourceFile.Substring(sourceFile.IndexOf(';')+1);
                sourceFile = sourceFile.Substring(0, sourceFile.IndexOf(';'));
            }

            // Bails out before hashing or caching, since a Bitmap cannot be built with a zero
            // dimension.
            if (width == 0 || height == 0)
            {
                return null;
            }

            string cacheFileNameAndSettings =
                origFile + ":" + width + "," + height + ":" + fixedAspectRatio.ToString();
            string hash = GenerateHash(cacheFileNameAndSettings);

            if (thumbnailCache.ContainsKey(hash))
            {
                return (Image)thumbnailCache[hash];
            }
            
            bool foundInCache = true;
            if (System.IO.File.Exists(dataDirectory + "Thumbs\\" + hash + ".jpg"))
            {
                DateTime cachedFileDate = System.IO.File.GetLastWriteTime(dataDirectory + "Thumbs\\" + hash + ".jpg");

                if (foundInCache)
                {
                    Logger.Debug("Loading cached file: " + cacheFileNameAndSettings + " (" + dataDirectory + "Thumbs\\" + hash + ".jpg)");

                    Image result = null;
                    // Without a GDI+ token, Image.FromFile is used, which keeps the thumbnail file
                    // locked until the image is disposed.
                    if (gdipToken == IntPtr.Zero)
                    {
                        result = Image.FromFile(dataDirectory + "Thumbs\\" + hash + ".jpg");
                    }
                    else
                    {
                        result = LoadImageNonLocking(dataDirectory + "Thumbs\\" + hash + ".jpg");
                    }

                    // Every successful disk load is enqueued. Past 200 entries the oldest image is disposed
                    // and its key removed, so callers must not keep evicted images.
                    if (result != null)
                    {
                        AddToCache(hash, result);


                        return result;
                    }
                }
            }

            // The blank canvas is made even if the source is missing, so callers then get an empty
            // bitmap, which is cached in memory but not saved.
            Image generatedImage = new Bitmap(width, height);
            Graphics gen = Graphics.FromImage(generatedImage);

            bool bWrito = false;

            if (System.IO.File.Exists(sourceFile))
            {
                bWrito = true;
                Image img = null;
                if (gdipToken == IntPtr.Zero)
                {
                    img = Image.FromFile(sourceFile);
                }
                else
                {
                    img = LoadImageNonLocking(sourceFile);
                }

                // A failed load swaps in a blank bitmap and clears the save flag, so a placeholder
                // is never written to disk.
                if (img == null)
                {
                    bWrito = false;
                    img = new Bitmap(width, height);
                }

                // Orientation "6" rotates 90 degrees clockwise, "8" 270 and "3" 180; any other
                // value, or an error while reading EXIF, leaves the image as loaded.
                if (requiresAutoRotation)
                {
                    try
                    {
                        EXIF.EXIFextractor exif = new EXIF.EXIFextractor(sourceFile, "\r", "");
                        Logger.Debug("File: " + sourceFile + "  Orientation: " + exif["Orientation"]);
                        string orientation = exif["Orientation"].ToString();
                        if (orientation == "6")
                        {
                            img.RotateFlip(RotateFlipType.Rotate90FlipNone);
                        }
                        else if (orientation == "8")
                        {
                            img.RotateFlip(RotateFlipType.Rotate270FlipNone);
                        }
                        else if (orientation == "3")
                        {
                            img.RotateFlip(RotateFlipType.Rotate180FlipNone);
                        }
                    }
                    catch { }
                }

                // Fits the image inside the box and centres it. A 400x300 source in a 120x120 box
                // gives ratio 0.75 and 120x90, drawn at top 15. A 300x600 source in 120x90 gives
                // 240 high, which is clamped to 90, so the width is 45 and left is (120-45)/2 =
                // 37.
                if (fixedAspectRatio)
                {
                    float aspectRatio = (float)img.Height / (float)img.Width;
                    int destLeft = width;
                    int destHeight = (int)((float)width * aspectRatio);

                    if (destHeight > height)
                    {
                        destHeight = height;
                        destLeft = (int)((float)destHeight / aspectRatio);
                    }

                    int destLeftPastCenter = 0;
                    if (destLeft < width)
                    {
                        destLeftPastCenter = (int)((width - destLeft) / 2.0);
                    }


                    int destTopPastCenter = 0;
                    if (destHeight < height)
                    {
                        destTopPastCenter = (int)((height - destHeight) / 2.0);
                    }

                    int left = destLeftPastCenter;
                    int top = destTopPastCenter;

                    // Reusing width and height only changes the draw size; the bitmap was already
                    // allocated at the full box, so the margins stay as the new bitmap left them.
                    width = destLeft;
                    height = destHeight;

                    gen.DrawImage(img, left, top, width, height);
                }
                else
                {
                    gen.DrawImage(img, 0, 0, width, height);
                }
                // The source image is released right after drawing; only the generated bitmap
                // lives on in the cache.
                img.Dispose();
            }

            

            gen.Dispose();

            // Generated images are enqueued like disk loads and evicted the same way.
            AddToCache(hash, generatedImage);
            Logger.Debug("Loading disk file: " + cacheFileNameAndSettings + " (and cached to " + dataDirectory + "Thumbs\\" + hash + ".jpg)");
            // Only renders from a loaded source reach disk; a failed save is logged and the
            // in-memory image is still returned.
            if (bWrito)
            {
                try
                {
                    generatedImage.Save(dataDirectory + "Thumbs\\" + hash + ".jpg");
                }
                catch (Exception e)
                {
                    Logger.Debug("Unexpected error saving thumbnail: " + e.ToString());
                }
            }
            return generatedImage;
        }
    }

    /// <summary>
    /// Sequential value layout passed by ref to GdiplusStartup; field order matches the native
    /// startup input, and bool fields marshal as 4-byte Win32 BOOLs by default.
    /// </summary>
    struct StartupInput
    {
        public int GdiplusVersion;                // Must be 1
        public IntPtr DebugEventCallback;         // Ignored on free builds
        public bool SuppressBackgroundThread;     // FALSE unless you're prepared to call
                                                  // the hook/unhook functions properly
        public bool SuppressExternalCodecs;       // FALSE unless you want GDI+ only to use
                                                  // its internal image codecs.

        public static StartupInput GetDefaultStartupInput()
        {
            // DebugEventCallback stays IntPtr.Zero, so no debug callback is registered.
            StartupInput result = new StartupInput();
            result.GdiplusVersion = 1;
            result.SuppressBackgroundThread = false;
            result.SuppressExternalCodecs = false;
            return result;
        }
    }
}
