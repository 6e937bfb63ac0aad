using System.Net;
using System.Text.RegularExpressions;

namespace BelsaLor;

/// <summary>
/// Any calendar feed (an ICS link), as PortalCal reads it: no airline, no trips, and usually a
/// private link that needs no login. Shared text written for VELRANEX+ is reworded to match.
/// </summary>
public sealed class GenericFeedProvider : FeedProvider
{
    public static readonly GenericFeedProvider Instance = new();

    private GenericFeedProvider() { }

    public override string ServiceName => "calendar feed";
    public override string ServerName => "the feed's server";
    public override string FeedNoun => "schedule";
    public override EventModel Events => GenericEventModel.Instance;

    /// <summary>Most feed links carry their own secret, so a username and password are optional.</summary>
    public override bool LoginOptional => true;

    /// <summary>Trip details, trip shapes and the trip and code notices mean nothing here.</summary>
    public override IReadOnlyCollection<string> HiddenSettings { get; } =
        new[] { "Preset", "TripsOnly", "TripShape", "CodesAllDay", "NotifyCodes", "NotifyHotel" };

    /// <summary>A feed is read from a named web site only: never from an address in numbers, or a
    /// name with no domain, where the password could reach a machine no one named.</summary>
    public override bool IsAllowedHost(string host)
        => host.Contains('.') && !IPAddress.TryParse(host, out _);

    public override string ForeignHostMessage(string host) =>
        $"That link points at {host}, which is not the name of a web site. {Product.Current.Name} only reads feeds " +
        "from a named https site. Copy the link from the calendar's sharing settings and try again.";

    public override string LinkMissingMessage =>
        "Paste the calendar's feed link - an https or webcal address, usually found under sharing, export or subscribe in the calendar's settings.";
    public override string NotAWebLinkMessage => "That does not look like a web link. Copy the whole feed link.";
    public override string NotHttpsMessage => "The link must start with https or webcal. Copy it again from the calendar.";
    public override string BlankMessage => "Enter both the username and the password this feed asks for.";
    public override string RejectedMessage => "The feed's server rejected the username/password (401).";
    public override string SetupRejectedMessage =>
        "The feed's server rejected these details. A private link needs no username or password - leave both blank, " +
        "or enter the ones this feed gave you.";
    public override string PasswordNoun => "feed password";
    public override string PasswordShort => "feed password";
    public override string EventNoun => "event";
    public override string EventNounPlural => "events";
    public override string ArchiveName => "Event history";
    public override string ServerSystem => "the calendar feed's server";
    public override string PasswordRejectedExplanation =>
        "The feed's server rejected the password, so your schedule is no longer updating. Enter it again in Settings.";
    public override string ChangeToastTitle => "Schedule Change";

    public override SignInText SignIn => new(
        Title: "Calendar feed",
        Intro: $"{Product.Current.Name} reads your schedule from a calendar feed link. Most links are private and " +
               "need no username or password; enter them only if your feed asks for them.",
        UsernameLabel: "Username (if the feed asks for one)",
        PasswordLabel: "Password (if the feed asks for one)",
        LinkLabel: "Calendar feed link",
        UsernameHint: "",
        StepsHeading: "Where to find the link:",
        Steps: new[]
        {
            "1.  Open the calendar's settings on its web site.",
            "2.  Look for sharing, export, subscribe or ICS.",
            "3.  Copy the link and paste it into Calendar feed link above.",
        },
        CheckHint: "Checked with the feed before it is saved."
    );

    public override IReadOnlyList<FetchOptions> Rungs { get; } = new[]
    {
        new FetchOptions(PreemptiveBasic: true, ForceHttp11: false, ForceIpv4: false, SessionRetryOn403: false),
        new FetchOptions(PreemptiveBasic: false, ForceHttp11: false, ForceIpv4: false, SessionRetryOn403: false),
    };

    /// <summary>Shared text speaks of VELRANEX+, United and trips; here it speaks of the feed and
    /// its events. Longest phrases first, whole words only.</summary>
    public override string Reword(string text)
    {
        foreach (var (from, to) in Words) text = from.Replace(text, to);
        return text;
    }

    private static readonly (Regex From, string To)[] Words =
    {
        (new(@"VELRANEX\+ (sync )?password"), "feed password"),
        (new(@"VELRANEX\+ sign-in"), "feed sign-in"),
        (new(@"VELRANEX\+"), "your calendar feed"),
        (new(@"\bUnited\b"), "the feed's server"),
        (new(@"\bA trip\b"), "An event"), (new(@"\ba trip\b"), "an event"),
        (new(@"\bTrips\b"), "Events"), (new(@"\btrips\b"), "events"),
        (new(@"\bTrip\b"), "Event"), (new(@"\btrip\b"), "event"),
    };
}
