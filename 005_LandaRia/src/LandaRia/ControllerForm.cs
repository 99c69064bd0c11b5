using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using NorveRix;
using SkiaSharp;

namespace LandaRia
{
	/// <summary>
	/// The desktop client's window: it draws UIController's render list with SkiaSharp and hands
	/// keys, clicks, double clicks and mouse moves to it. Players embed mpv in this window.
	/// </summary>
	public class ControllerForm : Form, FrontEndServices, IEventNotification
	{
		private static ControllerForm singleton;
		private UIController uiController;
		private Timer renderTimer = new Timer();
		private DateTime lastTick = DateTime.Now;
		private volatile bool renderRequested = true;

		public ControllerForm()
		{
			singleton = this;
			this.Text = "LandaRia";
			this.BackColor = Color.Black;
			// Full screen, as a media centre runs.
			this.FormBorderStyle = FormBorderStyle.None;
			this.StartPosition = FormStartPosition.Manual;
			this.Bounds = Screen.PrimaryScreen.Bounds;
			this.KeyPreview = true;
			this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);

			this.uiController = new UIController(this);
			this.uiController.SetClientIdentifier("PC");
			this.uiController.CheckConnection();
			// The menus' Exit posts EXIT on the EventBus for this client.
			EventBus.GetInstance().AddListener(NorveRix.Utility.SessionHelper.GetSID(), this);

			this.renderTimer.Interval = 50;
			this.renderTimer.Tick += RenderTimer_Tick;
			this.renderTimer.Start();
		}

		public static ControllerForm GetInstance()
		{
			return singleton;
		}

		public UIController GetUIController()
		{
			return this.uiController;
		}

		public void Render(bool forceRender)
		{
			this.renderRequested = true;
		}

		/// <summary>
		/// mpv has ended on its own (end of the file or stream): on the window's thread the
		/// controller has the proxy's owner end its playback, and the window is drawn again.
		/// </summary>
		public void PlayerStopped(IPlaybackProxy proxy)
		{
			this.BeginInvoke((MethodInvoker)delegate
			{
				this.uiController.PlaybackEnded(proxy);
				this.renderRequested = true;
			});
		}

		public void Notify(string eventName, object eventArg)
		{
			if (eventName == "EXIT")
			{
				this.BeginInvoke((MethodInvoker)delegate { this.Close(); });
			}
		}

		private void RenderTimer_Tick(object sender, EventArgs e)
		{
			if (this.lastTick.AddSeconds(1) < DateTime.Now)
			{
				this.lastTick = DateTime.Now;
				this.uiController.Tick();
			}
			if (this.renderRequested || this.uiController.NeedsRendering() || this.uiController.Animating())
			{
				this.renderRequested = false;
				this.Invalidate();
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			int width = Math.Max(this.ClientSize.Width, 1);
			int height = Math.Max(this.ClientSize.Height, 1);
			List<UiElement> renderList = this.uiController.GetRenderList();
			using (Bitmap frame = new Bitmap(width, height, PixelFormat.Format32bppPArgb))
			{
				BitmapData data = frame.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
				SKImageInfo info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
				using (SKSurface surface = SKSurface.Create(info, data.Scan0, data.Stride))
				{
					UiRenderer.Render(surface.Canvas, renderList, width, height);
					surface.Canvas.Flush();
				}
				frame.UnlockBits(data);
				e.Graphics.DrawImageUnscaled(frame, 0, 0);
			}
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			this.renderRequested = true;
		}

		protected override void OnKeyDown(System.Windows.Forms.KeyEventArgs e)
		{
			e.Handled = this.uiController.OnKeyDown(new NorveRix.KeyEventArgs((NorveRix.Keys)e.KeyData));
			this.renderRequested = true;
		}

		protected override void OnKeyPress(System.Windows.Forms.KeyPressEventArgs e)
		{
			this.uiController.OnKeyPress(new NorveRix.KeyPressEventArgs(e.KeyChar));
			this.renderRequested = true;
		}

		protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e)
		{
			if (this.uiController.OnMouseMove(ToPercent(e.Location)))
			{
				this.renderRequested = true;
			}
		}

		protected override void OnMouseClick(System.Windows.Forms.MouseEventArgs e)
		{
			this.uiController.OnClick(ToPercent(e.Location));
			this.renderRequested = true;
		}

		protected override void OnMouseDoubleClick(System.Windows.Forms.MouseEventArgs e)
		{
			this.uiController.OnDblClick(ToPercent(e.Location));
			this.renderRequested = true;
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			this.renderTimer.Stop();
			this.uiController.StopPlayback();
			this.uiController.Shutdown();
			base.OnFormClosed(e);
		}

		/// <summary>
		/// Screens take locations in percent of the window, as the skin places elements.
		/// </summary>
		private PointF ToPercent(Point point)
		{
			return new PointF(point.X * 100f / Math.Max(this.ClientSize.Width, 1), point.Y * 100f / Math.Max(this.ClientSize.Height, 1));
		}
	}
}
