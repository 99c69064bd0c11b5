/*
 * Persists rows of SCHEDULED_RECORDING as plain objects. Save writes every property back in the
 * column order given by Columns, and each loader runs one select through the private Load, which
 * turns rows into objects with FromReader. LoadAll reads all rows, or one channel's, in start time
 * order, then filters them by status in memory with IsActive and IsRecorded. On reading, both
 * times are tagged as UTC, NULL text becomes an empty string, and the colour flags become
 * booleans. A failed read is logged and yields the rows gathered so far, so callers get lists,
 * possibly empty, rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace NorveRix
{
    /// <summary>
    /// One recording, pending, in progress or done: a row of SCHEDULED_RECORDING. Times are UTC.
    /// CachedEventDetails holds EPGEvent.ToString() of the programme recorded.
    /// </summary>
    public class ScheduledRecording : IRecording
    {
        public int OID { get; set; }
        public string Name { get; set; } = "";
        public int ChannelOID { get; set; }
        public string ChannelName { get; set; } = "";
        public int CaptureSourceOID { get; set; }
        public int EventOID { get; set; }
        public int RecurrenceOID { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public int PrePadding { get; set; }
        public int PostPadding { get; set; }
        public int Priority { get; set; }
        public RecordingQuality Quality { get; set; }
        public RecordingStatus Status { get; set; }
        public string Filename { get; set; } = "";
        public string CachedEventDetails { get; set; } = "";
        public string FailureReason { get; set; } = "";
        public string MatchRules { get; set; } = "";
        public long Size { get; set; }
        public bool Red { get; set; }
        public bool Green { get; set; }
        public bool Yellow { get; set; }
        public bool Blue { get; set; }

        /// <summary>
        /// Length in seconds from StartTime to EndTime.
        /// </summary>
        public double Duration
        {
            // Padding is not included, and the result is negative when EndTime is before
            // StartTime; 20:00 to 21:30 gives 5400.
            get { return (EndTime - StartTime).TotalSeconds; }
        }

        private const string Columns = "name, channel_oid, channel_name, capture_source_oid, event_oid, recurrence_oid, start_time, end_time, " +
            "pre_padding, post_padding, priority, quality, status, filename, event_details, failure_reason, match_rules, size, red, green, yellow, blue";

        /// <summary>
        /// Inserts the recording (OID 0 or less) and sets its OID, or updates the stored row.
        /// </summary>
        public void Save()
        {
            string sql = "insert into SCHEDULED_RECORDING (" + Columns + ") values " +
                "(@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14, @p15, @p16, @p17, @p18, @p19, @p20, @p21)";
            // A positive OID means a stored row; the update binds the same 22 values and adds OID
            // as @p22.
            if (OID > 0)
            {
                sql = "update SCHEDULED_RECORDING set name=@p0, channel_oid=@p1, channel_name=@p2, capture_source_oid=@p3, event_oid=@p4, recurrence_oid=@p5, " +
                    "start_time=@p6, end_time=@p7, pre_padding=@p8, post_padding=@p9, priority=@p10, quality=@p11, status=@p12, filename=@p13, " +
                    "event_details=@p14, failure_reason=@p15, match_rules=@p16, size=@p17, red=@p18, green=@p19, yellow=@p20, blue=@p21 where oid=@p22";
            }

            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection conn = helper.GetConnection();
            try
            {
                // Enums are written as their int values and the colour flags through Flag; OID
                // comes last for @p22, which only the update statement uses.
                DbCommand cmd = EPGEvent.CreateCommand(helper, conn, sql, Name, ChannelOID, ChannelName, CaptureSourceOID, EventOID, RecurrenceOID,
                    StartTime, EndTime, PrePadding, PostPadding, Priority, (int)Quality, (int)Status, Filename, CachedEventDetails, FailureReason,
                    MatchRules, Size, Flag(Red), Flag(Green), Flag(Yellow), Flag(Blue), OID);
                cmd.ExecuteNonQuery();
                // Read on the connection that ran the insert, before finally frees it.
                if (OID <= 0)
                    OID = Convert.ToInt32(helper.GetNewIdentity(conn));
            }
            finally
            {
                helper.FreeConnection(conn);
            }
        }

        // The colour flags are 'Y' or NULL, as the flag toggles elsewhere write them.
        private static string Flag(bool set)
        {
            // false writes NULL rather than "N"; FromReader reads anything but "Y", NULL included,
            // as false.
            return set ? "Y" : null;
        }

        public void Delete()
        {
            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection conn = helper.GetConnection();
            try
            {
                // Removes only the database row with this OID; the file named in Filename is not
                // touched here.
                EPGEvent.CreateCommand(helper, conn, "delete from SCHEDULED_RECORDING where oid=@p0", OID).ExecuteNonQuery();
            }
            finally
            {
                helper.FreeConnection(conn);
            }
        }

        private static bool IsActive(RecordingStatus status)
        {
            // Aliases share values, so Deleted is treated as inactive along with Cancelled, while
            // Conflict, Manual and Recurring all count as active.
            return status != RecordingStatus.Failed && status != RecordingStatus.Cancelled;
        }

        private static bool IsRecorded(RecordingStatus status)
        {
            // Recording also covers InProgress and NowShowing, and Completed covers Ready,
            // Recorded and Success, since they share values; Pending rows are left out.
            return status == RecordingStatus.Recording || status == RecordingStatus.Completed || status == RecordingStatus.Failed;
        }

        /// <summary>
        /// Every recording, in start time order.
        /// </summary>
        public static List<ScheduledRecording> LoadAll()
        {
            return LoadAll(false, 0, false);
        }

        public static List<ScheduledRecording> LoadAll(bool activeOnly)
        {
            return LoadAll(activeOnly, 0, false);
        }

        public static List<ScheduledRecording> LoadAll(bool activeOnly, bool recordedOnly)
        {
            return LoadAll(activeOnly, 0, recordedOnly);
        }

        public static List<ScheduledRecording> LoadAll(bool activeOnly, int channelOID)
        {
            return LoadAll(activeOnly, channelOID, false);
        }

        /// <summary>
        /// The recordings in start time order. activeOnly keeps those still in play: pending,
        /// recording or ready to watch (neither Failed nor Cancelled), as the screens that list
        /// scheduled events and recordings to watch read it; recordedOnly keeps those with a file
        /// (Recording, Completed or Failed); a channelOID other than 0 keeps that channel's.
        /// </summary>
        public static List<ScheduledRecording> LoadAll(bool activeOnly, int channelOID, bool recordedOnly)
        {
            // The filters run in memory after the select, so every row of the channel, or of all
            // channels when channelOID is 0, is read first; oid breaks ties between equal start
            // times.
            List<ScheduledRecording> all = channelOID != 0
                ? Load("select * from SCHEDULED_RECORDING where channel_oid=@p0 order by start_time, oid", channelOID)
                : Load("select * from SCHEDULED_RECORDING order by start_time, oid");
            List<ScheduledRecording> result = new List<ScheduledRecording>();
            foreach (ScheduledRecording recording in all)
            {
                // The two filters combine: with both flags set, only Recording and Completed rows
                // remain, because Failed is not active.
                if (activeOnly && !IsActive(recording.Status))
                    continue;
                if (recordedOnly && !IsRecorded(recording.Status))
                    continue;
                result.Add(recording);
            }
            return result;
        }

        public static ScheduledRecording LoadByOID(int oid)
        {
            List<ScheduledRecording> found = Load("select * from SCHEDULED_RECORDING where oid=@p0", oid);
            return found.Count > 0 ? found[0] : null;
        }

        /// <summary>
        /// The recording written to filename, or null.
        /// </summary>
        public static ScheduledRecording LoadFromFileName(string filename)
        {
            // Highest oid first, so when several rows share a filename, the one with the highest
            // oid is returned.
            List<ScheduledRecording> found = Load("select * from SCHEDULED_RECORDING where filename=@p0 order by oid desc", filename);
            return found.Count > 0 ? found[0] : null;
        }

        /// <summary>
        /// The finished recordings (status Completed), in start time order.
        /// </summary>
        public static List<ScheduledRecording> LoadCompleted()
        {
            // Completed shares its value with Ready, Recorded and Success, so rows stored under
            // any of those names are included.
            return Load("select * from SCHEDULED_RECORDING where status=@p0 order by start_time, oid", (int)RecordingStatus.Completed);
        }

        /// <summary>
        /// A channelOID of 0 selects every channel, as in LoadAll.
        /// </summary>
        public static List<ScheduledRecording> LoadPendingForChannel(int channelOID)
        {
            // still to be done: active, and not yet recorded
            return LoadAll(true, channelOID, false).FindAll(r => r.Status != RecordingStatus.Completed);
        }

        public static List<ScheduledRecording> LoadAllForRecurrenceOID(int recurrenceOID)
        {
            // Every recording made from one recurring recording, whatever its status.
            return Load("select * from SCHEDULED_RECORDING where recurrence_oid=@p0 order by start_time, oid", recurrenceOID);
        }

        private static List<ScheduledRecording> Load(string sql, params object[] values)
        {
            List<ScheduledRecording> result = new List<ScheduledRecording>();
            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection conn = helper.GetConnection();
            try
            {
                DbDataReader reader = EPGEvent.CreateCommand(helper, conn, sql, values).ExecuteReader();
                while (reader.Read())
                    result.Add(FromReader(reader));
                reader.Close();
            }
            catch (Exception e)
            {
                // Logged with the stack trace; the rows built before the failure are returned, so
                // a bad row cuts the list short.
                Logger.Error("Unexpected error loading scheduled recordings: " + e.ToString());
            }
            helper.FreeConnection(conn);
            return result;
        }

        private static ScheduledRecording FromReader(DbDataReader r)
        {
            ScheduledRecording s = new ScheduledRecording();
            s.OID = r.GetInt32(r.GetOrdinal("oid"));
            s.Name = Text(r, "name");
            s.ChannelOID = r.GetInt32(r.GetOrdinal("channel_oid"));
            s.ChannelName = Text(r, "channel_name");
            s.CaptureSourceOID = r.GetInt32(r.GetOrdinal("capture_source_oid"));
            s.EventOID = r.GetInt32(r.GetOrdinal("event_oid"));
            s.RecurrenceOID = r.GetInt32(r.GetOrdinal("recurrence_oid"));
            // SpecifyKind only relabels the value as UTC without shifting it, so the column is
            // taken to hold UTC times.
            s.StartTime = DateTime.SpecifyKind(r.GetDateTime(r.GetOrdinal("start_time")), DateTimeKind.Utc);
            s.EndTime = DateTime.SpecifyKind(r.GetDateTime(r.GetOrdinal("end_time")), DateTimeKind.Utc);
            s.PrePadding = r.GetInt32(r.GetOrdinal("pre_padding"));
            s.PostPadding = r.GetInt32(r.GetOrdinal("post_padding"));
            s.Priority = r.GetInt32(r.GetOrdinal("priority"));
            s.Quality = (RecordingQuality)r.GetInt32(r.GetOrdinal("quality"));
            s.Status = (RecordingStatus)r.GetInt32(r.GetOrdinal("status"));
            s.Filename = Text(r, "filename");
            s.CachedEventDetails = Text(r, "event_details");
            s.FailureReason = Text(r, "failure_reason");
            s.MatchRules = Text(r, "match_rules");
            // NULL in size or in any of the int columns throws here, and Load's catch handles it.
            s.Size = r.GetInt64(r.GetOrdinal("size"));
            // Only "Y" sets a flag; NULL reads through Text as "" and so as false.
            s.Red = Text(r, "red") == "Y";
            s.Green = Text(r, "green") == "Y";
            s.Yellow = Text(r, "yellow") == "Y";
            s.Blue = Text(r, "blue") == "Y";
            return s;
        }

        private static string Text(DbDataReader r, string column)
        {
            int i = r.GetOrdinal(column);
            // NULL becomes an empty string, so text properties are never null after a load.
            return r.IsDBNull(i) ? "" : r.GetString(i);
        }
    }
}
