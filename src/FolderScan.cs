using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace NorreTix
{
  // Folder scanning over FindFirstFileExW with FIND_FIRST_EX_LARGE_FETCH, which
  // reads a directory in larger batches. Each entry arrives with its own
  // attributes, so nothing is opened to tell a folder from a file. The walk
  // runs on the caller's thread and nothing here touches UI.
  static class FolderScan
  {
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FindData
    {
      public uint Attributes;
      public System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written;
      public uint SizeHigh, SizeLow, Reserved0, Reserved1;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Name;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] public string ShortName;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "FindFirstFileEx")]
    private static extern IntPtr FindFirstFileEx(string name, int level, out FindData data, int op,
                                                 IntPtr filter, int flags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool FindNextFile(IntPtr h, out FindData data);

    [DllImport("kernel32.dll")]
    private static extern bool FindClose(IntPtr h);

    private const uint IsDir = 16, IsHidden = 2, IsSystem = 4;

    // Junctions and symbolic links are not followed: they can lead back into
    // their own tree. The reparse tag arrives in Reserved0.
    private const uint IsReparse = 0x400, TagJunction = 0xA0000003u, TagSymlink = 0xA000000Cu;

    /// <summary>
    /// A name with one of these characters cannot be combined into a usable path and is skipped.
    /// </summary>
    static readonly char[] BadChars = Path.GetInvalidFileNameChars();

    // Calls file for every file in dir, and in its subfolders when recursive,
    // until cancel answers true.
    public static void Walk(string dir, bool recursive, Func<string, bool> skipDir,
                            Action<string> file, Func<bool> cancel)
    {
      Walk(dir, recursive, skipDir, file, cancel, 0);
    }

    private static void Walk(string dir, bool recursive, Func<string, bool> skipDir,
                             Action<string> file, Func<bool> cancel, int depth)
    {
      // The depth cap bounds recursion on very deep trees.
      if (depth > 64 || cancel() || skipDir(dir)) return;
      var pattern = Path.Combine(dir, "*");
      // The plain Win32 calls used here do not accept paths of MAX_PATH (260) characters or more.
      if (pattern.Length >= 260) return;       // past MAX_PATH
      var h = FindFirstFileEx(pattern, 1, out var d, 0, IntPtr.Zero,
                              2 /* FIND_FIRST_EX_LARGE_FETCH */);
      // INVALID_HANDLE_VALUE: an empty, missing or denied folder is skipped.
      if (h == new IntPtr(-1)) return;
      var dirs = new List<string>();
      try
      {
        do
        {
          if (d.Name == "." || d.Name == ".." || d.Name.IndexOfAny(BadChars) >= 0) continue;
          // Other reparse points are still entered or listed as usual.
          if ((d.Attributes & IsReparse) != 0 &&
              (d.Reserved0 == TagJunction || d.Reserved0 == TagSymlink)) continue;   // see IsReparse above
          var child = Path.Combine(dir, d.Name);
          if (child.Length >= 260) continue;   // an overlong path is skipped
          if ((d.Attributes & IsDir) == 0) file(child);
          else if ((d.Attributes & IsHidden) == 0 || (d.Attributes & IsSystem) == 0) dirs.Add(child);
        } while (FindNextFile(h, out d));
      }
      finally { FindClose(h); }
      // Files first, subfolders after: a slideshow's pictures can start while
      // the tree underneath them is still being scanned.
      if (recursive) foreach (var sub in dirs) Walk(sub, true, skipDir, file, cancel, depth + 1);
    }
  }
}
