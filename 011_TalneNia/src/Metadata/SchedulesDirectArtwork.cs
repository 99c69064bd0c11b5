/*
 * Caches programme artwork URLs in the SD_ARTWORK table and hands them back with a fresh token
 * attached. Refresh posts the programme IDs that have no stored rows to the metadata endpoint
 * under SchedulesDirectJSONEPGSource.BASE_URL. For each programme it ranks the returned assets
 * with repeated FindBestArtworkMatch calls and inserts up to three URLs (fanart, poster,
 * landscape) in one transaction. GetArtwork reads those rows into a MetadataEntity. FixArt
 * collects series and movie IDs from scheduled recordings, runs Refresh, then requests metadata
 * for one event per ID. Clear, ClearAll and UniqueIdFromPartial delete or look up rows directly.
 */
using System;
using System.Data.Common;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

using NorveRix;


namespace TalneNia.Metadata
{
  /// <summary>
  /// All members are static. The shared HttpClient and the routing environment are set up once,
  /// during static initialization.
  /// </summary>
  public class SchedulesDirectArtwork {
    /// <summary>
    /// Static field initializers run in textual order, so this constructor runs before environment
    /// is assigned below. It is the only code that creates client. Nothing else reads singleton.
    /// </summary>
    private static SchedulesDirectArtwork singleton = new SchedulesDirectArtwork();
    private static HttpClient client;
    private SchedulesDirectArtwork() {
      if (client == null) {
        client = new HttpClient();
        // Every request made through the shared client carries the configured version, which
        // defaults to "0.0.0".
        client.DefaultRequestHeaders.UserAgent.ParseAdd("LandaRia (" + SettingsHelper.GetInstance().GetSetting("/Settings/Version/CurrentVersion", "0.0.0") + ")");
        var customEnvironment = SettingsHelper.GetInstance().GetSetting("/Settings/General/SchedulesDirectEnvironment", "default");        
          if (customEnvironment!="default") {
          environment = customEnvironment;          
        }
      }
    }
    /// <summary>
    /// These codes are stored in the SD_ARTWORK type column. GetArtwork maps 1 to fanartURL, 2 to
    /// posterURL and 3 to landscapeURL. Refresh stores the cast/misc pick as 1, the portrait pick
    /// as 2 and the banner pick as 3.
    /// </summary>
    private const int TYPE_FANART = 1;
    private const int TYPE_POSTER = 2;
    private const int TYPE_LANDSCAPE = 3;
    /// <summary>
    /// Assigned after the constructor has run, so this lookup decides the final value. The
    /// constructor performs the same lookup.
    /// </summary>
    private static string environment = GetEnvironment();

    /// <summary>
    /// Returns null when the setting is "default". Refresh adds the RouteTo header only when this
    /// value is non-null.
    /// </summary>
    private static string GetEnvironment() {
      var customEnvironment = SettingsHelper.GetInstance().GetSetting("/Settings/General/SchedulesDirectEnvironment", "default");
      if (customEnvironment!="default") {
        return customEnvironment;
      }
      return null;
    }
    /// <summary>
    /// One asset from the metadata response. text "yes" marks an image with text on it. size is
    /// "Ms" or "Md", and Refresh fills it from width when the response omits it. width drives the
    /// ranking in FindBestArtworkMatch.
    /// </summary>
    class Artwork {
      public string url;
      public string category;
      public string size;
      public string text;
      public string aspect;
      public string tier;
      public int width;
      public int height;
    };

    /// <summary>
    /// Returns the first hit from four passes over the list for "category:aspect", or null if the
    /// key is absent. Pass one: a text image at the preferred size. Pass two: the widest image,
    /// capped at 540 for "Md". Pass three: any image at the preferred size. Pass four: one with no
    /// size. Example with widths 240/Md, 540/Md and 720/Ms and no text: "Md" gives 540 and "Ms"
    /// gives 720.
    /// </summary>
    private static Artwork FindBestArtworkMatch(Dictionary<string, List<Artwork>> artworkList, string key, bool preferText, string sizePreference) {
      // key is category:aspect

      if (artworkList.ContainsKey(key)) {
        List<Artwork> sizedList = artworkList[key];

        // find one with text
        if (preferText) {
          foreach (Artwork artwork in sizedList) {
            // Both conditions must hold. The first match in list order wins, whatever its width.
            if (artwork.text == "yes" && artwork.size == sizePreference) {
              return artwork;
            }
          }
        }
        Artwork deluxeMatch = null;
        int deluxeMatchWidth = 0;

        foreach (Artwork artwork in sizedList) {
          // find best available for size
          if (sizePreference == "Ms") {
            // For "Ms" the size label is ignored, so any image with a positive width can win.
            if (artwork.width > deluxeMatchWidth) {
              deluxeMatch = artwork;
              deluxeMatchWidth = artwork.width;
            }
          }
          else if (sizePreference == "Md") {
            // Images wider than 540 are excluded. If every image is wider, for example 720 and
            // 1080 both labelled "Md", this pass finds nothing and the size fallback below returns
            // the first one labelled "Md".
            if (artwork.width <= 540 && artwork.width > deluxeMatchWidth) {
              deluxeMatch = artwork;
              deluxeMatchWidth = artwork.width;
            }
          }
        }
        if (deluxeMatch != null) {
          return deluxeMatch;
        }
        // fallback to one at preferred size
        foreach (Artwork artwork in sizedList) {
          if (artwork.size == sizePreference) {
            return artwork;
          }
        }
        // fallback to one with no size
        foreach (Artwork artwork in sizedList) {
          if (artwork.size == null) {
            return artwork;
          }
        }
      }
      return null;
    }
    /// <summary>
    /// Returns true only if at least one row was read and a token was available. It returns false
    /// when there is no event, no stored rows, or no token, and when an exception occurs before any
    /// row is read.
    /// </summary>
    public static bool GetArtwork(MetadataEntity entity) {
      bool result = false;
      DatabaseHelper databaseHelper = DatabaseHelper.GetInstance();
      DbConnection connection = databaseHelper.GetConnection();
      try {
        if (entity.epgEvent != null) {
          string query = "select type, url from SD_ARTWORK where show_id=@show_id";
          string unused="";
          // Episodes and series share one series row. For example, "EP012345670023" gives
          // "SH012345670000". A UniqueID shorter than 10 characters makes Substring throw, which
          // is handled by the catch below.
          string show_id = "SH" + entity.epgEvent.UniqueID.Substring(2, 8) + "0000";

          if (entity.epgEvent.UniqueID.StartsWith("MV")) show_id = entity.epgEvent.UniqueID;

          NorveRix.Logger.Debug("SD. Looking in database for existing artwork for " + show_id);
          DbCommand command = databaseHelper.CreateCommand(connection, query);
          command.Parameters.Add(databaseHelper.GetDatabaseParameter("@show_id", System.Data.DbType.String));
          command.Parameters["@show_id"].Value = show_id;
          command.Parameters["@show_id"].DbType = System.Data.DbType.String;
          using (DbDataReader reader = command.ExecuteReader()) {
            while (reader.Read()) {
              result = true;
              int type = reader.GetInt32(0);
              string imageUrl = reader.GetString(1);
              // A token is fetched for each row. If it comes back null, the method reports false,
              // but URLs already written to the entity by earlier rows stay set.
              string token = SchedulesDirectJSONEPGSource.GetToken(out unused);
              if (token == null) {
                result = false;
                break;
              }
              // Rows store the bare URL, and the token is appended only when the URL is handed
              // out.
              string url = imageUrl + "?token=" + token;
              if (type == TYPE_FANART) {
                entity.fanartURL = url;
                NorveRix.Logger.Debug(" - found fanart at " + imageUrl);
              }
              else if (type == TYPE_POSTER) {
                entity.posterURL = url;
                NorveRix.Logger.Debug(" - found poster at " + imageUrl);
              }
              else if (type == TYPE_LANDSCAPE) {
                entity.landscapeURL = url;
                NorveRix.Logger.Debug(" - found landscape at " + imageUrl);
              }
            }
          }
        }
      }
      catch (Exception) {
        // On failure the connection is closed and not returned through FreeConnection. Nulling it
        // skips the release below.
        connection.Close();
        connection = null;
      }
      if (connection != null)
        databaseHelper.FreeConnection(connection);

      return result; // true if we have some artwork
    }
        
    /// <summary>
    /// Only IDs starting with SH, EP or MV are considered. The first event seen for each resulting
    /// ID is kept as the one to request metadata for.
    /// </summary>
    public static async Task FixArt() {
      // finds missing SD artwork for SH, EP and MV programmes in the scheduled recordings

      var eventLookup = new Dictionary<string, EPGEvent>();
      var seriesIdsWithArtworkRequired = new List<string>();

      var scheduledRecordings = ScheduledRecording.LoadAll();
      foreach (var scheduledRecording in scheduledRecordings) {
        var evt = EPGEvent.Parse(scheduledRecording.CachedEventDetails);
        if (evt != null) {
          var uniqueId = evt.UniqueID;
          if (uniqueId.StartsWith("SH") || uniqueId.StartsWith("EP") || uniqueId.StartsWith("MV")) {
            if (uniqueId.StartsWith("SH") || uniqueId.StartsWith("EP")) {
              // Collapses an episode to its series ID, so several recorded episodes of one series
              // produce a single request.
              uniqueId = "SH" + uniqueId.Substring(2, 8) + "0000";
            }
            if (!seriesIdsWithArtworkRequired.Contains(uniqueId)) {
              seriesIdsWithArtworkRequired.Add(uniqueId);
              eventLookup[uniqueId] = evt;
            }
          }
        }
      }

      if (seriesIdsWithArtworkRequired.Count > 0) {
        // Refresh requests only IDs that have no rows yet, so IDs that are already stored cost no
        // network call.
        await Refresh(seriesIdsWithArtworkRequired);
        // now download each of the artwork files so it is in cache
        // finally we retrieve it each one with don't care as we are just forcing it to cache

        Queue<EPGEvent> epgEvents = new Queue<EPGEvent>();
        foreach (var epgEvent in eventLookup.Values) {
          epgEvents.Enqueue(epgEvent);
        }

        // can call them in parallel but not too hard
        ParallelOptions options = new ParallelOptions() { MaxDegreeOfParallelism = 10 };
        // Parallel.ForEach blocks until every call finishes, with at most 10 running at once. The
        // returned entities are discarded.
        Parallel.ForEach(epgEvents, options, epgEvent => {
          MetadataManager.GetInstance().GetMetadataEntity(null, epgEvent);
        });
      }
    }

    /// <summary>
    /// Finds the show owning a stored URL and deletes all of its rows, so the next Refresh requests
    /// that show again. The match is against the stored URL, which has no "?token=" suffix. The
    /// method always returns true, and errors are only logged. With no await it completes
    /// synchronously.
    /// </summary>
    public static async Task<bool> Clear(string url) {
      DatabaseHelper databaseHelper = DatabaseHelper.GetInstance();
      DbConnection connection = databaseHelper.GetConnection();
      try {
        string query = "select show_id from SD_ARTWORK where url=@url";
        DbCommand command = databaseHelper.CreateCommand(connection, query);
        command.Parameters.Add(databaseHelper.GetDatabaseParameter("@url", System.Data.DbType.String));
        command.Parameters[0].DbType = System.Data.DbType.String;
        command.Parameters[0].Value = url;

        string show_id = null;

        using (DbDataReader reader = command.ExecuteReader()) {
          // Only the first matching row is used. If nothing matches, no delete is run.
          if (reader.Read()) {
            show_id = reader.GetString(0);
          }
        }
        if (show_id != null) {
          query = "delete from SD_ARTWORK where show_id=@show_id";
          command = databaseHelper.CreateCommand(connection, query);
          command.Parameters.Add(databaseHelper.GetDatabaseParameter("@show_id", System.Data.DbType.String));
          command.Parameters[0].DbType = System.Data.DbType.String;
          command.Parameters[0].Value = show_id;
          command.ExecuteNonQuery();
        }
      }
      catch (Exception e) {
        Logger.Error("Unexpected error in SchedulesDirectArtwork.Clear: " + e.ToString());
      }
      databaseHelper.FreeConnection(connection);
      return true;

    }

    /// <summary>
    /// Removes every row, so the next Refresh re-requests every ID it is given.
    /// </summary>
    public static void ClearAll() {
      DatabaseHelper databaseHelper = DatabaseHelper.GetInstance();
      DbConnection connection = databaseHelper.GetConnection();
      try {
        string query = "delete from SD_ARTWORK";
        DbCommand command = databaseHelper.CreateCommand(connection, query);
        command.ExecuteNonQuery();
      }
      catch (Exception e) {
        Logger.Error("Unexpected error in SchedulesDirectArtwork.Clear: " + e.ToString());
      }
      databaseHelper.FreeConnection(connection);
    }
    /// <summary>
    /// Returns the first EP- or SH-prefixed show_id containing partial, or null if there is none or
    /// on error. MV rows are skipped. The query sets no order, so "first" depends on the database.
    /// </summary>
    public static string UniqueIdFromPartial(string partial) {
      // used when we get more specific art like episode image or cast image

      string uniqueId = null;

      DatabaseHelper databaseHelper = DatabaseHelper.GetInstance();
      DbConnection connection = databaseHelper.GetConnection();

      try {
        string query = "select show_id from SD_ARTWORK where show_id like @partial";

        DbCommand command = databaseHelper.CreateCommand(connection, query);
        command.Parameters.Add(databaseHelper.GetDatabaseParameter("@partial", System.Data.DbType.String));
        // partial is wrapped for a substring match. Any % or _ inside it also acts as a LIKE
        // wildcard.
        command.Parameters["@partial"].Value = "%" + partial + "%";
        command.Parameters["@partial"].DbType = System.Data.DbType.String;
        using (DbDataReader reader = command.ExecuteReader()) {
          while (reader.Read()) {

            string show_id = reader.GetString(0);
            if (show_id.StartsWith("EP") || show_id.StartsWith("SH")) {
              uniqueId = show_id;
              break;
            }
          }
        }
        // The connection is closed here rather than released through FreeConnection.
        connection.Close();
      }
      catch (Exception) {
        connection.Close();
      }
      return uniqueId;
    }

    /// <summary>
    /// The flow is: load the stored IDs, keep the missing ones, POST them as a JSON array, pick the
    /// images for each returned programme, and insert them in one transaction. Nothing is written
    /// on a failed response, so the same IDs are requested again next time.
    /// </summary>
    public static async Task Refresh(List<string> seriesWithArt) {
      //requested bulk metadata from SD for these series
      Logger.Debug("Refresh@start");

      DateTime startTime = DateTime.Now;
      DatabaseHelper databaseHelper = DatabaseHelper.GetInstance();
      DbConnection connection = databaseHelper.GetConnection();

      try {

        var existingShowIds = new List<string>();

        string query = "select show_id from SD_ARTWORK";
        using (DbDataReader reader = databaseHelper.CreateCommand(connection, query).ExecuteReader()) {
          while (reader.Read()) {
            existingShowIds.Add(reader.GetString(0)); // for faster lookup later
          }
        }
        string unused="";
        // Despite its name, lineup holds the token used in the query string. An early return here
        // also skips the timing log.
        string lineup = SchedulesDirectJSONEPGSource.GetToken(out unused);
        if (lineup == null) { connection.Close(); return; } // ? login locked out
        string url = SchedulesDirectJSONEPGSource.BASE_URL + "/metadata/programs/?token=" + lineup;

        int countMV = 0;
        var programsToCheck = new List<string>();
        foreach (var item in seriesWithArt) {
          // Only IDs with no stored row are requested. A programme whose earlier response produced
          // no artwork still has no rows, so it is requested on every call.
          if (!existingShowIds.Contains(item)) {
            programsToCheck.Add(item);
            // countMV is used only in the verbose log.
            if (item.StartsWith("MV"))
              countMV++;
          }
        }


        if (programsToCheck.Count > 0) {
          string s = JsonConvert.SerializeObject(programsToCheck);
          if (Logger.VerboseEnabled()) {
            Logger.Verbose("requesting artwork information for:\n" + s);
            Logger.Verbose("MV requested so far: " + countMV);
            Logger.Verbose("MV requested so far: " + countMV);
          }
          var request = new HttpRequestMessage(HttpMethod.Post, url);
          request.Headers.Add("User-Agent", "LandaRia (" + SettingsHelper.GetInstance().GetSetting("/Settings/Version/CurrentVersion", "0.0.0") + ")");

          request.Content = new StringContent(s, Encoding.UTF8, "application/json");
          // RouteTo is sent only when a non-default environment is configured.
          if (environment != null) {
            request.Headers.Add("RouteTo", environment);
            Logger.Debug(SchedulesDirectJSONEPGSource.BASE_URL + "/metadata/programs/");
            Logger.Debug("RouteTo: " + environment);
          }
          var result = await client.SendAsync(request);
          if (!result.IsSuccessStatusCode) {
            // A 403 triggers a new token for later calls. Other failure statuses are dropped
            // without logging, and in both cases nothing is stored.
            if (result.StatusCode==System.Net.HttpStatusCode.Forbidden) {
            // the token probably got revoked - re-request a token

            SchedulesDirectJSONEPGSource.GetNewToken();
            }
          }
          else {
            string payload = await result.Content.ReadAsStringAsync();

            // Every insert for this payload shares one transaction. It is committed after the
            // loop, or rolled back if parsing the payload fails.
            DbTransaction transaction = connection.BeginTransaction();
            DbCommand transCommand = connection.CreateCommand();
            transCommand.CommandText = "insert into SD_ARTWORK (show_id, type, url) values (@show_id, @type, @url)";
            transCommand.Parameters.Add(databaseHelper.GetDatabaseParameter("@show_id", System.Data.DbType.String));
            transCommand.Parameters.Add(databaseHelper.GetDatabaseParameter("@type", System.Data.DbType.Int32));
            transCommand.Parameters.Add(databaseHelper.GetDatabaseParameter("@url", System.Data.DbType.String));
            transCommand.Transaction = transaction;
            // Sets the aspect used for the landscape keys, with "16x9" as the default. The
            // cast/misc search always uses 16x9.
            string preferredCrop = SettingsHelper.GetInstance().GetSetting("/Settings/General/ArtworkLandscapeAspectRatio", "16x9");

            try {
              JArray schedules = JArray.Parse(payload);
              foreach (JToken schedule in schedules) {
                string posterURL = null;
                string bannerURL = null;
                string miscImageURL = null;

                string program = (string)schedule["programID"];

                List<Artwork> skipList = new List<Artwork>();
                Dictionary<string, List<Artwork>> artworkList = new Dictionary<string, List<Artwork>>();

                try {
                  // If "data" is missing, no images are chosen, nothing is stored for the
                  // programme, and the verbose log notes it.
                  JArray airDates = (JArray)schedule["data"];
                  if (airDates != null) {
                    foreach (JToken asset in airDates) {
                      // A missing or non-numeric width or height throws. The per-programme catch
                      // then skips the whole programme before any of its rows are inserted.
                      int width = int.Parse((string)asset["width"]);
                      int height = int.Parse((string)asset["height"]);
                      string uri = (string)asset["uri"];
                      string category = (string)asset["category"];
                      string size = (string)asset["size"];
                      // Width alone decides the size when it is absent. For example, 720 becomes
                      // "Ms" and 240 becomes "Md".
                      if (size == null) {
                        if (width >= 480)
                          size = "Ms";
                        else
                          size = "Md";
                      }
                      string text = (string)asset["text"];
                      string aspect = (string)asset["aspect"];
                      string tier = (string)asset["tier"];

                      // Episode-tier images are left out, so only series- or movie-level images
                      // are ranked.
                      if (tier != "Episode") {
                        // Relative URIs are made absolute under the base URL's /image/ path.
                        if (!uri.StartsWith("http"))
                          uri = SchedulesDirectJSONEPGSource.BASE_URL + "/image/" + uri;

                        Artwork artwork = new Artwork();
                        artwork.url = uri;
                        artwork.category = category;
                        artwork.size = size;
                        artwork.text = text;
                        artwork.aspect = aspect;
                        artwork.tier = tier;
                        artwork.width = width;
                        artwork.height = height;

                        // Grouping key, for example "Banner-L1:16x9". FindBestArtworkMatch looks
                        // up lists by this exact string.
                        string key = category + ":" + aspect;
                        if (!artworkList.ContainsKey(key)) {
                          artworkList[key] = new List<Artwork>();
                        }
                        artworkList[key].Add(artwork);
                        skipList.Add(artwork);

					}
                    }

                    // The landscape pick walks categories in a fixed order and stops at the first
                    // hit. Each call prefers a text image at "Md", then the widest up to 540.
                    Artwork artworkFound = FindBestArtworkMatch(artworkList, "Banner-L1:" + preferredCrop, true, "Md");

                    // Try to prioritize artwork which meets our default standard (we can modify this standard as we discover issues)
                    if (artworkFound == null) artworkFound = FindBestArtworkMatch(artworkList, "Banner-L2:" + preferredCrop, true, "Md");
                    if (artworkFound == null) artworkFound = FindBestArtworkMatch(artworkList, "Banner-L3:" + preferredCrop, true, "Md"); 
                    if (artworkFound == null) artworkFound = FindBestArtworkMatch(artworkList, "Banner-LO:" + preferredCrop, true, "Md"); 
                    if (artworkFound == null) artworkFound = FindBestArtworkMatch(artworkList, "Iconic:" + preferredCrop, true, "Md"); 
                    if (artworkFound == null) artworkFound = FindBestArtworkMatch(artworkList, "Staple:" + preferredCrop, true, "Md"); 
                    if (artworkFound == null) artworkFound = FindBestArtworkMatch(artworkList, "Key Art:" + preferredCrop, true, "Md"); 

                    if (artworkFound != null)
                      bannerURL = artworkFound.url;

                    // try to find a picture of the cast
                    string preferredCrop2 = "16x9";
                    // The cast/misc pick uses "Ms", so the widest image in the first category that
                    // has one wins. The result is stored as fanart.
                    Artwork artworkFound2 = FindBestArtworkMatch(artworkList, "Cast Ensemble:" + preferredCrop2, false, "Ms");

                    if (artworkFound2 == null) artworkFound2 = FindBestArtworkMatch(artworkList, "Banner-L1:" + preferredCrop2, false, "Ms"); // rare
                    if (artworkFound2 == null) artworkFound2 = FindBestArtworkMatch(artworkList, "Banner-L2:" + preferredCrop2, false, "Ms"); // rare
                    if (artworkFound2 == null) artworkFound2 = FindBestArtworkMatch(artworkList, "Banner-L3:" + preferredCrop2, false, "Ms"); // rare
                    if (artworkFound2 == null) artworkFound2 = FindBestArtworkMatch(artworkList, "Banner-LO:" + preferredCrop2, false, "Ms"); // rare
                    if (artworkFound2 == null) artworkFound2 = FindBestArtworkMatch(artworkList, "Iconic:" + preferredCrop2, false, "Ms");
                    if (artworkFound2 == null) artworkFound2 = FindBestArtworkMatch(artworkList, "Staple:" + preferredCrop2, false, "Ms"); // rare
                    if (artworkFound2 == null) artworkFound2 = FindBestArtworkMatch(artworkList, "Key Art:" + preferredCrop2, false, "Ms");
                    // if we have no luck 

                    if (artworkFound2 == null)
                      {
                        // next let's try the image with text on it
                        artworkFound2 = FindBestArtworkMatch(artworkList, "Cast Ensemble:" + preferredCrop2, true, "Ms");

                        if (artworkFound2 == null) artworkFound2 = FindBestArtworkMatch(artworkList, "Banner-L1:" + preferredCrop2, true, "Ms"); // rare
                        if (artworkFound2 == null) artworkFound2 = FindBestArtworkMatch(artworkList, "Banner-L2:" + preferredCrop2, true, "Ms"); // rare
                        if (artworkFound2 == null) artworkFound2 = FindBestArtworkMatch(artworkList, "Banner-L3:" + preferredCrop2, true, "Ms"); // rare
                        if (artworkFound2 == null) artworkFound2 = FindBestArtworkMatch(artworkList, "Banner-LO:" + preferredCrop2, true, "Ms"); // rare
                        if (artworkFound2 == null) artworkFound2 = FindBestArtworkMatch(artworkList, "Iconic:" + preferredCrop2, true, "Ms");
                        if (artworkFound2 == null) artworkFound2 = FindBestArtworkMatch(artworkList, "Staple:" + preferredCrop2, true, "Ms"); // rare
                        if (artworkFound2 == null) artworkFound2 = FindBestArtworkMatch(artworkList, "Key Art:" + preferredCrop2, true, "Ms");

                        // we have to accept the worst version we can find
                      }

                    if (artworkFound2 != null)
                      miscImageURL = artworkFound2.url;

                    // try to find a portrait photo
                    Artwork artworkFound3 = FindBestArtworkMatch(artworkList, "Banner-L1:2x3", true, "Md");

                    // For movies the Banner-L1 result is replaced. Poster Art:2x3 is tried, then
                    // VOD Art:2x3, and the generic chain continues only if both miss.
                    if (program.StartsWith("MV"))
                      {
                       artworkFound3 = FindBestArtworkMatch(artworkList, "Poster Art:2x3", true, "Md");
                       if (artworkFound3 == null)
                         artworkFound3 = FindBestArtworkMatch(artworkList, "VOD Art:2x3", true, "Md");
                      }
                    if (artworkFound3 == null) artworkFound3 = FindBestArtworkMatch(artworkList, "Banner-L2:2x3", true, "Md");
                    if (artworkFound3 == null) artworkFound3 = FindBestArtworkMatch(artworkList, "Banner-L3:2x3", true, "Md");
                    if (artworkFound3 == null) artworkFound3 = FindBestArtworkMatch(artworkList, "Banner-LO:2x3", true, "Md");
                    if (artworkFound3 == null) artworkFound3 = FindBestArtworkMatch(artworkList, "Iconic:2x3", true, "Md");
                    if (artworkFound3 == null) artworkFound3 = FindBestArtworkMatch(artworkList, "Staple:2x3", true, "Md");
                    if (artworkFound3 == null) artworkFound3 = FindBestArtworkMatch(artworkList, "Box Art:2x3", true, "Md");
                    if (artworkFound3 == null) artworkFound3 = FindBestArtworkMatch(artworkList, "Key Art:2x3", true, "Md");

                    // fall back to 3x4 portrait images
                    if (artworkFound3 == null) artworkFound3 = FindBestArtworkMatch(artworkList, "Key Art:3x4", true, "Md");
                    if (artworkFound3 == null) artworkFound3 = FindBestArtworkMatch(artworkList, "Poster Art:3x4", true, "Md");
                    if (artworkFound3 == null) artworkFound3 = FindBestArtworkMatch(artworkList, "Cast in Character:3x4", true, "Md");

                    // FindBestArtworkMatch can return an image without text. So a 3x4 candidate
                    // replaces the current pick only if its text is actually "yes".
                    if (artworkFound3 != null && artworkFound3.text != "yes")
                      {
                        // prefer a 3x4 image with text if one exists
                        Artwork best3x4 = FindBestArtworkMatch(artworkList, "Banner-L1:3x4", true, "Md");
                        if (best3x4 == null) best3x4 = FindBestArtworkMatch(artworkList, "Banner-L2:3x4", true, "Md");
                        if (best3x4 == null) best3x4 = FindBestArtworkMatch(artworkList, "Banner-L3:3x4", true, "Md");
                        if (best3x4 == null) best3x4 = FindBestArtworkMatch(artworkList, "Banner-LO:3x4", true, "Md");
                        if (best3x4 == null) best3x4 = FindBestArtworkMatch(artworkList, "Iconic:3x4", true, "Md");
                        if (best3x4 == null) best3x4 = FindBestArtworkMatch(artworkList, "Staple:3x4", true, "Md");
                        if (best3x4 == null) best3x4 = FindBestArtworkMatch(artworkList, "Key Art:3x4", true, "Md");
                        if (best3x4 == null) best3x4 = FindBestArtworkMatch(artworkList, "Poster Art:3x4", true, "Md");
                        if (best3x4 != null && best3x4.text != null && best3x4.text == "yes") {
                          artworkFound3 = best3x4;
                        }
                      }

                    if (artworkFound3 != null)
                      posterURL = artworkFound3.url;
                  }
                  // now store them
                  int artworkCount = 0;
                  // One prepared command is reused for each of the up to three rows, with its
                  // parameters overwritten before each execute.
                  if (miscImageURL != null) {
                    artworkCount++;
                    transCommand.Parameters["@show_id"].Value = program;
                    transCommand.Parameters["@show_id"].DbType = System.Data.DbType.String;
                    // The cast/misc image is stored as fanart.
                    transCommand.Parameters["@type"].Value = TYPE_FANART;
                    transCommand.Parameters["@type"].DbType = System.Data.DbType.Int32;
                    transCommand.Parameters["@url"].Value = miscImageURL;
                    transCommand.Parameters["@url"].DbType = System.Data.DbType.String;
                    transCommand.ExecuteNonQuery();
                  }
                  if (posterURL != null) {
                    artworkCount++;
                    transCommand.Parameters["@show_id"].Value = program;
                    transCommand.Parameters["@show_id"].DbType = System.Data.DbType.String;
                    transCommand.Parameters["@type"].Value = TYPE_POSTER; // type 2= portrait image
                    transCommand.Parameters["@type"].DbType = System.Data.DbType.Int32;
                    transCommand.Parameters["@url"].Value = posterURL;
                    transCommand.Parameters["@url"].DbType = System.Data.DbType.String;
                    transCommand.ExecuteNonQuery();
                  }
                  if (bannerURL != null) {
                    artworkCount++;
                    transCommand.Parameters["@show_id"].Value = program;
                    transCommand.Parameters["@show_id"].DbType = System.Data.DbType.String;
                    // The banner pick is stored as the landscape image.
                    transCommand.Parameters["@type"].Value = TYPE_LANDSCAPE;
                    transCommand.Parameters["@type"].DbType = System.Data.DbType.Int32;
                    transCommand.Parameters["@url"].Value = bannerURL;
                    transCommand.Parameters["@url"].DbType = System.Data.DbType.String;
                    transCommand.ExecuteNonQuery();
                  }
                  if (artworkCount == 0 && Logger.VerboseEnabled())
                    Logger.Verbose("No artwork found for " + program+"\n"+airDates);
                } catch (Exception) {
                  if (Logger.VerboseEnabled()) {
                    Logger.Verbose("Unable to get artwork for " + program);

                    Logger.Verbose(schedule.ToString());
                  }
                }

              }
            } catch (Exception e) {
              // A parse or database failure outside the per-programme handling rolls back every
              // insert from this response.
              Logger.Error(e.ToString());
              if (Logger.VerboseEnabled()) {
                Logger.Verbose(payload);
              }
              transaction.Rollback();
              connection.Close();
              transCommand.Dispose();
              return;
            }
            transaction.Commit();
            transCommand.Dispose();
          }
        }

        // The connection is closed here rather than released through FreeConnection.
        connection.Close();
      }
      catch (Exception e) {
        Logger.Error("Unexpected error in SchedulesDirectArtwork: " + e.ToString());
        connection.Close();
      }

      DateTime endTime = DateTime.Now;
      // Elapsed time for the whole call, logged at debug level, including the network round trip
      // and the inserts.
      TimeSpan diff = new TimeSpan(endTime.Ticks - startTime.Ticks);
      Logger.Debug("Refresh()@exit took " + diff.TotalMilliseconds + "ms");
    }
  }
}
