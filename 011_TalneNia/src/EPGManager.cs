/*
 * Stores and queries programme guide events in the EPG_EVENT table, taking connections from
 * DatabaseHelper and freeing them afterwards. Guide sources hand their listings to
 * SaveChannelListings, which replaces each channel's overlapping events inside one transaction.
 * EmptyEPG and EmptyEPGForChannel clear rows through a small parameter helper, and clients search
 * coming showings with a free-form SQL condition. One shared instance is reached through
 * GetInstance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using NorveRix;
using TalneNia.Visible;

namespace TalneNia
{
	/// <summary>
	/// Told of progress during a guide update; returning false asks the source to stop.
	/// </summary>
	public interface IEPGUpdateCallback
	{
		bool SetEPGUpdateStatus(string status);
	}

	/// <summary>
	/// Keeps EPG_EVENT: the listings the guide sources deliver are stored here.
	/// </summary>
	public class EPGManager
	{
		/// <summary>
		/// Adds no members; anything implementing this nested interface is also a
		/// TalneNia.IEPGUpdateCallback.
		/// </summary>
		public interface IEPGUpdateCallback : TalneNia.IEPGUpdateCallback
		{
		}

		private static EPGManager instance = new EPGManager();

		private EPGManager()
		{
		}

		public static EPGManager GetInstance()
		{
			return instance;
		}

		private void Execute(string sql, params object[] values)
		{
			DatabaseHelper db = DatabaseHelper.GetInstance();
			DbConnection conn = db.GetConnection();
			try
			{
				DbCommand cmd = db.CreateCommand(conn, sql);
				for (int i = 0; i < values.Length; i++)
					CaptureSource.AddParameter(db, cmd, "@p" + i, values[i] is DateTime ? DbType.DateTime : DbType.Int32, values[i]);
				cmd.ExecuteNonQuery();
			}
			finally
			{
				db.FreeConnection(conn);
			}
		}

		public void EmptyEPG()
		{
			Execute("delete from EPG_EVENT");
		}

		public void EmptyEPGForChannel(Channel channel)
		{
			Execute("delete from EPG_EVENT where channel_oid=@p0", channel.OID);
		}

		/// <summary>
		/// Stores each channel's listings, replacing the events it had in the period they cover.
		/// Channels with no listings keep theirs.
		/// </summary>
		public void SaveChannelListings(Dictionary<Channel, List<EPGEvent>> listings)
		{
			DatabaseHelper db = DatabaseHelper.GetInstance();
			DbConnection conn = db.GetConnection();
			try
			{
				DbTransaction trans = conn.BeginTransaction();
				foreach (KeyValuePair<Channel, List<EPGEvent>> channelListings in listings)
				{
					if (channelListings.Value.Count == 0)
						continue;
					DateTime from = DateTime.MaxValue, to = DateTime.MinValue;
					foreach (EPGEvent evt in channelListings.Value)
					{
						if (evt.StartTime < from) from = evt.StartTime;
						if (evt.EndTime > to) to = evt.EndTime;
					}
					// Removes stored events that overlap the span from the earliest new start to
					// the latest new end. With new events 18:00–19:00 and 19:00–20:30, an old
					// 17:30–18:15 event is deleted. An old 20:30–21:00 event stays, since its
					// start is not before 20:30.
					DbCommand del = db.CreateCommand(conn, "delete from EPG_EVENT where channel_oid=@oid and start_time<@to and end_time>@from");
					del.Transaction = trans;
					CaptureSource.AddParameter(db, del, "@oid", DbType.Int32, channelListings.Key.OID);
					CaptureSource.AddParameter(db, del, "@from", DbType.DateTime, from.ToUniversalTime());
					CaptureSource.AddParameter(db, del, "@to", DbType.DateTime, to.ToUniversalTime());
					del.ExecuteNonQuery();

					foreach (EPGEvent evt in channelListings.Value)
					{
						DbCommand ins = db.CreateCommand(conn, "insert into EPG_EVENT (channel_oid, title, subtitle, description, start_time, end_time, unique_id, original_air_date, season, episode, " +
							"genres, aspect, audio, quality, rating, star_rating, significance, first_run, cast_members, crew_members) values " +
							"(@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14, @p15, @p16, @p17, @p18, @p19)");
						ins.Transaction = trans;
						// Times go in as UTC, FirstRun as "Y" or "N", and cast and crew joined
						// with ';'.
						object[] values = { channelListings.Key.OID, evt.Title, evt.Subtitle, evt.Description, evt.StartTime.ToUniversalTime(), evt.EndTime.ToUniversalTime(),
							evt.UniqueID, evt.OriginalAirDate, evt.Season, evt.Episode, evt.EncodedGenres, evt.Aspect, evt.Audio, evt.Quality, evt.Rating,
							evt.StarRating, evt.Significance, evt.FirstRun ? "Y" : "N", String.Join(";", evt.Cast), String.Join(";", evt.Crew) };
						for (int i = 0; i < values.Length; i++)
						{
							// Each parameter's type follows its value's runtime type: int,
							// DateTime, or otherwise String.
							DbType type = values[i] is int ? DbType.Int32 : values[i] is DateTime ? DbType.DateTime : DbType.String;
							CaptureSource.AddParameter(db, ins, "@p" + i, type, values[i]);
						}
						ins.ExecuteNonQuery();
						// The new row's identity is read on the same connection and written back
						// into the event together with its channel, so callers hold stored OIDs.
						evt.OID = Convert.ToInt32(db.GetNewIdentity(conn));
						evt.ChannelOID = channelListings.Key.OID;
					}
				}
				// Nothing is committed until every channel is done. On an exception the error is
				// logged and not rethrown, so the caller is not told.
				trans.Commit();
			}
			catch (Exception ex)
			{
				Logger.Error("Unexpected error saving listings: " + ex.ToString());
			}
			finally
			{
				db.FreeConnection(conn);
			}
		}

		/// <summary>
		/// The coming showings (on the channel, or on any when it is null) that meet the rules: a
		/// condition on the EPG_EVENT columns, as the clients write it (e.g. "title like 'News%'").
		/// </summary>
		public List<EPGEvent> LoadListingByAdvancedRules(Channel channel, string rules)
		{
			List<EPGEvent> result = new List<EPGEvent>();
			DatabaseHelper db = DatabaseHelper.GetInstance();
			DbConnection conn = db.GetConnection();
			try
			{
				// The rules text becomes part of the SQL as written. The end_time>@now test keeps
				// showings already running as well as future ones.
				DbCommand cmd = db.CreateCommand(conn, "select * from EPG_EVENT where (" + rules + ") and end_time>@now" + (channel != null ? " and channel_oid=@oid" : "") + " order by start_time");
				CaptureSource.AddParameter(db, cmd, "@now", DbType.DateTime, DateTime.UtcNow);
				// @oid is always bound, with 0 when there is no channel; the query then does not
				// use it.
				CaptureSource.AddParameter(db, cmd, "@oid", DbType.Int32, channel != null ? channel.OID : 0);
				result = EPGEvent.GetListingsFromReader(cmd.ExecuteReader());
			}
			catch (Exception ex)
			{
				Logger.Error("Unexpected error loading listings for rules [" + rules + "]: " + ex.Message);
			}
			db.FreeConnection(conn);
			return result;
		}
	}
}
