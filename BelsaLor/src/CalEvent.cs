using System;
using System.Globalization;
using System.Linq;

namespace BelsaLor
{


    /// <summary>A normalised copy of one calendar event, independent of which
    /// calendar it came from.
    /// </summary>
    public sealed record CalEvent
    {
        public required string Uid { get; init; }
        public string Summary { get; init; } = "";
        public string Location { get; init; } = "";
        public string Description { get; init; } = "";
        public DateTime? Start { get; init; }
        public DateTime? End { get; init; }
        public bool AllDay { get; init; }
        public string? SeriesUid { get; init; }
        public bool NoReminder { get; init; }

        /// <summary>
        /// Every derived property goes through whichever feed provider is current, so the same
        /// event can classify differently under another provider.
        /// </summary>
        static EventModel Model => FeedProvider.Current.Events;

        public bool IsTrip => Model.IsTrip(this);

        public string Code => Model.Label(this);

        public string HotelSignature => Model.ChangeSignature(this);

        // Taken from the start of the event.
        public string StartLabel => Start?.ToString("MMMdd HH:mm") ?? "";

        /// <summary>The date a UID carries, as the feed's event model reads
        /// it, or null when it carries none.
        /// </summary>
        public static DateTime? DateFromUid(string uid) => FeedProvider.Current.Events.DateHint(uid ?? "");

        /// <summary>The compared fields as one string, for telling whether an
        /// event has changed.
        /// </summary>
        public string CanonicalLine
            => string.Create(CultureInfo.InvariantCulture,
                $"{Uid}|{Start:yyyyMMddTHHmmss}|{End:yyyyMMddTHHmmss}|{Summary}|{Location}|{Model.ComparedDescription(Description)}");

    }
}
