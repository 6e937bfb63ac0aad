using System.Globalization;
using System.Text.RegularExpressions;

namespace BelsaLor;

/// <summary>
/// The "How trips are written" setting: one event per trip, one per flight, or both. A flight
/// event is cut from its trip's description, at the flight's real departure and arrival times,
/// and carries the lines that follow its flight line - the layover under the flight that lands
/// into it. Its series is the trip, so a change to any of a trip's flights is one trip change.
/// </summary>
public static class TripSplitter
{
    /// <summary>The levels Settings offers, in <see cref="TripShape"/> order; the first is the default.</summary>
    public static readonly string[] Choices = { "One per trip", "One per flight", "Both" };

    /// <summary>Marks a flight event's uid after its trip's uid.</summary>
    private const string FlightTag = "-flight-";

    /// <summary>
    /// A flight line: "Nov02 UA1234 ORD 0715 DEN 0845" - date, flight number, departure
    /// airport and local time, arrival airport and local time.
    /// </summary>
    private static readonly Regex FlightLine = new(
        @"^(?<date>[A-Z][a-z]{2}\d{2})\s+(?<number>[A-Z0-9]{2}\d{1,4})\s+(?<from>[A-Z]{3})\s+(?<out>\d{4})\s+(?<to>[A-Z]{3})\s+(?<in>\d{4})\b",
        RegexOptions.Compiled);

    /// <summary>One flight of a trip, its times in feed wall time.</summary>
    internal sealed record Flight(string Number, string From, string To, DateTime Departs, DateTime Arrives,
        string Line, List<string> After);

    /// <summary>The stored level as a <see cref="TripShape"/>; anything unknown is the default.</summary>
    public static TripShape Parse(string value)
    {
        var i = Array.IndexOf(Choices, value);
        return i < 0 ? TripShape.Trip : (TripShape)i;
    }

    /// <summary>The events in the chosen shape. Events that are no trip, and trips whose
    /// description names no flight, stay as they are.</summary>
    public static List<CalEvent> Apply(List<CalEvent> events, TripShape shape)
    {
        if (shape == TripShape.Trip) return events;
        var result = new List<CalEvent>();
        foreach (var e in events)
        {
            var flights = VelranexPlusEventModel.Instance.IsTrip(e) && !IsFlight(e) ? Flights(e) : new();
            if (flights.Count == 0 || shape == TripShape.Both) result.Add(e);
            for (int i = 0; i < flights.Count; i++)
            {
                var f = flights[i];
                result.Add(e with
                {
                    Uid = e.Uid + FlightTag + f.Number + "-" + f.Departs.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture),
                    SeriesUid = e.Uid,
                    Summary = f.Number + " " + f.From + "-" + f.To,
                    Description = string.Join("\n", f.After.Prepend(f.Line)),
                    Start = f.Departs,
                    End = f.Arrives,
                    AllDay = false,
                    // The trip's one reminder: on the trip itself, or on its first flight when
                    // the trip is not written.
                    NoReminder = e.NoReminder || shape == TripShape.Both || i > 0,
                });
            }
        }
        return result;
    }

    /// <summary>Whether an event is one flight cut from a trip.</summary>
    public static bool IsFlight(CalEvent e) => e.SeriesUid is { } trip && e.Uid.StartsWith(trip + FlightTag, StringComparison.Ordinal);

    /// <summary>The flights a trip's description names, in order, with the lines under each.</summary>
    internal static List<Flight> Flights(CalEvent trip)
    {
        var flights = new List<Flight>();
        var year = (trip.Start ?? DateTime.Today).Year;
        var previous = trip.Start ?? DateTime.MinValue;
        foreach (var raw in trip.Description.Split('\n'))
        {
            var line = raw.Trim();
            var m = FlightLine.Match(line);
            if (!m.Success)
            {
                if (flights.Count > 0 && line.Length > 0) flights[^1].After.Add(line);
                continue;
            }
            if (!DateTime.TryParseExact(m.Groups["date"].Value + year, "MMMddyyyy", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var day)) continue;
            // A trip that runs over New Year names January after December.
            if (day < previous.Date.AddDays(-1)) day = day.AddYears(1);
            var departs = Wall(day + Clock(m.Groups["out"].Value), m.Groups["from"].Value);
            var arrives = Wall(day + Clock(m.Groups["in"].Value), m.Groups["to"].Value);
            // An arrival on the next local day reads earlier than the departure.
            for (int d = 1; arrives <= departs && d <= 2; d++)
                arrives = Wall(day.AddDays(d) + Clock(m.Groups["in"].Value), m.Groups["to"].Value);
            flights.Add(new Flight(m.Groups["number"].Value, m.Groups["from"].Value, m.Groups["to"].Value,
                departs, arrives, line, new List<string>()));
            previous = departs;
        }
        return flights;
    }

    private static TimeSpan Clock(string hhmm) => new(int.Parse(hhmm[..2]), int.Parse(hhmm[2..]), 0);

    /// <summary>An airport's local time as feed wall time; an airport outside the table is taken
    /// to be in the feed's own time.</summary>
    private static DateTime Wall(DateTime local, string iata)
        => AirportZones.Zone(iata) is { } zone ? FeedClock.Convert(local, zone, FeedClock.Zone) : local;
}
