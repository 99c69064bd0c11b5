/*
 * Keeps named string values in the SYSTEM_INFO table through the shared DatabaseHelper instance.
 * Storing deletes rows with the name, then inserts the new pair; reading returns the first match.
 * Both methods log exceptions instead of throwing, then return the connection.
 */
using System;
using System.Data;
using System.Data.Common;
using NorveRix;

namespace TalneNia
{
	public class SystemInfo
	{
		public static void StoreSystemString(string name, string value)
		{
			DatabaseHelper db = DatabaseHelper.GetInstance();
			DbConnection con = db.GetConnection();

			try
			{
				// Deleting first makes a repeated store replace the value instead of adding a row;
				// if the insert then fails, the old row is already gone.
				DbCommand delete_cmd = db.CreateCommand(con, "delete from SYSTEM_INFO where name = @name");
				delete_cmd.Parameters.Add(db.GetDatabaseParameter("@name", DbType.String));
				delete_cmd.Parameters[0].DbType = DbType.String;
				delete_cmd.Parameters[0].Value = name;
				delete_cmd.ExecuteNonQuery();

				DbCommand storesysstring_cmd = db.CreateCommand(con, "insert into SYSTEM_INFO (name, value) values (@name, @value)");
				storesysstring_cmd.Parameters.Add(db.GetDatabaseParameter("@name", DbType.String));
				storesysstring_cmd.Parameters.Add(db.GetDatabaseParameter("@value", DbType.String));
				storesysstring_cmd.Parameters[0].DbType = DbType.String;
				storesysstring_cmd.Parameters[0].Value = name;
				storesysstring_cmd.Parameters[1].DbType = DbType.String;
				storesysstring_cmd.Parameters[1].Value = value;
				storesysstring_cmd.ExecuteNonQuery();
			}
			catch (Exception e)
			{
				Logger.Error("Unexpected error updating SYSTEM_INFO: " + e.ToString());
			}

			// Reached after a caught error too, so the connection is returned either way.
			db.FreeConnection(con);
		}

		public static string GetSystemString(string name)
		{
			string value = null;
			DatabaseHelper db = DatabaseHelper.GetInstance();
			DbConnection con = db.GetConnection();

			try
			{
				DbCommand cmd = db.CreateCommand(con, "select value from SYSTEM_INFO where name = @name");
				cmd.Parameters.Add(db.GetDatabaseParameter("@name", DbType.String));
				cmd.Parameters[0].DbType = DbType.String;
				cmd.Parameters[0].Value = name;
				DbDataReader reader = cmd.ExecuteReader();
				
				// Only the first row is read; with no match, or on a logged error, the method
				// returns null.
				if (reader.Read() == true)
				{
					value = reader.GetString(0);
				}

				reader.Close();
			}
			catch (Exception e)
			{
				Logger.Error("Unexpected error updating SYSTEM_INFO: " + e.ToString());
			}

			db.FreeConnection(con);
			return value;
		}
	}
}
