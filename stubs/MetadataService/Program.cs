// Stand-in for the metadata web services the metadata plug-ins call (TVDB v4, legacy TVDB XML and its
// v2 login, TheMovieDB, TVMaze, fanart.tv, OMDb). It listens on http://127.0.0.1:<port>/ and answers
// from a catalogue file given at start; each service lives under its own path, which is what the
// base URL settings point at:
//   /Settings/General/TheTVDBURL       http://127.0.0.1:<port>/tvdb4/
//   /Settings/General/TheTVDBLegacyURL http://127.0.0.1:<port>/tvdb/
//   /Settings/General/TheTVDBLoginURL  http://127.0.0.1:<port>/tvdbv2/
//   /Settings/General/TheMovieDBURL    http://127.0.0.1:<port>/tmdb/3/
//   /Settings/General/TVMazeURL        http://127.0.0.1:<port>/tvmaze/
//   /Settings/General/FanArtTVURL      http://127.0.0.1:<port>/fanart/v3/
//   /Settings/General/OMDbURL          http://127.0.0.1:<port>/omdb/
// Images are the catalogue's image files, rendered by ffmpeg as a plain picture of the given size.
// Usage: MetadataService <port> <catalogue.json>
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

/// <summary>
/// Every service answers from one catalogue file, so a show's catalogue id is its id on TVDB,
/// TheMovieDB, TVMaze and fanart.tv alike, whereas each real service numbers shows its own way.
/// Every picture is a one-colour image drawn by ffmpeg in place of real artwork.
/// </summary>
class Show
{
	public int id { get; set; }
	public string name { get; set; }
	public string kind { get; set; } = "series";
	public int year { get; set; }
	public string country { get; set; }
	public string status { get; set; } = "Continuing";
	public string overview { get; set; }
	public string imdb { get; set; }
	public List<Episode> episodes { get; set; } = new List<Episode>();
	public List<Image> images { get; set; } = new List<Image>();
}

class Episode
{
	public int season { get; set; }
	public int episode { get; set; }
	public string title { get; set; }
	public string overview { get; set; }
	public string aired { get; set; }
}

class Image
{
	public string type { get; set; }
	public string file { get; set; }
	public int width { get; set; } = 64;
	public int height { get; set; } = 64;
}

class Catalogue
{
	public List<Show> shows { get; set; } = new List<Show>();
}

static class Program
{
	static Catalogue catalogue;
	static string root;
	static readonly ConcurrentDictionary<string, string> tokens = new ConcurrentDictionary<string, string>();
	static readonly ConcurrentDictionary<string, byte[]> rendered = new ConcurrentDictionary<string, byte[]>();
	// TVDB v4 artwork type codes.
	static readonly Dictionary<string, int> tvdbTypes = new Dictionary<string, int> { { "banner", 1 }, { "poster", 2 }, { "fanart", 3 } };

	static int Main(string[] args)
	{
		if (args.Length != 2)
		{
			Console.Error.WriteLine("Usage: MetadataService <port> <catalogue.json>");
			return 1;
		}
		catalogue = JsonSerializer.Deserialize<Catalogue>(File.ReadAllText(args[1]));
		root = "http://127.0.0.1:" + args[0] + "/";
		HttpListener listener = new HttpListener();
		listener.Prefixes.Add(root);
		listener.Start();
		Console.WriteLine("Metadata stand-in on " + root + " with " + catalogue.shows.Count + " shows");
		while (true)
		{
			HttpListenerContext context = listener.GetContext();
			System.Threading.Tasks.Task.Run(() => Handle(context));
		}
	}

	static void Handle(HttpListenerContext context)
	{
		int status = 200;
		string type = "application/json";
		byte[] body;
		try
		{
			string path = context.Request.Url.AbsolutePath;
			Image image = catalogue.shows.SelectMany(s => s.images).FirstOrDefault(i => path.EndsWith("/" + i.file));
			object reply = image != null ? Render(image) : Route(context.Request, path);
			if (reply == null)
			{
				status = 404;
				reply = new JsonObject { ["status"] = "failure", ["message"] = "Not found: " + path };
			}
			else if (reply is int code)
			{
				status = code;
				reply = new JsonObject { ["status"] = "failure", ["message"] = "Unauthorized" };
			}
			if (reply is byte[] bytes)
			{
				type = image.file.EndsWith(".png") ? "image/png" : "image/jpeg";
				body = bytes;
			}
			else if (reply is XElement xml)
			{
				type = "text/xml";
				body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>\n" + xml.ToString());
			}
			else
			{
				body = Encoding.UTF8.GetBytes(((JsonNode)reply).ToJsonString());
			}
		}
		catch (Exception e)
		{
			status = 500;
			body = Encoding.UTF8.GetBytes(e.Message);
		}
		context.Response.StatusCode = status;
		context.Response.ContentType = type;
		context.Response.OutputStream.Write(body, 0, body.Length);
		context.Response.Close();
	}

	static object Route(HttpListenerRequest request, string path)
	{
		var q = request.QueryString;
		Match m;
		// TVDB v4: a token from login, then search, series, episodes and artworks.
		if (path == "/tvdb4/login" || path == "/tvdbv2/login" || path == "/tvdbv2/refresh_token")
		{
			// Any call to these paths gets a new token and the request body is never read, whereas
			// the real services check the key sent.
			string token = Guid.NewGuid().ToString("N");
			tokens[token] = token;
			return path.StartsWith("/tvdb4") ? new JsonObject { ["status"] = "success", ["data"] = new JsonObject { ["token"] = token } } : new JsonObject { ["token"] = token };
		}
		if (path.StartsWith("/tvdb4/"))
		{
			string auth = request.Headers["Authorization"] ?? "";
			if (!auth.StartsWith("Bearer ") || !tokens.ContainsKey(auth.Substring(7)))
				return 401;
			if (path == "/tvdb4/search")
			{
				JsonArray data = new JsonArray();
				foreach (Show s in Find(q["query"]).Where(s => q["type"] == null || q["type"] == s.kind))
					data.Add(new JsonObject { ["name"] = s.name, ["tvdb_id"] = s.id, ["type"] = s.kind, ["status"] = s.status, ["first_air_time"] = FirstAired(s), ["image_url"] = ImageUrl(s, "poster") });
				return Success(data);
			}
			if ((m = Regex.Match(path, @"^/tvdb4/series/(\d+)(/episodes/default|/artworks)?$")).Success)
			{
				Show s = ById(m.Groups[1].Value);
				if (s == null)
					return null;
				if (m.Groups[2].Value == "")
					return Success(new JsonObject { ["id"] = s.id, ["name"] = s.name, ["overview"] = s.overview, ["status"] = new JsonObject { ["recordType"] = "series", ["name"] = s.status } });
				if (m.Groups[2].Value == "/artworks")
				{
					int wanted = int.Parse(q["type"] ?? "0");
					JsonArray artworks = new JsonArray();
					foreach (Image i in s.images.Where(i => tvdbTypes.ContainsKey(i.type) && (wanted == 0 || tvdbTypes[i.type] == wanted)))
						artworks.Add(new JsonObject { ["type"] = tvdbTypes[i.type], ["image"] = root + "img/" + i.file, ["thumbnail"] = root + "img/" + i.file, ["score"] = 100, ["width"] = i.width, ["height"] = i.height, ["thumbnailWidth"] = i.width, ["thumbnailHeight"] = i.height });
					return Success(new JsonObject { ["artworks"] = artworks });
				}
				JsonArray episodes = new JsonArray();
				foreach (Episode e in s.episodes)
					episodes.Add(new JsonObject { ["name"] = e.title, ["overview"] = e.overview, ["seasonNumber"] = e.season, ["number"] = e.episode, ["aired"] = e.aired });
				return Success(new JsonObject { ["episodes"] = episodes });
			}
			return null;
		}
		// Legacy TVDB XML: series search, series record (with episodes for all/), banners are images.
		if (path == "/tvdb/api/GetSeries.php")
			return new XElement("Data", Find(q["seriesname"]).Select(s => new XElement("Series", new XElement("seriesid", s.id), new XElement("SeriesName", s.name), new XElement("Overview", s.overview), new XElement("FirstAired", FirstAired(s)))));
		// The API key in the path matches any segment and is never checked, unlike on the real
		// legacy service.
		if ((m = Regex.Match(path, @"^/tvdb/api/[^/]+/series/(\d+)/(all/)?en\.xml$")).Success)
		{
			Show s = ById(m.Groups[1].Value);
			return s == null ? null : LegacySeries(s, m.Groups[2].Success);
		}
		// TheMovieDB: configuration, search, images and movie details.
		if (path == "/tmdb/3/configuration")
			return new JsonObject { ["images"] = new JsonObject { ["base_url"] = root + "tmdb/t/p/" } };
		if ((m = Regex.Match(path, @"^/tmdb/3/search/(movie|tv)$")).Success)
		{
			JsonArray results = new JsonArray();
			foreach (Show s in Find(q["query"]).Where(s => (s.kind == "movie") == (m.Groups[1].Value == "movie")))
			{
				JsonObject o = new JsonObject { ["id"] = s.id, ["overview"] = s.overview, ["poster_path"] = ImagePath(s, "poster"), ["backdrop_path"] = ImagePath(s, "fanart"), ["origin_country"] = new JsonArray(s.country) };
				if (s.kind == "movie")
				{
					o["original_title"] = s.name;
					o["release_date"] = FirstAired(s);
				}
				else
				{
					o["original_name"] = s.name;
					o["name"] = s.name;
					o["first_air_date"] = FirstAired(s);
				}
				results.Add(o);
			}
			// Results are always one page numbered 1 with no total counts, and any page parameter
			// is ignored, whereas TheMovieDB pages its results.
			return new JsonObject { ["page"] = 1, ["results"] = results };
		}
		if ((m = Regex.Match(path, @"^/tmdb/3/(movie|tv)/(\d+)(/images)?$")).Success)
		{
			Show s = ById(m.Groups[2].Value);
			if (s == null)
				return null;
			// The rating is a fixed 7.5 here rather than the title's real vote average.
			if (!m.Groups[3].Success)
				return new JsonObject { ["id"] = s.id, ["title"] = s.name, ["overview"] = s.overview, ["release_date"] = FirstAired(s), ["vote_average"] = 7.5, ["poster_path"] = ImagePath(s, "poster"), ["backdrop_path"] = ImagePath(s, "fanart") };
			JsonArray posters = new JsonArray(), backdrops = new JsonArray();
			foreach (Image i in s.images)
			{
				// Backdrops without a language are fanart, with one they are landscape art.
				if (i.type == "poster")
					posters.Add(new JsonObject { ["file_path"] = "/" + i.file, ["iso_639_1"] = "en", ["width"] = i.width, ["height"] = i.height });
				else if (i.type == "fanart" || i.type == "landscape")
					backdrops.Add(new JsonObject { ["file_path"] = "/" + i.file, ["iso_639_1"] = i.type == "landscape" ? "en" : null, ["width"] = i.width, ["height"] = i.height });
			}
			return new JsonObject { ["id"] = s.id, ["posters"] = posters, ["backdrops"] = backdrops };
		}
		// TVMaze: search, show images and seasons.
		if (path == "/tvmaze/search/shows")
		{
			JsonArray results = new JsonArray();
			// Every match gets a fixed score of 1.0, and externals.thetvdb repeats the catalogue
			// id.
			foreach (Show s in Find(q["q"]).Where(s => s.kind == "series"))
				results.Add(new JsonObject { ["score"] = 1.0, ["show"] = new JsonObject { ["id"] = s.id, ["name"] = s.name, ["summary"] = "<p>" + s.overview + "</p>", ["premiered"] = FirstAired(s), ["externals"] = new JsonObject { ["thetvdb"] = s.id, ["imdb"] = s.imdb }, ["network"] = new JsonObject { ["country"] = new JsonObject { ["code"] = s.country } } } });
			return results;
		}
		if ((m = Regex.Match(path, @"^/tvmaze/shows/(\d+)/(images|seasons)$")).Success)
		{
			Show s = ById(m.Groups[1].Value);
			if (s == null)
				return null;
			JsonArray list = new JsonArray();
			if (m.Groups[2].Value == "seasons")
			{
				// Season ids are made up as the show id times 100 plus the season number, so show
				// 7 season 2 gives 702. Every season carries the show's poster rather than an
				// image of its own.
				foreach (int season in s.episodes.Select(e => e.season).Distinct())
					list.Add(new JsonObject { ["id"] = s.id * 100 + season, ["number"] = season, ["episodeOrder"] = s.episodes.Count(e => e.season == season), ["image"] = ImageUrl(s, "poster") == null ? null : new JsonObject { ["medium"] = ImageUrl(s, "poster"), ["original"] = ImageUrl(s, "poster") } });
				return list;
			}
			foreach (Image i in s.images.Where(i => i.type == "poster" || i.type == "fanart" || i.type == "banner"))
			{
				JsonObject size = new JsonObject { ["url"] = root + "img/" + i.file, ["width"] = i.width, ["height"] = i.height };
				list.Add(new JsonObject { ["id"] = list.Count + 1, ["type"] = i.type == "fanart" ? "background" : i.type, ["main"] = i.type == "poster", ["resolutions"] = new JsonObject { ["original"] = size, ["medium"] = size.DeepClone() } });
			}
			return list;
		}
		// fanart.tv: every kind of art for a TVDB series id.
		if ((m = Regex.Match(path, @"^/fanart/v3/tv/(\d+)$")).Success)
		{
			Show s = ById(m.Groups[1].Value);
			if (s == null)
				return null;
			JsonObject o = new JsonObject { ["name"] = s.name, ["thetvdb_id"] = s.id.ToString() };
			foreach (var kind in new Dictionary<string, string> { { "poster", "tvposter" }, { "logo", "hdclearart" }, { "landscape", "tvthumb" }, { "banner", "tvbanner" }, { "fanart", "showbackground" } })
			{
				JsonArray art = new JsonArray();
				// Likes and language are fixed at "1" and "en" for every image.
				foreach (Image i in s.images.Where(i => i.type == kind.Key))
					art.Add(new JsonObject { ["id"] = art.Count + 1, ["url"] = root + "img/" + i.file, ["lang"] = "en", ["likes"] = "1" });
				if (art.Count > 0)
					o[kind.Value] = art;
			}
			return o;
		}
		// OMDb: a title search, and the record of one id in the form the IMDB plug-in reads.
		if (path == "/omdb/")
		{
			// The apikey and r parameters are not read, so both answers are always XML, whereas
			// OMDb answers JSON unless r=xml is asked for.
			if (q["s"] != null)
				return new XElement("root", new XAttribute("response", "True"), Find(q["s"]).Select(s => new XElement("Movie", new XElement("Title", s.name), new XElement("Year", s.year), new XElement("imdbID", s.imdb), new XElement("Type", s.kind))));
			Show s = catalogue.shows.FirstOrDefault(x => x.imdb != null && x.imdb == q["i"]);
			return s == null ? new XElement("root", new XAttribute("response", "False"), new XElement("error", "Movie not found!")) : LegacySeries(s, false);
		}
		return null;
	}

	static JsonObject Success(JsonNode data)
	{
		return new JsonObject { ["status"] = "success", ["data"] = data };
	}

	// Shows whose name holds the query, ignoring case; an exact name comes first.
	static IEnumerable<Show> Find(string query)
	{
		query = (query ?? "").Trim();
		return catalogue.shows.Where(s => s.name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 || query.IndexOf(s.name, StringComparison.OrdinalIgnoreCase) >= 0)
			.OrderBy(s => string.Equals(s.name, query, StringComparison.OrdinalIgnoreCase) ? 0 : 1);
	}

	static Show ById(string id)
	{
		return catalogue.shows.FirstOrDefault(s => s.id.ToString() == id);
	}

	static string FirstAired(Show s)
	{
		Episode first = s.episodes.Where(e => e.aired != null).OrderBy(e => e.aired).FirstOrDefault();
		return first != null ? first.aired : (s.year > 0 ? s.year + "-01-01" : null);
	}

	static string ImagePath(Show s, string type)
	{
		Image i = s.images.FirstOrDefault(x => x.type == type);
		return i == null ? null : "/" + i.file;
	}

	static string ImageUrl(Show s, string type)
	{
		string p = ImagePath(s, type);
		return p == null ? null : root + "img" + p;
	}

	static XElement LegacySeries(Show s, bool withEpisodes)
	{
		XElement data = new XElement("Data", new XElement("Series", new XElement("id", s.id), new XElement("SeriesName", s.name), new XElement("Overview", s.overview), new XElement("Status", s.status), new XElement("IMDB_ID", s.imdb),
			new XElement("poster", ImagePath(s, "poster")?.Substring(1) ?? ""), new XElement("banner", ImagePath(s, "banner")?.Substring(1) ?? ""), new XElement("fanart", ImagePath(s, "fanart")?.Substring(1) ?? "")));
		if (withEpisodes)
		{
			foreach (Episode e in s.episodes)
				data.Add(new XElement("Episode", new XElement("SeasonNumber", e.season), new XElement("EpisodeNumber", e.episode), new XElement("EpisodeName", e.title), new XElement("Overview", e.overview), new XElement("FirstAired", e.aired), new XElement("filename", "")));
		}
		return data;
	}

	// A plain picture of the image's size in a colour taken from its name, made once by ffmpeg.
	static byte[] Render(Image image)
	{
		return rendered.GetOrAdd(image.file, file =>
		{
			string colour = "0x" + (file.Aggregate(17u, (hash, c) => hash * 31 + c) & 0xFFFFFF).ToString("X6");
			ProcessStartInfo start = new ProcessStartInfo("ffmpeg", "-v error -f lavfi -i color=c=" + colour + ":s=" + image.width + "x" + image.height + " -frames:v 1 -c:v " + (file.EndsWith(".png") ? "png" : "mjpeg") + " -f image2pipe pipe:1");
			start.RedirectStandardOutput = true;
			using (Process ffmpeg = Process.Start(start))
			{
				MemoryStream picture = new MemoryStream();
				ffmpeg.StandardOutput.BaseStream.CopyTo(picture);
				ffmpeg.WaitForExit();
				if (ffmpeg.ExitCode != 0)
					throw new IOException("ffmpeg could not render " + file);
				return picture.ToArray();
			}
		});
	}
}
