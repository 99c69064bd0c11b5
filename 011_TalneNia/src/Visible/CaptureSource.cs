/*
 * Maps rows of CAPTURE_SOURCE to objects whose recorder is rebuilt by reflection from the stored
 * type name. Loading reads the rows, frees the connection, then creates each recorder and has it
 * read its settings by the source's oid; saving inserts or updates the row, takes the new
 * identity, then has the recorder save under it. UpdateDevices matches resource identifiers of
 * discovered recorders against stored sources to add sources and flip Present, and Delete clears
 * recorder tables before the source row and its mappings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using NorveRix;

namespace TalneNia.Visible
{
	/// <summary>
	/// A capture device the engine records from: a row of CAPTURE_SOURCE. The recorder behind it
	/// is created from the stored recorder type and configured by its own table
	/// (IRecorder.LoadConfiguration / SaveConfiguration).
	/// </summary>
	public class CaptureSource
	{
		/// <summary>
		/// Zero or less means not yet stored: Save inserts and then sets it from the new identity.
		/// </summary>
		public int OID { get; set; }
		public string Name { get; set; } = "";
		public string SourceType { get; set; } = "";
		public bool Enabled { get; set; } = true;
		public bool Present { get; set; } = true;
		public int Priority { get; set; }
		public IRecorder Recorder { get; set; }

		/// <summary>
		/// Full type name, which Load passes to this assembly's GetType; a stored name that no
		/// longer resolves leaves the source without a recorder.
		/// </summary>
		private string recorderType = "";

		private CaptureSource()
		{
		}

		public CaptureSource(string name, IRecorder recorder)
		{
			Name = name;
			Recorder = recorder;
			recorderType = recorder.GetType().FullName;
			SourceType = GetSourceType(recorder);
		}

		private static string GetSourceType(IRecorder recorder)
		{
			if (recorder is IPTVRecorder)
				return "IPTV";
			if (recorder is ExtrasRecorder)
				return "EXTRA";
			if (recorder is LocalRecorder)
				return (recorder as LocalRecorder).GetDeviceStandard();
			if (recorder is SATIPRecorder)
				return (recorder as SATIPRecorder).GetDeviceStandard();
			// Fallback strips "Recorder" and upper-cases the rest, so HDHomeRunRecorder gives
			// "HDHOMERUN".
			return recorder.GetType().Name.Replace("Recorder", "").ToUpper();
		}

		/// <summary>
		/// Enabled and present, and the recording's channel has a mapping on this source.
		/// </summary>
		public bool CanRecord(ScheduledRecording recording)
		{
			if (!Enabled || !Present || Recorder == null)
				return false;
			Channel channel = Channel.LoadByOID(recording.ChannelOID);
			return channel != null && channel.GetChannelMapping(OID) != null;
		}

		public void Save()
		{
			DatabaseHelper db = DatabaseHelper.GetInstance();
			DbConnection conn = db.GetConnection();
			try
			{
				string sql = "insert into CAPTURE_SOURCE (name, enabled, present, source_type, recorder_type, priority) values (@name, @enabled, @present, @source_type, @recorder_type, @priority)";
				if (OID > 0)
					sql = "update CAPTURE_SOURCE set name=@name, enabled=@enabled, present=@present, source_type=@source_type, recorder_type=@recorder_type, priority=@priority where oid=@oid";
				DbCommand cmd = db.CreateCommand(conn, sql);
				AddParameter(db, cmd, "@name", DbType.String, Name);
				// Flags are stored as "Y" or "N"; Load reads anything but "Y" as false.
				AddParameter(db, cmd, "@enabled", DbType.String, Enabled ? "Y" : "N");
				AddParameter(db, cmd, "@present", DbType.String, Present ? "Y" : "N");
				AddParameter(db, cmd, "@source_type", DbType.String, SourceType);
				AddParameter(db, cmd, "@recorder_type", DbType.String, recorderType);
				AddParameter(db, cmd, "@priority", DbType.Int32, Priority);
				AddParameter(db, cmd, "@oid", DbType.Int32, OID);
				cmd.ExecuteNonQuery();
				if (OID <= 0)
					OID = Convert.ToInt32(db.GetNewIdentity(conn));
				if (Recorder != null)
					Recorder.SaveConfiguration(conn, OID);
			}
			finally
			{
				// Errors reach the caller once the connection is freed; unlike Load, Save does not
				// log and swallow them.
				db.FreeConnection(conn);
			}
		}

		/// <summary>
		/// Removes the source, its recorder settings and its channel mappings (channels left with
		/// no mapping go too).
		/// </summary>
		public void Delete()
		{
			DatabaseHelper db = DatabaseHelper.GetInstance();
			DbConnection conn = db.GetConnection();
			try
			{
				// Rows for this source are removed from every recorder table, whatever its
				// recorder type, before the CAPTURE_SOURCE row itself.
				foreach (string table in new string[] { "IPTV_RECORDER", "EXTRA_RECORDER", "HDHOMERUN_RECORDER", "SATIP_RECORDER", "DIGITAL_RECORDER", "DIGITAL_RECORDER_LNB", "ANALOG_RECORDER", "HDPVR_RECORDER" })
				{
					DbCommand del = db.CreateCommand(conn, "delete from " + table + " where capture_source_oid=@oid");
					AddParameter(db, del, "@oid", DbType.Int32, OID);
					del.ExecuteNonQuery();
				}
				DbCommand cmd = db.CreateCommand(conn, "delete from CAPTURE_SOURCE where oid=@oid");
				AddParameter(db, cmd, "@oid", DbType.Int32, OID);
				cmd.ExecuteNonQuery();
			}
			finally
			{
				db.FreeConnection(conn);
			}
			// Runs after the connection is freed, and only when every delete above succeeded,
			// since an exception skips it.
			Channel.DeleteAllMappings(OID);
		}

		internal static void AddParameter(DatabaseHelper db, DbCommand cmd, string name, DbType type, object value)
		{
			DbParameter p = db.GetDatabaseParameter(name, type);
			// A null value becomes DBNull.Value, which ADO.NET needs in order to send SQL NULL.
			p.Value = value ?? DBNull.Value;
			cmd.Parameters.Add(p);
		}

		/// <summary>
		/// Every capture source, by priority (a lower number first), each with its recorder loaded.
		/// </summary>
		public static List<CaptureSource> LoadAll()
		{
			return Load(0);
		}

		public static CaptureSource LoadByOID(int oid)
		{
			List<CaptureSource> found = Load(oid);
			// Passing 0 takes the unfiltered query, so it gives the first source by priority.
			return found.Count > 0 ? found[0] : null;
		}

		private static List<CaptureSource> Load(int oid)
		{
			List<CaptureSource> result = new List<CaptureSource>();
			DatabaseHelper db = DatabaseHelper.GetInstance();
			DbConnection conn = db.GetConnection();
			try
			{
				DbCommand cmd = db.CreateCommand(conn, "select * from CAPTURE_SOURCE" + (oid != 0 ? " where oid=@oid" : "") + " order by priority, oid");
				AddParameter(db, cmd, "@oid", DbType.Int32, oid);
				DbDataReader reader = cmd.ExecuteReader();
				while (reader.Read())
				{
					CaptureSource source = new CaptureSource();
					source.OID = reader.GetInt32(reader.GetOrdinal("oid"));
					source.Name = reader.GetString(reader.GetOrdinal("name"));
					source.Enabled = reader.GetString(reader.GetOrdinal("enabled")) == "Y";
					source.Present = reader.GetString(reader.GetOrdinal("present")) == "Y";
					source.SourceType = reader.GetString(reader.GetOrdinal("source_type"));
					source.recorderType = reader.GetString(reader.GetOrdinal("recorder_type"));
					source.Priority = reader.GetInt32(reader.GetOrdinal("priority"));
					result.Add(source);
				}
				reader.Close();
			}
			catch (Exception e)
			{
				// A failure mid-read is logged and the rows read before it are still returned, so
				// callers get a short or empty list instead of an exception.
				Logger.Error("Unexpected error loading capture sources: " + e.ToString());
			}
			db.FreeConnection(conn);

			// The recorders read their own tables, so they are configured once the reader is closed.
			foreach (CaptureSource source in result)
			{
				try
				{
					// Assembly.GetType gives null, not an exception, for a name it cannot resolve.
					Type type = typeof(CaptureSource).Assembly.GetType(source.recorderType);
					if (type == null)
					{
						Logger.Warn("Capture source " + source.Name + ": no recorder type " + source.recorderType);
						continue;
					}
					// Recorder is set before LoadConfiguration, so a source whose configuration
					// throws keeps the recorder as far as it got.
					source.Recorder = (IRecorder)Activator.CreateInstance(type);
					source.Recorder.LoadConfiguration(source.OID);
				}
				catch (Exception e)
				{
					Logger.Error("Unable to load the recorder of capture source " + source.Name + ": " + e.ToString());
				}
			}
			return result;
		}

		/// <summary>
		/// Adds a capture source for each device found that has none, and marks sources present or
		/// missing. IPTV, SAT>IP and Extend sources (a server the user names) need no discovery
		/// and are always present.
		/// </summary>
		public static void UpdateDevices()
		{
			List<CaptureSource> existing = LoadAll();
			List<IRecorder> found = new List<IRecorder>();
			try
			{
				// Extras and local tuners are guarded; an exception from the IPTV or HDHomeRun
				// lookup reaches the caller.
				found.AddRange(ExtrasRecorder.GetPresentDevices());
			}
			catch (Exception e)
			{
				Logger.Error("Unable to look for extras: " + e.ToString());
			}
			found.AddRange(IPTVRecorder.GetPresentDevices());
			found.AddRange(HDHomeRunRecorder.GetPresentDevices());
			try
			{
				found.AddRange(LocalRecorder.GetPresentDevices());
			}
			catch (Exception e)
			{
				Logger.Error("Unable to look for local tuners: " + e.Message);
			}

			List<string> foundIdentifiers = new List<string>();
			foreach (IRecorder recorder in found)
			{
				string identifier = recorder.GetResourceIdentifier();
				foundIdentifiers.Add(identifier);
				bool known = false;
				foreach (CaptureSource source in existing)
				{
					if (source.Recorder != null && source.Recorder.GetResourceIdentifier() == identifier)
						known = true;
				}
				if (!known)
				{
					// Any recorder not of the three named kinds gets the name "IPTV".
					string name = recorder is ExtrasRecorder ? (recorder as ExtrasRecorder).GetDescription() : recorder is HDHomeRunRecorder ? (recorder as HDHomeRunRecorder).GetDescription() : recorder is LocalRecorder ? (recorder as LocalRecorder).GetDescription() : "IPTV";
					Logger.Info("New capture source: " + name);
					// Saved at once with Present true; existing is not reloaded, so the loop below
					// covers only sources stored before this call.
					new CaptureSource(name, recorder).Save();
				}
			}

			foreach (CaptureSource source in existing)
			{
				// A source with no loaded recorder is never present, because every test here needs
				// one.
				bool present = source.Recorder is IPTVRecorder || source.Recorder is SATIPRecorder || source.Recorder is ExtendRecorder || (source.Recorder != null && foundIdentifiers.Contains(source.Recorder.GetResourceIdentifier()));
				// Saved only on a change, so an unchanged source costs no write.
				if (present != source.Present)
				{
					source.Present = present;
					source.Save();
				}
			}
		}

		public static bool HasAnalogCaptureSource()
		{
			// Each call loads all sources and builds their recorders; disabled and missing sources
			// count too.
			foreach (CaptureSource source in LoadAll())
			{
				if (source.SourceType == "ANALOG" || source.SourceType == "HDPVR")
					return true;
			}
			return false;
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
