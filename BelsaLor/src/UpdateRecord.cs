using System;

namespace BelsaLor;

/// <summary>
/// Snapshot of the last update check.
/// </summary>
public sealed record UpdateRecord(
    string? LatestVersion,
    string? DownloadUrl,
    string? Sha256,
    DateTimeOffset? LastSuccessUtc,
    bool LastCheckOk,
    string? NotifiedVersion = null,
    string? Notes = null,
    bool GmailSend = false,
    string? EmailedVersion = null
);
