namespace BelsaLor;

/// <summary>How much of a trip its calendar event describes - the "Trip details" setting.</summary>
public enum DescriptionPreset
{
    /// <summary>
    /// Full is member 0 and is the default, as AppSettings.Preset reads it.
    /// </summary>
    Full,
    Compact,
    FlightsOnly,
    Raw,
}
