namespace BelsaLor;

/// <summary>One calendar provider. What ties a provider's settings entries to
/// its display, whether it is on, and its per-provider state keys.</summary>
/// <param name="Id">The stable code the CLI and scripts work in - "outlook",
/// "google". Never shown.</param>
/// <param name="SettingKey">The SyncX setting. "1" check / "0" uncheck.</param>
/// <param name="Label">Shown on a calendar ("Outlook", "Google Calendar").</param>
/// <param name="KeyPrefix">Prefix for each provider's state keys ("OutlookCalendarMissing" / "GoogleCalendarMissing").</param>
public sealed record ProviderDef(string Id, string SettingKey, string Label, string KeyPrefix);

/// <summary>
/// The set of calendar providers and the rules about combining them,
/// in one place.
///
/// Adding a provider: one entry in <see cref="All"/> and one key in
/// <see cref="SettingsSchema"/>.
/// </summary>
public static class Providers
{
    /// Calendar order the rows appear in the Now page. The UI reads this; it
    /// no longer keeps its own copy.
    public static readonly IReadOnlyList<ProviderDef> All =
    [
        new ProviderDef("outlook", "SyncOutlook", "Outlook", "Outlook"),
        new ProviderDef("google",  "SyncGoogle",  "Google Calendar",  "Google"),
    ];

    /// <summary>
    /// Ids are matched with ordinal comparison, so "Outlook" does not find "outlook".
    /// </summary>
    public static ProviderDef? Find(string id) => All.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.Ordinal));

    public static ProviderDef? FindBySettingKey(string settingKey) => All.FirstOrDefault(p => string.Equals(p.SettingKey, settingKey, StringComparison.Ordinal));

    public static bool IsEnabled(IDictionary<string, string> settings, string id)
    {
        var def = Find(id);
        return def is not null && IsEnabled(settings, def);
    }

    /// Uses the schema default when the key is not set.
    public static bool IsEnabled(IDictionary<string, string> settings, ProviderDef def)
        => SettingsSchema.Effective(settings, def.SettingKey) == "1";

    /// <summary>
    /// The result keeps the order of All, which is the order Describe and SampleFor rely on.
    /// </summary>
    public static IReadOnlyList<ProviderDef> Enabled(IDictionary<string, string> settings)
        => All.Where(p => IsEnabled(settings, p)).ToList();

    /// Whether the provider's SyncX key has ever been written, whatever its value.
    ///
    /// False on a fresh install: no SyncX key exists yet, so neither calendar
    /// has been chosen and nothing is favoured.
    public static bool EverChosen(IDictionary<string, string> settings, ProviderDef def)
        => settings.ContainsKey(def.SettingKey);

    /// <summary>
    /// An unknown id counts as never chosen.
    /// </summary>
    public static bool EverChosen(IDictionary<string, string> settings, string id)
    {
        var def = Find(id);
        return def is not null && EverChosen(settings, def);
    }

    /// <summary>
    /// This is true once any provider's key has been written, even when every one was written "0".
    /// </summary>
    public static bool EverChosen(IDictionary<string, string> settings)
        => All.Any(p => EverChosen(settings, p));

    /// <summary>
    /// A provider left unset counts as enabled when its schema default is "1".
    /// </summary>
    public static bool Any(IDictionary<string, string> settings)
        => All.Any(p => IsEnabled(settings, p));

    /// Turns one provider on. The others are left as they are; an unknown id
    /// changes nothing.
    public static void Enable(IDictionary<string, string> settings, string id)
    {
        var def = Find(id);
        if (def is null) return;
        settings[def.SettingKey] = "1";
    }

    /// Would turning this provider off leave none enabled?
    public static bool WouldDisableAll(IDictionary<string, string> settings, string settingKey, string newValue)
    {
        var changed = FindBySettingKey(settingKey);
        if (changed is null) return false;                       // unknown keys are not providers
        if (newValue == "1") return false;                       // turning one ON never disables all
        // The provider being changed counts as off whatever its stored value, so this is true when
        // it is the only one enabled.
        return All.All(p => p == changed || !IsEnabled(settings, p));
    }

    /// How the combined feed says who it is serving: a single label, or the
    /// enabled labels joined with " and ", in enumeration order. With none
    /// enabled it is "nothing" - never an empty string.
    public static string Describe(IDictionary<string, string> settings)
    {
        // With both enabled this reads "Outlook and Google Calendar", in All's order.
        var on = Enabled(settings);
        return on.Count switch
        {
            0 => "nothing",
            1 => on[0].Label,
            _ => string.Join(" and ", on.Select(p => p.Label)),
        };
    }

    /// The settings key that records a provider's target calendar as gone.
    /// Persisting it is what makes the CLI and a later launch say the same
    /// thing instead of waiting for the person to open a window first.
    public static string CalendarMissingKey(ProviderDef def) => def.KeyPrefix + "CalendarMissing";
    /// <summary>
    /// An unknown id gives "". Every caller tests the length first, so no stray key is ever read or
    /// written.
    /// </summary>
    public static string CalendarMissingKey(string id)
    {
        var def = Find(id);
        return def is null ? "" : CalendarMissingKey(def);
    }

    /// <summary>
    /// The flag counts as set only when its value is exactly "1".
    /// </summary>
    public static bool IsCalendarMissing(IDictionary<string, string> settings, string id)
    {
        var key = CalendarMissingKey(id);
        return key.Length > 0 && SettingsSchema.Effective(settings, key) == "1";
    }

    /// <summary>
    /// This writes to stored settings at once through AppSettings, unlike the Clear methods, which
    /// change the dictionary they are given.
    /// </summary>
    public static void SetCalendarMissing(string id)
    {
        var key = CalendarMissingKey(id);
        if (key.Length > 0) AppSettings.Set(key, "1");
    }

    /// <summary>The sentence half of the CalendarMissing pair - the key holds the
    /// state and says nothing, so this is what says what to DO about it. Said
    /// once here rather than once per surface. An unknown id gets "".</summary>
    public static string CalendarMissingRemedy(string id) => id switch
    {
        "outlook" => "Rebuild it, or choose a different one.",
        "google" => "Create a new one.",
        _ => "",
    };

    /// The provider examples are shown for: the first enabled one, or the
    /// first provider when none is enabled.
    public static ProviderDef SampleFor(IDictionary<string, string> settings)
        => Enabled(settings).FirstOrDefault() ?? All[0];

    /// CalendarMissingKey's other half: removes the record from the given settings.
    public static void ClearCalendarMissing(IDictionary<string, string> settings, string id)
    {
        // The key is removed rather than set to "0", so the schema default applies again.
        var key = CalendarMissingKey(id);
        if (key.Length > 0) settings.Remove(key);
    }

    // ------------------------------------------------------------------
    // SignInRequired
    // ------------------------------------------------------------------
    // Written by the sync path, read by the UI, cleared by the sync path
    // that has just signed it back in. Both levels exist for the same
    // reason CalendarMissing's do.

    public static string SignInRequiredKey(ProviderDef def) => def.KeyPrefix + "SignInRequired";

    /// <summary>
    /// An unknown id gives "" for the same reason as CalendarMissingKey.
    /// </summary>
    public static string SignInRequiredKey(string id)
    {
        var def = Find(id);
        return def is null ? "" : SignInRequiredKey(def);
    }

    public static bool IsSignInRequired(IDictionary<string, string> settings, string id)
    {
        var key = SignInRequiredKey(id);
        return key.Length > 0 && SettingsSchema.Effective(settings, key) == "1";
    }

    /// <summary>
    /// This writes to stored settings at once, like SetCalendarMissing.
    /// </summary>
    public static void SetSignInRequired(string id)
    {
        var key = SignInRequiredKey(id);
        if (key.Length > 0) AppSettings.Set(key, "1");
    }

    /// <summary>
    /// Only the dictionary passed in is changed. The caller saves it, as ClearSignInRequiredIfSet
    /// does through AppSettings.Update.
    /// </summary>
    public static void ClearSignInRequired(IDictionary<string, string> settings, string id)
    {
        var key = SignInRequiredKey(id);
        if (key.Length > 0) settings.Remove(key);
    }

    // No-op rather than a settings write on every cycle: the stored
    // settings are only updated when the flag is actually set.
    public static void ClearSignInRequiredIfSet(IDictionary<string, string> settings, string id)
    {
        // The check is made on the caller's dictionary, which can be older than what is stored. A
        // flag set since it was loaded stays set until the next cycle.
        if (!IsSignInRequired(settings, id)) return;
        AppSettings.Update(d => ClearSignInRequired(d, id));
    }
}
