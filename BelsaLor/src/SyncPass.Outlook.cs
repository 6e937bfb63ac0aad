/*
 * Runs one Outlook sync. It checks the settings and the stored credential, reads the feed through
 * a FeedSource that may already hold this sync's download, and then creates, updates and deletes
 * events in the chosen calendar through Graph. The change state that FeedRecord.Save records
 * supplies two things: which Graph events count as owned, and the hash each one had. The
 * OutlookDisplaySig setting records the form last written in full. The pass compares both with the
 * current feed and settings to decide what to rewrite, and each early exit returns its own
 * SyncResult.
 */
namespace BelsaLor;

public static partial class SyncPass
{
    /// <summary>
    /// The Outlook pass, as GoogleSyncPass.RunAsync is the Google one: the feed, then the chosen
    /// calendar brought in line through Graph. Graph keeps no change hash on an event, so an
    /// owned event is rewritten when its hash differs from the one recorded for it in the change
    /// state. A pass that does not finish forgets the written form, so the next pass rewrites
    /// every event instead of trusting a record this one could not honour.
    /// </summary>
    private static async Task<SyncResult> PassAsync(bool forceRewrite, FeedSource? feed)
    {
        // Settings are read once here. Later writes through AppSettings.Set or Update do not
        // change cfg, so the rest of the pass sees the values as they stood when it started.
        var cfg = AppSettings.Load();
        var calId = cfg.GetValueOrDefault("CalendarId", "").Trim();
        var calName = cfg.GetValueOrDefault("CalendarName", "");
        // A disabled pass downloads nothing. Its log line appears only when Outlook was chosen at
        // some point, so a person who never picked it sees no message.
        if (!Providers.IsEnabled(cfg, "outlook"))
        {
            if (Providers.EverChosen(cfg, "outlook"))
                Logger.Log("Outlook syncing is turned off in settings - nothing was downloaded and nothing was written. Currently syncing to: " + Providers.Describe(cfg) + ".");
            // With syncing off, the heartbeat withdraws its marker.
            await HeartbeatAsync(cfg, calId, calName);
            return SyncResult.Disabled;
        }
        Logger.Log($"--- Outlook sync pass started ({Build.Stamp}){AppPaths.Describe()} -> " +
                   (calName.Length > 0 ? $"'{calName}'" : "(no calendar yet)") + " ---");

        // An undecryptable credential counts as a failure and calls Fail. A missing one returns
        // NoCredential without calling Fail.
        var (cred, status, err) = VelranexFetcher.LoadCredentialDetailed();
        if (status == VelranexFetcher.CredentialStatus.Unreadable)
        {
            Logger.Log($"Outlook sync: the {FeedProvider.Current.ServiceName} credential could not be decrypted ({err}). " +
                       "Enter the password again to store a fresh copy.");
            Fail("The stored " + FeedProvider.Current.PasswordShort + " can no longer be decrypted.");
            return SyncResult.Failed;
        }
        if (cred == null)
        {
            Logger.Log($"Outlook sync: no saved {FeedProvider.Current.ServiceName} credential. Open {Product.Current.Name} to set it up.");
            return SyncResult.NoCredential;
        }
        // A rejected password is not sent again until it is replaced.
        if (AppSettings.GetBool(cfg, "CredentialsBad", false))
        {
            // This check comes before any download, so a password the server rejected is not sent
            // again. The alert is raised on each pass that stops here.
            Logger.Log(AlertEvent.PausedSkipLine("Outlook sync"));
            await RaiseAlertAsync(cfg, "velranex-password");
            Fail(FeedProvider.Current.PasswordShort + " marked bad - polling paused until updated.");
            return SyncResult.Failed;
        }
        if (Providers.IsCalendarMissing(cfg, "outlook"))
        {
            Logger.Log("Outlook sync skipped: the Outlook calendar no longer exists. Syncing to Outlook is paused until another is chosen - open " + Product.Current.Name + ".");
            Fail("Outlook calendar missing - syncing paused.");
            return SyncResult.Failed;
        }
        if (calId.Length == 0)
        {
            Logger.Log("No Outlook calendar chosen yet - open " + Product.Current.Name + " and choose one. Nothing was downloaded.");
            return SyncResult.NoCalendar;
        }

        // A FeedSource shared by the sync's passes reuses a download an earlier pass made. A null
        // feed means this pass downloads its own.
        feed ??= new FeedSource();
        var (fetch, fetchedFresh) = await feed.GetAsync(cred);
        if (fetch.Status != VelranexFetcher.FetchStatus.Ok)
        {
            Logger.Log($"Fetch failed [{fetch.Status}]: {fetch.Error}");
            if (fetch.Status == VelranexFetcher.FetchStatus.Unauthorized)
            {
                // CredentialsBad stops this and later passes at the check above. If it cannot be
                // saved, the next pass fetches, is rejected again and retries the save.
                // HealthMonitor.MarkAuthToastOnce keeps the password toast to one showing.
                if (!AppSettings.Set("CredentialsBad", "1"))
                    Logger.Log("Could not record the pause - it will be retried on the next pass.");
                Logger.Log("Polling paused on both pipelines until the password is updated in " + Product.Current.Name + " Settings.");
                if (AppSettings.GetBool(cfg, "NotifyEnabled", true) && HealthMonitor.MarkAuthToastOnce())
                    Notifier.ShowBadPassword("");
                await RaiseAlertAsync(cfg, "velranex-password");
            }
            Fail(fetch.Error ?? fetch.Status.ToString());
            return SyncResult.Failed;
        }

        var events = feed.Parse(fetch.Ics);
        // The feed's declared zone is saved only when it differs from the stored one. Any
        // exception here is swallowed, so this bookkeeping cannot stop the pass.
        try { if (FeedClock.Declared && cfg.GetValueOrDefault("FeedZoneId", "") != FeedClock.ZoneId) AppSettings.Set("FeedZoneId", FeedClock.ZoneId); } catch { }
        Logger.Log($"Feed OK - {events.Count} events parsed from {FeedProvider.Current.ServiceName}." +
                   (fetchedFresh ? "" : " (reused this sync's download)") + FeedGuard.Accounting(feed.Check));
        // The emptiness test uses the count from before the settings filter. A feed of 40 events
        // that the settings cut to 0 passes here. A feed with none at all is refused and leaves
        // the calendar untouched.
        if (FeedGuard.IsEmpty(feed.Unfiltered ?? events.Count))
        {
            Logger.Log("Feed empty - calendar left untouched (safety).");
            Fail("Feed came back empty (zero events).");
            return SyncResult.Failed;
        }
        // The pass still runs with zero visible events. Owned events that the guards below do not
        // keep are then deleted.
        if (events.Count == 0) Logger.Log(FeedGuard.FilteredToNothingLine(feed.Unfiltered ?? 0));

        var prev = ChangeDetector.LoadState();
        var feedHash = ChangeDetector.Fingerprint(events);
        var storedSig = cfg.GetValueOrDefault("OutlookDisplaySig", "");
        var sig = DisplaySignature.ApplyOutlook(cfg);
        // The pass is skipped only when the fingerprint matches the recorded one, nothing forces a
        // rewrite, and neither the heartbeat nor an outstanding OutlookAlertId needs a Graph
        // connection.
        var forceAll = GoogleSyncPass.ShouldForceAll(storedSig, sig, forceRewrite);
        var hbNeeds = GoogleSyncPass.HeartbeatNeedsConnection(AppSettings.GetBool(cfg, "Heartbeat", true),
            cfg.GetValueOrDefault("OutlookHeartbeatId", ""), cfg.GetValueOrDefault("OutlookHeartbeatStamp", ""),
            Heartbeat.Stamp(FeedClock.Now), cfg.GetValueOrDefault("OutlookHeartbeatCal", ""), calId);
        if (GoogleSyncPass.ShouldSkipPass(feedHash, prev?.FeedHash ?? "", forceAll,
                hbNeeds || cfg.GetValueOrDefault("OutlookAlertId", "").Length > 0))
        {
            Logger.Log("No changes (fingerprint " + feedHash + ") - nothing touched.");
            HealthMonitor.Outlook.RecordSuccess();
            return SyncResult.Ok;
        }
        if (forceRewrite) Logger.Log("Manual resync requested - rewriting every Outlook event this pass.");
        else if (forceAll) Logger.Log("Outlook display settings or the written form changed - rewriting every event this pass.");

        try
        {
            // allowPrompt is false, so a pass that cannot sign in silently throws into the catch
            // below rather than opening a sign-in window.
            using var graph = await GraphSync.ConnectAsync(AppConfig.ClientId, allowPrompt: false);
            Logger.Log($"Outlook connected as {graph.SignedInAs}.");
            Providers.ClearSignInRequiredIfSet(cfg, "outlook");
            await ClearAlertAsync(cfg);

            // A null name means the calendar is gone. Marking it missing makes the check near the
            // start stop later passes. An empty name leaves the stored name as it is.
            var liveName = await graph.TryUseCalendarIdAsync(calId);
            if (liveName == null)
            {
                Providers.SetCalendarMissing("outlook");
                Logger.Log("The Outlook calendar no longer exists - deleted in Outlook? Syncing to Outlook is PAUSED until another is chosen. Open " + Product.Current.Name + ".");
                if (AppSettings.GetBool(cfg, "NotifyEnabled", true))
                    Notifier.ShowCalendarMissing("Outlook", calName, Providers.CalendarMissingRemedy("outlook"));
                return Incomplete("Outlook calendar no longer exists.");
            }
            if (liveName.Length > 0 && liveName != calName)
            {
                AppSettings.Update(d => d["CalendarName"] = liveName);
                Logger.Log($"Outlook calendar was renamed ('{calName}' -> '{liveName}') - following it.");
            }

            // Only Graph events whose UID is in the recorded state count as owned, because
            // stored.ContainsKey is the filter. When the feed repeats a UID, the last copy wins in
            // current, so each UID is written at most once.
            var stored = new Dictionary<string, string>();
            foreach (var p in prev?.Events ?? new()) stored[p.Uid] = p.Hash;
            var owned = await graph.GetOwnedEventsAsync(stored.ContainsKey);
            var current = new Dictionary<string, CalEvent>();
            foreach (var e in events) current[e.Uid] = e;

            int created = 0, updated = 0, deleted = 0, keptPast = 0, held = 0, keptUnreadable = 0, failed = 0, streak = 0, done = 0;
            bool breaker = false;
            foreach (var e in current.Values)
            {
                SyncProgress.Report("Outlook", ++done, current.Count);
                try
                {
                    if (owned.TryGetValue(e.Uid, out var have))
                    {
                        // An owned event is rewritten when forced or when its hash differs from
                        // the recorded one. An unchanged event costs no Graph call.
                        if (forceAll || stored.GetValueOrDefault(e.Uid) != ChangeDetector.EventHash(e))
                        {
                            await Transient.RunAsync(() => graph.UpdateAsync(have.Id, e), "update " + e.Uid);
                            updated++;
                        }
                    }
                    else
                    {
                        await graph.CreateAsync(e);
                        created++;
                    }
                    // streak counts consecutive failures and a success resets it.
                    // Transient.StopPass weighs the exception and that count, and when it stops
                    // the pass, breaker holds every removal below.
                    streak = 0;
                }
                catch (Exception ex)
                {
                    failed++;
                    if (failed <= Logger.FirstFailuresLogged) Logger.Log($"  write failed for {e.Code} ({e.StartLabel}): {ex.Message}");
                    if (Transient.StopPass(ex, ++streak))
                    {
                        Logger.Log(Transient.StopPassLine("Outlook", streak, ex));
                        breaker = true;
                        break;
                    }
                }
            }
            SyncProgress.Clear();

            // Past events that left the feed stay as history; a cut-short feed or a stopped pass
            // holds every removal, and an event whose record could not be read is never removed.
            var cutoff = FeedClock.Now.Date.AddDays(-7);
            // A parse that produced no check is treated as FeedCheck.None.
            var check = feed.Check ?? FeedGuard.FeedCheck.None;
            foreach (var (uid, (id, start)) in owned)
            {
                if (current.ContainsKey(uid)) continue;
                // The history test runs before the hold, so such keeps are counted as history even
                // when the feed was cut short. The cutoff is midnight seven days before today: a
                // pass on the 10th uses the 3rd.
                if (HistoryGuard.KeepAsHistory(start, uid, cutoff)) { keptPast++; continue; }
                if (check.CutShort || breaker) { held++; continue; }
                if (FeedGuard.IsProtected(uid, check.UnreadableUids)) { keptUnreadable++; continue; }
                // A failed delete adds to failed, which makes the pass incomplete just as a failed
                // write does.
                try { await Transient.RunAsync(() => graph.DeleteAsync(id), "delete " + uid); deleted++; }
                catch (Exception ex) { failed++; if (failed <= Logger.FirstFailuresLogged) Logger.Log("  delete failed for " + uid + ": " + ex.Message); }
            }

            Logger.Log($"Outlook sync complete - created {created}, updated {updated}, " +
                       $"deleted {deleted}{FeedGuard.DeleteScale(deleted, owned.Count)}" +
                       (keptPast > 0 ? $", kept {keptPast} past as history" : "") +
                       (held > 0 ? $", HELD {held} removal(s)" : "") +
                       (keptUnreadable > 0 ? $", kept {keptUnreadable} whose record could not be read" : "") +
                       (failed > 0 ? $", FAILED {failed}" : "") + ".");
            // Failed writes are reported ahead of held removals. Both return through Incomplete,
            // which clears the stored signature so the next pass rewrites every event.
            if (failed > 0)
            {
                Logger.Log($"{failed} Outlook write(s) failed - calendar is INCOMPLETE. The next pass rewrites every event.");
                return Incomplete($"{failed} Outlook calendar write(s) failed this pass.");
            }
            if (held > 0)
            {
                Logger.Log(FeedGuard.CutShortLogLine(check, held));
                return Incomplete("The feed arrived cut short - removals are held until a complete one arrives.");
            }
        }
        catch
        {
            // Any exception here clears the written form and then reaches the caller. That
            // includes a failed connection or a Graph error outside the per-event catches.
            ForgetWrittenForm();
            throw;
        }

        // Recorded only once every write landed, as GoogleDisplaySig is.
        if (storedSig != sig) AppSettings.Set("OutlookDisplaySig", sig);
        // The heartbeat is refreshed only after a pass with no failed writes and no held removals.
        await HeartbeatAsync(cfg, calId, calName);
        HealthMonitor.Outlook.RecordSuccess();
        return SyncResult.Ok;

        SyncResult Incomplete(string reason)
        {
            // This one exit keeps the forgetting, the Fail call and the Failed result together, so
            // no incomplete path skips one of them.
            ForgetWrittenForm();
            Fail(reason);
            return SyncResult.Failed;
        }

        void ForgetWrittenForm()
        {
            // Clearing only a stored value avoids a settings write on every failed pass. Once it
            // is empty, the stored signature no longer matches the one computed on the next pass.
            if (storedSig.Length > 0) AppSettings.Set("OutlookDisplaySig", "");
        }
    }
}
