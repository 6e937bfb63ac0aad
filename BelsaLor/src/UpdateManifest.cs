namespace BelsaLor;

/// <summary>
/// Auto-update manifest: the released version, the SHA-256 of its package,
/// the download URL, optional release notes and an optional Gmail-send flag.
/// </summary>
public sealed record UpdateManifest(
    string Version,
    string Sha256,
    string Url,
    string? Notes = null,
    bool? GmailSend = null);
