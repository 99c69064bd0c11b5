/*
 * Reads XMLTV guide data from files or URLs in two ways: GetMappings lists a source's channels as
 * mapping candidates, each with an epg XML snippet, and UpdateEPG turns the programmes into
 * EPGEvent lists for channels whose EPGSource is XMLTV. Every read goes through Load, which takes
 * the moniker's text from IPTVScanner.ReadText and parses it with DTDs ignored and no resolver.
 * GetChannelsByFile groups mapped channels by source so each source is read once per update or
 * icon download. Programmes are matched to channels by the XMLTV channel id stored as MappingId,
 * and a failure on one source is logged before the next is tried.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Xml;
using NorveRix;

namespace TalneNia
{
	/// <summary>
	/// Guide data from XMLTV files or URLs (the '~'-separated /Settings/General/XmltvSources, or
	/// an IPTV source's own). A channel follows it with EPGSource "XMLTV" and an EPGMapping
	/// &lt;epg&gt; naming the file and the XMLTV channel id.
	/// </summary>
	public class XmltvEPGSource
	{
		/// <summary>
		/// One channel of an XMLTV source: major, minor and FormattedNumber stay 0, 0 and empty
		/// unless a display name is a number, and mapping is the epg element a channel stores as
		/// its EPGMapping.
		/// </summary>
		public class XmltvMapping
		{
			public string mapping;
			public string name;
			public int major;
			public int minor;
			public string FormattedNumber = "";
			public string description;
			public string stationID;
			public string icon;
			public List<string> displayNames = new List<string>();
		}

		public XmltvEPGSource()
		{
		}

		private static XmlDocument Load(string moniker)
		{
			XmlDocument doc = new XmlDocument();
			// DTDs are ignored and both the document's and the reader's resolvers are null, so
			// nothing external is fetched while parsing text that may come from a URL.
			doc.XmlResolver = null;
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.DtdProcessing = DtdProcessing.Ignore;
			settings.XmlResolver = null;
			using (XmlReader reader = XmlReader.Create(new StringReader(IPTVScanner.ReadText(moniker)), settings))
			{
				doc.Load(reader);
			}
			return doc;
		}

		/// <summary>
		/// The channels an XMLTV file lists. A display name that is a number ("5" or "5.1")
		/// gives the channel number.
		/// </summary>
		public List<XmltvMapping> GetMappings(string moniker)
		{
			List<XmltvMapping> mappings = new List<XmltvMapping>();
			XmlDocument doc = Load(moniker);
			foreach (XmlNode channelNode in doc.SelectNodes("/tv/channel"))
			{
				XmltvMapping mapping = new XmltvMapping();
				// A channel element without an id attribute throws here and fails the whole
				// source.
				mapping.stationID = channelNode.Attributes["id"].InnerText;
				foreach (XmlNode nameNode in channelNode.SelectNodes("display-name"))
				{
					string text = nameNode.InnerText.Trim();
					mapping.displayNames.Add(text);
					string[] parts = text.Split('.');
					int major, minor = 0;
					// Only the first numeric display name sets the number: "5.1" gives 5 and 1,
					// "5" gives 5 and 0, while "5.1.2" or "5a" counts as a name.
					if (mapping.FormattedNumber == "" && int.TryParse(parts[0], out major) && (parts.Length == 1 || (parts.Length == 2 && int.TryParse(parts[1], out minor))))
					{
						mapping.major = major;
						mapping.minor = minor;
						mapping.FormattedNumber = text;
					}
					else if (mapping.name == null)
						mapping.name = text;
				}
				if (mapping.name == null)
					mapping.name = mapping.stationID;
				XmlNode icon = channelNode.SelectSingleNode("icon/@src");
				mapping.icon = icon == null ? null : icon.InnerText;
				mapping.description = mapping.name + " (" + mapping.stationID + ")";
				// Each value is XML-escaped so an ampersand or angle bracket in an id or name
				// keeps the snippet well formed.
				mapping.mapping = "<epg><source>XMLTV</source><file>" + SecurityElement.Escape(moniker) + "</file><mapping_id>" +
					SecurityElement.Escape(mapping.stationID) + "</mapping_id><mapping_name>" + SecurityElement.Escape(mapping.name) + "</mapping_name></epg>";
				mappings.Add(mapping);
			}
			return mappings;
		}

		/// <summary>
		/// The mapping whose id is the hint (an IPTV tvg-id), else the one one of whose display
		/// names is the channel's name; null when none.
		/// </summary>
		public XmltvMapping GetSuggestedMapping(Channel channel, List<XmltvMapping> mappings, string hint)
		{
			// Every id is checked against the hint first, so an id match wins over a display-name
			// match that comes earlier in the list. Both checks ignore case.
			if (hint != null)
			{
				foreach (XmltvMapping mapping in mappings)
				{
					if (String.Equals(mapping.stationID, hint, StringComparison.OrdinalIgnoreCase))
						return mapping;
				}
			}
			foreach (XmltvMapping mapping in mappings)
			{
				foreach (string displayName in mapping.displayNames)
				{
					if (String.Equals(displayName, channel.Name, StringComparison.OrdinalIgnoreCase))
						return mapping;
				}
			}
			return null;
		}

		public Channel CreateChannelFromMapping(XmltvMapping mapping)
		{
			Channel channel = new Channel();
			channel.Name = mapping.name;
			channel.Number = mapping.major;
			channel.Minor = mapping.minor;
			channel.EPGSource = "XMLTV";
			channel.EPGMapping = mapping.mapping;
			return channel;
		}

		/// <summary>
		/// A channel counts as mapped only when its mapping names both a file and an id, so the
		/// callers below use MappingId without a null check.
		/// </summary>
		private static Epg_Mapping GetMapping(Channel channel)
		{
			if (channel.EPGSource != "XMLTV")
				return null;
			Epg_Mapping mapping = channel.DeSerialiazeEpgMapping();
			return mapping != null && mapping.File != null && mapping.MappingId != null ? mapping : null;
		}

		/// <summary>
		/// The XMLTV channels, by file.
		/// </summary>
		private static Dictionary<string, List<Channel>> GetChannelsByFile()
		{
			// Keys are the stored file or URL text compared exactly, so one source written two
			// ways is read twice.
			Dictionary<string, List<Channel>> byFile = new Dictionary<string, List<Channel>>();
			foreach (Channel channel in Channel.LoadAll())
			{
				Epg_Mapping mapping = GetMapping(channel);
				if (mapping == null)
					continue;
				if (!byFile.ContainsKey(mapping.File))
					byFile[mapping.File] = new List<Channel>();
				byFile[mapping.File].Add(channel);
			}
			return byFile;
		}

		/// <summary>
		/// Fetches the XMLTV icons of the mapped channels to &lt;userdata&gt;media/channels/; icons
		/// already there are kept.
		/// </summary>
		public void DownloadIconsForChannels()
		{
			foreach (KeyValuePair<string, List<Channel>> file in GetChannelsByFile())
			{
				try
				{
					Dictionary<string, XmltvMapping> byId = new Dictionary<string, XmltvMapping>();
					foreach (XmltvMapping mapping in GetMappings(file.Key))
						byId[mapping.stationID] = mapping;
					foreach (Channel channel in file.Value)
					{
						string id = GetMapping(channel).MappingId;
						if (!byId.ContainsKey(id) || byId[id].icon == null)
							continue;
						string url = byId[id].icon;
						string name = channel.Name;
						// The cleaned channel name becomes the file name, so two names that differ
						// only in invalid characters share one icon.
						foreach (char c in Path.GetInvalidFileNameChars())
							name = name.Replace(c.ToString(), "");
						// The extension is .jpg when ".jpg" appears anywhere in the URL and .png
						// otherwise, for example ".../logo.jpg?x=1" gives .jpg.
						string target = SettingsHelper.GetInstance().GetUserDataDirectory() + "media" + Path.DirectorySeparatorChar + "channels" + Path.DirectorySeparatorChar + name + (url.Contains(".jpg") ? ".jpg" : ".png");
						// An existing file is never replaced, so a changed icon URL has no effect
						// while the old file remains.
						if (File.Exists(target))
							continue;
						Directory.CreateDirectory(Path.GetDirectoryName(target));
						using (WebClient2 wc = new WebClient2(30000))
						{
							wc.DownloadFile(url, target);
						}
					}
				}
				catch (Exception ex)
				{
					// One failed download ends that source's loop, and the remaining sources are
					// still tried.
					Logger.Error("Unable to download XMLTV icons from " + IPTVLogging.HostOnlyForLogging(file.Key) + ": " + ex.Message);
				}
			}
		}

		private static DateTime ParseTime(string text)
		{
			// "20240101120000 +0100"; the offset may be missing (UTC then).
			text = text.Trim();
			// A stamp shorter than 14 digits is padded with zeros, so "202401011200" reads as
			// 12:00:00 UTC.
			string stamp = text.Length >= 14 ? text.Substring(0, 14) : text.PadRight(14, '0');
			DateTime time = DateTime.ParseExact(stamp, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
			string offset = text.Length > 14 ? text.Substring(14).Trim() : "";
			// Only a five-character +HHMM or -HHMM offset is subtracted: "20240101120000 +0100"
			// gives 11:00 UTC. Any other offset is ignored.
			if (offset.Length == 5 && (offset[0] == '+' || offset[0] == '-'))
			{
				int minutes = int.Parse(offset.Substring(1, 2)) * 60 + int.Parse(offset.Substring(3, 2));
				time = time.AddMinutes(offset[0] == '+' ? -minutes : minutes);
			}
			return time;
		}

		private static string Text(XmlNode node, string path)
		{
			XmlNode child = node.SelectSingleNode(path);
			return child == null ? "" : child.InnerText.Trim();
		}

		private static EPGEvent ParseProgramme(XmlNode node, int channelOID)
		{
			EPGEvent evt = new EPGEvent();
			evt.ChannelOID = channelOID;
			// A programme without a start attribute throws and ends that source's read, keeping
			// the events already added. A missing stop gives a zero-length event.
			evt.StartTime = ParseTime(node.Attributes["start"].InnerText);
			evt.EndTime = node.Attributes["stop"] != null ? ParseTime(node.Attributes["stop"].InnerText) : evt.StartTime;
			evt.Title = Text(node, "title");
			evt.Subtitle = Text(node, "sub-title");
			evt.Description = Text(node, "desc");
			foreach (XmlNode category in node.SelectNodes("category"))
				evt.Genres.Add(category.InnerText.Trim());
			foreach (XmlNode actor in node.SelectNodes("credits/actor"))
				evt.Cast.Add(actor.InnerText.Trim());
			foreach (XmlNode crew in node.SelectNodes("credits/director|credits/writer|credits/producer"))
				evt.Crew.Add(crew.InnerText.Trim());
			evt.Rating = Text(node, "rating/value");
			evt.StarRating = Text(node, "star-rating/value");
			evt.Aspect = Text(node, "video/aspect");
			evt.Audio = Text(node, "audio/stereo");
			evt.Quality = Text(node, "video/quality");
			evt.FirstRun = node.SelectSingleNode("new") != null || node.SelectSingleNode("premiere") != null;

			// xmltv_ns numbers from 0: "1.4.0/1" is season 2, episode 5.
			XmlNode ns = node.SelectSingleNode("episode-num[@system='xmltv_ns']");
			if (ns != null)
			{
				string[] parts = ns.InnerText.Split('.');
				int value;
				// Only the text before a '/' is parsed. An empty part, as in ".4.0/1", leaves
				// Season unset but still gives Episode 5.
				if (parts.Length > 0 && int.TryParse(parts[0].Split('/')[0].Trim(), out value))
					evt.Season = value + 1;
				if (parts.Length > 1 && int.TryParse(parts[1].Split('/')[0].Trim(), out value))
					evt.Episode = value + 1;
			}
			XmlNode dd = node.SelectSingleNode("episode-num[@system='dd_progid']");
			if (dd != null)
				evt.UniqueID = dd.InnerText.Trim();

			string date = Text(node, "date");
			// Eight or more characters give that day, four to seven give 1 January of the year
			// ("1999" gives 1999-01-01), and an unparsable date leaves OriginalAirDate unset.
			if (date.Length >= 4)
			{
				try
				{
					evt.OriginalAirDate = date.Length >= 8 ? DateTime.ParseExact(date.Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture) : new DateTime(int.Parse(date.Substring(0, 4)), 1, 1);
				}
				catch (Exception)
				{
				}
			}
			return evt;
		}

		/// <summary>
		/// The listings of every channel mapped to an XMLTV source, read from its file or URL.
		/// </summary>
		public Dictionary<Channel, List<EPGEvent>> UpdateEPG(EPGManager.IEPGUpdateCallback callback)
		{
			Dictionary<Channel, List<EPGEvent>> results = new Dictionary<Channel, List<EPGEvent>>();
			foreach (KeyValuePair<string, List<Channel>> file in GetChannelsByFile())
			{
				// A false return from the callback stops before the next source, and the results
				// gathered so far are returned.
				if (callback != null && !callback.SetEPGUpdateStatus("Reading XMLTV " + IPTVLogging.HostOnlyForLogging(file.Key)))
					break;
				try
				{
					Dictionary<string, List<Channel>> byId = new Dictionary<string, List<Channel>>();
					foreach (Channel channel in file.Value)
					{
						string id = GetMapping(channel).MappingId;
						if (!byId.ContainsKey(id))
							byId[id] = new List<Channel>();
						byId[id].Add(channel);
						// Each mapped channel gets an empty list up front, so it appears in the
						// results even if the source has no programmes for it or fails to load.
						results[channel] = new List<EPGEvent>();
					}

					XmlDocument doc = Load(file.Key);
					foreach (XmlNode programme in doc.SelectNodes("/tv/programme"))
					{
						string id = programme.Attributes["channel"].InnerText;
						if (!byId.ContainsKey(id))
							continue;
						foreach (Channel channel in byId[id])
							results[channel].Add(ParseProgramme(programme, channel.OID));
					}
				}
				catch (Exception ex)
				{
					Logger.Error("Unable to read XMLTV " + IPTVLogging.HostOnlyForLogging(file.Key) + ": " + ex.ToString());
				}
			}
			return results;
		}
	}
}
