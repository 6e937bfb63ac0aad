using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BelsaLor.App;

/// <summary>
/// The app's home screen: everything in one window, opened by double-clicking the
/// tray icon. It shows the current state and offers the fix most likely to help.
/// </summary>
public partial class MainWindow : Window
{
    private readonly DispatcherTimer _timer = new();
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(10);

    /// <summary>Which tray icon is currently drawn, so it is only switched when the state changes.</summary>
    private TrayIconKind? _iconKind;

    /// <summary>
    /// A message that belongs to what was just clicked. It holds through the status
    /// refreshes for a while and expires on its own, so a sync notice from an hour ago
    /// is not still on screen.
    /// </summary>
    private string? _note;
    /// <summary>
    /// Only meaningful while _note is not null; the note counts as shown only while DateTime.Now is
    /// before this.
    /// </summary>
    private DateTime _noteUntil;

    /// <summary>
    /// Shows a message about what was just clicked, drawn as a note in bold and red,
    /// and keeps it for <see cref="NoteLife"/>.
    /// </summary>
    private void Note(string text)
    {
        _note = text;
        // Local time, compared with DateTime.Now in Refresh, so the note lasts two minutes from
        // the click.
        _noteUntil = DateTime.Now + NoteLife;
        Detail.Text = text;
        Detail.FontWeight = FontWeights.Bold;
        // Set here as well as in Refresh, so the note turns red at once instead of at the next
        // tick.
        Detail.Foreground = Brush(NoteRed);
    }

    private static readonly TimeSpan NoteLife = TimeSpan.FromMinutes(2);
    private const string NoteRed = "#A02216";

    private enum FixAction { None, Password, Rebuild, GoogleCalendar, ChooseProviders, License }
    private FixAction _fix = FixAction.None;
    /// <summary>
    /// Null until the first warning; ShouldWarnStopped gets it so the stopped-schedule balloon is
    /// not raised on every tick.
    /// </summary>
    private DateTime? _lastStopWarning;

    /// <summary>Builds the window from XAML and wires up its timer and visibility refresh.</summary>
    public MainWindow()
    {
        InitializeComponent();
        // The log echo goes off before the first Refresh, so lines written while the window exists
        // reach the log box and not a balloon.
        Ui.Apply(this);

        // The window has its own log box; the tray balloon is for when it is closed.
        Logger.Echo = null;

        Closing += OnClosing;

        _timer.Interval = RefreshInterval;
        // The tick runs on the UI thread, so Refresh can touch the controls directly.
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();

        Refresh();
        // A hidden window skips reading the log, so it is refreshed again the moment it is shown.
        IsVisibleChanged += (_, _) => { if (IsVisible) Refresh(); };
    }

    /// <summary>
    /// Closing the window hides it rather than ending the app, so the tray app keeps
    /// going; only an actual exit request is allowed through.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Only an exit that App has flagged gets through; every other close, including Alt+F4, is
        // turned into a hide.
        if (Application.Current is App { IsExiting: true })
        {
            return;
        }

        e.Cancel = true;
        Hide();
    }

    /// <summary>Runs the Sync now button's handler, for the single-instance wake-up.</summary>
    internal void SyncNow() => SyncButton_Click(this, new RoutedEventArgs());

    /// <summary>Re-reads the status for the single-instance wake-up.</summary>
    internal void RefreshNow() => Refresh();

    private void Exit_Click(object sender, RoutedEventArgs e)
        => (Application.Current as App)?.ConfirmThenExit();

    private void HelpButton_Click(object sender, RoutedEventArgs e)
        => App.OpenHelp();

    private async void FixButton_Click(object sender, RoutedEventArgs e)
    {
        // Set only when the fix dialog reports success, so a cancelled dialog does not start a
        // sync.
        var signedIn = false;
        switch (_fix)
        {
            case FixAction.Password:
                var credentials = new CredentialWindow { Owner = this };
                credentials.ShowDialog();
                signedIn = credentials.Saved;
                break;
            case FixAction.Rebuild:
                // The rebuild dialog gives back no result, so no sync follows it here.
                new RebuildWindow { Owner = this }.ShowDialog();
                break;
            case FixAction.ChooseProviders:
                SettingsWindow.Open(this, Refresh, SettingGroup.Choice);
                break;
            case FixAction.License:
                SettingsWindow.Open(this, Refresh, SettingGroup.Licence);
                break;
            case FixAction.GoogleCalendar:
                var created = new GoogleCalendarWindow { Owner = this };
                created.ShowDialog();
                // A calendar that has just been created is synced straight away, so its
                // owner is not left looking at the same problem screen until something
                // else triggers a refresh.
                signedIn = created.SyncStillNeeded;
                break;
            default:
                var picker = new CalendarPickerWindow { Owner = this };
                picker.ShowDialog();
                signedIn = picker.Chose;
                break;
        }

        // Settings are read again after the dialog, which may have switched every provider off;
        // with none on there is nothing to sync.
        if (signedIn && Providers.Any(AppSettings.Load()))
        {
            Note("Syncing now…");
            try
            {
                await App.SyncAfterFixAsync();
            }
            catch (Exception ex)
            {
                Note("The sync failed: " + ex.Message);
            }
        }

        // Always runs, even after a cancel, so the banner and buttons match the new settings.
        Refresh();
    }

    private async void AltButton_Click(object sender, RoutedEventArgs e)
    {
        // On the licence screen the secondary button opens the page where a license
        // key is bought.
        if (_fix == FixAction.License)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = AppConfig.BuyUrl, UseShellExecute = true });
            }
            catch
            {
                Note("Could not open a browser - go to " + AppConfig.BuyUrl + " for a license key.");
            }

            return;
        }

        // Any fix other than the licence reaches here, because the Alt button is only shown for
        // the licence and missing-Outlook-calendar cases.
        var picker = new CalendarPickerWindow { Owner = this };
        picker.ShowDialog();
        if (picker.Chose)
        {
            Note("Calendar chosen - syncing now…");
            try
            {
                await App.SyncAfterFixAsync();
            }
            catch (Exception ex)
            {
                Note("The sync failed: " + ex.Message);
            }
        }

        Refresh();
    }

    private async void SyncButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabled for the whole run, so a second press cannot start while this one is awaited;
        // finally always turns it back on.
        SyncButton.IsEnabled = false;
        var was = SyncButton.Content;
        SyncButton.Content = "Syncing...";
        try
        {
            if (!Licence.Current().AllowsSync)
            {
                // The return still goes through finally, which restores the button and refreshes.
                return;   // the screen already says so, and the form is open to fix it
            }

            // Through the same loop as the background syncs, so a press cannot run a
            // second sync against a calendar the first is still writing.
            var loop = (Application.Current as App)?.Loop;
            // The direct RunAsync call is used only when no App loop exists.
            var result = loop is not null
                ? await loop.RunNowAsync(ignoreRateLimit: true)
                : await SyncInvocation.RunAsync(ignoreRateLimit: true);
            // A null result means the loop refused to start because a sync was already running.
            if (result is null)
            {
                Note("A sync is already running - this will finish in a moment.");
                return;
            }

            switch (result.Needs())
            {
                case SyncPrompt.Credentials:
                    new CredentialWindow { Owner = this }.ShowDialog();
                    break;
                case SyncPrompt.Override:
                    var picker = new CalendarPickerWindow { Owner = this };
                    picker.ShowDialog();
                    if (picker.Chose)
                    {
                        Note("Calendar chosen - syncing now…");
                        await App.SyncAfterFixAsync();
                    }

                    break;
                case SyncPrompt.GoogleCalendar:
                    // Not the picker: it lists Outlook's calendars, and there is no
                    // Outlook here. Creating the calendar is what this window is for.
                    var created = new GoogleCalendarWindow { Owner = this };
                    created.ShowDialog();
                    if (created.SyncStillNeeded)
                    {
                        Note("Calendar created - syncing now…");
                        await App.SyncAfterFixAsync();
                    }

                    break;
                case SyncPrompt.OutlookSignIn:
                    // The sign-in happens over this window, so the line changes first
                    // and the result replaces it.
                    _note = null;
                    Detail.Text = "Signing in to Outlook…";
                    Detail.FontWeight = FontWeights.Normal;
                    try
                    {
                        using var signed = await GraphSync.ConnectAsync(AppConfig.ClientId, allowPrompt: true);
                        Note("Signed in to Outlook as " + signed.SignedInAs + ". Press Sync now again to sync straight away.");
                    }
                    catch (Exception ex)
                    {
                        // The prefix is passed to AuthProblem.For, which builds the final message.
                        Note(AuthProblem.For(ex, "Outlook sign-in failed: "));
                    }

                    break;
                case SyncPrompt.GoogleSignIn:
                    // Not the silent sign-in the engine does on its own: this one may
                    // ask the user.
                    var path = GoogleSync.FindCredentialsFile();
                    // Without the credentials file no interactive sign-in can start, so it stops
                    // before showing a progress line.
                    if (path is null)
                    {
                        Note("Google cannot sign in: google_credentials.json was not found.");
                        break;
                    }

                    _note = null;
                    Detail.Text = "Signing in to Google…";
                    Detail.FontWeight = FontWeights.Normal;
                    try
                    {
                        using var signed = await GoogleSync.ConnectAsync(System.IO.Path.GetFullPath(path), allowPrompt: true);
                        Note("Signed in to Google as " + signed.SignedInAs + ". Press Sync now again to sync straight away.");
                    }
                    catch (Exception ex)
                    {
                        Note(AuthProblem.For(ex, "Google sign-in failed: "));
                    }

                    break;
                case SyncPrompt.AllOff:
                    Note("No calendars are switched on, so there is nothing to sync into. Turn one on in Settings.");
                    break;
                case SyncPrompt.NeverPicked:
                    Note(Product.Current.Name + " does not know which calendar you use yet. Choose Outlook or Google Calendar in Settings.");
                    break;
            }
        }
        catch (Exception ex)
        {
            // Anything thrown by a sync or a dialog becomes a note; finally still restores the
            // button.
            Note(ex.Message);
        }
        finally
        {
            SyncButton.Content = was;
            SyncButton.IsEnabled = true;
            Refresh();
        }
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
        => SettingsWindow.Open(this, Refresh);

    private void Refresh()
    {
        try
        {
            // Any exception from here on lands in the catch below, which paints the banner as a
            // problem instead of crashing the timer.
            var report = StatusReport.Read();

            // The health monitor, as a check on the engine rather than part of it: a
            // schedule that has stopped is shown as a problem, so the taskbar and the
            // window both carry it.
            var editionLoop = (Application.Current as App)?.Loop;
            var now = DateTime.Now;
            if (editionLoop is not null && !editionLoop.IsAlive(now))
            {
                // The report is copied with these fields replaced; the other fields of the read
                // report stay as they were.
                report = report with
                {
                    Level = StatusLevel.Problem,
                    Headline = Product.Current.Name + " has stopped syncing",
                    Detail = Ui.T("The app is still running but its schedule has stopped, ") +
                             "so your calendar is no longer being updated. Exit from the icon by the clock, then start " + Product.Current.Name + " again.",
                };
            }

            if (editionLoop is not null && editionLoop.ShouldWarnStopped(now, _lastStopWarning))
            {
                _lastStopWarning = now;
                // The warning time is recorded before the balloon is shown, so a failing balloon
                // is not retried on every tick.
                Notifier.ShowScheduleStopped("");
            }

            (Application.Current as App)?.Tray?.Update(report);

            Headline.Text = report.Headline;
            // A held message stays until its time is up, unless the status is a
            // problem or a missing licence.
            Detail.Text = _note is not null && DateTime.Now < _noteUntil
                          && report.Level is not (StatusLevel.Problem or StatusLevel.NeedsLicence)
                ? _note
                : report.Detail;

            // When the last sync ran, or why there is none.
            LastSync.Text = report.EnabledProviders.Count == 0
                ? "nothing is switched on"
                : report.LastSync is { } when
                    ? $"{report.AgeLabel}   ({FeedClock.ForDisplay(when):ddd d MMM HH:mm})"
                    : "never";

            // While a sync is running its progress takes the place of the last-sync
            // line, and the screen refreshes every second until it is done.
            var progress = SyncProgress.Current;
            if (progress is not null)
            {
                LastSync.Text = progress.Line;
                LastSync.Foreground = Brush("#107C10");
            }
            else
            {
                LastSync.ClearValue(TextBlock.ForegroundProperty);
            }

            // One-second ticks while a sync reports progress, back to 10 seconds when it ends; the
            // interval is only set when it differs.
            var interval = progress is not null ? TimeSpan.FromSeconds(1) : RefreshInterval;
            if (_timer.Interval != interval)
            {
                _timer.Interval = interval;
            }

            // The chosen calendar or calendars, one line each.
            var live = report.EnabledProviders;

            CalendarLabel.Text = live.Count > 1 ? "Calendars" : "Calendar";
            // "(not chosen yet)" appears only when no enabled provider has either a calendar name
            // or a sync on record.
            CalendarName.Text = live.Count == 0
                ? "(none selected)"
                : live.All(p => string.IsNullOrWhiteSpace(p.CalendarName) && p.LastSync is null)
                    ? "(not chosen yet)"
                    : string.Join("\n", live.Select(p => live.Count == 1
                        ? (string.IsNullOrWhiteSpace(p.CalendarName) ? p.Label : p.Label + " · " + p.CalendarName)
                        : p.Line));

            // Rebuilt from scratch every refresh so the update, changelog and subscription runs do
            // not pile up.
            Version.Inlines.Clear();
            Version.Inlines.Add(new Run(report.Version));

            // A newer version is offered where people will see it - next to the
            // version number, which is where someone checking for themselves looks.
            var update = AppUpdate.Current();
            if (update.State == UpdateState.Available && update.LatestVersion is { } newer)
            {
                Version.Inlines.Add(new Run($"   ·   v{newer} is available - open Settings to update")
                {
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9A6700")),
                    FontWeight = FontWeights.SemiBold,
                });
            }

            // The release this copy was updated from, with a pointer to what changed.
            if (AppUpdate.UpdatedFrom is { Length: > 0 } before)
            {
                Version.Inlines.Add(new Run($"   ·   updated from v{before} (Help, What's new)")
                {
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9A6700")),
                });
            }

            // A subscription that is running low is worth saying before it runs out,
            // not when it is refused.
            var subscription = Subscription.Current();
            if (subscription.State == SubscriptionState.RunningLow && subscription.Headline is { } running)
            {
                var amber = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9A6700"));
                Version.Inlines.Add(new Run($"   ·   {running} - ") { Foreground = amber });

                // A new hyperlink and handler are made each refresh; the old ones are dropped with
                // the cleared inlines.
                var buy = new Hyperlink(new Run("buy a key")) { Foreground = amber };
                buy.Click += (_, _) =>
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo { FileName = AppConfig.BuyUrl, UseShellExecute = true });
                    }
                    catch
                    {
                        Note("Could not open a browser - go to " + AppConfig.BuyUrl + " for a license key.");
                    }
                };
                Version.Inlines.Add(buy);
            }

            // Where the settings came from - when one computer is running several copies of
            // the app, this is the thing that says which settings the line above belongs to.
            Footer.Text = string.IsNullOrEmpty(report.Profile)
                ? AppPaths.Root
                : $"profile: {report.Profile}   ·   {AppPaths.Root}";

            Title = Product.Current.Name + (!string.IsNullOrEmpty(report.Profile) ? " — " + report.Profile : "");

            var settings = AppSettings.Load();

            // The secondary button is hidden unless one of the cases below needs it, so
            // it does not stay on screen from an earlier state.
            AltButton.Visibility = Visibility.Collapsed;

            if (report.Level == StatusLevel.NeedsLicence)
            {
                _fix = FixAction.License;
                FixButton.Content = "Enter your license key";
                FixButton.Visibility = Visibility.Visible;
                AltButton.Content = "Get a license key";
                AltButton.Visibility = Visibility.Visible;
            }
            else if (Providers.Any(settings) && AppSettings.GetBool(settings, "CredentialsBad"))
            {
                _fix = FixAction.Password;
                FixButton.Content = "Enter the new password";
                FixButton.Visibility = Visibility.Visible;
            }
            // Outlook's missing calendar first, then Google's, each with its own fix.
            else if (Providers.IsEnabled(settings, "outlook") && Providers.IsCalendarMissing(settings, "outlook"))
            {
                _fix = FixAction.Rebuild;
                FixButton.Content = "Rebuild it";
                FixButton.Visibility = Visibility.Visible;
                AltButton.Content = "Choose a different calendar";
                AltButton.Visibility = Visibility.Visible;
            }
            else if (Providers.IsEnabled(settings, "google") && Providers.IsCalendarMissing(settings, "google"))
            {
                _fix = FixAction.GoogleCalendar;
                FixButton.Content = "Create a new one";
                FixButton.Visibility = Visibility.Visible;
            }
            else if (report.Level is StatusLevel.NeedsSetup or StatusLevel.NeverSynced or StatusLevel.UpToDate)
            {
                // Never synced and up to date are in here too, so a setup that is not finished
                // yet still gets its button. What is still needed is decided in one place,
                // SetupState.
                switch (SetupState.Needs(settings, credentialStored: VelranexFetcher.LoadCredentialDetailed().Status == VelranexFetcher.CredentialStatus.Ok))
                {
                    case SyncPrompt.Credentials:
                        _fix = FixAction.Password;
                        FixButton.Content = "Set up " + Product.Current.Name;
                        FixButton.Visibility = Visibility.Visible;
                        break;
                    case SyncPrompt.NeverPicked:
                        _fix = FixAction.ChooseProviders;
                        FixButton.Content = "Choose your calendar";
                        FixButton.Visibility = Visibility.Visible;
                        break;
                    case SyncPrompt.Override:
                        _fix = FixAction.None;   // the default fix is the calendar picker
                        FixButton.Content = "Choose a calendar";
                        FixButton.Visibility = Visibility.Visible;
                        break;
                    case SyncPrompt.GoogleCalendar:
                        _fix = FixAction.GoogleCalendar;
                        FixButton.Content = "Create a calendar";
                        FixButton.Visibility = Visibility.Visible;
                        break;
                    default:
                        FixButton.Visibility = Visibility.Collapsed;
                        break;
                }
            }
            else
            {
                FixButton.Visibility = Visibility.Collapsed;
            }

            Paint(report.Level);
            ApplyStatusIcon(report.Level);

            // A note still inside its time keeps the stronger look; anything else
            // settles back to the plain status wording.
            var held = _note is not null && DateTime.Now < _noteUntil
                       && report.Level is not (StatusLevel.Problem or StatusLevel.NeedsLicence);
            Detail.FontWeight = held ? FontWeights.Bold : FontWeights.Normal;
            if (held)
            {
                // Paint above has just set the status text colour, so the note colour goes back on
                // after it.
                Detail.Foreground = Brush(NoteRed);
            }

            // Nothing below the banner can be seen while the window is hidden, so the
            // log is only read when somebody can look at it.
            if (Visibility != Visibility.Visible)
            {
                return;
            }

            // Only re-setting the text when it has changed: assigning it would throw
            // away where the reader had scrolled to every 10 seconds.
            var wasAtEnd = LogBox.VerticalOffset >= LogBox.ExtentHeight - LogBox.ViewportHeight - 4;
            var lines = Logger.Tail(200);
            var text = lines.Length == 0 ? "(no log yet)" : string.Join(Environment.NewLine, lines);
            if (text != LogBox.Text)
            {
                LogBox.Text = text;
                if (wasAtEnd)
                {
                    LogBox.CaretIndex = text.Length;
                    // Scrolling is queued at background priority so it runs after the new text is
                    // laid out; an immediate call would use the old extent.
                    Dispatcher.BeginInvoke(new Action(LogBox.ScrollToEnd), DispatcherPriority.Background);
                }
            }
        }
        catch (Exception ex)
        {
            Headline.Text = "Could not read status";
            Detail.Text = ex.Message;
            Paint(StatusLevel.Problem);
            ApplyStatusIcon(StatusLevel.Problem);
            // The note stays stored; the next successful refresh can show it again while its time
            // lasts.
            Detail.FontWeight = FontWeights.Normal;
        }
    }

    /// <summary>
    /// The window's own icon, so the title bar and the Alt-Tab list carry the status
    /// icon instead of the executable's default. Skipped when the icon for the state
    /// has not changed.
    /// </summary>
    private void ApplyStatusIcon(StatusLevel level)
    {
        var kind = TrayPresentation.KindFor(level);
        // _iconKind is set only after an image was applied, so a failed load is attempted again on
        // the next refresh.
        if (_iconKind == kind)
        {
            return;
        }

        // A ready frame of about 64 by 64, cached, so the window sets it without
        // decoding the file - this runs every refresh while the window is open.
        var image = IconAssets.WindowImage(kind);
        if (image is null)
        {
            return;
        }

        Icon = image;
        _iconKind = kind;
    }

    /// <summary>
    /// Sets the banner colours: a strong one for the border, a faint one for the
    /// background, and a dark one for the text. NeedsLicence is painted like a problem.
    /// </summary>
    private void Paint(StatusLevel level)
    {
        // Each tuple holds the border, background and text colours.
        var (border, background, text) = level switch
        {
            StatusLevel.Healthy => ("#107C10", "#F1F8F1", "#0B5A0B"),
            StatusLevel.Warning => ("#9D5D00", "#FFF8E7", "#7A4900"),
            StatusLevel.Problem => ("#C42B1C", "#FDF3F2", "#A02216"),
            StatusLevel.NeedsLicence => ("#C42B1C", "#FDF3F2", "#A02216"),
            _ => ("#9E9E9E", "#F3F3F3", "#444444"),
        };

        Banner.BorderBrush = Brush(border);
        Banner.Background = Brush(background);
        Headline.Foreground = Brush(text);
        Detail.Foreground = Brush(text);
    }

    private static SolidColorBrush Brush(string hex)
        => new((Color)ColorConverter.ConvertFromString(hex));
}
