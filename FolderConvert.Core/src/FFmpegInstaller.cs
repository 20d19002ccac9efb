using System.IO.Compression;
using System.Runtime.InteropServices;

namespace FolderConvert.Core;

/// <summary>
/// Downloads a static ffmpeg build into <see cref="AppPaths.DataFolder"/>, where
/// <see cref="FFmpeg.Locate"/> finds it without any setting.
/// </summary>
public static class FFmpegInstaller
{
    /// <summary>Set to download from another address (a mirror, or a local test server).</summary>
    public const string UrlVariable = "FOLDERCONVERT_FFMPEG_URL";

    /// <summary>The archive name of the build for this OS and CPU, or null where none is published.</summary>
    private static string? BuildName =>
        (OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsLinux() ? "linux" : null) is { } os
            ? RuntimeInformation.OSArchitecture switch
            {
                Architecture.X64 => os + "64",
                Architecture.Arm64 => os + "arm64",
                _ => null,
            }
            : null;

    public static bool IsSupported => BuildName is not null;

    private static string Url =>
        Environment.GetEnvironmentVariable(UrlVariable) is { Length: > 0 } url ? url
        : $"https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-{BuildName}-gpl{(OperatingSystem.IsWindows() ? ".zip" : ".tar.xz")}";

    public static string ManualInstructions =>
        OperatingSystem.IsWindows() ? "Install ffmpeg with  winget install ffmpeg  (or put ffmpeg.exe and ffprobe.exe in one folder and choose it)."
        : OperatingSystem.IsMacOS() ? "Install ffmpeg with Homebrew:  brew install ffmpeg"
        : "Install ffmpeg with your package manager, e.g.  sudo apt install ffmpeg  or  sudo dnf install ffmpeg";

    /// <summary>
    /// Downloads the archive with progress (fraction, text), unpacks it, puts ffmpeg and ffprobe
    /// into the data folder and returns them ready for use.
    /// </summary>
    public static async Task<FFmpeg> InstallAsync(IProgress<(double, string)> progress, CancellationToken ct)
    {
        // Without the override variable, an unsupported OS or CPU stops here, because the default
        // address would name no build. With it set, the address no longer depends on BuildName, so
        // any system may try.
        if (!IsSupported && Environment.GetEnvironmentVariable(UrlVariable) is not { Length: > 0 })
            throw new PlatformNotSupportedException("No ffmpeg build is published for this system. " + ManualInstructions);
        // Url is read once, so the zip check and the download always use the same address.
        var url = Url;

        // Each call gets its own temp folder, so two installs never share files. The finally block
        // removes the folder whatever happens.
        var work = Path.Join(Path.GetTempPath(), "fconvert-ffmpeg-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            // The archive type comes from the address path, not the OS. A query string is ignored
            // because AbsolutePath leaves it out.
            var isZip = new Uri(url).AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
            var archive = Path.Join(work, isZip ? "ffmpeg.zip" : "ffmpeg.tar.xz");
            Log.Info("Downloading ffmpeg from " + url);
            // ResponseHeadersRead lets the body be streamed in chunks. Progress is then reported
            // as the archive arrives, not after all of it is buffered.
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) })
            using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                // Without a Content-Length header, total is 0. The fraction then stays 0 and the
                // text shows only the bytes read so far.
                var total = response.Content.Headers.ContentLength ?? 0;
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                await using var target = File.Create(archive);
                var buffer = new byte[81920];
                long done = 0;
                int n;
                while ((n = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, n), ct);
                    done += n;
                    // The download fills 0 to 0.9 of the bar, e.g. 45 MB of 90 MB reports 0.45.
                    // Unpacking starts at 0.9 and success reports 1.
                    progress.Report((total > 0 ? 0.9 * done / total : 0, $"Downloading ffmpeg… {Format.Size(done)}{(total > 0 ? " of " + Format.Size(total) : "")}"));
                }
            }

            progress.Report((0.9, "Unpacking ffmpeg…"));
            var unpacked = Path.Join(work, "unpacked");
            Directory.CreateDirectory(unpacked);
            if (isZip) ZipFile.ExtractToDirectory(archive, unpacked);
            else
            {
                // tar -xJf unpacks the xz-compressed tar. A non-zero exit is turned into an error
                // carrying tar's own message.
                var tar = await FFmpeg.RunAsync("tar", ["-xJf", archive, "-C", unpacked], ct);
                if (tar.ExitCode != 0) throw new InvalidDataException("Could not unpack the ffmpeg archive: " + tar.Error.Trim());
            }

            Directory.CreateDirectory(AppPaths.DataFolder);
            foreach (var name in new[] { "ffmpeg", "ffprobe" }.Select(n => OperatingSystem.IsWindows() ? n + ".exe" : n))
            {
                // The whole tree is searched, so a build nested in a top folder is still found.
                // The first match is taken.
                var found = Directory.EnumerateFiles(unpacked, name, SearchOption.AllDirectories).FirstOrDefault()
                            ?? throw new InvalidDataException($"The archive has no {name}");
                var dest = Path.Join(AppPaths.DataFolder, name);
                File.Copy(found, dest, overwrite: true);
                // The execute bits for user, group and others are added to the existing mode, so
                // the copies can be started.
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(dest, File.GetUnixFileMode(dest) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            }

            // Locate is asked for the same folder it searches without any setting. Success here
            // means later lookups will find these files too.
            var ff = FFmpeg.Locate(AppPaths.DataFolder) ?? throw new InvalidDataException("ffmpeg was not installed");
            await ff.InitAsync(ct);
            progress.Report((1, "ffmpeg " + ff.ShortVersion + " installed"));
            Log.Info($"ffmpeg installed into {AppPaths.DataFolder}: {ff.Version}");
            return ff;
        }
        finally
        {
            // A failed cleanup is swallowed, so it never replaces the result or the exception
            // already on its way out.
            try { Directory.Delete(work, recursive: true); } catch { }
        }
    }
}
