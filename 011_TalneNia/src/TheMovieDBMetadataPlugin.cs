/*
 * Looks up film and TV metadata for programme listings from a TheMovieDB-style web API and turns
 * the answers into descriptions, image links and local files. Every entry point first calls
 * CheckConfiguration, which fetches the image base address once and caches it in the static
 * baseURL for all instances. LookupMetadata cleans the listing title, picks the TV or movie
 * search, chooses one result and fills the entity's description and artwork URLs. Search(EPGEvent)
 * returns every hit as a MetadataSearchResult with sized image links, and InternalDownload turns
 * one such result into an XML file, a poster and a fanart image. The instance field name holds the
 * last cleaned title and is shared by these calls.
 */
#nullable enable

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NorveRix;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace TalneNia
{
  public class TheMovieDBMetadataPlugin: IMetadataPlugin
  {
    List<string> optionNames = new List<string>();
    List<string> optionSeriesIDs = new List<string>();
    public string Name
    {
      get
      {
        return GetName();
      }
    }
    /// <summary>
    /// Holds the cleaned title from the most recent LookupMetadata or Search(EPGEvent) call;
    /// InternalDownload reads it for its log line and for the RELOAD_METADATA notification, so it
    /// reflects whichever call last set it.
    /// </summary>
    string name = "";
    string apiKey = "YOUR_TMDB_API_KEY";

    // The service address is a setting, so a run can point it at a stand-in.
    static string ApiURL()
    {
      return SettingsHelper.GetInstance().GetSetting("/Settings/General/TheMovieDBURL", "http://api.themoviedb.org/3/");
    }
    public string GetName()
    {      
      return "TheMovieDB";
    }

    public bool LookupMetadata(MetadataEntity entity)
    {
      try
      {
        // Fills baseURL, which every image URL below starts with; if the configuration request
        // fails, baseURL stays null and those URLs begin with the size segment alone.
        CheckConfiguration();

        //First try to guess the original air year from the listings
        int year = 0;
        // Only air dates after 1900 count as a known year; otherwise year stays 0, which turns off
        // the year check when choosing a result.
        if (entity.epgEvent.OriginalAirDate.Year > 1900)
        {
          year = entity.epgEvent.OriginalAirDate.ToLocalTime().Year;
        }

        //Lets clean up the title a little for better matching
        name = entity.epgEvent.Title;
        //Remove 'repeat' and similar markers
        if (name.EndsWith("(R)"))
          name = name.Substring(0, name.LastIndexOf("(")).TrimEnd();
        // The markers are tested in (R), (S), (T) order, so 'Show (S) (R)' becomes 'Show', while
        // 'Show (R) (S)' keeps its '(R)'.
        if (name.EndsWith("(S)"))
          name = name.Substring(0, name.LastIndexOf("(")).TrimEnd();
        if (name.EndsWith("(T)"))
          name = name.Substring(0, name.LastIndexOf("(")).TrimEnd();

        //Sometimes programmes with the same name are labelled 1,2,3
        if (name.EndsWith(")"))
        {
          // One- or two-digit numbering, e.g. 'Taggart (2)' becomes 'Taggart'; the year is left
          // alone.
          if (Regex.IsMatch(name, @"\(\d{1,2}\)$"))
          {
            name = name.Substring(0, name.LastIndexOf("(")).TrimEnd();
          }
          else if (Regex.IsMatch(name, @"\((?<year>\d{4})\)$"))
          {
            // A bracketed four-digit year such as 'Dune (1984)' replaces the air-date year with
            // 1984 and leaves the name 'Dune'.
            string yearstr = Regex.Match(name, @"\((?<year>\d{4})\)$").Groups["year"].Value;
            if (yearstr != "")
            {
              year = int.Parse(yearstr);
            }
            name = name.Substring(0, name.LastIndexOf("(")).TrimEnd();
          }
        }
        else if (Regex.IsMatch(name, @" (?<year>\d{4})$"))
        {
          // Reached only when the title does not end in ')': 'Robin Hood 2006' gives year 2006 and
          // name 'Robin Hood'; 'Show - 2006' becomes 'Show -', and the dash is then removed.
          string yearstr = Regex.Match(name, @" (?<year>\d{4})$").Groups["year"].Value;
          if (yearstr != "")
          {
            year = int.Parse(yearstr);
          }
          name = name.Substring(0, name.LastIndexOf(" ")).TrimEnd();
          if (name.EndsWith(" -"))
            name = name.Substring(0, name.Length - 2).TrimEnd();
        }

        //Also sometimes programmes with the same name that are imports from another country are named like XXX UK or XXX USA
        string? country = null;
        // Only one country suffix is removed, e.g. 'Shameless USA' becomes 'Shameless' with
        // country 'US'; the code is used only to prefer a result whose origin_country list
        // contains it.
        if (name.EndsWith(" UK"))
        {
          name = name.Substring(0, name.LastIndexOf(" ")).TrimEnd();
          country = "GB";
        }
        else if (name.EndsWith(" USA"))
        {
          name = name.Substring(0, name.LastIndexOf(" ")).TrimEnd();
          country = "US";
        }
        else if (name.EndsWith(" Australia"))
        {
          name = name.Substring(0, name.LastIndexOf(" ")).TrimEnd();
          country = "AU";
        }
        else if (name.EndsWith(" NZ"))
        {
          name = name.Substring(0, name.LastIndexOf(" ")).TrimEnd();
          country = "NZ";
        }

        LogInfo(name, "name: " + name);

        // One client serves every request of this lookup: the search, the optional movie fallback
        // and the image list.
        WebClient client = new WebClient();
        string url = ApiURL() + "search/movie?api_key=" + apiKey +
          "&query=" + Uri.EscapeDataString(name) +
          "&language=en";
        bool isTV = false;
        if (entity.epgEvent != null)
        {
          TimeSpan ts = entity.epgEvent.EndTime - entity.epgEvent.StartTime;

          // A listing counts as TV when it has a season or episode number or runs under 70
          // minutes, unless its genres include 'Movie'. A 60-minute programme with no genre goes
          // to search/tv; a 120-minute one stays on search/movie.
          if (entity.epgEvent.Season != 0 || entity.epgEvent.Episode != 0 || ts.TotalMinutes < 70)
          {
            if (entity.epgEvent.Genres.Contains("Movie") == false)
            {
              isTV = true;
              url = ApiURL() + "search/tv?api_key=" + apiKey +
                "&query=" + Uri.EscapeDataString(name) +
                "&language=en";
            }
          }
        }
        string results = client.DownloadString(url);
        // An empty TV result array, detected as exact JSON text, triggers a second movie search,
        // and isTV is reset so the image request later uses the movie path.
        if (isTV && results.Contains(@"""results"":[]"))
        {
          url = ApiURL() + "search/movie?api_key=" + apiKey +
            "&query=" + Uri.EscapeDataString(name) +
            "&language=en";
          isTV = false;
          results = client.DownloadString(url);
        }
        LogInfo(name, results);
        JObject json = JObject.Parse(results);
        JArray arr = (JArray)json["results"];
        JObject? best = null;
        JObject? first = null;
        // A country match wins at once and ends the loop. With a known year, a title match whose
        // release_date contains the year also wins at once, while a title match without it is kept
        // only if nothing was chosen yet. Without a year, the first title match wins. A result
        // that fails the country test still goes through the title checks.
        foreach (JObject obj in arr)
        {
          if (first == null)
          {
            first = obj;
          }
          if (country != null)
          {
            bool matchesCountry = false;
            JArray? countries = (JArray?)obj["origin_country"];
            if (countries != null)
            {
              foreach (JToken token in countries)
              {
                string str = (string)token;
                if (country == str)
                {
                  matchesCountry = true;
                  break;
                }
              }
            }
            if (matchesCountry)
            {
              best = obj;
              break;
            }
          }
          if (year != 0)
          {
            string titlestr = (string?)obj["original_title"] ?? (string?)obj["original_name"] ?? (string?)obj["name"] ?? "";
            // IgnoreSymbols and IgnoreCase make 'Mr. Bean' and 'mr bean' compare equal, so
            // punctuation and spacing differences between the listing and the service do not block
            // a match.
            if (String.Compare(titlestr, name, CultureInfo.CurrentCulture, CompareOptions.IgnoreCase | CompareOptions.IgnoreSymbols) == 0)
            {
              //check the year matches as well
              string? year1 = (string?)obj["release_date"];
              // A plain substring test, so a release_date of '1984-05-12' matches year 1984.
              if (year1 != null && year1.Contains(year.ToString()))
              {
                best = obj;
                LogInfo(name, "match on title and year");
                break;
              }
              else if (best == null)
              {
                best = obj;
                LogInfo(name, "matched on title and (2)");
              }
            }
          }
          else if (best == null)
          {
            string titlestr = (string?)obj["original_title"] ?? (string?)obj["original_name"] ?? (string?)obj["name"] ?? "";
            if (String.Compare(titlestr, name, CultureInfo.CurrentCulture, CompareOptions.IgnoreCase | CompareOptions.IgnoreSymbols) == 0)
            {
              best = obj;
              LogInfo(name, "match on title");
              break;
            }
          }
        }
        // With no title match, the first result is used; if the array was empty, first is null too
        // and the method returns false.
        if (best == null)
        {
          best = first;
          LogInfo(name, "match on first result");
        }

        if (best != null)
        {
          LogInfo(name, "Best Object: \n" + best);
          JObject obj = best;
          // A missing id makes this cast throw, which the catch below turns into a false result.
          int id = (int)obj["id"];
          string title = (string?)obj["original_title"];
          string description = (string?)obj["overview"];
          entity.description = description;
          // The images request uses the same kind, movie or tv, that produced the chosen result,
          // including after the movie fallback.
          url = ApiURL() + $"movie/{id}/images?api_key={apiKey}";
          if (isTV)
          {
            url = ApiURL() + $"tv/{id}/images?api_key={apiKey}";
          }

          //We use English artwork by default - if its not available undefined is used
          string? artWorkLanguage = null;
          // Only the setting value 'english', in any case, sets a preferred language; any other
          // value leaves it null.
          if (SettingsHelper.GetInstance().GetSetting("/Settings/General/ArtworkPreferredLanguage", "default").Equals("english", StringComparison.OrdinalIgnoreCase))
            artWorkLanguage = "en";

          if (url != null)
          {
            results = client.DownloadString(url);
            obj = JObject.Parse(results);

            JArray posters = (JArray)obj["posters"];
            // With no preferred language, the first poster is taken and the loop stops. With 'en',
            // each poster overwrites posterURL until one tagged 'en' is reached, so when none is
            // tagged the last poster in the list remains.
            foreach (JObject poster in posters)
            {
              string? iso_639_1 = (string?)poster["iso_639_1"];
              if (entity.posterURL == null || artWorkLanguage != null || artWorkLanguage == "iso_639_1")
              {
                string? file_path = (string?)poster["file_path"];
                // The image URL is baseURL, then a size segment such as 'w500', then the file
                // path, then the api_key query.
                entity.posterURL = baseURL + "w500" + file_path + "?api_key=" + apiKey;
                if (artWorkLanguage == null || artWorkLanguage == iso_639_1)
                {
                  break;
                }
              }
            }
            JArray backdrops = (JArray)obj["backdrops"];
            // The first backdrop with no language tag becomes the fanart at w1280, and the first
            // one with a tag becomes the landscape image at w780.
            foreach (JObject backdrop in backdrops)
            {
              if (entity.fanartURL == null && ((string?)backdrop["iso_639_1"]) == null)
              {
                string? file_path = (string?)backdrop["file_path"];
                entity.fanartURL = baseURL + "w1280" + file_path + "?api_key=" + apiKey;
              }
              if (entity.landscapeURL == null && ((string?)backdrop["iso_639_1"]) != null)
              {
                string? file_path = (string?)backdrop["file_path"];
                entity.landscapeURL = baseURL + "w780" + file_path + "?api_key=" + apiKey;
              }
            }
            // Each URL falls back to the other, so when only one kind of backdrop exists, both
            // fields end up with the same URL.
            if (entity.fanartURL == null)
              entity.fanartURL = entity.landscapeURL;
            if (entity.landscapeURL == null)
              entity.landscapeURL = entity.fanartURL;
          }
          // An exception during the image requests goes to the catch and returns false, even
          // though entity.description may already have been set.
          return true;
        }
      }
      catch (Exception ex)
      {
        Logger.Debug("Unexpected error downloading metadata options for: " + name);
        LogInfo(name, ex.ToString());
      }

      return false;
    }

    /// <summary>
    /// Every caller passes the cleaned title and a message; the body does nothing with them, so
    /// those calls produce no output.
    /// </summary>
    private void LogInfo(string name, string message)
    {
    }

    static string? StripQuery(string? url)
    {
      if (url == null)
        return url;
      int queryStart = url.IndexOf('?');
      return queryStart >= 0 ? url.Substring(0, queryStart) : url;
    }

    /// <summary>
    /// Returns true only when DownloadFile completes; any exception is logged with the query-free
    /// URL and gives false.
    /// </summary>
    public bool DownloadArtwork(string sourceURL, string filename)
    {
      WebClient client = new WebClient();
      try
      {
        Logger.Debug("Downloading (themoviedb): " + StripQuery(sourceURL));
        client.DownloadFile(sourceURL, filename);
        return true;
      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error downloading artwork from " + StripQuery(sourceURL) + "\r\n" + ex.ToString());
      }
      return false;
    }

    /// <summary>
    /// A static lock object shared by all instances, so only one thread at a time runs the
    /// configuration check.
    /// </summary>
    static string locker = "lock";
    void CheckConfiguration()
    {
      lock (locker)
      {
        // The static baseURL is fetched until a request succeeds and then reused for the life of
        // the process; after a failure it stays null and the next call tries again.
        if (baseURL == null)
        {
          try
          {
            WebClient client = new WebClient();
            string url = ApiURL() + "configuration?api_key=" + apiKey;
            JObject json = JObject.Parse(client.DownloadString(url));
            JObject images = (JObject)json["images"];
            baseURL = (string?)images["base_url"];
            Logger.Debug("Downloaded TheMovieDB configuration");
          }
          catch (Exception)
          {
            Logger.Debug("Unexpected error TheMovieDB downloading configuration");
          }
        }
      }
    }

    /// <summary>
    /// Errors are logged and swallowed; the background fanart task in InternalDownload relies on
    /// this, since nothing waits for or observes that task.
    /// </summary>
    void Download(string url, string filename)
    {
      WebClient client = new WebClient();
      try
      {
        client.DownloadFile(url, filename);
        Logger.Debug("Downloaded artwork from (TheMovieDB): " + StripQuery(url));
      }
      catch (Exception ex)
      {
        Logger.Debug("Unexpected error downloading art: " + ex.ToString());
      }
    }
    /// <summary>
    /// The event is not used; the lookup goes by file name alone.
    /// </summary>
    public string? GetMetadataForFile(string filename, EPGEvent epgEvent)
    {
      return GetMetadataForFile(filename);
    }

    public string? GetMetadataForFile(string filename)
    {
      CheckConfiguration();
      string? result = null;
      // Search(string) returns an empty list, so results.Count is 0 and result stays null on this
      // path.
      List<MetadataSearchResult> results = this.Search(filename);
      if (results.Count > 0)
      {
        result = InternalDownload(results[0]);
      }
      // File.Exists returns false for null, so a failed search or a missing XML file both give
      // null.
      if (File.Exists(result))
      {
        return result;
      }
      return null;
    }

#nullable disable
    public void Download(MetadataSearchResult result)
    {
      InternalDownload(result);
    }
    /// <summary>
    /// Fetches movie/{id} details for the chosen result, writes &lt;name&gt;.xml and
    /// &lt;name&gt;.jpg under media/shows in the user data directory, and starts the fanart
    /// download in the background. It returns the XML path, or null if the detail request failed
    /// first.
    /// </summary>
    string InternalDownload(MetadataSearchResult result)
    {
      string result2 = null;
      CheckConfiguration();
      try
      {
        // Invalid file-name characters become '_', e.g. on Windows 'What If?' becomes 'What If_';
        // a missing name gives an empty file name.
        string fileName = string.Join("_", ((string)result.args["name"] ?? "").Split(Path.GetInvalidFileNameChars()));
        WebClient client = new WebClient();
        string url = ApiURL() + "movie/" + result.args["id"]?.ToString() + "?api_key=" + apiKey;
        JObject obj = JObject.Parse(client.DownloadString(url));
        string title = (string)obj["title"];
        string description = (string)obj["overview"];
        string year = (string)obj["release_date"];
        string rating = (string)obj["vote_average"];

        try
        {
          Directory.Exists((string)result.args["fileOrFolder"]);
        }
        catch (Exception)
        {
          //ignore errors
        }

        try
        {
          string xmlFile = SettingsHelper.GetInstance().GetUserDataDirectory() + "media" + Path.DirectorySeparatorChar + @"shows" + Path.DirectorySeparatorChar + fileName + ".xml";
          // The path is set before the file is written, so it is returned even when writing fails;
          // GetMetadataForFile checks File.Exists for that reason.
          result2 = xmlFile;
          StreamWriter sw = File.CreateText(xmlFile);
          sw.WriteLine("<xml>");
          sw.WriteLine("  <movie>");
          sw.WriteLine("    <title>" + System.Security.SecurityElement.Escape(title) + "</title>");
          sw.WriteLine("    <outline>" + System.Security.SecurityElement.Escape(description) + "</outline>");
          // The year element holds the whole release_date string, e.g. '1984-12-14', and is left
          // out when the date is missing.
          if (year != null)
            sw.WriteLine("    <year>" + System.Security.SecurityElement.Escape(year) + "</year>");
          sw.WriteLine("  </movie>");
          sw.WriteLine("</xml>");
          sw.Close();
        }
        catch (Exception ex)
        {
          Logger.Error("Unexpected error writing TheMovieDB xml data: " + ex.ToString());
        }

        string poster_path = (string)obj["poster_path"];
        if (poster_path != null)
        {
          // The poster is downloaded synchronously; a failure is logged and does not stop the
          // backdrop step.
          string posterURL = baseURL + "/w342/" + poster_path + "?api_key=" + apiKey;
          string posterFilename = SettingsHelper.GetInstance().GetUserDataDirectory() + "media" + Path.DirectorySeparatorChar + @"shows" + Path.DirectorySeparatorChar + fileName + ".jpg";
          try
          {
            if (File.Exists(posterURL)) File.Delete(posterURL);
            client.DownloadFile(posterURL, posterFilename);
          }
          catch (Exception ex)
          {
            Logger.Error("Unexpected error downloading poster: " + ex.ToString());
          }
        }

        string backdrop_path = (string)obj["backdrop_path"];
        if (backdrop_path != null)
        {
          string backdropURL = baseURL + "/w1280/" + backdrop_path + "?api_key=" + apiKey;
          Logger.Debug("Has banner at: " + StripQuery(backdropURL));
          string artFilename = SettingsHelper.GetInstance().GetUserDataDirectory() + "media" + Path.DirectorySeparatorChar + @"shows" + Path.DirectorySeparatorChar + fileName + ".fanart.jpg";
          // The old fanart file is deleted before the download starts, so a failed download leaves
          // no fanart file at all.
          if (File.Exists(artFilename)) File.Delete(artFilename);
          Logger.Debug("About to async request: " + StripQuery(backdropURL));
          // The method does not wait for this task, so the fanart file may not exist yet when
          // RELOAD_METADATA is sent below.
          Task.Factory.StartNew(() =>
          {
            this.Download(backdropURL, artFilename);
          });
        }
        Logger.Debug("DownloadMetaData@3");
      }
      catch (Exception)
      {
        Logger.Debug("Unexpected error downloading metadata options for: " + name);
      }
      // Sent whether or not the download succeeded, carrying the shared name field rather than the
      // result's own name.
      EventBus.GetInstance().Notify("RELOAD_METADATA", name);
      return result2;
    }

    /// <summary>
    /// Uses the event cached with the recording when it parses; otherwise it falls back to
    /// Search(string) with a separator-prefixed name, which returns an empty list.
    /// </summary>
    public List<MetadataSearchResult> Search(ScheduledRecording recording)
    {
      CheckConfiguration();

      EPGEvent ev = EPGEvent.Parse(recording.CachedEventDetails);
      if (ev != null)
      {
        return this.Search(ev);
      }
      return this.Search(Path.DirectorySeparatorChar + recording.Name);
    }

    public List<MetadataSearchResult> Search(string fileOrFolder)
    {
      return new List<MetadataSearchResult>();
    }
    /// <summary>
    /// Applies a lighter title cleanup than LookupMetadata, with no year or country handling, and
    /// the same TV-or-movie guess, but without the movie fallback. Every hit with at least one
    /// image becomes a result.
    /// </summary>
    public List<MetadataSearchResult> Search(EPGEvent epgEvent)
    {
      CheckConfiguration();

      List<MetadataSearchResult> results = new List<MetadataSearchResult>();
      name = epgEvent.Title;

      try
      {
        if (name.EndsWith("(R)"))
          name = name.Substring(0, name.LastIndexOf("(")).TrimEnd();
        if (name.EndsWith("(S)"))
          name = name.Substring(0, name.LastIndexOf("(")).TrimEnd();
        if (name.EndsWith("(T)"))
          name = name.Substring(0, name.LastIndexOf("(")).TrimEnd();
        if (name.EndsWith(")") && Regex.IsMatch(name, @"\(\d{1,2}\)$"))
          name = name.Substring(0, name.LastIndexOf("(")).TrimEnd();

        // A leading backslash is dropped, so '\Title' is searched as 'Title'.
        if (name.StartsWith("\\"))
          name = name.Substring(1);

        WebClient client = new WebClient();
        //try and work out which API to call
        string url = ApiURL() + "search/movie?api_key=" + apiKey +
          "&query=" + Uri.EscapeDataString(name) +
          "&language=en";
        if (epgEvent != null)
        {
          TimeSpan ts = epgEvent.EndTime - epgEvent.StartTime;

          if (epgEvent.Season != 0 || epgEvent.Episode != 0 || ts.TotalMinutes < 70)
          {
            if (epgEvent.Genres.Contains("Movie") == false)
            {
              url = ApiURL() + "search/tv?api_key=" + apiKey +
                "&query=" + Uri.EscapeDataString(name) +
                "&language=en";
            }
          }
        }
        string results1 = client.DownloadString(url);
        JObject json = JObject.Parse(results1);
        JArray arr = (JArray)json["results"];
        foreach (JObject obj in arr)
        {
          string title = (string)obj["original_title"];
          int id = (int)obj["id"];
          // InternalDownload reads 'name' for its file names and 'id' for the detail request.
          Hashtable args = new Hashtable();
          args["id"] = id;
          args["name"] = name;
          MetadataSearchResult result = new MetadataSearchResult(this, title, args);
          string poster = (string)obj["poster_path"];
          if (poster == null)
            Logger.Debug(obj.ToString());
          if (poster != null)
          {
            string posterURL = baseURL + "w500" + poster + "?api_key=" + apiKey;
            // Each poster gives two sizes, w500 and w780, and each backdrop gives a w1280 fanart
            // and two landscape sizes, all labelled with the sizes shown.
            result.images.Add(new MetadataSearchResultImage("poster", posterURL, "500x750"));
            string posterURL2 = baseURL + "w780" + poster + "?api_key=" + apiKey;
            result.images.Add(new MetadataSearchResultImage("poster", posterURL2, "780x1170"));
          }
          string backdrop_path = (string)obj["backdrop_path"];
          if (backdrop_path != null)
          {
            string backdropURL = baseURL + "w1280" + backdrop_path + "?api_key=" + apiKey;
            result.images.Add(new MetadataSearchResultImage("fanart", backdropURL, "1280x768"));

            string backdropURL2 = baseURL + "w780" + backdrop_path + "?api_key=" + apiKey;
            result.images.Add(new MetadataSearchResultImage("landscape", backdropURL2, "700x438"));

            string backdropURL3 = baseURL + "w300" + backdrop_path + "?api_key=" + apiKey;
            result.images.Add(new MetadataSearchResultImage("landscape", backdropURL3, "300x169"));
          }
          // Hits with neither a poster nor a backdrop are left out of the list.
          if (result.images.Count > 0)
            results.Add(result);
        }

      }
      catch (Exception)
      {
        // An error mid-loop returns the results collected up to that point.
        Logger.Debug("Unexpected error downloading metadata options for: " + name);
      }
      return results;
    }

    //Cached configuration
    static string baseURL = null;
  }
}
