/*
 * Fills in missing episode subtitles and original air dates on EPG listings from per-show catalog
 * files under the user data directory's media/shows folder. The constructor records which shows
 * have a catalog, keyed by the file name without its suffix. For each event that has an episode
 * number and lacks one of the fields, PopulateFromCatalog loads that show's catalog once through
 * MetadataManager, caches it, and copies values from the episode with the same season and episode
 * numbers. The name set and the cache both compare case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using NorveRix;

namespace TalneNia
{
  public class ExtraMetadataHelper
  {
    private const string CATALOG_FILE_SUFFIX = "-catalog.xml";

    /// <summary>
    /// Filled only in the constructor, so catalogs added later are not seen by this instance.
    /// </summary>
    private readonly HashSet<string> availableSafenames;
    /// <summary>
    /// Entries are never removed, so each show's catalog is loaded at most once per instance.
    /// </summary>
    private readonly Dictionary<string, MetadataEntity> entityCache;
    private readonly object cacheLock = new object();

    public ExtraMetadataHelper()
    {
      this.availableSafenames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      this.entityCache = new Dictionary<string, MetadataEntity>(StringComparer.OrdinalIgnoreCase);

      try
      {
        string userDataDir = SettingsHelper.GetInstance().GetUserDataDirectory();
        string showsDir = userDataDir + "media" + Path.DirectorySeparatorChar + "shows";
        if (Directory.Exists(showsDir))
        {
          foreach (string file in Directory.EnumerateFiles(showsDir, "*-catalog.xml"))
          {
            string name = Path.GetFileName(file);
            // Strip "-catalog.xml" suffix to get safename
            if (name.Length > CATALOG_FILE_SUFFIX.Length)
            {
              this.availableSafenames.Add(name.Substring(0, name.Length - CATALOG_FILE_SUFFIX.Length));
            }
          }
        }
      }
      catch (Exception e)
      {
        Logger.Debug("ExtraMetadataHelper: error enumerating shows directory: " + e.ToString());
      }
    }

    public void PopulateExtraMetadata(List<EPGEvent> listings)
    {
      if (listings == null)
        return;

      Stopwatch sw = Stopwatch.StartNew();
      int updated = PopulateInternal(listings);
      sw.Stop();
      Logger.Debug("ExtraMetadataHelper.PopulateExtraMetadata: processed " + listings.Count.ToString() +
                   " listings, updated " + updated.ToString() + " in " + sw.ElapsedMilliseconds.ToString() + "ms");
    }

    /// <summary>
    /// Null lists are skipped, but they still count in the logged channel total.
    /// </summary>
    public void PopulateExtraMetadata(Dictionary<Channel, List<EPGEvent>> channelListings)
    {
      if (channelListings == null)
        return;

      Stopwatch sw = Stopwatch.StartNew();
      int totalListings = 0;
      int updated = 0;
      foreach (List<EPGEvent> listings in channelListings.Values)
      {
        if (listings != null)
        {
          totalListings += listings.Count;
          updated += PopulateInternal(listings);
        }
      }
      sw.Stop();
      Logger.Debug("ExtraMetadataHelper.PopulateExtraMetadata: processed " + totalListings.ToString() +
                   " listings across " + channelListings.Count.ToString() +
                   " channels, updated " + updated.ToString() + " in " + sw.ElapsedMilliseconds.ToString() + "ms");
    }

    private int PopulateInternal(List<EPGEvent> listings)
    {
      int matchedCount = 0;

      foreach (EPGEvent epgEvent in listings)
      {
        // Episode 0 is treated as having no episode information, so such events are never looked
        // up.
        if (epgEvent.Episode == 0)
          continue;

        // DateTime.MinValue marks an unknown air date; an event with both fields present is
        // skipped.
        bool needsAirDate = (epgEvent.OriginalAirDate == DateTime.MinValue);
        bool needsSubtitle = string.IsNullOrEmpty(epgEvent.Subtitle);
        if (!needsAirDate && !needsSubtitle)
          continue;

        if (this.PopulateFromCatalog(epgEvent, needsAirDate, needsSubtitle))
          matchedCount++;
      }

      return matchedCount;
    }

    private bool PopulateFromCatalog(EPGEvent epgEvent, bool needsAirDate, bool needsSubtitle)
    {
      MetadataManager manager = MetadataManager.GetInstance();
      // The event title is converted to a safe file name, which must match the catalog file's
      // prefix for a lookup to happen.
      string safename = manager.GetSafeFilename(epgEvent.Title);

      if (!this.availableSafenames.Contains(safename))
        return false;

      MetadataEntity entity;

      // Fast path: check cache first
      lock (this.cacheLock)
      {
        // The catalog is loaded while the lock is held, so concurrent callers wait even for other
        // shows. An entity is cached even when its episodes stay null, so a failed lookup is not
        // retried.
        if (!this.entityCache.TryGetValue(safename, out entity))
        {
          // Slow path: build TV event and load from catalog
          EPGEvent tempEvent = new EPGEvent();
          tempEvent.Title = epgEvent.Title;
          entity = new MetadataEntity(null, epgEvent.Title, tempEvent);
          manager.LoadEntityFromCatalog(entity);
          this.entityCache[safename] = entity;
        }
      }

      if (entity == null || entity.episodes == null)
        return false;

      // Find matching episode
      foreach (MetadataEpisode ep in entity.episodes)
      {
        // The first matching episode decides the result: true only when at least one missing field
        // was filled.
        if (ep.season == epgEvent.Season && ep.episode == epgEvent.Episode)
        {
          bool changed = false;

          if (needsAirDate && ep.airDate.HasValue)
          {
            epgEvent.OriginalAirDate = ep.airDate.Value;
            changed = true;
          }

          if (needsSubtitle && !string.IsNullOrEmpty(ep.episodeTitle))
          {
            epgEvent.Subtitle = ep.episodeTitle;
            changed = true;
          }

          return changed;
        }
      }

      return false;
    }
  }
}
