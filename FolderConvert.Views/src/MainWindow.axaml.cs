/*
 * Builds the main window's initial state from the saved settings and wires every control,
 * drag-and-drop, grid key and window lifecycle event to its handler. Settings are loaded once and
 * shared: option edits go through `_options`, which reads straight into the settings object. The
 * filter, search and row-include changes only set `_viewDirty`, and a 300 ms timer calls `Tick`
 * from the end of construction onward. Handlers that start async work are wired here, but the
 * FFmpeg setup and the first scan are reached only through events such as `Opened`.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using FolderConvert.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FolderConvert.Views;

public partial class MainWindow : Window
{
    private readonly AppSettings _settings = AppSettings.Load();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(300) };

    private FFmpeg? _ff;
    private ConvertQueue? _queue;
    private CancellationTokenSource? _runCts;
    private CancellationTokenSource? _scanCts;
    private CancellationTokenSource? _powerCts;
    private Task? _runTask;
    private FolderWatcher? _watcher;

    /// <summary>
    /// Re-reads `_settings.Options` on each access, so there is no separate copy to keep in sync.
    /// </summary>
    private ConvertOptions _options => _settings.Options;

    /// <summary>
    /// Links each queue job to its grid row; `_rows` holds every row, while `_view` is the
    /// collection bound to the grid.
    /// </summary>
    private readonly Dictionary<ConvertJob, JobRow> _rowMap = [];
    private readonly List<JobRow> _rows = [];
    private ObservableCollection<JobRow> _view = [];
    private readonly List<Action> _uiFromOptions = [];
    private List<string> _sources = [];

    private bool _loading;
    private bool _viewDirty = true;
    private bool _planDirty;
    private DateTime _planDirtySince;
    private bool _forceClose;
    private int _probeDone, _probeTotal;
    private int _hwVersion;
    /// <summary>
    /// The -1 casts match no real codec or hardware pair, so the first comparison against any real
    /// selection always differs.
    /// </summary>
    private (VideoCodec Codec, HwAccel Hw) _resolvedFor = ((VideoCodec)(-1), (HwAccel)(-1));

    public string[]? StartupPaths { get; set; }

    public MainWindow()
    {
        InitializeComponent();
        // Stays true while the controls are filled from the settings, and is cleared once the
        // combo boxes are set up.
        _loading = true;

        // Clamps a saved size up to the minimum; for example, a saved width of 300 with MinWidth
        // 800 gives 800.
        Width = Math.Max(MinWidth, _settings.WindowWidth);
        Height = Math.Max(MinHeight, _settings.WindowHeight);
        if (_settings.WindowMaximized) WindowState = WindowState.Maximized;

        SetupOptionControls();
        LoadOptionsToUi();
        FFmpegPathBox.Text = _settings.FFmpegPath;
        SourcePath.Text = string.Join("; ", _settings.Sources);
        // The spread makes a separate list, so editing `_sources` leaves `_settings.Sources`
        // unchanged.
        _sources = [.. _settings.Sources];

        WhenDoneBox.ItemsSource = new[] { "Do nothing", "Sleep", "Shut down" };
        WhenDoneBox.SelectedIndex = (int)_settings.WhenDone;
        // A cleared selection (-1) is clamped to 0, which maps to the first entry, "Do nothing".
        WhenDoneBox.SelectionChanged += (_, _) => _settings.WhenDone = (WhenDone)Math.Max(0, WhenDoneBox.SelectedIndex);

        FilterBox.ItemsSource = new[] { "All files", "To convert", "Busy",
                                        "Done", "Failed", "Skipped", "Not selected" };
        FilterBox.SelectedIndex = 0;
        FilterBox.SelectionChanged += (_, _) => _viewDirty = true;
        SearchBox.TextChanged += (_, _) => _viewDirty = true;

        _loading = false;

        // drag & drop
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Bubble, handledEventsToo: true);
        // `handledEventsToo` lets the window see drag events even when a child control has already
        // handled them.
        AddHandler(DragDrop.DragLeaveEvent, (_, _) => DropZone.Classes.Set("dragover", false), RoutingStrategies.Bubble, handledEventsToo: true);
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Bubble, handledEventsToo: true);

        BrowseButton.Click += async (_, _) => await BrowseSourceAsync();
        AddFilesButton.Click += async (_, _) => await AddFilesAsync();
        RecentButton.Click += (_, _) => ShowRecent(RecentButton, _settings.RecentFolders, f =>
        {
            SourcePath.Text = f;
            // The rescan is started but not awaited, and it replaces the current sources rather
            // than adding to them.
            _ = ScanAsync([f], replace: true);
        });
        ScanButton.Click += async (_, _) => await ScanFromTextAsync();
        SourcePath.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter) { e.Handled = true; await ScanFromTextAsync(); }
        };
        DownloadFFmpegButton.Click += async (_, _) => await DownloadFFmpegAsync();
        LocateFFmpegButton.Click += async (_, _) => await BrowseFFmpegAsync();
        FFmpegBrowseButton.Click += async (_, _) => await BrowseFFmpegAsync();
        FFmpegPathBox.LostFocus += async (_, _) =>
        {
            var p = FFmpegPathBox.Text?.Trim() ?? "";
            // FFmpeg is only re-initialised when the trimmed path actually differs from the saved
            // one.
            if (p != _settings.FFmpegPath) { _settings.FFmpegPath = p; await InitFFmpegAsync(); }
        };
        FFmpegDetectButton.Click += async (_, _) => await DetectHardwareAsync();
        StartButton.Click += async (_, _) => await StartAsync();
        PauseButton.Click += (_, _) => TogglePause();
        StopButton.Click += (_, _) => Stop();
        WatchToggle.IsCheckedChanged += async (_, _) => await WatchChangedAsync();

        SelectAllButton.Click += (_, _) => { foreach (var r in _view) r.Include = true; };
        SelectNoneButton.Click += (_, _) => { foreach (var r in _view) r.Include = false; };
        // Only failed or cancelled rows are retried; with no queue yet, this does nothing.
        RetryButton.Click += (_, _) => _queue?.Retry(_rows.Where(r => r.Status is JobStatus.Failed or JobStatus.Cancelled).Select(r => r.Job).ToList());
        RemoveButton.Click += (_, _) => RemoveSelected();
        ClearButton.Click += (_, _) => _queue?.Clear(true);
        ExportButton.Click += async (_, _) => await ExportReportAsync();
        LogButton.Click += (_, _) => ShowLogMenu();

        QueueGrid.ItemsSource = _view;
        QueueGrid.ContextMenu = BuildContextMenu();
        QueueGrid.DoubleTapped += async (_, e) =>
        {
            if (e.Source is Control c && c.DataContext is JobRow) await ShowDetailsAsync();
        };
        // Registered for the tunnel phase, so it runs before the grid's own key handling, and
        // marking the event handled suppresses that handling.
        QueueGrid.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Delete)
            {
                e.Handled = true;
                RemoveSelected();
            }
            else if (e.Key == Key.Space)
            {
                e.Handled = true;
                var sel = SelectedRows();
                // If every selected row is already included, all of them are excluded; any mix or
                // none included makes them all included.
                var on = !sel.All(r => r.Include);                 // toggle for the whole selection
                foreach (var r in sel) r.Include = on;
            }
        }, RoutingStrategies.Tunnel);

        // A static event on `JobRow`, so any row's include change marks the view dirty.
        JobRow.IncludeChanged += _ => _viewDirty = true;
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        Opened += async (_, _) => await OnOpenedAsync();
        Closing += OnClosing;

        UpdateEnabledStates();
    }
}
