using System.Collections.Generic;

namespace NorveRix
{
    /// <summary>
    /// What is known about a show: its text, episodes and artwork. The *URL fields hold remote
    /// addresses while a plug-in looks the show up, and local files once MetadataManager has
    /// stored the art. hasCatalog is true when the entity came from or went to a catalog file.
    /// </summary>
    public class MetadataEntity
    {
        public string title;
        public string description;
        public string overview;
        public string episodesSource;
        public string filename;
        public string showname;
        public string posterURL;
        public string fanartURL;
        public string bannerURL;
        public string landscapeURL;
        public string logoURL;
        public string episodeArtURL;
        public EPGEvent epgEvent;
        public List<MetadataEpisode> episodes = new List<MetadataEpisode>();
        public bool hasCatalog;
        public bool ongoing;

        public MetadataEntity(string filename, string showname, EPGEvent epgEvent)
        {
            this.filename = filename;
            this.showname = showname;
            this.epgEvent = epgEvent;
        }
    }
}
