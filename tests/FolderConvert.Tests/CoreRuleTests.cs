/*
 * Unit tests for the smaller core rules, with one class per component. Each test builds its input
 * inline or in a fresh folder from NewDir, calls the component directly and compares exact
 * strings, paths or counts. Because of that, wording, ordering and quoting changes in the
 * components will show up here.
 */
using FolderConvert.Cli;
using FolderConvert.Core;
using static FolderConvert.Tests.TestEnv;

namespace FolderConvert.Tests;

public class ScannerTests
{
    [Fact]
    public void FindsCandidatesAndSkipsExcludedAndOwnFiles()
    {
        var dir = NewDir("scan");
        // The list mixes real candidates with files the scanner must drop: a non-video extension,
        // the partial-output name, dot-prefixed names and folders, the trash folder, the output
        // folder and excluded names.
        foreach (var f in new[] { "a.MKV", "b.avi", "notes.txt", "clip.fconvert-partial.mp4", "._c.mkv", "Samples/s.mkv", "Extras/e.mkv",
                                  "deep/Extras/d.mkv", ".hidden/h.mkv", ".FolderConvert-Trash/x/t.mkv", "out/o.mkv", "sub/trailer-1.mkv", "sub/z.mkv" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Join(dir, f))!);
            File.WriteAllText(Path.Join(dir, f), "");
        }
        var o = new ConvertOptions { Exclude = "Samples; *trailer*; Extras/*", OutputLocation = OutputLocation.SeparateFolder, OutputFolder = Path.Join(dir, "out") };
        var found = Scanner.Find([dir], o);
        // Results come back in this order, with the uppercase extension of a.MKV accepted, and
        // every entry records the scanned folder as Root.
        Assert.Equal(["a.MKV", "b.avi", "deep/Extras/d.mkv", "sub/z.mkv"], found.Select(f => Path.GetRelativePath(dir, f.File)));
        Assert.All(found, f => Assert.Equal(dir, f.Root));

        o.IncludeSubfolders = false;
        // With subfolders off, only a.MKV and b.avi are found, and the trailing slash on the
        // folder is accepted.
        Assert.Equal(2, Scanner.Find([dir + "/"], o).Count);
        // The file passed first ends up at index 2, after the folder's two files, and its Root is
        // its own directory rather than the scanned folder.
        var single = Scanner.Find([Path.Join(dir, "sub", "z.mkv"), dir], o);
        Assert.Equal((Path.Join(dir, "sub", "z.mkv"), Path.Join(dir, "sub")), single[2]);
        // A path that does not exist yields an empty list instead of an exception.
        Assert.Empty(Scanner.Find([Path.Join(dir, "missing")], o));
    }
}

public class WatcherTests
{
    [Fact]
    public async Task AFailingHandlerDoesNotStopTheWatch()
    {
        var dir = NewDir("watch-throw");
        foreach (var f in new[] { "a.avi", "b.avi" }) File.WriteAllText(Path.Join(dir, f), "video");
        var seen = new List<string>();
        // StableTime zero lets the watcher report the existing files without a waiting period.
        using var watcher = new FolderWatcher([dir], () => new ConvertOptions()) { StableTime = TimeSpan.Zero };
        // The handler throws on its first call, and the watch must still deliver the second file.
        watcher.FileReady += (path, _) => { lock (seen) seen.Add(path); if (seen.Count == 1) throw new InvalidOperationException("handler"); };
        // FileReady is raised asynchronously, so the test polls every 200 ms for up to 30 seconds
        // before checking the count.
        var deadline = DateTime.Now.AddSeconds(30);
        while (seen.Count < 2 && DateTime.Now < deadline) await Task.Delay(200);
        Assert.Equal(2, seen.Count);
    }
}

public class MediaInfoTests
{
    [Fact]
    public void ParseReadsStreamsTagsAndFallbacks()
    {
        // The attached picture at index 0 must not be chosen as the video stream. avg_frame_rate
        // 0/0 forces the fallback to r_frame_rate, and the attachment stream appears in no
        // summary.
        const string json = """
        { "streams": [
            { "index": 0, "codec_type": "video", "codec_name": "mjpeg", "width": 600, "height": 600, "disposition": { "attached_pic": 1 } },
            { "index": 1, "codec_type": "video", "codec_name": "hevc", "width": 3840, "height": 2160, "pix_fmt": "yuv420p10le",
              "avg_frame_rate": "0/0", "r_frame_rate": "24000/1001", "color_transfer": "smpte2084", "field_order": "progressive", "duration": "12.5" },
            { "index": 2, "codec_type": "audio", "codec_name": "eac3", "channels": 6, "sample_rate": "48000",
              "tags": { "LANGUAGE": "und", "BPS-eng": "640000" }, "disposition": { "default": 1 } },
            { "index": 3, "codec_type": "subtitle", "codec_name": "hdmv_pgs_subtitle", "tags": { "language": "dut" }, "disposition": { "forced": 1 } },
            { "index": 4, "codec_type": "attachment", "codec_name": "ttf" } ],
          "format": { "format_name": "matroska,webm", "size": "1000" },
          "chapters": [ {}, {} ] }
        """;
        var info = MediaInfo.Parse("/x/movie.mkv", json);
        var v = info.Video!;
        Assert.Equal(1, v.Index);
        Assert.Equal(10, v.BitDepth);
        Assert.True(v.IsHdr && !v.IsInterlaced && v.Is420);
        // 24000/1001 is about 23.976, compared to three decimals.
        Assert.Equal(23.976, v.FrameRate, 3);
        Assert.Equal(12.5, info.Duration);
        var a = info.Audio.Single();
        // The 'und' language tag becomes an empty string.
        Assert.Equal("", a.Language);
        // The stream has no bit rate field, so BitRate is read from the BPS-eng tag.
        Assert.Equal(640000, a.BitRate);
        Assert.True(a.IsDefault);
        // Six channels are shown as 5.1, and 640000 b/s as 640 kb/s.
        Assert.Equal("E-AC3 5.1 640 kb/s", a.Describe());
        Assert.Equal("PGS [dut] forced (picture)", info.Subtitles.Single().Describe());
        Assert.Equal("HEVC 10-bit HDR 3840×2160 · E-AC3 5.1 · 1 sub", info.Summary);
        Assert.Equal(2, info.ChapterCount);
        Assert.Equal(1000, info.Size);
    }
}

public class CliArgsTests
{
    [Fact]
    public void FlagsOverrideThePresetInOrder()
    {
        var dir = NewDir("args");
        // Flags after -p override the webm preset field by field: mkv and x265 replace its
        // container and video codec, while its Opus audio stays.
        var o = CliArgs.Parse([dir, "-p", "webm", "--video", "x265", "-c", "mkv", "--max-res", "1080p", "--replace", "--delete-original",
                               "-o", "rel-out", "--audio-tracks", "eng,nld", "--channels", "5.1", "--subs", "srt"]).BuildOptions();
        Assert.Equal((Container.Mkv, VideoCodec.Hevc, AudioCodec.Opus, 1080), (o.Container, o.VideoCodec, o.AudioCodec, o.MaxResolution));
        Assert.Equal(OriginalAction.Delete, o.AfterSuccess);
        // A relative -o becomes a full path from the current directory and switches the output to
        // a separate folder.
        Assert.Equal((OutputLocation.SeparateFolder, Path.GetFullPath("rel-out")), (o.OutputLocation, o.OutputFolder));
        Assert.Equal((AudioTrackMode.Languages, "eng,nld"), (o.AudioTracks, o.AudioLanguages));
        Assert.Equal((AudioChannels.Max51, SubtitleMode.Extract), (o.AudioChannels, o.Subtitles));
        // With only a folder given, the video codec defaults to H.264.
        Assert.Equal(VideoCodec.H264, CliArgs.Parse([dir]).BuildOptions().VideoCodec);
    }

    /// <summary>
    /// Each case gives the expected message first and then the arguments. Parse must throw
    /// ArgumentException with exactly that text.
    /// </summary>
    [Theory]
    [InlineData("Invalid value '9' for --hw (none, auto, nvenc, qsv, amf, videotoolbox, vaapi)", "--hw", "9")]
    [InlineData("Invalid --channels 'quad' (keep, 5.1, stereo)", "--channels", "quad")]
    [InlineData("Unknown preset 'nope'. Run --list-presets.", "-p", "nope")]
    [InlineData("--audio-bitrate must be 32–640", "--audio-bitrate", "16k")]
    [InlineData("--suffix needs a value", "--suffix")]
    [InlineData("Not found: /no/such/folder", "/no/such/folder")]
    public void BadArgumentsAreRefused(string message, params string[] args) =>
        Assert.Equal(message, Assert.Throws<ArgumentException>(() => CliArgs.Parse(args)).Message);

    [Fact]
    public void AppSettingsWithoutAFileIsAnError()
    {
        // Deleting the settings file first makes sure --app-settings has nothing to read, so
        // BuildOptions must fail with the path in its message.
        if (File.Exists(AppPaths.SettingsFile)) File.Delete(AppPaths.SettingsFile);
        var e = Assert.Throws<ArgumentException>(() => CliArgs.Parse(["--app-settings"]).BuildOptions());
        Assert.StartsWith($"Cannot read the app settings ({AppPaths.SettingsFile})", e.Message);
    }
}

public class TrashTests
{
    [Fact]
    public void MovesToTheFreedesktopTrashAndRestores()
    {
        var dir = NewDir("trash");
        var file = Path.Join(dir, "My Clip.mkv");
        File.WriteAllText(file, "one");
        // Two files with the same name are moved in turn, and the second lands as 'My Clip.mkv.2'
        // instead of overwriting the first.
        var first = Trash.MoveToTrash([file], dir).Single();
        File.WriteAllText(file, "two");
        var second = Trash.MoveToTrash([file], dir).Single();

        // The test expects the trash under XDG_DATA_HOME/Trash, with moved files in its files
        // folder.
        var trash = Path.Join(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "Trash");
        Assert.Equal((TrashKind.FreedesktopTrash, Path.Join(trash, "files", "My Clip.mkv")), (first.Kind, first.TrashPath));
        Assert.EndsWith("My Clip.mkv.2", second.TrashPath);
        // The info file records the original path with the space written as %20.
        Assert.Contains("Path=" + dir + "/My%20Clip.mkv\n", File.ReadAllText(first.InfoPath!));

        // Restoring the first move puts 'one' back and deletes its info file. Restoring the second
        // then throws IOException because the original path is taken again, and the trashed file
        // stays where it is.
        Trash.Restore(first);
        Assert.Equal("one", File.ReadAllText(file));
        Assert.False(File.Exists(first.InfoPath));
        Assert.Throws<IOException>(() => Trash.Restore(second));
        Assert.True(File.Exists(second.TrashPath));
    }
}

public class ReportTests
{
    [Fact]
    public void CsvQuotesFieldsAndFillsSizesOnlyForDone()
    {
        var dir = NewDir("report-rule");
        // The semicolon in the name and the quotes in the error force quoting. OutputSize is set
        // on both jobs, but only the Done row shows it.
        var done = new ConvertJob(Path.Join(dir, "a;b.avi"), dir) { Status = JobStatus.Done, OutputSize = 500, FinalOutputPath = "x.mp4" };
        var failed = new ConvertJob(Path.Join(dir, "c.avi"), dir) { Status = JobStatus.Failed, Error = "ffmpeg: \"bad\"", OutputSize = 9 };
        done.Warnings.Add("w1");
        done.Warnings.Add("w2");
        var csv = Path.Join(dir, "r.csv");
        Report.WriteCsv(csv, [done, failed]);
        var bytes = File.ReadAllBytes(csv);
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        var lines = File.ReadAllLines(csv);
        // lines[0] is the header, and the Done row joins its two warnings with ' | '.
        Assert.Equal($"Done;\"{dir}/a;b.avi\";0;0.0;;;x.mp4;500;;;;w1 | w2", lines[1]);
        // Quotes inside a field are doubled, and the size column of the failed row stays empty
        // even though its OutputSize is 9.
        Assert.Equal($"Failed;{dir}/c.avi;0;0.0;;;;;;;\"ffmpeg: \"\"bad\"\"\";", lines[2]);
    }
}

public class FFmpegTests
{
    [Fact]
    public void CommandLineQuotesWhatAShellWouldSplit()
    {
        // Arguments with spaces or quotes are single-quoted, an embedded quote becomes '\'' and an
        // empty argument prints as '', while plain arguments stay bare.
        Assert.Equal("/usr/bin/ffmpeg -i '/v/My Clip.mkv' -metadata 'title=It'\\''s' '' -f mp4 /v/a.mp4",
            FFmpeg.CommandLine("/usr/bin/ffmpeg", ["-i", "/v/My Clip.mkv", "-metadata", "title=It's", "", "-f", "mp4", "/v/a.mp4"]));
    }

    [Fact]
    public async Task HardwareNamesAndResolution()
    {
        // HwEncoderName returns null where the chosen backend has no encoder for that codec.
        Assert.Equal("hevc_qsv", FFmpeg.HwEncoderName(HwAccel.Qsv, VideoCodec.Hevc));
        Assert.Null(FFmpeg.HwEncoderName(HwAccel.Nvenc, VideoCodec.Vp9));
        Assert.Null(FFmpeg.HwEncoderName(HwAccel.VideoToolbox, VideoCodec.Av1));
        // Auto and Vaapi both resolve to None in the test environment, so software encoding is
        // used.
        Assert.Equal(HwAccel.None, await FF.ResolveHardwareAsync(HwAccel.Auto, VideoCodec.H264, default));
        Assert.Equal(HwAccel.None, await FF.ResolveHardwareAsync(HwAccel.Vaapi, VideoCodec.Hevc, default));
        Assert.True(FF.HasEncoder("libx264") && FF.HasFilter("zscale") && !FF.HasEncoder("V....D"));
    }
}
