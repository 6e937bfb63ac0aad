namespace BelsaLor;

/// <summary>
/// Alert for one provider that has been failing to sync for too long. Paths are LAZY
/// on purpose: they are resolved each time they are used, not when the type loads.
/// </summary>
public sealed class HealthMonitor
{
    /// <summary>
    /// Minimum gap between two alerts for the same failure run, and the window within which a
    /// once-per-period toast stays silent.
    /// </summary>
    public const double ReAlertHours = 12;
    /// <summary>
    /// Both monitors share one auth-toast marker path, so a success on either provider clears it
    /// for both.
    /// </summary>
    public static readonly HealthMonitor Outlook = new(() => AppPaths.Health, () => AppPaths.AuthToast, "", "failing since", "outlook");
    public static readonly HealthMonitor Google = new(() => AppPaths.GoogleHealth, () => AppPaths.AuthToast, "[Google Calendar sync] ",
        "Google sync failing since", "google");

    private readonly Func<string> _healthPath;
    private readonly Func<string> _authToastPath;
    private readonly string _reasonPrefix;
    private readonly string _alertLabel;
    private readonly string _providerId;
    private HealthMonitor(Func<string> healthPath, Func<string> authToastPath, string reasonPrefix, string alertLabel, string providerId)
        { _healthPath = healthPath; _authToastPath = authToastPath; _reasonPrefix = reasonPrefix; _alertLabel = alertLabel; _providerId = providerId; }

    public void RecordSuccess()
    {
        // The sync stamp is recorded before the file cleanup, so a failed delete never loses the
        // success time.
        SyncStamp.Record(_providerId);
        try
        {
            string p = _healthPath();
            // Deleting the health file restarts the failure clock: the next failure begins a fresh
            // run from now.
            if (File.Exists(p)) File.Delete(p);
            string t = _authToastPath();
            if (File.Exists(t)) File.Delete(t);
            string sign = AppPaths.SignInToastFor(_providerId);
            if (File.Exists(sign)) File.Delete(sign);
        }
        catch { }
    }

    /// <summary>
    /// The provider's connection is being removed. Clear the failure clock and
    /// the once-per-sign-in toast together: a stale sign-in marker would stop
    /// the NEXT genuine sign-in prompt from being shown.
    /// </summary>
    public void Forget()
    {
        try
        {
            string p = _healthPath();
            if (File.Exists(p)) File.Delete(p);

            string sign = AppPaths.SignInToastFor(_providerId);
            if (File.Exists(sign)) File.Delete(sign);
        }
        catch { }
    }

    /// <summary>One registry for the provider's monitor: callers can't drift apart
    /// about which monitor belongs to which provider.</summary>
    /// <returns>Null for an id that has no monitor.</returns>
    public static HealthMonitor? For(string id) => id switch
    {
        "outlook" => Outlook,
        "google" => Google,
        _ => null,
    };

    public void RecordFailure(string reason, Action<DateTime, string> alert)
    {
        try
        {
            var s = AppSettings.Load();
            // With this switched off the failure record is never started,
            // so no alert clock runs. Checked on every failure, so the
            // switch takes effect without restarting the app.
            if (!AppSettings.GetBool(s, "FailAlarm", true)) return;
            // Alert threshold in minutes, read on every failure like the switch above, so changing
            // it needs no restart.
            int minutes = AppSettings.AlarmMinutes(s);
            string p = _healthPath();
            // MinValue for the last alert means the first alert of a run is gated only by the
            // minutes threshold.
            DateTime failingSince = DateTime.Now, lastAlert = DateTime.MinValue;
            if (File.Exists(p))
            {
                var parts = File.ReadAllText(p).Split('|');
                // The file holds "failingSince|lastAlert" in round-trip format; anything else
                // counts as corrupt.
                if (parts.Length < 2 || !DateTime.TryParse(parts[0], out failingSince) || !DateTime.TryParse(parts[1], out lastAlert))
                {
                    // A corrupt marker restarts the failure clock — say so, or
                    // an alert a day late has no explanation anywhere.
                    failingSince = DateTime.Now; lastAlert = DateTime.MinValue;
                    Logger.Log($"Health file was unreadable and has been reset: {p}");
                }
            }
            // Both gates must pass: failing for at least the configured minutes, and 12 hours
            // since the last alert. Example: with 60 minutes set, failures at 09:00 and 10:05
            // alert at 10:05, and the next alert comes no earlier than 22:05.
            if ((DateTime.Now - failingSince).TotalMinutes >= minutes
                && (DateTime.Now - lastAlert).TotalHours >= ReAlertHours)
            {
                alert(failingSince, _reasonPrefix + reason);
                lastAlert = DateTime.Now;
                Logger.Log($"ALERT shown: {_alertLabel} {failingSince:g}.");
            }
            // Written even when no alert fired, so the original failingSince survives across calls
            // and the clock keeps running.
            AtomicFile.Write(p, $"{failingSince:o}|{lastAlert:o}");
        }
        catch { }
    }

    public static bool MarkAuthToastOnce() => MarkOnce(AppPaths.AuthToast);

    /// <summary>
    /// True the first time THIS provider's "must sign in" toast is due, and then
    /// only again once its marker is outside the <see cref="ReAlertHours"/>
    /// re-remind window. Per provider, because a Google sign-in that has not
    /// happened yet is no reason to go quiet about an Outlook one that has expired since.
    /// </summary>
    public bool MarkSignInToastOnce() => MarkOnce(AppPaths.SignInToastFor(_providerId));

    /// <summary>The prompt is obsolete — the provider connected, or its connection
    /// was removed. Without this, the next sign-in prompt would stay silent for up to
    /// <see cref="ReAlertHours"/> because a previous one left the marker behind.</summary>
    public void ClearSignInToast()
    {
        try { string p = AppPaths.SignInToastFor(_providerId); if (File.Exists(p)) File.Delete(p); }
        catch { }
    }

    /// <summary>
    /// Returns true when the caller should show the toast, and stamps the marker with the current
    /// time.
    /// </summary>
    public static bool MarkOnce(string path)
    {
        try
        {
            // An unreadable marker counts as absent, so the toast is shown and the marker is
            // rewritten.
            if (File.Exists(path) && DateTime.TryParse(File.ReadAllText(path), out var last)
                && (DateTime.Now - last).TotalHours < ReAlertHours) return false;
            AtomicFile.Write(path, DateTime.Now.ToString("o"));
            return true;
        }
        catch { return true; }
    }

    public static void ClearOnce(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }
}
