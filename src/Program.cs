using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NorreTix
{
    // The entry point. Windows starts a screensaver with /s (show), /c (settings) or /p (preview);
    // /verify, /render and /rendersettings are the tools in DevModes. Program also keeps the
    // settings in the registry, gathers the photo files and draws the text shown over photos.
    internal static class Program
    {
        // Every registry value lives under HKCU\RegPath.
        public const string RegPath = @"Software\Lorvatix\NorreTix";
        public const string WatermarkOver = "14-day trial over";
        // The photo clicked to end the show; its folder is opened once the show has closed.
        public static SlideInfo PendingOpen;

        static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Product.Name);
        // The formats the Photos tab names, by extension.
        static readonly string[] PhotoExts = { ".jpg", ".jpeg", ".jpe", ".jfif", ".heic", ".heif", ".png", ".webp", ".bmp", ".gif", ".tif", ".tiff" };

        [STAThread]
        static int Main(string[] args)
        {
            // "/p 1234", "/p:1234" and "-P 1234" are the same; no argument opens the settings.
            string mode = args.Length > 0 ? args[0].Trim().ToLowerInvariant() : "/c";
            if (mode.StartsWith("-")) mode = "/" + mode.Substring(1);
            string hwnd = args.Length > 1 ? args[1] : null;
            int colon = mode.IndexOf(':');
            if (colon >= 0) { hwnd = mode.Substring(colon + 1); mode = mode.Substring(0, colon); }
            switch (mode)
            {
                case "/verify": return DevModes.Verify(args);
                case "/render": return DevModes.Render(args);
                case "/rendersettings": return DevModes.RenderSettings(args);
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string watermark;
            long parent;
            if (mode == "/s")
            {
                new ShowController(ShowSettings(out watermark), watermark, Path.Combine(DataDir, "index.txt")).Run();
                if (PendingOpen != null)
                    try { Process.Start("explorer.exe", "/select,\"" + Path.Combine(PendingOpen.Folder, PendingOpen.FileName) + "\""); }
                    catch (Exception e) { LogError(e); }
            }
            else if (mode == "/p")
            {
                if (long.TryParse(hwnd, out parent)) PreviewPane.Run(new IntPtr(parent), ShowSettings(out watermark));
            }
            else
            {
                Licensing.EnsureTrialStarted();
                using (ConfigForm f = new ConfigForm(LoadSettings())) f.ShowDialog();
            }
            return 0;
        }

        // The stored settings for the show and the preview, cut back once the trial is over.
        static Settings ShowSettings(out string watermark)
        {
            Licensing.EnsureTrialStarted();
            LicenseStatus st = Licensing.GetStatus();
            watermark = st.Watermark;
            return st.TrialOver ? LoadSettings().TrialOver() : LoadSettings();
        }

        // Each field of Settings is a value of its own name; a missing or mistyped value keeps
        // the default. Booleans are stored as DWORD 0 or 1, arrays as multi-strings.
        public static Settings LoadSettings()
        {
            Settings s = new Settings();
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegPath))
                {
                    if (k == null) return s;
                    foreach (FieldInfo f in typeof(Settings).GetFields())
                    {
                        object v = k.GetValue(f.Name);
                        if (f.FieldType == typeof(bool) && v is int) f.SetValue(s, (int)v != 0);
                        else if (v != null && v.GetType() == f.FieldType) f.SetValue(s, v);
                    }
                    // Older versions kept a single folder.
                    if (k.GetValue("Folders") == null && !String.IsNullOrEmpty(s.Folder)) s.Folders = new string[] { s.Folder };
                }
            }
            catch (Exception e) { LogError(e); }
            return s;
        }

        public static void SaveSettings(Settings s)
        {
            s.Folder = s.Folders != null && s.Folders.Length > 0 ? s.Folders[0] : "";
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegPath))
                foreach (FieldInfo f in typeof(Settings).GetFields())
                {
                    object v = f.GetValue(s);
                    if (v is bool) k.SetValue(f.Name, (bool)v ? 1 : 0, RegistryValueKind.DWord);
                    else if (v != null) k.SetValue(f.Name, v);
                }
        }

        // Appends to error.log beside the photo index; never throws.
        public static void LogError(Exception e)
        {
            try
            {
                Directory.CreateDirectory(DataDir);
                File.AppendAllText(Path.Combine(DataDir, "error.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + e + Environment.NewLine);
            }
            catch { }
        }

        // The photo files of every chosen folder, skipping the excluded folders and all beneath them.
        public static List<string> Gather(Settings s, Func<bool> cancel)
        {
            List<string> found = new List<string>();
            string[] exclude = s.ExcludeFolders ?? new string[0];
            foreach (string folder in s.Folders ?? new string[0])
                if (!String.IsNullOrEmpty(folder))
                    FolderScan.Walk(folder, s.Recursive, dir => Array.Exists(exclude, x => Under(dir, x)),
                        file => { if (Array.IndexOf(PhotoExts, Path.GetExtension(file).ToLowerInvariant()) >= 0) found.Add(file); },
                        cancel);
            return found;
        }

        // Tells whether a file lies in a chosen folder (or beneath one, when recursive) and
        // outside every excluded one.
        public static Func<string, bool> InChosenFolders(Settings s)
        {
            string[] folders = s.Folders ?? new string[0], exclude = s.ExcludeFolders ?? new string[0];
            bool recursive = s.Recursive;
            return path =>
            {
                string dir = Path.GetDirectoryName(path) ?? "";
                return Array.Exists(folders, f => !String.IsNullOrEmpty(f) && (recursive ? Under(dir, f)
                           : String.Equals(dir.TrimEnd('\\', '/'), f.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)))
                       && !Array.Exists(exclude, x => !String.IsNullOrEmpty(x) && Under(dir, x));
            };
        }

        // A folder is under itself.
        static bool Under(string dir, string folder)
        {
            string f = folder.TrimEnd('\\', '/');
            return dir.StartsWith(f, StringComparison.OrdinalIgnoreCase)
                && (dir.Length == f.Length || dir[f.Length] == '\\' || dir[f.Length] == '/');
        }

        // The caption of a photo: its name, folder and date, each line in its own size, at the
        // chosen corner or edge of the photo's tile and never outside it.
        public static void MakeCaption(FramePhoto f, Settings s)
        {
            if (s.CaptionPos < 1 || s.CaptionPos > 6) return;
            List<string> lines = new List<string>();
            List<Font> fonts = new List<Font>();
            lock (TextGate)
            try
            {
                if (s.ShowName) { lines.Add(f.Info.FileName); fonts.Add(PixelFont(s.NameFontSize, FontStyle.Bold)); }
                if (s.ShowPath) { lines.Add(f.Info.Folder); fonts.Add(PixelFont(s.PathFontSize, FontStyle.Regular)); }
                if (s.ShowDate && f.Info.Taken.HasValue)
                {
                    lines.Add(f.Info.Taken.Value.ToString("d MMMM yyyy", CultureInfo.CurrentCulture));
                    fonts.Add(PixelFont(s.DateFontSize, FontStyle.Regular));
                }
                if (lines.Count == 0) return;
                int col = (s.CaptionPos - 1) % 3, margin = Math.Min(f.Rect.Width, f.Rect.Height) / 40;
                StringAlignment align = col == 0 ? StringAlignment.Near : (col == 1 ? StringAlignment.Center : StringAlignment.Far);
                using (Bitmap b = TextPanel(lines.ToArray(), fonts.ToArray(), align, new Size(f.Rect.Width - 2 * margin, f.Rect.Height - 2 * margin), 150))
                {
                    if (b == null) return;
                    int x = col == 0 ? f.Rect.Left + margin : (col == 1 ? f.Rect.Left + (f.Rect.Width - b.Width) / 2 : f.Rect.Right - margin - b.Width);
                    int y = s.CaptionPos <= 3 ? f.Rect.Top + margin : f.Rect.Bottom - margin - b.Height;
                    f.CaptionRect = new Rectangle(x, y, b.Width, b.Height);
                    f.Caption = PhotoDecoder.FromBitmap(b);
                }
            }
            finally { foreach (Font font in fonts) font.Dispose(); }
        }

        // The trial badge, sized to the screen, centred across it and at the edge away from the
        // captions: the bottom when they are at the top, else the top.
        public static Bitmap BadgeBitmap(Rectangle screen, int captionPos, string text, out Rectangle rect)
        {
            rect = Rectangle.Empty;
            int margin = screen.Height / 20;
            lock (TextGate)
            using (Font font = PixelFont(Math.Max(12, screen.Height / 20), FontStyle.Bold))
            {
                Bitmap b = TextPanel(new string[] { text }, new Font[] { font }, StringAlignment.Center,
                                     new Size(screen.Width - 2 * margin, screen.Height - 2 * margin), 160);
                if (b == null) return null;
                int y = captionPos >= 1 && captionPos <= 3 ? screen.Bottom - margin - b.Height : screen.Top + margin;
                rect = new Rectangle(screen.Left + (screen.Width - b.Width) / 2, y, b.Width, b.Height);
                return b;
            }
        }

        public static void DrawBadge(Graphics g, Rectangle screen, int captionPos, string text)
        {
            Rectangle r;
            using (Bitmap b = BadgeBitmap(screen, captionPos, text, out r))
                if (b != null) g.DrawImage(b, r);
        }

        // A message of several lines, centred on the screen.
        public static Bitmap MessageBitmap(string text, Size screen, out Rectangle rect)
        {
            string[] lines = text.Split('\n');
            lock (TextGate)
            using (Font font = PixelFont(Math.Max(12, screen.Height / 30), FontStyle.Regular))
            {
                Font[] fonts = new Font[lines.Length];
                for (int i = 0; i < fonts.Length; i++) fonts[i] = font;
                Bitmap b = TextPanel(lines, fonts, StringAlignment.Center, screen, 0);
                rect = b == null ? Rectangle.Empty : new Rectangle((screen.Width - b.Width) / 2, (screen.Height - b.Height) / 2, b.Width, b.Height);
                return b;
            }
        }

        // Text is drawn by one thread at a time: every window builds its frames on a thread of its
        // own, and libgdiplus (System.Drawing off Windows) crashes on text measured at once on two.
        static readonly object TextGate = new object();

        static Font PixelFont(int size, FontStyle style) { return new Font("Segoe UI", Math.Max(1, size), style, GraphicsUnit.Pixel); }

        // White lines of text on a dark box of the given opacity, each line in its own font, cut
        // to max; null when max leaves no room.
        static Bitmap TextPanel(string[] lines, Font[] fonts, StringAlignment align, Size max, int opacity)
        {
            float[] heights = new float[lines.Length];
            float w = 0, h = 0;
            using (Bitmap probe = new Bitmap(1, 1))
            using (Graphics pg = Graphics.FromImage(probe))
                for (int i = 0; i < lines.Length; i++)
                {
                    SizeF sz = pg.MeasureString(lines[i].Length == 0 ? " " : lines[i], fonts[i]);
                    w = Math.Max(w, sz.Width);
                    heights[i] = sz.Height;
                    h += sz.Height;
                }
            int pad = (int)Math.Ceiling(fonts[0].Size / 3);
            int bw = Math.Min(max.Width, (int)Math.Ceiling(w) + 2 * pad), bh = Math.Min(max.Height, (int)Math.Ceiling(h) + 2 * pad);
            if (bw < 1 || bh < 1) return null;
            Bitmap b = new Bitmap(bw, bh, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(b))
            using (Brush back = new SolidBrush(Color.FromArgb(opacity, 0, 0, 0)))
            using (StringFormat sf = new StringFormat(StringFormatFlags.NoWrap))
            {
                sf.Alignment = align;
                sf.Trimming = StringTrimming.EllipsisCharacter;
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                g.FillRectangle(back, 0, 0, bw, bh);
                float y = pad;
                for (int i = 0; i < lines.Length; i++)
                {
                    g.DrawString(lines[i], fonts[i], Brushes.White, new RectangleF(pad, y, Math.Max(1, bw - 2 * pad), heights[i]), sf);
                    y += heights[i];
                }
            }
            return b;
        }
    }
}
