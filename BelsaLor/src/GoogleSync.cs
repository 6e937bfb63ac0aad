using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Http;
using Google.Apis.Services;
using Google.Apis.Util;
using Google.Apis.Util.Store;

namespace BelsaLor;

public sealed class GoogleSync : IDisposable
{
    public const string OwnedKey = "belsalor_owned";
    public const string UidKey = "belsalor_uid";
    public const string HashKey = "belsalor_hash";

    private readonly CalendarService _svc;
    private string _calendarId = "";

    /// <summary>The account the sign-in belongs to, from Google's userinfo endpoint. Empty
    /// when it could not be read.</summary>
    public string SignedInAs { get; private set; } = "";

    private GoogleSync(CalendarService svc) { _svc = svc; }

    /// <summary>Does this calendar hold anything this app put there? Used before deleting a
    /// calendar made for a feed this account no longer has.</summary>
    public async Task<bool> IsOwnedCalendarAsync(string calendarId, CancellationToken ct = default)
    {
        var req = _svc.Events.List(calendarId);
        // The filter matches only events carrying the private owned marker, and one match is
        // enough to prove ownership.
        req.PrivateExtendedProperty = new Repeatable<string>(new[] { OwnedKey + "=true" });
        req.MaxResults = 1;
        // Null Items gives a null count, and null > 0 is false, so an empty or itemless response
        // reads as not owned.
        try { return (await req.ExecuteAsync(ct)).Items?.Count > 0; }
        catch (Google.GoogleApiException) { return false; /* can't see it = can't prove it's ours */ }
    }

    /// <summary>
    /// Every event call after this goes to the given calendar; until set, the id is empty.
    /// </summary>
    public void UseCalendarId(string id) { _calendarId = id; }

    /// <summary>The calendar's name.</summary>
    public async Task<string?> GetCalendarNameAsync(string calendarId, CancellationToken ct = default)
        => (await _svc.Calendars.Get(calendarId).ExecuteAsync(ct))?.Summary;

    /// <summary>Whether a calendar this app has worked with no longer exists on the Google
    /// Calendar account. Gone (404) or no longer accepting requests (410) both count.</summary>
    public async Task<bool> IsCalendarGoneAsync(string calendarId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(calendarId)) return false;
        try
        {
            await _svc.Calendars.Get(calendarId).ExecuteAsync(ct);
            return false;
        }
        catch (Google.GoogleApiException ex) when ((int)ex.HttpStatusCode is 404 or 410)
        {
            return true;
        }
        catch
        {
            // Can't tell - could be a network problem as easily as a deleted calendar.
            return false;
        }
    }

    /// <summary>Creates a normal Google Calendar - no ownership markers.</summary>
    public async Task<string> CreateCalendarAsync(string name, CancellationToken ct = default)
    {
        var created = await _svc.Calendars.Insert(new Calendar { Summary = name }).ExecuteAsync(ct);
        // The new calendar becomes the target for every later event call on this instance.
        _calendarId = created.Id;
        return _calendarId;
    }

    /// <summary>Whether a Google sign-in is already stored - the token the grant wrote.</summary>
    public static bool HasStoredSignIn()
    {
        // Any file in the token folder counts as a stored sign-in, including a mail grant alone;
        // an unreadable folder counts as none.
        try { return Directory.Exists(AppPaths.GoogleTokens) && Directory.EnumerateFiles(AppPaths.GoogleTokens).Any(); }
        catch { return false; }
    }

    /// <summary>Finds the Google client credentials file: where the app stores it, beside
    /// the installed exe, three folders up from it, or in the working directory.</summary>
    public static string? FindCredentialsFile()
        => new[]
        {
            AppPaths.GoogleCredentials,                                     // where belsalor stores it now
            Path.Combine(AppContext.BaseDirectory, "google_credentials.json"),  // beside the installed exe
            Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "google_credentials.json"),
            Path.Combine(Environment.CurrentDirectory, "google_credentials.json"),
        }.FirstOrDefault(File.Exists);

    /// <summary>The scope that lets this app send mail as the signed-in account.</summary>
    public const string MailScope = "https://www.googleapis.com/auth/gmail.send.self";

    /// <summary>The token store key for the mail grant, kept apart from the calendar sign-in.</summary>
    private const string MailUser = "mail";

    /// <summary>Whether a granted scope list includes the send scope.</summary>
    public static bool CoversMailScope(string? scopes)
        => (scopes ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(MailScope);

    /// <summary>
    /// A new flow is built on each call, reading the credentials file each time; it throws when
    /// that file is missing, which callers here catch.
    /// </summary>
    private static GoogleAuthorizationCodeFlow MailFlow() => new(new()
    {
        ClientSecrets = LoadSecrets(),
        Scopes = new[] { MailScope, "email" },
        DataStore = new SealedDataStore(AppPaths.GoogleTokens),
    });

    /// <summary>Whether this account has a usable grant for mail, without asking for one.</summary>
    public static async Task<bool> HasMailGrantAsync(CancellationToken ct = default)
    {
        try
        {
            var token = await MailFlow().LoadTokenAsync(MailUser, ct);
            // A grant needs both a refresh token and the send scope; an access token alone cannot
            // be renewed later.
            return !string.IsNullOrEmpty(token?.RefreshToken) && CoversMailScope(token.Scope);
        }
        catch { return false; }
    }

    private static ClientSecrets LoadSecrets()
    {
        using var stream = File.OpenRead(FindCredentialsFile()
            ?? throw new InvalidOperationException("google_credentials.json is missing."));
        return GoogleClientSecrets.FromStream(stream).Secrets;
    }

    /// <summary>Signs in with the mail scope, under its own token key, and returns the
    /// account's email address (the sender).</summary>
    public static async Task<string> GrantMailAsync(CancellationToken ct = default)
    {
        // A grant that can already send stays; anything else is cleared so the sign-in
        // asks afresh.
        if (!await HasMailGrantAsync(ct))
        {
            try { await MailFlow().DeleteTokenAsync(MailUser, ct); }
            catch { /* nothing to clear */ }
        }
        var cred = await GoogleWebAuthorizationBroker.AuthorizeAsync(
            LoadSecrets(), new[] { MailScope, "email" }, MailUser, ct,
            new SealedDataStore(AppPaths.GoogleTokens));
        // Log what Google attached, so a missing scope can be told apart from a revoked grant.
        Logger.Log($"Email: Google granted {cred.Token.Scope ?? "(no scope list)"}");
        var token = await cred.GetAccessTokenForRequestAsync(cancellationToken: ct);
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var me = JsonDocument.Parse(await http.GetStringAsync(
            "https://openidconnect.googleapis.com/v1/userinfo", ct));
        // An absent or null email comes back as an empty string rather than failing the grant.
        return me.RootElement.TryGetProperty("email", out var e) ? e.GetString() ?? "" : "";
    }

    /// <summary>Mails a plain message to the signed-in account itself. Revoked when the
    /// stored token permanently cannot send - the only reading under which the caller may
    /// drop its flag. Everything else is Transient, so the flag stays and a later attempt
    /// sends.</summary>
    public static async Task<MailSend> SendToSelfAsync(string to, string subject, string body, CancellationToken ct = default)
    {
        string token;
        try
        {
            var flow = MailFlow();
            var stored = await flow.LoadTokenAsync(MailUser, ct);
            // The mail grant is stored under its own key, so a calendar sign-in under "user" never
            // satisfies this check.
            if (stored == null || string.IsNullOrEmpty(stored.RefreshToken))
                return MailSend.Revoked; // nothing was ever granted
            if (!CoversMailScope(stored.Scope))
                return MailSend.Revoked; // a stored grant that cannot send, so don't
            var cred = new UserCredential(flow, MailUser, stored);
            token = await cred.GetAccessTokenForRequestAsync(cancellationToken: ct);
        }
        catch (Google.Apis.Auth.OAuth2.Responses.TokenResponseException ex) when (
            string.Equals(ex.Error?.Error, "invalid_grant", StringComparison.Ordinal))
        {
            return MailSend.Revoked; // refresh token revoked or invalid_grant
        }
        catch
        {
            return MailSend.Transient; // couldn't refresh right now - keep the flag
        }

        // The raw message is base64url without padding, as the Gmail send endpoint takes it: '+'
        // becomes '-', '/' becomes '_', trailing '=' are cut. The subject rides as an RFC 2047
        // encoded word so non-ASCII text survives the header, and the body is base64 to match its
        // Content-Transfer-Encoding header.
        var raw = B64(
            $"To: {to}\r\nFrom: {to}\r\nSubject: =?UTF-8?B?{B64(subject)}?=\r\n" +
            "MIME-Version: 1.0\r\nContent-Type: text/plain; charset=UTF-8\r\n" +
            $"Content-Transfer-Encoding: base64\r\n\r\n{B64(body)}")
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var msg = JsonSerializer.Serialize(new { raw });
            using var resp = await http.PostAsync(
                "https://gmail.googleapis.com/gmail/v1/users/me/messages/send",
                new StringContent(msg, Encoding.UTF8, "application/json"), ct);
            if (resp.IsSuccessStatusCode)
                return MailSend.Sent;
            // Classify on the response body, not the status code alone: a 403 can be a
            // transient rate limit as well as a permanent insufficient-scope rejection.
            var detail = await resp.Content.ReadAsStringAsync(ct);
            return ClassifySendFailure((int)resp.StatusCode, detail);
        }
        catch
        {
            return MailSend.Transient;
        }
    }

    /// <summary>Reads a failed Gmail send. Revoked on 401, or a 403 carrying
    /// insufficientPermissions / ACCESS_TOKEN_SCOPE_INSUFFICIENT; NoMailbox when the body
    /// says mail service is not enabled; any other 403 is logged with its reason and,
    /// like everything else, is Transient.</summary>
    public static MailSend ClassifySendFailure(int status, string detail)
    {
        // A 401 after a fresh token refresh means the grant itself no longer works, so it counts
        // as Revoked whatever the body says.
        if (status == 401)
            return MailSend.Revoked;
        // An account with no mail service: the grant stays good, so this is not Revoked.
        if (detail.Contains("Mail service not enabled", StringComparison.OrdinalIgnoreCase))
            return MailSend.NoMailbox;
        if (status == 403)
        {
            if (detail.Contains("insufficientPermissions", StringComparison.OrdinalIgnoreCase) ||
                detail.Contains("ACCESS_TOKEN_SCOPE_INSUFFICIENT", StringComparison.OrdinalIgnoreCase))
                return MailSend.Revoked;
            Logger.Log($"Email: Google refused the send for now - {FirstReason(detail)}");
        }
        // Every status and body not matched above, including 429 and 5xx, lands here as Transient
        // so the caller keeps its flag.
        return MailSend.Transient;
    }

    /// <summary>The first reason slug from Google's error JSON (e.g. rateLimitExceeded), its
    /// message, or a bounded slice of the body when it is not that shape.</summary>
    private static string FirstReason(string detail)
    {
        try
        {
            using var doc = JsonDocument.Parse(detail);
            var err = doc.RootElement.GetProperty("error");
            // Prefers the first reason slug, then the message; an "error" with neither yields an
            // empty string.
            if (err.TryGetProperty("errors", out var errs) && errs.GetArrayLength() > 0
                && errs[0].TryGetProperty("reason", out var reason))
                return reason.GetString() ?? "";
            return err.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
        }
        catch { return detail.Length > 120 ? detail[..120] : detail; }
    }

    private static async Task<UserCredential> SilentAsync(
        ClientSecrets secrets, string[] scopes, string tokenDir, CancellationToken ct)
    {
        var flow = new GoogleAuthorizationCodeFlow(new()
        {
            ClientSecrets = secrets,
            Scopes = scopes,
            DataStore = new SealedDataStore(tokenDir),
        });
        // Refreshing needs a stored grant. Without one, throw the typed error instead of
        // opening a browser.
        var stored = await flow.LoadTokenAsync("user", ct);
        // A token without a refresh token cannot be renewed silently, so it is treated the same as
        // no token.
        if (stored is null || string.IsNullOrEmpty(stored.RefreshToken))
            throw new SignInRequiredException("google", "no stored Google sign-in to refresh");
        var credential = new UserCredential(flow, "user", stored);
        try { await credential.GetAccessTokenForRequestAsync(cancellationToken: ct); }
        catch (TokenResponseException ex) when (
            string.Equals(ex.Error?.Error, "invalid_grant", StringComparison.Ordinal))
        {
            // invalid_grant is strictly "the refresh token is dead", not every 400 - so
            // other errors keep their own messages.
            throw new SignInRequiredException("google",
                "Google sign-in has expired or was revoked: " +
                (ex.Error?.ErrorDescription ?? ex.Message));
        }
        return credential;
    }

    public static BaseClientService.Initializer InitializerFor(
        IConfigurableHttpClientInitializer credential) => new()
    {
        HttpClientInitializer = credential,
        ApplicationName = Product.Current.Name ?? "",
        DefaultExponentialBackOffPolicy = ExponentialBackOffPolicy.None,
    };

    public static async Task<GoogleSync> ConnectAsync(
        string credentialsPath, bool allowPrompt = true, CancellationToken ct = default)
    {
        var tokenDir = AppPaths.GoogleTokens;
        using var stream = new FileStream(credentialsPath, FileMode.Open, FileAccess.Read);
        var secrets = GoogleClientSecrets.FromStream(stream).Secrets;
        // The scope reaches only calendars this app created, which is why the app works in a
        // calendar of its own.
        var scopes = new[] { CalendarService.Scope.CalendarAppCreated, "email" };

        // Interactive only when a prompt is allowed. A background session never opens a
        // browser: it refreshes a stored grant silently or throws SignInRequiredException.
        var credential = allowPrompt
            ? await GoogleWebAuthorizationBroker.AuthorizeAsync(
                secrets, scopes, "user", ct, new SealedDataStore(tokenDir))
            : await SilentAsync(secrets, scopes, tokenDir, ct);

        // A sign-in without the calendar scope cannot do the work; ask for it again.
        RequireCalendarScope(credential, tokenDir, allowPrompt);

        var svc = new CalendarService(InitializerFor(credential));
        var sync = new GoogleSync(svc);
        using var http = new HttpClient();
        var token = await credential.GetAccessTokenForRequestAsync(cancellationToken: ct);
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // A failed userinfo call is not an error: SignedInAs stays empty and the session still
        // returns.
        var me = await http.GetAsync("https://www.googleapis.com/oauth2/v3/userinfo", ct);
        if (me.IsSuccessStatusCode)
        {
            using var doc = JsonDocument.Parse(await me.Content.ReadAsStringAsync(ct));
            sync.SignedInAs = doc.RootElement.TryGetProperty("email", out var e) ? e.GetString() ?? "" : "";
        }
        return sync;
    }

    /// <summary>Test seam: did Google's screen grant the calendar scope, or only the
    /// account email when the unticked calendar consent was skipped?</summary>
    public static bool GrantsCalendarScope(string? scope) =>
        Array.Exists(
            (scope ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries),
            g => string.Equals(g, CalendarService.Scope.CalendarAppCreated, StringComparison.Ordinal));

    private static void RequireCalendarScope(UserCredential credential, string tokenDir, bool allowPrompt)
    {
        if (GrantsCalendarScope(credential.Token?.Scope))
            return;

        // Only a sign-in the user started clears the stored grant, so the next one asks
        // again; a background session just reports that a sign-in is needed.
        if (allowPrompt)
        {
            try
            {
                // The whole token folder is deleted, so the stored mail grant is cleared along
                // with the calendar sign-in.
                if (Directory.Exists(tokenDir))
                    Directory.Delete(tokenDir, true);
                Logger.Log("Google sign-in did not include calendar permission. The stored sign-in has been cleared, so the next one will ask again.");
            }
            catch (Exception ex) { Logger.Log($"Google sign-in did not include calendar permission, and the stored sign-in could not be cleared: {ex.Message}"); }
        }

        // Throws whether or not clearing worked, and for background sessions without touching the
        // store.
        throw new SignInRequiredException(
            "google",
            "Google was not given permission to manage calendars - the tick box for " +
            "calendars on Google's permission screen is not ticked by default. Press " +
            "Sign in again and choose Continue.");
    }

    /// <summary>Every event this app put on the calendar, keyed by provider uid =>
    /// (Google event id, stored change hash, start date).</summary>
    public async Task<Dictionary<string, (string Id, string Hash, DateTime? Start)>> GetOwnedEventsAsync(CancellationToken ct = default)
    {
        var map = new Dictionary<string, (string, string, DateTime?)>();
        string? pageToken = null;
        // Pages are followed until Google returns no next-page token, at most 250 events per page.
        do
        {
            var req = _svc.Events.List(_calendarId);
            req.PrivateExtendedProperty = new Repeatable<string>(new[] { OwnedKey + "=true" });
            req.MaxResults = 250;
            req.PageToken = pageToken;
            req.ShowDeleted = false;
            var resp = await req.ExecuteAsync(ct);
            foreach (var ev in resp.Items ?? Enumerable.Empty<Event>())
            {
                if (ev.Id is null) continue;
                var props = ev.ExtendedProperties?.Private__;
                // Events without a uid cannot be matched to a feed item, so they are skipped and
                // stay on the calendar untouched.
                if (props is null || !props.TryGetValue(UidKey, out var uid) || string.IsNullOrEmpty(uid))
                    continue;
                props.TryGetValue(HashKey, out var hash);
                // A repeated uid keeps the last event seen; a missing hash is stored as empty so
                // the next pass sees a change.
                map[uid] = (ev.Id, hash ?? "", StartDateOf(ev));
            }
            pageToken = resp.NextPageToken;
        } while (pageToken is not null);
        return map;
    }

    /// <summary>A stored event's start as a date, by either shape Google gives one:
    /// an all-day event carries "yyyy-MM-dd", a timed one an offset.</summary>
    internal static DateTime? StartDateOf(Event e)
    {
        if (e.Start is null) return null;
        // A timed start keeps only its own calendar date under its offset; for example
        // 2024-03-05T23:30+01:00 gives March 5.
        if (e.Start.DateTimeDateTimeOffset is { } when)
            return when.Date;
        // An all-day start that will not parse as yyyy-MM-dd gives null rather than throwing.
        return DateTime.TryParseExact(e.Start.Date, "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d : null;
    }

    public async Task<string?> CreateAsync(CalEvent e, CancellationToken ct = default)
    {
        var inserted = await _svc.Events.Insert(BodyWithExtension(e), _calendarId).ExecuteAsync(ct);
        return inserted.Id;
    }

    public async Task UpdateAsync(string eventId, CalEvent e, CancellationToken ct = default)
    {
        await _svc.Events.Update(BodyWithExtension(e), _calendarId, eventId).ExecuteAsync(ct);
    }

    private static Event BodyWithExtension(CalEvent e)
    {
        var ev = BodyFor(e);
        // The extended properties replace any set by BodyFor, and an update rewrites them too, so
        // the markers and hash always match the current body.
        ev.ExtendedProperties = new Event.ExtendedPropertiesData
        {
            Private__ = new Dictionary<string, string>
            {
                [OwnedKey] = "true",
                [UidKey] = e.Uid,
                [HashKey] = ChangeDetector.EventHash(e),
            },
        };
        return ev;
    }

    public async Task DeleteAsync(string eventId, CancellationToken ct = default)
    {
        // Deleting an event already gone is treated as done, so a repeat delete does not fail the
        // sync.
        try { await _svc.Events.Delete(_calendarId, eventId).ExecuteAsync(ct); }
        catch (Google.GoogleApiException ex) when (
            ex.HttpStatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Gone) { /* already gone */ }
    }

    /// <summary>How many minutes before a future trip's start Google pops a reminder;
    /// null for no reminder.</summary>
    public static int? ReminderMinutes { get; set; }

    /// <summary>Marks the one calendar event that carries the heartbeat. It is upserted with
    /// a popup reminder at its start and shown as free time.</summary>
    public const string HeartbeatKey = "belsalor_heartbeat";
    public async Task<string> UpsertHeartbeatAsync(string? existingId, string summary, string description,
        DateTime start, DateTime end, CancellationToken ct = default)
    {
        var ev = new Event
        {
            Summary = summary, Description = description, Transparency = "transparent",
            ExtendedProperties = new Event.ExtendedPropertiesData
            { Private__ = new Dictionary<string, string> { [HeartbeatKey] = "true" } },
            Start = new EventDateTime { DateTimeDateTimeOffset = new DateTimeOffset(start, FeedClock.OffsetOf(start)) },
            End = new EventDateTime { DateTimeDateTimeOffset = new DateTimeOffset(end, FeedClock.OffsetOf(end)) },
            Reminders = new Event.RemindersData { UseDefault = false, Overrides = new List<EventReminder>
            { new() { Method = "popup", Minutes = 0 } } },
        };
        if (!string.IsNullOrEmpty(existingId))
        {
            // An update to an id that no longer exists falls through to insert, so the caller must
            // store the id returned, which can differ from existingId.
            try { return (await _svc.Events.Update(ev, _calendarId, existingId).ExecuteAsync(ct)).Id; }
            catch (Google.GoogleApiException ex) when (
                ex.HttpStatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Gone)
            { /* gone -> fall through to insert */ }
        }
        return (await _svc.Events.Insert(ev, _calendarId).ExecuteAsync(ct)).Id;
    }

    public async Task DeleteHeartbeatAsync(string id, CancellationToken ct = default)
    { await DeleteAsync(id, ct); }

    /// <summary>Variant with an explicit calendar id.</summary>
    public async Task DeleteHeartbeatAsync(string id, string calendarId, CancellationToken ct = default)
    {
        try { await _svc.Events.Delete(calendarId, id).ExecuteAsync(ct); }
        catch (Google.GoogleApiException ex) when (
            ex.HttpStatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Gone) { /* already gone */ }
    }

    /// <summary>A sentinel alert event on the calendar. Upserted like the heartbeat, but
    /// marked with AlertKey.</summary>
    public const string AlertKey = "belsalor_alert";

    public async Task<string> UpsertAlertAsync(string? existingId, string summary, string description,
        DateTime start, DateTime end, CancellationToken ct = default)
    {
        var ev = new Event
        {
            Summary = summary, Description = description, Transparency = "transparent",
            ExtendedProperties = new Event.ExtendedPropertiesData
            { Private__ = new Dictionary<string, string> { [AlertKey] = "true" } },
            Start = new EventDateTime { DateTimeDateTimeOffset = new DateTimeOffset(start, FeedClock.OffsetOf(start)) },
            End = new EventDateTime { DateTimeDateTimeOffset = new DateTimeOffset(end, FeedClock.OffsetOf(end)) },
            Reminders = new Event.RemindersData { UseDefault = false, Overrides = new List<EventReminder>
            { new() { Method = "popup", Minutes = 0 } } },
        };
        if (!string.IsNullOrEmpty(existingId))
        {
            try { return (await _svc.Events.Update(ev, _calendarId, existingId).ExecuteAsync(ct)).Id; }
            catch (Google.GoogleApiException ex) when (
                ex.HttpStatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Gone)
            { /* gone -> fall through to insert */ }
        }
        return (await _svc.Events.Insert(ev, _calendarId).ExecuteAsync(ct)).Id;
    }

    public async Task DeleteAlertAsync(string id, CancellationToken ct = default)
    { await DeleteAsync(id, ct); }

    /// <summary>How other people see the events: "busy" or "free" (Google's own value
    /// names). busy is the default; free writes the events as transparent.</summary>
    public static string ShowAs { get; set; } = "busy";

    private static Event BodyFor(CalEvent e)
    {
        var ev = new Event
        {
            Summary = FeedProvider.Current.Events.Title(e),
            Description = FeedProvider.Current.Events.Body(e),
            Location = e.Location,
            Transparency = string.Equals(ShowAs, "free", StringComparison.OrdinalIgnoreCase)
                ? "transparent" : "opaque",
        };
        if (FeedProvider.Current.Events.ShowsAsAllDay(e))
        {
            // Google's all-day end date is exclusive: a stay on the 5th to the 7th ends at the
            // 8th, and the range comes from AllDayRange.
            var (first, endEx) = AllDayRange.For(e.Start, e.End);
            ev.Start = new EventDateTime { Date = GoogleDate(first) };
            ev.End = new EventDateTime { Date = GoogleDate(endEx) }; // end is exclusive
            // UseDefault false with no overrides stops the calendar's default reminders on all-day
            // events.
            ev.Reminders = new Event.RemindersData { UseDefault = false };
        }
        else
        {
            var start = e.Start ?? FeedClock.Now;
            // Missing times fall back to now and one hour long, so a timed event always has a
            // valid span.
            var end = e.End ?? start.AddHours(1);
            // Timed events carry their offset explicitly.
            ev.Start = new EventDateTime { DateTimeDateTimeOffset = new DateTimeOffset(start, FeedClock.OffsetOf(start)) };
            ev.End = new EventDateTime { DateTimeDateTimeOffset = new DateTimeOffset(end, FeedClock.OffsetOf(end)) };
            // A reminder goes only on future trips with a configured lead and no opt-out; all
            // other timed events get none, not the calendar default.
            if (ReminderMinutes is not null && e.IsTrip && !e.NoReminder && e.Start is { } tripStart && tripStart > FeedClock.Now)
            {
                ev.Reminders = new Event.RemindersData
                {
                    UseDefault = false,
                    Overrides = new List<EventReminder> { new() { Method = "popup", Minutes = ReminderMinutes } },
                };
            }
            else
            {
                ev.Reminders = new Event.RemindersData { UseDefault = false };
            }
        }
        return ev;
    }

    /// <summary>Google takes dates as plain yyyy-MM-dd, in fixed English.</summary>
    internal static string GoogleDate(DateTime d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    internal static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    /// <summary>
    /// Disposing the service ends this instance; the static mail methods do not use it.
    /// </summary>
    public void Dispose() => _svc.Dispose();
}
