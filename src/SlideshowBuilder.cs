using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NorreTix
{
    // FrameBuilder decides what is on a slide and loads the photos; ShowController owns the
    // slide windows and the timers that keep them in line with the monitors and the focus.
    internal class FrameBuilder
    {
        private const double SpreadFloor = 0.12;

        private readonly PhotoLibrary library;
        private readonly Settings settings;
        private readonly Random rng;
        private readonly Size size;
        private readonly List<PhotoMeta> pool = new List<PhotoMeta>();
        private readonly float maxZoom;
        private int nextIndex;
        private int builds;

        public bool Sequential;

        // Where in the path the displayed folder begins, and what is shown in its place. The
        // file itself is still found at its real path.
        public string DisplayRoot;
        public string DisplayAs;

        public FrameBuilder(PhotoLibrary lib, Settings s, Random r, Size sz, bool motion)
        {
            library = lib;
            settings = s;
            rng = r;
            size = sz;

            // With motion the zoom grows 1.25% per second of interval and is held between 4% and
            // 10%: a 6 s interval gives 1.075, 2 s gives 1.04 and 10 s gives 1.1. Without motion
            // the zoom is exactly 1, which also switches the travel off in Prepare.
            maxZoom = motion ? 1f + Math.Max(0.04f, Math.Min(0.1f, 1.25f / 100f * s.IntervalSec)) : 1f;
        }

        // The next arrangement whose photos all decode, or null if none could be made or the
        // build was cancelled.
        //
        // A photo that will not decode is only found out when it is prepared, so when one
        // arrangement falls down a new one is made rather than showing it with a hole.
        public Frame Build(Func<bool> cancel)
        {
            // At most four arrangements are tried. Each failure marks its broken photo bad first,
            // so every retry draws from a smaller set and the loop cannot repeat the same failure.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                List<Tile> tiles = Arrange(cancel);
                if (tiles == null || cancel())
                    return null;

                Frame frame = new Frame();
                bool whole = true;
                foreach (Tile t in tiles)
                {
                    if (cancel())
                        return null;

                    FramePhoto p = Prepare(t);
                    if (p == null)
                    {
                        // This one will not decode: marking it in the library keeps it from
                        // being chosen again.
                        library.MarkBad(t.Photo.Path);
                        whole = false;
                        break;
                    }
                    frame.Photos.Add(p);
                }

                if (whole)
                {
                    builds++;
                    return frame;
                }
            }

            return null;
        }

        // The next photo this monitor should draw, in playback order when that is what was asked
        // for.
        private PhotoMeta Next(Func<string, bool> already)
        {
            return Sequential ? library.At(nextIndex++) : library.Next(already);
        }

        // The layout itself. Collage off shows one photo.
        private List<Tile> Arrange(Func<bool> cancel)
        {
            if (!settings.Collage)
            {
                // A single photo has nothing to collide with, so no path is excluded.
                PhotoMeta solo = Next(x => false);
                return solo == null ? null : PhotoLayout.Single(solo, size);
            }

            int n = Math.Max(1, Math.Min(6, settings.PhotosPerScreen));
            int gap = Math.Max(0, Math.Min(200, settings.PhotoGap));

            if (settings.Fit == 2 && !Sequential)
            {
                // Draw a pool larger than the number asked for, growing with each finished build
                // up to a limit, and let the layout choose from it.
                FillPool(Math.Min(n + 4 + builds * 6, Math.Max(18, n * 6)), cancel);
                List<Tile> tiles = PhotoLayout.Together(pool, n, size, gap, rng, SpreadFloor);

                if (tiles == null && pool.Count > 0)
                {
                    // No arrangement from this pool: try again from a bigger one.
                    FillPool(Math.Max(24, n * 8), cancel);
                    tiles = PhotoLayout.Together(pool, n, size, gap, rng, SpreadFloor);
                }
                if (tiles == null && pool.Count > 0)
                {
                    // Still nothing: fall back to whole photos from whatever is here rather than
                    // show nothing.
                    tiles = PhotoLayout.Whole(pool.GetRange(0, Math.Min(n, pool.Count)), size, gap);
                }
                if (tiles != null)
                {
                    // Photos that were placed leave the pool.
                    foreach (Tile t in tiles)
                        pool.Remove(t.Photo);
                }
                return tiles;
            }

            // One photograph per position, none of them twice.
            List<PhotoMeta> chosen = new List<PhotoMeta>();
            while (chosen.Count < n && !cancel())
            {
                PhotoMeta p = Next(path => Contains(chosen, path));
                if (p == null)
                {
                    // A null in sequential order may be a gap rather than the end, so stepping on
                    // is allowed until the index reaches 4n. In random order a null means nothing
                    // more can be had.
                    if (!Sequential || nextIndex >= n * 4)
                        break;
                    continue;
                }
                chosen.Add(p);
            }

            if (chosen.Count == 0)
                return null;

            // Any Fit other than 0 crops the photos to their places; 0 keeps them whole.
            if (settings.Fit != 0)
                return PhotoLayout.Crop(chosen, size, gap);
            return PhotoLayout.Whole(chosen, size, gap);
        }

        private void FillPool(int want, Func<bool> cancel)
        {
            while (pool.Count < want && !cancel())
            {
                PhotoMeta p = library.Next(path => Contains(pool, path));
                if (p == null)
                    break;
                pool.Add(p);
            }
        }

        private static bool Contains(List<PhotoMeta> list, string path)
        {
            foreach (PhotoMeta p in list)
            {
                // Paths are compared without regard to case, so the same file reached through
                // differently cased paths counts once.
                if (string.Equals(p.Path, path, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        // Decoded at enough headroom to zoom into without turning soft - the tile size times
        // the largest zoom a slide may reach, rounded up.
        private FramePhoto Prepare(Tile t)
        {
            // Capped at 16384 per side, so a large tile at full zoom cannot ask the decoder for an
            // unbounded image. A 1920-wide tile at 1.075 asks for 2064.
            int dw = Math.Min(16384, (int)Math.Ceiling(t.Rect.Width * maxZoom));
            int dh = Math.Min(16384, (int)Math.Ceiling(t.Rect.Height * maxZoom));

            PhotoMeta written;
            Pixels img = PhotoDecoder.DecodeCover(t.Photo.Path, dw, dh, out written);
            if (img == null)
                return null;

            // The library keeps what the decoder learned about the file.
            library.Update(written);

            FramePhoto f = new FramePhoto();
            f.Rect = t.Rect;
            f.Image = img;

            f.Info = new SlideInfo();
            f.Info.FileName = Path.GetFileName(written.Path);
            f.Info.Folder = Path.GetDirectoryName(written.Path);

            // The EXIF date where there is one, otherwise the file's last write time.
            f.Info.FromExif = written.Taken.HasValue;
            // The file may have gone since it was decoded. If so Taken keeps its default value and
            // the slide is still shown.
            try
            {
                f.Info.Taken = written.Taken.HasValue ? written.Taken.Value : File.GetLastWriteTime(written.Path);
            }
            catch
            {
            }

            // The folder is shown under its display root; the file is opened at its real path.
            if (DisplayRoot != null && f.Info.Folder != null
                && f.Info.Folder.StartsWith(DisplayRoot, StringComparison.OrdinalIgnoreCase))
                f.Info.Folder = (DisplayAs ?? "") + f.Info.Folder.Substring(DisplayRoot.Length);

            bool travel = maxZoom > 1f;
            Program.MakeCaption(f, settings);

            if (travel)
            {
                // It picks at random whether the slide zooms in or out, one direction or the other
                // with equal odds.
                if (rng.Next(2) == 0) { f.Z0 = 1f; f.Z1 = maxZoom; }
                else { f.Z0 = maxZoom; f.Z1 = 1f; }

                // anchor the travel anywhere across, but in the upper part of the photo
                f.X0 = (float)rng.NextDouble();
                f.X1 = (float)rng.NextDouble();
                // The Y anchors are held to 0 to 0.6, which keeps the zoom centre away from the
                // bottom of the photo.
                f.Y0 = 0.6f * (float)rng.NextDouble();
                f.Y1 = 0.6f * (float)rng.NextDouble();
            }
            return f;
        }
    }

    // Owns the slide windows, one per monitor, and the timers for focus and display changes.
    internal class ShowController
    {
        private readonly Settings settings;
        private readonly string watermark;
        private readonly List<SlideWindow> windows = new List<SlideWindow>();
        public readonly PhotoLibrary Library;
        private readonly Timer reconcile = new Timer();
        private readonly Timer keyboard = new Timer();
        private int keyboardTries;
        private int keyboardWaits;
        /// <summary>
        /// This seed feeds the library's Random and, incremented, every window's Random. Each
        /// window gets ++seed * 100003 so windows created in the same tick still play different
        /// sequences.
        /// </summary>
        private int seed = Environment.TickCount;
        private bool exiting;

        // Which monitors exist. A delegate so the reconciler can be given another source.
        internal Func<List<Rectangle>> MonitorSource = Monitors;

        internal static List<Rectangle> Monitors()
        {
            List<Rectangle> list = new List<Rectangle>();
            // The callback runs synchronously during EnumDisplayMonitors, so the local list is
            // complete once the call returns.
            MonitorProc proc = delegate(IntPtr mon, IntPtr dc, ref RECT r, IntPtr data)
            {
                list.Add(Rectangle.FromLTRB(r.L, r.T, r.R, r.B));
                return true;
            };
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, proc, IntPtr.Zero);
            return list;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")]
        private static extern int GetWindowThreadProcessId(IntPtr h, out int pid);
        private delegate bool MonitorProc(IntPtr mon, IntPtr dc, ref RECT r, IntPtr data);
        [DllImport("user32.dll")]
        private static extern bool EnumDisplayMonitors(IntPtr dc, IntPtr clip, MonitorProc cb, IntPtr data);
        private struct RECT { public int L, T, R, B; }

        public ShowController(Settings s, string watermarkText, string indexFile)
        {
            settings = s;
            watermark = watermarkText;
            Library = new PhotoLibrary(s, new Random(seed), indexFile);

            // Checks every 300ms whether another window has taken the foreground and takes it
            // back.
            keyboard.Interval = 300;
            keyboard.Tick += delegate { KeyboardCheck(); };

            // One place that rebuilds the screen set, after waiting for the displays to settle.
            reconcile.Tick += delegate { reconcile.Stop(); Reconcile(); };
        }

        public bool Exiting { get { return exiting; } }

        public void Run()
        {
            Library.StartScan();
            Reconcile();
            if (windows.Count > 0)
                Application.Run();

            // The message loop has ended: stop every window's threads and the library.
            exiting = true;
            foreach (SlideWindow w in windows)
                w.StopThreads();
            Library.Stop();
        }

        public void Exit()
        {
            // Only once, however many times it is asked for.
            if (exiting)
                return;
            exiting = true;
            Application.Exit();
        }

        public void KeyboardLost()
        {
            // A check already running is left alone, so repeated losses do not reset its counters.
            if (exiting || keyboard.Enabled)
                return;
            keyboardTries = keyboardWaits = 0;
            keyboard.Start();
        }

        private void KeyboardCheck()
        {
            IntPtr fg = GetForegroundWindow();
            int procid;
            GetWindowThreadProcessId(fg, out procid);

            // No foreground window at all: keep waiting, and give up after a hundred checks.
            if (fg == IntPtr.Zero && !exiting)
            {
                if (++keyboardWaits > 100)
                    keyboard.Stop();
            }
            else if (exiting || windows.Count == 0 || procid == Process.GetCurrentProcess().Id)
                keyboard.Stop();
            else if (keyboardTries++ < 3)
            {
                // Something else has kept the foreground: bring the first window back to it.
                SetForegroundWindow(windows[0].Handle);
                windows[0].Activate();
            }
            else
            {
                // Still not ours after three chances: close.
                keyboard.Stop();
                Exit();
            }
        }

        // A monitor was added, removed, moved or resized while playing. Waited out, then handled
        // once, since Windows sends several of these while the layout is still settling.
        public void DisplaysChanged(int delayMs)
        {
            if (exiting)
                return;
            // Restarting the timer on each notice means only the last one in a burst, plus the
            // delay, triggers Reconcile.
            reconcile.Stop();
            reconcile.Interval = delayMs;
            reconcile.Start();
        }

        // Bring the screens in line with the monitors that exist now, keeping a window where its
        // monitor survived and starting on a new one where one appeared.
        internal void Reconcile()
        {
            if (exiting)
                return;

            List<Rectangle> monitors = MonitorSource();
            if (monitors.Count == 0)
                return; // keep what is on screen rather than close everything

            List<SlideWindow> orphans = new List<SlideWindow>();
            foreach (SlideWindow w in windows)
            {
                // Rectangle equality: a window is kept only if a monitor has exactly its bounds. A
                // monitor that moved or resized leaves its window orphaned, and that window is
                // then reused for the next unmatched monitor.
                if (monitors.Contains(w.Area))
                {
                    // This removes the match so two windows with the same area cannot both claim
                    // one monitor.
                    monitors.Remove(w.Area);
                    // It is re-covered even when unchanged, so the window sits on its monitor
                    // again after the display change.
                    w.CoverMonitor(w.Area);
                }
                else
                    orphans.Add(w);
            }
            foreach (Rectangle area in monitors)
            {
                if (orphans.Count > 0)
                {
                    // Reusing an orphan keeps its slideshow running instead of creating and
                    // retiring windows.
                    orphans[0].CoverMonitor(area);
                    orphans.RemoveAt(0);
                }
                else
                {
                    SlideWindow w = new SlideWindow(this, settings, watermark, area,
                                                    new Random(++seed * 100003));
                    w.Background = Background;
                    windows.Add(w);
                    w.Show();
                }
            }
            // Only windows left over once every monitor has one are retired.
            foreach (SlideWindow w in orphans)
            {
                windows.Remove(w);
                w.Retire();
            }
        }

        // The live set of windows.
        internal List<SlideWindow> Windows { get { return windows; } }
        internal bool Background;
    }
}
