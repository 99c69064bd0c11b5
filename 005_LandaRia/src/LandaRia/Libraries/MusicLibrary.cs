using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using LandaRia.Players;
using LandaRia.Utility;
using TalneNia;
using NorveRix;
using NorveRix.Controls;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using System.Diagnostics;

namespace LandaRia.Libraries
{
  public class MusicLibrary : BaseLibrary, IPluginCallback

  {
    private DateTime forceRefreshAt = DateTime.MinValue;

    public override string GetName()
    {
      return "Music";
    }

    public override string GetDescription()
    {
      return "Listen to your favourity music tracks";
    }

    public override string [] GetButtonList()
    {
      return new string[] { "Back", "View", "Playlist", "Shuffle" };
    }

    protected override void Initialise()
    {
      initialised = true;
      skinHelper = new SkinHelper(@"Music\music.xml");
      uiList = new UiList(this, "View", "Item", new Hashtable(), skinHelper, UiList.ViewMode.COVERS);
      // Roots are read from the settings only on the first initialise; later calls keep the lists
      // already built.
      if (directoryRoots.Count == 0)
      {
        XmlNode settings = SettingsHelper.GetInstance().GetSettingsNode("/Settings/LibraryDirectories/MusicLibrary");
        foreach (XmlNode node in settings)
        {
          if (node.Name == "Directory")
          {
            string name = node.Attributes["name"].InnerText;
            string root = node.InnerText;
            // Each root is stored with a trailing separator, so file names can be appended to it
            // directly.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
              root += Path.DirectorySeparatorChar.ToString();
            }
            directoryRootNames.Add(name);
            directoryRoots[name] = root;
          }
        }
        // With a single configured root, the list opens inside it instead of showing a one-entry
        // root list.
        if (directoryRoots.Count == 1)
        {
          currentDirectory = directoryRoots[directoryRootNames[0]];
        }
        // The "extensions" attribute is used as a regular expression against lower-cased file
        // paths.
        extensionRegEx = new Regex(settings.Attributes["extensions"].InnerText);
      }
      base.Initialise();
      LoadList();
    }

    public override void ButtonStripCallback(string button)
    {
      base.ButtonStripCallback(button);
      if (button == "Playlist")
      {
        int index;
        // The popup is only opened when playback is running and a playlist is returned; otherwise
        // a message is shown instead.
        if (MusicPlaybackManager.GetInstance().PlaybackActive() && MusicPlaybackManager.GetInstance().GetPlayList(out index) != null)
        {
          PlaylistPopup playlistPopup = new PlaylistPopup();
          playlistPopup.SetPluginCallback(this);
          PluginHelperFactory.GetPluginHelper().ActivatePopup(playlistPopup);
        }
        else
        {
          PluginHelperFactory.GetPluginHelper().ShowMessage("No music playlist is active");
        }
      }
      else if (button == "Shuffle")
      {
        LoadList(true);
      }
    }

    public override bool NeedsRendering()
    {
      bool retValue = base.NeedsRendering();
      // A pending forceRefreshAt forces one extra render once its time has passed. It is then
      // cleared back to MinValue so it fires only once.
      if ((forceRefreshAt != DateTime.MinValue) && (forceRefreshAt < DateTime.Now))
      {
        forceRefreshAt = DateTime.MinValue;
        retValue = true;
      }
      return retValue;
    }


    public override bool OnClick(PointF location)
    {
      IScreenPlugin activePopup = PluginHelperFactory.GetPluginHelper().GetActivePopup();
      if ((activePopup != null) && (activePopup is PlaylistPopup))
      {
        activePopup.OnClick(location);
      }
      return base.OnClick(location);
    }

    public override bool OnDblClick(PointF location)
    {
      IScreenPlugin activePopup = PluginHelperFactory.GetPluginHelper().GetActivePopup();
      if ((activePopup != null) && (activePopup is PlaylistPopup))
      {
        activePopup.OnDblClick(location);
      }
      return base.OnDblClick(location);
    }

    public bool HandleCommand(string command)
    {
      var retValue = true;

      if (command == "PausePlay" || command == "Play")
      {
        // A paused player resumes instead of restarting with the selected item.
        if (MusicPlaybackManager.GetInstance().PlaybackActive() && MusicPlaybackManager.GetInstance().IsPaused())
        {
          // we're paused, so click play to resume playback
          PluginHelperFactory.GetPluginHelper().GetPlaybackProxy().Play();
          return true;
        }

        // get the currently select object in the list
        UiList.ListObject obj = uiList.GetSelectedObject();
        if (obj != null)
        {
          // if the currently selected thing is a file, just play it, otherwise for folders play all the files in the folder and its sub-directories
          if (obj is UiList.ListContainer)
          {
            // get the folder name from the object
            string directory = (string)obj.properties["@directory"];
            // special case when user selects ".." - just use the currentDirectory, which will be overriden to be the parent anyway
            if (directory == "..")
            {
              // For ".." the current directory is used, so the whole of its contents is played.
              directory = currentDirectory;
            }
            // load all the files nested below this directory (i.e. the content shown on the ui list)
            var files = GetNestedMusicFiles(directory, true);

            // if queueing is selected and a queue already active, use the queueing functionality
            if (SettingsHelper.GetInstance().GetSetting("/Settings/General/QueueAudioTracksInsteadOfReplace", true))
            {
              if (MusicPlaybackManager.GetInstance().PlaybackActive())
              {
                MusicPlaybackManager.GetInstance().QueueMusicFiles(files);
              }
              else
              {
                PluginHelperFactory.GetPluginHelper().PlayMusicFiles(files);
              }
            }
            else
            {
              // otherwise just play the files as a queue
              PluginHelperFactory.GetPluginHelper().PlayMusicFiles(files);
            }
          }
          else if (obj is UiList.ListItem)
          {
            // if playing music in our current list is enabled - then play the track plus all below it
            if (SettingsHelper.GetInstance().GetSetting("/Settings/General/AutoQueueAudioTracks", true))
            {
              // build files list from this file though until the end of the list
              List<string> files = new List<string>();
              // Plays from the selected entry to the end of the list, skipping m3u files. Folder
              // entries in that range are read for "@file" too.
              for (int i = uiList.GetSelectionIndex(); i < uiList.GetListObjects().Count; i++)
              {
                // get the filename from the object
                string file = (string)uiList.GetListObjects()[i].properties["@file"];
                // check we're not adding m3u files
                if (!file.EndsWith(".m3u"))
                {
                  files.Add(file);
                }
              }
              if (files.Count > 0)
              {
                // if queueing is selected and a queue already active, use the queueing functionality
                if (SettingsHelper.GetInstance().GetSetting("/Settings/General/QueueAudioTracksInsteadOfReplace", true))
                {
                  if (MusicPlaybackManager.GetInstance().PlaybackActive())
                  {
                    MusicPlaybackManager.GetInstance().QueueMusicFiles(files);
                  }
                  else
                  {
                    PluginHelperFactory.GetPluginHelper().PlayMusicFiles(files);
                  }
                }
                else
                {
                  // otherwise just play the files as a queue
                  PluginHelperFactory.GetPluginHelper().PlayMusicFiles(files);
                }
              }
            }
            else
            {
              // if auto queueing isn't set then pass control back to the UI as
              // this is a cheap way of not playing anyhting
              retValue = false;
            }
          }
        }
        return retValue;
      }
      else
      {
        return false;
      }

    }

    public override bool OnKeyDown(KeyEventArgs e)
    {
      var retValue = base.OnKeyDown(e);
      if (retValue == false)
      {
        // not handled yet - check for our own commands
        var cmd = CommandHelper.GetInstance().GetCommand("LiveTV", e);
        if (cmd != null)
        {
          retValue = HandleCommand(cmd);
        }
      }
      return retValue;
    }

    /// <summary>
    /// Collects sub-folder files first and then this folder's own files, so a sub-folder's tracks
    /// come before its parent's when no shuffle runs. Only files whose lower-cased path matches the
    /// configured extension pattern are included.
    /// </summary>
    private List<string> GetNestedMusicFiles(string directory, bool excludeM3u = false)
    {
      List<string> files = new List<string>();
      // get all the directories
      foreach (string nested in Directory.GetDirectories(directory))
      {
        files.AddRange(GetNestedMusicFiles(nested, excludeM3u));
      }
      // get all the files matching the music file extensions
      foreach (string file in Directory.GetFiles(directory))
      {
        // The path is lower-cased before matching, so the extension pattern from the settings only
        // needs lower-case extensions.
        if (extensionRegEx.Match(file.ToLower()).Success)
        {
          if (!excludeM3u || !file.EndsWith(".m3u"))
          {
            files.Add(file);
          }
        }
      }
      // if shuffle is enabled - randomise the results
      if (SettingsHelper.GetInstance().GetSetting("/Settings/General/AutoShufflePlaylist", true))
      {
        // The shuffle runs at every level of the recursion, so the combined list is shuffled again
        // by the caller. Tracks from sub-folders end up mixed in with the parent's own files.
        Random random = new Random();
        for (int i = 0; i < files.Count; i++)
        {
          var tmp = files[i];
          // Fisher-Yates shuffle: each slot i swaps with a random slot from i to the end, so every
          // order is equally likely. With 3 files, i=0 picks from 0..2, i=1 from 1..2, and i=2
          // only from itself.
          var index = random.Next(files.Count - i) + i;
          files[i] = files[index];
          files[index] = tmp;
        }
      }
      return files;
    }

    /// <summary>
    /// Returns UTF-8 when the first bytes of a line form the UTF-8 byte order mark. Otherwise it
    /// returns the reader's code page once a line re-encodes without a fallback exception. If
    /// neither happens, it returns Encoding.Default.
    /// </summary>
    private static Encoding DetectEncoding(string filename)
    {
      using (var reader = new StreamReader(filename, true))
      {
        while (!reader.EndOfStream)
        {
          string textInLine = reader.ReadLine();
          if (textInLine == null)
            continue;

          var bytesInLine = Encoding.Default.GetBytes(textInLine);

          // Check for a UTF-8 byte order mark.
          if (bytesInLine.Length > 2 && bytesInLine[0] == 0xef && bytesInLine[1] == 0xbb && bytesInLine[2] == 0xbf)
          {
            return Encoding.UTF8;
          }

          try
          {
            // The exception fallbacks make GetBytes throw on characters the code page cannot hold,
            // so the catch moves on to the next line.
            var encoding = Encoding.GetEncoding(reader.CurrentEncoding.CodePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
            using (var stream = new MemoryStream(encoding.GetBytes(textInLine)))
            {
            }
            return encoding;
          }
          catch (Exception)
          {
          }
        }
      }
      return Encoding.Default;
    }

    public override void ActivateItem(UiList.ListObject selectedObject)
    {
      base.ActivateItem(selectedObject);
      try
      {
        if ((string)selectedObject.properties["@type"] == "item")
        {
          var filename = (string)selectedObject.properties["@file"];
          // if playing music in our current list is enabled - then play the track plus all below it
          if (SettingsHelper.GetInstance().GetSetting("/Settings/General/AutoQueueAudioTracks", true) && !filename.ToLower().EndsWith("m3u"))
          {
            // build files list from this file though until the end of the list
            List<string> files = new List<string>();
            for (int i = uiList.GetSelectionIndex(); i < uiList.GetListObjects().Count; i++)
            {
              // get the filename from the object
              string file = (string)uiList.GetListObjects()[i].properties["@file"];
              // check we're not adding m3u files
              if (!file.ToLower().EndsWith(".m3u"))
              {
                files.Add(file);
              }
            }
            if (files.Count > 0)
            {
              // if queueing is selected and a queue already active, use the queueing functionality
              if (SettingsHelper.GetInstance().GetSetting("/Settings/General/QueueAudioTracksInsteadOfReplace", true))
              {
                if (MusicPlaybackManager.GetInstance().PlaybackActive())
                {
                  MusicPlaybackManager.GetInstance().QueueMusicFiles(files);
                }
                else
                {
                  PluginHelperFactory.GetPluginHelper().PlayMusicFiles(files);
                }
              }
              else
              {
                // otherwise just play the files as a queue
                PluginHelperFactory.GetPluginHelper().PlayMusicFiles(files);
              }
            }
          }
          else if (filename.ToLower().EndsWith("m3u"))
          {
            // read the files listed in the m3u playlist
            var files = new List<string>();

            // The playlist is read with the system default code page, so non-ASCII paths only
            // resolve if the file was saved in that code page.
            using (var reader = new StreamReader(filename, Encoding.Default))
            {
              while (!reader.EndOfStream)
              {
                Logger.Debug("Reading: " + filename);
                var line = reader.ReadLine().Trim();
                // Blank lines and lines starting with '#' are skipped, because '#' marks m3u
                // comments and extended-info lines.
                if (line != null && line.Length > 0 && line[0] != '#')
                {
                  var m3uFile = line;

                  // Lines from the m3u file are resolved against currentDirectory, not the
                  // playlist's own folder. A "./a.mp3" line in "D:\Music\" becomes
                  // "D:\Music\a.mp3".
                  if (m3uFile.StartsWith("." + Path.DirectorySeparatorChar))
                  {
                    // "./" reference
                    m3uFile = currentDirectory + m3uFile.Substring(2);
                  }
                  else if (Path.IsPathRooted(line))
                  {
                    // full path specification
                    m3uFile = line;
                  }
                  else if (   m3uFile[0] == Path.DirectorySeparatorChar && m3uFile[1] != Path.DirectorySeparatorChar
                           && currentDirectory[1] == ':')
                  {
                    //@"\folder\file.mp3" reference
                    m3uFile = currentDirectory.Substring(0, 2) + m3uFile;
                  }
                  else
                  {
                    // totally relative
                    m3uFile = currentDirectory + Path.DirectorySeparatorChar + m3uFile;
                  }

                  try
                  {
                    // Entries that do not exist on disk are logged and left out, so a playlist
                    // with no valid entries plays nothing.
                    if (File.Exists(m3uFile))
                    {
                      Logger.Debug(" - adding " + m3uFile);
                      files.Add(m3uFile);
                    }
                    else
                    {
                      Logger.Debug(" - " + m3uFile + " not found");
                    }
                  }
                  catch (Exception ex)
                  {
                    Logger.Debug("Unexpected error parsing m3u: " + ex.ToString());
                  }
                }
              }
            }
            if (files.Count > 0)
            {
              // if queueing is selected and a queue already active, use the queueing functionality
              if (SettingsHelper.GetInstance().GetSetting("/Settings/General/QueueAudioTracksInsteadOfReplace", true))
              {
                if (MusicPlaybackManager.GetInstance().PlaybackActive())
                {
                  MusicPlaybackManager.GetInstance().QueueMusicFiles(files);
                }
                else
                {
                  PluginHelperFactory.GetPluginHelper().PlayMusicFiles(files);
                }
              }
              else
              {
                // otherwise just play the files as a queue
                PluginHelperFactory.GetPluginHelper().PlayMusicFiles(files);
              }
            }
          }
          else
          {
            // otherwise just play the file
            var file = (string)selectedObject.properties["@file"];
            if (SettingsHelper.GetInstance().GetSetting("/Settings/General/QueueAudioTracksInsteadOfReplace", true))
            {
              if (MusicPlaybackManager.GetInstance().PlaybackActive())
              {
                MusicPlaybackManager.GetInstance().QueueMusicFile(file);
              }
              else
              {
                PluginHelperFactory.GetPluginHelper().PlayMusicFile(file);
              }
            }
            else
            {
              // otherwise just play the files as a queue
              PluginHelperFactory.GetPluginHelper().PlayMusicFile(file);
            }
          }
        }
      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error starting Music Library playback: " + ex.ToString());
      }
    }

    public override void SelectedItem(UiList.ListObject selectedObject)
    {
      base.SelectedItem(selectedObject);
      var properties = selectedObject.properties;
      // @hasImage starts as false the first time a track is selected, until GetImage finds art.
      if (((string)properties["@type"] == "item") && !properties.ContainsKey("@hasImage"))
      {
        properties["@hasImage"] = false;
        var filename = (string)properties["@file"];
      }
    }

    string SelectedArtworkObject = null;

    /// <summary>
    /// Looks for art in this order: a bitmap already cached in the parameters, a same-named .jpg or
    /// .png next to the track, cover art from the recording service, then folder.jpg, folder.png,
    /// cover.jpg and cover.png in the track's folder. Returns null when none of these is found.
    /// </summary>
    public override SKBitmap GetImage(Hashtable parameters, string name, int width, int height)
    {
      if (name == "@previewImage")
      {
        if (parameters.ContainsKey("@previewImage") && (parameters["@previewImage"] is SKBitmap))
        {
          return ((SKBitmap)parameters["@previewImage"]);
        }
        else
        {
          // Load album art from file or from API metadata
          var file = (string)parameters["@file"];
          // Records the file being asked for, so the service lookup below only runs for the item
          // most recently requested.
          SelectedArtworkObject = file;
          // A null file means the entry is a folder, so art is looked up inside the folder itself.
          if (file == null)
          {
            var directory = (string)parameters["@directory"];
            var artFile = Path.Combine(directory, "folder.jpg");
            if (!File.Exists(artFile))
            {
              artFile = Path.Combine(directory, "folder.png");
            }
            if (!File.Exists(artFile))
            {
              artFile = Path.Combine(directory, "cover.jpg");
            }
            if (!File.Exists(artFile))
            {
              artFile = Path.Combine(directory, "cover.png");
            }
            if (File.Exists(artFile))
            {
              return (SkinHelper.FromFile(artFile));
            }
          }
          else
          {
            var albumFile = Path.ChangeExtension(file, ".jpg");
            if (!File.Exists(albumFile))
            {
              albumFile = Path.ChangeExtension(file, ".png");
            }
            if (!File.Exists(albumFile))
            {

              // arse - no art work (jpg or png)
              // check if we have a music file yet - and if yes, try and ask the API for some details
              try
              {
                byte[] image = null;

                if (file == SelectedArtworkObject)
                {
                  if (File.Exists(albumFile))
                  {
                    Logger.Debug("about to load artwork (embedded)");
                    var ar = SkinHelper.FromFile(albumFile);
                    // The parameter table is updated under a lock on this library.
                    lock (this)
                    {
                      parameters["@previewImage"] = ar;
                      parameters["@hasImage"] = true;
                    }
                  }
                  else
                  {
                    Logger.Debug("about to load artwork (" + file + ")");
                    foreach (var info in RecordingServiceProxy.GetInstance().GetMediaInfo(file))
                    {
                      if (info.Key == "Cover Art" && info.Value == "true")
                      {
                        var data = RecordingServiceProxy.GetInstance().GetExtraInfo("cover.art", file);
                        if (string.IsNullOrEmpty(data))
                          break;
                        // The service returns the cover art as base64 text. An empty reply stops
                        // the search with no image.
                        image = Convert.FromBase64String(data);

                        lock (this)
                        {
                          parameters["@previewImage"] = SKBitmap.Decode(image);
                          parameters["@hasImage"] = true;
                          break;
                        }
                      }
                    }
                  }
                }
                Logger.Debug("artwork loaded");
                if (parameters.ContainsKey("@previewImage") && (parameters["@previewImage"] is SKBitmap))
                {
                  return ((SKBitmap)parameters["@previewImage"]);
                }
              }
              catch (Exception ex)
              {
                Logger.Debug("Unexpected error downloading metadata: " + ex.ToString());
              }
            }
            var dir = Path.GetDirectoryName(file);
            if (!File.Exists(albumFile))
            {
              albumFile = Path.Combine(dir, "folder.jpg");
            }
            if (!File.Exists(albumFile))
            {
              albumFile = Path.Combine(dir, "folder.png");
            }
            if (!File.Exists(albumFile))
            {
              albumFile = Path.Combine(dir, "cover.jpg");
            }
            if (!File.Exists(albumFile))
            {
              albumFile = Path.Combine(dir, "cover.png");
            }
            if (File.Exists(albumFile))
            {
              var bitmap = SkinHelper.FromFile(albumFile);
              // Caching the bitmap in the parameters lets later calls return it at once through
              // the first branch.
              parameters["@previewImage"] = bitmap;
              parameters["@hasImage"] = true;
              return (bitmap);
            }
          }
        }
      }
      return (null);
    }

    public override Hashtable UpdateOnRenderElement(Hashtable parameters)
    {
      // sharing filename and directory for music track extra info and album art for now
      if ((string)parameters["@type"] == "item")
      {
        string fileName = (string)parameters["@file"];
        // read general extra info (e.g. replay gain)
        try
        {
          // we'll source the preview image dynamically - otherwise there is a timeout (from previous file)
          // that goes on too long before we get the opportunity to update it
          parameters["@previewImage"] = this;

          // check for metadata
          if ((fileName != null) && !parameters.ContainsKey("@album"))
          {
            // until the server is actually asked for it - all these will be empty
            string album = "";
            string name = Path.GetFileNameWithoutExtension(fileName);
            string track = "";
            string genre = "";
            string artist = "";
            string position = "";

            var info = RecordingServiceProxy.GetInstance().GetExtraInfo("tag.info", fileName);
            // Only a reply that looks like a JSON object is parsed. Any other reply leaves the
            // empty defaults and the file name as the title.
            if (info != null && info.StartsWith("{"))
            {
              JObject tag = JObject.Parse(info);
              album = (string)tag["album"];
              track = (string)tag["track"];
              name = (string)tag["title"];
              genre = (string)tag["genre"];
              artist = (string)tag["artist"];
              position = (string)tag["position"];
              int positionNumber;
              if (!string.IsNullOrEmpty(position) && int.TryParse(position, out positionNumber))
              {
                // if we have more than 95 items - we need more leading zeros
                if (uiList.GetListObjects().Count > 95)
                {
                  position = positionNumber.ToString("D3");
                }
                else
                {
                  position = positionNumber.ToString("D2");
                }
              }
            }

            parameters["@album"] = album;
            parameters["@title"] = name;
            parameters["@artist"] = artist;
            parameters["@genre"] = genre;
            parameters["@track"] = track;
            parameters["@trackPosition"] = position;
            // @name3 falls back to the plain name. It and @name2 are only built when both the
            // track and the position are present.
            parameters["@name3"] = parameters["@name"];
            if (!string.IsNullOrEmpty(track) && !string.IsNullOrEmpty(position))
            {
              if (!string.IsNullOrEmpty(artist))
              {
                parameters["@name2"] = artist + ": " + track;
                parameters["@name3"] = position + " - " + artist + ": " + track;
              }
              else
              {
                parameters["@name2"] = position + " - " + track;
              }
            }
          }
        }
        catch (Exception)
        {
        }
      }
      else
      {
        // it's a folder in the files list - mark whether it has a folder.jpg or folder.png cover image
        var directory = (string)parameters["@directory"];
        try
        {
          var checkDir = directory;
          if (!checkDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
          {
            checkDir += Path.DirectorySeparatorChar.ToString();
          }
          // Folder entries check only folder.jpg and folder.png. GetImage additionally tries
          // cover.jpg and cover.png.
          string albumFile = checkDir + "folder.jpg";
          if (!File.Exists(albumFile))
          {
            albumFile = checkDir + "folder.png"; // fallback to png
          }
          if (File.Exists(albumFile))
          {
            parameters["@hasImage"] = true;
            parameters["@isFolderWithNoPreviewImage"] = false;
          }
          else
          {
            parameters["@hasImage"] = false;
            parameters["@isFolderWithNoPreviewImage"] = true;
          }
        }
        catch (Exception)
        {
        }
      }
      return (parameters);
    }

    public void PluginCallback(object source, string command, object args)
    {
      // Returns focus from the popup to the list and hides the button strip at once.
      uiButtonStrip.Selected = false;
      uiList.Selected = true;
      uiList.Alpha = 255;
      uiButtonStrip.VisibleUntil = DateTime.MinValue;
    }
  }
}
