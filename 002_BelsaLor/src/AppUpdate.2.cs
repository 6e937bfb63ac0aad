using BelsaLor;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace BelsaLor;

/// <summary>The shape of the manifest file published at <see cref="AppUpdate.ManifestUrl"/>.</summary>
public sealed record UpdateManifest(string Version, string Sha256, string Url, string? Notes = null);

/// <summary>The update check. Reads a small JSON manifest naming the newest version, the installer's
/// URL (which must live under <see cref="DownloadUrlPrefix"/>) and its SHA256, which is checked
/// again at download time.
///
/// The check only TELLS the user an update exists: it pops a Windows toast naming the version and
/// never runs an installer on its own. The installer is downloaded, SHA256-checked and
/// signature-checked, and only then launched, when the user asks for it.</summary>
public static class AppUpdate
{
    /// <summary>Where the manifest lives, as configured for the current product.</summary>
    public static string ManifestUrl => Product.Current.ManifestUrl;

    /// <summary>A missing or empty <see cref="ManifestUrl"/> disables the updater entirely.</summary>
    public static bool IsConfigured => !string.IsNullOrWhiteSpace(ManifestUrl);

    /// <summary>
    /// The only place the updater will ever download an installer from. The SHA256 is read out of
    /// the same manifest as the URL, so the download must not be open to an arbitrary URL: a
    /// manifest pointing anywhere else is refused.
    /// </summary>
    public static string DownloadUrlPrefix => Product.Current.DownloadUrlPrefix;

    /// <summary>The last known state, for the window's status line.</summary>
    public static UpdateStatus Current() => Evaluate(Load(), RunningVersion());

    /// <summary>
    /// A null record or a missing version gives Unknown. An unparseable version also gives Unknown
    /// but keeps the URL and hash. The comparison is numeric, so an offered 2.10 is newer than a
    /// running 2.9.
    /// </summary>
    public static UpdateStatus Evaluate(UpdateRecord? record, Version running)
    {
        var latest = record?.LatestVersion;
        if (string.IsNullOrEmpty(latest))
            return new(UpdateState.Unknown, null, null, null, record?.LastSuccessUtc, record?.LastCheckOk ?? false);
        if (!TryParseMajorMinor(latest, out var offered))
            return new(UpdateState.Unknown, latest, record!.DownloadUrl, record.Sha256, record.LastSuccessUtc, record.LastCheckOk);
        // Compare the MAJOR.MINOR pair only.
        var available = offered.Major > running.Major
                        || (offered.Major == running.Major && offered.Minor > running.Minor);
        return new(available ? UpdateState.Available : UpdateState.UpToDate,
                   latest, record!.DownloadUrl, record.Sha256, record.LastSuccessUtc, record.LastCheckOk)
        {
            // <see cref="CleanNotes"/>, not the raw manifest value: the notes come off the same
            // network download the version number does.
            Notes = available ? CleanNotes(record.Notes) : null,
        };
    }

    /// <summary>Normalises owner-controlled release notes before they are shown. Collapses all
    /// whitespace to single spaces and caps the length; returns null for anything empty.
    /// Truncation appends an ellipsis so it is obviously partial.</summary>
    public static string? CleanNotes(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Splitting on a null separator splits on every whitespace character, so "a\n\n  b"
        // becomes "a b".
        var collapsed = string.Join(' ', raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (collapsed.Length == 0) return null;
        // The kept part is at most 299 characters plus the ellipsis, so the result never exceeds
        // MaxNotesLength. TrimEnd can make it shorter.
        return collapsed.Length <= MaxNotesLength
             ? collapsed
             : collapsed[..(MaxNotesLength - 1)].TrimEnd() + "…";
    }

    /// <summary>Cap on release notes shown in the update toast (full notes stay in the manifest/page).</summary>
    public const int MaxNotesLength = 300;

    /// <summary>Compares the version recorded at the last run with the running one.
    ///
    /// Returns the previous version string (null when none was recorded) and true when they
    /// differ, otherwise (null, false).</summary>
    public static (string? version, bool changed) VersionChange(string? lastRun, string current)
    {
        // Null and blank are treated as "nothing recorded". Only lastRun is trimmed; current is
        // compared as given.
        var last = (lastRun ?? "").Trim();
        if (last == current) return (null, false);
        return (last.Length == 0 ? null : last, true);
    }

    /// <summary>The version the app was updated from, if any.</summary>
    public static string? UpdatedFrom { get; set; }

    /// <summary>The running build, compared on its major and minor numbers only.</summary>
    public static Version RunningVersion()
    {
        // An assembly with no version counts as 0.0, so any parseable offered version is newer.
        var v = typeof(Build).Assembly.GetName().Version ?? new Version(0, 0);
        return new(v.Major, v.Minor);
    }

    private static bool TryParseMajorMinor(string s, out Version v)
    {
        // A leading "v" and any build or revision parts are ignored, so "v1.4.2" is read as 1.4.
        if (Version.TryParse(s.Trim().TrimStart('v', 'V'), out var full))
        {
            v = new(full.Major, Math.Max(full.Minor, 0));
            return true;
        }
        v = new(0, 0);
        return false;
    }

    // ---- checking ----

    /// <summary><see cref="CheckIfDueAsync"/> respects this floor, so however often the app is
    /// opened it asks at most once a day.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);

    /// <summary>
    /// Hard ceiling on the installer download and its hash check (after the tiny manifest).
    /// Without this a stalled network could leave the download hanging forever.
    /// </summary>
    public static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(5);

    /// <summary>A no-op until the interval has elapsed since the last successful check, and a
    /// no-op when no manifest is configured - all decided inside, so the caller stays one line.</summary>
    public static async Task CheckIfDueAsync(CancellationToken ct = default)
    {
        if (!IsConfigured) return;
        var last = Load()?.LastSuccessUtc;
        // Only a successful check sets LastSuccessUtc. After a failed check the next launch asks
        // again instead of waiting a day.
        if (last is { } when && DateTimeOffset.UtcNow - when < CheckInterval) return;
        await CheckNowAsync(ct);
    }

    /// <summary>Fetches the manifest, records the result, and - when a newer version appeared, once
    /// per version - raises a toast. Returns the status either way. A failed check is recorded and
    /// reported as such, and the previously known version keeps being offered.</summary>
    public static async Task<UpdateStatus> CheckNowAsync(CancellationToken ct = default)
    {
        if (!IsConfigured) return new(UpdateState.Unknown, null, null, null, null, false);

        // This is read before fetching so NotifiedVersion carries over. A failed check also keeps
        // the last known version on offer.
        var previous = Load();
        var nowUtc = DateTimeOffset.UtcNow;

        UpdateManifest? m = null;
        string? failure = null;
        try
        {
            using var http = NewClient();
            m = JsonSerializer.Deserialize<UpdateManifest>(await http.GetStringAsync(ManifestUrl, ct), JsonOptions);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        { failure = "could not reach or read the update manifest"; }

        // All three fields are needed later. The URL and hash gate the download, so a manifest
        // lacking any of them counts as a failed check.
        if (failure == null && (m == null || string.IsNullOrWhiteSpace(m.Version)
            || string.IsNullOrWhiteSpace(m.Url) || string.IsNullOrWhiteSpace(m.Sha256)))
            failure = "the manifest was missing a required field";

        if (failure != null)
        {
            Logger.Log($"Update check failed: {failure}.");
            // On the first ever failure there is nothing to keep, so an empty record is saved just
            // to note the failed check.
            Save(previous is null ? new(null, null, null, null, false, null, null)
                                  : previous with { LastCheckOk = false });
            // This reloads what was just saved, so the status matches the file exactly.
            return Evaluate(Load(), RunningVersion());
        }

        var fresh = new UpdateRecord(m!.Version, m.Url, m.Sha256, nowUtc, true, previous?.NotifiedVersion,
                                     CleanNotes(m.Notes));
        var status = Evaluate(fresh, RunningVersion());

        // NotifiedVersion comes from the previous record, so a version already toasted is not
        // toasted again on later checks.
        if (status.State == UpdateState.Available && fresh.NotifiedVersion != fresh.LatestVersion)
        {
            Notifier.ShowUpdateAvailable(fresh.LatestVersion, "");
            // Recorded only after the toast was shown, so each version is announced once.
            fresh = fresh with { NotifiedVersion = fresh.LatestVersion };
        }
        // The record is saved whether or not a toast was shown. The success time is what throttles
        // CheckIfDueAsync.
        Save(fresh);

        Logger.Log(status.State == UpdateState.Available
            ? $"Update check: version {m.Version} is available (currently running v{RunningVersion()})."
            : $"Update check: up to date (v{RunningVersion()}).");
        return status;
    }

    // ---- downloading ----

    /// <summary>
    /// Downloads the offered installer, re-verifies its SHA256 against the recorded manifest value
    /// and its signature, and only then launches it.
    /// </summary>
    public static async Task<(bool ok, bool integrityFailed, string message)> DownloadAndLaunchAsync(
        CancellationToken ct = default)
    {
        // This acts on the saved record from the last check and does not fetch the manifest again.
        var status = Current();
        if (status.State != UpdateState.Available || string.IsNullOrWhiteSpace(status.DownloadUrl)
            || string.IsNullOrWhiteSpace(status.Sha256))
            return (false, false, "No update is available to install.");

        // The download URL comes off the network, so it must never be free to point at a host of a
        // third party's choosing - the SHA256 check below is read out of the very same file, and
        // proves nothing if both can be served together. Refused before any request is made.
        if (!status.DownloadUrl.StartsWith(DownloadUrlPrefix, StringComparison.OrdinalIgnoreCase))
        {
            Logger.Log($"Update download REFUSED: the manifest pointed outside {DownloadUrlPrefix} ({status.DownloadUrl}).");
            return (false, true, $"The update pointed at an address that is not {Product.Current.Name}'s own website, " +
                                 "so nothing was downloaded.");
        }

        Directory.CreateDirectory(AppPaths.Temp);
        // The name is fixed per version, and File.Create below overwrites any earlier copy.
        var dest = Path.Combine(AppPaths.Temp, $"{Product.Current.Name}-{status.LatestVersion}-setup.exe");

        // One token covers both the caller's cancellation and the DownloadTimeout window.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(DownloadTimeout);

        try
        {
            using var http = NewClient();
            // The request timeout is disabled here in favour of the linked cancellation token above,
            // so this one bounded window covers headers + streaming + the hash check without
            // truncating the installer.
            http.Timeout = Timeout.InfiniteTimeSpan;
            // ResponseHeadersRead streams the body to disk instead of buffering the whole
            // installer in memory.
            using var resp = await http.GetAsync(status.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, limit.Token);
            resp.EnsureSuccessStatusCode();
            // The write stream is closed at the end of this block, before the file is reopened for
            // hashing.
            await using (var fs = File.Create(dest)) await resp.Content.CopyToAsync(fs, limit.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            Logger.Log("Update download failed: could not fetch the installer.");
            return (false, false, "Could not download the update - check your internet connection and try again.");
        }

        string actual;
        try
        {
            await using var fs = File.OpenRead(dest);
            // ToHexString gives uppercase hex, so the comparison below ignores case.
            actual = Convert.ToHexString(await SHA256.HashDataAsync(fs, limit.Token));
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException)
        {
            Logger.Log("Update download failed: could not read the downloaded file back to verify it.");
            return (false, false, "The download could not be verified - try again.");
        }

        if (!string.Equals(actual, status.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            Logger.Log($"Update download REJECTED: SHA256 did not match. Expected {status.Sha256}, got {actual}.");
            // Every rejection deletes the file before returning, so a rejected installer is never
            // left to be run.
            TryDelete(dest);
            return (false, true, "The downloaded file did not match its expected checksum. It was deleted and " +
                                 "was not run.");
        }

        // The hash above is carried in the same manifest as the URL, so it proves nothing if that
        // file or the server is compromised. The signature check is the independent one, and it is
        // done before the launch, so the file never runs unchecked.
        var (signed, detail) = InstallerSignature.Verify(dest);
        if (!signed)
        {
            Logger.Log($"Update download REJECTED: {detail}");
            TryDelete(dest);
            return (false, true, $"The downloaded file was not signed by {Product.Current.Name}'s publisher. It was " +
                                 "deleted and was not run.");
        }

        // Only the first 8 hex characters of the hash are logged.
        Logger.Log($"Update downloaded and verified ({status.LatestVersion}, {actual[..8]}..., {detail}). Launching installer.");
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            { FileName = dest, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Logger.Log($"Update download succeeded but the installer could not be launched: {ex.Message}");
            // When the launch fails the verified file is kept, so the user can run it by hand.
            return (false, false, $"Downloaded, but could not start the installer. It is saved at {dest}");
        }
        return (true, false, "Installer launched.");
    }

    /// <summary>
    /// A failed delete is ignored and does not replace the rejection message.
    /// </summary>
    private static void TryDelete(string path) { try { File.Delete(path); } catch { } }

    private static readonly JsonSerializerOptions JsonOptions = new()
    { WriteIndented = false, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// A fresh client is made per call. The 20 s timeout bounds the manifest request; the download
    /// turns it off.
    /// </summary>
    private static HttpClient NewClient() => new(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(15) })
    {
        Timeout = TimeSpan.FromSeconds(20),
        DefaultRequestHeaders = { Accept = { new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json") } },
    };

    // ---- persistence ----

    internal static UpdateRecord? Load()
    {
        try
        {
            // A missing, unreadable or corrupt file reads as null, the same as never having
            // checked.
            return File.Exists(AppPaths.UpdateCheck)
                ? JsonSerializer.Deserialize<UpdateRecord>(File.ReadAllText(AppPaths.UpdateCheck), JsonOptions)
                : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// This is written through AtomicFile, so a crash mid-save does not leave a half-written record
    /// for Load to find.
    /// </summary>
    private static void Save(UpdateRecord record) =>
        AtomicFile.Write(AppPaths.UpdateCheck, JsonSerializer.SerializeToUtf8Bytes(record, JsonOptions));
}
