namespace BelsaLor;

/// <summary>
/// Emails you a plain list of what changed in the source feed, so the change is in front of you without
/// anyone having to open a console.
///
/// It is opt in. It sends from your own Outlook or Google account to that same account, and only once that
/// account has given permission to send mail.
///
/// The mail carries schedule changes and nothing else. No password, no token, no link that signs
/// anyone in.
/// </summary>
public static class ChangeEmail
{
    /// <summary>
    /// The setting that turns change emails on; only "1" counts as on.
    /// </summary>
    public const string Key = "EmailChanges";

    /// <summary>Why sending last stopped, as "Provider: reason".</summary>
    public const string ErrorKey = "EmailError";

    /// <summary>The box that asks for an email when a new version is available.</summary>
    public const string UpdatesKey = "EmailUpdates";

    /// <summary>The label the dashboard shows that box under.</summary>
    public const string UpdatesLabel = "New version available";

    /// <summary>
    /// Settings written before each provider kept its own grant held one shared address, and which provider it served.
    /// </summary>
    public const string LegacyFromKey = "EmailFrom";

    /// <summary>
    /// Paired with LegacyFromKey: the shared address that older settings kept for both providers.
    /// </summary>
    public const string LegacyToKey = "EmailTo";

    /// <summary>The one setting that decides which kinds of alert are kept quiet.</summary>
    public const string QuietKey = "QuietApplies";

    public const string QuietBoth = "Pop-ups and email";

    public const string QuietPopups = "Pop-ups only";

    public const string QuietEmail = "Email only";

    // internal so the unit tests can replace the real send.
    internal static Func<string, string, string, string, Task<MailSend>>? SenderOverride;

    /// <summary>
    /// Reads the site's direct switch before the mail route is decided.
    /// <see cref="AppUpdate.GmailSendAvailable"/> comes from the cached manifest, so a long-running
    /// dashboard would otherwise keep the old answer forever after the site flag becomes live.
    /// internal so tests can set the route without making a network request.
    /// </summary>
    internal static Func<CancellationToken, Task>? RouteRefreshOverride;

    public static readonly string[] Providers = new[] { "outlook", "google" };

    /// <summary>The words in the menu.</summary>
    public static readonly string[] QuietChoices = new[] { QuietBoth, QuietPopups, QuietEmail };

    public static bool UpdatesTicked(Dictionary<string, string> cfg) =>
        SettingsSchema.Effective(cfg, UpdatesKey) == "1";

    /// <summary>
    /// Each provider remembers its own approval, so granting one never rewrites what the other had been granted.
    /// </summary>
    public static string GrantKey(string provider) =>
        provider == "google" ? "EmailGoogle" : "EmailOutlook";

    /// <summary>True unless the quiet setting applies to email only.</summary>
    public static bool QuietHoldsPopups(Dictionary<string, string> cfg) =>
        SettingsSchema.Effective(cfg, QuietKey) != QuietEmail;

    /// <summary>True unless the quiet setting applies to pop-ups only.</summary>
    public static bool QuietHoldsEmail(Dictionary<string, string> cfg) =>
        SettingsSchema.Effective(cfg, QuietKey) != QuietPopups;

    /// <summary>"google" or "outlook" to the name shown to the user.</summary>
    public static string ProviderName(string provider) =>
        provider == "google" ? "Google" : "Outlook";

    public static bool Ticked(Dictionary<string, string> cfg) =>
        SettingsSchema.Effective(cfg, Key) == "1";

    public static bool CalendarOn(Dictionary<string, string> cfg, string provider) =>
        SettingsSchema.Effective(
            cfg,
            provider == "google" ? "SyncGoogle" : "SyncOutlook") == "1";

    /// <summary>Empty means that provider has not been granted permission to send mail.</summary>
    public static string Granted(Dictionary<string, string> cfg, string provider)
    {
        // A missing grant reads as empty, never null, so callers can test Length.
        var own = cfg.GetValueOrDefault(GrantKey(provider), "");
        // Settings written before per-provider grants kept one shared address and who it served.  Only that Outlook record is still trusted.
        if (own.Length == 0 && provider == "outlook" &&
            cfg.GetValueOrDefault(LegacyFromKey, "") == "outlook")
            own = cfg.GetValueOrDefault(LegacyToKey, "");
        return own;
    }

    /// <summary>
    /// Outlook is always open; Google only once the site's switch, read into
    /// AppUpdate.GmailSendAvailable, says Gmail sending is live.
    /// </summary>
    public static bool RouteOpen(string provider) =>
        provider != "google" || AppUpdate.GmailSendAvailable;

    /// <summary>
    /// All four must hold: email ticked, that provider's calendar synced, a grant recorded and its
    /// route open. A grant alone does not send.
    /// </summary>
    public static bool Sends(Dictionary<string, string> cfg, string provider) =>
        Ticked(cfg) && CalendarOn(cfg, provider) && Granted(cfg, provider).Length > 0 &&
        RouteOpen(provider);

    /// <summary>Who the mail is actually for, in provider order - empty means there is nothing to send or nothing has been set up.</summary>
    public static List<(string Provider, string Address)> Senders(Dictionary<string, string> cfg) =>
        Providers.Where(p => Sends(cfg, p)).Select(p => (p, Granted(cfg, p))).ToList();

    /// <summary>True when somewhere is both ticked and given an address.</summary>
    public static bool On(Dictionary<string, string> cfg) => Senders(cfg).Count > 0;

    /// <summary>
    /// One message however many changes there were: the subject states the count, the body is the list.
    /// </summary>
    public static (string Subject, string Body) Compose(IReadOnlyList<string> messages)
    {
        var pc = FeedProvider.Current.ChangeToastTitle;
        // A single change becomes the subject itself; two or more give the title and a count, e.g.
        // "(3 changes)".
        var subject = $"{Product.Current.Name}: {(messages.Count == 1 ? messages[0] : $"{pc} ({messages.Count} changes)")}";
        var lines = new List<string> { pc, "" };
        lines.AddRange(messages.Select(m => $"- {m}"));
        lines.Add("");
        lines.Add(Closing());
        // CRLF line endings are used for the mail body.
        return (subject, string.Join("\r\n", lines));
    }

    private static string Closing(string howToStop) =>
        FeedProvider.Current.Reword($"Sent by {Product.Current.Name} on your PC from your own account, because \"Email notifications\" is on. {howToStop}");

    private static string Closing() => Closing($"Turn it off in {Product.Current.Name}: Settings, Notifications.");

    public static (string Subject, string Body) ComposeUpdate(string version, string? notes)
    {
        var name = Product.Current.Name;
        var subject = $"{name} update available: version {version}";

        var lines = new List<string>
        {
            $"An update to {name} is available: version {version}.",
            "",
        };
        if (!string.IsNullOrWhiteSpace(notes)) { lines.Add(notes.Trim()); lines.Add(""); }

        lines.Add($"Open {name}, go to Settings, and press Update to install it, or download it here:");
        lines.Add(Product.Current.Site + "download");
        lines.Add("");

        lines.Add(Closing($"To stop just these and keep the change emails, untick \"{UpdatesLabel}\" under it in {name}: Settings, Notifications."));

        return (subject, string.Join("\r\n", lines));
    }

    public static string StopReason(MailSend outcome) => outcome switch
    {
        MailSend.NoMailbox => "the account has no mailbox this app can send from.",
        _ => "the account no longer allows this app to send mail - tick the box again to give permission.",
    };

    public static async Task<MailSend> SendAsync(string provider, string to, string subject,
        string body, CancellationToken ct = default)
    {
        // An empty address is treated like a refused send, so the caller revokes rather than
        // retrying.
        if (to.Length == 0) return MailSend.Revoked;
        // A test sender replaces the real send and is handed no cancellation token.
        if (SenderOverride is { } send) return await send(provider, to, subject, body);

        return provider switch
        {
            "outlook" => await GraphSync.SendToSelfAsync(
                AppConfig.ClientId, to, subject, body, ct),
            "google" => await GoogleSync.SendToSelfAsync(to, subject, body, ct),
            _ => MailSend.Revoked,
        };
    }

    /// <summary>
    /// Asks the site again whether Google sending is open, but only when Google is switched on and the cached answer is still no.
    /// </summary>
    public static async Task RefreshRouteAsync(Dictionary<string, string> cfg, CancellationToken ct = default)
    {
        // Only asks the site again while Google is synced and the cached answer is still no; a
        // failure is logged and the route stays closed.
        if (!CalendarOn(cfg, "google") || RouteOpen("google")) return;
        try
        {
            if (RouteRefreshOverride is { } refresh)
            {
                await refresh(ct);
                return;
            }
            if (AppUpdate.IsConfigured) await AppUpdate.CheckNowAsync(ct);
        }
        catch (Exception ex)
        {
            Logger.Log("Email: could not read the site's Google switch - " + ex.Message);
        }
    }

    /// <summary>
    /// Google needs a stored sign-in and Outlook a cached MSAL account before any permission
    /// prompt, so asking never starts a fresh sign-in.
    /// </summary>
    private static async Task<bool> CanAskAsync(Dictionary<string, string> cfg, string provider) =>
        CalendarOn(cfg, provider) && RouteOpen(provider) &&
        (provider == "google"
            ? GoogleSync.HasStoredSignIn()
            : await GraphSync.CachedAccountAsync(AppConfig.ClientId) is not null);

    /// <summary>
    /// Google's grant is checked live with the provider, because a recorded address can outlast a
    /// permission withdrawn there. Outlook's recorded address is taken as it stands.
    /// </summary>
    private static async Task<bool> StillGrantedAsync(Dictionary<string, string> cfg, string provider, CancellationToken ct) =>
        Granted(cfg, provider).Length > 0 &&
        (provider != "google" || await GoogleSync.HasMailGrantAsync(ct));

    /// <summary>The granted address, or null when the provider did not give permission.</summary>
    private static async Task<string?> AskAsync(string provider, CancellationToken ct)
    {
        try
        {
            var address = provider == "outlook"
                ? await GraphSync.GrantMailAsync(AppConfig.ClientId, ct)
                : await GoogleSync.GrantMailAsync(ct);
            return string.IsNullOrWhiteSpace(address) ? null : address;
        }
        catch (Exception ex)
        {
            Logger.Log($"Email: {ProviderName(provider)} did not give permission to send mail - {ex.Message}");
            return null;
        }
    }

    /// <summary>Switch it on: first ask each provider that could send for permission, and only then save.</summary>
    public static async Task<(bool Ok, string Message)> TurnOnAsync(Dictionary<string, string> cfg, CancellationToken ct = default)
    {
        // The route is refreshed first, so a Google switch turned on at the site since the
        // manifest was cached is honoured here.
        await RefreshRouteAsync(cfg, ct);

        // One grant per provider that could send, not whichever asks first saving over the others. A provider that refuses is simply not
        // granted, so it is not sent to.
        var granted = new Dictionary<string, string>();
        var refused = new List<string>();
        var fresh = new List<string>();
        foreach (var p in Providers)
        {
            // Providers that cannot be asked are skipped silently; only an actual refusal is
            // reported.
            if (!await CanAskAsync(cfg, p)) continue;

            if (await StillGrantedAsync(cfg, p, ct)) { granted[p] = Granted(cfg, p); continue; }

            var address = await AskAsync(p, ct);
            if (address is null) { refused.Add(ProviderName(p)); continue; }
            granted[p] = address;
            fresh.Add(p);
        }

        if (granted.Count == 0)
        {
            if (refused.Count > 0)
                return (false, $"{string.Join(" and ", refused)} did not give permission to send mail, so email stays off.");
            // With nothing granted or refused, the message is chosen to name the step the user is
            // missing.
            if (CalendarOn(cfg, "google") && !RouteOpen("google"))
                return (false, "Google email is waiting for Google's approval of this app. Until then email works from Outlook - switch Outlook on and sign in first.");
            return (false, AppUpdate.GmailSendAvailable
                ? "Email works from the calendars you sync to - switch Outlook or Google on and sign in first."
                : "Email works from the calendar you sync to - switch Outlook on and sign in first.");
        }

        // Nothing is saved until every provider has answered. Old shared-address keys and any
        // earlier error are cleared in the same write.
        var saved = AppSettings.Update(d =>
        {
            d[Key] = "1";
            foreach (var (p, address) in granted) d[GrantKey(p)] = address;
            d.Remove(LegacyFromKey);
            d.Remove(LegacyToKey);
            d.Remove(ErrorKey);
        });
        if (!saved)
            return (false, "NOT saved - settings.json could not be written; the reason is in the log.");

        // Only newly granted providers lose their baseline; those already granted keep theirs, so
        // their next change is not re-sent.
        foreach (var p in fresh) ForgetBaseline(p);

        var description = string.Join(" and ", granted.Select(g => g.Value));
        Logger.Log($"Email on: schedule changes are sent from {description}, a copy kept in Sent.");
        var refusedNote = refused.Count > 0 ? " " + string.Join(" and ", refused) + " did not give permission." : "";
        return (true, $"Email on - changes are sent from {description}.{refusedNote}");
    }

    /// <summary>
    /// A calendar switched on while email is already on: ask that provider for permission to send.
    /// Null when nothing should happen - mail is not on, or that provider can already send - so "nothing" can never be read as "refused".
    /// </summary>
    public static async Task<(bool Ok, string Message)?> CalendarCameOnAsync(string provider, CancellationToken ct = default)
    {
        var cfg = AppSettings.Load();
        if (!Ticked(cfg)) return null;
        if (provider == "google") await RefreshRouteAsync(cfg, ct);
        // Returns null instead of asking when the provider cannot ask yet or can already send.
        if (!await CanAskAsync(cfg, provider) || await StillGrantedAsync(cfg, provider, ct)) return null;

        var granted = await AskAsync(provider, ct);
        if (granted is null)
            return (false, $"{ProviderName(provider)} did not give permission to send mail - untick and tick Email notifications to ask again.");

        var saved = AppSettings.Update(d =>
        {
            d[GrantKey(provider)] = granted;
            // Only an error left by this provider is cleared; an error from the other provider
            // stays visible.
            if (d.GetValueOrDefault(ErrorKey, "").StartsWith(ProviderName(provider) + ":"))
                d.Remove(ErrorKey);
        });
        if (!saved)
            return (false, "NOT saved - settings.json could not be written; the reason is in the log.");

        ForgetBaseline(provider);
        Logger.Log($"Email on: schedule changes are also sent from {granted}, a copy kept in Sent.");
        return (true, $"Email on - changes are also sent from {granted}.");
    }

    /// <summary>Switch it off. No permission involved: turning something off never needs asking first.</summary>
    public static bool TurnOff()
    {
        var w = AppSettings.Update(d => { d[Key] = "0"; d.Remove(ErrorKey); });
        if (w) Logger.Log("Email off.");
        return w;
    }

    /// <summary>Called when a provider refuses one send: take THAT provider's grant away without touching the other's, so turning email on again asks it for a fresh look.
    /// The line is only emptied when nobody is left to email - the other one's sends have to keep going.</summary>
    public static void Revoke(string provider, string reason) {
      AppSettings.Update(d => {
        // Outlook also loses the legacy shared address, otherwise Granted would keep reading it
        // back as a live grant.
        d.Remove(GrantKey(provider));
        if (provider == "outlook") {
          d.Remove(LegacyFromKey);
          d.Remove(LegacyToKey);
        }
        d[ErrorKey] = ProviderName(provider) + ": " + reason;
        // Email is switched off only once no provider has a grant; if one still does, it keeps
        // sending.
        if (Providers.All(p => Granted(d, p).Length == 0)) d[Key] = "0";
      });
      Logger.Log($"Email from {ProviderName(provider)} stopped: {reason}");
    }

    /// <summary>Sends a test message, made up like a real one, from every account that would send a change.</summary>
    public static async Task<(bool Ok, string Message)> SendTestAsync(Dictionary<string, string> cfg, CancellationToken ct = default)
    {
        var sample = FeedProvider.Current is VelranexPlusProvider
            ? "Added trip: W1234 (Nov02 07:15)"
            : "Added: Team meeting (Nov02 09:00)";
        var body = Compose(new[]
        {
            "This is a test email - nothing has changed. A real change looks like the line below.",
            sample,
        }).Body;

        var sent = new List<string>();
        var problems = new List<string>();
        // Only accounts that Sends accepts get the test, so an empty list yields "No test email
        // was sent." and a false result.
        foreach (var (p, to) in Senders(cfg))
        {
            var outcome = await SendAsync(p, to, $"{Product.Current.Name}: test email", body, ct);
            switch (outcome)
            {
                case MailSend.NoMailbox:
                case MailSend.Revoked:
                    // A refusal during the test revokes the grant just as a real send would.
                    Revoke(p, StopReason(outcome));
                    problems.Add(outcome == MailSend.NoMailbox
                        ? $"{ProviderName(p)} has no mailbox"
                        : $"{ProviderName(p)} refused it");
                    break;
                case MailSend.Transient:
                    Logger.Log($"Email: test from {ProviderName(p)} could not reach the mail service.");
                    problems.Add($"{ProviderName(p)} could not be reached");
                    break;
                default:
                    Logger.Log($"Email: test sent to {to}.");
                    sent.Add(to);
                    break;
            }
        }

        var message = sent.Count > 0
            ? $"Test email sent to {string.Join(" and ", sent)} - it should arrive in a minute, with a copy in Sent."
            : "No test email was sent.";
        if (problems.Count > 0) message += $" {string.Join("; ", problems)}.";
        // Success needs at least one send and no problems; a partial success still reports false.
        return (problems.Count == 0 && sent.Count > 0, message);
    }

    /// <summary>Forgets what was last emailed for that provider, so the next change is judged afresh.</summary>
    public static void ForgetBaseline(string provider)
    {
        // The emailed-for file and its ".model" companion are both removed. Failures are swallowed
        // so turning email on is never blocked.
        var paths = new[] { AppPaths.FeedEmailedFor(provider), AppPaths.FeedEmailedFor(provider) + ".model" };
        foreach (var path in paths)
        {
            try
            {
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
            }
            catch
            {
            }
        }
    }
}
