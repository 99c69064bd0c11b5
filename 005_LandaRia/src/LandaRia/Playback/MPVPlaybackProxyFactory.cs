/*
 * Builds the desktop client's players, each a new MPVPlaybackHelper drawing into the main window.
 * If starting fails, null is returned with the helper's reason. Live switching is reported as
 * unsupported, so LiveTvPlayer stops the running proxy and builds a new one on every channel
 * change.
 */
using System;
using NorveRix;
using NorveRix.Players;

namespace LandaRia.Playback
{
	/// <summary>
	/// The desktop client's players: each file, recording, song or live stream plays in its own
	/// mpv process embedded in the client window.
	/// </summary>
	public class MPVPlaybackProxyFactory : IPlaybackProxyFactory
	{
		public IPlaybackProxy StartVideoPlaybackProxy(string windowTarget, string filename, out string reason)
		{
			MPVPlaybackHelper helper = new MPVPlaybackHelper();
			if (!helper.PlayFile(GetWindow(), filename, out reason))
			{
				return null;
			}
			return helper;
		}

		public IPlaybackProxy StartMusicPlayerbackProxy(string windowTarget, string filename)
		{
			string reason;
			// The music path is the video path, and the failure reason is discarded.
			return StartVideoPlaybackProxy(windowTarget, filename, out reason);
		}

		public IPlaybackProxy StartLiveStreamPlaybackProxy(string windowTarget, string filename, int serviceType, out string reason)
		{
			MPVPlaybackHelper helper = new MPVPlaybackHelper();
			if (!helper.PlayLiveStream(GetWindow(), filename, serviceType, out reason))
			{
				return null;
			}
			return helper;
		}

		public bool SupportsLiveSwitching()
		{
			return false;
		}

		private static IntPtr GetWindow()
		{
			IntPtr handle = IntPtr.Zero;
			ControllerForm form = ControllerForm.GetInstance();
			// Handle is read on the UI thread through Invoke, which blocks this caller until the
			// window's handle is available.
			form.Invoke((System.Windows.Forms.MethodInvoker)delegate { handle = form.Handle; });
			return handle;
		}
	}
}
