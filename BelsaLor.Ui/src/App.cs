using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace BelsaLor.App;

public class App : Application
{
    internal static readonly TimeSpan QuitTimeout = TimeSpan.FromSeconds(15);

    public App()
    {
        // NOT OnLastWindowClose. The calendar window is "Close = hide", so
        // that handler could never fire. Shutdown is decided by an explicit
        // Shutdown call: the tray menu's Exit, a stop from setup, or a
        // startup that cannot continue.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
    }

    internal TrayIcon? Tray { get; private set; }
    internal SyncLoop? Loop { get; private set; }
    internal WakeTimer? Wake { get; private set; }
    internal bool IsExiting { get; private set; }

    /// <summary>
    /// Called when access was just granted: run a pass now rather than
    /// waiting out the interval. False when no sync loop is running.
    /// </summary>
    internal static async Task<bool> SyncAfterFixAsync()
    {
        if (Current is not App app || app.Loop is null) return false;
        await app.Loop.RunNowAsync();
        return true;
    }

    private SingleInstance? _instance;
    private System.Threading.Timer? _wakeRelease;
    private System.Threading.Timer? _wakeRetry;
    private readonly object _wakeGate = new();
    private DateTime? _wakeLogged;   // last time the arm line was written
    private string? _wakeWarned;     // the warning in force, or null = honouring

    private MainWindow? _main;

    /// <summary>
    /// The calendar window - the product's foreground surface.
    /// </summary>
    private MainWindow? MainWindow => _main;

    internal void ExitApplication(string? reason = null)
    {
        Logger.Log(reason ?? "Exit chosen from the notification area; syncing stops until " +
            Product.Current.Name + " is started again.");
        IsExiting = true;
        Shutdown(0);
    }

    internal void ConfirmThenExit()
    {
        bool atLogon = LogonEntry.IsEnabled();
        var text = "Exit " + Product.Current.Name + "?\n\n" + (atLogon
            ? "Your calendar will stop being updated until you start " + Product.Current.Name +
              " again, or until you next sign in to Windows."
            : "Your calendar will stop being updated until you start " + Product.Current.Name +
              " yourself.\n\nIt will NOT come back when you sign in to Windows - \"Start at sign-in\" is turned off in Settings.");
        if (MessageBox.Show(text, Product.Current.Name ?? "", MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
            ExitApplication();
    }

    internal static void OpenHelp()
    {
        try { Process.Start(new ProcessStartInfo(AppPaths.HelpFile) { UseShellExecute = true }); }
        catch (Exception ex) { Logger.Log("Could not open help: " + ex.Message); }
    }

    /// <summary>
    /// Records faults that would otherwise end the process without a line in
    /// the log. UI faults are recovered; unobserved task faults are observed.
    /// </summary>
    private void InstallLastChanceHandlers()
    {
        DispatcherUnhandledException += (_, args) =>
        {
            try { Logger.Log("Unhandled UI error (recovered): " + Describe(args.Exception)); }
            catch { /* nothing left to record on */ }
            // Marking the fault handled keeps the app running after a UI fault instead of ending
            // the process.
            args.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            try { Logger.Log("Fatal: " + Describe(args.ExceptionObject as Exception)); }
            catch { /* the process is already failing; never throw out of this */ }
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            try { Logger.Log("Unobserved task error: " + Describe(args.Exception)); }
            catch { /* nothing left to record on; observe either way */ }
            // Observed either way so a faulted task that nobody awaited cannot escalate.
            args.SetObserved();
        };
    }

    // ExceptionObject is `object?`, and an exception's StackTrace can be
    // null: unguarded, this helper would throw out of the very handler meant
    // to record the fault.
    private static string Describe(Exception? ex)
    {
        if (ex is null) return "(no exception object)";
        var top = ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim() ?? "(no stack)";
        return $"{ex.GetType().Name}: {ex.Message}  <- {top}";
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Before anything that could itself throw.
        InstallLastChanceHandlers();

        var parsed = CommandLine.Parse(e.Args, new[] { "--startup", "--exit" });
        if (!parsed.Ok)
        {
            MessageBox.Show(
                $"{parsed.Error}\n\nFor example:\n\n" +
                $"    {Product.Current.Name}.App.exe --profile dev",
                Product.Current.Name ?? "", MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown(2);
            return;
        }
        // A null profile leaves the variable as inherited, so AppPaths uses its default location.
        var profile = parsed.Profile;
        // The variable must be in place before the first AppPaths access in
        // this process.
        if (profile is not null)
            Environment.SetEnvironmentVariable(Product.Current.ProfileVariable, profile);

        // Refused up front: an unwritable state folder would otherwise fail
        // later, at the first log line.
        try { Directory.CreateDirectory(AppPaths.Root); }
        catch (Exception ex)
        {
            MessageBox.Show(
                Product.Current.Name + " could not create the folder it keeps your settings and " +
                Ui.T("flight history in, so it cannot start.\n\n") +
                AppPaths.Root + "\n\n" + ex.Message,
                Product.Current.Name ?? "", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(3);
            return;
        }

        // "--exit": stop the running copy and exit. Checked BEFORE the
        // single-instance take-over, which is what `--exit` must not do.
        if (parsed.Rest.Any(a => a.Equals("--exit", StringComparison.OrdinalIgnoreCase)))
        {
            bool stopped = SingleInstance.QuitExistingAndWait(QuitTimeout);
            Logger.Log(stopped
                ? $"Asked to stop (--exit); no {Product.Current.Name} is running for this profile."
                : $"Asked to stop (--exit), but a copy was still running after {QuitTimeout.TotalSeconds:0} seconds.");
            // Exit code 1 tells the caller that a copy is still running after QuitTimeout.
            Shutdown(stopped ? 0 : 1);
            return;
        }

        // Single-instance, so a second launch is harmless.
        _instance = SingleInstance.Acquire();
        if (!_instance.IsFirst)
        {
            Logger.Log(SingleInstance.WakeExisting()
                ? "Already running; raised the existing window."
                : "Already running, but it did not answer; exiting.");
            _instance.Dispose();
            _instance = null;
            Shutdown(0); // handed off and done - not a failure
            return;
        }

        try
        {
            // Settings written by earlier builds move to the new home once,
            // before anything reads them.
            SettingsMigration.Apply(Logger.Log);

            // Registration at sign-in follows the saved setting on every start, defaulting to on
            // when the setting is absent.
            var stale = LogonEntry.Sync(AppSettings.GetBool(AppSettings.Load(), "StartAtLogon", true));
            if (stale is not null) Logger.Log(stale);
            Trial.EnsureStarted();
            // Record the running version; when it changed since the last
            // run, note where it was updated from.
            try
            {
                var v = AppUpdate.RunningVersion();
                var current = $"{v.Major}.{v.Minor}";
                var (from, changed) = AppUpdate.VersionChange(
                    AppSettings.Load().GetValueOrDefault("LastRunVersion", ""), current);
                // The setting is only written when the version changed, and the "updated from"
                // line appears only when the write succeeded and an earlier version was known, so
                // a first run logs nothing.
                if (changed && AppSettings.Set("LastRunVersion", current) && from != null)
                {
                    AppUpdate.UpdatedFrom = from;
                    Logger.Log($"Updated from v{from} to v{current}. What changed is in Help, under What's new.");
                }
            }
            catch (Exception ex) { Logger.Log("Could not record the running version (continuing): " + ex.Message); }
            base.OnStartup(e);
            var startup = parsed.Rest.Any(a => a.Equals("--startup", StringComparison.OrdinalIgnoreCase));

            // The main window is created either way; it is shown only on a
            // foreground launch.
            bool runMinimised = AppSettings.GetBool(AppSettings.Load(), "StartMinimized", false);
            _main = new MainWindow();
            if (startup || runMinimised)
            {
                _main.Hide();
                Logger.Log(startup ? "Started at sign-in; running in the notification area."
                                    : "Run minimized is on; running in the notification area.");
            }
            else _main.Show();

            Tray = new TrayIcon();
            Tray.OpenRequested += Surface;
            Tray.SyncRequested += () => { Surface(); MainWindow?.SyncNow(); };
            Tray.HelpRequested += OpenHelp;
            Tray.ExitRequested += ConfirmThenExit;

            SyncSchedule.Apply(AppSettings.Load());
            // The loop starts before the wake timer so the wake's PassCompleted handler and
            // LastCompleted refer to a running loop.
            Loop = new SyncLoop();
            // Every pass repaints the status, so the window never keeps
            // showing stale numbers.
            Loop.PassCompleted += _ =>
                Dispatcher.Invoke(() => MainWindow?.RefreshNow());
            Loop.PassFailed += ex => Logger.Log("Sync loop: " + ex.Message);

            Loop.Start();
            try
            {
                Wake = new WakeTimer();
                Wake.Fired += OnWakeFired;
                Loop.PassCompleted += OnPassCompletedForWake;
                RearmWake(fromNow: false);
            }
            catch (Exception ex) { Logger.Log("Wake timer unavailable: " + ex.Message); Wake = null; }

            _instance.ListenForWake(
                () => Dispatcher.Invoke(Surface),
                () => Dispatcher.BeginInvoke(
                    new Action(() => ExitApplication("Stopped by " + Product.Current.Name + " setup; syncing has ended."))));
        }
        catch (Exception ex)
        {
            Logger.Log("Startup failed after the state folder was ready: " + Describe(ex));
            MessageBox.Show(
                Product.Current.Name + " could not finish starting, so it has stopped rather than " +
                "sit in the background doing nothing." +
                "\n\n" + ex.Message +
                "\n\nThe log has the detail:\n" + AppPaths.Log,
                Product.Current.Name ?? "", MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit codes: 2 bad command line, 3 no state folder, 4 startup failed after that; 0
            // and 1 come from --exit and a second launch.
            Shutdown(4);
        }
    }

    private void Surface()
    {
        var window = MainWindow;
        if (window is null) return;
        // Show alone does not restore a minimised window, so the state is set back to Normal
        // first.
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Show();
        window.Activate();
    }

    /// <summary>
    /// Arms the wake timer for the next sync, or cancels it when waking is
    /// off. The arm line is logged only for a new target (more than 10
    /// minutes from the last one logged) or when the power plan's answer
    /// changes.
    /// </summary>
    internal void RearmWake(bool fromNow = false)
    {
        if (Wake is null) return;
        int? hours = WakeSchedule.Hours(AppSettings.Load().GetValueOrDefault("WakeEvery"));
        if (hours is null)
        {
            if (Wake.ArmedFor is not null)
            {
                Wake.Cancel();
                Logger.Log("Wake timer off.");
            }
            // Clearing both markers makes the next arm after waking is turned back on log its
            // line, whatever was logged before.
            _wakeLogged = null; _wakeWarned = null;
            return;
        }

        var now = DateTime.Now;
        // Counting from the last completed pass keeps the wake aligned with the sync rhythm;
        // fromNow ignores it so a wake that just fired or a pass that just ended schedules the
        // next one forward.
        DateTime? next = WakeSchedule.NextWake(now, fromNow ? null : Loop?.LastCompleted, hours,
                                               SyncSchedule.Interval);
        // No next wake time means there is nothing to arm; the previous arm, if any, is left as it
        // was.
        if (next is not { } when) return;
        bool armed = Wake.Arm(when, out int errorResult);
        if (!armed)
        {
            // DateTime.MinValue marks "a refusal has been logged", so a Windows refusal is logged
            // once per run of refusals rather than on every re-arm; a later successful arm sees
            // MinValue as far from any target and logs afresh.
            if (_wakeLogged != DateTime.MinValue)
            {
                Logger.Log($"Wake timer REFUSED by Windows (error {errorResult}). " +
                    (errorResult == 50 ? "This PC does not support wake timers."
                                       : "Check the power plan allows wake timers."));
            }
            _wakeLogged = DateTime.MinValue;   // logged now, not again
            return;
        }
        var policy   = WakePolicy.Read();
        var warning  = WakePolicy.Warning(policy);
        // A new target within 10 minutes of the one last logged counts as the same wake, so
        // re-arming after every pass does not flood the log; for example a target moving from
        // 14:00 to 14:06 writes nothing.
        if (_wakeLogged is null || Math.Abs((when - _wakeLogged.Value).TotalMinutes) > 10)
        {
            var suffix = policy.ModernStandby == true && warning is null
                ? " - Modern Standby: Windows decides when the PC surfaces; the time is a request" : "";
            Logger.Log($"Wake timer armed for {when:ddd HH:mm} (every {hours} h)" + (warning is null ? suffix + "." : " - " + warning));
            _wakeLogged = when; _wakeWarned = warning;
        }
        else if (warning != _wakeWarned)
        {
            // Something changed, and the log has to say which way.
            Logger.Log(warning is null
                ? "Wake timer: this PC's power plan will honour the timer again."
                : "Wake timer: " + (warning.StartsWith("but ") ? warning[4..] : warning));
            _wakeWarned = warning;
        }
    }

    /// <summary>
    /// The wake timer fired. Unless it fired late (the PC was resumed by
    /// hand), hold the PC awake for up to <see cref="WakeSchedule.Hold"/>
    /// so a sync pass can run, re-arm for the next wake and start the pass.
    /// </summary>
    private void OnWakeFired(DateTime? armedFor)
    {
        var wake = Wake;
        if (wake is null) return;

        // A late firing means the PC was already up for another reason, so holding it awake would
        // only keep it from sleeping again.
        if (WakeSchedule.FiredLate(DateTime.Now, armedFor))
        {
            Logger.Log($"Wake timer fired {(DateTime.Now - armedFor!.Value).TotalHours:0.#} h late " +
                $"(armed for {armedFor:ddd HH:mm}) - this PC was resumed by hand, not by the " +
                Ui.T("timer. Not holding it awake; the next pass runs on the ordinary schedule."));
            RearmWake(fromNow: true);
            return;
        }

        Logger.Log(wake.Hold(Ui.T(Product.Current.Name + " is syncing your schedule"))
            ? Ui.T($"Wake timer fired - holding the PC awake for up to {WakeSchedule.Hold.TotalMinutes:0} minutes so the next sync pass can run.")
            : "Wake timer fired - could not hold the PC awake; the next pass runs if it stays up.");
        // The hold ends on its own at the deadline, whatever the pass does.
        _wakeRelease?.Dispose();
        _wakeRelease = new System.Threading.Timer(_ => ReleaseWakeHold("timed out"), null,
            WakeSchedule.Hold, Timeout.InfiniteTimeSpan);
        RearmWake(fromNow: true);
        // Fired and forgotten: the wake handler must return at once, and StartWakePassAsync logs
        // its own failures.
        _ = StartWakePassAsync();
    }

    /// <summary>
    /// Waits for the network, then starts the pass whatever the answer.
    /// </summary>
    private async Task StartWakePassAsync()
    {
        try
        {
            var host = "";
            // Probing the credential's own host tests the route the pass will use; with no host
            // the default probes alone decide.
            try { host = NetworkReady.HostOf(VelranexFetcher.LoadCredentialDetailed().Credential?.Url); }
            catch { /* no credential host; wait on the default probes */ }
            var (up, waited) = await NetworkReady.WaitAsync(
                NetworkReady.Production(host), NetworkReady.MaxWait, NetworkReady.Poll, null, CancellationToken.None);
            if (waited > TimeSpan.Zero)
                Logger.Log(up
                    ? $"Wake: the network came up after {waited.TotalSeconds:0} s."
                    : $"Wake: no network after {waited.TotalSeconds:0} s - trying anyway.");
            // The pass starts even when the network never came up; a failure is then retried by
            // OnPassCompletedForWake while the hold lasts.
            Loop?.RunNowAsync();
        }
        catch (Exception ex)
        {
            Logger.Log("Wake: could not start the pass - " + ex.Message);
        }
    }

    /// <summary>
    /// A pass just ended. While the PC is held awake, a failed pass is retried
    /// after 45 s and a successful one releases the hold. Either way the timer
    /// is re-armed from now.
    /// </summary>
    private void OnPassCompletedForWake(InvocationResult result)
    {
        var wake = Wake;
        if (wake is null) return;

        // Only a pass that ends while the PC is held decides the hold; a failure on either
        // calendar counts as a failed pass.
        // Under the gate ReleaseWakeHold takes, so no retry timer is set after the hold ended.
        lock (_wakeGate)
        {
            if (wake.Holding)
            {
                if (result.Outlook == SyncResult.Failed || result.Google == SyncResult.Failed)
                {
                    Logger.Log("Wake: the pass failed while the PC was held awake - retrying in 45 s.");
                    // One retry timer at a time; a second failure restarts the 45 s wait instead of
                    // adding another.
                    _wakeRetry?.Dispose();
                    _wakeRetry = new System.Threading.Timer(_ =>
                    {
                        try
                        {
                            if (SyncLoop.NetworkUp())
                                Loop?.RunNowAsync();
                            else
                            {
                                Logger.Log("Wake: no network yet - retrying in 45 s.");
                                // The same timer is rescheduled, so ReleaseWakeHold disposing it also
                                // stops the retry chain.
                                _wakeRetry?.Change(TimeSpan.FromSeconds(45), Timeout.InfiniteTimeSpan);
                            }
                        }
                        catch { /* the hold's own deadline still ends it */ }
                    }, null, TimeSpan.FromSeconds(45), Timeout.InfiniteTimeSpan);
                }
                else ReleaseWakeHold("sync pass completed");
            }
        }
        // Re-armed after every pass, held or not, so the next wake always follows the latest
        // completion.
        RearmWake(fromNow: true);
    }

    /// <summary>
    /// Safe to call when nothing is held.
    /// </summary>
    private void ReleaseWakeHold(string why = "sync pass completed")
    {
        var wake = Wake;
        if (wake is null) return;
        // The timers are disposed before the Holding check so a stray deadline or retry cannot
        // outlive a hold that already ended.
        lock (_wakeGate)
        {
            _wakeRelease?.Dispose(); _wakeRelease = null;
            _wakeRetry?.Dispose(); _wakeRetry = null;
            if (!wake.Holding) return;
            wake.Release();
        }
        Logger.Log("Wake hold released (" + why + "); the PC may sleep again.");
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (Loop is not null)
        {
            // Bounded to 3 seconds so a pass stuck in the network cannot keep the process alive
            // after Exit.
            try { Loop.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(3)); }
            catch { /* exiting either way */ }
            Loop = null;
        }
        _wakeRelease?.Dispose(); _wakeRelease = null;
        _wakeRetry?.Dispose(); _wakeRetry = null;
        // Disposed after the loop so no PassCompleted handler can reach a disposed wake timer.
        Wake?.Dispose(); Wake = null;
        Tray?.Dispose(); Tray = null;
        _instance?.Dispose(); _instance = null;
        base.OnExit(e);
    }
}
