/*
 * Runs the proxy core executable with a config file, keeps the tail of its output and reports
 * when it exits. A bind error in the output ("address already in use") marks BindFailed and the
 * port it names.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace TelriRel.Services;

internal class XrayRunner : IDisposable
{
    /// <summary>The core's folder beside the app; geo files and wintun.dll sit there too.</summary>
    public static string BinDir => Path.Combine(AppContext.BaseDirectory, "bin");
    public static string ExePath => Path.Combine(BinDir, OperatingSystem.IsWindows() ? "xray.exe" : "xray");

    readonly object gate = new();
    readonly StringBuilder log = new();
    Process? proc;

    public event Action? Exited;
    public bool IsRunning { get { lock (gate) return proc is { HasExited: false }; } }
    public bool BindFailed { get; private set; }
    public int? BindPort { get; private set; }

    /// <summary>Ends cores left running from this app's own folder by an earlier run.</summary>
    public static void KillStale()
    {
        foreach (var p in Process.GetProcessesByName("xray"))
        {
            try
            {
                var path = p.MainModule?.FileName;
                if (path != null && Path.GetFullPath(path) == Path.GetFullPath(ExePath)) { p.Kill(true); p.WaitForExit(2000); }
            }
            catch { }
            finally { p.Dispose(); }
        }
    }

    public void Start(string configPath)
    {
        Stop();
        lock (gate)
        {
            log.Clear();
            BindFailed = false;
            BindPort = null;
            var psi = new ProcessStartInfo(ExePath)
            {
                WorkingDirectory = BinDir, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            psi.ArgumentList.Add("run");
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add(configPath);
            psi.Environment["XRAY_LOCATION_ASSET"] = HbAssets.Dir;
            var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            p.OutputDataReceived += (_, e) => Append(e.Data);
            p.ErrorDataReceived += (_, e) => Append(e.Data);
            p.Exited += (_, _) =>
            {
                // Let the output readers drain before subscribers read LogTail.
                try { p.WaitForExit(); } catch { }
                bool current;
                lock (gate) current = proc == p;
                if (current) Exited?.Invoke();
            };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            proc = p;
        }
    }

    void Append(string? line)
    {
        if (line == null) return;
        lock (gate)
        {
            log.AppendLine(line);
            if (log.Length > 64 * 1024) log.Remove(0, log.Length - 32 * 1024);
            if (line.Contains("address already in use", StringComparison.OrdinalIgnoreCase)
                || line.Contains("Only one usage of each socket address", StringComparison.OrdinalIgnoreCase))
            {
                BindFailed = true;
                var m = Regex.Match(line, @":(\d{1,5})\b");
                if (m.Success) BindPort = int.Parse(m.Groups[1].Value);
            }
        }
    }

    public string LogTail(int n)
    {
        lock (gate)
        {
            var s = log.ToString().Trim();
            return s.Length <= n ? s : s[^n..];
        }
    }

    public void Stop()
    {
        Process? p;
        lock (gate) { p = proc; proc = null; }
        if (p == null) return;
        try { if (!p.HasExited) { p.Kill(true); p.WaitForExit(3000); } } catch { }
        p.Dispose();
    }

    public void Dispose() => Stop();
}
