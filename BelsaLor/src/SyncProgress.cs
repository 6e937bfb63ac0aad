namespace BelsaLor;

/// <summary>
/// The live state of a pass while it writes the events.
/// </summary>
public sealed record SyncProgressState(string Provider, int Done, int Total)
{
    /// <summary>The provider-scoped tray string (e.g. <c>Syncing… Outlook: 12 of 47</c>).</summary>
    public string Line => $"Syncing… {Provider}: {Done} of {Total}";
}

/// <summary>
/// Where the current pass is, so the tray tooltip can say so. An hourly pass writes hundreds
/// of events and takes a while; without this the tooltip just held the last finished time,
/// indistinguishable from a tool that had died at 3 in the morning.
/// </summary>
public static class SyncProgress
{
    static readonly object Gate = new object();
    static SyncProgressState? _current;

    /// <summary>The pass in flight, or <c>null</c> when idle.</summary>
    public static SyncProgressState? Current
    {
        // Reads under the same lock as the writers; a record is immutable, so the returned
        // snapshot cannot change under the caller.
        get { lock (Gate) return _current; }
    }

    /// <summary>Records that <paramref name="done"/> of <paramref name="total"/> events are done.</summary>
    public static void Report(string provider, int done, int total)
    {
        // Replaces the whole record instead of mutating it, so a reader never sees Done from one
        // report and Total from another.
        lock (Gate) _current = new SyncProgressState(provider, done, total);
    }

    /// <summary>
    /// Called when the pass ends so the tooltip goes back to the last finished time.
    /// </summary>
    public static void Clear()
    {
        lock (Gate) _current = null;
    }
}
