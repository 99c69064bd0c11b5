/*
 * Scans broadcast EPG data by tuning capture devices and reading the guide events they collect.
 * UpdateEPG gathers channels whose EPG source is broadcast and may put a synthetic "Freesat EPG"
 * channel first, built for a DVB-S or SAT>IP source. It then tunes each distinct locator once, for
 * up to the configured number of seconds, gathers the events, groups them by channel and saves
 * them through EPGManager. Before events for a capture source are parsed, DetermineMappingsForEPG
 * rebuilds the shared epgMappings field. ListingsFromXML then uses that field to turn each event's
 * "sid:second-part" key into a channel OID, so the two must be called in that order for the same
 * source.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using NorveRix;
using TalneNia;
using System.Xml;
using System.Text.RegularExpressions;
using System.Threading;
using System.Text;
using TalneNia.Visible;

namespace TalneNia
{
    /// <summary>
    /// Instance fields carry state between the scan loop and the parser, so calls on one instance
    /// depend on the order in which UpdateEPG makes them.
    /// </summary>
    public class DVBEPGSource
	{
		/// <summary>
		/// Maps a key built from a service ID and a second part (an ONID, an ATSC physical channel,
		/// "T:" plus a TSID, or a bare TSID) to a channel OID. ListingsFromXML drops any event
		/// whose key is absent here.
		/// </summary>
		Dictionary<string, int> epgMappings = new Dictionary<string, int>();

		/// <summary>
		/// Treats the value as whole or fractional seconds after the Unix epoch in UTC; for
		/// example, 86400 gives exactly one day after the epoch.
		/// </summary>
		private DateTime UnixTimeStampToDateTime(double unixTimeStamp)
		{
			// Unix timestamp is seconds past epoch
			System.DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
			// The base value is already UTC-kind, so ToUniversalTime leaves it unchanged and the
			// result stays in UTC.
			dtDateTime = dtDateTime.AddSeconds(unixTimeStamp).ToUniversalTime();
			return dtDateTime;
		}

		/// <summary>
		/// Returns the MD5 digest of the input's ASCII bytes as uppercase hex, one ToString("X")
		/// piece per byte. ListingsFromXML uses it as the UniqueID for episodes without a season
		/// number. Encoding.ASCII turns non-ASCII characters into '?' before hashing, so inputs
		/// that differ only in such characters give the same hash.
		/// </summary>
		static string GenerateHash(string sDataToHash)
		{
			String sResult = "";
			// Sixteen slots, one for each byte of an MD5 digest.
			String[] sHexValue = new String[16];

			MD5CryptoServiceProvider oMd5Hasher = new MD5CryptoServiceProvider();
			byte[] arrbDataToHash = Encoding.ASCII.GetBytes(sDataToHash);
			byte[] arrbHashValue = oMd5Hasher.ComputeHash(arrbDataToHash);

			for (int counter = 0; counter < arrbHashValue.Length; counter++)
			{
				sHexValue[counter] = arrbHashValue[counter].ToString("X");
				sResult += sHexValue[counter];
			}
			return (sResult);
		}

		/// <summary>
		/// Parses an "/events/event" document into EPGEvents. Only events whose key is in
		/// epgMappings are kept, so DetermineMappingsForEPG must already have run for the same
		/// capture source. A null or empty input returns an empty list. A parse or conversion error
		/// anywhere in the loop is logged, and the events collected before it are returned.
		/// </summary>
		private List<EPGEvent> ListingsFromXML(string xml, string keyOverride = null)
		{
			List<EPGEvent> ret = new List<EPGEvent>();

			if (xml != null && xml != "")
			{
				// The season/episode patterns are tried against the description in the order r,
				// rERAW, rEWA, rEWAC, rEWINA, r2, r3, and the first match wins. For example, "S2
				// E5" matches r with season 2 and episode 5. Because r starts with a greedy .*,
				// the last "S<digits>" that fits is the one used.
				Regex r = new Regex(@".*S(?<SeasonNumber>\d+).?E[p]?(?<EpisodeNumber>\d+)", RegexOptions.IgnoreCase);
				// Matches text such as "(Ep 3:10/s2": episode 3, count 10, season 2. rEWA takes
				// "(Ep 3/s2". rEWAC and rEWINA capture no season, so the season later becomes 0.
				Regex rERAW = new Regex(@"\(Ep[.]? (?<EpisodeNumber>\d+):(?<EpisodeCount>\d+)/s(?<SeasonNumber>\d+)", RegexOptions.IgnoreCase);
				Regex rEWA = new Regex(@"\(Ep[.]? (?<EpisodeNumber>\d+)/s(?<SeasonNumber>\d+)", RegexOptions.IgnoreCase);
				Regex rEWAC = new Regex(@"\(Ep[.]? (?<EpisodeNumber>\d+):(?<EpisodeCount>\d+)", RegexOptions.IgnoreCase);
				Regex rEWINA = new Regex(@"\(Ep[.]? (?<EpisodeNumber>\d+)", RegexOptions.IgnoreCase);
				// Matches text such as "(S1, Ep 4 Part 2)": season 1, episode 4, Part " Part 2".
				// EpisodeNumber is optional here. When it is absent, int.Parse below throws, and
				// the event is kept without season data.
				Regex r2 = new Regex(@" *\(S ?(?<SeasonNumber>[0-9]+),? [Ee]p? ?(?<EpisodeNumber>[0-9]+)?(?<Part>.*)\)", RegexOptions.IgnoreCase);
				Regex r3 = new Regex(@"S(eries)? ?(?<SeasonNumber>[0-9]+),? [Ee](pisode)?p? ?(?<EpisodeNumber>[0-9]+)?(?<Part>.*)", RegexOptions.IgnoreCase);
				// A four-digit year in parentheses; it is applied only to events longer than 90
				// minutes.
				Regex rsky = new Regex(@"\((?<Year>\d{4})\)", RegexOptions.IgnoreCase);

				try
				{
					XmlDocument doc = new XmlDocument();
					doc.LoadXml(xml);

					// Off Windows, every event key uses "0" as its second part. A keyOverride
					// replaces the second part on any platform.
					bool isWindows = RuntimePlatform.IsWindows();

					foreach (System.Xml.XmlNode node in doc.SelectNodes("/events/event"))
					{
						string sid = node.SelectSingleNode("sid").InnerText;
						string onid = node.SelectSingleNode("onid").InnerText;

						if (!isWindows)
							onid = "0";

						if (keyOverride != null)
							onid = keyOverride;

						// For example, sid "4165" and onid "2" give the key "4165:2".
						string key = sid + ":" + onid;
						if (epgMappings.ContainsKey(key))
						{
							int channelOID = epgMappings[key];

							string title = node.SelectSingleNode("name").InnerText;
							// Strips the control characters U+0086 and U+0087 so they never reach
							// the stored title.
							title = title.Replace("\u0086", "").Replace("\u0087", "");
							string description = node.SelectSingleNode("description").InnerText;
							// Start and duration may be decimal or "0x"-prefixed hex; see
							// ParseInt.
							int startUT = ParseInt(node.SelectSingleNode("start").InnerText);
							int duration = ParseInt(node.SelectSingleNode("duration").InnerText);

							// Cuts the fixed prefix after its first ':', and the +2 also skips the
							// space after it.
							if (title.StartsWith("Prime Flicks: "))
							{
								title = title.Substring(title.IndexOf(":") + 2);
							}

							EPGEvent evt = new EPGEvent();

							// Keeps a badly shaped continuation from dropping the event; the
							// failure is only logged.
							try
							{
								// Joins a title split across fields. For example, title "The
								// Big..." with description "...Match: Live coverage." gives idx 5
								// at the ':', which comes before the '.'. The title becomes "The
								// Big Match" and the description "Live coverage.". A ':' is used
								// only when a '.' is also present after it, and the split is
								// applied only when the delimiter falls at position 1 to 19.
								if (description.StartsWith("...") && title.EndsWith("..."))
								{
									description = description.Substring(3);
									int idx = description.IndexOf('.');
									int idx2 = description.IndexOf(':');
									if (idx2 != -1 && idx2 < idx)
									{
										idx = idx2;
									}
									if (idx > 0 && idx < 20)
									{
										string subtitle = description.Substring(0, idx).Trim();
										title = title.Replace("...", " ") + subtitle;
										description = description.Substring(idx + 2).Trim();
									}
								}
							}
							catch (Exception)
							{
								NorveRix.Logger.Debug("Unexpected error handling '...'");
							}

							evt.Title = title;
							evt.Description = description;
							evt.ChannelOID = channelOID;
							evt.StartTime = UnixTimeStampToDateTime(startUT);
							// The end time is the start plus the duration in seconds.
							evt.EndTime = evt.StartTime.AddSeconds(duration);

							XmlNode genreNode  = node.SelectSingleNode("genre");
							if (genreNode != null)
							{
								// Segments are split on ';' and appended as they are, empty
								// segments included.
								string[] genres = genreNode.InnerText.Split(new char[]{';'});
								evt.Genres.AddRange(genres);
							}

							XmlNode epgNode  = node.SelectSingleNode("crid");
							if (epgNode != null)
							{
								// A crid value becomes the UniqueID, but a season/episode match
								// below overwrites it.
								evt.UniqueID = epgNode.InnerText;
							}

							// 90 * 60 = 5400 seconds. A longer event with "(YYYY)" in its
							// description gets January 1 of that year (UTC) as its
							// OriginalAirDate.
							if (duration > 90 * 60) // movie assumption
							{
								Match mSky = rsky.Match(description);
								if (mSky.Success)
								{
									try
									{

										string year = mSky.Groups["Year"].Value;

										// A year outside DateTime's range throws, and the catch
										// leaves OriginalAirDate unset.
										evt.OriginalAirDate = new DateTime(int.Parse(year), 1, 1, 0, 0, 0, DateTimeKind.Utc);
									}
									catch (Exception)
									{
									}
								}

							}

							Match m = r.Match(description);
							if (!m.Success)
							{
								m = rERAW.Match(description);
							}
							if (!m.Success)
							{
								m = rEWA.Match(description);
							}
							if (!m.Success)
							{
								m = rEWAC.Match(description);
							}
							if (!m.Success)
							{
								m = rEWINA.Match(description);
							}
							if (!m.Success)
							{
								m = r2.Match(description);
							}
							if (!m.Success)
							{
								m = r3.Match(description);
							}
							if (m.Success)
							{
								try
								{
									string season = m.Groups["SeasonNumber"].Value;
									// SeasonNumber is empty when the matching pattern has no such
									// group, or the group did not take part in the match, so it
									// becomes 0.
									if (season == "")
									{
										season = "0";
									}

									string episode = m.Groups["EpisodeNumber"].Value;

									evt.Season = int.Parse(season);
									evt.Episode = int.Parse(episode);

									if (evt.Subtitle == null || evt.Subtitle == "")
									{
										// Pads with D2, so season 1 episode 5 gives "S01E05",
										// while 12 stays "12".
										evt.Subtitle = "S" + evt.Season.ToString("D2") + "E" + evt.Episode.ToString("D2");
									}

									// replace the "S1 E1 ..." code in the description at the beginning
									if (evt.Season != 0 || evt.Episode != 0)
									{
										// Uses unpadded numbers, so the description "S1 E5 The
										// heist" becomes "The heist".
										string episodeFormat = "S" + evt.Season.ToString() + " E" + evt.Episode.ToString();
										if (description.StartsWith(episodeFormat))
										{
											description = description.Substring(episodeFormat.Length).TrimStart();
										}
									}

									evt.Description = description;

									// With no season, the ID is a hash of title, episode and
									// description. Otherwise it reads, for example,
									// "Title-S001E005" with three-digit padding, plus "-" and the
									// Part text when r2 or r3 captured one.
									if (evt.Season == 0)
									{
										evt.UniqueID = GenerateHash(String.Format("{0}{1}{2}", evt.Title, evt.Episode, evt.Description));
									}
									else
									{
										evt.UniqueID = String.Format(evt.Title + "-S{0:d3}E{1:d3}", evt.Season, evt.Episode);
										if (m.Groups["Part"] != null && m.Groups["Part"].Value != "")
										{
											evt.UniqueID = evt.UniqueID + "-" + m.Groups["Part"].Value;
										}
									}
								}
								catch (Exception)
								{
								}
							}
							// The event is added even when season/episode parsing failed inside
							// the try.
							ret.Add(evt);
						}
					}
				}
				catch (Exception ex)
				{
					// Logs the exception and then the whole XML input, which can be large.
					NorveRix.Logger.Debug("Unexpected error parsing listings from host: \r\n" + ex.ToString());
					NorveRix.Logger.Debug("xml:\r\n" + xml);
				}
			}

			return ret;
		}

		private void DumpSkipped()
		{

		}

		SortedDictionary<string, int> unknownCount = new SortedDictionary<string, int>();

		/// <summary>
		/// Rebuilds epgMappings for one capture source. In the first pass, channels mapped to this
		/// source with a broadcast EPG source get "SID:physical_channel" on ATSC devices or
		/// "SID:ONID" otherwise, plus "SID:T:TSID". In the second pass, broadcast-EPG channels not
		/// mapped to the source whose EPGMapping names it with inline tuning get a "SID:TSID" key.
		/// </summary>
		private void DetermineMappingsForEPG(int captureSourceOID)
		{
			// Stays "unknown" unless the recorder is a LocalRecorder, so other recorders always
			// use ONID keys.
			string deviceType = "unknown";
			CaptureSource source = CaptureSource.LoadByOID(captureSourceOID);
			if (source != null && source.Recorder is LocalRecorder)
			{
				deviceType = ((LocalRecorder)source.Recorder).GetDeviceStandard();
			}

			// A new dictionary replaces the old one, so keys from the previously scanned source do
			// not carry over.
			epgMappings = new Dictionary<string, int>();
			List<Channel> channels = Channel.LoadForCaptureSource(captureSourceOID);
			List<int> channelsWithSources = new List<int>();
			foreach (Channel channel in channels)
			{
				if (channel.EPGSource == "DVB/ATSC EPG" || channel.EPGSource == "Freesat (UK)")
				{
					channelsWithSources.Add(channel.OID);
					ChannelMapping cm = channel.GetChannelMapping(captureSourceOID);
					if (cm == null)
					{
						// Falls back to an inline <tuning> element in the channel's EPGMapping
						// XML; its OuterXml is used as the tuning string.
						if (channel.EPGMapping.Contains("<tuning>"))
						{
							XmlDocument doc = new XmlDocument();
							doc.LoadXml(channel.EPGMapping);
							string tuning = doc.SelectSingleNode("/epg/tuning").OuterXml;

							cm = new ChannelMapping(captureSourceOID, 1, tuning, 1);
						}
					}
					if (cm != null)
					{
						// by physical channel
						if (deviceType == "ATSC")
						{
							if (cm != null)
							{
								// A tuning without a physical_channel throws here and is ignored.
								// The channel then gets no ATSC key but still gets the TSID key
								// below.
								try
								{
									XmlDocument doc = new XmlDocument();
									doc.LoadXml(cm.Tuning);
									string pc = doc.SelectSingleNode("/tuning/locator/physical_channel").InnerText;
									string key = cm.SID.ToString() + ":" + pc;
									epgMappings[key] = channel.OID;
								}
								catch (Exception)
								{

								}
							}
						}
						else
						{
							string key = cm.SID.ToString() + ":" + cm.ONID.ToString();
							epgMappings[key] = channel.OID;
						}
						// The ":T:" marker keeps this key apart from an ONID key with the same
						// numbers; for example, SID 101 and TSID 5 give "101:T:5".
						string keyTSID = cm.SID.ToString() + ":T:" + cm.TSID.ToString();
						epgMappings[keyTSID] = channel.OID;
					}
				}
			}

			List<Channel> allChannels = Channel.LoadAll();
			foreach (Channel channel in allChannels)
			{
				if (channel.EPGSource == "DVB/ATSC EPG" || channel.EPGSource == "Freesat (UK)")
				{
					// Channels already handled in the first pass are skipped.
					if (!channelsWithSources.Contains(channel.OID))
					{
						// hm, broadcast EPG but no mapping on capture source
						if (channel.EPGMapping.Contains("<tuning>") && channel.EPGMapping.Contains("<capture_source>" + captureSourceOID.ToString() + "</capture_source>"))
						{
							// Only channels whose EPGMapping text holds both an inline tuning and
							// this source's OID as capture_source reach this point.
							XmlDocument doc = new XmlDocument();
							doc.LoadXml(channel.EPGMapping);
							string tuning = doc.SelectSingleNode("/epg/tuning").OuterXml;

							ChannelMapping cm = new ChannelMapping(captureSourceOID, 1, tuning, 1);
							// This key has no ":T:" marker; for example, SID 101 and TSID 5 give
							// "101:5".
							string keyTSID = cm.SID.ToString() + ":" + cm.TSID.ToString();
							epgMappings[keyTSID] = channel.OID;
						}
					}
				}
			}
		}

		/// <summary>
		/// "0x1F" gives 31, and any other text is parsed as decimal. Non-numeric text throws
		/// FormatException, which ListingsFromXML's outer catch turns into an early stop.
		/// </summary>
		private int ParseInt(string val)
		{
			if (val.StartsWith("0x"))
			{
				return Convert.ToInt32(val, 16);
			}
			return int.Parse(val);
		}

        /// <summary>
        /// Runs a full broadcast EPG scan. Each channel's locator is processed at most once: it is
        /// tuned for up to EPGScanSeconds, its events are collected, grouped by channel and saved
        /// through EPGManager. The callback receives status text. A false return cancels the scan
        /// once the current locator's stream has been stopped, and nothing from that locator is
        /// saved.
        /// </summary>
        public Dictionary<Channel, List<EPGEvent>> UpdateEPG(IEPGUpdateCallback callback)
        {
			NorveRix.Logger.Debug("Doing EPG update from broadcast DVB/ATSC EPG");
			Dictionary<Channel, List<EPGEvent>> epg = new Dictionary<Channel, List<EPGEvent>>();

			List<Channel> broadcastEPGChannels = new List<Channel>();

			List<Channel> allChannels = Channel.LoadAll();
			// Reset on each scan.
			unknownCount = new SortedDictionary<string, int>();
			bool shouldGrabFreesatLocally = false;
			string freesatLocator = null;
			string freesatLocator2 = null;

			Dictionary<string, Channel> freesatChannels = new Dictionary<string,Channel>();
            Dictionary<int, Channel> channelsByOID = new Dictionary<int, Channel>();
            List<Channel> freesatList = new List<Channel>();
			// A channel counts as broadcast EPG only if its EPGMapping text contains
			// "capture_source".
			foreach (Channel channel in allChannels)
			{
                channelsByOID[channel.OID] = channel;
				if (channel.EPGSource == "DVB/ATSC EPG" && channel.EPGMapping.Contains("capture_source"))
				{
					broadcastEPGChannels.Add(channel);
				}
				else if (channel.EPGSource == "Freesat (UK)" && channel.EPGMapping.Contains("capture_source"))
				{
					shouldGrabFreesatLocally = true;

					// Only the first "Freesat (UK)" channel with a mapping whose Locator contains
					// "diseqc" supplies freesatLocator. The modulation, rolloff and pilot lines
					// are removed for either line ending; a line ending any other way stays.
					if (freesatLocator == null)
					{
						foreach (ChannelMapping map in channel.Mappings)
						{
							if (map.Locator.Contains("diseqc"))
							{
								freesatLocator = map.tuning;
								freesatLocator = freesatLocator.Replace("<modulation>8PSK</modulation>" + "\r\n", "");
                                freesatLocator = freesatLocator.Replace("<modulation>8PSK</modulation>" + "\n", "");
                                freesatLocator = freesatLocator.Replace("<rolloff>0.35</rolloff>" + "\r\n", "");
                                freesatLocator = freesatLocator.Replace("<rolloff>0.35</rolloff>" + "\n", "");
                                freesatLocator = freesatLocator.Replace("<pilot>0</pilot>" + "\r\n", "");
                                freesatLocator = freesatLocator.Replace("<pilot>0</pilot>" + "\n", "");
								break;
							}
						}
					}
					broadcastEPGChannels.Add(channel);
                    freesatList.Add(channel);
				}
			}

			List<CaptureSource> srcList = CaptureSource.LoadAll();
			Dictionary<int, CaptureSource> allSources = new Dictionary<int, CaptureSource>();
			foreach (CaptureSource source in srcList)
			{
				allSources[source.OID] = source;
			}
			// Holds the final tuning XML of the synthetic channel, used later when that channel
			// has no mapping for the chosen source.
			string originalSatIPTuning = "";
			string satipTuning = null;

			if (shouldGrabFreesatLocally)
			{
				NorveRix.Logger.Debug("Looking for local DVB-S device first");
				int capSrcOID = 0;
				// The first enabled, present DVB-S source wins.
				foreach (CaptureSource source in CaptureSource.LoadAll())
				{
					if (source.Enabled && source.Present && source.SourceType == "DVB-S")
					{
						capSrcOID = source.OID;
						break;
					}
				}

				if (capSrcOID == 0)
				{
					NorveRix.Logger.Debug("Looking for alternative SAT>IP device");
					// Fallback: for each enabled, present SAT>IP source in turn, the tuning of its
					// first "Freesat (UK)" channel becomes freesatLocator. The loop stops at the
					// first source once freesatLocator is set.
					foreach (CaptureSource source in CaptureSource.LoadAll())
					{
						if (source.Enabled && source.Present && source.SourceType == "SAT>IP")
						{
							capSrcOID = source.OID;
							foreach (Channel channel in Channel.LoadForCaptureSource(capSrcOID))
							{
								if (channel.EPGSource == "Freesat (UK)")
								{
									freesatLocator = channel.GetChannelMapping(capSrcOID).tuning;
									break;
								}
							}
							if (freesatLocator != null)
							{
								NorveRix.Logger.Debug("Will use device for EPG: " + source.Name);

								XmlDocument doc = new XmlDocument();
								doc.LoadXml(freesatLocator);
								string u = doc.SelectSingleNode("/tuning/locator/base").InnerText;

								// Keeps the base text up to the first '&' (a base "A&B" keeps "A")
								// and appends a fixed tuning query.
								string u2 = u.Substring(0, u.IndexOf("&"));
								satipTuning = u2 + @"&freq=11428&sr=27500&pol=h&fec=23&msys=dvbs&mtype=qpsk&ro=0.35&plts=on&pids=0,3002,3003";
								NorveRix.Logger.Debug("Will use: " + satipTuning);

								break;
							}
						}
					}
				}

				// The flag always holds here, because the outer if tested it, so this runs
				// whenever a Freesat locator was found. If no DVB-S
				// or SAT>IP source was found, capSrcOID stays 0 and that value is used for the
				// mapping.
				if (shouldGrabFreesatLocally && freesatLocator != null)
				{
					NorveRix.Logger.Debug("About to setup freesat channel locator");

					Channel fsChannel = new Channel();
					fsChannel.Name = "Freesat EPG";

					XmlDocument doc = new XmlDocument();
					doc.LoadXml(freesatLocator);

					// The setting must have four comma-separated parts, which are used in order as
					// frequency, polarity, symbol rate and FEC.
					string t = SettingsHelper.GetInstance().GetSetting("/Settings/General/FreesatEPGTuning", "11428,H,27500,23");
					NorveRix.Logger.Debug("Using Freesat EPG Tuning: " + t);
					string[] tParts = t.Split(new char[] { ',' });

					// A SAT>IP tuning replaces both base and url. Otherwise the locator fields
					// come from the setting.
					if (satipTuning != null)
					{
						doc.SelectSingleNode("/tuning/locator/base").InnerText = satipTuning;
						doc.SelectSingleNode("/tuning/url").InnerText = satipTuning;
					}
					else
					{
						doc.SelectSingleNode("/tuning/locator/frequency").InnerText = tParts[0];
						doc.SelectSingleNode("/tuning/locator/polarity").InnerText = tParts[1];
						doc.SelectSingleNode("/tuning/locator/symbol_rate").InnerText = tParts[2];
						doc.SelectSingleNode("/tuning/locator/fec").InnerText = tParts[3];
					}

					// The indented XML string becomes the mapping's tuning, originalSatIPTuning
					// and the new freesatLocator.
					StringWriter sw = new System.IO.StringWriter();
					XmlTextWriter xtw = new XmlTextWriter(sw);
					xtw.Formatting = System.Xml.Formatting.Indented;
					doc.WriteTo(xtw);
					xtw.Flush();

					NorveRix.Logger.Debug("Adding freesat mapping for " + capSrcOID.ToString() + "\n" + sw.ToString());

					originalSatIPTuning = sw.ToString();
					ChannelMapping cm = new ChannelMapping(capSrcOID, 1, sw.ToString(), 1);
					fsChannel.SetChannelMapping(capSrcOID, cm);
					// The mapping text is the marker that the scan loop checks for when a channel
					// has no mapping.
					string epgMapping = "";
					epgMapping += "<epg>" + "\r\n";
					epgMapping += "  <source>" + "DVB/ATSC EPG" + "</source>" + "\r\n";
					epgMapping += "  <capture_source>" + capSrcOID.ToString() + "</capture_source>" + "\r\n";
					epgMapping += "  <mapping>" + "9191:9191:9191" + "</mapping>" + "\r\n";
					epgMapping += "</epg>" + "\r\n";
					fsChannel.EPGSource = "DVB/ATSC EPG";
					fsChannel.EPGMapping = epgMapping;
					NorveRix.Logger.Debug("Has freesat channels. Will use source:\r\n" + epgMapping.ToString());
					// Placed first, so it is scanned before the other channels and its locator
					// enters skipFreq first.
					broadcastEPGChannels.Insert(0, fsChannel);
					freesatLocator = sw.ToString();

					NorveRix.Logger.Debug("Has freesat channels. Will use locator:\r\n" + freesatLocator);
				}
			}
			NorveRix.Logger.Debug("Number of broadcastEPGChannels: " + broadcastEPGChannels.Count);

			bool userCancelled = false;

			// Entries are separated by '~'. In each one, the "SID..." token up to the next space
			// (or the end) is replaced with "SID:100000", so "12345 H SID:6789 X" becomes "12345 H
			// SID:100000 X" and entries that differ only in their SID compare equal.
			string[] ignoreChannels = SettingsHelper.GetInstance().GetSetting("/Settings/General/EPGScanIgnore", "").Split(new char[] { '~' }, StringSplitOptions.RemoveEmptyEntries);

			List<string> ignoreLocators = new List<string>();
			foreach (string line in ignoreChannels)
			{
				string fixedLine = line;
				if (fixedLine.Contains("SID:"))
				{
					string tpid = fixedLine.Substring(fixedLine.IndexOf("SID"));
					if (tpid.Contains(" "))
					{
						tpid = tpid.Substring(0, tpid.IndexOf(' '));
					}
					fixedLine = fixedLine.Replace(tpid, "SID:100000");
				}
				ignoreLocators.Add(fixedLine);
			}

			// Holds the locators that were scanned or ignored in this run; each is checked before
			// tuning, so a locator is tuned at most once.
			List<string> skipFreq = new List<string>();

            foreach (Channel broadcastEPGChannel in broadcastEPGChannels)
            {
                try
                {
					NorveRix.Logger.Debug("broadcast channel: " + broadcastEPGChannel.Name);
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(broadcastEPGChannel.EPGMapping);
                    // The capture source OID is read from the channel's EPGMapping XML.
                    int captureSourceOID = int.Parse(doc.SelectSingleNode("/epg/capture_source").InnerText);
					NorveRix.Logger.Debug("captureSourceOID: " + captureSourceOID.ToString());

					// If that source is unknown or absent, the first other mapped source that is
					// present takes its place.
					if (!allSources.ContainsKey(captureSourceOID) || !allSources[captureSourceOID].Present)
					{
						if (broadcastEPGChannel.Mappings.Count > 0)
						{
							foreach (ChannelMapping cm in broadcastEPGChannel.Mappings)
							{
								if (cm.captureSourceOID != captureSourceOID)
								{
									if (allSources[cm.captureSourceOID].Present)
									{
										captureSourceOID = cm.captureSourceOID;
										break;
									}
								}
							}
						}
					}
					if (allSources.ContainsKey(captureSourceOID))
					{
						NorveRix.Logger.Debug("found capture source");
						ChannelMapping cm = broadcastEPGChannel.GetChannelMapping(captureSourceOID);

						// The synthetic channel has no stored mapping, so its serialized tuning is
						// used.
						if (cm == null && broadcastEPGChannel.Name == "Freesat EPG")
						{
							cm = new ChannelMapping(captureSourceOID, 1, originalSatIPTuning, 1);
						}

						// windows is broken bacause it doesn't show the SID in the channel scan. we need to fix it
						if (cm != null && RuntimePlatform.IsWindows())
						{
							cm = new ChannelMapping(captureSourceOID, 1, cm.tuning.Replace("<service_id>" + cm.SID.ToString() + "</service_id>", "<service_id>100000</service_id>"), cm.serviceType);
						}


						// Falls back to an inline <tuning> element in EPGMapping.
						if (cm == null)
						{
							if (broadcastEPGChannel.EPGMapping.Contains("<tuning>"))
							{
								XmlDocument doc2 = new XmlDocument();
								doc2.LoadXml(broadcastEPGChannel.EPGMapping);
								string tuning = doc2.SelectSingleNode("/epg/tuning").OuterXml;

								cm = new ChannelMapping(captureSourceOID, 1, tuning, 1);
							}
						}
						if (cm == null)
						{
							// Channels carrying the synthetic marker reuse freesatLocator.
							if (broadcastEPGChannel.EPGMapping.Contains("9191:9191:9191"))
							{
								// we have an old freesat channel. can't tell for sure what it was. just assume it's locator 1
								string tuning = freesatLocator;
								cm = new ChannelMapping(captureSourceOID, 1, tuning, 1);
								NorveRix.Logger.Debug("Forcing use of freesat locator");
							}
							else if (broadcastEPGChannel.EPGMapping.Contains("9191:9191:9192"))
							{
								// we have an old freesat channel. can't tell for sure what it was. just assume it's locator 2
								string tuning = freesatLocator2;
								cm = new ChannelMapping(captureSourceOID, 1, tuning, 1);
								NorveRix.Logger.Debug("Forcing use of freesat locator2");
							}
						}

		                if (cm != null)
		                {
							NorveRix.Logger.Debug("mapping: \n" + cm.tuning);
		                    doc.LoadXml(cm.tuning);
		                    string locator = "";
		                    // The dedup key is the text of the whole locator element when it has a
		                    // frequency, just the frequency text for type "HDHR", or otherwise the
		                    // base text.
		                    if (doc.SelectSingleNode("/tuning/locator/frequency") != null)
		                    {
		                        locator = doc.SelectSingleNode("/tuning/locator").InnerText;
								if (doc.SelectSingleNode("/tuning/type") != null && doc.SelectSingleNode("/tuning/type").InnerText == "HDHR")
		                        {
									if (doc.SelectSingleNode("/tuning/locator/frequency") != null)
			                        {
				                        locator = doc.SelectSingleNode("/tuning/locator/frequency").InnerText;
			                        }
			                        else if (doc.SelectSingleNode("/tuning/locator/freq") != null)
			                        {
				                        locator = doc.SelectSingleNode("/tuning/locator/freq").InnerText;
			                        }
		                        }
		                    }
		                    else
		                    {
		                        locator = doc.SelectSingleNode("/tuning/locator/base").InnerText;
		                    }

		                    // An ignore-list match is reported through the callback and marked as
		                    // skipped, so later channels on the same locator are skipped too.
		                    if (!skipFreq.Contains(locator) && broadcastEPGChannel.EPGSource == "DVB/ATSC EPG" && ignoreLocators.Contains(cm.ReadableSummary(false)))
		                    {
								if (callback != null)
									callback.SetEPGUpdateStatus("Skipping: " + cm.ReadableSummary(false));
		                        skipFreq.Add(locator);
		                    }

		                    if (!skipFreq.Contains(locator) && broadcastEPGChannel.EPGSource == "DVB/ATSC EPG")
		                    {
				                // A two-minute dummy recording starting now tests CanRecord. A
				                // busy device is skipped, except for the synthetic channel, and
				                // the locator is still marked done below.
				                ScheduledRecording r = new ScheduledRecording();
				                r.ChannelName = broadcastEPGChannel.Name;
				                r.ChannelOID = broadcastEPGChannel.OID;
				                r.StartTime = DateTime.Now.ToUniversalTime();
				                r.EndTime = r.StartTime.AddMinutes(2.0);

				                if (broadcastEPGChannel.Name != "Freesat EPG" && (allSources[captureSourceOID].Present && !allSources[captureSourceOID].CanRecord(r)))
				                {
					                NorveRix.Logger.Debug("EPG scan skipped for locator. Device is in-use. Locator:\r\n" + cm.tuning);
                                }
                                else
                                {
						                NorveRix.Logger.Debug("Processing locator for '" + broadcastEPGChannel.Name + "'");
                                    try
                                    {
						                int capSrcOIDForEPG = captureSourceOID;

				                        // Must run before any ListingsFromXML call for this
				                        // source.
				                        DetermineMappingsForEPG(capSrcOIDForEPG);

                                        // Stream output goes to the null device, or to a fixed
                                        // path on Windows.
                                        string dummyFilename = "/dev/null";

                                        if (RuntimePlatform.IsWindows())
                                        {
                                            dummyFilename = "c:\\devxxxxxx\\null.ts";
                                        }

						                string test;
						                // A graphID of 0 means the stream did not start.
						                int graphID = allSources[captureSourceOID].Recorder.StartStream(cm, dummyFilename, out test);
						                if (graphID != 0)
						                {
							                if (allSources[captureSourceOID].Recorder is LocalRecorder)
							                {
								                ((LocalRecorder)allSources[captureSourceOID].Recorder).GetBroadcastListingsXML();
							                }

                                            TalneNia.Utility.PowerManagement.GetInstance().PreventStandby();

							                List<EPGEvent> listingList = new List<EPGEvent>();
							                // ATSC and QAM sources have their XML read only once,
							                // after the wait; other local recorders are polled.
							                bool nonVctWantsXml = false;
                                            if (allSources[captureSourceOID].SourceType == "ATSC" || allSources[captureSourceOID].SourceType == "QAM")
                                            {
								                nonVctWantsXml = true;
							                }

                                            // One iteration takes about a second (a 990 ms sleep),
                                            // so the default 60 gives roughly a minute. The status
                                            // text drops codec tags and everything from "pids="
                                            // on.
                                            int epgScanSecs = SettingsHelper.GetInstance().GetSetting("/Settings/General/EPGScanSeconds", 60);
							                DateTime quitTime = DateTime.Now;

							                for (int i = epgScanSecs; i > 0; i--)
							                {
                                                String updateText = cm.ReadableSummary(false);
                                                updateText = updateText.Replace("(H.264)", "");
                                                updateText = updateText.Replace("(MPEG2)", "");
                                                if (updateText.Contains("pids="))
                                                {
                                                    updateText = updateText.Substring(0, updateText.IndexOf("pids="));
                                                }

                                                // A false return from the callback cancels: the loop
                                                // exits and nothing from this locator is saved.
                                                if (callback != null && callback.SetEPGUpdateStatus("Scanning " + updateText + "\r\n" + i.ToString() + " seconds remaining...") == false)
								                {
									                userCancelled = true;
									                break;
								                }

								                Thread.Sleep(990);
								                try
								                {
									                // SATIPRecorder is not polled. HDHomeRunRecorder is
									                // asked for completion, and i = 0 ends the loop
									                // after the decrement. Other recorders have their
									                // full XML re-read and appended on each pass.
									                if (nonVctWantsXml == false && (!(allSources[captureSourceOID].Recorder is SATIPRecorder)))
									                {
										                if (allSources[captureSourceOID].Recorder is HDHomeRunRecorder)
										                {
											                if (((HDHomeRunRecorder)allSources[captureSourceOID].Recorder).EPGComplete())
											                {
												                i = 0; // we're done!
											                }
										                }
										                else
										                {
											                string listingsXML = ((LocalRecorder)allSources[captureSourceOID].Recorder).GetBroadcastListingsXML();
											                List<EPGEvent> listings = ListingsFromXML(listingsXML);
											                if (listings != null)
											                {
                                                                NorveRix.Logger.Debug("Got " + listings.Count + " events");
												                foreach (EPGEvent evt in listings)
												                {
													                // Only events for channels known to this scan are
													                // kept.
													                if (channelsByOID.ContainsKey(evt.ChannelOID))
													                {
														                listingList.Add(evt);
													                }
												                }
												                quitTime = DateTime.Now;
											                }
										                }
									                }
								                }
								                catch (Exception ex)
								                {
									                NorveRix.Logger.Error("Unexpected error getting dynamic event list: " + ex.ToString());
								                }
							                }

						                    // nonVcr EPG accumilitive during scan
						                    if (allSources[captureSourceOID].Recorder is SATIPRecorder)
						                    {
							                    listingList.AddRange(((SATIPRecorder)allSources[captureSourceOID].Recorder).GetBroadcastListings());
						                    }
						                    else if (allSources[captureSourceOID].Recorder is HDHomeRunRecorder)
						                    {
							                    listingList.AddRange(((HDHomeRunRecorder)allSources[captureSourceOID].Recorder).GetBroadcastListings());
						                    }
						                    else if (nonVctWantsXml)
						                    {
							                    string listingsXML = ((LocalRecorder)allSources[captureSourceOID].Recorder).GetBroadcastListingsXML();

							                    string keyOverride = null;
							                    try
							                    {
								                    XmlDocument doc2 = new XmlDocument();
								                    doc2.LoadXml(cm.Tuning);
								                    keyOverride = doc2.SelectSingleNode("/tuning/locator/physical_channel").InnerText;
							                    }
							                    catch (Exception)
							                    {

							                    }

							                    List<EPGEvent> listings = ListingsFromXML(listingsXML, keyOverride);
							                    if (listings != null)
							                    {
								                    listingList.AddRange(listings);
								                    quitTime = DateTime.Now;
							                    }
						                    }

							                if (userCancelled == false)
							                {
							                    if (listingList != null && listingList.Count > 0)
							                    {
								                    // Groups events by channel; events whose ChannelOID
								                    // is unknown are dropped.
								                    Dictionary<Channel, List<EPGEvent>> capSrcEvents = new Dictionary<Channel, List<EPGEvent>>();
								                    foreach (EPGEvent evt in listingList)
								                    {
									                    if (channelsByOID.ContainsKey(evt.ChannelOID))
									                    {
										                    Channel c = channelsByOID[evt.ChannelOID];
										                    if (! capSrcEvents.ContainsKey(c))
										                    {
											                    capSrcEvents[c] = new List<EPGEvent>();
										                    }
										                    capSrcEvents[c].Add(evt);
									                    }
								                    }
								                    foreach (Channel channel in capSrcEvents.Keys)
								                    {
									                    NorveRix.Logger.Debug(" - saving " + capSrcEvents[channel].Count + " listings for channel: " + channel.Name);
								                    }

								                    EPGManager.GetInstance().SaveChannelListings(capSrcEvents);
							                    }
							                }

        						            // The stream is stopped after saving, or after a
        						            // cancel.
        						            allSources[captureSourceOID].Recorder.StopStream(graphID);
						                }
						                else
						                {
							                NorveRix.Logger.Debug("Start Stream Failed");
						                }

                                    }
                                    catch (Exception ex)
                                    {
                                        NorveRix.Logger.Error("Unexpected error processing locator for DVB EPG: " + ex.ToString());
                                    }
                                    }

							        // The locator is marked done even when the device was busy or
							        // the stream failed, so it is not retried in this run.
							        skipFreq.Add(locator);
							    }
		                    else if (broadcastEPGChannel.EPGSource != "DVB/ATSC EPG")
		                    {
							    NorveRix.Logger.Debug("Skipping " + broadcastEPGChannel.Name + ". Not DVB EPG.");
		                    }
		                    else
		                    {
							    NorveRix.Logger.Debug("Skipping " + broadcastEPGChannel.Name + ". Already processed locator.");
		                    }
		                }
		                else
		                {
			                NorveRix.Logger.Error("Channel uses broadcast EPG connected to capture source with no mapping: " + captureSourceOID.ToString() + " (channel: " + broadcastEPGChannel.Name + ")");
		                }
	                }
	                else
	                {
		                NorveRix.Logger.Error("Channel uses broadcast EPG connected to non-existant capture source: " + captureSourceOID.ToString() + " (channel: " + broadcastEPGChannel.Name + ")");
	                }
            }
            catch (Exception ex)
            {
								// An error on one channel is logged, and the loop goes on to the
								// next channel.
								NorveRix.Logger.Error("Unexpected EPG error: " + ex.ToString());

            }

				// Cancellation also ends the outer loop over channels.
				if (userCancelled)
				{
			 		break;
				}
			}

			return epg;
        }
    }
}
