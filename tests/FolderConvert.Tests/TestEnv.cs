using System.Diagnostics;
using System.Runtime.CompilerServices;
using FolderConvert.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FolderConvert.Tests;

/// <summary>
/// Points HOME and the XDG folders at a temp tree before any code reads them, so no test touches
/// real settings, logs or Trash. Makes test videos with ffmpeg's lavfi sources.
/// </summary>
internal static class TestEnv
{
    public static readonly string Root = Path.Join(Path.GetTempPath(), "fconvert-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("HOME", Path.Join(Root, "home"));
        foreach (var (name, dir) in new[] { ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data"), ("XDG_STATE_HOME", "state"), ("XDG_CACHE_HOME", "cache") })
            Environment.SetEnvironmentVariable(name, Path.Join(Root, dir));
        Directory.CreateDirectory(Path.Join(Root, "home"));
    }

    private static int _dirs;
    public static string NewDir(string name)
    {
        var dir = Path.Join(Root, $"{name}-{Interlocked.Increment(ref _dirs)}");
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static FFmpeg? _ff;
    public static FFmpeg FF
    {
        get
        {
            if (_ff is null)
            {
                var ff = FFmpeg.Locate("/usr/bin") ?? throw new InvalidOperationException("ffmpeg is not installed");
                Task.Run(() => ff.InitAsync()).GetAwaiter().GetResult();
                _ff = ff;
            }
            return _ff;
        }
    }

    /// <summary>Runs ffmpeg to write a short test clip; the arguments go between the inputs and the file.</summary>
    public static string Video(string path, string inputs, string output)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var r = Sync(() => FFmpeg.RunAsync("ffmpeg", ["-v", "error", "-y", .. Split(inputs), .. Split(output), path], default));
        if (r.ExitCode != 0) throw new InvalidOperationException(r.Error);
        return path;
    }

    /// <summary>Runs and waits off the calling thread, so the UI thread of the window tests is not blocked by its own continuations.</summary>
    public static T Sync<T>(Func<Task<T>> start) => Task.Run(start).GetAwaiter().GetResult();

    private static string[] Split(string s) => s.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>MPEG-4 video and MP3 audio in an AVI.</summary>
    public static string Avi(string path) =>
        Video(path, "-f lavfi -i testsrc=s=320x240:d=2 -f lavfi -i sine=d=2", "-c:v mpeg4 -c:a libmp3lame");

    /// <summary>H.264, 5.1 AAC [eng], mono AAC [ger] and an English SRT subtitle in an MKV.</summary>
    public static string Mkv(string path, string size = "640x360")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var srt = Path.Join(Path.GetDirectoryName(path)!, "input.srt.txt");
        File.WriteAllText(srt, "1\n00:00:00,000 --> 00:00:01,000\nHello\n\n");
        Video(path, $"-f lavfi -i testsrc2=s={size}:d=2 -f lavfi -i sine=f=440:d=2 -f lavfi -i sine=f=880:d=2 -f srt -i {srt}",
            "-map 0 -map 1 -map 2 -map 3 -c:v libx264 -preset ultrafast -c:a aac -ac:a:0 6 -ac:a:1 1 -c:s srt " +
            "-metadata:s:a:0 language=eng -metadata:s:a:1 language=ger -metadata:s:s:0 language=eng");
        File.Delete(srt);
        return path;
    }

    /// <summary>H.264 + AAC stereo in an MP4: already in the default target format.</summary>
    public static string Mp4(string path) =>
        Video(path, "-f lavfi -i testsrc=s=320x240:d=2 -f lavfi -i sine=d=2", "-c:v libx264 -preset ultrafast -pix_fmt yuv420p -c:a aac -ac 2");

    /// <summary>"codec,type,width or channels" for each stream of a file.</summary>
    public static string Streams(string path) =>
        Sync(() => FFmpeg.RunAsync("ffprobe", ["-v", "error", "-show_entries", "stream=codec_type,codec_name,channels,width", "-of", "csv=p=0", path], default))
              .Output.Trim().Replace("\r", "");

    public static readonly string Fconvert = Path.Join(AppContext.BaseDirectory, "fconvert.dll");

    /// <summary>Starts the built fconvert as a user does, with this test tree as its home.</summary>
    public static Process Start(IEnumerable<string> args, Dictionary<string, string>? env = null)
    {
        var psi = new ProcessStartInfo("/usr/bin/dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        psi.ArgumentList.Add(Fconvert);
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var (k, v) in env ?? []) psi.Environment[k] = v;
        return Process.Start(psi)!;
    }

    public static (int Code, string Out, string Err) Run(params string[] args) => Run(args, null);

    public static (int Code, string Out, string Err) Run(IEnumerable<string> args, Dictionary<string, string>? env)
    {
        using var p = Start(args, env);
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(120_000)) { p.Kill(true); throw new TimeoutException("fconvert did not finish"); }
        return (p.ExitCode, output.Result, error.Result);
    }
}
