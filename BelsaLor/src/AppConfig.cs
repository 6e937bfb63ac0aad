namespace BelsaLor;

/// <summary>Fixed defaults. Nothing lives on a server by design.</summary>
public static class AppConfig
{
    /// <summary>A recurring series that never ends keeps its past occurrences for this long.</summary>
    public const int KeepPastDays = 7;

    /// <summary>
    /// Minutes between scheduled syncs.
    /// </summary>
    public const int IntervalMinutes = 5;

    // Cooldown after a sync the server refuses outright: starts at the first value and
    // grows to the second.
    public const int BlockedFirstMinutes = 15;
    /// <summary>
    /// Example: a refused sync waits 15 minutes first, and later refusals wait 60.
    /// </summary>
    public const int BlockedThenMinutes = 60;

    // Spacing between successive server calls in one sync.
    public const int ProbeSpacingAttendedSeconds = 2;
    /// <summary>
    /// Unattended runs space calls 30 seconds apart, attended runs 2 seconds.
    /// </summary>
    public const int ProbeSpacingUnattendedSeconds = 30;

    /// <summary>
    /// After this many consecutive identical server rejections for the SAME reason,
    /// syncs stop touching the network, so a stale password is not replayed against
    /// the server on every pass.
    /// </summary>
    public const int QuietAfterMisses = 3;

    /// <summary>First pause, in minutes, once <see cref="QuietAfterMisses"/> is reached.</summary>
    public const int QuietFirstMinutes = 60;
    /// <summary>
    /// Misses at which the pause grows to <see cref="QuietThenMinutes"/>.
    /// </summary>
    public const int QuietHourlyMisses = 24;
    /// <summary>Pause once a reason has proven itself over <see cref="QuietHourlyMisses"/> misses.</summary>
    public const int QuietThenMinutes = 12 * 60;

    /// <summary>
    /// Both values come from the current product, so each product build carries its own.
    /// </summary>
    public static string ClientId => Product.Current.EntraClientId;
    public static string BuyUrl => Product.Current.BuyUrl;
}
