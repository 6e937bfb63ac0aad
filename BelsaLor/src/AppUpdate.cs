using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelsaLor;

/// <summary>
/// Updates: a daily check of a small published JSON manifest, the cached result that the
/// banner reads, a one-time announcement per version (<see cref="Notifier.ShowUpdateAvailable"/>
/// and, when the owner asked for it, email), and the one-click install. The manifest carries a
/// short <c>notes</c> line that says what the release is <i>for</i>.
/// </summary>
public static class AppUpdate
{
    /// <summary>How often to look at all. A day is plenty.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);

    /// <summary>
    /// How long one download may take before the click gives up with a reason instead of
    /// hanging on "Downloading" forever.
    /// </summary>
    public static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(5);

    public static string ManifestUrl => Product.Current.ManifestUrl;
    public static bool IsConfigured => !string.IsNullOrWhiteSpace(ManifestUrl);

    /// <summary>The only address prefix an installer is ever downloaded from.</summary>
    public static string DownloadUrlPrefix => Product.Current.DownloadUrlPrefix;

    /// <summary>Synchronous status from the cached check file: instant, never blocks the UI thread.</summary>
    public static UpdateStatus Current() => Evaluate(Load(), RunningVersion());

    /// <summary>The longest a cleaned <c>notes</c> line may be.</summary>
    public const int MaxNotesLength = 300;

    /// <summary>
    /// Cleans a <c>notes</c> line once, here: whitespace collapsed to single spaces and the
    /// result cut to <see cref="MaxNotesLength"/>. Empty and whitespace mean "nothing to say" and
    /// come out <c>null</c> rather than an empty shape in the middle of a sentence.
    /// </summary>
    public static string? CleanNotes(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Splitting on null splits on every whitespace character, so newlines and tabs also
        // collapse into single spaces.
        var oneLine = string.Join(' ', raw.Split(null as char[], StringSplitOptions.RemoveEmptyEntries));
        if (oneLine.Length == 0) return null;
        // Trimming to one character below the limit leaves room for the ellipsis, so the result is
        // never longer than 300 characters.
        return oneLine.Length <= MaxNotesLength ? oneLine : oneLine[..(MaxNotesLength - 1)].TrimEnd() + "…";
    }

    /// <summary>Pure evaluation (injectable clock-free): "1.7.2" vs "1.8" compares on major.minor.</summary>
    public static UpdateStatus Evaluate(UpdateRecord? record, Version running)
    {
        var latest = record?.LatestVersion;
        if (string.IsNullOrEmpty(latest))
            return new UpdateStatus(UpdateState.Unknown, null, null, null, record?.LastSuccessUtc, record?.LastCheckOk ?? false);

        if (!TryParseMajorMinor(latest, out var latestVer))
            return new UpdateStatus(UpdateState.Unknown, latest, record!.DownloadUrl, record.Sha256, record.LastSuccessUtc, record.LastCheckOk);

        // Comparing only major.minor means a patch release such as 1.7.3 against a running 1.7 is
        // never offered.
        var available = latestVer.Major > running.Major
                     || (latestVer.Major == running.Major && latestVer.Minor > running.Minor);
        return new UpdateStatus(available ? UpdateState.Available : UpdateState.UpToDate,
                                latest, record!.DownloadUrl, record.Sha256, record.LastSuccessUtc, record.LastCheckOk)
        {
            // What the release is FOR, only when there is a release for this machine at all. "You
            // are up to date" never comes with a note.
            Notes = available ? CleanNotes(record!.Notes) : null,
        };
    }

    public static string? UpdatedFrom { get; set; }

    public static (string? PriorVersion, bool Changed) VersionChange(string? lastRun, string current)
    {
        // A null or blank last run counts as a change with no prior version, which is how a first
        // run is told apart.
        var prior = (lastRun ?? "").Trim();
        if (prior == current)
            return (null, false);
        return (prior.Length == 0 ? null : prior, true);
    }

    /// <summary>Running version as major.minor (the release cadence the user sees).</summary>
    public static Version RunningVersion()
    {
        // Build and revision are dropped so that it matches the major.minor values that Evaluate
        // compares.
        var v = typeof(Build).Assembly.GetName().Version ?? new Version(0, 0);
        return new Version(v.Major, v.Minor);
    }

    private static bool TryParseMajorMinor(string s, out Version v)
    {
        // Accepts a leading "v" or "V", so "v1.8" compares the same as "1.8".
        s = s.Trim().TrimStart('v', 'V');
        if (Version.TryParse(s, out var parsed))
        {
            // For a one-part string like "2", Version.TryParse fails, so it is reported as Unknown
            // rather than parsed as 2.0.
            v = new Version(parsed.Major, Math.Max(parsed.Minor, 0));
            return true;
        }

        v = new Version(0, 0);
        return false;
    }

    /// <summary>
    /// Call once per process (fire-and-forget). Skips unless a day has passed since the last
    /// successful check.
    /// </summary>
    public static async Task CheckIfDueAsync(CancellationToken ct = default)
    {
        if (!IsConfigured) return;
        var last = Load();
        // Only a successful check resets the daily timer; a failed check leaves LastSuccessUtc
        // unchanged, so the check runs again at the next launch.
        if (last?.LastSuccessUtc is { } ok && DateTimeOffset.UtcNow - ok < CheckInterval) return;
        await CheckNowAsync(ct);
    }

    /// <summary>Manual check: fresh record, persisted, and the resulting status returned.</summary>
    public static async Task<UpdateStatus> CheckNowAsync(CancellationToken ct = default)
    {
        if (!IsConfigured) return new UpdateStatus(UpdateState.Unknown, null, null, null, null, false);

        var prev = Load();
        var now = DateTimeOffset.UtcNow;

        UpdateManifest? manifest = null;
        string? whyFailed = null;
        try
        {
            using var http = NewClient();
            var body = await http.GetStringAsync(ManifestUrl, ct);
            manifest = ParseManifest(body);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            whyFailed = "could not reach or read the update manifest";
        }
        if (whyFailed == null && (manifest == null || string.IsNullOrWhiteSpace(manifest.Version)
                || string.IsNullOrWhiteSpace(manifest.Url) || string.IsNullOrWhiteSpace(manifest.Sha256)))
            whyFailed = "the manifest was missing a required field";

        if (whyFailed != null)
        {
            Logger.Log($"Update check failed: {whyFailed}.");
            // Keep the last good info, just record that this attempt did not succeed.
            Save(prev is null ? new UpdateRecord(null, null, null, null, false, null) : prev with { LastCheckOk = false });
            // The status is read back from disk so it reflects whatever was actually saved.
            return Evaluate(Load(), RunningVersion());
        }

        var record = new UpdateRecord(manifest!.Version, manifest.Url, manifest.Sha256, now, true,
            prev?.NotifiedVersion, CleanNotes(manifest.Notes), manifest.GmailSend == true, prev?.EmailedVersion);
        var status = Evaluate(record, RunningVersion());

        // Compared against the NotifiedVersion carried over from the previous record, so a repeat
        // check of the same version shows no second toast, while a newer version still does.
        if (status.State == UpdateState.Available && record.NotifiedVersion != record.LatestVersion)
        {
            // Announced once per version; the download itself stays where it always was.
            Notifier.ShowUpdateAvailable(record.LatestVersion, status.Notes);
            record = record with { NotifiedVersion = record.LatestVersion };
        }

        // The same news, once per machine per version, by email - only stamped when the
        // attempt is finished with (see EmailAvailableAsync).
        if (status.State == UpdateState.Available
            && record.EmailedVersion != record.LatestVersion
            && await EmailAvailableAsync(record.LatestVersion, status.Notes, AppSettings.Load(),
                (p, to, s, b) => ChangeEmail.SendAsync(p, to, s, b, ct),
                ChangeEmail.Revoke, Logger.Log, ct))
            record = record with { EmailedVersion = record.LatestVersion };

        Save(record);
        Logger.Log(status.State == UpdateState.Available
            ? $"Update check: version {manifest.Version} is available (currently running v{RunningVersion()})."
            : $"Update check: up to date (v{RunningVersion()}).");
        return status;
    }

    // ---- Announcement by email ----
    // Sent only when the owner ticked the option and at least one sender is signed in; anything
    // else is a silent no-op, and the toast is the record that exists for those.

    /// <summary>
    /// Emails the became-available announcement from every signed-in sender. Returns
    /// <c>true</c> when this version needs no further attempt: nothing to send, something was
    /// sent, or every failure was one that revoked its sender. A sender the mail service refuses
    /// is revoked; one that could not be reached is tried again at the next check.
    /// </summary>
    public static async Task<bool> EmailAvailableAsync(string version, string? notes, Dictionary<string, string> cfg,
        Func<string, string, string, string, Task<MailSend>> send, Action<string, string> revoke, Action<string> log,
        CancellationToken ct = default)
    {
        if (!ChangeEmail.UpdatesTicked(cfg)) return true;
        var senders = ChangeEmail.Senders(cfg);
        if (senders.Count == 0) return true;

        var (subject, body) = ChangeEmail.ComposeUpdate(version, notes);
        var anySent = false;
        var anyTransient = false;
        foreach (var (provider, to) in senders)
        {
            ct.ThrowIfCancellationRequested();
            var result = await send(provider, to, subject, body);
            switch (result)
            {
                case MailSend.Sent:
                    log($"Emailed from {ChangeEmail.ProviderName(provider)}: {subject}.");
                    anySent = true;
                    break;
                case MailSend.Revoked:
                case MailSend.NoMailbox:
                    revoke(provider, ChangeEmail.StopReason(result));
                    break;
                default:
                    log("Update email from " + ChangeEmail.ProviderName(provider) +
                        " not sent (could not reach the mail service) - tried again at the next check.");
                    anyTransient = true;
                    break;
            }
        }
        // True when any sender got the mail, or when every failure revoked its sender; a single
        // unreachable sender with nothing sent leaves EmailedVersion unstamped, so the next check
        // tries again.
        return anySent || !anyTransient;
    }

    /// <summary>Whether the manifest last read allows updates to be announced by email.</summary>
    public static bool GmailSendAvailable => Load()?.GmailSend == true;

    // ---- State file ----
    // Its absence is the same as "never checked", so every failure here degrades to exactly
    // that rather than to a crash.

    internal static UpdateRecord? Load()
    {
        // Any read or parse error is treated the same as no file, which means "never checked".
        try { return File.Exists(AppPaths.UpdateCheck) ? JsonSerializer.Deserialize<UpdateRecord>(File.ReadAllText(AppPaths.UpdateCheck), JsonOptions) : null; }
        catch { return null; }
    }

    private static void Save(UpdateRecord record) =>
        AtomicFile.Write(AppPaths.UpdateCheck, JsonSerializer.SerializeToUtf8Bytes(record, JsonOptions));

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false, PropertyNameCaseInsensitive = true };

    internal static UpdateManifest? ParseManifest(string body) =>
        JsonSerializer.Deserialize<UpdateManifest>(body, JsonOptions);

    private static HttpClient NewClient()
    {
        var handler = new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(15) };
        return new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(20),
            DefaultRequestHeaders = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } },
        };
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch { }
    }

    // ---- One-click install ----

    /// <summary>
    /// Downloads the banner's installer, verifies it, and launches it. The download is
    /// SHA256-verified against the manifest before it is ever run.
    ///
    /// <para>Refusals, in order, each of which logs: the cached state never offered anything;
    /// the manifest pointed outside <see cref="DownloadUrlPrefix"/>; the file does not match the
    /// digest the manifest promised; the download is not SIGNED by the publisher (see
    /// <see cref="InstallerSignature"/>). A file that fails a check is deleted.</para>
    /// </summary>
    public static async Task<(bool Started, bool Refused, string Message)> DownloadAndLaunchAsync(CancellationToken ct = default)
    {
        var status = Current();
        if (status.State != UpdateState.Available
            || string.IsNullOrEmpty(status.DownloadUrl)
            || string.IsNullOrEmpty(status.Sha256))
            return (false, false, "No update is available to install.");

        // Belt and braces: only ever fetch from where the product's own publisher posts its
        // releases (see DownloadUrlPrefix), whatever the manifest says - the file is still
        // digest- and signature-checked below.
        if (!status.DownloadUrl!.StartsWith(DownloadUrlPrefix, StringComparison.OrdinalIgnoreCase))
        {
            Logger.Log($"Update download REFUSED: the manifest pointed outside {DownloadUrlPrefix} ({status.DownloadUrl}).");
            return (false, true, $"The update pointed at an address that is not {Product.Current.Name}'s own website, so nothing was downloaded.");
        }

        Directory.CreateDirectory(AppPaths.Temp);
        var dest = Path.Combine(AppPaths.Temp, $"{Product.Current.Name}-{status.LatestVersion}-setup.exe");

        // One budget for the LOT - connecting, receiving and hashing - rather than a second one
        // for the hash: the whole thing fits inside what the owner is watching.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(DownloadTimeout);
        try
        {
            using var http = NewClient();
            // The 20-second default client timeout would cut off a large installer; the linked
            // token below is the only limit on this request.
            http.Timeout = Timeout.InfiniteTimeSpan;
            using var resp = await http.GetAsync(status.DownloadUrl!,
                HttpCompletionOption.ResponseHeadersRead, limit.Token);
            resp.EnsureSuccessStatusCode();
            await using (var fs = File.Create(dest))
                await resp.Content.CopyToAsync(fs, limit.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            Logger.Log("Update download failed: could not fetch the installer.");
            return (false, false, "Could not download the update - check your internet connection and try again.");
        }

        // Verify before ever running it. The digest compare is a case-insensitive hex compare.
        string actualHash;
        try
        {
            await using var fs = File.OpenRead(dest);
            // HashDataAsync shares the download's token, so a slow read-back counts against the
            // same five minutes.
            actualHash = Convert.ToHexString(await SHA256.HashDataAsync(fs, limit.Token));
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException)
        {
            Logger.Log("Update download failed: could not read the downloaded file back to verify it.");
            return (false, false, "The download could not be verified - try again.");
        }
        // ToHexString returns uppercase, so the manifest's digest may be written in either case.
        if (!string.Equals(actualHash, status.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            Logger.Log($"Update download REJECTED: SHA256 did not match. Expected {status.Sha256}, got {actualHash}.");
            // Once a file fails a check it is deleted, so a rejected installer never stays behind
            // in the temp folder to be launched later.
            TryDelete(dest);
            return (false, true, "The downloaded file did not match its expected checksum. It was deleted and was not run.");
        }

        var sig = InstallerSignature.Verify(dest);
        if (!sig.Ok)
        {
            Logger.Log($"Update download REJECTED: {sig.Detail}");
            TryDelete(dest);
            return (false, true, $"The downloaded file was not signed by {Product.Current.Name}'s publisher. It was deleted and was not run.");
        }

        Logger.Log($"Update downloaded and verified ({status.LatestVersion}, {actualHash[..8]}..., {sig.Detail}). Launching installer.");
        try
        {
            Process.Start(new ProcessStartInfo { FileName = dest, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Logger.Log($"Update download succeeded but the installer could not be launched: {ex.Message}");
            return (false, false, $"Downloaded, but could not start the installer. It is saved at {dest}");
        }
        return (true, false, "Installer launched.");
    }
}
