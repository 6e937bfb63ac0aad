using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BelsaLor;

/// <summary>Change detection: fingerprint the feed, remember the synced events, and classify what changed.</summary>
public static class ChangeDetector
{
    public const int DefaultBulkThreshold = 10;

    static string StatePath => AppPaths.SyncState;

    /// <summary>Whole-feed fingerprint, a cheap "did anything move at all?" check.</summary>
    public static string Fingerprint(IEnumerable<CalEvent> events) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", events.Select(e => e.CanonicalLine).OrderBy(s => s, StringComparer.Ordinal)))))[..12].ToLowerInvariant();

    /// <summary>
    /// Same 12-hex-character SHA-256 prefix as the fingerprint, taken over a single canonical line,
    /// so stored hashes and fingerprints share one format.
    /// </summary>
    public static string EventHash(CalEvent e) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(e.CanonicalLine)))[..12].ToLowerInvariant();

    public static SyncState? LoadState() => LoadState(StatePath);
    public static SyncState? LoadState(string path)
    {
        // A missing, unreadable or corrupt file reads as null, which Analyze treats as a first
        // sync.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<SyncState>(File.ReadAllText(path)) : null; }
        catch { return null; }
    }

    public static void SaveState(string feedHash, IEnumerable<CalEvent> events) => SaveState(StatePath, feedHash, events);
    public static void SaveState(string path, string feedHash, IEnumerable<CalEvent> events)
    {
        // The null-forgiving operator assumes the path has a directory part; a bare file name
        // would pass null here.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var state = new SyncState
        {
            FeedHash = feedHash, Stamp = DateTime.Now,
            // SortKey is the Start rendered as "yyyyMMddHHmm" — a culture-insensitive oldest-first key,
            // so removals (which keep their stored code/label) can still be dated and sorted.
            Events = events.Select(e => new StoredEvent { Uid = e.Uid, Code = e.Code, IsTrip = e.IsTrip, Hotel = e.HotelSignature, StartLabel = e.StartLabel,
                SortKey = e.Start?.ToString("yyyyMMddHHmm") ?? "", Hash = EventHash(e), Series = e.SeriesUid ?? "" }).ToList(),
        };
        // The whole file is rewritten in one call, replacing the previous state entirely.
        File.WriteAllText(path, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>A trip's identity with its last timestamp removed: when the UID carries at least two
    /// <c>dd/MM/yyyy HH:mm:ss</c> stamps, the last one is replaced by <c>#</c>, so two versions of the same
    /// trip compare equal.</summary>
    static readonly Regex TripStamp = new(@"\d{2}/\d{2}/\d{4} \d{2}:\d{2}:\d{2}", RegexOptions.Compiled);
    public static string TripIdentity(string uid) =>
        string.IsNullOrEmpty(uid) ? uid ?? "" : (TripStamp.Matches(uid) is { Count: >= 2 } m
            ? uid[..m[^1].Index] + "#" + uid[(m[^1].Index + m[^1].Length)..] : uid);

    /// <summary>True when an added event is just the removed event re-rendered: the UIDs differ, their trip
    /// identities match, and the added event has already ended.</summary>
    public static bool IsReleaseRecompute(string addedUid, string removedUid, DateTime? addedEnd, DateTime now) =>
        !string.Equals(addedUid, removedUid, StringComparison.Ordinal) &&
        string.Equals(TripIdentity(addedUid), TripIdentity(removedUid), StringComparison.Ordinal) &&
        addedEnd is { } addedEvalid && addedEvalid < now;

    /// <summary>Classify the edit between the previous sync state and the feed we're about to sync.
    /// <list type="bullet">
    ///   <item>Additions and removals are matched on UID.</item>
    ///   <item>Events that share a series are grouped: a series already known from the previous sync reads as one
    ///         trip change, a new series as one added event, a vanished series as one removed event.</item>
    ///   <item>Events older than 7 days are dropped from the lists.</item>
    ///   <item>An added trip that is a re-lettering of a removed trip (see <see cref="TripRules.IsRelettering"/>)
    ///         reads as a new trip version; an add/remove pair that is only a release recompute
    ///         (see <see cref="IsReleaseRecompute"/>) is not announced.</item>
    ///   <item>Trips whose stored hotel signature differs from the current one read as hotel changes.</item></list>
    /// Below the bulk threshold every change gets its own line; at or above it, summary lines grouped by type
    /// with their date range.</summary>
    public static ChangeReport Analyze(IReadOnlyList<CalEvent> current, SyncState? prev, int bulkThreshold)
    {
        string fp = Fingerprint(current);
        if (prev is not null && prev.FeedHash == fp)
            return new ChangeReport(false, prev.FeedHash, fp, new(), new(), current.Count, 0, 0);

        var msgs = new List<string>();
        var cats = new List<ChangeCategory>();
        void Add(string text, ChangeCategory cat) { msgs.Add(text); cats.Add(cat); }

        int quietAdded = 0, actionAdded = 0, actionRemoved = 0;
        // With no previous state, or an empty one, nothing is classified: the report says changed
        // but carries no notices and zero counts, so a first sync never announces the whole feed.
        if (prev is not null && prev.Events.Count > 0)
        {
            var prevByUid = new Dictionary<string, StoredEvent>();
            // Duplicate UIDs keep the last entry in both maps; only membership is used for
            // add/remove, but hotel comparison reads the last stored duplicate.
            foreach (var e in prev.Events) prevByUid[e.Uid] = e;
            var curByUid = new Dictionary<string, CalEvent>();
            foreach (var e in current) curByUid[e.Uid] = e;

            // Additions: current UIDs absent from the previous sync. Removals: stored UIDs absent from the new feed.
            var added = current.Where(e => !prevByUid.ContainsKey(e.Uid)).ToList();
            var removed = prev.Events.Where(e => !curByUid.ContainsKey(e.Uid)).ToList();

            static string? RangeLabel(IEnumerable<string?> sortKeys)
            {
                var keys = sortKeys.Where(k => !string.IsNullOrEmpty(k)).OrderBy(k => k, StringComparer.Ordinal).ToList();
                // Unparseable keys come back as they are, so a malformed SortKey still shows up in
                // the label rather than vanishing.
                static string? Fmt(string? k) => DateTime.TryParseExact(k, "yyyyMMddHHmm", null, System.Globalization.DateTimeStyles.None, out var d)
                    ? (d.Year == DateTime.Now.Year ? d.ToString("MMMdd") : d.ToString("MMMdd yyyy")) : k;
                // Ordinal order on "yyyyMMddHHmm" strings is date order. Example: keys
                // 202405030800 and 202405091400 give "May03 - May09" in the current year; equal
                // formatted ends collapse to one date, and no keys give an empty label.
                return keys.Count == 0 ? "" : (Fmt(keys[0]) == Fmt(keys[^1]) ? Fmt(keys[0]) : Fmt(keys[0]) + " - " + Fmt(keys[^1]));
            }
            static string S(int n) => n == 1 ? "" : "s";
            static string SortKeyOf(CalEvent e) => e.Start?.ToString("yyyyMMddHHmm") ?? "";
            static CalEvent? FindTrip(string series, IReadOnlyList<CalEvent> current) =>
                current.Where(x => x.SeriesUid == series).OrderBy(x => x.Start ?? DateTime.MaxValue).FirstOrDefault();

            // Counted before series grouping and the week cutoff, so these totals can exceed the
            // number of notices.
            quietAdded = current.Count - added.Count;
            actionAdded = added.Count;
            actionRemoved = removed.Count;

            // Series grouping: a series that existed before and still exists reads as a trip change; a brand-new
            // series counts once by its earliest event, a vanished series once by its earliest stored event.
            var changedTrips = new List<CalEvent>();
            var prevSeries = new HashSet<string>(prev.Events.Where(x => x.Series.Length > 0).Select(x => x.Series), StringComparer.Ordinal);
            var curSeries = new HashSet<string>(current.Where(x => x.SeriesUid != null).Select(x => x.SeriesUid!), StringComparer.Ordinal);
            var addedUids = new HashSet<string>(added.Select(x => x.Uid), StringComparer.Ordinal);
            var removedUids = new HashSet<string>(removed.Select(x => x.Uid), StringComparer.Ordinal);

            var newSeries = new List<CalEvent>();
            foreach (var g in added.Where(x => x.SeriesUid != null).GroupBy(x => x.SeriesUid!))
            {
                // Skips a group whose series id is itself an added UID, so a series-parent event
                // is not counted twice, once as itself and once as its series.
                if (addedUids.Contains(g.Key)) continue;
                var first = g.OrderBy(x => x.Start ?? DateTime.MaxValue).First();
                // A series known from before reads as one change to its earliest current event;
                // the group's own first event is only a fallback.
                if (prevSeries.Contains(g.Key)) changedTrips.Add(FindTrip(g.Key, current) ?? first);
                else newSeries.Add(first);
            }

            var goneSeries = new List<StoredEvent>();
            foreach (var g in removed.Where(x => x.Series.Length > 0).GroupBy(x => x.Series))
            {
                if (removedUids.Contains(g.Key)) continue;
                if (curSeries.Contains(g.Key))
                {
                    // Checked against changedTrips so a series with both added and removed members
                    // is reported once, not once per side.
                    if (!changedTrips.Any(c => c.SeriesUid == g.Key) && FindTrip(g.Key, current) is { } trip)
                        changedTrips.Add(trip);
                }
                else goneSeries.Add(g.OrderBy(x => x.SortKey, StringComparer.Ordinal).First());
            }
            // Events with a series are replaced by at most one representative per new or vanished
            // series; events without a series pass through unchanged.
            added = added.Where(x => x.SeriesUid == null).Concat(newSeries).ToList();
            removed = removed.Where(x => x.Series.Length == 0).Concat(goneSeries).ToList();

            // Anything that started more than a week ago is left out.
            var cutoff = DateTime.Today.AddDays(-7);
            // Events with no start are always kept, and a removal whose SortKey is empty or
            // unparseable is kept as well.
            bool InWindow(CalEvent e) => e.Start is not { } start || start.Date >= cutoff;
            bool RemInWindow(StoredEvent e) =>
                !DateTime.TryParseExact(e.SortKey, "yyyyMMddHHmm", null, System.Globalization.DateTimeStyles.None, out var d) || d.Date >= cutoff;

            // Sorting here fixes the pairing order below: each added trip claims the earliest
            // unclaimed removal that matches.
            var addedTrips = added.Where(e => e.IsTrip && InWindow(e)).OrderBy(e => e.Start ?? DateTime.MaxValue).ToList();
            var remTrips = removed.Where(e => e.IsTrip && RemInWindow(e)).OrderBy(e => e.SortKey, StringComparer.Ordinal).ToList();

            var handledAdd = new HashSet<string>();
            var handledRem = new HashSet<string>();

            // Re-lettering (e.g. B -> A): the added trip and the removed one it replaces read as one new trip version.
            var newVersions = new List<CalEvent>();
            // Re-lettering runs before release recompute, so a pair that satisfies both is
            // announced as a new version, not dropped.
            foreach (var a in addedTrips)
                if (remTrips.FirstOrDefault(r => !handledRem.Contains(r.Uid) && TripRules.IsRelettering(a.Code, r.Code)) is { } rel)
                {
                    newVersions.Add(a);
                    handledAdd.Add(a.Uid); handledRem.Add(rel.Uid);
                }

            // Release recompute: an add/remove pair that is the same trip re-rendered is dropped silently.
            // "now" is read once so every candidate pair is judged against the same instant.
            var nowForRelease = DateTime.Now;
            foreach (var a in addedTrips)
                if (!handledAdd.Contains(a.Uid) &&
                    remTrips.FirstOrDefault(r => !handledRem.Contains(r.Uid) && IsReleaseRecompute(a.Uid, r.Uid, a.End, nowForRelease)) is { } rr)
                {
                    // Both sides are marked handled so neither shows up later as a plain add or
                    // remove.
                    handledAdd.Add(a.Uid); handledRem.Add(rr.Uid);
                    Logger.Log($"Release recomputed for {a.Code} ({a.StartLabel}) - not announcing " +
                        "the add/remove pair it produced.");
                }
            var tripsAdded = addedTrips.Where(t => !handledAdd.Contains(t.Uid)).ToList();
            var tripsRemoved = remTrips.Where(t => !handledRem.Contains(t.Uid)).ToList();

            var codesAdded = added.Where(e => !e.IsTrip && InWindow(e)).OrderBy(e => e.Start ?? DateTime.MaxValue).ToList();
            var codesRemoved = removed.Where(e => !e.IsTrip && RemInWindow(e)).OrderBy(e => e.SortKey, StringComparer.Ordinal).ToList();
            // Only trips present in both syncs are compared; a trip seen for the first time never
            // reads as a hotel change.
            var hotelChanges = current.Where(e => e.IsTrip && InWindow(e)).OrderBy(e => e.Start ?? DateTime.MaxValue)
                                      .Where(c => prevByUid.TryGetValue(c.Uid, out var p) && p.Hotel != c.HotelSignature).ToList();
            var tripChanges = changedTrips.Where(InWindow).OrderBy(e => e.Start ?? DateTime.MaxValue).ToList();

            // Many changes read as summary lines grouped by type, each with its date range; few get a line each.
            if (newVersions.Count + tripsAdded.Count + tripsRemoved.Count + tripChanges.Count + codesAdded.Count + codesRemoved.Count + hotelChanges.Count >= bulkThreshold)
            {
                if (newVersions.Count > 0) Add($"{newVersions.Count} new trip version{S(newVersions.Count)} ({RangeLabel(newVersions.Select(SortKeyOf))})", ChangeCategory.Trip);
                if (tripsAdded.Count > 0) Add($"{tripsAdded.Count} trip{S(tripsAdded.Count)} added ({RangeLabel(tripsAdded.Select(SortKeyOf))})", ChangeCategory.Trip);
                if (tripsRemoved.Count > 0) Add($"{tripsRemoved.Count} trip{S(tripsRemoved.Count)} removed ({RangeLabel(tripsRemoved.Select(e => e.SortKey))})", ChangeCategory.Trip);
                if (tripChanges.Count > 0) Add($"{tripChanges.Count} trip change{S(tripChanges.Count)} ({RangeLabel(tripChanges.Select(SortKeyOf))})", ChangeCategory.Trip);
                if (codesAdded.Count > 0) Add($"{codesAdded.Count} schedule code{S(codesAdded.Count)} added ({RangeLabel(codesAdded.Select(SortKeyOf))})", ChangeCategory.Code);
                if (codesRemoved.Count > 0) Add($"{codesRemoved.Count} schedule code{S(codesRemoved.Count)} removed ({RangeLabel(codesRemoved.Select(e => e.SortKey))})", ChangeCategory.Code);
                if (hotelChanges.Count > 0) Add($"{hotelChanges.Count} hotel or transport change{S(hotelChanges.Count)} ({RangeLabel(hotelChanges.Select(SortKeyOf))})", ChangeCategory.Hotel);
            }
            else
            {
                foreach (var t in newVersions) Add($"New trip version: {t.Code} ({t.StartLabel})", ChangeCategory.Trip);
                foreach (var t in tripsAdded) Add($"Added trip: {t.Code} ({t.StartLabel})", ChangeCategory.Trip);
                foreach (var t in tripsRemoved) Add($"Removed trip: {t.Code} ({t.StartLabel})", ChangeCategory.Trip);
                foreach (var t in tripChanges) Add($"Trip changed: {t.Code} ({t.StartLabel})", ChangeCategory.Trip);
                foreach (var t in codesAdded) Add($"Added schedule code: {t.Code} ({t.StartLabel})", ChangeCategory.Code);
                foreach (var t in codesRemoved) Add($"Removed schedule code: {t.Code} ({t.StartLabel})", ChangeCategory.Code);
                foreach (var c in hotelChanges) Add($"Hotel/transportation change: {c.Code} ({c.StartLabel})", ChangeCategory.Hotel);
            }
        }
        // "(none)" marks a first sync in the report's previous-hash field; it is never written to
        // state.
        return new ChangeReport(true, prev?.FeedHash ?? "(none)", fp, msgs, cats, quietAdded, actionAdded, actionRemoved);
    }
}
