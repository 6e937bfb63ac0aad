namespace BelsaLor;

/// <summary>Single home for the data folder, so renaming is one edit.</summary>
public static class AppPaths
{
    /// <summary>File that remembers which profile an install belongs to.</summary>
    public const string MarkerFile = "profile.txt";

    /// <summary>
    /// Read once in the static constructor; setting it later in the process has no effect.
    /// </summary>
    public static string HomeVariable => Product.Current.HomeVariable;

    public static string ProfileVariable => Product.Current.ProfileVariable;

    // Profile selects this installation's named configuration/state folder. An explicit
    // home folder bypasses the usual location entirely.
    public static string Profile { get; }

    /// <summary>
    /// True when the home variable held non-blank text; Root is then that path made absolute, with
    /// no profile suffix.
    /// </summary>
    public static bool HomeOverridden { get; }

    // A missing, unreadable, or empty marker selects no profile: the production folder,
    // never an error.
    public static string Root { get; }

    /// <summary>
    /// Order matters: the profile variable beats the marker file, and the marker is read only when
    /// neither variable is set.
    /// </summary>
    static AppPaths()
    {
        var explicitHome = (Environment.GetEnvironmentVariable(HomeVariable) ?? "").Trim();
        // The value is sanitized, so a profile holding only invalid characters counts as no
        // profile.
        Profile = ProfileName.Sanitize(Environment.GetEnvironmentVariable(ProfileVariable) ?? "");
        if (Profile.Length == 0 && explicitHome.Length == 0)
            Profile = ProfileName.Sanitize(ReadMarker());

        var root = Product.Current.DataFolder;
        if (explicitHome.Length > 0)
        {
            HomeOverridden = true;
            Root = Path.GetFullPath(explicitHome);
        }
        else
        {
            HomeOverridden = false;
            // Example: data folder "X" with profile "test" gives LocalApplicationData\X-test; with
            // no profile, LocalApplicationData\X.
            Root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Profile.Length > 0 ? root + "-" + Profile : root);
        }
    }

    /// <summary>
    /// The same data-folder name as the one used for Root, reused here for the temp folder.
    /// </summary>
    static string DefaultFolder => Product.Current.DataFolder;

    /// <summary>True when running someone else's configuration instead of the real one.</summary>
    public static bool IsProduction => !HomeOverridden && Profile.Length == 0;

    /// <summary>
    /// Every file below lives under Root, so separate profiles never share state.
    /// </summary>
    public static string Log => Path.Combine(Root, Product.Current.LogFileName);
    public static string Settings => Path.Combine(Root, "settings.json");
    public static string Licence => Path.Combine(Root, "licence.txt");
    public static string SyncState => Path.Combine(Root, "sync_state.json");
    public static string Credential => Path.Combine(Root, "velranex_cred.bin");
    public static string FeedSeen => Path.Combine(Root, "feed_seen.txt");
    public static string FeedNotified => Path.Combine(Root, "feed_notified.json");

    /// <summary>
    /// Once-per-day "feed lost" email dedup record, PER PROVIDER: one file each, so one
    /// provider's email does not suppress another's for the day.
    /// </summary>
    public static string FeedEmailedFor(string provider) => Path.Combine(Root, "feed_emailed_" + provider + ".json");
    /// <summary>
    /// Shared health snapshot; Google Calendar keeps its own file alongside it.
    /// </summary>
    public static string Health => Path.Combine(Root, "health.json");

    /// <summary>
    /// Google Calendar's error and last-sync snapshot, kept SEPARATE from health.json.
    /// </summary>
    public static string GoogleHealth => Path.Combine(Root, "google_health.json");
    public static string AuthToast => Path.Combine(Root, "auth_toast.txt");   // re-auth toast dedup stamp
    /// <summary>
    /// One toast stamp per provider, so each provider's sign-in toast is deduped on its own.
    /// </summary>
    public static string SignInToastFor(string providerId) => Path.Combine(Root, "signin_toast_" + providerId + ".txt");
    public static string BlockedUntil => Path.Combine(Root, "blocked_until.txt");

    /// <summary>
    /// "This sync has paused and a person must intervene" record.
    /// </summary>
    public static string QuietUntil => Path.Combine(Root, "quiet_until.txt");
    public static string GoogleRetireWarn => Path.Combine(Root, "google_retire_warn.txt");
    public static string LastSync => Path.Combine(Root, "last_sync.txt");
    /// <summary>
    /// Per-provider last-sync stamp, next to the shared LastSync.
    /// </summary>
    public static string LastSyncFor(string providerId) => Path.Combine(Root, "last_sync_" + providerId + ".txt");
    public static string Archive => Path.Combine(Root, "archive.ics");
    static string DocumentsFolder => Product.Current.DocumentsFolder;

    /// <summary>
    /// Export file names carry the machine's name: <c>"Name (Machine).ics"</c>.
    /// Characters not allowed in file names are dropped from the machine name.
    /// </summary>
    /// <returns>Exactly <c>baseName</c> when the cleaned machine name is empty,
    /// otherwise baseName with <c>" ("</c>machine<c>")"</c> and the extension kept last.
    /// </returns>
    public static string ExportFileNameFor(string baseName, string machine)
    {
        var stem = Path.GetFileNameWithoutExtension(baseName);
        var ext = Path.GetExtension(baseName);

        string Clean(string s)
        {
            var bad = Path.GetInvalidFileNameChars();
            // Invalid file-name characters are dropped rather than replaced, then the result is
            // trimmed.
            return new string(s.Where(c => Array.IndexOf(bad, c) < 0).ToArray()).Trim();
        }

        var m = Clean(machine ?? "");
        // Example: "Roster.ics" on machine "PC1" gives "Roster (PC1).ics"; a machine name of only
        // invalid characters leaves "Roster.ics".
        if (m.Length == 0) return baseName;   // never produce " ().ics"
        return $"{stem} ({m}){ext}";
    }

    public static string ExportFileName =>
        ExportFileNameFor(Product.Current.DocumentsArchiveFileName, Environment.MachineName);

    /// <summary>
    /// Where the archive is WRITTEN in the user's Documents folder. Discovered at call
    /// time, never stored. Empty when the profile has no Documents folder at all.
    /// </summary>
    public static string DocumentsArchive
    {
        get
        {
            var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // A blank Documents path gives "", so callers must check for empty before writing.
            return string.IsNullOrWhiteSpace(docs) ? "" : Path.Combine(docs, DocumentsFolder, ExportFileName);
        }
    }

    public static string GoogleCredentials => Path.Combine(Root, "google_credentials.json");
    // MSAL's user token cache.
    public static string MsalCacheDir => Root;
    public static string MsalCacheFile => Product.Current.MsalCacheFile;
    /// <summary>
    /// The MSAL token cache sits in Root, so each profile keeps its own sign-in.
    /// </summary>
    public static string MsalCachePath => Path.Combine(MsalCacheDir, MsalCacheFile);

    public static string GoogleTokens => Path.Combine(Root, "google_token");
    // Help page lives inside the program folder ({app}\Help), so it travels with the exe.
    public static string HelpFile => Path.Combine(AppContext.BaseDirectory, "Help", "help.html");
    public static string Subscription => Path.Combine(Root, "subscription.json");
    public static string UpdateCheck => Path.Combine(Root, "update_check.json");

    // Scratch directory under the temp folder. Profile-suffixed so two installs on one
    // host do not share it.
    public static string Temp => Path.Combine(System.IO.Path.GetTempPath(),
        Profile.Length > 0 ? DefaultFolder + "-" + Profile : DefaultFolder);

    /// <summary>Text to append to the log header: empty for the real install, visible otherwise.</summary>
    public static string Describe() => IsProduction ? "" : $" [profile: {(Profile.Length > 0 ? Profile : "custom")} -> {Root}]";

    static string ReadMarker()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, MarkerFile);
            // The marker sits beside the executable, so each install folder picks its own profile.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }
        catch { return ""; }
    }
}
