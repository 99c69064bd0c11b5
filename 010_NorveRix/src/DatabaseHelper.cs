/*
 * Provides one shared helper that makes sure a SQLite database file exists in the user data
 * directory and hands out open connections to it. The private constructor runs once, through the
 * static field, and copies a bundled empty database into place if none exists, noting this in
 * settings. GetConnection reuses a queued connection or opens a new one, and callers give it back
 * with FreeConnection; access to the queue is locked. Other methods build commands and parameters,
 * read the last inserted row id, and vacuum the file.
 */
using System;
using System.Data.Common;
using System.Data;
using System.Collections.Generic;

using System.IO;

using Microsoft.Data;
using Microsoft.Data.Sqlite;

namespace NorveRix
{
    public class DatabaseHelper
    {
        /// <summary>
        /// Connections that callers have returned; only FreeConnection adds to it.
        /// </summary>
        private Queue<DbConnection> connections = new Queue<DbConnection>();

        // Singleton code
        private DatabaseHelper()
        {
            SettingsHelper settings = SettingsHelper.GetInstance();
            String userDataDir = SettingsHelper.GetInstance().GetUserDataDirectory();
            string dbfile = userDataDir + SettingsHelper.GetInstance().GetDatabaseFilename();
            Logger.Debug("Database: " + dbfile);

            // A missing database becomes a copy of empty.db3 from the data directory; if that copy
            // throws, the static initializer fails and the class cannot be used.
            if (!File.Exists(dbfile))
            {
                // Copy the empty.db3 file across
                string empty = SettingsHelper.GetInstance().GetDataDirectory() + "empty.db3";

                Logger.Debug("missing db...copying from: " + empty);
                File.Copy(empty, dbfile);
                // Records in settings that a fresh database was created during this run.
                SettingsHelper.GetInstance().SetOverride("/CopiedNewDatabase", "true");
            }
        }
        private static DatabaseHelper singleton = new DatabaseHelper();

        public static DatabaseHelper GetInstance()
        {
            return singleton;
        }

        public DbConnection GetConnection()
        {
            DbConnection connection = null;

            lock (connections)
            {
                // A new connection is opened only when none is waiting, so the pool grows to the
                // largest number handed out at one time.
                if (connections.Count > 0)
                {
                    connection = connections.Dequeue();
                }
                else
                {
                    String userDataDir = SettingsHelper.GetInstance().GetUserDataDirectory();
                    // This path uses the configured filename
                    // checked in the constructor.
                    string dbfile = userDataDir + SettingsHelper.GetInstance().GetDatabaseFilename();

                    connection = new Microsoft.Data.Sqlite.SqliteConnection("Filename="+dbfile);
                    connection.Open();

                }
            }

            return connection;
        }

        public void FreeConnection(DbConnection connection)
        {
            lock (connections)
            {
                // The caller must stop using the connection here, since a later GetConnection may
                // hand it to someone else.
                connections.Enqueue(connection);
            }
        }

        public DbCommand CreateCommand(DbConnection connection, string sql)
        {
            DbCommand retval = connection.CreateCommand();
            retval.CommandText = sql;
            retval.Connection = connection;
            return retval;
        }

        public DbParameter GetDatabaseParameter(string name, DbType type)
        {
            SqliteParameter retval = new SqliteParameter();
            retval.ParameterName = name;
            retval.DbType = type;
            return retval;
        }

        /// <summary>
        /// last_insert_rowid is per connection, so this must use the connection that did the
        /// insert; any exception returns null.
        /// </summary>
        public Object GetNewIdentity(DbConnection connection)
        {
            try
            {
                return CreateCommand(connection, identityQuery).ExecuteScalar();
            }
            catch (Exception) { }

            return null;
        }

        public void DoHouseKeeping()
        {
            DbConnection db = GetConnection();

            try // Maybe it won't have proper permissions in the field
            {
                Logger.Debug("Doing database vacuum");

                // Compact it (it's not the Jet engine so we need to do this otherwise our DB will balloon up
                CreateCommand(db, "vacuum;").ExecuteNonQuery();

                Logger.Debug("vacuuming done");
            }
            catch(Exception ex)
            {
                Logger.Error("Unexpected error doing DBHouseCleaning: " + ex.Message);
            }

            // The catch handles every exception, so the connection always goes back to the pool.
            FreeConnection(db);
        }

        private string identityQuery = "select last_insert_rowid()";
    }
}
