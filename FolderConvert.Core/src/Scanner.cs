/*
 * Collects the files to convert from a mix of file and folder paths, pairing each file with the
 * root it was found under. Folders are walked with an explicit stack, which skips dot-named and
 * excluded subfolders, directory symlinks and the separate output folder. Each file must pass
 * IsCandidate, which applies the extension set and the exclude filter. A shared seen set drops a
 * file reached twice through overlapping inputs and keeps its first root, and the result is sorted
 * case-insensitively by root, then by file.
 */
namespace FolderConvert.Core;
public static class Scanner
{
    public static List<(string File, string Root)> Find(IEnumerable<string> paths, ConvertOptions o, CancellationToken ct = default)
    {
        var exts = o.ExtensionSet();
        var exclude = new ExcludeFilter(o.Exclude);
        // outSep holds the absolute output folder only when output goes to a separate, non-blank
        // folder; null turns off the output-folder skip.
        var outSep = o.OutputLocation == OutputLocation.SeparateFolder && !string.IsNullOrWhiteSpace(o.OutputFolder) ? Path.GetFullPath(o.OutputFolder) : null;
        var result = new List<(string File, string Root)>();
        var seen = new HashSet<string>(PathUtil.Comparer);
        foreach (var raw in paths)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            // Surrounding whitespace and quotes are stripped, as from pasted paths, before the
            // path is resolved to a full path.
            var p = Path.GetFullPath(raw.Trim().Trim('"'));
            if (File.Exists(p))
            {
                // A file given directly has an empty relative path, so exclusion tests its name,
                // and its root is its own directory.
                if (IsCandidate(p, exts, exclude, "") && seen.Add(p)) result.Add((p, Path.GetDirectoryName(p)!));
                continue;
            }
            if (!Directory.Exists(p)) continue;
            // Trailing separators are removed so relative paths come out cleanly; a root such as
            // "/" trims to an empty string and is restored.
            var rootTrim = p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (rootTrim.Length == 0) rootTrim = p;
            var stack = new Stack<string>();
            stack.Push(rootTrim);
            while (stack.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                var dir = stack.Pop();
                IEnumerable<string> entries;
                // Folders that cannot be listed are skipped and the walk continues.
                try { entries = Directory.EnumerateFileSystemEntries(dir); }
                catch { continue; }
                var files = new List<string>();
                foreach (var f in entries)
                {
                    var nm = Path.GetFileName(f);
                    var rel = Path.GetRelativePath(rootTrim, f);
                    if (Directory.Exists(f))
                    {
                        // With IncludeSubfolders off, no subfolder is ever pushed, so only the top
                        // folder is scanned.
                        if (!o.IncludeSubfolders || nm.StartsWith('.') || exclude.IsExcluded(nm, rel)) continue;
                        // The skip does not apply when the output folder is the very root being
                        // scanned.
                        if (outSep != null && !PathUtil.Same(outSep, rootTrim) && PathUtil.Same(f, outSep)) continue;   // never re-descend into the output folder
                        try { if (new DirectoryInfo(f).LinkTarget != null) continue; } catch { }     // don't follow directory symlinks
                        stack.Push(f);
                    }
                    else if (IsCandidate(f, exts, exclude, rel))
                    {
                        files.Add(f);
                    }
                }
                // Each folder's files are added in name order, and a file already seen is not
                // added again.
                foreach (var f in files.Order(StringComparer.OrdinalIgnoreCase))
                    if (seen.Add(f)) result.Add((f, rootTrim));
            }
        }
        return result.OrderBy(r => r.Root, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.File, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Returns true when the name is not an AppleDouble or partial-output file, its lower-cased
    /// extension is in exts, and the exclude filter does not match it; an empty rel uses the file
    /// name as the relative path.
    /// </summary>
    public static bool IsCandidate(string path, HashSet<string> exts, ExcludeFilter exclude, string rel)
    {
        var name = Path.GetFileName(path);
        if (name.StartsWith("._")) return false;                                                       // AppleDouble sidecars
        if (name.Contains(".fconvert-partial", StringComparison.OrdinalIgnoreCase)) return false;      // our own temp outputs
        // The extension keeps its dot, so Movie.MKV yields ".mkv"; exts therefore needs lower-case
        // dotted entries.
        if (!exts.Contains(Path.GetExtension(path).ToLowerInvariant())) return false;
        return !exclude.IsExcluded(name, rel.Length > 0 ? rel : name);
    }
}
