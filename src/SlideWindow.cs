/*
 * Runs a slideshow in a borderless window that covers one monitor, using two threads. The builder
 * thread waits on `wanted`, builds one Frame for the current area size and generation, and parks
 * it in `ready` under `gate`. The render thread takes that frame, uploads its textures step by
 * step through a Surface, swaps it in when the interval ends, cross-fades and animates it, and
 * sleeps on `wake` when nothing changes. Size changes and the switch to GDI bump `generation`, so
 * frames built for an old state are dropped. Repeated Direct2D failures move rendering to a GDI
 * path painted in OnPaint, and user input ends the show unless the window is Background.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace NorreTix {
	// One window per display. Rendering happens on a dedicated thread so decoding and GDI never
	// stall on Windows Forms' UI thread.
	class SlideWindow : Form {
		#region Win32
		[DllImport("user32.dll", EntryPoint = "SetWindowPos")]
		static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
		[DllImport("user32.dll", EntryPoint = "RegisterPowerSettingNotification")]
		static extern IntPtr RegisterPowerSettingNotification(IntPtr h, ref Guid g, int flags);
		[DllImport("user32.dll", EntryPoint = "UnregisterPowerSettingNotification")]
		static extern bool UnregisterPowerSettingNotification(IntPtr h);
		[DllImport("dwmapi.dll", EntryPoint = "DwmFlush")]
		static extern int DwmFlush();
		static Guid ConsoleDisplayState = new Guid("6fe69556-704a-47a0-8f24-c28d936fda47");
		/// <summary>
		/// Matches the power-setting payload read with PtrToStructure in OnPower; a Data value of 0
		/// is treated as the display being off.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		struct PowerSetting { public Guid Setting; public int Length; public int Data; }
		#endregion

		const int WM_ACTIVATEAPP = 0x001C, WM_DISPLAYCHANGE = 0x007E, WM_POWERBROADCAST = 0x0218;
		const int WM_DPICHANGED = 0x02E0, WM_ERASEBKGND = 0x0014;
		const int PBT_APMRESUMEAUTOMATIC = 0x0012, PBT_POWERSETTINGCHANGE = 0x8013;

		readonly ShowController show;
		readonly Settings settings;
		readonly Random rng;
		readonly bool interactive;
		readonly string watermark;
		readonly Stopwatch clock = Stopwatch.StartNew();
		/// <summary>
		/// `wake` cuts short the render and fallback waits. `wanted` asks the builder for a frame
		/// and starts signalled, so the first build begins at once.
		/// </summary>
		readonly AutoResetEvent wake = new AutoResetEvent(false);
		readonly AutoResetEvent wanted = new AutoResetEvent(true);
		/// <summary>
		/// Guards `area`, writes to `generation`, `ready`, `readyGeneration`, `shown`, `noPhotos`
		/// and `still` across the UI, builder and render threads.
		/// </summary>
		readonly object gate = new object();

		Rectangle area;
		/// <summary>
		/// The builder stamps each frame with this value, and a frame whose stamp no longer matches
		/// is discarded.
		/// </summary>
		volatile int generation;
		Frame ready;
		int readyGeneration;
		Frame shown;
		bool noPhotos;
		volatile bool stop;
		volatile bool displayOff;
		volatile bool dirty;
		volatile bool gdiFallback;
		Bitmap still;
		Thread builderThread, renderThread;
		IntPtr powerReg = IntPtr.Zero;
		Point? lastMouse;
		bool retired;

		/// <summary>
		/// Incremented once per presented Direct2D frame; OnDrawn receives the same Now timestamp.
		/// </summary>
		internal volatile int FramesDrawn;
		internal Action<double> OnDrawn;
		internal bool Background;
		internal volatile int Showing;

		public SlideWindow(ShowController controller, Settings s, string watermarkText,
		                   Rectangle monitor, Random r) {
			show = controller;
			settings = s;
			watermark = watermarkText;
			area = monitor;
			rng = r;
			// In interactive mode a click records the photo under the cursor, and mouse moves and
			// wheel turns do not end the show.
			interactive = s.ClickOpensFolder;

			AutoScaleMode = AutoScaleMode.None;
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.Manual;
			Bounds = monitor;
			BackColor = Color.Black;
			ShowInTaskbar = false;
			KeyPreview = true;
			if (interactive) Cursor = Cursors.Hand;
			// Our own frames cover the window, so Windows Forms has nothing to paint or erase.
			SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque |
			         ControlStyles.AllPaintingInWmPaint, true);
		}

		public Rectangle Area { get { return area; } }
		protected override bool ShowWithoutActivation { get { return Background; } }

		#region Lifetime

		protected override void OnLoad(EventArgs e) {
			base.OnLoad(e);
			CoverMonitor(area);
			// If registration fails, no display-off notifications arrive and rendering keeps
			// running.
			try { powerReg = RegisterPowerSettingNotification(Handle, ref ConsoleDisplayState, 0); }
			catch { }

			// The handle is read here on the UI thread and passed on, so the render thread never
			// touches the Handle property.
			IntPtr hwnd = Handle;
			builderThread = new Thread(BuilderLoop);
			builderThread.SetApartmentState(ApartmentState.STA);
			builderThread.IsBackground = true;
			// Decoding runs below normal priority and drawing above it, so building yields to
			// animation.
			builderThread.Priority = ThreadPriority.BelowNormal;
			builderThread.Start();

			renderThread = new Thread(() => RenderLoop(hwnd));
			renderThread.IsBackground = true;
			renderThread.Priority = ThreadPriority.AboveNormal;
			renderThread.Start();
			if (!Background) Activate();
		}

		// Follow the assigned monitor; a change of size invalidates the frame being built.
		public void CoverMonitor(Rectangle r) {
			bool meaningful;
			lock (gate) {
				// Only a size change counts: moving to a same-size monitor, for example from
				// 1920x1080 at (0,0) to 1920x1080 at (1920,0), keeps the built frame.
				meaningful = r.Size != area.Size;
				area = r;
				if (meaningful) { generation++; ready = null; }
			}
			if (IsHandleCreated)
				SetWindowPos(Handle, Background ? new IntPtr(1) : new IntPtr(-1),
				             r.X, r.Y, r.Width, r.Height, 0x0010);
			if (meaningful) wanted.Set();
			Poke();
		}

		void Poke() {
			// Set the flag before the signal so the render thread never waits on a change it
			// has not yet seen.
			dirty = true;
			wake.Set();
		}
		#endregion

		#region Builder thread

		void BuilderLoop() {
			FrameBuilder b = null;
			int builderGen = -1;
			while (!stop) {
				// The one-second timeout lets the loop recheck `stop` and `displayOff` even
				// without a signal.
				wanted.WaitOne(1000);
				if (stop) return;
				if (displayOff) continue;

				Size target;
				int gen;
				lock (gate) {
					// The lock is released on continue; the builder stays idle until the render
					// thread takes `ready`.
					if (ready != null) continue;          // Wait until the previous one was shown.
					target = area.Size;
					gen = generation;
				}
				// A new generation needs a new builder for the new size, and Ken Burns motion is
				// turned off once GDI fallback is active.
				if (b == null || builderGen != gen) {
					b = new FrameBuilder(show.Library, settings, rng, target,
					                     settings.KenBurns && !gdiFallback);
					builderGen = gen;
				}

				Frame f = null;
				// Building is cancelled on shutdown or as soon as the size or generation changes.
				try { f = b.Build(() => stop || gen != generation); }
				catch (OutOfMemoryException) { GC.Collect(); Thread.Sleep(2000); }
				catch (Exception e) { Program.LogError(e); Thread.Sleep(1000); }

				bool empty;
				lock (gate) {
					empty = f == null;
					// Only hand over a frame that was built for the current size.
					if (f != null && gen == generation) { ready = f; readyGeneration = gen; }
					// A null result counts as "no photos" whether it came from cancellation, an
					// error or an empty library; Message reads this flag.
					noPhotos = empty;
				}
				// Poking after the scan finishes lets the render thread redraw the overlay message
				// even when no frame came out.
				if (f != null || show.Library.ScanFinished) Poke();
				wake.Set();
			}
		}
		#endregion

		#region Render thread

		// Milliseconds since this window was created, from a monotonic clock.
		double Now { get { return clock.Elapsed.TotalMilliseconds; } }

		/// <summary>
		/// Each pass creates a Surface for the current size. Render returns when the size changes
		/// or drawing fails, and the next pass starts over.
		/// </summary>
		void RenderLoop(IntPtr hwnd) {
			int failures = 0;
			while (!stop) {
				try {
					Size size;
					lock (gate) size = area.Size;
					using (Surface s = new Surface(hwnd, size.Width, size.Height))
						Render(s, size);
					failures = 0;
					if (!stop) Thread.Sleep(50);   // A closed window should never spin.
				}
				catch (Exception e) {
					if (stop) return;
					Program.LogError(e);
					// Only the first of a run of consecutive failures drops the pending frame;
					// `failures` resets after any clean return from Render.
					if (++failures == 1) {
						// Drop the pending frame and ask for a fresh one.
						lock (gate) ready = null;
						wanted.Set();
					}
					// Falls back only on the third consecutive failure, and only for these
					// exception types; other errors keep retrying every 500 ms.
					if (failures >= 3 &&
					    (e is Direct2DException || e is DllNotFoundException ||
					     e is EntryPointNotFoundException)) {
						// Direct2D is missing or unusable on this machine: fall back to GDI
						// for the rest of this session.
						gdiFallback = true;
						// Bumping the generation makes the builder start again without Ken Burns
						// motion and discard any frame in flight.
						lock (gate){ generation++; ready = null; }
						FallbackLoop();
						return;
					}
					Thread.Sleep(500);
				}
			}
		}

		void Render(Surface s, Size size) {
			Frame cur = null, prev = null, next = null;
			IntPtr msgTex = IntPtr.Zero;
			Rectangle msgRect = Rectangle.Empty;
			string msgKey = null;

			// IntervalSec 1 gives 2000 ms. The fade is half the interval, capped at 1200 ms: 2000
			// gives 1000, and 10000 gives 1200.
			double interval = Math.Max(2, settings.IntervalSec) * 1000.0;
			double fade = settings.Crossfade ? Math.Min(1200, interval / 2.0) : 0;
			double nextSwap = 0, lastDrawn = 0, calibrating = 0;
			int calibN = 0, refresh = 1;
			bool motion = settings.KenBurns;
			List<double> gaps = new List<double>();

			// A new surface holds no textures, so the state starts empty, a frame is requested and
			// a draw is forced.
			lock (gate) shown = null;
			wanted.Set();
			dirty = true;

			try {
				while (!stop) {
					lock (gate) if (area.Size != size) return;   // The render loop rebuilds the surface.
					if (displayOff) {
						wake.WaitOne(1000);                        // The screen is off; wait for signals.
						// Keeps the current photo up for at least 500 ms after the display comes
						// back on.
						if (cur != null) nextSwap = Math.Max(nextSwap, Now + 500);
						continue;
					}

					double now = Now;
					if (next == null) {
						lock (gate) {
							// A stale `ready` frame is taken out anyway and dropped, so the
							// builder can produce a fresh one.
							if (ready != null) { if (readyGeneration == generation) next = ready; ready = null; }
						}
					}

					bool uploading = next != null && !next.Uploaded;
					// Upload work is done in steps, one per loop pass, so an ongoing fade or zoom
					// keeps drawing meanwhile.
					if (uploading) { next.UploadNext(s); uploading = !next.Uploaded; }

					bool fading = prev != null;
					// Swaps only when the next frame is fully uploaded, no fade is running and the
					// swap time has come; the first frame goes up at once because `nextSwap`
					// starts at 0.
					if (next != null && !uploading && !fading && now >= nextSwap) {
						if (prev != null) prev.ReleaseTextures();
						prev = cur; cur = next; next = null;
						cur.StartMs = now;
						nextSwap = now + interval;
						if (fade <= 0 && prev != null) { prev.ReleaseTextures(); prev = null; }
						lock (gate) shown = cur;
						Showing++;
						// `ready` is empty now, so the builder is asked for the following frame
						// straight away.
						wanted.Set();
						dirty = true;
					}

					float t = 1f;
					if (prev != null) {
						double a = (now - cur.StartMs) / fade;
						if (a >= 1) { prev.ReleaseTextures(); prev = null; dirty = true; }
						else t = (float)(a * a * (3 - 2 * a));    // ease-in-out
					}

					// With motion on, the zoom runs for interval plus fade, so it continues while
					// the photo fades out.
					bool animating = prev != null ||
					                 (motion && cur != null && now < cur.StartMs + interval + fade);
					// When idle, the loop waits: with no photo it polls every 250 ms so the
					// overlay message can change, and with a frame queued it sleeps until the swap
					// time, between 1 and 1000 ms.
					if (!animating && !dirty) {
						if (!uploading) {
							if (cur == null) { wake.WaitOne(250); dirty = true; }
							else {
								int wait = next != null
									? (int)Math.Max(1, Math.Min(1000, nextSwap - now)) : 1000;
								wake.WaitOne(wait);
							}
						}
						continue;
					}
					// Drawing is skipped while the surface is occluded, unless a change is
					// pending.
					if (s.Occluded && !dirty) { wake.WaitOne(250); continue; }
					dirty = false;

					UpdateOverlay(s, size, cur == null, ref msgTex, ref msgRect, ref msgKey);

					s.Begin();
					s.FillBlack();
					// The old photo is drawn fully, then the new one is drawn over a black fill
					// inside a layer with opacity t, which gives the cross-fade.
					if (prev != null) {
						prev.Draw(s, Progress(prev, now, interval + fade, motion));
						s.PushLayer(t);
						s.FillBlack();
						cur.Draw(s, Progress(cur, now, interval + fade, motion));
						s.PopLayer();
					} else if (cur != null) {
						cur.Draw(s, Progress(cur, now, interval + fade, motion));
					}
					if (msgTex != IntPtr.Zero)
						s.Draw(msgTex, new RectF4(msgRect.Left, msgRect.Top, msgRect.Right, msgRect.Bottom),
						       new RectF4(0, 0, msgRect.Width, msgRect.Height));
					int hr = s.End();
					if (hr < 0) return;                        // The window closed mid-draw.
					double drawnAt = Now;

					FramesDrawn++;
					if (OnDrawn != null) OnDrawn(drawnAt);
					// The median of the first 60 animated gaps estimates the refresh rate. A 6.9
					// ms median (144 Hz) gives floor(144.9 / 58) = 2; a 16.7 ms median gives 1.
					if (animating && gaps.Count < 60) {
						gaps.Add(drawnAt - lastDrawn);
						if (gaps.Count == 60) {
							gaps.Sort();
							refresh = Math.Max(1, (int)Math.Floor(1000.0 / Math.Max(1.0, gaps[30]) / 58.0));
						}
					}
					// One vblank wait on ordinary monitors; extra waits on fast ones.
					for (int f = 1; f < refresh && animating && !stop; f++)
						if (DwmFlush() < 0) break;
					// If drawing returned within 2 ms of the last frame, the loop sleeps 8 ms
					// instead of spinning.
					if (drawnAt - lastDrawn < 2) Thread.Sleep(8);

					// Watchdog for the Ken Burns zoom: slow gaps between animated frames trip it.
					if (motion && animating && prev == null && lastDrawn > 0 && drawnAt - lastDrawn < 1000) {
						calibrating += drawnAt - lastDrawn;
						if (++calibN >= 60) {
							if (calibrating / 60 > 45) motion = false;   // Low-end card / RDP: still photos.
							calibrating = 0; calibN = 0;
						}
					}
					lastDrawn = drawnAt;
				}
			}
			finally {
				// Textures belong to this surface, so they are released whenever Render returns.
				if (cur != null) cur.ReleaseTextures();
				if (prev != null) prev.ReleaseTextures();
				if (next != null) next.ReleaseTextures();
				Surface.Release(ref msgTex);
			}
		}

		/// <summary>
		/// Returns 0 without motion, otherwise the elapsed fraction of life clamped to 0..1: with a
		/// life of 11200 ms, 5600 ms elapsed gives 0.5.
		/// </summary>
		static float Progress(Frame f, double now, double life, bool motion) {
			if (!motion) return 0;
			double t = (now - f.StartMs) / life;
			return (float)(t < 0 ? 0 : t > 1 ? 1 : t);
		}

		// The message and the badge only ever change when their text changes, so the
		// message bitmap and its uploaded texture survive until then.
		void UpdateOverlay(Surface s, Size size, bool empty, ref IntPtr tex, ref Rectangle rect,
		                   ref string key) {
			string msg = empty ? Message() : null;
			// The key is the message text, "watermark:" plus the text, or empty, so the texture is
			// rebuilt only when this key changes.
			string id = msg ?? (watermark != null ? "watermark:" + watermark : "");
			if (id == key) return;
			key = id;
			Surface.Release(ref tex);
			if (id == "") return;
			Rectangle full = new Rectangle(Point.Empty, size);
			using (Bitmap b = msg != null ? Program.MessageBitmap(msg, size, out rect)
			                              : Program.BadgeBitmap(full, settings.CaptionPos, watermark, out rect)) {
				// A null bitmap leaves the texture at zero, and nothing is overlaid.
				if (b != null) { Pixels p = PhotoDecoder.FromBitmap(b); tex = s.CreateBitmap(p.Data, p.W, p.H); }
			}
		}

		string Message() {
			// The checks run in order: no folders chosen, scan finished with no photos, scan
			// finished with none decodable, and otherwise a progress note that appears only after
			// 1.5 s.
			if (settings.Folders == null || settings.Folders.Length == 0)
				return "NorreTix\n\nNo photo folders chosen yet.\n" +
				       "Open \"NorreTix Settings\" from the Start menu to add one or more."
				;
			bool empty;
			lock (gate) empty = noPhotos;
			if (empty && show.Library.ScanFinished && show.Library.Count == 0)
				return "NorreTix\n\nNo photos found in your chosen folder(s).\n\n" +
				       "Open \"NorreTix Settings\" from the Start menu to change them.";
			if (empty && show.Library.ScanFinished)
				return "NorreTix\n\nThe photos in your chosen folder(s) couldn't be opened.";
			return Now > 1500 ? "Finding your photos..." : null;
		}
		#endregion

		#region GDI fallback

		/// <summary>
		/// Runs on the render thread for the rest of the session once Direct2D has been abandoned.
		/// </summary>
		void FallbackLoop() {
			wanted.Set();
			double nextAt = 0;
			while (!stop) {
				try { FallbackStep(ref nextAt); }
				catch (Exception e) { Program.LogError(e); Thread.Sleep(2000); wanted.Set(); }
				wake.WaitOne(250);
			}
		}

		void FallbackStep(ref double nextAt) {
			Frame f = null;
			Size size;
			lock (gate) {
				size = area.Size;
				// A frame is taken only once the previous one has had its full interval.
				if (Now >= nextAt && ready != null) { f = ready; ready = null; }
			}
			if (f == null) return;

			Bitmap composed = f.Compose(size);
			if (watermark != null) {
				using (Graphics g = Graphics.FromImage(composed))
					Program.DrawBadge(g, new Rectangle(Point.Empty, size), settings.CaptionPos, watermark);
			}
			Bitmap old;
			lock (gate) {
				old = still;
				still = composed;
				shown = f;
				// Drops the frame's images and captions after composing; the frame stays in
				// `shown` for hit testing.
				foreach (FramePhoto p in f.Photos) { p.Image = null; p.Caption = null; }
			}
			// OnPaint draws under the same lock, so the old bitmap is no longer reachable when it
			// is disposed.
			if (old != null) old.Dispose();
			nextAt = Now + Math.Max(2, settings.IntervalSec) * 1000.0;
			wanted.Set();
			try { BeginInvoke((MethodInvoker)delegate { Invalidate(); }); } catch { }
		}

		// Repaints coming from Windows are answered from the latest composed GDI frame.
		protected override void OnPaint(PaintEventArgs e) {
			// On the Direct2D path a paint request only wakes the render thread.
			if (!gdiFallback) { Poke(); return; }
			lock (gate) {
				if (still != null)
					e.Graphics.DrawImageUnscaled(still, 0, 0);
				else e.Graphics.Clear(Color.Black);
			}
		}
		#endregion

		#region Exit events

		protected override void WndProc(ref Message m) {
			switch (m.Msg) {
				case WM_ERASEBKGND:
					// Reporting the background as erased stops Windows from clearing it between
					// frames.
					m.Result = new IntPtr(1);
					return;
				case WM_DPICHANGED:
					show.DisplaysChanged(800);       // Window moved to a monitor with a different DPI.
					return;
				case WM_DISPLAYCHANGE:
					base.WndProc(ref m);
					show.DisplaysChanged(800);
					return;
				case WM_ACTIVATEAPP:
					// A zero WParam means the application lost activation.
					if (m.WParam == IntPtr.Zero && !Background)
						show.KeyboardLost();
					break;
				case WM_POWERBROADCAST:
					OnPower((int)m.WParam, m.LParam);
					break;
			}
			base.WndProc(ref m);
		}

		void OnPower(int what, IntPtr data) {
			if (what == PBT_POWERSETTINGCHANGE && data != IntPtr.Zero) {
				PowerSetting ps = (PowerSetting)Marshal.PtrToStructure(data, typeof(PowerSetting));
				// Any nonzero Data is treated as the display being on.
				if (ps.Setting == ConsoleDisplayState) SetDisplayOff(ps.Data == 0);
			} else if (what == PBT_APMRESUMEAUTOMATIC) {
				show.DisplaysChanged(2500);          // GPU resets on wake; give the driver a moment.
			}
		}

		void SetDisplayOff(bool off) {
			// Repeated notifications with the same state change nothing and do not re-place the
			// windows.
			if (off == displayOff) return;
			displayOff = off;
			if (off) {
				// Keep rendering paused.
				return;
			}
			// The screen is on again: wake the builder and the renderer.
			wanted.Set();
			Poke();
			show.DisplaysChanged(2500);              // Re-place the windows after the wake.
		}

		protected override void OnMouseMove(MouseEventArgs e) {
			base.OnMouseMove(e);
			// Any mouse movement is treated as the display being on.
			SetDisplayOff(false);
			if (interactive || Background) return;
			Point p = Control.MousePosition;
			// The first move only records the position; moving more than 6 px on either axis from
			// it ends the show, so 4 px does not.
			if (!lastMouse.HasValue) lastMouse = p;
			else if (Math.Abs(p.X - lastMouse.Value.X) > 6 || Math.Abs(p.Y - lastMouse.Value.Y) > 6)
				show.Exit();
		}

		protected override void OnMouseDown(MouseEventArgs e) {
			base.OnMouseDown(e);
			if (Background) return;
			// The clicked photo is recorded in Program.PendingOpen before the exit.
			if (interactive && !show.Exiting) {
				Frame f;
				lock (gate) f = shown;
				FramePhoto p = f == null ? null : f.HitTest(e.Location);
				if (p != null) Program.PendingOpen = p.Info;
			}
			show.Exit();
		}

		protected override void OnKeyDown(KeyEventArgs e) {
			base.OnKeyDown(e);
			if (!Background) show.Exit();
		}

		protected override void OnMouseWheel(MouseEventArgs e) {
			base.OnMouseWheel(e);
			if (!interactive && !Background) show.Exit();
		}
		#endregion

		/// <summary>
		/// `stop` is set before the signals, so both loops see it when they wake. The joins are
		/// bounded, and both threads are background threads, so a stuck build cannot hold up the
		/// exit.
		/// </summary>
		public void StopThreads() {
			stop = true;
			wake.Set();
			wanted.Set();
			if (renderThread != null) renderThread.Join(1000);
			// Do not block teardown for long behind decode work.
			if (builderThread != null) builderThread.Join(200);
		}

		// Tear the window down without it reporting an exit (used when monitors change mid-show).
		public void Retire() { retired = true; StopThreads(); Close(); }

		protected override void OnFormClosed(FormClosedEventArgs e) {
			try { if (powerReg != IntPtr.Zero) UnregisterPowerSettingNotification(powerReg); }
			catch { }
			StopThreads();
			base.OnFormClosed(e);
			// A retired window closes without ending the show.
			if (!retired) show.Exit();
		}
	}
}
