/*
 * Drives the real MainWindow headlessly on Avalonia's UI thread: each test builds a folder of
 * generated clips, acts on controls found by name, then polls until queue rows, status text or
 * banners reach the expected state. HeadlessApp starts one headless session that the tests share,
 * and Ui dispatches a test body onto it. Open deletes the settings file before creating a window,
 * while closing a window saves its settings, which several tests read back through
 * AppSettings.Load or the CLI parser. JobRowTests checks JobRow's texts and change notifications
 * against a ConvertJob without any window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using FolderConvert.Cli;
using FolderConvert.Core;
using FolderConvert.Views;
using static FolderConvert.Tests.TestEnv;

namespace FolderConvert.Tests;

/// <summary>The real App and MainWindow, headless.</summary>
public static class HeadlessApp
{
    /// <summary>
    /// Avalonia's headless session is started with this class as its entry type and builds the App
    /// through this method, so the real App is used with the headless platform instead of a
    /// display.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// PerAssembly isolation keeps one application and dispatcher for all tests in the assembly.
    /// The field is created on first use of HeadlessApp, so the first Ui call pays the startup
    /// cost.
    /// </summary>
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(HeadlessApp), AvaloniaTestIsolationLevel.PerAssembly);

    /// <summary>Runs a test on the UI thread.</summary>
    public static Task Ui(Func<Task> test) => Session.Dispatch(async () => { await test(); return true; }, default);
}

/// <summary>
/// Each test creates its own numbered folder through NewDir, so files and outputs never collide
/// between tests even though the app instance is shared.
/// </summary>
public class WindowTests
{
    /// <summary>
    /// The null-forgiving lookup means a misspelt control name fails later as a
    /// NullReferenceException at the point of use, not here.
    /// </summary>
    private static T C<T>(MainWindow w, string name) where T : Control => w.FindControl<T>(name)!;
    /// <summary>
    /// Reads the grid's ItemsSource, which is the filtered and searched view, so rows hidden by
    /// FilterBox or SearchBox are not counted.
    /// </summary>
    private static List<JobRow> Rows(MainWindow w) => C<DataGrid>(w, "QueueGrid").ItemsSource!.Cast<JobRow>().ToList();
    /// <summary>
    /// Raises the routed Click event directly on the control instead of simulating pointer input.
    /// </summary>
    private static void Click(Control c) => c.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    /// <summary>
    /// Returns an empty string for a null Text so StartsWith and Equal checks never throw.
    /// </summary>
    private static string Status(MainWindow w) => C<TextBlock>(w, "StatusText").Text ?? "";

    /// <summary>
    /// Polls done every 100 ms and fails with "timed out" once the deadline passes. Awaiting
    /// Task.Delay yields the UI thread, so the window keeps processing scans, bindings and job
    /// updates between checks; done is tested before the deadline check, so an already true
    /// condition returns at once.
    /// </summary>
    private static async Task Until(Func<bool> done, int seconds = 60)
    {
        var deadline = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.Now < deadline, "timed out");
            await Task.Delay(100);
        }
    }

    /// <summary>The modal dialog the window shows, with its text and its buttons.</summary>
    private static async Task<(string Text, List<Button> Buttons)> DialogAsync(MainWindow w)
    {
        await Until(() => w.OwnedWindows.Count > 0);
        // The last owned window is the dialog opened most recently.
        var dialog = w.OwnedWindows[^1];
        // The first TextBlock in logical order is taken as the message; buttons keep logical
        // order, so index 0 is the first one laid out in the dialog.
        return (dialog.GetLogicalDescendants().OfType<TextBlock>().First().Text ?? "", dialog.GetLogicalDescendants().OfType<Button>().ToList());
    }

    /// <summary>A window on the folder, with default settings: each window saves its own when it closes.</summary>
    private static MainWindow Open(string dir)
    {
        // A previous window saved its choices on close (MKV container, slowest speed, window
        // width), so the file is removed to start each window from defaults.
        if (File.Exists(AppPaths.SettingsFile)) File.Delete(AppPaths.SettingsFile);
        // Setting StartupPaths before Show makes the window scan the folder as soon as it opens.
        var w = new MainWindow { StartupPaths = [dir] };
        w.Show();
        return w;
    }

    /// <summary>Opens the window on a folder with an AVI, an MKV and a file that is no video.</summary>
    private static async Task<(MainWindow, string)> OpenAsync(string name)
    {
        var dir = NewDir(name);
        Avi(Path.Join(dir, "a.avi"));
        // Placed in a subfolder, so the scan must recurse and name it "sub/b.mkv".
        Mkv(Path.Join(dir, "sub", "b.mkv"));
        // Eight bytes of text behind a video extension, so probing fails and the row ends as
        // Failed.
        File.WriteAllText(Path.Join(dir, "c.mp4"), "no video");
        var w = Open(dir);
        // Pending and Probing are the states before probing has finished; all three rows must
        // leave them before the plans can be checked.
        await Until(() => Rows(w).Count == 3 && Rows(w).All(r => r.Status is not (JobStatus.Pending or JobStatus.Probing)));
        return (w, dir);
    }

    [Fact]
    public Task ScanShowsOneRowPerVideoWithItsPlan() => HeadlessApp.Ui(async () =>
    {
        var (w, dir) = await OpenAsync("ui-scan");
        Assert.StartsWith("ffmpeg " + FF.ShortVersion, C<TextBlock>(w, "FFmpegText").Text);
        Assert.False(C<Border>(w, "FFmpegBanner").IsVisible);
        var rows = Rows(w);
        Assert.Equal(["a.avi", "c.mp4", "sub/b.mkv"], rows.Select(r => r.FileName));
        Assert.Equal(("MPEG-4 320×240 · MP3 mono", "0:02", "To convert"), (rows[0].SourceText, rows[0].DurationText, rows[0].StatusText));
        Assert.Equal("Video MPEG-4 → H.264 · Audio MP3 → AAC mono", rows[0].PlanText);
        Assert.Equal(("Failed", "Cannot read: moov atom not found"), (rows[1].StatusText, rows[1].PlanText));
        // The status total subtracts 8 bytes: the failed c.mp4 holds the 8-byte text "no video",
        // so only readable videos count toward the size.
        Assert.Equal("3 videos · 2 to convert · 1 unreadable/failed · " + Format.Size(rows.Sum(r => r.SortSize) - 8), Status(w));

        C<TextBox>(w, "SourcePath").Text = Path.Join(dir, "missing");
        // Pressing Enter in the path box with a missing folder reports it in the status line
        // instead of scanning.
        C<TextBox>(w, "SourcePath").RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        Assert.Equal("Not found: " + Path.Join(dir, "missing"), Status(w));
        w.Close();
    });

    [Fact]
    public Task OptionsReplanAndValidate() => HeadlessApp.Ui(async () =>
    {
        var (w, _) = await OpenAsync("ui-options");
        C<ComboBox>(w, "PresetBox").SelectedIndex = Preset.All.ToList().FindIndex(p => p.Id == "remux-mkv");
        // Row plans are rebuilt asynchronously after a preset change, hence the poll; the
        // container box is set by the preset at the same time.
        await Until(() => Rows(w)[0].PlanText == "Remux · Video MPEG-4 copied · Audio MP3 copied");
        Assert.Equal("MKV", C<ComboBox>(w, "ContainerBox").SelectedItem);

        C<ComboBox>(w, "ContainerBox").SelectedIndex = 3;   // WebM, with H.264 chosen below
        C<ComboBox>(w, "VideoBox").SelectedIndex = 1;
        // Validation updates synchronously, so the banner, disabled Start button and custom-preset
        // state are asserted without waiting.
        Assert.True(C<Border>(w, "ValidationBanner").IsVisible);
        Assert.StartsWith("WebM can only hold VP9 or AV1 video.", C<TextBlock>(w, "ValidationText").Text);
        Assert.False(C<Button>(w, "StartButton").IsEnabled);
        Assert.Equal("Your own combination of settings.", C<TextBlock>(w, "PresetDescription").Text);
        // One past the last preset index is the entry for a custom combination.
        Assert.Equal(Preset.All.Count, C<ComboBox>(w, "PresetBox").SelectedIndex);

        C<ComboBox>(w, "VideoBox").SelectedIndex = 4;   // VP9
        C<ComboBox>(w, "AudioBox").SelectedIndex = 4;   // Opus
        Assert.True(C<Button>(w, "StartButton").IsEnabled);
        await Until(() => Rows(w)[0].PlanText.StartsWith("Video MPEG-4 → VP9"));
        // Index 2 of OriginalBox shows a warning about permanent deletion in the same validation
        // text.
        C<ComboBox>(w, "OriginalBox").SelectedIndex = 2;
        Assert.StartsWith("Originals will be deleted permanently", C<TextBlock>(w, "ValidationText").Text);
        w.Close();
    });

    [Fact]
    public Task StartConvertsTheSelectedRowsAndSavesSettings() => HeadlessApp.Ui(async () =>
    {
        var (w, dir) = await OpenAsync("ui-start");
        // Unticking the MKV row leaves only a.avi to convert, since c.mp4 already failed.
        Rows(w).Single(r => r.FileName == "sub/b.mkv").Include = false;
        C<ComboBox>(w, "ContainerBox").SelectedIndex = 1;   // MKV
        await Task.Delay(600);
        Click(C<Button>(w, "StartButton"));
        await Until(() => C<Border>(w, "SummaryBanner").IsVisible);
        Assert.Equal(JobStatus.Done, Rows(w)[0].Status);
        Assert.True(File.Exists(Path.Join(dir, "a.mkv")));
        // The excluded MKV must not have produced any output next to it.
        Assert.False(File.Exists(Path.Join(dir, "sub", "b.mkv.mkv")));
        Assert.StartsWith("✓ Finished. 1 converted (", C<TextBlock>(w, "SummaryText").Text);
        // Parsing --app-settings reads the saved settings while the window is still open, showing
        // that Start saved the chosen container.
        Assert.Equal(Container.Mkv, CliArgs.Parse(["--app-settings"]).BuildOptions().Container);

        w.Width = 1234;
        w.Close();
        // Closing the window saves its width, which is read back here.
        Assert.Equal(1234, AppSettings.Load().WindowWidth);
    });

    /// <summary>Starts converting a minute of 720p at the slowest speed, long enough to act on.</summary>
    private static async Task<(MainWindow, string)> ConvertLongAsync(string name)
    {
        var dir = NewDir(name);
        // One minute of 1280×720 MPEG-4 with no audio gives a conversion long enough to pause,
        // stop or close during.
        Video(Path.Join(dir, "long.avi"), "-f lavfi -i testsrc=s=1280x720:d=60", "-c:v mpeg4 -q:v 20");
        var w = Open(dir);
        await Until(() => Rows(w).Count == 1 && Rows(w)[0].Status == JobStatus.Ready);
        // Index 4 is the slowest speed; ClosingWhileConvertingAsksFirst later finds
        // EncoderSpeed.Slowest in the saved settings.
        C<ComboBox>(w, "SpeedBox").SelectedIndex = 4;
        Click(C<Button>(w, "StartButton"));
        await Until(() => Rows(w)[0].Status == JobStatus.Running);
        return (w, dir);
    }

    [Fact]
    public Task PauseResumeAndStop() => HeadlessApp.Ui(async () =>
    {
        var (w, dir) = await ConvertLongAsync("ui-stop");
        Click(C<Button>(w, "PauseButton"));
        // Both the row state and the status prefix must change, since they are updated separately.
        await Until(() => Rows(w)[0].Status == JobStatus.Paused && Status(w).StartsWith("Paused · "));
        Assert.Equal("▶  Resume", C<Button>(w, "PauseButton").Content);
        Click(C<Button>(w, "PauseButton"));
        await Until(() => Rows(w)[0].Status == JobStatus.Running);
        Click(C<Button>(w, "StopButton"));
        await Until(() => C<Border>(w, "SummaryBanner").IsVisible);
        Assert.Equal(("Cancelled", JobStatus.Cancelled), (Rows(w)[0].StatusText, Rows(w)[0].Status));
        Assert.StartsWith("■ Stopped. 0 converted", C<TextBlock>(w, "SummaryText").Text);
        // After Stop only the source is left in the folder, so the partial output is removed.
        Assert.Equal(["long.avi"], Directory.GetFiles(dir).Select(Path.GetFileName));
        w.Close();
    });

    [Fact]
    public Task ClosingWhileConvertingAsksFirst() => HeadlessApp.Ui(async () =>
    {
        var (w, _) = await ConvertLongAsync("ui-close");
        // Closing while a job runs opens a confirmation dialog instead of closing the window.
        w.Close();
        var (text, buttons) = await DialogAsync(w);
        Assert.StartsWith("Videos are still being converted. Stop and quit?", text);
        Click(buttons.Single(b => (string?)b.Content == "Continue converting"));
        // Choosing "Continue converting" closes only the dialog and leaves the job running.
        await Until(() => w.OwnedWindows.Count == 0);
        Assert.Equal(JobStatus.Running, Rows(w)[0].Status);

        w.Close();
        Click((await DialogAsync(w)).Buttons.Single(b => (string?)b.Content == "Stop and quit"));
        await Until(() => !w.IsVisible);
        Assert.Equal(JobStatus.Cancelled, Rows(w)[0].Status);
        // The window saved the speed from ConvertLongAsync when it finally closed.
        Assert.Equal(EncoderSpeed.Slowest, AppSettings.Load().Options.Speed);
    });

    [Fact]
    public Task FilterSearchSelectRemoveClearAndRetry() => HeadlessApp.Ui(async () =>
    {
        var (w, dir) = await OpenAsync("ui-rows");
        var filter = C<ComboBox>(w, "FilterBox");
        filter.SelectedIndex = 4;   // Failed
        await Until(() => Rows(w).Count == 1);
        Assert.Equal("c.mp4", Rows(w)[0].FileName);
        filter.SelectedIndex = 0;
        // Searching "B.MKV" finds "sub/b.mkv", so matching ignores case and looks at the relative
        // path.
        C<TextBox>(w, "SearchBox").Text = "B.MKV";
        await Until(() => Rows(w).Count == 1 && Rows(w)[0].FileName == "sub/b.mkv");
        C<TextBox>(w, "SearchBox").Text = "";
        await Until(() => Rows(w).Count == 3);

        Click(C<Button>(w, "SelectNoneButton"));
        Assert.All(Rows(w), r => Assert.False(r.Include));
        // Index 6 shows rows that are not selected; after Select none that is all three.
        filter.SelectedIndex = 6;   // Not selected
        await Until(() => Rows(w).Count == 3);
        filter.SelectedIndex = 0;
        Click(C<Button>(w, "SelectAllButton"));

        var grid = C<DataGrid>(w, "QueueGrid");
        grid.SelectedItems.Add(Rows(w)[2]);
        // Space is sent with the tunnel route to the grid and toggles Include on the selected
        // rows; row 2 is sub/b.mkv, which Remove then drops.
        grid.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Space, Route = RoutingStrategies.Tunnel });
        Assert.False(Rows(w)[2].Include);
        Click(C<Button>(w, "RemoveButton"));
        await Until(() => Rows(w).Count == 2);

        File.Delete(Path.Join(dir, "c.mp4"));
        // Replaces the text file with a real AVI under the same .mp4 name, so Retry can probe it
        // successfully; row 1 is c.mp4 and returns to Pending.
        Avi(Path.Join(dir, "c.mp4"));
        Click(C<Button>(w, "RetryButton"));
        await Until(() => Rows(w)[1].Status == JobStatus.Pending);
        Click(C<Button>(w, "StartButton"));
        await Until(() => C<Border>(w, "SummaryBanner").IsVisible);
        Assert.Equal([JobStatus.Done, JobStatus.Done], Rows(w).Select(r => r.Status));
        // The output name for c.mp4 would be its own name, so it is written as "c
        // (converted).mp4".
        Assert.True(File.Exists(Path.Join(dir, "c (converted).mp4")));
        grid.SelectedItems.Clear();
        grid.SelectedItems.Add(Rows(w)[0]);
        // The context menu's command removes the grid's selected row, here a.avi.
        grid.ContextMenu!.Items.OfType<MenuItem>().Single(m => (string?)m.Header == "Remove from list").Command!.Execute(null);
        await Until(() => Rows(w).Count == 1);
        Assert.Equal("c.mp4", Rows(w)[0].FileName);
        Click(C<Button>(w, "ClearButton"));
        await Until(() => Rows(w).Count == 0);
        w.Close();
    });

    [Fact]
    public Task WhenDoneCountdownIsCancelledByStop() => HeadlessApp.Ui(async () =>
    {
        var (w, _) = await OpenAsync("ui-whendone");
        C<ComboBox>(w, "WhenDoneBox").SelectedIndex = 1;   // Sleep
        Click(C<Button>(w, "StartButton"));
        // After the run finishes, the Sleep choice starts a countdown in the status line, and Stop
        // stays enabled to cancel it.
        await Until(() => Status(w).StartsWith("Going to sleep in "));
        Assert.True(C<Button>(w, "StopButton").IsEnabled);
        Click(C<Button>(w, "StopButton"));
        await Until(() => Status(w) == "Going to sleep cancelled.");
        // Sleep is reset before closing so the settings saved on close do not keep it.
        C<ComboBox>(w, "WhenDoneBox").SelectedIndex = 0;
        w.Close();
    });

    [Fact]
    public Task WithoutFFmpegTheBannerOffersTheDownload() => HeadlessApp.Ui(async () =>
    {
        var bin = NewDir("ui-path");
        // PATH is pointed at a folder holding only tar and xz, so no ffmpeg is found while the
        // installer can still unpack the archive.
        foreach (var tool in new[] { "tar", "xz" }) File.CreateSymbolicLink(Path.Join(bin, tool), "/usr/bin/" + tool);
        // PATH and XDG_DATA_HOME are saved to be restored in finally, since the process
        // environment is shared by the tests that run after this one.
        var (path, data) = (Environment.GetEnvironmentVariable("PATH"), Environment.GetEnvironmentVariable("XDG_DATA_HOME"));
        using var server = new ArchiveServer(InstallerTests.PackArchive(NewDir("ui-pack"), withProbe: true));
        Environment.SetEnvironmentVariable("PATH", bin);
        // A fresh data folder means no earlier downloaded ffmpeg is found there.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewDir("ui-data"));
        // The installer reads its download URL from this variable, so it fetches from the local
        // ArchiveServer.
        Environment.SetEnvironmentVariable(FFmpegInstaller.UrlVariable, server.Url);
        try
        {
            var w = Open(NewDir("ui-noffmpeg"));
            await Until(() => C<Border>(w, "FFmpegBanner").IsVisible);
            Assert.Equal(FFmpegInstaller.ManualInstructions, C<SelectableTextBlock>(w, "FFmpegHelpText").Text);
            Assert.Equal("ffmpeg not found", C<TextBlock>(w, "FFmpegText").Text);
            Assert.False(C<Button>(w, "StartButton").IsEnabled);

            Click(C<Button>(w, "DownloadFFmpegButton"));
            // The download, unpacking and check are allowed up to 120 seconds instead of the
            // default 60.
            await Until(() => C<TextBlock>(w, "FFmpegText").Text == "ffmpeg " + FF.ShortVersion, 120);
            Assert.False(C<Border>(w, "FFmpegBanner").IsVisible);
            Assert.True(File.Exists(Path.Join(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "FolderConvert", "ffprobe")));

            Click(C<Button>(w, "FFmpegDetectButton"));
            var (text, buttons) = await DialogAsync(w);
            Assert.StartsWith("No working hardware (GPU) encoder was found.", text);
            Click(buttons[0]);
            await Until(() => w.OwnedWindows.Count == 0);

            // The path box lives in a collapsed Expander and can take focus only after it is
            // expanded and laid out, hence the short delay.
            C<TextBox>(w, "FFmpegPathBox").FindLogicalAncestorOfType<Expander>()!.IsExpanded = true;
            await Task.Delay(200);
            Assert.True(C<TextBox>(w, "FFmpegPathBox").Focus());
            C<TextBox>(w, "FFmpegPathBox").Text = "/nowhere";
            // Moving focus away commits the bad path, after which the banner for missing ffmpeg
            // shows again.
            C<TextBox>(w, "SearchBox").Focus();
            await Until(() => C<Border>(w, "FFmpegBanner").IsVisible);
            w.Close();
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            Environment.SetEnvironmentVariable(FFmpegInstaller.UrlVariable, null);
        }
    });

    [Fact]
    public Task WatchFolderConvertsFilesThatAppearLater() => HeadlessApp.Ui(async () =>
    {
        var dir = NewDir("ui-watch");
        var source = Avi(Path.Join(NewDir("ui-watch-src"), "new.avi"));
        var w = Open(dir);
        // Waits until the folder has been recorded as the most recent folder before turning
        // watching on.
        await Until(() => AppSettings.Load().RecentFolders.FirstOrDefault() == Path.GetFullPath(dir));
        C<ToggleButton>(w, "WatchToggle").IsChecked = true;
        // The Stop button is enabled while the folder is being watched, even with nothing
        // converting.
        await Until(() => C<Button>(w, "StopButton").IsEnabled);
        File.Copy(source, Path.Join(dir, "new.avi"));
        await Until(() => Rows(w).Any(r => r.Status == JobStatus.Done), 120);
        // With default settings the new AVI becomes an MP4 beside it.
        Assert.True(File.Exists(Path.Join(dir, "new.mp4")));
        Assert.EndsWith("watching for new files", Status(w));
        Click(C<Button>(w, "StopButton"));
        // Stop ends watching and unticks the toggle.
        await Until(() => C<ToggleButton>(w, "WatchToggle").IsChecked == false);
        w.Close();
    });
}

public class JobRowTests
{
    [Fact]
    public void StatusAndTextFollowTheJob()
    {
        var dir = NewDir("jobrow");
        var job = new ConvertJob(Avi(Path.Join(dir, "a.avi")), dir);
        var row = new JobRow(job);
        var seen = new List<string?>();
        row.PropertyChanged += (_, e) => seen.Add(e.PropertyName);
        Assert.Equal(("Waiting", "", false), (row.StatusText, row.OutputText, row.ShowProgress));

        job.Status = JobStatus.Running;
        job.Progress = 0.42;
        job.Speed = 2.5;
        job.Eta = TimeSpan.FromSeconds(90);
        // Refresh returns true when a value changed and raises PropertyChanged; the second call
        // finds nothing new and returns false.
        Assert.True(row.Refresh());
        // Progress 0.42 shows as "42 %", speed 2.5 as "2.5x" and 90 seconds of ETA as "1m 30s".
        Assert.Equal(("▶", "42 % · 2.5x · 1m 30s", true), (row.StatusIcon, row.StatusText, row.ShowProgress));
        Assert.Contains(nameof(JobRow.Progress), seen);
        Assert.False(row.Refresh());

        job.Status = JobStatus.Done;
        // Half the source size appears as "(-50 %)" in the output text.
        job.OutputSize = job.SourceSize / 2;
        job.Message = "Done (with notes)";
        job.Warnings.Add("HDR source");
        row.Refresh();
        Assert.Equal(("✓", "Done (with notes)", false), (row.StatusIcon, row.StatusText, row.ShowProgress));
        Assert.EndsWith("(-50 %)", row.OutputText);
        Assert.EndsWith("⚠ HDR source", row.ToolTipText);

        JobRow? changed = null;
        // IncludeChanged is static, so this handler stays subscribed after the test.
        JobRow.IncludeChanged += r => changed = r;
        job.Status = JobStatus.Ready;
        // Unticking a Ready row marks the job Excluded, raises IncludeChanged with the row, and
        // shows "Not selected".
        row.Include = false;
        Assert.True(job.Excluded);
        Assert.Same(row, changed);
        Assert.Equal(("–", "Not selected"), (row.StatusIcon, row.StatusText));
    }
}
