namespace BelsaLor;

/// <summary>
/// The calendar feed link as a user pastes it: cleaned up, unwrapped from mail link
/// protection, checked against the provider's allowed hosts, and reduced to one canonical
/// https address.
/// </summary>
public static class FeedLink
{
    private static FeedProvider P => FeedProvider.Current;

    /// <summary>The provider's message for an empty link.</summary>
    public static string MissingMessage => P.LinkMissingMessage;

    /// <summary>Ok with the canonical link, or not Ok with the reason to show.</summary>
    public static (bool Ok, string Url, string Error) Normalise(string? raw)
    {
        string s = (raw ?? "").Trim();
        // Quotes are stripped before angle brackets, so "<...>" pasted inside quotes is unwrapped
        // as well.
        if (s.Length >= 2 && s.StartsWith('"') && s.EndsWith('"')) s = s[1..^1].Trim();
        if (s.Length >= 2 && s.StartsWith('<') && s.EndsWith('>')) s = s[1..^1].Trim();
        if (s.Length == 0) return (false, "", MissingMessage);
        // webcal and webcals both map to https, since the scheme check below accepts nothing else.
        if (s.StartsWith("webcal://", StringComparison.OrdinalIgnoreCase))
            s = "https://" + s["webcal://".Length..];
        else if (s.StartsWith("webcals://", StringComparison.OrdinalIgnoreCase))
            s = "https://" + s["webcals://".Length..];
        if (!s.Contains("://", StringComparison.Ordinal)) s = "https://" + s;
        // Unwrapping happens before the host check, so the allowed-host test applies to the real
        // target and not to the redirector.
        s = Unwrapped(s);
        if (!Uri.TryCreate(s, UriKind.Absolute, out Uri? uri)) return (false, "", P.NotAWebLinkMessage);
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return (false, "", P.NotHttpsMessage);
        string host = uri.Host;
        if (!P.IsAllowedHost(host)) return (false, "", P.ForeignHostMessage(host));
        // Credentials and the fragment are dropped, and port 443 is made implicit, so equivalent
        // pastes reduce to one canonical link.
        var builder = new UriBuilder(uri) { UserName = "", Password = "", Fragment = "" };
        if (builder.Port == 443) builder.Port = -1;
        return (true, builder.Uri.AbsoluteUri, "");
    }

    /// <summary>A link wrapped by Outlook Safe Links or a Google redirect, unwrapped to the
    /// address inside; anything else is returned as given.</summary>
    internal static string Unwrapped(string text)
    {
        if (!Uri.TryCreate(text, UriKind.Absolute, out Uri? uri) || uri.Host.Length == 0) return text;
        string host = uri.Host.ToLowerInvariant();
        string? key = host.EndsWith(".safelinks.protection.outlook.com", StringComparison.Ordinal) ? "url"
            : host == "www.google.com" ? "q" : null;
        if (key is null) return text;
        foreach (string pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            if (eq <= 0 || pair[..eq] != key) continue;
            // A "+" is turned into a space before unescaping, following form encoding in the
            // wrapper's query.
            string inner = Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
            // Only an inner value that starts with "http" is taken; other values for the same key
            // are skipped and the next pair is tried.
            if (inner.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return inner;
        }
        return text;
    }

    /// <summary>True when the link normalises to a usable feed address.</summary>
    public static bool IsUsable(string? link) => Normalise(link).Ok;
}
