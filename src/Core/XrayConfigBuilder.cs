/*
 * Writes the proxy core's JSON configuration for a profile: local socks/http inbounds (and a TUN
 * inbound when TUN is wanted and not suppressed), the outbounds resolved by HbCoreContext, the
 * routing rules from HbRouting and the DNS servers from HbSettings. CUSTOM profiles are passed
 * through as their stored raw text.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TelriRel.Models;

namespace TelriRel.Services;

/// <summary>
/// Turns a profile and the current settings into one core configuration string. BuildConfig and
/// BuildForGuid pick a path: CUSTOM raw text, or Build. Build assembles log, inbounds, outbounds,
/// routing and dns from HbSettings, HbRouting and the HbCoreContext. The static TunSuppressed flag
/// is shared state that must be set before a build to drop the TUN inbound.
/// </summary>
internal static class XrayConfigBuilder
{
    /// <summary>Set by VpnService when TUN can't be used for this start; the build then omits TUN.</summary>
    public static bool TunSuppressed;

    /// <summary>Builds the configuration for a profile that need not be stored (e.g. a parsed link).</summary>
    public static string BuildConfig(Profile p)
    {
        // A fresh ProfileStore is loaded on every call. The raw text and the profiles
        // HbCoreContext resolves therefore reflect what Load reads at that moment.
        var store = new ProfileStore();
        store.Load();
        // CUSTOM text is returned untouched, so no setting, routing rule or TunSuppressed applies
        // to it. A missing raw entry yields "".
        if (p.ConfigType == "CUSTOM") return store.GetRaw(p.Guid) ?? "";
        var ctx = HbCoreContext.BuildForProfile(store, p);
        // An unresolvable profile yields "". Unlike BuildForGuid, this gives no error text, so
        // callers can only test for an empty result.
        return ctx is null ? "" : Build(ctx);
    }

    public static (bool ok, string text, string err) BuildForGuid(ProfileStore store, string guid)
    {
        var ctx = HbCoreContext.Build(store, guid);
        // A failed lookup is reported as ok=false with the guid in the message, rather than by an
        // exception.
        if (ctx is null) return (false, "", "profile not found: " + guid);
        if (ctx.IsCustom)
        {
            var raw = store.GetRaw(guid);
            // Raw text that is null, empty or whitespace counts as a failure.
            return string.IsNullOrWhiteSpace(raw) ? (false, "", "custom config is empty") : (true, raw, "");
        }
        return (true, Build(ctx), "");
    }

    /// <summary>
    /// Resolved profile outbounds are added first, then the optional fragment outbound, then the
    /// direct, blocked and dns built-ins. Balancers gathered while adding outbounds are handed to
    /// Routing.
    /// </summary>
    private static string Build(HbCoreContext ctx)
    {
        var root = new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = HbSettings.GetString(HbSettings.Loglevel, "warning") },
            ["inbounds"] = Inbounds(),
        };
        var outbounds = new JsonArray();
        var balancers = new JsonArray();
        foreach (var r in ctx.Resolved) AddResolved(outbounds, balancers, r);
        // The fragment outbound is added under the same Fragment setting that makes Outbound()
        // point its last hop at TagFragment. Both checks must agree, or dialerProxy would name a
        // missing tag.
        if (HbSettings.GetBool(HbSettings.Fragment, false)) outbounds.Add(FragmentOutbound());
        outbounds.Add(new JsonObject { ["tag"] = HbRouting.TagDirect, ["protocol"] = "freedom" });
        outbounds.Add(new JsonObject { ["tag"] = HbRouting.TagBlocked, ["protocol"] = "blackhole" });
        outbounds.Add(new JsonObject { ["tag"] = HbRouting.TagDns, ["protocol"] = "dns" });
        root["outbounds"] = outbounds;
        root["routing"] = Routing(ctx, balancers);
        root["dns"] = Dns();
        // The result is indented JSON text; none of the failure paths above reach this point.
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    private static JsonArray Inbounds()
    {
        // One sniffing object is built here. The http and tun inbounds get DeepClone copies
        // because a JsonNode can have only one parent, and adding it twice would throw.
        var sniff = new JsonObject
        {
            ["enabled"] = HbSettings.GetBool(HbSettings.Sniffing, true),
            ["destOverride"] = new JsonArray("http", "tls"),
            ["routeOnly"] = HbSettings.GetBool(HbSettings.RouteOnly, false),
        };
        // With ProxySharing on, both inbounds listen on every interface instead of loopback only.
        var listen = HbSettings.GetBool(HbSettings.ProxySharing, false) ? "0.0.0.0" : "127.0.0.1";
        var user = HbSettings.GetSocksUsername();
        // Password auth is turned on only when a SOCKS username is set. A missing password then
        // becomes "".
        var socks = new JsonObject { ["udp"] = HbSettings.GetBool(HbSettings.SocksUdp, true), ["auth"] = user is null ? "noauth" : "password" };
        if (user is not null)
            socks["accounts"] = new JsonArray(new JsonObject { ["user"] = user, ["pass"] = HbSettings.GetSocksPassword() ?? "" });
        // The socks port comes from settings, while the http inbound always uses 10809.
        var list = new JsonArray
        {
            new JsonObject { ["tag"] = "socks", ["listen"] = listen, ["port"] = HbSettings.GetSocksPort(), ["protocol"] = "socks", ["settings"] = socks, ["sniffing"] = sniff },
            new JsonObject { ["tag"] = "http", ["listen"] = listen, ["port"] = 10809, ["protocol"] = "http", ["sniffing"] = sniff.DeepClone() },
        };
        // The TUN inbound's name must equal TunSetup.ActiveName, because TunSetup.ApplyAsync waits
        // for an adapter with that exact name.
        if (HbSettings.GetBool(HbSettings.TunEnabled, false) && !TunSuppressed)
            list.Add(new JsonObject
            {
                ["tag"] = "tun", ["port"] = 0, ["protocol"] = "tun",
                ["settings"] = new JsonObject { ["name"] = TunSetup.ActiveName, ["MTU"] = 1500 },
                ["sniffing"] = sniff.DeepClone(),
            });
        return list;
    }

    /// <summary>
    /// A policy group becomes one outbound per member plus a balancer under the group's tag; a
    /// chain becomes one outbound per hop, each dialing through the next one in the list.
    /// </summary>
    private static void AddResolved(JsonArray outbounds, JsonArray balancers, HbResolvedOutbound r)
    {
        var members = r.ResolvedProfiles;
        if (r.Type == HbResolvedType.PolicyGroup)
        {
            // Members are tagged "{tag}-0", "{tag}-1", and so on, and the balancer's selector is
            // the prefix "{tag}-". For example, tag "proxy" with three members gives proxy-0,
            // proxy-1 and proxy-2, selected by ["proxy-"].
            for (int i = 0; i < members.Count; i++) outbounds.Add(Outbound(members[i], $"{r.Tag}-{i}", null));
            var b = new JsonObject
            {
                ["tag"] = r.Tag, ["selector"] = new JsonArray(r.Tag + "-"),
                ["strategy"] = new JsonObject { ["type"] = HbCoreContext.BalancerStrategyName(r.Profile.PolicyGroupType) },
            };
            // fallbackTag is written only when the group names one.
            if (!string.IsNullOrEmpty(r.Profile.PolicyGroupFallbackTag)) b["fallbackTag"] = r.Profile.PolicyGroupFallbackTag;
            balancers.Add(b);
            return;
        }
        // In a chain, the first hop carries the group's own tag so routing can target it, and each
        // hop dials through the next. For tag "proxy" with three members: proxy dials proxy-1,
        // proxy-1 dials proxy-2, and proxy-2 gets a null dialer. A single profile becomes one
        // outbound tagged "proxy".
        for (int i = 0; i < members.Count; i++)
            outbounds.Add(Outbound(members[i], i == 0 ? r.Tag : $"{r.Tag}-{i}", i + 1 < members.Count ? $"{r.Tag}-{i + 1}" : null));
    }

    /// <summary>A freedom outbound that splits the first packets as the fragment settings say.</summary>
    private static JsonObject FragmentOutbound()
    {
        var f = new JsonObject
        {
            ["packets"] = HbSettings.GetString(HbSettings.FragPackets, "tlshello"),
            ["length"] = HbSettings.GetString(HbSettings.FragLength, "50-100"),
            ["interval"] = HbSettings.GetString(HbSettings.FragInterval, "10-20"),
        };
        var maxSplit = HbSettings.GetString(HbSettings.FragMaxSplit, "10");
        // An empty maxSplit setting leaves the key out. The "10" default applies only when the
        // setting is absent.
        if (maxSplit.Length > 0) f["maxSplit"] = maxSplit;
        return new JsonObject { ["tag"] = TagFragment, ["protocol"] = "freedom", ["settings"] = new JsonObject { ["fragment"] = f } };
    }

    private const string TagFragment = "fragment";

    /// <summary>
    /// The socket options of an outbound: the resolve method as its domain strategy and the
    /// outbound it dials through.
    /// </summary>
    private static JsonObject Sockopt(string? dialer)
    {
        string[] strategies = ["AsIs", "UseIP", "UseIPv4", "UseIPv6"];
        var o = new JsonObject();
        // ResolveMethod is an index into strategies, so "2" gives UseIPv4. A non-numeric or
        // out-of-range value writes no domainStrategy at all.
        if (int.TryParse(HbSettings.GetString(HbSettings.ResolveMethod, HbSettings.DefaultResolveMethod), out var m) && m >= 0 && m < strategies.Length)
            o["domainStrategy"] = strategies[m];
        if (dialer != null) o["dialerProxy"] = dialer;
        return o;
    }

    private static JsonObject Outbound(Profile p, string tag, string? dialer)
    {
        // The hop that reaches the network itself dials through the fragment outbound.
        if (dialer == null && HbSettings.GetBool(HbSettings.Fragment, false)) dialer = TagFragment;
        // A port that fails to parse leaves port at 0; no error is raised.
        int.TryParse(p.ServerPort, out var port);
        var server = p.Server ?? "";
        JsonObject settings;
        string protocol;
        switch (p.ConfigType)
        {
            case "VMESS":
            case "VLESS":
                protocol = p.ConfigType.ToLowerInvariant();
                var u = new JsonObject { ["id"] = p.Password ?? "", ["encryption"] = p.Method ?? "none" };
                // VLESS carries "encryption" (default "none"). VMess drops it and puts Method
                // under "security" with default "auto".
                if (protocol == "vmess") { u.Remove("encryption"); u["security"] = p.Method ?? "auto"; }
                if (!string.IsNullOrEmpty(p.Flow)) u["flow"] = p.Flow;
                settings = new JsonObject { ["vnext"] = new JsonArray(new JsonObject { ["address"] = server, ["port"] = port, ["users"] = new JsonArray(u) }) };
                break;
            case "TROJAN":
            case "SHADOWSOCKS":
                protocol = p.ConfigType == "TROJAN" ? "trojan" : "shadowsocks";
                var s = new JsonObject { ["address"] = server, ["port"] = port, ["password"] = p.Password ?? "" };
                if (protocol == "shadowsocks") s["method"] = p.Method ?? "";
                settings = new JsonObject { ["servers"] = new JsonArray(s) };
                break;
            case "SOCKS":
            case "HTTP":
                protocol = p.ConfigType.ToLowerInvariant();
                var srv = new JsonObject { ["address"] = server, ["port"] = port };
                // Credentials are attached only when a username is set.
                if (!string.IsNullOrEmpty(p.Username))
                    srv["users"] = new JsonArray(new JsonObject { ["user"] = p.Username, ["pass"] = p.Password ?? "" });
                settings = new JsonObject { ["servers"] = new JsonArray(srv) };
                break;
            case "HYSTERIA2":
                protocol = "hysteria2";
                // Hysteria2 settings are flat rather than a server list. Stream forces TLS for
                // this type even when Security is not "tls".
                settings = new JsonObject { ["address"] = server, ["port"] = port, ["password"] = p.Password ?? "" };
                break;
            case "WIREGUARD":
                protocol = "wireguard";
                var peer = new JsonObject { ["endpoint"] = server + ":" + port, ["publicKey"] = p.PublicKey ?? "" };
                if (!string.IsNullOrEmpty(p.PreSharedKey)) peer["preSharedKey"] = p.PreSharedKey;
                settings = new JsonObject
                {
                    ["secretKey"] = p.SecretKey ?? "", ["peers"] = new JsonArray(peer), ["mtu"] = p.Mtu ?? 1420,
                    ["address"] = new JsonArray((p.LocalAddress ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(a => (JsonNode)a).ToArray()),
                };
                break;
            default:
                // An unlisted ConfigType throws here. Nothing in this class catches it, so the
                // whole build fails.
                throw new InvalidOperationException("unsupported profile type: " + p.ConfigType);
        }
        var ob = new JsonObject { ["tag"] = tag, ["protocol"] = protocol, ["settings"] = settings };
        // WireGuard gets only socket options, without a transport or TLS block.
        if (protocol != "wireguard") ob["streamSettings"] = Stream(p, dialer);
        else ob["streamSettings"] = new JsonObject { ["sockopt"] = Sockopt(dialer) };
        // Mux is added only for vmess or vless profiles with no Flow. Concurrency values that fail
        // to parse fall back to 8.
        if (HbSettings.GetBool(HbSettings.Mux, false) && protocol is "vmess" or "vless" && string.IsNullOrEmpty(p.Flow))
            ob["mux"] = new JsonObject
            {
                ["enabled"] = true, ["concurrency"] = int.TryParse(HbSettings.GetString(HbSettings.MuxConcurrency, "8"), out var c) ? c : 8,
                ["xudpConcurrency"] = int.TryParse(HbSettings.GetString(HbSettings.MuxXudp, "8"), out var x) ? x : 8,
                ["xudpProxyUDP443"] = HbSettings.GetString(HbSettings.MuxQuic, "reject"),
            };
        return ob;
    }

    private static JsonObject Stream(Profile p, string? dialer)
    {
        // A missing Network means "tcp", which falls to the default branch below.
        var net = string.IsNullOrEmpty(p.Network) ? "tcp" : p.Network;
        var st = new JsonObject { ["network"] = net };
        switch (net)
        {
            case "ws":
            case "httpupgrade":
                // The settings key is built from the network name, giving "wsSettings" or
                // "httpupgradeSettings".
                st[net + "Settings"] = new JsonObject { ["path"] = p.Path ?? "/", ["host"] = p.Host ?? "" };
                break;
            case "grpc":
                // multiMode is true only when Mode is exactly "multi".
                st["grpcSettings"] = new JsonObject { ["serviceName"] = p.ServiceName ?? "", ["authority"] = p.Authority ?? "", ["multiMode"] = p.Mode == "multi" };
                break;
            case "xhttp":
                var x = new JsonObject { ["path"] = p.Path ?? "/", ["host"] = p.Host ?? "", ["mode"] = p.XhttpMode ?? "auto" };
                // XhttpExtra that is not valid JSON is silently left out instead of failing the
                // build.
                if (!string.IsNullOrEmpty(p.XhttpExtra)) try { x["extra"] = JsonNode.Parse(p.XhttpExtra); } catch (JsonException) { }
                st["xhttpSettings"] = x;
                break;
            case "kcp":
                st["kcpSettings"] = new JsonObject { ["mtu"] = p.KcpMtu ?? 1350, ["tti"] = p.KcpTti ?? 50, ["seed"] = p.Seed ?? "", ["header"] = new JsonObject { ["type"] = p.HeaderType ?? "none" } };
                break;
            default:
                // The default branch covers "tcp" and any unrecognised network. Only an "http"
                // header type adds tcpSettings.
                if (p.HeaderType == "http")
                    st["tcpSettings"] = new JsonObject { ["header"] = new JsonObject { ["type"] = "http", ["request"] = new JsonObject { ["headers"] = new JsonObject { ["Host"] = new JsonArray(p.Host ?? "") } } } };
                break;
        }
        if (p.Security == "tls" || p.ConfigType == "HYSTERIA2")
        {
            // serverName falls back from Sni to Host to Server to "". allowInsecure is true only
            // when Insecure is true, so null counts as false.
            var tls = new JsonObject { ["serverName"] = p.Sni ?? p.Host ?? p.Server ?? "", ["allowInsecure"] = p.Insecure == true };
            if (!string.IsNullOrEmpty(p.FingerPrint)) tls["fingerprint"] = p.FingerPrint;
            // For example, "h2, http/1.1" becomes ["h2", "http/1.1"].
            if (!string.IsNullOrEmpty(p.Alpn)) tls["alpn"] = new JsonArray(p.Alpn.Split(',').Select(a => (JsonNode)a.Trim()).ToArray());
            st["security"] = "tls";
            st["tlsSettings"] = tls;
        }
        else if (p.Security == "reality")
        {
            st["security"] = "reality";
            st["realitySettings"] = new JsonObject
            {
                ["serverName"] = p.Sni ?? "", ["fingerprint"] = p.FingerPrint ?? "chrome", ["publicKey"] = p.PublicKey ?? "",
                ["shortId"] = p.ShortId ?? "", ["spiderX"] = p.SpiderX ?? "",
            };
        }
        // Every stream gets sockopt, so the dialer and domain strategy apply to each transport.
        st["sockopt"] = Sockopt(dialer);
        return st;
    }

    private static JsonObject Routing(HbCoreContext ctx, JsonArray balancers)
    {
        var rules = new JsonArray();
        // Policy-group tags must be targeted through balancerTag, while every other resolved tag
        // goes through outboundTag.
        var balancerTags = ctx.Resolved.Where(r => r.Type == HbResolvedType.PolicyGroup).Select(r => r.Tag).ToHashSet();
        var knownTags = ctx.Resolved.Select(r => r.Tag).ToHashSet();
        foreach (var r in HbRouting.Load().Where(r => r.Enabled))
        {
            var tag = (r.OutboundTag ?? "").Trim();
            // A rule naming a tag that is neither built in nor resolved for this profile is sent
            // to TagProxy. A rule naming a removed group therefore proxies instead of breaking the
            // config.
            if (!HbRouting.IsBuiltinTag(tag) && !knownTags.Contains(tag)) tag = HbRouting.TagProxy;
            var rule = new JsonObject { ["type"] = "field" };
            if (balancerTags.Contains(tag)) rule["balancerTag"] = tag; else rule["outboundTag"] = tag;
            int conditions = 0;
            if (r.Domain is { Count: > 0 }) { rule["domain"] = new JsonArray(r.Domain.Select(d => (JsonNode)d).ToArray()); conditions++; }
            if (r.Ip is { Count: > 0 }) { rule["ip"] = new JsonArray(r.Ip.Select(d => (JsonNode)d).ToArray()); conditions++; }
            if (r.Process is { Count: > 0 }) { rule["process"] = new JsonArray(r.Process.Select(d => (JsonNode)d).ToArray()); conditions++; }
            if (r.Protocol is { Count: > 0 }) { rule["protocol"] = new JsonArray(r.Protocol.Select(d => (JsonNode)d).ToArray()); conditions++; }
            if (!string.IsNullOrEmpty(r.Port)) { rule["port"] = r.Port; conditions++; }
            if (!string.IsNullOrEmpty(r.Network)) { rule["network"] = r.Network; conditions++; }
            // A rule with no condition fields is left out of the output.
            if (conditions > 0) rules.Add(rule);
        }
        // Per-app proxy: listed apps go direct in bypass mode; otherwise only they are proxied.
        var apps = HbSettings.GetString(HbSettings.PerAppList, "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        bool perApp = HbSettings.GetBool(HbSettings.PerAppProxy) && apps.Length > 0;
        bool bypass = HbSettings.GetBool(HbSettings.PerAppBypass);
        if (perApp)
            rules.Insert(0, new JsonObject { ["type"] = "field", ["process"] = new JsonArray(apps.Select(a => (JsonNode)a).ToArray()),
                                             ["outboundTag"] = bypass ? HbRouting.TagDirect : HbRouting.TagProxy });
        // Traffic the rules don't catch goes to the main outbound, or its balancer for a policy group.
        var last = new JsonObject { ["type"] = "field", ["network"] = "tcp,udp" };
        // In proxy-only per-app mode, everything not caught earlier goes direct. Otherwise it goes
        // to TagProxy, through its balancer when TagProxy is a policy group.
        if (perApp && !bypass) last["outboundTag"] = HbRouting.TagDirect;
        else if (balancerTags.Contains(HbRouting.TagProxy)) last["balancerTag"] = HbRouting.TagProxy; else last["outboundTag"] = HbRouting.TagProxy;
        rules.Add(last);
        var routing = new JsonObject
        {
            ["domainStrategy"] = HbSettings.GetString(HbSettings.RoutingDomainStrategy, HbRouting.DomainStrategies[0]),
            ["rules"] = rules,
        };
        // The balancers key appears only when some resolved outbound is a policy group.
        if (balancers.Count > 0) routing["balancers"] = balancers;
        return routing;
    }

    /// <summary>Domains routed direct by the rules resolve through the domestic servers, the rest remotely.</summary>
    private static JsonObject Dns()
    {
        var servers = new JsonArray();
        foreach (var s in HbSettings.GetRemoteDnsServers()) servers.Add(s);
        var direct = HbRouting.DomainRulesForDns(HbRouting.Load()).Where(d => d.OutboundTag == HbRouting.TagDirect).SelectMany(d => d.Domain).ToList();
        foreach (var s in HbSettings.GetDomesticDnsServers())
            servers.Add(direct.Count == 0 ? s : new JsonObject { ["address"] = s, ["domains"] = new JsonArray(direct.Select(d => (JsonNode)d).ToArray()), ["skipFallback"] = true });
        var dns = new JsonObject { ["servers"] = servers, ["tag"] = HbRouting.TagDomesticDns };
        var hosts = HbSettings.GetString(HbSettings.DnsHosts, "");
        if (hosts.Length > 0)
        {
            var h = new JsonObject();
            foreach (var pair in hosts.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (pair.Split(':', 2) is [var k, var v]) h[k.Trim()] = v.Trim();
            dns["hosts"] = h;
        }
        return dns;
    }
}
