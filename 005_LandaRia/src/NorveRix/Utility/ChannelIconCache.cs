/*
 * Loads channel logos from media/channels under the user data directory and keeps them in static
 * dictionaries shared by the whole process. One dictionary is keyed by channel OID. The other is
 * keyed by channel name and serves GetOtherChannelIcon and channels whose OID is 0. File names
 * come from the channel name with a fixed set of characters removed and trailing whitespace
 * trimmed. Extensions are tried in a fixed order and the first file found wins. An SVG is first
 * drawn into a PNG beside it, and that PNG is decoded. A miss is stored as null, so the disk is
 * not searched again for that key.
 */
using TalneNia;
using NorveRix;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using Svg.Skia;

namespace NorveRix.Utility
{
  public class ChannelIconCache
  {
    /// <summary>
    /// Values may be null, which records that no icon file was found for that OID.
    /// </summary>
    static Dictionary<int, SKBitmap> iconCache = new Dictionary<int, SKBitmap>();
    static Dictionary<string, SKBitmap> otherChannelIcons = new Dictionary<string, SKBitmap>();
    static System.Net.Http.HttpClient client = new HttpClient();

    private ChannelIconCache()
    { }

    public static void ClearCache()
    {
      // Only the OID cache is reset; name-keyed entries stay, including cached misses.
      iconCache = new Dictionary<int, SKBitmap>();
    }

    public static SKBitmap GetOtherChannelIcon(string channelName)
    {
      SKBitmap bitmap = null;

      if (otherChannelIcons.ContainsKey(channelName))
      {
        bitmap = otherChannelIcons[channelName];
      }
      else
      {
        try
        {
          // The null placeholder is stored before the search, so a miss or an exception still
          // counts as cached and later calls return null without searching again.
          otherChannelIcons[channelName] = null;

          // For example, "News: 24/7 " becomes "News 247" after these removals and TrimEnd.
          string[] invalidChars = new string[] { ":", "/", "?", "*", "'", "%", ">", "<", "|" };
          string safeChannelName = channelName;

          foreach (string invalidChar in invalidChars)
          {
            safeChannelName = safeChannelName.Replace(invalidChar, "");
          }

          safeChannelName = safeChannelName.TrimEnd();

          // The data directory is joined by plain concatenation, so it must already end with a
          // directory separator.
          string filenameBase = SettingsHelper.GetInstance().GetUserDataDirectory() + "media" + Path.DirectorySeparatorChar + "channels" + Path.DirectorySeparatorChar + safeChannelName;

          // This lookup tries only .png, .jpg and .gif; SVG and .jpeg files are not checked here.
          foreach (string ext in new string[] { ".png", ".jpg", ".gif" })
          {
            Logger.Verbose("Looking for: " + filenameBase + ext);

            if (File.Exists(filenameBase + ext))
            {
              // The image is decoded at the codec's own size and color info, with no scaling.
              var codec = SKCodec.Create(new SKFileStream(filenameBase + ext));
              bitmap = new SKBitmap(codec.Info);
              codec.GetPixels(bitmap.Info, bitmap.GetPixels());

              otherChannelIcons[channelName] = bitmap;

              break;
            }
          }
        }
        catch (System.Exception ex)
        {
          Logger.Error("Unexpected error looking for other channel icons: " + ex.ToString());
        }
      }

      return bitmap;
    }

    /// <summary>
    /// Maps a MIME type to a file extension, ignoring case; unknown types give null.
    /// </summary>
    static string GetExtensionFromMimeType(string mimeType)
    {
      var mimeToExt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "image/png", ".png" },
                    { "image/jpeg", ".jpg" },
                    { "image/gif", ".gif" },
                    { "image/x-icon", ".ico" },
                    { "image/svg+xml", ".svg" },
                    { "image/webp", ".webp" }
                };

      return mimeToExt.TryGetValue(mimeType, out var ext) ? ext : null;
    }

    /// <summary>
    /// Draws the SVG onto a transparent bitmap and writes it as PNG to filePath. The bitmap size is
    /// the picture's cull rectangle rounded up, so 99.2 x 40.5 becomes 100 x 41. Throws
    /// InvalidDataException when the SVG yields no picture.
    /// </summary>
    static string ConvertSvgToPng(string sourceFile, string filePath)
    {
      var svg = new Svg.Skia.SKSvg();
      svg.Load(sourceFile);
      var picture = svg.Picture;
      if (picture == null)
      {
        throw new System.IO.InvalidDataException("Failed to load SVG picture.");
      }

      int width = (int)Math.Ceiling(picture.CullRect.Width);
      int height = (int)Math.Ceiling(picture.CullRect.Height);

      using (var bitmap = new SKBitmap(width, height, isOpaque: false))
      using (var canvas = new SKCanvas(bitmap))
      {
        canvas.Clear(SKColors.Transparent);
        canvas.DrawPicture(picture);

        using (var image = SKImage.FromBitmap(bitmap))
        using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
        using (var stream = File.OpenWrite(filePath))
        {
          data.SaveTo(stream);

          return filePath;
        }
      }
    }

    public static SKBitmap GetIcon(Channel channel)
    {
      if (!iconCache.ContainsKey(channel.OID))
      {
        SKBitmap bitmap = null;

        string[] invalidChars = new string[] { ":", "/", "?", "*", "'", "%", ">", "<", "|" };
        string safeChannelName = channel.Name;

        foreach (string invalidChar in invalidChars)
        {
          safeChannelName = safeChannelName.Replace(invalidChar, "");
        }

        safeChannelName = safeChannelName.TrimEnd();

        string filenameBase = SettingsHelper.GetInstance().GetUserDataDirectory() + "media" + Path.DirectorySeparatorChar + "channels" + Path.DirectorySeparatorChar + safeChannelName;

        // .svg comes last, so once a conversion has written a .png, later searches find that PNG
        // first and do not convert again.
        foreach (string ext in new string[] { ".png", ".jpg", ".jpeg", ".gif", ".svg" })
        {
          // The try sits inside the loop, so a failure for one extension is logged and the search
          // moves on to the next extension.
          try
          {
            Logger.Verbose("Looking for: " + filenameBase + ext);

            if (File.Exists(filenameBase + ext))
            {
              string originalExt = ext;

              if (ext == ".svg")
              {
                var svgFile = filenameBase + ext;
                var pngFile = Path.ChangeExtension(svgFile, ".png");
                // The PNG is written next to the SVG with the same base name, and the decode below
                // reads that PNG.
                ConvertSvgToPng(svgFile, pngFile);
                originalExt = ".png";
              }

              var codec = SKCodec.Create(new SKFileStream(filenameBase + originalExt));
              bitmap = new SKBitmap(codec.Info);
              codec.GetPixels(bitmap.Info, bitmap.GetPixels());
              Logger.Debug("Loaded icon");

              break;
            }
          }
          catch (Exception ex)
          {
            Logger.Error("Unexpected error loading channel icon: " + ex.ToString());
          }
        }

        // Channels with OID 0 never get an entry in iconCache. Their result goes under the channel
        // name, where GetOtherChannelIcon also reads.
        if (channel.OID == 0)
        {
          otherChannelIcons[channel.Name] = bitmap;
          return otherChannelIcons[channel.Name];
        }

        iconCache[channel.OID] = bitmap;
      }

      return iconCache[channel.OID];
    }
  }
}
