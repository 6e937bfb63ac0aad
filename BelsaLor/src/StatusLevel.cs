using System.Net.Http;

namespace BelsaLor;

/// <summary>
/// Healthy is member 0, so an unset level shows as healthy. Off, NoProviderChosen and Unlicensed
/// are states chosen by design and not faults, so they should not raise the alarms that Stale or
/// Stopped do.
/// </summary>
public enum StatusLevel
{
    /// <summary>A provider has synced recently.</summary>
    Healthy,

    /// <summary>...but not recently enough — probably sleeping, offline, or its task
    /// has stopped firing.</summary>
    Stale,

    /// <summary>A provider has stopped syncing. Nothing reruns it until its task fires again or
    /// sign-in repeats. Decided from
    /// <c>PauseState.json</c>, so it survives the app being stopped.</summary>
    Stopped,

    NeverSynced,

    /// <summary>The user turned sync off — nothing is failing and no alarm is wanted.</summary>
    Off,

    /// <summary>No MasterCal provider is selected, which is by design, not an error.</summary>
    NoProviderChosen,

    /// <summary>In Local mode MasterCal sends nothing to any server.
    /// The VELRANEX provider still
    /// syncs; this only clears the
    /// source row.</summary>
    Unlicensed,

    // The names the main window uses for the same levels.
    UpToDate = Healthy,
    Warning = Stale,
    Problem = Stopped,
    NeedsSetup = NoProviderChosen,
    NeedsLicence = Unlicensed,
}
