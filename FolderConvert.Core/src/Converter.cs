/*
 * Runs one planned job end to end. RunAsync checks free space, then calls RunFFmpegAsync, which
 * starts ffmpeg and turns its progress stream into job fields. If a hardware encoder fails, it can
 * retry once with a software plan. It then probes the temp output in VerifyAsync and hands it to
 * Finalize, which moves it into place and disposes of the original. On failure or cancellation the
 * temp files are deleted and the outcome is recorded on the job; cancellation is rethrown, other
 * errors are not. The live Process is kept in _process so Pause and Resume can suspend it from
 * another thread.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;

namespace FolderConvert.Core;

/// <summary>Thrown when a conversion produced a file that failed verification.</summary>
public sealed class ConversionException : Exception
{
    public ConversionException(string message) : base(message) { }
}

/// <summary>Runs ffmpeg for one <see cref="JobPlan"/>, writes to a hidden temp name, verifies the result and
/// only then swaps it into place — so the original is never lost or left truncated.</summary>
public sealed class Converter
{
    private readonly FFmpeg _ff;
    /// <summary>
    /// Set only while ffmpeg runs and cleared in RunAsync's finally; when it is null, Pause and
    /// Resume only flip the flag.
    /// </summary>
    private Process? _process;
    /// <summary>
    /// Remembered so that a process started while paused is suspended right after it starts.
    /// </summary>
    private volatile bool _paused;

    public bool LowPriority { get; set; } = true;

    public Converter(FFmpeg ff) => _ff = ff;

    public bool IsPaused => _paused;

    public void Pause()
    {
        _paused = true;
        if (_process is { } p) ProcessControl.Suspend(p);
    }

    public void Resume()
    {
        _paused = false;
        if (_process is { } p) ProcessControl.Resume(p);
    }

    public async Task RunAsync(ConvertJob job, ConvertOptions o, Func<JobPlan>? replanWithoutHardware, CancellationToken ct)
    {
        var plan = job.Plan!;
        // A job started while paused reports Paused; the progress loop switches it to Running once
        // output arrives after Resume.
        job.Status = _paused ? JobStatus.Paused : JobStatus.Running;
        job.Started = DateTime.Now;
        job.Progress = 0;
        job.Error = null;
        job.Warnings.Clear();
        // Warnings are rebuilt from the plan on every run, so notes left by a previous attempt do
        // not carry over.
        job.Warnings.AddRange(plan.Warnings);
        Log.Info($"JOB start: {job.SourcePath} → {plan.OutputPath} [{plan.Description}]");
        foreach (var w in plan.Warnings) Log.Warn("  " + w);

        try
        {
            var dir = Path.GetDirectoryName(plan.OutputPath)!;
            Directory.CreateDirectory(dir);
            // Runs before ffmpeg starts, so a full disk fails fast with a clear message instead of
            // a truncated write.
            CheckDiskSpace(dir, job.SourceSize);

            var (ok, error) = await RunFFmpegAsync(job, plan, ct);

            // If that hardware encoder isn't really there (older GPU, missing driver...), convert once more
            // the plain CPU way instead of failing the whole file.
            if (!ok && plan.Hardware != HwAccel.None && o.FallbackToSoftware && replanWithoutHardware is not null && !ct.IsCancellationRequested)
            {
                Log.Warn($"  {FFmpeg.HwName(plan.Hardware)} failed ({error}) — retrying with the software encoder");
                job.Warnings.Add(FFmpeg.HwName(plan.Hardware) + " failed, converted with the CPU instead");
                // The hardware attempt's partial temp files are removed before the new plan writes
                // its own.
                CleanupTemp(plan);
                plan = replanWithoutHardware();
                job.Plan = plan;
                if (plan.Action is PlanAction.Convert or PlanAction.Remux)
                    (ok, error) = await RunFFmpegAsync(job, plan, ct);
            }

            // Checked before the ok test, so a cancellation is reported as Cancelled rather than
            // as an ffmpeg failure or a verification run.
            ct.ThrowIfCancellationRequested();
            if (!ok) throw new ConversionException(error ?? "ffmpeg failed");

            job.Message = "Verifying…";
            // The Verifying message is set even when Verify is off; Finalize then replaces the
            // message with Done.
            if (o.Verify) await VerifyAsync(job, plan, ct);

            Finalize(job, plan, o);

            job.Progress = 1;
            job.Eta = TimeSpan.Zero;
            job.Status = JobStatus.Done;
            job.Finished = DateTime.Now;
            job.Message = job.Warnings.Count > 0 ? "Done (with notes)" : "Done";
            Log.Info($"JOB done in {Format.Duration(job.Finished.Value - job.Started!.Value)}: {Format.Size(job.SourceSize)} → {Format.Size(job.OutputSize)} ({Format.SizeChange(job.SourceSize, job.OutputSize)}) {job.FinalOutputPath}");
        }
        catch (OperationCanceledException)
        {
            CleanupTemp(plan);
            job.Status = JobStatus.Cancelled;
            job.Message = "Cancelled";
            job.Finished = DateTime.Now;
            Log.Warn("JOB cancelled: " + job.SourcePath);
            throw;
        }
        catch (Exception ex)
        {
            CleanupTemp(plan);
            job.Status = JobStatus.Failed;
            // Failures the code raised itself show their message as-is; unexpected exceptions are
            // prefixed with their type name.
            job.Error = ex is ConversionException ? ex.Message : ex.GetType().Name + ": " + ex.Message;
            job.Message = job.Error;
            job.Finished = DateTime.Now;
            Log.Error("JOB failed: " + job.SourcePath + ": " + job.Error);
            if (job.FFmpegLog.Length > 0) Log.Error("  ffmpeg output:\n    " + job.FFmpegLog.Replace("\n", "\n    "));
        }
        finally
        {
            _process = null;
        }
    }

    private static void CheckDiskSpace(string dir, long sourceSize)
    {
        try
        {
            var drive = new DriveInfo(PathUtil.MountPointOf(dir));
            // Reserves the source size capped at 2 GiB, plus 100 MiB. A 5 GiB source needs about
            // 2.1 GiB free; a 300 MiB source needs 400 MiB.
            long needed = Math.Min(sourceSize, 2L << 30) + (100 << 20);
            if (drive.AvailableFreeSpace < needed)
                throw new ConversionException($"Not enough free disk space ({Format.Size(drive.AvailableFreeSpace)} free in {dir})");
        }
        catch (ConversionException) { throw; }
        catch { /* unknown drive / network path: don't block on it */ }
    }

    private async Task<(bool ok, string? error)> RunFFmpegAsync(ConvertJob job, JobPlan plan, CancellationToken ct)
    {
        job.CommandLine = FFmpeg.CommandLine(_ff.FFmpegPath, plan.Arguments);
        Log.Info("  " + job.CommandLine);
        job.Message = plan.Action == PlanAction.Remux ? "Remuxing…" : "Converting…";

        // ffmpeg is started DIRECTLY (never through cmd.exe), arguments passed as an array — so file names with
        // spaces, & ' quotes or Unicode are handled correctly.
        var psi = new ProcessStartInfo(_ff.FFmpegPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,   // -progress pipe:1
            RedirectStandardError = true,    // the log
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // Each argument is added separately, so no quoting or escaping is applied to paths.
        foreach (var a in plan.Arguments) psi.ArgumentList.Add(a);

        // Only the last 60 stderr lines are kept, which bounds memory on long encodes while
        // keeping the tail where errors appear.
        var errLines = new Queue<string>();
        using var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
        p.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (errLines) { errLines.Enqueue(e.Data); while (errLines.Count > 60) errLines.Dequeue(); }
        };

        if (!p.Start()) return (false, "Could not start ffmpeg");
        _process = p;
        if (job.Plan is not null && LowPriority) ProcessControl.LowerPriority(p);
        // Suspends immediately if Pause was called before the process existed.
        if (_paused) ProcessControl.Suspend(p);
        p.BeginErrorReadLine();

        // Cancellation kills the whole process tree. The reads below use CancellationToken.None,
        // so the loop ends naturally when the killed process closes stdout.
        var killOnCancel = ct.Register(() => { try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { } });
        try
        {
            double totalSec = job.Duration;
            var startedAt = DateTime.Now;
            string? l;
            while ((l = await p.StandardOutput.ReadLineAsync(CancellationToken.None)) is not null)
            {
                var eq = l.IndexOf('=');
                // Lines without a key before '=' (none, or '=' first) are skipped.
                if (eq <= 0) continue;
                var key = l.AsSpan(0, eq);
                var val = l.AsSpan(eq + 1).Trim();

                if (key.SequenceEqual("out_time_us".AsSpan()) || key.SequenceEqual("out_time_ms".AsSpan()))
                {
                    // Both are microseconds despite the name.
                    if (long.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out long us) && us > 0 && totalSec > 0)
                    {
                        double done = us / 1_000_000.0;
                        // Clamped below 1 so the job only shows 100% after verification and the
                        // swap. ETA example: 60 s elapsed at 0.25 done gives 60/0.25×0.75 = 180 s
                        // left.
                        job.Progress = Math.Clamp(done / totalSec, 0, 0.999);
                        var elapsed = (DateTime.Now - startedAt).TotalSeconds;
                        // No ETA in the first 2 seconds or below 0.5%, where the extrapolation is
                        // too noisy.
                        if (job.Progress > 0.005 && elapsed > 2)
                            job.Eta = TimeSpan.FromSeconds(elapsed / job.Progress * (1 - job.Progress));
                    }
                }
                else if (key.SequenceEqual("speed".AsSpan()))
                {
                    // "1.5x" parses as 1.5; a value like "N/A" fails to parse and leaves the
                    // previous speed.
                    if (double.TryParse(val.TrimEnd('x'), NumberStyles.Float, CultureInfo.InvariantCulture, out double sp)) job.Speed = sp;
                }
                else if (key.SequenceEqual("total_size".AsSpan()))
                {
                    if (long.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out long sz)) job.OutputSize = sz;
                }
                // Any progress line after Resume moves a Paused job back to Running.
                if (!_paused && job.Status == JobStatus.Paused) job.Status = JobStatus.Running;
            }
            await p.WaitForExitAsync(CancellationToken.None);
        }
        finally { killOnCancel.Dispose(); }

        // Locked because the stderr handler writes the same queue from another thread.
        lock (errLines) job.FFmpegLog = string.Join('\n', errLines);
        // A killed process exits non-zero, so cancellation is checked first to report it as
        // cancellation rather than an ffmpeg error.
        ct.ThrowIfCancellationRequested();
        return p.ExitCode == 0 ? (true, null) : (false, ErrorFromLog(job.FFmpegLog, p.ExitCode));
    }

    private static string ErrorFromLog(string log, int exitCode)
    {
        var lines = log.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Picks the last line that looks like an error, falling back to the last line; an empty
        // log yields just the exit code.
        var err = lines.LastOrDefault(l => l.Contains("Error", StringComparison.OrdinalIgnoreCase)
                                        || l.Contains("Invalid", StringComparison.OrdinalIgnoreCase)
                                        || l.Contains("not supported", StringComparison.OrdinalIgnoreCase)
                                        || l.Contains("No space", StringComparison.OrdinalIgnoreCase)
                                        || l.Contains("failed", StringComparison.OrdinalIgnoreCase))
                  ?? lines.LastOrDefault();
        return err is null ? $"ffmpeg exited with code {exitCode}" : "ffmpeg: " + err;
    }

    private async Task VerifyAsync(ConvertJob job, JobPlan plan, CancellationToken ct)
    {
        // A zero exit without a temp file still counts as failure.
        if (!File.Exists(plan.TempPath))
            throw new ConversionException("Verification failed: no output file was written");

        MediaInfo after;
        // Probe errors become ConversionException so RunAsync reports them as a verification
        // failure, while cancellation passes through untouched.
        try { after = await MediaInfo.ProbeAsync(_ff, plan.TempPath, ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { throw new ConversionException("Verification failed: output cannot be read (" + ex.Message + ")"); }

        if (plan.HasVideo && after.Video is null)
            throw new ConversionException("Verification failed: output has no video stream");

        double before = job.Duration, afterSec = after.Duration;
        // Sources of 1 second or less, or of unknown length, skip the duration checks.
        if (before > 1 && afterSec > 0)
        {
            // Tolerance is 2% with a 3-second floor: a 600 s source allows 12 s of difference, a
            // 60 s source allows 3 s.
            double tolerance = Math.Max(3, before * 0.02);
            if (Math.Abs(before - afterSec) > tolerance)
                throw new ConversionException($"Verification failed: output is {Format.Duration(TimeSpan.FromSeconds(afterSec))} long, original {Format.Duration(TimeSpan.FromSeconds(before))}");
        }
        else if (before > 1 && afterSec <= 0)
            throw new ConversionException("Verification failed: output has no duration");
    }

    /// <summary>The swap: nothing is deleted until the new file is verified and moved into place.</summary>
    private static void Finalize(ConvertJob job, JobPlan plan, ConvertOptions o)
    {
        // Captured first, because the source may be trashed or overwritten below.
        var srcTimes = (Write: File.GetLastWriteTime(job.SourcePath), Create: File.GetCreationTime(job.SourcePath));

        // A file with the output's final name that is NOT the source: a leftover from an earlier run, or a
        // DIFFERENT file that already owns that exact name (e.g. converting both clip.mp4 and clip.mkv into
        // clip.mp4 in the in-place mode). Keeping it would silently replace a user's file behind their back —
        // send it to the Trash (recoverable); only the source itself is handled (in the branch below).
        if (!plan.ReplacesSource && File.Exists(plan.OutputPath))
            TrashOrDelete(plan.OutputPath, Path.GetDirectoryName(plan.OutputPath)!, useTrash: true);

        // The output path is the source path here. With Delete, the move itself overwrites the
        // original, so a failed move leaves it in place; otherwise it goes to the Trash first.
        if (plan.ReplacesSource)
        {
            // If trashing fails, ConversionException is thrown before the move; RunAsync then
            // deletes the temp file and the original stays as it was.
            if (o.AfterSuccess != OriginalAction.Delete) TrashOrDelete(job.SourcePath, job.SourceRoot, useTrash: true);
            // Without Delete, overwrite is false, so the move throws if the source is somehow
            // still present instead of replacing it.
            File.Move(plan.TempPath, plan.OutputPath, overwrite: o.AfterSuccess == OriginalAction.Delete);
        }
        else
        {
            File.Move(plan.TempPath, plan.OutputPath, overwrite: true);
        }

        // Missing sidecar temps are skipped and empty ones are deleted; the rest overwrite any
        // existing file at their final path.
        foreach (var sc in plan.Sidecars)
        {
            if (!File.Exists(sc.TempPath)) continue;
            var info = new FileInfo(sc.TempPath);
            if (info.Length == 0) { File.Delete(sc.TempPath); continue; }
            File.Move(sc.TempPath, sc.FinalPath, overwrite: true);
            if (o.PreserveDates) TrySetTimes(sc.FinalPath, srcTimes.Write, srcTimes.Create);
        }

        if (o.PreserveDates) TrySetTimes(plan.OutputPath, srcTimes.Write, srcTimes.Create);

        // The original is removed only after the new file is in place; Keep leaves it
        // untouched.
        if (!plan.ReplacesSource && o.AfterSuccess != OriginalAction.Keep && File.Exists(job.SourcePath))
        {
            TrashOrDelete(job.SourcePath, job.SourceRoot, useTrash: o.AfterSuccess == OriginalAction.MoveToTrash);
            Log.Info("  original " + (o.AfterSuccess == OriginalAction.MoveToTrash ? "moved to " + Trash.Name : "deleted") + ": " + job.SourcePath);
        }

        job.FinalOutputPath = plan.OutputPath;
        // The output is already in place, so a failure to read its size is ignored rather than
        // failing the job.
        try { job.OutputSize = new FileInfo(plan.OutputPath).Length; } catch { }
    }

    private static void TrashOrDelete(string path, string root, bool useTrash)
    {
        if (useTrash)
        {
            Exception? error = null;
            // A result with no entries means nothing was moved; the callback captures the cause
            // for the message.
            if (Trash.MoveToTrash([path], root, (_, ex) => error = ex).Count == 0)
                throw new ConversionException($"Could not move {Path.GetFileName(path)} to the {Trash.Name}: {error?.Message}");
        }
        else
        {
            File.Delete(path);
        }
    }

    private static void TrySetTimes(string path, DateTime write, DateTime create)
    {
        try
        {
            File.SetLastWriteTime(path, write);
            // Birth time (creation) can only be restored reliably on Windows and macOS; skipping it elsewhere is fine.
            if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
                File.SetCreationTime(path, create);
        }
        catch { /* not critical and not really recoverable */ }
    }

    private static void CleanupTemp(JobPlan plan)
    {
        // Covers the main temp file and every sidecar temp. A delete that throws is retried up to
        // 10 times, 200 ms apart (about 2 s), after which the file is left behind.
        foreach (var path in new[] { plan.TempPath }.Concat(plan.Sidecars.Select(s => s.TempPath)))
        {
            if (string.IsNullOrEmpty(path)) continue;
            for (int i = 0; i < 10; i++)
            {
                try { if (File.Exists(path)) File.Delete(path); break; }
                catch { Thread.Sleep(200); }
            }
        }
    }
}
