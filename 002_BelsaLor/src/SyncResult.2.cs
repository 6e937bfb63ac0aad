namespace BelsaLor;

/// <summary>What happened on a sync.</summary>
public enum SyncResult
{
    /// The feed was read and the calendar brought in line with it.
    Ok,

    /// Something went wrong part way.
    Failed,

    /// The feed named a calendar that doesn't exist.
    NoCalendar,

    /// Another pass was already running.
    Busy,

    /// You're not signed in, so there's no login to read it with.
    NoCredential,

    /// The sign-in was rejected; it needs doing again.
    NeedsSignIn,

    /// You didn't ask for this one.
    Disabled,
}
