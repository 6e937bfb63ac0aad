using System.Globalization;

namespace BelsaLor;

/// <summary>Timestamped snapshot archive of the upstream feed, with retention pruning.</summary>
public static class SnapshotStore
{
    // ----- Snapshots -----
    // A timestamped copy of the upstream feed, archived so the history is browsable on disk
    // (snapshots\ in the cache folder). Each file name carries WHEN it was saved, the old and new
    // hashes and the event count. On by default.

    public const bool DefaultOn = true;
    public const string DefaultRetain = "30d";

    public static string Dir(string cacheDir) => Path.Combine(cacheDir, "snapshots");

    /// <summary>Archive the raw feed, then prune by the retain spec.</summary>
    public static void Save(string dir, string rawIcs, string? oldHash, string newHash, int eventCount, string retain, Action<string> log)
    {
        try
        {
            Directory.CreateDirectory(dir);
            // time-first, so the newest-first order is the natural one in a file browser.
            var name = $"{DateTime.Now.ToString("yyyy-MM-dd_HHmm-ss", CultureInfo.InvariantCulture)}__" +
                       $"{(string.IsNullOrEmpty(oldHash) ? "none" : oldHash)}_to_{newHash}__{eventCount}events.ics";
            // Pruning runs after the write, so with a count spec of "1" the new file is the one
            // kept.
            AtomicFile.Write(Path.Combine(dir, name), rawIcs);
            var pruned = Prune(dir, retain);
            log($"Snapshot saved: {name}{(pruned > 0 ? $" ({pruned} old removed)" : "")}");
        }
        catch (Exception ex) { log($"Snapshot save failed (continuing): {ex.Message}"); }
    }

    /// <summary>retain spec: "30d" / "14d" (by age) or "90" (keep newest N). Returns how many files were removed.</summary>
    public static int Prune(string dir, string retain)
    {
        // Newest first, so Skip(keep) leaves the newest N.
        var files = new DirectoryInfo(dir).GetFiles("*.ics").OrderByDescending(f => f.LastWriteTime).ToList();
        var old = new List<FileInfo>();
        // "30d" deletes files older than 30 days; "0d", "-5", "abc" or "" match neither branch and
        // delete nothing.
        if (retain.EndsWith("d", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(retain[..^1], out var days) && days > 0)
        {
            var cutoff = DateTime.Now.AddDays(-days);
            old = files.Where(f => f.LastWriteTime < cutoff).ToList();
        }
        else if (int.TryParse(retain, out var keep) && keep > 0)
            old = files.Skip(keep).ToList();
        var removed = 0;
        // A file that cannot be deleted is skipped and left out of the count.
        foreach (var f in old) { try { f.Delete(); removed++; } catch { } }
        return removed;
    }

    /// <summary>Snapshot count + total bytes (0 if the folder doesn't exist).</summary>
    public static (int Count, long Bytes) Stats(string dir)
    {
        try
        {
            // A missing folder throws here and is reported as (0, 0).
            var files = new DirectoryInfo(dir).GetFiles("*.ics");
            return (files.Length, files.Sum(f => f.Length));
        }
        catch { return (0, 0); }
    }

    /// <summary>True for a well-formed retain spec: "Nd" with N &gt; 0, or a bare "N" with N &gt; 0.</summary>
    public static bool Valid(string retain)
    {
        if (retain.EndsWith("d", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(retain[..^1], out var d) && d > 0) return true;
        // Uses the same rules as Prune, so any spec that passes here really prunes.
        return int.TryParse(retain, out var k) && k > 0;
    }

}

/// <summary>
/// Kernel object names that are stable for one install, so each install has its own mutex and
/// wait handles.
/// </summary>
public static class StableName
{
    /// <summary>
    /// A session-local (Local\) kernel object name for this install: the prefix plus a hash of the
    /// install folder.
    /// </summary>
    public static string For(string prefix) => "Local\\" + prefix + "_" + StableHash(AppPaths.Root);

    /// <summary>FNV-1a, 32-bit, over the lower-cased text, as eight upper-case hex digits.</summary>
    public static string StableHash(string s)
    {
        unchecked
        {
            // FNV offset basis and prime; unchecked lets the multiply wrap at 32 bits.
            // Lower-casing makes paths differing only in case share a name.
            uint hash = 2166136261;
            foreach (char c in s.ToLowerInvariant())
            {
                hash ^= c;
                hash *= 16777619;
            }
            // Always eight digits, for example 0 becomes "00000000".
            return hash.ToString("X8");
        }
    }
}
