using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace NorreTix {
  // One photo in a frame: where it is drawn, and its textures.
  // Pixels waiting to be made into textures sit beside the ones already on the GPU.
  class FramePhoto {
    public Rectangle Rect;
    public SlideInfo Info;
    public Pixels Image;
    public IntPtr Tex;
    public int TexW, TexH;
    public Pixels Caption;
    public Rectangle CaptionRect;
    public IntPtr CaptionTex;

    /// <summary>
    /// True once both the photo and its caption have been handed to the GPU; a null pixel buffer
    /// means uploaded or never there.
    /// </summary>
    public bool Uploaded { get { return Image == null && Caption == null; } }

    // Uploads this photo's next waiting piece to the GPU.
    public void UploadNext(Surface s) {
      if (Image != null) {
        Tex = s.CreateBitmap(Image.Data, Image.W, Image.H);
        TexW = Image.W; TexH = Image.H;
        Image = null;
        return;
      }
      if (Caption != null) {
        CaptionTex = s.CreateBitmap(Caption.Data, Caption.W, Caption.H);
        Caption = null;
      }
    }

    public void ReleaseTextures() {
      Surface.Release(ref Tex);
      Surface.Release(ref CaptionTex);
    }

    // Ken Burns zoom and drift: the zoom never drops below 1, so the cropped
    // part always stays inside the photo.
    public float Z0 = 1f, Z1 = 1f, X0 = .5f, Y0 = .5f, X1 = .5f, Y1 = .5f;

    // Draws the photo (cropped to its cell) and its caption at moment p (0..1).
    public void Draw(Surface s, float p) {
      if (Tex != IntPtr.Zero) {
        // Clamping zoom to 1 keeps the crop no larger than the texture; at z 2 on a 4000 px wide
        // texture the crop is 2000 px.
        float z = Z0 + (Z1 - Z0) * p; if (z < 1) z = 1;
        float cw = TexW / z, ch = TexH / z;
        // The offset is the free slack times a 0..1 position; with 2000 px slack and position 0.5
        // the crop starts at 1000 px.
        float ox = (TexW - cw) * (X0 + (X1 - X0) * p), oy = (TexH - ch) * (Y0 + (Y1 - Y0) * p);
        s.Draw(Tex, new RectF4(Rect.Left, Rect.Top, Rect.Right, Rect.Bottom), new RectF4(ox, oy, ox + cw, oy + ch));
      }
      if (CaptionTex != IntPtr.Zero)
        s.Draw(CaptionTex, new RectF4(CaptionRect.Left, CaptionRect.Top, CaptionRect.Right, CaptionRect.Bottom), new RectF4(0, 0, CaptionRect.Width, CaptionRect.Height));
    }
  }

  // One slide: the photos arranged on it, and the moment
  // (milliseconds into the show) it appears.
  class Frame {
    public List<FramePhoto> Photos = new List<FramePhoto>();
    public double StartMs;

    public bool Uploaded {
      get { foreach (FramePhoto p in Photos) if (!p.Uploaded) return false; return true; }
    }

    public void UploadNext(Surface s) {
      // Uploads the first unfinished photo only, so the frame fills in one piece per call.
      foreach (FramePhoto p in Photos) if (!p.Uploaded) { p.UploadNext(s); return; }
    }

    public void ReleaseTextures() { foreach (FramePhoto p in Photos) p.ReleaseTextures(); }

    public void Draw(Surface s, float p) { foreach (FramePhoto f in Photos) f.Draw(s, p); }

    // The photo drawn at a point (so a click can show it), or null.
    public FramePhoto HitTest(Point pt) { foreach (FramePhoto f in Photos) if (f.Rect.Contains(pt)) return f; return null; }

    // Draws the frame's photos and captions onto a black bitmap of the given size.
    public Bitmap Compose(Size size) {
      Bitmap frame = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppPArgb);
      using (Graphics g = Graphics.FromImage(frame)) {
        g.Clear(Color.Black);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        foreach (FramePhoto f in Photos) {
          // Compose reads the pixel buffers, so it only works before those are uploaded and set to
          // null.
          using (Bitmap bmp = PhotoDecoder.ToBitmap(f.Image)) g.DrawImage(bmp, f.Rect);
          if (f.Caption != null)
            using (Bitmap cap = PhotoDecoder.ToBitmap(f.Caption)) g.DrawImageUnscaled(cap, f.CaptionRect.X, f.CaptionRect.Y);
        }
      }
      return frame;
    }
  }
}
