using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Xml;

namespace NorveRix
{
    /// <summary>
    /// A series to record again and again: a row of RECURRING_RECORDING. Its settings live in
    /// the match rules, an XML &lt;Rules&gt; document (ChannelOID, ChannelName, StartTime, EndTime,
    /// DayMask, Keep, padding, Quality, and EPGTitle, AdvancedRules, OnlyNewEpisodes,
    /// RecordingDirectoryID ... when set), which is what backups export and import.
    /// </summary>
    public class RecurringRecording
    {
        public int OID { get; set; }
        public string Name { get; set; } = "";
        public bool Enabled { get; set; } = true;
        public int Priority { get; set; }

        private XmlDocument matchRulesDoc = NewRules();

        private static XmlDocument NewRules()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<Rules />");
            return doc;
        }

        public XmlDocument MatchRulesDoc
        {
            get { return matchRulesDoc; }
        }

        /// <summary>
        /// The rules as XML text; setting it replaces every setting held in them.
        /// </summary>
        public string MatchRules
        {
            get { return matchRulesDoc.OuterXml; }
            set
            {
                XmlDocument doc = NewRules();
                if (!String.IsNullOrEmpty(value))
                    doc.LoadXml(value);
                matchRulesDoc = doc;
            }
        }

        private string GetRule(string name)
        {
            XmlNode node = matchRulesDoc.DocumentElement.SelectSingleNode(name);
            return node == null ? null : node.InnerText;
        }

        private void SetRule(string name, string value)
        {
            XmlNode node = matchRulesDoc.DocumentElement.SelectSingleNode(name);
            if (value == null)
            {
                if (node != null)
                    matchRulesDoc.DocumentElement.RemoveChild(node);
                return;
            }
            if (node == null)
                node = matchRulesDoc.DocumentElement.AppendChild(matchRulesDoc.CreateElement(name));
            node.InnerText = value;
        }

        private int GetIntRule(string name)
        {
            string value = GetRule(name);
            return value == null ? 0 : Int32.Parse(value, CultureInfo.InvariantCulture);
        }

        private bool GetBoolRule(string name)
        {
            return GetRule(name) == "true";
        }

        private DateTime GetTimeRule(string name)
        {
            string value = GetRule(name);
            return value == null ? DateTime.MinValue : DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        public int ChannelOID
        {
            get { return GetIntRule("ChannelOID"); }
            set { SetRule("ChannelOID", value.ToString(CultureInfo.InvariantCulture)); }
        }

        public string ChannelName
        {
            get { return GetRule("ChannelName") ?? ""; }
            set { SetRule("ChannelName", value ?? ""); }
        }

        /// <summary>
        /// The channel recorded from, or null for any channel (ChannelOID 0); setting it sets
        /// ChannelOID and ChannelName.
        /// </summary>
        public Channel Channel
        {
            get { return ChannelOID == 0 ? null : Channel.LoadByOID(ChannelOID); }
            set
            {
                ChannelOID = value == null ? 0 : value.OID;
                ChannelName = value == null ? "" : value.Name;
            }
        }

        public DateTime StartTime
        {
            get { return GetTimeRule("StartTime"); }
            set { SetRule("StartTime", value.ToString("o", CultureInfo.InvariantCulture)); }
        }

        public DateTime EndTime
        {
            get { return GetTimeRule("EndTime"); }
            set { SetRule("EndTime", value.ToString("o", CultureInfo.InvariantCulture)); }
        }

        public DayMask DayMask
        {
            get { return GetRule("DayMask") == null ? DayMask.Everyday : (DayMask)GetIntRule("DayMask"); }
            set { SetRule("DayMask", ((int)value).ToString(CultureInfo.InvariantCulture)); }
        }

        private bool HasDay(DayMask day)
        {
            return (DayMask & day) == day;
        }

        private void SetDay(DayMask day, bool on)
        {
            DayMask = on ? (DayMask | day) : (DayMask & ~day);
        }

        public bool Sunday { get { return HasDay(DayMask.Sunday); } set { SetDay(DayMask.Sunday, value); } }
        public bool Monday { get { return HasDay(DayMask.Monday); } set { SetDay(DayMask.Monday, value); } }
        public bool Tuesday { get { return HasDay(DayMask.Tuesday); } set { SetDay(DayMask.Tuesday, value); } }
        public bool Wednesday { get { return HasDay(DayMask.Wednesday); } set { SetDay(DayMask.Wednesday, value); } }
        public bool Thursday { get { return HasDay(DayMask.Thursday); } set { SetDay(DayMask.Thursday, value); } }
        public bool Friday { get { return HasDay(DayMask.Friday); } set { SetDay(DayMask.Friday, value); } }
        public bool Saturday { get { return HasDay(DayMask.Saturday); } set { SetDay(DayMask.Saturday, value); } }

        public int Keep
        {
            get { return GetIntRule("Keep"); }
            set { SetRule("Keep", value.ToString(CultureInfo.InvariantCulture)); }
        }

        public int PrePadding
        {
            get { return GetIntRule("PrePadding"); }
            set { SetRule("PrePadding", value.ToString(CultureInfo.InvariantCulture)); }
        }

        public int PostPadding
        {
            get { return GetIntRule("PostPadding"); }
            set { SetRule("PostPadding", value.ToString(CultureInfo.InvariantCulture)); }
        }

        public RecordingQuality Quality
        {
            get { return (RecordingQuality)GetIntRule("Quality"); }
            set { SetRule("Quality", ((int)value).ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Title the guide must show; null when not set.
        /// </summary>
        public string EPGTitle
        {
            get { return GetRule("EPGTitle"); }
            set { SetRule("EPGTitle", value); }
        }

        /// <summary>
        /// Keyword ("KEYWORD: ...") or advanced rules; null when not set.
        /// </summary>
        public string AdvancedRules
        {
            get { return GetRule("AdvancedRules"); }
            set { SetRule("AdvancedRules", value); }
        }

        /// <summary>
        /// Where the recordings go ("[name]" of an extra recording directory); null for the default.
        /// </summary>
        public string RecordingDirectoryID
        {
            get { return GetRule("RecordingDirectoryID"); }
            set { SetRule("RecordingDirectoryID", value); }
        }

        public bool OnlyNewEpisodes
        {
            get { return GetBoolRule("OnlyNewEpisodes"); }
            set { SetRule("OnlyNewEpisodes", value ? "true" : "false"); }
        }

        /// <summary>
        /// Record in the time slot only, whatever the guide says.
        /// </summary>
        public bool Timeslot
        {
            get { return GetBoolRule("Timeslot"); }
            set { SetRule("Timeslot", value ? "true" : "false"); }
        }

        public bool IsManualRecording
        {
            get { return GetBoolRule("ManualRecording"); }
            set { SetRule("ManualRecording", value ? "true" : "false"); }
        }

        /// <summary>
        /// When it records, e.g. "Weekdays 20:00 - 21:00", "Mon, Thu 20:00 - 21:00", or the day
        /// part alone when it follows the guide rather than a time slot.
        /// </summary>
        public string PeriodDescription
        {
            get
            {
                DayMask mask = DayMask;
                string days;
                if (mask == DayMask.Everyday || mask == DayMask.Unknown)
                    days = "Every day";
                else if (mask == DayMask.Weekdays)
                    days = "Weekdays";
                else if (mask == DayMask.Weekends)
                    days = "Weekends";
                else
                {
                    List<string> names = new List<string>();
                    for (int day = 0; day < 7; day++)
                    {
                        if (HasDay((DayMask)(1 << day)))
                            names.Add(CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedDayName((DayOfWeek)day));
                    }
                    days = String.Join(", ", names);
                }
                if (!Timeslot && !IsManualRecording)
                    return days;
                return days + " " + StartTime.ToLocalTime().ToShortTimeString() + " - " + EndTime.ToLocalTime().ToShortTimeString();
            }
        }

        /// <summary>
        /// Inserts the recurring recording (OID 0 or less) and sets its OID, or updates the stored row.
        /// </summary>
        public void Save()
        {
            string sql = "insert into RECURRING_RECORDING (name, enabled, priority, match_rules) values (@p0, @p1, @p2, @p3)";
            if (OID > 0)
                sql = "update RECURRING_RECORDING set name=@p0, enabled=@p1, priority=@p2, match_rules=@p3 where oid=@p4";

            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection conn = helper.GetConnection();
            try
            {
                EPGEvent.CreateCommand(helper, conn, sql, Name, Enabled ? "Y" : "N", Priority, MatchRules, OID).ExecuteNonQuery();
                if (OID <= 0)
                    OID = Convert.ToInt32(helper.GetNewIdentity(conn));
            }
            finally
            {
                helper.FreeConnection(conn);
            }
        }

        /// <summary>
        /// Deletes the recurring recording and its recordings still to come (pending, in conflict or cancelled).
        /// </summary>
        public void Delete()
        {
            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection conn = helper.GetConnection();
            try
            {
                EPGEvent.CreateCommand(helper, conn, "delete from SCHEDULED_RECORDING where recurrence_oid=@p0 and status in (@p1, @p2, @p3)", OID,
                    (int)RecordingStatus.Pending, (int)RecordingStatus.Conflict, (int)RecordingStatus.Cancelled).ExecuteNonQuery();
                EPGEvent.CreateCommand(helper, conn, "delete from RECURRING_RECORDING where oid=@p0", OID).ExecuteNonQuery();
            }
            finally
            {
                helper.FreeConnection(conn);
            }
        }

        /// <summary>
        /// Every recurring recording, enabled or not, in the order they were made.
        /// </summary>
        public static List<RecurringRecording> LoadAll()
        {
            return Load("select * from RECURRING_RECORDING order by oid");
        }

        /// <summary>
        /// Every recurring recording; byPriority orders them by ascending priority (then by age).
        /// </summary>
        public static List<RecurringRecording> LoadAll(bool byPriority)
        {
            if (!byPriority)
                return LoadAll();
            return Load("select * from RECURRING_RECORDING order by priority, oid");
        }

        public static RecurringRecording LoadByOID(int oid)
        {
            List<RecurringRecording> found = Load("select * from RECURRING_RECORDING where oid=@p0", oid);
            return found.Count > 0 ? found[0] : null;
        }

        private static List<RecurringRecording> Load(string sql, params object[] values)
        {
            List<RecurringRecording> result = new List<RecurringRecording>();
            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection conn = helper.GetConnection();
            try
            {
                DbDataReader r = EPGEvent.CreateCommand(helper, conn, sql, values).ExecuteReader();
                while (r.Read())
                {
                    RecurringRecording recurring = new RecurringRecording();
                    recurring.OID = r.GetInt32(r.GetOrdinal("oid"));
                    recurring.Name = r.IsDBNull(r.GetOrdinal("name")) ? "" : r.GetString(r.GetOrdinal("name"));
                    recurring.Enabled = r.GetString(r.GetOrdinal("enabled")) == "Y";
                    recurring.Priority = r.GetInt32(r.GetOrdinal("priority"));
                    recurring.MatchRules = r.GetString(r.GetOrdinal("match_rules"));
                    result.Add(recurring);
                }
                r.Close();
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected error loading recurring recordings: " + e.ToString());
            }
            helper.FreeConnection(conn);
            return result;
        }
    }
}
