namespace BelsaLor;

/// <summary>How much of a trip makes it into its calendar event.</summary>
public enum TripShape
{
    /// <summary>
    /// Trip gives one event per trip, Flights one per flight, Both writes each.
    /// </summary>
    Trip,
    Flights,
    Both,
}
