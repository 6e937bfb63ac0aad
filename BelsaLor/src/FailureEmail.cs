namespace BelsaLor;

/// <summary>
/// Failure emails: a product whose sync stops succeeding tells the customer, by email, rather
/// than leaving the calendar silently wrong.
///
/// Two kinds of failure: alerts the agent itself classifies (their subject and text come from
/// <c>AlertEvent</c>), and a stale sync - no successful sync for more than
/// <see cref="StaleAfterHours"/> hours.
///
/// Retry rhythm: one email the moment a failure begins (onset), a daily resend while it
/// persists, and one recovery email the first time syncing works again.
/// </summary>
public static class FailureEmail
{
    /// <summary>Kind identity for stale-sync.</summary>
    public const string KindStaleSync = "stale-sync";

    /// <summary>Hours without a successful sync after which the sync counts as stale.</summary>
    public const int StaleAfterHours = 26;

    /// <summary>The staleness rule; no recorded sync is never stale.</summary>
    public static bool IsStale(DateTime? lastSync, DateTime now)
        => lastSync is { } last && now - last > TimeSpan.FromHours(StaleAfterHours);

    /// <summary>The nudge is on unless the setting is "0".</summary>
    public static bool NudgeEnabled(string heartbeatSetting) =>
        heartbeatSetting.Trim() != "0";

    public enum Action { None, Onset, DailyResend, Recovered }

    /// <summary>Pure retry decision. <paramref name="currentKind"/> from the latest snapshot,
    /// <paramref name="activeKind"/> from the state file (what we owe the customer an email about),
    /// <paramref name="lastSentDay"/> a local yyyy-MM-dd, <paramref name="today"/> today's, and
    /// <paramref name="hourNow"/> the local hour.</summary>
    public static Action Decide(string? currentKind, string? activeKind,
        string? lastSentDay, string today, int hourNow)
    {
        // Empty strings count the same as null, so a blanked state field reads as "no failure".
        string? cur = string.IsNullOrEmpty(currentKind) ? null : currentKind;
        string? act = string.IsNullOrEmpty(activeKind) ? null : activeKind;
        // Recovery fires only when an email was owed; with no current and no active failure
        // nothing is sent.
        if (cur is null) return act is not null ? Action.Recovered : Action.None;
        // A change from one failure kind to another counts as a new onset and sends straight away,
        // whatever time of day it is.
        if (act != cur) return Action.Onset;                       // new failure (or a kind change)
        // lastSentDay and today are compared as strings, so both must use the same yyyy-MM-dd
        // format in the same local zone.
        if (lastSentDay == today) return Action.None;              // already nudged today
        // Before 08:00 the resend is deferred, not dropped; a later call the same day with hourNow
        // at 8 or more sends it.
        return hourNow >= 8 ? Action.DailyResend : Action.None;    // the daily resend waits for the morning
    }

    /// <summary>Where the reader fixes this: the product's own door.</summary>
    public static string ManageDoor => Product.Current.ManageDoor;

    /// <summary>
    /// Stale-sync is the only kind with its own wording; every other kind takes its subject from
    /// AlertEvent.
    /// </summary>
    public static string Subject(string kind) => kind == KindStaleSync
        ? "⚠ " + Product.Current.Name + ": your calendar has stopped updating"
        : AlertEvent.Title(kind);

    /// <summary>The email body for a kind plus the last-success line.</summary>
    public static string Body(string kind, string lastSyncLabel) => kind == KindStaleSync
        ? "Your calendar has not been updated for more than a day, so the schedule it shows may "
          + "be out of date. The cause is not always visible from our side - it can be "
          + FeedProvider.Current.ServerSystem + " being unavailable, a connection problem, or a "
          + "fault in the service itself.\n\n"
          + "Often this clears on its own - every sync cycle tries again. If these emails keep "
          + "arriving, sign in at " + ManageDoor + " to check your settings, or email "
          + Product.Current.SupportEmail + " and we will look into it.\n\n"
          + "Last successful sync: " + lastSyncLabel + "\n\n"
          + "You will get this email once a day until syncing recovers, and a confirmation "
          + "when it does."
        : AlertEvent.What(kind)
          + "\n\n"
          + $"Sign in at {ManageDoor} and enter the new "
          + $"{FeedProvider.Current.PasswordNoun}.\n\n"
          + "Last successful sync: " + lastSyncLabel + "\n\n"
          + "You will get this email once a day until syncing recovers, and a confirmation "
          + "when it does. There is also a reminder event on your calendar that removes "
          + "itself as soon as syncing recovers.";

    /// <summary>Distinct, non-blank addresses, in the order purchase, Google, Outlook.</summary>
    public static string[] Recipients(string? purchase, string? google, string? outlook)
    {
        var list = new List<string>();
        foreach (string? raw in new[] { purchase, google, outlook })
        {
            string v = (raw ?? "").Trim();
            // Duplicates are found ignoring case, so the first spelling seen wins; for example,
            // "A@x" from purchase keeps "a@x" from Google out of the list.
            if (v.Length > 0 && !list.Any(x => string.Equals(x, v, StringComparison.OrdinalIgnoreCase)))
                list.Add(v);
        }
        return list.ToArray();
    }

    /// <summary>The single recovery email; states what is true now, not what changed.</summary>
    public static string RecoveredSubject => Product.Current.Name + ": syncing has recovered — your calendar is updating again";

    /// <summary>Body matching the subject - never edit one without the other.</summary>
    public static string RecoveredBody(string lastSyncLabel) =>
        "Your calendar is updating again.\n\n"
        + "Last successful sync: " + lastSyncLabel + "\n\n"
        + "Nothing more to do — this is just the all-clear.";
}
