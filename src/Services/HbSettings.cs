/*
 * Holds the app's settings in memory as a flat string-to-string dictionary, loaded from
 * settings.json when the class is first used and written back in full after every set. Typed
 * getters read that dictionary and turn its strings into booleans, a port number, optional proxy
 * credentials and DNS server lists, falling back to the given or built-in defaults. One lock
 * guards every read, write and save, so disk writes happen one at a time and match the dictionary.
 * Reload replaces the dictionary with what is on disk, dropping any value that failed to save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;

namespace TelriRel.Services
{
    // The app's settings: a tiny JSON key/value store (settings.json) in the profile data dir,
    // giving every in-app setting a single source of truth (pref_* keys).
    internal static class HbSettings
    {
        /// <summary>
        /// Each value is the exact JSON property name stored in the file, and lookups match it
        /// exactly, so changing a value makes an already saved setting unreachable.
        /// </summary>
        public const string ConfirmRemove = "pref_confirm_remove";
        public const string CheckPreRelease = "pref_check_update_pre_release";
        public const string GeoFilesSources = "pref_geo_files_sources";
        public const string UpdateSubscription = "pref_update_subscription";
        public const string AutoEnableSubscriptionsMigrated = "migration_subscription_auto_update_all_v1";
        public const string AutoTestAfterUpdate = "pref_auto_test_after_update_subscription";
        public const string AutoRemoveInvalidAfterTest = "pref_auto_remove_invalid_after_test";
        public const string AutoSortAfterTest = "pref_auto_sort_after_test";
        public const string RoutingDomainStrategy = "pref_routing_domain_strategy";
        public const string Language = "pref_language";
        public const string Sniffing = "pref_sniffing_enabled";
        public const string RouteOnly = "pref_route_only_enabled";
        public const string ProxySharing = "pref_proxy_sharing_enabled";
        public const string SocksPort = "pref_socks_port";
        public const string SocksUsername = "pref_socks_username";
        public const string SocksPassword = "pref_socks_password";
        public const string SocksUdp = "pref_socks_enable_udp";
        public const string RemoteDns = "pref_remote_dns";
        public const string DomesticDns = "pref_domestic_dns";
        public const string DnsHosts = "pref_dns_hosts";
        public const string Loglevel = "pref_core_loglevel";
        public const string ResolveMethod = "pref_outbound_domain_resolve_method";
        public const string Mux = "pref_mux_enabled";
        public const string MuxConcurrency = "pref_mux_concurrency";
        public const string MuxXudp = "pref_mux_xudp_concurrency";
        public const string MuxQuic = "pref_mux_xudp_quic";
        public const string Fragment = "pref_fragment_enabled";
        public const string FragPackets = "pref_fragment_packets";
        public const string FragLength = "pref_fragment_length";
        public const string FragInterval = "pref_fragment_interval";
        public const string FragMaxSplit = "pref_fragment_maxsplit";
        public const string SpeedEnabled = "pref_speed_enabled";
        public const string Ipv6Enabled = "pref_ipv6_enabled";
        public const string DelayTestUrl = "pref_delay_test_url";
        public const string ObsPingInterval = "pref_observatory_least_ping_interval";
        public const string ObsLoadInterval = "pref_observatory_least_load_interval";
        public const string ObsLoadMethod = "pref_observatory_least_load_method";
        public const string ObsLoadSampling = "pref_observatory_least_load_sampling";
        public const string ObsLoadTimeout = "pref_observatory_least_load_timeout";
        public const string TrayOnClose = "pref_tray_on_close";
        public const string Autoconnect = "pref_autoconnect";
        public const string PerAppProxy = "pref_per_app_proxy";
        public const string PerAppBypass = "pref_per_app_proxy_bypass";
        public const string PerAppList = "pref_per_app_list";
        public const string TunEnabled = "pref_tun_enabled";
        public const string AutostartMinimized = "pref_autostart_minimized";
        public const string LoginDone = "loginDone";
        public const string WinX = "win_x";
        public const string WinY = "win_y";

        /// <summary>
        /// Fallback single-entry lists returned when the matching DNS setting is empty or none of
        /// its entries pass the filter in SplitDns.
        /// </summary>
        public const string DnsProxy = "https://cloudflare-dns.com/dns-query";
        public const string DnsDirect = "77.88.8.8";
        /// <summary>
        /// Used by GetSocksPort whenever the stored port is missing, not an integer or outside
        /// 1..65535.
        /// </summary>
        public const int DefaultSocksPort = 10808;
        public const string DefaultResolveMethod = "1";
        public const string DefaultDelayTestUrl = "https://www.gstatic.com/generate_204";

        /// <summary>
        /// Every access to cache goes through this lock, including Save, so a save never serializes
        /// a dictionary that another thread is changing.
        /// </summary>
        private static readonly object gate = new();
        /// <summary>
        /// Loaded by the static initializer the first time the class is touched; if loading fails,
        /// it starts empty and every getter returns its default.
        /// </summary>
        private static Dictionary<string, string> cache = Load();

        private static string SettingsPath => Path.Combine(ProfileStore.Dir, "settings.json");

        // Re-reads settings.json from disk.
        public static void Reload()
        {
            lock (gate) cache = Load();
        }

        /// <summary>
        /// Flattens the root JSON object into strings: true becomes "1", false becomes "0", numbers
        /// keep their raw text (10808 stays "10808"), strings are kept and null becomes "". A
        /// missing file gives an empty dictionary. Any exception, such as malformed JSON or a root
        /// that is not an object, also gives an empty dictionary and discards the file's contents.
        /// When a name repeats, the later value wins.
        /// </summary>
        private static Dictionary<string, string> Load()
        {
            try
            {
                if (!File.Exists(SettingsPath)) return new Dictionary<string, string>();
                using var doc = JsonDocument.Parse(File.ReadAllText(SettingsPath));
                var d = new Dictionary<string, string>();
                foreach (var p in doc.RootElement.EnumerateObject())
                    d[p.Name] = p.Value.ValueKind switch { JsonValueKind.True => "1", JsonValueKind.False => "0",
                                                            JsonValueKind.Number => p.Value.GetRawText(),
                                                            _ => p.Value.GetString() ?? "" };
                return d;
            }
            catch { return new Dictionary<string, string>(); }
        }

        /// <summary>
        /// Writes the whole cache as an indented JSON object whose values are all strings, so flags
        /// are saved as "1"/"0" and Load reads them back unchanged. Errors are swallowed, so a
        /// failed write leaves the new value only in memory until the next save or Reload.
        /// </summary>
        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(ProfileStore.Dir);
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(cache, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { /* best effort */ }
        }

        /// <summary>
        /// The default is returned only when the key is absent; a stored empty string is returned
        /// as "".
        /// </summary>
        public static string GetString(string key, string def) { lock (gate) return cache.TryGetValue(key, out var v) ? v : def; }
        /// <summary>
        /// A null value is stored as "", and each call rewrites the whole file.
        /// </summary>
        public static void SetString(string key, string value) { lock (gate) { cache[key] = value ?? ""; Save(); } }
        /// <summary>
        /// Only "1" or "true" in any letter case gives true; any other stored value, such as "yes"
        /// or "", gives false rather than the default.
        /// </summary>
        public static bool GetBool(string key, bool def = false)
        {
            lock (gate)
            {
                if (!cache.TryGetValue(key, out var v)) return def;
                return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
        }
        public static void SetBool(string key, bool value) { lock (gate) { cache[key] = value ? "1" : "0"; Save(); } }

        // 1..65535, else the default port
        public static int GetSocksPort()
        {
            // Example: "8080" gives 8080, while "0", "70000", "abc" or no value gives 10808.
            return int.TryParse(GetString(SocksPort, ""), out var v) && v is > 0 and < 65536 ? v : DefaultSocksPort;
        }

        // blank ⇒ no proxy auth
        public static string? GetSocksUsername() { var v = GetString(SocksUsername, "").Trim(); return v.Length == 0 ? null : v; }
        /// <summary>
        /// Both credential getters trim the stored text, so surrounding spaces are dropped and a
        /// whitespace-only value counts as blank and yields null.
        /// </summary>
        public static string? GetSocksPassword() { var v = GetString(SocksPassword, "").Trim(); return v.Length == 0 ? null : v; }

        // comma-separated, pure IPs or "scheme://" entries; empty ⇒ the defaults
        public static List<string> GetRemoteDnsServers()
        {
            var list = SplitDns(GetString(RemoteDns, ""));
            return list.Count > 0 ? list : new List<string> { DnsProxy };
        }
        public static List<string> GetDomesticDnsServers()
        {
            var list = SplitDns(GetString(DomesticDns, ""));
            return list.Count > 0 ? list : new List<string> { DnsDirect };
        }

        /// <summary>
        /// Splits on commas, trims each entry and keeps only non-empty entries that parse as an IP
        /// address or contain "://"; order and duplicates are kept.
        /// </summary>
        private static List<string> SplitDns(string s) => s.Split(',')
            .Select(x => x.Trim()).Where(x => x.Length > 0 && (IsPureIp(x) || IsCoreDns(x))).ToList();
        private static bool IsPureIp(string s) => IPAddress.TryParse(s, out _);
        /// <summary>
        /// Only checks for the separator, so any text with "://" passes, whatever its scheme.
        /// </summary>
        private static bool IsCoreDns(string s) => s.Contains("://");
    }
}
