using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace TelriRel.Services;

/// <summary>
/// Auto-updater:
///   1. Fetch the release JSON (direct, then via the local HTTP proxy on :10809).
///   2. Pick the Windows asset by name.
///   3. Download the archive (same proxy fallback).
///   4. Apply in place and relaunch.
///
/// Only Windows is applied: the downloaded zip is expanded over this app's own directory
/// by a small .bat updater once the running exe has exited, then the new exe is started.
/// On other platforms DownloadAndApplyAsync returns false.
/// </summary>
internal static class HbUpdate
{
    public const string FeedUrl = "https://cloud.telrirel.example/hb-win-latest.json";

    public record Result(bool HasUpdate, string? LatestVersion, string? ReleaseNotes, string? DownloadUrl, bool IsPreRelease);

    public static string CurrentVersion()
    {
        // Read the assembly's own version.
        var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        return v?.ToString(3) ?? "1.0.0";
    }

    /// <summary>
    /// Check the update feed. Tries direct first; falls back to the local HTTP proxy
    /// (127.0.0.1:10809).
    /// </summary>
    public static async Task<Result> CheckAsync(string? feedUrl = null)
    {
        var url = string.IsNullOrEmpty(feedUrl) ? FeedUrl : feedUrl;
        string? body = await GetDirectAsync(url);
        if (string.IsNullOrEmpty(body))
            body = await GetViaProxyAsync(url);

        if (string.IsNullOrEmpty(body))
            throw new InvalidOperationException("Failed to get response");

        string version, notes;
        bool pre;
        string? dl = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var tag = root.TryGetProperty("tag_name", out var t) ? (t.GetString() ?? "") : "";
            version = tag.StartsWith("v") ? tag.Substring(1) : tag;
            notes = root.TryGetProperty("body", out var b) ? (b.GetString() ?? "") : "";
            pre = root.TryGetProperty("prerelease", out var pb) && pb.ValueKind == JsonValueKind.True;
            if (root.TryGetProperty("assets", out var assets) && assets.ValueKind == JsonValueKind.Array)
            {
                foreach (var a in assets.EnumerateArray())
                {
                    var aname = a.TryGetProperty("name", out var an) ? (an.GetString() ?? "") : "";
                    if (aname.Contains("win", StringComparison.OrdinalIgnoreCase))
                    {
                        dl = a.TryGetProperty("browser_download_url", out var dlu) ? dlu.GetString() : null;
                        break;
                    }
                }
            }
        }
        catch { return new Result(false, null, null, null, false); }

        var current = CurrentVersion();
        HbLog.Add("update", "feed version: " + version + " (current: " + current + ")");
        if (version.Length > 0 && CompareVersions(version, current) > 0 && dl != null)
            return new Result(true, version, notes, dl, pre);

        return new Result(false, null, null, null, false);
    }

    // ===== download + progress + apply =====

    /// <summary>True while a download is in progress.</summary>
    public static bool Downloading { get; private set; }
    public static bool TryBeginDownload()
    {
        if (Downloading) return false;
        Downloading = true;
        return true;
    }

    /// <summary>Progress callback (bytesSoFar, total). total may be null when the server
    /// omits Content-Length.</summary>
    public static event Action<long, long?>? DownloadProgress;

    /// <summary>Fires when the download ends.</summary>
    public static event Action? DownloadFinished;

    public static void ReportProgress(long done, long? total)
    {
        try { DownloadProgress?.Invoke(done, total); } catch { }
    }

    public static void EndDownload()
    {
        Downloading = false;
        try { DownloadFinished?.Invoke(); } catch { }
    }

    /// <summary>
    /// Downloads the release archive and stages an apply, then returns true.
    ///
    /// The zip is saved to a temp dir, and a .bat updater is launched which (a) waits for
    /// this app to exit, (b) expands the archive over the app's own directory
    /// (AppContext.BaseDirectory), (c) relaunches the exe, (d) deletes the zip and itself.
    ///
    /// On non-Windows platforms this method returns false.
    /// </summary>
    public static async Task<bool> DownloadAndApplyAsync(string url, Action<long, long?> progress)
    {
        if (!OperatingSystem.IsWindows())
            return false;

        var dir = Path.Combine(Path.GetTempPath(), "TelriRel_update");
        Directory.CreateDirectory(dir);
        var file = "update.zip";
        try
        {
            var name = Path.GetFileName(new Uri(url).AbsolutePath);
            if (name.Length > 0) file = name;
        }
        catch { }
        var zip = Path.Combine(dir, file);
        try { if (File.Exists(zip)) File.Delete(zip); } catch { }

        // Download: direct first, then via the local HTTP proxy
        if (!await DownloadFileAsync(url, zip, null, progress))
        {
            var proxy = new WebProxy("http://127.0.0.1:" + 10809);
            if (!await DownloadFileAsync(url, zip, proxy, progress))
                return false;
        }

        // Launch the in-place updater. It waits for this exe to exit, then expands the
        // archive over our own directory and relaunches the app. We launch it hidden.
        string exe = "TelriRel.exe";
        try
        {
            var procExe = Path.GetFileName(Environment.ProcessPath);
            if (!string.IsNullOrEmpty(procExe)) exe = procExe;
        }
        catch { }

        var updater = Path.Combine(dir, "hb_update.bat");
        File.WriteAllText(updater, UpdaterScript(exe));

        HbLog.Add("update", "downloaded " + file + ", launching updater");

        var psi = new ProcessStartInfo(updater, "\"" + AppContext.BaseDirectory + "\" \"" + zip + "\" \"" + exe + "\"")
        {
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = dir,
        };
        Process.Start(psi);

        return true;
    }

    private static async Task<bool> DownloadFileAsync(string url, string dest, IWebProxy? proxy, Action<long, long?>? progress)
    {
        try
        {
            var handler = new HttpClientHandler();
            if (proxy != null) { handler.Proxy = proxy; handler.UseProxy = true; }
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10) };
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            if (!resp.IsSuccessStatusCode) return false;
            var total = resp.Content.Headers.ContentLength;
            using var src = await resp.Content.ReadAsStreamAsync();
            using var dst = File.Create(dest);
            var buf = new byte[81920];
            long done = 0;
            int n;
            while ((n = await src.ReadAsync(buf)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n));
                done += n;
                try { progress?.Invoke(done, total); } catch { }
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Generates the .bat updater body: wait for the running exe to exit, expand the
    /// archive over our directory, relaunch the exe, then delete the zip and itself.
    /// </summary>
    private static string UpdaterScript(string exe) =>
        "@echo off\r\n" +
        "setlocal\r\n" +
        "set APPDIR=%~1\r\n" +
        "set ZIP=%~2\r\n" +
        "set EXE=%~3\r\n" +
        ":wait\r\n" +
        "tasklist /FI \"IMAGENAME eq " + exe + "\" 2>nul | find /I \"" + exe + "\" >nul\r\n" +
        "if not errorlevel 1 (timeout /t 1 /nobreak >nul & goto wait)\r\n" +
        // Expand the archive over the app directory; the paths reach PowerShell through the
        // variables set above, so a quote in them stays part of the path.
        "powershell -NoProfile -ExecutionPolicy Bypass -Command \"Expand-Archive -LiteralPath $env:ZIP -DestinationPath $env:APPDIR -Force\"\r\n" +
        "start \"\" \"%APPDIR%\\%EXE%\"\r\n" +
        "del \"%ZIP%\" >nul 2>&1\r\n" +
        "del \"%~f0\" >nul 2>&1\r\n";

    private static int CompareVersions(string a, string b)
    {
        var pa = a.Split('.');
        var pb = b.Split('.');
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            int va = i < pa.Length && int.TryParse(pa[i], out var x) ? x : 0;
            int vb = i < pb.Length && int.TryParse(pb[i], out var y) ? y : 0;
            if (va != vb) return va - vb;
        }
        return 0;
    }

    private static async Task<string?> GetDirectAsync(string url)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            using var resp = await http.GetAsync(url);
            return resp.IsSuccessStatusCode ? await resp.Content.ReadAsStringAsync() : null;
        }
        catch { return null; }
    }

    private static async Task<string?> GetViaProxyAsync(string url)
    {
        try
        {
            var handler = new HttpClientHandler { Proxy = new WebProxy("http://127.0.0.1:" + 10809), UseProxy = true };
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
            using var resp = await http.GetAsync(url);
            return resp.IsSuccessStatusCode ? await resp.Content.ReadAsStringAsync() : null;
        }
        catch { return null; }
    }
}
