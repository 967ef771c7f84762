using System;
using System.Collections.Generic;
using System.Drawing;

namespace NorreTix
{
  // Aspect-preserving tilings of a screen.
  static class PhotoLayout
  {
    // Aspect of a photo in the layout's own frame (taller screens turn it over),
    // clamped so an image with an absurd ratio cannot leave a sliver to look at.
    static double A(PhotoMeta p, bool wide)
    {
      // Without the flip on tall screens the long-side arithmetic in Fill and Whole would use the
      // wrong axis: a 3:2 photo on a portrait screen counts as 0.667.
      var a = wide ? p.Aspect : 1.0 / p.Aspect;
      // The clamp also keeps 1/A finite, so GroupA and Fill never divide by zero or infinity.
      return a < 0.1 ? 0.1 : (a > 10.0 ? 10.0 : a);
    }


    // Combined aspect of a group stacked across the screen's short side:
    // the reciprocals of the aspects add.
    static double GroupA(List<PhotoMeta> g, bool wide)
    {
      double inv = 0;
      foreach (var p in g) inv += 1.0 / A(p, wide);
      // Two 3:2 photos stacked give 1 / (1/1.5 + 1/1.5) = 0.75.
      return 1.0 / inv;
    }


    // One photo within the screen, centred, picture never cut, every pixel shown.
    public static List<Tile> Single(PhotoMeta p, Size screen)
    {
      // The smaller of the two scale factors is the one that fits; 4000x3000 on 1920x1080 gives
      // 0.36, so the tile is 1440x1080.
      double f = Math.Min((double)screen.Width / p.Width, (double)screen.Height / p.Height);
      // Rounding can reach zero for a very thin photo; a tile is never narrower than one pixel.
      int w = Math.Max(1, (int)Math.Round(p.Width * f));
      int h = Math.Max(1, (int)Math.Round(p.Height * f));
      return new List<Tile>() { new Tile(new Rectangle((screen.Width - w) / 2, (screen.Height - h) / 2, w, h), p) };
    }


    /// <summary>
    /// Each photo becomes a mount of its own, side by side along the long side, and each is cut to
    /// whatever tile Fill gives it.
    /// </summary>
    public static List<Tile> Crop(List<PhotoMeta> photos, Size screen, int gap)
    {
      var groups = new List<List<PhotoMeta>>();
      foreach (var p in photos) groups.Add(new List<PhotoMeta> { p });
      return Fill(groups, screen, gap);
    }


    // Groups are laid out along the screen's long side, each taking a share in
    // proportion to its combined aspect; within a group the photos share the
    // short side in proportion to their own aspects. The last mount and the
    // last photo of each mount run to the screen's edge.
    static List<Tile> Fill(List<List<PhotoMeta>> groups, Size screen, int gap)
    {
      bool wide = screen.Width >= screen.Height;
      int L = wide ? screen.Width : screen.Height;
      int S = wide ? screen.Height : screen.Width;
      var tiles = new List<Tile>();
      double inv = 0;
      // Despite its name, inv here sums aspects, not reciprocals, because mounts sit end to end
      // along the long side.
      foreach (var g in groups) inv += GroupA(g, wide);
      // The space that belongs to photos must hold all of them: with many
      // mounts the gutters could otherwise eat the whole screen.
      var pL = Math.Max(groups.Count, L - (groups.Count - 1) * gap);
      double a = 0;
      for (int i = 0; i < groups.Count; i++)
      {
        // Both edges come from the running total rather than from a width added up piece by piece,
        // so rounding errors never pile up and neighbouring tiles meet exactly one gutter apart.
        int l0 = (int)Math.Round(a / inv * pL) + i * gap;
        a += GroupA(groups[i], wide);
        int l1 = (int)Math.Round(a / inv * pL) + i * gap;
        // The last mount takes whatever rounding left over, so the tiles always reach the far
        // edge.
        if (i == groups.Count - 1) l1 = L;
        // Each tile is at least one pixel long even when rounding makes the two edges meet.
        l1 = Math.Max(l0 + 1, l1);

        int n = groups[i].Count;
        double c = 0, invG = 0;
        foreach (var p in groups[i]) invG += 1.0 / A(p, wide);
        // The same rule on the short side: n pixels at least, for n photos and n - 1 gutters.
        var pS = Math.Max(n, S - (n - 1) * gap);
        for (int k = 0; k < n; k++)
        {
          int s0 = (int)Math.Round(c / invG * pS) + k * gap;
          c += 1.0 / A(groups[i][k], wide);
          int s1 = (int)Math.Round(c / invG * pS) + k * gap;
          if (k == n - 1) s1 = S;
          s1 = Math.Max(s0 + 1, s1);
          // Coordinates are worked out along the long and short sides and only turned back into x
          // and y here.
          var r = wide ? Rectangle.FromLTRB(l0, s0, l1, s1) : Rectangle.FromLTRB(s0, l0, s1, l1);
          tiles.Add(new Tile(r, groups[i][k]));
        }
      }
      return tiles;
    }


    // Every photo, whole, in one run along the screen's long side: the run is
    // scaled to the greatest height that fits, and centred on the screen.
    public static List<Tile> Whole(List<PhotoMeta> photos, Size screen, int gap)
    {
      bool wide = screen.Width >= screen.Height;
      int L = wide ? screen.Width : screen.Height;
      int S = wide ? screen.Height : screen.Width;
      double inv = 0;
      // Unlike Fill, photos sit end to end here, so their aspects add.
      foreach (var p in photos) inv += A(p, wide);
      // Every photo keeps its own aspect, so what the run needs is its length
      // with the gutters taken off the screen's length.
      double len = Math.Max(photos.Count, L - (photos.Count - 1) * gap);
      // The run's height is the lesser of the screen's short side and what the length allows;
      // three 1.5 photos on a 1920 run give 1920 / 4.5 = 426.7.
      double t = Math.Min(S, len / inv);
      int th = Math.Max(1, (int)Math.Round(t));
      // The span is measured back from the rounded height so the run is centred on what is
      // actually drawn.
      int span = (int)Math.Round(inv * t) + (photos.Count - 1) * gap;
      // When the run overflows, s is zero and the run starts at the edge rather than before it.
      int s = Math.Max(0, (L - span) / 2), o = (S - th) / 2;

      var tiles = new List<Tile>();
      double c = 0;
      for (int i = 0; i < photos.Count; i++)
      {
        int l0 = s + (int)Math.Round(c * t) + i * gap;
        c += A(photos[i], wide);
        // Like Fill, edges come from the running total, so tiles never overlap.
        int l1 = Math.Max(l0 + 1, s + (int)Math.Round(c * t) + i * gap);
        tiles.Add(new Tile(wide ? new Rectangle(l0, o, l1 - l0, th)
                               : new Rectangle(o, l0, th, l1 - l0), photos[i]));
      }
      return tiles;
    }


    // Several photos on one screen. Random designs are tried: a number of
    // photos near the wanted count is drawn from the pool (the first photo of
    // the pool is always among them), split into mounts of one, two or three,
    // and scored by how far the combined shape is from the screen's, with
    // small penalties for straying from the wanted count, for mounts of more
    // than one, for tiles that come out thin and for photos that would be
    // enlarged a lot. The best design is laid out with Fill, unless its shape
    // differs from the screen's by more than maxTrim.
    public static List<Tile> Together(List<PhotoMeta> pool, int wanted, Size screen,
                                      int gap, Random rng, double maxTrim)
    {
      // Callers must treat null as no design, both here and when no design came close enough.
      if (pool.Count == 0) return null;
      bool wide = screen.Width >= screen.Height;
      int L = wide ? screen.Width : screen.Height;
      int S = wide ? screen.Height : screen.Width;
      // Between one fewer and three more photos than wanted.
      int hi = Math.Min(pool.Count, wanted + 3);
      // The lowest count never passes the highest, so rng.Next below never gets zero or less; with
      // a pool of two and 5 wanted, lo = hi = 2.
      int lo = Math.Min(hi, Math.Max(1, wanted - 1));
      // This permutation carries over from one attempt to the next; only the positions up to count
      // are shuffled each time.
      var order = new int[pool.Count];
      for (int i = 0; i < order.Length; i++) order[i] = i;

      List<List<PhotoMeta>> bestRows = null;
      double bestWaste = double.MaxValue, bestTrim = 1;
      for (int attempt = 0; attempt < 6000; attempt++)
      {
        int count = lo + rng.Next(hi - lo + 1);
        // A partial Fisher–Yates shuffle from index 1, so order[0] and with it pool[0] is always
        // drawn.
        for (int i = 1; i < count; i++)                      // the first photo stays, the rest at random
        {
          var j = i + rng.Next(order.Length - i);
          var tmp = order[i]; order[i] = order[j]; order[j] = tmp;
        }
        var chosen = new List<PhotoMeta>();
        // Inserting at a random place shuffles the chosen photos' order on screen, so the first
        // photo need not lead.
        for (int i = 0; i < count; i++) chosen.Insert(rng.Next(i + 1), pool[order[i]]);

        // Split the chosen photos into mounts.
        var rows = new List<List<PhotoMeta>>();
        int used = 0, pairOrMore = 0;
        while (used < count)
        {
          int r = rng.Next(10);
          int size = r < 6 ? 1 : (r < 9 ? 2 : 3);            // one, two or three, more seldom
          if (size > count - used) size = count - used;      // never more than remain
          rows.Add(chosen.GetRange(used, size));
          if (size > 1) pairOrMore++;
          used += size;
        }

        double raw = 0;
        foreach (var row in rows) raw += GroupA(row, wide);
        // How far the design's shape is from the screen's, gutters taken off.
        double portion = (double)(L - (rows.Count - 1) * gap) / S;
        // A ratio turned into 0 to 1: 0 is a perfect match and 0.2 means one shape is 80% of the
        // other.
        double leftover = 1 - Math.Min(raw / portion, portion / raw);
        double waste = leftover + 0.012 * Math.Abs(count - wanted) + 0.008 * pairOrMore;
        // Penalties only add, so a design already worse than the best is not worth the per-photo
        // pass.
        if (waste < bestWaste)
        {
          foreach (var row in rows)
          {
            // Each mount's share of the long side, as Fill would lay it out without gutters.
            var cw = GroupA(row, wide) / raw * L;
            foreach (var p in row)
            {
              var cl = cw / A(p, wide);
              var short_ = Math.Min(cw, cl) / S;
              // A tile whose short side is under 18% of the screen's is all but ruled out.
              if (short_ < 0.18) waste += 0.15;
              else if (short_ < 0.32) waste += 0.04;
              // photos enlarged beyond 1.5x are penalised a little
              var grow = cl / Math.Max(1, wide ? p.Height : p.Width);
              // The penalty grows by 0.01 per unit beyond 1.5 and never tops 0.05.
              if (grow > 1.5) waste += Math.Min(0.05, 0.01 * (grow - 1.5));
            }
          }
          if (waste < bestWaste)
          {
            bestRows = rows;
            bestWaste = waste;
            bestTrim = leftover;
            // Below 0.3% nothing better can be told apart, so the search stops early.
            if (waste < 3e-3) break;                         // good enough
          }
        }
      }
      // bestTrim is the shape mismatch alone, without the penalties, so maxTrim limits how much
      // Fill will cut.
      if (bestRows == null || bestTrim > maxTrim) return null;
      return Fill(bestRows, screen, gap);
    }
  }
}
