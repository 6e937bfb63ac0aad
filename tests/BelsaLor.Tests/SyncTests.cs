using System.Net;
using BelsaLor;
using Xunit;

namespace BelsaLor.Tests;

/// <summary>One sync: the gate, the feed both passes share, and the record made of it.</summary>
public class SyncTests
{
    public SyncTests()
    {
        TestHome.Clean();
        // Checked for updates a moment ago, so a sync asks the update site nothing.
        TestHome.File("update_check.json", $"{{\"LastSuccessUtc\":\"{DateTimeOffset.UtcNow:O}\",\"LastCheckOk\":true}}");
    }

    /// <summary>The feed of TripTests with one trip ten days ahead, whose hotel (after its one
    /// flight) is given.</summary>
    static string Feed(string hotel)
    {
        // Ten days from today, so the trip always lies ahead when the test runs. The day also goes
        // into the UID.
        var day = DateTime.Today.AddDays(10);
        // The trip is added before END:VCALENDAR, so TripTests' W1234 and reserve events stay
        // beside it. The hotel is the only part that differs between calls.
        return TripTests.Feed().Replace("END:VCALENDAR",
            $"BEGIN:VEVENT\r\nUID:U1234-W5678-{day:yyyyMMdd}\r\nSUMMARY:W5678 Trip\r\n" +
            $"DTSTART;TZID=America/Chicago:{day:yyyyMMdd}T060000\r\nDTEND;TZID=America/Chicago:{day:yyyyMMdd}T200000\r\n" +
            $"DESCRIPTION:Report: 06:00\\n{day:MMMdd} UA1 ORD 0700 DEN 0830\\nHotel: {hotel}\r\nEND:VEVENT\r\nEND:VCALENDAR");
    }

    /// <summary>What a pass does with the feed (fetch once, parse), then the record of the sync.</summary>
    static async Task<(FeedSource Feed, ChangeReport? Report)> SyncAsync(string ics, Dictionary<string, string> cfg)
    {
        // The feed is read from a file path, so nothing goes over the network. The credential is
        // empty.
        var feed = new FeedSource(TestHome.File("feed.ics", ics));
        var (fetch, _) = await feed.GetAsync(new VelranexCredential());
        feed.Parse(fetch.Ics);
        // Each test passes the same cfg to all of its passes.
        return (feed, FeedRecord.Save(feed, cfg));
    }

    [Fact]
    public async Task WithNoLicence_SyncInvocation_RefusesBeforeAnyDownload()
    {
        var feed = new FeedSource(TestHome.File("feed.ics", Feed("Airport Hotel")));

        // Clean removed any licence, so both passes are Disabled. Ics stays null because nothing
        // was fetched.
        var result = await SyncInvocation.RunAsync(feed: feed);

        Assert.Equal(new InvocationResult(SyncResult.Disabled, SyncResult.Disabled), result);
        Assert.Null(feed.Ics);
    }

    [Fact]
    public async Task TheSecondRecord_ReportsTheChangedTrip_AndTheFlightHistoryKeepsThePastOne_InDocumentsToo()
    {
        var cfg = new Dictionary<string, string>();

        var (_, first) = await SyncAsync(Feed("Airport Hotel"), cfg);
        var (_, second) = await SyncAsync(Feed("Downtown Hotel"), cfg);

        // The first record has nothing to compare against, so it has no messages.
        Assert.Empty(first!.Messages);
        Assert.Equal($"Hotel/transportation change: W5678 ({DateTime.Today.AddDays(10):MMMdd} 06:00)", Assert.Single(second!.Messages));
        // The archive holds W1234 but not the W5678 trip dated ten days ahead.
        Assert.Contains(EventArchive.Load(AppPaths.Archive), e => e.Uid == "U1234-W1234-20261102");
        Assert.DoesNotContain(EventArchive.Load(AppPaths.Archive), e => e.Uid.Contains("W5678"));
        // HOME points at Root, so the Documents copy lies under the test home and has the same
        // text as the archive.
        Assert.StartsWith(Path.Combine(TestHome.Root, "Documents"), AppPaths.DocumentsArchive);
        Assert.Equal(File.ReadAllText(AppPaths.Archive), File.ReadAllText(AppPaths.DocumentsArchive));
    }

    [Fact]
    public async Task InTheBothShape_AHotelChange_IsToldOnce_ForTheTrip()
    {
        // The Both shape writes the trip and its flights, yet the hotel change must give one
        // message, not one per event.
        DisplaySignature.ApplyOutlook(new() { ["TripShape"] = "Both" });
        var cfg = new Dictionary<string, string>();

        await SyncAsync(Feed("Airport Hotel"), cfg);
        var (_, second) = await SyncAsync(Feed("Downtown Hotel"), cfg);

        Assert.Equal($"Hotel/transportation change: W5678 ({DateTime.Today.AddDays(10):MMMdd} 06:00)", Assert.Single(second!.Messages));
    }

    [Fact]
    public async Task AnEmptyFeed_IsNotRecorded_SoTheNextGoodFeedReportsNoChange()
    {
        var cfg = new Dictionary<string, string>();

        await SyncAsync(Feed("Airport Hotel"), cfg);
        // An empty calendar gives null from Save, so the Airport Hotel record stays and the third
        // pass matches it.
        var (_, empty) = await SyncAsync("BEGIN:VCALENDAR\r\nVERSION:2.0\r\nEND:VCALENDAR\r\n", cfg);
        var (_, next) = await SyncAsync(Feed("Airport Hotel"), cfg);

        Assert.Null(empty);
        Assert.False(next!.Changed);
    }

    [Fact]
    public async Task AChangeToast_IsHeldInQuietHours_AndAfterASyncThatFailed()
    {
        var hour = DateTime.Now.Hour;
        // Quiet hours run from this hour to the next, wrapping 23 to 0, so now always falls inside
        // them.
        var quiet = new Dictionary<string, string>
        {
            ["QuietEnabled"] = "1", ["QuietStart"] = hour.ToString(), ["QuietEnd"] = ((hour + 1) % 24).ToString(),
        };
        var (first, _) = await SyncAsync(Feed("Airport Hotel"), quiet);
        // The first Announce records the hash that was told.
        FeedRecord.Announce(first, quiet, ok: true);
        var told = ChangeDetector.LoadState(AppPaths.FeedNotified)!.FeedHash;

        var (second, _) = await SyncAsync(Feed("Downtown Hotel"), quiet);
        FeedRecord.Announce(second, quiet, ok: true);
        // Empty settings mean no quiet hours, but ok: false holds the toast anyway.
        FeedRecord.Announce(second, new Dictionary<string, string>(), ok: false);

        // Nothing was told, so the change is still owed at the next toast.
        Assert.Equal(told, ChangeDetector.LoadState(AppPaths.FeedNotified)!.FeedHash);
        Assert.Contains(Logger.Tail(5), l => l.Contains("Pop-up: 1 change(s) held for the end of quiet hours"));
        Assert.Contains(Logger.Tail(5), l => l.Contains("Pop-up: 1 change(s) held until a sync completes"));
    }

    [Fact]
    public async Task Transient_RetriesAPassingFault_AtTheServersPace_AndNothingElse()
    {
        int calls = 0;
        // The first call throws 429 with a zero delay from the server, so the retry waits nothing
        // and the second call succeeds.
        await Transient.RunAsync(() => ++calls == 1
            ? throw new CalendarWriteException("rate limited", HttpStatusCode.TooManyRequests, TimeSpan.Zero)
            : Task.CompletedTask, "update");
        Assert.Equal(2, calls);

        calls = 0;
        // A fault that is not transient is thrown at once, after a single call.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Transient.RunAsync(() => { calls++; throw new InvalidOperationException("bad event"); }, "update"));
        Assert.Equal(1, calls);
        // Describe gives null for such a fault and gives a sentence for an HTTP status fault.
        Assert.Null(Transient.Describe(new InvalidOperationException("bad event"), "Outlook"));
        Assert.Equal("Outlook could not be reached (503 ServiceUnavailable)",
            Transient.Describe(new HttpRequestException("down", null, HttpStatusCode.ServiceUnavailable), "Outlook"));
    }

    [Fact]
    public void Transient_Breaker_StopsAtARevokedSignIn_OrARunOfFailures()
    {
        var down = new HttpRequestException("down", null, HttpStatusCode.ServiceUnavailable);

        // A 401 stops the pass at its first failure. Any other fault stops it only once the streak
        // reaches BreakerStreak.
        Assert.True(Transient.StopPass(new HttpRequestException("no", null, HttpStatusCode.Unauthorized), 1));
        Assert.False(Transient.StopPass(down, Transient.BreakerStreak - 1));
        Assert.True(Transient.StopPass(down, Transient.BreakerStreak));
    }
}
