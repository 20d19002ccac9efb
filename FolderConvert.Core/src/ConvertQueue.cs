namespace FolderConvert.Core;

/// <summary>Live list of conversion jobs plus the processing loop. The loop picks up newly added
/// files while it runs, so you can keep dropping in more folders/files during a long conversion.</summary>
public sealed class ConvertQueue
{
    private readonly List<ConvertJob> _jobs = [];
    private readonly Lock _sync = new();
    private readonly List<Converter> _running = [];
    private TaskCompletionSource _signal = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private volatile bool _paused;

    /// <summary>Reservations of OUTPUT PATHS (lower-cased) under the queue lock: each output path is
    /// taken by at most one queued job. Replanning evaluates every pending job BEFORE any
    /// conversion has run, so without this two jobs could map to the same name and overwrite each
    /// other. Released when a job finishes or is removed.</summary>
    private readonly Dictionary<string, ConvertJob> _reservedOutputs = new(PathUtil.Comparer);

    public ConvertQueue(FFmpeg ff) => FFmpeg = ff;

    public FFmpeg FFmpeg { get; set; }
    public ConvertOptions Options { get; set; } = new();
    public HwAccel ResolvedHardware { get; private set; }
    public bool IsRunning { get; private set; }
    public bool IsPaused => _paused;
    public bool KeepAlive { get; set; }

    /// <summary>Raised after every job reaches a final state (for history).</summary>
    public event Action<ConvertJob>? JobFinished;

    /// <summary>
    /// Swaps in a fresh signal before completing the old one, so each waiter is released once and
    /// later waits need a new Wake. The loop grabs the task before checking state, so a Wake in
    /// between is never lost.
    /// </summary>
    private void Wake() => Interlocked.Exchange(ref _signal, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult();

    public List<ConvertJob> Snapshot() { lock (_sync) return [.. _jobs]; }
    public int Count { get { lock (_sync) return _jobs.Count; } }

    public bool Contains(string path)
    {
        lock (_sync) return _jobs.Any(j => PathUtil.Comparer.Equals(j.SourcePath, path));
    }

    /// <summary>Adds files that aren't already in the queue by source path. Returns the new jobs.</summary>
    public List<ConvertJob> Add(IEnumerable<(string Path, string Root)> files)
    {
        var added = new List<ConvertJob>();
        lock (_sync)
        {
            var existing = _jobs.Select(j => j.SourcePath).ToHashSet(PathUtil.Comparer);
            foreach (var (path, root) in files)
            {
                if (!existing.Add(path)) continue;
                // A path recorded as the output of a finished job is a file this queue produced,
                // so it is not queued again as a source.
                if (_reservedOutputs.TryGetValue(path, out var owner) && owner.Status == JobStatus.Done) continue;
                var job = new ConvertJob(path, root);
                _jobs.Add(job);
                added.Add(job);
            }
        }
        if (added.Count > 0) Wake();
        return added;
    }

    /// <summary>Removes jobs from the list (used for files marked as "duplicate" so they never get converted).</summary>
    public void Remove(IEnumerable<ConvertJob> jobs)
    {
        // Running or paused jobs are never removed; their status is read before taking the lock.
        var set = jobs.Where(j => j.Status is not (JobStatus.Running or JobStatus.Paused)).ToHashSet();
        lock (_sync)
        {
            _jobs.RemoveAll(set.Contains);
            // Release output reservations held by the removed jobs.
            foreach (var p in _reservedOutputs.Where(kv => set.Contains(kv.Value) && kv.Value.Status != JobStatus.Done).Select(kv => kv.Key).ToList())
                _reservedOutputs.Remove(p);
        }
    }

    public void Clear(bool onlyFinished)
    {
        lock (_sync)
        {
            if (onlyFinished) _jobs.RemoveAll(j => j.IsFinished);
            else _jobs.RemoveAll(j => j.Status is not (JobStatus.Running or JobStatus.Paused));
            // As in Remove: the cleared jobs' output names are free again, except those a job wrote.
            foreach (var p in _reservedOutputs.Where(kv => !_jobs.Contains(kv.Value) && kv.Value.Status != JobStatus.Done).Select(kv => kv.Key).ToList())
                _reservedOutputs.Remove(p);
        }
    }

    // ---------------- planning / probing ----------------

    public async Task ResolveHardwareAsync(CancellationToken ct = default) =>
        ResolvedHardware = await FFmpeg.ResolveHardwareAsync(Options.HwAccel, Options.VideoCodec, ct);

    /// <summary>ffprobe every pending file (used before starting, and on demand).</summary>
    public async Task ProbeAsync(Action? onProgress = null, CancellationToken ct = default)
    {
        var pending = Snapshot().Where(j => j.Status == JobStatus.Pending).ToList();
        // Marking these Probing first keeps the run loop from probing them a second time while
        // this pass is in progress.
        foreach (var j in pending) j.Status = JobStatus.Probing;

        // Workers are clamped to 2..8, e.g. 16 cores give 8 and 1 core gives 2.
        try
        {
            await Parallel.ForEachAsync(pending, new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount, 2, 8), CancellationToken = ct },
                async (job, token) =>
                {
                    try { job.Info = await MediaInfo.ProbeAsync(FFmpeg, job.SourcePath, token); job.Status = JobStatus.Ready; }
                    catch (OperationCanceledException) { job.Status = JobStatus.Pending; throw; }
                    catch (Exception ex) { job.Status = JobStatus.Failed; job.Error = job.Message = "Cannot read: " + ex.Message; }
                    // May be called from several workers at once. It is not called for a cancelled
                    // probe, which rethrows.
                    onProgress?.Invoke();
                });
        }
        finally
        {
            // Jobs the loop never reached before a stop are still Probing: they go back to Pending,
            // so the next probe reads them.
            foreach (var j in pending.Where(j => j.Status == JobStatus.Probing)) j.Status = JobStatus.Pending;
        }

        PlanAll();
    }

    /// <summary>Re-computes plans (output names, codecs) for every probed job.</summary>
    public void PlanAll()
    {
        lock (_sync)
        {
            // Releases are safe to recompute: nothing has started converting while planning.
            foreach (var p in _reservedOutputs.Where(kv => kv.Value.Status is JobStatus.Ready or JobStatus.Queued or JobStatus.Skipped).Select(kv => kv.Key).ToList())
                _reservedOutputs.Remove(p);
            // Jobs are planned in list order, so an earlier job gets first claim on a contested
            // name. A Skipped or Failed job is replanned only when the skip or failure came from
            // its own plan; a failed conversion stays Failed until it is retried.
            foreach (var job in _jobs)
                if (job.Info != null && job.Status is (JobStatus.Ready or JobStatus.Queued or JobStatus.Skipped or JobStatus.Failed)
                    && !(job.Status == JobStatus.Skipped && job.Plan?.Action != PlanAction.Skip)
                    && !(job.Status == JobStatus.Failed && job.Plan?.Action != PlanAction.Error))
                    PlanLocked(job);
        }
    }

    private void PlanLocked(ConvertJob job)
    {
        // A path counts as taken only if another job holds it, so replanning lets a job keep its
        // own name.
        var plan = Planner.Plan(job.Info!, job.SourceRoot, Options, FFmpeg, ResolvedHardware,
            p => _reservedOutputs.TryGetValue(p, out var owner) && owner != job);
        job.Plan = plan;
        job.Warnings.Clear();
        job.Warnings.AddRange(plan.Warnings);
        job.Error = null;   // a reason from an earlier plan no longer holds

        if (plan.Action is PlanAction.Convert or PlanAction.Remux)
        {
            _reservedOutputs[plan.OutputPath] = job;
            job.Status = JobStatus.Ready;
            job.Message = "";
        }
        else if (plan.Action == PlanAction.Skip)
        {
            job.Status = JobStatus.Skipped;
            job.Message = plan.Description;
        }
        else
        {
            job.Status = JobStatus.Failed;
            job.Error = job.Message = plan.Description;
        }
    }

    // ---------------- processing loop ----------------

    /// <summary>Processes jobs until the queue is empty and <see cref="KeepAlive"/> is false.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        if (IsRunning) return;
        IsRunning = true;
        _paused = false;
        // Only the log uses this copy. Later reads of Options in the loop see live changes, e.g.
        // ParallelJobs.
        var opt = Options;   // snapshot for the log
        Log.Info("QUEUE start: " + Describe(opt));
        using var _awake = KeepAwake.Start("Converting videos");
        var tasks = new List<Task>();
        try
        {
            await ResolveHardwareAsync(ct);
            if (opt.HwAccel != HwAccel.None) Log.Info("  hardware: " + (ResolvedHardware == HwAccel.None ? "none available, using CPU" : FFmpeg.HwName(ResolvedHardware)));
            PlanAll();
            foreach (var j in Snapshot().Where(j => j.IsRunnable)) j.Status = JobStatus.Queued;

            while (!ct.IsCancellationRequested)
            {
                var signal = _signal.Task;
                // Drop completed tasks so the count below reflects busy slots only.
                tasks.RemoveAll(t => t.IsCompleted);

                // Discover files added while the loop is running.
                if (Snapshot().Any(j => j.Status == JobStatus.Pending)) { await ProbeAsync(ct: ct); foreach (var j in Snapshot().Where(j => j.IsRunnable)) j.Status = JobStatus.Queued; }

                ConvertJob? next = null;
                // A ParallelJobs value of zero or less still allows one job.
                if (!_paused && tasks.Count < Math.Max(1, Options.ParallelJobs))
                    next = Snapshot().FirstOrDefault(j => j.IsRunnable);

                if (next is not null)
                {
                    // Replanned right before starting, because finished jobs may have created
                    // files since the last plan. If it now plans to Skip or Failed, it is not
                    // started.
                    lock (_sync) PlanLocked(next);   // reserve its output name before anything runs
                    if (next.IsRunnable)
                    {
                        next.Status = JobStatus.Running;
                        tasks.Add(RunJobAsync(next, ct));
                    }
                    // Loop straight back to fill remaining slots without waiting.
                    continue;
                }
                // A paused queue keeps the loop alive so Resume can continue it.
                if (tasks.Count == 0 && !KeepAlive && !_paused) break;
                // The 2-second delay is a polling fallback in case no signal arrives.
                await Task.WhenAny([.. tasks, signal, Task.Delay(2000, ct)]);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Even after a stop, running jobs are awaited, and their exceptions are ignored.
            try { await Task.WhenAll(tasks); } catch { }
            // Jobs left Queued go back to Ready, since no loop will pick them up now.
            foreach (var j in Snapshot().Where(j => j.Status == JobStatus.Queued)) j.Status = JobStatus.Ready;
            IsRunning = false; _paused = false;
            var done = Snapshot();
            Log.Info($"QUEUE end{(ct.IsCancellationRequested ? " (stopped by user)" : "")}: {done.Count(j => j.Status == JobStatus.Done)} done, {done.Count(j => j.Status == JobStatus.Failed)} failed, {done.Count(j => j.Status == JobStatus.Skipped)} skipped");
        }
    }

    private async Task RunJobAsync(ConvertJob job, CancellationToken ct)
    {
        // Returns to the loop at once; converter setup runs off the loop's thread.
        await Task.Yield();
        var conv = new Converter(FFmpeg) { LowPriority = Options.LowPriority };
        lock (_sync) _running.Add(conv);
        // Covers a Pause that happened between scheduling and registering this converter.
        if (_paused) conv.Pause();
        try
        {
            // Replans without hardware acceleration and reserves the new name under the lock. An
            // empty output path reserves nothing.
            await conv.RunAsync(job, Options, () => { lock (_sync) { var p = Planner.Plan(job.Info!, job.SourceRoot, Options, FFmpeg, HwAccel.None, p => _reservedOutputs.TryGetValue(p, out var owner) && owner != job); if (p.OutputPath.Length > 0) _reservedOutputs[p.OutputPath] = job; return p; } }, ct);
        }
        catch (OperationCanceledException) { }
        finally
        {
            lock (_sync) _running.Remove(conv);
            if (job.FinalOutputPath != null) lock (_sync) _reservedOutputs[job.FinalOutputPath] = job;   // record the actual output name so it is not queued as a new source
            // Raised outside the lock, also for cancelled jobs.
            JobFinished?.Invoke(job);
            Wake();
        }
    }

    public void Pause()
    {
        _paused = true;
        lock (_sync)
        {
            foreach (var c in _running) c.Pause();
            foreach (var j in _jobs.Where(j => j.Status == JobStatus.Running)) j.Status = JobStatus.Paused;
        }
        Log.Info("QUEUE paused");
    }

    public void Resume()
    {
        _paused = false;
        lock (_sync)
        {
            foreach (var c in _running) c.Resume();
            foreach (var j in _jobs.Where(j => j.Status == JobStatus.Paused)) j.Status = JobStatus.Running;
        }
        Wake();
        Log.Info("QUEUE resumed");
    }

    /// <summary>Resets failed/skipped/cancelled jobs to Ready so they run again.</summary>
    public void Retry(IEnumerable<ConvertJob> jobs)
    {
        lock (_sync)
        {
            // Done jobs are accepted as well.
            foreach (var j in jobs.Where(j => j.Status is JobStatus.Failed or JobStatus.Skipped or JobStatus.Cancelled or JobStatus.Done))
            {
                j.ResetForRetry();
                j.Excluded = false;          // retrying overrides "don't convert"
                // Unprobed jobs return to Pending, so a running loop probes them.
                if (j.Info == null) j.Status = JobStatus.Pending;
                else PlanLocked(j);
                // While a run is active, runnable jobs join it directly. Otherwise RunAsync queues
                // them on start.
                if (IsRunning && j.IsRunnable) j.Status = JobStatus.Queued;
            }
        }
        Wake();
    }

    // ---------------- statistics ----------------

    /// <summary>Overall progress 0-1, estimated time left, counters.</summary>
    public (double Progress, TimeSpan? Eta, int Done, int Total) Overall()
    {
        // Only jobs that are part of the work (skip file-dedup problems and user-skipped ones).
        var all = Snapshot().Where(j => j.Plan?.Action != PlanAction.Skip).ToList();
        if (all.Count == 0) return (0, null, 0, 0);
        // A remux alone is ~50x realtime; weight it accordingly so ETAs stay sensible.
        static double weight(ConvertJob j) => Math.Max(1, j.Duration) * (j.Plan?.Action == PlanAction.Remux ? 0.05 : 1);
        double totalW = all.Sum(weight), doneW = all.Sum(j => weight(j) * (j.IsFinished ? 1 : j.Progress));
        var progress = totalW > 0 ? doneW / totalW : 0;
        TimeSpan? eta = null;
        // The earliest start among all started jobs, finished ones too, since progress counts their
        // work. With none, the default value disables the ETA.
        var start = all.Where(j => j.Started != null).Select(j => j.Started!.Value).DefaultIfEmpty().Min();
        // Linear extrapolation: 300 s elapsed at 0.25 progress gives 300/0.25*0.75 = 900 s left.
        // Below 1% the estimate is too noisy.
        if (start != default && progress > 0.01) eta = TimeSpan.FromSeconds((DateTime.Now - start).TotalSeconds / progress * (1 - progress));
        return (progress, eta, all.Count(j => j.IsFinished), all.Count);
    }

    public static string Describe(ConvertOptions o) =>
        $"{o.Container} / {o.VideoCodec} / {o.AudioCodec}, quality {o.Quality}, speed {o.Speed}, " +
        $"max res {(o.MaxResolution > 0 ? o.MaxResolution + "p" : "original")}, hw {o.HwAccel}, smart copy {o.SmartCopy}, " +
        $"audio {o.AudioTracks}/{o.AudioChannels}, subs {o.Subtitles}, output {o.OutputLocation}" +
        (o.OutputLocation == OutputLocation.SeparateFolder ? " (" + o.OutputFolder + ")" : "") +
        $", existing {o.ExistingFiles}, original {o.AfterSuccess}, jobs {o.ParallelJobs}";
}
