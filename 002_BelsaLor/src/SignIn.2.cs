namespace BelsaLor;

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Calendar.v3;
using Google.Apis.Services;

/// <summary>
/// Requests a brand-new consent from a connected watcher, in the same process that later writes the
/// calendar - that is what makes the token usable.
/// </summary>
public static class SignIn
{
    /// <summary>Signs in to the provider with the given id.</summary>
    public static Task<SignInResult> Async(string providerId, CancellationToken ct = default) => providerId switch
    {
        "outlook" => OutlookAsync(ct),
        "google" => GoogleAsync(ct),
        _ => Task.FromResult(new SignInResult(false, $"Unknown provider '{providerId}'.")),
    };

    /// <summary>
    /// Opens an interactive connection only to learn the account, then disposes it; sync later
    /// reconnects with the cached token.
    /// </summary>
    public static async Task<SignInResult> OutlookAsync(CancellationToken ct = default)
    {
        // Assigned only inside the try; every failure returns first, so Done always gets a name.
        string who;
        try
        {
            // Any exception, cancellation included, becomes a failed result instead of
            // propagating.
            using var sync = await GraphSync.ConnectAsync(AppConfig.ClientId, interactive: true, ct: ct);
            who = sync.SignedInAs;
        }
        catch (Exception ex)
        {
            // Failure leaves the sign-in-required flag and the toast as they were.
            return new SignInResult(false, AuthProblem.For(ex, "Outlook sign-in failed: "));
        }

        return Done("outlook", who);
    }

    /// <summary>
    /// The credentials file is looked for before any prompt, so a missing file fails without
    /// opening a browser.
    /// </summary>
    public static async Task<SignInResult> GoogleAsync(CancellationToken ct = default)
    {
        // Null means the file was not found.
        var found = GoogleSync.FindCredentialsFile();
        if (found is null)
            return new SignInResult(false, "Google cannot sign in: google_credentials.json was not found.");

        string who;
        try
        {
            // Given the full path, so the connection does not depend on the current directory.
            using var sync = await GoogleSync.ConnectAsync(Path.GetFullPath(found), interactive: true, ct: ct);
            who = sync.SignedInAs;
        }
        catch (Exception ex)
        {
            // Failure leaves the sign-in-required flag and the toast as they were.
            return new SignInResult(false, AuthProblem.For(ex, "Google sign-in failed: "));
        }

        // Reached only after a connection that succeeded.
        return Done("google", who);
    }

    /// <summary>
    /// Runs only after a successful sign-in. SignedIn is always true here, even when the provider
    /// is still switched off.
    /// </summary>
    static SignInResult Done(string providerId, string who)
    {
        // An id that Providers does not know is shown as itself.
        var name = Providers.Find(providerId)?.Label ?? providerId;

        // The toast that offered "Sign in" is dismissed once this process holds the token - useful when
        // the window, rather than the toast, was what opened the prompt.
        HealthMonitor.For(providerId)?.ClearSignInToast();

        // A successful sign-in means the sync can actually run now, so the "needs your sign-in" stop is
        // no longer true - clear it here rather than waiting for the next sync attempt to do so.
        var settings = AppSettings.Load();
        // Cleared on a freshly loaded copy of the settings, so values another part of the app
        // changed are not overwritten with older ones.
        Providers.ClearSignInRequiredIfSet(settings, providerId);
        // Read after the clear, so the result reflects the settings as they now stand.
        var enabled = Providers.IsEnabled(settings, providerId);
        // Signing in never turns the provider on; the message says so when it is off.
        return new(true,
            $"Signed in to {name} as {who}." +
            // One line, not two: the window relays this as a single toast.
            (enabled ? "" : $" {name} syncing is still turned off - switch it on above to resume."),
            ProviderEnabled: enabled);
    }
}
