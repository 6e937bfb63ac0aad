using System.Text.RegularExpressions;

namespace BelsaLor;

/// <summary>
/// The Generic product's event model: label = the event's own text, descriptions as the feed
/// wrote them, and times left as the feed wrote them unless the temporary midnight all-day rule
/// is in force. While that rule is on, an event that runs from midnight through the rest of its
/// day, or a single midnight start with no end, is written as an all-day event.
/// </summary>
public sealed class GenericEventModel : EventModel
{
    /// <summary>Label length guard - longer summaries are cut and end in "...".</summary>
    public const int LabelLength = 40;

    /// <summary>Single instance - the model holds no state.</summary>
    public static readonly GenericEventModel Instance = new();

    /// <summary>ON (the default): an event starting at midnight that spans at least 23 hours of
    /// the same day, or a plain midnight start with no end, is written as an all-day event.
    /// OFF: every event is written exactly as the feed gave it.</summary>
    public static bool MidnightAllDay { get; set; } = true;

    private GenericEventModel() { }

    /// <summary>Every event is readable as-is.</summary>
    public override bool IsTrip(CalEvent e) => true;

    /// <summary>The event's own summary, trimmed - nothing invented, nothing read out of it.</summary>
    public override string Label(CalEvent e)
    {
        // A summary of only whitespace trims to empty and is labelled "(untitled)", so no event is
        // ever written with a blank label.
        string s = e.Summary.Trim();
        if (s.Length == 0) return "(untitled)";
        // Cutting to LabelLength - 3 and appending "..." keeps the result at exactly LabelLength;
        // a 50-character summary becomes 37 characters plus "...", 40 in all.
        return s.Length > LabelLength ? s[..(LabelLength - 3)] + "..." : s;
    }

    /// <summary>No color semantics: empty, so a pure color change never triggers an update.</summary>
    public override string ChangeSignature(CalEvent e) => "";

    /// <summary>No date hints in the generic schema.</summary>
    public override DateTime? DateHint(string uid) => null;

    /// <summary>The approximate-time rule. OFF: timed kept as written. ON: a start with no end
    /// that sits exactly on midnight becomes all day to the next midnight; a start and end on the
    /// same day (or the end on the next midnight) at least 23 hours apart is all day to the next
    /// midnight too; everything else stays timed.</summary>
    public override (bool AllDay, DateTime? End) ImpliedAllDay(DateTime? start,
        DateTime? end, bool hasEnd, bool startHasParams)
    {
        // With the rule off, every event keeps its timed form and the end passes through
        // unchanged.
        if (!MidnightAllDay) return (false, end);
        // no end at all + start exactly midnight = a single day -> all day to midnight next.
        // A start carrying parameters is never auto-filled: only a plain midnight date is a date.
        if (!hasEnd && start is { } only
            && only.Hour == 0 && only.Minute == 0 && only.Second == 0 && !startHasParams)
            return (true, only.Date.AddDays(1));
        // Both ends must fall on the same date, or the end on the next midnight, so 00:00 to 23:00
        // qualifies but 22:00 to 21:00 the next day does not, even though it spans 23 hours.
        if (start is { } s && end is { } en && (s.Date == en.Date || en == s.Date.AddDays(1))
            && (en - s).TotalHours >= 23)
            return (true, s.Date.AddDays(1));  // the whole day covered = all day to midnight next
        return (false, end);
    }

    /// <summary>Changes with the midnight rule's state, so turning the rule either way changes
    /// the signature and the next reconcile rewrites the events.</summary>
    public override string ReadingSignature => MidnightAllDay ? "midnight-all-day" : "as-sent";

    // ---- Description model ----

    /// <summary>The event's own summary, untouched - nothing invented, nothing read out of it.</summary>
    public override string Title(CalEvent e) => e.Summary.Trim() is { Length: > 0 } s ? s : "(untitled)";

    /// <summary>The feed's description, verbatim.</summary>
    public override string Body(CalEvent e) => e.Description;

    /// <summary>Only what the feed declared.</summary>
    public override bool ShowsAsAllDay(CalEvent e) => e.AllDay;

    /// <summary>Nothing was overridden.</summary>
    public override bool ForcedAllDay(CalEvent e) => false;

    /// <summary>The plain display this model writes.</summary>
    public override string DisplaySignature => "plain";

    // ---- Change reporting ----

    /// <summary>No type-specific vocabulary - the changed items are simply called events.</summary>
    public override ChangeReport Analyze(IReadOnlyList<CalEvent> current,
        SyncState? prev, int bulkThreshold)
        => PlainChanges.Analyze(current, prev, bulkThreshold);

    /// <summary>A link in the description has its query string dropped before comparing, so a
    /// token that rotates on every fetch does not count as a change; a data change still does.</summary>
    public override string ComparedDescription(string description)
        => description.Contains("://", StringComparison.Ordinal)
            ? LinkTail.Replace(description, "$1") : description;

    private static readonly Regex LinkTail = new(
        @"(https?://[^\s?#<>""']+)\?[^\s<>""']*",
        RegexOptions.Compiled);
}

/// <summary>
/// Generic's 'changed since last sync' report: added / changed / removed - per-event lines on an
/// ordinary sync, a summary per kind when the number of changes reaches the bulk threshold.
/// </summary>
public static class PlainChanges
{
    public static ChangeReport Analyze(IReadOnlyList<CalEvent> current, SyncState? prev, int bulkThreshold)
    {
        // Identical fingerprints mean nothing in the feed moved, so the report is marked unchanged
        // with no lines and all events counted as carried.
        string newHash = ChangeDetector.Fingerprint(current);
        if (prev is not null && prev.FeedHash == newHash)
            return new ChangeReport(false, prev.FeedHash, newHash, new List<string>(),
                new List<ChangeCategory>(), current.Count, 0, 0);

        var msgs = new List<string>();
        var cats = new List<ChangeCategory>();
        int carried = 0, added = 0, removed = 0;

        // On a first sync there is no previous state, so nothing is listed; the report still
        // counts as changed and is labelled "(none)".
        if (prev is not null)
        {
            var prevByUid = new Dictionary<string, StoredEvent>();
            // If a uid repeats, the later entry wins, and each uid is compared only once.
            foreach (StoredEvent pe in prev.Events) prevByUid[pe.Uid] = pe;
            var curByUid = new Dictionary<string, CalEvent>();
            foreach (CalEvent c in current) curByUid[c.Uid] = c;

            var addedAll = current.Where(e => !prevByUid.ContainsKey(e.Uid)).ToList();
            var removedAll = prev.Events.Where(e => !curByUid.ContainsKey(e.Uid)).ToList();
            added = addedAll.Count; removed = removedAll.Count;
            // Carried counts current events that were already known, changed or not.
            carried = current.Count - added;
            // new occurrences of a series already known are not reported as added
            var knownSeries = new HashSet<string>(
                prev.Events.Where(p => p.Series.Length > 0).Select(p => p.Series), StringComparer.Ordinal);
            // Only brand-new occurrences are filtered here; added still counts every new uid, so
            // the totals and the listed lines can differ.
            var fresh = addedAll.Where(e => e.SeriesUid is null || !knownSeries.Contains(e.SeriesUid)).ToList();
            // events dated more than a week ago are not reported
            var cutoff = DateTime.Today.AddDays(-7);
            var window = fresh.Where(e => !e.Start.HasValue || e.Start.Value.Date >= cutoff)
                .OrderBy(e => e.Start ?? DateTime.MaxValue).ToList();
            // A stored SortKey that does not parse as yyyyMMddHHmm is kept in the report rather
            // than hidden by the week cutoff.
            var gone = removedAll.Where(p => !DateTime.TryParseExact(p.SortKey, "yyyyMMddHHmm", null,
                    System.Globalization.DateTimeStyles.None, out var rd) || rd.Date >= cutoff)
                .OrderBy(p => p.SortKey, StringComparer.Ordinal).ToList();
            // The date filter and ordering run before the hash comparison, so changed events come
            // out sorted by start, and undated ones go last.
            var changedAll = current
                .Where(e => !e.Start.HasValue || e.Start.Value.Date >= cutoff)
                .OrderBy(e => e.Start ?? DateTime.MaxValue)
                .Where(e => prevByUid.TryGetValue(e.Uid, out var old) && old.Hash != ChangeDetector.EventHash(e))
                .ToList();
            // The threshold counts only the reported lines, after the series and cutoff filters,
            // not the raw add/remove totals.
            if (window.Count + changedAll.Count + gone.Count >= bulkThreshold)
            {
                if (window.Count > 0) Add($"{window.Count} event{ChangeDetector.Plural(window.Count)} added ({ChangeDetector.RangeLabel(window.Select(ChangeDetector.SortKeyOf))})");
                if (changedAll.Count > 0) Add($"{changedAll.Count} event{ChangeDetector.Plural(changedAll.Count)} changed ({ChangeDetector.RangeLabel(changedAll.Select(ChangeDetector.SortKeyOf))})");
                if (gone.Count > 0) Add($"{gone.Count} event{ChangeDetector.Plural(gone.Count)} removed ({ChangeDetector.RangeLabel(gone.Select(p => p.SortKey))})");
            }
            else
            {
                // itemised, sorted by event date
                foreach (CalEvent e in window) Add($"Added: {e.Code} ({e.StartLabel})");
                foreach (CalEvent c in changedAll) Add($"Changed: {c.Code} ({c.StartLabel})");
                foreach (StoredEvent p in gone)
                    Add($"Removed: {p.Code} ({p.StartLabel})");
            }
        }
        return new ChangeReport(true, prev?.FeedHash ?? "(none)", newHash, msgs, cats, carried, added, removed);

        // Each message gets one category entry, so msgs and cats always stay the same length.
        void Add(string text) { msgs.Add(text); cats.Add(ChangeCategory.Event); }
    }
}
