namespace BelsaLor;

/// <summary>
/// One sync pass: fetch the feed and bring the Outlook calendar in line.
/// </summary>
public static partial class SyncPass
{
    /// <summary>Runs one pass under the provider's sync lock. A pass that finds the lock taken is
    /// skipped; sign-in and other failures are recorded on the Outlook health state.</summary>
    public static async Task<SyncResult> RunAsync(bool forceRewrite = false, FeedSource? feed = null)
    {
        using SyncLock syncLock = SyncLock.TryAcquire("outlook");
        // The using declaration releases the lock on every return below, including the skip path,
        // so the skip never holds or frees someone else's lock.
        if (!syncLock.Acquired)
        {
            Logger.Log("Another sync pass is already running - skipping this one.");
            // Busy is not a failure: nothing is recorded on the health state, so a skipped overlap
            // never raises an alert.
            return SyncResult.Busy;
        }
        try
        {
            return await PassAsync(forceRewrite, feed);
        }
        catch (SignInRequiredException e)
        {
            Logger.Log(e.LogLine());
            // Marks the provider before the failure is recorded, so the health state and the
            // sign-in flag agree when the failure toast fires.
            Providers.SetSignInRequired("outlook");
            Fail(e.Message);
            // The toast is shown at most once per MarkSignInToastOnce cycle and only while
            // notifications are on (default on); later passes still record the failure silently.
            if (AppSettings.GetBool(AppSettings.Load(), "NotifyEnabled", true) && HealthMonitor.Outlook.MarkSignInToastOnce())
                Notifier.ShowSignInRequired(Providers.Find("outlook")?.Label ?? "Outlook", "");
            return SyncResult.NeedsSignIn;
        }
        catch (Exception e)
        {
            // A non-null reason means the error is a recognised passing condition; it gets a short
            // logged reason instead of the raw exception text.
            string? reason = Transient.Describe(e, Providers.Find("outlook")?.Label ?? "Outlook");
            if (reason != null)
            {
                Logger.Log(reason + ".");
                Fail(reason);
                return SyncResult.Failed;
            }
            Logger.Log("Unhandled: " + e.Message);
            Fail(e.Message);
            return SyncResult.Failed;
        }
    }

    /// <summary>Returns <c>true</c> when the current local time is inside the configured quiet-hours window.
    /// With <c>QuietEnabled</c> off, or an empty/equal window, it is always <c>false</c> (never silent).</summary>
    public static bool InQuietHours(Dictionary<string, string> s)
    {
        bool enabled = AppSettings.GetBool(s, "QuietEnabled", false);
        if (!enabled) return false;
        return InWindow(AppSettings.GetInt(s, "QuietStart", 22),
                        AppSettings.GetInt(s, "QuietEnd", 7), DateTime.Now.Hour);
    }

    /// <summary>True when <paramref name="hour"/> falls in [start, end), wrapping past midnight
    /// when <paramref name="start"/> is after <paramref name="end"/>.</summary>
    public static bool InWindow(int start, int end, int hour)
    {
        // Wrapping window: start 22, end 7 covers hours 22, 23 and 0 to 6. Equal start and end
        // gives an empty window in both branches.
        if (start > end) return hour >= start || hour < end;
        return hour >= start && hour < end;
    }

    /// <summary>
    /// Every failure path funnels through here so the Outlook health state, and the failure toast
    /// it may show, see one consistent reason.
    /// </summary>
    static void Fail(string reason)
    {
        HealthMonitor.Outlook.RecordFailure(reason, Notifier.ShowFailure);
    }

    internal static async Task HeartbeatAsync(Dictionary<string, string> hcfg, string calId, string calName)
    {
        // The heartbeat is live only while both the heartbeat setting and the Outlook provider are
        // on; either off means the marker is withdrawn.
        bool on = AppSettings.GetBool(hcfg, "Heartbeat", true) && Providers.IsEnabled(hcfg, "outlook");
        try
        {
            string id = hcfg.GetValueOrDefault("OutlookHeartbeatId", "");
            DateTime now = FeedClock.Now;
            string stamp = Heartbeat.Stamp(now);
            string lastCal = hcfg.GetValueOrDefault("OutlookHeartbeatCal", "");
            bool calMatch = string.Equals(lastCal, calName, StringComparison.OrdinalIgnoreCase);
            // The calendar counts as changed only when a marker exists and the stored calendar
            // matches neither the chosen name nor the chosen id, so entries stored by name or by
            // id both still match.
            bool calChanged = !string.IsNullOrEmpty(id) && !calMatch
                              && !string.Equals(lastCal, calId, StringComparison.Ordinal);

            // Nothing to do when the marker already carries this stamp in the same calendar; this
            // keeps most passes from touching the provider.
            if (on && !calChanged && hcfg.GetValueOrDefault("OutlookHeartbeatStamp", "") == stamp) return;
            if (!on && string.IsNullOrEmpty(id)) return;                  // never on and never made one

            // Checked after the early returns so a heartbeat with nothing to do never logs this
            // line.
            if (string.IsNullOrWhiteSpace(calId))
            {
                Logger.Log("Heartbeat skipped: no calendar chosen yet.");
                return;
            }

            // Connects without interaction, so a background heartbeat never opens a
            // sign-in window.
            using var graph = await GraphSync.ConnectAsync(AppConfig.ClientId, allowPrompt: false);
            Providers.ClearSignInRequiredIfSet(hcfg, "outlook");         // provider answered - the sign-in is valid again

            var cal = await graph.TryUseCalendarIdAsync(calId);           // pinned by id, never by name
            if (cal == null)
            {
                Logger.Log($"Heartbeat skipped: calendar '{calName}' not found.");
                return;
            }

            if (!on)
            {
                // Syncing off: withdraw the reminder rather than keep moving it forward.
                try { await graph.DeleteHeartbeatAsync(id); } catch { }
                // Stored keys are removed even if the delete above failed, so the removal is not
                // retried every pass.
                AppSettings.Update(delegate(Dictionary<string, string> d)
                    { d.Remove("OutlookHeartbeatId"); d.Remove("OutlookHeartbeatStamp"); d.Remove("OutlookHeartbeatCal"); });
                Logger.Log(AppSettings.GetBool(hcfg, "Heartbeat", true)
                    ? "Outlook syncing turned off - heartbeat marker removed from Outlook."
                    : "Heartbeat turned off - marker removed from Outlook.");
            }
            else
            {
                if (calChanged)
                {
                    Logger.Log($"Heartbeat: calendar changed - creating a fresh marker in '{calName}'.");
                    try { await graph.DeleteHeartbeatAsync(id); } catch { }
                    // Clearing the id makes the upsert below create a new event in the new
                    // calendar instead of updating the old one.
                    id = "";                  // the stamp no longer decides it: this is a different calendar
                }
                string newId = await graph.UpsertHeartbeatAsync(string.IsNullOrEmpty(id) ? null : id,
                        Heartbeat.Title(now), Heartbeat.Body("Outlook calendar", now, AppPaths.Log),
                        Heartbeat.Start(now), Heartbeat.End(now));
                // The calendar is stored by id, which is what the change test above compares
                // against next time.
                AppSettings.Update(delegate(Dictionary<string, string> d)
                    { d["OutlookHeartbeatId"] = newId ?? ""; d["OutlookHeartbeatStamp"] = stamp; d["OutlookHeartbeatCal"] = calId; });
                // hcfg still holds the stamp from before the update above, so this compares the
                // old stamp with now.
                Logger.Log(Heartbeat.Moved(hcfg.GetValueOrDefault("OutlookHeartbeatStamp", ""), now)
                    ? $"Heartbeat moved to {Heartbeat.Start(now):ddd d MMM HH:mm}."
                    : $"Heartbeat refreshed (still {Heartbeat.Start(now):ddd d MMM HH:mm}).");
            }
        }
        catch (SignInRequiredException e)
        {
            // Rethrown only while syncing is on; when off, the stale marker id is dropped so the
            // unusable sign-in is not retried forever.
            if (on) throw;                 // syncing is on - the sync pass already raises the sign-in alert
            AppSettings.Update(delegate(Dictionary<string, string> d)
                { d.Remove("OutlookHeartbeatId"); d.Remove("OutlookHeartbeatStamp"); d.Remove("OutlookHeartbeatCal"); });
            Logger.Log("Outlook syncing is turned off and the Outlook sign-in is no longer valid, so the heartbeat marker could not be removed (" +
                e.Message + "). Cleared the stored marker id so this stops being retried; delete the leftover reminder in your Outlook calendar by hand.");
        }
        catch (Exception e)
        {
            // Never let the heartbeat break a sync - it is a nicety, not the feature.
            Logger.Log("Heartbeat update failed (continuing): " + e.Message);
        }
    }

    /// <summary>
    /// Centralized sync-trouble alert. Reads the config, connects, then raises or escalates a dated
    /// alert event for <paramref name="kind"/> on the synced calendar - at most once per day per kind,
    /// and from 8am on, unless the kind changes. Swallows its own errors so an alert failure never
    /// breaks the sync it is reporting on. Returns normally even if a connection can't be made.
    /// </summary>
    private static async Task RaiseAlertAsync(IReadOnlyDictionary<string, string> cfg, string kind)
    {
        try
        {
            // Day in the FEED's zone, not the machine's.
            TimeZoneInfo fz;
            try
            {
                string fzid = cfg.GetValueOrDefault("FeedZoneId", "");
                // An unknown or invalid zone id falls back to the machine's zone rather than
                // failing the alert.
                fz = fzid.Length > 0 ? TimeZoneInfo.FindSystemTimeZoneById(fzid) : TimeZoneInfo.Local;
            }
            catch { fz = TimeZoneInfo.Local; }
            DateTime local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, fz);
            string today = AlertEvent.Day(local);
            bool hasAlert = cfg.GetValueOrDefault("OutlookAlertId", "") is { Length: > 0 };
            bool sameKind = hasAlert && cfg.GetValueOrDefault("OutlookAlertKind", "") == kind;
            // Same kind already raised today: nothing to do. A different kind always goes through,
            // so an escalation is never held back.
            if (sameKind && cfg.GetValueOrDefault("OutlookAlertDay", "") == today) return;        // already raised today
            // Before 8am in the feed zone a repeat of the same kind waits, so a new day's alert
            // does not land overnight.
            if (sameKind && local.Hour < 8) return;                      // once per day, from 8am, unless escalating
            string calId = cfg.GetValueOrDefault("CalendarId", "").Trim();
            if (calId.Length == 0) return;

            using var graph = await GraphSync.ConnectAsync(AppConfig.ClientId, allowPrompt: false);
            var cal = await graph.TryUseCalendarIdAsync(calId);
            if (cal == null) return;

            DateTime now = FeedClock.Now;
            string aid = cfg.GetValueOrDefault("OutlookAlertId", "");
            // Reuses the existing alert event when there is one, so a change of kind updates it in
            // place instead of adding a second event.
            string newId = await graph.UpsertAlertAsync(hasAlert ? aid : null, AlertEvent.Title(kind), AlertEvent.Body(kind, SyncStamp.LastLabel()),
                AlertEvent.Start(now), AlertEvent.End(now));
            AppSettings.Update(delegate (Dictionary<string, string> d)
                { d["OutlookAlertId"] = newId ?? ""; d["OutlookAlertKind"] = kind; d["OutlookAlertDay"] = today; d["OutlookAlertCal"] = calId; });
            Logger.Log($"Alert event raised on the Outlook calendar ({kind}) - it clears itself when the problem is fixed.");
        }
        catch (Exception e) { Logger.Log("Alert event could not be raised (continuing): " + e.Message); }
    }

    /// <summary>Delete helper for alert events only.
    /// Clears the tracked OutlookAlert keys. The heartbeat has its own cleanup above.</summary>
    private static async Task ClearAlertAsync(IReadOnlyDictionary<string, string> cfg)
    {
        string id = cfg.GetValueOrDefault("OutlookAlertId", "");
        if (id.Length == 0) return;
        try
        {
            string alertCal = cfg.GetValueOrDefault("OutlookAlertCal", "").Trim();
            // Older entries without a stored alert calendar fall back to the currently chosen
            // calendar.
            if (alertCal.Length == 0) alertCal = cfg.GetValueOrDefault("CalendarId", "").Trim();
            if (alertCal.Length > 0)
            {
                using var graph = await GraphSync.ConnectAsync(AppConfig.ClientId, allowPrompt: false);
                if (await graph.TryUseCalendarIdAsync(alertCal) != null)
                    { try { await graph.DeleteAlertAsync(id); } catch { } }
            }
            // Keys are cleared even when the calendar is gone or the delete failed, so cleanup
            // never loops.
            AppSettings.Update(delegate(Dictionary<string, string> d)
            { d.Remove("OutlookAlertId"); d.Remove("OutlookAlertKind"); d.Remove("OutlookAlertDay"); d.Remove("OutlookAlertCal"); });
            Logger.Log("Alert event cleared - the problem is resolved.");
        }
        catch (Exception e) { Logger.Log("Alert event cleanup failed (continuing): " + e.Message); }
    }
}
