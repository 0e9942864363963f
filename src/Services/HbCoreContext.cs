/*
 * Turns a stored profile into the list of outbounds used to configure the proxy core. Build and
 * BuildForProfile first resolve the primary profile into the main "proxy" outbound. They then add
 * one outbound per non-builtin tag named by an enabled routing rule. Last come fallback outbounds
 * named by observatory-based policy groups. A profile resolves to a policy group's filtered
 * members, a proxy chain's listed servers, or the profile with its subscription's neighbour
 * profiles. Balancer type codes from a policy group are also mapped here to strategy names and
 * observatory needs.
 */
using System.Text.RegularExpressions;
using TelriRel.Models;

namespace TelriRel.Services;

internal class HbCoreContext
{
    /// <summary>
    /// Guid of the profile the context was built for; the public BuildForProfile overload fills it
    /// from the primary's own Guid.
    /// </summary>
    public string Guid = "";
    /// <summary>
    /// Set only when the primary is CUSTOM, in which case Resolved stays empty and nothing else is
    /// resolved.
    /// </summary>
    public bool IsCustom;
    /// <summary>
    /// The main "proxy" outbound is always first, followed by routing-rule outbounds and then
    /// policy-group fallbacks.
    /// </summary>
    public List<HbResolvedOutbound> Resolved = new();

    /// <summary>
    /// Returns null when no profile has this guid. Unlike the public BuildForProfile, a CUSTOM
    /// primary still yields a context, flagged IsCustom.
    /// </summary>
    public static HbCoreContext? Build(ProfileStore store, string guid)
    {
        var primary = store.Profiles.FirstOrDefault(p => p.Guid == guid);
        if (primary is null) return null;
        if (primary.ConfigType == "CUSTOM") return new HbCoreContext { IsCustom = true, Guid = guid };
        return BuildForProfile(store, primary, guid);
    }

    /// <summary>
    /// Builds a core context for an arbitrary primary profile (not necessarily the selected server).
    /// Returns null for CUSTOM primaries.
    /// </summary>
    public static HbCoreContext? BuildForProfile(ProfileStore store, Profile primary)
    {
        if (primary.ConfigType == "CUSTOM") return null;
        return BuildForProfile(store, primary, primary.Guid);
    }

    /// <summary>
    /// ResolveOutbound returns null only for CUSTOM profiles, which both callers already exclude.
    /// Failures in routing or fallback resolution only drop those outbounds and log them; they
    /// never fail the whole context.
    /// </summary>
    private static HbCoreContext? BuildForProfile(ProfileStore store, Profile primary, string guid)
    {
        var main = ResolveOutbound(store, "proxy", primary);
        if (main is null) { HbLog.Add("core", $"Failed to resolve main outbound for '{primary.Remarks}'"); return null; }

        var result = new List<HbResolvedOutbound> { main };
        result.AddRange(ResolveRoutingOutbounds(store));
        // Receives the main and routing outbounds built so far so it can skip fallback tags that
        // are already in use.
        result.AddRange(ResolveFallbackOutbounds(store, result));
        return new HbCoreContext { Guid = guid, Resolved = result };
    }

    /// <summary>
    /// POLICYGROUP is typed PolicyGroup whatever its member count. Chains and plain profiles become
    /// ProxyChain with two or more resolved profiles, otherwise Normal. For example, a chain "A, B"
    /// with both valid gives ProxyChain [B, A], and with only A valid gives Normal [A].
    /// </summary>
    private static HbResolvedOutbound? ResolveOutbound(ProfileStore store, string tag, Profile profile)
    {
        if (profile.ConfigType == "CUSTOM") return null;
        List<Profile> profiles;
        HbResolvedType type;
        if (profile.ConfigType == "POLICYGROUP") { profiles = ResolvePolicyGroupProfiles(store, profile); type = HbResolvedType.PolicyGroup; }
        else if (profile.ConfigType == "PROXYCHAIN") { profiles = ResolveProxyChainProfiles(store, profile); type = profiles.Count > 1 ? HbResolvedType.ProxyChain : HbResolvedType.Normal; }
        else { profiles = ResolveChainFromGroup(store, profile); type = profiles.Count > 1 ? HbResolvedType.ProxyChain : HbResolvedType.Normal; }
        return new HbResolvedOutbound { Tag = tag, Profile = profile, ResolvedProfiles = profiles, Type = type };
    }

    /// <summary>
    /// Each distinct tag is matched to a profile by remarks. Unknown tags, CUSTOM profiles and
    /// empty results are logged and skipped. A failure on one tag drops only that tag, while a
    /// failure in HbRouting.Load returns whatever was collected.
    /// </summary>
    private static List<HbResolvedOutbound> ResolveRoutingOutbounds(ProfileStore store)
    {
        var result = new List<HbResolvedOutbound>();
        var seen = new HashSet<string>();
        try
        {
            var tags = HbRouting.Load().Where(r => r.Enabled)
                .Select(r => (r.OutboundTag ?? "").Trim())
                .Where(t => t.Length > 0 && !HbRouting.IsBuiltinTag(t)).Distinct();
            foreach (var tag in tags)
            {
                if (!seen.Add(tag)) continue;
                try
                {
                    var profile = store.GetServerViaRemarks(tag);
                    if (profile is null) { HbLog.Add("routing", $"tag '{tag}' has no matching profile — will fall back to proxy"); continue; }
                    var resolved = ResolveOutbound(store, tag, profile);
                    if (resolved is null) { HbLog.Add("routing", $"Cannot use CUSTOM profile as routing outbound for tag '{tag}', skipping"); continue; }
                    if (resolved.ResolvedProfiles.Count == 0) { HbLog.Add("routing", $"Routing outbound '{tag}' resolved to empty list, skipping"); continue; }
                    result.Add(resolved);
                }
                catch (Exception ex)
                { HbLog.Add("routing", $"tag '{tag}' failed: {ex.Message.Split('\n')[0]}"); }
            }
        }
        catch (Exception ex)
        { HbLog.Add("routing", $"resolve failed: {ex.Message.Split('\n')[0]}"); }
        return result;
    }

    /// <summary>
    /// Members are narrowed by subscription id when one is set, then by the remarks filter. Each
    /// member must also have a server that parses as an IP or host name and a type that is not
    /// complex. The result can be empty, and routing resolution drops such outbounds.
    /// </summary>
    private static List<Profile> ResolvePolicyGroupProfiles(ProfileStore store, Profile config)
    {
        try
        {
            IEnumerable<Profile> source = store.Profiles;
            var subId = config.PolicyGroupSubscriptionId ?? "";
            if (subId.Length > 0) source = source.Where(p => (p.SubId ?? "") == subId);
            var filter = config.PolicyGroupFilter ?? "";
            if (filter.Length > 0)
            {
                // A filter that is not a valid pattern, such as "[HK", makes the Regex constructor
                // throw, so it falls back to a plain substring match on remarks.
                Regex? re; try { re = new Regex(filter); } catch { re = null; }
                source = re is not null ? source.Where(p => re.IsMatch(p.Remarks ?? "")) : source.Where(p => (p.Remarks ?? "").Contains(filter));
            }
            return source.Where(p => (p.Server ?? "").Length > 0)
                         .Where(p => IsIpOrDomain(p.Server))
                         .Where(p => !HbServerUtil.IsComplexType(p.ConfigType))
                         .ToList();
        }
        catch (Exception ex)
        { HbLog.Add("core", $"group resolve failed for '{config.Remarks}': {ex.Message.Split('\n')[0]}"); return new List<Profile> { config }; }
    }

    /// <summary>
    /// The field is a comma-separated list of remarks. Unknown or invalid entries are dropped
    /// silently, and the survivors are reversed, so "A, B, C" yields [C, B, A]. A blank field
    /// yields the profile alone, but a list with no valid entry yields an empty list.
    /// </summary>
    private static List<Profile> ResolveProxyChainProfiles(ProfileStore store, Profile config)
    {
        if (string.IsNullOrWhiteSpace(config.ProxyChainProfiles)) return new List<Profile> { config };
        try
        {
            var list = config.ProxyChainProfiles.Split(',')
                .Select(r => store.GetServerViaRemarks(r.Trim()))
                .Where(p => p is not null)
                .Where(p => (p!.Server ?? "").Length > 0 && IsIpOrDomain(p.Server) && !HbServerUtil.IsComplexType(p.ConfigType))
                .Select(p => p!).ToList();
            list.Reverse();
            return list;
        }
        catch (Exception ex)
        { HbLog.Add("core", $"chain resolve failed for '{config.Remarks}': {ex.Message.Split('\n')[0]}"); return new List<Profile> { config }; }
    }

    /// <summary>A plain group profile acts as its own chain: config + optional neighbour profiles.</summary>
    private static List<Profile> ResolveChainFromGroup(ProfileStore store, Profile config)
    {
        // Without a subscription, or if the subscription is not found, the profile stands alone.
        // Otherwise the order is [next, profile, prev], with missing neighbours omitted.
        if (string.IsNullOrEmpty(config.SubId)) return new List<Profile> { config };
        try
        {
            var sub = HbSubs.Load().FirstOrDefault(s => s.Guid == config.SubId);
            if (sub is null) return new List<Profile> { config };
            var list = new List<Profile>();
            var next = store.GetServerViaRemarks(sub.NextProfile);
            if (next is not null) list.Add(next);
            list.Add(config);
            var prev = store.GetServerViaRemarks(sub.PrevProfile);
            if (prev is not null) list.Add(prev);
            return list;
        }
        catch (Exception ex)
        { HbLog.Add("core", $"group chain resolve failed for '{config.Remarks}': {ex.Message.Split('\n')[0]}"); return new List<Profile> { config }; }
    }

    /// <summary>
    /// Extra fallback outbounds for policy groups whose balancer supports observatory.
    /// Tags that are already resolved are skipped so outbound tags stay unique.
    /// </summary>
    private static List<HbResolvedOutbound> ResolveFallbackOutbounds(ProfileStore store, List<HbResolvedOutbound> resolved)
    {
        // Only policy-group outbounds whose balancer supports observatory are considered. Their
        // fallback tag must be a non-builtin remarks name that is not used by any outbound yet.
        // Targets that are CUSTOM or POLICYGROUP are skipped.
        var result = new List<HbResolvedOutbound>();
        var seen = new HashSet<string>();
        foreach (var r in resolved.Where(r => r.Type == HbResolvedType.PolicyGroup))
        {
            if (!BalancerSupportsObservatory(r.Profile.PolicyGroupType)) continue;
            // Compares with false explicitly, so a null setting counts as testing enabled.
            if (r.Profile.PolicyGroupTestOutbounds == false) continue;
            var tag = r.Profile.PolicyGroupFallbackTag;
            if (string.IsNullOrEmpty(tag) || HbRouting.IsBuiltinTag(tag)) continue;
            if (resolved.Any(x => x.Tag == tag)) continue;
            if (!seen.Add(tag)) continue;
            var fallback = store.GetServerViaRemarks(tag);
            if (fallback is null || fallback.ConfigType is "CUSTOM" or "POLICYGROUP") continue;
            var ob = ResolveOutbound(store, tag, fallback);
            if (ob is not null) result.Add(ob);
        }
        return result;
    }

    /// <summary>
    /// True for the random ("2") and roundRobin ("3") strategies.
    /// </summary>
    public static bool BalancerSupportsObservatory(string? typeValue) => typeValue is "2" or "3";

    /// <summary>
    /// Null or any unknown code falls through to leastPing.
    /// </summary>
    public static string BalancerStrategyName(string? typeValue) => typeValue switch
    {
        "1" => "leastLoad",
        "2" => "random",
        "3" => "roundRobin",
        _ => "leastPing",
    };

    /// <summary>
    /// True only for the leastPing default, including null, since codes "1" to "3" are excluded.
    /// </summary>
    public static bool BalancerRequiresObservatory(string? typeValue) => typeValue is not ("1" or "2" or "3");
    /// <summary>
    /// Burst observatory applies only to leastLoad ("1").
    /// </summary>
    public static bool BalancerRequiresBurstObservatory(string? typeValue) => typeValue == "1";

    /// <summary>
    /// The value is trimmed, then accepted as an IP address or any host name Uri.CheckHostName
    /// recognises. A value with a space, such as "a b", returns Unknown and is rejected.
    /// </summary>
    private static bool IsIpOrDomain(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return false;
        if (System.Net.IPAddress.TryParse(s.Trim(), out _)) return true;
        return Uri.CheckHostName(s.Trim()) != UriHostNameType.Unknown;
    }
}
