// Stand-in for the Schedules Direct listings service: its JSON API (version 20141201) and the older
// XTVD SOAP download. It listens on http://127.0.0.1:<port>/ and answers from a data file given at
// start (one account, the headends with their lineups, stations, programmes and airings); the
// lineups added to the account live in memory while it runs. The settings point at it with
//   /Settings/General/SchedulesDirectURL     http://127.0.0.1:<port>/20141201
//   /Settings/General/SchedulesDirectXTVDURL http://127.0.0.1:<port>/xtvd
// JSON calls: POST token, GET status, GET available/countries, GET headends, GET/PUT/DELETE lineups,
// POST schedules, POST programs, GET/POST metadata/programs, GET image/<file>, GET logos/<station>.png.
// A wrong password is refused as the service refuses it (code 4003). XTVD takes HTTP Basic
// credentials and answers the download with the account's lineups and the airings in the period
// asked, gzip-compressed when the client accepts it. Images are plain pictures ffmpeg renders.
// Usage: SchedulesDirectService <port> <data.json>
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

static class Program
{
	static JsonObject data;
	static string root;
	static readonly ConcurrentDictionary<string, DateTime> tokens = new ConcurrentDictionary<string, DateTime>();
	static readonly List<string> account = new List<string>();
	static readonly ConcurrentDictionary<string, byte[]> rendered = new ConcurrentDictionary<string, byte[]>();

	static int Main(string[] args)
	{
		if (args.Length != 2)
		{
			Console.Error.WriteLine("Usage: SchedulesDirectService <port> <data.json>");
			return 1;
		}
		data = JsonNode.Parse(File.ReadAllText(args[1])).AsObject();
		foreach (JsonNode lineup in Array("lineups"))
			account.Add((string)lineup);
		root = "http://127.0.0.1:" + args[0] + "/";
		HttpListener listener = new HttpListener();
		listener.Prefixes.Add(root);
		listener.Start();
		Console.WriteLine("Listings stand-in on " + root + " for " + (string)data["username"]);
		while (true)
		{
			HttpListenerContext context = listener.GetContext();
			System.Threading.Tasks.Task.Run(() => Handle(context));
		}
	}

	static JsonArray Array(string name)
	{
		return data[name] as JsonArray ?? new JsonArray();
	}

	static string Sha1(string text)
	{
		return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
	}

	static JsonObject Reply(int code, string response, string message)
	{
		return new JsonObject { ["response"] = response, ["code"] = code, ["serverID"] = "stand-in", ["message"] = message, ["datetime"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") };
	}

	static void Handle(HttpListenerContext context)
	{
		HttpListenerRequest request = context.Request;
		int status = 200;
		string type = "application/json";
		byte[] body;
		try
		{
			string text = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
			string path = request.Url.AbsolutePath;
			if (path == "/xtvd")
			{
				Xtvd(context, text);
				return;
			}
			if (path.StartsWith("/20141201/"))
				path = path.Substring(9);
			object reply = Route(request, path, text);
			if (reply is byte[] picture)
			{
				type = "image/png";
				body = picture;
			}
			else
			{
				JsonNode json = (JsonNode)reply;
				// Errors come with a 4xx status and the code and message in the body.
				if (json is JsonObject o && o["code"] != null && (int)o["code"] != 0)
					status = (int)o["code"] == 4006 || (int)o["code"] == 4003 ? 403 : 400;
				body = Encoding.UTF8.GetBytes(json.ToJsonString());
			}
		}
		catch (Exception e)
		{
			status = 500;
			body = Encoding.UTF8.GetBytes(Reply(5000, "INTERNAL_ERROR", e.Message).ToJsonString());
		}
		context.Response.StatusCode = status;
		context.Response.ContentType = type;
		context.Response.OutputStream.Write(body, 0, body.Length);
		context.Response.Close();
	}

	static object Route(HttpListenerRequest request, string path, string text)
	{
		string method = request.HttpMethod;
		if (path == "/token" && method == "POST")
		{
			JsonNode login = JsonNode.Parse(text);
			if ((string)login["username"] != (string)data["username"] || (string)login["password"] != Sha1((string)data["password"]))
				return Reply(4003, "INVALID_USER", "Invalid user or password.");
			string token = Guid.NewGuid().ToString("N");
			tokens[token] = DateTime.UtcNow;
			JsonObject ok = Reply(0, "OK", "OK");
			ok["token"] = token;
			return ok;
		}
		if (path == "/available/countries")
			return data["countries"]?.DeepClone() ?? new JsonObject();
		if (path.StartsWith("/logos/"))
			return Render(path.Substring(7), 64, 64);

		string given = request.Headers["token"] ?? request.QueryString["token"];
		if (given == null || !tokens.ContainsKey(given))
			return Reply(4006, "TOKEN_EXPIRED", "Token has expired. Request new token.");

		if (path.StartsWith("/image/"))
		{
			string file = path.Substring(7);
			JsonNode image = Array("programs").SelectMany(p => p["images"] as JsonArray ?? new JsonArray()).FirstOrDefault(i => (string)i["uri"] == file);
			return image == null ? Reply(5000, "IMAGE_NOT_FOUND", "Image not found: " + file) : Render(file, int.Parse(image["width"].ToString()), int.Parse(image["height"].ToString()));
		}
		if (path == "/status")
		{
			JsonObject reply = Reply(0, "OK", "OK");
			reply["account"] = new JsonObject { ["expires"] = (string)data["expires"], ["messages"] = new JsonArray(), ["maxLineups"] = (int?)data["maxLineups"] ?? 4 };
			reply["lineups"] = new JsonArray(account.Select(l => (JsonNode)new JsonObject { ["lineup"] = l, ["modified"] = "2026-01-01T00:00:00Z", ["uri"] = "/20141201/lineups/" + l }).ToArray());
			reply["systemStatus"] = new JsonArray(new JsonObject { ["date"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"), ["status"] = (string)data["systemStatus"] ?? "Online", ["message"] = (string)data["systemMessage"] ?? "No known issues." });
			return reply;
		}
		if (path == "/headends")
		{
			JsonArray found = new JsonArray();
			foreach (JsonNode headend in Array("headends").Where(h => (string)h["country"] == request.QueryString["country"] && (string)h["postalCode"] == request.QueryString["postalcode"]))
			{
				JsonArray lineups = new JsonArray();
				foreach (JsonNode lineup in headend["lineups"].AsArray())
					lineups.Add(new JsonObject { ["name"] = (string)lineup["name"], ["lineup"] = (string)lineup["lineup"], ["uri"] = "/20141201/lineups/" + (string)lineup["lineup"] });
				found.Add(new JsonObject { ["headend"] = (string)headend["headend"], ["transport"] = (string)headend["transport"], ["location"] = (string)headend["location"], ["lineups"] = lineups });
			}
			return found;
		}
		if (path == "/lineups" && method == "GET")
		{
			if (account.Count == 0)
				return Reply(4102, "NO_LINEUPS", "There are no lineups in your account.");
			JsonObject reply = Reply(0, "OK", "OK");
			reply["lineups"] = new JsonArray(account.Select(l => (JsonNode)LineupSummary(l)).ToArray());
			return reply;
		}
		if (path.StartsWith("/lineups/"))
		{
			string code = path.Substring(9);
			JsonNode lineup = FindLineup(code);
			if (lineup == null)
				return Reply(2101, "INVALID_LINEUP", "The lineup you submitted doesn't exist.");
			lock (account)
			{
				if (method == "PUT")
				{
					if (account.Contains(code))
						return Reply(2100, "DUPLICATE_LINEUP", "Lineup already in account.");
					if (account.Count >= ((int?)data["maxLineups"] ?? 4))
						return Reply(4100, "MAX_LINEUPS", "Exceeded maximum number of lineups for this account.");
					account.Add(code);
					return Reply(0, "OK", "Added lineup.");
				}
				if (!account.Contains(code))
					return Reply(2102, "LINEUP_NOT_IN_ACCOUNT", "Lineup is not in your account.");
				if (method == "DELETE")
				{
					account.Remove(code);
					return Reply(0, "OK", "Deleted lineup.");
				}
			}
			JsonArray map = new JsonArray(lineup["map"].AsArray().Select(m => m.DeepClone()).ToArray());
			JsonArray stations = new JsonArray();
			foreach (string id in lineup["map"].AsArray().Select(m => (string)m["stationID"]).Distinct())
			{
				JsonNode station = Station(id);
				if (station != null)
					stations.Add(new JsonObject { ["stationID"] = id, ["name"] = (string)station["name"], ["callsign"] = (string)station["callsign"],
						["logo"] = new JsonObject { ["URL"] = root + "20141201/logos/" + id + ".png", ["height"] = 64, ["width"] = 64, ["md5"] = Sha1(id) } });
			}
			JsonObject metadata = LineupSummary(code);
			return new JsonObject { ["map"] = map, ["stations"] = stations, ["metadata"] = new JsonObject { ["lineup"] = code, ["modified"] = "2026-01-01T00:00:00Z", ["transport"] = (string)metadata["transport"] } };
		}
		if (path == "/schedules" && method == "POST")
		{
			JsonArray reply = new JsonArray();
			foreach (JsonNode wanted in JsonNode.Parse(text).AsArray())
			{
				string id = (string)wanted["stationID"];
				if (Station(id) == null)
				{
					JsonObject error = Reply(2200, "STATIONID_NOT_FOUND", "Station ID not found.");
					error["stationID"] = id;
					reply.Add(error);
					continue;
				}
				HashSet<string> dates = wanted["date"] == null ? null : wanted["date"].AsArray().Select(d => (string)d).ToHashSet();
				JsonArray programs = new JsonArray();
				foreach (JsonNode airing in Array("airings").Where(a => (string)a["stationID"] == id && (dates == null || dates.Contains(((string)a["airDateTime"]).Substring(0, 10)))))
				{
					JsonObject entry = new JsonObject { ["programID"] = (string)airing["programID"], ["airDateTime"] = (string)airing["airDateTime"], ["duration"] = (int)airing["duration"], ["md5"] = ProgramMd5((string)airing["programID"]) };
					if ((bool?)airing["new"] == true)
						entry["new"] = true;
					programs.Add(entry);
				}
				reply.Add(new JsonObject { ["stationID"] = id, ["programs"] = programs, ["metadata"] = new JsonObject { ["modified"] = "2026-01-01T00:00:00Z", ["md5"] = Sha1(programs.ToJsonString()), ["startDate"] = dates == null ? "" : dates.Min() } });
			}
			return reply;
		}
		if (path == "/programs" && method == "POST")
		{
			JsonArray reply = new JsonArray();
			foreach (JsonNode id in JsonNode.Parse(text).AsArray())
			{
				JsonNode program = Array("programs").FirstOrDefault(p => (string)p["programID"] == (string)id);
				if (program == null)
				{
					JsonObject error = Reply(6000, "INVALID_PROGRAMID", "Invalid programID.");
					error["programID"] = (string)id;
					reply.Add(error);
				}
				else
					reply.Add(ProgramJson(program));
			}
			return reply;
		}
		if (path.StartsWith("/metadata/programs"))
		{
			string single = path.Length > "/metadata/programs/".Length ? path.Substring("/metadata/programs/".Length) : null;
			if (single != null)
				return Images(single);
			JsonArray reply = new JsonArray();
			foreach (JsonNode id in JsonNode.Parse(text).AsArray())
				reply.Add(new JsonObject { ["programID"] = (string)id, ["data"] = Images((string)id) });
			return reply;
		}
		return Reply(1000, "INVALID_REQUEST", "Unknown request: " + method + " " + path);
	}

	static JsonNode FindLineup(string code)
	{
		return Array("headends").SelectMany(h => h["lineups"].AsArray()).FirstOrDefault(l => (string)l["lineup"] == code);
	}

	static JsonObject LineupSummary(string code)
	{
		JsonNode headend = Array("headends").First(h => h["lineups"].AsArray().Any(l => (string)l["lineup"] == code));
		return new JsonObject { ["lineup"] = code, ["name"] = (string)FindLineup(code)["name"], ["transport"] = (string)headend["transport"], ["location"] = (string)headend["location"], ["uri"] = "/20141201/lineups/" + code };
	}

	static JsonNode Station(string id)
	{
		return Array("stations").FirstOrDefault(s => (string)s["stationID"] == id);
	}

	static string ProgramMd5(string id)
	{
		JsonNode program = Array("programs").FirstOrDefault(p => (string)p["programID"] == id);
		return program == null ? "" : Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(program.ToJsonString()))).ToLowerInvariant().Substring(0, 22);
	}

	static JsonObject ProgramJson(JsonNode program)
	{
		string id = (string)program["programID"];
		JsonObject json = new JsonObject
		{
			["programID"] = id,
			["titles"] = new JsonArray(new JsonObject { ["title120"] = (string)program["title"] }),
			["descriptions"] = new JsonObject { ["description1000"] = new JsonArray(new JsonObject { ["descriptionLanguage"] = "en", ["description"] = (string)program["description"] }) },
			["genres"] = program["genres"]?.DeepClone() ?? new JsonArray(),
			["cast"] = new JsonArray((program["cast"] as JsonArray ?? new JsonArray()).Select((c, i) => (JsonNode)new JsonObject { ["name"] = (string)c, ["role"] = "Actor", ["billingOrder"] = (i + 1).ToString("00") }).ToArray()),
			["crew"] = new JsonArray((program["crew"] as JsonArray ?? new JsonArray()).Select((c, i) => (JsonNode)new JsonObject { ["name"] = (string)c, ["role"] = "Director", ["billingOrder"] = (i + 1).ToString("00") }).ToArray()),
			["hasImageArtwork"] = program["images"] != null,
			["md5"] = ProgramMd5(id)
		};
		if (program["episodeTitle"] != null)
			json["episodeTitle150"] = (string)program["episodeTitle"];
		if (program["originalAirDate"] != null)
			json["originalAirDate"] = (string)program["originalAirDate"];
		if (program["season"] != null)
			json["metadata"] = new JsonArray(new JsonObject { ["Gracenote"] = new JsonObject { ["season"] = (int)program["season"], ["episode"] = (int)program["episode"] } });
		if (program["rating"] != null)
			json["contentRating"] = new JsonArray(new JsonObject { ["body"] = "USA Parental Rating", ["code"] = (string)program["rating"] });
		if (program["year"] != null)
			json["movie"] = new JsonObject { ["year"] = program["year"].ToString(), ["duration"] = 5400 };
		return json;
	}

	// The artwork of a show or film: a series id (SH........0000) gathers its episodes' images.
	static JsonArray Images(string id)
	{
		JsonArray images = new JsonArray();
		foreach (JsonNode program in Array("programs"))
		{
			string pid = (string)program["programID"];
			string key = pid.StartsWith("MV") ? pid : "SH" + pid.Substring(2, 8) + "0000";
			if (key != id)
				continue;
			foreach (JsonNode image in program["images"] as JsonArray ?? new JsonArray())
			{
				if (!images.Any(i => (string)i["uri"] == (string)image["uri"]))
					images.Add(image.DeepClone());
			}
		}
		return images;
	}

	static byte[] Render(string file, int width, int height)
	{
		return rendered.GetOrAdd(file, f =>
		{
			string colour = "0x" + (f.Aggregate(17u, (hash, c) => hash * 31 + c) & 0xFFFFFF).ToString("X6");
			ProcessStartInfo start = new ProcessStartInfo("ffmpeg", "-v error -f lavfi -i color=c=" + colour + ":s=" + width + "x" + height + " -frames:v 1 -c:v png -f image2pipe pipe:1");
			start.RedirectStandardOutput = true;
			using (Process ffmpeg = Process.Start(start))
			{
				MemoryStream picture = new MemoryStream();
				ffmpeg.StandardOutput.BaseStream.CopyTo(picture);
				ffmpeg.WaitForExit();
				if (ffmpeg.ExitCode != 0)
					throw new IOException("ffmpeg could not render " + f);
				return picture.ToArray();
			}
		});
	}

	// The XTVD download: Basic credentials, a SOAP body naming startTime and endTime, and an
	// xtvdResponse with the account's lineups, their stations, and the airings in the period.
	static void Xtvd(HttpListenerContext context, string soap)
	{
		HttpListenerResponse response = context.Response;
		string auth = context.Request.Headers["Authorization"] ?? "";
		string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes((string)data["username"] + ":" + (string)data["password"]));
		if (auth != expected)
		{
			response.StatusCode = 401;
			response.AddHeader("WWW-Authenticate", "Basic realm=\"TMSWebServices\"");
			byte[] refusal = Encoding.UTF8.GetBytes("Unauthorized");
			response.OutputStream.Write(refusal, 0, refusal.Length);
			response.Close();
			return;
		}
		XDocument request = XDocument.Parse(soap);
		DateTime from = DateTime.Parse(request.Descendants("startTime").First().Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
		DateTime to = DateTime.Parse(request.Descendants("endTime").First().Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);

		XElement lineups = new XElement("lineups");
		HashSet<string> stationIds = new HashSet<string>();
		foreach (string code in account)
		{
			JsonNode lineup = FindLineup(code);
			JsonNode headend = Array("headends").First(h => h["lineups"].AsArray().Contains(lineup));
			XElement element = new XElement("lineup", new XAttribute("id", (string)headend["headend"]), new XAttribute("name", (string)lineup["name"]),
				new XAttribute("location", (string)headend["location"]), new XAttribute("type", (string)headend["transport"]), new XAttribute("postalCode", (string)headend["postalCode"]));
			foreach (JsonNode map in lineup["map"].AsArray())
			{
				string[] number = ((string)map["channel"]).Split('.');
				XElement m = new XElement("map", new XAttribute("station", (string)map["stationID"]), new XAttribute("channel", number[0]));
				if (number.Length > 1)
					m.Add(new XAttribute("channelMinor", number[1]));
				element.Add(m);
				stationIds.Add((string)map["stationID"]);
			}
			lineups.Add(element);
		}
		XElement stations = new XElement("stations", stationIds.Select(id => new XElement("station", new XAttribute("id", id),
			new XElement("callSign", (string)Station(id)["callsign"]), new XElement("name", (string)Station(id)["name"]))));
		XElement schedules = new XElement("schedules");
		HashSet<string> programIds = new HashSet<string>();
		foreach (JsonNode airing in Array("airings"))
		{
			DateTime start = DateTime.Parse((string)airing["airDateTime"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
			if (!stationIds.Contains((string)airing["stationID"]) || start < from || start > to)
				continue;
			TimeSpan length = TimeSpan.FromSeconds((int)airing["duration"]);
			XElement schedule = new XElement("schedule", new XAttribute("program", (string)airing["programID"]), new XAttribute("station", (string)airing["stationID"]),
				new XAttribute("time", start.ToString("yyyy-MM-ddTHH:mm:ss") + "Z"), new XAttribute("duration", "PT" + ((int)length.TotalHours).ToString("00") + "H" + length.Minutes.ToString("00") + "M"));
			if ((bool?)airing["new"] == true)
				schedule.Add(new XAttribute("new", "true"));
			schedules.Add(schedule);
			programIds.Add((string)airing["programID"]);
		}
		XElement programs = new XElement("programs");
		XElement genres = new XElement("genres");
		foreach (JsonNode program in Array("programs").Where(p => programIds.Contains((string)p["programID"])))
		{
			XElement element = new XElement("program", new XAttribute("id", (string)program["programID"]), new XElement("title", (string)program["title"]));
			if (program["episodeTitle"] != null)
				element.Add(new XElement("subtitle", (string)program["episodeTitle"]));
			element.Add(new XElement("description", (string)program["description"]));
			if (program["originalAirDate"] != null)
				element.Add(new XElement("originalAirDate", (string)program["originalAirDate"]));
			programs.Add(element);
			if (program["genres"] != null)
				genres.Add(new XElement("programGenre", new XAttribute("program", (string)program["programID"]),
					program["genres"].AsArray().Select(g => new XElement("genre", new XElement("class", (string)g), new XElement("relevance", "0")))));
		}
		string xtvd = "<xtvd from='" + from.ToString("s") + "Z' to='" + to.ToString("s") + "Z' schemaVersion='1.3' xmlns='urn:TMSWebServices' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xsi:schemaLocation='urn:TMSWebServices http://docs.tms.tribune.com/tech/xml/schemas/tmsxtvd.xsd'>"
			+ stations.ToString(SaveOptions.DisableFormatting) + lineups.ToString(SaveOptions.DisableFormatting) + schedules.ToString(SaveOptions.DisableFormatting)
			+ programs.ToString(SaveOptions.DisableFormatting) + genres.ToString(SaveOptions.DisableFormatting) + "</xtvd>";
		string envelope = "<?xml version='1.0' encoding='utf-8'?><SOAP-ENV:Envelope xmlns:SOAP-ENV='http://schemas.xmlsoap.org/soap/envelope/'><SOAP-ENV:Body>"
			+ "<ns1:downloadResponse xmlns:ns1='urn:TMSWebServices'><xtvdResponse xsi:type='ns1:xtvdResponse' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>"
			+ "<messages><message>Your subscription will expire: " + (string)data["expires"] + "</message></messages>" + xtvd + "</xtvdResponse></ns1:downloadResponse></SOAP-ENV:Body></SOAP-ENV:Envelope>";
		byte[] body = Encoding.UTF8.GetBytes(envelope);
		if ((context.Request.Headers["Accept-Encoding"] ?? "").Contains("gzip"))
		{
			MemoryStream compressed = new MemoryStream();
			using (GZipStream gzip = new GZipStream(compressed, CompressionLevel.Optimal, true))
				gzip.Write(body, 0, body.Length);
			body = compressed.ToArray();
			response.AddHeader("Content-Encoding", "gzip");
		}
		response.ContentType = "text/xml; charset=utf-8";
		response.OutputStream.Write(body, 0, body.Length);
		response.Close();
	}
}
