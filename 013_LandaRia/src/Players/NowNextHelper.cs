/*
 * Finds the programme airing on a channel at a given time and the one after it, reading the
 * EPG_EVENT table and caching both per channel OID. A cached current event is dropped, together
 * with its follower, once the requested time falls outside its start and end. A database load then
 * runs only if that channel has no cached current event and no load was tried for it in the last
 * five seconds. Both results are always read back from the caches, so cached and freshly loaded
 * events reach the caller the same way.
 */
namespace LandaRia.Players
{
    public class NowNextHelper
    {
        /// <summary>
        /// Returns the current event, or null if none is cached or found, and sets next to the
        /// following event or null.
        /// </summary>
        public NorveRix.EPGEvent GetCachedNow(System.DateTime atTime, NorveRix.Channel channel, out NorveRix.EPGEvent next)
        {
            NorveRix.EPGEvent eventRetval = null;
            // The out parameter must be assigned on every path, including those that skip the
            // database.
            next = null;
            // First check our cache to see if it is still valid
            if (this.nowList.ContainsKey( channel.OID ) &&
                (this.nowList[channel.OID].EndTime < atTime ||
                 this.nowList[channel.OID].StartTime > atTime)
                )
            {
                // Removing next together with now keeps a stale follower from being paired with
                // whatever current event is loaded later.
                this.nowList.Remove( channel.OID );
                this.nextList.Remove( channel.OID );
            }

            // Load from database
            if (!this.nowList.ContainsKey( channel.OID ) &&
                (!this.lastLoadAttempt.ContainsKey( channel.OID ) ||
                 this.lastLoadAttempt[channel.OID] < System.DateTime.Now.AddSeconds( -5.0 ))
                )
            {
                NorveRix.DatabaseHelper helper = NorveRix.DatabaseHelper.GetInstance();
                System.Data.Common.DbConnection conn = helper.GetConnection();

                System.Data.Common.DbCommand comm = null;
                System.Data.Common.DbDataReader reader = null;
                try
                {
                    // The first placeholder is compared against start_time and the second against
                    // end_time; both get atTime, so the query matches rows with start_time <
                    // atTime < end_time, and only the first row read is used.
                    comm = helper.CreateCommand( conn,
                        "select * from EPG_EVENT where channel_oid=" + channel.OID + " and start_time<? and end_time>?" );
                    comm.Parameters.Add( helper.GetDatabaseParameter( "@start_time", System.Data.DbType.DateTime ) );
                    comm.Parameters.Add( helper.GetDatabaseParameter( "@end_time", System.Data.DbType.DateTime ) );
                    // Rebuilding the DateTime from its fields drops the sub-second part, e.g.
                    // 20:15:07.840 is sent as 20:15:07.
                    comm.Parameters[0].Value = new System.DateTime( atTime.Year, atTime.Month, atTime.Day,
                        atTime.Hour, atTime.Minute, atTime.Second );
                    comm.Parameters[0].DbType = System.Data.DbType.DateTime;
                    comm.Parameters[1].Value = new System.DateTime( atTime.Year, atTime.Month, atTime.Day,
                        atTime.Hour, atTime.Minute, atTime.Second );
                    comm.Parameters[1].DbType = System.Data.DbType.DateTime;
                    reader = comm.ExecuteReader();
                    if (reader.Read())
                    {
                        string title = reader.GetString( reader.GetOrdinal( "title" ) );
                        string subTitle = reader.GetString( reader.GetOrdinal( "subtitle" ) );
                        string description = reader.GetString( reader.GetOrdinal( "description" ) );
                        System.DateTime startTime = reader.GetDateTime( reader.GetOrdinal( "start_time" ) );
                        System.DateTime endTime = reader.GetDateTime( reader.GetOrdinal( "end_time" ) );
                        string uniqueID = reader.GetString( reader.GetOrdinal( "unique_id" ) );
                        eventRetval = new NorveRix.EPGEvent( channel.OID, title, subTitle, description,
                            startTime, endTime, uniqueID );
                        eventRetval.OID = reader.GetInt32( reader.GetOrdinal( "oid" ) );
                        // Storing into the cache as soon as the row is read means the current
                        // event stays cached even if the follow-up query fails.
                        this.nowList[channel.OID] = eventRetval;
                    }
                    // The reader is closed before the same command is executed again.
                    reader.Close();
                    if (eventRetval != null)
                    {
                        // The following event is the one covering one minute past the current end:
                        // for a 20:00–21:00 programme the probe is 21:01:00, so an event lasting
                        // 21:00–21:01 or less is not matched.
                        System.DateTime timeInPast = eventRetval.EndTime.AddMinutes( 1.0 );
                        comm.Parameters[0].Value = new System.DateTime( timeInPast.Year, timeInPast.Month, timeInPast.Day,
                            timeInPast.Hour, timeInPast.Minute, timeInPast.Second );
                        comm.Parameters[0].DbType = System.Data.DbType.DateTime;
                        comm.Parameters[1].Value = new System.DateTime( timeInPast.Year, timeInPast.Month, timeInPast.Day,
                            timeInPast.Hour, timeInPast.Minute, timeInPast.Second );
                        comm.Parameters[1].DbType = System.Data.DbType.DateTime;
                        reader = comm.ExecuteReader();
                        if (reader.Read())
                        {
                            string title = reader.GetString( reader.GetOrdinal( "title" ) );
                            string subTitle = reader.GetString( reader.GetOrdinal( "subtitle" ) );
                            string description = reader.GetString( reader.GetOrdinal( "description" ) );
                            System.DateTime startTime = reader.GetDateTime( reader.GetOrdinal( "start_time" ) );
                            System.DateTime endTime = reader.GetDateTime( reader.GetOrdinal( "end_time" ) );
                            string uniqueID = reader.GetString( reader.GetOrdinal( "unique_id" ) );
                            next = new NorveRix.EPGEvent( channel.OID, title, subTitle, description,
                                startTime, endTime, uniqueID );
                            next.OID = reader.GetInt32( reader.GetOrdinal( "oid" ) );
                            this.nextList[channel.OID] = next;
                        }
                        reader.Close();
                    }
                }
                catch (System.Exception ex)
                {
                    // Errors are logged and swallowed; the method still returns whatever the
                    // caches hold.
                    NorveRix.Logger.Error( "Unexpected error loading now/next: " + ex.ToString() );
                }
                finally
                {
                    // Runs on both success and failure, so the reader and command are released
                    // even when a read throws.
                    if (reader != null)
                        reader.Close();
                    if (comm != null)
                        comm.Dispose();
                }
                helper.FreeConnection( conn );
                // Recorded whether or not a row was found, so a channel with no matching event is
                // queried at most once every five seconds, e.g. a miss at 20:00:00 means calls
                // until just after 20:00:05 return null without a query.
                this.lastLoadAttempt[channel.OID] = System.DateTime.Now;
            }

            if (this.nowList.ContainsKey( channel.OID ))
            {
                eventRetval = this.nowList[channel.OID];
                NorveRix.Logger.Debug( "Now: " + eventRetval.Title );
            }
            if (this.nextList.ContainsKey( channel.OID ))
            {
                next = this.nextList[channel.OID];
                // next may come from an earlier load when this call ran no query.
                NorveRix.Logger.Debug( "Next: " + next.Title );
            }

            return eventRetval;
        }

        /// <summary>
        /// Current event per channel OID, valid while the requested time lies within its start and
        /// end.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, NorveRix.EPGEvent> nowList = new System.Collections.Generic.Dictionary<int, NorveRix.EPGEvent>();
        /// <summary>
        /// Following event per channel OID; only filled when a current event was found.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, NorveRix.EPGEvent> nextList = new System.Collections.Generic.Dictionary<int, NorveRix.EPGEvent>();
        /// <summary>
        /// Time of the last database attempt per channel OID, used to throttle reloads.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, System.DateTime> lastLoadAttempt = new System.Collections.Generic.Dictionary<int, System.DateTime>();
    }
}
