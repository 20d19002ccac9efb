using System.Runtime.Versioning;

namespace FolderConvert.Core;

/// <summary>
/// Path comparison and containment helpers that follow the host filesystem's case rules.
/// </summary>
public static class PathUtil
{
    /// <summary>
    /// How two paths are compared. This is the *filesystem's* rule, not the display's:
    /// ordinal on Linux, case-insensitive elsewhere.
    /// </summary>
    public static StringComparison Comparison =>
        OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    /// <summary>
    /// Dictionary key comparer for paths, following the same case rule as <see cref="Comparison"/>.
    /// A case-insensitive comparer would merge <c>img.jpg</c> and <c>IMG.JPG</c> into one key on Linux.
    /// </summary>
    public static StringComparer Comparer { get; } =
        OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

    /// <summary>Are two absolute paths the same file, under the volume's own rules.</summary>
    public static bool Same(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
                      Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), Comparison);

    /// <summary>Is <paramref name="child"/> strictly inside <paramref name="parent"/>.</summary>
    public static bool IsInside(string parent, string child)
    {
        // The trailing separator stops sibling names from matching: with parent /a/b, the child
        // /a/bc is rejected and /a/b/c accepted. A child equal to the parent is not inside.
        string p = parent.EndsWith(Path.DirectorySeparatorChar) ? parent : parent + Path.DirectorySeparatorChar;
        return child.StartsWith(p, Comparison);
    }

    /// <summary>
    /// Path of <paramref name="full"/> relative to <paramref name="root"/>, or null if it
    /// isn't inside. Empty for the root itself.
    /// </summary>
    public static string? RelativeTo(string root, string full)
    {
        // Checked first because IsInside is strict and would return null for the root itself.
        if (string.Equals(root, full, Comparison)) return "";
        if (!IsInside(root, full)) return null;
        return Path.GetRelativePath(root, full);
    }
    /// <summary>
    /// The mount point a path lives on — longest matching drive root.
    /// <see cref="Path.GetPathRoot"/> is always "/" on Unix, so it alone cannot tell volumes apart.
    /// </summary>
    public static string MountPointOf(string path)
    {
        string full = Path.GetFullPath(path);
        // Starting from the path root means a drive root must be longer to replace it. The path
        // root stays the answer when no drive matches.
        string best = Path.GetPathRoot(full) ?? "/";
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                string root = d.RootDirectory.FullName;
                // Longest match wins, so /mnt/usb/a maps to /mnt/usb rather than /. Trimming lets
                // a drive root match both itself and paths beneath it.
                if (root.Length > best.Length &&
                    (string.Equals(full, root.TrimEnd(Path.DirectorySeparatorChar), Comparison) ||
                     IsInside(root.TrimEnd(Path.DirectorySeparatorChar), full)))
                    best = root;
            }
        }
        catch { /* enumeration denied — fall back to the path root, which errs towards "same volume" */ }
        return best;
    }

    /// <summary>Are two paths on the same underlying volume (for atomic rename).</summary>
    public static bool SameVolume(string a, string b) =>
        string.Equals(MountPointOf(a), MountPointOf(b), Comparison);
}
