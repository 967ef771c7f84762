using System.Drawing;
using System.Drawing.Drawing2D;

namespace NorreTix {
	// One photo and the rectangle it takes on screen.
	class Tile {
		public Rectangle Rect;
		public PhotoMeta Photo;
		public Tile(Rectangle r, PhotoMeta p) { Rect = r; Photo = p; }
	}
}
