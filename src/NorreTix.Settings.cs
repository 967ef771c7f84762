using System;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NorreTix
{
    // Screensaver settings.
    internal class Settings
    {
        /// <summary>
        /// Kept alongside Folders for the older single-folder setting.
        /// </summary>
        public string Folder = "";             // legacy single folder (first entry of Folders)
        public string[] Folders = new string[0];
        public int IntervalSec = 8;
        public bool Recursive = true;
        public bool Crossfade = true;
        public bool KenBurns = true;
        /// <summary>
        /// Render clamps this to 0..6; 0 means no caption.
        /// </summary>
        public int CaptionPos = 4;             // 0 none, 1-6 position
        public bool ClickOpensFolder = true;
        public bool Collage = true;            // several photos per screen (false = single photo)
        /// <summary>
        /// Render clamps this to 1..6.
        /// </summary>
        public int PhotosPerScreen = 3;        // 1..6 photos per screen
        public int Fit = 2;                    // 0 Whole, 1 Fill, 2 Beside
        public int FontSize = 34;
        // Per-line caption font sizes: name is the header line, path and date smaller.
        public int NameFontSize = 34;
        public int PathFontSize = 21;
        public int DateFontSize = 21;
        // Which caption lines are shown.
        public bool ShowName = true;
        public bool ShowPath = true;
        public bool ShowDate = true;
        public string[] ExcludeFolders = new string[0];
        public int PhotoGap;            // white space around / between panels

        // The settings used once the trial is over: one whole photo, no motion,
        // no captions, first folder only.
        public Settings TrialOver()
        {
            // A shallow copy: the arrays are shared with this object unless replaced below.
            Settings e = (Settings)MemberwiseClone();
            e.Collage = false;
            e.PhotosPerScreen = 1;
            e.Fit = 0;                     // Whole: never crop a photo for a watermark
            e.KenBurns = false;
            e.ClickOpensFolder = false;
            e.CaptionPos = 0;              // captions are a licensed feature too
            e.ShowName = e.ShowPath = e.ShowDate = false;
            if (Folders != null && Folders.Length > 1)
                e.Folders = new string[] { Folders[0] };   // first folder only
            return e;
        }
    }

    // One slide. FromExif means Taken is the photograph's date taken; otherwise Taken
    // is the file's own timestamp.
    internal class SlideInfo
    {
        public string FileName;
        public string Folder;
        public DateTime? Taken;
        public bool FromExif;
    }
}
