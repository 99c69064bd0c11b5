/*
 * Looks up TV show metadata and artwork, mainly from the TVMaze JSON API and, for file lookups,
 * from TheTVDB's legacy XML API, and stores the results in MetadataEntity objects and files under
 * the data directories. Guide titles are normalised first by stripping trailing markers such as
 * "(R)", season numbers, years, country suffixes and a leading "All New ". LookupMetadata runs
 * parallel searches, picks one show id through a chain of match rules, then fills images through
 * PopulateEntity while a fanart.tv lookup runs alongside. Search records the raw title in the name
 * field, and Download later uses that field to name the poster, banner, fanart and catalog files,
 * so those names come from the most recent Search call. Most failures are logged and swallowed, so
 * callers get null, false, empty or partly filled results rather than exceptions.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using NorveRix;

namespace TalneNia
{
	/// <summary>
	/// One instance keeps TheTVDB token state and the last searched title across calls; both are
	/// plain fields with no locking.
	/// </summary>
	public class TVMazeMetadataPlugin : IMetadataPlugin
	{
		List<string> optionNames = new List<string>();
		List<string> optionSeriesIDs = new List<string>();
		/// <summary>
		/// TheTVDB session token from the login or refresh call; null means RefreshToken must log
		/// in again.
		/// </summary>
		string token;
		/// <summary>
		/// Title of the EPG event last passed to Search, before any stripping; Download uses it as
		/// the base of its file names and as the reload notification argument, and it stays empty
		/// until Search runs.
		/// </summary>
		string name = "";
		/// <summary>
		/// When the current token was obtained; MinValue until the first successful login.
		/// </summary>
		DateTime tokenAllocationTime = DateTime.MinValue;

		// The service addresses are settings, so a run can point them at a stand-in.
		static string ApiURL()
		{
			// The default ends with a slash because callers append paths such as
			// "shows/123/images" directly.
			return SettingsHelper.GetInstance().GetSetting("/Settings/General/TVMazeURL", "http://api.tvmaze.com/");
		}

		/// <summary>
		/// Base address for the "login" and "refresh_token" calls, which are appended with no
		/// separator, so a configured value needs its trailing slash.
		/// </summary>
		static string LoginURL()
		{
			return SettingsHelper.GetInstance().GetSetting("/Settings/General/TheTVDBLoginURL", "https://api.thetvdb.com/");
		}
		
		public string Name
		{
			get => GetName();
		}
		
		/// <summary>
		/// Name simply returns this fixed value.
		/// </summary>
		public String GetName()
		{
			return "TVMAZE";
		}

		/// <summary>
		/// Only looks up the shared service point for the URI and logs its connection limit;
		/// nothing is changed.
		/// </summary>
		private static void ConfigureServicePoint(Uri uri)
		{
			ServicePoint servicePoint = ServicePointManager.FindServicePoint(uri);
			Logger.Debug("connection limit: " + servicePoint.ConnectionLimit);
		}
        
		/// <summary>
		/// Posts body as JSON and returns the response text. On an HTTP error status the error
		/// response body is returned instead, so a non-null result does not mean success; any other
		/// failure gives null.
		/// </summary>
		private string DoPOSTRequest(string url, string token, string body)
		{
			string result = null;
			try
			{
				var request = (HttpWebRequest)WebRequest.Create(url);
				request.Accept = "application/json";
				request.ContentType =  "application/json";
				request.Method = "POST";
				request.AutomaticDecompression = System.Net.DecompressionMethods.GZip;
				if (token != null)
				{
					// POST sends the token in a header named "token", while DoGETRequest sends it
					// as an Authorization Bearer header.
					request.Headers["token"] = token;
				}

				try
				{
					// The request body has to be written and the stream closed before GetResponse
					// is called, because the request is only sent once its body is complete.
					using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
					{
						string json = body;
						writer.Write(json);
						writer.Flush();
						writer.Close();

						using(StreamReader reader = new StreamReader(request.GetResponse().GetResponseStream()))
						{
							result = reader.ReadToEnd();      
						}
					}
				}
				catch (WebException ex)
				{
					// A null token marks the login call, which gets an extra error line naming
					// TheTVDB.
					if (token == null)
					{
						Logger.Error("Unexpected error doing TheTVDB call: " + ex.ToString());
					}
					Logger.Error(ex.ToString());
					// If no HTTP response arrived at all (for example a name lookup failure),
					// ex.Response is null, so this throws into the outer catch and result stays
					// null.
					using(StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
					{
						result = reader.ReadToEnd();      
						Logger.Error(result);
					}
				}
			}
			catch (Exception ex2)
			{
				Logger.Error(ex2.ToString());
			}
			return result;
		}

		/// <summary>
		/// Same contract as DoPOSTRequest: it returns the body of a success or error response, and
		/// null, with nothing logged, for any other failure. Callers do their parsing inside try
		/// blocks.
		/// </summary>
		private string DoGETRequest(string url, string token)
		{
			string result = null;
			try
			{
				var request = (HttpWebRequest)WebRequest.Create(url);
				request.Accept = "application/json";
				request.ContentType =  "application/json";
				request.Method = "GET";
				request.AutomaticDecompression = System.Net.DecompressionMethods.GZip;
				if (token != null)
				{
					request.Headers["Authorization"] = "Bearer " + token;
				}

				try
				{
					using(StreamReader reader = new StreamReader(request.GetResponse().GetResponseStream()))
					{
						result = reader.ReadToEnd();      
					}
				}
				catch (WebException ex)
				{
					// Error status bodies are returned just like successful ones, which is why
					// RefreshToken also checks the text for "Error".
					using(StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
					{
						result = reader.ReadToEnd();      
					}
				}
			}
			catch (Exception)
			{
			}
			return result;
		}

		/// <summary>
		/// Makes sure token holds a usable TheTVDB token. A token older than 23 hours is refreshed
		/// first; if the refresh fails, the token is cleared so the login block below runs in the
		/// same call.
		/// </summary>
		private void RefreshToken()
		{
			if (token != null)
			{
				// Example: a token obtained at 08:00 is refreshed on any call after 07:00 the next
				// day.
				if (tokenAllocationTime.AddHours(23) < DateTime.Now)
				{
					string refreshTokenURL = LoginURL() + "refresh_token";
					string data = DoGETRequest(refreshTokenURL, token);
					if (data != null && data != "" && !data.Contains("Error"))
					{
						Newtonsoft.Json.Linq.JObject account = Newtonsoft.Json.Linq.JObject.Parse(data);
						token = (string)account["token"];
						tokenAllocationTime = DateTime.Now;
					}
					else
					{
						// Clearing the token here makes the following login branch run straight
						// away.
						token = null;
					}
				}
			}
			// Also the path taken on the very first call, since token starts null.
			if (token == null)
			{
				string loginURL = LoginURL() + "login";
				string auth = "{\"apikey\": \"THETVDB_API_KEY\"}";
				string result = DoPOSTRequest(loginURL, null, auth);
				// A null or empty login result leaves token null, so the next call tries to log in
				// again.
				if (result != null && result != "")
				{
					Newtonsoft.Json.Linq.JObject account = Newtonsoft.Json.Linq.JObject.Parse(result);
					token = (string)account["token"];
					tokenAllocationTime = DateTime.Now;

				}
			}	
		}

		/// <summary>
		/// Fills entity.fanartURL and entity.posterURL from the show's TVMaze images, and reads
		/// season data in parallel. WaitAll gives up after 10 seconds without cancelling anything,
		/// so a slow task can still write to entity after this method returns.
		/// </summary>
		void PopulateEntity(MetadataEntity entity, int showID)
		{
			var tasks = new List<System.Threading.Tasks.Task>() {
				System.Threading.Tasks.Task.Factory.StartNew(() => {
					try
					{
						//show image url pattern
						//http://static.tvmaze.com/uploads/images/original_untouched/18/46477.jpg

						string imagesURL = ApiURL() + "shows/" + showID.ToString() + "/images";
						string data = DoGETRequest(imagesURL, null);
						var images = Newtonsoft.Json.Linq.JArray.Parse(data);
						// Images are applied in response order, so when several background or main
						// images exist, the last one wins.
						foreach (Newtonsoft.Json.Linq.JObject obj in images)
						{
							//{
							//    "id": 29650046,
							//    "type": "poster",
							//    "main": false,
							//    "resolutions": {
							//      "original": {
							//        "url": "http://static.tvmaze.com/uploads/images/original_untouched/52/131779.jpg",
							//        "width": 500,
							//        "height": 559
							//      },
							//      "medium": {
							//        "url": "http://static.tvmaze.com/uploads/images/medium_portrait/52/131779.jpg",
							//        "width": 179,
							//        "height": 200
							//      }
							//    }
							//  }
							string type = (string)obj["type"];
							// The bool cast throws if "main" is missing or null; the outer catch
							// then ends the whole loop.
							bool main = (bool)obj["main"];
							Newtonsoft.Json.Linq.JObject resolutions = (Newtonsoft.Json.Linq.JObject)obj["resolutions"];
							// Backgrounds take the "original" resolution and become fanart; any
							// other image flagged main takes the "medium" resolution and becomes
							// the poster.
							if (type == "background")
							{
								var version = (Newtonsoft.Json.Linq.JObject)resolutions["original"];
								if (version != null)
								{
									string url = (string)version["url"];
									entity.fanartURL = url;
								}
							}
							else if (main == true)
							{
								var version = (Newtonsoft.Json.Linq.JObject)resolutions["medium"];
								if (version != null)
								{
									string url = (string)version["url"];
									entity.posterURL = url;
								}
							}
						}
					}
					catch (Exception ex2)
					{
						Logger.Error("Unexpected error downloading summary: " + ex2.ToString());
					}
				}),
				System.Threading.Tasks.Task.Factory.StartNew(() => {
					try
					{
						//episode image pattern
						//http://static.tvmaze.com/uploads/images/original_untouched/52/131779.jpg

						string each = ApiURL() + "shows/" + showID.ToString() + "/seasons";
						// Requests the show's season list.
						string data21 = DoGETRequest(each, null);
						var seasons = Newtonsoft.Json.Linq.JArray.Parse(data21);
						foreach (Newtonsoft.Json.Linq.JObject season in seasons)
						{
							// The loop stops at the first season whose image has a medium entry; a
							// season without an image throws here, and the empty catch moves on to
							// the next one.
							try
							{
								var image = (Newtonsoft.Json.Linq.JObject)season["image"];
								string url = (string)image["medium"];
								break;
							}
							catch (Exception)
							{

							}
						}
					}
					catch (Exception ex2)
					{
						Logger.Error("Unexpected error downloading episodes: " + ex2.ToString());
					}
					// Logged even when the request or parsing failed.
					Logger.Debug("got season info");
				})
			};
			// Waits at most 10000 ms for both tasks together.
			System.Threading.Tasks.Task.WaitAll(tasks.ToArray(), 10000);
		}

		/// <summary>
		/// Normalises the event title, searches TVMaze for it, picks a show id, then fills images,
		/// landscape art and description into entity. It returns true whenever no exception
		/// escapes, even when no show matched; false means an exception reached the outer catch.
		/// </summary>
		public bool LookupMetadata(MetadataEntity entity)
		{
			try
			{
				DateTime airDate = entity.epgEvent.OriginalAirDate;
				// Years of 1900 or earlier are treated as a missing air date.
				if (airDate.Year > 1900)
				{
					airDate = entity.epgEvent.OriginalAirDate;
					airDate = airDate.ToLocalTime();
					int year = airDate.Year;
				}
				string showName = entity.epgEvent.Title;
				
				//strip R classification
				if (showName.EndsWith("(R)"))
				{
					// TrimEnd with an empty array trims whitespace, so "Futurama (R)" becomes
					// "Futurama".
					showName = showName.Substring(0, showName.LastIndexOf("(")).TrimEnd(new char[] {});
				}
				//strip T type
				if (showName.EndsWith("(T)"))
				{
					showName = showName.Substring(0, showName.LastIndexOf("(")).TrimEnd(new char[] {});
				}
				//strip S season number from recorded
				if (showName.EndsWith("(S)"))
				{
					showName = showName.Substring(0, showName.LastIndexOf("(")).TrimEnd(new char[] {});
				}
				else if (showName.EndsWith(")"))
				{
					// A one or two digit number is stripped, for example "Show (3)" becomes
					// "Show"; a four digit year, as in "Show (2019)", is stripped by the next
					// branch.
					if (System.Text.RegularExpressions.Regex.IsMatch(showName, @"\(\d{1,2}\)$"))
					{
						showName = showName.Substring(0, showName.LastIndexOf("(")).TrimEnd(new char[] {});
					}
					else if (System.Text.RegularExpressions.Regex.IsMatch(showName, @"\((?<year>\d{4})\)$"))
					{
						string year = Regex.Match(showName, @"\((?<year>\d{4})\)$").Groups["year"].Value;
						int showYear = 0;
						if (year != "")
						{
							showYear = int.Parse(year);
						}
						showName = showName.Substring(0, showName.LastIndexOf("(")).TrimEnd(new char[] {});
					}
				}
				if (showName.EndsWith("(encore)"))
				{
					// The cut is at the last space, so "Show (encore)" becomes "Show".
					showName = showName.Substring(0, showName.LastIndexOf(" ")).TrimEnd(new char[] {});
				}
				else if (showName.EndsWith("(omnibus)"))
				{
					showName = showName.Substring(0, showName.LastIndexOf(" ")).TrimEnd(new char[] {});
				}
				// Keeps the name with any country suffix so it can be used as a second search
				// string.
				string unstrippedName = showName;
				string countryCode = null;
				// The country suffix is removed from the name and remembered as a code, for
				// example "Shameless UK" becomes "Shameless" with "GB".
				if (showName.EndsWith(" UK"))
				{
					showName = showName.Substring(0, showName.LastIndexOf(" ")).TrimEnd(new char[] {});
					countryCode = "GB";
				}
				else if (showName.EndsWith(" USA"))
				{
					showName = showName.Substring(0, showName.LastIndexOf(" ")).TrimEnd(new char[] {});
					countryCode = "USA";
				}
				else if (showName.EndsWith(" Australia"))
				{
					showName = showName.Substring(0, showName.LastIndexOf(" ")).TrimEnd(new char[] {});
					countryCode = "AU";
				}
				else if (showName.EndsWith(" NZ"))
				{
					showName = showName.Substring(0, showName.LastIndexOf(" ")).TrimEnd(new char[] {});
					countryCode = "NZ";
				}
				if (showName.StartsWith("All New "))
				{
					// 8 is the length of "All New ".
					showName = showName.Substring(8);
				}
				if (showName.EndsWith(" *"))
				{
					showName = showName.Substring(0, showName.Length - 2);
				}
				//some show names have colons:
				if (showName.EndsWith(":"))
				{
					showName = showName.Substring(0, showName.Length - 1);
				}

				//looks like we have to perform multiple lookups 
				//because the results from tvmaze are prioritized by show score
				//and not name match score. e.g. Futurama, will return "Legacies" first
				//because it has a higher score, despite being a worst name match:
				var searchStrings = new List<string>();
				// For "Shameless UK" the searches are "Shameless" and "Shameless UK"; when no
				// country suffix was stripped, only one search runs.
				searchStrings.Add(showName);
				if (showName != unstrippedName)
				{
					searchStrings.Add(unstrippedName);
				}

				// thetvdbLookup maps a TVMaze show id to its TheTVDB id, showDescriptions maps a
				// show id to its summary, and matches maps each title, plus a "title (country
				// code)" form, to the first show id seen with it.
				Dictionary<int, int> thetvdbLookup = new Dictionary<int, int>();
				Dictionary<int, string> showDescriptions = new Dictionary<int, string>();
				var tasks = new List<System.Threading.Tasks.Task>();
				Dictionary<string, int> matches = new Dictionary<string, int>();
				string firstMatch = null;
				foreach (var searchString in searchStrings)
				{
					// One task per search string; the shared dictionaries are changed only under a
					// lock. firstMatch is the first title any task reaches, so with two searches
					// the one that wins depends on timing.
					var task = System.Threading.Tasks.Task.Factory.StartNew(() => {
						string searchURL = ApiURL() + "search/shows?q=" + Uri.EscapeDataString(searchString);
						Logger.Verbose(searchURL);
						string data = DoGETRequest(searchURL, null);
						// If the request failed and data is null, Parse throws; WaitAll then
						// rethrows it and the outer catch makes the method return false.
						var shows = Newtonsoft.Json.Linq.JArray.Parse(data);
						if (shows != null)
						{
							foreach (Newtonsoft.Json.Linq.JObject result in shows)
							{
								var show = (Newtonsoft.Json.Linq.JObject)result["show"];
								int id = (int)show["id"];
								string title = (string)show["name"];

								var externals = (Newtonsoft.Json.Linq.JObject)show["externals"];
								if (externals != null)
								{
									try
									{
										// The int cast throws when the show has no TheTVDB id, and
										// the empty catch then leaves no entry.
										int thetvdb = (int)externals["thetvdb"];
										lock(thetvdbLookup)
										{
											thetvdbLookup[id] = thetvdb;
										}
									}
									catch (Exception)
									{
									}
								}
								if (firstMatch == null)
								{
									firstMatch = title;
								}
								lock(matches)
								{
									// Only the first id seen for a title is kept, and a
									// description is stored only for that id. Simple tags are
									// removed, so "<p><b>Great</b> show</p>" becomes "Great show".
									if (!matches.ContainsKey(title))
									{
										matches[title] = id;
										try
										{
											string description = (string)show["summary"];
											if (description != null)
											{
												description = description.Replace("<b>", "");
												description = description.Replace("</b>", "");
												description = description.Replace("<p>", "");
												description = description.Replace("</p>", "");
												showDescriptions[id] = description;
											}
										}
										catch (Exception)
										{
										}
									}
									try
									{
										// Shows with no network (or no country) throw here and
										// simply get no country-suffixed key. With a network
										// country code of "GB", "Shameless" also gets the key
										// "Shameless (GB)", which matches the expected form built
										// below for "Shameless UK".
										var network = (Newtonsoft.Json.Linq.JObject)show["network"];
										var country = (Newtonsoft.Json.Linq.JObject)network["country"];
										string networkCountryCode = (string)country["code"];
										string title2 = title + " (" + networkCountryCode + ")";
										if (!matches.ContainsKey(title2))
										{
											matches[title2] = id;
										}
									}
									catch (Exception)
									{
									}
								}
							}
						}
					});
					tasks.Add(task);
				}
				// Waits for the searches with no timeout.
				System.Threading.Tasks.Task.WaitAll(tasks.ToArray());

				//now lets see what we came up with:
				int showID = 0;
				// Match rules are tried in order until one sets showID: country-qualified title,
				// exact title, title ignoring case and symbols, "The " prefix, then the first
				// result seen. A show id of 0 means no match yet.
				if (countryCode != null)
				{
					foreach (string title in matches.Keys)
					{
						string expected = showName + " (" + countryCode + ")";
						// IgnoreSymbols ignores punctuation and spaces, so "Mrs. Brown's Boys
						// (GB)" matches "Mrs Browns Boys (GB)".
						if (String.Compare(title, expected, System.Globalization.CultureInfo.CurrentCulture,System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreSymbols) == 0)
						{
							showID = matches[title];
							break;
						}
					}
				}
				if (showID == 0)
				{
					//lets see if there was an exact title match:
					foreach (string title in matches.Keys)
					{
						// Ordinal and case-sensitive comparison.
						if (title == showName)
						{
							showID = matches[title];
							break;
						}
					}
				}
				if (showID == 0)
				{
					//no exact match, lets try ignoring case and symbols:
					foreach (string title in matches.Keys)
					{
						if (String.Compare(title, showName, System.Globalization.CultureInfo.CurrentCulture,System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreSymbols) == 0)
						{
							showID = matches[title];
							break;
						}
					}
				}
				if (showID == 0)
				{
					//the search didn't do a very good job this time
					//lets try adding a "The" then:
					foreach (string title in matches.Keys)
					{
						// Catches searches such as "Office" whose listed title is "The Office".
						if (title == ("The " + showName))
						{
							showID = matches[title];
							break;
						}
					}
				}
				//last chance:
				if (showID == 0 && firstMatch != null)
				{
					// Uses whichever title was recorded first, so some result is used whenever the
					// searches returned any shows.
					showID = matches[firstMatch];
				}

				//if we have a match lets go:
				if (showID != 0)
				{
					Logger.Debug("found match");
	
					tasks = new List<System.Threading.Tasks.Task>();
					// The fanart.tv lookup writes into its own copy of the entity; only its
					// landscapeURL is copied back below.
					MetadataEntity fanartTVEntity = new MetadataEntity(entity.filename, entity.showname, entity.epgEvent);
					if (thetvdbLookup.ContainsKey(showID))
					{
						var task = System.Threading.Tasks.Task.Factory.StartNew(() => {
							Metadata.FanArtTVHelper.LookupMetadata(thetvdbLookup[showID].ToString(), fanartTVEntity);
							Logger.Debug("Done fanart.tv lookup");
						});
						tasks.Add(task);
					}

					// Runs on this thread while the fanart.tv task runs, so the two lookups
					// overlap.
					PopulateEntity(entity, showID);
					// After PopulateEntity returns, the fanart.tv task gets 6 more seconds; if it
					// has not finished by then, its landscape URL is not used.
					if (tasks.Count > 0 && System.Threading.Tasks.Task.WaitAll(tasks.ToArray(), 6000))
					{
						if (fanartTVEntity.landscapeURL != null)
						{
							entity.landscapeURL = fanartTVEntity.landscapeURL;
						}
					}
					if (showDescriptions.ContainsKey(showID))
					{
						entity.description = showDescriptions[showID];
					}
				}
				// Reached both with and without a match.
				return true;
			}
			catch (Exception ex)
			{
				Logger.Error("Unexpected error looking up metadata: " + ex.ToString());
			}
			return false;
		}

		/// <summary>
		/// Blocks on the async download; an exception arrives wrapped by Result, is logged, and
		/// gives false. A non-success HTTP status also gives false.
		/// </summary>
		public bool DownloadArtwork(string sourceURL, string filename)
		{
			try
			{
				Logger.Debug("Downloading (themoviedb): " + sourceURL);
				var result = DownloadFileAsync(sourceURL, filename).Result;
				return result;
			}
			catch (Exception ex)
			{
                Logger.Error("Unexpected error downloading artwork from " + sourceURL + "\r\n" + ex.ToString());
			}
            return false;
        }

		/// <summary>
		/// Blocking download whose result is ignored; failures are only logged at debug level.
		/// </summary>
		void Download(string url, string filename)
		{
            try
            {
                var result = DownloadFileAsync(url, filename).Result;
                Logger.Debug("Downloaded artwork from (TVMaze): " + url);
            }
            catch (Exception ex)
            {
                Logger.Debug("Unexpected error downloading art: " + ex.ToString());
            }
        }

		//if thetvdb.com cannot find the shows you are recording this file is for you!
		//(and all your other media)
			
		public string GetMetadataForFile(string filename, EPGEvent epgEvent)
		{
			return GetMetadataForFile(filename);
		}

		/// <summary>
		/// Uses filename as the show name, fetches the series record and artwork from TheTVDB's
		/// legacy XML API when the cached XML or poster is missing, and returns the XML path if
		/// that file exists afterwards, otherwise null.
		/// </summary>
		public string GetMetadataForFile(string filename)
		{
			string showName = filename;
			showName.Contains(@"\");
			// The poster and XML paths use the name before any stripping, whereas the banner and
			// fanart names below use the stripped name.
			String posterFilename = SettingsHelper.GetInstance().GetDataDirectory() + "media" + Path.DirectorySeparatorChar + "shows" + Path.DirectorySeparatorChar + showName + ".jpg";
			String filenameXml = SettingsHelper.GetInstance().GetDataDirectory() + "media" + Path.DirectorySeparatorChar + "shows" + Path.DirectorySeparatorChar + showName + ".xml";
			Logger.Debug("GetMetadataForFile(2): '" + filename + "'");
			try
			{
				//only do this if the meta data file or the art does not exist
				if (!System.IO.File.Exists(posterFilename) || !System.IO.File.Exists(filenameXml))
				{
					//strip R classification
					if (showName.EndsWith("(R)"))
					{
						showName = showName.Substring(0, showName.LastIndexOf("(")).TrimEnd(new char[] {});
					}
					//strip some else we have seen
					else if (showName.EndsWith("(S)"))
					{
						showName = showName.Substring(0, showName.LastIndexOf("(")).TrimEnd(new char[] {});
					}
					//strip another
					else if (showName.EndsWith("(T)"))
					{
						showName = showName.Substring(0, showName.LastIndexOf("(")).TrimEnd(new char[] {});
					}
					//strip another
					else if (showName.EndsWith(")") && System.Text.RegularExpressions.Regex.IsMatch(showName, @"\(\d{1,2}\)$"))
					{
						showName = showName.Substring(0, showName.LastIndexOf("(")).TrimEnd(new char[] {});
					}

					string globalSeriesURL = TheTVDBMetadataPlugin.LegacyURL() + "api/GetSeries.php?language=all&seriesname=" +  Uri.EscapeDataString(showName);
					WebClient webClient = new WebClient();
					string data = webClient.DownloadString(globalSeriesURL);			
					Logger.Debug("GetMetadataForFile@3");
					XmlDocument doc = new XmlDocument();
					// With no resolver, DTDs and external entities named in the response are not
					// fetched.
					doc.XmlResolver = null;
					doc.LoadXml(data);
					XmlNodeList seriesList = doc.SelectNodes("/Data/Series");
					Logger.Debug("GetMetadataForFile@4");
					if (seriesList != null)
					{
						Logger.Debug("GetMetadataForFile@4.1");
						foreach (XmlNode seriesNode in seriesList)
						{
							Logger.Debug("GetMetadataForFile@4.2: " + seriesNode.SelectSingleNode("SeriesName").InnerText);
							// Case-insensitive comparison; only the first series with a matching
							// name is used, because of the break at the end of this block.
							if (seriesNode.SelectSingleNode("SeriesName").InnerText.ToLower() == showName.ToLower())
							{
								//now lets see if we could find a poster
								String showId = seriesNode.SelectSingleNode("seriesid").InnerText;
								const string TheTVDBAPIKey = "THETVDB_API_KEY";
								String url = TheTVDBMetadataPlugin.LegacyURL() + "api/" + TheTVDBAPIKey + "/series/" + showId  + "/en.xml";
								Logger.Debug(url);
								// The full series record is saved as the XML file only if none
								// exists, so a cached record is never overwritten.
								data = webClient.DownloadString(url);

								if (!System.IO.File.Exists(filenameXml))
								{
									System.IO.File.WriteAllText(filenameXml, data);
								}
								var subDoc = new XmlDocument();             
								subDoc.XmlResolver = null;
								subDoc.LoadXml(data);

								//create a temp entity so we can store some URLs, and then we write them to file
								MetadataEntity tempEntity = new MetadataEntity(showName, showName, null);
								tempEntity.title = showName;
								List<System.Threading.Tasks.Task> tasks = new List<System.Threading.Tasks.Task>();
								if (!System.IO.File.Exists(posterFilename))
								{
									if (subDoc.SelectSingleNode("/Data/Series/poster") != null)
									{
										string poster = subDoc.SelectSingleNode("/Data/Series/poster").InnerText;
										if (poster.Length > 0)
										{
											// These tasks are never waited on, so the downloads
											// may still be running when the method returns.
											var task = System.Threading.Tasks.Task.Factory.StartNew(() => {
												string posterURL = TheTVDBMetadataPlugin.LegacyURL() + "banners/" + poster;
												webClient.DownloadFile(posterURL, posterFilename);
                                                tempEntity.posterURL = posterFilename;
                                                Logger.Debug("Downloaded artwork for: '" + showName + "' from: " + posterURL);
                                            });
											tasks.Add(task);
										}
									}
								}
								// If the record has no banner element, SelectSingleNode returns
								// null, this throws, and the outer catch ends the remaining
								// artwork steps.
								string banner = subDoc.SelectSingleNode("/Data/Series/banner").InnerText;
								if (banner.Length > 0)
								{
									Logger.Debug("Has banner at: " + banner);
									string artUrl = TheTVDBMetadataPlugin.LegacyURL() + "banners/" + banner;
									// Saved as "<name>.banner.jpg" next to the poster, and only
									// when that file does not exist yet.
									String artFilename =  SettingsHelper.GetInstance().GetDataDirectory() + "media" + Path.DirectorySeparatorChar + "shows" + Path.DirectorySeparatorChar + showName + ".banner.jpg";
									if (!System.IO.File.Exists(artFilename))
									{
										Logger.Debug("About to async request: " + artUrl);

										var task = System.Threading.Tasks.Task.Factory.StartNew(() => {
											Download(artUrl, artFilename);
											tempEntity.bannerURL = artFilename;
                                        });
										tasks.Add(task);
									}
								}
								string fanart = subDoc.SelectSingleNode("/Data/Series/fanart").InnerText;
								if (fanart.Length > 0)
								{
									Logger.Debug("Has fanart at: " + fanart);
									string artUrl = TheTVDBMetadataPlugin.LegacyURL() + "banners/" + fanart;
									String artFilename =  SettingsHelper.GetInstance().GetDataDirectory() + "media" + Path.DirectorySeparatorChar + "shows" + Path.DirectorySeparatorChar + showName + ".fanart.jpg";
									if (!System.IO.File.Exists(artFilename))
									{
										Logger.Debug("About to async request: " + artUrl);
										var task = System.Threading.Tasks.Task.Factory.StartNew(() => {
											Download( artUrl, artFilename);
											tempEntity.fanartURL = artFilename;
                                        });
										tasks.Add(task);
									}
								}
								break;
							}
						}
					}
				}
			}
			catch (Exception)
			{
                
				// The exception itself is discarded; only the file name is logged.
				Logger.Debug("Unexpected error downloading metadata and artwork for: " + filename);
			}
			Logger.Debug("DownloadMetaData@exit");

			// An XML file from an earlier run is returned even when this attempt failed.
			if (File.Exists(filenameXml))
			{
				return filenameXml;
			}
			return null;
		}

		/// <summary>
		/// Prefers the recording's cached event details; if they do not parse to an event, it
		/// searches by the recording name with a directory separator put in front.
		/// </summary>
		public List<MetadataSearchResult> Search(ScheduledRecording recording)
		{
 
			EPGEvent epg = EPGEvent.Parse(recording.CachedEventDetails);
			if (epg != null)
			{
				return Search(epg);			
			}
			return Search(Path.DirectorySeparatorChar + recording.Name);
		}

		/// <summary>
		/// Wraps the text in an EPGEvent that has only a Title, so the same title rules apply.
		/// </summary>
		public List<MetadataSearchResult> Search(string fileOrFolder)
		{
			EPGEvent epg = new EPGEvent();
			epg.Title = fileOrFolder;
			return Search(epg);			
		}

		/// <summary>
		/// One HttpClient shared by every instance and every download.
		/// </summary>
		private static HttpClient client = new HttpClient();
		  
		/// <summary>
		/// Saves the body of url to locationToStoreTo and returns true. A non-success status
		/// returns false before the file is created; an existing file is overwritten by
		/// File.Create.
		/// </summary>
		public async System.Threading.Tasks.Task<bool> DownloadFileAsync(string url, string locationToStoreTo)
		{
			Uri uri = new Uri(url);
			using (HttpResponseMessage response = await client.GetAsync(uri))
			{
				Logger.Debug("downloading  " + url + " to " + locationToStoreTo);
				if (!response.IsSuccessStatusCode)
				{
					Logger.Debug("failed to download " + url);
					return false;
				}
				using (Stream inputStream = await response.Content.ReadAsStreamAsync())
				{
					using(FileStream outputFileStream = File.Create(locationToStoreTo))
					{
						inputStream.CopyTo(outputFileStream);
					}
				}
				var info = new FileInfo(locationToStoreTo);
				Logger.Debug("downloaded " + url + " (" + info.Length + " bytes)");
				return true;
			}
		}

		/// <summary>
		/// Takes a result produced by Search, fills an entity from TVMaze, downloads each artwork
		/// URL it holds in parallel, then writes a catalog file and raises RELOAD_METADATA. All
		/// files are named from the name field, so they follow the title of the last Search call.
		/// Any exception in the outer block is swallowed without logging.
		/// </summary>
		public void Download(MetadataSearchResult result)
		{
			try
			{
				// Search stores "id" as an int and "showname" as a string in the result's
				// Hashtable.
				string showID = result.args["id"].ToString();
				string showName = (string)result.args["showname"];
				var entity = new MetadataEntity(null, showName, null);
				PopulateEntity(entity, Convert.ToInt32(showID));

				//now lets download the artwork (we might be overwriting something)				
				var tasks = new List<System.Threading.Tasks.Task>();
				if (entity.posterURL != null)
				{
					var task = System.Threading.Tasks.Task.Factory.StartNew(() => {
						try
						{
							string posterFile = NorveRix.SettingsHelper.GetInstance().GetUserDataDirectory() + "media" + Path.DirectorySeparatorChar + "shows" + Path.DirectorySeparatorChar + name + ".jpg";
							// On success the entity keeps the local path instead of the remote
							// URL; on failure it keeps the remote URL.
							bool result2 = DownloadFileAsync(entity.posterURL, posterFile).Result;
							if (result2 == true)
							{
								entity.posterURL = posterFile;
							}
						}
						catch (Exception ex2)
						{
							Logger.Error("Unexpected error downloading poster: " + ex2.ToString());
						}
					});
					tasks.Add(task);
				}
				if (entity.bannerURL != null)
				{
					var task = System.Threading.Tasks.Task.Factory.StartNew(() => {
						try
						{
							string bannerFile = NorveRix.SettingsHelper.GetInstance().GetUserDataDirectory() + "media" + Path.DirectorySeparatorChar + "shows" + Path.DirectorySeparatorChar + name + ".banner.jpg";
							bool result2 = DownloadFileAsync(entity.bannerURL, bannerFile).Result;
							if (result2 == true)
							{
								entity.bannerURL = bannerFile;
							}
						}
						catch (Exception ex2)
						{
							Logger.Error("Unexpected error downloading fanart: " + ex2.ToString());
						}
					});
					tasks.Add(task);
				}
				if (entity.fanartURL != null)
				{
					var task = System.Threading.Tasks.Task.Factory.StartNew(() => {
						try
						{
							string fanartFile = NorveRix.SettingsHelper.GetInstance().GetUserDataDirectory() + "media" + Path.DirectorySeparatorChar + "shows" + Path.DirectorySeparatorChar + name + ".fanart.jpg";
							bool result2 = DownloadFileAsync(entity.fanartURL, fanartFile).Result;
							if (result2 == true)
							{
								entity.fanartURL = fanartFile;
							}
						}
						catch (Exception ex2)
						{
							Logger.Error("Unexpected error downloading fanart: " + ex2.ToString());
						}
					});
					tasks.Add(task);
				}
				if (tasks.Count > 0)
				{
					// Downloads still running after 10 seconds are not cancelled, so the catalog
					// may be written with their remote URLs.
					System.Threading.Tasks.Task.WaitAll(tasks.ToArray(), 10000);
				}
				// The catalog is written to "<name>-catalog.xml" beside the artwork.
				string catalogFile = NorveRix.SettingsHelper.GetInstance().GetUserDataDirectory() + "media" + Path.DirectorySeparatorChar + "shows" + Path.DirectorySeparatorChar + name + "-catalog.xml";
				MetadataManager.GetInstance().WriteCatalog(catalogFile, entity, new List<String>());
				// The notification carries the raw title, matching the base of the file names.
				EventBus.GetInstance().Notify("RELOAD_METADATA", name);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Normalises the title as LookupMetadata does, except that trailing colons are kept and
		/// country suffixes are dropped without being used. It then runs one TVMaze search, builds
		/// one result per show and fetches each show's images in parallel. Results are returned
		/// after at most 10 seconds of waiting, even if some image lists are still being filled.
		/// </summary>
		public List<MetadataSearchResult> Search(EPGEvent epgEvent)
		{
			RefreshToken();

			List<MetadataSearchResult> results = new List<MetadataSearchResult>();
			// Stored before stripping; Download builds its file names from this value.
			name = epgEvent.Title;
			string showName = name;

			//strip R classification
			if (showName.EndsWith("(R)"))
			{
				showName = showName.Substring(0, showName.LastIndexOf("(")).TrimEnd(new char[] {});
			}
			//strip T type
			if (showName.EndsWith("(T)"))
			{
				showName = showName.Substring(0, showName.LastIndexOf("(")).TrimEnd(new char[] {});
			}
			//strip S season number from recorded
			if (showName.EndsWith("(S)"))
			{
				showName = showName.Substring(0, showName.LastIndexOf("(")).TrimEnd(new char[] {});
			}
			else if (showName.EndsWith(")"))
			{
				if (System.Text.RegularExpressions.Regex.IsMatch(showName, @"\(\d{1,2}\)$"))
				{
					showName = showName.Substring(0, showName.LastIndexOf("(")).TrimEnd(new char[] {});
				}
				else if (System.Text.RegularExpressions.Regex.IsMatch(showName, @"\((?<year>\d{4})\)$"))
				{
					string year = Regex.Match(showName, @"\((?<year>\d{4})\)$").Groups["year"].Value;
					showName = showName.Substring(0, showName.LastIndexOf("(")).TrimEnd(new char[] {});
				}
			}
			if (showName.EndsWith("(encore)"))
			{
				showName = showName.Substring(0, showName.LastIndexOf(" ")).TrimEnd(new char[] {});
			}
			else if (showName.EndsWith("(omnibus)"))
			{
				showName = showName.Substring(0, showName.LastIndexOf(" ")).TrimEnd(new char[] {});
			}
			if (showName.EndsWith(" UK"))
			{
				showName = showName.Substring(0, showName.LastIndexOf(" ")).TrimEnd(new char[] {});
			}
			else if (showName.EndsWith(" USA"))
			{
				showName = showName.Substring(0, showName.LastIndexOf(" ")).TrimEnd(new char[] {});
			}
			else if (showName.EndsWith(" Australia"))
			{
				showName = showName.Substring(0, showName.LastIndexOf(" ")).TrimEnd(new char[] {});
			}
			else if (showName.EndsWith(" NZ"))
			{
				showName = showName.Substring(0, showName.LastIndexOf(" ")).TrimEnd(new char[] {});
			}
			if (showName.StartsWith("All New "))
			{
				showName = showName.Substring(8);
			}
			if (showName.EndsWith(" *"))
			{
				showName = showName.Substring(0, showName.Length - 2);
			}

			try
			{
				//show image url pattern
				//http://static.tvmaze.com/uploads/images/original_untouched/18/46477.jpg

				string searchURL = ApiURL() + "search/shows?q=" + Uri.EscapeDataString(showName);
				Logger.Verbose(searchURL);
				string data = DoGETRequest(searchURL, null);
				var shows = Newtonsoft.Json.Linq.JArray.Parse(data);
				if (shows != null)
				{
					var tasks = new List<System.Threading.Tasks.Task>();
					// Results keep TVMaze's order, which is ranked by show score rather than by
					// name match.
					foreach (Newtonsoft.Json.Linq.JObject result in shows)
					{
						var show = (Newtonsoft.Json.Linq.JObject)result["show"];
						int id = (int)show["id"];
						string title = (string)show["name"];
						var ht = new System.Collections.Hashtable();
						ht["id"] = id;
						ht["showname"] = title;
						var result2 = new MetadataSearchResult(this, title, ht);
						results.Add(result2);

						// id and result2 are declared inside the loop, so each task captures its
						// own show.
						var task = System.Threading.Tasks.Task.Factory.StartNew(() => {
							//now get the images we might have missed:
							try
							{
								string imagesURL = ApiURL() + "shows/" + id.ToString() + "/images";
								string data2 = DoGETRequest(imagesURL, null);
								var images = Newtonsoft.Json.Linq.JArray.Parse(data2);
								foreach (Newtonsoft.Json.Linq.JObject obj in images)
								{
									//{
									//    "id": 29650046,
									//    "type": "poster",
									//    "main": false,
									//    "resolutions": {
									//      "original": {
									//        "url": "http://static.tvmaze.com/uploads/images/original_untouched/52/131779.jpg",
									//        "width": 500,
									//        "height": 559
									//      },
									//      "medium": {
									//        "url": "http://static.tvmaze.com/uploads/images/medium_portrait/52/131779.jpg",
									//        "width": 179,
									//        "height": 200
									//      }
									//    }
									//  }
									string type = (string)obj["type"];
									bool main = (bool)obj["main"];
									Newtonsoft.Json.Linq.JObject resolutions = (Newtonsoft.Json.Linq.JObject)obj["resolutions"];
									// Backgrounds are offered as "fanart" at original size and
									// posters at medium size, each with dimensions such as
									// "179x200".
									if (type == "background")
									{
										var version = (Newtonsoft.Json.Linq.JObject)resolutions["original"];
										if (version != null)
										{
											int width = (int)version["width"];
											int height = (int)version["height"];
											string dimensions = String.Format("{0}x{1}", width, height);
											string url = (string)version["url"];
											result2.images.Add(new MetadataSearchResultImage("fanart", url, dimensions));
										}
									}
									else if (type == "poster")
									{
										var version = (Newtonsoft.Json.Linq.JObject)resolutions["medium"];
										if (version != null)
										{
											int width = (int)version["width"];
											int height = (int)version["height"];
											string dimensions = String.Format("{0}x{1}", width, height);
											string url = (string)version["url"];
											result2.images.Add(new MetadataSearchResultImage("poster", url, dimensions));
										}
									}
								}
							}
							catch (Exception ex2)
							{
								Logger.Error("Unexpected error downloading summary: " + ex2.ToString());
							}
						});
						tasks.Add(task);

					}
					// The list is returned even if some image tasks are still adding to it.
					System.Threading.Tasks.Task.WaitAll(tasks.ToArray(), 10000);
				}
			}
			catch (Exception)
			{
				// A failed request gives null data, Parse throws, and the method returns whatever
				// results were built, often none.
				Logger.Debug("Unexpected error downloading metadata options for: " + name);
			}
			return results;
		}

		/// <summary>
		/// Commands sent to this plugin are ignored.
		/// </summary>
		public void PluginCallback(object source, string command, object args)
		{
		}

	}
}
