using System.Diagnostics.CodeAnalysis;

namespace BelsaLor;

/// <summary>What <see cref="SignOut"/> did, so the
/// caller can say something accurate instead of an unconditional success toast.</summary>
public enum SignOutOutcome
{
    /// <summary>
    /// Done is member 0, so default(SignOutOutcome) reads as success. Callers must set the outcome
    /// explicitly, or Busy and Failed could be lost.
    /// </summary>
    Done,

    /// <summary>Signed out, but the heartbeat marker could not be removed from the
    /// calendar. Distinct from <see cref="Failed"/>: the provider has
    /// already been signed out by this point.</summary>
    HeartbeatLeftBehind,

    Busy,
    Failed,
}
