namespace BelsaLor;

/// <summary>Why a provider has stopped syncing.</summary>
public enum StopReason
{
    /// <summary>
    /// None is member 0, so a provider with no recorded reason reads as not stopped.
    /// </summary>
    None,
    CredentialRejected,
    CalendarMissing,
    SignInRequired,
}
