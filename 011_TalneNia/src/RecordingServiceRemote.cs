/*
 * Client-side implementation of the recording service that turns each call into an HTTP GET to a
 * server on localhost and reads its JSON replies. One shared instance builds its base address from
 * settings once, and every request uses a fresh client from GetWebClient. Query values are
 * appended to each endpoint path, and replies are parsed with Newtonsoft's JObject. Almost every
 * call catches its own exceptions, logs them and returns a fallback such as null, false, zero, an
 * empty list or DateTime.MinValue, so callers see failure only through those values.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json.Linq;
using System.Web;
using System.Text;

namespace TalneNia
{
	public class RecordingServiceRemote : IRecordingService
	{
		/// <summary>
		/// Built once by the static initializer; the constructor is private, so GetInstance is the
		/// only way to reach it.
		/// </summary>
		static RecordingServiceRemote singleton = new RecordingServiceRemote();
		private string baseURL = "http://localhost:8866";

		/// <summary>
		/// Reads port and protocol a single time, so later changes to those settings do not alter
		/// the address this instance uses.
		/// </summary>
		private RecordingServiceRemote()
		{
			int port = NorveRix.SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/Port", 8866);
			baseURL = NorveRix.SettingsHelper.GetInstance().GetSetting("/Protocol", "http") + "://localhost:" + port.ToString();
		}

		public string GetBaseURL()
		{
			return baseURL;
		}

		/// <summary>
		/// Each call returns a new client, so no two requests share client state.
		/// </summary>
		public System.Net.WebClient GetWebClient()
		{
			WebClient2 wc = new WebClient2();
			wc.Timeout = 20000;
			return wc;
		}

		public static RecordingServiceRemote GetInstance()
		{
			return singleton;
		}

		/// <summary>
		/// Returns the exception message instead of logging it; null means the request completed
		/// and the reply parsed as JSON.
		/// </summary>
		public string CheckServerConnection()
		{
			string errMsg = null;
			try
			{
				string url = baseURL + "/api/GetServerStatus";
				JToken body = JObject.Parse(GetWebClient().DownloadString(url))["body"];
			}
			catch (Exception ex)
			{
				errMsg = ex.Message;
			}

			return errMsg;
		}

		/// <summary>
		/// The directory ID is escaped with Uri.EscapeDataString, while other text parameters use
		/// HttpUtility.UrlEncode. This and the other void commands log and swallow any failure, so
		/// callers cannot tell whether the server acted.
		/// </summary>
		public void ArchiveRecording(NorveRix.ScheduledRecording scheduledRecording, string recordingDirectoryID)
		{
			try
			{
				string url = baseURL + "/api/ArchiveRecording";
				url += "?oid=" + scheduledRecording.OID.ToString();
				url += "&directory=" + Uri.EscapeDataString(recordingDirectoryID);
				GetWebClient().DownloadString(url);
			}
			catch (Exception ex)
			{
				NorveRix.Logger.Error(ex.ToString());
			}
		}

		public void CancelRecording(NorveRix.ScheduledRecording scheduledRecording)
		{
			try
			{
				string url = baseURL + "/api/CancelRecording";
				url += "?oid=" + scheduledRecording.OID.ToString();
				GetWebClient().DownloadString(url);
			}
			catch (Exception ex)
			{
				NorveRix.Logger.Error(ex.ToString());
			}
		}

		public void FlushLogs()
		{
			try
			{
				string url = baseURL + "/api/FlushLogs";
				GetWebClient().DownloadString(url);
			}
			catch (Exception ex)
			{
				NorveRix.Logger.Error(ex.ToString());
			}
		}

		public void GenerateThumbnails(int recordingOID)
		{
			try
			{
				string url = baseURL + "/api/GenerateThumbnails";
				url += "?oid=" + recordingOID.ToString();
				GetWebClient().DownloadString(url);
			}
			catch (Exception ex)
			{
				NorveRix.Logger.Error(ex.ToString());
			}
		}

		public void CancelRecurring(int recurringRecordingOID)
		{
			try
			{
				string url = baseURL + "/api/CancelRecurring";
				url += "?oid=" + recurringRecordingOID.ToString();
				GetWebClient().DownloadString(url);
			}
			catch (Exception ex)
			{
				NorveRix.Logger.Error(ex.ToString());
			}
		}

		public void CleanTempFilesForHandle(int handle)
		{
			try
			{
				string url = baseURL + "/api/CleanTempFilesForHandle";
				url += "?handle=" + handle.ToString();
				GetWebClient().DownloadString(url);
			}
			catch (Exception ex)
			{
				NorveRix.Logger.Error(ex.ToString());
			}
		}

		/// <summary>
		/// A missing "archiving" key passes null to bool.Parse, which throws; that and any network
		/// error end in false, so false also covers "unknown".
		/// </summary>
		public bool CurrentlyArchiving()
		{
			bool archiving = false;
			try
			{
				string url = baseURL + "/api/CurrentlyArchiving";

				archiving = bool.Parse((string)JObject.Parse(GetWebClient().DownloadString(url))["archiving"]);
			}
			catch (Exception ex)
			{
				NorveRix.Logger.Error(ex.ToString());
			}
			return archiving;
		}

		public void DeleteRecording(NorveRix.ScheduledRecording scheduledRecording)
		{
			try
			{
				string url = baseURL + "/api/DeleteRecording";
				url += "?oid=" + scheduledRecording.OID.ToString();
				GetWebClient().DownloadString(url);
			}
			catch (Exception ex)
			{
				NorveRix.Logger.Error(ex.ToString());
			}
		}

		/// <summary>
		/// A reply with a "body" field has it base64-decoded as UTF-8 text, which is returned
		/// instead of the raw reply. Because jsonResponse is assigned before parsing, a reply that
		/// is not JSON or not valid base64 comes back as raw text, and only a failed download
		/// yields null.
		/// </summary>
		public string GetExtraInfo(string key, string extra)
		{
			// Handle this special case and hack around the JSON parsing problem below by returning base64 encoded string
			string jsonResponse = null;
			try
			{
				string url = baseURL + "/api/GetExtraInfo";
				url += "?key=" + HttpUtility.UrlEncode(key);
				url += "&extra=" + HttpUtility.UrlEncode(extra);
				jsonResponse = GetWebClient().DownloadString(url);
				JObject joResponse = JObject.Parse(jsonResponse);
				if (joResponse["body"] != null)
				{
					string b64string = (string)joResponse["body"];
					byte[] plaintextBytes = Convert.FromBase64String(b64string);
					jsonResponse = UTF8Encoding.UTF8.GetString(plaintextBytes);
				}
			}
			catch (Exception ex)
			{
				NorveRix.Logger.Error(ex.ToString());
			}
			return jsonResponse; 
		}

		/// <summary>
		/// Each top-level property becomes a string pair. A property holding an object or array
		/// cannot be cast to string and throws, so the list keeps only the pairs added before it; a
		/// failed download returns an empty list.
		/// </summary>
		public List<KeyValuePair<string, string>> GetMediaInfo(string filename)
		{
			List<KeyValuePair<string, string>> metadataList = new List<KeyValuePair<string, string>>();
			try
			{
				string url = baseURL + "/api/GetMediaInfo";
				url += "?filename=" + HttpUtility.UrlEncode(filename);
				JObject metaData = JObject.Parse(GetWebClient().DownloadString(url));
				foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> pair in metaData)
				{
                    string key = pair.Key;
                    string value = (string)pair.Value;
                    metadataList.Add(new KeyValuePair<string, string>(key, value));
				}
			}
			catch (Exception ex)
			{
				NorveRix.Logger.Error(ex.ToString());
			}
			return metadataList;
		}

        /// <summary>
        /// The server sends DateTime ticks, in 100-nanosecond units since 0001-01-01. A failure
        /// returns DateTime.MinValue, which a tick count of 0 also produces, so the two cannot be
        /// told apart; negative ticks throw and end the same way.
        /// </summary>
        public DateTime GetLastRecordingListChangeTime()
        {
            DateTime time = DateTime.MinValue;
            try
            {
                string url = baseURL + "/api/GetLastRecordingListChangeTime";

                long ticks = (long)JObject.Parse(GetWebClient().DownloadString(url))["lastRecordingListChangeTime"];
                time = new DateTime(ticks);
            }
            catch (Exception ex)
            {
                NorveRix.Logger.Error(ex.ToString());
            }
            return time;
        }

        public DateTime GetLastResumeChangeTime()
        {
            DateTime time = DateTime.MinValue;
            try
            {
                string url = baseURL + "/api/GetLastResumeChangeTime";

                long ticks = (long)JObject.Parse(GetWebClient().DownloadString(url))["lastResumeChangeTime"];
                time = new DateTime(ticks);
            }
            catch (Exception ex)
            {
                NorveRix.Logger.Error(ex.ToString());
            }
            return time;
        }

		/// <summary>
		/// Throws on every call, so code holding an IRecordingService must not reach this on the
		/// remote instance; GetStreamType does the same.
		/// </summary>
		public string GetMultiAvailable(int captureSourceOID)
		{
            // Not applicable to remote service
            throw new NotSupportedException();
		}

		/// <summary>
		/// Returns the "status" field when present, and otherwise the whole reply text, including a
		/// reply that is not JSON; null comes back only if the download fails.
		/// </summary>
		public string GetServerStatus()
		{
			string status = null;
			try
			{
				string url = baseURL + "/api/GetServerStatus";
				status = GetWebClient().DownloadString(url);
				JObject joResponse = JObject.Parse(status);
				if (joResponse["status"] != null)
				{
					status = (string)joResponse["status"];
				}
			}
			catch (Exception ex)
			{
				NorveRix.Logger.Error(ex.ToString());
			}
			return status;
		}

		public NorveRix.StreamType GetStreamType(int handle)
		{
            // Not applicable to remote service
            throw new NotSupportedException();
		}

		/// <summary>
		/// The OID of the recording the server keeps the stream's file as, or 0 on failure.
		/// </summary>
		public int KeepCurrentStreamFile(int handle)
		{
			int oid = 0;
			try
			{
				string url = baseURL + "/api/KeepCurrentStreamFile";
				url += "?handle=" + handle.ToString();
				// The "oid" value is cast to string before int.Parse, so both a JSON number and a
				// quoted number parse; a missing field throws and leaves 0.
				oid = int.Parse((string)JObject.Parse(GetWebClient().DownloadString(url))["oid"]);
			}
			catch (Exception ex)
			{
				NorveRix.Logger.Error(ex.ToString());
			}
			return oid;
		}

		public void ReloadSchedule()
		{
			try
			{
				string url = baseURL + "/api/ReloadSchedule";
				GetWebClient().DownloadString(url);
			}
			catch (Exception ex)
			{
				NorveRix.Logger.Error(ex.ToString());
			}
		}

		public void ReloadSettings()
		{
			try
			{
				string url = baseURL + "/api/ReloadSettings";
				GetWebClient().DownloadString(url);
			}
			catch (Exception ex)
			{
				NorveRix.Logger.Error(ex.ToString());
			}
		}

		public bool RenewStream(int handle)
		{
			bool renewed = false;
			try
			{
				string url = baseURL + "/api/RenewStream";
				url += "?handle=" + handle.ToString();

				renewed = bool.Parse((string) JObject.Parse(GetWebClient().DownloadString(url))["renewed"]);
			}
			catch (Exception ex)
			{
				NorveRix.Logger.Error(ex.ToString());
			}
			return renewed;
		}

		/// <summary>
		/// Returns 0 when no stream was started; reason holds the server's "reason" field, or the
		/// exception message on failure.
		/// </summary>
		public int StartStream(int channelOID, string target, int previousHandle, out NorveRix.ChannelMapping channelMapping, out string reason)
		{
			int handle = 0;
            channelMapping = null;
			reason = null;
			try
			{
				string url = baseURL + "/api/StartStream";
				url += "?channelOID=" + channelOID.ToString();
				url += "&target=" + HttpUtility.UrlEncode(target);
				url += "&previousHandle=" + previousHandle.ToString();

				JObject jo = JObject.Parse(GetWebClient().DownloadString(url));
				handle = int.Parse((string)jo["handle"]);
				if (handle != 0)
				{
					// The top 16 bits of the handle carry the relative channel number; for
					// example, handle 196613 (0x00030005) gives 196613 >> 16 = 3.
					int relativeChannelNumber = handle >> 16;
					// If loading the channel or its mapping throws, the parsed nonzero handle is
					// still returned, with channelMapping null and reason set to the exception
					// message.
					NorveRix.Channel channel = NorveRix.Channel.LoadByOID(channelOID);
					channelMapping = channel.GetChannelMapping(relativeChannelNumber);
				}
				reason = (string) jo["reason"];
			}
			catch (Exception ex)
			{
				NorveRix.Logger.Error(ex.ToString());
                reason = ex.Message;
            }
			return handle;
		}

		public void StopStream(int handle)
		{
			try
			{
				string url = baseURL + "/api/StopStream";
				url += "?handle=" + handle.ToString();
				GetWebClient().DownloadString(url);
			}
			catch (Exception ex)
			{
				NorveRix.Logger.Error(ex.ToString());
			}
		}

		/// <summary>
		/// Both power hooks do nothing here and make no request to the server.
		/// </summary>
		public void OnResume()
		{
            // Not applicable to remote service
		}

		public void OnSleep()
		{
            // Not applicable to remote service
		}
    }
}
