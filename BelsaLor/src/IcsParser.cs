using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BelsaLor;

/// <summary>
/// Parses the subset of RFC 5545 iCalendar that VELRANEX publishes: VEVENT blocks with
/// line folding, escaped text and TZID-qualified local times. No external deps.
/// </summary>
public static class IcsParser
{
    private static readonly Dictionary<string, string> TzMap = new()
    {
        ["America/New_York"]    = "Eastern Standard Time",
        ["America/Chicago"]     = "Central Standard Time",
        ["America/Denver"]      = "Mountain Standard Time",
        ["America/Phoenix"]     = "US Mountain Standard Time",
        ["America/Los_Angeles"] = "Pacific Standard Time",
        ["America/Anchorage"]   = "Alaskan Standard Time",
        ["Pacific/Honolulu"]    = "Hawaiian Standard Time",
        ["UTC"]                 = "UTC",
        // A feed authored against the canonical Etc/UTC zone maps to the same Windows
        // zone as plain "UTC".
        ["Etc/UTC"]             = "UTC",
    };

    /// <summary>Public entry point for other code that needs to know what an IANA zone
    /// becomes on Windows. Unmapped ids pass through: on Linux they are already IANA,
    /// and on Windows TimeZoneInfo fails loudly rather than quietly shifting an event's hour.</summary>
    internal static string WindowsZoneId(string iana) =>
        TzMap.GetValueOrDefault(iana, iana);

    /// <summary>Parse the ACTIVE window — only the events the current provider
    /// considers visible.</summary>
    public static List<CalEvent> Parse(string ics) => Parse(ics, FeedClock.Now, visibleOnly: true);

    /// <summary>Every event the feed carries, including ones that are not visible. Used where
    /// "was this reference published at all" is the question, as distinct from "should this show".</summary>
    public static List<CalEvent> ParseAll(string ics) => Parse(ics, FeedClock.Now, visibleOnly: false);

    public static List<CalEvent> Parse(string ics, DateTime now, bool visibleOnly = true)
        => ParseFeed(ics, now, visibleOnly).Events;

    /// <summary>
    /// One pass over the feed, yielding the events AND the integrity check — the
    /// check MUST see the same raw lines the events came from, and parsing twice
    /// would read the feed twice.
    /// </summary>
    public static (List<CalEvent> Events, FeedGuard.FeedCheck Check, int TotalExpanded)
        ParseFeed(string ics, DateTime now, bool visibleOnly = true)
    {
        var (raws, check) = ParseRawDetailed(ics);
        // The recurrence expander runs only when some event recurs or overrides; a plain feed
        // keeps its events as parsed.
        var all = raws.All(r => r.RRule == null && r.RecurrenceId == null && r.RDates.Count == 0)
            ? raws.Select(r => r.Event).ToList()
            : Recurrence.Expand(raws, now);
        // The total is counted before the visibility filter, so it covers hidden events as well.
        int total = all.Count;
        var visible = visibleOnly ? FeedProvider.Current.Events.Visible(all) : all;
        return (visible, check, total);
    }

    public static List<RawEvent> ParseRaw(string ics) => ParseRawDetailed(ics).Raw;

    /// <summary>Raw parse plus the integrity check — one pass, two answers.</summary>
    public static (List<RawEvent> Raw, FeedGuard.FeedCheck Check) ParseRawDetailed(string? ics)
    {
        if (string.IsNullOrEmpty(ics)) return (new List<RawEvent>(), FeedGuard.FeedCheck.None);

        // Line endings are normalised first, so the unfolding pattern only has to match a bare
        // newline.
        ics = ics.Replace("\r\n", "\n");
        // Unfold first: continuation lines begin with a space or tab.
        ics = Regex.Replace(ics, @"\n[ \t]", "");
        var raw = new List<RawEvent>();
        int dropped = 0;
        int veventCount = 0, untracedCount = 0;
        bool unexpectedNesting = false;
        var untracedUids = new List<string>();

        var lines = ics.Split('\n');
        Dictionary<string, (string Params, string Value)>? cur = null;
        var exdates = new List<(string Params, string Value)>();
        var rdates = new List<(string Params, string Value)>();
        foreach (var line in lines)
        {
            if (line == "BEGIN:VEVENT")
            {
                // A BEGIN while an event is still open is flagged, and the open event is discarded
                // without being counted as dropped.
                if (cur != null) unexpectedNesting = true;
                veventCount++;
                cur = new Dictionary<string, (string, string)>();
                exdates = new List<(string, string)>();
                rdates = new List<(string, string)>();
                continue;
            }
            if (line == "END:VEVENT")
            {
                // An event without a UID is counted separately from dropped ones because it has no
                // id to report.
                if (cur != null && !cur.ContainsKey("UID"))
                {
                    // No identity → no stable sync id. Drop rather than invent one.
                    untracedCount++;
                }
                else if (cur != null && !cur.ContainsKey("DTSTART"))
                {
                    dropped++;
                    // Present only because the UID check above passed, so the indexer cannot
                    // throw.
                    untracedUids.Add(cur["UID"].Value.Trim());
                }
                else if (cur != null)
                {
                    var ev = Build(cur);
                    if (ev.Start == null)
                    {
                        // The start line was present but unreadable (an unexpected date shape,
                        // a new zone prefix, a stray annotation). The first few are logged with
                        // the offending line, since a bad line will not go away on retry.
                        dropped++;
                        untracedUids.Add(ev.Uid);
                        if (dropped <= Logger.FirstFailuresLogged) Logger.Log(
                            "  ignoring an event whose start time could not be read " +
                            $"(uid {ev.Uid}, DTSTART '{cur.GetValueOrDefault("DTSTART").Value}').");
                    }
                    else raw.Add(new RawEvent(ev,
                        cur.TryGetValue("RRULE", out var rr) ? rr.Value?.Trim() : null,
                        DateList(exdates),
                        DateList(rdates),
                        cur.TryGetValue("RECURRENCE-ID", out var rid) ? ParseDate(rid).Value : null));
                }
                cur = null;
                continue;
            }
            if (cur == null) continue;
            var colon = line.IndexOf(':');
            // A colon at position 0 or no colon at all means there is no property name, so the
            // line is skipped.
            if (colon < 1) continue;
            var propKey = line[..colon];
            var val = line[(colon + 1)..];
            // Strip params: "DTSTART;TZID=America/Chicago" → name DTSTART, params TZID=...
            var semi = propKey.IndexOf(';');
            // Names are upper-cased and parameters are left as written.
            var name = (semi >= 0 ? propKey[..semi] : propKey).ToUpperInvariant();
            var propParams = semi >= 0 ? propKey[(semi + 1)..] : "";
            // EXDATE and RDATE may repeat, so they are gathered into lists; any other repeated
            // property keeps its last value.
            if (name == "EXDATE") exdates.Add((propParams, val));
            else if (name == "RDATE") rdates.Add((propParams, val));
            else cur[name] = (propParams, val);
        }

        // A feed truncated mid-VEVENT leaves the last event dangling. We do NOT emit a
        // VEVENT that never closed: a half-read event has an unknowable end time, and every
        // layer below assumes events are either complete or absent. The check reports it instead.
        if (cur != null) unexpectedNesting = true;

        if (dropped > Logger.FirstFailuresLogged) Logger.Log($"  ...and {dropped - Logger.FirstFailuresLogged} more events whose start times could not be read.");

        // Lets the check tell a truncated download apart from a complete feed.
        bool endsClosed = ics.TrimEnd().EndsWith("END:VCALENDAR", StringComparison.Ordinal);

        return (raw, new FeedGuard.FeedCheck(veventCount, raw.Count, dropped, untracedCount, endsClosed, unexpectedNesting, untracedUids));
    }

    /// <summary>A date LIST (RDATE/EXDATE) as directives, expanded at each directive's own
    /// VALUE/TZID. Entries that do not parse are ignored.</summary>
    private static List<DateTime> DateList(List<(string Params, string Value)> lines)
    {
        var dt = new List<DateTime>();
        foreach (var (p, v) in lines)
            foreach (var each in (v ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var one = each.Trim();
                // A VALUE=PERIOD entry is "start/end" or "start/duration" — only the start
                // matters for an exclusion point, so cut at the slash.
                int slash = one.IndexOf('/');
                // A slash at index 0 leaves the entry whole, and it then fails to parse and is
                // ignored.
                if (slash > 0) one = one[..slash];
                if (ParseDate((p, one)).Value is DateTime d) dt.Add(d);
            }
        return dt;
    }

    private static CalEvent Build(Dictionary<string, (string Params, string Value)> p)
    {
        var (start, allDay) = ParseDate(p.GetValueOrDefault("DTSTART"));
        bool hasEnd = p.ContainsKey("DTEND");
        // An absent DTEND parses to a null end; hasEnd keeps its absence distinguishable from an
        // unreadable value.
        DateTime? end = ParseDate(p.GetValueOrDefault("DTEND")).Value;

        // Provider conventions for an event with no declared duration. Each provider's
        // rule lives with its parser, so processing one provider's data through another's
        // rule would shift or empty every such event.
        if (!allDay)
            (allDay, end) = FeedProvider.Current.Events.ImpliedAllDay(
                start, end, hasEnd, !string.IsNullOrEmpty(p.GetValueOrDefault("DTSTART").Params));

        return new CalEvent
        {
            Uid      = p.GetValueOrDefault("UID").Value ?? "",
            Summary  = Unescape(p.GetValueOrDefault("SUMMARY").Value),
            Location = "",   // VELRANEX leaves LOCATION empty; venue lives in the description.
            Description = Unescape(p.GetValueOrDefault("DESCRIPTION").Value),
            Start    = start,   // null when the start line was unreadable — ParseRaw drops it
            End      = end,
            AllDay   = allDay,
        };
    }

    /// <summary>
    /// RFC 5545 text escapes. Single-pass on purpose: Unescape("\\n") must stay a
    /// literal backslash + n, not collapse via a second replace into a newline.
    /// </summary>
    internal static string Unescape(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Fast path: with no backslash there is nothing to unescape.
        if (s.IndexOf('\\') < 0) return s;
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // A trailing lone backslash, or an unknown escape, is copied through unchanged.
            if (c == '\\' && i + 1 < s.Length)
            {
                char n = s[i + 1];
                switch (n)
                {
                    case 'N': case 'n': sb.Append('\n'); i++; continue;
                    case ',': sb.Append(','); i++; continue;
                    case ';': sb.Append(';'); i++; continue;
                    case '\\': sb.Append('\\'); i++; continue;
                }
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    private static (DateTime? Value, bool AllDay) ParseDate((string Params, string Value) f)
    {
        // A malformed date comes back NULL, and the caller drops the event. This must NOT
        // throw (one unexpected shape would cost the whole feed), and it may not invent a time:
        // an event that starts at an hour nobody asked for is far worse than one that is missing.
        var v = f.Value?.Trim();
        if (string.IsNullOrEmpty(v)) return (null, false);

        // Exactly eight digits means an all-day date, e.g. "20250504".
        if (Regex.IsMatch(v, @"^\d{8}$"))
        {
            // Date-only is a floating calendar date: no time zone exists, so it must NOT
            // be anchored to any local or source zone.
            if (!DateTime.TryParseExact(v, "yyyyMMdd", CultureInfo.InvariantCulture,
                                        DateTimeStyles.None, out var d)) return (null, false);
            return (d, true);
        }
        if (Regex.IsMatch(v, @"^\d{8}T\d{6}Z$"))
        {
            if (!DateTime.TryParseExact(v, "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture,
                                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var du))
                return (null, false);
            // A UTC time is turned into feed wall-clock time, so every timed value leaves here in
            // the same frame.
            return (FeedClock.ToWall(du), false);
        }
        if (Regex.IsMatch(v, @"^\d{8}T\d{6}$"))
        {
            if (!DateTime.TryParseExact(v, "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture,
                                        DateTimeStyles.None, out var d)) return (null, false);
            // TZID="America/New_York" — some feeds quote the value.
            var tzid = Regex.Match(f.Params ?? "", @"TZID=([^;:]+)");
            if (tzid.Success)
            {
                var iana = tzid.Groups[1].Value.Trim('"');
                var windowsId = TzMap.GetValueOrDefault(iana, iana);
                try
                {
                    var tz = TimeZoneInfo.FindSystemTimeZoneById(windowsId);
                    // The resolved zone is recorded as the feed's zone; the digits themselves are
                    // returned unconverted, already in that wall time.
                    FeedClock.Set(windowsId, tz);
                    return (d, false);
                }
                catch { /* unknown zone: FALL THROUGH to floating below */ }
            }
            // No TZID (a feed may write times floating in the VCALENDAR's own zone) OR a zone
            // Windows cannot resolve: treat the digits as already being feed local time — which
            // is what a floating time means. It never throws.
            return (d, false);
        }
        // Any other shape, such as a time without seconds, yields null so the event is dropped.
        return (null, false);
    }
}
