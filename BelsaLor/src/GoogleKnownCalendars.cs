using System.Text.Json;

namespace BelsaLor;

/// <summary>A Google calendar this app made, with the account it lives in.</summary>
public sealed record KnownCalendar(string Id, string Name, string Account);

/// <summary>
/// The Google calendars this app created, kept under the "GoogleKnownCalendars" setting so the
/// person can switch back to one later.
/// </summary>
public static class GoogleKnownCalendars
{
    public const string Key = "GoogleKnownCalendars";

    /// <summary>The remembered calendars; an unreadable setting reads as none.</summary>
    public static List<KnownCalendar> Load(Dictionary<string, string> settings)
    {
        try { return JsonSerializer.Deserialize<List<KnownCalendar>>(settings.GetValueOrDefault(Key, "")) ?? new(); }
        catch (JsonException) { return new(); }
    }

    /// <summary>Whether the calendar is remembered with this name and account already.</summary>
    public static bool IsCurrent(Dictionary<string, string> settings, string id, string name, string account)
        => Load(settings).Contains(new KnownCalendar(id, name, account));

    /// <summary>Remembers the calendar, or brings its name and account up to date.</summary>
    public static void RememberNow(Dictionary<string, string> d, string id, string name, string account)
    {
        var known = Load(d);
        int at = known.FindIndex(k => k.Id == id);
        if (at >= 0) known[at] = new KnownCalendar(id, name, account);
        else known.Add(new KnownCalendar(id, name, account));
        d[Key] = JsonSerializer.Serialize(known);
    }

    /// <summary>Forgets the calendar; the calendar itself stays in Google Calendar.</summary>
    public static void ForgetNow(Dictionary<string, string> d, string id)
        => d[Key] = JsonSerializer.Serialize(Load(d).Where(k => k.Id != id).ToList());
}
