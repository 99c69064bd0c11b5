/*
 * Moves completed recordings and recurring-recording rules between the database and XML backup
 * files. ExportRecordings first rotates up to two older copies of each backup file in the user
 * data directory. It then writes one XML document of recorded items, adding a path relative to a
 * recording directory where one matches, and a second document of recurring rules; both pass
 * through BeautifyXml. ImportRecordings reads XML of the same shape, picks a branch by its root
 * element (one recording, a recording list, or recurring rules) and saves only entries that aren't
 * already stored, whose file exists in the recording case. ScheduledRecordingFromXml builds each
 * recording from its node, and the Toggle helpers write colour flags straight to the
 * SCHEDULED_RECORDING table once a recording has been saved.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Xml;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Formatters;
using NorveRix;

namespace TalneNia
{
	public class ExportImport
	{
		/// <summary>
		/// Builds an unsaved recording from one recording node. The filename, channel, startTime
		/// and endTime children are required: if one is missing, SelectSingleNode returns null,
		/// InnerText throws, and the exception reaches the outer catch in ImportRecordings, which
		/// ends the whole import.
		/// </summary>
		private static ScheduledRecording ScheduledRecordingFromXml(XmlNode recordingNode)
		{
			string filename = recordingNode.SelectSingleNode("filename").InnerText;
			string channel = recordingNode.SelectSingleNode("channel").InnerText;
			// RoundtripKind keeps the DateTimeKind of text written with ToString("o") in
			// ExportRecordings, so UTC stays UTC and local stays local.
			DateTime startTime = DateTime.Parse(recordingNode.SelectSingleNode("startTime").InnerText,null,System.Globalization.DateTimeStyles.RoundtripKind);
			DateTime endTime = DateTime.Parse(recordingNode.SelectSingleNode("endTime").InnerText,null,System.Globalization.DateTimeStyles.RoundtripKind);
			// The default name is the file name without its directory or last extension. For
			// example, ".../show.part1.ts" gives "show.part1". When there is no separator,
			// LastIndexOf returns -1 and the +1 starts at index 0.
			string name = filename.Substring(filename.LastIndexOf(Path.DirectorySeparatorChar) + 1);
			name = name.LastIndexOf('.') >= 0 ? name.Substring(0, name.LastIndexOf('.')) : name;
			// An explicit name element wins over title, and title wins over the name taken from
			// the filename.
			if (recordingNode.SelectSingleNode("name") != null)
			{
				name = recordingNode.SelectSingleNode("name").InnerText;
			}
			else if (recordingNode.SelectSingleNode("title") != null)
			{
				name = recordingNode.SelectSingleNode("title").InnerText;
			}
			string cachedEvent = null;
			// Event details come in one of three forms. An Event element is copied as indented XML
			// text. A plain export with a description child is rebuilt into an EPGEvent and stored
			// through its ToString. Anything else stores an empty string.
			if (recordingNode.SelectSingleNode("Event") != null)
			{
				// we have serialized EPGEvent details
				StringWriter sw = new StringWriter();
				XmlTextWriter w = new XmlTextWriter(sw);
				w.Formatting = Formatting.Indented;
				// WriteTo writes the Event element itself, not just its children, so the stored
				// text keeps its outer tag.
				recordingNode.SelectSingleNode("Event").WriteTo(w);
				// The writer must be flushed before the StringWriter is read, or buffered output
				// could be left out.
				w.Flush();

				cachedEvent = sw.ToString();
			}
			else if (recordingNode.SelectSingleNode("description") != null)
			{
				// we have plain export details
				EPGEvent epgEvent = new EPGEvent();

				epgEvent.Description = recordingNode.SelectSingleNode("description").InnerText;
				if (recordingNode.SelectSingleNode("title") != null)
				{
					epgEvent.Title = recordingNode.SelectSingleNode("title").InnerText;
				}
				if (recordingNode.SelectSingleNode("subtitle") != null)
				{
					epgEvent.Subtitle = recordingNode.SelectSingleNode("subtitle").InnerText;
				}
				if (recordingNode.SelectSingleNode("uid") != null)
				{
					epgEvent.UniqueID = recordingNode.SelectSingleNode("uid").InnerText;
				}
				if (recordingNode.SelectSingleNode("season") != null)
				{
					// Int32.Parse throws on non-numeric season or episode text. Nothing catches
					// that here, so one bad entry stops the import of every entry after it.
					epgEvent.Season = Int32.Parse(recordingNode.SelectSingleNode("season").InnerText);
				}
				if (recordingNode.SelectSingleNode("episode") != null)
				{
					epgEvent.Episode = Int32.Parse(recordingNode.SelectSingleNode("episode").InnerText);
				}
				cachedEvent = epgEvent.ToString();
			}
			else
			{
				// empty, we don't have access to the EIT in the database
				cachedEvent = "";
			}

			try
			{
				if (recordingNode.SelectSingleNode("size") != null)
				{
					long size = Int64.Parse(recordingNode.SelectSingleNode("size").InnerText);
				}
			}
			catch (Exception)
			{
			}

			// Status is always Recorded; the exported status element is not read. Size is not set
			// here, because the caller takes it from the file on disk.
			ScheduledRecording recording = new ScheduledRecording()
			{
				Name = name,
				ChannelName = channel,
				Filename = filename,
				Status = RecordingStatus.Recorded,
				StartTime = startTime,
				EndTime = endTime,
				CachedEventDetails = cachedEvent
			};

			return recording;
		}

		/// <summary>
		/// Returns a short summary for the user rather than throwing. Every exception is logged,
		/// and the count reflects only what was saved before any failure. The document's root
		/// element selects one of three import paths.
		/// </summary>
		public static string ImportRecordings(string xml)
		{
			string importResult = "";

			Logger.Debug("Import Recordings...");

			int imported = 0;
			int recurrings = 0;

			try
			{
				// load existing recordings - need to eliminate dupes
				List<ScheduledRecording> currentRecordings = ScheduledRecording.LoadCompleted();

				XmlDocument xdoc = new XmlDocument();
				// With no resolver, loading does not fetch external DTDs or entities that the
				// imported XML refers to.
				xdoc.XmlResolver = null;
				xdoc.LoadXml(xml);

				// single recording import notification...
				if (xdoc.SelectSingleNode("/recording") != null)
				{
					// single recording, by definition this one exists on disk
					XmlNode recordingNode = xdoc.SelectSingleNode("/recording");
					ScheduledRecording recording = ExportImport.ScheduledRecordingFromXml(recordingNode);

					string filename = recording.Filename;
					// This single-recording path has no partial-path fallback; the file must exist
					// at exactly the given path.
					if (File.Exists(filename))
					{
						bool exists = false;
						foreach (ScheduledRecording rec in currentRecordings)
						{
							if (rec.Filename == filename)
							{
								exists = true;
								break;
							}
						}

						// only import if it doesn't already exist
						if (!exists)
						{
							try
							{
								// FileInfo.Length throws if the file has disappeared since the
								// existence check. The catch leaves Size at whatever the recording
								// already held.
								FileInfo fi = new FileInfo(filename);

								recording.Size = fi.Length;
							}
							catch (Exception)
							{

							}

							Logger.Debug(" - adding:" + filename);

							// Save runs before the colour toggles, because they issue UPDATE
							// statements matched on recording.OID against SCHEDULED_RECORDING.
							recording.Save();

							try
							{
								// optionally restore color flags...
								if (recordingNode.SelectSingleNode("blue") != null)
								{
									ToggleBlue(recording);
								}
								if (recordingNode.SelectSingleNode("green") != null)
								{
									ToggleGreen(recording);
								}
								if (recordingNode.SelectSingleNode("yellow") != null)
								{
									ToggleYellow(recording);
								}
								if (recordingNode.SelectSingleNode("red") != null)
								{
									ToggleRed(recording);
								}
							}
							catch (Exception e)
							{
								Logger.Error("Unexpected error saving color flags: " + e.ToString());
							}

							imported++;
						}
						else
						{
							Logger.Debug(" - recording already exists for file:" + filename);
						}
					}
					else
					{
						Logger.Debug(" - not adding non-existant file:" + filename);
					}
				}
				else if (xdoc.SelectSingleNode("/recordings") != null)
				{
					// Collects the roots used to resolve partial paths: the main recording
					// directory plus at most one extra directory.
					SettingsHelper settingsHelp = SettingsHelper.GetInstance();
					string recordingDirectory = settingsHelp.GetSetting("/Settings/Recording/RecordingDirectory", "C:\\temp\\");
					string extraDirectories = settingsHelp.GetSetting("/Settings/Recording/ExtraRecordingDirectories", "none");
					List<string> backupPaths = new List<string>();
					backupPaths.Add(recordingDirectory);
					if (extraDirectories != "none")
					{
						// The extra-directories setting is read as '~'-separated pairs with the
						// path second. For example, "a~/mnt/x~b~/mnt/y" gives four entries, and
						// the loop reads indexes 1 and 3. The loop stops at the first path that
						// differs from the main directory.
						string[] extras = extraDirectories.Split(new char[] { '~' }, StringSplitOptions.RemoveEmptyEntries);
						for (int loop=0; loop < extras.Length; loop += 2)
						{
						  string path = extras[loop + 1];
						  // A trailing separator is added so the comparison with
						  // recordingDirectory uses the same form as the stored setting.
						  if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
							path = path + Path.DirectorySeparatorChar.ToString();

						  if (path != recordingDirectory)
						  {
							backupPaths.Add(path);
							break;
						  }
						}
					}

					foreach (XmlNode recordingNode in xdoc.SelectNodes("/recordings/recording"))
					{
						ScheduledRecording recording = ExportImport.ScheduledRecordingFromXml(recordingNode);

						string filename = recording.Filename;
						// If the absolute filename is missing, the partial path is tried under
						// each root in order, and the first existing hit replaces Filename. For
						// example, partial "./shows/a.ts" under root "/mnt/x/" becomes
						// "/mnt/x/./shows/a.ts".
						bool exists = File.Exists(filename);
						XmlNode partialNode = recordingNode.SelectSingleNode("partial");
						if (!exists && partialNode != null)
						{
						  foreach (string basefile in backupPaths)
						  {
							string tmp = Path.Combine(basefile, partialNode.InnerText);
							try
							{
							  if (File.Exists(tmp))
							  {
								filename = tmp;
								recording.Filename = tmp;
								exists = true;
								break;
							  }
							}
							catch (Exception) { }
						  }

						}

						if (exists)
						{
							// The duplicate check runs after partial resolution, so it compares
							// the relocated path rather than the one in the XML.
							bool exist = false;
							foreach (ScheduledRecording rec in currentRecordings)
							{
								if (rec.Filename == filename)
								{
									exist = true;
									break;
								}
							}

							// only import if it doesn't already exist
							if (!exist)
							{
								try
								{
									FileInfo fi = new FileInfo(filename);

									recording.Size = fi.Length;
								}
								catch (Exception)
								{

								}

								Logger.Debug(" - adding:" + filename);

								recording.Save();

								try
								{
									// optionally restore color flags...
									if (recordingNode.SelectSingleNode("blue") != null)
									{
										ToggleBlue(recording);
									}
									if (recordingNode.SelectSingleNode("green") != null)
									{
										ToggleGreen(recording);
									}
									if (recordingNode.SelectSingleNode("yellow") != null)
									{
										ToggleYellow(recording);
									}
									if (recordingNode.SelectSingleNode("red") != null)
									{
										ToggleRed(recording);
									}
								}
								catch (Exception e)
								{
									Logger.Error("Unexpected error saving color flags: " + e.ToString());
								}

								imported++;
							}
							else
							{
								Logger.Debug(" - recording already exists for file:" + filename);
							}
						}
						else
						{
							Logger.Debug(" - not adding non-existant file:" + filename);
						}
					}
				}
				else if (xdoc.SelectSingleNode("/recurrings") != null)
				{
					// load existing recordings - need to eliminate dupes
					List<RecurringRecording> currentRecurring = RecurringRecording.LoadAll();
					
					// Maps channel names to channels. If two channels share a Name, the later one
					// from LoadAll replaces the earlier one.
					Dictionary<string, Channel> channels = new Dictionary<string, Channel>();
					foreach (Channel c in Channel.LoadAll())
						channels[c.Name] = c;

					foreach (XmlNode recurringNode in xdoc.SelectNodes("/recurrings/recurring"))
					{
						// Duplicates are found by exact string comparison of the Rules element's
						// OuterXml with each stored MatchRules value. Whitespace or
						// attribute-order differences therefore count as a new rule.
						string matchrules = recurringNode.SelectSingleNode("matchrules/Rules").OuterXml;

						bool exists = false;
						foreach (RecurringRecording rec in currentRecurring)
						{
							if (rec.MatchRules == matchrules)
							{
								exists = true;
								break;
							}
						}

						if (!exists)
						{
							RecurringRecording recurring = new RecurringRecording()
							{
								Name = recurringNode.SelectSingleNode("name").InnerText,
								MatchRules = matchrules
							};

							// The channel named inside the rules is preferred. If the current
							// Channel is null, or its name differs once lowercased with spaces
							// removed ("News 24" equals "news24"), the map entry with exactly that
							// name is used. Otherwise the current value, possibly null, is kept.
							string channelName = recurring.MatchRulesDoc.SelectSingleNode("/Rules/ChannelName").InnerText;
							Channel chan = recurring.Channel;
							if (chan == null || (chan.Name.ToLower().Replace(" ", "") != channelName.ToLower().Replace(" ", "")))
							{
								if (channels.ContainsKey(channelName))
									chan = channels[channelName];
							}
							recurring.Channel = chan;
							recurring.Save();

							imported++;
						}
					}

					// Runs once after the loop, even when no rule was imported.
					RecordingServiceProxy.GetInstance().UpdateAllRecurringRecordings();
				}
				else
				{
					Logger.Error("Unknown import format... (missing /recordings and /recurring)");
				}
			}
			catch (Exception e)
			{
				Logger.Error("Unexpected error importing recordings: " + e.ToString());
			}

			// Builds the summary text, for example imported 3 gives "3 recordings imported." In
			// the recurring branch the count is the number of recurring rules saved.
			if (imported == 0)
				importResult = "No recordings imported.";
			else if (imported == 1)
				importResult = "One recording imported.";
			else
				importResult = imported.ToString() + " recordings imported.";

			if (recurrings > 0)
				importResult = "Some recurring recordings could not be imported due to the channel not being found in the current setup. Details logged.";

			Logger.Debug("Import Recordings@exit: " + importResult);

			return importResult;
		}
		/// <summary>
		/// Writes two backup files, recording-backup.xml and recurring-backup.xml. Each part has
		/// its own try blocks, so a failure in one does not stop the other.
		/// </summary>
		public static void ExportRecordings()
		{
			// File names are joined to this directory by plain string concatenation, so the
			// directory string needs its trailing separator.
			string path = SettingsHelper.GetInstance().GetUserDataDirectory();

			int exported = 0;

			try
			{
				// Rotation deletes .2, moves .1 to .2, then moves the current file to .1, keeping
				// up to three generations once the new file is written. File.Move fails when the
				// target exists, which is why .2 is deleted first. If the first move fails, the
				// second in the same try is skipped.
				if (File.Exists(path + "recording-backup.xml.2"))
				{
					File.Delete(path + "recording-backup.xml.2");
				}
			}
			catch (Exception) { }

			try
			{
				if (File.Exists(path + "recording-backup.xml.1"))
				{
					File.Move(path + "recording-backup.xml.1", path + "recording-backup.xml.2");
				}
				if (File.Exists(path + "recording-backup.xml"))
				{
					File.Move(path + "recording-backup.xml", path + "recording-backup.xml.1");
				}
			}
			catch (Exception) { }

			SettingsHelper settingsHelp = SettingsHelper.GetInstance();
			string recordingDirectory = settingsHelp.GetSetting("/Settings/Recording/RecordingDirectory", "C:\\temp\\");
			string extraDirectories = settingsHelp.GetSetting("/Settings/Recording/ExtraRecordingDirectories", "none");
			// Builds the same root list as the import. Sorting it longest first makes a nested
			// root win: with "/rec/" and "/rec/extra/", the file "/rec/extra/a.ts" gets the
			// partial "./a.ts" under the longer root.
			List<string> pathsWithSeparators = new List<string>();
			pathsWithSeparators.Add(recordingDirectory);
			if (extraDirectories != "none")
			{
				string[] extras = extraDirectories.Split(new char[] { '~' }, StringSplitOptions.RemoveEmptyEntries);
				for (int loop=0; loop < extras.Length; loop += 2)
				{
				  string dir = extras[loop + 1];
				  if (!dir.EndsWith(Path.DirectorySeparatorChar.ToString()))
					dir = dir + Path.DirectorySeparatorChar.ToString();

				  if (dir != recordingDirectory)
				  {
					pathsWithSeparators.Add(dir);
					break;
				  }
				}
			}
			// Order descending to check longer paths first
			pathsWithSeparators = pathsWithSeparators.OrderByDescending(s => s.Length).ToList();

			try
			{
				List<ScheduledRecording> recordings = ScheduledRecording.LoadCompleted();

				string output = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + System.Environment.NewLine;
				output += "<recordings>" + System.Environment.NewLine;

				foreach (ScheduledRecording recording in recordings)
				{
					// Only Recorded items are written and counted; other statuses from
					// LoadCompleted are skipped.
					if (recording.Status == RecordingStatus.Recorded)
					{
						exported++;

						string directory = null;
						string partial = null;
					  foreach (string dir in pathsWithSeparators)
					  {
						if (recording.Filename.StartsWith(dir))
						{
						  directory = dir;
						  // Replace swaps the directory text for "./", turning "/rec/a.ts" under
						  // "/rec/" into "./a.ts". On import this text is combined with each root
						  // again.
						  partial = recording.Filename.Replace(directory, "." + Path.DirectorySeparatorChar.ToString());
						  break;
						}

					  }

					  output += "  <recording>" + System.Environment.NewLine;
						output += "    <oid>" + recording.OID.ToString() + "</oid>" + System.Environment.NewLine;
						// SecurityElement.Escape encodes <, >, &, quotes and apostrophes, so names
						// and paths are valid element text.
						output += "    <name>" + System.Security.SecurityElement.Escape(recording.Name) + "</name>" + System.Environment.NewLine;
						output += "    <channel>" + System.Security.SecurityElement.Escape(recording.ChannelName) + "</channel>" + System.Environment.NewLine;
						if (directory != null)
						{
						  output += "    <filename>" + System.Security.SecurityElement.Escape(recording.Filename) + "</filename>" + System.Environment.NewLine;
						  output += "    <partial>" + System.Security.SecurityElement.Escape(partial) + "</partial>" + System.Environment.NewLine;
						}
					  else
					  {
						  output += "    <filename>" + System.Security.SecurityElement.Escape(recording.Filename) + "</filename>" + System.Environment.NewLine;
					  }
					  output += "    <status>READY</status>" + System.Environment.NewLine;
						// The "o" round-trip format matches the RoundtripKind parse in
						// ScheduledRecordingFromXml.
						output += "    <startTime>" + recording.StartTime.ToString("o") + "</startTime>" + System.Environment.NewLine;
						output += "    <endTime>" + recording.EndTime.ToString("o") + "</endTime>" + System.Environment.NewLine;
						output += "    <size>" + recording.Size.ToString() + "</size>" + System.Environment.NewLine;
						if (recording.Blue)
						{
							output += "    <blue>true</blue>" + System.Environment.NewLine;
						}
						if (recording.Yellow)
						{
							output += "    <yellow>true</yellow>" + System.Environment.NewLine;
						}
						if (recording.Green)
						{
							output += "    <green>true</green>" + System.Environment.NewLine;
						}
						if (recording.Red)
						{
							output += "    <red>true</red>" + System.Environment.NewLine;
						}
						// The event text is inserted as raw XML. If it isn't well-formed,
						// BeautifyXml cannot load the document and the whole backup file is
						// written empty.
						if (recording.CachedEventDetails != null && recording.CachedEventDetails != "")
						{
							// Parse & reserialize event details...
							EPGEvent epgEvent = EPGEvent.Parse(recording.CachedEventDetails);
							output += epgEvent.ToString();
						}
						output += "  </recording>" + System.Environment.NewLine;
					}
				}
				output += "</recordings>" + System.Environment.NewLine;

				// CreateText overwrites the file; the previous version was already moved to .1 by
				// the rotation above.
				StreamWriter outputStream = File.CreateText(path + "recording-backup.xml");
				outputStream.Write(BeautifyXml(output));
				outputStream.Close();

				Logger.Debug("Exported " + exported.ToString() + " recordings to '" + path + "recording-backup.xml'");
			}
			catch (Exception e)
			{
				Logger.Error("Unexpected error exporting recording list:\r\n\r\n" + e.ToString());
			}

			// The recurring-rule backup has its own try, so it is still attempted when the
			// recording export fails.
			try
			{
				int recurring = 0;

				try
				{
					if (File.Exists(path + "recurring-backup.xml.2"))
					{
						File.Delete(path + "recurring-backup.xml.2");
					}
				}
				catch (Exception) { }

				try
				{
					if (File.Exists(path + "recurring-backup.xml.1"))
					{
						File.Move(path + "recurring-backup.xml.1", path + "recurring-backup.xml.2");
					}
					if (File.Exists(path + "recurring-backup.xml"))
					{
						File.Move(path + "recurring-backup.xml", path + "recurring-backup.xml.1");
					}
				}
				catch (Exception) { }

				List<RecurringRecording> rrecordings = RecurringRecording.LoadAll();

				string output = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + System.Environment.NewLine;
				output += "<recurrings>" + System.Environment.NewLine;

				foreach (RecurringRecording recording in rrecordings)
				{
					recurring++;
					
					output += "  <recurring>" + System.Environment.NewLine;
					output += "    <oid>" + recording.OID.ToString() + "</oid>" + System.Environment.NewLine;
					output += "    <name>" + System.Security.SecurityElement.Escape(recording.Name) + "</name>" + System.Environment.NewLine;
					output += "    <matchrules>" + System.Environment.NewLine;
					// MatchRules is inserted unescaped as XML, which lets ImportRecordings select
					// matchrules/Rules as an element and compare its OuterXml.
					output += recording.MatchRules + System.Environment.NewLine;
					output += "    </matchrules>" + System.Environment.NewLine;
					
					output += "  </recurring>" + System.Environment.NewLine;
				}
				output += "</recurrings>" + System.Environment.NewLine;

				StreamWriter outputStream = File.CreateText(path + "recurring-backup.xml");
				outputStream.Write(BeautifyXml(output));
				outputStream.Close();

				Logger.Debug("Exported " + recurring.ToString() + " recurrings to '" + path + "recurring-backup.xml'");
			}
			catch (Exception e)
			{
				Logger.Error("Unexpected error exporting recurring list:\r\n\r\n" + e.ToString());
			}
		}

		/// <summary>
		/// Re-parses the text and writes it out again with indentation into a memory stream, which
		/// is rewound and read back as a string. Only XmlException is caught: for malformed input
		/// the result stays empty, and callers write that empty string to the backup file.
		/// </summary>
		private static string BeautifyXml(string xml)
		{
			string result = "";

			MemoryStream mStream = new MemoryStream();
			XmlTextWriter writer = new XmlTextWriter(mStream, Encoding.Unicode);
			XmlDocument document = new XmlDocument();

			try
			{
				// Load the XmlDocument with the XML.
				document.LoadXml(xml);

				writer.Formatting = Formatting.Indented;

				// Write the XML into a formatting XmlTextWriter
				document.WriteContentTo(writer);
				writer.Flush();
				mStream.Flush();

				// Have to rewind the MemoryStream in order to read
				// its contents.
				mStream.Position = 0;

				// Read MemoryStream contents into a StreamReader.
				StreamReader reader = new StreamReader(mStream);
				result = reader.ReadToEnd();
			}
			catch (XmlException) {}

			mStream.Close();
			writer.Close();

			return result;
		}

		/// <summary>
		/// Flips the in-memory Red flag, then writes 'Y' to the row when the flag is set and null
		/// when it is cleared, matched on OID. Database errors are logged at Debug level only. The
		/// connection is freed after the try, whether or not the update succeeded.
		/// </summary>
		private static void ToggleRed(ScheduledRecording recording)
		{
			recording.Red = !recording.Red;

			DatabaseHelper databaseHelper = DatabaseHelper.GetInstance();
			System.Data.Common.DbConnection conn = databaseHelper.GetConnection();
			try
			{
				string update = "update SCHEDULED_RECORDING set red=null where oid=" + recording.OID.ToString();
				if (recording.Red)
				{
					update = "update SCHEDULED_RECORDING set red='Y' where oid=" + recording.OID.ToString();
				}
				databaseHelper.CreateCommand(conn, update).ExecuteNonQuery();
			}
			catch (Exception e)
			{
				Logger.Debug("Unexpected error updating color: " + e.ToString());
			}
			databaseHelper.FreeConnection(conn);
			}
		/// <summary>
		/// Same flip-and-write pattern as ToggleRed, applied to the green column.
		/// </summary>
		private static void ToggleGreen(ScheduledRecording recording)
		{
			recording.Green = !recording.Green;

			DatabaseHelper databaseHelper = DatabaseHelper.GetInstance();
			System.Data.Common.DbConnection conn = databaseHelper.GetConnection();
			try
			{
				string update = "update SCHEDULED_RECORDING set green=null where oid=" + recording.OID.ToString();
				if (recording.Green)
				{
				update = "update SCHEDULED_RECORDING set green='Y' where oid=" + recording.OID.ToString();
				}
				databaseHelper.CreateCommand(conn, update).ExecuteNonQuery();
			}
			catch (Exception e)
			{
				Logger.Debug("Unexpected error updating color: " + e.ToString());
			}
			databaseHelper.FreeConnection(conn);
		}
		/// <summary>
		/// Same flip-and-write pattern as ToggleRed, applied to the yellow column.
		/// </summary>
		private static void ToggleYellow(ScheduledRecording recording)
		{
			recording.Yellow = !recording.Yellow;

			DatabaseHelper databaseHelper = DatabaseHelper.GetInstance();
			System.Data.Common.DbConnection conn = databaseHelper.GetConnection();
			try
			{
				string update = "update SCHEDULED_RECORDING set yellow=null where oid=" + recording.OID.ToString();
				if (recording.Yellow)
				{
				update = "update SCHEDULED_RECORDING set yellow='Y' where oid=" + recording.OID.ToString();
				}
				databaseHelper.CreateCommand(conn, update).ExecuteNonQuery();
			}
			catch (Exception e)
			{
				Logger.Debug("Unexpected error updating color: " + e.ToString());
			}
			databaseHelper.FreeConnection(conn);
		}
		/// <summary>
		/// Same flip-and-write pattern as ToggleRed, applied to the blue column.
		/// </summary>
		private static void ToggleBlue(ScheduledRecording recording)
		{
			recording.Blue = !recording.Blue;

			DatabaseHelper databaseHelper = DatabaseHelper.GetInstance();
			System.Data.Common.DbConnection conn = databaseHelper.GetConnection();
			try
			{
				string update = "update SCHEDULED_RECORDING set blue=null where oid=" + recording.OID.ToString();
				if (recording.Blue)
				{
				update = "update SCHEDULED_RECORDING set blue='Y' where oid=" + recording.OID.ToString();
				}
				databaseHelper.CreateCommand(conn, update).ExecuteNonQuery();
			}
			catch (Exception e)
			{
				Logger.Debug("Unexpected error updating color: " + e.ToString());
			}
			databaseHelper.FreeConnection(conn);
		}
	}
}
