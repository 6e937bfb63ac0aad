namespace BelsaLor;

/// <summary>
/// The order in which the things sync still needs from the user are asked for, kept in one
/// place so the settings check and a pass's result give the same answer.
/// </summary>
public static class Prompts
{
    /// <summary>
    /// Returns the first prompt that applies, or <see cref="SyncPrompt.Nothing"/> when none does.
    /// </summary>
    public static SyncPrompt InOrder(bool credentialMissing, bool providersUnchosen,
                                     bool outlookSignIn, bool googleSignIn,
                                     bool outlookCalendar, bool googleCalendar,
                                     bool nothingRan)
    {
        // The checks run in priority order. The credential comes first because no provider can run
        // without it.
        if (credentialMissing)         return SyncPrompt.Credential;
        // Provider choice comes before any sign-in or calendar prompt, since those depend on which
        // providers are on.
        if (providersUnchosen)         return SyncPrompt.Providers;
        // Outlook is always asked about before Google at the same stage.
        if (outlookSignIn)             return SyncPrompt.OutlookSignIn;
        if (googleSignIn)              return SyncPrompt.GoogleSignIn;
        if (outlookCalendar)           return SyncPrompt.OutlookCalendar;
        if (googleCalendar)            return SyncPrompt.GoogleCalendar;
        // This applies only when nothing earlier does.
        if (nothingRan)                return SyncPrompt.NothingRan;
        return SyncPrompt.Nothing;
    }
}

/// <summary>
/// What the saved settings say is still needed before sync can run, judged from the settings
/// and whether a credential is stored.
/// </summary>
public static class SetupState
{
    /// <summary>
    /// The result is judged only from settings, not from a sync run, so it can be shown before any
    /// pass.
    /// </summary>
    public static SyncPrompt Needs(IDictionary<string, string> settings, bool credentialStored)
    {
        bool outlook = Providers.IsEnabled(settings, "outlook");
        bool google  = Providers.IsEnabled(settings, "google");

        // An Outlook calendar counts as missing only when both the name and the id are empty.
        return Prompts.InOrder(credentialMissing:   !credentialStored,
                               providersUnchosen:   !Providers.EverChosen(settings),
                               outlookSignIn:       outlook && Providers.IsSignInRequired(settings, "outlook"),
                               googleSignIn:        google  && Providers.IsSignInRequired(settings, "google"),
                               outlookCalendar:     outlook && Get(settings, "CalendarName").Trim().Length == 0
                                                         && Get(settings, "CalendarId").Length == 0,
                               googleCalendar:      google  && Get(settings, "GoogleCalendarId").Trim().Length == 0,
                               nothingRan:          !outlook && !google);
    }

    /// <summary>
    /// A missing key or a null value reads as an empty string.
    /// </summary>
    private static string Get(IDictionary<string, string> settings, string key)
        => settings.TryGetValue(key, out var value) ? value ?? "" : "";
}

/// <summary>
/// The outcome of one sync invocation (SyncInvocation.RunAsync) for each provider it drove.
/// </summary>
public sealed record InvocationResult(SyncResult Outlook, SyncResult Google)
{
    /// <summary>
    /// Whether the Google pass ran on this invocation.
    /// </summary>
    public bool GoogleRan => Google != SyncResult.Disabled;

    /// <summary>
    /// What the user is asked for next, judged from this invocation's results.
    /// </summary>
    public SyncPrompt Needs() => Prompts.InOrder(
        credentialMissing:   Outlook == SyncResult.NoCredential || Google == SyncResult.NoCredential,
        providersUnchosen:   false,
        outlookSignIn:       Outlook == SyncResult.NeedsSignIn,
        googleSignIn:        Google  == SyncResult.NeedsSignIn,
        outlookCalendar:     Outlook == SyncResult.NoCalendar,
        googleCalendar:      Google  == SyncResult.NoCalendar,
        nothingRan:          Outlook == SyncResult.Disabled && !GoogleRan);

    /// <summary>
    /// Whether every provider finished, was busy or was turned off.
    /// </summary>
    public bool Ok => Fine(Outlook) && Fine(Google);

    /// <summary>
    /// Busy and Disabled are not failures, so a skipped pass does not report trouble.
    /// </summary>
    public static bool Fine(SyncResult x) => x is SyncResult.Ok or SyncResult.Busy or SyncResult.Disabled;
}

/// <summary>
/// Runs one sync invocation across every provider and records what each reported.
/// </summary>
public static class SyncInvocation
{
    /// <summary>
    /// This is set after the first "not syncing" log, so repeated timer runs do not fill the log.
    /// It resets once sync is allowed again.
    /// </summary>
    private static bool _saidUnlicensed;

    /// <summary>One whole pass over every provider this account enables - Outlook and Google -
    /// after refreshing the subscription and checking for an update. Does nothing while the
    /// licence or the subscription does not allow syncing.</summary>
    public static async Task<InvocationResult> RunAsync(bool forceRewrite = false, FeedSource? feed = null,
                                                        Func<SyncResult, Task<bool>>? recover = null)
    {
        // The subscription is refreshed before Current() reads it, so this run uses the newest
        // server answer.
        await Subscription.RefreshIfDueAsync();
        await AppUpdate.CheckIfDueAsync();
        DisplaySignature.ApplyReading(AppSettings.Load());

        var licence = Licence.Current();
        var subscription = Subscription.Current();
        // Both the licence and the subscription must allow syncing.
        if (!licence.AllowsSync || !subscription.AllowsSync)
        {
            // Only the first blocked run logs. The licence's reason is shown ahead of the
            // subscription's.
            if (!_saidUnlicensed)
            {
                _saidUnlicensed = true;
                Logger.Log($"Not syncing: {(!licence.AllowsSync ? licence.Detail : subscription.Detail)}");
            }
            // Returning Disabled for both means Ok is true and no prompt is raised while
            // unlicensed.
            return new(SyncResult.Disabled, SyncResult.Disabled);
        }
        _saidUnlicensed = false;

        // One feed instance is shared by every pass, including retries, and is then saved and
        // announced.
        feed ??= new();
        SyncResult outlookResult = await SyncPass.RunAsync(forceRewrite, feed);
        // When the Outlook pass found no calendar or no credential, let the caller try to
        // recover and run it again, at most twice.
        for (int attempt = 0; attempt < 2 && recover != null; attempt++)
        {
            var r = outlookResult;
            // Only a missing calendar or credential is worth retrying. The recover callback
            // returning false ends the loop.
            if (r is not (SyncResult.NoCalendar or SyncResult.NoCredential)) break;
            if (!await recover(outlookResult)) break;
            outlookResult = await SyncPass.RunAsync(forceRewrite, feed);
        }

        // Settings are reloaded because recover may have changed them during the Outlook retries.
        var settingsNow = AppSettings.Load();
        // Providers turned off for this account stop being monitored.
        foreach (var p in Providers.All)
            if (!Providers.IsEnabled(settingsNow, p)) HealthMonitor.For(p.Id)?.Forget();

        var google = SyncResult.Disabled;
        if (GoogleSyncPass.ShouldRun(settingsNow))
            google = await GoogleSyncPass.RunAsync(forceRewrite, feed);
        // The feed is saved before the announcements, so they report what was stored.
        FeedRecord.Save(feed, settingsNow);

        var result = new InvocationResult(outlookResult, google);
        FeedRecord.Announce(feed, settingsNow, result.Ok);
        // An email failure is logged and does not change the result.
        try { await FeedRecord.AnnounceEmailAsync(feed, settingsNow, result.Ok); }
        catch (Exception ex) { Logger.Log($"Email: {ex.Message}"); }
        return result;
    }
}
