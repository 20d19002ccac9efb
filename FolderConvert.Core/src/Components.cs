/*
 * Turns byte counts, durations and ratios into short invariant-culture strings, holds off system
 * sleep while a KeepAwake instance lives, and appends timestamped lines to a log file. KeepAwake
 * does its platform work in the constructor and undoes it in Dispose, so callers wrap a long job
 * in Start and dispose it afterwards. Log works without Init, but Init is what creates the log
 * folder, prunes old files and can pin output to one fixed file instead of one file per day.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace FolderConvert.Core;

/// <summary>Size/duration/bitrate formatting (simple base-1024, stdout-style numbers).</summary>
public static class Format
{
    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the unit reaches TB; 1536 gives "1.5 KB"
    /// and 150000 gives "146 KB", since values of 100 and up drop the decimal.
    /// </summary>
    public static string Size(long bytes)
    {
        // Negative sizes mean unknown and print as empty.
        if (bytes < 0) return "";
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double v = bytes;
        int u = 0;
        while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
        return u == 0 ? $"{bytes} B"
                      : v.ToString(v >= 100 ? "0" : "0.0", CultureInfo.InvariantCulture) + " " + units[u];
    }

    /// <summary>
    /// Hours are total hours, so 26 hours prints "26:00:00"; under an hour it is "m:ss", such as
    /// "5:07", and negative spans print "0:00".
    /// </summary>
    public static string Duration(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
            : $"{t.Minutes}:{t.Seconds:00}";
    }

    public static string Eta(TimeSpan t)
    {
        // Negative spans and anything over 30 days give empty text; 90 seconds gives "1m 30s".
        if (t < TimeSpan.Zero || t.TotalDays > 30) return "";
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}h {t.Minutes}m"
             : t.TotalMinutes >= 1 ? $"{t.Minutes}m {t.Seconds:00}s"
             : $"{Math.Max(0, t.Seconds)}s";
    }

    /// <summary>
    /// The fraction is clamped first, so 0.456 gives "46 %" and 1.7 gives "100 %".
    /// </summary>
    public static string Percent(double fraction) =>
        (Math.Clamp(fraction, 0, 1) * 100).ToString("0", CultureInfo.InvariantCulture) + " %";

    /// <summary>Size-change percentage of result vs original (`+12 %` / `-41 %`), empty when unknown.</summary>
    public static string SizeChange(long original, long result)
    {
        // Zero or negative sizes on either side count as unknown; 100 to 59 gives (59-100)*100/100
        // = -41, printed "-41 %", and the minus comes from number formatting.
        if (original <= 0 || result <= 0) return "";
        var pct = (result - original) * 100.0 / original;
        return (pct > 0 ? "+" : "") + pct.ToString("0", CultureInfo.InvariantCulture) + " %";
    }
}

/// <summary>Keeps the system awake during long conversions (Windows / macOS / Linux).</summary>
public sealed class KeepAwake : IDisposable
{
    public static KeepAwake Start(string reason) => new(reason);

    readonly Thread? _thread;
    readonly Process? _helper;
    readonly ManualResetEventSlim _release = new();

    /// <summary>
    /// ES_CONTINUOUS with no other flag clears the request again.
    /// </summary>
    const uint ES_CONTINUOUS = 0x80000000, ES_SYSTEM_REQUIRED = 0x00000001, ES_AWAYMODE_REQUIRED = 0x00000040;

    [DllImport("kernel32.dll")] static extern uint SetThreadExecutionState(uint flags);

    KeepAwake(string reason)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // The Windows execution state belongs to the thread that set it, so a dedicated
                // thread sets it, blocks on _release and then restores it.
                _thread = new Thread(() =>
                {
                    SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_AWAYMODE_REQUIRED);
                    _release.Wait();
                    SetThreadExecutionState(ES_CONTINUOUS);
                }) { IsBackground = true, Name = "KeepAwake" };
                _thread.Start();
            }
            else if (OperatingSystem.IsMacOS())
                _helper = Process.Start(new ProcessStartInfo("caffeinate", $"-i -w {Environment.ProcessId}")
                { UseShellExecute = false, CreateNoWindow = true });
            else if (OperatingSystem.IsLinux())
            {
                var psi = new ProcessStartInfo("systemd-inhibit")
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardError = true, RedirectStandardOutput = true
                };
                // systemd-inhibit holds a sleep and idle lock while tail waits on /dev/null until
                // this process id exits. Passing each part through ArgumentList keeps a reason
                // with spaces as one argument.
                foreach (var a in new[] { "--what=sleep:idle", "--who=FolderConvert", "--why=" + reason,
                                          "--mode=block", "tail", $"--pid={Environment.ProcessId}", "-f", "/dev/null" })
                    psi.ArgumentList.Add(a);
                _helper = Process.Start(psi);
            }
        }
        catch
        {
            // Keeping awake is best effort — conversion works either way.
        }
    }

    /// <summary>
    /// Setting _release lets the Windows thread restore the normal state, and a helper process
    /// still running is killed.
    /// </summary>
    public void Dispose()
    {
        _release.Set();
        try { if (_helper is { HasExited: false }) _helper.Kill(); }
        catch { }
        _helper?.Dispose();
    }
}

/// <summary>Tiny daily file logger.</summary>
public static class Log
{
    public static bool Enabled { get; set; } = true;

    public static string Directory { get; private set; } = DefaultDirectory();

    /// <summary>
    /// Read on every write, so the daily file name switches date at midnight unless Init pinned a
    /// fixed file.
    /// </summary>
    public static string CurrentFile => _fixedFile ?? Path.Join(Directory, $"FolderConvert-{DateTime.Now:yyyy-MM-dd}.log");

    static string? _fixedFile;
    static readonly Lock Sync = new();

    public static string DefaultDirectory()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsWindows())
            return Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FolderConvert", "Logs");
        if (OperatingSystem.IsMacOS())
            return Path.Join(home, "Library", "Logs", "FolderConvert");
        // Outside Windows and macOS the folder follows XDG_STATE_HOME and falls back to
        // ~/.local/state when the variable is empty.
        var state = Environment.GetEnvironmentVariable("XDG_STATE_HOME");
        return Path.Join(string.IsNullOrEmpty(state) ? Path.Join(home, ".local", "state") : state, "FolderConvert", "logs");
    }

    public static void Init(string appName, string? logFile = null)
    {
        if (!string.IsNullOrWhiteSpace(logFile))
        {
            // A fixed file replaces the daily naming, and its folder becomes Directory, which is
            // then created and pruned.
            _fixedFile = Path.GetFullPath(logFile);
            Directory = Path.GetDirectoryName(_fixedFile)!;
        }
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            // Housekeeping: drop log files older than 90 days.
            foreach (var f in System.IO.Directory.EnumerateFiles(Directory, "FolderConvert-*.log"))
                if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-90))
                    try { File.Delete(f); } catch { }
        }
        catch
        {
            Enabled = false; // can't create the log folder — don't try again on every write
        }
        // ToString(3) gives major.minor.build. The header is skipped if the folder could not be
        // created, because Write returns when disabled.
        Info($"===== {appName} {typeof(Log).Assembly.GetName().Version?.ToString(3)} started on {Environment.OSVersion} ({RuntimeInformation.OSArchitecture}), .NET {Environment.Version} =====");
    }

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERROR", message);

    public static void Write(string level, string message)
    {
        if (!Enabled) return;
        // The level is padded to five characters, so "INFO" and "ERROR" lines stay aligned.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level,-5} {message}{Environment.NewLine}";
        // The lock serializes appends from several threads. Write failures are dropped so logging
        // can never stop a conversion.
        lock (Sync)
            try { File.AppendAllText(CurrentFile, line, Encoding.UTF8); } catch { }
    }

    public static void Exited() => Info("exited normally");
}
