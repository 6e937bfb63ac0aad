namespace BelsaLor;

/// <summary>
/// The feed clock: the zone the site publishes wall clock in, declared once per site.
/// The agent's "now" and its conversions use wall time IN THAT ZONE - never the host PC's.
/// With no zone declared the agent's own zone stands.
/// </summary>
public static class FeedClock
{
    /// <summary>
    /// A null zone means none was declared, and Now, ToWall and OffsetOf then fall back to the
    /// host's local zone.
    /// </summary>
    private static TimeZoneInfo? _zone;
    private static string _windowsId = "";

    /// <summary>True once a site zone has been declared this run.</summary>
    public static bool Declared => _zone is not null;

    /// <summary>The site zone, or the agent's own zone when none was declared.</summary>
    public static TimeZoneInfo Zone => _zone ?? TimeZoneInfo.Local;

    /// <summary>Id of the feed zone, "" when undeclared.</summary>
    public static string ZoneId => _zone?.Id ?? "";

    /// <summary>The site's own Windows zone id when a zone is declared, else the local zone's id.</summary>
    public static string GraphZoneId => Declared ? _windowsId : TimeZoneInfo.Local.Id;

    /// <summary>
    /// The Windows id and the zone are set together, so GraphZoneId and Zone always describe the
    /// same zone.
    /// </summary>
    public static void Set(string windowsId, TimeZoneInfo zone)
    { _windowsId = windowsId; _zone = zone; }

    public static void Reset() { _zone = null; _windowsId = ""; }

    /// <summary>
    /// With a declared zone this is site wall time, not the host's local time; the two differ
    /// whenever the zones differ.
    /// </summary>
    public static DateTime Now
        => Declared ? TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _zone!) : DateTime.Now;

    /// <summary>Feed wall time converted into the viewer's own zone for display. Feed zone from
    /// this run, else the saved "FeedZoneId" setting; an unknown feed zone or a UTC viewer zone
    /// leaves the time as it is.</summary>
    public static DateTime ForDisplay(DateTime feedWall)
    {
        TimeZoneInfo? feedZone = _zone;
        // The saved setting is read only when no zone was declared this run; an id that is not
        // found throws and is swallowed.
        if (feedZone is null)
            try
            {
                string id = AppSettings.Load().GetValueOrDefault("FeedZoneId", "");
                if (id.Length > 0) feedZone = TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch { /* unknown id: no conversion */ }
        if (feedZone is null) return feedWall;
        var viewer = TimeZoneInfo.Local;
        // A viewer in UTC is treated as having no real zone, so feed times are shown unconverted
        // instead of shifted to UTC.
        if (viewer.Equals(TimeZoneInfo.Utc) || viewer.Id == "UTC" || viewer.Id == "Etc/UTC")
            return feedWall;
        return Convert(feedWall, feedZone, viewer);
    }

    /// <summary>Wall-clock conversion between zones; the input is read as Unspecified wall time.
    /// A time the conversion rejects is returned unchanged.</summary>
    public static DateTime Convert(DateTime wall, TimeZoneInfo from, TimeZoneInfo to)
    {
        try
        {
            // Setting the kind to Unspecified is required, because ConvertTime throws when a Local
            // or Utc kind does not match the source zone.
            return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(wall, DateTimeKind.Unspecified), from, to);
        }
        catch { return wall; }
    }

    /// <summary>UTC instant read back as wall clock in the feed zone.</summary>
    public static DateTime ToWall(DateTime utc)
        => Declared ? TimeZoneInfo.ConvertTimeFromUtc(utc, _zone!) : utc.ToLocalTime();

    /// <summary>Offset for a wall time in the feed zone.</summary>
    public static TimeSpan OffsetOf(DateTime wall)
        => Declared ? _zone!.GetUtcOffset(DateTime.SpecifyKind(wall, DateTimeKind.Unspecified))
                    : TimeZoneInfo.Local.GetUtcOffset(wall);
}
