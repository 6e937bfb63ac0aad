using System.Globalization;
using System.Text;

namespace BelsaLor;

/// <summary>Where the free trial stands, and how many whole days it has left.</summary>
public sealed record TrialStatus(TrialKind Kind, int DaysLeft);

/// <summary>
/// The free trial: the first <see cref="Days"/> days of an install sync with no key. When it
/// began is recorded once, sealed like the subscription record, in the product's own state
/// folder - not a profile's or a home override's, so neither starts a second trial.
/// </summary>
public static class Trial
{
    /// <summary>The length of the trial, as the Settings text promises it.</summary>
    public const int Days = 30;

    private static string RecordPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Product.Current.DataFolder, "trial.bin");

    /// <summary>
    /// Records the start of the trial on an install's first run. An install that has run before
    /// (it has recorded a version) and has no record gets none: a record that went missing
    /// starts no new trial.
    /// </summary>
    public static void EnsureStarted()
    {
        if (File.Exists(RecordPath) || AppSettings.Load().ContainsKey("LastRunVersion")) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RecordPath)!);
            AtomicFile.Write(RecordPath, CredentialProtection.Protect(
                Encoding.UTF8.GetBytes(DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture))));
            CredentialProtection.RestrictToOwner(RecordPath);
            Logger.Log($"Free trial started: {Days} days.");
        }
        catch (Exception ex) { Logger.Log("Could not record the start of the free trial: " + ex.Message); }
    }

    /// <summary>The trial on this install now.</summary>
    public static TrialStatus Current()
    {
        if (!File.Exists(RecordPath)) return new(TrialKind.NotStarted, 0);
        DateTimeOffset? started = null;
        try
        {
            var text = Encoding.UTF8.GetString(CredentialProtection.Unprotect(File.ReadAllBytes(RecordPath)));
            if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var s)) started = s;
        }
        catch { /* unreadable: judged below as a trial that has ended */ }
        return Evaluate(started, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The decision Current() makes from a recorded start and a clock. An unreadable record, or a
    /// start after now (a clock set back), grants nothing: the trial reads as ended.
    /// </summary>
    public static TrialStatus Evaluate(DateTimeOffset? started, DateTimeOffset now)
    {
        if (started is not { } from || from > now) return new(TrialKind.Ended, 0);
        // Whole days left, rounded up, so the last day reads "1 day left" rather than 0.
        var left = (int)Math.Ceiling(Days - (now - from).TotalDays);
        return left > 0 ? new(TrialKind.Active, left) : new(TrialKind.Ended, 0);
    }
}
