/*
 * Runs ffprobe, turns its JSON report into a MediaInfo holding the container facts and one
 * StreamInfo per stream, and formats that data as a one-line Summary or a multi-line Details text.
 * ProbeAsync is the normal entry point; it throws InvalidDataException with a shortened error line
 * when ffprobe fails or prints nothing, and otherwise hands the JSON to Parse, which can also be
 * called directly. Parsing is lenient: the Str, Int and Double helpers turn missing, non-object or
 * unparseable fields into "" or 0 rather than throwing. Duration and size have fallbacks when the
 * format section lacks them.
 */
using System.Text;
using System.Text.Json;

namespace FolderConvert.Core;

/// <summary>Result of probing a file with ffprobe.</summary>
public sealed class MediaInfo
{
    public string Path { get; init; } = "";
    public string FormatName { get; init; } = "";
    public double Duration { get; init; }          // seconds
    public long Size { get; init; }                // bytes (from container when available)
    public long BitRate { get; init; }             // bits/s (0 unknown)
    public List<StreamInfo> Streams { get; init; } = [];
    public int ChapterCount { get; init; }

    /// <summary>
    /// Cover-art streams are skipped, so a file whose only video stream is an attached picture
    /// yields null here and counts as having no video.
    /// </summary>
    public StreamInfo? Video => Streams.FirstOrDefault(s => s.Kind == StreamKind.Video && !s.IsCoverArt);
    public IEnumerable<StreamInfo> Audio => Streams.Where(s => s.Kind == StreamKind.Audio);
    public IEnumerable<StreamInfo> Subtitles => Streams.Where(s => s.Kind == StreamKind.Subtitle);
    public IEnumerable<StreamInfo> Attachments => Streams.Where(s => s.Kind == StreamKind.Attachment);

    public string Summary
    {
        get
        {
            var parts = new List<string>();
            var v = Video;
            // Bit depth is shown only for 10-bit or more, and "i" is appended to the size for
            // interlaced video, e.g. " 10-bit HDR 3840×2160".
            if (v is not null)
                parts.Add($"{StreamInfo.CodecName(v.Codec)}{(v.Is10BitOrMore ? $" {v.BitDepth}-bit" : "")}{(v.IsHdr ? " HDR" : "")} {v.Width}×{v.Height}{(v.IsInterlaced ? "i" : "")}");
            else
                parts.Add("no video");

            var audio = Audio.ToList();
            if (audio.Count > 0)
            {
                var first = audio[0];
                // Trim removes stray outer spaces when the codec or channel text is empty; with
                // three audio streams, only the first is described and " +2" is added.
                parts.Add($"{StreamInfo.CodecName(first.Codec)} {StreamInfo.ChannelText(first.Channels)}".Trim()
                          + (audio.Count > 1 ? $" +{audio.Count - 1}" : ""));
            }

            var subs = Subtitles.Count();
            // Only the count of subtitle streams is shown, singular for exactly one.
            if (subs > 0) parts.Add(subs == 1 ? "1 sub" : $"{subs} subs");
            return string.Join(" · ", parts);
        }
    }

    public string Details()
    {
        var sb = new StringBuilder();
        sb.AppendLine(Path);
        // Integer division gives whole kb/s, e.g. 4 567 890 bits/s is shown as 4,567 kb/s; bitrate
        // and chapters are left out when zero.
        sb.AppendLine($"Container: {FormatName}   Duration: {Format.Duration(TimeSpan.FromSeconds(Duration))}   Size: {Format.Size(Size)}" +
                      (BitRate > 0 ? $"   Bitrate: {BitRate / 1000:N0} kb/s" : "") +
                      (ChapterCount > 0 ? $"   Chapters: {ChapterCount}" : ""));
        sb.AppendLine();
        foreach (var s in Streams)
        {
            var line = $"#{s.Index}  {s.Kind,-9} {s.Describe()}";
            // Profile and transfer are appended only when ffprobe reported them, since Parse
            // stores missing values as empty strings.
            if (s.Kind == StreamKind.Video) line += "  pix_fmt=" + s.PixelFormat + (s.Profile.Length > 0 ? " profile=" + s.Profile : "") + (s.ColorTransfer.Length > 0 ? " transfer=" + s.ColorTransfer : "") + (s.IsCoverArt ? " (cover art)" : "");
            if (s.Title.Length > 0) line += "  \"" + s.Title + "\"";
            if (s.IsDefault) line += "  (default)";
            sb.AppendLine(line);
        }
        return sb.ToString();
    }

    /// <summary>Runs ffprobe and parses its JSON output. Throws if the file cannot be read as a media file.</summary>
    public static async Task<MediaInfo> ProbeAsync(FFmpeg ff, string path, CancellationToken ct = default)
    {
        // Format, streams and chapters are requested in one call so Parse gets everything from a
        // single JSON document; "--" ends the option list before the path.
        var r = await FFmpeg.RunAsync(ff.FFprobePath, ["-v", "error", "-print_format", "json", "-show_format", "-show_streams", "-show_chapters", "--", path], ct);
        // A zero exit code with blank output is treated as a failure too, because Parse needs a
        // JSON document.
        if (r.ExitCode != 0 || string.IsNullOrWhiteSpace(r.Output))
        {
            var why = r.Error.Trim();
            throw new InvalidDataException(string.IsNullOrEmpty(why) ? "Not a readable video file" : FirstLine(why));
        }
        return Parse(path, r.Output);
    }

    /// <summary>Best short reason from an ffmpeg/ffprobe error line.</summary>
    private static string FirstLine(string s)
    {
        // Only the first line of stderr is used. Example: "[mov,mp4,...] moov atom not found"
        // loses its bracketed prefix and becomes "moov atom not found".
        var l = s.Split('\n')[0].Trim();
        if (l.StartsWith('['))
        {   // "[mov,mp4,...] moov atom not found" → drop the component prefix
            var i = l.IndexOf("] ", StringComparison.Ordinal);
            if (i > 0) l = l[(i + 2)..];
        }
        // Text after the last ": " is kept, so "pipe:0: Unsupported codec" becomes "Unsupported
        // codec"; a line ending in ": " is returned whole.
        var colon = l.LastIndexOf(": ", StringComparison.Ordinal);   // "pipe:0: Unsupported codec…"
        return colon > 0 && colon < l.Length - 2 ? l[(colon + 2)..] : l;
    }

    public static MediaInfo Parse(string path, string json)
    {
        // Invalid JSON makes JsonDocument.Parse throw a JsonException; the document is disposed
        // when Parse returns.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var streams = new List<StreamInfo>();
        if (root.TryGetProperty("streams", out var arr))
        {
            foreach (var s in arr.EnumerateArray())
            {
                // Any codec_type other than the four listed, including a missing one, is stored as
                // Data.
                var kind = Str(s, "codec_type") switch
                {
                    "video" => StreamKind.Video,
                    "audio" => StreamKind.Audio,
                    "subtitle" => StreamKind.Subtitle,
                    "attachment" => StreamKind.Attachment,
                    _ => StreamKind.Data,
                };
                // A missing "tags" or "disposition" leaves a default JsonElement, which Tag, Int
                // and Double treat as absent.
                var tags = s.TryGetProperty("tags", out var t) ? t : default;
                var disp = s.TryGetProperty("disposition", out var d) ? d : default;
                var pix = Str(s, "pix_fmt");
                // "und" is stored as no language. Cover art is either flagged attached_pic or is
                // an mjpeg/png/bmp video stream with a duration under 1 s; a missing duration
                // reads as 0, so it also counts. Frame rate falls back from avg_frame_rate to
                // r_frame_rate, and bitrate from bit_rate to a BPS tag.
                streams.Add(new StreamInfo
                {
                    Index = Int(s, "index"),
                    Kind = kind,
                    Codec = Str(s, "codec_name"),
                    Profile = Str(s, "profile"),
                    Language = Tag(tags, "language") is var lang && lang != "und" ? lang : "",
                    Title = Tag(tags, "title"),
                    IsDefault = Int(disp, "default") == 1,
                    IsForced = Int(disp, "forced") == 1,
                    IsCoverArt = Int(disp, "attached_pic") == 1
                                 || (kind == StreamKind.Video && (Str(s, "codec_name") is "mjpeg" or "png" or "bmp") && Double(s, "duration") < 1),
                    Width = Int(s, "width"),
                    Height = Int(s, "height"),
                    PixelFormat = pix,
                    FieldOrder = Str(s, "field_order"),
                    ColorPrimaries = Str(s, "color_primaries"),
                    ColorTransfer = Str(s, "color_transfer"),
                    ColorSpace = Str(s, "color_space"),
                    FrameRate = Rate(Str(s, "avg_frame_rate")) is var fr && fr > 0 ? fr : Rate(Str(s, "r_frame_rate")),
                    BitDepth = kind == StreamKind.Video ? BitDepthOf(pix, Str(s, "bits_per_raw_sample")) : 0,
                    Channels = Int(s, "channels"),
                    ChannelLayout = Str(s, "channel_layout"),
                    SampleRate = (int)Double(s, "sample_rate"),
                    BitRate = (long)Double(s, "bit_rate") is var br && br > 0 ? br : (long)Double(tags, "BPS"),
                });
            }
        }

        var fmt = root.TryGetProperty("format", out var f) ? f : default;
        var duration = Double(fmt, "duration");
        // When the format reports no duration, the longest stream duration is used instead.
        if (duration <= 0 && root.TryGetProperty("streams", out var streamsAgain))
            foreach (var s in streamsAgain.EnumerateArray())
                duration = Math.Max(duration, Double(s, "duration"));
        var size = (long)Double(fmt, "size");
        // If the format omits size, the file length on disk is used; any error there leaves the
        // size at 0.
        if (size <= 0) { try { size = new FileInfo(path).Length; } catch { } }
        // Chapters are only counted, and only when "chapters" is a JSON array.
        var chapters = root.TryGetProperty("chapters", out var ch) && ch.ValueKind == JsonValueKind.Array ? ch.GetArrayLength() : 0;

        return new MediaInfo
        {
            Path = path,
            FormatName = Str(fmt, "format_name"),
            Duration = duration,
            Size = size,
            BitRate = (long)Double(fmt, "bit_rate"),
            Streams = streams,
            ChapterCount = chapters,
        };
    }

    /// <summary>
    /// bits_per_raw_sample wins when it parses to a positive number; otherwise the pix_fmt name
    /// decides: "yuv420p10le" gives 10, "yuv420p" gives 8, an empty name gives 0.
    /// </summary>
    private static int BitDepthOf(string pix, string raw)
    {
        if (int.TryParse(raw, out var b) && b > 0) return b;
        if (pix.Contains("p10") || pix.Contains("10le") || pix.Contains("10be") || pix == "p010le") return 10;
        if (pix.Contains("p12") || pix.Contains("12le")) return 12;
        if (pix.Contains("p16") || pix.Contains("16le")) return 16;
        return pix.Length > 0 ? 8 : 0;
    }

    /// <summary>
    /// Non-string values come back as their JSON text, so a numeric 2 becomes "2"; non-object
    /// elements give "".
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString()) : "";

    /// <summary>
    /// Tag names are matched case-insensitively, so "LANGUAGE" and "language" both match.
    /// </summary>
    private static string Tag(JsonElement tags, string name)
    {
        if (tags.ValueKind != JsonValueKind.Object) return "";
        foreach (var p in tags.EnumerateObject())
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return p.Value.GetString() ?? "";
        return "";
    }

    /// <summary>
    /// The value is read as a double and truncated, so "1.9" becomes 1.
    /// </summary>
    private static int Int(JsonElement e, string name) => (int)Double(e, name);

    private static double Double(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object) return 0;
        var found = e.TryGetProperty(name, out var v);
        // The prefix search runs only for BPS and takes the first tag whose name starts with it,
        // such as "BPS-eng".
        if (!found && name == "BPS")   // matroska has BPS-eng etc. tags
        {
            foreach (var p in e.EnumerateObject())
                if (p.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase)) { v = p.Value; found = true; break; }
        }
        if (!found) return 0;
        if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
        // String numbers such as "48000" are parsed with the invariant culture; anything
        // unparseable yields 0.
        return double.TryParse(v.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
    }

    /// <summary>Parses "num/den" rational frame rates ("30000/1001").</summary>
    private static double Rate(string r)
    {
        // "30000/1001" gives about 29.97; "0/0", an empty string or any text without exactly one
        // slash gives 0.
        var parts = r.Split('/');
        if (parts.Length == 2 && double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n)
            && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) && d > 0)
            return n / d;
        return 0;
    }
}
