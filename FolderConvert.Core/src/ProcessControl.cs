/*
 * Pauses, resumes and lowers the priority of another process. On Windows it calls the ntdll
 * suspend and resume routines with the process handle; elsewhere it sends stop and continue
 * signals through libc kill. Suspend and Resume return true only on success, and return false for
 * an exited process or any exception.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
namespace FolderConvert.Core;
public static partial class ProcessControl
{
    [LibraryImport("ntdll.dll")] private static partial int NtSuspendProcess(IntPtr processHandle);
    [LibraryImport("ntdll.dll")] private static partial int NtResumeProcess(IntPtr processHandle);
    [LibraryImport("libc", SetLastError = true)] private static partial int kill(int pid, int sig);

    /// <summary>
    /// Signal numbers differ by platform: macOS uses 17 to stop and 19 to continue, Linux uses 19
    /// and 18.
    /// </summary>
    private static int SigStop => OperatingSystem.IsMacOS() ? 17 : 19;   // SIGSTOP
    private static int SigCont => OperatingSystem.IsMacOS() ? 19 : 18;   // SIGCONT

    public static bool Suspend(Process p)
    {
        try
        {
            if (p.HasExited) return false;
            // A status of 0 means success for the ntdll call, and kill also returns 0 on success.
            if (OperatingSystem.IsWindows()) return NtSuspendProcess(p.Handle) == 0;
            return kill(p.Id, SigStop) == 0;
        }
        catch { return false; }
    }

    public static bool Resume(Process p)
    {
        try
        {
            if (p.HasExited) return false;
            if (OperatingSystem.IsWindows()) return NtResumeProcess(p.Handle) == 0;
            return kill(p.Id, SigCont) == 0;
        }
        catch { return false; }
    }

    public static void LowerPriority(Process p)
    {
        // A failure to change the priority is swallowed, leaving the process at its current
        // priority.
        try { p.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
    }
}
