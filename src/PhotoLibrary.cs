/*
 * Holds the photo path list, a per-path cache of width, height, orientation and capture time, and
 * a shuffled deck that hands out paths without repeats until every path has been drawn once.
 * StartScan's background thread first loads the saved index and then gathers files until a pass
 * finds some. Next draws from the deck, reads a header on a cache miss, and counts decode failures
 * per extension. The list, cache, deck and counters are shared between that thread and callers,
 * and they are read and written under gate. Header reads happen outside it. Each change bumps
 * unsaved, and Save writes the index to a temporary file and then swaps it in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace NorreTix
{
    // Shared file list, dimension cache and reshuffling deck, all guarded by one lock.
    internal class PhotoLibrary
    {
        private readonly Settings settings;
        private readonly Random rng;
        private readonly string indexFile;
        private readonly object gate = new object();
        /// <summary>
        /// Case-insensitive cache of headers by path. Update and Load fill it, MarkBad removes
        /// entries, and Save writes it next to each path.
        /// </summary>
        private readonly Dictionary<string, PhotoMeta> shapes = new Dictionary<string, PhotoMeta>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Failed decodes per codec extension. Any scan pass that finds files clears it, which
        /// gives every extension fresh chances.
        /// </summary>
        private readonly Dictionary<string, int> badByExt = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Extensions with at least one proven-readable file; decode failures there are never counted.
        private readonly HashSet<string> goodExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private List<string> files = new List<string>();
        /// <summary>
        /// A permutation of indexes into files; deckPos is the next slot to draw.
        /// </summary>
        private int[] deck = new int[0];
        private int deckPos;
        /// <summary>
        /// Save writes nothing until this is set, so a list taken from the index at startup is not
        /// rewritten before a scan pass or SetFiles.
        /// </summary>
        private bool scanned;
        private bool stop;
        /// <summary>
        /// Changes since the last save. Update forces a save at the sixtieth.
        /// </summary>
        private int unsaved;
        private static readonly string[] CodecExts = new string[] { ".heic", ".heif", ".webp" };

        public PhotoLibrary(Settings s, Random r, string index)
        {
            settings = s;
            rng = r;
            indexFile = index;
        }

        public int Count { get { lock (gate) { return files.Count; } } }
        public bool ScanFinished { get { lock (gate) { return scanned; } } }
        private bool Stopping() { lock (gate) { return stop; } }

        /// <summary>
        /// The flag is set first so the scan thread and Nap wind down, then pending changes are
        /// flushed.
        /// </summary>
        public void Stop()
        {
            lock (gate) { stop = true; }
            Save();
        }

        // Replaces the file list and shuffles it.
        public void SetFiles(List<string> list)
        {
            lock (gate) { files = list; scanned = true; Shuffle(); }
        }

        // Background scan. It retries every thirty seconds until a pass finds something, then ends.
        // A pass replaces the list only if it found something and the list changed, so a transient
        // access failure never wipes it.
        public void StartScan()
        {
            // A background thread does not keep the process alive; below-normal priority keeps
            // walking folders from competing with drawing.
            new Thread(delegate ()
            {
                // With a cached list the first pass waits a little before starting.
                bool cached = Load();
                if (cached) { Nap(10); }
                while (!Stopping())
                {
                    List<string> fresh = new List<string>();
                    // Gather is handed the Stopping check along with the settings.
                    try { fresh = Program.Gather(settings, Stopping); }
                    catch (Exception e) { Program.LogError(e); }
                    lock (gate)
                    {
                        // Stop is checked again under the lock so a pass that finishes after Stop
                        // changes nothing.
                        if (stop) { break; }
                        if (fresh.Count > 0 && !SameFiles(files, fresh))
                        {
                            files = fresh;
                            Shuffle();
                            unsaved = unsaved + 1;
                        }
                        if (fresh.Count > 0) { badByExt.Clear(); }
                        scanned = true;
                    }
                    // Save takes the lock itself and returns at once when nothing changed.
                    Save();
                    if (fresh.Count > 0) { break; }
                    Nap(30);
                }
            })
            { IsBackground = true, Priority = ThreadPriority.BelowNormal }.Start();
        }

        private void Nap(int seconds)
        {
            // Sleeps in 100 ms steps, so Nap(30) checks Stopping up to 300 times and returns about
            // 0.1 s after Stop.
            for (int i = 0; i < seconds * 10 && !Stopping(); i = i + 1) { Thread.Sleep(100); }
        }

        private static bool SameFiles(List<string> a, List<string> b)
        {
            // The comparison is order-sensitive, so the same paths in a new order count as a
            // change and trigger a reshuffle.
            if (a.Count != b.Count) { return false; }
            for (int i = 0; i < a.Count; i = i + 1)
            {
                if (!string.Equals(a[i], b[i], StringComparison.OrdinalIgnoreCase)) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Fisher–Yates shuffle. With three files the deck starts [0,1,2]; i=2 swaps with a j from
        /// 0..2, then i=1 with a j from 0..1. An empty list gives an empty deck.
        /// </summary>
        private void Shuffle()
        {
            deck = new int[files.Count];
            for (int i = 0; i < deck.Length; i = i + 1) { deck[i] = i; }
            for (int i = deck.Length - 1; i > 0; i = i - 1)
            {
                int j = rng.Next(i + 1);
                int t = deck[i]; deck[i] = deck[j]; deck[j] = t;
            }
            deckPos = 0;
        }

        // Next readable image from the deck, or null if the library is empty or stopping.
        // Reads the header the first time a path comes around.
        public PhotoMeta Next(Func<string, bool> already)
        {
            // At most 40 draws per call, so a deck full of skipped or unreadable paths cannot loop
            // forever; after that the result is null.
            for (int tries = 0; tries < 40; tries = tries + 1)
            {
                PhotoMeta m;
                string path;
                lock (gate)
                {
                    if (stop || files.Count == 0) { return null; }
                    // Reshuffling only when the deck is used up means each file comes once per
                    // round.
                    if (deckPos >= deck.Length) { Shuffle(); }
                    path = files[deck[deckPos++]];
                    // Skipped paths still count against the 40 draws. The lock is released as the
                    // loop moves on.
                    if (already(path) || Unsupported(path)) { continue; }
                    shapes.TryGetValue(path, out m);
                }
                // The header is read outside the lock because it touches the file.
                if (m == null)
                {
                    m = PhotoDecoder.ReadMeta(path);
                    if (m == null) { MarkBad(path); continue; }
                    Update(m);
                }
                return m;
            }
            return null;
        }

        // Header for the i-th file in the list.
        public PhotoMeta At(int i)
        {
            string path;
            lock (gate)
            {
                if (files.Count == 0) { return null; }
                // The index wraps: with 5 files, i=7 gives file 2. The header is read fresh and is
                // neither taken from nor stored in the cache.
                path = files[i % files.Count];
            }
            return PhotoDecoder.ReadMeta(path);
        }

        // An extension is skipped once three of its files failed and none has ever been read.
        private bool Unsupported(string path)
        {
            string e = Path.GetExtension(path);
            int bad;
            // A ".heic" with three failures and no success is skipped, but one success ever puts
            // it in goodExts and it is never skipped again. Both sets ignore case, so this
            // unlowered extension matches MarkBad's lowered one.
            return !goodExts.Contains(e) && badByExt.TryGetValue(e, out bad) && bad >= 3;
        }

        public void MarkBad(string path)
        {
            string e = Path.GetExtension(path).ToLowerInvariant();
            // Failures count against the extension only for codec extensions whose file is reachable.
            bool codec = Array.IndexOf(CodecExts, e) >= 0 && !PhotoDecoder.Unreachable(path);
            lock (gate)
            {
                // The cache entry is dropped for every extension, even when nothing is counted.
                shapes.Remove(path);
                if (!codec) { return; }
                int n;
                badByExt.TryGetValue(e, out n);
                badByExt[e] = n + 1;
            }
        }

        public void Update(PhotoMeta m)
        {
            bool save;
            lock (gate)
            {
                // The extension is marked readable even when the header below turns out unchanged.
                goodExts.Add(Path.GetExtension(m.Path));
                PhotoMeta old;
                if (shapes.TryGetValue(m.Path, out old) && old.Width == m.Width && old.Height == m.Height
                    && old.Taken == m.Taken) { return; }
                shapes[m.Path] = m;
                // The save itself runs after the lock is released.
                save = (unsaved = unsaved + 1) >= 60;
            }
            if (save) { Save(); }
        }

        // Everything that changes what is walked: recursion and the chosen and excluded folders.
        private string Signature()
        {
            // Recursive, folders a and b, and excluded x give "v1|1|a|b|||x", lowercased.
            StringBuilder b = new StringBuilder("v1|" + (settings.Recursive ? "1" : "0"));
            foreach (string f in settings.Folders ?? new string[0]) { b.Append('|').Append(f); }
            b.Append("||");
            foreach (string f in settings.ExcludeFolders ?? new string[0]) { b.Append('|').Append(f); }
            return b.ToString().ToLowerInvariant();
        }

        private bool Load()
        {
            if (indexFile == null) { return false; }
            try
            {
                if (!File.Exists(indexFile)) { return false; }
                List<string> list = new List<string>();
                // Entries outside the current folders are dropped, whether or not the header
                // matches.
                Func<string, bool> chosen = Program.InChosenFolders(settings);
                lock (gate)
                {
                    using (StreamReader r = new StreamReader(indexFile, Encoding.UTF8))
                    {
                        string header = r.ReadLine();
                        // The list is taken only when the header matches; sizes are taken either way.
                        bool valid = header == Signature();
                        string line;
                        while ((line = r.ReadLine()) != null)
                        {
                            string[] parts = line.Split('\t');
                            if (!chosen(parts[0])) { continue; }
                            if (valid) { list.Add(parts[0]); }
                            // A line with only a path joins the list but adds nothing to the
                            // cache.
                            if (parts.Length < 5) { continue; }
                            PhotoMeta m = new PhotoMeta();
                            m.Path = parts[0];
                            long taken;
                            // Bad numbers or a size below 1 skip only the cache entry; the path
                            // was already added.
                            if (!int.TryParse(parts[1], out m.Width)
                                || !int.TryParse(parts[2], out m.Height)
                                || !int.TryParse(parts[3], out m.Orientation)
                                || !long.TryParse(parts[4], out taken)
                                || m.Width < 1 || m.Height < 1) { continue; }
                            // Zero ticks means no capture time, which is what Save writes when
                            // Taken is empty.
                            if (taken > 0 && taken < DateTime.MaxValue.Ticks) { m.Taken = new DateTime(taken); }
                            shapes[parts[0]] = m;
                        }
                    }
                    // An empty result returns false, so the scan thread starts without the initial
                    // wait.
                    if (list.Count == 0) { return false; }
                    files = list;
                    Shuffle();
                }
                return true;
            }
            catch { return false; }
        }

        private void Save()
        {
            if (indexFile == null) { return; }
            lock (gate)
            {
                if (unsaved == 0 || !scanned) { return; }
                unsaved = 0;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(indexFile));
                    // Writing a temporary file first means the index is swapped in whole rather
                    // than rewritten in place.
                    string tmp = indexFile + ".tmp";
                    using (StreamWriter w = new StreamWriter(tmp, false, new UTF8Encoding(false)))
                    {
                        w.WriteLine(Signature());
                        foreach (string p in files)
                        {
                            w.Write(p);
                            PhotoMeta m;
                            if (shapes.TryGetValue(p, out m))
                            {
                                // Tab-separated path, width, height, orientation and capture
                                // ticks; a path with no cache entry is written alone.
                                w.Write("\t" + m.Width + "\t" + m.Height + "\t" + m.Orientation + "\t" + (m.Taken.HasValue ? m.Taken.Value.Ticks : 0L));
                            }
                            w.WriteLine();
                        }
                    }
                    // File.Replace needs an existing destination, so the first save moves the file
                    // instead.
                    if (File.Exists(indexFile)) { File.Replace(tmp, indexFile, null); }
                    else { File.Move(tmp, indexFile); }
                }
                catch { }
            }
        }
    }
}
