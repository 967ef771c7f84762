using System;

namespace NorreTix
{
  // What is known about a photo without decoding its pixels; Width and Height
  // are as shown, after the orientation is applied.
  class PhotoMeta
  {
    public string Path;
    public int Width;
    public int Height;
    public DateTime? Taken;

    public double Aspect
    {
      // A zero height counts as one so the aspect never divides by zero.
      get { return (double)Width / Math.Max(1, Height); }
    }

    /// <summary>
    /// Exif orientation, 1 to 8; 1 means upright.
    /// </summary>
    public int Orientation = 1;
  }
}
