namespace BelsaLor;

/// <summary>
/// Where a preference is edited.
/// </summary>
public enum SettingScope
{
    /// <summary>Offered in Settings only.</summary>
    SettingsPane,
    /// <summary>Edited in the portal and synced down; the pane offers no control.</summary>
    Portal,
    /// <summary>The schedule key.</summary>
    Schedule,
    /// <summary>The integration credentials.</summary>
    Credential
}

/// <summary>Which section of the pane a preference sits in.</summary>
public enum SettingGroup
{
    /// <summary>The pre-event alert and how long it stays.</summary>
    Notifications,
    /// <summary>After-meeting notes.</summary>
    Recording,
    /// <summary>Local user experience.</summary>
    UserInterface,
    /// <summary>Background operation and startup.</summary>
    Background,
    /// <summary>Security and privacy preferences.</summary>
    Privacy,
    /// <summary>Outlook switch, calendar, shortcut path.</summary>
    TheApp,
    /// <summary>Login status, Sign in and out — not a saved value.</summary>
    Account,
    /// <summary>Task routing and credentials.</summary>
    Tasks
}

/// <summary>
/// Describes one preference: how its stored string is validated, where it is edited and how its row
/// is shown.
/// </summary>
public sealed record SettingDef(
    string Key,
    SettingKind Kind,
    string Label,
    /// <summary>The stored value, which is what an untouched field saves back as too.</summary>
    string Default,
    SettingScope Scope,
    SettingGroup Group = SettingGroup.Notifications,
    int? Min = null,
    int? Max = null,
    string[]? Choices = null,
    /// <summary>An explanatory sentence shown with the setting.</summary>
    string? Note = null,
    /// <summary>Indent the row beneath the field it qualifies.</summary>
    bool Sub = false)
{
    /// <summary>Does <paramref name="value"/> fit this setting's kind and bounds? A null value never does.</summary>
    public bool IsValid(string? value)
    {
        if (value is null) return false;

        switch (Kind)
        {
            case SettingKind.Bool:
                // Booleans are stored only as "0" or "1"; values such as "true" fail.
                return value is "0" or "1";

            case SettingKind.Int:
                // Min and Max are inclusive; a missing bound leaves that side open.
                if (!int.TryParse(value, out var n)) return false;
                if (Min is { } min && n < min) return false;
                if (Max is { } max && n > max) return false;
                return true;

            case SettingKind.Choice:
                // Matching is exact and case-sensitive; a Choice setting with no list accepts
                // nothing.
                return Choices is not null && Array.Exists(Choices, c => string.Equals(c, value, StringComparison.Ordinal));

            default:
                // Other kinds have no grammar worth policing here.
                return true;
        }
    }
}
