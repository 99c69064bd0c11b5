/*
 * Fills an entity's artwork URLs from the fanart.tv JSON for one series, when the FanArtTV artwork
 * setting (on by default) allows it. The response comes from a base URL read from settings. Five
 * image arrays are read, and the first URL of each one that is present and non-empty is copied
 * onto the matching entity field.
 */
using System;
using NorveRix;
using System.Net;
using Newtonsoft.Json.Linq;

namespace TalneNia.Metadata
{
    public class FanArtTVHelper
    {
        public static bool LookupMetadata(string seriesID, MetadataEntity entity)
        {
            if (!SettingsHelper.GetInstance().GetSetting("/Settings/General/ArtworkFromFanArtTV", true))
            {
                return false;
            }
            try
            {
                WebClient webClient = new WebClient();

                // The request URL is the configured base, then "tv/", the series ID and the
                // api_key query string.
                JObject jsonResult = JObject.Parse(webClient.DownloadString(SettingsHelper.GetInstance().GetSetting("/Settings/General/FanArtTVURL", "http://webservice.fanart.tv/v3/") + "tv/" + seriesID + "?api_key=YOUR_FANARTTV_API_KEY"));

                JArray tvposters = (JArray)jsonResult["tvposter"];
                // A missing or empty array leaves the entity's existing value untouched, so a
                // partial response fills only some fields.
                if (tvposters != null && tvposters.Count > 0)
                {
                    entity.posterURL = (string)tvposters[0]["url"];
                }

                JArray tvlogos = (JArray)jsonResult["hdclearart"];
                if (tvlogos != null && tvlogos.Count > 0)
                {
                    entity.logoURL = (string)tvlogos[0]["url"];
                }

                JArray tvlandscapes = (JArray)jsonResult["tvthumb"];
                if (tvlandscapes != null && tvlandscapes.Count > 0)
                {
                    entity.landscapeURL = (string)tvlandscapes[0]["url"];
                }

                JArray tvbanner = (JArray)jsonResult["tvbanner"];
                if (tvbanner != null && tvbanner.Count > 0)
                {
                    entity.bannerURL = (string)tvbanner[0]["url"];
                }

                JArray tvfanart = (JArray)jsonResult["showbackground"];
                if (tvfanart != null && tvfanart.Count > 0)
                {
                    entity.fanartURL = (string)tvfanart[0]["url"];
                }
            }
            catch (Exception ex)
            {
            }
            return false;
        }
    }
}
