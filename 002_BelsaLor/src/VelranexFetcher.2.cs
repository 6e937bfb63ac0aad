using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace BelsaLor;

public static class VelranexFetcher
{
    // Both the credential and the per-server state live under AppPaths (%LOCALAPPDATA%),
    // which the installer pins to the signed-in user. They used to live in %ProgramData%,
    // where an installer running as SYSTEM created credential.bin as SYSTEM and then denied
    // everyone else read+write - so the sign-in saved fine and the first use failed with
    // "Access to the path ... is denied" on the app's own log. Whose machine it was on had
    // nothing to do with it, and changing who the task runs as would not have fixed it.
    private static string CredPath => AppPaths.Credential;
    private static string Srv => FeedProvider.Current.ServerNameCap;

    public static void SaveCredential(VelranexCredential c)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CredPath)!);
        var plain = JsonSerializer.SerializeToUtf8Bytes(c);
        // The JSON holding the password is wiped once it has been sealed, but only after the write
        // succeeds; a throw before that point leaves it uncleared.
        var sealedBytes = CredentialProtection.Protect(plain);
        File.WriteAllBytes(CredPath, sealedBytes);
        // Access is narrowed after the write, so the file briefly exists with the folder's default
        // permissions.
        CredentialProtection.RestrictToOwner(CredPath);
        Array.Clear(plain);
    }

    // Why the credential could not be loaded, if it could not. Knowing *which* is the whole point: before this
    // existed, "no username and password are configured" was printed both for a first-ever sign-in (true) and
    // for a credential that merely failed to unprotect (false), writing error findings for the second case too.
    public enum CredentialStatus { Ok, Missing, Unreadable }

    public static (VelranexCredential? Cred, CredentialStatus Status, string? Reason) LoadCredentialDetailed()
    {
        var (raw, status, reason) = ReadStored();
        // Missing and Unreadable pass through unchanged, so the caller can tell a first sign-in
        // from a file that exists but cannot be opened.
        if (status != CredentialStatus.Ok || raw == null)
            return (raw, status, reason);
        // A credential saved before the link field existed carries no usable feed link; it counts as missing.
        if (!FeedLink.IsUsable(raw.Url))
            return (null, CredentialStatus.Missing, $"stored credential predates the {FeedProvider.Current.ServiceName} link field");
        return (raw, CredentialStatus.Ok, null);
    }

    // The stored username/password, EVEN IF the feed URL is not yet known - for the steps that do not fetch: the
    // interactive pick, browser sign-on, help links (all need the server's login page, not the feed link). Routing
    // those through LoadCredentialDetailed instead reported "username and password were not found" right after a
    // genuine sign-in. (#200)
    public static VelranexCredential? LoadCredentialRaw() => ReadStored().Cred;

    // Read and unprotect the file, reporting whether it was absent or merely could not be opened.
    private static (VelranexCredential? Cred, CredentialStatus Status, string? Reason) ReadStored()
    {
        if (!File.Exists(CredPath))
            return (null, CredentialStatus.Missing, null);
        try
        {
            var plain = CredentialProtection.Unprotect(File.ReadAllBytes(CredPath));
            // deserialise In place - no string copy of the decoded JSON (#188); it holds the password
            var c = JsonSerializer.Deserialize<VelranexCredential>(plain);
            Array.Clear(plain);
            // JSON that decodes to null counts as Unreadable rather than Missing, because the file
            // is there.
            return c == null
                ? (null, CredentialStatus.Unreadable, "stored credential did not deserialise")
                : (c, CredentialStatus.Ok, null);
        }
        catch (Exception ex)
        {
            // Only the exception type and message are kept, and never the bytes, because the
            // plaintext may hold the password.
            var reason = $"{ex.GetType().Name}: {ex.Message}";
            return (null, CredentialStatus.Unreadable, reason);
        }
    }

    public static VelranexCredential? LoadCredential() => LoadCredentialDetailed().Cred;

    public static void ForgetCredential()
    {
        if (File.Exists(CredPath)) File.Delete(CredPath);
    }

    // curl.exe ships with Windows 10+ at System32\curl.exe. Absolute path so the SYSTEM task
    // does not depend on PATH. On macOS we use the system curl(1) (/usr/bin/curl) directly.
    private static string CurlPath => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "curl.exe")
        : FindOnPath("curl");

    // curl this machine already has: fetching the script in order to install curl was the
    // bootstrap flaw a fresh Mac surfaced (#94) - there is nothing to fetch it with yet.
    private static string FindOnPath(string name)
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Directories that cannot be combined or probed are skipped, so one bad PATH entry does
        // not stop the search.
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var candidate = Path.Combine(dir, name);
                if (File.Exists(candidate)) return candidate;
            }
            catch { }
        }
        return name; // last resort; Process.Start will then fail with a clear "file not found"
    }

    // Which sign-in method worked last time (#171). Ordered best-first, so normally 0.
    // Remembered, because re-walking on every fetch would cost two dead requests on any
    // network where the first method is the refused one.
    public const string RungKey = "FeedRung";

    // Seconds of slack granted on top of curl's own --max-time before the watchdog stops it - for a response
    // still unwinding after --max-time has tripped. A real failure is curl giving up at --max-time and
    // exiting on its own; only a wedge runs past the allowance.
    internal const int WatchdogGraceSeconds = 30;

    // The reason curl reports when it exceeds --max-time (CURLE_OPERATION_TIMEDOUT = 28). A watchdog kill is the
    // same thing - the request failed as a timeout - so it is reported with the same code.
    internal const int CurlTimedOut = 28;

    public static int RememberedRung(Dictionary<string, string> settings, int rungCount)
    {
        var r = AppSettings.GetInt(settings, RungKey);
        // A stored value outside 0..rungCount-1, or one that is missing, resolves to 0. This keeps
        // the stored value valid when the provider offers fewer methods.
        return r >= 0 && r < rungCount ? r : 0;
    }

    public static void RememberRung(int rung)
    {
        if (!AppSettings.Set(RungKey, rung.ToString()))
            Logger.Log("Could not record the sign-in method; the next pass will find it again.");
    }

    // True while another sign-in method is worth trying. Refusal classes only - a 403 or
    // 429 is an edge decision about the whole client, not about this method, so asking
    // another way just draws more of it.
    public static bool ShouldTryNextRung(FetchResult r) =>
        !r.Blocked && r.Status is FetchStatus.Unauthorized or FetchStatus.NotCalendar;

    // Walk the sign-in methods: the remembered one first, then the rest, wrapping, until
    // one comes back that something other than that particular refusal can explain. The
    // count is bounded by the number of distinct methods the server is offered - a method
    // never gets tried twice in a pass.
    public static async Task<(FetchResult Result, int Rung)> WalkLadderAsync(
        IReadOnlyList<FetchOptions> rungs, int first,
        Func<FetchOptions, Task<FetchResult>> attempt,
        Func<Task> pause)
    {
        if (rungs.Count == 0)
            throw new ArgumentException("a provider must offer at least one rung", nameof(rungs));

        // An out-of-range starting index falls back to 0, so a setting that was saved for a longer
        // ladder can never index past the end.
        var rung = first >= 0 && first < rungs.Count ? first : 0;
        // The first method is used unconditionally - its refusal is the very decision the
        // walk exists to read, so there is nothing yet to trust it below.
        var r = await attempt(rungs[rung]);
        var tried = 1;

        // With N methods there are at most N attempts and N-1 pauses. For example, 3 methods that
        // are each refused take 3 requests and 2 pauses.
        while (tried < rungs.Count && ShouldTryNextRung(r))
        {
            // The index wraps, so starting at method 2 of 3 tries 2, then 0, then 1.
            var next = (rung + 1) % rungs.Count;
            Logger.Log(
                $"Sign-in as '{rungs[rung].Describe()}' was refused ({r.Status}); " +
                $"trying '{rungs[next].Describe()}' next.");
            // Pacing sits between the two ADJACENT attempts regardless of which method they are: a refused
            // request is still the tool hammering a login endpoint.
            await pause();
            rung = next;
            r = await attempt(rungs[rung]);
            tried++;
        }
        return (r, rung);
    }

    public static async Task<FetchResult> FetchAsync(VelranexCredential cred, CancellationToken ct = default)
    {
        var rungs = FeedProvider.Current.Rungs;
        var start = RememberedRung(AppSettings.Load(), rungs.Count);
        var (r, rung) = await WalkLadderAsync(rungs, start,
            o => FetchWithAsync(cred, o, ct),
            () => Task.Delay(TimeSpan.FromSeconds(30), ct));

        // The method is only saved after a success on a different method, so a pass where every
        // method failed keeps the previous choice.
        if (r.Status == FetchStatus.Ok && rung != start)
        {
            RememberRung(rung);
            Logger.Log(
                $"Sign-in method changed to '{rungs[rung].Describe()}' (was " +
                $"'{rungs[start].Describe()}'). {FeedProvider.Current.ServerNameCap} changed " +
                $"how it wants to be asked; nothing for you to do.");
        }
        return r;
    }

    // Try each of these methods once and stop at the first that works - no remembering. One request
    // each at most, which is what keeps this safe for an account that is already near its limit.
    //
    // ORDER MATTERS: the FIRST method is the one the server records you as, and every request after
    // it carries that identity. So this always starts from the first method, not the one that happened
    // to answer last time.
    //
    // This is a different question from FetchAsync, and a different answer is the right one: FetchAsync
    // remembers the method that worked on a tool that keeps fetching all day. This answers once, while
    // someone is looking at the result.
    public static Task<(FetchResult Result, int Rung)> ProbeAsync(
        VelranexCredential cred,
        CancellationToken ct = default)
    {
        // Probing always starts at method 0 and never records the winner, so it does not change
        // which method FetchAsync starts with.
        return WalkLadderAsync(FeedProvider.Current.Rungs, 0,
            o => FetchWithAsync(cred, o, ct),
            () => Task.Delay(TimeSpan.FromSeconds(2), ct));
    }

    // Honours the persisted backoff, folds the anonymous-first + session-retry-on-403 flow into
    // the curl path, and persists a backoff when the feed host answers 403/429.
    private static async Task<FetchResult> FetchWithAsync(
        VelranexCredential cred,
        FetchOptions opts,
        CancellationToken ct)
    {
        var blockPath = AppPaths.BlockedUntil;

        // Respect an existing backoff: do not even touch the network.
        var (until, _) = ReadBlock(blockPath);
        // A block window short-circuits before any request, and the result carries HttpCode 0, so
        // Blocked is false and the window is never extended by this check alone.
        if (IsBlockedAt(DateTime.Now, until))
        {
            return new FetchResult(
                FetchStatus.NetworkError, null,
                $"{Srv} declined an earlier request; not asking again until {until:t}.",
                CurlRan: true, HttpCode: 0);
        }

        FetchResult result;
        if (File.Exists(CurlPath))
        {
            var viaCurl = await FetchViaCurlAsync(cred, opts, ct);
            // A refusal is a property of the ENDPOINT, not of which binary made the request, so a 429 from
            // curl must open the same window as one from HttpClient.
            if (viaCurl.Blocked)
                RecordBlock(blockPath, DateTime.Now, viaCurl.HttpCode);
            else if (viaCurl.Status == FetchStatus.Ok)
                ClearBlock(blockPath);
            // When curl actually ran, its answer stands even if it failed; HttpClient is only the
            // fallback for a curl that could not be started at all.
            if (viaCurl.CurlRan) return viaCurl;
        }
        result = await FetchViaHttpClientAsync(cred, opts, ct);
        if (result.Blocked)
            RecordBlock(blockPath, DateTime.Now, result.HttpCode);
        else if (result.Status == FetchStatus.Ok)
            ClearBlock(blockPath);
        return result;
    }

    private static async Task<FetchResult> FetchViaCurlAsync(
        VelranexCredential cred,
        FetchOptions opts,
        CancellationToken ct)
    {
        var tmp = AppPaths.Temp;
        Directory.CreateDirectory(tmp);
        // The body is always under AppPaths.Temp, so two fetches running at once would share and
        // delete each other's output, config and cookie jar.
        var outFile = Path.Combine(tmp, "feed.ics");
        var cfgFile = Path.Combine(tmp, "curl.cfg");
        var cookies = Path.Combine(tmp, "cookies.txt");

        // Stale output from an earlier run is removed first, so the later non-empty check on
        // feed.ics can only see this request's body.
        foreach (var p in new[] { outFile, cfgFile, cookies })
        {
            if (File.Exists(p))
            {
                try { File.Delete(p); } catch { }
            }
        }

        try
        {
            // Build the shared config using forward-slash paths so libcurl on Windows
            // resolves them without quoting nightmares. Credentials never appear in
            // the process command line; the shared builder supplies them via user= in the config body.
            var cookiesFwd = cookies.Replace("\\", "/");
            var outFwd = outFile.Replace("\\", "/");

            var (first, retry) = await FetchOnceAsync(cred, opts, outFile, outFwd,
                cookiesFwd, withSession: false, ct);
            if (retry)
            {
                // Visit the feed once so its cookies land in cookies.txt BEFORE the request that needs them,
                // then fetch again against that same jar.
                await RunCurlAsync(
                    $"--silent --output NUL{opts.CurlProtocolFlags()} --max-time 60 " +
                    $"--cookie-jar \"{cookies}\" \"{cred.Url}\"", ct,
                    killAfter: WatchdogFor(60));
                (first, _) = await FetchOnceAsync(cred, opts, outFile, outFwd,
                    cookiesFwd, withSession: true, ct);
            }
            return first;
        }
        catch (Exception ex)
        {
            return new FetchResult(FetchStatus.NetworkError, null, "curl attempt failed: " + Describe(ex), CurlRan: false, HttpCode: 0);
        }
        finally
        {
            // The cookie jar and any leftover config are deleted on every exit path, including a
            // throw, so no session cookie outlives the request.
            foreach (var p in new[] { outFile, cfgFile, cookies })
            {
                if (File.Exists(p))
                {
                    try { File.Delete(p); } catch { }
                }
            }
        }
    }

    // Should we retry with the cookie-jar? Pure function for unit-testability.
    public static bool ShouldRetryWithSession(int httpCode) => httpCode == 403;

    // Throttle classes: 403 (edge refused) and 429 (too many requests). Other classes must
    // NOT trigger backoff - 401 is auth-bad, 5xx is server-side.
    public static bool ShouldBackOff(int httpCode) =>
        httpCode == 403 || httpCode == 429;

    // Why a request was declined, for the line the person reads. Names the service without branching
    // on which one this is.
    private static string WhyStopped(int code) => code switch
    {
        403 => $"{Srv} refused the request (403)",
        429 => $"{Srv} asked for fewer requests (429)",
        _ => $"{Srv} answered {code}"
    };

    // Backoff schedule: first refusal sleeps 15 min; persistent refusals next cycle sleep 60 min.
    // Level is 1-based as returned by RecordBlock; anything below 2 is the first refusal.
    public static TimeSpan BackoffFor(int level) =>
        level <= 1 ? TimeSpan.FromMinutes(15) : TimeSpan.FromMinutes(60);

    // Pure block-window predicate. FetchWithAsync reads the persisted timestamp and short-circuits
    // with a NetworkError result when the current time is still inside the window.
    public static bool IsBlockedAt(DateTime now, DateTime? until)
        => until is { } u && now < u;

    public static (DateTime? Until, int Level) ReadBlock(string path)
    {
        try
        {
            if (!File.Exists(path)) return (null, 0);
            var raw = File.ReadAllText(path);
            var parts = raw.Split('|');
            if (parts.Length < 2) return (null, 0);
            // Any malformed field reads as "no block" with level 0, so a corrupt file resets the
            // schedule to 15 minutes instead of stopping fetches.
            if (!DateTime.TryParse(parts[0], out var until)) return (null, 0);
            if (!int.TryParse(parts[1], out var level)) return (null, 0);
            return (until, level);
        }
        catch
        {
            return (null, 0); // fail-open: any IO/parse error - proceed with the call
        }
    }

    public static int RecordBlock(string path, DateTime now, int code)
    {
        // Levels stack across refusals until ClearBlock runs: the first refusal is level 1 (15
        // minutes), and every later one is level 2 or more (60 minutes).
        var (_, prevLevel) = ReadBlock(path);
        var level = prevLevel + 1;
        var until = now + BackoffFor(level);
        try
        {
            // The round-trip "o" format is written here so that DateTime.TryParse in ReadBlock
            // reads the same instant back.
            File.WriteAllText(path, $"{until:o}|{level}");
        }
        catch (Exception ex)
        {
            // Backoff is additional safety, not the correctness layer.
            Logger.Log("Could not record the " + FeedProvider.Current.ServerName + " backoff: " + ex.Message);
        }
        Logger.Log(
            $"{WhyStopped(code)}. Not asking again until {until:t} " +
            $"({BackoffFor(level).TotalMinutes:0} minutes). This usually clears by itself.");
        return level;
    }

    public static void ClearBlock(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* never throws out of fetch */ }
    }

    // Shared curl --config body builder. Paths must already be forward-slash form
    // (callers convert) so libcurl on Windows resolves them without backslash escaping.
    //
    // `user = "name:password"` makes curl send Basic on the first request instead of waiting
    // for the 401 challenge that would otherwise cost it one needless round trip.
    public static string BuildConfig(VelranexCredential cred, string outFwd, string cookiesFwd, bool withSession)
        => BuildConfig(cred, FeedProvider.Current.Fetch, outFwd, cookiesFwd, withSession);

    public static string BuildConfig(VelranexCredential cred, FetchOptions opts, string outFwd, string cookiesFwd, bool withSession)
    {
        // `location` IS REQUIRED: the feed is a login-redirect chain. Without it curl returns the
        // redirect body and the .ics file is 0 bytes.
        return new StringBuilder()
            .AppendLine($"url = \"{cred.Url}\"")
            // The login line, when there are credentials to send.
            .Append(UserLine(cred))
            .AppendLine($"output = \"{outFwd}\"")
            // The cookie is sent ONLY when replaying a session already earned (withSession).
            .AppendLine(withSession ? $"cookie = \"{cookiesFwd}\"" : "")
            .AppendLine($"cookie-jar = \"{cookiesFwd}\"")
            .Append(opts.CurlConfigLines())
            .AppendLine("location")
            .AppendLine("fail")
            .AppendLine("silent")
            .AppendLine("show-error")
            .AppendLine("max-time = 120")
            .AppendLine("write-out = \"%{http_code}\"")
            .ToString();
    }

    // One real request. Returns whether the caller should retry: a 403 with no session may be the feed
    // rejecting a request it cannot key, and the retry with a session is opt-in per sign-in method.
    private static async Task<(FetchResult Result, bool Retry)> FetchOnceAsync(
        VelranexCredential cred, FetchOptions opts, string outFile, string outFwd, string cookiesFwd, bool withSession,
        CancellationToken ct)
    {
        var cfgBody = BuildConfig(cred, opts, outFwd, cookiesFwd, withSession);
        // The config goes in on stdin, so the password never appears in the process arguments. The
        // watchdog allows 120 + 30 = 150 seconds, matching max-time in the config.
        var (exit, stdout, stderr) = await RunCurlAsync("--config -", ct, cfgBody, killAfter: WatchdogFor(120));

        // A zero exit with an empty file counts as a failure, and the HTTP code from write-out
        // decides how that failure is classified.
        if (exit == 0 && File.Exists(outFile) && new FileInfo(outFile).Length > 0)
        {
            var icsRaw = await File.ReadAllTextAsync(outFile, ct);
            // A body without BEGIN:VCALENDAR returns NotCalendar, which makes the ladder walk on
            // to the next sign-in method.
            if (!icsRaw.Contains("BEGIN:VCALENDAR"))
                return (new FetchResult(FetchStatus.NotCalendar, null,
                    "Response was not an iCalendar file (login page? changed endpoint?).", CurlRan: true, HttpCode: 0), false);
            return (new FetchResult(FetchStatus.Ok, icsRaw, null, CurlRan: true, HttpCode: 0), false);
        }

        var httpCode = ParseHttpCode(stdout);
        // The session retry happens at most once per attempt, because the second call passes
        // withSession true and this expression is then false.
        var retry = !withSession && opts.SessionRetryOn403 && ShouldRetryWithSession(httpCode);
        if (retry)
            Logger.Log($"Feed refused without a session (HTTP {httpCode}) - retrying with one.");
        return (new FetchResult(ClassifyCurlFailure(httpCode, stderr), null,
            DescribeCurlFailure(httpCode, exit, stderr), CurlRan: true, HttpCode: httpCode), retry);
    }

    // The login line, or nothing when there are no credentials to send.
    private static string UserLine(VelranexCredential cred)
    {
        // A username and password that are both empty send no user line at all, so curl makes an
        // anonymous request.
        if (cred.Username.Length == 0 && cred.Password.Length == 0) return "";
        return $"user = \"{CfgEscape(cred.Username)}:{CfgEscape(cred.Password)}\"" + Environment.NewLine;
    }

    // A curl config value is one quoted string.
    private static string CfgEscape(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");

    public static int ParseHttpCode(string stdout)
    {
        // -w "%{http_code}" emits exactly 3 digits. Libcurl may emit trailing whitespace.
        // Pull the last digit run out of stdout, defaulting to 0 if none found.
        var trimmed = (stdout ?? "").Trim();
        int end = trimmed.Length;
        // Skip trailing non-digits.
        while (end > 0 && !char.IsAsciiDigit(trimmed[end - 1])) end--;
        int start = end;
        while (start > 0 && char.IsAsciiDigit(trimmed[start - 1])) start--;
        if (end > start && int.TryParse(trimmed.AsSpan(start, end - start), out var code))
            return code;
        return 0;
    }

    public static FetchStatus ClassifyCurlFailure(int httpCode, string stderr)
    {
        if (httpCode == 401) return FetchStatus.Unauthorized;
        // curl-level auth failure without explicit 401.
        if (httpCode == 0 && (stderr ?? "").Contains("401")) return FetchStatus.Unauthorized;
        return FetchStatus.NetworkError;
    }

    private static string DescribeCurlFailure(int httpCode, int exit, string stderr)
    {
        if (ClassifyCurlFailure(httpCode, stderr) == FetchStatus.Unauthorized)
            return FeedProvider.Current.RejectedMessage;
        // A 2xx code that still reaches this point means curl exited non-zero or wrote an empty
        // file.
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

    // The watchdog's allowance over a request's own --max-time: a single place for the rule that
    // --max-time and the watchdog are derived from the same number.
    internal static TimeSpan WatchdogFor(int maxTimeSeconds)
        => TimeSpan.FromSeconds(maxTimeSeconds + WatchdogGraceSeconds);

    // killAfter turns on the VELRANEX#142 watchdog for a curl that could otherwise wedge: --max-time bounds a connection that is
    // established but stalled, yet a peer that is gone before the connect has been confirmed leaves
    // curl in a state its own timeouts do not close. A process that outlived its own request limit
    // and the headroom above it is dead to us regardless - its output can no longer matter - so it is
    // killed rather than waited out.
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
        // A UTF-8 encoding without a byte-order mark keeps a BOM from being written ahead of the
        // first config line.
        if (stdin != null) psi.StandardInputEncoding = new UTF8Encoding(false);

        using var p = Process.Start(psi)!;
        // Both pipes start draining before the wait, so a full stdout or stderr buffer cannot
        // stall curl while it is being waited on.
        var errTask = p.StandardError.ReadToEndAsync(ct);
        var outTask = p.StandardOutput.ReadToEndAsync(ct);
        if (stdin != null)
        {
            // curl blocks until it receives the whole config body; a pipe that closes early is tolerated.
            try { await p.StandardInput.WriteAsync(stdin.AsMemory(), ct); p.StandardInput.Close(); }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        var exited = p.WaitForExitAsync(ct);
        var finished = Task.WhenAll(errTask, outTask, exited);
        if (killAfter is { } limit)
        {
            // Wait for whichever comes first. The kill is bounded, so a caller that supplies --max-time never
            // blocks sync for longer than the allowance.
            if (await Task.WhenAny(finished, Task.Delay(limit, ct)) != finished)
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                Logger.Log($"curl was still running {limit.TotalSeconds:0} seconds after it started, past its own time limit, " +
                           "and was stopped. Treated as a network timeout; the next pass retries.");
                // Exit code 28 is reported just like curl's own timeout, so callers see one kind
                // of failure for both cases.
                return (CurlTimedOut, "", "stopped by the watchdog: curl outlived its own --max-time");
            }
        }
        await finished;

        var code = p.ExitCode;
        var stderrRaw = await errTask;
        var stdoutRaw = await outTask;
        return (code, stdoutRaw.Trim(), stderrRaw.Trim());
    }

    private static async Task<FetchResult> FetchViaHttpClientAsync(
        VelranexCredential cred, FetchOptions opts, CancellationToken ct)
    {
        using var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(30)
        };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(120) };
        using var req = new HttpRequestMessage(HttpMethod.Get, cred.Url)
        {
            // HTTP/1.1 on this fallback for the same reason the curl pass pins it
            Version = opts.ForceHttp11 ? HttpVersion.Version11 : HttpVersion.Version20,
            VersionPolicy = opts.ForceHttp11 ? HttpVersionPolicy.RequestVersionExact : HttpVersionPolicy.RequestVersionOrLower
        };
        // Same login line as the curl pass.
        if (cred.Username.Length + cred.Password.Length > 0)
        {
            // Encoding.ASCII turns any non-ASCII character into "?", so this header can differ
            // from the one curl sends for the same credential.
            var basic = Convert.ToBase64String(Encoding.ASCII.GetBytes(cred.Username + ":" + cred.Password));
            req.Headers.TryAddWithoutValidation("Authorization", "Basic " + basic);
        }
        req.Headers.TryAddWithoutValidation("Accept", "text/calendar, */*");

        try
        {
            using var resp = await http.SendAsync(req, ct);
            // Here a 401 gives Unauthorized with HttpCode 0, and only non-401 failures carry the
            // real code that Blocked reads.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                return new FetchResult(FetchStatus.Unauthorized, null, FeedProvider.Current.RejectedMessage, CurlRan: true, HttpCode: 0);
            if (!resp.IsSuccessStatusCode)
                return new FetchResult(FetchStatus.NetworkError, null,
                    $"{Srv} answered {(int)resp.StatusCode}.", CurlRan: true, HttpCode: (int)resp.StatusCode);
            var ics = await resp.Content.ReadAsStringAsync(ct);
            if (!ics.Contains("BEGIN:VCALENDAR"))
                return new FetchResult(FetchStatus.NotCalendar, null,
                    "Response was not an iCalendar file (login page? changed endpoint?).", CurlRan: true, HttpCode: 0);
            return new FetchResult(FetchStatus.Ok, ics, null, CurlRan: true, HttpCode: 0);
        }
        catch (Exception ex)
        {
            // A failure of any kind, cancellation included, comes back as a NetworkError result
            // and never as a thrown exception.
            return new FetchResult(FetchStatus.NetworkError, null, Describe(ex), CurlRan: true, HttpCode: 0);
        }
    }

    // Walk the whole InnerException chain. The top-level exception is often a generic wrapper
    // ("One or more errors occurred" / a TaskCanceledException that swaps the real network
    // failure away), which hid the point of failure.
    private static string Describe(Exception ex)
    {
        var sb = new System.Text.StringBuilder(ex.Message);
        for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
            sb.Append(" <- ").Append(inner.Message);
        return sb.ToString();
    }

    public enum FetchStatus { Ok, Unauthorized, NotCalendar, NetworkError }

    public sealed record FetchResult(
        FetchStatus Status,
        string? Ics,
        string? Error,
        bool CurlRan = true,
        int HttpCode = 0)
    {
        // the server answered with a throttle class that arms the backoff window
        public bool Blocked => ShouldBackOff(HttpCode);
    };
}
