using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NorreTix
{
    // Command-line verification tools.
    internal static class DevModes
    {
        [DllImport("kernel32.dll")] static extern bool AttachConsole(int processId);

        // Writes to the named file, or else to the parent console. A file that cannot be written
        // puts the error and the text on the console, and the answer is false.
        static bool Emit(string text, string outFile)
        {
            if (!String.IsNullOrEmpty(outFile))
            {
                try { File.WriteAllText(outFile, text + Environment.NewLine); return true; }
                catch (Exception e) { text = "error: " + e.Message + Environment.NewLine + text; }
            }
            // Attaches to the parent's console only when output is not redirected, so piped output
            // still works.
            try { if (!Console.IsOutputRedirected) AttachConsole(-1); } catch { }
            try { Console.Out.WriteLine(text); Console.Out.Flush(); } catch { }
            return String.IsNullOrEmpty(outFile);
        }

        static string JsonString(string s)
        {
            // Escapes only backslash and double quote.
            return s == null ? "null" : "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        // /verify <key...> [outfile]
        //
        // Checks a key and emits one small JSON object: edition, serial, the issue date
        // and the normalized key. A last argument that looks like a path names the
        // output file; one that cannot be written makes the exit code 4.
        public static int Verify(string[] args)
        {
            List<string> lin = new List<string>();
            for (int i = 1; i < args.Length; i++) lin.Add(args[i]);
            string outFile = null;
            // A trailing argument is taken as the output file only when there are at least two, so
            // a key given as a single argument is never taken for a path.
            if (lin.Count > 1 && lin[lin.Count - 1].IndexOfAny(new char[] { '.', '\\', '/', ':' }) >= 0)
            {
                outFile = lin[lin.Count - 1];
                lin.RemoveAt(lin.Count - 1);
            }
            // Key fragments are joined with no separator; Parse then drops anything outside the
            // alphabet.
            string text = String.Join("", lin.ToArray());
            LicenseInfo li = Licensing.Parse(text);
            if (li == null)
            {
                if (!Emit("{\"valid\":false}", outFile)) return 4;
                return 1;
            }
            if (!Emit(
                "{\"valid\":true,"
                + "\"edition\":" + li.Edition + ","
                + "\"editionName\":" + JsonString(li.EditionName) + ","
                + "\"serial\":" + li.Serial + ","
                + "\"issued\":" + JsonString(li.Issued.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) + ","
                + "\"key\":" + JsonString(li.Key) + "}",
                outFile)) return 4;
            return 0;
        }

        // Renders one frame to a PNG, using the same gather and frame building the
        // screensaver uses:
        //
        //   NorreTix.exe /render <src> <out.png> <width> <height>
        //       [collage|single] [seed] [opt=value ...]
        //
        // <src>  one folder, or several joined by |. A folder is scanned recursively for
        //        photos; a file is rendered alone.
        // opts:  photos=1..6   caption=0..6   gap=N   fit=whole|crop|actual   badge=0|1
        //        shuffle=0     (sequential order)
        //        root=<folder> pathas=<folder>   (exercises the shortened-path caption)
        //        name=0 path=0 date=0   namesize=N pathsize=N datesize=N   seed=N
        public static int Render(string[] args)
        {
            if (args.Length < 5)
            {
                Emit("usage: /render <src> <out.png> <width> <height> [collage|single] [seed] [opt=value ...]", null);
                return 2;
            }
            string src = args[1], outPath = args[2];
            int w, h;
            // Each side must be 16..20000 pixels.
            if (!int.TryParse(args[3], out w) || !int.TryParse(args[4], out h) || w < 16 || h < 16 || w > 20000 || h > 20000)
            {
                Emit("error: bad width/height", null);
                return 2;
            }

            Settings set = new Settings();
            int seed = 1;
            string badge = null;       // null = none; otherwise the trial stamp
            bool shuffled = true;
            string pathAs = null, root = null;

            for (int i = 5; i < args.Length; i++)
            {
                string a = args[i];
                int eq = a.IndexOf('=');
                if (eq < 0)
                {
                    string low = a.ToLowerInvariant();
                    if (low == "collage") set.Collage = true;
                    else if (low == "single") set.Collage = false;
                    else { int.TryParse(a, out seed); }
                    continue;
                }
                string key = a.Substring(0, eq).ToLowerInvariant();
                string val = a.Substring(eq + 1);
                int iv;
                // A non-numeric value gives iv = 0, so e.g. "badge=x" turns the badge off.
                int.TryParse(val, out iv);
                switch (key)
                {
                    case "photos": set.PhotosPerScreen = Math.Max(1, Math.Min(6, iv)); break;
                    case "caption": set.CaptionPos = Math.Max(0, Math.Min(6, iv)); break;
                    // fit=whole → Whole, fit=crop → Fill, anything else → Beside.
                    case "fit":
                        // Any fit value other than "whole" or "crop" gives 2, the Beside setting.
                        set.Fit = val == "whole" ? 0 : (val == "crop" ? 1 : 2);
                        break;
                    // The gap is not clamped here; any integer, including a negative one, is
                    // passed on.
                    case "gap": set.PhotoGap = iv; break;
                    case "badge": badge = iv == 0 ? null : Program.WatermarkOver; break;
                    case "shuffle": shuffled = (iv != 0); break;
                    case "name": set.ShowName = (iv != 0); break;
                    case "path": set.ShowPath = (iv != 0); break;
                    case "date": set.ShowDate = (iv != 0); break;
                    case "namesize": if (iv > 0) set.NameFontSize = iv; break;
                    case "pathsize": if (iv > 0) set.PathFontSize = iv; break;
                    case "datesize": if (iv > 0) set.DateFontSize = iv; break;
                    case "pathas": pathAs = val; break;
                    case "root": root = val; break;
                    case "seed": seed = iv; break;
                }
            }

            List<string> files = new List<string>();
            string[] parts = src.Split('|');
            foreach (string part in parts)
            {
                string p = part.Trim();
                if (p.Length == 0) continue;
                if (Directory.Exists(p))
                {
                    Settings flat = new Settings();
                    flat.Folders = new string[] { p };
                    flat.Recursive = true;
                    // Same gather the live run uses, never cancelled.
                    List<string> found = Program.Gather(flat, delegate { return false; });
                    // Sorted so that sequential order and seeded output do not depend on the order
                    // in which files are listed.
                    found.Sort(StringComparer.OrdinalIgnoreCase);
                    files.AddRange(found);
                }
                else if (File.Exists(p))
                {
                    files.Add(Path.GetFullPath(p));
                }
            }
            if (files.Count == 0)
            {
                Emit("error: no photos found in " + src, null);
                return 3;
            }
            // A single source folder is the default root for the pathas rewrite.
            if (root == null && parts.Length == 1 && Directory.Exists(src)) root = src;

            // Library and builder each get their own Random with the same seed, so a given seed
            // renders the same frame.
            PhotoLibrary lib = new PhotoLibrary(set, new Random(seed), null);
            lib.SetFiles(files);

            FrameBuilder fb = new FrameBuilder(lib, set, new Random(seed), new Size(w, h), false);
            fb.Sequential = !shuffled;
            // The path rewrite happens only when both pathas and a root are known.
            if (!String.IsNullOrEmpty(pathAs) && !String.IsNullOrEmpty(root))
            {
                fb.DisplayRoot = Path.GetFullPath(root).TrimEnd('\\', '/');
                fb.DisplayAs = pathAs.TrimEnd('\\', '/');
            }
            Frame frame = fb.Build(delegate { return false; });
            if (frame == null)
            {
                Emit("error: could not load any photo", null);
                return 3;
            }
            using (Bitmap bmp = frame.Compose(new Size(w, h)))
            {
                if (badge != null)
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                        Program.DrawBadge(g, new Rectangle(0, 0, w, h), set.CaptionPos, badge);
                }
                string dir = Path.GetDirectoryName(Path.GetFullPath(outPath));
                // Creates the output folder if needed; a bare file name has no folder to create.
                if (!String.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                bmp.Save(outPath, ImageFormat.Png);
            }
            Emit("rendered " + outPath, null);
            return 0;
        }

        // /rendersettings <out-prefix> — captures each tab of the Settings form.
        //
        // The real ConfigForm with the stored settings, shown off-screen without a
        // taskbar button; each tab is selected, the message queue pumped so layout
        // and painting have run, and the form's root drawn to a bitmap.
        //
        //   NorreTix.exe /rendersettings <out-prefix>
        //
        // Writes <out-prefix>-photos.png, <out-prefix>-display.png,
        // <out-prefix>-license.png.
        public static int RenderSettings(string[] args)
        {
            if (args.Length < 2)
            {
                Emit("usage: /rendersettings <out-prefix>", null);
                return 2;
            }
            string prefix = args[1];

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Called before the form is built, so the license tab shows a trial start.
            Licensing.EnsureTrialStarted();

            using (ConfigForm f = new ConfigForm(Program.LoadSettings()))
            {
                f.StartPosition = FormStartPosition.Manual;
                // Placed far off-screen so the window is not seen while it is captured.
                f.Location = new Point(-30000, -30000);
                f.ShowInTaskbar = false;
                f.Show();                 // never ShowDialog
                Application.DoEvents();   // the form's layout and painting run here
                string[] names = { "photos", "display", "license" };
                for (int i = 0; i < f.Tabs.TabCount; i++)
                {
                    f.Tabs.SelectedIndex = i;
                    Application.DoEvents();   // tab paint/layout before the grab
                    // Captures the form's root rather than the tab page, so the whole form is in
                    // each image.
                    Control page = f.Root;
                    using (Bitmap bmp = new Bitmap(page.Width, page.Height))
                    {
                        page.DrawToBitmap(bmp, new Rectangle(0, 0, page.Width, page.Height));
                        // Tabs beyond the three names are saved as tab3, tab4 and so on.
                        string tag = (i < names.Length) ? names[i] : ("tab" + i);
                        bmp.Save(prefix + "-" + tag + ".png", ImageFormat.Png);
                    }
                }
                f.Close();
            }
            Emit("rendered " + prefix + "-*.png", null);
            return 0;
        }
    }
}
