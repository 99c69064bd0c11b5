/*
 * Serves the recording commands of a request API and returns each reply as a string, in XML or in
 * JSON when format=json. HandleRequest picks one handler by method name. Most handlers check the
 * session and their parameters, then read or change ScheduledRecording and RecurringRecording
 * records through their static loaders and the schedule helper. The listing handlers share
 * RecordingToJSon and RecordingToXML to render one recording, and they group recordings by title,
 * season, genre or a tag built from the EPG unique ID. The transcoding handlers keep one
 * TranscoderHLS per session id in an instance dictionary, so the initiate call must come before
 * the status, lease, options, playlist and stop calls can find anything for that sid.
 * ExportRecordings, StreamThumbnail and StreamArtwork deliver binary data or a file path through a
 * response stream or through parameters, and they return null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using TalneNia;
using NorveRix;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.ComponentModel;
using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml;
using TalneNia.Streaming;
using TalneNia.Metadata;
using TalneNia.Utility;
using TalneNia.Extend.RequestHandlers;
using Newtonsoft.Json;

namespace TalneNia.Extend
{
	/// <summary>
	/// Handles the recording.* methods. Its transcoder map lives in instance fields, so every
	/// transcode call for a session has to reach the same instance, which GetInstance exposes.
	/// </summary>
	public class RecordingRequestHandler : BaseRequestHandler
	{
		/// <summary>
		/// Holds the most recently constructed instance. GetInstance returns null until the
		/// constructor has run once, and the newest instance after several have been built.
		/// </summary>
		private static RecordingRequestHandler singleton;
		/// <summary>
		/// Maps a session id (the sid parameter) to the HLS transcoder started for that session.
		/// StreamRecordingInitiate adds entries. StopTranscode removes one, and so does a new
		/// initiate from the same device uid. GetInfo, RenewLease, GetStreamOptions,
		/// GetTranscodeM3U8 and GetStatus only look entries up.
		/// </summary>
		private Dictionary<string, TranscoderHLS> segmentedTranscoders = new Dictionary<string, TranscoderHLS>();
		private Queue<string> fakeCovers = new Queue<string>();

		public RecordingRequestHandler()
		{
			singleton = this;
		}

		public static RecordingRequestHandler GetInstance()
		{
			return singleton;
		}

		/// <summary>
		/// Matches the method name exactly, including case. An unknown name, either transcode.play
		/// name, and any exception thrown by a handler all give null. The exception is logged with
		/// its stack trace rather than passed to the caller, so parse failures such as a
		/// non-numeric recording_id or a missing sid end up here.
		/// </summary>
		public override string HandleRequest(string method, Dictionary<string, string> parameters)
		{
			string response = null;

			try
			{
				switch(method)
				{
					case "recording.m3u": response = GetRecordingListM3U(parameters); break;
					case "recording.m3u8": response = GetRecordingM3U8(parameters); break;
					case "recording.list": response = GetRecordingList(parameters); break;
					case "recording.lists": response = GetRecordingLists(parameters); break;
					case "recording.genres": response = GetRecordingGenres(parameters); break;
					case "recording.recent": response = GetRecentRecordingList(parameters); break;
					case "recording.save": response = SaveRecording(parameters); break;
					case "recording.edl": response = GetRecordingEDL(parameters); break;
					case "recording.color.toggle": response = GetRecordingColorToggle(parameters); break;
					case "recording.recurring.list": response = GetRecurringList(parameters); break;
					case "recording.recurring.delete": response = DeleteRecurring(parameters); break;
					case "recording.recurring.save": response = CreateRecurring(parameters); break;
					case "recording.recurring.update": response = UpdateRecurring(parameters); break;
					case "recording.recurring.priority": response = UpdateRecurringPriority(parameters); break;
					case "recording.watched.set": response = SetWatched(parameters); break;
					case "recording.watched.get": response = GetWatched(parameters); break;
					case "recording.watched.clear": response = ClearWatched(parameters); break;
					case "recording.forget": response = Forget(parameters); break;
					case "recording.rename": response = Rename(parameters); break;
					case "recording.fixart": response = FixArt(parameters); break;
					case "recording.artwork.options": response = ArtworkOptions(parameters); break;
					case "recording.artwork.update": response = ArtworkUpdate(parameters); break;
					case "recording.update": response = UpdateRecording(parameters); break;
					case "recording.lastupdated": response = LastUpdated(parameters); break;
					case "recording.lastresume": response = LastResumeUpdate(parameters); break;
					case "recording.delete": response = DeleteRecording(parameters); break;
					case "recording.stream": response = StreamRecording(parameters); break;
					case "recording.info": response = GetInfo(parameters); break;
					case "recording.transcode.initiate": response = StreamRecordingInitiate(parameters); break;
					case "recording.transcode.status": response = GetStatus(parameters); break;
					case "recording.transcode.stop": response = StopTranscode(parameters); break;
					case "recording.transcode.lease": response = RenewLease(parameters); break;
					case "recording.transcode.options": response = GetStreamOptions(parameters); break;
					case "recording.transcode.m3u8": response = GetTranscodeM3U8(parameters); break;
					case "recording.fix.size": response = FixSizes(parameters); break;
					case "recording.transcode.play": return null;
					case "recording.transcode.play2": return null;
				}
			}
			catch(Exception e)
			{
				Logger.Error("Unexpected error in RecordingRequestHandler.HandleRequest(): \r\n" + e.ToString());
			}

			return response;
		}

		/// <summary>
		/// Converts a tick count into whole seconds since 1970-01-01. The ticks are used as they
		/// are, with no time-zone adjustment, so callers pass UTC ticks. For example, the ticks of
		/// 1970-01-02 00:00 give 86400. The uint cast drops any fraction of a second.
		/// </summary>
		private uint GetTimeTSecondsFrom(long ticks)
		{
			DateTime now = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			TimeSpan ts = new DateTime(ticks) - now;
			return (uint)ts.TotalSeconds;
		}

		/// <summary>
		/// Builds the main recording list. It first picks a source list from recording_id or the
		/// filter parameter. It then works out a group name for each recording from its EPG unique
		/// ID, so episodes of one series can be grouped, and writes one entry per recording. A load
		/// error is logged and leaves the list empty or partial, and the reply still reports
		/// success.
		/// </summary>
		public string GetRecordingList(Dictionary<string, string> parameters)
		{
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			NorveRix.Logger.Debug("GetRecordingsList()");

			StringBuilder response = new StringBuilder(5000000);

			// Extra recording directories come from one setting holding '~'-separated name/path
			// pairs. For example, 'usb~E:\Rec' makes the filter name 'usb' select paths that start
			// with 'E:\Rec'. Names are lower-cased so the filter match below ignores case. The
			// value 'none' means there are no extra directories.
			Dictionary<string, string> extraRecordingDirectories = new Dictionary<string, string>();
			string extraDirSetting = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ExtraRecordingDirectories", "none");
			if(extraDirSetting != "none")
			{
				var parts = extraDirSetting.Split(new char[] { '~' }, StringSplitOptions.RemoveEmptyEntries);
				for(var i = 0; i < parts.Length; i += 2)
				{
					if(parts[i] == "")
						break;

					string a = parts[i].ToLower();
					string b = parts[i + 1];
					extraRecordingDirectories[a] = b;
				}
			} 

			// Setting excludeDuplicates to false also tells the output loop to drop Scheduled
			// recordings. conflictFilter lets Conflict recordings through; the loop skips them
			// otherwise.
			bool excludeDuplicates = true;
			bool conflictFilter = false;
			List<ScheduledRecording> listToUse = new List<ScheduledRecording>();

			try
			{
				// Refreshes the playback-position cache once per request. The
				// GetCachedPlaybackPosition lookups in the loop and in RecordingToJSon then see
				// values as of this request.
				PlaybackPositionHelper.RefreshPlaybackPositionCache();

				// A recording_id selects just that recording, or nothing when it does not load.
				// excludeDuplicates stays true, so a pending recording is still listed.
				if(parameters.ContainsKey("recording_id"))
				{
					listToUse = new List<ScheduledRecording>();
					ScheduledRecording temp = ScheduledRecording.LoadByOID(Int32.Parse(parameters["recording_id"]));
					if(temp != null)
						listToUse.Add(temp);
				}
				else if(parameters.ContainsKey("filter") && parameters["filter"].ToLower() == "ready")
				{
					Logger.Debug("GetRecordingList@1.2)");
					// The 'ready' filter loads with LoadAll(false, true). Turning
					// excludeDuplicates off makes the output loop drop anything still Scheduled.
					listToUse = ScheduledRecording.LoadAll(false, true);
					excludeDuplicates = false;
				}
				else if(parameters.ContainsKey("filter") && parameters["filter"].ToLower() == "recent")
				{
					// The 'recent' filter keeps recordings whose StartTime is no earlier than
					// DateTime.Now minus seven days. It then reverses the order in which LoadAll
					// returned them.
					DateTime now = DateTime.Now;
					DateTime aDayAgo = now.AddDays(-7);
					foreach(ScheduledRecording s in ScheduledRecording.LoadAll())
					{
						if(s.StartTime >= aDayAgo)
							listToUse.Add(s);
					}
					listToUse.Reverse();
					excludeDuplicates = false;
				}
				else if(parameters.ContainsKey("filter") && parameters["filter"].ToLower() == "failed")
				{
					foreach(ScheduledRecording s in ScheduledRecording.LoadAll())
					{
						if(s.Status == RecordingStatus.Failed)
							listToUse.Add(s);
					}
					excludeDuplicates = false;
				}
				else if(parameters.ContainsKey("filter") && parameters["filter"].ToLower() == "conflict")
				{
					// The 'conflict' filter keeps only Conflict recordings and sets conflictFilter
					// so the output loop does not skip them.
					Logger.Debug("GetRecordingList@1.3)");
					conflictFilter = true;
					listToUse = new List<ScheduledRecording>();
					foreach(ScheduledRecording s in ScheduledRecording.LoadAll())
					{
						if(s.Status == RecordingStatus.Conflict)
							listToUse.Add(s);
					}
					excludeDuplicates = false;
				}
				else if(parameters.ContainsKey("filter") && parameters["filter"].ToLower() == "all")
				{
					Logger.Debug("GetRecordingList@1.4)");
					// The 'all' filter loads the same set as 'ready' but leaves excludeDuplicates
					// true, so Scheduled recordings stay in the reply.
					listToUse = ScheduledRecording.LoadAll(false, true);
				}
				else if(parameters.ContainsKey("filter") && extraRecordingDirectories.ContainsKey(parameters["filter"].ToLower()))
				{
					Logger.Debug("GetRecordingList@1.4)");
					listToUse = ScheduledRecording.LoadAll(false, true);
					// A filter that names an extra directory keeps recordings whose Filename
					// starts with that directory's path. The comparison is a case-sensitive
					// StartsWith on the stored path.
					var path = extraRecordingDirectories[parameters["filter"].ToLower()];
					List<ScheduledRecording> newList = new List<ScheduledRecording>();
					foreach(ScheduledRecording s in listToUse)
					{
						if(s.Filename != null && s.Filename.StartsWith(path))
							newList.Add(s);
					}
					listToUse = newList;
				}
				else
				{
					Logger.Debug("GetRecordingList@1.5)");
					// With no recognised filter, the list comes from LoadAll(true, false), and
					// pending recordings are kept.
					listToUse = ScheduledRecording.LoadAll(true, false);

					excludeDuplicates = true;
				}
			}
			catch(Exception e)
			{
				Logger.Error("unexpected error loading recording list: " + e.ToString());
				// Ignore
			}
			
			Logger.Debug("GetRecordingsList@2");

			bool isJSON = false;
			if(parameters.ContainsKey("format") && parameters["format"] == "json")
				isJSON = true;

			if(isJSON)
			{
				response.Append("{\r\n");
				response.Append("\"recordings\": [\r\n");
			}
			else 
			{
				response.Append("<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n");
				response.Append("<rsp stat=\"ok\">\r\n");
				response.Append("<recordings>\r\n");
			}

			int added = 0;

			bool firstOnly = true;
			if(parameters.ContainsKey("firstonly") && parameters["firstonly"].ToLower() == "false")
				firstOnly = false;
			firstOnly = false;

			bool isEmby = IsEmby(parameters);

			Logger.Debug("Matched " + listToUse.Count.ToString() + " recordings");

			// Maps a recording name to 'name_tag' for the first recording of that name, in
			// LoadAll(false, true) order, whose EPG UniqueID is 14 characters long and starts with
			// EP, MV or SH. The tag is the first 10 characters, with an EP or SH prefix removed.
			// For example, 'EP012345670003' gives '01234567' and 'MV012345670000' gives
			// 'MV01234567'. This lets same-named recordings that have no usable UniqueID join that
			// group below.
			Dictionary<string, string> uniqueIDMap = new Dictionary<string, string>();

			foreach (ScheduledRecording s2 in ScheduledRecording.LoadAll(false, true))
			{
				string tag = s2.Name;

				if (uniqueIDMap.ContainsKey(tag))
					continue;

				EPGEvent eventDetails2 = EPGEvent.Parse(s2.CachedEventDetails);
				if (eventDetails2 != null && !string.IsNullOrEmpty(eventDetails2.UniqueID) && eventDetails2.UniqueID.Length == 14)
				{
					if (eventDetails2.UniqueID.StartsWith("EP") || eventDetails2.UniqueID.StartsWith("MV") || eventDetails2.UniqueID.StartsWith("SH"))
					{
						string newTag = eventDetails2.UniqueID.Substring(0, 10);
						if (newTag.StartsWith("EP") || newTag.StartsWith("SH"))
							newTag = newTag.Substring(2);

						string fullTag = s2.Name + "_" + newTag;
						uniqueIDMap[s2.Name] = fullTag;
					}
				}

			}

			// Recurrence ids already written. They are checked together with firstOnly and
			// excludeDuplicates to show one recording per recurring rule.
			List<int> recurringIDsAdded = new List<int>();

			foreach(ScheduledRecording s in listToUse)
			{
				if(firstOnly && excludeDuplicates && recurringIDsAdded.Contains(s.RecurrenceOID))
					continue;

				// When excludeDuplicates is off (the ready, recent, failed and conflict filters),
				// pending recordings are never listed.
				if(excludeDuplicates == false && s.Status == RecordingStatus.Scheduled)
					continue;

				{
					DateTime startTime = s.StartTime;
					startTime = startTime.ToLocalTime();
					string startTimeString = startTime.ToString();
					// The duration comes from the scheduled start and end times, not from the
					// file. For example, 5400 seconds is written as '01:30', in hours and minutes
					// with seconds dropped.
					TimeSpan ts = new TimeSpan(s.EndTime.Ticks - s.StartTime.Ticks);
					int durationSeconds = (int)ts.TotalSeconds;
					string duration = String.Format("{0:d2}:{1:d2}", (durationSeconds / 60 / 60), ((durationSeconds / 60) % 60));
					string name = s.Name;
					string desc = null;

					// Conflict recordings appear only under the conflict filter, and Deleted
					// recordings never appear.
					if(!conflictFilter && s.Status == RecordingStatus.Conflict)
						continue;

					if(s.Status == RecordingStatus.Deleted)
						continue;

					{
						// The group starts as the recording name and gets the EPG tag appended
						// when this recording has a usable UniqueID, using the same rule as the
						// map above. Otherwise, if the bare name is a key in uniqueIDMap, the
						// group of the first tagged recording of that name is used instead. That
						// lookup runs only when event details parse.
						string group = s.Name;

						EPGEvent eventDetails = EPGEvent.Parse(s.CachedEventDetails);
						if(eventDetails != null)
						{
							if (!string.IsNullOrEmpty(eventDetails.UniqueID) && eventDetails.UniqueID.Length == 14)
							{
								if (eventDetails.UniqueID.StartsWith("EP") || eventDetails.UniqueID.StartsWith("MV") || eventDetails.UniqueID.StartsWith("SH"))
								{
									string newTag = eventDetails.UniqueID.Substring(0, 10);
									if (newTag.StartsWith("EP") || newTag.StartsWith("SH"))
										newTag = newTag.Substring(2);

									group = group + "_" + newTag;
								}
							}

							if (uniqueIDMap.ContainsKey(group))
								group = uniqueIDMap[group];
						}
				
						// In JSON, RecordingToJSon renders the entry with the group computed here,
						// and a comma goes before every entry except the first.
						if(isJSON)
						{
							if(added > 0) 
								response.Append(",\r\n");

							response.Append(RecordingToJSon(s, isEmby, group));
						}
						else 
						{
							string failureReason = null;

							// Pending, Conflict, Recording, Ready and Failed come from the
							// matching statuses. Any other status keeps the default 'Ready'.
							string status = "Ready";
							if(s.Status == RecordingStatus.Scheduled) 
								status = "Pending";
							else if(s.Status == RecordingStatus.Conflict) 
								status = "Conflict";
							else if(s.Status == RecordingStatus.Recording)
							{
								status = "Recording";

								// Try to figure out the title of this recording, since it might not exist in the EPG data yet								
								try
								{
									// An in-progress recording whose file is missing is dropped
									// entirely by the continue, so the 'Not Found' status assigned
									// just before it is never written.
									Logger.Debug("GetRecordingsList@2.3: " + s.Filename);
									if(!File.Exists(s.Filename))
									{
										status = "Not Found";
										continue;
									}

									// Derives a readable name from a file-style name. It takes the
									// text after the last backslash, removes '.ts', cuts the last
									// two '_' segments and turns the remaining underscores into
									// spaces. For example, 'D:\Rec\News_Hour_X_Y.ts' becomes 'News
									// Hour'. When event details exist, this name is replaced below
									// by the EPG description. A name with only one underscore
									// makes the second Substring throw, and the empty catch keeps
									// the name as far as it got.
									if(name.Contains("\\"))
										name = name.Substring(name.LastIndexOf("\\") + 1).Replace(".ts", "");
									if(name.Contains("_"))
									{
										name = name.Substring(0, name.LastIndexOf("_"));
										name = name.Substring(0, name.LastIndexOf("_"));
										name = name.Replace('_', ' ');
									}

									Logger.Debug("GetRecordingsList@2.4");
									if(eventDetails != null && eventDetails.Subtitle != null && eventDetails.Subtitle.Length > 0)
										desc = eventDetails.Subtitle;
								}
								catch(Exception)
								{ }
							}
							else if(s.Status == RecordingStatus.Completed)
							{ 
								status = "Ready";

								name = s.Name;
								if(eventDetails != null) 
								{
									name = eventDetails.Description;
									if(eventDetails.Subtitle!=null && eventDetails.Subtitle.Length>0)
										desc = eventDetails.Subtitle;
								}
							}
							else if(s.Status == RecordingStatus.Failed)
							{
								status = "Failed";
							}

							// The failure reason is copied for every status. It is empty for
							// recordings that never failed.
							failureReason = s.FailureReason;

							int eventOID = 0;
							bool firstRun = false;
							string significance = null;
							string episodeString = null;
							List<string> genres = null;

							// When EPG details exist, they override the name and subtitle chosen
							// above, whatever the status. A positive episode number with a season
							// below 200 adds an 'SxxEyy' prefix unless the subtitle already
							// contains it. For example, season 3, episode 7 turns 'Pilot' into
							// 'S03E07 - Pilot'. When there is no subtitle, the EPG title is used
							// as the text.
							if(eventDetails != null)
							{
								name = eventDetails.Description;
								desc = eventDetails.Subtitle;
								if(eventDetails.FirstRun)
									firstRun = true;
								if(eventDetails.Significance != null)
									significance = eventDetails.Significance;
								if(eventDetails.Episode > 0 && eventDetails.Season < 200)
								{
									if (desc == null)
										desc = eventDetails.Title;
									episodeString = "S" + eventDetails.Season.ToString("D2") + "E" + eventDetails.Episode.ToString("D2");
									if(!desc.Contains(episodeString))
										desc = episodeString + " - " + desc;
								}
								// The EPG event id is reported only for pending and in-progress
								// recordings, and stays 0 otherwise, which leaves out the
								// epg_event_oid element.
								if(s.Status == RecordingStatus.Scheduled || s.Status == RecordingStatus.Recording)
									eventOID = eventDetails.OID;
								genres = eventDetails.Genres;
							}

							// For an in-progress recording, Size is refreshed from the length of
							// the growing file. The value only feeds this reply and is not saved.
							// A failed file read leaves the stored size.
							if (s.Status == RecordingStatus.Recording)
							{
								// OK, grab the size for this if we can
								try
								{
									FileInfo finfo = new FileInfo(s.Filename);
									s.Size = finfo.Length;
								}
								catch (Exception)
								{
								}
							}

							response.Append("    <recording>\r\n");
							response.Append("      <id>").Append(s.OID).Append("</id>\r\n");
							response.Append("      <name>").Append(SecurityElement.Escape(s.Name)).Append("</name>\r\n");
							response.Append("      <group>").Append(SecurityElement.Escape(group)).Append("</group>\r\n");
							response.Append("      <desc>").Append(SecurityElement.Escape(name)).Append("</desc>\r\n");
							if(desc != null)
								response.Append("      <subtitle>").Append(SecurityElement.Escape(desc)).Append("</subtitle>\r\n");
							response.Append("      <start_time>").Append(startTimeString).Append("</start_time>\r\n");
							response.Append("      <start_time_ticks>").Append(GetTimeTSecondsFrom(s.StartTime.Ticks)).Append("</start_time_ticks>\r\n");
							response.Append("      <duration>").Append(duration).Append("</duration>\r\n");
							response.Append("      <duration_seconds>").Append(durationSeconds).Append("</duration_seconds>\r\n");
							response.Append("      <status>").Append(status + "</status>\r\n");
							response.Append("      <reason>").Append(SecurityElement.Escape(failureReason) + "</reason>\r\n");
							response.Append("      <quality>").Append(s.Quality).Append("</quality>\r\n");
							response.Append("      <size>").Append(s.Size).Append("</size>\r\n");
							if(firstRun)
								response.Append("      <firstrun>true</firstrun>\r\n");

							if (s.Status == RecordingStatus.Completed)
							{
								// m3u8 is flagged when an .m3u8 playlist sits beside the file of a
								// completed recording. container is written only for .mp4 or .mkv
								// files.
								if (File.Exists(Path.ChangeExtension(s.Filename, ".m3u8")))
								{
									response.Append("      <m3u8>true</m3u8>\r\n");
								}

								string ext = Path.GetExtension(s.Filename);
								if (ext != ".ts" && (ext == ".mp4" || ext == ".mkv"))
								{
									response.Append("      <container>" + ext.Substring(1) + "</container>\r\n");
								}
							}

							if(significance != null)
								response.Append("      <significance>").Append(significance + "</significance>\r\n");
							if(genres != null && genres.Count > 0)
							{
								response.Append("      <genres>\r\n");
								foreach(string genre in genres)
								{
									response.Append("        <genre>").Append(SecurityElement.Escape(genre)).Append("</genre>\r\n");
								}
								response.Append("      </genres>\r\n");
							}
							response.Append("      <pre_padding>").Append(s.PrePadding.ToString() + "</pre_padding>\r\n");
							response.Append("      <post_padding>").Append(s.PostPadding.ToString() + "</post_padding>\r\n");
							// Before a recording starts, its Filename holds the chosen directory
							// id in brackets, such as '[Movies]'. The brackets are removed here,
							// and the 'default' directory is left out.
							if (s.Status == RecordingStatus.Scheduled && s.Filename.StartsWith("["))
							{
								string dirID = s.Filename;
								dirID = dirID.Substring(1);
								dirID = dirID.Substring(0, dirID.Length - 1);
								if (dirID.ToLower() != "default")
									response.Append("      <directory>").Append(EscapeForXML(dirID) + "</directory>\r\n");
							}

							response.Append("      <red>").Append(s.Red.ToString() + "</red>\r\n");
							response.Append("      <blue>").Append(s.Blue.ToString() + "</blue>\r\n");
							response.Append("      <green>").Append(s.Green.ToString() + "</green>\r\n");
							response.Append("      <yellow>").Append(s.Yellow.ToString() + "</yellow>\r\n");
							if(eventOID != 0)
							{
								response.Append("      <epg_event_oid>").Append(eventOID).Append("</epg_event_oid>\r\n");
							}

							if(eventDetails != null)
							{
								if(eventDetails.Significance != null && eventDetails.Significance != "")
								{
									response.Append("      <significance>").Append(eventDetails.Significance).Append("</significance>\r\n");
								}
								response.Append("      <epg_end_time_ticks>").Append(GetTimeTSecondsFrom(eventDetails.EndTime.Ticks)).Append("</epg_end_time_ticks>\r\n");
								// An air date of 1 January is treated as year-only. Movies,
								// identified by an MV UniqueID prefix or a Movie or Film genre,
								// get a year element, and other programmes keep the full date.
								// This path checks the date as stored, while RecordingToJSon
								// checks it in local time.
								if(eventDetails.OriginalAirDate != DateTime.MinValue)
								{
									if(eventDetails.OriginalAirDate.Month == 1 && eventDetails.OriginalAirDate.Day == 1)
									{
										if(eventDetails.UniqueID.StartsWith("MV") || eventDetails.Genres.Contains("Movie") || eventDetails.Genres.Contains("Film"))
										{
											response.Append("   <year>").Append(eventDetails.OriginalAirDate.Year).Append("</year>\r\n");
										}
										else 
										{
											response.Append("   <original>").Append(eventDetails.OriginalAirDate.ToString("yyyy-MM-dd")).Append("</original>\r\n");
										}
									}
									else 
									{
										response.Append("   <original>").Append(eventDetails.OriginalAirDate.ToString("yyyy-MM-dd")).Append("</original>\r\n");
									}
								}
							}

							response.Append("      <channel>").Append(SecurityElement.Escape(s.ChannelName)).Append("</channel>\r\n");
							response.Append("      <channel_id>").Append(s.ChannelOID).Append("</channel_id>\r\n");
							// The file and resume data are written only for completed or
							// in-progress recordings. A cached total above zero marks the
							// recording as played.
							if(s.Status == RecordingStatus.Completed || s.Status == RecordingStatus.Recording)
							{
								response.Append("      <file>").Append(SecurityElement.Escape(s.Filename)).Append("</file>\r\n");

								int resumeAt = 0;
								int resumeTotal = 0;
								resumeAt = PlaybackPositionHelper.GetCachedPlaybackPosition(s.Filename, out resumeTotal);

								if(resumeTotal > 0)
								{
									response.Append("      <playback_position>").Append(resumeAt).Append("</playback_position>\r\n");
									response.Append("      <played>true</played>\r\n");
								}
							}

							// Recurring recordings also carry their rule's day mask and time
							// window, loaded per entry by RecurrenceOID. If the rule no longer
							// loads, those elements are left out.
							if(s.RecurrenceOID == 0)
							{
								response.Append("      <recurring>false</recurring>\r\n");
								response.Append("      <recurring_parent>" + s.RecurrenceOID + "</recurring_parent>\r\n");
							}
							else
							{
								response.Append("      <recurring_parent>" + s.RecurrenceOID + "</recurring_parent>\r\n");
								response.Append("      <recurring>true</recurring>\r\n");
								RecurringRecording recurring = RecurringRecording.LoadByOID(s.RecurrenceOID);
								if(recurring != null)
								{
									response.Append("      <daymask>").Append(recurring.DayMask).Append("</daymask>\r\n");
									response.Append("      <recurring_start>").Append(recurring.StartTime).Append("</recurring_start>\r\n");
									response.Append("      <recurring_start_ticks>").Append(recurring.StartTime.Ticks).Append("</recurring_start_ticks>\r\n");
									response.Append("      <recurring_end>").Append(recurring.EndTime).Append("</recurring_end>\r\n");
									response.Append("      <recurring_end_ticks>").Append(recurring.EndTime.Ticks).Append("</recurring_end_ticks>\r\n");
								}
							}

							response.Append("    </recording>\r\n");
						}

						added++;

						if(s.RecurrenceOID != 0)
							recurringIDsAdded.Add(s.RecurrenceOID);
					}
				}

			}

			// The JSON closing follows a newline only when at least one entry was written.
			if(isJSON)
			{
				if(added > 0)
					response.Append("\r\n");
				response.Append("]\r\n");
				response.Append("}\r\n");
			}
			else
			{
				response.Append("  </recordings>\r\n");
				response.Append("</rsp>\r\n");
			}

			Logger.Debug("GetRecordingsList@exit");

			return response.ToString();
		}


		/// <summary>
		/// Returns media details for a recording's file as key/value pairs, in JSON or as
		/// &lt;metadata&gt; XML. The details are produced only when the recording loads and its
		/// file exists; otherwise the reply is 'recording not found'. The sid parameter is read
		/// unconditionally, so a missing sid throws and HandleRequest answers null.
		/// </summary>
		public string GetInfo(Dictionary<string, string> parameters)
		{
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			if(!parameters.ContainsKey("recording_id")) 
				return InvalidArgsResponse(parameters);

			var recording = ScheduledRecording.LoadByOID(Int32.Parse(parameters["recording_id"]));
			if (recording != null && File.Exists(recording.Filename))
			{
				var infoList = MediaHelper.GetInfo(recording.Filename);

				string sid = parameters["sid"];
				// If this session has a transcoder, the transcoder appends its own entries to the
				// same list.
				if (segmentedTranscoders.ContainsKey(sid))
				{
					segmentedTranscoders[sid].GetTranscodeInfo(infoList, parameters);
				}

				// Thumbnails are looked for in a sibling file with the extension 'thumbnails', the
				// same file StreamThumbnail reads.
				if (File.Exists(Path.ChangeExtension(recording.Filename, "thumbnails")))
				{
					infoList.Add(new KeyValuePair<string, string>("HasThumbs", "true"));
				}
				else
				{
					infoList.Add(new KeyValuePair<string, string>("HasThumbs", "false"));
				}

				// Adds DurationSeconds after the first Duration entry, which is parsed as a number
				// of seconds and truncated; for example, '3599.8' gives 3599. The break straight
				// after Add is needed because continuing a foreach over a List<T> that has just
				// changed throws.
				foreach (var kvp in infoList)
				{
					if (kvp.Key == "Duration")
					{
						var ts = TimeSpan.FromSeconds(double.Parse(kvp.Value));
						int durationSeconds = (int)ts.TotalSeconds;
						infoList.Add(new KeyValuePair<string, string>("DurationSeconds", durationSeconds.ToString()));
						break;
					}
				}

				// JSON output is an array of {key, value} objects. XML output is one <info
				// key=...> element per pair.
				if (parameters.ContainsKey("format") && parameters["format"] == "json")
				{
					var result = "[";

					var idx = 0;
					foreach (var kvp in infoList)
					{
						if (idx > 0)
							result += ",";
						result += "{\n";
						result += "\"key\": " + "\"" + EscapeForJSON(kvp.Key) + "\",\n";
						result += "\"value\": " + "\"" + EscapeForJSON(kvp.Value) + "\"\n";
						result += "}\n";

						idx++;
					}
					result += "]";

					return result;
				}
				else
				{
					var response = "";
					response += "<metadata>";
					foreach (var kvp in infoList)
					{
						response += " <info key=\"" + EscapeForXML(kvp.Key) + "\">" + EscapeForXML(kvp.Value) + "</info>";
					}
					response += "</metadata>";

					return response;
				}

			}

			return UnexpectedErrorResponse("recording not found", parameters);
		}

		/// <summary>
		/// Serves a playlist already written next to the recording. The playlist path is the
		/// Filename with every '.ts' replaced by '.m3u8'. Each line ending in '.ts' becomes a /live
		/// URL carrying the recording OID and, if given, the sid; other lines pass through
		/// unchanged. An empty string means no recording or no playlist was found.
		/// </summary>
		public string GetRecordingM3U8(Dictionary<string, string> parameters)
		{
			if (!parameters.ContainsKey("recording_id"))
				return InvalidArgsResponse(parameters);

			var recording = ScheduledRecording.LoadByOID(Int32.Parse(parameters["recording_id"]));
			if (recording != null)
			{
				var m3u8File = recording.Filename.Replace(".ts", ".m3u8");
				if (File.Exists(m3u8File))
				{
					Logger.Debug("File has already been transcoded (.m3u8 exists)");
					var lines = File.ReadAllLines(m3u8File);

					var newLines = "";
					foreach (var line in lines)
					{
						if (line.EndsWith(".ts"))
						{
							newLines += "/live?recording=" + recording.OID.ToString();
							if (parameters.ContainsKey("sid"))
								newLines += "&sid=" + parameters["sid"];
							newLines += "\n";
						}
						else
						{
							newLines += line + "\n";
						}
					}

					return newLines;
				}

			}

			return "";
		}

		public string GetRecordingListM3U(Dictionary<string, string> parameters)
		{
			// Unauthenticated access is allowed when the AllowUnauthenticatedStreaming setting is
			// on; otherwise an active session is required.
			var allow = SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/AllowUnauthenticatedStreaming", false);

			if (!allow && !SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			NorveRix.Logger.Debug("GetRecordingListM3U");

			StringBuilder response = new StringBuilder(20000);

			List<ScheduledRecording> recordings = ScheduledRecording.LoadCompleted();
			// Sort keys combine the name with the sortable 'u' form of the start time. Recordings
			// therefore come out by name and, within a name, by start time. Two recordings with
			// the same name and start collapse into one.
			SortedList<string, ScheduledRecording> sortedRecs = new SortedList<string, ScheduledRecording>();
			foreach(ScheduledRecording temp in recordings)
			{
				string name2 = temp.Name + " " + temp.StartTime.ToString("u"); // Adds the date
				sortedRecs[name2] = temp;
			}

			// Links default to the local loopback host and fixed port. host_callback replaces that
			// host part, so a remote player gets a URL it can reach.
			string serverUrl = SettingsHelper.GetInstance().GetSetting("/Protocol", "http") + "://127.0.0.1:8866/";
			if(parameters.ContainsKey ("host_callback"))
			{
				serverUrl = SettingsHelper.GetInstance().GetSetting("/Protocol", "http") + "://" + parameters["host_callback"] + "/";
			}
			serverUrl = serverUrl + "live";

			string suffix = "";

			response.Append("#EXTM3U\n\n");

			foreach(string n in sortedRecs.Keys)
			{
				ScheduledRecording r2 = sortedRecs[n];
				// Only recording or completed entries whose file exists are written. Each gets an
				// #EXTINF line with duration 0 and a URL to the live endpoint. Season and episode
				// numbers replace the date in the title, and a subtitle is appended after a colon.
				if(r2.Status == RecordingStatus.Recording || r2.Status == RecordingStatus.Completed)
				{
					string nameDate = r2.Name + " (" + r2.StartTime.ToString("u") + ")";

					if(r2.CachedEventDetails != null)
					{
						EPGEvent details = EPGEvent.Parse(r2.CachedEventDetails);
						if(details != null)
						{
							if(details.Episode > 0)
							{
								nameDate = r2.Name + " (S" + details.Season.ToString("D2") + "E" + details.Episode.ToString("D2") + ")";
							}
							if(details.Subtitle != null && details.Subtitle.Length > 0)
								nameDate += ": " + details.Subtitle;
						}
					}

					try
					{
						if(System.IO.File.Exists(r2.Filename))
						{
							response.Append("#EXTINF:0, " + nameDate + "\n");
							response.Append(serverUrl + "?recording=" + r2.OID + suffix + "\n\n");
						}
					}
					catch(Exception)
					{
					}
				}
			}

			return response.ToString();
		}

		/// <summary>
		/// Renders one recording as a JSON object with no trailing comma or newline; callers add
		/// the separators. When forceGroup is given, it is used as the group unchanged. Otherwise
		/// the group is the name plus the EPG unique-ID tag, built as in GetRecordingList. When
		/// isEmby is set, no SxxEyy prefix is added to the subtitle.
		/// </summary>
		private string RecordingToJSon(ScheduledRecording recording, bool isEmby, string forceGroup = null)
		{
			StringBuilder response = new StringBuilder(2000);

			DateTime startTime2 = recording.StartTime;
			startTime2 = startTime2.ToLocalTime();
			string startTimeString = startTime2.ToString();
			TimeSpan ts = new TimeSpan(recording.EndTime.Ticks - recording.StartTime.Ticks);
			int durationSeconds = (int)ts.TotalSeconds;
			string duration = String.Format("{0:d2}:{1:d2}", (durationSeconds / 60 / 60), ((durationSeconds / 60) % 60));

			string subtitle = null;
			string name = recording.Name;
			bool firstRun = false;
			string significance = null;
			string episodeString = null;
			string group = recording.Name;
			if (forceGroup != null)
				group = forceGroup;

			List<string> genres = null;
			EPGEvent eventDetails = EPGEvent.Parse(recording.CachedEventDetails);
			if (eventDetails != null)
			{
				subtitle = eventDetails.Subtitle;
				name = eventDetails.Description;
				firstRun = eventDetails.FirstRun;
				if (eventDetails.Significance != "")
					significance = eventDetails.Significance;
				if (!isEmby && eventDetails.Episode > 0 && eventDetails.Season < 200)
				{
					if (subtitle == null)
						subtitle = eventDetails.Title;
					episodeString = "S" + eventDetails.Season.ToString("D2") + "E" + eventDetails.Episode.ToString("D2");
					// The prefix is skipped only when the subtitle equals the episode string
					// exactly. With no subtitle, the EPG title is used as the text.
					if (subtitle != episodeString)
						subtitle = episodeString + " - " + subtitle;
				}
				if (eventDetails.Genres.Count > 0)
					genres = eventDetails.Genres;

				if (forceGroup == null)
				{
					if (!string.IsNullOrEmpty(eventDetails.UniqueID) && eventDetails.UniqueID.Length == 14)
					{
						if (eventDetails.UniqueID.StartsWith("EP") || eventDetails.UniqueID.StartsWith("MV") || eventDetails.UniqueID.StartsWith("SH"))
						{
							string newTag = eventDetails.UniqueID.Substring(0, 10);
							if (newTag.StartsWith("EP") || newTag.StartsWith("SH"))
								newTag = newTag.Substring(2);

							group = group + "_" + newTag;
						}
					}
				}
			}

			response.Append("  {\r\n");
			response.Append("    \"id\": ").Append(recording.OID).Append(",\r\n");
			response.Append("    \"name\": \"").Append(EscapeForJSON(recording.Name)).Append("\",\r\n");
			response.Append("    \"desc\": \"").Append(EscapeForJSON(name)).Append("\",\r\n");
			if (subtitle != null)
				response.Append("    \"subtitle\": \"").Append(EscapeForJSON(subtitle)).Append("\",\r\n");
			response.Append("    \"group\": \"").Append(EscapeForJSON(group)).Append("\",\r\n");
			// startTime is written as Unix seconds, and duration as whole seconds from the
			// scheduled times.
			response.Append("    \"startTime\": ").Append(GetTimeTSecondsFrom(recording.StartTime.Ticks)).Append(",\r\n");
			response.Append("    \"duration\": ").Append(durationSeconds).Append(",\r\n");
			if (firstRun)
				response.Append("    \"firstrun\": true").Append(",\r\n");
			if(eventDetails != null && eventDetails.Episode != 0)
			{
				response.Append("    \"season\": " + eventDetails.Season.ToString()).Append(",\r\n");
				response.Append("    \"episode\": " + eventDetails.Episode.ToString()).Append(",\r\n");
			}
			// The air date is checked in local time. A 1 January date together with a movie marker
			// gives only the year. Otherwise Json.NET serializes the full DateTime as a quoted
			// string.
			if (eventDetails != null && eventDetails.OriginalAirDate != DateTime.MinValue)
			{
				DateTime oad = eventDetails.OriginalAirDate.ToLocalTime();
				if (oad.Month == 1 && oad.Day == 1 && (eventDetails.UniqueID.StartsWith("MV") || eventDetails.Genres.Contains("Movie") || eventDetails.Genres.Contains("Film")))
				{
					response.Append("    \"year\": " + oad.Year.ToString()).Append(",\r\n");
				}
				else
				{
					response.Append("    \"original\": " + JsonConvert.SerializeObject(eventDetails.OriginalAirDate)).Append(",\r\n");
				}
			}
			if (significance != null)
				response.Append("    \"significance\": ").Append("\"" + EscapeForJSON(significance) + "\"").Append(",\r\n");

			if (recording.Status == RecordingStatus.Completed)
			{
				if (File.Exists(Path.ChangeExtension(recording.Filename, ".m3u8")))
				{
					response.Append("    \"m3u8\": true,\r\n");
				}

				string ext = Path.GetExtension(recording.Filename);
				if (ext != ".ts" && (ext == ".mp4" || ext == ".mkv"))
				{
					response.Append("    \"container\": \"" + ext.Substring(1) + "\",\r\n");
				}
			}

			// epgEventId is 0 when there are no event details.
			var epgEventId = "0";
			if (eventDetails != null)
				epgEventId = eventDetails.OID.ToString();
			response.Append("    \"epgEventId\": ").Append(epgEventId).Append(",\r\n");
			// Statuses are written in lower case. Any status not listed, such as Deleted, is
			// reported as 'ready'.
			if(recording.Status == RecordingStatus.Completed)
				response.Append("    \"status\": \"").Append("ready").Append("\",\r\n");
			else if(recording.Status == RecordingStatus.Scheduled)
				response.Append("    \"status\": \"").Append("pending").Append("\",\r\n");
			else if(recording.Status == RecordingStatus.Recording)
				response.Append("    \"status\": \"").Append("recording").Append("\",\r\n");
			else if(recording.Status == RecordingStatus.Conflict)
				response.Append("    \"status\": \"").Append("conflict").Append("\",\r\n");
			else if(recording.Status == RecordingStatus.Failed)
				response.Append("    \"status\": \"").Append("failed").Append("\",\r\n");
			else
				response.Append("    \"status\": \"").Append("ready").Append("\",\r\n");

			// size is written only for completed or failed recordings. In-progress sizes are not
			// refreshed on this path.
			if (recording.Status == RecordingStatus.Completed || recording.Status == RecordingStatus.Failed)
			{
				response.Append("    \"size\": ").Append(recording.Size).Append(",\r\n");
			}

			response.Append("    \"quality\": \"").Append(recording.Quality).Append("\",\r\n");
			response.Append("    \"channel\": \"").Append(EscapeForJSON(recording.ChannelName)).Append("\",\r\n");
			response.Append("    \"channelId\": ").Append(recording.ChannelOID).Append(",\r\n");
			response.Append("    \"blue\": ").Append(recording.Blue.ToString().ToLower()).Append(",\r\n");
			response.Append("    \"green\": ").Append(recording.Green.ToString().ToLower()).Append(",\r\n");
			response.Append("    \"yellow\": ").Append(recording.Yellow.ToString().ToLower()).Append(",\r\n");
			response.Append("    \"red\": ").Append(recording.Red.ToString().ToLower()).Append(",\r\n");
			response.Append("    \"prePadding\": ").Append(recording.PrePadding.ToString()).Append(",\r\n");
			response.Append("    \"postPadding\": ").Append(recording.PostPadding.ToString()).Append(",\r\n");
			if(eventDetails != null && eventDetails.Rating != "")
			{
				response.Append("    \"rating\": \"").Append(EscapeForJSON(eventDetails.Rating)).Append("\",\r\n");
			}
			if(genres != null)
			{
				response.Append("    \"genres\": [");
				int genreCount = 0;
				foreach(string genre in genres)
				{
					if(genreCount > 0)
						response.Append(",");
					response.Append("\"" + genre + "\"");
					genreCount++;
				}
				response.Append("],\r\n");
			}
			// The file path and resume data are written for completed and in-progress recordings.
			// Any non-zero cached total marks the recording as played.
			if(recording.Status == RecordingStatus.Completed || recording.Status == RecordingStatus.Recording)
			{
				response.Append("    \"file\": \"").Append(EscapeForJSON(recording.Filename)).Append("\",\r\n");

				int resumeAt = 0;
				int resumeTotal = 0;
				resumeAt = PlaybackPositionHelper.GetCachedPlaybackPosition(recording.Filename, out resumeTotal);

				if(resumeTotal != 0)
				{
					response.Append("    \"playbackPosition\": ").Append(resumeAt).Append(",\r\n");
					response.Append("    \"played\": true,\r\n");
				}
			}

			if (recording.Status == RecordingStatus.Scheduled && recording.Filename.StartsWith("["))
			{
				string dirID = recording.Filename;
				dirID = dirID.Substring(1);
				dirID = dirID.Substring(0, dirID.Length - 1);
				if (dirID.ToLower() != "default")
					response.Append("    \"directoryID\": \"").Append(EscapeForJSON(dirID)).Append("\",\r\n");
			}

			if(recording.FailureReason != null && recording.FailureReason != "")
			{
				response.Append("    \"reason\": \"").Append(EscapeForJSON(recording.FailureReason)).Append("\",\r\n");
			}
			// recurringParent is written last, without a trailing comma, so the object is valid
			// JSON whatever optional fields came before it.
			if(recording.RecurrenceOID == 0)
			{
				response.Append("    \"recurring\": false,\r\n");
			}
			else
			{
				response.Append("    \"recurring\": true,\r\n");
			}
			response.Append("    \"recurringParent\": ").Append(recording.RecurrenceOID).Append("\r\n");
			response.Append("  }");

			return response.ToString();
		}

		/// <summary>
		/// Renders one recording as a &lt;recording&gt; element for GetRecentRecordingList and
		/// GetRecordingLists. It returns an empty string, which leaves the recording out, when an
		/// in-progress or completed recording's file no longer exists. Unlike GetRecordingList, it
		/// reads the playback position directly with GetPlaybackPosition instead of from the cache.
		/// </summary>
		private string RecordingToXML(ScheduledRecording recording)
		{
			StringBuilder response = new StringBuilder(2000);

			DateTime startTime = recording.StartTime;
			startTime = startTime.ToLocalTime();
			string startTimeString = startTime.ToString();
			TimeSpan ts = new TimeSpan(recording.EndTime.Ticks - recording.StartTime.Ticks);
			int durationSeconds = (int)ts.TotalSeconds;
			string duration = String.Format("{0:d2}:{1:d2}", (durationSeconds / 60 / 60), ((durationSeconds / 60) % 60));
				
			string name = recording.Name;
			string desc = null;
			int showingOID = 0;
			bool firstRun = false;
			string significance = null;
			string episodeString = null;
			int episode = 0;
			int season = 0;
			string rating = null;
			EPGEvent eventDetails = null;
			if(recording.CachedEventDetails != null && recording.CachedEventDetails != "")
			{
				eventDetails = EPGEvent.Parse(recording.CachedEventDetails);
				name = eventDetails.Description;
				firstRun = eventDetails.FirstRun;
				if(eventDetails.Significance != "")
					significance = eventDetails.Significance;
				// desc is still null at this point, so the episode text is always 'SxxEyy - '
				// followed by the EPG title. The Recording and Completed branches below then
				// replace desc with the subtitle.
				if(eventDetails.Episode > 0 && eventDetails.Season < 200)
				{
					if (desc == null)
						desc = eventDetails.Title;
					episodeString = "S" + eventDetails.Season.ToString("D2") + "E" + eventDetails.Episode.ToString("D2");
					desc = episodeString + " - " + desc;
				}
				if(recording.Status == RecordingStatus.Scheduled || recording.Status == RecordingStatus.Recording)
					showingOID = eventDetails.OID;
				season = eventDetails.Season;
				episode = eventDetails.Episode;
				rating = eventDetails.Rating;
			}

			string status = "Ready";
			if(recording.Status == RecordingStatus.Scheduled) 
				status = "Pending";
			else if(recording.Status == RecordingStatus.Recording)
			{
				status = "Recording";

				// Try to figure out the title of this recording, since it might not exist in the EPG data yet								
				try
				{
					Logger.Debug("GetRecordingsList@2.3: " + recording.Filename);
					if(!File.Exists(recording.Filename))
					{
						return "";
					}

					// Applies the same file-name cleanup as GetRecordingList to name, which may
					// already be the EPG description by now. Any exception is swallowed and leaves
					// name as far as it got.
					name = name.Substring(name.LastIndexOf("\\") + 1).Replace(".ts", "");
					name = name.Substring(0, name.LastIndexOf("_"));
					name = name.Substring(0, name.LastIndexOf("_"));
					name = name.Replace('_', ' ');

					Logger.Debug("GetRecordingsList@2.4");
					if(eventDetails != null)
						desc = eventDetails.Subtitle;
				}
				catch(Exception)
				{ }
			}
			else if(recording.Status == RecordingStatus.Completed)
			{ 
				int fileValidationLevel = 0;
				status = "Ready";
				if(fileValidationLevel == 0 && !File.Exists(recording.Filename))
				{
					// Need to mark this file as missing
					status = "Not Found";
					return "";
				}
				else
				{
					name = recording.Name;
					if(eventDetails != null) 
					{
						desc = eventDetails.Subtitle;
					}
				}
			}
			else if(recording.Status == RecordingStatus.Failed)
			{ 
				status = "Failed";
			}

			response.Append("    <recording>\r\n");
			response.Append("      <id>").Append(recording.OID).Append("</id>\r\n");
			response.Append("      <recurring_parent>").Append(recording.RecurrenceOID).Append("</recurring_parent>\r\n");
			response.Append("      <name>").Append(SecurityElement.Escape(recording.Name)).Append("</name>\r\n");
			response.Append("      <desc>").Append(SecurityElement.Escape(name)).Append("</desc>\r\n");
			if(desc != null)
				response.Append("      <subtitle>").Append(SecurityElement.Escape(desc)).Append("</subtitle>\r\n");
			response.Append("      <start_time>").Append(startTimeString).Append("</start_time>\r\n");
			response.Append("      <start_time_ticks>").Append(GetTimeTSecondsFrom(recording.StartTime.Ticks)).Append("</start_time_ticks>\r\n");
			response.Append("      <duration>").Append(duration).Append("</duration>\r\n");
			response.Append("      <duration_seconds>").Append(durationSeconds).Append("</duration_seconds>\r\n");
			response.Append("      <status>").Append(status + "</status>\r\n");
			response.Append("      <quality>").Append(recording.Quality).Append("</quality>\r\n");
			response.Append("      <pre_padding>").Append(recording.PrePadding.ToString() + "</pre_padding>\r\n");
			response.Append("      <post_padding>").Append(recording.PostPadding.ToString() + "</post_padding>\r\n");
			response.Append("      <red>").Append(recording.Red.ToString() + "</red>\r\n");
			response.Append("      <blue>").Append(recording.Blue.ToString() + "</blue>\r\n");
			response.Append("      <green>").Append(recording.Green.ToString() + "</green>\r\n");
			response.Append("      <yellow>").Append(recording.Yellow.ToString() + "</yellow>\r\n");
			if(firstRun)
				response.Append("      <firstrun>true</firstrun>\r\n");
			if(rating != null && rating != "")
			{
				response.Append("   <rating>" + rating + "</rating>\r\n");
			}

			if(episode != 0)
			{
				response.Append("   <season>" + season.ToString() + "</season>\r\n");
				response.Append("   <episode>" + episode.ToString() + "</episode>\r\n");
			}
			if(eventDetails != null && eventDetails.OriginalAirDate != DateTime.MinValue)
			{
				// Year-only output needs an MV UniqueID and a 1 January date. Genres are not
				// checked on this path.
				if(eventDetails.UniqueID.StartsWith("MV"))
				{
					if(eventDetails.OriginalAirDate.Month == 1 && eventDetails.OriginalAirDate.Day == 1)
					{
						response.Append("   <year>").Append(eventDetails.OriginalAirDate.Year).Append("</year>\r\n");
					}
					else 
					{
						response.Append("   <original>").Append(eventDetails.OriginalAirDate.ToString("yyyy-MM-dd")).Append("</original>\r\n");
					}
				}
				else 
				{
					response.Append("   <original>").Append(eventDetails.OriginalAirDate.ToString("yyyy-MM-dd")).Append("</original>\r\n");
				}
			}
			if(significance != null)
				response.Append("      <significance>" + significance + "</significance>\r\n");
			response.Append("      <epg_event_oid>").Append(showingOID).Append("</epg_event_oid>\r\n");
			response.Append("      <channel>").Append(SecurityElement.Escape(recording.ChannelName)).Append("</channel>\r\n");
			response.Append("      <channel_id>").Append(recording.ChannelOID).Append("</channel_id>\r\n");
			if(recording.Status == RecordingStatus.Completed)
			{
				response.Append("      <file>").Append(SecurityElement.Escape(recording.Filename)).Append("</file>\r\n");

				int resumeAt = 0;
				int resumeTotal = 0;
				// The resume data comes from the stored position rather than the cache, and only
				// for completed recordings.
				resumeAt = PlaybackPositionHelper.GetPlaybackPosition(recording.Filename, out resumeTotal);

				if(resumeTotal > 0)
				{
					response.Append("      <playback_position>").Append(resumeAt).Append("</playback_position>\r\n");
					response.Append("      <played>true</played>\r\n");
				}
			}
			if(recording.FailureReason != null && recording.FailureReason != "")
			{
				response.Append("      <reason>").Append(recording.FailureReason).Append("</reason>\r\n");
			}
			if(recording.RecurrenceOID == 0)
			{
				response.Append("      <recurring>false</recurring>\r\n");
			}
			else
			{
				response.Append("      <recurring_parent>" + recording.RecurrenceOID + "</recurring_parent>\r\n");
				response.Append("      <recurring>true</recurring>\r\n");
				RecurringRecording recurring = RecurringRecording.LoadByOID(recording.RecurrenceOID);
				if(recurring != null)
				{
					response.Append("      <daymask>").Append(recurring.DayMask).Append("</daymask>\r\n");
					response.Append("      <recurring_start>").Append(recurring.StartTime).Append("</recurring_start>\r\n");
					response.Append("      <recurring_start_ticks>").Append(recurring.StartTime.Ticks).Append("</recurring_start_ticks>\r\n");
					response.Append("      <recurring_end>").Append(recurring.EndTime).Append("</recurring_end>\r\n");
					response.Append("      <recurring_end_ticks>").Append(recurring.EndTime.Ticks).Append("</recurring_end_ticks>\r\n");
				}
			}
			response.Append("    </recording>\r\n");

			return response.ToString();
		}

		/// <summary>
		/// Lists completed recordings whose StartTime is later than UTC now minus seven days, in
		/// the order LoadCompleted returns them. JSON entries come from RecordingToJSon. XML
		/// entries come from RecordingToXML, which leaves out recordings whose files are gone.
		/// </summary>
		public string GetRecentRecordingList(Dictionary<string, string> parameters)
		{
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			NorveRix.Logger.Debug("GetRecentRecordingList");

			StringBuilder response = new StringBuilder(20000);


			List<ScheduledRecording> recentRecordings = new List<ScheduledRecording>();
			foreach(ScheduledRecording s in ScheduledRecording.LoadCompleted())
			{
				if(s.StartTime > DateTime.UtcNow.AddDays(-7))
					recentRecordings.Add(s);
			}

			bool isEmby = IsEmby(parameters);

			if(parameters.ContainsKey("format") && parameters["format"] == "json")
			{
				response.Append("{\r\n");
				response.Append("\"recordings\": [\r\n");

				int added = 0;

				foreach(ScheduledRecording r in recentRecordings)
				{
					DateTime startTime = r.StartTime;
					startTime = startTime.ToLocalTime();
					string startTimeString = startTime.ToString();
					TimeSpan ts = new TimeSpan(r.EndTime.Ticks - r.StartTime.Ticks);
					int durationSeconds = (int)ts.TotalSeconds;
					string duration = String.Format("{0:d2}:{1:d2}", (durationSeconds / 60 / 60), ((durationSeconds / 60) % 60));
					string name = r.Name;

					if(added > 0)
						response.Append(",\r\n");

					response.Append(RecordingToJSon(r, isEmby));

					added++;
				}

				if(added > 0)
					response.Append("\r\n");
				response.Append("]\r\n");
				response.Append("}\r\n");
			}
			else 
			{
				response.Append("<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n");
				response.Append("<rsp stat=\"ok\">\r\n");
				response.Append("  <recordings>\r\n");

				foreach(ScheduledRecording r in recentRecordings)
				{
					response.Append(RecordingToXML(r));
				}

				response.Append("  </recordings>\r\n");
				response.Append("</rsp>\r\n");
			}

			Logger.Debug("GetRecentRecordingList@exit");
			return response.ToString();
		}


		/// <summary>
		/// Groups recordings into named lists of shows, chosen by the list parameter. When it is
		/// absent, 'all' or 'All Recordings', every completed recording is grouped by EPG title and
		/// season under 'All Recordings'. 'All Recordings (by Genre)' builds one list per genre and
		/// writes all of them. 'pending' puts every LoadAll(true, false) recording into one group.
		/// A name containing 'failed' groups failed recordings by name. Any other value builds the
		/// genre lists but writes only the list with that name.
		/// </summary>
		public string GetRecordingLists(Dictionary<string, string> parameters)
		{
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			NorveRix.Logger.Debug("GetRecordingsLists");

			StringBuilder response = new StringBuilder(20000);

			NorveRix.Logger.Debug("GetRecordingsList@1...");

			bool isEmby = IsEmby(parameters);

			// lists maps a list name to its entries, and show lists hold tag strings as
			// List<object>. listMap maps each tag to its recordings. listOrderMap records which
			// tags a genre already has, so a show is added once per genre.
			Dictionary<string, object> lists = new Dictionary<string, object>();

			Dictionary<string, List<ScheduledRecording>> listMap = new Dictionary<string, List<ScheduledRecording>>();
			Dictionary<string, List<string>> listOrderMap = new Dictionary<string, List<string>>();			

			string desiredList = null;

			try
			{
				if(parameters.ContainsKey("list"))
				{
					desiredList = parameters["list"];
					if(desiredList == "all" || desiredList == "All Recordings")
						desiredList = null;
					else if(desiredList == "All Recordings (by Genre)")
						desiredList = "";
				}

				List<ScheduledRecording> recordings = null;
				// Only the pending list reads LoadAll(true, false). Every other list works from
				// completed recordings.
				if(desiredList == "pending") 
				{
					recordings = ScheduledRecording.LoadAll(true, false);
				}
				else 
				{
					recordings = ScheduledRecording.LoadCompleted();
				}
		
				if(desiredList == null)
				{
					// We are sorting the whole library by genre
					Logger.Debug("GetRecordingsList@1.1");
					lists["All Recordings"] = new List<object>();
	
					foreach(ScheduledRecording s in recordings)
					{
						// The tag is 'Title-Season' from the EPG, such as 'News-0', or the
						// recording name when there are no details. Recordings that share a tag
						// form one show group.
						string tag = s.Name;
	
						// Double group by season
						EPGEvent details = EPGEvent.Parse(s.CachedEventDetails);
						if(details != null)
							tag = details.Title + "-" + details.Season;
	
						if(!listMap.ContainsKey(tag))
						{
							listMap[tag] = new List<ScheduledRecording>();
							((List<object>)lists["All Recordings"]).Add(tag);
						}
						listMap[tag].Add(s);
					}

					Logger.Debug("GetRecordingsList@1.2");
				}
				else
				{
					if(desiredList == "pending") 
					{
						lists["pending"] = new List<object>();
						foreach(ScheduledRecording s in recordings)
						{
							string tag = "pending";
							if(!listMap.ContainsKey(tag))
							{
								listMap[tag] = new List<ScheduledRecording>();
								((List<object>)lists["pending"]).Add(tag);
							}
							listMap[tag].Add(s);
						}
					}
					else if(desiredList.ToLower().Contains("failed")) 
					{
						lists[desiredList] = new List<object>();
						foreach(ScheduledRecording s in recordings)
						{
							if(s.Status == RecordingStatus.Failed)
							{
								string tag = s.Name;
								if(!listMap.ContainsKey(tag))
								{
									listMap[tag] = new List<ScheduledRecording>();
									((List<object>)lists[desiredList]).Add(tag);
								}
								listMap[tag].Add(s);
							}
						}
					}
					else 
					{
						// These two entries hold recordings rather than tags. The writers below
						// pass over any entry that is not a List<object>.
						lists["Recent Recordings"] = new List<ScheduledRecording>();
						lists["Manual Recordings"] = new List<ScheduledRecording>();

						// We are sorting the whole library by genre
						foreach(ScheduledRecording s in recordings)
						{
							if(s.StartTime > DateTime.UtcNow.AddDays(-7))
								((List<ScheduledRecording>)lists["Recent Recordings"]).Add(s);

							EPGEvent details = EPGEvent.Parse(s.CachedEventDetails);
							if(details != null)
							{
								if(details.Genres.Count > 0)
								{
									foreach(string genre in details.Genres)
									{
										if(!lists.ContainsKey(genre))
										{
											lists[genre] = new List<object>();
										}

										// The tag also carries the genre, such as 'News-2-Drama',
										// so the same show can appear in several genre lists.
										string tag = details.Title + "-" + details.Season + "-" + genre;
										if(!listMap.ContainsKey(tag))
											listMap[tag] = new List<ScheduledRecording>();
										listMap[tag].Add(s);

										if(!listOrderMap.ContainsKey(genre))
											listOrderMap[genre] = new List<string>();

										// This lets us group many seasons in a single show
										if(!listOrderMap[genre].Contains(tag))
										{
											listOrderMap[genre].Add(tag);
											((List<object>)lists[genre]).Add(tag);  
										}
									}
								}
							}
							else 
							{
								((List<ScheduledRecording>)lists["Manual Recordings"]).Add(s);
							}
						}
					}
				}
			}
			catch(Exception e)
			{
				Logger.Error("unexpected error getting recording lists: " + e.ToString());
				// Ignore
			}

			Logger.Debug("GetRecordingsList@2");

			if(parameters.ContainsKey("format") && parameters["format"] == "json")
			{
				response.Append("{\r\n");
				response.Append("\"lists\": [\r\n");
		
				int listAdded = 0;

				foreach(string list in lists.Keys)
				{
					// When desiredList is null or empty, every list is written; any other value
					// writes only the list of that name.
					if(desiredList != null && list != desiredList && desiredList != "")
						continue;
					
					object o = lists[list];
					if(o is List<object>)
					{
						List<object> showList = (List<object>)o;
						if(showList.Count>0)
						{
							if(listAdded > 0)
								response.Append(",");
		
							response.Append("{\r\n");
							response.Append("\"name\": \"" + EscapeForJSON(list) + "\",\r\n");
						
							int showAdded = 0;

							// Shows are written sorted by tag. Tags are unique within each list by
							// construction, which matters because SortedList.Add throws on a
							// duplicate key.
							SortedList showSorted = new SortedList();
							foreach(object showObj in showList)
								showSorted.Add((string)showObj, showObj);
							foreach(string show in showSorted.Keys)
							{
								object obj = listMap[show];
								if(obj is List<ScheduledRecording>)
								{
									if(showAdded > 0)
										response.Append(",");

									List<ScheduledRecording> episodes = (List<ScheduledRecording>)obj;

									// The display name comes from the first episode: the EPG
									// title, plus ' - Season N' when the season is non-zero, such
									// as 'News - Season 2'. The pending list is always shown as
									// 'pending'.
									string showName = episodes[0].Name;
									// Override show name with EPG info if we have it
									EPGEvent details = EPGEvent.Parse(episodes[0].CachedEventDetails);
									if(details != null)
									{
										showName = details.Title;
										if(details.Season != 0)
											showName = showName + " - Season " + details.Season;
									}

									if(desiredList == "pending")
										showName = "pending";

									response.Append("\"" + EscapeForJSON(showName) + "\": {\r\n");
									response.Append("\"name\": \"" + EscapeForJSON(showName) + "\",\r\n");
									response.Append("\"recordings\": [\r\n");

									int recordingAdded = 0;
									foreach(ScheduledRecording recording in episodes)
									{
										if(recordingAdded > 0)
											response.Append(",");
										
										response.Append(RecordingToJSon(recording, isEmby));
										recordingAdded++;
									}

									response.Append("]\r\n");
									response.Append("}\r\n");
									showAdded++;
								}
							}

							response.Append("}\r\n");
						}
						listAdded++;
					}
				}

				if(listAdded > 0)
					response.Append("\r\n");
				response.Append("]\r\n");
				response.Append("}\r\n");
			}
			else 
			{
				response.Append("<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n");
				response.Append("<rsp stat=\"ok\">\r\n");
				response.Append("  <lists>\r\n");

				int listAdded = 0;

				foreach(string list in lists.Keys)
				{
					if(desiredList != null && list != desiredList && desiredList != "")
						continue;
					
					object o = lists[list];
					if(o is List<object>)
					{
						List<object> showList = (List<object>)o;
						if(showList.Count>0)
						{
							response.Append("    <list name=\"" + SecurityElement.Escape(list) + "\">\r\n");
						
							// The XML writer orders the shows the same way as the JSON writer and
							// renders each recording with RecordingToXML, which can leave out
							// recordings whose files are gone.
							SortedList showSorted = new SortedList();
							foreach(object showObj in showList)
								showSorted.Add((string)showObj, showObj);
							foreach(string show in showSorted.Keys)
							{
								object obj = listMap[show];
								if(obj is List<ScheduledRecording>)
								{
									List<ScheduledRecording> episodes = (List<ScheduledRecording>)obj;

									string showName = episodes[0].Name;
									// Override show name with EPG info if we have it
									EPGEvent details = EPGEvent.Parse(episodes[0].CachedEventDetails);
									if(details != null)
									{
										showName = details.Title;
										if(details.Season != 0)
											showName = showName + " - Season " + details.Season;
									}

									if(desiredList == "pending")
										showName = "pending";

									response.Append("      <group name=\"" + SecurityElement.Escape(showName) + "\">\r\n");
								
									foreach(ScheduledRecording recording in episodes)
									{
										response.Append(RecordingToXML(recording));
									}

									response.Append("      </group>\r\n");
								}

							}

							response.Append("    </list>\r\n");
						}
						listAdded++;
					}
				}

				response.Append("  </lists>\r\n");
				response.Append("</rsp>\r\n");
			}

			Logger.Debug("GetRecordingsLists@exit");

			return response.ToString();
		}


		/// <summary>
		/// Collects the distinct genres of completed recordings whose EPG details parse. It writes
		/// them in SortedList's default key order.
		/// </summary>
		public string GetRecordingGenres(Dictionary<string, string> parameters)
		{
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			NorveRix.Logger.Debug("GetRecordingGenres");

			StringBuilder response = new StringBuilder(20000);

			// Sort the recordings into lists...

			SortedList genres = new SortedList();

			foreach(ScheduledRecording rx in ScheduledRecording.LoadCompleted())
			{
				EPGEvent details = EPGEvent.Parse(rx.CachedEventDetails);
				if(details != null)
				{
					foreach(string genre in details.Genres)
					{
						if(!genres.Contains(genre))
							genres.Add(genre, genre);
					}
				}
			}

			if(parameters.ContainsKey("format") && parameters["format"] == "json")
			{
				response.Append("{\r\n");
				response.Append("\"genre\": [\r\n");

				int added = 0;
				foreach(string genre in genres.Keys)
				{
					if(added > 0)
						response.Append(",");
					response.Append("\"" + EscapeForJSON(genre) + "\"");
					added++;
				}

				if(added > 0)
					response.Append("\r\n");
				response.Append("]\r\n");
				response.Append("}\r\n");
			}
			else 
			{
				response.Append("<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n");
				response.Append("<rsp stat=\"ok\">\r\n");
				response.Append("  <genres>\r\n");

				foreach(string genre in genres.Keys)
				{
					response.Append("    <genre>" + SecurityElement.Escape(genre) + "</genre>\r\n");
				}

				response.Append("  </genres>\r\n");
				response.Append("</rsp>\r\n");
			}

			Logger.Debug("GetRecordingsLists@exit");

			return response.ToString();
		}


		/// <summary>
		/// Finds the EPG event on a channel that covers the present moment. The current time is cut
		/// to whole seconds, converted to UTC and bound to both parameters, so the query asks for
		/// start_time &lt;= now and end_time &gt;= now. The first row returned wins. Errors are
		/// logged, and the connection is freed either way because the catch swallows them.
		/// </summary>
		private static EPGEvent CurrentShowForChannel(int channelOID)
		{
			// Returns NULL if no show can be found
			EPGEvent rslt = null;

			DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
			DbConnection conn = dbHelper.GetConnection();

			try 
			{
				DbCommand cmd = conn.CreateCommand();
				cmd.CommandText = "select * from EPG_EVENT where channel_oid=" + channelOID.ToString() 
					+ " and start_time <= @start_time and end_time >= @end_time";
				cmd.Parameters.Add(dbHelper.GetDatabaseParameter("@start_time", DbType.DateTime));
				cmd.Parameters.Add(dbHelper.GetDatabaseParameter("@end_time", DbType.DateTime));

				// We need to test endtime>now && starttime<=now 
				// (so, endtime>now && starttime-now<=0)

				DateTime normalizedNow = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 
					DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
				((DbParameter)cmd.Parameters[0]).Value = normalizedNow.ToUniversalTime();
				((DbParameter)cmd.Parameters[0]).DbType = DbType.DateTime;
				((DbParameter)cmd.Parameters[1]).Value = normalizedNow.ToUniversalTime();
				((DbParameter)cmd.Parameters[1]).DbType = DbType.DateTime;

				DbDataReader reader = cmd.ExecuteReader();
				if(reader.Read())
				{
					rslt = EPGEvent.FromDbReaderRow(reader);
				}
				reader.Close();
				cmd.Dispose();
			}
			catch(Exception e)
			{
				Logger.Error("Unexpected error in EPGEvent.LoadByOID(): " + e.ToString());
			}
			dbHelper.FreeConnection(conn);

			return rslt;
		}

		/// <summary>
		/// Schedules or edits a single recording from an EPG event given by event_id. SaveRecording
		/// calls it when the channel and duration parameters are missing. A non-zero recording_id
		/// must load, or the reply is invalid-args, and it turns the call into an edit of that
		/// recording's padding and directory.
		/// </summary>
		private string SaveOneOffRecording(Dictionary<string, string> parameters)
		{
			ScheduledRecording recording = null;

			if(parameters.ContainsKey("recording_id"))
			{
				int oid = Int32.Parse(parameters["recording_id"]);
				if(oid != 0)
				{
					try 
					{
						recording = ScheduledRecording.LoadByOID(oid);
					}
					catch(Exception)
					{
						// Ignore and move on
					}
					if(recording == null)
						return InvalidArgsResponse(parameters);
				}
			}

			EPGEvent ev = EPGEvent.LoadByOID(Int32.Parse(parameters["event_id"]));
			if(ev == null && recording == null)
				return InvalidArgsResponse(parameters);

			string response = "";

			// In the 'EPG Based' timeshift mode, an event that is on air now is first offered to
			// StreamingHelper as a live recording. If it returns a non-zero OID, that recording is
			// loaded, which sends the flow to the edit branch below instead of scheduling a new
			// one.
			if(NorveRix.SettingsHelper.GetInstance().GetSetting("/Settings/Recording/TimeshiftMode", "Time Based") == "EPG Based")
			{
				if(ev.StartTime < DateTime.UtcNow && ev.EndTime > DateTime.UtcNow)
				{
					// This is a request for an 'immediate' recording
					int oidx = StreamingHelper.GetInstance().StartLiveRecordingIfPossible(parameters);
					if(oidx != 0)
					{
						recording = ScheduledRecording.LoadByOID(oidx);
					}
				}
			}

			string dirID = null;
			// directory_id is stored in brackets, so 'Movies' becomes '[Movies]'. A value that
			// already starts with '[' is kept as it is.
			if(parameters.ContainsKey("directory_id"))
			{
				dirID = parameters["directory_id"];
				if(!dirID.StartsWith("["))
					dirID = "[" + dirID + "]";
			}

			SettingsHelper sh = SettingsHelper.GetInstance();
			// Padding defaults come from settings, with 1 and 2 when they are unset, and
			// pre_padding and post_padding override them.
			int prePadding = sh.GetSetting("/Settings/Recording/PrePadding", 1);
			int postPadding = sh.GetSetting("/Settings/Recording/PostPadding", 2);
			if(parameters.ContainsKey("pre_padding"))
			{
				prePadding = Int32.Parse(parameters["pre_padding"]);
			}
			if(parameters.ContainsKey("post_padding"))
			{
				postPadding = Int32.Parse(parameters["post_padding"]);
			}

			if(recording == null)
			{
				// Try to schedule immediate recording
				recording = ScheduleHelperFactory.GetScheduleHelper().ScheduleRecording(ev, prePadding, postPadding, RecordingQuality.Medium, dirID);

				// Report if failed
				if(recording == null)
				{
					// A null result from scheduling is reported as no free tuner. The XML reply
					// lists the recording ids of each conflict group, while the JSON reply carries
					// only the error code.
					Dictionary<string, List<ScheduledRecording>> conflicts = ScheduleHelperFactory.GetScheduleHelper().GetConflicts(ev.ChannelOID, ev.StartTime, ev.EndTime);
					if(parameters.ContainsKey("format") && parameters["format"] == "json")
					{
						response = "{\"stat\":\"Failed\",\"code\":" + ((int)ServiceResponseCode.NoTunerAvailable).ToString() + ",\"msg\":\"No tuner is available at the specified time.\"}\r\n"; 
					}
					else 
					{
						response += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
						response += "<rsp stat=\"failed\">\r\n";
						response += "  <err code=\"" + ((int)ServiceResponseCode.NoTunerAvailable).ToString() + "\" msg=\"No tuner is available at the specified time.\" />\r\n";

						foreach(string titleLetter in conflicts.Keys)
						{
							List<ScheduledRecording> bunch = conflicts[titleLetter];
							response += "  <conflict>\r\n";
							foreach(ScheduledRecording rec in bunch)
							{
								response += "    <recording_id>" + rec.OID.ToString() + "</recording_id>\r\n";
							}
							response += "  </conflict>\r\n";
						}

						response += "</rsp>\r\n";
					}
					return response;
				}
				else 
				{
					// For Kodi user agents, when the event is already on air, the recording is
					// reloaded up to 30 times at 100 ms intervals, about three seconds, until it
					// reports Recording or Failed. Only then is the client answered.
					if(parameters.ContainsKey("user_agent") && parameters["user_agent"].Contains("Kodi"))
					{
						if(recording.OID != 0 && recording.Status == RecordingStatus.Scheduled)
						{
							Logger.Debug("Waiting for immediate recording to start...");

							if(ev.StartTime < DateTime.UtcNow && ev.EndTime > DateTime.UtcNow)
							{
								// Wait up to 3 seconds for the recording to either start (Recording) or fail.
								for(int i=0; i<30; i++)
								{
									recording = ScheduledRecording.LoadByOID(recording.OID);
									if(recording.Status == RecordingStatus.Recording || recording.Status == RecordingStatus.Failed)
										break;
									Thread.Sleep(100);
								}
							}

							Logger.Debug("immediate recording status=" + recording.Status.ToString());
						}
					}
				}
			}
			else 
			{
				// Update padding
				recording.PrePadding = prePadding;
				recording.PostPadding = postPadding;

				// Update directory id
				if(recording.Status == RecordingStatus.Scheduled && dirID != null)
				{
					recording.Filename = dirID;
				}

				// The recording is saved before the schedule is reloaded, so the reload sees the
				// new padding.
				recording.Save();
				RecordingService.GetInstance().ReloadSchedule();
			}


			response = "";
			if(parameters.ContainsKey("format") && parameters["format"] == "json")
			{
				response = "{\"stat\":\"ok\"}\r\n";
			}
			else 
			{
				response += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
				response += "<rsp stat=\"ok\">\r\n";
				response += "</rsp>\r\n";
			}

			return response;
		}


		/// <summary>
		/// Re-runs scheduling in three steps, in this order: clear conflicts, refresh every
		/// recurring rule, then refresh one-off recordings. The schedule helper is cast to
		/// RecordingServiceProxy, so any other helper type throws InvalidCastException.
		/// </summary>
		public string RescheduleRecordings(Dictionary<string, string> parameters)
		{
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			((RecordingServiceProxy)ScheduleHelperFactory.GetScheduleHelper()).CleanUpConflicts();
			((RecordingServiceProxy)ScheduleHelperFactory.GetScheduleHelper()).UpdateAllRecurringRecordings();
			((RecordingServiceProxy)ScheduleHelperFactory.GetScheduleHelper()).UpdateOneOffRecordings();

			return OKResponse(parameters);
		}


		/// <summary>
		/// Creates or edits a manual or EPG-matched one-off recording from channel, duration and
		/// time_t (Unix seconds, UTC). Without enough of these, it hands off to SaveOneOffRecording
		/// when event_id is present. When remove and recurring_id are both given, that recurring
		/// rule is deleted and the schedule reloaded first, and scheduling then continues.
		/// </summary>
		public string SaveRecording(Dictionary<string, string> parameters)
		{
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			if(parameters.ContainsKey("remove") && parameters.ContainsKey("recurring_id"))
			{
				RecurringRecording recurring = RecurringRecording.LoadByOID(int.Parse(parameters["recurring_id"]));
				if(recurring != null)
				{
					// Cancel all one offs, and then delete
					recurring.Delete();
					RecordingServiceProxy.GetInstance().ReloadSchedule();
				}
			}
			// Because && binds tighter than ||, this reads as: no channel, or neither start nor
			// time_t, or no duration.
			if(!parameters.ContainsKey("channel") || (!parameters.ContainsKey("start") && !parameters.ContainsKey("time_t") || !parameters.ContainsKey("duration")))
			{
				if(parameters.ContainsKey("event_id"))
					return SaveOneOffRecording(parameters);
				return InvalidArgsResponse(parameters);
			}

			try 
			{
				SettingsHelper sh = SettingsHelper.GetInstance();
				Channel channel = Channel.LoadByOID(Int32.Parse(parameters["channel"]));
				DateTime startTime = DateTime.Now;
				if(parameters.ContainsKey("time_t"))
				{
					// The time_t seconds are scaled to 100-nanosecond units and shifted from the
					// 1970 base to the 1601 base that FromFileTimeUtc uses. For example, time_t 60
					// gives one minute after the Unix epoch, in UTC.
					long ticks = long.Parse(parameters["time_t"]);
					ticks = ticks * 10000000;
					ticks = ticks + 116444736000000000;
					startTime = DateTime.FromFileTimeUtc(ticks);
				}

				int duration = int.Parse(parameters["duration"]);
				DateTime endTime = startTime.AddSeconds(duration);
				// The name arrives URL-encoded: '%20' is replaced first, then the rest is
				// unescaped. 'default', an empty name or the channel's own name all become the
				// channel name.
				string name = parameters["name"].Replace("%20", " ");
				name = Uri.UnescapeDataString(name);

				// Override name to actual channel name
				if(name.ToLower() == "default" || name == "" || name == channel.Name)
				{
					name = channel.Name;
				}
				
				int prePadding = sh.GetSetting("/Settings/Recording/PrePadding", 1);
				int postPadding = sh.GetSetting("/Settings/Recording/PostPadding", 2);
				if(parameters.ContainsKey("pre_padding"))
				{
					prePadding = Int32.Parse(parameters["pre_padding"]);
				}
				if(parameters.ContainsKey("post_padding"))
				{
					postPadding = Int32.Parse(parameters["post_padding"]);
				}


				EPGEvent ev2 = null;
				// A time_t of '0' means record what is on now. The request is refused if this
				// channel already has a recording in progress. Otherwise the current EPG event
				// supplies the name; if no event is found, a manual recording starts now and runs
				// for 60 minutes.
				if(parameters["time_t"]=="0")
				{
					// showing OID==0 and a start time of 0
					// Means they want to record the currently playing show

					foreach(ScheduledRecording rr in ScheduledRecording.LoadAll(false, channel.OID, false))
					{
						if(rr.Status == RecordingStatus.Recording)
							return UnexpectedErrorResponse("Recording is already in progress", parameters);
					}

					// Try to find the current event
					ev2 = CurrentShowForChannel(channel.OID);
					if(ev2 == null)
					{
						// default to a manual recording which starts now
						Logger.Debug("Unable to find current show. Default to now, for 60 minutes.");
						startTime = DateTime.Now.ToUniversalTime();
						endTime = startTime.AddMinutes(60); 
					}
					else
					{
						Logger.Debug("Current show is: " + ev2.Title);
						name = ev2.Title;
					}
				}
				else 
				{
					// Try to load the show being recorded
					ev2 = EPGEvent.LoadByNameAndTime(channel.OID, name, startTime.AddMinutes(-1), startTime.AddMinutes(1));
				}

				// Support editing a recording using recording OID
				ScheduledRecording existingRecording = null;
				if(parameters.ContainsKey("recording_id"))
				{
					int oid = int.Parse(parameters["recording_id"]);
					existingRecording = ScheduledRecording.LoadByOID(oid);
				}

				string dirID = null;
				if(parameters.ContainsKey("directory_id"))
				{
					dirID = parameters["directory_id"];
					if(!dirID.StartsWith("["))
						dirID = "[" + dirID + "]";
				}

				// Editing an existing recording overwrites its time, channel, padding and name. A
				// name that equalled the old channel's name follows the channel change.
				// directory_id is not applied in this branch.
				if(existingRecording != null)
				{
					Channel oldChannel = Channel.LoadByOID(existingRecording.ChannelOID);
					if(oldChannel != null && existingRecording.Name == oldChannel.Name)
					{
						name = channel.Name;
					}
					existingRecording.StartTime = startTime;
					existingRecording.ChannelOID = channel.OID;
					existingRecording.ChannelName = channel.Name;
					existingRecording.EndTime = endTime;
					existingRecording.PrePadding = prePadding;
					existingRecording.PostPadding = postPadding;
					existingRecording.Name = name;
					existingRecording.Save();
					RecordingService.GetInstance().ReloadSchedule();
				} 
				else if (ev2 != null)
				{
					// Our client will call record_one_off, but we are overriding the time with the full show info
					Logger.Debug("Schedule Recording from EPGEvent...");
					// A matched event is scheduled at medium quality using the event's own times,
					// and no padding values are passed here. Metadata is then fetched on a
					// background task, so the reply does not wait for it.
					ScheduledRecording recording = ScheduleHelperFactory.GetScheduleHelper().ScheduleRecording(ev2, RecordingQuality.Medium);
					if(recording == null)
					{
						Logger.Debug("no tuner available");
						return NoTunerResponse(null);
					}

					Logger.Debug("successfully scheduled");

					Task.Factory.StartNew(() =>
					{
						MetadataManager.GetInstance().GetMetadataEntity(recording);
					});
				}
				else 
				{
					Logger.Debug("Unable to find matching show ('" + name + "': " + startTime.ToLocalTime().ToShortDateString() + " " + startTime.ToLocalTime().ToShortTimeString() + "). Scheduling manual recording.");
					// With no matching event, a manual recording is scheduled with the requested
					// times, padding and directory.
					ScheduledRecording result = ScheduleHelperFactory.GetScheduleHelper().ScheduleRecording(name, channel.OID, startTime, endTime, prePadding, postPadding, RecordingQuality.Medium, dirID);
					if(result == null)
					{
						Logger.Debug("no tuner available");
						// Report that we are unable to schedule this recording by returning a failure status
						if(parameters.ContainsKey("format") && parameters["format"] == "json")
						{
							return "{\"stat\":\"Failed\",\"code\":" + ((int)ServiceResponseCode.NoTunerAvailable).ToString() + ",\"msg\":\"No tuner is available at the specified time.\"}\r\n"; 
						}
						
						return NoTunerResponse(null);
					}
				}
			} 
			catch(Exception e)
			{
				return UnexpectedErrorResponse(e.Message, parameters);
			}
			
			string response = "";

			if(parameters.ContainsKey("format") && parameters["format"] == "json")
			{
				response = "{\"stat\":\"ok\"}\r\n";
			}
			else 
			{
				response += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
				response += "<rsp stat=\"ok\">\r\n";
				response += "</rsp>\r\n";
			}

			return response;
		}

		/// <summary>
		/// Returns commercial-skip points from the .edl file beside a recording, found by
		/// recording_id, or beside the file named in f. Each line with exactly three space- or
		/// tab-separated fields gives start and end seconds from the first two; the third field is
		/// ignored. Lines that do not parse are skipped silently.
		/// </summary>
		public string GetRecordingEDL(Dictionary<string, string> parameters)
		{
			Logger.Debug("GetRecordingEDL");
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			if(!parameters.ContainsKey("recording_id") && !parameters.ContainsKey("f"))
				return InvalidArgsResponse(parameters);

			bool isJSON = false;
			if(parameters.ContainsKey("format") && parameters["format"] == "json")
				isJSON = true;
			
			string edlFilename = "";
			if(parameters.ContainsKey("recording_id"))
			{
				ScheduledRecording recording = ScheduledRecording.LoadByOID(Int32.Parse(parameters["recording_id"]));
				// A pending recording has no file yet, so it is answered as not found, the same as
				// a recording that does not load.
				if(recording == null || recording.Status == RecordingStatus.Scheduled)
				{
					if(isJSON)
					{
						return "{\"stat\":\"Failed\",\"code\":" + ((int)ServiceResponseCode.RecordingNotFound).ToString() + ",\"msg\":\"Recording EDL not found\"}"; 
					}

					string temp = "";

					temp += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
					temp += "<rsp stat=\"failed\">\r\n";
					temp += "  <err code=\"" + ((int)ServiceResponseCode.RecordingNotFound).ToString() + "\" msg=\"Recording EDL not found\" />\r\n";
					temp += "</rsp>\r\n";
					return temp;
				}
				edlFilename = recording.Filename;
			} 
			else if(parameters.ContainsKey("f"))
			{
				string filename = Uri.UnescapeDataString(parameters["f"]);
				// f is unescaped and its extension swapped, so 'show.ts' becomes 'show.edl'. A
				// name without a dot must already end in .edl. The not-found reply in this branch
				// is always JSON, whatever the format.
				if(!filename.EndsWith(".edl") && filename.Contains("."))
				{
					filename = filename.Substring(0, filename.LastIndexOf(".")) + ".edl";
				}
				if(!filename.EndsWith(".edl") || !File.Exists(filename))
				{
					Logger.Debug("EDL not found: " + filename);
					return "{\"stat\":\"Failed\",\"code\":" + ((int)ServiceResponseCode.RecordingNotFound).ToString() + ",\"msg\":\"Recording EDL not found\"}";
				}
				edlFilename = filename;
			}

			StreamReader r = null;
			// The EDL path is derived again from whichever path was chosen, by replacing the text
			// after its last dot.
			string edlname = edlFilename.Substring(0, edlFilename.LastIndexOf(".")) + ".edl";

			if(File.Exists(edlname))
			{
				r = File.OpenText(edlname);
			}
			else
			{
				if(isJSON)
				{
					return "{\"stat\":\"Failed\",\"code\":" + ((int)ServiceResponseCode.RecordingNotFound).ToString() + ",\"msg\":\"Recording EDL not found\"}"; 
				}

				string temp = "";

				temp += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
				temp += "<rsp stat=\"failed\">\r\n";
				temp += "  <err code=\"" + ((int)ServiceResponseCode.RecordingNotFound).ToString() + "\" msg=\"Recording EDL not found\" />\r\n";
				temp += "</rsp>\r\n";
				return temp;
			}

			// We need to assume 'start' and 'end' offsets, in case they have labelled the MPEG2 start/end
			// or whatever.  This is not precise though!  We might be off by a frame or two at either end.
			double commercialStartOffsetSeconds = SettingsHelper.GetInstance().GetSetting("/Settings/General/ComskipStartOffset", 0) / 1000.0;
			// The offsets are millisecond settings added to every point. For example, a start
			// offset of 500 moves 12.0 to 12.5. Results below zero are clamped to 0.
			double commercialEndOffsetSeconds = SettingsHelper.GetInstance().GetSetting("/Settings/General/ComskipEndOffset", 0) / 1000.0;

			string response = "";

			if(isJSON)
			{
				response += "{\r\n";
				response += "  \"commercials\": [\r\n";

				int added = 0;
				string line = r.ReadLine();
				while(line != null)
				{
					Logger.Debug("Loading commercial skip points");
					var comma = new char[] { ' ', '\t' };
					// This branch splits without RemoveEmptyEntries, so a line with repeated
					// separators yields extra empty tokens and fails the three-field test. The XML
					// branch below drops empty tokens first.
					string[] tokens = line.Split(comma);
					if(tokens.Length == 3)
					{
						try 
						{
							// Numbers are parsed with the invariant culture, so '.' is always the
							// decimal point.
							double start = double.Parse(tokens[0], NumberFormatInfo.InvariantInfo);
							start += commercialStartOffsetSeconds;
							if(start < 0) start = 0;
							
							double end = double.Parse(tokens[1], NumberFormatInfo.InvariantInfo);
							end += commercialEndOffsetSeconds;
							if(end < 0) end = 0;

							if(added > 0) response += ",\r\n";
							response += "    {\r\n";
							response += "      \"start\": " + start.ToString() + ",\r\n";
							response += "      \"end\": " + end.ToString() + "\r\n";
							response += "    }";

							added++;
						}
						catch(Exception)
						{
						}
					}
					line = r.ReadLine();
				}

				r.Close();

				if(added>0)
					response += "\r\n";
				response += "  ]\r\n";
				response += "}\r\n";
			}
			else 
			{
				response += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
				response += "<rsp stat=\"ok\">\r\n";
				response += "<commercials>\r\n";

				string line = r.ReadLine();
				while(line != null)
				{
					Logger.Debug("Loading commercial skip points");
					var comma = new char[] { ' ', '\t' };
					string[] tokens = line.Split(comma, StringSplitOptions.RemoveEmptyEntries);
					if(tokens.Length == 3)
					{
						try 
						{
							double start = double.Parse(tokens[0], NumberFormatInfo.InvariantInfo);
							start += commercialStartOffsetSeconds;
							if(start < 0) start = 0;
							
							double end = double.Parse(tokens[1], NumberFormatInfo.InvariantInfo);
							end += commercialEndOffsetSeconds;
							if(end < 0) end = 0;

							response += "  <commercial>\r\n";
							response += "    <start>" + start.ToString() + "</start>\r\n";
							response += "    <end>" + end.ToString() + "</end>\r\n";
							response += "  </commercial>\r\n";
						}
						catch(Exception)
						{
						}
					}
					line = r.ReadLine();
				}

				r.Close();

				response += "</commercials>\r\n";
				response += "</rsp>\r\n";
			}
	
			return response;
		}


		/// <summary>
		/// Flips the flag on the object, then writes only that column with a direct UPDATE by OID:
		/// 'Y' when set and NULL when cleared. Save is not called. Errors are logged at debug
		/// level, and the connection is freed in every case.
		/// </summary>
		void ToggleRed(ScheduledRecording recording)
		{
			recording.Red = !recording.Red;

			DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
			DbConnection conn = dbHelper.GetConnection();

			try 
			{
				string cmdString = "update SCHEDULED_RECORDING set red=null where oid=" + recording.OID.ToString();
				if(recording.Red)
					cmdString = "update SCHEDULED_RECORDING set red='Y' where oid=" + recording.OID.ToString();

				dbHelper.CreateCommand(conn, cmdString).ExecuteNonQuery();
			} 
			catch(Exception e)
			{
				Logger.Debug("Unexpected error updating color: " + e.ToString());
			}
			dbHelper.FreeConnection(conn);
		}
		/// <summary>
		/// Same pattern as ToggleRed, for the green column.
		/// </summary>
		void ToggleGreen(ScheduledRecording recording)
		{
			recording.Green = !recording.Green;

			DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
			DbConnection conn = dbHelper.GetConnection();

			try 
			{
				string cmdString = "update SCHEDULED_RECORDING set green=null where oid=" + recording.OID.ToString();
				if(recording.Green)
					cmdString = "update SCHEDULED_RECORDING set green='Y' where oid=" + recording.OID.ToString();

				dbHelper.CreateCommand(conn, cmdString).ExecuteNonQuery();
			} 
			catch(Exception e)
			{
				Logger.Debug("Unexpected error updating color: " + e.ToString());
			}
			dbHelper.FreeConnection(conn);
		}

		/// <summary>
		/// Same pattern as ToggleRed, for the yellow column.
		/// </summary>
		void ToggleYellow(ScheduledRecording recording)
		{
			recording.Yellow = !recording.Yellow;

			DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
			DbConnection conn = dbHelper.GetConnection();

			try 
			{
				string cmdString = "update SCHEDULED_RECORDING set yellow=null where oid=" + recording.OID.ToString();
				if(recording.Yellow)
					cmdString = "update SCHEDULED_RECORDING set yellow='Y' where oid=" + recording.OID.ToString();

				dbHelper.CreateCommand(conn, cmdString).ExecuteNonQuery();
			} 
			catch(Exception e)
			{
				Logger.Debug("Unexpected error updating color: " + e.ToString());
			}
			dbHelper.FreeConnection(conn);
		}

		/// <summary>
		/// Same pattern as ToggleRed, for the blue column.
		/// </summary>
		void ToggleBlue(ScheduledRecording recording)
		{
			recording.Blue = !recording.Blue;

			DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
			DbConnection conn = dbHelper.GetConnection();

			try 
			{
				string cmdString = "update SCHEDULED_RECORDING set blue=null where oid=" + recording.OID.ToString();
				if(recording.Blue)
					cmdString = "update SCHEDULED_RECORDING set blue='Y' where oid=" + recording.OID.ToString();

				dbHelper.CreateCommand(conn, cmdString).ExecuteNonQuery();
			} 
			catch(Exception e)
			{
				Logger.Debug("Unexpected error updating color: " + e.ToString());
			}
			dbHelper.FreeConnection(conn);
		}


		/// <summary>
		/// Toggles one of the four colour flags on a recording. The flag is written to the database
		/// before the EDL check below. A not-found reply for a recording with no .edl file beside
		/// it therefore does not undo the toggle. When an EDL file exists, the reply is ok.
		/// </summary>
		public string GetRecordingColorToggle(Dictionary<string, string> parameters)
		{
			Logger.Debug("GetRecordingEDL");
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			if(!parameters.ContainsKey("recording_id"))
				return InvalidArgsResponse(parameters);

			if(!parameters.ContainsKey("color") || (parameters["color"]!="red" && parameters["color"]!="green" && parameters["color"]!="blue" && parameters["color"]!="yellow"))
				return InvalidArgsResponse(parameters);

			bool isJSON = false;
			if(parameters.ContainsKey("format") && parameters["format"] == "json")
				isJSON = true;
			
			ScheduledRecording recording = ScheduledRecording.LoadByOID(Int32.Parse(parameters["recording_id"]));
			if(recording == null)
			{
				if(isJSON)
				{
					return "{\"stat\":\"Failed\",\"code\":" + ((int)ServiceResponseCode.RecordingNotFound).ToString() + ",\"msg\":\"Recording not found\"}"; 
				}

				string temp = "";

				temp += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
				temp += "<rsp stat=\"failed\">\r\n";
				temp += "  <err code=\"" + ((int)ServiceResponseCode.RecordingNotFound).ToString() + "\" msg=\"Recording EDL not found\" />\r\n";
				temp += "</rsp>\r\n";
				return temp;
			}

			switch(parameters["color"])
			{
				case "blue": ToggleBlue(recording); break;
				case "red": ToggleRed(recording); break;
				case "green": ToggleGreen(recording); break;
				case "yellow": ToggleYellow(recording); break;
			}

			string edlFilename = recording.Filename;

			StreamReader r = null;
			string edlname = edlFilename.Substring(0, edlFilename.LastIndexOf(".")) + ".edl";

			if(File.Exists(edlname))
			{
				r = File.OpenText(edlname);
			}
			else
			{
				if(isJSON)
				{
					return "{\"stat\":\"Failed\",\"code\":" + ((int)ServiceResponseCode.RecordingNotFound).ToString() + ",\"msg\":\"Recording EDL not found\"}"; 
				}

				string temp = "";

				temp += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
				temp += "<rsp stat=\"failed\">\r\n";
				temp += "  <err code=\"" + ((int)ServiceResponseCode.RecordingNotFound).ToString() + "\" msg=\"Recording EDL not found\" />\r\n";
				temp += "</rsp>\r\n";
				return temp;
			}

			// We need to assume 'start' and 'end' offsets, in case they have labelled the MPEG2 start/end
			// or whatever.  This is not precise though!  We might be off by a frame or two at either end.
			double commercialStartOffsetSeconds = SettingsHelper.GetInstance().GetSetting("/Settings/General/ComskipStartOffset", 0) / 1000.0;
			double commercialEndOffsetSeconds = SettingsHelper.GetInstance().GetSetting("/Settings/General/ComskipEndOffset", 0) / 1000.0;

			string response = "";

			if(isJSON)
			{
				response = "{\"stat\":\"ok\"}\r\n";
			}
			else 
			{
				response += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
				response += "<rsp stat=\"ok\">\r\n";
				response += "</rsp>\r\n";
			}
	
			return response;
		}

		/// <summary>
		/// Stores a playback position, defaulting to 1 when position is absent, with the scheduled
		/// duration in seconds as the total. Any failure, including a recording id that does not
		/// load, is logged and answered as invalid arguments.
		/// </summary>
		public string SetWatched(Dictionary<string, string> parameters)
		{
			Logger.Debug("SetWatched");
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			if(!parameters.ContainsKey("recording_id"))
				return InvalidArgsResponse(parameters);

			try 
			{
				int position = 1;
				if(parameters.ContainsKey("position"))
					position = Int32.Parse(parameters["position"]);

				ScheduledRecording recording = ScheduledRecording.LoadByOID(Int32.Parse(parameters["recording_id"]));

				TimeSpan ts = new TimeSpan(recording.EndTime.Ticks - recording.StartTime.Ticks);
				int durationSeconds = (int)ts.TotalSeconds;

				PlaybackPositionHelper.StorePlaybackPosition(recording.Filename, position, durationSeconds, false);
			}
			catch(Exception e)
			{
				Logger.Error("Unexpected error storing last playback position: " + e.ToString());
				return InvalidArgsResponse(parameters);
			}

			return OKResponse(parameters);
		}

		/// <summary>
		/// Returns only the stored position. The total length read alongside it is discarded, and 0
		/// comes back when nothing is stored.
		/// </summary>
		public string GetWatched(Dictionary<string, string> parameters)
		{
			Logger.Debug("GetWatched");
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			if(!parameters.ContainsKey("recording_id"))
				return InvalidArgsResponse(parameters);

			try 
			{
				ScheduledRecording recording = ScheduledRecording.LoadByOID(Int32.Parse(parameters["recording_id"]));
				if(recording == null)
					return InvalidArgsResponse(parameters);

				int len = 0;

				int last = PlaybackPositionHelper.GetPlaybackPosition(recording.Filename, out len);

				bool isJSON = false;
				if(parameters.ContainsKey("format") && parameters["format"] == "json")
					isJSON = true;

				string response = "";

				if(isJSON)
				{
					return "{\"position\":" + last.ToString() + "}\r\n";
				}

				response += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
				response += "<rsp stat=\"ok\">\r\n";
				response += "  <position>" + last.ToString() + "</position>\r\n";
				response += "</rsp>\r\n";
	
				return response;
			}
			catch(Exception e)
			{
				Logger.Error("Unexpected error storing last playback position: " + e.ToString());
				return InvalidArgsResponse(parameters);
			}
		}

		/// <summary>
		/// Runs the artwork repair in SchedulesDirectArtwork for the whole library and replies ok.
		/// </summary>
		public string FixArt(Dictionary<string, string> parameters)
		{
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			SchedulesDirectArtwork.FixArt();

			return OKResponse(parameters);
		}

		/// <summary>
		/// Points the completed recording whose Filename equals from, ignoring case, at the name in
		/// to. Only the first match changes, and only the stored path; this method does not move or
		/// rename the file on disk. The playback position moves with it: it is read under the old
		/// name, stored under the new one, then deleted under the old one.
		/// </summary>
		public string Rename(Dictionary<string, string> parameters)
		{
			Logger.Debug("Rename");
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			if(!parameters.ContainsKey("from") || !parameters.ContainsKey("to"))
				return InvalidArgsResponse(parameters);

			string fromName = parameters["from"];
			string toName = parameters["to"];

			bool doneIt = false;
			try 
			{
				foreach(ScheduledRecording recording in ScheduledRecording.LoadCompleted())
				{
					if(recording.Filename.ToLower() == fromName.ToLower())
					{
						doneIt = true;
						recording.Filename = toName;
						recording.Save();

						// Migrate playback position too!
						int len = 0;
						int last = PlaybackPositionHelper.GetPlaybackPosition(fromName, out len);
						PlaybackPositionHelper.StorePlaybackPosition(toName, last, len, false);
						PlaybackPositionHelper.DeletePlaybackPosition(fromName);

						Logger.Debug("Changed recording filename from " + fromName + " to " + toName);

						break;
					}
				}
			
				if(!doneIt)
				{
					Logger.Error("Unable to find existing recording with filename: " + fromName);
					return InvalidArgsResponse(parameters);
				}

			}
			catch(Exception e)
			{
				Logger.Error("Unexpected error storing last playback position: " + e.ToString());
				return InvalidArgsResponse(parameters);
			}

			return OKResponse(parameters);
		}

		/// <summary>
		/// Without recording_id, only the text parameter is looked up; with it, the recording is.
		/// The options always come back serialized by Json.NET, whatever the format parameter says.
		/// </summary>
		public string ArtworkOptions(Dictionary<string, string> parameters)
		{
			Logger.Debug("ArtworkOptions");
			if(!parameters.ContainsKey("recording_id"))
			{
				if (parameters.ContainsKey("text"))
				{
					try
					{
						var text = parameters["text"];
						return JsonConvert.SerializeObject(MetadataManager.GetInstance().ArtworkOptions(text));
					}
					catch(Exception e)
					{
						Logger.Error(e.ToString());
						return UnexpectedErrorResponse("Unable to load artwork options", parameters);
					}
				}
				else
				{ 
					return InvalidArgsResponse(parameters);
				}
			}
			else 
			{
				try 
				{
					ScheduledRecording recording = ScheduledRecording.LoadByOID(Int32.Parse(parameters["recording_id"]));
					if(recording == null)
						return InvalidArgsResponse(parameters);

					return JsonConvert.SerializeObject(MetadataManager.GetInstance().ArtworkOptions(recording));
				}
				catch(Exception e)
				{
					Logger.Error(e.ToString());
					return UnexpectedErrorResponse("Unable to load artwork options", parameters);
				}
			}
		}

		/// <summary>
		/// Requires recording_id, url and type, and passes them to
		/// MetadataManager.UpdateImageForType for a recording that loads.
		/// </summary>
		public string ArtworkUpdate(Dictionary<string, string> parameters)
		{
			Logger.Debug("ArtworkUpdate");
			if(!parameters.ContainsKey("recording_id"))
				return InvalidArgsResponse(parameters);
			if(!parameters.ContainsKey("url"))
				return InvalidArgsResponse(parameters);
			if(!parameters.ContainsKey("type"))
				return InvalidArgsResponse(parameters);

			try 
			{
				ScheduledRecording recording = ScheduledRecording.LoadByOID(Int32.Parse(parameters["recording_id"]));
				if(recording == null)
					return InvalidArgsResponse(parameters);

				string url = parameters["url"];
				string type = parameters["type"];
				MetadataManager.GetInstance().UpdateImageForType(recording, url, type);
			}
			catch(Exception e)
			{
				Logger.Error(e.ToString());
				return UnexpectedErrorResponse("Unable to load artwork options", parameters);
			}

			return OKResponse(parameters);
		}

		/// <summary>
		/// Clears the UniqueID in the recording's cached EPG details and saves them.
		/// GetRecordingList builds its series group tags from that ID, so afterwards the recording
		/// groups under its plain name, or takes another recording's tag through the name map.
		/// </summary>
		public string Forget(Dictionary<string, string> parameters)
		{
			Logger.Debug("Forget");
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			if(!parameters.ContainsKey("recording_id"))
				return InvalidArgsResponse(parameters);

			try 
			{
				ScheduledRecording recording = ScheduledRecording.LoadByOID(Int32.Parse(parameters["recording_id"]));
				if(recording == null)
					return InvalidArgsResponse(parameters);

				if(recording.CachedEventDetails != null && recording.CachedEventDetails != "")
				{
					EPGEvent eventDetails = EPGEvent.Parse(recording.CachedEventDetails);

					Logger.Debug("Forgetting '" + eventDetails.UniqueID + "'");

					eventDetails.UniqueID = "";
					recording.CachedEventDetails = eventDetails.ToString();
					recording.Save();
				}
			}
			catch(Exception e)
			{
				Logger.Error("Unexpected error storing last playback position: " + e.ToString());
				return InvalidArgsResponse(parameters);
			}

			return OKResponse(parameters);
		}

		/// <summary>
		/// Reports, in Unix seconds, the later of two times: the last change to the recording list,
		/// and the last change to a resume position. The resume time is skipped when ignore_resume
		/// is present with any value other than 'false'.
		/// </summary>
		public string LastUpdated(Dictionary<string, string> parameters)
		{
			Logger.Debug("LastUpdated");
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			DateTime lastUpdate = RecordingService.GetInstance().GetLastRecordingListChangeTime();

			if (!parameters.ContainsKey("ignore_resume") || parameters["ignore_resume"] == "false")
			{
				DateTime lastResumePingTime = RecordingService.GetInstance().GetLastResumeChangeTime();
				if(lastResumePingTime > lastUpdate)
					lastUpdate = lastResumePingTime;
			}

			bool isJSON = false;
			if(parameters.ContainsKey("format") && parameters["format"] == "json")
				isJSON = true;

			if(isJSON)
			{
				return "{\"last_update\":" + GetTimeTSecondsFrom(lastUpdate.ToUniversalTime().Ticks).ToString() + "}\r\n";
			}

			string response = "";

			response += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
			response += "<rsp stat=\"ok\">\r\n";
			response += "  <last_update>" + GetTimeTSecondsFrom(lastUpdate.ToUniversalTime().Ticks).ToString() + "</last_update>\r\n";
			response += "</rsp>\r\n";
	
			return response;
		}

		/// <summary>
		/// Reports only the last resume-position change, in Unix seconds.
		/// </summary>
		public string LastResumeUpdate(Dictionary<string, string> parameters)
		{
			Logger.Debug("LastUpdated");
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			DateTime lastUpdate = RecordingServiceProxy.GetInstance().GetLastResumeChangeTime();

			bool isJSON = false;
			if(parameters.ContainsKey("format") && parameters["format"] == "json")
				isJSON = true;

			if(isJSON)
			{
				return "{\"last_update\":" + GetTimeTSecondsFrom(lastUpdate.ToUniversalTime().Ticks).ToString() + "}\r\n";
			}

			string response = "";

			response += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
			response += "<rsp stat=\"ok\">\r\n";
			response += "  <last_update>" + GetTimeTSecondsFrom(lastUpdate.ToUniversalTime().Ticks).ToString() + "</last_update>\r\n";
			response += "</rsp>\r\n";
	
			return response;
		}

		/// <summary>
		/// Deletes the stored playback position for the recording's file. The success reply is
		/// always XML.
		/// </summary>
		public string ClearWatched(Dictionary<string, string> parameters)
		{
			Logger.Debug("ClearWatched");
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			if(!parameters.ContainsKey("recording_id"))
				return InvalidArgsResponse(parameters);

			try 
			{
				ScheduledRecording recording = ScheduledRecording.LoadByOID(Int32.Parse(parameters["recording_id"]));
				PlaybackPositionHelper.DeletePlaybackPosition(recording.Filename);
			}
			catch(Exception e)
			{
				Logger.Error("Unexpected error clearing watched indicator: " + e.ToString());
				return InvalidArgsResponse(parameters);
			}

			string response = "";

			response += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
			response += "<rsp stat=\"ok\">\r\n";
			response += "</rsp>\r\n";
	
			return response;
		}

		/// <summary>
		/// Re-indents an XML string with two-space indents and CRLF line ends. It returns the
		/// result without the XML declaration by cutting everything up to '?&gt;' and anything
		/// before the next '&lt;'. The XmlResolver is cleared so loading does not fetch external
		/// resources. Malformed input throws from LoadXml.
		/// </summary>
		private string Beautify(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml(xml);
			StringBuilder sb = new StringBuilder();
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;
			settings.IndentChars = "  ";
			settings.NewLineChars = "\r\n";
			settings.NewLineHandling = NewLineHandling.Replace;
			using(XmlWriter writer = XmlWriter.Create(sb, settings))
			{
				doc.Save(writer);
			}
			string xmlout = sb.ToString();
			if (xmlout.Contains("?>"))
			{
				xmlout = xmlout.Substring(xmlout.IndexOf("?>") + 2);
				xmlout = xmlout.Substring(xmlout.IndexOf("<"));
			}
			return xmlout;
		}

		/// <summary>
		/// Maps a recurring rule to the numeric type clients see. The checks run top to bottom and
		/// the first match wins. Non-empty AdvancedRules gives 8 and channel 0 gives 7. Weekday and
		/// weekend masks give 6 and 5. An every-day or Unknown mask gives 3, 1, 3 or 2 depending on
		/// the timeslot, new-only and manual flags. A timeslot mask or a single day gives 4. The
		/// rest give 3 when manual, else 2. For example, a Tuesday-only rule without timeslot
		/// reaches 4 through the single-day check.
		/// </summary>
		private int GetRecurringType(RecurringRecording recurring)
		{
			int recType = 2; // weekly

			if(recurring.AdvancedRules != null && recurring.AdvancedRules != "")
			{
				recType = 8;
			}
			else if(recurring.ChannelOID == 0)
			{
				recType = 7;
			}
			else if(recurring.DayMask == DayMask.Weekdays)
			{
				recType = 6;
			}
			else if(recurring.DayMask == DayMask.Weekends)
			{
				recType = 5;
			}
			else if(recurring.DayMask == DayMask.Everyday || recurring.DayMask == DayMask.Unknown)
			{
				if(recurring.Timeslot) 
				{
					recType = 3;
				}
				else if(recurring.OnlyNewEpisodes) 
				{
					recType = 1;
				}
				else if(recurring.IsManualRecording)
				{
					recType = 3;
				}
				else
				{
					recType = 2;
				}
			}
			else if(recurring.DayMask != DayMask.None && recurring.Timeslot)
			{
				recType = 4;
			}
			else if(recurring.DayMask == DayMask.Sunday || recurring.DayMask == DayMask.Monday || recurring.DayMask == DayMask.Tuesday ||
			   recurring.DayMask == DayMask.Wednesday || recurring.DayMask == DayMask.Thursday || recurring.DayMask == DayMask.Friday ||
			   recurring.DayMask == DayMask.Saturday)
			{
				recType = 4;
			}
			else if(recurring.IsManualRecording)
			{
				recType = 3;
			}
			else
			{
				recType = 2;
			}

			return recType;
		}

		/// <summary>
		/// Lists every recurring rule from LoadAll(true). The JSON form writes fixed fields, plus
		/// epgTitle, advancedRules, onlyNewEpisodes and directoryID only when the rule's MatchRules
		/// markup contains that element. It also writes a days string unless the mask is Everyday.
		/// The XML form embeds the MatchRules markup itself, adds tick elements and re-indents the
		/// whole reply.
		/// </summary>
		public string GetRecurringList(Dictionary<string, string> parameters)
		{
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			NorveRix.Logger.Debug("GetRecurringList");

			StringBuilder response = new StringBuilder(20000);

			List<RecurringRecording> masterRecordingList = RecurringRecording.LoadAll(true);

			bool isJSON = false;
			if(parameters.ContainsKey("format") && parameters["format"] == "json")
				isJSON = true;
			
			if(isJSON)
			{
				int added = 0;

				response.Append("{\r\n");
				response.Append("\"recurrings\": [\r\n");

				foreach(RecurringRecording recurring in masterRecordingList)
				{
					if(added > 0)
						response.Append(",\r\n");
					response.Append("{");
					response.Append("\"id\": ").Append(recurring.OID).Append(", ");
					response.Append("\"type\": ").Append(GetRecurringType(recurring)).Append(", ");
					response.Append("\"name\": \"").Append(EscapeForJSON(recurring.Name)).Append("\",");
					response.Append("\"channelID\": ").Append(EscapeForJSON(recurring.ChannelOID.ToString())).Append(",");
					response.Append("\"channel\": \"").Append(EscapeForJSON(recurring.ChannelName)).Append("\",");
					response.Append("\"period\": \"").Append(EscapeForJSON(recurring.PeriodDescription)).Append("\",");
					response.Append("\"priority\": ").Append(recurring.Priority).Append(",");
					response.Append("\"keep\": ").Append(recurring.Keep.ToString()).Append(",");
					response.Append("\"prePadding\": ").Append(recurring.PrePadding.ToString()).Append(",");
					response.Append("\"postPadding\": ").Append(recurring.PostPadding.ToString()).Append(",");
					string matchRules = recurring.MatchRules;

					if(matchRules.Contains("<EPGTitle>"))
					{
						response.Append("\"epgTitle\": \"").Append(EscapeForJSON(recurring.EPGTitle)).Append("\",");
					}
					
					if(matchRules.Contains("<AdvancedRules>"))
					{
						response.Append("\"advancedRules\": \"").Append(EscapeForJSON(recurring.AdvancedRules)).Append("\",");
					}

					if(matchRules.Contains("<OnlyNewEpisodes>"))
					{
						response.Append("\"onlyNewEpisodes\": ").Append(EscapeForJSON(recurring.OnlyNewEpisodes.ToString().ToLower())).Append(",");
					}

					if(matchRules.Contains("<RecordingDirectoryID>"))
					{
						response.Append("\"directoryID\": \"").Append(EscapeForJSON(recurring.RecordingDirectoryID.ToString())).Append("\",");
					}
					
					response.Append("\"startTimeTicks\": ").Append(GetTimeTSecondsFrom(recurring.StartTime.Ticks)).Append(",");
					response.Append("\"endTimeTicks\": ").Append(GetTimeTSecondsFrom(recurring.EndTime.Ticks)).Append(",");

					// Days are listed Monday first and joined with commas, such as
					// 'MONDAY,FRIDAY'. A mask with none of the seven days gives an empty string.
					if(recurring.DayMask != DayMask.Everyday)
					{
						string dayMaskString = "";
						if(recurring.Monday)
							dayMaskString += "MONDAY,";
						if(recurring.Tuesday)
							dayMaskString += "TUESDAY,";
						if(recurring.Wednesday)
							dayMaskString += "WEDNESDAY,";
						if(recurring.Thursday)
							dayMaskString += "THURSDAY,";
						if(recurring.Friday)
							dayMaskString += "FRIDAY,";
						if(recurring.Saturday)
							dayMaskString += "SATURDAY,";
						if(recurring.Sunday)
							dayMaskString += "SUNDAY,";
						dayMaskString = dayMaskString.TrimEnd(new char[] {','});
						response.Append("\"days\": \"").Append(EscapeForJSON(dayMaskString)).Append("\",");
					}

					response.Append("\"enabled\": ").Append(recurring.Enabled.ToString().ToLower());

					response.Append("}");

					added++;
				}

				response.Append("]}\r\n");
			}
			else 
			{
				response.Append("<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n");
				response.Append("<rsp stat=\"ok\">\r\n");
				response.Append("<recurrings>" + Environment.NewLine);

				foreach(RecurringRecording recurring in masterRecordingList)
				{
					response.Append("  <recurring>" + Environment.NewLine);
					response.Append("    <id>" + recurring.OID + "</id>" + Environment.NewLine);
					response.Append("    <type>" + GetRecurringType(recurring) + "</type>" + Environment.NewLine);
					response.Append("    <name>" + SecurityElement.Escape(recurring.Name) + "</name>" + Environment.NewLine);
					response.Append("    <channel>" + SecurityElement.Escape(recurring.ChannelName) + "</channel>" + Environment.NewLine);
					response.Append("    <period>" + SecurityElement.Escape(recurring.PeriodDescription) + "</period>" + Environment.NewLine);
					response.Append("    <priority>" + recurring.Priority + "</priority>" + Environment.NewLine);

					response.Append("    <matchrules>" + Environment.NewLine);
					response.Append("    <enabled>" + recurring.Enabled.ToString().ToLower() + "</enabled>" + Environment.NewLine);
					string matchRules = recurring.MatchRules;
					// Inserts Unix-second copies of the rule's times right after the closing
					// StartTime and EndTime tags of the stored markup.
					matchRules = matchRules.Replace("</StartTime>", "</StartTime>\n  <StartTimeTicks>" + (GetTimeTSecondsFrom(recurring.StartTime.Ticks)).ToString() + "</StartTimeTicks>");
					matchRules = matchRules.Replace("</EndTime>", "</EndTime>\n  <EndTimeTicks>" + (GetTimeTSecondsFrom(recurring.EndTime.Ticks)).ToString() + "</EndTimeTicks>");
					response.Append(matchRules + Environment.NewLine);

					response.Append("    </matchrules>" + Environment.NewLine);
					response.Append("  </recurring>" + Environment.NewLine);
				}

				response.Append("</recurrings>" + Environment.NewLine);

				response.Append("</rsp>\r\n");

				// Beautify strips the XML declaration, so one is put back in front. A MatchRules
				// string that is not well formed makes Beautify throw, and HandleRequest turns
				// that into null.
				string result = Beautify(response.ToString()) + "\r\n";
				string response2 = "";
				if (!result.StartsWith("<?"))
				{
					response2 += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
				}
				response2 += result;
				return response2;
			}

			// Only the JSON branch reaches this point; the XML branch returns above.
			Logger.Debug("GetRecordingsList@exit");

			return response.ToString();
		}

		/// <summary>
		/// Deletes a recurring rule, which the note below says also cancels its future recordings.
		/// It then reloads both the schedule and the cached list of recording event OIDs. An
		/// unknown id gets a not-found reply in the requested format.
		/// </summary>
		public string DeleteRecurring(Dictionary<string, string> parameters)
		{
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			if(!parameters.ContainsKey("recurring_id"))
				return InvalidArgsResponse(parameters);

			RecurringRecording recurring = RecurringRecording.LoadByOID(Int32.Parse(parameters["recurring_id"]));
			if(recurring == null)
			{
				string temp = "";

				if(parameters.ContainsKey("format") && parameters["format"] == "json")
				{
					return "{\"stat\":\"failed\",\"code\":" + ((int)ServiceResponseCode.RecordingNotFound).ToString() + ",\"msg\":\"Recurring recording not found\"}"; 
				}

				temp += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
				temp += "<rsp stat=\"failed\">\r\n";
				temp += "  <err code=\"" + ((int)ServiceResponseCode.RecordingNotFound).ToString() + "\" msg=\"Recurring recording not found\" />\r\n";
				temp += "</rsp>\r\n";

				return temp;
			}

			// This will cancel all future recordings too
			recurring.Delete();

			RecordingServiceProxy.GetInstance().ReloadSchedule();
			RecordingServiceProxy.GetInstance().ForceCachedRecordingEventOIDListReload();


			string response = "";
			if(parameters.ContainsKey("format") && parameters["format"] == "json")
			{
				response = "{\"stat\":\"ok\"}\r\n";
			}
			else 
			{
				response += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
				response += "<rsp stat=\"ok\">\r\n";
				response += "</rsp>\r\n";
			}
			return response;
		}

		/// <summary>
		/// Moves a rule one step by swapping its Priority value with its neighbour in the order
		/// LoadAll(true) returns: the one before it for 'higher', the one after it for 'lower'.
		/// Both rules are saved. At either end, or for any other direction, nothing changes. The
		/// reply carries the rule's priority after the swap, or 0 when the id is not in the list.
		/// </summary>
		public string UpdateRecurringPriority(Dictionary<string, string> parameters)
		{
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			if(!parameters.ContainsKey("recurring_id"))
				return InvalidArgsResponse(parameters);

			if(!parameters.ContainsKey("direction"))
				return InvalidArgsResponse(parameters);

			List<RecurringRecording> masterRecordingList = RecurringRecording.LoadAll(true);

			int recurringID = int.Parse(parameters["recurring_id"]);
			string direction = parameters["direction"];

			int newPriority = 0;

			// Find the thing that we need to 'move'
			for(int i = 0; i < masterRecordingList.Count; i++)
			{
				RecurringRecording r = masterRecordingList[i];
				if(r.OID == recurringID)
				{
					if(direction == "higher")
					{
						if(i > 0)
						{
							// Swap it with the one above to make it a higher priority
							RecurringRecording r1 = masterRecordingList[i];
							RecurringRecording r2 = masterRecordingList[i - 1];

							int temp = r1.Priority;
							r1.Priority = r2.Priority;
							r2.Priority = temp;
							r1.Save();
							r2.Save();
						}
					}
					else if(direction == "lower")
					{
						if(i < masterRecordingList.Count - 1)
						{
							// Swap it with the lower one

							RecurringRecording r1 = masterRecordingList[i];
							RecurringRecording r2 = masterRecordingList[i + 1];

							int temp = r1.Priority;
							r1.Priority = r2.Priority;
							r2.Priority = temp;
							r1.Save();
							r2.Save();
						}
					}

					newPriority = r.Priority;
					break;
				}
			}

			StringBuilder response = BeginResponse(parameters);

			AddToResponse(response, "recurring_id", recurringID);
			AddToResponse(response, "priority", newPriority);

			return EndResponse(response);
		}


		/// <summary>
		/// Re-runs every recurring rule. No parameters other than the session and format are read.
		/// </summary>
		public string UpdateRecurring(Dictionary<string, string> parameters)
		{
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			RecordingServiceProxy.GetInstance().UpdateAllRecurringRecordings();

			string response = "";

			if(parameters.ContainsKey("format") && parameters["format"] == "json")
			{
				response = "{\"stat\":\"ok\"}\r\n";
			}
			else 
			{
				response += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
				response += "<rsp stat=\"ok\">\r\n";
				response += "</rsp>\r\n";
			}

			return response;
		}

		/// <summary>
		/// Creates a recurring rule, or edits one when a positive recurring_id loads. Settings are
		/// resolved in layers: the existing rule's values first, then request parameters, then
		/// recurring_type, which forces particular combinations of day mask, timeslot and new-only.
		/// A new rule is created through the schedule helper and found again through its first
		/// scheduled recording's RecurrenceOID. An edit saves the rule and, unless
		/// reschedule=false, re-runs it and reloads the schedule. The reply is ok when a rule
		/// exists at the end; otherwise it is a no-tuner failure listing conflicts.
		/// </summary>
		public string CreateRecurring(Dictionary<string, string> parameters)
		{
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			SettingsHelper sh = SettingsHelper.GetInstance();

			// These might not be provided...
			EPGEvent ev = null;
			RecurringRecording recurring = null;

			// If we have a recording_id, then we need to wipe it and re-create
			if(parameters.ContainsKey("remove") && parameters.ContainsKey("recording_id"))
			{
				// With remove and recording_id, a recording that is still pending is cancelled,
				// and its cached event, when it had one, becomes the event for the new rule.
				ScheduledRecording rec = ScheduledRecording.LoadByOID(Int32.Parse(parameters["recording_id"]));
				if(rec != null && rec.Status == RecordingStatus.Scheduled)
				{
					if(rec.EventOID != 0)
						ev = EPGEvent.Parse(rec.CachedEventDetails);

					// Cancel just the one that we intend to replace
					RecordingServiceProxy.GetInstance().CancelRecording(rec);
				}
			}

			if(parameters.ContainsKey("recurring_id"))
			{
				int oid = int.Parse(parameters["recurring_id"]);
				if(oid > 0)
				{
					recurring = RecurringRecording.LoadByOID(oid);
					if(recurring == null)
					{
						Logger.Error("recurring_id is invalid");
						return InvalidArgsResponse(parameters);
					}
				}
			}

			// Support either name, even when 'recurring_type' == 7
			// which wants a channel_id
			if(!parameters.ContainsKey("channel_id") && parameters.ContainsKey("channel"))
				parameters["channel_id"] = parameters["channel"];

			int channelOID = 0;
			// event_id is read only when the removed recording supplied no event. The event's
			// channel becomes the rule's channel, except for type 7, which uses channel 0.
			if(ev == null && parameters.ContainsKey("event_id"))
			{
				ev = EPGEvent.LoadByOID(int.Parse(parameters["event_id"]));
				if(ev != null)
				{
					channelOID = ev.ChannelOID;
				}

				if(parameters.ContainsKey("recurring_type") && parameters["recurring_type"] == "7")
					channelOID = 0;
			}

			DayMask dayMask = DayMask.Everyday;
			if(recurring != null)
				dayMask = recurring.DayMask;

			// day_mask is either the numeric flag value or text. 'WEEKENDS', 'WEEKDAYS' and the
			// first three letters of day names are matched anywhere in the upper-cased text and
			// combined; for example, 'mon,fri' gives Monday | Friday. Text with no match leaves
			// the mask empty.
			if(parameters.ContainsKey("day_mask"))
			{
				int temp3 = 0;
				if(int.TryParse(parameters["day_mask"], out temp3))
				{
					dayMask = (DayMask)(temp3);
				}
				else
				{
					dayMask = 0;
					string value = parameters["day_mask"].ToUpper();

					// Text names, like 'MONDAY' or 'WEEKDAYS'
					if(value.Contains("WEEKENDS"))
						dayMask |= DayMask.Saturday | DayMask.Sunday;
					if(value.Contains("WEEKDAYS"))
						dayMask |= DayMask.Monday | DayMask.Tuesday | DayMask.Wednesday | DayMask.Thursday | DayMask.Friday;

					if(value.Contains("SUN"))
						dayMask |= DayMask.Sunday;
					if(value.Contains("MON"))
						dayMask |= DayMask.Monday;
					if(value.Contains("TUE"))
						dayMask |= DayMask.Tuesday;
					if(value.Contains("WED"))
						dayMask |= DayMask.Wednesday;
					if(value.Contains("THU"))
						dayMask |= DayMask.Thursday;
					if(value.Contains("FRI"))
						dayMask |= DayMask.Friday;
					if(value.Contains("SAT"))
						dayMask |= DayMask.Saturday;
				}
			}

			string directoryId = null;
			if(parameters.ContainsKey("directory_id"))
			{
				directoryId = parameters["directory_id"];
				if(!directoryId.StartsWith("["))
					directoryId = "[" + directoryId + "]";
			}

			// timeslot and onlyNew start from the existing rule. timeslot=true turns timeslot on;
			// only recurring_type can turn it off.
			bool timeslot = false;
			if(recurring != null && recurring.Timeslot)
				timeslot = true;
			if(parameters.ContainsKey("timeslot") && parameters["timeslot"] == "true")
				timeslot = true;

			bool onlyNew = false;
			if(recurring != null && recurring.OnlyNewEpisodes)
				onlyNew = true;

			// SMART / NEW-ONLY / WEEKLY / DAILY / WEEKDAYS / WEEKENDS / TIME-SLOT
			// 1 / 2 / 3 / 4 / 5 / 6 / 7

			// If recurring_type was provided, then that overrides
			if(recurring != null && parameters.ContainsKey("recurring_type") && parameters["recurring_type"] != "1")
				onlyNew = false;
			
			// The order matters. For an edit, a recurring_type other than 1 clears new-only first.
			// Then only_new of 'true' or '1' sets it. Then, when only_new is absent, the
			// DefaultRecurringToOnlyNew setting can set it again. Finally recurring_type 1 forces
			// it on. Editing a new-only rule with recurring_type=2 and the setting off therefore
			// ends with new-only cleared.
			if(parameters.ContainsKey("only_new"))
			{
				if(parameters["only_new"] == "true" || parameters["only_new"] == "1")
					onlyNew = true;
			}

			if(!parameters.ContainsKey("only_new") && NorveRix.SettingsHelper.GetInstance().GetSetting("/Settings/Recording/DefaultRecurringToOnlyNew", false))
				onlyNew = true;

			if(parameters.ContainsKey("recurring_type"))
			{
				// The 'advanced' and 'keyword' types reset the rule to every day without timeslot.
				// Numeric types set the combinations below, and a number not listed changes
				// nothing.
				if( parameters["recurring_type"] == "advanced" ||
					parameters["recurring_type"] == "keyword") // Not a menu option, but is an option in the API
				{
					dayMask = DayMask.Everyday;
					timeslot = false;
				}
				else 
				{
					int recType = int.Parse(parameters["recurring_type"]);
					switch(recType)
					{
						case 1: // New Only
						{
							dayMask = DayMask.Everyday;
							onlyNew = true;
							timeslot = false;
							break;
						}

						case 2: // Weekly
						{
							dayMask = DayMask.Everyday;
							timeslot = false;
							break;
						}

						case 3: // Time Slot
						{
							dayMask = DayMask.Everyday;
							timeslot = true;
							break;
						}

						case 4: // Daily (might have to use neighbours)
						{
							// A single day is taken from the local day of week of the event, or
							// else the existing rule's start, or else start_time. The Sunday flag
							// is shifted left by DayOfWeek (0 for Sunday to 6 for Saturday), so a
							// Wednesday start shifts it by 3. If none of these is available, the
							// mask stays as it was.
							if (ev != null)
                                dayMask = (DayMask)((int)DayMask.Sunday << (int)ev.StartTime.ToLocalTime().DayOfWeek);
							else if (recurring != null)
								dayMask = (DayMask)((int)DayMask.Sunday << (int)recurring.StartTime.ToLocalTime().DayOfWeek);
							else if (parameters.ContainsKey("start_time"))
							{
								DateTime startTime = DateTime.FromFileTimeUtc(long.Parse(parameters["start_time"]) * 10000000 + 116444736000000000);
								dayMask = (DayMask)((int)DayMask.Sunday << (int)startTime.ToLocalTime().DayOfWeek);
							}

							timeslot = true;
							break;
						}

						case 5: // Weekends (might have to use neighbours)
						{
							dayMask = DayMask.Weekends;
							timeslot = true;
							break;
						}

						case 6: // Weekdays (might have to use neighbours)
						{
							dayMask = DayMask.Weekdays;
							timeslot = true;
							break;
						}

						case 7: // Manual Recording
						{
							dayMask = DayMask.Everyday;
							channelOID = 0;
							timeslot = false;
							break;
						}
					}
				}


			}
			
			// 3 == KEEP FOREVER
			int keepValue = 0;
			// keep holds the existing rule's value, or 0 for a new rule, unless the keep parameter
			// is given.
			if(recurring != null)
				keepValue = recurring.Keep;
			if(parameters.ContainsKey("keep"))
			{
				keepValue = Int32.Parse(parameters["keep"]);
			}

			string advancedRules = null;
			if(parameters.ContainsKey("advanced"))
			{
				NorveRix.Logger.Debug("advanced recording");
				advancedRules = parameters["advanced"];
			}

			DateTime startTime2 = DateTime.Now;
			DateTime endTime2 = DateTime.Now;			
			// Without an event, a new non-advanced rule needs start_time and end_time, given in
			// Unix seconds and converted as in SaveRecording. Both values are read only when
			// end_time is present; otherwise both times stay at the current local time.
			if(ev == null)
			{
				if(recurring == null && advancedRules == null)
				{
					// We should get 'start_time' and 'end_time'
					if(!parameters.ContainsKey("start_time") || !parameters.ContainsKey("end_time"))
					{
						Logger.Error("neither event_id or start_time/end_time specified");
						return InvalidArgsResponse(parameters);
					}
				}

				if(parameters.ContainsKey("end_time"))
				{
					long ticks = long.Parse(parameters["start_time"]);
					ticks = ticks * 10000000;
					ticks = ticks + 116444736000000000;
					startTime2 = DateTime.FromFileTimeUtc(ticks);
				}
				if(parameters.ContainsKey("end_time")) 
				{
					long ticks = long.Parse(parameters["end_time"]);
					ticks = ticks * 10000000;
					ticks = ticks + 116444736000000000;
					endTime2 = DateTime.FromFileTimeUtc(ticks);
				}
			}

			int prePadding = sh.GetSetting("/Settings/Recording/PrePadding", 1);
			if(recurring != null)
				prePadding = recurring.PrePadding;
			// A padding value of 'default' keeps the existing rule's value or the setting's value.
			if(parameters.ContainsKey("pre_padding") && parameters["pre_padding"] != "default")
			{
				prePadding = Int32.Parse(parameters["pre_padding"]);
			}
			int postPadding = sh.GetSetting("/Settings/Recording/PostPadding", 2);
			if(recurring != null)
				postPadding = recurring.PostPadding;
			if(parameters.ContainsKey("post_padding") && parameters["post_padding"] != "default")
			{
				postPadding = Int32.Parse(parameters["post_padding"]);
			}

			// Rule text for an edit starts from the rule's AdvancedRules, where empty counts as
			// none, and a non-empty advanced parameter replaces it. keyword then overrides the
			// result in every case. Text starting with 'title like ' is used as given; anything
			// else becomes 'KEYWORD: ' plus the text, so 'news' gives 'KEYWORD: news'.
			string newRule = null;
			if(recurring != null)
			{
				newRule = recurring.AdvancedRules;
				if(newRule == "")
					newRule = null;

				// Override if it was passed in
				if(advancedRules != null && advancedRules.Length > 0)
				{
					newRule = advancedRules;
				}
			}

			if(parameters.ContainsKey("keyword"))
			{
				// Handle the new API that Android clients use, where you specify the whole
				// title like matching rule (could be title like '%thing%' or just a keyword)
				if(parameters["keyword"].StartsWith("title like "))
				{
					newRule = parameters["keyword"].Replace("%20", " ");
				}
				else
				{
					newRule = "KEYWORD: " + parameters["keyword"].Replace("%20", " ");
				}
			}

			string name = null;
			// An edit keeps the rule's name and channel unless name or channel_id is given. A new
			// rule without an event needs a name. A channel_id of -1 means channel 0. A 'default'
			// or empty name becomes 'All Channels' for channel 0, or the channel's name otherwise.
			// Channel 0 is accepted only together with a keyword or advanced rule.
			if(recurring != null)
			{
				name = recurring.Name;
				channelOID = recurring.ChannelOID;
				if(parameters.ContainsKey("name"))
				{
					name = parameters["name"].Replace("%20", " ");
				}
				if(parameters.ContainsKey("channel_id"))
				{
					channelOID = Int32.Parse(parameters["channel_id"]);
				}
			}
			else if(ev == null)
			{
				if(parameters.ContainsKey("name"))
				{
					name = parameters["name"].Replace("%20", " ");
					name = Uri.UnescapeDataString(name);
				}

				if(name == null)
				{
					Logger.Debug("Name not supplied for manual recurring");
					return InvalidArgsResponse(parameters);
				}

				channelOID = 0;
				if(parameters.ContainsKey("channel_id"))
				{
					channelOID = Int32.Parse(parameters["channel_id"]);
					if(channelOID == -1) 
					{
						channelOID = 0;
					} 
					else if(name.ToLower() == "default" || name == "") 
					{
						if(channelOID == 0)
						{
							name = "All Channels";
						} 
						else 
						{
							Channel c = Channel.LoadByOID(channelOID);
							if(c != null)
								name = c.Name;
						}
					}
				}

				if(channelOID == 0 && newRule == null && advancedRules == null)
				{
					Logger.Debug("ChannelOID not supplied for manual recurring");
					return InvalidArgsResponse(parameters);
				}
			}

			// Type 7 is rewritten to 'keyword' in the caller's own parameter dictionary, with
			// channel 0. When an event is known, this selects the title-match branch below.
			if (parameters.ContainsKey("recurring_type") && parameters["recurring_type"] == "7")
			{
				parameters["recurring_type"] = "keyword";
				channelOID = 0;
			}

			if(recurring == null)
			{
				// We need to be able to specify advanced, here
				ScheduledRecording recording = null;
				if(ev == null) 
				{
					if (parameters.ContainsKey("recurring_type") && parameters["recurring_type"] == "advanced")
					{
						recording = ScheduleHelperFactory.GetScheduleHelper().ScheduleRecording(name, channelOID, startTime2, endTime2, prePadding, postPadding, dayMask, keepValue, RecordingQuality.Medium, advancedRules, directoryId);
					}
					else
					{
						recording = ScheduleHelperFactory.GetScheduleHelper().ScheduleRecording(name, channelOID, startTime2, endTime2, prePadding, postPadding, dayMask, keepValue, RecordingQuality.Medium, newRule, directoryId);
					}
				}
				else
				{
					if(channelOID == 0 && parameters.ContainsKey("recurring_type") && parameters["recurring_type"] == "keyword")
					{
						// Builds a title match for any channel from the event title. Apostrophes
						// are first turned into '_', which SQL LIKE matches as any single
						// character, so "It's On" becomes "title like 'It_s On'". When the
						// RecurringMatch setting is anything other than 'Exact', a trailing '%'
						// matches every title that begins with it.
						string title = ev.Title.Replace('\'', '_');
						title = title.Replace("'", "''"); // duplicate all ' chars

						// First, create using xxx%
						string keywordMatch = "title like '" + title + "%'";

						if(NorveRix.SettingsHelper.GetInstance().GetSetting("/Settings/Recording/RecurringMatch", "Exact") == "Exact")
						{
							keywordMatch = "title like '" + title + "'";
						}

						recording = ScheduleHelperFactory.GetScheduleHelper().ScheduleRecording(ev.Title, 0, ev.StartTime, ev.EndTime, prePadding, postPadding, dayMask, keepValue, RecordingQuality.Medium, keywordMatch, directoryId);
					}
					else
					{
						recording = ScheduleHelperFactory.GetScheduleHelper().ScheduleRecording(ev, onlyNew, prePadding, postPadding, dayMask, keepValue, RecordingQuality.Medium, timeslot, directoryId);
					}
				}

				// The priority can only be changed after the recurring recording is created
				if(recording != null)
				{
					// The new rule is found through the scheduled recording's RecurrenceOID. A
					// priority can only be set on that saved rule; after it is set, the rule is
					// re-run and the schedule reloaded. A null recording leaves recurring null,
					// which makes the reply a failure.
					recurring = RecurringRecording.LoadByOID(recording.RecurrenceOID);
					if(parameters.ContainsKey("priority"))
					{
						recurring.Priority = int.Parse(parameters["priority"]);
						recurring.Save();

						Logger.Debug("Updating priority to: " + recurring.Priority);
						RecordingServiceProxy.GetInstance().UpdateSpecificRecurringRecording(recurring);
						ScheduleHelperFactory.GetScheduleHelper().ReloadSchedule();
					}
				}

				// Download metadata in the background, as the system proceeds to schedule new recordings
				var recording2 = recording;

				// Metadata is fetched on a background task using the captured recording2, which is
				// null when scheduling failed.
				Task.Factory.StartNew(() =>
				{
					MetadataManager.GetInstance().GetMetadataEntity(recording2);
				});
			} 
			else 
			{
				// Updating an existing recurring recording
				if(channelOID == 0)
				{
					// Channel 0 stores no channel on the rule; any other value loads the Channel
					// by OID.
					recurring.Channel = null;
				}
				else 
				{
					recurring.Channel = Channel.LoadByOID(channelOID);
				}

				recurring.Name = name;
				recurring.PrePadding = prePadding;
				recurring.PostPadding = postPadding;
				recurring.Keep = keepValue;
				recurring.DayMask = dayMask;
				recurring.Timeslot = timeslot;
				recurring.OnlyNewEpisodes = onlyNew;

				if(parameters.ContainsKey("priority"))
				{
					recurring.Priority = int.Parse(parameters["priority"]);
				}

				// Only manual rules take the new start and end times; other rules keep theirs.
				if (recurring.IsManualRecording)
				{
					// One off
					recurring.StartTime = startTime2;
					recurring.EndTime = endTime2;
				}

				if(newRule != null)
				{
					recurring.AdvancedRules = newRule;
				}

				if(directoryId != null)
				{
					// An empty directory_id clears the rule's directory. Other values are stored
					// in brackets.
					if(directoryId == "")
					{
						recurring.RecordingDirectoryID = "";
					}
					else
					{
						recurring.RecordingDirectoryID = directoryId;
						if(!directoryId.StartsWith("["))
						  recurring.RecordingDirectoryID = "[" + directoryId + "]";
					}
				}

				// Editing re-enables the rule unless enabled=false is passed.
				recurring.Enabled = true;
				if(parameters.ContainsKey("enabled"))
				{
					if(parameters["enabled"] == "false")
						recurring.Enabled = false;
					else
						recurring.Enabled = true;
				}
		
				recurring.Save();

				// Cancel and re-schedule
				if(parameters.ContainsKey("reschedule") && parameters["reschedule"] == "false")
				{
					Logger.Debug("reschedule == false");
				}
				else
				{
					// Unless reschedule=false is passed, the edited rule is re-run and the
					// schedule reloaded after the save.
					RecordingServiceProxy.GetInstance().UpdateSpecificRecurringRecording(recurring);
					ScheduleHelperFactory.GetScheduleHelper().ReloadSchedule();
				}
			}

			string response = "";

			if(parameters.ContainsKey("format") && parameters["format"] == "json")
			{
				if(recurring != null)
				{
					response = "{\"stat\":\"ok\"}\r\n";
				}
				else
				{
					response = "{\"stat\":\"Failed\",\"code\":" + ((int)ServiceResponseCode.NoTunerAvailable).ToString() + ",\"msg\":\"No tuner is available at the specified time.\"}\r\n"; 
				}
				
			} 
			else if(recurring != null)
			{
				response += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
				response += "<rsp stat=\"ok\">\r\n";
				response += "  <recurring>" + Environment.NewLine;
				response += "    <id>" + recurring.OID + "</id>" + Environment.NewLine;
				response += "    <name>" + SecurityElement.Escape(recurring.Name) + "</name>" + Environment.NewLine;
				response += "  </recurring>" + Environment.NewLine;
				response += "</rsp>\r\n";
			} 
			else 
			{
				response += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
				response += "<rsp stat=\"failed\">\r\n";
				response += "  <err code=\"" + ((int)ServiceResponseCode.NoTunerAvailable).ToString() + "\" msg=\"Failed to schedule recurring recording\" />\r\n";
				
				if(ev != null)
				{
					Dictionary<string, List<ScheduledRecording>> conflicts = ScheduleHelperFactory.GetScheduleHelper().GetConflicts(ev.ChannelOID, ev.StartTime, ev.EndTime);
					foreach(string titleLetter in conflicts.Keys)
					{
						List<ScheduledRecording> bunch = conflicts[titleLetter];
						response += "  <conflict>\r\n";
						foreach(ScheduledRecording rec in bunch)
						{
							response += "    <recording_id>" + rec.OID + "</recording_id>\r\n";
						}
						response += "  </conflict>\r\n";
					}
				}
				response += "</rsp>\r\n";
			}
		
			return response;
		}

		public string UpdateRecording(Dictionary<string, string> parameters)
		{
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			// Answers with the base class's not-implemented response once the session is valid.
			return NotImplementedResponse();
		}

		/// <summary>
		/// Deletes a recurring rule, or a single recording; recurring_id wins when both ids are
		/// given. An in-progress recording is only cancelled, and the call waits up to about three
		/// seconds (30 checks, 100 ms apart) for it to reach Completed or Failed. Any other
		/// recording goes to the helper's DeleteRecording, and a pending one is polled the same way
		/// until it disappears or finishes. An id that does not load is logged and still answered
		/// ok.
		/// </summary>
		public string DeleteRecording(Dictionary<string, string> parameters)
		{
			Logger.Debug("DeleteRecording");
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			if(!parameters.ContainsKey("recording_id") && !parameters.ContainsKey("recurring_id"))
				return InvalidArgsResponse(parameters);

			try 
			{
				if(parameters.ContainsKey("recurring_id"))
				{
					RecurringRecording recurring = RecurringRecording.LoadByOID(Int32.Parse(parameters["recurring_id"]));
					if(recurring != null)
					{
						// Wait before continuing, as it deletes all the future runs first...
						ScheduleHelperFactory.GetScheduleHelper().CancelRecurring(recurring);
					}
					else 
					{
						Logger.Debug("RecurringRecording not found. Nothing deleted.");
					}
				}
				else 
				{
					int recordingOID = Int32.Parse(parameters["recording_id"]);

					ScheduledRecording recording = ScheduledRecording.LoadByOID(recordingOID);
					if(recording != null)
					{
						Logger.Debug("Requesting deletion of (" + recordingOID.ToString() + "): " + recording.Filename);
				
						// We need to wait before continuing, because the file may be used by background metadata loader
						if(recording.Status == RecordingStatus.Recording)
						{
							// Cancel only since it's 'immediate'
							ScheduleHelperFactory.GetScheduleHelper().CancelRecording(recording);

							Logger.Debug("Waiting for immediate recording to cancel...");
							for(int i=0; i<30; i++)
							{
								recording = ScheduledRecording.LoadByOID(recording.OID);
								if(recording.Status == RecordingStatus.Completed || recording.Status == RecordingStatus.Failed)
									break;
								Thread.Sleep(100);
							}

							Logger.Debug("immediate recording status=" + recording.Status.ToString());
						}
						else 
						{
							ScheduleHelperFactory.GetScheduleHelper().DeleteRecording(recording);

							if(recording.Status == RecordingStatus.Recording || recording.Status == RecordingStatus.Scheduled)
							{
								Logger.Debug("Waiting for immediate recording to delete...");
								for(int i=0; i<30; i++)
								{
									recording = ScheduledRecording.LoadByOID(recording.OID);
									if(recording == null || recording.Status == RecordingStatus.Completed || recording.Status == RecordingStatus.Failed)
										break;
									Thread.Sleep(100);
								}
							}
						}
					}
					else 
					{
						Logger.Debug("ScheduledRecording not found. Nothing deleted.");
					}
				}
			} 
			catch(Exception e)
			{
				Logger.Error("Unexpected error deleting recording: " + e.ToString());
				return InvalidArgsResponse(parameters);
			}
			
			string response = "";
			if(parameters.ContainsKey("format") && parameters["format"] == "json")
			{
				response = "{\"stat\":\"ok\"}\r\n";
			}
			else 
			{
				response += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
				response += "<rsp stat=\"ok\">\r\n";
				response += "</rsp>\r\n";
			}
			return response;
		}

		/// <summary>
		/// Prepares playback of a recording for the calling session. An http recording, or an
		/// existing .mp4 file (or .mkv when the user agent contains Chrome), is not transcoded; the
		/// reply just carries a URL to play directly. Anything else starts a TranscoderHLS, stored
		/// under the session id, which the other transcode calls look up.
		/// </summary>
		public string StreamRecordingInitiate(Dictionary<string, string> parameters)
		{
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			if(!parameters.ContainsKey("recording_id"))
				return InvalidArgsResponse(parameters);

			try 
			{
				ScheduledRecording recording = ScheduledRecording.LoadByOID(Int32.Parse(parameters["recording_id"]));
				if(recording == null)
					return UnexpectedErrorResponse("Recording not found", parameters);

				if(!recording.Filename.StartsWith("http") && !File.Exists(recording.Filename))
					return UnexpectedErrorResponse("Recording not found", parameters);
	
				string sid = parameters["sid"];

				// If we already have a transcoder for this device, kill it now.
				string uid = null;
				// When a device uid is given, the transcoder of that device's previous session is
				// removed and stopped first. A device that sends its uid therefore keeps only its
				// latest transcoder.
				if (parameters.ContainsKey("uid"))
				{
					uid = parameters["uid"];
					if (deviceLastSession.ContainsKey(uid))
					{
						string lastSID = deviceLastSession[uid];
						if (segmentedTranscoders.ContainsKey(lastSID))
						{
							var oldTranscoder = segmentedTranscoders[lastSID];
							segmentedTranscoders.Remove(lastSID);
							oldTranscoder.StopTranscode();
						}
					}
				}

				// Start transcoding ...

				if(File.Exists(recording.Filename) || recording.Filename.StartsWith("http"))
				{
					var extension = Path.GetExtension(recording.Filename);

					var nativeExtensions = new List<string>();
					nativeExtensions.Add(".mp4");
					if (parameters.ContainsKey("user_agent") && parameters["user_agent"].Contains("Chrome"))
					{
						nativeExtensions.Add(".mkv");
					}

					if (nativeExtensions.Contains(extension))
					{
						// Local files go through the live endpoint with the path URL-escaped; http
						// recordings are returned unchanged.
						var url = "live?f=" + Uri.EscapeDataString(recording.Filename);
						if (recording.Filename.StartsWith("http"))
							url = recording.Filename;

						bool isJSON = false;
						if (parameters != null && parameters.ContainsKey("format") && parameters["format"] == "json")
							isJSON = true;

						string response2 = "";

						if (isJSON)
						{
							response2 = "{\"stat\":\"ok\",\"url\":\"" + EscapeForJSON(url) + "\"}\r\n";
						}
						else 
						{
							response2 += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
							response2 += "<rsp stat=\"ok\">\r\n";
							response2 += "  <url>" + EscapeForXML(url) + "</url>\r\n";
							response2 += "</rsp>\r\n";
						}

						return response2;
					}
				}

				TranscoderHLS tc = new TranscoderHLS(recording, parameters);

				string msg = "";
				// If InitiateTranscode fails, its message becomes the error reply and nothing is
				// registered.
				if(!tc.InitiateTranscode(out msg))
				{
					Logger.Error("InitiateTranscode failed: " + msg);
					return UnexpectedErrorResponse(msg, parameters);
				}

				// Registering under sid replaces any transcoder already stored for that session.
				// deviceLastSession then records this sid for the uid.
				segmentedTranscoders[sid] = tc;
				if (uid != null)
				{
					deviceLastSession[uid] = sid;
				}
			} 
			catch(Exception e)
			{
				Logger.Error(e.ToString());
				return UnexpectedErrorResponse(e.Message, parameters);
			}

			return OKResponse(parameters);
		}

		/// <summary>
		/// Stops the session's transcoder and deletes its temporary files. It is removed from the
		/// map before stopping, so later lookups no longer see it while it shuts down. When the sid
		/// has no transcoder, the dictionary lookup throws and an error reply is returned.
		/// </summary>
		public string StopTranscode(Dictionary<string, string> parameters)
		{
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			try 
			{
				string sid = parameters["sid"];

				TranscoderHLS transcoder = segmentedTranscoders[sid];
				segmentedTranscoders.Remove(sid);
				transcoder.StopTranscode();
				transcoder.CleanUpTempFiles();
			}
			catch(Exception e)
			{
				return UnexpectedErrorResponse(e.Message, parameters);
			}

			return OKResponse(parameters);
		}

		/// <summary>
		/// Renews the lease of the session's transcoder if there is one. The reply is ok either
		/// way.
		/// </summary>
		public string RenewLease(Dictionary<string, string> parameters)
		{
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			string sid = parameters["sid"];
			if(segmentedTranscoders.ContainsKey(sid))
			{
				segmentedTranscoders[sid].RenewLease();
			}
			return OKResponse(parameters);
		}

		/// <summary>
		/// The audio and subtitle lists start with 'Default' and 'None', and the transcoder adds to
		/// them for the time in pos (seconds, parsed with the invariant culture and truncated). The
		/// first entry of each list is reported as the current choice, together with the
		/// TranscodeProfile setting and a fixed list of profile options. Without a transcoder for
		/// the sid, the reply is not-found.
		/// </summary>
		public string GetStreamOptions(Dictionary<string, string> parameters)
		{
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			string response = null;

			string sid = parameters["sid"];
			if(segmentedTranscoders.ContainsKey(sid))
			{
				TranscoderHLS hls = segmentedTranscoders[sid];

				var audioOptions = new List<string>();
				audioOptions.Add("Default");
				var subtitleOptions = new List<string>();
				subtitleOptions.Add("None");

				int timeCode = 0;
				if (parameters.ContainsKey("pos"))
				{
					timeCode = (int)double.Parse(parameters["pos"], CultureInfo.InvariantCulture);
				}

				hls.GetStreamOptions(timeCode, audioOptions, subtitleOptions);

				if (parameters.ContainsKey("format") && parameters["format"] == "json")
				{
					var audioStreamOptions = "";
					foreach (var option in audioOptions)
					{
						if (audioStreamOptions.Length > 0)
							audioStreamOptions += ",";
						audioStreamOptions += "\"" + option + "\"";
					}

					var subtitleStreamOptions = "";
					foreach (var option in subtitleOptions)
					{
						if (subtitleStreamOptions.Length > 0)
							subtitleStreamOptions += ",";
						subtitleStreamOptions += "\"" + option + "\"";
					}

					var profile = SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/TranscodeProfile", "360p - 2Mbps");

					response = "{";
					response += "\"profile\": \"" + profile + "\",";
					response += "\"profileOptions\": [\"1080p - 15Mbps\", \"1080p - 8Mbps\", \"1080p - 5Mbps\", \"1080p - 4Mbps\", \"720p - 3Mbps\", \"720p - 2Mbps\", \"720p - 1.5Mbps\", \"720p - 1Mbps\", \"480p - 1Mbps\", \"480p - 700kbps\", \"360p - 500kbps\"],";
					response += "\"audio\": \"" + audioOptions[0] + "\",";
					response += "\"audioStreams\": [" + audioStreamOptions + "],";
					response += "\"subtitle\": \"" + subtitleOptions[0] + "\",";
					response += "\"subtitleStreams\": [" + subtitleStreamOptions + "]";
					response += "}";
				} 
				else 
				{
					response = "";
					response += "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n";
					response += "<rsp stat=\"ok\">\r\n";
					response += "</rsp>\r\n";
				}
			}

			if(response == null) 
			{
				if(parameters.ContainsKey("format") && parameters["format"] == "json")
				{
					response = "{\"stat\":\"failed\",\"code\":" + ((int)ServiceResponseCode.RecordingNotFound).ToString() + ",\"msg\":\"Recording not found\"}"; 
				} 
				else 
				{
					response = "";
					response += "<rsp stat=\"failed\">\r\n";
					response += "  <err code=\"" + ((int)ServiceResponseCode.RecordingNotFound).ToString() + "\" msg=\"Recording Not Found\" />\r\n";
					response += "</rsp>\r\n";
				}
			}

			return response;
		}


		/// <summary>
		/// Brings each completed recording's stored Size in line with its file's length, saving
		/// only when the two differ. Missing files and errors are logged and skipped, and the reply
		/// is ok.
		/// </summary>
		public string FixSizes(Dictionary<string, string> parameters)
		{
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			Logger.Debug("Fixing recording file sizes");

			foreach(ScheduledRecording recording in ScheduledRecording.LoadCompleted())
			{
				try
				{
					if(File.Exists(recording.Filename))
					{
						System.IO.FileInfo finfo = new System.IO.FileInfo(recording.Filename);
						if(recording.Size != finfo.Length)
						{
							recording.Size = finfo.Length;
							recording.Save();

							Logger.Info(recording.Filename + " " + finfo.Length.ToString() + " bytes (updated)");
						}
						else 
						{
							Logger.Info(recording.Filename + " " + finfo.Length.ToString() + " bytes");
						}
					}
					else 
					{
						Logger.Error(recording.Filename + " does not exist");
					}
				}
				catch(Exception e)
				{
					Logger.Error("Unexpected error: " + e.Message);
				}
			}

			return OKResponse(parameters);
		}



		/// <summary>
		/// Asks the session's transcoder for its playlist up to five times in a row with no pause
		/// and returns the first non-empty result. If all five are empty, it returns an empty
		/// string; an unknown sid gives invalid-args.
		/// </summary>
		public string GetTranscodeM3U8(Dictionary<string, string> parameters)
		{
			Logger.Debug("GetTranscodeM3U8");
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			string sid = parameters["sid"];
			if(segmentedTranscoders.ContainsKey(sid))
			{
				for(var i = 0; i < 5; i++)
				{
					var m3u8 = segmentedTranscoders[sid].GetM3U8(parameters);
					if (m3u8 != "")
						return m3u8;
				}

				return "";
			}

			return InvalidArgsResponse(parameters);
		}

		/// <summary>
		/// Delegates to the session's transcoder. Without one, the reply is the XML invalid-args
		/// response, or a JSON 'Stream not found' failure.
		/// </summary>
		public string GetStatus(Dictionary<string, string> parameters)
		{
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			string sid = parameters["sid"];
			if(segmentedTranscoders.ContainsKey(sid))
			{
				return segmentedTranscoders[sid].GetStatus(parameters);
			}

			string response = InvalidArgsResponse(null);
			if(parameters.ContainsKey("format") && parameters["format"] == "json") 
			{
				response = "{\"stat\":\"failed\",\"code\":" + ((int)ServiceResponseCode.RecordingNotFound).ToString() + ",\"msg\":\"Stream not found\"}"; 
			}
			return response;
		}

		/// <summary>
		/// After the session and recording_id checks it returns null, the same result HandleRequest
		/// gives for methods it does not handle.
		/// </summary>
		public string StreamRecording(Dictionary<string, string> parameters)
		{
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			if(!parameters.ContainsKey("recording_id"))
				return InvalidArgsResponse(parameters);

			return null;
		}

		/// <summary>
		/// Runs ExportImport.ExportRecordings, then zips whichever of recording-backup.xml and
		/// recurring-backup.xml exist in the user data directory. The archive goes out as a
		/// download named 'recordings-' plus the current local time in yyyyMMdd-HHmm form. The
		/// method returns null because the reply is written to the stream.
		/// </summary>
		public string ExportRecordings(ServiceResponseStream serviceResponseStream, Dictionary<string, string> parameters)
		{
			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			ExportImport.ExportRecordings();

			using (var memoryStream = new MemoryStream())
			{
				// leaveOpen is true so the memory stream survives when the archive is disposed.
				// The archive has to be disposed first, since that writes the zip's central
				// directory, before ToArray reads the bytes.
				using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
				{
					var filesToBackup = new List<string>();
					if (File.Exists(SettingsHelper.GetInstance().GetUserDataDirectory() + "recording-backup.xml"))
						filesToBackup.Add(SettingsHelper.GetInstance().GetUserDataDirectory() + "recording-backup.xml");
					if (File.Exists(SettingsHelper.GetInstance().GetUserDataDirectory() + "recurring-backup.xml"))
						filesToBackup.Add(SettingsHelper.GetInstance().GetUserDataDirectory() + "recurring-backup.xml");

					foreach (string fileName in filesToBackup)
					{
						// Copy the stream so we can unlock the file
						byte[] data = null;
						// Each file is read whole into memory with FileShare.ReadWrite, so a
						// writer holding the file does not block the read, and the file is
						// released before zipping.
						using (FileStream fileStream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
						{
							data = new byte[fileStream.Length];
							fileStream.Read(data, 0, (int)fileStream.Length);
						}

						string barePath = Path.GetFileName(fileName);

						ZipArchiveEntry zippedEntry = archive.CreateEntry(barePath, CompressionLevel.Optimal);

						FileInfo finfo = new FileInfo(fileName);
						// Each zip entry keeps the source file's last write time.
						zippedEntry.LastWriteTime = finfo.LastWriteTime.ToLocalTime();

						using (var originalFileStream = zippedEntry.Open())
						{
							using (var memoryStream2 = new MemoryStream(data))
							{
								memoryStream2.CopyTo(originalFileStream);
							}
						}
					}
				}

				byte[] result = memoryStream.ToArray();
				string filename = "recordings-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".zip";

				serviceResponseStream.SetMimeType("application/zip", result.Length, null);
				serviceResponseStream.SetHeader("content-disposition", "attachment;filename=" + filename);
				serviceResponseStream.Write(result, 0, result.Length);
			}

			return null;
		}

		/// <summary>
		/// Writes the JPEG thumbnail for a given second from the recording's '.thumbnails' sibling
		/// file, read through a per-file ThumbnailCache. Nothing is written when the recording, the
		/// file or the thumbnail is missing, and the method returns null once the parameter checks
		/// pass.
		/// </summary>
		public string StreamThumbnail(ServiceResponseStream serviceResponseStream, Dictionary<string, string> parameters)
		{
			Logger.Debug("StreamThumbnail()");

			if(!SessionIsActive(parameters))
				return InvalidSessionResponse(parameters);

			if(!parameters.ContainsKey("recording_id"))
				return InvalidArgsResponse(parameters);
			if(!parameters.ContainsKey("seconds"))
				return InvalidArgsResponse(parameters);

			ScheduledRecording recording = ScheduledRecording.LoadByOID(Int32.Parse(parameters["recording_id"]));
			if(recording != null)
			{
				var thumbFilename = Path.ChangeExtension(recording.Filename, "thumbnails");

				if (File.Exists(thumbFilename))
				{
					var seconds = int.Parse(parameters["seconds"]);

					var cache = ThumbnailCache.GetInstance(thumbFilename);

					var jpeg = cache.GetThumbnailForTime(seconds);
					if (jpeg != null)
					{
						parameters["RETURN_CONTENT_TYPE"] = "image/jpeg";
						serviceResponseStream.SetMimeType("image/jpeg", jpeg.Length, null);
						serviceResponseStream.Write(jpeg, 0, jpeg.Length);
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Picks an artwork file for a recording or a recurring rule and returns it through the
		/// parameters: RETURN_FILE names the file and RETURN_CONTENT_TYPE gives its type (png by
		/// extension, jpeg otherwise). The method itself returns null. Requests from local
		/// addresses skip the session check. client_ip must be present, because it is read before
		/// the try block.
		/// </summary>
		public string StreamArtwork(ServiceResponseStream serviceResponseStream, Dictionary<string, string> parameters)
		{
			Logger.Debug("StreamArtwork()");

			if (!NetworkHelper.IsLocalAddress(parameters["client_ip"]))
				if(!SessionIsActive(parameters))
					return InvalidSessionResponse(parameters);

			if (!parameters.ContainsKey("recording_id") && !parameters.ContainsKey("recurring_id"))
				return InvalidArgsResponse(parameters);

			var found = false;

			try 
			{
				EPGEvent eventDetail = null;

				string metadataFile = null;

				// A recording whose event details do not parse gets a bare event titled with its
				// name. A rule uses the first of its scheduled recordings that has details, or
				// else a bare event titled with the rule's EPGTitle.
				if (parameters.ContainsKey("recording_id"))
				{
					var recording = ScheduledRecording.LoadByOID(Int32.Parse(parameters["recording_id"]));
					if (recording != null)
					{
						eventDetail = EPGEvent.Parse(recording.CachedEventDetails);
						if (eventDetail == null && recording.ChannelName == "VOD")
						{
							eventDetail = new EPGEvent();
							eventDetail.Title = recording.Name;
						}
						else if (eventDetail == null)
						{
							eventDetail = new EPGEvent();
							eventDetail.Title = recording.Name;
						}
					}
				}
				else if (parameters.ContainsKey("recurring_id"))
				{
					var recurring = RecurringRecording.LoadByOID(int.Parse(parameters["recurring_id"]));
					if (recurring != null)
					{
						// Find the first in the series that has event details
						var scheduled = ScheduledRecording.LoadAllForRecurrenceOID(recurring.OID);
						foreach(var recording in scheduled)
						{
							eventDetail = EPGEvent.Parse(recording.CachedEventDetails);
							if (eventDetail != null)
								break;
						}

						if (eventDetail == null)
						{
							eventDetail = new EPGEvent();
							eventDetail.Title = recurring.EPGTitle;
						}
					}
				}

				if (eventDetail != null)
				{
					// The kind of artwork is chosen by the first flag present, in this order:
					// fanart, banner, landscape, logo, poster, thumb, then poster by default.
					// fanart, banner, logo and poster need their URL, or the next flag is tried;
					// fanart also proceeds when with_placeholder is present. Placeholders come
					// from the install directory's wwwroot, only when with_placeholder is 'true'
					// and the placeholder file exists.
					var artwork = MetadataManager.GetInstance().GetMetadataEntity((string)null, eventDetail);

					if (parameters.ContainsKey("fanart") && (artwork.fanartURL != null || parameters.ContainsKey("with_placeholder")))
					{
						metadataFile = artwork.fanartURL;

						if (metadataFile == null && parameters.ContainsKey("with_placeholder") && parameters["with_placeholder"] == "true")
						{
							var wwwroot = SettingsHelper.GetInstance().GetInstallDirectory() + "wwwroot" + Path.DirectorySeparatorChar;
							if (File.Exists(wwwroot + "placeholder-fanart.jpg"))
							{
								metadataFile = wwwroot + "placeholder-fanart.jpg";
							}
						}
					}
					else if (parameters.ContainsKey("banner") && artwork.bannerURL != null)
					{
						metadataFile = artwork.bannerURL;
					}
					else if (parameters.ContainsKey("landscape"))
					{
						// Landscape falls back through logo, fanart and poster, then the landscape
						// placeholder.
						metadataFile = artwork.landscapeURL;

						if (metadataFile == null && artwork.landscapeURL != null)
							metadataFile = artwork.landscapeURL;

						if (metadataFile == null && artwork.logoURL != null)
							metadataFile = artwork.logoURL;

						if (metadataFile == null && artwork.fanartURL != null)
							metadataFile = artwork.fanartURL;

						if (metadataFile == null && artwork.posterURL != null)
							metadataFile = artwork.posterURL;

						if (metadataFile == null && parameters.ContainsKey("with_placeholder") && parameters["with_placeholder"] == "true")
						{
							var wwwroot = SettingsHelper.GetInstance().GetInstallDirectory() + "wwwroot" + Path.DirectorySeparatorChar;
							if (File.Exists(wwwroot + "placeholder-landscape.jpg"))
							{
								metadataFile = wwwroot + "placeholder-landscape.jpg";
							}
						}
					}
					else if (parameters.ContainsKey("logo") && artwork.logoURL != null)
					{
						metadataFile = artwork.logoURL;
					}
					else if (parameters.ContainsKey("poster") && artwork.posterURL != null)
					{
						metadataFile = artwork.posterURL;
					}
					else if (parameters.ContainsKey("thumb"))
					{
						// Thumb tries episode art, then landscape, logo and fanart. This branch
						// has no placeholder.
						metadataFile = artwork.episodeArtURL;

						if (metadataFile == null && artwork.landscapeURL != null)
							metadataFile = artwork.landscapeURL;

						if (metadataFile == null && artwork.logoURL != null)
							metadataFile = artwork.logoURL;

						if (metadataFile == null && artwork.fanartURL != null)
							metadataFile = artwork.fanartURL;
					}
					else 
					{
						metadataFile = artwork.posterURL;

						if (metadataFile == null && parameters.ContainsKey("with_placeholder") && parameters["with_placeholder"] == "true")
						{
							var wwwroot = SettingsHelper.GetInstance().GetInstallDirectory() + "wwwroot" + Path.DirectorySeparatorChar;
							if (File.Exists(wwwroot + "placeholder-poster.jpg"))
							{
								metadataFile = wwwroot + "placeholder-poster.jpg";
							}
						}
					}

					// Only a file that exists counts as found. Otherwise no RETURN_* parameter is
					// set, and the request ends with debug logging only.
					if (metadataFile != null && File.Exists(metadataFile))
					{
						found = true;

						Logger.Debug("returning artwork file: " + metadataFile);
						parameters["RETURN_FILE"] = metadataFile;
						if (metadataFile.EndsWith(".png"))
							parameters["RETURN_CONTENT_TYPE"] = "image/png";
						else
							parameters["RETURN_CONTENT_TYPE"] = "image/jpeg";
					}
				}

			}
			catch(Exception e)
			{
				Logger.Debug("Unexpected error parsing artwork request: \r\n" + e.ToString());
			}

			if(!found)
			{
				Logger.Debug("No artwork found");

				Logger.Debug("Returning 404\r\n");
			}

			return null;
		}
	}
}
