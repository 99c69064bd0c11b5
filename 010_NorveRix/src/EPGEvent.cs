using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace NorveRix
{
    /// <summary>
    /// One programme of the guide, a row of EPG_EVENT. Times are UTC. ToString() gives the event
    /// as an &lt;Event&gt; XML element, which recordings keep in SCHEDULED_RECORDING.event_details and
    /// Parse() reads back.
    /// </summary>
    public class EPGEvent
    {
        public int OID { get; set; }
        public int ChannelOID { get; set; }
        public string Title { get; set; } = "";
        public string Subtitle { get; set; } = "";
        public string Description { get; set; } = "";
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string UniqueID { get; set; } = "";
        public DateTime OriginalAirDate { get; set; } = DateTime.MinValue;
        public int Season { get; set; }
        public int Episode { get; set; }
        public string Aspect { get; set; } = "";
        public string Audio { get; set; } = "";
        public string Quality { get; set; } = "";
        public string Rating { get; set; } = "";
        public string StarRating { get; set; } = "";
        public string Significance { get; set; } = "";
        public bool FirstRun { get; set; }
        /// <summary>Artwork URL a guide source gave with the event, fetched only when needed.</summary>
        public string DeferredArtwork { get; set; }

        private List<string> genres = new List<string>();
        private List<string> cast = new List<string>();
        private List<string> crew = new List<string>();

        public List<string> Genres
        {
            get { return genres; }
        }

        /// <summary>
        /// The genres joined with ';', as stored in EPG_EVENT.genres.
        /// </summary>
        public string EncodedGenres
        {
            get { return String.Join(";", genres); }
        }

        public List<string> Cast
        {
            get { return cast; }
        }

        public List<string> Crew
        {
            get { return crew; }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            using (XmlWriter w = XmlWriter.Create(sb, settings))
            {
                w.WriteStartElement("Event");
                w.WriteElementString("OID", OID.ToString(CultureInfo.InvariantCulture));
                w.WriteElementString("ChannelOID", ChannelOID.ToString(CultureInfo.InvariantCulture));
                w.WriteElementString("Title", Title ?? "");
                w.WriteElementString("Subtitle", Subtitle ?? "");
                w.WriteElementString("Description", Description ?? "");
                w.WriteElementString("StartTime", StartTime.ToString("o", CultureInfo.InvariantCulture));
                w.WriteElementString("EndTime", EndTime.ToString("o", CultureInfo.InvariantCulture));
                w.WriteElementString("UniqueID", UniqueID ?? "");
                w.WriteElementString("OriginalAirDate", OriginalAirDate.ToString("o", CultureInfo.InvariantCulture));
                w.WriteElementString("Season", Season.ToString(CultureInfo.InvariantCulture));
                w.WriteElementString("Episode", Episode.ToString(CultureInfo.InvariantCulture));
                w.WriteElementString("Aspect", Aspect ?? "");
                w.WriteElementString("Audio", Audio ?? "");
                w.WriteElementString("Quality", Quality ?? "");
                w.WriteElementString("Rating", Rating ?? "");
                w.WriteElementString("StarRating", StarRating ?? "");
                w.WriteElementString("Significance", Significance ?? "");
                w.WriteElementString("FirstRun", FirstRun ? "true" : "false");
                if (DeferredArtwork != null)
                    w.WriteElementString("DeferredArtwork", DeferredArtwork);
                foreach (string genre in genres)
                    w.WriteElementString("Genre", genre);
                foreach (string member in cast)
                    w.WriteElementString("Cast", member);
                foreach (string member in crew)
                    w.WriteElementString("Crew", member);
                w.WriteEndElement();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads the text ToString() wrote; null for null, empty or unreadable text.
        /// </summary>
        public static EPGEvent Parse(string text)
        {
            if (String.IsNullOrEmpty(text))
                return null;

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(text);
                XmlElement root = doc.DocumentElement;
                if (root == null || root.Name != "Event")
                    return null;

                EPGEvent ev = new EPGEvent();
                foreach (XmlNode node in root.ChildNodes)
                {
                    if (!(node is XmlElement))
                        continue;
                    string value = node.InnerText;
                    switch (node.Name)
                    {
                        case "OID": ev.OID = Int32.Parse(value, CultureInfo.InvariantCulture); break;
                        case "ChannelOID": ev.ChannelOID = Int32.Parse(value, CultureInfo.InvariantCulture); break;
                        case "Title": ev.Title = value; break;
                        case "Subtitle": ev.Subtitle = value; break;
                        case "Description": ev.Description = value; break;
                        case "StartTime": ev.StartTime = ParseTime(value); break;
                        case "EndTime": ev.EndTime = ParseTime(value); break;
                        case "UniqueID": ev.UniqueID = value; break;
                        case "OriginalAirDate": ev.OriginalAirDate = ParseTime(value); break;
                        case "Season": ev.Season = Int32.Parse(value, CultureInfo.InvariantCulture); break;
                        case "Episode": ev.Episode = Int32.Parse(value, CultureInfo.InvariantCulture); break;
                        case "Aspect": ev.Aspect = value; break;
                        case "Audio": ev.Audio = value; break;
                        case "Quality": ev.Quality = value; break;
                        case "Rating": ev.Rating = value; break;
                        case "StarRating": ev.StarRating = value; break;
                        case "Significance": ev.Significance = value; break;
                        case "FirstRun": ev.FirstRun = value == "true"; break;
                        case "DeferredArtwork": ev.DeferredArtwork = value; break;
                        case "Genre": ev.genres.Add(value); break;
                        case "Cast": ev.cast.Add(value); break;
                        case "Crew": ev.crew.Add(value); break;
                    }
                }
                return ev;
            }
            catch (Exception e)
            {
                Logger.Debug("EPGEvent.Parse: unreadable event details: " + e.Message);
                return null;
            }
        }

        private static DateTime ParseTime(string value)
        {
            return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        /// <summary>
        /// Builds an event from the current row of a "select *" (or any subset of columns) on
        /// EPG_EVENT.
        /// </summary>
        public static EPGEvent FromDbReaderRow(DbDataReader reader)
        {
            EPGEvent ev = new EPGEvent();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (reader.IsDBNull(i))
                    continue;
                switch (reader.GetName(i).ToLowerInvariant())
                {
                    case "oid": ev.OID = Convert.ToInt32(reader.GetValue(i)); break;
                    case "channel_oid": ev.ChannelOID = Convert.ToInt32(reader.GetValue(i)); break;
                    case "title": ev.Title = reader.GetString(i); break;
                    case "subtitle": ev.Subtitle = reader.GetString(i); break;
                    case "description": ev.Description = reader.GetString(i); break;
                    case "start_time": ev.StartTime = DateTime.SpecifyKind(reader.GetDateTime(i), DateTimeKind.Utc); break;
                    case "end_time": ev.EndTime = DateTime.SpecifyKind(reader.GetDateTime(i), DateTimeKind.Utc); break;
                    case "unique_id": ev.UniqueID = reader.GetString(i); break;
                    case "original_air_date": ev.OriginalAirDate = DateTime.SpecifyKind(reader.GetDateTime(i), DateTimeKind.Utc); break;
                    case "season": ev.Season = Convert.ToInt32(reader.GetValue(i)); break;
                    case "episode": ev.Episode = Convert.ToInt32(reader.GetValue(i)); break;
                    case "aspect": ev.Aspect = reader.GetString(i); break;
                    case "audio": ev.Audio = reader.GetString(i); break;
                    case "quality": ev.Quality = reader.GetString(i); break;
                    case "rating": ev.Rating = reader.GetString(i); break;
                    case "star_rating": ev.StarRating = reader.GetString(i); break;
                    case "significance": ev.Significance = reader.GetString(i); break;
                    case "first_run": ev.FirstRun = reader.GetString(i) == "Y"; break;
                    case "genres": ev.genres.AddRange(Split(reader.GetString(i))); break;
                    case "cast_members": ev.cast.AddRange(Split(reader.GetString(i))); break;
                    case "crew_members": ev.crew.AddRange(Split(reader.GetString(i))); break;
                }
            }
            return ev;
        }

        private static string[] Split(string encoded)
        {
            return encoded.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Reads every row left in the reader, then closes it.
        /// </summary>
        public static List<EPGEvent> GetListingsFromReader(DbDataReader reader)
        {
            List<EPGEvent> listings = new List<EPGEvent>();
            try
            {
                while (reader.Read())
                    listings.Add(FromDbReaderRow(reader));
            }
            finally
            {
                reader.Close();
            }
            return listings;
        }

        public static EPGEvent LoadByOID(int oid)
        {
            List<EPGEvent> found = Load("select * from EPG_EVENT where oid=@p0", oid);
            return found.Count > 0 ? found[0] : null;
        }

        /// <summary>
        /// The showings titled exactly name that have not ended yet, in time order.
        /// </summary>
        public static List<EPGEvent> LoadByName(string name)
        {
            return Load("select * from EPG_EVENT where title=@p0 and end_time>@p1 order by start_time", name, DateTime.UtcNow);
        }

        /// <summary>
        /// The showings whose title contains name that have not ended yet, in time order.
        /// </summary>
        public static List<EPGEvent> LoadByNameLike(string name)
        {
            return Load("select * from EPG_EVENT where title like @p0 and end_time>@p1 order by start_time", "%" + name + "%", DateTime.UtcNow);
        }

        /// <summary>
        /// The showing titled name on the channel that starts between from and to nearest the middle
        /// of that window, or null.
        /// </summary>
        public static EPGEvent LoadByNameAndTime(int channelOID, string name, DateTime from, DateTime to)
        {
            List<EPGEvent> found = Load("select * from EPG_EVENT where channel_oid=@p0 and title=@p1 and start_time>=@p2 and start_time<=@p3 order by start_time",
                channelOID, name, from.ToUniversalTime(), to.ToUniversalTime());
            DateTime middle = from.ToUniversalTime().AddTicks((to - from).Ticks / 2);
            return found.OrderBy(e => (e.StartTime - middle).Duration()).FirstOrDefault();
        }

        /// <summary>
        /// The showings on the channel that overlap the period from start to end, in time order.
        /// </summary>
        public static List<EPGEvent> GetListingsForTimePeriodForChannel(Channel channel, DateTime start, DateTime end)
        {
            return Load("select * from EPG_EVENT where channel_oid=@p0 and end_time>@p1 and start_time<@p2 order by start_time",
                channel.OID, start.ToUniversalTime(), end.ToUniversalTime());
        }

        /// <summary>
        /// Inserts the event (OID 0 or less) and sets its OID, or updates the stored row.
        /// </summary>
        public void Save()
        {
            string sql = "insert into EPG_EVENT (channel_oid, title, subtitle, description, start_time, end_time, unique_id, original_air_date, season, episode, " +
                "genres, aspect, audio, quality, rating, star_rating, significance, first_run, cast_members, crew_members) values " +
                "(@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14, @p15, @p16, @p17, @p18, @p19)";
            if (OID > 0)
            {
                sql = "update EPG_EVENT set channel_oid=@p0, title=@p1, subtitle=@p2, description=@p3, start_time=@p4, end_time=@p5, unique_id=@p6, " +
                    "original_air_date=@p7, season=@p8, episode=@p9, genres=@p10, aspect=@p11, audio=@p12, quality=@p13, rating=@p14, star_rating=@p15, " +
                    "significance=@p16, first_run=@p17, cast_members=@p18, crew_members=@p19 where oid=@p20";
            }

            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection conn = helper.GetConnection();
            try
            {
                DbCommand cmd = CreateCommand(helper, conn, sql, ChannelOID, Title, Subtitle, Description, StartTime, EndTime, UniqueID, OriginalAirDate,
                    Season, Episode, EncodedGenres, Aspect, Audio, Quality, Rating, StarRating, Significance, FirstRun ? "Y" : "N",
                    String.Join(";", cast), String.Join(";", crew), OID);
                cmd.ExecuteNonQuery();
                if (OID <= 0)
                    OID = Convert.ToInt32(helper.GetNewIdentity(conn));
            }
            finally
            {
                helper.FreeConnection(conn);
            }
        }

        private static List<EPGEvent> Load(string sql, params object[] values)
        {
            List<EPGEvent> listings = new List<EPGEvent>();
            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection conn = helper.GetConnection();
            try
            {
                listings = GetListingsFromReader(CreateCommand(helper, conn, sql, values).ExecuteReader());
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected error loading EPG events: " + e.ToString());
            }
            helper.FreeConnection(conn);
            return listings;
        }

        /// <summary>
        /// A command whose parameters @p0, @p1 ... take the values in order.
        /// </summary>
        internal static DbCommand CreateCommand(DatabaseHelper helper, DbConnection conn, string sql, params object[] values)
        {
            DbCommand cmd = helper.CreateCommand(conn, sql);
            for (int i = 0; i < values.Length; i++)
            {
                object value = values[i];
                DbType type = DbType.String;
                if (value is int)
                    type = DbType.Int32;
                else if (value is long)
                    type = DbType.Int64;
                else if (value is DateTime)
                    type = DbType.DateTime;
                DbParameter parameter = helper.GetDatabaseParameter("@p" + i, type);
                parameter.Value = value ?? (object)DBNull.Value;
                cmd.Parameters.Add(parameter);
            }
            return cmd;
        }
    }
}
