/*
 * Keeps an in-memory rolling log of the last 2000 lines, each with an ever-increasing id, and
 * raises Changed after every Add or Clear. It also appends each line to log.txt in the profile
 * directory, moving the file to log.old.txt once it exceeds 2 MiB. Snapshot copies the queue under
 * the lock, and Clear empties memory only.
 */
namespace TelriRel.Services;

internal static class HbLog
{
    private const int Cap = 2000;
    private static readonly object gate = new();
    private static readonly Queue<(long id, string line)> lines = new();
    private static long nextId;
    private static string? logPath;

    /// <summary>Fires on the calling (possibly background) thread.</summary>
    public static event Action? Changed;

    public static void Add(string tag, string message)
    {
        if (string.IsNullOrEmpty(message)) return;
        var line = $"[{DateTime.Now:MM-dd HH:mm:ss}] {tag}: {message}";
        lock (gate)
        {
            // Ids are never reset, not even by Clear.
            lines.Enqueue((++nextId, line));
            while (lines.Count > Cap) lines.Dequeue();
            // Under the same lock, so appends and the rotation never overlap and keep id order.
            ToFile(line);
        }
        try { Changed?.Invoke(); } catch { }
    }

    // One rolled file, size-capped.
    private static void ToFile(string line)
    {
        try
        {
            logPath ??= Path.Combine(ProfileStore.Dir, "log.txt");
            Directory.CreateDirectory(ProfileStore.Dir);
            var fi = new FileInfo(logPath);
            // The limit is 2,097,152 bytes. It is checked before appending, so the file may end
            // slightly above it.
            if (fi.Exists && fi.Length > 2 * 1024 * 1024)
            {
                var old = Path.Combine(ProfileStore.Dir, "log.old.txt");
                try { File.Delete(old); } catch { }
                try { File.Move(logPath, old); } catch { }
            }
            File.AppendAllText(logPath, line + Environment.NewLine);
        }
        catch { }
    }

    public static List<(long id, string line)> Snapshot()
    {
        lock (gate) return new List<(long, string)>(lines);
    }

    public static void Clear()
    {
        lock (gate) lines.Clear();
        try { Changed?.Invoke(); } catch { }
    }
}
