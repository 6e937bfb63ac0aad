namespace BelsaLor;

/// <summary>
/// How a sign-out went - which decides the message, and whether anything changed at all.
/// </summary>
public enum SignOutOutcome
{
    /// <summary>
    /// The sign-out completed and something was removed.
    /// </summary>
    SignedOut,
    /// <summary>
    /// There was nothing to sign out of; this still counts as signed out.
    /// </summary>
    AlreadySignedOut,
    /// <summary>
    /// The sign-out attempt did not complete.
    /// </summary>
    Failed,
}

/// <summary>
/// What a sign-out attempt produced - for whichever UI asked: a toast, an error state, or
/// a log line.
/// </summary>
public sealed record SignOutResult(SignOutOutcome Outcome, string Message)
{
    /// <summary>
    /// AlreadySignedOut counts as success, so callers treat "nothing to do" the same as a completed
    /// sign-out.
    /// </summary>
    public bool SignedOut => Outcome is SignOutOutcome.SignedOut or SignOutOutcome.AlreadySignedOut;
}
