namespace BelsaLor;

/// <summary>
/// Tray icon tint, picked from sync health; Idle when nothing is running.
/// </summary>
public enum TrayIconKind { Healthy, Warning, Problem, Idle }

/// <summary>Which preference, if any, a setup question is asking about.</summary>
public enum SyncPrompt
{
    Nothing,
    Credential,
    OutlookCalendar,
    GoogleCalendar,
    NothingRan,
    Providers,
    OutlookSignIn,
    GoogleSignIn,
}
