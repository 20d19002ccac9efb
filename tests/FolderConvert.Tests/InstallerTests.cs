/*
 * Checks that FFmpegInstaller refuses bad downloads. InstallFrom points the installer's URL
 * variable at an ArchiveServer, expects InstallAsync to throw, and clears the variable in finally
 * so that later tests see no override. One server offers a packed build without ffprobe, and the
 * other answers 404.
 */
using System.Net.Http;
using FolderConvert.Core;
using static FolderConvert.Tests.TestEnv;

namespace FolderConvert.Tests;

/// <summary>FFmpegInstaller against a local server that the test starts.</summary>
public class InstallerTests
{
    /// <summary>Packs this machine's ffmpeg (and ffprobe) the way a published build archive holds them.</summary>
    internal static string PackArchive(string dir, bool withProbe)
    {
        var bin = Path.Join(dir, "ffmpeg-build", "bin");
        Directory.CreateDirectory(bin);
        File.Copy("/usr/bin/ffmpeg", Path.Join(bin, "ffmpeg"));
        if (withProbe) File.Copy("/usr/bin/ffprobe", Path.Join(bin, "ffprobe"));
        var archive = Path.Join(dir, "ffmpeg-build.tar.xz");
        // tar -cJf writes an xz-compressed archive whose top folder is ffmpeg-build, and the test
        // stops if tar exits with a nonzero code.
        var tar = Sync(() => FFmpeg.RunAsync("tar", ["-cJf", archive, "-C", dir, "ffmpeg-build"], default));
        Assert.Equal(0, tar.ExitCode);
        return archive;
    }

    private static async Task<Exception> InstallFrom(ArchiveServer server)
    {
        Environment.SetEnvironmentVariable(FFmpegInstaller.UrlVariable, server.Url);
        try { return await Assert.ThrowsAnyAsync<Exception>(() => FFmpegInstaller.InstallAsync(new Progress<(double, string)>(), default)); }
        finally { Environment.SetEnvironmentVariable(FFmpegInstaller.UrlVariable, null); }
    }

    [Fact]
    public async Task AnArchiveWithoutFFprobeIsRefused()
    {
        using var server = new ArchiveServer(PackArchive(NewDir("noprobe"), withProbe: false));
        var e = await InstallFrom(server);
        Assert.IsType<InvalidDataException>(e);
        Assert.Equal("The archive has no ffprobe", e.Message);
    }

    [Fact]
    public async Task AMissingDownloadFails()
    {
        // The server is told to answer with status 404, so the download must fail with
        // HttpRequestException.
        using var server = new ArchiveServer(Path.Join(Root, "missing.tar.xz"), status: 404);
        Assert.IsType<HttpRequestException>(await InstallFrom(server));
    }
}
