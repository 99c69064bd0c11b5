/*
 * Looks up TV series on the legacy TheTVDB XML API by title and turns a matched series into
 * metadata. The result is either artwork URLs on a MetadataEntity, or a saved series XML plus
 * poster, banner, fanart and episode images under media\shows, named after the show. Lookups clean
 * the title, query GetSeries.php and match Series nodes by SeriesName, ignoring case. Search then
 * Download, and GetUI then PluginCallback, are two-step flows. The first step stores the show name
 * in the shared name field (GetUI also stores the candidate series IDs), so the second step must
 * follow on the same instance.
 */
using System;
using System.Linq;
using System.Net;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using NorveRix;
using TalneNia.Metadata;
using System.IO;
using System.Threading.Tasks;

// example of a metadata plugin
// all plugins must implement the IMetadataPlugin interface
namespace TalneNia
{
    /// <summary>
    /// Implements both the metadata plugin contract and the popup callback, so the show selector
    /// popup created in GetUI reports the user's choice back into PluginCallback on this same
    /// object.
    /// </summary>
    public class TheOldTVDBMetadataPlugin :  IMetadataPlugin, IPluginCallback
	{
        /// <summary>
        /// Returns the fixed provider name TheTVDB.
        /// </summary>
        public string GetName()
        {
            return "TheTVDB";
        }
        
        /// <summary>
        /// Fills entity from one Series node of a GetSeries.php result. It fetches the full series
        /// record (/all/en.xml, which also lists episodes) and copies the overview and artwork
        /// paths, each prefixed with LegacyURL() + banners/ to form an absolute URL. Only URLs are
        /// written and nothing is saved to disk. A field whose source element is empty keeps its
        /// previous value. A missing seriesid, banner or fanart element makes SelectSingleNode
        /// return null, and the InnerText access then throws into the caller's catch.
        /// </summary>
        private void PopulateEntity(WebClient client, MetadataEntity entity, XmlNode seriesNode)
        {
            String seriesID = seriesNode.SelectSingleNode("seriesid").InnerText;

            // get series info
            string url = TheTVDBMetadataPlugin.LegacyURL() + "api/YOUR_TVDB_API_KEY/series/" + seriesID + "/all/en.xml";
            string xml = client.DownloadString(url);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            // Overview is optional in the response; without it entity.overview is left as it was.
            XmlNode overviewNode = doc.SelectSingleNode("/Data/Series/Overview");
            if (overviewNode != null)
            {
                entity.overview = overviewNode.InnerText;
            }

            //
            // If we have a specific episode, find the episode-specific artwork:
            //
            if (entity.epgEvent.Episode > 0)
            {
                // The predicates use unquoted numbers, so the element text is compared
                // numerically. For example, season 3 episode 7 gives
                // Episode[SeasonNumber=3][EpisodeNumber=7]/filename, and the first such Episode's
                // filename is used.
                XmlNode episodeArtNode = doc.SelectSingleNode("/Data/Episode[SeasonNumber=" + entity.epgEvent.Season + "][EpisodeNumber=" + entity.epgEvent.Episode + "]/filename");
                if (episodeArtNode != null)
                {
                    string episodeArtURL = episodeArtNode.InnerText;
                    // An empty filename element means the episode has no artwork, so the URL is
                    // only built for non-empty text.
                    if (episodeArtURL != null && episodeArtURL.Length > 0)
                    {
                        entity.episodeArtURL = TheTVDBMetadataPlugin.LegacyURL() + "banners/" + episodeArtURL;
                    }
                }
            }

            // poster:
            if (doc.SelectSingleNode("/Data/Series/poster") != null)
            {
                // The poster element is checked for presence before reading; banner and fanart
                // below are read without that check.
                string posterUrl = doc.SelectSingleNode("/Data/Series/poster").InnerText;
                if (posterUrl.Length > 0)
                {
                    entity.posterURL = TheTVDBMetadataPlugin.LegacyURL() + "banners/" + posterUrl;
                }
            }

            // banner:
            string bannerUrl = doc.SelectSingleNode("/Data/Series/banner").InnerText;
            // An empty banner element leaves entity.bannerURL unchanged; the same holds for fanart
            // below.
            if (bannerUrl.Length > 0)
            {
                entity.bannerURL = TheTVDBMetadataPlugin.LegacyURL() + "banners/" + bannerUrl;
            }

            // fanart:
            string fanartUrl = doc.SelectSingleNode("/Data/Series/fanart").InnerText;
            if (fanartUrl.Length > 0)
            {
                entity.fanartURL = TheTVDBMetadataPlugin.LegacyURL() + "banners/" + fanartUrl;
            }
        }

        /// <summary>
        /// Resolves entity.epgEvent.Title to a TheTVDB series and fills entity in place. Returns
        /// true whenever the lookups complete without an exception, including when no series
        /// matched and entity is untouched. Returns false only after a logged exception. Matching
        /// runs in two passes: first an exact case-insensitive SeriesName match, then the first
        /// SeriesName that contains the cleaned title.
        /// </summary>
        public bool LookupMetadata(MetadataEntity entity)
        {
            try
            {
                string name = entity.epgEvent.Title;

                //
				// Remove common endings like (R), (S), (T) or (9), (15) etc (which are used to identify duplicate titles)
				//
                // (R), (S), (T):
                if (name.EndsWith("(R)"))
                {
                    // Strips the marker and the space before it. For 'Top Gear (R)', LastIndexOf
                    // finds the paren at index 9, Substring(0, 9) gives 'Top Gear ' and TrimEnd
                    // gives 'Top Gear'. The (R), (T) and (S) checks are separate ifs run in that
                    // order, so 'X (T) (R)' loses both markers.
                    name = name.Substring(0, name.LastIndexOf("(")).TrimEnd();
                }
                if (name.EndsWith("(T)"))
                {
                    name = name.Substring(0, name.LastIndexOf("(")).TrimEnd();
                }
                if (name.EndsWith("(S)"))
                {
                    name = name.Substring(0, name.LastIndexOf("(")).TrimEnd();
                }
                // (9), (19):
                else if (name.EndsWith(")"))
                {
                    // Only a one- or two-digit number in parentheses at the very end is removed:
                    // 'Show (15)' becomes 'Show', while 'Show (2012)' keeps its year because four
                    // digits do not match. This branch is skipped when (S) was just stripped.
                    if (Regex.IsMatch(name, @"\(\d{1,2}\)$"))
                    {
                        name = name.Substring(0, name.LastIndexOf("(")).TrimEnd();
                    }
                }

				//
				// Remove 'All New', because TheTVDB.com don't have it stored with that.. if we don't remove it
				//   we wont find info like posters and description etc.
				//
                if (name.StartsWith("All New "))
                {
                    // 'All New ' is eight characters long, so Substring(8) keeps the rest; 'All
                    // New Top Gear' becomes 'Top Gear'.
                    name = name.Substring(8);
                }

				//
				// Remove *, thats usually used for HD
				//
                if (name.EndsWith(" *"))
                {
                    // Drops the two-character ' *' suffix, leaving everything before the space.
                    name = name.Substring(0, name.Length - 2);
                }

                // The same client serves the search and the series-record download inside
                // PopulateEntity.
                WebClient client = new WebClient();
                // Uri.EscapeDataString percent-encodes the title, so spaces, ampersands and
                // similar characters arrive as one query value.
                string url = TheTVDBMetadataPlugin.LegacyURL() + "api/GetSeries.php?seriesname=" + Uri.EscapeDataString(name);
                
				// GO GO GO
				string xml = client.DownloadString(url);
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);

                // Each Series element is one candidate; an empty response yields an empty list, so
                // neither loop body runs.
                XmlNodeList seriesNodes = doc.SelectNodes("/Data/Series");
                if (seriesNodes != null)
                {
                    bool found = false;
                    foreach (XmlNode seriesNode in seriesNodes)
                    {
						// Perfect match!
                        if (seriesNode.SelectSingleNode("SeriesName").InnerText.ToLower() == name.ToLower())
                        {
                            // The fanart.tv lookup gets its own MetadataEntity built from the same
                            // filename, show name and EPG event. This keeps the background task
                            // and PopulateEntity from writing to one object at the same time; only
                            // landscapeURL is copied back afterwards.
                            Task fanartTVTask = null;
                            MetadataEntity fanartTVEntity = new MetadataEntity(entity.filename, entity.showname, entity.epgEvent);
                            if (seriesNode.SelectSingleNode("seriesid") != null)
                            {
                                String seriesID = seriesNode.SelectSingleNode("seriesid").InnerText;
                                // Started before PopulateEntity so the fanart.tv request overlaps
                                // the TheTVDB series download.
                                fanartTVTask = Task.Factory.StartNew(() =>
                                {
                                    FanArtTVHelper.LookupMetadata(seriesID, fanartTVEntity);
                                    Logger.Debug("Done fanart.tv lookup");
                                });
                            }

                            this.PopulateEntity(client, entity, seriesNode);

                            if (fanartTVTask != null)
                            {
                                // Wait 6 seconds.. 
                                if (fanartTVTask.Wait(6000))
                                {
                                    // Wait(6000) returns false after six seconds. In that case
                                    // landscapeURL is not copied, and the task keeps running in
                                    // the background with its result discarded.
                                    if (fanartTVEntity.landscapeURL != null)
                                    {
                                        entity.landscapeURL = fanartTVEntity.landscapeURL;
                                    }
                                }
                            }
                            
                            // Marks the exact match so the looser pass below is skipped; break
                            // keeps only the first exact match.
                            found = true;
                            break;
                        }
                    }
                    // Good enough match..
                    if (found == false)
                    {
                        // Fallback pass that takes the first series whose lowercased name contains
                        // the cleaned title, e.g. 'office' inside 'the office (us)'. If none
                        // contains it, entity stays unchanged and true is still returned.
                        foreach (XmlNode seriesNode in seriesNodes)
                        {
                            if (seriesNode.SelectSingleNode("SeriesName").InnerText.ToLower().Contains(name.ToLower()))
                            {
                                this.PopulateEntity(client, entity, seriesNode);
                                break;
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected error looking up metadata: " + e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Returns true only when DownloadFile completes. Any failure, whether a network or a file
        /// write error, is logged with the source URL and turned into false.
        /// </summary>
        public bool DownloadArtwork(string sourceURL, string filename)
        {
            WebClient client = new WebClient();
            try
            {
                client.DownloadFile(sourceURL, filename);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected error downloading artwork from " + sourceURL + "\r\n" + e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Ensures the show-level files exist for a scheduled recording, then returns the saved
        /// series XML path, or null when that file still does not exist. Only missing pieces are
        /// downloaded: the series XML, the poster (with banner and fanart alongside) and the
        /// episode thumbnail next to the recording. Every failure, including a rejected show name,
        /// is logged and swallowed. The return value reflects only whether the XML file exists
        /// afterwards.
        /// </summary>
        public string GetMetadataForRecording(ScheduledRecording scheduledRecording)
        {
			string name = scheduledRecording.Name;
			// posterFilename and jpgFilename use the raw recording name; jpgFilename holds the
			// .xml path of the saved series record.
			string posterFilename = SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + name + ".jpg";
			string jpgFilename = SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + name + ".xml";
			// The thumbnail sits beside the recording file, e.g. Show.ts becomes Show-thumb.jpg.
			string episodeFilename = scheduledRecording.Filename.Replace(".ts", "-thumb.jpg");

            Logger.Debug("DownloadMetaData: '" + scheduledRecording.Name + "'");
            try
            {
                // Rejects a name containing a path separator before any file is touched. The
                // ArgumentException lands in the outer catch, so the method then only returns the
                // XML path if that file already exists.
                CheckShowName(scheduledRecording.Name);
                Logger.Debug("DownloadMetaData@1");
                bool downloadPoster = false;
                try
                {
                    // This will catch both .jpg, .png, .jpeg and .gif :)
                    bool hasPoster = false;
                    string tempName = scheduledRecording.Name;
                    // A poster in any of these four formats counts as present, while a downloaded
                    // poster is always written to the .jpg path.
                    string[] imageExtensions = { ".jpg", ".png", ".jpeg", ".gif" };
                    foreach (string imageExtension in imageExtensions)
                    {
                        if (File.Exists(SettingsHelper.GetInstance().GetDataDirectory() + @"Media\Shows\" + tempName + imageExtension))
                        {
                            Logger.Debug("DownloadMetaData@already has poster");
                            hasPoster = true;
                            break;
                        }
                    }

                    if (hasPoster == false)
                    {
                        downloadPoster = true;
                    }
                }
                catch (Exception) { }

				bool downloadEpisodeThumb = false;
                try
                {
					// A thumbnail is wanted only when it is missing and the cached EPG details
					// name an episode above zero. If Parse throws, the empty catch leaves
					// downloadEpisodeThumb false.
					if (File.Exists(episodeFilename) == false)
                    {
						EPGEvent epgEvent = EPGEvent.Parse(scheduledRecording.CachedEventDetails);
						if (epgEvent.Episode > 0)
						{
							downloadEpisodeThumb = true;
						}
					}
                    else
                    {
                        Logger.Debug("DownloadMetaData@already already has episode thumb");
                    }
				}
                catch (Exception) { }

                Logger.Debug("DownloadMetaData@2");
                // Any missing piece triggers the remote lookup: the poster, the episode thumbnail
                // or the series XML.
                if (downloadPoster == true || downloadEpisodeThumb == true || File.Exists(jpgFilename) == false)
                {
                    Logger.Debug("DownloadMetaData@want to download to " + posterFilename);

                    //
                    // Remove common endings like (R), (S), (T)
				    //
                    if (name.EndsWith("(R)"))
                    {
                        // Same suffix cleanup as in LookupMetadata, without the 'All New ' and '
                        // *' rules. The cleaned name feeds only the banner and fanart file names
                        // and the log text below.
                        name = name.Substring(0, name.LastIndexOf("(")).TrimEnd();
                    }
                    if (name.EndsWith("(T)"))
                    {
                        name = name.Substring(0, name.LastIndexOf("(")).TrimEnd();
                    }
                    if (name.EndsWith("(S)"))
                    {
                        name = name.Substring(0, name.LastIndexOf("(")).TrimEnd();
                    }
                    else if (name.EndsWith(")"))
                    {
                        if (Regex.IsMatch(name, @"\(\d{1,2}\)$"))
                        {
                            name = name.Substring(0, name.LastIndexOf("(")).TrimEnd();
                        }
                    }

                    WebClient client = new WebClient();
                    // The search query and the exact-match test below both use the unmodified
                    // recording name.
                    string url = TheTVDBMetadataPlugin.LegacyURL() + "api/GetSeries.php?seriesname=" + Uri.EscapeDataString(scheduledRecording.Name);
                    string xml = client.DownloadString(url);
                    
                    Logger.Debug("DownloadMetaData@3");
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(xml);
                    XmlNodeList seriesNodes = doc.SelectNodes("/Data/Series");
                    Logger.Debug("DownloadMetaData@4");
                    if (seriesNodes != null)
                    {
                        Logger.Debug("DownloadMetaData@4.1");
                        foreach (XmlNode seriesNode in seriesNodes)
                        {
                            Logger.Debug("DownloadMetaData@4.2: " + seriesNode.SelectSingleNode("SeriesName").InnerText);
                            if (seriesNode.SelectSingleNode("SeriesName").InnerText.ToLower() == scheduledRecording.Name.ToLower())
                            {
                                String seriesID = seriesNode.SelectSingleNode("seriesid").InnerText;

                                // get series info (banner and poster)
                                url = TheTVDBMetadataPlugin.LegacyURL() + "api/YOUR_TVDB_API_KEY/series/" + seriesID + "/en.xml";
                                Logger.Debug("Requesting series info for: " + seriesID);
                                // The plain en.xml record is what gets saved; an existing XML file
                                // is not overwritten here.
                                xml = client.DownloadString(url);

                                // save the xml
                                if (File.Exists(jpgFilename) == false)
                                {
                                    System.IO.File.WriteAllText(jpgFilename, xml);
                                }

                                // When only the XML was missing, saving it is enough, and the loop
                                // ends without the larger /all/en.xml download.
                                if (downloadPoster == false && downloadEpisodeThumb == false)
                                {
                                    break;
                                }

                                // get series info
                                url = TheTVDBMetadataPlugin.LegacyURL() + "api/YOUR_TVDB_API_KEY/series/" + seriesID + "/all/en.xml";
                                // /all/en.xml also carries the Episode elements needed for the
                                // thumbnail lookup.
                                xml = client.DownloadString(url);
                                XmlDocument doc2 = new XmlDocument();
                                doc2.LoadXml(xml);
                                string posterUrl, bannerUrl;

                                // poster:
                                if (downloadPoster == true)
                                {
                                    if (doc2.SelectSingleNode("/Data/Series/poster") != null)
                                    {
                                        posterUrl = doc2.SelectSingleNode("/Data/Series/poster").InnerText;
                                        if (posterUrl.Length > 0)
                                        {
                                            url = TheTVDBMetadataPlugin.LegacyURL() + "banners/" + posterUrl;
                                            client.DownloadFile(url, posterFilename);
                                            Logger.Debug("Downloaded artwork for: '" + scheduledRecording.Name + "' from: " + url);
                                        }
                                    }

                                    // banner:
                                    bannerUrl = doc2.SelectSingleNode("/Data/Series/banner").InnerText;
                                    // Banner and fanart are fetched only together with a missing
                                    // poster. A missing banner or fanart element throws, and the
                                    // outer catch then ends the method, skipping the episode
                                    // thumbnail.
                                    if (bannerUrl.Length > 0)
                                    {
                                        url = TheTVDBMetadataPlugin.LegacyURL() + "banners/" + bannerUrl;
                                        String artFilenameFull = SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + name + ".banner.jpg";
                                        client.DownloadFile(url, artFilenameFull);
                                        Logger.Debug("Downloaded artwork for: '" + name + "' from: " + url);
                                    }

                                    // fanart:
                                    String fanartUrl = doc2.SelectSingleNode("/Data/Series/fanart").InnerText;
                                    if (fanartUrl.Length > 0)
                                    {
                                        String sourceUrl = TheTVDBMetadataPlugin.LegacyURL() + "banners/" + fanartUrl;
                                        String filename = SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + name + ".fanart.jpg";
                                        client.DownloadFile(sourceUrl, filename);
                                        Logger.Debug("Downloaded artwork for: '" + name + "' from: " + sourceUrl);
                                    }
                                }

                                if (downloadEpisodeThumb == true)
                                {
									EPGEvent epgEvent = EPGEvent.Parse(scheduledRecording.CachedEventDetails);
									// This predicate compares element text with quoted strings, so
									// the text must equal the number exactly as written; season 3
									// episode 7 matches SeasonNumber "3" and EpisodeNumber "7".
									String episodeNode = "/Data/Episode[SeasonNumber=\"" + epgEvent.Season + "\" and EpisodeNumber=\"" + epgEvent.Episode + "\"]";
									if (doc2.SelectSingleNode(episodeNode) != null)
									{
										string episodeArt = doc2.SelectSingleNode(episodeNode).SelectSingleNode("filename").InnerText;
										String g = TheTVDBMetadataPlugin.LegacyURL() + "banners/" + episodeArt;
										// Saves the episode image to episodeFilename, beside the
										// recording.
										client.DownloadFile(g, episodeFilename);
										Logger.Debug("Downloaded episode artwork for: '" + name + "' from: " + g);
									}
								}

                                // we found an exact match, so end
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                Logger.Debug("Unexpected error downloading metadata and artwork for: " + scheduledRecording.Filename);
            }
            Logger.Debug("DownloadMetaData@exit");

            // Returns the XML path whenever the file exists, whether it was saved now or by an
            // earlier run, even if artwork downloads failed.
            if (File.Exists(jpgFilename))
            {
                return jpgFilename;
            }
            return null;
        }

        /// <summary>
        /// Checks for DirectorySeparatorChar and AltDirectorySeparatorChar (backslash and slash on
        /// Windows), because names are joined straight into media\shows paths. For example, 'AC/DC
        /// Live' throws ArgumentException, and each caller's catch then skips its downloads.
        /// </summary>
        private static void CheckShowName(string showName)
        {
            // show files live directly in the shows folder, so a show name may not contain a folder
            if (showName.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) >= 0)
            {
                throw new ArgumentException("Show name contains a path separator: " + showName);
            }
        }

        /// <summary>
        /// Saves url to filename with a fresh WebClient and logs any failure at debug level without
        /// rethrowing. Callers cannot tell success from failure, and their own try/catch around
        /// this call never sees a download error.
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
		/// The EPG event is ignored; the lookup goes by the file name alone.
		/// </summary>
		public string GetMetadataForFile(string filename, NorveRix.EPGEvent epgEvent)
		{
			return GetMetadataForFile(filename);
		}

        /// <summary>
        /// Treats filename as the show name itself and joins it directly into media\shows paths. A
        /// lookup runs only when the poster or the series XML is missing. The XML is saved if
        /// absent, and background tasks start for a missing poster, banner and fanart. The tasks
        /// are not awaited, so the method can return before the images are written. It returns the
        /// XML path when that file exists, otherwise null.
        /// </summary>
        public string GetMetadataForFile(string filename)
        {
            string name = filename;
            string posterFilename = SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + name + ".jpg";
            string jpgFilename = SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + name + ".xml";
            Logger.Debug("GetMetadataForFile(2): '" + filename + "'");
            try
            {
                CheckShowName(name);
                if (File.Exists(posterFilename) == false || File.Exists(jpgFilename) == false)
                {
                    //
                    // Remove common endings like (R), (S), (T)
				    //

                    if (name.EndsWith("(R)"))
                    {
                        // An else-if chain, so only one trailing marker is removed: 'X (T) (R)'
                        // becomes 'X (T)'.
                        name = name.Substring(0, name.LastIndexOf("(")).TrimEnd();
                    }
                    else if (name.EndsWith("(S)"))
                    {
                        name = name.Substring(0, name.LastIndexOf("(")).TrimEnd();
                    }
                    else if (name.EndsWith("(T)"))
                    {
                        name = name.Substring(0, name.LastIndexOf("(")).TrimEnd();
                    }
                    else if (name.EndsWith(")"))
                    {
                        if (Regex.IsMatch(name, @"\(\d{1,2}\)$"))
                        {
                            name = name.Substring(0, name.LastIndexOf("(")).TrimEnd();
                        }
                    }

                    WebClient client = new WebClient();
                    // This query adds language=all, which the searches in LookupMetadata,
                    // GetMetadataForRecording and GetUI do not send.
                    string url = TheTVDBMetadataPlugin.LegacyURL() + "api/GetSeries.php?language=all&seriesname=" + Uri.EscapeDataString(name);
                    string xml = client.DownloadString(url);

                    Logger.Debug("GetMetadataForFile@3");
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(xml);
                    XmlNodeList seriesNodes = doc.SelectNodes("/Data/Series");
                    Logger.Debug("GetMetadataForFile@4");
                    if (seriesNodes != null)
                    {
                        Logger.Debug("GetMetadataForFile@4.1");
                        foreach (XmlNode seriesNode in seriesNodes)
                        {
                            Logger.Debug("GetMetadataForFile@4.2: " + seriesNode.SelectSingleNode("SeriesName").InnerText);
                            // Compared against the cleaned name, unlike GetMetadataForRecording,
                            // which uses the raw recording name.
                            if (seriesNode.SelectSingleNode("SeriesName").InnerText.ToLower() == name.ToLower())
                            {
                                String seriesID = seriesNode.SelectSingleNode("seriesid").InnerText;

                                // get series info (banner and poster)
                                url = TheTVDBMetadataPlugin.LegacyURL() + "api/YOUR_TVDB_API_KEY/series/" + seriesID + "/en.xml";
                                Logger.Debug("Requesting series info for: " + seriesID);
                                xml = client.DownloadString(url);

                                // save the xml
                                if (File.Exists(jpgFilename) == false)
                                {
                                    // Written only if absent, so a previously saved record is kept
                                    // as is.
                                    System.IO.File.WriteAllText(jpgFilename, xml);
                                }

                                XmlDocument doc2 = new XmlDocument();
                                doc2.LoadXml(xml);

                                // Each finished download task records its local file path on
                                // tempEntity.
                                MetadataEntity tempEntity = new MetadataEntity(name, name, null);
                                tempEntity.title = name;

                                List<Task> tasks = new List<Task>();

                                // poster:
                                if (File.Exists(posterFilename) == false)
                                {
                                    if (doc2.SelectSingleNode("/Data/Series/poster") != null)
                                    {
                                        string posterUrl = doc2.SelectSingleNode("/Data/Series/poster").InnerText;
                                        if (posterUrl.Length > 0)
                                        {
                                            // The poster task reuses the search client and can
                                            // throw inside the task. Banner and fanart go through
                                            // Download, which creates its own client and swallows
                                            // errors.
                                            tasks.Add(Task.Factory.StartNew(() =>
                                            {
                                                string url2 = TheTVDBMetadataPlugin.LegacyURL() + "banners/" + posterUrl;
                                                client.DownloadFile(url2, posterFilename);
                                                tempEntity.posterURL = posterFilename;
                                                Logger.Debug("Downloaded artwork for: '" + name + "' from: " + url2);
                                            }));
                                        }
                                    }
                                }

                                // banner:
                                string bannerUrl = doc2.SelectSingleNode("/Data/Series/banner").InnerText;
                                // Banner and fanart are each skipped when their file already
                                // exists, checked before the task starts.
                                if (bannerUrl.Length > 0)
                                {
                                    Logger.Debug("Has banner at: " + bannerUrl);
                                    String artUrl = TheTVDBMetadataPlugin.LegacyURL() + "banners/" + bannerUrl;
                                    String artFilename = SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + name + ".banner.jpg";
                                    if (File.Exists(artFilename) == false)
                                    {
                                        Logger.Debug("About to async request: " + artUrl);
                                        tasks.Add(Task.Factory.StartNew(() =>
                                        {
                                            Download(artUrl, artFilename);
                                            tempEntity.bannerURL = artFilename;
                                        }));
                                    }
                                }

                                // fanart:
                                string fanartUrl = doc2.SelectSingleNode("/Data/Series/fanart").InnerText;
                                if (fanartUrl.Length > 0)
                                {
                                    Logger.Debug("Has fanart at: " + fanartUrl);
                                    String artUrl = TheTVDBMetadataPlugin.LegacyURL() + "banners/" + fanartUrl;
                                    String artFilename = SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + name + ".fanart.jpg";
                                    if (File.Exists(artFilename) == false)
                                    {
                                        Logger.Debug("About to async request: " + artUrl);
                                        tasks.Add(Task.Factory.StartNew(() =>
                                        {
                                            Download(artUrl, artFilename);
                                            tempEntity.fanartURL = artFilename;
                                        }));
                                    }
                                }
                                // Stops after the first exact match; break runs right after the
                                // tasks start, not after they finish.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                Logger.Debug("Unexpected error downloading metadata and artwork for: " + filename);
            }
            Logger.Debug("DownloadMetaData@exit");

            if (File.Exists(jpgFilename))
            {
                return jpgFilename;
            }
            return null;
        }

        /// <summary>
        /// Parallel lists filled by GetUI. optionNames[i] is shown in the popup, and
        /// optionSeriesIDs[i] is the series ID used when row i is selected in PluginCallback.
        /// </summary>
        private List<String> optionNames = new List<String>();
        private List<String> optionSeriesIDs = new List<String>();
        /// <summary>
        /// Show name shared between the two steps of each interactive flow: Search or GetUI sets
        /// it, and Download or PluginCallback reads it to name the files. Calling Search or GetUI
        /// again before the second step replaces it.
        /// </summary>
        private String name = "";
        
        /// <summary>
        /// Recordings get no search results; the list is always empty.
        /// </summary>
        public List<MetadataSearchResult> Search(ScheduledRecording recording)
        {
            List<MetadataSearchResult> results = new List<MetadataSearchResult>();
            return results;
        }

        /// <summary>
        /// Takes the last segment of a file or folder path as the show name, stores it in the name
        /// field and returns one result per series in the search response. Each result carries its
        /// seriesid under the 'id' key for Download. For example, 'D:\TV\Top Gear (R)\' loses the
        /// trailing backslash, yields 'Top Gear (R)' and is cleaned to 'Top Gear'. On an error the
        /// list holds whatever was added before it, possibly nothing.
        /// </summary>
        public List<MetadataSearchResult> Search(String fileOrFolder)
        {
            List<MetadataSearchResult> results = new List<MetadataSearchResult>();

            if (fileOrFolder.EndsWith(@"\"))
            {
                fileOrFolder = fileOrFolder.Substring(0, fileOrFolder.Length - 1);
            }
            // LastIndexOf returns -1 when there is no backslash, so the +1 makes the whole string
            // the name.
            name = fileOrFolder.Substring(fileOrFolder.LastIndexOf('\\') + 1);

            //
			// Remove common endings like (R), (S), (T)
			//
            if (name.EndsWith("(R)"))
            {
                name = name.Substring(0, name.LastIndexOf("(")).TrimEnd();
            }
            else if (name.EndsWith("(S)"))
            {
                name = name.Substring(0, name.LastIndexOf("(")).TrimEnd();
            }
            else if (name.EndsWith("(T)"))
            {
                name = name.Substring(0, name.LastIndexOf("(")).TrimEnd();
            }
            else if (name.EndsWith(")"))
            {
                if (Regex.IsMatch(name, @"\(\d{1,2}\)$"))
                {
                    name = name.Substring(0, name.LastIndexOf("(")).TrimEnd();
                }
            }

            try
            {
                WebClient client = new WebClient();
                string url = TheTVDBMetadataPlugin.LegacyURL() + "api/GetSeries.php?language=all&seriesname=" + Uri.EscapeDataString(name);
                string xml = client.DownloadString(url);

                Logger.Debug("DownloadMetaData@3");
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                XmlNodeList seriesNodes = doc.SelectNodes("/Data/Series");
                Logger.Debug("DownloadMetaData@4");

                if (seriesNodes != null)
                {
                    Logger.Debug("DownloadMetaData@4.1");
                    foreach (XmlNode seriesNode in seriesNodes)
                    {
                        Logger.Debug("DownloadMetaData@4.2: " + seriesNode.SelectSingleNode("SeriesName").InnerText);

                        String seriesName = seriesNode.SelectSingleNode("SeriesName").InnerText;
                        String seriesID = seriesNode.SelectSingleNode("seriesid").InnerText;

                        // The series ID travels in the result's options table, keyed "id", which
                        // Download reads back.
                        Hashtable options = new Hashtable();
                        options["id"] = seriesID;
                        results.Add(new MetadataSearchResult(this, seriesName, options));
                    }
                }
            }
            catch (Exception)
            {
                Logger.Debug("Unexpected error downloading metadata options for: " + name);
            }

            return results;
        }

        /// <summary>
        /// Second step after Search. Fetches the chosen series record, saves it as the name's .xml
        /// (replacing any existing file) and downloads poster, banner and fanart in parallel. After
        /// waiting up to 10 seconds, it writes the name's -catalog.xml from the entity and raises
        /// RELOAD_METADATA with the name. The name comes from the last Search on this instance. An
        /// exception before the catalog step ends the method silently with no catalog and no
        /// notification; causes include a rejected name or a missing poster, banner or fanart
        /// element.
        /// </summary>
        public void Download(MetadataSearchResult result)
        {
            try
            {
                String seriesID = (String)result.args["id"];
                CheckShowName(name);

                String url = TheTVDBMetadataPlugin.LegacyURL() + "api/YOUR_TVDB_API_KEY/series/" + seriesID + "/en.xml";
                Logger.Debug("Requesting series info for: " + seriesID);

                WebClient client = new WebClient();
                String xml = client.DownloadString(url);

                string imageFilename = SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + name + ".jpg";

                // save the xml
                System.IO.File.WriteAllText(SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + name + ".xml", xml);

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                List<Task> tasks = new List<Task>();

                // The download tasks set the entity's posterURL, bannerURL and fanartURL to local
                // file paths, so the catalog reflects whatever had been set when the wait ended.
                MetadataEntity entity = new MetadataEntity(name, name, null);

                // http://thetvdb.com/banners/posters/164451-1.jpg
                String posterUrl = doc.SelectSingleNode("/Data/Series/poster").InnerText;
                if (posterUrl.Length > 0)
                {
                    String artUrl = TheTVDBMetadataPlugin.LegacyURL() + "banners/" + posterUrl;
                    String artFilename = SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + name + ".jpg";
                    // The poster task uses this method's client. Banner and fanart use Download,
                    // which swallows its own failures, so bannerURL and fanartURL are set even
                    // when that download failed.
                    tasks.Add(Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            client.DownloadFile(artUrl, artFilename);
                            entity.posterURL = artFilename;
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Unexpected error downloading poster: " + ex.ToString());
                        }
                    }));
                    // Logged as soon as the task is started, before the file is actually written.
                    Logger.Debug("Downloaded artwork for: '" + name + "' from: " + artUrl);
                }

                // http://thetvdb.com/banners/graphical/260792-g.jpg
                String bannerUrl = doc.SelectSingleNode("/Data/Series/banner").InnerText;
                if (bannerUrl.Length > 0)
                {
                    String artUrl = TheTVDBMetadataPlugin.LegacyURL() + "banners/" + bannerUrl;
                    String artFilename = SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + name + ".banner.jpg";
                    tasks.Add(Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            Download(artUrl, artFilename);
                            entity.bannerURL = artFilename;
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Unexpected error downloading poster: " + ex.ToString());
                        }
                    }));
                    Logger.Debug("Downloaded artwork for: '" + name + "' from: " + artUrl);
                }

                // http://thetvdb.com/banners/fanart/original/84240-2.jpg
                String fanartUrl = doc.SelectSingleNode("/Data/Series/fanart").InnerText;
                if (fanartUrl.Length > 0)
                {
                    Logger.Debug("Has fanart at: " + fanartUrl);
                    String artUrl = TheTVDBMetadataPlugin.LegacyURL() + "banners/" + fanartUrl;
                    String artFilename = SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + name + ".fanart.jpg";
                    Logger.Debug("About to async request: " + artUrl);
                    tasks.Add(Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            Download(artUrl, artFilename);
                            entity.fanartURL = artFilename;
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Unexpected error downloading poster: " + ex.ToString());
                        }
                    }));
                }

                // Wait for all downloads to end:
                Task.WaitAll(tasks.ToArray(), 10000);

                // WaitAll above gives up after 10 seconds without cancelling anything. A task
                // still running keeps downloading and may set its entity field after the catalog
                // below is written.
                String metadataFolder = SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\";

                // Save catalog-file
                String catalogFileName = metadataFolder + name + "-catalog.xml";
                // The catalog file sits next to the other show files, e.g. 'Top Gear-catalog.xml'
                // for the name 'Top Gear'.
                MetadataManager.GetInstance().WriteCatalog(catalogFileName, entity, new List<string>());

                // Update parent screen, and notify new metadata.
                EventBus.GetInstance().Notify("RELOAD_METADATA", name);
            }
            catch (Exception ex)
            {
                // the downloading failed for way or another, but the show did get identified
            }
            return;
        }

        /// <summary>
        /// Recordings have no selection UI; returns null.
        /// </summary>
        public IScreenPlugin GetUI(ScheduledRecording recording)
        {
            return null;
        }
        
        /// <summary>
        /// First step of the interactive flow. Stores the last path segment as name, without the
        /// suffix cleanup that Search applies, then searches TheTVDB and fills the parallel option
        /// lists in response order. With no candidates, including after a failed request, it shows
        /// a message and returns null. Otherwise it returns a selector popup listing the names,
        /// with this object registered to receive the selection.
        /// </summary>
        public IScreenPlugin GetUI(String fileOrFolder)
        {
            // The lists are replaced rather than appended to, so indexes from an earlier popup
            // never mix with the new candidates.
            optionNames = new List<String>();
            optionSeriesIDs = new List<String>();

            if (fileOrFolder.EndsWith(@"\"))
            {
                fileOrFolder = fileOrFolder.Substring(0, fileOrFolder.Length - 1);
            }
            name = fileOrFolder.Substring(fileOrFolder.LastIndexOf('\\') + 1);
            try
            {
                WebClient client = new WebClient();
                string url = TheTVDBMetadataPlugin.LegacyURL() + "api/GetSeries.php?seriesname=" + Uri.EscapeDataString(name);
                string xml = client.DownloadString(url);

                Logger.Debug("DownloadMetaData@3");
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                XmlNodeList seriesNodes = doc.SelectNodes("/Data/Series");
                Logger.Debug("DownloadMetaData@4");

                if (seriesNodes != null)
                {
                    Logger.Debug("DownloadMetaData@4.1");
                    foreach (XmlNode seriesNode in seriesNodes)
                    {
                        Logger.Debug("DownloadMetaData@4.2: " + seriesNode.SelectSingleNode("SeriesName").InnerText);
                        optionNames.Add(seriesNode.SelectSingleNode("SeriesName").InnerText);
                        optionSeriesIDs.Add(seriesNode.SelectSingleNode("seriesid").InnerText);
                    }
                }
            }
            catch (Exception)
            {
                Logger.Debug("Unexpected error downloading metadata options for: " + name);
            }

            if (optionNames.Count == 0)
            {
                // Display info to user if nothing was found
                PluginHelperFactory.GetPluginHelper().ShowMessage("No shows could be found matching: " + name);
                return null;
            }
            else
            {
                // The foreach variable hides the name field only inside this loop; the field keeps
                // the show name for PluginCallback.
                List<String> list = new List<String>();
                foreach (String name in optionNames)
                {
                    list.Add(name);
                }
                TheTVDBShowSelectorPopup2 popup = new TheTVDBShowSelectorPopup2(list);
                popup.SetPluginCallback(this);
                return popup;
            }
        }
        
        /// <summary>
        /// Tells the host this plugin offers a selection popup through GetUI.
        /// </summary>
        public bool HasUI()
        {
            return true;
        }

        public void PluginCallback(Object source, String command, Object args)
        {
            if (command == "SelectListItem")
            {
                var selectedData = ((TheTVDBShowSelectorPopup2)source).GetSelectedObject();
                // The cast sits outside the try, so a missing or non-int '@index' throws out of
                // the callback and ActivatePopup is not reached.
                int index = (int)selectedData["@index"];

                try
                {
                    // An index past the end of the list throws ArgumentOutOfRangeException, which
                    // the catch below swallows.
                    String seriesID = (String)this.optionSeriesIDs[index];
                    CheckShowName(name);

                    string url = TheTVDBMetadataPlugin.LegacyURL() + "api/YOUR_TVDB_API_KEY/series/" + seriesID + "/en.xml";
                    Logger.Debug("Requesting series info for: " + seriesID);

                    WebClient client = new WebClient();
                    String xml = client.DownloadString(url);

                    string imageFilename = SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + name + ".jpg";

                    // save the xml
                    System.IO.File.WriteAllText(SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + name + ".xml", xml);

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(xml);

                    // poster:
                    String posterUrl = doc.SelectSingleNode("/Data/Series/poster").InnerText;
                    if (posterUrl.Length > 0)
                    {
                        String artUrl = TheTVDBMetadataPlugin.LegacyURL() + "banners/" + posterUrl;
                        String artFilename = SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + name + ".jpg";
                        try
                        {
                            // A poster failure is logged here, so the banner and fanart are still
                            // attempted.
                            client.DownloadFile(artUrl, artFilename);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Unexpected error downloading poster: " + ex.ToString());
                        }
                        Logger.Debug("Downloaded artwork for: '" + name + "' from: " + artUrl);
                    }

                    // banner:
                    String bannerUrl = doc.SelectSingleNode("/Data/Series/banner").InnerText;
                    if (bannerUrl.Length > 0)
                    {
                        String artUrl = TheTVDBMetadataPlugin.LegacyURL() + "banners/" + bannerUrl;
                        String artFilename = SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + name + ".banner.jpg";
                        // Not awaited, so RELOAD_METADATA below can fire before the banner and
                        // fanart files exist.
                        Task.Factory.StartNew(() =>
                        {
                            try
                            {
                                Download(artUrl, artFilename);
                            }
                            catch (Exception ex)
                            {
                                Logger.Error("Unexpected error downloading poster: " + ex.ToString());
                            }
                        });
                        Logger.Debug("Downloaded artwork for: '" + name + "' from: " + artUrl);
                    }

                    // fanart:
                    String fanartUrl = doc.SelectSingleNode("/Data/Series/fanart").InnerText;
                    if (fanartUrl.Length > 0)
                    {
                        Logger.Debug("Has fanart at: " + fanartUrl);
                        String artUrl = TheTVDBMetadataPlugin.LegacyURL() + "banners/" + fanartUrl;
                        String artFilename = SettingsHelper.GetInstance().GetDataDirectory() + "media\\shows\\" + name + ".fanart.jpg";
                        Logger.Debug("About to async request: " + artUrl);
                        Task.Factory.StartNew(() =>
                        {
                            try
                            {
                                Download(artUrl, artFilename);
                            }
                            catch (Exception ex)
                            {
                                Logger.Error("Unexpected error downloading poster: " + ex.ToString());
                            }
                        });
                    }

                    EventBus.GetInstance().Notify("RELOAD_METADATA", name);
                }
                catch (Exception ex)
                {
                    // the downloading failed for way or another, but the show did get identified
                }

                // Runs after both success and failure of the download steps above.
                PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
            }
        }
    }
}
