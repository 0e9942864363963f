/*
 * Packs the data folder's JSON files into a ZIP and restores them from one. BackupToTemp copies
 * whichever of the five files exist into a unique temp folder and zips its contents flat.
 * RestoreFromZip extracts into another unique temp folder, checks each file separately and copies
 * back only those that pass.
 */
using System.IO.Compression;
using System.Text.Json;

namespace TelriRel.Services;

/// <summary>Бэкап TelriRel: ZIP с json-файлами папки данных
/// (восстановление — распаковать поверх папки, как у v2rayN).</summary>
internal static class HbBackup
{
    public const string WebdavDir = "backups";
    public const string WebdavFileName = "backup_ng.zip";
    private static readonly string[] DataFiles =
        { "profiles.json", "settings.json", "assets.json", "subs.json", "routing.json" };

    /// <summary>
    /// Uses local time to the second, so two backups made within one second get the same name.
    /// </summary>
    public static string BackupFileName() => "TelriRel_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + ".zip";

    public static string? BackupToTemp()
    {
        var staging = Path.Combine(Path.GetTempPath(), "hb-backup-" + Guid.NewGuid().ToString("N"));
        // The ZIP sits beside the staging folder, not inside it, so the delete in the finally
        // block leaves it for the caller to move or remove.
        var zip = staging + ".zip";
        try
        {
            Directory.CreateDirectory(staging);
            int n = 0;
            foreach (var f in DataFiles)
            {
                var src = Path.Combine(ProfileStore.Dir, f);
                if (!File.Exists(src)) continue;
                File.Copy(src, Path.Combine(staging, f));
                n++;
            }
            // Returning null here still runs the finally block, so the empty staging folder is
            // removed.
            if (n == 0) return null; // копировать нечего
            if (File.Exists(zip)) File.Delete(zip);
            // Passing false for the base directory puts the files at the ZIP root, which is where
            // RestoreFromZip looks for them.
            ZipFile.CreateFromDirectory(staging, zip, CompressionLevel.Fastest, false);
            return zip;
        }
        catch { return null; }
        finally { try { Directory.Delete(staging, true); } catch { } }
    }

    public static bool RestoreFromZip(string zipPath)
    {
        var staging = Path.Combine(Path.GetTempPath(), "hb-restore-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(staging);
            // Entries whose names are not among the five known files are extracted but never
            // copied out.
            ZipFile.ExtractToDirectory(zipPath, staging, true);
            // минимальная проверка: profiles.json с массивом Profiles
            var pf = Path.Combine(staging, "profiles.json");
            var sf = Path.Combine(staging, "settings.json");
            var af = Path.Combine(staging, "assets.json");
            var bf = Path.Combine(staging, "subs.json");
            var rf = Path.Combine(staging, "routing.json");
            bool validProfiles = File.Exists(pf) && ValidProfiles(pf);
            bool validSettings = File.Exists(sf) && ValidJson(sf);
            bool validAssets = File.Exists(af) && ValidJson(af);
            bool validSubs = File.Exists(bf) && ValidJson(bf);
            bool validRouting = File.Exists(rf) && ValidJson(rf);
            // Files are judged one by one: a ZIP whose profiles.json lacks a Profiles array but
            // whose settings.json parses restores settings only and returns true.
            if (!validProfiles && !validSettings && !validAssets && !validSubs && !validRouting) return false;

            Directory.CreateDirectory(ProfileStore.Dir);
            // Each valid file overwrites its current copy, while files that are absent or invalid
            // in the ZIP leave the current ones untouched.
            if (validProfiles) File.Copy(pf, Path.Combine(ProfileStore.Dir, "profiles.json"), true);
            if (validSettings) File.Copy(sf, Path.Combine(ProfileStore.Dir, "settings.json"), true);
            if (validAssets) File.Copy(af, Path.Combine(ProfileStore.Dir, "assets.json"), true);
            if (validSubs) File.Copy(bf, Path.Combine(ProfileStore.Dir, "subs.json"), true);
            if (validRouting) File.Copy(rf, Path.Combine(ProfileStore.Dir, "routing.json"), true);
            return true;
        }
        catch { return false; }
        finally { try { Directory.Delete(staging, true); } catch { } }
    }

    private static bool ValidProfiles(string path)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("Profiles", out var p)
                   && p.ValueKind == JsonValueKind.Array;
        }
        catch { return false; }
    }

    /// <summary>
    /// Any parseable JSON passes, including an empty object or a bare number; only profiles.json
    /// gets a shape check.
    /// </summary>
    private static bool ValidJson(string path)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return true;
        }
        catch { return false; }
    }

    /// <summary>Очистка содержимого профилей: TelriRel сам не хранит файловые ссылки — всегда returns 0.</summary>
    public static int CleanupProfileStorage() => 0;
}
