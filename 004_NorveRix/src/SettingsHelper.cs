/*
 * Finds the program's install, data and user-data folders, builds the user-data folder tree, and
 * serves settings from a config.xml in the user-data folder, which is copied from a master file in
 * the data folder when it is missing or empty. A single lazily created instance loads the XML, and
 * all reads go through an XPath-keyed string cache. Each cached read first runs a rate-limited
 * check that reloads the document when the file changes on disk. Writes change the in-memory
 * document and cache, and they reach disk only when Save is called. Typed getters and setters all
 * go through the string forms.
 */
using System.Xml;
using System.Collections;
using System.IO;
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace NorveRix
{
	/// <summary>
	/// Its constructor is private, so GetInstance is the only way to get an instance.
	/// </summary>
	public class SettingsHelper
	{
		private static string registryRoot = "IXDELIA";
		private static bool disableRegistryLookup = false;
		/// <summary>
		/// This holds only a file name, not a path, and is handed back as it stands by
		/// GetDatabaseFilename.
		/// </summary>
		private static string dbFileName = "ixdelia.db3";

		/// <summary>
		/// The constructor always reassigns these three statics, so these literals apply only until
		/// the first GetInstance call.
		/// </summary>
		private static string dataDirectory = @"C:\Users\Public\IXDELIA-data\";
		private static string userDataDirectory = @"C:\Users\Public\IXDELIA-data\";
		private static string installDirectory = @"C:\Program Files\IXDELIA\";
		private static SettingsHelper singleton;
		private XmlDocument doc;
		/// <summary>
		/// Maps an exact XPath string to its string value. It holds values read from the document
		/// (including defaults for missing nodes), SetSetting values and overrides, and Reload
		/// replaces it with an empty table.
		/// </summary>
		private Hashtable settingsCache = new Hashtable();
		private string filename;
		private string skinDirectory = @"C:\Users\Public\IXDELIA-data\Skin\Default\";
		/// <summary>
		/// The check time is local time, but the write time is compared with the file's UTC write
		/// time and is set from it by Reload and Save.
		/// </summary>
		private System.DateTime lastFileCheckTime = System.DateTime.Now;
		private System.DateTime lastFileWriteTime = System.DateTime.Now;
		private bool isFirstRun = false;
		private List<string> usedSettings = new List<string>();
		private bool serviceInstance = false;
		private SettingsHelper()
		{
			string mainModule = Process.GetCurrentProcess().MainModule.FileName;
			// Under Mono the main module is the runtime itself; the executable is the entry assembly.
			if (Type.GetType("Mono.Runtime") != null && System.Reflection.Assembly.GetEntryAssembly() != null)
			{
				mainModule = System.Reflection.Assembly.GetEntryAssembly().Location;
			}
			// The path gets a trailing separator so later code can append names directly; for
			// example, C:\App\app.exe gives C:\App\.
			installDirectory = Path.GetDirectoryName(mainModule);
			if (!installDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				installDirectory += Path.DirectorySeparatorChar;
			}

			// Set up path environment variables...
			bool fromEnv = false;
			
			// LANDARIA_DATADIR - Points to the Data directory which contains resources
			dataDirectory = Environment.GetEnvironmentVariable("LANDARIA_DATADIR");
			// With no environment variable, the default is the install folder plus "data". A
			// failure to create it is only logged, so start-up continues.
			if (dataDirectory == null)
			{
				dataDirectory = installDirectory + "data" + Path.DirectorySeparatorChar;
				try
				{
					if (!Directory.Exists(dataDirectory))
					{
						Directory.CreateDirectory(dataDirectory);
						Console.WriteLine("Created data directory: " + dataDirectory);
					}
				}
				catch (Exception)
				{
					Logger.Error("Data directory does not exists...");
				}
			}

			if (!dataDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				dataDirectory += Path.DirectorySeparatorChar;
			}

			// LANDARIA_DATADIR_USERDATA - Points to the user data files
			userDataDirectory = Environment.GetEnvironmentVariable("LANDARIA_DATADIR_USERDATA");
			if (userDataDirectory == null)
			{
				// On Windows the public Documents folder is the base; elsewhere it is the user's
				// profile folder.
				if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
				{
					var baseDirInfo = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments));
					// This is the parent of the public Documents folder. For example,
					// C:\Users\Public\Documents gives C:\Users\Public\IXDELIA-data.
					userDataDirectory = Path.Combine(baseDirInfo.Parent.FullName, "IXDELIA-data");
					if (!userDataDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
					{
						userDataDirectory += Path.DirectorySeparatorChar;
					}
				}
				else
				{
					userDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
					if (!userDataDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
					{
						userDataDirectory += Path.DirectorySeparatorChar;
					}

					// On other platforms this becomes a hidden folder in the home directory, for
					// example /home/x/.IXDELIA-data/.
					userDataDirectory += ".IXDELIA-data";
				}

				if (!userDataDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
				{
					userDataDirectory += Path.DirectorySeparatorChar;
				}
			}

			// Set up any missing directories
			String tmp = userDataDirectory+"logs";
			// Creates the user-data tree: logs, media/shows, media/channels, scripts and web/temp.
			// A failure here is logged at debug level and does not stop the constructor.
			EnsureExists(userDataDirectory);
			EnsureExists(tmp);
			EnsureExists(userDataDirectory+"media");
			EnsureExists(userDataDirectory+"media"+Path.DirectorySeparatorChar+"shows");
			EnsureExists(userDataDirectory+"media"+Path.DirectorySeparatorChar+"channels");
			EnsureExists(userDataDirectory+"scripts");
			EnsureExists(userDataDirectory+"web");
			EnsureExists(userDataDirectory+"web"+Path.DirectorySeparatorChar+"temp");

			// Sets the computed folder for this process and the child processes it starts, but
			// never replaces a value that was given.
			if (Environment.GetEnvironmentVariable("LANDARIA_DATADIR_USERDATA") == null)
			{
				Environment.SetEnvironmentVariable("LANDARIA_DATADIR_USERDATA", userDataDirectory);
			}

			if (!fromEnv && Logger.LoggingEnabled())
			{
				Console.WriteLine("LANDARIA_INSTALLDIR " + installDirectory);
				Console.WriteLine("LANDARIA_DATADIR " + dataDirectory);
				Console.WriteLine("LANDARIA_DATADIR_USERDATA " + userDataDirectory);
			}

			// Built with backslashes; GetSkinDirectory converts them to the platform separator.
			skinDirectory = dataDirectory + @"skin\Default\";

			// Must run after userDataDirectory and dataDirectory are set, because both the copy
			// source and the target depend on them. Reload then repeats the same empty-file and
			// missing-file checks.
			CheckConfigExists();

			Reload();
		}
		/// <summary>
		/// Prints each folder it creates and swallows any error.
		/// </summary>
		private static void EnsureExists(String directory)
		{
			try
			{
				if (!Directory.Exists(directory))
				{
					Directory.CreateDirectory(directory);
					Console.WriteLine(directory);
				}
			}
			catch (Exception)
			{
				Logger.Debug("Failed to create: " + directory);
			}
		}

		/// <summary>
		/// The first call runs the full constructor: it resolves the folders, creates them and
		/// loads the config.
		/// </summary>
		public static SettingsHelper GetInstance()
		{
			if (singleton == null)
			{
				singleton = new SettingsHelper();
			}

			return singleton;
		}

		public static void DisableRegistryLookup()
		{
			disableRegistryLookup = true;
		}

		public string GetSettingsURL()
		{
			return GetInstance().GetSetting("/Protocol", "http") + "://localhost:62861/settings.html";
		}

		/// <summary>
		/// Touches the disk at most once every 10 seconds. It reloads only when the file's write
		/// time is more than 5 seconds past the last known one, so a write at 12:00:03 after one
		/// known at 12:00:00 is ignored. A reload drops the whole cache, so overrides and unsaved
		/// SetSetting changes are lost.
		/// </summary>
		private void CheckForConfigUpdate()
		{
			if (lastFileCheckTime.AddSeconds(10) < System.DateTime.Now)
			{
				FileInfo finfo = new FileInfo(filename);
				if (lastFileWriteTime.AddSeconds(5) < finfo.LastWriteTimeUtc)
				{
					Reload();

					lastFileWriteTime = finfo.LastWriteTimeUtc;
				}
				lastFileCheckTime = System.DateTime.Now;
			}
		}

		public void SetServiceInstance()
		{
			serviceInstance = true;
		}

		public bool IsServiceInstance()
		{
			// The name check ignores case, so a domain named "NRecord.exe" also counts as a
			// service instance.
			if (serviceInstance || System.AppDomain.CurrentDomain.FriendlyName.ToLower().Contains("nrecord"))
			{
				return true;
			}

			return false;
		}
		private void CheckConfigExists()
		{
			string check_filename = GetUserDataDirectory() + "config.xml";
			try
			{
				// An empty file is deleted so that the next check replaces it with the master
				// copy. Setting isFirstRun marks that a fresh config was created.
				if (System.IO.File.Exists(check_filename) && new FileInfo(check_filename).Length == 0)
				{
					Console.WriteLine("config.xml is zero bytes long. Deleting to allow a new one to be created...");
					System.IO.File.Delete(check_filename);
				}

				if (!System.IO.File.Exists(check_filename))
				{
					Console.WriteLine("Config.xml does not exists. Creating it from master.");
					isFirstRun = true;
					System.IO.File.Copy(GetDataDirectory() + "Config-master-dont-edit.xml", check_filename);
				}
			}
			catch (System.Exception e)
			{
				Console.WriteLine("Unexpected error checking config.xml: " + e.ToString());
			}
		}
		public void Reload()
		{
			string config_filename = GetUserDataDirectory() + "config.xml";
			try
			{
				bool zeroBytesLong = false;
				bool reloadingConfig = false;
				// A non-null document means this is a later load, and only a later load asks the
				// logger to re-read its level.
				if (doc != null)
				{
					reloadingConfig = true;
				}

				if (System.IO.File.Exists(config_filename) && new FileInfo(config_filename).Length == 0)
				{
					System.IO.File.Delete(config_filename);
					zeroBytesLong = true;
				}

				if (!System.IO.File.Exists(config_filename))
				{
					isFirstRun = true;
					System.IO.File.Copy(GetDataDirectory() + "Config-master-dont-edit.xml", config_filename);
				}

				doc = new XmlDocument();

				try
				{
					doc.Load(config_filename);
				}
				catch (System.Exception)
				{
					// XML might be corrupt or something strange. Lets just move the file out of the way and load the defaults...
					if (System.IO.File.Exists(config_filename.Replace(".xml", "-broken.xml")))
					{
						System.IO.File.Delete(config_filename.Replace(".xml", "-broken.xml"));
					}
					// A config that fails to parse is moved aside as config-broken.xml, which
					// replaces any older broken copy. The master is then copied in and loaded
					// again. If that second load fails, the outer catch leaves doc null.
					System.IO.File.Move(config_filename, config_filename.Replace(".xml", "-broken.xml"));
					System.IO.File.Copy(GetDataDirectory() + "Config-master-dont-edit.xml", config_filename);
					doc.Load(config_filename);
				}

				filename = config_filename;
				// Clearing the cache here makes every later read come from the newly loaded
				// document.
				settingsCache = new Hashtable();
				FileInfo finfo = new FileInfo(filename);
				lastFileWriteTime = finfo.LastWriteTimeUtc;
				lastFileCheckTime = System.DateTime.Now;

				if (zeroBytesLong)
				{
					// The message is only recorded in memory and is written to disk on the next
					// Save.
					GetInstance().SetSetting("/Settings/Error", "Config.xml was zero bytes long. A new file has been created.");
				}

				if (reloadingConfig)
				{
					Logger.ReloadLoggingLevel();
				}
			}
			catch (System.Exception load_ex)
			{
				Logger.Error("Unexpected error loading (" + config_filename + "): " + load_ex.ToString());
				doc = null;
			}
		}

		public bool IsFirstRun()
		{
			return isFirstRun;
		}

		public string GetDataDirectory()
		{
			return dataDirectory;
		}

		public string GetUserDataDirectory()
		{
			return userDataDirectory;
		}

		/// <summary>
		/// The constructor overwrites dataDirectory, so a value set before the instance exists is
		/// lost. The skin folder is not rebuilt from the new value.
		/// </summary>
		public static void SetDataDirectory(string directory)
		{
			if (!directory.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				directory += Path.DirectorySeparatorChar;
			}
			dataDirectory = directory;
		}

		public static void SetRegistryRoot(string keyName)
		{
			registryRoot = keyName;
		}

		/// <summary>
		/// Adds the trailing separator as the constructor does. Like SetDataDirectory, this is
		/// overwritten if called before the instance exists.
		/// </summary>
		public static void SetInstallDirectory(string directory)
		{
			if (!directory.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				directory += Path.DirectorySeparatorChar;
			}
			installDirectory = directory;
		}

		public static void SetDatabaseFilename(string databaseFileName)
		{
			dbFileName = databaseFileName;
		}

		public string GetDatabaseFilename()
		{
			return dbFileName;
		}

		/// <summary>
		/// Builds an XPath string literal for any text. Text such as a"b has no apostrophe and
		/// becomes 'a"b'. Text with both quote kinds, such as it's "x", becomes concat("it's ",
		/// '"', "x", '"', "").
		/// </summary>
		public static string XPathLiteral(string value)
		{
			if (!value.Contains("\""))
				return "\"" + value + "\"";
			if (!value.Contains("'"))
				return "'" + value + "'";
			return "concat(\"" + value.Replace("\"", "\", '\"', \"") + "\")";
		}

		public string GetInstallDirectory()
		{
			return installDirectory;
		}

		public string GetSetting(string xpath, string defaultValue)
		{
			// This check runs before any reload check. It forces "false" only if /MVPMode is
			// already in the cache with the value "true", for example after SetOverride.
			if (xpath == "/Settings/General/EnableAnimation")
			{
				// is MVP mode?
				if (settingsCache.ContainsKey("/MVPMode"))
				{
					bool isMVP = (string)settingsCache["/MVPMode"] == "true";
					if (isMVP)
					{
						return "false";
					}
				}
			}


			CheckForConfigUpdate();
			if (settingsCache.Contains(xpath))
			{
				return (string)settingsCache[xpath];
			}
			else
			{
				string result = defaultValue;
				// A missing node caches the default, so a later call for the same XPath with a
				// different default still returns the first default until Reload.
				XmlNode node = doc.SelectSingleNode(xpath);
				if (node != null)
				{
					result = node.InnerText;
				}
				settingsCache[xpath] = result;
				return result;
			}
		}

		public int GetSetting(string xpath, int defaultValue)
		{
			int returnValue = defaultValue;
			try
			{
				// The default is formatted with the current culture, and any parse failure, such
				// as "abc", is logged and returns the default.
				string settingValue = GetSetting(xpath, defaultValue.ToString());
				returnValue = Int32.Parse(settingValue);
			}
			catch (System.Exception e)
			{
				Logger.Error("Unexpected error parsing int setting: " + e.ToString());
				return defaultValue;
			}
			return returnValue;
		}

		public float GetSetting(string xpath, float defaultValue)
		{
			float returnValue = defaultValue;
			try
			{
				// Uses the invariant culture in both directions, so "1.5" parses the same whatever
				// the machine's decimal separator is.
				string settingValue = GetSetting(xpath, defaultValue.ToString(NumberFormatInfo.InvariantInfo));
				returnValue = float.Parse(settingValue, NumberFormatInfo.InvariantInfo);
			}
			catch (System.Exception e)
			{
				Logger.Error("Unexpected error parsing int setting: " + e.ToString());
				return defaultValue;
			}
			return returnValue;
		}

		public bool GetSetting(string xpath, bool defaultValue)
		{
			bool returnValue = defaultValue;
			try
			{
				string settingValue = GetSetting(xpath, defaultValue.ToString());
				// Only the exact strings "true" and "false" count. A missing node caches
				// bool.ToString(), which gives "True" or "False", and neither matches, so the
				// default is returned. "TRUE" in the XML likewise gives the default.
				if (settingValue == "true")
				{
					returnValue = true;
				}
				else if (settingValue == "false")
				{
					returnValue = false;
				}
				else
				{
					returnValue = defaultValue;
				}
			}
			catch (System.Exception e)
			{
				Logger.Error("Unexpected error parsing int setting: " + e.ToString());
				return defaultValue;
			}
			return returnValue;
		}

		public void Save()
		{
			// The lock only stops Save calls on this instance from running at the same time. Any
			// failure is swallowed, so callers cannot tell if the write happened.
			lock (this)
			{
				try
				{
					string config_filename = GetUserDataDirectory() + "config.xml";

					// Write .new file then atomically move into new position, deleting old file
					if (System.IO.File.Exists(config_filename + ".new"))
					{
						System.IO.File.Delete(config_filename + ".new");
					}

					doc.Save(config_filename + ".new");

					if (System.IO.File.Exists(config_filename + ".old"))
					{
						System.IO.File.Delete(config_filename + ".old");
					}

					// The current file is kept as ".old" as ".new" takes its place in one step, so
					// another process sharing the folder never finds config.xml missing (it would
					// copy the master file over it).
					System.IO.File.Replace(config_filename + ".new", config_filename, config_filename + ".old");
					// Its own write is no change from outside: CheckForConfigUpdate must not reload it.
					lastFileWriteTime = new FileInfo(config_filename).LastWriteTimeUtc;
				}
				catch (System.Exception)
				{
				}
			}
		}

		/// <summary>
		/// Removing the entry makes the next GetSetting for that XPath read the document again.
		/// </summary>
		public void RemoveOverride(string xpath)
		{
			if (settingsCache.ContainsKey(xpath))
			{
				settingsCache.Remove(xpath);
			}
		}

		/// <summary>
		/// Changes only the cache, so the value is never saved and disappears at the next Reload. A
		/// "/settings/skin" path in any case also moves the skin folder; for example, "Blue" gives
		/// data\skin\Blue\.
		/// </summary>
		public void SetOverride(string xpath, string settingValue)
		{
			settingsCache[xpath] = settingValue;

			if (xpath.ToLower() == "/settings/skin")
			{
				skinDirectory = dataDirectory + @"skin\" + settingValue + @"\";
			}
		}

		public void SetSetting(string xpath, string settingValue)
		{
			// Only an existing node is changed. An XPath that matches nothing stores the value
			// only in the cache, so Save does not write it.
			XmlNode node = doc.SelectSingleNode(xpath);
			if (node != null)
			{
				node.InnerText = settingValue;
			}
			settingsCache[xpath] = settingValue;
		}

		public void SetSetting(string xpath, bool settingValue)
		{
			if (settingValue)
			{
				SetSetting(xpath, "true");
			}
			else
			{
				SetSetting(xpath, "false");
			}
		}

		/// <summary>
		/// Returns live nodes of the document. Edits to them are saved by Save but skip the cache,
		/// so values already cached stay as they were until Reload.
		/// </summary>
		public XmlNode GetSettingsNode(string xpath)
		{
			CheckForConfigUpdate();
			return doc.SelectSingleNode(xpath);
		}

		public XmlNodeList GetSettingsNodes(string xpath)
		{
			CheckForConfigUpdate();
			return doc.SelectNodes(xpath);
		}

		/// <summary>
		/// Writes a trimmed copy of the data folder's config.xml that holds only the used settings,
		/// and returns its path, or null when none were recorded. It works line by line on text,
		/// not on the XML tree.
		/// </summary>
		public string LogUsedSettings()
		{
			if (usedSettings.Count > 0)
			{
				Logger.Debug("Used Settings:");
				// Sorting groups settings that share a parent element, so each group's opening and
				// closing lines are written once.
				usedSettings.Sort();

				string[] lines = System.IO.File.ReadAllLines(GetDataDirectory() + "config.xml");
				string trimmedFilename = GetDataDirectory() + "Config-master-dont-edit-trimmed.xml";
				StreamWriter trimmedSettings = System.IO.File.CreateText(trimmedFilename);
				trimmedSettings.WriteLine("<Settings>");

				List<string> completedSettings = new List<string>();
				string currentBucket = "";
				foreach (string usedSetting in usedSettings)
				{
					if (!completedSettings.Contains(usedSetting))
					{
						completedSettings.Add(usedSetting);
						Logger.Debug(usedSetting);

						string[] tokens = usedSetting.Split('/');

						// The group is the second-to-last path segment; for example,
						// /Settings/General/EnableAnimation splits into "", "Settings", "General"
						// and "EnableAnimation", which gives "General". A group of "Settings" is
						// swapped for a fixed name.
						string newBucket = tokens[tokens.Length - 2];
						if (newBucket == "Settings")
						{
							newBucket = "sdsdsd";
						}

						if (newBucket != currentBucket)
						{
							foreach (string line in lines)
							{
								if (line.Contains("</" + currentBucket + ">"))
								{
									trimmedSettings.WriteLine(line);
									break;
								}
							}

							foreach (string line in lines)
							{
								if (line.Contains("<" + newBucket + ">"))
								{
									trimmedSettings.WriteLine(line);
									break;
								}
							}
							currentBucket = newBucket;
						}

						string settingName = usedSetting.Substring(usedSetting.LastIndexOf('/') + 1);

						// Only the first line that contains the setting's opening tag is copied.
						foreach (string line in lines)
						{
							if (line.Contains("<" + settingName + ">"))
							{
								trimmedSettings.WriteLine(line);
								break;
							}
						}
					}
				}

				// Closes the last open group before the root closing tag is written.
				foreach (string line in lines)
				{
					if (line.Contains("</" + currentBucket + ">"))
					{
						trimmedSettings.WriteLine(line);
						break;
					}
				}

				trimmedSettings.WriteLine("</Settings>");
				trimmedSettings.Close();
				return trimmedFilename;
			}
			return null;
		}

		public XmlDocument GetBackingDocument()
		{
			return doc;
		}

		public T GetSetting<T>(string xpath, T defaultValue)
		{
			object value;
			// Picks an overload by the default value's runtime type. Any other type goes to the
			// string overload, so a double default there throws InvalidCastException.
			switch (defaultValue)
			{
				case bool b: value = GetSetting(xpath, b); break;
				case int i: value = GetSetting(xpath, i); break;
				case float f: value = GetSetting(xpath, f); break;
				default: value = GetSetting(xpath, (string)(object)defaultValue); break;
			}
			return (T)value;
		}

		/// <summary>
		/// The skin folder: data/skin/Default/ unless the /Settings/Skin override names another.
		/// </summary>
		public string GetSkinDirectory()
		{
			return skinDirectory.Replace('\\', Path.DirectorySeparatorChar);
		}

		public void ReloadWebTempDirectory()
		{
			// Re-creates web/temp if it was deleted while the program runs.
			EnsureExists(userDataDirectory + "web" + Path.DirectorySeparatorChar + "temp");
		}

		public void SetSetting(string xpath, int settingValue)
		{
			SetSetting(xpath, settingValue.ToString());
		}

		public string GetCountryName()
		{
			string name = CultureInfo.CurrentCulture.EnglishName;
			// Takes the text between the first "(" and the last ")". For example, "English (United
			// States)" gives "United States".
			return name.Substring(name.IndexOf('(') + 1, name.LastIndexOf(')') - name.IndexOf('(') - 1);
		}
	}
}
