namespace BelsaLor;

/// <summary>
/// Validates a VELRANEX username + password against the live feed, then stores them
/// only if VELRANEX accepts them. No window UI - the caller owns the prompt, so the
/// same logic serves the wizard and the fail-prompt.
/// </summary>
public static class CredentialSetup
{
    /// <summary>
    /// Attempts at clearing the paused state after a successful save; with 3 the pause between
    /// tries is spent twice, so about two seconds before giving up.
    /// </summary>
    const int ClearAttempts = 3;

    static FeedProvider P => FeedProvider.Current;

    /// <summary>
    /// Trims <paramref name="username"/> and <paramref name="password"/>, tests
    /// them with the feed address <paramref name="link"/> against the live feed,
    /// and saves the credential only when that test succeeds.
    /// </summary>
    public static async Task<CredentialResult> TestAndSaveAsync(
        string username, string password, string link, CancellationToken ct = default)
    {
        // Trimmed first so a field holding only spaces counts as blank, and stray spaces pasted
        // with a password are never saved.
        username = (username ?? "").Trim();
        password = (password ?? "").Trim();
        if (!P.LoginOptional && (username.Length == 0 || password.Length == 0))
            return new CredentialResult(false, P.BlankMessage) { WasBlank = true };

        // The link is checked after the blank test, so an empty username or password is reported
        // ahead of a bad link.
        var (ok, normalised, error) = FeedLink.Normalise(link);
        if (!ok)
            return new CredentialResult(false, error) { WasBlank = (link ?? "").Trim().Length == 0 };

        var cred = new VelranexCredential { Username = username, Password = password, Url = normalised };
        var (probe, rung) = await VelranexFetcher.ProbeAsync(cred, ct);

        // Only an Ok status saves anything; every other status returns before the credential
        // is written.
        if (probe.Status == VelranexFetcher.FetchStatus.Ok)
        {
            // Saved before the settings update, so when clearing fails the result is still Ok and
            // the message says the details are saved.
            VelranexFetcher.SaveCredential(cred);

            // Lift the bad-login pause and remember the rung that worked.
            // Retry rather than report "saved" over a settings file that never
            // took the write.
            var cleared = false;
            // Stops early on the first successful update; the pause runs only between attempts,
            // never after the last one.
            for (var attempt = 1; attempt <= ClearAttempts && !cleared; attempt++)
            {
                cleared = AppSettings.Update(d =>
                {
                    d.Remove("CredentialsBad");
                    // Stored by index so an existing rung is replaced, not duplicated.
                    d["FeedRung"] = rung.ToString();
                });
                if (!cleared && attempt < ClearAttempts)
                    await Task.Delay(ClearRetryPause);
            }

            if (!cleared)
            {
                Logger.Log($"Credential setup: live test passed and the credential was saved, but the paused state could not be cleared after {ClearAttempts} attempts - both pipelines are still paused. The reason is above.");
                return new CredentialResult(true,
                    $"{P.ServerNameCap} accepted your details and they are saved. Syncing is still paused, though - {Product.Current.Name} could not update its own settings file. Try again in a moment.");
            }

            Logger.Log($"Credential setup: live test passed.");
            // Rung 0 is not logged; the shown number is one-based, so rung 1 prints as "rung 2 of
            // N".
            if (rung > 0)
                Logger.Log($"Credential setup: signed in as '{P.Rungs[rung].Describe()}' " +
                           $"(rung {rung + 1} of {P.Rungs.Count}).");
            return new CredentialResult(true,
                $"{P.ServerNameCap} accepted your details. Saved on this PC, encrypted.");
        }

        Logger.Log($"Credential setup: rejected ({probe.Status}).");
        // Unauthorized and NotCalendar get their own wording; any other status is treated as the
        // server being unreachable.
        var message = probe.Status switch
        {
            VelranexFetcher.FetchStatus.Unauthorized => P.SetupRejectedMessage,
            VelranexFetcher.FetchStatus.NotCalendar =>
                $"{P.ServerNameCap} answered, but not with a {P.FeedNoun}. Try again shortly.",
            _ =>
                $"Could not reach {P.ServerName}. Check this PC is online, then try again.",
        };
        return new CredentialResult(false, message);
    }

    /// <summary>Pause between attempts to clear the paused state.</summary>
    static readonly TimeSpan ClearRetryPause = TimeSpan.FromSeconds(1);
}
