namespace BelsaLor;

/// <summary>
/// The whole Google pipeline as one pass: fetch the feed, write it to the
/// chosen calendar, delete what is gone, maintain the heartbeat marker and
/// keep the alert event honest. Returns a SyncResult so callers can tell the
/// outcomes apart.
/// </summary>
public static class GoogleSyncPass
{
	static void Fail(string reason) => 
        HealthMonitor.Google.RecordFailure(
            reason,
            Notifier.ShowFailure);

	/// <summary>
	/// Whether this pass should do anything at all: Google is switched on, or it
	/// was on before and a heartbeat marker of ours is still sitting in the
	/// calendar. The second case lets turning syncing off remove that marker.
	/// </summary>
	public static bool ShouldRun(IDictionary<string, string> settings)
    {
        if (Providers.IsEnabled(settings,"google"))
            return true;
            
        // A marker id left behind keeps the pass running after Google is switched off, so that
        // RetireHeartbeatAsync can remove it.
        return settings.TryGetValue("GoogleHeartbeatId", out var heartbeat) && !string.IsNullOrEmpty(heartbeat);
    }

	/// <summary>
	/// Whether the heartbeat needs the sign-in and the full calendar state at
	/// all. With the heartbeat off, only a marker still left behind needs a
	/// connection, so it can be removed. With it on, a marker sitting in a
	/// calendar other than the chosen one needs one, and so does a stamp that
	/// is no longer the current one.
	/// </summary>
	public static bool HeartbeatNeedsConnection(
        bool on, string heartbeatId, string storedStamp, string currentStamp,
        string storedCal, string calendarNow)
    {
        if (!on)
            return !string.IsNullOrEmpty(heartbeatId);
		// && binds tighter than ||, so this reads (marker exists AND its calendar moved) OR stamp
		// changed. A stamp change alone needs a connection even with no marker yet, which is how
		// the first marker gets written.
		return !string.IsNullOrEmpty(heartbeatId)
			&& !string.Equals(storedCal, calendarNow, StringComparison.Ordinal)
			|| storedStamp != currentStamp;
    }
		

	/// <summary>
	/// Identical feed and identical settings from the last completed write is
	/// normally enough to prove the calendar is already right. A requested or
	/// needed full rewrite, or a heartbeat or alert that still has to reach
	/// Google, withholds that skip.
	/// </summary>
	public static bool ShouldSkipPass(
		string feedHash, string storedFeedHash, bool forceAll, bool heartbeatNeedsConnection)
	{
		// An empty stored hash never skips. This covers the first pass, and also settings where
		// the hash was never written.
		return !forceAll
			&& !heartbeatNeedsConnection
			&& !string.IsNullOrEmpty(storedFeedHash)
			&& string.Equals(feedHash, storedFeedHash, StringComparison.Ordinal);
	}

	/// <summary>
	/// The display signature only describes the written form. This comparison names
	/// the one intentional full rewrite after an upgrade or a display change.
	/// </summary>
	public static bool ShouldForceAll(string storedSig, string currentSig, bool forceRewrite)
    {
        // Ordinal string inequality: any difference, including a stored empty signature, forces a
        // full rewrite.
        return forceRewrite || storedSig != currentSig;
    }

    /// <param name="feed">The feed SOURCE for this pass. Null is the
    /// plain download; a caller may pass another source, for example one
    /// that reads a file.</param>
    public static async Task<SyncResult> RunAsync(bool forceRewrite = false, FeedSource? feed = null)
    {
        // Disposed at the end of the method on every path, returns included. Two passes can never
        // write the same calendar at the same time.
        using var gLock = SyncLock.TryAcquire("google");
        
        if (!gLock.Acquired)
        { 
            Logger.Log("Another Google sync pass is already running - skipping this one."); 
            return SyncResult.Busy; 
        }
            
        try
        {
                    var gs = AppSettings.Load();
        
        if (!Providers.IsEnabled(gs, "google"))
        {
            if (Providers.EverChosen(gs, "google"))
                Logger.Log("Google syncing is turned off in settings - nothing was downloaded and nothing was written. Currently syncing to: " + Providers.Describe(gs) + ".");
            await RetireHeartbeatAsync(gs);
            return SyncResult.Disabled;
        }

        var gCalLabel = gs.GetValueOrDefault("GoogleCalendarName", "");
        if (gCalLabel.Length == 0)
            { var gCalCode = gs.GetValueOrDefault("GoogleCalendarId", ""); gCalLabel = gCalCode.Length > 12 ? gCalCode[..12] + "..." : gCalCode; }
        Logger.Log($"--- Google sync pass started ({Build.Stamp}){AppPaths.Describe()} -> " +
              (gCalLabel.Length > 0 ? $"'{gCalLabel}'" : "(no calendar yet)") + " ---");

        // Decrypt + read status for distinguished logging.
        var (gCred, gStatus, gErr) = VelranexFetcher.LoadCredentialDetailed();
        if (gStatus == VelranexFetcher.CredentialStatus.Unreadable)
        {
            Logger.Log($"Google sync: the {FeedProvider.Current.ServiceName} credential could not be decrypted ({gErr}). " +
                  "Enter the password again to store a fresh copy.");
            // An unreadable credential returns before the fetch and before the CredentialsBad
            // check, so nothing is sent with a password that cannot be read.
            Fail("The stored " + FeedProvider.Current.PasswordShort + " can no longer be decrypted.");
            return SyncResult.Failed;
        }
        if (gCred == null)
        {
            Logger.Log($"Google sync: no saved {FeedProvider.Current.ServiceName} credential. Open {Product.Current.Name} to set it up.");
            return SyncResult.NoCredential;
        }

        // Honor the "credentials bad" marker BEFORE consuming any
        // fetch budget. While paused, the pass only keeps the alert event
        // current until the user saves new credentials.
        if (AppSettings.GetBool(gs, "CredentialsBad", false))
        {
            Logger.Log(AlertEvent.PausedSkipLine("Google sync"));
            await RaiseAlertAsync(gs, "velranex-password");
            Fail(FeedProvider.Current.PasswordShort + " marked bad - polling paused until updated.");
            return SyncResult.Failed;
        }
        // A calendar already recorded as missing pauses Google syncing before
        // the feed is fetched, so no download is spent on it.
        if (Providers.IsCalendarMissing(gs, "google"))
        {
            Logger.Log("Google sync skipped: the Google calendar no longer exists. Syncing to Google is paused until a new one is created - open " + Product.Current.Name + " and it will offer to create one.");
            Fail("Google calendar missing - syncing paused.");
            return SyncResult.Failed;
        }

        // No calendar chosen yet: finish quietly. Never open the browser
        // for a sign-in the user has not asked for, and never write to
        // whatever default calendar the account happens to have.
        if (gs.GetValueOrDefault("GoogleCalendarId", "").Trim().Length == 0)
        {
            Logger.Log("No Google calendar chosen yet - open " + Product.Current.Name + " and create one. Nothing was downloaded and nothing was created in your Google account.");
            return SyncResult.NoCalendar;
        }
        var gSrc = feed ?? new FeedSource();
        var (gFetch, gFetchedFresh) = await gSrc.GetAsync(gCred);
        if (gFetch.Status != VelranexFetcher.FetchStatus.Ok)
        {
            Logger.Log($"Fetch failed [{gFetch.Status}]: {gFetch.Error}");
            if (gFetch.Status == VelranexFetcher.FetchStatus.Unauthorized)
            {
                // The server said no, so every further attempt is one more
                // wrong password against the account. After this, no pass
                // attempts a feed fetch until the marker is cleared.
                if (!AppSettings.Set("CredentialsBad", "1"))
                    Logger.Log("Could not record the pause - it will be retried on the next pass. Until it lands, both pipelines keep asking " + FeedProvider.Current.ServerName + " with a password it has already rejected.");
                Logger.Log("Polling paused on both pipelines until the password is updated in " + Product.Current.Name + " Settings.");
                // One toast, with a button straight to the field that needs
                // fixing. Two feeds rejecting one password is two passes and
                // must be one notification.
                if (AppSettings.GetBool(gs, "NotifyEnabled", true)
                    && HealthMonitor.MarkAuthToastOnce())
                    Notifier.ShowBadPassword("");
                await RaiseAlertAsync(gs, "velranex-password");
            }
            Fail(gFetch.Error ?? gFetch.Status.ToString());
            return SyncResult.Failed;
        }

        var gEvents = gSrc.Parse(gFetch.Ics);
		// The zone the feed declared is remembered whenever it is there and
		// differs from what was last stored.
		try { if (FeedClock.Declared && gs.GetValueOrDefault("FeedZoneId", "") != FeedClock.ZoneId) AppSettings.Set("FeedZoneId", FeedClock.ZoneId); } catch { }
        Logger.Log($"Feed OK - {gEvents.Count} events parsed from {FeedProvider.Current.ServiceName}." +
                   (gFetchedFresh ? "" : " (reused this pass's download)") +
                   FeedGuard.Accounting(gSrc.Check));
        // A feed with events to sync is a successful pass; a feed with NO
        // events is not.
        if (FeedGuard.IsEmpty(gSrc.Unfiltered ?? gEvents.Count))
        {
            Logger.Log("Feed empty - calendar left untouched (safety).");
            Fail("Feed came back empty (zero events).");
            return SyncResult.Failed;
        }

        // An empty set here is allowed to continue. It only gets this log line, and then it flows
        // into the removal loop.
        if (gEvents.Count == 0)
            // Distinguish the two reasons the parsed set is empty: the feed
            // genuinely had nothing upcoming, OR it had events but the Settings
            // -> "Show in Calendar" toggles filtered every one of them away.
            Logger.Log(FeedGuard.FilteredToNothingLine(gSrc.Unfiltered ?? 0));

        // Compute the hash of the feed we just got, and ask whether
        // the displayed properties say a full rewrite is needed. The
        // heartbeat and the problem marker are considered before the skip
        // is accepted.
        var gFeedHash   = ChangeDetector.Fingerprint(gEvents);
        var gStoredFeed = gs.GetValueOrDefault("GoogleFeedHash",   "");

        var gCalId       = gs.GetValueOrDefault("GoogleCalendarId", "");
        var gDisplaySig = DisplaySignature.ApplyGoogle(gs);
		var gHbNeeds = HeartbeatNeedsConnection(AppSettings.GetBool(gs, "Heartbeat", true),
			gs.GetValueOrDefault("GoogleHeartbeatId", ""),
			gs.GetValueOrDefault("GoogleHeartbeatStamp", ""),
			Heartbeat.Stamp(FeedClock.Now),
			gs.GetValueOrDefault("GoogleHeartbeatCal", ""),
			gCalId);
		// An ALERT forces a full pass like a heartbeat does: connecting is
		// what clears it.
		var gAlertPending = gs.GetValueOrDefault("GoogleAlertId", "").Length > 0;
		// The skip is withheld when the heartbeat or the alert still owes a
		// connection, or when the written-form signature has changed or a
		// rewrite was requested.
		if (ShouldSkipPass(
			gFeedHash,
			gStoredFeed,
			ShouldForceAll(gs.GetValueOrDefault("GoogleDisplaySig", ""), gDisplaySig, forceRewrite),
			gHbNeeds || gAlertPending))
        {
			Logger.Log("No changes (fingerprint " + gFeedHash + ") - nothing touched.");
            HealthMonitor.Google.RecordSuccess();
            return SyncResult.Ok; // Downstream calendar is already in sync.
        }

        var gCredPath = GoogleSync.FindCredentialsFile();
        if (gCredPath == null)
        {
            Logger.Log($"Google sync: google_credentials.json not found (looked in {AppPaths.Root}, next to the exe, and the working directory).");
            Fail("google_credentials.json not found.");
            return SyncResult.Failed;
        }

        // Never opens a browser: scheduled runs stay silent.
        using var google = await GoogleSync.ConnectAsync(Path.GetFullPath(gCredPath), allowPrompt: false);
        Logger.Log($"Google connected as {google.SignedInAs}.");
        // Connecting without a browser succeeded, so any stored sign-in-required pause is lifted.
        Providers.ClearSignInRequiredIfSet(gs, "google");
        // Runs straight after connecting and before any writes. A pass that gets this far has
        // shown the earlier problem is gone, even if a write fails later.
        await ClearAlertAsync(google, gs);

        // Some configuration changes alter bytes in the written event though leave the
        // source feed unchanged -- the reminder, Show As, the codes-all-day toggle, the
        // midnight-all-day toggle, the trips-only split and the trip shape. When the
        // form changed, every event is rewritten and the new signature is recorded
        // after completion.
        var gForceAll   = ShouldForceAll(
            gs.GetValueOrDefault("GoogleDisplaySig", ""), gDisplaySig, forceRewrite);
        // forceRewrite is logged ahead of a signature change, so only one reason is given even
        // when both apply.
        if (forceRewrite)
            Logger.Log("Manual resync requested - rewriting every Google event this pass.");
        else if (gDisplaySig != gs.GetValueOrDefault("GoogleDisplaySig", ""))
            Logger.Log(
                $"Google display settings or the written form changed (showAs={GoogleSync.ShowAs}, " +
                $"reminder={GoogleSync.ReminderMinutes.GetValueOrDefault()}, codesAllDay={TripFormatter.CodesAllDay}, " +
                $"midnightAllDay={GenericEventModel.MidnightAllDay}, tripsOnly={VelranexPlusEventModel.TripsOnly}, " +
                $"tripShape={VelranexPlusEventModel.Shape}, " +
                $"preset={TripFormatter.Signature}, " +
                "format f1" +
                ") - rewriting every event this pass.");

        // The calendar must already have been chosen in the tray (Settings ->
        // "Choose Google calendar"). Creating a brand-new calendar is a
        // deliberate, once-per-account action there; it is never created here.
        string calIdInUse;
        string? gSavedCalId;
        if (gs.TryGetValue("GoogleCalendarId", out gSavedCalId) && !string.IsNullOrWhiteSpace(gSavedCalId))
        {
            calIdInUse = gSavedCalId;
            google.UseCalendarId(gSavedCalId);
            var gName = gs.GetValueOrDefault("GoogleCalendarName", "");
            Logger.Log(gName.Length > 0 ? $"Using Google calendar '{gName}' (id: {gSavedCalId})." : $"Using saved Google calendar (id: {gSavedCalId}).");
			// Refresh + REMEMBER its name: it must be kept current. Remembered
			// only when it actually changed, to avoid a settings write every pass.
			try
			{
				var liveName = await google.GetCalendarNameAsync(gSavedCalId);
				if (!string.IsNullOrWhiteSpace(liveName))
				{
					var formerName = gs.GetValueOrDefault("GoogleCalendarName", "");
					if (!string.Equals(formerName, liveName, StringComparison.Ordinal))
					{
						// Updates go through AppSettings.Update, not into gs. gs keeps its values
						// from the start of the pass, and later reads in this pass still see the
						// old ones.
						AppSettings.Update(d => d["GoogleCalendarName"] = liveName);
						Logger.Log(formerName.Length == 0
							? "Google calendar name recorded: '" + liveName + "'."
							: $"Google calendar was renamed ('{formerName}' -> '{liveName}') - following it.");
					}
					// Google can NAME the account the calendar lives in, so the
					// list of known calendars is kept current from here.
					if (!GoogleKnownCalendars.IsCurrent(gs, gSavedCalId, liveName, google.SignedInAs))
						AppSettings.Update(d => GoogleKnownCalendars.RememberNow(d, gSavedCalId, liveName, google.SignedInAs));
				}
			}
			catch (Exception nx) { Logger.Log("  (could not read the Google calendar's name: " + nx.Message + ")"); }
        }
        else
        {
            Logger.Log("No Google calendar chosen yet - open " + Product.Current.Name + " and create one. Nothing has been created in your Google account.");
            return SyncResult.NoCalendar;
        }

        // One read of every event this app owns, with its stored hash and
        // start date, so the comparison below is local.
        Dictionary<string, (string Id, string Hash, DateTime? Start)> gOwned;
        try
        {
            gOwned = await google.GetOwnedEventsAsync();
        }
        catch (Google.GoogleApiException gex) when (gex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
        {
            // The calendar CHOSEN no longer exists where it was (deleted in
            // Google Calendar since). Pause syncing until a new one is created
            // and say so in the log.
            Providers.SetCalendarMissing("google");
            Logger.Log("The Google calendar no longer exists - deleted in Google Calendar? Syncing to Google is PAUSED until a new one is created. Open " + Product.Current.Name + " and create one; the calendar this was is still recorded as id " + gs.GetValueOrDefault("GoogleCalendarId", "(none)") + ".");
            if (AppSettings.GetBool(gs, "NotifyEnabled", true))
                Notifier.ShowCalendarMissing("Google", gCalLabel, Providers.CalendarMissingRemedy("google"));
            Fail("Google calendar no longer exists.");
            return SyncResult.Failed;
        }
        var gCurByUid = new Dictionary<string, CalEvent>();
        // Keyed by Uid, so a later event with the same Uid replaces an earlier one and each Uid is
        // written at most once. The progress total is the number of distinct Uids, not
        // gEvents.Count.
        foreach (var e in gEvents) gCurByUid[e.Uid] = e;

        int gCreated = 0, gUpdated = 0, gDeleted = 0, gKeptPast = 0, gFailed = 0;
        // Consecutive failures are counted so a pass against a revoked token
        // stops instead of failing once per event.
        int gStreak = 0;
        bool gBreaker = false;

        // Counts events handled, not writes. Progress runs from 1 up to gCurByUid.Count, whether
        // or not a write happened.
        var gDone = 0;
        bool gCalendarGone = false;
        foreach (var e in gCurByUid.Values)
        {
            SyncProgress.Report("Google Calendar", ++gDone, gCurByUid.Count);
            try
            {
                if (gOwned.TryGetValue(e.Uid, out var ex)) 
                { 
                    // On a forced pass every owned event is rewritten, even one whose stored hash
                    // matches. The signature is only recorded once the pass succeeds, so a crash
                    // part-way repeats the full rewrite.
                    if (gForceAll || ex.Hash != ChangeDetector.EventHash(e)) 
                    { 
                        await Transient.RunAsync(() => google.UpdateAsync(ex.Id, e), "update " + e.Uid); 
                        gUpdated++; 
                    } 
                }
                else 
                {
                    try
                    {
                        await google.CreateAsync(e);
                        gCreated++;
                    }
                    catch (Google.GoogleApiException cex)
                        when (cex.HttpStatusCode == System.Net.HttpStatusCode.NotFound
                           || cex.HttpStatusCode == System.Net.HttpStatusCode.Gone)
                    {
                        // 404 is AMBIGUOUS: confirm the calendar itself is gone
                        // before flagging it. A false flag is worse than none.
                        if (!await google.IsCalendarGoneAsync(gs.GetValueOrDefault("GoogleCalendarId", "")))
                            throw; // a plain per-event 404 -- rethrown to the outer
                               // catch, so the breaker counts it
                        gCalendarGone = true;
                    }
                // This sits inside the create branch, after the inner catch has decided the
                // calendar is gone. Breaking here stops the loop before gStreak is reset, and no
                // failure is counted for the refused create.
                if (gCalendarGone) break;  // out of the loop: no point writing the remaining events into a missing calendar
                }
                // Any event that gets through without an exception resets the streak, skipped
                // unchanged events included. The breaker therefore only trips on failures that
                // come one after another.
                gStreak = 0;
            }
            catch (Exception ex) 
            { 
                gFailed++; 
                // Only the first three failures get their own log line, so a bad pass does not
                // flood the log. The total still shows up in the summary line.
                if (gFailed <= Logger.FirstFailuresLogged) 
                    Logger.Log($"  write failed for {e.Code} ({e.StartLabel}): {ex.Message}"); 
                // The streak is incremented before StopPass sees it, so the first failure is
                // passed in as 1.
                if (Transient.StopPass(ex, ++gStreak))
                {
                    Logger.Log(Transient.StopPassLine("Google Calendar", gStreak, ex));
                    gBreaker = true;
                    break;
                }
                // Deliberately NOT rethrown: the failure is counted and the
                // pass carries on with the next event.
            }
        }
        SyncProgress.Clear();
        // Only a calendar Google confirmed as gone is flagged; a maybe is
        // never turned into a certainty.
        if (gCalendarGone)
        {
            Providers.SetCalendarMissing("google");
            Logger.Log("The Google calendar no longer exists - a write was refused and Google confirms the calendar is gone. Syncing to Google is PAUSED until a new one is created or another is chosen. Open " + Product.Current.Name + "; the calendar this was is still recorded as id " + gs.GetValueOrDefault("GoogleCalendarId", "(none)") + ". (" + gCreated + " created and " + gUpdated + " updated before it was noticed.)");
            if (AppSettings.GetBool(gs, "NotifyEnabled", true))
                Notifier.ShowCalendarMissing("Google", gCalLabel, Providers.CalendarMissingRemedy("google"));
            Fail("Google calendar no longer exists.");
            return SyncResult.Failed;
        }

        // Events that dropped out of the feed because they are in
        // the past are kept as history rather than deleted.
        var gCutoff  = FeedClock.Now.Date.AddDays(-7);

        // If THIS feed could not prove a live row -- its record unreadable,
        // or the feed cut short, or the breaker tripped -- the row goes untouched.
        var gCheck   = gSrc.Check ?? FeedGuard.FeedCheck.None;
        // A tripped breaker holds removals as well as a cut-short feed. After the breaker stops
        // the write loop early, the pass has not proven the rest of the calendar, so deleting
        // would act on partial knowledge.
        var gHold    = gCheck.CutShort || gBreaker;
        int gHeld = 0, gKeptUnreadable = 0;
        // Only events this app owns and the feed no longer carries reach the checks below. Their
        // order matters: history is kept first, then a held pass keeps everything, then unreadable
        // records are protected, and only what is left is deleted.
        foreach (var (uid, (eid, _, start)) in gOwned)
        {
            if (gCurByUid.ContainsKey(uid)) continue;
            if (HistoryGuard.KeepAsHistory(start, uid, gCutoff))
            { gKeptPast++; continue; }
            if (gHold)
            { gHeld++; continue; }
            if (FeedGuard.IsProtected(uid, gCheck.UnreadableUids))
            { gKeptUnreadable++; continue; }
            try { await Transient.RunAsync(() => google.DeleteAsync(eid), "delete " + uid); gDeleted++; }
            catch (Exception ex) { gFailed++; if (gFailed <= Logger.FirstFailuresLogged) Logger.Log("  delete failed for " + uid + ": " + ex.Message); }
        }

        Logger.Log(
            $"Google sync complete - created {gCreated}, updated {gUpdated}, " +
            $"deleted {gDeleted}{FeedGuard.DeleteScale(gDeleted, gOwned.Count)}" +
            (gKeptPast > 0 ? $", kept {gKeptPast} past as history" : "") +
            (gHeld > 0 ? $", HELD {gHeld} removal(s)" : "") +
            (gKeptUnreadable > 0 ? $", kept {gKeptUnreadable} whose record could not be read" : "") +
            (gFailed > 0 ? $", FAILED {gFailed}" : "") + ".");
        // Failures are checked before held removals, and both return before the signature and feed
        // hash are stored. That way the next pass cannot take the skip and leave the gaps as they
        // are.
        if (gFailed > 0)
        {
            // A failure is stated as the calendar being incomplete. Only the
            // count is given here; the log lines above carry each cause.
            Logger.Log($"{gFailed} Google write(s) failed - calendar is INCOMPLETE. Nothing persisted; " +
                "the next pass fills in what's missing (writes are UID-keyed, so nothing duplicates).");
            Fail($"{gFailed} Google calendar write(s) failed this pass.");
            return SyncResult.Failed;
        }
        if (gHeld > 0)
        {
            Logger.Log(FeedGuard.CutShortLogLine(gCheck, gHeld));
            Fail("The feed arrived cut short - removals are held until a complete one arrives.");
            return SyncResult.Failed;
        }
        // Record the display signature only after the full rewrite
        // landed (so a crash mid-pass re-attempts next time), and record the
        // feed hash on EVERY successful pass so an identical feed the next day
        // is a no-op.
        if (gs.GetValueOrDefault("GoogleDisplaySig", "") != gDisplaySig)
            AppSettings.Set("GoogleDisplaySig", gDisplaySig);
        // The feed hash is written for every successful pass, so an identical feed on the next run
        // lets ShouldSkipPass return true.
        if (gStoredFeed != gFeedHash)
            AppSettings.Set("GoogleFeedHash", gFeedHash);

        // ---- Heartbeat marker (opt-out) ------------------------------
        // Writes the marker when its stamp or its calendar changed, and
        // removes it and clears the id when the user switches it off. A
        // failure here is logged and does not fail the pass.
        try
        {
            bool hbOn = AppSettings.GetBool(gs, "Heartbeat", true);
            var  hbId = gs.GetValueOrDefault("GoogleHeartbeatId", "");

            if (!hbOn && !string.IsNullOrEmpty(hbId))
            {
                // The delete error is swallowed, but the keys are cleared anyway. The marker is
                // forgotten even if Google still holds it.
                try { await google.DeleteHeartbeatAsync(hbId); } catch { }
                ClearHeartbeatKeys();
                Logger.Log("Heartbeat turned off - marker removed from Google.");
            }
            else if (hbOn)
            {
                // The calendar the marker lives in is part of where the marker is, and the
                // stamp is part of when. Either moving on forces a write.
                var hbNow = FeedClock.Now;
                var hbStamp = Heartbeat.Stamp(hbNow);
                var hbCalNow = calIdInUse;
                var hbCalStored = gs.GetValueOrDefault("GoogleHeartbeatCal", "");
                // With no marker id, a changed calendar alone does not count as a move, and a
                // first marker is created through the stamp check.
                var hbCalMoved = !string.IsNullOrEmpty(hbId)
                    && !string.Equals(hbCalStored, hbCalNow, StringComparison.Ordinal);
                if (hbCalMoved || gs.GetValueOrDefault("GoogleHeartbeatStamp", "") != hbStamp)
                {
                    // A marker that does not follow the calendar would keep reporting on
                    // a place the person has stopped using: remove it and start fresh.
                    if (hbCalMoved)
                    {
                        Logger.Log("Heartbeat: Google calendar changed - creating a fresh marker.");
                        // A marker with no recorded calendar cannot be deleted from where it
                        // lives. Its id is still dropped, and a fresh marker is created.
                        if (hbCalStored.Length > 0)
                            try { await google.DeleteHeartbeatAsync(hbId, hbCalStored); } catch { }
                        hbId = "";
                    }
                    var hbNew = await google.UpsertHeartbeatAsync(string.IsNullOrEmpty(hbId) ? null : hbId,
                        Heartbeat.Title(hbNow),
                        Heartbeat.Body("Google calendar", hbNow, AppPaths.Log),
                        Heartbeat.Start(hbNow), Heartbeat.End(hbNow));
                    AppSettings.Update(d =>
                    {
                        d["GoogleHeartbeatId"] = hbNew ?? "";
                        d["GoogleHeartbeatStamp"] = hbStamp;
                        d["GoogleHeartbeatCal"] = hbCalNow;
                    });
                    // Reads gs, which still holds the stamp from before the Update above. This
                    // compares the old stamp with now.
                    Logger.Log(Heartbeat.Moved(gs.GetValueOrDefault("GoogleHeartbeatStamp", ""), hbNow)
                        ? $"Heartbeat moved to {Heartbeat.Start(hbNow):ddd d MMM HH:mm}."
                        : $"Heartbeat refreshed (still {Heartbeat.Start(hbNow):ddd d MMM HH:mm}).");
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Log("Heartbeat update failed (continuing): " + ex.Message);
        }
        HealthMonitor.Google.RecordSuccess();
        return SyncResult.Ok;

        }
        catch (SignInRequiredException sx)
        {
            // The token is revoked/expired and no browser is allowed (this may be the
            // unattended scheduled task). Pause Google syncing, say so in the log, and
            // notify once. Other calendars are unaffected.
            Logger.Log(sx.LogLine());
            Providers.SetSignInRequired("google");
            Fail(sx.Message);
            // Settings are loaded fresh here because gs is scoped inside the try block.
            if (AppSettings.GetBool(AppSettings.Load(), "NotifyEnabled", true)
                && HealthMonitor.Google.MarkSignInToastOnce())
                Notifier.ShowSignInRequired(Providers.Find("google")?.Label ?? "Google Calendar", "");
            return SyncResult.NeedsSignIn;
        }
        catch (Exception tex)
        {
            // A transient network or server fault is named plainly; it must
            // not read as something gone wrong locally.
            var tDesc = Transient.Describe(tex, Providers.Find("google")?.Label ?? "Google Calendar");
            // Describe returning null means the fault is not a recognised transient one, so it is
            // reported as unhandled instead.
            if (tDesc != null)
            {
                Logger.Log(tDesc + ".");
                Fail(tDesc);
                return SyncResult.Failed;
            }
            Logger.Log("Google sync unhandled: " + tex.Message);
            Fail(tex.Message);
            return SyncResult.Failed;
        }
    }

	/// <summary>Makes or refreshes the built-in alert event on the downstream's own calendar.</summary>
	static async Task RaiseAlertAsync(
        IReadOnlyDictionary<string, string> gs, string kind)
    {
        try
        {
            // The day is labelled in the zone the feed declared, falling back
            // to the local zone.
            TimeZoneInfo feedZone;
            try
            {
                var idName = gs.GetValueOrDefault("FeedZoneId", "");
                // An unknown or unparsable zone id falls back to the local zone rather than
                // failing the alert.
                feedZone = idName.Length > 0 ? TimeZoneInfo.FindSystemTimeZoneById(idName) : TimeZoneInfo.Local;
            }
            catch { feedZone = TimeZoneInfo.Local; }
            var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, feedZone);
            var today = AlertEvent.Day(local);
            var existingId = gs.GetValueOrDefault("GoogleAlertId", "");
            var existingKind = gs.GetValueOrDefault("GoogleAlertKind", "");
            var existingDay = gs.GetValueOrDefault("GoogleAlertDay", "");
            // Skip when the same alert was already raised today, and before
            // 08:00 on a later day; a different kind is raised at once.
            var sameAlert = existingId.Length > 0 && existingKind == kind;
            // Same alert and same day means nothing is done. On a later day the same alert is
            // refreshed only from 08:00 in the feed zone, so an overnight pass does not move it. A
            // different kind goes through at once.
            if (sameAlert && existingDay == today)
                return;
            if (sameAlert && local.Hour < 8)
                return;

            // The alert goes to the calendar this is written to.
            var calId = gs.GetValueOrDefault("GoogleCalendarId", "").Trim();
            // These quiet returns leave the stored alert keys unchanged, so the next call tries
            // again.
            if (calId.Length == 0) return; // nothing chosen yet - nothing to alert ON
            var credPath = GoogleSync.FindCredentialsFile();
            if (credPath == null) return; // nothing to authorize - quiet skip

            using var google = await GoogleSync.ConnectAsync(Path.GetFullPath(credPath), allowPrompt: false);
            google.UseCalendarId(calId);
            var now = FeedClock.Now;
            var id = await google.UpsertAlertAsync(
                existingId.Length > 0 ? existingId : null,
                AlertEvent.Title(kind),
                AlertEvent.Body(kind, SyncStamp.LastLabel()),
                AlertEvent.Start(now), AlertEvent.End(now));
            // GoogleAlertCal records where the event was written, so ClearAlertAsync can delete it
            // there even after the chosen calendar changes.
            AppSettings.Update(d =>
            {
                d["GoogleAlertId"]   = id ?? "";
                d["GoogleAlertKind"] = kind;
                d["GoogleAlertDay"]  = today;
                d["GoogleAlertCal"]  = calId;
            });
            Logger.Log("Alert event raised on the Google calendar (" + kind + ") - it clears itself when the problem is fixed.");
        }
        catch (Exception aex) { Logger.Log("Alert event could not be raised (continuing): " + aex.Message); }
    }

	static async Task ClearAlertAsync(GoogleSync google, IReadOnlyDictionary<string, string> gs)
    {
        var id = gs.GetValueOrDefault("GoogleAlertId", "");
        if (id.Length == 0) return;
        try
        {
            // Clean up where the event actually lives (the calendar recorded when
            // it was raised), not wherever the current Google calendar points.
            var calId = gs.GetValueOrDefault("GoogleAlertCal", "").Trim();
            // Falls back to the chosen calendar when no calendar was recorded for the alert.
            if (calId.Length == 0) calId = gs.GetValueOrDefault("GoogleCalendarId", "").Trim();
            if (calId.Length > 0)
            {
                google.UseCalendarId(calId);
                try { await google.DeleteAlertAsync(id); } catch { }
            }
            // The keys are cleared even when the delete failed or no calendar was known. An alert
            // is never re-deleted on later passes.
            AppSettings.Update(d =>
            {
                d.Remove("GoogleAlertId");
                d.Remove("GoogleAlertKind");
                d.Remove("GoogleAlertDay");
                d.Remove("GoogleAlertCal");
            });
            Logger.Log("Alert event cleared - the problem is resolved.");
        }
        catch (Exception ex) { Logger.Log("Alert event cleanup failed (continuing): " + ex.Message); }
    }

/// <summary>
    /// Turning the downstream OFF removes the heartbeat marker inside the
    /// disabled pass: one connect, one delete, then the id cleared.
    /// </summary>
    internal static async Task RetireHeartbeatAsync(Dictionary<string, string> gs)
    {
        var hbId = gs.GetValueOrDefault("GoogleHeartbeatId", "");
        // With no marker id there is nothing to connect for, and a disabled pass returns at once.
        if (string.IsNullOrEmpty(hbId)) return;

        var credPath = GoogleSync.FindCredentialsFile();
        // No credentials file means no way to sign in to remove it. Clear the id
        // (so this stops being retried) and say plainly the user may need to
        // remove the reminder by hand.
        if (credPath == null)
        {
            // The id is cleared so that each disabled pass does not hit this missing-file path
            // again.
            ClearHeartbeatKeys();
            Logger.Log("Google syncing is turned off and google_credentials.json is absent - cannot sign in to remove the heartbeat marker. Cleared the stored marker id so this stops being retried; delete the leftover reminder in Google Calendar by hand.");
            return;
        }

        try
        {
            using var google = await GoogleSync.ConnectAsync(Path.GetFullPath(credPath), allowPrompt: false);
            // The marker is deleted where it was written, which may not be the calendar chosen now.
            var gCalChosen = gs.GetValueOrDefault("GoogleHeartbeatCal", "") is { Length: > 0 } hbCal
                ? hbCal : gs.GetValueOrDefault("GoogleCalendarId", "");
            if (!string.IsNullOrWhiteSpace(gCalChosen)) google.UseCalendarId(gCalChosen);
            try { await google.DeleteHeartbeatAsync(hbId); } catch { }
            ClearHeartbeatKeys();
            // A later success resets the once-per-period warning, so a new failure is logged
            // again.
            HealthMonitor.ClearOnce(AppPaths.GoogleRetireWarn);
            Logger.Log("Google syncing turned off - heartbeat marker removed from Google.");
        }
        catch (SignInRequiredException sx)
        {
            // The sign-in is no longer valid and nothing opens the browser
            // while syncing is off, so the marker cannot be reached. Clear the
            // id and tell the user to remove it by hand.
            ClearHeartbeatKeys();
            HealthMonitor.ClearOnce(AppPaths.GoogleRetireWarn);
            Logger.Log("Google syncing is turned off and the Google sign-in is no longer valid, so the heartbeat marker could not be removed (" + sx.Message + "). Cleared the stored marker id so this stops being retried; delete the leftover reminder in your Google calendar by hand.");
        }
        catch (Exception ex)
        {
            // Not cleared: this is probably a transient network fault, and the
            // next disabled pass will try again.
			if (HealthMonitor.MarkOnce(AppPaths.GoogleRetireWarn))
				Logger.Log("Could not remove the Google heartbeat marker (will keep retrying; logging this at most once every 12 hours): " + ex.Message);
        }
    }

    /// <summary>One place that forgets a marker, so the call sites
    /// cannot drift apart about which keys belong to it.</summary>
    static void ClearHeartbeatKeys() =>
        AppSettings.Update(d =>
        {
            d.Remove("GoogleHeartbeatId");
            d.Remove("GoogleHeartbeatStamp");
            d.Remove("GoogleHeartbeatCal");
        });
}
