/*
 * Stores an analog capture device's settings as one ANALOG_RECORDER row per capture source, and
 * hands out a scanner for the device. LoadConfiguration reads the row into the inherited device
 * fields and the channel changer command, and also records the capture source OID.
 * SaveConfiguration inserts a row while that OID is still zero and otherwise updates the row for
 * it, so a recorder that has been loaded is later updated rather than inserted.
 */
using System;

using NorveRix;

namespace TalneNia
{
  public class AnalogRecorder : LocalRecorder
  {
    private bool keepDevice = false;
    private int inputSource = 0;
    /// <summary>
    /// Created by GetDeviceScanner on its first call and returned by every later call, so one
    /// recorder has a single scanner.
    /// </summary>
    private TalneNia.Recorders.AnalogScanner scanner = null;
    /// <summary>
    /// Channel changer program and its arguments, kept in changer_exe and changer_args; they stay
    /// empty until a configuration row is loaded.
    /// </summary>
    private String channelChangerExe = "";
    private String channelChangerArgs = "";

    public AnalogRecorder()
      : base()
    {}

    /// <summary>
    /// Sets only the inherited device fields and does not touch oid, so whether a first
    /// SaveConfiguration inserts or updates depends on oid's inherited value.
    /// </summary>
    public AnalogRecorder(String deviceFilter, int deviceInstance, String deviceStandard)
      : base()
    {
      this.deviceFilter = deviceFilter;
      this.deviceInstance = deviceInstance;
      this.deviceStandard = deviceStandard;
    }

    public override IChannelScanner GetDeviceScanner()
    {
      if (this.scanner == null)
        this.scanner = new TalneNia.Recorders.AnalogScanner(this);
      return this.scanner;
    }

    public override void LoadConfiguration(int captureSourceOID)
    {
      // Stored before the query, so for a nonzero OID later saves take the update path even when
      // no row is found.
      this.oid = captureSourceOID;
      DatabaseHelper dbExecute = DatabaseHelper.GetInstance();
      System.Data.Common.DbConnection conn = dbExecute.GetConnection();
      var reader = dbExecute.CreateCommand(conn, "select * from ANALOG_RECORDER where capture_source_oid="+captureSourceOID).ExecuteReader();
      // Only the first matching row is read; when there is none, every field keeps its earlier
      // value.
      if (reader.Read())
      {
        deviceInstance = reader.GetInt32(reader.GetOrdinal("device_instance"));
        channelChangerExe = reader.GetString(reader.GetOrdinal("changer_exe"));
        channelChangerArgs = reader.GetString(reader.GetOrdinal("changer_args"));
        deviceFilter = reader.GetString(reader.GetOrdinal("device_filter"));
      }
      reader.Close();
      dbExecute.FreeConnection(conn);

      // Set after the read whether or not a row was found.
      deviceStandard = "ANALOG";
    }

    public override void SaveConfiguration(System.Data.Common.DbConnection connection, int captureSourceOID)
    {
      DatabaseHelper dbExecute = DatabaseHelper.GetInstance();
      // Zero means nothing has been loaded or written yet; captureSourceOID is used only on this
      // path, while the update keys on the stored oid.
      if (this.oid == 0)
      {
        oid = captureSourceOID;
        
        System.Data.Common.DbCommand cmd = dbExecute.CreateCommand(connection, "insert into ANALOG_RECORDER (capture_source_oid, device_instance, changer_exe, changer_args, device_filter) values ("+this.oid+", "+this.deviceInstance+", @changer_exe, @changer_args, @device_filter)");
       
        cmd.Parameters.Add(dbExecute.GetDatabaseParameter("@changer_exe", System.Data.DbType.String));
        cmd.Parameters.Add(dbExecute.GetDatabaseParameter("@changer_args", System.Data.DbType.String));
        cmd.Parameters.Add(dbExecute.GetDatabaseParameter("@device_filter", System.Data.DbType.String));
        // Parameters are addressed by the order they were added: 0 is changer_exe, 1 is
        // changer_args and 2 is device_filter.
        cmd.Parameters[0].Value = this.channelChangerExe;
        cmd.Parameters[0].DbType = System.Data.DbType.String;
        cmd.Parameters[1].Value = this.channelChangerArgs;
        cmd.Parameters[1].DbType = System.Data.DbType.String;
        cmd.Parameters[2].Value = this.deviceFilter;
        cmd.Parameters[2].DbType = System.Data.DbType.String;

        cmd.ExecuteNonQuery();
      }
      else
      {
        // The update rewrites device_instance as well, so changes after the first insert are kept.
        System.Data.Common.DbCommand cmd = dbExecute.CreateCommand(connection, "update ANALOG_RECORDER set device_instance=@device_instance, changer_exe=@changer_exe, changer_args=@changer_args, device_filter=@device_filter where capture_source_oid=" + oid);
       
        cmd.Parameters.Add(dbExecute.GetDatabaseParameter("@changer_exe", System.Data.DbType.String));
        cmd.Parameters.Add(dbExecute.GetDatabaseParameter("@changer_args", System.Data.DbType.String));
        cmd.Parameters.Add(dbExecute.GetDatabaseParameter("@device_filter", System.Data.DbType.String));
        cmd.Parameters[0].Value = this.channelChangerExe;
        cmd.Parameters[0].DbType = System.Data.DbType.String;
        cmd.Parameters[1].Value = this.channelChangerArgs;
        cmd.Parameters[1].DbType = System.Data.DbType.String;
        cmd.Parameters[2].Value = this.deviceFilter;
        cmd.Parameters[2].DbType = System.Data.DbType.String;
        // Added after the three string parameters, so it sits at index 3.
        cmd.Parameters.Add(dbExecute.GetDatabaseParameter("@device_instance", System.Data.DbType.Int32));
        cmd.Parameters[3].Value = this.deviceInstance;

        cmd.ExecuteNonQuery();
      }
    }
  }
}
