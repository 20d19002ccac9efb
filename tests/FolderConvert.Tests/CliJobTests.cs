using System.Diagnostics;
using System.Net;
using FolderConvert.Core;
using static FolderConvert.Tests.TestEnv;

namespace FolderConvert.Tests;

/// <summary>Each job of the command line, run as a user runs the built fconvert.</summary>
public class CliJobTests
{
    /// <summary>
    /// Help exits 0. No arguments, an unknown option and an out-of-range value all exit 2.
    /// </summary>
    [Fact]
    public void HelpAndBadArgumentsExitWithUsageCodes()
    {
        var help = Run("--help");
        Assert.Equal(0, help.Code);
        Assert.Contains("Usage:", help.Out);
        Assert.Equal(2, Run().Code);
        var unknown = Run("--bogus");
        Assert.Equal(2, unknown.Code);
        Assert.Contains("Unknown option '--bogus'", unknown.Err);
        // 99 is outside the allowed 1–16 jobs.
        var bad = Run(Root, "--jobs", "99");
        Assert.Equal(2, bad.Code);
        Assert.Contains("--jobs must be 1–16", bad.Err);
    }

    [Fact]
    public void VersionAndPresetList()
    {
        Assert.Matches(@"^fconvert \(FolderConvert\) \d+\.\d+\.\d+", Run("--version").Out);
        var list = Run("--list-presets");
        Assert.Equal(0, list.Code);
        foreach (var p in Preset.All) Assert.Contains(p.Id, list.Out);
        // The count pins the list at ten presets, so adding one means updating this test.
        Assert.Equal(10, Preset.All.Count);
    }

    [Fact]
    public void InfoShowsStreamsAndAShortReason()
    {
        var dir = NewDir("info");
        var info = Run("--info", Mkv(Path.Join(dir, "b.mkv")));
        Assert.Equal(0, info.Code);
        Assert.Contains("Container: matroska,webm   Duration: 0:02", info.Out);
        Assert.Contains("Audio     AAC 5.1 [eng]", info.Out);
        Assert.Contains("Subtitle  SRT [eng]", info.Out);
        File.WriteAllText(Path.Join(dir, "c.mp4"), "no video");
        var bad = Run("--info", Path.Join(dir, "c.mp4"));
        Assert.NotEqual(0, bad.Code);
        // An unreadable file makes --info exit non-zero, with only the reader's error on stderr.
        Assert.Equal("Error: moov atom not found", bad.Err.Trim());
    }

    [Fact]
    public void DetectHwFindsNoneHere()
    {
        var r = Run("--detect-hw");
        Assert.Equal(0, r.Code);
        Assert.Contains("No working hardware encoder found", r.Out);
    }

    [Fact]
    public void InstallFFmpegFromTheServerAndFindItWithoutPath()
    {
        var home = NewDir("install");
        // XDG_DATA_HOME moves the data folder into a fresh directory, so the install lands in
        // home/FolderConvert.
        var env = new Dictionary<string, string> { ["XDG_DATA_HOME"] = home };
        using var server = new ArchiveServer(InstallerTests.PackArchive(NewDir("pack"), withProbe: true));
        env[FFmpegInstaller.UrlVariable] = server.Url;
        var r = Run(["--install-ffmpeg"], env);
        Assert.True(r.Code == 0, r.Err);
        Assert.True(File.Exists(Path.Join(home, "FolderConvert", "ffprobe")));

        // The address override is removed and PATH points nowhere, so the second run can only find
        // ffmpeg in the data folder.
        env.Remove(FFmpegInstaller.UrlVariable);
        env["PATH"] = "/nowhere";
        var found = Run(["--detect-hw"], env);
        Assert.Contains("ffmpeg: " + Path.Join(home, "FolderConvert", "ffmpeg"), found.Out);
    }

    [Fact]
    public void ConvertsAFolderNextToTheOriginals()
    {
        var dir = NewDir("convert");
        var avi = Avi(Path.Join(dir, "a.avi"));
        var mkv = Mkv(Path.Join(dir, "sub", "b.mkv"));
        var compatible = Mp4(Path.Join(dir, "ok.mp4"));
        // The fixed write time is checked on a.mp4 below, so the output must take over the
        // source's modification time.
        File.SetLastWriteTime(avi, new DateTime(2020, 5, 1, 12, 0, 0));
        File.WriteAllText(Path.Join(dir, "sub", "broken.mkv"), "not a video");

        var r = Run(dir);
        // Exit code 1 means at least one file failed. ok.mp4 is skipped as already compatible and
        // broken.mkv fails, leaving 2 converted.
        Assert.Equal(1, r.Code);
        Assert.Contains("Done: 2 converted, 1 skipped, 1 failed", r.Out);
        Assert.Contains("✗ sub/broken.mkv: Cannot read:", r.Out);
        Assert.Equal("h264,video,320\naac,audio,1", Streams(Path.Join(dir, "a.mp4")));
        Assert.Equal("h264,video,640\naac,audio,6\naac,audio,1\nmov_text,subtitle,N/A", Streams(Path.Join(dir, "sub", "b.mp4")));
        Assert.Equal(new DateTime(2020, 5, 1, 12, 0, 0), File.GetLastWriteTime(Path.Join(dir, "a.mp4")));
        Assert.True(File.Exists(avi) && File.Exists(mkv));
        Assert.False(File.Exists(Path.Join(dir, "ok (converted).mp4")));
        // No partial output may be left behind after a run that had a failure.
        Assert.Empty(Directory.GetFiles(dir, "*fconvert-partial*", SearchOption.AllDirectories));
    }

    [Fact]
    public void OutputFolderWithAndWithoutStructure()
    {
        var dir = NewDir("out");
        Avi(Path.Join(dir, "sub", "a.avi"));
        // The output folder sits beside the scanned folder, so outputs are never rescanned as
        // sources.
        var outDir = Path.Join(dir, "..", Path.GetFileName(dir) + "-converted");
        Assert.Equal(0, Run(dir, "-o", outDir, "--suffix", " [x]").Code);
        Assert.True(File.Exists(Path.Join(outDir, "sub", "a [x].mp4")));
        // The second run adds --flat, so the sub folder is dropped and a.mp4 lands directly in the
        // output folder.
        Assert.Equal(0, Run(dir, "-o", outDir, "--flat").Code);
        Assert.True(File.Exists(Path.Join(outDir, "a.mp4")));
    }

    [Fact]
    public void RemuxPresetCopiesTheStreams()
    {
        var dir = NewDir("remux");
        Avi(Path.Join(dir, "a.avi"));
        var r = Run(dir, "--preset", "remux-mkv");
        Assert.Contains("Plan: 0 to convert, 1 to remux", r.Out);
        Assert.Equal("mpeg4,video,320\nmp3,audio,1", Streams(Path.Join(dir, "a.mkv")));
    }

    [Fact]
    public void ExistingOutputIsSkippedOverwrittenOrRenamed()
    {
        var dir = NewDir("existing");
        Avi(Path.Join(dir, "a.avi"));
        File.WriteAllText(Path.Join(dir, "a.mp4"), "old");
        // --ext avi keeps the old a.mp4 from being picked up as a source.
        Assert.Contains("1 skipped", Run(dir, "--ext", "avi", "--existing", "skip").Out);
        Assert.Equal("old", File.ReadAllText(Path.Join(dir, "a.mp4")));
        Assert.Equal(0, Run(dir, "--ext", "avi", "--existing", "rename").Code);
        // a.mp4 already exists, so rename picks "a (2).mp4".
        Assert.True(File.Exists(Path.Join(dir, "a (2).mp4")));
        Assert.Equal(0, Run(dir, "--ext", "avi", "--existing", "overwrite").Code);
        Assert.StartsWith("h264,video", Streams(Path.Join(dir, "a.mp4")));
    }

    [Fact]
    public void SelectionOptionsAndDryRun()
    {
        var dir = NewDir("select");
        Avi(Path.Join(dir, "a.avi"));
        Avi(Path.Join(dir, "trailer.avi"));
        Avi(Path.Join(dir, "sub", "c.avi"));
        File.Copy(Path.Join(dir, "a.avi"), Path.Join(dir, "d.mov.bak"));
        // Dry run with trailer excluded and no subfolders leaves only a.avi. d.mov.bak does not
        // match the default extensions.
        var r = Run(dir, "-n", "-x", "trailer*", "--no-subfolders");
        Assert.Equal(0, r.Code);
        Assert.Contains("1 video file found", r.Out);
        Assert.Contains("→ " + Path.Join(dir, "a.mp4"), r.Out);
        // With bak added and sub excluded, a.avi and d.mov.bak are found.
        Assert.Contains("2 video files found", Run(dir, "-n", "--ext", "bak;avi", "-x", "trailer*;sub").Out);
        // Dry runs write nothing.
        Assert.Empty(Directory.GetFiles(dir, "*.mp4", SearchOption.AllDirectories));
    }

    [Fact]
    public void AudioTrackChannelAndResolutionOptions()
    {
        var dir = NewDir("audio");
        Mkv(Path.Join(dir, "b.mkv"), "1920x1080");
        Mkv(Path.Join(dir, "c.mkv"));
        var eng = NewDir("audio-eng");
        // --max-res 720 scales the 1920×1080 source to a width of 1280. --audio-tracks eng keeps
        // only the English audio.
        var r = Run(dir, "-o", eng, "--audio-tracks", "eng", "--max-res", "720", "-j", "2");
        Assert.Equal(0, r.Code);
        Assert.Equal("h264,video,1280\naac,audio,6\nmov_text,subtitle,N/A", Streams(Path.Join(eng, "b.mp4")));
        Assert.True(File.Exists(Path.Join(eng, "c.mp4")));
        var stereo = NewDir("audio-stereo");
        Run(dir, "-o", stereo, "--channels", "stereo", "-x", "c.mkv");
        Assert.Equal("h264,video,1920\naac,audio,2\naac,audio,1\nmov_text,subtitle,N/A", Streams(Path.Join(stereo, "b.mp4")));
        var add = NewDir("audio-add");
        Run(dir, "-o", add, "--add-stereo", "--audio-tracks", "first", "-x", "c.mkv");
        Assert.Equal("h264,video,1920\naac,audio,6\naac,audio,2\nmov_text,subtitle,N/A", Streams(Path.Join(add, "b.mp4")));
    }

    [Fact]
    public void ReplaceMovesTheOriginalToTheTrashAndDeleteRemovesIt()
    {
        var dir = NewDir("replace");
        var data = NewDir("replace-data");
        var env = new Dictionary<string, string> { ["XDG_DATA_HOME"] = data };
        var avi = Avi(Path.Join(dir, "a.avi"));
        // --replace moves the source into the freedesktop trash under XDG_DATA_HOME.
        // --delete-original below removes it without the trash.
        Assert.Equal(0, Run([dir, "--replace"], env).Code);
        Assert.False(File.Exists(avi));
        Assert.True(File.Exists(Path.Join(data, "Trash", "files", "a.avi")));
        Assert.Contains("Path=" + avi, File.ReadAllText(Path.Join(data, "Trash", "info", "a.avi.trashinfo")));

        var mkv = Mkv(Path.Join(dir, "b.mkv"));
        Assert.Equal(0, Run([dir, "--delete-original", "--ext", "mkv"], env).Code);
        Assert.False(File.Exists(mkv));
        Assert.False(File.Exists(Path.Join(data, "Trash", "files", "b.mkv")));
        Assert.True(File.Exists(Path.Join(dir, "b.mp4")));
    }

    [Fact]
    public void SubtitlesExtractedToSrtFiles()
    {
        var dir = NewDir("subs");
        Mkv(Path.Join(dir, "b.mkv"));
        var x = NewDir("subs-extract");
        Run(dir, "--subs", "extract", "-o", x);
        Assert.Contains("Hello", File.ReadAllText(Path.Join(x, "b.eng.srt")));
        Assert.DoesNotContain("subtitle", Streams(Path.Join(x, "b.mp4")));
        var y = NewDir("subs-both");
        Run(dir, "--subs", "both", "-o", y);
        Assert.True(File.Exists(Path.Join(y, "b.eng.srt")));
        Assert.Contains("mov_text,subtitle,N/A", Streams(Path.Join(y, "b.mp4")));
    }

    [Fact]
    public async Task WatchConvertsFilesThatArriveUntilCtrlC()
    {
        var dir = NewDir("watch");
        var source = Avi(Path.Join(NewDir("watch-src"), "new.avi"));
        using var p = Start([dir, "--watch"]);
        var output = p.StandardOutput.ReadToEndAsync();
        // The pause lets the watcher start before the file appears.
        Thread.Sleep(3000);
        File.Copy(source, Path.Join(dir, "new.avi"));
        var deadline = DateTime.Now.AddSeconds(90);
        while (!File.Exists(Path.Join(dir, "new.mp4")) && DateTime.Now < deadline) Thread.Sleep(500);
        // The extra second after the output appears gives the run time to finish before SIGINT.
        Thread.Sleep(1000);
        Process.Start("kill", ["-INT", p.Id.ToString()])!.WaitForExit();
        Assert.True(p.WaitForExit(30_000));
        // 130 is the usual exit code after SIGINT, 128 + 2.
        Assert.Equal(130, p.ExitCode);
        var text = await output;
        Assert.Contains("[watch] new file: " + Path.Join(dir, "new.avi"), text);
        Assert.Contains("Done: 1 converted", text);
    }

    [Fact]
    public void ReportIsWrittenAsCsv()
    {
        var dir = NewDir("report");
        Avi(Path.Join(dir, "a.avi"));
        var csv = Path.Join(dir, "..", Path.GetFileName(dir) + ".csv");
        Run(dir, "--report", csv);
        var lines = File.ReadAllLines(csv);
        // The file may start with a byte order mark, which is stripped before the header is
        // compared.
        Assert.StartsWith("Status;Source;", lines[0].TrimStart('\uFEFF'));
        Assert.StartsWith($"Done;{Path.Join(dir, "a.avi")};", lines[1]);
    }

    [Fact]
    public void AppSettingsReadsTheDesktopAppsOptions()
    {
        var dir = NewDir("appsettings");
        var config = NewDir("appsettings-config");
        Avi(Path.Join(dir, "a.avi"));
        var env = new Dictionary<string, string> { ["XDG_CONFIG_HOME"] = config };
        // Without a settings file, --app-settings is a usage error.
        Assert.Equal(2, Run([dir, "--app-settings"], env).Code);
        Directory.CreateDirectory(Path.Join(config, "FolderConvert"));
        File.WriteAllText(Path.Join(config, "FolderConvert", "settings.json"),
            """{ "WindowWidth": 900, "Options": { "Container": "Mkv", "VideoCodec": "Copy", "AudioCodec": "Copy" } }""");
        Assert.Equal(0, Run([dir, "--app-settings"], env).Code);
        // Copy for both codecs leaves the avi's streams as they were, now in an mkv.
        Assert.Equal("mpeg4,video,320\nmp3,audio,1", Streams(Path.Join(dir, "a.mkv")));
    }

    [Fact]
    public void WhenDoneAsksThePowerCommand()
    {
        var dir = NewDir("whendone");
        Avi(Path.Join(dir, "a.avi"));
        var bin = NewDir("fake-bin");
        var called = Path.Join(bin, "called.txt");
        // A fake systemctl placed first on PATH records its arguments. "--when-done sleep" must
        // call it with "suspend".
        File.WriteAllText(Path.Join(bin, "systemctl"), $"#!/bin/sh\necho \"$@\" > {called}\n");
        // 0b111_101_101 is mode 0755.
        File.SetUnixFileMode(Path.Join(bin, "systemctl"), (UnixFileMode)0b111_101_101);
        var env = new Dictionary<string, string> { ["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH") };
        Assert.Equal(0, Run([dir, "--when-done", "sleep"], env).Code);
        Assert.Equal("suspend", File.ReadAllText(called).Trim());
    }
}

/// <summary>A local server for one archive, as the download server would serve it.</summary>
internal sealed class ArchiveServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }

    public ArchiveServer(string archive, int status = 200)
    {
        var port = Random.Shared.Next(20000, 60000);
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        // The address ends in the archive's file name, so the installer's extension check picks
        // zip or tar as for the real server.
        Url = $"http://127.0.0.1:{port}/{Path.GetFileName(archive)}";
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var ctx = await _listener.GetContextAsync();
                ctx.Response.StatusCode = status;
                // A status other than 200 is sent with an empty body.
                if (status == 200) await ctx.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(archive));
                ctx.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
