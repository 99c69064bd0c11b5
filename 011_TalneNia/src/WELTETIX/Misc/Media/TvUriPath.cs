using System;

namespace WELTETIX.Misc.Media
{
  public class TvUriPath
  {
    public static string Path = "/iTVCenter";
    public static string Home = string.Concat(TvUriPath.Path, "/Home.aspx");
    public static string ChannelsGet = string.Concat(TvUriPath.Path, "/LiveTV.aspx");
    public static string ChannelPreview = string.Concat(TvUriPath.Path, "/Preview");
    public static string ChannelStream = string.Concat(TvUriPath.Path, "/Stream");
    public static string Error = string.Concat(TvUriPath.Path, "/Error.aspx");
    public static string GalleryGet = string.Concat(TvUriPath.Path, "/Gallery.aspx");
    public static string Login = string.Concat(TvUriPath.Path, "/Login.aspx");
    public static string Settings = string.Concat(TvUriPath.Path, "/Settings.aspx");
    public static string JavaScript = string.Concat(TvUriPath.Path, "/js");
    public static string Progress = string.Concat(TvUriPath.Path, "/Progress.aspx");
    public static string Resource = string.Concat(TvUriPath.Path, "/Resource");
    public static string Temp = string.Concat(TvUriPath.Path, "/temp");
    public static string Themes = string.Concat(TvUriPath.Path, "/App_Themes");
    /// <summary>
    /// Default holds the same value as the channel list page.
    /// </summary>
    public static string Default = TvUriPath.ChannelsGet;
    public static string ParamChannel = "channel";
    public static string ParamList = "list";
    public static string ParamPreset = "preset";
    public static string ParamOffset = "o";
    public static string ParamLength = "s";
    public static string ParamCode = "code";
    public static string ParamOriginalRequest = "request";
    public static string ParamType = "type";
    public static string ParamName = "name";
    public static string ParamID = "id";

    public static string UriError(WELTETIX.Misc.TvError error)
    {
      // Passes the error's string form as the code parameter of the error page.
      return TvUriPath.Error + string.Format("?{0}={1}", (object) TvUriPath.ParamCode, (object) error);
    }

    public static bool IsMasterPage(string uri)
    {
      if (string.IsNullOrEmpty(uri))
        return false;
      uri = TvUriPath.Uri2FilePath(uri);
      // Only these four pages count as master pages, matched without regard to case.
      return string.Compare(uri, TvUriPath.Home, true) == 0 || string.Compare(uri, TvUriPath.ChannelsGet, true) == 0 || string.Compare(uri, TvUriPath.GalleryGet, true) == 0 || string.Compare(uri, TvUriPath.Settings, true) == 0;
    }

    public static bool IsTopPage(string uri)
    {
      if (string.IsNullOrEmpty(uri))
        return false;
      uri = TvUriPath.Uri2FilePath(uri);
      // Only the channel list and gallery pages count as top pages.
      if (string.Compare(uri, TvUriPath.ChannelsGet, true) != 0)
        return string.Compare(uri, TvUriPath.GalleryGet, true) == 0;
      return true;
    }

    public static string Uri2FilePath(string uri)
    {
      if (!string.IsNullOrEmpty(uri))
      {
        int length = uri.IndexOf('?');
        if (length >= 0)
          uri = uri.Substring(0, length);
        if (uri.ToLower().StartsWith("http://"))
        {
          uri = uri.Substring(7);
          int num = uri.IndexOf('/');
          if (num >= 0)
            uri = uri.Substring(num);
        }
      }
      // Null or empty input comes back unchanged.
      return uri;
    }

    public static string Uri2PageTitle(string uri)
    {
      string str = TvUriPath.Uri2FilePath(uri);
      if (!string.IsNullOrEmpty(str))
      {
        // "/iTVCenter/Home.aspx" becomes "Home.aspx", because the +1 drops the slash after the
        // root, and then "Home". This prefix test is case-sensitive, unlike the page comparisons
        // above.
        if (str.StartsWith(TvUriPath.Path))
          str = str.Substring(TvUriPath.Path.Length + 1);
        int length = str.LastIndexOf('.');
        if (length > 0)
          str = str.Substring(0, length);
      }
      return str;
    }
  }
}
