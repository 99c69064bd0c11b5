/*
 * Returns the EPG event airing on a channel at a given time, plus the event that follows it, from
 * a per-channel cache that is refilled from the EPG_EVENT table. GetCachedNow first drops the
 * channel's cached pair if the cached event no longer covers the requested time. It then queries
 * the database, at most once every five seconds per channel, and finally returns whatever the
 * cache holds. The three dictionaries are keyed by channel OID and are read and written only by
 * this method.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using NorveRix;
using NorveRix.Players;

namespace LandaRia.Players
{
  public class NowNextHelper
  {
    /// <summary>
    /// Current and following events per channel OID; a channel's entries are removed from both
    /// dictionaries together.
    /// </summary>
    private Dictionary<int, EPGEvent> nowList = new Dictionary<int, EPGEvent>();
    private Dictionary<int, EPGEvent> nextList = new Dictionary<int, EPGEvent>();
    /// <summary>
    /// Wall-clock time of the last database query per channel, used to space out reloads.
    /// </summary>
    private Dictionary<int, DateTime> lastLoadAttempt = new Dictionary<int, DateTime>();

    public EPGEvent GetCachedNow(DateTime atTime, Channel channel, out EPGEvent next)
    {
      EPGEvent now = null;
      next = null;

      // check to make sure the stored now item covers the current time
      if (nowList.ContainsKey(channel.OID))
      {
        // Both bounds are inclusive: for an event from 20:00 to 21:00, an atTime of 21:00 keeps
        // it, while 21:00:01 discards it along with its next event.
        if (nowList[channel.OID].EndTime < atTime ||
            nowList[channel.OID].StartTime > atTime)
        {
          nowList.Remove(channel.OID);
          nextList.Remove(channel.OID);
        }
      }

      if (nowList.ContainsKey(channel.OID) == false)
      {
        // Within five seconds of the last attempt, no query runs even if that attempt found
        // nothing, so the method returns only what is still cached, possibly null.
        if (lastLoadAttempt.ContainsKey(channel.OID) &&
            lastLoadAttempt[channel.OID] >= DateTime.Now.AddSeconds(-5.0))
        {
          // attempted recently, don't try again yet
        }
        else
        {
          DatabaseHelper helper = DatabaseHelper.GetInstance();
          DbConnection connection = helper.GetConnection();
          try
          {
            // The comparisons are strict, so an event that starts exactly at atTime does not
            // match; only the first returned row is used.
            DbCommand sql = helper.CreateCommand(connection,
                                                 "select * from EPG_EVENT where " +
                                                 "channel_oid=@channel_oid and " +
                                                 "start_time<@start_time and " +
                                                 "end_time>@end_time");
            // Parameters are addressed by the order in which they are added here (0 start, 1 end,
            // 2 channel), not by their order in the SQL text.
            sql.Parameters.Add(helper.GetDatabaseParameter("@start_time", DbType.DateTime));
            sql.Parameters.Add(helper.GetDatabaseParameter("@end_time", DbType.DateTime));
            sql.Parameters.Add(helper.GetDatabaseParameter("@channel_oid", DbType.Int32));
            sql.Parameters[2].Value = channel.OID;
            // Rebuilding the DateTime from its parts discards fractions of a second and leaves the
            // Kind unspecified.
            sql.Parameters[0].Value = new DateTime(atTime.Year,
                                                   atTime.Month,
                                                   atTime.Day,
                                                   atTime.Hour,
                                                   atTime.Minute,
                                                   atTime.Second);
            sql.Parameters[0].DbType = DbType.DateTime;
            sql.Parameters[1].Value = new DateTime(atTime.Year,
                                                   atTime.Month,
                                                   atTime.Day,
                                                   atTime.Hour,
                                                   atTime.Minute,
                                                   atTime.Second);
            sql.Parameters[1].DbType = DbType.DateTime;
            DbDataReader reader = sql.ExecuteReader();
            if (reader.Read() == true)
            {
              now = EPGEvent.FromDbReaderRow(reader);
              nowList[channel.OID] = now;
            }

            reader.Close();

            if (now != null)
            {
              // The next event is found by querying one minute past the current event's end; for
              // an end of 21:00 it must start before 21:01 and end after it.
              DateTime atTimeNext = now.EndTime;
              atTimeNext = atTimeNext.AddMinutes(1.0);

              sql.Parameters[0].Value = new DateTime(atTimeNext.Year,
                                                     atTimeNext.Month,
                                                     atTimeNext.Day,
                                                     atTimeNext.Hour,
                                                     atTimeNext.Minute,
                                                     atTimeNext.Second);
              sql.Parameters[0].DbType = DbType.DateTime;
              sql.Parameters[1].Value = new DateTime(atTimeNext.Year,
                                                     atTimeNext.Month,
                                                     atTimeNext.Day,
                                                     atTimeNext.Hour,
                                                     atTimeNext.Minute,
                                                     atTimeNext.Second);
              sql.Parameters[1].DbType = DbType.DateTime;
              reader = sql.ExecuteReader();
              if (reader.Read() == true)
              {
                next = EPGEvent.FromDbReaderRow(reader);
                nextList[channel.OID] = next;
              }

              reader.Close();
            }
          }
          catch (Exception e)
          {
            // A failure is only logged, and the cache keeps any entry stored before the exception.
            Logger.Error("Unexpected error loading now/next: " + e.ToString());
          }
          // This runs after the try/catch, so the connection is also freed after a caught error.
          helper.FreeConnection(connection);

          // The attempt time is recorded even when nothing was found or the query failed, which
          // starts the five-second wait.
          lastLoadAttempt[channel.OID] = System.DateTime.Now;
        }
      }

      if (nowList.ContainsKey(channel.OID) == true)
      {
        now = nowList[channel.OID];
      }

      if (nextList.ContainsKey(channel.OID) == true)
      {
        // A cached next event is returned even on calls where no query ran.
        next = nextList[channel.OID];
      }

      return now;
    }
  }
}
