namespace BelsaLor;

/// <summary>
/// Member order fixes the numeric values, so reordering changes any stored or compared group
/// numbers.
/// </summary>
public enum SettingGroup
{
    GettingStarted,
    Startup,
    Sync,
    Notifications,
    Alerts,
    Calendar,
    Diagnostics,
}

public enum SettingKind
{
    Bool,
    Int,
    Choice,
    Text,
}

public enum SettingScope
{
    OutlookOnly,
    BothCalendars,
    Local,
    Feed,
    GoogleOnly,
    ProviderSelection,
}
