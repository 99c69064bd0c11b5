/*
 * Finds show metadata and artwork and caches them as files under the data directory's media\shows
 * folder. GetMetadataForRecording and GetMetadataForFile search the LegacyURL series service by
 * name, take the first series whose name matches case-insensitively, save its XML and fetch
 * poster, banner and fanart images. For a manual choice, GetUI(string) queries OMDbURL, stores the
 * titles and IDs of the matches in two parallel lists and shows a selector popup wired back to
 * this object. PluginCallback then reads the picked index, fetches that item into the same folder
 * and sends a reload notification. GetUI must run first, because the callback relies on the lists
 * and the name field it fills.
 */
using System;
using NorveRix;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Xml;
using System.Threading.Tasks;

namespace TalneNia
{
  /// <summary>
  /// Summary description for IMDBMetaData.
  /// </summary>
  public class IMDBMetadataPlugin : IMetadataPlugin,IPluginCallback
  {
    /// <summary>
    /// Titles from the last GetUI search, kept in step with optionSeriesIDs so that index i in both
    /// lists refers to the same result.
    /// </summary>
    List<String> optionNames = new List<String>();
    /// <summary>
    /// IDs (imdbID) paired with optionNames; PluginCallback looks up the popup's selected index
    /// here.
    /// </summary>
    List<String> optionSeriesIDs = new List<string>();
    /// <summary>
    /// Show name taken from the last GetUI call; PluginCallback uses it to name every file it
    /// writes.
    /// </summary>
    String name = "";

    // The service address is a setting, so a run can point it at a stand-in.
    static String OMDbURL()
    {
      // GetUI and PluginCallback append "?..." straight onto this value, so it has to be a base
      // address that a query string can follow, as the default is.
      return SettingsHelper.GetInstance().GetSetting("/Settings/General/OMDbURL", "http://www.omdbapi.com/");
    }

    #region Implementation
    /// <summary>
    /// Gets the name of the plugin
    /// </summary>
    /// <returns>plugin name</returns>
    public String GetName()
    {
      return "IMDB plugin";
    }


    /// <summary>
    /// Neither method does any work here: both return false.
    /// </summary>
    public bool LookupMetadata(MetadataEntity entity)
    {
      return false;
    }
    public bool DownloadArtwork(string sourceURL, string filename)
    {
      return false;
    }

    /// <summary>
    /// Returns the metadata XML path if that file exists once the attempt ends, otherwise null;
    /// errors are logged and never thrown.
    /// </summary>
    public string GetMetadataForRecording(ScheduledRecording scheduledRecording)
    {
      // The file names are built by plain concatenation of the recording name, so a name
      // containing ".." or separators could point outside the folder; the check below guards
      // against that.
      String artworkFilename = SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + scheduledRecording.Name + ".jpg";
      String metadataFilename = SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + scheduledRecording.Name + ".xml";

      Logger.Debug("DownloadMetaData: '" + scheduledRecording.Name + "'");
      // Both paths must resolve inside the shows folder. For example, a name of "..\x" resolves to
      // the media folder, so the method returns null without any network call.
      if (!IsInShowsFolder(artworkFilename) || !IsInShowsFolder(metadataFilename))
      {
        Logger.Debug("DownloadMetaData: name does not map into the shows folder: '" + scheduledRecording.Name + "'");
        return null;
      }
      try
      {
        Logger.Debug("DownloadMetaData@1");
        bool hasPoster = false;
        // This inner try only guards the poster probe; if the probe fails, hasPoster stays false.
        // Four extensions are probed, but a download always writes the .jpg name.
        try
        {
          String showName = scheduledRecording.Name;
          String[] extensions = new String[] { ".jpg", ".png", ".jpeg", ".gif" };
          foreach (String extension in extensions)
          {
            String posterFilename = SettingsHelper.GetInstance().GetDataDirectory() + "Media\\Shows\\" + showName + extension;
            if (File.Exists(posterFilename))
            {
              Logger.Debug("DownloadMetaData@already has poster");
              hasPoster = true;
              break;
            }
          }
        }
        catch (Exception)
        {
        }
        Logger.Debug("DownloadMetaData@2");

        // The search runs only if the poster or the metadata is missing. When both exist, the
        // method goes straight to returning the existing XML path.
        if (!hasPoster || !File.Exists(metadataFilename))
        {
          Logger.Debug("DownloadMetaData@want to download to " + artworkFilename);
          WebClient client = new WebClient();
          // Escaping keeps spaces and characters such as '&' in the name from breaking the query
          // string.
          String url = TheTVDBMetadataPlugin.LegacyURL() + "api/GetSeries.php?seriesname=" + Uri.EscapeDataString(scheduledRecording.Name);
          String result = client.DownloadString(url);
          Logger.Debug("DownloadMetaData@3");
          XmlDocument doc = new XmlDocument();
          doc.LoadXml(result);
          XmlNodeList nodeList = doc.SelectNodes("/Data/Series");
          Logger.Debug("DownloadMetaData@4");
          if (nodeList != null)
          {
            Logger.Debug("DownloadMetaData@4.1");
            foreach (System.Xml.XmlNode node in nodeList)
            {
              Logger.Debug("DownloadMetaData@4.2: " + node.SelectSingleNode("SeriesName").InnerText);
              // Only an exact name match, ignoring case, is accepted, and the break further down
              // stops at the first one. A search that returns only "Show (2010)" for "Show"
              // therefore saves nothing.
              if (node.SelectSingleNode("SeriesName").InnerText.ToLower() == scheduledRecording.Name.ToLower())
              {
                String showID = node.SelectSingleNode("seriesid").InnerText;
                String newShowUrl = TheTVDBMetadataPlugin.LegacyURL() + "api/YOUR_THETVDB_API_KEY/series/" + showID + "/en.xml";
                Logger.Debug(newShowUrl);
                result = client.DownloadString(newShowUrl);

                // Metadata that already exists is never overwritten; the downloaded text is still
                // parsed below for artwork.
                if (!File.Exists(metadataFilename))
                {
                  File.WriteAllText(metadataFilename, result);
                }

                // With a poster already present, this path stops after the metadata and does not
                // fetch a banner or fanart.
                if (hasPoster)
                  break;

                XmlDocument poDoc = new XmlDocument();
                poDoc.LoadXml(result);

                if (poDoc.SelectSingleNode("/Data/Series/poster") != null)
                {
                  String posterUrl = poDoc.SelectSingleNode("/Data/Series/poster").InnerText;
                  if (posterUrl.Length > 0)
                  {
                    string url2 = TheTVDBMetadataPlugin.LegacyURL() + "banners/" + posterUrl;
                    // In this method every image download blocks before it returns.
                    client.DownloadFile(url2, artworkFilename);
                    Logger.Debug("Downloaded artwork for: '" + scheduledRecording.Name + "' from: " + url2);
                  }
                }

                String backgroundUrl = poDoc.SelectSingleNode("/Data/Series/banner").InnerText;
                if (backgroundUrl.Length > 0)
                {
                  string artUrl = TheTVDBMetadataPlugin.LegacyURL() + "banners/" + backgroundUrl;
                  string artFilename = SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + scheduledRecording.Name + ".banner.jpg";
                  client.DownloadFile(artUrl, artFilename);
                  Logger.Debug("Downloaded artwork for: '" + scheduledRecording.Name + "' from: " + artUrl);
                }

                String fanartUrl = poDoc.SelectSingleNode("/Data/Series/fanart").InnerText;
                if (fanartUrl.Length > 0)
                {
                  string artUrl = TheTVDBMetadataPlugin.LegacyURL() + "banners/" + fanartUrl;
                  string artFilename = SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + scheduledRecording.Name + ".fanart.jpg";
                  client.DownloadFile(artUrl, artFilename);
                  Logger.Debug("Downloaded artwork for: '" + scheduledRecording.Name + "' from: " + artUrl);
                }
                break;
              }
            }
          }
        }
      }
      catch (Exception)
      {
        // Any failure (network, XML or file) ends up here. Files written by earlier steps stay,
        // and the return check below still reports them.
        Logger.Debug("Unexpected error downloading metadata and artwork for: " + scheduledRecording.Filename);
      }
      Logger.Debug("DownloadMetaData@exit");

      if (File.Exists(metadataFilename))
        return metadataFilename;
      return null;
    }


    /// <summary>
    /// Resolves both paths to absolute form and accepts the path only if it starts with the shows
    /// folder, ignoring case. Any exception, such as one raised for invalid path characters, counts
    /// as outside.
    /// </summary>
    private static bool IsInShowsFolder(string path)
    {
      try
      {
        // The base ends with a separator, so a sibling folder such as "showsX" does not pass the
        // prefix test. Example: with data dir C:\d\, the path "C:\d\media\shows\..\x.xml" becomes
        // C:\d\media\x.xml and is rejected.
        string baseDir = Path.GetFullPath(SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\");
        string fullPath = Path.GetFullPath(path);
        return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// Blocking download whose errors are logged rather than rethrown. The background tasks below
    /// call it.
    /// </summary>
    private void Download(string url, string filename)
    {
      WebClient client = new WebClient();
      try
      {
        client.DownloadFile(url, filename); 
        Logger.Debug("Downloaded artwork from: " + url);
      }
      catch (Exception ex)
      {
        Logger.Debug("Unexpected error downloading art: " + ex.ToString());
      }
    }

    /// <summary>
    /// The EPG event is ignored; only the file name drives the lookup.
    /// </summary>
    public string GetMetadataForFile(string filename, EPGEvent epgEvent)
    {
      return GetMetadataForFile(filename);
    }

    /// <summary>
    /// The given string is used as the show name unchanged, so it should be a bare name rather than
    /// a full path, or the folder check rejects it.
    /// </summary>
    public string GetMetadataForFile(string filename)
    {
      String name = filename;
      String artworkFilename = SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + name + ".jpg";
      String metadataFilename = SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + name + ".xml";
     
      Logger.Debug("GetMetadataForFile(2): '" + filename + "'");
      if (!IsInShowsFolder(artworkFilename) || !IsInShowsFolder(metadataFilename))
      {
        Logger.Debug("GetMetadataForFile: name does not map into the shows folder: '" + filename + "'");
        return null;
      }
      try
      {



        // Unlike the recording path, only the .jpg poster name counts as existing artwork here.
        if (!File.Exists(artworkFilename) || !File.Exists(metadataFilename))
        {
          WebClient client = new WebClient();
          String url = TheTVDBMetadataPlugin.LegacyURL() + "api/GetSeries.php?seriesname=" + Uri.EscapeDataString(name);
          String result = client.DownloadString(url);
          Logger.Debug("GetMetadataForFile@3");
          XmlDocument doc = new XmlDocument();
          doc.LoadXml(result);
          XmlNodeList nodeList = doc.SelectNodes("/Data/Series");
          Logger.Debug("GetMetadataForFile@4");
          if (nodeList != null)
          {
            Logger.Debug("GetMetadataForFile@4.1");
            foreach (System.Xml.XmlNode node in nodeList)
            {
              Logger.Debug("GetMetadataForFile@4.2: " + node.SelectSingleNode("SeriesName").InnerText);
              if (node.SelectSingleNode("SeriesName").InnerText.ToLower() == name.ToLower())
              {
                String showID = node.SelectSingleNode("seriesid").InnerText;
                String newShowUrl = TheTVDBMetadataPlugin.LegacyURL() + "api/YOUR_THETVDB_API_KEY/series/" + showID + "/en.xml";
                Logger.Debug(newShowUrl);
                result = client.DownloadString(newShowUrl);

                if (!File.Exists(metadataFilename))
                {
                  File.WriteAllText(metadataFilename, result);
                }


                XmlDocument poDoc = new XmlDocument();
                poDoc.LoadXml(result);

                // The poster is fetched only when no .jpg exists yet, so an existing image is
                // kept.
                if (!File.Exists(artworkFilename) && poDoc.SelectSingleNode("/Data/Series/poster") != null)
                {
                  String posterUrl = poDoc.SelectSingleNode("/Data/Series/poster").InnerText;
                  if (posterUrl.Length > 0)
                  {
                    string url2 = TheTVDBMetadataPlugin.LegacyURL() + "banners/" + posterUrl;
                    client.DownloadFile(url2, artworkFilename);
                    Logger.Debug("Downloaded artwork for: '" + name + "' from: " + url2);
                  }
                }

                String backgroundUrl = poDoc.SelectSingleNode("/Data/Series/banner").InnerText;
                if (backgroundUrl.Length > 0)
                {
                  Logger.Debug("Has banner at: " + backgroundUrl);
                  string artUrl = TheTVDBMetadataPlugin.LegacyURL() + "banners/" + backgroundUrl;
                  string artFilename = SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + name + ".banner.jpg";
                  // Banner and fanart are started on background tasks that are never awaited, so
                  // the method can return before those images are written.
                  if (!File.Exists(artFilename))
                  {
                    Logger.Debug("About to async request: " + artUrl);
                    // The lambda captures locals declared inside this block, so each task keeps
                    // its own URL and file name.
                    Task.Factory.StartNew(() => Download(artUrl, artFilename));
                  }
                }


                String fanartUrl = poDoc.SelectSingleNode("/Data/Series/fanart").InnerText;
                if (fanartUrl.Length > 0)
                {
                  Logger.Debug("Has fanart at: " + fanartUrl);
                  string artUrl = TheTVDBMetadataPlugin.LegacyURL() + "banners/" + fanartUrl;
                  string artFilename = SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + name + ".fanart.jpg";
                  if (!File.Exists(artFilename))
                  {
                    Logger.Debug("About to async request: " + artUrl);
                    Task.Factory.StartNew(() => Download(artUrl, artFilename));

                  }
                }

                break;
              }
            }
          }
        }


      }
      catch (Exception ex)
      {
        Logger.Debug("Unexpected error downloading metadata and artwork for: " + filename);
      }
      Logger.Debug("DownloadMetaData@exit");

      // The result depends only on the XML existing on disk, whether it was written now or
      // earlier.
      if (File.Exists(metadataFilename))
        return metadataFilename;
      return null;
    }
    public IScreenPlugin GetUI(ScheduledRecording recording)
    {
      return null;
    }

    /// <summary>
    /// Replacing both lists keeps an index from an earlier search from being applied to new
    /// results.
    /// </summary>
    public IScreenPlugin GetUI(string fileOrFolder)
    {
      optionNames = new List<String>();
      optionSeriesIDs = new List<string>();

      // A trailing backslash is trimmed so the last segment is the folder name; for example,
      // "D:\TV\Show\" gives "Show".
      if (fileOrFolder.EndsWith("\\"))
        fileOrFolder = fileOrFolder.Substring(0, fileOrFolder.Length - 1);

      this.name = fileOrFolder.Substring(fileOrFolder.LastIndexOf("\\") + 1);
      // Only the .xml name is checked; the callback's other file names use the same folder and
      // name with a different suffix.
      if (!IsInShowsFolder(SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + name + ".xml"))
      {
        Logger.Debug("GetUI: name does not map into the shows folder: '" + name + "'");
        return null;
      }
      try
      {
        WebClient client = new WebClient();
        // OMDb title search in XML form; results are read from the /root/Movie elements.
        String url = OMDbURL() + "?r=XML&s=" + Uri.EscapeDataString(name);
        String result = client.DownloadString(url);
        Logger.Debug("DownloadMetaData@3");
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(result);
        XmlNodeList nodeList = doc.SelectNodes("/root/Movie");
        Logger.Debug("DownloadMetaData@4");
        if (nodeList != null)
        {
          Logger.Debug("DownloadMetaData@4.1");
          foreach (System.Xml.XmlNode node in nodeList)
          {
            Logger.Debug("DownloadMetaData@4.2: " + node.SelectSingleNode("Title").InnerText);
            // Title and ID are appended together for each node, which keeps the two lists aligned
            // by index.
            optionNames.Add(node.SelectSingleNode("Title").InnerText);
            optionSeriesIDs.Add(node.SelectSingleNode("imdbID").InnerText);

          }
        }
      }
      catch (Exception ex)
      {
        Logger.Debug("Unexpected error downloading metadata options for: " + name);
      }
      // Both "nothing found" and a failed request end here, with a message to the user and no
      // popup.
      if (optionNames.Count == 0)
      {
        PluginHelperFactory.GetPluginHelper().ShowMessage("No shows could be found matching: " + name);
        return null;
      }
      List<String> displayNames = new List<string>();
      foreach (String s in optionNames)
        displayNames.Add(s);


      // The popup receives its own copy of the titles, so the next GetUI call does not change the
      // rows it shows.
      IScreenPlugin popup = new TheTVDBShowSelectorPopup2(displayNames);
      // Registering this object is what routes the user's selection to PluginCallback below.
      popup.SetPluginCallback(this);

      return popup;
    }

    public bool HasUI()
    {
      return true;
    }

    
    #region IPluginCallback Members

    /// <summary>
    /// Only the "SelectListItem" command is handled; any other command is ignored.
    /// </summary>
    public void PluginCallback(object source, string command, object args)
    {
      if (command == "SelectListItem")
      {
        TheTVDBShowSelectorPopup2 p = (TheTVDBShowSelectorPopup2)source;
        // The row's "@index" value is used directly as the list index, which relies on the popup
        // keeping rows in the same order as optionNames.
        int index = (int)p.GetSelectedObject()["@index"];
        try
        {
          WebClient client = new WebClient();
          String showID = optionSeriesIDs[index];
          // Requests the chosen item by ID with the full plot, again as XML.
          String url = OMDbURL() + "?plot=full&r=XML&i=" + showID;
          Logger.Debug(url);
          String result = client.DownloadString(url);
          String logoFilename = SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + name + ".jpg";
          String metadataFilename = SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + name + ".xml";
          // Unlike the automatic paths, a manual choice always overwrites the existing metadata
          // file.
          File.WriteAllText(metadataFilename, result);

          XmlDocument doc = new XmlDocument();
          doc.LoadXml(result);

          //Download poster
          XmlNode posterNode = doc.SelectSingleNode("/Data/Series/poster");
          // A missing node is treated as an empty URL, which skips that image.
          String posterUrl = posterNode != null ? posterNode.InnerText : "";
          if (posterUrl.Length > 0)
          {
            string url2 = TheTVDBMetadataPlugin.LegacyURL() + "banners/" + posterUrl;
            string filename = SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + name + ".jpg";
            // A failed poster download is only logged, so the banner and fanart steps still run.
            try
            {
            client.DownloadFile(url2, filename);
            }
            catch (Exception ex)
            {
              Logger.Error("Unexpected error downloading poster: " + ex.ToString());

            }
            Logger.Debug("Downloaded artwork for: '" + name + "' from: " + url2);
          }

          XmlNode bannerNode = doc.SelectSingleNode("/Data/Series/banner");
          String backgroundUrl = bannerNode != null ? bannerNode.InnerText : "";
          if (backgroundUrl.Length > 0)
          {

            string artUrl = TheTVDBMetadataPlugin.LegacyURL() + "banners/" + backgroundUrl;
            string artFilename = SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + name + ".banner.jpg";
            // The banner runs in the background; the extra try adds a second layer on top of
            // Download's own catch.
            Task.Factory.StartNew(() =>
              {
                try
                {
                  Download(artUrl, artFilename);
                }
                catch (Exception exd)
                {
                  Logger.Error("Unexpected error downloading poster: " + exd.ToString());
                }
            });

            Logger.Debug("Downloaded artwork for: '" + name + "' from: " + artUrl);

          }

          XmlNode fanartNode = doc.SelectSingleNode("/Data/Series/fanart");
          String fanartUrl = fanartNode != null ? fanartNode.InnerText : "";
          if (fanartUrl.Length > 0)
          {
            Logger.Debug("Has fanart at: " + fanartUrl);
            string artUrl = TheTVDBMetadataPlugin.LegacyURL() + "banners/" + fanartUrl;
            string artFilename = SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + name + ".fanart.jpg";
            Logger.Debug("About to async request: " + artUrl);
            Task.Factory.StartNew(() =>
            {
              try
              {
                Download(artUrl, artFilename);
              }
              catch (Exception exd)
              {
                Logger.Error("Unexpected error downloading poster: " + exd.ToString());
              }
            });
          }


          // Listeners are notified as soon as the metadata is written, while banner and fanart
          // downloads may still be running.
          EventBus.GetInstance().Notify("RELOAD_METADATA",name);
  

        }
        catch (Exception ex) { }
        // This call runs after every selection, whether or not the fetch succeeded.
        PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
      }
    }
    #endregion

    #region IMetadataPlugin Members


    /// <summary>
    /// Both Search overloads return a new empty list, and Download(MetadataSearchResult) does
    /// nothing.
    /// </summary>
    public List<MetadataSearchResult> Search(ScheduledRecording recording)
    {
      return new List<MetadataSearchResult>();
    }

    public List<MetadataSearchResult> Search(string fileOrFolder) 
    {
      return new List<MetadataSearchResult>();
    }

    public void Download(MetadataSearchResult result)
    {

    }
     #endregion
    #endregion




  }
}
