using System;
using System.Collections.Generic;
using System.Data.Common;

namespace NorveRix
{
    /// <summary>
    /// A video on demand stream, as stored in the VOD table.
    /// </summary>
    public class VOD
    {
        public string Name { get; set; } = "";
        public string GroupName { get; set; } = "";
        public string ArtworkURL { get; set; } = "";

        /// <summary>
        /// Every stream in the order stored; empty when the table cannot be read.
        /// </summary>
        public static List<VOD> LoadAll()
        {
            List<VOD> result = new List<VOD>();
            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection connection = helper.GetConnection();
            try
            {
                DbCommand command = helper.CreateCommand(connection, "select name, group_name, artwork_url from VOD order by oid");
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        VOD vod = new VOD();
                        vod.Name = reader.GetString(0);
                        vod.GroupName = reader.GetString(1);
                        vod.ArtworkURL = reader.GetString(2);
                        result.Add(vod);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Unable to load VOD streams: " + e.ToString());
            }
            helper.FreeConnection(connection);
            return result;
        }
    }
}
