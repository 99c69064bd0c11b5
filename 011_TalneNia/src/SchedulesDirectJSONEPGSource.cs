using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using NorveRix;
using TalneNia.Metadata;

namespace TalneNia
{
	/// <summary>
	/// Guide data from the Schedules Direct JSON service: the account's lineups and their
	/// stations. Only what the scanners use is here so far. The service address is
	/// /Settings/General/SchedulesDirectURL.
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
				if (password.Length != 40)
				{
					using (SHA1 sha = SHA1.Create())
					{
						password = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(password))).Replace("-", "").ToLowerInvariant();
					}
				}
				try
				{
					JObject request = new JObject();
					request["username"] = username;
					request["password"] = password;
					JObject response = Send("POST", "/token", null, request.ToString());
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
		/// A request to the service; its JSON reply, also when it answers with an error status
		/// (the reply then carries code and message).
		/// </summary>
		private static JObject Send(string method, string path, string token, string body)
		{
			using (WebClient2 wc = new WebClient2(60000))
			{
				wc.Encoding = Encoding.UTF8;
				if (token != null)
					wc.Headers["token"] = token;
				try
				{
					if (body == null && method == "GET")
						return JObject.Parse(wc.DownloadString(BASE_URL + path));
					wc.Headers["Content-Type"] = "application/json";
					return JObject.Parse(wc.UploadString(BASE_URL + path, method, body ?? ""));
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
						return JObject.Parse(text);
					}
				}
			}
		}

		private JObject Get(string path)
		{
			string message;
			string t = GetToken(out message);
			if (t == null)
				return null;
			return Send("GET", path, t, null);
		}

		/// <summary>
		/// The lineups of the account; empty without an account.
		/// </summary>
		public List<SchedulesDirectLineup> GetExistingLineups()
		{
			List<SchedulesDirectLineup> lineups = new List<SchedulesDirectLineup>();
			try
			{
				JObject response = Get("/lineups");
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
				JObject response = Get(lineup.uri.StartsWith("/20") ? lineup.uri.Substring(lineup.uri.IndexOf('/', 1)) : lineup.uri);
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
