namespace BelsaLor;

/// <summary>
/// Where the paid licence stands, deciding whether sync may continue.
/// </summary>
public enum SubscriptionState
{
    /// <summary>
    /// No trial or subscription begun yet.
    /// </summary>
    NotActivated,

    Trial,

    // Subscription has started - can keep syncing
    Active,

    // The server couldn’t be reached, but there’s a grace period so can continue working while reconnecting.
    ServerUnreachableInGrace,

    // Access has ended
    Expired,
}
