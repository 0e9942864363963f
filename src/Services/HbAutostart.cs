/*
 * Adds, detects and removes a per-user Windows login entry for the running executable; off Windows
 * each method does nothing or reports false.
 */
using Microsoft.Win32;

namespace TelriRel.Services;

/// <summary>Автозапуск при входе в Windows: запись в HKCU\...\Run;
/// при включённой настройке добавляется ключ --minimized.</summary>
internal static class HbAutostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "TelriRel";

    public static bool Supported => OperatingSystem.IsWindows();

    public static bool IsEnabled()
    {
        if (!Supported) return false;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only the value's presence is checked, not whether its path still matches the current
            // executable.
            return key?.GetValue(ValueName) != null;
        }
        catch { return false; }
    }

    public static void Enable()
    {
        if (!Supported) return;
        var exe = Environment.ProcessPath ?? "";
        if (exe.Length == 0) return;
        // The minimized preference is read here, so changing it takes effect only after Enable
        // runs again.
        var min = HbSettings.GetBool(HbSettings.AutostartMinimized, false);
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (key == null) return;
        // The path is quoted so spaces survive, and the flag follows it, as in "C:\Apps\HB.exe"
        // --minimized.
        key.SetValue(ValueName, "\"" + exe + "\"" + (min ? " --minimized" : ""));
    }

    public static void Disable()
    {
        if (!Supported) return;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
            key?.DeleteValue(ValueName, false);
        }
        catch { }
    }
}
