/*
 * Carries out the after-conversion power action by starting an operating-system command: Run picks
 * a shutdown or sleep command for the current platform, and Start launches it without a shell or
 * window and does not wait for it to finish. Exceptions raised while starting are caught and
 * logged as a warning instead of being thrown to the caller.
 */
using System.Diagnostics;
namespace FolderConvert.Core;
public static class PowerActions
{
    public static void Run(WhenDone action)
    {
        if (action == WhenDone.Nothing) return;
        Log.Info($"When done: {action}");
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // On Windows the shutdown is delayed 60 seconds so it can still be cancelled; any
                // action other than Shutdown falls through to the suspend call.
                if (action == WhenDone.Shutdown)
                    Start("shutdown", "/s", "/t", "60", "/c", "FolderConvert finished converting. Shutting down in 60 seconds (shutdown /a cancels).");
                else
                    Start("rundll32.exe", "powrprof.dll,SetSuspendState", "0,1,0");
            }
            else if (OperatingSystem.IsMacOS())
            {
                if (action == WhenDone.Shutdown)
                    Start("osascript", "-e", "tell application \"System Events\" to shut down");
                else
                    Start("pmset", "sleepnow");
            }
            else
            {
                // Platforms other than Windows and macOS go through systemctl, and every
                // non-Shutdown action maps to suspend.
                Start("systemctl", action == WhenDone.Shutdown ? "poweroff" : "suspend");
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not {action}: {ex.Message}");
        }
    }

    private static void Start(string exe, params string[] args)
    {
        var p = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true };
        // ArgumentList passes each argument separately, so the shutdown message with its spaces
        // stays a single argument without manual quoting.
        foreach (var a in args) p.ArgumentList.Add(a);
        Process.Start(p);
    }
}
