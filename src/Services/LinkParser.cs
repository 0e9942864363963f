/*
 * Turns pasted share links into Profile objects. ParseImportText splits the text into trimmed
 * lines and decodes the whole paste as one base64 block when no line has a scheme separator. It
 * then sends each line to ParseLine, which picks a parser by the text before "://". Each parser
 * cuts the link with SplitLink into body, query and fragment, takes user, host and port from the
 * body, and fills a new Profile. For the query-driven schemes it also copies transport and TLS
 * fields through QueryOf and QueryInto. A parser returns null when a required part is missing, and
 * the import loop counts both nulls and exceptions as skipped lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using TelriRel.Models;

namespace TelriRel.Services;

// ==========================================================
// Ссылки vless:// trojan:// ss:// socks:// http:// vmess:// -> Profile.
// ==========================================================
internal static class LinkParser
{
    /// <summary>
    /// Returns the parsed profiles in input order plus how many non-empty lines produced none;
    /// empty or whitespace-only text yields an empty list and zero.
    /// </summary>
    public static (List<Profile> profiles, int skipped) ParseImportText(string text)
    {
        var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        // The base64 fallback applies only when every line lacks "://". The lines are joined
        // without separators, so a block wrapped over several lines decodes as one string. If
        // decoding fails, the original lines are kept, and each then fails in ParseLine and is
        // counted as skipped.
        if (lines.Count > 0 && lines.All(l => !l.Contains("://")))
        {
            var dec = TryB64(string.Concat(lines));
            if (dec != null)
                lines = dec.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                           .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        }
        var outp = new List<Profile>();
        int skip = 0;
        foreach (var l in lines)
        {
            // A parser exception, such as a slice on a malformed link, is treated the same as a
            // null result, so one bad line does not stop the batch.
            try { var p = ParseLine(l); if (p != null) outp.Add(p); else skip++; }
            catch { skip++; }
        }
        return (outp, skip);
    }

    public static Profile? ParseLine(string line)
    {
        var pos = line.IndexOf("://", StringComparison.Ordinal);
        // A separator at position 0 or 1 leaves a scheme shorter than the two letters of "ss", so
        // such lines are rejected. The scheme match is case-insensitive, and unknown schemes give
        // null.
        if (pos < 2) return null;
        return line[..pos].ToLowerInvariant() switch
        {
            "vless"              => ParseVless(line),
            "trojan"             => ParseTrojan(line),
            "ss"                 => ParseSs(line),
            "socks" or "socks5"  => ParseSocks(line, "SOCKS"),
            "http"               => ParseSocks(line, "HTTP"),
            "vmess"              => ParseVmess(line),
            _ => null,
        };
    }

    // -------------------------------------------------------
    private static void QueryInto(Profile c, Dictionary<string, string> q)
    {
        // Absent keys set each field to null. The exceptions are Network, which defaults to "tcp",
        // and the KCP numbers, which are only assigned when the value parses as an integer.
        c.Network    = Get(q, "type") ?? "tcp";
        c.HeaderType = Get(q, "headerType");
        c.Host       = Get(q, "host");
        c.Path       = Get(q, "path");
        c.Seed       = Get(q, "seed");
        if (int.TryParse(Get(q, "mtu"), out var mtu)) c.KcpMtu = mtu;
        if (int.TryParse(Get(q, "tti"), out var tti)) c.KcpTti = tti;
        c.Mode          = Get(q, "mode");
        c.ServiceName   = Get(q, "serviceName");
        c.Authority     = Get(q, "authority");
        c.XhttpMode     = Get(q, "mode");      // xhttp: packet-up|stream-up|stream-one|auto
        c.XhttpExtra    = Get(q, "extra");     // xhttp: JSON-оверлей
        c.FinalMask     = Get(q, "fm");
        var sec = Get(q, "security");
        // Any security value other than tls or reality, including "none", is stored as null.
        c.Security = sec is "tls" or "reality" ? sec : null;
        var insec = new[] { "insecure", "allowInsecure", "allow_insecure" };
        // Insecure becomes true when any of the three spellings equals "1"; every other case,
        // including a missing key, leaves it false.
        c.Insecure = insec.Any(k => Get(q, k) == "1");
        c.Sni       = Get(q, "sni");
        c.FingerPrint = Get(q, "fp");
        c.Alpn      = Get(q, "alpn");
        c.EchConfigList   = Get(q, "ech");    // ECHConfigList
        c.VerifyPeerCertByName = Get(q, "vcn"); // CN проверки сертификата
        c.PinnedCA256   = Get(q, "pcs");      // пин сертификата
        c.PublicKey = Get(q, "pbk");
        c.ShortId   = Get(q, "sid");
        c.SpiderX   = Get(q, "spx");
        c.Mldsa65Verify = Get(q, "pqv");
        c.Flow      = Get(q, "flow");
    }

    /// <summary>
    /// Splits a raw query on '&amp;' into a key/value map. Parts without '=' are dropped, keys are
    /// kept as written while values are percent-decoded, and a repeated key keeps its last value.
    /// Example: "type=ws&amp;path=%2Fws&amp;path=%2Fx" gives type=ws and path=/x.
    /// </summary>
    private static Dictionary<string, string> QueryOf(string rawQuery)
    {
        var d = new Dictionary<string, string>();
        foreach (var part in rawQuery.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var i = part.IndexOf('=');
            if (i >= 0)
                d[part[..i]] = Unesc(part[(i + 1)..]);
        }
        return d;
    }

    /// <summary>
    /// Returns the default (null unless one is given) for a missing key, so callers can chain ??
    /// fallbacks.
    /// </summary>
    private static string? Get(this Dictionary<string, string> d, string key, string? def = null)
        => d.TryGetValue(key, out var v) ? v : def;

    // -------------------------------------------------------
    private static Profile? ParseVless(string str)
    {
        // VLESS and Trojan share one layout, id@host:port?query#name. The id is percent-decoded
        // into Password, and the fragment becomes Remarks, or "none" when it is empty.
        SplitLink(str, "vless://", out var main, out var query, out var frag);
        var a = main.IndexOf('?');
        var (user, host, port) = SplitAuthority(a >= 0 ? main[..a] : main);
        if (user == null || host == null || port == null) return null;
        var p = new Profile { ConfigType = "VLESS", Link = str };
        p.Remarks = Unesc(frag);
        if (p.Remarks.Length == 0) p.Remarks = "none";
        p.Server = ToIdn(host);
        p.ServerPort = port;
        p.Password = Unesc(user);
        var q = QueryOf(query);
        // For VLESS the encryption defaults to "none" when the query omits it.
        p.Method = Get(q, "encryption") ?? "none";
        QueryInto(p, q);
        return p;
    }

    private static Profile? ParseTrojan(string str)
    {
        SplitLink(str, "trojan://", out var main, out var query, out var frag);
        var a = main.IndexOf('?');
        var (user, host, port) = SplitAuthority(a >= 0 ? main[..a] : main);
        if (user == null || host == null || port == null) return null;
        var p = new Profile { ConfigType = "TROJAN", Link = str };
        p.Remarks = Unesc(frag);
        if (p.Remarks.Length == 0) p.Remarks = "none";
        p.Server = ToIdn(host);
        p.ServerPort = port;
        p.Password = Unesc(user);
        // Unlike VLESS, no Method is set here; every transport and TLS field comes from the query.
        QueryInto(p, QueryOf(query));
        return p;
    }

    private static Profile? ParseSs(string str)
    {
        // The Shadowsocks query text is discarded; only the body and fragment are used, and
        // Network is forced to "tcp".
        SplitLink(str, "ss://", out var main, out _, out var frag);
        string method, pass, host, port;
        var a = main.IndexOf('@');
        // Form one is userinfo@host:port, where userinfo is either plain method:password (it
        // contains ':') or base64 of it. Form two is base64 of method:password@host:port for the
        // whole body less a trailing '/'; '/' inside it is a base64 character.
        if (a >= 0)
        {
            var b64 = main[..a];
            var rest = main[(a + 1)..];
            var userinfo = b64.Contains(':') ? b64 : (TryB64(b64) ?? "");
            var c = userinfo.IndexOf(':');
            // The first ':' separates method from password, so the password may itself contain
            // ':'. Example: "aes-256-gcm:pa:ss" gives method aes-256-gcm and password pa:ss.
            if (c < 0) return null;
            method = userinfo[..c];
            pass = userinfo[(c + 1)..];
            // StripPath cuts at the first '/', dropping any path segment that follows the port.
            var hp = SplitHostPort(StripPath(rest));
            (host, port) = hp;
            if (host == null || port == null) return null;
        }
        else
        {
            var dec = TryB64(main.TrimEnd('/')) ?? "";
            var c = dec.IndexOf('@');
            if (c < 0) return null;
            var userinfo = dec[..c];
            var d = userinfo.IndexOf(':');
            if (d < 0) return null;
            method = userinfo[..d];
            pass = userinfo[(d + 1)..];
            var hp = SplitHostPort(dec[(c + 1)..]);
            (host, port) = hp;
            if (host == null || port == null) return null;
        }
        var p = new Profile { ConfigType = "SHADOWSOCKS", Link = str };
        p.Remarks = Unesc(frag);
        if (p.Remarks.Length == 0) p.Remarks = "none";
        p.Server = ToIdn(host);
        p.ServerPort = port;
        // The Shadowsocks password is kept as it came from the link or from base64, without the
        // percent-unescaping the other schemes apply.
        p.Password = pass;
        p.Method = method;
        p.Network = "tcp";
        return p;
    }

    private static Profile? ParseSocks(string str, string type)
    {
        // Serves socks, socks5 and http links; ConfigType comes from the caller's type argument.
        SplitLink(str, str.StartsWith("socks", StringComparison.OrdinalIgnoreCase) ? "socks" : "http",
            out var main, out _, out var frag);
        var server = main;
        // A body with neither '@' nor ':' cannot hold host:port, so it is tried as base64 of the
        // whole user:pass@host:port. If that fails, the text is kept and later rejected by
        // SplitHostPort.
        if (!server.Contains('@') && !server.Contains(':')) server = TryB64(server) ?? server;
        string? user = null, pass = null;
        var a = server.IndexOf('@');
        if (a >= 0)
        {
            var userinfo = server[..a];
            // Userinfo without ':' is tried as base64 of user:pass. Text that still has no ':' is
            // taken as a username alone.
            if (!userinfo.Contains(':')) userinfo = TryB64(userinfo) ?? userinfo;
            var c = userinfo.IndexOf(':');
            if (c >= 0) { user = userinfo[..c]; pass = userinfo[(c + 1)..]; }
            else user = userinfo;
            server = server[(a + 1)..];
        }
        var (host, port) = SplitHostPort(StripPath(server));
        if (host == null || port == null) return null;
        var p = new Profile { ConfigType = type, Link = str };
        p.Remarks = Unesc(frag);
        if (p.Remarks.Length == 0) p.Remarks = "none";
        p.Server = ToIdn(host);
        p.ServerPort = port;
        // Username stays null when the link has no userinfo, while Password falls back to an empty
        // string.
        p.Username = user != null ? Unesc(user) : null;
        p.Password = pass != null ? Unesc(pass) : "";
        p.Network = "tcp";
        return p;
    }

    private static Profile? ParseVmess(string str)
    {
        var body = str["vmess://".Length..];
        if (body.Split('#')[0].Contains('@'))  // обычный userinfo@host:port + ?query
        {
            // Links with '@' are parsed like VLESS, but Method defaults to "auto" instead of
            // "none".
            SplitLink(str, "vmess://", out var main, out var query, out var frag);
            var a = main.IndexOf('?');
            var (user, host, port) = SplitAuthority(a >= 0 ? main[..a] : main);
            if (user == null || host == null || port == null) return null;
            var p = new Profile { ConfigType = "VMESS", Link = str };
            p.Remarks = Unesc(frag);
            if (p.Remarks.Length == 0) p.Remarks = "none";
            p.Server = ToIdn(host);
            p.ServerPort = port;
            p.Password = Unesc(user);
            var q = QueryOf(query);
            p.Method = Get(q, "encryption") ?? "auto";
            QueryInto(p, q);
            return p;
        }
        // Otherwise the body up to '#' must be base64 of a JSON object. Anything that does not
        // decode to text starting with '{' is rejected before parsing, and a JSON parse failure
        // also gives null.
        var hash = body.IndexOf('#');
        var js = TryB64(hash >= 0 ? body[..hash] : body) ?? "";
        if (!js.TrimStart().StartsWith('{')) return null;
        try
        {
            using var doc = JsonDocument.Parse(js);
            var r = doc.RootElement;
            // Reads a property as text: strings as they are and numbers by their raw text, so
            // "port": 443 and "port": "443" both give "443". Any other kind, or a missing key,
            // gives an empty string.
            string J(string name) => r.TryGetProperty(name, out var v)
                ? v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "")
                : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : ""
                : "";
            var p = new Profile { ConfigType = "VMESS", Link = str };
            p.Remarks = J("ps"); if (p.Remarks.Length == 0) p.Remarks = "none";
            p.Server = ToIdn(J("add"));
            p.ServerPort = J("port");
            // An empty add or port makes the JSON link unusable.
            if (p.Server.Length == 0 || p.ServerPort.Length == 0) return null;
            p.Password = J("id");
            p.Method = J("scy") is { Length: > 0 } s ? s : "auto";
            p.Network = J("net") is { Length: > 0 } t ? t : "tcp";
            p.HeaderType = J("type");
            p.Host = J("host");
            p.Path = J("path");
            var tls = J("tls");
            p.Security = tls is "tls" ? "tls" : tls is "reality" ? "reality" : null;
            p.Sni = J("sni");
            p.FingerPrint = J("fp");
            p.Alpn = J("alpn");
            p.PublicKey = J("pbk");
            p.ShortId = J("sid");
            p.SpiderX = J("spx");
            p.Flow = J("flow");
            p.Mode = J("mode");
            p.ServiceName = J("serviceName");
            return p;
        }
        catch { return null; }
    }

    // -------------------------------------------------------
    // "body[?query][#frag]" после схемы: выделяет три части.
    private static void SplitLink(string str, string scheme, out string main, out string query, out string frag, int schemeLen = -1)
    {
        var bodyStart = schemeLen >= 0 ? schemeLen : str.IndexOf("://", StringComparison.Ordinal) + 3;
        var rest = str[bodyStart..];
        // The fragment is cut at the first '#' before the query is looked for, so a '?' inside the
        // name stays in the fragment. Example: "host:1?a=b#x?y" gives main "host:1", query "a=b",
        // frag "x?y".
        var fragIdx = rest.IndexOf('#');
        frag = fragIdx >= 0 ? rest[(fragIdx + 1)..] : "";
        var noFrag = fragIdx >= 0 ? rest[..fragIdx] : rest;
        var qi = noFrag.IndexOf('?');
        if (qi >= 0) { main = noFrag[..qi]; query = noFrag[(qi + 1)..]; }
        else { main = noFrag; query = ""; }
    }

    private static (string? user, string? host, string? port) SplitAuthority(string a)
    {
        // The last '@' splits userinfo from host, so a userinfo containing '@' stays whole. With
        // no '@' all three parts are null and every caller rejects the link.
        var i = a.LastIndexOf('@');
        if (i < 0) return (null, null, null);
        var (h, p) = SplitHostPort(a[(i + 1)..]);
        return (a[..i], h, p);
    }

    // IPv6 в скобках корректно: [fd10::1]:443
    private static (string? host, string? port) SplitHostPort(string s)
    {
        s = s.Trim();
        // A bracketed host must be followed by ':' and a non-empty port, otherwise both parts are
        // null; the brackets are removed from the returned host.
        if (s.StartsWith('['))
        {
            var end = s.IndexOf(']');
            if (end < 0) return (null, null);
            var host = s[1..end];
            var rest = s[(end + 1)..];
            var port = rest.StartsWith(':') ? rest[1..] : "";
            return port.Length > 0 ? (host, port) : (null, null);
        }
        // Unbracketed hosts split at the last ':', so "example.com:8080" gives "example.com" and
        // "8080". The port is not checked to be numeric and may be empty.
        var c = s.LastIndexOf(':');
        if (c < 0) return (null, null);
        return (s[..c], s[(c + 1)..]);
    }

    private static string StripPath(string s)
    {
        var i = s.IndexOf('/');
        return i >= 0 ? s[..i] : s;
    }

    private static string Unesc(string s)
    {
        try { return Uri.UnescapeDataString(s); } catch { return s; }
    }

    private static string ToIdn(string host)
    {
        // Converts a Unicode host name to its ASCII punycode form; any host the mapping rejects is
        // kept as given.
        try { return new IdnMapping().GetAscii(host); } catch { return host; }
    }

    // b64: и urlsafe, авто-padding.
    public static string? TryB64(string s)
    {
        // '-' and '_' are mapped back to '+' and '/', then '=' is added up to a multiple of four.
        // A 10-character input gets 2, an 8-character one none, and a 9-character one gets 3,
        // which is invalid base64 and returns null.
        s = s.Trim().Replace('-', '+').Replace('_', '/');
        var pad = (4 - s.Length % 4) % 4;
        s += new string('=', pad);
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); }
        catch { return null; }
    }
}
