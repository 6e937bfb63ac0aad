using BelsaLor;

namespace BelsaLor;

/// <summary>
/// What the program offers to do about a restore archive it found: how many events it holds, the
/// span of their start dates, and the texts for the offer's note and its confirmation.
/// </summary>
public sealed record ArchiveOffer(int Count, DateTime? From, DateTime? To, string Note, string Confirm);

/// <summary>
/// Builds the <see cref="ArchiveOffer"/> from the parsed events of an archive.
/// </summary>
public static class ArchiveOfferBuilder
{
    /// <summary>
    /// The assumed rate of calendar writes, used to estimate how long a restore takes.
    /// </summary>
    public const double WritesPerSecond = 2.0;

    /// <summary>The offer for the given archive. Null for an archive holding no events.</summary>
    public static ArchiveOffer? For(IReadOnlyList<CalEvent> archive)
    {
        // Null and empty archives both produce no offer.
        if (archive is null || archive.Count == 0) return null;

        // Events without a start still count toward Count and the duration, but not toward the
        // date span.
        var starts = archive.Where(static e => e.Start is not null).Select(static e => e.Start!.Value).ToList();
        var from = starts.Count > 0 ? starts.Min() : (DateTime?)null;
        var to = starts.Count > 0 ? starts.Max() : (DateTime?)null;

        var events = archive.Count == 1 ? "1 past " + FeedProvider.Current.EventNoun
                                        : $"{archive.Count:N0} past {FeedProvider.Current.EventNounPlural}";
        // If no event has a start date, the "back to" phrase is left out entirely.
        var  span  = from is null ? "" : $" back to {from.Value:d MMM yyyy}";

        var note = $"{events}{span} from {Product.Current.Name}'s own record, plus your current {FeedProvider.Current.FeedNoun}. " +
                   $"Takes {Duration(archive.Count)}.";
        var confirm = $"It will also restore {events} from {Product.Current.Name}'s archive - {Duration(archive.Count)}.\n\n" +
                      "This is the only chance to do it. Restoring into a calendar that already has " +
                      $"events would create every {FeedProvider.Current.EventNoun} twice, so {Product.Current.Name} can only offer it for a " +
                      "calendar it has just made.";

        return new(archive.Count, from, to, note, confirm);
    }

    /// <summary>
    /// A rough, human-readable estimate of how long writing <paramref name="count"/> events takes.
    /// </summary>
    public static string Duration(int count)
    {
        // At 2 writes a second, 50 events take 25 s ("a few seconds") and 150 take 75 s ("about a
        // minute"). 190 take 95 s, which is 1.58 minutes and rounds to "about 2 minutes".
        var seconds = count / WritesPerSecond;
        if (seconds <= 30) return "a few seconds";
        if (seconds <= 90) return "about a minute";
        return $"about {Math.Round(seconds / 60, MidpointRounding.AwayFromZero):0} minutes";
    }
}
