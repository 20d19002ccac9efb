/*
 * Parse reads the arguments once, from left to right. Mode switches such as help, watch or the log
 * files go straight into public fields. Values that change the conversion are checked right away
 * and then queued as closures. When the loop ends, every collected path must exist as a file or a
 * folder. BuildOptions comes after Parse: it takes its base options either from the saved app
 * settings or from a new ConvertOptions with the chosen preset applied, and then replays the
 * queued closures on top.
 */
using System.Text.Json;
using FolderConvert.Core;

namespace FolderConvert.Cli;

/// <summary>
/// Parses the command line into <see cref="ConvertOptions"/>. Every <c>Set…</c> records a
/// closure that's replayed on top of the chosen preset, so a flag only has to say what it
/// does and can't drift out of sync with the full option list.
/// <code>fconvert "D:\video" -o "E:\Converted" --replace
///   fconvert "D:\video" --preset streaming-hevc --hw nvenc --no-smart -o "E:\Converted" -c mp4
///   fconvert "D:\video" -o "E:\Out" --watch
///   fconvert "D:\video" -o "E:\Out" -n</code></summary>
internal sealed class CliArgs
{
    public List<string> Paths { get; } = new();

    /// <summary>
    /// These switches are not queued in _setters, so BuildOptions never sees them.
    /// </summary>
    public bool Help, Version, ListPresets, DetectHw, InstallFFmpeg, DryRun, Watch, Quiet, NoLog, AppSettings;
    public string? FFmpeg, InfoFile, LogFile, ReportFile;
    public WhenDone WhenDone;

    /// <summary>
    /// Parse fills this list in argument order. Each closure holds a value that was already
    /// checked, so replaying them in BuildOptions only assigns.
    /// </summary>
    private readonly List<Action<ConvertOptions>> _setters = new();
    /// <summary>
    /// This is the preset used when no -p is given. Parse stores a name here only after Preset.Find
    /// has resolved it.
    /// </summary>
    private string _preset = "streaming-h264";

    public ConvertOptions BuildOptions()
    {
        ConvertOptions o;
        if (AppSettings)      // reuse the options saved in the app settings
        {
            try
            {
                // A missing "Options" property, or one that deserializes to null, gives a fresh
                // ConvertOptions. Any read or parse failure becomes an ArgumentException that
                // names the settings file. No preset is applied on this branch, so -p has no
                // effect together with --app-settings.
                using var doc = JsonDocument.Parse(File.ReadAllText(AppPaths.SettingsFile));
                o = doc.RootElement.TryGetProperty("Options", out var p)
                    ? JsonSerializer.Deserialize<ConvertOptions>(p) ?? new ConvertOptions()
                    : new ConvertOptions();
            }
            catch (Exception ex) { throw new ArgumentException($"Cannot read the app settings ({AppPaths.SettingsFile}): {ex.Message}"); }
        }
        else
        {
            o = new ConvertOptions();
            Preset.Find(_preset).ApplyTo(o);
        }
        foreach (var f in _setters) f(o);     // explicit flags win over the chosen preset
        return o;
    }

    public static CliArgs Parse(string[] args)
    {
        var c = new CliArgs();
        // Setters run in command-line order, so when two flags set the same field the later one
        // wins. For example, "--replace --delete-original" ends with Delete.
        void Set(Action<ConvertOptions> fn) => c._setters.Add(fn);

        for (int i = 0; i < args.Length; i++)
        {
            var a = args[i];
            // Next moves the shared loop index forward, so the value it takes is not read again as
            // an option. At the end of args it throws an error that names the flag.
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{a} needs a value");

            switch (a)
            {
                case "-h" or "/?" or "--help": c.Help = true; break;
                case "--version": c.Version = true; break;
                case "--list-presets": c.ListPresets = true; break;
                case "--detect-hw": c.DetectHw = true; break;
                case "--install-ffmpeg": c.InstallFFmpeg = true; break;
                case "--info": c.InfoFile = Next(); break;
                case "-p" or "--preset":
                    var name = Next();
                    if (Preset.Find(name) is null) throw new ArgumentException($"Unknown preset '{name}'. Run --list-presets.");
                    // Only the name is stored. The preset is applied beneath all setters, so "--hw
                    // nvenc -p name" still ends with nvenc, wherever -p appears.
                    c._preset = name; break;
                // Each value is parsed into a local before Set, so bad input fails during Parse
                // and the closure captures v rather than the raw text.
                case "-c" or "--container": { var v = Enum<Container>(Next(), a); Set(o => o.Container = v); } break;
                // Aliases are mapped before the enum parse, so "x265" becomes "hevc" and "avc"
                // becomes "h264". Any other string passes through unchanged for Enum to accept or
                // reject.
                case "--video": { var v = Enum<VideoCodec>(Next().ToLowerInvariant() switch { "h265" or "x265" => "hevc", "h.264" or "x264" or "avc" => "h264", var s => s }, a); Set(o => o.VideoCodec = v); } break;
                case "--audio": { var v = Enum<AudioCodec>(Next(), a); Set(o => o.AudioCodec = v); } break;
                case "-q" or "--quality": { var v = Enum<Quality>(Next(), a); Set(o => o.Quality = v); } break;
                case "--speed": { var v = Enum<EncoderSpeed>(Next(), a); Set(o => o.Speed = v); } break;
                // Trailing p characters are trimmed, so "1080p" gives 1080. Zero passes the check
                // and negative numbers are rejected.
                case "-r" or "--max-res": { if (!int.TryParse(Next().TrimEnd('p', 'P'), out var n) || n < 0) throw new ArgumentException("--max-res needs a number like 1080"); Set(o => o.MaxResolution = n); } break;
                case "--hw": { var v = Enum<HwAccel>(Next(), a); Set(o => o.HwAccel = v); } break;
                case "--no-smart": Set(o => o.SmartCopy = false); break;
                case "--force": Set(o => o.SkipCompatible = false); break;
                case "--audio-tracks":
                    var at = Next();
                    switch (at.ToLowerInvariant())
                    {
                        case "all": Set(o => o.AudioTracks = AudioTrackMode.All); break;
                        case "first": Set(o => o.AudioTracks = AudioTrackMode.First); break;
                        // Any other value is taken as a language list and stored with its original
                        // case, because only the switch key was lowercased.
                        default: Set(o => { o.AudioTracks = AudioTrackMode.Languages; o.AudioLanguages = at; }); break;
                    }
                    break;
                case "--channels":
                    { var v = Next().ToLowerInvariant() switch { "keep" => AudioChannels.Keep, "5.1" or "51" or "max51" => AudioChannels.Max51, "stereo" or "2" => AudioChannels.Stereo, var s => throw new ArgumentException($"Invalid --channels '{s}' (keep, 5.1, stereo)") }; Set(o => o.AudioChannels = v); }
                    break;
                // A trailing k is trimmed, so "192k" gives 192. The allowed range is 32 to 640,
                // both ends included.
                case "--audio-bitrate": { if (!int.TryParse(Next().TrimEnd('k', 'K'), out var b) || b < 32 || b > 640) throw new ArgumentException("--audio-bitrate must be 32–640"); Set(o => o.AudioBitrate = b); } break;
                case "--add-stereo": Set(o => o.AddStereoTrack = true); break;
                case "--subs":
                    { var v = Next().ToLowerInvariant() switch { "keep" => SubtitleMode.Keep, "extract" or "srt" => SubtitleMode.Extract, "both" or "keep+extract" => SubtitleMode.KeepAndExtract, "drop" or "none" => SubtitleMode.Drop, var s => throw new ArgumentException($"Invalid --subs '{s}' (keep, extract, both, drop)") }; Set(o => o.Subtitles = v); }
                    break;
                case "-o" or "--out":
                    { var dir = Path.GetFullPath(Next()); Set(o => { o.OutputLocation = OutputLocation.SeparateFolder; o.OutputFolder = dir; }); }
                    break;
                case "--flat": Set(o => o.KeepFolderStructure = false); break;
                case "--suffix": { var v = Next(); Set(o => o.FileNameSuffix = v); } break;
                case "--existing": { var v = Enum<ExistingFileAction>(Next(), a); Set(o => o.ExistingFiles = v); } break;
                case "--replace": Set(o => o.AfterSuccess = OriginalAction.MoveToTrash); break;
                case "--delete-original": Set(o => o.AfterSuccess = OriginalAction.Delete); break;
                case "--no-dates": Set(o => o.PreserveDates = false); break;
                case "--no-verify": Set(o => o.Verify = false); break;
                case "--no-subfolders": Set(o => o.IncludeSubfolders = false); break;
                case "--ext": { var v = Next(); Set(o => o.Extensions = v); } break;
                case "-x" or "--exclude": { var v = Next(); Set(o => o.Exclude = v); } break;
                case "-j" or "--jobs": { if (!int.TryParse(Next(), out var j) || j < 1 || j > 16) throw new ArgumentException("--jobs must be 1–16"); Set(o => o.ParallelJobs = j); } break;
                case "--normal-priority": Set(o => o.LowPriority = false); break;
                case "--extra": { var v = Next(); Set(o => o.ExtraArguments = v); } break;
                case "-n" or "--dry-run": c.DryRun = true; break;
                case "-w" or "--watch": c.Watch = true; break;
                case "--when-done": c.WhenDone = Enum<WhenDone>(Next(), a); break;
                case "--ffmpeg": c.FFmpeg = Next(); break;
                case "--app-settings": c.AppSettings = true; break;
                case "--report": c.ReportFile = Next(); break;
                case "--log": c.LogFile = Next(); break;
                case "--no-log": c.NoLog = true; break;
                case "--quiet": c.Quiet = true; break;
                default:
                    // An argument that starts with '-' still counts as a path if a file or folder
                    // of that name exists. A single "-" is always taken as a path.
                    if (a.StartsWith('-') && a.Length > 1 && !File.Exists(a) && !Directory.Exists(a))
                        throw new ArgumentException($"Unknown option '{a}'");
                    c.Paths.Add(a);
                    break;
            }
        }
        // This check runs after every argument has been read, even when --help or --version was
        // given.
        foreach (var p in c.Paths) if (!File.Exists(p) && !Directory.Exists(p)) throw new ArgumentException($"Not found: {p}");
        return c;
    }

    private static T Enum<T>(string value, string option) where T : struct, Enum
    {
        // Hyphens and dots are removed first, so "5.1" would be matched as "51", and matching
        // ignores case. IsDefined rejects numeric text that TryParse accepts but that names no
        // member. The error message lists the valid names in lower case.
        if (!System.Enum.TryParse<T>(value.Replace("-", "").Replace(".", ""), ignoreCase: true, out var v) || !System.Enum.IsDefined(v))
            throw new ArgumentException($"Invalid value '{value}' for {option} ({string.Join(", ", System.Enum.GetNames<T>().Select(n => n.ToLowerInvariant()))})");
        return v;
    }
}
