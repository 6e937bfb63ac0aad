namespace BelsaLor;

/// <summary>
/// What the restore option will put back, and what it will cost: how many past events, the
/// dates they span, the sentence shown beside the option and the confirmation text.
/// </summary>
public sealed record ArchiveOffer(int Count, DateTime? From, DateTime? To, string Note, string Confirm);

/// <summary>Builds the <see cref="ArchiveOffer"/> for an archive of past events.</summary>
public static class ArchiveOfferBuilder
{
    /// <summary>Calendar writes per second assumed for the estimate.</summary>
    public const double WritesPerSecond = 2.0;

    /// <summary>
    /// The offer for this machine's current archive, or <c>null</c> when there is nothing to
    /// offer (no archive, or an empty one).
    /// </summary>
    public static ArchiveOffer? For(IReadOnlyList<CalEvent>? archive)
    {
        if (archive is null || archive.Count == 0) return null;

        // Events without a start date still count toward the total but do not set the date range.
        var dated = archive.Where(e => e.Start is not null).Select(e => e.Start!.Value).ToList();
        var from = dated.Count > 0 ? dated.Min() : (DateTime?)null;
        var to = dated.Count > 0 ? dated.Max() : (DateTime?)null;

        // N0 inserts group separators, e.g. "1,200 past …".
        var label = archive.Count == 1 ? "1 past " + FeedProvider.Current.EventNoun : $"{archive.Count:N0} past {FeedProvider.Current.EventNounPlural}";
        // With no dated events the phrase "back to …" is left out entirely instead of showing an
        // empty date.
        var reach = from is null ? "" : $" back to {from.Value:d MMM yyyy}";
        var note =
            $"{label}{reach} from " +
            $"{Product.Current.Name}'s own record, plus your current {FeedProvider.Current.FeedNoun}. " +
            $"Takes {Duration(archive.Count)}.";

        var confirm =
            $"It will also restore {label} from {Product.Current.Name}'s archive - " +
            $"{Duration(archive.Count)}.\n\n" +
            "This is the only chance to do it. Restoring into a calendar that already has " +
            $"events would create every {FeedProvider.Current.EventNoun} twice, so " +
            $"{Product.Current.Name} can only offer it for a " +
            "calendar it has just made.";
        return new ArchiveOffer(archive.Count, from, to, note, confirm);
    }

    /// <summary>
    /// "about a minute" / "about 10 minutes" — rounded ranges, never false precision.
    /// </summary>
    public static string Duration(int count)
    {
        // At two writes a second, 60 events are 30 seconds ("a few seconds") and 1,200 events are
        // 600 seconds, which rounds to "about 10 minutes".
        var seconds = count / WritesPerSecond;
        if (seconds <= 30) return "a few seconds";
        if (seconds <= 90) return "about a minute";
        // Only counts above 180 reach this branch, so the result is always at least 2 minutes and
        // never reads "about 1 minutes".
        return $"about {Math.Round(seconds / 60, MidpointRounding.AwayFromZero):0} minutes";
    }
}
