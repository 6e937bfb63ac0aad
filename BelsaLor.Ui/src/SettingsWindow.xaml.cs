/*
 * Builds and runs the modeless settings window. The constructor loads settings from disk and lays
 * out collapsible expanders: a hand-built Start group for license, sign-in and update first, then
 * one group for each run of SettingsSchema.All. Each editor writes to disk through Save or
 * AppSettings.Update and reports the outcome through SayFooter. Keys in RewriteKeys, calendar
 * toggles and sign-ins follow their write with a sync. Number boxes defer their write to a commit
 * kept in _commits, which the Closing handler runs before reapplying the logon entry and the sync
 * schedule. A static _open reference keeps one instance, and the static _expanded set carries
 * which groups are open across Rebuild.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace BelsaLor.App;

/// <summary>
/// Every setting, grouped under headings that state what the group covers, each kept collapsed to
/// one line of what it currently resolves to.
///
/// Every change is saved and applied the moment it is made (see Save) - there is no OK/Cancel.
///
/// Modeless. Opening it a second time brings the existing one forward instead of stacking copies.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Border colour of a number box whose text fails SettingsSchema.IsValid. The TextChanged
    /// handler in Editor switches between this and Good on every keystroke.
    /// </summary>
    static readonly Brush Bad      = new SolidColorBrush(Color.FromRgb(0xC4, 0x2B, 0x1C));
    // The "it didn't take" message in the footer - the same red as Bad, but in text colour rather
    // than a 1px border, so it is legible at the size the footer is written at.
    static readonly Brush BadText  = new SolidColorBrush(Color.FromRgb(0xA0, 0x22, 0x16));
    /// <summary>
    /// The neutral border for a valid number box and for the preset preview. Commit puts it back
    /// when it restores a rejected value, so the box does not stay red after reverting.
    /// </summary>
    static readonly Brush Good     = new SolidColorBrush(Color.FromRgb(0xDD, 0xDD, 0xDD));
    /// <summary>
    /// Used for notes, collapsed summaries, the footer at rest and the "Not signed in" account
    /// line. SayFooter also dims it to 0.6 opacity.
    /// </summary>
    static readonly Brush Muted    = new SolidColorBrush(Color.FromRgb(0x60, 0x60, 0x60));
    /// <summary>
    /// Only used for the group titles that GroupExpander puts in each expander header.
    /// </summary>
    static readonly Brush Heading  = new SolidColorBrush(Color.FromRgb(0x1F, 0x3A, 0x5F));
    // The green for work in progress (see IsBusyText) and for a signed-in account.
    static readonly Brush Busy     = new SolidColorBrush(Color.FromRgb(0x10, 0x7C, 0x10));

    /// <summary>
    /// Settings that change how the events themselves are written - saving one runs a sync so the
    /// calendar shows it.
    /// </summary>
    static readonly HashSet<string> RewriteKeys = new HashSet<string>(System.StringComparer.Ordinal)
        { "ShowAs", "ReminderMin", "Preset", "CodesAllDay", "MidnightAllDay", "TripsOnly", "TripShape" };


    // Which groups the user has opened. Kept across Rebuild; cleared when a fresh window opens.
    static readonly HashSet<SettingGroup> _expanded = new();

    // Which expander belongs to which group, so a group can be opened by name.
    readonly Dictionary<SettingGroup, Expander> _expanders = new();

    // Each boolean control's way to show a value without saving it.
    readonly Dictionary<string, Action<bool>> _boolSetters = new();

    /// <summary>
    /// Each setting row's outer panel, by key. Row fills it and Build clears it, so
    /// ApplyRowVisibility can show or hide dependent rows in place without rebuilding the window.
    /// </summary>
    readonly Dictionary<string, FrameworkElement> _rowPanels = new();
    /// <summary>
    /// Commit actions of the number boxes, one per box. Rebuild clears the list before Build
    /// registers the new boxes, so closing the window only runs commits of controls still on
    /// screen.
    /// </summary>
    readonly List<Action> _commits = new();
    /// <summary>
    /// The preset preview box, set when the Preset row is built, so the Preset combo can rewrite
    /// its text on each selection. It stays null if no Preset row was ever built.
    /// </summary>
    TextBox? _preview;
    /// <summary>
    /// Status line under the EmailChanges row. PaintEmailStatus returns at once while this is null,
    /// so calling it before that row exists is harmless.
    /// </summary>
    TextBlock? _emailStatus;
    /// <summary>
    /// Text counts as in progress when it contains three full stops or the single ellipsis
    /// character. For example "Syncing…" qualifies and "Saved" does not. SayFooter uses this to
    /// choose the green colour.
    /// </summary>
    internal static bool IsBusyText(string text) => text.Contains("...") || text.Contains('…');

    /// <summary>
    /// Looks up the fixed wording for a group, then passes each of the two strings through the
    /// feed's rewording first and the product branding second.
    /// </summary>
    static (string Title, string Note) Section(SettingGroup g)
    {
        // Reworded for whatever product and feed is running - see Product.Brand and FeedProvider.Reword.
        var s = SectionText(g);
        return (Product.Current.Brand(FeedProvider.Current.Reword(s.Title)), Product.Current.Brand(FeedProvider.Current.Reword(s.Note)));
    }

    /// <summary>
    /// The plain wording for each group. Any group not named here, Troubleshooting included, falls
    /// through to the last arm.
    /// </summary>
    static (string Title, string Note) SectionText(SettingGroup g) => g switch
    {
        SettingGroup.Start => ("Getting started", Ui.T(
            "What " + Product.Current.Name + " needs before it can sync: your VELRANEX+ sign-in and a current version. The first 30 days are a free " +
            "trial with no key; when you subscribe, your license key goes here. Set these once.")),
        SettingGroup.Running => ("Starting up",
            "Whether " + Product.Current.Name + " runs on its own, and whether it opens a window when it does."),
        SettingGroup.Sync => ("What gets synced", $"Which calendars {Product.Current.Name} writes to, and which calendar in each. " +
            $"Pick at least one - {Product.Current.Name} cannot sync anywhere until you do."),
        SettingGroup.Notify => ("Notifications", Ui.T(
            "How you hear about schedule changes: pop-ups on this PC, email, or both. Neither " +
            "changes what lands in your calendar.")),
        SettingGroup.Safety => ("If something goes wrong",
            "How the app tells you that syncing has stopped."),
        SettingGroup.Appearance => (Ui.T("How trips look"),
            "The look of each event once it is written. These apply to both calendars."),
        _ => ("Troubleshooting", "Kept on this PC only. Nothing is ever sent anywhere.")
    };

    /// <summary>
    /// Show the dialog. If it is already open, bring the existing one forward rather than opening
    /// a second.
    /// </summary>
    /// <param name="reveal">
    /// Which group to open, whether the window is new or already open.
    /// </param>
    public static void Open(Window owner, Action? onClosed = null, SettingGroup? reveal = null)
    {
        // A window that is already open is reused. It is restored if minimized, has the requested
        // group expanded, is scrolled to the top and activated. The onClosed passed on this call
        // is not attached, so only the first caller's callback runs.
        if (_open is { } existing)
        {
            if (existing.WindowState == WindowState.Minimized)
                existing.WindowState = WindowState.Normal;
            if (reveal is { } g)
                existing.ShowGroup(g);
            existing.Scroller.ScrollToTop();
            existing.Activate();
            return;
        }
        // Cleared before a new window is built. _expanded is static, so without this the groups
        // left open in the previous window would open again.
        _expanded.Clear();

        // The constructor already builds every row, so the expanders exist and ShowGroup can open
        // the requested group before the window is shown.
        var w = new SettingsWindow { Owner = owner };
        if (reveal is { } group)
            w.ShowGroup(group);
        // Recorded before Show. If Show throws, the catch below clears it again, so the next Open
        // builds a fresh window instead of reusing a broken one.
        _open = w;
        w.Closed += (_, _) =>
        {
            // Checked first so that a Closed event from an older window cannot clear a newer
            // window stored in _open.
            if (_open == w) _open = null;
            onClosed?.Invoke();
        };
        try { w.Show(); }
        catch { _open = null; throw; }
    }
    /// <summary>
    /// The single open instance, or null. It is set in Open and cleared by that window's Closed
    /// handler.
    /// </summary>
    static SettingsWindow? _open;

    public SettingsWindow()
    {
        InitializeComponent();
        Ui.Apply(this);

        // Every control that needs a confirmed commit rather than a per-keystroke save
        // registers one of these (Editor does this for every text box), so closing commits them.
        Closing += (_, _) =>
        {
            // Runs each number box's Commit. A value typed but not yet confirmed with Enter or a
            // focus change is still validated and written before the logon entry and schedule
            // below read the settings.
            foreach (var commit in _commits) commit();

            // Bring the OS's own run-at-logon entry in line with the value just committed above.
            if (LogonEntry.Sync(AppSettings.GetBool(AppSettings.Load(), "StartAtLogon", true)) is { } logonSyncFailure)
                Logger.Log(logonSyncFailure);
            // Same shape as the logon entry just above: apply the sync schedule once, on the way out.
            SyncSchedule.Apply(AppSettings.Load());
            (Application.Current as App)?.RearmWake(false);
        };

        // Name the profile, so the two are not indistinguishable in a screenshot or a list of open windows.
        Title = AppPaths.IsProduction ? Product.Current.Name + " settings" : Product.Current.Name + " settings — " + AppPaths.Profile;

        // The footer says where settings are written the moment the window opens.
        SayFooter(AppPaths.Root, bad: false);
        // Rows are built last, after the title and footer are set. Rebuild calls the same method
        // later to lay the rows out again.
        Build();
    }

    /// <summary>
    /// The window's one line of feedback: what the last thing that happened did. Red and bold when
    /// it went wrong, green while something is still running, faint otherwise.
    /// </summary>
    void SayFooter(string text, bool bad)
    {
        // Failure takes priority over busy. A failure message that happens to contain "..." stays
        // red and bold instead of turning green.
        var busy = !bad && IsBusyText(text);
        Footer.Text = text;
        Footer.Foreground = bad ? BadText : (busy ? Busy : Muted);
        Footer.FontWeight = bad ? FontWeights.Bold : FontWeights.Normal;
        // Failures and work in progress are shown at full opacity; every other message is dimmed
        // to 0.6.
        Footer.Opacity = (bad || busy) ? 1 : 0.6;
    }

    /// <summary>Only dismisses the window - every change was already saved as it was made.</summary>
    void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>Exits the whole app, after the app's own confirmation.</summary>
    void Exit_Click(object sender, RoutedEventArgs e) => (Application.Current as App)?.ConfirmThenExit();

    /// <summary>
    /// Shows or hides each row that follows another setting, by what is on disk now.
    /// </summary>
    void ApplyRowVisibility()
    {
        // Loaded once, so every row in the loop is judged against the same snapshot of the
        // settings.
        var s = AppSettings.Load();
        foreach (var (key, panel) in _rowPanels)
        {
            // Rows that follow no other setting are skipped here, so their visibility stays as Row
            // set it.
            if (SettingsSchema.Follows(key))
                panel.Visibility = SettingsSchema.IsShown(s, key) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Walks SettingsSchema.All in order and starts a new group whenever the group changes, so the
    /// schema's order decides the grouping. The local Seal closes each group as the next one
    /// starts, and the emitted set keeps any group's action row from being added twice.
    /// </summary>
    void Build()
    {
        // Reset so that a Rebuild does not keep references to the previous rows' expanders,
        // toggles and panels.
        _expanders.Clear(); _boolSetters.Clear(); _rowPanels.Clear();
        var s = AppSettings.Load();
        SettingGroup? lastGroup = null;
        StackPanel? body = null;
        // Groups whose action row is already in place. Seal passes it to AddActionRow.
        var emitted = new HashSet<SettingGroup>();

        // Closes the group being filled: it appends the group's action row, wraps the body in an
        // expander, records the expander and adds it to Rows. Before the first schema group
        // starts, it does nothing.
        void Seal()
        {
            if (lastGroup is not { } g || body is null) return;
            AddActionRow(g, emitted, body);
            var exp = GroupExpander(g, body);
            _expanders[g] = exp;
            Rows.Children.Add(exp);
        }

        // License, sign-in and update come first, in a group of their own.
        var reader = new StackPanel();
        // The Start group is built by hand rather than from the schema, and it is added to Rows
        // before any schema group.
        reader.Children.Add(LicenseRow());
        reader.Children.Add(CredentialRow());
        reader.Children.Add(UpdateRow());
        var start = GroupExpander(SettingGroup.Start, reader);
        _expanders[SettingGroup.Start] = start;
        Rows.Children.Add(start);

        foreach (var def in SettingsSchema.All)
        {
            // Keys the current feed hides get no row. If every key of a group is hidden, lastGroup
            // never takes that group, so it gets no expander and ShowGroup ignores it.
            if (FeedProvider.Current.HiddenSettings.Contains(def.Key)) continue;
            if (lastGroup != def.Group)
            {
                Seal();
                body = new StackPanel();
                lastGroup = def.Group;
                // Troubleshooting's two rows that are not settings go at the top of its body,
                // before any of its settings.
                if (def.Group == SettingGroup.Troubleshooting)
                {
                    body.Children.Add(FlightHistoryRow());
                    body.Children.Add(LogRow());
                }
            }

            // Each row receives the effective value that SettingsSchema.Effective resolves for its
            // key from the settings loaded at the top of Build.
            body!.Children.Add(Row(def, SettingsSchema.Effective(s, def.Key)));
        }
        // The last group has no following group to trigger Seal, so it is closed here.
        Seal();
    }

    /// <summary>The one extra control a group can carry that is not a setting: "Rewrite every
    /// event" under what gets synced and "Test notifications" under notifications. Each is added
    /// once per group.</summary>
    void AddActionRow(SettingGroup? g, HashSet<SettingGroup> emitted, StackPanel into)
    {
        // Returns for a null group, which happens only when no group has started.
        if (g is not { } group) return;
        // HashSet.Add returns false for a group already in emitted, so a group's action row is
        // added once at most.
        if (!emitted.Add(group)) return;
        // Only Sync and Notify have an action row; every other group adds nothing.
        if (ActionRowFor(group) is { } row) into.Children.Add(row);
    }

    UIElement? ActionRowFor(SettingGroup g) => g switch
    {
        SettingGroup.Sync => RewriteRow(),
        SettingGroup.Notify => TestNotifyRow(),
        _ => null
    };

    /// <summary>Deliberately a button on demand, not something that happens on save - see RewriteKeys.</summary>
    UIElement RewriteRow()
    {
        var panel = new StackPanel { Margin = new Thickness(12, 0, 0, 16) };
        var head = new DockPanel { LastChildFill = false };
        var label = new TextBlock { Text = "Rewrite every event", FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(label, Dock.Left);
        head.Children.Add(label);

        var button = new Button { Content = "Rewrite now", Padding = new Thickness(12, 4, 12, 4) };
        // The button is disabled and relabelled while the rewrite runs. The finally restores the
        // old label and re-enables it, even after an exception.
        button.Click += async (_, _) =>
        {
            var was = button.Content;
            button.IsEnabled = false;
            button.Content = "Rewriting…";
            // Say what is being waited for, not just that it is.
            SayFooter("Rewriting every event - this can take a minute.", bad: false);
            try
            {
                // The result is read in order: a pending setup prompt wins first, then success,
                // and anything else gives a red footer that points at the log.
                var roundResult = await SyncInvocation.RunAsync(true);
                // A setup prompt is shown as a normal message rather than a failure, because the
                // rewrite stopped at a step the user still has to take.
                if (PromptFooter(roundResult.Needs()) is { } needFooter) SayFooter(needFooter, bad: false);
                else if (roundResult.Ok) SayFooter("Every event rewritten  ·  " + AppPaths.Root, bad: false);
                else SayFooter("Finished with errors - the log has the detail.", bad: true);
            }
            catch (Exception ex) { SayFooter("Rewrite failed: " + ex.Message, bad: true); }
            finally { button.Content = was; button.IsEnabled = true; }
        };
        DockPanel.SetDock(button, Dock.Right);
        head.Children.Add(button);
        panel.Children.Add(head);

        panel.Children.Add(new TextBlock
        {
            Text = Ui.T("Writes every trip again, to every calendar switched on above. Use this if a ") +
                   "calendar looks wrong but is still there. Nothing is deleted and no event moves - " +
                   Ui.T("your flown trips are kept either way."),
            TextWrapping = TextWrapping.Wrap, FontSize = 12,
            Foreground = Muted, Margin = new Thickness(0, 4, 0, 0)
        });
        return panel;
    }

    /// <summary>
    /// Sends samples of every notification shape (see Notifier.ShowTest), and a test email when
    /// email notifications are on, without making any real change to the calendar.
    /// </summary>
    UIElement TestNotifyRow()
    {
        var panel = new StackPanel { Margin = new Thickness(12, 0, 0, 16) };
        var head = new DockPanel { LastChildFill = false };
        var label = new TextBlock { Text ="Test notifications", FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(label, Dock.Left);
        head.Children.Add(label);

        var button = new Button { Content = "Send test…", Padding = new Thickness(12, 4, 12, 4) };
        button.Click += async (_, _) =>
        {
            // A compile-time constant from Notifier, used both in the log line and in the footer
            // count.
            const int samples = Notifier.TestShapeCount;
            try
            {
                // Desktop samples go out first. When email is on, the footer they set is replaced
                // by the email result below.
                Notifier.ShowTest();
                Logger.Log($"TestNotify: {samples} sample notifications sent from Settings.");
                SayFooter($"{samples} sample notifications sent - " +
                    $"if none appeared, check Windows notification settings for {Product.Current.Name}.", bad: false);

                // Email gets its own sample, through the same senders every real change goes through.
                var cfg = AppSettings.Load();
                // Email is tried only when ChangeEmail.On agrees for the settings just loaded;
                // otherwise the desktop-only footer stands.
                if (ChangeEmail.On(cfg))
                {
                    var (sent, message) = await ChangeEmail.SendTestAsync(cfg);
                    // The footer turns red when the test email was not sent, and the status line
                    // under the email row is repainted to match.
                    SayFooter($"{samples} sample notifications sent. " + message, bad: !sent);
                    PaintEmailStatus();
                }
            }
            catch (Exception ex) { SayFooter("Could not send test notifications: " + ex.Message, bad: true); }
        };
        DockPanel.SetDock(button, Dock.Right);
        head.Children.Add(button);
        panel.Children.Add(head);

        panel.Children.Add(new TextBlock
        {
            Text = "Sends samples of every notification " + Product.Current.Name + " can show, and a test email when email " + Ui.T("notifications are on, so you can confirm they reach you. They are examples only - nothing has happened to your schedule."),
            TextWrapping = TextWrapping.Wrap, FontSize = 12,
            Foreground = Muted, Margin = new Thickness(0, 4, 0, 0)
        });
        return panel;
    }

    /// <summary>
    /// The VELRANEX+ sign-in: whether one is on file, and a button that opens CredentialWindow to set it
    /// up or change it. A saved change runs a sync - or, with no calendar switched on yet, opens
    /// the group that chooses one.
    /// </summary>
    UIElement CredentialRow()
    {
        var panel = new StackPanel { Margin = new Thickness(12, 0, 0, 16) };
        var head = new DockPanel { LastChildFill = false };
        var label = new TextBlock { Text = Ui.T("VELRANEX+ sign-in"), FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(label, Dock.Left);
        head.Children.Add(label);

        // Read once when the row is built. An Ok credential gives "Change…" and any other status
        // gives "Set up…", and the same word goes into the note text.
        var buttonLabel = VelranexFetcher.LoadCredentialDetailed().Status == VelranexFetcher.CredentialStatus.Ok ? "Change…" : "Set up…";
        var note = new TextBlock
        {
            Text = CredentialNote(buttonLabel),
            TextWrapping = TextWrapping.Wrap, FontSize = 12,
            Foreground = Muted,
            Margin = new Thickness(0, 4, 0, 0)
        };
        var button = new Button { Content = buttonLabel, Padding = new Thickness(12, 4, 12, 4) };

        async void Edit_Click(object _, RoutedEventArgs __)
        {
            var dialog = new CredentialWindow { Owner = this };
            dialog.ShowDialog();
            // Closing the dialog without saving leaves the row and the footer as they were.
            if (!dialog.Saved) return;

            SayFooter("Password saved  ·  " + AppPaths.Root, bad: false);

            // With no calendar switched on there is nothing to sync to yet - open the group that chooses one.
            if (!Providers.Any(AppSettings.Load()))
            {
                // With no calendar switched on, no sync is tried. The Sync group is opened and
                // scrolled into view instead, and the button keeps its old label.
                ShowGroup(SettingGroup.Sync);
                _expanders[SettingGroup.Sync].BringIntoView();
                return;
            }

            button.IsEnabled = false;
            button.Content = "Syncing…";
            try
            {
                bool synced;
                // The ticker writes progress lines to the footer while the sync runs and stops
                // when the using block disposes it.
                using (new SyncProgressTicker(line => SayFooter(line, bad: false)))
                    synced = await App.SyncAfterFixAsync();
                // When the sync reports false, no footer is written here, so the last progress
                // line stays on screen.
                if (synced)
                    SayFooter("Saved and synced  ·  " + AppPaths.Root, bad: false);
            }
            catch (Exception ex) { SayFooter("Saved, but the sync failed: " + ex.Message, bad: true); }
            finally { button.Content = "Change…"; note.Text = CredentialNote("Change…"); button.IsEnabled = true; }
        }
        button.Click += Edit_Click;
        DockPanel.SetDock(button, Dock.Right);
        head.Children.Add(button);

        panel.Children.Add(head);
        panel.Children.Add(note);
        return panel;
    }

    /// <summary>
    /// Builds the note around the button word. "Set up…" and "Change…" give the two versions shown
    /// by the row.
    /// </summary>
    internal static string CredentialNote(string button) =>
        Ui.T("Your VELRANEX+ sync password and calendar sync link. " + button + " shows you where to ") +
        Ui.T("find them in VELRANEX+. Stored encrypted on this PC and never sent anywhere except United.");

    /// <summary>
    /// The license: a key box with Activate while none is active, otherwise its state and a
    /// Deactivate button that frees this PC's seat.
    /// </summary>
    UIElement LicenseRow()
    {
        // The local Refresh empties content and fills it again in place, so Activate and
        // Deactivate can redraw this row without rebuilding the window.
        var panel = new StackPanel { Margin = new Thickness(12, 0, 0, 16) };
        var content = new StackPanel();
        panel.Children.Add(content);
        Refresh();
        return panel;

        void Refresh()
        {
            content.Children.Clear();
            // Subscription.Paid decides the layout. NotConfigured shows the key entry; any other
            // state shows the license line with Deactivate.
            var paid = Subscription.Paid();

            if (paid.State == SubscriptionState.NotConfigured)
            {
                // For the key entry, Subscription.Current supplies an optional headline. The Trial
                // state picks the "no key needed" wording after it; every other state asks for a
                // key.
                var subscription = Subscription.Current();
                if (subscription.Headline is { } headline)
                    content.Children.Add(new TextBlock
                    {
                        Text = headline + ". " + Ui.T(subscription.State == SubscriptionState.Trial
                            ? "No key is needed until it ends; enter one any time."
                            : "Enter a license key to start syncing again."),
                        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10)
                    });
                content.Children.Add(new TextBlock
                {
                    Text = "License key",
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 0, 6)
                });
                var box = new TextBox { Padding = new Thickness(6, 4, 6, 4) };
                content.Children.Add(box);

                var buttons = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 8, 0, 0) };
                var activate = new Button { Content = "Activate", Padding = new Thickness(12, 4, 12, 4) };
                async void Activate_Click(object _, RoutedEventArgs _2)
                {
                    var was = activate.Content;
                    activate.IsEnabled = false;
                    box.IsEnabled = false;
                    activate.Content = "Activating…";
                    // The key is passed as typed. On any result other than Activated, the box and
                    // button are re-enabled so another key can be tried.
                    var result = await Subscription.ActivateAsync(box.Text);
                    if (result.Result == ActivateResult.Activated)
                    {
                        SayFooter($"License activated - {Product.Current.Name} will keep syncing.", bad: false);
                        // Refresh re-reads Subscription.Paid, which now gives the active layout
                        // with Deactivate.
                        Refresh();
                    }
                    else
                    {
                        // Falls back to a fixed message when the result carries none.
                        SayFooter(result.Message ?? "That license key was not accepted.", bad: true);
                        activate.Content = was;
                        activate.IsEnabled = true;
                        box.IsEnabled = true;
                    }
                }
                activate.Click += Activate_Click;
                DockPanel.SetDock(activate, Dock.Right);
                buttons.Children.Add(activate);

                var getKey = new Button { Content = "Get a license key", Padding = new Thickness(12, 4, 12, 4) };
                getKey.Click += (_, _) =>
                {
                    try
                    {
                        // UseShellExecute lets the shell open the address with its default
                        // handler. If that throws, the footer shows the address so it can be
                        // opened by hand.
                        Process.Start(new ProcessStartInfo { FileName = AppConfig.BuyUrl, UseShellExecute = true });
                    }
                    catch
                    {
                        SayFooter("Could not open a browser - go to " + AppConfig.BuyUrl + " for a license key.", bad: true);
                    }
                };
                DockPanel.SetDock(getKey, Dock.Left);
                buttons.Children.Add(getKey);
                content.Children.Add(buttons);

                content.Children.Add(new TextBlock
                {
                    Text = Ui.T(Product.Current.Name + " only syncs while this is active. Everything else - flight history, the log, your existing calendar - keeps working either way."),
                    TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Muted,
                    Margin = new Thickness(0, 8, 0, 0)
                });
                return;
            }

            var head = new DockPanel { LastChildFill = false };
            var label = new TextBlock { Text = "License", FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(label, Dock.Left);
            head.Children.Add(label);

            var deactivate = new Button { Content = "Deactivate…", Padding = new Thickness(12, 4, 12, 4) };
            async void Deactivate_Click(object _, RoutedEventArgs _3)
            {
                deactivate.IsEnabled = false;
                deactivate.Content = "Deactivating…";
                await Subscription.DeactivateAsync();
                SayFooter("License deactivated on this PC. Enter it again here, or on a new PC, to keep syncing.", bad: false);
                // Refresh re-reads Subscription.Paid, which decides whether the key entry comes
                // back.
                Refresh();
            }
            deactivate.Click += Deactivate_Click;
            DockPanel.SetDock(deactivate, Dock.Right);
            head.Children.Add(deactivate);
            content.Children.Add(head);

            // One status line per state, and only Ended is red. Active adds the last confirmed
            // date in yyyy-MM-dd form when one is recorded. Grace and the default arm show Detail
            // on its own.
            var (line, red) = paid.State switch
            {
                SubscriptionState.Active => ("Active" + (paid.LastGoodUtc is { } last ? $"  ·  confirmed {last:yyyy-MM-dd}" : ""), false),
                SubscriptionState.Grace => (paid.Detail!, false),
                SubscriptionState.Ended => ("Subscription ended  ·  " + paid.Detail, true),
                _ => (paid.Detail!, false)
            };
            content.Children.Add(new TextBlock
            {
                Text = line, TextWrapping = TextWrapping.Wrap, FontSize = 12,
                Foreground = red ? BadText : Muted, Margin = new Thickness(0, 4, 0, 0)
            });
            content.Children.Add(new TextBlock
            {
                Text = "Deactivating releases this PC's seat so the same license key can be used on a different one. " + Product.Current.Name + " keeps everything already in your calendar either way.",
                TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Muted,
                Margin = new Thickness(0, 4, 0, 0)
            });
        }
    }

    /// <summary>
    /// Update section, redrawn in place like the license row. Refresh empties content and builds
    /// one of three layouts: checking not configured, an update available, or up to date / not
    /// checked yet.
    /// </summary>
    UIElement UpdateRow()
    {
        var panel = new StackPanel { Margin = new Thickness(12, 0, 0, 16) };
        var content = new StackPanel();
        panel.Children.Add(content);
        Refresh();

        void Refresh()
        {
            content.Children.Clear();
            var runningVersion = AppUpdate.RunningVersion();
            var head = new DockPanel { LastChildFill = false };
            var label = new TextBlock { Text = "Update", FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(label, Dock.Left);
            head.Children.Add(label);

            // Without update checking configured, only the running version is shown, and there is
            // no button.
            if (!AppUpdate.IsConfigured)
            {
                content.Children.Add(head);
                content.Children.Add(new TextBlock
                {
                    Text = $"You're on v{runningVersion}. Update checking isn't turned on yet.",
                    TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Muted,
                    Margin = new Thickness(0, 4, 0, 0)
                });
                return;
            }

            // The layout follows the state AppUpdate.Current reports. Only Available offers Update
            // and Check again; every other state gets a single Check now button.
            var status = AppUpdate.Current();
            if (status.State == UpdateState.Available)
            {
                var update = new Button { Content = "Update", Padding = new Thickness(12, 4, 12, 4) };
                async void Update_Click(object _, RoutedEventArgs _2)
                {
                    var was = update.Content;
                    update.IsEnabled = false;
                    update.Content = "Downloading…";
                    // Returns whether it worked, whether the download was blocked, and the footer
                    // message. A blocked download also raises a modal error box on top of the red
                    // footer.
                    var (ok, blocked, message) = await AppUpdate.DownloadAndLaunchAsync();
                    SayFooter(message, bad: !ok);
                    if (blocked)
                        MessageBox.Show(this, message + "\n\nThis can be a corrupted download - but it can also mean the update server has been tampered with. " + Product.Current.Name + " deleted the file; nothing was installed or run." +
                            "\n\nDo NOT download the installer by hand until this is understood. " +
                            "Try Update again later - and if it happens again, stop and report it.",
                            Product.Current.Name + " blocked an update", MessageBoxButton.OK, MessageBoxImage.Error);
                    // Restored in every case, because this branch does not call Refresh
                    // afterwards.
                    update.Content = was;
                    update.IsEnabled = true;
                }
                update.Click += Update_Click;
                DockPanel.SetDock(update, Dock.Right);
                head.Children.Add(update);

                var recheck = new Button { Content = "Check again", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0) };
                // On a failed check, the button is re-enabled and the row kept. On success,
                // Refresh rebuilds the row, and the new state decides which buttons come back.
                async void RecheckAvailable_Click(object _, RoutedEventArgs _2)
                {
                    recheck.IsEnabled = false;
                    var after = await AppUpdate.CheckNowAsync();
                    if (!after.LastCheckOk)
                    {
                        SayFooter("Could not check for an update - see the log for detail.", bad: true);
                        recheck.IsEnabled = true;
                        return;
                    }

                    SayFooter(after.State == UpdateState.Available ? $"v{after.LatestVersion} is available." : "You're up to date.",
                        bad: false);
                    Refresh();
                }
                recheck.Click += RecheckAvailable_Click;
                DockPanel.SetDock(recheck, Dock.Right);
                head.Children.Add(recheck);

                content.Children.Add(head);
                content.Children.Add(new TextBlock
                {
                    Text = $"v{status.LatestVersion} is available  ·  you're on v{runningVersion}.",
                    TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Muted,
                    Margin = new Thickness(0, 4, 0, 0)
                });
                // The release notes line is added only when the notes are non-empty.
                if (status.Notes is { Length: > 0 } notes)
                    content.Children.Add(new TextBlock
                    {
                        Text = "What's new: " + notes + "  More in Help, under What's new, once you have updated.",
                        TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 4, 0, 0)
                    });
            }
            else
            {
                var check = new Button { Content = "Check now", Padding = new Thickness(12, 4, 12, 4) };
                // The button is not re-enabled or recoloured here, because Refresh replaces it
                // with a new button in every outcome.
                async void Check_Click(object _, RoutedEventArgs _2)
                {
                    check.IsEnabled = false;
                    check.Content = "Checking…";
                    check.Foreground = Busy;
                    var after = await AppUpdate.CheckNowAsync();
                    if (!after.LastCheckOk)
                        SayFooter("Could not check for an update - see the log for detail.", bad: true);
                    else if (after.State == UpdateState.Available)
                        SayFooter($"v{after.LatestVersion} is available.", bad: false);
                    else
                        SayFooter("You're up to date.", bad: false);
                    Refresh();
                }
                check.Click += Check_Click;
                DockPanel.SetDock(check, Dock.Right);
                head.Children.Add(check);

                content.Children.Add(head);
                // Any state other than UpToDate reaches this line as "Not checked yet", since
                // Available was handled above.
                var note = status.State == UpdateState.UpToDate
                    ? $"You're on v{runningVersion}  ·  up to date."
                    : $"You're on v{runningVersion}. Not checked yet.";
                content.Children.Add(new TextBlock
                {
                    Text = note,
                    TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Muted,
                    Margin = new Thickness(0, 4, 0, 0)
                });
            }
        }
        return panel;
    }

    /// <summary>Every trip ever seen, with a button that opens the history and a line saying how much is kept.</summary>
    UIElement FlightHistoryRow()
    {
        var panel = new StackPanel { Margin = new Thickness(12, 0, 0, 16) };
        var head = new DockPanel { LastChildFill = false };
        var label = new TextBlock { Text = Ui.T("Flight history"), FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(label, Dock.Left);
        head.Children.Add(label);

        var view = new Button { Content = "View…", Padding = new Thickness(12, 4, 12, 4) };
        view.Click += (_, _) => new FlightHistoryWindow { Owner = this }.ShowDialog();
        DockPanel.SetDock(view, Dock.Right);
        head.Children.Add(view);
        panel.Children.Add(head);

        // Stats is deconstructed into the count, an ignored value and the first and last dates.
        // The date range is added only when both dates exist.
        var (count, _, first, last) = EventArchive.Stats(AppPaths.Archive);
        string text;
        if (count != 0)
        {
            var intro = Ui.T("Every trip " + Product.Current.Name + " has ever seen is kept here, even after United stops publishing it. ");
            // The count is formatted with group separators, and the plural s is dropped only for
            // exactly one: "Currently 1 event", "Currently 1,204 events".
            var amount = $"Currently {count:N0} event{(count == 1 ? "" : "s")}";
            var span = first is { } start && last is { } end ? $", {start:d MMM yyyy} to {end:d MMM yyyy}" : "";
            text = intro + amount + span + ".";
        }
        else
            text = Ui.T("Every trip " + Product.Current.Name + " has ever seen is kept here, even after United stops publishing it. Nothing recorded yet.");

        panel.Children.Add(new TextBlock
        {
            Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 12,
            Foreground = Muted, Margin = new Thickness(0, 4, 0, 0)
        });
        return panel;
    }

    /// <summary>The log: its size, and a button that saves a copy wherever the user chooses.</summary>
    UIElement LogRow()
    {
        var panel = new StackPanel { Margin = new Thickness(12, 0, 0, 16) };
        var head = new DockPanel { LastChildFill = false };
        var label = new TextBlock { Text = Product.Current.Name + " log", FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(label, Dock.Left);
        head.Children.Add(label);

        var save = new Button { Content = "Save a copy…", Padding = new Thickness(12, 4, 12, 4) };
        save.Click += (_, _) => SaveLogCopy();
        DockPanel.SetDock(save, Dock.Right);
        head.Children.Add(save);
        panel.Children.Add(head);

        // Stays 0 when the file is missing or its size cannot be read, so the note says nothing is
        // logged yet rather than failing to build the row.
        long size = 0;
        try
        {
            if (File.Exists(AppPaths.Log))
                size = new FileInfo(AppPaths.Log).Length;
        }
        catch { }

        panel.Children.Add(new TextBlock
        {
            Text = "What " + Product.Current.Name + " has done on this PC, oldest first. It is the first thing to send if something needs looking at. It contains no passwords and never leaves this PC unless you send it." +
                   (File.Exists(AppPaths.Log + ".old") ? "  There is an older part too - " + Product.Current.Name + " keeps one, and both are saved." : "") +
                   (size > 0 ? " Currently " + Size(size) + "." : " Nothing logged yet."),
            TextWrapping = TextWrapping.Wrap, FontSize = 12,
            Foreground = Muted, Margin = new Thickness(0, 4, 0, 0)
        });
        return panel;
    }

    void SaveLogCopy()
    {
        // With no log file, no dialog is shown at all.
        if (!File.Exists(AppPaths.Log))
        {
            SayFooter("There is no log yet - nothing has been written on this PC.", bad: true);
            return;
        }

        var dialog = new SaveFileDialog
        {
            FileName = $"{Product.Current.Name} log {DateTime.Now:yyyy-MM-dd HHmm}.txt",
            DefaultExt = ".txt",
            Filter = "Text file (*.txt)|*.txt|Log file (*.log)|*.log|All files (*.*)|*.*",
            Title = "Save a copy of the " + Product.Current.Name + " log"
        };
        // Cancelling gives false and closing the dialog without a choice can give null; both leave
        // without writing anything.
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            // Opened for reading alongside the writer that may still be appending to it.
            using (var source = new FileStream(AppPaths.Log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var target = new FileStream(dialog.FileName, FileMode.Create, FileAccess.Write, FileShare.None))
                source.CopyTo(target);
            // The size is read from the written copy, not from the source, so the footer reports
            // what was actually saved.
            var bytes = new FileInfo(dialog.FileName).Length;

            var older = AppPaths.Log + ".old";
            var olderSaved = false;
            if (File.Exists(older))
            {
                try
                {
                    // Saved next to the chosen file with " (older part)" before the extension; for
                    // example "x.txt" becomes "x (older part).txt". A path with no directory part
                    // falls back to ".".
                    var olderCopy = Path.Combine(Path.GetDirectoryName(dialog.FileName) ?? ".",
                        Path.GetFileNameWithoutExtension(dialog.FileName) + " (older part)" + Path.GetExtension(dialog.FileName));
                    using (var source = new FileStream(older, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var target = new FileStream(olderCopy, FileMode.Create, FileAccess.Write, FileShare.None))
                        source.CopyTo(target);
                    olderSaved = true;
                    Logger.Log("Log (older part) copied to " + olderCopy + ".");
                }
                catch (Exception ex)
                {
                    // A failure here is only logged; the main copy still counts as saved and the
                    // footer says nothing about the older part.
                    Logger.Log("Older log part not copied: " + ex.Message);
                }
            }

            SayFooter($"Saved {Size(bytes)}{(olderSaved ? ", plus the older part" : "")}  ·  {dialog.FileName}", bad: false);
            Logger.Log($"Log copied to {dialog.FileName} ({bytes:N0} bytes).");
        }
        catch (Exception ex)
        {
            SayFooter("Could not save the log: " + ex.Message, bad: true);
            Logger.Log("Log copy failed: " + ex.Message);
        }
    }

    /// <summary>
    /// One group: its heading with a one-line summary while collapsed, and its note and rows when
    /// open. Which groups are open is remembered in _expanded.
    /// </summary>
    Expander GroupExpander(SettingGroup g, StackPanel body)
    {
        // Builds one expander: a header with the title and a summary line, and a body with the
        // group's note above its rows.
        var (title, note) = Section(g);
        // The summary is computed from fresh settings when the expander is built, and again each
        // time the group collapses, so it reflects edits made while the group was open.
        var summary = new TextBlock
        {
            Text = Summary(g, AppSettings.Load()), FontSize = 11.5, Foreground = Muted,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 0)
        };
        var header = new StackPanel { Margin = new Thickness(0, 2, 0, 2) };
        header.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Heading });
        header.Children.Add(summary);

        var content = new StackPanel { Margin = new Thickness(0, 4, 0, 10) };
        content.Children.Add(new TextBlock
        {
            Text = note, TextWrapping = TextWrapping.Wrap, FontSize = 12,
            Foreground = Muted, Margin = new Thickness(12, 0, 0, 12)
        });
        content.Children.Add(body);

        // The open state comes from the static _expanded, so a group the user had open stays open
        // after Rebuild.
        var open = _expanded.Contains(g);
        summary.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
        var expander = new Expander
        {
            Header = header, Content = content, IsExpanded = open,
            Margin = new Thickness(0, 0, 0, 6)
        };
        // Opening records the group and hides the summary; collapsing removes it, recomputes the
        // summary and shows it again.
        expander.Expanded += (_, _) =>
        {
            _expanded.Add(g);
            summary.Visibility = Visibility.Collapsed;
        };
        expander.Collapsed += (_, _) =>
        {
            _expanded.Remove(g);
            summary.Text = Summary(g, AppSettings.Load());
            summary.Visibility = Visibility.Visible;
        };
        return expander;
    }

    /// <summary>One line of what a group currently resolves to, shown while it is collapsed.</summary>
    static string Summary(SettingGroup g, Dictionary<string, string> s)
    {
        // V gives the effective value of a key. B treats only the exact string "1" as on; anything
        // else, "true" included, is off.
        string V(string key) => SettingsSchema.Effective(s, key);
        bool B(string key) => V(key) == "1";

        switch (g)
        {
            case SettingGroup.Start:
            {
                // Active and Grace both read as Licensed. Any state not named, NotConfigured
                // included, reads as having no key yet.
                var license = Subscription.Current().State switch
                {
                    SubscriptionState.Active => "Licensed",
                    SubscriptionState.Grace => "Licensed",
                    SubscriptionState.Ended => "License expired",
                    SubscriptionState.Trial => "Free trial",
                    _ => "No license key yet"
                };
                var signedIn = VelranexFetcher.LoadCredentialDetailed().Status == VelranexFetcher.CredentialStatus.Ok;
                return license + (signedIn ? Ui.T("  ·  signed in to VELRANEX+") : Ui.T("  ·  VELRANEX+ sign-in needed"));
            }
            case SettingGroup.Running:
            {
                // For example, StartAtLogon on and StartMinimized off give "Starts at sign-in  ·
                // checks every " followed by the picker's label for the minutes
                // SyncSchedule.Minutes returns.
                var startup = (B("StartAtLogon") ? "Starts at sign-in" : "Does not start at sign-in")
                    + (B("StartMinimized") ? "  ·  runs minimized" : "")
                    + "  ·  checks every "
                    + SettingsSchema.PickLabel("CheckEvery", SyncSchedule.Minutes(s).ToString());
                // The wake part is added only when WakeSchedule.Hours accepts the WakeEvery value.
                // Its interval keeps at most one decimal, so 1.5 hours shows "1.5 h" and 2 hours
                // shows "2 h".
                var wake = WakeSchedule.Hours(V("WakeEvery")) is { } hours
                    ? $"  ·  wakes every {WakeSchedule.Every(hours, SyncSchedule.Interval).TotalHours:0.#} h"
                    : "";
                return startup + wake;
            }
            case SettingGroup.Sync:
            {
                var calendars = new List<string>();
                if (B("SyncOutlook")) calendars.Add("Outlook");
                if (B("SyncGoogle")) calendars.Add("Google");
                // Both switched on reads "Outlook and Google"; neither reads "Nothing switched on
                // yet".
                if (calendars.Count == 0) return "Nothing switched on yet";
                return string.Join(" and ", calendars);
            }
            case SettingGroup.Notify:
            {
                var ways = new List<string>();
                if (B("NotifyEnabled")) ways.Add("Desktop");
                if (B("EmailChanges")) ways.Add("Email");
                // Quiet hours are mentioned only when at least one way is on, because "Off"
                // returns first.
                if (ways.Count == 0) return "Off";
                return string.Join(" and ", ways) + (B("QuietEnabled")
                    ? "  ·  quiet " + SettingsSchema.PickLabel("QuietStart", V("QuietStart")) + " to " + SettingsSchema.PickLabel("QuietEnd", V("QuietEnd"))
                    : "");
            }
            case SettingGroup.Safety:
                // The PC-off mention is added only when FailAlarm is on; with FailAlarm off, the
                // group reads "Off" whatever Heartbeat is.
                if (B("FailAlarm"))
                    return "Warn after " + SettingsSchema.PickLabel("AlarmMinutes", V("AlarmMinutes")) + (B("Heartbeat") ? "  ·  PC-off warning on" : "");
                return "Off";
            case SettingGroup.Appearance:
            {
                var reminder = V("ReminderMin");
                // "0", " 0 " and "00" all read as no reminder through ZeroMinutes. Preset is left
                // out of the summary when the feed hides that setting.
                return (ZeroMinutes(reminder) ? "No reminder" : "Remind " + SettingsSchema.PickLabel("ReminderMin", reminder))
                    + "  ·  " + V("ShowAs")
                    + (FeedProvider.Current.HiddenSettings.Contains("Preset") ? "" : "  ·  " + V("Preset"));
            }
            default:
                // Every group not handled above, which is Troubleshooting, is summarised from the
                // Snapshots settings.
                if (!B("Snapshots")) return "Troubleshooting copies off";
                return "Troubleshooting copies kept  ·  " + SettingsSchema.PickLabel("SnapshotRetain", V("SnapshotRetain"));
        }
    }

    /// <summary>One setting: its label, its editor on the right, its note, and any extra line it carries.</summary>
    UIElement Row(SettingDef def, string value)
    {
        // The indent level is the larger of 1 for a row whose Sub is not false and the schema
        // depth. Each level adds 22 px to a 12 px base, so depth 2 gives 12 + 44 = 56.
        var depth = Math.Max(def.Sub != false ? 1 : 0, SettingsSchema.Depth(def.Key));
        var panel = new StackPanel { Margin = new Thickness(12 + 22 * depth, 0, 0, 16) };
        // Registered for every row, even those that follow nothing; ApplyRowVisibility picks out
        // the ones that follow another setting.
        _rowPanels[def.Key] = panel;
        // The initial visibility uses the same Follows and IsShown rule that ApplyRowVisibility
        // applies after each change.
        if (SettingsSchema.Follows(def.Key) && !SettingsSchema.IsShown(AppSettings.Load(), def.Key))
            panel.Visibility = Visibility.Collapsed;

        var head = new DockPanel { LastChildFill = false };
        var label = new TextBlock
        {
            Text = Product.Current.Brand(FeedProvider.Current.Reword(def.Label)),
            FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(label, Dock.Left);
        head.Children.Add(label);

        // Only a FrameworkElement editor is placed, because its alignment, margin and dock are set
        // here.
        if (Editor(def, value) is FrameworkElement editor)
        {
            editor.VerticalAlignment = VerticalAlignment.Center;
            editor.Margin = new Thickness(16, 0, 0, 0);
            DockPanel.SetDock(editor, Dock.Right);
            head.Children.Add(editor);
        }
        panel.Children.Add(head);

        // A feed-specific note replaces the schema's note, and a blank or whitespace note adds
        // nothing.
        var note = FeedProvider.Current.NoteOverride(def.Key) ?? def.Note;
        if (!string.IsNullOrWhiteSpace(note))
            panel.Children.Add(new TextBlock
            {
                Text = Product.Current.Brand(FeedProvider.Current.Reword(note)),
                TextWrapping = TextWrapping.Wrap, FontSize = 12,
                Foreground = Muted, Margin = new Thickness(0, 4, 0, 0)
            });

        // The email row carries a status line that PaintEmailStatus fills. A Rebuild points the
        // field at the new row's line.
        if (def.Key == "EmailChanges")
        {
            _emailStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 4, 0, 0) };
            panel.Children.Add(_emailStatus);
            PaintEmailStatus();
        }
        if (def.Key == "WakeEvery")
            panel.Children.Add(new TextBlock
            {
                Text = WakePolicy.Describe(WakePolicy.Read()),
                TextWrapping = TextWrapping.Wrap, FontSize = 12,
                Foreground = Muted, Margin = new Thickness(0, 4, 0, 0)
            });
        // The Preset row ends with the preview, and the field keeps it so the Preset combo can
        // update its text.
        if (def.Key == "Preset")
            panel.Children.Add(_preview = PreviewBox(value));
        return panel;
    }

    static TextBox PreviewBox(string preset) => new TextBox
    {
        Text = SafePreview(preset),
        IsReadOnly = true,
        BorderBrush = Good,
        BorderThickness = new Thickness(1),
        Background = new SolidColorBrush(Color.FromRgb(0xFA, 0xFA, 0xFA)),
        FontFamily = new FontFamily("Consolas"),
        FontSize = 11,
        Padding = new Thickness(8),
        Margin = new Thickness(0, 8, 0, 0),
        MaxHeight = 220,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        TextWrapping = TextWrapping.NoWrap,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
    };

    /// <summary>
    /// An unrecognised preset name falls back to the enum's default value. Any exception while
    /// formatting gives an empty preview instead of stopping the row from being built.
    /// </summary>
    static string SafePreview(string preset)
    {
        try
        {
            return Ui.T("Example trip — this is what each layout looks like:\n\n") +
                   TripFormatter.Preview(Enum.TryParse<DescriptionPreset>(preset, out var parsed) ? parsed : default);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// One calendar's row: the chosen calendar's name with a button to choose or change it, Sign in
    /// and Sign out buttons for its account, and a line under them saying which account is signed in.
    /// What differs between the calendars travels with the caller: the words, the setting key, the
    /// provider and the dialog that makes the choice.
    /// </summary>
    UIElement CalendarRow(string value, string empty, string setUp, string key,
        string providerId, Func<(bool Chose, bool Synced)> open)
    {
        // The name, Change, Sign in and Sign out sit side by side; the account line sits under
        // them in the returned body.
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var name = new TextBlock { Foreground = Muted, VerticalAlignment = VerticalAlignment.Center };

        // Settings are re-read on each call, so the name and the button follow a calendar that
        // went missing after the row was built.
        bool MissingCalendarNow() => Providers.IsCalendarMissing(AppSettings.Load(), providerId);
        // For example, a saved name that is now missing shows the empty placeholder, such as "(not
        // chosen yet)", and Label gives the set-up word, such as "Choose…".
        void SetName(string v) => name.Text = v.Length == 0 || MissingCalendarNow() ? empty : v;
        string Label(string v) => v.Length > 0 && !MissingCalendarNow() ? "Change…" : setUp;

        SetName(value);

        var change = new Button
        {
            Content = Label(value), Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(12, 0, 0, 0)
        };
        async void Change_Click(object _, RoutedEventArgs _2)
        {
            // open shows its dialog modally. When Chose is false, nothing was changed and nothing
            // else happens.
            var (chose, synced) = open();
            if (!chose) return;

            // Read back from disk, since the dialog saved the value itself.
            var current = AppSettings.Load().GetValueOrDefault(key, "");
            SetName(current);
            change.Content = Label(current);
            // Brings the provider's on/off checkbox in line with what the dialog may have changed,
            // without saving it again.
            RefreshProviderTick(providerId);

            SayFooter("Saved  ·  " + AppPaths.Root, bad: false);

            // Skipped when the dialog already synced - there is nothing left to repeat.
            if (!synced)
            {
                change.IsEnabled = false;
                // Taken after the relabel above, so the finally restores the label that matches
                // the new choice.
                var was = change.Content;
                change.Content = "Syncing…";
                try
                {
                    bool ok;
                    using (new SyncProgressTicker(line => SayFooter(line, bad: false)))
                        ok = await App.SyncAfterFixAsync();
                    if (ok)
                        SayFooter("Saved and synced  ·  " + AppPaths.Root, bad: false);
                }
                catch (Exception ex) { SayFooter("Saved, but the sync failed: " + ex.Message, bad: true); }
                finally { change.Content = was; change.IsEnabled = true; }
            }

            // Runs whether the sync above was skipped, succeeded or failed.
            await AskEmailForAsync(providerId);
        }
        change.Click += Change_Click;

        var signOut = new Button
        {
            Content = "Sign out…", Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(8, 0, 0, 0)
        };
        async void SignOut_Click(object _, RoutedEventArgs _2)
        {
            var was = signOut.Content;
            signOut.IsEnabled = false;
            signOut.Content = "Signing out…";
            try
            {
                var outcome = await SignOut.Async(providerId);
                SayFooter(outcome.Message, bad: !outcome.SignedOut);
                // A successful sign-out rebuilds every row from disk. A failed one leaves the rows
                // as they are and shows the message in red.
                if (outcome.SignedOut) Rebuild();
            }
            catch (Exception ex)
            {
                SayFooter("Sign out failed: " + ex.Message, bad: true);
            }
            finally
            {
                signOut.Content = was;
                signOut.IsEnabled = true;
            }
        }
        signOut.Click += SignOut_Click;

        var signIn = new Button
        {
            Content = "Sign in", Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(8, 0, 0, 0)
        };
        async void SignIn_Click(object _, RoutedEventArgs _2)
        {
            var was = signIn.Content;
            signIn.IsEnabled = false;
            signIn.Content = "Signing in…";
            signIn.Foreground = Busy;

            try
            {
                var outcome = await SignIn.Async(providerId);
                SayFooter(outcome.Message, bad: !outcome.SignedIn);

                // A sync follows only when the sign-in worked and the provider is also switched
                // on.
                if (outcome is { SignedIn: true, ProviderEnabled: true })
                {
                    signIn.Content = "Syncing…";
                    SayFooter(outcome.Message + " Syncing now…", bad: false);
                    var loop = (Application.Current as App)?.Loop;
                    // With no app loop, or when RunNowAsync returns null, after is null and the
                    // message says a sync was already running.
                    var after = loop is null ? null : await loop.RunNowAsync();
                    // The order is: already running, then any setup prompt, then success, then a
                    // pointer to the log.
                    var more = after is null ? "A sync was already running - it will finish in a moment."
                        : PromptFooter(after.Needs()) ?? 
                            (after.Ok ? Ui.T("Your schedule is up to date.") : 
                          "The sync after it did not finish - see the log on the main window.");
                    // Red only when a sync actually ran, did not finish, and there was no setup
                    // prompt to explain why.
                    SayFooter(outcome.Message + " " + more, bad: after is not null && !after.Ok && PromptFooter(after.Needs()) is null);
                }

                // Email gets its chance after any successful sign-in, whether or not the provider
                // is switched on.
                if (outcome.SignedIn)
                    await AskEmailForAsync(providerId);
            }
            catch (Exception ex)
            {
                SayFooter("Sign in failed: " + ex.Message, bad: true);
            }
            finally
            {
                signIn.Content = was;
                // ClearValue removes the green foreground set above, so the button goes back to
                // its styled colour.
                signIn.ClearValue(Control.ForegroundProperty);
                signIn.IsEnabled = true;
            }
        }
        signIn.Click += SignIn_Click;

        panel.Children.Add(name);
        panel.Children.Add(change);
        panel.Children.Add(signIn);
        panel.Children.Add(signOut);

        var state = new TextBlock
        {
            FontSize = 12, Foreground = Muted,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 4, 0, 0)
        };

        async Task RefreshAccountStateAsync()
        {
            string? text;
            // For Google, the account comes from the known-calendars list, preferring the calendar
            // in use and then any entry that has an account. A stored sign-in with no account
            // reads "Signed in to Google", and no stored sign-in reads as not signed in.
            if (providerId == "google")
            {
                var settings = AppSettings.Load();
                var inUse = settings.GetValueOrDefault("GoogleCalendarId", "");
                var known = GoogleKnownCalendars.Load(settings);
                var account = (known.FirstOrDefault(k => k.Id == inUse && k.Account.Length > 0)
                               ?? known.FirstOrDefault(k => k.Account.Length > 0))?.Account;
                text = !GoogleSync.HasStoredSignIn() ? null
                    : account is { Length: > 0 } ? "Signed in as " + account : "Signed in to Google";
            }
            else
            {
                // Every other provider id asks GraphSync for the cached account under the app's
                // client id; an empty or null answer reads as not signed in.
                var account = await GraphSync.CachedAccountAsync(AppConfig.ClientId);
                text = account is { Length: > 0 } ? "Signed in as " + account : null;
            }

            state.Text = text ?? "Not signed in";
            // A signed-in account is shown in the busy green, and "Not signed in" in the muted
            // colour.
            state.Foreground = text is null ? Muted : Busy;
        }

        // Filled when the line first loads. An exception blanks the line instead of leaving the
        // window without an answer.
        state.Loaded += async (_, _) =>
        {
            try { await RefreshAccountStateAsync(); }
            catch { state.Text = ""; }
        };

        // After a sign-in has finished, say who is signed in now.
        signIn.Click += async (_, _) =>
        {
            // This second Click handler runs after SignIn_Click has reached its first await with
            // the button disabled. It polls every 300 ms until the finally re-enables the button,
            // then refreshes the account line.
            while (!signIn.IsEnabled)
                await Task.Delay(300);
            try
            {
                await RefreshAccountStateAsync();
            }
            catch { }
        };

        // Every two seconds, catch up with a calendar chosen or removed elsewhere in this process.
        // Skipped while any of the buttons is mid-flight.
        var keepCurrent = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // For example, a calendar chosen in another window shows up here within about two seconds.
        keepCurrent.Tick += (_, _) =>
        {
            // Skipped while any of the three buttons is busy, so the timer does not overwrite
            // labels such as "Syncing…" mid-action.
            if (!change.IsEnabled || !signIn.IsEnabled || !signOut.IsEnabled) return;
            var current = AppSettings.Load().GetValueOrDefault(key, "");
            SetName(current);
            change.Content = Label(current);
        };
        // The timer starts when the name is loaded and stops when it is unloaded, so rows removed
        // by Rebuild stop polling.
        name.Loaded += (_, _) => keepCurrent.Start();
        name.Unloaded += (_, _) => keepCurrent.Stop();

        var body = new StackPanel();
        body.Children.Add(panel);
        body.Children.Add(state);
        return body;
    }

    /// <summary>
    /// What to say when a sync could not run because something still has to be set up.
    /// </summary>
    static string? PromptFooter(SyncPrompt needs) => needs switch
    {
        SyncPrompt.Credential => Ui.T("Your VELRANEX+ password is needed first - see VELRANEX+ sign-in below."),
        SyncPrompt.NoProvider => "Choose a calendar above - " + Product.Current.Name + " does not know which service you use yet.",
        SyncPrompt.GraphNoCalendar => "No Outlook calendar chosen yet - use Change… above.",
        SyncPrompt.GoogleNoCalendar => "No Google calendar chosen yet - use Change… above.",
        SyncPrompt.GraphSignIn => "Outlook needs signing in again - press Sync now on the main window.",
        SyncPrompt.GoogleSignIn => "Google needs signing in again - press Sync now on the main window.",
        SyncPrompt.NothingConfigured => "Nothing ran - no calendar is switched on.",
        _ => null
    };

    /// <summary>
    /// Only expands, never collapses. A group with no expander, such as one whose keys are all
    /// hidden, is ignored. Expanding fires Expanded, which records the group in _expanded.
    /// </summary>
    void ShowGroup(SettingGroup g)
    {
        if (_expanders.TryGetValue(g, out var exp)) exp.IsExpanded = true;
    }

    /// <summary>
    /// Throws the rows away and builds them again from what is now on disk.
    /// </summary>
    void Rebuild()
    {
        // The old number boxes' commits are discarded rather than run, and Build registers commits
        // for the new boxes.
        _commits.Clear();
        Rows.Children.Clear();
        Build();
    }

    /// <summary>
    /// Uses the registered setter, which changes the checkbox under suppress so it does not save
    /// again. It does nothing for an unknown provider or one whose toggle has no row.
    /// </summary>
    void RefreshProviderTick(string providerId)
    {
        var def = Providers.Find(providerId);
        if (def is not null && _boolSetters.TryGetValue(def.SettingKey, out var setTick))
            setTick(Providers.IsEnabled(AppSettings.Load(), providerId));
    }

    UIElement? Editor(SettingDef def, string value)
    {
        // Keys with their own editors are handled first, before the kind-based editors below.
        if (def.Key == "ReminderMin") return ReminderEditor(def, value);
        if (def.Key == "EmailChanges") return EmailEditor();
        if (def.Key == "QuietApplies") return RadioEditor(def, value);
        // The Outlook picker reports Synced as false in every case, so a successful choice is
        // followed by a sync from this row.
        if (def.Key == "CalendarName")
            return CalendarRow(value, "(not chosen yet)", "Choose…", "CalendarName", "outlook", () =>
            {
                var dlg = new CalendarPickerWindow { Owner = this };
                dlg.ShowDialog();
                return (dlg.Chose, false);
            });
        if (def.Key == "GoogleCalendarName")
            return CalendarRow(value, "(not created yet)", "Create…", "GoogleCalendarName", "google", () =>
            {
                var dlg = new GoogleCalendarWindow { Owner = this };
                dlg.ShowDialog();
                // Changed, not Synced: the value is what this row's name and the toggle's tick
                // read, so only it is allowed to repaint. Synced is what stops a second sync.
                return (dlg.Changed, dlg.Synced);
            });

        switch (def.Kind)
        {
            case SettingKind.Bool:
            {
                var box = new CheckBox { IsChecked = value == "1" };
                var suppress = false;
                box.Checked += async (_, _) =>
                {
                    // Set while the tick is changed in code, so a change made by the program does
                    // not save or sync.
                    if (suppress) return;
                    Save(def.Key, "1");
                    ApplyRowVisibility();
                    // From here on, only a calendar toggle continues. Its provider's KeyPrefix +
                    // "DisplaySig" entry is removed before the sync runs.
                    if (Providers.FindBySettingKey(def.Key) is not { } provider) return;

                    AppSettings.Update(d => d.Remove(provider.KeyPrefix + "DisplaySig"));
                    try
                    {
                        using (new SyncProgressTicker(line => SayFooter(line, bad: false)))
                            await App.SyncAfterFixAsync();
                    }
                    catch (Exception ex)
                    {
                        SayFooter("Saved, but the sync failed: " + ex.Message, bad: true);
                    }

                    // Runs after the sync, even when the sync threw.
                    await AskEmailForAsync(provider.Id);
                };
                box.Unchecked += (_, _) =>
                {
                    if (suppress) return;

                    // Unticking the last calendar is refused. The box is re-ticked under suppress,
                    // so the Checked handler does not save, and the footer explains why.
                    if (Providers.WouldDisableAll(AppSettings.Load(), def.Key, "0"))
                    {
                        suppress = true;
                        box.IsChecked = true;
                        suppress = false;
                        SayFooter("At least one calendar has to stay selected.", bad: true);
                    }
                    else
                    {
                        Save(def.Key, "0");
                        ApplyRowVisibility();
                        // Unticking a calendar saves and updates rows but starts no sync. The
                        // email status is repainted because its lines depend on which calendars
                        // are on.
                        PaintEmailStatus();
                    }
                };

                // Reflect a change made elsewhere; suppress keeps this from saving it again.
                _boolSetters[def.Key] = v =>
                {
                    suppress = true;
                    box.IsChecked = v;
                    suppress = false;
                    ApplyRowVisibility();
                };
                return box;
            }

            case SettingKind.Choice:
            {
                // The value saved is the choice itself.
                var combo = new ComboBox { Width = 160 };
                foreach (var choice in def.Choices!) combo.Items.Add(choice);
                // Set before the handler is attached, so building the row does not save. A stored
                // value that is not among the choices leaves nothing selected.
                combo.SelectedItem = value;
                combo.SelectionChanged += (_, _) =>
                {
                    if (combo.SelectedItem is not string v) return;
                    Save(def.Key, v);
                    if (def.Key == "Preset" && _preview is not null)
                        _preview.Text = SafePreview(v);
                };
                return combo;
            }
        }

        // A combo box of SettingsSchema.Picks's own choices for the keys that have a fixed set of
        // values, otherwise a self-validating number box.
        if (SettingsSchema.Picks(def.Key) is { } picks)
        {
            // Two parallel lists: Items holds the labels, and values holds the stored strings at
            // the same index.
            var list = new ComboBox { Width = 190 };
            var values = new List<string>();
            foreach (var (text, saved) in picks)
            {
                list.Items.Add(text);
                values.Add(saved);
            }
            if (!values.Contains(value))
            {
                // A value none of the picks knows about (a hand-edited file) - add it rather
                // than leave nothing selected.
                list.Items.Add(SettingsSchema.PickLabel(def.Key, value));
                values.Add(value);
            }
            // Set before the handler is attached, so selecting the initial item does not save.
            list.SelectedIndex = values.IndexOf(value);
            list.SelectionChanged += (_, _) =>
            {
                var picked = list.SelectedIndex;
                if (picked < 0 || picked >= values.Count) return;
                // Each pick is checked again with IsValid; an invalid pick is not saved and the
                // footer is left alone.
                if (!SettingsSchema.IsValid(def.Key, values[picked])) return;
                Save(def.Key, values[picked]);
            };
            return list;
        }

        {
            var text = new TextBox { Text = value, Width = 90 };
            text.BorderBrush = Good;
            // The last value written for this box; Commit restores it on rejection and compares
            // against it to skip unchanged writes.
            string saved = value;
            void Commit()
            {
                // Checked by the same rule everything else uses - see SettingsSchema.IsValid.
                if (!SettingsSchema.IsValid(def.Key, text.Text))
                {
                    var rejected = text.Text;
                    // The rejected text is put back to the last good value, and the border is
                    // reset because TextChanged has just painted it for the restored text.
                    text.Text = saved;
                    text.BorderBrush = Good;
                    SayFooter($"'{rejected}' was not valid - kept the previous value.", bad: true);
                    return;
                }
                // Unchanged text writes nothing, so repeated Enter presses, focus changes and the
                // commit at close do not rewrite the same value.
                if (text.Text == saved) return;
                saved = text.Text;
                Save(def.Key, saved);
            }
            // Colour the border as the user types, without committing until Enter or LostFocus.
            text.TextChanged += (_, _) =>
                text.BorderBrush = SettingsSchema.IsValid(def.Key, text.Text) ? Good : Bad;
            _commits.Add(Commit);
            // Commit has three triggers: focus leaving the box, Enter, and the window closing.
            text.LostFocus += (_, _) => Commit();
            text.KeyDown += (_, ev) =>
            {
                if (ev.Key != Key.Enter) return;
                Commit();
                // Moving focus fires LostFocus and a second Commit, which stops at the unchanged
                // check.
                text.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            };
            return text;
        }
    }

    void PaintEmailStatus()
    {
        // Returns when no EmailChanges row has been built.
        if (_emailStatus is null) return;
        var s = AppSettings.Load();
        var ticked = ChangeEmail.Ticked(s);
        var lines = new List<string>();
        var bad = false;
        if (ticked)
        {
            // One line per calendar that can send, since each has its own sender.
            foreach (var provider in ChangeEmail.Providers)
            {
                // Calendars that are off, or whose route is not open, get no line at all.
                if (!ChangeEmail.CalendarOn(s, provider)) continue;

                if (!ChangeEmail.RouteOpen(provider)) continue;
                var account = ChangeEmail.Granted(s, provider);
                lines.Add(account.Length > 0
                    ? ChangeEmail.ProviderName(provider) + ": emails come from " + account + "."
                    : ChangeEmail.ProviderName(provider) + ": has not given permission to send mail - untick and tick again to ask.");
            }
            // Ticked but with no line means no calendar that can send is on, and this is shown as
            // a problem.
            if (lines.Count == 0)
            {
                lines.Add("No email is being sent: it comes from the calendars you sync to, and none that can send is switched on.");
                bad = true;
            }
        }
        // Shown whatever the tick is now, for as long as the failure is recorded.
        var why = s.GetValueOrDefault("EmailError", "");
        // A recorded error is shown whether email is ticked or not, so unticking does not hide it.
        if (why is { Length: > 0 })
        {
            lines.Add($"Stopped - {why}");
            bad = true;
        }

        _emailStatus.Text = string.Join("\n", lines);
        // Firebrick when any line is a problem, otherwise DimGray.
        _emailStatus.Foreground = bad ? Brushes.Firebrick : Brushes.DimGray;
    }

    /// <summary>
    /// Lets email notifications react to a calendar that just came on or signed in, says what came
    /// of it, and repaints the email status.
    /// </summary>
    async Task AskEmailForAsync(string providerId)
    {
        // A null answer from CalendarCameOnAsync leaves the footer as it is. The status line is
        // repainted in every case, including after an exception.
        try
        {
            if (await ChangeEmail.CalendarCameOnAsync(providerId) is { } answer)
            {
                var (sent, line) = answer;
                SayFooter(line, bad: !sent);
            }
        }
        catch (Exception ex)
        {
            SayFooter("Email: " + ex.Message, bad: true);
        }
        PaintEmailStatus();
    }

    /// <summary>
    /// The email switch. Ticking it asks for permission to send mail; if that fails the box goes
    /// back off and the footer says why.
    /// </summary>
    UIElement EmailEditor()
    {
        var box = new CheckBox
        {
            IsChecked = ChangeEmail.Ticked(AppSettings.Load()),
            VerticalAlignment = VerticalAlignment.Center
        };
        var suppress = false;

        box.Checked += async (_, _) =>
        {
            if (suppress) return;

            // Disabled while TurnOnAsync runs, since that may open a sign-in window, so the box
            // cannot be toggled again meanwhile.
            box.IsEnabled = false;
            SayFooter("Asking for permission to send mail - a sign-in window opens...", bad: false);

            try
            {
                // Reads fresh settings. When ticked is false, the box is put back off under
                // suppress, so the Unchecked handler does not call TurnOff.
                var (ticked, line) = await ChangeEmail.TurnOnAsync(AppSettings.Load());
                if (!ticked)
                {
                    // Turned back off because the account could not be set up - show why
                    // rather than a checkbox that silently ends up where it started.
                    suppress = true;
                    box.IsChecked = false;
                    suppress = false;
                    SayFooter(line, bad: true);
                }
                else
                    SayFooter(line, bad: false);
            }
            finally
            {
                box.IsEnabled = true;
                PaintEmailStatus();
                ApplyRowVisibility();
            }
        };
        box.Unchecked += (_, _) =>
        {
            if (suppress) return;
            // TurnOff reports whether the write went through; a failed write shows red.
            var saved = ChangeEmail.TurnOff();
            SayFooter(saved ? "Saved  ·  email off" : "NOT saved - settings.json could not be written.", !saved);
            PaintEmailStatus();
            ApplyRowVisibility();
        };

        return box;
    }

    /// <summary>Choose-one: one radio button per choice, each saving itself the moment it is checked.</summary>
    UIElement RadioEditor(SettingDef def, string value)
    {
        var panel = new StackPanel();
        foreach (var choice in def.Choices!)
        {
            // The group name is per key, so each setting's radios only exclude one another.
            var radio = new RadioButton { Content = choice, GroupName = "rb-" + def.Key, IsChecked = choice == value, Margin = new Thickness(0, 0, 0, 4) };
            var picked = choice;
            // Only Checked saves; the radio that loses its check writes nothing.
            radio.Checked += (_, _) => Save(def.Key, picked);
            panel.Children.Add(radio);
        }
        return panel;
    }

    /// <summary>
    /// The reminder: a switch and a minutes list. Switching it off writes 0 and remembers the
    /// minutes in ReminderMinLast; switching it on writes them back.
    /// </summary>
    UIElement ReminderEditor(SettingDef def, string value)
    {
        var s = AppSettings.Load();
        var on = !ZeroMinutes(value);

        // What goes back in when the reminder is switched on again: the last minutes that were
        // on, or the schema's default when that is missing, unusable or zero.
        var last = s.GetValueOrDefault("ReminderMinLast", "").Trim();
        // For example, a missing, invalid or "0" ReminderMinLast is replaced by the schema
        // default.
        if (!SettingsSchema.IsValid(def.Key, last) || ZeroMinutes(last))
            last = def.Default;
        // lastGood is what the list shows and what switching on writes: the current minutes when
        // the reminder is on, otherwise the remembered ones.
        var lastGood = on ? value : last;
        var values = SettingsSchema.Picks(def.Key).Select(pick => pick.Value).ToList();

        var box = new ComboBox { Width = 150, IsEnabled = on, VerticalAlignment = VerticalAlignment.Center };
        foreach (var (text, _) in SettingsSchema.Picks(def.Key))
            box.Items.Add(text);
        // Without this, IndexOf would give -1 and the list would show no selection.
        if (!values.Contains(lastGood))
        {
            // A value none of the picks knows about (a hand-edited file) - add it.
            box.Items.Add(SettingsSchema.PickLabel(def.Key, lastGood));
            values.Add(lastGood);
        }
        box.SelectedIndex = values.IndexOf(lastGood);

        var check = new CheckBox { IsChecked = on, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };

        void Check_Changed(bool wanted)
        {
            box.IsEnabled = wanted;

            if (wanted)
            {
                // Switching on goes through Save, which also starts a sync because ReminderMin is
                // in RewriteKeys.
                Save(def.Key, lastGood);
                return;
            }

            // One write: the reminder goes to 0 and the minutes it had are kept in ReminderMinLast.
            var wrote = AppSettings.Update(d =>
            {
                d[def.Key] = "0";
                d["ReminderMinLast"] = lastGood;
            });
            SayFooter(wrote ? "Saved  ·  " + AppPaths.Root
                : "NOT saved - settings.json could not be written. What is on screen is not "
                  + "what is stored; the reason is in the log.", !wrote);
            // Writing both keys bypasses Save, so the sync Save would start is started here
            // instead, and it is not awaited.
            if (wrote)
                _ = ApplyToCalendarsAsync();
        }
        check.Checked += (_, _) => Check_Changed(true);
        check.Unchecked += (_, _) => Check_Changed(false);

        void SelectionChanged(object? _, SelectionChangedEventArgs _2)
        {
            // Changes made while the reminder is switched off are ignored; the list is disabled
            // then anyway.
            if (check.IsChecked != true) return;
            var picked = box.SelectedIndex;
            if (picked < 0 || picked >= values.Count) return;
            // Reselecting the current minutes writes nothing.
            if (values[picked] == lastGood) return;

            // Zero is refused, so the list can never switch the reminder off; only the checkbox
            // does that.
            if (!SettingsSchema.IsValid(def.Key, values[picked]) || ZeroMinutes(values[picked])) return;

            // Updated before the write, so a failed write still leaves lastGood at the minutes on
            // screen.
            lastGood = values[picked];
            var wrote = AppSettings.Update(d =>
            {
                d[def.Key] = lastGood;
                d["ReminderMinLast"] = lastGood;
            });
            if (!wrote)
            {
                SayFooter("NOT saved - settings.json could not be written. What is on screen is "
                    + "not what is stored; the reason is in the log.", bad: true);
                return;
            }
            SayFooter("Saved  ·  " + AppPaths.Root, bad: false);
            _ = ApplyToCalendarsAsync();
        }
        box.SelectionChanged += SelectionChanged;

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(check);
        row.Children.Add(box);
        return row;
    }

    /// <summary>"3.8 MB" / "212 KB" / "47 bytes" - one decimal place for KB and MB.</summary>
    static string Size(long bytes)
    {
        // Under 1024 bytes gives a count, such as "47 bytes". Under 1 MiB gives KB, so 217,088
        // bytes is "212 KB". Anything larger gives MB, so 3,984,589 bytes is "3.8 MB".
        if (bytes < 1024 * 1024) return bytes < 1024 ? $"{bytes:N0} bytes" : $"{bytes / 1024.0:0.#} KB";
        return $"{bytes / 1024.0 / 1024.0:0.#} MB";
    }

    // True for a whole zero, however it is padded; null or anything not a number is not zero.
    static bool ZeroMinutes(string text) => int.TryParse((text ?? "").Trim(), out var n) && n == 0;

    /// <summary>
    /// Runs one immediate sync so the calendar shows the settings just saved.
    /// </summary>
    async Task ApplyToCalendarsAsync()
    {
        // With no app loop, no sync runs and the footer is left at the caller's "Saved" message.
        if ((Application.Current as App)?.Loop is not { } loop) return;
        try
        {
            SayFooter("Saved  ·  updating your calendar...", bad: false);
            var result = await loop.RunNowAsync();
            // A null result means a sync was already running; red only when a result came back
            // with Ok false.
            SayFooter(result is null ? "Saved  ·  a sync was already running; this lands on the next one."
                : result.Ok ? "Saved  ·  your calendar has been updated."
                : "Saved, but the sync did not finish - see the log on the main window.", bad: result is { Ok: false });
        }
        catch (Exception ex)
        {
            SayFooter("Saved, but the sync failed: " + ex.Message, bad: true);
        }

    }

    /// <summary>
    /// Written to disk the moment the user makes the decision, and the footer says whether it took.
    /// A setting in RewriteKeys also runs a sync so the calendar shows it.
    /// </summary>
    void Save(string key, string value)
    {
        // AppSettings.Set reports whether the file was written. Only a successful write of a key
        // in RewriteKeys starts the sync, and it is not awaited, so the footer changes again when
        // the sync finishes.
        if (AppSettings.Set(key, value))
        {
            SayFooter($"Saved  ·  {AppPaths.Root}", bad: false);
            if (RewriteKeys.Contains(key))
                _ = ApplyToCalendarsAsync();
        }
        else
            SayFooter("NOT saved - settings.json could not be written. What is on screen is not "
                + "what is stored; the reason is in the log.", bad: true);
    }
}
