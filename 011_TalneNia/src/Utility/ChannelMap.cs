namespace TalneNia.Utility
{
    /// <summary>
    /// Channel source kinds a network tuner's lineup names. Each value is the DVB service type a
    /// ChannelMapping keeps (ChannelMapping.ReadableSummary labels them the same way).
    /// </summary>
    public class ChannelMap
    {
        public enum MapSourceType
        {
            MPEG2TS = 1,
            Radio = 2,
            AAC = 10,
            H264 = 25,
            HEVC = 31
        }
    }
}
