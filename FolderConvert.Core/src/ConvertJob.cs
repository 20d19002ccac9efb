/*
 * Holds the per-file record the queue works on. The constructor captures the source path, display
 * path, size and last-write time once, and later code fills in the probe result, plan, status and
 * live progress. IsRunnable and IsFinished derive scheduling decisions from Status, Excluded and
 * the plan's action. ResetForRetry clears the run-specific fields so the same job can be run
 * again.
 */
namespace FolderConvert.Core;

/// <summary>The runtime state of one file moving through the queue.</summary>
public sealed class ConvertJob
{
    public string SourcePath { get; }
    public string SourceRoot { get; }
    /// <summary>Path relative to the queue root (or just the file name) — used to show it.</summary>
    public string RelativePath { get; }
    public long SourceSize { get; }
    public DateTime SourceModified { get; }
    public MediaInfo? Info { get; set; }
    public JobPlan? Plan { get; set; }
    public bool Excluded { get; set; }
    /// <summary>
    /// A volatile field rather than a property, so a status written by the conversion task is seen
    /// by other threads that read it without a lock.
    /// </summary>
    public volatile JobStatus Status;
    public string Message { get; set; } = "";
    public string? Error { get; set; }
    public List<string> Warnings { get; } = [];
    public string FFmpegLog { get; set; } = "";

    // live progress
    public double Progress { get; set; }            // 0..1
    public double Speed { get; set; }               // realtime multiplier
    public TimeSpan? Eta { get; set; }
    public long OutputSize { get; set; }
    public DateTime? Started { get; set; }
    public DateTime? Finished { get; set; }
    public string? FinalOutputPath { get; set; }
    public string? CommandLine { get; set; }

    public ConvertJob(string path, string root)
    {
        SourcePath = path;
        SourceRoot = root;
        var rel = PathUtil.RelativeTo(root, path);
        // RelativeTo returning null or an empty string (path not under root) falls back to the
        // bare file name.
        RelativePath = rel is { Length: > 0 } ? rel : Path.GetFileName(path);
        // If the file cannot be read, SourceSize stays 0 and SourceModified stays default, but the
        // job is still created.
        try
        {
            var fi = new FileInfo(path);
            SourceSize = fi.Length;
            SourceModified = fi.LastWriteTime;
        }
        catch { }
    }

    public double Duration => Info?.Duration ?? 0;

    public bool IsFinished => Status is JobStatus.Done or JobStatus.Skipped or JobStatus.Failed or JobStatus.Cancelled;

    /// <summary>
    /// Runnable means not excluded, Ready or Queued, and planned as Convert or Remux; a null Plan
    /// is never runnable.
    /// </summary>
    public bool IsRunnable => !Excluded && Status is JobStatus.Ready or JobStatus.Queued && Plan?.Action is PlanAction.Convert or PlanAction.Remux;

    /// <summary>
    /// Info, Plan, Warnings and FFmpegLog are kept; only status, message, error, timing and output
    /// fields are cleared.
    /// </summary>
    public void ResetForRetry()
    {
        Status = JobStatus.Ready;
        Progress = 0; Speed = 0; Eta = null; Error = null; Message = "";
        OutputSize = 0; Finished = null; Started = null; FinalOutputPath = null;
    }
}
