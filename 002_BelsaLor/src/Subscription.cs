namespace BelsaLor;

/// <summary>
/// The state of your subscription, as known by the most recent check with the activation
/// service. <see cref="StatusReport.SubscriptionHeadline"/> turns it into a headline, so the
/// settings page, the tray and the health report can never disagree about what has happened.
/// </summary>
/// <param name="State">What the activation service reported at the last successful check, or
/// what this PC is being told now.</param>
/// <param name="LicenseKey">The key that is activated on this PC, if any.</param>
/// <param name="LastGoodUtc">When the activation service last answered a check for this key.</param>
/// <param name="Detail">Sentence for the settings page.</param>
public sealed record SubscriptionStatus(
    SubscriptionState State,
    string LicenseKey,
    DateTimeOffset? LastGoodUtc,
    string Detail)
{
    /// <summary>Whether what this record says is allowed to keep sync running.</summary>
    public bool AllowsSync => State is
        SubscriptionState.Active or
        SubscriptionState.Trial or
        SubscriptionState.ActiveOffline;

    /// <summary>The status screen's headline for this state, when it has one of its own.
    /// <see langword="null"/> when it has none, which is where
    /// <see cref="StatusReport.SubscriptionHeadline"/> falls back to wording by state.</summary>
    public string? Headline { get; init; }
}

/// <summary>
/// What happened when a key was sent in. Surfaces directly in Settings, so <paramref
/// name="Message"/> is written for the person doing it, not for the log.
/// </summary>
/// <param name="Result">Whether the key is now in use on this PC.</param>
/// <param name="Message">Sentence to show the user, already worded appropriately for the
/// outcome.</param>
public sealed record ActivateOutcome(ActivateResult Result, string Message);
