namespace LandaRia
{
    /// <summary>
    /// A class of static constants that are used for communicating with directshow
    /// drivers.
    /// </summary>
    public class DirectshowEvent
    {
        #region Public Base Win32/DirectShow Event Constants

        /// <summary>
        /// The window message id for a graph event
        /// </summary>
        public const int WM_GRAPH_NOTIFYEVENT = 0x8000 + 0x01FF;

        /// <summary>
        /// The window message id for a windows command event
        /// </summary>
        public const int WM_APPCOMMAND = 0x0319;       // (from WinUser.h)

        # endregion

        #region Public DirectShow Event Constants

        /// <summary>
        /// Custom graph events sit at 0x8000 (WM_APP) plus an offset, so they never collide with
        /// the standard EC_ codes below 0x8000.
        /// </summary>
        public const int EC_TIMEDATE = 0x8000 + 0x0100;

        public const int EC_ASPECT_RATIO_CHANGED = 0x8000 + 0x0101;

        public const int EC_AUDIO_RENDERER = 0x8000 + 0x0102;

        public const int EC_RUNNING_STATUS = 0x8000 + 0x0103;

        public const int EC_STILL_GOT_VIDEO = 0x8000 + 0x0104;


        /// <summary>
        /// These codes use a second offset block from 0x0200, kept apart from the 0x0100 block
        /// above.
        /// </summary>
        public const int EC_MAP_PIDS = 0x8000 + 0x0201;
        public const int EC_PIDFILTER_ADD_PID = 0x8000 + 0x0202;
        public const int EC_PIDFILTER_REMOVE_PID = 0x8000 + 0x0203;
        public const int EC_TARDIS_TIMESTAMP = 0x8000 + 0x0204;

        /// <summary>
        /// Standard DirectShow event codes, compared directly against the code read from the
        /// graph's event queue.
        /// </summary>
        public const int EC_ZERO = 0x0000;

        public const int EC_COMPLETE = 0x0001;

        public const int EC_USERABORT = 0x0002;

        public const int EC_ERRORABORT = 0x0003;

        public const int EC_TIME = 0x0004;

        /// <summary>
        ///  Sent by video renderers to indicate a need to paint 
        /// </summary>
        public const int EC_REPAINT = 0x0005;

        public const int EC_STREAM_ERROR_STOPPED = 0x0006;

        public const int EC_STREAM_ERROR_STILLPLAYING = 0x0007;

        public const int EC_ERROR_STILLPLAYING = 0x0008;

        /// <summary>
        /// Codes 0x0009 to 0x000C are not defined here, so those events match none of these
        /// constants.
        /// </summary>
        public const int EC_CLOCK_CHANGED = 0x000D;

        public const int EC_PAUSED = 0x000E;

        #endregion
    }
}
