using System.Net.Http.Headers;
using System.Text.Json;

namespace BelsaLor;

/// <summary>
/// The state of your subscription, as known by the most recent check with the activation
/// service. <see cref="StatusReport.SubscriptionHeadline"/> turns it into a headline, so the
/// settings page, the tray and the health report can never disagree about what has happened.
/// </summary>
/// <param name="State">What the activation service reported at the last successful check, or
/// what this PC is being told now.</param>
/// <param name="LicenseKey">The key that is activated on this PC, if any.</param>
/// <param name="LastGoodUtc">When the activation service last answered a check for this key.</param>
/// <param name="Detail">Sentence for the settings page.</param>
public sealed record SubscriptionStatus(
    SubscriptionState State,
    string LicenseKey,
    DateTimeOffset? LastGoodUtc,
    string Detail)
{
    /// <summary>Whether what this record says is allowed to keep sync running.</summary>
    public bool AllowsSync => State is
        SubscriptionState.Active or
        SubscriptionState.Trial or
        SubscriptionState.ServerUnreachableInGrace;

    /// <summary>The status screen's headline for this state, when it has one of its own.
    /// <see langword="null"/> when it has none, which is where
    /// <see cref="StatusReport.SubscriptionHeadline"/> falls back to wording by state.</summary>
    public string? Headline { get; init; }
}

/// <summary>
/// What happened when a key was sent in. Surfaces directly in Settings, so <paramref
/// name="Message"/> is written for the person doing it, not for the log.
/// </summary>
/// <param name="Result">Whether the key is now in use on this PC.</param>
/// <param name="Message">Sentence to show the user, already worded appropriately for the
/// outcome.</param>
public sealed record ActivateOutcome(ActivateResult Result, string Message);

/// <summary>
/// What the license server has on this PC: the key and the install it registered, with the
/// last status it reported and when it was last checked and last confirmed active.
/// </summary>
public sealed record SubscriptionRecord(string LicenseKey, string InstanceId, string? InstanceName,
                                        string LastKnownStatus,
                                        DateTimeOffset? LastCheckedUtc, DateTimeOffset? LastGoodUtc);

/// <summary>
/// The paid subscription: activating and deactivating this PC against the license server,
/// re-validating it on a schedule, and deciding from the stored record what it allows.
/// Whether that is enough to sync is decided together with the trial by
/// <see cref="Entitlement.Combine"/>.
/// </summary>
public static class Subscription
{
    /// <summary>How often an active subscription is re-validated.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);

    /// <summary>How often a lapsed subscription is re-validated until it has been lapsed for
    /// longer than <see cref="LapsedTaperAfter"/>.</summary>
    public static readonly TimeSpan LapsedCheckInterval = TimeSpan.FromMinutes(15);

    /// <summary>How often a subscription that has been lapsed for longer than
    /// <see cref="LapsedTaperAfter"/> is re-validated.</summary>
    public static readonly TimeSpan LongLapsedCheckInterval = TimeSpan.FromHours(1);

    /// <summary>
    /// How long a lapsed subscription is re-checked at <see cref="LapsedCheckInterval"/> before
    /// the pace drops to <see cref="LongLapsedCheckInterval"/>. See <see cref="CheckIntervalFor"/>.
    /// </summary>
    public static readonly TimeSpan LapsedTaperAfter = TimeSpan.FromDays(7);

    /// <summary>The pace to use for the state given - <see cref="CheckInterval"/> while the
    /// subscription is active, otherwise <see cref="LapsedCheckInterval"/> or, once it has been
    /// lapsed for longer than <see cref="LapsedTaperAfter"/>, <see cref="LongLapsedCheckInterval"/>.
    /// The caller supplies how long it has been lapsed, when that is known.</summary>
    public static TimeSpan CheckIntervalFor(string? lastKnownStatus, TimeSpan? lapsedFor = null)
    {
        // Any status other than "active", including null, counts as lapsed. When lapsedFor is null
        // or at most seven days, the 15-minute pace is used, so a record that was never confirmed
        // active keeps being checked quickly.
        if (!string.Equals(lastKnownStatus, "active", StringComparison.OrdinalIgnoreCase))
            return lapsedFor is { } lapsed && lapsed > LapsedTaperAfter ? LongLapsedCheckInterval : LapsedCheckInterval;

        return CheckInterval;
    }

    /// <summary>
    /// How long an active subscription keeps syncing without a fresh confirmation from the
    /// license server before it is treated as expired.
    /// </summary>
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(14);

    /// <summary>
    /// All three calls (activate, deactivate, validate) are posted to this base with "/activate",
    /// "/deactivate" or "/validate" appended.
    /// </summary>
    private const string ApiBase = "https://api.licensing.example/v1/licenses";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    /// <summary>
    /// The instance name reported to the license server: the machine followed by the product.
    /// </summary>
    public static string SeatName(string machineName, string productName) => $"{machineName} ({productName})";

    /// <summary>The best answer this install can give on its own: the trial judged by
    /// <see cref="Trial"/> combined with the paid subscription - see
    /// <see cref="Entitlement.Combine"/>.</summary>
    public static SubscriptionStatus Current() => Entitlement.Combine(Trial.Current(), Paid());

    /// <summary>The paid subscription on its own.</summary>
    public static SubscriptionStatus Paid() => Evaluate(Load(), DateTimeOffset.UtcNow);

    /// <summary>
    /// The decision Current() makes, from a stored record and a clock passed in.
    /// </summary>
    public static SubscriptionStatus Evaluate(SubscriptionRecord? record, DateTimeOffset now)
    {
        // A record without a key or an instance id cannot be validated or deactivated, so it
        // grants nothing.
        if (record == null || string.IsNullOrWhiteSpace(record.LicenseKey) || record.InstanceId is null)
            return new(SubscriptionState.NotActivated, null, null,
                $"{Product.Current.Name} has not been activated on this PC yet, so it is not syncing.");

        // The last thing the service said stands until it says something else. A status it
        // does not recognise grants nothing.
        if (!string.Equals(record.LastKnownStatus, "active", StringComparison.OrdinalIgnoreCase))
            return new(SubscriptionState.Expired, record.LicenseKey, record.LastGoodUtc,
                $"The {Product.Current.Name} subscription has ended. Your {FeedProvider.Current.EventNounPlural} are still in your calendar, "
                + $"but they are no longer being updated.");

        // A missing LastCheckedUtc is treated as checked just now. A check time in the future is
        // pushed to MinValue, so a clock set back cannot stretch the daily window, and the record
        // falls through to the grace test.
        DateTimeOffset lastChecked = record.LastCheckedUtc is { } c ? (c <= now ? c : DateTimeOffset.MinValue) : now;
        // Within a day of the last check the stored "active" is trusted as it stands. For example,
        // a check 20 hours ago gives Active with no message.
        if (now - lastChecked <= CheckInterval)
            return new(SubscriptionState.Active, record.LicenseKey, record.LastGoodUtc, "");

        // Grace runs from the last confirmed-active time. When that is missing or in the future it
        // falls back to lastChecked, which may be MinValue.
        DateTimeOffset lastAlive = record.LastGoodUtc is { } g && g <= now ? g : lastChecked;
        // With lastAlive at MinValue, subtracting from now gives a very large span and never
        // overflows, so it lands in Expired.
        TimeSpan dark = now - lastAlive;
        if (dark <= OfflineGrace)
        {
            // Whole days left, rounded down. For example, 3.5 days dark leaves 10.5 days, shown as
            // 10. Exactly 14 days dark shows 0 while still in grace.
            int graceLeft = (int)Math.Floor((OfflineGrace - dark).TotalDays);
            return new(SubscriptionState.ServerUnreachableInGrace, record.LicenseKey, record.LastGoodUtc,
                $"{Product.Current.Name} could not reach the license server to confirm your subscription, so it is " +
                $"running on the last confirmation from {lastAlive:yyyy-MM-dd}. It will keep syncing " +
                $"for about {Math.Max(graceLeft, 0)} more day(s) without a fresh check.");
        }

        // Past 14 days without confirmation, sync stops even though the last status said "active".
        return new(SubscriptionState.Expired, record.LicenseKey, record.LastGoodUtc,
            $"{Product.Current.Name} has not been able to confirm your subscription in over two weeks, so it has stopped syncing. " +
            "Check your internet connection, or that the subscription is still active.");
    }

    /// <summary>
    /// Activates the key on this PC and saves the record the license server returns. Tells a
    /// rejected key apart from one that has reached its device limit and from a server that
    /// could not be reached or read.
    /// </summary>
    public static async Task<ActivateOutcome> ActivateAsync(string licenseKey, CancellationToken ct = default)
    {
        // A null key is treated as empty, and surrounding whitespace is dropped so a pasted key
        // still matches.
        licenseKey = (licenseKey ?? "").Trim();
        if (licenseKey.Length == 0)
            return new(ActivateResult.InvalidKey, "Enter a license key.");

        // The same name is sent to the server and saved in the record.
        string instanceName = SeatName(Environment.MachineName, Product.Current.Name);
        var form = new Dictionary<string, string>
        {
            ["license_key"] = licenseKey,
            ["instance_name"] = instanceName,
        };

        string body;
        try
        {
            using var http = NewClient();
            // The HTTP status code is not checked. Error replies are judged from their JSON body
            // below.
            using var resp = await http.PostAsync($"{ApiBase}/activate", new FormUrlEncodedContent(form), ct);
            body = await resp.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Logger.Log("License activation failed: could not reach the license server.");
            return new(ActivateResult.NetworkError, "Could not reach the license server - check your internet connection and try again.");
        }

        // Anything we cannot read is treated as the service being the problem rather than the key.
        JsonDocument doc;
        // An empty or HTML body (for example from a proxy) ends up here and is reported as a
        // server problem.
        try { doc = JsonDocument.Parse(body); }
        catch
        {
            Logger.Log("License activation failed: the license server's response could not be read.");
            return new(ActivateResult.NetworkError, $"The license server sent back something {Product.Current.Name} could not read.");
        }

        using (doc)
        {
            var root = doc.RootElement;

            // An error response from the server is reported as a server problem, not as a
            // rejected key.
            if (root.ValueKind != JsonValueKind.Object || root.TryGetProperty("errors", out _))
            {
                Logger.Log("License activation failed: the license server could not process the request (rate limit or server error).");
                return new(ActivateResult.NetworkError, "The license server could not process the request right now - wait a minute and try again.");
            }

            // Only a JSON true counts as activated. A missing property, or "true" given as a
            // string, is treated as a refusal.
            if (!(root.TryGetProperty("activated", out var ok) && ok.ValueKind == JsonValueKind.True))
            {
                var reason = root.TryGetProperty("error", out var e) ? e.GetString() ?? "" : "";
                // The device-limit case is recognised only by this phrase in the server's error
                // text.
                if (reason.Contains("activation limit", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Log("License activation failed: this key's device limit has been reached.");
                    return new(ActivateResult.LimitReached,
                        "This license has reached its device limit. Deactivate it on another PC first "
                        + "(Settings there, Starting up, Deactivate), or ask for the limit to be raised.");
                }

                // The server's own reason is shown to the user when it gives one.
                Logger.Log("License activation failed: " + (reason.Length > 0 ? reason : "the key was not accepted") + ".");
                return new(ActivateResult.InvalidKey, reason.Length > 0 ? reason : "That license key was not accepted.");
            }

            string? instanceId = null;
            if (root.TryGetProperty("instance", out var inst) && inst.ValueKind == JsonValueKind.Object
                && inst.TryGetProperty("id", out var idEl))
                instanceId = idEl.GetString();

            // "active" unless the service says otherwise.
            string status = "active";
            // When the key's status is absent or null, the assumed "active" stays.
            if (root.TryGetProperty("license_key", out var lk) && lk.ValueKind == JsonValueKind.Object
                && lk.TryGetProperty("status", out var stEl) && stEl.GetString() is { } s)
                status = s;

            // This check comes after the activated test, so it only fires for a reply that claims
            // success.
            if (instanceId is null)
            {
                // A reply with no instance is not a success in any useful sense - there is no id
                // to deactivate later and nothing to re-check.
                Logger.Log("License activation failed: the license server accepted the key but returned no activation id.");
                return new(ActivateResult.NetworkError,
                    $"The license server accepted the key but did not return an activation id.");
            }

            // LastGoodUtc is only set when the service reports the key as active.
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Activating counts as a check at this moment, so the record is not re-validated for
            // another day.
            Save(new(licenseKey, instanceId, instanceName, status, now,
                string.Equals(status, "active", StringComparison.OrdinalIgnoreCase) ? now : null));
            Logger.Log($"License activated on this PC ({instanceName}).");
            return new(ActivateResult.Activated, null);
        }
    }

    /// <summary>
    /// Releases the seat so the key can move PCs. Always wipes the local record, even when the
    /// server cannot be reached.
    /// </summary>
    public static async Task DeactivateAsync(CancellationToken ct = default)
    {
        var record = Load();
        // Without an instance id there is nothing to release on the server, so only the local file
        // goes.
        if (record is null || record.InstanceId is null) { Clear(); return; }

        var form = new Dictionary<string, string>
        {
            ["license_key"] = record.LicenseKey,
            ["instance_id"] = record.InstanceId,
        };
        try
        {
            using var http = NewClient();
            using var resp = await http.PostAsync($"{ApiBase}/deactivate", new FormUrlEncodedContent(form), ct);
            // The reply is not checked - the local record is cleared either way.
        }
        catch { /* couldn't reach the server; the local clear below still stops the syncing */ }

        // This runs after any outcome of the post, including cancellation, so the seat can be left
        // taken on the server while the PC stops syncing.
        Clear();
        Logger.Log($"License deactivated on this PC - {Product.Current.Name} will not sync again until a key is entered.");
    }

    /// <summary>
    /// Re-validates the stored activation with the license server once the interval for its
    /// last known status (see <see cref="CheckIntervalFor"/>) has passed. A server that cannot
    /// be reached or read leaves the record as it was.
    /// </summary>
    public static async Task RefreshIfDueAsync(CancellationToken ct = default)
    {
        var record = Load();
        if (record is null || record.InstanceId is null) return;

        DateTimeOffset now = DateTimeOffset.UtcNow;
        // A check time in the future is ignored, so that record is checked now rather than waiting
        // out a skewed clock.
        DateTimeOffset? last = record.LastCheckedUtc is { } p && p <= now ? p : null;
        // Lapse is measured from the last active confirmation. A record never confirmed active has
        // null and keeps the 15-minute pace.
        TimeSpan? lapsedFor = record.LastGoodUtc is { } g && g <= now ? now - g : null;
        // With no usable last check, the validation always proceeds.
        if (last is { } check && (now - check) < CheckIntervalFor(record.LastKnownStatus, lapsedFor))
            return;

        var form = new Dictionary<string, string>
        {
            ["license_key"] = record.LicenseKey,
            ["instance_id"] = record.InstanceId,
        };

        string body;
        try
        {
            using var http = NewClient();
            // On a network failure or timeout the record is left as it was, so Evaluate's grace
            // period keeps counting from the last confirmation.
            using var resp = await http.PostAsync($"{ApiBase}/validate", new FormUrlEncodedContent(form), ct);
            body = await resp.Content.ReadAsStringAsync(ct);
        }
        catch
        {
            return;
        }

        // "valid" decides the outcome; the key's status, when given, is what gets recorded.
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Replies without "valid", such as rate-limit or error bodies, change nothing.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("valid", out var valid))
                return;

            bool isValid = valid.ValueKind == JsonValueKind.True;
            string? status = null;
            if (root.TryGetProperty("license_key", out var lk) && lk.ValueKind == JsonValueKind.Object
                && lk.TryGetProperty("status", out var st))
                status = st.GetString();

            // Not valid and no key status at all: the activation is gone, so is the local record.
            if (!isValid && status is null) { Clear(); return; }

            // The server's key status wins over "valid". When it is absent, "valid" maps to
            // "active" or "expired".
            string recorded = status ?? (isValid ? "active" : "expired");
            // LastGoodUtc moves forward only on an "active" status, so a lapsed key keeps its old
            // date and the lapse taper can grow.
            Save(record with
            {
                LastKnownStatus = recorded,
                LastCheckedUtc = now,
                LastGoodUtc = string.Equals(recorded, "active", StringComparison.OrdinalIgnoreCase)
                    ? now : record.LastGoodUtc,
            });
        }
        catch { }   // unreadable reply changes nothing - state is still whatever the last good check said
    }

    /// <summary>What answers in the license server's place, set only by a test's own call; null
    /// (always, in the program) is the real server.</summary>
    internal static HttpMessageHandler? Server { get; set; }

    private static HttpClient NewClient()
    {
        // The 15-second connect timeout sits inside the 20-second overall timeout. Hitting the
        // overall timeout surfaces as TaskCanceledException.
        var handler = Server ?? new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(15) };
        return new(handler, disposeHandler: Server is null)
        {
            Timeout = TimeSpan.FromSeconds(20),
            DefaultRequestHeaders = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } },
        };
    }

    // DPAPI protection, through the copy shared in CredentialProtection.
    internal static byte[] Protect(byte[] plain) => CredentialProtection.Protect(plain);
    internal static byte[] Unprotect(byte[] enc) => CredentialProtection.Unprotect(enc);

    internal static SubscriptionRecord? Load()
    {
        try
        {
            if (!File.Exists(AppPaths.Subscription)) return null;
            // The file is DPAPI-encrypted, so it reads only under the account that wrote it.
            return JsonSerializer.Deserialize<SubscriptionRecord>(Unprotect(File.ReadAllBytes(AppPaths.Subscription)), JsonOptions);
        }
        catch { return null; }   // unreadable/corrupt == no record -> NotActivated (fails safe)
    }

    private static void Save(SubscriptionRecord record)
    {
        // The file is written whole and then restricted to its owner, so a half-written record is
        // never read back.
        AtomicFile.Write(AppPaths.Subscription, Protect(JsonSerializer.SerializeToUtf8Bytes(record, JsonOptions)));
        CredentialProtection.RestrictToOwner(AppPaths.Subscription);
    }

    /// <summary>Deletes the stored subscription record.</summary>
    public static void Clear()
    {
        // A failed delete is ignored. Load would still find the file afterwards.
        try { if (File.Exists(AppPaths.Subscription)) File.Delete(AppPaths.Subscription); } catch { }
    }
}
