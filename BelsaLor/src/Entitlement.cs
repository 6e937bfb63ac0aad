namespace BelsaLor;

/// <summary>
/// What this install may do, from the free trial and the paid subscription together.
/// </summary>
public static class Entitlement
{
    /// <summary>
    /// A paid subscription that allows syncing decides on its own. Otherwise a running trial
    /// allows syncing as <see cref="SubscriptionState.Trial"/>; an ended one says so in place of
    /// the paid status's own words, while that status (no key, or one that lapsed) stays.
    /// </summary>
    public static SubscriptionStatus Combine(TrialStatus trial, SubscriptionStatus paid)
    {
        if (paid.AllowsSync) return paid;
        if (trial.Kind == TrialKind.Active)
            return new(SubscriptionState.Trial, paid.LicenseKey, paid.LastGoodUtc,
                $"{Product.Current.Name} is in its free trial, with {trial.DaysLeft} day(s) left. " +
                "Enter a license key in Settings any time to keep syncing after it ends.")
            { Headline = $"Free trial: {trial.DaysLeft} day(s) left" };
        if (trial.Kind == TrialKind.Ended && paid.State == SubscriptionState.NotActivated)
            return paid with
            {
                Detail = $"The {Trial.Days}-day free trial has ended, so {Product.Current.Name} has stopped syncing. " +
                         $"Your {FeedProvider.Current.EventNounPlural} are still in your calendar; enter a license key in Settings to keep them updated.",
                Headline = "Your free trial has ended",
            };
        return paid;
    }
}
