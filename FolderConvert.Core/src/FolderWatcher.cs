using System.Collections.Concurrent;

namespace FolderConvert.Core;

/// <summary>
/// Keeps a set of folders under observation: every media file that appears there
/// and isn't already known is reported through <see cref="FileReady"/> once it is stable.
/// Built on <see cref="FileSystemWatcher"/> plus periodic rescans, so files missed
/// by the watcher events are still picked up.
/// </summary>
public sealed class FolderWatcher : IDisposable
{
    /// <summary>
    /// Time the file size/mtime must stay unchanged before it is reported, so downloads
    /// and moves still in progress aren't picked up.
    /// </summary>
    public TimeSpan StableTime { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Interval of a full rescan on top of event-driven detection.</summary>
    public TimeSpan RescanInterval { get; init; } = TimeSpan.FromMinutes(2);

    readonly Func<ConvertOptions> _options;
    readonly List<string> _folders;
    readonly List<FileSystemWatcher> _watchers = [];

    readonly ConcurrentDictionary<string, (long Size, DateTime Mtime, DateTime LastChange)> _candidates
        = new(PathUtil.Comparer);
    readonly HashSet<string> _reported = new(PathUtil.Comparer);
    readonly CancellationTokenSource _cts = new();
    readonly Task _loop;

    public FolderWatcher(IEnumerable<string> folders, Func<ConvertOptions> options,
        IEnumerable<string>? alreadyKnown = null)
    {
        _options = options;
        // Missing folders are dropped without a warning, and every stored path is absolute.
        _folders = [.. folders.Where(Directory.Exists).Select(Path.GetFullPath)];
        if (alreadyKnown is not null)
            foreach (var d in alreadyKnown) _reported.Add(d);

        foreach (var folder in _folders)
        {
            try
            {
                var w = new FileSystemWatcher(folder)
                {
                    IncludeSubdirectories = options().IncludeSubfolders,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                                 | NotifyFilters.Size | NotifyFilters.LastWrite,
                    InternalBufferSize = 64 * 1024
                };
                w.Created += (_, e) => Touch(e.FullPath);
                w.Changed += (_, e) => Touch(e.FullPath);
                w.Renamed += (_, e) => Touch(e.FullPath);
                // Buffer overflows and other watcher errors lose events, so a full rescan catches
                // up on whatever was missed.
                w.Error += (_, _) => Rescan();
                w.EnableRaisingEvents = true;
                _watchers.Add(w);
            }
            catch (Exception ex)
            {
                Log.Warn($"Folder watcher could not start for {folder}: {ex.Message} — using periodic rescans only");
            }
        }

        Log.Info("WATCH start: " + string.Join(", ", _folders));
        _loop = Task.Run(LoopAsync);
    }

    /// <summary>The folders actually being watched (after filtering out missing ones).</summary>
    public IReadOnlyList<string> Folders => _folders;

    void Touch(string path)
    {
        if (!File.Exists(path)) return;
        // The reported set is also touched from watcher event threads and the loop, and HashSet is
        // not thread-safe, so every access goes through this lock.
        lock (_reported) if (_reported.Contains(path)) return;
        // New paths start with size -1 so the first pass always records a real snapshot and starts
        // the stability clock. Existing entries are left untouched so repeated watcher events
        // don't restart the clock.
        _candidates.AddOrUpdate(path, _ => (-1, DateTime.MinValue, DateTime.Now), (_, v) => v);
    }

    void Rescan()
    {
        try
        {
            foreach (var (path, _) in Scanner.Find(_folders, _options()))
                Touch(path);
        }
        catch (Exception ex)
        {
            Log.Warn("Watch rescan failed: " + ex.Message);
        }
    }

    async Task LoopAsync()
    {
        var lastScan = DateTime.MinValue;
        while (!_cts.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(5), _cts.Token); }
            catch (OperationCanceledException) { break; }

            // lastScan starts at MinValue, so the first tick does a full rescan. After that,
            // rescans are checked only on each 5 s tick.
            if (DateTime.Now - lastScan > RescanInterval)
            {
                Rescan();
                lastScan = DateTime.Now;
            }

            // Options are read again on every tick, so extension and exclude changes apply without
            // a restart. IncludeSubdirectories stays as it was at construction.
            var opt = _options();
            var extensions = opt.ExtensionSet();
            var exclude = new ExcludeFilter(opt.Exclude);

            foreach (var kv in _candidates.ToArray())
            {
                var (path, snapshot) = kv;
                try
                {
                    // Exclude rules match against the path relative to the first watched folder
                    // that contains it, falling back to the file's own directory.
                    var root = _folders.FirstOrDefault(f => PathUtil.IsInside(f, path))
                               ?? Path.GetDirectoryName(path)!;
                    if (!File.Exists(path)
                        || !Scanner.IsCandidate(path, extensions, exclude, Path.GetRelativePath(root, path)))
                    {
                        _candidates.TryRemove(path, out _);
                        continue;
                    }

                    var fi = new FileInfo(path);
                    // Any change in size or mtime stores a new snapshot and restarts the timer.
                    // StableTime is therefore measured from the last observed change, in steps of
                    // roughly 5 s.
                    if (fi.Length != snapshot.Size || fi.LastWriteTimeUtc != snapshot.Mtime)
                    {
                        _candidates[path] = (fi.Length, fi.LastWriteTimeUtc, DateTime.Now);
                        continue;
                    }
                    var stable = DateTime.Now - snapshot.LastChange;
                    // Empty files stay as candidates and are never reported while they remain
                    // empty.
                    if (stable < StableTime || fi.Length == 0) continue;

                    // If another process still holds the file without sharing read access, this
                    // open throws IOException. The candidate then stays and is retried next tick.
                    using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) { }
                    _candidates.TryRemove(path, out _);
                    lock (_reported)
                        if (!_reported.Add(path)) continue;

                    Log.Info("WATCH new file: " + path);
                    FileReady?.Invoke(path, root);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { _candidates.TryRemove(path, out _); }
                // A failing FileReady handler must not end the loop, or no later file is reported.
                catch (Exception ex) { Log.Warn("WATCH " + path + ": " + ex.Message); }
            }
        }
    }

    /// <summary>Allows the same path to be reported again (e.g. after the user re-ran it).</summary>
    public void Forget(string path)
    {
        lock (_reported) _reported.Remove(path);
    }

    /// <summary>
    /// Fires when a new stable media file shows up under a watched folder
    /// (path, watched root it was found under).
    /// </summary>
    public event Action<string, string>? FileReady;

    public void Dispose()
    {
        _cts.Cancel();
        foreach (var w in _watchers) w.Dispose();
        // Waits at most 2 s for the loop to finish, and ignores any fault from it.
        try { _loop.Wait(2000); } catch { }
        Log.Info("WATCH stop");
    }
}
