/*
 * Turns a settings dictionary into static display state for the feed reader, the trip formatter
 * and one calendar writer, then returns a pipe-joined signature of those settings. ApplyGoogle and
 * ApplyOutlook differ only in which writer, GoogleSync or GraphSync, receives ShowAs and the
 * reminder. Both call ApplyReading, so the reading settings are applied on either path. Comparing
 * the returned string with an earlier one shows whether any display setting changed.
 */
using System.Collections.Generic;

namespace BelsaLor;

/// <summary>
/// Applies the display settings to the calendar writers and builds the
/// signature that tells whether they changed since the last mirror.
/// </summary>
public static class DisplaySignature
{
    /// <summary>
    /// Appended to every signature, so changing this value makes each previously produced signature
    /// differ.
    /// </summary>
    public const string FormatVersion = "f1";

    public static string For(string showAs, int reminderMinutes, bool codesAllDay,
        bool midnightAllDay = true, bool tripsOnly = false, TripShape tripShape = TripShape.Trip) =>
        $"{showAs}|{reminderMinutes}|{codesAllDay}|{midnightAllDay}|{tripsOnly}|{tripShape}|{FeedProvider.Current.Events.DisplaySignature}|{FormatVersion}";

    static bool MidnightAllDay(Dictionary<string, string> cfg) =>
        SettingsSchema.Effective(cfg, "MidnightAllDay") == "1";

    /// <summary>Applies the settings that change how the feed is read.</summary>
    public static bool ApplyReading(Dictionary<string, string> cfg)
    {
        var midnightAllDay = MidnightAllDay(cfg);
        GenericEventModel.MidnightAllDay = midnightAllDay;
        VelranexPlusEventModel.TripsOnly = TripsOnly(cfg);
        VelranexPlusEventModel.Shape = TripSplitter.Parse(SettingsSchema.Effective(cfg, "TripShape"));
        return midnightAllDay;
    }

    static bool TripsOnly(Dictionary<string, string> cfg) =>
        SettingsSchema.Effective(cfg, "TripsOnly") == "1";

    static int ReminderMinutes(Dictionary<string, string> cfg) =>
        int.TryParse(SettingsSchema.Effective(cfg, "ReminderMin"), out var minutes) ? minutes : 0;

    static bool CodesAllDay(Dictionary<string, string> cfg) =>
        SettingsSchema.Effective(cfg, "CodesAllDay") == "1";

    public static string ApplyGoogle(Dictionary<string, string> cfg)
    {
        GoogleSync.ShowAs = SettingsSchema.Effective(cfg, "ShowAs");
        var reminder = ReminderMinutes(cfg);
        // A zero, negative or unparsable reminder becomes null here, but the signature below still
        // carries the raw number.
        GoogleSync.ReminderMinutes = reminder > 0 ? reminder : null;
        TripFormatter.Preset = AppSettings.Preset(cfg);
        var codesAllDay = CodesAllDay(cfg);
        TripFormatter.CodesAllDay = codesAllDay;
        // Arguments are evaluated left to right, so ApplyReading has already set TripsOnly and
        // Shape when the next two arguments read them. For then reads the provider's
        // DisplaySignature after the formatter settings above are assigned.
        return For(GoogleSync.ShowAs, reminder, codesAllDay, ApplyReading(cfg),
            VelranexPlusEventModel.TripsOnly, VelranexPlusEventModel.Shape);
    }

    public static string ApplyOutlook(Dictionary<string, string> cfg)
    {
        GraphSync.ShowAs = SettingsSchema.Effective(cfg, "ShowAs");
        var reminder = ReminderMinutes(cfg);
        GraphSync.ReminderMinutes = reminder > 0 ? reminder : null;
        TripFormatter.Preset = AppSettings.Preset(cfg);
        var codesAllDay = CodesAllDay(cfg);
        TripFormatter.CodesAllDay = codesAllDay;
        return For(GraphSync.ShowAs, reminder, codesAllDay, ApplyReading(cfg),
            VelranexPlusEventModel.TripsOnly, VelranexPlusEventModel.Shape);
    }
}
