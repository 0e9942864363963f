/*
 * Holds the Russian and English catalogues, loaded once from embedded JSON when the class is first
 * used, and answers lookups by flat key. Each lookup reads the language setting again through
 * Lang, so a language change applies to the next call without reloading. Strings and arrays fall
 * back from Russian to English, then to the key or an empty array; indexed items and plurals fall
 * back straight to the key. Arguments are applied through string.Format's positional slots.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using TelriRel.Services;

namespace TelriRel;

/// <summary>
/// RU/EN string catalog. Flat keys ("connect_btn"), "{placeholder}" arguments,
/// ICU-ish plurals ("one"/"few"/"many"/"other") and array lists. Embedded as
/// per-language JSON resources (strings-en.json, strings-ru.json).
/// </summary>
internal static class T
{
    private static readonly Dictionary<string, string> En = new();
    private static readonly Dictionary<string, string> Ru = new();
    private static readonly Dictionary<string, string[]> EnArr = new();
    private static readonly Dictionary<string, string[]> RuArr = new();
    private static readonly Dictionary<string, Dictionary<string, string>> EnPlu = new();
    private static readonly Dictionary<string, Dictionary<string, string>> RuPlu = new();

    static T()
    {
        Load("en", En, EnArr, EnPlu);
        Load("ru", Ru, RuArr, RuPlu);
    }

    /// <summary>
    /// Uses the first resource whose name ends with strings-{lang}.json; a missing resource leaves
    /// the dictionaries empty, but a found document needs strings, arrays and plurals objects,
    /// since GetProperty throws otherwise. JSON nulls become empty strings.
    /// </summary>
    private static void Load(string lang, Dictionary<string, string> s,
        Dictionary<string, string[]> a, Dictionary<string, Dictionary<string, string>> p)
    {
        var asm = Assembly.GetExecutingAssembly();
        string? name = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith($"strings-{lang}.json"));
        if (name is null) return;
        using var stream = asm.GetManifestResourceStream(name);
        if (stream is null) return;
        using var doc = JsonDocument.Parse(stream);
        foreach (var e in doc.RootElement.GetProperty("strings").EnumerateObject())
            s[e.Name] = e.Value.GetString() ?? "";
        foreach (var e in doc.RootElement.GetProperty("arrays").EnumerateObject())
            a[e.Name] = e.Value.EnumerateArray().Select(e => e.GetString() ?? "").ToArray();
        foreach (var e in doc.RootElement.GetProperty("plurals").EnumerateObject())
            p[e.Name] = e.Value.EnumerateObject().ToDictionary(e => e.Name, e => e.Value.GetString() ?? "");
    }

    /// <summary>
    /// Only an explicit ru forces Russian; any other stored value but auto, say de, gives en, and
    /// auto follows the UI culture's two-letter code.
    /// </summary>
    public static string Lang
    {
        get
        {
            var pref = HbSettings.GetString("pref_language", "auto");
            return pref == "ru" ? "ru"
                : pref != "auto" ? "en"
                : (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru" ? "ru" : "en");
        }
    }

    /// <summary>{placeholder} interpolation; missing key → key itself.</summary>
    public static string S(string key, params object[] args)
    {
        // A key missing in the current language tries English, then the key itself; a template
        // that string.Format rejects is returned unformatted.
        if (!(Lang == "ru" ? Ru : En).TryGetValue(key, out var v))
            En.TryGetValue(key, out v);
        v ??= key;
        if (args.Length > 0)
            try { v = string.Format(CultureInfo.CurrentCulture, v, args); }
            catch (FormatException) { }
        return v;
    }

    public static string[] Arr(string key) =>
        (Lang == "ru" ? RuArr : EnArr).TryGetValue(key, out var a) ? a
        : EnArr.TryGetValue(key, out var b) ? b : [];

    public static string A(string key, int index)
    {
        var a = (Lang == "ru" ? RuArr : EnArr).TryGetValue(key, out var v) ? v : null;
        // The unsigned cast also rejects negative indexes, so -1 or an index past the end returns
        // the key; there is no English fallback here.
        return a is not null && (uint)index < (uint)a.Length ? a[index] : key;
    }

    /// <summary>ICU-style pluralisation: "3 streams", "1 вкладка", "2 вкладки", "5 вкладок". {0} = number.</summary>
    public static string P(string key, int n)
    {
        if (!(Lang == "ru" ? RuPlu : EnPlu).TryGetValue(key, out var cats))
            return key;
        // English uses one only for exactly 1; for n=5 Russian picks many, and a category missing
        // from the entry falls back to other, then to the key.
        string cat = Lang == "ru" ? RuQuantity(n) : (n == 1 ? "one" : "other");
        if (!cats.TryGetValue(cat, out var v)) cats.TryGetValue("other", out v);
        v ??= key;
        try { v = string.Format(CultureInfo.CurrentCulture, v, n); } catch (FormatException) { }
        return v;
    }

    /// <summary>
    /// Works on the last digit and last two digits: 21 gives one, 22 few, 12 many through the
    /// 11..14 rule, 25 many; a negative n yields negative remainders and lands in other.
    /// </summary>
    private static string RuQuantity(int n)
    {
        int mod10 = n % 10, mod100 = n % 100;
        if (mod10 == 1 && mod100 != 11) return "one";
        if (mod10 is >= 2 and <= 4 && mod100 is < 12 or > 14) return "few";
        if (mod10 == 0 || (mod10 is >= 5 and <= 9) || (mod100 is >= 11 and <= 14)) return "many";
        return "other";
    }
}
