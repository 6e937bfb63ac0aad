using System;
using System.Collections.Generic;
using System.Linq;

namespace BelsaLor;

/// <summary>
/// What every setting is, in one place: its label, default, help text and section, the levels a
/// picker offers with the labels those levels show, and the rule that decides whether a
/// switch's children are worth showing at all.
///
/// One schema, one set of levels, and nothing may go unlabelled: a stored value that matches no
/// level is still given a name rather than shown raw.
/// </summary>
public static class SettingsSchema
{
    /// <summary>Every user setting, in display order, grouped by section.</summary>
    public static readonly IReadOnlyList<SettingDef> All = new[]
    {
        // Sync - where your schedule goes, and how.
        new SettingDef("SyncOutlook", SettingKind.Bool, "Sync to Outlook", "0", SettingScope.ProviderSelection,
            SettingGroup.Sync,
            help: "Write your schedule to Outlook. You are asked to sign in to Microsoft once."),
        new SettingDef("CalendarName", SettingKind.Text, "Outlook calendar", "", SettingScope.OutlookOnly,
            SettingGroup.Sync, defaultFollowsParent: true,
            help: "Where your schedule is written in Outlook. Renaming it in Outlook is fine - the app follows it automatically. You can pick a different calendar, or make a new one, at any time."),
        new SettingDef("SyncGoogle", SettingKind.Bool, "Sync to Google Calendar", "0", SettingScope.ProviderSelection,
            SettingGroup.Sync,
            help: "Write your schedule to Google Calendar. You are asked to sign in to Google once."),
        new SettingDef("GoogleCalendarName", SettingKind.Text, "Google calendar", "", SettingScope.GoogleOnly,
            SettingGroup.Sync, defaultFollowsParent: true,
            help: "Where your schedule is written in Google Calendar. Renaming it in Google is fine - the app follows it automatically. Making a new calendar switches to it; the app remembers the calendars it made, so you can switch back to one later."),

        // Startup - where the app comes from.
        new SettingDef("StartAtLogon", SettingKind.Bool, "Start when I sign in", "1", SettingScope.Local,
            SettingGroup.Startup,
            help: "Start BelsaLor automatically when you sign in to Windows. It only keeps your calendar up to date while it is running, so turning this off means syncing stops after a restart until you open it yourself."),
        new SettingDef("StartMinimized", SettingKind.Bool, "Run minimized", "0", SettingScope.Local,
            SettingGroup.Startup,
            help: "Start in the notification area instead of opening a window. BelsaLor keeps syncing either way - double-click the BelsaLor icon near the clock (you may need to click the small chevron to see hidden icons), or open BelsaLor again, to bring the window back."),

        // Timing - how often it checks, and whether it wakes the PC to do so.
        new SettingDef("CheckEvery", SettingKind.Int, "Check for changes every", "5", SettingScope.Local, SettingGroup.Startup,
            minValue: 5, maxValue: 1440,
            help: "How often BelsaLor downloads your schedule and looks for changes. Five minutes is the shortest. A longer interval means fewer downloads and a calendar that catches up a little later; Sync now always checks at once."),
        new SettingDef("WakeEvery", SettingKind.Choice, "Wake this PC to sync", "Off", SettingScope.Local,
            SettingGroup.Startup, choices: WakeSchedule.Choices,
            help: "Wake the PC from sleep every few hours to check your schedule, then let it sleep again. Needs the PC plugged in - Windows ignores wake timers on battery - and the screen may come on for a minute. Off means BelsaLor only syncs while the PC is awake."),

        // Notifications - what gets told, and when. Parent switches hide their children in the
        // window rather than greying them out.
        new SettingDef("NotifyEnabled", SettingKind.Bool, "Desktop notifications", "1", SettingScope.Feed,
            SettingGroup.Notifications,
            help: "A pop-up on this PC when your schedule changes."),
        new SettingDef("EmailChanges", SettingKind.Bool, "Email notifications", "0", SettingScope.Feed,
            SettingGroup.Notifications,
            help: "Each change sent from the account of the calendar you sync to, to that same inbox - one email per calendar - in the same words as the pop-up, with a copy kept in Sent. Ticking this asks that account once for permission to send mail as you; nothing changes if you say no. A calendar switched off stops its emails. The permission itself is removed on your Microsoft account's app permissions page."),
        new SettingDef("EmailUpdates", SettingKind.Bool, "New version available", "1", SettingScope.Feed,
            SettingGroup.Notifications, defaultFollowsParent: true,
            help: "One email when a newer version is found - what it changes and where to get it - from the same account as the change emails. Once per version; quiet hours do not hold it."),
        new SettingDef("NotifyTrips", SettingKind.Bool, "Trips added or removed", "1", SettingScope.Feed,
            SettingGroup.Notifications,
            help: "Tell me when a trip is added, dropped, or reissued with a new version letter."),
        new SettingDef("NotifyCodes", SettingKind.Bool, "Reserve and day-off changes", "1", SettingScope.Feed,
            SettingGroup.Notifications,
            help: "Tell me when schedule codes change - reserve days, days off, vacation, training."),
        new SettingDef("NotifyHotel", SettingKind.Bool, "Hotel or transport changes", "1", SettingScope.Feed,
            SettingGroup.Notifications,
            help: "Tell me when the hotel or the pickup arrangement changes on a trip you already have."),
        new SettingDef("QuietEnabled", SettingKind.Bool, "Quiet hours", "0", SettingScope.Feed,
            SettingGroup.Notifications,
            help: "Hold notifications overnight instead of waking you. Your calendar still updates - only the notifications wait, and below you choose which."),
        new SettingDef("QuietStart", SettingKind.Int, "Quiet hours start", "22", SettingScope.Feed,
            SettingGroup.Notifications, minValue: 0, maxValue: 23, defaultFollowsParent: true,
            help: "When quiet hours begin. Changes are still written to your calendar; only the notifications wait."),
        new SettingDef("QuietEnd", SettingKind.Int, "Quiet hours end", "7", SettingScope.Feed,
            SettingGroup.Notifications, minValue: 0, maxValue: 23, defaultFollowsParent: true,
            help: "When quiet hours end."),
        new SettingDef("QuietApplies", SettingKind.Choice, "Quiet hours apply to", "Pop-ups and email", SettingScope.Feed,
            SettingGroup.Notifications, choices: ChangeEmail.QuietChoices, defaultFollowsParent: true,
            help: "What waits until quiet hours end: the pop-ups, the emails, or both. Anything held arrives as one message when the window ends."),
        new SettingDef("BulkThreshold", SettingKind.Int, "Group large changes", "10", SettingScope.Feed,
            SettingGroup.Notifications, minValue: 2, defaultFollowsParent: true,
            help: "How many changes it takes before you get a summary instead of a list - '8 trips added' rather than eight separate lines. Everything counts towards it: trips, reserve days, days off, hotel changes."),

        // Alerts - about the app rather than your calendar. These run in both calendars, and
        // nothing else tells you either.
        new SettingDef("FailAlarm", SettingKind.Bool, "Warn me if syncing stops", "1", SettingScope.BothCalendars,
            SettingGroup.Alerts,
            help: "If syncing keeps failing, say so instead of letting your calendar go quietly stale."),
        new SettingDef("AlarmMinutes", SettingKind.Int, "Warn me after", "120", SettingScope.BothCalendars,
            SettingGroup.Alerts, minValue: 15, maxValue: 2880,
            help: "How long syncing has to have been failing before you are warned. Short outages are usually just the PC asleep, so a short time here means more false alarms."),
        new SettingDef("Heartbeat", SettingKind.Bool, "Warn me if the PC is off", "1", SettingScope.BothCalendars,
            SettingGroup.Alerts,
            help: "Parks one event on TOMORROW at noon - 'If this is TODAY, BelsaLor has stopped' - and pushes it forward every time syncing works. Seeing it sitting a day ahead of you IS it working. If syncing stops it stops moving, today catches up with it, and its reminder fires. Recommended: it is the only warning that still works when the app is not running at all."),

        // Calendar - how trips are written, and when they remind you.
        new SettingDef("ReminderMin", SettingKind.Int, "Remind me before a trip", "240", SettingScope.BothCalendars,
            SettingGroup.Calendar, minValue: 0,
            help: "How long before report time to be reminded. Written into the event, so it reaches your phone too."),
        new SettingDef("ShowAs", SettingKind.Choice, "Show my time as", "busy", SettingScope.BothCalendars,
            SettingGroup.Calendar, choices: new[] { "busy", "free" },
            help: "How trips appear to anyone who can see your calendar's free/busy time."),
        new SettingDef("Preset", SettingKind.Choice, "Trip details", "Full", SettingScope.BothCalendars,
            SettingGroup.Calendar, choices: new[] { "Full", "Compact", "FlightsOnly", "Raw" },
            help: "How much detail goes in each trip."),
        new SettingDef("TripsOnly", SettingKind.Bool, "Trips only", "0", SettingScope.BothCalendars,
            SettingGroup.Calendar,
            help: "Write only your trips. Reserve days, days off, vacation and the other schedule codes are left out of the calendar, and any already there for the days ahead are removed at the next sync. Past ones are kept."),
        new SettingDef("TripShape", SettingKind.Choice, "How trips are written", "One per trip", SettingScope.BothCalendars,
            SettingGroup.Calendar, choices: TripSplitter.Choices,
            help: "One per trip: one entry for the whole trip, with the layover, hotel and pickup details. One per flight: an entry for each flight at its real departure and arrival times, titled by flight number, with the layover under the flight that lands into it. Both: the trip entry and the flight entries. Flown trips keep the shape you chose, so the calendar's history matches its future."),
        new SettingDef("CodesAllDay", SettingKind.Bool, "Show schedule codes as all-day", "0", SettingScope.BothCalendars,
            SettingGroup.Calendar,
            help: "Whole-day codes, such as a day off, are always banners. This switch is about codes with times, such as a reserve period: when on, those also appear as a banner across the top of the day instead of at a time, and their real times move into the event's details, so nothing is lost. Trips are never affected. Changing this rewrites every event once."),
        new SettingDef("MidnightAllDay", SettingKind.Bool, "Show midnight events as all-day", "1", SettingScope.BothCalendars,
            SettingGroup.Calendar,
            help: "An event the feed sends as starting at midnight with no end, or as running 00:01 to 23:59, appears as a banner across the top of the day instead of at 12:00 AM. Events with real times are never affected. Changing this rewrites those events once."),

        // Diagnostics - troubleshooting aids.
        new SettingDef("Snapshots", SettingKind.Bool, "Keep troubleshooting copies", "1", SettingScope.Local,
            SettingGroup.Diagnostics,
            help: "Saves a copy of what United sent, each time your schedule changes. These stay on this PC and are never sent anywhere. If your calendar ever looks wrong, they are usually the only way to tell whether the app or the feed was at fault."),
        new SettingDef("SnapshotRetain", SettingKind.Text, "How many to keep", "30d", SettingScope.Local,
            SettingGroup.Diagnostics, defaultFollowsParent: true,
            help: "How long troubleshooting copies are kept. About 40 KB each. Older ones are deleted automatically.")
    };

    /// <summary>
    /// Stored but never shown as a setting - the calendar ids, the feed hash, the version
    /// stamps. These live in the same file, and whatever reads the file must be able to ask
    /// "is this one of mine?".
    /// </summary>
    public static readonly IReadOnlyList<string> Internal = new[]
    {
        "OutlookDisplaySig", "GoogleDisplaySig", "GoogleFeedHash",
        "OutlookHeartbeatId", "OutlookHeartbeatStamp", "OutlookHeartbeatCal",
        "GoogleHeartbeatId", "GoogleHeartbeatStamp", "GoogleHeartbeatCal",
        "GoogleCalendarId", "GoogleKnownCalendars", "LastRunVersion", "ReminderMinLast", "EmailOutlook", "EmailGoogle",
        "EmailError", "EmailFrom", "EmailTo", "CredentialsBad", "FeedRung",
        "OutlookCalendarMissing", "GoogleCalendarMissing", "OutlookSignInRequired",
        "GoogleSignInRequired", "CalendarId", "AlarmHours", "SettingsVersion"
    };

    /// <summary>The levels a picker offers for a key that is one, or null if the key is not.</summary>
    public static IReadOnlyList<(string Label, string Value)> Picks(string key)
    {
        // Keys with no entry here fall to the default branch and get null, which PickLabel reads
        // as "show the stored value as it is".
        switch (key)
        {
            // Both ends of quiet hours share the 24 hourly levels, matching the 0-23 range in
            // their definitions.
            case "QuietStart":
            case "QuietEnd":
                return HourPicks;

            // The levels run from 30 minutes to 2 days; the definition allows 15 to 2880, so a
            // stored 15 is accepted but labelled as custom.
            case "AlarmMinutes":
                return new[]
                {
                    ("30 minutes", "30"), ("1 hour", "60"), ("2 hours", "120"),
                    ("3 hours", "180"), ("4 hours", "240"), ("6 hours", "360"),
                    ("12 hours", "720"), ("1 day", "1440"), ("2 days", "2880"),
                };

            // The definition sets no maximum, so anything past two weeks is still valid and shows
            // as custom, for example "30000 minutes (custom)".
            case "ReminderMin":
                return new[]
                {
                    ("15 minutes", "15"), ("30 minutes", "30"), ("1 hour", "60"),
                    ("2 hours", "120"), ("3 hours", "180"), ("4 hours", "240"),
                    ("6 hours", "360"), ("12 hours", "720"), ("1 day", "1440"),
                    ("1 week", "10080"), ("2 weeks", "20160"),
                };

            // The first and last levels match the definition's range of 5 to 1440, so every listed
            // level is also a valid value.
            case "CheckEvery":
                return new[]
                {
                    ("5 minutes", "5"), ("10 minutes", "10"), ("15 minutes", "15"),
                    ("30 minutes", "30"), ("1 hour", "60"), ("2 hours", "120"),
                    ("4 hours", "240"), ("8 hours", "480"), ("12 hours", "720"),
                    ("1 day", "1440"),
                };

            // How much of the troubleshooting history is kept - by age ('30d') or by count ('50').
            case "SnapshotRetain":
                // The values here are the same strings that are stored: a trailing 'd' means days
                // and a bare number means a count of copies.
                return new[]
                {
                    ("7 days", "7d"), ("30 days", "30d"), ("90 days", "90d"), ("1 year", "365d"),
                    ("The newest 50", "50"), ("The newest 100", "100"),
                };

            default:
                return null;
        }
    }

    /// <summary>Every hour of the day, for the quiet-hours pickers.</summary>
    static readonly (string, string)[] HourPicks = Enumerable.Range(0, 24)
        .Select(h => (HourLabel(h), h.ToString())).ToArray();

    /// <summary>12-hour clock, with the two hours everyone looks for by name.</summary>
    public static string HourLabel(int hour)
    {
        // Hours 0 and 12 both map to 12, so 0 shows as "12:00 AM (midnight)" and 12 as "12:00 PM
        // (noon)"; 13 gives "1:00 PM".
        var twelve = hour % 12 == 0 ? 12 : hour % 12;
        var half = hour < 12 ? "AM" : "PM";
        var named = hour == 12 ? " (noon)" : hour == 0 ? " (midnight)" : "";
        return $"{twelve}:00 {half}{named}";
    }

    /// <summary>The label a picker shows for VALUE - a level this version does not offer is still named, as custom.</summary>
    public static string PickLabel(string key, string value)
    {
        // A key with no picker gets its value back unchanged, with no "(custom)" mark, because
        // there are no levels for it to differ from.
        var picks = Picks(key);
        if (picks == null) return value;

        // The match is an exact string compare, so "060" does not match "60" and falls through to
        // the custom label.
        foreach (var (label, v) in picks)
            if (v == value) return label;

        // Not in the list - but still CALLED something, not shown as a bare number.
        return CustomLabel(key, value) + " (custom)";
    }

    /// <summary>
    /// This only names the value. It does not check it, so an unchecked string such as "abc" comes
    /// back as "abc minutes".
    /// </summary>
    static string CustomLabel(string key, string value)
    {
        switch (key)
        {
            case "AlarmMinutes":
            case "ReminderMin":
            case "CheckEvery":
                // The singular form only matters for a stored "1", since every minute-based picker
                // starts above one.
                return value == "1" ? "1 minute" : value + " minutes";
            case "SnapshotRetain":
                // Both stored shapes - a number of days and a number of copies - get a name
                // rather than being shown raw.
                if (value.EndsWith('d')) return value.TrimEnd('d') + " days";
                // For example, "75" becomes "The newest 75" and "14d" becomes "14 days"; PickLabel
                // then adds " (custom)".
                return "The newest " + value;
            default:
                return value;
        }
    }

    /// <summary>
    /// How far a key sits under its parent - 0 for a parent's own switch, 1 for the options
    /// under it, 2 for the options two switches down.
    ///
    /// Derived from <see cref="ParentOf"/> rather than repeated, so a level added or moved in
    /// the schema is placed as well as described.
    /// </summary>
    public static int Depth(string key)
    {
        // Each step climbs one parent. QuietStart goes to QuietEnabled and then NotifyEnabled, so
        // its depth is 2. A cycle in ParentOf would never end.
        var depth = 0;
        for (var parent = ParentOf(key); parent != null; parent = ParentOf(parent))
            depth++;
        return depth;
    }

    /// <summary>
    /// Some settings belong to a parent switch - they mean nothing while it is off - and in the
    /// window they are shown under it rather than greyed out in place. Null for a setting that
    /// belongs to no switch.
    /// </summary>
    public static string ParentOf(string key)
    {
        // Any key added here also moves under its parent in the window and gains a Depth; a key
        // pointing back at one of its own children would make Depth and IsShown loop forever.
        switch (key)
        {
            // The quiet-hours times mean nothing while quiet hours are off.
            case "QuietStart":
            case "QuietEnd":
            case "QuietApplies":
                return "QuietEnabled";

            // The update email goes out only while change emails are on.
            case "EmailUpdates":
                return "EmailChanges";

            // The notification options mean nothing while desktop notifications are off.
            case "QuietEnabled":
            case "NotifyTrips":
            case "NotifyCodes":
            case "NotifyHotel":
            case "BulkThreshold":
                return "NotifyEnabled";

            // The alarm delay means nothing while the alarm is off.
            case "AlarmMinutes":
                return "FailAlarm";

            // A count is only meaningful once the switch that keeps copies is on.
            case "SnapshotRetain":
                return "Snapshots";

            // Provider-scoped calendar names live under the master sync switch for that provider.
            case "CalendarName":
                // Each calendar name lives under its own provider's switch, so the Outlook and
                // Google names appear and disappear independently.
                return "SyncOutlook";
            case "GoogleCalendarName":
                return "SyncGoogle";

            default:
                return null;
        }
    }

    /// <summary>
    /// Whether a setting should be OFFERED at all - true when every switch above it is on, so
    /// every control under a parent appears exactly when that parent is on. The chain is walked
    /// rather than stopping at the first parent.
    ///
    /// The one exception: with desktop notifications off, the options under them are still
    /// offered while change emails are on.
    ///
    /// A setting tidied away by <see cref="HiddenBy"/> is not offered while that switch is on.
    /// </summary>
    public static bool IsShown(IDictionary<string, string> settings, string key)
    {
        // Every ancestor must pass, not just the nearest. QuietStart stays hidden with
        // NotifyEnabled off even when QuietEnabled is on, unless change emails are on.
        for (var parent = ParentOf(key); parent != null; parent = ParentOf(parent))
        {
            // Switches are compared through Effective, so a missing or malformed stored value
            // counts as that switch's default rather than as off.
            if (Effective(settings, parent) == "1") continue;
            // The exception applies only at the NotifyEnabled step of the walk; every other parent
            // still has to be on.
            if (parent == "NotifyEnabled" && Effective(settings, "EmailChanges") == "1")
                continue;
            return false;
        }

        // Hiding is checked after the parent walk, so TripsOnly being on hides NotifyCodes even
        // while NotifyEnabled is on.
        var hider = HiddenBy(key);
        if (hider != null && Effective(settings, hider) == "1") return false;

        return true;
    }

    /// <summary>
    /// Whether ANYTHING tidies a setting away while not applying: a parent switch
    /// (<see cref="ParentOf"/>) or another switch (<see cref="HiddenBy"/>).
    /// </summary>
    public static bool Follows(string key) => ParentOf(key) != null || HiddenBy(key) != null;

    /// <summary>The other switch that tidies this one away while it is on, or null.</summary>
    public static string HiddenBy(string key)
        => key == "CodesAllDay" || key == "NotifyCodes" ? "TripsOnly" : null;

    /// <summary>The definition for KEY, or null when the key is not one of ours.</summary>
    public static SettingDef Find(string key)
        => All.FirstOrDefault(d => string.Equals(d.Key, key, StringComparison.Ordinal));

    /// <summary>
    /// The value a setting MEANS - what a window shows and what acting on takes. Never the raw
    /// string: a value the schema does not accept (an unknown level, a '5xyz') falls back to
    /// that setting's default. A key that is not one of ours is read as stored, or "" if absent.
    /// </summary>
    public static string Effective(IDictionary<string, string> settings, string key)
    {
        // Lookup is ordinal and case-sensitive, so "checkevery" is not treated as one of ours.
        var def = Find(key);
        // Keys outside the schema, including the internal ones, are returned as stored with no
        // check, and "" when absent.
        if (def == null) return settings.TryGetValue(key, out var raw) ? raw : "";

        // If the key is missing, or its value fails IsValid, the schema default is returned, so
        // callers never see an invalid value for a known key.
        return settings.TryGetValue(key, out var v) && IsValid(key, v) ? v : def.Default;
    }

    /// <summary>Whether VALUE is one KEY accepts; a key that is not one of ours accepts nothing.</summary>
    public static bool IsValid(string key, string value)
    {
        // SnapshotRetain is checked by the snapshot store rather than by its definition, because
        // it takes both "30d" and "50" forms that a plain Text definition cannot tell apart.
        if (key == "SnapshotRetain") return value != null && SnapshotStore.Valid(value);

        var def = Find(key);
        // An unknown key counts as invalid, not as an error.
        return def?.IsValid(value) ?? false;
    }
}

/// <summary>
/// Describes one preference: how its stored string is validated, where it is edited and how its row
/// is shown.
/// </summary>
public sealed record SettingDef(
    string Key,
    SettingKind Kind,
    string Label,
    /// <summary>The stored value, which is what an untouched field saves back as too.</summary>
    string Default,
    SettingScope Scope,
    SettingGroup Group = SettingGroup.Notifications,
    int? Min = null,
    int? Max = null,
    string[]? Choices = null,
    /// <summary>An explanatory sentence shown with the setting.</summary>
    string? Note = null,
    /// <summary>Indent the row beneath the field it qualifies.</summary>
    bool Sub = false)
{
    /// <summary>The schema's own form: <paramref name="help"/> is the note, and
    /// <paramref name="defaultFollowsParent"/> sets the row beneath its parent switch.</summary>
    public SettingDef(string key, SettingKind kind, string label, string @default, SettingScope scope, SettingGroup group,
        string? help = null, bool defaultFollowsParent = false, int? minValue = null, int? maxValue = null, string[]? choices = null)
        : this(key, kind, label, @default, scope, group, minValue, maxValue, choices, help, defaultFollowsParent) { }

    /// <summary>Does <paramref name="value"/> fit this setting's kind and bounds? A null value never does.</summary>
    public bool IsValid(string? value)
    {
        if (value is null) return false;

        switch (Kind)
        {
            case SettingKind.Bool:
                // Booleans are stored only as "0" or "1"; values such as "true" fail.
                return value is "0" or "1";

            case SettingKind.Int:
                // Min and Max are inclusive; a missing bound leaves that side open.
                if (!int.TryParse(value, out var n)) return false;
                if (Min is { } min && n < min) return false;
                if (Max is { } max && n > max) return false;
                return true;

            case SettingKind.Choice:
                // Matching is exact and case-sensitive; a Choice setting with no list accepts
                // nothing.
                return Choices is not null && Array.Exists(Choices, c => string.Equals(c, value, StringComparison.Ordinal));

            default:
                // Other kinds have no grammar worth policing here.
                return true;
        }
    }
}
