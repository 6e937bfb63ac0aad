namespace BelsaLor.App;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

/// <summary>
///     Lets the operator choose which of the account's own calendars to sync into, or create a
///     new one and optionally restore the archived history into it.
/// </summary>
public partial class CalendarPickerWindow {
    /// <summary>
    ///     The offer to carry the archive into a created calendar. Null when there is nothing to
    ///     offer; the scope choice is then hidden and only the current schedule is synced.
    /// </summary>
    private readonly ArchiveOffer? _offer;

    /// <summary>
    ///     How many times saving the chosen calendar is attempted before the operator is told it
    ///     could not be saved.
    /// </summary>
    private const int SaveAttempts = 3;

    /// <summary>Pause between tries.</summary>
    private static readonly TimeSpan SaveRetryPause = TimeSpan.FromSeconds(1);

    /// <summary>
    ///     Whether the operator chose a calendar. Kept because <see cref="Window.DialogResult"/>
    ///     reads back as null once the window has closed.
    /// </summary>
    public bool Chose { get; private set; }

    /// <summary>True while a create (and its restore) runs, so editing the name cannot re-enable Create.</summary>
    private bool _creating;

    /// <summary>
    /// Status text decides its own colour, so any later assignment to Status.Text shows up styled
    /// with no extra step at the place that sets it.
    /// </summary>
    public CalendarPickerWindow() {
        InitializeComponent();
        Ui.Apply(this);

        var statusText = DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));
        EventHandler paintStatus = (_, _) => {
            // Busy wording appears in green and fully opaque.
            // Any other wording drops back to the inherited
            // colour at 0.7 opacity.
            if ( SettingsWindow.IsBusyText(Status.Text) ) {
                Status.Foreground = new SolidColorBrush(( Color ) ColorConverter.ConvertFromString("#107C10"));

                Status.Opacity = 1;
            } else {
                Status.ClearValue(TextBlock.ForegroundProperty);

                Status.Opacity = 0.7;
            }
        };
        statusText.AddValueChanged(Status, paintStatus);
        // The descriptor holds its handlers for good, so this one goes when the window closes.
        Closed += (_, _) => statusText.RemoveValueChanged(Status, paintStatus);

        // The archive is read once here to decide whether the scope choice is offered.
        // Create_Click reads the archive again when it restores.
        _offer = ArchiveOfferBuilder.For(EventArchive.Load(AppPaths.Archive));

        // With no offer, only the current schedule can be synced, so the choice is hidden and
        // pinned to that option.
        if ( _offer is null ) {
            ScopePanel.Visibility        = Visibility.Collapsed;
            OptCurrent.IsChecked = true;
        } else {
            EverythingNote.Text = _offer.Note;
        }

        NewName.TextChanged += (_, _) => { CreateButton.IsEnabled = !_creating && NewName.Text.Trim().Length > 0; };

        CalendarList.SelectionChanged += (_, _) => { UseButton.IsEnabled = CalendarList.SelectedItem is Choice; };

        // Loading waits until the window has been shown, so Busy and Status are on screen while
        // the calendars are fetched.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync() {
        try {
            using var graph = await GraphSync.ConnectAsync(AppConfig.ClientId, allowPrompt: true);

            Status.Text = $"Signed in as {graph.SignedInAs}";

            var currentId = AppSettings.Load().GetValueOrDefault("CalendarId", "");

            var calendars = await graph.ListCalendarsAsync();

            var owned = new List<Choice>();

            foreach ( var ( id, name, isDefault ) in calendars ) {
                // Calendars the account can see but does not own are left out, so only owned
                // calendars can be chosen.
                if ( !await graph.IsOwnedCalendarAsync(id) ) {
                    continue;
                }

                var ( count, modified ) = await graph.CalendarStatsAsync(id);

                owned.Add(new Choice(id, name, count, modified, id == currentId));
            }

            // The most recently changed calendar comes first. A calendar with no change date sorts
            // to the end.
            owned = owned.OrderByDescending(c => c.LastModified ?? DateTime.MinValue).ToList();

            Busy.Visibility = Visibility.Collapsed;

            foreach ( var c in owned ) {
                CalendarList.Items.Add(c);
            }

            // This preselects the calendar whose id matches the saved CalendarId. Without a match
            // nothing is selected and Use stays disabled.
            CalendarList.SelectedItem = owned.FirstOrDefault(c => c.InUse);

            if ( owned.Count == 0 ) {
                // An empty list is not an error. The status points the operator at creating a
                // calendar instead.
                Status.Text = $"Signed in as {graph.SignedInAs}. No {Product.Current.Name} " + "calendars on this account yet - create one below.";
            }
        } catch (Exception e) {
            Busy.Text   = "Could not reach your calendars.";
            Status.Text = e.Message;
        }
    }

    private async void Use_Click(Object sender,
                                 RoutedEventArgs e) {
        if ( CalendarList.SelectedItem is Choice c ) {
            await CommitAsync(c.Id, c.Name);
        }
    }

    private async void Create_Click(Object sender,
                                    RoutedEventArgs e) {
        var name = NewName.Text.Trim();

        if ( name.Length == 0 ) {
            return;
        }

        CreateButton.IsEnabled = false;
        Status.Text            = $"Creating '{name}'...";
        _creating              = true;

        try {
            using var graph = await GraphSync.ConnectAsync(AppConfig.ClientId, allowPrompt: true);

            var existing = await graph.ListCalendarsAsync();

            // The name check ignores case. A clash stops the create before any calendar is made.
            if ( existing.Any(c => String.Equals(
                                 c.Name,
                                 name,
                                 StringComparison.OrdinalIgnoreCase
                             )) ) {
                Status.Text = $"A calendar named '{name}' already exists. Pick a different name.";

                CreateButton.IsEnabled = true;

                return;
            }

            var id = await graph.CreateCalendarAsync(name);

            // The archive is restored only when an offer exists and the operator picked the
            // everything option.
            if ( _offer is not null && OptEverything.IsChecked == true ) {
                UseButton.IsEnabled = false;

                var archive = EventArchive.Load(AppPaths.Archive);

                DisplaySignature.ApplyOutlook(AppSettings.Load());

                using var restoreLock = SyncLock.TryAcquire("outlook");

                // Failing to get the lock does not stop the restore. It is logged, and the restore
                // runs alongside the sync pass.
                if ( !restoreLock.Acquired ) {
                    Logger.Log("Calendar create: a sync pass is running; restoring anyway.");
                }

                var written = 0;
                var failed  = 0;

                // Each event is written on its own. One failure does not stop the rest, and only
                // the first three failures are logged, to keep the log short.
                foreach ( var ev in archive ) {
                    try {
                        await graph.CreateAsync(ev);

                        written++;
                    } catch (Exception ex) {
                        failed++;

                        if ( failed <= Logger.FirstFailuresLogged ) {
                            Logger.Log($"Calendar create: write failed for {ev.Code} " + $"({ev.StartLabel}): {ex.Message}");
                        }
                    }

                    // Progress updates every 20 events. For example, with 45 events the status
                    // shows 20 and then 40. Because failures count as progress, the count always
                    // moves.
                    if ( ( written + failed ) % 20 == 0 ) {
                        Status.Text = $"Restoring your history...  {written + failed:N0} of {archive.Count:N0}";
                    }
                }

                Logger.Log($"Calendar create: restored {written}/{archive.Count} into '{name}'" + ( failed > 0
                               ? $", {failed} FAILED"
                               : "" ) + ".");

                // A partial restore is not bound. Writing into the same calendar again would
                // duplicate the events that did go in, so the operator has to create another
                // calendar or pick an existing one.
                if ( failed > 0 ) {
                    Status.Text = $"{written:N0} of {archive.Count:N0} restored - {failed:N0} could not be " + $"written. '{name}' exists but is incomplete; {Product.Current.Name} cannot retry into it " + "without duplicating the rest. Create another one to try again, or use it " + Ui.T("as it is - your current schedule will still sync.");

                    CreateButton.IsEnabled = true;

                    UseButton.IsEnabled = CalendarList.SelectedItem is Choice;

                    return;
                }
            }

            await CommitAsync(id, name);
        } catch (Exception ex) {
            // Any failure from sign-in, listing, creating or restoring lands here and turns Create
            // back on, and Use too while a calendar is selected.
            Status.Text = AuthProblem.For(ex, "Could not create it: ");

            CreateButton.IsEnabled = true;

            UseButton.IsEnabled = CalendarList.SelectedItem is Choice;
        } finally {
            _creating = false;
        }
    }

    /// <summary>
    ///     Records the chosen calendar as the one to use, retrying the save a few times. Only
    ///     once the save has succeeded does the window close with a result; otherwise the reason
    ///     is shown and the buttons come back.
    /// </summary>
    private async Task<Boolean> CommitAsync(String id,
                                            String name) {
        var saved = false;

        // The loop stops at the first successful save or after SaveAttempts tries. With 3 tries
        // and a 1 second pause, it waits at most about 2 seconds.
        for ( var attempt = 1; attempt <= SaveAttempts && saved == false; attempt++ ) {
            saved = AppSettings.Update(d => {
                d["CalendarId"] = id;

                d["CalendarName"] = name;

                // This drops the stored display signature, which applies to the previous calendar.
                d.Remove("OutlookDisplaySig");

                // Binding a calendar also clears the missing-calendar and sign-in-required flags
                // and enables the provider, all in the same save.
                Providers.ClearCalendarMissing(d, "outlook");

                Providers.Enable(d, "outlook");

                Providers.ClearSignInRequired(d, "outlook");
            });

            // There is no pause after the last attempt, so failure is reported straight away.
            if ( saved == false && attempt < SaveAttempts ) {
                Status.Text = $"Saving which calendar to use...  (attempt {attempt + 1} of {SaveAttempts})";

                await Task.Delay(SaveRetryPause);
            }
        }

        if ( saved == false ) {
            Logger.Log($"Outlook calendar '{name}' (id: {id}) could not be saved as the one to " + $"use after {SaveAttempts} attempts. Nothing was bound and syncing was not started.");

            Status.Text = $"{Product.Current.Name} could not save '{name}' as the calendar to use, so nothing has been " + $"bound and syncing has not started. Try again - the reason is in {Product.Current.Name}'s log.";

            UseButton.IsEnabled    = CalendarList.SelectedItem is Choice;
            CreateButton.IsEnabled = true;

            return false;
        }

        // Chose is set before closing because callers read it after the window has gone.
        Chose        = true;
        DialogResult = true;

        Close();
        return true;
    }

    private void Cancel_Click(Object sender,
                              RoutedEventArgs e) { Close(); }

    /// <summary>
    ///     One calendar the account owns, with enough about it to choose sensibly. The id is kept
    ///     rather than the display name: names repeat, ids do not.
    /// </summary>
    private sealed record Choice(String Id,
                                 String Name,
                                 Int32 Count,
                                 DateTime? LastModified,
                                 Boolean InUse) {
        /// <summary>
        ///     The row shown in the list: the name, the number of events and how recently it
        ///     changed, with a suffix marking the calendar already in use.
        /// </summary>
        public override String ToString() {
            // The count is always shown, in singular or plural, for example "1 event" or "12
            // events". The age is added only when a change date is known.
            var detail = new List<String>();

            detail.Add($"{Count} event{( Count == 1
                           ? ""
                           : "s" )}");

            if ( LastModified is { } modified ) {
                detail.Add("updated " + StatusReport.AgeLabelFor(modified));
            }

            var line = $"{Name}  —  {String.Join(", ", detail)}";

            return InUse
                ? $"{line}   (currently in use)"
                : line;
        }
    }
}
