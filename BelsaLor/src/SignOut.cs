namespace BelsaLor;

/// <summary>
/// Signing OUT of a provider - the inverse of signing in: it stops syncing that provider, removes
/// the heartbeat marker from its calendar where it can, and deletes the provider's tokens from THIS PC.
///
/// Events a provider has ALREADY written to the calendar stay on Microsoft's or Google's servers;
/// a sign-out does not touch them.
/// </summary>
public static class SignOut
{
    /// <summary>Sign out of the provider with the given id ("outlook" or "google").</summary>
    public static Task<SignOutResult> Async(string providerId) => providerId switch
    {
        "outlook" => OutlookAsync(),
        "google" => GoogleAsync(),
        _ => Task.FromResult(new SignOutResult(SignOutOutcome.Failed, $"Unknown provider '{providerId}'.")),
    };

    /// <summary>
    /// Outlook sign-out: stop syncing Outlook, take our mark out of the calendar, forget the
    /// calendar choice, delete the token cache.
    /// </summary>
    public static async Task<SignOutResult> OutlookAsync()
    {
        // Inside the sync mutex: a pass reading the calendar must not be torn away by signing out.
        using var gate = SyncLock.TryAcquire("outlook");
        // TryAcquire does not wait: a sign-out during a running pass returns Busy at once and
        // changes nothing.
        if (!gate.Acquired)
            return new SignOutResult(SignOutOutcome.Busy, "A sync is running right now - try again in a moment.");

        // Stop syncing first.
        if (!AppSettings.Set("SyncOutlook", "0"))
            return new SignOutResult(SignOutOutcome.Failed,
                "Could not write settings.json, so nothing was changed. The reason is in the log.");

        // Reloaded after the Set above, so this copy already has SyncOutlook at "0".
        var s = AppSettings.Load();
        bool parked = false;
        try
        {
            // Called with the saved calendar while sync is off and the token cache still exists;
            // the heartbeat id left in settings afterwards tells whether the marker was removed.
            await SyncPass.HeartbeatAsync(s,
                s.GetValueOrDefault("CalendarId", ""), s.GetValueOrDefault("CalendarName", ""));
            // A heartbeat id still in settings means the marker is still in the calendar.
            parked = AppSettings.Load().GetValueOrDefault("OutlookHeartbeatId", "").Length > 0;
        }
        catch (Exception ex)
        {
            Logger.Log($"Sign out (Outlook): could not remove the heartbeat marker - {ex.Message}");
            // Failure is treated as left behind, so the person is told to delete the event by hand
            // rather than told it is gone.
            parked = true;
        }

        // And forget the calendar, so a later sign-in asks which calendar to use.
        if (!AppSettings.Update(d =>
        {
            // Removed only after the heartbeat step, which needed these two values to find the
            // calendar.
            d.Remove("CalendarId");
            d.Remove("CalendarName");
            // Forget the "that calendar was missing" flag too, so it does not outlive this sign-in.
            Providers.ClearCalendarMissing(d, "outlook");
        }))
            Logger.Log("Sign out (Outlook): the calendar choice could not be cleared - the reason is above. Choose a calendar again from Settings.");

        // The token cache last, so the heartbeat removal above still had a login to work with.
        var msalPath = AppPaths.MsalCachePath;
        // A missing file is not an error; a failed delete is logged and the sign-out still reports
        // success on the rest.
        try { if (File.Exists(msalPath)) File.Delete(msalPath); }
        catch (Exception ex) { Logger.Log($"Sign out (Outlook): token cache could not be deleted - {ex.Message}"); }
        // The companion lock file is removed without logging; it holds no tokens.
        try { if (File.Exists(msalPath + ".lockfile")) File.Delete(msalPath + ".lockfile"); }
        catch { }

        // The marker warning is appended only when parked, so the log and the returned message
        // agree.
        Logger.Log($"Signed out of Outlook: token cache cleared and Outlook syncing turned off.{(parked ? " The heartbeat marker could NOT be removed and is still in the calendar." : "")}");
        return parked
            ? new SignOutResult(SignOutOutcome.HeartbeatLeftBehind,
                $"Signed out of Outlook and stopped syncing. The reminder {Product.Current.Name} parks in the calendar could not be removed - delete the event beginning \"⚠ If this is TODAY\" by hand.")
            : new SignOutResult(SignOutOutcome.Done,
                $"Signed out of Outlook and stopped syncing. Your calendar and its events are untouched - turn Outlook back on and you will be asked which calendar to use.");
    }

    /// <summary>Google sign-out: stop syncing Google, take our mark out, delete the token store.</summary>
    public static async Task<SignOutResult> GoogleAsync()
    {
        // Same non-blocking gate as Outlook, keyed on "google", so one provider's sync does not
        // block signing out of the other.
        using var gate = SyncLock.TryAcquire("google");
        if (!gate.Acquired)
            return new SignOutResult(SignOutOutcome.Busy, "A sync is running right now - try again in a moment.");

        // If this write fails nothing else has been touched, so the person can safely retry.
        if (!AppSettings.Set("SyncGoogle", "0"))
            return new SignOutResult(SignOutOutcome.Failed,
                "Could not write settings.json, so nothing was changed. The reason is in the log.");

        var s = AppSettings.Load();
        bool parked = false;
        try
        {
            await GoogleSyncPass.RetireHeartbeatAsync(s);
            // Same test as Outlook: a remaining GoogleHeartbeatId means the marker stayed in the
            // calendar.
            parked = AppSettings.Load().GetValueOrDefault("GoogleHeartbeatId", "").Length > 0;
        }
        catch (Exception ex)
        {
            Logger.Log($"Sign out (Google): could not remove the heartbeat marker - {ex.Message}");
            parked = true;
        }

        // A deleted-out-from-under-us flag must not outlive the account it described.
        if (!AppSettings.Update(d =>
        {
            // Unlike Outlook, no calendar id is removed here; only the calendar-missing flag is
            // cleared.
            Providers.ClearCalendarMissing(d, "google");
        }))
            Logger.Log("Sign out (Google): the paused-calendar flag could not be cleared - the reason is above.");

        // The token store last, so the heartbeat removal above still had a login to work with.
        var dir = AppPaths.GoogleTokens;
        // The whole folder is deleted recursively, so any later Google sign-in has to ask for
        // consent again.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
        catch (Exception ex) { Logger.Log($"Sign out (Google): token store could not be deleted - {ex.Message}"); }

        Logger.Log($"Signed out of Google: token store cleared and Google syncing turned off.{(parked ? " The heartbeat marker could NOT be removed and is still in the calendar." : "")}");
        return parked
            ? new SignOutResult(SignOutOutcome.HeartbeatLeftBehind,
                $"Signed out of Google and stopped syncing. The reminder {Product.Current.Name} parks in the calendar could not be removed - delete the event beginning \"⚠ If this is TODAY\" by hand.")
            : new SignOutResult(SignOutOutcome.Done,
                $"Signed out of Google and stopped syncing. Your calendar and its events are untouched.");
    }
}

/// <summary>
/// What a sign-out attempt produced - for whichever UI asked: a toast, an error state, or
/// a log line.
/// </summary>
public sealed record SignOutResult(SignOutOutcome Outcome, string Message)
{
    /// <summary>
    /// HeartbeatLeftBehind counts as success: the tokens are gone, only the marker event stayed.
    /// </summary>
    public bool SignedOut => Outcome is SignOutOutcome.Done or SignOutOutcome.HeartbeatLeftBehind;
}
