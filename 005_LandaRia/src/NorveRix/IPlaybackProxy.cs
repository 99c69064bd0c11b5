/*
 * Interface through which other code drives the current player: transport control, seeking using
 * start, duration and position values, jumping to or leaving live playback, volume and mute,
 * on-screen display, choice of audio, subtitle and aspect-ratio modes, and switching files.
 */
using System.Collections;
using System.Collections.Generic;


using SkiaSharp;

namespace NorveRix
{
    public interface IPlaybackProxy
    {
       
        ProxyType GetProxyType();

        void Pause();
        void Play();
        void Stop();

        bool IsPaused();

        double GetDuration();
        double GetPosition();
        double GetStart();
        void SetPosition(double position);

        void DropOutOfLive();
        void JumpToLive();

        void IncreaseVolume();
        void DecreaseVolume();

        void Mute();
        void Unmute();

        bool IsMuted();

        double GetVolume();
        void SetVolume(double volume);

        SKColor GetTransparentColor();

        /// <summary>
        /// Takes a UiElement list, the same type screen plugins return from GetRenderList; HideOSD
        /// is its counterpart.
        /// </summary>
        void SetOSD(List<UiElement> renderer);
        void HideOSD();

        List<string> GetAudioStreamList();
        void SetAudioStream(string streamXML);

        List<string> GetSubtitleStreamList();
        void SetSubtitleStream(string streamXML);

        List<string> GetAspectRatioModes();
        void SetAspectRatioMode(string mode);
        string GetAspectRatioMode();

        void SwitchToFile(string target);

        void GetInfo(Hashtable args);


        void SetAudioTracks(string base64Audio);
        void SetSubtitleTracks(string base64Subtitle);

    }
}
