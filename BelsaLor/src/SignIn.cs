using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace BelsaLor;

/// <summary>
/// What a sign-in attempt produced: success, or how far it got.
///
/// Whatever UI you are in is what decides how much of this to show - a MessageBox, a log line,
/// an error state - so it is returned rather than presented.
/// </summary>
public sealed record SignInResult(bool SignedIn, string Message, bool ProviderEnabled = false);

/// <summary>
/// Turning a provider on means signing in, because switching a sync on is how you ask for
/// one.
///
/// Async, because the Outlook flow raises its own sign-in window: nothing is reported until
/// the flow has actually come back.
/// </summary>
public static class SignIn
{
    /// <summary>
    /// Sign in to one provider. Turning a toggle on means signing in, in every UI.
    /// </summary>
    public static Task<SignInResult> Async(
        string providerId,
        CancellationToken ct = default) => providerId switch
        {
            "outlook" => OutlookAsync(ct),
            "google" => GoogleAsync(ct),
            _ => Task.FromResult(new SignInResult(false, $"Unknown provider '{providerId}'.", false)),
        };

    /// <summary>
    /// Any failure during connecting, including cancellation through ct, is caught here and
    /// returned as a message rather than thrown to the caller.
    /// </summary>
    public static async Task<SignInResult> OutlookAsync(CancellationToken ct = default)
    {
        string who;
        try
        {
            // The connection is only used to read the signed-in name and is disposed before Done
            // runs.
            using var ms = await GraphSync.ConnectAsync(AppConfig.ClientId, allowPrompt: true, ct);
            who = ms.SignedInAs;
        }
        catch (Exception ex) { return new SignInResult(false, AuthProblem.For(ex, "Outlook sign-in failed: "), false); }

        return Done("outlook", who);
    }

    public static async Task<SignInResult> GoogleAsync(CancellationToken ct = default)
    {
        // A missing credentials file is reported before any sign-in window opens.
        var cred = GoogleSync.FindCredentialsFile();
        if (cred == null) return new SignInResult(false, "Google cannot sign in: google_credentials.json was not found.", false);

        string who;
        try
        {
            // The full path is passed so a relative location from FindCredentialsFile does not
            // depend on the working directory later.
            using var gs = await GoogleSync.ConnectAsync(Path.GetFullPath(cred), allowPrompt: true, ct);
            who = gs.SignedInAs;
        }
        catch (Exception ex) { return new SignInResult(false, AuthProblem.For(ex, "Google sign-in failed: "), false); }

        return Done("google", who);
    }

    static SignInResult Done(string providerId, string who)
    {
        // A provider id with no registered label is shown by its id.
        var label = Providers.Find(providerId)?.Label ?? providerId;

        // The sign-in toast is now stale - without this it stayed put until the next sync.
        HealthMonitor.For(providerId)?.ClearSignInToast();

        // Signing in IS clearing 'your sign-in has lapsed': it establishes the sign-in the
        // request was asking for.
        var s = AppSettings.Load();
        // The sign-in-required flag is cleared even when the provider's switch is off, because
        // signing in is what the flag was asking for.
        Providers.ClearSignInRequiredIfSet(s, providerId);

        var enabled = Providers.IsEnabled(s, providerId);
        var msg = $"Signed in to {label} as {who}.";
        // The result still reports success in this case; ProviderEnabled tells the caller that
        // sync will not run yet.
        if (!enabled)

            // Signed in, but the provider's sync switch is still off.
            msg += $" {label} syncing is still turned off - switch it on above to resume.";

        return new SignInResult(true, msg, enabled);
    }
}
