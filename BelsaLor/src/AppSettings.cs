using System.Text.Json;

namespace BelsaLor;

/// <summary>
/// settings.json. Every setting write goes through the guarded <see cref="Update"/>:
/// read, mutate, atomic write, under a named mutex, and never a write back from a
/// failed read.
/// </summary>
public static class AppSettings
{
    static string _path = "";
    static string MutexName => @"Local\" + Product.Current.Name + "SettingsFile";
    const int WriteAttempts = 4;

    /// <summary>Overrides the settings path. Empty means AppPaths.Settings.</summary>
    public static void Init(string path) => _path = path;

    public static string Path => _path.Length > 0 ? _path : AppPaths.Settings;

    /// <summary>
    /// The settings file as it stands, or an empty dictionary if it is missing OR
    /// THREW on read (held open by another process, partial content, or damaged JSON).
    /// For callers that only want an observation and nothing to write back;
    /// <see cref="Update"/> uses <see cref="TryLoad"/> instead.
    /// </summary>
    public static Dictionary<string, string> Load()
        => TryLoad(out var d) ? d : new Dictionary<string, string>();

    /// <summary>
    /// True when the file parsed CLEANLY, OR did not exist at all (a genuine first
    /// run - nothing to lose by starting empty). False ONLY when the file EXISTS and
    /// ReadAllText or the JSON parse threw. Out-parameter is the empty dictionary
    /// in the false case.
    /// </summary>
    internal static bool TryLoad(out Dictionary<string, string> d)
    {
        // The false path reassigns d to a new empty dictionary, so it never carries part of a
        // parse.
        d = new Dictionary<string, string>();
        try
        {
            // A missing file counts as success, since starting empty loses nothing.
            if (!File.Exists(Path)) return true;
            // A JSON null document gives an empty dictionary rather than null.
            d = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path)) ?? new();
            return true;
        }
        catch { d = new Dictionary<string, string>(); return false; }
    }

    /// <summary>
    /// Load, apply <paramref name="mutate"/>, atomically write back - under one
    /// named mutex so a concurrent writer in another process queues instead.
    /// Named Local\ not Global\: a session-wide name is the right scope and avoids
    /// needing SeCreateGlobalPrivilege. If the lock can't be taken within 5s the write
    /// is DROPPED and logged, never run unguarded.
    /// </summary>
    public static bool Update(Action<Dictionary<string, string>> mutate)
    {
        // The named mutex spans processes; the using disposes it only after the finally has
        // released it.
        using var mutex = new Mutex(false, MutexName);
        bool taken = false;
        try
        {
            try { taken = mutex.WaitOne(TimeSpan.FromSeconds(5)); }
            catch (AbandonedMutexException) { taken = true; }   // WE hold it - the prior owner just died without ever releasing
            if (!taken)
            {
                Logger.Log("Settings write SKIPPED: could not take the settings lock within 5s. The change was dropped; it will be re-applied by whatever sets it next.");
                return false;
            }
            // Dropping the write here keeps a failed read from overwriting every other setting
            // with an empty file.
            if (!TryLoad(out var d))
            {
                Logger.Log("Settings write SKIPPED: settings.json exists but could not be read (held open by another program for a moment, or damaged). Writing from an empty read would wipe every other setting, so the change was dropped; it will be re-applied by whatever sets it next.");
                return false;
            }
            mutate(d);
            var json = JsonSerializer.Serialize(d, new JsonSerializerOptions { WriteIndented = true });
            WriteAtomic(Path, json);
            return true;
        }
        catch (Exception e) { Logger.Log("Settings write FAILED (continuing): " + e.Message); return false; }
        finally
        {
            // Released only when taken, since ReleaseMutex throws if this thread does not own it.
            if (taken) mutex.ReleaseMutex();
        }
    }

    // Writing to a sibling path and only renaming the finished file in means a
    // concurrent reader sees either the previous committed file or the new one -
    // never a partial settings.json.
    static void WriteAtomic(string path, string json)
    {
        // A fixed ".tmp" name is safe only because every write runs under the settings mutex.
        var tmp = path + ".tmp";
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                File.WriteAllText(tmp, json);
                // The move replaces the target in one step, so readers never see a half-written
                // file.
                File.Move(tmp, path, overwrite: true);
                return;
            }
            catch (Exception e) when (attempt < WriteAttempts
                && (e is IOException || e is UnauthorizedAccessException))
            {
                Thread.Sleep(attempt * 25);   // 25, 50, 75 ms - nothing here is latency-sensitive
            }
        }
    }

    /// <summary>Convenience single-value set.</summary>
    public static bool Set(string key, string value)
        => Update(d => d[key] = value);

    /// <summary>
    /// Only the exact string "1" reads as true; any other stored value is false.
    /// </summary>
    public static bool GetBool(Dictionary<string, string> s, string k, bool def = false)
        => s.TryGetValue(k, out var v) ? v == "1" : def;

    public static int GetInt(Dictionary<string, string> s, string k, int def)
        => s.TryGetValue(k, out var v) && int.TryParse(v, out var n) ? n : def;

    /// <summary>
    /// The pre-departure window in minutes, with the legacy AlarmHours value still
    /// honoured so a settings file written by an older version does not silently lose
    /// its setting. Falls back to 120 (2h).
    /// </summary>
    public static int AlarmMinutes(Dictionary<string, string> s)
    {
        // Minute values under 15 are ignored and fall through to AlarmHours, then the default.
        if (s.TryGetValue("AlarmMinutes", out var m) && int.TryParse(m, out var minutes) && minutes >= 15)
            return minutes;
        // Example: AlarmHours "3" with no valid AlarmMinutes gives 180.
        if (s.TryGetValue("AlarmHours", out var h) && int.TryParse(h, out var hours) && hours >= 1)
            return hours * 60;
        return 120;
    }

    public static DescriptionPreset Preset(Dictionary<string, string> s)
        => s.GetValueOrDefault("Preset", "Full") switch
        {
            "Compact"     => DescriptionPreset.Compact,
            "FlightsOnly" => DescriptionPreset.FlightsOnly,
            "Raw"         => DescriptionPreset.Raw,
            _             => DescriptionPreset.Full,
        };
}
