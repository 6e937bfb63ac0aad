/*
 * The abstract contract a feed supplies for recognising trips, labelling, dating, inferring
 * all-day status, formatting and analysing changes between syncs.
 */
using System.Collections.Generic;

namespace BelsaLor;

/// <summary>How a feed's events are labelled, dated and shown.</summary>
public abstract class EventModel
{
    public abstract bool IsTrip(CalEvent e);
    public abstract string Label(CalEvent e);
    public abstract string ChangeSignature(CalEvent e);
    public abstract DateTime? DateHint(string uid);
    public abstract (bool AllDay, DateTime? End) ImpliedAllDay(DateTime? start, DateTime? end, bool hasEnd, bool startHasParams);
    public abstract string Title(CalEvent e);
    public abstract string Body(CalEvent e);
    public abstract bool ShowsAsAllDay(CalEvent e);
    public abstract bool ForcedAllDay(CalEvent e);
    public abstract string DisplaySignature { get; }
    public abstract ChangeReport Analyze(IReadOnlyList<CalEvent> current, SyncState prev, int bulkThreshold);

    /// <summary>
    /// By default these members return the list unchanged, return the description unchanged and
    /// give an empty reading signature; an overriding model can filter or reshape them.
    /// </summary>
    public virtual List<CalEvent> Visible(List<CalEvent> events) => events;

    public virtual string ComparedDescription(string description) => description;

    public virtual string ReadingSignature => "";
}
