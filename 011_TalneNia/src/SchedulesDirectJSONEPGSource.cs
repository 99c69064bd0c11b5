using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using NorveRix;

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

		// The account's token, shared by the source and the artwork and metadata plug-ins.
		private static string token = null;
		private static object tokenLock = new object();

		public SchedulesDirectJSONEPGSource()
		{
		}

		private string GetAccountToken()
		{
			string message;
			return GetToken(out message);
		}

		/// <summary>
		/// The token for the stored account, asked for once and then kept; null (with the reason
		/// in message) when there is no account or the service refuses it.
		/// </summary>
		public static string GetToken(out string message)
		{
			lock (tokenLock)
			{
				message = "";
				if (token != null)
					return token;
				return RequestToken(out message);
			}
		}

		/// <summary>
		/// Drops the kept token (the service revoked it) and asks for a new one.
		/// </summary>
		public static string GetNewToken()
		{
			lock (tokenLock)
			{
				token = null;
				string message;
				return RequestToken(out message);
			}
		}

		/// <summary>
		/// Logs in with the stored account; the password is sent as its SHA-1, as the service asks.
		/// </summary>
		private static string RequestToken(out string message)
		{
			message = "";
			string username = SettingsHelper.GetInstance().GetSetting("/Settings/General/SchedulesDirectUsername", "").Trim();
			string password = SettingsHelper.GetInstance().GetSetting("/Settings/General/SchedulesDirectPassword", "none");
			if (username == "" || password == "none")
			{
				message = "No Schedules Direct account";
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
				using (WebClient2 wc = new WebClient2(30000))
				{
					wc.Headers["Content-Type"] = "application/json";
					JObject response = JObject.Parse(wc.UploadString(BASE_URL + "/token", request.ToString()));
					if ((int?)response["code"] == 0)
					{
						token = (string)response["token"];
					}
					else
					{
						message = (string)response["message"];
						Logger.Error("Schedules Direct refused the account: " + message);
					}
				}
			}
			catch (Exception ex)
			{
				message = ex.Message;
				Logger.Error("Unable to reach Schedules Direct: " + ex.Message);
			}
			return token;
		}

		private JObject Get(string path)
		{
			string t = GetAccountToken();
			if (t == null)
				return null;
			using (WebClient2 wc = new WebClient2(60000))
			{
				wc.Headers["token"] = t;
				return JObject.Parse(wc.DownloadString(BASE_URL + path));
			}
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
