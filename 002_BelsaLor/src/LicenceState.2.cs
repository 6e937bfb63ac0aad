namespace BelsaLor;

/// <summary>How good the local licence record is.</summary>
public enum LicenceState
{
    /// No machine key or licence server is configured at all.
    NotConfigured,

    /// Configured, but no licence file is present.
    Missing,

    /// The file exists but could not be read; it is left untouched.
    Unreadable,

    /// Not validly signed by us.
    Invalid,

    /// The licence hasn't started yet.
    NotYetValid,

    /// Not valid for this machine's key.
    WrongMachine,

    /// The expiry passed and the subscription grace has ended.
    Expired,

    /// Signed, current, and for this machine.
    Valid,
}
