/*
 * Shows a popup listing the music playlist, with a background panel describing the current track.
 * Activate calls Initialise once, which builds the list from the playback manager's file paths and
 * fills the background's arguments from the current file's tags. After that, NeedsRendering polls
 * the playback manager on each call and follows one of three cases: it rebuilds the tag arguments
 * when the playing file changes, refreshes only the elapsed/duration text otherwise, and shows
 * "Nothing..." when no valid position exists. Key presses close the popup or remove the selected
 * entry, and activating a list item moves playback to that index.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using NorveRix;
using NorveRix.Controls;
using LandaRia.Players;
using LandaRia.Utility;
using System.Collections;
using TagLib;
using System.IO;

namespace LandaRia.Libraries
{
    /// <summary>
    /// Acts both as the screen plugin and as the callback target of its own UiList, so list
    /// activations come back through ActivateItem.
    /// </summary>
    public class PlaylistPopup : IScreenPlugin, UiList.IUiListCallback
    {
        /// <summary>
        /// Set by Initialise so that Activate builds the UI only on its first call.
        /// </summary>
        private bool initialised = false;
        private UiStatic popupBackground;

        /// <summary>
        /// Path of the track whose tags are shown; NeedsRendering compares it with the playback
        /// manager's current path to decide whether to reload the tags.
        /// </summary>
        private string currentMediaFile = "";

        SkinHelper skinHelper;

        private IPluginCallback callback;

        private UiList uiList;


        /// <summary>
        /// Must run before NeedsRendering or GetRenderList, since both use popupBackground and
        /// uiList, which are created only here.
        /// </summary>
        private void Initialise()
        {
            initialised = true;

            skinHelper = new SkinHelper("Music\\Playlist.xml");

            uiList = new UiList(this, "View", "Item", new Hashtable(), skinHelper, UiList.ViewMode.List);            
            List<UiList.ListObject> items = new List<UiList.ListObject>();

            int position;
            // position is always assigned because it is an out parameter, but it may lie outside
            // the list; the range check below guards every index.
            List<string> playList = MusicPlaybackManager.GetInstance().GetPlayList(out position);
            if (playList != null)
            {
                foreach (string mediaFile in playList)
                {                
                    UiList.ListItem uiListItem = new UiList.ListItem();

                    // Each row shows only the file name, so "Song.mp3" in any folder appears as
                    // "Song".
                    uiListItem["@name"] = Path.GetFileNameWithoutExtension(mediaFile);

                    items.Add(uiListItem);
                }
            }

            Hashtable extras = new Hashtable();
            // Need to show an initial UI - setup a playing file to start with ...
            if (playList != null && position >= 0 && position < playList.Count)
            {
                currentMediaFile = playList[position];
                // Any tag-reading failure leaves extras partly filled, and the background is still
                // created with whatever was set.
                try {
                    TagLib.File tagLibFile = TagLib.File.Create(currentMediaFile);
                    string album = tagLibFile.Tag.Album;
                    string artist = tagLibFile.Tag.FirstPerformer;
                    string title = tagLibFile.Tag.Title;
                    string genre = tagLibFile.Tag.JoinedGenres;
                    // Joins the track number and track count, e.g. 3 and 12 give "3 / 12".
                    string track = tagLibFile.Tag.Track + " / " + tagLibFile.Tag.TrackCount;
                    extras["@album"] = album;
                    extras["@title"] = title;
                    extras["@artist"] = artist;
                    extras["@genre"] = genre;
                    extras["@track"] = track;

                    extras["@hasPreviewImage"] = false;

                    // Kept separate so that a bad embedded picture only drops the preview, while
                    // the text tags already set remain.
                    try
                    {
                        foreach (IPicture pict in tagLibFile.Tag.Pictures)
                        {
                            System.IO.MemoryStream ms = new System.IO.MemoryStream(pict.Data.Data);
                            Bitmap decoded = new Bitmap(ms);
                            // Copying into a new Bitmap detaches the image from the stream, so the
                            // stream and the first decode can be disposed right away.
                            Image previewImage = new Bitmap(decoded);
                            decoded.Dispose();
                            ms.Dispose();
                            extras["@previewImage"] = previewImage;
                            extras["@hasPreviewImage"] = true;
                            // Only the first embedded picture is used.
                            break;
                        }
                    }
                    catch (Exception e) { };

                    extras["@name"] = album + " - " + title;

                    double duration = MusicPlaybackManager.GetInstance().GetDuration();
                    double timeElapsed = MusicPlaybackManager.GetInstance().GetPosition();
                    // Minutes are taken modulo 60 and seconds are truncated, so 245.7 seconds
                    // formats as "04:05".
                    string trackDuration = string.Format("{0:d2}:{1:d2}", (int)((duration / 60) % 60), (int)(duration % 60));
                    string trackPosition = string.Format("{0:d2}:{1:d2}", (int)((timeElapsed / 60) % 60), (int)(timeElapsed % 60));
                    extras["@position"] = trackPosition + " / " + trackDuration;
                }
                catch (Exception e) { }
            }

            popupBackground = new UiStatic("PlaylistBackground", extras, skinHelper);
            // Selects the playing entry, which is the same index as in the playback manager
            // because the items were added in playlist order.
            uiList.SetListObjects(items, position);
        }
        #region IScreenPlugin Members

        public string GetName()
        {
            return "Playlist";
        }

        public string GetDescription()
        {
            return "Playlist";
        }

        /// <summary>
        /// Only the first call does any work; later activations reuse the existing list and
        /// background.
        /// </summary>
        public void Activate()
        {
            if (!initialised)
            {
                Initialise();
            }
            
        }

        public void Deactivate()
        {
        }

        /// <summary>
        /// Needs Activate to have run, because every branch writes to popupBackground.
        /// </summary>
        public bool NeedsRendering()
        {
            
            bool needsRendering = false;

            int position;
            List<string> playList = MusicPlaybackManager.GetInstance().GetPlayList(out position);
            if (playList != null && position >= 0 && position < playList.Count)
            {
                // A new track needs all of its tags reloaded; for the same track, only the time
                // text below is updated.
                if (playList[position] != currentMediaFile)
                {
                    Hashtable extras = new Hashtable();
                    // Updated before parsing, so if the file cannot be read, the next call takes
                    // the time-only branch instead of retrying.
                    currentMediaFile = playList[position];
                    try
                    {
                        TagLib.File tagLibFile = TagLib.File.Create(currentMediaFile);
                        string album = tagLibFile.Tag.Album;
                        string artist = tagLibFile.Tag.FirstPerformer;
                        string title = tagLibFile.Tag.Title;
                        string genre = tagLibFile.Tag.JoinedGenres;
                        string track = tagLibFile.Tag.Track + " / " + tagLibFile.Tag.TrackCount;
                        extras["@album"] = album;
                        extras["@title"] = title;
                        extras["@artist"] = artist;
                        extras["@genre"] = genre;
                        extras["@track"] = track;
                        extras["@name"] = album + " - " + title;

                        extras["@hasPreviewImage"] = false;
                        try
                        {
                            foreach (IPicture pict in tagLibFile.Tag.Pictures)
                            {
                                System.IO.MemoryStream ms = new System.IO.MemoryStream(pict.Data.Data);
                                Bitmap decoded = new Bitmap(ms);
                                Image previewImage = new Bitmap(decoded);
                                decoded.Dispose();
                                ms.Dispose();
                                extras["@previewImage"] = previewImage;
                                extras["@hasPreviewImage"] = true;
                                break;
                            }
                        }
                        catch (Exception e) { };



                        double duration = MusicPlaybackManager.GetInstance().GetDuration();
                        double timeElapsed = MusicPlaybackManager.GetInstance().GetPosition();
                        string trackDuration = string.Format("{0:d2}:{1:d2}", (int)((duration / 60) % 60), (int)(duration % 60));
                        string trackPosition = string.Format("{0:d2}:{1:d2}", (int)((timeElapsed / 60) % 60), (int)(timeElapsed % 60));
                        extras["@position"] = trackPosition + " / " + trackDuration;
                        popupBackground.Args = extras;

                        // Moves the list highlight to follow playback when the track changes.
                        uiList.SetSelectionIndex(position);
                        // On a parse failure the method skips this return and reports false.
                        return true;

                    }
                    catch (Exception e) { }
                }
                else
                {
                    // Update the duration counter only ...
                    Hashtable extras = popupBackground.Args;
                    // Edits the existing argument table in place, so the album, title and picture
                    // keys set earlier are kept.
                    double duration = MusicPlaybackManager.GetInstance().GetDuration();
                    double timeElapsed = MusicPlaybackManager.GetInstance().GetPosition();
                    string trackDuration = string.Format("{0:d2}:{1:d2}", (int)((duration / 60) % 60), (int)(duration % 60));
                    string trackPosition = string.Format("{0:d2}:{1:d2}", (int)((timeElapsed / 60) % 60), (int)(timeElapsed % 60));
                    extras["@position"] = trackPosition + " / " + trackDuration;
                    popupBackground.Args = extras;

                    // Reports a redraw only when the background says its output has changed.
                    if (popupBackground.NeedsRendering())
                    {
                        needsRendering = true;
                    }
                }
            }
            else
            {
                // Replaces all arguments, so the tags and preview from any earlier track are
                // dropped.
                Hashtable extras = new Hashtable();
                extras["@name"] = "Nothing...";
                popupBackground.Args = extras;

                return true;
            }

            return needsRendering;

        }

        public List<UiElement> GetRenderList()
        {
            List<UiElement> renderList = new List<UiElement>();
            
            // The background is added first so that the list is drawn over it.
            renderList.AddRange(popupBackground.GetRenderList());
            renderList.AddRange(uiList.GetRenderList());
  
            return renderList;
        }

        public bool OnClick(PointF location)
        {
            return uiList.OnClick(location);
        }

        public bool OnDblClick(PointF location)
        {
            return uiList.OnDblClick(location);
        }

        public bool OnKeyDown(KeyEventArgs e)
        {
            bool handled = false;

            // Key presses are turned into commands through the "TVGuide" mapping.
            string command = CommandHelper.GetInstance().GetCommand("TVGuide", e);
            if (command == "Escape")
            {
                // Clears the active popup and then tells the owning screen that this popup is
                // closing.
                PluginHelperFactory.GetPluginHelper().ActivatePopup(null);

                if (callback != null)
                {
                    callback.PluginCallback(this, "Close", null);
                }
                handled = true;
            }
            else if (command == "Delete")
            {
                List<UiList.ListObject> objects = uiList.GetListObjects();
                int index = uiList.GetSelectionIndex();
                // Guards against an empty list or no selection.
                if (index >= 0 && index < objects.Count)
                {
                objects.RemoveAt(index);

                // The same index is passed back as the selection, so the highlight lands on the
                // entry that moved into the removed slot.
                uiList.SetListObjects(objects, index);

                // Removes the same index from the playback manager so that the list and the
                // playlist stay aligned.
                MusicPlaybackManager.GetInstance().RemovePlaylistIndex(index);
                }

            }
            else
            {
                // Any other command is handed to the list, for example to move the selection.
                handled = uiList.OnKeyDown(e);
            }
            return handled;
        }

        public void OnMouseWheel(MouseEventArgs e)
        {
        }

        public bool OnMouseMove(PointF location)
        {
            return false;
        }



        public void SetPluginCallback(IPluginCallback callback)
        {
            this.callback = callback;
        }

        /// <summary>
        /// Only the background is disposed here.
        /// </summary>
        public void Dispose()
        {
            popupBackground.Dispose();
        }

        #endregion

        #region IUiListCallback Members

        public void ActivateItem(UiList.ListObject selectedObject)
        {
            // Uses the list's selection index rather than selectedObject, which relies on the list
            // order matching the playlist order.
            int index = uiList.GetSelectionIndex();
            MusicPlaybackManager.GetInstance().SetPlaylistIndex(index);
        }

        public void SelectedItem(UiList.ListObject selectedObject)
        {
            
        }

        public void ExitLeft()
        {
        }

        public void ExitRight()
        {
        }

        public void ExitUp()
        {

        }

        public void ExitDown()
        {


        }

        #endregion
    }
}
