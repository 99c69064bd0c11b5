using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NorveRix;
using TalneNia.Metadata;

namespace TalneNia
{
	/// <summary>
	/// Guide data from the Schedules Direct JSON service: the account, its lineups and their
	/// stations, the schedules and programmes of the channels following them, logos and artwork.
	/// The service address is /Settings/General/SchedulesDirectURL. A channel follows a lineup
	/// with EPGSource "Schedules Direct" and an EPGMapping &lt;epg&gt; naming lineup and station.
	/// </summary>
	public class SchedulesDirectJSONEPGSource
	{
		public class SchedulesDirectLineup
		{
			public string name;
			public string uri;
			public string code;

			public SchedulesDirectLineup(string name, string uri)
			{
				this.name = name;
				this.uri = uri;
			}

			public override string ToString()
			{
				return name;
			}
		}

		public class SchedulesDirectMapping
		{
			public string name;
			public string mapping;
			public int major;
			public int minor;
			public string FormattedNumber = "";
			public string alternateMapping;
			public string description;
			public string stationID;
		}

		public static string BASE_URL
		{
			get { return SettingsHelper.GetInstance().GetSetting("/Settings/General/SchedulesDirectURL", "https://json.schedulesdirect.org/20141201"); }
		}

		private static string token = null;
		private static DateTime tokenTime = DateTime.MinValue;
		private static object tokenLock = new object();

		public SchedulesDirectJSONEPGSource()
		{
		}

		/// <summary>
		/// The account name kept in /Settings/General/SchedulesDirectUsername, stored encrypted as
		/// the XTVD source stores it; "" when none.
		/// </summary>
		public static string GetStoredUsername()
		{
			return SchedulesDirectEPGSource.DecryptString(SettingsHelper.GetInstance().GetSetting("/Settings/General/SchedulesDirectUsername", ""), "PASSPHRASE_PLACEHOLDER");
		}

		private static string GetStoredPassword()
		{
			return SchedulesDirectEPGSource.DecryptString(SettingsHelper.GetInstance().GetSetting("/Settings/General/SchedulesDirectPassword", "none"), "PASSPHRASE_PLACEHOLDER");
		}

		/// <summary>
		/// The token of the stored account, fetched again once it is 20 hours old (the service
		/// keeps one for 24). Null when there is no account or the service refuses it; message
		/// then holds why, in the service's words.
		/// </summary>
		public static string GetToken(out string message)
		{
			message = null;
			lock (tokenLock)
			{
				if (token != null && tokenTime.AddHours(20) > DateTime.Now)
					return token;
				token = null;
				string username = GetStoredUsername().Trim();
				string password = GetStoredPassword();
				if (username == "" || password == "")
				{
					message = "No Schedules Direct account is set";
					return null;
				}
				// The service takes the password as its SHA-1.
				using (SHA1 sha = SHA1.Create())
				{
					password = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(password))).Replace("-", "").ToLowerInvariant();
				}
				try
				{
					JObject request = new JObject();
					request["username"] = username;
					request["password"] = password;
					JToken response = Send("POST", "/token", null, request.ToString());
					if ((int?)response["code"] == 0)
					{
						token = (string)response["token"];
						tokenTime = DateTime.Now;
					}
					else
					{
						message = (string)response["message"];
						Logger.Error("Schedules Direct refused the account: " + message);
					}
				}
				catch (Exception ex)
				{
					message = ex.Message;
					Logger.Error("Unable to reach Schedules Direct: " + ex.Message);
				}
				return token;
			}
		}

		/// <summary>
		/// Drops the token held and asks for another (after the service turned the old one down).
		/// </summary>
		public static string GetNewToken()
		{
			lock (tokenLock)
			{
				token = null;
			}
			string message;
			return GetToken(out message);
		}

		/// <summary>
		/// JSON as the service wrote it: times stay text (UTC, with their "Z").
		/// </summary>
		private static JToken Parse(string json)
		{
			using (JsonTextReader reader = new JsonTextReader(new StringReader(json)))
			{
				reader.DateParseHandling = DateParseHandling.None;
				return JToken.ReadFrom(reader);
			}
		}

		/// <summary>
		/// A request to the service; its JSON reply, also when it answers with an error status
		/// (the reply then carries code and message).
		/// </summary>
		private static JToken Send(string method, string path, string token, string body)
		{
			using (WebClient2 wc = new WebClient2(60000))
			{
				wc.Encoding = Encoding.UTF8;
				if (token != null)
					wc.Headers["token"] = token;
				try
				{
					if (body == null && method == "GET")
						return Parse(wc.DownloadString(BASE_URL + path));
					wc.Headers["Content-Type"] = "application/json";
					return Parse(wc.UploadString(BASE_URL + path, method, body ?? ""));
				}
				catch (WebException ex)
				{
					if (ex.Response == null)
						throw;
					using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
					{
						string text = reader.ReadToEnd();
						if (!text.TrimStart().StartsWith("{"))
							throw;
						return Parse(text);
					}
				}
			}
		}

		/// <summary>
		/// A request with the account's token (a new one once if the service says it expired);
		/// null without a token.
		/// </summary>
		private static JToken Call(string method, string path, string body)
		{
			string message;
			string t = GetToken(out message);
			if (t == null)
				return null;
			JToken response = Send(method, path, t, body);
			if (response is JObject && (int?)response["code"] == 4006)
			{
				t = GetNewToken();
				if (t == null)
					return null;
				response = Send(method, path, t, body);
			}
			return response;
		}

		private JToken Get(string path)
		{
			return Call("GET", path, null);
		}

		/// <summary>
		/// The path of a lineup below BASE_URL: its uri carries the API version first, and a bare
		/// code is the lineup's own.
		/// </summary>
		private static string LineupPath(SchedulesDirectLineup lineup)
		{
			string uri = lineup.uri;
			if (!uri.StartsWith("/"))
				return "/lineups/" + uri;
			return uri.StartsWith("/20") ? uri.Substring(uri.IndexOf('/', 1)) : uri;
		}

		/// <summary>
		/// Keeps the account; either may be "" to forget it. The token held is dropped.
		/// </summary>
		public static void SetAccountCredentials(string username, string password)
		{
			SettingsHelper settings = SettingsHelper.GetInstance();
			settings.SetSetting("/Settings/General/SchedulesDirectUsername", username == "" ? "" : SchedulesDirectEPGSource.EncryptString(username, "PASSPHRASE_PLACEHOLDER"));
			settings.SetSetting("/Settings/General/SchedulesDirectPassword", password == "" ? "" : SchedulesDirectEPGSource.EncryptString(password, "PASSPHRASE_PLACEHOLDER"));
			settings.Save();
			lock (tokenLock)
			{
				token = null;
			}
		}

		/// <summary>
		/// A new user name or password (null keeps the stored one): the account is kept and what
		/// was cached for the old one is dropped.
		/// </summary>
		public void UpdateCache(string username, string password)
		{
			SetAccountCredentials(username ?? GetStoredUsername(), password ?? GetStoredPassword());
			ClearCache();
		}

		private static string CacheDirectory()
		{
			return SettingsHelper.GetInstance().GetUserDataDirectory() + "sdcache" + Path.DirectorySeparatorChar;
		}

		/// <summary>
		/// Forgets the programmes kept from earlier updates, so the next update fetches them all.
		/// </summary>
		public void ClearCache()
		{
			try
			{
				if (Directory.Exists(CacheDirectory()))
					Directory.Delete(CacheDirectory(), true);
			}
			catch (Exception ex)
			{
				Logger.Error("Unable to clear the Schedules Direct cache: " + ex.Message);
			}
		}

		/// <summary>
		/// Null when the account works and the service is up, else why not.
		/// </summary>
		public string GetStatus()
		{
			string message;
			if (GetToken(out message) == null)
				return message;
			JToken status = Get("/status");
			if (status == null || (int?)status["code"] != 0)
				return status == null ? "No reply from Schedules Direct" : (string)status["message"];
			DateTime expires;
			if (status["account"] != null && DateTime.TryParse((string)status["account"]["expires"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out expires) && expires < DateTime.UtcNow)
				return "Schedules Direct account expired on " + expires.ToString("yyyy-MM-dd");
			foreach (JToken system in status["systemStatus"] ?? new JArray())
			{
				if ((string)system["status"] != "Online")
					return (string)system["message"];
			}
			return null;
		}

		/// <summary>
		/// The service's list of countries and their postcode forms, as it sends it (JSON).
		/// </summary>
		public string GetAvailableCountries()
		{
			return Send("GET", "/available/countries", null, null).ToString();
		}

		/// <summary>
		/// The lineups of the headends serving a postcode.
		/// </summary>
		public List<SchedulesDirectLineup> GetLineupsOptionsForZipCode(string country, string postcode)
		{
			List<SchedulesDirectLineup> lineups = new List<SchedulesDirectLineup>();
			JToken headends = Get("/headends?country=" + Uri.EscapeDataString(country) + "&postalcode=" + Uri.EscapeDataString(postcode));
			if (headends is JArray)
			{
				foreach (JToken headend in headends)
				{
					foreach (JToken item in headend["lineups"] ?? new JArray())
					{
						SchedulesDirectLineup lineup = new SchedulesDirectLineup((string)item["name"] + " - " + (string)headend["location"] + " (" + (string)headend["transport"] + ")", (string)item["uri"]);
						lineup.code = (string)item["lineup"];
						lineups.Add(lineup);
					}
				}
			}
			else if (headends != null)
				Logger.Error("Schedules Direct found no lineups for " + postcode + ": " + (string)headends["message"]);
			return lineups;
		}

		/// <summary>
		/// Adds the lineup to the account; response is null when done, else the service's reason.
		/// </summary>
		public void AddLineup(SchedulesDirectLineup lineup, out string response)
		{
			JToken reply = Call("PUT", LineupPath(lineup), "");
			if (reply == null)
				GetToken(out response);
			else
				response = (int?)reply["code"] == 0 ? null : (string)reply["message"];
		}

		public void RemoveLineup(SchedulesDirectLineup lineup)
		{
			JToken reply = Call("DELETE", LineupPath(lineup), "");
			if (reply != null && (int?)reply["code"] != 0)
				Logger.Error("Schedules Direct did not remove lineup " + lineup.uri + ": " + (string)reply["message"]);
		}

		/// <summary>
		/// The lineups of the account; empty without an account.
		/// </summary>
		public List<SchedulesDirectLineup> GetExistingLineups()
		{
			List<SchedulesDirectLineup> lineups = new List<SchedulesDirectLineup>();
			try
			{
				JToken response = Get("/lineups");
				string message;
				if (response == null && GetStoredUsername() != "" && GetToken(out message) == null)
				{
					// What the account's lineup list shows while the service refuses it.
					SchedulesDirectLineup inactive = new SchedulesDirectLineup(message, "not active");
					inactive.code = "not active";
					lineups.Add(inactive);
				}
				if (response != null && response["lineups"] != null)
				{
					foreach (JToken item in response["lineups"])
					{
						SchedulesDirectLineup lineup = new SchedulesDirectLineup((string)item["name"] ?? (string)item["lineup"], (string)item["uri"]);
						lineup.code = (string)item["lineup"];
						lineups.Add(lineup);
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Unable to load Schedules Direct lineups: " + ex.Message);
			}
			return lineups;
		}

		/// <summary>
		/// The stations of a lineup with their channel numbers.
		/// </summary>
		public List<SchedulesDirectMapping> GetChannelsForLineup(SchedulesDirectLineup lineup)
		{
			List<SchedulesDirectMapping> mappings = new List<SchedulesDirectMapping>();
			try
			{
				JToken response = lineup.code == "not active" ? null : Get(LineupPath(lineup));
				if (response == null)
					return mappings;
				Dictionary<string, JToken> stations = new Dictionary<string, JToken>();
				foreach (JToken station in response["stations"] ?? new JArray())
					stations[(string)station["stationID"]] = station;
				foreach (JToken map in response["map"] ?? new JArray())
				{
					SchedulesDirectMapping mapping = new SchedulesDirectMapping();
					mapping.stationID = (string)map["stationID"];
					JToken station = stations.ContainsKey(mapping.stationID) ? stations[mapping.stationID] : null;
					mapping.name = station != null ? ((string)station["name"] ?? (string)station["callsign"]) : mapping.stationID;
					if (map["atscMajor"] != null)
					{
						mapping.major = (int)map["atscMajor"];
						mapping.minor = (int?)map["atscMinor"] ?? 0;
					}
					else
					{
						string[] parts = ((string)map["channel"] ?? (string)map["uhfVhf"] ?? "0").Split('.', '-');
						int.TryParse(parts[0], out mapping.major);
						if (parts.Length > 1)
							int.TryParse(parts[1], out mapping.minor);
					}
					if (map["serviceID"] != null)
						mapping.alternateMapping = (string)map["serviceID"] + ":" + (string)map["transportID"] + ":" + (string)map["networkID"];
					mapping.FormattedNumber = mapping.minor > 0 ? mapping.major + "." + mapping.minor : mapping.major.ToString();
					mapping.description = mapping.FormattedNumber + " " + mapping.name;
					mapping.mapping = "<epg><source>Schedules Direct</source><lineup>" + SecurityElement.Escape(lineup.code) + "</lineup><station>" +
						SecurityElement.Escape(mapping.stationID) + "</station><mapping_name>" + SecurityElement.Escape(mapping.name) + "</mapping_name></epg>";
					mappings.Add(mapping);
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Unable to load Schedules Direct lineup " + lineup.name + ": " + ex.Message);
			}
			return mappings;
		}

		private static string Normalise(string name)
		{
			return (name ?? "").ToLowerInvariant().Replace(" ", "").Replace("-", "");
		}

		/// <summary>
		/// The station of the lineup a channel most likely is: the same DVB service, else (by
		/// preferName first) the same name ignoring case, spaces and hyphens or the same number;
		/// with qam the number is matched on its major part alone. Null when none fits.
		/// </summary>
		public SchedulesDirectMapping GetSuggestedMapping(Channel channel, List<SchedulesDirectMapping> mappings, bool preferName, bool qam)
		{
			if (mappings == null)
				return null;
			foreach (ChannelMapping cm in channel.Mappings)
			{
				if (cm.ReadableType().StartsWith("DVB"))
				{
					string alternate = cm.SID + ":" + cm.TSID + ":" + cm.ONID;
					SchedulesDirectMapping dvb = mappings.Find(m => m.alternateMapping == alternate);
					if (dvb != null)
						return dvb;
				}
			}
			Predicate<SchedulesDirectMapping> sameName = m => Normalise(m.name) == Normalise(channel.Name);
			Predicate<SchedulesDirectMapping> sameNumber = m => qam ? m.major == channel.Number : m.FormattedNumber == channel.FormattedNumber;
			SchedulesDirectMapping found = mappings.Find(preferName ? sameName : sameNumber);
			return found ?? mappings.Find(preferName ? sameNumber : sameName);
		}

		public bool LineupHasStation(SchedulesDirectLineup lineup, string stationID)
		{
			return GetChannelsForLineup(lineup).Exists(m => m.stationID == stationID);
		}

		/// <summary>
		/// The lineup and station a channel follows, from its EPGMapping; null when it follows
		/// no Schedules Direct lineup.
		/// </summary>
		private static string[] GetLineupAndStation(Channel channel)
		{
			if (channel.EPGSource != "Schedules Direct" || String.IsNullOrEmpty(channel.EPGMapping))
				return null;
			try
			{
				XmlDocument mapping = new XmlDocument();
				mapping.LoadXml(channel.EPGMapping);
				XmlNode lineup = mapping.SelectSingleNode("/epg/lineup");
				XmlNode station = mapping.SelectSingleNode("/epg/station");
				return lineup == null || station == null ? null : new string[] { lineup.InnerText, station.InnerText };
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Fetches the station logos of the channels following a lineup to
		/// &lt;userdata&gt;media/channels/; logos already there are kept unless replace.
		/// </summary>
		public void DownloadIconsForChannels(bool replace)
		{
			Dictionary<string, JToken> lineups = new Dictionary<string, JToken>();
			foreach (Channel channel in Channel.LoadAll())
			{
				string[] follows = GetLineupAndStation(channel);
				if (follows == null)
					continue;
				try
				{
					if (!lineups.ContainsKey(follows[0]))
						lineups[follows[0]] = Get("/lineups/" + follows[0]);
					JToken station = lineups[follows[0]] == null || lineups[follows[0]]["stations"] == null ? null :
						lineups[follows[0]]["stations"].FirstOrDefault(st => (string)st["stationID"] == follows[1]);
					string url = station == null || station["logo"] == null ? null : (string)station["logo"]["URL"];
					if (url == null)
						continue;
					string name = channel.Name;
					foreach (char c in Path.GetInvalidFileNameChars())
						name = name.Replace(c.ToString(), "");
					string target = SettingsHelper.GetInstance().GetUserDataDirectory() + "media" + Path.DirectorySeparatorChar + "channels" + Path.DirectorySeparatorChar + name + (url.Contains(".jpg") ? ".jpg" : ".png");
					if (File.Exists(target) && !replace)
						continue;
					Directory.CreateDirectory(Path.GetDirectoryName(target));
					using (WebClient2 wc = new WebClient2(30000))
					{
						wc.DownloadFile(url, target);
					}
				}
				catch (Exception ex)
				{
					Logger.Error("Unable to download the Schedules Direct logo of " + channel.Name + ": " + ex.Message);
				}
			}
		}

		/// <summary>
		/// The programmes named, from the cache where it holds them with the same md5, else from
		/// the service (and then kept).
		/// </summary>
		private static Dictionary<string, JToken> GetPrograms(Dictionary<string, string> md5s, EPGManager.IEPGUpdateCallback callback)
		{
			Dictionary<string, JToken> programs = new Dictionary<string, JToken>();
			List<string> wanted = new List<string>();
			Directory.CreateDirectory(CacheDirectory());
			foreach (KeyValuePair<string, string> program in md5s)
			{
				string file = CacheDirectory() + program.Key + ".json";
				JToken cached = File.Exists(file) ? Parse(File.ReadAllText(file)) : null;
				if (cached != null && (string)cached["md5"] == program.Value)
					programs[program.Key] = cached;
				else
					wanted.Add(program.Key);
			}
			for (int start = 0; start < wanted.Count; start += 5000)
			{
				if (callback != null && !callback.SetEPGUpdateStatus("Downloading Schedules Direct programmes " + (start + 1) + " to " + Math.Min(start + 5000, wanted.Count) + " of " + wanted.Count))
					break;
				JToken reply = Call("POST", "/programs", new JArray(wanted.Skip(start).Take(5000)).ToString());
				foreach (JToken program in reply as JArray ?? new JArray())
				{
					string id = (string)program["programID"];
					if (id == null || program["code"] != null)
						continue;
					programs[id] = program;
					File.WriteAllText(CacheDirectory() + id + ".json", program.ToString());
				}
			}
			return programs;
		}

		private static EPGEvent CreateEvent(JToken airing, JToken program, int channelOID)
		{
			EPGEvent evt = new EPGEvent();
			evt.ChannelOID = channelOID;
			evt.UniqueID = (string)airing["programID"];
			evt.StartTime = DateTime.Parse((string)airing["airDateTime"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
			evt.EndTime = evt.StartTime.AddSeconds((int?)airing["duration"] ?? 0);
			evt.FirstRun = (bool?)airing["new"] ?? false;
			List<string> audio = (airing["audioProperties"] ?? new JArray()).Select(a => (string)a).ToList();
			evt.Audio = audio.Contains("DD 5.1") ? "dolby" : audio.Contains("stereo") ? "stereo" : "";
			List<string> video = (airing["videoProperties"] ?? new JArray()).Select(v => (string)v).ToList();
			evt.Quality = video.Contains("hdtv") ? "HDTV" : "";
			if (airing["ratings"] != null && airing["ratings"].HasValues)
				evt.Rating = (string)airing["ratings"][0]["code"];
			if (program == null)
				return evt;
			if (program["titles"] != null && program["titles"].HasValues)
				evt.Title = (string)program["titles"][0]["title120"] ?? "";
			evt.Subtitle = (string)program["episodeTitle150"] ?? "";
			JToken descriptions = program["descriptions"];
			JToken description = descriptions == null ? null : descriptions["description1000"] ?? descriptions["description100"];
			if (description != null && description.HasValues)
				evt.Description = (string)description[0]["description"] ?? "";
			DateTime aired;
			if (DateTime.TryParseExact((string)program["originalAirDate"], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out aired))
				evt.OriginalAirDate = aired;
			else if (program["movie"] != null && program["movie"]["year"] != null)
				evt.OriginalAirDate = new DateTime(int.Parse((string)program["movie"]["year"]), 1, 1);
			foreach (JToken metadata in program["metadata"] ?? new JArray())
			{
				JToken gracenote = metadata["Gracenote"];
				if (gracenote != null)
				{
					evt.Season = (int?)gracenote["season"] ?? 0;
					evt.Episode = (int?)gracenote["episode"] ?? 0;
				}
			}
			if (evt.UniqueID.StartsWith("MV"))
				evt.Genres.Add("Movie");
			foreach (JToken genre in program["genres"] ?? new JArray())
				evt.Genres.Add((string)genre);
			foreach (JToken member in program["cast"] ?? new JArray())
				evt.Cast.Add((string)member["name"]);
			foreach (JToken member in program["crew"] ?? new JArray())
				evt.Crew.Add((string)member["name"]);
			if (evt.Rating == "" && program["contentRating"] != null && program["contentRating"].HasValues)
				evt.Rating = (string)program["contentRating"][0]["code"];
			return evt;
		}

		/// <summary>
		/// The listings of every channel following a lineup, for /Settings/General/SchedulesDirectDays
		/// days from today (UTC).
		/// </summary>
		public Dictionary<Channel, List<EPGEvent>> UpdateEPG(EPGManager.IEPGUpdateCallback callback)
		{
			Dictionary<Channel, List<EPGEvent>> results = new Dictionary<Channel, List<EPGEvent>>();
			Dictionary<string, List<Channel>> byStation = new Dictionary<string, List<Channel>>();
			foreach (Channel channel in Channel.LoadAll())
			{
				string[] follows = GetLineupAndStation(channel);
				if (follows == null)
					continue;
				if (!byStation.ContainsKey(follows[1]))
					byStation[follows[1]] = new List<Channel>();
				byStation[follows[1]].Add(channel);
			}
			if (byStation.Count == 0)
				return results;

			string message;
			if (GetToken(out message) == null)
			{
				if (callback != null)
					callback.SetEPGUpdateStatus("Schedules Direct: " + message);
				return results;
			}
			if (callback != null && !callback.SetEPGUpdateStatus("Requesting schedules from Schedules Direct"))
				return results;
			try
			{
				int days = SettingsHelper.GetInstance().GetSetting("/Settings/General/SchedulesDirectDays", 8);
				JArray dates = new JArray();
				for (int day = 0; day < days; day++)
					dates.Add(DateTime.UtcNow.Date.AddDays(day).ToString("yyyy-MM-dd"));
				JArray request = new JArray();
				foreach (string station in byStation.Keys)
					request.Add(new JObject(new JProperty("stationID", station), new JProperty("date", dates)));
				JToken schedules = Call("POST", "/schedules", request.ToString());
				if (!(schedules is JArray))
				{
					if (callback != null)
						callback.SetEPGUpdateStatus("Schedules Direct: " + (schedules == null ? "no reply" : (string)schedules["message"]));
					return results;
				}

				Dictionary<string, string> md5s = new Dictionary<string, string>();
				foreach (JToken schedule in schedules)
				{
					foreach (JToken airing in schedule["programs"] ?? new JArray())
						md5s[(string)airing["programID"]] = (string)airing["md5"];
				}
				Dictionary<string, JToken> programs = GetPrograms(md5s, callback);

				if (callback != null)
					callback.SetEPGUpdateStatus("Reading Schedules Direct listings");
				foreach (JToken schedule in schedules)
				{
					string station = (string)schedule["stationID"];
					if (station == null || !byStation.ContainsKey(station))
						continue;
					foreach (Channel channel in byStation[station])
					{
						if (!results.ContainsKey(channel))
							results[channel] = new List<EPGEvent>();
						foreach (JToken airing in schedule["programs"] ?? new JArray())
						{
							JToken program;
							programs.TryGetValue((string)airing["programID"], out program);
							results[channel].Add(CreateEvent(airing, program, channel.OID));
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Unable to update the listings from Schedules Direct: " + ex.ToString());
				if (callback != null)
					callback.SetEPGUpdateStatus(ex.Message);
			}
			return results;
		}

		/// <summary>
		/// Fetches the service's artwork list for the event's show (or film) when none is kept
		/// yet; true when some artwork is known for it.
		/// </summary>
		public bool GetArtwork(EPGEvent epgEvent)
		{
			if (epgEvent == null || epgEvent.UniqueID == null || epgEvent.UniqueID.Length < 10)
				return false;
			string id = epgEvent.UniqueID.StartsWith("MV") ? epgEvent.UniqueID : "SH" + epgEvent.UniqueID.Substring(2, 8) + "0000";
			SchedulesDirectArtwork.Refresh(new List<string>() { id }).Wait();
			return SchedulesDirectArtwork.GetArtwork(new MetadataEntity(null, null, epgEvent));
		}

		/// <summary>
		/// Saves an image of the service (its URL carries the token) as filename.
		/// </summary>
		public bool DownloadArtwork(string sourceURL, string filename)
		{
			try
			{
				using (WebClient2 wc = new WebClient2(60000))
				{
					wc.DownloadFile(sourceURL, filename);
				}
				return true;
			}
			catch (Exception ex)
			{
				Logger.Error("Unable to download Schedules Direct artwork " + sourceURL + ": " + ex.Message);
				if (File.Exists(filename))
					File.Delete(filename);
				return false;
			}
		}

		public Channel CreateChannelFromMapping(SchedulesDirectMapping mapping)
		{
			Channel channel = new Channel();
			channel.Name = mapping.name;
			channel.Number = mapping.major;
			channel.Minor = mapping.minor;
			channel.EPGSource = "Schedules Direct";
			channel.EPGMapping = mapping.mapping;
			return channel;
		}
	}
}
