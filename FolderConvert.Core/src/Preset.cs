/*
 * Defines a fixed list of named targets, each a record holding a container, codecs, subtitle mode,
 * channel mode and stereo-track flag. ApplyTo writes those six values onto a ConvertOptions and
 * leaves every other option, such as quality, speed or output settings, as it was. Matches
 * compares the same six values, so options set by ApplyTo can be mapped back to their preset
 * through Matching. Find looks a preset up by Id, ignoring case.
 */
namespace FolderConvert.Core;

/// <summary>Ready-made ConvertOptions for common targets. The names explain who needs them.</summary>
public sealed record Preset(string Id, string Name, string Description, Container Container, VideoCodec Video, AudioCodec Audio, SubtitleMode Subtitles = SubtitleMode.Keep, AudioChannels Channels = AudioChannels.Keep, bool AddStereo = false)
{
    /// <summary>
    /// Mutates the given options in place; only these six properties change.
    /// </summary>
    public void ApplyTo(ConvertOptions o)
    {
        o.Container = Container;
        o.VideoCodec = Video;
        o.AudioCodec = Audio;
        o.Subtitles = Subtitles;
        o.AudioChannels = Channels;
        o.AddStereoTrack = AddStereo;
    }

    /// <summary>
    /// Checks exactly the fields ApplyTo sets, so Matches(o) holds right after ApplyTo(o).
    /// </summary>
    public bool Matches(ConvertOptions o) =>
        o.Container == Container && o.VideoCodec == Video && o.AudioCodec == Audio
        && o.Subtitles == Subtitles && o.AudioChannels == Channels && o.AddStereoTrack == AddStereo;

    /// <summary>
    /// Anything that turns a preset into text shows its display Name rather than the record's
    /// generated member list.
    /// </summary>
    public override string ToString() => Name;

    /// <summary>
    /// Omitted constructor arguments take the record defaults: Keep subtitles, Keep channels, no
    /// stereo track; only the Apple entry passes AddStereo. Matching walks this list in order and
    /// returns the first fit.
    /// </summary>
    public static readonly IReadOnlyList<Preset> All =
    [
        new("streaming-h264", "Streaming – maximum compatibility (MP4 · H.264 · AAC)",
            "Plays directly (no transcoding) on Plex, Jellyfin, Emby, smart TVs, browsers, phones and Chromecast. Text subtitles are embedded. MP4 cannot hold picture subtitles (PGS/VobSub), so those are dropped — use MKV to keep them.",
            Container.Mp4, VideoCodec.H264, AudioCodec.Aac, SubtitleMode.Keep),

        new("streaming-h264-srt", "Streaming – H.264 + subtitles as .srt files (MP4 · H.264 · AAC)",
            "Like maximum compatibility, but text subtitles are saved as separate .srt files next to the video (Plex/Jellyfin pick these up automatically and never need to burn them in).",
            Container.Mp4, VideoCodec.H264, AudioCodec.Aac, SubtitleMode.Extract),

        new("streaming-hevc", "Streaming – smaller files (MP4 · H.265/HEVC · AAC)",
            "About 40 % smaller than H.264 at the same quality. Supported by modern TVs, Apple devices, Android, Shield, Fire TV 4K. Older browsers and devices may need the server to transcode.",
            Container.Mp4, VideoCodec.Hevc, AudioCodec.Aac),

        new("mkv-h264", "Streaming – keep all tracks (MKV · H.264 · AAC)",
            "H.264/AAC in MKV: keeps every audio track, all subtitles (including PGS/VobSub) and chapters.",
            Container.Mkv, VideoCodec.H264, AudioCodec.Aac),

        new("archive-hevc", "Archive – high efficiency (MKV · H.265 · original audio)",
            "Re-encodes only the video to H.265 (10-bit and HDR are preserved), audio and subtitles are copied unchanged.",
            Container.Mkv, VideoCodec.Hevc, AudioCodec.Copy),

        new("av1", "Modern – smallest files (MKV · AV1 · Opus)",
            "AV1 gives the smallest files. Needs recent hardware (2021+) for smooth playback.",
            Container.Mkv, VideoCodec.Av1, AudioCodec.Opus),

        new("webm", "Web – WebM (VP9 · Opus)",
            "Royalty-free web format for browsers and websites.",
            Container.WebM, VideoCodec.Vp9, AudioCodec.Opus),

        new("apple", "Apple – iPhone, iPad, Apple TV (MP4 · HEVC · AAC + stereo)",
            "HEVC tagged for Apple players, AAC audio plus an extra stereo track for surround sources.",
            Container.Mp4, VideoCodec.Hevc, AudioCodec.Aac, SubtitleMode.Keep, AudioChannels.Keep, AddStereo: true),

        new("remux-mp4", "Remux to MP4 – no re-encoding (fast)",
            "Only changes the container. Streams that MP4 cannot hold (e.g. DTS/TrueHD audio) are converted to H.264/AAC.",
            Container.Mp4, VideoCodec.Copy, AudioCodec.Copy),

        new("remux-mkv", "Remux to MKV – no re-encoding (fast)",
            "Only changes the container (e.g. AVI/TS/MP4 → MKV), lossless and very fast.",
            Container.Mkv, VideoCodec.Copy, AudioCodec.Copy),
    ];

    /// <summary>
    /// Returns null when no preset has that Id.
    /// </summary>
    public static Preset? Find(string id) => All.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Returns null once the options differ from every preset, e.g. the streaming-h264 values with
    /// AudioCodec switched to Opus.
    /// </summary>
    public static Preset? Matching(ConvertOptions o) => All.FirstOrDefault(p => p.Matches(o));
}
