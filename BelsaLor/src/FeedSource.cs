namespace BelsaLor;

/// <summary>
/// The feed for one sync: downloaded once, however many passes read it, and parsed by each.
/// The download goes through <see cref="VelranexFetcher.FetchAsync"/>, with its back-off and its
/// ladder of sign-in methods; a FeedSource made with a path reads that file instead.
/// </summary>
public class FeedSource
{
    private readonly string? _path;
    private VelranexFetcher.FetchResult? _fetched;

    public FeedSource() { }

    /// <summary>A feed read from an ICS file rather than downloaded.</summary>
    public FeedSource(string path) => _path = path;

    /// <summary>Sync now: fetch even inside the feed's back-off window.</summary>
    public bool IgnoreRateLimit { get; init; }

    /// <summary>The integrity check of the last parse; null before one.</summary>
    public FeedGuard.FeedCheck? Check { get; private set; }

    /// <summary>How many events the last parse found before the settings filtered any out.</summary>
    public int? Unfiltered { get; private set; }

    /// <summary>The events of the last parse, as the passes wrote them; null before one.</summary>
    public List<CalEvent>? Events { get; private set; }

    /// <summary>The feed's text, once it was fetched.</summary>
    public string? Ics => _fetched?.Ics;

    /// <summary>The feed, and whether this call fetched it (false: an earlier pass did).</summary>
    public async Task<(VelranexFetcher.FetchResult Result, bool FetchedFresh)> GetAsync(VelranexCredential credential)
    {
        if (_fetched is { } done) return (done, false);
        _fetched = _path is null
            ? await VelranexFetcher.FetchAsync(credential, ignoreBackoff: IgnoreRateLimit)
            : new VelranexFetcher.FetchResult(VelranexFetcher.FetchStatus.Ok, await File.ReadAllTextAsync(_path), null, CurlRan: false);
        return (_fetched, true);
    }

    /// <summary>The feed's visible events, under the settings applied now.</summary>
    public List<CalEvent> Parse(string? ics)
    {
        var (events, check, total) = IcsParser.ParseFeed(ics ?? "", FeedClock.Now);
        (Events, Check, Unfiltered) = (events, check, total);
        return events;
    }
}
