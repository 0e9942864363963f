/*
 * Test support: an own settings folder for the whole test process, the headless Avalonia app,
 * the app started as its own process for the command line, and a local HTTP server for tests/data.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using TelriRel.Services;

[assembly: AvaloniaTestApplication(typeof(TelriRel.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelriRel.Tests;

public static class TestApp
{
    [ModuleInitializer]
    internal static void UseOwnSettings() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("telrirel-tests").FullName);

    /// <summary>Empties the settings folder of this process and drops the cached settings.</summary>
    public static void ResetSettings()
    {
        if (Directory.Exists(ProfileStore.Dir)) Directory.Delete(ProfileStore.Dir, true);
        HbSettings.Reload();
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>Runs TelriRel.dll with a fresh settings folder (or the one given) and collects its output.</summary>
public sealed class Cli
{
    public string Config { get; } = Directory.CreateTempSubdirectory("telrirel-cli").FullName;

    public (int Code, string Out, string Err) Run(params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TelriRel.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["XDG_CONFIG_HOME"] = Config;
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output, err.Result);
    }
}

/// <summary>python3 -m http.server on a free port, serving tests/data.</summary>
public sealed class LocalHttp : IDisposable
{
    readonly Process server;
    public int Port { get; } = FreePort();
    public string Url(string file) => $"http://127.0.0.1:{Port}/{file}";

    public LocalHttp()
    {
        server = Start("python3", Path.Combine(AppContext.BaseDirectory, "data"), null,
            "-m", "http.server", Port.ToString(), "--bind", "127.0.0.1");
        WaitForPort(Port);
    }

    public static Process Start(string exe, string dir, Dictionary<string, string>? env, params string[] args)
    {
        var psi = new ProcessStartInfo(exe) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var (k, v) in env ?? []) psi.Environment[k] = v;
        var p = Process.Start(psi)!;
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static void WaitForPort(int port)
    {
        for (int i = 0; i < 100; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new TimeoutException("nothing listens on " + port);
    }

    public void Dispose() { server.Kill(true); server.Dispose(); }
}
