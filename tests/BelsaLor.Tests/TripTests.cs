/*
 * Reads a two-flight trip and a reserve code through IcsParser under different display settings,
 * then checks how the current feed provider titles, times and describes the resulting events.
 * Settings reach the parser only through DisplaySignature.ApplyOutlook, which keeps them in
 * statics, so each read applies them first and the constructor resets them through TestHome.Clean.
 * The preset decides the title and the body lines. TripShape decides whether a trip becomes one
 * event, one per flight or both, and CodesAllDay whether a timed code shows as all day.
 */
using BelsaLor;
using Xunit;

namespace BelsaLor.Tests;

/// <summary>How a VELRANEX+ trip is written: a two-flight trip read from a feed of our own.</summary>
public class TripTests
{
    /// <summary>W1234: Chicago to Denver and back, and a reserve code. Times at each airport.</summary>
    internal static string Feed(string returnFlight = "Nov03 UA567 DEN 0305 ORD 0640") =>
        "BEGIN:VCALENDAR\r\nVERSION:2.0\r\n" +
        "BEGIN:VEVENT\r\nUID:U1234-W1234-20261102\r\nSUMMARY:W1234 Trip\r\n" +
        "DTSTART;TZID=America/Chicago:20261102T061500\r\nDTEND;TZID=America/Chicago:20261103T071000\r\n" +
        "DESCRIPTION:Report: 06:15\\nNov02 UA1234 ORD 0715 DEN 0845\\nLayover: DEN 18h20\\n" +
        $"Hotel: Airport Hotel\\nPickup: 02:10\\n{returnFlight}\\nRelease: 07:10\r\nEND:VEVENT\r\n" +
        "BEGIN:VEVENT\r\nUID:U1234-CalendarReserve-20261105\r\nSUMMARY:RSV Reserve\r\n" +
        "DTSTART;TZID=America/Chicago:20261105T060000\r\nDTEND;TZID=America/Chicago:20261105T180000\r\n" +
        "END:VEVENT\r\nEND:VCALENDAR\r\n";

    public TripTests() => TestHome.Clean();

    /// <summary>The feed read as a sync reads it, under the given settings.</summary>
    static List<CalEvent> Read(string preset = "Full", string shape = "One per trip", string codesAllDay = "0", string feed = "")
    {
        // The settings are applied before parsing because the parser takes them from the statics
        // that ApplyOutlook sets, not from an argument.
        var cfg = new Dictionary<string, string> { ["Preset"] = preset, ["TripShape"] = shape, ["CodesAllDay"] = codesAllDay };
        DisplaySignature.ApplyOutlook(cfg);
        // When no feed is given, the default two-flight trip is parsed.
        return IcsParser.Parse(feed.Length > 0 ? feed : Feed(), new DateTime(2026, 10, 1));
    }

    [Theory]
    [InlineData("Full", "W1234 ORD-DEN-ORD", "Report: 06:15\nMon Nov02  UA1234  ORD 07:15 - DEN 09:45\nLayover: DEN 18h20\nHotel: Airport Hotel\nPickup: 02:10\nTue Nov03  UA567  DEN 04:05 - ORD 06:40\nRelease: 07:10")]
    [InlineData("Compact", "W1234 ORD-DEN-ORD", "Mon Nov02  UA1234  ORD 07:15 - DEN 09:45\nHotel: Airport Hotel\nTue Nov03  UA567  DEN 04:05 - ORD 06:40")]
    [InlineData("FlightsOnly", "W1234 ORD-DEN-ORD", "Mon Nov02  UA1234  ORD 07:15 - DEN 09:45\nTue Nov03  UA567  DEN 04:05 - ORD 06:40")]
    [InlineData("Raw", "W1234 Trip", "Report: 06:15\nNov02 UA1234 ORD 0715 DEN 0845\nLayover: DEN 18h20\nHotel: Airport Hotel\nPickup: 02:10\nNov03 UA567 DEN 0305 ORD 0640\nRelease: 07:10")]
    public void EachPreset_WritesItsTitleAndBody_InFeedTime(string preset, string title, string body)
    {
        // The reserve code is not a trip, so Single finds exactly the W1234 event. Raw keeps the
        // feed's summary and lines, while the other presets build the title from the route.
        var trip = Read(preset).Single(e => e.IsTrip);

        Assert.Equal(title, FeedProvider.Current.Events.Title(trip));
        Assert.Equal(body, FeedProvider.Current.Events.Body(trip));
    }

    [Fact]
    public void OnePerFlight_WritesEachFlightAtItsTimes_WithItsLayover_AndOneReminder()
    {
        var events = Read(shape: "One per flight");
        var flights = events.Where(e => e.SeriesUid == "U1234-W1234-20261102").ToList();

        // In this shape the trip's own UID is gone, and its two flights share it as SeriesUid. The
        // second flight is muted, so only the first one reminds.
        Assert.DoesNotContain(events, e => e.Uid == "U1234-W1234-20261102");
        Assert.Equal(2, flights.Count);
        Assert.Equal("UA1234 ORD-DEN", FeedProvider.Current.Events.Title(flights[0]));
        Assert.Equal((new DateTime(2026, 11, 2, 7, 15, 0), new DateTime(2026, 11, 2, 9, 45, 0)), (flights[0].Start, flights[0].End));
        Assert.Contains("Hotel: Airport Hotel", FeedProvider.Current.Events.Body(flights[0]));
        Assert.Equal(new[] { false, true }, flights.Select(f => f.NoReminder));
        Assert.Contains(events, e => e.Summary == "RSV Reserve");
    }

    [Fact]
    public void Both_KeepsTheTripBesideItsFlights_AndTheShapeChangesTheSignature()
    {
        var trip = DisplaySignature.ApplyOutlook(new() { ["TripShape"] = "One per trip" });
        var events = Read(shape: "Both");

        Assert.Contains(events, e => e.Uid == "U1234-W1234-20261102");
        // Both keeps the trip event and adds its two flights, each without a reminder.
        Assert.Equal(2, events.Count(e => e.SeriesUid == "U1234-W1234-20261102" && e.NoReminder));
        Assert.NotEqual(trip, DisplaySignature.ApplyOutlook(new() { ["TripShape"] = "Both" }));
    }

    [Fact]
    public void AStationInTheTable_IsWrittenAtItsOwnTimes_AndAnAirportOutsideIt_AtTheFeedsOwnTime()
    {
        // Replacing DEN with BUF moves both legs to Buffalo, whose times come out differently from
        // Denver's. XQZ is not in the table, so its 03:05 is written as the feed gives it.
        var buffalo = Read(preset: "FlightsOnly", feed: Feed().Replace("DEN", "BUF")).Single(e => e.IsTrip);
        var trip = Read(preset: "FlightsOnly", feed: Feed("Nov03 UA567 XQZ 0305 ORD 0640")).Single(e => e.IsTrip);

        Assert.Equal("Mon Nov02  UA1234  ORD 07:15 - BUF 07:45\nTue Nov03  UA567  BUF 02:05 - ORD 06:40", FeedProvider.Current.Events.Body(buffalo));
        Assert.EndsWith("UA567  XQZ 03:05 - ORD 06:40", FeedProvider.Current.Events.Body(trip));
    }

    [Fact]
    public void CodesAllDay_MovesATimedCodeToTheTopOfTheDay_WithItsTimesInItsDetails_ButNeverATrip()
    {
        // With CodesAllDay on, the reserve's 06:00 - 18:00 span moves into its body, while the
        // trip keeps its timed shape.
        var events = Read(codesAllDay: "1");
        var code = events.Single(e => !e.IsTrip);

        Assert.True(FeedProvider.Current.Events.ShowsAsAllDay(code));
        Assert.StartsWith("06:00 - 18:00", FeedProvider.Current.Events.Body(code));
        Assert.False(FeedProvider.Current.Events.ShowsAsAllDay(events.Single(e => e.IsTrip)));
    }

    [Fact]
    public void ARepeatingEvent_LeavesOutItsExcludedDate_AndKeepsItsAddedOne()
    {
        var feed = "BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nUID:U1234-CalendarReserve-20261102\r\nSUMMARY:RSV Reserve\r\n" +
                   "DTSTART:20261102T060000\r\nDTEND:20261102T180000\r\nRRULE:FREQ=DAILY;COUNT=3\r\n" +
                   "EXDATE:20261103T060000\r\nRDATE:20261110T060000\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";

        // Three daily occurrences give days 2, 3 and 4. EXDATE drops day 3 and RDATE adds day 10,
        // and Order makes the check independent of the parser's output order.
        var days = IcsParser.Parse(feed, new DateTime(2026, 10, 1)).Select(e => e.Start!.Value.Day);

        Assert.Equal(new[] { 2, 4, 10 }, days.Order());
    }
}
