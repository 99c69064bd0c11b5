/*
 * Presents music from configured root directories as a browsable list and starts playback through
 * the plugin helper. Initialise reads the directory roots and a file-name pattern from settings,
 * sets up the skin and list, then calls LoadList. Playback can start from the Play command, from
 * activating a list entry, or from a folder. A folder plays all its matching files, found
 * recursively and optionally shuffled. A track can be queued together with every entry after it in
 * list order. Tag data is read for each rendered track and merged into its parameters, and closing
 * the playlist popup returns focus to the list.
 */
#region Using directives

using System;
using System.IO;
using System.Xml;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using NorveRix;
using NorveRix.Controls;

using LandaRia.Players;
using LandaRia.Utility;

#endregion

namespace LandaRia.Libraries
{
  public class MusicLibrary : BaseLibrary, IPluginCallback // Music
  {
    public override string GetName()
    {
      return "Music";
    }

    public override string GetDescription()
    {
      return "Listen to your favourity music tracks";
    }

    public override string[] GetButtonList()
    {
      return new string[] { "Back", "View", "Playlist", "Shuffle" };
    }

    #region Initialisation

    protected override void Initialise()
    {
      this.initialised = true;

      this.skinHelper = new SkinHelper(@"Music\Music.xml");
      this.uiList = new NorveRix.Controls.UiList(this, "View", "Item", new Hashtable(), this.skinHelper, NorveRix.Controls.UiList.ViewMode.Details);

      // directories
      XmlNode settings = SettingsHelper.GetInstance().GetSettingsNode(@"/Settings/LibraryDirectories/MusicLibrary");

      // Only child elements named Directory are used, and each must carry a name attribute. A
      // repeated name overwrites the stored path but is added to the name list twice.
      foreach (XmlNode node in settings)
      {
        if (node.Name == "Directory")
        {
          string name = node.Attributes["name"].InnerText;
          string directory = node.InnerText;
          // Paths are later joined by concatenation, so each root is stored with a trailing
          // backslash; for example, D:\Music becomes D:\Music\.
          if (!directory.EndsWith(@"\"))
          {
            directory += @"\";
          }
          this.directoryRootNames.Add(name);
          this.directoryRoots[name] = directory;
        }
      }
      // With exactly one root, the current directory starts at that root's path. With zero or
      // several roots it is left unchanged.
      if (this.directoryRoots.Count == 1)
      {
        currentDirectory = this.directoryRoots[this.directoryRootNames[0]];
      }

      // The extensions attribute of the MusicLibrary settings node is the pattern.
      // GetNestedMusicFiles tests it against lower-cased full paths, so it should be written in
      // lower case.
      this.extensionRegEx = new Regex(settings.Attributes["extensions"].InnerText);

      base.Initialise();

      // LoadList runs last, after the roots, the pattern and the base setup are in place.
      this.LoadList();
    }

    #endregion

    #region Action code

    public override void ButtonStripCallback(string button)
    {
      base.ButtonStripCallback(button);

      if (button == "Playlist")
      {
        int currentIndex = 0;
        // The popup opens only while playback is active and the manager returns a playlist. The
        // current-index output is not used here.
        if (MusicPlaybackManager.GetInstance().PlaybackActive() && MusicPlaybackManager.GetInstance().GetPlayList(out currentIndex) != null)
        {
          PlaylistPopup popup = new PlaylistPopup();
          popup.SetPluginCallback(this);
          PluginHelperFactory.GetPluginHelper().ActivatePopup(popup);
        }
      }
      else if (button == "Shuffle")
      {
        this.LoadList(true);
      }
    }

    public override bool OnClick(System.Drawing.PointF location)
    {
      // A click is forwarded to an active PlaylistPopup and then still passed to the base handler,
      // so both see it. The popup's return value is ignored.
      IScreenPlugin popup = PluginHelperFactory.GetPluginHelper().GetActivePopup();
      if (popup != null && popup is PlaylistPopup)
      {
        popup.OnClick(location);
      }
      return base.OnClick(location);
    }

    public override bool OnDblClick(System.Drawing.PointF location)
    {
      IScreenPlugin popup = PluginHelperFactory.GetPluginHelper().GetActivePopup();
      if (popup != null && popup is PlaylistPopup)
      {
        popup.OnDblClick(location);
      }
      return base.OnDblClick(location);
    }

    /// <summary>
    /// Returns true for Play even when nothing is selected. It returns false for any other command,
    /// and for a selected track when auto-queue is off. OnKeyDown passes that result back as the
    /// key's handled flag.
    /// </summary>
    public bool HandleCommand(string command)
    {
      bool retval = true;
      switch (command)
      {
        case "Play":
          UiList.ListObject listObject = this.uiList.GetSelectedObject();
          if (listObject != null)
          {
            if (listObject is UiList.ListContainer)
            {
              // A folder entry plays every matching file beneath its @directory, collected
              // recursively.
              string dir = (string)listObject.properties["@directory"];
              List<string> files = this.GetNestedMusicFiles(dir);
              PluginHelperFactory.GetPluginHelper().PlayMusicFiles(files);
            }
            else if (listObject is UiList.ListItem)
            {
              // Auto Queue Playlist      
              if (SettingsHelper.GetInstance().GetSetting(@"/Settings/General/AutoQueueAudioTracks", true))
              {
                List<string> files = new List<string>();
                // Queues from the selection to the end of the list. For example, selecting index 3
                // of 10 entries queues entries 3 to 9, which is seven files.
                int startIndex = this.uiList.GetSelectionIndex();
                for (int i = startIndex; i < this.uiList.GetListObjects().Count; i++)
                {
                  string file = (string)this.uiList.GetListObjects()[i].properties["@file"];
                  files.Add(file);
                }

                if (files.Count > 0)
                {
                  PluginHelperFactory.GetPluginHelper().PlayMusicFiles(files);
                }
              }
              else
              {
                retval = false;
              }
            }
          }
          break;
        default:
          retval = false;
          break;
      }
      return retval;
    }

    public override bool OnKeyDown(System.Windows.Forms.KeyEventArgs e)
    {
      // The base class gets the key first, and only keys it leaves unhandled are mapped to a
      // command.
      bool retval = base.OnKeyDown(e);

      if (!retval)
      {
        string command = CommandHelper.GetInstance().GetCommand("LiveTV", e);
        if (command != null)
        {
          retval = this.HandleCommand(command);
        }
      }

      return retval;
    }

    #endregion

    #region Directory code

    /// <summary>
    /// Depth-first: each subdirectory's files are added before this directory's own files. The
    /// shuffle below runs inside every recursive call, so the full list is shuffled again at each
    /// level.
    /// </summary>
    private List<string> GetNestedMusicFiles(string directory)
    {
      List<string> files = new List<string>();

      foreach (string dir in Directory.GetDirectories(directory))
      {
        files.AddRange(this.GetNestedMusicFiles(dir));
      }

      foreach (string file in Directory.GetFiles(directory))
      {
        // The path is lower-cased before matching, and an unanchored pattern can match anywhere in
        // it.
        Match match = this.extensionRegEx.Match(file.ToLower());
        if (match.Success)
        {
          files.Add(file);
        }
      }

      #region Shuffle Playlist

      if (SettingsHelper.GetInstance().GetSetting(@"/Settings/General/AutoShufflePlaylist", true))
      {
        Random random = new Random();
        // Fisher-Yates shuffle: position i swaps with a random position from i to the last. For
        // example, with 5 files and i = 2, Next(3) + 2 yields 2, 3 or 4.
        for (int i = 0; i < files.Count; i++)
        {
          string temp = files[i];
          int swap = random.Next(files.Count - i) + i;
          files[i] = files[swap];
          files[swap] = temp;
        }
      }

      #endregion

      return files;
    }

    public override void ActivateItem(UiList.ListObject selectedObject)
    {
      base.ActivateItem(selectedObject);

      if ((string)selectedObject.properties["@type"] == "item")
      {
        // Auto Queue Playlist      
        if (SettingsHelper.GetInstance().GetSetting(@"/Settings/General/AutoQueueAudioTracks", true))
        {
          List<string> files = new List<string>();
          int startIndex = this.uiList.GetSelectionIndex();
          for (int i = startIndex; i < this.uiList.GetListObjects().Count; i++)
          {
            string file = (string)this.uiList.GetListObjects()[i].properties["@file"];
            files.Add(file);
          }

          if (files.Count > 0)
          {
            PluginHelperFactory.GetPluginHelper().PlayMusicFiles(files);
            return;
          }
        }
        else
        {
          string file = (string)selectedObject.properties["@file"];
          PluginHelperFactory.GetPluginHelper().PlayMusicFile(file);
        }
      }
    }
    #endregion

    #region Update Files

    public override Hashtable UpdateOnRenderElement(Hashtable parameters)
    {
      if ((string)parameters["@type"] == "item")
      {
        string file = (string)parameters["@file"];
        try
        {
          // All tags are read before any parameter is written, so a file TagLib cannot open leaves
          // the parameters unchanged.
          TagLib.File audioFile = TagLib.File.Create(file);
          string album = audioFile.Tag.Album;
          string artist = audioFile.Tag.FirstPerformer;
          string title = audioFile.Tag.Title;
          string genre = audioFile.Tag.JoinedGenres;
          // For example, track 3 of 12 gives "3 / 12".
          string track = audioFile.Tag.Track + " / " + audioFile.Tag.TrackCount;
          parameters["@album"] = album;
          parameters["@title"] = title;
          parameters["@artist"] = artist;
          parameters["@genre"] = genre;
          parameters["@track"] = track;
          // The display name is replaced only when the file has a title tag.
          if (title != null)
          {
            parameters["@name"] = title;
          }
        }
        catch (Exception)
        {
          // do not update
        }
      }
      return parameters;
    }

    #endregion

    #region IPluginCallback interface code

    /// <summary>
    /// Ignores its arguments. It moves selection from the button strip to the list at full opacity
    /// and sets the strip's visibility deadline to the earliest date, so that deadline has already
    /// passed.
    /// </summary>
    public void PluginCallback(object source, string command, object args)
    {
      this.uiButtonStrip.Selected = false;
      this.uiList.Selected = true;
      this.uiList.Alpha = 255;
      this.uiButtonStrip.VisibleUntil = DateTime.MinValue;
    }

    #endregion

  }
}
