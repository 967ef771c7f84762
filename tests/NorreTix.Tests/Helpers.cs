/*
 * Builds what the tests need: temporary folders, registry values under Program.RegPath, and
 * encoded pictures. WithExif puts a hand-built Exif block into a JPEG, so the tests can control
 * the orientation and the date taken.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Xunit;

// The registry and the window system are shared by every test: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorreTix.Tests
{
    static class Helpers
    {
        public static string TempDir()
        {
            // Each call makes a new folder with a GUID in its name, so tests never share files.
            string d = Path.Combine(Path.GetTempPath(), "norretix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// With false as the second argument, a key that does not exist is not an error.
        /// </summary>
        public static void ClearRegistry() { Registry.CurrentUser.DeleteSubKeyTree(Program.RegPath, false); }

        /// <summary>
        /// Stores the value exactly as given, so a test can put any type under a setting's name.
        /// </summary>
        public static void SetValue(string name, object value)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Program.RegPath)) k.SetValue(name, value);
        }

        public static byte[] Picture(int w, int h, ImageFormat format, Action<Graphics> paint)
        {
            using (Bitmap b = new Bitmap(w, h))
            using (MemoryStream ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(b)) paint(g);
                b.Save(ms, format);
                return ms.ToArray();
            }
        }

        public static byte[] Solid(int w, int h, Color c, ImageFormat format) { return Picture(w, h, format, g => g.Clear(c)); }

        // A JPEG with an Exif block: orientation in IFD0 and the date taken in the Exif IFD.
        public static byte[] WithExif(byte[] jpeg, short orientation, string taken)
        {
            MemoryStream t = new MemoryStream();
            BinaryWriter w = new BinaryWriter(t);
            w.Write(Encoding.ASCII.GetBytes("Exif\0\0II*\0"));
            w.Write(8);
            // IFD0 starts at offset 8, right after the TIFF header, and holds 2 + 2 × 12 + 4 = 30
            // bytes, so the Exif IFD that 34665 points to starts at 38.
            w.Write((short)2); Entry(w, 274, 3, 1, orientation); Entry(w, 34665, 4, 1, 38); w.Write(0);
            // The Exif IFD takes 2 + 12 + 4 = 18 bytes, so the 20-byte date string it points to
            // starts at 56.
            w.Write((short)1); Entry(w, 36867, 2, 20, 56); w.Write(0);
            w.Write(Encoding.ASCII.GetBytes(taken + "\0"));
            byte[] app1 = t.ToArray();
            MemoryStream o = new MemoryStream();
            // The APP1 segment goes straight after the JPEG's two-byte start marker.
            o.Write(jpeg, 0, 2);
            // The segment length is big-endian and counts its own two bytes.
            o.Write(new byte[] { 0xFF, 0xE1, (byte)((app1.Length + 2) >> 8), (byte)(app1.Length + 2) }, 0, 4);
            o.Write(app1, 0, app1.Length);
            o.Write(jpeg, 2, jpeg.Length - 2);
            return o.ToArray();
        }

        /// <summary>
        /// Writes a 12-byte IFD entry: the value field holds the number itself or the offset of its
        /// data.
        /// </summary>
        static void Entry(BinaryWriter w, ushort tag, ushort type, int count, int value)
        {
            w.Write(tag); w.Write(type); w.Write(count); w.Write(value);
        }
    }
}
