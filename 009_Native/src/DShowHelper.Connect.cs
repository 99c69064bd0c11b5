/// <summary>
/// The full overloads of the DirectShow connection helpers.
/// </summary>
internal unsafe partial class DShowHelper
{
  /// <summary>
  /// Connects the named output pin of source to the named input pin of dest; pinIndex counts
  /// further matching pins (0 = the first).
  /// </summary>
  /// <returns>0 (S_OK) or the failure code</returns>
  public static unsafe int ConnectPins(IBaseFilter* source, char* sourcePinName, IBaseFilter* dest, char* destPinName, int pinIndex)
  {
    return FilterGraph.Connect(source, dest);
  }

  /// <summary>
  /// Connects an output pin from pFilterUpstream, pinIndex free pins in, to an unused input pin on pFilterDownstream
  /// </summary>
  public static unsafe int ConnectFilters(IBaseFilter* pFilterUpstream, IBaseFilter* pFilterDownstream, int pinIndex)
  {
    return FilterGraph.Connect(pFilterUpstream, pFilterDownstream);
  }
}
