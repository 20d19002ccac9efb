/*
 * Runs the fconvert command line: it parses the arguments, answers the one-shot commands (version,
 * help, preset list, ffmpeg install, file info, hardware test) and otherwise hands a batch
 * conversion to ConvertQueue. A batch run scans the given paths, probes every file, prints the
 * plan and then either stops (dry run) or converts while a polling loop redraws a one-line status.
 * Watch mode adds files that a FolderWatcher reports into the same queue while it runs. Every path
 * ends in one of the exit codes declared below, and Ctrl+C cancels through a single shared token.
 */
using FolderConvert.Core;

namespace FolderConvert.Cli;

/// <summary>fconvert — the command line interface of FolderConvert.</summary>
internal static class Program
{
    // Exit codes: 0 = done (or nothing to do), 1 = conversion errors, 2 = bad arguments,
    // 3 = ffmpeg missing, 130 = cancelled.
    private const int ExitOk = 0;
    private const int ExitFailures = 1;
    private const int ExitUsage = 2;
    private const int ExitNoFFmpeg = 3;
    private const int ExitCancelled = 130;

    /// <summary>
    /// The raw string literal drops the indentation up to the closing quotes, so the help text
    /// prints flush left.
    /// </summary>
    private const string Help = """
                                fconvert — FolderConvert command line: convert all videos in a folder to one format

                                Usage:
                                  fconvert <folder|file>... [options]
                                  fconvert --info <file>            Show what ffprobe sees in a file
                                  fconvert --list-presets           Show the available presets
                                  fconvert --detect-hw              Test which hardware (GPU) encoders work on this machine
                                  fconvert --install-ffmpeg         Download ffmpeg into the FolderConvert data folder

                                Format:
                                  -p, --preset <id>                 Preset (default: streaming-h264). See --list-presets
                                  -c, --container <mp4|mkv|mov|webm>
                                      --video <copy|h264|hevc|av1|vp9>
                                      --audio <copy|aac|ac3|eac3|opus|mp3|flac>
                                  -q, --quality <best|high|balanced|small|smallest>   (default: high)
                                      --speed <fastest|fast|balanced|slow|slowest>    (default: fast)
                                  -r, --max-res <2160|1440|1080|720|576|480|0>        Downscale larger videos (0 = keep, default)
                                      --hw <none|auto|nvenc|qsv|amf|videotoolbox|vaapi>   Hardware encoder (default: none)
                                      --no-smart                    Always re-encode (default: copy streams already in the target codec)
                                      --force                       Also convert files that are already in the target format

                                Audio & subtitles:
                                      --audio-tracks <all|first|<languages>>   e.g. --audio-tracks "nld,eng" (preferred order)
                                      --channels <keep|5.1|stereo>
                                      --audio-bitrate <kbps>        Bitrate for stereo (default 160; surround gets proportionally more)
                                      --add-stereo                  Add an extra stereo track for surround sources
                                      --subs <keep|extract|both|drop>   extract = save text subtitles as .srt files next to the video

                                Output:
                                  -o, --out <folder>                Write into this folder (subfolder structure is kept). Default: next to the original
                                      --flat                        With --out: do not recreate subfolders
                                      --suffix <text>               Add text to the file name, e.g. --suffix " [x265]"
                                      --existing <skip|overwrite|rename>   When the output already exists (default: skip)
                                      --replace                     After a successful conversion move the original to the Recycle Bin/Trash
                                      --delete-original             After a successful conversion delete the original permanently
                                      --no-dates                    Do not copy the original's modification date
                                      --no-verify                   Do not check the output after converting

                                Selection & run:
                                      --no-subfolders               Only the folder itself
                                      --ext "<list>"                Extensions to convert (default: common video extensions)
                                  -x, --exclude "<patterns>"        Names or relative paths to skip, e.g. "Samples;*trailer*"
                                  -j, --jobs <n>                    Files converted at the same time (default 1)
                                      --normal-priority             Do not lower ffmpeg's priority
                                  -n, --dry-run                     Only show what would be done
                                  -w, --watch                       Keep running and convert new files as they appear
                                      --when-done <nothing|sleep|shutdown>
                                      --ffmpeg <path>               ffmpeg executable or folder
                                      --extra "<args>"              Extra ffmpeg output arguments
                                      --app-settings                Use the options saved by the FolderConvert desktop app
                                      --report <file.csv>           Write a CSV report when finished
                                      --log <file>                  Log file (default: one file per day in the log folder)
                                  -h, --help    --version

                                Examples:
                                  fconvert "D:\Downloads\Series"                              → MP4/H.264/AAC next to the originals
                                  fconvert ~/Movies -o /mnt/media/Movies --preset streaming-hevc --hw auto
                                  fconvert /srv/incoming -o /srv/jellyfin/Films --watch --replace
                                  fconvert . --preset remux-mp4 --dry-run

                                Exit codes: 0 = ok   1 = some files failed   2 = invalid arguments   3 = ffmpeg not found   130 = cancelled
                                """;

    /// <summary>
    /// The order matters: version, help and the preset list come before logging and the ffmpeg
    /// lookup, so they work without ffmpeg. Installing comes before the lookup because it is meant
    /// for machines where ffmpeg is absent.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // Any failure to switch the console to UTF-8 is ignored, and the default encoding stays in
        // use.
        try { Console.OutputEncoding = System.Text.Encoding.UTF8; } catch { }

        CliArgs a;
        // Parse signals bad input with ArgumentException, which maps to exit code 2 with a pointer
        // to the help.
        try { a = CliArgs.Parse(args); }
        catch (ArgumentException e) { Console.Error.WriteLine("Error: " + e.Message); Console.Error.WriteLine("Run 'fconvert --help' for usage."); return ExitUsage; }

        if (a.Version)
        {
            Console.WriteLine("fconvert (FolderConvert) " + typeof(Program).Assembly.GetName().Version?.ToString(3));
            return ExitOk;
        }
        // With no paths and no standalone action, the help text is printed. An explicit --help
        // exits 0, while a bare "fconvert" exits 2 because arguments are missing.
        if (a.Help || (a.Paths.Count == 0 && !a.ListPresets && !a.DetectHw && a.InfoFile is null && !a.InstallFFmpeg))
        {
            Console.WriteLine(Help);
            return a.Help ? ExitOk : ExitUsage;
        }
        if (a.ListPresets)
        {
            foreach (var p in Preset.All)
            {
                Console.WriteLine($"  {p.Id,-20} {p.Name}");
                Console.WriteLine($"  {"",-20} {p.Description}");
                Console.WriteLine();
            }
            return ExitOk;
        }

        // Logging is configured only for commands that get past the early exits above.
        Log.Enabled = !a.NoLog;
        Log.Init("fconvert", a.LogFile);

        using var cts = new CancellationTokenSource();
        // The first Ctrl+C sets e.Cancel so the process keeps running and cancels the token,
        // letting the work stop cleanly. On a second press the handler returns without setting
        // e.Cancel, so the runtime ends the process.
        Console.CancelKeyPress += (_, e) =>
        {
            if (cts.IsCancellationRequested) return;   // second Ctrl+C: let the process die
            e.Cancel = true;
            Console.Error.WriteLine("\nStopping… (press Ctrl+C again to force)");
            cts.Cancel();
        };

        // OperationCanceledException from any awaited step maps to 130, and any other exception
        // maps to 1 with the full exception logged. The finally block calls Log.Exited for every
        // command that reached Log.Init.
        try
        {
            if (a.InstallFFmpeg)
            {
                // Each progress report rewrites the same line: the "\r" returns to column 0 and
                // the padding to 70 characters covers a longer previous message.
                var installed = await FFmpegInstaller.InstallAsync(
                    new Progress<(double, string)>(p => Console.Write($"\r{p.Item2,-70}")), cts.Token);
                Console.WriteLine("\nInstalled: " + installed.FFmpegPath + "\n" + installed.Version);
                return ExitOk;
            }

            // a.FFmpeg is the optional --ffmpeg path. When Locate returns null, the install hint
            // is shown only where the installer reports support.
            var ff = FFmpeg.Locate(a.FFmpeg);
            if (ff is null)
            {
                Console.Error.WriteLine("ffmpeg / ffprobe not found.");
                Console.Error.WriteLine(FFmpegInstaller.ManualInstructions);
                if (FFmpegInstaller.IsSupported)
                    Console.Error.WriteLine("Or run:  fconvert --install-ffmpeg");
                return ExitNoFFmpeg;
            }
            // InitAsync is awaited before ff is used for probing, hardware tests or validation
            // below.
            await ff.InitAsync(cts.Token);

            // If both --info and --detect-hw are given, only --info runs.
            if (a.InfoFile is not null)
            {
                var info = await MediaInfo.ProbeAsync(ff, Path.GetFullPath(a.InfoFile), cts.Token);
                Console.WriteLine(info.Details());
                return ExitOk;
            }
            if (a.DetectHw)
            {
                Console.WriteLine($"ffmpeg: {ff.FFmpegPath}\n{ff.Version}\nTesting hardware encoders…");
                var found = await ff.DetectHardwareAsync(cts.Token);
                if (found.Count == 0) Console.WriteLine("  No working hardware encoder found — the CPU (software) encoders will be used.");
                foreach (var (hw, codecs) in found)
                    Console.WriteLine($"  {FFmpeg.HwName(hw),-22} {string.Join(", ", codecs.Select(Planner.DisplayName))}   (--hw {hw.ToString().ToLowerInvariant()})");
                return ExitOk;
            }

            ConvertOptions o;
            // BuildOptions can reject values with ArgumentException. Catching it here gives exit
            // code 2 instead of the generic handler's 1.
            try { o = a.BuildOptions(); }
            catch (ArgumentException e) { Console.Error.WriteLine("Error: " + e.Message); return ExitUsage; }

            // ValidateOptions returns null when the options are usable with this ffmpeg, and
            // otherwise returns a message that is reported as a usage error.
            var why = Planner.ValidateOptions(o, ff);
            if (why is not null) { Console.Error.WriteLine("Error: " + why); return ExitUsage; }

            return await RunAsync(a, o, ff, cts.Token);
        }
        catch (OperationCanceledException) { Console.Error.WriteLine("Cancelled."); return ExitCancelled; }
        catch (Exception e) { Console.Error.WriteLine("Error: " + e.Message); Log.Error(e.ToString()); return ExitFailures; }
        finally { Log.Exited(); }
    }

    /// <summary>
    /// Runs the batch in this order: hardware resolution, scanning, probing, printing the plan, an
    /// optional watcher, then the conversion itself with a status line. It ends with the summary,
    /// the optional CSV report and the power action. The returned value is the process exit code.
    /// </summary>
    private static async Task<int> RunAsync(CliArgs a, ConvertOptions o, FFmpeg ff, CancellationToken ct)
    {
        var queue = new ConvertQueue(ff) { Options = o };

        // When Preset.Matching finds no preset equal to the options, ConvertQueue.Describe(o)
        // names the combination instead.
        Console.WriteLine("ffmpeg " + ff.ShortVersion + " · " + (Preset.Matching(o)?.Name ?? ConvertQueue.Describe(o)));
        // Hardware is resolved only when --hw asks for it. If the queue resolves to None, the
        // message says the CPU encoders will be used.
        if (o.HwAccel != HwAccel.None)
        {
            await queue.ResolveHardwareAsync(ct);
            Console.WriteLine(queue.ResolvedHardware == HwAccel.None
                ? $"Hardware encoder ({FFmpeg.HwName(o.HwAccel)}) not available for {Planner.DisplayName(o.VideoCodec)} — using the CPU"
                : "Hardware encoder: " + FFmpeg.HwName(queue.ResolvedHardware));
        }

        Console.Write("Scanning… ");
        var files = Scanner.Find(a.Paths, o, ct);
        queue.Add(files);
        Console.WriteLine($"{files.Count} video file{(files.Count == 1 ? "" : "s")} found");

        // An empty scan ends here with exit code 0, unless watch mode is on; then the run
        // continues with an empty queue and waits for new files.
        if (files.Count == 0 && !a.Watch) return ExitOk;

        var probed = 0;
        // The counter is raised with Interlocked so that concurrent callback calls do not lose
        // increments. The "\r" counter is shown only on a real console, so redirected output gets
        // no partial lines.
        await queue.ProbeAsync(() =>
        {
            var p = Interlocked.Increment(ref probed);
            if (!Console.IsOutputRedirected) Console.Write($"\rReading media info… {p}/{files.Count}");
        }, ct);
        // Ends the "\r" progress line so that the plan starts on a fresh line.
        if (!Console.IsOutputRedirected && files.Count > 0) Console.WriteLine();

        PrintPlan(queue.Snapshot(), a.Quiet);
        // A dry run stops once the plan is printed, and nothing is converted.
        if (a.DryRun) return ExitOk;

        FolderWatcher? watcher = null;
        if (a.Watch)
        {
            queue.KeepAlive = true;
            // Only paths that are directories are watched; files named directly are not. The
            // watcher gets the options through a delegate and receives the source paths already in
            // the queue.
            watcher = new FolderWatcher(a.Paths.Where(Directory.Exists), () => o, queue.Snapshot().Select(j => j.SourcePath));
            watcher.FileReady += (path, root) =>
            {
                // The leading "\r" starts this message over the current status line.
                Console.WriteLine("\r[watch] new file: " + path);
                queue.Add(new[] { (path, root) });
            };
            Console.WriteLine("Watching " + string.Join(", ", watcher.Folders) + " for new files. Press Ctrl+C to stop.");
        }

        // The handler is attached before RunAsync starts, so no job can finish unreported.
        queue.JobFinished += job => PrintFinished(job);
        var run = queue.RunAsync(ct);
        var interactive = !Console.IsOutputRedirected && !a.Quiet;

        // The loop wakes at least every 500 ms, or earlier when the run completes. Without an
        // interactive console it only waits. The status line shows the first running job, with the
        // others counted as "(+k more)".
        while (!run.IsCompleted)
        {
            await Task.WhenAny(run, Task.Delay(500));
            if (!interactive) continue;
            var active = queue.Snapshot().Where(j => j.Status is JobStatus.Running).ToList();
            if (active.Count == 0) continue;
            var (overall, eta, n, total) = queue.Overall();
            // n is the count of jobs already handled, so the display is 1-based: n = 2 of total =
            // 10 prints "[3/10]".
            var line = $"[{n + 1}/{total}] {Format.Percent(active[0].Progress)} {Shorten(active[0].RelativePath, 40)}" +
                       (active[0].Speed > 0 ? $"  {active[0].Speed:0.0}x" : "") + "  total " + Format.Percent(overall) +
                       (eta is { } t ? "  ETA " + Format.Eta(t) : "");
            if (active.Count > 1) line += $"  (+{active.Count - 1} more)";
            // The line is cut or padded to one column short of the window width, and never fewer
            // than 20 columns. The padding blanks out the rest of a longer previous status line.
            var width = Math.Max(20, SafeWidth() - 1);
            Console.Write("\r" + (line.Length > width ? line[..width] : line.PadRight(width)));
        }
        // Awaiting the finished task rethrows its exception, if any, into Main's handlers. For
        // example, cancellation becomes exit code 130.
        await run;
        watcher?.Dispose();
        // Overwrites the last status line with spaces before the summary is printed.
        if (interactive) Console.Write("\r" + new string(' ', Math.Max(20, SafeWidth() - 1)) + "\r");

        var jobs = queue.Snapshot();
        var done = jobs.Where(j => j.Status == JobStatus.Done).ToList();
        var failed = jobs.Where(j => j.Status == JobStatus.Failed).ToList();
        // Size totals count only Done jobs, so failed or skipped files do not skew the
        // before/after comparison.
        var inB = done.Sum(j => j.SourceSize);
        var outB = done.Sum(j => j.OutputSize);
        Console.WriteLine();
        Console.WriteLine($"Done: {done.Count} converted, {jobs.Count(j => j.Status == JobStatus.Skipped)} skipped, {failed.Count} failed"
            + (ct.IsCancellationRequested ? ", stopped by user" : "")
            + (done.Count > 0 ? $" · {Format.Size(inB)} → {Format.Size(outB)} ({Format.SizeChange(inB, outB)})" : ""));
        foreach (var j in failed) Console.WriteLine("  ✗ " + j.RelativePath + ": " + j.Error);

        if (Log.Enabled) Console.WriteLine("Log: " + Log.CurrentFile);
        if (a.ReportFile is not null) { Report.WriteCsv(a.ReportFile, jobs); Console.WriteLine("Report: " + Path.GetFullPath(a.ReportFile)); }
        // The --when-done action is skipped when the user cancelled.
        if (!ct.IsCancellationRequested) PowerActions.Run(a.WhenDone);
        // Cancellation takes precedence over failures: a run stopped after one failed file returns
        // 130, not 1.
        return ct.IsCancellationRequested ? ExitCancelled : failed.Count > 0 ? ExitFailures : ExitOk;
    }

    /// <summary>
    /// Prints one entry per job unless quiet, then always a summary line. Failed jobs are reported
    /// there as "unreadable".
    /// </summary>
    private static void PrintPlan(List<ConvertJob> jobs, bool quiet)
    {
        var convert = jobs.Count(j => j.Plan is not null && j.Plan.Action == PlanAction.Convert);
        var remux = jobs.Count(j => j.Plan is not null && j.Plan.Action == PlanAction.Remux);
        var skip = jobs.Count(j => j.Status == JobStatus.Skipped);
        var error = jobs.Count(j => j.Status == JobStatus.Failed);

        if (!quiet)
        {
            foreach (var j in jobs)
            {
                // The checks run in order: skipped, failed, remux, and everything else is marked
                // as a conversion.
                var mark = j.Status == JobStatus.Skipped ? "  skip " : j.Status == JobStatus.Failed ? "  ERROR" : j.Plan?.Action == PlanAction.Remux ? "  remux" : "  conv ";
                Console.WriteLine($"{mark} {j.RelativePath}  [{j.Info?.Summary}]");
                var detail = j.Status == JobStatus.Failed ? j.Error : j.Plan?.Description;
                // The "→ output" part appears only when the plan is Convert or Remux. For failed
                // jobs the error replaces the plan description.
                Console.WriteLine($"        {detail}{(j.Plan is not null && j.Plan.Action is PlanAction.Convert or PlanAction.Remux ? "  → " + j.Plan.OutputPath : "")}");
                foreach (var w in j.Warnings) Console.WriteLine("        ! " + w);
            }
        }
        Console.WriteLine($"Plan: {convert} to convert, {remux} to remux, {skip} skipped, {error} unreadable");
    }

    private static void PrintFinished(ConvertJob j)
    {
        var line = j.Status switch
        {
            JobStatus.Done => $"✓ {j.RelativePath}  {Format.Size(j.SourceSize)} → {Format.Size(j.OutputSize)} ({Format.SizeChange(j.SourceSize, j.OutputSize)})"
                              + (j.Started is { } s && j.Finished is { } f ? " in " + Format.Eta(f - s) : ""),
            JobStatus.Failed => "✗ " + j.RelativePath + ": " + j.Error,
            JobStatus.Cancelled => "– " + j.RelativePath + ": cancelled",
            _ => null
        };
        // Statuses other than Done, Failed and Cancelled print nothing when they finish.
        if (line is null) return;
        // On a console the status line is blanked first, so the result does not merge with the
        // leftover progress text.
        if (!Console.IsOutputRedirected) Console.Write("\r" + new string(' ', Math.Max(20, SafeWidth() - 1)) + "\r");
        Console.WriteLine(line);
        foreach (var w in j.Warnings) Console.WriteLine("    ! " + w);
    }

    private static int SafeWidth()
    {
        // WindowWidth can throw or report 0 when no console window is available, and 120 columns
        // is used in both cases.
        try { return Console.WindowWidth > 0 ? Console.WindowWidth : 120; } catch { return 120; }
    }

    /// <summary>
    /// Keeps the end of the path, which holds the file name. With max 40, a 50-character path
    /// becomes "…" plus its last 39 characters, 40 in all.
    /// </summary>
    private static string Shorten(string s, int max) => s.Length <= max ? s : "…" + s[^(max - 1)..];
}
