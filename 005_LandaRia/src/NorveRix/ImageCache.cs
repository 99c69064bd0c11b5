/*
 * Keeps resized SKBitmaps in a process-wide in-memory table, keyed by a string built from the
 * source path, target size and aspect flag, alongside a recency list that evicts and disposes the
 * oldest entries once more than 50 ids are held. GetImage is the main path: it builds the key,
 * returns a hit after moving it to the end of the list, or else loads the file, resizes it, stores
 * it and trims the list. HasCachedImage and PreloadImage also look for a .jpg named by the same
 * key in a "thumbs" folder under the user data directory. Uncache drops table entries by key
 * prefix.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Topten.RichTextKit;
using SkiaSharp;

namespace NorveRix
{
    /// <summary>
    /// Process-wide cache of bitmaps keyed by source path and size, with a list ordering those keys from
    /// least to most recently used; at most 50 bitmaps stay in memory.
    /// </summary>
    public class ImageCache
    {
        /// <summary>
        /// Created once when the type is first used, so the settings lookup in the constructor runs
        /// at that moment.
        /// </summary>
        static ImageCache singleton = new ImageCache();

        /// <summary>
        /// Used by plain string concatenation with "thumbs", so it must already end with a
        /// directory separator for the paths below to resolve.
        /// </summary>
        private string dataDirectory;
        private Hashtable thumbnailCache = new Hashtable();
        /// <summary>
        /// Index 0 is the least recently used id, and eviction in GetImage always starts there.
        /// </summary>
        private List<string> mostRecentlyUsed = new List<string>();
        
        private ImageCache()
        {
            dataDirectory = SettingsHelper.GetInstance().GetUserDataDirectory();
        }

        /// <summary>
        /// Keys begin with the source file's base name, so a prefix such as "cat" drops every size
        /// variant of cat.png. Removed bitmaps are not disposed, and their ids stay in the recency
        /// list; a later eviction of such an id finds no table entry and only removes it from the
        /// list.
        /// </summary>
        public void Uncache(string prefix)
        { 
            List<string> toRemove = new List<string>();
            foreach (string key in thumbnailCache.Keys)
            {
                if (key.StartsWith (prefix))
                {
                    toRemove.Add(key);
                }
            }
            foreach (string key in toRemove)
            {
                thumbnailCache.Remove(key);
            }
        }

        public static ImageCache GetInstance()
        {
            return singleton;
        }

        /// <summary>
        /// Builds keys of the form name-hex. For "/pics/cat.png:100,80:True" the text after the
        /// last separator is "cat.png:100,80:True", and cutting at the last '.' leaves "cat",
        /// giving "cat-" plus the MD5 of the whole text. Each byte is written with "X" and no
        /// padding, so 0x0A becomes "A", and the hex part can be shorter than 32 characters.
        /// </summary>
        private static string GenerateHash(string sDataToHash)
        {
            string hashedName = "";
            if (sDataToHash.Contains(""))
            {
                string tempName;
                tempName = sDataToHash.Substring(sDataToHash.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1);
                if (tempName.Contains("."))
                {
                    tempName = tempName.Substring(0, tempName.LastIndexOf('.'));
                }
                else if (tempName.Contains(";"))
                {
                    tempName = tempName.Substring(0, tempName.LastIndexOf(';'));
                }
                hashedName = tempName;
            }
            string sHash = "";

            string[] sHashNumbers = new string[16];
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] data = Encoding.UTF8.GetBytes(sDataToHash);
            data = md5.ComputeHash(data);

            for (int iLoop = 0; iLoop < data.Length; iLoop++)
            {
                sHashNumbers[iLoop] = data[iLoop].ToString("X");
                sHash += sHashNumbers[iLoop];
            }

            return hashedName + "-" + sHash;

        }

        public bool HasCachedImage(string sourceFile, int width, int height, bool fixedAspectRatio)
        {
            string hashText = sourceFile + ":" + width.ToString() + "," + height.ToString() + ":" + fixedAspectRatio.ToString();
            string hashKey = GenerateHash(hashText);

            //first check the hashtable
            if (thumbnailCache.ContainsKey(hashKey))
            {
                Logger.Debug("CheckCache() indicates:" + sourceFile + " is cached.");
                return true;
            }
            //second check the hard disk
            if (System.IO.File.Exists(dataDirectory + "thumbs" + System.IO.Path.DirectorySeparatorChar + hashKey + ".jpg"))
            {
                Logger.Debug("CheckCache() indicates:" + hashText + " is cached (" + dataDirectory + "thumbs" + System.IO.Path.DirectorySeparatorChar + hashKey + ".jpg)");
                return true;
            }
            return false;
        }

        public static SKBitmap FromFile(string filename)
        {
            return LoadImageNonLocking (filename);
		}

        /// <summary>
        /// Skips all work when no cacheAsName is given, because it passes the source path in its
        /// place.
        /// </summary>
        public bool PreloadImage (string sourceFile, int width, int height, bool fixedAspectRatio, bool requiresAutoRotation)
        {
            return PreloadImage (sourceFile, width, height, fixedAspectRatio, requiresAutoRotation, sourceFile);
        }

        /// <summary>
        /// Returns true only when no thumbnail file exists on disk, the source file exists, and
        /// GetImage returns a bitmap. An early return and an existing thumbnail both yield false.
        /// </summary>
        public bool PreloadImage(string sourceFile, int width, int height, bool fixedAspectRatio, bool requiresAutoRotation, string cacheAsName)
        {
            bool fromUnderlyingImageCache = false;

            if (thumbnailCache.ContainsKey(sourceFile.ToLower()))
            {
                return fromUnderlyingImageCache;
            }

            string hashText = sourceFile + ":" + width.ToString() + "," + height.ToString() + ":" + fixedAspectRatio.ToString();
            string hashKey = GenerateHash(hashText);
            if (System.IO.File.Exists(dataDirectory + "thumbs" + System.IO.Path.DirectorySeparatorChar + hashKey + ".jpg") == false)
            {
                if (File.Exists(sourceFile))
                {
                    if (GetImage (sourceFile, width, height, fixedAspectRatio, requiresAutoRotation, cacheAsName) != null)
                    {
                        fromUnderlyingImageCache = true;
                    }
                }
            }
            return fromUnderlyingImageCache;
        }

        public SKBitmap GetImage(string sourceFile, int width, int height, bool fixedAspectRatio, bool requiresAutoRotation)
		{
            return GetImage (sourceFile, width, height, fixedAspectRatio, requiresAutoRotation, sourceFile);
		}

        // Loads a file from source and makes sure it is not locked!
        private static SKBitmap LoadImageNonLocking (string filename)
        {
            SKBitmap bitmap = null;
            try {
                if (System.IO.File.Exists(filename))
                {
                    // Decodes the whole image into a new bitmap sized from the codec's info, so
                    // the pixels are held in memory once the codec is disposed.
                    using (SKCodec codec = SKCodec.Create(new SKFileStream(filename)))
                    {
                        bitmap = new SKBitmap(codec.Info);
                        codec.GetPixels(bitmap.Info, bitmap.GetPixels());
                    }
                }
                else
                {
                    return null;
                }
            } catch (Exception ex) {
                Logger.Debug("Unexpected error in LoadImage (" + filename + "): " + ex.ToString ());
            }
            return bitmap;
        }
        public SKBitmap GetImage(string sourceFile, int width, int height, bool fixedAspectRatio, bool requiresAutoRotation, string cacheAsName)
        {
            string entryId = GenerateHash(sourceFile + ":" + width.ToString() + "," + height.ToString() + ":" + fixedAspectRatio.ToString());
            if (thumbnailCache.ContainsKey(entryId))
            {
                // Moving a hit to the end of the list keeps it away from index 0, which protects
                // it from the next eviction.
                if (mostRecentlyUsed.Contains(entryId))
                {
                    mostRecentlyUsed.Remove(entryId);
                }
                mostRecentlyUsed.Add(entryId);
                return (SKBitmap)thumbnailCache[entryId];
            }

            SKBitmap image = SkinHelper.FromFile (sourceFile);
            
            // Scales to exactly width by height. fixedAspectRatio only changes the key, not the
            // scaling here. If Resize returns null, the unscaled original is cached instead.
            SKBitmap resized = image.Resize(new SKSizeI (width, height), SKFilterQuality.High);
            if (resized != null)
            {
                image.Dispose();
                image = resized;
            }
            thumbnailCache[entryId] = image;
            mostRecentlyUsed.Remove(entryId);
            mostRecentlyUsed.Add(entryId);
            // Example: adding a 51st id removes the id at index 0, disposes its bitmap and leaves
            // 50. Callers must therefore not rely on a returned bitmap after later calls have
            // pushed it out.
            while (mostRecentlyUsed.Count > 50)
            {
                string removeID = mostRecentlyUsed[0];
                if (thumbnailCache.ContainsKey(removeID))
                {
                    ((SKBitmap)thumbnailCache[removeID]).Dispose();
                    thumbnailCache.Remove(removeID);
                }
                mostRecentlyUsed.Remove(removeID);
            }
            return image;
        }   
    }
}
