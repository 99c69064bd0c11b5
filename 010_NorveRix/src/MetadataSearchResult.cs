using System.Collections;
using System.Collections.Generic;

namespace NorveRix
{
    /// <summary>
    /// A show a plug-in's search found. args is what the plug-in needs to download it later; the
    /// title is what a selection list shows.
    /// </summary>
    public class MetadataSearchResult
    {
        public IMetadataPlugin metadataPlugin;
        public string title;
        public Hashtable args;
        public List<MetadataSearchResultImage> images = new List<MetadataSearchResultImage>();

        public MetadataSearchResult(IMetadataPlugin metadataPlugin, string title, Hashtable args)
        {
            this.metadataPlugin = metadataPlugin;
            this.title = title;
            this.args = args;
        }

        public override string ToString()
        {
            return title;
        }
    }
}
