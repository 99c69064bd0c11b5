/*
 * Holds details of one audio stream, plus a display label for its channel count.
 */
namespace TalneNia.Utility
{
    public class MediaInfoAudioStream
    {
        public int Id { get; set; }
        public string Language { get; set; }
        public string CodecName { get; set; }
        public int Bitrate { get; set; }
        public int StreamNumber { get; set; }
        public int Channels { get; set; }
        /// <summary>
        /// Channels 6 gives "6 chs".
        /// </summary>
        public string AudioChannelsFriendly => Channels + " chs";
    }
}
