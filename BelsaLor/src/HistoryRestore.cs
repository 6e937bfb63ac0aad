namespace BelsaLor;

/// <summary>
/// Pure planning for the "bring back a lost month from history" recovery — testable in
/// isolation.
/// <para>The History archive only ever records events we OWN, which makes it the natural place
/// to look when a range comes up empty. But an archived event is a COLD copy: the feed stopped
/// publishing it, so the caller must record a restored event as owned before moving it, or the
/// next sync may treat it as a manual delete again.</para>
/// </summary>
public static class HistoryRestore
{
    /// <summary>The archived events that are NOT already owned, deduplicated within the
    /// archive first — returning the same UID twice would write it twice. Order is preserved,
    /// so the first copy of each UID in the archive is the one returned.</summary>
    /// <param name="archive">Every event the archive holds (duplicates allowed).</param>
    /// <param name="ownedUids">UIDs already recorded as created here. Keyed through
    /// EventArchive.KeyOf so different renderings of the same id compare equal.</param>
    public static List<CalEvent> Missing(IReadOnlyList<CalEvent> archive, IEnumerable<string> ownedUids)
    {
        // Owned ids go through the same KeyOf as archive ids, or equal ids in different renderings
        // would be restored again.
        var owned = new HashSet<string>(ownedUids.Select(EventArchive.KeyOf), StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<CalEvent>();

        foreach (var e in archive)
        {
            var key = EventArchive.KeyOf(e.Uid);
            // The owned check comes before the seen check, so an owned uid never enters the seen
            // set.
            if (owned.Contains(key)) continue;      // still on the calendar — nothing to restore
            if (!seen.Add(key)) continue;           // archived twice — restore once
            result.Add(e);
        }

        return result;
    }
}
