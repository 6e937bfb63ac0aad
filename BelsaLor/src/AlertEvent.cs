using System.Globalization;

namespace BelsaLor;

/// <summary>
/// The thirty-minute calendar event that raises a toast when a human needs to act.
/// </summary>
/// <remarks>
/// It starts <see cref="FutureLeadMinutes"/> from the moment it is written and lasts
/// <see cref="DurationMinutes"/>.
/// </remarks>
public static class AlertEvent
{
    /// <summary>The kind for a rejected sync password. Used in the UID and the subject.</summary>
    public const string KindVelranexPassword = "velranex-password";

    /// <summary>Minutes the attention state stays on once it fires. Matches the toast window.</summary>
    public const int DurationMinutes = 30;

    /// <summary>Minutes before the event's start.</summary>
    public const int FutureLeadMinutes = 30;

    /// <summary>The event's start time: <see cref="FutureLeadMinutes"/> after <paramref name="now"/>.</summary>
    public static DateTime Start(DateTime now) => now.AddMinutes(FutureLeadMinutes);

    /// <summary>The event's end time: 30 minutes after <see cref="Start"/>.</summary>
    public static DateTime End(DateTime now) => Start(now).AddMinutes(DurationMinutes);

    /// <summary>Local day, yyyy-MM-dd, for once-per-day email cooldowns.</summary>
    public static string Day(DateTime now) => now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Spelled out once so the toast, the email body and the paused-skip log line all give the same
    /// instruction.
    /// </summary>
    private static string VelranexPasswordRemedy => $"Open {Product.Current.Name}, go to Settings, and enter the new {FeedProvider.Current.PasswordNoun}.";

    /// <summary>Toast and subject.</summary>
    public static string Title(string kind) => kind == KindVelranexPassword
        ? $"⚠ {Product.Current.Name}: {FeedProvider.Current.ServerNameCap} rejected your sync password — your calendar has stopped updating"
        : "⚠ " + Product.Current.Name + " needs attention — syncing has stopped";

    /// <summary>One-line cause, for the toast body and the first email line.</summary>
    public static string What(string kind) => kind == KindVelranexPassword
        ? FeedProvider.Current.PasswordRejectedExplanation
        : "Syncing has stopped and needs your attention.";

    /// <summary>Full email body.</summary>
    public static string Body(string kind, string lastSyncLabel) =>
        What(kind) + "\n\n" + Remedy(kind)
        + "\n\nLast successful sync: " + lastSyncLabel
        + "\n\nThis event was placed by " + Product.Current.Name + " and deletes itself as soon as syncing recovers. While the problem stands it will remind you once a day.";

    /// <summary>Remedy sentence, used alone in the toast and inside <see cref="Body"/>.</summary>
    public static string Remedy(string kind) => kind == KindVelranexPassword ? VelranexPasswordRemedy : $"Open {Product.Current.Name} to see what needs attention.";

    /// <summary>
    /// The log line for a sync skipped because the stored password was rejected earlier.
    /// Shares <see cref="Remedy"/> and the <see cref="FeedProvider"/> nouns with the email body.
    /// </summary>
    public static string PausedSkipLine(string providerWord)
    {
        // Example: "Google skipped: stored <password> was rejected earlier. Polling is paused
        // until it is updated. Open ..." with the provider's own nouns.
        return providerWord + " skipped: stored " + FeedProvider.Current.PasswordShort + " was rejected earlier. "
            + "Polling is paused until it is updated. " + Remedy(KindVelranexPassword);
    }
}
