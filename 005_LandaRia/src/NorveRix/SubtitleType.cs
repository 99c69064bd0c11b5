/*
 * Pairs a type string with a language string as public fields.
 */
namespace NorveRix
{
  public class SubtitleType
  {
    public string type;
    public string language;
  }
}
