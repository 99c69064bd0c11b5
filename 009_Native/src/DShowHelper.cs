using System.Linq;
using NorveRix;

/// <summary>
/// Helper functions for DirectShow
/// </summary>
internal unsafe partial class DShowHelper
{
  /// <summary>
  /// Creates a new pin on the source filter and renders it is if it where a pin on the destination filter.
  /// </summary>
  /// <param name="source">The source filter</param>
  /// <param name="sourcePinName">The name of the pin to connect. Null to pick the first one.</param>
  /// <param name="dest">The destination filter</param>
  /// <param name="destPinName">The name of the destination pin. Null to pick the first one.</param>
  /// <returns>The result</returns>
  public static unsafe int ConnectPins(IBaseFilter* source, char* sourcePinName, IBaseFilter* dest, char* destPinName)
  {
    // Passes 0 as the trailing argument; both pin names may be null to take the first pin.
    return ConnectPins(source, sourcePinName, dest, destPinName, 0);
  }

  /// <summary>
  /// Connects any output pin from pFilterUpstream to any unused input pin on pFilterDownstream
  /// </summary>
  public static unsafe int ConnectFilters(IBaseFilter* pFilterUpstream, IBaseFilter* pFilterDownstream)
  {
    // Passes 0 as the trailing argument of the full overload.
    return ConnectFilters(pFilterUpstream, pFilterDownstream, 0);
  }
}
