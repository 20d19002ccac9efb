/*
 * Handles the window's user commands around the conversion queue: a right-click menu for the
 * selected rows, a details dialog, opening or revealing source and result files, CSV report
 * export, a log menu, keyboard shortcuts and the close sequence. Actions read the selection
 * through SelectedRows and take its first row where only one file makes sense, while the bulk
 * actions change every selected row and then call Tick once. Option handlers write into _options
 * and call OptionsChanged, but return early while _loading is set, so filling the controls from
 * settings does not feed back into the options. Closing saves the window size and settings only
 * after any running queue has been stopped.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using FolderConvert.Core;

namespace FolderConvert.Views;

public partial class MainWindow
{
    /// <summary>Right-click menu for one or more queue rows. ffmpeg's own command line (and
    /// its messages) are only available per file, so that stays single-selection.</summary>
    private ContextMenu BuildContextMenu()
    {
        var menu = new ContextMenu();
        // Every menu entry goes through this helper, so each action, even a synchronous one, is
        // wrapped in an AsyncCommand and must return a Task.
        void Add(string header, Func<Task> action)
            => menu.Items.Add(new MenuItem { Header = header, Command = new AsyncCommand(action) });

        Add("Details (format, plan, ffmpeg command)…", ShowDetailsAsync);
        menu.Items.Add(new Separator());
        Add("Play original", () => OpenAsync(r => r.Job.SourcePath));
        Add("Play result", () => OpenAsync(r => r.Job.FinalOutputPath));
        Add("Show original in file manager", () =>
        {
            // With nothing selected this passes null, and Reveal reports that in the status bar
            // instead of throwing.
            Reveal(SelectedRows().Select(r => r.Job.SourcePath).FirstOrDefault());
            return Task.CompletedTask;
        });
        Add("Show result in file manager", () =>
        {
            Reveal(SelectedRows().Select(r => r.Job.FinalOutputPath).FirstOrDefault());
            return Task.CompletedTask;
        });
        Add("Copy ffmpeg command", () =>
        {
            JobRow? row = SelectedRows().FirstOrDefault();
            // Prefers the command line the job recorded. Otherwise it rebuilds one from the
            // planned arguments and the ffmpeg path, but only when the plan has at least one
            // argument and _ff is set. With neither, nothing is copied.
            string? command = row?.Job.CommandLine
                              ?? (row?.Job.Plan is { Arguments.Count: > 0 } plan && _ff is not null
                                  ? FFmpeg.CommandLine(_ff.FFmpegPath, plan.Arguments)
                                  : null);
            // The clipboard is reached through the window's TopLevel, and the null-forgiving
            // operators assume the window is attached.
            return command is null ? Task.CompletedTask : TopLevel.GetTopLevel(this)!.Clipboard!.SetTextAsync(command);
        });
        menu.Items.Add(new Separator());
        // Include is set on every selected row before a single Tick, not one Tick per row.
        Add("Select (convert)", () => { SelectedRows().ForEach(r => r.Include = true); Tick(); return Task.CompletedTask; });
        Add("Deselect (skip)", () => { SelectedRows().ForEach(r => r.Include = false); Tick(); return Task.CompletedTask; });
        // Each selected job is reset individually, whatever its current status.
        Add("Convert again / retry", () => { SelectedRows().ForEach(r => r.Job.ResetForRetry()); Tick(); return Task.CompletedTask; });
        Add("Remove from list", () =>
        {
            RemoveSelected();
            return Task.CompletedTask;
        });

        return menu;
    }

    private async Task ShowDetailsAsync()
    {
        ConvertJob? job = SelectedRows().FirstOrDefault()?.Job;
        if (job is null) return;

        var text = new StringBuilder();
        // When the job has no Info, the source path stands in for the format details.
        text.AppendLine(job.Info?.Details() ?? job.SourcePath);
        text.AppendLine($"Status: {job.Status}  {job.Message}");

        JobPlan? plan = job.Plan;
        if (plan is not null)
        {
            text.AppendLine($"Plan:   {plan.Description}");
            // The output line appears only for a plan with a non-empty OutputPath, and
            // FinalOutputPath is shown instead whenever it is set.
            if (plan.OutputPath.Length > 0)
                text.AppendLine($"Output: {job.FinalOutputPath ?? plan.OutputPath}");
            foreach (SidecarFile sidecar in plan.Sidecars)
                text.AppendLine($"        {sidecar.FinalPath}");
        }

        // Sizes are shown only for Done jobs. The duration is appended only when both Started and
        // Finished exist, so a Done job missing either still shows its sizes.
        if (job.Status == JobStatus.Done)
            text.AppendLine($"Result: {Format.Size(job.SourceSize)} → {Format.Size(job.OutputSize)} ({Format.SizeChange(job.SourceSize, job.OutputSize)})"
                            + (job.Started is not null && job.Finished is not null
                                ? " in " + Format.Eta(job.Finished.Value - job.Started.Value) : ""));
        if (job.Error is not null) text.AppendLine($"Error:  {job.Error}");
        foreach (string warning in job.Warnings)
            text.AppendLine($"Note:   {warning}");

        // Same fallback as "Copy ffmpeg command": the recorded command first, then one rebuilt
        // from a non-empty argument list.
        string? command = job.CommandLine ?? (plan is { Arguments.Count: > 0 } && _ff is not null
            ? FFmpeg.CommandLine(_ff.FFmpegPath, plan.Arguments) : null);
        if (command is not null)
        {
            text.AppendLine();
            text.AppendLine("ffmpeg command:");
            text.AppendLine(command);
        }

        if (job.FFmpegLog.Length > 0)
        {
            text.AppendLine();
            text.AppendLine("ffmpeg messages:");
            text.AppendLine(job.FFmpegLog);
        }

        await Dialogs.ShowText(this, Path.GetFileName(job.SourcePath), text.ToString());
    }

    private async Task OpenAsync(Func<JobRow, string?> path)
    {
        string? file = SelectedRows().Select(path).FirstOrDefault();
        // File.Exists is false for a directory, so only an existing file is launched. A missing
        // result, such as one from a job that has not run yet, gives the status message.
        if (file is null || !File.Exists(file))
        {
            StatusText.Text = "The file does not exist (yet).";
            return;
        }
        await Launcher.LaunchFileInfoAsync(new FileInfo(file));
    }

    private void Reveal(string? path)
    {
        // Unlike OpenAsync, this accepts directories as well as files.
        if (string.IsNullOrEmpty(path) || (!File.Exists(path) && !Directory.Exists(path)))
        {
            StatusText.Text = "The file does not exist (yet).";
            return;
        }
        try
        {
            // Explorer's /select and macOS "open -R" highlight the item itself. On other systems
            // xdg-open opens the directory, or the file's parent folder, because it has no option
            // to select a file.
            if (OperatingSystem.IsWindows())
                Process.Start("explorer.exe", $"/select,\"{path}\"");
            else if (OperatingSystem.IsMacOS())
                Process.Start("open", ["-R", path]);
            else
                Process.Start(new ProcessStartInfo("xdg-open", Directory.Exists(path) ? path : Path.GetDirectoryName(path)!)
                {
                    UseShellExecute = false
                });
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not open the file manager: " + ex.Message;
        }
    }

    private async Task ExportReportAsync()
    {
        // With an empty list no picker is shown.
        if (_rows.Count == 0) return;
        IStorageFile? file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export report",
            SuggestedFileName = $"FolderConvert-{DateTime.Now:yyyy-MM-dd-HHmm}.csv",
            DefaultExtension  = "csv",
            FileTypeChoices   = [new FilePickerFileType("CSV (Excel, Numbers, LibreOffice)") { Patterns = ["*.csv"] }]
        });
        // Export happens only when the picked file has a local path. A cancelled picker or a
        // storage item without one ends here silently.
        if (file?.TryGetLocalPath() is not { } path) return;

        try
        {
            Report.WriteCsv(path, _rows.Select(r => r.Job));
            StatusText.Text = "Report saved: " + path;
        }
        catch (Exception ex)
        {
            // Write failures go to a dialog rather than the status bar.
            await Dialogs.Info(this, "Export failed", ex.Message);
        }
    }

    private void ShowLogMenu()
    {
        var menu = new MenuFlyout();
        var open = new MenuItem { Header = "Open today's log file" };
        open.Click += async (_, _) =>
        {
            if (File.Exists(Log.CurrentFile))
                await Launcher.LaunchFileInfoAsync(new FileInfo(Log.CurrentFile));
            else
                StatusText.Text = $"No log yet today ({Log.CurrentFile})";
        };
        var folder = new MenuItem { Header = "Open log folder" };
        folder.Click += async (_, _) =>
        {
            // The folder is created first so launching it works even before any log has been
            // written. CreateDirectory does nothing if it already exists.
            Directory.CreateDirectory(Log.Directory);
            await Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(Log.Directory));
        };
        menu.Items.Add(open);
        menu.Items.Add(folder);
        menu.Items.Add(new Separator());
        // A disabled entry that only displays the log folder path.
        menu.Items.Add(new MenuItem { Header = Log.Directory, IsEnabled = false });
        menu.ShowAt(LogButton);
    }

    /// <summary>
    /// async void because this is an event override. The base handler runs first, and keys it
    /// already handled are ignored. Control or Meta both count as the modifier, so the shortcuts
    /// work with Ctrl as well as Command.
    /// </summary>
    protected override async void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled) return;
        bool modifier = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);

        if (e.Key == Key.F5)
        {
            e.Handled = true;
            await ScanFromTextAsync();
        }
        else if (modifier && e.Key == Key.Return)
        {
            e.Handled = true;
            await StartAsync();
        }
        else if (modifier && e.Key == Key.O)
        {
            e.Handled = true;
            await BrowseSourceAsync();
        }
        else if (modifier && e.Key == Key.F)
        {
            e.Handled = true;
            SearchBox.Focus();
        }
    }

    /// <summary>
    /// Closing goes through this handler twice when a conversion is running. The first pass cancels
    /// the close and asks for confirmation. After "yes", _forceClose is set, the queue is stopped
    /// and up to 15 seconds are given to _runTask, with a timeout or fault ignored. Close() then
    /// re-enters this handler, which skips the prompt and saves the settings.
    /// </summary>
    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // While converting: the first attempt is cancelled so the user gets a yes/no; once
        // they say yes we close for real and give ffmpeg a few seconds to let go of the files.
        if (!_forceClose && _queue?.IsRunning == true)
        {
            e.Cancel = true;
            bool stop = await Dialogs.Confirm(this, "Still converting",
                "Videos are still being converted. Stop and quit?\n\nThe file that is being converted now is discarded; finished files are kept.",
                "Stop and quit", "Continue converting", true);
            if (!stop) return;
            _forceClose = true;
            Stop();
            Task? run = _runTask;
            if (run is not null)
                try { await run.WaitAsync(TimeSpan.FromSeconds(15)); } catch { /* best effort */ }
            Close();
            return;
        }

        // Reached for an ordinary close and for the second, forced pass. Background power, scan
        // and watcher work is cancelled before the settings are written.
        _forceClose = true;
        _powerCts?.Cancel();
        _scanCts?.Cancel();
        StopWatcher();
        _settings.WindowMaximized = WindowState == WindowState.Maximized;
        // Width and height are saved only in the Normal state, so maximized or minimized
        // dimensions never overwrite the restored size.
        if (WindowState == WindowState.Normal)
        {
            _settings.WindowWidth  = Width;
            _settings.WindowHeight = Height;
        }
        _settings.Save();
    }
    private void OnPresetChanged(object? _, SelectionChangedEventArgs e)
    {
        // Ignores the -1 index of an empty selection and any index beyond Preset.All, as well as
        // changes made while the UI is being loaded.
        if (_loading || PresetBox.SelectedIndex < 0 || PresetBox.SelectedIndex >= Preset.All.Count) return;
        // The preset writes into _options, and LoadOptionsToUi then pushes those values back into
        // the controls.
        Preset.All[PresetBox.SelectedIndex].ApplyTo(_options);
        LoadOptionsToUi();
        OptionsChanged();
    }

    private void UpdateOutputRadios()
    {
        NextToOriginalRadio.IsChecked = _options.OutputLocation == OutputLocation.NextToOriginal;
        SeparateFolderRadio.IsChecked = _options.OutputLocation == OutputLocation.SeparateFolder;
    }

    private void OnNextToOriginalChecked(object? _, RoutedEventArgs e)
    {
        // Only the radio that became checked writes the location, so one selection change leads to
        // a single OptionsChanged.
        if (_loading || NextToOriginalRadio.IsChecked != true) return;
        _options.OutputLocation = OutputLocation.NextToOriginal;
        OptionsChanged();
    }

    private void OnSeparateFolderChecked(object? _, RoutedEventArgs e)
    {
        if (_loading || SeparateFolderRadio.IsChecked != true) return;
        _options.OutputLocation = OutputLocation.SeparateFolder;
        OptionsChanged();
    }

    private async void OnOutputBrowseClicked(object? _, RoutedEventArgs e)
    {
        // A cancelled picker returns null and leaves the current folder and radio choice
        // unchanged.
        string? folder = await PickFolderAsync("Choose the output folder", OutputFolderBox.Text);
        if (folder is null) return;
        OutputFolderBox.Text = folder;
        SeparateFolderRadio.IsChecked = true;        // picking a folder implies that choice
    }

    private void OnOutputRecentClicked(object? _, RoutedEventArgs e)
        => ShowRecent(OutputRecentButton, _settings.RecentOutputFolders, folder =>
        {
            OutputFolderBox.Text          = folder;
            SeparateFolderRadio.IsChecked = true;
        });

    // ---------------------------------------------------------------- misc small bits

    private void UpdateJobsBox() => JobsBox.Value = _options.ParallelJobs;

    private void OnJobsChanged(object? _, NumericUpDownValueChangedEventArgs e)
    {
        if (_loading) return;
        // The control's value may be null, which counts as 1, and it is clamped to 1–8, so
        // entering 12 stores 8.
        _options.ParallelJobs = (int)Math.Clamp(JobsBox.Value ?? 1, 1, 8);
        OptionsChanged();
    }
}
