namespace FolderConvert.Core;

/// <summary>'*'/'?' glob matcher. A pattern with no folder part matches FILE NAMES (*.tmp, Thumbs.db); a
/// pattern with a folder part matches the path RELATIVE to the scan root (illegal/*). Built-in folders
/// (the trash, .fconvert-partial debris) are always excluded so the users own conversion output never
/// gets converted again. Evaluated in enumeration: excluded folders are never opened.</summary>
public sealed class ExcludeFilter
{
    public const string BuiltIn = ".FolderConvert-Trash;*.fconvert-partial*;._*;$RECYCLE.BIN;System Volume Information;.Trash*;.Trashes;@eaDir;#recycle";
    /// <summary>
    /// Still applies the built-in patterns.
    /// </summary>
    public static readonly ExcludeFilter None = new("");

    private readonly string[] _namePatterns;
    private readonly string[] _pathPatterns;

    public ExcludeFilter(string patterns)
    {
        // Built-ins are always prepended, so user patterns cannot drop them. Trimming slashes
        // turns "illegal/" into a file-name pattern.
        var all = (BuiltIn + ";" + patterns).Split([';', ',', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => p.Replace('\\', '/').Trim('/')).Where(p => p.Length > 0).ToArray();
        _pathPatterns = all.Where(p => p.Contains('/')).ToArray();
        _namePatterns = all.Where(p => !p.Contains('/')).ToArray();
    }

    public bool IsEmpty => _namePatterns.Length == 0 && _pathPatterns.Length == 0;

    public bool IsExcluded(ReadOnlySpan<char> name, string relativePath)
    {
        foreach (var p in _namePatterns)
            if (System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(p, name, true)) return true;
        if (_pathPatterns.Length > 0)
        {
            // Backslashes become '/' so Windows paths match the normalized patterns.
            var rel = relativePath.Replace('\\', '/');
            foreach (var p in _pathPatterns)
                if (System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(p, rel, true)) return true;
        }
        return false;
    }
}
