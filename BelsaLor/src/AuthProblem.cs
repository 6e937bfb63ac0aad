namespace BelsaLor;

/// <summary>
/// Turns a Google/OAuth failure into a sentence that tells the user what to do about it, instead
/// of the raw HTTP response Google returns.
/// </summary>
public static class AuthProblem
{
    /// <summary>
    /// The known causes, or null when we don't recognise the failure and the caller should describe
    /// it itself.
    /// </summary>
    public static string? Known(string? oauthError, int httpStatus, string? rawMessage)
    {
        if (string.Equals(oauthError, "access_denied", StringComparison.Ordinal))
            return "Sign-in was cancelled.";

        // A null message counts as no match rather than throwing.
        if (httpStatus == 403 && (rawMessage ?? "").Contains(
            "insufficient authentication scopes", StringComparison.OrdinalIgnoreCase))
        {
            // The grant is real but a scope has been removed from it: Google still recognises you,
            // and it no longer allows this particular action.
            return $"Google is no longer allowing {Product.Current.Name} to manage calendars. Press Sign in on the Google Calendar row, and tick the box for calendars on Google's permission screen.";
        }
        return null;
    }

    /// <summary>The sentence for a thrown exception, given whatever can't be described any better.</summary>
    public static string For(Exception ex, string fallbackPrefix = "")
    {
        // Already a user-facing sentence, so it passes through unchanged.
        if (ex is SignInRequiredException already) return already.Message;

        string? error = null;
        var status = 0;
        // Only a token failure carries an OAuth error code, and only a Google API failure carries
        // a status; anything else keeps null and 0, which Known never matches.
        if (ex is Google.Apis.Auth.OAuth2.Responses.TokenResponseException t) error = t.Error?.Error;
        if (ex is Google.GoogleApiException g) status = (int)g.HttpStatusCode;

        // Unrecognised failures keep the raw message behind the caller's prefix.
        return Known(error, status, ex.Message) ?? fallbackPrefix + ex.Message;
    }
}
