/*
 * Checks Planner's decisions on hand-built MediaInfo values, without probing any real files. V, A
 * and S build video, audio and subtitle streams, and Info wraps them as a 60-second file in the
 * shared folder. Plan calls Planner.Plan with HwAccel.None unless options are given. Most
 * assertions search the space-joined argument string or compare descriptions, warnings and output
 * paths, so they depend on the exact wording and argument order Planner produces.
 */
using FolderConvert.Core;
using static FolderConvert.Tests.TestEnv;

namespace FolderConvert.Tests;

public class PlannerTests
{
    /// <summary>
    /// One folder is shared by all tests in this class, so a file written into it, such as e.mp4,
    /// stays there for the rest of the run.
    /// </summary>
    private static readonly string Dir = NewDir("planner");

    private static StreamInfo V(string codec = "h264", int w = 1920, int h = 1080, string pix = "yuv420p", int depth = 8) =>
        new() { Index = 0, Kind = StreamKind.Video, Codec = codec, Width = w, Height = h, PixelFormat = pix, BitDepth = depth };

    private static StreamInfo A(int index, string codec = "aac", int channels = 2, string lang = "", bool isDefault = false) =>
        new() { Index = index, Kind = StreamKind.Audio, Codec = codec, Channels = channels, Language = lang, IsDefault = isDefault };

    private static StreamInfo S(int index, string codec = "subrip", string lang = "", bool forced = false) =>
        new() { Index = index, Kind = StreamKind.Subtitle, Codec = codec, Language = lang, IsForced = forced };

    private static MediaInfo Info(string name, params StreamInfo[] streams) =>
        new() { Path = Path.Join(Dir, name), Duration = 60, Streams = [.. streams] };

    /// <summary>
    /// taken, when given, tells the planner which output paths are already claimed by other jobs in
    /// the batch.
    /// </summary>
    private static JobPlan Plan(MediaInfo info, ConvertOptions? o = null, Func<string, bool>? taken = null) =>
        Planner.Plan(info, Dir, o ?? new ConvertOptions { HwAccel = HwAccel.None }, FF, HwAccel.None, taken);

    private static string Args(JobPlan p) => string.Join(' ', p.Arguments);

    [Fact]
    public void ContainerAndCodecRules()
    {
        // ValidateOptions returns an error message for options that cannot work, and null when
        // they are valid.
        Assert.StartsWith("WebM can only hold VP9 or AV1", Planner.ValidateOptions(new ConvertOptions { Container = Container.WebM }, FF));
        Assert.StartsWith("MOV cannot hold Opus/FLAC", Planner.ValidateOptions(new ConvertOptions { Container = Container.Mov, AudioCodec = AudioCodec.Opus }, FF));
        Assert.StartsWith("Choose an output folder", Planner.ValidateOptions(new ConvertOptions { OutputLocation = OutputLocation.SeparateFolder }, FF));
        Assert.Null(Planner.ValidateOptions(new ConvertOptions(), FF));

        // mpeg4 video with mono mp3 in an AVI cannot be copied into the default MP4, so both
        // streams are re-encoded, to libx264 and aac.
        var avi = Plan(Info("a.avi", V("mpeg4", 320, 240), A(1, "mp3", 1)));
        Assert.Equal(PlanAction.Convert, avi.Action);
        Assert.Contains("-c:v libx264", Args(avi));
        Assert.Contains("-c:a:0 aac", Args(avi));
        Assert.Equal(Path.Join(Dir, "a.mp4"), avi.OutputPath);

        // Copy into a container that can't hold the codec falls back to one it can.
        var webm = Plan(Info("h.mkv", V(), A(1, "opus")), new ConvertOptions { Container = Container.WebM, VideoCodec = VideoCodec.Copy, AudioCodec = AudioCodec.Copy, HwAccel = HwAccel.None });
        Assert.Contains("-c:v libvpx-vp9", Args(webm));
        Assert.Contains("H.264 video cannot be stored in WEBM — re-encoded to VP9", webm.Warnings);
        Assert.Contains("-c:a:0 copy", Args(webm));
    }

    [Fact]
    public void SmartCopyKeepsMatchingStreamsOnly()
    {
        // H.264 with AAC already fits the MP4 target, so SmartCopy only remuxes.
        var mkv = Plan(Info("m.mkv", V(), A(1)));
        Assert.Equal(PlanAction.Remux, mkv.Action);
        Assert.Contains("-c:v copy", Args(mkv));
        Assert.Equal("Remux · Video H.264 copied · Audio AAC copied", mkv.Description);

        // 10-bit video fails the 8-bit 4:2:0 match, so the video alone is re-encoded while the
        // audio is still copied.
        var tenBit = Plan(Info("t.mkv", V(pix: "yuv420p10le", depth: 10), A(1)));
        Assert.Equal("Video H.264 re-encoded (yuv420p10le → 8-bit 4:2:0) · Audio AAC copied", tenBit.Description);

        // With SmartCopy off, even matching video goes through libx264.
        var noSmart = Plan(Info("n.mkv", V(), A(1)), new ConvertOptions { SmartCopy = false, HwAccel = HwAccel.None });
        Assert.Contains("-c:v libx264", Args(noSmart));

        // An MP4 that already matches needs no work when saved beside itself. Sent to another
        // folder, it is remuxed as a plain copy.
        Assert.Equal("Already in the target format", Plan(Info("ok.mp4", V(), A(1))).Description);
        var elsewhere = Plan(Info("ok.mp4", V(), A(1)), new ConvertOptions { OutputLocation = OutputLocation.SeparateFolder, OutputFolder = Path.Join(Dir, "out"), HwAccel = HwAccel.None });
        Assert.Equal(PlanAction.Remux, elsewhere.Action);
        Assert.Equal("Copy (already compatible) · Video H.264 copied · Audio AAC copied", elsewhere.Description);
    }

    [Fact]
    public void AudioTracksAreChosenByLanguageOrDefault()
    {
        var info = Info("l.mkv", V(), A(1, lang: "ger"), A(2, lang: "eng"), A(3, lang: "dut", isDefault: true));
        // Track 3 (dut) is mapped first and made default, then track 2 (eng) matched by 'en'.
        // Track 1 (ger) is left out.
        var langs = Plan(info, new ConvertOptions { AudioTracks = AudioTrackMode.Languages, AudioLanguages = "nld, dut, en", HwAccel = HwAccel.None });
        Assert.Contains("-map 0:0 -c:v copy -map 0:3 -c:a:0 copy -disposition:a:0 default -map 0:2 -c:a:1 copy -disposition:a:1 0", Args(langs));
        Assert.DoesNotContain("0:1", Args(langs));

        // When no track matches the languages, a warning is added and all tracks are kept.
        var none = Plan(info, new ConvertOptions { AudioTracks = AudioTrackMode.Languages, AudioLanguages = "fre", HwAccel = HwAccel.None });
        Assert.Contains("No audio track in the preferred languages — all tracks kept", none.Warnings);
        Assert.Contains("-map 0:1", Args(none));

        // First picks the default track, index 3, rather than the lowest index.
        var first = Plan(info, new ConvertOptions { AudioTracks = AudioTrackMode.First, HwAccel = HwAccel.None });
        Assert.Contains("-map 0:3", Args(first));
        Assert.DoesNotContain("-map 0:1", Args(first));
    }

    [Fact]
    public void StereoTrackIsAddedForSurroundOnly()
    {
        var o = new ConvertOptions { AddStereoTrack = true, HwAccel = HwAccel.None };
        // The 6-channel source is encoded at 480k with a 5.1 layout, and a second 160k AAC track
        // downmixed to two channels is added as non-default.
        var surround = Plan(Info("s.mkv", V(), A(1, "ac3", 6)), o);
        Assert.Contains("-map 0:1 -c:a:0 aac -b:a:0 480k -filter:a:0 aformat=channel_layouts=5.1 -disposition:a:0 default " +
                        "-map 0:1 -c:a:1 aac -b:a:1 160k -ac:a:1 2 -metadata:s:a:1 title=Stereo -disposition:a:1 0", Args(surround));
        // A source that is already stereo gets no extra track.
        Assert.DoesNotContain("title=Stereo", Args(Plan(Info("s.mkv", V(), A(1, "aac", 2)), o)));
        // Capping channels at stereo downmixes the main track with -ac 2 and adds no extra track.
        o.AudioChannels = AudioChannels.Stereo;
        var capped = Plan(Info("s.mkv", V(), A(1, "ac3", 6)), o);
        Assert.DoesNotContain("title=Stereo", Args(capped));
        Assert.Contains("-ac:a:0 2", Args(capped));
    }

    [Fact]
    public void SubtitlesAreKeptExtractedOrLeftOut()
    {
        // Three English text tracks, one of them forced, and one picture (PGS) track.
        var info = Info("sub.mkv", V(), A(1), S(2, lang: "eng"), S(3, lang: "eng"), S(4, lang: "eng", forced: true), S(5, "hdmv_pgs_subtitle"));
        var keep = Plan(info);
        // MP4 keeps the text tracks as mov_text and drops the picture track with a warning.
        Assert.Contains("-c:s:0 mov_text", Args(keep));
        Assert.Contains("1 picture subtitle track(s) (PGS/VobSub) cannot be stored in MP4 and are left out — choose MKV to keep them", keep.Warnings);

        var extract = Plan(info, new ConvertOptions { Subtitles = SubtitleMode.Extract, HwAccel = HwAccel.None });
        // Sidecar names carry the language, a counter for the second track in the same language,
        // and 'forced' for the forced track.
        Assert.Equal(["sub.eng.srt", "sub.eng.2.srt", "sub.eng.forced.srt"], extract.Sidecars.Select(s => Path.GetFileName(s.FinalPath)));
        Assert.DoesNotContain("-c:s:0", Args(extract));
        // Extracting subtitles from an otherwise matching MP4 still counts as Convert.
        Assert.Equal(PlanAction.Convert, Plan(Info("x.mp4", V(), A(1), S(2)), new ConvertOptions { Subtitles = SubtitleMode.Extract, HwAccel = HwAccel.None }).Action);

        // In MKV, the text tracks are extracted while the PGS track at index 5 is copied into the
        // file as its first subtitle stream.
        var mkv = Plan(info, new ConvertOptions { Container = Container.Mkv, Subtitles = SubtitleMode.Extract, HwAccel = HwAccel.None });
        Assert.Contains("-map 0:5 -c:s:0 copy", Args(mkv));
    }

    [Fact]
    public void OutputNamesAvoidClashes()
    {
        // mpeg4 video must be re-encoded, and because the output would have the source's own path
        // it gets ' (converted)' unless the original is replaced.
        var same = Plan(Info("same.mp4", V("mpeg4"), A(1)));
        Assert.Equal(Path.Join(Dir, "same (converted).mp4"), same.OutputPath);
        Assert.False(same.ReplacesSource);
        // With MoveToTrash the output keeps the source name and is written to a .fconvert-partial
        // temp file first.
        var replace = Plan(Info("same.mp4", V("mpeg4"), A(1)), new ConvertOptions { AfterSuccess = OriginalAction.MoveToTrash, HwAccel = HwAccel.None });
        Assert.True(replace.ReplacesSource);
        Assert.Equal(Path.Join(Dir, "same.mp4"), replace.OutputPath);
        Assert.Equal(Path.Join(Dir, "same.fconvert-partial.mp4"), replace.TempPath);

        // taken claims t.mp4, so the planner uses ' (2)' and adds a warning.
        var taken = Plan(Info("t.avi", V("mpeg4"), A(1)), taken: p => p == Path.Join(Dir, "t.mp4"));
        Assert.Equal(Path.Join(Dir, "t (2).mp4"), taken.OutputPath);
        Assert.Contains("Another file in this batch has the same name — saved as t (2).mp4", taken.Warnings);

        File.WriteAllText(Path.Join(Dir, "e.mp4"), "");
        // An existing e.mp4 on disk stops the plan by default, while Rename picks e (2).mp4.
        Assert.Equal("Output already exists", Plan(Info("e.avi", V("mpeg4"), A(1))).Description);
        var renamed = Plan(Info("e.avi", V("mpeg4"), A(1)), new ConvertOptions { ExistingFiles = ExistingFileAction.Rename, HwAccel = HwAccel.None });
        Assert.Equal(Path.Join(Dir, "e (2).mp4"), renamed.OutputPath);

        // OutputPathFor repeats the subfolder below the root inside the output folder and puts the
        // suffix before the extension. With KeepFolderStructure off, the subfolder is dropped.
        var o = new ConvertOptions { OutputLocation = OutputLocation.SeparateFolder, OutputFolder = "/out", FileNameSuffix = " [x]" };
        Assert.Equal("/out/sub/a [x].mp4", Planner.OutputPathFor(Path.Join(Dir, "sub", "a.avi"), Dir, o, out _));
        o.KeepFolderStructure = false;
        Assert.Equal("/out/a [x].mp4", Planner.OutputPathFor(Path.Join(Dir, "sub", "a.avi"), Dir, o, out _));
    }

    [Fact]
    public void FitIntoScalesDownOnly()
    {
        // FitInto caps the shorter side and keeps the aspect ratio. 3840×2160 at 720 scales by
        // 720/2160 = 1/3 to 1280×720, 1440×1080 gives 960×720, and portrait 1080×1920 gives
        // 720×1280. 640×480 is already within the limit and stays as it is.
        Assert.Equal((1280, 720), Planner.FitInto(3840, 2160, 720));
        Assert.Equal((960, 720), Planner.FitInto(1440, 1080, 720));
        Assert.Equal((720, 1280), Planner.FitInto(1080, 1920, 720));
        Assert.Equal((640, 480), Planner.FitInto(640, 480, 720));
        // MaxResolution 1080 on a 3840×2160 source adds a bicubic scale to 1920×1080 followed by a
        // yuv420p format filter.
        var scaled = Plan(Info("big.mkv", V(w: 3840, h: 2160), A(1)), new ConvertOptions { MaxResolution = 1080, HwAccel = HwAccel.None });
        Assert.Contains("scale=1920:1080:flags=bicubic,format=yuv420p", Args(scaled));
    }
}
