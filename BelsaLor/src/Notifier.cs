using Microsoft.Toolkit.Uwp.Notifications;

namespace BelsaLor;

/// <summary>
/// Toast notifications. Every issue the user can do something about comes
/// with that something. A balloon that says "complex things may be missing"
/// without saying what to do is what earlier builds did.
/// </summary>
public static class Notifier
{
    /// How many toasts <see cref="ShowTest"/> puts up.
    public const int TestShapeCount = 7;

    /// Fires only when something actually changed, and shows at most a few of
    /// the messages - a notification nobody can read is worse than no one.
    /// Anything past the cap is counted in a "(+N more)" line, and the title
    /// comes from the feed in use so it reads right for each product.
    public static void ShowChanges(IReadOnlyList<string> messages, int cap = 8)
    {
        // An empty list puts up no toast at all, so a sync with no changes stays silent.
        if (messages.Count == 0) return;
        var shown = messages.Take(cap).ToList();
        var body = string.Join("\n", shown);
        // The count is of messages left out, not of lines: 11 messages with cap 8 shows 8 and adds
        // "(+3 more)". A cap of zero or less shows only the "(+N more)" line.
        if (messages.Count > cap)
            body += $"\n(+{messages.Count - cap} more)";
        new ToastContentBuilder()
            .AddText(FeedProvider.Current.ChangeToastTitle)
            .AddText(body)
            .Show();
    }

    /// Tells the person an update is ready to install. Says which version,
    /// because "update available" on the very first one of these is how you
    /// find out the first check actually happened.
    public static void ShowUpdateAvailable(string version, string note = "")
    {
        // The Reminder scenario keeps the toast on screen until it is dismissed, and the OK button
        // is its only action, so it stays until someone reads it.
        new ToastContentBuilder()
            .AddText(Product.Current.Name + " " + version + " is available")
            .AddText("Open " + Product.Current.Name + ", go to Settings, and press Update to install it."
                     + (note.Length > 0 ? " " + note : ""))
            .SetToastScenario(ToastScenario.Reminder)
            .AddButton(new ToastButtonDismiss("OK"))
            .Show();
    }

    /// The password being rejected is the one failure otherwise invisible -
    /// no sync error, nothing in any calendar - just silence.
    public static void ShowBadPassword(string note = "")
    {
        // Read once so every line of this toast takes its wording from the same feed.
        var p = FeedProvider.Current;
        new ToastContentBuilder()
            .AddText("Your " + p.PasswordShort + " was rejected" + (note.Length > 0 ? " " + note : ""))
            .AddText($"{p.ServerNameCap} rejected your {p.PasswordNoun}, so your calendar is " +
                     $"no longer updating. Open {Product.Current.Name} to enter the new password.")
            .AddText("Last successful sync: " + SyncStamp.LastLabel())
            .SetToastScenario(ToastScenario.Reminder)
            .AddButton(new ToastButtonDismiss("OK"))
            .Show();
    }

    /// Sustained failure is the other case the log holds the answer to but
    /// nobody is reading. One toast, not one per cycle.
    public static void ShowFailure(DateTime failingSince, string reason)
    {
        // The timestamp is formatted with the current culture, so "ddd" and "MMM" come out in the
        // user's language.
        new ToastContentBuilder()
            .AddText("Syncing has been failing")
            .AddText($"Failing since {failingSince:ddd d MMM HH:mm}. {reason}")
            .AddText("Last successful sync: " + SyncStamp.LastLabel())
            .SetToastScenario(ToastScenario.Reminder)
            .AddButton(new ToastButtonDismiss("OK"))
            .Show();
    }

    /// A calendar that no longer exists stops every write to that provider,
    /// so this names the calendar and says what to do about it.
    public static void ShowCalendarMissing(string service, string calendarName, string whatToDo)
    {
        // An empty or null name falls back to the service alone, so the sentence never shows empty
        // quotes.
        var named = string.IsNullOrEmpty(calendarName) ? "Your " + service + " calendar" : $"Your {service} calendar '{calendarName}'";
        new ToastContentBuilder()
            .AddText("Your calendar no longer exists")
            .AddText($"{named} no longer exists, so nothing is being updated. " +
                     $"Open {Product.Current.Name}. {whatToDo}")
            .AddText("Last successful sync: " + SyncStamp.LastLabel())
            .SetToastScenario(ToastScenario.Reminder)
            .AddButton(new ToastButtonDismiss("OK"))
            .Show();
    }

    /// The app keeps saying "Running" while its schedule has stopped, so
    /// nothing fails visibly and the calendar just stops updating - exactly
    /// like a bad password, except no sync error names it.
    public static void ShowScheduleStopped(string note = "")
    {
        new ToastContentBuilder()
            .AddText(Product.Current.Name + " needs restarting" + (note.Length > 0 ? " " + note : ""))
            .AddText($"{Product.Current.Name} is running but its schedule has stopped, so your calendar " +
                     $"is no longer being updated. Open {Product.Current.Name}, choose Exit on the icon " +
                     "by the clock, then start it again.")
            .AddText("Last successful sync: " + SyncStamp.LastLabel())
            .SetToastScenario(ToastScenario.Reminder)
            .AddButton(new ToastButtonDismiss("OK"))
            .Show();
    }

    /// Test notification - lets someone see the display actually works. When
    /// the crew-schedule feed is in use it shows crew-schedule examples, so the
    /// example is not a lie about what they will see.
    public static void ShowTest()
    {
        // The crew-schedule samples are picked by the feed type, not by the product, so the
        // samples follow whichever feed is in use.
        var crewFeed = FeedProvider.Current is VelranexPlusProvider;
        ShowChanges(crewFeed
            ? new[] { "Added trip: W5TEST (Aug01 08:00)", "Removed schedule code: LSR (Aug02 00:01)",
                      "Hotel/transportation change: W5TEST (Aug01 08:00)", "(this is a TEST notification)" }
            : new[] { "Added: Team meeting (Nov02 09:00)", "Changed: Dentist (Nov03 14:30)",
                      "Removed: Team meeting (Nov05 09:00)", "(this is a TEST notification)" });
        // An update notification is the easiest one of these to never see,
        // because it only fires when there IS one to install. Test shows what it says.
        ShowUpdateAvailable("1.99", "(this is a TEST notification)");
        // Each of these calls puts up its own toast, so one test shows every shape at once: seven,
        // matching TestShapeCount.
        ShowBadPassword("(this is a TEST notification)");
        ShowFailure(DateTime.Now.AddHours(-2), "(this is a TEST notification)");
        // Says which service the real one would, with that service's remedy.
        var def = Providers.SampleFor(AppSettings.Load());
        // The calendar name and remedy come from the same provider as the label, so the test toast
        // pairs a service with that service's remedy.
        ShowCalendarMissing(def.Label,
            (crewFeed ? "United" : "My calendar") + " (this is a TEST notification)",
            Providers.CalendarMissingRemedy(def.Id));
        // The note goes at the end of the body here, not in the title as the other tests do.
        ShowSignInRequired(def.Label, "(this is a TEST notification)");
        ShowScheduleStopped("(this is a TEST notification)");
    }

    /// "Sign in to Outlook again" - the remedy is the same whichever product
    /// this is, because both open with the same button.
    /// Click is not wired: the wording says what to do.
    public static void ShowSignInRequired(string service, string note = "")
    {
        // The service string goes into the title and twice into the body, so it must be the
        // display label ("Outlook"), not the id.
        new ToastContentBuilder()
            .AddText("Sign in to " + service + " again")
            .AddText($"{Product.Current.Name} can no longer sign in to {service}, so your {FeedProvider.Current.FeedNoun} is not " +
                     $"being written there. Open {Product.Current.Name}, go to Settings, and press Sign in " +
                     $"on the {service} row." + (note.Length > 0 ? " " + note : ""))
            .AddText("Last successful sync: " + SyncStamp.LastLabel())
            .SetToastScenario(ToastScenario.Reminder)
            .AddButton(new ToastButtonDismiss("OK"))
            .Show();
    }
}
