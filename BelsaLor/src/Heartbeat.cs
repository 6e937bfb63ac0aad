using System.Globalization;

namespace BelsaLor;

/// <summary>Pure decisions about the stopped-syncing watchdog event, so they are testable.</summary>
public static class Heartbeat
{
    public const bool DefaultOn = true;
    /// <summary>One day ahead: the event sits on tomorrow, so it only shows on today
    /// once syncing has stopped moving it.</summary>
    public const int LeadDays = 1;
    /// <summary>Fire time of day: midday, so the user sees it during working hours.</summary>
    public const int FireHour = 12;

    /// <summary>
    /// Example: at 15:40 on 3 May this gives 12:00 on 4 May.
    /// </summary>
    public static DateTime Start(DateTime now) => now.Date.AddDays(LeadDays).AddHours(FireHour);
    /// <summary>
    /// The event always lasts 30 minutes.
    /// </summary>
    public static DateTime End(DateTime now) => Start(now).AddMinutes(30);

    public static string Title(DateTime lastSync)
        => $"⚠ If this is TODAY, {Product.Current.Name} has stopped — PC off or asleep? " +
           $"Last sync {lastSync:ddd d MMM HH:mm}";

    public static string Body(string provider, DateTime lastSync, string logPath) =>
        "NORMAL: this event sits on tomorrow, and the date below is today's.\n" +
        "The time refreshes about once an hour, so it is routinely up to an\n" +
        "hour old — that is expected, not a fault.\n\n" +
        $"PROBLEM: if this fired, or is showing on TODAY, syncing has stopped\n" +
        $"and the date below is when it last worked.\n\n" +
        $"Most likely the PC is powered off, asleep, or off the network.\n" +
        $"Otherwise check that {Product.Current.Name} is still running - look for its icon by\n" +
        $"the clock - then the {FeedProvider.Current.PasswordNoun}, and the log.\n\n" +
        $"Provider  : {provider}\n" +
        $"Last sync : {lastSync:dddd d MMMM yyyy, HH:mm}\n" +
        $"Machine   : {Environment.MachineName}\n" +
        $"Log       : {logPath}";

    /// <summary>
    /// Only the date part of the stamp is compared, so a move is due once per calendar day even
    /// though the stamp also carries the hour.
    /// </summary>
    public static bool Moved(string previousStamp, DateTime now) =>
        previousStamp.Split('|')[0] != string.Create(CultureInfo.InvariantCulture, $"{Start(now):yyyy-MM-dd}");

    /// <summary>
    /// Invariant culture keeps the stamp identical whatever the user's locale. Example:
    /// "2025-05-04|2025-05-03 15".
    /// </summary>
    public static string Stamp(DateTime now) =>
        string.Create(CultureInfo.InvariantCulture, $"{Start(now):yyyy-MM-dd}|{now:yyyy-MM-dd HH}");
}
