/*
 * Reports whether the VOD table has any rows. A failed query is logged and reported as false.
 */
using System;
using System.Data.Common;

namespace NorveRix.Utility
{
    public class VODHelper
    {
        public static bool HasOnDemandChannels ()
        {
            bool hasOnDemand = false;
            DatabaseHelper database = DatabaseHelper.GetInstance();
            DbConnection connection = database.GetConnection();
            try
            {
                DbCommand command = database.CreateCommand (connection, "select count(*) from VOD");
                if (Convert.ToInt32 (command.ExecuteScalar ()) > 0)
                {
                    hasOnDemand = true;
                }
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex.ToString ());
            }
            // Runs after the try/catch, so the connection is returned both after a successful
            // count and after a logged error.
            DatabaseHelper.GetInstance().FreeConnection(connection);
            return hasOnDemand;
        }
    }
}
