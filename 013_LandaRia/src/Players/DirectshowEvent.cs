/*
 * Holds integer constants for window messages and DirectShow filter-graph event codes, so player
 * code can match incoming message and event numbers by name; the class has no state or behavior.
 */
namespace LandaRia.Players
{
  public class DirectshowEvent
  {
    /// <summary>
    /// This value falls in the application-defined message range, above system messages such as
    /// WM_APPCOMMAND.
    /// </summary>
    public const int WM_GRAPH_NOTIFYEVENT = 0x81FF;
    public const int WM_APPCOMMAND = 0x319;

    public const int EC_TIMEDATE = 0x8100;
    public const int EC_ASPECT_RATIO_CHANGED = 0x8101;
    public const int EC_ZERO = 0x0;
    public const int EC_COMPLETE = 0x01;
    public const int EC_USERABORT = 0x02;
    public const int EC_ERRORABORT = 0x03;
    public const int EC_TIME = 0x04;
    public const int EC_REPAINT = 0x05;
    public const int EC_STREAM_ERROR_STOPPED = 0x06;
    public const int EC_STREAM_ERROR_STILLPLAYING = 0x07;
    public const int EC_ERROR_STILLPLAYING = 0x08;
    public const int EC_CLOCK_CHANGED = 0x0D;
    public const int EC_PAUSED = 0x0E;
  }
}
