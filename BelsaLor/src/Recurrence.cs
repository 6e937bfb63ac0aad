using System.Globalization;
using System.Text.RegularExpressions;

namespace BelsaLor;

/// <summary>
/// The subset of an RFC 5545 event that says "I repeat" - an RRULE, the occasions
/// struck through by EXDATE, the extra occasions added by RDATE, and single
/// occurrences edited on their own (RECURRENCE-ID).
///
/// Each occurrence is expanded into its own CalEvent here, and the ordinary
/// diffing / dedup / "already on the calendar" machinery takes it from there
/// unchanged - it compares whole CalEvent records.
/// </summary>
public static class Recurrence
{
    /// <summary>How far ahead to expand. A year of a weekly meeting is 52 rows.</summary>
    public const int MonthsAhead = 12;

    /// <summary>How many unreadable rules are logged one by one before the rest
    /// are summed up in a single line.</summary>
    public const int UnreadableRulesLogged = 3;

    /// <summary>The expansion window: a week back, so an occasion that began shortly
    /// before today is still seen, up to <see cref="MonthsAhead"/> ahead.</summary>
    public static (DateTime Start, DateTime End) Window(DateTime now)
        => (now.Date.AddDays(-AppConfig.KeepPastDays), now.Date.AddMonths(MonthsAhead));

    /// <summary>The id for one occurrence of a series. Stable across syncs and
    /// distinct per occurrence.</summary>
    public static string InstanceUid(string seriesUid, DateTime occurrence, bool allDay)
        => seriesUid + "#" + occurrence.ToString(allDay ? "yyyyMMdd" : "yyyyMMdd'T'HHmmss",
                                                 CultureInfo.InvariantCulture);

    /// <summary>
    /// Turn every master event with a rule into its individual occasions. Standalone
    /// events pass through untouched. Returns the calendar's events as the diff wants
    /// them: one per occasion inside the window.
    /// </summary>
    public static List<CalEvent> Expand(IReadOnlyList<RawEvent> raws, DateTime now)
    {
        var (winStart, winEnd) = Window(now);
        var result = new List<CalEvent>();
        int unreadable = 0;

        // Index the occurrences the editor already exported, per series.
        var overrides = raws.Where(r => r.RecurrenceId.HasValue)
            .GroupBy(r => r.Event.Uid)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        var masterSeen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var raw in raws)
        {
            // Overrides are handled with their series below, or on their own if the master is
            // absent.
            if (raw.RecurrenceId != null) continue; // accounted for per series

            if (string.IsNullOrEmpty(raw.RRule) && raw.RDates.Count == 0)
            {
                result.Add(raw.Event); // a plain event - the common case
                continue;
            }
            // Recorded even when the rule cannot be read, so that series' overrides are not also
            // emitted as orphans.
            masterSeen.Add(raw.Event.Uid);

            // A series with RDATEs but no RRULE expands from a single-occasion rule plus its
            // RDATEs.
            var rule = raw.RRule is null ? Rule.None : Rule.Parse(raw.RRule);
            if (rule is null)
            {
                unreadable++;
                if (unreadable <= UnreadableRulesLogged)
                    Logger.Log($"  a repeating event's rule could not be read ({raw.RRule}) - " +
                               $"'{raw.Event.Summary}' is kept as a single event on its first date.");
                // The master is added as it stands, with no instance id or SeriesUid.
                result.Add(raw.Event); // still there, just not repeating - never lose it
                continue;
            }

            result.AddRange(ExpandSeries(raw, rule, winStart, winEnd,
                                         overrides.GetValueOrDefault(raw.Event.Uid)));
        }

        // Edited occurrences whose master is not in the feed are still real events:
        // keep each one inside the window under its series' instance id.
        foreach (var (series, occs) in overrides)
        {
            if (masterSeen.Contains(series)) continue;
            foreach (var raw in occs)
            {
                // Orphan overrides without a start are dropped.
                if (raw.Event.Start is not { } s || s < winStart || s >= winEnd) continue;
                // Keyed on the RECURRENCE-ID, as in ExpandSeries, so the id matches the one the
                // override would get if the master later appeared.
                result.Add(Instance(raw.Event, series, raw.RecurrenceId!.Value, raw.Event.AllDay));
            }
        }

        if (unreadable > UnreadableRulesLogged)
            Logger.Log($"  ...and {unreadable - UnreadableRulesLogged} more repeating events " +
                       "whose rules could not be read.");
        return result;
    }

    private static List<CalEvent> ExpandSeries(RawEvent master, Rule rule,
        DateTime winStart, DateTime winEnd, List<RawEvent>? overrides)
    {
        var e = master.Event;
        // Only events with an RRULE or RDATEs get here. The start is assumed present.
        var dtstart = e.Start!.Value;
        // With no end the occasions also have no end. Otherwise each occasion keeps the master's
        // length.
        TimeSpan? duration = e.End is { } end ? end - dtstart : null;

        // EXDATE removes an occasion at the series' own time. A timed exception is
        // matched to the minute, an all-day one to the date.
        SortedSet<DateTime> Generate()
        {
            var occ = new SortedSet<DateTime>();
            // Generation runs from dtstart rather than winStart so that COUNT is counted from the
            // real first occasion, even when it falls before the window.
            foreach (var d in Occurrences(rule, dtstart, winEnd)) occ.Add(d);
            // RDATEs on an all-day series are truncated to their date so that they compare equal
            // to generated all-day occasions in the set.
            foreach (var d in master.RDates) occ.Add(e.AllDay ? d.Date : d); // RDATE adds, EXDATE subtracts
            foreach (var x in master.ExDates)
                occ.RemoveWhere(o => e.AllDay ? o.Date == x.Date : SameMinute(o, x));
            return occ;
        }
        var occurrences = Generate();

        // Occurrences edited on their own, keyed by the occasion they replace
        // (by date for an all-day series).
        var byDate = new Dictionary<DateTime, RawEvent>();
        if (overrides != null)
            foreach (var o2 in overrides)
            {
                // For an all-day series the RECURRENCE-ID is reduced to its date so it matches the
                // midnight occasions. A later override for the same occasion replaces an earlier
                // one.
                DateTime d = e.AllDay ? o2.RecurrenceId!.Value.Date : o2.RecurrenceId!.Value;
                byDate[d] = o2;
            }

        var list = new List<CalEvent>();
        var emitted = new HashSet<DateTime>();
        foreach (var occ in occurrences)
        {
            // An override replaces the generated occasion whether or not it was moved. Its id
            // stays keyed on the original occasion, so it remains stable across syncs.
            if (byDate.TryGetValue(occ, out var ov))
            {
                // Marked emitted even when the moved override falls outside the window, so the
                // leftover loop below does not add it again.
                emitted.Add(occ);
                // An override moved out of the window is dropped.
                if (ov.Event.Start is { } s && s >= winStart && s < winEnd)
                    list.Add(Instance(ov.Event, e.Uid, occ, ov.Event.AllDay));
                continue;
            }
            // Occasions before winStart are still generated so that COUNT and overrides line up,
            // but they are not emitted.
            if (occ < winStart || occ >= winEnd) continue;
            list.Add(e with
            {
                Uid = InstanceUid(e.Uid, occ, e.AllDay),
                SeriesUid = e.Uid,
                Start = occ,
                End = duration is { } d2 ? occ + d2 : null,
            });
        }

        // Overrides whose RECURRENCE-ID matches no generated occasion are still real
        // events; keep those that fall inside the window.
        foreach (var (d, ov) in byDate)
        {
            if (emitted.Contains(d)) continue;
            if (ov.Event.Start is not { } s || s < winStart || s >= winEnd) continue;
            list.Add(Instance(ov.Event, e.Uid, d, ov.Event.AllDay));
        }
        return list;
    }

    private static CalEvent Instance(CalEvent overrideEvent, string seriesUid, DateTime occurrence, bool allDay)
        => overrideEvent with { Uid = InstanceUid(seriesUid, occurrence, allDay), SeriesUid = seriesUid };

    private static bool SameMinute(DateTime a, DateTime b)
        => a.Year == b.Year && a.Month == b.Month && a.Day == b.Day
           && a.Hour == b.Hour && a.Minute == b.Minute;

    /// <summary>The series' own occasions from its start up to limit (or UNTIL, if
    /// earlier), in date order, the start itself first. Generated a period at a
    /// time; COUNT counts the start, so the Nth occasion is the Nth in date order
    /// wherever the rule scatters them.</summary>
    public static IEnumerable<DateTime> Occurrences(Rule rule, DateTime start, DateTime limit)
    {
        if (rule.Freq == "NONE")
        {
            yield return start; // EXDATE filtering applies the same as any occasion
            yield break;
        }
        int emitted = 0;
        var seen = new HashSet<DateTime>();
        // The wall is the earlier of UNTIL and the limit. An all-day UNTIL has already been pushed
        // to the last tick of its day.
        DateTime wall = rule.Until is { } u && u < limit ? u : limit;

        // The first occasion is the event itself.
        yield return start;
        seen.Add(start);
        // With COUNT=1 the series is only its start.
        if (rule.Count is { } c0 && ++emitted >= c0) yield break;

        // That is 400 consecutive periods with no new occasion, for example 400 days under DAILY.
        const int EmptyRunLimit = 400; // safety valve against a rule that matches nothing
        int emptyRun = 0;
        for (int period = 0; ; period++)
        {
            // A pathological rule (DAILY;BYMONTH=2;BYMONTHDAY=30) matches nothing
            // in any period, so COUNT never trips; the run of empty periods ends it.
            if (emptyRun > EmptyRunLimit) yield break;

            var candidates = rule.Freq switch
            {
                "DAILY"   => Daily(rule, start, period),
                "WEEKLY"  => Weekly(rule, start, period),
                "MONTHLY" => Monthly(rule, start, period),
                _         => Yearly(rule, start, period),
            };
            bool any = false;
            foreach (var occ in candidates.OrderBy(d => d))
            {
                // Candidates on or before the series start are skipped because the start itself
                // was already yielded first. For example, BYDAY in the start's own week can
                // produce earlier weekdays.
                if (occ <= start) continue;
                // Candidates are sorted, so the first one past the wall means every later one is
                // past it too.
                if (occ > wall) yield break;
                // Candidates from different BYDAY or BYMONTHDAY entries can land on the same date,
                // and each date counts once towards COUNT.
                if (!seen.Add(occ)) continue;
                any = true;
                yield return occ;
                // COUNT includes the start, so with COUNT=3 the start plus two later occasions are
                // yielded.
                if (rule.Count is { } count && ++emitted >= count) yield break;
            }
            emptyRun = any ? 0 : emptyRun + 1;

            // Past the end by more than a whole period: nothing later can match.
            var periodStart = rule.Freq switch
            {
                "DAILY"   => start.AddDays((double)period * rule.Interval),
                "WEEKLY"  => start.AddDays(7.0 * period * rule.Interval),
                "MONTHLY" => start.AddMonths(period * rule.Interval),
                _         => start.AddYears(period * rule.Interval),
            };
            // Stops once the current period begins more than a whole period past the wall, so a
            // rule whose candidates all fall before the start cannot loop forever. The margin is
            // 366 days for YEARLY and 31 otherwise.
            if (periodStart > wall.AddDays(rule.Freq == "YEARLY" ? 366 : 31)) yield break;
        }
    }

    /// <summary>Is an occasion allowed by BYMONTH? BYMONTH limits the expansion
    /// (RFC 5545 §3.3.10).</summary>
    private static bool MonthOk(Rule r, DateTime d)
        => r.ByMonth.Count == 0 || r.ByMonth.Contains(d.Month);

    private static IEnumerable<DateTime> Daily(Rule r, DateTime start, int period)
    {
        // Each DAILY period yields at most one date. BY* parts only filter it.
        var d = start.AddDays(period * r.Interval);
        if (!MonthOk(r, d)) yield break;
        if (r.ByMonthDay.Count > 0 && !MonthDayOk(r, d)) yield break;
        if (r.ByDay.Count > 0 && !r.ByDay.Any(b => b.Day == d.DayOfWeek)) yield break;
        yield return d;
    }

    private static IEnumerable<DateTime> Weekly(Rule r, DateTime start, int period)
    {
        // Week containing the start, with day offsets relative to WKST.
        int shift = ((int)start.DayOfWeek - (int)r.WeekStart + 7) % 7;
        var weekStart = start.AddDays(-shift).AddDays(7 * period * r.Interval);
        foreach (var dow in r.ByDay.Count > 0 ? r.ByDay.Select(b => b.Day).Distinct() : new[] { start.DayOfWeek })
        {
            // Offset of the weekday within the WKST-based week. With WKST=SU, Monday is offset 1.
            int o = ((int)dow - (int)r.WeekStart + 7) % 7;
            var d = weekStart.AddDays(o);
            if (MonthOk(r, d)) yield return d;
        }
    }

    private static IEnumerable<DateTime> Monthly(Rule r, DateTime start, int period)
    {
        // Built from day 1 so AddMonths cannot clamp. Starting from the 31st would otherwise drift
        // to the 28th or 30th.
        var first = new DateTime(start.Year, start.Month, 1, start.Hour, start.Minute, start.Second)
                        .AddMonths(period * r.Interval);
        if (!MonthOk(r, first)) yield break;
        int dim = DateTime.DaysInMonth(first.Year, first.Month);

        if (r.ByMonthDay.Count > 0)
        {
            foreach (var md in r.ByMonthDay)
            {
                // Negative days count back from the month's end. In a 30-day month, -1 gives day
                // 30 and -2 gives day 29.
                int day = md > 0 ? md : dim + 1 + md; // -1 = last day
                // Days this month lacks, such as the 31st in April, are skipped rather than rolled
                // into the next month. A BYDAY beside it keeps only the days that fall on it.
                if (day is >= 1 and <= 31 && day <= dim && WeekdayOk(r, first, dim, first.AddDays(day - 1)))
                    yield return first.AddDays(day - 1);
            }
            yield break;
        }
        if (r.ByDay.Count > 0) // nth weekday of the month
        {
            foreach (var (ordinal, dow) in r.ByDay)
                foreach (var d in NthWeekdays(first, dim, ordinal, dow))
                    yield return d;
            yield break;
        }
        // Months shorter than the start's day yield nothing. A series starting on the 31st skips
        // 30-day months.
        if (start.Day <= dim) yield return first.AddDays(start.Day - 1); // monthly from start's date
    }

    private static IEnumerable<DateTime> Yearly(Rule r, DateTime start, int period)
    {
        int year = start.Year + period * r.Interval;
        // A weekday part with no month or day part searches the whole year, and its ordinal
        // counts within the year (20MO is the year's 20th Monday).
        if (r.ByDay.Count > 0 && r.ByMonth.Count == 0 && r.ByMonthDay.Count == 0)
        {
            var jan1 = new DateTime(year, 1, 1, start.Hour, start.Minute, start.Second);
            foreach (var (ordinal, dow) in r.ByDay)
                foreach (var d in NthWeekdays(jan1, DateTime.IsLeapYear(year) ? 366 : 365, ordinal, dow))
                    yield return d;
            yield break;
        }
        var months = r.ByMonth.Count > 0 ? r.ByMonth : new[] { start.Month };
        foreach (var m in months)
        {
            // Each listed month gets its own first day, and the time of day is kept from the
            // start.
            var first = new DateTime(year, m, 1, start.Hour, start.Minute, start.Second);
            int dim = DateTime.DaysInMonth(year, m);
            if (r.ByMonthDay.Count > 0)
            {
                foreach (var md in r.ByMonthDay)
                {
                    int day = md > 0 ? md : dim + 1 + md;
                    if (day is >= 1 and <= 31 && day <= dim && WeekdayOk(r, first, dim, first.AddDays(day - 1)))
                        yield return first.AddDays(day - 1);
                }
            }
            else if (r.ByDay.Count > 0)
            {
                foreach (var (ordinal, dow) in r.ByDay)
                    foreach (var d in NthWeekdays(first, dim, ordinal, dow))
                        yield return d;
            }
            else if (start.Day <= dim)
                yield return first.AddDays(start.Day - 1);
        }
    }

    private static bool MonthDayOk(Rule r, DateTime d)
    {
        int dim = DateTime.DaysInMonth(d.Year, d.Month);
        return r.ByMonthDay.Any(md => (md > 0 ? md : dim + 1 + md) == d.Day);
    }

    /// <summary>Is a BYMONTHDAY day allowed by BYDAY? Beside BYMONTHDAY, BYDAY limits
    /// (RFC 5545 §3.3.10): the day must be one the BYDAY entries pick in its month.</summary>
    private static bool WeekdayOk(Rule r, DateTime first, int dim, DateTime d)
        => r.ByDay.Count == 0 || r.ByDay.Any(b => NthWeekdays(first, dim, b.Position, b.Day).Contains(d));

    private static IEnumerable<DateTime> NthWeekdays(DateTime first, int dim, int ordinal, DayOfWeek dow)
    {
        var hits = new List<DateTime>();
        for (int d = 0; d < dim; d++)
        {
            var day = first.AddDays(d);
            if (day.DayOfWeek == dow) hits.Add(day);
        }
        // An ordinal of 0 means every such weekday in the month.
        if (ordinal == 0) { foreach (var h in hits) yield return h; yield break; }
        if (ordinal > 0 && ordinal <= hits.Count) yield return hits[ordinal - 1];
        // Negative ordinals count from the end, so -1 is the last such weekday.
        if (ordinal < 0 && -ordinal <= hits.Count) yield return hits[hits.Count + ordinal];
    }

    /// <summary>
    /// One parsed RRULE.
    /// </summary>
    public sealed record Rule(string Freq, int Interval, int? Count, DateTime? Until,
        IReadOnlyList<(int Position, DayOfWeek Day)> ByDay, IReadOnlyList<int> ByMonthDay,
        IReadOnlyList<int> ByMonth, DayOfWeek WeekStart)
    {
        /// <summary>The stand-in for a series with RDATEs but no RRULE: one occasion,
        /// at the event's own start.</summary>
        public static readonly Rule None = new("NONE", 1, 1, null, [], [], [], DayOfWeek.Monday);

        /// <summary>Every property this understands (RFC 5545 §3.3.10). A rule
        /// carrying anything else is refused outright rather than half-applied -
        /// silently dropping BYSETPOS, say, would expand the recurrence to the
        /// wrong occasions.</summary>
        private static readonly HashSet<string> Known = new(StringComparer.OrdinalIgnoreCase)
            { "FREQ", "INTERVAL", "COUNT", "UNTIL", "BYDAY", "BYMONTHDAY", "BYMONTH", "WKST" };

        private static readonly Dictionary<string, DayOfWeek> Days = new(StringComparer.OrdinalIgnoreCase)
        {
            ["MO"] = DayOfWeek.Monday, ["TU"] = DayOfWeek.Tuesday, ["WE"] = DayOfWeek.Wednesday,
            ["TH"] = DayOfWeek.Thursday, ["FR"] = DayOfWeek.Friday, ["SA"] = DayOfWeek.Saturday,
            ["SU"] = DayOfWeek.Sunday,
        };

        public static Rule? Parse(string text)
        {
            var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var chunk in text.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = chunk.IndexOf('=');
                // A chunk with no '=' or an empty name makes the whole rule unreadable.
                if (eq < 1) return null;
                // A repeated property keeps its last value.
                parts[chunk[..eq].Trim()] = chunk[(eq + 1)..].Trim();
            }

            // Unknown, not merely invalid: an unrecognised property means a rule we
            // cannot answer for, and answering partially yields a wrong calendar.
            if (parts.Keys.Any(k => !Known.Contains(k))) return null;
            if (!parts.TryGetValue("FREQ", out var freq)) return null;
            freq = freq.ToUpperInvariant();
            if (freq is not ("DAILY" or "WEEKLY" or "MONTHLY" or "YEARLY")) return null;

            int interval = 1;
            if (parts.TryGetValue("INTERVAL", out var ivs))
            {
                // Also rejects INTERVAL=0, which would make the period generators never advance.
                if (!int.TryParse(ivs, out interval) || interval < 1) return null;
            }
            int? count = null;
            if (parts.TryGetValue("COUNT", out var cs))
            {
                if (!int.TryParse(cs, out int c) || c < 1) return null;
                count = c;
            }
            DateTime? until = null;
            if (parts.TryGetValue("UNTIL", out var us))
            {
                until = ParseUntil(us);
                if (until is null) return null;
            }

            var byDay = new List<(int Position, DayOfWeek Day)>();
            if (parts.TryGetValue("BYDAY", out var bds))
            {
                foreach (var p in bds.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    var m = Regex.Match(p.Trim(), @"^([+-]?\d{1,2})?([A-Za-z]{2})$");
                    if (!m.Success || !Days.TryGetValue(m.Groups[2].Value, out var d)) return null;
                    int ord = m.Groups[1].Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
                    // An ordinal beyond 53 names no week: refuse the rule.
                    if (ord is < -53 or > 53) return null;
                    byDay.Add((ord, d));
                }
            }
            var byMonthDay = new List<int>();
            if (parts.TryGetValue("BYMONTHDAY", out var bmd))
                foreach (var p in bmd.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    // Zero names no day, and more than 31 in either direction fits no month.
                    if (!int.TryParse(p, out int v) || v == 0 || v is < -31 or > 31) return null;
                    byMonthDay.Add(v);
                }
            var byMonth = new List<int>();
            // A month outside 1-12 isn't a month.
            if (parts.TryGetValue("BYMONTH", out var bm))
                foreach (var p in bm.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!int.TryParse(p, out int v) || v is < 1 or > 12) return null;
                    byMonth.Add(v);
                }
            var wkst = DayOfWeek.Monday;
            // WKST defaults to Monday, as RFC 5545 specifies.
            if (parts.TryGetValue("WKST", out var ws) && !Days.TryGetValue(ws, out wkst)) return null;

            // BYDAY with an ordinal is meaningful for MONTHLY/YEARLY; elsewhere the
            // rule is refused.
            if (byDay.Any(b => b.Position != 0) && freq is "DAILY" or "WEEKLY") return null;

            return new Rule(freq, interval, count, until, byDay, byMonthDay, byMonth, wkst);
        }

        private static DateTime? ParseUntil(string v)
        {
            if (Regex.IsMatch(v, @"^\d{8}$"))
            {
                if (!DateTime.TryParseExact(v, "yyyyMMdd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var d)) return null;
                // For example, UNTIL=20250110 becomes 10 January at 23:59:59.9999999.
                return d.AddDays(1).AddTicks(-1); // an all-day UNTIL includes that day
            }
            if (Regex.IsMatch(v, @"^\d{8}T\d{6}Z$"))
            {
                if (!DateTime.TryParseExact(v, "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var u)) return null;
                // A UTC UNTIL is converted to the feed's wall-clock time so it compares with the
                // floating start times.
                return FeedClock.ToWall(u);
            }
            if (Regex.IsMatch(v, @"^\d{8}T\d{6}$"))
            {
                // A floating UNTIL is taken as wall-clock time unchanged.
                return DateTime.TryParseExact(v, "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var l) ? l : null;
            }
            return null;
        }
    }
}
