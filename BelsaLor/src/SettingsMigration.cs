namespace BelsaLor;

/// <summary>
/// Upgrades stored settings to the current shape, exactly once per file.
/// </summary>
/// <remarks>
/// Defaults cannot express this: a default supplies a value where the key is absent, while correcting
/// a meaning requires rewriting one that is already present. Each file records the shape it was
/// written under, so every upgrade runs once rather than on every load.
/// </remarks>
public static class SettingsMigration
{
    /// <summary>The shape this build writes.</summary>
    public const int Current = 2;

    public const string VersionKey = "SettingsVersion";

    /// <summary>A missing or unreadable marker means a file from before versioning, which is shape 0.</summary>
    public static int VersionOf(IDictionary<string, string> settings)
    {
        // Zero, negative and non-numeric markers all count as shape 0, so every upgrade runs on
        // them.
        if (!settings.TryGetValue(VersionKey, out var raw) || !int.TryParse(raw, out var v) || v <= 0) return 0;
        return v;
    }

    /// <summary>
    /// Applies any outstanding upgrades in one locked update, and returns the version now in effect.
    /// </summary>
    public static int Apply(Action<string>? log = null)
    {
        // An already-current file needs no lock at all.
        var stored = VersionOf(AppSettings.Load());
        // A file written by a newer build reports its own higher version and is never downgraded.
        if (stored >= Current) return stored;

        var ended = 0;
        AppSettings.Update(d =>
        {
            // Re-read inside the lock, because the unlocked check above may be stale by the time
            // the update runs.
            var version = VersionOf(d);
            if (version >= Current)           // another process got here first
            {
                ended = version;
                return;
            }
            // Steps run in ascending order within one update, so a shape-0 file passes through To1
            // and then To2 before the marker is written.
            if (version < 1) To1(d, log);
            // The starting version is passed on because To2 treats a file from before versioning
            // differently from a shape-1 file.
            if (version < 2) To2(version, d, log);
            // The marker is written in the same update as the changes, so an upgrade is never
            // recorded without its data or rerun after it.
            d[VersionKey] = Current.ToString();
            ended = Current;
            log?.Invoke($"Settings schema: version {version} -> {Current}.");
        });
        return ended;
    }

    /// <summary>
    /// Version 2 makes what happens in Outlook a visible choice.
    /// </summary>
    /// <remarks>
    /// An install that already chose an Outlook calendar has Outlook syncing recorded explicitly, so it
    /// keeps working. One that never chose anything has nothing to map, so it is left unset and asked.
    /// </remarks>
    private static void To2(int from, IDictionary<string, string> d, Action<string>? log)
    {
        // A shape-0 file is treated as a first launch, so no Outlook choice is inferred for it.
        if (from == 0) return;                                // a first launch asks anyway
        if (d.ContainsKey("SyncOutlook")) return;             // already recorded deliberately

        // Whitespace-only values count as never chosen, as Stored trims them.
        if (Stored(d, "CalendarId").Length == 0 && Stored(d, "CalendarName").Length == 0)
        {
            log?.Invoke("Settings migration: no Outlook calendar was ever chosen here, so nothing was being written to Outlook. " +
                Product.Current.Name + " will ask which calendar service you use instead of assuming.");
            return;
        }

        d["SyncOutlook"] = "1";
        log?.Invoke("Settings migration: Outlook syncing was relying on the old default and is now recorded explicitly, so it keeps working.");
    }

    private static string Stored(IDictionary<string, string> d, string key)
    {
        if (!d.TryGetValue(key, out var value)) return "";
        return (value ?? "").Trim();
    }

    /// <summary>
    /// AlarmHours becomes AlarmMinutes.
    /// </summary>
    /// <remarks>
    /// The old key is removed once migrated rather than read as a fallback: keeping two keys that
    /// mean the same thing is how they drift apart.
    /// </remarks>
    private static void To1(IDictionary<string, string> d, Action<string>? log)
    {
        // The old key is removed before validation, so even an unusable value is not migrated
        // again.
        if (!d.TryGetValue("AlarmHours", out var legacy)) return;
        d.Remove("AlarmHours");

        // Zero, negative and non-numeric hours are discarded without writing AlarmMinutes.
        if (!int.TryParse(legacy, out var hours) || hours < 1)
        {
            log?.Invoke("Settings migration: discarded an unusable AlarmHours value ('" + legacy + "').");
            return;
        }
        if (d.TryGetValue("AlarmMinutes", out var current))
        {
            // An explicit minutes value takes precedence, so the hours figure is simply dropped.
            log?.Invoke($"Settings migration: dropped legacy AlarmHours ({hours}); " +
                $"AlarmMinutes was already set to {current}.");
            return;
        }

        var def = SettingsSchema.Find("AlarmMinutes");
        // Without a schema entry the bounds fall back to 1 and int.MaxValue.
        var min = def?.Min ?? 1;
        var max = def?.Max ?? int.MaxValue;
        // For example, 3 hours becomes 180 minutes; the product is clamped to AlarmMinutes' range
        // before saving.
        var migrated = hours * 60;
        var value = Math.Clamp(migrated, min, max);

        d["AlarmMinutes"] = value.ToString();
        log?.Invoke(value == migrated
            ? $"Settings migration: AlarmHours {hours} -> AlarmMinutes {migrated}."
            : $"Settings migration: AlarmHours {hours} -> AlarmMinutes {migrated}, " +
              $"clamped to {value} by the allowed range.");
    }
}
