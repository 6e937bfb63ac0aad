using System.Globalization;

namespace BelsaLor;

/// <summary>
/// How a VELRANEX+ event is written into a calendar: its title, its details under the "Trip
/// details" preset, and whether it shows as a banner across the day. DisplaySignature sets
/// <see cref="Preset"/> and <see cref="CodesAllDay"/> from the settings before each pass.
/// </summary>
public static class TripFormatter
{
    /// <summary>How much detail a trip's event carries.</summary>
    public static DescriptionPreset Preset { get; set; } = DescriptionPreset.Full;

    /// <summary>Whether timed schedule codes (a reserve period) show as all-day banners.</summary>
    public static bool CodesAllDay { get; set; }

    /// <summary>Changes whenever what this class writes would change, so every event is
    /// rewritten once after a change of preset or of the all-day switch.</summary>
    public static string Signature => $"{Preset}|{(CodesAllDay ? "codes-all-day" : "codes-timed")}|t1";

    public static string Title(CalEvent e) => Title(e, Preset);

    public static string Body(CalEvent e) => Body(e, Preset);

    /// <summary>A banner across the day: what the feed sent as all-day, and timed codes while
    /// <see cref="CodesAllDay"/> is on.</summary>
    public static bool ShowsAsAllDay(CalEvent e) => e.AllDay || ForcedAllDay(e);

    /// <summary>A timed schedule code shown as all-day. Trips and their flights never are.</summary>
    public static bool ForcedAllDay(CalEvent e)
        => CodesAllDay && !e.AllDay && !VelranexPlusEventModel.Instance.IsTrip(e) && !TripSplitter.IsFlight(e);

    /// <summary>An example trip as the preset writes it, for Settings.</summary>
    public static string Preview(DescriptionPreset preset)
    {
        var start = new DateTime(DateTime.Today.Year, 11, 2, 6, 15, 0);
        var example = new CalEvent
        {
            Uid = $"U1-W1234-{start:yyyyMMdd}",
            Summary = "W1234 Trip",
            Start = start,
            End = start.AddDays(1).AddHours(1),
            Description = "Report: 06:15\nNov02 UA1234 ORD 0715 DEN 0845\nLayover: DEN 18h20\n" +
                          "Hotel: Airport Hotel, 303-555-0100\nPickup: 02:10 Transportation: Hotel shuttle\n" +
                          "Nov03 UA567 DEN 0305 ORD 0640\nRelease: 07:10",
        };
        return Title(example, preset) + "\n\n" + Body(example, preset);
    }

    private static string Title(CalEvent e, DescriptionPreset preset)
    {
        if (preset == DescriptionPreset.Raw || TripSplitter.IsFlight(e) || !VelranexPlusEventModel.Instance.IsTrip(e))
            return e.Summary.Trim();
        var code = VelranexPlusEventModel.Instance.Label(e);
        var flights = TripSplitter.Flights(e);
        // The route: each departure, then the last arrival - "W1234 ORD-DEN-ORD".
        return flights.Count == 0 ? code
            : code + " " + string.Join("-", flights.Select(f => f.From).Append(flights[^1].To));
    }

    private static string Body(CalEvent e, DescriptionPreset preset)
    {
        if (preset == DescriptionPreset.Raw) return e.Description;
        var lines = e.Description.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        if (!VelranexPlusEventModel.Instance.IsTrip(e))
        {
            // A code moved to the top of the day keeps its real times in its details.
            if (ForcedAllDay(e) && e.Start is { } from)
                lines.Insert(0, from.ToString("HH:mm", CultureInfo.InvariantCulture) +
                                (e.End is { } to ? " - " + to.ToString("HH:mm", CultureInfo.InvariantCulture) : ""));
            return string.Join("\n", lines);
        }

        var flights = TripSplitter.Flights(e);
        var body = new List<string>();
        // Lines before the first flight (report time) belong to the trip.
        if (preset == DescriptionPreset.Full && flights.Count > 0)
            body.AddRange(lines.TakeWhile(l => l != flights[0].Line));
        foreach (var f in flights)
        {
            body.Add(FlightText(f));
            body.AddRange(preset switch
            {
                DescriptionPreset.Full => f.After,
                DescriptionPreset.Compact => f.After.Where(l => l.StartsWith("Hotel:", StringComparison.Ordinal)),
                _ => Enumerable.Empty<string>(),
            });
        }
        // A trip whose description names no flight is written as the feed sent it.
        return flights.Count == 0 ? string.Join("\n", lines) : string.Join("\n", body);
    }

    /// <summary>"Mon Nov02  UA1234  ORD 07:15 - DEN 08:45", in feed time.</summary>
    private static string FlightText(TripSplitter.Flight f)
        => string.Create(CultureInfo.InvariantCulture,
            $"{f.Departs:ddd MMMdd}  {f.Number}  {f.From} {f.Departs:HH:mm} - {f.To} {f.Arrives:HH:mm}");
}
