using BelsaLor;
using Xunit;

namespace BelsaLor.Tests;

/// <summary>The PortalCal edition, with its product and feed set as its Program.cs sets them.</summary>
public class PortalCalTests
{
    public PortalCalTests()
    {
        TestHome.Clean();
        Product.Current = PortalCalProduct.Instance;
        FeedProvider.Current = GenericFeedProvider.Instance;
    }

    [Fact]
    public void FeedLink_TakesANamedHttpsSite_AndRefusesAHostWithNoDomain()
    {
        var taken = FeedLink.Normalise("webcal://calendar.example.org:443/feed.ics?key=abc#top");
        var refused = FeedLink.Normalise("https://intranet/feed.ics");

        Assert.Equal((true, "https://calendar.example.org/feed.ics?key=abc", ""), taken);
        Assert.False(refused.Ok);
        Assert.StartsWith("That link points at intranet, which is not the name of a web site.", refused.Error);
    }

    [Fact]
    public async Task CredentialSetup_TakesABlankLogin_WhereTheFeedNeedsNone_ButNotABlankLink()
    {
        var portalCal = await CredentialSetup.TestAndSaveAsync("", "", "");
        FeedProvider.Current = VelranexPlusProvider.Instance;
        var velranex = await CredentialSetup.TestAndSaveAsync("", "", "");

        Assert.Equal((false, GenericFeedProvider.Instance.LinkMissingMessage, true), (portalCal.Ok, portalCal.Message, portalCal.WasBlank));
        Assert.Equal(VelranexPlusProvider.Instance.BlankMessage, velranex.Message);
    }

    [Fact]
    public void SharedSentences_SpeakOfTheFeedAndItsEvents_UnderPortalCalsName()
    {
        static string Shown(string s) => Product.Current.Brand(FeedProvider.Current.Reword(s));

        Assert.Equal("Remind me before an event", Shown(SettingsSchema.Find("ReminderMin").Label));
        Assert.StartsWith("Start PortalCal automatically when you sign in to Windows.", Shown(SettingsSchema.Find("StartAtLogon").Note!));
        Assert.Equal("Your feed password is needed first - see feed sign-in below.",
            Shown("Your VELRANEX+ password is needed first - see VELRANEX+ sign-in below."));
        Assert.Equal("Saves a copy of what the feed's server sent, each time your schedule changes.",
            Shown(SettingsSchema.Find("Snapshots").Note!).Split(" These")[0]);
    }
}
