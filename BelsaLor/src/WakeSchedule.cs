namespace BelsaLor;

/// <summary>
/// The "WakeEvery" setting: how often the wake timer brings the PC out of sleep to sync, and
/// when it should fire next. "Off" (the default) means no wake timer at all.
/// </summary>
public static class WakeSchedule
{
    /// <summary>The levels Settings offers, "Off" first.</summary>
    public static readonly string[] Choices = { "Off", "Every 2 hours", "Every 4 hours", "Every 8 hours", "Every 12 hours" };

    /// <summary>How long a wake holds the PC awake for its sync pass before letting it sleep.</summary>
    public static readonly TimeSpan Hold = TimeSpan.FromMinutes(10);

    /// <summary>A firing this long after its time was a PC resumed by hand, not by the timer.</summary>
    private static readonly TimeSpan LateAfter = TimeSpan.FromMinutes(15);

    /// <summary>The hours a stored level names, or null for "Off" and anything not one of <see cref="Choices"/>.</summary>
    public static int? Hours(string? value)
        => Array.IndexOf(Choices, value) > 0 ? int.Parse(new string(value!.Where(char.IsDigit).ToArray())) : null;

    /// <summary>The wake interval: the setting's hours, but never more often than the sync
    /// interval, since a wake between two passes would find nothing to do.</summary>
    public static TimeSpan Every(int hours, TimeSpan interval)
    {
        var every = TimeSpan.FromHours(hours);
        return every > interval ? every : interval;
    }

    /// <summary>When the timer should fire next: one interval after the last completed pass, or
    /// after now when there was none or that time has already gone. Null while waking is off.</summary>
    public static DateTime? NextWake(DateTime now, DateTime? lastCompleted, int? hours, TimeSpan interval)
    {
        if (hours is not { } h || h <= 0) return null;
        var every = Every(h, interval);
        var next = (lastCompleted ?? now) + every;
        return next > now ? next : now + every;
    }

    /// <summary>Whether a firing came so long after its time that the PC was already awake.</summary>
    public static bool FiredLate(DateTime now, DateTime? armedFor)
        => armedFor is { } at && now - at > LateAfter;
}
