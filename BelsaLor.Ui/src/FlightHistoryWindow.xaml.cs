using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;

namespace BelsaLor.App;

/// <summary>
/// Where your flight history lives, how big it is, and a way to keep a copy
/// outside this program's own folders.
/// </summary>
public partial class FlightHistoryWindow : Window
{
    /// <summary>True while a put back is running, so the window refuses to be
    /// closed until it has finished.</summary>
    bool _busy;

    public FlightHistoryWindow()
    {
        InitializeComponent();
        Ui.Apply(this);

        var (events, bytes, oldest, newest) = EventArchive.Stats(AppPaths.Archive);
        // The size is whole kilobytes rounded down by integer division; e.g. 5000 bytes shows as 4
        // KB.
        Summary.Text = events == 0
            ? "Nothing recorded yet"
            : $"{events:N0} event{(events == 1 ? "" : "s")}  ·  {bytes / 1024:N0} KB";
        Span.Text = oldest is { } a && newest is { } b
            ? $"{a:d MMM yyyy} to {b:d MMM yyyy}"
            : Ui.T("The archive fills in on the next pass where your schedule changes.");

        // The second location is shown only when it is non-empty; otherwise just the main archive
        // path is listed.
        Where.Text = AppPaths.DocumentsArchive is { Length: > 0 } also
            ? $"{AppPaths.Archive}\nAlso kept up to date at {also}"
            : AppPaths.Archive;
        SaveButton.IsEnabled = events > 0;

        // The button for each provider shows when syncing to it is switched on.
        ApplyPutBack(busy: false, have: events > 0);

        // Don't let the window be closed out from under a put back in flight.
        Closing += (_, e) =>
        {
            // Cancelling here keeps the window open; the finally in PutBackAsync clears _busy once
            // the run ends.
            if (_busy) e.Cancel = true;
        };
    }

    /// <summary>Show a "put it back" button only for a provider that is switched
    /// on, and enable it only when a calendar is chosen, there is history to put
    /// back and a write isn't already under way.</summary>
    void ApplyPutBack(bool busy, bool have)
    {
        var cfg = AppSettings.Load();
        static bool On(string key, Dictionary<string, string> c) => SettingsSchema.Effective(c, key) == "1";
        PutBackOutlook.Visibility = On("SyncOutlook", cfg) ? Visibility.Visible : Visibility.Collapsed;
        PutBackGoogle.Visibility = On("SyncGoogle", cfg) ? Visibility.Visible : Visibility.Collapsed;
        // Enabled needs all four: not busy, history present, the provider switched on and a
        // calendar id saved for it.
        PutBackOutlook.IsEnabled = !busy && have && On("SyncOutlook", cfg)
            && cfg.GetValueOrDefault("CalendarId", "").Length > 0;
        PutBackGoogle.IsEnabled = !busy && have && On("SyncGoogle", cfg)
            && cfg.GetValueOrDefault("GoogleCalendarId", "").Length > 0;
    }

    /// <summary>The calendar a put back targeted no longer exists. Say so rather
    /// than reporting a successful, empty write, and offer to start a new
    /// calendar to restore onto.</summary>
    void ShowGone(string provider, string label, string calName)
    {
        Show(false, $"The {label} calendar '{calName}' no longer exists, so nothing was written. "
                    + "Start a new calendar and choose Everything to put your history into it.");
        // Read by ResultAction_Click to choose between the Google and Outlook calendar windows.
        _goneProvider = provider;
        ResultAction.Visibility = Visibility.Visible;
        // Re-measures the height because the action button just became visible below the message.
        SizeToContent = SizeToContent.Height;
    }

    /// <summary>Start a new calendar for this provider.</summary>
    void ResultAction_Click(object sender, RoutedEventArgs e)
    {
        if (_goneProvider == "google")
            new GoogleCalendarWindow { Owner = this }.ShowDialog();
        else
            new CalendarPickerWindow { Owner = this }.ShowDialog();

        ResultBox.Visibility = Visibility.Collapsed;
        // The calendar choice may have changed in the dialog, so settings and archive stats are
        // read again before the buttons are reset.
        ApplyPutBack(busy: false, have: EventArchive.Stats(AppPaths.Archive).Count > 0);
    }

    void SetBusy(bool on)
    {
        _busy = on;
        // The archive is re-read on each call, so an archive that changed meanwhile is reflected
        // when the buttons come back.
        var have = EventArchive.Stats(AppPaths.Archive).Count > 0;
        ApplyPutBack(on, have);
        SaveButton.IsEnabled = !on && have;
    }

    async void PutBackOutlook_Click(object sender, RoutedEventArgs e) => await PutBackAsync("outlook");
    async void PutBackGoogle_Click(object sender, RoutedEventArgs e) => await PutBackAsync("google");

    /// <summary>
    /// Recreate, in the calendar the sync writes to, any archived event that the
    /// calendar is missing - nothing else.
    ///
    /// Takes the same single-run lock a sync does; if a sync is already running
    /// for this provider, nothing is done and the user is asked to try again.
    /// </summary>
    async System.Threading.Tasks.Task PutBackAsync(string provider)
    {
        bool google = provider == "google";
        string label = google ? "Google Calendar" : "Outlook";
        var cfg = AppSettings.Load();
        string calId = cfg.GetValueOrDefault(google ? "GoogleCalendarId" : "CalendarId", "");
        string calName = cfg.GetValueOrDefault(google ? "GoogleCalendarName" : "CalendarName", "");

        if (calId.Length == 0)
        {
            Show(false, "No " + label + " calendar is chosen yet - choose one first.");
            return;
        }
        var archive = EventArchive.Load(AppPaths.Archive);
        if (archive.Count == 0)
        {
            Show(null, "There is no history to put back yet.");
            return;
        }
        // Cancel is the default button, so anything but an explicit OK (including closing the box)
        // leaves the calendar untouched.
        if (MessageBox.Show(this,
                $"Put your history back into the {label} calendar '{calName}'?\n\n"
                + "Only past events the calendar is missing are added. Nothing already there "
                + "is changed, nothing is removed, and syncing carries on as before.",
                "Put history back", MessageBoxButton.OKCancel, MessageBoxImage.Question,
                MessageBoxResult.Cancel) != MessageBoxResult.OK)
            return;

        // Set before the first await so the Closing handler refuses to close the window while the
        // put back is in progress.
        SetBusy(true);
        Show(null, "Signing in to " + label + "...");
        // Declared outside the try so the finally can dispose whichever provider connection was
        // opened, including on the early returns after sign-in.
        IDisposable? connection = null;
        try
        {
            // Same single-run lock a sync takes; if a sync holds it, don't wait.
            using var gate = SyncLock.TryAcquire(provider);
            // The lock is not waited for: a running sync makes this return at once, and the using
            // still releases the gate on every path.
            if (gate.Acquired is false)
            {
                Show(false, "A sync is running right now - try again in a moment.");
                return;
            }

            // Sign in and make sure the chosen calendar can still be used before
            // anything is written to it.
            List<CalEvent> missing;
            Func<CalEvent, System.Threading.Tasks.Task> create;
            if (google)
            {
                var credentials = GoogleSync.FindCredentialsFile();
                if (credentials is null)
                {
                    Show(false, "google_credentials.json not found - Google sync is not set up on this PC yet. Nothing was written.");
                    return;
                }
                var googleSync = await GoogleSync.ConnectAsync(Path.GetFullPath(credentials),
                    allowPrompt: true, CancellationToken.None);
                connection = googleSync;
                // Checked before UseCalendarId so a deleted calendar is reported through ShowGone
                // instead of being written to.
                if (await googleSync.IsCalendarGoneAsync(calId, CancellationToken.None))
                {
                    ShowGone(provider, label, calName);
                    return;
                }
                googleSync.UseCalendarId(calId);
                DisplaySignature.ApplyGoogle(cfg);

                var owned = await googleSync.GetOwnedEventsAsync(CancellationToken.None);
                // Missing compares the archive against the keys of events already in the calendar,
                // so pressing the button again only retries what is still absent.
                missing = HistoryRestore.Missing(archive, owned.Keys);
                create = ev => googleSync.CreateAsync(ev, CancellationToken.None);
            }
            else
            {
                var graph = await GraphSync.ConnectAsync(AppConfig.ClientId,
                    allowPrompt: true, CancellationToken.None);
                connection = graph;
                // No calendar to use any more: nothing is written.
                if (await graph.TryUseCalendarIdAsync(calId, CancellationToken.None) is null)
                {
                    ShowGone(provider, label, calName);
                    return;
                }
                DisplaySignature.ApplyOutlook(cfg);

                var owned = await graph.GetOwnedEventsAsync(known: null, CancellationToken.None);
                missing = HistoryRestore.Missing(archive, owned.Keys);
                create = ev => graph.CreateAsync(ev, CancellationToken.None);
            }

            if (missing.Count == 0)
            {
                Show(true, $"'{calName}' already holds all {archive.Count:N0} past events. Nothing needed putting back.");
                Logger.Log($"History put-back into {label} '{calName}': nothing missing ({archive.Count} archived).");
                return;
            }

            // One at a time, and every failure accounted for, so the result shows
            // how much could not be written rather than stopping at the first error.
            int written = 0, failed = 0;
            foreach (var ev in missing)
            {
                // A failed write is counted and the loop moves on, so one bad event does not stop
                // the rest from being put back.
                try { await create(ev); written++; }
                catch (Exception wex)
                {
                    failed++;
                    // Only the first three failures are logged in detail; later ones are still
                    // counted in failed and reported in the summary below.
                    if (failed <= Logger.FirstFailuresLogged) Logger.Log($"History put-back: write failed for {ev.Code} ({ev.StartLabel}): {wex.Message}");
                }
                // Refreshes the progress text every fifth attempt and once more on the last, so
                // the final count always shows; e.g. 12 missing shows 5, 10 and 12 of 12.
                if ((written + failed) % 5 == 0 || written + failed == missing.Count)
                    Show(null, $"Putting back...  {written + failed:N0} of {missing.Count:N0}");
            }

            Logger.Log($"History put-back into {label} '{calName}': {written} of {missing.Count} missing events written"
                       + (failed > 0 ? $", {failed} FAILED" : "") + $" ({archive.Count} archived in all).");
            if (failed == 0)
                Show(true, $"{written:N0} past event{(written == 1 ? "" : "s")} put back into '{calName}'.");
            else
                Show(false, $"{written:N0} of {missing.Count:N0} put back into '{calName}'; {failed:N0} could not be written. "
                            + "Press the button again to retry just the ones still missing.");
        }
        catch (Exception ex)
        {
            Show(false, AuthProblem.For(ex, "Could not put it back: "));
        }
        finally
        {
            connection?.Dispose();
            // Runs on every path, including the early returns inside the try, so the buttons come
            // back and the window can be closed again.
            SetBusy(false);
        }
    }

    void Save_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = Ui.T($"{Product.Current.Name} flight history {DateTime.Now:yyyy-MM-dd}.ics"),
            DefaultExt = ".ics",
            Filter = "Calendar file (*.ics)|*.ics|All files (*.*)|*.*",
            Title = Ui.T("Save a copy of your flight history")
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // Overwrites an existing file at the chosen path; the save dialog has already had the
            // user confirm the name.
            File.Copy(AppPaths.Archive, dlg.FileName, overwrite: true);
            // Size is read back from the written copy, not the archive, so the message reports
            // what actually landed on disk.
            var kb = new FileInfo(dlg.FileName).Length;
            Show(true, $"Saved {kb / 1024:N0} KB to {dlg.FileName}");
            Logger.Log(Ui.T($"Flight history copied to {dlg.FileName} ({kb:N0} bytes)."));
        }
        catch (Exception ex)
        {
            Show(false, "Could not save it: " + ex.Message);
        }
    }

    /// <summary>Which provider's calendar the result is about - so the one button
    /// this window can offer (start a new calendar) knows which window to open.</summary>
    string _goneProvider = "";

    /// <summary>null = plain notice (a busy message gets green text),
    /// true = success, false = problem.</summary>
    void Show(bool? ok, string message)
    {
        ResultText.Text = message;
        ResultBox.Visibility = Visibility.Visible;
        // Hidden unless a caller asks for it (ShowGone does).
        ResultAction.Visibility = Visibility.Collapsed;

        // A null ok whose text counts as busy text is shown in green on the neutral grey box;
        // other plain notices use dark grey text.
        var (border, bg, fg) = ok switch
        {
            true => ("#107C10", "#F1F8F1", "#0B5A0B"),
            false => ("#C42B1C", "#FDF3F2", "#A02216"),
            _ when SettingsWindow.IsBusyText(message) => ("#9E9E9E", "#F3F3F3", "#107C10"),
            _ => ("#9E9E9E", "#F3F3F3", "#444444"),
        };
        ResultBox.BorderBrush = Brush(border);
        ResultBox.BorderThickness = new Thickness(1);
        ResultBox.Background = Brush(bg);
        ResultText.Foreground = Brush(fg);
        SizeToContent = SizeToContent.Height;
    }

    static SolidColorBrush Brush(string hex) =>
        new((Color)ColorConverter.ConvertFromString(hex));

    void Close_Click(object sender, RoutedEventArgs e) => Close();
}
