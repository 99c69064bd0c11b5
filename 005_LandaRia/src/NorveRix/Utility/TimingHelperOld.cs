/*
 * Maps playback times to byte offsets in a media file, reading them from a sibling file with the
 * "timing" extension. That file is either JSON holding a "frames" array or comma-separated text
 * lines. GetTimingHelper builds an instance and returns null when that file is missing or yields
 * no entries. LoadingTiming records the filename and size that RefreshIfNecessary later compares
 * against, and GetOffset answers lookups from the loaded map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;

namespace NorveRix.Utility
{
  public class TimingHelperOld
  {
    /// <summary>
    /// Kept sorted by time so GetOffset can walk keys in ascending order; a repeated time keeps the
    /// offset read last.
    /// </summary>
    SortedDictionary<double, ulong> seekOffsets = new SortedDictionary<double, ulong>();
    string timingFilename;
    long lastFilesize;

    public static TimingHelperOld GetTimingHelper(string filename)
    {
      String timingFilename = Path.ChangeExtension(filename, "timing");
      Logger.Debug("Looking for " + timingFilename);
      if (File.Exists(timingFilename))
      {
        TimingHelperOld result = new TimingHelperOld();
        result.LoadingTiming(timingFilename);

        // Parse errors are logged inside LoadingTiming rather than thrown, so an empty map is the
        // only failure signal here.
        if (result.seekOffsets.Count == 0)
        {
          return null;
        }

        return result;
      }

      return null;
    }

    public void RefreshIfNecessary()
    {
      FileInfo fi = new FileInfo(timingFilename);

      // Only the length is compared, so a rewrite that keeps the same size is not reloaded.
      if (lastFilesize != fi.Length)
      {
        LoadingTiming(timingFilename);
      }
    }

    private static string FileReadAllText(string filePath)
    {
      var result = String.Empty;
      // FileShare.ReadWrite allows reading while another process still has the file open for
      // writing.
      using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
      {
        using (StreamReader textReader = new StreamReader(fs))
        {
          result = textReader.ReadToEnd();
        }
      }

      return result;
    }

    private void LoadingTiming(string timingFilename)
    {
      this.timingFilename = timingFilename;
      try
      {
        double startingOffset = 0.0;

        // A fresh map keeps a reload from mixing in stale entries.
        seekOffsets = new SortedDictionary<double, ulong>();

        FileInfo fi = new FileInfo(timingFilename);
        lastFilesize = fi.Length;

        string tempFile = FileReadAllText(timingFilename);

        if (tempFile.StartsWith("{"))
        {
          JToken root = JObject.Parse(tempFile);

          var list = (JArray)root["frames"];

          foreach (var frame in list)
          {
            double pts_time = 0.0;

            if (frame["best_effort_timestamp_time"] != null)
            {
              pts_time = (double)frame["best_effort_timestamp_time"];
            }
            else
            {
              pts_time = (double)frame["pts_time"];
            }

            ulong pkt_pos = (ulong)frame["pkt_pos"];

            // The shift is fixed by the first entry: if it is at 12.5, startingOffset is 9.5, so
            // 12.5 becomes 3.0 and 20.0 becomes 10.5.
            if (seekOffsets.Count == 0 && pts_time > 5.0)
              startingOffset = pts_time - 3.0;

            pts_time = pts_time - startingOffset;

            seekOffsets[pts_time] = pkt_pos;
          }
        }
        else
        {
          using (StringReader reader = new StringReader(tempFile))
          {
            string line;

            while ((line = reader.ReadLine()) != null)
            {
              var split = line.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

              // Three fields use the second as time and the third as offset; two fields are time
              // and offset; other lines are skipped.
              if (split.Length == 3)
              {
                double pts_time = double.Parse(split[1], CultureInfo.InvariantCulture);
                ulong pts = ulong.Parse(split[2]);

                if (seekOffsets.Count == 0 && pts_time > 5.0)
                  startingOffset = pts_time - 3.0;

                pts_time = pts_time - startingOffset;

                seekOffsets[pts_time] = pts;
              }
              else if (split.Length == 2)
              {
                double pts_time = double.Parse(split[0], CultureInfo.InvariantCulture);
                ulong pts = ulong.Parse(split[1]);

                if (seekOffsets.Count == 0 && pts_time > 5.0)
                  startingOffset = pts_time - 3.0;

                pts_time = pts_time - startingOffset;

                seekOffsets[pts_time] = pts;
              }
            }
          }
        }

      }
      catch (Exception ex)
      {
        // Entries parsed before the error stay in the map.
        Logger.Error(ex.ToString());
      }
    }

    /// <summary>
    /// Returns the offset of the last entry at or before the given second, or 0 if none; with keys
    /// 0.0, 3.0 and 7.0, a request for 5 returns the 3.0 entry.
    /// </summary>
    public ulong GetOffset(int seconds)
    {
      ulong offset = 0;

      foreach (double ts in seekOffsets.Keys)
      {
        if (ts > seconds)
          break;

        offset = seekOffsets[ts];
      }

      return offset;
    }
  }
}
