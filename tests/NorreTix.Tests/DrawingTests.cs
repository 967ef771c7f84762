/*
 * Tests for how captions, the trial badge and decoded photos are drawn. They call Program's text
 * drawing, DevModes.Render and PhotoDecoder directly on pictures built in memory by Helpers, and
 * check the results by position, size and pixel colour. The photos are written to fresh temporary
 * folders.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace NorreTix.Tests
{
    public class DrawingTests
    {
        /// <summary>
        /// A 640x480 tile at (100, 50) with a name, a folder and a date, so every caption line has
        /// text.
        /// </summary>
        static FramePhoto Photo()
        {
            return new FramePhoto
            {
                Rect = new Rectangle(100, 50, 640, 480),
                Info = new SlideInfo { FileName = "IMG_0001.jpg", Folder = "/photos/holiday", Taken = new DateTime(2021, 7, 4), FromExif = true }
            };
        }

        [Fact]
        public void CaptionsLieInsideTheirTileAtTheChosenPlace()
        {
            Settings s = new Settings();
            // The array has seven entries so it can be indexed by position 1 to 6, leaving entry 0
            // unused.
            Rectangle[] at = new Rectangle[7];
            for (int pos = 1; pos <= 6; pos++)
            {
                FramePhoto f = Photo();
                s.CaptionPos = pos;
                Program.MakeCaption(f, s);
                Assert.True(f.Rect.Contains(f.CaptionRect));
                // The caption's pixels are 4 bytes each, and its rectangle must match its pixel
                // size exactly.
                Assert.Equal(f.CaptionRect.Size, new Size(f.Caption.W, f.Caption.H));
                Assert.Equal(f.Caption.W * f.Caption.H * 4, f.Caption.Data.Length);
                at[pos] = f.CaptionRect;
            }
            // Positions 1 to 3 form the top row and 4 to 6 the bottom row, so each top caption
            // lies above the one below it.
            Assert.True(at[1].Bottom < at[4].Top && at[3].Bottom < at[6].Top);
            // Within a row, (pos - 1) % 3 gives left, centre and right, so the captions step from
            // left to right.
            Assert.True(at[1].Right < at[3].Left && at[4].Left < at[5].Left && at[5].Right < at[6].Right);

            FramePhoto small = Photo();
            // The margin here is min(60, 30) / 40 = 0, and the text is wider than the tile, so
            // TextPanel has to cut the caption to fit.
            small.Rect = new Rectangle(0, 0, 60, 30);
            s.CaptionPos = 6;
            Program.MakeCaption(small, s);
            Assert.True(small.Rect.Contains(small.CaptionRect));
        }

        [Fact]
        public void NoCaptionWhenOffOrEveryLineIsOff()
        {
            FramePhoto f = Photo();
            // With CaptionPos 0, MakeCaption returns before it draws anything, so Caption stays
            // null.
            Program.MakeCaption(f, new Settings { CaptionPos = 0 });
            Assert.Null(f.Caption);
            // With every line switched off, no lines are gathered and MakeCaption returns before
            // it sets Caption.
            Program.MakeCaption(f, new Settings { ShowName = false, ShowPath = false, ShowDate = false });
            Assert.Null(f.Caption);
        }

        [Fact]
        public void BadgeLiesOnTheScreenAwayFromTheCaptions()
        {
            // On a 720-pixel screen the margin and the font are both 720 / 20 = 36.
            Rectangle screen = new Rectangle(0, 0, 1280, 720), r;
            foreach (int pos in new[] { 1, 4 })
                using (Bitmap b = Program.BadgeBitmap(screen, pos, Program.WatermarkOver, out r))
                {
                    Assert.True(screen.Contains(r));
                    Assert.Equal(r.Size, b.Size);
                    // A caption at position 1 is at the top, so the badge goes below the middle; a
                    // caption at position 4 is at the bottom, so the badge goes above it.
                    Assert.Equal(pos == 1, r.Top > screen.Height / 2);
                }
        }

        /// <summary>
        /// The summed channel difference allows for JPEG error around solid colours.
        /// </summary>
        static bool Near(Color c, Color want) { return Math.Abs(c.R - want.R) + Math.Abs(c.G - want.G) + Math.Abs(c.B - want.B) < 60; }

        [Fact]
        public void RenderDrawsEveryPhotoInItsTile()
        {
            string dir = Helpers.TempDir();
            File.WriteAllBytes(Path.Combine(dir, "1.jpg"), Helpers.Solid(300, 400, Color.Red, ImageFormat.Jpeg));
            File.WriteAllBytes(Path.Combine(dir, "2.png"), Helpers.Solid(500, 300, Color.Lime, ImageFormat.Png));
            File.WriteAllBytes(Path.Combine(dir, "3.jpg"), Helpers.Solid(400, 400, Color.Blue, ImageFormat.Jpeg));
            File.WriteAllText(Path.Combine(dir, "4.jpg"), "not a picture at all, only text");
            string png = Path.Combine(dir, "out", "frame.png");
            // With shuffle off, the test expects the three readable photos in name order across
            // three tiles, and the text file to be left out.
            Assert.Equal(0, DevModes.Render(new[] { "/render", dir, png, "900", "300", "collage", "photos=3", "fit=crop", "caption=0", "shuffle=0" }));
            using (Bitmap b = new Bitmap(png))
            {
                Assert.Equal(new Size(900, 300), b.Size);
                Assert.True(Near(b.GetPixel(100, 150), Color.Red));
                Assert.True(Near(b.GetPixel(450, 150), Color.Lime));
                Assert.True(Near(b.GetPixel(800, 150), Color.Blue));
            }
            // A path that holds only an unreadable file must give exit code 3.
            Assert.Equal(3, DevModes.Render(new[] { "/render", Path.Combine(dir, "4.jpg"), png, "900", "300" }));
        }

        [Fact]
        public void DecoderTurnsPhotosUprightAndReadsTheDateTaken()
        {
            // Left half red, right half blue; orientation 6 means turn a quarter clockwise.
            byte[] jpeg = Helpers.Picture(80, 40, ImageFormat.Jpeg, g => { g.Clear(Color.Blue); g.FillRectangle(Brushes.Red, 0, 0, 40, 40); });
            string path = Path.Combine(Helpers.TempDir(), "turned.jpg");
            File.WriteAllBytes(path, Helpers.WithExif(jpeg, 6, "2021:07:04 10:30:00"));
            PhotoMeta m = PhotoDecoder.ReadMeta(path);
            // ReadMeta reports the upright size: the 80x40 picture turned a quarter gives 40x80.
            Assert.Equal(new object[] { 40, 80, 6, new DateTime(2021, 7, 4, 10, 30, 0) }, new object[] { m.Width, m.Height, m.Orientation, m.Taken });
            PhotoMeta fresh;
            Pixels p = PhotoDecoder.DecodeCover(path, 40, 80, out fresh);
            using (Bitmap b = PhotoDecoder.ToBitmap(p))
            {
                Assert.Equal(new Size(40, 80), b.Size);
                // After the turn, the red left half is at the top and the blue right half is at
                // the bottom.
                Assert.True(Near(b.GetPixel(20, 10), Color.Red));
                Assert.True(Near(b.GetPixel(20, 70), Color.Blue));
            }
        }

        // A GIF of the given number of 1x1 frames.
        static byte[] Gif(int frames)
        {
            MemoryStream s = new MemoryStream();
            s.Write(new byte[] { (byte)'G', (byte)'I', (byte)'F', (byte)'8', (byte)'9', (byte)'a', 1, 0, 1, 0, 0x80, 0, 0, 0, 0, 0, 255, 255, 255 }, 0, 19);
            for (int i = 0; i < frames; i++)
                s.Write(new byte[] { 0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0, 2, 2, 0x4C, 0x01, 0 }, 0, 15);
            s.WriteByte(0x3B);
            return s.ToArray();
        }

        [Fact]
        public void DecoderRefusesWhatIsNotAPhotoItMayOpen()
        {
            string dir = Helpers.TempDir();
            Func<string, byte[], PhotoMeta> meta = (name, bytes) => { File.WriteAllBytes(Path.Combine(dir, name), bytes); return PhotoDecoder.ReadMeta(Path.Combine(dir, name)); };
            // The frame limit lies between 2 and 301 frames.
            Assert.NotNull(meta("few.gif", Gif(2)));
            Assert.Null(meta("many.gif", Gif(301)));
            Assert.Null(meta("unknown.jpg", Enumerable.Repeat((byte)7, 64).ToArray()));
            Assert.Null(meta("short.png", new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }));
            // A picture 820 pixels wide and 20 high is refused because of its shape, even though
            // it decodes.
            Assert.Null(meta("thin.png", Helpers.Solid(820, 20, Color.Red, ImageFormat.Png)));
            // A missing file gives null rather than an exception.
            Assert.Null(PhotoDecoder.ReadMeta(Path.Combine(dir, "missing.jpg")));
        }
    }
}
