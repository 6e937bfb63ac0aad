using BelsaLor;
using Xunit;

namespace BelsaLor.Tests;

/// <summary>The free trial and the paid subscription, as Subscription.Current() joins them.</summary>
public class SubscriptionTests : IDisposable
{
    public SubscriptionTests() => TestHome.Clean();

    /// <summary>
    /// Server is static, so it is cleared after each test and a handler one test set never reaches
    /// the next.
    /// </summary>
    public void Dispose() => Subscription.Server = null;

    [Fact]
    public void ANewInstall_IsInItsTrial_AndSyncs()
    {
        // On a clean home with no LastRunVersion, EnsureStarted starts the 30-day trial.
        Trial.EnsureStarted();

        var status = Subscription.Current();

        Assert.Equal(SubscriptionState.Trial, status.State);
        Assert.True(status.AllowsSync);
        Assert.Equal("Free trial: 30 day(s) left", StatusReport.SubscriptionHeadline(status));
    }

    [Fact]
    public void AnInstallThatRanBefore_WithNoTrialRecord_GetsNoNewTrial()
    {
        // A recorded LastRunVersion marks an install that ran before, and EnsureStarted then
        // starts no trial.
        AppSettings.Set("LastRunVersion", "1.0");

        Trial.EnsureStarted();

        Assert.Equal(TrialKind.NotStarted, Trial.Current().Kind);
        Assert.False(Subscription.Current().AllowsSync);
    }

    [Fact]
    public void ATrialPastItsDays_WithNoKey_StopsSyncing_WithTheSentenceTheUiShows()
    {
        var now = DateTimeOffset.UtcNow;

        // The trial began Days + 1 days ago, one day past its length, and Paid holds no activated
        // key.
        var status = Entitlement.Combine(Trial.Evaluate(now.AddDays(-Trial.Days - 1), now), Subscription.Paid());

        Assert.False(status.AllowsSync);
        Assert.Equal("Your free trial has ended", StatusReport.SubscriptionHeadline(status));
        Assert.StartsWith("The 30-day free trial has ended, so BelsaLor has stopped syncing.", status.Detail);
        // A clock set back before the trial began grants nothing either.
        Assert.Equal(TrialKind.Ended, Trial.Evaluate(now.AddDays(1), now).Kind);
    }

    [Fact]
    public async Task Activation_WithTheServerUnreachable_ReportsNetworkError_AndKeepsTheTrial()
    {
        Trial.EnsureStarted();
        // The handler throws on send, so the key reaches no server.
        Subscription.Server = new LicenceServerStandIn(reachable: false);

        var outcome = await Subscription.ActivateAsync("KEY-1234");

        Assert.Equal(ActivateResult.NetworkError, outcome.Result);
        // The failed activation leaves Paid at NotActivated, and the trial still lets the install
        // sync.
        Assert.Equal(SubscriptionState.NotActivated, Subscription.Paid().State);
        Assert.Equal(SubscriptionState.Trial, Subscription.Current().State);
    }

    [Fact]
    public async Task Activation_RefusedByTheServer_IsAnInvalidKey_AndActivatesNothing()
    {
        // The handler answers 400 with "not found". That is InvalidKey, not NetworkError.
        Subscription.Server = new LicenceServerStandIn(reachable: true);

        var outcome = await Subscription.ActivateAsync("KEY-1234");

        Assert.Equal(ActivateResult.InvalidKey, outcome.Result);
        Assert.Equal(SubscriptionState.NotActivated, Subscription.Paid().State);
    }
}
