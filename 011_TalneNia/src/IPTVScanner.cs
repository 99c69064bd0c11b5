/*
 * Turns an extended M3U playlist into channels and VOD entries for an IPTV capture source.
 * ReadText fetches the playlist and ReadM3U splits it into entries. StartScan then filters them by
 * group, matches them by name to the source's stored channels, builds each channel's IPTV tuning
 * XML and, when an XMLTV source is given, suggests an EPG mapping for new channels. The scan runs
 * synchronously inside StartScan. Its results stay in fields until the next StartScan and are read
 * through GetScanStatus, GetDeletedChannels, GetVODStreams and DownloadIcons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using NorveRix;

namespace TalneNia
{
	/// <summary>
	/// Reads an M3U playlist (file or URL) into provisional channels for an IPTV capture source:
	/// one channel per live entry, with its tvg-id, group and logo; entries that are files
	/// (films, series) are listed as VOD streams instead.
	/// </summary>
	public class IPTVScanner : TalneNia.Recorders.ScannerBase, IChannelScanner
	{
		/// <summary>
		/// One playlist entry; number is the tvg-chno value, or 0 when that is missing or not an
		/// integer.
		/// </summary>
		public class M3UEntry
		{
			public string name = "";
			public string url = "";
			public string tvgId = "";
			public string group = "";
			public string logo = "";
			public int number;
		}

		private IPTVRecorder recorder;
		private bool scanComplete;
		private string status = "";
		private List<Channel> provisionalChannels = new List<Channel>();
		private List<Channel> deletedChannels = new List<Channel>();
		private List<VOD> vodStreams = new List<VOD>();
		/// <summary>
		/// Logo URL per channel from the latest scan, read by DownloadIcons, so icons can only be
		/// fetched for channels of that same scan.
		/// </summary>
		private Dictionary<Channel, string> channelIconUrls = new Dictionary<Channel, string>();

		private static readonly string[] vodExtensions = { ".mp4", ".mkv", ".avi", ".mov", ".m4v", ".wmv" };

		public IPTVScanner(IPTVRecorder recorder)
		{
			this.recorder = recorder;
		}

		/// <summary>
		/// The text of a file or URL.
		/// </summary>
		public static string ReadText(string location)
		{
			if (location.StartsWith("http://") || location.StartsWith("https://"))
			{
				using (WebClient2 wc = new WebClient2(60000))
				{
					return wc.DownloadString(location);
				}
			}
			if (location.StartsWith("file://"))
				location = new Uri(location).LocalPath;
			return File.ReadAllText(location);
		}

		private static string Attribute(string line, string name)
		{
			// Finds the first name=" and returns the text up to the next quote, so tvg-id="news1"
			// gives news1. A missing attribute or an unclosed quote gives an empty string.
			int index = line.IndexOf(name + "=\"");
			if (index < 0)
				return "";
			index += name.Length + 2;
			int end = line.IndexOf('"', index);
			return end < 0 ? "" : line.Substring(index, end - index);
		}

		/// <summary>
		/// The entries of an extended M3U: each #EXTINF line and the URL line after it.
		/// </summary>
		public static List<M3UEntry> ReadM3U(string location)
		{
			List<M3UEntry> entries = new List<M3UEntry>();
			if (String.IsNullOrEmpty(location))
				return entries;
			M3UEntry current = null;
			foreach (string raw in ReadText(location).Split('\n'))
			{
				// Splitting on \n and then trimming also removes the trailing \r of CRLF
				// playlists.
				string line = raw.Trim();
				if (line.StartsWith("#EXTINF"))
				{
					current = new M3UEntry();
					current.tvgId = Attribute(line, "tvg-id");
					current.group = Attribute(line, "group-title");
					current.logo = Attribute(line, "tvg-logo");
					// TryParse leaves 0 when tvg-chno is absent or not a number.
					int.TryParse(Attribute(line, "tvg-chno"), out current.number);
					// The name follows the last comma outside the attribute quotes.
					int quote = line.LastIndexOf('"');
					int comma = line.IndexOf(',', quote < 0 ? 0 : quote);
					// For example, #EXTINF:-1 group-title="News",News One gives News One. With no
					// quotes the first comma is used, and an empty name falls back to tvg-name.
					current.name = comma < 0 ? "" : line.Substring(comma + 1).Trim();
					if (current.name == "")
						current.name = Attribute(line, "tvg-name");
				}
				else if (line.Length > 0 && !line.StartsWith("#") && current != null)
				{
					current.url = line;
					entries.Add(current);
					current = null;
				}
			}
			return entries;
		}

		private static bool IsVOD(string url)
		{
			string path = url.Split('?')[0].ToLower();
			foreach (string extension in vodExtensions)
			{
				if (path.EndsWith(extension))
					return true;
			}
			return path.Contains("/movie/") || path.Contains("/series/");
		}

		public List<ScannerParameter> GetScanParameters()
		{
			List<ScannerParameter> parms = new List<ScannerParameter>();
			parms.Add(new ScannerParameter("m3u", ScannerParameterType.Text, recorder.M3U, true));
			parms.Add(new ScannerParameter("xmltv", ScannerParameterType.Text, recorder.XMLTV, false));
			parms.Add(new ScannerParameter("limit", ScannerParameterType.Text, recorder.MaxConnections.ToString(), false));
			return parms;
		}

		/// <summary>
		/// Reads the playlist given by the "m3u" parameter (or the recorder's), keeping the
		/// groups named in "groups" ('~'-separated, or "all"). Channels the source already has
		/// keep their number and OID and get the new URL; those missing from the playlist are
		/// reported by GetDeletedChannels.
		/// </summary>
		public bool StartScan(Dictionary<string, string> parameters, out string reason)
		{
			reason = "";
			scanComplete = false;
			provisionalChannels = new List<Channel>();
			deletedChannels = new List<Channel>();
			vodStreams = new List<VOD>();
			channelIconUrls = new Dictionary<Channel, string>();

			string m3u = parameters.ContainsKey("m3u") ? parameters["m3u"] : recorder.M3U;
			string xmltv = parameters.ContainsKey("xmltv") ? parameters["xmltv"] : recorder.XMLTV;
			string limit = parameters.ContainsKey("limit") ? parameters["limit"] : recorder.MaxConnections.ToString();
			string groups = parameters.ContainsKey("groups") ? parameters["groups"] : "all";
			// "News~Sports" keeps those two groups; "all", or a list left empty, keeps every
			// group.
			List<string> wanted = new List<string>(groups.Split(new char[] { '~' }, StringSplitOptions.RemoveEmptyEntries));

			bool ok = false;
			try
			{
				SetStatus("Reading " + IPTVLogging.HostOnlyForLogging(m3u));
				List<M3UEntry> entries = ReadM3U(m3u);

				List<XmltvEPGSource.XmltvMapping> epgMappings = null;
				XmltvEPGSource epgSource = new XmltvEPGSource();
				// An XMLTV failure is logged, and the scan continues without EPG mappings.
				if (!String.IsNullOrEmpty(xmltv))
				{
					try
					{
						epgMappings = epgSource.GetMappings(xmltv);
					}
					catch (Exception ex)
					{
						Logger.Error("Unable to read XMLTV " + IPTVLogging.HostOnlyForLogging(xmltv) + ": " + ex.Message);
					}
				}

				Dictionary<string, Channel> existing = new Dictionary<string, Channel>();
				foreach (Channel channel in Channel.LoadForCaptureSource(recorder.CaptureSourceOID))
				{
					// With OID 0 no stored channel can match, so every entry becomes a new
					// channel.
					if (recorder.CaptureSourceOID != 0)
						existing[channel.Name] = channel;
				}

				int channelNumber = NextChannelNumber();
				foreach (M3UEntry entry in entries)
				{
					if (wanted.Count > 0 && !wanted.Contains("all") && !wanted.Contains(entry.group))
						continue;

					if (IsVOD(entry.url))
					{
						VOD vod = new VOD();
						vod.Name = entry.name;
						vod.GroupName = entry.group;
						vod.ArtworkURL = entry.logo;
						vod.URL = entry.url;
						vod.CaptureSourceOID = recorder.CaptureSourceOID;
						vodStreams.Add(vod);
						continue;
					}

					Channel channel;
					// Matching is by exact name. A matched channel keeps its number and OID and is
					// removed from the lookup, so a second entry with that name becomes a new
					// channel.
					if (existing.ContainsKey(entry.name))
					{
						channel = existing[entry.name];
						existing.Remove(entry.name);
					}
					else
					{
						channel = new Channel();
						channel.Name = entry.name;
						// A positive tvg-chno is used as the number; otherwise numbers come from
						// NextChannelNumber in order. Starting at 100, entries with chno 0, 5 and
						// 0 get 100, 5 and 101.
						channel.Number = entry.number > 0 ? entry.number : channelNumber++;
						if (entry.group != "")
							channel.Groups.Add(entry.group);
						if (epgMappings != null)
						{
							XmltvEPGSource.XmltvMapping mapping = epgSource.GetSuggestedMapping(channel, epgMappings, entry.tvgId == "" ? null : entry.tvgId);
							if (mapping != null)
							{
								channel.EPGSource = "XMLTV";
								channel.EPGMapping = mapping.mapping;
							}
						}
					}

					// The tuning is rebuilt for matched channels too, so they pick up the new URL;
					// GetURL reads locator/url from it.
					string tuning = "<tuning>\r\n";
					tuning += "  <type>IPTV</type>\r\n";
					tuning += "  <m3u>" + SecurityElement.Escape(m3u) + "</m3u>\r\n";
					tuning += "  <xmltv>" + SecurityElement.Escape(xmltv) + "</xmltv>\r\n";
					tuning += "  <limit>" + SecurityElement.Escape(limit) + "</limit>\r\n";
					tuning += "  <locator>\r\n";
					tuning += "    <url>" + SecurityElement.Escape(entry.url) + "</url>\r\n";
					tuning += "    <tvg_id>" + SecurityElement.Escape(entry.tvgId) + "</tvg_id>\r\n";
					tuning += "    <group>" + SecurityElement.Escape(entry.group) + "</group>\r\n";
					tuning += "  </locator>\r\n";
					tuning += "</tuning>\r\n";
					channel.SetChannelMapping(recorder.CaptureSourceOID, new ChannelMapping(recorder.CaptureSourceOID, channel.Number, tuning, ChannelMapping.SERVICE_TYPE_MPEG2));

					if (entry.logo != "")
						channelIconUrls[channel] = entry.logo;
					provisionalChannels.Add(channel);
				}
				// Stored channels that no entry matched are left for GetDeletedChannels.
				deletedChannels.AddRange(existing.Values);
				SetStatus(provisionalChannels.Count + " channels, " + vodStreams.Count + " VOD streams");
				ok = true;
			}
			catch (Exception ex)
			{
				Logger.Error("Error reading M3U: " + ex.ToString());
				reason = "Error reading M3U: " + ex.Message;
				SetStatus(reason);
			}
			// Set on failure too, so anything polling stops waiting; the return value says whether
			// the scan succeeded.
			scanComplete = true;
			return ok;
		}

		private void SetStatus(string status)
		{
			lock (this)
			{
				this.status = status;
			}
		}

		public List<Channel> GetScanStatus(out string status)
		{
			lock (this)
			{
				status = this.status;
			}
			// An empty list is returned until the scan completes, and the status string is read
			// under the same lock that SetStatus takes.
			return scanComplete ? provisionalChannels : new List<Channel>();
		}

		public bool ScanComplete()
		{
			return scanComplete;
		}

		public void StopScan()
		{
			// Only marks the scan as done; the scan itself has already run inside StartScan.
			scanComplete = true;
		}

		public void PreSave()
		{
		}

		public List<Channel> GetDeletedChannels()
		{
			return deletedChannels;
		}

		public List<VOD> GetVODStreams()
		{
			return vodStreams;
		}

		/// <summary>
		/// Fetches the playlist logos of the channels to &lt;userdata&gt;media/channels/&lt;name&gt;,
		/// through the recording service's DownloadAsync; existing icons are kept.
		/// </summary>
		public void DownloadIcons(List<Channel> channels)
		{
			foreach (Channel channel in channels)
			{
				if (!channelIconUrls.ContainsKey(channel))
					continue;
				string url = channelIconUrls[channel];
				try
				{
					string channelName = channel.Name;
					// Characters that cannot be used in file names are removed, so "News: Live"
					// becomes "News Live".
					foreach (string invalidChar in new string[] { ":", "/", "?", "*", "'", "%", ">", "<", "|", "\\", "\"" })
						channelName = channelName.Replace(invalidChar, "");
					// A URL containing .jpg is saved as .jpg; any other is saved as .png.
					string extension = url.Contains(".jpg") ? ".jpg" : ".png";
					string filename = SettingsHelper.GetInstance().GetUserDataDirectory() + "media" + Path.DirectorySeparatorChar + "channels" + Path.DirectorySeparatorChar + channelName + extension;
					// Existing files are kept. The request passes the target path and the URL
					// joined by ~.
					if (!File.Exists(filename))
						RecordingServiceProxy.GetInstance().GetExtraInfo("DownloadAsync", filename + "~" + url);
				}
				catch (Exception ex)
				{
					Logger.Error("Error downloading icon: " + ex.ToString());
				}
			}
		}
	}
}
