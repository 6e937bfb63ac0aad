namespace BelsaLor;

/// <summary>
/// How a fetch makes its request - one rung of <see cref="FeedProvider.Rungs"/>.
/// </summary>
public sealed record FetchOptions(
    bool PreemptiveBasic,
    bool ForceHttp11,
    bool ForceIpv4,
    bool SessionRetryOn403)
{
    /// <summary>The parts of this rung written as curl config-file lines.</summary>
    public string CurlConfigLines()
    {
        // Only non-default choices are written, one option per line; a rung with basic up front,
        // no HTTP/1.1 and no IPv4 forcing gives an empty string.
        var sb = new System.Text.StringBuilder();
        // Without "anyauth" curl sends basic credentials on the first request; the option makes it
        // wait for the server's challenge and negotiate the scheme.
        if (!PreemptiveBasic) sb.AppendLine("anyauth");
        if (ForceHttp11) sb.AppendLine("http1.1");
        if (ForceIpv4) sb.AppendLine("ipv4");
        return sb.ToString();
    }

    /// <summary>
    /// curl spells the same flags on its command line.
    /// </summary>
    public string CurlProtocolFlags()
        => (ForceHttp11 ? " --http1.1" : "") + (ForceIpv4 ? " --ipv4" : "");

    /// <summary>
    /// A short readable description of the rung.
    /// </summary>
    public string Describe() =>
        (PreemptiveBasic ? "basic up front" : "negotiate")
        + (ForceHttp11 ? ", http1.1" : "")
        + (ForceIpv4 ? ", ipv4" : "")
        + (SessionRetryOn403 ? ", session retry" : "");
}
