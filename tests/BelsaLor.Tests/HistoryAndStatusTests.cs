using BelsaLor;
using Xunit;

namespace BelsaLor.Tests;

/// <summary>The flight history, the change email and the status the main window shows.</summary>
public class HistoryAndStatusTests
{
    public HistoryAndStatusTests() => TestHome.Clean();

    [Fact]
    public void TheFlightHistory_KeepsPastTripsAcrossMerges_AndKnowsWhichACalendarLacks()
    {
        var first = IcsParser.Parse(TripTests.Feed(), new DateTime(2026, 10, 1));
        var later = IcsParser.Parse(TripTests.Feed().Replace("W1234-20261102", "W9999-20261104")
            .Replace("20261102T", "20261104T").Replace("20261103T", "20261105T"), new DateTime(2026, 10, 1));

        EventArchive.Merge(AppPaths.Archive, first);
        EventArchive.Merge(AppPaths.Archive, later);
        var archive = EventArchive.Load(AppPaths.Archive);

        Assert.Equal(3, EventArchive.Stats(AppPaths.Archive).Count);
        Assert.Equal(new[] { "U1234-W9999-20261104" },
            HistoryRestore.Missing(archive, new[] { "U1234-W1234-20261102", "U1234-CalendarReserve-20261105" }).Select(e => e.Uid));
    }

    [Fact]
    public void TheChangeEmail_SpeaksEachEditionsWords()
    {
        var belsaLor = ChangeEmail.Compose(new[] { "Added trip: W1234 (Nov02 06:15)", "Removed trip: W5678 (Nov09 05:00)" });
        Product.Current = PortalCalProduct.Instance;
        FeedProvider.Current = GenericFeedProvider.Instance;
        var portalCal = ChangeEmail.Compose(new[] { "Added: Team meeting (Nov02 09:00)" });

        Assert.Equal("BelsaLor: VELRANEX+ Schedule Change (2 changes)", belsaLor.Subject);
        Assert.Contains("- Removed trip: W5678 (Nov09 05:00)", belsaLor.Body);
        Assert.Equal("PortalCal: Added: Team meeting (Nov02 09:00)", portalCal.Subject);
        Assert.StartsWith("Schedule Change\r\n", portalCal.Body);
        Assert.EndsWith("Turn it off in PortalCal: Settings, Notifications.", portalCal.Body);
    }

    [Fact]
    public void Status_WithNoLicence_HeadlinesThat_AndStillReadsEachCalendar()
    {
        // Never synced: Outlook on, nothing recorded.
        AppSettings.Update(d => { d["SyncOutlook"] = "1"; d["SyncGoogle"] = "1"; d["CalendarId"] = "cal-1"; d["GoogleCalendarId"] = "g-1"; });
        var never = StatusReport.Read();
        // Healthy: Outlook has just synced.
        SyncStamp.Record("outlook");
        var healthy = StatusReport.Read();
        // The feed password was rejected: every calendar that is on has stopped.
        AppSettings.Set("CredentialsBad", "1");
        var rejected = StatusReport.Read();

        Assert.Equal(StatusLevel.Unlicensed, never.Level);
        Assert.Equal("BelsaLor needs a licence", never.Headline);
        Assert.Equal(StatusLevel.NeverSynced, never.Providers.Single(p => p.Id == "outlook").Level);
        Assert.Equal(StatusLevel.Healthy, healthy.Providers.Single(p => p.Id == "outlook").Level);
        Assert.Equal(StatusLevel.NeverSynced, healthy.Providers.Single(p => p.Id == "google").Level);
        Assert.All(rejected.Providers, p => Assert.Equal((StatusLevel.Stopped, StopReason.CredentialRejected), (p.Level, p.Stop)));
    }
}
