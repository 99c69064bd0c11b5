/*
 * Finds TV series and movie metadata and artwork on TheTVDB and stores the results on metadata
 * entities or as files in a media/shows folder. The JSON API calls all go through DoGETRequest and
 * DoPOSTRequest with a bearer token that RefreshToken obtains by login and renews after 23 hours,
 * so LookupMetadata, GetEpisodes and Search refresh it first. LookupMetadata cleans an EPG title,
 * runs parallel searches, ranks the returned names and hands the chosen series ID to
 * PopulateEntity, which fills summary, episodes and artwork concurrently. GetEpisodes later
 * re-reads the episode URL that PopulateEntity saved. Search and Download(MetadataSearchResult)
 * form a two-step path: first candidates with images, then a populated entity, saved images and a
 * catalog file. GetMetadataForFile takes a separate path through the legacy XML API, and every
 * file path is built through ShowsFile.
 */
using NorveRix;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;

namespace TalneNia
{
  public class TheTVDBMetadataPlugin : IMetadataPlugin
  {
    /// <summary>
    /// Holds the cleaned show name from the most recent Search call; Search writes it and reads it
    /// back within the same call.
    /// </summary>
    private string name="";
    /// <summary>
    /// Bearer token from the v4 login. It is null until a login succeeds, and LookupMetadata,
    /// GetEpisodes and Search return early while it stays null.
    /// </summary>
    private string token = null;
    /// <summary>
    /// When the token was obtained; MinValue means never, and RefreshToken renews the token once 23
    /// hours have passed since this time.
    /// </summary>
    DateTime tokenAllocationTime = DateTime.MinValue;
    /// <summary>
    /// One static client is shared by every instance and every DownloadFileAsync call, so downloads
    /// reuse connections rather than each opening its own client.
    /// </summary>
    private static HttpClient client = new HttpClient();

    // The service addresses are settings, so a run can point them at a stand-in.
    private static string ApiURL()
    {
      // The base must end with a slash, because callers append relative paths such as "login" or
      // "series/123" directly to it.
      return SettingsHelper.GetInstance().GetSetting("/Settings/General/TheTVDBURL", "https://api4.thetvdb.com/v4/");
    }

    public static string LegacyURL()
    {
      // The same trailing-slash rule applies: callers append "api/..." and "banners/..." straight
      // onto this base.
      return SettingsHelper.GetInstance().GetSetting("/Settings/General/TheTVDBLegacyURL", "http://thetvdb.com/");
    }

    public TheTVDBMetadataPlugin()
    {
    }

    public string Name
    {
      get
      {
        return GetName();
      }
    }

    public string GetName()
    {
      return ("TheTVDB");
    }

    private static string ShowsFile(string dataDirectory, string fileName)
    {
      // Builds <dataDirectory>/media/shows/ and returns the joined, unresolved path, but only
      // after checking its resolved form. Example: "Show.jpg" resolves inside the folder and is
      // returned; "../x.jpg" resolves to the media folder, outside shows, and throws
      // ArgumentException.
      string showsDirectory=dataDirectory+Path.DirectorySeparatorChar+"media"+Path.DirectorySeparatorChar+"shows"+Path.DirectorySeparatorChar;
      string path=showsDirectory+fileName;
      string fullBase=Path.GetFullPath(showsDirectory);
      string fullPath=Path.GetFullPath(path);
      // The resolved base ends with a separator, so a sibling folder such as "shows2" cannot pass
      // the prefix test. The length test rejects an empty name, which would resolve to the folder
      // itself.
      if (!fullPath.StartsWith(fullBase, StringComparison.Ordinal) || fullPath.Length==fullBase.Length)
      {
        throw new ArgumentException("Show file name does not resolve inside the shows folder: " + fileName);
      }
      return path;
    }

    private static void ConfigureServicePoint(Uri uri)
    {
      var servicePoint = ServicePointManager.FindServicePoint(uri);
      Logger.Debug("connection limit: " + servicePoint.ConnectionLimit.ToString());
    }

    /// <summary>
    /// Sends a JSON body and returns the response text, or null when the request cannot be built or
    /// sent. When a token is given it goes in a "token" header, unlike the Bearer header used by
    /// DoGETRequest; the login calls this with null.
    /// </summary>
    private string DoPOSTRequest(string url, string token, string body)
    {
      string response=null;
      try
      {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.Accept = "application/json";
        request.ContentType = "application/json";
        request.Method = "POST";
        // GZip responses are decompressed transparently, so ReadToEnd yields plain text.
        request.AutomaticDecompression = DecompressionMethods.GZip;
        if (token!=null)
        {
          request.Headers["token"]=token;          
        }
        try
        {
          using (var streamWriter = new StreamWriter(request.GetRequestStream()))
          {
            string json = body;
            streamWriter.Write(json);
            streamWriter.Flush();
            streamWriter.Close();
            // The response is requested only after the writer has flushed and closed the request
            // stream, so the whole body has been sent by then.
            HttpWebResponse httpResponse = (HttpWebResponse)request.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
              response = streamReader.ReadToEnd();
            }
          }       
        }
        catch (System.Net.WebException webException)
        {
          // With no token this is the login call, so its failure gets an extra error line.
          if (token==null)
          {
            Logger.Error("Unexpected error doing TheTVDB call: " + webException.ToString());
          }
          Logger.Error(webException.ToString());
          // An HTTP error status still carries a body, which is read and returned in place of a
          // normal reply, so the caller receives the error text rather than null.
          using (var streamReader = new StreamReader(webException.Response.GetResponseStream()))
          {
            response = streamReader.ReadToEnd();
            Logger.Error(response);
          }
        }
      }
      catch (Exception ex) {
        // Any other failure, such as a malformed URL, is logged and null is returned.
        Logger.Error(ex.ToString());
      }
      return response;
    }

    /// <summary>
    /// Uses the same request shape as the POST, but sends the token as "Authorization: Bearer
    /// &lt;token&gt;". An error status yields its body, and every other failure is swallowed and
    /// yields null. Callers pass the result straight to JObject.Parse inside their own try blocks,
    /// so a null reply ends as a caught parse exception there.
    /// </summary>
    private string DoGETRequest(string url, string token)
    {
      string response=null;
      try
      {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.Accept = "application/json";
        request.ContentType = "application/json";
        request.Method = "GET";
        request.AutomaticDecompression = DecompressionMethods.GZip;
        if (token!=null)
        {
          request.Headers["Authorization"]="Bearer " + token;
        }
      
        try
        {
          HttpWebResponse httpResponse = (HttpWebResponse)request.GetResponse();
          using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
          {
            response = streamReader.ReadToEnd();
          }
        }
        catch (System.Net.WebException webException)
        {
          // The error body is returned so that callers can still read its status field.
          using (var streamReader = new StreamReader(webException.Response.GetResponseStream()))
          {
            response = streamReader.ReadToEnd();
          }
        }
      }
      catch (Exception)
      {
      }
      return response;
    }

    private void RefreshToken()
    {
      // Logs in only when there is no token or the token is more than 23 hours old. Example: a
      // token obtained at 10:00 is reused until 09:00 the next day and renewed on the first call
      // after that.
      if(token==null || tokenAllocationTime.AddHours(23) < DateTime.Now)
      {
        string apiURL=ApiURL() + "login";
        string body="{\"apikey\": \"YOUR_THETVDB_API_KEY\"}";
        
        string response=DoPOSTRequest(apiURL, null, body);

        // On a null or empty reply the token and its time stay unchanged, so the next call tries
        // again.
        if (response!=null && response!="")
        {
          var json = JObject.Parse(response);
          // The token is read from data.token; a JSON reply without it sets token to null, which
          // makes the next call log in again.
          token=(string)json.SelectToken("data.token");
          tokenAllocationTime=DateTime.Now;
        }
      }
    }      

    /// <summary>
    /// Rebuilds entity.episodes from the URL that PopulateEntity stored in episodesSource, so it
    /// must run after a successful PopulateEntity. With no token it returns without touching the
    /// entity.
    /// </summary>
    public void GetEpisodes(MetadataEntity entity)
    {
      RefreshToken();
      if (token==null)
      {
        return;
      }

      try
      {
        string url=entity.episodesSource;
        var json = JObject.Parse(DoGETRequest(url, token));
        if((string)json["status"]=="success")
        {
          // The list is replaced only after a success status, so a failed request keeps the
          // previous episodes.
          entity.episodes=new List<MetadataEpisode>();
          foreach(JObject item in (JArray)json["data"]["episodes"])
          {
            try
            {        
              MetadataEpisode episode=new MetadataEpisode();
              episode.episodeTitle=(string)item["name"];
              episode.episodeDescription=(string)item["overview"];
              // Casting a missing or null number to int throws, and the inner catch then skips
              // just this item.
              episode.season=(int)item["seasonNumber"];
              episode.episode=(int)item["number"];
              // Items with a season of 0 or below are left out of the list.
              if (episode.season > 0)
              {
                entity.episodes.Add(episode);
              }
              // The air date is set after the episode is added, which works because the list holds
              // the same object. Example: "2010-05-03" parses, while any other format, such as
              // "03/05/2010", leaves airDate unset.
              string airDateStr=(string)item["aired"];
              DateTime airDate;
              if(!string.IsNullOrWhiteSpace(airDateStr))
              {
                if(DateTime.TryParseExact(airDateStr, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out airDate))
                {
                  episode.airDate=airDate;
                }
              }
            }
            catch (Exception)
            {
            }
          }
        }
      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error downloading episodes: " + ex.ToString());
      }
    }

    /// <summary>
    /// Fills the entity from a v4 series ID with five concurrent requests: the summary, the
    /// episodes, and one for each artwork type. Each task writes its own fields and catches its own
    /// errors, so one failing request does not stop the others. It uses the token field as it
    /// stands and does not refresh it.
    /// </summary>
    void PopulateEntity(MetadataEntity entity, int seriesID)
    {
      List<Task> tasks=new List<Task>();           

      //Grab summary
      tasks.Add(Task.Factory.StartNew(() => {
        try
        {
          string url=ApiURL() + "series/"+seriesID.ToString();
          var json = JObject.Parse(DoGETRequest(url, token));
          if((string)json["status"]=="success")
          {
            JObject data=(JObject)json["data"];
            if(data["overview"]!=null)
            {
              // The description is copied from the overview. The ongoing flag is set only when an
              // overview exists, and a status of "Ended" or a non-series record leaves ongoing
              // unchanged rather than clearing it.
              entity.overview=(string)data["overview"];
              entity.description=entity.overview;
              if(data["status"]!=null)
              {
                JObject status=(JObject)data["status"];
                if((string)status["recordType"]=="series" && (string)status["name"]!="Ended")
                {
                  entity.ongoing=true;
                }
              }
            }
          }
        }
        catch (Exception ex)
        {
          Logger.Error("Unexpected error downloading summary: " + ex.ToString());
        }
      }));

      //get episodes
      tasks.Add(Task.Factory.StartNew(() => {
        try
        {
          string url=ApiURL() + "series/"+seriesID.ToString()+"/episodes/default";
          var json = JObject.Parse(DoGETRequest(url, token));
          if((string)json["status"]=="success")
          {
            // The URL is saved so that GetEpisodes can later refresh the same list.
            entity.episodesSource=url;
            foreach(JObject item in (JArray)json["data"]["episodes"])
            {
              try
              {        
                MetadataEpisode episode=new MetadataEpisode();
                episode.episodeTitle=(string)item["name"];
                episode.episodeDescription=(string)item["overview"];
                episode.season=(int)item["seasonNumber"];
                episode.episode=(int)item["number"];

                if (episode.season > 0)
                {
                  // Episodes are appended to the entity's existing list rather than a new one, and
                  // seasons of 0 and below are skipped as in GetEpisodes.
                  entity.episodes.Add(episode);
                }

                string airDateStr=(string)item["aired"];
                DateTime airDate;
                if(!string.IsNullOrWhiteSpace(airDateStr))
                {
                  if(DateTime.TryParseExact(airDateStr, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out airDate))
                  {
                    episode.airDate=airDate;
                  }
                }
              }
              catch (Exception)
              {
              }
            }
          }
        }
        catch (Exception ex)
        {
          Logger.Error("Unexpected error downloading episodes: " + ex.ToString());
        }
        Logger.Debug("got season info");
      }));


      //Grab poster
      foreach(string artworkType in new string[]{"1", "2", "3"})
      {
        // Each loop pass has its own artworkType variable, so every task queries and switches on
        // its own type: "1" fills bannerURL, "2" fills posterURL, and "3" fills fanartURL and
        // landscapeURL.
        tasks.Add(Task.Factory.StartNew(() => {
          try
          {
            string url=ApiURL() + "series/"+seriesID.ToString()+"/artworks?type="+artworkType;
            string jsonStr=DoGETRequest(url, token);

            // The best-so-far scores live inside each task, so the tasks for different types never
            // compare scores with each other.
            int bestScore=-1, bestBannerScore=-1, bestLandscapeScore=-1;
            int bestFanartWidth=0;

            var json = JObject.Parse(jsonStr);
            if((string)json["status"]=="success")
            {
              JObject data=(JObject)json["data"];
              if(data!=null)
              {
                JArray artwork=(JArray)data["artworks"];
                if(artwork!=null)
                {
                  foreach(JToken item in artwork)
                  {
                    // A missing score or width makes the int cast throw, which ends this type's
                    // task at its catch and keeps whatever was picked so far.
                    int score=(int)item["score"];
                    string image=(string)item["image"];
                    int width=(int)item["width"];
                    switch(artworkType)
                    {
                      case "2": //poster
                      case "14": //poster
                        // The highest score wins the poster; on a tie the earlier image is kept.
                        if(score > bestScore)
                        {
                          bestScore=score;
                          entity.posterURL=image;
                        }
                        break;

                      //kodi prefers the widest fanart where the score isn't much different
                      case "3": //fanart
                      case "15": //widefanart
                        // Fanart can trade score for width: a wider image wins when its score plus
                        // 50 still beats the current best. Example: with the best so far at score
                        // 100 and width 1280, an item with score 60 and width 1920 passes because
                        // 110 > 100 and 1920 > 1280. It then becomes the best with score 60, and
                        // later items are compared against that lower score.
                        if (score > bestScore || ((width > bestFanartWidth) && (score+50 > bestScore)))
                        {
                          bestScore=score;
                          bestFanartWidth=width;
                          entity.fanartURL=image;
                        }
                        // Landscape tracks the highest score on its own, so it can pick a
                        // different image from the fanart choice.
                        if (score > bestLandscapeScore)
                        {
                          bestLandscapeScore=score;
                          entity.landscapeURL=image;
                        }
                        break;
                      
                      case "1": //banner
                        // The banner keeps the first image listed, and an entity that already has
                        // a banner is not overwritten.
                        if(entity.bannerURL==null)
                        {
                          entity.bannerURL=image;
                        }
                        break;
                        
                      default:
                        break;
                    }
                    
                  }
                }
              }
            }
          }
          catch (Exception ex)
          {
            Logger.Error("Unexpected error downloading " + artworkType + ": " + ex.ToString());
          }
          
          return;
        }));
      }

      // Waits at most ten seconds; tasks still running after that keep writing into the entity
      // after this method has returned.
      Task.WaitAll(tasks.ToArray(), 10000);
    }

    /// <summary>
    /// Matches an EPG event to a series ID and then populates the entity. It returns false only
    /// when no token is available or an exception reaches the outer catch. A lookup that finds no
    /// match still returns true and leaves the entity untouched.
    /// </summary>
    public bool LookupMetadata(MetadataEntity entity)
    {
      RefreshToken();
      if (token==null)
      {
        return false;
      }

      try
      {
        //First sort out year
        int year=0;
        // A year of 0 means unknown and turns off the title-and-year step below; air dates in 1900
        // or earlier are treated as unset.
        if (entity.epgEvent.OriginalAirDate.Year>1900)
        {
          DateTime temp=entity.epgEvent.OriginalAirDate;
          temp=temp.ToLocalTime();
          year=temp.Year;
        }

        //Then name
        string englishName=entity.epgEvent.Title;

        // The three suffix checks run in sequence, so stacked markers are peeled in the order (R),
        // (T), (S). Example: "Show (T) (R)" becomes "Show (T)" and then "Show".
        if(englishName.EndsWith("(R)"))
        {
          englishName=englishName.Substring(0,englishName.LastIndexOf("(")).TrimEnd();
        }
        if(englishName.EndsWith("(T)"))
        {
          englishName=englishName.Substring(0,englishName.LastIndexOf("(")).TrimEnd();
        }
        if(englishName.EndsWith("(S)"))
        {
          englishName=englishName.Substring(0,englishName.LastIndexOf("(")).TrimEnd();
        }
        else if(englishName.EndsWith(")"))
        {
          //Some EPG listings for better quality content include a number as to how good the quality is, so trim that
          if (Regex.IsMatch(englishName, @"\(\d{1,2}\)$"))
          {
            // Example: "Show (8)" becomes "Show". Only one or two digits qualify, so a four-digit
            // year falls to the next branch.
            englishName=englishName.Substring(0,englishName.LastIndexOf("(")).TrimEnd();
          }
          //Issue with several WBR HD programs with titles in the form Coronation Street (2023). 
          //Better to handle those properly here than to try to chase Splitter.cs down its rabbit hole.
          else if (Regex.IsMatch(englishName, @"\((?<year>\d{4})\)$"))
          {
            // A bracketed year overrides the year taken from the air date. Example: "Show (2023)"
            // sets year to 2023 and the name to "Show".
            string tempYear=Regex.Match(englishName, @"\((?<year>\d{4})\)$").Groups["year"].Value;
            if (tempYear != "")
            {
              year = Int32.Parse (tempYear);
            }
            englishName = englishName.Substring(0,englishName.LastIndexOf("(")).TrimEnd();
          }
        }

        if(englishName.EndsWith("(encore)"))
        {
          // These cut at the last space, which removes the marker together with its leading space:
          // "Show (encore)" becomes "Show".
          englishName=englishName.Substring(0, englishName.LastIndexOf(" ")).TrimEnd(); 
        }
        else if(englishName.EndsWith("(omnibus)"))
        {
          englishName=englishName.Substring(0, englishName.LastIndexOf(" ")).TrimEnd(); 
        }

        //Remove country (to be a little more flexible in matching)
        string originalName=englishName;
        // Country stripping: originalName keeps the suffix, englishName loses it, and
        // announcedCountry records the code used in the qualified search name. Example: "Show
        // Australia" gives englishName "Show" and announcedCountry "AU".
        string announcedCountry=null;
        if (englishName.EndsWith(" UK"))
        {
          englishName=englishName.Substring(0,englishName.LastIndexOf(" ")).TrimEnd();
          announcedCountry="UK";
        }
        else if (englishName.EndsWith(" USA"))
        {
          englishName=englishName.Substring(0,englishName.LastIndexOf(" ")).TrimEnd();
          announcedCountry="USA";
        }
        else if (englishName.EndsWith(" Australia"))
        {
          englishName=englishName.Substring(0,englishName.LastIndexOf(" ")).TrimEnd();
          announcedCountry="AU";
        }
        else if (englishName.EndsWith(" NZ"))
        {
          englishName=englishName.Substring(0,englishName.LastIndexOf(" ")).TrimEnd();
          announcedCountry="NZ";
        }

        //Hack to handle some current WBR HD shows, for which the continuity announcer adds "All New" to the title
        if(englishName.StartsWith("All New "))
        {
          // Eight is the length of "All New ", so "All New Show" becomes "Show".
          englishName=englishName.Substring(8);
        }

        //Hack to handle MotoGP which continuity announcers announce following the host broadcaster,
	//Sky add a * at the end of their programme titles so as not to mislead their viewers into thinking the WBR people
	//(none of whom are interested in racing, who are there to sell toasters) have persuaded a serious racing channel
	//to start broadcasting Coronation Street, some sport personality quiz, or the Six O'Clock News.
        if(englishName.EndsWith(" *"))
        {
          // Drops the trailing space and asterisk together.
          englishName=englishName.Substring(0, englishName.Length - 2);
        }
        
        List<string> matchList=new List<string>();        
        // The search candidates are the cleaned name, the name before country stripping when it
        // differs, and "Name (CC)" when a country was found. Example: "Show UK" searches "Show",
        // "Show UK" and "Show (UK)". Because originalName is taken before the "All New " and
        // asterisk trims, those titles also search their untrimmed form.
        matchList.Add(englishName);

        //IDK if this can ever match, but its worth a go
        if (englishName != originalName)
        {
          matchList.Add (originalName);
        }

        // Now try and match the show (english name + country) if the country has been sniffed
        if (announcedCountry != null)
        {
            matchList.Add (englishName + " (" + announcedCountry + ")");
        }
        

        //Now search everything in parallel
        List<Task> searchTasks=new List<Task>();  
        // Maps every result-name variant to its v4 ID. All search tasks write here under a lock,
        // and a later write for the same key replaces an earlier one.
        Dictionary <string,int> matches=new Dictionary<string, int>();
        foreach(string name in matchList)
        {
          // Each foreach pass captures its own name, so every task searches a different candidate.
          Task task=Task.Factory.StartNew(() => {
            string url=ApiURL() + "search?query="+Uri.EscapeDataString(name)+"&type=series";
            Logger.Verbose(url);

            // A null reply makes Parse throw inside the task; the wait below then rethrows it, and
            // the method returns false from its catch.
            var json = JObject.Parse(DoGETRequest(url, token));
            if((string)json["status"]=="success")
            {
              JArray results=(JArray)json["data"];
              if(results!=null)
              {
            
                //Parse results into tuples
                foreach(JObject result in results)
                {                  
                  string apiName=(string)result["name"];
                  string status=(string)result["status"];
                  string firstAirTime=(string)result["first_air_time"];
                  if(firstAirTime!=null && firstAirTime!="")
                  {
                    // Keeps just the first four characters, the year: "2010-05-03" becomes "2010".
                    firstAirTime=firstAirTime.Substring(0,4);
                  }
                  int tvdbID=(int)result["tvdb_id"];
                  
                  lock(matches)
                  {
                    // Each result can add three keys: the plain name, "Name (YYYY)" when an air
                    // date exists, and, for continuing series, "Name-continuing" with any trailing
                    // bracket removed. Example: a continuing "Show (2010)" first aired in 2010
                    // gives "Show (2010)", "Show (2010) (2010)" and "Show-continuing".
                    matches[apiName]=tvdbID;
                    
                    //Add in version with appended year too
                    if (firstAirTime != null)
                    {
                      matches[apiName+" ("+firstAirTime+")"]=tvdbID;
                    }

                    //If continuing series then add in the special case for continuing (because of the ambigous matching
                    if (status=="Continuing")
                    {
                      string continuingName=apiName;
                      if(continuingName.EndsWith(")"))
                      {
                        continuingName=continuingName.Substring(0,continuingName.LastIndexOf("(")).TrimEnd();
                      }
                      matches[continuingName+"-continuing"]=tvdbID;
                    }
                  }   
                }
              }
            }
            return;
          });
          searchTasks.Add(task);
        }


        //wait for the tasks to all complete
        Task.WaitAll(searchTasks.ToArray());
        
        // The steps below run in priority order, and each one runs only while seriesID is still 0,
        // which also serves as the no-match value.
        int seriesID=0;

        // Try to match country (Factual for this country) - second highest priority
        if (announcedCountry != null)
        {
          foreach (string name in matches.Keys)
          {
            // Example: englishName "Show" with country "UK" matches only the key "Show (UK)".
            if (name == englishName + " (" + announcedCountry + ")")
            {
              seriesID=matches[name];
              break;
            }
          }
        }

        //Try matching against the original name (with country) before fixing it up
        if(seriesID==0 && originalName!=englishName)
        {
          foreach(string name in matches.Keys)
          {
            // IgnoreSymbols lets punctuation and spaces differ, so "Show-UK" compares equal to
            // "Show UK", and IgnoreCase lets the letter case differ.
            if(string.Compare(name, originalName, CultureInfo.CurrentCulture, CompareOptions.IgnoreCase | CompareOptions.IgnoreSymbols)==0)
            {
              seriesID=matches[name];
              break;
            }
          }
        }          

        //Very evil, hack for the Chase
        if(seriesID==0 && englishName=="The Chase")
        {
          foreach(string name in matches.Keys)
          {
            // Only this one title uses the "-continuing" keys built during the search.
            if(name==englishName+"-continuing")
            {
              seriesID=matches[name];
              break;
            }
          }
        }

        //Try to match against original title by title and year
        if(seriesID==0 && year!=0)
        {
          foreach(string name in matches.Keys)
          {
            // A key qualifies when it starts with the escaped name followed by " (YYYY)". Keys are
            // visited in the dictionary's enumeration order: each qualifying key whose year is not
            // after the broadcast year becomes the candidate, and the first later year stops the
            // scan. Example: with broadcast year 2012 and keys "Show (2005)" then "Show (2015)",
            // the 2005 ID is picked and the scan stops at 2015.
            Match match=Regex.Match(name, @"^"+Regex.Escape(englishName)+@" \((\d{4})\)");
            if(match.Success)
            {
              //First match will be the best, as its a series later then the current series
              if(year < Int32.Parse(match.Groups[1].Value))
              {
                break;
              }
              seriesID=matches[name];            
            }
          }
        }

        //Try to match original title case
        if(seriesID==0)
        {
          foreach(string name in matches.Keys)
          {
            // This is an exact, case-sensitive comparison against the cleaned name.
            if(name==englishName)
            {
              seriesID=matches[name];
              break;
            }
          }
        }
          
        //Fallback on case insensitive matching
        if(seriesID==0)
        {
          foreach(string name in matches.Keys)
          {
            // Uses the same relaxed comparison as the original-name step, now against the cleaned
            // name.
            if(string.Compare(name, englishName, CultureInfo.CurrentCulture, CompareOptions.IgnoreCase | CompareOptions.IgnoreSymbols)==0)
            {
              seriesID=matches[name];
              break;
            }
          }
        }

        //Try to match as-is with "the" prepended
        if(seriesID==0)
        {
          foreach(string name in matches.Keys)
          {
            // Example: a cleaned name "Chase" matches the key "The Chase".
            if(name=="The "+englishName)
            {
              seriesID=matches[name];
              break;
            }
          }
        }

        if(seriesID!=0)
        {
          Logger.Debug("found match");
          // The fanart lookup fills a separate entity built from the same details. It runs without
          // being awaited and never writes into the entity populated here.
          MetadataEntity fanartTVEntity=new MetadataEntity(entity.filename, entity.showname, entity.epgEvent);
          Task.Factory.StartNew(() => {
            TalneNia.Metadata.FanArtTVHelper.LookupMetadata(seriesID.ToString(), fanartTVEntity);
            Logger.Debug("Done fanart.tv lookup");
            return;
          });
          // Blocks for up to ten seconds while the entity fills.
          PopulateEntity(entity, seriesID);
        }            
        return (true);
      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error looking up metadata: " + ex.ToString());
      }

      return(false);
    }

    /// <summary>
    /// Blocks on the async download. A failed status returns false; a thrown exception, wrapped by
    /// Result, is logged and also returns false.
    /// </summary>
    public bool DownloadArtwork(string sourceURL, string filename)
    {
      try
      {
        bool result=DownloadFileAsync(sourceURL, filename).Result;
        return (result);
      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error downloading artwork from " + sourceURL + "\r\n" + ex.ToString());
      }
      return (false);
    }

    /// <summary>
    /// Does the same blocking download, but ignores the success flag and logs failures only at
    /// debug level.
    /// </summary>
    void Download(string url, string filename)
    {
      try
      {
        bool result=DownloadFileAsync(url, filename).Result;
        Logger.Debug("Downloaded artwork from: " + url);
      }
      catch (Exception ex)
      {
        Logger.Debug("Unexpected error downloading art: " + ex.ToString());
      }                  
    }

    public string GetMetadataForFile(string filename, EPGEvent epgEvent)
    {
      // The EPG event is not used; the lookup goes by file name alone.
      return (GetMetadataForFile(filename));
    }

    /// <summary>
    /// Fetches series XML and artwork from the legacy XML API into the shows folder, but only when
    /// the poster or the XML file is missing. It returns the XML path when that file exists
    /// afterwards, otherwise null. A name that escapes the shows folder throws from ShowsFile
    /// before the try, so the caller receives that exception.
    /// </summary>
    public string GetMetadataForFile(string filename)
    {
      string name=filename;

      // These two paths use the name as given, before the suffix trimming below, while the banner
      // and fanart paths later use the trimmed name. Example: "Show (R)" checks for "Show (R).jpg"
      // but saves "Show.banner.jpg".
      string posterFilename=ShowsFile(SettingsHelper.GetInstance().GetDataDirectory(), name+".jpg");
      string metadataFilename=ShowsFile(SettingsHelper.GetInstance().GetDataDirectory(), name+".xml");
      Logger.Debug("GetMetadataForFile(2): '" + filename + "'");
      try
      {
        if (!File.Exists(posterFilename) || !File.Exists(metadataFilename))
        {
          // Unlike LookupMetadata, this is a single else-if chain, so at most one suffix is
          // removed.
          if(name.EndsWith("(R)"))
          {
            name=name.Substring(0,name.LastIndexOf("(")).TrimEnd();
          }
          else if(name.EndsWith("(S)"))
          {
            name=name.Substring(0,name.LastIndexOf("(")).TrimEnd();
          }
          else if(name.EndsWith("(T)"))
          {
            name=name.Substring(0,name.LastIndexOf("(")).TrimEnd();
          }
          else if(name.EndsWith(")"))
          {
            //Some EPG listings for better quality content include a number as to how good the quality is, so trim that
            if (Regex.IsMatch(name, @"\(\d{1,2}\)$"))
            {
              name=name.Substring(0,name.LastIndexOf("(")).TrimEnd();
            }
          }

          WebClient client = new WebClient ();

          //Search for program
          string searchURL = LegacyURL() + "api/GetSeries.php?language=all&seriesname="+Uri.EscapeDataString(name);
          string result=client.DownloadString(searchURL);
          Logger.Debug("GetMetadataForFile@3");
          XmlDocument doc = new XmlDocument();
          doc.LoadXml(result);
          XmlNodeList seriesList = doc.SelectNodes("/Data/Series");
          Logger.Debug("GetMetadataForFile@4");

          if(seriesList!=null)
          {
            Logger.Debug("GetMetadataForFile@4.1");
            foreach (XmlNode series in seriesList)
            {
              Logger.Debug("GetMetadataForFile@4.2: " + series.SelectSingleNode("SeriesName").InnerText);
              // The first series whose name equals the trimmed name, ignoring case, is used, and
              // the break below stops the loop after it.
              if(series.SelectSingleNode("SeriesName").InnerText.ToLower() == name.ToLower())
              {
                //File too?
                string seriesID = series.SelectSingleNode("seriesid").InnerText;
                string metaDataURL = LegacyURL() + "api/YOUR_THETVDB_LEGACY_API_KEY/series/" + seriesID + "/en.xml";
                Logger.Debug(metaDataURL);
                result=client.DownloadString(metaDataURL);

                //Save to disk
                if (!File.Exists (metadataFilename))
                {
                  File.WriteAllText(metadataFilename, result);
                }

                XmlDocument metaData = new XmlDocument();
                metaData.LoadXml(result);

                MetadataEntity tempEntity=new MetadataEntity(name, name, (EPGEvent)null);
                tempEntity.title=name;

                List<Task> tasks=new List<Task>();

                //Grab poster
                if (!File.Exists (posterFilename) && metaData.SelectSingleNode("/Data/Series/poster")!=null) {
                  string poster = metaData.SelectSingleNode("/Data/Series/poster").InnerText;
                  if (poster.Length>0)
                  {
                    tasks.Add(Task.Factory.StartNew(() => {
                      string posterUrl = LegacyURL() + "banners/" + poster;
                      client.DownloadFile(posterUrl, posterFilename);
                      tempEntity.posterURL=posterFilename;
                      Logger.Debug("Downloaded artwork for: '" + name + "' from: " + posterUrl);                  
                    }));
                  }              
                }

                //Grab banner
                string banner = metaData.SelectSingleNode("/Data/Series/banner").InnerText;

                // The banner and fanart go to "<name>.banner.jpg" and "<name>.fanart.jpg", and
                // each is skipped when its file already exists.
                if (banner.Length>0)
                {
                  Logger.Debug("Has banner at: " + banner);
                  String artUrl=LegacyURL() + "banners/"+banner;

                  String artFilename=ShowsFile(SettingsHelper.GetInstance().GetDataDirectory(), name+ ".banner.jpg");
                  if (!File.Exists (artFilename))
                  {
                    Logger.Debug("About to async request: " + artUrl);
                    tasks.Add(Task.Factory.StartNew(() => {
                      Download(artUrl, artFilename);
                      tempEntity.bannerURL=artFilename;                    
                    }));
                  }                  
                }

                // Grab fanart
                // We can worry about changing between banner and poster later if we feel it needs it, but Kodi is pulling in artwork fine

                string fanart = metaData.SelectSingleNode("/Data/Series/fanart").InnerText;
                if (fanart.Length>0)
                {
                   Logger.Debug("Has fanart at: " + fanart);

                  string artUrl=LegacyURL() + "banners/"+fanart;

                  String artFilename=ShowsFile(SettingsHelper.GetInstance().GetDataDirectory(), name+ ".fanart.jpg");
                  if (!File.Exists (artFilename))
                  {
                    Logger.Debug("About to async request: " + artUrl);
                    tasks.Add(Task.Factory.StartNew(() => {
                      Download(artUrl, artFilename);
                      tempEntity.fanartURL=artFilename;                    
                    }));
                  }
                  
                }

                //Don't wait for banner and fanart. They will magically appear in the directory once downloaded
                break;
              }
            }
          }
        }
      }
      catch (Exception ex)
      {        
        // Every failure in the network or XML steps ends here, and the method still returns the
        // XML path if the file is on disk.
        Logger.Debug("Unexpected error downloading metadata and artwork for: " +filename);
      }
      Logger.Debug("DownloadMetaData@exit");

      // A previously saved XML file is therefore returned even when this call downloaded nothing.
      if (File.Exists(metadataFilename))
      {
        return(metadataFilename);
      }
      else
      {
        return(null);
      }
    }

    public List<MetadataSearchResult> Search(ScheduledRecording recording)
    {
      // The leading separator makes the whole recording name the last path segment, which
      // Search(string) takes as the name.
      return(Search(Path.DirectorySeparatorChar + recording.Name)); 
    }

    /// <summary>
    /// Lists candidate series and movies for a file or folder path, each with image options and
    /// with args holding the ID and the cleaned name that Download(MetadataSearchResult) later
    /// reads. It returns an empty list without a token, and on an error it returns whatever results
    /// were built before it.
    /// </summary>
    public List<MetadataSearchResult> Search(string fileOrFolder)
    {      
      RefreshToken();
      if (token==null)
      {
        return new List<MetadataSearchResult>();
      }

      List<MetadataSearchResult> results=new List<MetadataSearchResult>();

      if(fileOrFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
      {
        fileOrFolder=fileOrFolder.Substring(0,fileOrFolder.Length-1);
      }      
      // Example: "/recordings/Show (2019)/" loses its trailing separator, the last segment "Show
      // (2019)" is taken, and the year branch below trims it to "Show".
      name=fileOrFolder.Substring(fileOrFolder.LastIndexOf(Path.DirectorySeparatorChar)+1);

      if(name.EndsWith("(R)"))
      {
        name=name.Substring(0,name.LastIndexOf("(")).TrimEnd();
      }
      else if(name.EndsWith("(S)"))
      {
        name=name.Substring(0,name.LastIndexOf("(")).TrimEnd();
      }
      else if(name.EndsWith("(T)"))
      {
        name=name.Substring(0,name.LastIndexOf("(")).TrimEnd();
      }
      else if(name.EndsWith(")"))
      {
        //Some EPG listings for better quality content include a number as to how good the quality is, so trim that
        if (Regex.IsMatch(name, @"\(\d{1,2}\)$"))
        {
          name=name.Substring(0,name.LastIndexOf("(")).TrimEnd();
        }
        else if (Regex.IsMatch(name, @"\(\d{4}\)$"))
        {
          name=name.Substring(0,name.LastIndexOf("(")).TrimEnd();
        }
      }
        
      try
      {
        // There is no type filter, so both series and movies come back, and each series then costs
        // one extra artwork request below.
        string url=ApiURL() + "search?query="+Uri.EscapeDataString(name);
        var json = JObject.Parse(DoGETRequest(url, token));
        if((string)json["status"]=="success")
        {
          foreach(JObject item in (JArray)json["data"])
          {
            //Get basic series details
            string title=(string)item["name"];
            int id=(int)item["tvdb_id"];
            Hashtable args=new Hashtable();
            args["id"]=id;
            args["showname"] = name;
            MetadataSearchResult result=new MetadataSearchResult(this, title, args);

            string type=(string)item["type"];
            if(type=="series")
            {              
              //Contextual images - we want all banners
              url=ApiURL() + "series/"+id.ToString()+"/artworks?lang=eng&type=0";
              var imageJSON = JObject.Parse(DoGETRequest(url, token));

              if((string)imageJSON["status"]=="success")
              {
                foreach(JObject image in (JArray)imageJSON["data"]["artworks"])
                {
                  int artworkType=(int)image["type"];
                  int width=(int)image["width"];
                  int height=(int)image["height"];
                  int thumbWidth=(int)image["thumbnailWidth"];
                  int thumbHeight=(int)image["thumbnailHeight"];
                    //Poster = 2 or 14
                    //Fanart = 3 or 15
                  if (artworkType==2 || artworkType==14)
                  {
                    // A zero thumbnail width gets a fixed poster size of 340x500, so a missing
                    // thumbnail size is not reported as zero wide.
                    if(thumbWidth==0)
                    {
                      thumbWidth=340;
                      thumbHeight=500;
                    }
                    string imageURL=(string)image["thumbnail"];
                    // Posters offer the thumbnail URL, labelled with the thumbnail dimensions.
                    result.images.Add(new MetadataSearchResultImage("poster", imageURL, string.Format("{0}x{1}", thumbWidth , thumbHeight)));
                  }
                  else if (artworkType==3 || artworkType==15)
                  {
                    if(thumbWidth==0)
                    {
                      thumbWidth=640;
                      thumbHeight=360;
                    }
                    string imageURL=(string)image["image"];
                    // Fanart offers two entries: the full image with its real size as "fanart",
                    // and the thumbnail as "landscape" with the thumbnail size or the 640x360
                    // default.
                    result.images.Add(new MetadataSearchResultImage("fanart", imageURL, string.Format("{0}x{1}", width , height)));

                    string thumbURL=(string)image["thumbnail"];
                    result.images.Add(new MetadataSearchResultImage("landscape", thumbURL, string.Format("{0}x{1}", thumbWidth, thumbHeight)));
                    
                  }
                }
              }
            }
            else if(type=="movie")
            {              
              // Movies take the single image_url with a fixed size string.
              string poster=(string)item["image_url"];
              if (poster!=null)
              {
                // we don't actually know the size, but all posters are the same ratio and Kodi
                // seems to wing it fine (and 680 wide seems to be the standard, inline with movies)
                result.images.Add(new MetadataSearchResultImage("poster", poster, "680x1000"));               
              }
            }

            results.Add(result);
          }          
        }
      }
      catch (Exception ex)
      {
        Logger.Debug("Unexpected error downloading metadata options for: " + name);
      }
      return results;
    }

    /// <summary>
    /// Downloads with the shared static client. A non-success status returns false without creating
    /// the file. Otherwise the file is created or overwritten, the body is copied in, and the saved
    /// size is logged. Exceptions from the request or the file write are not caught here and reach
    /// the awaiting caller.
    /// </summary>
    public async Task<bool> DownloadFileAsync(string url, string locationToStoreTo)
    {
      Uri u = new Uri(url);

      //Get header
      using (HttpResponseMessage response = await client.GetAsync(u))
      {
        Logger.Debug("downloading  " + url + " to " + locationToStoreTo);

        //Check response
        if (!response.IsSuccessStatusCode)
        {
          Logger.Debug("failed to download " + url);
          return false;
        }
        //Open streams
        using (Stream streamToReadFrom = await response.Content.ReadAsStreamAsync())
        {
          using (FileStream fileToWriteTo = File.Create(locationToStoreTo))
          {
            streamToReadFrom.CopyTo(fileToWriteTo);
          }
        }

        //Check what we downloaded and return success status
        FileInfo info=new FileInfo(locationToStoreTo);
        Logger.Debug("downloaded " + url + " (" + info.Length.ToString() + " bytes)");
        return true;
      }
    }

    /// <summary>
    /// Turns a chosen search result into local files. It populates an entity from the stored ID,
    /// downloads the images concurrently into the user data shows folder, writes a catalog XML and
    /// raises RELOAD_METADATA with the title. Any exception ends the method silently.
    /// </summary>
    public void Download(MetadataSearchResult result)
    {
      try
      {
        string id=result.args["id"].ToString();
        // The title is the cleaned search name, not the result's display title, and it names every
        // file written below.
        string title=(string)result.args["showname"];              
          
        MetadataEntity entity=new MetadataEntity(null, title, (EPGEvent)null);
        // Returns after at most ten seconds; image URLs not set by then are not downloaded.
        PopulateEntity(entity, Convert.ToInt32(id));
        
        List<Task> download=new List<Task>();        
        if (entity.posterURL!=null)
        {
          download.Add(Task.Factory.StartNew(() => {
            try
            {
              string posterFilename=ShowsFile(NorveRix.SettingsHelper.GetInstance().GetUserDataDirectory(), title+ ".jpg");
              Task<bool> downloaded=DownloadFileAsync(entity.posterURL, posterFilename);
              if(downloaded.Result)
              {
                // On success the URL is replaced by the local path, so the catalog written below
                // refers to the saved file; on failure the remote URL stays.
                entity.posterURL=posterFilename;
              }
            }
            catch (Exception ex)
            {
              Logger.Error("Unexpected error downloading poster: " + ex.ToString());
            }
            return;
          }));
        }       
        if (entity.bannerURL!=null)
        {
          download.Add(Task.Factory.StartNew(() => {
            try
            {
              string bannerFilename=ShowsFile(NorveRix.SettingsHelper.GetInstance().GetUserDataDirectory(), title+ ".banner.jpg");
              Task<bool> downloaded=DownloadFileAsync(entity.bannerURL, bannerFilename);
              if(downloaded.Result)
              {
                entity.bannerURL=bannerFilename;
              }
            }
            catch (Exception ex)
            {
              Logger.Error("Unexpected error downloading banner: " + ex.ToString());
            }
            return;
          }));
        }
        if (entity.fanartURL!=null)
        {
          download.Add(Task.Factory.StartNew(() => {
            try
            {
              string fanartFilename=ShowsFile(NorveRix.SettingsHelper.GetInstance().GetUserDataDirectory(), title+ ".fanart.jpg");
              Task<bool> downloaded=DownloadFileAsync(entity.fanartURL, fanartFilename);
              if(downloaded.Result)
              {
                entity.fanartURL=fanartFilename;
              }
            }
            catch (Exception ex)
            {
              Logger.Error("Unexpected error downloading fanart: " + ex.ToString());
            }
            return;
          }));
        }
        if(download.Count>0)
        {
          // Waits at most ten seconds, and the catalog is written with whatever paths are set at
          // that moment.
          Task.WaitAll(download.ToArray(), 10000);
        }

        // This uses GetUserDataDirectory, while GetMetadataForFile writes under GetDataDirectory.
        string metadataFilename=ShowsFile(NorveRix.SettingsHelper.GetInstance().GetUserDataDirectory(), title+"-catalog.xml");
        MetadataManager.GetInstance().WriteCatalog(metadataFilename, entity, new List<string>());
        EventBus.GetInstance().Notify("RELOAD_METADATA", title);
      }
      catch (Exception)
      {
      }
    }

    //We should never get any callback as we never directly call dispatch
    public void PluginCallback(object source, string command, object args)
    {      
    }

  }

}
