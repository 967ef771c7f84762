/*
 * Hosts a child window inside another window, given by its handle, and sizes it to that window's
 * client area. It shows composed photo frames from a PhotoLibrary. Run creates the control, starts
 * the library scan and pumps a message loop. A timer starts a background STA thread per build;
 * each thread builds and composes one bitmap and posts it back with BeginInvoke, where it replaces
 * `frame` and is painted unscaled. Until the first frame arrives, a centred text placeholder is
 * drawn. The loop ends when the parent window disappears or this control's handle is destroyed.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace NorreTix {
	// Renders into the Settings window's preview box: /p <hwnd>.
	// GDI only: each frame is composed on a worker thread and drawn as one bitmap.
	class PreviewPane : Control {
		readonly IntPtr parent;
		readonly Settings settings;
		readonly PhotoLibrary library;
		readonly System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
		FrameBuilder builder;
		Bitmap frame;
		/// <summary>
		/// `busy` is set on the UI thread before a worker starts and cleared in the posted
		/// delegate, so only one build runs at a time. `closing` is read by the worker's cancel
		/// callback.
		/// </summary>
		volatile bool busy, closing;

		public PreviewPane(IntPtr parentHandle, Settings s) {
			parent = parentHandle;
			settings = s;
			// The preview is a miniature: no captions, and at most a one-pixel gap between photos.
			settings.CaptionPos = 0;
			// These changes write through to the Settings object the caller passed in. A gap of 5
			// becomes 1, and a gap of 0 stays 0.
			settings.PhotoGap = Math.Min(1, settings.PhotoGap);
			library = new PhotoLibrary(s, new Random(), null);
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
			         ControlStyles.OptimizedDoubleBuffer, true);
			RECT r;
			GetClientRect(parent, out r);
			// Clamped to at least 1x1, so a parent with an empty client area still gives a valid
			// control.
			Bounds = new Rectangle(0, 0, Math.Max(1, r.Right - r.Left), Math.Max(1, r.Bottom - r.Top));
		}

		protected override CreateParams CreateParams {
			get {
				CreateParams p = base.CreateParams;
				// Making the foreign window the parent embeds this control in it instead of
				// opening a top-level window.
				p.Parent = parent;
				p.Style = WS_CHILD | WS_VISIBLE;      // No caption or border of its own.
				return p;
			}
		}

		public static void Run(IntPtr parentHandle, Settings s) {
			using (PreviewPane p = new PreviewPane(parentHandle, s)) {
				p.CreateControl();
				p.library.StartScan();

				p.t.Interval = 500;
				p.t.Tick += delegate {
					// Ends the message loop once the parent window no longer exists.
					if (!IsWindow(p.parent) || !p.IsHandleCreated) { Application.Exit(); return; }
					p.Next();
				};
				p.t.Start();
				// There is no main form, so this runs until Application.Exit or ExitThread is
				// called.
				Application.Run();

				// Runs after the loop has ended. The flag is set first so an in-flight Build can
				// stop before the library is stopped.
				p.closing = true;                 // Stop an in-flight build.
				p.t.Stop();
				p.library.Stop();
			}
		}

		protected override void OnHandleDestroyed(EventArgs e) {
			base.OnHandleDestroyed(e);
			// Destroying the handle ends the Application.Run loop in Run.
			Application.ExitThread();
		}

		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
		struct RECT { public int Left, Top, Right, Bottom; }
		[System.Runtime.InteropServices.DllImport("user32.dll")]
		static extern bool GetClientRect(IntPtr h, out RECT r);
		[System.Runtime.InteropServices.DllImport("user32.dll")]
		static extern bool IsWindow(IntPtr h);
		const int WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000;

		void Next() {
			// Skips the tick while a build is running, before any photo is known, or while the
			// control has no area.
			if (busy || library.Count == 0 || ClientSize.Width < 1 || ClientSize.Height < 1) return;
			busy = true;
			// Ticks come every 500 ms until the first build starts, then every 4 s.
			t.Interval = 4000;
			Size size = ClientSize;
			Thread th = new Thread(delegate() {
				Bitmap b = null;
				try {
					if (builder == null)
						builder = new FrameBuilder(library, settings, new Random(), size, false);
					Frame f = builder.Build(delegate { return closing; });
					if (f != null) b = f.Compose(size);
				}
				catch { }
				try {
					BeginInvoke((MethodInvoker)delegate {
						busy = false;
						if (b == null) return;
						// The swap happens on the UI thread, so OnPaint never draws a disposed
						// bitmap.
						if (frame != null) frame.Dispose();
						frame = b;
						Invalidate();
					});
				}
				catch { busy = false; }
			});
			th.SetApartmentState(ApartmentState.STA);
			th.IsBackground = true;
			th.Start();
		}

		protected override void OnPaint(PaintEventArgs e) {
			Graphics g = e.Graphics;
			g.Clear(Color.Black);
			if (frame != null) { g.DrawImageUnscaled(frame, 0, 0); return; }
			// The font height is an eighth of the client height, with a minimum of 8 px: a height
			// of 100 gives 12.5 px, and a height of 40 gives 8 px.
			using (Font f = new Font("Segoe UI", Math.Max(8, ClientSize.Height / 8f), FontStyle.Regular, GraphicsUnit.Pixel))
			using (StringFormat sf = new StringFormat()) {
				sf.Alignment = StringAlignment.Center;
				sf.LineAlignment = StringAlignment.Center;
				g.DrawString("Lorvatix\nSlideshow", f, Brushes.White, ClientRectangle, sf);
			}
		}
	}
}
