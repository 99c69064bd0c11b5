using WELTETIX.Misc.Media;

namespace TalneNia.Extend
{
    // Segmenter Parameters Defines the current works parameters
    // all the of them menat for changed on real-time to achive a better work
    class SegmenterParameter
    {
        /// <summary>
        /// Read cache of 50 transport packets. This is the unit by which the analyzer scans the
        /// recording.
        /// </summary>
        public static int CacheSize = TransportPacket.PacketLength * 50;
        public static int SegmentStartCount = 2;
        /// <summary>
        /// Seconds per segment. This is also written as the playlist target duration.
        /// </summary>
        public static int SegmentDuration = 3;

        /// <summary>
        /// With a 3 second duration, this keeps a window of 400 × 3 = 1200 seconds in the playlist.
        /// </summary>
        public static int SegmentMaxCount = 400;

        /// <summary>
        /// Milliseconds to sleep when no segment boundary is found yet.
        /// </summary>
        public static int DelayForNextSegmentSearch = 300;

    }
}
