using BelsaLor;
using Xunit;

namespace BelsaLor.Tests;

/// <summary>The PortalCal edition, with its product and feed set as its Program.cs sets them.</summary>
public class PortalCalTests
{
    public PortalCalTests()
    {
        TestHome.Clean();
        // Clean sets both statics back to the BelsaLor edition, so they are set again after it.
        Product.Current = PortalCalProduct.Instance;
        FeedProvider.Current = GenericFeedProvider.Instance;
    }

    [Fact]
    public void FeedLink_TakesANamedHttpsSite_AndRefusesAHostWithNoDomain()
    {
        // webcal becomes https, the default port 443 and the #fragment are dropped, and the query
        // string is kept.
        var taken = FeedLink.Normalise("webcal://calendar.example.org:443/feed.ics?key=abc#top");
        // A host with a single label and no dot is refused, and the error names the host.
        var refused = FeedLink.Normalise("https://intranet/feed.ics");

        Assert.Equal((true, "https://calendar.example.org/feed.ics?key=abc", ""), taken);
        Assert.False(refused.Ok);
        Assert.StartsWith("That link points at intranet, which is not the name of a web site.", refused.Error);
    }

    [Fact]
    public async Task CredentialSetup_TakesABlankLogin_WhereTheFeedNeedsNone_ButNotABlankLink()
    {
        // Under the generic feed a blank link is refused with its link-missing message, and
        // WasBlank is true.
        var portalCal = await CredentialSetup.TestAndSaveAsync("", "", "");
        // Switching the provider partway through changes which blank message is given. The next
        // constructor sets it back.
        FeedProvider.Current = VelranexPlusProvider.Instance;
        var velranex = await CredentialSetup.TestAndSaveAsync("", "", "");

        Assert.Equal((false, GenericFeedProvider.Instance.LinkMissingMessage, true), (portalCal.Ok, portalCal.Message, portalCal.WasBlank));
        Assert.Equal(VelranexPlusProvider.Instance.BlankMessage, velranex.Message);
    }

    [Fact]
    public void SharedSentences_SpeakOfTheFeedAndItsEvents_UnderPortalCalsName()
    {
        // Reword runs first, then Brand. VELRANEX+ wording becomes "the feed", and then the
        // product's own name goes in.
        static string Shown(string s) => Product.Current.Brand(FeedProvider.Current.Reword(s));

        Assert.Equal("Remind me before an event", Shown(SettingsSchema.Find("ReminderMin").Label));
        Assert.StartsWith("Start PortalCal automatically when you sign in to Windows.", Shown(SettingsSchema.Find("StartAtLogon").Note!));
        Assert.Equal("Your feed password is needed first - see feed sign-in below.",
            Shown("Your VELRANEX+ password is needed first - see VELRANEX+ sign-in below."));
        Assert.Equal("Saves a copy of what the feed's server sent, each time your schedule changes.",
            Shown(SettingsSchema.Find("Snapshots").Note!).Split(" These")[0]);
    }

    /// <summary>A generic feed read as a sync reads it, under the default settings.</summary>
    static List<CalEvent> Read(string events)
    {
        // Empty settings put the reading statics at their defaults before the parse.
        DisplaySignature.ApplyOutlook(new());
        return IcsParser.Parse("BEGIN:VCALENDAR\r\nVERSION:2.0\r\n" + events + "END:VCALENDAR\r\n", new DateTime(2026, 2, 1));
    }

    [Fact]
    public void AnEventFromMidnightThroughItsDay_IsWrittenAllDay_ToTheNextMidnight()
    {
        var events = Read(
            "BEGIN:VEVENT\r\nUID:a\r\nSUMMARY:Off\r\nDTSTART:20260302T000000\r\nDTEND:20260302T230000\r\nEND:VEVENT\r\n" +
            "BEGIN:VEVENT\r\nUID:b\r\nSUMMARY:Off\r\nDTSTART:20260303T000000\r\nDTEND:20260304T000000\r\nEND:VEVENT\r\n" +
            "BEGIN:VEVENT\r\nUID:c\r\nSUMMARY:Late\r\nDTSTART:20260303T220000\r\nDTEND:20260304T210000\r\nEND:VEVENT\r\n");

        // a runs from midnight to 23:00 and counts as the whole day, so it ends at midnight on 3
        // March. b already runs midnight to midnight. c starts at 22:00, so it stays timed.
        Assert.Equal(new[] { (true, new DateTime(2026, 3, 3)), (true, new DateTime(2026, 3, 4)), (false, new DateTime(2026, 3, 4, 21, 0, 0)) },
            events.Select(e => (e.AllDay, e.End!.Value)));
    }

    [Fact]
    public void AMonthlyRuleWithAWeekdayAndADayOfTheMonth_RepeatsOnlyWhereBothFall()
    {
        var events = Read("BEGIN:VEVENT\r\nUID:f13\r\nSUMMARY:Friday the 13th\r\nDTSTART:20260213T090000\r\n" +
            "DTEND:20260213T100000\r\nRRULE:FREQ=MONTHLY;BYDAY=FR;BYMONTHDAY=13\r\nEND:VEVENT\r\n");

        // In 2026 a Friday falls on the 13th only in February, March and November. Either part of
        // the rule alone would give many more dates.
        Assert.Equal(new[] { new DateTime(2026, 2, 13, 9, 0, 0), new DateTime(2026, 3, 13, 9, 0, 0), new DateTime(2026, 11, 13, 9, 0, 0) },
            events.Select(e => e.Start!.Value));
    }
}
