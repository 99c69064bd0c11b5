namespace NorveRix
{
    /// <summary>
    /// One artwork choice: type is poster, fanart or landscape; size is "WIDTHxHEIGHT".
    /// </summary>
    public class MetadataSearchResultImage
    {
        public string type;
        public string url;
        public string size;

        public MetadataSearchResultImage(string type, string url, string size)
        {
            this.type = type;
            this.url = url;
            this.size = size;
        }
    }
}
