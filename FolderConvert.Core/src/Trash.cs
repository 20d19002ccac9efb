using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;

namespace FolderConvert.Core;

/// <summary>
/// How a trashed item can be restored, and what it has been called.
/// </summary>
public enum TrashKind
{
    /// <summary>The Windows Recycle Bin. Restored by moving its <c>$R</c> entry back.</summary>
    RecycleBin,

    /// <summary>
    /// macOS Trash. The location the system reports for the trashed item is kept; restoring from it is a plain move.
    /// </summary>
    MacTrash,

    /// <summary>
    /// A freedesktop.org (XDG) trash directory: <c>$XDG_DATA_HOME/Trash</c>, or
    /// <c>&lt;mounted volume&gt;/.Trash-&lt;uid&gt;</c> for a file on another volume. Restorable: each
    /// entry lives in <c>files/</c> with its original path and deletion date in a sibling <c>info/</c> entry, per
    /// the Trash specification.
    /// </summary>
    FreedesktopTrash,

    /// <summary>
    /// A <c>.FolderConvert-Trash</c> folder inside the watched folder or the source's own folder. Used when nothing above
    /// could take it: removable or network drives, and Windows paths that exceed <c>MAX_PATH</c>.
    /// The source subtree is recreated under it, so the item can be moved back to where it came from.
    /// </summary>
    Backup,
}

/// <summary>What does and does not go into a bin.</summary>
public static class Trash
{
    /// <summary>The in-folder fallback.</summary>
    public const string BackupFolderName = ".FolderConvert-Trash";

    /// <summary>What this platform calls its bin, as the user knows it.</summary>
    public static string Name => OperatingSystem.IsWindows() ? "Recycle Bin" : "Trash";

    /// <summary>
    /// Moves files and folders to the platform's recycle bin / trash.  Directories are moved
    /// whole.
    /// </summary>
    /// <remarks>
    /// On Windows the paths are passed to the shell in batches rather than one at a time.
    /// Anything the platform could not take is moved into a backup folder instead.
    /// </remarks>
    public static List<TrashedItem> MoveToTrash(IEnumerable<string> paths, string? fallbackRoot, Action<string, Exception>? onError = null)
    {
        // Filled by the platform branch and then by the backup loop. Only items that were actually
        // moved end up here.
        List<TrashedItem> done = [];

        // Drop duplicates and anything nested inside another selected path (a file inside a selected
        // folder would otherwise be moved twice and the second move would fail because it is gone).
        List<(string Path, bool IsDir)> tops = DistinctTopLevel(paths)
            .Select(p => (Path: p, IsDir: Directory.Exists(p)))
            .Where(x => x.IsDir || File.Exists(x.Path))
            .ToList();
        // None of the selected paths still exists, so an empty list is returned and no backup
        // folder is made.
        if (tops.Count == 0)
        {
            return done;
        }

        // Each platform branch adds the items its bin did not take. The loop below moves these to
        // the backup folder.
        List<(string Path, bool IsDir)> fallback = [];

        if (OperatingSystem.IsWindows())
        {
            done.AddRange(WindowsRecycleBin.Move(tops, fallback));
        }
        else if (OperatingSystem.IsMacOS())
        {
            foreach ((string path, bool isDir) in tops)
            {
                bool moved = false;
                string? newPath = null;
                try
                {
                    // Failing to reach Foundation or the Objective-C runtime throws here. That is
                    // treated like a refusal, so the item still goes to the backup folder.
                    moved = MacTrash.TryMove(path, out newPath);
                }
                catch { moved = false; }

                if (moved) done.Add(new(path, isDir, TrashKind.MacTrash, newPath, null));
                else fallback.Add((path, isDir));
            }
        }
        else if (OperatingSystem.IsLinux())
        {
            foreach ((string path, bool isDir) in tops)
            {
                bool moved;
                string? trashed = null, info = null;
                try { moved = LinuxTrash.TryMove(path, isDir, out trashed, out info); }
                catch { moved = false; }

                if (moved) done.Add(new(path, isDir, TrashKind.FreedesktopTrash, trashed, info));
                else fallback.Add((path, isDir));
            }
        }
        else
        {
            // Platforms without a supported bin send everything to the backup folder.
            fallback.AddRange(tops);
        }

        // Whatever the platform could not take goes back in the source's own folder, so that
        // "undo" still works by cutting it back out.
        string session = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
        // All items in one call share a session folder named by local time to the millisecond, so
        // separate calls get separate folders. An item that cannot be moved is reported through
        // onError and left out of the result.
        foreach ((string path, bool isDir) in fallback)
        {
            try
            {
                done.Add(MoveToBackup(path, isDir, fallbackRoot, session));
            }
            catch (Exception ex)
            {
                onError?.Invoke(path, ex);
            }
        }
        return done;
    }

    /// <summary>
    /// Brings one item back out of the bin by moving it from where it was trashed to its original path.
    /// A record kept beside it (XDG <c>.trashinfo</c> or Windows <c>$I</c> file) is deleted afterwards.
    /// </summary>
    /// <exception cref="InvalidOperationException">The item's location in the bin is not known.</exception>
    /// <exception cref="IOException">Something already exists at <see cref="TrashedItem.OriginalPath"/>.</exception>
    /// <exception cref="FileNotFoundException">The item is no longer where it was trashed to.</exception>
    public static void Restore(TrashedItem t)
    {
        if (t.TrashPath is null)
        {
            throw new InvalidOperationException($"The item is in the {Name} but could not be located automatically. Please restore it manually from the {Name}.");
        }
        // These checks run before anything moves, so a refused restore leaves both the bin entry
        // and the existing item untouched.
        if (File.Exists(t.OriginalPath) || Directory.Exists(t.OriginalPath))
        {
            throw new IOException("Cannot restore: something already exists at the original location.");
        }
        if (!(t.IsDirectory ? Directory.Exists(t.TrashPath) : File.Exists(t.TrashPath)))
        {
            throw new FileNotFoundException("The item is no longer in the " + Name + " (it may have been emptied).");
        }

        // The original parent folder may have been removed since; it is recreated so the move has
        // somewhere to land.
        Directory.CreateDirectory(Path.GetDirectoryName(t.OriginalPath)!);
        if (t.IsDirectory) Directory.Move(t.TrashPath, t.OriginalPath);
        else File.Move(t.TrashPath, t.OriginalPath);

        // The record is deleted only after the item is back. Failing to delete it does not undo
        // the restore.
        if (t.InfoPath is not null)
        {
            try { File.Delete(t.InfoPath); } catch { }
        }
    }

    /// <summary>
    /// Where an item went, for the confirmation message. Never promises a location that the code could not report.
    /// </summary>
    public static string Describe(TrashedItem t) => t.Kind switch
    {
        TrashKind.Backup => "backup folder (" + t.TrashPath + ")",
        _ => Name,
    };

    // ------------------------------------------------------------------

    private static TrashedItem MoveToBackup(string path, bool isDir, string? root, string session)
    {
        // Example: root C:\w with path C:\w\a\b.mkv gives
        // C:\w\.FolderConvert-Trash\<session>\a\b.mkv. A path outside the root, such as
        // C:\x\b.mkv, gives C:\x\.FolderConvert-Trash\<session>\b.mkv.
        string baseDir = root is { } r && PathUtil.IsInside(r, path) ? r : Path.GetDirectoryName(path)!;
        string rel = Path.GetRelativePath(baseDir, path);
        string dest = Path.Join(baseDir, BackupFolderName, session, rel);
        // Creates the session folder and the recreated subtree above the item. The item itself
        // must not exist there yet, or the move fails.
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        if (isDir)
        {
            Directory.Move(path, dest);
        }
        else
        {
            File.Move(path, dest);
        }
        return new(path, isDir, TrashKind.Backup, dest, null);
    }

    /// <summary>Keeps parents, drops anything already covered by a selected parent.</summary>
    private static List<string> DistinctTopLevel(IEnumerable<string> paths)
    {
        // Sorting by length puts every parent before anything nested in it, so a single pass
        // against the kept list is enough.
        List<string> full = paths
            .Select(Path.GetFullPath)
            .Distinct(PathUtil.Comparer)
            .OrderBy(p => p.Length)
            .ToList();
        List<string> kept = [];
        foreach (string p in full)
        {
            if (!kept.Any(r => PathUtil.IsInside(r, p)))
            {
                kept.Add(p);
            }
        }
        return kept;
    }

    /// <summary>The Windows Recycle Bin, through the shell's file operation.</summary>
    private static class WindowsRecycleBin
    {
        private const uint FO_DELETE = 3;
        private const ushort FOF_SILENT = 0x0004;
        private const ushort FOF_NOCONFIRMATION = 0x0010;
        /// <summary>
        /// This flag is what sends items to the Recycle Bin instead of deleting them outright.
        /// </summary>
        private const ushort FOF_ALLOWUNDO = 0x0040;
        private const ushort FOF_NOERRORUI = 0x0400;
        private const ushort FOF_WANTNUKEWARNING = 0x4000;

        [DllImport("shell32.dll", EntryPoint = "SHFileOperationW", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

        /// <summary>
        /// Recycles what it can; everything it could not take is added to <paramref name="notMoved"/>.
        /// </summary>
        public static List<TrashedItem> Move(List<(string Path, bool IsDir)> items, List<(string Path, bool IsDir)> notMoved)
        {
            List<TrashedItem> done = [];
            List<(string Path, bool IsDir)> eligible = [];
            foreach ((string Path, bool IsDir) item in items)
            {
                if (CanUseRecycleBin(item.Path)) eligible.Add(item);
                else notMoved.Add(item);
            }
            if (eligible.Count == 0)
            {
                return done;
            }

            DateTime since = DateTime.UtcNow.AddSeconds(-5);
            // Batches of 500 keep each path list handed to the shell bounded in length.
            foreach ((string Path, bool IsDir)[] batch in eligible.Chunk(500))
            {
                SHFILEOPSTRUCT op = new()
                {
                    wFunc = FO_DELETE,
                    pFrom = string.Join('\0', batch.Select(b => b.Path)) + "\0\0",
                    fFlags = FOF_SILENT | FOF_NOCONFIRMATION | FOF_ALLOWUNDO | FOF_NOERRORUI | FOF_WANTNUKEWARNING,
                };
                // The result and any exception are ignored. What happened is judged afterwards by
                // whether each path still exists.
                try { SHFileOperation(ref op); } catch { }
            }

            // The shell's return code is not trusted: an item counts as recycled only if it is gone.
            List<(string Path, bool IsDir)> recycled = [];
            foreach ((string Path, bool IsDir) item in eligible)
            {
                if (File.Exists(item.Path) || Directory.Exists(item.Path)) notMoved.Add(item);
                else recycled.Add(item);
            }

            // Windows paths compare without regard to case.
            Dictionary<string, (string TrashPath, string InfoPath, long DeletedAt)> index = new(StringComparer.OrdinalIgnoreCase);
            foreach (string root in recycled.Select(m => Path.GetPathRoot(m.Path)!).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                IndexRecycleBin(root, since, index);
            }

            foreach ((string path, bool isDir) in recycled)
            {
                // With no matching record the entry is default and TrashPath stays null. Restore
                // then refuses, and Describe names only the bin.
                index.TryGetValue(path, out (string TrashPath, string InfoPath, long DeletedAt) entry);
                done.Add(new(path, isDir, TrashKind.RecycleBin, entry.TrashPath, entry.InfoPath));
            }
            return done;
        }

        /// <summary>Only local fixed drives and paths under <c>MAX_PATH</c> go to the Recycle Bin.</summary>
        private static bool CanUseRecycleBin(string path)
        {
            try
            {
                // Network (UNC) paths, paths of 260 characters or more, and anything not on a
                // fixed drive go to the backup folder. So does anything whose check throws.
                if (path.StartsWith(@"\\")) return false;
                if (path.Length >= 260) return false;
                string? root = Path.GetPathRoot(path);
                if (string.IsNullOrEmpty(root)) return false;
                return new DriveInfo(root).DriveType == DriveType.Fixed;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the current user's <c>$I</c> records on one drive that were written since
        /// <paramref name="sinceUtc"/>, keyed by original path; the newest deletion wins.
        /// </summary>
        private static void IndexRecycleBin(string driveRoot, DateTime sinceUtc, Dictionary<string, (string TrashPath, string InfoPath, long DeletedAt)> index)
        {
            try
            {
                string? sid = WindowsIdentity.GetCurrent().User?.Value;
                if (sid is null) return;
                // Each user's bin on a drive is a folder named by that user's SID.
                string binDir = Path.Join(driveRoot, "$Recycle.Bin", sid);
                if (!Directory.Exists(binDir)) return;

                // The default options skip hidden and system files, which would hide the bin's
                // records.
                EnumerationOptions options = new() { AttributesToSkip = FileAttributes.None, IgnoreInaccessible = true };
                foreach (string infoFile in Directory.EnumerateFiles(binDir, "$I*", options))
                {
                    try
                    {
                        if (File.GetLastWriteTimeUtc(infoFile) < sinceUtc) continue;
                        byte[] data = File.ReadAllBytes(infoFile);
                        // The layout read here: version at offset 0 and deletion time at 16. From
                        // version 2, a character count sits at 24 with the path text from 28;
                        // before that, a fixed 520-byte (260-character) path field starts at 24.
                        // Shorter files cannot hold this and are skipped.
                        if (data.Length < 28) continue;

                        long version = BitConverter.ToInt64(data, 0);
                        long deletedAt = BitConverter.ToInt64(data, 16);
                        string original;
                        if (version >= 2)
                        {
                            int chars = BitConverter.ToInt32(data, 24);
                            // The byte count is capped at what the file actually holds.
                            original = Encoding.Unicode.GetString(data, 28, Math.Min(chars * 2, data.Length - 28));
                        }
                        else
                        {
                            original = Encoding.Unicode.GetString(data, 24, Math.Min(520, data.Length - 24));
                        }
                        // Drops the terminator and any padding after it.
                        int nul = original.IndexOf('\0');
                        if (nul >= 0) original = original.Substring(0, nul);

                        string dataFile = Path.Join(binDir, "$R" + Path.GetFileName(infoFile).Substring(2));
                        // When one path was recycled more than once within the window, the latest
                        // deletion wins.
                        if (!index.TryGetValue(original, out var existing) || existing.DeletedAt < deletedAt)
                        {
                            index[original] = (dataFile, infoFile, deletedAt);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Field order and types mirror the native SHFILEOPSTRUCTW and must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEOPSTRUCT
        {
            public nint hwnd;
            public uint wFunc;
            public string pFrom;
            public string pTo;
            public ushort fFlags;
            [MarshalAs(UnmanagedType.Bool)]
            public bool fAnyOperationsAborted;
            public nint hNameMappings;
            public string lpszProgressTitle;
        }
    }

    /// <summary>The macOS Trash, through <c>NSFileManager</c>.</summary>
    private static class MacTrash
    {
        private const string ObjC = "/usr/lib/libobjc.A.dylib";

        private static readonly object Gate = new();
        private static bool _foundationLoaded;

        [DllImport(ObjC, EntryPoint = "objc_getClass")]
        private static extern nint objc_getClass(string name);

        [DllImport(ObjC, EntryPoint = "sel_registerName")]
        private static extern nint sel_registerName(string name);

        [DllImport(ObjC, EntryPoint = "objc_autoreleasePoolPush")]
        private static extern nint objc_autoreleasePoolPush();

        [DllImport(ObjC, EntryPoint = "objc_autoreleasePoolPop")]
        private static extern void objc_autoreleasePoolPop(nint pool);

        /// <summary>
        /// objc_msgSend is declared once per call shape; each signature must match the selector it
        /// is sent with.
        /// </summary>
        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        private static extern nint Send(nint receiver, nint selector);

        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        private static extern nint Send(nint receiver, nint selector, nint arg);

        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        private static extern nint SendUtf8(nint receiver, nint selector, [MarshalAs(UnmanagedType.LPUTF8Str)] string arg);

        /// <summary>
        /// The Objective-C BOOL result is a single byte, hence I1.
        /// </summary>
        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SendTrash(nint receiver, nint selector, nint url, out nint resultingUrl, out nint error);

        public static bool TryMove(string path, out string? trashedPath)
        {
            trashedPath = null;
            // Foundation is loaded once so that objc_getClass can find NSFileManager, NSString and
            // NSURL. If loading throws, the flag stays false and the next call tries again.
            lock (Gate)
            {
                if (!_foundationLoaded)
                {
                    NativeLibrary.Load("/System/Library/Frameworks/Foundation.framework/Foundation");
                    _foundationLoaded = true;
                }
            }

            // Objects returned by these calls are autoreleased into this pool. The resulting path
            // is copied into a managed string before the pool is popped.
            nint pool = objc_autoreleasePoolPush();
            try
            {
                nint manager = Send(objc_getClass("NSFileManager"), sel_registerName("defaultManager"));
                nint nsPath = SendUtf8(objc_getClass("NSString"), sel_registerName("stringWithUTF8String:"), path);
                nint url = Send(objc_getClass("NSURL"), sel_registerName("fileURLWithPath:"), nsPath);
                if (!SendTrash(manager, sel_registerName("trashItemAtURL:resultingItemURL:error:"), url, out nint resultingUrl, out _))
                {
                    return false;
                }
                // Success can come without a resulting URL. The item is then in the Trash, but
                // trashedPath stays null.
                if (resultingUrl != IntPtr.Zero)
                {
                    nint utf8 = Send(Send(resultingUrl, sel_registerName("path")), sel_registerName("UTF8String"));
                    trashedPath = Marshal.PtrToStringUTF8(utf8);
                }
                return true;
            }
            finally
            {
                objc_autoreleasePoolPop(pool);
            }
        }
    }

    /// <summary>The freedesktop.org trash: home trash, or a per-user trash at the top of another volume.</summary>
    private static class LinuxTrash
    {
        private static string UserId()
        {
            try
            {
                foreach (string line in File.ReadLines("/proc/self/status"))
                {
                    if (line.StartsWith("Uid:"))
                    {
                        // The first number after "Uid:" is the real user ID. If /proc cannot be
                        // read, the user name is used instead.
                        return line.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)[1];
                    }
                }
            }
            catch { }
            return Environment.UserName;
        }

        private static string HomeTrash
        {
            get
            {
                string? dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                if (string.IsNullOrEmpty(dataHome))
                {
                    // This is the XDG default when XDG_DATA_HOME is unset or empty.
                    dataHome = Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
                }
                return Path.Join(dataHome, "Trash");
            }
        }

        public static bool TryMove(string path, bool isDir, out string? trashedPath, out string? infoPath)
        {
            trashedPath = infoPath = null;

            string trashDir, recordedPath;
            string home = HomeTrash;
            // On the home trash's volume the absolute path is recorded. Elsewhere the item goes to
            // the top-of-volume .Trash-<uid> and the path is recorded relative to the mount point,
            // e.g. /media/usb/v/a.mkv as v/a.mkv.
            if (PathUtil.SameVolume(path, home))
            {
                trashDir = home;
                recordedPath = path;
            }
            else
            {
                string mount = PathUtil.MountPointOf(path);
                trashDir = Path.Join(mount, ".Trash-" + UserId());
                recordedPath = Path.GetRelativePath(mount, path);
            }

            string filesDir = Path.Join(trashDir, "files");
            string infoDir = Path.Join(trashDir, "info");
            try
            {
                // A trash that cannot be created reports failure, so the item goes to the backup
                // folder.
                Directory.CreateDirectory(filesDir);
                Directory.CreateDirectory(infoDir);
            }
            catch
            {
                return false;
            }

            string name = Path.GetFileName(path);
            // Each path segment is percent-encoded and the slashes kept, e.g. "My Clip.mkv"
            // becomes "My%20Clip.mkv".
            string encodedPath = string.Join('/', recordedPath.Split('/').Select(Uri.EscapeDataString));
            string info = string.Create(CultureInfo.InvariantCulture, $"[Trash Info]\nPath={encodedPath}\nDeletionDate={DateTime.Now:yyyy-MM-ddTHH:mm:ss}\n");

            // Name clashes take a numbered suffix: a.mkv, then a.mkv.2, a.mkv.3, up to 9999. When
            // all are taken, the item goes to the backup folder.
            for (int n = 1; n < 10000; n++)
            {
                string entryName = n == 1 ? name : $"{name}.{n}";
                string infoFile = Path.Join(infoDir, entryName + ".trashinfo");
                string target = Path.Join(filesDir, entryName);
                if (File.Exists(target) || Directory.Exists(target))
                {
                    continue;
                }

                // The record is written first and with CreateNew, so an existing record is never
                // overwritten; a taken name moves on to the next number. An IOException while no
                // such file exists reaches the caller.
                try
                {
                    using FileStream stream = new(infoFile, FileMode.CreateNew, FileAccess.Write);
                    stream.Write(Encoding.UTF8.GetBytes(info));
                }
                catch (IOException) when (File.Exists(infoFile))
                {
                    continue;
                }

                try
                {
                    if (isDir) Directory.Move(path, target);
                    else File.Move(path, target);
                }
                catch
                {
                    // Without this, a record would describe an item that never reached the trash.
                    try { File.Delete(infoFile); } catch { }
                    return false;
                }

                trashedPath = target;
                infoPath = infoFile;
                return true;
            }
            return false;
        }
    }
}
