/*
 * Looks up, downloads and searches Schedules Direct artwork for EPG events and scheduled
 * recordings. LookupMetadata first checks stored artwork for the event's own id, then the id with
 * "SH" in place of "EP", and finally asks SchedulesDirectArtwork to refresh a series-level id
 * before checking again. GetMetadataForRecording and GetMetadataForFile act only when some channel
 * uses Schedules Direct as its EPG source. Search calls the metadata/programs web endpoint with a
 * session token and sorts each returned image into poster, landscape or fanart entries. Artwork
 * download and per-event retrieval go through one lazily created SchedulesDirectJSONEPGSource per
 * instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using NorveRix;

namespace TalneNia.Metadata
{
	public class SchedulesDirectMetadataPlugin : IMetadataPlugin
	{
		public SchedulesDirectMetadataPlugin()
		{
			SchedulesDirectMetadataPlugin.hasSchedulesDirectChannels = false;
			SchedulesDirectMetadataPlugin.doneCheck = false;
		}

		public string Name
		{
			get
			{
				return this.GetName();
			}
		}

		public string GetName()
		{
			return "SchedulesDirect";
		}

		public bool LookupMetadata(MetadataEntity entity)
		{
			// An event with no id cannot be matched, so it fails early; a null UniqueID still
			// passes this test, and the later checks test it for null.
			if (entity.epgEvent == null || entity.epgEvent.UniqueID == "")
			{
				return false;
			}

			// Both the configured username and the stored username must be non-empty before any
			// lookup is tried.
			if (SettingsHelper.GetInstance().GetSetting("/Settings/General/SchedulesDirectUsername", "").Trim() == ""
				|| SchedulesDirectJSONEPGSource.GetStoredUsername() == "")
			{
				return false;
			}

			bool gotArtwork = SchedulesDirectArtwork.GetArtwork(entity);

			// For a 14-character episode id, Replace turns "EP" into "SH", e.g. "EP012345670003"
			// becomes "SH012345670003", keeping the episode suffix. Only the three artwork URLs
			// are copied back to the caller's entity.
			if (!gotArtwork && entity.epgEvent.UniqueID != null && entity.epgEvent.UniqueID.Length == 14 && entity.epgEvent.UniqueID.StartsWith("EP"))
			{
				EPGEvent tmp = new EPGEvent();
				tmp.UniqueID = entity.epgEvent.UniqueID.Replace("EP", "SH");
				Logger.Debug("No SD artwork for " + entity.epgEvent.UniqueID + " checking " + tmp.UniqueID);
				// A separate entity carrying only the rewritten event leaves the caller's event
				// and id unchanged.
				MetadataEntity tmpEntity = new MetadataEntity(null, null, tmp);
				gotArtwork = SchedulesDirectArtwork.GetArtwork(tmpEntity);
				if (gotArtwork)
				{
					entity.posterURL = tmpEntity.posterURL;
					entity.fanartURL = tmpEntity.fanartURL;
					entity.landscapeURL = tmpEntity.landscapeURL;
				}
			}

			// Use the API to get a lookup and then another refresh to get artwork
			if (!gotArtwork)
			{
				Logger.Debug("SD Did not find artwork in database");
				if (entity.epgEvent.UniqueID != null && entity.epgEvent.UniqueID.Length == 14)
				{
					string uid = entity.epgEvent.UniqueID;
					if (uid.StartsWith("SH") || uid.StartsWith("EP") || uid.StartsWith("MV"))
					{
						if (uid.StartsWith("SH") || uid.StartsWith("EP"))
						{
							// Builds the series id from the eight characters after the prefix plus
							// "0000", e.g. "EP012345670003" becomes "SH012345670000"; "MV" ids are
							// refreshed unchanged.
							uid = "SH" + uid.Substring(2, 8) + "0000";
						}
						List<string> lookupUids = new List<string>();
						lookupUids.Add(uid);
						Logger.Debug("SD will try to refresh artwork for " + uid);
						// Blocks until the refresh finishes, then checks again with the caller's
						// own entity rather than the series id.
						SchedulesDirectArtwork.Refresh(lookupUids).Wait();
						gotArtwork = SchedulesDirectArtwork.GetArtwork(entity);
					}
				}
			}

			return gotArtwork;
		}

		public bool DownloadArtwork(string sourceURL, string filename)
		{
			// The lock only guards creation of the shared source; the download itself runs outside
			// it.
			lock (locker)
			{
				if (source == null)
				{
					source = new SchedulesDirectJSONEPGSource();
				}
			}
			return source.DownloadArtwork(sourceURL, filename);
		}

		public string GetMetadataForRecording(ScheduledRecording recording)
		{
			// The channel scan runs once, and again after a new instance is created. The flags are
			// static, so every instance shares the result.
			if (!doneCheck)
			{
				// Stops at the first channel whose EPGSource is "Schedules Direct". If none
				// matches, the flag stays false, and since doneCheck is set, later calls return
				// null without scanning again.
				List<Channel> channelList = Channel.LoadAll();
				foreach (Channel channel in channelList)
				{
					if (channel.EPGSource == "Schedules Direct")
					{
						SchedulesDirectMetadataPlugin.hasSchedulesDirectChannels = true;
						break;
					}
				}
				doneCheck = true;
			}
			if (SchedulesDirectMetadataPlugin.hasSchedulesDirectChannels)
			{
				EPGEvent epgEvent = null;
				try
				{
					// A parse failure is swallowed and leaves epgEvent null, so GetMetadataForFile
					// then returns null.
					if (recording.CachedEventDetails != null && recording.CachedEventDetails != "")
					{
						epgEvent = EPGEvent.Parse(recording.CachedEventDetails);
					}
				}
				catch (Exception)
				{
				}
				return GetMetadataForFile(null, epgEvent);
			}
			return null;
		}

		public string GetMetadataForFile(string filename)
		{
			return null;
		}

		public string GetMetadataForFile(string filename, EPGEvent epgEvent)
		{
			// The same scan as in GetMetadataForRecording, so whichever method runs first sets
			// both flags.
			if (!doneCheck)
			{
				List<Channel> channelList = Channel.LoadAll();
				foreach (Channel channel in channelList)
				{
					if (channel.EPGSource == "Schedules Direct")
					{
						SchedulesDirectMetadataPlugin.hasSchedulesDirectChannels = true;
						break;
					}
				}
				doneCheck = true;
			}
			// Only EP, MV and SP ids reach the source here; SH ids are excluded, unlike in Search.
			if (SchedulesDirectMetadataPlugin.hasSchedulesDirectChannels && epgEvent != null && epgEvent.UniqueID != null && 
				(epgEvent.UniqueID.StartsWith("EP") || epgEvent.UniqueID.StartsWith("MV") || epgEvent.UniqueID.StartsWith("SP")))
			{
				// one we know can have metadata
				if (source == null)
				{
					source = new SchedulesDirectJSONEPGSource();
				}
				// Returns an empty string when the source found artwork and null otherwise, so the
				// two outcomes stay distinct.
				if (source.GetArtwork(epgEvent))
					return "";
			}
			return null;
		}

		public List<MetadataSearchResult> Search(ScheduledRecording recording)
		{
			if (SettingsHelper.GetInstance().GetSetting("/Settings/General/SchedulesDirectUsername", "").Trim() == ""
				|| SchedulesDirectJSONEPGSource.GetStoredUsername() == "")
			{
				return new List<MetadataSearchResult>();
			}
			
			EPGEvent epgEvent = EPGEvent.Parse(recording.CachedEventDetails);
			if(epgEvent != null && epgEvent.UniqueID != null &&
				(epgEvent.UniqueID.StartsWith ("MV") || epgEvent.UniqueID.StartsWith ("SH") || epgEvent.UniqueID.StartsWith ("EP")))
			{

				// Blocks on the asynchronous search below.
				return Search(epgEvent).Result;
			}

			return new List<MetadataSearchResult>();
		}

		public List<MetadataSearchResult> Search(string fileOrFolder)
		{
			return new List<MetadataSearchResult>();
		}

		/// <summary>
		/// Does not check the username. For SH and EP ids the UniqueID must be at least 10
		/// characters long, or Substring throws.
		/// </summary>
		public async Task<List<MetadataSearchResult>> Search(EPGEvent epgEvent)
		{
			string message = "";
			MetadataSearchResult result = new MetadataSearchResult(this, epgEvent.Title, new Hashtable());
			string uid = epgEvent.UniqueID;
			if (epgEvent.UniqueID.StartsWith("SH") || epgEvent.UniqueID.StartsWith("EP"))
			{
				uid = "SH" + epgEvent.UniqueID.Substring(2, 8) + "0000";
			}
			string requestUrl = SchedulesDirectJSONEPGSource.BASE_URL + "/metadata/programs/" + uid + "?token=" + SchedulesDirectJSONEPGSource.GetToken(out message);

			HttpClient sharedHttpClient = new HttpClient();
			// The User-Agent carries the current version setting, or "0.0.0" when it is unset.
			sharedHttpClient.DefaultRequestHeaders.UserAgent.ParseAdd("LandaRia (" + NorveRix.SettingsHelper.GetInstance().GetSetting("/Settings/Version/CurrentVersion", "0.0.0") + ")");
			HttpRequestMessage httpRequestMessage1 = new HttpRequestMessage(HttpMethod.Get, requestUrl);
			string environment = NorveRix.SettingsHelper.GetInstance().GetSetting("/Settings/General/SchedulesDirectEnvironment", "default");
			// The setting defaults to "default", so the RouteTo header is added whenever
			// GetSetting returns a non-null value.
			if (environment != null)
			{
				httpRequestMessage1.Headers.Add("RouteTo", environment);
				Logger.Debug(requestUrl);
				Logger.Debug("RouteTo: " + environment);
			}

			HttpResponseMessage servicesResponse = await sharedHttpClient.SendAsync(httpRequestMessage1);
			// A failed HTTP status gives an empty list rather than a result with no images.
			if (!servicesResponse.IsSuccessStatusCode)
			{
				Logger.Debug("SD metadata request returned " + (int)servicesResponse.StatusCode);
				return new List<MetadataSearchResult>();
			}

			// Expects a JSON array of image objects; width and height are read as strings and
			// parsed to integers.
			foreach (JObject artworkInfo in JArray.Parse(await servicesResponse.Content.ReadAsStringAsync()))
			{
				string uri = (string)artworkInfo["uri"];
				string category = (string)artworkInfo["category"];
				string size = (string)artworkInfo["size"];
				string text = (string)artworkInfo["text"];
				string aspect = (string)artworkInfo["aspect"];
				string tier = (string)artworkInfo["tier"];
				int width = int.Parse((string)artworkInfo["width"]);
				int height = int.Parse((string)artworkInfo["height"]);
				string dims = string.Format("{0}x{1}", width, height);

				requestUrl = SchedulesDirectJSONEPGSource.BASE_URL + "/image/" + uri;
				// An absolute http(s) uri is used as is; any other uri gets the base URL and
				// "/image/" as a prefix.
				if (uri.StartsWith("http"))
				{
					requestUrl = uri;
				}
				string token = SchedulesDirectJSONEPGSource.GetToken(out message);
				// A token is fetched for each image; a null token discards every image already
				// collected and returns an empty list.
				if (token == null)
					return new List<MetadataSearchResult>();

				requestUrl = requestUrl + "?token=" + token;
				Logger.Debug("Aspect: " + aspect + " url: " + requestUrl);
				// 2x3 images become posters. 16x9 images become landscape, and also fanart when
				// wider than 720, so 1280x720 gives both while 720x405 gives landscape only. Other
				// aspects are ignored.
				if (aspect == "2x3")
				{
					result.images.Add(new MetadataSearchResultImage("poster", requestUrl, dims));
				}
				else if (aspect == "16x9")
				{
					result.images.Add(new MetadataSearchResultImage("landscape", requestUrl, dims));
					if (width > 720)
						result.images.Add(new MetadataSearchResultImage("fanart", requestUrl, dims));
				}
			}
			// The single result is returned even when no image matched.
			return new List<MetadataSearchResult>() { result};
		}

		public void Download(MetadataSearchResult result)
		{
		}

		/// <summary>
		/// This static object is the lock used in DownloadArtwork, shared by every instance.
		/// </summary>
		private static string locker = "lock";
		private static bool hasSchedulesDirectChannels = false;
		private static bool doneCheck = false;
		/// <summary>
		/// Created on first use, in DownloadArtwork or in GetMetadataForFile.
		/// </summary>
		private SchedulesDirectJSONEPGSource source;
	}
}
