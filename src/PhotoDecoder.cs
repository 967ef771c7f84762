using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media.Imaging;

namespace NorreTix
{
  // Reads picture headers and decodes pictures with WIC. Files are checked by
  // their bytes before WIC sees them: unknown formats, oversized files,
  // oversized images, absurd aspect ratios and images with too many frames are
  // refused. A decode that fails leaves null for that photo.
  static class PhotoDecoder
  {
    // Header-only reads: no pixels, no colour profile.
    private const BitmapCreateOptions HeaderOnly = BitmapCreateOptions.PreservePixelFormat
        | BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile;

    // Size limits; JPEG may be larger than the other formats.
    private const long MaxFile = 200L * 1024 * 1024, MaxOtherFile = 100L * 1024 * 1024;
    private const long MaxPixels = 250000000L, MaxOtherPixels = 120000000L;
    private const int MaxFrames = 300;

    private enum Kind { No, Jpeg, Other }


    // Read-only, sharing read, write and delete, so a program that writes or
    // replaces the file while the slideshow runs is not blocked.
    private static FileStream Open(string path)
    {
      // The 64 KiB buffer lets header reads need few system calls.
      return new FileStream(path, FileMode.Open, FileAccess.Read,
                            FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 16);
    }


    public static PhotoMeta ReadMeta(string path)
    {
      // Any failure, including a decoder exception, counts as an unreadable photo.
      try { using (var fs = Open(path)) return ReadMeta(fs, path); }
      catch { return null; }
    }


    // Tells the format from the bytes, so a file's extension is never trusted.
    // No when the file is not a picture that may be decoded.
    private static Kind Sniff(Stream s)
    {
      var h = new byte[16];
      s.Position = 0;
      var got = s.Read(h, 0, 16);
      s.Position = 0;
      // A file too short to hold a full signature is refused rather than guessed at.
      if (got < 16 || s.Length > MaxFile) return Kind.No;
      // Only JPEG is let up to the larger file limit.
      if (h[0] == 0xFF && h[1] == 0xD8 && h[2] == 0xFF) return Kind.Jpeg;
      if (s.Length > MaxOtherFile) return Kind.No;        // nothing else is this big
      var isPng = h[0] == 0x89 && Encoding.ASCII.GetString(h, 1, 3) == "PNG";
      var isBmp = h[0] == 'B' && h[1] == 'M';
      var isRiff = Encoding.ASCII.GetString(h, 0, 4) == "RIFF" && Encoding.ASCII.GetString(h, 8, 4) == "WEBP";
      var isMaybeReadable = Encoding.ASCII.GetString(h, 4, 4) == "ftyp";
      var isGif = Encoding.ASCII.GetString(h, 0, 4) == "GIF8";
      var isLittleTiff = h[0] == 'I' && h[1] == 'I' && h[2] == 42;
      var isBigTiff = h[0] == 'M' && h[1] == 'M' && h[3] == 42;
      if (isPng || isBmp || isRiff || isMaybeReadable) return Kind.Other;
      // Animated GIFs and multi-page TIFFs are counted first, so WIC never sees a file with
      // hundreds of frames.
      if (isGif) return GifFrames(s) <= MaxFrames ? Kind.Other : Kind.No;
      if (isLittleTiff || isBigTiff) return TiffPages(s, isLittleTiff) <= MaxFrames ? Kind.Other : Kind.No;
      return Kind.No;                                     // anything else is never decoded
    }

    // Frames in an animated GIF, counted from its blocks rather than by WIC.
    // Structural only, never touches the image data.
    private static int GifFrames(Stream s)
    {
      var r = new BinaryReader(s);
      var n = 0;
      try
      {
        s.Position = 10;                                   // past the signature and the screen size
        var flags = r.ReadByte();
        // A colour table holds 3 * 2^(size+1) bytes; in C# + binds tighter than <<, so this is 3
        // << (size + 1).
        s.Position = 13 + ((flags & 0x80) != 0 ? 3 << (flags & 7) + 1 : 0);   // past background and ratio bytes,
        // The count stops just past MaxFrames, which is enough to refuse the file, so a long file
        // is not read to its end.
        while (s.Position < s.Length && n <= MaxFrames)                          // then the global colour table
        {
          switch (r.ReadByte())
          {
            case 0x3B:                                    // trailer
              return n;
            case 0x21:                                    // extension: a kind byte, then sub-blocks
              // Skips the kind byte; the sub-blocks after it are skipped below.
              s.Position += 1;
              break;
            case 0x2C:                                    // image: left, top, size, flags, then its own colour table
              n++;
              // Left, top, width and height, two bytes each.
              s.Position += 8;
              flags = r.ReadByte();
              s.Position += (flags & 0x80) != 0 ? 3 << (flags & 7) + 1 : 0;
              s.Position += 1;                           // the LZW minimum code size
              break;
            default:
              return n;                                  // not a GIF block
          }
          byte len;                                      // sub-blocks end with a zero-length one
          while ((len = r.ReadByte()) != 0) s.Position += len;
        }
      }
      catch (EndOfStreamException) { }
      finally { s.Position = 0; }
      // A truncated file returns the frames counted so far.
      return n;
    }

    // Pages in a TIFF: every page is its own set of tags, chained from the
    // header by their offsets. No pixels are read.
    private static int TiffPages(Stream s, bool little)
    {
      var n = 0;
      try
      {
        // The page count caps the walk, so a chain of offsets that loops back cannot run forever.
        for (var ifd = Number(s, 4, 4, little); ifd > 0 && ifd < s.Length && n <= MaxFrames; n++)
          ifd = Number(s, ifd + 2 + 12 * Number(s, ifd, 2, little), 4, little);
      }
      catch (EndOfStreamException) { }
      finally { s.Position = 0; }
      return n;
    }

    // An unsigned number in either byte order.
    private static long Number(Stream s, long at, int bytes, bool little)
    {
      s.Position = at;
      long n = 0;
      for (var i = 0; i < bytes; i++)
      {
        var b = s.ReadByte();
        if (b < 0) throw new EndOfStreamException();
        // Little-endian puts byte i at 8 * i bits; big-endian shifts in from the bottom.
        n = little ? n + ((long)b << 8 * i) : n * 256 + b;
      }
      return n;
    }


    // True when the file cannot be opened and read. A byte is read so a lazy
    // provider really answers.
    public static bool Unreachable(string path)
    {
      // A file that opens but cannot be read also counts as unreachable.
      try { using (var fs = Open(path)) fs.ReadByte(); return false; }
      catch { return true; }
    }

    private static PhotoMeta ReadMeta(Stream fs, string path)
    {
      var kind = Sniff(fs);
      if (kind == Kind.No) return null;
      // Sniff has put the stream back at zero before WIC reads it.
      var dec = BitmapDecoder.Create(fs, HeaderOnly, BitmapCacheOption.None);
      var f = dec.Frames[0];
      var m = new PhotoMeta { Path = path, Width = f.PixelWidth, Height = f.PixelHeight };
      if (m.Width < 1 || m.Height < 1) return null;
      if ((long)m.Width * m.Height > (kind == Kind.Jpeg ? MaxPixels : MaxOtherPixels)) return null;
      // Aspect beyond 40:1 is refused; integer division means 40.9:1 still passes.
      if ((long)Math.Max(m.Width, m.Height) / Math.Min(m.Width, m.Height) > 40) return null;
      BitmapMetadata md = null;
      // A metadata read that throws leaves the photo without orientation or date.
      try { md = f.Metadata as BitmapMetadata; } catch { }
      if (md != null)
      {
        // Exif orientation, 1 to 8.
        var o = Query(md, "/app1/ifd/{ushort=274}") ?? Query(md, "/ifd/{ushort=274}");
        if (o is ushort && (ushort)o >= 1 && (ushort)o <= 8) m.Orientation = (ushort)o;
        // Taken stays null when no Exif date can be parsed.
        m.Taken = ReadDate(md);
      }
      // 5 to 8 turn the picture a quarter: width and height swap.
      if (m.Orientation >= 5) { var w = m.Width; m.Width = m.Height; m.Height = w; }
      return m;
    }

    private static object Query(BitmapMetadata md, string q)
    {
      try { return md.GetQuery(q); } catch { return null; }
    }

    // When the photo was taken: the Exif original date, else the digitized
    // date, else the date the file was written.
    private static DateTime? ReadDate(BitmapMetadata md)
    {
      // Original date first, then digitized, then the date written; each at the JPEG and TIFF
      // path.
      var fields = new[] { "/app1/ifd/exif/{ushort=36867}", "/ifd/exif/{ushort=36867}",
                           "/app1/ifd/exif/{ushort=36868}", "/ifd/exif/{ushort=36868}",
                           "/app1/ifd/{ushort=306}", "/ifd/{ushort=306}" };
      foreach (var q in fields)
        if (Query(md, q) is string s && DateTime.TryParseExact(s.Trim('\0', ' '),
              "yyyy:MM:dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture,
              System.Globalization.DateTimeStyles.None, out var t)) return t;
      return null;
    }


    // The whole file is read into memory and decoded from that copy, so the
    // file is released at once. Returns the picture scaled to cover
    // needW x needH, and the photo's header as read now.
    public static Pixels DecodeCover(string path, int needW, int needH, out PhotoMeta fresh)
    {
      fresh = null;
      try
      {
        if (new FileInfo(path).Length > MaxFile) return null;
        var file = File.ReadAllBytes(path);
        // The header is read again from the bytes about to be decoded, so a file changed since the
        // scan is not drawn with old sizes.
        using (var ms = new MemoryStream(file, false)) fresh = ReadMeta(ms, path);
        if (fresh == null) return null;
        // A failed decode is tried once more without the colour profile; running out of memory is
        // not retried.
        try { return DecodeCover(file, fresh, needW, needH, BitmapCreateOptions.None); }
        catch (OutOfMemoryException) { return null; }
        catch { return DecodeCover(file, fresh, needW, needH, BitmapCreateOptions.IgnoreColorProfile); }
      }
      catch { return null; }
    }

    private static Pixels DecodeCover(byte[] file, PhotoMeta m, int needW, int needH,
                                      BitmapCreateOptions opt)
    {
      // The scale at which the photo covers the tile; the codec decodes down
      // to that size, never up.
      var cover = Math.Max((double)needW / m.Width, (double)needH / m.Height);
      var sw = m.Width * cover;
      var sh = m.Height * cover;
      var dec = new BitmapImage();
      dec.BeginInit();
      dec.CacheOption = BitmapCacheOption.OnLoad;
      dec.CreateOptions = opt;
      // Only downscaling goes to the codec; enlargement is left to Enlarge.
      if (cover < 1)    // the decode size is in the file's own orientation
      {
        var port = m.Orientation >= 5;
        dec.DecodePixelWidth = Math.Max(1, (int)Math.Ceiling(port ? sh : sw));
        // For orientations 5 to 8 the file stores width and height swapped, so the target is
        // swapped back.
        dec.DecodePixelHeight = Math.Max(1, (int)Math.Ceiling(port ? sw : sh));
      }
      // OnLoad reads every pixel in EndInit, so the stream can be disposed right after.
      using (var ms = new MemoryStream(file, false)) { dec.StreamSource = ms; dec.EndInit(); }
      // Frozen, the bitmap can be used on another thread.
      dec.Freeze();
      BitmapSource frame = dec;
      var turn = OrientationTransform(m.Orientation);
      if (turn != null) frame = new TransformedBitmap(frame, turn);
      if (frame.Format != System.Windows.Media.PixelFormats.Pbgra32)
        frame = new FormatConvertedBitmap(frame, System.Windows.Media.PixelFormats.Pbgra32, null, 0);
      var FW = frame.PixelWidth;
      var FH = frame.PixelHeight;
      // The part of the decoded frame that maps to the tile, never larger than the frame.
      var dw = Math.Max(1, Math.Min(FW, (int)Math.Round(needW * FW / sw)));
      var dh = Math.Max(1, Math.Min(FH, (int)Math.Round(needH * FH / sh)));
      var p = new Pixels { W = dw, H = dh, Data = new byte[dw * dh * 4] };
      // Cut to the tile's shape: centred across, from the top down.
      frame.CopyPixels(new System.Windows.Int32Rect((FW - dw) / 2, 0, dw, dh), p.Data, dw * 4, 0);
      // Pictures smaller than the tile by more than 15% are enlarged here.
      if (cover > 1.15) p = Enlarge(p, needW, needH);
      return p;
    }

    // The transform that turns the decoded pixels upright for each Exif
    // orientation; 1 is no transform at all.
    private static System.Windows.Media.Transform OrientationTransform(int o)
    {
      switch (o)
      {
        case 2: return new System.Windows.Media.MatrixTransform(-1, 0, 0, 1, 0, 0);
        case 3: return new System.Windows.Media.MatrixTransform(-1, 0, 0, -1, 0, 0);
        case 4: return new System.Windows.Media.MatrixTransform(1, 0, 0, -1, 0, 0);
        // 5 to 8 swap the axes; with the flips the picture ends upright after a quarter turn.
        case 5: return new System.Windows.Media.MatrixTransform(0, 1, 1, 0, 0, 0);
        case 6: return new System.Windows.Media.MatrixTransform(0, 1, -1, 0, 0, 0);
        case 7: return new System.Windows.Media.MatrixTransform(0, -1, -1, 0, 0, 0);
        case 8: return new System.Windows.Media.MatrixTransform(0, -1, 1, 0, 0, 0);
        default: return null;
      }
    }

    // High-quality bicubic enlargement with GDI+.
    private static Pixels Enlarge(Pixels p, int w, int h)
    {
      using (var src = ToBitmap(p))
      using (var dst = new Bitmap(w, h, PixelFormat.Format32bppPArgb))
      {
        using (var g = Graphics.FromImage(dst))
        using (var wrap = new ImageAttributes())
        {
          // Mirrored edges keep bicubic sampling from drawing dark fringes at the border.
          wrap.SetWrapMode(WrapMode.TileFlipXY);
          g.InterpolationMode = InterpolationMode.HighQualityBicubic;
          g.PixelOffsetMode = PixelOffsetMode.HighQuality;
          // Copying, not blending, keeps the premultiplied alpha as it was.
          g.CompositingMode = CompositingMode.SourceCopy;
          g.DrawImage(src, new Rectangle(0, 0, w, h), 0, 0, p.W, p.H,
                      GraphicsUnit.Pixel, wrap);
        }
        return FromBitmap(dst);
      }
    }


    // Copies between Pixels and a premultiplied 32-bit GDI+ bitmap, row by row.
    public static Bitmap ToBitmap(Pixels p)
    {
      var b = new Bitmap(p.W, p.H, PixelFormat.Format32bppPArgb);
      var d = b.LockBits(new Rectangle(0, 0, p.W, p.H), ImageLockMode.WriteOnly, b.PixelFormat);
      try
      {
        for (var y = 0; y < p.H; y++)
          Marshal.Copy(p.Data, y * p.W * 4, IntPtr.Add(d.Scan0, y * d.Stride), p.W * 4);
      }
      finally { b.UnlockBits(d); }
      return b;
    }

    public static Pixels FromBitmap(Bitmap b)
    {
      var p = new Pixels { W = b.Width, H = b.Height, Data = new byte[b.Width * b.Height * 4] };
      var d = b.LockBits(new Rectangle(0, 0, p.W, p.H), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
      try
      {
        for (var y = 0; y < p.H; y++)
          Marshal.Copy(IntPtr.Add(d.Scan0, y * d.Stride), p.Data, y * p.W * 4, p.W * 4);
      }
      finally { b.UnlockBits(d); }
      return p;
    }
  }
}
