/*
 * TUN adapter and route handling for the Windows TUN mode: the core creates the adapter named
 * ActiveName, ApplyAsync then routes all traffic into it while pinning the server's own address to
 * the physical gateway. Every call is a no-op outside Windows.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TelriRel.Services;

internal static class TunSetup
{
    const string Prefix = "hb-tun";
    static readonly List<string> pinned = new();
    static readonly object gate = new();
    static string? gateway;

    public static string ActiveName { get; set; } = Prefix;
    /// <summary>True while routes into the adapter are applied.</summary>
    public static bool IsUp { get; private set; }

    /// <summary>The first "hb-tunN" name no adapter uses yet.</summary>
    public static string PickFreeName()
    {
        var used = Adapters().Select(n => n.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; ; i++)
        {
            var name = i == 0 ? Prefix : Prefix + i;
            if (!used.Contains(name)) return name;
        }
    }

    /// <summary>Waits for the core's adapter, pins the server direct and sends the rest through the adapter.</summary>
    public static async Task<bool> ApplyAsync(string? server)
    {
        if (!OperatingSystem.IsWindows()) return false;
        gateway = PhysicalGateway();
        if (gateway == null) return false;
        NetworkInterface? nic = null;
        for (int i = 0; i < 20 && nic == null; i++)
        {
            nic = Adapters().FirstOrDefault(n => n.Name.Equals(ActiveName, StringComparison.OrdinalIgnoreCase));
            if (nic == null) await Task.Delay(250);
        }
        if (nic == null) return false;
        if (!string.IsNullOrEmpty(server))
            foreach (var ip in await Dns.GetHostAddressesAsync(server))
                if (ip.AddressFamily == AddressFamily.InterNetwork) PinTempDirect(ip.ToString());
        var idx = nic.GetIPProperties().GetIPv4Properties()?.Index ?? 0;
        bool ok = Run("route", $"add 0.0.0.0 mask 128.0.0.0 0.0.0.0 if {idx} metric 5")
                & Run("route", $"add 128.0.0.0 mask 128.0.0.0 0.0.0.0 if {idx} metric 5");
        IsUp = ok;
        return ok;
    }

    /// <summary>Removes the split default routes and every pinned host route.</summary>
    public static void Revert()
    {
        if (!OperatingSystem.IsWindows()) return;
        Run("route", "delete 0.0.0.0 mask 128.0.0.0");
        Run("route", "delete 128.0.0.0 mask 128.0.0.0");
        lock (gate)
        {
            foreach (var ip in pinned) Run("route", "delete " + ip);
            pinned.Clear();
        }
        IsUp = false;
    }

    /// <summary>Routes one IPv4 address around the adapter while TUN is up; false when nothing was pinned.</summary>
    public static bool PinTempDirect(string ip)
    {
        if (!OperatingSystem.IsWindows() || (!IsUp && gateway == null)) return false;
        gateway ??= PhysicalGateway();
        if (gateway == null || !Run("route", $"add {ip} mask 255.255.255.255 {gateway} metric 1")) return false;
        lock (gate) pinned.Add(ip);
        return true;
    }

    public static void UnpinTempDirect(string ip)
    {
        if (!OperatingSystem.IsWindows()) return;
        Run("route", "delete " + ip);
        lock (gate) pinned.Remove(ip);
    }

    /// <summary>Deletes leftover "hb-tun*" adapters; returns how many went.</summary>
    public static int DeleteOrphanAdapters()
    {
        if (!OperatingSystem.IsWindows()) return 0;
        int n = 0;
        foreach (var nic in Adapters().Where(a => a.Name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)))
            if (Run("pnputil", $"/remove-device \"{nic.Id}\"")) n++;
        return n;
    }

    static IEnumerable<NetworkInterface> Adapters()
    {
        try { return NetworkInterface.GetAllNetworkInterfaces(); }
        catch { return Array.Empty<NetworkInterface>(); }
    }

    static string? PhysicalGateway() => Adapters()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && !n.Name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        .SelectMany(n => n.GetIPProperties().GatewayAddresses)
        .Select(g => g.Address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any))?.ToString();

    static bool Run(string exe, string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true });
            if (p == null) return false;
            p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            return p.ExitCode == 0;
        }
        catch { return false; }
    }
}
