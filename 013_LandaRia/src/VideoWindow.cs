/*
 * Hosts video as a PictureBox whose most recently constructed instance is reachable through a
 * static accessor. It forwards graph-notification and app-command messages, mouse moves and key
 * presses to the parent ControllerForm. It swallows the screensaver system command and keeps a
 * counter so that repeated cursor hides and shows don't stack.
 */
using System;
using System.Windows.Forms;
using NorveRix;

namespace LandaRia
{
    public class VideoWindow : PictureBox
    {
        /// <summary>
        /// Each constructor call overwrites this; GetInstance returns null until the first instance
        /// is constructed.
        /// </summary>
        private static VideoWindow singleton = null;
        private int mouseHideReferenceCount = 0;

        public VideoWindow()
        {
            singleton = this;
            this.BackgroundImageLayout = ImageLayout.Stretch;
        }

        public static VideoWindow GetInstance()
        {
            return singleton;
        }

        private const int WM_GRAPHNOTIFY = 0x81FF;
        private const int WM_APPCOMMAND = 0x319;
        private const int WM_SYSCOMMAND = 0x112;
        private const int SC_SCREENSAVE = 0xF140;
        /// <summary>
        /// Graph-notification messages go only to the parent and never to base.WndProc; app
        /// commands go to the parent first and then to base.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_GRAPHNOTIFY)
            {
                ((ControllerForm)this.Parent).HandleCommand("DIRECTSHOWEVENT");
            }
            else
            {                
                // The screensaver system command is logged here, its result set to zero, and it is
                // not passed to base.WndProc.
                if (m.Msg == WM_SYSCOMMAND && m.WParam.ToInt32() == SC_SCREENSAVE)
                {
                    Logger.Debug("Stopping windows screen saver from starting...");
                    m.Result = System.IntPtr.Zero;
                    return;
                }
                else if(m.Msg == WM_APPCOMMAND)
                {
                    ((ControllerForm)this.Parent).HandleWmAppCommand(ref m);
                }
                base.WndProc(ref m);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {

            ((ControllerForm)this.Parent).OnMouseMove(this, e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            ((ControllerForm)this.Parent).OnKeyDown(null, e);
        }

        /// <summary>
        /// Cursor.Show and Cursor.Hide calls are counted, and this counter tracks this control's
        /// net effect. Starting from 0, HideMouse makes one Hide call and leaves -1, further
        /// HideMouse calls do nothing, and ShowMouse makes one Show call to return to 0.
        /// </summary>
        public void ShowMouse()
        {
            while (mouseHideReferenceCount < 0)
            {
                Cursor.Show();
                mouseHideReferenceCount++;
            }
        }

        public void HideMouse()
        {
            while (mouseHideReferenceCount >= 0)
            {
                Cursor.Hide();
                mouseHideReferenceCount--;
            }
        }
    }
}
