namespace BelsaLor;

/// <summary>
/// Everything a user needs to know about whether sync is working, in one place.
///
/// The status screen, the tray tooltip and the log all read what this returns, so they cannot
/// disagree with each other.
/// </summary>
/// <param name="Providers">Per-calendar detail, one for each feed Settings offers:
/// <see cref="BelsaLor.Providers.All"/>, in that order. Each row carries its own sync time and
/// its own health rather than inheriting them from the aggregate.</param>
public sealed record StatusReport(StatusLevel Level, string Headline, string Detail,
    DateTime? LastSync, string CalendarName, string Profile, string Version,
    IReadOnlyList<ProviderStatus> Providers)
{
    /// <summary>
    /// How long a PC may go without completing a sync before the status counts as stale.
    /// </summary>
    public const int StaleAfterMinutes = 20;

    /// <summary>For display: "12 minutes ago", "3 hours ago", "3 days ago".</summary>
    public string AgeLabel => AgeLabelFor(LastSync);

    /// <summary>Like <see cref="AgeLabel"/>, but gives a date instead once the age reaches
    /// <paramref name="absoluteAfterDays"/>, because "19 days ago" is less useful than a date.</summary>
    public static string AgeLabelFor(DateTime? last, int? absoluteAfterDays = null)
    {
        // A null time reads "never" rather than an age.
        if (last is not { } t) return "never";
        var age = DateTime.Now - t;
        // Under 90 seconds reads "just now", so the minute count below starts at 1 ("1 minute ago"
        // from 90 to 119 seconds).
        if (age.TotalSeconds < 90) return "just now";
        // Truncates rather than rounds: 59.9 minutes prints as "59 minutes ago".
        if (age.TotalMinutes < 60) return $"{(int)age.TotalMinutes} minute{Plural(age.TotalMinutes)} ago";
        if (age.TotalHours < 24) return $"{(int)age.TotalHours} hour{Plural(age.TotalHours)} ago";
        // This check runs only once the age is a full day or more, so a date is never shown for
        // anything younger than 24 hours, even if absoluteAfterDays is 0.
        if (absoluteAfterDays is { } d && age.TotalDays >= d) return t.ToString("d MMM yyyy");
        return $"{(int)age.TotalDays} day{Plural(age.TotalDays)} ago";
    }

    /// <summary>
    /// The value is truncated before comparing, so 1.9 hours gives "1 hour" with no s, matching the
    /// truncated number printed beside it.
    /// </summary>
    private static string Plural(double n) => (int)n == 1 ? "" : "s";

    // ═══ Multiple feeds ══════════════════════════════════════════════════════════
    // The Settings page, the tray tooltip, and the log must all say the same thing, and the only
    // way that stays true is if they read the same StatusReport. The fields before Providers
    // describe an aggregate across every enabled feed.

    /// <summary>The feeds that are switched on, in <see cref="BelsaLor.Providers.All"/> order.</summary>
    public IReadOnlyList<ProviderStatus> EnabledProviders => Providers.Where(p => p.Enabled).ToList();

    // ──────────────────────────────────────────────────────────────────────────
    //  Reading it from disk. One place, because the status screen, the tray tooltip and the
    //  headless log must never disagree about whether sync is working.
    // ──────────────────────────────────────────────────────────────────────────

    public static StatusReport Read()
    {
        var s = AppSettings.Load();
        var prod = AppPaths.IsProduction;

        // A production build shows no profile, so consumers can treat an empty Profile as
        // production.
        string profile = prod ? "" : AppPaths.Profile;
        string version = Build.Stamp;

        // Per-feed state first, because the aggregate below is just the worst of it.
        string calendarName = s.GetValueOrDefault("CalendarName", "");
        bool credBad = AppSettings.GetBool(s, "CredentialsBad");

        var rows = new List<ProviderStatus>();
        foreach (var p in BelsaLor.Providers.All)
        {
            bool on = BelsaLor.Providers.IsEnabled(s, p);
            var last = SyncStamp.Last(p.Id);
            string name = CalendarNameFor(s, p.Id);
            var (level, stop) = LevelFor(on, credBad, p.Id, s, last);
            rows.Add(new ProviderStatus(p.Id, p.Label, on, level, name, last, stop));
        }

        // The aggregate below looks only at feeds that are on. Off rows stay in rows so each
        // screen can still list every feed.
        var enabled = rows.Where(r => r.Enabled).ToList();
        // The headline sync time is the most recent one among the feeds that are on.
        var lastSync = enabled.Select(r => r.LastSync).Where(d => d != null).DefaultIfEmpty().Max();

        // The licence is deliberately checked before anything about sync, because without it
        // no sync runs here at all and every condition below would be true by accident.
        // Calling that "Stopped" would send the reader looking for a fault that does not exist.
        var lic = Licence.Current();
        // Refusals return the real lastSync and rows, so the per-feed detail is still there even
        // though the level is Unlicensed.
        if (!lic.AllowsSync)
            return new(StatusLevel.Unlicensed, LicenceHeadline(lic), lic.Detail, lastSync, calendarName, profile, version, rows);

        // The subscription is a second gate behind the licence.
        var sub = Subscription.Current();
        if (!sub.AllowsSync)
            return new(StatusLevel.Unlicensed, SubscriptionHeadline(sub), sub.Detail, lastSync, calendarName, profile, version, rows);

        // EverChosen separates a first run from a user who switched everything off; both have zero
        // enabled feeds, but only the first is told to choose a calendar.
        if (enabled.Count == 0 && !BelsaLor.Providers.EverChosen(s))
            return new(StatusLevel.NoProviderChosen,
                "Not set up yet",
                $"{Product.Current.Name} is not writing your {FeedProvider.Current.FeedNoun} to any calendar yet. " +
                $"Choose Outlook, Google Calendar, or both - and {Product.Current.Name} will " +
                $"keep them up to date from then on.",
                lastSync, calendarName, profile, version, rows);

        // Here some feed was chosen once but all are now off.
        if (enabled.Count == 0)
            return new(StatusLevel.Off,
                "Nothing is being synced",
                $"Every calendar is switched off, so your {FeedProvider.Current.FeedNoun} is not being written anywhere. " +
                "Turn one on in Settings.",
                lastSync, calendarName, profile, version, rows);

        // Reached only when at least one feed is on. Every enabled row is already Stopped with
        // CredentialRejected, so this wording replaces the per-feed detail that StoppedDetail
        // would give.
        if (credBad)
            return new(StatusLevel.Stopped,
                "Syncing has stopped",
                $"{FeedProvider.Current.ServerNameCap} rejected your {FeedProvider.Current.PasswordNoun}. " +
                $"Your calendar is not being updated until it is entered again.",
                lastSync, calendarName, profile, version, rows);

        // The aggregate condition is the most severe one across what is on. Deliberately not
        // "the condition of the feed that synced most recently": that would report a healthy PC
        // as healthy while the calendar it is not writing to has never once synced.
        var worst = enabled.OrderByDescending(r => Severity(r.Level)).First();

        // Only the single most severe row is described. When two feeds are both Stopped, the first
        // in Providers.All order wins, because OrderByDescending keeps ties in their original
        // order.
        if (worst.Level == StatusLevel.Stopped)
        {
            var headline = worst.Stop == StopReason.SignInRequired
                ? "Sign in to " + worst.Label + " again"
                : "Syncing has stopped";
            return new(StatusLevel.Stopped, headline, StoppedDetail(worst, enabled),
                lastSync, calendarName, profile, version, rows);
        }

        // The headline falls back to "Not set up yet" only when every feed that is on has never
        // synced. If any of them has synced, the headline names the one that has not.
        if (worst.Level == StatusLevel.NeverSynced)
            return new(StatusLevel.NeverSynced,
                enabled.Any(r => r.Level != StatusLevel.NeverSynced)
                    ? worst.Label + " has not synced yet"
                    : "Not set up yet",
                enabled.Count == 1
                    ? worst.Label + " has not completed a sync on this profile yet."
                    : worst.Label + " has never completed a sync on this profile." +
                        UpToDateClause(enabled),
                lastSync, calendarName, profile, version, rows);

        if (worst.Level == StatusLevel.Stale)
            return new(StatusLevel.Stale,
                "Not syncing right now",
                "Most often this PC was asleep or offline. Syncing resumes on its own once it is awake and connected.",
                lastSync, calendarName, profile, version, rows);

        // The detail has to account for every feed that is on, not merely one of them.
        return new(StatusLevel.Healthy, "Syncing normally", "Your " + FeedProvider.Current.FeedNoun + " is being kept " +
            "up to date in " + Describe(enabled) + ".",
            lastSync, calendarName, profile, version, rows);
    }

    /// <summary>Names a set of feeds for a sentence, each one with its calendar name where it
    /// has one: <c>Outlook 'VELRANEX'</c>, <c>Outlook and Google Calendar 'family'</c>. A feed with
    /// no name yet is still named by its label.</summary>
    private static string Describe(IEnumerable<ProviderStatus> rows)
    {
        // A blank or whitespace calendar name leaves just the label; the name is quoted so it
        // stands apart from the feed label.
        var parts = rows.Select(r => string.IsNullOrWhiteSpace(r.CalendarName)
            ? r.Label : $"{r.Label} '{r.CalendarName}'").ToList();
        // Zero parts happens only when no rows were given, for example when no feed is on.
        return parts.Count switch
        {
            0 => "your calendar",
            1 => parts[0],
            _ => string.Join(" and ", parts),
        };
    }

    /// <summary>Appended to a never-synced headline when some other feed is fine, so the user
    /// is not left with nothing but a problem: there is one working and one not.</summary>
    private static string UpToDateClause(IReadOnlyList<ProviderStatus> enabled)
    {
        var healthy = enabled.Where(r => r.Level == StatusLevel.Healthy).ToList();
        // An empty string keeps the sentence it is appended to unchanged when nothing else is
        // healthy.
        if (healthy.Count == 0) return "";
        // The leading space matters because the caller appends this directly after a full stop.
        return $" {Describe(healthy)} {(healthy.Count == 1 ? "is" : "are")} up to date.";
    }

    /// <summary>
    /// A sentence about a stopped feed: either it needs signing in again, or its calendar no
    /// longer exists. When every other feed that is on is still healthy, that is added, so the
    /// message shows the problem is about one calendar, not the whole PC.
    /// </summary>
    private static string StoppedDetail(ProviderStatus worst, IReadOnlyList<ProviderStatus> enabled)
    {
        if (worst.Stop == StopReason.SignInRequired)
        {
            var signIn = $"{Product.Current.Name} can no longer sign in to {worst.Label}, so your {FeedProvider.Current.FeedNoun} " +
                $"is not being written there. Open Settings and press Sign in on the {worst.Label} row.";
            var signInOthers = enabled.Where(p => p.Id != worst.Id).ToList();
            // The reassurance is added only when every other feed is healthy. If one of them is
            // Stale or NeverSynced too, "still up to date" would be false, so nothing is added.
            if (signInOthers.Count > 0 && signInOthers.All(p => p.Level == StatusLevel.Healthy))
                signInOthers.ForEach(p => signIn += " " + p.Label + " is still up to date.");
            return signIn;
        }
        // An empty calendar name falls back to wording that names the feed instead of quoting an
        // empty ''.
        var name = worst.CalendarName;
        var d = (name.Length > 0 ? $"'{name}' no longer exists in {worst.Label}." : $"Your {worst.Label} calendar no longer exists.") +
            " " + BelsaLor.Providers.CalendarMissingRemedy(worst.Id);
        var others = enabled.Where(p => p.Id != worst.Id).ToList();
        // The same rule as the sign-in case, but the others are joined into one sentence with
        // "are" instead of one sentence each.
        if (others.Count > 0 && others.All(p => p.Level == StatusLevel.Healthy))
            d += others.Count == 1
                ? " " + others[0].Label + " is still up to date."
                : " " + string.Join(" and ", others.Select(p => p.Label)) + " are still up to date.";
        return d;
    }

    /// <summary>
    /// Healthy and Off both rank 0, so with no problem present First returns the first enabled row;
    /// the checks below then fall through to Healthy.
    /// </summary>
    private static int Severity(StatusLevel l) => l switch
    {
        StatusLevel.Stopped     => 4,
        StatusLevel.NeverSynced => 3,
        StatusLevel.Stale       => 2,
        _ => 0,
    };

    /// <summary>The status screen's headline for a licence refusal. One place, so the settings
    /// page, the tray and the health report can never disagree about what has happened.</summary>
    public static string LicenceHeadline(LicenceStatus l) => l.State switch
    {
        LicenceState.Expired        => "Your subscription has ended",
        LicenceState.Missing        => Product.Current.Name + " needs a licence",
        LicenceState.WrongMachine   => "This licence is for another PC",
        LicenceState.NotYetValid    => "Check the date on this PC",
        _                             => Product.Current.Name + " cannot use this licence",
    };

    /// <summary>The status screen's headline for a subscription refusal. One place, so the
    /// settings page, the tray and the health report can never disagree about what has
    /// happened.</summary>
    public static string SubscriptionHeadline(SubscriptionStatus s) =>
        s.Headline ?? s.State switch
        {
            SubscriptionState.NotActivated => Product.Current.Name + " needs a license key",
            SubscriptionState.Expired      => "Your subscription has ended",
            _                              => "Could not confirm your subscription",
        };

    private static (StatusLevel, StopReason) LevelFor(bool enabled, bool credBad, string id,
        Dictionary<string, string> s, DateTime? last)
    {
        // An off feed is Off whatever else is true; this is what lets Read filter rows on Enabled
        // and still see every problem of the feeds that are on.
        if (!enabled) return (StatusLevel.Off, StopReason.None);
        // A rejected password is one flag for the whole PC, so every feed that is on reports
        // Stopped with this reason, ahead of any problem of its own.
        if (credBad)  return (StatusLevel.Stopped, StopReason.CredentialRejected);
        if (BelsaLor.Providers.IsSignInRequired(s, id)) return (StatusLevel.Stopped, StopReason.SignInRequired);
        // A missing calendar is a stopped status. Checked before LastSync on purpose: it is
        // why there never *will* be a last sync.
        if (BelsaLor.Providers.IsCalendarMissing(s, id)) return (StatusLevel.Stopped, StopReason.CalendarMissing);
        // No stamp and no known reason means NeverSynced, which ranks above Stale but below
        // Stopped.
        if (last == null) return (StatusLevel.NeverSynced, StopReason.None);
        var minutes = (DateTime.Now - last.Value).TotalMinutes;
        // Strictly greater than StaleAfterMinutes: a sync exactly 20 minutes old is still Healthy,
        // one at 20.5 minutes is Stale.
        return (minutes > StaleAfterMinutes ? StatusLevel.Stale : StatusLevel.Healthy, StopReason.None);
    }

    /// <summary>The calendar a feed is managing, under whichever setting that feed records it
    /// by.</summary>
    private static string CalendarNameFor(Dictionary<string, string> s, string id) => id switch
    {
        "outlook" => s.GetValueOrDefault("CalendarName", ""),
        "google"  => s.GetValueOrDefault("GoogleCalendarName", ""),
        _         => "",
    };
}

/// <summary>One provider's status, for the menu tooltip and the --status command's per-provider line.</summary>
public sealed record ProviderStatus(
    string Id, string Label, bool Enabled, StatusLevel Level, string CalendarName, DateTime? LastSync,
    StopReason Stop = StopReason.None)
{
    /// <summary>How long ago the last sync was - see <see cref="StatusReport.AgeLabelFor"/>.</summary>
    public string AgeLabel => StatusReport.AgeLabelFor(LastSync);

    /// <summary>"Label · calendar · age", or "Label · age" with no saved calendar name.</summary>
    public string Line => string.IsNullOrWhiteSpace(CalendarName)
        ? $"{Label} · {AgeLabel}"
        : $"{Label} · {CalendarName} · {AgeLabel}";
}
