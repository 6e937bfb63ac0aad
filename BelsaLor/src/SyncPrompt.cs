namespace BelsaLor;

/// <summary>
/// Something to tell the person, distinct from a diagnostic the
/// status file carries.
/// </summary>
public enum SyncPrompt
{
    /// <summary>
    /// Nothing is member 0, so an unset prompt tells the person nothing. NothingRan and the sign-in
    /// prompts need explicit assignment.
    /// </summary>
    Nothing,
    Credential,
    OutlookCalendar,
    GoogleCalendar,

    /// <summary>Both providers were stopped, their sign-in tasks fired, and nothing
    /// ran — a sync-stop: the tray's Turn off sync menu, the service's
    /// shutdown, or the server-unreachable wind-down.</summary>
    NothingRan,
    Providers,
    OutlookSignIn,
    GoogleSignIn,

    // The names the main and Settings windows use for the same prompts.
    Credentials = Credential,
    Override = OutlookCalendar,
    GraphNoCalendar = OutlookCalendar,
    GoogleNoCalendar = GoogleCalendar,
    GraphSignIn = OutlookSignIn,
    NeverPicked = Providers,
    NoProvider = Providers,
    AllOff = NothingRan,
    NothingConfigured = NothingRan,
}
