/*
 * Keeps WebDAV settings as indented JSON in the profile directory, and uploads or downloads files
 * under BaseUrl plus RemoteBasePath, building a new HttpClient with optional Basic auth for each
 * call. Load returns null when the file is missing, unreadable or has an empty BaseUrl, so null
 * means not configured. An upload first sends MKCOL for each path level of the target directory,
 * then PUTs the file as application/zip; a download streams into a .part file and moves it over
 * the destination. Upload and download failures are logged and returned as false rather than
 * thrown.
 */
using System;
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace TelriRel.Services;

/// <summary>WebDAV upload settings (user configures endpoint + credentials).</summary>
internal class HbWebDavConfig
{
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string BaseUrl { get; set; } = "";
    /// <summary>
    /// Slashes are trimmed when URLs are built, so "/" ends up empty and files then go to a
    /// "backups" folder.
    /// </summary>
    public string RemoteBasePath { get; set; } = "/";
    public int TimeoutSeconds { get; set; } = 30;
}

internal static class HbWebDav
{
    private static string CfgPath => Path.Combine(ProfileStore.Dir, "webdav.json");
    public static HbWebDavConfig? Load()
    {
        try
        {
            if (!File.Exists(CfgPath))
                return null;
            var c = JsonSerializer.Deserialize<HbWebDavConfig>(File.ReadAllText(CfgPath));
            // A null deserialization result and an empty BaseUrl both give null.
            return c is { BaseUrl.Length: > 0 } ? c : null;
        }
        catch { return null; }
    }
    public static void Save(HbWebDavConfig c)
    {
        try
        {
            Directory.CreateDirectory(ProfileStore.Dir);
            File.WriteAllText(CfgPath,
                JsonSerializer.Serialize(c, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { HbLog.Add("webdav", "save failed: " + ex.Message.Split('\n')[0]); }
    }
    /// <summary>Upload a local file; creates missing remote dirs (MKCOL, per RFC 4918).</summary>
    public static async Task<bool> UploadAsync(HbWebDavConfig cfg, string localFile, string remoteFileName)
    {
        var remote = BuildRemoteUrl(cfg, remoteFileName);
        try
        {
            using var http = Client(cfg);
            var slash = remote.LastIndexOf('/');
            if (slash > 8)
                await EnsureRemoteDirsAsync(http, cfg, remote.Substring(0, slash));
            // The whole file is held in memory for the PUT.
            var bytes = await File.ReadAllBytesAsync(localFile);
            using var content = new ByteArrayContent(bytes);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            using var resp = await http.PutAsync(remote, content);
            HbLog.Add("webdav", "upload " + remote + " -> " + (int)resp.StatusCode);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            HbLog.Add("webdav", "upload exception: " + ex.Message.Split('\n')[0]);
            return false;
        }
    }
    /// <summary>
    /// Download a remote settings file to a local path; the body goes to a sibling .part file
    /// first, so destFile is replaced only by a complete download.
    /// </summary>
    public static async Task<bool> DownloadAsync(HbWebDavConfig cfg, string remoteFileName, string destFile)
    {
        var remote = BuildRemoteUrl(cfg, remoteFileName);
        var part = destFile + ".part";
        try
        {
            using var http = Client(cfg);
            using var resp = await http.GetAsync(remote, HttpCompletionOption.ResponseHeadersRead);
            if (!resp.IsSuccessStatusCode)
            {
                HbLog.Add("webdav", "download " + remote + " -> " + (int)resp.StatusCode);
                return false;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(destFile)!);
            await using (var input = await resp.Content.ReadAsStreamAsync())
            await using (var fos = File.Create(part)) await input.CopyToAsync(fos);
            // Overwrite is allowed, and the using blocks above have already closed both streams,
            // so the complete file replaces destFile in one move.
            File.Move(part, destFile, true);
            HbLog.Add("webdav", "download ok: " + remote);
            return true;
        }
        catch (Exception ex)
        {
            HbLog.Add("webdav", "download exception: " + ex.Message.Split('\n')[0]);
            // Removes a partly written .part file so the next attempt starts fresh.
            try { File.Delete(part); } catch { }
            return false;
        }
    }
    private static HttpClient Client(HbWebDavConfig cfg)
    {
        // Timeouts under 5 seconds fall back to 30: TimeoutSeconds 3 gives 30 s, 60 gives 60 s.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(cfg.TimeoutSeconds < 5 ? 30 : cfg.TimeoutSeconds) };
        if (!string.IsNullOrEmpty(cfg.Username))
        {
            // A null password concatenates as empty, giving "user:" as the credential string.
            var auth = Convert.ToBase64String(Encoding.UTF8.GetBytes(cfg.Username + ":" + cfg.Password));
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", auth);
        }
        return http;
    }
    private static string BuildRemoteUrl(HbWebDavConfig cfg, string remoteFileName)
    {
        var baseUrl = cfg.BaseUrl.TrimEnd('/');
        var dir = (cfg.RemoteBasePath ?? "").Trim('/');
        if (dir.Length == 0) dir = "backups";
        return baseUrl + "/" + dir + "/" + remoteFileName.TrimStart('/');
    }
    private static async Task EnsureRemoteDirsAsync(HttpClient http, HbWebDavConfig cfg, string dirUrl)
    {
        try
        {
            var uri = new Uri(dirUrl);
            // Segments include BaseUrl's own path, so MKCOL goes to every level from the server
            // root, e.g. /dav then /dav/backups.
            var segs = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var accum = "";
            foreach (var seg in segs)
            {
                accum += "/" + seg;
                var mkUrl = uri.Scheme + "://" + uri.Authority + accum;
                try
                {
                    using var req = new HttpRequestMessage(new HttpMethod("MKCOL"), mkUrl);
                    using var resp = await http.SendAsync(req);
                    var code = (int)resp.StatusCode;
                    // 201 means created, and 405 or 409 are accepted without logging; any other
                    // status is logged but the loop goes on, leaving the PUT to report the
                    // failure.
                    if (code == 201 || code == 405 || code == 409)
                        continue;
                    HbLog.Add("webdav", "MKCOL " + mkUrl + " -> " + code);
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            HbLog.Add("webdav", "MKCOL error: " + ex.Message.Split('\n')[0]);
        }
    }
}
