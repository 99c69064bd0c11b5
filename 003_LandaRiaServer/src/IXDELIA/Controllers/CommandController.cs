/*
 * Runs recording-service operations named by the URL segment after api/, taking their arguments
 * from the query string. GetParameters turns the query string into a dictionary. A switch then
 * passes those values to the RecordingServiceProxy or ArchivingService singletons, loading
 * ScheduledRecording or RecurringRecording objects by oid where a command needs one. Commands that
 * produce data return their own JSON object, while the rest break out to a shared {"result":"ok"}
 * reply. Any exception, including a missing parameter or a number that fails to parse, is logged
 * and answered with status 500 and result "error".
 */
using TalneNia;
using Microsoft.AspNetCore.Mvc;
using NorveRix;
using TalneNia.Utility;
using System;
using System.Collections.Generic;

namespace IXDELIA.Controllers
{
	/// <summary>
	/// Every action here sits under the api/ prefix, and the pipeline in Startup ends /api/
	/// requests from non-local addresses before MVC routes them.
	/// </summary>
	[Route("api/")]
	public class CommandController : Controller
	{
		// GET api/
		[HttpGet]
		public IEnumerable<string> Get()
		{
			return null;
		}

		/// <summary>
		/// Splits on '&amp;' and then on '=', keeping a pair only when it splits into exactly two
		/// parts. For "a=1&amp;b&amp;c=x=y" only a is kept, because b has no '=' and c has two.
		/// </summary>
		private Dictionary<string, string> GetParameters(string queryString)
		{
			Dictionary<string, string> output = new Dictionary<string, string>();

			// A null query string throws inside the try, so the caller gets an empty dictionary
			// instead of an exception.
			try
			{
				var p = queryString.Split(['&']);
				foreach (string pair in p)
				{
					var bits = pair.Split(['=']);
					if (bits.Length == 2)
					{
						// Only the value is URL-decoded, not the key, and a repeated key keeps its
						// last value.
						output[bits[0]] = System.Web.HttpUtility.UrlDecode(bits[1]);
					}
				}
			}
			catch (Exception)
			{
			}

			return output;
		}

		// GET api/
		[HttpGet("{command}")]
		public JsonResult Get(string command)
		{
			try
			{
				var parms = new Dictionary<string, string>();

				if (Request.QueryString.HasValue)
				{
					// A non-empty Value starts with '?', so Substring(1) removes it before
					// parsing. For "?handle=5" the parser sees "handle=5".
					parms = GetParameters(Request.QueryString.Value.Substring(1));
				}

				Logger.Verbose("Command: " + command + " (" + Request.QueryString.ToString() + ")");

				// Each case reads its arguments with the dictionary indexer, so a missing name
				// throws KeyNotFoundException and int.Parse throws on non-numeric text; both reach
				// the catch below and produce the 500 reply.
				switch (command)
				{
					case "StartStream":
						{
							int channelOid = int.Parse(parms["channelOID"]);
							string target = parms["target"];

							int previousHandle = int.Parse(parms["previousHandle"]);

							ChannelMapping channelMapping = null;
							string reason;

							int handle = RecordingServiceProxy.GetInstance().StartStream(channelOid, target, previousHandle, out channelMapping,
								out reason);

							// A handle of 0 means the stream did not start, and reason holds the
							// explanation; on success reason is sent as an empty string.
							if (handle == 0)
							{
								var dict = new Dictionary<string, string>();
								dict["reason"] = reason;
								dict["handle"] = "0";
								return new JsonResult(dict);
							}
							else
							{
								var dict = new Dictionary<string, string>();
								dict["reason"] = "";
								dict["handle"] = handle + "";
								return new JsonResult(dict);
							}
						}
					case "StopStream":
						{
							int handle = int.Parse(parms["handle"]);
							RecordingServiceProxy.GetInstance().StopStream(handle);
						}

						break;
					case "KeepCurrentStreamFile":
						{
							int handle = int.Parse(parms["handle"]);
							var result = new Dictionary<string, string>();
							result["oid"] = RecordingServiceProxy.GetInstance().KeepCurrentStreamFile(handle).ToString();
							return new JsonResult(result);
						}
					case "CleanTempFilesForHandle":
						RecordingServiceProxy.GetInstance().CleanTempFilesForHandle(int.Parse(parms["handle"]));
						break;
					case "FlushLogs":
						RecordingServiceProxy.GetInstance().FlushLogs();
						break;
					case "Resume":
						Logger.Debug("[Resume]");
						RecordingServiceProxy.GetInstance().OnResume();
						break;
					case "Suspend":
						Logger.Debug("[Suspend]");
						RecordingServiceProxy.GetInstance().OnSleep();
						break;
					case "RenewStream":
						{
							int handle = int.Parse(parms["handle"]);
							bool renewed = RecordingServiceProxy.GetInstance().RenewStream(handle);

							var dict2 = new Dictionary<string, string>();
							// bool.ToString yields "True" or "False" with a capital letter, unlike
							// CurrentlyArchiving, which lowercases its value.
							dict2["renewed"] = renewed.ToString();
							return new JsonResult(dict2);
						}
					case "ReloadSettings":
						RecordingServiceProxy.GetInstance().ReloadSettings();
						break;
					case "ReloadSchedule":
						RecordingServiceProxy.GetInstance().ReloadSchedule();
						break;
					case "GenerateThumbnails":
						{
							int oid = int.Parse(parms["oid"]);
							RecordingServiceProxy.GetInstance().GenerateThumbnails(oid);
							var result = new Dictionary<string, string>();
							result["result"] = "true";
							return new JsonResult(result);
						}
					case "DeleteRecording":
						{
							int oid = int.Parse(parms["oid"]);
							ScheduledRecording sr = ScheduledRecording.LoadByOID(oid);
							// An oid that loads nothing is not an error here or in
							// CancelRecording, ArchiveRecording or CancelRecurring: the reply
							// still says "true".
							if (sr != null)
							{
								RecordingServiceProxy.GetInstance().DeleteRecording(sr);
							}
							var result = new Dictionary<string, string>();
							result["result"] = "true";
							return new JsonResult(result);
						}
					case "GetExtraInfo":
						{
							// Both key and extra must be present in the query, or the indexer
							// throws and the command fails with 500.
							String key = parms["key"];
							String extra = parms["extra"];

							String extraInfo = null;
							if (key != null)
							{
								extraInfo = RecordingServiceProxy.GetInstance().GetExtraInfo(key, extra);
							}

							Dictionary<String, String> dict = new Dictionary<String, String>();
							dict["result"] = "true";

							if (extraInfo != null)
							{
								// Base64 of the UTF-8 bytes carries any text through JSON
								// unchanged, and body is left out when no info came back.
								byte[] bytes = System.Text.Encoding.UTF8.GetBytes(extraInfo);
								dict["body"] = Convert.ToBase64String(bytes);
							}

							return new JsonResult(dict);
						}
					case "GetMediaInfo":
						{
							String filename = parms["filename"];

							List<KeyValuePair<String, String>> pairs = RecordingServiceProxy.GetInstance().GetMediaInfo(filename);
							Dictionary<String, String> mediaInfo = new Dictionary<String, String>();

							// Keys repeated in the media info list collapse to the last value,
							// because the dictionary indexer overwrites.
							foreach (KeyValuePair<String, String> pair in pairs)
							{
								mediaInfo[pair.Key] = pair.Value;
							}

							return new JsonResult(mediaInfo);
						}
					case "CancelRecording":
						{
							int oid = int.Parse(parms["oid"]);

							ScheduledRecording sr = ScheduledRecording.LoadByOID(oid);
							if (sr != null)
							{
								RecordingServiceProxy.GetInstance().CancelRecording(sr);
							}
							var cancelResult = new Dictionary<string, string>();
							cancelResult["result"] = "true";
							return new JsonResult(cancelResult);
						}
					case "ArchiveRecording":
						{
							int oid = int.Parse(parms["oid"]);
							string directory = parms["directory"];

							ScheduledRecording sr = ScheduledRecording.LoadByOID(oid);
							if (sr != null)
							{
								ArchivingService.GetInstance().ArchiveRecording(sr, directory);
							}
							var cancelResult = new Dictionary<string, string>();
							cancelResult["result"] = "true";
							return new JsonResult(cancelResult);
						}
					case "CurrentlyArchiving":
						{
							bool archiving = ArchivingService.GetInstance().CurrentlyArchiving();

							var result = new Dictionary<string, string>();
							// Lowercased so the client receives "true" or "false".
							result["archiving"] = archiving.ToString().ToLower();
							return new JsonResult(result);
						}
					case "CancelRecurring":
						{
							int oid = int.Parse(parms["oid"]);

							RecurringRecording rr = RecurringRecording.LoadByOID(oid);
							if (rr != null)
							{
								RecordingServiceProxy.GetInstance().CancelRecurring(rr);
							}
							var result = new Dictionary<string, string>();
							result["result"] = "true";
							return new JsonResult(result);
						}
					case "GetServerStatus":
						{
							var status = RecordingServiceProxy.GetInstance().GetServerStatus();
							var result = new Dictionary<string, string>();
							result["status"] = status;
							return new JsonResult(result);
						}
					case "GetLastRecordingListChangeTime":
						{
							DateTime time = RecordingServiceProxy.GetInstance().GetLastRecordingListChangeTime();
							var result = new Dictionary<string, Int64>();
							// Ticks count 100-nanosecond units since 0001-01-01 and are sent as a
							// JSON number, so a client can compare two replies numerically.
							result["lastRecordingListChangeTime"] = time.Ticks;
							return new JsonResult(result);
						}
					case "GetLastResumeChangeTime":
						{
							DateTime time = RecordingServiceProxy.GetInstance().GetLastResumeChangeTime();
							var result = new Dictionary<string, Int64>();
							result["lastResumeChangeTime"] = time.Ticks;
							return new JsonResult(result);
						}
				}
			}
			catch (Exception ex)
			{
				Logger.Error("CommandController.Get: " + ex.ToString());

				var err = new Dictionary<string, string>();
				err["result"] = "error";
				// Status 500 lets callers detect the failure without reading the body; the details
				// stay in the log.
				return new JsonResult(err) { StatusCode = 500 };
			}

			// Reached both by cases that break and by any command name the switch does not list,
			// which get the same ok reply.
			var ret = new Dictionary<string, string>();
			ret["result"] = "ok";

			return new JsonResult(ret);
		}

		// POST api/
		[HttpPost]
		public void Post([FromBody] string value)
		{
		}

		// PUT api/5
		[HttpPut("{id}")]
		public void Put(int id, [FromBody] string value)
		{
		}

		// DELETE api/5
		[HttpDelete("{id}")]
		public void Delete(int id)
		{
		}
	}
}
