using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace BelsaLor.App;

/// <summary>
/// Recreates the Outlook calendar when it has been deleted by hand.
/// </summary>
/// <remarks>
/// <para>
/// This window exists because deleting a calendar is both easy to do by accident
/// and not something the state can detect. The obvious recovery - run a sync -
/// cannot work: the calendar is gone, so every write fails, and worse, nothing
/// fails in a way that says so. The state file still records the old calendar's
/// id, and for the outlook-only companies that state is the deduplication memory,
/// so a sync would see events it believed were already there and quietly report
/// success while Outlook stayed empty. So the fix has to clear the state first,
/// which is what distinguishes it from "Choose a calendar...".
/// </para>
/// <para>
/// Two ways to do it, offered as radios. "Fill outlook calendar" restores the
/// archive and then brings it up to date with the feed - complete history for
/// users where the archive is all there is. The second is the quick path: just
/// create it and fill it from whatever the feed still holds.
/// </para>
/// </remarks>
public partial class RebuildWindow : Window
{
    private readonly string _oldName;

    /// <summary>Recreate the calendar named in settings and restore from the archive.</summary>
    public RebuildWindow()
    {
        this.InitializeComponent();
        Ui.Apply(this);
        var state = AppSettings.Load();
        // A missing CalendarName reads as empty, which switches the intro to its wording that
        // doesn't name a calendar.
        _oldName = state.GetValueOrDefault("CalendarName", "");

        // With no saved name, the provider's default name is offered instead.
        NameBox.Text = _oldName.Length > 0 ? _oldName : FeedProvider.Current.DefaultCalendarName;
        Intro.Text = (_oldName.Length > 0
            ? $"The calendar '{_oldName}' no longer exists, so nothing is being written. "
            : "Your Outlook calendar no longer exists, so nothing is being written. ") +
            $"This creates it again and fills it back in.";

        // Neither option means anything until we know how much the archive holds,
        // so the choice stays closed until that lands.
        EverythingNote.Text = "Checking what your archive holds...";
        OptEverything.IsEnabled = false;
        GoButton.IsEnabled = false;
        Loaded += async (_, _) => await DescribeAsync();
    }

    // Names how much the archive holds, and what the two actions differ on,
    // so the choice is about something rather than a blank box.
    private async Task DescribeAsync()
    {
        // An empty archive skips the feed check entirely and forces the current-schedule option.
        // "Fill outlook calendar" stays disabled because restoring nothing would only repeat the
        // option below.
        var held = EventArchive.Load(AppPaths.Archive);
        if (held.Count == 0)
        {
            EverythingNote.Text = "Your archive is empty, so this is the same as the option below.";
            OptCurrent.IsChecked = true;
            GoButton.IsEnabled = true;
            return;
        }

        // Any early return or exception below leaves both options and Rebuild disabled, so the
        // window cannot go on without a readable current schedule.
        try
        {
            var credential = VelranexFetcher.LoadCredential();
            if (credential is null)
            {
                Show(false, Ui.T("No VELRANEX+ password is stored yet. Set that up first."));
                return;
            }
            var result = await VelranexFetcher.FetchAsync(credential);
            if (result.Status != VelranexFetcher.FetchStatus.Ok)
            {
                Show(false, Ui.T("Could not reach United, and a rebuild needs your current schedule ") +
                    "to work from. Nothing was changed - try again shortly.");
                return;
            }

            // UIDs are compared ordinally, so two UIDs that differ only in case count as different
            // events.
            var feedUids = IcsParser.Parse(result.Ics!).Select(e => e.Uid).ToHashSet(StringComparer.Ordinal);
            var cutoff = DateTime.Today.AddDays(-7);
            bool Aged(CalEvent e) => !feedUids.Contains(e.Uid) &&
                CalEvent.DateFromUid(e.Uid) is { } d && d < cutoff;

            // An archived event counts as aged only if its UID is missing from today's feed and
            // the date read from that UID is more than seven days before today. Events with no
            // date in the UID never count. For example, if today is 20 March the cutoff is 13
            // March, so a trip on the 10th that is no longer in the feed counts, and one on the
            // 15th does not.
            var agedCount = held.Count(Aged);
            // Events without a start time still count in the total but are left out of the date
            // range. If none has a start, the range is omitted rather than calling Min on an empty
            // list, which would throw.
            var span = held.Where(e => e.Start.HasValue).Select(e => e.Start!.Value).ToList();
            EverythingNote.Text = span.Count > 0
                ? $"Your whole archive — {held.Count:N0} events, {span.Min():d MMM yyyy} to {span.Max():d MMM yyyy}. "
                : $"Your whole archive — {held.Count:N0} events. ";
            EverythingNote.Text += agedCount > 0
                ? Ui.T($"That includes {agedCount:N0} older trip{(agedCount == 1 ? "" : "s")} United no longer publishes.")
                : Ui.T("Nothing in it has aged out of United's feed yet, so today both options give the same result.");
            OptEverything.IsEnabled = true;
            GoButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            Show(false, ex.Message);
        }
    }

    private async void Go_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        if (name.Length == 0) { Show(false, "Give the calendar a name."); return; }

        GoButton.IsEnabled = false;
        Show(null, "Signing in to Microsoft...");

        try
        {
            using var graph = await GraphSync.ConnectAsync(AppConfig.ClientId, allowPrompt: true);

            // A second sync onto a leftover calendar of the same name is exactly the
            // state this window exists to prevent, so refuse rather than proceed.
            var existing = await graph.ListCalendarsAsync();
            // The name check ignores case, so "Trips" blocks "trips". Returning here comes before
            // any calendar is created or any state is changed.
            if (existing.Exists(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                Show(false, $"A calendar named '{name}' already exists in Outlook. Outlook allows " +
                    $"two calendars to share a name, so this may not be the one {Product.Current.Name} " +
                    "was using. Pick a different name, or use Choose a calendar to point at the existing one.");
                GoButton.IsEnabled = true;
                return;
            }

            // From here on, a failure leaves the new calendar in Outlook while settings still hold
            // the old id and name. A retry will then be refused by the name check above unless a
            // different name is given.
            var calendarId = await graph.CreateCalendarAsync(name);
            Show(null, $"Created '{name}'.");
            Logger.Log($"Rebuild: recreated calendar '{name}'.");

            // The written count stays 0 on the current-schedule path. That routes an Ok result to
            // the "created and filled" message instead of the "events restored" one.
            int written = 0, failed = 0, archiveCount = 0;
            if (OptEverything.IsChecked == true)
            {
                // Same signature as the forward writes, so a restored event and a
                // newly synced one look alike and are not duplicated on the next pass.
                DisplaySignature.ApplyOutlook(AppSettings.Load());

                var archive = EventArchive.Load(AppPaths.Archive);
                archiveCount = archive.Count;
                // If another sync pass holds the outlook lock, the restore still goes ahead; the
                // lock is released when the block ends, before the sync pass below runs.
                using (var restoreLock = SyncLock.TryAcquire("outlook"))
                {
                    if (!restoreLock.Acquired)
                    {
                        Logger.Log("Rebuild: a sync pass is running; restoring anyway.");
                    }
                    foreach (var past in archive)
                    {
                        // A failed write is counted and skipped, so one bad event does not stop
                        // the restore. Only the first three failures are logged, which keeps a
                        // large failing archive from flooding the log.
                        try { await graph.CreateAsync(past); written++; }
                        catch (Exception ex)
                        {
                            failed++;
                            if (failed <= Logger.FirstFailuresLogged) Logger.Log($"Rebuild: write failed for {past.Code} ({past.StartLabel}): {ex.Message}");
                        }
                        // Progress updates every 20 events attempted, counting failures too. For
                        // example, with 250 events the user sees updates at 20, 40 and so on up to
                        // 240, and no update at 250.
                        if ((written + failed) % 20 == 0)
                            Show(null, $"Restoring your history...  {written + failed:N0} of {archive.Count:N0}");
                    }
                    Logger.Log($"Rebuild: restored {written}/{archive.Count} from archive" +
                        (failed > 0 ? $", {failed} FAILED" : "") + ".");
                }
            }

            // Settings are written only after the calendar exists and any restore is finished. The
            // pass below then targets the new id and starts without the old signature.
            AppSettings.Update(dict =>
            {
                dict["CalendarId"] = calendarId;
                dict["CalendarName"] = name;
                // The rebuilt calendar is a clean slate, so the signature downgrade
                // question is answered afresh by the pass that follows.
                dict.Remove("OutlookDisplaySig");
                // A deleted calendar is the one remedy this state can be recovered from,
                // so a recovery leaves nothing behind saying the sync is broken.
                Providers.ClearCalendarMissing(dict, "outlook");
            });

            // Either option runs a pass to bring the calendar up to date with
            // the feed, so it is not left empty looking as if nothing happened.
            Show(null, Ui.T("Bringing it up to date with your current schedule..."));
            SyncResult pass;
            using (var _ = new SyncProgressTicker(line => Show(null, line)))
                pass = await SyncPass.RunAsync(true);
            var failedNote = failed > 0
                ? $" {failed:N0} of {archiveCount:N0} archived events could not be written - " +
                  "run Rebuild again to fill the gaps. Nothing duplicates: writes are keyed by UID."
                : "";

            // Busy still counts as success because a running pass will fill the calendar. Any
            // archive write failure turns the result red even when the sync itself succeeded.
            var ok = failed == 0 && pass is SyncResult.Ok or SyncResult.Busy;
            var message = pass switch
            {
                SyncResult.Ok when written > 0 =>
                    $"{written:N0} events restored into '{name}', and your current " + Ui.T("schedule is up to date."),
                SyncResult.Ok => Ui.T("'" + name + "' was created and filled with your current schedule."),
                SyncResult.Busy =>
                    Ui.T("'" + name + "' was created. A sync was already running, so your schedule ") +
                    "will finish filling in shortly.",
                SyncResult.OutlookOff =>
                    $"'{name}' was created and the archive restored, but Outlook syncing " +
                    Ui.T("is turned off, so your current schedule was not added. Turn it on in ") +
                    "Settings, under Calendar.",
                SyncResult.NotSignedIn =>
                    $"'{name}' was created and the archive restored, but Outlook needs " +
                    Ui.T("signing in again, so your current schedule was not added. Press ") +
                    "Sync now on the main window to sign in.",
                _ =>
                    $"'{name}' was created, but the sync did not finish. Check the log on the main window.",
            };
            // The "Done." prefix is added only when ok is true, so a partial result never reads as
            // finished.
            Show(ok, (ok ? "Done. " : "") + message + failedNote);
            Hint.Text = "You can close this window.";
            CancelButton.Content = "Close";
        }
        catch (Exception ex)
        {
            Show(false, $"Could not rebuild: {ex.Message}");
            // Rebuild is enabled again so the user can retry after a sign-in or network error. The
            // calendar may already have been created by then.
            GoButton.IsEnabled = true;
        }
    }

    // Green for success, red for failure, neutral grey for in-progress.
    // Plain terms, no jargon, progress explains what it is doing without technical terms.
    private void Show(bool? ok, string message)
    {
        ResultText.Text = message;
        ResultBox.Visibility = Visibility.Visible;
        // In-progress messages that IsBusyText recognises keep the grey box but turn the text
        // green.
        var (stroke, fill, textColor) = ok switch
        {
            true => ("#107C10", "#F1F8F1", "#0B5A0B"),
            false => ("#C42B1C", "#FDF3F2", "#A02216"),
            _ => SettingsWindow.IsBusyText(message)
                ? ("#9E9E9E", "#F3F3F3", "#107C10")
                : ("#9E9E9E", "#F3F3F3", "#444444"),
        };
        ResultBox.BorderBrush = Brush(stroke);
        ResultBox.BorderThickness = new Thickness(1);
        ResultBox.Background = Brush(fill);
        ResultText.Foreground = Brush(textColor);
        // Let the user actually see each step rather than the window freezing
        // while a consent prompt is open somewhere behind it.
        Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
    }
    
    private static SolidColorBrush Brush(string hex) =>
        new((Color)ColorConverter.ConvertFromString(hex)!);
    
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
