/*
 * Keeps resume points for media files in the PLAYBACK_POSITION table, which holds the position,
 * duration and last-watched time for each stored file name. Each database method takes its own
 * connection from DatabaseHelper and logs errors instead of throwing them.
 * RefreshPlaybackPositionCache fills a static in-memory map that GetCachedPlaybackPosition reads,
 * and both use one lock; the other lookups query the table directly. StorePlaybackPosition first
 * deletes any row for the file, then writes a fresh row named by the bare file name when the
 * position is positive. Names that begin with "http" in any case are neither stored nor looked up.
 */
using System;
using System.IO;
using System.Collections.Generic;

using System.Data;
using System.Data.Common;
using System.Net.Sockets;
using System.Text;

using NorveRix;

namespace TalneNia
{
  /// <summary>
  /// Class to handle playback positions
  /// </summary>
  public class PlaybackPositionHelper
  {
    /// <summary>
    /// The string serves only as the monitor object shared by cache refresh and cache lookup.
    /// </summary>
    static private string locker = "lock";
    /// <summary>
    /// Maps a stored file name to (position, duration). Refresh only adds or overwrites keys and
    /// never removes them, so a row deleted from the table stays cached.
    /// </summary>
    static private Dictionary<string, Tuple<int, int>> cached = new Dictionary<string, Tuple<int, int>>();

    public static void RefreshPlaybackPositionCache()
    {
      lock (locker)
      {
        DatabaseHelper dbExecute = DatabaseHelper.GetInstance();
        DbConnection conn = dbExecute.GetConnection();

        try
        {
          DbCommand cmd = conn.CreateCommand();
          cmd.CommandText = "SELECT filename, position, duration FROM PLAYBACK_POSITION";
          DbDataReader dataReader = cmd.ExecuteReader();
          while (dataReader.Read())
          {
            String filename = dataReader.GetString(0);
            int position = dataReader.GetInt32(1);
            int duration = dataReader.GetInt32(2);
            // The position is clamped so it never exceeds the duration: position 500 with duration
            // 400 is cached as 400.
            if (position > duration)
              position = duration;

            cached[filename] = new Tuple<int, int>(position, duration);
          }
          dataReader.Close();
        }
        catch (Exception ex)
        {
          Logger.Error("Unexpected error reading PLAYBACK_POSITION cache: " + ex.ToString());
        }
        // This runs after the catch, so the connection is handed back even when the read failed.
        dbExecute.FreeConnection(conn);
      }
    }

    public static int GetCachedPlaybackPosition(string filename, out int duration)
    {
      duration = 0;

      lock (locker)
      {
        try
        {
          // The path is stripped before lookup, so "/rec/show.ts" finds a row stored as "show.ts"
          // but not one stored under a full path.
          String lookup = System.IO.Path.GetFileName(filename);

          if (cached.ContainsKey(lookup))
          {
            int position = cached[lookup].Item1;
            duration = cached[lookup].Item2;
            return position;
          }
        }
        catch (Exception e)
        {
          Logger.Error(e.ToString());
        }
      }
      // On a miss or an error, both the position and the duration come back as 0.
      return 0;
    }

    /// <summary>
    /// Returns file names watched within the last 90 days, keyed by last-watched time. The
    /// SortedDictionary orders its keys ascending, so the descending order of the query is lost.
    /// When two rows share a timestamp, the row read last overwrites the other.
    /// </summary>
    public static SortedDictionary<DateTime, string> GetRecentPartWatchedPlaybackPositions()
    {
      SortedDictionary<DateTime, string> positions = new SortedDictionary<DateTime, string>();

      DatabaseHelper dbExecute = DatabaseHelper.GetInstance();
      DbConnection conn = dbExecute.GetConnection();

      try
      {
        DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM PLAYBACK_POSITION order by last_watched desc";
        DbDataReader dataReader = cmd.ExecuteReader();
        while (dataReader.Read())
        {
          String filename = dataReader.GetString(dataReader.GetOrdinal("filename"));
          DateTime last_watched = dataReader.GetDateTime(dataReader.GetOrdinal("last_watched"));

          if (last_watched > DateTime.Now.AddDays(-90))
          {
            positions[last_watched] = filename;
          }
        }
        dataReader.Close();
      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error reading PLAYBACK_POSITION: " + ex.ToString());
      }
      dbExecute.FreeConnection(conn);

      return positions;
    }

    public static int GetPlaybackPosition(string filename, out int duration)
    {
      duration = 0;
      int position = 0;

      // Don't store HTTP
      if (filename.ToLower().StartsWith("http"))
        return position;

      Logger.Verbose("PlaybackPositionHelper.GetPlaybackPosition(" + filename + ")");

      DatabaseHelper dbExecute = DatabaseHelper.GetInstance();
      DbConnection conn = dbExecute.GetConnection();

      try
      {
        // The leading % in the LIKE pattern matches any stored name ending in the bare file name,
        // so rows saved under a full path or under the bare name are both found; only the first
        // match is used.
        String longLookup = "%" + System.IO.Path.GetFileName(filename);
        DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM PLAYBACK_POSITION where filename like @filename";
        cmd.Parameters.Add(dbExecute.GetDatabaseParameter("@filename", System.Data.DbType.String));
        cmd.Parameters[0].Value = longLookup;
        cmd.Parameters[0].Size = longLookup.Length;
        cmd.Parameters[0].DbType = System.Data.DbType.String;
        DbDataReader dataReader = cmd.ExecuteReader();
        if (dataReader.Read())
        {
          position = dataReader.GetInt32(dataReader.GetOrdinal("position"));
          duration = dataReader.GetInt32(dataReader.GetOrdinal("duration"));
        }
        dataReader.Close();

        // Here the duration is raised to the position, the opposite of the cache's clamp: position
        // 500 with duration 400 returns 500 and sets duration to 500.
        if (duration < position)
          duration = position;
      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error reading PLAYBACK_POSITION: " + ex.ToString());
      }
      dbExecute.FreeConnection(conn);

      return position;
    }


    /// <summary>
    /// Returns DateTime.MinValue for "http" names, for files with no row and after a read error.
    /// </summary>
    public static DateTime GetLastPlaybackDate(string filename)
    {
      DateTime last_watched = DateTime.MinValue;

      // Don't store HTTP
      if (filename.ToLower().StartsWith("http"))
        return last_watched;

      Logger.Debug("PlaybackPositionHelper.GetLastPlaybackDate(" + filename + ")");

      DatabaseHelper dbExecute = DatabaseHelper.GetInstance();
      DbConnection conn = dbExecute.GetConnection();

      try
      {
        String longLookup = "%" + System.IO.Path.GetFileName(filename);
        DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM PLAYBACK_POSITION where filename like @filename";
        cmd.Parameters.Add(dbExecute.GetDatabaseParameter("@filename", System.Data.DbType.String));
        cmd.Parameters[0].Value = longLookup;
        cmd.Parameters[0].Size = longLookup.Length;
        cmd.Parameters[0].DbType = System.Data.DbType.String;
        DbDataReader dataReader = cmd.ExecuteReader();
        if (dataReader.Read())
        {
          last_watched = dataReader.GetDateTime(dataReader.GetOrdinal("last_watched"));
        }
        dataReader.Close();
      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error reading PLAYBACK_POSITION: " + ex.ToString());
      }
      dbExecute.FreeConnection(conn);

      return last_watched;
    }

    /// <summary>
    /// Deletes the row stored under the exact string given and then the row stored under the bare
    /// file name, so either form of the key is cleared.
    /// </summary>
    public static void DeletePlaybackPosition(string filename)
    {
      Logger.Debug("PlaybackPositionHelper.DeletePlaybackPosition(" + filename + ")");

      DatabaseHelper dbExecute = DatabaseHelper.GetInstance();
      DbConnection conn = dbExecute.GetConnection();

      try
      {
        DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM PLAYBACK_POSITION where filename=@filename";
        cmd.Parameters.Add(dbExecute.GetDatabaseParameter("@filename", System.Data.DbType.String));
        cmd.Parameters[0].Value = filename;
        cmd.Parameters[0].Size = filename.Length;
        cmd.Parameters[0].DbType = System.Data.DbType.String;
        cmd.ExecuteNonQuery();
      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error deleting PLAYBACK_POSITION: " + ex.ToString());
      }

      try
      {
        // The second pass uses the name without its directory, the form that StorePlaybackPosition
        // writes.
        filename = System.IO.Path.GetFileName(filename);
        DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM PLAYBACK_POSITION where filename=@filename";
        cmd.Parameters.Add(dbExecute.GetDatabaseParameter("@filename", System.Data.DbType.String));
        cmd.Parameters[0].Value = filename;
        cmd.Parameters[0].Size = filename.Length;
        cmd.Parameters[0].DbType = System.Data.DbType.String;
        cmd.ExecuteNonQuery();
      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error deleting PLAYBACK_POSITION: " + ex.ToString());
      }

      conn.Close();
    }

    /// <summary>
    /// A position of 0 or less only deletes the existing resume point, which is how a file is
    /// marked as watched from the start.
    /// </summary>
    public static void StorePlaybackPosition(string filename, int lastKnownPosition, int duration, bool quiet = false)
    {
      // Don't store HTTP
      if (filename.ToLower().StartsWith("http"))
        return;

      String originalFilename = filename;
      filename = System.IO.Path.GetFileName(filename);
      if (!quiet)
        Logger.Verbose("PlaybackPositionHelper.StorePlaybackPosition(" + filename + ", " + lastKnownPosition + ", " + duration + ")");

      DatabaseHelper dbExecute = DatabaseHelper.GetInstance();
      DbConnection conn = dbExecute.GetConnection();

      try
      {
        int prev_oid = -1;

        try
        {
          // The old row is cleared first, so the select below normally finds nothing and the
          // insert branch runs; the update branch is reached only if a row survives the delete.
          DeletePlaybackPosition(originalFilename);
        }
        catch ( Exception ex)
        {
          Logger.Error("Unexpected error deleting PLAYBACK_POSITION: " + ex.ToString());
        }

        if (lastKnownPosition > 0)
        {
          DbCommand cmd = conn.CreateCommand();
          cmd.CommandText = "SELECT oid FROM PLAYBACK_POSITION where filename=@filename";
          cmd.Parameters.Add(dbExecute.GetDatabaseParameter("@filename", System.Data.DbType.String));
          cmd.Parameters[0].Value = filename;
          cmd.Parameters[0].Size = filename.Length;
          cmd.Parameters[0].DbType = System.Data.DbType.String;
          object result = cmd.ExecuteScalar();
          if (result != null && !System.Convert.IsDBNull(result))
            prev_oid = System.Convert.ToInt32(result);

          if (prev_oid == -1)
          {
            DbCommand insert_cmd = conn.CreateCommand();
            insert_cmd.CommandText = "insert into PLAYBACK_POSITION (filename, position, duration, last_watched) values (@filename, " + lastKnownPosition + ", " + duration + ", @last_watched)";
            insert_cmd.Parameters.Add(dbExecute.GetDatabaseParameter("@filename", System.Data.DbType.String));
            insert_cmd.Parameters.Add(dbExecute.GetDatabaseParameter("@last_watched", System.Data.DbType.DateTime));
            insert_cmd.Parameters[0].Value = filename;
            insert_cmd.Parameters[0].Size = filename.Length;
            insert_cmd.Parameters[0].DbType = System.Data.DbType.String;
            DateTime dt = DateTime.Now;
            // The timestamp is cut to whole seconds; for example, 10:15:42.731 is stored as
            // 10:15:42.
            insert_cmd.Parameters[1].Value = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
            insert_cmd.Parameters[1].DbType = System.Data.DbType.DateTime;
            insert_cmd.ExecuteNonQuery();
          }
          else
          {
            DbCommand insert_cmd = conn.CreateCommand();
            insert_cmd.CommandText = "update PLAYBACK_POSITION set position=" + lastKnownPosition + ", duration=" + duration + ", last_watched=@last_watched where oid=" + prev_oid;
            insert_cmd.Parameters.Add(dbExecute.GetDatabaseParameter("@last_watched", System.Data.DbType.DateTime));
            DateTime dt = DateTime.Now;
            insert_cmd.Parameters[0].Value = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
            insert_cmd.Parameters[0].DbType = System.Data.DbType.DateTime;
            insert_cmd.ExecuteNonQuery();
          }
          // Listeners are told about the change only when a row was written and quiet is false.
          if( !quiet )
            RecordingServiceProxy.GetInstance().GetExtraInfo("ResumePointsChanged", "");
        }
      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error updating PLAYBACK_POSITION: " + ex.ToString());
      }

      conn.Close();
    }
  }
}
