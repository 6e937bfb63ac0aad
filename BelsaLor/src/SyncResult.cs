namespace BelsaLor;

public enum SyncResult
{
    /// <summary>
    /// Ok is member 0, so default(SyncResult) reads as success. Disabled, Busy and NoCredential
    /// count as nothing having run and must not be folded into Ok or into a credential failure.
    /// </summary>
    Ok,
    Failed,

    /// <summary>The designated calendar is gone. NOT a credential problem — see
    /// <c>FindCalendar</c>: that case once showed a green row that hid this entirely.</summary>
    NoCalendar,

    Busy,

    /// <summary>There is no credential to use. Nothing having happened is also not a
    /// credential problem — it stays out of the health window.</summary>
    NoCredential,

    NeedsSignIn,

    /// <summary>Sync is turned off. Treated as "nothing ran" everywhere —
    /// the row goes grey, the recency clock is not advanced, and no prompt
    /// follows a switch the person flipped themselves. Without it, turning sync off left every
    /// provider displaying "Synced".</summary>
    Disabled,

    // The names the rebuild window uses for the same results.
    NotSignedIn = NeedsSignIn,
    NotConfigured = NoCredential,
    OutlookOff = Disabled,
}
