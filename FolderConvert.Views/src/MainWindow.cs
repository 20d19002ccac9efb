/*
 * Turns the job list of a ConvertQueue into grid rows and status text, and starts, pauses, stops
 * and watches conversion runs. Tick takes a snapshot through SyncRows, refreshes each JobRow, and
 * rebuilds the filtered grid when _viewDirty is set. It also replans once settings have been still
 * for 400 ms and writes the bottom status line. StartAsync validates the options, replans if
 * needed, prepares the output folder and confirms deletion, then hands off to RunQueueAsync.
 * RunQueueAsync awaits the queue, and its finally block clears the token, watcher and watch toggle
 * and shows the summary banner. A run that ends without being cancelled can lead into a sleep or
 * shutdown countdown, which Stop also cancels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using FolderConvert.Core;

namespace FolderConvert.Views;

/// <summary>Queue state lives in <see cref="ConvertQueue"/>;
/// this class only presents it and forwards user actions.</summary>
public partial class MainWindow : Window
{
    // ------------------------------------------------------------------ summaries

    /// <summary>One-line plan overview shown in the summary banner and the status bar.</summary>
    private string PlanSummary()
    {
        // Counts come from the rows last synced from the queue, not from a fresh queue snapshot.
        List<ConvertJob> jobs = _rows.Select(r => r.Job).ToList();
        if (jobs.Count == 0) return "Drop a folder with videos, choose a format and press Start.";

        // The pattern binds first, so this reads as (Ready or Queued) and a Convert plan; a job
        // with no plan fails the comparison and is not counted.
        int toConvert = jobs.Count(j => j.Status is JobStatus.Ready or JobStatus.Queued && j.Plan?.Action == PlanAction.Convert);
        int toRemux = jobs.Count(j => j.Status is JobStatus.Ready or JobStatus.Queued && j.Plan?.Action == PlanAction.Remux);
        int skipped = jobs.Count(j => j.Status == JobStatus.Skipped);
        int failed = jobs.Count(j => j.Status == JobStatus.Failed);
        // A finished job that is also excluded is left out here, so it is counted only under its
        // status.
        int excluded = jobs.Count(j => j.Excluded && !j.IsFinished);
        // The size total uses IsRunnable rather than the convert and remux counts above, so the
        // two can differ.
        long bytes = jobs.Where(j => j.IsRunnable).Sum(j => j.SourceSize);

        // Example: one job gives "1 video" and three give "3 videos"; every other part is added
        // only when its count is above zero.
        List<string> parts = new() { $"{jobs.Count} video{(jobs.Count == 1 ? "" : "s")}" };
        if (toConvert > 0) parts.Add($"{toConvert} to convert");
        if (toRemux > 0) parts.Add($"{toRemux} to remux (fast)");
        if (skipped > 0) parts.Add($"{skipped} skipped");
        if (failed > 0) parts.Add($"{failed} unreadable/failed");
        if (excluded > 0) parts.Add($"{excluded} not selected");
        if (bytes > 0) parts.Add(Format.Size(bytes));
        return string.Join(" · ", parts);
    }

    // ------------------------------------------------------------------ queue control

    private async Task StartAsync()
    {
        // Returns quietly if there is no queue or a run is already going, so a double click cannot
        // start a second run.
        if (_queue is null || _queue.IsRunning) return;

        // A non-null result is a message for the user; the run is refused until the settings are
        // changed.
        string? problem = Planner.ValidateOptions(_options, _ff);
        if (problem is not null)
        {
            await Dialogs.Info(this, "Check the settings", problem);
            return;
        }

        // Make sure the plan matches the very latest settings / manual overrides.
        if (_planDirty)
        {
            // Replanning comes before the pending count, so both the count and the run match the
            // latest settings and manual overrides.
            _queue.PlanAll();
            _planDirty = false;
        }

        int pending = _rows.Count(r => r.Job.IsRunnable);
        // With watching on, a run may start with nothing pending, since files found later are
        // added to the running queue.
        if (pending == 0 && WatchToggle.IsChecked != true)
        {
            await Dialogs.Info(this, "Nothing to convert",
                _rows.Count == 0 ? "Drop a folder with videos first." : "All files are skipped, finished or not selected.");
            return;
        }

        if (_options.OutputLocation == OutputLocation.SeparateFolder)
        {
            // An existing folder is accepted; the folder is added to the recent list only after it
            // exists.
            try { Directory.CreateDirectory(_options.OutputFolder); }
            catch (Exception ex)
            {
                await Dialogs.Info(this, "Output folder", "The output folder cannot be created:\n" + ex.Message);
                return;
            }
            AppSettings.AddRecent(_settings.RecentOutputFolders, _options.OutputFolder);
        }

        if (_options.AfterSuccess == OriginalAction.Delete)
        {
            // The warning states how many runnable files are affected, and the run is aborted if
            // the user cancels.
            bool ok = await Dialogs.Confirm(this, "Delete originals?",
                $"After each successful conversion the original file will be deleted permanently " +
                $"({pending} files).\n\nContinue?", "Convert and delete", "Cancel", true);
            if (!ok) return;
        }

        // Settings are saved before the run so they persist even if the app is closed mid-run.
        _settings.Save();
        await RunQueueAsync();
    }

    private async Task RunQueueAsync()
    {
        if (_queue is null || _queue.IsRunning) return;

        // Each run gets a new token source; the finally block below disposes it and clears the
        // field, which Stop uses to see whether a run exists.
        _runCts = new CancellationTokenSource();
        SummaryBanner.IsVisible = false;
        // The watch state is passed to the queue before RunAsync starts.
        _queue.KeepAlive = WatchToggle.IsChecked == true;
        if (WatchToggle.IsChecked == true)
            StartWatcher();

        // The task is stored before UpdateEnabledStates so the buttons already reflect the running
        // state.
        _runTask = _queue.RunAsync(_runCts.Token);
        UpdateEnabledStates();

        bool stopped = false;
        try
        {
            // Exceptions from the run are logged, not rethrown, so the cleanup and summary below
            // still happen.
            await _runTask;
        }
        catch (Exception ex)
        {
            Log.Error("Queue failed: " + ex);
        }
        finally
        {
            // Read before Dispose; a run ended by Stop counts as stopped and skips the power
            // countdown.
            stopped = _runCts.IsCancellationRequested;
            _runCts.Dispose();
            _runCts = null;
            _runTask = null;
            StopWatcher();
            if (WatchToggle.IsChecked == true) WatchToggle.IsChecked = false;
            // A final Tick pulls the end states into the rows before the summary is built from
            // them.
            Tick();
            ShowSummary(stopped);
            UpdateEnabledStates();
            Title = "FolderConvert — Convert all videos in a folder";
        }

        // The countdown follows only a run that was neither stopped nor ended by a forced close,
        // and only if a power action is set.
        if (!stopped && !_forceClose && _settings.WhenDone != WhenDone.Nothing)
            await PowerCountdownAsync(_settings.WhenDone);
    }

    private void TogglePause()
    {
        if (_queue is null || !_queue.IsRunning) return;
        // The same button both pauses and resumes; the label is updated in UpdateEnabledStates.
        if (_queue.IsPaused) _queue.Resume(); else _queue.Pause();
        UpdateEnabledStates();
    }

    private void Stop()
    {
        // Runs before the run check, so Stop also works when only the countdown is active.
        _powerCts?.Cancel();          // also cancels the sleep/shutdown countdown
        if (_runCts is null) return;
        if (_queue?.IsPaused == true) _queue.Resume();   // a paused task must wake up to exit
        _runCts.Cancel();
        StatusText.Text = "Stopping…";
    }

    private async Task WatchChangedAsync()
    {
        if (_queue is null) return;
        if (WatchToggle.IsChecked == true)
        {
            // Only folders that still exist are watched; if none are left, the toggle is reset and
            // the user is told.
            var roots = _sources.Where(Directory.Exists).ToList();
            if (roots.Count == 0)
            {
                WatchToggle.IsChecked = false;
                await Dialogs.Info(this, "Watch folder", "Choose a folder first (drop it or use Browse…).");
                return;
            }
            if (_queue.IsRunning)
            {
                // When a run is already going, watching is attached to it instead of starting a
                // new run.
                _queue.KeepAlive = true;
                StartWatcher();
            }
            else
            {
                await StartAsync();       // starts the queue; watching begins once it runs
                // If StartAsync declined, for example through a settings problem or a cancelled
                // dialog, the toggle is unchecked so it does not claim to be watching.
                if (_queue?.IsRunning != true && WatchToggle.IsChecked == true)
                    WatchToggle.IsChecked = false;
            }
        }
        else
        {
            StopWatcher();
            _queue.KeepAlive = false;
        }
        UpdateEnabledStates();
    }

    private void StartWatcher()
    {
        // Does nothing if a watcher already exists, so calling it twice does not create a
        // duplicate.
        if (_watcher is not null || _queue is null) return;
        var roots = _sources.Where(Directory.Exists).ToList();
        if (roots.Count == 0) return;

        // The options are passed as a lambda so the watcher reads the current settings; the queued
        // source paths are passed so files already listed are known to it.
        _watcher = new FolderWatcher(roots, () => _options,
            _queue.Snapshot().Select(j => j.SourcePath));
        // The handler captures this queue instance, so found files go to the queue that was
        // current when watching began.
        var queue = _queue;
        _watcher.FileReady += (path, root) => queue.Add(new[] { (path, root) });
    }

    private void StopWatcher()
    {
        _watcher?.Dispose();
        _watcher = null;
    }

    /// <summary>The “how did it go” banner.</summary>
    private void ShowSummary(bool stopped)
    {
        // Only jobs that actually started count, so a run that processed nothing leaves the banner
        // hidden.
        List<ConvertJob> jobs = _rows.Select(r => r.Job).Where(j => j.Started != null).ToList();
        if (jobs.Count == 0) return;

        List<ConvertJob> done = jobs.Where(j => j.Status == JobStatus.Done).ToList();
        int failed = jobs.Count(j => j.Status == JobStatus.Failed);
        // Input and output sizes are summed over finished jobs only, so the size change compares
        // matching files.
        long inBytes = done.Sum(j => j.SourceSize), outBytes = done.Sum(j => j.OutputSize);

        var sb = new System.Text.StringBuilder();
        // Stopped takes priority over failures, and failures over plain success, for the banner's
        // leading word.
        sb.Append(stopped ? "■ Stopped. " : failed > 0 ? "⚠ Finished with problems. " : "✓ Finished. ");
        sb.Append($"{done.Count} converted");
        if (done.Count > 0)
            sb.Append($" ({Format.Size(inBytes)} → {Format.Size(outBytes)}, {Format.SizeChange(inBytes, outBytes)})");
        if (failed > 0)
            sb.Append($", {failed} failed — see the list (filter “Failed”), double-click for details");

        DateTime from = jobs.Min(j => j.Started!.Value);
        // Time spans from the earliest start to the latest finish. If nothing has finished, it
        // runs to now; for example, a start at 10:00 and a last finish at 10:42 gives 42 minutes.
        DateTime to = jobs.Where(j => j.Finished != null).Select(j => j.Finished!.Value).DefaultIfEmpty(DateTime.Now).Max();
        sb.Append($". Time: {Format.Eta(to - from)}.");

        SummaryText.Text = sb.ToString();
        // Green if neither stopped nor failed; red only when there were failures and nothing
        // converted; otherwise yellow, covering stopped runs and mixed results.
        SummaryBanner.Background = stopped || failed > 0
            ? (failed > 0 && done.Count == 0 ? Palette.ErrorBg : Palette.WarningBg)
            : Palette.OkBg;
        SummaryBanner.IsVisible = true;
        StatusText.Text = PlanSummary();
    }

    private async Task PowerCountdownAsync(WhenDone action)
    {
        // Stored in a field so Stop can cancel it and UpdateEnabledStates keeps the Stop button on
        // during the countdown.
        _powerCts = new CancellationTokenSource();
        var token = _powerCts.Token;
        string what = action == WhenDone.Sleep ? "Going to sleep" : "Shutting down";
        try
        {
            StopButton.IsEnabled = true;              // lets the user cancel
            // Sixty one-second waits give about a minute; cancelling the token makes Task.Delay
            // throw OperationCanceledException, which the catch turns into a message.
            for (int s = 60; s > 0; s--)
            {
                StatusText.Text = $"{what} in {s} seconds — press Stop to cancel.";
                await Task.Delay(1000, token);
            }
            // Settings are saved before the machine sleeps or shuts down.
            _settings.Save();
            PowerActions.Run(action);
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = what + " cancelled.";
        }
        finally
        {
            _powerCts = null;
            UpdateEnabledStates();
        }
    }

    // ------------------------------------------------------------------ timer / view

    /// <summary>Timer tick: pull data models from the queue, refresh the visible rows and the bottom area.</summary>
    private void Tick()
    {
        SyncRows();

        // Refresh reports whether the row changed; |= makes sure every row is refreshed, not just
        // rows up to the first change.
        bool anyChanged = false;
        foreach (JobRow row in _rows)
            anyChanged |= row.Refresh();
        // Filter index 0 shows all rows, so row changes only alter membership when a filter is
        // chosen.
        if (anyChanged && FilterBox.SelectedIndex > 0)      // a filtered view can gain/lose rows
            _viewDirty = true;
        if (_viewDirty)
            RebuildView();

        // Debounces replanning: it waits until 400 ms have passed since _planDirtySince and never
        // replans during a run. A change at t is applied by the first tick after t+400 ms.
        if (_planDirty && _queue is { IsRunning: false } && DateTime.Now - _planDirtySince > TimeSpan.FromMilliseconds(400))
        {
            _planDirty = false;
            _queue.PlanAll();
            foreach (JobRow row in _rows) row.Refresh();
            _viewDirty = true;
            UpdateEnabledStates();   // Retry failed and Clear finished follow the new plans
            // While probing, the status line shows probe progress, so the plan summary is not
            // written over it.
            if (_probeTotal == 0) StatusText.Text = PlanSummary();
        }

        EmptyHint.IsVisible = _rows.Count == 0;

        // Bottom area: probing vs conversion vs idle.
        if (_probeTotal > 0)
        {
            OverallProgress.IsVisible = true;
            // Example: 3 of 12 files probed gives a bar value of 0.25.
            OverallProgress.Value = (double)_probeDone / _probeTotal;
            StatusText.Text = $"Reading media info… {_probeDone} of {_probeTotal}";
        }
        else if (_queue is { IsRunning: true })
        {
            var (fraction, eta, done, total) = _queue.Overall();
            OverallProgress.IsVisible = true;
            OverallProgress.Value = fraction;

            var active = _rows.Where(r => r.Status is JobStatus.Running or JobStatus.Paused)
                              .Select(r => r.Job).ToList();
            var line = new System.Text.StringBuilder();
            if (_queue.IsPaused) line.Append("Paused · ");
            line.Append($"{done} of {total} files · {Format.Percent(fraction)}");
            // The time left is hidden while paused, since it would not count down.
            if (eta is { } remaining && !_queue.IsPaused) line.Append($" · about {Format.Eta(remaining)} left");
            // One active job shows its path; several show only their count.
            if (active.Count == 1) line.Append($" · {active[0].RelativePath}");
            else if (active.Count > 1) line.Append($" · {active.Count} files at once");
            if (_watcher is not null) line.Append(" · watching for new files");
            StatusText.Text = line.ToString();
            Title = Format.Percent(fraction) + " · FolderConvert";
        }
        else if (_powerCts is null)     // not converting and no countdown running
        {
            OverallProgress.IsVisible = false;
        }
    }

    /// <summary>Creates/removes/reorders rows so they match the queue's job list.</summary>
    private void SyncRows()
    {
        if (_queue is null) return;
        var snapshot = _queue.Snapshot();
        // Quick exit when the count matches and every job already has a row, so the common tick
        // does no list work.
        if (snapshot.Count == _rows.Count && snapshot.All(_rowMap.ContainsKey))
            return;

        var alive = snapshot.ToHashSet();
        // Rows whose jobs left the queue are removed first; new jobs are then added in snapshot
        // order.
        foreach (JobRow row in _rows.Where(r => !alive.Contains(r.Job)).ToList())
        {
            _rows.Remove(row);
            _rowMap.Remove(row.Job);
        }
        foreach (ConvertJob job in snapshot.Where(j => !_rowMap.ContainsKey(j)))
        {
            var row = new JobRow(job);
            _rowMap[job] = row;
            _rows.Add(row);
        }
        _viewDirty = true;
    }

    /// <summary>Applies the search/filter to the visible grid, in the queue's current order.</summary>
    private void RebuildView()
    {
        _viewDirty = false;
        string search = SearchBox.Text?.Trim() ?? "";
        int filter = FilterBox.SelectedIndex;

        List<JobRow> wanted = _rows.Where(r =>
        {
            JobStatus status = r.Status;
            // Filter indexes: 1 pending, 2 active, 3 done, 4 failed or cancelled, 5 skipped, 6 not
            // selected; any other index shows everything.
            bool statusOk = filter switch
            {
                1 => r.Job.IsRunnable || status is JobStatus.Ready or JobStatus.Queued && r.Job.Plan?.Action is PlanAction.Convert or PlanAction.Remux,
                2 => status is JobStatus.Running or JobStatus.Paused,
                3 => status == JobStatus.Done,
                4 => status is JobStatus.Failed or JobStatus.Cancelled,
                5 => status == JobStatus.Skipped,
                6 => r.Job.Excluded,
                _ => true,
            };
            // Search matches the file name only, as a case-insensitive substring.
            bool searchOk = search.Length == 0 || r.FileName.Contains(search, StringComparison.OrdinalIgnoreCase);
            return statusOk && searchOk;
        }).ToList();

        // If the visible rows and their order are unchanged, the grid is left alone and
        // ItemsSource is not reset.
        if (_view.SequenceEqual(wanted)) return;

        // Keep the selection (by object, not by position).
        HashSet<JobRow> selected = SelectedRows().ToHashSet();
        _view = new ObservableCollection<JobRow>(wanted);
        QueueGrid.ItemsSource = _view;
        // Only selected rows that are still visible after filtering are selected again.
        foreach (JobRow row in wanted.Where(selected.Contains))
            QueueGrid.SelectedItems.Add(row);

        UpdateEnabledStates();
    }

    /// <summary>Enables/disables controls to match the current state.</summary>
    private void UpdateEnabledStates()
    {
        bool running = _queue?.IsRunning == true;
        bool ffmpegOk = _ff is not null;

        // Start needs ffmpeg, no run, no probing in progress, and settings that pass validation.
        StartButton.IsEnabled = ffmpegOk && !running && _probeTotal == 0
                                && Planner.ValidateOptions(_options, _ff) is null;
        PauseButton.IsEnabled = running;
        PauseButton.Content = _queue?.IsPaused == true ? "▶  Resume" : "⏸  Pause";
        // Stop stays enabled during the power countdown so it can be cancelled.
        StopButton.IsEnabled = running || _powerCts is not null;

        ScanButton.IsEnabled = ffmpegOk;
        BrowseButton.IsEnabled = AddFilesButton.IsEnabled = ffmpegOk;
        PresetBox.IsEnabled = !running;

        // Output-affecting settings are locked while conversion runs.
        foreach (Control c in new Control[]
        {
            ContainerBox, VideoBox, AudioBox, SmartCopyBox, SkipCompatibleBox, AudioTracksBox, ChannelsBox, SubtitlesBox, AddStereoBox,
            NextToOriginalRadio, SeparateFolderRadio, OutputBrowseButton, OutputRecentButton,
            SuffixBox, ExistingBox, OriginalBox, PreserveDatesBox, VerifyBox, JobsBox,
            ExtensionsBox, ExcludeBox, ExtraArgsBox, DeinterlaceBox, ToneMapBox, FallbackBox, LowPriorityBox,
            FFmpegPathBox, FFmpegBrowseButton, SubfoldersBox,
        })
            c.IsEnabled = !running;

        if (running)
        {
            ResolutionBox.IsEnabled = HardwareBox.IsEnabled = SpeedBox.IsEnabled = QualityBox.IsEnabled = false;
            LanguagesBox.IsEnabled = BitrateBox.IsEnabled = false;
            OutputFolderBox.IsEnabled = KeepStructureBox.IsEnabled = false;
        }
        else
        {
            // When idle, some controls depend on other settings; for example, video copy disables
            // the encoder controls.
            ResolutionBox.IsEnabled = HardwareBox.IsEnabled =
                SpeedBox.IsEnabled = QualityBox.IsEnabled = _options.VideoCodec != VideoCodec.Copy;
            LanguagesBox.IsEnabled = _options.AudioTracks == AudioTrackMode.Languages;
            BitrateBox.IsEnabled = !(_options.AudioCodec is AudioCodec.Copy or AudioCodec.Flac);
            OutputFolderBox.IsEnabled = KeepStructureBox.IsEnabled = _options.OutputLocation == OutputLocation.SeparateFolder;
            // Overrides the loop above, so this box is enabled only when idle and saving next to
            // the original.
            SkipCompatibleBox.IsEnabled = _options.OutputLocation == OutputLocation.NextToOriginal;
        }

        RetryButton.IsEnabled = _rows.Any(r => r.Status is JobStatus.Failed or JobStatus.Cancelled);
        ClearButton.IsEnabled = _rows.Any(r => r.Job.IsFinished);
        ExportButton.IsEnabled = _rows.Count > 0;
    }

    private List<JobRow> SelectedRows()
        => QueueGrid.SelectedItems?.OfType<JobRow>().ToList() ?? new List<JobRow>();

    private void RemoveSelected()
    {
        var rows = SelectedRows();
        if (rows.Count == 0 || _queue is null) return;
        _queue.Remove(rows.Select(r => r.Job));
        // Syncing right away removes the rows at once instead of waiting for the next tick.
        SyncRows();
        StatusText.Text = PlanSummary();
    }
}
