/*
 * Exercises the data layer against the user database. It covers guide events round-tripping
 * through their text form, and events queried by channel, time window and name. It covers
 * scheduled and recurring recordings saved, looked up each way and deleted, plus the day-mask
 * flags. It also covers the event bus, which delivers notifications to one client or to all, and
 * remembered values kept per client. Rows are kept apart by Unique names and by channel OIDs in
 * the 9000s. Times come from Hour, so they sit on whole UTC hours relative to now. Some checks
 * bypass the model and open the database file with SQLite to see what was stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;
using NorveRix;
using Xunit;

namespace Tests
{
    public class DataModelTests
    {
        // Whole seconds in UTC, as the guide stores them.
        private static DateTime Hour(int hoursFromNow)
        {
            // Truncates the current UTC time to the hour, then adds the offset. At 14:37 UTC,
            // Hour(2) is 16:00:00 and Hour(-3) is 11:00:00, so stored and expected times compare
            // exactly.
            DateTime now = DateTime.UtcNow;
            return new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc).AddHours(hoursFromNow);
        }

        private static string Unique(string name)
        {
            // Appends a space and eight hex digits of a new Guid, e.g. "News 1a2b3c4d", so name
            // lookups only see rows this run wrote.
            return name + " " + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        private static EPGEvent NewEvent(int channelOID, string title, DateTime start, int hours)
        {
            // A minimal event whose end lies a whole number of hours after its start; every other
            // field keeps its default.
            EPGEvent ev = new EPGEvent();
            ev.ChannelOID = channelOID;
            ev.Title = title;
            ev.StartTime = start;
            ev.EndTime = start.AddHours(hours);
            return ev;
        }

        private static void AssertSameEvent(EPGEvent expected, EPGEvent actual)
        {
            // Compares every stored field one by one and also requires the loaded start time to be
            // marked UTC. The lists are compared element by element, in order.
            Assert.NotNull(actual);
            Assert.Equal(expected.OID, actual.OID);
            Assert.Equal(expected.ChannelOID, actual.ChannelOID);
            Assert.Equal(expected.Title, actual.Title);
            Assert.Equal(expected.Subtitle, actual.Subtitle);
            Assert.Equal(expected.Description, actual.Description);
            Assert.Equal(expected.StartTime, actual.StartTime);
            Assert.Equal(expected.EndTime, actual.EndTime);
            Assert.Equal(DateTimeKind.Utc, actual.StartTime.Kind);
            Assert.Equal(expected.UniqueID, actual.UniqueID);
            Assert.Equal(expected.OriginalAirDate, actual.OriginalAirDate);
            Assert.Equal(expected.Season, actual.Season);
            Assert.Equal(expected.Episode, actual.Episode);
            Assert.Equal(expected.Aspect, actual.Aspect);
            Assert.Equal(expected.Audio, actual.Audio);
            Assert.Equal(expected.Quality, actual.Quality);
            Assert.Equal(expected.Rating, actual.Rating);
            Assert.Equal(expected.StarRating, actual.StarRating);
            Assert.Equal(expected.Significance, actual.Significance);
            Assert.Equal(expected.FirstRun, actual.FirstRun);
            Assert.Equal(expected.Genres, actual.Genres);
            Assert.Equal(expected.EncodedGenres, actual.EncodedGenres);
            Assert.Equal(expected.Cast, actual.Cast);
            Assert.Equal(expected.Crew, actual.Crew);
        }

        [Fact]
        public void EventWithEveryFieldSurvivesToStringAndParse()
        {
            // The &, <, quotes, newline and non-ASCII letters check that the text form escapes
            // each of them and restores it.
            EPGEvent ev = NewEvent(7, "Tom & Jerry <Special>", Hour(2), 1);
            ev.OID = 1234;
            ev.Subtitle = "Part \"one\"";
            ev.Description = "Line one\nLine two with ünïcode & <tags>";
            ev.UniqueID = "EP012345670012";
            ev.OriginalAirDate = new DateTime(1999, 5, 4, 0, 0, 0, DateTimeKind.Utc);
            ev.Season = 3;
            ev.Episode = 12;
            ev.Aspect = "16:9";
            ev.Audio = "Stereo";
            ev.Quality = "HD";
            ev.Rating = "TV-PG";
            ev.StarRating = "3.5";
            ev.Significance = "Premiere";
            ev.FirstRun = true;
            ev.Genres.AddRange(new[] { "Comedy", "Animation" });
            ev.Cast.Add("Actor One");
            ev.Cast.Add("Actor Two");
            ev.Crew.Add("Director X");

            // Recordings keep the text in event_details and read it back.
            ScheduledRecording recording = new ScheduledRecording { Name = ev.Title, StartTime = ev.StartTime, EndTime = ev.EndTime, CachedEventDetails = ev.ToString() };
            // Saving and reloading the recording takes the text through the database rather than
            // only through memory.
            recording.Save();

            AssertSameEvent(ev, EPGEvent.Parse(ScheduledRecording.LoadByOID(recording.OID).CachedEventDetails));
            // Genres are encoded by joining them with semicolons, in list order.
            Assert.Equal("Comedy;Animation", ev.EncodedGenres);
        }

        [Fact]
        public void ParseGivesNullForMissingOrUnreadableDetails()
        {
            // Missing text, text that is not XML, and XML with a different root all give null
            // rather than an exception.
            Assert.Null(EPGEvent.Parse(null));
            Assert.Null(EPGEvent.Parse(""));
            Assert.Null(EPGEvent.Parse("not xml at all"));
            Assert.Null(EPGEvent.Parse("<Other />"));
            // An event with nothing set still round-trips. An unset Significance reads back as
            // empty and an unset air date as DateTime.MinValue.
            EPGEvent plain = EPGEvent.Parse(new EPGEvent().ToString());
            Assert.Equal("", plain.Significance);
            Assert.Equal(DateTime.MinValue, plain.OriginalAirDate);
        }

        [Fact]
        public void EventsOfTwoChannelsComeBackByChannelTimeWindowAndName()
        {
            Channel one = new Channel { OID = 9101 };
            Channel two = new Channel { OID = 9102 };
            string news = Unique("News");
            string film = Unique("Film");

            EPGEvent early = NewEvent(one.OID, news, Hour(1), 1);
            EPGEvent late = NewEvent(one.OID, film, Hour(2), 2);
            EPGEvent other = NewEvent(two.OID, news, Hour(1), 1);
            early.Genres.Add("News");
            early.Cast.Add("Presenter");
            early.FirstRun = true;
            // The events are saved out of time order (late first), so any ordering in the listing
            // comes from the query.
            foreach (EPGEvent ev in new[] { late, early, other })
                ev.Save();
            // Save assigns a positive OID.
            Assert.True(early.OID > 0);

            // The window takes what overlaps it, from its own channel, in time order.
            List<EPGEvent> window = EPGEvent.GetListingsForTimePeriodForChannel(one, Hour(1).AddMinutes(30), Hour(3));
            // The window from 1:30 to 3:00 overlaps early (1:00 to 2:00) and late (2:00 to 4:00),
            // and early comes back first.
            Assert.Equal(new[] { early.OID, late.OID }, window.Select(e => e.OID));
            AssertSameEvent(early, window[0]);
            // From Hour(2), early is left out because it ends exactly at 2:00. An event that ends
            // at the window's start does not count as overlapping it.
            Assert.Equal(new[] { late.OID }, EPGEvent.GetListingsForTimePeriodForChannel(one, Hour(2), Hour(5)).Select(e => e.OID));
            // Channel two's window ignores channel one's events, even though other shares early's
            // title and time.
            Assert.Equal(new[] { other.OID }, EPGEvent.GetListingsForTimePeriodForChannel(two, Hour(0), Hour(5)).Select(e => e.OID));

            // LoadByName matches the exact title across channels. Its order is not asserted, so
            // both sides are sorted before comparing.
            Assert.Equal(new[] { early.OID, other.OID }.OrderBy(o => o), EPGEvent.LoadByName(news).Select(e => e.OID).OrderBy(o => o));
            // Substring(2, 8) of e.g. "Film 1a2b3c4d" is "lm 1a2b3". That is a partial match, but
            // it still carries part of the unique suffix, so only late qualifies.
            Assert.Equal(new[] { late.OID }, EPGEvent.LoadByNameLike(film.Substring(2, 8)).Select(e => e.OID));
            // A start window of one minute either side of Hour(1) finds other on channel two by
            // its title.
            Assert.Equal(other.OID, EPGEvent.LoadByNameAndTime(two.OID, news, Hour(1).AddMinutes(-1), Hour(1).AddMinutes(1)).OID);
            // The film title has no showing on channel two, so the same window gives null.
            Assert.Null(EPGEvent.LoadByNameAndTime(two.OID, film, Hour(1).AddMinutes(-1), Hour(1).AddMinutes(1)));
            AssertSameEvent(late, EPGEvent.LoadByOID(late.OID));
            // An OID that was never assigned gives null.
            Assert.Null(EPGEvent.LoadByOID(-5));

            // A showing that has ended is no longer offered by name.
            EPGEvent past = NewEvent(two.OID, news, Hour(-3), 1);
            past.Save();
            // past ended at Hour(-2). It is stored, but it is left out of the by-name list that
            // still holds early and other.
            Assert.DoesNotContain(past.OID, EPGEvent.LoadByName(news).Select(e => e.OID));
        }

        [Fact]
        public void ScheduledRecordingIsSavedFoundByEachLookupAndDeleted()
        {
            // Channel 9201 and recurrence 9301 must belong to this row alone, because the lookups
            // below expect exactly its one OID.
            ScheduledRecording recording = new ScheduledRecording
            {
                Name = Unique("Show"),
                ChannelOID = 9201,
                ChannelName = "Nine",
                Filename = "/recordings/" + Guid.NewGuid().ToString("N") + ".ts",
                Status = RecordingStatus.Pending,
                StartTime = Hour(5),
                EndTime = Hour(6),
                RecurrenceOID = 9301,
                Quality = RecordingQuality.High,
                PrePadding = 2,
                PostPadding = 5,
                Yellow = true
            };
            recording.Save();
            int oid = recording.OID;
            Assert.True(oid > 0);

            ScheduledRecording loaded = ScheduledRecording.LoadByOID(oid);
            Assert.Equal(recording.Name, loaded.Name);
            Assert.Equal(recording.StartTime, loaded.StartTime);
            // Duration is in seconds: Hour(5) to Hour(6) gives 3600.
            Assert.Equal(3600, (int)loaded.Duration);
            Assert.Equal(RecordingQuality.High, loaded.Quality);
            Assert.True(loaded.Yellow);
            // Red was never set, so it reads back false.
            Assert.False(loaded.Red);
            Assert.Equal(oid, ScheduledRecording.LoadFromFileName(recording.Filename).OID);
            Assert.Equal(new[] { oid }, ScheduledRecording.LoadAllForRecurrenceOID(9301).Select(r => r.OID));
            Assert.Equal(new[] { oid }, ScheduledRecording.LoadPendingForChannel(9201).Select(r => r.OID));
            Assert.Equal(new[] { oid }, ScheduledRecording.LoadAll(true, 9201).Select(r => r.OID));
            Assert.Contains(oid, ScheduledRecording.LoadAll().Select(r => r.OID));
            Assert.DoesNotContain(oid, ScheduledRecording.LoadCompleted().Select(r => r.OID));

            // The flag toggles the screens run against the table are read back.
            SqlOnUserDatabase("update SCHEDULED_RECORDING set yellow=null where oid=" + oid);
            // A NULL flag column reads back as false rather than failing the load.
            Assert.False(ScheduledRecording.LoadByOID(oid).Yellow);

            // Changing the status to Completed and saving moves the row out of the pending list
            // for its channel and into the completed list.
            loaded.Status = RecordingStatus.Completed;
            loaded.Save();
            Assert.Contains(oid, ScheduledRecording.LoadCompleted().Select(r => r.OID));
            Assert.Empty(ScheduledRecording.LoadPendingForChannel(9201));

            // After Delete, every lookup, whether by OID, file name or recurrence, comes back
            // empty.
            loaded.Delete();
            Assert.Null(ScheduledRecording.LoadByOID(oid));
            Assert.Null(ScheduledRecording.LoadFromFileName(recording.Filename));
            Assert.Empty(ScheduledRecording.LoadAllForRecurrenceOID(9301));
        }

        [Fact]
        public void LoadAllKeepsActiveOrRecordedByStatus()
        {
            int channel = 9202;
            Dictionary<RecordingStatus, int> oids = new Dictionary<RecordingStatus, int>();
            // Saves one row per status. Each starts at the hour given by the status's numeric
            // value, so the rows get distinct start times in status order.
            foreach (RecordingStatus status in new[] { RecordingStatus.Scheduled, RecordingStatus.Conflict, RecordingStatus.InProgress, RecordingStatus.Recorded, RecordingStatus.Failed, RecordingStatus.Cancelled })
            {
                ScheduledRecording r = new ScheduledRecording { Name = status.ToString(), ChannelOID = channel, Status = status, StartTime = Hour((int)status), EndTime = Hour((int)status + 1) };
                r.Save();
                // The dictionary is keyed by the saved statuses. The lookups below use other
                // status names, which only works because those names share values with the saved
                // ones; a missing key would throw.
                oids[status] = r.OID;
            }

            // Active: what is still to record, recording or ready to watch (the playback popup
            // picks its Ready recordings from this list).
            Assert.Equal(new[] { oids[RecordingStatus.Pending], oids[RecordingStatus.Recording], oids[RecordingStatus.Ready], oids[RecordingStatus.Conflict] },
                ScheduledRecording.LoadAll(true, channel, false).Select(r => r.OID));
            // With the flags the other way round, the list holds the rows that are recording or
            // finished: in progress, completed and failed. Cancelled and conflict rows are not
            // among them.
            Assert.Equal(new[] { oids[RecordingStatus.Recording], oids[RecordingStatus.Completed], oids[RecordingStatus.Failed] },
                ScheduledRecording.LoadAll(false, channel, true).Select(r => r.OID));
            // With both flags false, nothing is filtered by status, so all six rows of channel
            // 9202 come back.
            Assert.Equal(6, ScheduledRecording.LoadAll(false, channel, false).Count);
            // The names the client and the engine give one state are the same value.
            Assert.Equal(RecordingStatus.Ready, ScheduledRecording.LoadByOID(oids[RecordingStatus.Recorded]).Status);
        }

        [Fact]
        public void RecurringRecordingIsSavedFoundAndDeleted()
        {
            Channel channel = new Channel { OID = 9401, Name = "Four" };
            // low has the larger Priority number. high copies its MatchRules and is saved
            // disabled.
            RecurringRecording low = new RecurringRecording { Name = Unique("Series"), Priority = 5 };
            low.Channel = channel;
            low.StartTime = Hour(20);
            low.EndTime = Hour(21);
            low.DayMask = DayMask.Weekdays;
            low.Keep = 4;
            low.EPGTitle = "Series";
            low.OnlyNewEpisodes = true;
            low.Quality = RecordingQuality.Medium;
            low.Save();
            RecurringRecording high = new RecurringRecording { Name = Unique("Series"), Priority = 1, MatchRules = low.MatchRules, Enabled = false };
            high.Save();

            RecurringRecording loaded = RecurringRecording.LoadByOID(low.OID);
            Assert.Equal(low.Name, loaded.Name);
            Assert.Equal(9401, loaded.ChannelOID);
            Assert.Equal("Four", loaded.ChannelName);
            Assert.Equal(low.StartTime, loaded.StartTime);
            Assert.Equal(DayMask.Weekdays, loaded.DayMask);
            Assert.Equal(4, loaded.Keep);
            Assert.True(loaded.OnlyNewEpisodes);
            Assert.Equal(RecordingQuality.Medium, loaded.Quality);
            Assert.Null(loaded.AdvancedRules);
            // Setting Channel fills ChannelOID and ChannelName. It also writes the channel name
            // into the match rules document under /Rules/ChannelName.
            Assert.Equal("Four", loaded.MatchRulesDoc.SelectSingleNode("/Rules/ChannelName").InnerText);
            Assert.False(RecurringRecording.LoadByOID(high.OID).Enabled);
            Assert.Equal(low.MatchRules, RecurringRecording.LoadByOID(high.OID).MatchRules);

            // Only this test's two rows are kept, in the order LoadAll(true) returns them.
            // Priority 1 comes before 5, and the disabled high is still listed.
            List<int> byPriority = RecurringRecording.LoadAll(true).Select(r => r.OID).Where(o => o == low.OID || o == high.OID).ToList();
            Assert.Equal(new[] { high.OID, low.OID }, byPriority);
            Assert.Contains(high.OID, RecurringRecording.LoadAll().Select(r => r.OID));

            // After Delete, the row is gone both by OID and from the full list.
            low.Delete();
            Assert.Null(RecurringRecording.LoadByOID(low.OID));
            Assert.DoesNotContain(low.OID, RecurringRecording.LoadAll().Select(r => r.OID));
        }

        [Fact]
        public void RecurringDayFlagsFollowTheDayMask()
        {
            RecurringRecording recurring = new RecurringRecording();
            // A new recurrence covers every day and has no channel.
            Assert.Equal(DayMask.Everyday, recurring.DayMask);
            Assert.Null(recurring.Channel);

            // The popups build a single day as 1 << DayOfWeek.
            recurring.DayMask = (DayMask)(1 << (int)DayOfWeek.Tuesday);
            // DayOfWeek.Tuesday is 2, so the mask is 1 << 2 = 4, the Tuesday bit. Each day
            // property reads its own bit of the mask.
            Assert.True(recurring.Tuesday);
            Assert.False(recurring.Monday);
            recurring.Thursday = true;
            // Setting Thursday ORs its bit in, and clearing Tuesday then removes only Tuesday's
            // bit.
            Assert.Equal(DayMask.Tuesday | DayMask.Thursday, recurring.DayMask);
            recurring.Tuesday = false;
            Assert.Equal(DayMask.Thursday, recurring.DayMask);

            recurring.DayMask = DayMask.Weekdays;
            recurring.Saturday = true;
            recurring.Sunday = true;
            // Weekdays plus both weekend days equals Everyday, which is the same value as AllDays.
            Assert.Equal(DayMask.Everyday, recurring.DayMask);
            Assert.Equal(DayMask.AllDays, recurring.DayMask);
            // PeriodDescription names the pattern. The full week begins with "Every day", and the
            // weekend mask gives "Weekends".
            Assert.StartsWith("Every day", recurring.PeriodDescription);
            recurring.DayMask = DayMask.DayMaskWeekend;
            Assert.Equal("Weekends", recurring.PeriodDescription);
        }

        /// <summary>
        /// Records each notification as its name, or as name:arg when an argument is given. When
        /// Throws is set, it throws after recording, so a failing listener can be seen both to fire
        /// and to fail.
        /// </summary>
        private class Listener : IEventNotification
        {
            public List<string> Heard = new List<string>();
            public bool Throws;

            public void Notify(string eventName, object eventArg)
            {
                Heard.Add(eventName + (eventArg == null ? "" : ":" + eventArg));
                if (Throws)
                    throw new InvalidOperationException("listener failed");
            }
        }

        [Fact]
        public void ClientListenerHearsOnlyItsOwnClient()
        {
            // The bus is a shared instance, so each test uses fresh Guid session ids and removes
            // what it adds.
            EventBus bus = EventBus.GetInstance();
            string sidA = Guid.NewGuid().ToString();
            string sidB = Guid.NewGuid().ToString();
            Listener a = new Listener();
            Listener b = new Listener();
            bus.AddListener(sidA, a);
            bus.AddListener(sidB, b);

            bus.NotifyClient(sidA, "RELOAD_RECORDINGS");
            bus.NotifyClient(sidB, "PLAYBACK_TITLE", "[show]");
            // Each listener hears only what was posted to its own session id, with the argument
            // appended as text.
            Assert.Equal(new[] { "RELOAD_RECORDINGS" }, a.Heard);
            Assert.Equal(new[] { "PLAYBACK_TITLE:[show]" }, b.Heard);

            bus.RemoveListener(sidB, b);
            bus.NotifyClient(sidB, "EXIT");
            // After RemoveListener, b hears nothing more; Single means its count stayed at one.
            Assert.Single(b.Heard);

            bus.UnregisterClient(sidA);
            bus.NotifyClient(sidA, "EXIT");
            // UnregisterClient stops delivery to a the same way.
            Assert.Single(a.Heard);
        }

        [Fact]
        public void BroadcastReachesEveryListenerOnceEvenPastOneThatFails()
        {
            EventBus bus = EventBus.GetInstance();
            string sid = Guid.NewGuid().ToString();
            Listener failing = new Listener { Throws = true };
            Listener client = new Listener();
            Listener global = new Listener();
            // failing is registered first, and client is added twice under the same id.
            bus.AddListener(sid, failing);
            bus.AddListener(sid, client);
            bus.AddListener(sid, client);
            bus.AddListener(global);
            string name = "TEST_" + Guid.NewGuid().ToString("N");

            bus.Notify(name, 1);
            // The second post goes to a session id that no listener is registered under.
            bus.NotifyClient(Guid.NewGuid().ToString(), name);

            // Although it was added twice, client hears the broadcast once, and the exception
            // thrown by failing does not keep the broadcast from it.
            Assert.Equal(new[] { name + ":1" }, client.Heard.Where(h => h.StartsWith(name)));
            // failing heard the broadcast once, before throwing. Only global hears the post to the
            // unknown session.
            Assert.Equal(new[] { name + ":1" }, failing.Heard.Where(h => h.StartsWith(name)));
            // A global listener also hears what is posted to any one client.
            Assert.Equal(new[] { name + ":1", name }, global.Heard.Where(h => h.StartsWith(name)));
            // The global listener and the session are removed so the shared bus does not keep them
            // for later tests.
            bus.RemoveListener(null, global);
            bus.UnregisterClient(sid);
        }

        [Fact]
        public void RememberedValuesArePerClientAndStoredInTheDatabase()
        {
            string key = Unique("LastChannel");
            string client = Guid.NewGuid().ToString();
            string seenByOtherThread = null;
            // Run after SetClient, the other thread still reports "local", so the current client
            // is held per thread and defaults to "local".
            Thread other = new Thread(() => seenByOtherThread = Remembered.GetClient());
            try
            {
                Remembered.SetClient(client);
                // A fresh key has no value. The second argument of GetValue is the fallback used
                // when nothing is stored.
                Assert.Null(Remembered.GetValue(key));
                Remembered.SetValue(key, "101");
                Assert.Equal("101", Remembered.GetValue(key, "1"));
                other.Start();
                other.Join();

                Remembered.SetClient("someone-else");
                // Another client sees only the fallback, while passing the first client's id
                // explicitly reads that client's value.
                Assert.Equal("1", Remembered.GetValue(key, "1"));
                Assert.Equal("101", Remembered.GetValue(key, "1", client));
                Assert.Equal("local", seenByOtherThread);

                // Kept in the user database, so a restart reads it back.
                using (SqliteConnection conn = new SqliteConnection("Data Source=" + TestEnvironment.UserData + "ixdelia.db3"))
                {
                    conn.Open();
                    SqliteCommand cmd = conn.CreateCommand();
                    // Reads the stored row directly, keyed by client and name, to show that
                    // SetValue wrote through to ixdelia.db3.
                    cmd.CommandText = "select value from REMEMBERED where client=$c and name=$n";
                    cmd.Parameters.AddWithValue("$c", client);
                    cmd.Parameters.AddWithValue("$n", key);
                    Assert.Equal("101", cmd.ExecuteScalar());
                }

                Remembered.SetClient(client);
                // Setting null clears the value, so the read gives null, as for a key that was
                // never set.
                Remembered.SetValue(key, null);
                Assert.Null(Remembered.GetValue(key));
            }
            finally
            {
                // Runs even on failure, so the test's client id is not left set on this thread.
                Remembered.SetClient(null);
            }
        }

        /// <summary>
        /// Runs one SQL statement directly against the user database file, bypassing the model. It
        /// is used here to set a flag column to NULL.
        /// </summary>
        private static void SqlOnUserDatabase(string sql)
        {
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + TestEnvironment.UserData + "ixdelia.db3"))
            {
                conn.Open();
                SqliteCommand cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }
    }
}
