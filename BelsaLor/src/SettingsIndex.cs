namespace BelsaLor;

/// <summary>
/// What kind of control a setting shows as.
/// </summary>
public enum SettingKind { Bool, Int, Choice, Text }


/// <summary>
/// Where a setting applies.
/// </summary>
public enum SettingScope
{
    /// Only acted on for Outlook.
    OutlookOnly,

    /// Works for both calendars
    BothCalendars,

    /// <summary>
    /// Applies to this machine only, not to either calendar.
    /// </summary>
    Local,

    /// <summary>
    /// Controls how the trip feed is read.
    /// </summary>
    Feed,

    /// Only acted on for Google Calendar.
    GoogleOnly,

    /// <summary>
    /// Chooses which calendar providers to sync into.
    /// </summary>
    ProviderSelection,
}

/// <summary>
/// Which tab a setting belongs to.
/// </summary>
public enum SettingGroup
{
    /// <summary>
    /// Tab order follows the declaration order.
    /// </summary>
    GettingStarted,
    Startup,
    Sync,
    Notifications,
    Alerts,
    Calendar,
    Diagnostics,

    // The names the Settings and main windows use for the same sections.
    Start = GettingStarted,
    Licence = GettingStarted,
    Running = Startup,
    Choice = Sync,
    Notify = Notifications,
    Safety = Alerts,
    Appearance = Calendar,
    Troubleshooting = Diagnostics,
}
