using System.Collections.Frozen;

namespace BelsaLor;

/// <summary>
/// IATA airport code → IANA time zone, backed by a compiled-in table
/// (<see cref="AirportZones.Data"/>). The table is unpacked once, on first use.
/// </summary>
/// <remarks>
/// Pure of DateTime.Now. Airports outside the table return null, and callers fall
/// back to the feed's own local time.
/// </remarks>
public static partial class AirportZones
{
    /// <summary>Number of airports in the table. For the log line at start-up.</summary>
    public static int Count => (_byIata ??= Unpack()).Count;

    // Unpacked on first use, not at class load: runs that never look up an airport
    // never pay for it.
    private static Dictionary<string, string> Unpack()
    {
        // Ordinal keys: Iana upper-cases the lookup code, so the table's keys must already be
        // upper case to match.
        var m = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in Data.Split(';'))
        {
            int eq = pair.IndexOf('=');
            // Entries with no '=' or with '=' first are skipped; a repeated code keeps its last
            // value.
            if (eq > 0) m[pair[..eq]] = pair[(eq + 1)..];
        }
        return m;
    }

    /// <summary>IATA code (any case) → IANA zone ID, or null if not in the table.</summary>
    public static string? Iana(string? iata)
    {
        if (string.IsNullOrEmpty(iata)) return null;
        // The ??= is not locked, so two first callers may both unpack; either result is kept and
        // both are equal.
        return (_byIata ??= Unpack()).GetValueOrDefault(iata.ToUpperInvariant());
    }

    // One TimeZoneInfo per zone, resolved once. Null results are cached too, so a
    // machine that lacks a zone is checked once rather than on every flight.
    private static readonly Dictionary<string, TimeZoneInfo?> _zones = new(StringComparer.Ordinal);
    private static readonly object _lock = new();

    /// <summary>
    /// The airport's TimeZoneInfo, resolved ONCE and cached. Tries the Windows ID first
    /// and the IANA name second, so systems that only accept Windows IDs still resolve.
    /// </summary>
    public static TimeZoneInfo? Zone(string? iata)
    {
        var iana = Iana(iata);
        if (iana is null) return null;
        lock (_lock)
        {
            // A cached null returns here too, so an unresolvable zone is not retried.
            if (_zones.TryGetValue(iana, out var cached)) return cached;
            var resolved = Resolve(iana);
            _zones[iana] = resolved;
            return resolved;
        }
    }

    private static TimeZoneInfo? Resolve(string iana)
    {
        // Windows ID first, then the IANA name as given; the first ID the system accepts wins.
        foreach (var id in new[] { IcsParser.WindowsZoneId(iana), iana })
        {
            // FindSystemTimeZoneById throws for unknown IDs, so each failure just moves on to the
            // next candidate.
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch { /* not this one - try the next */ }
        }
        return null;
    }
}
