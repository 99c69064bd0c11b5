using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorveRix;
using TalneNia;
using TalneNia.Streaming;
using TalneNia.Visible;
using Xunit;
using static Tests.TestEnvironment;

namespace Tests
{
    /// <summary>
    /// The engine's schedule rules on the IPTV server of RequestFamiliesTests (two channels on two
    /// connections), through the request API and the schedule helper.
    /// </summary>
    public class ScheduleRulesTests : IClassFixture<IPTVServer>
    {
        private IPTVServer server;

        public ScheduleRulesTests(IPTVServer server)
        {
            this.server = server;
        }

        private string Stat(string query)
        {
            return server.Xml(query + "&sid=" + server.Sid).SelectSingleNode("/rsp/@stat").Value;
        }

        /// <summary>
        /// As setting.m3u.connections stores them.
        /// </summary>
        private void Connections(int connections)
        {
            CaptureSource source = CaptureSource.LoadByOID(server.Source.OID);
            ((IPTVRecorder)source.Recorder).MaxConnections = connections;
            source.Save();
            RecordingServiceProxy.GetServiceInstance().ReloadSettings();
        }

        [Fact]
        public void ATimeslotRuleOverMidnightSchedulesGoesWithItsRecordingsAndOverlapsCountConnections()
        {
            // A 23:30-00:00 show kept by its time slot, the rule's padding edited, then the rule deleted.
            DateTime start = DateTime.Today.AddDays(1).AddHours(23.5).ToUniversalTime();
            EPGEvent late = new EPGEvent() { ChannelOID = server.Channels[0].OID, Title = "Late Rules", StartTime = start, EndTime = start.AddMinutes(30) };
            late.Save();
            Assert.Equal("ok", Stat("method=recording.recurring.save&recurring_type=3&event_id=" + late.OID));
            int rule = ScheduledRecording.LoadAll().Single(r => r.EventOID == late.OID).RecurrenceOID;
            Assert.Equal("ok", Stat("method=recording.recurring.save&recurring_type=3&event_id=" + late.OID + "&recurring_id=" + rule + "&pre_padding=2&post_padding=3"));
            Assert.Equal(3, ScheduledRecording.LoadAllForRecurrenceOID(rule).Single().PostPadding);
            Assert.Equal("ok", Stat("method=recording.recurring.delete&recurring_id=" + rule));
            Assert.Empty(ScheduledRecording.LoadAllForRecurrenceOID(rule));

            // One connection: X, then Y on the other channel after it; W on Y's channel spans both.
            Connections(1);
            IScheduleHelper helper = ScheduleHelperFactory.GetScheduleHelper();
            DateTime t = DateTime.UtcNow.AddHours(5);
            ScheduledRecording x = helper.ScheduleRecording("X", server.Channels[0].OID, t.AddMinutes(1), t.AddMinutes(3), 0, 0, RecordingQuality.Default);
            ScheduledRecording y = helper.ScheduleRecording("Y", server.Channels[1].OID, t.AddMinutes(4), t.AddMinutes(5), 0, 0, RecordingQuality.Default);
            Assert.NotNull(y);
            Assert.Null(helper.ScheduleRecording("W", server.Channels[1].OID, t, t.AddMinutes(5), 0, 0, RecordingQuality.Default));
            Assert.Equal(RecordingStatus.Pending, ScheduledRecording.LoadByOID(x.OID).Status);
            helper.DeleteRecording(x);
            helper.DeleteRecording(y);
            Connections(2);
        }

        [Fact]
        public void AOneOffRecordingKeepsItsShowingWhenTheGuideIsStoredAgain()
        {
            // "Rerun News" every two hours; the later showing is kept, then the guide update stores
            // the showings again under other OIDs.
            Channel channel = server.Channels[0];
            DateTime now = DateTime.UtcNow, start = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc).AddHours(8);
            Func<string, int, EPGEvent> showing = (title, hours) => new EPGEvent() { ChannelOID = channel.OID, Title = title, StartTime = start.AddHours(hours), EndTime = start.AddHours(hours + 1) };
            EPGManager.GetInstance().SaveChannelListings(new Dictionary<Channel, List<EPGEvent>> { { channel, new List<EPGEvent> { showing("Rerun News", 0), showing("Rerun News", -2) } } });
            Assert.Equal("ok", Stat("method=recording.save&event_id=" + EPGEvent.LoadByNameAndTime(channel.OID, "Rerun News", start, start).OID));
            EPGManager.GetInstance().SaveChannelListings(new Dictionary<Channel, List<EPGEvent>> { { channel, new List<EPGEvent> { showing("Weather", -3), showing("Rerun News", -2), showing("Rerun News", 0) } } });
            RecordingServiceProxy.GetServiceInstance().UpdateOneOffRecordings();
            ScheduledRecording kept = ScheduledRecording.LoadAll().Single(r => r.Name == "Rerun News");
            Assert.Equal(start, kept.StartTime);
            ScheduleHelperFactory.GetScheduleHelper().DeleteRecording(kept);
        }

        [Fact]
        public void AKeptLiveBufferStaysAndConflictsAndTimeoutFollowChanges()
        {
            SettingsHelper settings = SettingsHelper.GetInstance();
            string timeout = settings.GetSetting("/Settings/Recording/LiveStreamTimeout", "60");
            settings.SetSetting("/Settings/Recording/TimeshiftMode", "EPG Based");
            settings.Save();
            try
            {
                // The show on air kept from the session's live buffer, then the client leaves (Stop),
                // and its next stream stops the old one again.
                LiveStreamingHelper live = new LiveStreamingHelper();
                string reason;
                Assert.True(live.Start(new Dictionary<string, string> { { "channel_id", server.Channels[0].OID.ToString() }, { "sid", server.Sid } }, out reason), reason);
                string buffer = live.GetFilename();
                Assert.True(WaitFor(() => File.Exists(buffer) && new FileInfo(buffer).Length > 0, 15000));
                EPGEvent onAir = EPGEvent.GetListingsForTimePeriodForChannel(server.Channels[0], DateTime.UtcNow, DateTime.UtcNow.AddSeconds(1)).Single();
                Assert.Equal("ok", Stat("method=recording.save&event_id=" + onAir.OID));
                live.Stop();
                live.Stop();
                ScheduledRecording kept = ScheduledRecording.LoadAll().Single(r => r.EventOID == onAir.OID);
                Assert.Equal(buffer, kept.Filename);
                Assert.Equal(RecordingStatus.Completed, kept.Status);
                Assert.True(File.Exists(buffer));
                ScheduleHelperFactory.GetScheduleHelper().DeleteRecording(kept);

                // Fewer connections show their conflict at once, and deleting its cause clears it.
                IScheduleHelper helper = ScheduleHelperFactory.GetScheduleHelper();
                DateTime t = DateTime.UtcNow.AddHours(5);
                ScheduledRecording first = helper.ScheduleRecording("First", server.Channels[0].OID, t, t.AddMinutes(30), 0, 0, RecordingQuality.Default);
                ScheduledRecording second = helper.ScheduleRecording("Second", server.Channels[1].OID, t, t.AddMinutes(30), 0, 0, RecordingQuality.Default);
                Connections(1);
                Assert.Equal(RecordingStatus.Conflict, ScheduledRecording.LoadByOID(second.OID).Status);
                helper.DeleteRecording(first);
                Assert.Equal(RecordingStatus.Pending, ScheduledRecording.LoadByOID(second.OID).Status);
                helper.DeleteRecording(second);
                Connections(2);

                // A changed live stream timeout holds for a stream not renewed.
                settings.SetSetting("/Settings/Recording/LiveStreamTimeout", "1");
                ChannelMapping mapping;
                Assert.NotEqual(0, RecordingServiceProxy.GetServiceInstance().StartStream(server.Channels[1].OID, "LIVE&rules.ts", 0, out mapping, out reason));
                Assert.True(WaitFor(() => !RecordingServiceProxy.GetServiceInstance().GetServerStatus().Contains("<LiveTV"), 5000));
            }
            finally
            {
                settings.SetSetting("/Settings/Recording/LiveStreamTimeout", timeout);
                settings.SetSetting("/Settings/Recording/TimeshiftMode", "Time Based");
                settings.Save();
            }
        }
    }
}
