/*
 * Holds one TV channel (number, minor number, name, EPG source and mapping XML, group names, and
 * one ChannelMapping per capture source), and its static methods move channels between memory and
 * the CHANNEL, CHANNEL_MAPPING, CHANNEL_GROUP, CHANNEL_GROUP_NAME and EPG_EVENT tables through
 * DatabaseHelper. Most loaders read channel rows joined to mapping rows and fold consecutive rows
 * with the same channel oid into one Channel, adding one mapping per row. Saving writes the
 * channel row and then replaces its mappings inside one transaction, giving a fresh oid to
 * channels whose oid is 0 or -1. Group membership is addressed by group name, which is turned into
 * an oid by reading CHANNEL_GROUP_NAME on each call. Icons are files named after the channel name
 * with some characters stripped, found under the user data directory and cached per channel oid in
 * static dictionaries that share one lock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace NorveRix
{

    public class Channel
    {
        /// <summary>
        /// Database key. A new Channel starts at 0, which Groups treats as "not stored" and SaveAll
        /// treats, like -1, as a row to insert; LoadByOID(0) returns a synthetic channel instead of
        /// querying.
        /// </summary>
        private int oid;
        private string name;
        private int number;
        private int minor;
        /// <summary>
        /// Stays null until Groups loads it lazily or the static LoadGroups fills it for a whole
        /// list; setting it back to null makes the next read of Groups query again.
        /// </summary>
        private List<string> groups;
        private object icon;
        /// <summary>
        /// Starts empty rather than null, so GetReadableEPGSummary maps a fresh channel to "None"
        /// and DeSerialiazeEpgMapping returns null without parsing.
        /// </summary>
        private string epgSource = "";
        private string epgMapping = "";
        /// <summary>
        /// Keyed by capture source oid, so a channel holds at most one mapping per capture source;
        /// SaveAll writes one CHANNEL_MAPPING row per entry.
        /// </summary>
        private Dictionary<int, ChannelMapping> captureSourceChannelMappings = new Dictionary<int, ChannelMapping>();

		public int OID
		{
			get { return oid; }
			set { oid = value; }
		}

		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		public int Number
		{
            get { return number; }
			set { number = value; }
		}

        public int Minor
        {
            get { return minor; }
            set { minor = value; }
        }

        public string FormattedNumber
        {
            get 
            {
                // For number 7 and minor 2 this yields "7.2"; with minor 0 the suffix is dropped
                // and the result is "7".
                string formattedNumber = number.ToString();
                if (minor != 0)
                    formattedNumber += "." + minor.ToString();
                return formattedNumber; 
            }
        }

		public string EPGSource
		{
            get { return epgSource; }
            set { epgSource = value; }
		}

        public string EPGMapping
        {
            get { return epgMapping; }
            set { epgMapping = value; }
        }

        /// <summary>
        /// Each read goes through the static icon cache; when no icon loader is set or no file
        /// loads, the result is null and nothing is cached, so the next read probes the disk again.
        /// </summary>
        public object Icon
        {
            get
            {
                return GetIconFromCache(this);
            }
        }

        public List<string> Groups
        {
            get
            {
                // A stored channel loads its names from CHANNEL_GROUP on first read; an unsaved
                // one (oid 0) gets an empty list without touching the database. The list returned
                // is the live field, so changes to it alter this channel's groups in memory only,
                // because SaveAll does not write groups; SaveGroupMemberships and
                // AddGroupMembership do.
                if (groups == null && oid != 0)
                {
                    LoadGroups();
                }
                else if (groups == null)
                {
                    groups = new List<string>();
                }
                return groups;
            }
            set
            {
                groups = value;
            }
        }

        public override string ToString()
        {
            // Only the major number is used, so channel 7.2 named "News" prints as "7 - News";
            // FormattedNumber includes the minor part.
            return number.ToString() + " - " + name;
        }

        public List<ChannelMapping> Mappings
        {
            get
            {
                // A new list is built on every read, so adding to or removing from it leaves the
                // channel's mappings unchanged; its order follows dictionary enumeration.
                List<ChannelMapping> toReturn = new List<ChannelMapping>();
                foreach (ChannelMapping mapping in captureSourceChannelMappings.Values)
                {
                    toReturn.Add(mapping);
                }
                return toReturn;
            }
        }

        public ChannelMapping GetChannelMapping(int captureSourceOID)
        {
            // Returns null when this channel has no mapping for the capture source, which is how
            // LoadForCaptureSource tells whether a channel belongs to that source.
            if (captureSourceChannelMappings.ContainsKey(captureSourceOID))
                return captureSourceChannelMappings[captureSourceOID];
            return null;
        }

        public void SetChannelMapping(int captureSourceOID, ChannelMapping channelMapping)
        {
            // Overwrites any mapping already stored for the same capture source rather than adding
            // a second one.
            captureSourceChannelMappings[captureSourceOID] = channelMapping;
        }

        /// <summary>
        /// An empty or unparsable epgMapping is updated as an empty mapping. Serialization
        /// failures return null.
        /// </summary>
        public string UpdateEpgMapping(int? captureSourceOid = null)
        {
            // A missing, empty or unreadable mapping becomes a new Epg_Mapping, so anything in an
            // unreadable mapping apart from what is set below is dropped from the result. The
            // returned text is not assigned back to epgMapping; the caller has to store it.
            Epg_Mapping mapping = DeSerialiazeEpgMapping() ?? new Epg_Mapping();

            // When no oid is passed, CaptureSource keeps whatever value was parsed; an oid of 12
            // is written as the string "12".
            if (captureSourceOid != null)
                mapping.CaptureSource = captureSourceOid.ToString();

            XmlSerializer xs = new XmlSerializer(typeof(Epg_Mapping));
            // The output has no XML declaration and is indented, so it begins directly with the
            // root element.
            var ws = new XmlWriterSettings() { OmitXmlDeclaration = true, Indent = true };
            // Registering a single empty prefix with an empty namespace keeps XmlSerializer from
            // adding its default xsi and xsd namespace declarations to the root element.
            var xsn = new XmlSerializerNamespaces();
            xsn.Add("", "");

            StringWriter textWriter = new StringWriter();
            try
            {
                XmlWriter xmlWriter = XmlWriter.Create(textWriter, ws);
                xs.Serialize(xmlWriter, mapping, xsn);
                // The text is read from the StringWriter that received the serialized XML; any
                // exception during creation or serialization falls through to the null return
                // below.
                string returnValue = textWriter.ToString();
                textWriter.Close();
                return returnValue;
            }
            catch
            {
            }

            return null;
        }

        public Epg_Mapping DeSerialiazeEpgMapping()
        {
            // An empty or null mapping skips parsing and returns null with no warning logged.
            if (!string.IsNullOrEmpty(epgMapping))
            {
                XmlSerializer xs = new XmlSerializer(typeof(Epg_Mapping));
                if (xs != null)
                {
                    string endOfEpg = "</epg>";
                    string validXml = epgMapping;
                    // Locates the first "</epg>" so that only the first complete epg element is
                    // handed to the serializer.
                    int endOfEpgIndex = epgMapping.IndexOf(endOfEpg);

                    try
                    {
                        // Text with no closing tag is rejected with an XmlException; it is caught
                        // below, logged as a warning and answered with null.
                        if (endOfEpgIndex == -1)
                            throw new XmlException("Unsupported Epg_mapping");
                        else if (endOfEpgIndex != epgMapping.LastIndexOf(endOfEpg))
                            validXml = epgMapping.Substring(0, endOfEpgIndex + endOfEpg.Length) + "\r\n";

                        StringReader textReader = new StringReader(validXml);
                        Epg_Mapping mapping = (Epg_Mapping)xs.Deserialize(textReader);
                        textReader.Close();
                        return mapping;
                    }
                    catch (Exception ex)
                    {
                        // The warning includes the text that was actually parsed, which is the
                        // trimmed form when the cut above was applied.
                        Logger.Warn("Cannot open xml " + ex.Message + " " + validXml);
                    }
                }
            }
            return null;
        }

		/// <summary>
		/// Returns channels whose mapping joins to a capture source that passes the filters, each
		/// carrying exactly one mapping. Passing null for enabled or present drops that filter;
		/// enabled applies to both the capture source and the mapping row. Any exception is logged
		/// only as "error" at debug level, and the channels read so far are returned.
		/// </summary>
		public static List<Channel> LoadAvailableChannels(bool? enabled = true, bool? present = null, bool mapping = true)
		{
            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection conn = helper.GetConnection();
            List<Channel> toReturn = new List<Channel>();

            try
            {
                Dictionary<string, int> groupNames = new Dictionary<string, int>();

                // With enabled true and present false this adds capture_source.enabled = 'Y',
                // capture_source.present = 'N' and channel_mapping.enabled = 'Y'. The inner query
                // numbers each channel's mapping rows, and the outer filter keeps row 1, so every
                // channel appears once. The window has no ORDER BY, so the database decides which
                // mapping row is numbered 1.
                string sql = $"select * from (select channel.*, channel_mapping.*, capture_source.present as present,  row_number() over (partition by channel_mapping.channel_oid) as rowid " +
                             $" from channel, channel_mapping, capture_source " +
                             $" where channel.oid = channel_oid " +
                             $" and capture_source_oid = capture_source.oid " +
                             (enabled != null ? $" and capture_source.enabled = '{(enabled.Value ? 'Y' : 'N')}'" : "") +
                             (present != null ? $" and capture_source.present = '{(present.Value ? 'Y' : 'N')}'" : "") +
                             (enabled != null ? $" and channel_mapping.enabled = '{(enabled.Value ? 'Y' : 'N')}'" : "") +
                             $") t where t.rowid = 1;";
                Logger.Debug(sql);
                DbDataReader reader = helper.CreateCommand(conn, sql).ExecuteReader();

                while (reader.Read())
                {
                    int tempOID = reader.GetInt32(reader.GetOrdinal("oid"));
                    Channel channel = new Channel();
                    channel.oid = tempOID;
                    channel.name = reader.GetString(reader.GetOrdinal("name"));
                    channel.number = reader.GetInt32(reader.GetOrdinal("number"));
                    channel.minor = reader.GetInt32(reader.GetOrdinal("minor"));
                    channel.epgSource = reader.GetString(reader.GetOrdinal("epg_source"));
                    channel.epgMapping = reader.GetString(reader.GetOrdinal("epg_mapping"));
                    // Since the query returns one row per channel, every row creates a new
                    // Channel, unlike the folding loaders further down.
                    toReturn.Add(channel);

                    int captureSourceOID = reader.GetInt32(reader.GetOrdinal("capture_source_oid"));
                    int channelSourceNumber = reader.GetInt32(reader.GetOrdinal("channel_source_number"));
                    int serviceType = reader.GetInt32(reader.GetOrdinal("service_type"));
                    string tuning = reader.GetString(reader.GetOrdinal("tuning"));
                    string cachedInfo = reader.GetString(reader.GetOrdinal("cached_info"));

                    ChannelMapping channelMapping = new ChannelMapping(captureSourceOID, channelSourceNumber,
                        tuning, serviceType, cachedInfo);
                    channel.SetChannelMapping(captureSourceOID, channelMapping);
                }
                reader.Close();
            }
            catch
            {
                Logger.Debug("error");
            }
            conn.Close();

            return toReturn;
		}

		/// <summary>
		/// Makes the named group contain exactly the given channels, in list order, and creates the
		/// group name if it does not exist yet. An empty list leaves an existing group with no
		/// members while its name row remains. Failures are logged and the connection is closed
		/// without Commit, so the inserts are not committed.
		/// </summary>
		public static void SaveGroupMemberships(string group, List<Channel> channels)
		{
            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection conn = helper.GetConnection();

			try
			{
				Dictionary<string, int> groupNames = new Dictionary<string, int>();

				// Group names are read into a dictionary before the transaction starts; a name
				// that appears more than once maps to the last oid read.
				string sql = "select * from CHANNEL_GROUP_NAME";
				DbDataReader reader = helper.CreateCommand(conn, sql).ExecuteReader();
				while (reader.Read())
				{
					groupNames[reader.GetString(reader.GetOrdinal("name"))] = reader.GetInt32(reader.GetOrdinal("oid"));
				}
				reader.Close();

				DbTransaction trans = conn.BeginTransaction();
                DbCommand nameCmd = helper.CreateCommand(conn, "insert into CHANNEL_GROUP_NAME (name) values (@name)");
                nameCmd.Parameters.Add(helper.GetDatabaseParameter("@name", DbType.String));
				nameCmd.Prepare();
				nameCmd.Transaction = trans;

                DbCommand groupCmd = helper.CreateCommand(conn, "insert into CHANNEL_GROUP (channel_oid, group_oid, sort) values (@channel_oid,@group_oid,@sort)");
                groupCmd.Parameters.Add(helper.GetDatabaseParameter("@channel_oid", DbType.Int32));
                groupCmd.Parameters.Add(helper.GetDatabaseParameter("@group_oid", DbType.Int32));
                groupCmd.Parameters.Add(helper.GetDatabaseParameter("@sort", DbType.Int32));
                groupCmd.Prepare();
                groupCmd.Transaction = trans;

                DbCommand delGroupChannelCmd = helper.CreateCommand(conn, "delete from CHANNEL_GROUP where group_oid=@group_oid");
                delGroupChannelCmd.Parameters.Add(helper.GetDatabaseParameter("@group_oid", DbType.Int32));
                delGroupChannelCmd.Prepare();
                delGroupChannelCmd.Transaction = trans;
                
                // An existing group loses its old members first; the list below is its new
                // membership.
                int groupOID = 0;
                if (groupNames.ContainsKey(group))
                {
                    groupOID = groupNames[group];
                    delGroupChannelCmd.Parameters[0].Value = groupOID;
                    delGroupChannelCmd.Parameters[0].DbType = DbType.Int32;
                    delGroupChannelCmd.ExecuteNonQuery();
                }
                else
                {
                    // An unknown group name is inserted inside the transaction, and its generated
                    // key is taken through GetNewIdentity on the same connection.
                    nameCmd.Parameters[0].Value = group;
                    nameCmd.Parameters[0].DbType = DbType.String;
                    nameCmd.ExecuteNonQuery();
                    groupOID = Convert.ToInt32(helper.GetNewIdentity(conn));
                    groupNames[group] = groupOID;
                }

                // Positions start at 1 and follow the list, so three channels are stored with sort
                // 1, 2 and 3. LoadForGroup orders by this column when AllowCustomSortWithGroup is
                // on. A channel listed twice gets two rows.
                int sort = 1;
                foreach (Channel chan in channels)
                {
                    groupCmd.Parameters[0].Value = chan.oid;
                    groupCmd.Parameters[0].DbType = DbType.Int32;
                    groupCmd.Parameters[1].Value = groupOID;
                    groupCmd.Parameters[1].DbType = DbType.Int32;
                    groupCmd.Parameters[2].Value = sort;
                    groupCmd.Parameters[2].DbType = DbType.Int32;

                    groupCmd.ExecuteNonQuery();
                    sort++;
                }

				// Deletion of the old members, creation of the name and all inserts become visible
				// together only at this commit.
				trans.Commit();
				conn.Close();
			}
			catch (Exception exc)
			{
				Logger.Error ("Unexpected error in Channel.SaveAll(): " + exc.ToString());
				conn.Close();				
			}
		}

        /// <summary>
        /// Deletes a group's membership rows and then its name row. The name is matched by an
        /// exact, case-sensitive string comparison in a C# loop, and only the first matching row
        /// counts. An oid of 0 stands for "not found", in which case nothing is deleted. The two
        /// deletes run without a transaction, and errors are only logged.
        /// </summary>
        public static void RemoveChannelGroup(string group)
		{
            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection conn = helper.GetConnection();

			try
			{

				int groupOID = 0;

				string sql = "select * from CHANNEL_GROUP_NAME";
				DbDataReader reader = helper.CreateCommand(conn, sql).ExecuteReader();
				while (reader.Read())
				{
                    if (group == reader.GetString(reader.GetOrdinal("name")))
                    {
                        groupOID = reader.GetInt32(reader.GetOrdinal("oid"));
                        break;
                    }
                }
				reader.Close();

				if (groupOID != 0)
				{
					// Membership rows go first so that no CHANNEL_GROUP row is left pointing at
					// the name row deleted next.
					sql = "delete from CHANNEL_GROUP where group_oid=" + groupOID.ToString();
					DbCommand cmd = helper.CreateCommand(conn, sql);
					cmd.ExecuteNonQuery();
                    cmd.Dispose();

					sql = "delete from CHANNEL_GROUP_NAME where oid=" + groupOID.ToString();
					DbCommand cmd2 = helper.CreateCommand(conn, sql);
					cmd2.ExecuteNonQuery();
                    cmd2.Dispose();
				}
                conn.Close();
			}
			catch (Exception exc)
			{
				Logger.Error ("Unexpected error in Channel.RemoveGroupMemberships(): " + exc.ToString());
				conn.Close();				
			}
		}

        /// <summary>
        /// Removes one channel from one group, matching the group name the same way as
        /// RemoveChannelGroup. The group name row stays even if the group becomes empty;
        /// RemoveUnusedGroups deletes such names. An unknown group does nothing.
        /// </summary>
        public static void RemoveGroupMembership(string group, Channel channel)
        {
            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection conn = helper.GetConnection();

            try
            {

                int groupOID = 0;

                string sql = "select * from CHANNEL_GROUP_NAME";
                DbDataReader reader = helper.CreateCommand(conn, sql).ExecuteReader();
                while (reader.Read())
                {
                    if (group == reader.GetString(reader.GetOrdinal("name")))
                    {
                        groupOID = reader.GetInt32(reader.GetOrdinal("oid"));
                        break;
                    }
                }
                reader.Close();

                if (groupOID != 0)
                {
                    sql = "delete from CHANNEL_GROUP where channel_oid=" + channel.OID.ToString() + " and group_oid=" + groupOID.ToString();
                    helper.CreateCommand(conn, sql).ExecuteNonQuery();
                }
                conn.Close();
            }
            catch (Exception exc)
            {
                Logger.Error("Unexpected error in Channel.RemoveGroupMemberships(): " + exc.ToString());
                conn.Close();
            }
        }

        /// <summary>
        /// Appends a channel to a group, creating the group name first if needed. Passing a null
        /// channel only ensures that the group exists. The same channel can be added twice, which
        /// produces two membership rows; LoadForGroup returns it once.
        /// </summary>
        public static void AddGroupMembership(string group, Channel channel)
        {
            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection conn = helper.GetConnection();

            try
            {

                int groupOID = 0;
                string sql = "select * from CHANNEL_GROUP_NAME";
                DbDataReader reader = helper.CreateCommand(conn, sql).ExecuteReader();
                while (reader.Read())
                {
                    if (group == reader.GetString(reader.GetOrdinal("name")))
                    {
                        groupOID = reader.GetInt32(reader.GetOrdinal("oid"));
                        break;
                    }
                }
                reader.Close();

                if (groupOID == 0)
                {
                    DbCommand nameCmd = helper.CreateCommand(conn, "insert into CHANNEL_GROUP_NAME (name) values (@name)");
                    nameCmd.Parameters.Add(helper.GetDatabaseParameter("@name", DbType.String));
                    nameCmd.Parameters[0].Value = group;
                    nameCmd.Parameters[0].DbType = DbType.String;
                    nameCmd.ExecuteNonQuery();
                    // The new group's key comes from GetNewIdentity right after the insert and is
                    // used for the membership insert below.
                    groupOID = Convert.ToInt32(helper.GetNewIdentity(conn));
                    nameCmd.Dispose();
                }

                if (channel != null)
                {
                    // The channel sorts after the group's last member.
                    DbCommand groupCmd = helper.CreateCommand(conn, "insert into CHANNEL_GROUP (channel_oid, group_oid, sort) select @channel_oid, @group_oid, coalesce(max(sort), 0) + 1 from CHANNEL_GROUP where group_oid=@group_oid");
                    // With existing sort values 1, 2 and 5 the new row gets 6; for an empty group
                    // max(sort) is null, coalesce turns it into 0, and the row gets 1.
                    groupCmd.Parameters.Add(helper.GetDatabaseParameter("@channel_oid", DbType.Int32));
                    groupCmd.Parameters.Add(helper.GetDatabaseParameter("@group_oid", DbType.Int32));
                    groupCmd.Parameters[0].Value = channel.oid;
                    groupCmd.Parameters[0].DbType = DbType.Int32;
                    groupCmd.Parameters[1].Value = groupOID;
                    groupCmd.Parameters[1].DbType = DbType.Int32;
                    groupCmd.ExecuteNonQuery();
                }

                conn.Close();
            }
            catch (Exception exc)
            {
                Logger.Error("Unexpected error in Channel.RemoveGroupMemberships(): " + exc.ToString());
                conn.Close();
            }
        }

		/// <summary>
		/// Deletes each channel in the list together with its EPG events, mappings and group
		/// memberships, all in one transaction. An empty list commits nothing. Errors are logged
		/// and the connection is closed without Commit. The icon cache is not cleared here.
		/// </summary>
		public static void DeleteAll(List<Channel> channels)
		{
			DatabaseHelper helper = DatabaseHelper.GetInstance();
			DbConnection conn = helper.GetConnection();

			try
			{
                DbTransaction trans = conn.BeginTransaction();

                DbCommand delEventCommand = helper.CreateCommand(conn, "delete from EPG_EVENT where channel_oid=@oid");
                // The parameter is declared as a string, but each iteration below assigns an int
                // oid and switches its DbType to Int32 before executing.
                delEventCommand.Parameters.Add(helper.GetDatabaseParameter("@oid", DbType.String));
                delEventCommand.Prepare();
                delEventCommand.Transaction = trans;

                DbCommand delMappingCommand = helper.CreateCommand(conn, "delete from CHANNEL_MAPPING where channel_oid=@oid");
                delMappingCommand.Parameters.Add(helper.GetDatabaseParameter("@oid", DbType.String));
                delMappingCommand.Prepare();
                delMappingCommand.Transaction = trans;

                DbCommand delGroupChannel = helper.CreateCommand(conn, "delete from CHANNEL_GROUP where channel_oid=@oid");
                delGroupChannel.Parameters.Add(helper.GetDatabaseParameter("@oid", DbType.String));
                delGroupChannel.Prepare();
                delGroupChannel.Transaction = trans;

                DbCommand delChannel = helper.CreateCommand(conn, "delete from CHANNEL where oid=@oid");
                delChannel.Parameters.Add(helper.GetDatabaseParameter("@oid", DbType.String));
                delChannel.Prepare();
                delChannel.Transaction = trans;

                // Within each channel, the dependent rows (events, mappings, group rows) are
                // deleted before the CHANNEL row that they reference.
                foreach (Channel chan in channels)
                {
                    delEventCommand.Parameters[0].Value = chan.OID;
                    delEventCommand.Parameters[0].DbType = DbType.Int32;
                    delEventCommand.ExecuteNonQuery();

                    delMappingCommand.Parameters[0].Value = chan.OID;
                    delMappingCommand.Parameters[0].DbType = DbType.Int32;
                    delMappingCommand.ExecuteNonQuery();

				    delGroupChannel.Parameters[0].Value = chan.OID;
				    delGroupChannel.Parameters[0].DbType = DbType.Int32;
				    delGroupChannel.ExecuteNonQuery();

                    delChannel.Parameters[0].Value = chan.OID;
                    delChannel.Parameters[0].DbType = DbType.Int32;

                    delChannel.ExecuteNonQuery();
                }
				trans.Commit();
				conn.Close();
			}
			catch (Exception exc)
			{
				Logger.Error ("Unexpected error in Channel.SaveAll(): " + exc.ToString());
				conn.Close();				
			}
		}

		/// <summary>
		/// Inserts or updates each channel row and rewrites its mappings in one transaction; group
		/// membership is not written here. A new channel's oid is set on the object itself, so
		/// saving the same object again runs an update instead of a second insert. Errors are
		/// logged and the connection is closed without Commit.
		/// </summary>
		public static void SaveAll(List<Channel> channels)
		{
            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection conn = helper.GetConnection();

			try
			{
				DbTransaction trans = conn.BeginTransaction();

				Dictionary<string, int> groupNames = new Dictionary<string, int>();

				string sql = "select * from CHANNEL_GROUP_NAME";
				DbDataReader reader = helper.CreateCommand(conn, sql).ExecuteReader();
				while (reader.Read())
				{
					groupNames[reader.GetString(reader.GetOrdinal("name"))] = reader.GetInt32(reader.GetOrdinal("oid"));
				}
				reader.Close();

                DbCommand insCommand = helper.CreateCommand(conn, "insert into CHANNEL (name, number, epg_source, epg_mapping, minor) values (@name, @number, @epg_source, @epg_mapping, @minor)");
                insCommand.Parameters.Add(helper.GetDatabaseParameter("@name", DbType.String));
                insCommand.Parameters.Add(helper.GetDatabaseParameter("@number", DbType.Int32));
                insCommand.Parameters.Add(helper.GetDatabaseParameter("@epg_source", DbType.String));
                insCommand.Parameters.Add(helper.GetDatabaseParameter("@epg_mapping", DbType.String));
                insCommand.Parameters.Add(helper.GetDatabaseParameter("@minor", DbType.Int32));
                insCommand.Prepare();
                insCommand.Transaction = trans;

                DbCommand updCommand = helper.CreateCommand(conn, "update CHANNEL set name=@name, epg_source=@epg_source, epg_mapping=@epg_mapping, number=@number, minor=@minor where oid=@oid");
                updCommand.Parameters.Add(helper.GetDatabaseParameter("@name", DbType.String));
                updCommand.Parameters.Add(helper.GetDatabaseParameter("@epg_source", DbType.String));
                updCommand.Parameters.Add(helper.GetDatabaseParameter("@epg_mapping", DbType.String));
                updCommand.Parameters.Add(helper.GetDatabaseParameter("@number", DbType.Int32));
                updCommand.Parameters.Add(helper.GetDatabaseParameter("@minor", DbType.Int32));
                updCommand.Parameters.Add(helper.GetDatabaseParameter("@oid", DbType.Int32));
                updCommand.Prepare();
                updCommand.Transaction = trans;

                // Used to remove an existing channel's old row for a capture source before the
                // current mapping is inserted again.
                DbCommand delCommand = helper.CreateCommand(conn, "delete from CHANNEL_MAPPING where capture_source_oid=@capture_source_oid and channel_oid=@channel_oid");
                delCommand.Parameters.Add(helper.GetDatabaseParameter("@capture_source_oid", DbType.Int32));
                delCommand.Parameters.Add(helper.GetDatabaseParameter("@channel_oid", DbType.Int32));
                delCommand.Prepare();
                delCommand.Transaction = trans;

                // enabled is fixed to 'Y', so saving marks every mapping held in memory as
                // enabled, whatever its stored value was.
                DbCommand mapCommand = helper.CreateCommand(conn, "insert into CHANNEL_MAPPING (channel_oid, capture_source_oid, channel_source_number, tuning, enabled, service_type, cached_info) values (@oid, @capture_source_oid, @channel_source_number, @tuning, 'Y', @servce_type, @cached_info)");
                mapCommand.Parameters.Add(helper.GetDatabaseParameter("@oid", DbType.Int32));
                mapCommand.Parameters.Add(helper.GetDatabaseParameter("@capture_source_oid", DbType.Int32));
                mapCommand.Parameters.Add(helper.GetDatabaseParameter("@channel_source_number", DbType.Int32));
                mapCommand.Parameters.Add(helper.GetDatabaseParameter("@tuning", DbType.String));
                mapCommand.Parameters.Add(helper.GetDatabaseParameter("@servce_type", DbType.Int32));
                mapCommand.Parameters.Add(helper.GetDatabaseParameter("@cached_info", DbType.String));
                mapCommand.Prepare();
                mapCommand.Transaction = trans;

                DbCommand nameCmd = helper.CreateCommand(conn, "insert into CHANNEL_GROUP_NAME (name) values (@name)");
                nameCmd.Parameters.Add(helper.GetDatabaseParameter("@name", DbType.String));
                nameCmd.Prepare();
                nameCmd.Transaction = trans;

                DbCommand groupCmd = helper.CreateCommand(conn, "insert into CHANNEL_GROUP (channel_oid, group_oid) values (@channel_oid, @group_oid)");
                groupCmd.Parameters.Add(helper.GetDatabaseParameter("@channel_oid", DbType.Int32));
                groupCmd.Parameters.Add(helper.GetDatabaseParameter("@group_oid", DbType.Int32));
                groupCmd.Prepare();
                groupCmd.Transaction = trans;

                DbCommand delGroupChannelCmd = helper.CreateCommand (conn, "delete from CHANNEL_GROUP where channel_oid=@channel_oid");
                delGroupChannelCmd.Parameters.Add(helper.GetDatabaseParameter("@channel_oid", DbType.Int32));
                delGroupChannelCmd.Prepare();
                delGroupChannelCmd.Transaction = trans;

                foreach (Channel channel in channels)
				{
                    bool newChannel = false;
                    // Both 0 and -1 mark an unsaved channel. Only the insert path trims the name;
                    // updates store it as given.
                    if (channel.oid == 0 || channel.oid == -1)
					{
                        newChannel = true;
                        insCommand.Parameters[0].Value = channel.name.Trim();
                        insCommand.Parameters[0].DbType = DbType.String;
                        insCommand.Parameters[1].Value = channel.number;
                        insCommand.Parameters[1].DbType = DbType.Int32;
                        insCommand.Parameters[2].Value = channel.epgSource;
                        insCommand.Parameters[2].DbType = DbType.String;
                        insCommand.Parameters[3].Value = channel.epgMapping;
                        insCommand.Parameters[3].DbType = DbType.String;
                        insCommand.Parameters[4].Value = channel.minor;
                        insCommand.Parameters[4].DbType = DbType.Int32;
                        insCommand.ExecuteNonQuery();
                        // Reads the key generated for the insert and stores it on the object, so
                        // the mapping rows below, and later calls, use the real oid.
                        channel.oid = Convert.ToInt32(helper.GetNewIdentity(conn));
					}
                    else
					{
                        updCommand.Parameters[0].Value = channel.name;
                        updCommand.Parameters[0].DbType = DbType.String;
                        updCommand.Parameters[1].Value = channel.epgSource;
                        updCommand.Parameters[1].DbType = DbType.String;
                        updCommand.Parameters[2].Value = channel.epgMapping;
                        updCommand.Parameters[2].DbType = DbType.String;
                        updCommand.Parameters[3].Value = channel.number;
                        updCommand.Parameters[3].DbType = DbType.Int32;
                        updCommand.Parameters[4].Value = channel.minor;
                        updCommand.Parameters[4].DbType = DbType.Int32;
                        updCommand.Parameters[5].Value = channel.oid;
                        updCommand.Parameters[5].DbType = DbType.Int32;
                        updCommand.ExecuteNonQuery();
                    }

                    // Only capture sources present in the dictionary are touched. A mapping row in
                    // the database for another capture source stays, and a channel with no
                    // mappings gets none written.
                    foreach (int captureSourceOID in channel.captureSourceChannelMappings.Keys)
                    {
                        ChannelMapping mapping = channel.captureSourceChannelMappings[captureSourceOID];

                        // A new channel cannot yet have mapping rows, so the delete is skipped;
                        // for an existing channel, delete and insert together act as a replace per
                        // capture source.
                        if (!newChannel)
                        {
                            delCommand.Parameters[0].Value = captureSourceOID;
                            delCommand.Parameters[0].DbType = DbType.Int32;
                            delCommand.Parameters[1].Value = channel.oid;
                            delCommand.Parameters[1].DbType = DbType.Int32;
                            delCommand.ExecuteNonQuery();
                        }

                        mapCommand.Parameters[0].Value = channel.oid;
                        mapCommand.Parameters[0].DbType = DbType.Int32;
                        mapCommand.Parameters[1].Value = captureSourceOID;
                        mapCommand.Parameters[1].DbType = DbType.Int32;
                        mapCommand.Parameters[2].Value = mapping.channelNumber;
                        mapCommand.Parameters[2].DbType = DbType.Int32;
                        mapCommand.Parameters[3].Value = mapping.tuning;
                        mapCommand.Parameters[3].DbType = DbType.String;
                        mapCommand.Parameters[4].Value = mapping.serviceType;
                        mapCommand.Parameters[4].DbType = DbType.Int32;
                        mapCommand.Parameters[5].Value = mapping.CachedInfo;
                        mapCommand.Parameters[5].DbType = DbType.String;
                        mapCommand.ExecuteNonQuery();
                    }
				}

				// Channel rows and mapping rows commit together; if any statement fails, the catch
				// below runs and none of them are committed.
				trans.Commit();
				conn.Close();
			}
			catch (Exception exc)
			{
				Logger.Error ("Unexpected error in Channel.SaveAll(): " + exc.ToString());
				conn.Close();				
			}

		}

		/// <summary>
		/// Runs SaveAll on a one-item list, so a new channel receives its oid on this object.
		/// </summary>
		public void Save()
		{
            List<Channel> channels = new List<Channel>();
            channels.Add(this);
            SaveAll(channels);
		}

		/// <summary>
		/// Deletes this channel and its dependent rows in the same order as DeleteAll, but with
		/// separate statements and no transaction, so a failure partway leaves the earlier deletes
		/// in place. Exceptions are swallowed without logging.
		/// </summary>
		public void Delete()
		{
            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection conn = helper.GetConnection();

			try
			{
                helper.CreateCommand(conn, "delete from EPG_EVENT where channel_oid=" + oid.ToString()).ExecuteNonQuery();
                helper.CreateCommand(conn, "delete from CHANNEL_MAPPING where channel_oid=" + oid.ToString()).ExecuteNonQuery();
				helper.CreateCommand(conn, "delete from CHANNEL_GROUP where channel_oid=" + oid.ToString()).ExecuteNonQuery();
                helper.CreateCommand(conn, "delete from CHANNEL where oid=" + oid.ToString()).ExecuteNonQuery();
				conn.Close();
			}
			catch (Exception)
			{
				conn.Close();				
			}
		}

        /// <summary>
        /// Removes every mapping of one capture source and then cleans up. Any channel with no
        /// mapping left in CHANNEL_MAPPING (not only those of this source) is deleted, followed by
        /// group rows and EPG events whose channel no longer exists. Each statement depends on the
        /// one before, so the order must stay. Errors are swallowed.
        /// </summary>
        public static void DeleteAllMappings(int captureSourceOID)
        {
            DatabaseHelper helper = DatabaseHelper.GetInstance();
			DbConnection conn = helper.GetConnection();

			try
			{
				helper.CreateCommand(conn, "delete from CHANNEL_MAPPING where capture_source_oid=" + captureSourceOID.ToString()).ExecuteNonQuery();
                helper.CreateCommand(conn, "delete from CHANNEL where oid not in (select channel_oid from CHANNEL_MAPPING)").ExecuteNonQuery();
                helper.CreateCommand(conn, "delete from CHANNEL_GROUP where channel_oid not in (select oid from CHANNEL)").ExecuteNonQuery();
                helper.CreateCommand(conn, "delete from EPG_EVENT where channel_oid not in (select oid from CHANNEL)").ExecuteNonQuery();
				conn.Close();
			}
			catch (Exception)
			{
				conn.Close();				
			}

        }

        public void DeleteMapping(int captureSourceOID)
        {
            // The in-memory mapping is removed first, so that the Count check below sees only the
            // capture sources still held.
            if (captureSourceChannelMappings.ContainsKey(captureSourceOID))
                captureSourceChannelMappings.Remove(captureSourceOID);
            
            DatabaseHelper helper = DatabaseHelper.GetInstance();
			DbConnection conn = helper.GetConnection();

			try
			{
				helper.CreateCommand(conn, "delete from CHANNEL_MAPPING where capture_source_oid=" + captureSourceOID.ToString()
                    + " and channel_oid=" + oid.ToString()).ExecuteNonQuery();
                // When the last mapping held in memory is gone, the channel's group rows are
                // removed. Then every channel without a mapping row is deleted, followed by EPG
                // events of channels that no longer exist.
                if (captureSourceChannelMappings.Count == 0)
                {
                    helper.CreateCommand(conn, "delete from CHANNEL_GROUP where channel_oid=" + oid.ToString()).ExecuteNonQuery();
                    helper.CreateCommand(conn, "delete from CHANNEL where oid not in (select channel_oid from CHANNEL_MAPPING)").ExecuteNonQuery();
                    helper.CreateCommand(conn, "delete from EPG_EVENT where channel_oid not in (select oid from CHANNEL)").ExecuteNonQuery();
                }

				conn.Close();
			}
			catch (Exception)
			{
				conn.Close();				
			}
        }
        
        /// <summary>
        /// Returns all channels with every mapping. Because the query uses an inner join, a channel
        /// without any mapping row is not returned.
        /// </summary>
        public static List<Channel> LoadAll()
        {
            return LoadForCaptureSource(0);
        }

        public static List<Channel> LoadForCaptureSource(int forCaptureSourceOID)
        {
            return LoadForCaptureSource(forCaptureSourceOID, 0);
        }

        /// <summary>
        /// Oid 0 returns an unsaved channel named "VOD" numbered 0 without a query. Any other oid
        /// returns null if the channel does not exist or has no mapping row.
        /// </summary>
        public static Channel LoadByOID(int channelOID)
        {
			Channel returnChannel = null;

            if (channelOID == 0)
            {
                returnChannel = new Channel();
                returnChannel.name = "VOD";
                returnChannel.number = 0;
				return returnChannel;
            }

            List<Channel> channels = LoadForCaptureSource(0, channelOID);
            if (channels.Count > 0)
            {
                returnChannel = channels[0];
            }

            return returnChannel;
        }

        /// <summary>
        /// LoadForCaptureSource(1, 5) loads channel with oid 5 with mappings ONLY for capture source 1.
        /// If capture source 1 doesn't have a mapping for channel 5, then this call will return an empty list!
        /// </summary>
        /// <param name="forCaptureSourceOID">OID of the capture source to load the channel for, or 0 for no filtering.</param>
        /// <param name="channelOID">OID of the channel to load, or 0 for no filtering.</param>
        private static List<Channel> LoadForCaptureSource(int forCaptureSourceOID, int channelOID)
        {
            List<Channel> toReturn = new List<Channel>();

            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection conn = helper.GetConnection();

            try
            {
                // The oid 0 of this placeholder channel never equals a stored oid, so the first
                // row read always starts a new channel; the placeholder is never added to the
                // result.
                Channel currentChannel = new Channel();

                string sql = "select * from CHANNEL c inner join CHANNEL_MAPPING cm ON c.oid = cm.channel_oid";

                if (channelOID != 0)
                    sql += " and channel_oid=" + channelOID.ToString();

                // Folding depends on all rows of one channel arriving together; ordering by number
                // and minor does this as long as each number and minor pair belongs to a single
                // channel.
                sql += "  order by c.number, c.minor";

                DbDataReader reader = helper.CreateCommand(conn, sql).ExecuteReader();
                while (reader.Read())
                {
                    int tempOID = reader.GetInt32(reader.GetOrdinal("oid"));

                    // A row with the same oid as the previous row adds another mapping to the same
                    // Channel; a different oid starts a new Channel.
                    if (tempOID != currentChannel.OID)
                    {
                        currentChannel = new Channel();
                        currentChannel.oid = tempOID; ;
                        currentChannel.name = reader.GetString(reader.GetOrdinal("name"));
                        currentChannel.number = reader.GetInt32(reader.GetOrdinal("number"));
                        currentChannel.minor = reader.GetInt32(reader.GetOrdinal("minor"));
                        currentChannel.epgSource = reader.GetString(reader.GetOrdinal("epg_source"));
                        currentChannel.epgMapping = reader.GetString(reader.GetOrdinal("epg_mapping"));
                        toReturn.Add(currentChannel);
                    }

                    int captureSourceOID = reader.GetInt32(reader.GetOrdinal("capture_source_oid"));
                    int channelSourceNumber = reader.GetInt32(reader.GetOrdinal("channel_source_number"));
                    int serviceType = reader.GetInt32(reader.GetOrdinal("service_type"));
                    string tuning = reader.GetString(reader.GetOrdinal("tuning"));
                    string cachedInfo = reader.GetString(reader.GetOrdinal("cached_info"));

                    ChannelMapping mapping = new ChannelMapping(captureSourceOID, channelSourceNumber,
                        tuning, serviceType, cachedInfo);
                    currentChannel.SetChannelMapping(captureSourceOID, mapping);
                }

                // The capture-source filter is applied after loading, so each kept channel still
                // carries its mappings for every capture source, not only the requested one.
                if (forCaptureSourceOID != 0)
                {
                    List<Channel> filteredChannels = new List<Channel>();
                    foreach (Channel chan in toReturn)
                    {
                        if (chan.GetChannelMapping(forCaptureSourceOID) != null)
                            filteredChannels.Add(chan);
                    }
                    toReturn = filteredChannels;
                }
            }
            catch (Exception exc)
            {
                // An exception is logged, and the channels folded so far, unfiltered if the
                // failure came before the filter, are returned.
                Logger.Error(exc.ToString());
            }
            DatabaseHelper.GetInstance().FreeConnection(conn);

            return toReturn;
        }

        /// <summary>
        /// Returns the EPG source name as shown to the user. An empty source becomes "None", and
        /// "Freesat (UK)" becomes "OpenTV" when the OpenTVProvider setting (default "UK") is "NZ".
        /// A null source stays null. For "Schedules Direct" and "DVB/ATSC EPG" the mapping is
        /// parsed as XML, so malformed XML is logged as an error, yet the source name is still
        /// returned.
        /// </summary>
        public string GetReadableEPGSummary()
        {
            string epgSource = EPGSource;

            try
            {
                if (EPGSource == "XMLTV")
                {
                }
                else if (EPGSource == "Schedules Direct")
                {
                    XmlDocument xml = new XmlDocument();
                    xml.LoadXml(epgMapping);
                }
                else if (EPGSource == "DVB/ATSC EPG")
                {
                    XmlDocument xml = new XmlDocument();
                    xml.LoadXml(epgMapping);
                }
                else if (EPGSource == "Freesat (UK)")
                {                    
                    if (SettingsHelper.GetInstance().GetSetting("/Settings/General/OpenTVProvider", "UK") == "NZ")
                    {
                        epgSource = "OpenTV";
                    }

                }
                else if (epgSource == "")
                    epgSource = "None";

            }
            catch (Exception exc)
            {
                Logger.Error("Unexpected error parsing channel EPG source: " + exc.ToString());
            }


            return epgSource;
        }

        /// <summary>
        /// Finds the first channel, by number and minor, that has any mapping whose tuning equals
        /// the given string exactly, and loads all of that channel's mappings. Cached info is not
        /// read, so the mappings are built without it. Returns null when nothing matches or on
        /// error.
        /// </summary>
        public static Channel LoadForFromTuning(string tuning)
        {
            Channel channel = null;
            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection conn = helper.GetConnection();

            try
            {
                channel = null;

                // The EXISTS clause selects channels rather than rows, so the join returns every
                // mapping of a matching channel, including mappings whose tuning differs.
                string sql = "select * from CHANNEL c inner join CHANNEL_MAPPING cm ON c.oid = cm.channel_oid and exists (select 1 from CHANNEL_MAPPING cm2 where cm2.channel_oid = cm.channel_oid and cm2.tuning=@tuning)";
                sql += "  order by c.number, c.minor";

                DbCommand cmd = helper.CreateCommand(conn, sql);
                cmd.Parameters.Add(helper.GetDatabaseParameter("@tuning", DbType.String));
                cmd.Parameters[0].Value = tuning;
                cmd.Parameters[0].DbType = DbType.String;
                DbDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    // The channel is created only when a first row arrives, so an empty result
                    // leaves the return value null.
                    if (channel == null)
                    {
                        channel = new Channel();
                    }

                    int tempOID = reader.GetInt32(reader.GetOrdinal("oid"));

                    if (tempOID != channel.OID)
                    {
                        // A different oid after one channel has been filled means a second
                        // matching channel has started; reading stops so that only the first one
                        // is returned.
                        if(channel.OID != 0)
                        {
                            break;
                        }
                        channel.oid = tempOID;
                        channel.name = reader.GetString(reader.GetOrdinal("name"));
                        channel.number = reader.GetInt32(reader.GetOrdinal("number"));
                        channel.minor = reader.GetInt32(reader.GetOrdinal("minor"));
                        channel.epgSource = reader.GetString(reader.GetOrdinal("epg_source"));
                        channel.epgMapping = reader.GetString(reader.GetOrdinal("epg_mapping"));
                    }

                    int captureSourceOID = reader.GetInt32(reader.GetOrdinal("capture_source_oid"));
                    int channelSourceNumber = reader.GetInt32(reader.GetOrdinal("channel_source_number"));
                    int serviceType = reader.GetInt32(reader.GetOrdinal("service_type"));
                    // The parameter is reused to hold each row's own tuning, which can differ from
                    // the value that was searched for.
                    tuning = reader.GetString(reader.GetOrdinal("tuning"));

                    ChannelMapping mapping = new ChannelMapping(captureSourceOID, channelSourceNumber, tuning, serviceType);
                    channel.SetChannelMapping(captureSourceOID, mapping);

                    
                }

            }
            catch (Exception exc)
            {
                Logger.Error("Unexpected error in Channel.LoadForFromTuning(): " + exc.ToString());
                channel = null;
            }
            DatabaseHelper.GetInstance().FreeConnection(conn);
            return channel;
        }

        /// <summary>
        /// Returns every group name, sorted by default string comparison unless the
        /// SortChannelGroups setting (default true) is off, with "All Channels" always first. A
        /// database failure is logged and still yields the list with just "All Channels".
        /// </summary>
        public static List<string> GetChannelGroups()
        {
            List<string> groups = new List<string>();

            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection conn = helper.GetConnection();

            try
            {
                string sql = "select * from CHANNEL_GROUP_NAME";
                DbDataReader reader = helper.CreateCommand(conn, sql).ExecuteReader();

                while (reader.Read())
                {
                    groups.Add(reader.GetString(reader.GetOrdinal("name")));
                }
                reader.Close();
            }
            catch (Exception exc)
            {
                Logger.Error(exc.ToString());
            }
            DatabaseHelper.GetInstance().FreeConnection(conn);

            bool sortChannelGroups = SettingsHelper.GetInstance().GetSetting("/Settings/General/SortChannelGroups", true);
            if (sortChannelGroups == true)
                groups.Sort();

            // Inserted after sorting so that it stays at index 0; LoadForGroup treats this name,
            // in any case, as the whole channel list.
            groups.Insert(0, "All Channels");

            return groups;
        }

        /// <summary>
        /// Fills the groups of many channels with two queries in total instead of one lazy query
        /// per channel. Every channel first gets a fresh empty list, so after this call Groups
        /// never queries the database for them, even for channels without memberships or when a
        /// query fails. If two list entries share an oid, only the later one is filled.
        /// </summary>
        public static void LoadGroups(List<Channel> channels)
        {
            Dictionary<int, Channel> channelsByOid = new Dictionary<int, Channel>();
            foreach(Channel ch in channels)
            {
                ch.groups = new List<string>();
                channelsByOid[ch.OID] = ch;
            }

            Dictionary<int, string> groupNames = new Dictionary<int, string>();
            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection conn = helper.GetConnection();

            try
            {
                string sql = "select * from CHANNEL_GROUP_NAME";
                DbDataReader reader = helper.CreateCommand(conn, sql).ExecuteReader();

                while (reader.Read())
                {
                    groupNames[reader.GetInt32(reader.GetOrdinal("oid"))] = reader.GetString(reader.GetOrdinal("name"));
                }
                reader.Close();

                // All membership rows are read; rows for channels not in the list, or for group
                // oids without a name row, are skipped.
                sql = "select channel_oid, group_oid from CHANNEL_GROUP";
                reader = helper.CreateCommand(conn, sql).ExecuteReader();
                while (reader.Read())
                {
                    int channelOid = reader.GetInt32(reader.GetOrdinal("channel_oid"));
                    if (channelsByOid.ContainsKey(channelOid))
                    {
                        Channel ch = channelsByOid[channelOid];
                        int group = reader.GetInt32(reader.GetOrdinal("group_oid"));
                        if (groupNames.ContainsKey(group))
                        {
                            if (ch.groups == null)
                            {
                                ch.groups = new List<string>();
                            }
                            ch.groups.Add(groupNames[group]);
                        }
                    }
                }
                reader.Close();
            }
            catch (Exception exc)
            {
                Logger.Error(exc.ToString());
            }
            DatabaseHelper.GetInstance().FreeConnection(conn);
        }

        /// <summary>
        /// Lazy loader behind Groups for one channel. The list is created before querying, so a
        /// failure leaves it empty rather than null, and Groups does not retry.
        /// </summary>
        private void LoadGroups()
        {
            groups = new List<string>();
            Dictionary<int, string> groupNames = new Dictionary<int, string>();

            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection conn = helper.GetConnection();

            try
            {
                string sql = "select * from CHANNEL_GROUP_NAME";
                DbDataReader reader = helper.CreateCommand(conn, sql).ExecuteReader();

                while (reader.Read())
                {
                    groupNames[reader.GetInt32(reader.GetOrdinal("oid"))] = reader.GetString(reader.GetOrdinal("name"));
                }
                reader.Close();

                // Group names are added in the order the database returns the membership rows; no
                // ORDER BY is used.
                sql = "select group_oid from CHANNEL_GROUP where channel_oid=" + OID.ToString();
                reader = helper.CreateCommand(conn, sql).ExecuteReader();
                while (reader.Read())
                {
                    int group = reader.GetInt32(reader.GetOrdinal("group_oid"));

                    if (groupNames.ContainsKey(group))
                    {
                        groups.Add(groupNames[group]);
                    }
                }
                reader.Close();
            }
            catch (Exception exc)
            {
                Logger.Error(exc.ToString());
            }
            DatabaseHelper.GetInstance().FreeConnection(conn);
        }

        /// <summary>
        /// Returns the channels of a named group. The name "all channels", compared
        /// case-insensitively, returns LoadAll. The group must not be null, because ToLower runs
        /// before the try block. Members are taken from a full LoadAll, so each returned channel
        /// carries all its mappings, and members with no mapping rows are left out.
        /// </summary>
        public static List<Channel> LoadForGroup(string group)
        {
            if (group.ToLower() == "all channels")
            {
                return LoadAll();
            }

            List<Channel> channels = new List<Channel>();
            List<Channel> allChannels = LoadAll();
            List<int> arrChannelOid = new List<int>();

            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection conn = helper.GetConnection();

            try
            {
                Dictionary<int, Channel>allChannelIdDictionary = new Dictionary<int, Channel>();
                foreach (Channel chan in allChannels)
                {
                    allChannelIdDictionary[chan.OID] = chan;
                }

                // Members are ordered by channel number and minor by default; when the
                // AllowCustomSortWithGroup setting (default false) is on, they follow the stored
                // sort column written by SaveGroupMemberships and AddGroupMembership.
                string sql = "select cg.channel_oid from CHANNEL_GROUP cg, CHANNEL_GROUP_NAME cgn, CHANNEL c where cg.group_oid = cgn.oid and cgn.name = @name and cg.channel_oid = c.oid order by c.number, c.minor";
                if (SettingsHelper.GetInstance().GetSetting("/Settings/General/AllowCustomSortWithGroup", false) == true)
                    sql = "select cg.channel_oid from CHANNEL_GROUP cg, CHANNEL_GROUP_NAME cgn, CHANNEL c where cg.group_oid = cgn.oid and cgn.name = @name and cg.channel_oid = c.oid order by cg.sort";
                DbCommand cmd = helper.CreateCommand(conn, sql);
                cmd.Parameters.Add(helper.GetDatabaseParameter("@name", DbType.String));
                cmd.Parameters[0].Value = group;
                cmd.Parameters[0].DbType = DbType.String;
                DbDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    int channelOID = reader.GetInt32(reader.GetOrdinal("channel_oid"));

                    // A channel with more than one membership row in the group is returned once,
                    // at the position of its first row.
                    if (!arrChannelOid.Contains(channelOID))
                    {
                        if (allChannelIdDictionary.ContainsKey(channelOID))
                        {
                            channels.Add(allChannelIdDictionary[channelOID]);
                            arrChannelOid.Add(channelOID);
                        }
                    }
                }

            }
            catch (Exception exc)
            {
                Logger.Error(exc.ToString());
            }
            DatabaseHelper.GetInstance().FreeConnection(conn);
            return channels;
        }

        /// <summary>
        /// Returns channels that have a mapping on the given capture source whose tuning matches a
        /// SQL LIKE pattern, for example "%.mkv", with all of their mappings loaded but without
        /// cached info. A null pattern is sent as an empty string, which matches only an empty
        /// tuning. Rows are folded by oid as in LoadForCaptureSource.
        /// </summary>
        public static List<Channel> LoadForTuningLike(int forCaptureSourceOID, string clause)
        {
            List<Channel> toReturn = new List<Channel>();

            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection conn = helper.GetConnection();

            try
            {
                Channel currentChannel = new Channel();

                string sql = "select * from CHANNEL c inner join CHANNEL_MAPPING cm ON c.oid = cm.channel_oid " +
                    "and exists (select 1 from CHANNEL_MAPPING cm2 where cm2.capture_source_oid = " + forCaptureSourceOID.ToString() + " and cm2.channel_oid = cm.channel_oid and cm2.tuning like @clause)";
                sql += "  order by c.number, c.minor";

                DbCommand cmd = helper.CreateCommand(conn, sql);
                cmd.Parameters.Add(helper.GetDatabaseParameter("@clause", DbType.String));
                cmd.Parameters[0].Value = clause ?? "";
                cmd.Parameters[0].DbType = DbType.String;
                DbDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    int tempOID = reader.GetInt32(reader.GetOrdinal("oid"));

                    if (tempOID != currentChannel.OID)
                    {
                        currentChannel = new Channel();
                        currentChannel.oid = tempOID;
                        currentChannel.name = reader.GetString(reader.GetOrdinal("name"));
                        currentChannel.number = reader.GetInt32(reader.GetOrdinal("number"));
                        currentChannel.minor = reader.GetInt32(reader.GetOrdinal("minor"));
                        currentChannel.epgSource = reader.GetString(reader.GetOrdinal("epg_source"));
                        currentChannel.epgMapping = reader.GetString(reader.GetOrdinal("epg_mapping"));
                        toReturn.Add(currentChannel);
                    }

                    int captureSourceOID = reader.GetInt32(reader.GetOrdinal("capture_source_oid"));
                    int channelSourceNumber = reader.GetInt32(reader.GetOrdinal("channel_source_number"));
                    int serviceType = reader.GetInt32(reader.GetOrdinal("service_type"));
                    string tuning = reader.GetString(reader.GetOrdinal("tuning"));

                    ChannelMapping mapping = new ChannelMapping(captureSourceOID, channelSourceNumber, tuning, serviceType);
                    currentChannel.SetChannelMapping(captureSourceOID, mapping);
                }

            }
            catch (Exception exc)
            {
                Logger.Error(exc.ToString());
            }
            DatabaseHelper.GetInstance().FreeConnection(conn);
            return toReturn;
        }

        /// <summary>
        /// Icon objects loaded per channel oid. Only successful loads are stored, so channels
        /// without an icon are probed again on each lookup.
        /// </summary>
        private static Dictionary<int, object> iconCache = new Dictionary<int, object>();
        /// <summary>
        /// Per channel oid, the result of HasIcon, storing both true and false so that later calls
        /// skip the file checks.
        /// </summary>
        private static Dictionary<int, bool> hasIconCache = new Dictionary<int, bool>();
        /// <summary>
        /// Set from outside this class; while it is null, GetIconFromCache returns null without
        /// looking for files, so Icon is always null.
        /// </summary>
        public static ChannelIconLoader channelIconLoader = null;
        /// <summary>
        /// Every read and write of both cache dictionaries takes this lock. File probing happens
        /// outside it, so two threads can probe the same channel at once; the last write wins.
        /// </summary>
        private static string locker = "locker";

        /// <summary>
        /// With no argument both caches are replaced by empty dictionaries; with a channel only its
        /// oid's entries are removed, so the next Icon or HasIcon call checks the disk again.
        /// </summary>
        public static void ClearIconCache(Channel channel = null)
        {
            lock (locker)
            {
                if(channel == null)
                {
                    iconCache = new Dictionary<int, object>();
                    hasIconCache = new Dictionary<int, bool>();
                }
                else
                {
                    if (iconCache.ContainsKey(channel.OID)) {
                        iconCache.Remove(channel.OID);
                    }
                    if (hasIconCache.ContainsKey(channel.OID))
                    {
                        hasIconCache.Remove(channel.OID);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes group names that no longer have any membership row, such as those left by
        /// RemoveGroupMembership or by channel deletion.
        /// </summary>
        public static void RemoveUnusedGroups()
        {
            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection conn = helper.GetConnection();

            try
            {
                string sql = "DELETE FROM CHANNEL_GROUP_NAME where NOT EXISTS (select 1 from CHANNEL_GROUP where group_oid = CHANNEL_GROUP_NAME.oid)";
                helper.CreateCommand(conn, sql).ExecuteNonQuery();
            }
            catch (Exception exc)
            {
                Logger.Error("Unexpected error removing unused channel groups: " + exc.ToString());
            }
            DatabaseHelper.GetInstance().FreeConnection(conn);
        }

        /// <summary>
        /// Treats every channel whose first mapping's tuning contains ".mkv" as on-demand video and
        /// deletes it through DeleteAll. LoadAll returns only channels with at least one mapping,
        /// so index 0 exists; which mapping comes first follows dictionary order.
        /// </summary>
        public static void DeleteOnDemand()
        {
            List<Channel> videoOnDemands = new List<Channel>();

            List<Channel> channels = LoadAll();

            foreach (Channel chan in channels)
            {
                if (chan.Mappings[0].tuning.Contains(".mkv"))
                {
                    videoOnDemands.Add(chan);
                }
            }

            DeleteAll(videoOnDemands);
        }

        /// <summary>
        /// Reports whether a non-empty icon file exists for this channel, caching the answer per
        /// oid. Unlike GetIconFromCache it also accepts .svg and does not load the file, so a
        /// channel with only an SVG icon can report true while Icon is null. If the outer block
        /// fails, nothing is cached and false is returned.
        /// </summary>
        public bool HasIcon()
        {
            bool hasIcon;

            lock (locker)
            {
                if (hasIconCache.ContainsKey(OID)) {
                return hasIconCache[OID];
                }
            }

            hasIcon = false;

            try
            {
                // Characters in this list are removed from the name, and trailing spaces are
                // trimmed: "News: 24/7 " becomes "News 247", giving files such as
                // media/channels/News 247.png under the user data directory.
                string[] specialChars = { ":", "/", "?", "*", "'", "%", ">", "<", "|" };
                string chanName = name;
                foreach (string specialChar in specialChars)
                {
                    chanName = chanName.Replace(specialChar, "");
                }
                chanName = chanName.TrimEnd();

                // The user data directory is joined to "media" with no separator added, so its
                // path must already end with one.
                string cachePath = SettingsHelper.GetInstance().GetUserDataDirectory() + "media" + Path.DirectorySeparatorChar + "channels" + Path.DirectorySeparatorChar + chanName;

                string[] extensions = { ".png", ".jpg", ".jpeg", ".gif", ".svg"};

                // Extensions are tried in this order, and the first existing file longer than zero
                // bytes settles the answer; an error on one extension is logged and the next is
                // tried.
                foreach (string ext in extensions)
                {
                    try
                    {
                        Logger.Verbose("Looking for: " + cachePath + ext);
                        if (File.Exists(cachePath + ext))
                        {
                            FileInfo fileInfo = new FileInfo(cachePath + ext);
                            if (fileInfo.Length > 0)
                            {
                                hasIcon = true;
                                break;
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        Logger.Error("Unexpected error loading channel icon: " + exc.ToString());
                    }
                }

                lock (locker)
                {
                    hasIconCache[OID] = hasIcon;
                }
            }
            catch (Exception)
            {
                Logger.Error("Unexpected issue looking up channel icon for: " + FormattedNumber + " - " + Name);
            }


            return hasIcon;
        }

        /// <summary>
        /// Returns the cached icon for the channel's oid, or searches media/channels for the
        /// stripped name with .png, .jpg, .jpeg and .gif in that order. The first file that the
        /// loader turns into a non-null object is cached and returned. Loader exceptions are logged
        /// and the next extension is tried. When nothing loads, null is returned and not cached.
        /// </summary>
        private static object GetIconFromCache(Channel channel)
        {
            string cachePath;

            lock (locker)
            {
                if (iconCache.ContainsKey(channel.OID)) {
                    return iconCache[channel.OID];
                }
            }

            string[] specialChars = { ":", "/", "?", "*", "'", "%", ">", "<", "|" };
            cachePath = channel.name;
            foreach (string specialChar in specialChars)
            {
                cachePath = cachePath.Replace(specialChar, "");
            }
            // The name is stripped and trimmed exactly as in HasIcon, so both methods look for the
            // same file base name.
            cachePath = cachePath.TrimEnd();
            cachePath = SettingsHelper.GetInstance().GetUserDataDirectory() + "media" + Path.DirectorySeparatorChar + "channels" + Path.DirectorySeparatorChar + cachePath;

            object toReturn = null;
            if (channelIconLoader != null)
            {
                toReturn = null;
				foreach (string ext in new string[] { ".png", ".jpg", ".jpeg", ".gif" })
				{
					try
					{
						Logger.Verbose("Looking for: " + cachePath + ext);
						if (File.Exists(cachePath + ext))
						{
							toReturn = channelIconLoader.Load(cachePath + ext);
							if (toReturn != null)
							{
								Logger.Debug("Loaded icon");
								lock (locker)
								{
									iconCache[channel.oid] = toReturn;
								}
								return toReturn;
							}
						}
					}
					catch (Exception exc)
					{
						Logger.Error("Unexpected error loading channel icon: " + exc.ToString());
					}
				}
            }
            return null;
        }

	}
}
