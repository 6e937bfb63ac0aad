namespace BelsaLor;

/// <summary>What <see cref="SignOut"/> found.</summary>
public enum SignOutOutcome
{
    /// <summary>The cached credentials were removed. Records the app made are untouched.</summary>
    Done,

    /// <summary>There was nothing cached.</summary>
    NothingCached,

    /// <summary>Nothing to do - for example that provider's own sign-in is set up for this PC.</summary>
    NotApplicable
}

/// <summary>
/// Message is what the user is shown.
/// </summary>
public sealed record SignOutResult(SignOutOutcome Outcome, string Message)
{
    /// <summary>
    /// Having nothing cached counts as signed out, because nothing is left to remove; NotApplicable
    /// does not.
    /// </summary>
    public bool SignedOut => Outcome is SignOutOutcome.Done or SignOutOutcome.NothingCached;
}
