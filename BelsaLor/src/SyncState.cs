using System;
using System.Collections.Generic;

namespace BelsaLor;

// What the tool remembers between runs: the hash of the last feed it published and each
// event it pushed.
public sealed class SyncState
{
    /// <summary>
    /// One entry per pushed event, whether a plain event or a trip. The Uid holds either form.
    /// </summary>
    public List<StoredEvent> Events { get; set; } = new();
    public string FeedHash { get; set; } = "";
    public DateTime Stamp { get; set; }
}

public sealed class StoredEvent
{
    /// <summary>
    /// Trip uids carry a "trip:" prefix, the code and two yyyyMMdd dates, so a trip never shares a
    /// uid with a plain event.
    /// </summary>
    public string Uid { get; set; } = "";          // "AA4340" or "trip:AA4340:20260729:20260801"
    public string Code { get; set; } = "";
    public string Hotel { get; set; } = "";
    public string StartLabel { get; set; } = "";    // "2026-07-29 21:10"
    /// <summary>
    /// The StartLabel digits with separators dropped, so ordinal string order matches time order.
    /// </summary>
    public string SortKey { get; set; } = "";       // "202607292110"
    public string Hash { get; set; } = "";
    public string Series { get; set; } = "";
    public bool IsTrip { get; set; }
}
