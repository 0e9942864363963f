/*
 * Keeps a JSON list of subscriptions in the profile directory and refreshes each one by
 * downloading its link, decoding the text into profiles and swapping them into the shared
 * ProfileStore. Every mutator loads the whole list from disk, changes it and saves it back.
 * UpdateAllAsync and UpdateDueAsync call UpdateOneAsync per subscription; it validates the URL,
 * fetches through the local proxy and then directly, and passes the text to ParseBatch. ParseBatch
 * filters the decoded lines and calls CommitBatch, which replaces that subscription's rows in
 * place and moves the selection to the closest new match. The refresh path changes store.Profiles
 * and SelectedGuid in memory without calling store.Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Net;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using TelriRel.Models;

namespace TelriRel.Services;

/// <summary>
/// Subscription management.
/// Stored as subs.json in the profile directory.
/// One transaction per subscription update.
/// </summary>
internal static class HbSubs
{
    /// <summary>
    /// Profiles with an empty SubId are counted under this id by Scope, and RemoveWithDefault
    /// recreates an entry with it when the list becomes empty.
    /// </summary>
    public const string DefaultId        = "__default_subscription__";
    /// <summary>
    /// Floor applied in IsDue: an UpdateInterval of 5 is raised to 15, so the entry waits 900000
    /// ms.
    /// </summary>
    public const long   MinIntervalMinutes = 15;

    /// <summary>
    /// Each subscription adds exactly one to Success, Failed or Skipped, and Configs sums the
    /// parsed profile counts.
    /// </summary>
    public record UpdateResult(int Configs, int Success, int Failed, int Skipped);

    private static string DbPath => Path.Combine(ProfileStore.Dir, "subs.json");

    /// <summary>
    /// Milliseconds since the Unix epoch; LastUpdated and AddedTime use this unit, which IsDue and
    /// FormatTimestamp depend on.
    /// </summary>
    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // ── Persistence ───────────────────────────────────────────────────────

    /// <summary>
    /// Set when subs.json exists but the last Load could not read or parse it; Save then leaves
    /// the file as it is rather than overwriting the stored list with an empty one.
    /// </summary>
    private static bool unreadable;

    public static List<HbSubItem> Load()
    {
        // A missing file, a read error or malformed JSON all yield an empty list instead of an
        // exception.
        try
        {
            unreadable = false;
            if (!File.Exists(DbPath)) return new List<HbSubItem>();
            var json = File.ReadAllText(DbPath);
            // A JSON null literal deserializes to null, hence the fallback.
            return JsonSerializer.Deserialize<List<HbSubItem>>(json) ?? new List<HbSubItem>();
        }
        catch { unreadable = true; return new List<HbSubItem>(); }
    }

    public static void Save(List<HbSubItem> list)
    {
        if (unreadable && File.Exists(DbPath)) { HbLog.Add("sub", "subs.json is unreadable, not overwritten"); return; }
        try
        {
            // Creates the directory on first save; any error is swallowed, so a failed write
            // leaves the previous file and gives no signal.
            Directory.CreateDirectory(ProfileStore.Dir);
            File.WriteAllText(DbPath, JsonSerializer.Serialize(list,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>
    /// One-time pass guarded by a settings flag: turns on AutoUpdate for entries that have a URL,
    /// sets the global update preference and records the flag, so later calls return 0 at once.
    /// </summary>
    public static int EnableAutoUpdateForAllOnce()
    {
        if (HbSettings.GetBool(HbSettings.AutoEnableSubscriptionsMigrated)) return 0;
        var subs = Load();
        var changed = 0;
        foreach (var sub in subs)
        {
            // Entries without a URL, such as the default placeholder, and entries already enabled
            // are left unchanged.
            if (sub.Url.Length == 0 || sub.AutoUpdate) continue;
            sub.AutoUpdate = true;
            changed++;
        }
        if (changed > 0) Save(subs);
        // The preference and flag are set even when nothing changed, so the pass runs only once.
        HbSettings.SetBool(HbSettings.UpdateSubscription, true);
        HbSettings.SetBool(HbSettings.AutoEnableSubscriptionsMigrated, true);
        HbLog.Add("sub", $"enabled auto-update for {changed} existing subscriptions");
        return changed;
    }

    /// <summary>Add a subscription by URL, or return the existing one's id.</summary>
    public static string UpsertByUrl(string url, string remarks)
    {
        // Matching is on the exact URL string. New entries are enabled, auto-update every 1440
        // minutes, and get LastUpdated -1, so IsDue treats them as due immediately.
        var list = Load();
        var existing = list.FirstOrDefault(x => x.Url == url);
        if (existing != null) return existing.Guid;
        var guid = Guid.NewGuid().ToString();
        list.Add(new HbSubItem
        {
            Guid           = guid,
            Remarks        = remarks.Length > 0 ? remarks : url,
            Url            = url,
            Enabled        = true,
            AddedTime      = Now(),
            LastUpdated    = -1,
            AutoUpdate     = true,
            UpdateInterval = 1440,
        });
        Save(list);
        return guid;
    }

    /// <summary>
    /// An unknown guid does nothing; the target is clamped into the list, so with 3 entries toIndex
    /// 7 becomes 2 and -1 becomes 0.
    /// </summary>
    public static void Move(string guid, int toIndex)
    {
        var list = Load();
        var fromIdx = list.FindIndex(x => x.Guid == guid);
        if (fromIdx < 0) return;
        toIndex = Math.Max(0, Math.Min(list.Count - 1, toIndex));
        if (fromIdx == toIndex) return;
        var item = list[fromIdx];
        // Insertion happens after removal, so toIndex is the final position: moving index 0 to 2
        // in [A,B,C] gives [B,C,A].
        list.RemoveAt(fromIdx);
        list.Insert(toIndex, item);
        Save(list);
    }

    /// <summary>
    /// Because Scope maps an empty SubId to DefaultId, removing DefaultId also removes every
    /// profile without a SubId.
    /// </summary>
    public static void RemoveWithDefault(string subId, ProfileStore store)
    {
        var list = Load();
        list.RemoveAll(x => x.Guid == subId);
        Save(list);
        // Also remove the configs that belong to this subscription.
        var configs = store.Profiles.Where(p => Scope(p) == subId).ToList();
        foreach (var config in configs)
        {
            // Clears the selection when it pointed at a removed profile.
            if (store.SelectedGuid == config.Guid) store.SelectedGuid = null;
            store.Profiles.Remove(config);
        }
        store.Save();
        if (Load().Count == 0)
            Save(new List<HbSubItem> { new HbSubItem
                {
                    // The recreated default entry has no URL, so UpdateOneAsync skips it and IsDue
                    // never selects it.
                    Guid = DefaultId,
                    Remarks = "Default",
                    AddedTime = Now(),
                } });
    }

    // ── Fetch + parse ─────────────────────────────────────────────────────

    private static string Scope(Profile p) =>
        string.IsNullOrEmpty(p.SubId) ? DefaultId : p.SubId;

    /// <summary>
    /// Profiles of these three ConfigType values are carried over by CommitBatch instead of being
    /// dropped with the old rows.
    /// </summary>
    private static bool IsGroupType(string t) =>
        t == "CUSTOM" || t == "POLICYGROUP" || t == "PROXYCHAIN";

    /// <summary>
    /// Subscriptions are awaited one after another. UpdateOneAsync sets LastUpdated on these
    /// in-memory items, and only those stamps are written, onto the list as it is on disk by then,
    /// if at least one succeeded.
    /// </summary>
    public static async Task<UpdateResult> UpdateAllAsync(ProfileStore store)
    {
        var subs = Load();
        int cfgs = 0, success = 0, failed = 0, skipped = 0;
        foreach (var sub in subs)
        {
            var r = await UpdateOneAsync(sub, store);
            cfgs += r.Configs; success += r.Success; failed += r.Failed; skipped += r.Skipped;
        }
        if (success > 0) SaveStamps(subs);
        return new UpdateResult(cfgs, success, failed, skipped);
    }

    /// <summary>
    /// Same as UpdateAllAsync, but only for entries that IsDue accepts at one timestamp captured
    /// before the loop.
    /// </summary>
    public static async Task<UpdateResult> UpdateDueAsync(ProfileStore store)
    {
        var subs = Load();
        var now  = Now();
        int cfgs = 0, success = 0, failed = 0, skipped = 0;
        foreach (var sub in subs.Where(x => IsDue(x, now)))
        {
            var r = await UpdateOneAsync(sub, store);
            cfgs += r.Configs; success += r.Success; failed += r.Failed; skipped += r.Skipped;
        }
        if (success > 0) SaveStamps(subs);
        return new UpdateResult(cfgs, success, failed, skipped);
    }

    /// <summary>
    /// Copies LastUpdated from the refreshed items onto a fresh Load, so subscriptions added,
    /// edited or removed while the refresh awaited the network stay as the user left them.
    /// </summary>
    private static void SaveStamps(List<HbSubItem> refreshed)
    {
        var list = Load();
        foreach (var sub in list)
            if (refreshed.FirstOrDefault(x => x.Guid == sub.Guid) is { } r) sub.LastUpdated = r.LastUpdated;
        Save(list);
    }

    private static async Task<UpdateResult> UpdateOneAsync(HbSubItem sub, ProfileStore store)
    {
        try
        {
            // Disabled or incomplete entries count as Skipped; a malformed URL, or a plain-HTTP
            // URL to a host IsValidSubUrl rejects, counts as Failed unless AllowInsecureUrl
            // bypasses the second check.
            if (!sub.Enabled || sub.Guid.Length == 0 || sub.Remarks.Length == 0 || sub.Url.Length == 0)
                return new UpdateResult(0, 0, 0, 1);
            if (!IsValidUrl(sub.Url))
                return new UpdateResult(0, 0, 1, 0);
            if (!sub.AllowInsecureUrl && !IsValidSubUrl(sub.Url))
                return new UpdateResult(0, 0, 1, 0);
            HbLog.Add("sub", $"updating {sub.Remarks}");

            // Try through the local HTTP proxy on 10809 first, then directly.
            var text   = "";
            try
            {
                // An exception or an empty body here falls through to the direct attempt below.
                text = await FetchAsync(sub, 10809, HbSettings.GetSocksUsername(), HbSettings.GetSocksPassword());
            }
            catch (Exception ex)
            {
                HbLog.Add("sub", $"proxy fetch failed: {ex.Message.Split('\n')[0]}");
            }

            // An empty string covers both a failure and an empty response, so a success status
            // with an empty body also triggers the direct retry.
            if (text.Length == 0)
            {
                try
                {
                    text = await FetchAsync(sub, 0, null, null);
                }
                catch (Exception ex)
                {
                    HbLog.Add("sub", $"direct fetch failed: {ex.Message.Split('\n')[0]}");
                }
            }

            if (text.Length == 0)
                return new UpdateResult(0, 0, 1, 0);

            // ParseBatch returns 0 both when nothing parsed and when it threw; LastUpdated then
            // stays unchanged and the entry remains due.
            var cnt = ParseBatch(text, sub.Guid, sub.Filter, store);
            if (cnt > 0)
            {
                // Only a non-empty batch stamps LastUpdated, which is what pushes the next IsDue
                // time out by the interval.
                sub.LastUpdated = Now();
                HbLog.Add("sub", $"updated {sub.Remarks}: {cnt} configs");
                return new UpdateResult(cnt, 1, 0, 0);
            }
            return new UpdateResult(0, 0, 1, 0);
        }
        catch (Exception ex)
        {
            HbLog.Add("sub", $"update failed: {ex.Message.Split('\n')[0]}");
            return new UpdateResult(0, 0, 1, 0);
        }
    }

    /// <summary>
    /// httpPort 0 leaves the handler's proxy settings at their defaults. A new handler and client
    /// are created and disposed per call, and the 15-second timeout surfaces as an exception caught
    /// by UpdateOneAsync.
    /// </summary>
    private static async Task<string> FetchAsync(HbSubItem sub, int httpPort, string? user, string? pass)
    {
        using var handler = new HttpClientHandler();
        if (httpPort > 0)
        {
            handler.Proxy    = new WebProxy($"http://127.0.0.1:{httpPort}");
            handler.UseProxy = true;
        }
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        using var req = new HttpRequestMessage(HttpMethod.Get, sub.Url);
        req.Headers.UserAgent.ParseAdd(string.IsNullOrEmpty(sub.UserAgent) ? "TelriRel-Windows/1.0" : sub.UserAgent);
        foreach (var header in ParseHeaders(sub.RequestHeaders))
        {
            // A header the request collection rejects is dropped, either by TryAdd returning false
            // or by the catch, without affecting the others.
            try { req.Headers.TryAddWithoutValidation(header.Key, header.Value); } catch { }
        }
        // Given to the proxy only on the proxy attempt and only when both values are non-blank;
        // the handler answers the proxy's challenge with them, also for an HTTPS tunnel.
        if (httpPort > 0 && !string.IsNullOrWhiteSpace(user) && !string.IsNullOrWhiteSpace(pass))
        {
            handler.Proxy!.Credentials = new NetworkCredential(user, pass);
        }
        using var resp = await http.SendAsync(req);
        // A non-success status returns "" rather than throwing, so the caller treats it like a
        // failed attempt.
        if (!resp.IsSuccessStatusCode) return "";
        return await resp.Content.ReadAsStringAsync() ?? "";
    }

    /// <summary>
    /// Reads RequestHeaders as a JSON object; string values are taken as-is and other kinds as raw
    /// JSON, so {"X-A":"1","X-B":2} yields X-A=1 and X-B=2. Invalid JSON or a non-object root
    /// yields an empty dictionary, and empty names or values are dropped.
    /// </summary>
    private static Dictionary<string, string> ParseHeaders(string? json)
    {
        var values = new Dictionary<string, string>();
        if (string.IsNullOrWhiteSpace(json)) return values;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return values;
            foreach (var item in doc.RootElement.EnumerateObject())
            {
                var value = item.Value.ValueKind == JsonValueKind.String
                    ? item.Value.GetString() ?? ""
                    : item.Value.GetRawText();
                if (item.Name.Length > 0 && value.Length > 0) values[item.Name] = value;
            }
        }
        catch { }
        return values;
    }

    // ── Base64 batch parser ──
    // Decodes the subscription text, parses all lines through LinkParser,
    // sets SubId on each profile, then replaces old profiles for this subId.

    public static int ParseBatch(string text, string subId, string filter, ProfileStore store)
    {
        try
        {
            // Duplicates are removed after trimming, keeping the first occurrence.
            var lines = SplitLines(text).Distinct().ToList();

            // Detect base64-encoded subscription
            var hasUrlScheme = lines.Any(l => l.Contains("://"));
            if (!hasUrlScheme)
            {
                var decoded = LinkParser.TryB64(string.Concat(lines));
                if (decoded != null)
                    lines = SplitLines(decoded).Distinct().ToList();
            }

            Regex? filterRegex = null;
            if (!string.IsNullOrEmpty(filter))
            {
                // An invalid pattern becomes a never-matching regex, so every profile with
                // non-empty Remarks is dropped. The match is case-sensitive and unanchored: "HK"
                // keeps "HK-01" and "US HK" but not "hk". Profiles with empty Remarks always pass.
                try { filterRegex = new Regex(filter); }
                catch { filterRegex = new Regex("(?!)"); } // matches nothing
            }

            var parsed = new List<Profile>();
            // Lines are walked from last to first and CommitBatch reverses them again, so the
            // stored order follows the subscription text.
            foreach (var line in lines.AsEnumerable().Reverse())
            {
                if (line.StartsWith("v2rayn://", StringComparison.OrdinalIgnoreCase)) continue;
                Profile? p;
                // A line that throws or yields null is skipped on its own, so one bad line does
                // not fail the batch.
                try { p = LinkParser.ParseLine(line); }
                catch { continue; }
                if (p == null) continue;
                if (filterRegex != null && !string.IsNullOrEmpty(p.Remarks) && !filterRegex.IsMatch(p.Remarks))
                    continue;
                p.SubId = subId;
                parsed.Add(p);
            }

            // An empty result leaves the store untouched, so a response with nothing usable does
            // not wipe the old servers.
            if (parsed.Count == 0) return 0;
            CommitBatch(parsed, subId, store);
            return parsed.Count;
        }
        catch (Exception ex)
        {
            HbLog.Add("sub", $"parse batch failed: {ex.Message.Split('\n')[0]}");
            return 0;
        }
    }

    /// <summary>
    /// Splitting on both CR and LF turns CRLF into empty entries, which RemoveEmptyEntries drops;
    /// whitespace-only lines are removed after trimming.
    /// </summary>
    private static List<string> SplitLines(string text) =>
        text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToList();

    /// <summary>
    /// Keep the selected config alive. If its URI/signature changed
    /// between subscription refreshes, follow the best-matching replacement instead
    /// of losing the active server every time the provider changes one field.
    /// </summary>
    private static void CommitBatch(List<Profile> parsed, string subId, ProfileStore store)
    {
        var old = store.Profiles.Where(p => Scope(p) == subId).ToList();
        // The new block goes where the first old row sat, or at the end when there were no old
        // rows.
        var oldOffset = old.Count > 0 ? store.Profiles.IndexOf(old[0]) : store.Profiles.Count;
        var current = store.SelectedGuid;
        // selected is set only when the current selection belongs to this subscription; otherwise
        // FindReplacement returns null for a non-blank selection and leaves it untouched.
        var selected = current is not null && old.Any(p => p.Guid == current)
            ? old.First(p => p.Guid == current)
            : null;

        // Regenerate GUIDs for subscription rows. Stability of the active server
        // is handled by selection lookup, not by reusing rows.
        var ordered = parsed.AsEnumerable().Reverse().ToList();
        // All rows get new GUIDs on every refresh, so an old row's GUID no longer resolves
        // afterwards; only SelectedGuid is carried forward.
        foreach (var profile in ordered)
            profile.Guid = Guid.NewGuid().ToString();

        var replacement = FindReplacement(ordered, current, selected);
        if (replacement is not null) store.SelectedGuid = replacement;

        // Old group rows are captured before removal and keep their GUIDs.
        var previousGroups = old.Where(p => IsGroupType(p.ConfigType)).ToList();
        foreach (var profile in old) store.Profiles.Remove(profile);
        // New rows form one contiguous block from this offset even if the old rows were scattered:
        // old rows at indexes 2 and 5 give a new block starting at index 2.
        var insert = Math.Min(oldOffset, store.Profiles.Count);
        foreach (var profile in ordered) store.Profiles.Insert(insert++, profile);
        // Previous group profiles are kept after the new rows.
        foreach (var profile in previousGroups) store.Profiles.Insert(insert++, profile);
    }

    /// <summary>
    /// With no current selection, the first new profile is chosen. Otherwise matches are tried in
    /// order: name, server, port and password; name alone; server, port and password; server and
    /// port; server alone; and finally the first profile. A renamed server with the same host and
    /// port but a new password is caught by the server-and-port step.
    /// </summary>
    private static string? FindReplacement(
        List<Profile> profiles,
        string? current,
        Profile? selected)
    {
        if (profiles.Count == 0) return null;
        if (string.IsNullOrWhiteSpace(current)) return profiles[0].Guid;
        if (selected is null) return null;
        // The name steps are skipped when the old row had no remarks, since Same never matches
        // blanks.
        if (!string.IsNullOrWhiteSpace(selected.Remarks))
        {
            var exact = profiles.FirstOrDefault(c => Same(c.Remarks, selected.Remarks)
                && Same(c.Server, selected.Server)
                && Same(c.ServerPort, selected.ServerPort)
                && Same(c.Password, selected.Password));
            if (exact is not null) return exact.Guid;
            var byName = profiles.FirstOrDefault(c => Same(c.Remarks, selected.Remarks));
            if (byName is not null) return byName.Guid;
        }
        var byCredentials = profiles.FirstOrDefault(c =>
            Same(c.Server, selected.Server) && Same(c.ServerPort, selected.ServerPort) && Same(c.Password, selected.Password));
        if (byCredentials is not null) return byCredentials.Guid;
        var byEndpoint = profiles.FirstOrDefault(c =>
            Same(c.Server, selected.Server) && Same(c.ServerPort, selected.ServerPort));
        if (byEndpoint is not null) return byEndpoint.Guid;
        var byServer = profiles.FirstOrDefault(c => Same(c.Server, selected.Server));
        return byServer?.Guid ?? profiles[0].Guid;
    }

    /// <summary>
    /// Trimmed, case-insensitive comparison in which a blank or null on either side never matches,
    /// so two empty passwords do not count as equal.
    /// </summary>
    private static bool Same(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
        && a.Trim().Equals(b.Trim(),
            StringComparison.OrdinalIgnoreCase);

    // ── Helpers ───────────────────────────────────────────────────────────

    public static bool IsValidUrl(string? v)
    {
        if (string.IsNullOrEmpty(v)) return false;
        if (Uri.TryCreate(v, UriKind.Absolute, out var uri))
            if (uri.Scheme is "http" or "https") return true;
        if (Uri.TryCreate("https://" + v, UriKind.Absolute, out var u2))
            return u2.Host.Contains('.');
        return false;
    }

    public static bool IsValidSubUrl(string? v)
    {
        // HTTPS is preferred. Plain HTTP is only accepted for local/private hosts.
        if (!Uri.TryCreate(v ?? "", UriKind.Absolute, out var uri)) return false;
        // HTTPS always passes; plain HTTP passes only for the listed loopback names or an IPv4
        // literal that IsPrivate accepts, and any other scheme fails.
        if (uri.Scheme == Uri.UriSchemeHttps) return true;
        if (uri.Scheme != Uri.UriSchemeHttp) return false;
        var host = uri.Host;
        if (host == "localhost" || host == "127.0.0.1" || host == "::1") return true;
        if (!IPAddress.TryParse(host, out var ip)) return false;
        return IsPrivate(ip);
    }

    private static bool IsPrivate(IPAddress ip)
    {
        var b = ip.GetAddressBytes();
        if (b.Length != 4) return false;
        return b[0] == 0 || b[0] == 10 || b[0] == 127 ||
               (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
               (b[0] == 192 && b[1] == 168) ||
               (b[0] == 169 && b[1] == 254) ||
               (b[0] >= 224 && b[0] <= 239);
    }

    public static string FormatTimestamp(long ts)
    {
        // Non-positive values, including the -1 of never-updated entries, show as empty;
        // out-of-range values throw and are caught.
        if (ts <= 0) return "";
        try
        {
            var dto = DateTimeOffset.FromUnixTimeMilliseconds(ts);
            var local = dto.LocalDateTime;
            return local.ToString("yyyy-MM-dd HH:mm");
        }
        catch { return ""; }
    }

    private static bool IsDue(HbSubItem sub, long now)
    {
        // Due when enabled, auto-updating and has a URL, and either never updated or the interval
        // has passed: with interval 1440 and LastUpdated L, it is due from L + 86400000 ms.
        if (!sub.Enabled || !sub.AutoUpdate || sub.Url.Length == 0) return false;
        var intervalMs = Math.Max(MinIntervalMinutes, sub.UpdateInterval) * 60L * 1000L;
        return sub.LastUpdated <= 0 || sub.LastUpdated + intervalMs <= now;
    }

    public static bool AnyDue()
    {
        // Reads the file again on each call.
        var now = Now();
        return Load().Any(sub => IsDue(sub, now));
    }
}
