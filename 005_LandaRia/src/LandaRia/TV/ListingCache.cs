/*
 * Caches each channel's EPG events read from the database, fills gaps and the time up to eight
 * days ahead with placeholder events, and returns either a channel's full list or the events that
 * overlap a visible time window. Both GetListings overloads load a channel on first request
 * through LoadChannelListings, which also moves the channel to the back of a recency list and
 * evicts the oldest channels once more than fifteen are cached. The windowed overload keeps its
 * own per-channel results, which are discarded whenever the visible start time changes.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

using NorveRix;
using TalneNia;

namespace LandaRia.TV
{
	public class ListingCache
	{
		private Dictionary<int, List<EPGEvent>> channelListingCache = new Dictionary<int, List<EPGEvent>>();
		private const int maxCacheChannels = 15;
		/// <summary>
		/// Ordered from least recently loaded at the front to most recently loaded at the back;
		/// lookups that hit the cache do not reorder it.
		/// </summary>
		private LinkedList<int> mostRecentlyUsedChannels = new LinkedList<int>();
		string noShowDetails = LanguageServices.GetInstance().GetTranslation("(no show details)");
		
		private void LoadChannelListings(Channel channel)
		{
			Logger.Debug("LoadChannelListings(channel=" + channel.OID + ")");
			List<EPGEvent> listings = new List<EPGEvent>();
			DatabaseHelper db = DatabaseHelper.GetInstance();
			DbConnection conn = db.GetConnection();
			try
			{
				DbCommand command = conn.CreateCommand();
				command.CommandText = "select * from EPG_EVENT where channel_oid = @channel_oid order by start_time";
				DbParameter channelParameter = command.CreateParameter();
				channelParameter.ParameterName = "@channel_oid";
				channelParameter.Value = channel.OID;
				command.Parameters.Add(channelParameter);
				listings = EPGEvent.GetListingsFromReader(command.ExecuteReader());
				command.Dispose();
			}
			catch (Exception e) 
			{
				// If the query fails, listings stays empty, so the whole range from yesterday to
				// eight days ahead is filled with placeholders.
				Logger.Error("Unexpected error emptying EPG: " + e.ToString());
			}
			db.FreeConnection(conn);
			DateTime dt = DateTime.Now.AddDays(-1);
			// Rounds down to the hour one day back and converts to UTC, e.g. at 14:37 local this
			// gives yesterday 14:00 local in UTC.
			DateTime tsFrom = (new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, 0, 0)).ToUniversalTime();
			DateTime listingEndTime = tsFrom;
			for (int i = 0; i < listings.Count; i++)
			{
				EPGEvent listing = listings[i];
				// Gaps of five minutes or less are not filled.
				if (listing.StartTime > listingEndTime.AddMinutes(5))
				{
					// missing listings
					TimeSpan missingTime = new TimeSpan(listing.StartTime.Ticks - listingEndTime.Ticks);
					if (missingTime.TotalMinutes <= 120)
					{
						// create a missing program listing (less than 2 hours)
						EPGEvent missingListing = new EPGEvent();
						missingListing.OID = -1;
						missingListing.Title = noShowDetails;
						missingListing.ChannelOID = channel.OID;
						missingListing.StartTime = listingEndTime;
						missingListing.EndTime = listing.StartTime;
						// Inserting at i moves the real listing to i+1, which the loop visits
						// next; its start now equals listingEndTime, so it takes the else branch.
						listings.Insert(i, missingListing);
						listingEndTime = missingListing.EndTime;
					}
					else
					{
						// create 30 minute listings for the rest
						DateTime endTime = listing.StartTime;
						// Blocks start at listingEndTime and the last one is cut at the next
						// listing's start, e.g. a gap from 10:00 to 12:45 gives five 30-minute
						// blocks and one from 12:30 to 12:45.
						while (tsFrom < endTime)
						{
							EPGEvent missingListing = new EPGEvent();
							missingListing.OID = -1;
							missingListing.Title = noShowDetails;
							missingListing.ChannelOID = channel.OID;
							missingListing.StartTime = listingEndTime;
							missingListing.EndTime = listingEndTime.AddMinutes(30);
							if (missingListing.EndTime > endTime)
							{
								missingListing.EndTime = endTime;
							}
							listings.Insert(i, missingListing);
							// Keeps i on the real listing so the outer loop's increment steps past
							// it.
							i++;
							tsFrom = missingListing.EndTime;
							listingEndTime = missingListing.EndTime;
						}
						listingEndTime = listing.EndTime;
					}
				}
				else
				{
					listingEndTime = listing.EndTime;
				}
			}
			// fill in the rest
			tsFrom = listingEndTime;
			// Placeholders come in whole 30-minute steps, so the last one can end after this
			// limit.
			DateTime tsTo = DateTime.Now.AddDays(8);
			while (tsFrom < tsTo)
			{
				EPGEvent missingListing = new EPGEvent();
				missingListing.OID = -1;
				missingListing.Title = noShowDetails;
				missingListing.ChannelOID = channel.OID;
				missingListing.StartTime = tsFrom;
				missingListing.EndTime = tsFrom.AddMinutes(30);
				listings.Add(missingListing);
				tsFrom = tsFrom.AddMinutes(30);
			}
			Logger.Debug("LoadChannelListings done  (listings = " + listings.Count + ")");
			this.channelListingCache[channel.OID] = listings;
			
			// this is a simple LRU cache to keep memory usage down
			if (mostRecentlyUsedChannels.Contains(channel.OID))
			{
				mostRecentlyUsedChannels.Remove(channel.OID);
			}
			mostRecentlyUsedChannels.AddLast(channel.OID);
			// Evicts from the front, removing channels in the order they were loaded.
			while (this.channelListingCache.Count > maxCacheChannels)
			{
				int t = mostRecentlyUsedChannels.First.Value;
				mostRecentlyUsedChannels.RemoveFirst();
				this.channelListingCache.Remove(t);
			}
		}
		
		public List<EPGEvent> GetListings(Channel channel)
		{
			if (!this.channelListingCache.ContainsKey(channel.OID))
			{
				LoadChannelListings(channel);
			}
			// Returns the cached list itself, so callers share one instance.
			return this.channelListingCache[channel.OID];
		}
		
		// this is needed to prevent duplicate listing on UI
		DateTime lastVisibleStartTime = DateTime.MinValue;
		Dictionary<int, List<EPGEvent>> lastVisibleChannelListingsCache = new Dictionary<int, List<EPGEvent>>();
		
		public List<EPGEvent> GetListings(Channel channel, DateTime visibleStartTime, DateTime visibleEndTime)
		{
			// Results are keyed only by the start time, so a call with the same start but a
			// different end reuses the earlier results.
			if (lastVisibleStartTime != visibleStartTime)
			{
				lastVisibleStartTime = visibleStartTime;
				lastVisibleChannelListingsCache = new Dictionary<int, List<EPGEvent>>();
			}
			if (lastVisibleChannelListingsCache.ContainsKey(channel.OID))
			{
				return lastVisibleChannelListingsCache[channel.OID];
			}
			// Converted only after the cache lookup, because cached listings are compared in UTC.
			visibleStartTime = visibleStartTime.ToUniversalTime();
			visibleEndTime = visibleEndTime.ToUniversalTime();
			if (!this.channelListingCache.ContainsKey(channel.OID))
			{
				LoadChannelListings(channel);
			}
			List<EPGEvent> listings = new List<EPGEvent>();
			foreach (EPGEvent listing in this.channelListingCache[channel.OID])
			{
				bool isVisible = false;
				// An event is kept if it starts inside the window, ends inside it, or covers all
				// of it, e.g. for a 20:00–21:00 window an event from 19:30 to 21:30 matches only
				// the third test.
				if (listing.StartTime >= visibleStartTime && listing.StartTime < visibleEndTime)
				{
					isVisible = true;
				}
				else if (listing.EndTime > visibleStartTime && listing.EndTime < visibleEndTime)
				{
					isVisible = true;
				}
				else if (listing.StartTime <= visibleStartTime && listing.EndTime >= visibleEndTime)
				{
					isVisible = true;
				}
				if (isVisible)
				{
					listings.Add(listing);
				}
			}
			lastVisibleChannelListingsCache[channel.OID] = listings;
			return listings;
		}
	}
}
