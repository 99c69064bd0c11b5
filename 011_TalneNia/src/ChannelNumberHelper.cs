/*
 * Returns one more than the highest channel number in the CHANNEL table. It returns 1 when the
 * table is empty (max gives NULL) or when the query throws, and it hands the connection back to
 * the helper afterwards.
 */
using System;

namespace TalneNia
{
    public class ChannelNumberHelper
    {

        public static int GetNextChannelNumber()
        {
            int cNumber = 1;
            NorveRix.DatabaseHelper dbh = NorveRix.DatabaseHelper.GetInstance();
            System.Data.Common.DbConnection dbConn = dbh.GetConnection();
            try
            {
                System.Data.Common.DbCommand selectCmd =
                   dbh.CreateCommand(dbConn, "select max(number) from CHANNEL");

                object temp = selectCmd.ExecuteScalar();
                if (!(temp is DBNull))
                {
                    cNumber = Convert.ToInt32(temp) + 1;
                }
            }
            catch (Exception)
            {
            }

            
            NorveRix.DatabaseHelper.GetInstance().FreeConnection(dbConn);

            return cNumber;
        }

    }
}
