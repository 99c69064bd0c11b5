/*
 * Builds a sorted map from playback seconds to byte offsets by reading a ".timing" file beside a
 * given media file, in either JSON (a "frames" array) or CSV form. The static factory loads it and
 * returns null when the file is absent or yields no entries. RefreshIfNecessary reloads the whole
 * file when its length has changed. GetOffset and GetDuration then answer seek and length queries
 * from the map.
 */
namespace TalneNia.Utility
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.IO;
  using System.Linq;
  using NorveRix;
  using Newtonsoft.Json;
  using Newtonsoft.Json.Linq;

  public class TimingHelper
  {
    /// <summary>
    /// Keys are normalized seconds and values are byte positions; the whole map is replaced on each
    /// load.
    /// </summary>
    SortedDictionary<Double, UInt64> seekOffsets = new SortedDictionary<Double, UInt64>();
    String timingFilename;
    /// <summary>
    /// Length recorded at the last load, compared by RefreshIfNecessary.
    /// </summary>
    Int64 lastFilesize;

    public static TimingHelper GetTimingHelper(string filename)
    {
      string timingFilename = Path.ChangeExtension(filename, "timing");
      Logger.Debug("Looking for " + timingFilename);
      if (!File.Exists(timingFilename))
        return null;

      TimingHelper timingHelper = new TimingHelper();
      timingHelper.LoadingTiming(timingFilename);

      // A parse error before the first entry also leaves the map empty, because LoadingTiming
      // catches exceptions.
      if (timingHelper.seekOffsets.Count == 0)
        return null;
      return timingHelper;
    }

    public Double GetDuration()
    {
      if (seekOffsets.Count > 0)
        return seekOffsets.Keys.Last();
      return 0;
    }

    public void RefreshIfNecessary()
    {
      FileInfo fi = new FileInfo(timingFilename);

      if (lastFilesize != fi.Length)
        LoadingTiming(timingFilename);
    }

    private static string FileReadAllText(string filePath)
    {
      string ret = "";
      // FileShare.ReadWrite lets the file be read while another process has it open for writing.
      using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
      {
        using (StreamReader sr = new StreamReader(fs))
        {
          ret = sr.ReadToEnd();
        }
      }
      return ret;
    }

    private void LoadingTiming(String timingFilename)
    {
      this.timingFilename = timingFilename;
      try
      {
        Double timingOffset = 0.0;
        // A new map ensures a reload does not merge with entries from the previous load.
        seekOffsets = new SortedDictionary<Double, UInt64>();

        FileInfo fi = new FileInfo(timingFilename);

        lastFilesize = fi.Length;
        string j = FileReadAllText(timingFilename);
        if (j.StartsWith("{")) // json format
        {
          JObject jo = JObject.Parse(j);

          foreach (JToken frame in (JArray)jo["frames"])
          {
            Double time = 0d;
            // prefer best_effort_timestamp_time, fall back to pts_time
            if (frame["best_effort_timestamp_time"] != null)
              time = double.Parse((string)frame["best_effort_timestamp_time"], CultureInfo.InvariantCulture);
            else
              time = double.Parse((string)frame["pts_time"], CultureInfo.InvariantCulture);
            UInt64 offset = (UInt64)frame["pkt_pos"];
            // lets normalize it at 0.0 seconds...
            if (seekOffsets.Count == 0)
              if (time > 5)
                timingOffset = time - 3.0;
            time -= timingOffset;

            // A repeated time overwrites the earlier offset.
            seekOffsets[time] = offset;
          }
        }
        else  // csv format
        {
          using (StringReader sr = new StringReader(j))
          {
            Double time = 0.0;
            Double prevTime = 0.0;
            Double guessOffset = 0.0;
            for (String row = sr.ReadLine(); row != null; row = sr.ReadLine())
            {
              // Skip empty rows!
              if (row.Length == 0)
                continue;
              double pts_time = 0;
              UInt64 pkt_pos = 0;
              // Lets split each row with no empty strings, because it could end with ",\n"
              var parts = row.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);

              // Three fields, or four ending in a "side…" or "timecode" tag, put the time in field
              // 1 and the position in field 2. Rows with any other field count keep both values at
              // 0.
              if (
                  (
                  parts.Length == 3 // old csv
                  )
                  ||
                  (
                  parts.Length == 4
                  && (parts[3].StartsWith("side") || parts[3] == "timecode")
                  ))
              {
                pts_time = Double.Parse(parts[1], CultureInfo.InvariantCulture);
                pkt_pos = UInt64.Parse(parts[2]);
              }
              else if (parts.Length == 2) // something new, without date...
              {
                pts_time = Double.Parse(parts[0], CultureInfo.InvariantCulture);
                pkt_pos = UInt64.Parse(parts[1]);
              }

              // Keys accumulate per-row steps rather than using raw pts. With pts values 100, 104
              // and 154, the first step of 100 adds nothing. The second step adds 4. The jump of
              // 50 reuses the last good step of 4, giving keys of 0, 4 and 8 before the shift.
              Double newTime = pts_time - prevTime;

              // timing info should be ~ 10 second apart
              if (newTime > 0 && newTime < 8.0)
              {
                guessOffset = newTime;
              }
              else
              {
                //initial
                if (guessOffset == 0.0 && newTime < 10.0)
                  guessOffset = newTime;

                Logger.Warn("clock jump of " + newTime + " seconds");
              }
              time += guessOffset;

              // With this shift, the first CSV row's key is -3.0.
              seekOffsets[time - 3.0 /* EPG compatibility */] = pkt_pos;
              prevTime = pts_time;
            }
          }
        }
      }
      catch (Exception ex)
      {
        // Entries added before a failure stay in the map.
        Logger.Error(ex.ToString());
      }
    }

    public UInt64 GetOffset(int seconds)
    {
      UInt64 offset = 0;
      // Keys are walked in ascending order. The result is the offset of the last key at or below
      // seconds, or 0 if the first key is already greater.
      foreach (Double time in seekOffsets.Keys)
      {
        if (time > seconds)
          break;
        offset = seekOffsets[time];
      }
      return offset;
    }
  }
}
