using NorveRix;

namespace Native
{
    /// <summary>
    /// The video window members every renderer has; the renderers override the ones they handle.
    /// </summary>
    unsafe partial class VideoRenderer
    {
        /// <summary>
        /// Fits the video to the window; the base renderer has no video window of its own.
        /// </summary>
        public virtual void UpdateVideoWindowPosition()
        {
        }

        /// <summary>
        /// Playback has stopped.
        /// </summary>
        public virtual void Stop()
        {
            paused = false;
        }

        /// <summary>
        /// Hides the video, e.g. while a full-screen menu is shown.
        /// </summary>
        public virtual void HideVideo()
        {
        }
    }
}
