namespace BelsaLor;

/// <summary>How a sign-out ended.</summary>
public enum SignOutOutcome
{
    Done,
    /// <summary>
    /// Signed out, but the heartbeat record was not removed.
    /// </summary>
    HeartbeatLeftBehind,
    Busy,
    Failed,
}
