using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;

namespace BelsaLor;

/// <summary>
/// Microsoft 365 / Outlook calendar sync via Microsoft Graph.
/// Authenticates as the user (interactive browser flow or device code, MSAL), so
/// Graph's /me resolves to their own mailbox.
///
/// The scopes:
///   Calendars.ReadWrite — read and write the sync calendar.
///   User.Read           — tells us the signed-in address, for display only.
/// Mail.Send is asked for separately and only when mail is wanted.
///
/// Sent events mark themselves with an open extension carrying
///   icsUid  — the feed UID, which is what lets a later run find the same event
///             again and update it instead of duplicating it.
///   product — which program owns it, so events written by another product are
///             left alone.
/// </summary>
public sealed class GraphSync : IDisposable
{
    public const string ExtensionName = "com.belsalor.meta";
    public const string UidProperty = "icsUid";
    public const string HeartbeatProperty = "heartbeat";
    public const string AlertProperty = "alert";
    public const string ProductProperty = "product";

    /// <summary>Why an event carrying our extension is not treated as ours.</summary>
    public enum NotOurs
    {
        Foreign = 0,
        OlderHistory = 1,
    }

    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri("https://graph.microsoft.com/v1.0/"),
    };

    // InvariantCulture is deliberate: relying on the machine's own formatting would make
    // the values sent to Graph depend on where the program happens to run.
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // What the calendar sync needs: Calendars.ReadWrite for the events, User.Read so we can
    // show who is signed in.
    private static readonly string[] Scopes = ["Calendars.ReadWrite", "User.Read"];

    // Asked for separately, so the calendar sign-in stays calendar-only.
    private static readonly string[] MailScopes = ["Mail.Send"];

    public string SignedInAs { get; private set; } = "";

    /// <summary>
    /// The calendar the sync reads and writes. "" until chosen; set by UseCalendarId,
    /// TryUseCalendarIdAsync, TryUseCalendarAsync or CreateCalendarAsync.
    /// </summary>
    private string _calendarId = "";

    /// <summary>
    /// Every event request is scoped to THIS calendar, never to the mailbox's default.
    /// Escaped at call time rather than stored escaped, which would invite escaping it twice.
    /// </summary>
    private string CalId => Uri.EscapeDataString(_calendarId);

    public string CalendarId => _calendarId;

    public static string ShowAs { get; set; } = "busy";

    /// <summary>
    /// Minutes before a trip's start for its reminder; null means no reminder is set.
    /// </summary>
    public static int? ReminderMinutes { get; set; }

    /// <summary>
    /// An event without a product tag counts as ours only when its UID is known;
    /// a tagged one is ours when the tag names our product.
    /// </summary>
    public static bool IsOurs(string productTag, string ourProduct, string uid, Func<string, bool> known)
    {
        // An untagged event is one written before product tags existed, so it is only claimed when
        // the caller recognises its UID. Without this, untagged events of unknown origin would be
        // updated or deleted as ours.
        if (string.IsNullOrEmpty(productTag))
            return known(uid);
        // The product comparison ignores case, so a tag differing only in case still counts as
        // ours.
        return string.Equals(productTag, ourProduct, StringComparison.OrdinalIgnoreCase);
    }

    public static NotOurs WhyNotOurs(string productTag) =>
        string.IsNullOrEmpty(productTag) ? NotOurs.OlderHistory : NotOurs.Foreign;

    /// <summary>
    /// Yields (uid, event id, start date, product tag) for every event on the page that
    /// carries our UID extension.
    /// </summary>
    internal static IEnumerable<(string Uid, string Id, DateTime? Start, string Product)> TaggedEventsOf(JsonElement page)
    {
        if (!page.TryGetProperty("value", out var events))
            yield break;

        foreach (var ev in events.EnumerateArray())
        {
            if (!ev.TryGetProperty("extensions", out var extensions))
                continue;
            foreach (var ext in extensions.EnumerateArray())
            {
                if (!ext.TryGetProperty(UidProperty, out var uidProp))
                    continue;
                string uid = uidProp.GetString();
                if (uid == null)
                    continue;
                // One entry per matching extension; the $expand filter in the callers normally
                // limits this to ours. An event with a "uid" of JSON null is skipped.
                // GetProperty("id") throws when the event has no id.
                yield return (uid, ev.GetProperty("id").GetString(), StartDateOf(ev),
                    ext.TryGetProperty(ProductProperty, out var product) ? product.GetString() : null);
            }
        }
    }

    /// <summary>
    /// True when any event on the page carries our UID extension with no product tag
    /// or with our own product's tag.
    /// </summary>
    internal static bool PageShowsOurCalendar(JsonElement page, string ourProduct)
    {
        if (!page.TryGetProperty("value", out var events))
            return false;

        foreach (var ev in events.EnumerateArray())
        {
            if (!ev.TryGetProperty("extensions", out var extensions))
                continue;
            foreach (var ext in extensions.EnumerateArray())
            {
                // Heartbeat and alert events carry our extension but no icsUid, so they never
                // count as evidence of an owned calendar.
                if (!ext.TryGetProperty(UidProperty, out _))
                    continue;
                string product = ext.TryGetProperty(ProductProperty, out var p) ? p.GetString() : null;
                if (string.IsNullOrEmpty(product)
                    || string.Equals(product, ourProduct, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        return false;
    }

    internal static Dictionary<string, object> ExtensionFor(string uid, string product) => new()
    {
        ["@odata.type"] = "microsoft.graph.openTypeExtension",
        ["extensionName"] = ExtensionName,
        [UidProperty] = uid,
        [ProductProperty] = product,
    };

    /// <summary>
    /// The time is sent with no offset; Graph reads it in the timeZone sent alongside it, for
    /// example 2024-03-05T14:30:00 in FeedClock.GraphZoneId.
    /// </summary>
    internal static string GraphDateTime(DateTime d) => d.ToString("yyyy-MM-dd'T'HH:mm:ss", Inv);

    internal static string GraphDate(DateTime d) => d.ToString("yyyy-MM-dd'T'00:00:00", Inv);

    /// <summary>
    /// Connects the user's own Microsoft 365 account. The first time this is used
    /// it opens a BROWSER window so the user can sign in. After that it is silent:
    /// the token is cached and refreshes quietly, so a background sync does not
    /// pop a window.
    /// </summary>
    public static async Task<GraphSync> ConnectAsync(
        string clientId, bool allowPrompt = true, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(clientId))
            throw new InvalidOperationException(
                Product.Current.Name + " has no Microsoft sign-in registered yet, "
                + "so Outlook cannot be used in this build. Use Google Calendar for now.");

        IPublicClientApplication app = await BuildAppAsync(clientId);

        // Silent first. This is what keeps a background sync from grabbing focus.
        var accounts = await app.GetAccountsAsync();
        AuthenticationResult auth;
        try
        {
            // With no cached account, FirstOrDefault gives null and MSAL raises
            // MsalUiRequiredException, which leads into the prompt branch.
            auth = await app.AcquireTokenSilent(Scopes, accounts.FirstOrDefault()).ExecuteAsync(ct);
        }
        catch (MsalUiRequiredException ex)
        {
            // Nothing cached, or the previous sign-in has lapsed or been revoked.
            // Prompt only when the user is actually here to do it: this is the
            // whole difference between a connect that restores a saved sign-in
            // on its own and one that opens a browser.
            if (!allowPrompt) throw new SignInRequiredException("outlook",
                "Outlook sign-in has expired or was revoked: " + ex.Message);
            auth = await app.AcquireTokenInteractive(Scopes).ExecuteAsync(ct);
        }

        // Only the access token is kept; it is not refreshed on this instance, so a long-lived
        // GraphSync relies on the caller reconnecting.
        var gs = new GraphSync { SignedInAs = auth.Account.Username };
        gs._http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", auth.AccessToken);
        return gs;
    }

    /// <summary>
    /// Asks interactively for the Mail.Send permission, on the account already signed in
    /// when there is one. Returns the signed-in address.
    /// </summary>
    public static async Task<string> GrantMailAsync(string clientId, CancellationToken ct = default)
    {
        IPublicClientApplication app = await BuildAppAsync(clientId);
        var account = (await app.GetAccountsAsync()).FirstOrDefault();
        var builder = app.AcquireTokenInteractive(MailScopes);
        if (account != null)
            builder = builder.WithAccount(account);
        return (await builder.ExecuteAsync(ct)).Account.Username;
    }

    /// <summary>
    /// Sends a plain-text mail from the signed-in mailbox through Graph.
    ///
    /// Silent, on the saved sign-in. No account means there is no token to use,
    /// and no browser is opened from the background.
    /// </summary>
    public static async Task<MailSend> SendToSelfAsync(
        string clientId, string to, string subject, string body, CancellationToken ct = default)
    {
        AuthenticationResult auth;
        try
        {
            IPublicClientApplication app = await BuildAppAsync(clientId);
            var account = (await app.GetAccountsAsync()).FirstOrDefault();
            // No cached account means mail was never set up on this machine; treated as Revoked so
            // the caller asks the user again.
            if (account == null) return MailSend.Revoked;
            auth = await app.AcquireTokenSilent(MailScopes, account).ExecuteAsync(ct);
        }
        catch (MsalUiRequiredException)
        {
            // Granted before and not now: lapsed, revoked, or withdrawn.
            return MailSend.Revoked;
        }
        catch
        {
            return MailSend.Transient;
        }

        var message = new
        {
            message = new
            {
                subject,
                body = new { contentType = "Text", content = body },
                toRecipients = new[] { new { emailAddress = new { address = to } } },
            },
            saveToSentItems = true,
        };

        try
        {
            // A separate client, because this is static and has no instance _http; the 30 s
            // timeout stops a hung send from blocking the caller.
            using var http = new HttpClient
            {
                BaseAddress = new Uri("https://graph.microsoft.com/v1.0/"),
                Timeout = TimeSpan.FromSeconds(30),
            };
            http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", auth.AccessToken);

            using var resp = await http.PostAsync("me/sendMail",
                new StringContent(JsonSerializer.Serialize(message), Encoding.UTF8, "application/json"), ct);
            if (resp.IsSuccessStatusCode) return MailSend.Sent;
            // 401/403 mean the Mail.Send grant no longer holds; 404 is taken as an account without
            // an Exchange mailbox.
            return resp.StatusCode switch
            {
                System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden => MailSend.Revoked,
                System.Net.HttpStatusCode.NotFound => MailSend.NoMailbox,
                _ => MailSend.Transient,
            };
        }
        catch
        {
            return MailSend.Transient;
        }
    }

    /// <summary>
    /// The address of the account in the token cache, or null when there is none.
    /// Never prompts and never throws.
    /// </summary>
    public static async Task<string> CachedAccountAsync(string clientId)
    {
        if (string.IsNullOrWhiteSpace(clientId))
            return null;
        try
        {
            IPublicClientApplication app = await BuildAppAsync(clientId);
            return (await app.GetAccountsAsync()).FirstOrDefault()?.Username;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the MSAL client with a persistent token cache: the MSAL extensions cache on
    /// Windows, elsewhere a file sealed by CredentialProtection when a key is available.
    /// </summary>
    private static async Task<IPublicClientApplication> BuildAppAsync(string clientId)
    {
        IPublicClientApplication app = PublicClientApplicationBuilder.Create(clientId)
            .WithAuthority("https://login.microsoftonline.com/common", true)
            .WithRedirectUri("http://localhost")
            .Build();

        // On Windows the MSAL extensions helper owns storage; the manual file callbacks below are
        // only used elsewhere.
        if (OperatingSystem.IsWindows())
        {
            var helper = await MsalCacheHelper.CreateAsync(
                new StorageCreationPropertiesBuilder(AppPaths.MsalCacheFile, AppPaths.MsalCacheDir).Build());
            helper.RegisterCache(app.UserTokenCache);
            return app;
        }

        string cachePath = AppPaths.MsalCachePath;
        app.UserTokenCache.SetBeforeAccess(args =>
        {
            // No file yet means a first run; the cache stays empty and the silent call fails into
            // a prompt.
            if (!File.Exists(cachePath))
                return;
            try
            {
                byte[] data = File.ReadAllBytes(cachePath);
                args.TokenCache.DeserializeMsalV3(
                    CredentialProtection.IsSealed(data) ? CredentialProtection.Unprotect(data) : data, false);
            }
            catch
            {
                // An unreadable cache just means signing in again.
            }
        });
        app.UserTokenCache.SetAfterAccess(args =>
        {
            // Skipping unchanged state avoids rewriting the file on every token read.
            if (!args.HasStateChanged)
                return;
            byte[] data = args.TokenCache.SerializeMsalV3();
            // Written to a temp file and then moved over the cache, so a crash mid-write leaves
            // the previous cache whole rather than a truncated one.
            string temp = cachePath + ".sealing";
            // Without a CredentialProtection key the cache is written unsealed; the read side
            // accepts both forms through IsSealed.
            File.WriteAllBytes(temp, CredentialProtection.HasKey ? CredentialProtection.Protect(data) : data);
            File.Move(temp, cachePath, true);
            // Applied after the move, since the move replaces the file and its permissions with
            // the temp file's.
            CredentialProtection.RestrictToOwner(cachePath);
        });
        return app;
    }

    /// <summary>
    /// Signs in with a device code; <paramref name="present"/> receives the instructions
    /// to show the user. Returns the signed-in address.
    /// </summary>
    public static async Task<string> SignInWithDeviceCodeAsync(
        string clientId, Action<string> present, CancellationToken ct = default)
    {
        IPublicClientApplication app = await BuildAppAsync(clientId);
        var auth = await app.AcquireTokenWithDeviceCode(Scopes, dc =>
        {
            // Message already holds the URL and code the user needs; it is shown as it stands.
            present(dc.Message);
            return Task.CompletedTask;
        }).ExecuteAsync(ct);
        return auth.Account.Username;
    }

    /// <summary>
    /// Seeds the token cache from an existing refresh token. Returns the signed-in address.
    /// </summary>
    public static async Task<string> SeedFromRefreshTokenAsync(
        string clientId, string refreshToken, CancellationToken ct = default)
    {
        IPublicClientApplication app = await BuildAppAsync(clientId);
        // MSAL exposes refresh-token acquisition only through the IByRefreshToken interface, hence
        // the cast.
        var auth = await ((IByRefreshToken)app).AcquireTokenByRefreshToken(Scopes, refreshToken).ExecuteAsync(ct);
        return auth.Account.Username;
    }

    /// <summary>
    /// True when the calendar holds events written by this product (or untagged ones of ours).
    /// </summary>
    public async Task<bool> IsOwnedCalendarAsync(string calendarId, CancellationToken ct = default)
    {
        string url = $"me/calendars/{Uri.EscapeDataString(calendarId)}/events"
            + $"?$select=id&$expand=extensions($filter=id eq '{ExtensionName}')&$top=25";
        var resp = await _http.GetAsync(url, ct);
        if (!resp.IsSuccessStatusCode)
            return false;
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        return PageShowsOurCalendar(doc.RootElement, Product.Current.Name);
    }

    /// <summary>
    /// Number of events in the calendar and the latest modification time, in local time.
    /// (0, null) when the calendar cannot be read.
    /// </summary>
    public async Task<(int, DateTime?)> CalendarStatsAsync(string calendarId, CancellationToken ct = default)
    {
        try
        {
            string? url = "me/calendars/" + Uri.EscapeDataString(calendarId)
                + "/events?$select=lastModifiedDateTime&$top=999";
            int count = 0;
            DateTime? latest = null;
            // A large calendar comes in pages; each page's nextLink is followed to the last.
            while (url != null)
            {
                var resp = await _http.GetAsync(url, ct);
                if (!resp.IsSuccessStatusCode)
                    return (0, null);

                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
                foreach (var ev in doc.RootElement.GetProperty("value").EnumerateArray())
                {
                    count++;
                    if (ev.TryGetProperty("lastModifiedDateTime", out var modified)
                        && DateTime.TryParse(modified.GetString(), null,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var utc))
                    {
                        DateTime local = utc.ToLocalTime();
                        if (latest == null || local > latest)
                            latest = local;
                    }
                }
                url = doc.RootElement.TryGetProperty("@odata.nextLink", out var next)
                    ? next.GetString()!.Replace("https://graph.microsoft.com/v1.0/", "")
                    : null;
            }
            return (count, latest);
        }
        catch
        {
            return (0, null);
        }
    }

    /// <summary>All calendars of the mailbox as (id, name, isDefault).</summary>
    public async Task<List<(string Id, string Name, bool IsDefault)>> ListCalendarsAsync(CancellationToken ct = default)
    {
        var calendars = new List<(string, string, bool)>();
        var resp = await _http.GetAsync("me/calendars?$select=id,name,isDefaultCalendar&$top=100", ct);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        foreach (var cal in doc.RootElement.GetProperty("value").EnumerateArray())
        {
            calendars.Add((
                cal.GetProperty("id").GetString(),
                cal.GetProperty("name").GetString() ?? "",
                cal.TryGetProperty("isDefaultCalendar", out var isDefault) && isDefault.GetBoolean()));
        }
        return calendars;
    }

    public void UseCalendarId(string id)
    {
        _calendarId = id;
    }

    /// <summary>
    /// Selects the calendar with this id if it still exists. Returns its name, or null
    /// when the id is empty or the calendar is gone.
    /// </summary>
    public async Task<string> TryUseCalendarIdAsync(string id, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(id))
            return null;
        var resp = await _http.GetAsync("me/calendars/" + Uri.EscapeDataString(id) + "?$select=id,name", ct);
        // Only 404 counts as gone; other errors throw, so a transient failure is not taken for a
        // deleted calendar.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        // The id is taken from the response rather than the argument, so _calendarId holds Graph's
        // own form of it.
        _calendarId = doc.RootElement.GetProperty("id").GetString();
        return doc.RootElement.GetProperty("name").GetString() ?? "";
    }

    /// <summary>
    /// Finds the id of the calendar with this name. When several share the name, the one
    /// holding our events wins; if that is still not a single one, the result is
    /// (null, ambiguous: true).
    /// </summary>
    public async Task<(string, bool)> ResolveCalendarIdByNameAsync(string name, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name))
            return (null, false);

        var matches = (await ListCalendarsAsync(ct)).FindAll(
            c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        if (matches.Count == 0)
            return (null, false);
        if (matches.Count == 1)
            return (matches[0].Id, false);

        // Only reached with two or more name matches; each one costs an extra Graph request.
        var owned = new List<string>();
        foreach (var match in matches)
        {
            if (await IsOwnedCalendarAsync(match.Id, ct))
                owned.Add(match.Id);
        }
        // Zero or two-plus owned matches both give (null, true): the name alone cannot pick one,
        // and guessing would sync into the wrong calendar.
        return owned.Count == 1 ? (owned[0], false) : (null, true);
    }

    /// <summary>Selects the first calendar with this name. False when there is none.</summary>
    public async Task<bool> TryUseCalendarAsync(string name, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;
        // Only the first 100 calendars are searched; the first case-insensitive name match wins,
        // even when several share the name.
        var resp = await _http.GetAsync("me/calendars?$select=id,name&$top=100", ct);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        foreach (var cal in doc.RootElement.GetProperty("value").EnumerateArray())
        {
            if (string.Equals(cal.GetProperty("name").GetString(), name, StringComparison.OrdinalIgnoreCase))
            {
                _calendarId = cal.GetProperty("id").GetString();
                return true;
            }
        }
        return false;
    }

    public async Task<string> CreateCalendarAsync(string name, CancellationToken ct = default)
    {
        var resp = await _http.PostAsync("me/calendars", Json(new { name }), ct);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        _calendarId = doc.RootElement.GetProperty("id").GetString();
        return _calendarId;
    }

    public async Task UseCalendarAsync(string name, CancellationToken ct = default)
    {
        if (!await TryUseCalendarAsync(name, ct))
            await CreateCalendarAsync(name, ct);
    }

    /// <summary>
    /// Events of the selected calendar that this product owns, keyed by feed UID, with
    /// their Graph id and start date. Events of other products and untagged events whose
    /// UID is not known are counted and logged, never returned.
    /// </summary>
    public async Task<Dictionary<string, (string Id, DateTime? Start)>> GetOwnedEventsAsync(
        Func<string, bool> known = null, CancellationToken ct = default)
    {
        var map = new Dictionary<string, (string Id, DateTime? Start)>();
        string ours = Product.Current.Name;
        // With no known-UID check supplied, every untagged event with a UID is treated as ours.
        Func<string, bool> isKnown = known ?? (_ => true);
        int foreign = 0;
        int olderHistory = 0;

        string url = $"me/calendars/{CalId}/events"
            + $"?$select=id,start&$expand=extensions($filter=id eq '{ExtensionName}')&$top=100";
        while (url != null)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            // The Prefer header makes Graph return start times in the feed's zone, so StartDateOf
            // takes the date as the feed sees it rather than the UTC date, which can fall a day
            // apart.
            req.Headers.TryAddWithoutValidation("Prefer", PreferTimeZone(FeedClock.GraphZoneId));
            var resp = await _http.SendAsync(req, ct);
            resp.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));

            foreach (var (uid, id, start, product) in TaggedEventsOf(doc.RootElement))
            {
                // Later pages overwrite earlier ones for a repeated UID, so the map keeps the last
                // event seen for that UID.
                if (IsOurs(product, ours, uid, isKnown))
                    map[uid] = (id, start);
                else if (WhyNotOurs(product) == NotOurs.Foreign)
                    foreign++;
                else
                    olderHistory++;
            }

            // Graph's nextLink is an absolute URL; stripping the base makes it relative to _http's
            // BaseAddress, so the loop keeps sending through the same client and auth header. The
            // loop ends only when a page carries no nextLink.
            url = doc.RootElement.TryGetProperty("@odata.nextLink", out var next)
                ? next.GetString().Replace("https://graph.microsoft.com/v1.0/", "")
                : null;
        }

        if (foreign > 0)
            Logger.Log($"Left alone: {foreign} event(s) in this calendar belong to another product - never updated or deleted from here.");
        if (olderHistory > 0)
            Logger.Log($"{olderHistory} older event(s) in this calendar are outside the feed window - kept as history, untouched as always.");
        return map;
    }

    public static string PreferTimeZone(string zoneId) => "outlook.timezone=\"" + zoneId + "\"";

    internal static DateTime? StartDateOf(JsonElement e)
    {
        if (!e.TryGetProperty("start", out var start)
            || !start.TryGetProperty("dateTime", out var dateTime)
            || !DateTime.TryParse(dateTime.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            return null;
        // Only the date is kept; an event without start.dateTime, such as one fetched without the
        // Prefer header's shape, gives null.
        return parsed.Date;
    }

    public async Task<string> CreateAsync(CalEvent e, CancellationToken ct = default)
    {
        var body = BodyWithExtension(e);
        var resp = await _http.PostAsync("me/calendars/" + CalId + "/events", Json(body), ct);
        if (!resp.IsSuccessStatusCode)
            throw await FailureAsync("Create event", resp, ct);
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        return doc.RootElement.GetProperty("id").GetString();
    }

    private static async Task<CalendarWriteException> FailureAsync(
        string what, HttpResponseMessage resp, CancellationToken ct)
    {
        string prefix = $"{what} failed: {(int)resp.StatusCode} {resp.StatusCode} - ";
        string detail = await resp.Content.ReadAsStringAsync(ct);
        return new CalendarWriteException(prefix + detail, resp.StatusCode, resp.Headers.RetryAfter?.Delta);
    }

    public async Task UpdateAsync(string graphId, CalEvent e, CancellationToken ct = default)
    {
        var resp = await _http.PatchAsync(
            "me/calendars/" + CalId + "/events/" + Uri.EscapeDataString(graphId), Json(BodyFor(e)), ct);
        if (!resp.IsSuccessStatusCode)
            throw await FailureAsync("Update event", resp, ct);
    }

    /// <summary>Deletes an event; one that is already gone counts as deleted.</summary>
    public async Task DeleteAsync(string graphId, CancellationToken ct = default)
    {
        var resp = await _http.DeleteAsync("me/calendars/" + CalId + "/events/" + Uri.EscapeDataString(graphId), ct);
        // 404 means the event is already gone, which is the wanted outcome; an update after that
        // needs a new create.
        if (resp.StatusCode != System.Net.HttpStatusCode.NotFound && !resp.IsSuccessStatusCode)
            throw await FailureAsync("Delete event", resp, ct);
    }

    /// <summary>
    /// The extension is attached only on create; UpdateAsync patches BodyFor alone, so the icsUid
    /// and product tags set at creation stay as they were.
    /// </summary>
    private static Dictionary<string, object> BodyWithExtension(CalEvent e)
    {
        var body = new Dictionary<string, object>();
        foreach (var pair in ToDictionary(BodyFor(e)))
            body[pair.Key] = pair.Value;
        body["extensions"] = new object[] { ExtensionFor(e.Uid, Product.Current.Name) };
        return body;
    }

    private static Dictionary<string, object> ToDictionary(object o)
    {
        // Round-tripping through JSON turns the anonymous object into a dictionary so "extensions"
        // can be added; Clone keeps each value alive after the document is disposed.
        using var doc = JsonDocument.Parse(JsonSerializer.Serialize(o));
        var result = new Dictionary<string, object>();
        foreach (var prop in doc.RootElement.EnumerateObject())
            result[prop.Name] = prop.Value.Clone();
        return result;
    }

    private static object BodyFor(CalEvent e)
    {
        // A reminder is set only for a timed trip that has not yet started. For example, with
        // ReminderMinutes = 30 and a trip starting tomorrow at 09:00 the reminder fires at 08:30;
        // a trip already under way gets none.
        bool remind = ReminderMinutes.HasValue
            && !FeedProvider.Current.Events.ShowsAsAllDay(e)
            && e.IsTrip
            && !e.NoReminder
            && e.Start is DateTime s && s > FeedClock.Now;

        if (FeedProvider.Current.Events.ShowsAsAllDay(e))
        {
            // AllDayRange supplies the first and last day; both go out as midnight dates in the
            // feed zone, and Graph requires all-day events to start and end on midnight.
            var (first, last) = AllDayRange.For(e.Start, e.End);
            return new
            {
                subject = FeedProvider.Current.Events.Title(e),
                body = new { contentType = "text", content = FeedProvider.Current.Events.Body(e) },
                location = new { displayName = e.Location },
                isAllDay = true,
                start = new { dateTime = GraphDate(first), timeZone = FeedClock.GraphZoneId },
                end = new { dateTime = GraphDate(last), timeZone = FeedClock.GraphZoneId },
                isReminderOn = false,
                showAs = ShowAs,
            };
        }

        // A timed event with no start is placed at now, and with no end it lasts one hour; for
        // example a start of 14:00 gives an end of 15:00.
        DateTime startAt = e.Start ?? FeedClock.Now;
        DateTime endAt = e.End ?? startAt.AddHours(1);
        return new
        {
            subject = FeedProvider.Current.Events.Title(e),
            body = new { contentType = "text", content = FeedProvider.Current.Events.Body(e) },
            location = new { displayName = e.Location },
            isAllDay = false,
            start = new { dateTime = GraphDateTime(startAt), timeZone = FeedClock.GraphZoneId },
            end = new { dateTime = GraphDateTime(endAt), timeZone = FeedClock.GraphZoneId },
            isReminderOn = remind,
            reminderMinutesBeforeStart = remind ? ReminderMinutes.Value : 0,
            showAs = ShowAs,
        };
    }

    /// <summary>
    /// Updates the heartbeat event, or creates it (tagged as a heartbeat) when there is
    /// none or it is gone. Returns its id.
    /// </summary>
    public async Task<string> UpsertHeartbeatAsync(
        string existingId, string subject, string body, DateTime start, DateTime end, CancellationToken ct = default)
    {
        var payload = new
        {
            subject,
            body = new { contentType = "text", content = body },
            isAllDay = false,
            start = new { dateTime = GraphDateTime(start), timeZone = FeedClock.GraphZoneId },
            end = new { dateTime = GraphDateTime(end), timeZone = FeedClock.GraphZoneId },
            isReminderOn = true,
            reminderMinutesBeforeStart = 0,
            showAs = "free",
        };

        if (!string.IsNullOrEmpty(existingId))
        {
            var patch = await _http.PatchAsync(
                "me/calendars/" + CalId + "/events/" + Uri.EscapeDataString(existingId), Json(payload), ct);
            if (patch.IsSuccessStatusCode)
                return existingId;
            // A 404 means the stored heartbeat was deleted, so the code falls through and creates
            // a new one; any other failure throws.
            if (patch.StatusCode != System.Net.HttpStatusCode.NotFound)
                throw new HttpRequestException($"Heartbeat update failed: {(int)patch.StatusCode} {patch.StatusCode}");
        }

        var withExtension = ToDictionary(payload);
        withExtension["extensions"] = new object[]
        {
            new Dictionary<string, object>
            {
                ["@odata.type"] = "microsoft.graph.openTypeExtension",
                ["extensionName"] = ExtensionName,
                [HeartbeatProperty] = "true",
                [ProductProperty] = Product.Current.Name,
            },
        };
        var resp = await _http.PostAsync("me/calendars/" + CalId + "/events", Json(withExtension), ct);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"Heartbeat create failed: {(int)resp.StatusCode} {resp.StatusCode}");
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        return doc.RootElement.GetProperty("id").GetString();
    }

    public async Task DeleteHeartbeatAsync(string id, CancellationToken ct = default)
    {
        await DeleteAsync(id, ct);
    }

    /// <summary>
    /// Updates the alert event, or creates it (tagged as an alert) when there is none
    /// or it is gone. Returns its id.
    /// </summary>
    public async Task<string> UpsertAlertAsync(
        string existingId, string subject, string body, DateTime start, DateTime end, CancellationToken ct = default)
    {
        var payload = new
        {
            subject,
            body = new { contentType = "text", content = body },
            isAllDay = false,
            start = new { dateTime = GraphDateTime(start), timeZone = FeedClock.GraphZoneId },
            end = new { dateTime = GraphDateTime(end), timeZone = FeedClock.GraphZoneId },
            isReminderOn = true,
            reminderMinutesBeforeStart = 0,
            showAs = "free",
        };

        if (!string.IsNullOrEmpty(existingId))
        {
            var patch = await _http.PatchAsync(
                "me/calendars/" + CalId + "/events/" + Uri.EscapeDataString(existingId), Json(payload), ct);
            if (patch.IsSuccessStatusCode)
                return existingId;
            // A 404 means the stored alert was deleted, so the code falls through and creates a
            // new one; any other failure throws.
            if (patch.StatusCode != System.Net.HttpStatusCode.NotFound)
                throw new HttpRequestException($"Alert update failed: {(int)patch.StatusCode} {patch.StatusCode}");
        }

        var withExtension = ToDictionary(payload);
        withExtension["extensions"] = new object[]
        {
            new Dictionary<string, object>
            {
                ["@odata.type"] = "microsoft.graph.openTypeExtension",
                ["extensionName"] = ExtensionName,
                [AlertProperty] = "true",
                [ProductProperty] = Product.Current.Name,
            },
        };
        var resp = await _http.PostAsync("me/calendars/" + CalId + "/events", Json(withExtension), ct);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"Alert create failed: {(int)resp.StatusCode} {resp.StatusCode}");
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        return doc.RootElement.GetProperty("id").GetString();
    }

    public async Task DeleteAlertAsync(string id, CancellationToken ct = default)
    {
        await DeleteAsync(id, ct);
    }

    private static StringContent Json(object o) =>
        new(JsonSerializer.Serialize(o), Encoding.UTF8, "application/json");

    public void Dispose()
    {
        _http.Dispose();
    }
}
