namespace BelsaLor;

/// <summary>
/// A profile's folder name is part of a path on the person's machine, of task
/// names, and of log lines, so it is restricted to something that is safe in
/// every one of those places.
///
/// Letters, digits, hyphen and underscore survive; anything else is dropped.
/// "" comes back when nothing survives - the default profile.
///
/// SPACES ARE OUT, on purpose. They are not because they are unsafe - quoting
/// would handle that. They are out because Calendar shows each entry's
/// summary grey after the calendar name on the Day view, so
/// "United 2195 - PHF-ANC Work", with "Work" being the profile, reads as
/// though Work is something United Airlines run. A colour cannot tell them
/// apart and the person running several calendars is one of the markets.
/// Lower Camel Case - "West2End", "NortheastEast"
/// - was considered, and would read best, at the price of telling the user
/// they could not type the name they were shown.
/// </summary>
public static class ProfileName
{
    /// <summary>
    /// Trimming first means a name of only spaces gives "", the default profile, not a
    /// dropped-character leftover.
    /// </summary>
    public static string Sanitize(string raw)
    {
        var trimmed = raw.Trim();
        // The length check is on the trimmed text. A name made only of dropped characters such as
        // "!!" still gives "" below.
        if (trimmed.Length <= 0) return "";
        // IsAsciiLetterOrDigit drops accented and non-Latin letters too, so "Café" becomes "Caf".
        var kept = new string(trimmed.Where(c =>
            char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        // The cap of 32 is applied after filtering, so it counts kept characters: 40 letters come
        // back as their first 32.
        return kept.Length <= 32 ? kept : kept[..32];   // bounded, as folders should be
    }
}
