/// <summary>
/// Manipulates decoder registry settings in a consistent format for TVEngine
/// </summary>
namespace Native
{
  /// <summary>
  /// No members are declared in this part of the class.
  /// </summary>
  public class DecoderSettingsHelper
	{
	}
}
