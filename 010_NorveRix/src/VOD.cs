using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Security;

namespace NorveRix
{
    /// <summary>
    /// A video on demand stream, as stored in the VOD table.
    /// </summary>
    public class VOD
    {
        public string Name { get; set; } = "";
        public string GroupName { get; set; } = "";
        public string ArtworkURL { get; set; } = "";
        public string URL { get; set; } = "";
        public int CaptureSourceOID { get; set; }

        /// <summary>
        /// The channel that records this stream: the stored one whose IPTV tuning holds its URL,
        /// else a new one mapped to the stream's capture source.
        /// </summary>
        public Channel GetChannel()
        {
            string tuning = "<tuning>\r\n  <type>IPTV</type>\r\n  <locator>\r\n    <url>" + SecurityElement.Escape(URL) + "</url>\r\n  </locator>\r\n</tuning>\r\n";
            Channel channel = Channel.LoadForFromTuning(tuning);
            if (channel == null)
            {
                channel = new Channel();
                channel.Name = Name;
                channel.SetChannelMapping(CaptureSourceOID, new ChannelMapping(CaptureSourceOID, 0, tuning, ChannelMapping.SERVICE_TYPE_MPEG2));
                channel.Save();
            }
            return channel;
        }

        /// <summary>
        /// Every stream in the order stored; empty when the table cannot be read.
        /// </summary>
        public static List<VOD> LoadAll()
        {
            List<VOD> result = new List<VOD>();
            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection connection = helper.GetConnection();
            try
            {
                DbCommand command = helper.CreateCommand(connection, "select name, group_name, artwork_url, url, capture_source_oid from VOD order by oid");
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        VOD vod = new VOD();
                        vod.Name = reader.GetString(0);
                        vod.GroupName = reader.GetString(1);
                        vod.ArtworkURL = reader.GetString(2);
                        vod.URL = reader.GetString(3);
                        vod.CaptureSourceOID = reader.GetInt32(4);
                        result.Add(vod);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Unable to load VOD streams: " + e.ToString());
            }
            helper.FreeConnection(connection);
            return result;
        }
    }
}
