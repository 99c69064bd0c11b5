/*
 * Runs a scan of broadcast programme guide data and turns it into per-channel listings. UpdateEPG
 * has the subclass build its tuning plan, then ProcessTuningPlan tunes each mapping in turn, waits
 * while the subclass collects guide data, stops the stream, and passes the subclass's GetListings
 * output to ProcessListings. For transport-stream recorders, the subclass receives stream bytes
 * through Write. ProcessListings cleans titles and descriptions, pulls out season, episode, year
 * and subtitle, builds unique IDs, and merges the accepted events into results. The fields handle,
 * captureSource, nextFrequency and dh are shared between the scan loop, the PID helpers and
 * subclasses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TalneNia.Visible;
using TalneNia.Writer;
using NorveRix;

namespace TalneNia.EPGSource {
  /// <summary>
  /// Subclasses supply the tuning plan, the stream parser (Write) and the parsed events
  /// (GetListings); this base class does the tuning, waiting, stopping and listing cleanup.
  /// </summary>
  public abstract class SourceBase : ITSWriter {
    /// <summary>
    /// Keyed by channel OID; ProcessListings keeps only events whose ChannelOID is a key here and
    /// counts the rest as unknown.
    /// </summary>
    protected Dictionary<int, Channel> channels = new Dictionary<int, Channel>();
    protected List<ChannelMapping> tuningPlan = new List<ChannelMapping>();
    protected List<string> tuningPlanAdded = new List<string>();
    protected Dictionary<ChannelMapping, Channel> mappingChannelLookup = new Dictionary<ChannelMapping, Channel>();

    protected List<int> possibleOIDs = new List<int>();
    protected List<CaptureSource> possibleDevices = new List<CaptureSource>();
    protected Dictionary<int, CaptureSource> captureSourceOIDMap = new Dictionary<int, CaptureSource>();

    /// <summary>
    /// Set by Cancel or when the status callback returns false; checked before each mapping, so the
    /// scan stops at the next mapping boundary.
    /// </summary>
    protected bool dh;
    /// <summary>
    /// Cleared by Reset after each stream start and polled once a second during the wait; when
    /// true, the wait for the current mapping ends early.
    /// </summary>
    protected bool nextFrequency = false;
    protected CaptureSource captureSource;
    /// <summary>
    /// Zero means no stream is active; AddPID and AddPIDs do nothing while it is zero, and it is
    /// set back to zero after each mapping's stream is stopped.
    /// </summary>
    protected int handle = 0;

    private Dictionary<string, int> epgMappings = new Dictionary<string, int>();
    private SortedDictionary<string, int> unknownCount = new SortedDictionary<string, int>();
    /// <summary>
    /// Replaced at the start of each UpdateEPG and appended to by every ProcessListings call, so
    /// one update's result never holds events from an earlier update.
    /// </summary>
    protected Dictionary<Channel, List<EPGEvent>> results = new Dictionary<Channel, List<EPGEvent>>();
    /// <summary>
    /// Set only when the recorder is a transport-stream recorder, just before its stream starts.
    /// </summary>
    protected string currentLocator;

    /// <summary>
    /// Must fill tuningPlan, mappingChannelLookup, captureSourceOIDMap and channels;
    /// ProcessTuningPlan indexes the two lookups directly and throws KeyNotFoundException for a
    /// mapping or OID that is missing.
    /// </summary>
    public abstract void LoadTuningPlan();
    /// <summary>
    /// Called once per mapping, after its stream has been stopped; a null or empty result skips
    /// ProcessListings for that mapping.
    /// </summary>
    public abstract List<EPGEvent> GetListings();
    /// <summary>
    /// Transport-stream recorders receive this object at stream start and push captured bytes here
    /// during the wait; setting nextFrequency from the parser ends the wait early.
    /// </summary>
    public abstract void Write(byte[] data, int offset, int length);

    /// <summary>
    /// Online enhancement runs only after every mapping has been scanned, and its setting defaults
    /// to true, so it runs unless it is turned off.
    /// </summary>
    public virtual Dictionary<Channel, List<EPGEvent>> UpdateEPG(IEPGUpdateCallback callback) {
      Logger.Debug("About to do DVB EPG update");
      LoadTuningPlan();
      results = new Dictionary<Channel, List<EPGEvent>>();
      ProcessTuningPlan(tuningPlan, callback);
      if (SettingsHelper.GetInstance().GetSetting("/Settings/General/EnhanceListingsFromOnlineData", true)) {
        ExtraMetadataHelper em = new ExtraMetadataHelper();
        em.PopulateExtraMetadata(results);
      }
      return results;
    }

    /// <summary>
    /// Each of the 16 MD5 bytes is written as hex with no zero padding, so 0x0A becomes "A" and
    /// 0xFF becomes "FF", giving 16 to 32 characters. The input is encoded as ASCII, so non-ASCII
    /// characters become '?' before hashing.
    /// </summary>
    private static string GenerateHash(string sDataToHash) {
      string strHashData = "";
      string[] arrbytHashValue = new string[16];

      System.Security.Cryptography.MD5CryptoServiceProvider objMD5CryptoService = new System.Security.Cryptography.MD5CryptoServiceProvider();

      byte[] arrbytHashValue1 = System.Text.Encoding.ASCII.GetBytes(sDataToHash);
      byte[] arrbytHashValue2 = objMD5CryptoService.ComputeHash(arrbytHashValue1);
      for (int counter = 0; counter < arrbytHashValue2.Length; counter++) {
        arrbytHashValue[counter] = arrbytHashValue2[counter].ToString("X");
        strHashData = strHashData + arrbytHashValue[counter];
      }
      return strHashData;
    }

    /// <summary>
    /// Default PID list passed to StartStreamWithCallback; subclasses override it to filter other
    /// PIDs.
    /// </summary>
    protected virtual int[] GetPIDS() {
      return new int[] { 18 };
    }

    /// <summary>
    /// Called right after every stream start, which clears the nextFrequency = true left by the
    /// previous mapping; without it, every mapping after the first would end its wait immediately.
    /// </summary>
    protected virtual void Reset() {
      nextFrequency = false;
    }

    /// <summary>
    /// For each mapping: check the device, start a stream to a null file, wait up to
    /// EPGScanSeconds, stop the stream, then gather listings. A mapping whose device is busy or
    /// whose stream fails to start is skipped without collecting listings.
    /// </summary>
    protected virtual void ProcessTuningPlan(List<ChannelMapping> tuningPlan, IEPGUpdateCallback callback) {
      string nullFilename = "/dev/null";
      if (RuntimePlatform.IsWindows()) {
        nullFilename = @"c:\devxxxxxx\null.ts";
      }
      List<CaptureSource> captureSourcesUsed = new List<CaptureSource>();

      foreach (ChannelMapping mapping in tuningPlan) {
        if (dh) {
          break;
        }
        captureSource = null;
        Logger.Debug("Checking " + mapping.Locator + " for listings");
        // Throws if the subclass did not map this mapping to a channel.
        Channel channel = mappingChannelLookup[mapping];

        // Get the source device that will be used for the capture and request it.
        IRecorder recorder = RecordingService.GetInstance().GetCachedRecorder(mapping.captureSourceOID);
        // handle is still zero here after the previous mapping, so availability is asked as if
        // nothing from this scan holds the device.
        if (!recorder.IsLiveTVPossibleNow(channel, handle)) {
          Logger.Debug("Unable to start device for EPG capture. In use, or unplugged?");
          continue;
        }

        if (callback != null) {
          callback.SetEPGUpdateStatus("Initiating " + mapping.ReadableSummary(false));
        }

        string timeDescriptor;
        // Only transport-stream recorders get this object as the data sink plus the PID list;
        // other recorders just stream, and Write is never called for them.
        if (recorder is IRecorderTS) {
          currentLocator = mapping.Locator;
          handle = ((IRecorderTS) recorder).StartStreamWithCallback(mapping, nullFilename, out timeDescriptor, this, GetPIDS());
        } else {
          handle = recorder.StartStream(mapping, nullFilename, out timeDescriptor);
        }
        // Runs before the handle check, so nextFrequency is cleared even when the start failed.
        Reset();
        if (handle == 0) {
          Logger.Debug("Unable to start device for EPG capture @2. In use, or unplugged?");
          continue;
        }
        captureSource = captureSourceOIDMap[mapping.captureSourceOID];
        if (!captureSourcesUsed.Contains(captureSource)) {
          captureSourcesUsed.Add(captureSource);
        }

        // Defaults to 60. Each pass sleeps about one second and decrements, so 60 gives up to 60
        // passes, with the status text counting down 60, 59, and so on.
        int waitSeconds = SettingsHelper.GetInstance().GetSetting("/Settings/General/EPGScanSeconds", 60);

        while (waitSeconds > 0) {
          if (nextFrequency) {
            break;
          }
          // For transport-stream recorders, a stream that is no longer active ends the wait early.
          if (recorder is IRecorderTS) {
            if (!recorder.IsActiveHandle(handle)) {
              break;
            }
          }
          // Strips codec tags and everything from "pids=" onward for display; "Ch1 (MPEG2)
          // pids=100" becomes "Ch1  ".
          string displayText = mapping.ReadableSummary(false);
          displayText = displayText.Replace("(H.264)", "");
          displayText = displayText.Replace("(MPEG2)", "");
          if (displayText.Contains("pids=")) {
            displayText = displayText.Substring(0, displayText.IndexOf("pids="));
          }
          displayText = "Scanning " + displayText + "\r\n" + waitSeconds.ToString() + " seconds remaining...";
          // A callback returning false cancels the whole update. The current mapping still has its
          // stream stopped and its listings collected, and the outer loop breaks before the next
          // mapping.
          if (callback != null && !callback.SetEPGUpdateStatus(displayText)) {
            dh = true;
            break;
          }
          Logger.Info(displayText);
          Thread.Sleep(1000);
          waitSeconds--;
        }
        // Marks this mapping's wait as over before the stream is stopped.
        nextFrequency = true;

        // Stop playing the stream.
        int stopHandle = handle;
        // These recorders are stopped on this thread, followed by a 500 ms pause. Other recorders
        // are stopped on a background task after one second, so the loop moves on without waiting.
        if (recorder is HDHomeRunRecorder || recorder is SATIPRecorder) {
          recorder.StopStream(stopHandle); // This can block a while if there is no response from the query stream.
          Thread.Sleep(500);
        } else {
          if (recorder is DigitalRecorder) {
            ((IRecorderTS)recorder).RemoveActiveHandle(stopHandle);
          }
          Task t = Task.Factory.StartNew(() => {
            Thread.Sleep(1000);
            recorder.StopStream(stopHandle);
          });
        }
        // Makes AddPID and AddPIDs no-ops until the next stream starts.
        handle = 0;

        // Merge the acquired results into the listings passed in.
        List<EPGEvent> listings = GetListings();
        if (listings != null && listings.Count > 0) {
          ProcessListings(listings);
        }
      }

      if (callback != null) {
        callback.SetEPGUpdateStatus("");
      }
      // Cleared so no PID requests go to the last device after the scan ends.
      captureSource = null;
    }

    /// <summary>
    /// Lets the parser widen the filter on the running stream; does nothing between streams. The
    /// cached recorder is cast to IRecorderTS.
    /// </summary>
    public void AddPID(int pid) {
      if (handle != 0 && captureSource != null) {
        IRecorder recorder = RecordingService.GetInstance().GetCachedRecorder(captureSource.OID);
        ((IRecorderTS)recorder).AddPid(handle, pid);
      }
    }

    /// <summary>
    /// Uses the batch AddPids of IRecorderTS2 when available; otherwise only SAT&gt;IP recorders
    /// get the PIDs, and other recorders ignore the request.
    /// </summary>
    public void AddPIDs(int[] pids) {
      if (handle != 0 && captureSource != null) {
        IRecorder recorder = RecordingService.GetInstance().GetCachedRecorder(captureSource.OID);
        if (recorder is IRecorderTS2) {
          ((IRecorderTS2)recorder).AddPids(handle, pids);
        } else {
          if (captureSource.Recorder is SATIPRecorder) {
            ((SATIPRecorder)recorder).AddPids(handle, pids);
          }
        }
      }
    }

    /// <summary>
    /// Only checked between mappings, so a scan already waiting runs until its own wait ends.
    /// </summary>
    public virtual void Cancel() {
      dh = true;
    }

    /// <summary>
    /// Adds the seconds to the Unix epoch in UTC; ToUniversalTime on a UTC value leaves it
    /// unchanged.
    /// </summary>
    private DateTime UnixTimeStampToDateTime(double unixTimeStamp) {
      // Unix timestamp is seconds past epoch
      System.DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
      dtDateTime = dtDateTime.AddSeconds(unixTimeStamp).ToUniversalTime();
      return dtDateTime;
    }

    /// <summary>
    /// Processes one batch of events and appends the accepted ones to results, per channel. A
    /// failure on one event is logged and only that event is dropped.
    /// </summary>
    protected void ProcessListings(List<EPGEvent> listings) {
      Logger.Debug("ProcessListings received " + listings.Count.ToString() + " listings");
      Dictionary<Channel, List<EPGEvent>> accepted = new Dictionary<Channel, List<EPGEvent>>();

      // The episode patterns are tried in order and the first success wins. "S2 E5" matches here
      // with season 2 and episode 5; "(Ep. 3:10/s2" falls through to etcseason as episode 3 of 10
      // in season 2.
      Regex seasonetc = new Regex(@"\(?S(?<SeasonNumber>\d+).?E[p]?(?<EpisodeNumber>\d+)(?:\/(?<EpisodeCount>\d+))?\)?", RegexOptions.IgnoreCase);
      Regex etcseason = new Regex(@"\(Ep[.]? (?<EpisodeNumber>\d+):(?<EpisodeCount>\d+)/s(?<SeasonNumber>\d+)", RegexOptions.IgnoreCase);
      Regex etcseason2 = new Regex(@"\(Ep[.]? (?<EpisodeNumber>\d+)/s(?<SeasonNumber>\d+)", RegexOptions.IgnoreCase);

      // "(Ep4/10)" gives episode 4 of 10 with no season; ep2 matches a description starting "3/8."
      // as episode 3 of 8.
      Regex ep = new Regex(@"\(Ep(?<EpisodeNumber>\d+)(?:/(?<EpisodeCount>\d+))?\)", RegexOptions.IgnoreCase);
      Regex ep2 = new Regex(@"^(?<EpisodeNumber>\d+)(?:/(?<EpisodeCount>\d+))?[.:]", RegexOptions.IgnoreCase);

      // Part captures whatever follows the episode number inside the brackets, and it is later
      // appended to UniqueID.
      Regex ntvepisode = new Regex(@" *\(S ?(?<SeasonNumber>[0-9]+),? [Ee]p? ?(?<EpisodeNumber>[0-9]+)?(?<Part>.*)\)", RegexOptions.IgnoreCase);
      Regex eztvseason = new Regex(@"S(eries)? ?(?<SeasonNumber>[0-9]+),? [Ee](pisode)?p? ?(?<EpisodeNumber>[0-9]+)?(?<Part>.*)", RegexOptions.IgnoreCase);

      List<Regex> removeRegex = new List<Regex>();

      // Each line is a pattern with optional trailing whitespace added. A read error is logged,
      // and the patterns already loaded are still used.
      if (File.Exists(SettingsHelper.GetInstance().GetDataDirectory() + "CleanDescriptions.txt")) {
        try {
          foreach (string line in File.ReadLines(SettingsHelper.GetInstance().GetDataDirectory() + "CleanDescriptions.txt")) {
            removeRegex.Add(new Regex(line.Trim() + @"\s?", RegexOptions.Singleline));
          }
        } catch (Exception ex) {
          Logger.Error("Clean description " + ex.Message);
        }
      }

      bool removeNew = SettingsHelper.GetInstance().GetSetting("/Settings/General/DVBRemoveNew", true);
      bool assumeNew = SettingsHelper.GetInstance().GetSetting("/Settings/General/DVBAssumeNew", true);

      HashSet<string> uniqueListings = new HashSet<string>();
      int wrongChannels = 0;
      List<EPGEvent> unknownChannels = new List<EPGEvent>();
      foreach (EPGEvent listing in listings) {
        try {
          string subtitlePart = null;

          // With assumeNew off, FirstRun is cleared for every event, but a "New:" title prefix
          // sets it back to true below.
          if (!assumeNew) {
            listing.FirstRun = false;
          }

          if (channels.ContainsKey(listing.ChannelOID)) {

            string description = listing.Description;

            // The Replace needs "New: " with a space, so "New:Show" keeps its prefix but is still
            // marked as a first run.
            if (listing.Title.StartsWith("New:")) {
              if (removeNew) {
                listing.Title = listing.Title.Replace("New: ", "");
              }
              listing.FirstRun = true;
            }
            if (listing.Title.StartsWith("littleBe:")) {
              listing.Title = listing.Title.Replace("littleBe: ", "");
            }
            if (listing.Title.StartsWith("Movie: ")) {
              listing.Title = listing.Title.Replace("Movie: ", "");
              listing.Genres.Insert(0, "Movie");
            }

            // Joins a title cut off with "..." to the start of the description. Title "The Long
            // Road..." with description "...Home. A man walks." becomes title "The Long Road Home"
            // and description "A man walks.".
            if (listing.Title.EndsWith("...")) {
              description = listing.Description;
              string title = listing.Title;
              int cutLength = 0;

              if (description.StartsWith("...")) {
                description = description.Substring(3);
              }

              // Finds the earliest of '.', ':', '?', '!' as the end of the title fragment. For '?'
              // the cut is one character later, so the question mark stays in the title.
              int firstEnd = description.IndexOf('.');
              int secondEnd = description.IndexOf(':');
              if (firstEnd == -1 || (secondEnd != -1 && secondEnd < firstEnd)) {
                firstEnd = secondEnd;
              }
              int moveDown = description.IndexOf('?');
              if (firstEnd == -1 || (moveDown != -1 && moveDown < firstEnd)) {
                moveDown += 1;
                firstEnd = moveDown;
              }
              int moveDown2 = description.IndexOf('!');
              if (firstEnd == -1 || (moveDown2 != -1 && moveDown2 < firstEnd)) {
                firstEnd = moveDown2;
              }

              // With no usable cut point, the description is left as is and the title keeps its
              // "..." apart from trimming.
              if (firstEnd > 0 && firstEnd < description.Length) {
                string prefix = description.Substring(0, firstEnd).Trim();
                title = title.Replace("...", " ") + prefix;
                description = description.Substring(firstEnd + cutLength).Trim();
              }
              description = description.TrimStart(' ', '.', '?', '!');

              listing.Title = title.Trim();
            }

            // Applied to the working copy, which is written back to the listing just after the
            // episode patterns run.
            foreach (Regex remove in removeRegex) {
              description = remove.Replace(description, "");
            }

            Match m = seasonetc.Match(description);
            if (!m.Success) {
              m = etcseason.Match(description);
            }
            if (!m.Success) {
              m = etcseason2.Match(description);
            }
            if (!m.Success) {
              m = ep.Match(description);
            }
            if (!m.Success) {
              m = ep2.Match(description);
            }
            if (!m.Success) {
              m = ntvepisode.Match(description);
            }
            if (!m.Success) {
              m = eztvseason.Match(description);
            }

            listing.Description = description.Trim();
            if (m.Success) {
              try {
                string seasonNumber = m.Groups["SeasonNumber"].Value;
                // A missing season counts as 0; nothing is assigned unless an episode number was
                // found.
                if (seasonNumber == "")
                  seasonNumber = "0";
                string episodeNumber = m.Groups["EpisodeNumber"].Value;
                if (episodeNumber != "") {
                  listing.Season = int.Parse(seasonNumber);
                  listing.Episode = int.Parse(episodeNumber);
                  if (listing.Season == 1 && listing.Episode == 1) {
                    listing.Significance = "Series Premiere";
                  } else if (listing.Episode == 1) {
                    listing.Significance = "Season Premiere";
                  }
                  // Short matches (under 12 characters) are removed from the text. "A man walks.
                  // S2 E5: The Return" gives subtitle "The Return" and description "A man walks.";
                  // otherwise the matched text is deleted unless it carried an episode count.
                  if (m.Value.Length < 12) {
                    string sequence = ". S" + seasonNumber + " E" + episodeNumber + ":";
                    if (description.Contains(sequence)) {
                      listing.Subtitle = description.Substring(description.LastIndexOf(":") + 1).Trim();
                      description = description.Substring(0, description.IndexOf(sequence) + 1);
                    } else if (!m.Groups["EpisodeCount"].Success) {
                      description = description.Replace(m.Value, "");
                      description = description.Trim();
                    }
                  }
                }
                listing.Description = description;
                if (m.Groups["Part"].Success) {
                  // Escaped for XML because it becomes part of UniqueID.
                  subtitlePart = SecurityElement.Escape(m.Groups["Part"].Value);
                }
              } catch (Exception ex) {
              }
            }

            // With no episode data and a run time over 60 minutes, a "(yyyy)" or "[yyyy]" marks a
            // movie. OriginalAirDate is set to 1 January of that year in UTC only if the year is
            // above 1900 and before the current year, but the year is stripped and the Movie genre
            // added either way.
            if (listing.Season == 0 && listing.Episode == 0) {
              if ((listing.EndTime - listing.StartTime).TotalMinutes > 60) {
                // Movie
                int yearVal = 0;
                Match m2 = Regex.Match(listing.Description, @"\((?<year>\d{4})\)");
                if (!m2.Success) {
                  m2 = Regex.Match(listing.Description, @"\[(?<year>\d{4})\]");
                }
                if (m2.Success) {
                  string year = m2.Groups["year"].Value;
                  if (year != "") {
                    yearVal = int.Parse(year);
                    if (yearVal > 1900) {
                      if (yearVal < DateTime.Now.Year) {
                        listing.OriginalAirDate = new DateTime(int.Parse(year), 1, 1, 0, 0, 0, DateTimeKind.Utc);
                      }
                    }
                    listing.Description = listing.Description.Replace("(" + yearVal.ToString() + ")", "");
                    listing.Description = listing.Description.Replace("[" + yearVal.ToString() + "]", "");
                    if (!listing.Genres.Contains("Movie")) {
                      listing.Genres.Insert(0, "Movie");
                      if (listing.Genres.Contains("Movie / Drama")) {
                        listing.Genres.Remove("Movie / Drama");
                      }
                    }
                  }
                }
              }
            }
            // Both splits can run; the second overwrites the subtitle with the text before the
            // first remaining colon.
            if (listing.Season != 0 && listing.Episode != 0) {
              if (listing.Description.Contains(". : ")) {
                listing.Subtitle = listing.Description.Substring(listing.Description.IndexOf(". : ") + 4);
                listing.Description = listing.Description.Replace(". : " + listing.Subtitle, ".");
              }
              if (listing.Description.Contains(":")) {
                listing.Subtitle = listing.Description.Substring(0, listing.Description.IndexOf(":"));
                listing.Description = listing.Description.Substring(listing.Description.IndexOf(":") + 1).Trim();
              }
            }
            if (listing.Subtitle.StartsWith(". ")) {
              listing.Subtitle = listing.Subtitle.Substring(2);
            }
            if (listing.Description.StartsWith(". ")) {
              listing.Description = listing.Description.Substring(2);
            }

            if (listing.Subtitle.StartsWith(": ")) {
              listing.Subtitle = listing.Subtitle.Substring(2);
            }
            if (listing.Description.StartsWith(": ")) {
              listing.Description = listing.Description.Substring(2);
            }
            if (listing.Title.EndsWith(" ")) {
              listing.Title = listing.Title.Trim();
            }

            // With no season, the ID is a hash of title, episode and description. Otherwise it is
            // the title without "New: " plus zero-padded numbers, so "Show" season 2 episode 5
            // gives "Show-S002E005", with "-" and the Part appended when present.
            if (listing.Season != 0 || listing.Episode != 0) {
              string t = listing.Title;
              if (t.StartsWith("New:")) {
                t = t.Replace("New: ", "");
              }

              if (listing.Season == 0) {
                listing.UniqueID = GenerateHash(String.Format("{0}{1}{2}", listing.Title, listing.Episode, listing.Description));
              } else {
                listing.UniqueID = String.Format(t + "-S{0:d3}E{1:d3}", listing.Season, listing.Episode);
                if (subtitlePart != null && subtitlePart != "") {
                  listing.UniqueID += "-" + subtitlePart;
                }
              }
            }
            Channel targetChannel = channels[listing.ChannelOID];
            if (!accepted.ContainsKey(targetChannel)) {
              accepted[targetChannel] = new List<EPGEvent>();
            }
            // One event per channel and start time. The set is local to this call, so duplicates
            // are dropped only within one batch.
            string uniquetitle = listing.ChannelOID.ToString() + ":" + listing.StartTime.ToString();
            if (!uniqueListings.Contains(uniquetitle)) {
              uniqueListings.Add(uniquetitle);
              accepted[targetChannel].Add(listing);
            }
          } else {
            wrongChannels++;
            unknownChannels.Add(listing);
          }
        } catch (Exception ex) {
          Logger.Error("Unexpected error processing listing [" + listing.Title + "]: " + ex.Message);
        }
      }

      // Each call merges this batch's accepted listings into results, so what UpdateEPG
      // returns holds the listings from all scans whose GetListings returned events.
      foreach (KeyValuePair<Channel, List<EPGEvent>> entry in accepted) {
        if (results.ContainsKey(entry.Key)) {
          results[entry.Key].AddRange(entry.Value);
        } else {
          results[entry.Key] = entry.Value;
        }
      }
      Logger.Debug(wrongChannels.ToString() + " events for unknown channels");
    }

    /// <summary>
    /// Part of ITSWriter with nothing to do here; stream lifetime is handled by StopStream in
    /// ProcessTuningPlan.
    /// </summary>
    public void Close() {
    }

    /// <summary>
    /// Part of ITSWriter; ignored, because capture goes to a null file and is never rolled over.
    /// </summary>
    public void RollTo(string filename) {
    }
  }
}
