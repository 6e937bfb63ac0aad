namespace BelsaLor;

/// <summary>
/// Normalisation of an all-day event's date range.
/// </summary>
public static class AllDayRange
{
    /// <summary>
    /// Start day and exclusive end day for an all-day event. A missing start is today;
    /// a missing end is one day after the start. The end always lies at least one day
    /// after the start.
    /// </summary>
    public static (DateTime Start, DateTime End) For(DateTime? start, DateTime? end)
    {
        // Only the date part of start counts; a start of 14:00 becomes midnight that day.
        var sDate = (start ?? DateTime.Today).Date;
        var endValue = end ?? sDate.AddDays(1);
        // Stepping back one tick first keeps an end at midnight exclusive: an end of 5th 00:00
        // gives last day 4th and exclusive end 5th, while an end of 5th 10:00 gives exclusive end
        // 6th.
        var last = endValue.AddTicks(-1).Date;
        var exclusive = last.AddDays(1);
        // An end at or before the start still gives a one-day event.
        if (exclusive <= sDate) exclusive = sDate.AddDays(1);
        return (sDate, exclusive);
    }
}
