namespace FolderConvert.Core;

/// <summary>All user choices for a batch.</summary>
public sealed class ConvertOptions
{
    // --- target ---
    public Container Container { get; set; } = Container.Mp4;
    public VideoCodec VideoCodec { get; set; } = VideoCodec.H264;
    public AudioCodec AudioCodec { get; set; } = AudioCodec.Aac;
    public Quality Quality { get; set; } = Quality.High;
    public EncoderSpeed Speed { get; set; } = EncoderSpeed.Fast;
    public int MaxResolution { get; set; } = 0;          // longest side, 0 = keep original; downscale only

    public HwAccel HwAccel { get; set; } = HwAccel.Auto;

    // --- audio ---
    public bool SmartCopy { get; set; } = true;           // copy audio when it already matches the target
    public bool SkipCompatible { get; set; } = true;      // do not compress what does not need it
    public AudioTrackMode AudioTracks { get; set; } = AudioTrackMode.All;
    /// <summary>
    /// Codes may be separated by semicolons, commas or spaces; LanguageList lowercases them.
    /// </summary>
    public string AudioLanguages { get; set; } = "nld, dut, eng";   // for AudioTrackMode.Languages; Dutch and English by default
    public AudioChannels AudioChannels { get; set; } = AudioChannels.Keep;
    public int AudioBitrate { get; set; } = 160;          // kb/s
    public bool AddStereoTrack { get; set; } = false;     // add a stereo downmix track when the main audio is multichannel

    // --- subtitles ---
    /// <summary>Default: keep MP4/MOV (mov_text for text subs; image subs cannot go into MP4), carry other codecs to MKV, keep MKV tracks as they are.</summary>
    public SubtitleMode Subtitles { get; set; } = SubtitleMode.Keep;

    // --- output ---
    public OutputLocation OutputLocation { get; set; } = OutputLocation.NextToOriginal;
    public string OutputFolder { get; set; } = "";
    public bool KeepFolderStructure { get; set; } = true;
    public string FileNameSuffix { get; set; } = "";      // appended before the extension; empty = safe default when needed
    public bool PreserveDates { get; set; } = true;
    public ExistingFileAction ExistingFiles { get; set; } = ExistingFileAction.Skip;
    public OriginalAction AfterSuccess { get; set; } = OriginalAction.Keep;
    public bool Verify { get; set; } = true;

    // --- scope ---
    public bool IncludeSubfolders { get; set; } = true;
    public string Extensions { get; set; } = DefaultExtensions;
    public string Exclude { get; set; } = "";             // file-name patterns, e.g. sample;trailer

    public const string DefaultExtensions = "mp4; m4v; mkv; avi; mov; wmv; asf; flv; f4v; webm; mpg; mpeg; m2v; ts; m2ts; mts; vob; 3gp; 3g2; ogv; divx; xvid; rm; rmvb; dv; mxf";

    /// <summary>
    /// Entries split on ';', ',' or ' ', and a leading "*" or "." is dropped. "*.MKV", ".mkv" and
    /// "mkv" all become ".mkv", and duplicates collapse. An empty string gives an empty set.
    /// </summary>
    public HashSet<string> ExtensionSet() =>
        Extensions.Split([';', ',', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                  .Select(e => "." + e.TrimStart('*').TrimStart('.').ToLowerInvariant())
                  .ToHashSet();

    /// <summary>
    /// "NLD, eng" gives ["nld", "eng"]; order is kept and duplicates are not removed.
    /// </summary>
    public List<string> LanguageList() =>
        AudioLanguages.Split([';', ',', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                      .Select(l => l.ToLowerInvariant()).ToList();

    // --- processing ---
    public int ParallelJobs { get; set; } = 1;
    public bool LowPriority { get; set; } = true;
    public bool FallbackToSoftware { get; set; } = true;  // retry on CPU if the hardware encoder fails
    public string ExtraArguments { get; set; } = "";      // appended to every ffmpeg call (advanced)
    public bool Deinterlace { get; set; } = true;
    public bool ToneMapHdr { get; set; } = true;          // convert HDR10/HLG video that is re-encoded into SDR

    /// <summary>
    /// This is a shallow copy: strings are immutable, but any reference-type member added later
    /// would be shared between the clone and the original.
    /// </summary>
    public ConvertOptions Clone() => (ConvertOptions)MemberwiseClone();
}
