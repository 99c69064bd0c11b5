/*
 * Supplies poster artwork from a URL already carried on the programme's EPG event instead of
 * querying a metadata service; the filename lookups, both searches and Download do nothing useful,
 * returning null, empty lists or nothing.
 */
using System;
using System.Collections.Generic;
using NorveRix;
using System.Net;

namespace TalneNia.Metadata
{
  public class DeferredArtworkMetadataPlugin : IMetadataPlugin
  {
    public string GetName()
    {
      return "DeferredArtwork";
    }

    public string GetMetadataForFile(string filename)
    {
      return (string) null;
    }

    public string GetMetadataForFile(string filename, EPGEvent epgEvent)
    {
      return (string) null;
    }

    public bool LookupMetadata(MetadataEntity entity)
    {
      // Both the event and its artwork value must be present; otherwise the entity is left
      // unchanged and false is returned.
      if (entity.epgEvent != null && entity.epgEvent.DeferredArtwork != null)
      {
        entity.posterURL = entity.epgEvent.DeferredArtwork;
        return true;
      }
      return false;
    }

    public bool DownloadArtwork(string sourceURL, string filename)
    {
      try
      {
        new WebClient().DownloadFile(sourceURL, filename);
      }
      catch (Exception ex)
      {
        return false;
      }
      return true;
    }

    public List<MetadataSearchResult> Search(ScheduledRecording recording)
    {
      return new List<MetadataSearchResult>();
    }

    public List<MetadataSearchResult> Search(string fileOrFolder)
    {
      return new List<MetadataSearchResult>();
    }

    public void Download(MetadataSearchResult result)
    {
    }
  }
}
