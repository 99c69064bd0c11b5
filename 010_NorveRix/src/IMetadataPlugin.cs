using System.Collections.Generic;

namespace NorveRix
{
    /// <summary>
    /// An online metadata source. Plug-ins are found by this interface's name
    /// ("NorveRix.IMetadataPlugin"); MetadataManager asks them in turn for a show's artwork.
    /// </summary>
    public interface IMetadataPlugin
    {
        string GetName();

        /// <summary>
        /// Fills the entity's text and artwork URLs for its show or event.
        /// </summary>
        bool LookupMetadata(MetadataEntity entity);

        bool DownloadArtwork(string sourceURL, string filename);

        /// <summary>
        /// Returns the local metadata file for a show, fetching it if needed, or null.
        /// </summary>
        string GetMetadataForFile(string filename);

        string GetMetadataForFile(string filename, EPGEvent epgEvent);

        List<MetadataSearchResult> Search(ScheduledRecording recording);

        List<MetadataSearchResult> Search(string fileOrFolder);

        /// <summary>
        /// Stores the metadata and artwork of a result the user chose.
        /// </summary>
        void Download(MetadataSearchResult result);
    }
}
