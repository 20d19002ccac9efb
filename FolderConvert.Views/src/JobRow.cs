using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Media;
using FolderConvert.Core;

namespace FolderConvert.Views;

/// <summary>
/// One row of the queue grid. The job is read again on each <see cref="Refresh"/>, and only
/// what changed is announced to the grid.
/// </summary>
public sealed class JobRow : INotifyPropertyChanged
{
    public JobRow(ConvertJob job)
    {
        Job = job;
        // Refresh fills every shown property. No handler can be attached yet, so its change events
        // reach nobody.
        Refresh();
    }

    public ConvertJob Job { get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised whenever a row's tick box changes, so the window can refilter and recount.</summary>
    public static event Action<JobRow>? IncludeChanged;

    /// <summary>The tick box: a ticked row converts, an unticked one is left out.</summary>
    public bool Include
    {
        // The tick box is the inverse of Job.Excluded; the row keeps no flag of its own.
        get => !Job.Excluded;
        set
        {
            // Setting the current value returns at once, so IncludeChanged fires only on a real
            // change.
            if (value == !Job.Excluded) return;
            Job.Excluded = !value;
            // Refresh runs before IncludeChanged, so the status already reads "Not selected" or
            // its planned text when the window recounts.
            Refresh();
            Raise();
            IncludeChanged?.Invoke(this);
        }
    }

    public JobStatus Status { get; private set; }
    public string FileName => Job.RelativePath;
    public long SortSize => Job.SourceSize;
    public string SizeText => Format.Size(Job.SourceSize);
    public double SortDuration { get; private set; }
    public string DurationText { get; private set; } = "";
    public string SourceText { get; private set; } = "";
    public string PlanText { get; private set; } = "";
    public string ToolTipText { get; private set; } = "";
    public double Progress { get; private set; }
    public bool ShowProgress { get; private set; }
    public string StatusIcon { get; private set; } = "";
    public IBrush StatusBrush { get; private set; } = Brushes.Gray;
    public string StatusText { get; private set; } = "";
    public string OutputText { get; private set; } = "";

    /// <summary>Reads the job again. True when anything shown changed.</summary>
    public bool Refresh()
    {
        var j = Job;
        // The results are joined with |= rather than ||, so every Set runs and raises its own
        // property even after an earlier one changed.
        var changed = Set(j.Status, Status, v => Status = v, nameof(Status));
        changed |= Set(j.Duration, SortDuration, v => SortDuration = v, nameof(SortDuration));
        changed |= Set(j.Duration > 0 ? Format.Duration(TimeSpan.FromSeconds(j.Duration)) : "", DurationText, v => DurationText = v, nameof(DurationText));
        // Until probe info exists, a probing job shows "Reading…" and any other job shows nothing.
        changed |= Set(j.Info?.Summary ?? (j.Status == JobStatus.Probing ? "Reading…" : ""), SourceText, v => SourceText = v, nameof(SourceText));
        // Without a plan, the error is shown in the plan column, as for a job whose planning
        // failed.
        changed |= Set(j.Plan?.Description ?? j.Error ?? "", PlanText, v => PlanText = v, nameof(PlanText));
        changed |= Set(j.Progress, Progress, v => Progress = v, nameof(Progress));
        changed |= Set(j.Status is JobStatus.Running or JobStatus.Paused, ShowProgress, v => ShowProgress = v, nameof(ShowProgress));

        var (icon, brush, text) = Describe(j);
        changed |= Set(icon, StatusIcon, v => StatusIcon = v, nameof(StatusIcon));
        changed |= Set(brush, StatusBrush, v => StatusBrush = v, nameof(StatusBrush));
        changed |= Set(text, StatusText, v => StatusText = v, nameof(StatusText));
        changed |= Set(j.Status == JobStatus.Done ? $"{Format.Size(j.OutputSize)} ({Format.SizeChange(j.SourceSize, j.OutputSize)})" : "",
            OutputText, v => OutputText = v, nameof(OutputText));

        var tip = new List<string> { j.SourcePath };
        if (j.Plan is { } plan)
        {
            tip.Add(plan.Description);
            // Once FinalOutputPath is set, it is shown in place of the planned path. An empty
            // planned path adds no arrow line.
            if (plan.OutputPath.Length > 0) tip.Add("→ " + (j.FinalOutputPath ?? plan.OutputPath));
        }
        // An error equal to the plan description is left out, so the tip never repeats the same
        // line.
        if (j.Error is { } error && error != j.Plan?.Description) tip.Add(error);
        tip.AddRange(j.Warnings.Select(w => "⚠ " + w));
        changed |= Set(string.Join(Environment.NewLine, tip), ToolTipText, v => ToolTipText = v, nameof(ToolTipText));
        return changed;
    }

    /// <summary>Icon, colour and text of the status column.</summary>
    private static (string, IBrush, string) Describe(ConvertJob j) => j.Status switch
    {
        JobStatus.Pending => ("…", Brushes.Gray, "Waiting"),
        JobStatus.Probing => ("…", Brushes.Gray, "Reading…"),
        JobStatus.Ready or JobStatus.Queued when j.Excluded => ("–", Brushes.Gray, "Not selected"),
        JobStatus.Ready => ("●", Brushes.SteelBlue, j.Plan?.Action == PlanAction.Remux ? "To remux" : "To convert"),
        JobStatus.Queued => ("⏳", Brushes.SteelBlue, "Queued"),
        JobStatus.Running => ("▶", Brushes.DodgerBlue, j.Message is "Verifying…" ? j.Message
            : Format.Percent(j.Progress) + (j.Speed > 0 ? $" · {j.Speed.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}x" : "")
              + (j.Eta is { } eta ? " · " + Format.Eta(eta) : "")),
        JobStatus.Paused => ("⏸", Brushes.DarkOrange, "Paused " + Format.Percent(j.Progress)),
        JobStatus.Done => ("✓", Brushes.SeaGreen, j.Message.Length > 0 ? j.Message : "Done"),
        JobStatus.Skipped => ("↷", Brushes.Gray, "Skipped"),
        JobStatus.Failed => ("✗", Brushes.IndianRed, "Failed"),
        _ => ("■", Brushes.DarkOrange, "Cancelled"),
    };

    /// <summary>
    /// The new value is stored and announced only when it differs by default equality. The return
    /// value tells Refresh whether anything shown changed.
    /// </summary>
    private bool Set<T>(T value, T current, Action<T> store, string name)
    {
        if (EqualityComparer<T>.Default.Equals(value, current)) return false;
        store(value);
        Raise(name);
        return true;
    }

    private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
