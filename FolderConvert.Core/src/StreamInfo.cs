/*
 * Holds the properties of one media stream in init-only properties and derives from them flags for
 * HDR, interlacing, bit depth, 4:2:0 chroma and text subtitles. Describe joins those values with
 * the CodecName and ChannelText lookups into one readable line per stream kind.
 */
using System.Globalization;

namespace FolderConvert.Core;

public sealed class StreamInfo
{
    public int Index { get; init; }
    public StreamKind Kind { get; init; }
    public string Codec { get; init; } = "";
    public string Profile { get; init; } = "";
    public string Language { get; init; } = "";
    public string Title { get; init; } = "";
    public bool IsDefault { get; init; }
    public bool IsForced { get; init; }
    public bool IsCoverArt { get; init; }

    // video
    public int Width { get; init; }
    public int Height { get; init; }
    public double FrameRate { get; init; }
    public string PixelFormat { get; init; } = "";
    public int BitDepth { get; init; }
    public string FieldOrder { get; init; } = "";
    public string ColorPrimaries { get; init; } = "";
    public string ColorTransfer { get; init; } = "";
    public string ColorSpace { get; init; } = "";

    // audio
    public int Channels { get; init; }
    public string ChannelLayout { get; init; } = "";
    public int SampleRate { get; init; }
    public long BitRate { get; init; }

    /// <summary>
    /// Only the PQ (smpte2084) and HLG (arib-std-b67) transfers count as HDR; any other value,
    /// including empty, counts as SDR.
    /// </summary>
    public bool IsHdr => ColorTransfer is "smpte2084" or "arib-std-b67";
    /// <summary>
    /// Only these four field orders count as interlaced, so "progressive" or an empty value does
    /// not.
    /// </summary>
    public bool IsInterlaced => FieldOrder is "tt" or "bb" or "tb" or "bt";
    /// <summary>
    /// A BitDepth of 0 also yields false.
    /// </summary>
    public bool Is10BitOrMore => BitDepth > 8;
    /// <summary>
    /// The substring test covers names such as yuv420p and yuv420p10le; nv12 and p010le are listed
    /// because they lack "420". The match is case-sensitive.
    /// </summary>
    public bool Is420 => PixelFormat.Contains("420") || PixelFormat is "nv12" or "p010le";

    public bool IsTextSubtitle =>
        Kind == StreamKind.Subtitle && TextSubtitleCodecs.Contains(Codec);

    /// <summary>
    /// The set uses the default ordinal comparer, so codec names must match in lowercase exactly.
    /// </summary>
    public static readonly HashSet<string> TextSubtitleCodecs = new()
    {
        "subrip", "srt", "ass", "ssa", "webvtt", "mov_text", "text",
        "microdvd", "subviewer", "subviewer1", "sami", "realtext", "jacosub", "mpl2", "pjs", "vplayer", "stl"
    };

    /// <summary>One-line human description ("H.264 1920×1080 24 fps", "AAC 5.1 [eng]"…).</summary>
    public string Describe()
    {
        // A 10-bit smpte2084 hevc stream at 3840×2160 and 23.976 fps reads "HEVC 10-bit HDR
        // 3840×2160 23.976 fps". A 6-channel eac3 track tagged eng at 640000 b/s reads "E-AC3 5.1
        // [eng] 640 kb/s".
        return Kind switch
        {
            StreamKind.Video =>
                $"{CodecName(Codec)}{(Is10BitOrMore ? $" {BitDepth}-bit" : "")}{(IsHdr ? " HDR" : "")} {Width}×{Height}"
                + (FrameRate > 0 ? " " + FrameRate.ToString("0.###", CultureInfo.InvariantCulture) + " fps" : "")
                + (IsInterlaced ? " interlaced" : ""),
            StreamKind.Audio =>
                $"{CodecName(Codec)} {ChannelText(Channels)}{(Language.Length > 0 ? " [" + Language + "]" : "")}"
                + (BitRate > 0 ? $" {BitRate / 1000} kb/s" : ""),
            StreamKind.Subtitle =>
                $"{CodecName(Codec)}{(Language.Length > 0 ? " [" + Language + "]" : "")}"
                + (IsForced ? " forced" : "") + (IsTextSubtitle ? "" : " (picture)"),
            _ => Codec
        };
    }

    /// <summary>
    /// 0 channels gives empty text, and counts without a name print as a number, so 3 gives "3ch".
    /// </summary>
    public static string ChannelText(int ch) => ch switch
    {
        1 => "mono", 2 => "stereo", 6 => "5.1", 8 => "7.1", 0 => "", _ => $"{ch}ch"
    };

    /// <summary>
    /// Exact names are tried before the pcm_ prefix guard, and anything unmatched is upper-cased,
    /// so "theora" prints "THEORA".
    /// </summary>
    public static string CodecName(string codec) => codec switch
    {
        "h264" => "H.264", "hevc" => "HEVC", "av1" => "AV1", "vp9" => "VP9", "vp8" => "VP8",
        "mpeg4" => "MPEG-4", "mpeg2video" => "MPEG-2", "mpeg1video" => "MPEG-1",
        "msmpeg4v3" or "msmpeg4v2" => "DivX 3", "wmv3" or "wmv2" or "wmv1" => "WMV", "vc1" => "VC-1",
        "prores" => "ProRes",
        "aac" => "AAC", "ac3" => "AC3", "eac3" => "E-AC3", "dts" => "DTS", "truehd" => "TrueHD",
        "mp3" => "MP3", "mp2" => "MP2", "opus" => "Opus", "vorbis" => "Vorbis", "flac" => "FLAC",
        "alac" => "ALAC", "wmav2" or "wmapro" => "WMA", _ when codec.StartsWith("pcm_") => "PCM",
        "subrip" => "SRT", "ass" => "ASS", "ssa" => "SSA", "mov_text" => "MP4 text",
        "webvtt" => "WebVTT", "hdmv_pgs_subtitle" => "PGS", "dvd_subtitle" => "VobSub",
        "dvb_subtitle" => "DVB",
        _ => codec.ToUpperInvariant()
    };
}
