/*
 * Keeps the ordered list of routing rules in routing.json under the profile directory and offers
 * whole-list edits on it. Every edit loads the full list, changes it in memory and writes all of
 * it back through Save. List position is the only ordering, and indexes are positions in the list
 * as it was loaded. When the file is missing, Load seeds it from the first built-in preset. Resets
 * from a preset or a JSON string keep rules marked Locked ahead of the new ones, and
 * DomainRulesForDns turns enabled rules that have domains into domain/tag pairs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TelriRel.Services;

/// <summary>
/// Хранилище правил маршрутизации — аналог Hiddify dbHelper.getRouting()/changePosition.
/// У нас — JSON-файл в AppData; пресеты из Assets/routing/.
/// Порядок списка = порядок правил в routing-настройках Xray.
/// </summary>
internal static class HbRouting
{
    public const string TagProxy = "proxy";
    public const string TagDirect = "direct";
    public const string TagBlocked = "block";
    public const string TagDns = "dns-module";
    public const string TagDomesticDns = "domestic-dns";

    /// <summary>
    /// Only these three tags count as built-in for IsBuiltinTag; the two DNS tags above are not in
    /// it.
    /// </summary>
    private static readonly string[] BuiltinTags = { TagProxy, TagDirect, TagBlocked };

    /// <summary>Стратегии домена (domainStrategy): <c>AsIs</c>, <c>IPIfNonMatch</c>, <c>IPOnDemand</c>.</summary>
    public static readonly string[] DomainStrategies =
        { "AsIs", "IPIfNonMatch", "IPOnDemand" };

    /// <summary>Пресеты: имя файла в Assets/routing/ и ключ строки с названием.</summary>
    public static readonly (string File, string TitleKey)[] Presets =
    {
        ("custom_routing_white_russia", "routing_preset_russia_whitelist"),
        ("custom_routing_white", "routing_preset_china_whitelist"),
        ("custom_routing_black", "routing_preset_china_blacklist"),
        ("custom_routing_global", "routing_preset_global"),
        ("custom_routing_white_iran", "routing_preset_iran_whitelist"),
    };

    /// <summary>
    /// Computed on each access, so it always reflects the current ProfileStore.Dir.
    /// </summary>
    private static string DbPath => Path.Combine(ProfileStore.Dir, "routing.json");

    /// <summary>
    /// A fresh options object per call; names are written in camelCase, and reading ignores
    /// property-name case, so "outboundTag" and "OutboundTag" both bind.
    /// </summary>
    private static JsonSerializerOptions JsonOptions() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>Засеять routing.json пресетом «Россия» при первом запуске: движок сегментации
    /// работает только по правилам из routing.json.</summary>
    public static void EnsureSeeded()
    {
        // A missing or empty preset throws from ResetFromPreset; only the first line of the
        // message is logged here, and routing.json stays absent.
        try
        {
            if (!File.Exists(DbPath))
            {
                ResetFromPreset(Presets[0].File);
            }
        }
        catch (Exception ex)
        {
            HbLog.Add("routing", "seed failed: " + ex.Message.Split('\n')[0]);
        }
    }

    /// <summary>Загрузить правила; если routing.json ещё нет — сначала засеять его пресетом.</summary>
    public static List<HbRulesetItem> Load()
    {
        if (!File.Exists(DbPath))
        {
            // If seeding fails, the file is still absent and LoadRaw below returns an empty list.
            EnsureSeeded();
        }

        return LoadRaw();
    }

    /// <summary>
    /// Set when routing.json exists but the last LoadRaw could not read or parse it; Save then
    /// leaves the file as it is, so an edit or reset does not replace the stored rules.
    /// </summary>
    private static bool unreadable;

    public static List<HbRulesetItem> LoadRaw()
    {
        // A missing file, a JSON null, or any read or parse error all yield an empty list; a read
        // or parse error also marks the file unreadable for Save.
        try
        {
            unreadable = false;
            if (!File.Exists(DbPath))
            {
                return new List<HbRulesetItem>();
            }

            return JsonSerializer.Deserialize<List<HbRulesetItem>>(File.ReadAllText(DbPath), JsonOptions())
                   ?? new List<HbRulesetItem>();
        }
        catch
        {
            unreadable = true;
            return new List<HbRulesetItem>();
        }
    }

    public static void Save(List<HbRulesetItem> list)
    {
        if (unreadable && File.Exists(DbPath)) { HbLog.Add("routing", "routing.json is unreadable, not overwritten"); return; }
        // The directory is created first for a fresh install; a failed write is logged, and the
        // change is lost.
        try
        {
            Directory.CreateDirectory(ProfileStore.Dir);
            File.WriteAllText(DbPath, JsonSerializer.Serialize(list, JsonOptions()));
        }
        catch (Exception ex)
        {
            HbLog.Add("routing", "save failed: " + ex.Message.Split('\n')[0]);
        }
    }

    public static HbRulesetItem? Get(int index)
    {
        if (index < 0) return null;
        // The whole file is read on each call; index is a position in that freshly loaded list.
        var list = Load();
        return index < list.Count ? list[index] : null;
    }

    public static void SaveAt(int index, HbRulesetItem item)
    {
        var list = Load();
        // Any index outside the list, such as -1, means a new rule; it is inserted at position 0,
        // so it comes first in rule order.
        if (index < 0 || index >= list.Count)
        {
            list.Insert(0, item);                       // создание нового правила — в начало списка
        }
        else
        {
            list[index] = item;
        }

        Save(list);
    }

    public static void RemoveAt(int index)
    {
        if (index < 0) return;
        var list = Load();
        if (index >= list.Count) return;
        list.RemoveAt(index);
        Save(list);
    }

    /// <summary>Перемещение правила вверх/вниз (changePosition).</summary>
    public static void Move(int from, int to)
    {
        var list = Load();
        if (from < 0 || from >= list.Count) return;
        // The target is clamped into range: with 3 rules, Move(0, 10) sets to to 2 and the first
        // rule moves to the end. A from out of range does nothing.
        to = Math.Max(0, Math.Min(list.Count - 1, to));
        if (from == to) return;
        var item = list[from];
        // Removing first shifts later items left, and Insert at the clamped index then puts the
        // item exactly at to: moving 2 to 0 in [a,b,c] gives [c,a,b].
        list.RemoveAt(from);
        list.Insert(to, item);
        Save(list);
    }

    /// <summary>Перечитать список с диска, подставив новый GUID правилам с пустым Id.</summary>
    public static List<HbRulesetItem> Reload()
    {
        var list = Load();
        var touched = false;
        foreach (var r in list)
        {
            if (r.Id.Length == 0)
            {
                r.Id = Guid.NewGuid().ToString();
                touched = true;
            }
        }

        // Save runs only when at least one rule got a new id, so a plain reload does not rewrite
        // the file.
        if (touched) Save(list);
        return list;
    }

    /// <summary>Встроенный тег? (нижний список «Действия с трафиком» не редактируется/не удаляется).</summary>
    public static bool IsBuiltinTag(string? tag)
        => tag != null && BuiltinTags.Contains(tag);

    /// <summary>Заменить все не-Locked правила правилами из JSON-строки <paramref name="json"/>.</summary>
    public static bool ResetFromJson(string? json)
    {
        if (string.IsNullOrEmpty(json)) return false;
        try
        {
            var incoming = JsonSerializer.Deserialize<List<HbRulesetItem>>(json, JsonOptions());
            // An empty array is rejected as well as null, so a reset never leaves only the locked
            // rules.
            if (incoming == null || incoming.Count == 0) return false;
            ResetCommon(incoming);
            return true;
        }
        catch (Exception ex)
        {
            HbLog.Add("routing", "reset failed: " + ex.Message.Split('\n')[0]);
            return false;
        }
    }

    /// <summary>Заменить все не-Locked правила пресетом по имени файла из Assets/routing/.</summary>
    public static void ResetFromPreset(string fileName)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "routing", fileName);
        var list = JsonSerializer.Deserialize<List<HbRulesetItem>>(File.ReadAllText(path), JsonOptions());
        if (list == null || list.Count == 0) throw new InvalidOperationException("empty preset " + fileName);
        ResetCommon(list);
    }

    private static void ResetCommon(List<HbRulesetItem> incoming)
    {
        // Reads the current file without seeding. Only rules with Locked equal to true survive, in
        // their old order and ahead of the incoming ones: locked [L1] plus incoming [A,B] gives
        // [L1,A,B].
        var locked = LoadRaw().Where(r => r.Locked == true).ToList();
        locked.AddRange(incoming);
        Save(locked);
    }

    /// <summary>Полный JSON правил.</summary>
    public static string ExportJson() => JsonSerializer.Serialize(Load(), JsonOptions());

    /// <summary>Включённые доменные правила с тегом направления (direct/block, иначе proxy).</summary>
    public static List<DomainRule> DomainRulesForDns(List<HbRulesetItem> rulesets) =>
        rulesets
            .Where(r => r.Enabled && r.Domain != null && r.Domain.Count > 0)
            .Select(r => new DomainRule(r.Domain!, r.OutboundTag == TagDirect ? TagDirect
                                                   : r.OutboundTag == TagBlocked ? TagBlocked : TagProxy))
            .ToList();

    /// <summary>Доменное правило: список доменов и тег направления.</summary>
    public record DomainRule(List<string> Domain, string OutboundTag);
}
