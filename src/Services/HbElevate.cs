/*
 * Checks for and obtains Windows administrator rights. RestartAsAdmin launches the same executable
 * through the shell "runas" verb, passing "--wait-exit" with the current process id, then exits.
 * WaitForParentExit reads that argument pair in the new instance and waits up to 20 seconds for
 * the old process to end. All of this is reported as false or does nothing off Windows.
 */
using System.Diagnostics;

namespace TelriRel.Services;

internal static class HbElevate
{
    public static bool IsAdmin
    {
        get
        {
            try
            {
                if (!OperatingSystem.IsWindows()) return false;
                using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
                return new System.Security.Principal.WindowsPrincipal(id).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }
    }

    /// <summary>Relaunch self with UAC elevation. Returns true if a new process was started.</summary>
    public static bool RestartAsAdmin()
    {
        try
        {
            if (!OperatingSystem.IsWindows()) return false;
            var path = Environment.ProcessPath;
            if (path is null) return false;
            // Passing the current pid lets the new instance wait until this process is gone.
            var args = "--wait-exit " + Environment.ProcessId;
            if (Program.StartMinimized) args += " --minimized";
            var psi = new ProcessStartInfo { FileName = path, Arguments = args, Verb = "runas", UseShellExecute = true };
            // Declining the elevation prompt raises Win32Exception, which returns false and leaves
            // this process running.
            using var p = Process.Start(psi);
            if (p is null) return false;
            HbLog.Add("app", "restarting as administrator");
            Environment.Exit(0);
            return true;
        }
        catch (System.ComponentModel.Win32Exception) { return false; } // user cancelled UAC
        catch { return false; }
    }

    /// <summary>Block until the previous (non-elevated) parent process has exited.</summary>
    public static void WaitForParentExit(string[] args)
    {
        try
        {
            // Only the first "--wait-exit" pair is used. A missing, non-numeric or non-positive
            // pid returns without waiting, and a process that is already gone throws inside
            // GetProcessById, which is swallowed.
            for (var i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] != "--wait-exit") continue;
                if (!int.TryParse(args[i + 1], out var pid) || pid <= 0) return;
                try { Process.GetProcessById(pid).WaitForExit(20000); } catch { }
                return;
            }
        }
        catch { }
    }
}
