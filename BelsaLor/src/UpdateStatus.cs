namespace BelsaLor;

/// <summary>
/// The update subsystem's cached result. A plain immutable record, so the rules that
/// decide on it can be pure functions over it.
/// </summary>
public sealed record UpdateStatus(
    UpdateState State,
    string? LatestVersion,
    string? DownloadUrl,
    string? Sha256,
    DateTimeOffset? LastCheckedUtc,
    bool LastCheckOk)
{
    /// <summary>
    /// Optional, set only with an init accessor, so it stays out of the constructor and the record
    /// remains immutable.
    /// </summary>
    public string? Notes { get; init; }
}
