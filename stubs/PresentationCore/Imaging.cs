// STAND-IN for WPF's imaging (PresentationCore and WindowsBase), which Mono does not have.
// Built only when not building on Windows, in place of both assemblies. It holds just the
// types and members src/PhotoDecoder.cs calls, with the framework's names, and does the work
// by handing on: pixels through System.Drawing (libgdiplus), Exif through MetadataExtractor.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using Gdi = System.Drawing;
using GdiFormat = System.Drawing.Imaging.PixelFormat;

namespace System.Windows
{
    public struct Int32Rect
    {
        public int X, Y, Width, Height;
        public Int32Rect(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
    }
}

namespace System.Windows.Media
{
    public struct PixelFormat
    {
        internal readonly GdiFormat Gdi;
        internal PixelFormat(GdiFormat gdi) { Gdi = gdi; }
        public static bool operator ==(PixelFormat a, PixelFormat b) { return a.Gdi == b.Gdi; }
        public static bool operator !=(PixelFormat a, PixelFormat b) { return a.Gdi != b.Gdi; }
        public override bool Equals(object o) { return o is PixelFormat && (PixelFormat)o == this; }
        public override int GetHashCode() { return (int)Gdi; }
    }

    public static class PixelFormats
    {
        // Premultiplied BGRA in memory order, which is GDI+'s PArgb.
        public static readonly PixelFormat Pbgra32 = new PixelFormat(GdiFormat.Format32bppPArgb);
    }

    public abstract class Transform
    {
        internal abstract double[] Matrix { get; }
    }

    public sealed class MatrixTransform : Transform
    {
        readonly double[] m;
        // A point (x, y) goes to (x * m11 + y * m21 + offsetX, x * m12 + y * m22 + offsetY).
        public MatrixTransform(double m11, double m12, double m21, double m22, double offsetX, double offsetY)
        {
            m = new double[] { m11, m12, m21, m22, offsetX, offsetY };
        }
        internal override double[] Matrix { get { return m; } }
    }

    public class ImageMetadata { }

    public abstract class ImageSource
    {
        public virtual ImageMetadata Metadata { get { return null; } }
    }
}

namespace System.Windows.Media.Imaging
{
    [Flags]
    public enum BitmapCreateOptions { None = 0, PreservePixelFormat = 1, DelayCreation = 2, IgnoreColorProfile = 4, IgnoreImageCache = 8 }

    public enum BitmapCacheOption { Default = 0, OnDemand = 0, OnLoad = 1, None = 2 }

    public sealed class BitmapPalette { }

    // Pixels held in a GDI+ bitmap, in whatever format the file decoded to.
    public abstract class BitmapSource : ImageSource
    {
        internal Gdi.Bitmap Pixels;

        public int PixelWidth { get { return Pixels.Width; } }
        public int PixelHeight { get { return Pixels.Height; } }
        public PixelFormat Format { get { return new PixelFormat(Pixels.PixelFormat); } }

        // Nothing here changes after it is made, so freezing has nothing left to do.
        public void Freeze() { }

        public void CopyPixels(Int32Rect r, Array pixels, int stride, int offset)
        {
            int row = r.Width * Gdi.Image.GetPixelFormatSize(Pixels.PixelFormat) / 8;
            var d = Pixels.LockBits(new Gdi.Rectangle(r.X, r.Y, r.Width, r.Height), Gdi.Imaging.ImageLockMode.ReadOnly, Pixels.PixelFormat);
            try
            {
                for (int y = 0; y < r.Height; y++)
                    Marshal.Copy(IntPtr.Add(d.Scan0, y * d.Stride), (byte[])pixels, offset + y * stride, row);
            }
            finally { Pixels.UnlockBits(d); }
        }

        internal static Gdi.Bitmap Decode(Stream s)
        {
            using (var img = Gdi.Image.FromStream(s))
                return new Gdi.Bitmap(img);
        }
    }

    public sealed class BitmapFrame : BitmapSource
    {
        readonly byte[] file;
        internal BitmapFrame(byte[] bytes) { file = bytes; Pixels = Decode(new MemoryStream(bytes, false)); }

        public override ImageMetadata Metadata
        {
            get { return new BitmapMetadata(ImageMetadataReader.ReadMetadata(new MemoryStream(file, false))); }
        }
    }

    public abstract class BitmapDecoder
    {
        public ReadOnlyCollection<BitmapFrame> Frames { get; private set; }

        // Only the first frame is decoded: it is the one shown.
        public static BitmapDecoder Create(Stream s, BitmapCreateOptions createOptions, BitmapCacheOption cacheOption)
        {
            var copy = new MemoryStream();
            s.CopyTo(copy);
            return new FileDecoder { Frames = new ReadOnlyCollection<BitmapFrame>(new[] { new BitmapFrame(copy.ToArray()) }) };
        }

        sealed class FileDecoder : BitmapDecoder { }
    }

    // Answers the Exif queries of WIC's query language, "/app1/ifd/{ushort=274}" or
    // "/ifd/exif/{ushort=36867}": the tag number is the last part, and "/exif/" names the Exif
    // sub-IFD rather than IFD0. Numbers come back as ushort and text as string.
    public sealed class BitmapMetadata : ImageMetadata
    {
        readonly IReadOnlyList<MetadataExtractor.Directory> dirs;
        internal BitmapMetadata(IReadOnlyList<MetadataExtractor.Directory> directories) { dirs = directories; }

        public object GetQuery(string query)
        {
            int open = query.LastIndexOf('='), close = query.LastIndexOf('}');
            int tag = int.Parse(query.Substring(open + 1, close - open - 1));
            MetadataExtractor.Directory dir = query.Contains("/exif/")
                ? (MetadataExtractor.Directory)dirs.OfType<ExifSubIfdDirectory>().FirstOrDefault()
                : dirs.OfType<ExifIfd0Directory>().FirstOrDefault();
            if (dir == null || !dir.ContainsTag(tag)) return null;
            object v = dir.GetObject(tag);
            int n;
            if (v is StringValue || v is string) return dir.GetString(tag);
            return dir.TryGetInt32(tag, out n) ? (object)(ushort)n : null;
        }
    }

    public sealed class BitmapImage : BitmapSource
    {
        public BitmapCacheOption CacheOption { get; set; }
        public BitmapCreateOptions CreateOptions { get; set; }
        public int DecodePixelWidth { get; set; }
        public int DecodePixelHeight { get; set; }
        public Stream StreamSource { get; set; }

        public void BeginInit() { }

        // Decodes the stream, scaled to the decode size asked for; with only one side given
        // the other keeps the picture's shape.
        public void EndInit()
        {
            var img = Decode(StreamSource);
            int w = DecodePixelWidth, h = DecodePixelHeight;
            if (w <= 0 && h <= 0) { Pixels = img; return; }
            if (w <= 0) w = Math.Max(1, (int)Math.Round((double)img.Width * h / img.Height));
            if (h <= 0) h = Math.Max(1, (int)Math.Round((double)img.Height * w / img.Width));
            Pixels = new Gdi.Bitmap(w, h, GdiFormat.Format32bppPArgb);
            using (img)
            using (var g = Gdi.Graphics.FromImage(Pixels))
            {
                g.InterpolationMode = Gdi.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = Gdi.Drawing2D.PixelOffsetMode.HighQuality;
                g.CompositingMode = Gdi.Drawing2D.CompositingMode.SourceCopy;
                g.DrawImage(img, new Gdi.Rectangle(0, 0, w, h), 0, 0, img.Width, img.Height, Gdi.GraphicsUnit.Pixel);
            }
        }
    }

    // The source turned by the transform's matrix, moved back to start at (0, 0). Each pixel
    // is taken from the source pixel the inverse matrix leads to.
    public sealed class TransformedBitmap : BitmapSource
    {
        public TransformedBitmap(BitmapSource source, Transform transform)
        {
            double[] m = transform.Matrix;
            int sw = source.PixelWidth, sh = source.PixelHeight;
            double[] xs = { 0, sw * m[0], sh * m[2], sw * m[0] + sh * m[2] };
            double[] ys = { 0, sw * m[1], sh * m[3], sw * m[1] + sh * m[3] };
            double left = xs.Min(), top = ys.Min(), det = m[0] * m[3] - m[1] * m[2];
            int w = (int)Math.Round(xs.Max() - left), h = (int)Math.Round(ys.Max() - top);
            var src = new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);
            var from = new byte[sw * sh * 4];
            var to = new byte[w * h * 4];
            src.CopyPixels(new Int32Rect(0, 0, sw, sh), from, sw * 4, 0);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    double px = x + 0.5 + left, py = y + 0.5 + top;
                    int sx = (int)Math.Floor((px * m[3] - py * m[2]) / det);
                    int sy = (int)Math.Floor((py * m[0] - px * m[1]) / det);
                    if (sx >= 0 && sy >= 0 && sx < sw && sy < sh)
                        Buffer.BlockCopy(from, (sy * sw + sx) * 4, to, (y * w + x) * 4, 4);
                }
            Pixels = new Gdi.Bitmap(w, h, GdiFormat.Format32bppPArgb);
            var d = Pixels.LockBits(new Gdi.Rectangle(0, 0, w, h), Gdi.Imaging.ImageLockMode.WriteOnly, GdiFormat.Format32bppPArgb);
            try
            {
                for (int y = 0; y < h; y++) Marshal.Copy(to, y * w * 4, IntPtr.Add(d.Scan0, y * d.Stride), w * 4);
            }
            finally { Pixels.UnlockBits(d); }
        }
    }

    public sealed class FormatConvertedBitmap : BitmapSource
    {
        public FormatConvertedBitmap(BitmapSource source, PixelFormat format, BitmapPalette palette, double alphaThreshold)
        {
            Pixels = source.Pixels.Clone(new Gdi.Rectangle(0, 0, source.PixelWidth, source.PixelHeight), format.Gdi);
        }
    }
}
