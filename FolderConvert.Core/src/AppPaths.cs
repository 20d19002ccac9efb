namespace FolderConvert.Core;

/// <summary>Where FolderConvert keeps its per-user files.</summary>
public static class AppPaths
{
    /// <summary>
    /// The desktop app's settings, with the options under "Options" (read by fconvert
    /// --app-settings): %APPDATA% on Windows, Application Support on macOS, else
    /// $XDG_CONFIG_HOME or ~/.config.
    /// </summary>
    public static string SettingsFile => Path.Join(ConfigHome(), "FolderConvert", "settings.json");

    /// <summary>
    /// The data folder that --install-ffmpeg puts ffmpeg into and where Locate looks first:
    /// %LOCALAPPDATA% on Windows, Application Support on macOS, else $XDG_DATA_HOME or
    /// ~/.local/share.
    /// </summary>
    public static string DataFolder => Path.Join(DataHome(), "FolderConvert");

    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    private static string ConfigHome()
    {
        if (OperatingSystem.IsWindows()) return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (OperatingSystem.IsMacOS()) return Path.Join(Home, "Library", "Application Support");
        var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        return string.IsNullOrEmpty(config) ? Path.Join(Home, ".config") : config;
    }

    private static string DataHome()
    {
        if (OperatingSystem.IsWindows()) return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (OperatingSystem.IsMacOS()) return Path.Join(Home, "Library", "Application Support");
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        return string.IsNullOrEmpty(data) ? Path.Join(Home, ".local", "share") : data;
    }
}
