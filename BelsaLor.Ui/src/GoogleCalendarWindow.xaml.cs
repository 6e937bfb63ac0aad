/*
 * Lets the user choose which Google calendar the schedule is written into. They can create a new
 * calendar, optionally refilled from the offline archive, switch back to one made before, or drop
 * entries from the remembered list. The constructor reads settings to show the current calendar,
 * rewords the window when that calendar is flagged missing, and builds the archive offer and the
 * remembered rows. Create and Use both sign in, then verify or create the calendar, save the
 * choice with up to three attempts, set Changed, and run one sync whose result lands in Synced.
 * The _working flag blocks closing while either runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BelsaLor.App;

public partial class GoogleCalendarWindow : Window
{
    /// <summary>
    /// Set to true only after Use or Create has saved a new calendar id into settings; it is never
    /// reset while the window is open.
    /// </summary>
    public bool Changed { get; private set; }

    /// <summary>
    /// Holds the result of the follow-up sync after the latest successful switch; it stays false if
    /// no switch got that far.
    /// </summary>
    public bool Synced { get; private set; }

    /// <summary>
    /// True while a Use or Create operation is under way; the Closing handler and the name box's
    /// TextChanged handler both read it.
    /// </summary>
    bool _working;

    /// <summary>
    /// Between failed saves only: with 3 attempts there are at most two pauses, so about 2 seconds
    /// of extra waiting.
    /// </summary>
    static readonly TimeSpan SaveRetryPause = TimeSpan.FromSeconds(1);
    const int SaveAttempts = 3;

    // What is in the offline archive right now, for the "restore everything" choice below.
    readonly ArchiveOffer? _offer;

    /// <summary>
    /// True when a calendar was switched but the follow-up sync did not report success, so a sync
    /// is still owed.
    /// </summary>
    public bool SyncStillNeeded => Changed && !Synced;

    public GoogleCalendarWindow()
    {
        InitializeComponent();
        Ui.Apply(this);

        // The window cannot be closed while a sign-in, create or restore is running.
        Closing += (_, e) => { if (_working) e.Cancel = true; };

        // Missing keys come back as empty strings, and the code below treats an empty string as
        // not set.
        var s = AppSettings.Load();
        var id = s.GetValueOrDefault("GoogleCalendarId", "");
        var name = s.GetValueOrDefault("GoogleCalendarName", "");

        // A saved name wins; an id with no name shows a placeholder; neither shows that no
        // calendar exists yet.
        CurrentName.Text = name.Length > 0 ? name
                         : id.Length > 0 ? "(name not read yet - the next sync will fill it in)"
                         : "No Google calendar yet";
        CurrentId.Text = id.Length > 0 ? id : "none - nothing is created until you make one below";

        // When the calendar is flagged missing, this block overwrites the texts set just above and
        // hides the rename note.
        if (Providers.IsCalendarMissing(s, "google"))
        {
            CurrentLabel.Text = "Was syncing into";
            CurrentName.Text = name.Length > 0 ? name + "  -  no longer exists"
                                               : "This calendar no longer exists";
            Intro.Text = Ui.T("Your schedule was written into this Google calendar. " + Product.Current.Name + " can only see ") +
                         "calendars it created itself - your other Google calendars are never touched.";
            RenameNote.Visibility = Visibility.Collapsed;
            CreateButton.Content = "Create and start syncing";
            CreateNote.Text =
                "The calendar " + Product.Current.Name + " was using has been deleted from Google Calendar. There is nothing left to delete and " +
                "nothing to switch back to, so creating a new one is " + Ui.T("the only way to start syncing again. It fills from your current " +
                "schedule on the ") + Ui.T("next sync. " + Product.Current.Name + "'s own record of your past trips is kept separately and is ") +
                "not affected - and you can choose below whether to put it back.";
            Say("Syncing to Google is paused until a new calendar is created.");
        }

        // A null offer means there is nothing to offer, so the scope choice is hidden and the
        // current-only option is forced; restoreArchive in Create_Click is then always false.
        _offer = ArchiveOfferBuilder.For(EventArchive.Load(AppPaths.Archive));

        if (_offer == null)
        {
            ScopePanel.Visibility = Visibility.Collapsed;
            OptCurrent.IsChecked = true;
        }
        else
        {
            EverythingNote.Text = _offer.Note;
        }

        // For example, a name of only spaces trims to length 0 and keeps Create disabled.
        NewName.TextChanged += (_, _) => CreateButton.IsEnabled = !_working && NewName.Text.Trim().Length > 0;

        KnownTitle.Text = "Calendars " + Product.Current.Name + " made before";
        KnownNote.Text = Product.Current.Name + " remembers the Google calendars it created. Use switches back to one of them; Forget only " +
                         "removes it from this list - the calendar itself stays in Google Calendar.";
        BuildKnownRows();
    }

    /// <summary>
    /// Rebuilds the list from freshly loaded settings each time and leaves out the current id, so
    /// after a switch the old calendar appears and the new one drops out. The panel is hidden when
    /// nothing remains.
    /// </summary>
    void BuildKnownRows()
    {
        var settings = AppSettings.Load();
        var current = settings.GetValueOrDefault("GoogleCalendarId", "");
        var known = GoogleKnownCalendars.Load(settings).Where(k => k.Id != current).ToList();

        KnownRows.Children.Clear();
        KnownPanel.Visibility = known.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        foreach (var k in known)
        {
            var row = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 4, 0, 4) };
            // Tag carries the KnownCalendar, so the shared click handlers know which row was
            // pressed.
            var forget = new Button { Content = "Forget", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(6, 0, 0, 0), Tag = k };
            var use    = new Button { Content = "Use",    Padding = new Thickness(14, 3, 14, 3), Tag = k };
            forget.Click += Forget_Click;
            use.Click += Use_Click;
            // Right-docked children stack in the order they are added: Forget sits rightmost, Use
            // sits to its left, and the text fills the rest.
            DockPanel.SetDock(forget, Dock.Right);
            DockPanel.SetDock(use, Dock.Right);
            row.Children.Add(forget);
            row.Children.Add(use);
            row.Children.Add(new TextBlock
            {
                Text = k.Account.Length > 0 ? k.Name + "   ·   " + k.Account : k.Name,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            KnownRows.Children.Add(row);
        }
    }

    /// <summary>
    /// Removes the entry from the remembered list in settings only; Google is not contacted. If the
    /// write fails, the list is left as it was.
    /// </summary>
    void Forget_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: KnownCalendar k }) return;

        if (!AppSettings.Update(d => GoogleKnownCalendars.ForgetNow(d, k.Id)))
        {
            Say("Could not write settings.json - nothing was changed. The reason is in the log.", bad: true);
            return;
        }

        Logger.Log($"Forgot the Google calendar '{k.Name}' (id: {k.Id}) - removed from the list of calendars {Product.Current.Name} made. It still exists in Google Calendar.");
        Say($"'{k.Name}' forgotten. It is still in Google Calendar; {Product.Current.Name} just no longer offers it here.");
        BuildKnownRows();
    }

    async void Use_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: KnownCalendar k }) return;

        var s = AppSettings.Load();
        var had = s.GetValueOrDefault("GoogleCalendarId", "");

        // The wording depends on whether a calendar is currently set, because only then is there
        // one to switch back to.
        var confirm = had.Length > 0
            ? Ui.T($"Switch to '{k.Name}' and start writing your schedule into it?\n\n") +
              $"The calendar {Product.Current.Name} uses now stays in Google Calendar with all of its events and " +
              "stays in this list, so you can switch back."
            : Ui.T($"Use '{k.Name}' and start writing your schedule into it?");

        // Cancel is the default button, and any result other than OK returns before anything is
        // locked or changed.
        if (System.Windows.MessageBox.Show(this, confirm,
                "Use a calendar made before", MessageBoxButton.OKCancel, MessageBoxImage.Question,
                MessageBoxResult.Cancel) != MessageBoxResult.OK) return;

        // The window is locked before the first await, and the finally block releases it on every
        // path, including the early returns below.
        Working(true);
        Say("Signing in to Google...");

        try
        {
            var path = GoogleSync.FindCredentialsFile();
            if (path == null)
            {
                Say("google_credentials.json not found - Google sync is not set up on this PC yet. Nothing was changed.", bad: true);
                return;
            }

            // A sign-in prompt is allowed here; the connection is disposed when the try block
            // ends.
            using var google = await GoogleSync.ConnectAsync(Path.GetFullPath(path), allowPrompt: true);

            Say($"Signed in as {google.SignedInAs}. Checking that '{k.Name}' still exists...");

            // Read live, not taken from the saved list: the calendar may have been renamed or
            // deleted in Google since it was remembered.
            string? liveName;
            // Only 404 and 410 are treated as a missing calendar; any other API error falls
            // through to the outer catch.
            try { liveName = await google.GetCalendarNameAsync(k.Id); }
            catch (Google.GoogleApiException x) when (x.HttpStatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Gone)
                { liveName = null; }

            // A null or blank live name counts as missing. The entry is dropped from the list even
            // if that write fails, in which case the failure is only logged.
            if (string.IsNullOrWhiteSpace(liveName))
            {
                if (!AppSettings.Update(d => GoogleKnownCalendars.ForgetNow(d, k.Id)))
                    Logger.Log("Could not write settings.json while forgetting a missing calendar - the reason is above.");

                Logger.Log($"Google calendar '{k.Name}' (id: {k.Id}) no longer exists, or is not reachable as {google.SignedInAs}; dropped from the remembered list.");
                Say($"'{k.Name}' no longer exists in Google Calendar, or does not belong to {google.SignedInAs}. " +
                    "It has been removed from the list. Nothing else was changed.", bad: true);
                BuildKnownRows();
                return;
            }

            var saved = false;
            // The loop stops at the first successful Update. For example, a failure then a success
            // makes two attempts with one pause in between.
            for (var attempt = 1; attempt <= SaveAttempts && !saved; attempt++)
            {
                saved = AppSettings.Update(d =>
                {
                    d["GoogleCalendarId"]   = k.Id;
                    d["GoogleCalendarName"] = liveName;
                    d.Remove("GoogleDisplaySig");
                    Providers.ClearCalendarMissing(d, "google");
                    Providers.Enable(d, "google");
                    Providers.ClearSignInRequired(d, "google");
                    // The live name and the signed-in account are stored, so the remembered list
                    // shows the calendar's current name.
                    GoogleKnownCalendars.RememberNow(d, k.Id, liveName, google.SignedInAs);
                });

                if (!saved && attempt < SaveAttempts)
                {
                    Say($"Saving which calendar to use...  (attempt {attempt + 1} of {SaveAttempts})");
                    await Task.Delay(SaveRetryPause);
                }
            }

            // After three failed writes, nothing in settings refers to the chosen calendar, so the
            // message can say that nothing changed.
            if (!saved)
            {
                Say($"Could not save which calendar to use after {SaveAttempts} attempts. " +
                    "Nothing was changed - the reason is in the log.", bad: true);
                return;
            }

            Logger.Log(had.Length > 0
                ? $"Google calendar switched back to '{liveName}' (id: {k.Id}). Previous calendar left in place (id: {had})."
                : $"Google calendar set to '{liveName}' (id: {k.Id}) from the remembered list.");

            // Changed is only set once the save has succeeded; the displayed name is the live one
            // read from Google.
            Changed = true;
            CurrentName.Text = liveName;
            CurrentId.Text = k.Id;
            BuildKnownRows();

            Say(Ui.T($"Now syncing into '{liveName}'. Getting your current schedule now…"));
            // Disposing the ticker after the sync stops it from posting further progress lines
            // through Say.
            using (new SyncProgressTicker(line => Say(line)))
                Synced = await App.SyncAfterFixAsync();

            Say($"Now syncing into '{liveName}'.{(Synced ? $" {Product.Current.Name} has just run a sync into it." : Ui.T(" Your current schedule arrives on the next sync."))}");
        }
        catch (Exception ex)
        {
            // Any exception, sign-in failures included, is turned into a message by
            // AuthProblem.For.
            Say(AuthProblem.For(ex, "Could not switch: ") + "  Nothing was changed.", bad: true);
        }
        finally
        {
            Working(false);
        }
    }

    void Working(bool on)
    {
        _working = on;
        // Create also waits for a name, not just for this - otherwise unlocking it here would
        // re-enable a button that is still empty.
        CreateButton.IsEnabled = !on && NewName.Text.Trim().Length > 0;
        CloseButton.IsEnabled = !on;
    }

    async void Create_Click(object sender, RoutedEventArgs e)
    {
        // Pressing Create with a blank name does nothing, which matches the button staying
        // disabled for such a name.
        var name = NewName.Text.Trim();
        if (name.Length == 0) return;

        var s = AppSettings.Load();
        var had = s.GetValueOrDefault("GoogleCalendarId", "");

        // When the old calendar is flagged missing, the confirmation shows its id so the user can
        // look for it in Google's trash.
        var recreating = Providers.IsCalendarMissing(s, "google");
        // The restore happens only when an offer exists and Everything is checked.
        var restoreArchive = _offer != null && OptEverything.IsChecked == true;

        var lead =
              recreating
                  ? $"{Product.Current.Name} will create a new Google calendar called '{name}' and start writing " +
                  Ui.T("your schedule into it.\n\n") +
                    "The calendar it was using has already been deleted in Google Calendar, so there is nothing to keep and nothing to switch back to.\n\n" +
                    "The old id, in case you deleted the wrong calendar and want to look for it in Google Calendar's trash:\n" + had + "\n\n"
                  : had.Length > 0
                      ? Ui.T($"{Product.Current.Name} will start writing your schedule into a new Google calendar called '{name}'.\n\n") +
                        "The calendar it uses now stays in Google Calendar with all of its events. Nothing is deleted, and it stays in this window's list of calendars " + Product.Current.Name + " made, so you can switch back to it later.\n\n"
                      : "";

        var confirm = recreating
            ? $"Create '{name}' and start syncing again?"
            : had.Length > 0
                ? $"Create '{name}' and switch to it?"
                : $"Create a Google calendar called '{name}' and sync into it?";

        // The question is the lead text, then the archive confirmation if any, then the confirm
        // line. With no current calendar and no restore, only "Create a Google calendar called 'X'
        // and sync into it?" remains.
        var question = lead +
            (restoreArchive ? _offer!.Confirm + "\n\n" : "") +
            confirm;

        if (System.Windows.MessageBox.Show(this, question,
                "Start a new Google calendar", MessageBoxButton.OKCancel, MessageBoxImage.Warning,
                MessageBoxResult.Cancel) != MessageBoxResult.OK) return;

        // These lines set the flag and buttons directly instead of calling Working, and the
        // branches below decide when Create is enabled again.
        _working = true;
        CreateButton.IsEnabled = false;
        CloseButton.IsEnabled = false;
        Say("Signing in to Google...");
        try
        {
            var path = GoogleSync.FindCredentialsFile();
            if (path == null)
            {
                Say("google_credentials.json not found - Google sync is not set up on this PC yet. Nothing was created.", bad: true);
                // Nothing was created, so Create is re-enabled for another try.
                CreateButton.IsEnabled = true;
                return;
            }

            using var google = await GoogleSync.ConnectAsync(Path.GetFullPath(path), allowPrompt: true);

            Say($"Signed in as {google.SignedInAs}. Creating '{name}'...");
            // From this point the calendar exists in Google, whatever happens afterwards.
            var newId = await google.CreateCalendarAsync(name);

            var saved = false;
            for (var attempt = 1; attempt <= SaveAttempts && !saved; attempt++)
            {
                saved = AppSettings.Update(d =>
                {
                    d["GoogleCalendarId"]   = newId;
                    d["GoogleCalendarName"] = name;
                    d.Remove("GoogleDisplaySig");
                    Providers.ClearCalendarMissing(d, "google");
                    Providers.Enable(d, "google");
                    Providers.ClearSignInRequired(d, "google");
                    GoogleKnownCalendars.RememberNow(d, newId, name, google.SignedInAs);
                });

                if (!saved && attempt < SaveAttempts)
                {
                    Say($"Saving which calendar to use...  (attempt {attempt + 1} of {SaveAttempts})");
                    await Task.Delay(SaveRetryPause);
                }
            }

            // A calendar created in Google but never saved here is orphaned, so stop here, say so
            // plainly, and do not restore into an id that will not be remembered.
            if (!saved)
            {
                Logger.Log($"Google calendar '{name}' (id: {newId}) was CREATED but its id could not be " +
                           $"saved after {SaveAttempts} attempts. Nothing was restored into it, no sync " +
                           "was started, and it is orphaned unless it is deleted in Google Calendar.");

                Say($"'{name}' was created in Google Calendar, but {Product.Current.Name} could not save which calendar " +
                    $"to use. Nothing has been written to it and syncing has not started. Delete " +
                    $"'{name}' in Google Calendar and try again - the reason is in {Product.Current.Name}'s log.", bad: true);
                // Create is re-enabled so the user can try again after deleting the orphaned
                // calendar.
                CreateButton.IsEnabled = true;
                return;
            }

            Logger.Log(had.Length > 0
                ? $"Google calendar switched to '{name}' (id: {newId}). Previous calendar left in place (id: {had})."
                : $"Created Google calendar '{name}' (id: {newId}) and saved it for future runs.");

            Changed = true;
            CurrentName.Text = name;
            CurrentId.Text = newId;
            // Clearing the name fires its TextChanged handler, which disables Create because the
            // name is now empty.
            NewName.Text = "";
            BuildKnownRows();  // the calendar this just switched away from is now offered back

            // The restore lands in the calendar just created.
            var written = 0;
            var failed = 0;
            if (restoreArchive)
            {
                var archive = EventArchive.Load(AppPaths.Archive);
                // Settings are reloaded here so this call sees the new calendar id just saved.
                DisplaySignature.ApplyGoogle(AppSettings.Load());

                // The lock is attempted but not required: if a sync pass holds it, the restore is
                // only logged and goes ahead. The lock is released when the restore block ends.
                using var restoreLock = SyncLock.TryAcquire("google");
                if (!restoreLock.Acquired)
                    Logger.Log("Google restore: a sync pass is running; restoring anyway.");

                foreach (var ev in archive)
                {
                    // A failed event is counted and the loop continues; only the first
                    // Logger.FirstFailuresLogged failures are logged, to keep the log short.
                    try { await google.CreateAsync(ev); written++; }
                    catch (Exception ex)
                    {
                        failed++;
                        if (failed <= Logger.FirstFailuresLogged) Logger.Log($"Google restore: write failed for {ev.Code} ({ev.StartLabel}): {ex.Message}");
                    }

                    // Progress is shown every 20 processed events, for example at 20 and 40 of 45;
                    // the last partial batch gets no progress line.
                    if ((written + failed) % 20 == 0)
                        Say(Ui.T($"Restoring your past trips...  {written + failed:N0} of {archive.Count:N0}"));
                }

                Logger.Log($"Google restore: {written}/{archive.Count} events into '{name}' (id: {newId})" +
                           (failed > 0 ? $", {failed} FAILED" : "") + ".");
            }

            var badNews = false;
            string done;
            if (!restoreArchive)
                done = $"Now syncing into '{name}'.";
            else if (failed > 0)
            {
                // The total shown here comes from the offer's count, while the progress line and
                // the log use the count of the archive loaded here.
                done = Ui.T($"{written:N0} of {_offer!.Count:N0} past trips restored into '{name}' - ") +
                       $"{failed:N0} could not be written, and {Product.Current.Name} cannot retry them into this " +
                       "calendar without duplicating the rest. For a complete one, start another calendar here and choose Everything again.";
                badNews = true;
            }
            else
                done = Ui.T($"{written:N0} past trips restored into '{name}'.");

            // This message appears before the sync starts and is shown as bad news if any restore
            // writes failed.
            Say(done + Ui.T(" Getting your current schedule now…"), bad: badNews);

            using (new SyncProgressTicker(line => Say(line)))
                Synced = await App.SyncAfterFixAsync();

            Say(done + (Synced
                    ? $" {Product.Current.Name} has just run a sync into it."
                    : Ui.T(" Your current schedule arrives on the next sync.")),
                bad: badNews);
        }
        catch (Exception ex)
        {
            // Create is re-enabled so the user can try again.
            Say(AuthProblem.For(ex, "Could not create it: ") + "  Nothing was changed.", bad: true);
            CreateButton.IsEnabled = true;
        }
        finally
        {
            // Only the flag and Close are reset here; the state of the Create button is left as
            // each path set it.
            _working = false;
            CloseButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Bad text gets the error colour at full opacity. Text that SettingsWindow.IsBusyText accepts
    /// gets the second colour at full opacity. Anything else reverts to the default foreground at
    /// 0.7 opacity.
    /// </summary>
    void Say(string text, bool bad = false)
    {
        Status.Text = text;
        var busy = !bad && SettingsWindow.IsBusyText(text);
        Status.Opacity = bad || busy ? 1.0 : 0.7;
        if (bad) Status.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A02216"));
        else if (busy) Status.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#107C10"));
        else Status.ClearValue(TextBlock.ForegroundProperty);
    }

    /// <summary>
    /// Closing goes through the Closing handler, so this does nothing while _working is true.
    /// </summary>
    void Close_Click(object sender, RoutedEventArgs e) => Close();
}
