namespace BelsaLor;

/// <summary>Subscription state, the client's mirror of the server's.
/// Trial and Active drive the operating
/// machinery; <see cref="Expired"/> winds it down.</summary>
public enum SubscriptionState
{
    /// <summary>
    /// NotActivated is member 0, so an unset state is neither Trial nor Active and does not drive
    /// the operating machinery.
    /// </summary>
    NotActivated,
    Trial,
    Active,
    ServerUnreachableInGrace,
    Expired,

    // The names the main and Settings windows use for the same states. The buy link that
    // RunningLow shows belongs to the trial: it runs out unless a key is entered.
    NotConfigured = NotActivated,
    RunningLow = Trial,
    Grace = ServerUnreachableInGrace,
    Ended = Expired,
}
