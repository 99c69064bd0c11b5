/*
 * Runs two separate upgrades, each driven by a shipped template. For the settings, when the stored
 * version string differs from the template's, AddMissing imports every element the template has
 * and config.xml lacks; then the version is set and the file is saved. For the database, the
 * schemas of empty.db3 and of the live database are read from sqlite_master. Missing tables are
 * created first, then missing indexes, and then columns missing from tables that already existed
 * are added. Nothing is removed or altered, and errors are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Xml;
using NorveRix;

namespace TalneNia
{
	/// <summary>
	/// Brings the settings and the database of an older install up to this version.
	/// </summary>
	public class UpdateManager
	{
		/// <summary>
		/// Only static members are used; the private constructor prevents instances.
		/// </summary>
		private UpdateManager()
		{
		}

		/// <summary>
		/// Walks the template in step with the user document and matches elements by name, taking
		/// the first user child of that name. A missing element is imported deeply, so a whole
		/// missing section arrives with its children. An existing element is entered only when its
		/// first child is an element, so setting values the user already has are never overwritten.
		/// Example: template A holding B and C, with user A holding only B, adds C and raises added
		/// to 1.
		/// </summary>
		private static void AddMissing(XmlNode master, XmlNode user, bool logChanges, ref int added)
		{
			foreach (XmlNode child in master.ChildNodes)
			{
				if (child.NodeType != XmlNodeType.Element)
					continue;
				XmlNode existing = user.SelectSingleNode(child.Name);
				if (existing == null)
				{
					// ImportNode is needed because a node of the template document cannot be
					// appended to another document.
					user.AppendChild(user.OwnerDocument.ImportNode(child, true));
					added++;
					if (logChanges)
						Logger.Info("New setting: " + child.Name);
				}
				else if (child.HasChildNodes && child.FirstChild.NodeType == XmlNodeType.Element)
					AddMissing(child, existing, logChanges, ref added);
			}
		}

		/// <summary>
		/// When config.xml is of another version than the shipped template, the settings the
		/// template has and config.xml lacks are added with their defaults, and the version is
		/// moved on. Returns whether an upgrade was done.
		/// </summary>
		public static bool CheckForRequiredUpgrade(bool logChanges = true)
		{
			try
			{
				SettingsHelper settings = SettingsHelper.GetInstance();
				XmlDocument master = new XmlDocument();
				master.Load(settings.GetDataDirectory() + "Config-master-dont-edit.xml");
				string masterVersion = master.SelectSingleNode("/Settings/Version/CurrentVersion").InnerText;
				// This is an exact string comparison, so any difference, older or newer, triggers
				// the merge; a config without a version counts as 0.0.0.
				if (settings.GetSetting("/Settings/Version/CurrentVersion", "0.0.0") == masterVersion)
					return false;

				int added = 0;
				AddMissing(master.DocumentElement, settings.GetBackingDocument().DocumentElement, logChanges, ref added);
				// Set only after the merge; if an exception comes first, Save is not reached and
				// the file on disk keeps its old version.
				settings.SetSetting("/Settings/Version/CurrentVersion", masterVersion);
				settings.Save();
				Logger.Info("Settings upgraded to version " + masterVersion + " (" + added + " new settings)");
				return true;
			}
			catch (Exception ex)
			{
				Logger.Error("Unable to upgrade the settings: " + ex.ToString());
			}
			return false;
		}

		/// <summary>
		/// Maps each table and index name to its CREATE statement. Rows with null sql, such as
		/// SQLite's automatic indexes for UNIQUE and PRIMARY KEY constraints, are left out, because
		/// they come with their tables.
		/// </summary>
		private static Dictionary<string, string> GetTables(DbConnection conn)
		{
			Dictionary<string, string> tables = new Dictionary<string, string>();
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandText = "select name, sql from sqlite_master where type in ('table', 'index') and sql is not null";
			using (DbDataReader reader = cmd.ExecuteReader())
			{
				while (reader.Read())
					tables[reader.GetString(0)] = reader.GetString(1);
			}
			return tables;
		}

		private static List<string[]> GetColumns(DbConnection conn, string table)
		{
			List<string[]> columns = new List<string[]>();
			DbCommand cmd = conn.CreateCommand();
			cmd.CommandText = "pragma table_info(\"" + table.Replace("\"", "") + "\")";
			using (DbDataReader reader = cmd.ExecuteReader())
			{
				while (reader.Read())
				{
					string name = reader.GetString(reader.GetOrdinal("name"));
					string type = reader.GetString(reader.GetOrdinal("type"));
					bool notNull = reader.GetInt32(reader.GetOrdinal("notnull")) == 1;
					int d = reader.GetOrdinal("dflt_value");
					string defaultValue = reader.IsDBNull(d) ? null : reader.GetString(d);
					// The declaration is the type plus NOT NULL only when a default exists,
					// because SQLite's ADD COLUMN refuses NOT NULL without a non-null default;
					// dflt_value is already SQL text. Example: type INTEGER, notnull 1 and default
					// 0 give INTEGER NOT NULL DEFAULT 0.
					columns.Add(new string[] { name, type + (notNull && defaultValue != null ? " NOT NULL" : "") + (defaultValue != null ? " DEFAULT " + defaultValue : "") });
				}
			}
			return columns;
		}

		/// <summary>
		/// The database gets the tables, indexes and columns the shipped template (empty.db3)
		/// has and it lacks.
		/// </summary>
		public static void DoDatabaseUpdates()
		{
			string template = SettingsHelper.GetInstance().GetDataDirectory() + "empty.db3";
			if (!File.Exists(template))
			{
				Logger.Warn("No database template " + template);
				return;
			}
			DatabaseHelper db = DatabaseHelper.GetInstance();
			DbConnection conn = db.GetConnection();
			try
			{
				using (Microsoft.Data.Sqlite.SqliteConnection templateConn = new Microsoft.Data.Sqlite.SqliteConnection("Filename=" + template + ";Mode=ReadOnly"))
				{
					templateConn.Open();
					Dictionary<string, string> wanted = GetTables(templateConn);
					Dictionary<string, string> present = GetTables(conn);
					// Tables first, so the indexes find theirs.
					foreach (bool tables in new bool[] { true, false })
					{
						foreach (KeyValuePair<string, string> item in wanted)
						{
							// A name already present is skipped whatever its definition. The
							// second condition keeps only tables in the first pass and only
							// indexes in the second.
							if (present.ContainsKey(item.Key) || item.Value.StartsWith("CREATE TABLE", StringComparison.OrdinalIgnoreCase) != tables)
								continue;
							Logger.Info("Database update: creating " + item.Key);
							DbCommand create = conn.CreateCommand();
							create.CommandText = item.Value;
							create.ExecuteNonQuery();
						}
					}
					// present was read before the creates, so only tables that already existed are
					// checked; tables just created already have every column of the template.
					foreach (KeyValuePair<string, string> item in wanted)
					{
						if (!present.ContainsKey(item.Key) || !item.Value.StartsWith("CREATE TABLE", StringComparison.OrdinalIgnoreCase))
							continue;
						// Column names are compared case-insensitively, as SQLite treats them.
						List<string> have = GetColumns(conn, item.Key).ConvertAll(c => c[0].ToLowerInvariant());
						foreach (string[] column in GetColumns(templateConn, item.Key))
						{
							if (have.Contains(column[0].ToLowerInvariant()))
								continue;
							Logger.Info("Database update: adding " + item.Key + "." + column[0]);
							DbCommand alter = conn.CreateCommand();
							// The new column is added after the existing ones.
							alter.CommandText = "alter table " + item.Key + " add column " + column[0] + " " + column[1];
							alter.ExecuteNonQuery();
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Unexpected error updating the database: " + ex.ToString());
			}
			finally
			{
				// The shared connection is handed back even when an update fails.
				db.FreeConnection(conn);
			}
		}
	}
}
