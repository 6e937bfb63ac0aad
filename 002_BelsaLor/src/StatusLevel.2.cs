namespace BelsaLor;

/// <summary>How the last sync is looking, from the heartbeat.</summary>
public enum StatusLevel
{
    /// <summary>
    /// Last heartbeat is recent enough to count as syncing.
    /// </summary>
    Healthy,
    Stale,
    Stopped,
    NeverSynced,
    Off,
    NoProviderChosen,
    Unlicensed,
}
