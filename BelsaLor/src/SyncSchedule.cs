namespace BelsaLor;

/// <summary>
/// When to sync now, and how often at most. One rule for both triggers: wait out a short settle period
/// after editing the feed or settings, and never sync again while that pass is still counting - so the
/// interval is measured from the last pass, not from the last edit or the last check.
/// </summary>
public static class SyncSchedule
{
    /// <summary>How often the app compares the feed against Outlook. Starts at five minutes;
    /// <see cref="Apply"/> sets it from the CheckEvery setting, never below five.</summary>
    public static TimeSpan Interval { get; private set; } = TimeSpan.FromMinutes(AppConfig.IntervalMinutes);

    public static void Apply(IDictionary<string, string> cfg)
    {
        TimeSpan next = TimeSpan.FromMinutes(Minutes(cfg));
        // Only a real change is applied and logged, so saving unrelated settings leaves the
        // interval and log alone.
        if (next == Interval) return;                 // no churn on a save that didn't change it
        Interval = next;
        Logger.Log("Checking for changes every " + SettingsSchema.PickLabel("CheckEvery", Minutes(cfg).ToString()) + ".");
    }

    public static int Minutes(IDictionary<string, string> cfg)
    {
        int n;
        // A missing or non-numeric value falls back to 5; a parsed value below 5 (including 0 or
        // negative) is raised to 5.
        if (!int.TryParse(SettingsSchema.Effective(cfg, "CheckEvery"), out n)) return AppConfig.IntervalMinutes;
        return Math.Max(AppConfig.IntervalMinutes, n);
    }

    // The settle period after a save: quick enough to feel immediate, long enough to coalesce a
    // burst of edits.
    public static readonly TimeSpan Settle = TimeSpan.FromSeconds(90);

    // How often the tray loop asks whether a pass is due. Cheap (one time comparison), and no
    // provider touch unless one is.
    public static readonly TimeSpan Tick = TimeSpan.FromSeconds(20);

    // A tick arriving later than this, after the previous one, means the process was
    // suspended in between - the machine slept, or was closed and opened again. Such a pass
    // has to start the MOMENT it wakes: the user's total-freeze defect was exactly a sleep
    // that straddled a due pass, once for 12 hours. A mid-session jam (a network stall, a big
    // upload) and a slow machine both stay well inside the gap, and even a pass that
    // overruns the whole gap is caught - the first tick back after it still sees the gap.
    public static readonly TimeSpan ResumeGap = TimeSpan.FromMinutes(2);

    /// <summary>True when the gap since the previous tick means the process was suspended in
    /// between - the machine slept or was closed-and-opened - so a pass due in that window must
    /// start on wake rather than be stranded (the total-freeze defect was exactly a sleep that
    /// straddled a due pass). A gap inside <see cref="ResumeGap"/> is an ordinary tick.</summary>
    public static bool Resumed(DateTime now, DateTime lastTick) =>
        lastTick != default && now - lastTick > ResumeGap;

    /// <summary>The whole scheduling decision, pure so the regression test can exercise every
    /// edge without a thread or a clock. Due once the settle has elapsed, no pass is in flight
    /// and the network is up; the interval is measured from the last pass's END.</summary>
    public static bool IsDue(DateTime now, DateTime settleFrom, DateTime? lastCompleted, bool passInFlight,
        bool networkUp = true)
    {
        if (passInFlight) return false;    // overlapping passes are what keeps reporting 'syncing'
        // Hold off until the link is back up: a resume right at wake is the common case before
        // connectivity is ready, and the next tick (<= Tick away) retries, so a wake without a
        // network does not get a misleading token failure.
        if (!networkUp) return false;
        // Example: a save at 10:00:00 is not due before 10:01:30.
        if (now < settleFrom + Settle) return false;
        if (lastCompleted == null) return true;
        // A last pass stamped in the future means the clock moved back; without this the pass
        // would wait out the whole difference.
        if (lastCompleted.Value > now) return true;       // clock stepped backwards: do not wait it out
        return now - lastCompleted.Value >= Interval;
    }

    /// <summary>How long until the next pass is due (zero when one is). Bounded by the two waits
    /// governing this schedule, so a sleep between ticks never carries us past a boundary.</summary>
    public static TimeSpan Until(DateTime now, DateTime settleFrom, DateTime? lastCompleted)
    {
        TimeSpan untilSettle = settleFrom + Settle - now;
        if (untilSettle > TimeSpan.Zero) return untilSettle;
        // A last pass in the future falls through to zero, matching IsDue which treats it as due.
        if (lastCompleted != null && lastCompleted.Value <= now)
        {
            // Example: interval 15 minutes, last pass 6 minutes ago gives 9 minutes left.
            TimeSpan untilDue = Interval - (now - lastCompleted.Value);
            return untilDue > TimeSpan.Zero ? untilDue : TimeSpan.Zero;
        }
        return TimeSpan.Zero;          // a sync is due now
    }
}
