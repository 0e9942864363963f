/*
 * Keeps the rule data files in the data folder's assets subfolder current. EnsureSeeded copies the
 * copies lying beside the core into that folder. BuildList merges the three built-in entries with
 * user entries saved in assets.json. DownloadAllAsync then fetches each entry's URL into the
 * folder, first through the local HTTP proxy when a port is given and then directly.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace TelriRel.Services;

internal static class HbAssets
{
    /// <summary>
    /// These names are both the file names on disk and the Remarks that BuildList matches saved
    /// entries against.
    /// </summary>
    public const string GeositeDat = "geosite.dat", GeoipDat = "geoip.dat", GeoipOnlyCnPrivateDat = "geoip-only-cn-private.dat";
    public const string GeoipOnlyCnPrivateUrl = "https://raw.githubusercontent.com/Loyalsoldier/geoip/release/geoip-only-cn-private.dat";
    /// <summary>
    /// Each value is the repository path that BuiltinUrl puts into a release download URL; the
    /// third built-in file ignores it and uses the fixed URL above.
    /// </summary>
    public static readonly string[] GeoFilesSources =
        { "Loyalsoldier/v2ray-rules-dat", "runetfreedom/russia-v2ray-rules-dat", "Chocolate4U/Iran-v2ray-rules" };
    private static readonly string[] BuiltIns = { GeositeDat, GeoipDat, GeoipOnlyCnPrivateDat };

    public static string Dir => Path.Combine(ProfileStore.Dir, "assets");
    private static string DbPath => Path.Combine(ProfileStore.Dir, "assets.json");

    public static void EnsureSeeded()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            foreach (var name in BuiltIns) // до первого скачивания берём файлы, лежащие рядом с ядром
            {
                var src = Path.Combine(XrayRunner.BinDir, name);
                var dst = Path.Combine(Dir, name);
                // A file already in the assets folder, such as one downloaded earlier, is never
                // overwritten, so seeding only fills gaps.
                if (File.Exists(src) && !File.Exists(dst))
                {
                    File.Copy(src, dst);
                    HbLog.Add("assets", "seeded " + name);
                }
            }
        }
        catch (Exception ex) { HbLog.Add("assets", "seed failed: " + ex.Message.Split('\n')[0]); }
    }

    public static List<HbAssetEntry> Load()
    {
        try
        {
            // A missing database, unreadable JSON or a literal null all give an empty list, so
            // callers never receive null.
            if (!File.Exists(DbPath)) return new List<HbAssetEntry>();
            return JsonSerializer.Deserialize<List<HbAssetEntry>>(File.ReadAllText(DbPath)) ?? new List<HbAssetEntry>();
        }
        catch { return new List<HbAssetEntry>(); }
    }

    public static void Save(List<HbAssetEntry> list)
    {
        try
        {
            Directory.CreateDirectory(ProfileStore.Dir);
            // Write errors are swallowed, so the caller gets no signal that the list was not
            // stored.
            File.WriteAllText(DbPath, JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>URL встроенного файла с выбранного репозитория.</summary>
    public static string BuiltinUrl(string source, string file) =>
        $"https://github.com/{source}/releases/latest/download/{file}";

    /// <summary>Список для UI: встроенные (с актуальным URL выбранного репо) + пользовательские из БД.</summary>
    public static List<HbAssetEntry> BuildList(string source)
    {
        var saved = Load();
        var list = new List<HbAssetEntry>();
        foreach (var name in BuiltIns)
        {
            // A saved entry with the same name replaces the built-in one, so its URL and flags win
            // over the default for the chosen source.
            if (!saved.Any(x => x.Remarks == name))
                list.Add(new HbAssetEntry { Guid = "builtin:" + name, Remarks = name, Url = BuiltinUrl(source, name), Locked = true });
        }
        list.AddRange(saved);
        // This runs after merging, so even a saved entry for this file ends up with the fixed URL
        // whatever source was chosen; only the returned objects change until Save is called.
        foreach (var x in list) if (x.Remarks == GeoipOnlyCnPrivateDat) x.Url = GeoipOnlyCnPrivateUrl;
        return list;
    }

    public record DownloadResult(int Success, List<string> Failed);

    public static async Task<DownloadResult> DownloadAllAsync(List<HbAssetEntry> snapshot, int httpPort, string? user, string? pass)
    {
        int ok = 0; var failed = new List<string>();
        // With a proxy port, each entry is tried through the proxy and then directly: httpPort
        // 10808 gives attempts on 10808 then 0, while 0 gives a single direct attempt.
        var ports = httpPort != 0 ? new[] { httpPort, 0 } : new[] { 0 };
        foreach (var it in snapshot)
        {
            bool done = false;
            foreach (var port in ports)
                if (await TryDownloadAsync(it, port, user, pass)) { done = true; break; }
            // Success counts entries, not attempts, so an entry that failed through the proxy but
            // succeeded directly counts once.
            if (done) ok++; else failed.Add(it.Remarks);
        }
        return new DownloadResult(ok, failed);
    }

    private static async Task<bool> TryDownloadAsync(HbAssetEntry it, int httpPort, string? user, string? pass)
    {
        // Remarks is used as the file name, and downloading into a sibling _temp file keeps the
        // current file intact until the new one is complete.
        var tmp = Path.Combine(Dir, it.Remarks + "_temp");
        var dst = Path.Combine(Dir, it.Remarks);
        try
        {
            Directory.CreateDirectory(Dir);
            HttpClient http;
            // Port 0 means a direct connection; each attempt builds its own client with a 15
            // second timeout, disposed by the using below.
            if (httpPort == 0) http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            else
            {
                var proxy = new System.Net.WebProxy("http://127.0.0.1:" + httpPort);
                // Credentials are attached only when a user name is given; a null password then
                // becomes empty.
                if (!string.IsNullOrEmpty(user))
                    proxy.Credentials = new System.Net.NetworkCredential(user, pass ?? "");
                http = new HttpClient(new HttpClientHandler { Proxy = proxy, UseProxy = true })
                    { Timeout = TimeSpan.FromSeconds(15) };
            }
            using (http)
            using (var resp = await http.GetAsync(it.Url))
            {
                // A non-success status returns before the temp file is created, so there is
                // nothing to delete.
                if (!resp.IsSuccessStatusCode) return false;
                await using (var input = await resp.Content.ReadAsStreamAsync())
                await using (var fos = File.Create(tmp)) await input.CopyToAsync(fos);
            }
            // The overwriting move swaps the finished file in as the last step.
            File.Move(tmp, dst, true);
            HbLog.Add("assets", "downloaded " + it.Remarks);
            return true;
        }
        catch (Exception ex)
        {
            HbLog.Add("assets", "download failed " + it.Remarks + ": " + ex.Message.Split('\n')[0]);
            // Removing a partly written temp file is best effort, and a failure there is ignored.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            return false;
        }
    }
}
