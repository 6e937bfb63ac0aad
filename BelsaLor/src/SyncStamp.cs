using System.Globalization;

namespace BelsaLor;

/// <summary>
/// The sync-time stamp shared by the tray status items and the hover tooltip - stamped after a
/// sync, <b>never when a sync is queued</b> (a queued-but-healthy sync must not look completed).
/// One place so the tooltip's text and the verified state can't drift apart.
/// </summary>
public static class SyncStamp
{
    /// <summary>
    /// Records now as the last completed sync into the provider-scoped file and the shared legacy file
    /// (pre-upgrade).
    /// </summary>
    public static void Record(string providerId)
    {
        string now = FeedClock.Now.ToString("o");                  // stamp displays in the feed zone
        // Each write is attempted independently, so a failed provider file still leaves the legacy
        // file updated and the reverse.
        try { File.WriteAllText(AppPaths.LastSyncFor(providerId), now); } catch { }
        try { File.WriteAllText(AppPaths.LastSync, now); } catch { }  // legacy compatibility
    }

    /// <summary>THIS provider's own last completed-sync time. No cross-provider fallback; falls
    /// back to the legacy global file only when no provider-scoped sync has ever run.</summary>
    public static DateTime? Last(string providerId)
    {
        DateTime? p = ReadStamp(AppPaths.LastSyncFor(providerId));
        if (p != null) return p;
        // Fall back to the legacy global only while NO provider has migrated.
        if (!Providers.All.Any(provider => File.Exists(AppPaths.LastSyncFor(provider.Id)))) return ReadStamp(AppPaths.LastSync);
        return null;
    }

    public static DateTime? Last()                       // latest across providers, else legacy
    {
        DateTime? best = null;
        foreach (ProviderDef provider in Providers.All)
        {
            DateTime? t = ReadStamp(AppPaths.LastSyncFor(provider.Id));
            if (t != null && (best == null || t.Value > best.Value)) best = t;
        }
        // Picks the newest time across providers; the legacy file is read only when no provider
        // has a stamp.
        return best ?? ReadStamp(AppPaths.LastSync);
    }

    /// <summary>The last sync displayed in the feed time-zone's own offset, for status text.
    /// Never "unknown" when a provider has one: the bare global reader found no file on an upgrade
    /// from a pre-per-provider install and reported exactly that, next to a green dot - user-seen.</summary>
    public static string LastLabel()
    {
        DateTime? last = Last();
        return last == null ? "unknown" : FeedClock.ForDisplay(last.Value).ToString("ddd d MMM HH:mm");
    }

    static DateTime? ReadStamp(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // RoundtripKind keeps the offset written by the "o" format, so the stamp reads back as
            // the same instant.
            return DateTime.TryParse(File.ReadAllText(path).Trim(), null,
                       DateTimeStyles.RoundtripKind, out var t) ? t : null;
        }
        catch { return null; }
    }
}
