/*
 * Points the current user's Windows Internet Settings at a given proxy and later puts back what
 * was there. Enable captures the three proxy values the first time it runs after start-up or after
 * a Disable, then overwrites them. Disable writes the captured values back, deleting any that were
 * absent, and clears the capture. Both calls tell WinINet to reload its settings, and both do
 * nothing off Windows or when the key cannot be opened.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TelriRel.Services;

// ==========================================================
// Windows-системный прокси: HKCU\...\Internet Settings +
// оповещение WinINET. Запоминаем исходное и возвращаем по выключении.
// ==========================================================
internal static class SystemProxy
{
    private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
    private const int INTERNET_OPTION_REFRESH = 37;
    private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    /// <summary>
    /// The captured values live only in static fields of this process, so nothing captured survives
    /// a restart.
    /// </summary>
    private static object? savedEnable, savedServer, savedOverride;
    private static bool haveSaved;

    [DllImport("wininet.dll")]
    private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

    public static bool Supported => OperatingSystem.IsWindows();

    public static void Enable(string server)
    {
        if (!Supported) return;
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: true);
        if (key == null) return;
        // Repeated Enable calls keep the first capture, so switching servers does not replace the
        // user's original values with this program's own.
        if (!haveSaved)
        {
            savedEnable = key.GetValue("ProxyEnable");
            savedServer = key.GetValue("ProxyServer");
            savedOverride = key.GetValue("ProxyOverride");
            haveSaved = true;
        }
        key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
        key.SetValue("ProxyServer", server, RegistryValueKind.String);
        // In ProxyOverride, "<local>" sends host names without a dot around the proxy.
        key.SetValue("ProxyOverride", "<local>", RegistryValueKind.String);
        Refresh();
    }

    public static void Disable()
    {
        if (!Supported) return;
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: true);
        if (key == null) return;
        if (haveSaved)
        {
            SetOrDelete(key, "ProxyEnable", savedEnable);
            SetOrDelete(key, "ProxyServer", savedServer);
            SetOrDelete(key, "ProxyOverride", savedOverride);
            haveSaved = false;
        }
        else
        {
            // Without a capture, only the enable flag is cleared; the server and override values
            // are left as they are.
            key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
        }
        Refresh();
    }

    private static void SetOrDelete(RegistryKey key, string name, object? value)
    {
        // A null value means the name did not exist before, so it is removed. Passing false makes
        // DeleteValue not throw when the name is already gone.
        if (value == null) key.DeleteValue(name, false);
        else key.SetValue(name, value);
    }

    private static void Refresh()
    {
        // The settings-changed notice is sent before the refresh so that running WinINet clients
        // reload the registry edits.
        InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
        InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
    }
}
