using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BelsaLor;

/// <summary>
/// The locally stored state of a paid subscription activated on this machine.
/// </summary>
/// <param name="LicenseKey">the key, as the customer was given it</param>
/// <param name="InstanceId">the activation id Lemon Squeezy issued for this machine</param>
/// <param name="InstanceName">a label so the same key can be used on more than one machine</param>
/// <param name="LastKnownStatus">"active", and the other values Lemon Squeezy uses for a license</param>
/// <param name="LastCheckedUtc">when it was last checked with Lemon Squeezy</param>
/// <param name="LastGoodUtc">when it last checked out as active</param>
public sealed record SubscriptionRecord(
    string LicenseKey, string InstanceId, string InstanceName,
    string LastKnownStatus, DateTimeOffset? LastCheckedUtc, DateTimeOffset? LastGoodUtc);

/// <summary>
/// Checks the paid subscription. It is checked with Lemon Squeezy about once a day, and a temporary
/// failure to reach Lemon Squeezy is given a grace period rather than switching the sync off at once.
/// </summary>
public static class Subscription
{
    /// <summary>How often a stored decision is checked again.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);

    /// <summary>
    /// How long a machine that can no longer reach Lemon Squeezy keeps syncing on its last confirmation.
    /// A failed check can only mean the network or Lemon Squeezy rather than that the subscription ended,
    /// so it is allowed some time - 14 days.
    /// </summary>
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(14);

    private const string ApiBase = "https://api.lemonsqueezy.com/v1/licenses";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    public static SubscriptionStatus Current() => Entitlement.Combine(Trial.Current(), Paid());

    /// <summary>The paid subscription on its own, before the trial is taken into account.</summary>
    public static SubscriptionStatus Paid() => Evaluate(Load(), DateTimeOffset.UtcNow);

    /// <summary>
    /// Pure function of the record and the given time, so the licence rules can be tested with a
    /// fixed clock. The order is: no activation, then a non-active status, then a fresh check, then
    /// grace, then expired.
    /// </summary>
    public static SubscriptionStatus Evaluate(SubscriptionRecord? record, DateTimeOffset now)
    {
        // A record that was read but only partly filled in is treated as never activated, not as
        // expired.
        if (record is null || string.IsNullOrWhiteSpace(record.LicenseKey) || record.InstanceId is null)
        {
            return new SubscriptionStatus(SubscriptionState.Unstarted, null, null,
                $"{Product.Current.Name} has not been activated on this PC yet, so it is not syncing.");
        }

        // A key that is no longer active - cancelled, refunded, on hold - is treated as expired at once,
        // with no grace.
        if (!string.Equals(record.LastKnownStatus, "active", StringComparison.OrdinalIgnoreCase))
        {
            return new SubscriptionStatus(SubscriptionState.Expired, record.LicenseKey, record.LastGoodUtc,
                $"The {Product.Current.Name} subscription has ended. Your {FeedProvider.Current.EventNounPlural} are still in your calendar, " +
                $"but they are no longer being updated.");
        }

        // A stored check time later than now, as after a clock change, counts as never checked, so
        // the grace rules apply instead of a permanent Active. A record with no check time at all
        // counts as checked just now.
        var lastChecked = record.LastCheckedUtc is { } c ? (c <= now ? c : DateTimeOffset.MinValue) : now;
        // Exactly one day since the last check still counts as fresh, because the comparison is
        // inclusive.
        if (now - lastChecked <= CheckInterval)
        {
            return new SubscriptionStatus(SubscriptionState.Active, record.LicenseKey, record.LastGoodUtc, "");
        }

        // Grace is measured from the last active confirmation. When that is missing or in the
        // future, the last check time is used instead.
        var lastGood = record.LastGoodUtc is { } g && g <= now ? g : lastChecked;
        var overdue = now - lastGood;
        if (overdue <= OfflineGrace)
        {
            // Rounded down. With 13.6 days overdue, 0.4 days remain and the message says 0;
            // exactly at 14 days overdue it also says 0.
            var daysLeft = (int)Math.Floor((OfflineGrace - overdue).TotalDays);
            return new SubscriptionStatus(SubscriptionState.ServerUnreachableInGrace, record.LicenseKey, record.LastGoodUtc,
                $"{Product.Current.Name} could not reach Lemon Squeezy to confirm your subscription, so it is " +
                $"running on the last confirmation from {lastGood:yyyy-MM-dd}. It will keep syncing " +
                $"for about {Math.Max(daysLeft, 0)} more day(s) without a fresh check.");
        }

        return new SubscriptionStatus(SubscriptionState.Expired, record.LicenseKey, record.LastGoodUtc,
            $"{Product.Current.Name} has not been able to confirm your subscription in over two weeks, " +
            $"so it has stopped syncing. Check your internet connection, or that the subscription is still active.");
    }

    /// <summary>
    /// Activates a license key against this machine and returns what happened. Anything other than
    /// <see cref="ActivateResult.Activated"/> leaves the stored state untouched, so a typo or a clash with
    /// the activation limit never costs an existing activation.
    /// </summary>
    public static async Task<ActivateOutcome> ActivateAsync(string licenseKey, CancellationToken ct = default)
    {
        // A null or all-space key becomes empty and is refused before any request is made.
        licenseKey = (licenseKey ?? "").Trim();
        if (licenseKey.Length == 0)
        {
            return new ActivateOutcome(ActivateResult.InvalidKey, "Enter a license key.");
        }

        var instanceName = Environment.MachineName;
        var form = new Dictionary<string, string> { ["license_key"] = licenseKey, ["instance_name"] = instanceName };
        string json;
        try
        {
            using var http = NewClient();
            using var resp = await http.PostAsync($"{ApiBase}/activate", new FormUrlEncodedContent(form), ct);
            json = await resp.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Logger.Log("License activation failed: could not reach Lemon Squeezy.");
            return new ActivateOutcome(ActivateResult.NetworkError,
                "Could not reach Lemon Squeezy - check your internet connection and try again.");
        }

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(json);
        }
        catch
        {
            Logger.Log("License activation failed: Lemon Squeezy's response could not be read.");
            return new ActivateOutcome(ActivateResult.NetworkError, "Lemon Squeezy sent back something " + Product.Current.Name + " could not read.");
        }

        using (doc)
        {
            var root = doc.RootElement;

            // A rate limit or server error is not a key problem.
            if (root.ValueKind != JsonValueKind.Object || root.TryGetProperty("errors", out _))
            {
                Logger.Log("License activation failed: Lemon Squeezy could not process the request (rate limit or server error).");
                return new ActivateOutcome(ActivateResult.NetworkError,
                    "Lemon Squeezy could not process the request right now - wait a minute and try again.");
            }

            // Only a literal JSON true counts as activated. A missing flag or a flag of any other
            // kind falls through to the key error path.
            if (!(root.TryGetProperty("activated", out var a) && a.ValueKind == JsonValueKind.True))
            {
                var msg = root.TryGetProperty("error", out var e) ? (e.GetString() ?? "") : "";
                // The limit case is recognised only by this phrase in the server's message text.
                // Any other wording is reported as an invalid key.
                if (msg.Contains("activation limit", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Log("License activation failed: this key's device limit has been reached.");
                    return new ActivateOutcome(ActivateResult.LimitReached,
                        "This license has reached its device limit. Deactivate it on another PC first (Settings there, Starting up, Deactivate), or ask for the limit to be raised.");
                }

                Logger.Log("License activation failed: " + (msg.Length > 0 ? msg : "the key was not accepted") + ".");
                return new ActivateOutcome(ActivateResult.InvalidKey,
                    msg.Length > 0 ? msg : "That license key was not accepted.");
            }

            string? instanceId = null;
            if (root.TryGetProperty("instance", out var inst) && inst.ValueKind == JsonValueKind.Object
                && inst.TryGetProperty("id", out var id))
            {
                instanceId = id.GetString();
            }

            // If the reply carries no status, the key is assumed active because the activation
            // itself succeeded.
            var status = "active";
            if (root.TryGetProperty("license_key", out var lk) && lk.ValueKind == JsonValueKind.Object
                && lk.TryGetProperty("status", out var s) && s.GetString() is { } st)
            {
                status = st;
            }

            // Checked before saving, so an accepted key with no id never overwrites an existing
            // record.
            if (instanceId is null)
            {
                Logger.Log("License activation failed: Lemon Squeezy accepted the key but returned no activation id.");
                return new ActivateOutcome(ActivateResult.NetworkError,
                    "Lemon Squeezy accepted the key but did not return an activation id.");
            }

            var now = DateTimeOffset.UtcNow;
            // The last good time is set only when the returned status is active. Otherwise the
            // record is saved already expired.
            Save(new SubscriptionRecord(licenseKey, instanceId, instanceName, status, now,
                string.Equals(status, "active", StringComparison.OrdinalIgnoreCase) ? now : (DateTimeOffset?)null));
            Logger.Log("License activated on this PC (" + instanceName + ").");
            return new ActivateOutcome(ActivateResult.Activated, null);
        }
    }

    /// <summary>
    /// Deactivates this machine's activation with Lemon Squeezy - which is what frees the activation slot
    /// for another PC - and removes the local record either way.
    /// </summary>
    public static async Task DeactivateAsync(CancellationToken ct = default)
    {
        // With no usable activation there is nothing to free on the server, so only the local file
        // is removed.
        var record = Load();
        if (record is null || record.InstanceId is null)
        {
            Clear();
            return;
        }

        var form = new Dictionary<string, string>
            { ["license_key"] = record.LicenseKey, ["instance_id"] = record.InstanceId };
        try
        {
            using var http = NewClient();
            // The response is disposed unread; a failure status is ignored in the same way as an
            // exception.
            using (await http.PostAsync($"{ApiBase}/deactivate", new FormUrlEncodedContent(form), ct)) { }
        }
        catch { }

        // Remove the local record even when the request failed, so the UI reflects what the user asked for.
        Clear();
        Logger.Log("License deactivated on this PC - " + Product.Current.Name + " will not sync again until a key is entered.");
    }

    /// <summary>Re-checks the stored subscription with Lemon Squeezy, at most once a day.</summary>
    public static async Task RefreshIfDueAsync(CancellationToken ct = default)
    {
        var record = Load();
        if (record is null || record.InstanceId is null)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // A check time in the future is ignored, so a clock moved backwards cannot block
        // re-checks.
        var lastChecked = record.LastCheckedUtc is { } c && c <= now ? c : (DateTimeOffset?)null;
        // The comparison is strict, so a check exactly one day old is done again here, while
        // Evaluate still counts it as fresh.
        if (lastChecked is { } lc && now - lc < CheckInterval)
        {
            return;
        }

        var form = new Dictionary<string, string>
            { ["license_key"] = record.LicenseKey, ["instance_id"] = record.InstanceId };
        string json;
        try
        {
            using var http = NewClient();
            using var resp = await http.PostAsync($"{ApiBase}/validate", new FormUrlEncodedContent(form), ct);
            json = await resp.Content.ReadAsStringAsync(ct);
        }
        catch
        {
            return; // offline: ServerUnreachableInGrace applies - Current() decides whether to allow sync
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // An unrecognised reply leaves the record and its check time unchanged, so the next
            // run tries again.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("valid", out var vEl))
            {
                return;
            }

            var valid = vEl.ValueKind == JsonValueKind.True;
            string? status = null;
            if (root.TryGetProperty("license_key", out var lk) && lk.ValueKind == JsonValueKind.Object
                && lk.TryGetProperty("status", out var s))
            {
                status = s.GetString();
            }

            // When Lemon Squeezy says the key is not valid and gives no status, clear this PC's saved record.
            if (!valid && status is null)
            {
                Clear();
                return;
            }

            // A valid key with no status counts as active; an invalid one with a status keeps that
            // status.
            var newStatus = status ?? (valid ? "active" : "expired");
            Save(record with
            {
                LastKnownStatus = newStatus,
                LastCheckedUtc = now,
                LastGoodUtc = string.Equals(newStatus, "active", StringComparison.OrdinalIgnoreCase) ? now : record.LastGoodUtc,
            });
        }
        catch
        {
            // Ignore malformed JSON; the stored decision stands until the next check.
        }
    }

    private static HttpClient NewClient()
    {
        // Bounded timeouts, so a machine that cannot reach Lemon Squeezy does not hang a timed run.
        var http = new HttpClient(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(15) })
        {
            // The overall limit also covers reading the response, on top of the 15-second connect
            // limit.
            Timeout = TimeSpan.FromSeconds(20),
            DefaultRequestHeaders = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } },
        };
        return http;
    }

    // Local secret protection for the subscription record (see CredentialProtection).
    internal static byte[] Protect(byte[] plain) => CredentialProtection.Protect(plain);
    internal static byte[] Unprotect(byte[] enc) => CredentialProtection.Unprotect(enc);

    internal static SubscriptionRecord? Load()
    {
        try
        {
            if (!File.Exists(AppPaths.Subscription))
            {
                return null;
            }

            var enc = File.ReadAllBytes(AppPaths.Subscription);
            var plain = Unprotect(enc);
            // A file that cannot be decrypted or parsed reads as no record, which leaves the app
            // not activated.
            return JsonSerializer.Deserialize<SubscriptionRecord>(plain, JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    private static void Save(SubscriptionRecord record)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(record, JsonOptions);
        var enc = Protect(plain);
        AtomicFile.Write(AppPaths.Subscription, enc);
        // Applied after the atomic write, because the write puts a new file in place of the old
        // one.
        CredentialProtection.RestrictToOwner(AppPaths.Subscription);
    }

    public static void Clear()
    {
        try
        {
            if (File.Exists(AppPaths.Subscription))
            {
                File.Delete(AppPaths.Subscription);
            }
        }
        catch
        {
            // ignore
        }
    }
}
