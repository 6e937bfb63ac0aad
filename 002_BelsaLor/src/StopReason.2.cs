namespace BelsaLor;

/// <summary>Why the app has paused itself, which is not the same as the feed breaking.</summary>
public enum StopReason
{
    /// <summary>
    /// Not paused; sync runs on its normal schedule.
    /// </summary>
    None,

    /// The sign-in given was not taken. Do it again.
    CredentialRejected,

    /// The named calendar couldn't be found
    CalendarMissing,

    /// Never signed in on this machine. First-run state, nothing to resume on its own.
    SignInRequired,
}
