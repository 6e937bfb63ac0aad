namespace BelsaLor;

/// <summary>
/// Whether a newer release exists; Unknown until a check has finished.
/// </summary>
public enum UpdateState
{
    Unknown,
    UpToDate,
    Available,
}
