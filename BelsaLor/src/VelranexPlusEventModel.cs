/*
 * Supplies one feed's rules. Trips are recognised and labelled from the event id, dates are hinted
 * from an eight-digit id segment, and all-day status is inferred from the start and end.
 * Formatting goes to TripFormatter and change analysis to ChangeDetector. The static TripsOnly and
 * Shape, set by DisplaySignature.ApplyReading, steer Visible and ReadingSignature.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace BelsaLor;

/// <summary>The event model for the VELRANEX Plus feed.</summary>
public sealed class VelranexPlusEventModel : EventModel
{
    public static readonly VelranexPlusEventModel Instance = new VelranexPlusEventModel();

    /// <summary>
    /// Captures the id segment after 'U' plus digits that holds at least one capital letter and is
    /// followed by eight digits; Label returns that segment.
    /// </summary>
    static readonly Regex TripUid = new Regex("^U\\d+-([A-Z0-9]*[A-Z][A-Z0-9]*)-\\d{8}", RegexOptions.Compiled);
    static readonly Regex UidDate = new Regex("-(\\d{8})(?:-|$)", RegexOptions.Compiled);

    VelranexPlusEventModel() { }

    public static bool TripsOnly { get; set; }

    public static TripShape Shape { get; set; } = TripShape.Trip;

    /// <summary>
    /// Ids containing CalendarReserve or CalendarAbsences never count as trips, even when they
    /// match the pattern.
    /// </summary>
    public override bool IsTrip(CalEvent e) =>
        TripUid.IsMatch(e.Uid) && !e.Uid.Contains("CalendarReserve") && !e.Uid.Contains("CalendarAbsences");

    public override List<CalEvent> Visible(List<CalEvent> events) =>
        TripSplitter.Apply(TripsOnly ? events.Where(IsTrip).ToList() : events, Shape);

    /// <summary>
    /// Empty when TripsOnly is off and Shape has its zero value.
    /// </summary>
    public override string ReadingSignature =>
        (TripsOnly ? "trips-only" : "") + (Shape == default ? "" : "|" + Shape.ToString().ToLowerInvariant());

    public override string Label(CalEvent e)
    {
        var match = TripUid.Match(e.Uid);
        if (match.Success)
            return match.Groups[1].Value;
        // Non-trip events fall back to the first space-separated word of the summary, or to empty.
        var words = e.Summary.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Length == 0 ? "" : words[0];
    }

    public override string ChangeSignature(CalEvent e)
    {
        if (string.IsNullOrEmpty(e.Description))
            return "";
        // Joins each Hotel, Pickup, Address or Transportation line of the description, so edits
        // elsewhere in the text leave the signature unchanged.
        var matches = Regex.Matches(e.Description, "(?:Hotel|Pickup|Address|Transportation):[^\\n]*");
        return string.Join(" | ", matches.Select(m => m.Value.Trim()));
    }

    public override DateTime? DateHint(string uid)
    {
        var match = UidDate.Match(uid);
        if (!match.Success
            || !DateTime.TryParseExact(match.Groups[1].Value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return null;
        return date;
    }

    public override (bool AllDay, DateTime? End) ImpliedAllDay(DateTime? start, DateTime? end, bool hasEnd, bool startHasParams)
    {
        // Example: a midnight start with no end and no start parameters becomes all-day, ending
        // the next midnight. A start and end on the same date at least 23 hours apart, such as
        // 00:00 to 23:30, is all-day with its end kept.
        if (!hasEnd && start is { } s && s.Hour == 0 && s.Minute == 0 && s.Second == 0 && !startHasParams)
            return (true, s.Date.AddDays(1));
        if (start is { } from && end is { } to && from.Date == to.Date && (to - from).TotalHours >= 23)
            return (true, end);
        return (false, end);
    }

    public override string Title(CalEvent e) => TripFormatter.Title(e);

    public override string Body(CalEvent e) => TripFormatter.Body(e);

    public override bool ShowsAsAllDay(CalEvent e) => TripFormatter.ShowsAsAllDay(e);

    public override bool ForcedAllDay(CalEvent e) => TripFormatter.ForcedAllDay(e);

    public override string DisplaySignature => TripFormatter.Signature;

    public override ChangeReport Analyze(IReadOnlyList<CalEvent> current, SyncState prev, int bulkThreshold) =>
        ChangeDetector.Analyze(current, prev, bulkThreshold);
}
