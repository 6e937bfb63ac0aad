namespace BelsaLor;

/// <summary>How a provider's sync state reads to a person.</summary>
public enum StatusLevel
{
    /// <summary>Signed in and running normally.</summary>
    Ok,
    /// <summary>Has not signed in yet.</summary>
    NotSignedIn,
    /// <summary>A soft pause.</summary>
    Paused,
    /// <summary>Signed in, but its pass has written nothing recently.</summary>
    Stalled,
    /// <summary>A hard condition needing a fix.</summary>
    Error,
    /// <summary>Switched off in Settings.</summary>
    Off,
}

/// <summary>Why a provider came to rest at <see cref="StatusLevel.Error"/>.</summary>
public enum StopReason
{
    /// <summary>
    /// The default for every status other than Error.
    /// </summary>
    None,
    /// <summary>Consent is needed again.</summary>
    AuthLost,
    /// <summary>Signed in, but still waiting to learn which calendar to read.</summary>
    NeedsRelearn,
    /// <summary>Signed in, but every source's feed has been out for a day or more.</summary>
    SourcesMissing,
    /// <summary>Signed in, but updating its own calendar from the feed has stopped.</summary>
    FeedingStopped,
    /// <summary>That calendar's write token has expired.</summary>
    CalendarAuthLost,
    /// <summary>The saved calendar choice is wrong.</summary>
    CalendarWrongCalendar,
    /// <summary>Signed in, but the written events have vanished from the calendar.</summary>
    MirrorMissing,
}

/// <summary>One provider's status, for the menu tooltip and the --status command's per-provider line.</summary>
public sealed record ProviderStatus(
    string Id, string Label, bool Enabled, StatusLevel Level, string CalendarName, DateTime? LastSync,
    StopReason Stop = StopReason.None)
{
    /// <summary>How long ago the last sync was - see <see cref="StatusReport.AgeLabelFor"/>.</summary>
    public string AgeLabel => StatusReport.AgeLabelFor(LastSync);

    /// <summary>"Label · calendar · age", or "Label · age" with no saved calendar name.</summary>
    public string Line => string.IsNullOrWhiteSpace(CalendarName)
        ? $"{Label} · {AgeLabel}"
        : $"{Label} · {CalendarName} · {AgeLabel}";
}
