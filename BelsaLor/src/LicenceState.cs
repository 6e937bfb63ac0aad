namespace BelsaLor;

/// <summary>
/// NotConfigured is member 0, so default(LicenceState) means local mode rather than Valid. Valid
/// comes last.
/// </summary>
public enum LicenceState
{
    /// <summary>Local mode — no server configured, nothing licensed. Syncs still
    /// run (VELRANEX),
    /// but the tray shows a "no licence" notice.</summary>
    NotConfigured,
    Missing,
    Unreadable,
    Invalid,
    NotYetValid,
    WrongMachine,
    Expired,
    Valid,
}
