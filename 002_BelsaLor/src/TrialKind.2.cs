namespace BelsaLor;

/// <summary>Where a trial stands.</summary>
public enum TrialKind
{
    /// Not started.
    NotStarted,

    /// <summary>
    /// Trial running and sync allowed.
    /// </summary>
    Active,

    /// <summary>
    /// Trial over; sync stops without a subscription.
    /// </summary>
    Ended,
}
