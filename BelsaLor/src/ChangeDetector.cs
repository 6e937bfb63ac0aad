/*
 * Detects and describes schedule changes between successive calendar feed fetches. A content
 * fingerprint of the whole feed is compared with the one saved in the sync state file. When they
 * differ, Analyze compares current events against the stored ones by UID and turns the result into
 * notification messages, each tagged with a category. SaveState has to run after a fetch so that
 * the next Analyze has a baseline. Re-keyed series, relettered trip codes and recomputed releases
 * are folded into single lines or dropped instead of showing as remove and add pairs, and large
 * batches collapse into per-category summary lines.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BelsaLor;

public static class ChangeDetector
{
    /// <summary>
    /// Matches a stamp shaped dd/dd/dddd dd:dd:dd anywhere in a UID; TripIdentity works on its
    /// matches.
    /// </summary>
    private static readonly Regex TripStamp = new(@"\d{2}/\d{2}/\d{4} \d{2}:\d{2}:\d{2}", RegexOptions.Compiled);
    /// <summary>
    /// Used as bulkThreshold, Analyze switches from one line per item to per-category summary lines
    /// once ten or more items would be reported.
    /// </summary>
    public const int DefaultBulkThreshold = 10;

    /// <summary>
    /// Default location used by the parameterless LoadState and SaveState overloads.
    /// </summary>
    private static string StatePath => AppPaths.SyncState;

    public static string Fingerprint(IEnumerable<CalEvent> events)
    {
        // Canonical lines are sorted ordinally before joining, so the same events in any order
        // give the same fingerprint; duplicate events still change it.
        var joined = string.Join("\n", events.Select(e => e.CanonicalLine).OrderBy(s => s, StringComparer.Ordinal));
        // Only the first 12 hex characters of the SHA-256 digest are kept, lowercased the same way
        // as EventHash.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(joined))).Substring(0, 12).ToLowerInvariant();
    }

    /// <summary>12-char content hash of one event.</summary>
    public static string EventHash(CalEvent e) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(e.CanonicalLine))).Substring(0, 12).ToLowerInvariant();

    public static SyncState? LoadState() => LoadState(StatePath);

    public static SyncState? LoadState(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // Any read or parse failure returns null, the same as a missing file, so a corrupt
            // state file makes Analyze treat the run as a first run.
            return JsonSerializer.Deserialize<SyncState>(File.ReadAllText(path));
        }
        catch
        {
            return null;
        }
    }

    public static void SaveState(string feedHash, IEnumerable<CalEvent> events) => SaveState(StatePath, feedHash, events);

    public static void SaveState(string path, string feedHash, IEnumerable<CalEvent> events)
    {
        // The parent directory is created first so that the write below does not fail on a fresh
        // install.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var state = new SyncState
        {
            FeedHash = feedHash,
            Stamp = DateTime.Now,
            Events = events.Select(e =>
            {
                // Each stored event keeps only what a later Analyze compares; an event without a
                // start gets an empty SortKey, which RecentStored treats as recent and ordinal
                // sorting puts first.
                return new StoredEvent
                {
                    Uid = e.Uid, Code = e.Code, IsTrip = e.IsTrip, Hotel = e.HotelSignature, StartLabel = e.StartLabel,
                    SortKey = e.Start?.ToString("yyyyMMddHHmm", System.Globalization.CultureInfo.InvariantCulture) ?? "",
                    Hash = EventHash(e),
                    // empty string for events that belong to no series
                    Series = e.SeriesUid ?? "",
                };
            }).ToList(),
        };
        // Written indented through AtomicFile.Write; the Stamp field is local time.
        AtomicFile.Write(path, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Identity of a trip event across re-keying: when the UID carries at least two date-time stamps, the last one
    /// is replaced by "#", so versions that differ only in that stamp share an identity. Other UIDs are returned
    /// unchanged.
    /// </summary>
    public static string TripIdentity(string uid)
    {
        // A null UID becomes "", so identities compare as strings.
        if (string.IsNullOrEmpty(uid)) return uid ?? "";
        var matches = TripStamp.Matches(uid);
        // A UID with a single stamp is kept whole, because only the last of two or more stamps is
        // treated as re-keyable.
        if (matches.Count < 2) return uid;
        var last = matches[^1];
        // For a UID "p S1 q S2 r" with stamps S1 and S2, the result is "p S1 q # r".
        return uid.Substring(0, last.Index) + "#" + uid.Substring(last.Index + last.Length);
    }

    /// <summary>
    /// True when an added and a removed trip are the same trip re-keyed only in its last stamp, and the added
    /// event has already ended: such a remove + add pair is not a schedule change. Comparison is on the full end
    /// datetime, not the date.
    /// </summary>
    public static bool IsReleaseRecompute(string? addedUid, string? removedUid, DateTime? addedEnd, DateTime now) =>
        !string.Equals(addedUid, removedUid, StringComparison.Ordinal)
        && string.Equals(TripIdentity(addedUid), TripIdentity(removedUid), StringComparison.Ordinal)
        && addedEnd is DateTime e && e < now;

    public static ChangeReport Analyze(IReadOnlyList<CalEvent> current, SyncState? prev, int bulkThreshold)
    {
        var curFingerprint = Fingerprint(current);
        // Fast path: an identical fingerprint means nothing changed, so no diff runs and every
        // current event counts as unchanged.
        if (prev != null && prev.FeedHash == curFingerprint)
            return new ChangeReport(false, prev.FeedHash, curFingerprint, [], [], current.Count, 0, 0);

        var msgs = new List<string>();
        var cats = new List<ChangeCategory>();
        // tagged with its category for the summary's per-category breakdown rows
        void Emit(string text, ChangeCategory cat)
        {
            // msgs and cats are filled together, so cats[i] is always the category of msgs[i].
            msgs.Add(text);
            cats.Add(cat);
        }
        // With no previous state these stay zero and no messages are produced, yet the report is
        // still marked changed.
        int unchanged = 0, added = 0, removed = 0;

        if (prev != null)
        {
            // Later duplicates of a UID overwrite earlier ones in these maps, while newPoints and
            // removedPoints keep every duplicate.
            var prevByUid = new Dictionary<string, StoredEvent>();
            foreach (var p in prev.Events) prevByUid[p.Uid] = p;
            var curByUid = new Dictionary<string, CalEvent>();
            foreach (var c in current) curByUid[c.Uid] = c;
            var newPoints = current.Where(e => !prevByUid.ContainsKey(e.Uid)).ToList();
            var removedPoints = prev.Events.Where(e => !curByUid.ContainsKey(e.Uid)).ToList();
            added = newPoints.Count;
            removed = removedPoints.Count;
            // Counts current events whose UID existed before, even if their content changed; 12
            // current events with 3 new UIDs give 9.
            unchanged = current.Count - added;

            // An event series re-keyed between fetches reads as remove + add. A series present on both sides is
            // reported once as a change (its earliest current event); a series only on one side is reported once
            // as an add or a removal by its earliest event.
            var changedSeries = new List<CalEvent>();
            // Searches the whole current feed, not only the new events; events without a start
            // sort last, and null means the series has no current events.
            CalEvent? EarliestInSeries(string seriesUid) => current
                .Where(x => x.SeriesUid == seriesUid)
                .OrderBy(x => x.Start ?? DateTime.MaxValue)
                .FirstOrDefault();
            var prevSeries = new HashSet<string>(prev.Events.Where(x => x.Series.Length > 0).Select(x => x.Series), StringComparer.Ordinal);
            var curSeries = new HashSet<string>(current.Where(x => x.SeriesUid != null).Select(x => x.SeriesUid!), StringComparer.Ordinal);
            var newUids = new HashSet<string>(newPoints.Select(x => x.Uid), StringComparer.Ordinal);
            var removedUids = new HashSet<string>(removedPoints.Select(x => x.Uid), StringComparer.Ordinal);

            var freshSeries = new List<CalEvent>();
            foreach (var g in newPoints.Where(x => x.SeriesUid != null).GroupBy(x => x.SeriesUid!))
            {
                // When the series key is itself the UID of a new event, the group adds no entry
                // here, and the filter below drops its members.
                if (newUids.Contains(g.Key)) continue;
                var first = g.OrderBy(x => x.Start ?? DateTime.MaxValue).First();
                // A series known before but with new UIDs is a re-key, reported by its earliest
                // current event.
                if (prevSeries.Contains(g.Key))
                    changedSeries.Add(EarliestInSeries(g.Key) ?? first);
                else
                    freshSeries.Add(first);
            }
            var goneSeries = new List<StoredEvent>();
            foreach (var g in removedPoints.Where(x => x.Series.Length > 0).GroupBy(x => x.Series))
            {
                // When the series key is itself a removed UID, the group adds no entry and its
                // members are dropped below.
                if (removedUids.Contains(g.Key)) continue;
                if (curSeries.Contains(g.Key))
                {
                    // The Any check keeps a series found in both loops from being reported twice.
                    if (!changedSeries.Any(c => c.SeriesUid == g.Key) && EarliestInSeries(g.Key) is CalEvent earliest)
                        changedSeries.Add(earliest);
                }
                else
                {
                    // A series that vanished entirely is represented by its earliest stored event
                    // by SortKey.
                    goneSeries.Add(g.OrderBy(x => x.SortKey, StringComparer.Ordinal).First());
                }
            }
            // Series members are replaced by one representative per fresh or gone series, so a
            // 5-event new series counts as one add.
            newPoints = newPoints.Where(x => x.SeriesUid == null).Concat(freshSeries).ToList();
            removedPoints = removedPoints.Where(x => x.Series.Length == 0).Concat(goneSeries).ToList();

            // Events that started more than seven days before today are not announced; events with
            // no start always count as recent.
            var cutoff = DateTime.Today.AddDays(-7);
            bool Recent(CalEvent e) => e.Start is not DateTime s || s.Date >= cutoff;
            // An unparseable or empty SortKey counts as recent, matching Recent's handling of a
            // missing start.
            bool RecentStored(StoredEvent e) => !DateTime.TryParseExact(e.SortKey, "yyyyMMddHHmm", null,
                 System.Globalization.DateTimeStyles.None, out var dt) || dt.Date >= cutoff;

            var newTrips = newPoints.Where(e => e.IsTrip && Recent(e)).OrderBy(e => e.Start ?? DateTime.MaxValue).ToList();
            var remTrips = removedPoints.Where(e => e.IsTrip && RecentStored(e)).OrderBy(e => e.SortKey, StringComparer.Ordinal).ToList();
            var handledAdd = new HashSet<string>();
            var handledRem = new HashSet<string>();

            // an added trip whose code is a relettering of a removed one is reported as a new version of that trip
            var relettered = new List<CalEvent>();
            foreach (var a in newTrips)
            {
                // Matching is one to one: each removed trip pairs with at most one added trip,
                // taken in start order.
                var r = remTrips.FirstOrDefault(r => !handledRem.Contains(r.Uid) && TripRules.IsRelettering(a.Code, r.Code));
                if (r != null)
                {
                    relettered.Add(a);
                    handledAdd.Add(a.Uid);
                    handledRem.Add(r.Uid);
                }
            }
            // One timestamp serves every comparison, so all pairs are judged against the same
            // moment.
            var nowForRelease = DateTime.Now;
            foreach (var a in newTrips)
            {
                if (handledAdd.Contains(a.Uid)) continue;
                // Runs after the relettering pass, so a pair already claimed as a relettering is
                // never treated as a release recompute.
                var r = remTrips.FirstOrDefault(r => !handledRem.Contains(r.Uid) && IsReleaseRecompute(a.Uid, r.Uid, a.End, nowForRelease));
                if (r != null)
                {
                    handledAdd.Add(a.Uid);
                    handledRem.Add(r.Uid);
                    // Neither side of the pair is announced; the pairing only goes to the log.
                    Logger.Log($"Release recomputed for {a.Code} ({a.StartLabel}) - not announcing the add/remove pair it produced.");
                }
            }

            var newCodes = newTrips.Where(t => !handledAdd.Contains(t.Uid)).ToList();
            var remCodes = remTrips.Where(t => !handledRem.Contains(t.Uid)).ToList();
            var newNonTrip = newPoints.Where(e => !e.IsTrip && Recent(e)).OrderBy(e => e.Start ?? DateTime.MaxValue).ToList();
            var remNonTrip = removedPoints.Where(e => !e.IsTrip && RecentStored(e)).OrderBy(e => e.SortKey, StringComparer.Ordinal).ToList();
            // A flight cut from a trip that is itself in the feed leaves the change to its trip.
            var hotelChanges = current.Where(e => e.IsTrip && Recent(e) && !(TripSplitter.IsFlight(e) && curByUid.ContainsKey(e.SeriesUid!)))
                .OrderBy(e => e.Start ?? DateTime.MaxValue)
                .Where(c => prevByUid.TryGetValue(c.Uid, out var p) && p.Hotel != c.HotelSignature)
                .ToList();
            // Series changes whose earliest event is older than the cutoff are dropped.
            var changedTrips = changedSeries.Where(Recent).OrderBy(e => e.Start ?? DateTime.MaxValue).ToList();

            // For example, with a threshold of 10, 4 adds plus 6 removals make 10 and produce
            // summary lines; a threshold of zero or less always summarizes.
            if (relettered.Count + newCodes.Count + remCodes.Count + changedTrips.Count + newNonTrip.Count + remNonTrip.Count + hotelChanges.Count >= bulkThreshold)
            {
                if (relettered.Count > 0)
                    Emit($"{relettered.Count} new trip version{Plural(relettered.Count)} ({RangeLabel(relettered.Select(SortKeyOf))})", ChangeCategory.Trip);
                if (newCodes.Count > 0)
                    Emit($"{newCodes.Count} trip{Plural(newCodes.Count)} added ({RangeLabel(newCodes.Select(SortKeyOf))})", ChangeCategory.Trip);
                // Removed items use their stored SortKey, while current events get theirs from
                // SortKeyOf; both use the same format so RangeLabel can read either.
                if (remCodes.Count > 0)
                    Emit($"{remCodes.Count} trip{Plural(remCodes.Count)} removed ({RangeLabel(remCodes.Select(e => e.SortKey))})", ChangeCategory.Trip);
                if (changedTrips.Count > 0)
                    Emit($"{changedTrips.Count} trip change{Plural(changedTrips.Count)} ({RangeLabel(changedTrips.Select(SortKeyOf))})", ChangeCategory.Trip);
                if (newNonTrip.Count > 0)
                    Emit($"{newNonTrip.Count} schedule code{Plural(newNonTrip.Count)} added ({RangeLabel(newNonTrip.Select(SortKeyOf))})", ChangeCategory.Code);
                if (remNonTrip.Count > 0)
                    Emit($"{remNonTrip.Count} schedule code{Plural(remNonTrip.Count)} removed ({RangeLabel(remNonTrip.Select(e => e.SortKey))})", ChangeCategory.Code);
                if (hotelChanges.Count > 0)
                    Emit($"{hotelChanges.Count} hotel or transport change{Plural(hotelChanges.Count)} ({RangeLabel(hotelChanges.Select(SortKeyOf))})", ChangeCategory.Hotel);
            }
            else
            {
                // Per-item lines follow the same category order as the summary branch.
                foreach (var t in relettered)
                    Emit($"New trip version: {t.Code} ({t.StartLabel})", ChangeCategory.Trip);
                foreach (var t in newCodes)
                    Emit($"Added trip: {t.Code} ({t.StartLabel})", ChangeCategory.Trip);
                foreach (var t in remCodes)
                    Emit($"Removed trip: {t.Code} ({t.StartLabel})", ChangeCategory.Trip);
                foreach (var c in changedTrips)
                    Emit($"Trip changed: {c.Code} ({c.StartLabel})", ChangeCategory.Trip);
                foreach (var t in newNonTrip)
                    Emit($"Added schedule code: {t.Code} ({t.StartLabel})", ChangeCategory.Code);
                foreach (var t in remNonTrip)
                    Emit($"Removed schedule code: {t.Code} ({t.StartLabel})", ChangeCategory.Code);
                foreach (var c in hotelChanges)
                    Emit($"Hotel/transportation change: {c.Code} ({c.StartLabel})", ChangeCategory.Hotel);
            }
        }

        // A missing previous state is reported with "(none)" as the old hash.
        return new ChangeReport(true, prev?.FeedHash ?? "(none)", curFingerprint, msgs, cats, unchanged, added, removed);
    }

    internal static string Plural(int n) => n == 1 ? "" : "s";

    /// <summary>
    /// Produces the same yyyyMMddHHmm key as SaveState, with "" when the event has no start.
    /// </summary>
    internal static string SortKeyOf(CalEvent e) =>
        e.Start?.ToString("yyyyMMddHHmm", System.Globalization.CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Human date span for one notification block, from order-key timestamps (yyyyMMddHHmm): a single day formats
    /// as "Jun24", a span as "Jun24 - Jul25", with the year added for dates outside the current year. Empty input
    /// yields "". Unparseable keys are shown as they are.
    /// </summary>
    internal static string RangeLabel(IEnumerable<string> sortKeys)
    {
        // Empty keys are skipped; the fixed-width digit keys sort ordinally in time order.
        var keys = sortKeys.Where(k => !string.IsNullOrEmpty(k)).OrderBy(k => k, StringComparer.Ordinal).ToList();
        string Fmt(string k)
        {
            // No format provider is given, so the current culture is used here.
            if (!DateTime.TryParseExact(k, "yyyyMMddHHmm", null, System.Globalization.DateTimeStyles.None, out var d))
                return k;
            // Month names come from the current culture, and the year is judged against the local
            // clock.
            return d.Year == DateTime.Now.Year ? d.ToString("MMMdd") : d.ToString("MMMdd yyyy");
        }
        if (keys.Count == 0) return "";
        var first = Fmt(keys[0]);
        var last = Fmt(keys[^1]);
        // Two keys on the same day at different times format alike, so they give a single label
        // rather than a span.
        return first == last ? first : $"{first} - {last}";
    }
}
