/*
 * Builds the ffmpeg command for converting one media file from its probed streams, the user's
 * options, the capabilities of the installed ffmpeg and a chosen hardware accelerator. Plan
 * validates the options first. It then decides video copy or re-encode (with container fallbacks,
 * scaling, deinterlacing and tone mapping), picks a codec and channel count for each audio track,
 * and chooses how each subtitle is kept, converted, dropped or extracted. After that it settles
 * the output, temp and sidecar paths and emits arguments in the order video, audio, subtitles,
 * sidecar outputs. The small switch helpers translate enums into extensions, muxer names, codec
 * ids and encoder flags, and the only static field is a read-only set of subtitle codec ids.
 */
using System.Globalization;
using System.Text;

namespace FolderConvert.Core;

/// <summary>
/// Turns source media info + user options into a concrete ffmpeg plan.
/// All codec/container compatibility decisions live here.
/// </summary>
public static class Planner
{
    /// <summary>
    /// Placed between the output stem and its extension to name the file ffmpeg actually writes,
    /// e.g. "movie.mp4" becomes "movie.fconvert-partial.mp4"; sidecar temp names spell out their
    /// own ".fconvert-partial-N" form instead of using this constant.
    /// </summary>
    public const string PartialMarker = ".fconvert-partial";

    /// <summary>
    /// Unknown container values fall back to ".mp4", the same default Muxer uses, so the file
    /// extension and the muxer passed to -f stay in agreement.
    /// </summary>
    public static string Extension(Container c) => c switch
    {
        Container.Mp4 => ".mp4",
        Container.Mkv => ".mkv",
        Container.Mov => ".mov",
        Container.WebM => ".webm",
        _ => ".mp4"
    };

    /// <summary>
    /// Names given to ffmpeg's -f option; Matroska's muxer name differs from its ".mkv" extension,
    /// which is why this table is separate from Extension.
    /// </summary>
    private static string Muxer(Container c) => c switch
    {
        Container.Mp4 => "mp4",
        Container.Mkv => "matroska",
        Container.Mov => "mov",
        Container.WebM => "webm",
        _ => "mp4"
    };

    /// <summary>
    /// Maps a target codec to the codec id ffmpeg reports when probing, so a source stream can be
    /// compared with the target; Copy and unknown values give an empty string.
    /// </summary>
    public static string CodecId(VideoCodec c) => c switch
    {
        VideoCodec.H264 => "h264",
        VideoCodec.Hevc => "hevc",
        VideoCodec.Av1 => "av1",
        VideoCodec.Vp9 => "vp9",
        _ => ""
    };

    public static string CodecId(AudioCodec c) => c switch
    {
        AudioCodec.Aac => "aac",
        AudioCodec.Ac3 => "ac3",
        AudioCodec.Eac3 => "eac3",
        AudioCodec.Opus => "opus",
        AudioCodec.Mp3 => "mp3",
        AudioCodec.Flac => "flac",
        _ => ""
    };

    /// <summary>
    /// Human-readable names used in warnings, errors and plan descriptions.
    /// </summary>
    public static string DisplayName(VideoCodec c) => c switch
    {
        VideoCodec.Copy => "Copy (no re-encoding)",
        VideoCodec.H264 => "H.264 / AVC",
        VideoCodec.Hevc => "H.265 / HEVC",
        VideoCodec.Av1 => "AV1",
        VideoCodec.Vp9 => "VP9",
        _ => c.ToString()
    };

    public static string DisplayName(AudioCodec c) => c switch
    {
        AudioCodec.Copy => "Copy (no re-encoding)",
        AudioCodec.Aac => "AAC",
        AudioCodec.Ac3 => "Dolby Digital (AC3)",
        AudioCodec.Eac3 => "Dolby Digital Plus (E-AC3)",
        AudioCodec.Opus => "Opus",
        AudioCodec.Mp3 => "MP3",
        AudioCodec.Flac => "FLAC (lossless)",
        _ => c.ToString()
    };

    /// <summary>ffmpeg codec ids this container can hold for each kind of stream.</summary>
    public static bool ContainerSupportsVideo(Container c, string codec) => c switch
    {
        Container.Mp4 => codec is "h264" or "hevc" or "av1" or "vp9" or "mpeg4" or "mpeg2video" or "mpeg1video",
        Container.Mov => codec is "h264" or "hevc" or "mpeg4" or "prores" or "mjpeg" or "mpeg2video",
        Container.WebM => codec is "vp8" or "vp9" or "av1",
        Container.Mkv => codec.Length > 0 && codec is not ("png" or "bmp" or "gif" or "ansi"), // attached pictures
        _ => false
    };

    /// <summary>
    /// Empty codec ids are rejected by every container; MOV accepts any raw PCM variant through the
    /// "pcm_" prefix, and MKV accepts every non-empty id.
    /// </summary>
    public static bool ContainerSupportsAudio(Container c, string codec) => c switch
    {
        Container.Mp4 => codec is "aac" or "mp3" or "ac3" or "eac3" or "opus" or "flac" or "alac",
        Container.Mov => codec is "aac" or "mp3" or "ac3" or "eac3" or "alac" || codec.StartsWith("pcm_"),
        Container.WebM => codec is "opus" or "vorbis",
        Container.Mkv => codec.Length > 0,
        _ => false
    };

    /// <summary>
    /// Substitutes used when Copy was requested but the source codec can't go into the container:
    /// WebM gets VP9/Opus, every other container H.264/AAC, choices that also pass ValidateOptions'
    /// WebM rules.
    /// </summary>
    private static VideoCodec FallbackVideo(Container c) => c == Container.WebM ? VideoCodec.Vp9 : VideoCodec.H264;
    private static AudioCodec FallbackAudio(Container c) => c == Container.WebM ? AudioCodec.Opus : AudioCodec.Aac;

    /// <summary>Reason the options can't be combined, or null when they can.</summary>
    public static string? ValidateOptions(ConvertOptions o, FFmpeg? ff)
    {
        // Checks run in order and only the first failing rule is returned. When ff is null the
        // encoder check is skipped; when a hardware accelerator is selected a missing software
        // encoder is not reported here, and Plan fails later only if neither encoder exists.
        if (o.Container == Container.WebM && o.VideoCodec is VideoCodec.H264 or VideoCodec.Hevc)
            return "WebM can only hold VP9 or AV1 video. Choose VP9/AV1, or MP4/MKV as container.";
        if (o.Container == Container.WebM && o.AudioCodec is not (AudioCodec.Opus or AudioCodec.Copy))
            return "WebM can only hold Opus (or Vorbis) audio. Choose Opus.";
        if (o.Container == Container.Mov && o.VideoCodec is VideoCodec.Av1 or VideoCodec.Vp9)
            return "MOV cannot hold AV1/VP9 video. Choose MP4 or MKV.";
        if (o.Container == Container.Mov && o.AudioCodec is AudioCodec.Opus or AudioCodec.Flac)
            return "MOV cannot hold Opus/FLAC audio. Choose AAC.";
        // OutputPathFor would quietly use the source folder for a blank output folder, so this
        // rule stops that combination before a plan is built.
        if (o.OutputLocation == OutputLocation.SeparateFolder && string.IsNullOrWhiteSpace(o.OutputFolder))
            return "Choose an output folder (or write next to the originals).";
        if (ff != null && o.VideoCodec != VideoCodec.Copy && SoftwareEncoder(o.VideoCodec, ff) == null
            && o.HwAccel == HwAccel.None)
            return $"Your ffmpeg has no {DisplayName(o.VideoCodec)} encoder.";
        return null;
    }

    /// <summary>
    /// Returns the CPU encoder name ffmpeg would use, or null when none is built in; AV1 tries
    /// SVT-AV1, then libaom, then rav1e, taking the first present. Copy yields null.
    /// </summary>
    public static string? SoftwareEncoder(VideoCodec c, FFmpeg ff) => c switch
    {
        VideoCodec.H264 => ff.HasEncoder("libx264") ? "libx264" : null,
        VideoCodec.Hevc => ff.HasEncoder("libx265") ? "libx265" : null,
        VideoCodec.Av1 => ff.HasEncoder("libsvtav1") ? "libsvtav1"
            : ff.HasEncoder("libaom-av1") ? "libaom-av1"
            : ff.HasEncoder("librav1e") ? "librav1e" : null,
        VideoCodec.Vp9 => ff.HasEncoder("libvpx-vp9") ? "libvpx-vp9" : null,
        _ => null
    };

    /// <summary>
    /// Prefers libfdk_aac and libopus when the build has them, else ffmpeg's native encoders; the
    /// MP3 branch names libmp3lame without checking for it.
    /// </summary>
    private static string AudioEncoder(AudioCodec c, FFmpeg ff) => c switch
    {
        AudioCodec.Aac => ff.HasEncoder("libfdk_aac") ? "libfdk_aac" : "aac",
        AudioCodec.Ac3 => "ac3",
        AudioCodec.Eac3 => "eac3",
        AudioCodec.Opus => ff.HasEncoder("libopus") ? "libopus" : "opus",
        AudioCodec.Mp3 => "libmp3lame",
        AudioCodec.Flac => "flac",
        _ => "aac"
    };

    /// <summary>
    /// Per-codec channel ceiling, combined with the user's cap in Plan; e.g. MP3 is limited to
    /// stereo and AC3/E-AC3 to 5.1.
    /// </summary>
    private static int MaxChannels(AudioCodec c) => c switch
    {
        AudioCodec.Mp3 => 2,
        AudioCodec.Ac3 => 6,
        AudioCodec.Eac3 => 6,
        _ => 8
    };

    /// <summary>
    /// Target is folder + source stem + FileNameSuffix + container extension. replacesSource
    /// becomes true only when that target equals the source path and the original is not kept.
    /// Example: "/in/a.mp4" to MP4 next to the original with an empty suffix and AfterSuccess Keep
    /// gives "/in/a (converted).mp4".
    /// </summary>
    public static string OutputPathFor(string source, string sourceRoot, ConvertOptions o, out bool replacesSource)
    {
        replacesSource = false;
        var ext = Extension(o.Container);
        var name = Path.GetFileNameWithoutExtension(source) + o.FileNameSuffix;
        string dir;
        if (o.OutputLocation == OutputLocation.SeparateFolder && !string.IsNullOrWhiteSpace(o.OutputFolder))
        {
            dir = o.OutputFolder;
            if (o.KeepFolderStructure)
            {
                // With KeepFolderStructure the source's folder relative to sourceRoot is recreated
                // below the output folder; a file directly in the root gives an empty relative
                // path and lands in the output folder itself.
                var rel = PathUtil.RelativeTo(sourceRoot, Path.GetDirectoryName(source)!);
                if (!string.IsNullOrEmpty(rel)) dir = Path.Join(dir, rel);
            }
        }
        else dir = Path.GetDirectoryName(source)!;

        var target = Path.Join(dir, name + ext);
        // Equality is decided by PathUtil.Same; when it holds and the original is kept, "
        // (converted)" is added so the source is not overwritten.
        if (PathUtil.Same(target, source))
        {
            // Converting in place into the same format: the new file replaces the original.
            if (o.AfterSuccess != OriginalAction.Keep) replacesSource = true;
            else target = Path.Join(dir, Path.GetFileNameWithoutExtension(source) + o.FileNameSuffix + " (converted)" + ext);
        }
        return target;
    }

    /// <summary>
    /// Tries "stem (2).ext", "stem (3).ext" and so on, returning the first candidate that neither
    /// exists on disk nor is reported taken; the loop has no upper bound. A path already named "x
    /// (2).mp4" becomes "x (2) (2).mp4".
    /// </summary>
    private static string UniquePath(string path, Func<string, bool>? taken)
    {
        var dir = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (int n = 2; ; n++)
        {
            var candidate = Path.Join(dir, $"{stem} ({n}){ext}");
            if (!File.Exists(candidate) && taken?.Invoke(candidate) != true) return candidate;
        }
    }

    /// <param name="outputTaken">Extra check, e.g. "is another file in this same batch already going there?".</param>
    public static JobPlan Plan(MediaInfo info, string sourceRoot, ConvertOptions o, FFmpeg ff, HwAccel hw,
        Func<string, bool>? outputTaken = null)
    {
        // Invalid options produce a failed plan carrying the reason, while a file without a video
        // stream is skipped with an empty output path.
        var bad = ValidateOptions(o, ff);
        if (bad != null) return JobPlan.Fail(bad);
        var video = info.Video;
        if (video == null) return JobPlan.Skip("No video stream", "");

        var warnings = new List<string>();
        var notes = new List<string>();
        var container = o.Container;
        // Lowercased so ".MKV" and ".mkv" are treated alike in the container match and the
        // timestamp-regeneration list below.
        var sourceExt = Path.GetExtension(info.Path).ToLowerInvariant();

        // True when the source extension already matches the target container (".m4v" counts as
        // MP4); it only affects the skip decision and the note text.
        var sameContainerName = container switch
        {
            Container.Mp4 => sourceExt is ".mp4" or ".m4v",
            Container.Mkv => sourceExt is ".mkv",
            Container.Mov => sourceExt is ".mov",
            Container.WebM => sourceExt is ".webm",
            _ => false
        };

        // ---- video ----
        var vCodec = o.VideoCodec;
        var videoCopy = false;
        var scale = false;
        var deinterlace = false;
        var toneMap = false;
        // Starts as the source size and changes only when MaxResolution forces a downscale.
        var targetSize = (video.Width, video.Height);
        // A Copy request keeps the stream only if the container can hold its codec; otherwise the
        // fallback encoder is used and a warning says so.
        if (vCodec == VideoCodec.Copy)
        {
            videoCopy = ContainerSupportsVideo(container, video.Codec);
            if (!videoCopy)
            {
                vCodec = FallbackVideo(container);
                warnings.Add($"{StreamInfo.CodecName(video.Codec)} video cannot be stored in {container.ToString().ToUpperInvariant()} — re-encoded to {DisplayName(vCodec)}");
            }
        }

        // This branch serves both an explicitly chosen codec and the fallback above. Scaling needs
        // a positive limit and known source dimensions, since FitInto divides by them.
        if (!videoCopy)
        {
            if (o.MaxResolution > 0 && video.Width > 0 && video.Height > 0)
            {
                targetSize = FitInto(video.Width, video.Height, o.MaxResolution);
                scale = targetSize.Width != video.Width || targetSize.Height != video.Height;
            }
            // Deinterlacing needs both the user option and a stream the probe flagged as
            // interlaced.
            deinterlace = o.Deinterlace && video.IsInterlaced;
            // H.264 and AMF output is always 8-bit, so HDR sources need tone mapping there. AMF
            // counts only when ffmpeg has its encoder for this codec; else the CPU encodes below.
            var eightBitOutput = vCodec == VideoCodec.H264
                                 || (hw == HwAccel.Amf && FFmpeg.HwEncoderName(hw, vCodec) is { } amf && ff.HasEncoder(amf));
            // Example: an HDR HEVC source encoded to HEVC on the CPU is not 8-bit output, so no
            // tone mapping happens and the 10-bit picture is kept later through keep10.
            toneMap = video.IsHdr && eightBitOutput && o.ToneMapHdr;
            if (video.IsHdr && eightBitOutput && !o.ToneMapHdr)
                warnings.Add("HDR source to 8-bit output without tone mapping: colours will look washed out");
            // Both filters must exist; if either is missing tone mapping is turned off and only
            // this warning is added, not the one above, because ToneMapHdr was on.
            if (toneMap && (!ff.HasFilter("zscale") || !ff.HasFilter("tonemap")))
            {
                toneMap = false;
                warnings.Add("HDR → SDR tone mapping needs an ffmpeg with zscale (libzimg); colours may look washed out");
            }

            // Smart copy only when nothing about the picture changes.
            if (o.SmartCopy && video.Codec == CodecId(vCodec) && ContainerSupportsVideo(container, video.Codec)
                && !scale && !deinterlace && !toneMap && PixelFormatOk(vCodec, video))
                videoCopy = true;
        }

        // Stays null when video is copied; the returned plan then reports "copy" as its encoder.
        string? encoder = null;
        var hwUsed = HwAccel.None;
        if (!videoCopy)
        {
            // The hardware encoder is used only when ffmpeg has it; otherwise hwUsed stays None,
            // so the pixel filter and encoder flags below take their software branches.
            if (hw != HwAccel.None)
            {
                var hwEnc = FFmpeg.HwEncoderName(hw, vCodec);
                if (hwEnc != null && ff.HasEncoder(hwEnc)) { encoder = hwEnc; hwUsed = hw; }
            }
            encoder ??= SoftwareEncoder(vCodec, ff);
            // This is where a missing encoder is reported when ValidateOptions passed because a
            // hardware accelerator was selected.
            if (encoder == null) return JobPlan.Fail($"Your ffmpeg has no {DisplayName(vCodec)} encoder");
        }

        // ---- audio ----
        var sourceAudio = SelectAudio(info.Audio.ToList(), o, warnings);

        // One entry per output audio track in final order; title is set only on the extra stereo
        // track.
        var audioPlan = new List<(StreamInfo stream, bool copy, AudioCodec codec, int channels, string? title)>();
        foreach (var a in sourceAudio)
        {
            // Each track starts from the user's codec, which may be replaced by the container
            // fallback for that track alone.
            var aCodec = o.AudioCodec;
            // User channel limit: 6 for 5.1, 2 for stereo, otherwise 8.
            var channelCap = o.AudioChannels switch { AudioChannels.Max51 => 6, AudioChannels.Stereo => 2, _ => 8 };
            int channels;
            if (aCodec == AudioCodec.Copy)
            {
                // Copied tracks keep their full channel count; the user's channel cap is not
                // applied to them.
                if (ContainerSupportsAudio(container, a.Codec))
                {
                    audioPlan.Add((a, true, aCodec, a.Channels, null));
                    continue;
                }
                aCodec = FallbackAudio(container);
                warnings.Add($"{StreamInfo.CodecName(a.Codec)} audio cannot be stored in {container.ToString().ToUpperInvariant()} — converted to {DisplayName(aCodec)}");
            }
            // Smart copy additionally requires the source to be within the user's channel cap.
            var channelsOk = a.Channels <= channelCap;
            // Smart copy keeps the track when its codec already equals the target, it fits the cap
            // and the container holds it.
            if (o.SmartCopy && a.Codec == CodecId(aCodec) && channelsOk && ContainerSupportsAudio(container, a.Codec))
                audioPlan.Add((a, true, aCodec, a.Channels, null));
            else
            {
                // Takes the smallest of the source count (2 when the probe reports 0), the user
                // cap and the codec limit. Example: 7.1 (8 channels) to AC3 with no cap gives
                // min(8, min(8, 6)) = 6; a 6.1 track to AAC gives 7, turned into 6 below.
                channels = Math.Min(a.Channels > 0 ? a.Channels : 2, Math.Min(channelCap, MaxChannels(aCodec)));
                // 7.1 isn't supported by several encoders; 6 channels is the safe rest-of-speakers target
                if (channels == 7) channels = 6;
                audioPlan.Add((a, false, aCodec, channels, null));
            }
        }
        // Added only when the first selected track has more than two channels and the user has not
        // already capped everything to stereo. The codec is the fallback for Copy or FLAC,
        // otherwise the chosen codec when it is MP3 or the container holds it; e.g. FLAC into MKV
        // makes the stereo track AAC.
        if (o.AddStereoTrack && sourceAudio.Count > 0 && sourceAudio[0].Channels > 2 && o.AudioChannels != AudioChannels.Stereo)
        {
            // keep a universally playable track in addition to 5.1
            var stereoCodec = o.AudioCodec is AudioCodec.Copy or AudioCodec.Flac ? FallbackAudio(container)
                : o.AudioCodec == AudioCodec.Mp3 || ContainerSupportsAudio(container, CodecId(o.AudioCodec)) ? o.AudioCodec : FallbackAudio(container);
            // Inserted at index 1 so it becomes the second output track, right after the first; it
            // maps the same input stream as the first track a second time.
            audioPlan.Insert(1, (sourceAudio[0], false, stereoCodec, 2, "Stereo"));
        }

        // ---- subtitles ----
        var sourceSubs = info.Subtitles.ToList();
        // The action string is passed straight to -c:s: either "copy" or a target subtitle codec
        // name.
        var subPlan = new List<(StreamInfo stream, string action)>();
        // Extract mode only writes sidecars, KeepAndExtract both keeps and extracts, Keep only
        // keeps.
        var sidecarRequested = o.Subtitles is SubtitleMode.KeepAndExtract or SubtitleMode.Extract;
        var wantsKeep = o.Subtitles is SubtitleMode.Keep or SubtitleMode.KeepAndExtract;
        var sidecarSources = new List<StreamInfo>();
        // Picture subtitles refused by MP4/MOV/WebM and formats MKV doesn't list are counted
        // separately so each gets its own warning.
        var dropped = 0;
        var droppedUnsupported = 0;
        foreach (var s in sourceSubs)
        {
            // Text subs are extracted to sidecar .srt files. Picture subs (PGS/VobSub/DVB)
            // can't be extracted that way, so in MKV they are kept in the output instead.
            if (sidecarRequested && s.IsTextSubtitle) sidecarSources.Add(s);
            // A subtitle is kept when keeping is requested, or when extracting into MKV and it is
            // a picture subtitle. In Extract mode for other containers, picture subs are
            // skipped without being counted as dropped.
            if (!(wantsKeep || (sidecarRequested && !s.IsTextSubtitle && container == Container.Mkv))) continue;
            // Subtitles the target container can't hold (PGS/VobSub → MP4/MOV;
            // picture subs on WebM) are left out — see the "left out" warnings below.
            switch (container)
            {
                // mov_text (the MP4 text format) is converted to srt for MKV; codecs in
                // MkvSubtitleCodecs are copied; anything else is counted as unsupported.
                case Container.Mkv:
                    if (s.Codec == "mov_text") subPlan.Add((s, "srt"));
                    else if (MkvSubtitleCodecs.Contains(s.Codec)) subPlan.Add((s, "copy"));
                    else { droppedUnsupported++; continue; }
                    break;
                // MP4 and MOV store text subtitles only as mov_text, so other text formats are
                // converted; picture subtitles are counted as dropped.
                case Container.Mp4:
                case Container.Mov:
                    if (s.IsTextSubtitle) subPlan.Add((s, s.Codec == "mov_text" ? "copy" : "mov_text"));
                    else { dropped++; continue; }
                    break;
                // WebM stores text subtitles as WebVTT, so other text formats are converted to it.
                case Container.WebM:
                    if (s.IsTextSubtitle) subPlan.Add((s, s.Codec == "webvtt" ? "copy" : "webvtt"));
                    else { dropped++; continue; }
                    break;
            }
        }
        // Warnings appear only when at least one track was left out.
        if (dropped > 0) warnings.Add($"{dropped} picture subtitle track(s) (PGS/VobSub) cannot be stored in {container.ToString().ToUpperInvariant()} and are left out — choose MKV to keep them");
        if (droppedUnsupported > 0) warnings.Add($"{droppedUnsupported} subtitle track(s) in an unsupported format are left out");

        // ---- feasibility ----
        var allCopy = videoCopy && audioPlan.All(a => a.copy) && subPlan.All(s => s.action == "copy");
        // Any extracted sidecar rules out both skipping and a pure remux.
        var noSubExtract = sidecarSources.Count == 0;
        // Computed before the skip check because the replaces flag decides whether collision
        // handling runs below.
        var outPath = OutputPathFor(info.Path, sourceRoot, o, out var replaces);

        // Skipped only when nothing would change: all streams copied, same extension, no sidecars,
        // the skip option on, and output beside the original; a separate output folder still gets
        // its copy.
        if (allCopy && sameContainerName && noSubExtract && o.SkipCompatible && o.OutputLocation == OutputLocation.NextToOriginal)
            return JobPlan.Skip("Already in the target format", "");

        // The full-batch simulation passes a "taken" test because nothing on disk
        // changes while it runs; the real plan per file must first avoid paths
        // *earlier files decided to take* (their jobs may not have written yet),
        // then any file that still exists.
        if (!replaces && outputTaken != null && outputTaken(outPath))
        {
            // A path claimed by an earlier file in the batch is renamed whatever ExistingFiles
            // says, because this branch runs before the on-disk check.
            outPath = UniquePath(outPath, outputTaken);
            warnings.Add("Another file in this batch has the same name — saved as " + Path.GetFileName(outPath));
        }
        else if (!replaces && File.Exists(outPath))
        {
            // Skip returns with the existing path, Rename moves to a free numbered name, and
            // Overwrite only warns; any other value keeps the path unchanged.
            switch (o.ExistingFiles)
            {
                case ExistingFileAction.Skip:
                    return JobPlan.Skip("Output already exists", outPath);
                case ExistingFileAction.Rename:
                    outPath = UniquePath(outPath, outputTaken);
                    break;
                case ExistingFileAction.Overwrite:
                    warnings.Add("Existing output will be replaced (old file goes to the " + Trash.Name + ")");
                    break;
            }
        }

        // The temp file sits in the output folder and keeps the real extension, e.g. "a.mp4"
        // becomes "a.fconvert-partial.mp4".
        var dir = Path.GetDirectoryName(outPath)!;
        var baseNoExt = Path.GetFileNameWithoutExtension(outPath);
        var temp = Path.Join(dir, baseNoExt + PartialMarker + Path.GetExtension(outPath));

        // -y lets ffmpeg overwrite a leftover temp file, -nostdin stops it reading the console,
        // and -progress pipe:1 with -stats_period writes key=value progress to standard output
        // every half second.
        var args = new List<string>
        {
            "-hide_banner", "-nostdin", "-y", "-loglevel", "warning", "-nostats",
            "-progress", "pipe:1", "-stats_period", "0.5",
        };
        // VA-API encoders need a device to upload the frames to (see FFmpeg.VaapiDevice).
        if (hwUsed == HwAccel.Vaapi) args.AddRange(["-vaapi_device", FFmpeg.VaapiDevice]);

        // When video is copied out of AVI, MPEG program streams and similar formats,
        // their timestamps are often incomplete; regenerate them so the muxer
        // accepts the packets.
        var lenient = videoCopy && sourceExt is ".avi" or ".vob" or ".mpg" or ".mpeg" or ".m2v"
            or ".wmv" or ".asf" or ".flv";
        // +genpts is an input option, so it must come before -i to affect this input.
        if (lenient) args.AddRange(["-fflags", "+genpts"]);

        // The only input, so every "0:" map below refers to this file.
        args.AddRange(["-i", info.Path]);

        // ---- maps: stream order = track order everywhere below ----
        args.AddRange(["-map", $"0:{video.Index}"]);

        // Copied video gets no filters or encoder flags.
        if (videoCopy)
        {
            args.AddRange(["-c:v", "copy"]);
            notes.Add("Video " + StreamInfo.CodecName(video.Codec) + " copied");
        }
        else
        {
            // 10-bit output needs a 10-bit or deeper source, no tone mapping, and a codec that has
            // 10-bit profiles; H.264 is excluded.
            var tenBit = video.Is10BitOrMore && !toneMap && vCodec is VideoCodec.Hevc or VideoCodec.Av1 or VideoCodec.Vp9;
            // AMF output is treated as 8-bit, matching the eightBitOutput test above.
            var keep10 = tenBit && hwUsed != HwAccel.Amf;

            // Filter order is deinterlace, tone map, scale, then the pixel-format step, so the
            // encoder (or the VA-API upload) receives the format it expects last.
            var vfParts = new List<string>();
            // bwdif is used when available, yadif otherwise; deint=interlaced leaves frames not
            // flagged as interlaced untouched.
            if (deinterlace)
                vfParts.Add(ff.HasFilter("bwdif")
                    ? "bwdif=mode=send_frame:parity=auto:deint=interlaced"
                    : "yadif=mode=send_frame:deint=interlaced");
            if (toneMap)
                // zscale (libzimg) converts to linear light, tonemap maps HDR to SDR,
                // and the result is converted to BT.709.
                vfParts.Add(
                    "zscale=t=linear:npl=100,format=gbrpf32le," +
                    "zscale=p=bt709,tonemap=tonemap=hable:desat=0," +
                    "zscale=t=bt709:m=bt709:r=tv");
            // Scales to the even dimensions computed by FitInto.
            if (scale)
                vfParts.Add($"scale={targetSize.Width}:{targetSize.Height}:flags=bicubic");
            // Always appended, so -vf is never empty.
            vfParts.Add(PixelFilter(hwUsed, keep10));

            args.AddRange(["-vf", string.Join(',', vfParts)]);
            // encoder is non-null here because a missing encoder returned earlier.
            args.AddRange(VideoEncoderArgs(encoder!, vCodec, hwUsed, o, keep10));

            // colour metadata: pass through unless we tone-mapped — then it's
            // honestly BT.709/SDR.
            if (toneMap)
                // tags only — the pixels were already converted by the zscale chain
                args.AddRange(["-color_primaries", "bt709", "-color_trc", "bt709", "-colorspace", "bt709"]);
            else if (video.IsHdr && keep10)
            {
                // HDR colour tags are copied only when 10-bit is kept, and empty probe values are
                // left out rather than passed as empty arguments.
                if (video.ColorPrimaries.Length > 0) args.AddRange(["-color_primaries", video.ColorPrimaries]);
                if (video.ColorTransfer.Length > 0) args.AddRange(["-color_trc", video.ColorTransfer]);
                if (video.ColorSpace.Length > 0) args.AddRange(["-colorspace", video.ColorSpace]);
            }

            // Same source and target codec reads "re-encoded"; otherwise the note shows the codec
            // change with an arrow.
            var videoDesc = new StringBuilder(video.Codec == CodecId(vCodec)
                ? "Video " + StreamInfo.CodecName(video.Codec) + " re-encoded"
                : "Video " + StreamInfo.CodecName(video.Codec) + " → " + StreamInfo.CodecName(CodecId(vCodec)));
            // Explains why a same-codec stream was re-encoded instead of smart-copied when its
            // pixel format didn't qualify.
            if (video.Codec == CodecId(vCodec) && !PixelFormatOk(vCodec, video))
                videoDesc.Append($" ({video.PixelFormat} → {(keep10 ? "10-bit" : "8-bit")} 4:2:0)");
            if (keep10) videoDesc.Append(" 10-bit");
            if (hwUsed != HwAccel.None) videoDesc.Append($" ({FFmpeg.HwName(hwUsed)})");
            if (scale) videoDesc.Append($" {targetSize.Width}×{targetSize.Height}");
            if (deinterlace) videoDesc.Append(", deinterlaced");
            if (toneMap) videoDesc.Append(", HDR→SDR");
            notes.Add(videoDesc.ToString());
        }

        // HEVC in MP4/MOV is tagged hvc1 both when encoded and when copied; vCodec can be HEVC
        // while copying through smart copy.
        if ((vCodec == VideoCodec.Hevc || (videoCopy && video.Codec == "hevc")) && container is Container.Mp4 or Container.Mov)
            args.AddRange(["-tag:v", "hvc1"]);

        // ---- audio ----
        var aOut = 0;
        // Per-track descriptions, merged by Summarize into a single note.
        var audioDesc = new List<string>();
        // aOut counts output audio tracks only, so -c:a:N, -b:a:N and similar specifiers line up
        // with the order of the audio maps.
        foreach (var ap in audioPlan)
        {
            var a = ap.stream;
            args.AddRange(["-map", $"0:{a.Index}"]);
            if (ap.copy)
            {
                // Copied tracks get no bitrate, channel or filter options.
                args.AddRange([$"-c:a:{aOut}", "copy"]);
                audioDesc.Add(StreamInfo.CodecName(a.Codec) + " copied");
            }
            else
            {
                args.AddRange([$"-c:a:{aOut}", AudioEncoder(ap.codec, ff)]);
                // FLAC is lossless, so no bitrate is set for it.
                if (ap.codec != AudioCodec.Flac)
                    args.AddRange([$"-b:a:{aOut}", $"{AudioBitrate(ap.codec, ap.channels, o.AudioBitrate)}k"]);
                // -ac is set when the count changes or the source count is unknown (0), in which
                // case the planned fallback of 2 is applied.
                if (ap.channels != a.Channels || a.Channels == 0)
                    args.AddRange([$"-ac:a:{aOut}", ap.channels.ToString(CultureInfo.InvariantCulture)]);
                // 5.1(side) is technically not valid for AC3/E-AC3 — force a standard layout
                if (ap.channels is 6 or 8)
                    args.AddRange([$"-filter:a:{aOut}", ap.channels == 8 ? "aformat=channel_layouts=7.1" : "aformat=channel_layouts=5.1"]);
                // Only the extra stereo track carries a title.
                if (ap.title != null)
                    args.AddRange([$"-metadata:s:a:{aOut}", $"title={ap.title}"]);
                // Trailing whitespace is trimmed in case ChannelText returns nothing for the
                // count.
                audioDesc.Add($"{StreamInfo.CodecName(a.Codec)} → {StreamInfo.CodecName(CodecId(ap.codec))} {StreamInfo.ChannelText(ap.channels)}".TrimEnd());
            }
            // The first output audio track is marked default and every later one has its
            // disposition cleared with "0".
            args.AddRange([$"-disposition:a:{aOut}", aOut == 0 ? "default" : "0"]);
            aOut++;
        }

        // Notes always mention audio, including when no track was selected.
        if (audioPlan.Count == 0)
            notes.Add("no audio");
        else
            notes.Add("Audio " + Summarize(audioDesc));

        // ---- subtitles ----
        var sOut = 0;
        // sOut indexes output subtitle streams the same way aOut does for audio; each entry maps
        // one input subtitle and sets its codec action.
        foreach (var (s, subAction) in subPlan)
        {
            args.AddRange(["-map", $"0:{s.Index}", $"-c:s:{sOut}", subAction]);
            sOut++;
        }

        // MKV can hold attachments too (fonts for ASS subs); copy them along.
        if (container == Container.Mkv && subPlan.Count > 0 && info.Attachments.Any() && sourceExt == ".mkv")
            args.AddRange(["-map", "0:t?", "-c:t", "copy"]);
        // Counts only subtitles embedded in the output; sidecar files get their own note below.
        if (subPlan.Count > 0)
        {
            notes.Add($"{subPlan.Count} subtitle{(subPlan.Count == 1 ? "" : "s")}");
        }

        // Global metadata and chapters come from the input; the large muxing queue allows for
        // streams whose first packets arrive late.
        args.AddRange(["-map_metadata", "0", "-map_chapters", "0", "-max_muxing_queue_size", "9999"]);
        // faststart moves the MP4/MOV index to the front of the file after muxing.
        if (container is Container.Mp4 or Container.Mov) args.AddRange(["-movflags", "+faststart"]);
        // Only copied video keeps source timestamps, so they are shifted to start at zero there.
        if (videoCopy) args.AddRange(["-avoid_negative_ts", "make_zero"]);

        // User arguments are split with SplitArgs and placed before the main output path, so they
        // apply to that output file.
        if (!string.IsNullOrWhiteSpace(o.ExtraArguments))
            args.AddRange(SplitArgs(o.ExtraArguments));

        // The main output is given its muxer explicitly and comes before any sidecar outputs.
        args.AddRange(["-f", Muxer(container), temp]);

        // ---- sidecar subtitles (extract text subs to .srt) ----
        var sidecars = new List<SidecarFile>();
        // Tracks final sidecar names within this file only, case-insensitively; it does not look
        // at files on disk.
        var sidecarClaimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in sidecarSources)
        {
            // The language tag goes first, e.g. .eng.srt, which media servers recognise.
            string tag;
            // Tracks without a language tag get no language part, e.g. "movie.srt" or
            // "movie.forced.srt".
            if (s.Language.Length > 0) tag = "." + s.Language;
            else tag = "";
            // Forced / SDH style goes after the language: .eng.forced.srt / .eng.sdh.srt
            if (s.IsForced) tag += ".forced";
            else if (s.Title.Contains("SDH", StringComparison.OrdinalIgnoreCase)) tag += ".sdh";
            // Two tracks can share language and flag: number the name until it is free.
            var finalName = Path.Join(dir, baseNoExt + tag + ".srt");
            // Example: two untagged-flag English tracks become "movie.eng.srt" and
            // "movie.eng.2.srt".
            var n = 2;
            while (!sidecarClaimed.Add(finalName))
            {
                finalName = Path.Join(dir, baseNoExt + tag + "." + n + ".srt");
                n++;
            }
            // Temp names are numbered by sidecar position, e.g. "movie.fconvert-partial-0.srt", so
            // they never collide with each other.
            var scTemp = Path.Join(dir, baseNoExt + ".fconvert-partial-" + sidecars.Count + ".srt");
            sidecars.Add(new SidecarFile(scTemp, finalName));
            // Each sidecar is a further ffmpeg output; options placed before its path apply only
            // to that output, so the unindexed -c:s affects this file alone.
            args.AddRange(["-map", $"0:{s.Index}", "-c:s", "srt", "-f", "srt", scTemp]);
        }
        if (sidecars.Count > 0) notes.Add($"{sidecars.Count} .srt file{(sidecars.Count == 1 ? "" : "s")}");

        // A remux may still change container; it only requires every stream copied and no sidecar
        // extraction.
        var remuxOnly = allCopy && noSubExtract;

        var action = remuxOnly ? PlanAction.Remux : PlanAction.Convert;
        if (remuxOnly)
            notes.Insert(0, sameContainerName ? "Copy (already compatible)" : "Remux");
        if (replaces) notes.Add("replaces original");

        // HasVideo is always true here because files without video returned a skip earlier.
        return new JobPlan
        {
            Action = action,
            Description = string.Join(" · ", notes),
            OutputPath = outPath,
            TempPath = temp,
            ReplacesSource = replaces,
            Sidecars = sidecars,
            Arguments = args,
            Warnings = warnings,
            Hardware = hwUsed,
            VideoEncoder = encoder ?? "copy",
            HasVideo = true
        };
    }

    /// <summary>
    /// Groups identical descriptions in order of first appearance, e.g. ["AAC copied", "AAC
    /// copied", "Opus copied"] becomes "AAC copied ×2, Opus copied".
    /// </summary>
    private static string Summarize(List<string> items)
    {
        var groups = items.GroupBy(x => x).Select(g => g.Count() > 1 ? $"{g.Key} ×{g.Count()}" : g.Key);
        return string.Join(", ", groups);
    }

    /// <summary>
    /// Subtitle codec ids copied unchanged into MKV; mov_text is handled separately by converting
    /// it to srt.
    /// </summary>
    private static readonly HashSet<string> MkvSubtitleCodecs = new()
    {
        "subrip", "srt", "ass", "ssa", "webvtt", "hdmv_pgs_subtitle", "dvd_subtitle", "dvb_subtitle", "text"
    };

    /// <summary>
    /// Whether the source pixel format can be kept as is by the target encoder. It gates smart copy
    /// and explains conversions in the notes. H.264 needs 8-bit 4:2:0 and a profile without 4:4 or
    /// 4:2:2; codecs other than H.264 and HEVC only need 4:2:0.
    /// </summary>
    private static bool PixelFormatOk(VideoCodec target, StreamInfo v) => target switch
    {
        VideoCodec.H264 => !v.Is10BitOrMore && v.Is420 && !v.Profile.Contains("4:4") && !v.Profile.Contains("4:2:2"),
        VideoCodec.Hevc => v.Is420 && v.BitDepth <= 10, // 4:2:2/4:4:4 10-bit is HEVC RExt — most hardware/ffmpeg builds can't write it
        _ => v.Is420
    };

    /// <summary>
    /// Builds a bounding box of maxClass on the short side and 16:9 of it on the long side, then
    /// scales uniformly. Example: 1440×1080 at 720 gives a 1280×720 box, scale min(0.889, 0.667) =
    /// 0.667, result 960×720; sizes round to even numbers and are at least 2.
    /// </summary>
    public static (int, int) FitInto(int w, int h, int maxClass)
    {
        // maxClass is the larger dimension the user wants to fit in
        var fits = (w >= h)
            ? (maxW: (int)Math.Round(maxClass * 16.0 / 9.0), maxH: maxClass)
            : (maxW: maxClass, maxH: (int)Math.Round(maxClass * 16.0 / 9.0));
        // Sources that already fit are returned unchanged, odd dimensions included.
        if (w <= fits.maxW && h <= fits.maxH) return (w, h);
        var scale = Math.Min(fits.maxW / (double)w, fits.maxH / (double)h);
        var nw = Math.Max(2, (int)Math.Round(w * scale / 2) * 2);
        var nh = Math.Max(2, (int)Math.Round(h * scale / 2) * 2);
        return (nw, nh);
    }

    /// <summary>
    /// Final format step per backend; VA-API also uploads frames to the GPU, which needs the
    /// -vaapi_device set earlier. AMF always gets 8-bit nv12, and software gets yuv420p or
    /// yuv420p10le.
    /// </summary>
    private static string PixelFilter(HwAccel hw, bool tenBit) => hw switch
    {
        HwAccel.Vaapi => tenBit ? "format=p010,hwupload" : "format=nv12,hwupload",
        HwAccel.Nvenc => tenBit ? "format=p010le" : "format=yuv420p",
        HwAccel.Qsv => tenBit ? "format=p010le" : "format=nv12",
        HwAccel.Amf => "format=nv12",
        HwAccel.VideoToolbox => tenBit ? "format=p010le" : "format=nv12",
        _ => tenBit ? "format=yuv420p10le" : "format=yuv420p"
    };

    /// <summary>
    /// Picks one of five values from best to smallest; any other quality value gets the smallest
    /// setting. CRF/QP lists rise toward smaller files, while VideoToolbox's -q:v list falls.
    /// </summary>
    private static int Q(Quality q, int best, int high, int balanced, int small, int smallest) => q switch
    {
        Quality.Best => best,
        Quality.High => high,
        Quality.Balanced => balanced,
        Quality.Small => small,
        _ => smallest
    };

    /// <summary>
    /// Same idea for speed presets; any value other than the first four gets the slowest preset.
    /// </summary>
    private static string S(EncoderSpeed s, string fastest, string fast, string balanced, string slow, string slowest) => s switch
    {
        EncoderSpeed.Fastest => fastest,
        EncoderSpeed.Fast => fast,
        EncoderSpeed.Balanced => balanced,
        EncoderSpeed.Slow => slow,
        _ => slowest
    };

    /// <summary>
    /// Software encoders are matched by name first; any other encoder name is treated as a hardware
    /// encoder of the given backend. Example: libx264 at Balanced quality and speed gives "-preset
    /// medium -crf 21 -profile:v high".
    /// </summary>
    private static IEnumerable<string> VideoEncoderArgs(string enc, VideoCodec target, HwAccel hw, ConvertOptions o, bool tenBit)
    {
        static string I(int x) => x.ToString(CultureInfo.InvariantCulture);
        var q = o.Quality;
        var sp = o.Speed;
        return enc switch
        {
            "libx264" => ["-c:v", "libx264", "-preset", S(sp, "veryfast", "fast", "medium", "slow", "slower"), "-crf", I(Q(q, 17, 19, 21, 23, 26)), "-profile:v", "high"],
            "libx265" => ["-c:v", "libx265", "-preset", S(sp, "veryfast", "fast", "medium", "slow", "slower"), "-crf", I(Q(q, 19, 21, 23, 25, 28)),
                         "-profile:v", tenBit ? "main10" : "main", "-x265-params", "log-level=error"],
            "libsvtav1" => ["-c:v", "libsvtav1", "-preset", S(sp, "12", "10", "8", "6", "4"), "-crf", I(Q(q, 22, 26, 30, 34, 38))],
            "libaom-av1" => ["-c:v", "libaom-av1", "-cpu-used", S(sp, "8", "6", "5", "4", "3"), "-row-mt", "1", "-crf", I(Q(q, 22, 26, 30, 34, 38)), "-b:v", "0"],
            "librav1e" => ["-c:v", "librav1e", "-speed", S(sp, "10", "8", "6", "5", "4"), "-qp", I(Q(q, 60, 75, 90, 105, 120))],
            "libvpx-vp9" => ["-c:v", "libvpx-vp9", "-crf", I(Q(q, 24, 28, 32, 36, 40)), "-b:v", "0", "-row-mt", "1", "-deadline", "good", "-cpu-used", S(sp, "8", "5", "4", "2", "1")],
            _ => hw switch
            {
                // NVENC: cq works like crf (with -b:v 0)
                HwAccel.Nvenc => NvencArgs(enc, target, o, tenBit),
                HwAccel.Qsv => ["-c:v", enc, "-preset", S(sp, "veryfast", "faster", "medium", "slow", "veryslow"),
                                "-global_quality", I(target == VideoCodec.H264 ? Q(q, 18, 21, 23, 26, 29) : Q(q, 20, 23, 25, 28, 31)),
                                "-look_ahead", "0"],
                // AMF: constant QP per frame type.
                HwAccel.Amf => AmfArgs(enc, target, o),
                // VideoToolbox has no CRF; -q:v 0-100
                HwAccel.VideoToolbox => ["-c:v", enc, "-q:v", I(Q(q, 75, 68, 62, 56, 50)), "-allow_sw", "1",
                                         .. target == VideoCodec.Hevc ? new[] { "-profile:v", tenBit ? "main10" : "main" } : new[] { "-profile:v", "high" }],
                HwAccel.Vaapi => ["-c:v", enc, "-rc_mode", "CQP", "-qp", I(target == VideoCodec.H264 ? Q(q, 18, 21, 23, 26, 29) : Q(q, 20, 23, 25, 28, 31))],
                _ => ["-c:v", enc]
            }
        };
    }

    /// <summary>
    /// NVENC uses constant-quality VBR with -b:v 0; H.264 and HEVC have their own cq tables and
    /// every other codec uses the VP9-style one. Example: HEVC at High gives cq 23.
    /// </summary>
    private static List<string> NvencArgs(string enc, VideoCodec target, ConvertOptions o, bool tenBit)
    {
        var q = o.Quality;
        int cq = target switch
        {
            VideoCodec.H264 => Q(q, 18, 21, 23, 26, 29),
            VideoCodec.Hevc => Q(q, 20, 23, 25, 28, 31),
            _ => Q(q, 24, 28, 32, 36, 40)
        };
        var a = new List<string>
        {
            "-c:v", enc, "-preset", S(o.Speed, "p2", "p4", "p5", "p6", "p7"), "-tune", "hq",
            "-rc", "vbr", "-cq", cq.ToString(CultureInfo.InvariantCulture), "-b:v", "0",
            "-spatial-aq", "1"
        };
        // Only H.264 and HEVC get an explicit profile; HEVC gets main10 when 10-bit is kept.
        if (target == VideoCodec.H264) a.AddRange(["-profile:v", "high"]);
        if (target == VideoCodec.Hevc) a.AddRange(["-profile:v", tenBit ? "main10" : "main"]);
        return a;
    }

    private static List<string> AmfArgs(string enc, VideoCodec target, ConvertOptions o)
    {
        var q = o.Quality;
        var qp = target == VideoCodec.H264 ? Q(q, 18, 21, 23, 26, 29) : Q(q, 20, 23, 25, 28, 31);
        string I(int x) => x.ToString(CultureInfo.InvariantCulture);
        // Fast and Balanced both map to AMF's "balanced" preset, Slow and Slowest to "quality".
        var speed = S(o.Speed, "speed", "balanced", "balanced", "quality", "quality");
        var args = new List<string> { "-c:v", enc, "-quality", speed, "-rc", "cqp", "-qp_i", I(qp), "-qp_p", I(qp + 2) };
        if (target == VideoCodec.H264) args.AddRange(["-qp_b", I(qp + 4)]);
        return args;
    }

    /// <summary>Scaled from the stereo rate: mono gets half (at least 64), more channels proportionally more.</summary>
    private static int AudioBitrate(AudioCodec codec, int channels, int stereoKbps)
    {
        // The stereo rate is floored at 32 before scaling. Example: 160 kbps stereo for a
        // 6-channel AC3 track gives 160 × 6 / 2 = 480, under the 640 cap; 128 kbps Opus stereo
        // gives 102; mono at 96 gives max(64, 48) = 64.
        double baseBr = Math.Max(stereoKbps, 32);
        int br = channels <= 1 ? (int)Math.Max(64, baseBr / 2)
               : (int)(baseBr * channels / 2.0);
        // Opus is more efficient; use a 20% lower rate
        if (codec == AudioCodec.Opus) br = (int)(br * 0.8);
        int max = codec switch { AudioCodec.Ac3 => 640, AudioCodec.Mp3 => 320, AudioCodec.Eac3 => 1024, _ => 768 };
        // The result is always between 48 kbps and the codec ceiling.
        return Math.Clamp(br, 48, max);
    }

    /// <summary>
    /// Zero or one track is returned unchanged regardless of mode. First mode keeps the
    /// default-flagged track, else the first one.
    /// </summary>
    private static List<StreamInfo> SelectAudio(List<StreamInfo> all, ConvertOptions o, List<string> warnings)
    {
        if (all.Count <= 1) return all;
        switch (o.AudioTracks)
        {
            case AudioTrackMode.First:
                return new[] { all.FirstOrDefault(a => a.IsDefault) ?? all[0] }.ToList();
            case AudioTrackMode.Languages:
                var langs = o.LanguageList();
                // An empty language list keeps every track.
                if (langs.Count == 0) return all;
                // Matches on equality or when either code is a prefix of the other, so a preferred
                // "en" matches "eng"; tracks with no language never match.
                bool matches(StreamInfo a)
                {
                    var lang = a.Language.ToLowerInvariant();
                    for (int i = 0; i < langs.Count; i++)
                        if (lang.Length > 0 && (lang == langs[i] || lang.StartsWith(langs[i]) || langs[i].StartsWith(lang)))
                            return true;
                    return false;
                }
                // Rank is the index of the first matching preferred language; OrderBy is stable,
                // so tracks with equal rank keep their source order.
                int rank(StreamInfo a)
                {
                    var lang = a.Language.ToLowerInvariant();
                    for (int i = 0; i < langs.Count; i++)
                        if (lang.Length > 0 && (lang == langs[i] || lang.StartsWith(langs[i]) || langs[i].StartsWith(lang)))
                            return i;
                    return int.MaxValue;
                }
                var matched = all.Where(matches).OrderBy(rank).ToList();
                if (matched.Count == 0)
                {
                    warnings.Add("No audio track in the preferred languages — all tracks kept");
                    return all;
                }
                return matched;
            default:
                return all;
        }
    }

    /// <summary>Split an ffmpeg argument string into tokens, honouring double quotes.</summary>
    public static List<string> SplitArgs(string s)
    {
        // Quotes toggle whitespace grouping and are dropped from the token; a quote also marks a
        // token as started, so "" yields an empty argument. Example: -metadata title="My Film"
        // gives "-metadata" and "title=My Film"; an unclosed quote runs to the end of the string.
        var list = new List<string>();
        var cur = new StringBuilder();
        bool inQ = false;
        bool hasToken = false;
        foreach (var ch in s)
        {
            if (ch == '"') { inQ = !inQ; hasToken = true; continue; }
            if (char.IsWhiteSpace(ch) && !inQ)
            {
                if (hasToken) { list.Add(cur.ToString()); cur.Clear(); hasToken = false; }
                continue;
            }
            cur.Append(ch); hasToken = true;
        }
        if (hasToken) list.Add(cur.ToString());
        return list;
    }
}
