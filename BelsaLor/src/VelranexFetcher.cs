using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace BelsaLor;

public static class VelranexFetcher
{
    // Persisted sign-in ladder position - read by any build that follows this one too.
    public const string RungKey = "FeedRung";

    // Watchdog margin over the subprocess's own --max-time: the real cap (so a hung feed
    // can't freeze every pass).
    internal const int WatchdogGraceSeconds = 30;

    // curl's exit code for "--max-time expired".
    internal const int CurlTimedOut = 28;

    // Statics so call sites that predate the provider indirection did not have to grow a parameter.
    private static string CredPath => AppPaths.Credential;
    private static string Srv => FeedProvider.Current.ServerNameCap;

    public static void SaveCredential(VelranexCredential c)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CredPath)!);
        var plain = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(c);
        var protectedBytes = CredentialProtection.Protect(plain);
        // Atomic: a crash mid-write must not leave a truncated credential behind.
        AtomicFile.Write(CredPath, protectedBytes);
        CredentialProtection.RestrictToOwner(CredPath);
        Array.Clear(plain);
    }

    // Whether a credential exists is not enough to act on it: it may be unreadable, or
    // point at a link this build no longer accepts.
    public enum CredentialStatus
    {
        Ok,
        Missing,
        Unreadable
    }

    public static (VelranexCredential? Credential, CredentialStatus Status, string? Detail) LoadCredentialDetailed()
    {
        var (c, status, detail) = ReadStored();
        if (status != CredentialStatus.Ok || c == null) return (c, status, detail);

        // The link survives a rebuild only by living in the file. A credential written
        // before that field existed is, to this build, the old-link problem in disguise.
        if (!FeedLink.IsUsable(c.Url))
            return (null, CredentialStatus.Missing, "stored credential predates the " + FeedProvider.Current.ServiceName + " link field");

        return (c, CredentialStatus.Ok, null);
    }

    public static VelranexCredential? LoadCredentialRaw() => ReadStored().Credential;

    private static (VelranexCredential? Credential, CredentialStatus Status, string? Detail) ReadStored()
    {
        if (!File.Exists(CredPath)) return (null, CredentialStatus.Missing, null);
        try
        {
            var plain = CredentialProtection.Unprotect(File.ReadAllBytes(CredPath));
            var c = System.Text.Json.JsonSerializer.Deserialize<VelranexCredential>(plain);
            Array.Clear(plain);
            return c == null
                ? (null, CredentialStatus.Unreadable, "stored credential did not deserialise")
                : (c, CredentialStatus.Ok, null);
        }
        catch (Exception ex)
        {
            return (null, CredentialStatus.Unreadable, $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    public static VelranexCredential? LoadCredential() => LoadCredentialDetailed().Credential;

    public static void ForgetCredential()
    {
        if (File.Exists(CredPath)) File.Delete(CredPath);
    }

    private static string CurlPath => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "curl.exe")
        : FindOnPath("curl");

    // Resolves a program name to an absolute path via PATH; falls back to the bare name.
    private static string FindOnPath(string name)
    {
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "")
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var candidate = Path.Combine(dir, name);
                if (File.Exists(candidate)) return candidate;
            }
            catch
            {
                // A malformed PATH entry must not abort the probe - try the next one.
            }
        }
        return name;
    }

    // ---- sign-in method ladder -----------------------------------------------------------

    // Where the walk starts, so a machine that once had to go off-ladder stops paying for
    // the rest of it on every pass. 0 (the first rung) when nothing has been remembered,
    // or when it points past a ladder that has since shrunk.
    public static int RememberedRung(Dictionary<string, string> settings, int rungCount)
    {
        var saved = AppSettings.GetInt(settings, RungKey, 0);
        return saved >= 0 && saved < rungCount ? saved : 0;
    }

    public static void RememberRung(int rung)
    {
        if (!AppSettings.Set(RungKey, rung.ToString()))
            Logger.Log("Could not record the sign-in method; the next pass will find it again.");
    }

    // Whether a refusal may be about how the request was asked, as opposed to about the
    // request itself. A backoff or a stop must end the walk, since every rung meets the
    // same edge and the same schedule.
    public static bool ShouldTryNextRung(FetchResult r) =>
        !r.Blocked && r.Status is FetchStatus.Unauthorized or FetchStatus.NotCalendar;

    // The walk, split from the fetch itself so the part that decides which failures are
    // worth another method can be tested without a network or a Task.Delay.
    public static async Task<(FetchResult Result, int Rung)> WalkLadderAsync(
        IReadOnlyList<FetchOptions> rungs,
        int first,
        Func<FetchOptions, Task<FetchResult>> attempt,
        Func<Task> pause)
    {
        if (rungs.Count == 0) throw new ArgumentException("a provider must offer at least one rung", nameof(rungs));

        // A remembered rung outside the ladder falls back to 0. The walk wraps with modulo, so
        // starting at rung 2 of 4 tries 2, 3, 0, 1, and no rung is tried twice.
        var rung = first >= 0 && first < rungs.Count ? first : 0;
        var result = await attempt(rungs[rung]);
        var tried = 1;

        // The walk stops at the first answer that is not a method refusal, or once every rung has
        // had one attempt. The last result is returned even when it is still a refusal.
        while (tried < rungs.Count && ShouldTryNextRung(result))
        {
            var next = (rung + 1) % rungs.Count;
            Logger.Log($"Sign-in as '{rungs[rung].Describe()}' was refused ({result.Status}); " +
                       $"trying '{rungs[next].Describe()}' next.");
            await pause();
            rung = next;
            result = await attempt(rungs[rung]);
            tried++;
        }
        return (result, rung);
    }

    // A verification walks the whole ladder from the first rung and never writes which
    // rung answered.
    public static Task<(FetchResult Result, int Rung)> ProbeAsync(VelranexCredential cred, CancellationToken ct = default) =>
        WalkLadderAsync(FeedProvider.Current.Rungs, 0, o => FetchWithAsync(cred, o, ct),
            () => Task.Delay(TimeSpan.FromSeconds(AppConfig.ProbeSpacingAttendedSeconds), ct));

    // ---- one timeout for a process, another for a generation --------------------------------

    // The subprocess gets its own cap (--max-time). This is the watchdog over that cap,
    // with a grace period on top.
    internal static TimeSpan WatchdogFor(int maxTimeSeconds) =>
        TimeSpan.FromSeconds(maxTimeSeconds + WatchdogGraceSeconds);

    // Records which rung finally worked, and says so in the log.
    // ignoreBackoff: a fetch the person asked for (Sync now) is sent even inside a back-off window.
    public static async Task<FetchResult> FetchAsync(VelranexCredential cred, CancellationToken ct = default, bool ignoreBackoff = false)
    {
        var rungs = FeedProvider.Current.Rungs;
        var start = RememberedRung(AppSettings.Load(), rungs.Count);

        var (result, rung) = await WalkLadderAsync(rungs, start,
            o => FetchWithAsync(cred, o, ct, ignoreBackoff),
            () => Task.Delay(TimeSpan.FromSeconds(AppConfig.ProbeSpacingUnattendedSeconds), ct));

        if (result.Status == FetchStatus.Ok && rung != start)
        {
            RememberRung(rung);
            Logger.Log($"Sign-in method changed to '{rungs[rung].Describe()}' (was " +
                       $"'{rungs[start].Describe()}'). {FeedProvider.Current.ServerNameCap} changed " +
                       "how it wants to be asked; nothing for you to do.");
        }
        return result;
    }

    private static async Task<FetchResult> FetchWithAsync(VelranexCredential cred, FetchOptions opts, CancellationToken ct, bool ignoreBackoff = false)
    {
        var blockPath = AppPaths.BlockedUntil;
        var host = NetworkReady.HostOf(cred.Url);
        var now = DateTime.Now;
        // Clamped at both checks: a stamp written while the clock was wrong must not keep
        // the feed from being fetched for longer than any real wait.
        var (blockUntil, blockLevel) = ReadBlock(blockPath, host);
        // BackoffFor(int.MaxValue) is the longest 403 wait, 60 minutes, so a stamp more than an
        // hour ahead of now is cut back to now + 60 minutes.
        blockUntil = ClampStamp(blockPath, blockUntil, blockLevel, host, now, BackoffFor(int.MaxValue));
        if (!ignoreBackoff && IsBlockedAt(DateTime.Now, blockUntil))
        {
            return new FetchResult(FetchStatus.NetworkError, null,
                Error: $"{Srv} declined an earlier request; not asking again until {blockUntil:t}.",
                CurlRan: true, HttpCode: 0, CurlExit: -1);
        }

        // A separate window for the other kind of refusal: the server did not answer at
        // all. Checked after the 403 window.
        var quietPath = AppPaths.QuietUntil;
        var (quietUntil, quietMisses) = ReadBlock(quietPath, host);
        // QuietBackoffFor(int.MaxValue) is the longest silence wait, 720 minutes, so a silence
        // stamp more than 12 hours ahead is cut back to that.
        quietUntil = ClampStamp(quietPath, quietUntil, quietMisses, host, now, QuietBackoffFor(int.MaxValue));
        if (!ignoreBackoff && IsBlockedAt(DateTime.Now, quietUntil))
        {
            return new FetchResult(FetchStatus.NetworkError, null,
                Error: $"{Srv} did not answer the last {quietMisses} requests; not asking again until {quietUntil:t}.",
                CurlRan: true, HttpCode: 0, CurlExit: -1);
        }

        if (File.Exists(CurlPath))
        {
            var result = await FetchViaCurlAsync(cred, opts, ct);
            // Stamps are written only when curl actually ran. A launch failure hands over to the
            // HTTP client, which stamps for itself below, so one attempt never stamps twice.
            if (result.CurlRan) await StampAsync(result, cred.Url, blockPath, quietPath);
            if (result.CurlRan) return result;
            // curl could not be run: the client below takes over.
        }
        var viaHttp = await FetchViaHttpClientAsync(cred, opts, ct);
        await StampAsync(viaHttp, cred.Url, blockPath, quietPath);
        return viaHttp;
    }

    // Both windows are stamped by one place so their rules cannot diverge, and so a real
    // answer clears either one - a fetch that worked has ended any streak that was in progress.
    private static async Task StampAsync(FetchResult r, string feedUrl, string blockPath, string quietPath)
    {
        var now = DateTime.Now;
        var host = NetworkReady.HostOf(feedUrl);
        // A 403/429 extends the block, and an Ok clears it. Any other failure, such as 401 or a
        // silence, leaves the block window untouched.
        if (r.Blocked) RecordBlock(blockPath, now, r.HttpCode, host);
        else if (r.Status == FetchStatus.Ok) ClearBlock(blockPath);

        if (r.Status == FetchStatus.Ok) { ClearBlock(quietPath); return; }
        if (!IsQuiet(r)) return;

        // Checked before counting: a failure while the name could not even be looked up
        // must not be counted as the server's silence.
        var resolves = string.IsNullOrEmpty(host) || await NetworkReady.ResolvesAsync(host);

        if (IsSilence(r, resolves)) RecordQuiet(quietPath, now, host);
        else Logger.Log($"No reply from {Srv} ({CurlExitName(r.CurlExit)}) - not counted as {Srv}'s silence: " +
                        (!resolves ? "this PC could not even look the name up." : "that failure happens on this side of the connection."));
    }

    private static async Task<FetchResult> FetchViaCurlAsync(VelranexCredential cred, FetchOptions opts, CancellationToken ct)
    {
        var tmp = AppPaths.Temp;
        Directory.CreateDirectory(tmp);
        var outFile = Path.Combine(tmp, "feed.ics");
        var cfgFile = Path.Combine(tmp, "curl.cfg");
        var cookies = Path.Combine(tmp, "cookies.txt");
        foreach (var f in new[] { outFile, cfgFile, cookies })
            if (File.Exists(f)) try { File.Delete(f); } catch { }

        try
        {
            var cookiesFwd = cookies.Replace("\\", "/");
            var outFwd = outFile.Replace("\\", "/");

            // If refused, the edge wants a session cookie established first.
            var (result, retry) = await FetchOnceAsync(cred, opts, outFile, outFwd, cookiesFwd, false, ct);
            if (retry)
            {
                var refusal = result;
                // This request only fills the cookie jar. Its body goes to the null device and its
                // result is ignored, so it is never stamped or counted. It gets its own 60-second cap.
                await RunCurlAsync($"--silent --output {(OperatingSystem.IsWindows() ? "NUL" : "/dev/null")}{opts.CurlProtocolFlags()} --max-time 60 " +
                                   $"--cookie-jar \"{cookies}\" --config -", ct,
                    stdin: $"url = \"{CfgEscape(cred.Url)}\"",
                    killAfter: WatchdogFor(60));

                (result, _) = await FetchOnceAsync(cred, opts, outFile, outFwd, cookiesFwd, true, ct);
                // ReferenceEquals tells whether the retry's own result was kept, which picks which
                // of the two log lines explains the outcome.
                var kept = AfterSessionRetry(refusal, result);
                if (!ReferenceEquals(kept, result))
                    Logger.Log($"The session retry did not return a calendar ({result.Status}, " +
                               $"HTTP {result.HttpCode}); the earlier refusal (403) stands and is what is recorded.");
                else if (kept.Status == FetchStatus.Unauthorized)
                    Logger.Log("The session retry got through the edge and " + Srv +
                               " answered 401 - that is the answer about the password, and it stands over the earlier 403.");
                return kept;
            }
            return result;
        }
        // A cancelled caller gets its cancellation, not a failed attempt handed to the client below.
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new FetchResult(FetchStatus.NetworkError, null, "curl attempt failed: " + Describe(ex), false);
        }
        finally
        {
            // The temporary files are removed on every path, including a thrown exception, so a
            // cookie or body never outlives the attempt.
            foreach (var f in new[] { outFile, cfgFile, cookies })
                if (File.Exists(f)) try { File.Delete(f); } catch { }
        }
    }

    // The session retry's answer replaces the earlier refusal only when it says something
    // definite: a calendar, or a verdict on the password.
    public static FetchResult AfterSessionRetry(FetchResult refusal, FetchResult retry) =>
        retry.Status is FetchStatus.Ok or FetchStatus.Unauthorized ? retry : refusal;

    // Whether a 403 gets asked again with the session cookie. Decided from the HTTP code
    // alone: a rejected login says 401, and repeating that only adds to the account's
    // failed sign-ins.
    public static bool ShouldRetryWithSession(int httpCode) => httpCode == 403;

    // Which refusals are about how often we ask rather than whether we may ask at all.
    public static bool ShouldBackOff(int httpCode) => httpCode is 403 or 429;

    private static string WhyStopped(int code) => code switch
    {
        403 => Srv + " refused the request (403)",
        429 => Srv + " asked for fewer requests (429)",
        _ => $"{Srv} answered {code}"
    };

    // ---- 403/429 backoff -----------------------------------------------------------------

    // Escalating. 15 minutes covers the common case, an hour once it recurs.
    public static TimeSpan BackoffFor(int level) =>
        TimeSpan.FromMinutes(level <= 1 ? AppConfig.BlockedFirstMinutes : AppConfig.BlockedThenMinutes);

    // True while a previously recorded stop is still in force. A vanished stamp means go.
    public static bool IsBlockedAt(DateTime now, DateTime? until) =>
        until is { } u && now < u;

    /// <summary>
    /// Reads the stop stamp, and refuses one that is for another address. A stamp carried
    /// across a change of address would keep this app from asking a feed that is plainly
    /// answering. A stamp with no host is still honoured: every one written before that
    /// field existed has exactly that shape.
    /// </summary>
    public static (DateTime? Until, int Level) ReadBlock(string path) => ReadBlock(path, null);

    public static (DateTime? Until, int Level) ReadBlock(string path, string? forHost)
    {
        try
        {
            if (!File.Exists(path)) return (null, 0);
            // Stamp format is "until|level" or "until|level|host", as written by StampText. A file
            // that will not parse reads as no stamp, so a damaged stamp never blocks.
            var parts = File.ReadAllText(path).Split('|');
            if (parts.Length < 2 ||
                !DateTime.TryParse(parts[0], out var until) ||
                !int.TryParse(parts[1], out var level))
                return (null, 0);

            var stampedHost = parts.Length >= 3 ? parts[2].Trim() : "";
            // Only a stamp whose host is set and differs is dropped. It is also deleted, so the
            // mismatch is logged once and not on every pass.
            if (forHost != null && stampedHost.Length > 0 &&
                !string.Equals(stampedHost, forHost, StringComparison.OrdinalIgnoreCase))
            {
                Logger.Log($"A backoff stamp for {stampedHost} is ignored - the feed is now on {forHost}.");
                ClearBlock(path);
                return (null, 0);
            }
            return (until, level);
        }
        catch { return (null, 0); }
    }

    private static string StampText(DateTime until, int level, string host) =>
        string.IsNullOrEmpty(host) ? $"{until:o}|{level}" : $"{until:o}|{level}|{host}";

    /// <summary>
    /// Shortens a stamp that lies further ahead than any real wait - the signature of a
    /// clock that was wrong when it was written. Shortening only ever means asking sooner.
    /// </summary>
    public static DateTime? ClampStamp(string path, DateTime? until, int level, string host,
        DateTime now, TimeSpan longest)
    {
        // A null stamp, or one within the longest wait, is returned unchanged and the file is not
        // rewritten.
        if (until is not { } u || u <= now + longest) return until;

        var shortened = now + longest;
        // A failed rewrite still returns the shortened time. The stamp on disk stays long and is
        // shortened again on each read.
        try { AtomicFile.Write(path, StampText(shortened, level, host)); }
        catch (Exception ex) { Logger.Log("Could not shorten an over-long backoff stamp: " + ex.Message); }
        Logger.Log($"A backoff stamp was set for {u:g}, further ahead than any wait this app uses " +
                   $"(the clock was probably wrong when it was written); shortened to {shortened:t}.");
        return shortened;
    }

    public static int RecordBlock(string path, DateTime now, int code, string host = "")
    {
        // The level climbs from the stored one whatever the host. A first 403 gives level 1 and 15
        // minutes; the second in a row gives level 2 and 60 minutes. Only a successful fetch
        // resets it.
        var level = ReadBlock(path).Level + 1;
        var until = now + BackoffFor(level);
        try { AtomicFile.Write(path, StampText(until, level, host)); }
        catch (Exception ex) { Logger.Log("Could not record the " + FeedProvider.Current.ServerName + " backoff: " + ex.Message); }
        Logger.Log($"{WhyStopped(code)}. Not asking again until {until:t} " +
                   $"({BackoffFor(level).TotalMinutes:0} minutes). This usually clears by itself.");
        return level;
    }

    public static void ClearBlock(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    // ---- silence backoff -------------------------------------------------------------------

    // A network failure with no HTTP answer at all.
    public static bool IsQuiet(FetchResult r) =>
        r.Status == FetchStatus.NetworkError && r.HttpCode == 0;

    // Only counted as the server's silence when the name resolves and the failure is one
    // that happens on the server's side of the connection.
    public static bool IsSilence(FetchResult r, bool hostResolves) =>
        IsQuiet(r) && hostResolves && CountsAsSilence(r.CurlExit);

    public static bool CountsAsSilence(int curlExit) =>
        curlExit is -1 or CurlTimedOut or 52 or 56;

    public static string CurlExitName(int exit) => exit switch
    {
        -1 => "no reply",
        6 => "curl exit 6: could not look the name up",
        7 => "curl exit 7: could not connect",
        28 => "curl exit 28: timed out",
        35 => "curl exit 35: secure handshake failed",
        52 => "curl exit 52: empty reply",
        56 => "curl exit 56: connection dropped",
        60 => "curl exit 60: the certificate is not the server's (a sign-in page in the way?)",
        _ => $"curl exit {exit}"
    };

    // A refusal that never arrives - the connection times out, or is dropped mid-reply. The
    // server said nothing at all, which is a weaker signal than a 403 and a different one.
    // Re-asking on every pass for as long as a page is down is exactly the pattern a rate
    // limiter reads as abuse, so a sustained string of misses earns a long window. One miss
    // can be a wake-up race, so it still costs nothing.
    public static TimeSpan QuietBackoffFor(int misses) => misses switch
    {
        < AppConfig.QuietAfterMisses => TimeSpan.Zero, // tolerate a blip: one miss costs nothing
        < AppConfig.QuietAfterMisses + AppConfig.QuietHourlyMisses => TimeSpan.FromMinutes(AppConfig.QuietFirstMinutes), // short enough to notice a real change within the same day
        _ => TimeSpan.FromMinutes(AppConfig.QuietThenMinutes) // and a couple of times a day after that
    };

    // The stamp records which address it is about. Everything written before that field
    // existed has none, and is honoured against whatever the feed is called today.
    public static int RecordQuiet(string path, DateTime now, string host = "")
    {
        var misses = ReadBlock(path).Level + 1;
        // Misses carry over from the stamp even after its window has expired. Only an Ok answer
        // clears the count.
        var wait = QuietBackoffFor(misses);
        var until = now + wait;
        try { AtomicFile.Write(path, StampText(until, misses, host)); }
        catch (Exception ex) { Logger.Log("Could not record the " + FeedProvider.Current.ServerName + " silence: " + ex.Message); }
        // A zero wait still writes the stamp so the count survives, but it logs nothing.
        if (wait > TimeSpan.Zero)
            Logger.Log($"{Srv} has not answered the last {misses} requests (timed out or dropped). " +
                       $"Not asking again until {until:t} ({DescribeWait(wait)}) - a server that is " +
                       "not answering is left alone. Syncing returns to normal on the first answer.");
        return misses;
    }

    private static string DescribeWait(TimeSpan w) =>
        w.TotalHours >= 2 ? $"{w.TotalHours:0} hours" : $"{w.TotalMinutes:0} minutes";

    // ---- curl -------------------------------------------------------------------------------

    public static string BuildConfig(VelranexCredential cred, string outFwd, string cookiesFwd, bool withSession) =>
        BuildConfig(cred, FeedProvider.Current.Fetch, outFwd, cookiesFwd, withSession);

    // The config goes to curl over stdin, so the password never appears on a command line.
    public static string BuildConfig(VelranexCredential cred, FetchOptions opts, string outFwd,
        string cookiesFwd, bool withSession) =>
        new StringBuilder()
            .AppendLine($"url = \"{CfgEscape(cred.Url)}\"")
            .Append(UserLine(cred))
            .AppendLine($"output = \"{outFwd}\"")
            .AppendLine(withSession ? $"cookie = \"{cookiesFwd}\"" : "")
            .AppendLine($"cookie-jar = \"{cookiesFwd}\"")
            .Append(opts.CurlConfigLines())
            .AppendLine("location")
            .AppendLine("fail")
            .AppendLine("silent")
            .AppendLine("show-error")
            .AppendLine("max-time = 120")
            // The status code goes to stdout; the body goes to the output file.
            .AppendLine("write-out = \"%{http_code}\"")
            .ToString();

    private static async Task<(FetchResult Result, bool RetryWithSession)> FetchOnceAsync(
        VelranexCredential cred, FetchOptions opts, string outFile, string outFwd, string cookiesFwd, bool withSession, CancellationToken ct)
    {
        var config = BuildConfig(cred, opts, outFwd, cookiesFwd, withSession);
        var (exit, stdout, stderr) = await RunCurlAsync("--config -", ct, config,
            killAfter: WatchdogFor(120));

        // Exit 0 with a missing or empty body also falls through to the failure branch, where a
        // 2xx code produces the "empty or unreadable" message.
        if (exit == 0 && File.Exists(outFile) && new FileInfo(outFile).Length > 0)
        {
            var ics = await File.ReadAllTextAsync(outFile, ct);
            if (!ics.Contains("BEGIN:VCALENDAR"))
                return (new FetchResult(FetchStatus.NotCalendar, null, "Response was not an iCalendar file (login page? changed endpoint?).", true), false);
            return (new FetchResult(FetchStatus.Ok, ics, null, true), false);
        }
        var code = ParseHttpCode(stdout);
        // The session retry happens at most once per attempt. The retry itself passes withSession
        // true, so it can never ask for another.
        var retry = !withSession && opts.SessionRetryOn403 && ShouldRetryWithSession(code);
        if (retry) Logger.Log($"Feed refused without a session (HTTP {code}) - retrying with one.");
        return (new FetchResult(ClassifyCurlFailure(code, stderr), null,
            DescribeCurlFailure(code, exit, stderr), true, code, exit), retry);
    }

    // When both fields are blank the line is left out rather than sending a credential
    // with two empty fields.
    private static string UserLine(VelranexCredential cred) =>
        cred.Username.Length > 0 || cred.Password.Length > 0
            ? $"user = \"{CfgEscape(cred.Username)}:{CfgEscape(cred.Password)}\"{Environment.NewLine}"
            : "";

    private static string CfgEscape(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");

    public static int ParseHttpCode(string stdout)
    {
        // The code is the last run of digits in what curl wrote (the write-out token).
        var s = (stdout ?? "").Trim();
        int end = s.Length;
        while (end > 0 && s[end - 1] is < '0' or > '9') end--;
        int start = end;
        while (start > 0 && s[start - 1] is >= '0' and <= '9') start--;
        return end > start && int.TryParse(s.AsSpan(start, end - start), out var code)
            ? code : 0;
    }

    public static FetchStatus ClassifyCurlFailure(int httpCode, string stderr)
    {
        if (httpCode == 401) return FetchStatus.Unauthorized;
        var s = stderr ?? "";
        // With no code captured, curl's own "returned error: 401" message on stderr still marks a
        // rejected password.
        if (httpCode == 0 && s.Contains("returned error: 401")) return FetchStatus.Unauthorized;
        return FetchStatus.NetworkError;
    }

    private static string DescribeCurlFailure(int httpCode, int exit, string stderr)
    {
        if (ClassifyCurlFailure(httpCode, stderr) == FetchStatus.Unauthorized)
            return FeedProvider.Current.RejectedMessage;
        if (httpCode >= 200 && httpCode < 300)
            return $"{Srv} returned HTTP {httpCode} but the response was empty or unreadable. curl exit {exit}: {stderr}";
        if (httpCode == 403)
            return $"{Srv}'s edge is temporarily refusing requests (403). This is not a " +
                   $"password problem and usually clears by itself within an hour - {Product.Current.Name} " +
                   "has paused and will retry on its own.";
        if (httpCode > 0)
            return $"{Srv} returned HTTP {httpCode}. curl exit {exit}: {stderr}";
        return $"No reply from {FeedProvider.Current.ServerName}. curl exit {exit}: {stderr}";
    }

    // curl handles its own --max-time; killAfter is the watchdog above it.
    private static async Task<(int Exit, string Stdout, string Stderr)> RunCurlAsync(
        string args, CancellationToken ct, string? stdin = null, TimeSpan? killAfter = null)
    {
        var psi = new ProcessStartInfo(CurlPath, args)
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            RedirectStandardInput = stdin != null,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // No byte-order mark, so the first config line reaches curl exactly as written.
        if (stdin != null) psi.StandardInputEncoding = new UTF8Encoding(false);
        using var p = Process.Start(psi)!;
        // Both pipes are drained before waiting for the exit, so a full stdout or stderr buffer
        // cannot stall curl.
        var errTask = p.StandardError.ReadToEndAsync(ct);
        var outTask = p.StandardOutput.ReadToEndAsync(ct);
        if (stdin != null)
        {
            try
            {
                await p.StandardInput.WriteAsync(stdin.AsMemory(), ct);
                p.StandardInput.Close();
            }
            catch (IOException) { } // exited before consuming (failure case)
            catch (ObjectDisposedException) { }
        }
        var finished = Task.WhenAll(errTask, outTask, p.WaitForExitAsync(ct));

        // The watchdog sits above --max-time: a hang past the cap is killed rather than awaited,
        // and reported as curl's own timeout. Left unbounded, one hung feed would hold up every
        // pass behind it.
        if (killAfter is { } limit &&
            await Task.WhenAny(finished, Task.Delay(limit, ct)) != finished)
        {
            try { p.Kill(entireProcessTree: true); } catch { }
            // A cancelled caller ends the delay too; that is a cancellation, not a timeout.
            ct.ThrowIfCancellationRequested();
            Logger.Log($"curl was still running {limit.TotalSeconds:0} seconds after it started, past its own time limit, " +
                       "and was stopped. Treated as a network timeout; the next pass retries.");
            return (CurlTimedOut, "", "stopped by the watchdog: curl outlived its own --max-time");
        }

        await finished;
        return (p.ExitCode, (await outTask).Trim(), (await errTask).Trim());
    }

    private static async Task<FetchResult> FetchViaHttpClientAsync(VelranexCredential cred, FetchOptions opts, CancellationToken ct)
    {
        var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(30)
        };
        // The 120-second Timeout matches curl's max-time, so both paths give up at about the same
        // point.
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(120) };
        using var req = new HttpRequestMessage(HttpMethod.Get, cred.Url)
        {
            Version = opts.ForceHttp11 ? HttpVersion.Version11 : HttpVersion.Version20,
            VersionPolicy = opts.ForceHttp11
                ? HttpVersionPolicy.RequestVersionExact
                : HttpVersionPolicy.RequestVersionOrLower,
        };
        if (cred.Username.Length + cred.Password.Length > 0)
        {
            var tok = Convert.ToBase64String(Encoding.ASCII.GetBytes(cred.Username + ":" + cred.Password));
            req.Headers.TryAddWithoutValidation("Authorization", "Basic " + tok);
        }
        req.Headers.TryAddWithoutValidation("Accept", "text/calendar, */*");

        try
        {
            using var resp = await http.SendAsync(req, ct);
            if (resp.StatusCode is HttpStatusCode.Unauthorized)
                return new FetchResult(FetchStatus.Unauthorized, null, FeedProvider.Current.RejectedMessage, true);
            if (!resp.IsSuccessStatusCode)
                return new FetchResult(FetchStatus.NetworkError, null, $"{Srv} answered {(int)resp.StatusCode}.", true, (int)resp.StatusCode);
            var text = await resp.Content.ReadAsStringAsync(ct);
            if (!text.Contains("BEGIN:VCALENDAR"))
                return new FetchResult(FetchStatus.NotCalendar, null, "Response was not an iCalendar file (login page? changed endpoint?).", true);
            return new FetchResult(FetchStatus.Ok, text, null, true);
        }
        catch (Exception ex)
        {
            // An exception leaves HttpCode 0 and CurlExit -1. That counts as quiet, and -1 counts
            // as silence when the host resolves.
            return new FetchResult(FetchStatus.NetworkError, null, Describe(ex), true);
        }
    }

    private static string Describe(Exception ex)
    {
        var sb = new StringBuilder(ex.Message);
        for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
            sb.Append(" <- ").Append(inner.Message);
        return sb.ToString();
    }

    public enum FetchStatus { Ok, Unauthorized, NotCalendar, NetworkError }

    public sealed record FetchResult(FetchStatus Status, string? Ics, string? Error,
                                     bool CurlRan = true, int HttpCode = 0, int CurlExit = -1)
    {
        /// <summary>
        /// Blocked is worked out from the HTTP code alone, so any result carrying 403 or 429 ends
        /// the sign-in walk and extends the block window.
        /// </summary>
        public bool Blocked => VelranexFetcher.ShouldBackOff(HttpCode);
    }
}
