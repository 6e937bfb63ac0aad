using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace BelsaLor;

/// <summary>
/// One requested sync: licence check, Outlook pass, optional Google pass, feed record, and optional
/// recovery for the Outlook pass (recover runs up to twice for a failing verdict, each time re-syncing
/// Outlook). Returned <see cref="InvocationResult"/> carries both verdicts.
/// </summary>
public static class SyncInvocation
{
    public static async Task<InvocationResult> RunAsync(
        bool forceRewrite = false,
        FeedSource? feed = null,
        Func<SyncResult, Task<bool>>? recover = null,
        bool ignoreRateLimit = false)
    {
        // Check the subscription with Lemon Squeezy at most once a day, before deciding whether to run at all.
        await Subscription.RefreshIfDueAsync();
        // Both checks run even when syncing ends up refused, so a licence can recover on its own.
        await AppUpdate.CheckIfDueAsync();

        DisplaySignature.ApplyReading(AppSettings.Load());

        // The sync is refused here rather than in the UI, so that every kind of run - the window,
        // command-line switches and timed runs - is covered. The window still opens; only the sync stops.
        var licence = Licence.Current();
        var subscription = Subscription.Current();
        // Both the licence and the subscription must allow syncing. The log shows the licence
        // reason first when both refuse.
        if (!licence.AllowsSync || !subscription.AllowsSync)
        {
            // Once per run of the app, not every pass - this runs on a timer and the log would
            // otherwise say the same thing all day.
            if (!_saidUnlicensed)
            {
                _saidUnlicensed = true;
                Logger.Log("Not syncing: " + (!licence.AllowsSync ? licence.Detail : subscription.Detail));
            }
            return new InvocationResult(SyncResult.Disabled, SyncResult.Disabled);
        }
        // Reset after a permitted run, so a later refusal is logged again.
        _saidUnlicensed = false;

        feed ??= new FeedSource { IgnoreRateLimit = ignoreRateLimit };
        var outlook = await SyncPass.RunAsync(forceRewrite, feed);

        // Recovery is tried at most twice, and only for a missing calendar or a missing
        // credential. A recover callback that returns false stops the loop.
        for (var attempt = 0; attempt < 2 && recover != null; attempt++)
        {
            if (outlook is not (SyncResult.NoCalendar or SyncResult.NoCredential))
            {
                break;
            }

            if (!await recover(outlook))
            {
                break;
            }

            outlook = await SyncPass.RunAsync(forceRewrite, feed);
        }

        // Forget the health history of any provider that is turned off.
        var cfg = AppSettings.Load();
        foreach (var p in Providers.All)
        {
            if (!Providers.IsEnabled(cfg, p))
            {
                HealthMonitor.For(p.Id)?.Forget();
            }
        }

        var google = SyncResult.Disabled;
        if (GoogleSyncPass.ShouldRun(cfg))
        {
            google = await GoogleSyncPass.RunAsync(forceRewrite, feed);
        }

        // One merged record of both passes - see FeedRecord.
        FeedRecord.Save(feed, cfg);

        var result = new InvocationResult(outlook, google);
        // Announced only after both passes, with Ok covering both verdicts.
        FeedRecord.Announce(feed, cfg, result.Ok);
        // An email failure is logged and does not change the result.
        try { await FeedRecord.AnnounceEmailAsync(feed, cfg, result.Ok); }
        catch (Exception ex) { Logger.Log($"Email: {ex.Message}"); }
        return result;
    }

    private static bool _saidUnlicensed;
}
