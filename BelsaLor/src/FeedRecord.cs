namespace BelsaLor;

/// <summary>
/// The one record of a sync, made after both passes have read the same feed: the change state
/// (<see cref="ChangeDetector"/>), a troubleshooting copy of a feed that changed
/// (<see cref="SnapshotStore"/>), the flight history (<see cref="EventArchive"/>), and then
/// the change toast and the change email. Each notice compares the feed with what that notice
/// last told the person, so a change held in quiet hours - or by a sync that did not complete -
/// is told later rather than lost.
/// </summary>
public static class FeedRecord
{
    /// <summary>Records the feed this sync read, and returns what changed since the last
    /// record; null when no pass read a feed, or the passes refused it as empty.</summary>
    public static ChangeReport? Save(FeedSource feed, Dictionary<string, string> settings)
    {
        if (feed.Events is not { } events || FeedGuard.IsEmpty(feed.Unfiltered ?? events.Count)) return null;
        var report = FeedProvider.Current.Events.Analyze(events, ChangeDetector.LoadState()!, BulkThreshold(settings));
        foreach (var line in report.Messages) Logger.Log("Change: " + line);
        if (report.Changed)
        {
            if (SettingsSchema.Effective(settings, "Snapshots") == "1" && feed.Ics is { } ics && Seen() != report.NewHash)
                SnapshotStore.Save(SnapshotStore.Dir(AppPaths.Root), ics, report.OldHash, report.NewHash, events.Count,
                    SettingsSchema.Effective(settings, "SnapshotRetain"), Logger.Log);
            ChangeDetector.SaveState(report.NewHash, events);
            AtomicFile.Write(AppPaths.FeedSeen, report.NewHash);
        }
        var (total, added, merged) = EventArchive.Merge(AppPaths.Archive, events);
        if (merged && added > 0) Logger.Log($"Flight history: {added} added, {total} kept.");
        if (merged) EventArchive.Export(AppPaths.Archive, AppPaths.DocumentsArchive);
        return report;
    }

    /// <summary>The change toast, once the sync has written what it tells of.</summary>
    public static void Announce(FeedSource feed, Dictionary<string, string> settings, bool ok)
    {
        if (!AppSettings.GetBool(settings, "NotifyEnabled", true)) return;
        if (Pending(feed, settings, AppPaths.FeedNotified, null, ok, ChangeEmail.QuietHoldsPopups(settings), "Pop-up") is not (var report, var shown))
            return;
        if (shown.Count > 0) Notifier.ShowChanges(shown);
        ChangeDetector.SaveState(AppPaths.FeedNotified, report.NewHash, feed.Events!);
    }

    /// <summary>The change email, one to each account that sends it, held the same way.</summary>
    public static async Task AnnounceEmailAsync(FeedSource feed, Dictionary<string, string> settings, bool ok)
    {
        foreach (var (provider, to) in ChangeEmail.Senders(settings))
        {
            var path = AppPaths.FeedEmailedFor(provider);
            if (Pending(feed, settings, path, path + ".model", ok, ChangeEmail.QuietHoldsEmail(settings), "Email") is not (var report, var shown))
                continue;
            if (shown.Count > 0)
            {
                var (subject, body) = ChangeEmail.Compose(shown);
                var sent = await ChangeEmail.SendAsync(provider, to, subject, body);
                if (sent is MailSend.Revoked or MailSend.NoMailbox) ChangeEmail.Revoke(provider, ChangeEmail.StopReason(sent));
                // Not sent: the baseline stays, so the change goes out with the next one.
                if (sent != MailSend.Sent) continue;
                Logger.Log($"Emailed from {ChangeEmail.ProviderName(provider)}: {subject}.");
            }
            ChangeDetector.SaveState(path, report.NewHash, feed.Events!);
            File.WriteAllText(path + ".model", Model);
        }
    }

    /// <summary>
    /// The changes a notice has not told yet, filtered by the notification settings; null when
    /// there is nothing to tell or it is held. A notice with no baseline (the first sync, or one
    /// under another feed model) tells nothing and takes the feed as its baseline.
    /// </summary>
    private static (ChangeReport, List<string>)? Pending(FeedSource feed, Dictionary<string, string> settings,
        string baseline, string? modelPath, bool ok, bool quietHolds, string what)
    {
        if (feed.Events is not { } events) return null;
        var prev = ChangeDetector.LoadState(baseline);
        if (modelPath is not null && (File.Exists(modelPath) ? File.ReadAllText(modelPath) : "") != Model) prev = null;
        var report = FeedProvider.Current.Events.Analyze(events, prev!, BulkThreshold(settings));
        if (prev is null) return (report, new List<string>());
        if (!report.Changed) return null;
        var shown = report.Shown(AppSettings.GetBool(settings, "NotifyTrips", true),
            AppSettings.GetBool(settings, "NotifyCodes", true), AppSettings.GetBool(settings, "NotifyHotel", true));
        if (!ok || (quietHolds && SyncPass.InQuietHours(settings)))
        {
            if (shown.Count > 0)
                Logger.Log($"{what}: {shown.Count} change(s) held {(ok ? "for the end of quiet hours" : "until a sync completes")}.");
            return null;
        }
        return (report, shown);
    }

    private static string Model => FeedProvider.Current.Events.GetType().Name;

    private static int BulkThreshold(Dictionary<string, string> settings)
        => int.TryParse(SettingsSchema.Effective(settings, "BulkThreshold"), out var n) ? n : ChangeDetector.DefaultBulkThreshold;

    private static string Seen() => File.Exists(AppPaths.FeedSeen) ? File.ReadAllText(AppPaths.FeedSeen).Trim() : "";
}
