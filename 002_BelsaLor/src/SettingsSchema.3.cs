namespace BelsaLor;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// Every setting the decisions read, and the rules that decide which ones a given configuration
/// actually follows. This is the single place that does, so Status, the tray menu, the sync and
/// every test cannot disagree about it.
///
/// The schema says what depends on what, and whoever reads it, reports or tests it gets one answer.
///
/// Hiding settings that cannot do anything is honest; greying them out is the same weight of UI
/// with less information.
/// </summary>
public static class SettingsSchema
{
    /// <summary>
    /// Order here is the order settings are listed in. A Min or Max left unset is unbounded on that
    /// side, so BulkThreshold and ReminderMin have only a floor. Text defaults of "" stand for no
    /// calendar chosen yet.
    /// </summary>
    public static readonly IReadOnlyList<SettingDef> All = new SettingDef[]
    {
        new("SyncOutlook", SettingKind.Bool, "Sync to Outlook", "0", SettingScope.ProviderSelection,
            SettingGroup.Sync,
            Help: "Write your schedule to Outlook. You are asked to sign in to Microsoft once."),

        new("CalendarName", SettingKind.Text, "Outlook calendar", "", SettingScope.OutlookOnly,
            SettingGroup.Sync, TextEntry: true,
            Help: "Where your schedule is written in Outlook. Renaming it in Outlook is fine - the app follows it " +
                  "automatically. You can pick a different calendar, or make a new one, at any time."),

        new("SyncGoogle", SettingKind.Bool, "Sync to Google Calendar", "0", SettingScope.ProviderSelection,
            SettingGroup.Sync,
            Help: "Write your schedule to Google Calendar. You are asked to sign in to Google once."),

        new("GoogleCalendarName", SettingKind.Text, "Google calendar", "", SettingScope.GoogleOnly,
            SettingGroup.Sync, TextEntry: true,
            Help: "Where your schedule is written in Google Calendar. Renaming it in Google is fine - the app follows it " +
                  "automatically. Making a new calendar switches to it; the app remembers the calendars it made, so you can switch back to one later."),

        new("StartAtLogon", SettingKind.Bool, "Start when I sign in", "1", SettingScope.Local,
            SettingGroup.Startup,
            Help: "Start BelsaLor automatically when you sign in to Windows. It only keeps your calendar up to date " +
                  "while it is running, so turning this off means syncing stops after a restart until you open it yourself."),

        new("StartMinimized", SettingKind.Bool, "Run minimized", "0", SettingScope.Local, SettingGroup.Startup,
            Help: "Start in the notification area instead of opening a window. BelsaLor keeps syncing either way - " +
                  "double-click the BelsaLor icon near the clock (you may need to click the small chevron to see hidden icons), " +
                  "or open BelsaLor again, to bring the window back."),

        new("CheckEvery", SettingKind.Int, "Check for changes every", "5", SettingScope.Local,
            SettingGroup.Startup, Min: 5, Max: 1440,
            Help: "How often BelsaLor downloads your schedule and looks for changes. Five minutes is the shortest. " +
                  "A longer interval means fewer downloads and a calendar that catches up a little later; " +
                  "Sync now always checks at once."),

        new("WakeEvery", SettingKind.Enum, "Wake this PC to sync", "Off", SettingScope.Local,
            SettingGroup.Startup, Picks: WakeSchedule.Choices,
            Help: "Wake the PC from sleep every few hours to check your schedule, then let it sleep again. " +
                  "Needs the PC plugged in - Windows ignores wake timers on battery - and the screen may come on for a minute. " +
                  "Off means BelsaLor only syncs while the PC is awake."),

        new("NotifyEnabled", SettingKind.Bool, "Show notifications", "1", SettingScope.Feed,
            SettingGroup.Notifications,
            Help: "Pop up a desktop notification when your schedule changes. Turn this off and none of the notifications below appear."),

        new("NotifyTrips", SettingKind.Bool, "Trips added or removed", "1", SettingScope.Feed,
            SettingGroup.Notifications,
            Help: "Tell me when a trip is added, dropped, or reissued with a new version letter."),

        new("NotifyCodes", SettingKind.Bool, "Reserve and day-off changes", "1", SettingScope.Feed,
            SettingGroup.Notifications,
            Help: "Tell me when schedule codes change - reserve days, days off, vacation, training."),

        new("NotifyHotel", SettingKind.Bool, "Hotel or transport changes", "1", SettingScope.Feed,
            SettingGroup.Notifications,
            Help: "Tell me when the hotel or the pickup arrangement changes on a trip you already have."),

        new("QuietEnabled", SettingKind.Bool, "Quiet hours", "0", SettingScope.Feed,
            SettingGroup.Notifications,
            Help: "Hold notifications overnight instead of waking you. Your calendar still updates - only the pop-ups wait."),

        new("QuietStart", SettingKind.Int, "Quiet hours start", "22", SettingScope.Feed,
            SettingGroup.Notifications, Min: 0, Max: 23, TextEntry: true,
            Help: "When quiet hours begin. Changes are still written to your calendar; only the notifications wait."),

        new("QuietEnd", SettingKind.Int, "Quiet hours end", "7", SettingScope.Feed,
            SettingGroup.Notifications, Min: 0, Max: 23, TextEntry: true,
            Help: "When quiet hours end."),

        new("BulkThreshold", SettingKind.Int, "Group large changes", "10", SettingScope.Feed,
            SettingGroup.Notifications, Min: 2, TextEntry: true,
            Help: "How many changes it takes before you get a summary instead of a list - " +
                  "'8 trips added' rather than eight separate lines. Everything counts towards it: trips, reserve days, " +
                  "days off, hotel changes."),

        new("FailAlarm", SettingKind.Bool, "Warn me if syncing stops", "1", SettingScope.BothCalendars,
            SettingGroup.Alerts,
            Help: "If syncing keeps failing, say so instead of letting your calendar go quietly stale."),

        new("AlarmMinutes", SettingKind.Int, "Warn me after", "120", SettingScope.BothCalendars,
            SettingGroup.Alerts, Min: 15, Max: 2880,
            Help: "How long syncing has to have been failing before you are warned. Short outages are usually just the PC " +
                  "asleep, so a short time here means more false alarms."),

        new("Heartbeat", SettingKind.Bool, "Warn me if the PC is off", "1", SettingScope.BothCalendars,
            SettingGroup.Alerts,
            Help: "Parks one event on TOMORROW at noon - 'If this is TODAY, BelsaLor has stopped' - and pushes it forward " +
                  "every time syncing works. Seeing it sitting a day ahead of you IS it working. If syncing stops it stops " +
                  "moving, today catches up with it, and its reminder fires. Recommended: it is the only warning that still " +
                  "works when the app is not running at all."),

        new("ReminderMin", SettingKind.Int, "Remind me before a trip", "240", SettingScope.BothCalendars,
            SettingGroup.Calendar, Min: 0,
            Help: "How long before report time to be reminded. Written into the event, so it reaches your phone too."),

        new("ShowAs", SettingKind.Enum, "Show my time as", "busy", SettingScope.BothCalendars,
            SettingGroup.Calendar, Picks: ["busy", "free"],
            Help: "How trips appear to anyone who can see your calendar's free/busy time."),

        new("Preset", SettingKind.Enum, "Trip details", "Full", SettingScope.BothCalendars,
            SettingGroup.Calendar, Picks: ["Full", "Compact", "FlightsOnly", "Raw"],
            Help: "How much detail goes in each trip."),

        new("TripsOnly", SettingKind.Bool, "Trips only", "0", SettingScope.BothCalendars,
            SettingGroup.Calendar,
            Help: "Write only your trips. Reserve days, days off, vacation and the other schedule codes " +
                  "are left out of the calendar, and any already there for the days ahead are removed at the next sync. Past ones are kept."),

        new("TripShape", SettingKind.Enum, "How trips are written", "One per trip",
            SettingScope.BothCalendars, SettingGroup.Calendar, Picks: TripSplitter.Choices,
            Help: "One per trip: one entry for the whole trip, with the layover, hotel and pickup details. " +
                  "One per flight: an entry for each flight at its real departure and arrival times, titled by flight number, " +
                  "with the layover under the flight that lands into it. Both: the trip entry and the flight entries. " +
                  "Trips already flown stay as they are."),

        new("CodesAllDay", SettingKind.Bool, "Show schedule codes as all-day", "0", SettingScope.BothCalendars,
            SettingGroup.Calendar,
            Help: "Whole-day codes, such as a day off, are always banners. This switch is about codes with times, " +
                  "such as a reserve period: when on, those also appear as a banner across the top of the day instead of at a time, " +
                  "and their real times move into the event's details, so nothing is lost. Trips are never affected. " +
                  "Changing this rewrites every event once."),

        new("MidnightAllDay", SettingKind.Bool, "Show midnight events as all-day", "1", SettingScope.BothCalendars,
            SettingGroup.Calendar,
            Help: "An event the feed sends as starting at midnight with no end, or as running 00:01 to 23:59, appears as a banner " +
                  "across the top of the day instead of at 12:00 AM. Events with real times are never affected. " +
                  "Changing this rewrites those events once."),

        new("Snapshots", SettingKind.Bool, "Keep troubleshooting copies", "1", SettingScope.Local,
            SettingGroup.Diagnostics,
            Help: "Saves a copy of what United sent, each time your schedule changes. These stay on this PC and are never sent " +
                  "anywhere. If your calendar ever looks wrong, they are usually the only way to tell whether the app or the feed " +
                  "was at fault."),

        new("SnapshotRetain", SettingKind.Text, "How many to keep", "30d", SettingScope.Local,
            SettingGroup.Diagnostics, TextEntry: true,
            Help: "How long troubleshooting copies are kept. About 40 KB each. Older ones are deleted automatically.")
    };

    /// <summary>Written by the app, and never offered as something the user should change.</summary>
    public static readonly IReadOnlyList<string> Internal =
    [
        "OutlookDisplaySig", "GoogleDisplaySig", "GoogleFeedHash",
        "OutlookHeartbeatId", "OutlookHeartbeatStamp", "OutlookHeartbeatCal",
        "GoogleHeartbeatId", "GoogleHeartbeatStamp", "GoogleHeartbeatCal",
        "GoogleCalendarId", "GoogleKnownCalendars", "LastRunVersion", "ReminderMinLast",
        "CredentialsBad", "FeedRung", "OutlookCalendarMissing", "GoogleCalendarMissing",
        "OutlookSignInRequired", "GoogleSignInRequired",
        "CalendarId", "AlarmHours", "SettingsVersion"
    ];

    /// <summary>
    /// Built once: 24 entries, value "0" to "23" in invariant culture so the stored text never
    /// depends on the PC's locale.
    /// </summary>
    static readonly (string Label, string Value)[] HourPicks =
        Enumerable.Range(0, 24).Select(h => (HourLabel(h), h.ToString(CultureInfo.InvariantCulture))).ToArray();

    /// <summary>
    /// The steps offered in a picker, or null where the setting has none. A stored value outside
    /// these steps is still accepted if IsValid passes; PickLabel marks it "(custom)". AlarmMinutes
    /// starts at 30 although its Min is 15, so 15 is reachable only as a custom value.
    /// </summary>
    public static IReadOnlyList<(string Label, string Value)>? Picks(string key) => key switch
    {
        "QuietStart" or "QuietEnd" => HourPicks,
        "AlarmMinutes" => [("30 minutes", "30"), ("1 hour", "60"), ("2 hours", "120"), ("3 hours", "180"), ("4 hours", "240"),
            ("6 hours", "360"), ("12 hours", "720"), ("1 day", "1440"), ("2 days", "2880")],
        "ReminderMin" => [("15 minutes", "15"), ("30 minutes", "30"), ("1 hour", "60"), ("2 hours", "120"), ("3 hours", "180"),
            ("4 hours", "240"), ("6 hours", "360"), ("12 hours", "720"), ("1 day", "1440"), ("1 week", "10080"), ("2 weeks", "20160")],
        "CheckEvery" => [("5 minutes", "5"), ("10 minutes", "10"), ("15 minutes", "15"), ("30 minutes", "30"), ("1 hour", "60"),
            ("2 hours", "120"), ("4 hours", "240"), ("8 hours", "480"), ("12 hours", "720"), ("1 day", "1440")],
        "SnapshotRetain" => [("7 days", "7d"), ("30 days", "30d"), ("90 days", "90d"), ("1 year", "365d"), ("The newest 50", "50"), ("The newest 100", "100")],
        _ => null
    };

    /// <summary>
    /// Expects 0 to 23. Examples: 0 gives "12:00 AM (midnight)", 12 gives "12:00 PM (noon)", 13
    /// gives "1:00 PM".
    /// </summary>
    public static string HourLabel(int hour)
    {
        // Hours 0 and 12 both reduce to 0, which a 12-hour clock shows as 12.
        var h = hour % 12 == 0 ? 12 : hour % 12;
        var half = hour < 12 ? "AM" : "PM";
        var day = hour switch { 12 => " (noon)", 0 => " (midnight)", _ => "" };
        return $"{h}:00 {half}{day}";
    }

    /// <summary>
    /// What somebody sees instead of the number. The options are one scale stepped at odd amounts:
    /// 15, then hourly at 1, 2, 3, 4, 6, 12 hours, then a day, a week and fortnight.
    ///
    /// The raw value is still what is stored; only the label shown for it changes.
    /// </summary>
    public static string PickLabel(string key, string value)
    {
        // Settings with no picker are shown exactly as stored.
        var picks = Picks(key);
        if (picks is null)
            return value;

        // Exact ordinal match on the stored text, so "060" does not match the "60" step and falls
        // through to the custom label.
        foreach (var (label, raw) in picks)
            if (raw == value)
                return label;

        // An older file can hold a value that is not one of the offered steps - 45, 90, or anything an
        // earlier version accepted. Say what it is rather than calling it any step above, so a picker with
        // no highlighted row is still explained.
        return CustomLabel(key, value) + " (custom)";
    }

    /// <summary>
    /// SnapshotRetain holds either days with a trailing d ("90d" gives "90 days") or a bare count
    /// ("50" gives "The newest 50").
    /// </summary>
    static string CustomLabel(string key, string value) => key switch
    {
        "AlarmMinutes" or "ReminderMin" or "CheckEvery"
            => value == "1" ? "1 minute" : value + " minutes",
        "SnapshotRetain"
            => value.EndsWith('d') ? value.TrimEnd('d') + " days" : "The newest " + value,
        _ => value,
    };

    // ------------------------------------------------------------------ dependencies

    /// <summary>
    /// How far a setting is nested in the Advanced menu. A top-level setting is 0, its own group is 1, the
    /// level after that is 2.
    /// </summary>
    public static int Depth(string key)
    {
        // Walks ParentOf to the root. QuietStart gives 2 (QuietEnabled, then NotifyEnabled);
        // SyncOutlook gives 0. A cycle in ParentOf would never end here.
        var depth = 0;
        for (var parent = ParentOf(key); parent is not null; parent = ParentOf(parent))
            depth++;
        return depth;
    }

    /// <summary>
    /// Each parent is a Bool setting, since IsShown treats a child as reachable only while the
    /// parent's effective value is "1".
    /// </summary>
    public static string? ParentOf(string key) => key switch
    {
        "QuietStart" or "QuietEnd" => "QuietEnabled",
        "NotifyTrips" or "NotifyCodes" or "NotifyHotel" or "QuietEnabled" or "BulkThreshold" => "NotifyEnabled",
        "AlarmMinutes" => "FailAlarm",
        "SnapshotRetain" => "Snapshots",
        "CalendarName" => "SyncOutlook",
        "GoogleCalendarName" => "SyncGoogle",
        _ => null
    };

    /// <summary>
    /// Whether the setting matters to this installation right now. On means on AND reachable: a
    /// notification switch does nothing once notifications are off, and a schedule-code setting does
    /// nothing once only trips are written.
    /// </summary>
    public static bool IsShown(IDictionary<string, string> settings, string key)
    {
        // Up the chain, to the root: "Quiet hours start" does nothing under an off "Quiet hours", and
        // nothing either once notifications are off, even while "Quiet hours" itself is on.
        for (var parent = ParentOf(key); parent is not null; parent = ParentOf(parent))
            if (Effective(settings, parent) != "1")
                return false;

        // A setting that another switch makes pointless is hidden while that switch is on.
        var hiddenBy = HiddenBy(key);
        // Hiding is separate from nesting: TripsOnly being on hides CodesAllDay and NotifyCodes
        // even though neither is its child.
        if (hiddenBy is not null && Effective(settings, hiddenBy) == "1")
            return false;

        // Reached only when every parent is on and no hiding switch is on; top-level settings with
        // no HiddenBy always come here.
        return true;
    }

    /// <summary>
    /// Keep this in step with Follows, which also uses it to indent the setting.
    /// </summary>
    public static string? HiddenBy(string key) => key switch
    {
        "CodesAllDay" or "NotifyCodes" => "TripsOnly",
        _ => null
    };

    /// <summary>
    /// Whether the setting is shown indented under another one in Advanced.
    /// </summary>
    public static bool Follows(string key) => ParentOf(key) is not null || HiddenBy(key) is not null;

    /// <summary>
    /// Keys are case-sensitive; "syncoutlook" finds nothing.
    /// </summary>
    public static SettingDef? Find(string key) => All.FirstOrDefault(d => string.Equals(d.Key, key, StringComparison.Ordinal));

    /// <summary>
    /// Unknown keys are invalid, and so is a null value for SnapshotRetain.
    /// </summary>
    public static bool IsValid(string key, string value)
    {
        // SnapshotRetain accepts two forms (days or a count), so its check is in SnapshotStore
        // rather than in its Text definition.
        if (key == "SnapshotRetain")
            return value is not null && SnapshotStore.Valid(value);

        // Unknown keys fall through as invalid.
        return Find(key)?.IsValid(value) ?? false;
    }

    /// <summary>
    /// Always returns a usable value: the stored one if valid, otherwise the default. An
    /// out-of-range stored value such as CheckEvery "2" reads as "5".
    /// </summary>
    public static string Effective(IDictionary<string, string> settings, string key)
    {
        // Keys with no definition, such as the Internal ones, come back raw, or "" when absent,
        // with no validation.
        var def = Find(key);
        if (def is null)
            return settings.TryGetValue(key, out var raw) ? raw : "";

        // A missing key and an invalid value both give the default, so a hand-edited file cannot
        // leave a setting unreadable.
        return settings.TryGetValue(key, out var value) && IsValid(key, value) ? value : def.Default;
    }
}

/// <summary>What a watcher's sign-in returned.</summary>
/// <param name="SignedIn">False only when the sign-in itself failed - a cancelled prompt, an unreadable
/// credentials file. A signed-in account whose provider is turned off here is still signed in.</param>
/// <param name="ProviderEnabled">The provider's enabled flag after this sign-in.</param>
public sealed record SignInResult(bool SignedIn, string Message, bool ProviderEnabled = false);
