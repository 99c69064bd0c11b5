/*
 * Plain data holder pairing a subtitle's type and language strings.
 */
namespace NorveRix
{
	public class SubtitleType
	{
		public string type;
		public string language;
	}
}
