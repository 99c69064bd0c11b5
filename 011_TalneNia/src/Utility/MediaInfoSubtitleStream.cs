/*
 * Holds the language, format, id and stream number of one subtitle stream.
 */
namespace TalneNia.Utility
{
    public class MediaInfoSubtitleStream
    {
        public string Language { get; set; }
        public string Format { get; set; }
        public int Id { get; set; }
        public int StreamNumber { get; set; }
    }
}
