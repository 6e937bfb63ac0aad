namespace BelsaLor;

/// <summary>
/// May a decided event silent-move to the history calendar?
///
/// <para>A decided event vanishes from the sync because it ENDED — but an event that is simply
/// <b>absent</b> vanishes the same way when the feed is paging or broken. Moving on absence
/// therefore files real current events away as "history". This gate admits a decided event to
/// history only once its START DATE is before the cutoff; one dropped without being ended is
/// held here until its date has really passed.</para>
/// </summary>
public static class HistoryGuard
{
    /// <param name="calendarStart">The event's start on the calendar, when we have it — compared
    /// by its DATE.</param>
    /// <param name="uid">Its id (fallback when there is no start).</param>
    /// <param name="cutoff">Kept as history iff its date is strictly before this.</param>
    public static bool KeepAsHistory(DateTime? calendarStart, string? uid, DateTime cutoff)
    {
        // A known calendar start wins over the date encoded in the uid; a null uid is read as an
        // empty one.
        DateTime? d = (calendarStart is DateTime c) ? c.Date : CalEvent.DateFromUid(uid ?? "");
        // No date from either source means the event is never kept as history.
        return d is DateTime day && day < cutoff;
    }
}
