/*
 * Interfaces that connect plugins to their host. IPluginCallback carries results from a plugin
 * back to whoever set it. IPluginHelper lets plugins switch screens and popups, start playback,
 * manage the playlist and the inset, and reach the playback proxy.
 */
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

using SkiaSharp;

namespace NorveRix
{
    public interface IPluginCallback
    {

        /// <summary>
        /// Popups in this code send Closing, SelectListItem and button names through here, passing
        /// themselves as the source.
        /// </summary>
        void PluginCallback(object source, string command, object args);
    }

    public interface IPluginHelper
    {
        /// <summary>
        /// The base screens call this with null on Escape or on the Main Menu command.
        /// </summary>
        void ActivateScreen(IScreenPlugin screenPlugin);
        /// <summary>
        /// Popups close themselves by passing null; SimpleListPopup passes itself to become active
        /// again.
        /// </summary>
        void ActivatePopup(IScreenPlugin popup);
        /// <summary>
        /// Closes the active popup.
        /// </summary>
        void ActivatePopup();
        IScreenPlugin GetActivePopup();


        bool PlayLiveTV();
        bool PlayLiveTV(Channel channel);

        bool PlayLiveTVPIP(Channel channel);

        bool PlayVideoFile(string filename);

        bool PlayVideoFile(string filename, Hashtable metadata);

        bool PlayVideoFiles(List<string> files);

        bool PlayDVD(string path);

        bool PlayDVD();

        bool PlayMusicFile(string file);

        bool PlayMusicFiles(List<string> files);

        bool PlayChannelAudio(Channel channel);

        bool PlayNetRadioStream(string url);

        void SetAudioDescription(string description);
        void SetPlayerMetaData(Hashtable metadata);

        void QueueMusicFile(string file);
        string[] GetPlayListFiles(out int currentIndex);
        void SetPlayListIndex(int index);
        void RemovePlayListIndex(int index);

        void ForceRender();

        void StopMusic();

        void SetInsetRect(RectangleF relativeRect);
        void HideInset();
        bool IsInsetVisible();
        void SwitchInsetToFullscreen();
        void SwitchFullscreenToInset();

        IPlaybackProxy GetPlaybackProxy();

        string GetClientIdentifier();
        string GetUserAgent();

        void ShowMessage(string message);

        void BlockScreenSaver();
        void UnBlockScreenSaver();
        bool ScreenSaverIsActive();

        string[] GetAudioRendererList();
    }

 
}
