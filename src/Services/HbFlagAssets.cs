/*
 * Loads flag PNGs from the app's assets by country code, ignoring case and mapping "UK" to "gb".
 * Every result is cached under a lock, including failed loads stored as null, so a missing flag is
 * never retried.
 */
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace TelriRel.Services;

internal static class HbFlagAssets
{
    private static readonly Dictionary<string, Bitmap?> cache = new();
    private static readonly Dictionary<string, string> alias = new() { ["UK"] = "gb" };

    public static Bitmap? For(string code)
    {
        var k = code.ToUpperInvariant();
        if (alias.TryGetValue(k, out var a)) k = a.ToUpperInvariant();
        var file = k.ToLowerInvariant();
        lock (cache)
        {
            if (cache.TryGetValue(file, out var b)) return b;
            try
            {
                using var s = AssetLoader.Open(new Uri($"avares://TelriRel/Assets/Flags/{file}.png"));
                b = new Bitmap(s);
            }
            catch { b = null; }
            cache[file] = b;
            return b;
        }
    }
}
