using System.Text.Json;
using FolderConvert.Core;

namespace FolderConvert.Views;

/// <summary>
/// What the window remembers between runs, saved as JSON to <see cref="AppPaths.SettingsFile"/>.
/// fconvert --app-settings reads the "Options" from the same file.
/// </summary>
public sealed class AppSettings
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public ConvertOptions Options { get; set; } = new();
    public double WindowWidth { get; set; } = 1360;
    public double WindowHeight { get; set; } = 860;
    public bool WindowMaximized { get; set; }
    public string FFmpegPath { get; set; } = "";
    public List<string> Sources { get; set; } = [];
    public WhenDone WhenDone { get; set; }
    public List<string> RecentFolders { get; set; } = [];
    public List<string> RecentOutputFolders { get; set; } = [];

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(AppPaths.SettingsFile))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile), Json) ?? new AppSettings();
        }
        catch (Exception ex) { Log.Warn("Settings could not be read, defaults are used: " + ex.Message); }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.SettingsFile)!);
            File.WriteAllText(AppPaths.SettingsFile, JsonSerializer.Serialize(this, Json));
        }
        catch (Exception ex) { Log.Warn("Settings could not be saved: " + ex.Message); }
    }

    /// <summary>Puts the folder first in the list, once, and keeps the ten most recent.</summary>
    public static void AddRecent(List<string> list, string folder)
    {
        list.RemoveAll(f => PathUtil.Comparer.Equals(f, folder));
        list.Insert(0, folder);
        if (list.Count > 10) list.RemoveRange(10, list.Count - 10);
    }
}
