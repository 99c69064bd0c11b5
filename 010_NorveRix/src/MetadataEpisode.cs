using System;

namespace NorveRix
{
    /// <summary>
    /// One episode of a show; airDate is null when the source gives none.
    /// </summary>
    public class MetadataEpisode
    {
        public int season;
        public int episode;
        public string episodeTitle;
        public string episodeDescription;
        public DateTime? airDate;
    }
}
