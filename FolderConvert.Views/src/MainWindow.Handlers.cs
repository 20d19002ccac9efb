/*
 * Binds the option controls to the shared `_options` object in both directions, starts ffmpeg, and
 * turns dropped, picked or typed paths into queued conversion jobs. Each control helper adds a
 * fill closure to `_uiFromOptions` for the options-to-UI direction. It also hooks an event that
 * writes the control's value back and calls `OptionsChanged`. The `_loading` flag suppresses those
 * write-backs while `LoadOptionsToUi` or `UpdatePresetBox` set controls from code.
 * `OptionsChanged` marks the plan dirty and starts a new hardware resolution only when the video
 * codec and GPU pair changes, and `_hwVersion` lets only the latest resolution update the status.
 * `InitFFmpegAsync` must succeed, setting `_ff` and `_queue`, before `ScanAsync` does anything; a
 * new scan cancels the previous one through `_scanCts`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using FolderConvert.Core;

namespace FolderConvert.Views;

public partial class MainWindow
{
    // ===================================================================
    #region UI ↔ options

    // Helpers for the simple controls (choice / tick / text).
    // Each registers its own way back (options → UI).

    private void Combo<T>(ComboBox box, (T Value, string Text)[] items,
                          Func<ConvertOptions, T> get, Action<ConvertOptions, T> set)
    {
        // The box shows only the texts, so a position in this list is also the position in
        // `items`; the selection handler relies on that to map an index back to its value.
        box.ItemsSource = items.Select(i => i.Text).ToList();
        _uiFromOptions.Add(() =>
        {
            var current = get(_options);
            // A value missing from `items` gives index -1, and `Math.Max` then shows the first
            // entry: for example a `MaxResolution` of 900 shows "Keep the original size". Because
            // fills run with `_loading` set, the handler returns early and the stored 900 is not
            // overwritten.
            var i = Array.FindIndex(items, x => EqualityComparer<T>.Default.Equals(x.Value, current));
            box.SelectedIndex = Math.Max(0, i);
        });
        box.SelectionChanged += (_, _) =>
        {
            // The index is -1 when nothing is selected, so the range check keeps `items` from
            // being indexed out of bounds; the `_loading` check stops changes made from code from
            // writing back and raising `OptionsChanged` once per control.
            if (_loading || box.SelectedIndex < 0 || box.SelectedIndex >= items.Length) return;
            set(_options, items[box.SelectedIndex].Value);
            OptionsChanged();
        };
    }

    private void Check(CheckBox box, Func<ConvertOptions, bool> get, Action<ConvertOptions, bool> set)
    {
        _uiFromOptions.Add(() => box.IsChecked = get(_options));
        // `IsChecked` is a nullable bool, and the write-back stores anything but true, including
        // the indeterminate null, as false.
        box.IsCheckedChanged += (_, _) =>
        {
            if (_loading) return;
            set(_options, box.IsChecked == true);
            OptionsChanged();
        };
    }

    private void Text(TextBox box, Func<ConvertOptions, string> get, Action<ConvertOptions, string> set)
    {
        _uiFromOptions.Add(() => box.Text = get(_options));
        // A null text is stored as an empty string, so the option never receives null from this
        // control.
        box.TextChanged += (_, _) =>
        {
            if (_loading) return;
            set(_options, box.Text ?? "");
            OptionsChanged();
        };
    }

    /// <summary>Fills every option control and connects it to its option, both ways.</summary>
    private void SetupOptionControls()
    {
        // "Custom combination" is appended after all presets, so its index equals
        // `Preset.All.Count`; `UpdatePresetBox` selects that index when no preset matches.
        PresetBox.ItemsSource = Preset.All.Select(p => p.Name).Append("Custom combination").ToList();
        PresetBox.SelectionChanged += OnPresetChanged;

        Combo(ContainerBox, [(Container.Mp4, "MP4"), (Container.Mkv, "MKV"), (Container.Mov, "MOV"), (Container.WebM, "WebM")],
              o => o.Container, (o, v) => o.Container = v);
        Combo(VideoBox, Enum.GetValues<VideoCodec>().Select(c => (c, Planner.DisplayName(c))).ToArray(),
              o => o.VideoCodec, (o, v) => o.VideoCodec = v);
        Combo(AudioBox, Enum.GetValues<AudioCodec>().Select(c => (c, Planner.DisplayName(c))).ToArray(),
              o => o.AudioCodec, (o, v) => o.AudioCodec = v);
        Combo(QualityBox, [(Quality.Best, "Best (large files)"), (Quality.High, "High (recommended)"), (Quality.Balanced, "Balanced"),
                           (Quality.Small, "Small"), (Quality.Smallest, "Smallest")],
              o => o.Quality, (o, v) => o.Quality = v);
        Combo(SpeedBox, [(EncoderSpeed.Fastest, "Fastest"), (EncoderSpeed.Fast, "Fast"), (EncoderSpeed.Balanced, "Balanced"),
                         (EncoderSpeed.Slow, "Slow"), (EncoderSpeed.Slowest, "Slowest")],
              o => o.Speed, (o, v) => o.Speed = v);
        // 0 stands for no limit; the other values are the largest allowed height in lines.
        Combo(ResolutionBox, [(0, "Keep the original size"), (2160, "At most 2160p (4K)"), (1440, "At most 1440p"), (1080, "At most 1080p (Full HD)"),
                              (720, "At most 720p"), (576, "At most 576p"), (480, "At most 480p")],
              o => o.MaxResolution, (o, v) => o.MaxResolution = v);
        Combo(HardwareBox, Enum.GetValues<HwAccel>().Select(h => (h, FFmpeg.HwName(h))).ToArray(),
              o => o.HwAccel, (o, v) => o.HwAccel = v);

        Combo(AudioTracksBox, [(AudioTrackMode.All, "All tracks"), (AudioTrackMode.First, "Only the main track"), (AudioTrackMode.Languages, "Only these languages")],
              o => o.AudioTracks, (o, v) => o.AudioTracks = v);
        Text(LanguagesBox, o => o.AudioLanguages, (o, v) => o.AudioLanguages = v);
        Combo(ChannelsBox, [(AudioChannels.Keep, "Keep"), (AudioChannels.Max51, "At most 5.1"), (AudioChannels.Stereo, "Stereo")],
              o => o.AudioChannels, (o, v) => o.AudioChannels = v);
        // A stored bitrate outside this list, such as 224, has no matching item and is shown as 96
        // kb/s by the fallback in `Combo`.
        Combo(BitrateBox, new[] { 96, 128, 160, 192, 256, 320 }.Select(b => (b, $"{b} kb/s")).ToArray(),
              o => o.AudioBitrate, (o, v) => o.AudioBitrate = v);
        Combo(SubtitlesBox, [(SubtitleMode.Keep, "Keep in the video"), (SubtitleMode.Extract, "Save as .srt files"),
                             (SubtitleMode.KeepAndExtract, "Keep and save as .srt"), (SubtitleMode.Drop, "Remove")],
              o => o.Subtitles, (o, v) => o.Subtitles = v);
        Check(AddStereoBox, o => o.AddStereoTrack, (o, v) => o.AddStereoTrack = v);
        Check(SmartCopyBox, o => o.SmartCopy, (o, v) => o.SmartCopy = v);
        Check(SkipCompatibleBox, o => o.SkipCompatible, (o, v) => o.SkipCompatible = v);

        // The output radios and the jobs box use dedicated handlers instead of the helpers; their
        // fill methods are added to `_uiFromOptions` so `LoadOptionsToUi` refreshes them with the
        // rest.
        NextToOriginalRadio.IsCheckedChanged += OnNextToOriginalChecked;
        SeparateFolderRadio.IsCheckedChanged += OnSeparateFolderChecked;
        OutputBrowseButton.Click += OnOutputBrowseClicked;
        OutputRecentButton.Click += OnOutputRecentClicked;
        _uiFromOptions.Add(UpdateOutputRadios);
        Text(OutputFolderBox, o => o.OutputFolder, (o, v) => o.OutputFolder = v);
        Check(KeepStructureBox, o => o.KeepFolderStructure, (o, v) => o.KeepFolderStructure = v);
        Text(SuffixBox, o => o.FileNameSuffix, (o, v) => o.FileNameSuffix = v);
        Combo(ExistingBox, [(ExistingFileAction.Skip, "Skip the file"), (ExistingFileAction.Overwrite, "Replace it"), (ExistingFileAction.Rename, "Save under a new name")],
              o => o.ExistingFiles, (o, v) => o.ExistingFiles = v);
        Combo(OriginalBox, [(OriginalAction.Keep, "Keep the original"), (OriginalAction.MoveToTrash, $"Move original to {Trash.Name}"),
                            (OriginalAction.Delete, "Delete the original permanently")],
              o => o.AfterSuccess, (o, v) => o.AfterSuccess = v);
        Check(PreserveDatesBox, o => o.PreserveDates, (o, v) => o.PreserveDates = v);
        Check(VerifyBox, o => o.Verify, (o, v) => o.Verify = v);

        JobsBox.ValueChanged += OnJobsChanged;
        _uiFromOptions.Add(UpdateJobsBox);
        Text(ExtensionsBox, o => o.Extensions, (o, v) => o.Extensions = v);
        Text(ExcludeBox, o => o.Exclude, (o, v) => o.Exclude = v);
        Text(ExtraArgsBox, o => o.ExtraArguments, (o, v) => o.ExtraArguments = v);
        Check(DeinterlaceBox, o => o.Deinterlace, (o, v) => o.Deinterlace = v);
        Check(ToneMapBox, o => o.ToneMapHdr, (o, v) => o.ToneMapHdr = v);
        Check(FallbackBox, o => o.FallbackToSoftware, (o, v) => o.FallbackToSoftware = v);
        Check(LowPriorityBox, o => o.LowPriority, (o, v) => o.LowPriority = v);
        Check(SubfoldersBox, o => o.IncludeSubfolders, (o, v) => o.IncludeSubfolders = v);
    }

    private void LoadOptionsToUi()
    {
        // The previous flag is restored rather than cleared, so a caller that had already set
        // `_loading` still has it set afterwards.
        var was = _loading;
        _loading = true;
        try
        {
            foreach (var fill in _uiFromOptions) fill();
            UpdatePresetBox();
        }
        finally { _loading = was; }
        // `UpdateOptionStates` runs after the flag is restored because it changes only enabled
        // states and banners, never option values.
        UpdateOptionStates();
    }

    private void UpdatePresetBox()
    {
        var was = _loading;
        _loading = true;
        var current = Preset.Matching(_options);
        // With three presets, a match on the second gives index 1, and no match gives index 3, the
        // "Custom combination" entry.
        PresetBox.SelectedIndex = current == null ? Preset.All.Count : Preset.All.ToList().IndexOf(current);
        PresetDescription.Text = current?.Description ?? "Your own combination of settings.";
        _loading = was;
    }

    /// <summary>A setting was changed.</summary>
    private void OptionsChanged()
    {
        // Every user edit goes through here: the preset box is re-matched first, so changing a
        // single setting of a preset switches the box to "Custom combination".
        UpdatePresetBox();
        UpdateOptionStates();

        // Replanning is debounced …
        _planDirty = true;
        // Each edit restamps `_planDirtySince`, so a burst of quick edits keeps moving the moment
        // of replanning back.
        _planDirtySince = DateTime.Now;

        // … and the hardware is resolved again only when the codec and GPU encoder pair has
        // changed.
        if (_resolvedFor.Codec != _options.VideoCodec || _resolvedFor.Hw != _options.HwAccel)
            _ = ResolveHardwareAsync();
    }

    private void UpdateOptionStates()
    {
        // The language list only matters when tracks are chosen by language.
        LanguagesBox.IsEnabled = _options.AudioTracks == AudioTrackMode.Languages;

        var toFolder = _options.OutputLocation == OutputLocation.SeparateFolder;
        OutputFolderBox.IsEnabled = toFolder;
        KeepStructureBox.IsEnabled = toFolder;

        var video = _options.VideoCodec != VideoCodec.Copy;
        // When the video stream is copied, nothing is encoded, so quality, size, speed and encoder
        // choices are disabled together.
        QualityBox.IsEnabled = ResolutionBox.IsEnabled = SpeedBox.IsEnabled = HardwareBox.IsEnabled = video;

        var codec = _options.AudioCodec;
        // A bitrate applies only to lossy re-encoding, so it is disabled for Copy and for Flac.
        BitrateBox.IsEnabled = codec != AudioCodec.Copy && codec != AudioCodec.Flac;
        // Skipping compatible files is available only when writing next to the original.
        SkipCompatibleBox.IsEnabled = !toFolder;

        // A validation problem takes precedence; the permanent-delete warning uses the same banner
        // and is shown only when there is no problem.
        var problem = Planner.ValidateOptions(_options, _ff);
        ValidationBanner.IsVisible = problem != null;
        ValidationText.Text = problem ?? "";
        if (_options.AfterSuccess == OriginalAction.Delete && problem == null)
        {
            ValidationBanner.IsVisible = true;
            ValidationText.Text = "Originals will be deleted permanently after a successful conversion. " +
                                  $"Choose “Move original to {Trash.Name}” to be able to get them back.";
        }
        UpdateEnabledStates();
    }

    /// <summary>
    /// Finds, in the background, the hardware encoder that really works
    /// for the chosen GPU.
    /// </summary>
    private async Task ResolveHardwareAsync()
    {
        // Returning before `_resolvedFor` is set leaves the old pair in place, so a later option
        // change tries the resolution again once ffmpeg and the queue exist.
        if (_ff == null || _queue == null) return;

        // The pair that is resolved; any other combination is resolved again.
        // Recorded before the await so that option changes arriving meanwhile for the same pair do
        // not start a second resolution.
        _resolvedFor = (_options.VideoCodec, _options.HwAccel);

        // Each call gets a new number; after the await, a result whose number is no longer current
        // is dropped. For example, if the user picks one GPU (version 5) and then another (version
        // 6) before the first test ends, the first call sees 5 ≠ 6 and leaves the status alone.
        var version = ++_hwVersion;
        if (_options.HwAccel == HwAccel.None || _options.VideoCodec == VideoCodec.Copy)
        {
            // No hardware involved (CPU chosen, or Copy): only the queue
            // is brought in line.
            HardwareStatus.Text = "";
            // This branch leaves `_planDirtySince` as it is, so the usual debounce still applies.
            await _queue.ResolveHardwareAsync();
            _planDirty = true;
            return;
        }

        HardwareStatus.Text = "Testing the GPU encoder…";
        // A failed detection is only logged; the status below is then built from whatever hardware
        // the queue reports.
        try { await _queue.ResolveHardwareAsync(); }
        catch (Exception e) { Log.Warn("Hardware detection failed: " + e.Message); }
        if (version != _hwVersion) return;

        HardwareStatus.Text = _queue.ResolvedHardware == HwAccel.None
            ? $"⚠ No working GPU encoder for {Planner.DisplayName(_options.VideoCodec)} — the CPU is used."
            : $"✓ Using {FFmpeg.HwName(_queue.ResolvedHardware)}";
        _planDirty = true;
        // `DateTime.MinValue` makes the time since the last change as large as possible.
        _planDirtySince = DateTime.MinValue;   // replan at once
    }

    #endregion

    // ===================================================================
    #region ffmpeg

    private async Task OnOpenedAsync()
    {
        // ffmpeg is set up first because `ScanAsync` does nothing until `_ff` and `_queue` exist.
        await InitFFmpegAsync();
        if (StartupPaths is { } args)
        {
            // Startup paths that do not exist are dropped without a message; if none remain,
            // nothing is scanned.
            var existing = args.Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
            if (existing.Count > 0)
            {
                SourcePath.Text = string.Join("; ", existing);
                await ScanAsync(existing, replace: true);
            }
        }
    }

    private async Task InitFFmpegAsync()
    {
        var ff = FFmpeg.Locate(_settings.FFmpegPath);
        if (ff == null)
        {
            // Without ffmpeg, `_ff` keeps its earlier value, and `UpdateEnabledStates` is
            // refreshed so the controls reflect the missing program.
            FFmpegBanner.IsVisible = true;
            FFmpegHelpText.Text = FFmpegInstaller.ManualInstructions;
            DownloadFFmpegButton.IsVisible = FFmpegInstaller.IsSupported;
            FFmpegText.Text = "ffmpeg not found";
            UpdateEnabledStates();
            return;
        }

        // If starting ffmpeg throws, the banner shows the error and `_ff` and the queue are left
        // unchanged.
        try { await ff.InitAsync(); }
        catch (Exception e)
        {
            FFmpegBanner.IsVisible = true;
            FFmpegHelpText.Text = $"{ff.FFmpegPath} could not be started: {e.Message}";
            return;
        }

        // `_ff` is assigned only after `InitAsync` succeeds, so code checking `_ff` never sees an
        // unstarted instance.
        _ff = ff;
        FFmpegBanner.IsVisible = false;
        FFmpegText.Text = $"ffmpeg {ff.ShortVersion}";
        ToolTip.SetTip(FFmpegText, ff.FFmpegPath + Environment.NewLine + ff.Version);
        Log.Info($"ffmpeg: {ff.FFmpegPath} — {ff.Version}");

        // The queue is created once; later, ffmpeg is replaced only while the queue is idle, so a
        // running conversion keeps the instance it started with.
        if (_queue == null)
            _queue = new ConvertQueue(ff) { Options = _options };
        else if (!_queue.IsRunning)
            _queue.FFmpeg = ff;

        // An invalid pair forces the hardware to be resolved again.
        _resolvedFor = ((VideoCodec)(-1), (HwAccel)(-1));
        // The option states are validated again against the new ffmpeg before the hardware is
        // resolved.
        UpdateOptionStates();
        await ResolveHardwareAsync();
    }

    private async Task DownloadFFmpegAsync()
    {
        // Both buttons stay disabled until the `finally` block, so neither can be used while the
        // download runs.
        DownloadFFmpegButton.IsEnabled = LocateFFmpegButton.IsEnabled = false;
        OverallProgress.IsVisible = true;
        // `Progress<T>` created here sends its reports to the UI thread, so the handler can set
        // controls directly.
        var progress = new Progress<(double Value, string Text)>(p =>
        {
            OverallProgress.Value = p.Value;
            StatusText.Text = p.Text;
        });
        try
        {
            using var cts = new CancellationTokenSource();
            await FFmpegInstaller.InstallAsync(progress, cts.Token);
            // The custom path is cleared, so `InitFFmpegAsync` looks ffmpeg up from an empty
            // setting.
            _settings.FFmpegPath = "";
            FFmpegPathBox.Text = "";
            await InitFFmpegAsync();
            StatusText.Text = "ffmpeg is installed. Drop a folder with videos to start.";
        }
        catch (Exception e)
        {
            Log.Error("ffmpeg download failed: " + e);
            await Dialogs.Info(this, "Download failed",
                "ffmpeg could not be downloaded:\n" + e.Message + "\n\n" + FFmpegInstaller.ManualInstructions);
            StatusText.Text = "ffmpeg download failed.";
        }
        finally
        {
            DownloadFFmpegButton.IsEnabled = LocateFFmpegButton.IsEnabled = true;
            OverallProgress.IsVisible = false;
        }
    }

    private async Task BrowseFFmpegAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose the ffmpeg program (ffprobe must be in the same folder)",
            AllowMultiple = false
        });
        // A cancelled picker, or a file without a local path, ends without a message.
        if (files.Count == 0) return;
        var path = files[0].TryGetLocalPath();
        if (path == null) return;
        // The choice is checked before it is saved, so a wrong file leaves the stored path
        // unchanged.
        if (FFmpeg.Locate(path) == null)
        {
            await Dialogs.Info(this, "ffmpeg not found", $"No ffmpeg and ffprobe found in {Path.GetDirectoryName(path)}.\nBoth programs must be in the same folder.");
            return;
        }
        _settings.FFmpegPath = path;
        FFmpegPathBox.Text = path;
        await InitFFmpegAsync();
    }

    private async Task DetectHardwareAsync()
    {
        if (_ff == null) return;
        FFmpegDetectButton.IsEnabled = false;
        StatusText.Text = "Testing hardware encoders…";
        // Only the `finally` block follows the detection, so the button is re-enabled even when
        // detection throws.
        try
        {
            var found = await _ff.DetectHardwareAsync();
            // An empty result explains the CPU fallback; otherwise each working encoder is listed
            // with the codecs it handles.
            var text = found.Count == 0
                ? "No working hardware (GPU) encoder was found. Conversions use the CPU (software encoders), which gives the best quality per MB but is slower."
                : "These hardware encoders work on this computer:\n\n" +
                  string.Join("\n", found.Select(x => "• " + FFmpeg.HwName(x.Hw) + ": " + string.Join(", ", x.Codecs.Select(Planner.DisplayName)))) +
                  "\n\nChoose one under Format → Encoder, or “Auto”.";
            await Dialogs.Info(this, "Hardware encoders", text);
            StatusText.Text = "";
        }
        finally { FFmpegDetectButton.IsEnabled = true; }
    }

    #endregion

    // ===================================================================
    #region Input: drag and drop, files, folders, recent

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Copy is offered only when the drag carries files, while the highlight is turned on in
        // both cases.
        e.DragEffects = e.DataTransfer.Formats.Contains(DataFormat.File) ? DragDropEffects.Copy : DragDropEffects.None;
        DropZone.Classes.Set("dragover", true);
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        DropZone.Classes.Set("dragover", false);
        // A null file list counts as empty, and entries without a local path are dropped.
        var paths = (e.DataTransfer.TryGetFiles() ?? [])
            .Select(f => f.TryGetLocalPath()).Where(p => !string.IsNullOrEmpty(p))
            .Select(p => p!).ToList();
        if (paths.Count == 0) return;

        e.Handled = true;
        // If at least one dropped item is a folder, the drop acts like choosing a source folder:
        // the whole list, files included, is shown and scanned. It replaces the current list
        // unless the queue is running.
        if (paths.Any(Directory.Exists))
        {
            SourcePath.Text = string.Join("; ", paths);
            // `_queue?.IsRunning != true` is also true when there is no queue; `ScanAsync` then
            // returns at once anyway.
            await ScanAsync(paths, replace: _queue?.IsRunning != true);
        }
        else
            // Single files are always added to the list.
            await ScanAsync(paths, replace: false);
    }

    private async Task BrowseSourceAsync()
    {
        var folder = await PickFolderAsync("Choose the folder with videos",
            _sources.FirstOrDefault(Directory.Exists));
        if (folder == null) return;
        SourcePath.Text = folder;
        await ScanAsync([folder], replace: _queue?.IsRunning != true);
    }

    private async Task AddFilesAsync()
    {
        // Each configured extension is prefixed with "*" to form the picker's filter patterns.
        var pattern = _options.ExtensionSet().Select(e => "*" + e).ToList();
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Add video files",
            AllowMultiple = true,
            FileTypeFilter = [new FilePickerFileType("Video files") { Patterns = pattern }, FilePickerFileTypes.All]
        });
        var paths = files.Select(f => f.TryGetLocalPath()).Where(p => p != null).Select(p => p!).ToList();
        if (paths.Count > 0) await ScanAsync(paths, replace: false);
    }

    private async Task<string?> PickFolderAsync(string title, string? current)
    {
        IStorageFolder? start = null;
        // A start location is looked up only for an existing folder; otherwise `start` stays null
        // and the picker uses its own default.
        if (!string.IsNullOrWhiteSpace(current) && Directory.Exists(current))
            start = await StorageProvider.TryGetFolderFromPathAsync(current);
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = start
        });
        // Returns null when the picker was cancelled or the folder has no local path.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    private void ShowRecent(Button anchor, List<string> recent, Action<string> choose)
    {
        var menu = new MenuFlyout();
        // An empty list still shows a disabled placeholder, so the menu is never blank.
        if (recent.Count == 0) menu.Items.Add(new MenuItem { Header = "(no recent folders)", IsEnabled = false });
        foreach (var folder in recent)
        {
            var item = new MenuItem { Header = folder };
            // Each iteration's folder is captured separately, so each item selects its own folder.
            item.Click += (_, _) => choose(folder);
            menu.Items.Add(item);
        }
        menu.ShowAt(anchor);
    }

    private async Task ScanFromTextAsync()
    {
        // The text is split on ';', matching the "; " used when paths are shown, and surrounding
        // quotes are removed: `"C:\a b"; D:\c` gives two paths.
        var paths = (SourcePath.Text ?? "").Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim('"')).ToList();
        if (paths.Count == 0) { await BrowseSourceAsync(); return; }
        var missing = paths.Where(p => !File.Exists(p) && !Directory.Exists(p)).ToList();
        // One missing path stops the whole scan, and the missing paths are listed in the status
        // line.
        if (missing.Count > 0) { StatusText.Text = "Not found: " + string.Join(", ", missing); return; }
        await ScanAsync(paths, replace: _queue?.IsRunning != true);
    }

    private async Task ScanAsync(List<string> paths, bool replace)
    {
        if (_queue == null || _ff == null)
        {
            StatusText.Text = "ffmpeg is needed first (see the message at the top).";
            return;
        }
        // Any earlier scan is cancelled; it then ends in the `OperationCanceledException` handler
        // below without a message.
        _scanCts?.Cancel();
        var cts = _scanCts = new CancellationTokenSource();
        try
        {
            StatusText.Text = "Searching for videos…";
            ScanButton.IsEnabled = false;

            // The background scan works on a clone, so option edits made during the scan do not
            // change it halfway.
            var options = _options.Clone();
            var found = await Task.Run(() => Scanner.Find(paths, options, cts.Token), cts.Token);

            // `IsRunning` is checked again here because the queue may have started during the
            // await.
            if (replace && !_queue.IsRunning)
            {
                _queue.Clear(onlyFinished: false);
                _sources = paths;
                SummaryBanner.IsVisible = false;
            }
            else
            {
                // Add to the source list, skipping duplicates.
                foreach (var p in paths)
                    if (!_sources.Contains(p, PathUtil.Comparer)) _sources.Add(p);
            }
            // Only folders go into the recent list, stored as full paths.
            foreach (var p in paths.Where(Directory.Exists))
                AppSettings.AddRecent(_settings.RecentFolders, Path.GetFullPath(p));
            _settings.Sources = _sources.ToList();
            _settings.Save();

            var jobs = _queue.Add(found);
            SyncRows();

            // With zero videos found, the sources, the settings and the rows have already been
            // updated before this return.
            if (found.Count == 0)
            {
                StatusText.Text = "No video files found (extensions: " + _options.Extensions + ").";
                return;
            }

            // `_probeDone` is incremented with `Interlocked` because the probe callback may run
            // off the UI thread.
            _probeDone = 0;
            _probeTotal = jobs.Count;
            StatusText.Text = $"Reading {jobs.Count} video{(jobs.Count == 1 ? "" : "s")}…";
            // Probing is skipped while the queue is running.
            if (!_queue.IsRunning)
            {
                await _queue.ProbeAsync(() => Interlocked.Increment(ref _probeDone), cts.Token);
                Tick();
                StatusText.Text = PlanSummary();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            StatusText.Text = "Scan failed: " + e.Message;
            Log.Error("Scan failed: " + e);
        }
        finally
        {
            // `_probeTotal` is reset on every exit, including cancellation and failure.
            _probeTotal = 0;
            ScanButton.IsEnabled = true;
            UpdateEnabledStates();
        }
    }

    #endregion

}
