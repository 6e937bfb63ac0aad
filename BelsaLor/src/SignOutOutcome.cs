using System.Diagnostics.CodeAnalysis;

namespace BelsaLor;

/// <summary>What <see cref="SignOutController.TryBegin"/> decided to do, so the
/// caller can say something accurate instead of an unconditional success toast.</summary>
public enum SignOutOutcome
{
    /// <summary>
    /// Done is member 0, so default(SignOutOutcome) reads as success. Callers must set the outcome
    /// explicitly, or Busy and Failed could be lost.
    /// </summary>
    Done,

    /// <summary>De-registration finished but the server ack could not be confirmed in
    /// the time allowed. See <see cref="SignOutController.TryBegin"/> for why this
    /// outcome is distinct from <see cref="Failed"/> even though the connector has
    /// already been signed out by this point.</summary>
    HeartbeatLeftBehind,

    Busy,
    Failed,
}
