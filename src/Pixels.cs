namespace NorreTix
{
  // A decoded picture: premultiplied BGRA, four bytes a pixel, rows packed.
  class Pixels
  {
    /// <summary>
    /// Always W * H * 4 bytes, with no padding between rows.
    /// </summary>
    public byte[] Data;
    public int W;
    public int H;
  }
}
