using System;
using System.Data;
using System.Data.Common;

namespace NorveRix
{
    /// <summary>
    /// Values remembered per client (last channel, last channel group, recording view, ...),
    /// kept in the REMEMBERED table so they survive a restart. The current client is set per
    /// thread (a request or web session sets it before working); a thread that set none is
    /// the local client "local".
    /// </summary>
    public class Remembered
    {
        [ThreadStatic]
        private static string client;

        private Remembered()
        {
        }

        public static string GetClient()
        {
            return client ?? "local";
        }

        public static void SetClient(string newClient)
        {
            client = newClient;
        }

        public static string GetValue(string key)
        {
            return GetValue(key, null, null);
        }

        public static string GetValue(string key, string defaultValue)
        {
            return GetValue(key, defaultValue, null);
        }

        /// <summary>
        /// Returns the value remembered under key for forClient (the current client when null),
        /// or defaultValue when there is none or the database cannot be read.
        /// </summary>
        public static string GetValue(string key, string defaultValue, string forClient)
        {
            string result = defaultValue;
            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection conn = helper.GetConnection();
            try
            {
                DbCommand cmd = helper.CreateCommand(conn, "select value from REMEMBERED where client=@client and name=@name");
                cmd.Parameters.Add(helper.GetDatabaseParameter("@client", DbType.String));
                cmd.Parameters.Add(helper.GetDatabaseParameter("@name", DbType.String));
                cmd.Parameters[0].Value = forClient ?? GetClient();
                cmd.Parameters[1].Value = key;
                object value = cmd.ExecuteScalar();
                if (value != null && !(value is DBNull))
                    result = Convert.ToString(value);
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected error in Remembered.GetValue(): " + e.Message);
            }
            helper.FreeConnection(conn);
            return result;
        }

        /// <summary>
        /// Remembers value under key for the current client; null forgets it.
        /// </summary>
        public static void SetValue(string key, string value)
        {
            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection conn = helper.GetConnection();
            try
            {
                string sql = "insert or replace into REMEMBERED (client, name, value) values (@client, @name, @value)";
                if (value == null)
                    sql = "delete from REMEMBERED where client=@client and name=@name";
                DbCommand cmd = helper.CreateCommand(conn, sql);
                cmd.Parameters.Add(helper.GetDatabaseParameter("@client", DbType.String));
                cmd.Parameters.Add(helper.GetDatabaseParameter("@name", DbType.String));
                cmd.Parameters[0].Value = GetClient();
                cmd.Parameters[1].Value = key;
                if (value != null)
                {
                    cmd.Parameters.Add(helper.GetDatabaseParameter("@value", DbType.String));
                    cmd.Parameters[2].Value = value;
                }
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected error in Remembered.SetValue(): " + e.Message);
            }
            helper.FreeConnection(conn);
        }
    }
}
