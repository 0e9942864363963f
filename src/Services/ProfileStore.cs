/*
 * Keeps the profile list and the selected guid in memory and persists both, wrapped in StoreDto,
 * as indented JSON in profiles.json under the user's application-data folder. Per-profile raw text
 * is kept separately as raw/<guid>.json. SaveServer and RemoveServer save after each
 * change, and Load must be called to pick up earlier state. File errors are swallowed, so callers
 * never see I/O exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using TelriRel.Models;

namespace TelriRel.Services;

[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
internal class StoreDto
{
    public List<Profile> Profiles { get; set; } = new();
    public string? SelectedGuid { get; set; }
}

// ==========================================================
// Хранилище профилей (ApplicationData\TelriRel\profiles.json).
// ==========================================================
internal class ProfileStore
{
    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelriRel");
    public static string FilePath => Path.Combine(Dir, "profiles.json");
    public static string RawDir => Path.Combine(Dir, "raw");

    public List<Profile> Profiles { get; private set; } = new();
    public string? SelectedGuid { get; set; }

    /// <summary>
    /// A missing file or a null document leaves the current state untouched, while unreadable or
    /// malformed JSON resets to an empty list with no selection.
    /// </summary>
    public void Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            var dto = JsonSerializer.Deserialize<StoreDto>(File.ReadAllText(FilePath));
            if (dto == null) return;
            Profiles = dto.Profiles ?? new List<Profile>();
            SelectedGuid = dto.SelectedGuid;
        }
        catch
        {
            Profiles = new List<Profile>();
            SelectedGuid = null;
        }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            var dto = new StoreDto { Profiles = Profiles, SelectedGuid = SelectedGuid };
            File.WriteAllText(FilePath, JsonSerializer.Serialize(dto,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>
    /// Replaces the profile with editGuid in place, keeping its list position and guid. An empty or
    /// unknown editGuid instead appends config with a fresh guid and the current Unix time in
    /// milliseconds. Returns the guid now stored on config.
    /// </summary>
    public string SaveServer(string editGuid, Profile config)
    {
        var i = Profiles.FindIndex(p => p.Guid == editGuid);
        if (editGuid.Length > 0 && i >= 0)
        {
            config.Guid = editGuid;
            Profiles[i] = config;
        }
        else
        {
            config.Guid = Guid.NewGuid().ToString();
            config.AddedTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Profiles.Add(config);
        }
        Save();
        return config.Guid;
    }

    public void RemoveServer(string guid)
    {
        Profiles.RemoveAll(p => p.Guid == guid);
        RemoveRaw(guid);
        // When the removed profile was selected, the selection moves to the first remaining
        // profile, or to null if the list is now empty.
        if (SelectedGuid == guid)
            SelectedGuid = Profiles.Count > 0 ? Profiles[0].Guid : null;
        Save();
    }

    public string? GetRaw(string guid)
    {
        // An empty guid returns null without touching the disk; read errors also give null.
        if (guid.Length == 0) return null;
        try
        {
            var path = Path.Combine(RawDir, guid + ".json");
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch { return null; }
    }

    public void SetRaw(string guid, string content)
    {
        try
        {
            Directory.CreateDirectory(RawDir);
            File.WriteAllText(Path.Combine(RawDir, guid + ".json"), content);
        }
        catch { }
    }

    public void RemoveRaw(string guid)
    {
        try
        {
            var path = Path.Combine(RawDir, guid + ".json");
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }

    public Profile? GetServerViaRemarks(string remarks)
    {
        if (string.IsNullOrEmpty(remarks)) return null;
        // The match is exact and case-sensitive, and with duplicate remarks the first profile in
        // list order wins.
        return Profiles.FirstOrDefault(p => p.Remarks == remarks);
    }

    public List<string> GetProfileRemarks(HashSet<string>? exclude = null)
    {
        // Passing a set replaces the default exclusion of "CUSTOM" rather than adding to it.
        // Remarks are trimmed, blanks dropped, and duplicates collapsed keeping first-seen order.
        exclude ??= new HashSet<string> { "CUSTOM" };
        return Profiles
            .Where(p => !exclude.Contains(p.ConfigType))
            .Select(p => (p.Remarks ?? "").Trim())
            .Where(r => r.Length > 0)
            .Distinct()
            .ToList();
    }
}
