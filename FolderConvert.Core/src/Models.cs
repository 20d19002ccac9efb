using System.Text.Json.Serialization;

namespace FolderConvert.Core;

// Enums that are stored in settings carry a string converter, so their names rather than
// their numbers are written.

/// <summary>Which video encoder family to use.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<HwAccel>))]
public enum HwAccel
{
    /// <summary>
    /// Settings hold these names, so renaming a member breaks reading settings written before.
    /// </summary>
    None,
    Auto,
    Nvenc,
    Qsv,
    Amf,
    VideoToolbox,
    Vaapi,
}

/// <summary>Audio codec used when re-encoding. <see cref="Copy"/> never re-encodes audio.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<AudioCodec>))]
public enum AudioCodec
{
    Copy,
    Aac,
    Ac3,
    Eac3,
    Opus,
    Mp3,
    /// <summary>Lossless.</summary>
    Flac
}

/// <summary>How output audio channels are limited.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<AudioChannels>))]
public enum AudioChannels
{
    Keep,
    Max51,
    Stereo,
}

/// <summary>Output container.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<Container>))]
public enum Container
{
    Mp4,
    Mkv,
    Mov,
    WebM,
}

/// <summary>
/// Stored by name, so reordering members does not change saved settings.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<EncoderSpeed>))]
public enum EncoderSpeed
{
    Fastest,
    Fast,
    Balanced,
    Slow,
    Slowest,
}

[JsonConverter(typeof(JsonStringEnumConverter<Quality>))]
public enum Quality
{
    Best,
    High,
    Balanced,
    Small,
    Smallest,
}

[JsonConverter(typeof(JsonStringEnumConverter<VideoCodec>))]
public enum VideoCodec
{
    Copy,
    H264,
    Hevc,
    Av1,
    Vp9,
}

[JsonConverter(typeof(JsonStringEnumConverter<AudioTrackMode>))]
public enum AudioTrackMode
{
    All,
    First,
    Languages,
}

/// <summary>What to do with subtitle streams.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<SubtitleMode>))]
public enum SubtitleMode
{
    Keep,
    Extract,
    KeepAndExtract,
    Drop,
}

[JsonConverter(typeof(JsonStringEnumConverter<OutputLocation>))]
public enum OutputLocation
{
    NextToOriginal,
    SeparateFolder,
}

[JsonConverter(typeof(JsonStringEnumConverter<OriginalAction>))]
public enum OriginalAction
{
    Keep,
    MoveToTrash,
    Delete,
}

[JsonConverter(typeof(JsonStringEnumConverter<ExistingFileAction>))]
public enum ExistingFileAction
{
    Skip,
    Overwrite,
    Rename,
}

[JsonConverter(typeof(JsonStringEnumConverter<WhenDone>))]
public enum WhenDone
{
    Nothing,
    Sleep,
    Shutdown,
}

/// <summary>Where a job is in its life cycle.</summary>
public enum JobStatus
{
    /// <summary>
    /// There is no string converter here. If serialized, these values are written as numbers, so
    /// inserting or reordering members changes what stored values mean.
    /// </summary>
    Pending,
    Probing,
    Ready,
    Queued,
    Running,
    Paused,
    Done,
    Skipped,
    Failed,
    Cancelled,
}

/// <summary>The type of one stream of a media file.</summary>
public enum StreamKind
{
    Video,
    Audio,
    Subtitle,
    Attachment,
    Data,
}
