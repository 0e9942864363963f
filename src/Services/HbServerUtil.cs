/*
 * Derives display data for servers: a country code and the remaining name from the start of a
 * server name, a masked "host : port" line, and the name, host and port of a full JSON config.
 * TrySplitFlag first tries a pair of regional-indicator emoji. If that fails, it reads two
 * letters, folding fullwidth and look-alike Cyrillic letters to ASCII through FoldAscii and
 * skipping spaces and invisible characters through IsSkippable and IsInvisible.
 * GenerateDescription works only from the Profile's Server and ServerPort strings. ParseCustom
 * reads the first outbound whose protocol appears in TypeNames.
 */
using System;
using System.Text.Json;
using TelriRel.Models;

namespace TelriRel.Services;

/// <summary>
/// Описание сервера и имя страны — то же, что показывает GUI.
/// </summary>
internal static class HbServerUtil
{
    /// <summary>
    /// True only for these three exact upper-case names; null and any other casing give false.
    /// </summary>
    public static bool IsComplexType(string? configType) =>
        configType is "CUSTOM" or "POLICYGROUP" or "PROXYCHAIN";

    /// <summary>Привести к верхнему регистру, fullwidth-буквы — к ASCII, кириллические
    /// двойники латиницы — к латинице, чтобы «ｕｓ» тоже сходилось с «US».</summary>
    private static char FoldAscii(char c)
    {
        // Upper-casing first lets lowercase fullwidth and Cyrillic letters reach the mappings
        // below: 'ｌ' becomes 'Ｌ' and then 'L', and 'а' becomes 'А' and then 'A'.
        c = char.ToUpperInvariant(c);
        if (c >= 'Ａ' && c <= 'Ｚ') c = (char)(c - 'Ａ' + 'A');   // FF21-FF3A → A-Z
        return c switch
        {
            // те же глифы, что в ASCII (хомоглифы)
            'А' => 'A', 'В' => 'B', 'Е' => 'E', 'К' => 'K', 'М' => 'M',
            'Н' => 'H', 'О' => 'O', 'Р' => 'P', 'С' => 'C', 'Т' => 'T', 'Х' => 'X',
            _ => c,
        };
    }

    /// <summary>Флаг из двух regional indicator (U+1F1E6..U+1F1FF) в начале строки → код страны
    /// и остаток имени после разделителей.</summary>
    public static bool TrySplitRegionalFlag(string? s, out string code, out string rest)
    {
        code = "";
        rest = s ?? "";
        if (string.IsNullOrEmpty(s)) return false;

        int i = 0, n = s.Length;
        while (i < n && IsSkippable(s[i])) i++;

        // Needs four UTF-16 units from i, forming two surrogate pairs, or it returns false with
        // rest still holding the whole string.
        if (i + 3 >= n || !char.IsSurrogatePair(s, i) || !char.IsSurrogatePair(s, i + 2)) return false;

        int c1 = char.ConvertToUtf32(s, i), c2 = char.ConvertToUtf32(s, i + 2);
        if (c1 < 0x1F1E6 || c1 > 0x1F1FF || c2 < 0x1F1E6 || c2 > 0x1F1FF) return false;

        // Each indicator's offset from U+1F1E6 is a letter index: U+1F1F1 and U+1F1FB give offsets
        // 11 and 21, so the code is "LV".
        code = new string(new[] { (char)('A' + c1 - 0x1F1E6), (char)('A' + c2 - 0x1F1E6) });

        int j = i + 4;                                       // пропускаем вторую пару
        while (j < n && (IsSkippable(s[j]) || s[j] is '_' or '-' or ':' or '|')) j++;
        // Unlike the two-letter path, no separator is needed after a flag; any separators and
        // spaces present are dropped, so rest may be empty.
        rest = s.Substring(j);
        return true;
    }

    /// <summary>Распознать префикс имени сервера как код страны: флаг-эмодзи либо две буквы
    /// (в том числе fullwidth или кириллические двойники), за которыми идёт хотя бы один
    /// разделитель: <c>LV-1…</c>, <c>ＬＶ …</c>. Нет флага/кода — возвращает false.</summary>
    public static bool TrySplitFlag(string? s, out string code, out string rest)
    {
        // When the flag path fails, it has already set code and rest; they are set again just
        // below.
        if (TrySplitRegionalFlag(s, out code, out rest)) return true;

        code = "";
        rest = s ?? "";
        if (string.IsNullOrEmpty(s)) return false;

        int i = 0, n = s.Length;
        while (i < n && IsSkippable(s[i])) i++;

        if (i >= n) return false;
        var first = FoldAscii(s[i]);                         // первый символ кода
        // Only invisible characters may sit between the two letters; a space there becomes the
        // second character and fails the range check.
        i++;
        while (i < n && IsInvisible(s[i])) i++;             // допускаем invisible ВНУТРИ кода
        if (i >= n) return false;
        var second = FoldAscii(s[i]);
        i++;
        // The check runs after folding, so Cyrillic and fullwidth look-alikes pass while digits
        // and other letters fail.
        if (first is < 'A' or > 'Z' || second is < 'A' or > 'Z') return false;

        int j = i, sep = 0;                                 // разделители после кода
        while (j < n && (IsSkippable(s[j]) || s[j] is '_' or '-' or ':' or '|'))
        {
            j++;
            sep++;
        }

        // At least one separator is required: "LV-1" gives code "LV" and rest "1", while "LVA" or
        // "Latvia" give false, so ordinary words are not split.
        if (sep == 0) return false;
        code = new string(new[] { first, second });
        rest = s.Substring(j);
        return true;
    }

    private static bool IsInvisible(char c)
    {
        var cat = char.GetUnicodeCategory(c);
        // Format covers zero-width characters and the byte order mark; the mark categories let a
        // combining sign next to a letter be skipped instead of read as a code letter.
        return cat == System.Globalization.UnicodeCategory.Format      // ZWSP/ZWJ/BOM
            || cat == System.Globalization.UnicodeCategory.Control
            || cat == System.Globalization.UnicodeCategory.NonSpacingMark
            || cat == System.Globalization.UnicodeCategory.SpacingCombiningMark
            || cat == System.Globalization.UnicodeCategory.EnclosingMark;
    }

    private static bool IsSkippable(char c)
    {
        // Tab and no-break space are checked directly; the separator categories below cover the
        // other Unicode spaces and line and paragraph breaks.
        if (c == ' ' || c == '\t' || c == '\u00A0') return true;     // обычный/nbsp
        if (IsInvisible(c)) return true;                              // Format/Control/Mark
        var cat = char.GetUnicodeCategory(c);
        return cat == System.Globalization.UnicodeCategory.SpaceSeparator
            || cat == System.Globalization.UnicodeCategory.LineSeparator
            || cat == System.Globalization.UnicodeCategory.ParagraphSeparator;
    }

    /// <summary>Описание «хост : порт» со скрытой частью адреса: для IPv6 остаются первые два
    /// сегмента и «:***», для IPv4/домена последний сегмент заменяется на «.***».</summary>
    public static string GenerateDescription(Profile p)
    {
        var srv = p.Server ?? "";
        var port = p.ServerPort ?? "";
        // With only a port, the host part ends up empty and the result is " : 443".
        if (srv.Length == 0 && port.Length == 0) return "";
        string host;
        // Any colon selects this branch: "2001:db8:1::1" keeps two segments and gives
        // "2001:db8:***".
        if (srv.Contains(':'))
        {
            var split = srv.Split(':');
            host = string.Join(":", split.Length > 2 ? split[..2] : split) + ":***";
        }
        else
        {
            var split = srv.Split('.');
            host = split.Length > 1 ? string.Join(".", split[..^1]) + ".***" : srv;
        }
        return host + " : " + port;
    }

    /// <summary>
    /// Matched against outbound protocol values ignoring case; outbounds with any other protocol
    /// are skipped.
    /// </summary>
    private static readonly string[] TypeNames =
        { "VMESS", "VLESS", "TROJAN", "SHADOWSOCKS", "SOCKS", "HTTP", "WIREGUARD", "HYSTERIA2", "CUSTOM", "POLICYGROUP", "PROXYCHAIN" };

    /// <summary>Из полного JSON сложного конфига — имя (remarks) и хост/порт первого outbound
    /// известного протокола. Нет хоста/порта — null.</summary>
    public static (string name, string? host, string? port) ParseCustom(string content)
    {
        // Invalid JSON throws from Parse and is not caught here; using disposes the document and
        // returns its pooled buffers.
        using var doc = JsonDocument.Parse(content);
        var root = doc.RootElement;

        var name = root.TryGetProperty("remarks", out var remarksEl) && remarksEl.ValueKind == JsonValueKind.String
            ? remarksEl.GetString() ?? ""
            : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();   // без remarks — имя из текущего времени

        // Without an outbounds array, the name is still returned, with a null host and port.
        if (!root.TryGetProperty("outbounds", out var outbounds) || outbounds.ValueKind != JsonValueKind.Array)
            return (name, null, null);

        foreach (var ob in outbounds.EnumerateArray())
        {
            if (ob.ValueKind != JsonValueKind.Object) continue;
            if (!ob.TryGetProperty("protocol", out var protoEl) || protoEl.ValueKind != JsonValueKind.String) continue;

            var proto = protoEl.GetString() ?? "";
            var known = false;
            foreach (var t in TypeNames)
            {
                if (proto.Equals(t, StringComparison.OrdinalIgnoreCase)) { known = true; break; }
            }
            if (!known) continue;

            // The first outbound with a known protocol decides the result; if it lacks a settings
            // object, later outbounds are not tried.
            if (!ob.TryGetProperty("settings", out var settings) || settings.ValueKind != JsonValueKind.Object)
                return (name, null, null);

            if (proto.Equals("WIREGUARD", StringComparison.OrdinalIgnoreCase))
            {
                // endpoint первого peer вида «хост:порт».
                if (settings.TryGetProperty("peers", out var peers) && peers.ValueKind == JsonValueKind.Array)
                {
                    foreach (var peer in peers.EnumerateArray())
                    {
                        if (peer.ValueKind == JsonValueKind.Object
                            && peer.TryGetProperty("endpoint", out var epEl) && epEl.ValueKind == JsonValueKind.String)
                        {
                            var ep = epEl.GetString() ?? "";
                            // Splits at the last colon so a bracketed IPv6 endpoint keeps its
                            // colons: "[::1]:51820" gives host "[::1]" and port "51820". With no
                            // colon, or one at position 0, the whole endpoint is the host and the
                            // port is null.
                            var i = ep.LastIndexOf(':');
                            if (i > 0) { return (name, ep[..i], ep[(i + 1)..]); }
                            return (name, ep.Length > 0 ? ep : null, null);
                        }
                    }
                }
                // Only the first peer with a string endpoint is read; if there is no such peer,
                // host and port are null.
                return (name, null, null);
            }

            var host = settings.TryGetProperty("address", out var a) && a.ValueKind == JsonValueKind.String ? a.GetString() : null;
            string? port = null;
            if (settings.TryGetProperty("port", out var pEl))
            {
                // The port may be written as a string or a number; numbers are read as Int32 and
                // turned back into text, and any other kind leaves the port null.
                port = pEl.ValueKind switch
                {
                    JsonValueKind.String => pEl.GetString(),
                    JsonValueKind.Number => pEl.GetInt32().ToString(),
                    _ => null,
                };
            }
            return (name, host, port);
        }
        return (name, null, null);
    }
}
