using System;
using System.Collections.Generic;

namespace BelsaLor;

/// <summary>
/// The one place that knows which feed a user has a login with: its names,
/// its allowed host, its fetch rungs and the wording shown to the user.
/// </summary>
public abstract class FeedProvider
{
    /// <summary>
    /// These names are substituted into user-facing sentences, so they carry the provider's own
    /// spelling and capitalisation.
    /// </summary>
    public abstract string ServiceName { get; }
    public abstract string ServerName { get; }
    public abstract string FeedNoun { get; }

    /// <summary>
    /// Name of the calendar the schedule is written to; the product's name
    /// unless a provider overrides it.
    /// </summary>
    public virtual string DefaultCalendarName => Product.Current.Name;

    /// <summary>Capitalised server name for sentences - "United".</summary>
    public string ServerNameCap
        => ServerName.Length == 0 ? ""
           : char.ToUpperInvariant(ServerName[0]) + ServerName[1..];

    /// <summary>
    /// The rungs a fetch tries, in order.
    /// </summary>
    public abstract IReadOnlyList<FetchOptions> Rungs { get; }

    /// <summary>The provider's event vocabulary.</summary>
    public abstract EventModel Events { get; }

    /// <summary>
    /// Settings this provider hides from the user.
    /// </summary>
    public virtual IReadOnlyCollection<string> HiddenSettings => Array.Empty<string>();

    /// <summary>
    /// Whether this provider can be set up without a login.
    /// </summary>
    public virtual bool LoginOptional => false;

    /// <summary>
    /// The first rung is the default request shape; this throws if a provider supplies an empty
    /// ladder, so Rungs must hold at least one entry.
    /// </summary>
    public FetchOptions Fetch => Rungs[0];

    /// <summary>
    /// The currently configured provider.
    /// </summary>
    public static FeedProvider Current { get; set; } = VelranexPlusProvider.Instance;

    /// <summary>
    /// Lets a provider substitute its own nouns into shared text; by default
    /// the text is returned unchanged.
    /// </summary>
    public virtual string Reword(string text) => text;

    /// <summary>
    /// A provider-specific note for a diagnostics key, or null to use the
    /// shared one.
    /// </summary>
    public virtual string? NoteOverride(string key) => null;

    /// <summary>
    /// Messages shown while checking the sync link and the login.
    /// </summary>
    public abstract string LinkMissingMessage { get; }
    /// <summary>
    /// Each message is shown as a full sentence to the user, so overrides should end with
    /// punctuation and name where to copy the link from.
    /// </summary>
    public abstract string NotAWebLinkMessage { get; }
    public abstract string NotHttpsMessage { get; }
    public abstract string BlankMessage { get; }
    public abstract string RejectedMessage { get; }
    public abstract string SetupRejectedMessage { get; }

    /// <summary>"VELRANEX+ sync password".</summary>
    public abstract string PasswordNoun { get; }

    /// <summary>"VELRANEX+ password".</summary>
    public abstract string PasswordShort { get; }

    /// <summary>"trip".</summary>
    public abstract string EventNoun { get; }
    public abstract string EventNounPlural { get; }
    /// <summary>Name of the archive calendar, e.g. "Flight history".</summary>
    public abstract string ArchiveName { get; }

    /// <summary>"United's VELRANEX+ system".</summary>
    public abstract string ServerSystem { get; }

    /// <summary>Whether the sync link's host belongs to this provider.</summary>
    public abstract bool IsAllowedHost(string host);

    /// <summary>
    /// Receives the host exactly as parsed from the pasted link, and the text is built around that
    /// value.
    /// </summary>
    public abstract string ForeignHostMessage(string host);

    /// <summary>The expanded explanation shown when the password stops working.</summary>
    public abstract string PasswordRejectedExplanation { get; }
    public abstract string ChangeToastTitle { get; }
    public abstract SignInText SignIn { get; }
}

/// <summary>
/// United's VELRANEX+ provider.
/// </summary>
public sealed class VelranexPlusProvider : FeedProvider
{
    /// <summary>
    /// The constructor is private, so this is the only instance and the one that Current starts
    /// with.
    /// </summary>
    public static readonly VelranexPlusProvider Instance = new();

    /// <summary>
    /// Matched on whole labels, not a bare string suffix: a host that merely
    /// ends in these letters would otherwise receive the username and password.
    /// </summary>
    public const string AllowedHost = "ual.com";

    /// <summary>
    /// Keeps callers going through Instance instead of making extra copies.
    /// </summary>
    private VelranexPlusProvider() { }

    public override string ServiceName => "VELRANEX+";
    public override string ServerName => "United";
    public override string DefaultCalendarName => "United";
    public override string FeedNoun => "schedule";

    /// <summary>Flight-specific words live behind this seam.</summary>
    public override EventModel Events => VelranexPlusEventModel.Instance;

    /// <summary>
    /// Accepts "ual.com" itself or any subdomain such as "crew.ual.com"; "evilual.com" fails both
    /// tests because the suffix check needs the leading dot. Case is ignored because hostnames are
    /// case-insensitive.
    /// </summary>
    public override bool IsAllowedHost(string host)
        => host.Equals(AllowedHost, StringComparison.OrdinalIgnoreCase) ||
           host.EndsWith("." + AllowedHost, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The password is named in this message because a foreign host is refused before any
    /// credentials are sent to it.
    /// </summary>
    public override string ForeignHostMessage(string host) =>
        $"That link points at {host}, which is not United. {Product.Current.Name} only " +
        "sends your VELRANEX+ password to United's own site. Copy the link from VELRANEX+ and try again.";

    /// <summary>
    /// The menu path here must match the steps in SignIn so both point at the same VELRANEX+ page.
    /// </summary>
    public override string LinkMissingMessage =>
        "Paste the calendar sync link from VELRANEX+ - the arrow beside your picture, VELRANEX+ Settings, " +
        "Schedule, Calendar syncing - the same page as your sync password.";
    public override string NotAWebLinkMessage => "That does not look like a web link. Copy the whole link from VELRANEX+.";
    public override string NotHttpsMessage => "The link must start with https. Copy it again from VELRANEX+.";
    public override string BlankMessage => "Enter both your username and your VELRANEX+ sync password.";
    /// <summary>
    /// The 401 status is shown so that a rejection can be told apart from network failures reported
    /// elsewhere.
    /// </summary>
    public override string RejectedMessage =>
        "United rejected the username/password (401). Username must be 'U' + file number (capital U).";
    public override string SetupRejectedMessage =>
        "United rejected these details. The username is 'U' followed by your file number, " +
        "and the password is the VELRANEX+ sync password from the arrow beside your picture > VELRANEX+ Settings > " +
        "Schedule > Calendar syncing, not your United login.";
    public override string PasswordNoun => "VELRANEX+ sync password";
    public override string PasswordShort => "VELRANEX+ password";
    public override string EventNoun => "trip";
    public override string EventNounPlural => "trips";
    public override string ArchiveName => "Flight history";
    public override string ServerSystem => "United's VELRANEX+ system";

    /// <summary>
    /// The two passwords are contrasted because the sync password is separate from the United
    /// sign-in password and can change.
    /// </summary>
    public override string PasswordRejectedExplanation =>
        "United rejected the VELRANEX+ sync password, so your schedule is no longer updating. United " +
        "sometimes rotates this password. It is the calendar sync password from VELRANEX+ (the arrow " +
        "beside your picture, Schedule, Calendar syncing) - not your United sign-in password.";

    public override string ChangeToastTitle => "VELRANEX+ Schedule Change";

    /// <summary>
    /// A new record is built on each read; Product.Current.Name is read at that time, so a later
    /// name change shows up.
    /// </summary>
    public override SignInText SignIn => new(
        Title: "VELRANEX+ sign-in",
        Intro: $"{Product.Current.Name} reads your schedule from VELRANEX+ using a sync password and a " +
               "calendar sync link. The sync password is not your United login password — it is a " +
               "separate one you set in VELRANEX+.",
        UsernameLabel: "Username",
        PasswordLabel: "Sync password",
        LinkLabel: "Calendar sync link",
        UsernameHint: "Your username is the letter U followed by your file number, for example U123456.",
        StepsHeading: "The sync password and the calendar sync link are both on one page in VELRANEX+:",
        Steps: new[]
        {
            "1.  On the VELRANEX+ dashboard, click the arrow beside your picture, then VELRANEX+ Settings.",
            "2.  Open Schedule, then Calendar syncing.",
            "3.  Turn on calendar export/syncing if it is not already on.",
            "4.  Set a sync password if you do not have one, and type it above.",
            "5.  Press Copy link, and paste the whole link into Calendar sync link above.",
        },
        CheckHint: "Checked with United before it is saved."
    );

    /// <summary>
    /// The name is matched as a string key, so it has to match the setting's identifier exactly.
    /// </summary>
    public override IReadOnlyCollection<string> HiddenSettings { get; } = new[] { "MidnightAllDay" };

    // The ladder, in the order it is tried.
    public override IReadOnlyList<FetchOptions> Rungs { get; } = new[]
    {
        new FetchOptions(PreemptiveBasic: true, ForceHttp11: true, ForceIpv4: true, SessionRetryOn403: true),
        new FetchOptions(PreemptiveBasic: false, ForceHttp11: true, ForceIpv4: true, SessionRetryOn403: true),
        new FetchOptions(PreemptiveBasic: true, ForceHttp11: false, ForceIpv4: false, SessionRetryOn403: true),
        new FetchOptions(PreemptiveBasic: false, ForceHttp11: false, ForceIpv4: false, SessionRetryOn403: false),
    };
}
